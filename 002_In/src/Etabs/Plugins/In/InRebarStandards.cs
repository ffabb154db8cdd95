/*
 * Provides rebar section data and anchorage arithmetic. InRebarSpec computes cross-section area
 * and linear weight from a diameter, and InRebar holds an ascending list of standard bar sizes
 * plus helpers for bend deductions, hook extensions, bond stress and development length.
 * Compression development length is derived from the tension value, which in turn uses the
 * bond-stress table, so a change to DesignBondStressPlainMpa moves both lengths.
 */
using System;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// IS 1786:2008 high strength deformed reinforcement registry and IS 456:2000 Cl. 26
    /// development length / anchorage helpers.
    /// </summary>
    public sealed class InRebarSpec
    {
        public int DiaMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double WeightKgPerM { get; private set; }

        /// <summary>
        /// Uses the same formulas as InRebar.AreaMm2 and UnitWeightKgPerM. For 16 mm, area =
        /// π·256/4 ≈ 201.06 mm² and weight = 256/162 ≈ 1.58 kg/m.
        /// </summary>
        public InRebarSpec(int diaMm)
        {
            DiaMm = diaMm;
            AreaMm2 = Math.PI * diaMm * diaMm / 4.0;
            WeightKgPerM = (diaMm * diaMm) / 162.0;
        }
    }

    public static class InRebar
    {
        /// <summary>IS 1786:2008 standard diameters (mm) in ascending order.</summary>
        public static readonly InRebarSpec[] StandardBars = new InRebarSpec[]
        {
            new InRebarSpec(8), new InRebarSpec(10), new InRebarSpec(12), new InRebarSpec(16),
            new InRebarSpec(20), new InRebarSpec(25), new InRebarSpec(28), new InRebarSpec(32)
        };

        public const double EsMpa = 2.0e5;
        public const double GammaMs = 1.15;

        public static double UnitWeightKgPerM(int diaMm)
        {
            return (diaMm * diaMm) / 162.0;
        }

        public static double AreaMm2(int diaMm)
        {
            return Math.PI * diaMm * diaMm / 4.0;
        }

        /// <summary>
        /// Three angle buckets, each inclusive at its upper limit. For a 20 mm bar: 45° gives 20
        /// mm, 90° gives 40 mm, 135° gives 60 mm. Zero or negative angles land in the first bucket.
        /// </summary>
        public static double BendDeductionMm(int diaMm, int angleDeg)
        {
            if (angleDeg <= 45) return 1.0 * diaMm;
            if (angleDeg <= 90) return 2.0 * diaMm;
            return 3.0 * diaMm;
        }

        /// <summary>
        /// The 75 mm floor only governs below 7.5 mm, so every standard bar from 8 mm up gets 10·d
        /// (8 mm → 80 mm, 32 mm → 320 mm).
        /// </summary>
        public static double SeismicHookExtensionMm(int diaMm)
        {
            return Math.Max(10.0 * diaMm, 75.0);
        }

        /// <summary>
        /// IS 456:2000 Cl. 26.2.1.1 design development length (mm, rounded up to 10 mm):
        /// Ld = phi * (0.87 * fy) / (4 * 1.6 * tau_bd). Tau_bd uses the 1.6 bond uplift
        /// factor for high strength deformed bars.
        /// </summary>
        public static double DevelopmentLengthTensionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // Worked example, 16 mm bar, fck 25, fy 500: tau_bd = 1.4, uplifted to 2.24. Stress =
            // 435. Ld = 16·435/(4·2.24) ≈ 776.8, which rounds up to 780 mm.
            double tauBd = DesignBondStressPlainMpa(fckMpa);
            double tauBdHighStrength = 1.6 * tauBd;
            double stressMpa = 0.87 * fyMpa;
            double ldMm = (diaMm * stressMpa) / (4.0 * tauBdHighStrength);
            return Math.Ceiling(ldMm / 10.0) * 10.0;
        }

        /// <summary>IS 456:2000 Cl. 26.2.1.6: compression bars extend Ld/1.25 beyond their point of calculated stress.</summary>
        public static double DevelopmentLengthCompressionMm(int diaMm, double fckMpa, double fyMpa)
        {
            double ldTension = DevelopmentLengthTensionMm(diaMm, fckMpa, fyMpa);
            // Divides the already-rounded tension length and rounds up again. With the 780 mm
            // example, 780/1.25 = 624, giving 630 mm.
            return Math.Ceiling((ldTension / 1.25) / 10.0) * 10.0;
        }

        /// <summary>
        /// The thresholds are inclusive lower bounds: fck 30 gives 1.5 and fck 29.9 gives 1.4.
        /// Anything below 25, including zero or negative grades, gives 1.2.
        /// </summary>
        public static double DesignBondStressPlainMpa(double fckMpa)
        {
            if (fckMpa >= 40) return 1.9;
            if (fckMpa >= 35) return 1.7;
            if (fckMpa >= 30) return 1.5;
            if (fckMpa >= 25) return 1.4;
            return 1.2;
        }

        /// <summary>
        /// Returns the smallest listed size not below the target, so it rounds up rather than to
        /// the closest: 17 gives 20, 8 gives 8. Any target above 32 returns 32.
        /// </summary>
        public static int FindNearestStandardDia(double targetDiaMm)
        {
            for (int i = 0; i < StandardBars.Length; i++)
            {
                if (StandardBars[i].DiaMm >= targetDiaMm)
                    return StandardBars[i].DiaMm;
            }
            return 32;
        }
    }
}
