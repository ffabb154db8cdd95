/*
 * Maps each supported seismic code version to a fixed, read-only profile of companion standards
 * and a status note, and turns free-text user input into a version. The profiles are built once in
 * a static dictionary through the private constructor, so callers can reach them only through Get.
 * Parse and Get both fall back to the 2016 profile, so a blank, unrecognized or unmapped input
 * still yields a usable profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Etabs.Plugins.In
{
    /// <summary>
    ///     IS 1893 Code Version Profile — Engine switching layer between the
    ///     IS 1893 (Part 1):2016 (currently valid code in India) and future IS 1893 (Part 1):202x profile
    ///     (introducing PGA-based probabilistic equations).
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
        /// Keyed by version. The two entries share the same concrete, ductile, tall-building and
        /// wind codes and differ only in version, code name and status note.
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

        /// <summary>
        /// Private, so the dictionary entries are the only instances. Every property has a private
        /// setter, so a profile cannot change after construction.
        /// </summary>
        private InCodeVersionProfile(
            InCodeVersion version, string codeName, string concreteCode, string ductileCode, string tallCode, string windCode, string statusNote)
        {
            Version = version;
            CodeName = codeName;
            ConcreteCode = concreteCode;
            DuctileCode = ductileCode;
            TallBuildingCode = tallCode;
            WindCode = windCode;
            StatusNote = statusNote;
        }

        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile profile;
            // An enum value with no entry, such as an integer cast to InCodeVersion, falls back to
            // the 2016 profile instead of throwing.
            if (!Profiles.TryGetValue(v, out profile))
                return Profiles[InCodeVersion.IS_1893_2016];
            return profile;
        }

        public static InCodeVersion Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InCodeVersion.IS_1893_2016;
            // Matching is case-insensitive after trimming. Text containing either tested token
            // selects the future version, so "future" and " FUTURE profile " both do. Anything
            // else, including "IS 1893:2016", selects 2016.
            string up = raw.Trim().ToUpperInvariant();
            if (up.Contains("FUTURE") || up.Contains("2025"))
                return InCodeVersion.IS_1893_Future;
            return InCodeVersion.IS_1893_2016;
        }
    }
}
