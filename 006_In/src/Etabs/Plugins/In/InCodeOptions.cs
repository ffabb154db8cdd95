/*
 * Holds fixed reference data and small formulas for Indian structural design: seismic-code
 * profiles, municipal jurisdiction profiles, rebar geometry and development-length rules, and
 * concrete cover, grade and stiffness rules. Each profile class builds one static dictionary of
 * private instances when the type loads. Each exposes Get, which fetches an entry and falls back
 * to a default, and Parse, which turns free text into an enum key, so callers chain Parse then
 * Get. The rebar and concrete classes keep no state. Development length in compression reuses the
 * tension result, and the tension result draws on the bond-stress table. Nothing here can be
 * changed after construction.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    // =========================================================================
    // IS 1893 (Part 1) : 2016 vs future IS 1893 revision selection.
    // The current enforceable code is IS 1893 (Part 1):2016. A future
    // (PEHA-based) revision is modelled as an opt-in profile so the plugin
    // can be forward-compatible.
    // =========================================================================
    public enum InCodeVersion { IS_1893_2016, IS_1893_Future }
    /// <summary>
    /// Immutable bundle of the companion standard names tied to one seismic code version. The
    /// constructor is private, so the only instances are the two shared entries created in
    /// Profiles, and callers always receive one of those.
    /// </summary>
    public sealed class InCodeVersionProfile
    {
        public InCodeVersion Version { get; private set; }
        public string CodeName { get; private set; }
        public string ConcreteCode { get; private set; }      // IS 456
        public string DuctileCode { get; private set; }      // IS 13920
        public string TallBuildingCode { get; private set; } // IS 16700
        public string WindCode { get; private set; }         // IS 875 Part 3
        public string StatusNote { get; private set; }

        private InCodeVersionProfile(InCodeVersion version, string codeName, string concreteCode,
            string ductileCode, string tallCode, string windCode, string statusNote)
        {
            Version = version; CodeName = codeName; ConcreteCode = concreteCode;
            DuctileCode = ductileCode; TallBuildingCode = tallCode; WindCode = windCode;
            StatusNote = statusNote;
        }

        /// <summary>
        /// Holds one entry per InCodeVersion value. Both entries list the same concrete, ductile,
        /// tall-building and wind codes, so choosing the future profile changes only Version,
        /// CodeName and StatusNote.
        /// </summary>
        private static readonly Dictionary<InCodeVersion, InCodeVersionProfile> Profiles =
            new Dictionary<InCodeVersion, InCodeVersionProfile>
            {
                { InCodeVersion.IS_1893_2016, new InCodeVersionProfile(
                    InCodeVersion.IS_1893_2016,
                    "IS 1893 (Part 1):2016",
                    "IS 456:2000", "IS 13920:2016", "IS 16700:2023", "IS 875 (Part 3):2015",
                    "Active legally enforceable BIS standard across India (IS 1893:2025 was withdrawn by BIS).") },
                { InCodeVersion.IS_1893_Future, new InCodeVersionProfile(
                    InCodeVersion.IS_1893_Future,
                    "IS 1893 (Future PEHA Revision Profile)",
                    "IS 456:2000", "IS 13920:2016", "IS 16700:2023", "IS 875 (Part 3):2015",
                    "Forward-compatibility profile reserved for future BIS probabilistic seismic code notification.") }
            };

        /// <summary>
        /// An enum value missing from the dictionary, such as a cast integer, falls back to the
        /// IS_1893_2016 entry instead of throwing, so the result is never null.
        /// </summary>
        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile p;
            return Profiles.TryGetValue(v, out p) ? p : Profiles[InCodeVersion.IS_1893_2016];
        }

        /// <summary>
        /// Trims the text, upper-cases it and matches substrings. Null, empty or blank text, and
        /// any text without the markers, gives IS_1893_2016. Text containing FUTURE or 2025 gives
        /// IS_1893_Future, so " is 1893:2025 " maps to the future profile.
        /// </summary>
        public static InCodeVersion Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InCodeVersion.IS_1893_2016;
            string n = raw.Trim().ToUpperInvariant();
            if (n.Contains("FUTURE") || n.Contains("2025")) return InCodeVersion.IS_1893_Future;
            return InCodeVersion.IS_1893_2016;
        }
    }

    // =========================================================================
    // Municipal / Jurisdictional AHJ profiles.
    // =========================================================================
    public enum InMunicipalJurisdiction
    {
        /// <summary>
        /// National_NBC is the fallback value for both InMunicipalProfile.Get and
        /// InMunicipalProfile.Parse.
        /// </summary>
        National_NBC,
        BMC_Mumbai_DCPR,
        Maharashtra_UDCPR,
        Delhi_MCD_UBBL,
        Gujarat_GDCR,
        TamilNadu_TNCDBR,
        Karnataka_BBMP,
        Hill_State_Special
    }

    /// <summary>
    /// Immutable description of one approving jurisdiction: its bye-law, its proof-checking
    /// authority, the height in metres above which proof checking applies, and whether a structural
    /// audit is mandatory. As with the code profiles, instances come only from the static Map.
    /// </summary>
    public sealed class InMunicipalProfile
    {
        public InMunicipalJurisdiction Jurisdiction { get; private set; }
        public string Name { get; private set; }
        public string ByeLaw { get; private set; }
        public string ProofCheckingAuthority { get; private set; }
        public double ProofCheckHeightM { get; private set; }     // threshold ht above which proof check is mandatory
        public bool MandatoryStructuralAudit { get; private set; }
        public string Notes { get; private set; }

        private InMunicipalProfile(InMunicipalJurisdiction j, string name, string byeLaw, string proofAuth,
            double proofHeightM, bool audit, string notes)
        {
            Jurisdiction = j; Name = name; ByeLaw = byeLaw; ProofCheckingAuthority = proofAuth;
            ProofCheckHeightM = proofHeightM; MandatoryStructuralAudit = audit; Notes = notes;
        }

        /// <summary>
        /// Holds one entry per InMunicipalJurisdiction value. Proof-check heights range from 12 m
        /// for hill states to 24 m for Mumbai. The audit flag is true only for the Mumbai,
        /// Maharashtra and Gujarat entries.
        /// </summary>
        private static readonly Dictionary<InMunicipalJurisdiction, InMunicipalProfile> Map =
            new Dictionary<InMunicipalJurisdiction, InMunicipalProfile>
            {
                { InMunicipalJurisdiction.National_NBC, new InMunicipalProfile(
                    InMunicipalJurisdiction.National_NBC, "National (NBC 2016)", "NBC 2016 Part 6 + Model Building Bye-Laws (MBBL)",
                    "IIT / NIT / Empanelled Structural Peer Reviewer", 15, false, "Baseline BIS structural framework applicable nationwide.") },

                { InMunicipalJurisdiction.BMC_Mumbai_DCPR, new InMunicipalProfile(
                    InMunicipalJurisdiction.BMC_Mumbai_DCPR, "Mumbai (BMC / MCGM)", "Mumbai DCPR 2034",
                    "IIT Bombay / VJTI / BMC Empanelled Peer Reviewer", 24, true,
                    "Zone III, Vb=44 m/s coastal wind often governs tall towers; podium/backstay & pile foundations common; mandatory periodic structural audit >30 yrs.") },

                { InMunicipalJurisdiction.Maharashtra_UDCPR, new InMunicipalProfile(
                    InMunicipalJurisdiction.Maharashtra_UDCPR, "Maharashtra (UDCPR)", "Maharashtra UDCPR 2020",
                    "IIT Bombay / VNIT Nagpur / COEP / Empanelled Reviewer", 15, true,
                    "Unified state bye-laws (Pune, Thane, Navi Mumbai, Nagpur); Zones III-IV; mandatory structural audit regime.") },

                { InMunicipalJurisdiction.Delhi_MCD_UBBL, new InMunicipalProfile(
                    InMunicipalJurisdiction.Delhi_MCD_UBBL, "Delhi NCR (MCD / DDA)", "Unified Building Bye-Laws (UBBL 2016)",
                    "IIT Delhi / DTU / CBRI / MCD Empanelled Reviewer", 15, false,
                    "Entirely Seismic Zone IV (Z=0.24), Vb=47 m/s; alluvial soil liquefaction verification & strict IS 13920 compliance required.") },

                { InMunicipalJurisdiction.Gujarat_GDCR, new InMunicipalProfile(
                    InMunicipalJurisdiction.Gujarat_GDCR, "Gujarat (GDCR)", "Gujarat Comprehensive GDCR",
                    "IIT Gandhinagar / SVNIT Surat / LDCE / Empanelled Reviewer", 15, true,
                    "Post-Bhuj strict seismic regime (Kutch Zone V, Ahmedabad Zone III); dynamic RSA and IS 13920 strictly enforced.") },

                { InMunicipalJurisdiction.TamilNadu_TNCDBR, new InMunicipalProfile(
                    InMunicipalJurisdiction.TamilNadu_TNCDBR, "Tamil Nadu (CMDA / TNCDBR)", "TNCDBR 2019",
                    "IIT Madras / Anna University / NIT Trichy", 18.3, false,
                    "Zones II-III; severe eastern coastal cyclonic wind (Vb=50 m/s, k4 up to 1.30); marine clay & coastal corrosion exposure.") },

                { InMunicipalJurisdiction.Karnataka_BBMP, new InMunicipalProfile(
                    InMunicipalJurisdiction.Karnataka_BBMP, "Karnataka (BBMP / Bengaluru)", "BBMP Building Bye-Laws",
                    "IISc Bengaluru / NITK Surathkal / Empanelled Reviewer", 15, false,
                    "Zone II (Z=0.10), Vb=33 m/s; strong focus on flat-slab deflection, punching shear, and steel tonnage optimization (kg/sq.ft).") },

                { InMunicipalJurisdiction.Hill_State_Special, new InMunicipalProfile(
                    InMunicipalJurisdiction.Hill_State_Special, "Hill & North-East States", "State Hill Town Planning & Slope Stability Bye-Laws",
                    "IIT Roorkee / IIT Guwahati / IIT Mandi / NIT", 12, false,
                    "Seismic Zones IV-V (Z=0.24-0.36); snow load (IS 875 Part 4) at high elevations; step-back / slope stability & strict cantilever limits.") }
            };

        /// <summary>
        /// Unknown enum values fall back to the National_NBC entry, so the result is never null.
        /// </summary>
        public static InMunicipalProfile Get(InMunicipalJurisdiction j)
        {
            InMunicipalProfile p;
            return Map.TryGetValue(j, out p) ? p : Map[InMunicipalJurisdiction.National_NBC];
        }

        /// <summary>
        /// The keyword rules run top to bottom and the first match wins, so their order decides
        /// ambiguous text. For example, text containing both MUMBAI and UDCPR maps to Mumbai. Blank
        /// or unmatched text gives National_NBC.
        /// </summary>
        public static InMunicipalJurisdiction Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InMunicipalJurisdiction.National_NBC;
            string n = raw.Trim().ToUpperInvariant();
            // UDCPR contains DCPR as a substring, so the DCPR test excludes it; without that
            // guard, input naming only UDCPR would be routed to Mumbai instead of reaching the
            // Maharashtra rule.
            if (n.Contains("BMC") || n.Contains("MUMBAI") || (n.Contains("DCPR") && !n.Contains("UDCPR"))) return InMunicipalJurisdiction.BMC_Mumbai_DCPR;
            if (n.Contains("UDCPR") || n.Contains("MAHARASHTRA") || n.Contains("PUNE")) return InMunicipalJurisdiction.Maharashtra_UDCPR;
            if (n.Contains("DELHI") || n.Contains("MCD") || n.Contains("UBBL") || n.Contains("NCR")) return InMunicipalJurisdiction.Delhi_MCD_UBBL;
            if (n.Contains("GUJARAT") || n.Contains("GDCR") || n.Contains("AHMEDABAD") || n.Contains("SURAT")) return InMunicipalJurisdiction.Gujarat_GDCR;
            if (n.Contains("TAMIL") || n.Contains("CHENNAI") || n.Contains("TNCDBR") || n.Contains("CMDA")) return InMunicipalJurisdiction.TamilNadu_TNCDBR;
            if (n.Contains("KARNATAKA") || n.Contains("BBMP") || n.Contains("BENGALURU") || n.Contains("BANGALORE")) return InMunicipalJurisdiction.Karnataka_BBMP;
            if (n.Contains("HILL") || n.Contains("UTTARAKHAND") || n.Contains("HIMACHAL") || n.Contains("ASSAM") || n.Contains("GUWAHATI")) return InMunicipalJurisdiction.Hill_State_Special;
            return InMunicipalJurisdiction.National_NBC;
        }
    }

    // =========================================================================
    // Indian Rebar (Fe 500/500D) BBS + development-length utilities.
    // =========================================================================
    public sealed class InRebarSpec
    {
        public int DiaMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double WeightKgPerM { get; private set; }   // W = d^2/162
        /// <summary>
        /// Derives area and unit mass from the diameter once, at construction. A 16 mm bar gives
        /// pi·256/4 ≈ 201.06 mm² and 256/162 ≈ 1.580 kg/m. The diameter is not checked, so a zero
        /// diameter yields zero area and zero weight.
        /// </summary>
        public InRebarSpec(int diaMm)
        {
            DiaMm = diaMm;
            AreaMm2 = Math.PI * diaMm * diaMm / 4.0;
            WeightKgPerM = (diaMm * diaMm) / 162.0;
        }
    }

    /// <summary>
    /// Rebar helpers that keep no state. StandardBars lists the stocked diameters in ascending
    /// order, and FindNearestStandardDia relies on that order.
    /// </summary>
    public static class InRebar
    {
        public const double EsMpa = 200000.0;             // IS 456:2000 Cl. 5.6.3
        /// <summary>
        /// Partial safety factor on steel. The 0.87 in the development-length formula equals 1/1.15
        /// ≈ 0.87, but it is written there as a literal rather than computed from this constant.
        /// </summary>
        public const double GammaMs = 1.15;

        /// <summary>
        /// Applies the same d²/162 rule as InRebarSpec without creating a spec object; for example,
        /// 12 mm gives 144/162 ≈ 0.889 kg/m.
        /// </summary>
        public static double UnitWeightKgPerM(int diaMm) { return (diaMm * diaMm) / 162.0; }
        public static double AreaMm2(int diaMm) { return Math.PI * diaMm * diaMm / 4.0; }

        /// <summary>IS 2502:1963 bend deduction for a given bend angle (degrees).</summary>
        public static double BendDeductionMm(int diaMm, int angleDeg)
        {
            // Angles up to 45° deduct 1d, angles above 45° up to 90° deduct 2d, and anything
            // larger deducts 3d. For example, a 12 mm bar bent at 135° deducts 36 mm.
            if (angleDeg <= 45) return 1.0 * diaMm;
            if (angleDeg <= 90) return 2.0 * diaMm;
            return 3.0 * diaMm;
        }

        /// <summary>IS 13920:2016 Cl. 6.3.1 / 7.4.1: seismic hook = 10d or 75mm, whichever is greater.</summary>
        public static double SeismicHookExtensionMm(int diaMm) { return Math.Max(10.0 * diaMm, 75.0); }

        /// <summary>
        /// IS 456:2000 Cl. 26.2.1 Development Length in tension for deformed bars
        /// (plain-bar bond stress increased by 60%).
        /// Ld = (0.87 * fy * d) / (4 * tau_bd), rounded up to nearest 10mm (site practice).
        /// </summary>
        public static double DevelopmentLengthTensionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // Default: Fe 500/500D High Yield Deformed (tau_bd = 1.6 * tau_bd for Plain Mild Steel => Fe500D Ld ~44d)
            double tauPlain = DesignBondStressPlainMpa(fckMpa);
            // Raises the plain-bar bond stress by 60%. fyMpa still enters the result through
            // sigma, but this multiplier is the same for every steel grade.
            const double Fe500D_Multiplier = 1.6;
            double tau = Fe500D_Multiplier * tauPlain;
            double sigma = 0.87 * fyMpa;
            // Worked case: d=16, fck=25, fy=500 gives tau = 1.6·1.4 = 2.24 and sigma = 435, so ld
            // = 16·435/8.96 ≈ 776.8 mm.
            double ld = (diaMm * sigma) / (4.0 * tau);
            // Rounds up to the next multiple of 10 mm, so 776.8 becomes 780; an exact 770 stays
            // 770, and the result is never shorter than computed.
            return Math.Ceiling(ld / 10.0) * 10.0;
        }

        /// <summary>IS 456:2000 Cl. 26.2.1.2: Ld compression = Ld tension / 1.25, rounded up to nearest 10mm.</summary>
        public static double DevelopmentLengthCompressionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // Starts from the tension length after it has already been rounded, then rounds again.
            // For the case above, 780/1.25 = 624, which becomes 630 mm.
            double ldTen = DevelopmentLengthTensionMm(diaMm, fckMpa, fyMpa);
            return Math.Ceiling((ldTen / 1.25) / 10.0) * 10.0;
        }

        /// <summary>
        /// Thresholds are checked from the highest grade down, so a grade between steps takes the
        /// lower step. fck 27 gives 1.4, and fck 20, or any value below 25 including zero, gives
        /// 1.2.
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
        /// Returns the smallest stocked diameter that is not less than the target: 13.2 gives 16
        /// and 20 gives 20. Targets above 32 are capped at 32, and zero or negative targets give 8.
        /// </summary>
        public static int FindNearestStandardDia(double targetDiaMm)
        {
            for (int i = 0; i < StandardBars.Length; i++)
                if (StandardBars[i].DiaMm >= targetDiaMm) return StandardBars[i].DiaMm;
            return 32;
        }

        /// <summary>
        /// Must stay in ascending diameter order so that the first-match scan above finds the
        /// smallest bar that fits. Declaring it after its user is fine, because the static field is
        /// initialised before any static member is used.
        /// </summary>
        public static readonly InRebarSpec[] StandardBars = new InRebarSpec[]
        {
            new InRebarSpec(8), new InRebarSpec(10), new InRebarSpec(12), new InRebarSpec(16),
            new InRebarSpec(20), new InRebarSpec(25), new InRebarSpec(28), new InRebarSpec(32)
        };
    }

    /// <summary>
    /// Concrete helpers that keep no state. EcMpa, FcrMpa and the punching-stress method raise fck
    /// to at least 15 MPa before taking the square root, so lower grades, including negative ones,
    /// are treated as 15.
    /// </summary>
    public static class InConcrete
    {
        public const double GammaMc = 1.5;   // IS 456:2000 cl. 36.4.2
        public const double DensityKnPerM3 = 25.0;

        /// <summary>
        /// fck 25 gives 5000·5 = 25000 MPa. fck 10 is raised to 15, giving 5000·√15 ≈ 19365 MPa.
        /// </summary>
        public static double EcMpa(double fckMpa) { return 5000.0 * Math.Sqrt(Math.Max(15.0, fckMpa)); }
        /// <summary>
        /// fck 25 gives 0.7·5 = 3.5 MPa.
        /// </summary>
        public static double FcrMpa(double fckMpa) { return 0.7 * Math.Sqrt(Math.Max(15.0, fckMpa)); }
        public static double PermissiblePunchingStressMpa(double fckMpa, double betaC)
        {
            // The factor min(1, 0.5+betaC) reaches 1 once betaC is at least 0.5. For fck 25, betaC
            // 0.25 gives 0.75·0.25·5 ≈ 0.94 MPa, and betaC 1 gives 1.25 MPa.
            return Math.Min(1.0, 0.5 + betaC) * 0.25 * Math.Sqrt(Math.Max(15.0, fckMpa));
        }

        /// <summary>
        /// Exposure values not covered by the switch fall back to 25, the same as Moderate.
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
                default: return 25;
            }
        }

        /// <summary>
        /// Takes the larger of the exposure-based cover and a minimum for the member type. A Severe
        /// column gives max(40, 45) = 45 mm, and a Mild footing gives max(50, 20) = 50 mm. An
        /// unknown exposure uses 30, and an unknown member type gets the exposure value alone.
        /// </summary>
        public static int NominalCoverMm(InExposureClass exp, InMemberType member)
        {
            int baseCov;
            switch (exp)
            {
                case InExposureClass.Mild:      baseCov = 20; break;
                case InExposureClass.Moderate:  baseCov = 30; break;
                case InExposureClass.Severe:    baseCov = 45; break;
                case InExposureClass.VerySevere:baseCov = 50; break;
                case InExposureClass.Extreme:   baseCov = 75; break;
                default: baseCov = 30; break;
            }
            switch (member)
            {
                case InMemberType.Slab:         return Math.Max(20, baseCov);
                case InMemberType.Beam:         return Math.Max(25, baseCov);
                case InMemberType.Column:       return Math.Max(40, baseCov);
                case InMemberType.ShearWall:    return Math.Max(25, baseCov);
                case InMemberType.Footing:      return Math.Max(50, baseCov);
                case InMemberType.PileCap:      return Math.Max(75, baseCov);
                case InMemberType.RetainingWall:return Math.Max(45, baseCov);
                default:                        return baseCov;
            }
        }

        /// <summary>
        /// The order of tests matters: EXTREME and VERY are tested before SEVERE, because "very
        /// severe" also contains "severe". Blank or unrecognised text gives Moderate.
        /// </summary>
        public static InExposureClass ParseExposure(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InExposureClass.Moderate;
            string n = raw.Trim().ToUpperInvariant();
            if (n.Contains("EXTREME")) return InExposureClass.Extreme;
            if (n.Contains("VERY")) return InExposureClass.VerySevere;
            if (n.Contains("SEVERE")) return InExposureClass.Severe;
            if (n.Contains("MILD")) return InExposureClass.Mild;
            return InExposureClass.Moderate;
        }
    }
}
