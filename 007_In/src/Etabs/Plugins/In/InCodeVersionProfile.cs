/*
 * Maps a code-version value to a fixed, read-only set of design code designations and a status
 * note. Instances are built only inside the static Profiles table, so callers get shared objects
 * through Get. Parse turns free text into a version and Get turns that version into its profile;
 * both fall back to the IS_1893_2016 profile when the input is blank or unrecognised.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
    /// <summary>
    /// IS 1893 (Part 1) / 13920 / 16700 double-profile design code settings.
    /// Supports legally binding IS 1893:2016 (India's active code) and a future revision profile.
    /// </summary>
    public sealed class InCodeVersionProfile
    {
        /// <summary>
        /// Mirrors the dictionary key under which this profile is stored, so a profile can report
        /// its own version.
        /// </summary>
        public InCodeVersion Version { get; private set; }
        public string CodeName { get; private set; }
        public string ConcreteCode { get; private set; }
        public string DuctileCode { get; private set; }
        public string TallBuildingCode { get; private set; }
        public string WindCode { get; private set; }
        public string StatusNote { get; private set; }

        /// <summary>
        /// Private, so the two entries in Profiles are the only instances; the setters are private
        /// as well, which leaves each profile unchanged after construction.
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
        /// One entry per supported version. The two profiles differ only in CodeName and
        /// StatusNote; the companion code strings are identical.
        /// </summary>
        private static readonly Dictionary<InCodeVersion, InCodeVersionProfile> Profiles =
            new Dictionary<InCodeVersion, InCodeVersionProfile>
        {
            { InCodeVersion.IS_1893_2016,
              new InCodeVersionProfile(
                InCodeVersion.IS_1893_2016,
                "IS 1893 (Part 1):2016",
                "IS 456:2000",
                "IS 13920:2016",
                "IS 16700:2023",
                "IS 875 (Part 3):2015",
                "Active legally enforceable BIS standard across India (IS 1893:2025 was withdrawn by BIS).") },

            { InCodeVersion.IS_1893_Future,
              new InCodeVersionProfile(
                InCodeVersion.IS_1893_Future,
                "IS 1893 (Future PEHA Revision Profile)",
                "IS 456:2000",
                "IS 13920:2016",
                "IS 16700:2023",
                "IS 875 (Part 3):2015",
                "Forward-compatibility profile reserved for future BIS probabilistic seismic code notification.") }
        };

        /// <summary>
        /// An enum value with no entry, such as a cast integer, gets the IS_1893_2016 profile
        /// instead of an exception.
        /// </summary>
        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile p;
            return Profiles.TryGetValue(v, out p) ? p : Profiles[InCodeVersion.IS_1893_2016];
        }

        public static InCodeVersion Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return InCodeVersion.IS_1893_2016;
            var u = raw.Trim().ToUpperInvariant();
            // Matching is a case-insensitive substring test after upper-casing, so "future rev" or
            // "IS 1893:2025" both select the future profile.
            if (u.Contains("FUTURE") || u.Contains("2025")) return InCodeVersion.IS_1893_Future;
            return InCodeVersion.IS_1893_2016;
        }
    }
}
