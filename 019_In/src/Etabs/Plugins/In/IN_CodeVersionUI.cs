using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// IS 1893:2016 BIS standard dispatch profile.
    /// </summary>
    public sealed class InCodeVersionProfile
    {
        /// <summary>
        /// This table is built once, when the class is first used. Its two keys are the only
        /// versions Get can return; any other enum value falls back to the 2016 entry.
        /// </summary>
        private static readonly Dictionary<InCodeVersion, InCodeVersionProfile> Profiles =
            new Dictionary<InCodeVersion, InCodeVersionProfile>
        {
            {
                InCodeVersion.IS_1893_2016,
                new InCodeVersionProfile(
                    InCodeVersion.IS_1893_2016,
                    "IS 1893 (Part 1):2016",
                    concreteCode: "IS 456:2000",
                    ductileCode: "IS 13920:2016",
                    tallCode: "IS 16700:2023",
                    windCode: "IS 875 (Part 3):2015",
                    statusNote:
                        "Active legally enforceable BIS standard across India (IS 1893:2025 was withdrawn by BIS).")
            },
            {
                InCodeVersion.IS_1893_Future,
                new InCodeVersionProfile(
                    InCodeVersion.IS_1893_Future,
                    "IS 1893 (Future PEHA Revision Profile)",
                    concreteCode: "IS 456:2000",
                    ductileCode: "IS 13920:2016",
                    tallCode: "IS 16700:2023",
                    windCode: "IS 875 (Part 3):2015",
                    statusNote:
                        "Forward-compatibility profile reserved for future BIS probabilistic seismic code notification.")
            }
        };

        public InCodeVersion Version { get; private set; }
        public string CodeName { get; private set; }
        public string ConcreteCode { get; private set; }
        public string DuctileCode { get; private set; }
        public string TallBuildingCode { get; private set; }
        public string WindCode { get; private set; }
        public string StatusNote { get; private set; }

        /// <summary>
        /// The constructor is private, so only the static table creates profiles, and the private
        /// setters mean a profile never changes after construction.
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

        /// <summary>Maps a parsed <see cref="InCodeVersion"/> enum value to its full normative profile bundle.</summary>
        /// <param name="v">Resolved IS 1893 version enum value.</param>
        /// <returns>The cached <see cref="InCodeVersionProfile"/> matching <paramref name="v"/>. Falls back to <see cref="InCodeVersion.IS_1893_2016"/> for any unrecognized input.</returns>
        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile prof;
            // The indexer assumes the 2016 entry is always present in the table, so removing it
            // would make this fallback throw instead of returning a profile.
            if (!Profiles.TryGetValue(v, out prof))
                return Profiles[InCodeVersion.IS_1893_2016];
            return prof;
        }

        /// <summary>Parses a raw text input (from form fields or chart labels) into the matching <see cref="InCodeVersion"/> enum.</summary>
        /// <param name="raw">Raw text input containing the IS code name or year designator.</param>
        /// <returns>The resolved IS 1893 enum value.</returns>
        /// <remarks>Returns <see cref="InCodeVersion.IS_1893_Future"/> when the text contains "FUTURE" or "2025"; defaults to <see cref="InCodeVersion.IS_1893_2016"/> otherwise, including null/empty input.</remarks>
        public static InCodeVersion Parse(string raw)
        {
            // Null, empty and whitespace input resolve to the 2016 version.
            if (string.IsNullOrWhiteSpace(raw)) return InCodeVersion.IS_1893_2016;
            string u = raw.Trim().ToUpperInvariant();
            // Text containing "FUTURE" or "2025" anywhere, in any case, selects the future
            // profile. Every other string, including unrelated text, resolves to the 2016 version.
            if (u.Contains("FUTURE") || u.Contains("2025"))
                return InCodeVersion.IS_1893_Future;
            return InCodeVersion.IS_1893_2016;
        }
    }
}

namespace Etabs.Plugins.In
{
    /// <summary>
    /// Municipal, urban-planning, and code-checking-authority profiles
    /// governing peer-review jurisdiction, proof-check height thresholds,
    /// and mandatory structural audits.
    /// </summary>
    public sealed class InMunicipalProfile
    {
        /// <summary>
        /// Holds one entry per jurisdiction. ProofCheckHeightM is a height in metres, and the notes
        /// are display text that this class only carries.
        /// </summary>
        private static readonly Dictionary<InMunicipalJurisdiction, InMunicipalProfile> Map =
            new Dictionary<InMunicipalJurisdiction, InMunicipalProfile>
        {
            {
                InMunicipalJurisdiction.National_NBC,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.National_NBC,
                    "National (NBC 2016)",
                    byeLaw: "NBC 2016 Part 6 + Model Building Bye-Laws (MBBL)",
                    proofAuth: "IIT / NIT / Empanelled Structural Peer Reviewer",
                    proofHeightM: 15.0,
                    audit: false,
                    notes: "Baseline BIS structural framework applicable nationwide.")
            },
            {
                InMunicipalJurisdiction.BMC_Mumbai_DCPR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.BMC_Mumbai_DCPR,
                    "Mumbai (BMC / MCGM)",
                    byeLaw: "Mumbai DCPR 2034",
                    proofAuth: "IIT Bombay / VJTI / BMC Empanelled Peer Reviewer",
                    proofHeightM: 24.0,
                    audit: true,
                    notes: "Zone III, Vb=44 m/s coastal wind often governs tall towers; podium/backstay & pile foundations common; mandatory periodic structural audit >30 yrs.")
            },
            {
                InMunicipalJurisdiction.Maharashtra_UDCPR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Maharashtra_UDCPR,
                    "Maharashtra (UDCPR)",
                    byeLaw: "Maharashtra UDCPR 2020",
                    proofAuth: "IIT Bombay / VNIT Nagpur / COEP / Empanelled Reviewer",
                    proofHeightM: 15.0,
                    audit: true,
                    notes: "Unified state bye-laws (Pune, Thane, Navi Mumbai, Nagpur); Zones III-IV; mandatory structural audit regime.")
            },
            {
                InMunicipalJurisdiction.Delhi_MCD_UBBL,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Delhi_MCD_UBBL,
                    "Delhi NCR (MCD / DDA)",
                    byeLaw: "Unified Building Bye-Laws (UBBL 2016)",
                    proofAuth: "IIT Delhi / DTU / CBRI / MCD Empanelled Reviewer",
                    proofHeightM: 15.0,
                    audit: false,
                    notes: "Entirely Seismic Zone IV (Z=0.24), Vb=47 m/s; alluvial soil liquefaction verification & strict IS 13920 compliance required.")
            },
            {
                InMunicipalJurisdiction.Gujarat_GDCR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Gujarat_GDCR,
                    "Gujarat (GDCR)",
                    byeLaw: "Gujarat Comprehensive GDCR",
                    proofAuth: "IIT Gandhinagar / SVNIT Surat / LDCE / Empanelled Reviewer",
                    proofHeightM: 15.0,
                    audit: true,
                    notes: "Post-Bhuj strict seismic regime (Kutch Zone V, Ahmedabad Zone III); dynamic RSA and IS 13920 strictly enforced.")
            },
            {
                InMunicipalJurisdiction.TamilNadu_TNCDBR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.TamilNadu_TNCDBR,
                    "Tamil Nadu (CMDA / TNCDBR)",
                    byeLaw: "TNCDBR 2019",
                    proofAuth: "IIT Madras / Anna University / NIT Trichy",
                    proofHeightM: 18.3,
                    audit: false,
                    notes: "Zones II-III; severe eastern coastal cyclonic wind (Vb=50 m/s, k4 up to 1.30); marine clay & coastal corrosion exposure.")
            },
            {
                InMunicipalJurisdiction.Karnataka_BBMP,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Karnataka_BBMP,
                    "Karnataka (BBMP / Bengaluru)",
                    byeLaw: "BBMP Building Bye-Laws",
                    proofAuth: "IISc Bengaluru / NITK Surathkal / Empanelled Reviewer",
                    proofHeightM: 15.0,
                    audit: false,
                    notes: "Zone II (Z=0.10), Vb=33 m/s; strong focus on flat-slab deflection, punching shear, and steel tonnage optimization (kg/sq.ft).")
            },
            {
                InMunicipalJurisdiction.Hill_State_Special,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Hill_State_Special,
                    "Hill & North-East States",
                    byeLaw: "State Hill Town Planning & Slope Stability Bye-Laws",
                    proofAuth: "IIT Roorkee / IIT Guwahati / IIT Mandi / NIT",
                    proofHeightM: 12.0,
                    audit: false,
                    notes: "Seismic Zones IV-V (Z=0.24-0.36); snow load (IS 875 Part 4) at high elevations; step-back / slope stability & strict cantilever limits.")
            }
        };

        public InMunicipalJurisdiction Jurisdiction { get; private set; }
        public string Name { get; private set; }
        public string ByeLaw { get; private set; }
        public string ProofCheckingAuthority { get; private set; }
        public double ProofCheckHeightM { get; private set; }
        public bool MandatoryStructuralAudit { get; private set; }
        public string Notes { get; private set; }

        /// <summary>
        /// The constructor is private, so instances come only from the static map, and every
        /// property is fixed once set here.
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

        /// <summary>Maps a parsed <see cref="InMunicipalJurisdiction"/> enum value to its full normative profile bundle.</summary>
        /// <param name="j">Site-specific jurisdiction region enum value.</param>
        /// <returns>The cached <see cref="InMunicipalProfile"/> matching <paramref name="j"/>. Falls back to <see cref="InMunicipalJurisdiction.National_NBC"/> for any unrecognized input.</returns>
        public static InMunicipalProfile Get(InMunicipalJurisdiction j)
        {
            InMunicipalProfile prof;
            // Unknown values return the National entry, so callers get a non-null profile as long
            // as that entry stays in the map.
            if (!Map.TryGetValue(j, out prof))
                return Map[InMunicipalJurisdiction.National_NBC];
            return prof;
        }

        /// <summary>Parses a raw text input (from form fields or chart labels) into the matching <see cref="InMunicipalJurisdiction"/> enum.</summary>
        /// <param name="raw">Raw text input containing state, UT, or city name triggers.</param>
        /// <returns>The resolved jurisdiction enum value.</returns>
        /// <remarks>Matches city/state aliases (BMC/Mumbai, MCD/UBBL, CMDA/TNCDBR, BBMP/Bengaluru, Guwahati/Hill, etc.); defaults to <see cref="InMunicipalJurisdiction.National_NBC"/> for null/empty input or unrecognized names.</remarks>
        public static InMunicipalJurisdiction Parse(string raw)
        {
            // Null, empty and whitespace input resolve to National.
            if (string.IsNullOrWhiteSpace(raw)) return InMunicipalJurisdiction.National_NBC;
            string u = raw.Trim().ToUpperInvariant();

            // Tests run top to bottom and the first substring hit wins, so text naming several
            // places resolves to the earliest matching branch, and reordering these tests changes
            // results. Matching runs on the upper-cased text, so input case does not matter.
            if (u.Contains("BMC") || u.Contains("MUMBAI") || (u.Contains("DCPR") && !u.Contains("UDCPR")))
                return InMunicipalJurisdiction.BMC_Mumbai_DCPR;
            if (u.Contains("UDCPR") || u.Contains("MAHARASHTRA") || u.Contains("PUNE"))
                return InMunicipalJurisdiction.Maharashtra_UDCPR;
            if (u.Contains("DELHI") || u.Contains("MCD") || u.Contains("UBBL") || u.Contains("NCR"))
                return InMunicipalJurisdiction.Delhi_MCD_UBBL;
            if (u.Contains("GUJARAT") || u.Contains("GDCR") || u.Contains("AHMEDABAD") || u.Contains("SURAT"))
                return InMunicipalJurisdiction.Gujarat_GDCR;
            if (u.Contains("TAMIL") || u.Contains("CHENNAI") || u.Contains("TNCDBR") || u.Contains("CMDA"))
                return InMunicipalJurisdiction.TamilNadu_TNCDBR;
            if (u.Contains("KARNATAKA") || u.Contains("BBMP") || u.Contains("BENGALURU") || u.Contains("BANGALORE"))
                return InMunicipalJurisdiction.Karnataka_BBMP;
            if (u.Contains("HILL") || u.Contains("UTTARAKHAND") || u.Contains("HIMACHAL") || u.Contains("ASSAM") || u.Contains("GUWAHATI"))
                return InMunicipalJurisdiction.Hill_State_Special;

            // Anything unmatched, including regions with no profile of their own, falls back to
            // National.
            return InMunicipalJurisdiction.National_NBC;
        }
    }
}

namespace Etabs.Plugins.In
{
    /// <summary>
    /// IS 1786:2008 reinforcement steel diameter, mass-per-metre, and
    /// cross-sectional area entry. Used to compute bar area and estimate
    /// reinforcing steel weight (kg/m).
    /// </summary>
    public sealed class InRebarSpec
    {
        /// <summary>Bar diameter in millimetres (IS 1786 preferred series: 6, 8, 10, 12, 16, 20, 25, 28, 32, 36, 40).</summary>
        public int DiaMm { get; private set; }

        /// <summary>Cross-sectional area in square millimetres, derived from <c>d^2 * π/4</c>.</summary>
        public double AreaMm2 { get; private set; }

        /// <summary>Steel mass in kilograms per metre, derived from <c>d^2 / 162</c> (round steel bar, density 7850 kg/m^3).</summary>
        public double WeightKgPerM { get; private set; }

        /// <summary>Builds a rebar entry for a given diameter.</summary>
        /// <param name="diaMm">Nominal bar diameter in millimetres (IS 1786 preferred series).</param>
        public InRebarSpec(int diaMm)
        {
            // The diameter has no range check, so 0 gives zero area and zero weight.
            DiaMm = diaMm;
            // Example: 16 mm gives pi * 256 / 4 = 201.06 mm^2, and the weight rule below gives 256
            // / 162 = 1.580 kg/m.
            AreaMm2 = Math.PI * diaMm * diaMm / 4.0;
            // Practical mass rule: kg/m = d^2 / 162 with d in mm
            WeightKgPerM = (diaMm * diaMm) / 162.0;
        }
    }
}
