using System;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// Standard Indian reinforcement bar metrics per IS 1786 / IS 16700 alignments.
    /// Kg/m = D² / 162, Area = πD²/4.
    /// </summary>
    public sealed class InRebarSpec
    {
        /// <summary>
        /// InRebarSpec values are computed once and must stay in step with UnitWeightKgPerM and
        /// AreaMm2 below, which use the same formulas. Example: 16 mm gives 201.06 mm² and 256 /
        /// 162 = 1.580 kg/m.
        /// </summary>
        public int DiaMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double WeightKgPerM { get; private set; }

        public InRebarSpec(int diaMm)
        {
            DiaMm = diaMm;
            AreaMm2 = System.Math.PI * diaMm * diaMm / 4.0;
            WeightKgPerM = (diaMm * diaMm) / 162.0;
        }
    }

    public static class InRebar
    {
        public const double EsMpa = 200_000.0;
        public const double GammaMs = 1.15;

        // Standard Fe 500/Fe 550 Bar Alignments (D in mm)
        public static readonly InRebarSpec[] StandardBars = new InRebarSpec[]
        {
            new InRebarSpec(8),
            new InRebarSpec(10),
            new InRebarSpec(12),
            new InRebarSpec(16),
            new InRebarSpec(20),
            new InRebarSpec(25),
            new InRebarSpec(28),
            new InRebarSpec(32)
        };

        /// <summary>Nominal standard weight per meter (Kg/m) for Indian rebars.</summary>
        public static double UnitWeightKgPerM(int diaMm) => (diaMm * diaMm) / 162.0;

        /// <summary>Cross-sectional area in mm².</summary>
        public static double AreaMm2(int diaMm) => System.Math.PI * diaMm * diaMm / 4.0;

        /// <summary>
        /// Bend deduction allowance: 1D up to 45°, 2D up to 90°, 3D for larger bend angles.
        /// </summary>
        public static double BendDeductionMm(int diaMm, int angleDeg)
        {
            // 45° displacement deduction: 1D; 90° deduction: 2D; 135°/180° deduction: 3D
            if (angleDeg <= 45) return 1.0 * diaMm;
            // Thresholds are inclusive, so exactly 90° takes 2D. Anything above 90°, including
            // 135° hooks, takes 3D. Negative angles fall into the 1D branch.
            if (angleDeg <= 90) return 2.0 * diaMm;
            return 3.0 * diaMm;
        }

        /// <summary>Minimum seismic tie/stirrup extension length under IS 13920:2016 Clause 7.2.3: 135° hook, max(10D, 75mm).</summary>
        public static double SeismicHookExtensionMm(int diaMm)
        {
            // 10D governs for every bar of 8 mm and up. The 75 mm floor only applies below 7.5 mm.
            return Math.Max(10.0 * diaMm, 75.0);
        }

        /// <summary>Development length of bars in tension per IS 456:2000 Clause 26.2.1 (Ld = φ σs / 4 τbd), rounded up to nearest 10 mm.</summary>
        public static double DevelopmentLengthTensionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // Plain bar bond stress from the grade table, increased by 60% for high-tensile bars
            double bondStressMpa = DesignBondStressPlainMpa(fckMpa);
            double tauBond = 1.6 * bondStressMpa; // High tensile bar bond multiple
            double sigmaS = 0.87 * fyMpa;         // Effective tensile stress of Fe 500/Fe 550
            // Example: 16 mm, M25, Fe 500 gives tau = 1.4 × 1.6 = 2.24 and sigma = 435, so 16 ×
            // 435 / 8.96 = 776.8, rounded up to 780 mm.
            double ldRaw = (diaMm * sigmaS) / (4.0 * tauBond);
            return Math.Ceiling(ldRaw / 10.0) * 10.0; // Round up to the next 10mm increment
        }

        /// <summary>Development length of bars in compression per IS 456:2000 Clause 26.2.1 (Ld = φ σs / 5 τbd), rounded up to nearest 10 mm.</summary>
        public static double DevelopmentLengthCompressionMm(int diaMm, double fckMpa, double fyMpa)
        {
            double ldTension = DevelopmentLengthTensionMm(diaMm, fckMpa, fyMpa);
            // Compression bond is 25% higher, so the tension length is divided by 1.25. This
            // starts from the already rounded tension length, so 780 / 1.25 = 624 rounds up to
            // 630.
            return Math.Ceiling((ldTension / 1.25) / 10.0) * 10.0;
        }

        /// <summary>Design bond stress of plain bars in tension for standard concrete grades (Table 26.2.1.1).</summary>
        public static double DesignBondStressPlainMpa(double fckMpa)
        {
            double fck = fckMpa;
            if (fck >= 40) return 1.9;
            if (fck >= 35) return 1.7;
            if (fck >= 30) return 1.5;
            if (fck >= 25) return 1.4;
            // Any grade below M25, including below M20, returns 1.2. Grades above M40 stay at 1.9.
            return 1.2; // M20
        }

        /// <summary>Find nearest standard rebar size greater than or equal to target diameter.</summary>
        public static int FindNearestStandardDia(double targetDiaMm)
        {
            // Relies on StandardBars being sorted ascending, so the first bar at or above the
            // target is the smallest that fits. Zero or negative targets return 8.
            for (int i = 0; i < StandardBars.Length; i++)
            {
                if (StandardBars[i].DiaMm >= targetDiaMm) return StandardBars[i].DiaMm;
            }
            // Targets above 32 mm return 32, which is smaller than the requested diameter.
            return 32;
        }
    }
}
