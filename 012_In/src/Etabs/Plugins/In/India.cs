/*
 * Holds India code reference data and small design formulas used by the plugin: fixed lookup
 * tables for code-version and municipal jurisdiction profiles, rebar geometry and detailing
 * helpers, concrete property, grade and cover rules, and a load-combination record. The two
 * profile classes build their dictionaries once at type initialization behind private
 * constructors, so Get can only hand back those prebuilt entries, and each has a Parse that maps
 * free text to an enum with a default when nothing matches. InRebar and InConcrete are stateless.
 * The compression development length is derived from the tension one, which in turn reads the
 * bond-stress table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

// India (BIS / IS code suite) reference data.
//
// India (BIS) authority:
//   IS 456:2000 — Plain and Reinforced Concrete
//   IS 1893 (Part 1):2016 — Criteria for Earthquake Resistant Design
//   IS 875 (Part 1–5) — Dead, Imposed, Wind, Snow, Special Loads
//   IS 13920:2016 — Seismic Detailing
//   SP 16 — Design Aids for Reinforced Concrete to IS 456
//   IS 16700:2023 — Criteria for Structural Safety of Tall Concrete Buildings
//   NBC 2016 (Bureau of Indian Standards)
namespace Etabs.Plugins.In
{
    /// <summary>India code / standard version profile (country: India / BIS).</summary>
    public sealed class InCodeVersionProfile
    {
        /// <summary>
        /// Read-only after construction; the private setters are assigned only by the private
        /// constructor below.
        /// </summary>
        public InCodeVersion Version { get; private set; }
        public string CodeName { get; private set; }
        public string ConcreteCode { get; private set; }
        public string DuctileCode { get; private set; }
        public string TallBuildingCode { get; private set; }
        public string WindCode { get; private set; }
        public string StatusNote { get; private set; }

        /// <summary>
        /// Private, so the only instances are the entries of Profiles, and callers reach them
        /// through Get.
        /// </summary>
        private InCodeVersionProfile(InCodeVersion version, string codeName, string concreteCode, string ductileCode, string tallCode, string windCode, string statusNote)
        {
            Version = version; CodeName = codeName; ConcreteCode = concreteCode;
            DuctileCode = ductileCode; TallBuildingCode = tallCode; WindCode = windCode; StatusNote = statusNote;
        }

        /// <summary>
        /// Holds one entry per InCodeVersion member. The two entries share the same concrete,
        /// ductile, tall-building and wind code strings and differ only in version, name and status
        /// note.
        /// </summary>
        private static readonly Dictionary<InCodeVersion, InCodeVersionProfile> Profiles =
            new Dictionary<InCodeVersion, InCodeVersionProfile>
        {
            { InCodeVersion.IS_1893_2016, new InCodeVersionProfile(
                InCodeVersion.IS_1893_2016,
                "IS 1893 (Part 1):2016",
                "IS 456:2000",
                "IS 13920:2016",
                "IS 16700:2023",
                "IS 875 (Part 3):2015",
                "Active legally enforceable BIS standard across India (IS 1893:2025 was withdrawn by BIS).")
            },
            { InCodeVersion.IS_1893_Future, new InCodeVersionProfile(
                InCodeVersion.IS_1893_Future,
                "IS 1893 (Future PEHA Revision Profile)",
                "IS 456:2000",
                "IS 13920:2016",
                "IS 16700:2023",
                "IS 875 (Part 3):2015",
                "Forward-compatibility profile reserved for future BIS probabilistic seismic code notification.")
            }
        };

        /// <summary>
        /// Returns the shared prebuilt instance. A value outside the dictionary, such as an integer
        /// cast to InCodeVersion, falls back to the IS_1893_2016 entry instead of throwing.
        /// </summary>
        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile p;
            if (!Profiles.TryGetValue(v, out p)) { return Profiles[InCodeVersion.IS_1893_2016]; }
            return p;
        }

        public static InCodeVersion Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) { return InCodeVersion.IS_1893_2016; }
            // Trimming and upper-casing make the substring tests case-insensitive, so " future "
            // and "Future" both select IS_1893_Future; all other text, including text that only
            // mentions 1893, gives the active profile.
            string up = raw.Trim().ToUpperInvariant();
            if (up.Contains("FUTURE") || up.Contains("2025")) { return InCodeVersion.IS_1893_Future; }
            // Any version keyword containing "1893" (IS 1893:2016 / Revised) or unknown value → active standard
            return InCodeVersion.IS_1893_2016;
        }
    }

    /// <summary>India Municipal Corporation / development-authority bye-law profile.</summary>
    public sealed class InMunicipalProfile
    {
        /// <summary>
        /// Jurisdiction repeats the dictionary key. ProofCheckHeightM and MandatoryStructuralAudit
        /// are stored per entry as given, and nothing in this class evaluates them.
        /// </summary>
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
        /// Holds one entry per InMunicipalJurisdiction member; Get maps anything else to the
        /// National_NBC entry.
        /// </summary>
        private static readonly Dictionary<InMunicipalJurisdiction, InMunicipalProfile> Map =
            new Dictionary<InMunicipalJurisdiction, InMunicipalProfile>
        {
            { InMunicipalJurisdiction.National_NBC, new InMunicipalProfile(
                InMunicipalJurisdiction.National_NBC, "National (NBC 2016)", "NBC 2016 Part 6 + Model Building Bye-Laws (MBBL)",
                "IIT / NIT / Empanelled Structural Peer Reviewer", 15.0, false,
                "Baseline BIS structural framework applicable nationwide.")
            },
            { InMunicipalJurisdiction.BMC_Mumbai_DCPR, new InMunicipalProfile(
                InMunicipalJurisdiction.BMC_Mumbai_DCPR, "Mumbai (BMC / MCGM)", "Mumbai DCPR 2034",
                "IIT Bombay / VJTI / BMC Empanelled Peer Reviewer", 24.0, true,
                "Zone III, Vb=44 m/s coastal wind often governs tall towers; podium/backstay & pile foundations common; mandatory periodic structural audit >30 yrs.")
            },
            { InMunicipalJurisdiction.Maharashtra_UDCPR, new InMunicipalProfile(
                InMunicipalJurisdiction.Maharashtra_UDCPR, "Maharashtra (UDCPR)", "Maharashtra UDCPR 2020",
                "IIT Bombay / VNIT Nagpur / COEP / Empanelled Reviewer", 15.0, true,
                "Unified state bye-laws (Pune, Thane, Navi Mumbai, Nagpur); Zones III-IV; mandatory structural audit regime.")
            },
            { InMunicipalJurisdiction.Delhi_MCD_UBBL, new InMunicipalProfile(
                InMunicipalJurisdiction.Delhi_MCD_UBBL, "Delhi NCR (MCD / DDA)", "Unified Building Bye-Laws (UBBL 2016)",
                "IIT Delhi / DTU / CBRI / MCD Empanelled Reviewer", 15.0, false,
                "Entirely Seismic Zone IV (Z=0.24), Vb=47 m/s; alluvial soil liquefaction verification & strict IS 13920 compliance required.")
            },
            { InMunicipalJurisdiction.Gujarat_GDCR, new InMunicipalProfile(
                InMunicipalJurisdiction.Gujarat_GDCR, "Gujarat (GDCR)", "Gujarat Comprehensive GDCR",
                "IIT Gandhinagar / SVNIT Surat / LDCE / Empanelled Reviewer", 15.0, true,
                "Post-Bhuj strict seismic regime (Kutch Zone V, Ahmedabad Zone III); dynamic RSA and IS 13920 strictly enforced.")
            },
            { InMunicipalJurisdiction.TamilNadu_TNCDBR, new InMunicipalProfile(
                InMunicipalJurisdiction.TamilNadu_TNCDBR, "Tamil Nadu (CMDA / TNCDBR)", "TNCDBR 2019",
                "IIT Madras / Anna University / NIT Trichy", 18.30, false,
                "Zones II-III; severe eastern coastal cyclonic wind (Vb=50 m/s, k4 up to 1.30); marine clay & coastal corrosion exposure.")
            },
            { InMunicipalJurisdiction.Karnataka_BBMP, new InMunicipalProfile(
                InMunicipalJurisdiction.Karnataka_BBMP, "Karnataka (BBMP / Bengaluru)", "BBMP Building Bye-Laws",
                "IISc Bengaluru / NITK Surathkal / Empanelled Reviewer", 15.0, false,
                "Zone II (Z=0.10), Vb=33 m/s; strong focus on flat-slab deflection, punching shear, and steel tonnage optimization (kg/sq.ft).")
            },
            { InMunicipalJurisdiction.Hill_State_Special, new InMunicipalProfile(
                InMunicipalJurisdiction.Hill_State_Special, "Hill & North-East States", "State Hill Town Planning & Slope Stability Bye-Laws",
                "IIT Roorkee / IIT Guwahati / IIT Mandi / NIT", 12.0, false,
                "Seismic Zones IV-V (Z=0.24-0.36); snow load (IS 875 Part 4) at high elevations; step-back / slope stability & strict cantilever limits.")
            }
        };

        /// <summary>
        /// Follows the same lookup pattern as InCodeVersionProfile.Get: it returns the shared
        /// instance and maps unknown values to National_NBC.
        /// </summary>
        public static InMunicipalProfile Get(InMunicipalJurisdiction j)
        {
            InMunicipalProfile p;
            if (!Map.TryGetValue(j, out p)) { return Map[InMunicipalJurisdiction.National_NBC]; }
            return p;
        }

        public static InMunicipalJurisdiction Parse(string raw)
        {
            // Null, empty or whitespace-only input means the national baseline.
            if (string.IsNullOrWhiteSpace(raw)) { return InMunicipalJurisdiction.National_NBC; }
            string up = raw.Trim().ToUpperInvariant();
            // Checks run top to bottom and the first match wins. The UDCPR guard is needed because
            // "UDCPR" contains "DCPR"; without it, Maharashtra input would resolve to Mumbai. Text
            // naming both, such as "Navi Mumbai UDCPR", still resolves to BMC_Mumbai_DCPR through
            // the MUMBAI test.
            if (up.Contains("BMC") || up.Contains("MUMBAI") || (up.Contains("DCPR") && !up.Contains("UDCPR"))) { return InMunicipalJurisdiction.BMC_Mumbai_DCPR; }
            if (up.Contains("UDCPR") || up.Contains("MAHARASHTRA") || up.Contains("PUNE")) { return InMunicipalJurisdiction.Maharashtra_UDCPR; }
            if (up.Contains("DELHI") || up.Contains("MCD") || up.Contains("UBBL") || up.Contains("NCR")) { return InMunicipalJurisdiction.Delhi_MCD_UBBL; }
            if (up.Contains("GUJARAT") || up.Contains("GDCR") || up.Contains("AHMEDABAD") || up.Contains("SURAT")) { return InMunicipalJurisdiction.Gujarat_GDCR; }
            if (up.Contains("TAMIL") || up.Contains("CHENNAI") || up.Contains("TNCDBR") || up.Contains("CMDA")) { return InMunicipalJurisdiction.TamilNadu_TNCDBR; }
            if (up.Contains("KARNATAKA") || up.Contains("BBMP") || up.Contains("BENGALURU") || up.Contains("BANGALORE")) { return InMunicipalJurisdiction.Karnataka_BBMP; }
            if (up.Contains("HILL") || up.Contains("UTTARAKHAND") || up.Contains("HIMACHAL") || up.Contains("ASSAM") || up.Contains("GUWAHATI")) { return InMunicipalJurisdiction.Hill_State_Special; }
            // Unrecognised text, like blank input, falls back to National_NBC.
            return InMunicipalJurisdiction.National_NBC;
        }
    }

    /// <summary>IS 2062 / IS 1786 / IS 432 rebar bar properties.
    /// Unit weight (kg/m) = d² / 162 (d in mm). Nominal steel area = π d² / 4.</summary>
    public sealed class InRebarSpec
    {
        public int DiaMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double WeightKgPerM { get; private set; }
        /// <summary>
        /// Derives area and weight once from the diameter. For example, 16 mm gives 201.06 mm²
        /// (π·256/4) and 1.580 kg/m (256/162). The diameter is not checked against StandardBars.
        /// </summary>
        public InRebarSpec(int diaMm)
        {
            DiaMm = diaMm;
            AreaMm2 = Math.PI * diaMm * diaMm / 4.0;
            WeightKgPerM = (diaMm * diaMm) / 162.0;
        }
    }

    public static class InRebar
    {
        /// <summary>Standard IS 1786 reinforcement bar diameters (mm).</summary>
        public static readonly InRebarSpec[] StandardBars = new InRebarSpec[]
        {
            new InRebarSpec(8), new InRebarSpec(10), new InRebarSpec(12),
            new InRebarSpec(16), new InRebarSpec(20), new InRebarSpec(25),
            new InRebarSpec(28), new InRebarSpec(32)
        };

        /// <summary>IS 1786 Fe 415 / Fe 500 yield strength 500 MPa, Es = 2.0 × 10⁵ MPa.</summary>
        public const double EsMpa = 200000.0;

        /// <summary>IS 456 Cl. 36.4.1 partial safety factor for steel γm = 1.15.</summary>
        public const double GammaMs = 1.15;

        /// <summary>Unit weight kg/m per IS 1786 S.7.4: w = d² / 162.</summary>
        public static double UnitWeightKgPerM(int diaMm)
        {
            // Uses the same formula as InRebarSpec.WeightKgPerM and accepts any diameter; 12 mm
            // gives 144/162 = 0.889 kg/m.
            return (diaMm * diaMm) / 162.0;
        }

        public static double AreaMm2(int diaMm)
        {
            // Nominal area matching InRebarSpec.AreaMm2; 20 mm gives 314.16 mm².
            return Math.PI * diaMm * diaMm / 4.0;
        }

        /// <summary>IS 2502 Cl. 8.3: bend deduction for stirrups/links (mm).
        /// θ ≤ 45° → D; 45°-90° → 2D; > 90° → 3D</summary>
        public static double BendDeductionMm(int diaMm, int angleDeg)
        {
            // Band limits are inclusive, so exactly 45° takes D and exactly 90° takes 2D. A 10 mm
            // link bent through 135° deducts 30 mm. Zero or negative angles fall in the first
            // band.
            if (angleDeg <= 45) { return 1.0 * diaMm; }
            if (angleDeg <= 90) { return 2.0 * diaMm; }
            return 3.0 * diaMm;
        }

        /// <summary>IS 13920:2016 Cl. 6.3.4.1: hook extension ≥ max(10 d, 75 mm).</summary>
        public static double SeismicHookExtensionMm(int diaMm)
        {
            // The 75 mm floor only governs below 7.5 mm diameter; an 8 mm bar gives 80 mm and a 10
            // mm bar gives 100 mm.
            return Math.Max(10.0 * diaMm, 75.0);
        }

        /// <summary>
        /// IS 456:2000 Cl. 26.2.1: Development length in tension Ld = (φ × 0.87fy) / (4 × 1.6τbd).
        /// τbd from Table 26: 1.2 (M20), 1.4 (M25), 1.5 (M30), 1.7 (M35), 1.9 (M40).
        /// </summary>
        public static double DevelopmentLengthTensionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // Bond stress comes from the grade table below and is then raised by 1.6 for deformed
            // bars.
            double tauBd = DesignBondStressPlainMpa(fckMpa);
            double tauBdIncreased = 1.6 * tauBd;  // IS 456 Cl. 26.2.1.1.a deformed bars
            double fs = 0.87 * fyMpa;
            // Worked case: 16 mm bar, fck 25, fy 500 gives τbd 1.4 raised to 2.24 and fs 435, so
            // ld = 16·435/(4·2.24) ≈ 776.8 mm.
            double ld = (diaMm * fs) / (4.0 * tauBdIncreased);
            // Rounds up to the next 10 mm, so 776.8 becomes 780 and the result is never shorter
            // than the computed length.
            return Math.Ceiling(ld / 10.0) * 10.0;
        }

        /// <summary>
        /// IS 456:2000 Cl. 26.2.1.2: Compression development length = Ld_tension / 1.25.
        /// </summary>
        public static double DevelopmentLengthCompressionMm(int diaMm, double fckMpa, double fyMpa)
        {
            double ldTension = DevelopmentLengthTensionMm(diaMm, fckMpa, fyMpa);
            // Divides the already-rounded tension length and rounds up again. For the 780 mm
            // tension case, 780/1.25 = 624, which becomes 630 mm.
            return Math.Ceiling(ldTension / 1.25 / 10.0) * 10.0;
        }

        /// <summary>IS 456:2000 Table 26 design bond stress τbd (MPa) by concrete grade.</summary>
        public static double DesignBondStressPlainMpa(double fckMpa)
        {
            // Thresholds step down, so an in-between grade takes the lower band: fck 27 returns
            // 1.4 and fck 45 returns 1.9. Anything below 25, including zero or negative input,
            // returns 1.2.
            if (fckMpa >= 40) { return 1.9; }
            if (fckMpa >= 35) { return 1.7; }
            if (fckMpa >= 30) { return 1.5; }
            if (fckMpa >= 25) { return 1.4; }
            return 1.2;
        }

        /// <summary>Returns the smallest standard IS 1786 bar diameter ≥ target (mm).</summary>
        public static int FindNearestStandardDia(double targetDiaMm)
        {
            // Scans StandardBars in ascending order, so the first diameter at or above the target
            // is the smallest one that fits: a target of 13.5 gives 16, and 12 gives 12.
            for (int i = 0; i < StandardBars.Length; i++)
            {
                if (StandardBars[i].DiaMm >= targetDiaMm) { return StandardBars[i].DiaMm; }
            }
            // A target above every standard bar is clamped to 32 mm without signalling, so the
            // returned bar can be smaller than the one requested.
            return 32;
        }
    }

    public static class InConcrete
    {
        /// <summary>IS 456:2000 Table 13 partial safety factor for concrete γm = 1.5.</summary>
        public const double GammaMc = 1.5;

        /// <summary>Unit weight of reinforced concrete (kN/m³) per IS 875 Part 1.</summary>
        public const double DensityKnPerM3 = 25.0;

        /// <summary>IS 456:2000 Cl. 6.2.3.1: Ec = 5000 √fck (MPa).</summary>
        public static double EcMpa(double fckMpa)
        {
            // Floors fck at 15 MPa before the square root, so zero, negative or low grades never
            // give NaN. fck 25 gives 25000 MPa, and fck 10 is treated as 15, giving about 19365
            // MPa.
            return 5000.0 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        /// <summary>IS 456:2000 Cl. 6.2.2: Modulus of rupture fcr = 0.7 √fck (MPa).</summary>
        public static double FcrMpa(double fckMpa)
        {
            // Uses the same 15 MPa floor as EcMpa; fck 25 gives 0.7·5 = 3.5 MPa.
            return 0.7 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        /// <summary>IS 456:2000 Cl. 31.6.3.1: permissible punching shear stress τc = k₁σ₁,
        /// with σ₁ = 0.25√fck and k₁ = 0.5 + βc ≤ 1.</summary>
        public static double PermissiblePunchingStressMpa(double fckMpa, double betaC)
        {
            // k1 is capped at 1 but has no lower limit, so any βc of 0.5 or more gives the full
            // value. For example, fck 25 and βc 0.3 give k1 = 0.8 and τc = 0.8·0.25·5 = 1.0 MPa.
            double k1 = Math.Min(1.0, 0.5 + betaC);
            return k1 * 0.25 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        /// <summary>IS 456:2000 Table 5 / IS 13920: minimum concrete grade by exposure class.</summary>
        public static int MinGradeForExposure(InExposureClass exp)
        {
            switch (exp)
            {
                case InExposureClass.Mild: return 20;
                case InExposureClass.Moderate: return 25;
                case InExposureClass.Severe: return 30;
                case InExposureClass.VerySevere: return 35;
                case InExposureClass.Extreme: return 40;
                // Any value outside the five members falls back to 25, the same as Moderate.
                default: return 25;
            }
        }

        /// <summary>IS 456:2000 Cl. 26.4: nominal cover (mm).</summary>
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
                // Out-of-range exposure values take the Moderate cover of 30 mm.
                default: baseCover = 30; break;
            }
            // Each member type sets a floor, and the larger of that floor and the exposure cover
            // wins. A Severe column gives max(40, 45) = 45, and a Mild pile cap gives 75.
            // DiaphragmWall and MatFoundation have no floor and return the exposure cover alone.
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

        /// <summary>IS 16700:2023 / IS 456: parses exposure string.</summary>
        public static InExposureClass ParseExposure(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) { return InExposureClass.Moderate; }
            string up = raw.Trim().ToUpperInvariant();
            // Order matters: EXTREME is tested first, and VERY is tested before SEVERE because
            // "VERY SEVERE" also contains SEVERE. Text matching none of them, or blank input,
            // yields Moderate.
            if (up.Contains("EXTREME")) { return InExposureClass.Extreme; }
            if (up.Contains("VERY")) { return InExposureClass.VerySevere; }
            if (up.Contains("SEVERE")) { return InExposureClass.Severe; }
            if (up.Contains("MILD")) { return InExposureClass.Mild; }
            return InExposureClass.Moderate;
        }
    }

    /// <summary>Load combination factors per IS 1893 (Part 1):2016 Cl. 6.3.1.2 (limit states) and IS 456:2000 Cl. 36.4.1 (design strength combos).</summary>
    public sealed class InLoadCombination
    {
        /// <summary>
        /// Public mutable fields, so factors can be changed after construction; nothing validates
        /// their values.
        /// </summary>
        public string Name;
        public bool IsUltimate;
        public double DL, LL, EQX, EQY, EQZ, WLX, WLY;

        /// <summary>
        /// Only the name, ultimate flag, dead factor and live factor are required. The seismic and
        /// wind factors default to 0, which leaves those loads out of the combination.
        /// </summary>
        public InLoadCombination(string name, bool isUlt, double dl, double ll,
            double eqx = 0.0, double eqy = 0.0, double eqz = 0.0, double wlx = 0.0, double wly = 0.0)
        {
            Name = name; IsUltimate = isUlt; DL = dl; LL = ll;
            EQX = eqx; EQY = eqy; EQZ = eqz; WLX = wlx; WLY = wly;
        }
    }
}
