/*
 * Maps seismic-code versions and municipal jurisdictions to fixed, read-only profile records. The
 * records live in two private static dictionaries. Each class has a Parse method that turns free
 * text into an enum value by matching uppercase substrings, and a Get method that looks the value
 * up and falls back to a default entry when it is missing. Parse returns that same default member
 * for blank or unmatched text, so Get(Parse(text)) always resolves to a record. Only the private
 * constructors set the properties, and they are called only from the dictionary initializers, so
 * no record changes after type initialization.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// Registry of BIS seismic code profiles for India.
    /// Unknown versions fall back to IS 1893:2016.
    /// </summary>
    public sealed class InCodeVersionProfile
    {
        /// <summary>
        /// Each registered profile stores the same enum value as its dictionary key, so Get's
        /// fallback result reports IS_1893_2016 whatever value was asked for.
        /// </summary>
        public InCodeVersion Version { get; private set; }
        public string CodeName { get; private set; }
        public string ConcreteCode { get; private set; }
        public string DuctileCode { get; private set; }
        public string TallBuildingCode { get; private set; }
        public string WindCode { get; private set; }
        public string StatusNote { get; private set; }

        /// <summary>
        /// Only the Profiles initializer calls this constructor, so Get always hands out one of
        /// those shared instances rather than a new object.
        /// </summary>
        private InCodeVersionProfile(
            InCodeVersion version,
            string codeName,
            string concreteCode,
            string ductileCode,
            string tallCode,
            string windCode,
            string statusNote)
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
        /// The fallback indexing depends on the IS_1893_2016 key being present in Profiles. An enum
        /// value with no entry, such as an undefined integer cast to InCodeVersion, returns the
        /// 2016 record instead of throwing.
        /// </summary>
        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile p;
            if (!Profiles.TryGetValue(v, out p))
                return Profiles[InCodeVersion.IS_1893_2016];
            return p;
        }

        /// <summary>
        /// Matching is case-insensitive because of Trim and ToUpperInvariant, and it looks for the
        /// tokens anywhere in the text. For example, " is 1893:2025 " and "future" give
        /// IS_1893_Future. "IS 1893:2016", "2002", null and whitespace all give IS_1893_2016.
        /// </summary>
        public static InCodeVersion Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return InCodeVersion.IS_1893_2016;
            string u = raw.Trim().ToUpperInvariant();
            // Plain substring tests: any text containing FUTURE or 2025 anywhere, including inside
            // a longer number, selects the future profile.
            if (u.Contains("FUTURE") || u.Contains("2025"))
                return InCodeVersion.IS_1893_Future;
            return InCodeVersion.IS_1893_2016;
        }

        /// <summary>
        /// Read only by Get. It is fully built during type initialization, before any static method
        /// can run, so declaring it after the methods does not matter. Both entries carry the same
        /// concrete, ductile, tall-building and wind codes and differ only in name and note.
        /// </summary>
        private static readonly Dictionary<InCodeVersion, InCodeVersionProfile> Profiles =
            new Dictionary<InCodeVersion, InCodeVersionProfile>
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
                    "Active legally enforceable BIS standard across India (IS 1893:2025 was withdrawn by BIS).")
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
                    "Forward-compatibility profile reserved for future BIS probabilistic seismic code notification.")
            }
        };
    }

    /// <summary>
    /// Municipal/authority registry with bye-law and proof-check data per jurisdiction.
    /// Unknown jurisdictions fall back to the national NBC profile.
    /// </summary>
    public sealed class InMunicipalProfile
    {
        /// <summary>
        /// Equals the Map key this profile was registered under, so a fallback result from Get
        /// reports National_NBC.
        /// </summary>
        public InMunicipalJurisdiction Jurisdiction { get; private set; }
        public string Name { get; private set; }
        public string ByeLaw { get; private set; }
        public string ProofCheckingAuthority { get; private set; }
        /// <summary>
        /// Stored exactly as listed in the Map entries (12.0 to 24.0 there); nothing in this class
        /// compares against it.
        /// </summary>
        public double ProofCheckHeightM { get; private set; }
        public bool MandatoryStructuralAudit { get; private set; }
        public string Notes { get; private set; }

        /// <summary>
        /// Called only from the Map initializer, so every profile Get returns is one of those eight
        /// shared instances.
        /// </summary>
        private InMunicipalProfile(
            InMunicipalJurisdiction j,
            string name,
            string byeLaw,
            string proofAuth,
            double proofHeightM,
            bool audit,
            string notes)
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
        /// Same pattern as the code-version registry: TryGetValue first, then index the
        /// National_NBC entry, which the Map initializer always adds.
        /// </summary>
        public static InMunicipalProfile Get(InMunicipalJurisdiction j)
        {
            InMunicipalProfile p;
            if (!Map.TryGetValue(j, out p))
                return Map[InMunicipalJurisdiction.National_NBC];
            return p;
        }

        /// <summary>
        /// The tests run in a fixed order and the first match wins, so text naming two places picks
        /// the earlier branch. For example, "Delhi / Chennai" gives Delhi_MCD_UBBL, "Pune" gives
        /// Maharashtra_UDCPR, and "Kolkata" or null gives National_NBC.
        /// </summary>
        public static InMunicipalJurisdiction Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return InMunicipalJurisdiction.National_NBC;
            string u = raw.Trim().ToUpperInvariant();

            // "UDCPR" contains "DCPR", so without the !UDCPR exclusion every UDCPR string would be
            // taken as Mumbai. With it, "Mumbai UDCPR" falls through to the Maharashtra branch.
            if ((u.Contains("BMC") || u.Contains("MUMBAI") || u.Contains("DCPR")) && !u.Contains("UDCPR"))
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
            // Reached only when none of the state tests above matched, so text such as "Pune hill
            // station" still resolves to Maharashtra_UDCPR.
            if (u.Contains("HILL") || u.Contains("UTTARAKHAND") || u.Contains("HIMACHAL")
                || u.Contains("ASSAM") || u.Contains("GUWAHATI"))
                return InMunicipalJurisdiction.Hill_State_Special;

            return InMunicipalJurisdiction.National_NBC;
        }

        /// <summary>
        /// Holds one entry for each of the eight values Parse can return, so Get never needs its
        /// fallback for a parsed value.
        /// </summary>
        private static readonly Dictionary<InMunicipalJurisdiction, InMunicipalProfile> Map =
            new Dictionary<InMunicipalJurisdiction, InMunicipalProfile>
        {
            {
                InMunicipalJurisdiction.National_NBC,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.National_NBC,
                    "National (NBC 2016)",
                    "NBC 2016 Part 6 + Model Building Bye-Laws (MBBL)",
                    "IIT / NIT / Empanelled Structural Peer Reviewer",
                    15.0,
                    false,
                    "Baseline BIS structural framework applicable nationwide.")
            },
            {
                InMunicipalJurisdiction.BMC_Mumbai_DCPR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.BMC_Mumbai_DCPR,
                    "Mumbai (BMC / MCGM)",
                    "Mumbai DCPR 2034",
                    "IIT Bombay / VJTI / BMC Empanelled Peer Reviewer",
                    24.0,
                    true,
                    "Zone III, Vb=44 m/s coastal wind often governs tall towers; podium/backstay & pile foundations common; mandatory periodic structural audit >30 yrs.")
            },
            {
                InMunicipalJurisdiction.Maharashtra_UDCPR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Maharashtra_UDCPR,
                    "Maharashtra (UDCPR)",
                    "Maharashtra UDCPR 2020",
                    "IIT Bombay / VNIT Nagpur / COEP / Empanelled Reviewer",
                    15.0,
                    true,
                    "Unified state bye-laws (Pune, Thane, Navi Mumbai, Nagpur); Zones III-IV; mandatory structural audit regime.")
            },
            {
                InMunicipalJurisdiction.Delhi_MCD_UBBL,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Delhi_MCD_UBBL,
                    "Delhi NCR (MCD / DDA)",
                    "Unified Building Bye-Laws (UBBL 2016)",
                    "IIT Delhi / DTU / CBRI / MCD Empanelled Reviewer",
                    15.0,
                    false,
                    "Entirely Seismic Zone IV (Z=0.24), Vb=47 m/s; alluvial soil liquefaction verification & strict IS 13920 compliance required.")
            },
            {
                InMunicipalJurisdiction.Gujarat_GDCR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Gujarat_GDCR,
                    "Gujarat (GDCR)",
                    "Gujarat Comprehensive GDCR",
                    "IIT Gandhinagar / SVNIT Surat / LDCE / Empanelled Reviewer",
                    15.0,
                    true,
                    "Post-Bhuj strict seismic regime (Kutch Zone V, Ahmedabad Zone III); dynamic RSA and IS 13920 strictly enforced.")
            },
            {
                InMunicipalJurisdiction.TamilNadu_TNCDBR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.TamilNadu_TNCDBR,
                    "Tamil Nadu (CMDA / TNCDBR)",
                    "TNCDBR 2019",
                    "IIT Madras / Anna University / NIT Trichy",
                    18.3,
                    false,
                    "Zones II-III; severe eastern coastal cyclonic wind (Vb=50 m/s, k4 up to 1.30); marine clay & coastal corrosion exposure.")
            },
            {
                InMunicipalJurisdiction.Karnataka_BBMP,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Karnataka_BBMP,
                    "Karnataka (BBMP / Bengaluru)",
                    "BBMP Building Bye-Laws",
                    "IISc Bengaluru / NITK Surathkal / Empanelled Reviewer",
                    15.0,
                    false,
                    "Zone II (Z=0.10), Vb=33 m/s; strong focus on flat-slab deflection, punching shear, and steel tonnage optimization (kg/sq.ft).")
            },
            {
                InMunicipalJurisdiction.Hill_State_Special,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Hill_State_Special,
                    "Hill & North-East States",
                    "State Hill Town Planning & Slope Stability Bye-Laws",
                    "IIT Roorkee / IIT Guwahati / IIT Mandi / NIT",
                    12.0,
                    false,
                    "Seismic Zones IV-V (Z=0.24-0.36); snow load (IS 875 Part 4) at high elevations; step-back / slope stability & strict cantilever limits.")
            }
        };
    }
}
