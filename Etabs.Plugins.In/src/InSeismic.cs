using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    /// <summary>Seismic zoning factors under IS 1893:2016 Table 3.</summary>
    public enum InSeismicZone { ZoneII = 2, ZoneIII = 3, ZoneIV = 4, ZoneV = 5 }

    /// <summary>Soil sub-soil type factor Type-I (Rock), Type-II (Medium), Type-III (Soft soil) per Table 8.</summary>
    public enum InSoilType { TypeI_Rock = 1, TypeII_Medium = 2, TypeIII_Soft = 3 }

    /// <summary>Seismic-resistant structural systems per IS 1893:2016 Table 9.</summary>
    public enum InSfrsType { OMRF, SMRF, OrdinaryWall, DuctileWall, DualSMRFWall }

    /// <summary>Fundamental time period formulas per IS 1893:2016 Clause 7.6.</summary>
    public enum InPeriodFormula { BareRCFrame, InfilledOrShearWallFrame }

    public static class InSeismic
    {
        // Seismic Code Limits
        public const double MaxSeismicDriftRatio = 0.004;            // IS 1893:2016 Clause 7.11.1: Lateral drift Cd / H <= 0.004
        /// <summary>
        /// Drift limit above: a 3 m storey may drift at most 0.004 × 3000 = 12 mm.
        /// </summary>
        public const double TorsionDriftRatioLimit = 1.5;           // Cl 7.9.3: Torsional irregularity if max drift > 1.5 × min drift
        public const double ReentrantCornerRatioLimit = 0.15;       // Cl 7.9.4.2: Re-entrant geometric projection > 15% plan dim
        public const double DiaphragmOpeningRatioLimit = 0.5;       // Cl 7.9.4.3: Discontinuous diaphragm opening > 50% of area
        /// <summary>
        /// Example: a storey of 60 kN/mm under one of 100 kN/mm has a ratio of 0.60, which is below
        /// 0.70, so it counts as soft.
        /// </summary>
        public const double SoftStoreyAdjRatio = 0.70;              // Cl 7.10.2.1: Storey stiffness < 70% of above storey
        public const double SoftStoreyAvg3Ratio = 0.80;             // Cl 7.10.2.2: Storey stiffness < 80% of average of 3 above
        public const double MassIrregularityRatio = 1.50;           // Cl 7.10.3.1: Effected seismic mass > 150% of adjacent storey
        public const double VerticalGeomRatio = 1.25;               // Cl 7.10.4: Plan dim > 125% of adjacent storey
        public const double WeakStoreyStrengthRatio = 0.80;         // Cl 7.10.5: Strength < 80% of storey above

        // Tall Building Code Limits (IS 1893:2016 Annex A & IS 875 Part 3)
        public const double TallBuildingThresholdM = 50.0;          // IS 1893:2016 Annex A: Tall building if height > 50m
        /// <summary>
        /// Heights above 50 m and up to 250 m fall under the tall-building limits below.
        /// </summary>
        public const double TallBuildingMaxHeightM = 250.0;         // IS 1893:2016 Annex A: Tall building height <= 250m (else specialized study required)
        public const double TallWindTopDriftRatio = 0.002;          // IS 1893:2016 Annex A: Sway δc_top <= 0.002 × H
        public const double TallWindStoreyDriftRatio = 0.002;       // IS 1893:2016 Annex A: δc_storey <= 0.002 × hs per storey
        /// <summary>
        /// Example: a lateral period of 2.0 s allows a torsional period of up to 1.8 s.
        /// </summary>
        public const double TallTorsionPeriodRatioMax = 0.90;       // IS 1893:2016 Annex A: T_torsional <= 0.90 × T_lateral
        public const double TallPDeltaStabilityMax = 0.2;           // IS 1893:2016 Annex A: Stability Condition θ = (Pz_total × δlat) / (Vb × hs) <= 0.2

        // Tall building wind acceleration limits
        public const double TallWindAccelResidentialMs2 = 0.18;     // Alpha = 0.18 m/s² (Residential)
        public const double TallWindAccelCommercialMs2 = 0.25;      // Alpha = 0.25 m/s² (Commercial)

        // Modes
        public const double MinModalMassParticipation = 0.90;       // IS 1893:2016 Clause 7.7.3: Minimum 90% mass participation

        // Zone factor Z of half of the peak ground Acceleration (Table 3)
        public static double ZoneFactorZ(InSeismicZone zone)
        {
            // Undefined enum values fall back to Zone III's 0.16, the same default that ParseZone
            // returns.
            switch (zone)
            {
                case InSeismicZone.ZoneII: return 0.10;
                case InSeismicZone.ZoneIII: return 0.16;
                case InSeismicZone.ZoneIV: return 0.24;
                case InSeismicZone.ZoneV: return 0.36;
                default: return 0.16;
            }
        }

        /// <summary>Map string zone parameters to standard enum.</summary>
        public static InSeismicZone ParseZone(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InSeismicZone.ZoneIII;
            string r = raw.Trim().ToUpperInvariant();
            // "IV" contains a V, so IV is excluded before V is read as Zone V. III is tested
            // before II because "III" contains "II". A bare "5" is caught last. Blank or unmatched
            // input gives Zone III.
            if (r.Contains("V") && !r.Contains("IV")) return InSeismicZone.ZoneV;
            if (r.Contains("IV") || r.Contains("4")) return InSeismicZone.ZoneIV;
            if (r.Contains("III") || r.Contains("3")) return InSeismicZone.ZoneIII;
            if (r.Contains("II") || r.Contains("2")) return InSeismicZone.ZoneII;
            if (r.Contains("5")) return InSeismicZone.ZoneV;
            return InSeismicZone.ZoneIII;
        }

        /// <summary>Map string soil params to standard enum.</summary>
        public static InSoilType ParseSoil(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InSoilType.TypeII_Medium;
            string r = raw.Trim().ToUpperInvariant();
            if (r.Contains("III") || r.Contains("SOFT") || r.Contains("3")) return InSoilType.TypeIII_Soft;
            if (r.Contains("II") || r.Contains("MED") || r.Contains("2")) return InSoilType.TypeII_Medium;
            if (r.Contains("I") || r.Contains("ROCK") || r.Contains("HARD") || r.Contains("1")) return InSoilType.TypeI_Rock;
            return InSoilType.TypeII_Medium;
        }

        /// <summary>Map building use class to importance factor I.</summary>
        public static double ParseImportanceFactor(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return 1.0;
            string r = raw.Trim().ToUpperInvariant();
            // 1.5 is tested before 1.2, so text matching both classes takes the higher factor.
            // Unmatched text gives the ordinary factor of 1.0.
            if (r.Contains("1.5") || r.Contains("CRITICAL") || r.Contains("HOSPITAL") || r.Contains("LIFELINE")) return 1.5;
            if (r.Contains("1.2") || r.Contains("IMPORTANT") || r.Contains("SCHOOL") || r.Contains("ASSEMBLY")) return 1.2;
            return 1.0;
        }

        /// <summary>Response reduction factor R per Table 9 for standard systems.</summary>
        public static double ResponseReductionR(InSfrsType sfrs)
        {
            switch (sfrs)
            {
                case InSfrsType.OMRF: return 3.0;
                case InSfrsType.SMRF: return 5.0;
                case InSfrsType.OrdinaryWall: return 3.0;
                case InSfrsType.DuctileWall: return 4.0;
                case InSfrsType.DualSMRFWall: return 5.0;
                // Unknown systems get R = 5, the same as SMRF, which is also ParseSfrs's default.
                default: return 5.0;
            }
        }

        /// <summary>Map string lateral system to standard system enum.</summary>
        public static InSfrsType ParseSfrs(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InSfrsType.SMRF;
            string r = raw.Trim().ToUpperInvariant();
            // DUAL is tested first because a dual system name can also contain WALL or ORDINARY.
            // Blank or unmatched input is treated as SMRF.
            if (r.Contains("DUAL")) return InSfrsType.DualSMRFWall;
            if (r.Contains("DUCTILE") && r.Contains("WALL")) return InSfrsType.DuctileWall;
            if (r.Contains("ORDINARY") && r.Contains("WALL")) return InSfrsType.OrdinaryWall;
            if (r.Contains("OMRF") || (r.Contains("ORDINARY") && r.Contains("FRAME"))) return InSfrsType.OMRF;
            return InSfrsType.SMRF;
        }

        /// <summary>Empirical fundamental period per IS 1893:2016 Clause 7.6.2.</summary>
        public static double EmpiricalPeriodTa(double heightM, double baseDimM, InPeriodFormula formula)
        {
            // A non-positive height returns a 0.1 s period instead of zero or NaN.
            if (heightM <= 0) return 0.1;
            if (formula == InPeriodFormula.BareRCFrame)
            {
                // Example: a 30 m bare frame gives 0.075 × 30^0.75 ≈ 0.96 s.
                return 0.075 * Math.Pow(heightM, 0.75);
            }
            else
            {
                // The base dimension is floored at 1 m to avoid dividing by zero. Example: 30 m
                // high on a 20 m base gives 0.09 × 30 / 4.47 ≈ 0.60 s.
                double d = Math.Max(1.0, baseDimM);
                return 0.09 * heightM / Math.Sqrt(d);
            }
        }

        /// <summary>Calculate elastic response Sa/g per IS 1893:2016 Clause 6.4.2 / Fig 2 for standard spectrum.</summary>
        public static double SpectralAccelerationSaByG(double periodS, InSoilType soil, bool isResponseSpectrum)
        {
            // Negative periods are treated as zero.
            double t = Math.Max(0.0, periodS);
            
            // Only the response-spectrum method uses this rising branch below 0.1 s, and it does
            // so for every soil type. It reaches 2.5 at 0.1 s, meeting the plateau. The static
            // method keeps 2.5 down to zero period.
            if (isResponseSpectrum && t < 0.10)
            {
                return 1.0 + 15.0 * t;
            }

            switch (soil)
            {
                case InSoilType.TypeI_Rock:
                    // Each curve is a 2.5 plateau, then a 1/T branch, then a constant beyond 4 s
                    // equal to the branch value at 4 s. For example, 1.36 / 4 = 0.34 for medium
                    // soil.
                    if (t <= 0.40) return 2.5;
                    if (t <= 4.00) return 1.00 / t;
                    return 0.25;

                case InSoilType.TypeII_Medium:
                    if (t <= 0.55) return 2.5;
                    if (t <= 4.00) return 1.36 / t;
                    return 0.34;

                case InSoilType.TypeIII_Soft:
                    if (t <= 0.67) return 2.5;
                    if (t <= 4.00) return 1.67 / t;
                    return 0.4175;

                default:
                    // Unknown soil values use the medium-soil plateau and the 1.36 / T branch at
                    // every period above 0.55 s.
                    return t <= 0.55 ? 2.5 : (1.36 / t);
            }
        }

        /// <summary>Calculate horizontal design seismic base shear coeff Ah under Clause 6.4.2.</summary>
        public static double HorizontalSeismicCoeffAh(InSeismicZone zone, double importanceI, double rFactor, double saByG)
        {
            // Ah = (Z / 2) × (I / R) × (Sa / g)
            return (ZoneFactorZ(zone) / 2.0) * (importanceI / Math.Max(1.0, rFactor)) * saByG;
        }

        /// <summary>Compute percentage of live load to be included as seismic mass per IS 1893 Clause 7.3.2.</summary>
        public static double LiveLoadMassFraction(double liveLoadKpa, bool isRoof)
        {
            // The roof test comes first, so a roof returns zero whatever the live load.
            if (isRoof) return 0.0; // Cl 7.3.2: LL mass not required on roof
            // Exactly 3.0 kN/m² still takes 25%.
            if (liveLoadKpa <= 3.0) return 0.25; // Standard: 25% for LL <= 3 kN/m²
            return 0.50; // Heavier occupancy such as storage/library/classroom: 50%
        }

        /// <summary>Generate standard Indian design load combinations per IS 1893 Section 7 and Annex A.</summary>
        public static List<InLoadCombination> GetStandardCombinations(bool includeOrthogonal100_30, bool includeWind)
        {
            // Order is fixed: base ULS, optional orthogonal ULS, optional wind ULS, then SLS and
            // optional wind SLS. That gives 18 combinations at minimum and 36 with both options.
            var list = new List<InLoadCombination>();

            // ULS — Ultimate Limit State Combinations (Clause 6.3.1.2 / 6.3.1.3)
            list.Add(new InLoadCombination("ULS_1.5(DL+LL)", true, 1.5, 1.5));
            // Sign pairs cover both directions of each seismic case. EQZ stays zero in every
            // combination built here.
            list.Add(new InLoadCombination("ULS_1.2(DL+LL+EQX)", true, 1.2, 1.2, 1.2, 0, 0, 0, 0));
            list.Add(new InLoadCombination("ULS_1.2(DL+LL-EQX)", true, 1.2, 1.2, -1.2, 0, 0, 0, 0));
            list.Add(new InLoadCombination("ULS_1.2(DL+LL+EQY)", true, 1.2, 1.2, 0, 1.2, 0, 0, 0));
            list.Add(new InLoadCombination("ULS_1.2(DL+LL-EQY)", true, 1.2, 1.2, 0, -1.2, 0, 0, 0));
            list.Add(new InLoadCombination("ULS_1.5(DL+EQX)", true, 1.5, 0.0, 1.5, 0, 0, 0, 0));
            list.Add(new InLoadCombination("ULS_1.5(DL-EQX)", true, 1.5, 0.0, -1.5, 0, 0, 0, 0));
            list.Add(new InLoadCombination("ULS_1.5(DL+EQY)", true, 1.5, 0.0, 0, 1.5, 0, 0, 0));
            list.Add(new InLoadCombination("ULS_1.5(DL-EQY)", true, 1.5, 0.0, 0, -1.5, 0, 0, 0));
            // The 0.9 DL cases cover reduced gravity acting against uplift and overturning.
            list.Add(new InLoadCombination("ULS_0.9DL+1.5EQX", true, 0.9, 0.0, 1.5, 0, 0, 0, 0));
            list.Add(new InLoadCombination("ULS_0.9DL-1.5EQX", true, 0.9, 0.0, -1.5, 0, 0, 0, 0));
            list.Add(new InLoadCombination("ULS_0.9DL+1.5EQY", true, 0.9, 0.0, 0, 1.5, 0, 0, 0));
            list.Add(new InLoadCombination("ULS_0.9DL-1.5EQY", true, 0.9, 0.0, 0, -1.5, 0, 0, 0));

            // IS 1893:2016 Clause 7.3.5 (1.0 EQX + 0.3 EQY) orthogonal seismic combinations
            if (includeOrthogonal100_30)
            {
                // The 30% orthogonal factors are pre-multiplied: 0.3 × 1.2 = 0.36 and 0.3 × 1.5 =
                // 0.45. These calls pass eight arguments, so WLY takes its zero default.
                list.Add(new InLoadCombination("ULS_1.2(DL+LL+EQX+0.3EQY)", true, 1.2, 1.2, 1.2, 0.36, 0, 0));
                list.Add(new InLoadCombination("ULS_1.2(DL+LL+EQX-0.3EQY)", true, 1.2, 1.2, 1.2, -0.36, 0, 0));
                list.Add(new InLoadCombination("ULS_1.2(DL+LL+0.3EQX+EQY)", true, 1.2, 1.2, 0.36, 1.2, 0, 0));
                list.Add(new InLoadCombination("ULS_1.2(DL+LL-0.3EQX+EQY)", true, 1.2, 1.2, -0.36, 1.2, 0, 0));
                list.Add(new InLoadCombination("ULS_1.5(DL+EQX+0.3EQY)", true, 1.5, 0.0, 1.5, 0.45, 0, 0));
                list.Add(new InLoadCombination("ULS_1.5(DL+0.3EQX+EQY)", true, 1.5, 0.0, 0.45, 1.5, 0, 0));
            }

            // Wind Combinations if mode includes wind (IS 875 Part 3)
            if (includeWind)
            {
                list.Add(new InLoadCombination("ULS_1.2(DL+LL+WLX)", true, 1.2, 1.2, 0, 0, 0, 1.2, 0));
                list.Add(new InLoadCombination("ULS_1.2(DL+LL-WLX)", true, 1.2, 1.2, 0, 0, 0, -1.2, 0));
                list.Add(new InLoadCombination("ULS_1.2(DL+LL+WLY)", true, 1.2, 1.2, 0, 0, 0, 0, 1.2));
                list.Add(new InLoadCombination("ULS_1.2(DL+LL-WLY)", true, 1.2, 1.2, 0, 0, 0, 0, -1.2));
                list.Add(new InLoadCombination("ULS_1.5(DL+WLX)", true, 1.5, 0.0, 0, 0, 0, 1.5, 0));
                list.Add(new InLoadCombination("ULS_1.5(DL+WLY)", true, 1.5, 0.0, 0, 0, 0, 0, 1.5));
                list.Add(new InLoadCombination("ULS_0.9DL+1.5WLX", true, 0.9, 0.0, 0, 0, 0, 1.5, 0));
                list.Add(new InLoadCombination("ULS_0.9DL+1.5WLY", true, 0.9, 0.0, 0, 0, 0, 0, 1.5));
            }

            // SLS — Serviceability Limit State Combinations (Clause 6.3.2.5)
            list.Add(new InLoadCombination("SLS_1.0(DL+LL)", false, 1.0, 1.0));
            // Seismic and wind service cases use 0.8 when combined with live load and 1.0 without
            // it. All are flagged IsUltimate = false.
            list.Add(new InLoadCombination("SLS_1.0DL+0.8LL+0.8EQX", false, 1.0, 0.8, 0.8, 0, 0, 0, 0));
            list.Add(new InLoadCombination("SLS_1.0DL+0.8LL+0.8EQY", false, 1.0, 0.8, 0, 0.8, 0, 0, 0));
            list.Add(new InLoadCombination("SLS_1.0DL+1.0EQX", false, 1.0, 0.0, 1.0, 0, 0, 0, 0));
            list.Add(new InLoadCombination("SLS_1.0DL+1.0EQY", false, 1.0, 0.0, 0, 1.0, 0, 0, 0));

            if (includeWind)
            {
                list.Add(new InLoadCombination("SLS_1.0DL+0.8LL+0.8WLX", false, 1.0, 0.8, 0, 0, 0, 0.8, 0));
                list.Add(new InLoadCombination("SLS_1.0DL+0.8LL+0.8WLY", false, 1.0, 0.8, 0, 0, 0, 0, 0.8));
                list.Add(new InLoadCombination("SLS_1.0DL+1.0WLX", false, 1.0, 0.0, 0, 0, 0, 1.0, 0));
                list.Add(new InLoadCombination("SLS_1.0DL+1.0WLY", false, 1.0, 0.0, 0, 0, 0, 0, 1.0));
            }

            return list;
        }
    }
}
