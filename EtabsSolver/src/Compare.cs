/*
 * Builds a markdown report that checks a structural analysis (Analysis) against result tables
 * exported from ETABS (Tables), and writes per-item CSV details. Periods, Masses and Cases each
 * add a section to Md and record statistics of the absolute percentage differences in Summary.
 * SummaryTable then prints those statistics, so it belongs after the other sections. Cases covers
 * base reactions, drifts, centre-of-mass displacements and member and pier forces. Those steps
 * write cmp-*.csv files into OutDir. Rows are matched to our results through string keys of the
 * form "name|story", "case|component" or "frame|end".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Text;

namespace EtabsSolver
{
    /// <summary>
    /// Holds one report. Summary keys are overwritten, not appended, when a section runs twice.
    /// </summary>
    public class Compare
    {
        /// <summary>
        /// Invariant culture keeps the decimal point as '.' in the markdown and CSV output,
        /// whatever the machine locale.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        private readonly Tables T;
        private readonly Analysis An;
        /// <summary>
        /// Markdown is appended here section by section, in call order.
        /// </summary>
        public StringBuilder Md = new StringBuilder();
        public List<string> Detail = new List<string>();
        public Dictionary<string, double[]> Summary = new Dictionary<string, double[]>(); // mean, p95, max, weighted mean, n
        /// <summary>
        /// Folder for cmp-drifts.csv, cmp-columns.csv, cmp-beams.csv and cmp-piers.csv. It must be
        /// set before Cases runs.
        /// </summary>
        public string OutDir = ".";

        public Compare(Tables t, Analysis an) { T = t; An = an; }

        /// <summary>
        /// Formats with the invariant culture. The default pattern gives three decimals.
        /// </summary>
        static string F(double v, string f = "0.000") { return v.ToString(f, C); }

        /// <summary>
        /// Pairs modes by position: the i-th ETABS period with the i-th period in An.Periods. Only
        /// as many modes as both lists have are compared.
        /// </summary>
        public void Periods()
        {
            var t = T["Modal Periods And Frequencies"];
            var b = T["Modal Participating Mass Ratios"];
            var et = t.Rows.Select(r => t.D(r, "Period")).ToList();
            Md.AppendLine("### Periods");
            Md.AppendLine("| mode | ETABS T | ours T | diff % | ETABS UX/UY | ours UX/UY |");
            Md.AppendLine("|---|---|---|---|---|---|");
            var all = new List<double>();
            for (int i = 0; i < Math.Min(et.Count, An.Periods.Length); i++)
            {
                // Signed difference relative to ETABS. Example: ETABS 0.500 s and ours 0.520 s
                // gives +4.0 %.
                double d = (An.Periods[i] - et[i]) / et[i] * 100;
                // Only modes 1 to 12 feed the statistics, while up to 15 rows are printed.
                if (i < 12) all.Add(Math.Abs(d));
                // The ETABS mass-ratio cell is left blank when the participating-mass table has
                // fewer rows than this mode index.
                string r = i < b.Rows.Count ? F(b.D(b.Rows[i], "UX"), "0.00") + "/" + F(b.D(b.Rows[i], "UY"), "0.00") : "";
                if (i < 15)
                    Md.AppendLine($"| {i + 1} | {F(et[i], "0.000")} | {F(An.Periods[i])} | {F(d, "+0.0;-0.0")} | {r} | {F(An.MassRatioX[i], "0.00")}/{F(An.MassRatioY[i], "0.00")} |");
            }
            Summary["period (modes 1-12)"] = Stats(all, all.Select(_ => 1.0).ToList());
            Md.AppendLine();
        }

        /// <summary>
        /// Matches each ETABS diaphragm row to An.Diaphs by the key "Diaphragm|Story". ETABS rows
        /// without a match are skipped and are not counted.
        /// </summary>
        public void Masses()
        {
            var b = T["Centers Of Mass And Rigidity"];
            Md.AppendLine("### Diaphragm mass and centre of mass");
            Md.AppendLine("| story | ETABS m | ours m | diff % | ETABS XCM,YCM | ours XCM,YCM |");
            Md.AppendLine("|---|---|---|---|---|---|");
            var dm = new List<double>();
            foreach (var r in b.Rows)
            {
                string key = b.S(r, "Diaphragm") + "|" + b.S(r, "Story");
                var d = An.Diaphs.FirstOrDefault(x => x.Key == key);
                if (d == null) continue;
                // Only the ETABS "Mass X" column is compared with our single diaphragm mass.
                double em = b.D(r, "Mass X"), mm = d.Mass;
                double dd = (mm - em) / em * 100;
                dm.Add(Math.Abs(dd));
                Md.AppendLine($"| {b.S(r, "Story")} | {F(em, "0.0")} | {F(mm, "0.0")} | {F(dd, "+0.0;-0.0")} | {F(b.D(r, "XCM"), "0.000")},{F(b.D(r, "YCM"), "0.000")} | {F(d.Xm, "0.000")},{F(d.Ym, "0.000")} |");
            }
            Summary["diaphragm mass"] = Stats(dm, dm.Select(_ => 1.0).ToList());
            var ms = T["Mass Summary by Story"];
            // The ETABS total is the sum of the UX column over all stories. Our total adds the
            // joint masses to the third item of each LumpedUp entry.
            double etot = ms.Rows.Sum(r => ms.D(r, "UX"));
            Md.AppendLine();
            Md.AppendLine("Total lateral mass: ETABS " + F(etot, "0.0") + " t, ours (incl. base) " + F(An.JMass.Sum() + An.LumpedUp.Sum(x => x.Item3), "0.0") + " t.");
            Md.AppendLine();
        }

        /// <summary>
        /// Each section below looks up ETABS rows by the "Output Case" text, so case names in mine
        /// must match ETABS names exactly.
        /// </summary>
        public void Cases(List<CaseResult> mine)
        {
            var br = T["Base Reactions"];
            var drift = T["Story Drifts"];
            var cm = T["Diaphragm Center Of Mass Displacements"];
            // base reactions
            Md.AppendLine("### Base reactions");
            Md.AppendLine("| case | ETABS FX | ours FX | ETABS FY | ours FY | ETABS FZ | ours FZ | diff % (governing) |");
            Md.AppendLine("|---|---|---|---|---|---|---|---|");
            var diffs = new List<double>();
            foreach (var res in mine)
            {
                var rows = br.Rows.Where(r => br.S(r, "Output Case") == res.Case).ToList();
                if (rows.Count == 0) continue;
                // Prefers the "Max" step row, which envelope results carry. Otherwise it takes the
                // first row for the case.
                var row = rows.FirstOrDefault(r => br.S(r, "Step Type") == "Max") ?? rows[0];
                double fx = br.D(row, "FX"), fy = br.D(row, "FY"), fz = br.D(row, "FZ");
                double ox = res.Base[0], oy = res.Base[1], oz = res.Base[2];
                // For envelopes only FX and FY are made positive. FZ keeps its sign.
                if (res.Envelope) { fx = Math.Abs(fx); fy = Math.Abs(fy); }
                // The governing component is the ETABS force with the largest magnitude. Example:
                // FX 100, FY -300, FZ 50 makes FY governing, so only the FY difference is
                // recorded.
                double gov = new[] { Math.Abs(fx), Math.Abs(fy), Math.Abs(fz) }.Max();
                // Equal magnitudes resolve in order X, then Y, then Z.
                double rel = gov == Math.Abs(fx) ? Rel(ox, fx) : (gov == Math.Abs(fy) ? Rel(oy, fy) : Rel(oz, fz));
                diffs.Add(Math.Abs(rel));
                Md.AppendLine($"| {res.Case} | {F(fx, "0.0")} | {F(ox, "0.0")} | {F(fy, "0.0")} | {F(oy, "0.0")} | {F(fz, "0.0")} | {F(oz, "0.0")} | {F(rel, "+0.0;-0.0")} |");
            }
            Summary["base reaction (governing)"] = Stats(diffs, diffs.Select(_ => 1.0).ToList());
            Md.AppendLine();

            // story drifts
            Md.AppendLine("### Story drift (max over points), per case");
            var diffsAll = new List<double>();
            var diffsW = new List<double>();
            var detailLines = new List<string>();
            var jdt = T["Joint Drifts"];
            foreach (var res in mine)
            {
                // Gravity cases are left out of drifts. That covers every case that is not an
                // envelope and whose name does not start with "EQ".
                if (CaseType(res.Case, res) == "gravity") continue;
                var pts = MatchedDrifts(res, jdt, drift);
                if (pts.Count == 0) continue;
                double max = pts.Values.Max(v => v[0]);
                foreach (var kv in pts)
                {
                    // Points whose ETABS drift is below 20 % of the largest ETABS drift in the
                    // case are left out. Example: with max 0.004, a point at 0.0007 is dropped.
                    if (kv.Value[0] < 0.2 * max) continue; // skip non-governing points
                    double rel = Rel(kv.Value[1], kv.Value[0]);
                    diffsAll.Add(Math.Abs(rel));
                    diffsW.Add(1.0);
                    detailLines.Add(res.Case + "," + kv.Key.Replace("|", ",") + "," + kv.Value[0].ToString("E4", C) + "," + kv.Value[1].ToString("E4", C) + "," + F(rel, "0.0") + "," + kv.Value[2].ToString("E4", C));
                }
            }
            Summary["story drift (same points)"] = Stats(diffsAll, diffsW);
            // The "story|dir" key is split into two CSV columns by replacing the bar with a comma.
            File.WriteAllLines(Path.Combine(OutDir, "cmp-drifts.csv"), new[] { "case,story,dir,etabs,ours,diff%,etabs_story_table" }.Concat(detailLines));
            Md.AppendLine("Story drift = max over the story points that exist in both models (ETABS 'Joint Drifts'); 'Story Drifts' of ETABS in brackets when it differs (points without stiffness). Details: `cmp-drifts.csv`.");
            Md.AppendLine();

            // drift summary per story for selected wind/EQ/spectrum
            DriftTable(mine, jdt, drift);

            var diffsCm = new List<double>();
            foreach (var res in mine.Where(x => CaseType(x.Case, x) != "gravity"))
            {
                // Rows with an empty step type count too, so cases that are not envelopes are
                // included.
                var rows = cm.Rows.Where(r => cm.S(r, "Output Case") == res.Case && (cm.S(r, "Step Type") == "Max" || cm.S(r, "Step Type") == "")).ToList();
                // amax is the largest ETABS displacement of the case in either direction. It
                // scales the 10 % relevance cut below.
                double amax = rows.Count == 0 ? 0 : rows.Max(r => Math.Max(Math.Abs(cm.D(r, "UX")), Math.Abs(cm.D(r, "UY"))));
                foreach (var r in rows)
                {
                    double[] o;
                    if (!res.Diaph.TryGetValue(cm.S(r, "Diaphragm") + "|" + cm.S(r, "Story"), out o)) continue;
                    double ux = cm.D(r, "UX"), uy = cm.D(r, "UY");
                    if (res.Envelope) { ux = Math.Abs(ux); uy = Math.Abs(uy); }
                    double amag = Math.Max(Math.Abs(ux), Math.Abs(uy));
                    // Skips near-zero displacements and those under 10 % of the case maximum,
                    // because percentages of tiny values would swamp the statistics.
                    if (amag < 1e-6 || amag < 0.1 * amax) continue;
                    // Compares only the direction in which ETABS moves most: o[0] is our UX, o[1]
                    // our UY.
                    double rel = Math.Abs(ux) >= Math.Abs(uy) ? Rel(o[0], ux) : Rel(o[1], uy);
                    diffsCm.Add(Math.Abs(rel));
                }
            }
            Summary["CM displacement (governing dir)"] = Stats(diffsCm, diffsCm.Select(_ => 1.0).ToList());

            // column and beam forces
            MemberForces(mine, T["Element Forces - Columns"], "Column", new[] { "P", "M3", "M2", "V2", "V3" });
            MemberForces(mine, T["Element Forces - Beams"], "Beam", new[] { "M3", "V2" });
            PierForces(mine, T["Pier Forces"]);
        }

        /// <summary>
        /// Compares pier forces at the top and bottom of each pier. When An.PierDefs has entries,
        /// piers are found through those definitions. Otherwise they are found through An.Piers
        /// segments and their column's frame ends.
        /// </summary>
        void PierForces(List<CaseResult> mine, Table t)
        {
            bool isW = An.PierDefs.Count > 0;
            // Returns without writing cmp-piers.csv or Summary entries when there is no table data
            // or no pier source to compare against.
            if (t.Rows.Count == 0 || (!isW && (An.Piers == null || An.Piers.Count == 0))) return;
            var byCase = mine.ToDictionary(m => m.Case);
            var bySeg = isW ? null : An.Piers.ToDictionary(p => p.Label + "|" + p.Story, p => p);
            var byDef = isW ? An.PierDefs.ToDictionary(p => p.Label + "|" + p.Story, p => p) : null;
            string[] comps = { "P", "V", "M" };
            var dp = comps.ToDictionary(n => n, n => new List<double>());
            var lines = new List<string>();
            // maximum of each component per case for relevance check (the same, as in element forces)
            var gmax = new Dictionary<string, double>();
            var rows = new List<Tuple<string, string, string, double[], double[]>>();
            foreach (var r in t.Rows)
            {
                CaseResult res; if (!byCase.TryGetValue(t.S(r, "Output Case"), out res)) continue;
                WideColumns.Pier seg = null; Analysis.PierDef def = null;
                string key = t.S(r, "Pier") + "|" + t.S(r, "Story");
                if (isW ? !byDef.TryGetValue(key, out def) : !bySeg.TryGetValue(key, out seg)) continue;
                if (res.Envelope && t.S(r, "Step Type") != "Max") continue;
                // "Bottom" maps to end 0. Any other location maps to end 1.
                int ab = t.S(r, "Location") == "Bottom" ? 0 : 1;
                // Rows whose end has no entry in our FrameEnds are skipped.
                double[] ej; if (!res.FrameEnds.TryGetValue(isW ? Analysis.PierKey(def, ab) : seg.Column.Name + "|" + ab, out ej)) continue;
                // Shear and moment are compared as resultants, for example V2 = 3 and V3 = 4 give
                // V = 5. This makes the check independent of local-axis sign conventions.
                double[] e = { t.D(r, "P"), Math.Sqrt(Sq(t.D(r, "V2")) + Sq(t.D(r, "V3"))), Math.Sqrt(Sq(t.D(r, "M2")) + Sq(t.D(r, "M3"))) };
                // Our end array holds P at 0, shears at 1 and 2, and moments at 4 and 5.
                double[] o = { ej[0], Math.Sqrt(Sq(ej[1]) + Sq(ej[2])), Math.Sqrt(Sq(ej[4]) + Sq(ej[5])) };
                // Resultants are already positive, so only P needs its sign removed for envelopes.
                if (res.Envelope) { e[0] = Math.Abs(e[0]); o[0] = Math.Abs(o[0]); }
                rows.Add(Tuple.Create(res.Case, t.S(r, "Pier") + "|" + t.S(r, "Story"), t.S(r, "Location"), e, o));
                // Keeps the largest ETABS magnitude per "case|component" while collecting rows.
                for (int i = 0; i < 3; i++) { string kk = res.Case + "|" + comps[i]; gmax[kk] = gmax.TryGetValue(kk, out double v) ? Math.Max(v, Math.Abs(e[i])) : Math.Abs(e[i]); }
            }
            // The second pass is needed because the relevance cut uses gmax, which is complete
            // only after every row has been seen.
            foreach (var it in rows)
                for (int i = 0; i < 3; i++)
                {
                    double gm = gmax[it.Item1 + "|" + comps[i]];
                    // Skips components below 10 % of the case maximum, and skips them all when
                    // that maximum is zero.
                    if (gm <= 0 || Math.Abs(it.Item4[i]) < 0.1 * gm) continue; // non-governing
                    double rel = Rel(it.Item5[i], it.Item4[i]); dp[comps[i]].Add(Math.Abs(rel));
                    lines.Add(it.Item1 + "," + it.Item2.Replace("|", ",") + "," + it.Item3 + "," + comps[i] + "," + it.Item4[i].ToString("0.0", C) + "," + it.Item5[i].ToString("0.0", C) + "," + F(rel, "0.0"));
                }
            foreach (var n in comps)
                Summary["Pier " + n + (n == "P" ? "" : " (resultant)")] = Stats(dp[n], dp[n].Select(_ => 1.0).ToList());
            File.WriteAllLines(Path.Combine(OutDir, "cmp-piers.csv"), new[] { "case,pier,story,location,comp,etabs,ours,diff%" }.Concat(lines));
        }

        static double Sq(double x) { return x * x; }

        /// <summary>
        /// Combines the two ETABS drift tables with our joint drifts for one case, as maxima per
        /// story and direction.
        /// </summary>
        Dictionary<string, double[]> MatchedDrifts(CaseResult res, Table jd, Table sd)
        {
            // key "story|X" -> [etabs joint table, ours joint, etabs story table]
            var d = new Dictionary<string, double[]>();
            // For envelope cases only the "Max" rows are read.
            foreach (var r in jd.Rows.Where(r => jd.S(r, "Output Case") == res.Case && (!res.Envelope || jd.S(r, "Step Type") == "Max")))
                foreach (string dir in new[] { "X", "Y" })
                {
                    double ours;
                    // Only joints that also have our drift add to the ETABS maximum, so both
                    // maxima cover the same points.
                    if (!res.JointDrift.TryGetValue(jd.S(r, "Unique Name") + "|" + dir, out ours)) continue;
                    double et = Math.Abs(jd.D(r, dir == "X" ? "Drift  X" : "Drift Y"));
                    // Uses "Drift X" when the table has no column headed "Drift  X" with two
                    // spaces.
                    if (dir == "X" && !jd.Has("Drift  X")) et = Math.Abs(jd.D(r, "Drift X"));
                    string key = jd.S(r, "Story") + "|" + dir;
                    // Slots start at zero, so each slot ends up as the largest absolute value
                    // seen.
                    double[] v; if (!d.TryGetValue(key, out v)) d[key] = v = new[] { 0.0, 0.0, 0.0 };
                    v[0] = Math.Max(v[0], et); v[1] = Math.Max(v[1], ours);
                }
            // The story-drift table fills the third slot only for story and direction keys already
            // created from matched joints.
            foreach (var r in sd.Rows.Where(r => sd.S(r, "Output Case") == res.Case))
            {
                double[] v;
                if (d.TryGetValue(sd.S(r, "Story") + "|" + sd.S(r, "Direction"), out v))
                    v[2] = Math.Max(v[2], Math.Abs(sd.D(r, "Drift")));
            }
            return d;
        }

        /// <summary>
        /// Prints one row per listed seismic or spectrum case, with drifts in per mille and one
        /// column per story.
        /// </summary>
        void DriftTable(List<CaseResult> mine, Table jd, Table sd)
        {
            var cases = mine.Where(m => new[] { "EQX", "EQY", "SPX", "SPY", "EQXD", "EQYD", "SPXD", "SPYD" }.Contains(m.Case)).ToList();
            if (cases.Count == 0) return;
            // Skips the first entry of An.M.Stories and reverses the order of the rest.
            var stories = An.M.Stories.Skip(1).Reverse().Select(s => s.Name).ToList();
            Md.AppendLine("| case | " + string.Join(" | ", stories) + " |");
            Md.AppendLine("|---|" + string.Join("", stories.Select(_ => "---|")));
            foreach (var res in cases)
            {
                // The direction is Y when the case name contains "Y", otherwise X.
                string dir = res.Case.Contains("Y") ? "Y" : "X";
                var pts = MatchedDrifts(res, jd, sd);
                var cells = stories.Select(s =>
                {
                    double[] v;
                    if (!pts.TryGetValue(s + "|" + dir, out v)) return "";
                    // Drift times 1000 gives per mille. Example: 0.00215 prints as 2.15.
                    string c = (v[0] * 1000).ToString("0.00", C) + " / " + (v[1] * 1000).ToString("0.00", C);
                    // The ETABS story-table value is added in brackets only when it exceeds the
                    // joint-based value by more than 5 %. Example: joint 0.0020 and story 0.0022
                    // prints " [2.2]".
                    if (v[2] > v[0] * 1.05) c += " [" + (v[2] * 1000).ToString("0.0", C) + "]";
                    return c;
                });
                Md.AppendLine("| " + res.Case + " ‰ ETABS / ours | " + string.Join(" | ", cells) + " |");
            }
            Md.AppendLine();
        }

        /// <summary>
        /// Compares member end forces for columns or beams, component by component, and fills the
        /// overall, per-case-type and CSV outputs.
        /// </summary>
        void MemberForces(List<CaseResult> mine, Table t, string kind, string[] comps)
        {
            if (t.Rows.Count == 0) return;
            // Maps each component to its index in our end arrays, which are ordered P, V2, V3, T,
            // M2, M3. Example: the column list P, M3, M2, V2, V3 maps to 0, 5, 4, 1, 2.
            int[] off = comps.Select(c => Array.IndexOf(new[] { "P", "V2", "V3", "T", "M2", "M3" }, c)).ToArray();
            // group the rows by (frame, case, step type) and compare the ends that exist in both models
            var groups = t.Rows.GroupBy(r => t.S(r, "Unique Name") + "|" + t.S(r, "Output Case") + "|" + t.S(r, "Step Type"));
            var byCase = mine.ToDictionary(m => m.Case);
            var perComp = comps.ToDictionary(c => c, c => new List<double>());
            var perCompW = comps.ToDictionary(c => c, c => new List<double>());
            var perCase = new Dictionary<string, List<double>>();
            var lines = new List<string>();
            // maximum of each component per case for relevance check
            var caseMax = new Dictionary<string, double>();
            // The first pass only collects, per "case|component", the largest ETABS magnitude over
            // all stations of all members.
            foreach (var g in groups)
            {
                var k = g.Key.Split('|');
                CaseResult res; if (!byCase.TryGetValue(k[1], out res)) continue;
                if (res.Envelope && k[2] != "Max") continue;
                foreach (var c in comps)
                {
                    // The maximum is taken over every station of the member, not just its ends.
                    double m = g.Max(r => Math.Abs(t.D(r, c))); string kk = k[1] + "|" + c;
                    caseMax[kk] = caseMax.TryGetValue(kk, out double v) ? Math.Max(v, m) : m;
                }
            }
            // The second pass compares the two member ends with our FrameEnds and applies the 10 %
            // relevance cut from the first pass.
            foreach (var g in groups)
            {
                var k = g.Key.Split('|');
                CaseResult res; if (!byCase.TryGetValue(k[1], out res)) continue;
                if (res.Envelope && k[2] != "Max") continue; // combination maximum
                var rows = g.OrderBy(r => t.D(r, "Station")).ToList();
                // A member needs at least two stations to have distinct ends.
                if (rows.Count < 2) continue;
                // the ends of the member: the smallest station (=station_i) and the biggest station (=station_j)
                double L = t.D(rows[rows.Count - 1], "Station");
                var endJ = rows.First(r => Math.Abs(t.D(r, "Station") - L) < 1e-9);
                var pair = new[] { rows[0], endJ };
                for (int e = 0; e < 2; e++)
                {
                    double[] o;
                    if (!res.FrameEnds.TryGetValue(k[0] + "|" + e, out o)) continue;
                    for (int i = 0; i < comps.Length; i++)
                    {
                        double et = t.D(pair[e], comps[i]), ours = o[off[i]];
                        // Envelope values have no meaningful sign, so both sides are compared as
                        // magnitudes.
                        if (res.Envelope) { et = Math.Abs(et); ours = Math.Abs(ours); }
                        double gm = caseMax[k[1] + "|" + comps[i]];
                        if (gm <= 0 || Math.Abs(et) < 0.1 * gm) continue; // non-governing
                        double rel = Rel(ours, et);
                        // The weight is the ETABS magnitude, so large forces count more in the
                        // weighted mean.
                        perComp[comps[i]].Add(Math.Abs(rel)); perCompW[comps[i]].Add(Math.Abs(et));
                        string type = CaseType(k[1], res);
                        List<double> lt; if (!perCase.TryGetValue(type + "|" + comps[i], out lt)) perCase[type + "|" + comps[i]] = lt = new List<double>();
                        lt.Add(Math.Abs(rel));
                        lines.Add(kind + "," + k[0] + "," + t.S(pair[e], kind == "Column" ? "Column" : "Beam") + "," + t.S(pair[e], "Story") + "," + k[1] + "," + (e == 0 ? "I" : "J") + "," + comps[i] + "," + et.ToString("0.000", C) + "," + ours.ToString("0.000", C) + "," + F(rel, "0.0"));
                    }
                }
            }
            // Summary keys look like "Column M3 (all cases)". The per-type keys that follow look
            // like "Column M3 — static seismic".
            foreach (var c in comps) Summary[kind + " " + c + " (all cases)"] = Stats(perComp[c], perCompW[c]);
            foreach (var kv in perCase.OrderBy(k => k.Key))
                Summary[kind + " " + kv.Key.Split('|')[1] + " — " + kv.Key.Split('|')[0]] = Stats(kv.Value, kv.Value.Select(_ => 1.0).ToList());
            // File name from kind: "Column" gives cmp-columns.csv and "Beam" gives cmp-beams.csv.
            File.WriteAllLines(Path.Combine(OutDir, "cmp-" + kind.ToLower() + "s.csv"), new[] { "kind,frame,label,story,case,end,comp,etabs,ours,diff%" }.Concat(lines));
        }

        /// <summary>
        /// Envelope results are "spectrum". Names starting with "EQ" in any case are "static
        /// seismic". Everything else is "gravity".
        /// </summary>
        static string CaseType(string c, CaseResult r)
        {
            if (r.Envelope) return "spectrum";
            return c.StartsWith("EQ", StringComparison.OrdinalIgnoreCase) ? "static seismic" : "gravity";
        }

        /// <summary>
        /// Signed percentage difference relative to the ETABS magnitude, so the sign follows ours
        /// minus ETABS. Example: ours -95 against ETABS -100 gives +5. It returns 0 when the ETABS
        /// value is below 1e-12.
        /// </summary>
        static double Rel(double ours, double et)
        {
            return Math.Abs(et) < 1e-12 ? 0 : (ours - et) / Math.Abs(et) * 100;
        }

        /// <summary>
        /// An empty list gives NaN statistics with n = 0, which SummaryTable prints as NaN.
        /// </summary>
        static double[] Stats(List<double> e, List<double> w)
        {
            // mean, 95th percentile, max, weighted mean, n
            if (e.Count == 0) return new double[] { double.NaN, double.NaN, double.NaN, double.NaN, 0 };
            var s = e.OrderBy(x => x).ToList();
            // The 95th percentile is the element at floor(0.95 n), capped at the last element.
            // Example: n = 10 gives index 9, the maximum, and n = 40 gives index 38.
            double p95 = s[Math.Min(s.Count - 1, (int)Math.Floor(0.95 * s.Count))];
            double sw = w.Sum();
            // Falls back to the plain mean when the weights sum to zero. Weights are paired with
            // values by position.
            double weighted = sw > 0 ? e.Zip(w, (a, b) => a * b).Sum() / sw : e.Average();
            return new[] { e.Average(), p95, s[s.Count - 1], weighted, e.Count };
        }

        /// <summary>
        /// Prints every Summary entry collected so far, so it has to be called after the comparison
        /// sections.
        /// </summary>
        public void SummaryTable()
        {
            Md.AppendLine("### Summary of |difference| %");
            Md.AppendLine("| quantity | n | mean | 95th pct | worst | weighted by magnitude |");
            Md.AppendLine("|---|---|---|---|---|---|");
            foreach (var kv in Summary)
                Md.AppendLine($"| {kv.Key} | {kv.Value[4]} | {F(kv.Value[0], "0.0")} | {F(kv.Value[1], "0.0")} | {F(kv.Value[2], "0.0")} | {F(kv.Value[3], "0.0")} |");
            Md.AppendLine();
        }
    }
}
