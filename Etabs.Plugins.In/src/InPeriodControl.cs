/*
 * Computes the empirical fundamental period Ta for each plan direction from the building height
 * and base dimension, then sets it beside the modal periods that ETABS reports. Run switches the
 * model to kN-m units and may run the analysis. It then reads the height, the plan extents, a
 * modal summary and the seismic weight through the private readers, and restores the caller's
 * units in a finally block. After that it resolves zone, soil, importance, R and the period
 * formula from form text with fallbacks, and hands them to InSeismic. The result carries two
 * tables, warnings and rounded key values, and any exception becomes a Failed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using Etabs.Plugins.In;

/// <summary>
/// IN.PeriodControl — semantic system name: "in.periodcontrol"
///
/// Computes the IS 1893:2016 empirical fundamental period Ta from the actual
/// ETABS building height h and base dimension d, compares it against the
/// analytical modal periods, and reports the horizontal seismic coefficient Ah
/// together with the static design base shear VB = Ah * W.
/// </summary>
public class InPeriodControl : global::Etabs.Sdk.IControl
{
    public global::Etabs.Sdk.ControlResult Run(global::Etabs.Sdk.ControlContext ctx)
    {
        // Every number written into the summary, the tables and the messages uses this invariant
        // culture, so the decimal separator is always '.' whatever the machine locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            ETABSv1.cSapModel sap = ctx.Etabs.SapModel;
            // The caller's unit setting is kept here so the finally block below can restore it.
            // Every reader called inside the try relies on kN-m-C units, and the later weight
            // conversion from mass assumes them too.
            var prevUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C); // metres for h and d

            double hM = 0.0;
            bool usedModel = false;
            double dxM = 0.0;
            double dyM = 0.0;
            // ReadModalPeriods catches its own errors and always returns an object. modal is
            // therefore only null if an exception stops the block early, and that case leaves
            // through the outer catch.
            ModalSummary modal = null;
            double seismicWeightKn = 0.0;

            try
            {
                // The analysis runs only when RunAnalysisIfNeeded is true (the default) and the
                // model is not locked, so a locked model's existing results are read as they
                // stand.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }

                // All load cases are marked for display so that database tables read later, such
                // as Base Reactions, include rows for every case.
                SelectAllForOutput(sap);

                // A positive BuildingHeightM from the form wins over the model. usedModel records
                // which source was used so the summary message can name it.
                double manualHeight = ctx.GetNumber("BuildingHeightM", 0);
                if (manualHeight > 0)
                {
                    hM = manualHeight;
                }
                else
                {
                    hM = ReadBuildingHeightM(ctx, sap);
                    usedModel = true;
                }
                // This early return still passes through the finally block, so the units are
                // restored even on this failure path.
                if (hM <= 0)
                {
                    return global::Etabs.Sdk.ControlResult.Failed(
                        "Could not determine building height h from ETABS. Please enter BuildingHeightM (m).");
                }

                double planDx, planDy;
                ReadPlanDimensionsM(sap, out planDx, out planDy);

                dxM = ctx.GetNumber("BaseDimXM", 0);
                dyM = ctx.GetNumber("BaseDimYM", 0);
                // Each base dimension resolves in order: form value if positive, then the model's
                // plan extent, then 20 m. For example, BaseDimXM = 0 with points spanning x = 0 to
                // 32.5 gives dxM = 32.5.
                if (dxM <= 0) dxM = planDx > 0 ? planDx : 20.0;
                if (dyM <= 0) dyM = planDy > 0 ? planDy : 20.0;

                modal = ReadModalPeriods(ctx);
                seismicWeightKn = ReadSeismicWeightKn(ctx);
            }
            finally
            {
                sap.SetPresentUnits(prevUnits);
            }

            // --- Seismic / period parameters from the form ---
            string zoneInput = ctx.GetText("SeismicZone", "");
            // Each seismic parameter is looked up first under its form key through GetText, then
            // through InputText with a default such as "Zone III".
            if (string.IsNullOrWhiteSpace(zoneInput)) zoneInput = ctx.InputText("inSeismicZone", "Zone III");
            var zone = InSeismic.ParseZone(zoneInput);
            double z = InSeismic.ZoneFactorZ(zone);

            string soilInput = ctx.GetText("SoilType", "");
            if (string.IsNullOrWhiteSpace(soilInput)) soilInput = ctx.InputText("inSoilType", "Type II");
            var soil = InSeismic.ParseSoil(soilInput);

            string impInput = ctx.GetText("ImportanceFactor", "");
            // A non-empty ImportanceFactor text is parsed; otherwise the numeric input
            // inImportanceI is used, defaulting to 1.0.
            double importance = !string.IsNullOrWhiteSpace(impInput)
                ? InSeismic.ParseImportanceFactor(impInput)
                : ctx.InputNumber("inImportanceI", 1.0);

            string sfrsInput = ctx.GetText("SfrsType", "");
            if (string.IsNullOrWhiteSpace(sfrsInput)) sfrsInput = ctx.InputText("inSfrs", "SMRF");
            double r = InSeismic.ResponseReductionR(InSeismic.ParseSfrs(sfrsInput));

            string periodFormulaStr = ctx.GetText("PeriodFormula", "Bare RC Moment Frame (0.075 * h^0.75)");
            // Any case-insensitive match of "0.09", "Infill" or "Wall" selects the
            // infilled/shear-wall formula. The default text contains none of these, so it selects
            // the bare RC frame formula.
            InPeriodFormula formula = (periodFormulaStr.IndexOf("0.09", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       periodFormulaStr.IndexOf("Infill", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       periodFormulaStr.IndexOf("Wall", StringComparison.OrdinalIgnoreCase) >= 0)
                ? InPeriodFormula.InfilledOrShearWallFrame
                : InPeriodFormula.BareRCFrame;

            // The modal period of the governing mode in each direction is preferred. When the
            // mass-ratio table gave none, the largest modal period is used, and both stay 0 when
            // no modal data was read.
            double tModalX = modal.PeriodX > 0 ? modal.PeriodX : modal.FundamentalPeriod;
            double tModalY = modal.PeriodY > 0 ? modal.PeriodY : modal.FundamentalPeriod;

            // Seismic weight W (form input overrides the model value)
            double wSc = seismicWeightKn;
            double formWeightKn = ctx.GetNumber("SeismicWeightKn", 0);
            if (formWeightKn > 0) wSc = formWeightKn;

            // Cl. 7.6.2 empirical period
            double taX = InSeismic.EmpiricalPeriodTa(hM, dxM, formula);
            // Both directions share h but use their own d. Tracing the formula labels in the
            // summary message: with h = 30 m and d = 20 m, the bare frame gives 0.075·30^0.75 ≈
            // 0.961 s and the infilled frame gives 0.09·30/√20 ≈ 0.604 s.
            double taY = InSeismic.EmpiricalPeriodTa(hM, dyM, formula);

            double SaX = InSeismic.SpectralAccelerationSaByG(taX, soil, false);
            // The last argument is false for the static spectrum at Ta and true for the modal
            // spectrum at T_modal below, so the two Sa/g columns can differ at the same period.
            double SaY = InSeismic.SpectralAccelerationSaByG(taY, soil, false);

            // Ah = (Z/2) * (I/R) * (Sa/g)
            double ahX = InSeismic.HorizontalSeismicCoeffAh(zone, importance, r, SaX);
            double ahY = InSeismic.HorizontalSeismicCoeffAh(zone, importance, r, SaY);

            // VB = Ah * W
            double vbStaticX = wSc > 0 ? ahX * wSc : 0;
            // With no seismic weight the shear stays 0; it is then shown as N/A and its result key
            // is not set.
            double vbStaticY = wSc > 0 ? ahY * wSc : 0;

            // The spectrum is only evaluated at a positive modal period; otherwise Sa/g is 0 and
            // the tables show N/A.
            double SaModalX = tModalX > 0 ? InSeismic.SpectralAccelerationSaByG(tModalX, soil, true) : 0;
            double SaModalY = tModalY > 0 ? InSeismic.SpectralAccelerationSaByG(tModalY, soil, true) : 0;

            // The summary prints N/A for a modal period that is missing rather than 0.000 s.
            global::Etabs.Sdk.ControlResult rr = global::Etabs.Sdk.ControlResult.Ok(string.Format(inv,
                "IS 1893:2016 Period Control (h = {0:0.00} m, {1}, {2}): TaX = {3:0.000} s (AhX = {4:0.0000}), TaY = {5:0.000} s (AhY = {6:0.0000}); Modal Tx = {7}, Ty = {8}.",
                hM, zone, soil, taX, ahX, taY, ahY, tModalX > 0 ? tModalX.ToString("0.000", inv) + " s" : "N/A", tModalY > 0 ? tModalY.ToString("0.000", inv) + " s" : "N/A"));

            var table = new global::Etabs.Sdk.ResultTable("Fundamental Period & Design Spectrum — IS 1893:2016 Cl. 7.6.2 & Cl. 6.4.2",
                new[] { "Direction", "Base Dim d (m)", "Empirical Ta (s)", "Modal T (s)", "T_modal / Ta", "Sa/g (Ta, Static)", "Sa/g (T_modal, RSA)", "Ah = (Z/2)(I/R)(Sa/g)", "Note" });
            // The T_modal / Ta ratio and the modal Sa/g are filled only when a modal period
            // exists, and PeriodNote classifies the ratio for the Note column.
            table.AddRow(new object[] { "X",
                dxM.ToString("0.00", inv),
                taX.ToString("0.000", inv),
                tModalX > 0 ? tModalX.ToString("0.000", inv) : "N/A",
                tModalX > 0 ? (tModalX / taX).ToString("0.00", inv) : "N/A",
                SaX.ToString("0.000", inv),
                tModalX > 0 ? SaModalX.ToString("0.000", inv) : "N/A",
                ahX.ToString("0.0000", inv),
                PeriodNote(tModalX, taX) });
            table.AddRow(new object[] { "Y",
                dyM.ToString("0.00", inv),
                taY.ToString("0.000", inv),
                tModalY > 0 ? tModalY.ToString("0.000", inv) : "N/A",
                tModalY > 0 ? (tModalY / taY).ToString("0.00", inv) : "N/A",
                SaY.ToString("0.000", inv),
                tModalY > 0 ? SaModalY.ToString("0.000", inv) : "N/A",
                ahY.ToString("0.0000", inv),
                PeriodNote(tModalY, taY) });
            rr.AddTable(table);

            // Second table: Static base shear sanity check VB = Ah * W (Cl. 7.6.1)
            var tableVb = new global::Etabs.Sdk.ResultTable("Static Base Shear Sanity Check VB = Ah * W — IS 1893:2016 Cl. 7.6.1",
                new[] { "Direction", "Z", "I", "R", "Ah", "Seismic Weight W (kN)", "Design Base Shear VB (kN)" });
            tableVb.AddRow(new object[] { "X",
                z.ToString("0.00", inv),
                importance.ToString("0.0", inv),
                r.ToString("0.0", inv),
                ahX.ToString("0.0000", inv),
                wSc > 0 ? wSc.ToString("0.0", inv) : "N/A",
                vbStaticX > 0 ? vbStaticX.ToString("0.0", inv) : "N/A" });
            tableVb.AddRow(new object[] { "Y",
                z.ToString("0.00", inv),
                importance.ToString("0.0", inv),
                r.ToString("0.0", inv),
                ahY.ToString("0.0000", inv),
                wSc > 0 ? wSc.ToString("0.0", inv) : "N/A",
                vbStaticY > 0 ? vbStaticY.ToString("0.0", inv) : "N/A" });
            rr.AddTable(tableVb);

            // The message records where h came from, which period formula was chosen and how many
            // distinct modes were read.
            rr.AddMessage(string.Format(inv,
                "Building height h = {0:0.00} m ({1}); Formula = {2}; Modal modes read = {3}.",
                hM, usedModel ? "ETABS Story Definitions" : "form input", formula == InPeriodFormula.BareRCFrame ? "0.075 * h^0.75 (Bare RC Frame)" : "0.09 * h / sqrt(d) (Infilled / Wall Frame)", modal.ModeCount));
            // HasMassRatios is set only when the mass-ratio table had Mode, UX and UY columns.
            if (modal.HasMassRatios)
            {
                rr.AddMessage(string.Format(inv,
                    "Modal mass participation: X governing mode = #{0} (UX = {1:0.0}%), Y governing mode = #{2} (UY = {3:0.0}%); cumulative SumUX = {4:0.0}%, SumUY = {5:0.0}%.",
                    modal.ModeX, modal.UxAtModeX * 100.0, modal.ModeY, modal.UyAtModeY * 100.0, modal.SumUx * 100.0, modal.SumUy * 100.0));
                // The cumulative sums are fractions (they are multiplied by 100 only for display),
                // and they are compared against InSeismic.MinModalMassParticipation. Either
                // direction falling short sets Status to warning.
                if (modal.SumUx < InSeismic.MinModalMassParticipation || modal.SumUy < InSeismic.MinModalMassParticipation)
                {
                    rr.AddMessage("WARNING (IS 1893:2016 Cl. 7.7.5.2): Cumulative modal mass participation is below 90%. Increase the number of modes in ETABS.");
                    rr.Set("Status", "warning");
                }
            }
            else if (modal.ModeCount == 0)
            {
                rr.AddMessage("WARNING: 'Modal Periods and Frequencies' table is empty. Run modal analysis in ETABS to compare T_modal against Ta.");
                rr.Set("Status", "warning");
            }
            // A missing modal period is 0 and never trips this check. For example, Ta = 0.604 s
            // and T_modal = 0.90 s exceeds 1.4·0.604 = 0.846 s, so the note is added.
            if (tModalX > 1.4 * taX || tModalY > 1.4 * taY)
            {
                rr.AddMessage("NOTE (IS 1893:2016 Cl. 7.7.3): Analytical modal period exceeds 1.4 * Ta. Dynamic base shear Vb will likely be smaller than static Vbar — verify 100% scale-up in 'in.seismicscale'.");
            }
            rr.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // The key values are rounded before storage, and the weight and the two static shears
            // are stored only when positive.
            rr.Set("inHeightM", Math.Round(hM, 3));
            rr.Set("inBaseDimXM", Math.Round(dxM, 3));
            rr.Set("inBaseDimYM", Math.Round(dyM, 3));
            rr.Set("inTaX", Math.Round(taX, 4));
            rr.Set("inTaY", Math.Round(taY, 4));
            rr.Set("inTModalX", Math.Round(tModalX, 4));
            rr.Set("inTModalY", Math.Round(tModalY, 4));
            rr.Set("inAhX", Math.Round(ahX, 5));
            rr.Set("inAhY", Math.Round(ahY, 5));
            rr.Set("inSeismicZone", zone.ToString());
            rr.Set("inSoilType", soil.ToString());
            rr.Set("inImportanceI", importance);
            rr.Set("inResponseReductionR", r);
            if (wSc > 0) rr.Set("inWeightKn", Math.Round(wSc, 2));
            if (vbStaticX > 0) rr.Set("inVbStaticX", Math.Round(vbStaticX, 2));
            if (vbStaticY > 0) rr.Set("inVbStaticY", Math.Round(vbStaticY, 2));
            return rr;
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into a Failed result. If it came from inside the
            // inner try, the units have already been restored.
            ctx.Log("Error in in.periodcontrol: " + ex.Message);
            return global::Etabs.Sdk.ControlResult.Failed("Period control failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The ratio bands are above 1.5 for flexible and below 0.7 for stiff; Math.Max stops a zero Ta
    /// from dividing by zero. For example, 0.90/0.60 = 1.50 is within the typical range, while
    /// 0.95/0.60 ≈ 1.58 is flexible.
    /// </summary>
    private static string PeriodNote(double tModal, double ta)
    {
        if (tModal <= 0) return "No modal result; use Ta";
        double ratio = tModal / Math.Max(1e-6, ta);
        if (ratio > 1.5) return "Flexible (T_modal > 1.5 Ta; check Cl. 7.7.3 scaling)";
        if (ratio < 0.7) return "Stiff (T_modal < 0.7 Ta)";
        return "Within typical range";
    }

    /// <summary>
    /// The ETABS API returns 0 on success. Any failure here is ignored, so the later table reads
    /// proceed with whatever cases are already selected.
    /// </summary>
    private static void SelectAllForOutput(ETABSv1.cSapModel sap)
    {
        try
        {
            int n = 0;
            string[] names = null;
            if (sap.LoadCases.GetNameList(ref n, ref names) == 0 && names != null && names.Length > 0)
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
        }
        catch { /* non-fatal */ }
    }

    /// <summary>
    /// The height is the sum of all positive story heights, tried first from the Story Definitions
    /// table and then from the story API. A return of 0 means both failed, and Run then fails
    /// asking for BuildingHeightM.
    /// </summary>
    private static double ReadBuildingHeightM(global::Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap)
    {
        // 1) Story Definitions table: sum of story heights.
        try
        {
            global::Etabs.Sdk.Table t = ctx.Etabs.GetTable("Story Definitions");
            if (t != null && t.RowCount > 0)
            {
                // FindColumn accepts an exact "Height" or "Story Height" column first, and
                // otherwise the first column whose name contains either word.
                string col = FindColumn(t, "Height", "Story Height");
                if (col != null)
                {
                    double sum = 0;
                    for (int i = 0; i < t.RowCount; i++)
                    {
                        double v = t.GetNumber(i, col, 0);
                        if (v > 0) sum += v;
                    }
                    if (sum > 0) return sum;
                }
            }
        }
        catch { }

        // 2) Direct COM fallback.
        try
        {
            double bot = 0; int nStories = 0; string[] names = null; double[] heights = null;
            double[] elevs = null; bool[] isMaster = null; string[] similarTo = null;
            bool[] splice = null; double[] spliceHeight = null; int[] color = null;
            // Only the heights array is used from GetStories_2; the other out arrays are required
            // by the call's signature.
            if (sap.Story.GetStories_2(ref bot, ref nStories, ref names, ref elevs, ref heights, ref isMaster, ref similarTo, ref splice, ref spliceHeight, ref color) == 0 && heights != null && heights.Length > 0)
            {
                double sum = 0;
                for (int i = 0; i < heights.Length; i++) if (heights[i] > 0) sum += heights[i];
                if (sum > 0) return sum;
            }
        }
        catch { }

        return 0;
    }

    /// <summary>
    /// The plan dimensions are the bounding box of every point object's global X and Y, so any
    /// point, wherever it lies, widens the box.
    /// </summary>
    private static void ReadPlanDimensionsM(ETABSv1.cSapModel sap, out double dx, out double dy)
    {
        dx = 0; dy = 0;
        try
        {
            int n = 0; string[] pts = null;
            if (sap.PointObj.GetNameList(ref n, ref pts) != 0 || pts == null || pts.Length == 0) return;
            // These sentinels stay in place if no coordinate is read, so the strict comparisons
            // below leave dx and dy at 0 and Run falls back to 20 m.
            double mnx = double.MaxValue, mxx = double.MinValue;
            double mny = double.MaxValue, mxy = double.MinValue;
            for (int i = 0; i < pts.Length; i++)
            {
                double x = 0, y = 0, z = 0;
                if (sap.PointObj.GetCoordCartesian(pts[i], ref x, ref y, ref z, "Global") == 0)
                {
                    // Two independent ifs share this line; min and max are each updated
                    // separately, so a single point can set both.
                    if (x < mnx) mnx = x; if (x > mxx) mxx = x;
                    if (y < mny) mny = y; if (y > mxy) mxy = y;
                }
            }
            if (mxx > mnx) dx = mxx - mnx;
            if (mxy > mny) dy = mxy - mny;
        }
        catch { }
    }

    /// <summary>
    /// Holds the modal results gathered from two ETABS tables. PeriodX and PeriodY belong to the
    /// modes with the largest UX and UY, and the Sum fields are cumulative fractions.
    /// </summary>
    private sealed class ModalSummary
    {
        public double FundamentalPeriod;   // largest modal period
        public double PeriodX;              // modal period at governing X mode
        public double PeriodY;              // modal period at governing Y mode
        public int ModeX;
        public int ModeY;
        public double UxAtModeX;
        public double UyAtModeY;
        public double SumUx;
        public double SumUy;
        public int ModeCount;
        public bool HasMassRatios;
    }

    /// <summary>
    /// Reads the periods table first, filling perByMode and the largest period. It then reads the
    /// mass-ratio table to pick the governing mode per direction and the cumulative sums. Each
    /// table is wrapped in its own try, so losing one keeps the other's results.
    /// </summary>
    private static ModalSummary ReadModalPeriods(global::Etabs.Sdk.ControlContext ctx)
    {
        var s = new ModalSummary();
        var perByMode = new Dictionary<int, double>(); // period keyed by mode number, not row

        try
        {
            global::Etabs.Sdk.Table t = ctx.Etabs.GetTable("Modal Periods and Frequencies");
            if (t != null && t.RowCount > 0)
            {
                string colMode = FindColumn(t, "Mode");
                string colPeriod = FindColumn(t, "Period");
                if (colMode != null && colPeriod != null)
                {
                    for (int r = 0; r < t.RowCount; r++)
                    {
                        // Mode numbers are rounded because the table returns numbers as doubles.
                        int mode = (int)Math.Round(t.GetNumber(r, colMode));
                        double per = t.GetNumber(r, colPeriod);
                        // Only the first row per mode is kept, so repeated mode numbers (for
                        // example from several modal cases) do not overwrite earlier periods.
                        if (mode > 0 && per > 0 && !perByMode.ContainsKey(mode))
                        {
                            perByMode[mode] = per;
                            if (per > s.FundamentalPeriod) s.FundamentalPeriod = per;
                        }
                    }
                    s.ModeCount = perByMode.Count;
                }
            }
        }
        catch { }

        try
        {
            global::Etabs.Sdk.Table t = ctx.Etabs.GetTable("Modal Participating Mass Ratios");
            if (t != null && t.RowCount > 0)
            {
                string colMode = FindColumn(t, "Mode");
                string colPeriod = FindColumn(t, "Period");
                string colUx = FindColumn(t, "UX");
                string colUy = FindColumn(t, "UY");
                string colSumUx = FindColumn(t, "SumUX", "Sum UX");
                string colSumUy = FindColumn(t, "SumUY", "Sum UY");
                if (colMode != null && colUx != null && colUy != null)
                {
                    s.HasMassRatios = true;
                    // Starting at -1 lets a mode with UX = 0 still be chosen, as long as its
                    // period is positive.
                    double bestUx = -1, bestUy = -1;
                    double localSumUx = 0.0, localSumUy = 0.0;
                    for (int r = 0; r < t.RowCount; r++)
                    {
                        int mode = (int)Math.Round(t.GetNumber(r, colMode));
                        double per = colPeriod != null ? t.GetNumber(r, colPeriod) : 0;
                        // A row without its own period borrows the one from the periods table; a
                        // new positive period is also recorded for later rows.
                        if (per <= 0 && perByMode.ContainsKey(mode)) per = perByMode[mode];
                        if (per > 0 && !perByMode.ContainsKey(mode)) perByMode[mode] = per;
                        double ux = t.GetNumber(r, colUx);
                        double uy = t.GetNumber(r, colUy);

                        // These running totals of per-mode UX and UY stand in for the cumulative
                        // columns when those are absent or all zero.
                        localSumUx += ux;
                        localSumUy += uy;

                        if (ux > bestUx && per > 0)
                        {
                            bestUx = ux;
                            s.ModeX = mode;
                            s.PeriodX = per;
                            s.UxAtModeX = ux;
                        }
                        if (uy > bestUy && per > 0)
                        {
                            bestUy = uy;
                            s.ModeY = mode;
                            s.PeriodY = per;
                            s.UyAtModeY = uy;
                        }

                        if (colSumUx != null)
                        {
                            double sumUx = t.GetNumber(r, colSumUx);
                            // The largest value found in the cumulative column is kept as the
                            // final cumulative participation.
                            if (sumUx > s.SumUx) s.SumUx = sumUx;
                        }
                        if (colSumUy != null)
                        {
                            double sumUy = t.GetNumber(r, colSumUy);
                            if (sumUy > s.SumUy) s.SumUy = sumUy;
                        }
                    }
                    // Fallback if SumUX/Y columns are missing from the ETABS table
                    if (s.SumUx <= 0.0) s.SumUx = localSumUx;
                    if (s.SumUy <= 0.0) s.SumUy = localSumUy;
                    // ModeCount is taken from this table's modes only when the periods table
                    // produced none.
                    if (s.ModeCount == 0) s.ModeCount = perByMode.Count;
                }
            }
        }
        catch { }

        return s;
    }

    /// <summary>
    /// Returns the weight in kN, or 0 if neither source works. The first source is the sum of story
    /// Mass X values times g, which assumes the kN-m units set by Run; for example, 1000 kN·s²/m
    /// gives 9806.65 kN.
    /// </summary>
    private static double ReadSeismicWeightKn(global::Etabs.Sdk.ControlContext ctx)
    {
        // 1) Preferred: Centers of Mass & Rigidity table -> Mass X (sum of story mass).
        try
        {
            global::Etabs.Sdk.Table t = ctx.Etabs.GetTable("Centers of Mass and Rigidity");
            if (t != null && t.RowCount > 0)
            {
                string colMassX = FindColumn(t, "Mass X", "MassX");
                if (colMassX != null)
                {
                    double sumMass = 0.0;
                    for (int r = 0; r < t.RowCount; r++)
                    {
                        double massX = Math.Abs(t.GetNumber(r, colMassX));
                        if (massX > 0) sumMass += massX;
                    }
                    // massX is in kN-s^2/m; convert to kN by multiplying by gravity (9.80665).
                    if (sumMass > 0) return sumMass * 9.80665;
                }
            }
        }
        catch { }

        // 2) Fallback: Base Reactions FZ summed over the DEAD / DL / SDL cases.
        try
        {
            global::Etabs.Sdk.Table t = ctx.Etabs.GetTable("Base Reactions");
            if (t != null && t.RowCount > 0)
            {
                string colCase = FindColumn(t, "Output Case", "OutputCase", "Load Case/Combo", "Case");
                string colFz = FindColumn(t, "FZ");
                if (colCase != null && colFz != null)
                {
                    double w = 0.0;
                    for (int r = 0; r < t.RowCount; r++)
                    {
                        // Case names are trimmed and upper-cased, so only exact DEAD, DL or SDL
                        // rows count, whatever their case or padding. Every matching row is added,
                        // including several rows for the same case.
                        string caseName = t.Get(r, colCase).Trim().ToUpperInvariant();
                        if (caseName == "DEAD" || caseName == "DL" || caseName == "SDL")
                        {
                            w += Math.Abs(t.GetNumber(r, colFz));
                        }
                    }
                    if (w > 0) return w;
                }
            }
        }
        catch { }

        return 0.0;
    }

    /// <summary>
    /// Exact names are tried for all candidates first, then substring matches in candidate order,
    /// returning the first column that contains the candidate. The result is null when nothing
    /// matches, and callers treat that as the table being unusable.
    /// </summary>
    private static string FindColumn(global::Etabs.Sdk.Table t, params string[] candidates)
    {
        foreach (string c in candidates) if (t.Has(c)) return c;
        foreach (string cand in candidates)
        {
            string hit = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit != null) return hit;
        }
        return null;
    }
}
