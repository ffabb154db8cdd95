using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EtabsSolver.Design
{
  /// <summary>
  /// Checks the direct design against ETABS's own concrete design of the model: drifts (with an
  /// added 30 % of the other lateral case when the torsional irregularity ratio exceeds 1.2),
  /// column PMM, beam reinforcement ratio, beam-column strength and joint shear, beam shear
  /// flags, column shear and beam minimum depth.
  /// Reads designDir/predicted.csv; writes dir/verify-report.md and dir/calibration.csv.
  /// </summary>
  public static class Verify
  {
    public static int Command(string dir, string designDir)
    {
      Tables t = new Tables(Path.Combine(dir, "tables"));
      StructuralModel m = ModelReader.Read(Path.Combine(dir, "tables"));
      Spec spec = Spec.Read(dir, m, "design-spec.txt");
      spec.FrameTypeFromModel(t);
      DesignModel dm = DesignModel.Read(m, t);
      spec.BeamRhoForFy(dm);
      List<string[]> pred = File.ReadAllLines(Path.Combine(designDir, "predicted.csv")).Skip(1).Select(l => l.Split(',')).ToList();

      StringBuilder md = new StringBuilder();
      md.AppendLine("# ETABS verdict on the direct design — " + Path.GetFileName(dir));
      md.AppendLine();
      md.AppendLine("Spec: " + spec.Describe() + ".");
      md.AppendLine();
      md.AppendLine("| check | ETABS: worst | ETABS: failing / checked | ours (predicted) worst | ours − ETABS per member: mean, worst |");
      md.AppendLine("|---|---|---|---|---|");

      // --- drifts: worst joint drift per story, case and direction ---
      Table jd = t["Joint Drifts"];
      // ETABS tables may write the X drift header with two spaces; whichever form exists is used
      // for every X drift lookup below.
      string colX = jd.Has("Drift  X") ? "Drift  X" : "Drift X";
      Dictionary<string, double> eDrift = new Dictionary<string, double>();
      foreach (string[] r in jd.Rows)
        foreach (string dir2 in new[] { "X", "Y" })
        {
          double disp = jd.D(r, dir2 == "X" ? "Disp X" : "Disp Y", 0);
          if (Math.Abs(disp) < 1e-7) continue; // rows without displacement in this direction
          string k = jd.S(r, "Story") + "|" + jd.S(r, "Output Case") + "|" + dir2;
          double v = Math.Abs(jd.D(r, dir2 == "X" ? colX : "Drift Y", 0));
          // Keeps the largest absolute drift over all joints of one story, case and direction.
          eDrift[k] = eDrift.TryGetValue(k, out double e) ? Math.Max(e, v) : v;
        }
      // The 30 % addition applies when the torsional irregularity ratio exceeds 1.2.
      // SOLVER_VERDICT_NO30 or SOLVER_DRIFT_NO30 set to 1 keeps the plain value.
      string at = null;
      double tirX = VerdictTir(t, jd, m, colX, out at);
      // never with Ed4, whose drifts are not divided by Ie either
      bool applyPlugin = !spec.Ed4 && tirX > 1.2 && Environment.GetEnvironmentVariable("SOLVER_VERDICT_NO30") != "1"
        && Environment.GetEnvironmentVariable("SOLVER_DRIFT_NO30") != "1";
      // Drift ratio per story and direction, plus 30 % of the other lateral case of the same type
      // when the addition applies.
      Dictionary<string, double> ourDrift = new Dictionary<string, double>();
      foreach (KeyValuePair<string, string> cd in spec.DriftCases)
      {
        LoadCase c; m.Cases.TryGetValue(cd.Key, out c);
        // The partner is the first drift case in the other direction whose load case has the same
        // type. It is null when the addition is off or this case is not in the model, and then no
        // 30 % is added.
        string partnerCase = applyPlugin && c != null
          ? spec.DriftCases.FirstOrDefault(p => p.Value != cd.Value && m.Cases.ContainsKey(p.Key) && m.Cases[p.Key].Type == c.Type).Key
          : null; // the other lateral case, same type
        // The added share is scaled with the other direction's Cd, so X drift adds 30 % of the Y
        // case using CdY.
        string otherDir = cd.Value == "Y" ? "X" : "Y";
        foreach (KeyValuePair<string, double> kv in eDrift.Where(x => x.Key.EndsWith("|" + cd.Key + "|" + cd.Value)))
        {
          string story = kv.Key.Substring(0, kv.Key.IndexOf('|'));
          double d = spec.DriftRatio(kv.Value, cd.Value);
          // Example: partner drift 0.002, CdY 5.5, Ie 1.0, allowable 0.020 gives 0.3 × 5.5 / 1.0 ×
          // 0.002 / 0.020 = 0.165 added to the ratio.
          if (partnerCase != null && eDrift.TryGetValue(story + "|" + partnerCase + "|" + cd.Value, out double dc))
            d += 0.3 * (otherDir == "Y" ? spec.CdY : spec.CdX) / (spec.Ed4 ? 1 : spec.Ie) * dc / spec.Allowable(cd.Value);
          string pk = story + "|" + cd.Value;
          // Keeps the worst ratio per story and direction over all drift cases of that direction.
          ourDrift[pk] = ourDrift.TryGetValue(pk, out double prev) ? Math.Max(prev, d) : d;
        }
      }
      // predicted.csv rows hold the kind in column 0, the member or story key in column 1 and the
      // value in column 5. A repeated key of one kind throws in ToDictionary.
      Dictionary<string, double> ourDriftPred = pred.Where(x => x[0] == "drift").ToDictionary(p => p[1], p => double.Parse(p[5], C));
      Row(md, "drift (Cd/Ie·Δ ÷ Δa)" + (applyPlugin ? " + 30 % (TIR " + tirX.ToString("0.00", C) + " " + at + ")" : (tirX > 0 ? " (TIR " + tirX.ToString("0.00", C) + ")" : "")),
        ourDrift, ourDriftPred, 1.0);

      // --- columns: worst PMM ratio per frame, and the design error messages ---
      Table pm = t["Concrete Column Design Summary - ACI 318-14"];
      Dictionary<string, double> eCol = new Dictionary<string, double>();
      int bad = 0; var badMsgs = new List<string>();
      foreach (string[] r in pm.Rows)
      {
        string name = pm.S(r, "UniqueName");
        double ratio = pm.D(r, "PMMRatio", double.NaN);
        string err = pm.S(r, "ErrMsg");
        // Any message other than one starting with "No Message" counts. Stations are counted, and
        // only the first five texts are kept for the report.
        if (err.Length > 0 && !err.StartsWith("No Message", StringComparison.OrdinalIgnoreCase))
        {
          bad++;
          if (badMsgs.Count < 5) badMsgs.Add(pm.S(r, "Label") + "/" + pm.S(r, "Story") + ": " + err);
        }
        // A station without a PMM ratio still counts for its message but adds no ratio.
        if (double.IsNaN(ratio)) continue;
        eCol[name] = eCol.TryGetValue(name, out double prev) ? Math.Max(prev, ratio) : ratio;
      }
      Dictionary<string, double> ourPmm = pred.Where(x => x[0] == "pmm").ToDictionary(p => p[1], p => double.Parse(p[5], C));
      Row(md, "column PMM", eCol, ourPmm, spec.PmmLimit);

      // --- beams: max(As top, As bot) / (b d) / ρmax, with d = section depth - 60 mm ---
      Table fl = t["Concrete Beam Flexure Envelope - ACI 318-14"];
      var fs = m.Sections.Values.ToDictionary(s => s.Name, s => s, StringComparer.OrdinalIgnoreCase);
      Dictionary<string, double> eBeam = new Dictionary<string, double>();
      foreach (string[] r in fl.Rows)
      {
        FrameSection s;
        // Rows whose section name is not in the model (case-insensitive) are skipped.
        if (!fs.TryGetValue(fl.S(r, "Section"), out s)) continue;
        // Example: a 0.30 × 0.50 m section gives b = 300 mm and d = 440 mm. A top steel of 1200e-6
        // m² gives 1200 / (300 × 440) = 0.0091 before dividing by ρmax.
        double Bmm = s.Width * 1000, D = s.Depth * 1000 - 60;
        double ratio = Math.Max(fl.D(r, "As Top", 0), fl.D(r, "As Bot", 0)) * 1e6 / (Bmm * D) / spec.BeamRhoMax;
        string name = fl.S(r, "UniqueName");
        eBeam[name] = eBeam.TryGetValue(name, out double prev) ? Math.Max(prev, ratio) : ratio;
      }
      // With packing on, the ratio uses the packed bar layout's effective depths for ETABS's
      // largest top and bottom steel of each beam.
      if (PackBeamD.On)
      {
        // Top and bottom maxima are taken separately, so they may come from different stations of
        // the beam.
        var asMax = new Dictionary<string, double[]>();
        foreach (string[] r in fl.Rows)
        {
          string k = fl.S(r, "UniqueName");
          double[] a; if (!asMax.TryGetValue(k, out a)) asMax[k] = a = new double[2];
          a[0] = Math.Max(a[0], fl.D(r, "As Top", 0) * 1e6);
          a[1] = Math.Max(a[1], fl.D(r, "As Bot", 0) * 1e6);
        }
        var beams = new List<PackBeamD.Beam>();
        foreach (KeyValuePair<Frame, BeamSec> kv in dm.Beam)
        {
          double[] a; if (!asMax.TryGetValue(kv.Key.Name, out a)) continue;
          beams.Add(new PackBeamD.Beam { Key = kv.Key.Name, Story = kv.Key.Story, B = kv.Value.B, H = kv.Value.H,
                                         AsTop = a[0], AsBot = a[1],
                                         X1 = kv.Key.I.X * 1000.0, Y1 = kv.Key.I.Y * 1000.0,
                                         X2 = kv.Key.J.X * 1000.0, Y2 = kv.Key.J.Y * 1000.0 });
        }
        // Beams outside the design model are added too; they get no steel when ETABS gave none for
        // them.
        PackBeamD.AddOthers(beams, m, new HashSet<Frame>(dm.Beam.Keys), f => { double[] a; return asMax.TryGetValue(f.Name, out a) ? a : null; });
        PackBeamD.Assign(beams, spec.BeamPackCover, spec.BeamPackTie, spec.BeamPackBarDia);
        // Entries without a key are skipped. The packed ratio replaces the 60 mm one only for the
        // beams handled here.
        foreach (PackBeamD.Beam b in beams.Where(x => x.Key != null))
          eBeam[(string)b.Key] = Math.Max(b.AsTop / (b.B * b.DTop), b.AsBot / (b.B * b.DBot)) / spec.BeamRhoMax;
      }
      Table bm = t["Concrete Beam Design Summary - ACI 318-14"];
      int badBeam = 0; var badBeamMsgs = new List<string>();
      foreach (string[] r in bm.Rows)
      {
        string msg = bm.S(r, "ErrMsg");
        if (msg.Length > 0 && !msg.StartsWith("No Message", StringComparison.OrdinalIgnoreCase))
        { badBeam++; if (badBeamMsgs.Count < 5) badBeamMsgs.Add(bm.S(r, "Label") + "/" + bm.S(r, "Story") + ": " + msg); }
      }
      Dictionary<string, double> ourBeamRho = pred.Where(x => x[0] == "beamrho").ToDictionary(p => p[1], p => double.Parse(p[5], C));
      Row(md, "beam ρ ÷ ρmax", eBeam, ourBeamRho, 1.0);

      // --- joints: the larger of the major and minor ratios for
      //   1) beam-column strength (BCMajRatio / BCMinRatio)
      //   2) joint shear (JSMajRatio / JSMinRatio) ---
      Table jt = t["Concrete Joint Design Summary - ACI 318-14"];
      Dictionary<string, double> bcRatio = new Dictionary<string, double>(), jsRatio = new Dictionary<string, double>();
      foreach (string[] r in jt.Rows)
      {
        string name = jt.S(r, "UniqueName");
        double bc = jt.D(r, "BCMajRatio", double.NaN), bcm = jt.D(r, "BCMinRatio", double.NaN);
        // A missing major or minor ratio counts as 0; a joint with neither gets no B/C entry.
        double v = Math.Max(double.IsNaN(bc) ? 0 : bc, double.IsNaN(bcm) ? 0 : bcm);
        if (!double.IsNaN(bc) || !double.IsNaN(bcm)) bcRatio[name] = v;
        double js = jt.D(r, "JSMajRatio", double.NaN), jsm = jt.D(r, "JSMinRatio", double.NaN);
        if (!double.IsNaN(js) || !double.IsNaN(jsm)) jsRatio[name] = Math.Max(double.IsNaN(js) ? 0 : js, double.IsNaN(jsm) ? 0 : jsm);
      }
      // The value is the exemption reason, written into the report as an HTML comment further
      // down.
      Dictionary<string, string> exempt = pred.Where(x => x[0] == "bcexempt").ToDictionary(p => p[1], p => p[5]);
      Row(md, "B/C (6/5 ΣMnb/ΣMnc), all", bcRatio, pred.Where(x => x[0] == "bc").ToDictionary(p => p[1], p => double.Parse(p[5], C)), spec.BcLimit);
      // Exempt columns are removed from both the ETABS and the predicted side, so the two counts
      // stay comparable.
      Row(md, "B/C, without the exempt columns (" + exempt.Count + ": scwb plugin rules + hinged)",
        bcRatio.Where(k => !exempt.ContainsKey(k.Key)).ToDictionary(k => k.Key, k => k.Value),
        pred.Where(x => x[0] == "bc" && !exempt.ContainsKey(x[1])).ToDictionary(p => p[1], p => double.Parse(p[5], C)), spec.BcLimit);
      Row(md, "joint shear", jsRatio, pred.Where(x => x[0] == "js").ToDictionary(p => p[1], p => double.Parse(p[5], C)), 1.0);

      // --- beam shear & torsion: beams whose ETABS design message mentions shear, with our
      // predicted ratios on those beams ---
      HashSet<string> flagged = new HashSet<string>(bm.Rows.Where(r => bm.S(r, "ErrMsg").IndexOf("Shear", StringComparison.OrdinalIgnoreCase) >= 0).Select(r => bm.S(r, "UniqueName")));
      var vtO = pred.Where(x => x[0] == "vt").ToDictionary(p => p[1], p => double.Parse(p[5], C));
      // The count of flagged beams is given over all beams that have a flexure ratio.
      md.AppendLine("| beam shear + torsion section limit | — | **" + flagged.Count + "** beams flagged / " + eBeam.Count + " | " + (vtO.Count > 0 ? vtO.Values.Max().ToString("0.000", C) : "—")
        + " | ours on the ETABS-flagged beams: " + string.Join(" ", flagged.Where(vtO.ContainsKey).Select(k => vtO[k].ToString("0.00", C))) + " |");
      // --- column shear: ETABS's required shear rebar (major and minor) over our ties' Av/s ---
      Dictionary<string, ColSec> colByF = dm.Col.ToDictionary(k => k.Key.Name, k => k.Value);
      Dictionary<string, double> eCS = new Dictionary<string, double>();
      foreach (string[] r in pm.Rows)
      {
        string nm = pm.S(r, "UniqueName");
        ColSec c; if (!colByF.TryGetValue(nm, out c)) continue;
        double avsMajor = Checks.TieAvs(c, true), avsMinor = Checks.TieAvs(c, false);
        // When our ties give no Av/s, 9.99 is used so the column shows as failing against the
        // limit of 1.
        double ratio = Math.Max(avsMajor > 0 ? pm.D(r, "VMajRebar", 0) * 1000 / avsMajor : 9.99, avsMinor > 0 ? pm.D(r, "VMinRebar", 0) * 1000 / avsMinor : 9.99);
        eCS[nm] = eCS.TryGetValue(nm, out double prev) ? Math.Max(prev, ratio) : ratio;
      }
      Row(md, "column shear: ETABS Av/s ÷ ties", eCS, pred.Where(x => x[0] == "colshear").ToDictionary(p => p[1], p => double.Parse(p[5], C)), 1.0);
      var perName = new List<string> { "frame,kind,etabs,ours" };
      foreach (string[] p in pred.Where(x => x[0] == "bc" || x[0] == "colshear"))
      {
        double e;
        // Calibration rows are written only for members present both in ETABS and in the
        // prediction.
        if ((p[0] == "bc" ? bcRatio : eCS).TryGetValue(p[1], out e))
          perName.Add(p[1] + "," + p[0] + "," + e.ToString("0.0000", C) + "," + p[5]);
      }
      File.WriteAllLines(Path.Combine(dir, "calibration.csv"), perName);
      // --- beam deflection: the plugin rule's minimum depth over the actual depth, using the
      // largest beam Fy ---
      double fyB = dm.Beam.Count > 0 ? dm.Beam.Values.Max(b => b.Fy) : 0;
      // Every beam uses the single largest beam Fy; ratios above 1 mean the beam is shallower than
      // the rule's minimum.
      Dictionary<string, double> eDef = dm.Beam.ToDictionary(k => k.Key.Name, k => Checks.BeamMinDepth(m, k.Key, fyB, dm, spec.FrameType) / k.Value.H);
      Row(md, "beam h_min ÷ h (deflection plugin rule)", eDef, pred.Where(x => x[0] == "defl").ToDictionary(p => p[1], p => double.Parse(p[5], C)), 1.0);

      foreach (var kv in exempt) md.AppendLine("<!-- exempt " + kv.Key + ": " + kv.Value + " -->");
      md.AppendLine();
      md.AppendLine("ETABS design messages: columns " + bad + " station(s) with an error"
        + (badMsgs.Count > 0 ? " (" + string.Join("; ", badMsgs) + ")" : "") + ", beams " + badBeam
        + (badBeamMsgs.Count > 0 ? " (" + string.Join("; ", badBeamMsgs) + ")" : "") + ".");
      // ETABS's own analysis and design run times for this model
      double esec = Num(Path.Combine(dir, "etabs-analysis-seconds.txt")),
             dsec = Num(Path.Combine(dir, "etabs-design-seconds.txt"));
      // A missing or unreadable time file shows as 0.0 s.
      md.AppendLine(); md.AppendLine("ETABS time on this model: analysis " + esec.ToString("0.0", C) + " s, concrete design " + dsec.ToString("0.0", C) + " s (plus start and open, see dump.log).");

      // UTF-8 without a byte order mark.
      File.WriteAllText(Path.Combine(dir, "verify-report.md"), md.ToString(), new UTF8Encoding(false));
      Console.WriteLine(md.ToString());
      return 0;
    }

    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// The largest max-over-average drift ratio of the seismic load cases. Taken from the
    /// Diaphragm Max Over Avg Drifts table when the model has it; otherwise the joint drifts are
    /// grouped by story and case in the case's direction, the worst joint over the average of
    /// the extremes. The story and case of the largest ratio go to at.
    /// </summary>
    static double VerdictTir(Tables t, Table jd, StructuralModel m, string colX, out string at)
    {
      at = "";
      double vmax = 0;
      Dictionary<string, string> cases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      // Only eccentric seismic patterns count, and only when their pattern type is not a drift
      // type.
      foreach (AutoSeismic a in m.Seismic.Where(x => x.EccSign != 0))
      {
        String pt;
        if (!m.PatternType.TryGetValue(a.Pattern, out pt) || pt.IndexOf("Drift", StringComparison.OrdinalIgnoreCase) < 0)
        {
          // The case must be linear static with this pattern as its only load.
          LoadCase c = m.Cases.Values.FirstOrDefault(c2 => c2.Type == "Linear Static" && c2.Loads.Count == 1 && c2.Loads[0].Key.Equals(a.Pattern, StringComparison.OrdinalIgnoreCase));
          // Dir 0 is X; any other value is Y.
          if (c != null) cases[c.Name] = a.Dir == 0 ? "X" : "Y";
        }
      }
      if (t.Has("Diaphragm Max Over Avg Drifts"))
      {
        Table dd = t["Diaphragm Max Over Avg Drifts"];
        foreach (string[] r in dd.Rows)
        {
          string item = dd.S(r, "Item"), dir; // ends with " X" or " Y"
          // A row counts only when its item ends with the direction of its case.
          if (!cases.TryGetValue(dd.S(r, "Output Case"), out dir) || !item.EndsWith(" " + dir)) continue;
          double ratio = dd.D(r, "Ratio", 0);
          if (ratio > vmax) { vmax = ratio; at = dd.S(r, "Story") + " " + dd.S(r, "Output Case"); }
        }
        // When the diaphragm table exists, the joint fallback is never used, even if no row
        // matched and the result is 0.
        return vmax;
      }
      var groups = jd.Rows.Where(r => cases.ContainsKey(jd.S(r, "Output Case"))).GroupBy(r => jd.S(r, "Story") + "|" + jd.S(r, "Output Case"));
      foreach (var g in groups)
      {
        string dir = cases[jd.S(g.First(), "Output Case")];
        var dr = g.Select(r => Math.Abs(jd.D(r, dir == "X" ? colX : "Drift Y", 0))).ToList();
        // One joint gives no spread, so the story and case are skipped.
        if (dr.Count < 2) continue;
        // Example: extreme drifts 0.004 and 0.002 give a mean of 0.003 and a ratio of 1.33.
        double mean = (dr.Max() + dr.Min()) / 2; // average of the extremes
        if (mean <= 1e-9) continue;
        double ratio = dr.Max() / mean;
        if (ratio > vmax) { vmax = ratio; at = g.Key.Replace("|", " ") + " (joints)"; }
      }
      return vmax;
    }

    static void Row(StringBuilder md, string name, Dictionary<string, double> etabs, Dictionary<string, double> ours, double limit)
    {
      // An empty ETABS side still writes a row so that every check appears in the report.
      if (etabs.Count == 0) { md.AppendLine("| " + name + " | — | ETABS gave no values | " + (ours.Count > 0 ? ours.Values.Max().ToString("0.000", C) : "—") + " | |"); return; }
      // The small tolerance lets a ratio equal to the limit pass.
      int over = etabs.Count(kv => kv.Value > limit + 1e-9);
      // Differences are taken only for members in both sets; the worst is the one with the largest
      // absolute value, sign kept.
      List<double> diff = etabs.Where(kv => ours.ContainsKey(kv.Key)).Select(kv => ours[kv.Key] - kv.Value).ToList();
      md.AppendLine("| " + name + " | " + etabs.Values.Max().ToString("0.000", C) + " | **" + over + "** / " + etabs.Count + " | " + (ours.Count > 0 ? ours.Values.Max().ToString("0.000", C) : "—") + " | "
        + (diff.Count > 0 ? diff.Average().ToString("+0.000;-0.000", C) + ", " + diff.OrderBy(Math.Abs).Last().ToString("+0.000;-0.000", C) : "—") + " |");
    }

    /// <summary>
    /// Returns 0 when the file is missing or does not hold one invariant-culture number.
    /// </summary>
    static double Num(string p) { double v; return File.Exists(p) && double.TryParse(File.ReadAllText(p).Trim(), NumberStyles.Float, C, out v) ? v : 0; }
  }
}
