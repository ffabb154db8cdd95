/*
 * Reads a model's exported tables, runs the engine's own linear analysis and design checks, and
 * writes markdown reports and CSV files into the model folder or a design-<tag> subfolder.
 * CheckCommand compares the engine's results for the model as it stands against the reference
 * design tables through CompareWithEtabs. DesignCommand lets the Optimizer resize members, then
 * repeats its run for walls, dual-system shares, the soft-story spectrum scaling and redundancy ρ
 * before writing the reports. WallsCommand reports only the wall controls. All commands share the
 * same order: tables, model, design model, spec, frame type from the tables, combos, then roof and
 * dual-share setup for edition 4, then analysis. The static Membrane flag and the static fields
 * they set on Checks stay in place for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Diagnostics;

namespace EtabsSolver.Design {
  public static class Engine {
    /// <summary>
    /// Invariant culture for every parse and format, so numbers use '.' as the decimal point
    /// whatever the machine's locale is, and the CSV files keep their comma columns.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>The model's linear static and response spectrum cases, run with the engine's own stiffness. Spectra use the
    /// per-story T from the model's modal case.</summary>
    public static Dictionary<string, CaseResult> Analyze(StructuralModel m, SolverOptions opt, out Analysis an, out double seconds) {
      // Times the whole analysis, preparation and modal step included, and hands the time back
      // through seconds.
      var sw = Stopwatch.StartNew();
      an = new Analysis(m, opt);
      an.Prepare();
      // Periods are taken from the model's modal case before any spectrum case is solved, because
      // SolveSpectrum uses them.
      an.ModalFromModel();
      // Results are keyed by case name, ignoring case. A spectrum case whose name differs from a
      // static case's only in letter case overwrites that static result, because spectra are
      // stored second.
      var res=new Dictionary<string, CaseResult>(StringComparer.OrdinalIgnoreCase);
      foreach (var cs in m.Cases.Values.Where(c => c.Type == "Linear Static")) res[cs.Name] = an.SolveStatic(cs);
      foreach (var cs in m.Cases.Values.Where(c => c.Type == "Response Spectrum")) res[cs.Name] = an.SolveSpectrum(cs);
      seconds = sw.Elapsed.TotalSeconds;
      return res;
    }

    /// <summary>
    /// CheckCommand and WallsCommand set this flag from SOLVER_MEMBRANE before they build options
    /// from it. DesignCommand ignores it and always passes true.
    /// </summary>
    public static bool Membrane;

    /// <summary>Analysis options for the design: membrane floors rigid or not; shells are off when wide
    /// columns are used.</summary>
    public static SolverOptions DesignOptions(bool membrane) { return new SolverOptions { MembraneFloorsRigid = membrane,Shells= !UseWideColumns }; }
    /// <summary>
    /// Read once, when the type is first used; only the exact value "1" turns it on. DesignOptions
    /// then turns shells off, and DesignCommand skips every wall pass.
    /// </summary>
    public static readonly bool UseWideColumns=Environment.GetEnvironmentVariable("SOLVER_WIDECOL")=="1";

    /// <summary>check: run the engine's checks over the model as is and compare with the ETABS
    /// designer on the design combos.</summary>
    public static int CheckCommand(string dir) {
      // Rigid membrane floors only when SOLVER_MEMBRANE is exactly "1"; any other value, or none,
      // gives false.
      Membrane = Environment.GetEnvironmentVariable("SOLVER_MEMBRANE") == "1";
      var shearLim = Environment.GetEnvironmentVariable("SHEAR_LIM");
      // Overrides a static limit on Checks for the rest of the process. The value is parsed with
      // the invariant culture, so "0.8" works and "0,8" throws FormatException.
      if (!string.IsNullOrEmpty(shearLim)) Checks.ShearLimitSpecial = double.Parse(shearLim, C);
      var t = new Tables(Path.Combine(dir, "tables"));
      // The tables folder is read twice: once as raw tables, for lookups by table name, and once
      // as the structural model the analysis needs.
      var m = ModelReader.Read(Path.Combine(dir, "tables"));
      var dm = DesignModel.Read(m, t);
      var spec = Spec.Read(dir, m, "design-spec.txt");
      // The frame type comes from the tables before checks run, because later steps such as
      // VtRatio and the B/C limit use spec.FrameType.
      spec.FrameTypeFromModel(t);
      var combos = Combos.Read(t);
      // The out Analysis is reused below for roof detection, ρ and the soft-story report, so those
      // steps need no new solve.
      var res = Analyze(m, DesignOptions(Membrane), out var an, out var sAn);
      // Edition 4 only: after the spec is checked, the roof stories found from this analysis are
      // stored in the spec, and then Dual4 sets the dual-system shares. Its note is not printed
      // here.
      if (spec.Ed4) {
        Seismic2800.Ed4.Check(spec);
        spec.SetRoof(RoofStories.Detect(m, an, spec));
        Dual4(spec);
      }
      // Started after the analysis, so sChk measures only the diagnostic override and Checks.Run.
      var sw = Stopwatch.StartNew();
      // Diagnostic: Checks.ForceBeamAs[name] holds four values, [0] top End-I, [1] top End-J, [2]
      // bottom End-I, [3] bottom End-J, each the largest over the rows. For example, End-J rows
      // with As Top 0.0012 and 0.0010 give a[1] = 1200 mm².
      if (Environment.GetEnvironmentVariable("SOLVER_DIAG_ETABSAS") == "1") {
        // force the beam end rebar to the ETABS flexure envelope values
        var bf = t["Concrete Beam Flexure Envelope - ACI 318-14"];
        foreach (var r in bf.Rows) {
          var loc = bf.S(r, "Location"); if (loc != "End-I" && loc != "End-J") continue;
          int i = loc == "End-I" ? 0 : 1; var name = bf.S(r, "UniqueName");
          if (!Checks.ForceBeamAs.TryGetValue(name, out var a)) Checks.ForceBeamAs[name] = a = new double[4];
          // Table areas are multiplied by 1e6 to give mm². Max keeps the largest value over
          // repeated rows for the same end, and new arrays start at 0.
          a[i] = Math.Max(a[i], bf.D(r, "As Top", 0) * 1e6); a[2 + i] = Math.Max(a[2 + i], bf.D(r, "As Bot", 0) * 1e6); }
      }
      // Runs every check over the analysis results for the design combos. ck carries the
      // per-member maps that the comparison and summary below read.
      var ck = Checks.Run(an, res, combos, dm, spec); var sChk = sw.Elapsed.TotalSeconds;

      var md = new StringBuilder();
      md.AppendLine("# Checks vs ETABS design — " + Path.GetFileName(dir));
      md.AppendLine();
      md.AppendLine("Spec: " + spec.Describe() + ". Design combos: " + combos.Design.Count + ".");
      md.AppendLine("Time: analysis " + sAn.ToString("0.00", C) + " s, checks " + sChk.ToString("0.00", C) + " s (column shear " + Checks.ColShearSeconds.ToString("0.00", C) + ").");
      md.AppendLine();

      // Appends its summary lines to md and returns the CSV rows, header first. The lines below
      // add more rows to the same list.
      var rows = CompareWithEtabs(t, m, dm, spec, combos, res, ck, md, dir);
      var roles=BeamRoles.FromModel(m);
      md.AppendLine("Beam roles (BeamRoles port): "+roles + (roles.EquilibriumLines().Count>0?" — "+string.Join("; ",roles.EquilibriumLines()):"")+(roles.Notes.Count>0?" | "+string.Join(" ",roles.Notes):""));
      md.AppendLine("Beam minimum depth (deflection plugin): " + ck.DeflFails() + " of " + ck.BeamDefl.Count + " beams below h_min.");
      // The joint aspect warning lists at most the first ten beams, then adds an ellipsis.
      if (ck.BeamJointAspect.Count>0) md.AppendLine("⚠ Joint aspect ratio (ACI 18.8.2.4, warning only — column extent along the beam < ½ beam depth): "+ck.BeamJointAspect.Count+" beams — "+string.Join("; ",ck.BeamJointAspect.Take(10).Select(kv=>kv.Key.Name+": "+kv.Value)) + (ck.BeamJointAspect.Count>10?" …":"")+".");
      // hmin rows reuse the comparison columns: the "etabs" column holds the beam's current depth
      // H and "ours" holds the required minimum depth, with the length after them.
      foreach (var kv in ck.BeamMinH) rows.Add("hmin," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + dm.Beam[kv.Key].H.ToString("0", C) + "," + kv.Value.ToString("0", C) + "," + kv.Key.Length.ToString("0.000", C));
      // Roof stories are found again from the same analysis, so the report shows them whether or
      // not edition 4 is on.
      md.AppendLine(RoofStories.Detect(m, an, spec).Markdown());
      // RhoReport may run more full analyses through the callback it hands to Rho.Evaluate, so
      // this line can take much longer than the others.
      md.AppendLine(RhoReport(m, dm, ck, spec, an, res, DesignOptions(Membrane)));
      md.AppendLine(SoftStory.Run(m, DesignOptions(Membrane), res, an, spec, out var _));
      if (t.Has("Story Stiffness")) md.AppendLine("(ETABS 'Story Stiffness' is shear ÷ drift of a load case, not the 2800 definition — not compared.)");

      // §5 wall detailing
      var walls = FreshWallControls(dir, t, dm, spec, combos, DesignOptions(Membrane));
      // Wall controls run on a model read fresh, so their analysis does not touch m or an. The
      // walls CSV is written next to the report.
      md.AppendLine(walls.Run());
      File.WriteAllLines(Path.Combine(dir, "walls-detail.csv"), walls.Csv);
      md.AppendLine();
      // BcFailList adds the labels of columns over the B/C limit in brackets right after the
      // count, or nothing when there are none.
      md.AppendLine("Ours: worst drift " + ck.WorstDrift.ToString("0.00", C) + ", PMM > limit " + ck.PmmFails(spec) + ", beams ρ > ρmax " + ck.BeamFails() + ", B/C > limit " + ck.BcFails(spec) + BcFailList(ck,spec) + ", concrete " + ck.Concrete.ToString("0.0", C) + " m³, steel " + ck.Steel.ToString("0.0", C) + " t.");
      // UTF-8 without a byte-order mark.
      File.WriteAllText(Path.Combine(dir, "check-report.md"), md.ToString(), new UTF8Encoding(false));
      File.WriteAllLines(Path.Combine(dir, "check-detail.csv"), rows);
      Console.WriteLine(md.ToString());
      // The design model's log is printed after the report, not written to the file.
      foreach (var l in dm.Log) Console.WriteLine(l);
      // Always exits with 0, whatever the checks found.
      return 0;
    }

    /// <summary>
    /// For each kind of result, reads the reference table, keys it by UniqueName, matches it to the
    /// engine's result for the frame of that name, and adds one CSV row per pair plus one summary
    /// line. Ratios are compared as ours − table; areas and forces are compared relative to the
    /// table value. Tables read without t.Has must exist in the export.
    /// </summary>
    public static List<string> CompareWithEtabs(Tables t, StructuralModel m, DesignModel dm, Spec spec, Combos combos, Dictionary<string, CaseResult> res, Checks ck, StringBuilder md, string dir) {
      var rows = new List<string> { "kind,frame,label,story,etabs,ours,diff" };
      // --- column PMM ---
      var tc = t["Concrete Column Design Summary - ACI 318-14"];
      // For each column, the largest PMM ratio over its rows; NaN cells are skipped. opt keeps the
      // DesignOpt of the column's last row, whether or not its ratio parsed.
      var et = new Dictionary<string, double>();           // unique → max PMM ratio among design combos
      var opt = new Dictionary<string, string>();
      foreach (var r in tc.Rows) { var u = tc.S(r, "UniqueName"); var v = tc.D(r, "PMMRatio", double.NaN); opt[u] = tc.S(r, "DesignOpt"); if (!double.IsNaN(v)) et[u] = et.TryGetValue(u, out var p) ? Math.Max(p, v) : v; }
      var pmmDiff = new List<double>();
      // Only columns whose DesignOpt is "Check", that is sections checked and not designed, are
      // compared. Because every row fills opt, opt has an entry for every name in et.
      foreach (var kv in ck.Pmm) if (et.TryGetValue(kv.Key.Name, out var e)) { if (opt[kv.Key.Name] != "Check") continue; pmmDiff.Add(kv.Value - e); rows.Add("pmm," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + e.ToString("0.000", C) + "," + kv.Value.ToString("0.000", C) + "," + (kv.Value - e).ToString("0.000", C)); }

      // --- column PMM capacity (PMM envelope), own model over all section sizes ---
      var pe = t["Concrete Column PMM Envelope - ACI 318-14"];
      // Tests the capacity model alone: for each envelope row it recomputes the ratio from the
      // table's own governing forces, so differences in analysis forces drop out.
      var pmmM = new List<double>();
      var byName = dm.Col.ToDictionary(k => k.Key.Name, k => k.Value);
      foreach (var r in pe.Rows) {
        if (!byName.TryGetValue(pe.S(r, "UniqueName"), out var s)) continue;
        // Columns that the engine designs itself are left out.
        if (s.Designed) continue;
        // Rows with a ratio under 0.30 are skipped, so small ratios with large relative noise stay
        // out of the statistic.
        var et1 = pe.D(r, "PMM Ratio or Rebar %", double.NaN); if (double.IsNaN(et1) || et1 < 0.30) continue;
        // P is scaled by 1000 and the moments by 1e6 into the units Capacity.Ratio takes. Moments
        // enter as magnitudes.
        var pu = pe.D(r, "P", 0) * 1000; var mx = Math.Abs(pe.D(r, "M Major", 0)) * 1e6; var my = Math.Abs(pe.D(r, "M Minor", 0)) * 1e6;
        // One load point, the row's P, M major and M minor, checked against the section's current
        // steel s.As.
        var c = Capacity.Ratio(s, s.As, new[] { new[] { pu, mx, my } });
        pmmM.Add(c - et1);
        rows.Add("capacity," + pe.S(r, "UniqueName") + "," + pe.S(r, "Label") + "," + pe.S(r, "Story") + "," + et1.ToString("0.000", C) + "," + c.ToString("0.000", C) + "," + (c - et1).ToString("0.000", C)); }
      md.AppendLine("PMM capacity model alone (our ratio of ETABS's governing P, M3, M2), ours − ETABS: n=" + pmmM.Count + Stat(pmmM));
      // "-" stands in for the maximum when either side has no results.
      md.AppendLine("PMM ratio (Check sections), ours − ETABS: n=" + pmmDiff.Count + Stat(pmmDiff) + "; ETABS max " + (et.Count > 0 ? et.Values.Max().ToString("0.00", C) : "-") + ", ours max " + (ck.Pmm.Count > 0 ? ck.Pmm.Values.Max().ToString("0.00", C) : "-"));

      // --- beam flexure ---
      var tb = t["Concrete Beam Flexure Envelope - ACI 318-14"];
      // abDiff holds |Δ| in percent for the mean and median; abSigned keeps the sign for the
      // signed mean and the worst values on both sides.
      var abDiff = new List<double>(); var abSigned=new List<double>();
      // Layout of the BeamAs array as read here: [6]/[7] top at End-I/End-J, [8]/[9] bottom at
      // End-I/End-J, [10]/[11] top and bottom at the middle, and [4]/[5] the largest top and
      // bottom over the member, used for ρ below.
      var ba = ck.BeamAs.ToDictionary(k => k.Key.Name, k => k.Value);
      foreach (var r in tb.Rows) {
        if (!ba.TryGetValue(tb.S(r, "UniqueName"), out var ours)) continue;
        string loc = tb.S(r, "Location"); if (loc != "End-I" && loc != "End-J" && loc != "Middle") continue;
        var top = tb.D(r, "As Top", 0) * 1e6; var bot = tb.D(r, "As Bot", 0) * 1e6;
        var atop = loc == "Middle" ? ours[10] : ours[loc == "End-I" ? 6 : 7]; var abot = loc == "Middle" ? ours[11] : ours[loc == "End-I" ? 8 : 9];
        foreach (var pair in new[] { Tuple.Create(top, atop, "top"), Tuple.Create(bot, abot, "bot") }) {
          // Table areas under 100 mm² are skipped, so nearly empty faces do not give huge
          // percentages or divide by zero. For example, table 1000 and ours 1100 give +10.0.
          if (pair.Item1 < 100) continue;
          var d = (pair.Item2 - pair.Item1) / pair.Item1 * 100; abDiff.Add(Math.Abs(d)); abSigned.Add(d);
          rows.Add("beam-" + pair.Item3 + "-" + loc + "," + tb.S(r, "UniqueName") + "," + tb.S(r, "Label") + "," + tb.S(r, "Story") + "," + pair.Item1.ToString("0", C) + "," + pair.Item2.ToString("0", C) + "," + d.ToString("0.0", C)); }
      }
      // beam As at each ETABS design station, matched to the nearest station of ours
      if (t.Has("Concrete Beam Design Summary - ACI 318-14")) {
        var bs = t["Concrete Beam Design Summary - ACI 318-14"];
        var br = ck.BeamStationAs.ToDictionary(k => k.Key.Name, k => k.Value);
        var stDiff = new List<double>(); var stSigned=new List<double>();
        string lastU = null; double lastSt = double.NaN;
        foreach (var r in bs.Rows) {
          var u = bs.S(r, "UniqueName"); var st = bs.D(r, "Station", 0);
          // A row with the same frame and the same station as the row before it, within 1e-4, is
          // the second section at a support. This relies on a frame's rows being consecutive and
          // in station order.
          bool dup = u == lastU && Math.Abs(st - lastSt) < 1e-4;        // ETABS puts two sections at a support
          lastU = u; lastSt = st;
          if (!br.TryGetValue(u, out var ours)) continue;
          // The first row at a station is probed 1e-4 before it and the second row 1e-4 after it,
          // so each side of the support finds the station of ours on that side.
          var probeSt = st + (dup ? 1e-4 : -1e-4);                          // the first just before the station, the second just after
          // ours[0] holds our stations, ours[1] the top As and ours[2] the bottom As. Only
          // stations closer than 0.02 count. The 1e-9 margin keeps the first index when two
          // stations are equally close.
          int k = -1; double dist = 0.02;                               // nearest station of ours, within 0.02
          for (int i = 0; i < ours[0].Length; i++) { var dd = Math.Abs(ours[0][i] - probeSt); if (dd < dist - 1e-9) { dist = dd; k = i; } }
          // A second section needs a station of ours within 5e-5 of its probe. For example, at
          // station 3.0 with only 3.0 among ours, the first row matches at distance 1e-4, but the
          // second row's probe 3.0001 misses and is skipped.
          if (k < 0 || (dup && dist > 5e-5)) continue;
          var top = bs.D(r, "AsTop", 0) * 1e6; var bot = bs.D(r, "AsBot", 0) * 1e6;
          foreach (var pair in new[] { Tuple.Create(top, ours[1][k], "top"), Tuple.Create(bot, ours[2][k], "bot") }) {
            if (pair.Item1 < 100) continue;
            var d = (pair.Item2 - pair.Item1) / pair.Item1 * 100; stDiff.Add(Math.Abs(d)); stSigned.Add(d);
            // The kind carries the station, plus "b" for the second section at a support, so the
            // two rows at a support stay apart in the CSV.
            rows.Add("beamst-" + pair.Item3 + "-" + st.ToString("0.###", C) + (dup?"b":"")+"," + u + "," + bs.S(r, "Label") + "," + bs.S(r, "Story") + "," + pair.Item1.ToString("0", C) + "," + pair.Item2.ToString("0", C) + "," + d.ToString("0.0", C));
          } }
        // Median returns NaN on an empty list, so that case prints as "NaN" while the other fields
        // print "-".
        md.AppendLine("Beam As at every ETABS design station (≥ 100 mm²), |ours − ETABS|/ETABS: n=" + stDiff.Count + ", mean " + (stDiff.Count > 0 ? stDiff.Average().ToString("0.0", C) : "-") + "%, median " + Median(stDiff).ToString("0.0", C) + "%, signed mean " + (stSigned.Count > 0 ? stSigned.Average().ToString("0.0", C) : "-") + "%, worst " + (stSigned.Count > 0 ? stSigned.Min().ToString("+0.0;-0.0", C) + "% / " + stSigned.Max().ToString("+0.0;-0.0", C) : "-") + "%");
      }

      // largest ρ over the member, ours against the ETABS design summary
      if (t.Has("Concrete Beam Design Summary - ACI 318-14")) {
        var bd = t["Concrete Beam Design Summary - ACI 318-14"];
        var bd1 = new Dictionary<string, double>(); var bsec = dm.Beam.ToDictionary(k => k.Key.Name, k => k.Value);
        foreach (var r in bd.Rows) { var u = bd.S(r, "UniqueName"); if (!bsec.TryGetValue(u, out var b)) continue;
          // ρ of a summary row is the larger of top and bottom As divided by b·d, where d is H
          // minus the cover of that face. bd1 keeps the largest value over the beam's rows.
          var d1 = Math.Max(bd.D(r, "AsTop", 0) * 1e6 / (b.B * (b.H - b.CoverTop)), bd.D(r, "AsBot", 0) * 1e6 / (b.B * (b.H - b.CoverBot)));
          bd1[u] = bd1.TryGetValue(u, out var p) ? Math.Max(p, d1) : d1; }
        var cRho = new List<double>();
        foreach (var kv in ck.BeamAs) {
          // Beams with no table ρ, or a ρ of zero, are skipped so the relative difference is
          // defined.
          if (!bd1.TryGetValue(kv.Key.Name, out var e1) || e1 <= 0) continue;
          var b = dm.Beam[kv.Key]; double[] o = kv.Value;
          // Our ρ uses the member-wide largest As, [4] top and [5] bottom, with the same b·d as
          // the table side.
          var our = Math.Max(o[4] / (b.B * (b.H - b.CoverTop)), o[5] / (b.B * (b.H - b.CoverBot)));
          var d = (our - e1) / e1 * 100; cRho.Add(d);
          rows.Add("beamrho," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + (e1 * 100).ToString("0.000", C) + "," + (our * 100).ToString("0.000", C) + "," + d.ToString("0.0", C));
        }
        md.AppendLine("Beam ρ (largest over the member, %), (ours − ETABS)/ETABS: n=" + cRho.Count + ", mean |Δ| " + (cRho.Count > 0 ? cRho.Average(x => Math.Abs(x)).ToString("0.0", C) : "-") + "%, worst " + (cRho.Count > 0 ? cRho.Min().ToString("+0.0;-0.0", C) + "% / " + cRho.Max().ToString("+0.0;-0.0", C) : "-") + "%");
      }
      md.AppendLine("Beam As, End-I / Middle / End-J (≥ 100 mm²), |ours − ETABS|/ETABS: n=" + abDiff.Count + ", mean " + (abDiff.Count > 0 ? abDiff.Average().ToString("0.0", C) : "-") + "%, median " + Median(abDiff).ToString("0.0", C) + "%, signed mean " + (abSigned.Count > 0 ? abSigned.Average().ToString("0.0", C) : "-") + "%, worst " + (abSigned.Count > 0 ? abSigned.Min().ToString("+0.0;-0.0", C) + "% / " + abSigned.Max().ToString("+0.0;-0.0", C) : "-") + "%");

      // --- joints: B/C and joint shear ratios ---
      var tj = t["Concrete Joint Design Summary - ACI 318-14"];
      var bcDiff = new List<double>();
      // Bc and Js arrays hold [0] major and [1] minor. An axis is compared only where the table
      // cell parsed and our ratio is positive, so axes we did not check stay out.
      var bcTab = ck.Bc.ToDictionary(k => k.Key.Name, k => k.Value);
      foreach (var r in tj.Rows) { if (!bcTab.TryGetValue(tj.S(r, "UniqueName"), out var ours)) continue;
        var emaj = tj.D(r, "BCMajRatio", double.NaN); var emin = tj.D(r, "BCMinRatio", double.NaN);
        if (!double.IsNaN(emaj) && ours[0] > 0) { bcDiff.Add(ours[0] - emaj); rows.Add("bc-major," + tj.S(r, "UniqueName") + "," + tj.S(r, "Label") + "," + tj.S(r, "Story") + "," + emaj.ToString("0.000", C) + "," + ours[0].ToString("0.000", C) + "," + (ours[0] - emaj).ToString("0.000", C)); }
        if (!double.IsNaN(emin) && ours[1] > 0) { bcDiff.Add(ours[1] - emin); rows.Add("bc-minor," + tj.S(r, "UniqueName") + "," + tj.S(r, "Label") + "," + tj.S(r, "Story") + "," + emin.ToString("0.000", C) + "," + ours[1].ToString("0.000", C) + "," + (ours[1] - emin).ToString("0.000", C)); } }
      var jsDiff = new List<double>();
      var jsTab = ck.Js.ToDictionary(k => k.Key.Name, k => k.Value);
      // The same pairing as the B/C loop above, but for joint shear ratios, over the same joint
      // table.
      foreach (var r in tj.Rows) { if (!jsTab.TryGetValue(tj.S(r, "UniqueName"), out var ours)) continue;
        var emaj = tj.D(r, "JSMajRatio", double.NaN); var emin = tj.D(r, "JSMinRatio", double.NaN);
        if (!double.IsNaN(emaj) && ours[0] > 0) { jsDiff.Add(ours[0] - emaj); rows.Add("js-major," + tj.S(r, "UniqueName") + "," + tj.S(r, "Label") + "," + tj.S(r, "Story") + "," + emaj.ToString("0.000", C) + "," + ours[0].ToString("0.000", C) + "," + (ours[0] - emaj).ToString("0.000", C)); }
        if (!double.IsNaN(emin) && ours[1] > 0) { jsDiff.Add(ours[1] - emin); rows.Add("js-minor," + tj.S(r, "UniqueName") + "," + tj.S(r, "Label") + "," + tj.S(r, "Story") + "," + emin.ToString("0.000", C) + "," + ours[1].ToString("0.000", C) + "," + (ours[1] - emin).ToString("0.000", C)); } }
      md.AppendLine("Joint shear ratio, ours − ETABS: n=" + jsDiff.Count + Stat(jsDiff));
      // --- column shear ---
      if (t.Has("Concrete Column Shear Envelope - ACI 318-14")) {
        var tsv = t["Concrete Column Shear Envelope - ACI 318-14"];
        // Per column, the largest V and Av/s over all envelope rows. The At columns are multiplied
        // by 1000 into the units of ColShearReq.
        var evs = new Dictionary<string, double[]>();   // V major/minor, Av/s major/minor
        foreach (var r in tsv.Rows) { var u = tsv.S(r, "UniqueName"); if (!evs.TryGetValue(u, out var c)) evs[u] = c = new double[4];
          c[0] = Math.Max(c[0], tsv.D(r, "V Major", 0)); c[1] = Math.Max(c[1], tsv.D(r, "V Minor", 0));
          c[2] = Math.Max(c[2], tsv.D(r, "At Major", 0) * 1000); c[3] = Math.Max(c[3], tsv.D(r, "At Minor", 0) * 1000); }
        var vDiff = new List<double>(); var vSigned = new List<double>(); var asDiff = new List<double>();
        // our shear diagnostics per frame and axis, with the ETABS V and Av/s appended
        var wide = ck.ColShearDiag.GroupBy(x => x.Split(',')[0]).ToDictionary(g => g.Key, g => g.ToList());
        var wideTies = new List<string> { "frame,label,story,axis,V,AvS,gov,Vbeam,sec,etabsV,etabsAvS" };
        foreach (var kv in ck.ColShearReq) { if (!evs.TryGetValue(kv.Key.Name, out var e)) continue;
          // Our shear is divided by 1000 to match the table's V units. ColShearV is indexed by the
          // same frame as ColShearReq and must hold that frame.
          for (int i = 0; i < 2; i++) { double ev = e[i], eas = e[2 + i], ours = ck.ColShearV[kv.Key][i] / 1000, oas = kv.Value[i];
            // V is compared only where the table V is above 20, and Av/s only where it is above
            // 0.05, as fractions and not percent. The CSV row below is written for every axis
            // whatever these thresholds say.
            if (ev > 20) vDiff.Add((ours - ev) / ev); if (eas > 0.05) asDiff.Add((oas - eas) / eas);
            rows.Add("colshear-" + (i == 0 ? "major" : "minor") + "," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + eas.ToString("0.000", C) + "," + oas.ToString("0.000", C) + "," + (oas - eas).ToString("0.000", C));
            if (wide.TryGetValue(kv.Key.Name, out var w) && w.Count > i) wideTies.Add(w[i] + "," + ev.ToString("0.0", C) + "," + eas.ToString("0.000", C)); } }
        File.WriteAllLines(Path.Combine(dir, "colshear-diag.csv"), wideTies);
        // The study CSV is written only when Checks.StudyColV is set. Its rows come from
        // ck.StudyRows after a fixed header.
        if (Checks.StudyColV) File.WriteAllLines(Path.Combine(dir, "colshear-study.csv"), new[] { "frame,label,story,axis,combo,seis,pmin,pmax,vu,ve,vg,vcol,vbeam,b,d,fc,fyt,ag,lc,L,Lb,kup,sec,vcolPmin,vcolPmax,mprb" }.Concat(ck.StudyRows));
        md.AppendLine("Column design shear V, (ours − ETABS)/ETABS: n=" + vDiff.Count + Stat(vDiff) + "; Av/s required: n=" + asDiff.Count + Stat(asDiff) + "; ours over the ties " + ck.ColShearFails() + " columns.");
      }

      // --- beam shear + torsion ---
      if (t.Has("Concrete Beam Shear Envelope - ACI 318-14")) {
        var tv = t["Concrete Beam Shear Envelope - ACI 318-14"];
        // For each beam, the largest |T| that the envelope uses for torsion rebar;
        // withTorsionRebar marks beams with any row needing At/s.
        var emax = new Dictionary<string, double>();          // max |Torsion for TTrnRebar| over the envelope
        var withTorsionRebar = new HashSet<string>();                      // beams with torsion rebar in the envelope
        foreach (var r in tv.Rows) { var u = tv.S(r, "UniqueName"); var T = Math.Abs(tv.D(r, "Torsion for TTrnRebar", 0)); emax[u] = emax.TryGetValue(u, out var p) ? Math.Max(p, T) : T; if (tv.D(r, "TTrnRebar (At/s)", 0) > 0) withTorsionRebar.Add(u); }
        // unless the envelope is asked for, beams without torsion rebar take T from the element forces
        // of the design combos
        if (Environment.GetEnvironmentVariable("SOLVER_TORS_REF")!="env" && t.Has("Element Forces - Beams")) {
          var design = new HashSet<string>(combos.Design, StringComparer.OrdinalIgnoreCase);
          var ef = t["Element Forces - Beams"];
          var tt = new Dictionary<string, double>();
          foreach (var r in ef.Rows) if (design.Contains(ef.S(r, "Output Case"))) { var u = ef.S(r, "Unique Name"); var v = Math.Abs(ef.D(r, "T", 0)); tt[u] = tt.TryGetValue(u, out var p) ? Math.Max(p, v) : v; }
          foreach (var u in emax.Keys.ToList()) if (!withTorsionRebar.Contains(u) && tt.TryGetValue(u, out var v)) emax[u] = v;
        }
        var tDiff = new List<double>();
        // xi is computed from the gross area A = B·H and the perimeter p, scaled by 1e-6 like tu.
        // A beam enters the statistic only when the table T is above half of xi. Its CSV row is
        // written in any case, with both torques and their difference divided by xi.
        foreach (var kv in ck.BeamShearForces) if (emax.TryGetValue(kv.Key.Name, out var e)) { var bsec = dm.Beam[kv.Key]; var A = bsec.B * bsec.H; var p = 2*(bsec.B+bsec.H); var xi=0.2475*Math.Sqrt(bsec.Fc)*A*A/p/1e6; var tu = kv.Value[1]/1e6; if (e > 0.5 * xi) tDiff.Add((tu - e) / e); rows.Add("torsion," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + (e/xi).ToString("0.000", C) + "," + (tu/xi).ToString("0.000", C) + "," + ((tu-e)/xi).ToString("0.000", C)); }
        md.AppendLine("Beam torsion Tu (Tu > ½φTcr), (ours − ETABS)/ETABS: n=" + tDiff.Count + Stat(tDiff) + ".");
      }
      var tbg = t["Concrete Beam Design Summary - ACI 318-14"];
      // beams the ETABS summary flags for shear against the beams of ours over the V+T section limit
      var etabsSec=new HashSet<string>(tbg.Rows.Where(r=>tbg.S(r,"ErrMsg").IndexOf("Shear",StringComparison.OrdinalIgnoreCase)>=0).Select(r=>tbg.S(r,"UniqueName")));
      // Our flag is a V+T ratio above 1.
      var oursSec=new HashSet<string>(ck.BeamShear.Where(k=>k.Value>1).Select(k=>k.Key.Name));
      md.AppendLine("Beam shear/torsion section limit: ETABS flags "+etabsSec.Count+" beams, ours "+oursSec.Count+", both "+etabsSec.Count(oursSec.Contains)+".");
      // The lever arm ze is H minus the larger of the two covers. f holds V and T first, and when
      // it has more than three entries, the seismic V and T at [2] and [3].
      foreach (var kv in ck.BeamShear) { ck.BeamShearForces.TryGetValue(kv.Key, out var f); var bsec = dm.Beam[kv.Key]; double ze = bsec.H - Math.Max(bsec.CoverTop, bsec.CoverBot);
        var vt = f != null ? Checks.VtRatio(bsec.B, bsec.H, ze, bsec.Fc, f.Take(2).ToArray(), spec.FrameType).ToString("0.000", C) + "|" + (f.Length > 3 ? Checks.VtSeismic(bsec.B, bsec.H, ze, bsec.Fc, f[2], f[3], spec.FrameType) : 0).ToString("0.000", C) + (f.Length > 3 ? "|V " + (f[2] / 1000).ToString("0.0", C) + " T " + (f[3] / 1e6).ToString("0.00", C) : "") : "";
        // The "etabs" column holds 1 or 0 for the table's flag, and the last field joins the V+T
        // ratio, the seismic ratio and the seismic forces with "|".
        rows.Add("vt," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + (etabsSec.Contains(kv.Key.Name)?"1":"0") + "," + kv.Value.ToString("0.000", C) + "," + vt); }
      // An empty B/C list is reported as the table not checking joints, a case the message ties to
      // a framing type other than Sway Special.
      md.AppendLine("B/C ratio, ours − ETABS: n=" + bcDiff.Count + Stat(bcDiff) + (bcDiff.Count == 0 ? " (ETABS did not check joints: framing type is not Sway Special)" : ""));

      // --- story drift ---
      var sd = t["Story Drifts"]; var dr = new List<double>();
      // spec.DriftCases pairs a case name with a direction. For each story, the largest |Drift|
      // over the table rows becomes a ratio of the allowable through spec.DriftRatio.
      foreach (var dc in spec.DriftCases)
        foreach (var g in sd.Rows.Where(r => sd.S(r, "Output Case") == dc.Key && sd.S(r, "Direction") == dc.Value).GroupBy(r => sd.S(r, "Story"))) {
          var ed = spec.DriftRatio(g.Max(r => Math.Abs(sd.D(r, "Drift", 0))), dc.Value);
          // Our drift is keyed "story|direction". Stories or cases missing from our results are
          // skipped.
          if (!res.TryGetValue(dc.Key, out var cr) || !cr.Drift.TryGetValue(g.Key + "|" + dc.Value, out var ang)) continue;
          var od = spec.DriftRatio(ang, dc.Value);
          // Table ratios above 3 are left out of the statistic and the CSV.
          if (ed > 3) continue;
          dr.Add(od - ed); rows.Add("drift-" + dc.Key + "," + g.Key + ",," + g.Key + "," + ed.ToString("0.000", C) + "," + od.ToString("0.000", C) + "," + (od - ed).ToString("0.000", C));
        }
      md.AppendLine("Drift ratio (Cd/Ie·Δ ÷ allowable), ours − ETABS: n=" + dr.Count + Stat(dr));

      return rows;
    }

    /// <summary>
    /// Columns whose larger B/C ratio is above the spec's limit (1e-9 margin) and that are not
    /// exempt, largest first, as "label/story ratio". Returns an empty string when there are none.
    /// </summary>
    static string BcFailList(Checks ck, Spec spec) { var l = ck.Bc.Where(kv => kv.Value.Max() > spec.T(spec.BcLimit) + 1e-9 && !ck.BcExempt.ContainsKey(kv.Key)).OrderByDescending(kv => kv.Value.Max()).ToList(); return l.Count == 0 ? "" : " (" + string.Join(", ", l.Select(kv => kv.Key.Label + "/" + kv.Key.Story + " " + kv.Value.Max().ToString("0.00", C))) + ")"; }

    /// <summary>design: size the members until the checks pass, then write the report, the changes,
    /// the sections and the predicted ratios into design-&lt;tag&gt;.</summary>
    public static int DesignCommand(string dir, string[] args) {
      // Times the whole command; sRead marks the end of reading and setup.
      var sw = Stopwatch.StartNew();
      string tag = "run", specPath = null, startFrom = null, calib = null;
      double[] startBeam = null, startCol = null;
      // Arguments start at index 2, after the command and the folder. Each option takes the next
      // argument, so an option given last without a value throws IndexOutOfRangeException.
      // --startbeam 300x500 gives [300, 500], and repeated --calibrate notes are joined with "; ".
      for (int i = 2; i < args.Length; i++) {
        if (args[i] == "--tag") tag = args[++i];
        else if (args[i] == "--startbeam") startBeam = args[++i].Split('x').Select(x => double.Parse(x, C)).ToArray();
        else if (args[i] == "--startcol") startCol = args[++i].Split('x').Select(x => double.Parse(x, C)).ToArray();
        else if (args[i] == "--spec") specPath = Path.GetFullPath(args[++i]);
        else if (args[i] == "--startfrom") startFrom = args[++i].ToLowerInvariant();
        else if (args[i] == "--calibrate") calib = (calib != null ? calib + "; " : "") + Checks.LoadCalibration(Path.GetFullPath(args[++i]));
      }
      // Outputs go to design-<tag>, design-run by default. A second run with the same tag writes
      // over its files.
      var outDir = Path.Combine(dir, "design-" + tag);
      Directory.CreateDirectory(outDir);
      var t = new Tables(Path.Combine(dir, "tables"));
      var m = ModelReader.Read(Path.Combine(dir, "tables"));
      var dm = DesignModel.Read(m, t);
      var spec = specPath != null ? Spec.Read(Path.GetDirectoryName(specPath), m, Path.GetFileName(specPath)) : Spec.Read(dir, m, "design-spec.txt");
      spec.FrameTypeFromModel(t);
      // --startfrom overrides the spec's value, lowercased.
      if (startFrom != null) spec.StartFrom = startFrom;
      var combos = Combos.Read(t);
      // Seismic combos are classified before ρ is read from them and before the optimizer uses
      // them.
      combos.ClassifySeismic(m, spec);
      bool rhoOff = Environment.GetEnvironmentVariable("SOLVER_RHO_OFF") == "1";
      // ρ carried by the input combos becomes the spec's ρ, unless the spec gave Rho or the axis
      // value, SOLVER_RHO_OFF is "1", or the combos carry none (0 or less).
      if (!spec.Given.Contains("Rho") && !spec.Given.Contains("RhoX") && !rhoOff && combos.RhoInputX > 0) spec.RhoX = combos.RhoInputX;
      if (!spec.Given.Contains("Rho") && !spec.Given.Contains("RhoY") && !rhoOff && combos.RhoInputY > 0) spec.RhoY = combos.RhoInputY;
      // Runs before Dual4, so any roof data SetRoof stores is in place when Dual4 reads RoofRead,
      // the story count and the height.
      var roof = Ed4Roof(m, spec, DesignOptions(true));
      var dualNote = Dual4(spec);
      var topFix = RoofStories.FixTopStory(m, spec, roof);
      // With SOLVER_SPECTRUM_MODEL=1 the code spectrum is not built, and the report has no
      // spectrum line.
      var spectrum = Environment.GetEnvironmentVariable("SOLVER_SPECTRUM_MODEL") == "1" ? null : Seismic2800.CodeSpectrum(m, spec);
      var sRead = sw.Elapsed.TotalSeconds;

      // our auto end offsets against the table's, then back to the table's
      var tableOff = m.Frames.ToDictionary(f => f, f => new[] { f.OffI, f.OffJ });
      dm.AutoOffsets();
      int offDiff = 0, offAuto = 0;
      // Counts frames our rule gives automatic offsets to, links left out, and how many differ
      // from the table by more than 0.005 at either end; the report calls this ±5 mm.
      foreach (var kv in tableOff) if (dm.AutoOffset.TryGetValue(kv.Key, out var auto) && auto && !kv.Key.IsLink) {
        offAuto++;
        if (Math.Abs(kv.Key.OffI - kv.Value[0]) > 0.005 || Math.Abs(kv.Key.OffJ - kv.Value[1]) > 0.005) offDiff++; }
      // Every frame gets its table offsets back, so the design runs on the table's offsets.
      // dm.AutoOffset stays filled.
      foreach (var kv in tableOff) { kv.Key.OffI = kv.Value[0]; kv.Key.OffJ = kv.Value[1]; }

      // Every beam gets the given B×H, named from the sizes in tens: 300x500 gives "B30X50".
      // Proto, covers and materials are kept.
      if (startBeam != null)
        foreach (var fr in dm.Beam.Keys.ToList()) { var b = dm.Beam[fr];
          dm.Beam[fr] = new BeamSec { Name = "B" + (startBeam[0] / 10).ToString("0", C) + "X" + (startBeam[1] / 10).ToString("0", C), Proto = b.Proto, B = startBeam[0], H = startBeam[1], CoverTop = b.CoverTop, CoverBot = b.CoverBot, Fc = b.Fc, Fy = b.Fy }; }
      if (startCol != null)
        foreach (var fr in dm.Col.Keys.ToList()) { var c = dm.Col[fr];
          // Every column gets the given size with its own cover, ties and materials. Layouts lists
          // the bar layouts allowed up to spec.ColRhoMax, and after sorting with Capacity.Smaller
          // the first is taken. First throws when the list is empty.
          var layouts = Capacity.Layouts(new ColSec { B = startCol[0], H = startCol[1], Cover = c.Cover, TieDia = c.TieDia, TieSpacing = c.TieSpacing, FyTie = c.FyTie, Fc = c.Fc, Fy = c.Fy, Proto = c.Proto }, spec.ColRhoMax);
          layouts.Sort(Capacity.Smaller);
          dm.Col[fr] = layouts.First(); }

      var md = new StringBuilder();
      md.AppendLine("# Direct design — " + Path.GetFileName(dir) + " (" + tag + ")");
      md.AppendLine();
      md.AppendLine("Spec: " + spec.Describe() + ", frame type " + spec.FrameType + ", PMM target " + spec.PmmTarget + ", beam ρmax " + spec.BeamRhoMax + ".");
      if (spectrum != null) md.AppendLine("Spectrum: " + spectrum + ".");
      if (dualNote != null) md.AppendLine(dualNote);
      // The engine guesses start sections only in scratch mode and only when no start size was
      // given.
      bool guess = spec.Scratch && startBeam == null && startCol == null;
      md.AppendLine("Start: " + (guess ? "engine guess (scratch: sections from spans and axial loads, the model's are not used)" : (startBeam != null ? "all beams " + startBeam[0] + "×" + startBeam[1] + " mm" : "model beams") + ", " + (startCol != null ? "all columns " + startCol[0] + "×" + startCol[1] + " mm (least layout)" : "model columns"))
        + "; floor " + (spec.Scratch ? "code / practical minimums (beam " + spec.BeamMinWidth + "×" + spec.BeamMinDepth + ", column " + spec.ColumnFloor + " mm), members grow and shrink" : "the start sections (user-min: nothing smaller)") + ".");
      md.AppendLine("Auto end offsets, our rule vs the ETABS table: " + (offAuto - offDiff) + " of " + offAuto + " frames equal (±5 mm).");
      md.AppendLine();

      // The optimizer always works with rigid membrane floors, whatever SOLVER_MEMBRANE says.
      var opt = new Optimizer(m, dm, spec, combos, DesignOptions(true));
      if (calib != null) { md.AppendLine(calib + "."); md.AppendLine(); }
      var capNote = opt.CapNote();
      if (capNote != null) { md.AppendLine(capNote); md.AppendLine(); }
      // InitialGuess replaces the model sections only in the guess case above.
      if (guess) opt.InitialGuess();
      var walls = new WallSizing(m, t, spec, combos, dm, DesignOptions(true));
      // Walls are sized once before the first optimizer run, so the frame is designed around them.
      walls.Run("start");
      md.AppendLine("Equilibrium-torsion beams (no J reduction), " + opt.EquilibriumSource + ": " + opt.EquilibriumCount + (opt.EquilibriumLines.Count > 0 ? " — " + string.Join("; ", opt.EquilibriumLines) : "") + ".");
      md.AppendLine();
      bool ok = opt.Run();
      // Up to two more wall passes when there are walls and wide columns are off. A pass that
      // returns 0 ends the loop; any other result clears the optimizer's best state and runs it
      // again.
      for (int pass = 1; pass <= 2 && walls.HasWalls && !UseWideColumns; pass++) {
        if (walls.Run("final " + pass) == 0) break;
        opt.ResetBest(); ok = opt.Run(); }
      if (walls.HasWalls && !UseWideColumns) {
        var wc = new WallControls(m, t, spec, combos, dm, DesignOptions(true));
        // For a dual system, up to five passes of the frame's 25% share check. The loop stops when
        // nothing falls short or the optimizer grows no member, and each growth is followed by a
        // new optimizer run.
        for (int pass = 1; pass <= 5 && wc.Dual; pass++) {
          wc.Wall25Now();
          if (wc.Last25 == null || wc.Cols25.Count + wc.Beams25.Count == 0 || opt.GrowForWall25(wc.Last25, wc.Cols25, wc.Beams25) == 0) break;
          ok = opt.Run(); }
      }

      // 2800 ed. 4: a soft story changes the spectrum scaling, so the frame is run again
      var soft = new StringBuilder();
      // At most two passes, only for edition 4 of the 2800 code. The loop stops when the new
      // soft-story factor is not above the old one, once a level is set (was ≥ 0), or when the
      // spectrum scale does not change.
      for (int pass = 1; pass <= 2 && spec.Ed4 && spec.Code2800; pass++) {
        soft.AppendLine("pass " + pass + ": " + SoftStory.Run(m, DesignOptions(true), opt.LastRes, opt.LastAn, spec, out _, out int level));
        int was = opt.Quake.SoftLevel4; opt.Quake.SoftLevel4 = level;
        if (Seismic2800.Ed4.OfSoftStory(level) <= Seismic2800.Ed4.OfSoftStory(was) + 1e-9 && was >= 0) break;
        var scale = Seismic2800.Ed4.Coefficient(spec.IrregularBuilding, opt.Quake.Tir4, level, out string why);
        if (Math.Abs(scale - opt.Quake.Scale4) < 1e-9) break;
        soft.AppendLine("spectrum scaling " + (opt.Quake.Scale4 * 100).ToString("0", C) + " % → " + (scale * 100).ToString("0", C) + " % of the static shear (" + why + "): the frame again.");
        opt.ResetBest(); ok = opt.Run(); }

      // redundancy: ρ of the current design into the drift limit and the combos
      var rhoLog = new StringBuilder();
      // Up to three ρ passes, each from the last analysis. The third pass never lowers ρ below the
      // spec's current values, so the loop cannot swing back and forth. It stops when SetRho
      // reports no change.
      for (int pass = 1; pass <= 3 && !rhoOff; pass++) {
        rhoLog.AppendLine("pass " + pass + ": " + RhoReport(m, dm, opt.Last, spec, opt.LastAn, opt.LastRes, DesignOptions(true), out var rhoPass));
        double rx = rhoPass[0].Rho, ry = rhoPass[1].Rho;
        if (pass == 3) { rx = Math.Max(rx, spec.RhoX); ry = Math.Max(ry, spec.RhoY); }
        if (!SetRho(spec, combos, rx, ry, rhoLog)) break;
        opt.ResetBest(); ok = opt.Run(); }

      // The checks of the last optimizer run, which every report section below uses.
      var ck = opt.Last;
      var sTotal = sw.Elapsed.TotalSeconds;
      md.AppendLine("```");
      md.Append(walls.Log);
      md.Append(opt.Log);
      md.AppendLine("```");
      md.AppendLine();
      md.AppendLine("Result: " + (ok ? "**all checks pass**" : "**not converged**") + " after " + opt.Analyses + " analyses. Time: total " + sTotal.ToString("0.0", C) + " s (read " + sRead.ToString("0.0", C) + ", analyses " + opt.AnalysisSeconds.ToString("0.0", C) + ", checks " + opt.CheckSeconds.ToString("0.0", C) + "; steps " + string.Join(", ", opt.StepSeconds.Select(k => k.Key + " " + k.Value.ToString("0.0", C))) + ").");
      md.AppendLine();
      md.AppendLine("Final: worst drift ratio " + ck.WorstDrift.ToString("0.000", C)
        + ", worst PMM " + (ck.Pmm.Count > 0 ? ck.Pmm.Values.Max().ToString("0.000", C) : "-")
        + ", worst beam ρ/ρmax " + (ck.BeamRho.Count > 0 ? ck.BeamRho.Values.Max().ToString("0.000", C) : "-")
        + ", worst B/C (not exempt) " + (ck.Bc.Count > 0 ? ck.Bc.Where(k => !ck.BcExempt.ContainsKey(k.Key)).Select(k => k.Value.Max()).DefaultIfEmpty(0d).Max().ToString("0.000", C) : "-")
        + " (" + ck.BcExempt.Count + " exempt), worst joint shear " + (ck.Js.Count > 0 ? ck.Js.Values.Max(v => v.Max()).ToString("0.000", C) : "-")
        + ", worst beam V+T " + (ck.BeamShear.Count > 0 ? ck.BeamShear.Values.Max().ToString("0.000", C) : "-")
        + ", worst column shear ÷ ties " + (ck.ColShear.Count > 0 ? ck.ColShear.Values.Max().ToString("0.000", C) : "-")
        + "; concrete " + ck.Concrete.ToString("0.0", C) + " m³, steel " + ck.Steel.ToString("0.0", C) + " t (+ column ties " + ck.TieSteel.ToString("0.0", C) + " t).");
      // The scale-factor note is only asked for under the 2800 code.
      var sfNote = spec.Code2800 ? opt.Quake.InputSfNote() : null;
      if (sfNote != null) { md.AppendLine(); md.AppendLine(sfNote); }
      // The optimizer's own roof result is used when it has one; otherwise roof stories are found
      // from its last analysis.
      var roofs = opt.Quake.Roof ?? RoofStories.Detect(m, opt.LastAn, spec);
      roofs.NoteTopStoryFix(topFix);
      md.AppendLine();
      md.AppendLine(roofs.Markdown());
      var o = DesignOptions(true);
      md.AppendLine();
      // Run again on the final design; rhoFinal is compared below with the ρ the design used.
      md.AppendLine(RhoReport(m, dm, ck, spec, opt.LastAn, opt.LastRes, o, out var rhoFinal));
      md.AppendLine();
      md.AppendLine("ρ used in the design (drift limit and combos): X " + spec.RhoX.ToString("0.0#", C) + ", Y " + spec.RhoY.ToString("0.0#", C) + " — input combos carried " + combos.RhoInputX.ToString("0.0#", C) + " / " + combos.RhoInputY.ToString("0.0#", C) + (rhoOff ? " (SOLVER_RHO_OFF=1: not changed)" : "") + "; drift limit X/Y " + spec.Allowable("X").ToString("0.0000", C) + " / " + spec.Allowable("Y").ToString("0.0000", C) + ". rho.csv carries the combo factors and «Design System Rho» to etabsdump apply.");
      if (rhoLog.Length > 0) { md.AppendLine("```"); md.Append(rhoLog); md.AppendLine("```"); }
      if (soft.Length > 0) {
        md.AppendLine();
        md.AppendLine("2800 ed. 4 soft story → spectrum scaling (3-4-1-4):");
        md.AppendLine("```"); md.Append(soft); md.AppendLine("```"); }
      // Warns when the final design's ρ is above the ρ put into the drift limit and the combos,
      // with a 1e-9 margin.
      if (!rhoOff && (rhoFinal[0].Rho > spec.RhoX + 1e-9 || rhoFinal[1].Rho > spec.RhoY + 1e-9))
        md.AppendLine("⚠ ρ of the final design (" + rhoFinal[0].Rho.ToString("0.0", C) + " / " + rhoFinal[1].Rho.ToString("0.0", C) + ") is above the ρ the design used — the pack's rho step will raise the combos.");
      md.AppendLine();
      md.AppendLine(SoftStory.Run(m, o, opt.LastRes, opt.LastAn, spec, out _));
      md.AppendLine();
      md.AppendLine(walls.Markdown());
      // Wall controls on a model read fresh, carrying the designed sections and the changed or new
      // wall properties from WallSizing.
      var wallCtl = FreshWallControls(dir, t, dm, spec, combos, o, walls.Changed(), walls.Created);
      md.AppendLine();
      md.AppendLine(wallCtl.Run());
      File.WriteAllLines(Path.Combine(outDir, "walls-detail.csv"), wallCtl.Csv);
      File.WriteAllText(Path.Combine(outDir, "design-report.md"), md.ToString(), new UTF8Encoding(false));
      // Member changes from the optimizer come first, then the wall changes, under one header.
      File.WriteAllLines(Path.Combine(outDir, "changes.csv"), new[] { "frame,label,story,from,to,why" }.Concat(opt.Rows).Concat(walls.ChangeRows()));
      opt.WriteSections(Path.Combine(outDir, "sections.csv"));
      // Wall section rows are appended to the file WriteSections has just written, so the order of
      // these two lines matters.
      File.AppendAllLines(Path.Combine(outDir, "sections.csv"), walls.SectionRows());
      // Loads are written only under the 2800 code or when the top story was fixed.
      if (spec.Code2800 || topFix.Count > 0) opt.WriteLoads(Path.Combine(outDir, "loads.csv"));
      File.WriteAllLines(Path.Combine(outDir, "rho.csv"), combos.RhoRows());

      // Predicted ratios of the final design, one row per member and check, with the section name
      // assigned to the member.
      var pred = new List<string> { "kind,frame,label,story,section,value" };
      foreach (var kv in ck.Pmm) pred.Add("pmm," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + dm.Col[kv.Key].Name + "," + kv.Value.ToString("0.000", C));
      foreach (var kv in ck.BeamRho) pred.Add("beamrho," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + dm.Beam[kv.Key].Name + "," + kv.Value.ToString("0.000", C));
      foreach (var kv in ck.Bc) pred.Add("bc," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + dm.Col[kv.Key].Name + "," + kv.Value.Max().ToString("0.000", C));
      // Drift rows have no label or story; the section column holds the case behind that drift.
      foreach (var kv in ck.Drift) pred.Add("drift," + kv.Key + ",,," + ck.DriftCase[kv.Key] + "," + kv.Value.ToString("0.000", C));
      foreach (var kv in ck.Js) pred.Add("js," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + dm.Col[kv.Key].Name + "," + kv.Value.Max().ToString("0.000", C));
      foreach (var kv in ck.BeamShear) pred.Add("vt," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + dm.Beam[kv.Key].Name + "," + kv.Value.ToString("0.000", C));
      foreach (var kv in ck.ColShear) pred.Add("colshear," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + dm.Col[kv.Key].Name + "," + kv.Value.ToString("0.000", C));
      foreach (var kv in ck.BeamDefl) pred.Add("defl," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + dm.Beam[kv.Key].Name + "," + kv.Value.ToString("0.000", C));
      // Commas in the exemption reason become semicolons so the row keeps its six columns.
      foreach (var kv in ck.BcExempt) pred.Add("bcexempt," + kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + dm.Col[kv.Key].Name + "," + kv.Value.Replace(",", ";"));
      File.WriteAllLines(Path.Combine(outDir, "predicted.csv"), pred);
      Console.WriteLine(md.ToString());
      // Exits with 1 when the optimizer did not converge.
      return ok ? 0 : 1;
    }

    /// <summary>walls: the wall controls of the model as is.</summary>
    public static int WallsCommand(string dir, string[] args) {
      string specPath = null;
      // Only --spec is read; other arguments are ignored. A --spec given last without a path
      // throws.
      for (int i = 2; i < args.Length; i++) if (args[i] == "--spec") specPath = Path.GetFullPath(args[++i]);
      Membrane = Environment.GetEnvironmentVariable("SOLVER_MEMBRANE") == "1";
      var t = new Tables(Path.Combine(dir, "tables"));
      var m = ModelReader.Read(Path.Combine(dir, "tables"));
      var dm = DesignModel.Read(m, t);
      var spec = specPath != null ? Spec.Read(Path.GetDirectoryName(specPath), m, Path.GetFileName(specPath)) : Spec.Read(dir, m, "design-spec.txt");
      spec.FrameTypeFromModel(t);
      var combos = Combos.Read(t);
      // Runs only for edition 4 and stores the roof in the spec; the returned roof is not used
      // here.
      Ed4Roof(m, spec, DesignOptions(Membrane));
      var dualNote = Dual4(spec);
      var wc = new WallControls(m, t, spec, combos, dm, DesignOptions(Membrane));
      var text = "# Wall controls — " + Path.GetFileName(dir) + (specPath != null ? " (spec " + Path.GetFileName(specPath) + ")" : "") + "\n\nSpec: " + spec.Describe() + ", system X/Y «" + spec.SystemX + "» / «" + spec.SystemY + "».\n\n" + (dualNote != null ? dualNote + "\n\n" : "") + wc.Run() + "\n";
      File.WriteAllText(Path.Combine(dir, "walls-report.md"), text, new UTF8Encoding(false));
      File.WriteAllLines(Path.Combine(dir, "walls-detail.csv"), wc.Csv);
      Console.WriteLine(text);
      return 0;
    }

    /// <summary>Wall controls on a freshly read model carrying the design's sections, offsets and
    /// modifiers, and the changed or created wall properties.</summary>
    static WallControls FreshWallControls(string dir, Tables t, DesignModel dm, Spec spec, Combos combos, SolverOptions o, Dictionary<string, string> wallProps = null, Dictionary<string, AreaProp> created = null) {
      // A separate model read from the tables, so changes here do not touch the model the design
      // changed.
      var fm = ModelReader.Read(Path.Combine(dir, "tables"));
      // Created properties are added only under names the fresh model does not have yet.
      if (created != null) foreach (var kv in created) if (!fm.AreaProps.ContainsKey(kv.Key)) fm.AreaProps[kv.Key] = kv.Value;
      // Areas are matched by name and switched only when the new property name exists in the fresh
      // model.
      if (wallProps != null) foreach (var a in fm.Areas) if (wallProps.TryGetValue(a.Name, out var pn) && fm.AreaProps.TryGetValue(pn, out var p)) a.Prop = p;
      var fdm = DesignModel.Read(fm, t);
      var frames = fm.Frames.ToDictionary(f => f.Name);
      // Sections are copied by frame name, and only for frames the fresh design model also has as
      // a column or beam.
      foreach (var kv in dm.Col) if (frames.TryGetValue(kv.Key.Name, out var fr) && fdm.Col.ContainsKey(fr)) fdm.Col[fr] = kv.Value;
      foreach (var kv in dm.Beam) if (frames.TryGetValue(kv.Key.Name, out var fr) && fdm.Beam.ContainsKey(fr)) fdm.Beam[fr] = kv.Value;
      // Offsets and stiffness modifiers come from the design's frames. Mod is cloned so the two
      // models do not share an array.
      foreach (var src in dm.M.Frames) if (frames.TryGetValue(src.Name, out var fr)) { fr.OffI = src.OffI; fr.OffJ = src.OffJ; fr.Mod = (double[])src.Mod.Clone(); }
      // Push is called after all copies, so it sees the final sections, offsets and modifiers.
      fdm.Push();
      return new WallControls(fm, t, spec, combos, fdm, o);
    }

    static RoofStories Ed4Roof(StructuralModel m, Spec spec, SolverOptions o) {
      // Returns null outside edition 4; callers then have no roof data.
      if (!spec.Ed4) return null;
      Seismic2800.Ed4.Check(spec);
      var an = new Analysis(m, o);
      // Only prepares the analysis; no load case is solved for roof detection.
      an.Prepare();
      var roof = RoofStories.Detect(m, an, spec);
      spec.SetRoof(roof);
      return roof;
    }

    /// <summary>2800 ed. 4 dual system shares; the simplified way of note 1 applies under 8 stories or 30 m.</summary>
    static string Dual4(Spec spec) {
      if (!spec.Ed4) return null;
      // A null method counts as empty. The simplified way is chosen when the text has any of the
      // three markers tested below.
      var method = spec.DualMethod4 ?? "";
      bool simple = method.Contains("ساده") || method.Contains("۱۰۰") || method.Contains("100");
      // Low building means the roof was read and there are fewer than 8 counted stories or the
      // height is under 30 m. For example, 6 stories at 35 m counts as low.
      bool low = spec.RoofRead && (spec.CountedStoryCount < 8 || spec.RoofHeight < 30);
      var what = spec.RoofRead ? string.Format(C, "{0} stories, H {1:0.00} m", spec.CountedStoryCount, spec.RoofHeight) : "stories and H not read";
      // For a low building with the simplified way, the frame share defaults to 0.3 and the wall
      // share to 1, unless the spec gave them.
      if (simple && low) {
        if (!spec.Given.Contains("Frame25Share")) spec.Frame25Share = 0.3;
        if (!spec.Given.Contains("Wall50Percent")) spec.Wall50Percent = 1;
        return "2800 ed. 4 §1-8-4 note 1 (" + what + ", under 8 stories or 30 m): walls " + (spec.Wall50Percent * 100).ToString("0", C) + " %, frame " + (spec.Frame25Share * 100).ToString("0", C) + " %.";
      }
      // Otherwise the spec's shares stand. When the simplified way was asked for, the message
      // gives the reason it does not apply.
      return "2800 ed. 4 §1-8-4: frame " + (spec.Frame25Share * 100).ToString("0", C) + " % and walls " + (spec.Wall50Percent * 100).ToString("0", C) + " % of the base shear, both required" + (simple ? " — the simplified way of note 1 was asked but " + (spec.RoofRead ? "the building has 8 stories or more and is 30 m or taller (" + what + ")" : "the stories were not read") : "") + ".";
    }

    public static string RhoReport(StructuralModel m, DesignModel dm, Checks ck, Spec spec, Analysis an, Dictionary<string, CaseResult> res, SolverOptions o) {
      // Same report with the per-direction results dropped.
      return RhoReport(m, dm, ck, spec, an, res, o, out _);
    }

    public static string RhoReport(StructuralModel m, DesignModel dm, Checks ck, Spec spec, Analysis an, Dictionary<string, CaseResult> res, SolverOptions o, out List<Rho.Result> rs) {
      var sw = Stopwatch.StartNew();
      // Rho works on the given checks and results. The callback below lets it run a full new
      // analysis with options o and keeps that Analysis in LastAnalysis.
      var rho = new Rho(m, dm, ck, spec, res);
      // The ρ to use when redundancy is not adequate, with the basis text shown in the report.
      var rhoIfNot = spec.RequiredRho(out string basis);
      // DesignCommand reads rs[0] as X and rs[1] as Y.
      rs = rho.Evaluate(an, res, () => { var r = Analyze(m, o, out var a2, out _); rho.LastAnalysis = a2; return r; }, rhoIfNot);
      return "Redundancy (" + (spec.Ed4 ? "2800 ed. 4 §3-3-2" : "2800 §3-5-2") + ", " + basis + ", ρ if not adequate " + rhoIfNot.ToString("0.0", C) + ", " + sw.Elapsed.TotalSeconds.ToString("0.0", C) + " s): " + string.Join("; ", rs.Select(r => "ρ" + r.Dir + " = " + r.Rho.ToString("0.0", C) + " — " + string.Join(" | ", r.Reasons))) + ".";
    }

    /// <summary>Sets ρ in the spec and scales the combos; false when nothing changes.</summary>
    public static bool SetRho(Spec spec, Combos combos, double rx, double ry, StringBuilder log) {
      // A change is either the spec's ρ differing from the new one or, when the combos carry a ρ
      // above 0, the combos' ρ differing. For example, spec and combos at 1.0/1.0 with a new
      // 1.2/1.0 count as changed.
      bool changed = Math.Abs(rx - spec.RhoX) > 1e-9 || Math.Abs(ry - spec.RhoY) > 1e-9
        || (combos.RhoNowX > 0 && Math.Abs(combos.RhoNowX - rx) > 1e-9) || (combos.RhoNowY > 0 && Math.Abs(combos.RhoNowY - ry) > 1e-9);
      if (!changed) return false;
      var was = "ρ X/Y " + spec.RhoX.ToString("0.0#", C) + "/" + spec.RhoY.ToString("0.0#", C) + " (combos " + combos.RhoNowX.ToString("0.0#", C) + "/" + combos.RhoNowY.ToString("0.0#", C) + ")";
      spec.RhoX = rx; spec.RhoY = ry;
      // Per the log line, ApplyRho multiplies each combo factor by ρ_new/ρ_now and returns how
      // many it changed. The spec is set first, so the drift limits logged below use the new ρ.
      int n = combos.ApplyRho(rx, ry);
      log.AppendLine("ρ: " + was + " → " + rx.ToString("0.0#", C) + "/" + ry.ToString("0.0#", C) + ": drift limit X/Y " + spec.Allowable("X").ToString("0.0000", C) + "/" + spec.Allowable("Y").ToString("0.0000", C) + ", " + n + " combo factors × ρ_new/ρ_now.");
      return true;
    }

    static string Stat(List<double> d) {
      if (d.Count == 0) return "";
      // Statistics on |Δ|, sorted. The median is the upper middle element, and the 95% point is
      // element floor(0.95·(n−1)). For n = 10 these are a[5] and a[8]. The signed mean uses the
      // raw values.
      var a = d.Select(Math.Abs).OrderBy(x => x).ToList();
      return ", mean |Δ| " + a.Average().ToString("0.000", C) + ", median " + a[a.Count / 2].ToString("0.000", C) + ", 95% " + a[(int)(0.95 * (a.Count - 1))].ToString("0.000", C) + ", worst " + a.Last().ToString("0.000", C) + ", signed mean " + d.Average().ToString("+0.000;-0.000", C);
    }

    static double Median(List<double> d) {
      // An empty list gives NaN rather than throwing.
      if (d.Count == 0) return double.NaN;
      var s = d.OrderBy(x => x).ToList();
      // For an even count this is the upper of the two middle values: [1, 2, 3, 4] gives 3.
      return s[s.Count / 2];
    }
  }
}
