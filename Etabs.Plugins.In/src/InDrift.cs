/*
 * Runs a storey drift check on an ETABS model. It optionally runs the analysis, reads storey
 * heights and the 'Story Drifts' table in kN-m units, and then restores the caller's units. Rows
 * are filtered into four sets (seismic X/Y, wind X/Y), either by a case name given in the form or
 * by name heuristics, and each set is reduced to the one load case with the largest drift. Run
 * compares the ratios with 0.004 or 0.002 and adds an overall wind sway check against H/500. It
 * returns a pass or fail result with tables, notes and rounded named values, and turns any
 * exception into a failed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

public class InDrift : IControl
{
    /// <summary>
    /// Storey name and height, read while the present units are kN-m, so HeightM is in metres.
    /// </summary>
    private sealed class StoryInfo
    {
        public string Name;
        public double HeightM;
    }

    /// <summary>
    /// One storey's governing drift for one case and direction. DriftRatio is drift divided by
    /// storey height, DriftMm converts it back to a length through HeightM, and Pass is fixed when
    /// the entry is built.
    /// </summary>
    private sealed class DriftEntry
    {
        public string Story;
        public string CaseName;
        public string Direction;
        public double DriftRatio;
        public double HeightM;
        public double DriftMm;
        public double LimitRatio;
        public bool Pass;
    }

    /// <summary>
    /// IS 1893:2016 Cl. 7.11.1 Storey Drift Check (Force-Based Design).
    /// Computes maximum interstorey drift ratio in X and Y directions from ETABS 'Story Drifts' results.
    /// Limit for Seismic: 0.004 * h (where h is storey height).
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        // The invariant culture keeps a decimal point in every formatted number whatever the host
        // locale.
        var c = CultureInfo.InvariantCulture;
        try
        {
            var sap = ctx.Etabs.SapModel;
            // The present units are saved and switched to kN, m, °C so heights come back in
            // metres; the finally block restores them even when analysis or a table read throws.
            var oldUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(eUnits.kN_m_C);

            List<StoryInfo> stories;
            Table driftTable;
            try
            {
                // Analysis runs only when the form allows it (default true) and the model is
                // unlocked. ETABS locks a model once it holds analysis results, so a locked model
                // is taken as already analysed.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }
                // Results tables list only the cases selected for display, so every load case is
                // selected before the drift table is read.
                SelectAllForOutput(sap);

                stories = ReadStories(ctx, sap);
                // SafeGetTable turns any read error into null, which is handled by the same check
                // as an empty table.
                driftTable = SafeGetTable(ctx, "Story Drifts");
            }
            finally
            {
                sap.SetPresentUnits(oldUnits);
            }

            if (driftTable == null || driftTable.RowCount == 0)
            {
                return ControlResult.Failed("'Story Drifts' table is empty. Verify that the model has been analyzed in ETABS.");
            }

            // Case-insensitive keys let drift-table story names match definitions that differ only
            // in case. A duplicated story name keeps its last height, but both heights still add
            // to totalHeight.
            var heightByStory = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            double totalHeight = 0;
            for (int i = 0; i < stories.Count; i++)
            {
                heightByStory[stories[i].Name] = stories[i].HeightM;
                totalHeight += stories[i].HeightM;
            }

            // A blank case name switches ExtractDrifts to name heuristics; the ?? guards against a
            // null from GetText.
            var seismicCaseX = (ctx.GetText("SeismicCaseX", "") ?? "").Trim();
            var seismicCaseY = (ctx.GetText("SeismicCaseY", "") ?? "").Trim();
            var windCaseX = (ctx.GetText("WindCaseX", "") ?? "").Trim();
            var windCaseY = (ctx.GetText("WindCaseY", "") ?? "").Trim();

            // Both limits are ratios of storey height, so a 3.0 m storey allows 0.004 × 3000 = 12
            // mm of seismic drift and 0.002 × 3000 = 6 mm of wind drift.
            const double SeismicLimit = 0.004; // IS 1893 Cl. 7.11.1
            const double WindLimit = 0.002;    // H/500 & h/500

            // Each call rescans the whole table with its own direction and case filter, so one set
            // can hold results while another is empty.
            var drifts_X_Seismic = ExtractDrifts(driftTable, heightByStory, true, true, seismicCaseX, SeismicLimit);
            var drifts_Y_Seismic = ExtractDrifts(driftTable, heightByStory, false, true, seismicCaseY, SeismicLimit);

            var drifts_X_Wind = ExtractDrifts(driftTable, heightByStory, true, false, windCaseX, WindLimit);
            var drifts_Y_Wind = ExtractDrifts(driftTable, heightByStory, false, false, windCaseY, WindLimit);

            // Check if any inputs were valid/found
            if (drifts_X_Seismic.Count == 0 && drifts_Y_Seismic.Count == 0 && drifts_X_Wind.Count == 0 && drifts_Y_Wind.Count == 0)
            {
                return ControlResult.Failed("No seismic or wind story drifts were found in 'Story Drifts'. Specify load case names in the form.");
            }

            // Calculate maxima
            double maxSeismicX = drifts_X_Seismic.Count > 0 ? drifts_X_Seismic.Max(e => e.DriftRatio) : 0;
            // An empty set gives 0 instead of calling Max, which throws InvalidOperationException
            // on an empty sequence; that 0 is what the pass message then prints.
            double maxSeismicY = drifts_Y_Seismic.Count > 0 ? drifts_Y_Seismic.Max(e => e.DriftRatio) : 0;
            double maxWindX = drifts_X_Wind.Count > 0 ? drifts_X_Wind.Max(e => e.DriftRatio) : 0;
            double maxWindY = drifts_Y_Wind.Count > 0 ? drifts_Y_Wind.Max(e => e.DriftRatio) : 0;

            // Top sway / Overall Height Deflection Check (H / 500)
            double maxTopDispX = drifts_X_Wind.Count > 0 ? drifts_X_Wind.Sum(e => e.DriftMm) : 0;
            // Top sway is the sum of per-storey wind drifts in mm from the one governing case, not
            // a joint displacement: storeys with 10, 12 and 8 mm give 30 mm.
            double maxTopDispY = drifts_Y_Wind.Count > 0 ? drifts_Y_Wind.Sum(e => e.DriftMm) : 0;
            // H/500 in mm: a total height of 45 m gives 45 × 1000 × 0.002 = 90 mm. A zero total
            // height gives 0, which the next lines treat as nothing to check.
            double overallSwayLimitMm = totalHeight > 0 ? totalHeight * 1000.0 * WindLimit : 0;

            // The sway check passes by default when there are no wind entries or no usable height,
            // so it counts as a failure only when a real comparison fails.
            bool topSwayXPass = drifts_X_Wind.Count == 0 || overallSwayLimitMm <= 0 || maxTopDispX <= overallSwayLimitMm;
            bool topSwayYPass = drifts_Y_Wind.Count == 0 || overallSwayLimitMm <= 0 || maxTopDispY <= overallSwayLimitMm;

            int seismicFailures = drifts_X_Seismic.Count(e => !e.Pass) + drifts_Y_Seismic.Count(e => !e.Pass);
            // Each failing storey counts once, and each failing overall sway direction adds one
            // more, so the counts in the fail message are per storey.
            int windFailures = drifts_X_Wind.Count(e => !e.Pass) + drifts_Y_Wind.Count(e => !e.Pass) + (topSwayXPass ? 0 : 1) + (topSwayYPass ? 0 : 1);

            bool pass = seismicFailures == 0 && windFailures == 0;

            // The pass text shows the four maxima, while the fail text shows only the exceedance
            // counts.
            var message = pass
                ? string.Format(c, "IS 1893 & Wind Drift PASS: Seismic max X = {0:0.0000}h, Y = {1:0.0000}h (<= 0.0040h); Wind max X = {2:0.0000}h, Y = {3:0.0000}h (<= 0.0020h).", maxSeismicX, maxSeismicY, maxWindX, maxWindY)
                : string.Format(c, "IS 1893 / Wind Drift FAIL: {0} seismic exceedance(s) (> 0.0040h), {1} wind exceedance(s) (> h/500 or H/500).", seismicFailures, windFailures);

            var result = pass ? ControlResult.Ok(message) : ControlResult.Failed(message);

            // Summary Table
            var summary = new ResultTable("Lateral Drift Summary — IS 1893:2016 Cl. 7.11.1 & Wind (H/500, h/500)", new[] { "Check", "Direction", "Load Case", "Max Observed", "Code Limit", "Utilization", "Status" });
            AddSummaryRow(summary, "Seismic Interstorey (IS 1893 Cl. 7.11.1)", "X", drifts_X_Seismic, SeismicLimit);
            AddSummaryRow(summary, "Seismic Interstorey (IS 1893 Cl. 7.11.1)", "Y", drifts_Y_Seismic, SeismicLimit);
            AddSummaryRow(summary, "Wind Interstorey (h / 500)", "X", drifts_X_Wind, WindLimit);
            AddSummaryRow(summary, "Wind Interstorey (h / 500)", "Y", drifts_Y_Wind, WindLimit);

            // Top sway rows are added only when storey heights were found. Each row names the case
            // of the first entry, because every entry in a set comes from a single case.
            if (totalHeight > 0)
            {
                summary.AddRow("Wind Overall Top Sway (H / 500)", "X", drifts_X_Wind.Count > 0 ? drifts_X_Wind[0].CaseName : "N/A", drifts_X_Wind.Count > 0 ? string.Format(c, "{0:0.0} mm", maxTopDispX) : "N/A", string.Format(c, "{0:0.0} mm (H={1:0.0}m)", overallSwayLimitMm, totalHeight), drifts_X_Wind.Count > 0 && overallSwayLimitMm > 0 ? (maxTopDispX / overallSwayLimitMm).ToString("0.00", c) : "N/A", drifts_X_Wind.Count == 0 ? "N/A" : (topSwayXPass ? "PASS" : "FAIL"));
                summary.AddRow("Wind Overall Top Sway (H / 500)", "Y", drifts_Y_Wind.Count > 0 ? drifts_Y_Wind[0].CaseName : "N/A", drifts_Y_Wind.Count > 0 ? string.Format(c, "{0:0.0} mm", maxTopDispY) : "N/A", string.Format(c, "{0:0.0} mm (H={1:0.0}m)", overallSwayLimitMm, totalHeight), drifts_Y_Wind.Count > 0 && overallSwayLimitMm > 0 ? (maxTopDispY / overallSwayLimitMm).ToString("0.00", c) : "N/A", drifts_Y_Wind.Count == 0 ? "N/A" : (topSwayYPass ? "PASS" : "FAIL"));
            }

            result.AddTable(summary);

            // Detailed Tables for IS 1893 Seismic Drift
            AddStoryDriftTable(result, "Seismic Interstorey Drift — X (IS 1893 Cl. 7.11.1, Limit 0.004h)", drifts_X_Seismic);
            AddStoryDriftTable(result, "Seismic Interstorey Drift — Y (IS 1893 Cl. 7.11.1, Limit 0.004h)", drifts_Y_Seismic);

            // Detailed Tables for Wind Drift
            AddStoryDriftTable(result, "Wind Interstorey Drift — X (Limit h/500 = 0.0020h)", drifts_X_Wind);
            AddStoryDriftTable(result, "Wind Interstorey Drift — Y (Limit h/500 = 0.0020h)", drifts_Y_Wind);

            result.AddMessage("NOTE (IS 1893:2016 Cl. 7.11.1): Seismic storey drift is evaluated with partial load factor 1.0 (unfactored serviceability earthquake) against 0.004 * h.");
            if (drifts_X_Wind.Count == 0 && drifts_Y_Wind.Count == 0)
            {
                result.AddMessage("INFO: No wind load cases (WLX/WLY/WIND) detected in 'Story Drifts'. Define and analyze wind cases to verify H/500 & h/500 limits.");
            }

            result.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");
            // Ratios are rounded to five decimals and sway displacements to two decimals in mm
            // before they are stored as named values.
            result.Set("inMaxSeismicDriftX", Math.Round(maxSeismicX, 5));
            result.Set("inMaxSeismicDriftY", Math.Round(maxSeismicY, 5));
            result.Set("inMaxWindDriftX", Math.Round(maxWindX, 5));
            result.Set("inMaxWindDriftY", Math.Round(maxWindY, 5));
            result.Set("inWindTopDispXMm", Math.Round(maxTopDispX, 2));
            result.Set("inWindTopDispYMm", Math.Round(maxTopDispY, 2));
            result.Set("inDriftPass", pass);

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including from a unit switch or the analysis run, is logged and
            // returned as a failed result instead of propagating to the host.
            ctx.Log("Error in in.drift: " + ex.Message);
            return ControlResult.Failed("Drift check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes one summary row from a set's largest ratio; an empty set still gets a row that shows
    /// the limit with N/A elsewhere. Utilization is ratio over limit, for example 0.0030 / 0.0040 =
    /// 0.75.
    /// </summary>
    private static void AddSummaryRow(ResultTable table, string checkName, string dir, List<DriftEntry> entries, double limit)
    {
        var c = CultureInfo.InvariantCulture;
        if (entries.Count == 0)
        {
            table.AddRow(checkName, dir, "N/A", "N/A", limit.ToString("0.0000", c) + " h", "N/A", "N/A");
            return;
        }
        var maxEntry = entries.OrderByDescending(e => e.DriftRatio).First();
        // The set passes only if its worst storey passes, which agrees with the per-entry Pass
        // flags.
        bool pass = maxEntry.DriftRatio <= limit;
        table.AddRow(
            checkName,
            dir,
            maxEntry.CaseName,
            maxEntry.DriftRatio.ToString("0.0000", c) + " h",
            limit.ToString("0.0000", c) + " h",
            (maxEntry.DriftRatio / limit).ToString("0.00", c),
            pass ? "PASS" : "FAIL"
        );
    }

    /// <summary>
    /// An empty set adds no table at all, unlike the summary, which keeps an N/A row for it.
    /// </summary>
    private static void AddStoryDriftTable(ControlResult result, string title, List<DriftEntry> entries)
    {
        if (entries.Count == 0) return;

        var c = CultureInfo.InvariantCulture;
        var tbl = new ResultTable(title, new[] { "Story", "Case", "h (m)", "Drift Ratio", "Drift (mm)", "Limit", "Status" });

        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            tbl.AddRow(
                e.Story,
                e.CaseName,
                e.HeightM.ToString("0.00", c),
                e.DriftRatio.ToString("0.0000", c),
                e.DriftMm.ToString("0.0", c),
                e.LimitRatio.ToString("0.0000", c),
                e.Pass ? "PASS" : "FAIL"
            );
        }

        result.AddTable(tbl);
    }

    /// <summary>
    /// Builds one drift set for a direction and case type. Matching rows are grouped by case and
    /// then by storey, keeping the largest absolute ratio per storey, and only the case with the
    /// highest peak is returned. Missing Story, case or drift columns give an empty list, but a
    /// missing Direction column is tolerated.
    /// </summary>
    private static List<DriftEntry> ExtractDrifts(Table driftTable, Dictionary<string, double> heightByStory, bool isX, bool isSeismic, string explicitCase, double limit)
    {
        string storyCol = FindColumn(driftTable, "Story");
        // The candidate names are tried as exact headers first and then as substrings, so any
        // header containing "Case" can be picked when none of the exact names exist.
        string caseCol = FindColumn(driftTable, "Output Case", "OutputCase", "Load Case/Combo", "Case");
        string dirCol = FindColumn(driftTable, "Direction");
        string driftCol = FindColumn(driftTable, "Drift", "Max Drift");

        if (storyCol == null || caseCol == null || driftCol == null)
        {
            return new List<DriftEntry>();
        }

        string targetDir = isX ? "X" : "Y";
        var allEntriesByCase = new Dictionary<string, Dictionary<string, DriftEntry>>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < driftTable.RowCount; i++)
        {
            // Rows with a blank case name are skipped before any filtering.
            string caseName = driftTable.Get(i, caseCol).Trim();
            if (caseName.Length == 0) continue;

            // Filter by case type
            if (!string.IsNullOrEmpty(explicitCase))
            {
                // An explicit case is matched by containment, ignoring case, so entering "EQX"
                // also accepts a row named "EQX-ECC"; the direction filter below still applies.
                if (!caseName.Equals(explicitCase, StringComparison.OrdinalIgnoreCase) &&
                    caseName.IndexOf(explicitCase, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
            }
            else
            {
                // Without a named case, the heuristics decide both the type and the direction, so
                // "EQX" counts as seismic X and "WLY" as wind Y.
                bool seismicCase = isSeismic && LooksSeismicForDir(caseName, isX);
                bool windCase = !isSeismic && LooksWindForDir(caseName, isX);
                if (!seismicCase && !windCase) continue;
            }

            // Without a Direction column, every row is taken to be in the target direction, and a
            // blank direction value also passes the test below.
            string rowDir = dirCol != null ? driftTable.Get(i, dirCol).Trim().ToUpperInvariant() : targetDir;
            // StartsWith accepts "X" and any longer label beginning with X, so Y rows are dropped
            // when building an X set.
            if (rowDir.Length > 0 && !rowDir.StartsWith(targetDir, StringComparison.OrdinalIgnoreCase))
            {
                continue; // skip rows belonging to other directions
            }

            string story = driftTable.Get(i, storyCol).Trim();
            // The drift sign is ignored, so negative drifts compete on magnitude; rows with no
            // story name or a zero ratio are skipped.
            double ratio = Math.Abs(driftTable.GetNumber(i, driftCol, 0));
            if (story.Length == 0 || ratio <= 0) continue;

            double h;
            // A storey missing from the height map, or with a non-positive height, uses 3.0 m.
            // This changes only DriftMm and the displayed h, because the pass test uses the ratio
            // alone.
            if (!heightByStory.TryGetValue(story, out h) || h <= 0)
            {
                h = 3.0; // typical storey height fallback
            }

            Dictionary<string, DriftEntry> caseDict;
            if (!allEntriesByCase.TryGetValue(caseName, out caseDict))
            {
                caseDict = new Dictionary<string, DriftEntry>(StringComparer.OrdinalIgnoreCase);
                allEntriesByCase[caseName] = caseDict;
            }

            DriftEntry existing;
            // Several rows for the same storey and case collapse to the one with the largest
            // ratio, and DriftMm and Pass are taken from that row.
            if (!caseDict.TryGetValue(story, out existing) || ratio > existing.DriftRatio)
            {
                caseDict[story] = new DriftEntry
                {
                    Story = story,
                    CaseName = caseName,
                    Direction = targetDir,
                    DriftRatio = ratio,
                    HeightM = h,
                    DriftMm = ratio * h * 1000.0,
                    LimitRatio = limit,
                    Pass = ratio <= limit
                };
            }
        }

        // No matching rows at all yields an empty list, which Run treats as a check that was not
        // performed.
        if (allEntriesByCase.Count == 0)
        {
            return new List<DriftEntry>();
        }

        // Select the case representing worst-case envelope (maximum drift across any single case)
        var driftBestCase = allEntriesByCase.Values.OrderByDescending(m => m.Values.Max(e => e.DriftRatio)).First();
        // The list comes from the single case whose largest storey ratio is highest. If EQX1 peaks
        // at 0.0031 and EQX2 at 0.0036, every storey of EQX2 is returned and EQX1 is dropped, even
        // at storeys where its values are larger.
        return driftBestCase.Values.ToList();
    }

    /// <summary>
    /// Seismic if the name contains EQ or SPEC, or starts with EX, EY, RS or SP. The direction then
    /// needs an X without a trailing Y: "EQX" is X and "EQY" is Y, while "EQXY" fails the X test
    /// but passes the Y test.
    /// </summary>
    private static bool LooksSeismicForDir(string caseName, bool isX)
    {
        var upper = caseName.ToUpperInvariant();
        bool isSeismic = upper.Contains("EQ") || upper.StartsWith("EX") || upper.StartsWith("EY") ||
                         upper.Contains("SPEC") || upper.StartsWith("RS") || upper.StartsWith("SP");
        if (!isSeismic) return false;

        if (isX)
        {
            return upper.Contains("X") && !upper.EndsWith("Y");
        }
        return upper.Contains("Y") && !upper.EndsWith("X");
    }

    /// <summary>
    /// Wind if the name contains WL or WIND, or starts with WX or WY, with the same direction rule.
    /// "WLX" is X, and "WIND" alone has no X or Y, so it matches neither direction.
    /// </summary>
    private static bool LooksWindForDir(string caseName, bool isX)
    {
        var upper = caseName.ToUpperInvariant();
        bool isWind = upper.Contains("WL") || upper.Contains("WIND") || upper.StartsWith("WX") || upper.StartsWith("WY");
        if (!isWind) return false;

        if (isX)
        {
            return upper.Contains("X") && !upper.EndsWith("Y");
        }
        return upper.Contains("Y") && !upper.EndsWith("X");
    }

    /// <summary>
    /// A return code of 0 is treated as success. A non-zero code, an empty name list or any
    /// exception leaves the display selection unchanged.
    /// </summary>
    private static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            int n = 0; string[] cases = null;
            if (sap.LoadCases.GetNameList(ref n, ref cases) == 0 && cases != null && cases.Length > 0)
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref cases);
        }
        catch { }
    }

    /// <summary>
    /// Tries the 'Story Definitions' table first and, only if that yields nothing, the Story API;
    /// errors in either source are swallowed. An empty result makes every drift height fall back to
    /// 3.0 m and removes the overall sway rows.
    /// </summary>
    private static List<StoryInfo> ReadStories(ControlContext ctx, cSapModel sap)
    {
        var result = new List<StoryInfo>();
        try
        {
            Table defTable = ctx.Etabs.GetTable("Story Definitions");
            if (defTable != null && defTable.RowCount > 0)
            {
                string nameCol = FindColumn(defTable, "Name", "Story");
                string heightCol = FindColumn(defTable, "Height", "Story Height");
                if (nameCol != null && heightCol != null)
                {
                    for (int i = 0; i < defTable.RowCount; i++)
                    {
                        string name = defTable.Get(i, nameCol).Trim();
                        double height = defTable.GetNumber(i, heightCol, 0);
                        // Rows with a blank name or a non-positive height are left out, so they
                        // add nothing to the total height.
                        if (name.Length > 0 && height > 0)
                        {
                            result.Add(new StoryInfo { Name = name, HeightM = height });
                        }
                    }
                }
            }
        }
        catch { }

        if (result.Count == 0)
        {
            try
            {
                double baseElev = 0;
                int n = 0; string[] names = null; double[] elev = null, h = null;
                bool[] isMaster = null, spliceAbove = null;
                string[] similarTo = null;
                double[] spliceHeight = null; int[] color = null;

                // GetStories_2 fills parallel arrays, and the i < h.Length test guards against a
                // shorter height array. Walking from the last index reverses the order, which does
                // not matter because Run only builds a dictionary and a sum.
                if (sap.Story.GetStories_2(ref baseElev, ref n, ref names, ref elev, ref h, ref isMaster, ref similarTo, ref spliceAbove, ref spliceHeight, ref color) == 0 && names != null && h != null)
                {
                    for (int i = names.Length - 1; i >= 0; i--)
                    {
                        if (!string.IsNullOrWhiteSpace(names[i]) && i < h.Length && h[i] > 0)
                        {
                            result.Add(new StoryInfo { Name = names[i], HeightM = h[i] });
                        }
                    }
                }
            }
            catch { }
        }

        return result;
    }

    /// <summary>
    /// A missing or unreadable table becomes null, which callers handle like an empty one.
    /// </summary>
    private static Table SafeGetTable(ControlContext ctx, string tableName)
    {
        try
        {
            return ctx.Etabs.GetTable(tableName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Makes two passes: an exact header match in candidate order, then the first column whose
    /// header contains any candidate, ignoring case. With headers "Story" and "Drift Ratio", the
    /// candidate "Drift" fails the first pass and matches "Drift Ratio" in the second; null means
    /// no candidate matched at all.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (t.Has(c))
            {
                return c;
            }
        }
        foreach (var cand in candidates)
        {
            var found = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
