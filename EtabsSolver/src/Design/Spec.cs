using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EtabsSolver.Design
{
    /// <summary>
    /// Input data of the design: the designer's own values from design-spec.txt.
    /// Values from the pack form (_pack_values.json in the folder, its "model" subfolder or its parent folder) are applied on top of them.
    /// Drift cases not given in the spec are taken from the seismic cases of the ETABS model.
    /// </summary>
    public class Spec
    {
        public int ImportanceGroup = 2;
        public double Ie = 1.2;
        public double CdX = 5.5, CdY = 5.5;
        public double Rho = 1.0;                     // single ρ for both directions unless RhoX/RhoY are given
        public double RhoX = 1.0, RhoY = 1.0;
        public bool MomentFrameOnlyX = true, MomentFrameOnlyY = true;
        public bool IntermediateX, IntermediateY;
        public HashSet<string> Given = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Values taken from the pack form that changed the data (for the report)</summary>
        public List<string> PackValues = new List<string>();
        public string PackValuesFile = "";
        /// <summary>Whether to read the pack form values.</summary>
        public bool UsePackValues = true;

        public List<KeyValuePair<string, string>> DriftCases = new List<KeyValuePair<string, string>>();   // name, direction
        /// <summary>
        /// A zero or negative factor falls back to 1.0, so T never divides by zero or flips sign.
        /// </summary>
        public double Sf { get { return SafetyFactor > 0 ? SafetyFactor : 1.0; } }
        /// <summary>
        /// Example: with the default 1.10, a capacity of 1.00 becomes 0.909.
        /// </summary>
        public double T(double x) { return x / Sf; }   // effective capacity = stated capacity ÷ safety factor
        public double SafetyFactor = 1.10;

        public double DriftTarget = 0.98;
        public double PmmLimit = 1.00;
        public double PmmTarget = 0.92;
        public double ColRhoMax = 0.040;
        public double BeamRhoMax = 0.025;             // upper limit ρ for beams (0.020 for f_y>420 MPa)
        /// <summary>
        /// Both flags are read once, when the type is first used; changing the variable afterwards
        /// has no effect.
        /// </summary>
        public static bool BeamRhoFyOn = Environment.GetEnvironmentVariable("DELTA_BEAM_RHO_FY") != "0";
        private static readonly bool BeamRhoFyUsed = Environment.GetEnvironmentVariable("DELTA_BEAM_RHO_FY") == "used";
        /// <summary>
        /// The upper ρ limit of beams follows the highest f_y of the beam sections: above 420 MPa it is 0.020, otherwise 0.025.
        /// DELTA_BEAM_RHO_FY=0 turns this off, =used takes the sections in use instead of the base sections.
        /// </summary>
        public void BeamRhoForFy(DesignModel dm)
        {
            if (!BeamRhoFyOn || dm == null) return;
            IEnumerable<BeamSec> secs = BeamRhoFyUsed ? dm.Beam.Values : dm.BeamBase.Values;
            if (!secs.Any()) return;
            double fy = secs.Max(b => b.Fy);
            if (fy <= 0) return;
            // The 1e-6 allowance keeps f_y = 420 exactly at 0.025.
            double rho = fy > 420.0 + 1e-6 ? 0.020 : 0.025;
            // This can only lower the limit, never raise a smaller one set in the spec.
            if (rho < BeamRhoMax) BeamRhoMax = rho;
        }
        public double BeamRhoTarget = 0.95;
        public double BeamPackCover = 40.0;           // cover and tie diameter from the pack form
        public double BeamPackTie = 10.0;
        public double BcLimit = 1.00;                 // B/C joint limit (≤1.0)
        public bool CheckScwb = true;                 // strong column - weak beam check
        /// <summary>
        /// Sizing from scratch, unless StartFrom is user-min (the model's own sections then act as the minimum).
        /// </summary>
        public bool Scratch { get { return !string.Equals(StartFrom, "user-min", StringComparison.OrdinalIgnoreCase); } }
        public string FrameType = "intermediate";     // replaced by the ETABS overwrites when the spec does not give it
        public string FrameTypeSource = "default";
        public double MinEccentricity = 1.0;
        public double BeamWidthMax = 600.0;
        public int MaxShrinkRounds = 6;
        public double ShrinkMargin = 0.07;
        public int BeamPackBarDia;                    // bar diameter from the pack form when it is not automatic
        public double BeamMinWidth = 300.0;
        public double BeamMinDepth = 400.0;
        public double GuessAxial = 0.35;
        /// <summary>
        /// General upper limit of the beam depth; the pack form's BeamMaxHeightGeneralCm (cm) sets it.
        /// </summary>
        public double BeamMaxDepth = 750.0;
        public double BeamDepthStep = 50.0;
        public double ColumnMin;                      // if set, used as the lower limit of column dimensions
        private Dictionary<string, double> _beamCaps;   // name → beam depth limit
        private Dictionary<string, double[]> _colCaps;  // name → [b cap, h cap]

        /// <summary>
        /// Beam depth limit by name from BeamMaxHeightSpecific ("name:depth" in cm, comma separated);
        /// otherwise the story limit from BeamDepthCaps, capped by BeamMaxDepth.
        /// </summary>
        public double BeamCap(Frame f)
        {
            if (_beamCaps == null)
                _beamCaps = ParseCaps(BeamMaxHeightSpecific).ToDictionary(k => k.Key, k => k.Value[1], StringComparer.OrdinalIgnoreCase);
            double v;
            // A cap found by name is returned as it stands and is not limited by BeamMaxDepth. A
            // null frame or an unlisted name falls back to the story limit.
            return (f != null && _beamCaps.TryGetValue(f.Name, out v)) ? v : BeamCap(f == null ? null : f.Story);
        }

        /// <summary>Column dimension caps: "name:b x h" (cm, 0/blank = free) from ColumnDimensionCaps. True if the dimensions are within the caps.</summary>
        public bool ColumnCapOk(Frame f, double b, double h)
        {
            if (_colCaps == null) _colCaps = ParseCaps(ColumnDimensionCaps);
            double[] c;
            if (f == null || !_colCaps.TryGetValue(f.Name, out c)) return true;
            // A 0.5 mm allowance, so dimensions that equal the cap pass despite rounding. Frames
            // without an entry always pass.
            return b <= c[0] + 0.5 && h <= c[1] + 0.5;
        }
        private static Dictionary<string, double[]> ParseCaps(string text)
        {
            var d = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            Func<string, double> P = s => {
                s = s.Trim().Trim('-');
                double v;
                // Cap values are in cm and come back in mm (×10). A blank, "-", non-numeric, zero
                // or negative value gives double.MaxValue, which means no cap. Example: "C1:40x60"
                // gives [400, 600].
                return s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0 ? v * 10.0 : double.MaxValue;
            };
            foreach (var kv0 in (text ?? "").Split(new[] { ',', '،', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = kv0.Split(new[] { ':', '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (kv.Length != 2 || kv[0].Trim().Length == 0) continue;
                var p = kv[1].Split(new[] { 'x', 'X', '×', '*' });
                // A single value without "x" fills only slot 1: "B2:70" gives [MaxValue, 700].
                // BeamCap reads slot 1, so this is the beam depth; for a column it caps h only. A
                // repeated name keeps its last entry.
                d[kv[0].Trim()] = p.Length == 2 ? new[] { P(p[0]), P(p[1]) } : new[] { double.MaxValue, P(p[0]) };
            }
            return d;
        }
        public double BeamCap(string story)
        {
            // The first matching story entry wins. Its depth is taken in the same unit as
            // BeamMaxDepth, without the ×10 applied to name caps.
            foreach (var kv in (BeamDepthCaps ?? "").Split(new[] { ',', '،', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = kv.Split(':');
                if (p.Length != 2) continue;
                double cm;
                if (string.Equals(p[0].Trim(), (story ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                    && double.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out cm))
                    return Math.Min(cm, BeamMaxDepth);
            }
            return BeamMaxDepth;
        }
        public double ColumnFloor { get { return ColumnMin > 0 ? ColumnMin : (FrameType == "special" ? 400 : 300); } }
        public double ColumnStep = 50.0;
        public double ColumnMax = 1200;
        public int MaxRounds = 12;
        public int MaxColTypesPerStory = 5;           // max different column types per story
        public string StartFrom = "scratch";          // scratch / user-min
        public string BeamDepthCaps = "", BeamMaxHeightSpecific = ""; // story:depth list / name:cm list
        public string ColumnDimensionCaps = "";                       // name:b x h cm list
        public int SiteClass = 3;                     // 1..6
        public string SystemX = "قاب خمشی بتنی ویژه", SystemY = "قاب خمشی بتنی ویژه"; // lateral system names of the code table
        public string BaseStory = "";                // ground story name
        public string IgnoreStory = "";              // stories exempt from the drift limit (comma separated)
        /// <summary>Code 2800 edition: 4 or 5; default 5.</summary>
        public int Edition = 5;
        public int HazardZone = 1;                   // ed 4 hazard zone, from the pack form
        public bool IrregularBuilding = true;
        public string DualMethod4 = "";
        public List<string> LightPenthouses = new List<string>(); // light penthouse stories, exempt from the drift limit in ed. 4
        public double SteelCostRatio = 157;
        public string EquilibriumBeams = "";
        public string WallCrackMode = "auto";
        public double WallShearCapacity = 5.0;
        public double Wall50Percent = 0.50;
        public double Frame25Share = 0.25;
        public double S1, Ss, BuildingHeight;
        public int FloorCount;
        public bool HasInfillX, HasInfillY;
        public bool RoofRead;
        public int CountedStoryCount;
        public double RoofHeight;

        public void SetRoof(RoofStories r)
        {
            if (r == null || !r.Read) return;
            RoofRead = true; CountedStoryCount = r.CountedStories.Count; RoofHeight = r.Height;
            LightPenthouses = new List<string>(r.LightPenthouses);
        }
        public bool IsLightPenthouse(string story)
        {
            return Ed4 && story != null && LightPenthouses.Any(x => string.Equals(x, story.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        public bool IsIgnored(string story)
        {
            if (IsLightPenthouse(story)) return true;
            if (string.IsNullOrWhiteSpace(IgnoreStory) || string.IsNullOrWhiteSpace(story)) return false;
            return IgnoreList().Any(x => string.Equals(x, story.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        public List<string> IgnoreList()
        {
            return (IgnoreStory ?? "").Split(new[] { ',', '،', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("(")).ToList();
        }
        /// <summary>
        /// The roof reading's counted stories win over FloorCount only when the roof was read and
        /// counted at least one story.
        /// </summary>
        public int Ed4Stories { get { return RoofRead && CountedStoryCount > 0 ? CountedStoryCount : FloorCount; } }
        /// <summary>
        /// &amp;&amp; binds before ||: edition 4 alone is enough, otherwise both Ss and S1 must be
        /// positive.
        /// </summary>
        public bool Code2800 { get { return Ed4 || Ss > 0 && S1 > 0; } }
        public bool Ed4 { get { return Edition == 4; } }
        public double A { get { return Seismic2800.Ed4.DesignAcceleration(HazardZone); } }

        public Spec() { }

        public static Spec Read(string dir, StructuralModel m, string file = "design-spec.txt")
        {
            var s = new Spec();
            string f = Path.Combine(dir, file);
            if (File.Exists(f))
            {
                foreach (var raw in File.ReadAllLines(f))
                {
                    string ln = raw.Trim();
                    if (ln.Length == 0 || ln.StartsWith("#")) continue;
                    // Split at the first '=', so a value may itself contain '='.
                    int i = ln.IndexOf('='); if (i < 0) continue;
                    string key = ln.Substring(0, i).Trim(), val = ln.Substring(i + 1).Trim();
                    // Only public fields are found; a key that matches no field, apart from
                    // DriftCases, is silently ignored.
                    var fld = typeof(Spec).GetField(key);
                    // DriftCases is parsed here and is not added to Given. Entries need exactly
                    // one ':', and the direction is upper-cased to match "X"/"Y".
                    if (key == "DriftCases")
                        s.DriftCases = val.Split(',').Select(x => x.Split(':')).Where(p => p.Length == 2)
                            .Select(p => new KeyValuePair<string, string>(p[0].Trim(), p[1].Trim().ToUpperInvariant())).ToList();
                    else if (fld != null)
                    {
                        // Given is what later steps check (Rho fan-out, SystemFlags) to avoid
                        // overwriting values the designer set.
                        s.Given.Add(key);
                        if (key == "FrameType") s.FrameTypeSource = "spec"; // the designer specified the system, so the ETABS overwrites must not replace it
                        // double.Parse throws on a malformed number, which aborts the whole read.
                        if (fld.FieldType == typeof(double)) fld.SetValue(s, double.Parse(val, CultureInfo.InvariantCulture));
                        else if (fld.FieldType == typeof(int)) fld.SetValue(s, int.Parse(val));
                        else if (fld.FieldType == typeof(string))
                            fld.SetValue(s, key == "IgnoreStory" || key == "BaseStory" || key == "BeamMaxHeightSpecific" || key == "ColumnDimensionCaps" ? val : val.ToLowerInvariant());
                        else if (fld.FieldType == typeof(bool))
                            fld.SetValue(s, val.Equals("true", StringComparison.OrdinalIgnoreCase) || val == "1");
                    }
                }
            }
            // SOLVER_SAFETY: safety factor override from the environment
            string envSafety = Environment.GetEnvironmentVariable("SOLVER_SAFETY");
            double envSf;
            // The environment value is applied after the spec, so it overrides a SafetyFactor
            // given there.
            if (!string.IsNullOrWhiteSpace(envSafety) && double.TryParse(envSafety, NumberStyles.Float, CultureInfo.InvariantCulture, out envSf) && envSf > 0)
            {
                s.SafetyFactor = envSf;
                s.Given.Add("SafetyFactor");
            }
            // a single ρ given in the spec applies to both directions unless RhoX/RhoY are given
            if (s.Given.Contains("Rho"))
            {
                if (!s.Given.Contains("RhoX")) s.RhoX = s.Rho;
                if (!s.Given.Contains("RhoY")) s.RhoY = s.Rho;
            }
            // the pack form values are applied on top of the spec values
            if (s.UsePackValues) s.ReadPackValues(dir);
            // moment frame / intermediate flags from the Persian text of the lateral system
            s.SystemFlags();
            // Drift cases: if not given in the spec, the model's static seismic cases of a drift pattern and the RS cases ending in D
            if (s.DriftCases.Count == 0)
            {
                // Cases are added in the model's enumeration order, and a case can match both
                // tests below.
                foreach (var lc in m.Cases.Values)
                {
                    if (lc.Type == "Linear Static" && lc.Loads.Count == 1)
                    {
                        var a = m.Seismic.FirstOrDefault(x => x.Pattern.Equals(lc.Loads[0].Key, StringComparison.OrdinalIgnoreCase));
                        // Multi-direction patterns are skipped; Dir 0 maps to X and 1 to Y.
                        if (a != null && !a.MultiDir && (a.Dir == 0 || a.Dir == 1))
                        {
                            string pt;
                            if (m.PatternType.TryGetValue(a.Pattern, out pt) && pt.IndexOf("Drift", StringComparison.OrdinalIgnoreCase) >= 0)
                                s.DriftCases.Add(new KeyValuePair<string, string>(lc.Name, a.Dir == 0 ? "X" : "Y"));
                        }
                    }
                    if (lc.Type == "Response Spectrum" && lc.Name.EndsWith("D", StringComparison.OrdinalIgnoreCase) && lc.RsLoads.Count > 0
                        && (lc.RsLoads[0].Dir == 0 || lc.RsLoads[0].Dir == 1))
                        s.DriftCases.Add(new KeyValuePair<string, string>(lc.Name, lc.RsLoads[0].Dir == 0 ? "X" : "Y"));
                }
                // otherwise a static seismic case with a lower C than the largest one of its direction,
                // or with "Drift" in its name or pattern, is taken as the drift case.
                if (s.DriftCases.Count == 0 && m.Seismic.Count > 0)
                {
                    // DefaultIfEmpty(0) keeps Max from throwing when a direction has no case. cMax
                    // then stays 0, so no case in that direction counts as reduced.
                    double cMax0 = m.Seismic.Where(x => !x.MultiDir && x.Dir == 0 && x.C > 0).Select(x => x.C).DefaultIfEmpty(0).Max();
                    double cMax1 = m.Seismic.Where(x => !x.MultiDir && x.Dir == 1 && x.C > 0).Select(x => x.C).DefaultIfEmpty(0).Max();
                    foreach (var lc in m.Cases.Values)
                        if (lc.Type == "Linear Static" && lc.Loads.Count == 1)
                        {
                            var a = m.Seismic.FirstOrDefault(x => x.Pattern.Equals(lc.Loads[0].Key, StringComparison.OrdinalIgnoreCase));
                            if (a == null || a.MultiDir || !(a.Dir == 0 || a.Dir == 1)) continue;
                            double cMax = a.Dir == 0 ? cMax0 : cMax1;
                            // Example: C 0.12 against a largest C of 0.15 in the same direction
                            // counts as reduced. Differences within 1e-4 do not.
                            bool reduced = a.C > 0 && cMax > 0 && a.C < cMax - 1e-4;
                            bool name = lc.Name.IndexOf("Drift", StringComparison.OrdinalIgnoreCase) >= 0
                                || a.Pattern.IndexOf("Drift", StringComparison.OrdinalIgnoreCase) >= 0;
                            if (reduced || name)
                                s.DriftCases.Add(new KeyValuePair<string, string>(lc.Name, a.Dir == 0 ? "X" : "Y"));
                        }
                }
            }
            return s;
        }

        /// <summary>
        /// Reads _pack_values.json from the folder, its "model" subfolder or its parent folder and applies its values;
        /// each value that changes the data is listed in PackValues.
        /// </summary>
        public void ReadPackValues(string dir)
        {
            // Search order is the folder, then "model", then the parent; the first file found
            // wins. At a drive root the parent is null and the folder is tried again.
            string valuesFile = (new[]{ dir, Path.Combine(dir, "model"),
                    Path.GetDirectoryName(Path.GetFullPath(dir)) ?? dir })
                .Select(d => Path.Combine(d, "_pack_values.json")).FirstOrDefault(File.Exists);
            if (valuesFile == null) return;
            PackValuesFile = valuesFile;
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Reads flat "key": value pairs only. Keys inside nested objects are picked up too,
            // and a repeated key keeps its last value. Strings are unescaped; numbers and
            // true/false stay raw text.
            foreach (Match mt in Regex.Matches(File.ReadAllText(valuesFile), "\"([^\"]+)\"\\s*:\\s*(\"((?:[^\"\\\\]|\\\\.)*)\"|[-+0-9.eE]+|true|false)"))
                d[mt.Groups[1].Value] = mt.Groups[3].Success && mt.Groups[2].Value.StartsWith("\"")
                    ? Regex.Unescape(mt.Groups[3].Value) : mt.Groups[2].Value;
            var inv = CultureInfo.InvariantCulture;
            // Maps the Persian digits ۰–۹ to ASCII, e.g. "۲" → "2".
            Func<string, string> DigFa = x => new string(x.Select(ch => ch >= '۰' && ch <= '۹' ? (char)('0' + ch - '۰') : ch).ToArray());
            // take the value and report when it differs from the previous one.
            Action<string, object> Soft = (k, v) => {
                // The key must be a public field name and v must match the field's type, otherwise
                // the reflection call throws.
                var fl = typeof(Spec).GetField(k); var oldV = fl.GetValue(this); fl.SetValue(this, v);
                if (!Equals(oldV, v)) PackValues.Add(k + " = " + Convert.ToString(v, inv) + " (spec " + Convert.ToString(oldV, inv) + ")");
            };
            string raw;
            // ImportanceGroup: the first digit 1–4 in the text (Persian digits allowed); an "Ie=" value in the text sets Ie.
            if (d.TryGetValue("ImportanceGroup", out raw))
            {
                // Takes the first digit 1–4 anywhere in the text, e.g. "گروه ۲" → 2.
                var gm = Regex.Match(DigFa(raw), @"[1-4]");
                if (gm.Success) Soft("ImportanceGroup", int.Parse(gm.Value));
                var ie = Regex.Match(DigFa(raw), @"Ie\s*=\s*([0-9.]+)");
                if (ie.Success) Soft("Ie", double.Parse(ie.Groups[1].Value, inv));
            }
            if (d.TryGetValue("Ss", out raw) && double.TryParse(raw, NumberStyles.Float, inv, out double ssV)) Soft("Ss", ssV);
            if (d.TryGetValue("S1", out raw) && double.TryParse(raw, NumberStyles.Float, inv, out double s1V)) Soft("S1", s1V);
            if (d.TryGetValue("SiteClass", out raw))
            {
                // VI is tried before V, and IV and III before I, so the longest numeral wins; \b
                // stops "II" from being read as "I". Example: "III (soil)" → 3.
                var sm0 = Regex.Match(raw.Trim(), "^(VI|IV|V|III|II|I)\\b");
                var siteMap = new Dictionary<string, int> { { "I", 1 }, { "II", 2 }, { "III", 3 }, { "IV", 4 }, { "V", 5 }, { "VI", 6 } };
                if (sm0.Success) Soft("SiteClass", siteMap[sm0.Groups[1].Value]);
            }
            // lateral system per direction; LateralSystem applies to both directions
            string axX = d.TryGetValue("LateralSystemX", out raw) ? raw
                       : d.TryGetValue("LateralSystem", out raw) ? raw : null;
            string axY = d.TryGetValue("LateralSystemY", out raw) ? raw
                       : d.TryGetValue("LateralSystem", out raw) ? raw : null;
            if (!string.IsNullOrWhiteSpace(axX)) Soft("SystemX", axX.Trim());
            if (!string.IsNullOrWhiteSpace(axY)) Soft("SystemY", axY.Trim());
            // Only the exact lower-case "true" sets the flag; anything else clears it.
            if (d.TryGetValue("HasInfillX", out raw)) Soft("HasInfillX", raw == "true");
            if (d.TryGetValue("HasInfillY", out raw)) Soft("HasInfillY", raw == "true");
            if (d.TryGetValue("BuildingHeightMeters", out raw) && double.TryParse(raw, NumberStyles.Float, inv, out double hV) && hV > 0) Soft("BuildingHeight", hV);
            if (d.TryGetValue("BaseStoryName", out raw) && raw.Trim().Length > 0) Soft("BaseStory", raw.Trim());
            if (d.TryGetValue("IgnoreStory", out raw)) Soft("IgnoreStory", raw.Trim());
            if (d.TryGetValue("FloorCount", out raw) && double.TryParse(raw, NumberStyles.Float, inv, out double flV)) Soft("FloorCount", (int)Math.Round(flV));
            // The form gives cm and BeamMaxDepth is in mm: 70 → 700.
            if (d.TryGetValue("BeamMaxHeightGeneralCm", out raw) && double.TryParse(raw, NumberStyles.Float, inv, out double bm) && bm > 0) Soft("BeamMaxDepth", bm * 10.0);
            if (d.TryGetValue("BeamMaxHeightSpecific", out raw)) Soft("BeamMaxHeightSpecific", raw);
            if (d.TryGetValue("ColumnDimensionCaps", out raw)) Soft("ColumnDimensionCaps", raw);
            if (d.TryGetValue("Cover", out raw) && double.TryParse(raw, NumberStyles.Float, inv, out double covV) && covV > 0) Soft("BeamPackCover", covV);
            if (d.TryGetValue("TieDiameter", out raw) && double.TryParse(raw, NumberStyles.Float, inv, out double tieV) && tieV > 0) Soft("BeamPackTie", tieV);
            // The user bar diameter is used only when AutoBarDiameter is exactly "false".
            if (d.TryGetValue("AutoBarDiameter", out raw) && raw == "false" && d.TryGetValue("UserBarDiameter", out raw) && double.TryParse(raw, NumberStyles.Float, inv, out double barV) && barV > 0) Soft("BeamPackBarDia", (int)Math.Round(barV));
            // Code 2800 edition: Code2800Edition, otherwise a 4 or 5 in the text of _Code2800Edition
            int ed = 0;
            if (d.TryGetValue("Code2800Edition", out raw) && double.TryParse(DigFa(raw), NumberStyles.Float, inv, out double edV)) ed = (int)Math.Round(edV);
            // "4" is checked first, so text containing both digits gives edition 4.
            if (ed != 4 && ed != 5 && d.TryGetValue("_Code2800Edition", out raw)) ed = DigFa(raw).Contains("4") ? 4 : DigFa(raw).Contains("5") ? 5 : 0;
            // Edition is set before the Cd lookup, so Cd comes from this edition's table.
            if (ed == 4 || ed == 5) Soft("Edition", ed);
            if (d.TryGetValue("HazardZone", out raw) && raw.Trim().Length > 0) Soft("HazardZone", Seismic2800.Ed4.ZoneFromLabel(raw));
            if (d.TryGetValue("IrregularBuilding", out raw)) Soft("IrregularBuilding", raw == "true" || raw == "1");
            if (d.TryGetValue("DualMethod4", out raw)) Soft("DualMethod4", raw.Trim());
            int maxCol2;
            if (d.TryGetValue("MaxColTypesPerStory", out raw) && int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out maxCol2) && maxCol2 >= 0)
            { MaxColTypesPerStory = maxCol2; PackValues.Add("MaxColTypesPerStory=" + maxCol2); }
            // Cd of each direction from the code table of its lateral system
            Seismic2800.Sys st;
            // Cd is taken only when the system text exactly matches a table key, and it then
            // replaces a CdX given in the spec. Without a pack file the method returns early and
            // this lookup never happens.
            if (Seismic2800.TableOf(Edition).TryGetValue(SystemX ?? "", out st) && CdX != st.Cd) Soft("CdX", st.Cd);
            if (Seismic2800.TableOf(Edition).TryGetValue(SystemY ?? "", out st) && CdY != st.Cd) Soft("CdY", st.Cd);
        }

        /// <summary>
        /// Moment-frame-only and intermediate flags from the Persian text of the lateral system
        /// ("قاب خمشی" without "دوگانه"; "متوسط" or "معمولی" for intermediate), unless given in the spec.
        /// </summary>
        public void SystemFlags()
        {
            Func<string, bool> mf = n => (n ?? "").Contains("قاب خمشی") && !(n ?? "").Contains("دوگانه");
            Func<string, bool> im = n => (n ?? "").Contains("قاب خمشی") && ((n ?? "").Contains("متوسط") || (n ?? "").Contains("معمولی"));
            // Spec-given flags are kept; otherwise the system text decides.
            if (!Given.Contains("MomentFrameOnlyX")) MomentFrameOnlyX = mf(SystemX);
            if (!Given.Contains("MomentFrameOnlyY")) MomentFrameOnlyY = mf(SystemY);
            if (!Given.Contains("IntermediateX")) IntermediateX = im(SystemX);
            if (!Given.Contains("IntermediateY")) IntermediateY = im(SystemY);
        }

        /// <summary>
        /// Required redundancy factor ρ: 1.2 for edition 4 and when Ss/S1 are unknown;
        /// otherwise 1.3 for seismic design category 3 and 1.2 below it.
        /// </summary>
        public double RequiredRho(out string category)
        {
            // Ed4 has no SDC: ρ is fixed at 1.2.
            if (Ed4)
            {
                category = "2800 ed. 4 §3-3-2-1 (fixed, no SDC)";
                return 1.2;
            }
            category = "SDC unknown (no Ss / S1)";
            if (!Code2800) return 1.2;
            double sds, sd1; Seismic2800.Design(this, out sds, out sd1);
            int sdc;
            // Ie·S1 > 0.6 or group 1 gives category 3. Group 2 gives 2. Groups 3–4 give 2 only
            // when Ie·SDS > 0.75 or Ie·SD1 > 0.4, otherwise 1.
            if (Ie * S1 > 0.6 || ImportanceGroup == 1) sdc = 3;
            else if (ImportanceGroup == 2) sdc = 2;
            else sdc = (Ie * sds > 0.75 || Ie * sd1 > 0.4) ? 2 : 1;
            category = "SDC-" + sdc + " (SDS " + sds.ToString("0.000", CultureInfo.InvariantCulture) + ", SD1 " + sd1.ToString("0.000", CultureInfo.InvariantCulture) + ")";
            return sdc == 3 ? 1.3 : 1.2;
        }

        /// <summary>Frame type from the ETABS overwrites tables or, failing that, from the joint design summary (unless the spec gives it).</summary>
        public void FrameTypeFromModel(Tables t)
        {
            if (FrameTypeSource == "spec" || t == null) return; // the designer specified the system, so the ETABS overwrites must not replace it.
            // The first listed table that exists and has rows is used.
            var ovT = new[]{"Concrete Frame Design Overwrites - ACI 318-14", "Concrete Column Overwrites - ACI 318-14",
                            "Concrete Beam Overwrites - ACI 318-14"}
                .Where(t.Has).Select(k => t[k]).FirstOrDefault(x => x.Rows.Count > 0);
            if (ovT != null && ovT.Rows.Count > 0)
            {
                // the most frequent value of the framing type column decides
                var col = new[] { "Framing Type", "FramingType", "Frame Type" }
                    .FirstOrDefault(c => ovT.Rows.Any(r => !string.IsNullOrEmpty(ovT.S(r, c))));
                if (col != null)
                {
                    // On a tie, the value that appears first in the rows wins, since the ordering
                    // is stable.
                    string ft = ovT.Rows.Select(r => ovT.S(r, col)).Where(x => !string.IsNullOrEmpty(x))
                        .GroupBy(x => x).OrderByDescending(g => g.Count()).First().Key;
                    // "Special" is tested first. An unrecognised text falls through to the joint
                    // summary check.
                    string v = ft.IndexOf("Special", StringComparison.OrdinalIgnoreCase) >= 0 ? "special"
                             : ft.IndexOf("Intermediate", StringComparison.OrdinalIgnoreCase) >= 0 ? "intermediate"
                             : ft.IndexOf("Ordinary", StringComparison.OrdinalIgnoreCase) >= 0 ? "ordinary" : null;
                    if (v != null)
                    {
                        FrameType = v;
                        FrameTypeSource = "ETABS overwrites («" + ft + "»)";
                        return;
                    }
                }
            }
            Table js = t.Has("Concrete Joint Design Summary - ACI 318-14") ? t["Concrete Joint Design Summary - ACI 318-14"] : null;
            // Any numeric B/C ratio in the joint summary is taken to mean special frames.
            if (js != null && js.Rows.Any(r => !double.IsNaN(js.D(r, "BCMajRatio", double.NaN)) || !double.IsNaN(js.D(r, "BCMinRatio", double.NaN))))
            { FrameType = "special"; FrameTypeSource = "ETABS joint design (B/C only for Sway Special)"; }
        }

        /// <summary>
        /// Allowable drift ratio. Ed.4: up to 5 stories 0.025, otherwise 0.02.
        /// Otherwise by importance group, reduced for intermediate frames, and divided by ρ > 1 for moment-frame-only systems.
        /// </summary>
        public double Allowable(string dir)
        {
            if (Ed4)
            {
                // A zero story count falls to 0.020.
                if (Ed4Stories > 0 && Ed4Stories <= 5) return 0.025;
                return 0.020;
            }
            // Groups 1–4 give 0.010, 0.015, 0.020 and 0.025; any other group value gets 0.020.
            double a = ImportanceGroup == 1 ? 0.010 : ImportanceGroup == 2 ? 0.015 : ImportanceGroup == 4 ? 0.025 : 0.020;
            bool mid = dir == "Y" ? IntermediateY : IntermediateX;
            // Intermediate frames in group 1 keep 0.010.
            if (mid) { if (ImportanceGroup == 2) a = 0.0125; else if (ImportanceGroup >= 3) a = 0.015; }
            bool mf = dir == "Y" ? MomentFrameOnlyY : MomentFrameOnlyX; double rho = dir == "Y" ? RhoY : RhoX;
            // Example: group 2 with ρ 1.3 gives 0.015 / 1.3 = 0.01154.
            if (mf && rho > 1.0) a /= rho;
            return a;
        }

        /// <summary>
        /// Drift ratio to its allowable value: elastic drift · C_d ÷ I_e ÷ allowable; I_e is not applied for edition 4.
        /// </summary>
        public double DriftRatio(double elasticDrift, string dir)
        {
            double cd = dir == "Y" ? CdY : CdX;
            double ieUsed = Ed4 ? 1.0 : (Ie > 0 ? Ie : 1.0);   // the importance factor does not apply to edition 4.
            double lim = Allowable(dir);
            // Example: elastic drift 0.004, Cd 5.5, Ie 1.2, limit 0.015 → 0.004·5.5/1.2/0.015 =
            // 1.222. A limit of 0 returns 0 rather than dividing.
            return lim > 0 ? elasticDrift * cd / ieUsed / lim : 0.0;
        }

        public string Describe()
        {
            return "2800 ed. " + Edition + (Ed4 ? " (zone " + HazardZone + ", A " + A.ToString("0.00", CultureInfo.InvariantCulture) + ", "
                + (IrregularBuilding ? "irregular" : "regular") + ", " + Ed4Stories + " counted stories)" : "") + ", group " + ImportanceGroup + ", Ie " + Ie + ", Cd X/Y " + CdX + "/" + CdY + ", ρ X/Y " + RhoX + "/" + RhoY
                + ", allowable X/Y " + Allowable("X").ToString("0.0000") + "/" + Allowable("Y").ToString("0.0000")
                + ", IgnoreStory «" + IgnoreStory + "»"
                + (PackValuesFile.Length > 0 ? ", pack form " + Path.GetFileName(Path.GetDirectoryName(PackValuesFile)) + "\\_pack_values.json"
                    + (PackValues.Count > 0 ? " (" + string.Join("; ", PackValues) + ")" : "") : ", no pack form")
                + ", drift cases " + string.Join(" ", DriftCases.Select(k => k.Key + ":" + k.Value))
                + ", framing " + FrameType + " (" + FrameTypeSource + "), start " + (Scratch ? "scratch" : "user-min")
                + ", safety factor " + Sf.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
