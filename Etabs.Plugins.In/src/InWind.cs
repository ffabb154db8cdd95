using System;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// Wind Load Calculation module based on IS 875 (Part 3):2015.
    /// </summary>
    public static class InWind
    {
        /// <summary>Design wind speed Vz = Vb × k1 × k2 × k3 × k4 (Eq 1).</summary>
        public static double DesignWindSpeedMs(double vbMs, double k1, double k2, double k3, double k4)
        {
            return vbMs * k1 * k2 * k3 * k4;
        }

        /// <summary>Wind pressure pz = 0.6 × Vz² N/m² (Eq 9) converted to kN/m².</summary>
        public static double WindPressureKpa(double vzMs)
        {
            // 0.6 × Vz² gives N/m², and dividing by 1000 converts it to kN/m². Example: Vz = 44
            // m/s gives 1.16 kPa.
            return 0.6 * vzMs * vzMs / 1000.0;
        }

        /// <summary>Design wind pressure pd = max(Kd × Ka × Kc × pz, 0.7 × pz) (Eq 2).</summary>
        public static double DesignWindPressureKpa(double pzKpa, double kd, double ka, double kc)
        {
            // The 0.7 floor governs whenever Kd × Ka × Kc is below 0.7, for example 0.9 × 0.8 ×
            // 0.9 = 0.648.
            return Math.Max(kd * ka * kc * pzKpa, 0.7 * pzKpa);
        }
    }
}
