/*
 * Supplies the shared India-specific reference data and helper formulas used by the plugin's
 * checks. It covers design-code and municipal profiles, rebar geometry and anchorage, concrete
 * strength, exposure and cover, and a plain holder for load-combination factors. Each profile
 * class keeps a private static table filled once with fixed entries. Callers go through a Parse
 * method that maps free text to an enum, then a Get method that returns the table entry. Get falls
 * back to a default entry, so an unmapped enum value still yields a profile rather than an
 * exception. The static rebar and concrete classes hold no mutable state, so their methods can be
 * called in any order.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    // ========================================================================
    // MULTI-CODE & MUNICIPAL PROFILES (IS 1893 & MULTI-CITY)
    // ========================================================================

    public sealed class InCodeVersionProfile
    {
        public InCodeVersion Version { get; private set; }
        public string CodeName { get; private set; }
        public string ConcreteCode { get; private set; }
        public string DuctileCode { get; private set; }
        public string TallBuildingCode { get; private set; }
        public string WindCode { get; private set; }
        public string StatusNote { get; private set; }

        /// <summary>
        /// Private so that instances exist only as the fixed entries of the Profiles table below;
        /// properties are read-only from outside.
        /// </summary>
        private InCodeVersionProfile(InCodeVersion version, string codeName, string concreteCode, string ductileCode, string tallCode, string windCode, string statusNote)
        {
            Version = version; CodeName = codeName; ConcreteCode = concreteCode; DuctileCode = ductileCode;
            TallBuildingCode = tallCode; WindCode = windCode; StatusNote = statusNote;
        }

        /// <summary>
        /// Keyed by the same enum value each entry stores in Version, so a lookup and the returned
        /// profile always agree on the version.
        /// </summary>
        private static readonly Dictionary<InCodeVersion, InCodeVersionProfile> Profiles = new Dictionary<InCodeVersion, InCodeVersionProfile>
        {
            { InCodeVersion.IS_1893_2016, new InCodeVersionProfile(InCodeVersion.IS_1893_2016, "IS 1893 (Part 1):2016", "IS 456:2000", "IS 13920:2016", "IS 16700:2023", "IS 875 (Part 3):2015", "Active legally enforceable BIS standard across India (IS 1893:2025 was withdrawn by BIS).") },
            { InCodeVersion.IS_1893_Future, new InCodeVersionProfile(InCodeVersion.IS_1893_Future, "IS 1893 (Future PEHA Revision Profile)", "IS 456:2000", "IS 13920:2016", "IS 16700:2023", "IS 875 (Part 3):2015", "Forward-compatibility profile reserved for future BIS probabilistic seismic code notification.") }
        };

        /// <summary>
        /// Unknown enum values fall back to the IS_1893_2016 entry instead of throwing, so callers
        /// never receive null.
        /// </summary>
        public static InCodeVersionProfile Get(InCodeVersion v) { InCodeVersionProfile p; return Profiles.TryGetValue(v, out p) ? p : Profiles[InCodeVersion.IS_1893_2016]; }

        /// <summary>
        /// Null, empty or whitespace input, and any text without one of the two future markers
        /// checked below, yields IS_1893_2016; matching is case-insensitive because the text is
        /// upper-cased first.
        /// </summary>
        public static InCodeVersion Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InCodeVersion.IS_1893_2016;
            string u = raw.Trim().ToUpperInvariant();
            if (u.Contains("FUTURE") || u.Contains("2025")) return InCodeVersion.IS_1893_Future;
            return InCodeVersion.IS_1893_2016;
        }
    }

    /// <summary>
    /// Municipal and state jurisdiction profile: bye-law name, proof-checking authority, a
    /// proof-check height in metres, a structural-audit flag and free-text notes, all fixed per
    /// jurisdiction.
    /// </summary>
    public sealed class InMunicipalProfile
    {
        public InMunicipalJurisdiction Jurisdiction { get; private set; }
        public string Name { get; private set; }
        public string ByeLaw { get; private set; }
        public string ProofCheckingAuthority { get; private set; }
        public double ProofCheckHeightM { get; private set; }
        public bool MandatoryStructuralAudit { get; private set; }
        public string Notes { get; private set; }

        private InMunicipalProfile(InMunicipalJurisdiction j, string name, string byeLaw, string proofAuth, double proofHeightM, bool audit, string notes)
        {
            Jurisdiction = j; Name = name; ByeLaw = byeLaw; ProofCheckingAuthority = proofAuth;
            ProofCheckHeightM = proofHeightM; MandatoryStructuralAudit = audit; Notes = notes;
        }

        /// <summary>
        /// Table of the eight jurisdictions; Get below relies on the National_NBC entry being
        /// present as its fallback.
        /// </summary>
        private static readonly Dictionary<InMunicipalJurisdiction, InMunicipalProfile> Map = new Dictionary<InMunicipalJurisdiction, InMunicipalProfile>
        {
            { InMunicipalJurisdiction.National_NBC, new InMunicipalProfile(InMunicipalJurisdiction.National_NBC, "National (NBC 2016)", "NBC 2016 Part 6 + Model Building Bye-Laws (MBBL)", "IIT / NIT / Empanelled Structural Peer Reviewer", 15, false, "Baseline BIS structural framework applicable nationwide.") },
            { InMunicipalJurisdiction.BMC_Mumbai_DCPR, new InMunicipalProfile(InMunicipalJurisdiction.BMC_Mumbai_DCPR, "Mumbai (BMC / MCGM)", "Mumbai DCPR 2034", "IIT Bombay / VJTI / BMC Empanelled Peer Reviewer", 24, true, "Zone III, Vb=44 m/s coastal wind often governs tall towers; podium/backstay & pile foundations common; mandatory periodic structural audit >30 yrs.") },
            { InMunicipalJurisdiction.Maharashtra_UDCPR, new InMunicipalProfile(InMunicipalJurisdiction.Maharashtra_UDCPR, "Maharashtra (UDCPR)", "Maharashtra UDCPR 2020", "IIT Bombay / VNIT Nagpur / COEP / Empanelled Reviewer", 15, true, "Unified state bye-laws (Pune, Thane, Navi Mumbai, Nagpur); Zones III-IV; mandatory structural audit regime.") },
            { InMunicipalJurisdiction.Delhi_MCD_UBBL, new InMunicipalProfile(InMunicipalJurisdiction.Delhi_MCD_UBBL, "Delhi NCR (MCD / DDA)", "Unified Building Bye-Laws (UBBL 2016)", "IIT Delhi / DTU / CBRI / MCD Empanelled Reviewer", 15, false, "Entirely Seismic Zone IV (Z=0.24), Vb=47 m/s; alluvial soil liquefaction verification & strict IS 13920 compliance required.") },
            { InMunicipalJurisdiction.Gujarat_GDCR, new InMunicipalProfile(InMunicipalJurisdiction.Gujarat_GDCR, "Gujarat (GDCR)", "Gujarat Comprehensive GDCR", "IIT Gandhinagar / SVNIT Surat / LDCE / Empanelled Reviewer", 15, true, "Post-Bhuj strict seismic regime (Kutch Zone V, Ahmedabad Zone III); dynamic RSA and IS 13920 strictly enforced.") },
            { InMunicipalJurisdiction.TamilNadu_TNCDBR, new InMunicipalProfile(InMunicipalJurisdiction.TamilNadu_TNCDBR, "Tamil Nadu (CMDA / TNCDBR)", "TNCDBR 2019", "IIT Madras / Anna University / NIT Trichy", 18.3, false, "Zones II-III; severe eastern coastal cyclonic wind (Vb=50 m/s, k4 up to 1.30); marine clay & coastal corrosion exposure.") },
            { InMunicipalJurisdiction.Karnataka_BBMP, new InMunicipalProfile(InMunicipalJurisdiction.Karnataka_BBMP, "Karnataka (BBMP / Bengaluru)", "BBMP Building Bye-Laws", "IISc Bengaluru / NITK Surathkal / Empanelled Reviewer", 15, false, "Zone II (Z=0.10), Vb=33 m/s; strong focus on flat-slab deflection, punching shear, and steel tonnage optimization (kg/sq.ft).") },
            { InMunicipalJurisdiction.Hill_State_Special, new InMunicipalProfile(InMunicipalJurisdiction.Hill_State_Special, "Hill & North-East States", "State Hill Town Planning & Slope Stability Bye-Laws", "IIT Roorkee / IIT Guwahati / IIT Mandi / NIT", 12, false, "Seismic Zones IV-V (Z=0.24-0.36); snow load (IS 875 Part 4) at high elevations; step-back / slope stability & strict cantilever limits.") }
        };

        /// <summary>
        /// Enum values missing from Map return the National_NBC profile, so the result is never
        /// null.
        /// </summary>
        public static InMunicipalProfile Get(InMunicipalJurisdiction j) { InMunicipalProfile p; return Map.TryGetValue(j, out p) ? p : Map[InMunicipalJurisdiction.National_NBC]; }
        /// <summary>
        /// Maps free text to a jurisdiction by the first keyword hit in a fixed order; null, blank
        /// or unmatched text returns National_NBC.
        /// </summary>
        public static InMunicipalJurisdiction Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InMunicipalJurisdiction.National_NBC;
            string u = raw.Trim().ToUpperInvariant();
            // UDCPR must be tested before the Mumbai line because "UDCPR" contains "DCPR"; in the
            // other order, "Maharashtra UDCPR" would resolve to BMC_Mumbai_DCPR.
            if (u.Contains("UDCPR")) return InMunicipalJurisdiction.Maharashtra_UDCPR;
            // Text mentioning both Mumbai and Pune resolves to BMC_Mumbai_DCPR, since this test
            // runs before the Maharashtra one.
            if (u.Contains("BMC") || u.Contains("MUMBAI") || u.Contains("DCPR")) return InMunicipalJurisdiction.BMC_Mumbai_DCPR;
            if (u.Contains("UDCPR") || u.Contains("MAHARASHTRA") || u.Contains("PUNE")) return InMunicipalJurisdiction.Maharashtra_UDCPR;
            if (u.Contains("DELHI") || u.Contains("MCD") || u.Contains("UBBL") || u.Contains("NCR")) return InMunicipalJurisdiction.Delhi_MCD_UBBL;
            if (u.Contains("GUJARAT") || u.Contains("GDCR") || u.Contains("AHMEDABAD") || u.Contains("SURAT")) return InMunicipalJurisdiction.Gujarat_GDCR;
            if (u.Contains("TAMIL") || u.Contains("CHENNAI") || u.Contains("TNCDBR") || u.Contains("CMDA")) return InMunicipalJurisdiction.TamilNadu_TNCDBR;
            if (u.Contains("KARNATAKA") || u.Contains("BBMP") || u.Contains("BENGALURU") || u.Contains("BANGALORE")) return InMunicipalJurisdiction.Karnataka_BBMP;
            if (u.Contains("HILL") || u.Contains("UTTARAKHAND") || u.Contains("HIMACHAL") || u.Contains("ASSAM") || u.Contains("GUWAHATI")) return InMunicipalJurisdiction.Hill_State_Special;
            return InMunicipalJurisdiction.National_NBC;
        }
    }

    // ========================================================================
    // ADVANCED STEEL & CONCRETE MATERIAL ENGINES (IS 456 & IS 5895)
    // ========================================================================

    public sealed class InRebarSpec
    {
        public int DiaMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double WeightKgPerM { get; private set; }

        /// <summary>
        /// Derives area and unit weight from the diameter alone; for example, a 16 mm bar gives
        /// pi*256/4 = 201.06 mm2 and 256/162 = 1.58 kg/m.
        /// </summary>
        public InRebarSpec(int diaMm)
        {
            DiaMm = diaMm;
            AreaMm2 = Math.PI * diaMm * diaMm / 4.0; // A = pi * D^2 / 4
            WeightKgPerM = (diaMm * diaMm) / 162.0; // Unit weight (kg/m run) = D^2 / 162
        }
    }

    public static class InRebar
    {
        public const double EsMpa = 200000.0; // Modulus of Elasticity of steel (IS 456 Clause 5.3.2)
        public const double GammaMs = 1.15;   // Partial safety factor for steel strength

        /// <summary>
        /// Must stay in ascending diameter order, because FindNearestStandardDia returns the first
        /// bar at or above the target.
        /// </summary>
        public static readonly InRebarSpec[] StandardBars = new InRebarSpec[]
        {
            new InRebarSpec(8), new InRebarSpec(10), new InRebarSpec(12), new InRebarSpec(16),
            new InRebarSpec(20), new InRebarSpec(25), new InRebarSpec(28), new InRebarSpec(32)
        };

        /// <summary>
        /// Same formulas as the InRebarSpec constructor, for use without building a spec object.
        /// </summary>
        public static double UnitWeightKgPerM(int diaMm) => (diaMm * diaMm) / 162.0;
        public static double AreaMm2(int diaMm) => Math.PI * diaMm * diaMm / 4.0;

        /// <summary>Closed-shape stirrup bending deduction (IS 2502):</summary>
        public static double BendDeductionMm(int diaMm, int angleDeg)
        {
            // Angle bands are inclusive at the upper end: 45 gives 1d, 90 gives 2d, and any larger
            // angle such as 135 gives 3d. For a 10 mm bar these are 10, 20 and 30 mm.
            if (angleDeg <= 45) return 1.0 * diaMm;
            if (angleDeg <= 90) return 2.0 * diaMm;
            return 3.0 * diaMm;
        }

        /// <summary>Seismic hook extension mandated by IS 13920 (10d or 75 mm min) for lapping/terminating hoops in seismic zones:</summary>
        public static double SeismicHookExtensionMm(int diaMm) => Math.Max(10.0 * diaMm, 75.0);

        /// <summary>IS 456 Clause 26.2.1: Development length Ld = phi * sigma_s / (4 * tau_bd):</summary>
        public static double DevelopmentLengthTensionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // Bond stress comes from the grade lookup below and is raised by 60% for deformed
            // bars. For example, a 16 mm bar with fck 30 and fy 500 gives tau 1.5, then 2.4, sigma
            // 435, and Ld = 16*435/9.6 = 725 mm.
            double tauBdMpa = DesignBondStressPlainMpa(fckMpa);
            double tauBdHyd = 1.6 * tauBdMpa; // 60% higher bond for deformed bars
            double sigmaS = 0.87 * fyMpa;
            double ldMm = diaMm * sigmaS / (4.0 * tauBdHyd);
            // Rounds up to the next 10 mm, so 725 becomes 730; exact multiples of 10 are left
            // unchanged.
            return Math.Ceiling(ldMm / 10.0) * 10.0;
        }

        public static double DevelopmentLengthCompressionMm(int diaMm, double fckMpa, double fyMpa)
        {
            double ldTens = DevelopmentLengthTensionMm(diaMm, fckMpa, fyMpa);
            // Divides the tension length by 1.25 and rounds up again to 10 mm; continuing the
            // example, 730/1.25 = 584 gives 590 mm.
            return Math.Ceiling(ldTens / 1.25 / 10.0) * 10.0;
        }

        public static double DesignBondStressPlainMpa(double fckMpa)
        {
            // Thresholds are checked from the highest grade down, so each fck lands in the band of
            // the largest limit it reaches. For example, 32 returns 1.5, and anything below 25,
            // including zero or negative input, returns 1.2.
            if (fckMpa >= 40) return 1.9;
            if (fckMpa >= 35) return 1.7;
            if (fckMpa >= 30) return 1.5;
            if (fckMpa >= 25) return 1.4;
            return 1.2;
        }

        /// <summary>
        /// Returns the smallest standard diameter at or above the target; for example, 14 gives 16
        /// and 8 gives 8.
        /// </summary>
        public static int FindNearestStandardDia(double targetDiaMm)
        {
            for (int i = 0; i < StandardBars.Length; i++)
            {
                if (StandardBars[i].DiaMm >= targetDiaMm) return StandardBars[i].DiaMm;
            }
            // Targets above the largest bar are capped at 32 mm rather than rejected, for example
            // 40 gives 32.
            return 32;
        }
    }

    /// <summary>Concrete strength, exposure durability & cover requirements (IS 456 & IS 13920):</summary>
    public static class InConcrete
    {
        public const double GammaMc = 1.5;    // Partial safety factor for concrete
        public const double DensityKnPerM3 = 25.0;

        /// <summary>Modulus of elasticity Ec = 5000 * sqrt(fck) (IS 456 Clause 6.2.3.1):</summary>
        public static double EcMpa(double fckMpa) => 5000.0 * Math.Sqrt(Math.Max(15.0, fckMpa));

        /// <summary>Flexural tensile strength (Modulus of Rupture) fcr = 0.7 * sqrt(fck) (IS 456 Clause 6.2.2):</summary>
        public static double FcrMpa(double fckMpa) => 0.7 * Math.Sqrt(Math.Max(15.0, fckMpa));

        /// <summary>Punching shear permissible stress tau_c_max = min(1.0, 0.5+beta_c) * 0.25 * sqrt(fck) (IS 456 Clause 31.6.3.1):</summary>
        public static double PermissiblePunchingStressMpa(double fckMpa, double betaC)
        {
            // betaC is used as given, with no range check. For fck 30 and betaC 0.3 the factor is
            // 0.8 and the result is 0.8*0.25*sqrt(30) = 1.10 MPa; any fck below 15 is treated as
            // 15, as in the two formulas above.
            double factor = Math.Min(1.0, 0.5 + betaC);
            return factor * 0.25 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        /// <summary>
        /// Enum values without a case fall back to grade 25, the same as Moderate.
        /// </summary>
        public static int MinGradeForExposure(InExposureClass exp)
        {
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

        /// <summary>
        /// The result is the larger of an exposure-based cover and a member-type minimum. For
        /// example, Severe with a Column gives max(40, 45) = 45 mm, while Mild with a Column gives
        /// 40 mm.
        /// </summary>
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
            // Member types without a case here get the exposure cover alone.
            switch (member)
            {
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

        /// <summary>
        /// VERY must be tested before SEVERE so that "Very Severe" is not read as Severe; blank or
        /// unmatched text gives Moderate.
        /// </summary>
        public static InExposureClass ParseExposure(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InExposureClass.Moderate;
            string u = raw.Trim().ToUpperInvariant();
            if (u.Contains("EXTREME")) return InExposureClass.Extreme;
            if (u.Contains("VERY")) return InExposureClass.VerySevere;
            if (u.Contains("SEVERE")) return InExposureClass.Severe;
            if (u.Contains("MILD")) return InExposureClass.Mild;
            return InExposureClass.Moderate;
        }
    }

    /// <summary>
    /// Mutable holder for one named combination: a factor for each load case and an ultimate or
    /// serviceability flag.
    /// </summary>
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
        /// The five lateral factors default to zero, so a gravity-only combination needs only name,
        /// flag, DL and LL.
        /// </summary>
        public InLoadCombination(string name, bool isUlt, double dl, double ll, double eqx = 0, double eqy = 0, double eqz = 0, double wlx = 0, double wly = 0)
        {
            Name = name; IsUltimate = isUlt; DL = dl; LL = ll; EQX = eqx; EQY = eqy; EQZ = eqz; WLX = wlx; WLY = wly;
        }
    }
}
