/*
 * Checks reinforced concrete beams against the span-to-effective-depth limits for deflection. Run
 * reads its options, works out the tension-steel modifier kt once, and switches the model to N-mm
 * units while it collects rectangular frame sections and every frame's end points and length. The
 * previous units are restored afterwards. Each end point gets two counts, one for all frames and
 * one for horizontal frames only. When support detection is automatic, these counts decide whether
 * a beam is a cantilever, simply supported or continuous. Each eligible beam is scored against its
 * allowable L/d, and the results come back as summary values and tables, failures listed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Etabs.Sdk;
using ETABSv1;
using Etabs.Plugins.In;

/// <summary>
/// Search Key: in.deflection (Advanced Codal Checks — IS 456:2000 Cl. 23.2 Span-to-Depth Check)
/// Engineering Standard: Bureau of Indian Standards (BIS IS 456:2000 Cl. 23.2)
/// ANALYTIC STATUS: Evaluates reinforced concrete beam slenderness (effective depth ratios) on the structural model.
/// </summary>
public class InDeflection : IControl
{
    private enum SupportType { Cantilever, SimplySupported, Continuous }

    /// <summary>
    /// Rectangular section size in millimetres, keyed by section name.
    /// </summary>
    private sealed class SectionInfo
    {
        public string Name;
        public double WidthMm;
        public double DepthMm;
    }

    /// <summary>
    /// One frame object as read from the model, kept whether or not it is a beam. Filtering happens
    /// later in Run.
    /// </summary>
    private sealed class RawFrame
    {
        public string UniqueName;
        public string Label;
        public string Story;
        public string SectionName;
        public string Pt1;
        public string Pt2;
        public double LengthMm;
        public bool IsHorizontal;
    }

    /// <summary>
    /// One evaluated beam row, used for both the counts and the governing-beam table.
    /// </summary>
    private sealed class BeamDeflCheck
    {
        public string Story;
        public string Beam;
        public string SectionName;
        public double DepthMm;
        public double EffectiveDepthMm;
        public double SpanMm;
        public SupportType Support;
        public double BasicLOverD;
        public double AllowableLOverD;
        public double ActualLOverD;
        public double LimitTotalMm;
        public double LimitPartitionsMm;
        public bool Pass;
    }

    public ControlResult Run(ControlContext ctx)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        try
        {
            string supportCondition = ctx.GetText("SupportCondition", "Auto-detect from ETABS connectivity");
            // Any text containing "Auto" turns on connectivity detection. ParseSupport still runs,
            // but its result is overwritten for every beam when auto is on.
            bool auto = supportCondition.IndexOf("Auto", StringComparison.OrdinalIgnoreCase) >= 0;
            SupportType manualSupport = ParseSupport(supportCondition);

            // Inputs are clamped here: fy is at least 415, pt is held between 0.15 and 3.0, cover
            // is at least 20 mm, and minimum span is at least 100 mm.
            double fyMpa = Math.Max(415, ctx.GetNumber("FyMpa", 500.0)); // conservative default Fe 500
            double ptAssumed = Math.Max(0.15, Math.Min(3.0, ctx.GetNumber("AssumedTensionPtPct", 0.6)));
            double covMm = Math.Max(20.0, ctx.GetNumber("EffectiveCoverMm", 45.0));
            double minSpanMm = Math.Max(100.0, ctx.GetNumber("MinSpanMm", 500.0));

            // IS 456 Clause 23.2.1: maximum bending stress fs = 0.58 * fy
            double fsMpa = 0.58 * fyMpa; // e.g. 290 MPa for Fe 500
            // Worked once for the whole run from the assumed pt. Example for Fe 500 with pt 0.6:
            // the denominator is 0.225 + 0.934 − 0.139 ≈ 1.020, so kt ≈ 0.98.
            double kt = ComputeKtFig4(fsMpa, ptAssumed);

            // ETABS model extraction
            cSapModel sap = ctx.Etabs.SapModel;
            eUnits prev = sap.GetPresentUnits();
            // Both readers need millimetre lengths and dimensions. The finally block puts the
            // user's units back even if reading throws.
            sap.SetPresentUnits(eUnits.N_mm_C);

            Dictionary<string, SectionInfo> sections = new Dictionary<string, SectionInfo>(StringComparer.OrdinalIgnoreCase);
            List<RawFrame> frames = new List<RawFrame>();
            // Counts frames ending at each point, keyed by point name. horizDegree counts only
            // horizontal frames. A beam counts toward its own ends, so a value of 1 means only
            // this frame touches that point.
            Dictionary<string, int> ptDegree = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> horizDegree = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            try
            {
                ReadConcreteRectSections(sap, sections);
                ReadAllFrames(sap, frames, ptDegree, horizDegree);
            }
            finally
            {
                sap.SetPresentUnits(prev);
            }

            List<BeamDeflCheck> checks = new List<BeamDeflCheck>();
            int pass = 0, fail = 0;
            double maxUtil = 0.0;

            foreach (RawFrame f in frames)
            {
                // Topological filtering: only evaluate horizontal beam elements (exclude vertical columns)
                if (!f.IsHorizontal) continue;
                // Short members and frames whose section is not a readable rectangle are skipped
                // silently, so they appear in no count.
                if (f.LengthMm < minSpanMm) continue;
                if (string.IsNullOrEmpty(f.SectionName)) continue;

                SectionInfo info;
                if (!sections.TryGetValue(f.SectionName, out info)) continue;

                double dEffMm = info.DepthMm - covMm;
                // A depth no greater than the cover plus 20 mm is skipped. For example, a 60 mm
                // depth with 45 mm cover leaves 15 mm.
                if (dEffMm <= 20.0) continue;

                SupportType sup = manualSupport;
                if (auto)
                {
                    int dp1 = 0, dp2 = 0;
                    int hd1 = 0, hd2 = 0;
                    ptDegree.TryGetValue(f.Pt1, out dp1);
                    ptDegree.TryGetValue(f.Pt2, out dp2);
                    horizDegree.TryGetValue(f.Pt1, out hd1);
                    horizDegree.TryGetValue(f.Pt2, out hd2);

                    // If either end is connected to no other frame -> cantilever
                    if (dp1 <= 1 || dp2 <= 1)
                    {
                        sup = SupportType.Cantilever;
                    }
                    else
                    {
                        // If either end connects to other horizontal beams -> continuous span
                        bool cont = (hd1 >= 2) || (hd2 >= 2);
                        sup = cont ? SupportType.Continuous : SupportType.SimplySupported;
                    }
                }

                double basicLd = BasicLOverD(sup);

                // IS 456 Clause 23.2.1: for span exceeding 10 meters, multiply basic L/d by (10 / Span_meters)
                double lMeters = f.LengthMm / 1000.0;
                // Cantilevers are exempt from the long-span reduction. A 12 m simply supported
                // beam gets 20 × kt × 10/12, about 16.3 with kt 0.98.
                double spanFactor = (sup != SupportType.Cantilever && lMeters > 10.0) ? (10.0 / lMeters) : 1.0;
                double allowLd = basicLd * kt * spanFactor;

                double actualLd = f.LengthMm / dEffMm;
                // The 99 sentinel only applies if allowLd is not positive, which cannot happen
                // once kt ≥ 0.7 and basic L/d ≥ 7.
                double util = allowLd > 0.0 ? (actualLd / allowLd) : 99.0;
                if (util > maxUtil) maxUtil = util;

                // The small tolerance keeps a beam exactly at the limit from failing through
                // floating-point rounding.
                bool ok = actualLd <= allowLd + 1e-4;
                if (ok) pass++; else fail++;

                // Section 23.2 deflection layout reporting
                double limTotal = f.LengthMm / 250.0;
                // Reported only and not used for pass or fail. A 6 m span gives 24 mm and 17.1 mm,
                // and an 8 m span gives 32 mm and 20 mm, where the 20 mm cap governs.
                double limPart = Math.Min(f.LengthMm / 350.0, 20.0);

                checks.Add(new BeamDeflCheck
                {
                    Story = f.Story,
                    Beam = f.Label,
                    SectionName = f.SectionName,
                    DepthMm = info.DepthMm,
                    EffectiveDepthMm = dEffMm,
                    SpanMm = f.LengthMm,
                    Support = sup,
                    BasicLOverD = basicLd,
                    AllowableLOverD = allowLd,
                    ActualLOverD = actualLd,
                    LimitTotalMm = limTotal,
                    LimitPartitionsMm = limPart,
                    Pass = ok
                });
            }

            // Also reached when the model read failed silently, since both readers swallow their
            // exceptions.
            if (checks.Count == 0)
            {
                return ControlResult.Failed("No rectangular concrete beams found for IS 456 Cl. 23.2 L/d check.");
            }

            ControlResult r = ControlResult.Ok(string.Format(inv,
                "IS 456:2000 Cl. 23.2 Span-to-Depth & Deflection Check (Fe {0:0}, pt={1:0.00}%, kt={2:0.00}): {3}/{4} beams passed, {5} failed. Max (L/d)/(L/d)_allow = {6:0.00}.",
                fyMpa, ptAssumed, kt, pass, checks.Count, fail, maxUtil));
            // The Status key is "fail" if any single beam fails, and the message text above
            // carries the counts.
            r.Set("Status", fail > 0 ? "fail" : "pass");

            ResultTable summary = new ResultTable(
                "Summary — IS 456:2000 Cl. 23.2 Span-to-Depth (L/d) & Deflection Limits",
                new string[] { "Criterion", "IS 456:2000 Cl. 23.2 Requirement", "Result" });

            summary.AddRow(new object[] { "Beams Evaluated", "-", string.Format(inv, "{0} ({1} {2}, {3} {4})", checks.Count, pass, "PASS", fail, "FAIL") });
            summary.AddRow(new object[] { "Basic L/d Ratios (Cl. 23.2.1)", "Cantilever = 7, Simply Supported = 20, Continuous = 26", "Span > 10 m multiplied by 10 / Span(m)" });
            summary.AddRow(new object[] { "Tension Steel Modifier kt (Fig. 4)", string.Format(inv, "fs = 0.58*fy = {0:0.0} MPa, pt = {1:0.00}%", fsMpa, ptAssumed), string.Format(inv, "kt = {0:0.00}", kt) });
            summary.AddRow(new object[] { "Total Deflection Limit (Cl. 23.2(a))", "Span / 250 (cast to all loads incl. creep & shrinkage)", "Reported per beam in table below" });
            summary.AddRow(new object[] { "Post-Partition / Finishes Limit (Cl. 23.2(b))", "min(Span / 350, 20 mm)", "Reported per beam in table below" });
            summary.AddRow(new object[] { "Max L/d Utilization", "<= 1.00", string.Format(inv, "{0:0.00}", maxUtil) });

            r.AddTable(summary);

            // Governing beams: failures first, then by utilization
            List<BeamDeflCheck> gov = checks.OrderByDescending(c => c.Pass ? 0 : 1).ThenByDescending(c => c.ActualLOverD / Math.Max(1.0, c.AllowableLOverD)).Take(50).ToList();

            ResultTable t = new ResultTable(fail > 0 ? "Beams Exceeding IS 456 Cl. 23.2 L/d Limit" : "Governing Beams (All Compliant)",
                new string[] { "Story", "Beam", "Section", "Span (mm)", "d (mm)", "Support", "L/d", "Allow L/d", "L/250 (mm)", "min(L/350,20)", "Status" });

            foreach (BeamDeflCheck c in gov)
            {
                t.AddRow(new object[] {
                    c.Story,
                    c.Beam,
                    c.SectionName,
                    c.SpanMm.ToString("0", inv),
                    c.EffectiveDepthMm.ToString("0", inv),
                    c.Support.ToString(),
                    c.ActualLOverD.ToString("0.0", inv),
                    c.AllowableLOverD.ToString("0.0", inv),
                    c.LimitTotalMm.ToString("0.0", inv),
                    c.LimitPartitionsMm.ToString("0.0", inv),
                    c.Pass ? "PASS" : "FAIL"
                });
            }
            r.AddTable(t);

            r.AddMessage("IS 456:2000 Cl. 23.2: Beams failing deemed-to-satisfy L/d must be verified by cracked-section long-term deflection calculation (IS 456 Annex C) against Span/250 and min(Span/350, 20 mm), or increased in depth.");
            r.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // Machine-readable totals, with the utilisation rounded to 3 decimals, for callers
            // that read keys rather than tables.
            r.Set("inDeflTotal", checks.Count);
            r.Set("inDeflPass", pass);
            r.Set("inDeflFail", fail);
            r.Set("inDeflMaxUtil", Math.Round(maxUtil, 3));
            return r;
        }
        catch (Exception ex)
        {
            // Any unexpected exception becomes a failed result with its message rather than
            // propagating to the host.
            ctx.Log("Error in in.deflection: " + ex.Message);
            return ControlResult.Failed("Deflection / L/d check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// IS 456:2000 Figure 4: Modification factor kt = 1 / (0.225 + 0.00322 * fs - 0.625 * log10(1 / pt))
    /// Capped at min 0.7 and max 2.0.
    /// </summary>
    private static double ComputeKtFig4(double fsMpa, double ptPct)
    {
        double pt = Math.Max(0.15, Math.Min(3.0, ptPct));
        double ktDenominator = 0.225 + 0.00322 * fsMpa - 0.625 * Math.Log10(1.0 / pt);
        // A denominator of 0.1 or less, including zero or negative, which low fs and high pt can
        // produce, returns the 2.0 cap directly instead of dividing.
        if (ktDenominator <= 0.1) return 2.0;
        double kt = 1.0 / ktDenominator;
        if (kt < 0.7) kt = 0.7;
        if (kt > 2.0) kt = 2.0;
        return kt;
    }

    private static double BasicLOverD(SupportType sup)
    {
        // Anything that is not a cantilever or simply supported, including any added enum value,
        // gets the continuous value of 26.
        if (sup == SupportType.Cantilever) return 7.0;
        if (sup == SupportType.SimplySupported) return 20.0;
        return 26.0;
    }

    private static SupportType ParseSupport(string text)
    {
        // Null becomes empty text, and unmatched text falls through to Continuous.
        string s = (text ?? "").ToLowerInvariant();
        if (s.Contains("cantilever")) return SupportType.Cantilever;
        if (s.Contains("simply")) return SupportType.SimplySupported;
        return SupportType.Continuous;
    }

    private static void ReadConcreteRectSections(cSapModel sap, Dictionary<string, SectionInfo> map)
    {
        try
        {
            int n = 0;
            string[] names = null;
            // Keeps only sections for which GetRectangle succeeds with positive depth and width,
            // so other shapes never enter the map. Any exception leaves whatever was read so far.
            int ret = sap.PropFrame.GetNameList(ref n, ref names, default(eFramePropType));
            if (ret != 0 || names == null) return;

            for (int i = 0; i < names.Length; i++)
            {
                string nm = names[i];
                string pf = "", mat = "", notes = "", guid = "";
                double depth = 0, width = 0;
                int col = 0;
                ret = sap.PropFrame.GetRectangle(nm, ref pf, ref mat, ref depth, ref width, ref col, ref notes, ref guid);
                if (ret == 0 && depth > 0 && width > 0)
                {
                    // An indexer assignment, so a repeated name overwrites the earlier entry
                    // instead of throwing.
                    map[nm] = new SectionInfo { Name = nm, WidthMm = width, DepthMm = depth };
                }
            }
        }
        catch { }
    }

    private static void ReadAllFrames(cSapModel sap, List<RawFrame> list, Dictionary<string, int> ptDeg, Dictionary<string, int> horizDeg)
    {
        try
        {
            int n = 0;
            string[] names = null;
            int ret = sap.FrameObj.GetNameList(ref n, ref names);
            if (ret != 0 || names == null) return;

            for (int i = 0; i < names.Length; i++)
            {
                string un = names[i];
                string pt1 = "", pt2 = "";
                ret = sap.FrameObj.GetPoints(un, ref pt1, ref pt2);
                // Frames whose points or coordinates cannot be read are left out entirely,
                // including from both degree counts.
                if (ret != 0) continue;

                double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
                if (sap.PointObj.GetCoordCartesian(pt1, ref x1, ref y1, ref z1, "Global") != 0) continue;
                if (sap.PointObj.GetCoordCartesian(pt2, ref x2, ref y2, ref z2, "Global") != 0) continue;

                double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
                double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Horizontal means the rise is under a quarter of the plan length, about 14° of
                // slope. A 4000 mm run with 500 mm rise passes, while a vertical column has zero
                // plan length and fails because 0 < 0 is false.
                bool horizontal = Math.Abs(dz) < 0.25 * Math.Sqrt(dx * dx + dy * dy);

                // Every readable frame is counted, whatever its section or length, so columns and
                // short members still add to the degree of a beam's end points.
                Inc(ptDeg, pt1); Inc(ptDeg, pt2);
                if (horizontal) { Inc(horizDeg, pt1); Inc(horizDeg, pt2); }

                string sec = "", auto = "";
                // The return code is not checked. A failed read leaves the section empty, and Run
                // then skips the frame.
                sap.FrameObj.GetSection(un, ref sec, ref auto);

                string label = "", storyLabel = "";
                sap.FrameObj.GetLabelFromName(un, ref label, ref storyLabel);

                list.Add(new RawFrame
                {
                    UniqueName = un,
                    Label = string.IsNullOrEmpty(label) ? un : label,
                    Story = storyLabel ?? "",
                    SectionName = sec ?? "",
                    Pt1 = pt1,
                    Pt2 = pt2,
                    LengthMm = len,
                    IsHorizontal = horizontal
                });
            }
        }
        catch { }
    }

    private static void Inc(Dictionary<string, int> dict, string key)
    {
        // Null or empty point names are not counted. A missing key starts from 0 because
        // TryGetValue outputs the default value.
        if (string.IsNullOrEmpty(key)) return;
        int cur;
        dict.TryGetValue(key, out cur);
        dict[key] = cur + 1;
    }
}
