/*
 * Checks a cantilever or basement retaining wall for one metre run from dashboard inputs and
 * returns a pass or fail result with detail messages. Rankine or at-rest earth pressure,
 * surcharge, water and a pseudo-static seismic increment give lateral forces and moments about the
 * toe. These are set against the self-weight of stem, base slab and heel soil to get factors of
 * safety for sliding and overturning and the toe bearing pressure. The stem is then sized for
 * flexure and shear using the shared rebar and concrete helpers. Any exception is turned into a
 * failed result instead of propagating.
 */
using System;
using Etabs.Plugins.In;
using Etabs.Sdk;

public class InRetainingWall : IControl
{
    /// <summary>
    /// Each input is clamped to a floor, and phi is also capped, so zero or missing entries still
    /// produce finite geometry. The only other guard is the exception handler at the end.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            // 1. Dashboard Inputs Extracted
            string wallType = ctx.GetText("WallType", "Cantilever Retaining Wall (Active Ka)");
            // Basement is detected by a case-insensitive substring anywhere in the wall type text;
            // any other text is treated as a cantilever wall.
            bool isBasement = wallType.IndexOf("Basement", StringComparison.OrdinalIgnoreCase) >= 0;

            double retainedHeightM = Math.Max(1.0, ctx.GetNumber("RetainedHeightM", 4.0));
            double stemThicknessMm = Math.Max(200, ctx.GetNumber("StemThicknessMm", 350));
            double footingWidthM = Math.Max(0.8, ctx.GetNumber("FootingWidthM", 2.6));
            
            InSeismicZone zone = InSeismic.ParseZone(ctx.GetText("SeismicZone", "Zone III (Z = 0.16)"));
            double sbcKPa = Math.Max(40, ctx.GetNumber("SbcKpa", 180));
            double soilGamma = Math.Max(14.0, ctx.GetNumber("SoilGammaKnM3", 18.5));
            double phiDeg = Math.Max(20, Math.Min(42, ctx.GetNumber("PhiDeg", 30)));
            double surchargeKPa = Math.Max(0, ctx.GetNumber("SurchargeKpa", 10));
            // Water depth is measured from the top of the retained soil; the default of 99 m lies
            // below any clamped height, so no water pressure arises unless a depth is given.
            double waterTableM = ctx.GetNumber("WaterTableDepthM", 99.0);
            
            double fck = Math.Max(20, ctx.GetNumber("FckMpa", 30));
            double fy = Math.Max(415, ctx.GetNumber("FyMpa", 500));

            // 2. Soil Pressure Coefficients (Rankine Theory)
            double phiRad = phiDeg * Math.PI / 180.0;
            double ka = (1.0 - Math.Sin(phiRad)) / (1.0 + Math.Sin(phiRad)); // Active Rankine
            double k0 = 1.0 - Math.Sin(phiRad); // At-Rest Jaky's formula
            
            // With phi 30, sin is 0.5, so ka = 1/3 and k0 = 0.5; a basement wall therefore sees
            // 1.5 times the cantilever soil and surcharge force.
            double kStatic = isBasement ? k0 : ka; // Basement walls use At-Rest static soil pressure

            // 3. Lateral Pressure Forces (Static + Seismic Pseudo-static soil coefficient)
            double kh_z = InSeismic.ZoneFactorZ(zone) / 2.0; // Seismic soil pressure coefficient
            // Depends on the zone factor from InSeismic; for example, a Z of 0.16 would give kh_z
            // 0.08 and khSoil 0.06.
            double khSoil = 0.75 * kh_z; // Reduced coefficient for the dynamic soil increment
            
            // A. Soil Static Active Force (Pa): P_soil = 0.5 * K * gamma_s * H^2
            double pSoil_kNm = 0.5 * kStatic * soilGamma * retainedHeightM * retainedHeightM;
            
            // B. Surcharge Uniform Load (Pq): P_q = K * q_s * H
            double pSurcharge_kNm = kStatic * surchargeKPa * retainedHeightM;
            
            // C. Water Pressure (hydrostatic: 0.5 * gamma_w * hw^2)
            double hWater = Math.Max(0.0, retainedHeightM - waterTableM);
            // The constant is 0.5 times a water unit weight of 9.81 kN/m3; hWater is zero whenever
            // the water table lies at or below the retained height.
            double pWater_kNm = 4.905 * hWater * hWater;
            
            // D. Seismic Soil Force (Pae): Incremental dynamic force
            double pSoilSeis_kNm = 0.5 * khSoil * soilGamma * retainedHeightM * retainedHeightM;

            // The seismic total simply adds the dynamic increment on top of the static sum; the
            // two are used for the 1.5 and 1.2 stability limits respectively.
            double totalPressure_ULS = pSoil_kNm + pSurcharge_kNm + pWater_kNm; // Static
            double totalPressure_SLS = totalPressure_ULS + pSoilSeis_kNm; // Seismic SLS stability

            // Overturning Moment about toe at base (Transverse bending of stem)
            double momentOverturn_kNmm = (pSoil_kNm * retainedHeightM / 3.0) + 
                                         (pSurcharge_kNm * retainedHeightM / 2.0) + 
                                         (pWater_kNm * hWater / 3.0);
            // The seismic increment acts at 0.6 H above the base, higher than the H/3 used for the
            // static soil force.
            double momentSeismic_SLS = momentOverturn_kNmm + (pSoilSeis_kNm * 0.6 * retainedHeightM);

            // 4. Foundation/Base Slab Weights & Stability
            double baseThickM = Math.Max(0.35, stemThicknessMm / 1000.0 + 0.05); // Base slab thickness
            // With the defaults (B 2.6, stem 350 mm), toe = 0.65 m, heel = 2.6-0.65-0.35 = 1.6 m
            // and base thickness 0.40 m; the 0.30 m floor on heel can make toe+stem+heel exceed B
            // for narrow footings.
            double toeProjectionM = Math.Max(0.30, footingWidthM * 0.25);
            double heelProjectionM = Math.Max(0.30, footingWidthM - toeProjectionM - (stemThicknessMm / 1000.0));
            
            // Weight of stem and base slab (Concrete: 25 kN/m3) + overlying soil weight
            double wStem = (stemThicknessMm / 1000.0) * retainedHeightM * InConcrete.DensityKnPerM3; // Stem
            double wBase = footingWidthM * baseThickM * InConcrete.DensityKnPerM3; // Footing slab
            // With the defaults: 1.6*4*18.5 + 1.6*10 = 134.4 kN, plus stem 35 and base 26, giving
            // 195.4 kN total.
            double wSoilHeel = heelProjectionM * retainedHeightM * soilGamma + heelProjectionM * surchargeKPa; // Heel soil + surcharge
            double totalWeightKN = wBase + wStem + wSoilHeel;
            
            // Moment of stabilizing forces about toe edge
            double arm_MSoilHeel = footingWidthM - (heelProjectionM / 2.0);
            double arm_MStem = toeProjectionM + (stemThicknessMm / 2000.0);
            double arm_MBase = footingWidthM / 2.0;
            
            // Arms are taken from the toe edge: base at B/2, stem at toe plus half its thickness,
            // heel soil at the heel centre. With the defaults this gives 33.8+28.9+241.9 = 304.6
            // kNm.
            double momentStabilizing_kNmm = (wBase * arm_MBase) + (wStem * arm_MStem) + (wSoilHeel * arm_MSoilHeel);

            // FOS Against Sliding & Overturning (Static & Seismic)
            double frictionCoeff = Math.Tan(0.67 * phiRad); // Base friction coefficient
            double forcesResisting_Static = frictionCoeff * totalWeightKN;
            
            // Denominators are floored at 1 so a near-zero lateral load cannot divide by zero.
            // With the defaults the static sliding FOS is 0.366*195.4/62.7 = 1.14 and the
            // overturning FOS is 304.6/92.4 = 3.30.
            double fosSlideStatic = forcesResisting_Static / Math.Max(1, totalPressure_ULS);
            double fosSlideSeismic = forcesResisting_Static / Math.Max(1, totalPressure_SLS);
            double fosOverturnStatic = momentStabilizing_kNmm / Math.Max(1, momentOverturn_kNmm);
            double fosOverturnSeismic = momentStabilizing_kNmm / Math.Max(1, momentSeismic_SLS);
            
            // Resultant location from toe and eccentricity e = |B/2 - x_r|
            double netStabilizingMoment = momentStabilizing_kNmm - momentOverturn_kNmm;
            // Resultant distance from toe is the net moment over vertical load. With the defaults,
            // (304.6-92.4)/195.4 = 1.09 m, so e = |1.3-1.09| = 0.21 m.
            double resultantFromToe_m = netStabilizingMoment / Math.Max(1, totalWeightKN);
            double eccentricity_m = Math.Abs(footingWidthM / 2.0 - resultantFromToe_m);
            
            // Bearing pressure distribution
            double qToe_kNpm2 = eccentricity_m <= footingWidthM / 6.0
                ? totalWeightKN / footingWidthM * (1.0 + 6.0 * eccentricity_m / footingWidthM)
                : (footingWidthM / 2.0 - eccentricity_m > 0.0
                    ? 2.0 * totalWeightKN / (3.0 * (footingWidthM / 2.0 - eccentricity_m))
                    : double.PositiveInfinity);
            // Within the middle third the trapezoidal formula is used; beyond it the triangular
            // form applies. Once e reaches B/2, q is infinite and the check fails. The default e
            // of 0.21 m is under B/6 = 0.43 m, so q = 75.2*(1+6*0.21/2.6) = 112 kPa and
            // utilisation is 0.62.
            double bearingUtil = qToe_kNpm2 / sbcKPa;

            // 5. Reinforced Concrete Limit State Design (IS 456)
            double mu_kNmm = Math.Max(1.5 * momentOverturn_kNmm, 1.2 * momentSeismic_SLS); // Factored load demand
            // Takes the larger of 1.5 times the static value and 1.2 times the static-plus-seismic
            // value for both moment and shear.
            double vu_kN = Math.Max(1.5 * totalPressure_ULS, 1.2 * totalPressure_SLS);
            
            // Exposure is fixed at Severe here rather than read from input; with the RetainingWall
            // member floor this gives max(45, 45) = 45 mm.
            int coverMm = InConcrete.NominalCoverMm(InExposureClass.Severe, InMemberType.RetainingWall);
            // Effective depth subtracts the cover and a further 8 mm; the default stem gives
            // 350-45-8 = 297 mm.
            double dEffMm = stemThicknessMm - coverMm - 8.0;
            
            // Lever arm factor j = 1 - xu/(2d) approx 0.88
            double leverArmFactor = 0.88;
            // With an assumed lever-arm factor of 0.88, an Mu of 138.7 gives
            // 138.7e6/(0.87*500*0.88*297) = 1220 mm2 per metre.
            double astReqFlexural_mm2 = mu_kNmm * 1e6 / (0.87 * fy * leverArmFactor * dEffMm);
            double astMin_mm2 = 1.2 * stemThicknessMm; // 0.12% gross area for HYSD
            double astProvidedReq = Math.Max(astReqFlexural_mm2, astMin_mm2);
            
            // Bar size switches to 16 mm only above 1200 mm2 per metre; 1220 therefore selects 16
            // mm.
            int dia = (astProvidedReq > 1200) ? 16 : 12;
            // Spacing is rounded down to 25 mm, then clamped to 100-200 mm. For 1220 mm2:
            // 201.06*1000/1220 = 164.8, giving 150 mm.
            int spacing = (int)(Math.Floor(InRebar.AreaMm2(dia) * 1000.0 / astProvidedReq / 25.0) * 25.0);
            spacing = Math.Max(100, Math.Min(200, spacing));
            // Re-checks area after clamping, because forcing spacing up to 100 mm can leave less
            // steel than required. For example, 201.06*1000/150 = 1340 mm2 passes against 1220
            // mm2.
            bool rebarOk = InRebar.AreaMm2(dia) * 1000.0 / spacing >= astProvidedReq;
            
            // Nominal shear stress in N/mm2 over a one-metre strip of width 1000 mm and effective
            // depth d.
            double tauV = vu_kN * 1000.0 / (1000.0 * dEffMm);
            // Demand-to-capacity ratio against a fixed 0.36 MPa that does not vary with fck or
            // steel ratio.
            double cdShear = tauV / 0.36; // Simple capacity

            // Status audit assessment
            bool isStaticStable = fosSlideStatic >= 1.5 && fosOverturnStatic >= 1.5;
            bool isSeismicStable = fosSlideSeismic >= 1.2 && fosOverturnSeismic >= 1.2;
            // Every check must hold at once: static and seismic stability, bearing, stem shear and
            // the provided rebar area.
            bool passed = isStaticStable && isSeismicStable && bearingUtil <= 1.0 && cdShear <= 1.0 && rebarOk;

            string summary = string.Format(inv,
                "India Retaining Wall {0} ({1}, IS 456/IS 1893): H={2:0.00}m, Stem={3:0}mm, Main Rebar T{4}@{5} c/c.",
                passed ? "PASS" : "FAIL", wallType, retainedHeightM, stemThicknessMm, dia, spacing);

            // The headline summary carries the overall verdict; the detail lines added below
            // appear for both pass and fail.
            var result = passed ? ControlResult.Ok(summary) : ControlResult.Failed(summary);
            result.AddMessage(string.Format(inv,
                "Static: FOS_Slide={0:0.00} (>=1.5) | FOS_Overturn={1:0.00} (>=1.5) | qMax={2:0.0}/{3:0.0} kPa ({4:0.00}).",
                fosSlideStatic, fosOverturnStatic, qToe_kNpm2, sbcKPa, bearingUtil));
            result.AddMessage(string.Format(inv,
                "Seismic (Zone {0}, kh={1:0.00}): FOS_Slide={2:0.00} (>=1.2) | FOS_Overturn={3:0.00} (>=1.2).",
                zone, kh_z, fosSlideSeismic, fosOverturnSeismic));
            result.AddMessage(string.Format(inv,
                "Stem ULS: Mu={0:0.0} kNm/m | Vu={1:0.0} kN/m (Shear D/C={2:0.00}) | Main Vertical Rebar: T{3}@{4} c/c (Cover {5} mm).",
                mu_kNmm, vu_kN, cdShear, dia, spacing, coverMm));

            // Two keys are set: a boolean flag and a lowercase "pass" or "fail" status string.
            result.Set("inRetainingWallPass", passed);
            result.Set("Status", passed ? "pass" : "fail");
            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including one from the ctx reads or a helper, becomes a failed result
            // whose text carries the exception message.
            return ControlResult.Failed("in.retainingwall error: " + ex.Message);
        }
    }
}
