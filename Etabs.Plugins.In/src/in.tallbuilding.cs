/*
 * Checks an ETABS concrete model against IS 16700 tall-building limits and returns one pass/fail
 * result with checklist, modifier and P-Delta tables. Run switches the model to kN-m units,
 * optionally runs the analysis and selects every load case for output. It then reads story
 * heights, plan extents, modal ratios, drift and force tables and frame/area stiffness modifiers,
 * and restores the previous units in a finally block. The private readers catch ETABS errors and
 * return empty or null data, so a missing table turns its checklist row into a warning instead of
 * aborting the run. The overall pass is the AND of every check flag, and it is also false above
 * the height ceiling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using Etabs.Plugins.In;
using CsiETABS = ETABSv1;

/// <summary>
/// IS 16700:2023 — Tall Concrete Building Compliance Check Audit
///
/// Implements the design requirements mandated by IS 16700:2023
/// "Criteria for Structural Safety of Tall Concrete Buildings" (IS 16700:2023):
///   1. Applicability: 50 m < Ht <= 250 m (Beyond 250 m governed by project-specific criteria)
///   2. Slenderness Ratio limit: Ht / Bt <= 8.0 (9.0 Seismic Zone IV, 10.0 Seismic Zone III/II)
///   3. Modal Analysis: Ensure first two vibration modes are predominantly translational
///      and the torsional period ratio T_torsion <= 0.90 * min(T1, T2)
///   4. Mass Participation: Ensure cumulative modal participating mass >= 90% in both X & Y
///   5. Secondary P-Delta Effects (Stability Index theta <= 0.20),
///      using Stability index theta = Pu * Delta / (Vu * h * R)
///   6. Wind Acceleration Serviceability: Horizontal acceleration <= 0.18 m/s^2 (Residential) 
///      or 0.25 m/s^2 (Commercial/Office) at peak serviceability wind speed
///   7. Operational Stiffness Modifiers: Verification of Service state (beams 0.70, cols 0.90, walls 0.90)
///      vs Ultimate limit state (beams 0.35, cols 0.70, walls 0.70) cracked stiffness multipliers
///      per IS 16700:2023
/// </summary>
public class InTallBuilding : IControl
{
    /// <summary>
    /// One row of the modal participating mass table. Ux, Uy and Rz are the ratios for that mode
    /// alone, and SumUx and SumUy are cumulative ratios held as fractions, since Run multiplies
    /// them by 100 for display.
    /// </summary>
    private sealed class ModeInfo
    {
        public int Mode;
        public double Period;
        public double Ux;
        public double Uy;
        public double Rz;
        public double SumUx;
        public double SumUy;
    }

    /// <summary>
    /// HeightM is the story's own height, not its elevation. Run sums these heights to derive the
    /// total building height when none is entered.
    /// </summary>
    private sealed class StoryInfo
    {
        public string Name;
        public double HeightM;
    }

    /// <summary>
    /// One stability result for a story and a direction. DriftRatio is already Delta/h, so Theta
    /// needs no separate story-height term.
    /// </summary>
    private sealed class PDeltaRow
    {
        public string Story;
        public string Direction;
        public double PuKn;
        public double VuKn;
        public double DriftRatio;
        public double Theta;
    }

    /// <summary>
    /// Element counts and mean moment-of-inertia modifiers per category. An average stays 0 when
    /// its count is 0, so readers test the count before trusting the average.
    /// </summary>
    private sealed class ModifierAudit
    {
        public int BeamCount;
        public double AvgBeamI;
        public int ColCount;
        public double AvgColI;
        public int WallCount;
        public double AvgWallI;
        public int SlabCount;
        public double AvgSlabI;
    }

    public ControlResult Run(ControlContext ctx)
    {
        // Invariant culture keeps decimal points in the summary and tables the same on any machine
        // locale.
        var inv = CultureInfo.InvariantCulture;

        try
        {
            var sap = (CsiETABS.cSapModel)ctx.Etabs.SapModel;

            // Units are switched before any read so forces, coordinates and heights arrive in kN
            // and metres. The finally block restores the user's units even if a read throws.
            CsiETABS.eUnits prevUnit = sap.GetPresentUnits();
            sap.SetPresentUnits(CsiETABS.eUnits.kN_m_C);

            double buildingHeightM = 0.0;
            double minPlanDimBtM = 0.0;
            List<ModeInfo> allModes;
            List<StoryInfo> stories;

            Table tDrift;
            Table tForces;
            ModifierAudit modAudit;
            try
            {
                // Analysis is requested only when the option is on and the model is not locked; a
                // locked ETABS model already holds analysis results.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && sap.GetModelIsLocked() != true)
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }

                // Selects every load case for display so the database tables read below contain
                // output for all cases, not just the user's current selection.
                SelectAllForOutput(sap);

                stories = ReadStories(ctx, sap);
                // A positive entered height overrides the model. Zero or less means the story
                // heights are summed instead, e.g. 30 stories of 3.2 m give 96 m.
                buildingHeightM = ctx.GetNumber("BuildingHeightM", 0.0);
                if (buildingHeightM <= 0.0)
                    buildingHeightM = stories.Sum(s => s.HeightM);

                double planDx, planDy;
                // Bt defaults to the smaller side of the bounding box of all joints, e.g. 40 m x
                // 25 m gives 25 m. If one side is zero, the other side is used so a ratio can
                // still be formed.
                ReadPlanDimensionsM(sap, out planDx, out planDy);
                minPlanDimBtM = ctx.GetNumber("MinPlanDimBtM", 0.0);
                if (minPlanDimBtM <= 0.0)
                {
                    if (planDx > 0 && planDy > 0)
                        minPlanDimBtM = Math.Min(planDx, planDy);
                    else
                        minPlanDimBtM = Math.Max(planDx, planDy);
                }

                // These readers return an empty list or null on failure rather than throwing, so
                // the checks below must handle missing data.
                allModes = ReadModalTable(ctx);
                tDrift = SafeGetTable(ctx, "Story Drifts");
                tForces = SafeGetTable(ctx, "Story Forces");
                modAudit = AuditModifiers(sap);
            }
            finally
            {
                sap.SetPresentUnits(prevUnit);
            }

            // This test comes after the finally block, so the units are already restored when the
            // method returns early here.
            if (buildingHeightM <= 0.0)
                return ControlResult.Failed("Could not determine building height Ht from ETABS. Enter BuildingHeightM (m).");

            // Seismic Zone
            string zoneRaw = ctx.GetText("SeismicZone", "");
            // A blank SeismicZone setting falls back to an interactive prompt that defaults to
            // Zone III.
            if (string.IsNullOrWhiteSpace(zoneRaw))
                zoneRaw = ctx.InputText("inSeismicZone", "Zone III");
            InSeismicZone zone = InSeismic.ParseZone(zoneRaw);

            // Structural System & Response Reduction Factor (R)
            string sysRaw = ctx.GetText("StructuralSystem", "Structural Wall / Dual System (SMRF + Wall)");
            // Same pattern as the zone: a non-positive setting triggers a prompt with 5.0 as its
            // default.
            double rFactor = ctx.GetNumber("ResponseReductionR", 0.0);
            if (rFactor <= 0.0)
                rFactor = ctx.InputNumber("inResponseReductionR", 5.0);

            string occupancy = ctx.GetText("OccupancyType", "Residential (0.18 m/s^2)");
            // Case-insensitive substring test: any occupancy text mentioning Commercial or Office
            // selects the commercial limit, and every other text, including the default, selects
            // the residential one.
            bool isCommercial = occupancy.IndexOf("Commercial", StringComparison.OrdinalIgnoreCase) >= 0
                                || occupancy.IndexOf("Office", StringComparison.OrdinalIgnoreCase) >= 0;
            double serviceAccelLimit = isCommercial ? InSeismic.TallWindAccelCommercialMs2 : InSeismic.TallWindAccelResidentialMs2;  // m/s^2
            // Negative entries clamp to 0, and 0 means not supplied, which leaves the wind check
            // pending and passing.
            double peakWindAccel = Math.Max(0.0, ctx.GetNumber("PeakWindAccelMs2", 0.0));

            // This text decides whether EvaluateModifierAudit demands a specific modifier set or
            // accepts either one.
            string modifierModelRaw = ctx.GetText("ExpectedModifierModel", "Auto-Detect (Serviceability or Ultimate)");

            // --- Applicability & Slenderness Check ---
            bool applicable50m = buildingHeightM > InSeismic.TallBuildingThresholdM && buildingHeightM <= InSeismic.TallBuildingMaxHeightM;
            // Only the upper bound produces a failure. Heights at or below the lower threshold are
            // only reported as information in the checklist.
            bool exceeds250m = buildingHeightM > InSeismic.TallBuildingMaxHeightM;
            double slendernessLimit = GetSlendernessLimit(zone, sysRaw);
            // With no plan dimension the ratio stays 0 and the check passes; its checklist row
            // then shows WARNING. Example: 120 m / 20 m = 6.0 against a limit of 8.0 passes.
            double slendernessCalc = minPlanDimBtM > 0 ? (buildingHeightM / minPlanDimBtM) : 0.0;
            bool slendernessPass = (minPlanDimBtM <= 0 || slendernessCalc <= slendernessLimit);

            // --- Mode Checking (Translational / Modal Participation) ---
            bool hasModes = allModes.Count >= 3;
            // hasModes needs at least three modes, but modes 1 and 2 are still evaluated with
            // fewer. With one or two modes the translational check counts as passed.
            bool mode1Trans = false, mode2Trans = false;
            double T1 = 0.0, T2 = 0.0, T_torsion = 0.0;
            int torsionModeNum = 0;
            double torsionRatio = 0.0;
            bool torsionRatioPass = true;
            double sumUx = 0.0, sumUy = 0.0;

            if (allModes.Count > 0)
            {
                // The Sum columns are cumulative, so the largest value is the final total. If the
                // table lacks those columns they read as 0, and the per-mode ratios are summed
                // instead.
                sumUx = allModes.Max(m => m.SumUx);
                sumUy = allModes.Max(m => m.SumUy);
                if (sumUx <= 0) sumUx = allModes.Sum(m => m.Ux);
                if (sumUy <= 0) sumUy = allModes.Sum(m => m.Uy);

                var mode1 = allModes[0];
                T1 = mode1.Period;
                // A mode is translational when its larger translational ratio is at least its
                // rotational ratio, e.g. Ux 0.62, Uy 0.01, Rz 0.05 is translational.
                mode1Trans = Math.Max(mode1.Ux, mode1.Uy) >= mode1.Rz;

                if (allModes.Count >= 2)
                {
                    var mode2 = allModes[1];
                    T2 = mode2.Period;
                    mode2Trans = Math.Max(mode2.Ux, mode2.Uy) >= mode2.Rz;
                }

                // Find governing torsional mode
                for (int i = 0; i < allModes.Count; i++)
                {
                    var m = allModes[i];
                    // The first mode, in mode order, whose Rz exceeds both translations and
                    // reaches 0.10 governs, e.g. mode 3 with Rz 0.55, Ux 0.02, Uy 0.03. The break
                    // keeps the lowest-numbered match.
                    if (m.Rz > m.Ux && m.Rz > m.Uy && m.Rz >= 0.10)
                    {
                        torsionModeNum = m.Mode;
                        T_torsion = m.Period;
                        break;
                    }
                }

                // The ratio is formed only when all three periods are positive; otherwise
                // torsionRatioPass stays true. Example: T1 2.8 s, T2 2.5 s, torsional 2.0 s gives
                // 2.0 / 2.5 = 0.80.
                if (T1 > 0 && T2 > 0 && T_torsion > 0)
                {
                    double T_min = Math.Min(T1, T2);
                    torsionRatio = T_torsion / T_min;
                    torsionRatioPass = (torsionRatio <= InSeismic.TallTorsionPeriodRatioMax);
                }
            }

            bool modesTransPass = !hasModes || (mode1Trans && mode2Trans);
            // An empty modal table passes here; its checklist row shows WARNING instead.
            bool massPartXYPass = (allModes.Count == 0) || (sumUx >= InSeismic.MinModalMassParticipation && sumUy >= InSeismic.MinModalMassParticipation);

            // --- P-Delta Stability Index (theta) ---
            var pdRows = ComputePDelta(tDrift, tForces, rFactor);
            // This is the maximum over all stories and both directions. With no rows it is 0 and
            // the check passes.
            double maxTheta = pdRows.Count > 0 ? pdRows.Max(r => r.Theta) : 0.0;
            bool noPDPass = (pdRows.Count == 0 || maxTheta <= InSeismic.TallPDeltaStabilityMax);

            // --- Wind Criteria (Service Acceleration Check) ---
            bool hasWindAccel = peakWindAccel > 0.0;
            // The entered peak acceleration is compared directly with the occupancy limit; nothing
            // here is derived from the model.
            bool windAccelPass = !hasWindAccel || peakWindAccel <= serviceAccelLimit;

            // --- Stiffness Multipliers Check ---
            EvaluateModifierAudit(modAudit, modifierModelRaw, out string modAuditStateText, out bool stiffAuditPass);

            // The height ceiling is ANDed separately because no other flag depends on the height.
            bool overallPass = slendernessPass && modesTransPass && torsionRatioPass && massPartXYPass && noPDPass && windAccelPass && stiffAuditPass && !exceeds250m;

            // Sums are fractions, so they are multiplied by 100 to show percent. The slenderness
            // ratio shows 0.00 when Bt was unavailable.
            string summary =
                string.Format(inv, "IS 16700:2023 Tall Building Audit (Ht={0:0.0}m, Ht/Bt={1:0.00}, max theta={2:0.000}, SumUX/UY={3:0.0}%/{4:0.0}%): {5}.",
                    buildingHeightM, slendernessCalc, maxTheta, sumUx * 100.0, sumUy * 100.0, overallPass ? "PASS" : "CHECK FAILURES / WARNINGS");

            // The result status follows overallPass, but every table below is attached in both
            // cases.
            var result = overallPass ? ControlResult.Ok(summary) : ControlResult.Failed(summary);

            // Checklist Table
            var chk = new ResultTable(
                "IS 16700:2023 Tall Concrete Building Compliance Checklist",
                new[] { "Requirement", "IS 16700 Limit", "Observed Value", "Status" });

            // Three outcomes: above the ceiling fails, inside the range is applicable, and
            // anything else is informational only.
            chk.AddRow(
                "Height Applicability",
                "50 m < Ht <= 250 m",
                string.Format(inv, "Ht = {0:0.00} m", buildingHeightM),
                exceeds250m ? "FAIL (> 250 m: Peer Review / Special Study)" : (applicable50m ? "Applicable (Tall Building)" : "INFO (<= 50 m Normal Building)"));

            // The limit text echoes the parsed zone and the raw system string, so the reader can
            // see which slenderness branch was chosen.
            chk.AddRow(
                "Slenderness Ratio (Ht / Bt)",
                string.Format(inv, "<= {0:0.0} ({1}, {2})", slendernessLimit, zone, sysRaw),
                minPlanDimBtM > 0 ? string.Format(inv, "{0:0.00} (Bt = {1:0.00} m)", slendernessCalc, minPlanDimBtM) : "Bt not available",
                minPlanDimBtM <= 0 ? "WARNING" : (slendernessPass ? "PASS" : "FAIL"));

            // The observed text is printed only when at least three modes exist, which matches the
            // WARNING condition.
            chk.AddRow(
                "Mode 1 & Mode 2 Translational",
                "Mode 1 & 2 predominantly translational",
                hasModes ? string.Format(inv, "M1: T={0:0.000}s ({1}), M2: T={2:0.000}s ({3})",
                    T1, mode1Trans ? "Transl." : "Torsional",
                    T2, mode2Trans ? "Transl." : "Torsional") : "Modal table empty",
                !hasModes ? "WARNING" : (modesTransPass ? "PASS" : "FAIL"));

            // The ratio text needs all three periods, but the status depends only on whether a
            // torsional mode was found. With T1 or T2 missing, the status therefore reads PASS.
            chk.AddRow(
                "Torsional Period Ratio",
                "T_torsion <= 0.90 * min(T1, T2)",
                (T_torsion > 0 && T1 > 0 && T2 > 0) ?
                string.Format(inv, "M{0}: {1:0.000}s / {2:0.000}s = {3:0.000}", torsionModeNum, T_torsion, Math.Min(T1, T2), torsionRatio) : "Torsional mode not detected",
                T_torsion <= 0 ? "WARNING" : (torsionRatioPass ? "PASS" : "FAIL"));

            chk.AddRow(
                "Modal Mass Participation",
                "SumUX >= 90% and SumUY >= 90%",
                allModes.Count > 0 ? string.Format(inv, "SumUX = {0:0.0}%, SumUY = {1:0.0}%", sumUx * 100.0, sumUy * 100.0) : "Modal table empty",
                (allModes.Count == 0) ? "WARNING" : (massPartXYPass ? "PASS" : "FAIL"));

            // Theta is shown with the R actually entered; ComputePDelta clamps R to at least 1.
            chk.AddRow(
                "P-Delta Stability Index (theta)",
                "theta = Pu*Delta/(Vu*h*R) <= 0.20",
                pdRows.Count > 0 ? string.Format(inv, "max theta = {0:0.000} (R = {1:0.0})", maxTheta, rFactor) : "No Story Forces/Drifts",
                (pdRows.Count == 0) ? "WARNING" : (noPDPass ? "PASS" : "FAIL"));

            chk.AddRow(
                "Wind Horizontal Acceleration",
                string.Format(inv, "<= {0:0.00} m/s^2 ({1})", serviceAccelLimit, isCommercial ? "Commercial" : "Residential"),
                hasWindAccel ? string.Format(inv, "{0:0.000} m/s^2", peakWindAccel) : "Not supplied (0 = manual/wind tunnel input)",
                !hasWindAccel ? "PENDING" : (windAccelPass ? "PASS" : "FAIL"));

            // Unlike the WARNING statuses above, which all correspond to passing flags, a WARNING
            // here makes overallPass false.
            chk.AddRow(
                "Dual Stiffness Modifiers Audit",
                "Service (0.70/0.90/0.90/0.35) or Ultimate (0.35/0.70/0.70/0.25)",
                modAuditStateText,
                stiffAuditPass ? "PASS" : "WARNING");

            result.AddTable(chk);

            // ETABS Modifier Audit Table
            var tMod = new ResultTable(
                "ETABS Cracked Stiffness Modifier Audit (IS 16700:2023 Dual Model)",
                new[] { "Element Type", "Count", "Model Avg I_eff/Ig", "IS 16700 Serviceability", "IS 16700 Ultimate" });
            
            // The serviceability and ultimate columns are fixed reference numbers printed beside
            // the model averages. Slab averages are reported here but do not feed
            // EvaluateModifierAudit.
            tMod.AddRow("Beams", modAudit.BeamCount.ToString(inv), modAudit.BeamCount > 0 ? modAudit.AvgBeamI.ToString("0.00", inv) : "N/A", (0.70).ToString("0.00", inv), (0.35).ToString("0.00", inv));
            tMod.AddRow("Columns", modAudit.ColCount.ToString(inv), modAudit.ColCount > 0 ? modAudit.AvgColI.ToString("0.00", inv) : "N/A", (0.90).ToString("0.00", inv), (0.70).ToString("0.00", inv));
            tMod.AddRow("Shear Walls", modAudit.WallCount.ToString(inv), modAudit.WallCount > 0 ? modAudit.AvgWallI.ToString("0.00", inv) : "N/A", (0.90).ToString("0.00", inv), (0.70).ToString("0.00", inv));
            tMod.AddRow("Slabs", modAudit.SlabCount.ToString(inv), modAudit.SlabCount > 0 ? modAudit.AvgSlabI.ToString("0.00", inv) : "N/A", (0.35).ToString("0.00", inv), (0.25).ToString("0.00", inv));

            result.AddTable(tMod);

            // P-Delta Table top values
            if (pdRows.Count > 0)
            {
                var tPd = new ResultTable(
                    "Governing P-Delta Stability Index by Story — IS 16700:2023 (Limit theta <= 0.20)",
                    new[] { "Story", "Dir", "Pu (kN)", "Vu (kN)", "Drift (Delta/h)", "theta", "Status" });

                // Shows the ten highest theta values across both directions, so a story can appear
                // twice, once per direction.
                foreach (var r in pdRows.OrderByDescending(x => x.Theta).Take(10))
                {
                    tPd.AddRow(r.Story, r.Direction, r.PuKn.ToString("0.0", inv), r.VuKn.ToString("0.0", inv), r.DriftRatio.ToString("0.0000", inv), r.Theta.ToString("0.000", inv), r.Theta <= InSeismic.TallPDeltaStabilityMax ? "PASS" : "FAIL");
                }
                result.AddTable(tPd);
            }

            result.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // Named outputs are rounded for reporting. The torsion ratio stays 0 when no torsional
            // mode was found, and the wind value is stored unrounded, with 0 meaning not supplied.
            result.Set("inTallHeightM", Math.Round(buildingHeightM, 2));
            result.Set("inTallSlenderness", Math.Round(slendernessCalc, 2));
            result.Set("inTallMaxTheta", Math.Round(maxTheta, 4));
            result.Set("inTallTorsionPeriodRatio", Math.Round(torsionRatio, 3));
            result.Set("inTallSumUx", Math.Round(sumUx, 4));
            result.Set("inTallSumUy", Math.Round(sumUy, 4));
            result.Set("inTallPass", overallPass);
            result.Set("inWindAccelMs2", peakWindAccel);

            return result;
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result that carries its message. If the throw
            // happened inside the inner try, the units were already restored by its finally.
            ctx.Log($"Error in in.tallbuilding: {ex.Message}");
            return ControlResult.Failed("IS 16700 tall building check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Classifies the system by upper-case substring: "MOMENT FRAME ONLY" or "SMRF)" marks a moment
    /// frame with tighter limits. The default "Structural Wall / Dual System (SMRF + Wall)" has
    /// "SMRF +", not "SMRF)", so it takes the wall branch: 8.0, 9.0 or 10.0. Any zone other than IV
    /// or V falls to the last return in each branch.
    /// </summary>
    private static double GetSlendernessLimit(InSeismicZone zone, string sysRaw)
    {
        string s = (sysRaw ?? "").ToUpperInvariant();
        bool momentFrame = s.Contains("MOMENT FRAME ONLY") || s.Contains("SMRF)");

        if (momentFrame)
        {
            if (zone == InSeismicZone.ZoneV) return 4.0;
            if (zone == InSeismicZone.ZoneIV) return 4.0;
            return 5.0;
        }
        else
        {
            if (zone == InSeismicZone.ZoneV) return 8.0;
            if (zone == InSeismicZone.ZoneIV) return 9.0;
            return 10.0;
        }
    }

    /// <summary>
    /// Matches the model's average beam, column and wall modifiers against two sets within ±0.08,
    /// and an empty category never blocks a match. Example: averages 0.35, 0.72, 0.68 match the
    /// ultimate set (0.35/0.70/0.70) but not the service set.
    /// </summary>
    private static void EvaluateModifierAudit(ModifierAudit audit, string expectedRaw, out string stateText, out bool pass)
    {
        // A model without beams, columns or walls passes trivially. Slabs alone do not count,
        // because slab averages play no part in either set.
        if (audit.BeamCount == 0 && audit.ColCount == 0 && audit.WallCount == 0)
        {
            stateText = "No frame/wall objects found";
            pass = true;
            return;
        }

        bool isServiceStiff = (audit.BeamCount == 0 || Math.Abs(audit.AvgBeamI - 0.70) <= 0.08)
                           && (audit.ColCount == 0 || Math.Abs(audit.AvgColI - 0.90) <= 0.08)
                           && (audit.WallCount == 0 || Math.Abs(audit.AvgWallI - 0.90) <= 0.08);

        bool isUltimateStiff = (audit.BeamCount == 0 || Math.Abs(audit.AvgBeamI - 0.35) <= 0.08)
                            && (audit.ColCount == 0 || Math.Abs(audit.AvgColI - 0.70) <= 0.08)
                            && (audit.WallCount == 0 || Math.Abs(audit.AvgWallI - 0.70) <= 0.08);

        string expectedUpper = (expectedRaw ?? "").ToUpperInvariant();
        // An explicit SERVICE or ULTIMATE request applies only when the text lacks AUTO. The
        // default "Auto-Detect (Serviceability or Ultimate)" contains both SERVICE and AUTO, so it
        // reaches the auto branch.
        if (expectedUpper.Contains("SERVICE") && !expectedUpper.Contains("AUTO"))
        {
            pass = isServiceStiff;
            stateText = isServiceStiff ? "Matches IS 16700 Serviceability Model" : "Mismatch with IS 16700 Serviceability (expected 0.70/0.90/0.90)";
        }
        else if (expectedUpper.Contains("ULTIMATE") && !expectedUpper.Contains("AUTO"))
        {
            pass = isUltimateStiff;
            stateText = isUltimateStiff ? "Matches IS 16700 Ultimate Strength Model" : "Mismatch with IS 16700 Ultimate (expected 0.35/0.70/0.70)";
        }
        else
        {
            // Auto mode accepts either set. Averages matching neither, e.g. all 1.0 for uncracked
            // sections, fail and are flagged for review.
            if (isServiceStiff)
            {
                stateText = "Detected: IS 16700 Serviceability Model";
                pass = true;
            }
            else if (isUltimateStiff)
            {
                stateText = "Detected: IS 16700 Ultimate Strength Model";
                pass = true;
            }
            else
            {
                stateText = "Uncracked / Custom modifiers (verify IS 16700 dual models)";
                pass = false;
            }
        }
    }

    /// <summary>
    /// Frame objects are split into beams and columns by design orientation, and area objects into
    /// walls and floors; other orientations are skipped. Each object contributes the mean of its
    /// two bending-inertia modifiers: indices 4 and 5 of the frame modifier array and indices 3 and
    /// 4 (m11, m22) of the area modifier array.
    /// </summary>
    private static ModifierAudit AuditModifiers(CsiETABS.cSapModel sap)
    {
        var audit = new ModifierAudit();
        double sumBI = 0, sumCI = 0, sumWI = 0, sumSI = 0;

        try
        {
            int n = 0;
            string[] names = null;
            // Each object is counted only when both its orientation and its modifier calls return
            // 0, the ETABS success code. Arrays shorter than six entries are skipped so the
            // indexing stays in range.
            if (sap.FrameObj.GetNameList(ref n, ref names) == 0 && names != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    CsiETABS.eFrameDesignOrientation o = CsiETABS.eFrameDesignOrientation.Other;
                    if (sap.FrameObj.GetDesignOrientation(names[i], ref o) == 0)
                    {
                        double[] mods = null;
                        if (sap.FrameObj.GetModifiers(names[i], ref mods) == 0 && mods != null && mods.Length >= 6)
                        {
                            double avgI = 0.5 * (mods[4] + mods[5]);
                            if (o == CsiETABS.eFrameDesignOrientation.Beam)
                            {
                                audit.BeamCount++;
                                sumBI += avgI;
                            }
                            else if (o == CsiETABS.eFrameDesignOrientation.Column)
                            {
                                audit.ColCount++;
                                sumCI += avgI;
                            }
                        }
                    }
                }
            }
        }
        catch { }

        try
        {
            int n = 0;
            string[] names = null;
            if (sap.AreaObj.GetNameList(ref n, ref names) == 0 && names != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    CsiETABS.eAreaDesignOrientation o = CsiETABS.eAreaDesignOrientation.Other;
                    if (sap.AreaObj.GetDesignOrientation(names[i], ref o) == 0)
                    {
                        double[] mods = null;
                        if (sap.AreaObj.GetModifiers(names[i], ref mods) == 0 && mods != null && mods.Length >= 6)
                        {
                            double avgI = 0.5 * (mods[3] + mods[4]);
                            if (o == CsiETABS.eAreaDesignOrientation.Wall)
                            {
                                audit.WallCount++;
                                sumWI += avgI;
                            }
                            else if (o == CsiETABS.eAreaDesignOrientation.Floor)
                            {
                                audit.SlabCount++;
                                sumSI += avgI;
                            }
                        }
                    }
                }
            }
        }
        catch { }

        // Averages are divided only for non-empty categories, so an empty category keeps 0 instead
        // of producing NaN.
        if (audit.BeamCount > 0) audit.AvgBeamI = sumBI / audit.BeamCount;
        if (audit.ColCount > 0) audit.AvgColI = sumCI / audit.ColCount;
        if (audit.WallCount > 0) audit.AvgWallI = sumWI / audit.WallCount;
        if (audit.SlabCount > 0) audit.AvgSlabI = sumSI / audit.SlabCount;

        return audit;
    }

    /// <summary>
    /// Joins gravity axial load, seismic shear and peak drift by story name (case-insensitive) and
    /// computes theta = Pu * drift / (Vu * R). Because drift is already Delta/h, no height term
    /// appears. Example: Pu 50000 kN, drift 0.002, Vu 2000 kN, R 5 gives 100 / 10000 = 0.01.
    /// </summary>
    private static List<PDeltaRow> ComputePDelta(Table driftTable, Table forceTable, double rFactor)
    {
        var rows = new List<PDeltaRow>();
        if (driftTable == null || driftTable.RowCount == 0 || forceTable == null || forceTable.RowCount == 0)
            return rows;

        var gravAxialByStory = ExtractGravityAxialByStory(forceTable);
        // Without any gravity rows no story can be paired, so no stability rows are produced at
        // all.
        if (gravAxialByStory.Count == 0)
        {
            return rows;
        }

        var storyShearX = ExtractSeismicShearByStory(forceTable, true);
        var storyShearY = ExtractSeismicShearByStory(forceTable, false);
        var maxDriftX = ExtractMaxSeismicDriftByStory(driftTable, true);
        var maxDriftY = ExtractMaxSeismicDriftByStory(driftTable, false);

        // R is clamped to at least 1 so an R below 1 cannot inflate theta.
        double usedR = Math.Max(1.0, rFactor);

        // A story is skipped when it lacks a gravity or shear entry, or when its shear is
        // effectively zero, which would otherwise blow up the division.
        foreach (var kv in maxDriftX)
        {
            double pu, vu;
            if (gravAxialByStory.TryGetValue(kv.Key, out pu) && storyShearX.TryGetValue(kv.Key, out vu))
            {
                if (vu > 1.0e-6)
                {
                    double theta = (pu * kv.Value) / (vu * usedR);
                    rows.Add(new PDeltaRow { Story = kv.Key, Direction = "X", PuKn = pu, VuKn = vu, DriftRatio = kv.Value, Theta = theta });
                }
            }
        }

        // The Y pass mirrors the X pass, using the Y drift and VY shear maps, so each story can
        // yield up to two rows.
        foreach (var kv in maxDriftY)
        {
            double pu, vu;
            if (gravAxialByStory.TryGetValue(kv.Key, out pu) && storyShearY.TryGetValue(kv.Key, out vu))
            {
                if (vu > 1.0e-6)
                {
                    double theta = (pu * kv.Value) / (vu * usedR);
                    rows.Add(new PDeltaRow { Story = kv.Key, Direction = "Y", PuKn = pu, VuKn = vu, DriftRatio = kv.Value, Theta = theta });
                }
            }
        }

        return rows;
    }

    /// <summary>
    /// Keeps, for each story, the largest |P| among rows whose case is exactly DEAD or DL, or
    /// contains one of the two listed DL+LL combination texts. Taking the maximum reduces several
    /// matching rows per story to one value.
    /// </summary>
    private static Dictionary<string, double> ExtractGravityAxialByStory(Table forceTable)
    {
        var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        string colStory = FindColumn(forceTable, "Story");
        string colCase = FindColumn(forceTable, "Output Case", "OutputCase", "Load Case/Combo", "Case");
        string colP = FindColumn(forceTable, "P");

        if (colStory == null || colCase == null || colP == null)
            return dict;

        for (int r = 0; r < forceTable.RowCount; r++)
        {
            // Upper-casing the trimmed case name makes the case comparisons case-insensitive.
            string cn = forceTable.Get(r, colCase).Trim().ToUpperInvariant();
            if (cn == "DEAD" || cn == "DL" || cn.Contains("1.5(DL+LL)") || cn.Contains("1.0(DL+LL)"))
            {
                string story = forceTable.Get(r, colStory).Trim();
                double p = Math.Abs(forceTable.GetNumber(r, colP, 0.0));
                // Blank story names and zero axial values are ignored, so such stories never enter
                // the map.
                if (story.Length > 0 && p > 0)
                {
                    double prev;
                    if (!dict.TryGetValue(story, out prev) || p > prev)
                    {
                        dict[story] = p;
                    }
                }
            }
        }
        return dict;
    }

    /// <summary>
    /// For each story, keeps the largest |VX| (isX true) or |VY| among cases that LooksSeismicDir
    /// accepts for that direction.
    /// </summary>
    private static Dictionary<string, double> ExtractSeismicShearByStory(Table forceTable, bool isX)
    {
        var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        string colStory = FindColumn(forceTable, "Story");
        string colCase = FindColumn(forceTable, "Output Case", "OutputCase", "Load Case/Combo", "Case");
        string colForce = FindColumn(forceTable, isX ? "VX" : "VY");

        if (colStory == null || colCase == null || colForce == null)
            return dict;

        for (int r = 0; r < forceTable.RowCount; r++)
        {
            string cn = forceTable.Get(r, colCase).Trim().ToUpperInvariant();
            if (LooksSeismicDir(cn, isX))
            {
                string story = forceTable.Get(r, colStory).Trim();
                double vAbs = Math.Abs(forceTable.GetNumber(r, colForce, 0.0));
                if (story.Length > 0 && vAbs > 0)
                {
                    double prev;
                    if (!dict.TryGetValue(story, out prev) || vAbs > prev)
                    {
                        dict[story] = vAbs;
                    }
                }
            }
        }
        return dict;
    }

    /// <summary>
    /// For each story, keeps the largest |drift| from seismic cases in one direction. When a
    /// Direction column exists, a row counts if its direction is blank or starts with X or Y as
    /// requested. Without that column every seismic row of the matching case counts.
    /// </summary>
    private static Dictionary<string, double> ExtractMaxSeismicDriftByStory(Table driftTable, bool isX)
    {
        var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        string colStory = FindColumn(driftTable, "Story");
        string colCase = FindColumn(driftTable, "Output Case", "OutputCase", "Load Case/Combo", "Case");
        string colDir = FindColumn(driftTable, "Direction");
        string colDrift = FindColumn(driftTable, "Drift", "Max Drift");

        if (colStory == null || colCase == null || colDrift == null)
            return dict;

        string dirKey = isX ? "X" : "Y";
        for (int r = 0; r < driftTable.RowCount; r++)
        {
            string cn = driftTable.Get(r, colCase).Trim().ToUpperInvariant();
            if (LooksSeismicDir(cn, isX))
            {
                // With no Direction column, the requested direction key is used, so the prefix
                // test below always passes.
                string d = colDir != null ? driftTable.Get(r, colDir).Trim().ToUpperInvariant() : dirKey;
                if (d.Length == 0 || d.StartsWith(dirKey, StringComparison.OrdinalIgnoreCase))
                {
                    string story = driftTable.Get(r, colStory).Trim();
                    double dAbs = Math.Abs(driftTable.GetNumber(r, colDrift, 0.0));
                    if (story.Length > 0 && dAbs > 0)
                    {
                        double prev;
                        if (!dict.TryGetValue(story, out prev) || dAbs > prev)
                        {
                            dict[story] = dAbs;
                        }
                    }
                }
            }
        }
        return dict;
    }

    /// <summary>
    /// A case is seismic when it contains EQ or SPEC, or starts with EX, EY, RS or SP. Its
    /// direction then comes from the letters: "EQX" counts for X only, "RSY" for Y only, and a name
    /// such as "EQXY1", which contains both letters but ends in neither, counts for both.
    /// </summary>
    private static bool LooksSeismicDir(string upperCaseName, bool isX)
    {
        if (!(upperCaseName.Contains("EQ") || upperCaseName.StartsWith("EX") || upperCaseName.StartsWith("EY") ||
              upperCaseName.Contains("SPEC") || upperCaseName.StartsWith("RS") || upperCaseName.StartsWith("SP")))
            return false;

        return isX ? (upperCaseName.Contains("X") && !upperCaseName.EndsWith("Y")) : (upperCaseName.Contains("Y") && !upperCaseName.EndsWith("X"));
    }

    /// <summary>
    /// The required columns are Mode, Period, UX and UY; RZ and the Sum columns read as 0 when
    /// absent. Only the first row per mode number is kept, and the list is sorted by mode so index
    /// 0 is the lowest-numbered mode even when rows arrive unordered.
    /// </summary>
    private static List<ModeInfo> ReadModalTable(ControlContext ctx)
    {
        var modes = new List<ModeInfo>();
        try
        {
            Table t = ctx.Etabs.GetTable("Modal Participating Mass Ratios");
            if (t == null || t.RowCount == 0) return modes;

            string colMode = FindColumn(t, "Mode");
            string colPeriod = FindColumn(t, "Period");
            string colUX = FindColumn(t, "UX");
            string colUY = FindColumn(t, "UY");
            string colRZ = FindColumn(t, "RZ");
            string colSumUX = FindColumn(t, "SumUX", "Sum UX");
            string colSumUY = FindColumn(t, "SumUY", "Sum UY");

            if (colMode == null || colPeriod == null || colUX == null || colUY == null)
                return modes;

            HashSet<int> seen = new HashSet<int>();
            for (int r = 0; r < t.RowCount; r++)
            {
                // Non-numeric or missing mode cells read as 0 and are skipped by the next test.
                int mNum = (int)Math.Round(t.GetNumber(r, colMode, 0.0));
                if (mNum <= 0 || seen.Contains(mNum)) continue;
                seen.Add(mNum);
                modes.Add(new ModeInfo
                {
                    Mode = mNum,
                    Period = t.GetNumber(r, colPeriod, 0.0),
                    Ux = t.GetNumber(r, colUX, 0.0),
                    Uy = t.GetNumber(r, colUY, 0.0),
                    Rz = colRZ != null ? t.GetNumber(r, colRZ, 0.0) : 0.0,
                    SumUx = colSumUX != null ? t.GetNumber(r, colSumUX, 0.0) : 0.0,
                    SumUy = colSumUY != null ? t.GetNumber(r, colSumUY, 0.0) : 0.0
                });
            }
        }
        catch { }
        return modes.OrderBy(x => x.Mode).ToList();
    }

    /// <summary>
    /// Reads story names and heights from the Story Definitions table. If that yields nothing, it
    /// falls back to the ETABS story API, and stories with a blank name or non-positive height are
    /// dropped on either path.
    /// </summary>
    private static List<StoryInfo> ReadStories(ControlContext ctx, CsiETABS.cSapModel sap)
    {
        var stories = new List<StoryInfo>();
        try
        {
            Table t = ctx.Etabs.GetTable("Story Definitions");
            if (t != null && t.RowCount > 0)
            {
                string colName = FindColumn(t, "Name", "Story");
                string colHeight = FindColumn(t, "Height", "Story Height");
                if (colName != null && colHeight != null)
                {
                    for (int r = 0; r < t.RowCount; r++)
                    {
                        string name = t.Get(r, colName).Trim();
                        double ht = t.GetNumber(r, colHeight, 0.0);
                        if (name.Length > 0 && ht > 0.0)
                        {
                            stories.Add(new StoryInfo { Name = name, HeightM = ht });
                        }
                    }
                }
            }
        }
        catch { }

        if (stories.Count == 0)
        {
            try
            {
                double baseElev = 0;
                int numStories = 0;
                string[] sNames = null;
                double[] sElevs = null;
                double[] sHeights = null;
                bool[] sIsMaster = null;
                string[] sSimilarTo = null;
                bool[] sSpliceAbove = null;
                double[] sSpliceHeight = null;
                int[] sColor = null;

                if (sap.Story.GetStories_2(ref baseElev, ref numStories, ref sNames, ref sElevs, ref sHeights,
                    ref sIsMaster, ref sSimilarTo, ref sSpliceAbove, ref sSpliceHeight, ref sColor) == 0)
                {
                    if (sNames != null && sHeights != null)
                    {
                        // The API arrays are walked from the last index down, and the i <
                        // sHeights.Length test guards against arrays of different lengths. Order
                        // does not matter to Run, which only sums the heights.
                        for (int i = sNames.Length - 1; i >= 0; i--)
                        {
                            if (!string.IsNullOrWhiteSpace(sNames[i]) && i < sHeights.Length && sHeights[i] > 0.0)
                            {
                                stories.Add(new StoryInfo { Name = sNames[i], HeightM = sHeights[i] });
                            }
                        }
                    }
                }
            }
            catch { }
        }

        return stories;
    }

    /// <summary>
    /// Takes the global X and Y extents of the bounding box of every joint, so the result is the
    /// overall footprint across all levels, not one floor. A side stays 0 unless max exceeds min,
    /// which also covers the case where no coordinate lookup succeeded.
    /// </summary>
    private static void ReadPlanDimensionsM(CsiETABS.cSapModel sap, out double dx, out double dy)
    {
        dx = 0.0; dy = 0.0;
        try
        {
            int n = 0;
            string[] names = null;
            if (sap.PointObj.GetNameList(ref n, ref names) != 0 || names == null || names.Length == 0)
                return;

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            for (int i = 0; i < names.Length; i++)
            {
                double x = 0, y = 0, z = 0;
                if (sap.PointObj.GetCoordCartesian(names[i], ref x, ref y, ref z, "Global") != 0)
                    continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            if (maxX > minX) dx = maxX - minX;
            if (maxY > minY) dy = maxY - minY;
        }
        catch { }
    }

    /// <summary>
    /// Passes the full case-name list to the table display selection. Any failure is ignored,
    /// leaving the user's current selection in place.
    /// </summary>
    private static void SelectAllForOutput(CsiETABS.cSapModel sap)
    {
        try
        {
            int n = 0;
            string[] names = null;
            if (sap.LoadCases.GetNameList(ref n, ref names, default(CsiETABS.eLoadCaseType)) == 0 && names != null && names.Length > 0)
            {
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns null instead of throwing, which ComputePDelta treats as no data.
    /// </summary>
    private static Table SafeGetTable(ControlContext ctx, string tableName)
    {
        try { return ctx.Etabs.GetTable(tableName); }
        catch { return null; }
    }

    /// <summary>
    /// Exact header matches are tried for all candidates before any substring match. For example,
    /// ("Drift", "Max Drift") prefers an exact "Drift" column, and only if none of the names
    /// matches exactly is the first header containing "Drift" (case-insensitive) returned. Returns
    /// null when nothing matches.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates)
            if (t.Has(c)) return c;
        foreach (var cand in candidates)
        {
            string col = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (col != null) return col;
        }
        return null;
    }
}
