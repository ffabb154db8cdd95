/*
 * Holds a fixed table that maps each InCodeVersion to the names of the standards it uses and a
 * status note. Get looks up a version and falls back to the 2016 profile. Parse turns free text
 * into a version. The profiles are built once in a static dictionary, and outside code cannot
 * change them because the constructor and every setter are private.
 */
using System;
using System.Collections.Generic;

// Central code-version profile (IS 1893:2016 / Future).
namespace Etabs.Plugins.In
{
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
        /// Private, so the static Profiles table is the only place that creates profiles and each
        /// version has exactly one shared instance.
        /// </summary>
        private InCodeVersionProfile(InCodeVersion version, string codeName, string concreteCode, string ductileCode,
                                      string tallCode, string windCode, string statusNote)
        {
            this.Version = version;
            this.CodeName = codeName;
            this.ConcreteCode = concreteCode;
            this.DuctileCode = ductileCode;
            this.TallBuildingCode = tallCode;
            this.WindCode = windCode;
            this.StatusNote = statusNote;
        }

        /// <summary>
        /// The two entries differ only in code name and status note; the concrete, ductile,
        /// tall-building and wind code strings are identical in both.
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
            },
        };

        /// <summary>
        /// A version with no entry (for example an integer cast to the enum) gets the 2016 profile
        /// instead of an exception, so callers never receive null.
        /// </summary>
        public static InCodeVersionProfile Get(InCodeVersion v)
        {
            InCodeVersionProfile profile;
            if (!Profiles.TryGetValue(v, out profile))
            {
                return Profiles[InCodeVersion.IS_1893_2016];
            }
            return profile;
        }

        /// <summary>
        /// Blank or null text gives the 2016 version; otherwise the text is trimmed, upper-cased
        /// and searched for substrings, so "is 1893 future" and "IS 1893:2025" both give the Future
        /// version, while "IS 1893:2016" or any unrecognised text gives 2016.
        /// </summary>
        public static InCodeVersion Parse(string raw)
        {
            if (String.IsNullOrWhiteSpace(raw))
            {
                return InCodeVersion.IS_1893_2016;
            }
            var t = raw.Trim().ToUpperInvariant();
            if (t.Contains("FUTURE") || t.Contains("2025"))
            {
                return InCodeVersion.IS_1893_Future;
            }
            return InCodeVersion.IS_1893_2016;
        }
    }
}
