/*
 * Command-line entry point: it reads the first argument and dispatches to a subcommand. kpoly and
 * kelem print one shell element's stiffness matrix. forces and roles print frame end forces or
 * beam roles for a model. check, walls, verify and design are handed to the Design code. run reads
 * the model from <dumpdir>/tables, prepares the analysis, runs modal, then every linear static
 * case and then every response spectrum case, timing each step. It then writes a markdown
 * comparison report and CSV files into out-<tag>.
 */
namespace EtabsSolver;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;

public static class Program
{
    public static int Main(string[] args)
    {
        // All number parsing and formatting is culture-independent.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        // Setting the default culture as well covers threads created later, so they parse and
        // format numbers the same way as this one.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        // selftest always exits with 0; failures are reported only through what SelfTest.Run does.
        if (args.Length > 0 && args[0] == "selftest")
        {
            SelfTest.Run();
            return 0;
        }
        if (args.Length > 1 && args[0] == "kpoly")
        {
            var ci = CultureInfo.InvariantCulture;
            // Points are separated by ':' and coordinates by ','; only the first two values of
            // each point are used, as X and Z. For example "0,0:2,0:2,3" gives a triangle.
            // Thickness, E and nu are optional and default to 0.3, 1e7 and 0.2.
            var pp = args[1].Split(':').Select(s => s.Split(',').Select(v => double.Parse(v, ci)).ToArray()).ToArray();
            double th = args.Length > 2 ? double.Parse(args[2], ci) : 0.3, e = args.Length > 3 ? double.Parse(args[3], ci) : 1e7, nu = args.Length > 4 ? double.Parse(args[4], ci) : 0.2;
            var s = new ShellElement { Nodes = pp.Length };
            // The element always has four joint slots. When fewer points are given, the last point
            // fills the remaining slots, so k = 3 reads pp[2] for a triangle.
            for (int k = 0; k < 4; k++) { var c = pp[Math.Min(k, pp.Length - 1)]; s.N[k] = new Joint { Name = (k+1).ToString(), X = c[0], Z = c[1] }; }
            // For a triangle, the fourth slot then holds the very same joint object as the third,
            // not a separate joint at equal coordinates.
            if (pp.Length == 3) s.N[3] = s.N[2];
            // G comes from the isotropic relation with nu. E = 1e7 and nu = 0.2 give G ≈ 4.1667e6.
            s.Build(new Material { E = e, Nu = nu, G = e / (2 * (1 + nu)) }, th, "Shell-Thin", new double[] { 1,1,1,1,1,1,1,1,1,1 });
            int nd = 6 * pp.Length;
            var accf = new double[nd, nd];
            // Folds the 24 four-node DOFs onto 6 per given point, so the repeated node's stiffness
            // adds into the last real node. For a triangle, i = 20 gives node 3, which maps to
            // node 2, so the index is 12 + 2 = 14. For a quad the map is the identity.
            Func<int, int> map = i => ((i / 6 >= pp.Length ? pp.Length - 1 : i / 6) * 6) + i % 6;
            for (int p = 0; p < 24; p++) for (int q = 0; q < 24; q++) accf[map(p), map(q)] += s.K[p, q];
            // Each output line is one column q of the matrix, in round-trip "R" format so no
            // digits are lost.
            for (int q = 0; q < nd; q++) System.Console.WriteLine(String.Join(",", Enumerable.Range(0, nd).Select(i => accf[i, q].ToString("R", ci))));
            return 0;
        }
        if (args.Length > 2 && args[0] == "kelem")
        {
            var ci = CultureInfo.InvariantCulture;
            // The rectangle has width w along X and length lc along Z. Joints 1 to 4 run around it
            // from (0,0) through (w,0) and (w,lc) to (0,lc).
            double lc = double.Parse(args[1], ci), w = double.Parse(args[2], ci);
            double th = args.Length > 3 ? double.Parse(args[3], ci) : 0.3;
            double e = args.Length > 4 ? double.Parse(args[4], ci) : 1e7;
            double nu = args.Length > 5 ? double.Parse(args[5], ci) : 0.2;
            var s = new ShellElement();
            s.N[0] = new Joint { Name = "1", X = 0, Z = 0 }; s.N[1] = new Joint { Name = "2", X = w, Z = 0 };
            s.N[2] = new Joint { Name = "3", X = w, Z = lc }; s.N[3] = new Joint { Name = "4", X = 0, Z = lc };
            double[] aa = { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
            // The ten factors default to 1. A slash-separated argument 7 overrides them from the
            // first one on, and values past the tenth are ignored. Argument 6 chooses the shell
            // type, with "Shell-Thin" as the default.
            if (args.Length > 7) { var p = args[7].Split('/'); for (int i = 0; i < p.Length && i < 10; i++) aa[i] = double.Parse(p[i], ci); }
            s.Build(new Material { E = e, Nu = nu, G = e / (2 * (1 + nu)) }, th, args.Length > 6 ? args[6] : "Shell-Thin", aa);
            for (int q = 0; q < 24; q++) System.Console.WriteLine(String.Join(",", Enumerable.Range(0, 24).Select(i => s.K[i, q].ToString("R", ci))));
            return 0;
        }
        if (args.Length > 2 && args[0] == "forces")
        {
            // end forces of the frames with one label, one line per case
            var mm = ModelReader.Read(Path.Combine(Path.GetFullPath(args[1]), "tables"));
            // Results come back keyed by case name. --membrane may appear anywhere in the
            // arguments because it is found with Contains.
            var fres = EtabsSolver.Design.Engine.Analyze(mm, new SolverOptions { MembraneFloorsRigid = args.Contains("--membrane") }, out var an1, out _);
            foreach (var f in mm.Frames.Where(x => x.Label == args[2]))
            {
                // End releases are printed as strings of 1 and 0, one digit per flag.
                Console.WriteLine(f.Name + " " + f.Story + " I=" + f.I.Name + "(" + f.I.Z + ") J=" + f.J.Name + "(" + f.J.Z + ") L=" + f.Length.ToString("0.00")
                    + " relI=" + string.Join("", f.RelI.Select(b => b ? 1 : 0)) + " relJ=" + string.Join("", f.RelJ.Select(b => b ? 1 : 0)));
                // Argument 3 is taken as a comma-separated case list unless it starts with "--".
                // Otherwise Dead, EQX, EQY and SPX are used.
                foreach (var c in (args.Length > 3 && !args[3].StartsWith("--") ? args[3] : "Dead,EQX,EQY,SPX").Split(','))
                {
                    if (fres.TryGetValue(c, out var r) && r.FrameEnds.TryGetValue(f.Name + "|0", out var e))
                        Console.WriteLine("   " + c + ": P " + e[0].ToString("0.0") + " V2 " + e[1].ToString("0.0") + " V3 " + e[2].ToString("0.0") + " M2 " + e[4].ToString("0.0") + " M3 " + e[5].ToString("0.0"));
                    // When the case lookup fails, r is left null, and this check keeps the J-end
                    // lookup from dereferencing it.
                    if (args.Contains("--j") && r != null && r.FrameEnds.TryGetValue(f.Name + "|1", out var ej))
                        Console.WriteLine("   " + c + " J: P " + ej[0].ToString("0.0") + " V2 " + ej[1].ToString("0.0") + " T " + ej[3].ToString("0.00") + " M3 " + ej[5].ToString("0.0"));
                }
            }
            return 0;
        }
        if (args.Length > 1 && args[0] == "roles")
        {
            var mm = ModelReader.Read(Path.Combine(Path.GetFullPath(args[1]), "tables"));
            var roles = Design.BeamRoles.FromModel(mm);
            Console.WriteLine(roles.ToString());
            foreach (var l in roles.EquilibriumLines()) Console.WriteLine("  equilibrium: " + l);
            foreach (var x in roles.Notes) Console.WriteLine("  " + x);
            Console.WriteLine("  perimeter labels: " + roles.PerimeterLabels());
            return 0;
        }
        if (args.Length > 1 && args[0] == "check")
            return Design.Engine.CheckCommand(Path.GetFullPath(args[1]));
        if (args.Length > 1 && args[0] == "walls")
            return Design.Engine.WallsCommand(Path.GetFullPath(args[1]), args);
        if (args.Length > 2 && args[0] == "verify")
            return Design.Verify.Command(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]));
        if (args.Length > 1 && args[0] == "design")
            return Design.Engine.DesignCommand(Path.GetFullPath(args[1]), args);
        // Any other first argument, or a known subcommand given too few arguments, ends up here:
        // it prints the usage line and returns 2.
        if (args.Length < 2 || args[0] != "run") { Console.WriteLine("etabssolver run <dumpdir> [--nopdelta] [--swfull] [--tag t]"); return 2; }
        var root = Path.GetFullPath(args[1]);
        var opt = new SolverOptions();
        string tag = "base";
        // Flags that take a value consume the next argument through ++i, and unknown flags are
        // ignored. --thinshear sets a static factor on ShellElement, so it applies to every shell
        // built in this process.
        for (int i = 2; i < args.Length; i++)
        {
            if (args[i] == "--nopdelta") opt.PDelta = false;
            else if (args[i] == "--swfull") opt.SelfWeightClear = false;
            else if (args[i] == "--eccx") opt.EccSignX = double.Parse(args[++i]);
            else if (args[i] == "--eccy") opt.EccSignY = double.Parse(args[++i]);
            else if (args[i] == "--tag") tag = args[++i];
            else if (args[i] == "--rigid0") opt.RigidZones = false;
            else if (args[i] == "--nolump") opt.LumpToStories = false;
            else if (args[i] == "--diaphint") opt.DiaphragmInterior = true;
            else if (args[i] == "--elemmass") opt.ObjectMass = false;
            else if (args[i] == "--pathmass") opt.AreaMassToNodes = false;
            else if (args[i] == "--nolumppoint") opt.LumpToPoint = false;
            else if (args[i] == "--nomod") opt.Modifiers = false;
            else if (args[i] == "--membrane") opt.MembraneFloorsRigid = true;
            else if (args[i] == "--notransform") opt.Transform = false;
            else if (args[i] == "--shells") opt.Shells = true;
            else if (args[i] == "--thinshear") ShellElement.ThinShearFactor = double.Parse(args[++i], CultureInfo.InvariantCulture);
        }
        Directory.CreateDirectory(Path.Combine(root, "out-" + tag));
        var outDir = Path.Combine(root, "out-" + tag);
        // sw times the whole run from reading through the spectrum cases, while clock is restarted
        // for each step.
        var sw = Stopwatch.StartNew();
        var clock = Stopwatch.StartNew();
        var model = ModelReader.Read(Path.Combine(root, "tables"));
        double tRead = clock.Elapsed.TotalSeconds;
        var analysis = new Analysis(model, opt);
        clock.Restart();
        analysis.Prepare();
        double tPrep = clock.Elapsed.TotalSeconds;
        clock.Restart();
        var modal = model.Cases.Values.FirstOrDefault(c => c.Type == "Modal - Eigen");
        analysis.ModalFromModel();
        double tModal = clock.Elapsed.TotalSeconds;
        clock.Restart();
        var allResults = new List<CaseResult>();
        // All static cases are solved before any spectrum case, each in the order the model's case
        // dictionary yields them.
        foreach (var lc in model.Cases.Values.Where(c => c.Type == "Linear Static"))
            allResults.Add(analysis.SolveStatic(lc));
        double tStatic = clock.Elapsed.TotalSeconds;
        clock.Restart();
        foreach (var lc in model.Cases.Values.Where(c => c.Type == "Response Spectrum"))
            allResults.Add(analysis.SolveSpectrum(lc));
        double tSpectrum = clock.Elapsed.TotalSeconds;
        // The total excludes report building and file writing.
        double runtotal = sw.Elapsed.TotalSeconds;

        // Compare opens the same tables directory again on its own, separately from ModelReader.
        var cmp = new Compare(new Tables(Path.Combine(root, "tables")), analysis) { OutDir = outDir };
        cmp.Md.AppendLine("# Solver vs ETABS — " + Path.GetFileName(root) + " (" + tag + ")");
        cmp.Md.AppendLine();
        double tEtabs = 0;
        string etabsTimeFile = Path.Combine(root, "etabs-analysis-seconds.txt");
        // The ETABS time is optional; without the file, the report shows 0.
        if (File.Exists(etabsTimeFile)) tEtabs = double.Parse(File.ReadAllText(etabsTimeFile).Trim(), CultureInfo.InvariantCulture);
        cmp.Md.AppendLine("Options: rigid zones " + (opt.RigidZones ? "on" : "OFF") + ", modifiers " + (opt.Modifiers ? "on" : "OFF")
            + ", lump to stories " + (opt.LumpToStories ? "on" : "off") + ", P-delta " + (opt.PDelta ? "on" : "off")
            + ", self weight on " + (opt.SelfWeightClear ? "beam clear length (ETABS Auto)" : "full length") + ".");
        cmp.Md.AppendLine();
        cmp.Md.AppendLine("| step | seconds |");
        cmp.Md.AppendLine("|---|---|");
        cmp.Md.AppendLine("| read tables → model | " + tRead.ToString("0.000") + " |");
        foreach (var kv in analysis.Timing) cmp.Md.AppendLine("| " + kv.Key + " | " + kv.Value.ToString("0.000") + " |");
        cmp.Md.AppendLine("| modal (" + analysis.Periods.Length + " modes) | " + tModal.ToString("0.000") + " |");
        // The Envelope flag marks spectrum results, which separates the two case counts.
        cmp.Md.AppendLine("| " + allResults.Count(r => !r.Envelope) + " static cases | " + tStatic.ToString("0.000") + " |");
        cmp.Md.AppendLine("| " + allResults.Count(r => r.Envelope) + " spectrum cases | " + tSpectrum.ToString("0.000") + " |");
        cmp.Md.AppendLine("| **total, ours** | **" + runtotal.ToString("0.00") + "** |");
        cmp.Md.AppendLine("| ETABS RunAnalysis (same cases) | " + tEtabs.ToString("0.00") + " |");
        cmp.Md.AppendLine();
        cmp.Md.AppendLine("Model: " + model.JointList.Count + " joints, " + model.Frames.Count + " frames, " + model.Areas.Count
            + " areas, " + model.Stories.Count + " levels; " + analysis.NEq + " equations.");
        cmp.Md.AppendLine();

        cmp.Periods();
        cmp.Masses();
        cmp.Cases(allResults);

        // assemble the report
        var body = cmp.Md.ToString();
        // The buffer is cleared so SummaryTable's output can be captured alone and spliced in
        // ahead of the "### Periods" heading. If the body lacks that heading, IndexOf returns -1
        // and Substring throws.
        cmp.Md.Clear();
        cmp.SummaryTable();
        var summary = cmp.Md.ToString();
        var sb = new StringBuilder();
        sb.Append(body.Substring(0, body.IndexOf("### Periods")));
        sb.Append(summary);
        sb.Append(body.Substring(body.IndexOf("### Periods")));
        sb.AppendLine("### Notes from the reader / solver");
        // Reader notes are deduplicated. From the solver log, lines starting with "joint " are
        // dropped and at most 60 are kept for the report.
        foreach (var n in model.Notes.Distinct()) sb.AppendLine("- " + n);
        foreach (var n in analysis.Log.Where(x => !x.StartsWith("joint ")).Take(60)) sb.AppendLine("- " + n);
        // log.txt keeps every note and log line in full. The masses file written next lists only
        // joints with mass above 1e-6, followed by "lumped:" rows whose z column is left empty.
        File.WriteAllLines(Path.Combine(outDir, "log.txt"), model.Notes.Concat(analysis.Log));
        // joint masses, for checking against the ETABS tables
        File.WriteAllLines(Path.Combine(outDir, "masses.csv"), new[] { "joint,story,x,y,z,mass,diaphragm" }.Concat(
            model.JointList.Where(j => analysis.JMass[j.Index] > 1e-6)
                .Select(j => j.Name + "," + j.Story + "," + j.X.ToString("0.###") + "," + j.Y.ToString("0.###") + "," + j.Z.ToString("0.###") + ","
                    + analysis.JMass[j.Index].ToString("0.0000") + "," + (analysis.DiaphOf[j.Index] != null ? analysis.DiaphOf[j.Index].Key : ""))
            .Concat(analysis.LumpedUp.Select(x => "lumped:" + x.Item1.Name + "," + model.Stories[x.Item2].Name + "," + x.Item1.X.ToString("0.###") + "," + x.Item1.Y.ToString("0.###") + ",," + x.Item3.ToString("0.0000") + ","))));

        // joint displacements per case, for comparing one case on its own
        foreach (var r in allResults.Where(r => !r.Envelope && r.JointU.Count > 0))
            File.WriteAllLines(Path.Combine(outDir, "joints-" + r.Case + ".csv"), new[] { "joint,ux,uy,uz,rx,ry,rz" }.Concat(
                r.JointU.Select(kv => kv.Key + "," + string.Join(",", kv.Value.Select(v => v.ToString("E5", CultureInfo.InvariantCulture))))));
        // reactions
        foreach (var r in allResults.Where(r => !r.Envelope && r.Reactions.Count > 0))
            File.WriteAllLines(Path.Combine(outDir, "reactions-" + r.Case + ".csv"), new[] { "joint,fx,fy,fz,mx,my,mz" }.Concat(
                r.Reactions.Select(kv => kv.Key + "," + string.Join(",", kv.Value.Select(v => v.ToString("0.000", CultureInfo.InvariantCulture)))))
                .Concat(new[] { "applied," + string.Join(",", r.Applied.Select(v => v.ToString("0.000", CultureInfo.InvariantCulture))) }));

        // Written as UTF-8 without a byte order mark, and the same text is echoed to the console.
        File.WriteAllText(Path.Combine(outDir, "report.md"), sb.ToString(), new UTF8Encoding(false));
        Console.WriteLine(sb.ToString());
        return 0;
    }
}
