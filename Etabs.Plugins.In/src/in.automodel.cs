/*
 * Configures an open ETABS model for Indian RC design in one pass and reports the resulting
 * criteria. Run reads form inputs with defaults and derives the seismic, wind, height and
 * stiffness values. It then changes the model in a fixed order: unlock, SI units, materials, load
 * patterns, mass source, combinations, modifiers, and finally the IS 456 design code. Units come
 * first because every helper writes strengths in kN/m2. Patterns come before the mass source and
 * combinations because both refer to DEAD, SDL, LIVE, EQX, EQY, WLX and WLY by name. Helpers catch
 * their own errors and report success through return values or counts, which Run turns into the
 * tables, messages and stored keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Plugins.In;
using Etabs.Sdk;
using ETABSv1;
using Math = System.Math;

/// <summary>
/// in.automodel - One-click Indian model setup and criteria check.
///
/// References:
///   - IS 1893 (Part 1):2016   : Seismic Loading, Table 3 (Zones), Table 9 (SFRS/R), Table 8 (I), Table 10 (Mass Source)
///   - IS 456 (2000)           : RC Design, Cl. 6.2.3.1 (Ec), Table 16 (Durability), Cl. 26.4.2 (Nominal Cover)
///   - IS 1786 (2008)          : Rebar grades
///   - IS 16700 (2023)         : High-Rise (>50m) effective-stiffness modifiers (Service 0.7/0.9/0.9/0.35, Ultimate 0.35/0.7/0.7/0.25)
///   - IS 875 (Part 3)         : Design wind pressure formula Vz = Vb*k1*k2*k3*k4, pz = 0.6 Vz^2 / 1000
/// </summary>
public class InAutoModel : IControl
{
    /// <summary>
    /// Entry point. Any exception that escapes the helpers ends in a Failed result, and model
    /// changes made before the throw stay in place.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var inv = CultureInfo.InvariantCulture;
        try
        {
            // Every later helper works on this single model object; nothing else is shared between
            // them.
            cSapModel sap = ctx.Etabs.SapModel;

            // 0. Unlock Model if Locked
            if (sap.GetModelIsLocked())
            {
                ctx.Log("Unlocking ETABS model for configuration...");
                // The model is unlocked before any property, pattern or combination is written.
                sap.SetModelIsLocked(false);
            }

            // Set model units to SI (kN-m-C) - IS Standard Units
            sap.SetPresentUnits(eUnits.kN_m_C);
            // From here on, SAP API numbers are in kN and m. Strengths in MPa are multiplied by
            // 1000 to get kN/m2, so M30 is written as 30000.
            ctx.Log("Active model units set to SI (kN-m-C).");

            // 1. Resolve Forms Inputs & Codes
            var codeProfile = InCodeVersionProfile.Get(InCodeVersionProfile.Parse(ctx.GetText("CodeVersionProfile", "IS 1893:2016")));
            var munProfile = InMunicipalProfile.Get(InMunicipalProfile.Parse(ctx.GetText("MunicipalProfile", "National (NBC 2016)")));

            // Falls back to 30 when the text has no number or gives a grade below 15.
            double fckPrimary = ParseConcreteGrade(ctx.GetText("PrimaryConcreteGrade", "M30"), 30.0);
            string rebarGradeRaw = ctx.GetText("RebarGrade", "Fe 500D");
            // The raw text is kept as well, because the materials table checks it for "500D"
            // separately from the parsed yield value.
            double fyPrimary = ParseRebarGrade(rebarGradeRaw, 500.0);
            InExposureClass exposure = InConcrete.ParseExposure(ctx.GetText("ExposureClass", "Moderate"));

            // Dynamic Seismic Parameters
            InSeismicZone zone = InSeismic.ParseZone(ctx.GetText("SeismicZone", "Zone III (Z = 0.16)"));
            double zoneZ = InSeismic.ZoneFactorZ(zone);
            InSoilType soil = InSeismic.ParseSoil(ctx.GetText("SoilType", "Type II - Medium Soil"));
            double importanceI = InSeismic.ParseImportanceFactor(ctx.GetText("ImportanceFactor", "1.0 - General Building"));
            InSfrsType sfrs = InSeismic.ParseSfrs(ctx.GetText("SfrsType", "SMRF (R = 5.0)"));
            double responseR = InSeismic.ResponseReductionR(sfrs);

            // Building Height Auto-Detection
            double heightM = ctx.GetNumber("BuildingHeightM", 0.0);
            // A positive form value is used as given. Zero or a negative value switches to reading
            // story heights from the model, and heightDetected records which source was used.
            bool heightDetected = false;
            if (heightM <= 0.0)
            {
                heightM = ReadBuildingHeightM(ctx, sap);
                heightDetected = true;
            }
            // This tall flag drives the stiffness mode, the seismic minimum grade and the IS 16700
            // message further down.
            bool isTallBuilding = heightM > InSeismic.TallBuildingThresholdM;

            // Live Load & Mass Source (IS 1893:2016 Table 10)
            double floorLL = Math.Max(0.0, ctx.GetNumber("FloorLiveLoadKpa", 3.0));
            // A negative live load is clamped to 0 before the mass fraction is derived.
            double llMassFrac = InSeismic.LiveLoadMassFraction(floorLL, false);

            // Wind Parameters (IS 875 Part 3:2015)
            bool includeWind = ctx.GetBool("IncludeWind", true);
            // Only the basic wind speed is clamped at zero; the k and K factors are passed on as
            // entered.
            double vb = Math.Max(0.0, ctx.GetNumber("BasicWindSpeedVb", 44.0));
            double k1 = ctx.GetNumber("WindK1", 1.0);
            double k2 = ctx.GetNumber("WindK2", 1.05);
            double k3 = ctx.GetNumber("WindK3", 1.0);
            double k4 = ctx.GetNumber("WindK4", 1.0);
            double kd = ctx.GetNumber("WindKd", 0.9);
            double ka = ctx.GetNumber("WindKa", 0.8);
            double kc = ctx.GetNumber("WindKc", 0.9);

            // When wind is off, all three wind values stay 0. That is the value reported and
            // stored under inWindVzMs and inWindPdKpa.
            double vz_ms = includeWind ? InWind.DesignWindSpeedMs(vb, k1, k2, k3, k4) : 0.0;
            double pz_kPa = includeWind ? InWind.WindPressureKpa(vz_ms) : 0.0;
            double pd_kPa = includeWind ? InWind.DesignWindPressureKpa(pz_kPa, kd, ka, kc) : 0.0;

            bool includeOrth = ctx.GetBool("IncludeOrthogonal100_30", true);
            bool genCombos = ctx.GetBool("GenerateCombos", true);
            bool applyMods = ctx.GetBool("ApplyModifiers", true);

            string modeRaw = ctx.GetText("StiffnessMode", "Auto (Normal <= 50m / Tall Ultimate > 50m)");
            string modeLabel;
            double beamI, colI, wallI, slabI;
            // The label and the four I-modifiers are fixed here once. The same numbers are reused
            // for the assignment and for the modifiers table.
            ResolveStiffnessModifiers(modeRaw, isTallBuilding, out modeLabel, out beamI, out colI, out wallI, out slabI);

            // 2. Define Indian RC Material Grades in ETABS
            List<string> materials = DefineIndianMaterials(sap, fyPrimary, ctx);

            // 3. Ensure Standard Load Patterns
            List<string> patterns = EnsureLoadPatterns(sap, includeWind, ctx);

            // 4. Configure IS 1893 Mass Source (1.0 DL + 1.0 SDL + LL fraction)
            bool massSourceOk = ConfigureMassSource(sap, llMassFrac, ctx);

            // 5. Generate Indian Load Combinations
            int ulsCount = 0, slsCount = 0;
            if (genCombos)
            {
                // The counts include only combinations that were actually created, so they can be
                // lower than the number of standard definitions.
                GenerateIndianLoadCombinations(sap, includeOrth, includeWind, out ulsCount, out slsCount);
                ctx.Log(string.Format(inv, "Generated {0} ULS and {1} SLS Indian load combinations.", ulsCount, slsCount));
            }

            // 6. Assign Effective Stiffness Modifiers
            ModifierStats modStats = new ModifierStats();
            if (applyMods)
            {
                // When modifiers are skipped, modStats keeps its zero counts and the table shows
                // N/A instead of them.
                modStats = ApplyStiffnessModifiers(sap, beamI, colI, wallI, slabI);
                ctx.Log(string.Format(inv, "Applied {0} stiffness modifiers: {1} beams, {2} columns, {3} walls, {4} slabs.",
                    modeLabel, modStats.Beams, modStats.Columns, modStats.Walls, modStats.Slabs));
            }

            // 7. Set Indian Concrete Design Code (IS 456:2000) in ETABS
            bool codeSet = SetIndianConcreteDesignCode(sap);

            // 8. Durability / Seismic Grade Check & Proof Check Requirement
            int minGradeDurability = InConcrete.MinGradeForExposure(exposure);
            // Zone IV or V, or a tall building, raises the seismic minimum to M25; otherwise it is
            // M20. The durability and seismic minimums are combined by taking the larger. For
            // example, zone V with M20 selected gives a required grade of at least 25, so the
            // check fails.
            int minGradeSeismic = (zone == InSeismicZone.ZoneIV || zone == InSeismicZone.ZoneV || isTallBuilding) ? 25 : 20;
            int minGradeRequired = Math.Max(minGradeDurability, minGradeSeismic);
            bool gradeCheckPass = fckPrimary >= minGradeRequired;

            // A height of zero, meaning nothing was entered or detected, never triggers a proof
            // check, whatever the profile threshold.
            bool proofCheckRequired = heightM > 0.0 && heightM >= munProfile.ProofCheckHeightM;

            // 9. Build Output Table & Results
            ControlResult r = ControlResult.Ok(string.Format(inv,
                "Indian AutoModel complete ({0}, {1}, Zone {2} Z={3:0.00}, R={4:0.0}, I={5:0.0}): {6} materials, {7} ULS + {8} SLS combos, {9} modifiers, IS 456:2000 {10}.",
                codeProfile.CodeName, munProfile.Name, zone, zoneZ, responseR, importanceI,
                materials.Count, ulsCount, slsCount, modeLabel, codeSet ? "set" : "not confirmed"));

            // This criteria table shows the values resolved above with their code clause. The
            // PASS, FAIL or WARNING cells come from the helper return values.
            ResultTable indianTable = new ResultTable("Indian Concrete Project & Seismic Criteria (IS 1893:2016 / IS 456:2000 / IS 16700:2023)",
                new[] { "Parameter", "Value", "Reference / Status" });
            indianTable.AddRow(new object[] { "Code Version Profile", codeProfile.CodeName, codeProfile.StatusNote });
            indianTable.AddRow(new object[] { "Municipal Jurisdiction", munProfile.Name + " (" + munProfile.ByeLaw + ")",
                proofCheckRequired
                    ? "Proof check required >= " + munProfile.ProofCheckHeightM.ToString("0.0", inv) + " m (" + munProfile.ProofCheckingAuthority + ")"
                    : munProfile.Notes });
            indianTable.AddRow(new object[] { "Seismic Zone & Factor Z", zone.ToString() + string.Format(inv, " (Z = {0:0.00})", zoneZ), "IS 1893:2016 Table 3" });
            indianTable.AddRow(new object[] { "Soil Type", soil.ToString(), "IS 1893:2016 Table 4 / Fig. 2" });
            indianTable.AddRow(new object[] { "Importance Factor I", importanceI.ToString("0.0", inv), "IS 1893:2016 Table 8" });
            indianTable.AddRow(new object[] { "SFRS & Response Reduction R", string.Format(inv, "{0} (R = {1:0.0})", sfrs, responseR), "IS 1893:2016 Table 9" });
            indianTable.AddRow(new object[] { "Building Height H", heightM > 0.0 ? string.Format(inv, "{0:0.00} m ({1})", heightM, isTallBuilding ? "Tall > 50 m: IS 16700:2023 applies" : "Normal <= 50 m") : "Not detected (0 m)", heightDetected ? "ETABS Story Definitions" : "Form Input" });
            // When the grade check fails, the status cell names the minimum grade needed, not just
            // the word FAIL.
            indianTable.AddRow(new object[] { "Primary Concrete / Exposure", string.Format(inv, "M{0:0} / {1} (min M{2})", fckPrimary, exposure, minGradeRequired), gradeCheckPass ? "PASS" : "FAIL (Increase grade to >= M" + minGradeRequired + ")" });
            indianTable.AddRow(new object[] { "Nominal Cover (Slab/Beam/Col/Wall)", string.Format(inv, "{0} / {1} / {2} / {3} mm",
                InConcrete.NominalCoverMm(exposure, InMemberType.Slab), InConcrete.NominalCoverMm(exposure, InMemberType.Beam),
                InConcrete.NominalCoverMm(exposure, InMemberType.Column), InConcrete.NominalCoverMm(exposure, InMemberType.ShearWall)),
                "IS 456:2000 Table 16 & Cl. 26.4.2" });
            // The text describes the intended mass source. The status cell shows whether
            // SetMassSource_1 returned 0.
            indianTable.AddRow(new object[] { "Mass Source (IS 1893 Table 10)", string.Format(inv, "1.0 DL + {0:0.00} LL (LL={1:0.0} kPa), 0% Roof LL", llMassFrac, floorLL),
                massSourceOk ? "PASS" : "WARNING (Verify in ETABS Define > Mass Source)" });
            indianTable.AddRow(new object[] { "Concrete Design Code", "IS 456:2000", codeSet ? "PASS" : "WARNING" });
            r.AddTable(indianTable);

            // Materials Table
            ResultTable matTable = new ResultTable("Indian Materials Defined (IS 456:2000 Cl. 6.2.3.1 & IS 1786:2008)",
                new[] { "Material", "Type", "Strength (MPa)", "Ec / Es (MPa)", "Unit Weight (kN/m3)" });
            // Rows come from the fixed grade list, not from the names DefineIndianMaterials
            // reported. A grade whose definition failed still appears here.
            foreach (int fck in new[] { 20, 25, 30, 35, 40, 45, 50, 60 })
            {
                double ec = InConcrete.EcMpa(fck);
                matTable.AddRow(new object[]
                {
                    "M" + fck.ToString(inv), "Concrete (IS 456)", "fck = " + fck.ToString(inv), ec.ToString("0", inv), InConcrete.DensityKnPerM3.ToString("0.0", inv)
                });
            }
            matTable.AddRow(new object[] { "Fe500D", "TMT Rebar (IS 1786)", "fy = 500 / fu = 565", InRebar.EsMpa.ToString("0", inv), "78.5" });
            matTable.AddRow(new object[] { "Fe550D", "TMT Rebar (IS 1786)", "fy = 550 / fu = 600", InRebar.EsMpa.ToString("0", inv), "78.5" });
            // Fe500D and Fe550D are always listed. Fe415 is added when the primary yield is about
            // 415. Plain Fe500 is added only when yield is about 500 and the raw text does not
            // already name 500D.
            if (Math.Abs(fyPrimary - 415.0) < 1.0)
            {
                matTable.AddRow(new object[] { "Fe415", "TMT Rebar (IS 1786)", "fy = 415 / fu = 485", InRebar.EsMpa.ToString("0", inv), "78.5" });
            }
            else if (rebarGradeRaw.IndexOf("500D", StringComparison.OrdinalIgnoreCase) < 0 && Math.Abs(fyPrimary - 500.0) < 1.0)
            {
                matTable.AddRow(new object[] { "Fe500", "TMT Rebar (IS 1786)", "fy = 500 / fu = 545", InRebar.EsMpa.ToString("0", inv), "78.5" });
            }
            r.AddTable(matTable);

            // Wind Table
            ResultTable windTable = new ResultTable("Design Wind Parameters — IS 875 (Part 3):2015",
                new[] { "Parameter", "Formula / Inputs", "Value", "Clause" });
            // Each wind row shows Disabled or N/A when wind is off, and otherwise the inputs used
            // and the computed value.
            windTable.AddRow(new object[] { "Design Wind Speed Vz", includeWind
                ? string.Format(inv, "Vb={0:0.0} * k1={1:0.00} * k2={2:0.00} * k3={3:0.00} * k4={4:0.00}", vb, k1, k2, k3, k4)
                : "Disabled", includeWind ? string.Format(inv, "{0:0.00} m/s", vz_ms) : "N/A", "Cl. 6.3" });
            windTable.AddRow(new object[] { "Wind Pressure pz", includeWind ? "0.6 * Vz^2 / 1000" : "Disabled", includeWind ? string.Format(inv, "{0:0.000} kPa", pz_kPa) : "N/A", "Cl. 7.2" });
            windTable.AddRow(new object[] { "Design Wind Pressure pd", includeWind ? string.Format(inv, "max(Kd={0:0.00} * Ka={1:0.00} * Kc={2:0.00} * pz, 0.7*pz)", kd, ka, kc) : "Disabled", includeWind ? string.Format(inv, "{0:0.000} kPa", pd_kPa) : "N/A", "Cl. 7.2" });
            r.AddTable(windTable);

            // Modifiers Table
            ResultTable modsTable = new ResultTable("Effective Cracked Stiffness Modifiers (" + modeLabel + ")",
                new[] { "Element", "Applied I_eff / Ig", "IS 1893 (<=50m)", "IS 16700 Service / Ultimate (>50m)", "Objects Updated" });
            // The second column is the value that was applied. The IS 1893 and IS 16700 columns
            // are fixed reference constants and do not change with the inputs.
            modsTable.AddRow(new object[] { "Beams", beamI.ToString("0.00", inv), (0.35).ToString("0.00", inv), string.Format(inv, "{0:0.00} / {1:0.00}", 0.70, 0.35), applyMods ? modStats.Beams.ToString(inv) : "N/A" });
            modsTable.AddRow(new object[] { "Columns", colI.ToString("0.00", inv), (0.70).ToString("0.00", inv), string.Format(inv, "{0:0.00} / {1:0.00}", 0.90, 0.70), applyMods ? modStats.Columns.ToString(inv) : "N/A" });
            modsTable.AddRow(new object[] { "Shear Walls", wallI.ToString("0.00", inv), (0.70).ToString("0.00", inv), string.Format(inv, "{0:0.00} / {1:0.00}", 0.90, 0.70), applyMods ? modStats.Walls.ToString(inv) : "N/A" });
            modsTable.AddRow(new object[] { "Slabs", slabI.ToString("0.00", inv), (0.25).ToString("0.00", inv), string.Format(inv, "{0:0.00} / {1:0.00}", 0.35, 0.25), applyMods ? modStats.Slabs.ToString(inv) : "N/A" });
            r.AddTable(modsTable);

            r.AddMessage(string.Format(inv, "Load patterns ensured: {0}. Combinations generated: {1} ULS + {2} SLS (100%+30% orthogonal = {3}, wind = {4}).",
                string.Join(", ", patterns), ulsCount, slsCount, includeOrth ? "ON" : "OFF", includeWind ? "ON" : "OFF"));

            if (isTallBuilding)
            {
                r.AddMessage(string.Format(inv, "IS 16700:2023 TALL BUILDING NOTE (H = {0:0.0} m > 50 m): Dual stiffness models are required — use Serviceability modifiers (0.70/0.90/0.90/0.35) for drift & wind acceleration, and Ultimate modifiers (0.35/0.70/0.70/0.25) for strength design. Run 'in.tallbuilding' after analysis.", heightM));
            }

            // A grade failure is the only condition here that changes the result status to
            // warning.
            if (!gradeCheckPass)
            {
                r.AddMessage(string.Format(inv, "WARNING: Selected primary concrete grade M{0:0} is below the minimum M{1} required for {2} exposure / {3}.", fckPrimary, minGradeRequired, exposure, zone));
                r.Set("Status", "warning");
            }
            // This note appears only when the height was auto-detected and no positive story
            // height was found.
            if (heightDetected && heightM <= 0.0)
            {
                r.AddMessage("NOTE: No story geometry detected in ETABS model yet. Re-run after defining stories to auto-detect tall building status (>50 m).");
            }

            r.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // Persistent parameters for downstream Indian commands
            r.Set("inCodeVersion", codeProfile.CodeName);
            // These keys hold the resolved inputs for later Indian commands. Height and wind speed
            // are rounded to 3 decimals, and design pressure to 4.
            r.Set("inMunicipalProfile", munProfile.Name);
            r.Set("inPrimaryFck", fckPrimary);
            r.Set("inPrimaryFy", fyPrimary);
            r.Set("inSeismicZone", zone.ToString());
            r.Set("inZoneFactorZ", zoneZ);
            r.Set("inSoilType", soil.ToString());
            r.Set("inImportanceI", importanceI);
            r.Set("inSfrs", sfrs.ToString());
            r.Set("inResponseReductionR", responseR);
            r.Set("inHeightM", Math.Round(heightM, 3));
            r.Set("inIsTallBuilding", isTallBuilding);
            r.Set("inStiffnessMode", modeLabel);
            r.Set("inLlMassFraction", llMassFrac);
            r.Set("inWindVbMs", vb);
            r.Set("inWindVzMs", Math.Round(vz_ms, 3));
            r.Set("inWindPdKpa", Math.Round(pd_kPa, 4));
            r.Set("inUlsCombos", ulsCount);
            r.Set("inSlsCombos", slsCount);

            return r;
        }
        catch (Exception ex)
        {
            // The exception message is both logged and placed in the failure result.
            ctx.Log("Error in in.automodel: " + ex.Message);
            return ControlResult.Failed("Indian AutoModel failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Maps the free-text stiffness mode to a label and four I-modifiers. Every branch except
    /// Serviceability sets 0.35/0.70/0.70/0.25, so isTall changes only the label.
    /// </summary>
    private static void ResolveStiffnessModifiers(string modeRaw, bool isTall, out string modeLabel, out double beamI, out double colI, out double wallI, out double slabI)
    {
        // A null mode becomes empty text, and upper-casing makes the keyword tests
        // case-insensitive.
        string mode = (modeRaw ?? "").ToUpperInvariant();
        // SERVICE is tested first, so any text containing it selects serviceability, even if it
        // also says AUTO.
        if (mode.Contains("SERVICE"))
        {
            modeLabel = "IS 16700 Tall Serviceability";
            beamI = 0.70; colI = 0.90; wallI = 0.90; slabI = 0.35;
        }
        else if (mode.Contains("ULTIMATE") && !mode.Contains("AUTO"))
        {
            // ULTIMATE and NORMAL count only without AUTO. The default text "Auto (Normal <= 50m /
            // Tall Ultimate > 50m)" contains all three words, so it falls through to the auto
            // branch.
            modeLabel = "IS 16700 Tall Ultimate";
            beamI = 0.35; colI = 0.70; wallI = 0.70; slabI = 0.25;
        }
        else if (mode.Contains("NORMAL") && !mode.Contains("AUTO"))
        {
            modeLabel = "IS 1893 Normal (<= 50 m)";
            beamI = 0.35; colI = 0.70; wallI = 0.70; slabI = 0.25;
        }
        else
        {
            // Auto mode
            if (isTall)
            {
                // Auto mode picks only the label from the height flag.
                modeLabel = "IS 16700 Tall Ultimate (Auto > 50 m)";
                beamI = 0.35; colI = 0.70; wallI = 0.70; slabI = 0.25;
            }
            else
            {
                modeLabel = "IS 1893 Normal (Auto <= 50 m)";
                beamI = 0.35; colI = 0.70; wallI = 0.70; slabI = 0.25;
            }
        }
    }

    /// <summary>
    /// Defines or overwrites the eight IS 456 concrete grades, two fixed TMT grades and one
    /// optional grade tied to the primary yield. It returns only the names whose calls did not
    /// throw.
    /// </summary>
    private static List<string> DefineIndianMaterials(cSapModel sap, double primaryFy, ControlContext ctx)
    {
        List<string> defined = new List<string>();
        var inv = CultureInfo.InvariantCulture;

        // IS 456:2000 Concrete Grades
        foreach (int fck in new[] { 20, 25, 30, 35, 40, 45, 50, 60 })
        {
            string name = "M" + fck.ToString(inv);
            double ecMpa = InConcrete.EcMpa(fck);
            try
            {
                sap.PropMaterial.SetMaterial(name, eMatType.Concrete, -1, "IS 456:2000 Concrete", "");
                // Ec in MPa is multiplied by 1000 to give kN/m2 in the active units. Poisson ratio
                // is 0.20 and the thermal coefficient is 1e-5.
                sap.PropMaterial.SetMPIsotropic(name, ecMpa * 1000.0, 0.20, 0.00001, 0.0);
                sap.PropMaterial.SetWeightAndMass(name, 1, InConcrete.DensityKnPerM3, 0.0);
                // fck is converted to kN/m2, and the strain limits are 0.002 and 0.0035. One
                // failing grade is logged and skipped, and the loop goes on to the next grade.
                sap.PropMaterial.SetOConcrete(name, fck * 1000.0, false, 0.0, 2, 4, 0.002, 0.0035, 0.0, 0.0, 0.0);
                defined.Add(name);
            }
            catch (Exception ex)
            {
                ctx.Log("Warning defining concrete " + name + ": " + ex.Message);
            }
        }

        // IS 1786:2008 Rebar Grades
        DefineRebar(sap, "Fe500D", 500.0, 565.0, "IS 1786:2008 TMT Fe 500D", defined, ctx);
        DefineRebar(sap, "Fe550D", 550.0, 600.0, "IS 1786:2008 TMT Fe 550D", defined, ctx);
        // About 415 adds Fe415, and about 500 adds plain Fe500. Other values, such as 550, add
        // nothing beyond the two fixed grades.
        if (Math.Abs(primaryFy - 415.0) < 1.0)
        {
            DefineRebar(sap, "Fe415", 415.0, 485.0, "IS 1786:2008 HYSD Fe 415", defined, ctx);
        }
        else if (Math.Abs(primaryFy - 500.0) < 1.0)
        {
            DefineRebar(sap, "Fe500", 500.0, 545.0, "IS 1786:2008 TMT Fe 500", defined, ctx);
        }

        ctx.Log("Indian materials defined: " + string.Join(", ", defined));
        return defined;
    }

    /// <summary>
    /// Creates one rebar material and appends its name to the shared list only if every call
    /// completes without throwing.
    /// </summary>
    private static void DefineRebar(cSapModel sap, string name, double fyMpa, double fuMpa, string notes, List<string> defined, ControlContext ctx)
    {
        try
        {
            sap.PropMaterial.SetMaterial(name, eMatType.Rebar, -1, notes, "");
            // Es is converted from MPa to kN/m2, with Poisson ratio 0.3 and the given thermal
            // coefficient. The unit weight below is 78.5 kN/m3.
            sap.PropMaterial.SetMPIsotropic(name, InRebar.EsMpa * 1000.0, 0.3, 0.00001170, 0.0);
            sap.PropMaterial.SetWeightAndMass(name, 1, 78.5, 0.0);
            // Expected strengths are the nominal values times 1.1, in kN/m2. For Fe500D: fy
            // 500000, fu 565000, fye 550000, fue 621500.
            sap.PropMaterial.SetORebar(name, fyMpa * 1000.0, fuMpa * 1000.0, fyMpa * 1100.0, fuMpa * 1100.0, 1, 1, 0.01, 0.09, false, 0.0);
            defined.Add(name);
        }
        catch (Exception ex)
        {
            ctx.Log("Warning defining rebar " + name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Adds the standard Indian load patterns that are missing and returns every requested name, in
    /// a fixed order, whether it was new or already existed.
    /// </summary>
    private static List<string> EnsureLoadPatterns(cSapModel sap, bool includeWind, ControlContext ctx)
    {
        // Names are compared case-insensitively, so an existing "Dead" counts as DEAD and is not
        // added again.
        HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int cnt = 0; string[] names = null;
            // If listing fails or returns nothing, the set stays empty and an Add is tried for
            // every pattern.
            if (sap.LoadPatterns.GetNameList(ref cnt, ref names) == 0 && names != null)
            {
                for (int i = 0; i < names.Length; i++) { existing.Add(names[i]); }
            }
        }
        catch { }

        List<string> ensured = new List<string>();
        // Only DEAD has a self-weight multiplier of 1, so self weight is counted once and not
        // again in SDL or the other patterns.
        EnsurePattern(sap, existing, ensured, "DEAD", eLoadPatternType.Dead, 1.0);
        EnsurePattern(sap, existing, ensured, "SDL", eLoadPatternType.SuperDead, 0.0);
        EnsurePattern(sap, existing, ensured, "LIVE", eLoadPatternType.Live, 0.0);
        EnsurePattern(sap, existing, ensured, "LIVE_ROOF", eLoadPatternType.Live, 0.0);
        EnsurePattern(sap, existing, ensured, "EQX", eLoadPatternType.Quake, 0.0);
        EnsurePattern(sap, existing, ensured, "EQY", eLoadPatternType.Quake, 0.0);
        if (includeWind)
        {
            EnsurePattern(sap, existing, ensured, "WLX", eLoadPatternType.Wind, 0.0);
            EnsurePattern(sap, existing, ensured, "WLY", eLoadPatternType.Wind, 0.0);
        }

        ctx.Log("Ensured Indian load patterns: " + string.Join(", ", ensured));
        return ensured;
    }

    /// <summary>
    /// Adds one pattern if it is not already in the set. The name then goes into the set, so a
    /// repeated request in the same run is skipped.
    /// </summary>
    private static void EnsurePattern(cSapModel sap, HashSet<string> existing, List<string> ensured, string name, eLoadPatternType type, double selfWtMult)
    {
        if (!existing.Contains(name))
        {
            try
            {
                // Existing patterns are left as they are; their type and multiplier are not
                // changed.
                sap.LoadPatterns.Add(name, type, selfWtMult, true);
                existing.Add(name);
            }
            catch { }
        }
        // Appended even when the pattern already existed, because the list reports what the model
        // should now contain.
        ensured.Add(name);
    }

    /// <summary>
    /// Sets mass to come only from load patterns and returns true only when the API returns 0. A
    /// thrown exception gives false, and Run reports that as WARNING.
    /// </summary>
    private static bool ConfigureMassSource(cSapModel sap, double llMassFrac, ControlContext ctx)
    {
        try
        {
            // LIVE_ROOF is left out, which is how roof live load gets a 0% mass contribution.
            string[] sources = { "DEAD", "SDL", "LIVE" };
            double[] factors = { 1.0, 1.0, llMassFrac };
            bool includeElements = false;
            bool includeMass = false;
            bool includeDefined = true;
            // Element self mass and additional mass are off, and defined patterns are on. This
            // stops DEAD self weight being counted twice as mass.
            int ret = sap.PropMaterial.SetMassSource_1(ref includeElements, ref includeMass, ref includeDefined, sources.Length, ref sources, ref factors);
            if (ret == 0)
            {
                ctx.Log("IS 1893 Table 10 Mass Source set: 1.0 DEAD + 1.0 SDL + " + llMassFrac.ToString("0.00", CultureInfo.InvariantCulture) + " LIVE (0% LIVE_ROOF).");
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Builds the standard combination set and counts ULS and SLS separately. Each count includes
    /// only combinations that CreateCombo reports as created.
    /// </summary>
    private static void GenerateIndianLoadCombinations(cSapModel sap, bool includeOrthogonal100_30, bool includeWind, out int ulsCount, out int slsCount)
    {
        ulsCount = 0; slsCount = 0;
        HashSet<string> exComb = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int cnt = 0; string[] names = null;
            if (sap.RespCombo.GetNameList(ref cnt, ref names) == 0 && names != null)
            {
                for (int i = 0; i < names.Length; i++) { exComb.Add(names[i]); }
            }
        }
        catch { }

        // Both switches are passed to the definition source, which decides the count and names of
        // the combinations.
        var defs = InSeismic.GetStandardCombinations(includeOrthogonal100_30, includeWind);
        foreach (var def in defs)
        {
            // A failed combination is not counted but does not stop the rest.
            if (CreateCombo(sap, exComb, def) == 1)
            {
                if (def.IsUltimate) ulsCount++; else slsCount++;
            }
        }
    }

    /// <summary>
    /// Creates one combination from its factors. It returns 1 on success and 0 if the Add fails or
    /// anything throws.
    /// </summary>
    private static int CreateCombo(cSapModel sap, HashSet<string> existing, InLoadCombination c)
    {
        try
        {
            // A combination that already exists is deleted and rebuilt, so running again replaces
            // its factors instead of adding to them.
            if (existing.Contains(c.Name))
            {
                sap.RespCombo.Delete(c.Name);
            }
            // Type 0 makes a linear additive combination. If creation fails, no cases are added.
            if (sap.RespCombo.Add(c.Name, 0) != 0)
            {
                return 0;
            }
            existing.Add(c.Name);

            eCNameType caseType = eCNameType.LoadCase;
            // The DL factor is applied to both DEAD and SDL. For example, a 1.5 DL combination
            // gets 1.5 on each.
            if (Math.Abs(c.DL) > 1e-9)
            {
                sap.RespCombo.SetCaseList(c.Name, ref caseType, "DEAD", c.DL);
                sap.RespCombo.SetCaseList(c.Name, ref caseType, "SDL", c.DL);
            }
            if (Math.Abs(c.LL) > 1e-9) sap.RespCombo.SetCaseList(c.Name, ref caseType, "LIVE", c.LL);
            if (Math.Abs(c.EQX) > 1e-9) sap.RespCombo.SetCaseList(c.Name, ref caseType, "EQX", c.EQX);
            if (Math.Abs(c.EQY) > 1e-9) sap.RespCombo.SetCaseList(c.Name, ref caseType, "EQY", c.EQY);
            if (Math.Abs(c.WLX) > 1e-9) sap.RespCombo.SetCaseList(c.Name, ref caseType, "WLX", c.WLX);
            if (Math.Abs(c.WLY) > 1e-9) sap.RespCombo.SetCaseList(c.Name, ref caseType, "WLY", c.WLY);
            return 1;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Counts of objects whose modifier assignment returned 0, grouped by element kind.
    /// </summary>
    private sealed class ModifierStats
    {
        public int Beams, Columns, Walls, Slabs;
    }

    /// <summary>
    /// Applies the cracked-section I-modifiers by design orientation and counts the successes.
    /// Frames and areas each have their own try, so an error on frames still lets areas be
    /// processed.
    /// </summary>
    private static ModifierStats ApplyStiffnessModifiers(cSapModel sap, double beamI, double colI, double wallI, double slabI)
    {
        var stats = new ModifierStats();

        // Frames (Beams & Columns)
        try
        {
            // An exception partway through the frame list stops the remaining frames, but the
            // counts reached so far are kept.
            int fcnt = 0; string[] fnames = null;
            if (sap.FrameObj.GetNameList(ref fcnt, ref fnames) == 0 && fnames != null)
            {
                for (int i = 0; i < fnames.Length; i++)
                {
                    string fName = fnames[i];
                    eFrameDesignOrientation orientation = eFrameDesignOrientation.Other;
                    if (sap.FrameObj.GetDesignOrientation(fName, ref orientation) == 0)
                    {
                        // Frames whose orientation cannot be read, or is neither column nor beam
                        // (braces, for example), are left unchanged.
                        if (orientation == eFrameDesignOrientation.Column)
                        {
                            // In the 8-value frame array, slots 5 and 6 are I22 and I33. Area,
                            // shear, torsion, mass and weight stay at 1.
                            double[] mods = { 1, 1, 1, 1, colI, colI, 1, 1 };
                            if (sap.FrameObj.SetModifiers(fName, ref mods, eItemType.Objects) == 0) stats.Columns++;
                        }
                        else if (orientation == eFrameDesignOrientation.Beam)
                        {
                            double[] mods = { 1, 1, 1, 1, beamI, beamI, 1, 1 };
                            if (sap.FrameObj.SetModifiers(fName, ref mods, eItemType.Objects) == 0) stats.Beams++;
                        }
                    }
                }
            }
        }
        catch { }

        // Area Objects (Walls & Slabs)
        try
        {
            // Area objects are listed separately. Only walls and floors are changed, and every
            // other orientation is skipped.
            int acnt = 0; string[] anames = null;
            if (sap.AreaObj.GetNameList(ref acnt, ref anames) == 0 && anames != null)
            {
                for (int i = 0; i < anames.Length; i++)
                {
                    string aName = anames[i];
                    eAreaDesignOrientation orientation = eAreaDesignOrientation.Other;
                    if (sap.AreaObj.GetDesignOrientation(aName, ref orientation) == 0)
                    {
                        if (orientation == eAreaDesignOrientation.Wall)
                        {
                            // Walls get the factor on all six membrane and bending terms, while
                            // shear, mass and weight stay at 1.
                            double[] mods = { wallI, wallI, wallI, wallI, wallI, wallI, 1, 1, 1, 1 };
                            if (sap.AreaObj.SetModifiers(aName, ref mods, eItemType.Objects) == 0) stats.Walls++;
                        }
                        else if (orientation == eAreaDesignOrientation.Floor)
                        {
                            // Slabs keep full membrane stiffness and only their three bending
                            // terms take the slab factor.
                            double[] mods = { 1, 1, 1, slabI, slabI, slabI, 1, 1, 1, 1 };
                            if (sap.AreaObj.SetModifiers(aName, ref mods, eItemType.Objects) == 0) stats.Slabs++;
                        }
                    }
                }
            }
        }
        catch { }

        return stats;
    }

    /// <summary>
    /// Tries the design code names in order and stops at the first one the API accepts with 0. It
    /// returns false if none is accepted.
    /// </summary>
    private static bool SetIndianConcreteDesignCode(cSapModel sap)
    {
        // ETABS versions spell the code name differently, so several spellings are tried.
        string[] codeNames = { "Indian IS 456:2000", "IS 456:2000", "IS 456-2000" };
        foreach (string name in codeNames)
        {
            try
            {
                if (sap.DesignConcrete.SetCode(name) == 0) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Returns the total building height as the sum of positive story heights. It tries the Story
    /// Definitions table, then the story API, and returns 0 if neither gives a positive sum.
    /// </summary>
    private static double ReadBuildingHeightM(ControlContext ctx, cSapModel sap)
    {
        try
        {
            Table t = ctx.Etabs.GetTable("Story Definitions");
            if (t != null && t.RowCount > 0)
            {
                // An exact "Height" column is preferred. Otherwise the first column whose name
                // contains "height", in any case, is used.
                string heightCol = t.Has("Height") ? "Height" : t.Columns.FirstOrDefault(c => c.IndexOf("Height", StringComparison.OrdinalIgnoreCase) >= 0);
                if (heightCol != null)
                {
                    double sum = 0.0;
                    for (int i = 0; i < t.RowCount; i++)
                    {
                        // Missing or non-positive cells add nothing. For example, ten 3.2 m
                        // stories give 32 m.
                        double h = t.GetNumber(i, heightCol, 0.0);
                        if (h > 0.0) sum += h;
                    }
                    if (sum > 0.0) return sum;
                }
            }
        }
        catch { }

        // This fallback runs when the table is missing, has no height column or sums to zero.
        try
        {
            double bh = 0;
            int count = 0; string[] names = null; double[] elevs = null, heights = null;
            bool[] master = null, splice = null;
            string[] simTo = null;
            double[] spliceH = null;
            int[] color = null;
            if (sap.Story.GetStories_2(ref bh, ref count, ref names, ref elevs, ref heights, ref master, ref simTo, ref splice, ref spliceH, ref color) == 0
                && heights != null && heights.Length > 0)
            {
                double sum = 0.0;
                for (int i = 0; i < heights.Length; i++) { if (heights[i] > 0.0) sum += heights[i]; }
                if (sum > 0.0) return sum;
            }
        }
        catch { }

        // 0 means nothing was detected. Run then adds a note and skips the proof-check test.
        return 0.0;
    }

    /// <summary>
    /// Strips every M and parses the rest with invariant culture. "M30" gives 30, and " m 25 "
    /// becomes " 25", which NumberStyles.Any accepts. Blank text, unparsable text or a result below
    /// 15 returns the fallback.
    /// </summary>
    private static double ParseConcreteGrade(string raw, double fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        double val;
        // Surrounding whitespace is tolerated. "M10" parses to 10, which is below 15, so the
        // fallback is returned.
        if (double.TryParse(raw.Trim().ToUpperInvariant().Replace("M", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out val) && val >= 15)
        {
            return val;
        }
        return fallback;
    }

    /// <summary>
    /// Finds the grade by substring, so "Fe 500D", "FE500" and "500" all give 500. Text with no
    /// known grade returns the fallback.
    /// </summary>
    private static double ParseRebarGrade(string raw, double fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        string up = raw.Trim().ToUpperInvariant();
        // 550 is tested before 500, and the first match wins.
        if (up.Contains("550")) return 550.0;
        if (up.Contains("500")) return 500.0;
        if (up.Contains("415")) return 415.0;
        return fallback;
    }
}
