namespace Etabs.Plugins.In
{
    /// <summary>
    /// Pile spacing example: a 600 mm pile needs 1800 mm as a friction pile or 1500 mm when
    /// end-bearing on rock.
    /// </summary>
    public static class InFoundation
    {
        /// <summary>Safe bearing pressure multiplier under seismic loading IS 1893 Clause 6.4.20</summary>
        public static double SbcSeismicMultiplier(InSoilType soil, bool isLiquefiableOrSoftClay)
        {
            // The soft-clay flag overrides the soil type, so even rock gets no increase when the
            // flag is set.
            if (isLiquefiableOrSoftClay || soil == InSoilType.TypeIII_Soft) return 1.00;
            return 1.25; // Safe bearing may be taken 25% greater under seismic evaluations
        }

        /// <summary>Min spacing between pile centers per IS 2911 Part 1/2</summary>
        public static double MinPileSpacingMm(double pileDiaMm, bool isEndBearingOnRock)
        {
            // Min 3.0D for friction piles, 2.5D for end-bearing piles on rock
            return (isEndBearingOnRock ? 2.5 : 3.0) * pileDiaMm;
        }
    }
}
