/*
 * Checks an ETABS model for IS 1893 plan and vertical irregularities and reports whether dynamic
 * response spectrum analysis is required. Run switches the model to kN-m units and may run the
 * analysis. It selects load cases for output, then reads story order and height, stiffness, masses
 * and torsion ratios from result tables, scans frame geometry for floating columns, and restores
 * the previous units. Stiffness and mass lists follow the top-down story order, so index i-1 is
 * the next listed storey above index i. Re-entrant corners, openings, offsets, non-parallel
 * systems, vertical geometry and weak storeys come from user options rather than the model. Each
 * irregularity type adds at most one to the plan or vertical count, which drives the tables,
 * messages and result keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Plugins.In;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// India — IS 1893:2016 plan/vertical irregularity checks (Table 5 / Table 6).
/// Drives whether Dynamic Response Spectrum Analysis (RSA) is mandatory.
/// </summary>
public class InIrregularity : IControl
{
    /// <summary>
    /// Errors from setup calls or from building the result are caught at the end and returned as a
    /// Failed result carrying the exception message. Most readers below swallow their own errors
    /// and return empty lists instead.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;

        try
        {
            cSapModel sap = ctx.Etabs.SapModel;
            // The current units are saved so the finally block can restore them. Every model read
            // below runs in kN-m-C, so heights, coordinates and the floating-column tolerances are
            // in metres.
            eUnits prevUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(eUnits.kN_m_C);

            // Model-derived irregularity inputs. Run the analysis first if the model
            // is not yet analysed so the structured result tables have data to read.
            List<string> storyOrderTopDown;
            List<StoryStiff> storyStiffTopDown;
            List<StoryMassRow> storyMassTopDown;
            List<TorsionRow> torsionRows;
            List<FloatingColInfo> floatingCols;
            double buildingHeightM;
            try
            {
                // The analysis runs only when the option is on (it defaults to true) and the model
                // is not locked. ETABS locks a model once it holds analysis results.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }

                // Select load cases so the output tables return rows.
                SelectAllForOutput(sap);

                // Story order is read first because the stiffness and mass readers use it to order
                // and filter their rows. The same call also sums story heights into
                // buildingHeightM, which the height rule for dynamic RSA uses at the end.
                storyOrderTopDown = ReadStoryOrderTopDown(ctx, sap, out buildingHeightM);
                storyStiffTopDown = ReadStoryStiffness(ctx, storyOrderTopDown);
                storyMassTopDown = ReadStoryMasses(ctx, storyOrderTopDown);
                torsionRows = ReadTorsionRatios(ctx);
                floatingCols = ScanFloatingColumns(sap);
            }
            finally
            {
                // Restoring the units in finally means an exception during the reads still leaves
                // the user's units as they were.
                sap.SetPresentUnits(prevUnits);
            }

            // Torsional irregularity IS 1893:2016 Cl. 7.9.2 / Table 5(i):
            // delta_max / delta_avg > 1.50 => irregular
            double maxTorsionRatio = 0.0;
            string maxTorsionStory = "";
            string maxTorsionDir = "";
            // Keeps the single largest ratio over all stories and directions, and ties keep the
            // first row. With no rows, the ratio stays 0 and the story and direction stay empty.
            // The plan table then shows a warning, but nothing is added to planCount.
            for (int i = 0; i < torsionRows.Count; i++)
            {
                if (torsionRows[i].Ratio > maxTorsionRatio)
                {
                    maxTorsionRatio = torsionRows[i].Ratio;
                    maxTorsionStory = torsionRows[i].Story;
                    maxTorsionDir = torsionRows[i].Direction;
                }
            }
            bool hasTorsional = maxTorsionRatio > InSeismic.TorsionDriftRatioLimit;

            // Re-entrant corner IS 1893:2016 Table 5(ii): projection > 15% of plan dimension
            double reentrantRatioPct = ctx.GetNumber("ReentrantRatioPct", 0.0);
            // User inputs are percentages, converted to fractions here. For example,
            // ReentrantRatioPct 20 becomes 0.20 before it is compared with the limit the table
            // labels 15%. The default of 0 applies when the option is absent.
            bool hasReentrant = (reentrantRatioPct / 100.0) > InSeismic.ReentrantCornerRatioLimit;

            // Diaphragm opening IS 1893:2016 Table 5(iii): opening > 50% gross area
            double openingPct = ctx.GetNumber("DiaphragmOpeningPct", 0.0);
            bool hasOpening = (openingPct / 100.0) > InSeismic.DiaphragmOpeningRatioLimit;

            // Out-of-plane offsets IS 1893:2016 Table 5(iv)
            bool hasOutOfPlane = ctx.GetBool("HasOutOfPlaneOffset", false);

            // Non-parallel systems IS 1893:2016 Table 5(v)
            bool hasNonParallel = ctx.GetBool("HasNonParallelSystem", false);

            // ---------------------------------------------------------------
            // Vertical irregularities — IS 1893:2016 Table 6
            // ---------------------------------------------------------------
            // 6(i) Soft / open-ground (stilt) storey: stiffness of any storey
            //      < 70% of stiffness of a storey above **OR**
            //      < 80% of the average stiffness of the three storeys above.
            //      Computed per direction from the model's Story Stiffness table.
            List<string> softStoreyFlags = new List<string>();
            // At least two storeys with stiffness rows are needed. Otherwise no soft-storey check
            // runs, and the table reports a warning instead of a pass.
            bool hasStories = storyStiffTopDown.Count >= 2;
            if (hasStories)
            {
                // The loop starts at index 1 because the top storey has nothing above it. Each
                // direction is checked separately, so one storey can add two flags. For example,
                // Kx 60 under Kx 100 above gives "L1 (X: 60% < 70% adj)".
                for (int i = 1; i < storyStiffTopDown.Count; i++)
                {
                    StoryStiff cur = storyStiffTopDown[i];
                    StoryStiff above = storyStiffTopDown[i - 1];
                    CheckSoftStoreyDir(cur.Story, "X", cur.Kx, above.Kx, AvgAbove(storyStiffTopDown, i, true), softStoreyFlags);
                    CheckSoftStoreyDir(cur.Story, "Y", cur.Ky, above.Ky, AvgAbove(storyStiffTopDown, i, false), softStoreyFlags);
                }
            }
            bool hasSoftStorey = softStoreyFlags.Count > 0;

            // 6(ii) Mass irregularity: mass of any storey > 150% of an adjacent storey
            List<string> massIrrFlags = new List<string>();
            bool hasMasses = storyMassTopDown.Count >= 2;
            if (hasMasses)
            {
                // Each storey with positive mass is compared with its listed neighbours, and each
                // pair over the limit adds its own flag. For top-down masses Roof 100, L3 200, L2
                // 500, index 2 gives 500/200 = 2.5, which is flagged as "L2 (250% of L3)" against
                // the 150% label.
                for (int i = 0; i < storyMassTopDown.Count; i++)
                {
                    double m = storyMassTopDown[i].Mass;
                    if (m <= 0.0) continue;
                    // The storey under the roof is not compared with the roof (IS 1893 leaves roofs out).
                    if (i > 1 && storyMassTopDown[i - 1].Mass > 0.0)
                    {
                        double ratioAbove = m / storyMassTopDown[i - 1].Mass;
                        if (ratioAbove > InSeismic.MassIrregularityRatio)
                            massIrrFlags.Add(string.Format(inv, "{0} ({1:0}% of {2})",
                                storyMassTopDown[i].Story, ratioAbove * 100.0, storyMassTopDown[i - 1].Story));
                    }
                    // The comparison with the storey below has no roof exclusion, so the roof at
                    // index 0 is still tested against index 1.
                    if (i + 1 < storyMassTopDown.Count && storyMassTopDown[i + 1].Mass > 0.0)
                    {
                        double ratioBelow = m / storyMassTopDown[i + 1].Mass;
                        if (ratioBelow > InSeismic.MassIrregularityRatio)
                            massIrrFlags.Add(string.Format(inv, "{0} ({1:0}% of {2})",
                                storyMassTopDown[i].Story, ratioBelow * 100.0, storyMassTopDown[i + 1].Story));
                    }
                }
            }
            bool hasMassIrr = massIrrFlags.Count > 0;

            // 6(iii) Vertical geometric irregularity: w > 125% of adjacent storey
            double verticalGeomRatio = ctx.GetNumber("VerticalGeomRatioPct", 100.0);
            // The default of 100 means the storey equals its neighbour and passes. An input of 130
            // becomes 1.30 and is compared with the limit labelled 125%.
            bool hasVerticalGeom = (verticalGeomRatio / 100.0) > InSeismic.VerticalGeomRatio;

            // 6(iv) Weak storey (in-plane discontinuity / capacity): < 80% of storey above
            double weakStoreyPct = ctx.GetNumber("WeakStoreyStrengthPct", 100.0);
            // This test runs in the opposite direction: a value below the limit is irregular. For
            // example, 75 becomes 0.75 and is flagged against the 80% label, while the default of
            // 100 passes.
            bool hasWeakStorey = (weakStoreyPct / 100.0) < InSeismic.WeakStoreyStrengthRatio;

            // 6(v) Floating / stub columns: computed geometrically in ScanFloatingColumns
            bool hasFloating = floatingCols.Count > 0;

            // Each irregularity type counts once no matter how many storeys it flags, so each
            // count runs from 0 to 5 and totalCount from 0 to 10. Three soft-storey flags still
            // add just 1.
            int planCount = (hasTorsional ? 1 : 0) + (hasReentrant ? 1 : 0) + (hasOpening ? 1 : 0)
                          + (hasOutOfPlane ? 1 : 0) + (hasNonParallel ? 1 : 0);
            int vertCount = (hasSoftStorey ? 1 : 0) + (hasMassIrr ? 1 : 0) + (hasVerticalGeom ? 1 : 0)
                          + (hasWeakStorey ? 1 : 0) + (hasFloating ? 1 : 0);
            int totalCount = planCount + vertCount;
            bool isIrregular = totalCount > 0;

            // The result is Ok whether or not irregularities are found. Irregularity shows only
            // through the message text, the "warning" Status and the result keys, never as a
            // failure.
            ControlResult result = ControlResult.Ok(isIrregular
                ? string.Format(inv, "IS 1893:2016 Irregularity Check: {0} Plan (Table 5) + {1} Vertical (Table 6) irregularity flag(s) detected (Max Torsion = {2:0.00}, Floating Cols = {3}). Dynamic RSA required.",
                    planCount, vertCount, maxTorsionRatio, floatingCols.Count)
                : string.Format(inv, "IS 1893:2016 Irregularity Check PASS: No Plan (Table 5) or Vertical (Table 6) irregularities detected (Max Torsion = {0:0.00} <= 1.50, Floating Cols = 0).",
                    maxTorsionRatio));

            if (isIrregular)
            {
                result.Set("Status", "warning");
            }

            // Summary table — plan vs vertical split (IS 1893:2016 Table 5 / Table 6)
            ResultTable planTable = new ResultTable(
                "Plan Irregularities — IS 1893:2016 Table 5",
                "Irregularity Type",
                "Code Limit",
                "Observed Value",
                "Status");

            // When no torsion rows were read, the status shows WARNING rather than PASS.
            // hasTorsional is still false in that case, so this row adds nothing to planCount.
            planTable.AddRow(
                "5(i) Torsional Irregularity",
                "delta_max / delta_avg <= 1.50",
                torsionRows.Count > 0 ? string.Format(inv, "{0:0.00} ({1} {2})", maxTorsionRatio, maxTorsionStory, maxTorsionDir) : "No drift ratio table",
                torsionRows.Count == 0 ? "WARNING" : (hasTorsional ? "IRREGULAR (> 1.50)" : "PASS"));

            planTable.AddRow(
                "5(ii) Re-entrant Corners",
                "Projection <= 15%",
                string.Format(inv, "{0:0.0}%", reentrantRatioPct),
                hasReentrant ? "IRREGULAR (> 15%)" : "PASS");

            planTable.AddRow(
                "5(iii) Diaphragm Cut-outs / Openings",
                "Opening <= 50% gross area",
                string.Format(inv, "{0:0.0}%", openingPct),
                hasOpening ? "IRREGULAR (> 50%)" : "PASS");

            planTable.AddRow(
                "5(iv) Out-of-Plane Offsets",
                "No offset in vertical elements",
                hasOutOfPlane ? "Present (user flag)" : "None",
                hasOutOfPlane ? "IRREGULAR" : "PASS");

            planTable.AddRow(
                "5(v) Non-Parallel Systems",
                "Orthogonal primary axes",
                hasNonParallel ? "Present (user flag)" : "Orthogonal",
                hasNonParallel ? "IRREGULAR" : "PASS");

            result.AddTable(planTable);

            // Vertical irregularities table — IS 1893:2016 Table 6
            ResultTable vertTable = new ResultTable(
                "Vertical Irregularities — IS 1893:2016 Table 6",
                "Irregularity Type",
                "Code Limit",
                "Observed Value",
                "Status");

            // Only the first four soft-storey flags are shown in the cell, but every flag still
            // sets hasSoftStorey.
            vertTable.AddRow(
                "6(i) Soft / Open Ground (Stilt) Storey",
                ">= 70% adj above & >= 80% avg 3 above",
                !hasStories ? "No stiffness table" : (hasSoftStorey ? string.Join("; ", softStoreyFlags.Take(4)) : "All storeys compliant"),
                !hasStories ? "WARNING" : (hasSoftStorey ? "SOFT STOREY DETECTED" : "PASS"));

            vertTable.AddRow(
                "6(ii) Mass Irregularity",
                "<= 150% of adjacent storey",
                !hasMasses ? "No mass table" : (hasMassIrr ? string.Join("; ", massIrrFlags.Take(4)) : "All storeys <= 150%"),
                !hasMasses ? "WARNING" : (hasMassIrr ? "MASS IRREGULAR (> 150%)" : "PASS"));

            vertTable.AddRow(
                "6(iii) Vertical Geometric Irregularity",
                "<= 125% of adjacent storey",
                string.Format(inv, "{0:0.0}%", verticalGeomRatio),
                hasVerticalGeom ? "IRREGULAR (> 125%)" : "PASS");

            vertTable.AddRow(
                "6(iv) Weak Storey (Capacity)",
                ">= 80% of storey above",
                string.Format(inv, "{0:0.0}%", weakStoreyPct),
                hasWeakStorey ? "WEAK STOREY (< 80%)" : "PASS");

            // At most five column names are listed, while the count shows every column detected.
            vertTable.AddRow(
                "6(v) Floating / Stub Columns",
                "0 floating columns (IS 1893 Table 6)",
                hasFloating
                    ? string.Format(inv, "{0} detected ({1})", floatingCols.Count,
                        string.Join(", ", floatingCols.Take(5).Select(f => f.Name)))
                    : "0 detected",
                hasFloating ? "FLOATING COLUMNS DETECTED" : "PASS");

            result.AddTable(vertTable);

            // The detail table is added only when torsion rows exist. Each row holds the worst
            // load case for its story and direction, as kept by ReadTorsionRatios.
            if (torsionRows.Count > 0)
            {
                // Detailed table — real per-story/load-case ratios read from ETABS.
                ResultTable detailTable = new ResultTable(
                    "Story Torsional Drift Ratios — IS 1893:2016 Table 5(i)",
                    "Story", "Direction", "Load Case", "delta_max / delta_avg", "Status");
                for (int i = 0; i < torsionRows.Count; i++)
                {
                    TorsionRow tr = torsionRows[i];
                    detailTable.AddRow(
                        tr.Story,
                        tr.Direction,
                        tr.CaseName,
                        tr.Ratio.ToString("0.00", inv),
                        tr.Ratio > InSeismic.TorsionDriftRatioLimit ? "IRREGULAR (> 1.50)" : "PASS");
                }
                result.AddTable(detailTable);
            }

            if (hasSoftStorey)
            {
                result.AddMessage("WARNING (IS 1893:2016 Cl. 7.10.3 — Open Ground / Stilt Storey): Soft storey detected. Perform dynamic analysis considering infill stiffness or design ground-storey columns/beams for 2.5x seismic forces (or provide RC shear walls in stilt bays).");
            }
            if (hasFloating)
            {
                result.AddMessage("WARNING (IS 1893:2016 Table 6(v)): Floating / stub columns detected (" + floatingCols.Count + "). Such discontinuities are strongly discouraged in Zones III-V and require special transfer girder capacity design and dynamic analysis.");
            }
            if (isIrregular)
            {
                result.AddMessage("NOTE (IS 1893:2016 Cl. 7.7.1): Because irregularities are present, Dynamic Response Spectrum Analysis (RSA) is mandatory.");
            }
            result.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // These keys repeat the counts and flags in machine-readable form. The torsion ratio
            // is rounded to three decimals.
            result.Set("inHasIrregularity", isIrregular);
            result.Set("inIrregFailCount", totalCount);
            result.Set("inMaxTorsionRatio", Math.Round(maxTorsionRatio, 3));
            result.Set("inHasSoftStorey", hasSoftStorey);
            result.Set("inHasMassIrregularity", hasMassIrr);
            result.Set("inFloatingColumnCount", floatingCols.Count);
            // Dynamic RSA is also required when the summed story height exceeds 15 m, even if no
            // irregularity was found.
            result.Set("inRequiresDynamicRsa", isIrregular || buildingHeightM > 15.0);

            return result;
        }
        catch (Exception ex)
        {
            ctx.Log("Error in in.irregularity: " + ex.Message);
            return ControlResult.Failed("Irregularity check failed: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Model-data extraction
    // ------------------------------------------------------------------

    /// <summary>
    /// Selects all named load cases for display, so the structured
    /// output-table queries (Story Stiffness, Centers of Mass) return rows.
    /// </summary>
    static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            // Any error here is swallowed. A failed selection only means the later table reads may
            // return no rows, and each reader already handles that.
            int n = 0; string[] names = null;
            // Load cases
            if (sap.LoadCases.GetNameList(ref n, ref names, default(eLoadCaseType)) == 0
                && names != null && names.Length > 0)
            {
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
            }
        }
        catch { /* selection is best-effort; reads below degrade gracefully */ }
    }

    /// <summary>Stories in top-down order, summing the story heights (for total height).</summary>
    static List<string> ReadStoryOrderTopDown(ControlContext ctx, cSapModel sap, out double totalHeightM)
    {
        totalHeightM = 0;
        List<string> top = new List<string>();
        // Try Story Definitions table first (cleanest story order + heights).
        try
        {
            // The Story Definitions table is tried first. Rows named Base are left out of the
            // list, but any positive height on a row is still added to the total. Rows are taken
            // in the order the table gives them.
            Table def = ctx.Etabs.GetTable("Story Definitions");
            if (def != null && def.RowCount > 0)
            {
                string nCol = FindColumn(def, "Name", "Story");
                string hCol = FindColumn(def, "Height", "Story Height");
                if (nCol != null)
                {
                    for (int r = 0; r < def.RowCount; r++)
                    {
                        string n = def.Get(r, nCol).Trim();
                        if (n.Length > 0 && !n.Equals("Base", StringComparison.OrdinalIgnoreCase)) top.Add(n);
                        if (hCol != null)
                        {
                            double h = def.GetNumber(r, hCol, 0);
                            if (h > 0) totalHeightM += h;
                        }
                    }
                }
            }
        }
        catch { }
        // The model API path runs only when the table produced no story names, for example when
        // the table is missing or has no name column.
        if (top.Count == 0)
        {
            // Fallback: read the stories from the model API, walking them in reverse.
            try
            {
                double baseElev = 0; int n2 = 0; string[] names = null; double[] elev = null;
                double[] hts = null; bool[] isMaster = null; string[] similar = null;
                bool[] splice = null; double[] spliceD = null; int[] color = null;
                if (sap.Story.GetStories_2(ref baseElev, ref n2, ref names, ref elev, ref hts,
                        ref isMaster, ref similar, ref splice, ref spliceD, ref color) == 0
                    && names != null)
                {
                    // The API arrays are walked from last to first, which reverses their order
                    // into top-down. The height at each index is added only when it exists and is
                    // positive.
                    for (int i = names.Length - 1; i >= 0; i--)
                    {
                        string nm = names[i];
                        if (!string.IsNullOrWhiteSpace(nm) && !nm.Equals("Base", StringComparison.OrdinalIgnoreCase))
                            top.Add(nm);
                        if (hts != null && i < hts.Length && hts[i] > 0) totalHeightM += hts[i];
                    }
                }
            }
            catch { }
        }
        return top;
    }

    /// <summary>Per-storey lateral stiffness (x and y, largest value per storey) from ETABS.</summary>
    static List<StoryStiff> ReadStoryStiffness(ControlContext ctx, List<string> storyOrderTopDown)
    {
        // Keys are case-insensitive, so table names that differ from the story order only in case
        // still match.
        Dictionary<string, StoryStiff> byStory = new Dictionary<string, StoryStiff>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Table t = ctx.Etabs.GetTable("Story Stiffness");
            if (t != null && t.RowCount > 0)
            {
                string storyCol = FindColumn(t, "Story");
                string xCol = FindColumn(t, "Stiff X", "Stiffness X", "KX");
                string yCol = FindColumn(t, "Stiff Y", "Stiffness Y", "KY");
                // One direction column is enough. A missing direction reads as 0, and
                // CheckSoftStoreyDir skips non-positive stiffness, so that direction is never
                // flagged.
                if (storyCol != null && (xCol != null || yCol != null))
                {
                    for (int r = 0; r < t.RowCount; r++)
                    {
                        string story = t.Get(r, storyCol).Trim();
                        if (story.Length == 0) continue;
                        double kx = xCol != null ? Math.Abs(t.GetNumber(r, xCol, 0)) : 0;
                        double ky = yCol != null ? Math.Abs(t.GetNumber(r, yCol, 0)) : 0;
                        StoryStiff existing;
                        // When a story appears on several rows, the largest absolute stiffness per
                        // direction is kept. StoryStiff is a class, so raising existing.Kx updates
                        // the dictionary entry in place.
                        if (!byStory.TryGetValue(story, out existing))
                        {
                            existing = new StoryStiff { Story = story, Kx = kx, Ky = ky };
                            byStory[story] = existing;
                        }
                        else
                        {
                            if (kx > existing.Kx) existing.Kx = kx;
                            if (ky > existing.Ky) existing.Ky = ky;
                        }
                    }
                }
            }
        }
        catch { }

        List<StoryStiff> result = new List<StoryStiff>();
        // The output follows storyOrderTopDown. Stories with no stiffness row are dropped, as are
        // table stories missing from the order. Neighbours in this list may therefore not be
        // neighbours in the building.
        foreach (string name in storyOrderTopDown)
        {
            StoryStiff row;
            if (byStory.TryGetValue(name, out row)) result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Average lateral stiffness of the **three storeys above** storey index
    /// (continuous) — used for the IS 1893:2016 Table 6(i) soft-storey check.
    /// </summary>
    static double AvgAbove(List<StoryStiff> rows, int index, bool isX)
    {
        int count = 0;
        double sum = 0;
        // Walks upward from index-1 and skips non-positive stiffness until it has three values, so
        // it can reach past a storey with no data. For example, stiffnesses 90, 0, 120, 150 above
        // give (90+120+150)/3 = 120.
        for (int i = index - 1; i >= 0 && count < 3; i--)
        {
            double k = isX ? rows[i].Kx : rows[i].Ky;
            if (k <= 0) continue;
            sum += k;
            count++;
        }

        // Returns 0 when fewer than three positive values exist, as for indexes 1 and 2.
        // CheckSoftStoreyDir treats 0 as having no average to test.
        if (count < 3) return 0.0; // not enough storeys above (insufficient data)
        return sum / 3.0;
    }

    /// <summary>
    /// Applies BOTH IS 1893:2016 Table 6(i) conditions per direction:
    ///   K_story &lt; 0.7 × K_above   (continuous), or
    ///   K_story &lt; 0.8 × K_avg(3 above).
    /// </summary>
    static void CheckSoftStoreyDir(string story, string dir, double kCur, double kAbove, double kAvg3, List<string> flags)
    {
        // Non-positive stiffness at the current storey means no data, so no flag is added.
        if (kCur <= 0) return;
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Because of the else-if, each direction adds at most one flag, and the average test runs
        // only when the adjacent test did not flag. For example, kCur 75 with kAbove 100 passes
        // the 70% test, but against an average of 100 it is flagged as "(X: 75% < 80% avg3)".
        if (kAbove > 0 && kCur < InSeismic.SoftStoreyAdjRatio * kAbove)
        {
            flags.Add(string.Format(inv, "{0} ({1}: {2:0}% < 70% adj)", story, dir, (kCur / kAbove) * 100.0));
        }
        else if (kAvg3 > 0 && kCur < InSeismic.SoftStoreyAvg3Ratio * kAvg3)
        {
            flags.Add(string.Format(inv, "{0} ({1}: {2:0}% < 80% avg3)", story, dir, (kCur / kAvg3) * 100.0));
        }
    }

    /// <summary>Per-storey mass (Mass X) from ETABS.</summary>
    static List<StoryMassRow> ReadStoryMasses(ControlContext ctx, List<string> storyOrderTopDown)
    {
        Dictionary<string, double> byStory = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Table t = ctx.Etabs.GetTable("Centers of Mass and Rigidity");
            if (t != null && t.RowCount > 0)
            {
                string storyCol = FindColumn(t, "Story");
                string mCol = FindColumn(t, "Mass X", "MassX");
                if (storyCol != null && mCol != null)
                {
                    for (int r = 0; r < t.RowCount; r++)
                    {
                        string story = t.Get(r, storyCol).Trim();
                        // Masses are taken as absolute values. Rows with a blank story or zero
                        // mass are skipped, so such storeys are missing from the result.
                        double m = Math.Abs(t.GetNumber(r, mCol, 0));
                        if (story.Length == 0 || m <= 0) continue;
                        double existing;
                        // Repeated rows for one story are summed, unlike stiffness, which keeps
                        // the maximum. For example, rows of 120 and 80 give 200.
                        byStory[story] = byStory.TryGetValue(story, out existing) ? existing + m : m;
                    }
                }
            }
        }
        catch { }

        List<StoryMassRow> result = new List<StoryMassRow>();
        foreach (string name in storyOrderTopDown)
        {
            double m;
            if (byStory.TryGetValue(name, out m))
                result.Add(new StoryMassRow { Story = name, Mass = m });
        }
        return result;
    }

    /// <summary>
    /// Real torsional irregularity (IS 1893:2016 Table 5(i)) —
    /// delta_max / delta_avg from the ETABS structured drift-ratio outputs, across
    /// both X and Y direction earthquake cases.
    /// </summary>
    static List<TorsionRow> ReadTorsionRatios(ControlContext ctx)
    {
        Dictionary<string, TorsionRow> bestByKey = new Dictionary<string, TorsionRow>(StringComparer.OrdinalIgnoreCase);
        List<string> orderedKeys = new List<string>();

        // The drift table is read first. The displacement table is read only when the drift table
        // is missing or gives no seismic rows, because the loop breaks once any key is collected.
        string[] tableCandidates = { "Story Max Over Avg Drifts", "Story Max Over Avg Displacements" };
        for (int tc = 0; tc < tableCandidates.Length; tc++)
        {
            Table t = null;
            try { t = ctx.Etabs.GetTable(tableCandidates[tc]); } catch { t = null; }
            if (t == null || t.RowCount == 0) continue;

            string storyCol = FindColumn(t, "Story");
            string caseCol = FindColumn(t, "Output Case", "OutputCase", "Load Case/Combo", "Case");
            string dirCol = FindColumn(t, "Direction");
            string ratioCol = FindColumn(t, "Ratio");
            if (storyCol == null || caseCol == null || ratioCol == null) continue;

            for (int r = 0; r < t.RowCount; r++)
            {
                string caseName = t.Get(r, caseCol).Trim();
                // Only rows whose case name passes LooksSeismic are used, so gravity and wind
                // cases never reach the ratios.
                if (!LooksSeismic(caseName)) continue;

                string story = t.Get(r, storyCol).Trim();
                // Without a direction column, every row is keyed under "X", and only one ratio per
                // story survives.
                string dir = dirCol != null ? t.Get(r, dirCol).Trim() : "X";
                double ratio = Math.Abs(t.GetNumber(r, ratioCol, 0));
                if (story.Length == 0 || ratio <= 0) continue;

                // Each story and direction pair keeps its largest ratio and the case that produced
                // it. orderedKeys records the order in which keys were first seen, and the final
                // list follows that order rather than the dictionary's.
                string key = story + "|" + dir;
                TorsionRow existing;
                if (!bestByKey.TryGetValue(key, out existing))
                {
                    existing = new TorsionRow { Story = story, CaseName = caseName, Direction = dir, Ratio = ratio };
                    bestByKey[key] = existing;
                    orderedKeys.Add(key);
                }
                else if (ratio > existing.Ratio)
                {
                    existing.Ratio = ratio;
                    existing.CaseName = caseName;
                }
            }

            if (orderedKeys.Count > 0) break; // found seismic-case rows in this table
        }

        return orderedKeys.Select(k => bestByKey[k]).ToList();
    }

    /// <summary>
    /// Real floating / stub column detection (IS 1893:2016 Table 6(v)) in the ETABS
    /// analytical frame model. Returns the columns above the base level whose base
    /// node is not co-located with the top node of any column.
    /// </summary>
    static List<FloatingColInfo> ScanFloatingColumns(cSapModel sap)
    {
        List<FloatingColInfo> result = new List<FloatingColInfo>();
        try
        {
            int nF = 0; string[] fNames = null;
            // ETABS API calls return 0 on success, so a non-zero return or a null name list ends
            // the scan with no columns.
            if (sap.FrameObj.GetNameList(ref nF, ref fNames) != 0 || fNames == null) return result;

            List<FloatingColInfo> cols = new List<FloatingColInfo>();
            List<double[]> tops = new List<double[]>(); // {x,y,z} of column tops
            double zMin = double.MaxValue;

            for (int i = 0; i < fNames.Length; i++)
            {
                string fn = fNames[i];
                eFrameDesignOrientation ori = eFrameDesignOrientation.Other;
                // Only frames whose design orientation is Column are kept. Beams, braces and
                // frames whose orientation cannot be read are skipped.
                if (sap.FrameObj.GetDesignOrientation(fn, ref ori) != 0 || ori != eFrameDesignOrientation.Column) continue;

                string p1 = "", p2 = "";
                if (sap.FrameObj.GetPoints(fn, ref p1, ref p2) != 0) continue;
                double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
                if (sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global") != 0) continue;
                if (sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global") != 0) continue;

                // The two ends are sorted by elevation so the result does not depend on the
                // direction the frame was drawn. When both ends are level, point 1 is taken as the
                // bottom.
                double zBot = z1 <= z2 ? z1 : z2;
                double xBot = z1 <= z2 ? x1 : x2;
                double yBot = z1 <= z2 ? y1 : y2;
                double zTop = z1 <= z2 ? z2 : z1;
                double xTop = z1 <= z2 ? x2 : x1;
                double yTop = z1 <= z2 ? y2 : y1;

                // zMin is the lowest column bottom in the model and is treated as the base level.
                if (zBot < zMin) zMin = zBot;
                cols.Add(new FloatingColInfo { Name = fn, ZBotM = zBot, XM = xBot, YM = yBot });
                tops.Add(new double[] { xTop, yTop, zTop });
            }

            if (cols.Count == 0) return result;

            for (int i = 0; i < cols.Count; i++)
            {
                FloatingColInfo c = cols[i];
                // Columns whose bottom lies within 0.15 m of the base level are never reported.
                if (c.ZBotM <= zMin + 0.15) continue; // base storey never floats
                bool supported = false;
                for (int k = 0; k < tops.Count; k++)
                {
                    double dx = tops[k][0] - c.XM;
                    double dy = tops[k][1] - c.YM;
                    // A column counts as supported when any column top lies within 0.15 m
                    // vertically and 0.25 m in plan, compared as squared distances. For example, a
                    // top at (5.1, 3.0, 6.0) and a bottom at (5.0, 3.1, 6.05) give 0.02 ≤ 0.0625
                    // and 0.05 ≤ 0.15, so the column is supported. Only column tops count as
                    // support, so a column standing on a beam alone is reported.
                    if (Math.Abs(tops[k][2] - c.ZBotM) <= 0.15 && (dx * dx + dy * dy) <= (0.25 * 0.25))
                    {
                        supported = true;
                        break;
                    }
                }
                if (!supported) result.Add(c);
            }
        }
        catch { }
        return result;
    }

    static bool LooksSeismic(string caseName)
    {
        // Blank names are never seismic. Matching is case-insensitive: "ex-pos" passes through its
        // EX prefix, while "Live" matches none of the tests.
        if (string.IsNullOrWhiteSpace(caseName)) return false;
        string u = caseName.ToUpperInvariant();
        // Covers EX/EY, EQX/EQY, RSX/RSY (response spectrum) and generic seismic names.
        return u.Contains("EQ") || u.StartsWith("EX") || u.StartsWith("EY")
            || u.Contains("SPEC") || u.StartsWith("RS") || u.StartsWith("SP") || u.Contains("SEIS");
    }

    static string FindColumn(Table t, params string[] candidates)
    {
        // Candidates that t.Has accepts are returned first, in the order they were passed, before
        // any loose matching.
        for (int i = 0; i < candidates.Length; i++)
        {
            if (t.Has(candidates[i])) return candidates[i];
        }
        // Loose contains-scan as a last resort.
        foreach (string cand in candidates)
        {
            // As a fallback, the first column header containing the candidate text is used, tried
            // in candidate order. A broad candidate such as "Story" can match any header that
            // contains that word. Null means no match, and every caller tests for it.
            string match = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Mutable so ReadStoryStiffness can raise Kx and Ky in place while merging duplicate story
    /// rows.
    /// </summary>
    private sealed class StoryStiff
    {
        public string Story;
        public double Kx;
        public double Ky;
    }

    private sealed class StoryMassRow
    {
        public string Story;
        public double Mass;
    }

    /// <summary>
    /// Mutable so ReadTorsionRatios can replace Ratio and CaseName when a later row for the same
    /// key is larger.
    /// </summary>
    private sealed class TorsionRow
    {
        public string Story;
        public string CaseName;
        public string Direction;
        public double Ratio;
    }

    /// <summary>
    /// XM and YM hold the plan position of the column's bottom end, the point tested for support
    /// against other column tops.
    /// </summary>
    private sealed class FloatingColInfo
    {
        public string Name;
        public double ZBotM;
        public double XM;
        public double YM;
    }
}
