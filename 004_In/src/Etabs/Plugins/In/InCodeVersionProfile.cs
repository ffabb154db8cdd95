/*
 * Maps each InCodeVersion value to a fixed set of code designation strings, held in one static
 * dictionary built when the type is first used. Get looks up a version. Parse turns free text into
 * a version. Both fall back to IS_1893_2016 when the input is not recognised, so a caller of Get
 * always receives a profile.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// BIS IS code version profile
    /// (IS 456:2000, IS 1893 (Part 1):2016 and related codes).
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
        /// The constructor is private, so the only instances are the two in Profiles. Every
        /// property is assigned only here, so a profile does not change after construction.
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

        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile p;
            if (!Profiles.TryGetValue(v, out p))
            {
                // An enum value with no dictionary entry, such as an integer cast to
                // InCodeVersion, returns the 2016 profile instead of throwing
                // KeyNotFoundException.
                return Profiles[InCodeVersion.IS_1893_2016];
            }
            return p;
        }

        public static InCodeVersion Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InCodeVersion.IS_1893_2016;
            // The text is trimmed and upper-cased with the invariant culture, so matching ignores
            // case and surrounding spaces.
            string s = raw.Trim().ToUpperInvariant();
            // This is a substring match. Text such as "future" or "IS 1893:2025" selects the
            // forward profile, while anything else, including "2016", maps to IS_1893_2016.
            if (s.Contains("FUTURE") || s.Contains("2025")) return InCodeVersion.IS_1893_Future;
            return InCodeVersion.IS_1893_2016;
        }
    }
}
