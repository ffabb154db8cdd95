/*
 * Maps each supported code version to a fixed set of reference code names and a status note, and
 * turns free-form text into a version. Parse turns text into a version and Get returns that
 * version's profile. Both fall back to the 2016 version, so callers always get a usable profile.
 * The private constructor and private setters mean the only instances are the entries built once
 * in the static table.
 */
using System;
using System.Collections.Generic;

namespace Etabs.Plugins.In
{
	/// <summary>
	/// Profile for BIS seismic/concrete code variants tracked globally.
	/// </summary>
	public sealed class InCodeVersionProfile
	{
		/// <summary>
		/// Built once when the type is first used, with exactly two entries. Get is the only way
		/// callers obtain an instance.
		/// </summary>
		private static readonly Dictionary<InCodeVersion, InCodeVersionProfile> Profiles = new Dictionary<InCodeVersion, InCodeVersionProfile>
		{
			{ InCodeVersion.IS_1893_2016, new InCodeVersionProfile(InCodeVersion.IS_1893_2016, "IS 1893 (Part 1):2016", "IS 456:2000", "IS 13920:2016", "IS 16700:2023", "IS 875 (Part 3):2015",
				"Active legally enforceable BIS standard across India (IS 1893:2025 was withdrawn by BIS).") },
			{ InCodeVersion.IS_1893_Future, new InCodeVersionProfile(InCodeVersion.IS_1893_Future, "IS 1893 (Future PEHA Revision Profile)", "IS 456:2000", "IS 13920:2016", "IS 16700:2023", "IS 875 (Part 3):2015",
				"Forward-compatibility profile reserved for future BIS probabilistic seismic code notification.") }
		};

		public InCodeVersion Version { get; private set; }
		public string CodeName { get; private set; }
		public string ConcreteCode { get; private set; }
		public string DuctileCode { get; private set; }
		public string TallBuildingCode { get; private set; }
		public string WindCode { get; private set; }
		public string StatusNote { get; private set; }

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

		public static InCodeVersionProfile Get(InCodeVersion v)
		{
			InCodeVersionProfile p;
			// Any enum value without an entry, such as an integer cast to InCodeVersion, falls
			// back to the 2016 profile instead of throwing.
			if (!Profiles.TryGetValue(v, out p))
			{
				return Profiles[InCodeVersion.IS_1893_2016];
			}
			return p;
		}

		public static InCodeVersion Parse(string raw)
		{
			if (string.IsNullOrWhiteSpace(raw))
			{
				return InCodeVersion.IS_1893_2016;
			}
			// Trimming and upper-casing make the match case-insensitive, so "future" and "FUTURE"
			// behave alike.
			string r = raw.Trim().ToUpperInvariant();
			// This is a substring test: any text containing 2025 anywhere, such as "IS 1893:2025",
			// maps to the future profile. Every other text, including "2016" and unrecognised
			// input, maps to 2016.
			if (r.Contains("FUTURE") || r.Contains("2025"))
			{
				return InCodeVersion.IS_1893_Future;
			}
			return InCodeVersion.IS_1893_2016;
		}
	}
}
