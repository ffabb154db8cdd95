using Etabs.Sdk;

namespace Etabs.Plugins.In
{
    /// <summary>Indian code / standard version selector — IS 1893 / IS 456 / IS 13920 / IS 875.</summary>
    public enum InCodeVersion
    {
        /// <summary>Current legally enforceable BIS seismic code (IS 1893 (Part 1):2016).</summary>
        IS_1893_2016,
        /// <summary>Forward-compatibility profile for future BIS code notification (≥ 2025).</summary>
        IS_1893_Future
    }

    /// <summary>India Municipal Corporation / development-authority bye-law jurisdiction.</summary>
    public enum InMunicipalJurisdiction
    {
        /// <summary>National baseline (NBC 2016 + MBBL).</summary>
        National_NBC,
        /// <summary>Brihanmumbai Municipal Corporation (Mumbai DCPR 2034).</summary>
        BMC_Mumbai_DCPR,
        /// <summary>Maharashtra State UDCPR (Pune / Thane / Nagpur / Nashik).</summary>
        Maharashtra_UDCPR,
        /// <summary>Delhi NCR — MCD / DDA (UBBL 2016 + Liquefaction Zones).</summary>
        Delhi_MCD_UBBL,
        /// <summary>Gujarat State GDCR (Ahmedabad / Surat / Vadodara / Gandhinagar).</summary>
        Gujarat_GDCR,
        /// <summary>Chennai / Tamil Nadu CMDA / TNCDBR (Eastern Coastal Cyclonic Zone).</summary>
        TamilNadu_TNCDBR,
        /// <summary>Bengaluru BBMP / Karnataka State.</summary>
        Karnataka_BBMP,
        /// <summary>Hill States & North-East India (Uttarakhand / Himachal / Assam — strict hill town planning).</summary>
        Hill_State_Special
    }

    /// <summary>IS 456:2000 / IS 16700:2023 concrete exposure class by severity of site environment.</summary>
    public enum InExposureClass
    {
        /// <summary>Mild — protects members in non-aggressive environments (arid / dry interiors).</summary>
        Mild,
        /// <summary>Moderate — concrete exposed to moisture, continuous humidity, or alternating wetting.</summary>
        Moderate,
        /// <summary>Severe — harsh coastal / marine spray / deicing salts / sulphate-bearing soils.</summary>
        Severe,
        /// <summary>Very Severe — highly aggressive / contaminated industrial effluents / strong acids.</summary>
        VerySevere,
        /// <summary>Extreme — chemical storage tanks / working platforms exposed to extremely corrosive reagents.</summary>
        Extreme
    }

    /// <summary>Structural member category per IS 456:2000 classification.</summary>
    public enum InMemberType
    {
        /// <summary>
        /// Each member type sets a minimum cover in InConcrete.NominalCoverMm, and the returned
        /// cover is the larger of that floor and the exposure cover.
        /// </summary>
        Slab,
        Beam,
        Column,
        Footing,
        PileCap,
        ShearWall,
        RetainingWall,
        /// <summary>
        /// DiaphragmWall and MatFoundation have no floor there, so they receive the exposure cover
        /// alone.
        /// </summary>
        DiaphragmWall,
        MatFoundation
    }
}
