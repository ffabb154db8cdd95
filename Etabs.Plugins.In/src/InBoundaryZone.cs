/*
 * Checks shear-wall boundary-element demand as an IControl. Run reads the concrete grade and
 * threshold factors from the context. It then switches the model to kN-m units, optionally runs
 * analysis, selects every combination for output, reads wall length and thickness per pier into a
 * lookup, and fetches the Pier Forces table, restoring the previous units afterwards. Each force
 * row is matched to geometry by story and pier, or by pier alone, and turned into an extreme-fiber
 * stress. Only the highest stress per story-pier is kept, and those records are classified into
 * three bands and reported as tables, messages and numeric keys. Any exception is logged and
 * returned as a failed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using Etabs.Plugins.In;
using ETABSv1;

/// <summary>
/// IS 13920:2016 Cl. 10.4 Shear Wall Boundary Element Check.
/// Evaluates maximum extreme-fiber compressive stress sigma_c = Pu/Ag + Mu*(Lw/2)/I for every pier-story
/// against 0.2*fck (Special RC Shear Walls, Cl. 10.4.1). Walls whose stress exceeds 0.2*fck must have
/// special confining boundary elements along that story, with vertical steel rho 0.8%-6% (Cl. 10.4.5).
/// </summary>
public class InBoundaryZone : IControl
{
    /// <summary>
    /// Wall length and thickness already converted to mm. One instance can be stored under both a
    /// story|pier key and a |pier key.
    /// </summary>
    private sealed class PierGeom
    {
        public double LwMm;
        public double TwMm;
    }

    /// <summary>
    /// The governing row for one story|pier key. The force and geometry fields are set when a new
    /// maximum stress is found; StressRatio, the band flags, MinBeLengthMm and StatusText are
    /// filled in after all rows are scanned.
    /// </summary>
    private sealed class PierStressRec
    {
        public string Story;
        public string Pier;
        public double LwMm;
        public double TwMm;
        public double PuKn;
        public double MuKnM;
        public string GovCombo;
        public double ExtremeStressMpa;
        public double StressRatio;
        public bool Triggered;
        public bool Transition;
        public double MinBeLengthMm;
        public string StatusText;
    }

    public ControlResult Run(ControlContext ctx)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;

        try
        {
            // The grade is floored at 20 MPa, so an input of 15 is evaluated as M20. This floor
            // also enlarges the denominator of every fc/fck ratio.
            double fckMpa = Math.Max(20.0, ctx.GetNumber("FckMpa", 30.0));
            double triggerFactor = ctx.GetNumber("TriggerFactor", InDuctile.BoundaryElementStartStressFactor);
            // Zero or negative factors revert to the InDuctile defaults; any positive value is
            // used as given.
            if (triggerFactor <= 0.0) triggerFactor = InDuctile.BoundaryElementStartStressFactor;
            double discontinueFactor = ctx.GetNumber("DiscontinueFactor", InDuctile.BoundaryElementStopStressFactor);
            if (discontinueFactor <= 0.0) discontinueFactor = InDuctile.BoundaryElementStopStressFactor;
            bool runAnalysisIfNeeded = ctx.GetBool("RunAnalysisIfNeeded", false);

            double triggerStressMpa = triggerFactor * fckMpa;
            double discontinueStressMpa = discontinueFactor * fckMpa;

            cSapModel sap = ctx.Etabs.SapModel;
            // The caller's units are captured before switching so the finally block can restore
            // them even if analysis or a table read throws.
            eUnits originalUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(eUnits.kN_m_C);

            Dictionary<string, PierGeom> pierGeom =
                new Dictionary<string, PierGeom>(StringComparer.OrdinalIgnoreCase);
            Table pierForces = null;
            string geomTable = "";
            try
            {
                // Analysis is run only when requested and the model is not locked; a locked model
                // is read as it stands.
                if (runAnalysisIfNeeded && !sap.GetModelIsLocked())
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }

                // Output selection is cleared and reset to all combinations before the force table
                // is read.
                SelectAllForOutput(sap);
                ReadPierGeometry(ctx, pierGeom, out geomTable);
                pierForces = SafeGetTable(ctx, "Pier Forces");
            }
            finally
            {
                sap.SetPresentUnits(originalUnits);
            }

            if (pierForces == null || pierForces.RowCount == 0)
                return ControlResult.Failed(
                    "ETABS 'Pier Forces' table not found or empty. Assign pier labels and run analysis first.");

            // Story, Pier and Case columns are optional and yield blank strings when absent. Only
            // P and M3 are required, as checked next.
            string colStory = FindColumn(pierForces, "Story");
            string colPier = FindColumn(pierForces, "Pier");
            string colCase = FindColumn(pierForces, "OutputCase", "Load Case/Combo", "Case");
            string colP = FindColumn(pierForces, "P");
            string colM3 = FindColumn(pierForces, "M3");

            if (colP == null || colM3 == null)
                return ControlResult.Failed(
                    "Required P and M3 columns not found in 'Pier Forces' table.");

            // worst-case (extreme fiber) stress per (Story, Pier) across all combos
            Dictionary<string, PierStressRec> worst =
                new Dictionary<string, PierStressRec>(StringComparer.OrdinalIgnoreCase);

            for (int r = 0; r < pierForces.RowCount; r++)
            {
                string story = colStory != null ? pierForces.Get(r, colStory).Trim() : "";
                string pier = colPier != null ? pierForces.Get(r, colPier).Trim() : "";
                // Rows without a pier label are skipped; a missing Story column gives every row
                // story "", so keys become "|pier".
                if (pier.Length == 0) continue;

                string key = story + "|" + pier;
                PierGeom g;
                // Tries the exact story|pier geometry first, then the pier-only entry, which
                // ReadPierGeometry takes from the first story it saw for that pier. Rows matching
                // neither are skipped silently.
                if (!pierGeom.TryGetValue(key, out g) && !pierGeom.TryGetValue("|" + pier, out g))
                    continue;
                if (g == null || g.LwMm <= 0.0 || g.TwMm <= 0.0) continue;

                double rawP = ParseDouble(pierForces.Get(r, colP), 0.0);
                // Only negative P counts as compression: P = -2500 gives Pu = 2500 kN, while P =
                // +300 gives Pu = 0, so tension rows contribute only bending stress.
                double puKn = rawP < 0.0 ? -rawP : 0.0;
                // Moment sign is dropped, so both bending directions produce the same
                // extreme-fiber stress.
                double muKnM = Math.Abs(ParseDouble(pierForces.Get(r, colM3), 0.0));
                string comboName = colCase != null ? pierForces.Get(r, colCase).Trim() : "";

                // Cl. 10.4 wall geometry: Ag = tw*Lw, Z = tw*Lw^2/6
                double agMm2 = g.TwMm * g.LwMm;
                // Z = tw·Lw²/6 equals I/(Lw/2) for a rectangular wall, giving the same Mu·(Lw/2)/I
                // term shown in the summary. For Lw 3000 and tw 200: Ag = 600,000 mm² and Z =
                // 3.0e8 mm³.
                double zMm3 = g.TwMm * g.LwMm * g.LwMm / 6.0;

                // sigma_c = P/Ag + M/Z  (kN -> N, kNm -> Nmm; MPa = N/mm^2)
                double sigmaC =
                    puKn * 1000.0 / agMm2 +
                    muKnM * 1e6 / zMm3;

                // Continuing the example with Pu 2500 kN and Mu 3000 kNm: 2.5e6/6e5 ≈ 4.17 plus
                // 3e9/3e8 = 10 gives sigma_c ≈ 14.17 MPa, a ratio of 0.472 at fck 30.
                PierStressRec cur;
                // A strict greater-than keeps the first combination seen on ties. A higher stress
                // replaces the whole record, so Pu, Mu and combo always come from the same row.
                if (!worst.TryGetValue(key, out cur) || sigmaC > cur.ExtremeStressMpa)
                {
                    worst[key] = new PierStressRec
                    {
                        Story = story,
                        Pier = pier,
                        LwMm = g.LwMm,
                        TwMm = g.TwMm,
                        PuKn = puKn,
                        MuKnM = muKnM,
                        GovCombo = comboName,
                        ExtremeStressMpa = sigmaC
                    };
                }
            }

            List<PierStressRec> recs = worst.Values.ToList();
            // Empty when no force row found matching geometry with positive Lw and tw.
            if (recs.Count == 0)
                return ControlResult.Failed(
                    "Could not match Pier Forces with Pier geometry (Lw, tw). Run ETABS shear wall design to populate Pier Design Summary.");

            int triggeredCount = 0;
            int transitionCount = 0;
            int notReqCount = 0;
            double maxStress = 0.0;
            double maxRatio = 0.0;
            foreach (PierStressRec r in recs)
            {
                r.StressRatio = r.ExtremeStressMpa / fckMpa;
                if (r.ExtremeStressMpa > maxStress) maxStress = r.ExtremeStressMpa;
                if (r.StressRatio > maxRatio) maxRatio = r.StressRatio;

                // Cl. 10.4.5 minimum confined boundary element length along height
                r.MinBeLengthMm = Math.Max(0.15 * r.LwMm, Math.Max(1.5 * r.TwMm, 450.0));

                // The 1e-6 tolerance makes a ratio exactly at the trigger factor fall into the
                // transition band. A ratio exactly at the discontinue factor also counts as
                // transition rather than not required.
                if (r.StressRatio > triggerFactor + 1e-6)
                {
                    r.Triggered = true;
                    triggeredCount++;
                    r.StatusText = string.Format(inv,
                        "BOUNDARY ELEMENT REQ (fc > {0:0.00} fck)", triggerFactor);
                }
                else if (r.StressRatio >= discontinueFactor - 1e-6)
                {
                    r.Transition = true;
                    transitionCount++;
                    r.StatusText = string.Format(inv,
                        "CONTINUE IF REQ BELOW ({0:0.00}-{1:0.00} fck)", discontinueFactor, triggerFactor);
                }
                else
                {
                    notReqCount++;
                    r.StatusText = string.Format(inv,
                        "NOT REQUIRED (fc < {0:0.00} fck)", discontinueFactor);
                }
            }

            ControlResult result = ControlResult.Ok(string.Format(inv,
                "IS 13920:2016 Cl. 10.4 Boundary Element Check (M{0:0}): {1} pier-stories evaluated — " +
                "{2} require boundary elements (> {3:0.00} fck), {4} in transition ({5:0.00}-{3:0.00} fck), " +
                "{6} not required (< {5:0.00} fck). Max fc = {7:0.00} MPa ({8:0.00} fck).",
                fckMpa, recs.Count, triggeredCount, triggerFactor,
                transitionCount, discontinueFactor, notReqCount, maxStress, maxRatio));
            // Only triggered records raise the warning; transition-only results still report pass.
            result.Set("Status", triggeredCount > 0 ? "warning" : "pass");

            ResultTable summary = new ResultTable(
                "Summary — IS 13920:2016 Cl. 10.4 Shear Wall Boundary Elements",
                new string[] { "Criterion", "IS 13920:2016 Cl. 10.4 Threshold", "Result" });
            summary.AddRow("Geometry Source",
                "Pier Design Summary",
                string.IsNullOrEmpty(geomTable) ? "-" : geomTable);
            summary.AddRow("Concrete Grade fck",
                "-",
                string.Format(inv, "M{0:0} ({0:0} MPa)", fckMpa));
            summary.AddRow("Trigger Boundary Element",
                string.Format(inv, "fc > {0:0.00} * fck = {1:0.00} MPa (Cl. 10.4.1)",
                    triggerFactor, triggerStressMpa),
                string.Format(inv, "{0} pier-stories triggered", triggeredCount));
            summary.AddRow("Transition / Continue Band",
                string.Format(inv, "{0:0.00} - {1:0.00} * fck ({2:0.00} - {3:0.00} MPa)",
                    discontinueFactor, triggerFactor, discontinueStressMpa, triggerStressMpa),
                string.Format(inv, "{0} pier-stories", transitionCount));
            summary.AddRow("Discontinue Boundary Element",
                string.Format(inv, "fc < {0:0.00} * fck = {1:0.00} MPa (Cl. 10.4.1)",
                    discontinueFactor, discontinueStressMpa),
                string.Format(inv, "{0} pier-stories", notReqCount));
            summary.AddRow("Peak Extreme Fiber Stress",
                "fc = Pu/Ag + Mu*(lw/2)/I",
                string.Format(inv, "{0:0.00} MPa ({1:0.00} fck)", maxStress, maxRatio));
            result.AddTable(summary);

            // per-pier-story table (worst combo per story)
            List<PierStressRec> sorted = recs
                .OrderByDescending(delegate(PierStressRec r) { return r.StressRatio; })
                .Take(50)
                .ToList();

            // The detail table shows at most the 50 highest ratios, while the counts, maxima and
            // summary cover every record.
            ResultTable wallTable = new ResultTable(
                "Pier-Story Extreme Fiber Compressive Stress (IS 13920:2016 Cl. 10.4)",
                new string[] {
                    "Story", "Pier", "Lw x tw (mm)", "Pu (kN)", "Mu (kNm)",
                    "fc (MPa)", "fc / fck", "Min L_be (mm)", "Status"
                });

            foreach (PierStressRec r in sorted)
            {
                wallTable.AddRow(
                    r.Story,
                    r.Pier,
                    string.Format(inv, "{0:0}x{1:0}", r.LwMm, r.TwMm),
                    r.PuKn.ToString("0.0", inv),
                    r.MuKnM.ToString("0.0", inv),
                    r.ExtremeStressMpa.ToString("0.00", inv),
                    r.StressRatio.ToString("0.000", inv),
                    r.Triggered ? r.MinBeLengthMm.ToString("0", inv) : "-",
                    r.StatusText);
            }
            result.AddTable(wallTable);

            result.AddMessage(
                "IS 13920:2016 Cl. 10.4.2-10.4.5: Where boundary elements are required, provide vertical " +
                "steel 0.8% <= rho <= 6% and special confining hoops per Cl. 7.4.8 along the entire height " +
                "until extreme fiber stress drops below 0.15*fck.");
            result.AddMessage(
                "DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / " +
                "IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement " +
                "layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, " +
                "and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant " +
                "(IIT/NIT where mandated) prior to construction.");

            // These keys expose the counts and the peak ratio, rounded to 4 decimals, for use
            // outside the text tables.
            result.Set("inBzTotal", recs.Count);
            result.Set("inBzTriggered", triggeredCount);
            result.Set("inBzTransition", transitionCount);
            result.Set("inBzMaxStressRatio", Math.Round(maxRatio, 4));
            return result;
        }
        catch (Exception ex)
        {
            // Exceptions from table parsing or result building are turned into a failed
            // ControlResult instead of propagating.
            ctx.Log("Error in in.boundaryzone: " + ex.Message);
            return ControlResult.Failed("Boundary element check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Fills map from the first source that yields geometry. It first tries design-summary tables
    /// whose names contain the phrase, with names mentioning IS 456 ordered first (the stable sort
    /// keeps the others in listed order), and returns after the first table that adds entries. If
    /// none adds any, or listing throws, it reads Pier Section Properties instead. usedTable
    /// reports the source name.
    /// </summary>
    private static void ReadPierGeometry(
        ControlContext ctx,
        Dictionary<string, PierGeom> map,
        out string usedTable)
    {
        usedTable = "";

        // Preferred: ETABS shear wall pier design summaries (IS 456 design table name varies by version)
        try
        {
            IList<string> names = ctx.Etabs.GetTableNames();
            if (names != null)
            {
                foreach (string cand in names
                    .Where(delegate(string n)
                    {
                        return n != null
                            && n.IndexOf("Shear Wall Pier Design Summary", StringComparison.OrdinalIgnoreCase) >= 0;
                    })
                    .OrderByDescending(delegate(string n)
                    {
                        // Sort key 2 versus 0 only moves IS 456 tables ahead; the relative order
                        // within each group is preserved.
                        return n.IndexOf("IS 456", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 0;
                    }))
                {
                    Table t = SafeGetTable(ctx, cand);
                    if (t == null || t.RowCount == 0) continue;
                    usedTable = cand;

                    string cStory = FindColumn(t, "Story");
                    string cPier = FindColumn(t, "Pier");
                    string cLen = FindColumn(t, "Length", "Lw", "BottomLength", "TopLength");
                    string cThk = FindColumn(t, "Thickness", "Thick", "BottomThick", "TopThick");

                    for (int r = 0; r < t.RowCount; r++)
                    {
                        string story = cStory != null ? t.Get(r, cStory).Trim() : "";
                        string pier = cPier != null ? t.Get(r, cPier).Trim() : "";
                        if (pier.Length == 0) continue;
                        double lw = cLen != null ? ParseDouble(t.Get(r, cLen), 0.0) : 0.0;
                        double tw = cThk != null ? ParseDouble(t.Get(r, cThk), 0.0) : 0.0;
                        // Unit guess: a length above 50 is taken as mm, otherwise as metres. So
                        // 3.0 becomes 3000 mm and 3000 stays 3000, while a thickness of 0.2
                        // becomes 200 mm and 200 stays 200.
                        double lwMm = lw > 50.0 ? lw : lw * 1000.0;
                        double twMm = tw > 5.0 ? tw : tw * 1000.0;
                        if (!(lwMm > 0.0 && twMm > 0.0)) continue;
                        PierGeom g = new PierGeom { LwMm = lwMm, TwMm = twMm };
                        map[story + "|" + pier] = g;
                        // The pier-only fallback key keeps the first story's geometry for that
                        // pier and is never overwritten by later rows.
                        if (!map.ContainsKey("|" + pier)) map["|" + pier] = g;
                    }
                    // map is empty on entry, so this returns as soon as one candidate table
                    // produced a usable row.
                    if (map.Count > 0) return;
                }
            }
        }
        catch { /* fall through */ }

        // Fallback: ETABS Pier Section Properties
        Table secTable = SafeGetTable(ctx, "Pier Section Properties");
        // Reached when no design-summary table gave geometry. Bottom width and thickness columns
        // are preferred over top, and the same metre-or-millimetre guess applies.
        if (secTable != null && secTable.RowCount > 0)
        {
            usedTable = "Pier Section Properties";
            string cStory = FindColumn(secTable, "Story");
            string cPier = FindColumn(secTable, "Pier");
            string cW = FindColumn(secTable, "WidthBottom", "WidthTop", "Width");
            string cT = FindColumn(secTable, "ThickBottom", "ThickTop", "Thick");

            for (int r = 0; r < secTable.RowCount; r++)
            {
                string story = cStory != null ? secTable.Get(r, cStory).Trim() : "";
                string pier = cPier != null ? secTable.Get(r, cPier).Trim() : "";
                if (pier.Length == 0) continue;
                double w = cW != null ? ParseDouble(secTable.Get(r, cW), 0.0) : 0.0;
                double t = cT != null ? ParseDouble(secTable.Get(r, cT), 0.0) : 0.0;
                double lw = w > 50.0 ? w : w * 1000.0;
                double tw = t > 5.0 ? t : t * 1000.0;
                if (lw > 0.0 && tw > 0.0)
                {
                    PierGeom g = new PierGeom { LwMm = lw, TwMm = tw };
                    map[story + "|" + pier] = g;
                    if (!map.ContainsKey("|" + pier)) map["|" + pier] = g;
                }
            }
        }
    }

    /// <summary>
    /// Any exception becomes null, so callers treat a failing table exactly like a missing one.
    /// </summary>
    private static Table SafeGetTable(ControlContext ctx, string name)
    {
        try { return ctx.Etabs.GetTable(name); }
        catch { return null; }
    }

    /// <summary>
    /// Only a zero return code from GetNameList is treated as success. Errors are swallowed,
    /// leaving whatever output selection the model already had.
    /// </summary>
    private static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            int n = 0;
            string[] names = null;
            if (sap.RespCombo.GetNameList(ref n, ref names) == 0 && names != null)
            {
                for (int i = 0; i < names.Length; i++)
                    sap.Results.Setup.SetComboSelectedForOutput(names[i], true);
            }
        }
        catch { }
    }

    /// <summary>
    /// NumberStyles.Any with invariant culture accepts thousands separators and signs, so "1,234.5"
    /// gives 1234.5. Blank or unparsable text returns the fallback, which makes geometry rows drop
    /// out and force values count as zero.
    /// </summary>
    private static double ParseDouble(string text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        double value;
        if (double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            return value;
        return fallback;
    }

    /// <summary>
    /// Exact names are checked in candidate order before any substring search. The exact pass
    /// matters: a substring search for "P" would already match "Pier". The result is the table's
    /// actual column name, or null when nothing matches.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (string c in candidates)
        {
            if (t.Has(c)) return c;
        }
        foreach (string cand in candidates)
        {
            string hit = t.Columns.FirstOrDefault(delegate(string c)
            {
                return c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0;
            });
            if (hit != null) return hit;
        }
        return null;
    }
}
