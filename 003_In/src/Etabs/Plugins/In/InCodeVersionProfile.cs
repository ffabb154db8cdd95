/*
 * Holds fixed lookup tables and formulas for Indian concrete design. Profiles for the seismic code
 * version and the municipal jurisdiction are built once in private static dictionaries. Callers
 * reach them only through Get, which falls back to a default entry for an unmapped key, and Parse,
 * which maps free text to a key by keyword. Static helpers give rebar areas, unit weights, bend
 * and hook allowances and development lengths, plus concrete modulus, rupture strength, punching
 * stress, exposure grade and cover. A plain load-combination record carries one factor per load
 * case.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// Code profile configuration mapping active and forward-compatible BIS design standards.
    /// </summary>
    public sealed class InCodeVersionProfile
    {
        public InCodeVersion Version { get; private set; }
        public string CodeName { get; private set; }
        public string ConcreteCode { get; private set; }
        public string DuctileCode { get; private set; }
        public string TallBuildingCode { get; private set; }
        public string WindCode { get; private set; }
        public string StatusNote { get; private set; }

        private InCodeVersionProfile(InCodeVersion version, string codeName, string concreteCode, string ductileCode, string tallCode, string windCode, string statusNote)
        {
            Version = version;
            CodeName = codeName;
            ConcreteCode = concreteCode;
            DuctileCode = ductileCode;
            TallBuildingCode = tallCode;
            WindCode = windCode;
            StatusNote = statusNote;
        }

        /// <summary>
        /// Built once on first use and never changed afterwards. Both entries carry the same
        /// concrete, ductile, tall-building and wind references and differ only in name and status
        /// note.
        /// </summary>
        private static readonly Dictionary<InCodeVersion, InCodeVersionProfile> Profiles = new Dictionary<InCodeVersion, InCodeVersionProfile>
        {
            { InCodeVersion.IS_1893_2016, new InCodeVersionProfile(InCodeVersion.IS_1893_2016, "IS 1893 (Part 1):2016",     "IS 456:2000", "IS 13920:2016", "IS 16700:2023", "IS 875 (Part 3):2015", "Active legally enforceable BIS standard across India (IS 1893:2025 was withdrawn by BIS).") },
            { InCodeVersion.IS_1893_Future, new InCodeVersionProfile(InCodeVersion.IS_1893_Future, "IS 1893 (Future PEHA Revision Profile)", "IS 456:2000", "IS 13920:2016", "IS 16700:2023", "IS 875 (Part 3):2015", "Forward-compatibility profile reserved for future BIS probabilistic seismic code notification.") }
        };

        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile p;
            // A key with no entry, such as an enum value added without a row here, gets the 2016
            // profile rather than null or an exception.
            if (!Profiles.TryGetValue(v, out p)) return Profiles[InCodeVersion.IS_1893_2016];
            return p;
        }

        public static InCodeVersion Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InCodeVersion.IS_1893_2016;
            string u = raw.Trim().ToUpperInvariant();
            // Matching is by substring on the upper-cased text, so "future", "IS 1893:2025" or any
            // text containing 2025 selects the future profile. All other non-blank text selects
            // 2016.
            if (u.Contains("FUTURE") || u.Contains("2025")) return InCodeVersion.IS_1893_Future;
            return InCodeVersion.IS_1893_2016;
        }
    }

    /// <summary>
    /// Municipal structural jurisdiction bye-law profiles guiding building control, plan approval, and structural reporting.
    /// </summary>
    public sealed class InMunicipalProfile
    {
        public InMunicipalJurisdiction Jurisdiction { get; private set; }
        public string Name { get; private set; }
        public string ByeLaw { get; private set; }
        public string ProofCheckingAuthority { get; private set; }
        public double ProofCheckHeightM { get; private set; }      // height threshold triggering compulsory third-party structural review
        public bool MandatoryStructuralAudit { get; private set; }  // requires periodic structural audit
        public string Notes { get; private set; }

        private InMunicipalProfile(InMunicipalJurisdiction j, string name, string byeLaw, string proofAuth, double proofHeightM, bool audit, string notes)
        {
            Jurisdiction = j;
            Name = name;
            ByeLaw = byeLaw;
            ProofCheckingAuthority = proofAuth;
            ProofCheckHeightM = proofHeightM;
            MandatoryStructuralAudit = audit;
            Notes = notes;
        }

        /// <summary>
        /// Keyed by jurisdiction, with one row per listed enum value. Each row repeats its key as
        /// the profile's own Jurisdiction, so the two must be kept in step when a row is edited.
        /// </summary>
        private static readonly Dictionary<InMunicipalJurisdiction, InMunicipalProfile> Map =
            new Dictionary<InMunicipalJurisdiction, InMunicipalProfile>
            {
                { InMunicipalJurisdiction.National_NBC,        new InMunicipalProfile(InMunicipalJurisdiction.National_NBC,        "National (NBC 2016)",                   "NBC 2016 Part 6 + Model Building Bye-Laws (MBBL)",     "IIT / NIT / Empanelled Structural Peer Reviewer", 15.0,  false, "Baseline BIS structural framework applicable nationwide.") },
                { InMunicipalJurisdiction.BMC_Mumbai_DCPR,     new InMunicipalProfile(InMunicipalJurisdiction.BMC_Mumbai_DCPR,     "Mumbai (BMC / MCGM)",                   "Mumbai DCPR 2034",                                     "IIT Bombay / VJTI / BMC Empanelled Peer Reviewer",       24.0,  true,  "Zone III, Vb=44 m/s coastal wind often governs tall towers; podium/backstay & pile foundations common; mandatory periodic structural audit >30 yrs.") },
                { InMunicipalJurisdiction.Maharashtra_UDCPR,   new InMunicipalProfile(InMunicipalJurisdiction.Maharashtra_UDCPR,   "Maharashtra (UDCPR)",                  "Maharashtra UDCPR 2020",                               "IIT Bombay / VNIT Nagpur / COEP / Empanelled Reviewer", 15.0,  true,  "Unified state bye-laws (Pune, Thane, Navi Mumbai, Nagpur); Zones III-IV; mandatory structural audit regime.") },
                { InMunicipalJurisdiction.Delhi_MCD_UBBL,      new InMunicipalProfile(InMunicipalJurisdiction.Delhi_MCD_UBBL,      "Delhi NCR (MCD / DDA)",                 "Unified Building Bye-Laws (UBBL 2016)",                "IIT Delhi / DTU / CBRI / MCD Empanelled Reviewer",       15.0,  false, "Entirely Seismic Zone IV (Z=0.24), Vb=47 m/s; alluvial soil liquefaction verification & strict IS 13920 compliance required.") },
                { InMunicipalJurisdiction.Gujarat_GDCR,        new InMunicipalProfile(InMunicipalJurisdiction.Gujarat_GDCR,        "Gujarat (GDCR)",                        "Gujarat Comprehensive GDCR",                           "IIT Gandhinagar / SVNIT Surat / LDCE / Empanelled Reviewer", 15.0, true,  "Post-Bhuj strict seismic regime (Kutch Zone V, Ahmedabad Zone III); dynamic RSA and IS 13920 strictly enforced.") },
                { InMunicipalJurisdiction.TamilNadu_TNCDBR,    new InMunicipalProfile(InMunicipalJurisdiction.TamilNadu_TNCDBR,    "Tamil Nadu (CMDA / TNCDBR)",            "TNCDBR 2019",                                          "IIT Madras / Anna University / NIT Trichy",              18.3,  false, "Zones II-III; severe eastern coastal cyclonic wind (Vb=50 m/s, k4 up to 1.30); marine clay & coastal corrosion exposure.") },
                { InMunicipalJurisdiction.Karnataka_BBMP,      new InMunicipalProfile(InMunicipalJurisdiction.Karnataka_BBMP,      "Karnataka (BBMP / Bengaluru)",          "BBMP Building Bye-Laws",                               "IISc Bengaluru / NITK Surathkal / Empanelled Reviewer",  15.0,  false, "Zone II (Z=0.10), Vb=33 m/s; strong focus on flat-slab deflection, punching shear, and steel tonnage optimization (kg/sq.ft).") },
                { InMunicipalJurisdiction.Hill_State_Special,  new InMunicipalProfile(InMunicipalJurisdiction.Hill_State_Special,  "Hill & North-East States",              "State Hill Town Planning & Slope Stability Bye-Laws", "IIT Roorkee / IIT Guwahati / IIT Mandi / NIT",           12.0,  false, "Seismic Zones IV-V (Z=0.24-0.36); snow load (IS 875 Part 4) at high elevations; step-back / slope stability & strict cantilever limits.") }
            };

        public static InMunicipalProfile Get(InMunicipalJurisdiction j)
        {
            InMunicipalProfile p;
            // An unmapped jurisdiction falls back to the national baseline profile, so Get never
            // returns null.
            if (!Map.TryGetValue(j, out p)) return Map[InMunicipalJurisdiction.National_NBC];
            return p;
        }

        public static InMunicipalJurisdiction Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InMunicipalJurisdiction.National_NBC;
            string u = raw.Trim().ToUpperInvariant();
            // Test order matters: "UDCPR" contains "DCPR", so plain DCPR counts as Mumbai only
            // when UDCPR is absent. Because this test runs first, text such as "Navi Mumbai UDCPR"
            // still resolves to Mumbai through the MUMBAI keyword.
            if (u.Contains("BMC") || u.Contains("MUMBAI") || (u.Contains("DCPR") && !u.Contains("UDCPR"))) return InMunicipalJurisdiction.BMC_Mumbai_DCPR;
            if (u.Contains("UDCPR") || u.Contains("MAHARASHTRA") || u.Contains("PUNE")) return InMunicipalJurisdiction.Maharashtra_UDCPR;
            if (u.Contains("DELHI") || u.Contains("MCD") || u.Contains("UBBL") || u.Contains("NCR")) return InMunicipalJurisdiction.Delhi_MCD_UBBL;
            if (u.Contains("GUJARAT") || u.Contains("GDCR") || u.Contains("AHMEDABAD") || u.Contains("SURAT")) return InMunicipalJurisdiction.Gujarat_GDCR;
            if (u.Contains("TAMIL") || u.Contains("CHENNAI") || u.Contains("TNCDBR") || u.Contains("CMDA")) return InMunicipalJurisdiction.TamilNadu_TNCDBR;
            if (u.Contains("KARNATAKA") || u.Contains("BBMP") || u.Contains("BENGALURU") || u.Contains("BANGALORE")) return InMunicipalJurisdiction.Karnataka_BBMP;
            if (u.Contains("HILL") || u.Contains("UTTARAKHAND") || u.Contains("HIMACHAL") || u.Contains("ASSAM") || u.Contains("GUWAHATI")) return InMunicipalJurisdiction.Hill_State_Special;
            // Blank or unrecognised text lands here, the same default that Get uses.
            return InMunicipalJurisdiction.National_NBC;
        }
    }

    // -----------------------------------------------------------------------
    // CORE INDIAN STRUCTURAL REINFORCEMENT & MATERIAL SPECIFICATION LIBRARY
    // -----------------------------------------------------------------------

    public sealed class InRebarSpec
    {
        /// <summary>
        /// Holds the bar diameter, cross-section area and unit weight for one bar, with area and
        /// weight worked out once in the constructor.
        /// </summary>
        public int DiaMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double WeightKgPerM { get; private set; }
        public InRebarSpec(int diaMm)
        {
            DiaMm = diaMm;
            AreaMm2 = Math.PI * diaMm * diaMm / 4.0;
            // Unit weight d²/162 kg/m, for example 16 mm gives 256/162 ≈ 1.58 kg/m. It gives the
            // same value as InRebar.UnitWeightKgPerM.
            WeightKgPerM = ((double)diaMm * diaMm) / 162.0;
        }
    }

    /// <summary>
    /// Stateless rebar helpers. Every length is in millimetres and every stress in MPa.
    /// </summary>
    public static class InRebar
    {
        public const double EsMpa = 200000.0;
        public const double GammaMs = 1.15;

        public static double UnitWeightKgPerM(int diaMm) { return ((double)diaMm * diaMm) / 162.0; }
        public static double AreaMm2(int diaMm) { return Math.PI * diaMm * diaMm / 4.0; }

        /// <summary>
        /// Steps by bend angle with inclusive bounds. Up to 45° deducts 1 diameter and up to 90°
        /// deducts 2, so a 90° bend on a 12 mm bar deducts 24 mm. Anything larger deducts 3
        /// diameters.
        /// </summary>
        public static double BendDeductionMm(int diaMm, int angleDeg)
        {
            if (angleDeg <= 45) return 1.0 * diaMm;
            if (angleDeg <= 90) return 2.0 * diaMm;
            return 3.0 * diaMm;
        }

        /// <summary>
        /// Ten diameters with a 75 mm floor: 8 mm gives 80 mm, while 6 mm would give 60 and is
        /// raised to 75.
        /// </summary>
        public static double SeismicHookExtensionMm(int diaMm) { return Math.Max(10.0 * diaMm, 75.0); }

        /// <summary>
        /// Ld = φ·0.87fy / (4·τbd), with the plain-bar bond stress raised by 1.6 and the result
        /// rounded up to the next 10 mm. Example for 16 mm, fck 25, Fe 500: τbd = 1.4 × 1.6 = 2.24,
        /// then 16 × 435 / 8.96 ≈ 776.8, which rounds to 780 mm.
        /// </summary>
        public static double DevelopmentLengthTensionMm(int diaMm, double fckMpa, double fyMpa)
        {
            double bondStress = DesignBondStressPlainMpa(fckMpa);
            double bondHighYield = bondStress * 1.6;
            double tensileStress = 0.87 * fyMpa;
            return Math.Ceiling((diaMm * tensileStress / (4.0 * bondHighYield)) / 10.0) * 10.0;
        }

        public static double DevelopmentLengthCompressionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // Divides the already rounded tension length by 1.25 and rounds up again. 780 mm gives
            // 624, which becomes 630 mm.
            return Math.Ceiling((DevelopmentLengthTensionMm(diaMm, fckMpa, fyMpa) / 1.25) / 10.0) * 10.0;
        }

        /// <summary>
        /// The thresholds are inclusive lower bounds on fck. Any grade below 25, including zero or
        /// negative input, gets 1.2 MPa, and any grade of 40 or above is capped at 1.9.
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
        /// Kept in ascending diameter order, which FindNearestStandardDia needs for its first match
        /// to be the smallest bar that fits.
        /// </summary>
        public static readonly InRebarSpec[] StandardBars = new InRebarSpec[]
        {
            new InRebarSpec(8), new InRebarSpec(10), new InRebarSpec(12), new InRebarSpec(16),
            new InRebarSpec(20), new InRebarSpec(25), new InRebarSpec(28), new InRebarSpec(32)
        };

        /// <summary>
        /// Returns the smallest standard bar at least as large as the target: 13 gives 16, 16 gives
        /// 16, and zero or a negative value gives 8. Targets above 32 are clamped to 32 rather than
        /// rejected.
        /// </summary>
        public static int FindNearestStandardDia(double targetDiaMm)
        {
            for (int i = 0; i < StandardBars.Length; i++)
            {
                if (StandardBars[i].DiaMm >= targetDiaMm) return StandardBars[i].DiaMm;
            }
            return 32;
        }
    }

    // -----------------------------------------------------------------------
    // CONCRETE MATERIAL MIX & EXPOSURE REGISTRY (IS 456 & IS 13920)
    // -----------------------------------------------------------------------

    public static class InConcrete
    {
        public const double GammaMc = 1.50;                 // Material partial safety factor for concrete
        public const double DensityKnPerM3 = 25.0;          // Reinforced concrete unit weight

        // Young's Modulus Ec = 5000 * sqrt(fck) MPa (IS 456 Cl 6.2.3.1)
        public static double EcMpa(double fckMpa)
        {
            // fck is floored at 15 before the square root, so any lower or negative grade gives
            // 5000·√15 ≈ 19365 MPa. fck 25 gives 25000 MPa.
            return 5000.0 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        // Modulus of Rupture / Flexural Tensile Strength fcr = 0.7 * sqrt(fck) MPa (IS 456 Cl 6.2.2)
        public static double FcrMpa(double fckMpa)
        {
            // Uses the same 15 MPa floor. fck 25 gives 0.7 × 5 = 3.5 MPa.
            return 0.7 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        /// <summary>
        /// Permissible punching shear stress: k_s * tau_c = min[0.5 + beta_c, 1] * 0.25 * sqrt(fck)
        /// where beta_c is the ratio of short side to long side of loaded column footprint.
        /// </summary>
        public static double PermissiblePunchingStressMpa(double fckMpa, double betaC)
        {
            // The ks factor stops at 1 once betaC reaches 0.5. For example, betaC 0.4 with fck 25
            // gives 0.9 × 0.25 × 5 = 1.125 MPa.
            double factor = Math.Min(0.5 + betaC, 1.0);
            return factor * 0.25 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        /// <summary>
        /// IS 456 Clause 8.1: Minimum grade required as a function of environmental exposure class.
        /// </summary>
        public static int MinGradeForExposure(InExposureClass exp)
        {
            switch (exp)
            {
                case InExposureClass.Mild:      return 20;
                case InExposureClass.Moderate:  return 25;
                case InExposureClass.Severe:    return 30;
                case InExposureClass.VerySevere:return 35;
                case InExposureClass.Extreme:   return 40;
            }
            // Reached only for an enum value with no case above, which is treated like Moderate.
            return 25;
        }

        public static int NominalCoverMm(InExposureClass exp, InMemberType member)
        {
            // Takes the exposure-based cover first, then raises it to the member's own minimum. A
            // Severe column gets max(40, 45) = 45 mm and a Mild pile cap gets max(75, 20) = 75 mm.
            int baseCover;
            switch (exp)
            {
                case InExposureClass.Mild:       baseCover = 20; break;
                case InExposureClass.Moderate:   baseCover = 30; break;
                case InExposureClass.Severe:     baseCover = 45; break;
                case InExposureClass.VerySevere: baseCover = 50; break;
                case InExposureClass.Extreme:    baseCover = 75; break;
                default:                         baseCover = 30; break;
            }

            switch (member)
            {
                case InMemberType.Slab:          return Math.Max(20, baseCover);
                case InMemberType.Beam:          return Math.Max(25, baseCover);
                case InMemberType.Column:        return Math.Max(40, baseCover);
                case InMemberType.ShearWall:     return Math.Max(25, baseCover);
                case InMemberType.Footing:       return Math.Max(50, baseCover);
                case InMemberType.PileCap:       return Math.Max(75, baseCover);
                case InMemberType.RetainingWall: return Math.Max(45, baseCover);
                // Member types with no listed minimum keep the exposure cover unchanged.
                default:                         return baseCover;
            }
        }

        public static InExposureClass ParseExposure(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InExposureClass.Moderate;
            string u = raw.Trim().ToUpperInvariant();
            // EXTREME and VERY are tested before SEVERE because "VERY SEVERE" also contains
            // SEVERE. Blank or unknown text, including "Moderate" itself, returns Moderate.
            if (u.Contains("EXTREME")) return InExposureClass.Extreme;
            if (u.Contains("VERY"))    return InExposureClass.VerySevere;
            if (u.Contains("SEVERE"))  return InExposureClass.Severe;
            if (u.Contains("MILD"))    return InExposureClass.Mild;
            return InExposureClass.Moderate;
        }
    }

    // -----------------------------------------------------------------------
    // INDIAN STRUCTURAL TOPOLOGY & LOAD COMBINATIONS (IS 456 / IS 875 / IS 1893)
    // -----------------------------------------------------------------------

    public sealed class InLoadCombination
    {
        /// <summary>
        /// Mutable record of load-case multipliers, one field per case. Optional earthquake and
        /// wind factors default to 0, so a gravity-only combination needs only name, flag, DL and
        /// LL.
        /// </summary>
        public string Name;
        public bool IsUltimate;
        public double DL;
        public double LL;
        public double EQX;
        public double EQY;
        public double EQZ;
        public double WLX;
        public double WLY;

        public InLoadCombination(string name, bool isUlt, double dl, double ll, double eqx = 0, double eqy = 0, double eqz = 0, double wlx = 0, double wly = 0)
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
