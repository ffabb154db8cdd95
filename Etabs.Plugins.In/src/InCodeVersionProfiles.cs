/*
 * Holds two fixed lookup tables of reference data. One maps each seismic code version to its
 * companion code names and a status note. The other maps each municipal jurisdiction to its
 * bye-law, proof-checking authority, proof-check height and audit flag. Each type builds its table
 * once as a private static dictionary, and its private constructor means no instance exists
 * outside that table. Callers turn free text into an enum with Parse and then fetch the profile
 * with Get; both steps fall back to a default entry (IS_1893_2016 or National_NBC) instead of
 * failing on unknown input.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// Code version profiles for IS 1893:2016 (Active) vs. a future seismic code revision,
    /// with the companion concrete, ductile detailing, tall building and wind codes.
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
        /// Private, so the only instances are the two built in the Profiles initializer; with
        /// private setters as well, a profile cannot change after construction.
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
        /// Keyed by the version enum. Both entries carry the same concrete, ductile, tall-building
        /// and wind code names and differ only in CodeName and StatusNote, so switching version
        /// changes labels but not the companion codes.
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

        /// <summary>
        /// A value without an entry, such as one cast from an out-of-range integer, gets the
        /// IS_1893_2016 profile instead of throwing KeyNotFoundException.
        /// </summary>
        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile p;
            return Profiles.TryGetValue(v, out p) ? p : Profiles[InCodeVersion.IS_1893_2016];
        }

        /// <summary>
        /// Maps free text onto a version by keyword instead of by exact match, so any spelling that
        /// lacks the two keywords lands on IS_1893_2016.
        /// </summary>
        public static InCodeVersion Parse(string raw)
        {
            // Null, empty or whitespace-only text is treated as the active profile, so a blank
            // form field never raises an error here.
            if (string.IsNullOrWhiteSpace(raw))
                return InCodeVersion.IS_1893_2016;

            // Trimming and upper-casing with the invariant culture make the keyword tests
            // case-insensitive whatever the machine's locale.
            var upper = raw.Trim().ToUpperInvariant();
            // Either keyword selects the forward profile. Input "is 1893:2025" upper-cases to "IS
            // 1893:2025", contains "2025" and returns IS_1893_Future, while "IS 1893:2016" matches
            // neither keyword and falls through to the default.
            if (upper.Contains("FUTURE") || upper.Contains("2025"))
                return InCodeVersion.IS_1893_Future;

            return InCodeVersion.IS_1893_2016;
        }
    }

    /// <summary>
    /// Municipal jurisdiction profiles across India.
    /// Maps each jurisdiction to its bye-law, proof-checking authority, proof-check height threshold and structural audit requirement.
    /// </summary>
    public sealed class InMunicipalProfile
    {
        public InMunicipalJurisdiction Jurisdiction { get; private set; }
        public string Name { get; private set; }
        public string ByeLaw { get; private set; }
        public string ProofCheckingAuthority { get; private set; }
        /// <summary>
        /// Height in metres stored per jurisdiction; the entries in Map use values from 12.0 to
        /// 24.0.
        /// </summary>
        public double ProofCheckHeightM { get; private set; }
        /// <summary>
        /// True only for the Mumbai, Maharashtra and Gujarat entries in Map.
        /// </summary>
        public bool MandatoryStructuralAudit { get; private set; }
        public string Notes { get; private set; }

        /// <summary>
        /// Private, as above, so the eight entries built in Map are the only instances.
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
        /// One entry per jurisdiction. Apart from the key, the proof-check height and the audit
        /// flag, every field is a display string.
        /// </summary>
        private static readonly Dictionary<InMunicipalJurisdiction, InMunicipalProfile> Map = new Dictionary<InMunicipalJurisdiction, InMunicipalProfile>
        {
            {
                InMunicipalJurisdiction.National_NBC,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.National_NBC,
                    "National (NBC 2016)",
                    "NBC 2016 Part 6 + Model Building Bye-Laws (MBBL)",
                    "IIT / NIT / Empanelled Structural Peer Reviewer",
                    15.0, false,
                    "Baseline BIS structural framework applicable nationwide.")
            },
            {
                InMunicipalJurisdiction.BMC_Mumbai_DCPR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.BMC_Mumbai_DCPR,
                    "Mumbai (BMC / MCGM)",
                    "Mumbai DCPR 2034",
                    "IIT Bombay / VJTI / BMC Empanelled Peer Reviewer",
                    24.0, true,
                    "Zone III, Vb=44 m/s coastal wind often governs tall towers; podium/backstay & pile foundations common; mandatory periodic structural audit >30 yrs.")
            },
            {
                InMunicipalJurisdiction.Maharashtra_UDCPR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Maharashtra_UDCPR,
                    "Maharashtra (UDCPR)",
                    "Maharashtra UDCPR 2020",
                    "IIT Bombay / VNIT Nagpur / COEP / Empanelled Reviewer",
                    15.0, true,
                    "Unified state bye-laws (Pune, Thane, Navi Mumbai, Nagpur); Zones III-IV; mandatory structural audit regime.")
            },
            {
                InMunicipalJurisdiction.Delhi_MCD_UBBL,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Delhi_MCD_UBBL,
                    "Delhi NCR (MCD / DDA)",
                    "Unified Building Bye-Laws (UBBL 2016)",
                    "IIT Delhi / DTU / CBRI / MCD Empanelled Reviewer",
                    15.0, false,
                    "Entirely Seismic Zone IV (Z=0.24), Vb=47 m/s; alluvial soil liquefaction verification & strict IS 13920 compliance required.")
            },
            {
                InMunicipalJurisdiction.Gujarat_GDCR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Gujarat_GDCR,
                    "Gujarat (GDCR)",
                    "Gujarat Comprehensive GDCR",
                    "IIT Gandhinagar / SVNIT Surat / LDCE / Empanelled Reviewer",
                    15.0, true,
                    "Post-Bhuj strict seismic regime (Kutch Zone V, Ahmedabad Zone III); dynamic RSA and IS 13920 strictly enforced.")
            },
            {
                InMunicipalJurisdiction.TamilNadu_TNCDBR,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.TamilNadu_TNCDBR,
                    "Tamil Nadu (CMDA / TNCDBR)",
                    "TNCDBR 2019",
                    "IIT Madras / Anna University / NIT Trichy",
                    18.3, false,
                    "Zones II-III; severe eastern coastal cyclonic wind (Vb=50 m/s, k4 up to 1.30); marine clay & coastal corrosion exposure.")
            },
            {
                InMunicipalJurisdiction.Karnataka_BBMP,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Karnataka_BBMP,
                    "Karnataka (BBMP / Bengaluru)",
                    "BBMP Building Bye-Laws",
                    "IISc Bengaluru / NITK Surathkal / Empanelled Reviewer",
                    15.0, false,
                    "Zone II (Z=0.10), Vb=33 m/s; strong focus on flat-slab deflection, punching shear, and steel tonnage optimization (kg/sq.ft).")
            },
            {
                InMunicipalJurisdiction.Hill_State_Special,
                new InMunicipalProfile(
                    InMunicipalJurisdiction.Hill_State_Special,
                    "Hill & North-East States",
                    "State Hill Town Planning & Slope Stability Bye-Laws",
                    "IIT Roorkee / IIT Guwahati / IIT Mandi / NIT",
                    12.0, false,
                    "Seismic Zones IV-V (Z=0.24-0.36); snow load (IS 875 Part 4) at high elevations; step-back / slope stability & strict cantilever limits.")
            }
        };

        /// <summary>
        /// Unknown enum values fall back to the national baseline entry, so callers receive a
        /// profile instead of an exception.
        /// </summary>
        public static InMunicipalProfile Get(InMunicipalJurisdiction j)
        {
            InMunicipalProfile p;
            return Map.TryGetValue(j, out p) ? p : Map[InMunicipalJurisdiction.National_NBC];
        }

        /// <summary>
        /// The keyword rules are tested in a fixed order and the first match wins, so text naming
        /// two places resolves to the earlier rule: "Mumbai, Maharashtra" returns BMC_Mumbai_DCPR.
        /// </summary>
        public static InMunicipalJurisdiction Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return InMunicipalJurisdiction.National_NBC;

            var upper = raw.Trim().ToUpperInvariant();
            // "DCPR" also occurs inside "UDCPR", so the extra test keeps "Pune UDCPR" out of this
            // branch; it then reaches the next rule through UDCPR or PUNE.
            if (upper.Contains("BMC") || upper.Contains("MUMBAI") || (upper.Contains("DCPR") && !upper.Contains("UDCPR"))) return InMunicipalJurisdiction.BMC_Mumbai_DCPR;
            if (upper.Contains("UDCPR") || upper.Contains("MAHARASHTRA") || upper.Contains("PUNE")) return InMunicipalJurisdiction.Maharashtra_UDCPR;
            if (upper.Contains("DELHI") || upper.Contains("MCD") || upper.Contains("UBBL") || upper.Contains("NCR")) return InMunicipalJurisdiction.Delhi_MCD_UBBL;
            if (upper.Contains("GUJARAT") || upper.Contains("GDCR") || upper.Contains("AHMEDABAD") || upper.Contains("SURAT")) return InMunicipalJurisdiction.Gujarat_GDCR;
            if (upper.Contains("TAMIL") || upper.Contains("CHENNAI") || upper.Contains("TNCDBR") || upper.Contains("CMDA")) return InMunicipalJurisdiction.TamilNadu_TNCDBR;
            if (upper.Contains("KARNATAKA") || upper.Contains("BBMP") || upper.Contains("BENGALURU") || upper.Contains("BANGALORE")) return InMunicipalJurisdiction.Karnataka_BBMP;
            // Only the listed hill-state, Assam and Guwahati keywords are recognised here; any
            // other place name reaches the national default below.
            if (upper.Contains("HILL") || upper.Contains("UTTARAKHAND") || upper.Contains("HIMACHAL") || upper.Contains("ASSAM") || upper.Contains("GUWAHATI")) return InMunicipalJurisdiction.Hill_State_Special;

            // Anything unmatched, including a jurisdiction written with a term not listed above,
            // gets the national baseline.
            return InMunicipalJurisdiction.National_NBC;
        }
    }
}
