/*
 * Holds one named load combination as a scale factor per load case plus an ultimate or
 * serviceability flag; InSeismic.GetStandardCombinations builds lists of these.
 */
namespace Etabs.Plugins.In
{
    /// <summary>Design load combination with factors for dead, live, seismic and wind cases.</summary>
    public sealed class InLoadCombination
    {
        public string Name;
        public bool IsUltimate;
        public double DL;
        public double LL;
        public double EQX;
        public double EQY;
        public double EQZ;
        public double WLX;
        public double WLY;

        /// <summary>
        /// Omitted factors default to zero, so only the named cases contribute; a negative factor
        /// such as eqx = -1.2 reverses the load direction.
        /// </summary>
        public InLoadCombination(string name, bool isUlt, double dl, double ll, double eqx = 0.0, double eqy = 0.0, double eqz = 0.0, double wlx = 0.0, double wly = 0.0)
        {
            Name = name;
            IsUltimate = isUlt;
            DL = dl;
            LL = ll;
            EQX = eqx;
            EQY = eqy;
            EQZ = eqz;
            WLX = wlx;
            WLY = wly;
        }
    }
}
