/*
 * Checks an isolated pad footing from loads and geometry held in InFoundationInput, and returns an
 * InFoundationResult. Evaluate computes four demand/capacity ratios in turn: service bearing,
 * settlement, seismic bearing with moment, and punching shear. It then adds concrete volume, rebar
 * mass and cost. MaxDc is the largest of the four ratios. Passed also requires at least 50 mm
 * bottom cover. The default rates in Evaluate equal the InCostRates defaults.
 */
using System;
using Com = Etabs.Plugins.In;

namespace EtabsDeltaIn
{
    /// <summary>
    /// Standalone footing / pad check. Demands are derived from a column load and
    /// a footing geometry you enter, not from joint reactions extracted off the
    /// ETABS model.
    /// </summary>
    public sealed class InFoundationInput
    {
        public string Name { get; set; } = "F1";
        public double LengthM { get; set; } = 3.20;
        public double WidthM { get; set; } = 3.20;
        public double ThicknessMm { get; set; } = 650.0;
        public double ColWidthMm { get; set; } = 500.0;
        public double ColDepthMm { get; set; } = 500.0;
        public double FckMpa { get; set; } = 25.0;
        public double FyMpa { get; set; } = 500.0;
        public Com.InExposureClass Exposure { get; set; } = Com.InExposureClass.Moderate;
        public Com.InSoilType SoilType { get; set; } = Com.InSoilType.TypeII_Medium;
        public double PuGravityKn { get; set; } = 2100.0;    // factored gravity axial at the base
        public double PsServiceKn { get; set; } = 1400.0;    // service axial, for bearing
        public double PsSeismicKn { get; set; } = 1550.0;    // seismic-combo axial, for uplift/bearing
        public double MsSeismicKnm { get; set; } = 320.0;    // seismic-combo moment at the base
        public double NetSbcKpa { get; set; } = 200.0;       // geotech SBC at this footing
        public double SubgradeModulusKsKnM3 { get; set; } = 15000.0;
        public double SettlementLimitMm { get; set; } = 25.0;
        /// <summary>
        /// Evaluate doubles this ratio, treating it as steel in two directions, with a 0.002 floor.
        /// </summary>
        public double RebarRatio { get; set; } = 0.0028;     // As/Ac
        public bool IsLiquefiableOrSoftClay { get; set; }
    }

    /// <summary>
    /// Output of Evaluate, pairing each stress or settlement with its limit and ratio; ratios of
    /// 9.99 mean the limit was zero.
    /// </summary>
    public sealed class InFoundationResult
    {
        public string Name { get; set; }
        public double SlsBearingKpa { get; set; }
        public double SlsBearingLimitKpa { get; set; }   // = NetSbcKpa
        public double SlsBearingDc { get; set; }
        public double EstimatedSettlementMm { get; set; }
        public double SlsSettlementDc { get; set; }
        public double SeismicBearingKpa { get; set; }
        public double SeismicBearingLimitKpa { get; set; }   // = NetSbcKpa * soil multiplier
        public double SeismicBearingDc { get; set; }
        public double PunchingStressMpa { get; set; }
        public double PunchingCapacityMpa { get; set; }
        public double PunchingDc { get; set; }
        public double BottomCoverMm { get; set; }
        public double ConcreteVolumeM3 { get; set; }
        public double RebarMassTonnes { get; set; }
        public double CostInr { get; set; }
        public bool Passed { get; set; }
        public double MaxDc { get; set; }
    }

    /// <summary>
    /// Stateless; Evaluate reads only its arguments.
    /// </summary>
    public static class DeltaInFoundation
    {
        /// <summary>
        /// Rates are per cubic metre of concrete and per tonne of steel.
        /// </summary>
        public static InFoundationResult Evaluate(InFoundationInput f, double concreteInrPerM3 = 6500.0, double rebarInrPerTonne = 62000.0)
        {
            // Plan area is floored at 0.25 m² so bearing stays finite for zero-size input.
            double area = Math.Max(0.25, f.LengthM * f.WidthM);
            // Section modulus B·L²/6 assumes the seismic moment acts along LengthM.
            double sectionModulus = f.WidthM * f.LengthM * f.LengthM / 6.0;

            // 1. Service bearing.
            double bearing = f.PsServiceKn / area;
            double dcBearing = f.NetSbcKpa > 1e-6 ? bearing / f.NetSbcKpa : 9.99;

            // 2. Elastic settlement estimate vs subgrade-modulus limit.
            double settlement = bearing / Math.Max(1000.0, f.SubgradeModulusKsKnM3) * 1000.0; // m -> mm
            double dcSettle = f.SettlementLimitMm > 1e-6 ? settlement / f.SettlementLimitMm : 9.99;

            // 3. Seismic bearing, with the liquefaction/soft-clay multiplier applied.
            double multiplier = Com.InFoundation.SbcSeismicMultiplier(f.SoilType, f.IsLiquefiableOrSoftClay);
            // The seismic bearing limit is the net SBC scaled by a multiplier that depends on soil
            // type and the liquefiable or soft-clay flag.
            double seismicLimit = f.NetSbcKpa * multiplier;
            // Uses P/A + M/Z. With the defaults: 1550/10.24 ≈ 151 kPa plus 320/5.46 ≈ 59 kPa gives
            // about 210 kPa.
            double seismicBearing = f.PsSeismicKn / area + (sectionModulus > 1e-6 ? Math.Abs(f.MsSeismicKnm) / sectionModulus : 0.0);
            double dcSeismic = seismicLimit > 1e-6 ? seismicBearing / seismicLimit : 9.99;

            // 4. Punching shear around the column at d/2 (IS 456 Cl. 31.6).
            double cover = Com.InConcrete.NominalCoverMm(f.Exposure, Com.InMemberType.Footing);
            // Effective depth allows 16 mm below the cover and is never taken under 150 mm.
            double d = Math.Max(150.0, f.ThicknessMm - cover - 16.0);
            double colLong = Math.Max(f.ColWidthMm, f.ColDepthMm);
            double colShort = Math.Min(f.ColWidthMm, f.ColDepthMm);
            double colRatio = colLong > 1e-6 ? colShort / colLong : 1.0;
            double tauPerm = Com.InConcrete.PermissiblePunchingStressMpa(f.FckMpa, colRatio);

            // The perimeter is taken at d/2 beyond each column face, so each side length becomes
            // the column dimension plus d.
            double punchPerimeter = 2.0 * (f.ColWidthMm + d) + 2.0 * (f.ColDepthMm + d);
            double punchLoad = Math.Max(f.PuGravityKn, 1.5 * f.PsSeismicKn); // worse factored punching demand this footing must resist
            double colPunchArea = ((f.ColWidthMm + d) / 1000.0) * ((f.ColDepthMm + d) / 1000.0);
            // Soil pressure inside the punching area is deducted, but at least 10 % of the load is
            // kept as punching force.
            double netUpward = Math.Max(0.1 * punchLoad, punchLoad * Math.Max(0.0, 1.0 - colPunchArea / area));
            double tauDemand = netUpward * 1000.0 / Math.Max(1.0, punchPerimeter * d); // N/mm2
            double dcPunch = tauPerm > 1e-6 ? tauDemand / tauPerm : 9.99;

            // 5. Embedment (bottom cover) sanity only - no sizing is automated here.
            double bottomCover = cover;

            // Quantities and cost (informational).
            double volume = area * (f.ThicknessMm / 1000.0);
            // 7.85 converts steel volume in m³ to tonnes. With the defaults: 6.656 m³ × 0.0056 ×
            // 7.85 ≈ 0.29 t, and cost ≈ 43,300 + 18,100, about 61,400 INR.
            double rebar = volume * Math.Max(0.002, f.RebarRatio * 2.0) * 7.85;
            double cost = volume * concreteInrPerM3 + rebar * rebarInrPerTonne;

            double maxDc = Math.Max(dcBearing, dcSettle);
            maxDc = Math.Max(maxDc, dcSeismic);
            maxDc = Math.Max(maxDc, dcPunch);
            // Bottom cover equals the nominal cover lookup, so the 50 mm test depends only on
            // exposure.
            bool passed = maxDc <= 1.0 && bottomCover >= 50.0;

            return new InFoundationResult
            {
                Name = f.Name,
                SlsBearingKpa = bearing,
                SlsBearingLimitKpa = f.NetSbcKpa,
                SlsBearingDc = dcBearing,
                EstimatedSettlementMm = settlement,
                SlsSettlementDc = dcSettle,
                SeismicBearingKpa = seismicBearing,
                SeismicBearingLimitKpa = seismicLimit,
                SeismicBearingDc = dcSeismic,
                PunchingStressMpa = tauDemand,
                PunchingCapacityMpa = tauPerm,
                PunchingDc = dcPunch,
                BottomCoverMm = bottomCover,
                ConcreteVolumeM3 = volume,
                RebarMassTonnes = rebar,
                CostInr = cost,
                MaxDc = maxDc,
                Passed = passed
            };
        }
    }
}
