/*
 * Compares static seismic base shear with response-spectrum base shear in X and Y, read from the
 * ETABS "Base Reactions" table, and reports the factor needed to lift the dynamic value to the
 * static one. Run switches the model to kN-m units, optionally runs the analysis, selects every
 * load case for output, classifies cases by engine type and reads the reactions, then restores the
 * previous units in a finally block. It then picks one static and one dynamic case per direction
 * through ResolveCase, using user-supplied names or engine sets and name patterns. Finally it
 * derives the factors and writes a table, messages and numeric outputs; any exception becomes a
 * failed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Performs IS 1893:2016 Clause 7.7.3 scaling checks.
/// Compares static seismic base shear (V_bar) against response spectrum dynamic base shear (V_b).
/// </summary>
public class InSeismicScale : IControl
{
    /// <summary>
    /// Returns Ok with a status of warning or pass, or Failed when no reactions were read or an
    /// exception was thrown.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        try
        {
            var sap = ctx.Etabs.SapModel;
            // Saved so the finally block can restore the user's units even if the analysis or the
            // table read throws.
            var oldUnits = sap.GetPresentUnits();
            // Read base reactions in kN, m
            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);

            List<ReactionRow> rows;
            var staticSeismicCases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rsaCases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The analysis runs only when the option is on (default true) and the model is not
                // already locked; a locked model is not re-analysed.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }

                // Select all load cases for output before reading reactions.
                SelectAllForOutput(sap);
                // Must run before ResolveCase. If it fails, both sets stay empty and case
                // selection relies on name patterns alone.
                ClassifyLoadCases(sap, staticSeismicCases, rsaCases);
                rows = ReadBaseReactions(ctx);
            }
            finally
            {
                sap.SetPresentUnits(oldUnits);
            }

            // Empty covers every way of reading nothing: a missing table, missing FX, FY or case
            // columns, or a read that threw.
            if (rows.Count == 0)
            {
                return ControlResult.Failed("'Base Reactions' table is empty. Verify that the model has been analyzed in ETABS.");
            }

            // Resolve V_bar (Static Base Shear) and V_b (RSA Dynamic Base Shear) in X and Y
            string staticCaseX = (ctx.GetText("StaticCaseX", "") ?? "").Trim();
            string staticCaseY = (ctx.GetText("StaticCaseY", "") ?? "").Trim();
            string dynamicCaseX = (ctx.GetText("DynamicCaseX", "") ?? "").Trim();
            string dynamicCaseY = (ctx.GetText("DynamicCaseY", "") ?? "").Trim();

            // Blank names trigger auto-detection. X lookups use the Fx column and Y lookups use
            // Fy, so each direction is judged only along its own axis.
            ReactionRow sX = ResolveCase(rows, staticCaseX, true, true, staticSeismicCases, rsaCases);
            ReactionRow sY = ResolveCase(rows, staticCaseY, false, true, staticSeismicCases, rsaCases);
            ReactionRow dX = ResolveCase(rows, dynamicCaseX, true, false, staticSeismicCases, rsaCases);
            ReactionRow dY = ResolveCase(rows, dynamicCaseY, false, false, staticSeismicCases, rsaCases);

            // A missing static case falls back to a user-entered value (default 0). The dynamic
            // side has no such fallback, so an unresolved RSA case leaves its shear at 0.
            double vbarX = sX != null ? sX.Fx : ctx.InputNumber("inVbStaticX", 0.0);
            double vbarY = sY != null ? sY.Fy : ctx.InputNumber("inVbStaticY", 0.0);
            double vbDynX = dX != null ? dX.Fx : 0.0;
            double vbDynY = dY != null ? dY.Fy : 0.0;

            // Labels a positive fallback value as the clause-based Vbar, or shows N/A when neither
            // source gave a positive value.
            string sCaseXName = sX != null ? sX.CaseName : (vbarX > 0 ? "Vbar (Cl. 7.6.1)" : "N/A");
            string sCaseYName = sY != null ? sY.CaseName : (vbarY > 0 ? "Vbar (Cl. 7.6.1)" : "N/A");
            string dCaseXName = dX != null ? dX.CaseName : "N/A";
            string dCaseYName = dY != null ? dY.CaseName : "N/A";

            // IS 1893 Cl. 7.7.3 SCALING CHECK LOGIC:
            // The code does NOT permit down-scaling of dynamic analysis results (base shear/modals).
            // Rule: Only scale UP V_b (dynamic) to match V_bar (static vertical distribution) if V_b < V_bar.
            // If V_b >= V_bar, no scaling is allowed (scale factor is exactly 1.0).
            double scaleFactorX = (vbarX > 0 && vbDynX > 0)
                ? (vbDynX < vbarX ? vbarX / vbDynX : 1.0)
                : 0.0;

            // Follows the same rule as X: the factor is Vbar/Vb only when Vb is smaller, otherwise
            // 1.0, and 0.0 marks a missing value. For example, Vbar 1200 with Vb 1000 gives 1.2,
            // while Vb 1300 gives 1.0.
            double scaleFactorY = (vbarY > 0 && vbDynY > 0)
                ? (vbDynY < vbarY ? vbarY / vbDynY : 1.0)
                : 0.0;

            // With a factor of 0 the raw dynamic value passes through unchanged. Otherwise,
            // scaling by Vbar/Vb makes the scaled value equal Vbar, e.g. 1000 × 1.2 = 1200.
            double scaledVbDynX = scaleFactorX > 0 ? (vbDynX * scaleFactorX) : vbDynX;
            double scaledVbDynY = scaleFactorY > 0 ? (vbDynY * scaleFactorY) : vbDynY;

            // Any non-positive value in either direction marks the whole check incomplete, even
            // when the other direction has full data.
            bool missingData = vbarX <= 0 || vbarY <= 0 || vbDynX <= 0 || vbDynY <= 0;
            // The small tolerance stops a factor that differs from 1.0 only by rounding from being
            // reported as a scale-up.
            bool needsScaleUp = scaleFactorX > 1.0001 || scaleFactorY > 1.0001;

            string msg;
            if (missingData)
            {
                msg = "IS 1893 Cl. 7.7.3 base shear scaling incomplete: one or more static (Vbar) or dynamic RSA (Vb) cases were not found in 'Base Reactions'.";
            }
            else if (needsScaleUp)
            {
                // Both factors are shown even when only one direction exceeds 1; the other reads
                // 1.0000.
                msg = string.Format(inv, "IS 1893:2016 Cl. 7.7.3 — 100% Scale-up required (Vbar / Vb): X = {0:0.0000}, Y = {1:0.0000}.", scaleFactorX, scaleFactorY);
            }
            else
            {
                // IS 1893 Cl. 7.7.3: dynamic Vb already >= static Vbar — no reduction permitted
                msg = string.Format(inv, "IS 1893:2016 Cl. 7.7.3 PASS — Vb >= Vbar in both directions (X: {0:0.0}%, Y: {1:0.0}%). Scale factor = 1.0000 (no reduction).", (vbDynX / vbarX) * 100.0, (vbDynY / vbarY) * 100.0);
            }

            var result = ControlResult.Ok(msg);

            var tbl = new ResultTable("Dynamic Base Shear Scaling (100% Vbar / Vb) — IS 1893:2016 Cl. 7.7.3",
                "Direction", "Static / Dynamic Case", "Static Vbar (kN)", "Dynamic Vb (kN)", "Vb / Vbar",
                "Required Scale Factor (Vbar/Vb)", "Scaled Vb (kN)", "Status");

            // Each cell shows N/A when its inputs are missing. ScaleStatus repeats the same
            // positive-value test for the status column.
            tbl.AddRow("X", sCaseXName + " / " + dCaseXName,
                vbarX > 0 ? vbarX.ToString("0.0", inv) : "N/A",
                vbDynX > 0 ? vbDynX.ToString("0.0", inv) : "N/A",
                (vbarX > 0 && vbDynX > 0) ? (vbDynX / vbarX).ToString("0.000", inv) : "N/A",
                scaleFactorX > 0 ? scaleFactorX.ToString("0.0000", inv) : "N/A",
                scaleFactorX > 0 ? scaledVbDynX.ToString("0.0", inv) : "N/A",
                ScaleStatus(vbarX, vbDynX));

            tbl.AddRow("Y", sCaseYName + " / " + dCaseYName,
                vbarY > 0 ? vbarY.ToString("0.0", inv) : "N/A",
                vbDynY > 0 ? vbDynY.ToString("0.0", inv) : "N/A",
                (vbarY > 0 && vbDynY > 0) ? (vbDynY / vbarY).ToString("0.000", inv) : "N/A",
                scaleFactorY > 0 ? scaleFactorY.ToString("0.0000", inv) : "N/A",
                scaleFactorY > 0 ? scaledVbDynY.ToString("0.0", inv) : "N/A",
                ScaleStatus(vbarY, vbDynY));

            result.AddTable(tbl);

            // Missing data takes precedence over a needed scale-up, so a direction that needs
            // scaling is reported only as incomplete whenever any of the four values is missing.
            if (missingData)
            {
                result.AddMessage("WARNING: Specify StaticCaseX/Y and DynamicCaseX/Y in the form if auto-detection did not match your ETABS load case names.");
                result.Set("Status", "warning");
            }
            else if (needsScaleUp)
            {
                result.AddMessage("ACTION REQUIRED (IS 1893:2016 Cl. 7.7.3): Multiply all response spectrum forces, moments, and drifts by Vbar/Vb in ETABS (Define > Load Cases > Response Spectrum Scale Factor).");
                result.Set("Status", "warning");
            }
            else
            {
                result.AddMessage("NOTE (IS 1893:2016 Cl. 7.7.3): Dynamic base shear Vb already equals or exceeds static Vbar. Do not scale down.");
                result.Set("Status", "pass");
            }

            result.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");
            // Outputs are rounded copies. A factor of 0 here means the direction could not be
            // evaluated, not that no scaling is needed.
            result.Set("inScaleFactorX", Math.Round(scaleFactorX, 4));
            result.Set("inScaleFactorY", Math.Round(scaleFactorY, 4));
            result.Set("inVbarX", Math.Round(vbarX, 2));
            result.Set("inVbarY", Math.Round(vbarY, 2));
            result.Set("inVbDynX", Math.Round(vbDynX, 2));
            result.Set("inVbDynY", Math.Round(vbDynY, 2));
            return result;
        }
        catch (Exception ex)
        {
            // Failures from the unit change, the analysis, the reads or result building all end
            // here. When the failure happened inside the inner try, its finally has already
            // restored the units.
            ctx.Log("Error in in.seismicscale: " + ex.Message);
            return ControlResult.Failed("Seismic scaling check failed: " + ex.Message);
        }
    }

    // Vb < Vbar ⇒ scale UP to 100% Vbar. Vb >= Vbar ⇒ PASS, no reduction (IS 1893 Cl. 7.7.3).
    private static string ScaleStatus(double vbar, double vb)
    {
        // Mirrors the factor rule: non-positive input is reported as missing, and equal shears
        // count as a pass.
        if (vbar <= 0 || vb <= 0) { return "Missing Case"; }
        if (vb < vbar) { return "Scale UP Required (100% Vbar/Vb)"; }
        return "PASS (No Reduction)";
    }

    /// <summary>Selects all load cases for display before reading Base Reactions.</summary>
    private static void SelectAllForOutput(ETABSv1.cSapModel sap)
    {
        try
        {
            int n = 0;
            string[] names = null;
            // No case type given: all defined load cases are listed.
            int ret = sap.LoadCases.GetNameList(ref n, ref names, default(ETABSv1.eLoadCaseType));
            // A non-zero return or an empty list leaves the display selection unchanged.
            // Exceptions are swallowed, so the reactions read still goes ahead.
            if (ret == 0 && names != null && names.Length > 0)
            {
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
            }
        }
        catch { /* selection is best-effort */ }
    }

    /// <summary>
    /// Classifies every load case as either a Static Seismic case or a Response Spectrum case directly from
    /// the ETABS engine via <c>LoadCases.GetTypeOAPI_1</c>: response spectrum cases by their case type, and
    /// linear-static cases by their design load pattern type (Quake), which is more reliable than the case name.
    /// </summary>
    private static void ClassifyLoadCases(ETABSv1.cSapModel sap, HashSet<string> staticSeismic, HashSet<string> rsa)
    {
        try
        {
            int n = 0;
            string[] names = null;
            // If the name list cannot be read, both sets stay empty and ResolveCase falls back to
            // name patterns.
            if (sap.LoadCases.GetNameList(ref n, ref names, default(ETABSv1.eLoadCaseType)) != 0 || names == null)
                return;

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                var lcType = ETABSv1.eLoadCaseType.LinearStatic;
                int subType = 0;
                var patType = ETABSv1.eLoadPatternType.Other;
                int designTypeOption = 0, auto = 0;

                // Cases whose type query fails are skipped and left to the name heuristics.
                if (sap.LoadCases.GetTypeOAPI_1(name, ref lcType, ref subType, ref patType, ref designTypeOption, ref auto) != 0)
                    continue;

                // Response-spectrum cases join the RSA set by type alone. Other static cases, such
                // as dead or live, and all remaining case types join neither set.
                if (lcType == ETABSv1.eLoadCaseType.ResponseSpectrum)
                {
                    rsa.Add(name);
                }
                else if (lcType == ETABSv1.eLoadCaseType.LinearStatic
                         && patType == ETABSv1.eLoadPatternType.Quake)
                {
                    staticSeismic.Add(name);
                }
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Reads the 'Base Reactions' table: one entry per output case with absolute FX/FY.
    /// If a case name repeats, the larger absolute values are kept. On a read error the
    /// rows collected so far are returned.
    /// </summary>
    private static List<ReactionRow> ReadBaseReactions(ControlContext ctx)
    {
        var byCase = new Dictionary<string, ReactionRow>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        try
        {
            Table t = ctx.Etabs.GetTable("Base Reactions");
            // A missing or empty table gives an empty list, which Run reports as a failure.
            if (t == null || t.RowCount == 0) return new List<ReactionRow>();

            // Several header spellings are tried for the case column. If any of the three columns
            // cannot be found, the result is empty.
            string caseCol = FindColumn(t, "Output Case", "OutputCase", "Load Case/Combo", "Case");
            string fxCol = FindColumn(t, "FX");
            string fyCol = FindColumn(t, "FY");
            if (caseCol == null || fxCol == null || fyCol == null) return new List<ReactionRow>();

            for (int r = 0; r < t.RowCount; r++)
            {
                // Rows with a blank case name are skipped.
                string name = t.Get(r, caseCol).Trim();
                if (name.Length == 0) continue;

                // Absolute values are stored, so reactions reported with a negative sign still
                // compare as positive shears.
                double fx = Math.Abs(t.GetNumber(r, fxCol, 0.0));
                double fy = Math.Abs(t.GetNumber(r, fyCol, 0.0));

                ReactionRow row;
                if (!byCase.TryGetValue(name, out row))
                {
                    row = new ReactionRow { CaseName = name, Fx = fx, Fy = fy };
                    byCase[name] = row;
                    order.Add(name);
                }
                else
                {
                    // Defensive max() in case the table ever repeats a case name.
                    if (fx > row.Fx) row.Fx = fx;
                    if (fy > row.Fy) row.Fy = fy;
                }
            }
        }
        catch { }

        // Rows come back in first-appearance order, which is also the order in which ResolveCase's
        // FirstOrDefault searches them.
        return order.Select(k => byCase[k]).ToList();
    }

    /// <summary>
    /// A mutable holder, so a repeated case name can raise Fx and Fy in place.
    /// </summary>
    private sealed class ReactionRow { public string CaseName; public double Fx, Fy; }

    private static ReactionRow ResolveCase(List<ReactionRow> rows, string explicitName,
        bool isX, bool wantStatic, HashSet<string> staticSeismic, HashSet<string> rsa)
    {
        // An explicit name wins: first an exact case-insensitive match, then the first row whose
        // name contains the text, so "EQX" matches a row "EQX1" when no exact row exists. An
        // unmatched name falls through to auto-detection.
        if (!string.IsNullOrWhiteSpace(explicitName))
        {
            var exact = rows.FirstOrDefault(r => r.CaseName.Equals(explicitName, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var partial = rows.FirstOrDefault(r => r.CaseName.IndexOf(explicitName, StringComparison.OrdinalIgnoreCase) >= 0);
            if (partial != null) return partial;
        }

        // Classify by the engine-derived sets first; fall back to name heuristics.
        var candidates = rows.Where(r =>
        {
            string up = r.CaseName.ToUpperInvariant();
            // A case counts as RSA if the engine says so, or if its name contains SPEC or starts
            // with RS or SP. A case already treated as RSA cannot also qualify as static through
            // name patterns.
            bool isRsaCase = rsa.Contains(r.CaseName) || up.Contains("SPEC") || up.StartsWith("RS") || up.StartsWith("SP");
            bool isStaticSeismic = staticSeismic.Contains(r.CaseName)
                || (!isRsaCase && (up.Contains("EQ") || up.StartsWith("EX") || up.StartsWith("EY")));

            if (wantStatic && !isStaticSeismic) return false;
            if (!wantStatic && !isRsaCase) return false;

            double dominant = isX ? r.Fx : r.Fy;
            double transverse = isX ? r.Fy : r.Fx;
            // Cases with zero force in the requested direction are dropped.
            if (dominant <= 0.0) return false;

            // Prefer case names that explicitly identify the direction (EX/EY/RSX/RSY/SpecX/SpecY).
            bool nameMatchesDirection = isX
                ? (up.EndsWith("X") || up.Contains("EQX") || up.Contains("EX") || up.Contains("RSX") || up.Contains("SPECX") || up.Contains("_X"))
                : (up.EndsWith("Y") || up.Contains("EQY") || up.Contains("EY") || up.Contains("RSY") || up.Contains("SPECY") || up.Contains("_Y"));

            // Direction-dominance guard: rejects an unlabelled case whose dominant direction
            // contradicts what the caller asked for.
            bool directionDominant = dominant >= transverse;

            // A candidate passes if its name points to the direction, or if its force along that
            // axis is at least the transverse force. For example, "EQX" with Fx 1500 and Fy 20
            // passes for X but fails for Y, because it neither names Y nor has Fy ≥ Fx.
            return nameMatchesDirection || directionDominant;
        }).ToList();

        if (candidates.Count == 0) return null;
        // Among the survivors, the largest force in the requested direction is chosen. Null means
        // none survived, which Run treats as a missing value.
        return candidates.OrderByDescending(r => isX ? r.Fx : r.Fy).First();
    }

    private static string FindColumn(Table t, params string[] candidates)
    {
        // Exact header matches across all candidates take precedence over substring matches, so
        // "Output Case" is picked even when another header also contains "Case".
        foreach (var c in candidates)
        {
            if (t.Has(c)) return c;
        }
        foreach (var cand in candidates)
        {
            // Fallback: returns the first column, in table order, whose header contains a
            // candidate case-insensitively, or null if none does.
            string found = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (found != null) return found;
        }
        return null;
    }
}
