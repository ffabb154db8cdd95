/*
 * Checks reinforced concrete columns from ETABS concrete design output against PMM, axial stress,
 * reinforcement ratio and dimension limits, and returns a compliance summary. Run reads the design
 * summary table, column section geometry with each section's concrete strength, and column axial
 * forces. It does this with model units switched to N-mm and restored afterwards. Design rows are
 * merged per story and column into ColumnCheck records, which are then joined to SectionGeom by
 * section name and to the largest compressive force. Each record is flagged, and the flags feed
 * the counts, the two result tables and the stored values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// CHECK CONTROL: Enforces IS 456:2000 and IS 13920:2016 Cl. 7 compliance.
/// Reads ETABS PMM demand ratios per column from PMM interaction ratios of RC elements,
/// verifies Pu/(Ag*fck) within limits, rho_min <= rho <= 4% (Cl. 26.5.3.1 / Cl. 7.1.3),
/// and enforces minimum dimension (Cl. 7.1.1) & aspect ratio (Cl. 7.1.2)
/// for SMRF, and aggregates per-column status into a compliance table.
/// </summary>
public class InPmmRatio : IControl
{
    // Private geometry & material record
    private sealed class SectionGeom
    {
        public string  Name;
        public string  Material;
        public bool    IsCircle;
        /// <summary>
        /// For circular sections both B and H hold the diameter; for rectangles B is the width and
        /// H the depth returned by ETABS.
        /// </summary>
        public double  B;
        public double  H;
        /// <summary>
        /// Gross area in mm², valid because sections are read while the model is in N-mm units.
        /// </summary>
        public double  AreaMm2;
        public double  MinDimMm;
        /// <summary>
        /// Shorter side divided by longer side, so it always lies in (0, 1]; circles use 1.0.
        /// </summary>
        public double  AspectRatio;
        /// <summary>
        /// Strength of the section's concrete material, or the run's default when that material has
        /// no concrete record.
        /// </summary>
        public double  FckMpa;
    }

    // Private PMM, axial, reinforcement and dimension check record
    private sealed class ColumnCheck
    {
        /// <summary>
        /// "Story|UniqueName", or "Story|Label" when the design row has no unique name; compared
        /// case-insensitively.
        /// </summary>
        public string      Key;
        public string      Story;
        public string      Label;
        public string      UniqueName;
        public string      Section;
        public string      Combo;
        /// <summary>
        /// Largest ratio over all rows merged into this record; -1 when no row held a parseable
        /// value, shown later as "N/A".
        /// </summary>
        public double      PmmRatio;
        public double      AsMm2;
        public double      AsMinMm2;
        /// <summary>
        /// Only meaningful when HasRho is true; it is AsMm2 divided by gross area, so 0.012 means
        /// 1.2%.
        /// </summary>
        public double      Rho;
        public bool        HasRho;
        /// <summary>
        /// Largest compressive axial force in newtons, stored as a positive magnitude; stays 0 when
        /// no force row matched.
        /// </summary>
        public double      MaxPuN;
        public double      AxialStressRatio;
        public bool        HasAxialRatio;
        public SectionGeom Geom;
        /// <summary>
        /// Set by a ratio above the limit or by any ETABS design error, so an error alone fails the
        /// column.
        /// </summary>
        public bool        PmmFail;
        public bool        AxialFail;
        public bool        RhoLowFail;
        public bool        RhoHighFail;
        public bool        DimFail;
        public bool        EtabsError;
        public string      EtabsStatus;
        public string      IssueText;
    }

    /// <summary>
    /// Steps run in a fixed order: read settings, switch units, read tables and sections, restore
    /// units, build the force lookup, merge design rows, evaluate each column, then build the
    /// report. Any exception is turned into a failed result.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var inv = CultureInfo.InvariantCulture;
        try
        {
            // ----------------------------------------------------------------------
            // SFRS type parser (IS 13920 SMRF vs IS 456 OMRF)
            // ----------------------------------------------------------------------
            var designCodeText = ctx.GetText("SfrsType", "SMRF (IS 13920:2016 Cl. 7 — Ductile)");
            // A null or blank setting becomes "", which has no "OMRF", so every value except one
            // naming OMRF selects the stricter SMRF limits.
            var isSmrf = (designCodeText ?? "").IndexOf("OMRF", StringComparison.OrdinalIgnoreCase) < 0; // SMRF unless OMRF

            // Floored at 20 MPa, so a configured 15 gives 20.
            var fckDefault = Math.Max(20.0, ctx.GetNumber("DefaultFckMpa", 30.0));

            var pmmLimit    = ctx.GetNumber("MaxPmmRatio", 1.0);
            // Zero or negative limits from settings would make every column fail, so they are
            // replaced by the defaults.
            if (pmmLimit <= 0) pmmLimit = 1.0;
            var nStressLmt  = ctx.GetNumber("MaxAxialStressRatio", 0.4);
            if (nStressLmt <= 0) nStressLmt = 0.4;
            var checkDims   = ctx.GetBool("CheckDimensions", true);
            var autoDesign  = ctx.GetBool("RunDesignIfNeeded", false);

            // IS 13920 Cl. 7.1.3 / IS 456 Cl. 26.5.3.1: rho_min = 0.8%, rho_max = 4%
            var rhoMin = 0.008;
            var rhoMax = 0.040;

            // Cl. 7.1.1: minimum dimension 300 mm (IS 13920) vs 200 mm (IS 456)
            var minDimLimit = isSmrf ? 300.0 : 200.0;

            // Cl. 7.1.2: aspect ratio 0.4 (IS 13920) vs no check (IS 456)
            var minAspectRatio = isSmrf ? 0.4 : 0.0;

            // ETABS Interface Pointer & Unit Scope
            var sap = ctx.Etabs.SapModel;
            // Saved before switching to N-mm so the finally block below can restore the user's
            // units on every exit path from the read phase.
            var originalUnits = sap.GetPresentUnits();

            // ETABS native unit consistency (N, mm, C) to ensure Mpa scaling
            sap.SetPresentUnits(eUnits.N_mm_C);

            Table design = null;
            Table forcesTable = null;
            var tableSource = "";

            Dictionary<string, SectionGeom> sections = new Dictionary<string, SectionGeom>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Locate IS 456 Concrete Column Design Summary table (Table key: Concrete Column Design)
                design = FindColumnDesignTable(ctx, out tableSource);
                // Design is started only when no usable table was found and the setting allows it;
                // the table lookup is then retried once.
                if ((design == null || design.RowCount == 0) && autoDesign)
                {
                    // A locked model is treated as already analysed, so only the design step runs.
                    if (!sap.GetModelIsLocked())
                    {
                        ctx.Log("Running ETABS analysis...");
                        ctx.Etabs.RunAnalysis();
                    }
                    ctx.Log("Running ETABS concrete frame design...");
                    sap.DesignConcrete.StartDesign();
                    design = FindColumnDesignTable(ctx, out tableSource);
                }

                if (design == null || design.RowCount == 0)
                {
                    // Returning here still passes through the finally block, so units are
                    // restored.
                    return ControlResult.Failed("Concrete Column Design Summary table not found or empty. Run IS 456:2000 concrete frame design in ETABS first.");
                }

                // Read column section definitions from cSapModel
                ReadColumnSections(ctx, sap, fckDefault, sections);

                // Element Forces - Columns for axial P
                SelectAllForOutput(sap);
                // Read while N-mm units are active, so P comes back in newtons and matches the mm²
                // areas.
                forcesTable = SafeGetTable(ctx, "Element Forces - Columns");
            }
            finally
            {
                sap.SetPresentUnits(originalUnits);
            }

            // Cache maximum |P| per story + unique/label id (compression positive)
            var maxPByStoryId = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (forcesTable != null && forcesTable.RowCount > 0)
            {
                var fStory = FindColumn(forcesTable, "Story");
                var fLabel = FindColumn(forcesTable, "Column", "Label", "Frame");
                var fUnique = FindColumn(forcesTable, "UniqueName", "Unique Name");
                var fP = FindColumn(forcesTable, "P");
                if (fP != null)
                {
                    for (var i = 0; i < forcesTable.RowCount; i++)
                    {
                        var p = ParseDouble(forcesTable.Get(i, fP), 0.0);
                        // ETABS reports compression as negative. For example, P = -1 500 000 gives
                        // mag 1 500 000, while tension or zero rows are skipped.
                        var mag = p < 0 ? -p : 0.0; // compression is negative in ETABS
                        if (mag <= 0.0) continue;

                        var story = fStory != null ? forcesTable.Get(i, fStory).Trim() : "";
                        var uniq = fUnique != null ? forcesTable.Get(i, fUnique).Trim() : "";
                        var label = fLabel != null ? forcesTable.Get(i, fLabel).Trim() : "";
                        if (uniq.Length > 0)
                        {
                            var keyU = story + "|" + uniq;
                            double v;
                            // Keeps the largest magnitude over all stations and combinations for
                            // the same key.
                            if (!maxPByStoryId.TryGetValue(keyU, out v) || mag > v) maxPByStoryId[keyU] = mag;
                        }
                        if (label.Length > 0)
                        {
                            var keyL = story + "|" + label;
                            double v;
                            if (!maxPByStoryId.TryGetValue(keyL, out v) || mag > v) maxPByStoryId[keyL] = mag;
                        }
                    }
                }
            }

            // Identify output columns of 'Concrete Column Design Summary' dynamically
            var colStory  = FindColumn(design, "Story");
            var colLabel  = FindColumn(design, "Label");
            var colUnique = FindColumn(design, "UniqueName", "Unique Name");
            var colSect   = FindColumn(design, "DesignSect", "Design Section", "Section");
            var colStatus = FindColumn(design, "Status");
            var colPmm    = FindColumn(design, "PMMRatio", "PMM Ratio");
            var colCombo  = FindColumn(design, "PMMCombo", "PMM Combo");
            var colAs     = FindColumn(design, "As", "Rebar Area");
            var colAsMin  = FindColumn(design, "AsMin", "As Min");
            var colErr    = FindColumn(design, "ErrMsg", "Error Message");

            // PMM is the one column without which no check can run; the others are optional and
            // default to blank or zero.
            if (colPmm == null)
            {
                return ControlResult.Failed("PMMRatio column not found in table: " + tableSource);
            }

            // Aggregate rows by unique column group (Story + UniqueName, else Story + Label)
            var map = new Dictionary<string, ColumnCheck>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < design.RowCount; i++)
            {
                var story  = colStory  != null ? design.Get(i, colStory).Trim()  : "";
                var label  = colLabel  != null ? design.Get(i, colLabel).Trim()  : "";
                var unique = colUnique != null ? design.Get(i, colUnique).Trim() : "";
                var sect   = colSect   != null ? design.Get(i, colSect).Trim()   : "";
                var status = colStatus != null ? design.Get(i, colStatus).Trim() : "";
                var combo  = colCombo  != null ? design.Get(i, colCombo).Trim()  : "";
                var errMsg = colErr    != null ? design.Get(i, colErr).Trim()    : "";

                // A row falls back to its label when it has no unique name; only a row with empty
                // story, unique name and label yields "|", and that row is dropped.
                var key = story + "|" + (unique.Length > 0 ? unique : label);
                if (key == "|") continue;

                // -1 marks a missing or unparseable ratio; it never exceeds a positive limit, so
                // such rows do not fail PMM by ratio.
                var pmm = ParseDouble(design.Get(i, colPmm), -1.0);
                var asReq = colAs    != null ? ParseDouble(design.Get(i, colAs),    0.0) : 0.0;
                var asMin = colAsMin != null ? ParseDouble(design.Get(i, colAsMin), 0.0) : 0.0;
                var hasErr = HasDesignError(status, errMsg);

                ColumnCheck c;
                if (!map.TryGetValue(key, out c))
                {
                    c = new ColumnCheck
                    {
                        Key        = key,
                        Story      = story,
                        Label      = label.Length > 0 ? label : unique,
                        UniqueName = unique,
                        Section    = sect,
                        Combo      = combo,
                        PmmRatio   = pmm,
                        AsMm2      = asReq,
                        AsMinMm2   = asMin,
                        EtabsError = hasErr,
                        EtabsStatus= status
                    };
                    map[key] = c;
                }
                else
                {
                    // Envelope merge: the governing combination follows whichever row has the
                    // largest PMM ratio.
                    if (pmm > c.PmmRatio) { c.PmmRatio = pmm; c.Combo = combo; }
                    if (asReq > c.AsMm2)    c.AsMm2    = asReq;
                    if (asMin > c.AsMinMm2) c.AsMinMm2 = asMin;
                    if (hasErr)
                    {
                        c.EtabsError  = true;
                        // The error flag is sticky, and the first non-empty status seen is kept
                        // for the issue text.
                        if (string.IsNullOrEmpty(c.EtabsStatus)) c.EtabsStatus = status;
                    }
                    if (string.IsNullOrEmpty(c.Section) && sect.Length > 0) c.Section = sect;
                }
            }

            var checks = map.Values.ToList();
            var total  = checks.Count;

            var passed = 0;
            var failed = 0;
            var failPmm = 0;
            var failAxial = 0;
            var failRho = 0;
            var failDim = 0;
            var maxPmmRatio = 0.0;
            var maxAxialStress = 0.0;
            var maxRho = 0.0;

            foreach (var c in checks)
            {
                SectionGeom geom;
                // Columns whose section is not rectangular or circular, or not found, keep Geom
                // null and skip the axial, rho and dimension checks.
                if (!string.IsNullOrEmpty(c.Section) && sections.TryGetValue(c.Section, out geom))
                {
                    c.Geom = geom;
                }

                if (c.PmmRatio > maxPmmRatio) maxPmmRatio = c.PmmRatio;

                // A single ETABS design error is enough to fail this check, while the issue text
                // below reports the ratio and the error as separate entries.
                if (c.PmmRatio > pmmLimit || c.EtabsError)
                {
                    c.PmmFail = true;
                    failPmm++;
                }

                // Locate P_u
                double maxP = 0.0;
                // The unique-name key is tried first and the label key second, matching the two
                // keys stored per force row.
                if (!string.IsNullOrEmpty(c.UniqueName) && maxPByStoryId.TryGetValue(c.Story + "|" + c.UniqueName, out maxP))
                {
                    c.MaxPuN = maxP;
                }
                else if (maxPByStoryId.TryGetValue(c.Story + "|" + c.Label, out maxP))
                {
                    c.MaxPuN = maxP;
                }

                // Cl. 7.1.1: Pu / (Ag * fck) <= 0.4
                if (c.Geom != null && c.Geom.AreaMm2 > 0.0 && c.MaxPuN > 0.0)
                {
                    var fck = c.Geom.FckMpa > 0.0 ? c.Geom.FckMpa : fckDefault;
                    c.AxialStressRatio = c.MaxPuN / (c.Geom.AreaMm2 * fck);
                    c.HasAxialRatio    = true;
                    if (c.AxialStressRatio > maxAxialStress) maxAxialStress = c.AxialStressRatio;

                    // The 1e-6 tolerance keeps a ratio that equals the limit, apart from rounding,
                    // from failing.
                    if (isSmrf && c.AxialStressRatio > nStressLmt + 1e-6)
                    {
                        c.AxialFail = true;
                        failAxial++;
                    }
                }

                // Cl. 7.1.3: 0.8% <= rho = AsReq/Ag <= 4%
                if (c.Geom != null && c.Geom.AreaMm2 > 0.0 && c.AsMm2 > 0.0)
                {
                    c.HasRho = true;
                    c.Rho    = c.AsMm2 / c.Geom.AreaMm2;
                    if (c.Rho > maxRho) maxRho = c.Rho;

                    if (c.Rho < rhoMin - 1e-6)
                    {
                        c.RhoLowFail = true;
                    }
                    if (c.Rho > rhoMax + 1e-6)
                    {
                        c.RhoHighFail = true;
                    }
                }

                // A column is counted once in failRho even though only one of the two flags can be
                // set.
                if (c.RhoLowFail || c.RhoHighFail)
                {
                    failRho++;
                }

                // Cl. 7.1.1 / 7.1.2: Dims & Aspect Ratios
                if (checkDims && c.Geom != null && c.Geom.MinDimMm > 0)
                {
                    if (c.Geom.MinDimMm < minDimLimit - 0.1 || (minAspectRatio > 0.0 && c.Geom.AspectRatio < minAspectRatio - 1e-4))
                    {
                        c.DimFail = true;
                        failDim++;
                    }
                }

                // Build consolidated IssueText of failures
                var issues = new List<string>();
                if (c.EtabsError) issues.Add("ETABS error (" + c.EtabsStatus + ")");
                if (c.PmmRatio > pmmLimit) issues.Add(string.Format(inv, "PMM {0:0.000} > {1:0.00}", c.PmmRatio, pmmLimit));
                if (c.AxialFail) issues.Add(string.Format(inv, "Pu/(Ag*fck)={0:0.00} > {1:0.00}", c.AxialStressRatio, nStressLmt));
                if (c.RhoLowFail) issues.Add(string.Format(inv, "rho {0:0.00}% < 0.80%", c.Rho*100.0));
                if (c.RhoHighFail) issues.Add(string.Format(inv, "rho {0:0.00}% > 4.00%", c.Rho*100.0));
                if (c.DimFail && c.Geom != null) issues.Add(string.Format(inv, "Dim < {0:0} mm or b/D < {1:0.00}", minDimLimit, minAspectRatio));

                if (c.PmmFail || c.AxialFail || c.RhoLowFail || c.RhoHighFail || c.DimFail)
                {
                    failed++;
                    c.IssueText = "FAIL: " + string.Join("; ", issues.ToArray());
                }
                else
                {
                    passed++;
                    c.IssueText = "PASS";
                }
            }

            // Ratios are formatted with the invariant culture, so the decimal separator does not
            // depend on the machine locale.
            var message = string.Format(
                inv,
                "IS 456 / IS 13920:2016 Cl. 7 Column Check: {0}/{1} passed, {2} failed. Max PMM = {3:0.000}, max Pu/(Ag*fck) = {4:0.00}, max rho = {5:0.00}%.",
                passed, total, failed, maxPmmRatio, maxAxialStress, maxRho*100.0);

            var result = ControlResult.Ok(message);
            // "fail" when at least one column failed, even though the result itself is returned as
            // Ok.
            result.Set("Status", failed > 0 ? "fail" : "pass");

            // Summary table (Criterion | Code Clause | Result)
            var summary = new ResultTable("Summary — IS 456:2000 & IS 13920:2016 Cl. 7 Columns", new[] { "Criterion", "Code Limit / Reference", "Result" });
            summary.AddRow(new object[] { "ETABS Table Read", "IS 456:2000", tableSource });
            summary.AddRow(new object[] { "SFRS Type", isSmrf ? "IS 13920:2016 Cl. 7" : "IS 456:2000", designCodeText });
            summary.AddRow(new object[] { "Columns Evaluated", "-", string.Format(inv, "{0} ({1} {2}, {3} {4})", total, passed, "PASS", failed, "FAIL") });
            summary.AddRow(new object[] { "Max PMM D/C Ratio", string.Format(inv, "<= {0:0.00} (IS 456 Cl. 39)", pmmLimit), string.Format(inv, "{0:0.000} ({1} failed)", maxPmmRatio, failPmm) });
            summary.AddRow(new object[] { "Max Axial Stress Pu/(Ag*fck)", isSmrf ? string.Format(inv, "<= {0:0.00} (IS 13920 Cl. 7.1.1)", nStressLmt) : "Advisory (OMRF)", string.Format(inv, "{0:0.00} ({1} failed)", maxAxialStress, failAxial) });
            summary.AddRow(new object[] { "Longitudinal Rebar Ratio rho", "0.80% - 4.00% (IS 456 Cl. 26.5.3.1 / IS 13920)", string.Format(inv, "Max {0:0.00}% ({1} failed)", maxRho*100.0, failRho) });
            if (checkDims)
            {
                summary.AddRow(new object[] { "Min Dimension & Aspect Ratio", isSmrf ? ">= 300 mm, b/D >= 0.40 (IS 13920 Cl. 7.1.1-7.1.2)" : ">= 200 mm (IS 456)", string.Format(inv, "{0} violations", failDim) });
            }
            result.AddTable(summary);

            // Governing columns table (failures only by descending PMM ratio, else top PMM ratios)
            var order = checks.Where(c => c.PmmFail || c.AxialFail || c.RhoLowFail || c.RhoHighFail || c.DimFail)
                              .OrderByDescending(c => c.PmmRatio)
                              .ThenByDescending(c => c.AxialStressRatio)
                              .ToList();

            // Shows up to 50 failing columns, or, when all pass, the 20 with the highest PMM
            // ratio.
            var topList = order.Count > 0 ? order.Take(50).ToList() : checks.OrderByDescending(c => c.PmmRatio).Take(20).ToList();
            var gov = new ResultTable(order.Count > 0 ? "Non-Compliant Columns" : "Governing Columns (All Compliant)", new[] { "Story", "Column", "Section", "PMM", "Pu/(Ag*fck)", "As (mm2)", "rho (%)", "Dims (mm)", "Status" });

            foreach (var c in topList)
            {
                string dimStr = "-";
                if (c.Geom != null)
                {
                    // Circles print as "D" plus the diameter, for example D500; rectangles print
                    // as width x depth, for example 300x600.
                    dimStr = c.Geom.IsCircle
                        ? string.Format(inv, "D{0:0}", c.Geom.H)
                        : string.Format(inv, "{0:0}x{1:0}", c.Geom.B, c.Geom.H);
                }

                gov.AddRow(new object[] {
                    c.Story,
                    c.Label,
                    c.Section,
                    c.PmmRatio >= 0 ? c.PmmRatio.ToString("0.000", inv) : "N/A",
                    c.HasAxialRatio ? c.AxialStressRatio.ToString("0.00", inv) : "-",
                    c.AsMm2 > 0 ? c.AsMm2.ToString("0", inv) : "-",
                    c.HasRho ? (c.Rho*100.0).ToString("0.00", inv) : "-",
                    dimStr,
                    c.IssueText
                });
            }

            result.AddTable(gov);

            // Added only for SMRF because the joint bar-diameter condition cannot be checked from
            // the data read here.
            if (isSmrf)
            {
                result.AddMessage("IS 13920:2016 Cl. 7.1.1: Minimum column dimension shall also be >= 20 * db of the largest longitudinal beam bar passing through the joint (e.g., >= 400 mm for 20 mm beam bars, >= 500 mm for 25 mm beam bars).");
            }
            result.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // Store state values for downstream use
            result.Set("inColTotal", total);
            result.Set("inColPass", passed);
            result.Set("inColFail", failed);
            result.Set("inMaxPmmRatio", Math.Round(maxPmmRatio, 4));
            result.Set("inMaxAxialStressRatio", Math.Round(maxAxialStress, 4));
            result.Set("inMaxColRho", Math.Round(maxRho, 5));

            return result;
        }
        catch (Exception ex)
        {
            // The inner finally block restores units only for failures during the read phase;
            // later exceptions occur after units are already restored.
            ctx.Log("Error in in.pmmratio: " + ex.Message);
            return ControlResult.Failed("Column PMM check failed: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // ETABS Helpers
    // ------------------------------------------------------------------

    private static Table FindColumnDesignTable(ControlContext ctx, out string tableName)
    {
        // The exact Indian-code table name is tried first. Otherwise every table whose name
        // contains "Concrete Column Design Summary" is tried and the first non-empty one wins. On
        // total failure the method returns null and tableName keeps the exact name.
        tableName = "Concrete Column Design Summary - Indian IS 456-2000";
        try
        {
            var direct = ctx.Etabs.GetTable(tableName);
            if (direct != null && direct.RowCount > 0) return direct;
        }
        catch {}

        try
        {
            var names = ctx.Etabs.GetTableNames();
            if (names != null)
            {
                // Names mentioning "IS 456" rank 2, names mentioning "Indian" rank 1, and all
                // others rank 0, so Indian-code tables are tried before other codes.
                var matches = names.Where(n => n != null && n.IndexOf("Concrete Column Design Summary", StringComparison.OrdinalIgnoreCase) >= 0)
                                   .OrderByDescending(n => n.IndexOf("IS 456", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : (n.IndexOf("Indian", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0))
                                   .ToList();
                foreach (var n in matches)
                {
                    try
                    {
                        var t = ctx.Etabs.GetTable(n);
                        if (t != null && t.RowCount > 0)
                        {
                            tableName = n;
                            return t;
                        }
                    }
                    catch {}
                }
            }
        }
        catch {}

        return null;
    }

    /// <summary>
    /// First builds a material-to-fck map, then records every rectangular or circular frame section
    /// under its name. Sections of other shapes are left out. Failures are swallowed, leaving the
    /// map partly or wholly empty.
    /// </summary>
    private static void ReadColumnSections(ControlContext ctx, cSapModel sap, double defaultFck, Dictionary<string, SectionGeom> map)
    {
        var concreteFcks = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int nConc = 0;
            string[] concNames = null;
            // ETABS API calls return 0 on success. Only materials that GetOConcrete accepts with f
            // > 0 enter the map; because units are N-mm here, f is in N/mm² (MPa).
            if (sap.PropMaterial.GetNameList(ref nConc, ref concNames) == 0 && concNames != null)
            {
                for (var i = 0; i < concNames.Length; i++)
                {
                    double f = 0.0, strainAtFc = 0.0, fcsFactor = 0.0, strainUltimate = 0.0, frictionAngle = 0.0, dilatationalAngle = 0.0;
                    bool light = false;
                    int ssType = 0, ssHysType = 0;
                    if (sap.PropMaterial.GetOConcrete(concNames[i], ref f, ref light, ref fcsFactor, ref ssType, ref ssHysType, ref strainAtFc, ref strainUltimate, ref frictionAngle, ref dilatationalAngle, 0.0) == 0 && f > 0.0)
                    {
                        concreteFcks[concNames[i]] = f;
                    }
                }
            }
        }
        catch {}

        try
        {
            int nFrame = 0;
            string[] frameNames = null;
            if (sap.PropFrame.GetNameList(ref nFrame, ref frameNames) == 0 && frameNames != null)
            {
                for (var i = 0; i < frameNames.Length; i++)
                {
                    var secName = frameNames[i];
                    var fileName = "";
                    var matProp = "";
                    var notes = "";
                    var guid = "";
                    double h = 0.0, w = 0.0;
                    int nColor = 0;

                    // A non-rectangular section makes GetRectangle fail or return zero sizes,
                    // which falls through to the circle attempt.
                    if (sap.PropFrame.GetRectangle(secName, ref fileName, ref matProp, ref h, ref w, ref nColor, ref notes, ref guid) == 0 && h > 0.0 && w > 0.0)
                    {
                        var minD = Math.Min(w, h);
                        var maxD = Math.Max(w, h);
                        var fck = defaultFck;
                        double matF;
                        if (!string.IsNullOrEmpty(matProp) && concreteFcks.TryGetValue(matProp, out matF))
                        {
                            fck = matF;
                        }

                        map[secName] = new SectionGeom
                        {
                            Name        = secName,
                            Material    = matProp,
                            IsCircle    = false,
                            B           = w,
                            H           = h,
                            AreaMm2     = w * h,
                            MinDimMm    = minD,
                            AspectRatio = maxD > 0 ? minD / maxD : 1.0,
                            FckMpa      = fck
                        };
                    }
                    else if (sap.PropFrame.GetCircle(secName, ref fileName, ref matProp, ref h, ref nColor, ref notes, ref guid) == 0 && h > 0.0) // h = diameter
                    {
                        var fck = defaultFck;
                        double matF;
                        if (!string.IsNullOrEmpty(matProp) && concreteFcks.TryGetValue(matProp, out matF))
                        {
                            fck = matF;
                        }

                        map[secName] = new SectionGeom
                        {
                            Name        = secName,
                            Material    = matProp,
                            IsCircle    = true,
                            B           = h,
                            H           = h,
                            AreaMm2     = Math.PI / 4.0 * h * h,
                            MinDimMm    = h,
                            AspectRatio = 1.0,
                            FckMpa      = fck
                        };
                    }
                }
            }
        }
        catch {}
    }

    /// <summary>
    /// Clears every case and combination from output selection, then selects all combinations, so
    /// the force table covers combinations only; an exception leaves the selection partly changed.
    /// </summary>
    private static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            var numCombos = 0;
            string[] comboNames = null;
            if (sap.RespCombo.GetNameList(ref numCombos, ref comboNames) == 0 && comboNames != null)
            {
                for (var i = 0; i < comboNames.Length; i++)
                {
                    sap.Results.Setup.SetComboSelectedForOutput(comboNames[i], true);
                }
            }
        }
        catch {}
    }

    /// <summary>
    /// A missing table or an API exception both give null, which the caller treats as having no
    /// force data.
    /// </summary>
    private static Table SafeGetTable(ControlContext ctx, string name)
    {
        try
        {
            return ctx.Etabs.GetTable(name);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns true for any error message other than "None" or "No Messages", or for a status
    /// containing "o/s", "error", "fail" or "overstressed" in any case.
    /// </summary>
    private static bool HasDesignError(string status, string errMsg)
    {
        if (!string.IsNullOrWhiteSpace(errMsg))
        {
            var e = errMsg.Trim();
            if (!string.Equals(e, "None", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(e, "No Messages", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            var lower = status.Trim().ToLowerInvariant();
            if (lower.Contains("o/s") || lower.Contains("error") || lower.Contains("fail") || lower.Contains("overstressed"))
            {
                return true;
            }
        }
        return false;
    }

    private static double ParseDouble(string text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        double v;
        // NumberStyles.Any with the invariant culture accepts "1,234.5" as 1234.5 but reads a
        // comma decimal such as "1,5" as 15.
        return double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : fallback;
    }

    /// <summary>
    /// All candidates are tried for an exact match first, then all candidates again as
    /// case-insensitive substrings of header names, returning the first table column that contains
    /// one.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (t.Has(c)) return c;
        }
        foreach (var cand in candidates)
        {
            var found = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (found != null) return found;
        }
        return null;
    }
}
