using System;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// Special ductile detailing parameters based on IS 13920:2016 for Structural Members in Earthquake Zones.
    /// </summary>
    public static class InDuctile
    {
        // beam geometric proportions IS 13920 Clause 6.1
        public const double BeamMinWidthMm = 200.0;              // C6.1.1: b >= 200mm
        public const double BeamMinWidthToDepthRatio = 0.30;      // C6.1.2: b >= 0.3 × D
        public const double BeamMaxRho = 0.025;                   // C6.2.2: Max steel ratio 2.5% (5% at splices)
        public const int BeamMinContinuousBarDiaMm = 12;          // C6.3.2: Min 12mm top & bottom throughout
        public const double BeamMinPositiveToNegativeSupportRatio = 0.5; // C6.3.3: Pos steel min 50% of neg steel

        // column geometric proportions IS 13920 Clause 7.1
        public const double ColumnMinDimMm = 300.0;               // C7.1.1: Min dim 300mm
        public const double ColumnMinAspectRatio = 0.40;          // C7.1.2: Aspect ratio b/D >= 0.4
        public const double ColumnMaxAxialStressFactor = 0.40;    // C7.4.1: Pu <= 0.4 × fck × Ag
        public const double ColumnMinRho = 0.008;                 // C7.4.2: Min 0.8% steel ratio
        public const double ColumnMaxRho = 0.040;                 // C7.4.2: Max 4.0% steel ratio

        // strong-column weak-beam ratios IS 13920 Clause 9.1
        public const double ScwbMinRatio = 1.4;                   // C9.1: Min 1.4 for frames >= 3 storeys

        // Boundary compression edge lengths IS 13920 C15.2.3.3 (Compressive Stress Limits)
        public const double BoundaryElementStartStressFactor = 0.20; // Start boundary edge when stress f_c >= 0.2 f_ck
        /// <summary>
        /// The stop threshold sits below the start threshold. A boundary element that has started
        /// therefore continues until stress drops under 0.15 fck, not 0.2 fck.
        /// </summary>
        public const double BoundaryElementStopStressFactor = 0.15;  // Stop boundary edge when stress f_c < 0.15 f_ck

        /// <summary>Minimum tension steel ratio for beams rho_min = 0.24 × sqrt(fck) / fy (IS 13920 Clause 6.2.1).</summary>
        public static double BeamMinRho(double fckMpa, double fyMpa)
        {
            // fck is floored at 20 MPa and fy at 250 MPa. Example: M25 with Fe 500 gives 0.24 × 5
            // / 500 = 0.0024.
            return 0.24 * Math.Sqrt(Math.Max(20.0, fckMpa)) / Math.Max(250.0, fyMpa);
        }

        /// <summary>Get permissible design shear stress in beam-column junctions tau_adj (IS 13920 Clause 8.3.3).</summary>
        public static double JointShearLimitMpa(double fckMpa, int confinedFaces)
        {
            double sqrtF = Math.Sqrt(Math.Max(20.0, fckMpa));
            // Face counts act as thresholds: 3 faces take the 2-face value, and 0 or negative
            // counts take the lowest. Example for M25: 7.5, 6.0 or 5.0 MPa.
            if (confinedFaces >= 4) return 1.5 * sqrtF; // 4 column faces (e.g. interior)
            if (confinedFaces >= 2) return 1.2 * sqrtF; // 2 column faces (exterior corner)
            return 1.0 * sqrtF; // 1 column or none                               
        }
    }
}
