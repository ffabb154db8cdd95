/*
 * Holds the lookup tables and formulas the BIS plugins share: code-version and municipal profiles,
 * rebar geometry and anchorage lengths, concrete cover, grade and strength values, and a
 * load-combination record. Free-text settings come in through the Parse methods, which map strings
 * to enum values by upper-case keyword tests and fall back to a default. The enum values then pick
 * a fixed profile through Get, which also falls back to the default. Profiles are built once in
 * static dictionaries with private constructors and private setters, so callers share instances
 * they cannot change. The rebar and concrete helpers are static functions of diameter, grade,
 * angle and exposure, and share no state beyond the constant bar list.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    // -----------------------------------------------------------------------------------------------------------------
    //  etabsplugin — BIS Standards Code Version Profiles & Structural Design Constants
    //
    //  This module resolves the user's selected BIS code version and municipal jurisdiction and provides
    //  codal constants for rebar, concrete, and load combinations used by the BIS plugins.
    // -----------------------------------------------------------------------------------------------------------------

    /// <summary>BIS Code Version Profiles for Ductile Detailing</summary>
    public enum InCodeVersion
    {
        IS_1893_2016,           // Active legally enforceable standard (IS 1893:2025 was withdrawn by BIS)
        IS_1893_Future          // Forward-compatibility profile for a future BIS seismic code revision
    }

    /// <summary>State-Municipal Bye-Laws & Proof Consultancy Jurisdictions</summary>
    public enum InMunicipalJurisdiction
    {
        National_NBC,           // National Building Code (NBC 2016) standard baseline
        BMC_Mumbai_DCPR,        // Brihanmumbai Municipal Corporation (Mumbai DCPR 2034)
        Maharashtra_UDCPR,      // Maharashtra Unified UDCPR 2020 (Pune, Thane, Navi Mumbai)
        Delhi_MCD_UBBL,         // Delhi MCD / DDA Unified Building Bye-Laws 2016 / NCR
        Gujarat_GDCR,           // Gujarat GDCR (Ahmedabad, Surat, Gandhinagar)
        TamilNadu_TNCDBR,       // Tamil Nadu TNCDBR 2019 / Chennai CMDA
        Karnataka_BBMP,         // Karnataka BBMP / Bengaluru
        Hill_State_Special      // Hill & North-East States
    }

    /// <summary>Concrete Exposure Classes per IS 456:2000</summary>
    public enum InExposureClass
    {
        Mild,
        Moderate,
        Severe,
        VerySevere,
        Extreme
    }

    /// <summary>Code Profile Details & Forward-Compatibility Stub</summary>
    public sealed class InCodeVersionProfile
    {
        /// <summary>
        /// Only the private constructor sets these properties, so a profile returned by Get cannot
        /// be changed by callers; the string properties hold code designations and a status note as
        /// plain text.
        /// </summary>
        public InCodeVersion Version { get; private set; }
        public string CodeName { get; private set; }
        public string ConcreteCode { get; private set; }
        public string DuctileCode { get; private set; }
        public string TallBuildingCode { get; private set; }
        public string WindCode { get; private set; }
        public string StatusNote { get; private set; }

        /// <summary>
        /// Private, so the only instances are the two built in Profiles below.
        /// </summary>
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
        /// One entry per InCodeVersion member, built once when the type is first used; both entries
        /// list the same concrete, ductile, tall-building and wind codes and differ only in
        /// version, name and status note.
        /// </summary>
        private static readonly Dictionary<InCodeVersion, InCodeVersionProfile> Profiles = new Dictionary<InCodeVersion, InCodeVersionProfile>
        {
            {
                InCodeVersion.IS_1893_2016,
                new InCodeVersionProfile(
                    InCodeVersion.IS_1893_2016,
                    "IS 1893 (Part 1):2016",
                    "IS 456:2000",
                    "IS 13920:2016",
                    "IS 16700:2023",
                    "IS 875 (Part 3):2015",
                    "Active legally enforceable BIS standard across India (IS 1893:2025 was withdrawn by BIS)."
                )
            },
            {
                InCodeVersion.IS_1893_Future,
                new InCodeVersionProfile(
                    InCodeVersion.IS_1893_Future,
                    "IS 1893 (Future PEHA Revision Profile)",
                    "IS 456:2000",
                    "IS 13920:2016",
                    "IS 16700:2023",
                    "IS 875 (Part 3):2015",
                    "Forward-compatibility profile reserved for future BIS probabilistic seismic code notification."
                )
            }
        };

        /// <summary>
        /// Dictionary lookup with a fallback: a value with no entry, such as an out-of-range
        /// integer cast to the enum, returns the IS_1893_2016 profile instead of throwing.
        /// </summary>
        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile profile;
            if (!Profiles.TryGetValue(v, out profile))
                return Profiles[InCodeVersion.IS_1893_2016];
            return profile;
        }

        /// <summary>
        /// Null, blank, or any text without FUTURE or 2025 maps to IS_1893_2016; for example "is
        /// 1893 future" upper-cases to "IS 1893 FUTURE", matches FUTURE and gives IS_1893_Future.
        /// </summary>
        public static InCodeVersion Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return InCodeVersion.IS_1893_2016;
            // Upper-casing with the invariant culture makes the keyword tests case-insensitive
            // whatever the machine's locale.
            string t = raw.Trim().ToUpperInvariant();
            if (t.Contains("FUTURE") || t.Contains("2025"))
                return InCodeVersion.IS_1893_Future;
            return InCodeVersion.IS_1893_2016;
        }
    }

    /// <summary>Municipal Bye-Laws & Proof Check Profile</summary>
    public sealed class InMunicipalProfile
    {
        public InMunicipalJurisdiction Jurisdiction { get; private set; }
        public string Name { get; private set; }
        public string ByeLaw { get; private set; }
        public string ProofCheckingAuthority { get; private set; }
        /// <summary>
        /// Across the Map entries this value ranges from 12.0 to 24.0; MandatoryStructuralAudit is
        /// true only for the BMC_Mumbai_DCPR, Maharashtra_UDCPR and Gujarat_GDCR entries.
        /// </summary>
        public double ProofCheckHeightM { get; private set; }
        public bool MandatoryStructuralAudit { get; private set; }
        public string Notes { get; private set; }

        /// <summary>
        /// Private, so every instance comes from the Map table and is shared by all callers of Get.
        /// </summary>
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
        /// One entry per InMunicipalJurisdiction member, eight in all, so Get never needs its
        /// fallback for a defined enum value.
        /// </summary>
        private static readonly Dictionary<InMunicipalJurisdiction, InMunicipalProfile> Map = new Dictionary<InMunicipalJurisdiction, InMunicipalProfile>
        {
            {
                InMunicipalJurisdiction.National_NBC,
                new InMunicipalProfile(InMunicipalJurisdiction.National_NBC, "National (NBC 2016)", "NBC 2016 Part 6 + Model Building Bye-Laws (MBBL)", "IIT / NIT / Empanelled Structural Peer Reviewer", 15.0, false, "Baseline BIS structural framework applicable nationwide.")
            },
            {
                InMunicipalJurisdiction.BMC_Mumbai_DCPR,
                new InMunicipalProfile(InMunicipalJurisdiction.BMC_Mumbai_DCPR, "Mumbai (BMC / MCGM)", "Mumbai DCPR 2034", "IIT Bombay / VJTI / BMC Empanelled Peer Reviewer", 24.0, true, "Zone III, Vb=44 m/s coastal wind often governs tall towers; podium/backstay & pile foundations common; mandatory periodic structural audit >30 yrs.")
            },
            {
                InMunicipalJurisdiction.Maharashtra_UDCPR,
                new InMunicipalProfile(InMunicipalJurisdiction.Maharashtra_UDCPR, "Maharashtra (UDCPR)", "Maharashtra UDCPR 2020", "IIT Bombay / VNIT Nagpur / COEP / Empanelled Reviewer", 15.0, true, "Unified state bye-laws (Pune, Thane, Navi Mumbai, Nagpur); Zones III-IV; mandatory structural audit regime.")
            },
            {
                InMunicipalJurisdiction.Delhi_MCD_UBBL,
                new InMunicipalProfile(InMunicipalJurisdiction.Delhi_MCD_UBBL, "Delhi NCR (MCD / DDA)", "Unified Building Bye-Laws (UBBL 2016)", "IIT Delhi / DTU / CBRI / MCD Empanelled Reviewer", 15.0, false, "Entirely Seismic Zone IV (Z=0.24), Vb=47 m/s; alluvial soil liquefaction verification & strict IS 13920 compliance required.")
            },
            {
                InMunicipalJurisdiction.Gujarat_GDCR,
                new InMunicipalProfile(InMunicipalJurisdiction.Gujarat_GDCR, "Gujarat (GDCR)", "Gujarat Comprehensive GDCR", "IIT Gandhinagar / SVNIT Surat / LDCE / Empanelled Reviewer", 15.0, true, "Post-Bhuj strict seismic regime (Kutch Zone V, Ahmedabad Zone III); dynamic RSA and IS 13920 strictly enforced.")
            },
            {
                InMunicipalJurisdiction.TamilNadu_TNCDBR,
                new InMunicipalProfile(InMunicipalJurisdiction.TamilNadu_TNCDBR, "Tamil Nadu (CMDA / TNCDBR)", "TNCDBR 2019", "IIT Madras / Anna University / NIT Trichy", 18.3, false, "Zones II-III; severe eastern coastal cyclonic wind (Vb=50 m/s, k4 up to 1.30); marine clay & coastal corrosion exposure.")
            },
            {
                InMunicipalJurisdiction.Karnataka_BBMP,
                new InMunicipalProfile(InMunicipalJurisdiction.Karnataka_BBMP, "Karnataka (BBMP / Bengaluru)", "BBMP Building Bye-Laws", "IISc Bengaluru / NITK Surathkal / Empanelled Reviewer", 15.0, false, "Zone II (Z=0.10), Vb=33 m/s; strong focus on flat-slab deflection, punching shear, and steel tonnage optimization (kg/sq.ft).")
            },
            {
                InMunicipalJurisdiction.Hill_State_Special,
                new InMunicipalProfile(InMunicipalJurisdiction.Hill_State_Special, "Hill & North-East States", "State Hill Town Planning & Slope Stability Bye-Laws", "IIT Roorkee / IIT Guwahati / IIT Mandi / NIT", 12.0, false, "Seismic Zones IV-V (Z=0.24-0.36); snow load (IS 875 Part 4) at high elevations; step-back / slope stability & strict cantilever limits.")
            }
        };

        /// <summary>
        /// A value with no entry falls back to the National_NBC profile rather than throwing.
        /// </summary>
        public static InMunicipalProfile Get(InMunicipalJurisdiction j)
        {
            InMunicipalProfile prof;
            if (!Map.TryGetValue(j, out prof))
                return Map[InMunicipalJurisdiction.National_NBC];
            return prof;
        }

        /// <summary>
        /// Blank input gives National_NBC; otherwise the first keyword group that matches wins, so
        /// the order of the tests below decides ambiguous text.
        /// </summary>
        public static InMunicipalJurisdiction Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return InMunicipalJurisdiction.National_NBC;
            string t = raw.Trim().ToUpperInvariant();
            // UDCPR contains DCPR, so DCPR picks Mumbai only when UDCPR is absent; because this
            // test runs first, text such as "Navi Mumbai UDCPR" still resolves to BMC_Mumbai_DCPR
            // through MUMBAI.
            if (t.Contains("BMC") || t.Contains("MUMBAI") || (t.Contains("DCPR") && !t.Contains("UDCPR"))) return InMunicipalJurisdiction.BMC_Mumbai_DCPR;
            // Reached only when no BMC or MUMBAI keyword and no bare DCPR matched above.
            if (t.Contains("UDCPR") || t.Contains("MAHARASHTRA") || t.Contains("PUNE")) return InMunicipalJurisdiction.Maharashtra_UDCPR;
            if (t.Contains("DELHI") || t.Contains("MCD") || t.Contains("UBBL") || t.Contains("NCR")) return InMunicipalJurisdiction.Delhi_MCD_UBBL;
            if (t.Contains("GUJARAT") || t.Contains("GDCR") || t.Contains("AHMEDABAD") || t.Contains("SURAT")) return InMunicipalJurisdiction.Gujarat_GDCR;
            if (t.Contains("TAMIL") || t.Contains("CHENNAI") || t.Contains("TNCDBR") || t.Contains("CMDA")) return InMunicipalJurisdiction.TamilNadu_TNCDBR;
            if (t.Contains("KARNATAKA") || t.Contains("BBMP") || t.Contains("BENGALURU") || t.Contains("BANGALORE")) return InMunicipalJurisdiction.Karnataka_BBMP;
            if (t.Contains("HILL") || t.Contains("UTTARAKHAND") || t.Contains("HIMACHAL") || t.Contains("ASSAM") || t.Contains("GUWAHATI")) return InMunicipalJurisdiction.Hill_State_Special;
            // Text that matches no keyword, including "NBC" or a state not listed, resolves to the
            // national baseline.
            return InMunicipalJurisdiction.National_NBC;
        }
    }

    // -----------------------------------------------------------------------------------------------------------------
    //  etabsplugin — BIS Reinforcement Bar (Rebar) Constants
    //  Standard rebar diameters per IS 1786 / IS 456:2000
    //  Ds = 8, 10, 12, 16, 20, 25, 28, 32 mm
    // -----------------------------------------------------------------------------------------------------------------
    public sealed class InRebarSpec
    {
        public int DiaMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double WeightKgPerM { get; private set; }

        /// <summary>
        /// Area and weight are computed once from the diameter; for 16 mm, area = pi*256/4 = 201.06
        /// mm^2 and weight = 256/162 = 1.580 kg/m.
        /// </summary>
        public InRebarSpec(int diaMm)
        {
            DiaMm = diaMm;
            AreaMm2 = Math.PI * diaMm * diaMm / 4.0;
            WeightKgPerM = diaMm * diaMm / 162.0; // W/m = d^2 / 162 kg/m
        }
    }

    public static class InRebar
    {
        /// <summary>
        /// Diameters are listed in ascending order, and FindNearestStandardDia relies on that order
        /// to return the first bar that is large enough.
        /// </summary>
        public static readonly InRebarSpec[] StandardBars = new InRebarSpec[]
        {
            new InRebarSpec(8), new InRebarSpec(10), new InRebarSpec(12),
            new InRebarSpec(16), new InRebarSpec(20), new InRebarSpec(25),
            new InRebarSpec(28), new InRebarSpec(32)
        };

        public const double EsMpa = 200000.0;       // Steel modulus of elasticity
        /// <summary>
        /// 1/1.15 is about 0.87, the factor that appears in the development length formula below.
        /// </summary>
        public const double GammaMs = 1.15;         // Partial safety factor for rebar steel (IS 456:2000)

        /// <summary>
        /// Same formulas as InRebarSpec for any diameter without building a spec object; for 10 mm,
        /// weight = 100/162 = 0.617 kg/m and area = 78.54 mm^2.
        /// </summary>
        public static double UnitWeightKgPerM(int diaMm) { return diaMm * diaMm / 162.0; }
        public static double AreaMm2(int diaMm) { return Math.PI * diaMm * diaMm / 4.0; }

        // Stirrup bend deductions
        public static double BendDeductionMm(int diaMm, int angleDeg)
        {
            // Thresholds are inclusive: up to 45 degrees deducts 1 db, up to 90 deducts 2 db, and
            // anything larger deducts 3 db, so a 10 mm bar at 135 degrees deducts 30 mm; zero or
            // negative angles fall into the first band.
            if (angleDeg <= 45) return 1.0 * diaMm;
            if (angleDeg <= 90) return 2.0 * diaMm;
            return 3.0 * diaMm;
        }

        // Seismic hook extension - 135 deg hook with max(10db, 75mm)
        public static double SeismicHookExtensionMm(int diaMm)
        {
            // The 75 mm floor governs only below 7.5 mm; every standard bar gives 10 db, e.g. 8 mm
            // gives 80 mm and 12 mm gives 120 mm.
            return Math.Max(10.0 * diaMm, 75.0);
        }

        // Development length Ld per IS 456:2000 Cl. 26.2.1
        // Ld = (0.87 * fy * db) / (4 * tau_bd), where tau_bd is design bond stress (IS 456 Cl. 26.2.1.1)
        public static double DevelopmentLengthTensionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // For 16 mm bars, fck 25 and fy 500: tauBd = 1.4, times 1.6 = 2.24; 16*0.87*500 = 6960
            // divided by 4*2.24 = 8.96 gives 776.8 mm, rounded up to 780 mm.
            double tauBd = DesignBondStressPlainMpa(fckMpa);
            const double betaMod = 1.6; // Deformed bars: bond stress increased by 60%
            double lenRaw = (diaMm * 0.87 * fyMpa) / (4.0 * (betaMod * tauBd));
            // Rounds up to the next multiple of 10 mm; a length that is already a multiple stays
            // unchanged.
            return Math.Ceiling(lenRaw / 10.0) * 10.0;
        }

        public static double DevelopmentLengthCompressionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // The compression length is the tension length divided by 1.25 and rounded up again,
            // so the 780 mm example gives 624, then 630 mm.
            double ldTension = DevelopmentLengthTensionMm(diaMm, fckMpa, fyMpa);
            return Math.Ceiling((ldTension / 1.25) / 10.0) * 10.0;
        }

        public static double DesignBondStressPlainMpa(double fckMpa)
        {
            // A step function with no interpolation: a grade between thresholds takes the lower
            // band (fck 32 gives 1.5), and anything below 25, including 20, gives 1.2.
            if (fckMpa >= 40.0) return 1.9;
            if (fckMpa >= 35.0) return 1.7;
            if (fckMpa >= 30.0) return 1.5;
            if (fckMpa >= 25.0) return 1.4;
            return 1.2;
        }

        /// <summary>
        /// Returns the smallest standard diameter at or above the target, not the closest one: 14.2
        /// gives 16, 20 gives 20, and any target above 32 (or NaN, which fails every comparison)
        /// gives 32.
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

    // -----------------------------------------------------------------------------------------------------------------
    //  etabsplugin — BIS RC Concrete Constants (IS 456:2000 / IS 13920:2016)
    // -----------------------------------------------------------------------------------------------------------------
    public static class InConcrete
    {
        public const double GammaMc = 1.5;          // Partial safety factor for concrete (IS 456:2000)
        public const double DensityKnPerM3 = 25.0;  // Normal weight concrete density

        // Nominal Cover to Reinforcement by exposure class
        public static int NominalCoverMm(InExposureClass exp, InMemberType member)
        {
            // Cover is found in two steps: a base value from the exposure class, then a floor for
            // the member type.
            int baseCover;
            switch (exp)
            {
                case InExposureClass.Mild: baseCover = 20; break;
                case InExposureClass.Moderate: baseCover = 30; break;
                case InExposureClass.Severe: baseCover = 45; break;
                case InExposureClass.VerySevere: baseCover = 50; break;
                case InExposureClass.Extreme: baseCover = 75; break;
                // An exposure value outside the enum gets 30 mm, the same as Moderate.
                default: baseCover = 30; break;
            }

            // Minimum cover per member type:
            switch (member)
            {
                // The larger of base cover and member floor is returned; for example a Moderate
                // column gives max(40, 30) = 40 mm and an Extreme slab gives max(20, 75) = 75 mm.
                case InMemberType.Slab: return Math.Max(20, baseCover);
                case InMemberType.Beam: return Math.Max(25, baseCover);
                case InMemberType.Column: return Math.Max(40, baseCover);
                case InMemberType.ShearWall: return Math.Max(25, baseCover);
                case InMemberType.Footing: return Math.Max(50, baseCover);
                case InMemberType.PileCap: return Math.Max(75, baseCover);
                case InMemberType.RetainingWall: return Math.Max(45, baseCover);
                // A member type not listed here keeps the exposure-based cover with no floor.
                default: return baseCover;
            }
        }

        // Minimum concrete grade per exposure class
        public static int MinGradeForExposure(InExposureClass exp)
        {
            // Grade rises one step per exposure class, from 20 for Mild to 40 for Extreme; a value
            // outside the enum gets 25, as Moderate does.
            switch (exp)
            {
                case InExposureClass.Mild: return 20;
                case InExposureClass.Moderate: return 25;
                case InExposureClass.Severe: return 30;
                case InExposureClass.VerySevere: return 35;
                case InExposureClass.Extreme: return 40;
                default: return 25;
            }
        }

        // Modulus of Rupture (fcr) - IS 456:2000 Cl. 6.2.2
        public static double FcrMpa(double fckMpa)
        {
            // fck is raised to at least 15 before the square root, here and in the two functions
            // below, so lower or negative inputs give the M15 value; fck 25 gives 0.7*5 = 3.5 MPa.
            return 0.7 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        // Concrete elastic modulus (Ec) - IS 456:2000 Cl. 6.2.3.1 = 5000 * sqrt(fck)
        public static double EcMpa(double fckMpa)
        {
            // fck 25 gives 5000*5 = 25000 MPa.
            return 5000.0 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        // Permissible punching shear stress - IS 456:2000 Cl. 31.6.3.1
        // tau_c,punch = 0.25 * sqrt(fck) * MIN(1.0, 0.5 + beta_c)
        public static double PermissiblePunchingStressMpa(double fckMpa, double betaC)
        {
            // With betaC at least 0.5 the factor is capped at 1.0; for fck 25, betaC 0.5 gives
            // 1.25 MPa and betaC 0.2 gives 0.7*1.25 = 0.875 MPa.
            return Math.Min(1.0, 0.5 + betaC) * 0.25 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        // Exposure parser
        public static InExposureClass ParseExposure(string raw)
        {
            // Null or blank input defaults to Moderate, as does any text that matches none of the
            // keywords below.
            if (string.IsNullOrWhiteSpace(raw))
                return InExposureClass.Moderate;

            string t = raw.Trim().ToUpperInvariant();
            // The order matters: "VERY SEVERE" also contains SEVERE, so VERY is tested before
            // SEVERE, and any text containing VERY maps to VerySevere.
            if (t.Contains("EXTREME")) return InExposureClass.Extreme;
            if (t.Contains("VERY")) return InExposureClass.VerySevere;
            if (t.Contains("SEVERE")) return InExposureClass.Severe;
            if (t.Contains("MILD")) return InExposureClass.Mild;
            return InExposureClass.Moderate;
        }
    }

    // -----------------------------------------------------------------------------------------------------------------
    //  Shared load combination record
    // -----------------------------------------------------------------------------------------------------------------
    public sealed class InLoadCombination
    {
        /// <summary>
        /// Public mutable fields set by the constructor; each coefficient multiplies its load case,
        /// and zero leaves that case out of the combination.
        /// </summary>
        public string Name;
        public bool IsUltimate;
        public double DL;      // Dead Load coefficient
        public double LL;      // Live Load coefficient
        public double EQX;     // Earthquake X coefficient
        public double EQY;     // Earthquake Y coefficient
        public double EQZ;     // Vertical Earthquake coefficient
        public double WLX;     // Wind X coefficient
        public double WLY;     // Wind Y coefficient

        /// <summary>
        /// The earthquake and wind coefficients default to zero, so new
        /// InLoadCombination("1.5DL+1.5LL", true, 1.5, 1.5) sets only the dead and live factors.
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
