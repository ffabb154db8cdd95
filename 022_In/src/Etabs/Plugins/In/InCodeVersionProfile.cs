/*
 * Holds a fixed table of seismic design-code profiles. Each profile pairs a code version with the
 * names of its concrete, ductile-detailing, tall-building and wind codes and a status note. Parse
 * turns free text into a version, and Get returns that version's profile. Both fall back to the
 * IS_1893_2016 entry, so callers get a usable profile whatever they pass in.
 */
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    public sealed class InCodeVersionProfile
    {
        /// <summary>
        /// The table is built once, when the type is first used. Because the constructor is
        /// private, these entries are the only instances that can exist.
        /// </summary>
        private static readonly Dictionary<InCodeVersion, InCodeVersionProfile> Profiles = new Dictionary<InCodeVersion, InCodeVersionProfile>
        {
            { InCodeVersion.IS_1893_2016, new InCodeVersionProfile(InCodeVersion.IS_1893_2016, "IS 1893 (Part 1):2016", "IS 456:2000", "IS 13920:2016", "IS 16700:2023", "IS 875 (Part 3):2015", "Active legally enforceable BIS standard across India (IS 1893:2025 was withdrawn by BIS).") },
            { InCodeVersion.IS_1893_Future, new InCodeVersionProfile(InCodeVersion.IS_1893_Future, "IS 1893 (Future PEHA Revision Profile)", "IS 456:2000", "IS 13920:2016", "IS 16700:2023", "IS 875 (Part 3):2015", "Forward-compatibility profile reserved for future BIS probabilistic seismic code notification.") }
        };

        public InCodeVersion Version { get; private set; }
        public string CodeName { get; private set; }
        public string ConcreteCode { get; private set; }
        public string DuctileCode { get; private set; }
        public string TallBuildingCode { get; private set; }
        public string WindCode { get; private set; }
        public string StatusNote { get; private set; }

        /// <summary>
        /// The constructor is private, so every profile comes from the static table and its
        /// properties never change after construction.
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
        /// An enum value with no entry, such as an integer cast to InCodeVersion, returns the
        /// IS_1893_2016 profile instead of throwing.
        /// </summary>
        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile p;
            if (!Profiles.TryGetValue(v, out p))
            {
                return Profiles[InCodeVersion.IS_1893_2016];
            }
            return p;
        }

        /// <summary>
        /// Null or blank input returns the default version. Other input is trimmed and upper-cased,
        /// so "future" and "Future" both match. Text containing FUTURE or the four-digit year token
        /// tested below returns the future profile. Anything else, including other years, returns
        /// IS_1893_2016.
        /// </summary>
        public static InCodeVersion Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return InCodeVersion.IS_1893_2016;
            }
            string s = raw.Trim().ToUpperInvariant();
            if (s.Contains("FUTURE") || s.Contains("2025"))
            {
                return InCodeVersion.IS_1893_Future;
            }
            return InCodeVersion.IS_1893_2016;
        }
    }
}
