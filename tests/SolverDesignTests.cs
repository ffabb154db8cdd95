/*
 * Tests the solver's design-side commands (`roles`, `check`, `walls`, `design`, `verify`) by
 * running `Program.Main` on copies of the example. It also tests `Combos` and `BeamRoles` on small
 * hand-built inputs. `SolverDesignFixture` runs the design once, when a test first reads `Exit` or
 * `Out`, and shares it, so `verify` reads the same design folder that the design test checks.
 * `Tables` writes named CSV files into a fresh tables folder for `Combos.Read`. The class joins
 * the non-parallel collection because its roles test captures the console through
 * `SolverAnalysisTests.Run`.
 */
using System;
using System.IO;
using System.Linq;
using EtabsSolver;
using EtabsSolver.Design;
using Xunit;

namespace Tests
{
    /// <summary>The example designed once, on first use, for the design and verify tests.</summary>
    public class SolverDesignFixture
    {
        /// <summary>
        /// The design writes its `design-t` folder into this copy, not into the shared example.
        /// </summary>
        public readonly string Dir = ModelDir.CopyModel("solver-design");
        readonly Lazy<int> _exit;
        /// <summary>
        /// `Lazy` defers the design until its value is first read, then returns that same exit code
        /// to every later reader.
        /// </summary>
        public SolverDesignFixture() { _exit = new Lazy<int>(() => EtabsSolver.Program.Main(new[] { "design", Dir, "--tag", "t" })); }
        public int Exit => _exit.Value;
        /// <summary>
        /// Reading `Exit` first makes sure the design has run before its output path is handed out.
        /// </summary>
        public string Out { get { var _ = Exit; return Path.Combine(Dir, "design-t"); } }
    }

    // The roles test captures the console, so the class runs with the other console-capturing tests.
    [Collection("solver analysis")]
    public class SolverDesignTests : IClassFixture<SolverDesignFixture>
    {
        readonly SolverDesignFixture _d;
        public SolverDesignTests(SolverDesignFixture d) { _d = d; }

        /// <summary>
        /// The files arrive in pairs: a table name without extension, then its CSV text. The method
        /// returns the tables folder itself, not the scratch folder.
        /// </summary>
        static string Tables(string name, params string[] files)
        {
            var dir = ModelDir.Scratch(name);
            Directory.CreateDirectory(Path.Combine(dir, "tables"));
            for (int i = 0; i < files.Length; i += 2) File.WriteAllText(Path.Combine(dir, "tables", files[i] + ".csv"), files[i + 1]);
            return Path.Combine(dir, "tables");
        }

        [Fact]
        public void Roles_lists_the_beams_of_the_example()
        {
            var dir = ModelDir.CopyModel("solver-roles");
            Assert.Equal(0, SolverAnalysisTests.Run(out var text, "roles", dir));
            Assert.Contains("beams:", text);
            Assert.Contains("perimeter labels: B1 B2 B5 B6 B7 B8 B11 B12", text);
        }

        [Fact]
        public void Check_writes_its_report()
        {
            var dir = ModelDir.CopyModel("solver-check");
            // `check` reads the copy and writes `check-report.md` into it.
            Assert.Equal(0, EtabsSolver.Program.Main(new[] { "check", dir }));
            // the example's 13 strength combinations of the design table
            Assert.Contains("Design combos: 13.", File.ReadAllText(Path.Combine(dir, "check-report.md")));
        }

        [Fact]
        public void Walls_writes_its_report()
        {
            var dir = ModelDir.CopyModel("solver-walls");
            Assert.Equal(0, EtabsSolver.Program.Main(new[] { "walls", dir }));
            // P1/Story1 needs more than 4 % of uniform reinforcement for the halved seismic forces
            Assert.Contains("1 of 3 piers over a limit", File.ReadAllText(Path.Combine(dir, "walls-report.md")));
        }

        [Fact]
        public void Design_converges_on_the_example_and_writes_changed_sections()
        {
            Assert.Equal(0, _d.Exit);
            foreach (var f in new[] { "design-report.md", "changes.csv", "sections.csv", "predicted.csv" })
                Assert.True(File.Exists(Path.Combine(_d.Out, f)), f);
            // More than the header line means at least one section changed.
            Assert.True(File.ReadAllLines(Path.Combine(_d.Out, "changes.csv")).Length > 1);
        }

        [Fact]
        public void Verify_reads_the_design_prediction()
        {
            // `verify` takes the model folder and the design output folder, and writes its report
            // into the model folder.
            Assert.Equal(0, EtabsSolver.Program.Main(new[] { "verify", _d.Dir, _d.Out }));
            // the predicted worst drift ratio, Story2 EQXD, from the design's predicted.csv
            var drift = File.ReadAllLines(Path.Combine(_d.Dir, "verify-report.md")).Single(l => l.StartsWith("| drift "));
            Assert.Contains("| 0.704 |", drift);
        }

        // Name and Type are filled down from the first row of each combination; a combination may
        // hold another; the design list is the strength rows of the design table.
        [Fact]
        public void Combos_fill_down_nest_and_take_the_strength_design_rows()
        {
            // G is 1.2 Dead + 1.6 Live, and GE is 0.5 G + EQX. ENV is an envelope of G and GE. The
            // design table marks G and GE as Strength and ENV as Deflection.
            var t = new Tables(Tables("combos",
                "Load_Combination_Definitions", "Name,Type,Is Auto,Load Name,SF\nG,Linear Add,No,Dead,1.2\n,,,Live,1.6\nGE,Linear Add,No,G,0.5\n,,,EQX,1\nENV,Envelope,No,G,1\n,,,GE,1\n",
                "Concrete_Frame_Design_Load_Combination_Data", "Combo Type,Combo Name\nStrength,G\nStrength,GE\nDeflection,ENV\n"));
            var c = Combos.Read(t);
            Assert.Equal(new[] { "G", "GE", "ENV" }, c.All.Keys.ToArray());
            Assert.Equal("Linear Add", c.All["GE"].Type);
            // `Items[1]` is G's second row, Live at 1.6, filled in under the blank name.
            Assert.Equal(1.6, c.All["G"].Items[1].Value);
            Assert.Equal(new[] { "G", "GE" }, c.Design.ToArray());
            Assert.Equal(0.75, c.PatternLive);
            // GE = 0.5·(1.2 D + 1.6 L) + EQX
            var rows = c.Rows("GE", k => Tuple.Create(new[] { k == "Dead" ? 10.0 : k == "Live" ? 5.0 : 2.0 }, false), 1);
            // Traced through the nesting: 0.5·(1.2·10 + 1.6·5) + 2 = 0.5·20 + 2 = 12.
            Assert.Equal(0.5 * (12 + 8) + 2, rows.Single()[0], 9);
            // Live reaches GE only through G: 1.6 scaled by 0.5 gives 0.8.
            Assert.Equal(0.8, c.LiveFactors("GE", k => k == "Live")["Live"], 9);
            // the envelope holds both nested combinations as rows
            Assert.Equal(2, c.Rows("ENV", k => Tuple.Create(new[] { 1.0 }, false), 1).Count);
        }

        [Fact]
        public void Combos_without_a_design_table_design_on_all()
        {
            // With no design table, every combination is a design combination, including B, which
            // holds A.
            var c = Combos.Read(new Tables(Tables("combos-all",
                "Load_Combination_Definitions", "Name,Type,Load Name,SF\nA,Linear Add,Dead,1.4\nB,Linear Add,A,1\n")));
            Assert.Equal(new[] { "A", "B" }, c.Design.ToArray());
        }

        // A girder between two columns carries a cantilever framing into its middle: the girder's
        // torsion holds the cantilever, unless a back span on the other side balances it.
        [Fact]
        public void A_cantilever_on_a_girder_makes_it_an_equilibrium_beam()
        {
            // Columns C1 and C2 stand at x = 0 and 6. A girder is split at mid-span into G1 and
            // G2, and a 2 m cantilever K runs from the mid joint in -Y. The back span adds column
            // C3 at y = 4 and beam BK from the mid joint to it.
            Func<bool, StructuralModel> layout = backSpan =>
            {
                var m = new StructuralModel();
                var sec = new FrameSection { Name = "B300X500" };
                Func<string, double, double, double, Joint> j = (n, x, y, z) => { var p = new Joint { Name = n, X = x, Y = y, Z = z }; m.Joints[n] = p; m.JointList.Add(p); return p; };
                Joint a0 = j("a0", 0, 0, 0), b0 = j("b0", 6, 0, 0), a = j("a", 0, 0, 3), b = j("b", 6, 0, 3), mid = j("m", 3, 0, 3), tip = j("t", 3, -2, 3);
                // Only the column bases are fixed; every joint at the top is free.
                a0.Restraint = b0.Restraint = Enumerable.Repeat(true, 6).ToArray();
                m.Frames.Add(new Frame { Name = "C1", Label = "C1", Story = "S1", I = a0, J = a, IsColumn = true, Sec = sec });
                m.Frames.Add(new Frame { Name = "C2", Label = "C2", Story = "S1", I = b0, J = b, IsColumn = true, Sec = sec });
                m.Frames.Add(new Frame { Name = "G1", Label = "B1", Story = "S1", I = a, J = mid, Sec = sec });
                m.Frames.Add(new Frame { Name = "G2", Label = "B2", Story = "S1", I = mid, J = b, Sec = sec });
                m.Frames.Add(new Frame { Name = "K", Label = "B3", Story = "S1", I = mid, J = tip, Sec = sec });
                if (backSpan)
                {
                    Joint c0 = j("c0", 3, 4, 0), c = j("c", 3, 4, 3);
                    c0.Restraint = Enumerable.Repeat(true, 6).ToArray();
                    m.Frames.Add(new Frame { Name = "C3", Label = "C3", Story = "S1", I = c0, J = c, IsColumn = true, Sec = sec });
                    m.Frames.Add(new Frame { Name = "BK", Label = "B4", Story = "S1", I = mid, J = c, Sec = sec });
                }
                return m;
            };
            var r = BeamRoles.FromModel(layout(false));
            // Both girder halves carry the cantilever in torsion, so both get an `Equilibrium`
            // entry, and together they give a single equilibrium line.
            Assert.Equal(new[] { "G1", "G2" }, r.Beams.Where(x => x.Equilibrium != null).Select(x => x.Name).OrderBy(x => x).ToArray());
            Assert.Single(r.EquilibriumLines());
            Assert.Contains("1 cantilevers", r.ToString());
            var r2 = BeamRoles.FromModel(layout(true));
            // With the back span in place, no beam is marked and exactly one note is recorded.
            Assert.DoesNotContain(r2.Beams, x => x.Equilibrium != null);
            Assert.Single(r2.Notes);
            // `IsNone` accepts a dash with spaces around it. `IsAuto` accepts an empty string or
            // "auto", but not a list of names.
            Assert.True(BeamRoles.IsNone(" - ") && BeamRoles.IsAuto("") && BeamRoles.IsAuto("auto") && !BeamRoles.IsAuto("b1,b2"));
        }
    }
}
