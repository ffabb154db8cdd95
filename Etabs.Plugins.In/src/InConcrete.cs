using System;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// Exposure category per IS 456:2000 Table 5.
    /// </summary>
    public enum InExposureClass { Mild, Moderate, Severe, VerySevere, Extreme }

    /// <summary>Structural member component for cover selection.</summary>
    public enum InMemberType { Slab, Beam, Column, ShearWall, Footing, PileCap, RetainingWall }

    public static class InConcrete
    {
        public const double GammaMc = 1.50;
        public const double DensityKnPerM3 = 25.0;

        /// <summary>Short-term elastic modulus: Ec = 5000 × sqrt(fck) (IS 456:2000 Clause 6.2.3.1).</summary>
        public static double EcMpa(double fckMpa) => 5000.0 * Math.Sqrt(Math.Max(15.0, fckMpa));

        /// <summary>Modulus of rupture: fcr = 0.7 × sqrt(fck) (IS 456:2000 Clause 6.2.2).</summary>
        public static double FcrMpa(double fckMpa) => 0.7 * Math.Sqrt(Math.Max(15.0, fckMpa));

        /// <summary>Permissible punching shear stress: tc = ks × 0.25 × sqrt(fck) (IS 456:2000 Clause 31.6.3.1).</summary>
        public static double PermissiblePunchingStressMpa(double fckMpa, double betaC)
        {
            // ks is capped at 1.0, so any betaC of 0.5 or more gives full ks. Example: M25 with
            // betaC = 1 gives 1.0 × 0.25 × 5 = 1.25 MPa. Grades below M15 are treated as M15 here
            // and in Ec and fcr above.
            double ks = Math.Min(1.0, 0.5 + betaC);
            return ks * 0.25 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        /// <summary>Minimum grade corresponding to exposure classes under Table 5.</summary>
        public static int MinGradeForExposure(InExposureClass exp)
        {
            switch (exp)
            {
                case InExposureClass.Mild: return 20;
                case InExposureClass.Moderate: return 25;
                case InExposureClass.Severe: return 30;
                case InExposureClass.VerySevere: return 35;
                case InExposureClass.Extreme: return 40;
                // Values outside the enum fall back to the Moderate grade. This matches the
                // Moderate default cover below.
                default: return 25;
            }
        }

        /// <summary>Nominal concrete cover for protection of reinforcement from corrosion and fire (IS 456 Cl 26.4).</summary>
        public static int NominalCoverMm(InExposureClass exp, InMemberType member)
        {
            int baseCover;
            switch (exp)
            {
                case InExposureClass.Mild: baseCover = 20; break;
                case InExposureClass.Moderate: baseCover = 30; break;
                case InExposureClass.Severe: baseCover = 45; break;
                case InExposureClass.VerySevere: baseCover = 50; break;
                case InExposureClass.Extreme: baseCover = 75; break;
                default: baseCover = 30; break;
            }

            // Member-specific minimum covers, never less than the exposure cover
            switch (member)
            {
                // Example: Moderate exposure gives 30 mm, yet a column still takes 40 and a
                // footing 50. Extreme gives 75 for every member type.
                case InMemberType.Slab: return Math.Max(20, baseCover);
                case InMemberType.Beam: return Math.Max(25, baseCover);
                case InMemberType.Column: return Math.Max(40, baseCover);
                case InMemberType.ShearWall: return Math.Max(25, baseCover);
                case InMemberType.Footing: return Math.Max(50, baseCover);
                case InMemberType.PileCap: return Math.Max(75, baseCover);
                case InMemberType.RetainingWall: return Math.Max(45, baseCover);
                default: return baseCover;
            }
        }

        /// <summary>Map string exposure to standard environment class.</summary>
        public static InExposureClass ParseExposure(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InExposureClass.Moderate;
            string r = raw.Trim().ToUpperInvariant();
            // EXTREME and VERY are tested before SEVERE because "VERY SEVERE" contains "SEVERE".
            // Blank or unmatched text returns Moderate.
            if (r.Contains("EXTREME")) return InExposureClass.Extreme;
            if (r.Contains("VERY")) return InExposureClass.VerySevere;
            if (r.Contains("SEVERE")) return InExposureClass.Severe;
            if (r.Contains("MILD")) return InExposureClass.Mild;
            return InExposureClass.Moderate;
        }
    }
}
