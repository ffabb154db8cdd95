/*
 * Provides fixed lookup data for Indian structural design: two code-version profiles, eight
 * municipal jurisdiction profiles and a list of standard rebar sizes, plus static rebar formulas.
 * Each profile class keeps its instances in a private static dictionary that is built once when
 * the type initializes. Parse turns free text into an enum key with case-insensitive substring
 * tests, and Get turns that key into a profile, falling back to a baseline entry when the key is
 * not in the table. InRebar's length methods build on each other: compression development length
 * is derived from the already rounded tension length, which uses the bond-stress step table.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// Versioned codification profiles for India (BIS 2016 and Prospective Revisions).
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

        /// <summary>
        /// The constructor is private and every property has a private setter, so the only
        /// instances are the ones in the Profiles table and they cannot change after the type
        /// initializes.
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
        /// Holds two entries. They carry the same concrete, ductile, tall-building and wind code
        /// strings and differ only in code name and status note.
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

        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile p;
            // Any enum value without an entry falls back to the IS_1893_2016 profile, so callers
            // never get null. That key must therefore stay in the table, or the fallback lookup
            // throws KeyNotFoundException.
            if (!Profiles.TryGetValue(v, out p)) return Profiles[InCodeVersion.IS_1893_2016];
            return p;
        }

        public static InCodeVersion Parse(string raw)
        {
            // Null, empty or whitespace-only input maps to the 2016 profile key.
            if (string.IsNullOrWhiteSpace(raw)) return InCodeVersion.IS_1893_2016;
            string up = raw.Trim().ToUpperInvariant();
            // The text is trimmed and upper-cased before the substring tests, so "future" and "
            // Future " both match. Any text containing "2025" also maps to Future, for example "IS
            // 1893:2025". Every other text, including "2016" and unrelated words, falls through to
            // the 2016 key.
            if (up.Contains("FUTURE") || up.Contains("2025")) return InCodeVersion.IS_1893_Future;
            return InCodeVersion.IS_1893_2016;
        }
    }

    /// <summary>
    /// Municipal jurisdictional profiles mapping strict seismic zones, wind microzones, and designated plan checking authorities across India.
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
            Jurisdiction = j;
            Name = name;
            ByeLaw = byeLaw;
            ProofCheckingAuthority = proofAuth;
            ProofCheckHeightM = proofHeightM;
            MandatoryStructuralAudit = audit;
            Notes = notes;
        }

        /// <summary>
        /// Holds eight entries, each keyed by its own jurisdiction. National_NBC is the fallback
        /// for both Get and Parse, so it must remain in the map.
        /// </summary>
        private static readonly Dictionary<InMunicipalJurisdiction, InMunicipalProfile> Map = new Dictionary<InMunicipalJurisdiction, InMunicipalProfile>
        {
            { InMunicipalJurisdiction.National_NBC, new InMunicipalProfile(InMunicipalJurisdiction.National_NBC, "National (NBC 2016)", "NBC 2016 Part 6 + Model Building Bye-Laws (MBBL)", "IIT / NIT / Empanelled Structural Peer Reviewer", 15.0, false, "Baseline BIS structural framework applicable nationwide.") },
            { InMunicipalJurisdiction.BMC_Mumbai_DCPR, new InMunicipalProfile(InMunicipalJurisdiction.BMC_Mumbai_DCPR, "Mumbai (BMC / MCGM)", "Mumbai DCPR 2034", "IIT Bombay / VJTI / BMC Empanelled Peer Reviewer", 24.0, true, "Zone III, Vb=44 m/s coastal wind often governs tall towers; podium/backstay & pile foundations common; mandatory periodic structural audit >30 yrs.") },
            { InMunicipalJurisdiction.Maharashtra_UDCPR, new InMunicipalProfile(InMunicipalJurisdiction.Maharashtra_UDCPR, "Maharashtra (UDCPR)", "Maharashtra UDCPR 2020", "IIT Bombay / VNIT Nagpur / COEP / Empanelled Reviewer", 15.0, true, "Unified state bye-laws (Pune, Thane, Navi Mumbai, Nagpur); Zones III-IV; mandatory structural audit regime.") },
            { InMunicipalJurisdiction.Delhi_MCD_UBBL, new InMunicipalProfile(InMunicipalJurisdiction.Delhi_MCD_UBBL, "Delhi NCR (MCD / DDA)", "Unified Building Bye-Laws (UBBL 2016)", "IIT Delhi / DTU / CBRI / MCD Empanelled Reviewer", 15.0, false, "Entirely Seismic Zone IV (Z=0.24), Vb=47 m/s; alluvial soil liquefaction verification & strict IS 13920 compliance required.") },
            { InMunicipalJurisdiction.Gujarat_GDCR, new InMunicipalProfile(InMunicipalJurisdiction.Gujarat_GDCR, "Gujarat (GDCR)", "Gujarat Comprehensive GDCR", "IIT Gandhinagar / SVNIT Surat / LDCE / Empanelled Reviewer", 15.0, true, "Post-Bhuj strict seismic regime (Kutch Zone V, Ahmedabad Zone III); dynamic RSA and IS 13920 strictly enforced.") },
            { InMunicipalJurisdiction.TamilNadu_TNCDBR, new InMunicipalProfile(InMunicipalJurisdiction.TamilNadu_TNCDBR, "Tamil Nadu (CMDA / TNCDBR)", "TNCDBR 2019", "IIT Madras / Anna University / NIT Trichy", 18.3, false, "Zones II-III; severe eastern coastal cyclonic wind (Vb=50 m/s, k4 up to 1.30); marine clay & coastal corrosion exposure.") },
            { InMunicipalJurisdiction.Karnataka_BBMP, new InMunicipalProfile(InMunicipalJurisdiction.Karnataka_BBMP, "Karnataka (BBMP / Bengaluru)", "BBMP Building Bye-Laws", "IISc Bengaluru / NITK Surathkal / Empanelled Reviewer", 15.0, false, "Zone II (Z=0.10), Vb=33 m/s; strong focus on flat-slab deflection, punching shear, and steel tonnage optimization (kg/sq.ft).") },
            { InMunicipalJurisdiction.Hill_State_Special, new InMunicipalProfile(InMunicipalJurisdiction.Hill_State_Special, "Hill & North-East States", "State Hill Town Planning & Slope Stability Bye-Laws", "IIT Roorkee / IIT Guwahati / IIT Mandi / NIT", 12.0, false, "Seismic Zones IV-V (Z=0.24-0.36); snow load (IS 875 Part 4) at high elevations; step-back / slope stability & strict cantilever limits.") }
        };

        public static InMunicipalProfile Get(InMunicipalJurisdiction j)
        {
            InMunicipalProfile p;
            // Any unmapped jurisdiction value returns the National_NBC profile instead of null.
            if (!Map.TryGetValue(j, out p)) return Map[InMunicipalJurisdiction.National_NBC];
            return p;
        }

        public static InMunicipalJurisdiction Parse(string raw)
        {
            // Null or blank text maps to the national profile.
            if (string.IsNullOrWhiteSpace(raw)) return InMunicipalJurisdiction.National_NBC;
            string up = raw.Trim().ToUpperInvariant();
            // Tests run in order and the first match wins. "UDCPR" contains "DCPR", so it has to
            // be checked before the Mumbai test below, or "Pune UDCPR" would map to Mumbai.
            // "MUMBAI DCPR" still reaches the Mumbai branch.
            if (up.Contains("UDCPR")) return InMunicipalJurisdiction.Maharashtra_UDCPR;
            // A text naming both Mumbai and Maharashtra, such as "Mumbai, Maharashtra", maps to
            // Mumbai because this test comes first.
            if (up.Contains("BMC") || up.Contains("MUMBAI") || up.Contains("DCPR")) return InMunicipalJurisdiction.BMC_Mumbai_DCPR;
            if (up.Contains("UDCPR") || up.Contains("MAHARASHTRA") || up.Contains("PUNE")) return InMunicipalJurisdiction.Maharashtra_UDCPR;
            if (up.Contains("DELHI") || up.Contains("MCD") || up.Contains("UBBL") || up.Contains("NCR")) return InMunicipalJurisdiction.Delhi_MCD_UBBL;
            if (up.Contains("GUJARAT") || up.Contains("GDCR") || up.Contains("AHMEDABAD") || up.Contains("SURAT")) return InMunicipalJurisdiction.Gujarat_GDCR;
            if (up.Contains("TAMIL") || up.Contains("CHENNAI") || up.Contains("TNCDBR") || up.Contains("CMDA")) return InMunicipalJurisdiction.TamilNadu_TNCDBR;
            if (up.Contains("KARNATAKA") || up.Contains("BBMP") || up.Contains("BENGALURU") || up.Contains("BANGALORE")) return InMunicipalJurisdiction.Karnataka_BBMP;
            if (up.Contains("HILL") || up.Contains("UTTARAKHAND") || up.Contains("HIMACHAL") || up.Contains("ASSAM") || up.Contains("GUWAHATI")) return InMunicipalJurisdiction.Hill_State_Special;
            // Text that matches none of the keywords falls back to the national profile.
            return InMunicipalJurisdiction.National_NBC;
        }
    }

    /// <summary>
    /// IS 1786:2008 Reinforcing Steel Profile (High Strength Deformed Grade Fe 500D / 550D).
    /// </summary>
    public sealed class InRebarSpec
    {
        public int DiaMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double WeightKgPerM { get; private set; } // Theoretical weight = d^2/162

        /// <summary>
        /// Derives area and unit weight from the diameter alone. For 16 mm: area = pi·256/4 ≈
        /// 201.06 mm² and weight = 256/162 ≈ 1.580 kg/m. A diameter of 0 gives zero for both.
        /// </summary>
        public InRebarSpec(int diaMm)
        {
            DiaMm = diaMm;
            AreaMm2 = Math.PI * diaMm * diaMm / 4.0;
            WeightKgPerM = (diaMm * diaMm) / 162.0;
        }
    }

    /// <summary>
    /// IS 456:2000 + IS 13920:2016 codified design capacity engine for BIS Limit State Design.
    /// </summary>
    public static class InRebar
    {
        // BIS Constants [IS 456:2000 Cl. 36.2.3]
        public const double EsMpa = 200000.0;
        public const double GammaMs = 1.15; // Partial safety factor for steel

        public static double UnitWeightKgPerM(int diaMm)
        {
            // Same formula as InRebarSpec.WeightKgPerM, computed without building a spec. For 12
            // mm: 144/162 ≈ 0.889 kg/m.
            return (diaMm * diaMm) / 162.0;
        }

        public static double AreaMm2(int diaMm)
        {
            return Math.PI * diaMm * diaMm / 4.0;
        }

        // IS 2502 / IS 13920 Bend Deduction (mm) per bend
        public static double BendDeductionMm(int diaMm, int angleDeg)
        {
            // The deduction steps with the bend angle. Angles up to 45 give 1d, up to 90 give 2d,
            // and anything larger gives 3d. A 12 mm bar with a 135-degree hook therefore deducts
            // 36 mm. Zero or negative angles land in the 1d step.
            if (angleDeg <= 45) return 1.0 * diaMm;
            if (angleDeg <= 90) return 2.0 * diaMm;
            return 3.0 * diaMm; // 135-degree seismic hook
        }

        // IS 2502 Hook Extension: max(10d, 75mm)
        public static double SeismicHookExtensionMm(int diaMm)
        {
            // The 75 mm floor governs only for bars under 7.5 mm. An 8 mm bar gives max(80, 75) =
            // 80 mm.
            return Math.Max(10.0 * diaMm, 75.0);
        }

        // IS 456:2000 Development Length for Tension (Cl. 26.2.1) and Compression (Cl. 26.2.1.1)
        public static double DevelopmentLengthTensionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // Worked case for a 16 mm bar with fck = 25 and fy = 500. Bond stress is 1.4, or 2.24
            // for deformed bars, and sigmaS is 435, so ld = 16·435/(4·2.24) ≈ 776.8 mm. This is
            // rounded up to 780 mm.
            double tauBd = DesignBondStressPlainMpa(fckMpa); // MPa
            double tauBdDef = 1.6 * tauBd; // deformed bars
            double sigmaS = 0.87 * fyMpa; // design stress 0.87fy
            double ldMm = (diaMm * sigmaS) / (4.0 * tauBdDef);
            return Math.Ceiling(ldMm / 10.0) * 10; // Round up to nearest 10mm
        }

        public static double DevelopmentLengthCompressionMm(int diaMm, double fckMpa, double fyMpa)
        {
            // Divides the rounded tension length by 1.25 and rounds up again to a 10 mm step. The
            // 780 mm tension case above gives 624, which becomes 630 mm.
            double ldT = DevelopmentLengthTensionMm(diaMm, fckMpa, fyMpa);
            return Math.Ceiling((ldT / 1.25) / 10.0) * 10;
        }

        // IS 456:2000 Cl. 26.2.1 Design Bond Stress (plain bars)
        public static double DesignBondStressPlainMpa(double fckMpa)
        {
            // Step table checked from the highest grade down, so fck = 32 gets 1.5. Any fck below
            // 25, including zero or negative values, gets 1.2.
            if (fckMpa >= 40) return 1.9;
            if (fckMpa >= 35) return 1.7;
            if (fckMpa >= 30) return 1.5;
            if (fckMpa >= 25) return 1.4;
            return 1.2;
        }

        // Helper to find nearest standard commercial bar size
        public static int FindNearestStandardDia(double targetDiaMm)
        {
            // Returns the first bar at least as large as the target. This relies on StandardBars
            // being in ascending order, so a target of 17 gives 20 and a target of 8 or less gives
            // 8. Targets above 32 (and NaN, since every comparison is false) return 32.
            foreach (var s in StandardBars)
            {
                if (s.DiaMm >= targetDiaMm) return s.DiaMm;
            }
            return 32;
        }

        /// <summary>
        /// Must stay sorted by ascending diameter for FindNearestStandardDia. The array is built
        /// when the type initializes, before any of the static methods run.
        /// </summary>
        public static readonly InRebarSpec[] StandardBars = new InRebarSpec[]
        {
            new InRebarSpec(8),  new InRebarSpec(10), new InRebarSpec(12), new InRebarSpec(16),
            new InRebarSpec(20), new InRebarSpec(25), new InRebarSpec(28), new InRebarSpec(32)
        };
    }
}
