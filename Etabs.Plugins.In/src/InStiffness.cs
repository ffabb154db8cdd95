namespace Etabs.Plugins.In
{
    /// <summary>
    /// Cracked section stiffness factors per IS 1893:2016 Cl 7.11 / IS 16700:2023 Annex B.
    /// </summary>
    public static class InStiffness
    {
        // Normal Office / utility RC Buildings (IS 456 Annex C / Clause 6.2.2.2)
        public const double NormalBeamI = 0.35;
        /// <summary>
        /// These factors multiply the gross moment of inertia of each member type.
        /// </summary>
        public const double NormalColumnI = 0.70;
        public const double NormalWallI = 0.70;
        public const double NormalSlabI = 0.25;

        // High-Rise Tall Buildings: Service Loads (for computing T and service drifts)
        public const double TallServiceSlabI = 0.35;
        /// <summary>
        /// Service factors are higher than the ultimate ones. The model is therefore stiffer, so
        /// periods and drifts come out smaller than with the ultimate set.
        /// </summary>
        public const double TallServiceBeamI = 0.70;
        public const double TallServiceColumnI = 0.90;
        public const double TallServiceWallI = 0.90;

        // High-Rise Tall Buildings: Ultimate Strength Design (IS 16700:2023 Cl 5.6.1)
        public const double TallUltimateSlabI = 0.25;
        public const double TallUltimateBeamI = 0.35;
        public const double TallUltimateColumnI = 0.70;
        public const double TallUltimateWallI = 0.70;

        // Backstay Section Model bounds for single-directional core walls (IS 16700:2023 Cl 5.2.7 / Fig 5.2)
        public const double BackstayUpperBoundI = 0.50; // Upper bound: 50% of core gross I
        public const double BackstayLowerBoundI = 0.15; // Lower bound: 15% of core gross I
    }
}
