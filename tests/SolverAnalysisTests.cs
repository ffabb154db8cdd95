/*
 * Tests the solver in two ways: through Program.Main with console output captured, and directly
 * through ShellElement and Analysis on models built in code. Storey and Add build small one-storey
 * models. Displacement loads one joint DOF through the Expr equation map and reads the solved
 * displacement. The results are checked against closed forms for a cantilever, a loaded split
 * column, a portal frame, tied wall joints and modal periods. The static flags Analysis.TieCubic
 * and TieBeams are changed for one test and restored in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EtabsSolver;
using Xunit;

namespace Tests
{
    // Console output is captured, so these run apart from the other classes.
    [CollectionDefinition("solver analysis", DisableParallelization = true)]
    public class SolverAnalysisCollection { }

    /// <summary>
    /// The class runs without parallelism because Console.SetOut swaps the process-wide writer and
    /// the Analysis tie flags are static.
    /// </summary>
    [Collection("solver analysis")]
    public class SolverAnalysisTests
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Output goes to a StringWriter for the length of Main only; the finally block restores
        /// the old writer even if Main throws. The exit code is returned and the captured text
        /// comes back through text.
        /// </summary>
        internal static int Run(out string text, params string[] args)
        {
            var o = Console.Out; var w = new StringWriter();
            Console.SetOut(w);
            try { return EtabsSolver.Program.Main(args); } finally { Console.SetOut(o); text = w.ToString(); }
        }

        /// <summary>
        /// Each non-empty line becomes one row of comma-separated invariant-culture numbers.
        /// </summary>
        static double[][] Matrix(string text) =>
            text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(',').Select(v => double.Parse(v, C)).ToArray()).ToArray();

        [Fact]
        public void Selftest_ShellsMatchClosedFormsOnFinerMeshes()
        {
            Assert.Equal(0, Run(out var text, "selftest"));
            // wall 4×12 and plate 8×8: "(±x.x %)" against beam theory / Kirchhoff
            var lines = text.Split('\n').Where(l => l.StartsWith("shell wall 4×12") || l.StartsWith("plate 8×8")).ToList();
            Assert.Equal(4, lines.Count);
            // The number in "(… %)" is the deviation from theory, and its absolute value must stay
            // under 3 %; the regex ignores a leading minus, and Math.Abs covers a sign inside the
            // group.
            foreach (var l in lines)
                Assert.True(Math.Abs(double.Parse(Regex.Match(l, @"\(-?([+-]?[0-9.]+) %\)").Groups[1].Value, C)) < 3, l);
            Assert.Contains("steel frame+brace", text);
        }

        [Fact]
        public void Kelem_Prints24x24()
        {
            Assert.Equal(0, Run(out var text, "kelem", "3", "2", "0.2", "3e7", "0.2", "Shell-Thick", "0.7/0.7/1/0.5"));
            var k = Matrix(text);
            // 24 rows are four nodes × six DOFs.
            Assert.Equal(24, k.Length);
            Assert.All(k, row => Assert.Equal(24, row.Length));
        }

        [Fact]
        public void Kpoly_TriangleFoldsTo18Columns()
        {
            Assert.Equal(0, Run(out var text, "kpoly", "0,0:2,0:0,3"));
            var k = Matrix(text);
            // 18 rows are three nodes × six DOFs. The sum over rows 0, 6 and 12 equals row i times
            // a unit X translation only because K is symmetric.
            Assert.Equal(18, k.Length);
            // the element lies in X-Z: a rigid X translation gives no force
            for (int i = 0; i < 18; i++) Assert.True(Math.Abs(k[0][i] + k[6][i] + k[12][i]) < 1e-6 * k[0][0]);
        }

        [Fact]
        public void Forces_OnExample_PrintsEndForcesPerCase()
        {
            Assert.Equal(0, Run(out var text, "forces", ModelDir.Model, "C1", "Dead,EQX"));
            Assert.Contains("Story1 I=1(0) J=11(3.2)", text);
            // The Dead axial force has to print as a negative decimal.
            Assert.Matches(@"Dead: P -\d+\.\d V2", text);
            Assert.Contains("EQX: P", text);
        }

        [Fact]
        public void Run_OnModelCopy_WritesReportAndBalancedReactions()
        {
            // The model is copied because run writes its output into the model folder, under
            // "out-" plus the tag.
            var dir = ModelDir.CopyModel("solver-run");
            Assert.Equal(0, Run(out var text, "run", dir, "--shells", "--tag", "t"));
            var outDir = Path.Combine(dir, "out-t");
            Assert.Contains("P-delta on", File.ReadAllText(Path.Combine(outDir, "report.md")));
            Assert.Contains("shell elements", text);
            foreach (var c in new[] { "Dead", "EQX" })
            {
                // The header is skipped. The row named "applied" holds the total applied load, and
                // every other row is a support reaction.
                var rows = File.ReadAllLines(Path.Combine(outDir, "reactions-" + c + ".csv")).Skip(1).Select(l => l.Split(',')).ToList();
                var applied = rows.Single(r => r[0] == "applied");
                for (int d = 1; d <= 3; d++)
                    Assert.Equal(-double.Parse(applied[d], C), rows.Where(r => r[0] != "applied").Sum(r => double.Parse(r[d], C)), 1);
            }
        }

        [Fact]
        public void UsageError_ExitsTwo()
        {
            // An unknown command prints usage (containing --swfull) and exits 2; "run" without a
            // model folder also exits 2.
            Assert.Equal(2, Run(out var text, "bogus", "x"));
            Assert.Contains("--swfull", text);
            Assert.Equal(2, Run(out _, "run"));
        }

        [Fact]
        public void ShellStiffness_SymmetricAndFreeUnderRigidMotion()
        {
            foreach (var modeling in new[] { "Shell-Thin", "Shell-Thick", "Membrane" })
                foreach (int nn in new[] { 3, 4 })
                {
                    // a skew plane through four points
                    double[][] p = { new[] { 0.1, 0.2 }, new[] { 2.3, -0.1 }, new[] { 2.0, 1.9 }, new[] { -0.2, 1.5 } };
                    var s = new ShellElement { Nodes = nn };
                    // A triangle (nn = 3) repeats its third point in slot 3. Y = 0.3·Z puts all
                    // points on a tilted plane, not a global one.
                    for (int k = 0; k < 4; k++) { var c = p[Math.Min(k, nn - 1)]; s.N[k] = new Joint { Name = "" + k, X = c[0], Y = 0.3 * c[1], Z = c[1] }; }
                    // G = E/(2(1+ν)) = 3e7/2.4 = 1.25e7.
                    Assert.True(s.Build(new Material { E = 3e7, Nu = 0.2, G = 1.25e7 }, 0.25, modeling, new double[] { 0.7, 0.8, 0.9, 0.5, 0.6, 0.7, 1, 1, 1, 1 }));
                    // Edge springs are added for quads so that their stiffness is also checked for
                    // symmetry and rigid-body freedom.
                    if (nn == 4) s.AddFrameEdgeSprings(new[] { true, false, false, true });
                    double mx = 0;
                    // mx, the largest |K| entry, scales the relative tolerances below.
                    for (int i = 0; i < 24; i++) for (int j = 0; j < 24; j++) mx = Math.Max(mx, Math.Abs(s.K[i, j]));
                    for (int i = 0; i < 24; i++) for (int j = 0; j < 24; j++) Assert.True(Math.Abs(s.K[i, j] - s.K[j, i]) < 1e-12 * mx);
                    for (int m = 0; m < 6; m++)
                    {
                        // unit translation m < 3, or unit rotation about a point off the element
                        var u = new double[24];
                        for (int k = 0; k < 4; k++)
                        {
                            // Each node gets u = t + w × r, with r measured from (1, 0.5, 0.2),
                            // and its rotation DOFs are set to w. For example, m = 3 gives w =
                            // (1,0,0), so uy = −(Z−0.2) and uz = Y−0.5.
                            double[] r = { s.N[k].X - 1, s.N[k].Y - 0.5, s.N[k].Z - 0.2 }, w = new double[3];
                            if (m < 3) u[6 * k + m] = 1; else w[m - 3] = 1;
                            u[6 * k] += w[1] * r[2] - w[2] * r[1]; u[6 * k + 1] += w[2] * r[0] - w[0] * r[2]; u[6 * k + 2] += w[0] * r[1] - w[1] * r[0];
                            for (int d = 0; d < 3; d++) u[6 * k + 3 + d] = w[d];
                        }
                        // Rigid motion must produce no nodal force beyond 1e-10·mx.
                        Assert.True(s.NodalForces(u).Max(Math.Abs) < 1e-10 * mx, modeling + " " + nn + " mode " + m);
                        Assert.True(s.StressAlong(u, new[] { 0.0, 0, 1 }).Max(Math.Abs) < 1e-6);
                    }
                }
        }

        // a one-storey model: Base at 0 and S1 at h
        static StructuralModel Storey(double h, out FrameSection col)
        {
            var m = new StructuralModel();
            m.Stories.Add(new Story { Name = "Base", Elev = 0, Index = 0 });
            // S1's Height equals its elevation h because it sits directly on Base.
            m.Stories.Add(new Story { Name = "S1", Elev = h, Height = h, Index = 1 });
            m.Materials["C"] = new Material { Name = "C", E = 30e6, G = 12.5e6, Nu = 0.2, UnitMass = 2.5 };
            // This is a 0.4×0.6 rectangle: A = 0.24, I33 = 0.4·0.6³/12 = 0.0072, I22 = 0.6·0.4³/12
            // = 0.0032, and As = 5/6·A = 0.2.
            col = new FrameSection { Name = "C", Mat = "C", A = 0.24, I33 = 0.0072, I22 = 0.0032, J = 5e-3, As2 = 0.2, As3 = 0.2, Depth = 0.6, Width = 0.4 };
            m.Sections[col.Name] = col;
            return m;
        }

        static Joint Add(StructuralModel m, string n, double x, double z)
        {
            // Index is the joint's position in JointList, and Expr is addressed as 6·Index + dof.
            // The storey follows from z alone.
            var j = new Joint { Name = n, X = x, Z = z, Story = z == 0 ? "Base" : "S1", Index = m.JointList.Count };
            // Joints at z = 0 are fully fixed.
            if (z == 0) for (int i = 0; i < 6; i++) j.Restraint[i] = true;
            m.Joints[n] = j; m.JointList.Add(j); return j;
        }

        static double Displacement(Analysis an, Joint j, int dof, double f)
        {
            var v = new double[an.NEq];
            // The force is placed on each equation that the DOF maps to. Solve leaves the solution
            // in v, which JointDisp then reads.
            foreach (var tm in an.Expr[6 * j.Index + dof]) v[tm.Eq] += f;
            an.K.Solve(v);
            return an.JointDisp(v, j)[dof];
        }

        [Fact]
        public void CantileverAndPortal_MatchClosedForms()
        {
            double h = 3, E = 30e6, G = 12.5e6;
            var m = Storey(h, out var sec);
            var a = Add(m, "1", 0, 0); var b = Add(m, "2", 0, h);
            m.Frames.Add(new Frame { Name = "C", I = a, J = b, Sec = sec, IsColumn = true });
            var an = new Analysis(m, new SolverOptions { PDelta = false }); an.Prepare();
            // X bends about the strong axis: PL³/3EI + PL/GAs
            Assert.Equal(h * h * h / (3 * E * sec.I33) + h / (G * sec.As2), Displacement(an, b, 0, 1), 12);

            // a point load at a joint that splits the column is applied once: Pa²(3h-a)/6EI + Pa/GAs at the tip
            var s = Storey(h, out sec);
            // Joint 3 lies on the column without being one of its ends, so it splits the member.
            var sa = Add(s, "1", 0, 0); var sb = Add(s, "2", 0, h); Add(s, "3", 0, h / 2);
            var split = new Frame { Name = "C", I = sa, J = sb, Sec = sec, IsColumn = true };
            // Kind 1 is a point load of 10 in X at A = h/2 along the member.
            split.Loads.Add(new SpanLoad { Pattern = "P", Kind = 1, A = h / 2, Fa = 10, Dir = new[] { 1.0, 0, 0 } });
            s.Frames.Add(split);
            var lc = new LoadCase { Name = "P", Type = "Linear Static" };
            lc.Loads.Add(new("P", 1));
            var asp = new Analysis(s, new SolverOptions { PDelta = false }); asp.Prepare();
            // For a = 1.5: 10·2.25·7.5/1,296,000 + 15/2.5e6 ≈ 1.302e-4 + 6e-6 ≈ 1.362e-4.
            double a2 = h / 2, tip = 10 * a2 * a2 * (3 * h - a2) / (6 * E * sec.I33) + 10 * a2 / (G * sec.As2);
            Assert.Equal(tip, asp.JointDisp(asp.SolveStatic(lc).U, sb)[0], 12);

            // portal with axially and shear-rigid members: K = 24EI/h³·(6R+1)/(6R+4), R = Ib·h/(Ic·L)
            var p = Storey(h, out var c);
            // Setting A and As to 1e4 makes axial and shear strain negligible, as the closed form
            // assumes.
            c.A = c.As2 = c.As3 = 1e4;
            var bm = new FrameSection { Name = "B", Mat = "C", A = 1e4, I33 = 0.003125, I22 = 0.001125, J = 2e-3, As2 = 1e4, As3 = 1e4, Depth = 0.5, Width = 0.3 };
            p.Sections["B"] = bm;
            var j1 = Add(p, "1", 0, 0); var j2 = Add(p, "2", 0, h); var j3 = Add(p, "3", 6, 0); var j4 = Add(p, "4", 6, h);
            p.Frames.Add(new Frame { Name = "C1", I = j1, J = j2, Sec = c, IsColumn = true });
            p.Frames.Add(new Frame { Name = "C2", I = j3, J = j4, Sec = c, IsColumn = true });
            p.Frames.Add(new Frame { Name = "B1", I = j2, J = j4, Sec = bm });
            var ap = new Analysis(p, new SolverOptions { PDelta = false }); ap.Prepare();
            // R = 0.003125·3/(0.0072·6) ≈ 0.217, so K ≈ 192,000·2.302/5.302 ≈ 83,360 and the sway
            // under 100 is about 1.2e-3.
            double R = bm.I33 * h / (c.I33 * 6), K = 24 * E * c.I33 / (h * h * h) * (6 * R + 1) / (6 * R + 4);
            Assert.Equal(100 / K, Displacement(ap, j2, 0, 100), 6);
        }

        [Fact]
        public void LinearEdgeTies_SolveAChainOfTiedJoints()
        {
            // (2,3) lies on the lower wall's top edge and (2,4.5) on the edge (2,3)-(2,6) above it;
            // the upper walls come first, so (2,4.5)'s tie is met before (2,3)'s
            var m = Storey(3, out _);
            m.Stories.Add(new Story { Name = "S2", Elev = 6, Height = 3, Index = 2 });
            m.AreaProps["W"] = new AreaProp { Name = "W", Type = "Wall", Thickness = 0.2, Modeling = "Shell-Thin", Mat = "C" };
            // Joints are shared by coordinates, so adjoining walls reuse the same Joint.
            Joint J(double x, double z) => m.JointList.FirstOrDefault(j => j.X == x && j.Z == z) ?? Add(m, "" + m.JointList.Count, x, z);
            void Wall(string story, params double[] xz) => m.Areas.Add(new Area { Name = "W" + m.Areas.Count, Kind = "Wall", Story = story, Prop = m.AreaProps["W"],
                Points = Enumerable.Range(0, 4).Select(k => J(xz[2 * k], xz[2 * k + 1])).ToList() });
            Wall("S2", 0, 3, 2, 3, 2, 6, 0, 6);
            Wall("S2", 2, 3, 4, 3, 4, 4.5, 2, 4.5);
            Wall("S2", 2, 4.5, 4, 4.5, 4, 6, 2, 6);
            Wall("S1", 0, 0, 4, 0, 4, 3, 0, 3);
            bool cubic = Analysis.TieCubic, beams = Analysis.TieBeams;
            // Both tie flags are turned off so that edge ties stay linear interpolations. They are
            // restored in the finally block because the flags are static.
            Analysis.TieCubic = Analysis.TieBeams = false;
            try
            {
                var an = new Analysis(m, new SolverOptions { PDelta = false, Shells = true }); an.Prepare();
                // ux(2,4.5) = ½·ux(2,6) + ¼·ux(0,3) + ¼·ux(4,3)
                var ux = an.Expr[6 * J(2, 4.5).Index].ToDictionary(t => t.Eq, t => t.C);
                // (2,4.5) is the midpoint of (2,3)-(2,6), which gives ½ each. (2,3) is itself the
                // midpoint of (0,3)-(4,3), so its ½ splits into ¼ and ¼, leaving three terms.
                Assert.Equal(3, ux.Count);
                Assert.Equal(0.5, ux[an.Expr[6 * J(2, 6).Index].Single().Eq], 12);
                Assert.Equal(0.25, ux[an.Expr[6 * J(0, 3).Index].Single().Eq], 12);
                Assert.Equal(0.25, ux[an.Expr[6 * J(4, 3).Index].Single().Eq], 12);
            }
            finally { Analysis.TieCubic = cubic; Analysis.TieBeams = beams; }
        }

        [Fact]
        public void Modal_CantileverWithSelfMass_GivesClosedFormPeriods()
        {
            // the column's self mass goes half to each end; the top half swings on the tip flexibility
            double h = 3, E = 30e6, G = 12.5e6;
            var m = Storey(h, out var sec);
            m.MassFromSelf = true;
            var a = Add(m, "1", 0, 0); var b = Add(m, "2", 0, h);
            m.Frames.Add(new Frame { Name = "C", I = a, J = b, Sec = sec, IsColumn = true });
            var an = new Analysis(m, new SolverOptions { PDelta = false }); an.Prepare();
            an.ModalFromModel();
            // Half the column's self mass sits at the tip: 2.5·0.24·3/2 = 0.9.
            double mass = 2.5 * sec.A * h / 2;
            Func<double, double> T = I => 2 * Math.PI * Math.Sqrt(mass * (h * h * h / (3 * E * I) + h / (G * 0.2)));
            Assert.Equal(2, an.Periods.Length);
            // The weak axis (I22) is more flexible, so it gives the longer period and comes first.
            // For example, 2π·√(0.9·(27/(3·30e6·0.0032) + 1.2e-6)) ≈ 0.058.
            Assert.Equal(T(sec.I22), an.Periods[0], 9);
            Assert.Equal(T(sec.I33), an.Periods[1], 9);
        }
    }
}
