/*
 * Loads the design inputs for one run and turns them into typed, code-ready values. Load builds an
 * InPackValues from its property defaults. It then overlays any _pack_values.json found at the
 * given file or directory, applies the command-line jurisdiction and zone, and fills
 * jurisdiction-based zone, wind and exposure defaults when neither a zone nor a JSON file was
 * supplied. The string settings stay raw, and the expression-bodied properties re-parse them into
 * enums, factors and strengths on every read. InSeismicSummary is a plain property bag that
 * carries the evaluated seismic figures and thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// delta-in — Standalone Indian Concrete Delta Optimizer (IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023).
/// </summary>
namespace EtabsDeltaIn
{
    /// <summary>
    /// Optimization design formulation variables and BIS code parameters.
    /// </summary>
    public sealed class InPackValues
    {
        /// <summary>
        /// These string settings keep the raw text from JSON or the command line. Every typed
        /// property below re-parses them on each read, so a later assignment changes all derived
        /// values without any refresh step. Load depends on this when it reads Jurisdiction after
        /// the override.
        /// </summary>
        public string InJurisdiction { get; set; } = "National";
        public string InCodeVersion { get; set; } = "IS_1893_2016";
        public string InSeismicZone { get; set; } = "ZoneIII";
        public string InSoilType { get; set; } = "TypeII_Medium";
        /// <summary>Optional explicit importance factor override. &lt;=0 derives from the importance setting.</summary>
        public double InImportanceOverride { get; set; } = 0d;
        public string InImportance { get; set; } = "1.0";
        public string InSfrs { get; set; } = "SMRF";
        /// <summary>Optional explicit response reduction factor override. &lt;=0 derives from SFRS class.</summary>
        public double InRFactorOverride { get; set; } = 0d;
        public string InPeriodFormula { get; set; } = Etabs.Plugins.In.InPeriodFormula.BareRCFrame.ToString();
        public string InExposure { get; set; } = "Moderate";
        /// <summary>
        /// Raw grade as supplied; EffectiveFckMpa clamps it before use, so out-of-range input here
        /// is tolerated rather than rejected.
        /// </summary>
        public double InConcreteGradeMpa { get; set; } = 30d;
        public string InSteelGrade { get; set; } = "Fe500D";
        public double InHeightM { get; set; } = 24d;
        public double InBaseDimM { get; set; } = 18d;
        public double InWeightKn { get; set; } = 28000d;
        public double InBuiltUpAreaSqFt { get; set; } = 32000d;
        public double InWindSpeedMs { get; set; } = 44d;

        /// <summary>
        /// MunicipalProfile reads Jurisdiction, which re-parses InJurisdiction, so the profile
        /// always follows the current text value.
        /// </summary>
        public Etabs.Plugins.In.InMunicipalJurisdiction Jurisdiction => Etabs.Plugins.In.InMunicipalProfile.Parse(InJurisdiction);
        public Etabs.Plugins.In.InMunicipalProfile MunicipalProfile => Etabs.Plugins.In.InMunicipalProfile.Get(Jurisdiction);
        public Etabs.Plugins.In.InCodeVersion CodeVersion => Etabs.Plugins.In.InCodeVersionProfile.Parse(InCodeVersion);
        public Etabs.Plugins.In.InCodeVersionProfile CodeProfile => Etabs.Plugins.In.InCodeVersionProfile.Get(CodeVersion);
        public Etabs.Plugins.In.InSeismicZone SeismicZone => Etabs.Plugins.In.InSeismic.ParseZone(InSeismicZone);
        public Etabs.Plugins.In.InSoilType SoilType => Etabs.Plugins.In.InSeismic.ParseSoil(InSoilType);
        public Etabs.Plugins.In.InSfrsType SfrsType => Etabs.Plugins.In.InSeismic.ParseSfrs(InSfrs);
        public Etabs.Plugins.In.InExposureClass ExposureClass => Etabs.Plugins.In.InConcrete.ParseExposure(InExposure);
        public Etabs.Plugins.In.InPeriodFormula PeriodFormula
        {
            get
            {
                // Blank text falls through to the bare-frame formula.
                if (!string.IsNullOrWhiteSpace(InPeriodFormula))
                {
                    // The match is a case-insensitive substring test, so "InfilledFrame",
                    // "ShearWall" and "wall" all select the infilled/shear-wall formula. The
                    // default text "BareRCFrame" contains neither word and stays bare.
                    if (InPeriodFormula.IndexOf("INFILL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        InPeriodFormula.IndexOf("WALL", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return Etabs.Plugins.In.InPeriodFormula.InfilledOrShearWallFrame;
                    }
                }
                return Etabs.Plugins.In.InPeriodFormula.BareRCFrame;
            }
        }
        /// <summary>
        /// A positive override wins; zero or a negative value means "not set". For example, inI =
        /// 1.5 in the JSON gives 1.5, while an absent inI leaves 0 and the InImportance text "1.0"
        /// is parsed instead.
        /// </summary>
        public double EffectiveI => InImportanceOverride > 0d ? InImportanceOverride : Etabs.Plugins.In.InSeismic.ParseImportanceFactor(InImportance);
        public double EffectiveR => InRFactorOverride > 0d ? InRFactorOverride : Etabs.Plugins.In.InSeismic.ResponseReductionR(SfrsType);
        /// <summary>
        /// Clamps to the 20–60 MPa range: a grade of 15 gives 20, 80 gives 60, and 30 passes
        /// through unchanged.
        /// </summary>
        public double EffectiveFckMpa => Math.Max(20d, Math.Min(60d, InConcreteGradeMpa));
        public double EffectiveFyMpa => ParseSteelFyMpa(InSteelGrade);

        /// <summary>
        /// Maps a grade label to yield strength by substring after upper-casing. 550 is tested
        /// before 500, which is tested before 415, so "Fe550D" gives 550 and "fe 415" gives 415.
        /// Blank or unrecognised text gives 500.
        /// </summary>
        public static double ParseSteelFyMpa(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return 500d;
            }
            string x = raw.Trim().ToUpperInvariant();
            if (x.Contains("550")) return 550d;
            if (x.Contains("500")) return 500d;
            if (x.Contains("415")) return 415d;
            return 500d;
        }

        /// <summary>
        /// Produces a canonical label after removing spaces, so "fe 500 d" becomes "FE500D" and
        /// then "Fe 500D". At each strength the ductile "D" form must be tested before the plain
        /// one, because "550D" also contains "550". Unrecognised or blank input yields "Fe 500D".
        /// </summary>
        public static string NormalizeSteelGrade(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "Fe 500D";
            }
            string x = raw.Trim().ToUpperInvariant().Replace(" ", "");
            if (x.Contains("550D")) return "Fe 550D";
            if (x.Contains("550")) return "Fe 550";
            if (x.Contains("500D")) return "Fe 500D";
            if (x.Contains("500")) return "Fe 500";
            if (x.Contains("415D")) return "Fe 415D";
            if (x.Contains("415")) return "Fe 415";
            return "Fe 500D";
        }

        /// <summary>
        /// Load design parameters from _pack_values.json in the input bundle or directory.
        /// </summary>
        /// <param name="pathOrDir">Path to _pack_values.json file or the containing directory.</param>
        /// <param name="jurisdictionOverride">CLI jurisdiction override if supplied.</param>
        /// <param name="zoneOverride">CLI seismic zone override if supplied.</param>
        /// <returns>InPackValues configured with all parameters.</returns>
        public static InPackValues Load(string pathOrDir, string jurisdictionOverride = null, string zoneOverride = null)
        {
            // Starting from a fresh instance means every key missing from the JSON keeps its
            // property initializer.
            var values = new InPackValues();
            string jsonPath = null;
            if (!string.IsNullOrWhiteSpace(pathOrDir))
            {
                // An existing file path is used as-is whatever its name. A directory is searched
                // first at its root, then in its "tables" subfolder. Any other input leaves
                // jsonPath null and skips the JSON step.
                if (System.IO.File.Exists(pathOrDir))
                {
                    jsonPath = pathOrDir;
                }
                else if (System.IO.Directory.Exists(pathOrDir))
                {
                    string candidate1 = System.IO.Path.Combine(pathOrDir, "_pack_values.json");
                    string candidate2 = System.IO.Path.Combine(pathOrDir, "tables", "_pack_values.json");
                    if (System.IO.File.Exists(candidate1))
                    {
                        jsonPath = candidate1;
                    }
                    else if (System.IO.File.Exists(candidate2))
                    {
                        jsonPath = candidate2;
                    }
                }
            }

            if (jsonPath != null)
            {
                string json = System.IO.File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
                var map = SimpleJson.ParseFlatObject(json);

                // Nested fallbacks give precedence to the "in"-prefixed key, then the short alias,
                // then the current value. For example, a file holding only "seismicZone": "ZoneV"
                // yields ZoneV.
                values.InJurisdiction = GetStr(map, "inJurisdiction", GetStr(map, "jurisdiction", values.InJurisdiction));
                values.InCodeVersion = GetStr(map, "inCodeVersion", values.InCodeVersion);
                values.InSeismicZone = GetStr(map, "inSeismicZone", GetStr(map, "seismicZone", values.InSeismicZone));
                values.InSoilType = GetStr(map, "inSoilType", GetStr(map, "soilType", values.InSoilType));
                values.InImportance = GetStr(map, "inImportance", values.InImportance);
                values.InSfrs = GetStr(map, "inSfrs", values.InSfrs);
                values.InPeriodFormula = GetStr(map, "inPeriodFormula", values.InPeriodFormula);
                values.InExposure = GetStr(map, "inExposure", values.InExposure);
                values.InConcreteGradeMpa = GetDbl(map, "inConcreteGradeMpa", GetDbl(map, "fckMpa", values.InConcreteGradeMpa));
                values.InSteelGrade = GetStr(map, "inSteelGrade", values.InSteelGrade);
                values.InHeightM = GetDbl(map, "inHeightM", GetDbl(map, "heightM", values.InHeightM));
                values.InBaseDimM = GetDbl(map, "inBaseDimM", values.InBaseDimM);
                values.InWeightKn = GetDbl(map, "inWeightKn", GetDbl(map, "weightKn", values.InWeightKn));
                values.InBuiltUpAreaSqFt = GetDbl(map, "inBuiltUpAreaSqFt", values.InBuiltUpAreaSqFt);
                values.InWindSpeedMs = GetDbl(map, "inWindSpeedMs", values.InWindSpeedMs);
                // "inI" and "inR" fill the overrides; when absent they stay 0, so EffectiveI and
                // EffectiveR derive from the importance text and the SFRS class.
                values.InImportanceOverride = GetDbl(map, "inI", values.InImportanceOverride);
                values.InRFactorOverride = GetDbl(map, "inR", values.InRFactorOverride);
            }

            // Apply CLI overrides
            if (!string.IsNullOrWhiteSpace(jurisdictionOverride)) values.InJurisdiction = jurisdictionOverride.Trim();
            // A CLI zone always wins. The jurisdiction defaults run only when no zone was given
            // and no JSON was found. The jurisdiction override has already been applied, so the
            // switch sees the CLI jurisdiction.
            if (!string.IsNullOrWhiteSpace(zoneOverride)) values.InSeismicZone = zoneOverride.Trim();
            else if (jsonPath == null)
            {
                // Default zone and wind speed by municipal jurisdiction when no pack values file was found
                switch (values.Jurisdiction)
                {
                    case Etabs.Plugins.In.InMunicipalJurisdiction.Delhi_MCD_UBBL:
                        values.InSeismicZone = Etabs.Plugins.In.InSeismicZone.ZoneIV.ToString();
                        values.InWindSpeedMs = 47d;
                        break;
                    case Etabs.Plugins.In.InMunicipalJurisdiction.Karnataka_BBMP:
                        values.InSeismicZone = "ZoneII";
                        values.InWindSpeedMs = 33d;
                        break;
                    case Etabs.Plugins.In.InMunicipalJurisdiction.TamilNadu_TNCDBR:
                        values.InSeismicZone = "ZoneIII";
                        values.InWindSpeedMs = 50d;
                        values.InExposure = "Severe";
                        break;
                    case Etabs.Plugins.In.InMunicipalJurisdiction.BMC_Mumbai_DCPR:
                        values.InSeismicZone = "ZoneIII";
                        values.InWindSpeedMs = 44d;
                        values.InExposure = "Severe";
                        break;
                    case Etabs.Plugins.In.InMunicipalJurisdiction.Hill_State_Special:
                        values.InSeismicZone = "ZoneV";
                        values.InWindSpeedMs = 39d;
                        break;
                }
            }

            return values;
        }

        private static string GetStr(Dictionary<string, string> map, string key, string fallback)
        {
            // Missing keys and whitespace-only values both count as absent; any value used is
            // returned trimmed.
            if (!map.TryGetValue(key, out string val) || string.IsNullOrWhiteSpace(val))
            {
                return fallback;
            }
            return val.Trim();
        }

        private static double GetDbl(Dictionary<string, string> map, string key, double fallback)
        {
            // Parsing uses the invariant culture, and the Float style does not allow thousands
            // separators, so "28,000" fails and the fallback is kept. The text "NaN" or "Infinity"
            // parses but is rejected by the next checks, so non-finite input also falls back.
            if (map.TryGetValue(key, out string raw) &&
                double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) &&
                !double.IsNaN(value) && !double.IsInfinity(value))
            {
                return value;
            }
            return fallback;
        }
    }

    /// <summary>
    /// Aggregated seismic framing results and BIS thresholds.
    /// </summary>
    public sealed class InSeismicSummary
    {
        /// <summary>
        /// Every member is an auto-property with no validation. The self-test reads SeismicZone,
        /// ZoneFactorZ, DriftLimitRatio, BaseShearKn against BaseShearMinKn, RequiresDynamicRsa and
        /// DuctileDetailingMandatory after evaluation.
        /// </summary>
        public Etabs.Plugins.In.InMunicipalJurisdiction Jurisdiction { get; set; }
        public string MunicipalName { get; set; }
        public string ByeLaw { get; set; }
        public string ProofCheckingAuthority { get; set; }
        public bool ProofCheckRequired { get; set; }
        public string CodeName { get; set; }
        public Etabs.Plugins.In.InSeismicZone SeismicZone { get; set; }
        public double ZoneFactorZ { get; set; }
        public Etabs.Plugins.In.InSoilType SoilType { get; set; }
        public Etabs.Plugins.In.InSfrsType SfrsType { get; set; }
        public double ImportanceI { get; set; }
        public double ResponseReductionR { get; set; }
        public double HeightM { get; set; }
        public double BaseDimM { get; set; }
        public double SeismicWeightKn { get; set; }
        public bool IsTallBuilding { get; set; }
        public double TaEmpirical { get; set; }
        public double TaModel { get; set; }
        public double TaDesign { get; set; }
        public double SaByG { get; set; }
        public double Ah { get; set; }
        public double AhMin { get; set; }
        public double BaseShearKn { get; set; }
        public double BaseShearMinKn { get; set; }
        /// <summary>Storey drift limit delta/h. IS 1893 Cl. 7.11.1: 0.004.</summary>
        public double DriftLimitRatio { get; set; }
        public double WindTopDriftLimitRatio { get; set; }
        public double TorsionalRatio { get; set; }
        public bool IsTorsionallyIrregular { get; set; }
        public bool RequiresDynamicRsa { get; set; }
        public bool DuctileDetailingMandatory { get; set; }
    }
}
