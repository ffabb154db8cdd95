/*
 * Runs numerical checks of the structural analysis engine and prints each computed result next to
 * a hand-calculated value. Each check builds a small StructuralModel, either from Base or from
 * parsed .e2k text, and then calls Analysis.Prepare. It loads the model, solves, and reads back
 * joint displacements or member end and station forces. The cantilever, portal, wall and plate
 * checks only print comparisons. The steel checks call Assert, which throws on the first failed
 * condition and skips every check after it. DOF addressing uses 6 * Joint.Index, so joints are
 * created through J1 before Prepare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EtabsSolver.Design;

namespace EtabsSolver;

/// <summary>Self-test: cantilever, portal frame, shell wall and plate runs against closed-form
/// solutions, plus steel section parsing, released beams and steel design checks.</summary>
public static class SelfTest
{
    /// <summary>
    /// Runs the checks in a fixed order. The three steel checks come last, so an Assert failure
    /// there cannot hide the printed frame, wall or plate results.
    /// </summary>
    public static void Run()
    {
        // Vertical cantilever (tests member axis transform), P at top node
        Cantilever(0);
        // At 90° the section's local axes swap relative to global X and Y, so X picks up the
        // weak-axis flexibility.
        Cantilever(90);
        // 30° mixes both local flexibilities in each global direction, which tests the full
        // rotation rather than an axis swap.
        Cantilever(30);
        // Portal frame: drift vs closed-form lateral stiffness
        Portal();

        // Shell wall cantilever vs beam theory, mesh sweep
        foreach (int n in new[] { 1, 2, 4 }) WallCantilever(n, 3 * n);

        // Thin plate under uniform pressure, pinned edges, mesh & element-type sweep
        foreach (int n in new[] { 2, 4, 8 })
        { Plate(n, false); Plate(n, true); }

        // Steel e2k parsing + AISC section properties
        SteelSectionsAndE2k();
        // Simple beam with end moments released
        SteelPinnedBeam();
        // Steel frame with brace and design checks
        SteelFrameAndBrace();
    }

    /// <summary>
    /// Square plate of side a = 4, pinned on every edge, under uniform downward pressure. The
    /// pressure is lumped equally to element nodes, and the centre deflection is compared with the
    /// Kirchhoff series value. With tri set, each grid cell is split into two triangles, so the
    /// same node grid carries 2n² elements instead of n².
    /// </summary>
    static void Plate(int n, bool tri)
    {
        var m = Base();
        double a = 4, t = 0.2, p = 10; double E = 30e6, nu = 0.2;
        var prop = new AreaProp { Name = "S20", Type = "Slab", Modeling = "Shell-Thin", Mat = "C", Thickness = t, MembraneThickness = t };
        // J[i, j] is the node at x = a·i/n, y = a·j/n. Every n used is even, so J[n/2, n/2] is the
        // exact centre.
        var J = new Joint[n + 1, n + 1];
        for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++)
            {
                // z = 3 makes J1 assign story S1, and fix = false leaves all six DOFs free before
                // the restraints below.
                var jt = J1(m, "p" + i + "_" + j, a * i / n, a * j / n, 3, false);
                jt.Restraint[0] = jt.Restraint[1] = jt.Restraint[5] = true; // in-plane and drilling DOFs restrained
                // Boundary nodes lose only vertical translation while their bending rotations stay
                // free, which gives a simply supported edge.
                if (i == 0 || j == 0 || i == n || j == n) jt.Restraint[2] = true;
                J[i, j] = jt;
            }
        var ar = new Area { Name = "S", Story = "S1", Kind = "Floor", Prop = prop, Mesh = new() };
        // The four corners form the area outline, while the element connectivity is listed
        // explicitly in Mesh.
        ar.Points.AddRange(new[] { J[0, 0], J[n, 0], J[n, n], J[0, n] });
        for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
            {
                // Nodes run counter-clockwise in plan. Triangles split each cell along the
                // diagonal from (i, j) to (i+1, j+1), also counter-clockwise.
                if (!tri) ar.Mesh.Add(new[] { J[i, j], J[i + 1, j], J[i + 1, j + 1], J[i, j + 1] });
                else { ar.Mesh.Add(new[] { J[i, j], J[i + 1, j], J[i + 1, j + 1] }); ar.Mesh.Add(new[] { J[i, j], J[i + 1, j + 1], J[i, j + 1] }); }
            }
        m.Areas.Add(ar);
        // P-delta is off so the run is linear and comparable with the closed-form plate solution.
        var an = new Analysis(m, new SolverOptions { PDelta = false, Shells = true });
        an.Prepare();
        // The right-hand side is sized by equation count rather than 6 per joint. an.Expr maps a
        // joint DOF (6·Index + component) to the equations it contributes to, and restrained DOFs
        // map to none.
        var rhs = new double[an.NEq];
        foreach (var q in an.Shells)
            for (int k = 0; k < q.Nodes; k++)
                foreach (var tm in an.Expr[6 * q.N[k].Index + 2]) rhs[tm.Eq] -= p * q.Area2D / q.Nodes;
        // Solve overwrites rhs with the solution, which is why rhs is then passed to JointDisp as
        // the displacement vector.
        an.K.Solve(rhs);
        var c = J[n / 2, n / 2];
        // The sign is flipped because the load acts in −Z, so w is reported as a positive sag.
        double w = -an.JointDisp(rhs, c)[2];
        double D = E * t * t * t / (12 * (1 - nu * nu)); // Kirchhoff coefficient 0.00406 for simply supported edges
        // With t = 0.2 and nu = 0.2, D = 30e6·0.008/11.52 ≈ 20833, so wk = 0.00406·10·256/20833 ≈
        // 4.99e-4 m.
        double wk = 0.00406 * p * Math.Pow(a, 4) / D;
        // The percentage is (w/wk − 1)·100 with an explicit sign, so a positive value means the
        // mesh is softer than Kirchhoff.
        Console.WriteLine("plate " + n + "×" + n + (tri ? " triangles" : " quads") + ": w = " + w.ToString("E5") + " Kirchhoff " + wk.ToString("E5") + " (" + ((w / wk - 1) * 100).ToString("+0.0;-0.0") + " %)");
    }

    /// <summary>
    /// Vertical wall in the XZ plane (2 m wide, 6 m high), fixed along its base and meshed nx × nz
    /// with one Area per element. Run passes nz = 3·nx, so every element is square with side 2/nx.
    /// </summary>
    static void WallCantilever(int nx, int nz)
    {
        var m = Base();
        double W = 2, H = 6, t = 0.25, E = 30e6, G = 12.5e6;
        m.AreaProps ??= new();
        var prop = new AreaProp { Name = "W25", Type = "Wall", Modeling = "Shell-Thin", Mat = "C", Thickness = t, MembraneThickness = t };
        var grid = new Joint[nx + 1, nz + 1];
        for (int i = 0; i <= nx; i++)
            for (int j = 0; j <= nz; j++)
            {
                // y = 0 keeps the wall in the XZ plane, and j == 0 fixes all six DOFs of the base
                // row.
                grid[i, j] = J1(m, "w" + i + "_" + j, W * i / nx, 0, H * j / nz, j == 0);
            }
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
            {
                // Unlike Plate, each element is its own Area given only its four corner Points,
                // with no explicit Mesh.
                var a = new Area { Name = $"A{i}_{j}", Story = "S1", Kind = "Wall", Prop = prop };
                a.Points.AddRange(new[] { grid[i, j], grid[i + 1, j], grid[i + 1, j + 1], grid[i, j + 1] });
                m.Areas.Add(a);
            }
        var an = new Analysis(m, new SolverOptions { PDelta = false, Shells = true });
        an.Prepare();
        // Two load cases at the top edge: in-plane (X, with shear deformation) and out-of-plane (Y).
        foreach (int dir in new[] { 0, 1 })
        {
            var f = new double[an.NEq];
            // The 100 kN total is split evenly over the nx + 1 top nodes, for example 33.33 kN
            // each for nx = 2. dir 0 loads X (in-plane) and dir 1 loads Y (out-of-plane).
            for (int i = 0; i <= nx; i++) foreach (var tm in an.Expr[6 * grid[i, nz].Index + dir]) f[tm.Eq] += 100.0 / (nx + 1);
            an.K.Solve(f);
            // The top-node displacements are averaged because the edge does not translate
            // uniformly under distributed nodal forces.
            double u = Enumerable.Range(0, nx + 1).Average(i => an.JointDisp(f, grid[i, nz])[dir]);
            // In-plane bending uses the wall length as depth (I = 0.25·8/12 ≈ 0.167). Out-of-plane
            // bending uses the thickness (I = 2·0.25³/12 ≈ 0.0026).
            double I = dir == 0 ? t * W * W * W / 12 : W * t * t * t / 12;
            // Bending PH³/(3EI) plus, in-plane only, shear PH/(κGA) with κ = 5/6. In-plane this
            // gives 21600/15e6 = 1.44e-3 plus 600/5.21e6 ≈ 1.15e-4, about 1.56e-3 m in total.
            double bt = 100.0 * H * H * H / (3 * E * I) + (dir == 0 ? 100.0 * H / (5.0 / 6 * G * W * t) : 0);
            Console.WriteLine("shell wall " + nx + "×" + nz + " " + (dir == 0 ? "in-plane" : "out-of-plane") + ": u = " + u.ToString("E5") + " beam theory " + bt.ToString("E5") + " (" + ((u / bt - 1) * 100).ToString("+0.0;-0.0") + " %)");
        }
    }

    /// <summary>
    /// Shared starting model: a Base story at elevation 0, story S1 at 3, concrete material C and a
    /// 0.4 × 0.6 rectangle. For that rectangle, I33 = 0.0072 about the strong axis and I22 =
    /// 0.0032.
    /// </summary>
    static StructuralModel Base()
    {
        var m = new StructuralModel();
        m.Stories.Add(new Story { Name = "Base", Elev = 0, Index = 0 });
        m.Stories.Add(new Story { Name = "S1", Elev = 3, Height = 3, Index = 1 });
        m.Materials["C"] = new Material { Name = "C", E = 30e6, G = 12.5e6, Nu = 0.2 };
        m.Sections["C40x60"] = new FrameSection { Name = "C40x60", Mat = "C", A = 0.24, I33 = 0.4 * Math.Pow(.6, 3) / 12, I22 = 0.6 * Math.Pow(.4, 3) / 12, J = 5e-3, As2 = 0.2, As3 = 0.2, Depth = 0.6, Width = 0.4 };
        return m;
    }

    /// <summary>
    /// Index is set to the joint's position in JointList, which is what the 6·Index DOF addressing
    /// relies on. Story is Base only at z == 0 and S1 otherwise.
    /// </summary>
    static Joint J1(StructuralModel m, string n, double x, double y, double z, bool fix)
    {
        var j = new Joint { Name = n, X = x, Y = y, Z = z, Story = z == 0 ? "Base" : "S1", Index = m.JointList.Count };
        if (fix) for (int i = 0; i < 6; i++) j.Restraint[i] = true;
        m.Joints[n] = j; m.JointList.Add(j); return j;
    }

    /// <summary>
    /// 3 m column fixed at its base, with a unit load at the top applied first in X and then in Y.
    /// </summary>
    static void Cantilever(double angle)
    {
        var m = Base();
        var a = J1(m, "1", 0, 0, 0, true);
        var b = J1(m, "2", 0, 0, 3, false);
        m.Frames.Add(new Frame { Name = "C", I = a, J = b, Sec = m.Sections["C40x60"], IsColumn = true, Angle = angle });
        var an = new Analysis(m, new SolverOptions { PDelta = false }); an.Prepare();
        foreach (int dir in new[] { 0, 1 })
        {
            // A unit load makes the computed displacement equal the flexibility directly.
            var f = new double[an.NEq]; foreach (var tm in an.Expr[6 * b.Index + dir]) f[tm.Eq] += 1;
            an.K.Solve(f);
            double u = an.JointDisp(f, b)[dir];
            // expected flexibility from the local-axis flexibilities rotated by the section angle
            double c = Math.Cos(angle * Math.PI / 180), s = Math.Sin(angle * Math.PI / 180);
            double I33loc = m.Sections["C40x60"].I33, I22loc = m.Sections["C40x60"].I22;
            double E = 30e6, G = 12.5e6;
            // Each flexibility is cantilever bending L³/(3EI) plus shear L/(G·As) with As = 0.2.
            // For example, dL = 27/648000 + 3/2.5e6 ≈ 4.29e-5 and dT = 27/288000 + 1.2e-6 ≈
            // 9.50e-5.
            double dL = 3.0 * 3 * 3 / (3 * E * I33loc) + 3 / (G * 0.2), dT = 3.0 * 3 * 3 / (3 * E * I22loc) + 3 / (G * 0.2);
            // At angle 0, X sees only dL and Y only dT. At 90° they swap, and at 30° X gets
            // 0.75·dL + 0.25·dT.
            double exp = dir == 0 ? (c * c * dL + s * s * dT) : (s * s * dL + c * c * dT);
            Console.WriteLine("cantilever angle " + angle + " dir " + (dir == 0 ? "X" : "Y") + ": u = " + u.ToString("E5") + " expected " + exp.ToString("E5"));
        }
    }

    /// <summary>
    /// Single-bay portal: two 3 m columns 6 m apart joined by a 0.3 × 0.5 beam, with a 100 kN push
    /// in X at the top-left joint.
    /// </summary>
    static void Portal()
    {
        var m = Base();
        m.Sections["B30x50"] = new FrameSection { Name = "B30x50", Mat = "C", A = 0.30 * 0.50, I33 = 0.3 * Math.Pow(.5, 3) / 12, I22 = 0.5 * Math.Pow(.3, 3) / 12, J = 2e-3, As2 = 0.125, As3 = 0.125, Depth = 0.5, Width = 0.3 };
        var a = J1(m, "1", 0, 0, 0, true); var b = J1(m, "2", 0, 0, 3, false);
        var c = J1(m, "3", 6, 0, 0, true); var d = J1(m, "4", 6, 0, 3, false);
        m.Frames.Add(new Frame { Name = "C1", I = a, J = b, Sec = m.Sections["C40x60"], IsColumn = true });
        m.Frames.Add(new Frame { Name = "C2", I = c, J = d, Sec = m.Sections["C40x60"], IsColumn = true });
        m.Frames.Add(new Frame { Name = "B1", I = b, J = d, Sec = m.Sections["B30x50"] });
        var an = new Analysis(m, new SolverOptions { PDelta = false }); an.Prepare();
        var f = new double[an.NEq];
        foreach (var tm in an.Expr[6 * b.Index + 0]) f[tm.Eq] += 100; // kN total
        an.K.Solve(f);
        double u = an.JointDisp(f, b)[0];
        // classical lateral stiffness: K = 24 E I / h^3 * (6R+1)/(6R+4), R = (I_b h)/(I_c L)
        double E = 30e6;
        double I = m.Sections["C40x60"].I33, Ib = m.Sections["B30x50"].I33, h = 3, L = 6;
        // Ib = 0.3·0.125/12 = 0.003125, so R = 0.003125·3/(0.0072·6) ≈ 0.217.
        double R = Ib * h / (I * L);
        // Here K ≈ 192000·2.302/5.302 ≈ 83400 kN/m, so the expected drift is about 1.20e-3 m.
        double K = 24 * E * I / (h * h * h) * (6 * R + 1) / (6 * R + 4);
        // The closed form ignores shear and axial deformation, so the finite-element drift is
        // expected to be slightly larger.
        Console.WriteLine("portal: u = " + u.ToString("E5") + " expected (no shear/axial deformation) " + (100.0 / K).ToString("E5"));
    }

    static void Assert(bool cond, string msg)
    { if (!cond) throw new InvalidOperationException("SelfTest FAILED: " + msg); }

    /// <summary>Verifies steel material defaults, section properties and .e2k parsing of every
    /// frame-section shape (I/Wide Flange, Box/Tube, Channel, DoubleChannel, Pipe, Angle)
    /// and of beam and brace end releases.</summary>
    static void SteelSectionsAndE2k()
    {
        // Stories are listed top first, and units are kN and m, so FY 240000 kN/m² is 240 MPa.
        // Materials other than ST37 give only a type, so their Fy must come from defaults.
        var m = ModelReader.ParseE2kText(@"
$ CONTROLS
  UNITS ""KN"" ""M"" ""C""
$ STORIES - IN SEQUENCE FROM TOP
  STORY ""Story1"" HEIGHT 3.5
  STORY ""Base"" ELEV 0
$ MATERIAL PROPERTIES
  MATERIAL ""ST37"" TYPE ""Steel"" WEIGHTPERVOLUME 76.982
  MATERIAL ""ST37"" SYMTYPE ""Isotropic"" E 200000000 U 0.3
  MATERIAL ""ST37"" FY 240000 FU 370000 RY 1.2
  MATERIAL ""ST52"" TYPE ""Steel""
  MATERIAL ""A36"" TYPE ""Steel""
  MATERIAL ""A992"" TYPE ""Steel""
$ FRAME SECTIONS
  FRAMESECTION ""IPE240"" MATERIAL ""ST37"" SHAPE ""I/Wide Flange"" D 0.24 B 0.12 TF 0.0098 TW 0.0062
  FRAMESECTION ""BOX250"" MATERIAL ""ST52"" SHAPE ""Box/Tube"" D 0.25 B 0.25 TF 0.012 TW 0.012
  FRAMESECTION ""UNP140"" MATERIAL ""ST37"" SHAPE ""Channel"" D 0.14 B 0.06 TF 0.010 TW 0.007
  FRAMESECTION ""2UNP140"" MATERIAL ""ST37"" SHAPE ""DoubleChannel"" D 0.14 B 0.14 TF 0.010 TW 0.007 DIS 0.02
  FRAMESECTION ""PIPE168"" MATERIAL ""A36"" SHAPE ""Pipe"" D 0.1683 TW 0.0071
  FRAMESECTION ""L100x10"" MATERIAL ""A992"" SHAPE ""Angle"" D 0.10 B 0.10 TF 0.010 TW 0.010
$ POINT COORDINATES
  POINT ""1"" 0 0
  POINT ""2"" 6 0
$ LINE CONNECTIVITIES
  LINE ""C1"" COLUMN ""1"" ""1"" 1
  LINE ""B1"" BEAM ""1"" ""2"" 0
  LINE ""D1"" BRACE ""1"" ""2"" 1
$ POINT ASSIGNS
  POINTASSIGN ""1"" ""Base"" RESTRAINT ""UX UY UZ RX RY RZ""
$ LINE ASSIGNS
  LINEASSIGN ""C1"" ""Story1"" SECTION ""BOX250""
  LINEASSIGN ""B1"" ""Story1"" SECTION ""IPE240"" RELEASE ""M3I M3J""
  LINEASSIGN ""D1"" ""Story1"" SECTION ""2UNP140"" RELEASE ""M2I M3I M2J M3J TI""
");
        // Material defaults: Fy per steel grade
        Assert(m.Materials["ST37"].IsSteel && Math.Abs(m.Materials["ST37"].FyMPa - 240) < 1e-6 && Math.Abs(m.Materials["ST37"].Ry - 1.2) < 1e-6, "ST37 material");
        // ST52, A36 and A992 carry no FY line, so these values (360, 250, 345 MPa) test the
        // per-grade defaults.
        Assert(m.Materials["ST52"].IsSteel && Math.Abs(m.Materials["ST52"].FyMPa - 360) < 1e-6, "ST52 defaults");
        Assert(m.Materials["A36"].IsSteel && Math.Abs(m.Materials["A36"].FyMPa - 250) < 1e-6, "A36 defaults");
        Assert(m.Materials["A992"].IsSteel && Math.Abs(m.Materials["A992"].FyMPa - 345) < 1e-6, "A992 defaults");
        // IPE 240 (exact I-section formulas, SI)
        var ipe = m.Sections["IPE240"];
        // Web over the clear depth plus two flanges: 0.0062·0.2204 + 2·0.12·0.0098 ≈ 3.718e-3 m²,
        // about 37.18 cm².
        double AipeE = 0.0062 * (0.24 - 2 * 0.0098) + 2 * 0.12 * 0.0098;
        Assert(ipe.IsSteel && Math.Abs(ipe.A - AipeE) < 1e-9, "IPE240 A");
        // Only lower bounds are checked here; the exact value is checked for area alone.
        Assert(ipe.I33 > 3.5e-5 && ipe.Z33 > 320e-6 && ipe.rx > 0.09 && ipe.ry > 0.025 && ipe.UnitWeightKgPerM > 28, "IPE240 props");
        // Box, Channel, DoubleChannel, Pipe, Angle: positive properties
        foreach (var nm in new[] { "IPE240", "BOX250", "UNP140", "2UNP140", "PIPE168", "L100x10" })
        {
            var s = m.Sections[nm];
            // Every one of the six shapes must produce all properties strictly positive, including
            // plastic moduli and radii of gyration.
            Assert(s.IsSteel && s.A > 0 && s.I33 > 0 && s.I22 > 0 && s.J > 0 && s.Z33 > 0 && s.Z22 > 0
                   && s.S33 > 0 && s.S22 > 0 && s.rx > 0 && s.ry > 0 && s.UnitWeightKgPerM > 0, nm + " props");
        }
        // Brace with full end releases
        var db = m.Frames.First(f => f.Label == "D1");
        Assert(db.IsBrace && db.RelI[3] && db.RelI[4] && db.RelI[5] && db.RelJ[4] && db.RelJ[5], "D1 brace releases");
        var bb = m.Frames.First(f => f.Label == "B1");
        // "M3I M3J" must set only index 5 at both ends and leave M2 fixed.
        Assert(bb.RelI[5] && bb.RelJ[5] && !bb.RelI[4], "B1 beam releases");
        // A·1e4 converts m² to cm², and Z33·1e6 converts m³ to cm³.
        Console.WriteLine($"steel e2k + 6 shapes: OK (IPE240 A={ipe.A * 1e4:0.00} cm², w={ipe.UnitWeightKgPerM:0.0} kg/m, BOX250 Z33={m.Sections["BOX250"].Z33 * 1e6:0} cm³)");
    }

    /// <summary>L=6 m simple beam in the XZ plane with M3 end releases, w=20 kN/m downward:
    /// end moments zero, end shears wL/2, midspan moment wL²/8. Then a propped cantilever
    /// with the M3 release at the far end only.</summary>
    static void SteelPinnedBeam()
    {
        // Both end joints are fully fixed, so the span behaves as simply supported only through
        // the M3 releases.
        double L = 6, w = 20;
        var m = new StructuralModel();
        m.Stories.Add(new Story { Name = "Base", Elev = 0, Index = 0 });
        m.Stories.Add(new Story { Name = "S1", Elev = 3, Height = 3, Index = 1 });
        m.Materials["ST37"] = Material.SteelPreset("ST37");
        // The numeric arguments follow the e2k order D, B, TF, TW, then the double-channel gap (0
        // here).
        m.Sections["IPE240"] = FrameSection.CreateSteel("IPE240", "ST37", "I/Wide Flange", 0.24, 0.12, 0.0098, 0.0062, 0);
        var i = J1(m, "1", 0, 0, 3, true);
        var j = J1(m, "2", L, 0, 3, true);
        var f = new Frame { Name = "B_PIN", Label = "B1", Story = "S1", I = i, J = j, Sec = m.Sections["IPE240"] };
        f.RelI[5] = f.RelJ[5] = true; // as stored by .e2k parsing (ModelReader)
        // Uniform load of w from A = 0 to B = L, acting in global −Z.
        f.Loads.Add(new SpanLoad { Pattern = "DL", Kind = 0, A = 0, B = L, Fa = w, Fb = w, Dir = new[] { 0.0, 0, -1 } });
        m.Frames.Add(f);
        var lc = new LoadCase { Name = "DL", Type = "Linear Static" };
        // Case DL applies pattern DL with scale factor 1.
        lc.Loads.Add(new("DL", 1));
        m.Cases["DL"] = lc;
        var an = new Analysis(m, new SolverOptions { PDelta = false });
        an.Prepare();
        var r = an.SolveStatic(lc);
        // StationForces takes a distance along the member. In the result, index 1 is V2 and index
        // 5 is M3.
        var v0 = an.StationForces(f, 0, r.U, an.LoadVector(lc.Loads));
        var vm = an.StationForces(f, L / 2, r.U, an.LoadVector(lc.Loads));
        var vL = an.StationForces(f, L, r.U, an.LoadVector(lc.Loads));
        Assert(Math.Abs(v0[5]) < 1e-6 && Math.Abs(vL[5]) < 1e-6, "pinned beam end moments must be zero");
        Assert(Math.Abs(Math.Abs(v0[1]) - w * L / 2) < 1e-4 && Math.Abs(Math.Abs(vL[1]) - w * L / 2) < 1e-4, "pinned beam end shears must equal wL/2");
        // Expected values are wL/2 = 60 kN and wL²/8 = 90 kN·m.
        Assert(Math.Abs(Math.Abs(vm[5]) - w * L * L / 8) < 1e-4, "pinned beam midspan M3 must equal wL²/8");
        Console.WriteLine($"steel pinned beam: M3(0)={v0[5]:0.000} M3(L/2)={Math.Abs(vm[5]):0.00} (exp 90.00) V2(0)={Math.Abs(v0[1]):0.00} (exp 60.00)");

        // Propped cantilever with the pin at the far end
        var p = new StructuralModel();
        p.Stories.Add(new Story { Name = "Base", Elev = 0, Index = 0 });
        p.Stories.Add(new Story { Name = "S1", Elev = 3, Height = 3, Index = 1 });
        p.Materials["ST37"] = Material.SteelPreset("ST37");
        p.Sections["IPE240"] = FrameSection.CreateSteel("IPE240", "ST37", "I/Wide Flange", 0.24, 0.12, 0.0098, 0.0062, 0);
        var q = J1(p, "1", 0, 0, 3, true);
        var r2 = J1(p, "2", L, 0, 3, true);
        var f2 = new Frame { Name = "B_PROP", Label = "B2", Story = "S1", I = q, J = r2, Sec = p.Sections["IPE240"] };
        // Releasing only the J end gives a propped cantilever, whose fixed-end moment is wL²/8 =
        // 90 kN·m. A tolerance of 2 allows for shear deformation.
        f2.RelJ[5] = true;
        f2.Loads.Add(new SpanLoad { Pattern = "DL", Kind = 0, A = 0, B = L, Fa = w, Fb = w, Dir = new[] { 0.0, 0, -1 } });
        p.Frames.Add(f2);
        var lc2 = new LoadCase { Name = "DL", Type = "Linear Static" };
        lc2.Loads.Add(new("DL", 1));
        p.Cases["DL"] = lc2;
        var an2 = new Analysis(p, new SolverOptions { PDelta = false });
        an2.Prepare();
        var r2b = an2.SolveStatic(lc2);
        var a0 = an2.StationForces(f2, 0, r2b.U, an2.LoadVector(lc2.Loads));
        var aL = an2.StationForces(f2, L, r2b.U, an2.LoadVector(lc2.Loads));
        Assert(Math.Abs(aL[5]) < 1e-6, "propped cantilever pinned end M3(L) must be zero");
        Assert(Math.Abs(Math.Abs(a0[5]) - w * L * L / 8) < 2, "propped cantilever fixed end M3(0) ~ wL²/8");
        // The change in V2 along the member must equal the total applied load, wL = 120 kN.
        Assert(Math.Abs(aL[1] - a0[1] - w * L) < 1e-4, "propped cantilever vertical equilibrium V2(L)-V2(0)=wL");
        Console.WriteLine($"steel propped beam: M3(0)={Math.Abs(a0[5]):0.00} (~90) M3(L)={aL[5]:0.000} Vsum={aL[1] - a0[1]:0.00} (exp 120.00)");
    }

    /// <summary>Two-bay one-storey steel frame of ST37 box columns and IPE-240 beams, the
    /// second bay pinned (M2/M3 releases), with a 2×UNP140 built-up brace in that bay:
    /// checks equilibrium, end releases and the steel design results of every member.</summary>
    static void SteelFrameAndBrace()
    {
        // Two 6 m bays, 3.5 m high, with 18 kN/m on each beam and a 200 kN lateral load.
        double H = 3.5, bay = 6, w = 18, fL = 200;
        var m = new StructuralModel();
        m.Stories.Add(new Story { Name = "Base", Elev = 0, Index = 0 });
        m.Stories.Add(new Story { Name = "S1", Elev = H, Height = H, Index = 1 });
        var mat = Material.SteelPreset("ST37");
        m.Materials["ST37"] = mat;
        var box = FrameSection.CreateSteel("BOX250x12", "ST37", "Box/Tube", 0.25, 0.25, 0.012, 0.012, 0);
        var ipe = FrameSection.CreateSteel("IPE240", "ST37", "I/Wide Flange", 0.24, 0.12, 0.0098, 0.0062, 0);
        var brace = FrameSection.CreateSteel("2UNP140", "ST37", "DoubleChannel", 0.14, 0.14, 0.010, 0.007, 0.02);
        m.Sections[box.Name] = box; m.Sections[ipe.Name] = ipe; m.Sections[brace.Name] = brace;

        var j1 = J1(m, "b1", 0, 0, 0, true);
        var j2 = J1(m, "b2", bay, 0, 0, true);
        var j3 = J1(m, "b3", 2 * bay, 0, 0, true);
        var t1 = J1(m, "t1", 0, 0, H, false);
        var t2 = J1(m, "t2", bay, 0, H, false);
        var t3 = J1(m, "t3", 2 * bay, 0, H, false);
        var c1 = new Frame { Name = "C1", Label = "C1", Story = "S1", I = j1, J = t1, Sec = box, IsColumn = true };
        var c2 = new Frame { Name = "C2", Label = "C2", Story = "S1", I = j2, J = t2, Sec = box, IsColumn = true };
        var c3 = new Frame { Name = "C3", Label = "C3", Story = "S1", I = j3, J = t3, Sec = box, IsColumn = true };
        var b1 = new Frame { Name = "B1", Label = "B1", Story = "S1", I = t1, J = t2, Sec = ipe }; // SMF bay (moment joints)
        var b2 = new Frame { Name = "B2", Label = "B2", Story = "S1", I = t2, J = t3, Sec = ipe }; // pinned bay
        // B2 releases M2 and M3 at both ends, leaving t3 without a moment connection.
        b2.RelI[4] = b2.RelI[5] = b2.RelJ[4] = b2.RelJ[5] = true;
        // The brace runs from the base of the middle column to the top of the right column.
        var d1 = new Frame { Name = "D1", Label = "D1", Story = "S1", I = j2, J = t3, Sec = brace, IsBrace = true }; // top at right
        d1.RelI[3] = d1.RelI[4] = d1.RelI[5] = d1.RelJ[4] = d1.RelJ[5] = true;

        // gravity on both beams (single combo "COMB")
        b1.Loads.Add(new SpanLoad { Pattern = "COMB", Kind = 0, A = 0, B = bay, Fa = w, Fb = w, Dir = new[] { 0.0, 0, -1 } });
        b2.Loads.Add(new SpanLoad { Pattern = "COMB", Kind = 0, A = 0, B = bay, Fa = w, Fb = w, Dir = new[] { 0.0, 0, -1 } });
        m.Frames.AddRange(new[] { c1, c2, c3, b1, b2, d1 });

        var lc = new LoadCase { Name = "COMB", Type = "Linear Static" };
        lc.Loads.Add(new("COMB", 1));
        m.Cases["COMB"] = lc;
        var an = new Analysis(m, new SolverOptions { PDelta = false });
        an.Prepare();
        // lateral joint force at the top-left joint t1
        var jl = new double[6 * m.JointList.Count];
        jl[6 * t1.Index] = fL;
        // The vector is attached to pattern COMB, so it is included when SolveStatic applies lc.
        an.JointLoads["COMB"] = jl;
        var r = an.SolveStatic(lc);

        // equilibrium: base reactions must balance the applied loads
        Assert(Math.Abs(r.Base[0] + fL) < 1e-3, "steel frame Fx equilibrium: base=" + r.Base[0]);
        Assert(Math.Abs(r.Base[2] - w * 2 * bay) < 1e-3, "steel frame Fz equilibrium: base=" + r.Base[2]);
        // brace / pinned beam sanity
        var bF = r.FrameEnds[d1.Name + "|0"];
        var bJ = r.FrameEnds[d1.Name + "|1"];
        Assert(Math.Abs(bF[3]) < 1e-5 && Math.Abs(bF[4]) < 1e-5 && Math.Abs(bF[5]) < 1e-5, "brace end I moments/T must be 0");
        Assert(Math.Abs(bJ[4]) < 1e-5 && Math.Abs(bJ[5]) < 1e-5, "brace end J moments must be 0");
        // The brace must take more than half of the 200 kN lateral load, which shows it is engaged
        // as a truss member.
        Assert(Math.Abs(bF[0]) > 100, "brace must carry major lateral axial load");
        var p1 = r.FrameEnds[b2.Name + "|0"];
        var p2 = r.FrameEnds[b2.Name + "|1"];
        Assert(Math.Abs(p1[5]) < 1e-5 && Math.Abs(p2[5]) < 1e-5, "pinned beam B2 end moments must be 0");

        // steel checks on every member; SCWB at moment-connected joints
        var chk = EtabsSolver.Design.SteelChecks.RunCase(an, r, 1.0, 1.0);
        // All six frames (three columns, two beams, one brace) must appear in the results.
        Assert(chk.Members.Count == 6, "all 6 steel members checked");
        foreach (var kv in chk.Members)
        {
            var s = kv.Value;
            Assert(s.Capacity.PhiPnT > 0 && s.Capacity.PhiPnC > 0 && s.Capacity.PhiMn3 > 0 && s.Capacity.PhiVn2 > 0, kv.Key.Name + " positive capacities");
            Assert(s.PmmRatio > 0 && s.PmmRatio < 10 && !double.IsNaN(s.PmmRatio), kv.Key.Name + " finite PMM ratio");
        }
        // Strong-column/weak-beam results are expected at t1 and t2, where B1 is moment-connected,
        // and not at t3, which meets only the pinned B2 and the brace.
        Assert(chk.Scwb.ContainsKey(t1) && chk.Scwb.ContainsKey(t2) && !chk.Scwb.ContainsKey(t3), "SCWB only at moment-connected joints");
        Assert(chk.Scwb[t1].Ratio > 0 && chk.Scwb[t1].Ratio < 1, "SCWB ratio at t1 passes (" + chk.Scwb[t1].Ratio + ")");
        Console.WriteLine($"steel frame+brace: BaseFx={r.Base[0]:0.0} BaseFz={r.Base[2]:0.0} BraceP={bF[0]:0.0} kN (M3={bF[5]:0.000}) WorstPMM={chk.WorstPmm:0.000} WorstV={chk.WorstShear:0.000} SCWB(t1)={chk.Scwb[t1].Ratio:0.000} Compact(C1)={chk.Members[c1].Compactness}");
    }
}
