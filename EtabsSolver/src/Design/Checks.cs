/*
 * Computes design checks and material quantities for the concrete frames of an analysed model. It
 * covers storey drift, column P–M–M demand, beam flexural and axial steel, beam shear and torsion,
 * beam–column strength and joint shear, column shear, minimum beam depth and joint aspect. Run is
 * the single entry point: it builds one Checks instance and fills its per-frame dictionaries in a
 * fixed order. Each later stage reads what an earlier one stored. Joints needs PmmRows,
 * PmmFaceRows, BeamAs and BeamRho and may raise Pmm. ColumnShear reads BeamAs through BeamMpr, and
 * MarkWallMembers overwrites entries already written. The static fields are read from environment
 * variables once, when the type is first used, and act as switches shared by every run; the
 * calibration and forced-steel dictionaries and the probable-moment curve cache are also static
 * and persist between runs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace EtabsSolver.Design
{
    /// <summary>
    /// Holds the results of one design pass, each keyed by the Frame object rather than by name,
    /// and counts failures against the spec limits with a 1e-9 tolerance so that a ratio landing
    /// exactly on its limit passes.
    /// </summary>
    public class Checks
    {
        // SOLVER_DNS=0 disables the moment magnification of gravity combos.
        public static bool DnsOn = Environment.GetEnvironmentVariable("SOLVER_DNS") != "0";
        // SOLVER_EMIN15=1 uses 15 mm instead of 15.24 mm in the minimum eccentricity.
        public static bool MinEccOld = Environment.GetEnvironmentVariable("SOLVER_EMIN15") == "1";
        /// <summary>
        /// With "1", AxialAs skips the section analysis and simply adds an axial steel term to the
        /// pure-flexure steel.
        /// </summary>
        public static bool AxialOld = Environment.GetEnvironmentVariable("SOLVER_BEAM_AXIAL_OLD") == "1";
        /// <summary>
        /// When the beam axial force is tensile, its steel demand is also added to the face
        /// opposite the moment sign; "0" limits it to the tension face of the moment.
        /// </summary>
        public static bool TensionBothFaces = Environment.GetEnvironmentVariable("SOLVER_BEAM_TENSBOTH") != "0";
        public static bool AxialComp = Environment.GetEnvironmentVariable("SOLVER_BEAM_AXCOMP") == "1";
        /// <summary>
        /// "etabs" only while SOLVER_BEAM_AXCOMP is unset; any value, "1" included, selects "old",
        /// which turns off the compression branch in AxialAs.
        /// </summary>
        public static string AxialCompRule = Environment.GetEnvironmentVariable("SOLVER_BEAM_AXCOMP") == null ? "etabs" : "old";
        /// <summary>
        /// Multiplies √f'c to give the stress limit for special frames in VtRatio; VtSeismic
        /// divides it by 0.75 before applying the seismic phi.
        /// </summary>
        public static double ShearLimitSpecial = 0.495;
        public static bool VtPhi075 = Environment.GetEnvironmentVariable("SOLVER_VT_PHI075") == "1";
        public static bool AlignedOnly = Environment.GetEnvironmentVariable("SOLVER_BC_ALIGNED") == "1";
        public static bool BcReleasedExempt = Environment.GetEnvironmentVariable("SOLVER_BC_RELEASED") == "1";
        /// <summary>
        /// Read only by the AxialOld branch of AxialAs, as the reduction factor on tensile axial
        /// steel; an unparsable value throws while the type initialises.
        /// </summary>
        public static double BeamAxialPhiT = Environment.GetEnvironmentVariable("SOLVER_BEAM_PHIT") != null ? double.Parse(Environment.GetEnvironmentVariable("SOLVER_BEAM_PHIT"), CultureInfo.InvariantCulture) : 0.8;
        public static bool PatternLiveOn = Environment.GetEnvironmentVariable("SOLVER_BEAM_PLL") != "0";
        /// <summary>
        /// By default the pattern-live moment increase is applied only to combinations built purely
        /// from non-seismic load cases; "1" applies it to every design combination.
        /// </summary>
        public static bool PatternLiveGravityOnly = Environment.GetEnvironmentVariable("SOLVER_BEAM_PLL_ALL") != "1";
        /// <summary>
        /// Pattern types whose load cases count as live, compared case-insensitively; the list is
        /// split on ';'.
        /// </summary>
        public static HashSet<string> PatternLiveTypes = new HashSet<string>((Environment.GetEnvironmentVariable("SOLVER_BEAM_PLL_TYPES") ?? "Live;Reducible Live;Roof Live").Split(';'), StringComparer.OrdinalIgnoreCase);
        public static bool K2Global = Environment.GetEnvironmentVariable("SOLVER_BEAM_K2GLOBAL") == "1";
        /// <summary>
        /// Lets the k2 moment floor enter the axial steel calculation at interior stations;
        /// K2Global takes that floor from the end moments of the beam instead of from each
        /// combination's face moment.
        /// </summary>
        public static bool K2Axial = Environment.GetEnvironmentVariable("SOLVER_BEAM_K2AXIAL") != "0";
        public static bool BeamPuBeneficial = Environment.GetEnvironmentVariable("SOLVER_BEAM_NOBENEFIT") != "1";
        /// <summary>
        /// AxialHalf, BeamPuBeneficial and a positive BeamAxial together select the "beneficial"
        /// beam path, where compressive axial force may reduce steel instead of being ignored.
        /// </summary>
        public static bool AxialHalf = Environment.GetEnvironmentVariable("BEAM_AXIAL_HALF") != "0";
        /// <summary>
        /// Scales every beam axial force before it reaches the axial steel calculations; 0 disables
        /// the beneficial path.
        /// </summary>
        public static double BeamAxial = Environment.GetEnvironmentVariable("BEAM_AXIAL") != null ? double.Parse(Environment.GetEnvironmentVariable("BEAM_AXIAL"), CultureInfo.InvariantCulture) : 1.0;
        /// <summary>
        /// Per-frame-name multipliers filled by LoadCalibration; Joints multiplies the B/C ratios
        /// by them and ColumnShear the required Av/s, and they are never cleared, so repeated loads
        /// compound.
        /// </summary>
        public static Dictionary<string, double> CalibBc = new Dictionary<string, double>();
        public static Dictionary<string, double> CalibColShear = new Dictionary<string, double>();
        /// <summary>
        /// Keyed by frame name; after the beam loop its first four values replace the end steel in
        /// BeamAs, which Joints, BeamMpr and ColumnShear then read, while BeamRho has already been
        /// computed.
        /// </summary>
        public static Dictionary<string, double[]> ForceBeamAs = new Dictionary<string, double[]>();
        // SOLVER_BC_MAXRATIO=0 takes the row with the largest column capacity instead of the largest ratio.
        public static bool BcMaxRatio = Environment.GetEnvironmentVariable("SOLVER_BC_MAXRATIO") != "0";
        /// <summary>
        /// Normally only combinations that include a seismic case supply the per-row column moments
        /// to Joints; "1" uses every design combination.
        /// </summary>
        public static bool BcAllCombos = Environment.GetEnvironmentVariable("SOLVER_BC_ALLCOMBOS") == "1";
        /// <summary>
        /// Beams whose plan direction makes a cosine below this with a column axis are ignored in
        /// the beam-column sums.
        /// </summary>
        public static double BcMinCos = Environment.GetEnvironmentVariable("SOLVER_BC_MINCOS") != null ? double.Parse(Environment.GetEnvironmentVariable("SOLVER_BC_MINCOS"), CultureInfo.InvariantCulture) : 0.001;
        /// <summary>
        /// "1" forces the B/C ratio to use the minimum column Mn over the axial range instead of
        /// the row-by-row search.
        /// </summary>
        public static bool BcMnMinAll = Environment.GetEnvironmentVariable("SOLVER_BC_MNMIN") == "1";
        /// <summary>
        /// The shear strength reduction factor for seismic column shear and for VtSeismic beam
        /// checks.
        /// </summary>
        public static double ColShearPhiSeismic = 0.6;
        public static bool ColShearOrdinary = Environment.GetEnvironmentVariable("SOLVER_COLV_ORDINARY") != "0";
        public static bool AvMinTension = Environment.GetEnvironmentVariable("SOLVER_AVMIN_TENSION") != "0";
        /// <summary>
        /// When on, the concrete shear contribution of a low-axial column is dropped only if the
        /// seismic part exceeds half the combined shear.
        /// </summary>
        public static bool ColShearVeTest = Environment.GetEnvironmentVariable("COLV_NOVETEST") != "1";
        public static bool ColVbeamFullL = Environment.GetEnvironmentVariable("COLV_FULL_L") == "1";
        /// <summary>
        /// Selects which concrete shear value sets the threshold for minimum column ties.
        /// </summary>
        public static bool AvMinVc0 = Environment.GetEnvironmentVariable("AVMIN_VCN") != "1";
        /// <summary>
        /// "row" takes each row's own axial force for the column concrete shear, "max" and "min"
        /// the combination extremes.
        /// </summary>
        public static string ColShearP = Environment.GetEnvironmentVariable("COLV_P") ?? "row";
        /// <summary>
        /// When it equals a frame name, the joint, column-shear and face-section steps print
        /// diagnostic lines for that frame.
        /// </summary>
        static readonly string DbgColV = Environment.GetEnvironmentVariable("SOLVER_DBGCOLV");
        public static bool StudyColV = Environment.GetEnvironmentVariable("SOLVER_COLV_STUDY") == "1";
        // probable-moment curve per (section, bar edge, axis), sampled over the axial range
        static readonly Dictionary<string, double[]> _mprCurve = new Dictionary<string, double[]>();
        public static string BccrDirRule = Environment.GetEnvironmentVariable("SOLVER_BCCR_DIR") ?? "";
        public static bool BccrOnlyMax = Environment.GetEnvironmentVariable("SOLVER_BCCR_ONLYMAX") == "1";
        public static bool BccrSideMax = Environment.GetEnvironmentVariable("SOLVER_BCCR_SIDEMAX") == "1";
        public static bool BccrRows = Environment.GetEnvironmentVariable("SOLVER_BCCR_MODE") == "rows";
        public static bool BccrPerAxis = Environment.GetEnvironmentVariable("SOLVER_BCCR_PERAXIS") != "0";
        /// <summary>
        /// Two sign factors, the first used for rows at the joint face of the column below and the
        /// second for the column above; a malformed value throws while the type initialises.
        /// </summary>
        public static double[] BccrSgn = (Environment.GetEnvironmentVariable("SOLVER_BCCR_SGN") ?? "1,1").Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        public static bool Bccr = Environment.GetEnvironmentVariable("SOLVER_BCCR") != "0";
        public static double BccrPhi = Environment.GetEnvironmentVariable("SOLVER_BCCR_PHI") != null ? double.Parse(Environment.GetEnvironmentVariable("SOLVER_BCCR_PHI"), CultureInfo.InvariantCulture) : 0.9;
        public static bool BccrPref = true;
        /// <summary>
        /// In the preferred mode, a column face is raised for strong-column demand only when its
        /// unraised B/C ratio exceeds this value.
        /// </summary>
        public static double BccrTrigger = Environment.GetEnvironmentVariable("SOLVER_BCCR_TRIGGER") != null ? double.Parse(Environment.GetEnvironmentVariable("SOLVER_BCCR_TRIGGER"), CultureInfo.InvariantCulture) : 0.4;
        public static bool BccrAll = Environment.GetEnvironmentVariable("SOLVER_BCCR_ALL") == "1";
        public static bool BccrNonSpecial = Environment.GetEnvironmentVariable("SOLVER_BCCR_NONSPECIAL") == "1";
        public static bool BccrBeamOver = Environment.GetEnvironmentVariable("SOLVER_BCCR_BEAMOVER") == "1";
        /// <summary>
        /// When set, a raised face section also raises the stored Pmm ratio of a designed column to
        /// the steel that the raised face needs.
        /// </summary>
        public static bool BccrReq = Environment.GetEnvironmentVariable("SOLVER_BCCR_REQ") != "0";
        public static readonly string WallMembersMode = Environment.GetEnvironmentVariable("SOLVER_WALLMEMBERS") ?? "";
        /// <summary>
        /// Any mode except "0" marks columns lying inside walls; "skippmm" and "beams" extend what
        /// is overridden.
        /// </summary>
        public static bool WallMembersOn => WallMembersMode != "0";

        /// <summary>
        /// Running totals from the end of Run: concrete volume and steel mass for columns and
        /// beams, with ties kept apart.
        /// </summary>
        public double Concrete;
        public double Steel;
        public double TieSteel;
        public double BeamTieSteel;
        public Spec S;
        /// <summary>
        /// The larger of the two directional irregularity values from the drift stage, and whether
        /// 30% of the orthogonal drift was added.
        /// </summary>
        public double DriftTir;
        public bool DriftCross;
        /// <summary>
        /// Accumulated across all runs in the process, like the other static fields.
        /// </summary>
        public static double ColShearSeconds;
        /// <summary>
        /// Governing direction of each design combination, index-aligned with combos.Design, or -1
        /// when no seismic case gives one.
        /// </summary>
        public List<int> ComboDir;

        /// <summary>
        /// Keyed by the result's drift key, which ends with "|" and the direction; only the largest
        /// ratio over all drift cases is kept, with the case that produced it.
        /// </summary>
        public Dictionary<string, double> Drift = new Dictionary<string, double>();
        public Dictionary<string, string> DriftCase = new Dictionary<string, string>();
        public Dictionary<Frame, double> Pmm = new Dictionary<Frame, double>();
        /// <summary>
        /// The column's P–M–M rows as {P, M3, M2}, with compression positive and moments already
        /// magnified and given minimum eccentricity; the face lists hold only rows from stations 0
        /// and 1.
        /// </summary>
        public Dictionary<Frame, List<double[]>> PmmRows = new Dictionary<Frame, List<double[]>>();
        public Dictionary<Frame, List<double[]>[]> PmmFaceRows = new Dictionary<Frame, List<double[]>[]>();
        /// <summary>
        /// Twelve values per beam: top steel at both ends, bottom steel at both ends, top and
        /// bottom maxima, then the zone maxima for the top and bottom end thirds and the middle
        /// third.
        /// </summary>
        public Dictionary<Frame, double[]> BeamAs = new Dictionary<Frame, double[]>();
        public Dictionary<Frame, double[]> BeamAxAs = new Dictionary<Frame, double[]>();
        public Dictionary<Frame, double[][]> BeamStationAs = new Dictionary<Frame, double[][]>();
        public Dictionary<Frame, double> BeamRho = new Dictionary<Frame, double>();
        public Dictionary<Frame, double[]> BeamMoments = new Dictionary<Frame, double[]>();
        public Dictionary<Frame, double> BeamShear = new Dictionary<Frame, double>();
        public Dictionary<Frame, double[]> BeamShearForces = new Dictionary<Frame, double[]>();
        /// <summary>
        /// One B/C ratio per column axis (major, then minor) at the column's upper joint.
        /// </summary>
        public Dictionary<Frame, double[]> Bc = new Dictionary<Frame, double[]>();
        public Dictionary<double, double> SteelByDia = new Dictionary<double, double>();
        public Dictionary<double, double> TieByDia = new Dictionary<double, double>();
        public Dictionary<Frame, double> DnsWarn = new Dictionary<Frame, double>();
        public Dictionary<Frame, double[]> Js = new Dictionary<Frame, double[]>();
        public Dictionary<Frame, string> BcExempt = new Dictionary<Frame, string>();
        public Dictionary<Frame, double> BeamMinH = new Dictionary<Frame, double>();
        public Dictionary<Frame, double> BeamDefl = new Dictionary<Frame, double>();
        public Dictionary<Frame, string> BeamJointAspect = new Dictionary<Frame, string>();
        public Dictionary<Frame, double[]> BeamPackD = new Dictionary<Frame, double[]>();
        public Dictionary<Frame, double[]> ColShearReq = new Dictionary<Frame, double[]>();
        public Dictionary<Frame, double[]> ColShearV = new Dictionary<Frame, double[]>();
        public Dictionary<Frame, bool> ColShearErr = new Dictionary<Frame, bool>();
        public Dictionary<Frame, double> ColShear = new Dictionary<Frame, double>();
        public List<string> ColShearDiag = new List<string>();
        public Dictionary<Frame, string> ColShearSec = new Dictionary<Frame, string>();
        public List<string> StudyRows = new List<string>();
        /// <summary>
        /// Caches face sections built by AtFace and AtFaceWith, keyed by frame, face and a string
        /// built from the raised moments or the extra rows.
        /// </summary>
        readonly Dictionary<Tuple<Frame, int, string>, ColSec> _atFace = new Dictionary<Tuple<Frame, int, string>, ColSec>();
        public Dictionary<Frame, string> WallMembers = new Dictionary<Frame, string>();

        /// <summary>
        /// The largest stored drift ratio, or 0 when no drift was recorded.
        /// </summary>
        public double WorstDrift => Drift.Count != 0 ? Drift.Values.Max() : 0;

        /// <summary>
        /// Lets the spec adjust each limit through T; without a spec the limit is used as given.
        /// </summary>
        double Pass(double limit) => S != null ? S.T(limit) : limit;

        public double BeamPass => Pass(1);
        public double VtPass => Pass(1);
        public double JsPass => Pass(1);
        public double ColShearPass => Pass(1);
        public double DriftPass => Pass(1);
        public double PmmPass => Pass(S == null ? 1 : S.PmmLimit);
        public double BcPass => Pass(S == null ? 1 : S.BcLimit);

        /// <summary>
        /// Counts entries whose ratio exceeds the pass limit; BcFails also skips exempt columns,
        /// and DeflFails compares with a fixed 1.
        /// </summary>
        public int PmmFails(Spec s) => Pmm.Count(kv => kv.Value > PmmPass + 1e-9);
        public int BeamFails() => BeamRho.Count(kv => kv.Value > BeamPass + 1e-9);
        public int ShearFails() => BeamShear.Count(kv => kv.Value > VtPass + 1e-9);
        public int BcFails(Spec s) => Bc.Count(kv => kv.Value.Max() > BcPass + 1e-9 && !BcExempt.ContainsKey(kv.Key));
        public int JsFails() => Js.Count(kv => kv.Value.Max() > JsPass + 1e-9);
        public bool DriftFails => WorstDrift > DriftPass + 1e-9;
        public int DeflFails() => BeamDefl.Count(kv => kv.Value > 1.000000001);
        public int ColShearFails() => ColShear.Count(kv => kv.Value > ColShearPass + 1e-9);

        public static Checks Run(Analysis an, Dictionary<string, CaseResult> res, Combos combos, DesignModel dm, Spec spec)
        {
            // The spec is stored before any step so that the pass limits and ColumnShear can read
            // it.
            var c = new Checks { S = spec };
            spec.BeamRhoForFy(dm);
            // Irregularity is taken as the worse of the two plan directions; above 1.2, unless the
            // spec's Ed4 flag or SOLVER_DRIFT_NO30=1 says otherwise, orthogonal drift is combined.
            double tir = Math.Max(Rho.TirOf(an, res, an.M, 0, spec, false), Rho.TirOf(an, res, an.M, 1, spec, false));
            bool cross = !spec.Ed4 && tir > 1.2 && Environment.GetEnvironmentVariable("SOLVER_DRIFT_NO30") != "1";
            c.DriftTir = tir;
            c.DriftCross = cross;

            // Each drift case maps to its direction; cases with no results are skipped.
            foreach (var dc in spec.DriftCases)
            {
                CaseResult cr;
                if (!res.TryGetValue(dc.Key, out cr)) continue;
                CaseResult other = null;
                if (cross)
                {
                    LoadCase me;
                    an.M.Cases.TryGetValue(dc.Key, out me);
                    // The orthogonal partner is another drift case of a different direction whose
                    // load case has the same Type as this one.
                    var pair = spec.DriftCases.FirstOrDefault(p => p.Value != dc.Value && an.M.Cases.ContainsKey(p.Key) && me != null && an.M.Cases[p.Key].Type == me.Type);
                    if (pair.Key != null) res.TryGetValue(pair.Key, out other);
                }
                string otherDir = dc.Value == "Y" ? "X" : "Y";
                // Only drift entries for this case's own direction are used; stories that the spec
                // treats as light penthouses are skipped.
                foreach (var s in cr.Drift.Where(k => k.Key.EndsWith("|" + dc.Value)))
                {
                    if (spec.IsLightPenthouse(s.Key.Substring(0, s.Key.LastIndexOf('|')))) continue;
                    double ratio = spec.DriftRatio(s.Value, dc.Value);
                    double v;
                    if (other != null && other.Drift.TryGetValue(s.Key, out v))
                        ratio += 0.3 * (otherDir == "Y" ? spec.CdY : spec.CdX) / spec.Ie * v / spec.Allowable(dc.Value);
                    double prev;
                    // Keeps the largest ratio per key over all drift cases, so the case recorded
                    // is the one that governs.
                    if (!c.Drift.TryGetValue(s.Key, out prev) || ratio > prev)
                    {
                        c.Drift[s.Key] = ratio;
                        c.DriftCase[s.Key] = dc.Key;
                    }
                }
            }

            // Returns the end-force array of frame fr at station q for one case, together with the
            // case's envelope flag, or null when the case or station is absent; Combos.Rows builds
            // factored rows from it.
            Func<Frame, int, Func<string, Tuple<double[], bool>>> endOf = (fr, q) => cs =>
            {
                CaseResult cr;
                double[] e;
                if (!res.TryGetValue(cs, out cr) || !cr.FrameEnds.TryGetValue(fr.Name + "|" + q, out e)) return null;
                return Tuple.Create(e, cr.Envelope);
            };
            // Gathers the rows of every design combination at one station; rowsAll always asks for
            // corner rows.
            Func<Frame, int, bool, List<double[]>> rowsC = (fr, q, corners) =>
            {
                var list = new List<double[]>();
                foreach (string cb in combos.Design)
                    list.AddRange(combos.Rows(cb, endOf(fr, q), 6, null, corners));
                return list;
            };
            Func<Frame, int, List<double[]>> rowsAll = (fr, q) => rowsC(fr, q, true);
            // A case is seismic if it is a response spectrum or loads any pattern that has an
            // auto-seismic definition.
            Func<LoadCase, bool> isSeismic = x => x.Type == "Response Spectrum" ||
                x.Loads.Any(l => an.M.Seismic.Any(s2 => s2.Pattern.Equals(l.Key, StringComparison.OrdinalIgnoreCase)));
            var seisCasesP = new HashSet<string>(an.M.Cases.Values.Where(isSeismic).Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            // Dead cases are linear static cases whose every pattern is typed Dead or Super Dead;
            // an empty case does not qualify.
            var deadCases = new HashSet<string>(an.M.Cases.Values.Where(x => x.Type == "Linear Static" && x.Loads.Count > 0 && x.Loads.All(l =>
            {
                string t;
                return an.M.PatternType.TryGetValue(l.Key, out t) && (t.Equals("Dead", StringComparison.OrdinalIgnoreCase) || t.Equals("Super Dead", StringComparison.OrdinalIgnoreCase));
            })).Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            Func<string, int, bool> gravityCombo = null;
            // A combination counts as gravity only if all of its items are non-seismic cases or
            // gravity sub-combinations; nesting deeper than 8 levels returns false.
            gravityCombo = (cb, depth) => depth < 8 && combos.All[cb].Items.All(it =>
                combos.All.ContainsKey(it.Key) ? gravityCombo(it.Key, depth + 1) : !seisCasesP.Contains(it.Key));
            Func<string, Func<string, double>, int, double> comboSum = null;
            // Sums a per-case value through nested combinations with their factors, returning 0
            // for unknown names or beyond depth 8.
            comboSum = (cb, val, depth) =>
            {
                Combos.Combo combo;
                if (depth > 8 || !combos.All.TryGetValue(cb, out combo)) return 0;
                double sum = 0;
                foreach (var it in combo.Items)
                    sum += it.Value * (combos.All.ContainsKey(it.Key) ? comboSum(it.Key, val, depth + 1) : val(it.Key));
                return sum;
            };
            // The minimum eccentricity is eMin plus 3% of the section dimension.
            double eMin = MinEccOld ? 15 : 15.24;

            foreach (var kv in dm.Col)
            {
                Frame f = kv.Key;
                ColSec sec = kv.Value;
                var rows = new List<double[]>();
                var faceRows = new[] { new List<double[]>(), new List<double[]>() };
                Material mat;
                an.M.Materials.TryGetValue(f.Sec.Mat, out mat);
                // Material E divided by 1000; when the material is missing it is 0, which turns
                // moment magnification off for that column.
                double ec = mat != null ? mat.E / 1000 : 0;
                // Clear length between end offsets, scaled by 1000 to match the section
                // dimensions, with a floor of 0.001 before scaling.
                double lu = Math.Max(0.001, f.Length - f.OffI - f.OffJ) * 1000;
                // Gross inertias about the major (depth H) and minor (width B) axes.
                double i33 = sec.B * sec.H * sec.H * sec.H / 12;
                double i22 = sec.H * sec.B * sec.B * sec.B / 12;
                // Twelve stations are read per column; stations 0 and 1 are the two ends and also
                // feed the face rows used by the joint checks.
                for (int q = 0; q < 12; q++)
                {
                    foreach (string cb in combos.Design)
                    {
                        // Rows with corners: several force combinations per result, each a
                        // six-component end-force array.
                        var rws = combos.Rows(cb, endOf(f, q), 6, null, true);
                        if (rws.Count == 0) continue;
                        double dnsMajor = 1, dnsMinor = 1;
                        // Magnification applies only to gravity combinations, with a nonzero
                        // modulus and DnsOn.
                        bool dns = DnsOn && ec > 0 && gravityCombo(cb, 0);
                        if (dns)
                        {
                            // Factored combination value of one force component at end 0 or 1;
                            // component 5 is the major moment and 4 the minor one.
                            Func<int, int, double> endSum = (end, comp) => comboSum(cb, cs2 =>
                            {
                                CaseResult cr;
                                double[] b;
                                return res.TryGetValue(cs2, out cr) && cr.FrameEnds.TryGetValue(f.Name + "|" + end, out b) ? b[comp] : 0;
                            }, 0);
                            // Cm from the end moments. Equal-sign ends give a negative ratio, so
                            // mi = 100 and mj = 50 give 0.6 + 0.4·0.5 = 0.8; opposite signs give
                            // 0.4. If the larger moment is below the minimum-eccentricity moment,
                            // Cm is 1.
                            Func<double, double, double, double> cmOf = (mi, mj, mmin) =>
                            {
                                double m2 = Math.Max(Math.Abs(mi), Math.Abs(mj));
                                double m1 = Math.Min(Math.Abs(mi), Math.Abs(mj));
                                if (m2 < mmin || m2 < 1e-9) return 1;
                                double ratio = (mi * mj > 0 ? -1 : 1) * m1 / m2;
                                return 0.6 - 0.4 * ratio;
                            };
                            // Dead-load and total axial force of the combination at this station,
                            // used for the sustained-load ratio.
                            double pDead = comboSum(cb, cs2 =>
                            {
                                CaseResult cr;
                                double[] b;
                                return deadCases.Contains(cs2) && res.TryGetValue(cs2, out cr) && cr.FrameEnds.TryGetValue(f.Name + "|" + q, out b) ? b[0] : 0;
                            }, 0);
                            double pAll = comboSum(cb, cs2 =>
                            {
                                CaseResult cr;
                                double[] b;
                                return res.TryGetValue(cs2, out cr) && cr.FrameEnds.TryGetValue(f.Name + "|" + q, out b) ? b[0] : 0;
                            }, 0);
                            // Compression becomes positive; tension or zero axial leaves both
                            // factors at 1.
                            double pDesign = -pAll * 1000;
                            if (pDesign > 0)
                            {
                                // The sustained ratio is clamped to 0–1 and is 0 when the total
                                // axial force is 0.
                                double betaD = Math.Max(0, Math.Min(1, pAll != 0 ? pDead / pAll : 0));
                                // The minimum-eccentricity moment, divided by 1e6 to be in the
                                // same units as the end moments it is compared with in cmOf.
                                double emMajor = pDesign * (eMin + 0.03 * sec.H) / 1e6;
                                double emMinor = pDesign * (eMin + 0.03 * sec.B) / 1e6;
                                double cmMajor = cmOf(endSum(0, 5), endSum(1, 5), emMajor);
                                double cmMinor = cmOf(endSum(0, 4), endSum(1, 4), emMinor);
                                // Critical load from the modulus, the gross inertia reduced by 1 +
                                // βd, and the clear length squared.
                                double pcMajor = 3.947841760435743 * ec * i33 / (1 + betaD) / (lu * lu);
                                double pcMinor = 3.947841760435743 * ec * i22 / (1 + betaD) / (lu * lu);
                                // δ = max(1, Cm / (1 − P/(0.75·Pc))); for example Cm 0.8 and
                                // P/(0.75·Pc) = 0.5 give 1.6. When P reaches 0.75·Pc the factor is
                                // set to 9.99.
                                dnsMajor = pDesign < 0.75 * pcMajor ? Math.Max(1, cmMajor / (1 - pDesign / (0.75 * pcMajor))) : 9.99;
                                dnsMinor = pDesign < 0.75 * pcMinor ? Math.Max(1, cmMinor / (1 - pDesign / (0.75 * pcMinor))) : 9.99;
                            }
                        }
                        foreach (double[] r in rws)
                        {
                            // Axial force with compression positive and moments as absolute
                            // values, scaled by 1000 and 1e6 to the section's units.
                            double pu = -r[0] * 1000;
                            double m3 = Math.Abs(r[5]) * 1e6;
                            double m2 = Math.Abs(r[4]) * 1e6;
                            // With minimum eccentricity, each result gives two rows, one raising
                            // the major moment to P·(eMin + 0.03·H) and the other the minor
                            // moment; for P = 1e6 and H = 500 the floor is 30.24e6.
                            if (spec.MinEccentricity > 0 && pu != 0)
                            {
                                double ap = Math.Abs(pu);
                                rows.Add(new[] { pu, dnsMajor * Math.Max(m3, ap * (eMin + 0.03 * sec.H)), dnsMinor * m2 });
                                // The face list holds the same array instance as the full list,
                                // not a copy.
                                if (q < 2) faceRows[q].Add(rows[rows.Count - 1]);
                                rows.Add(new[] { pu, dnsMajor * m3, dnsMinor * Math.Max(m2, ap * (eMin + 0.03 * sec.B)) });
                                if (q < 2) faceRows[q].Add(rows[rows.Count - 1]);
                            }
                            else
                            {
                                rows.Add(new[] { pu, dnsMajor * m3, dnsMinor * m2 });
                                if (q < 2) faceRows[q].Add(rows[rows.Count - 1]);
                            }
                        }
                        // Records the largest factor above 1.4 as a warning; the lock guards the
                        // shared dictionary.
                        if (dns && (dnsMajor > 1.4 || dnsMinor > 1.4))
                            lock (c.DnsWarn)
                                c.DnsWarn[f] = Math.Max(dnsMajor, dnsMinor);
                    }
                }
                c.PmmRows[f] = rows;
                c.PmmFaceRows[f] = faceRows;
                // Designed sections report the required steel ratio over the maximum ratio; others
                // report the capacity ratio of their existing steel.
                c.Pmm[f] = sec.Designed ? Capacity.RequiredRho(sec, rows, spec.ColRhoMax) / spec.ColRhoMax : Capacity.Ratio(sec, sec.As, rows);
            }

            var seismicCases = new HashSet<string>(an.M.Cases.Values.Where(isSeismic).Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            // Gravity combinations here must list only non-seismic cases directly; any nested
            // combination excludes it.
            var gravity = combos.Design.Where(cb => combos.All[cb].Items.All(it => !seismicCases.Contains(it.Key) && !combos.All.ContainsKey(it.Key))).ToList();
            // Live cases are linear static cases whose every pattern type is in PatternLiveTypes.
            var liveCases = new HashSet<string>(an.M.Cases.Values.Where(x => x.Type == "Linear Static" && x.Loads.Count > 0 && x.Loads.All(l =>
            {
                string t;
                return an.M.PatternType.TryGetValue(l.Key, out t) && PatternLiveTypes.Contains(t);
            })).Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            // Each combination gets its live-case factors for the pattern-live increase, or an
            // empty map when the feature is off, the pattern factor is not positive, or the
            // combination is excluded as non-gravity.
            var liveOf = combos.Design.ToDictionary(cb => cb, cb =>
                !PatternLiveOn || !(combos.PatternLive > 0) || PatternLiveGravityOnly && !gravity.Contains(cb)
                    ? new Dictionary<string, double>()
                    : combos.LiveFactors(cb, liveCases.Contains, 1, null, 0));

            foreach (var kv in dm.Beam)
            {
                Frame f = kv.Key;
                BeamSec s = kv.Value;
                // Station positions of this beam; First throws if the analysis has no stations for
                // the frame.
                double[] stx = an.Stations.First(x => ReferenceEquals(x.Item1, f)).Item2;
                int n = stx.Length;
                // Per combination, the largest end moment seen so far. Stations 0 and 1 are
                // processed first, so every interior station sees the complete face moment.
                var cbFace = new Dictionary<string, double>();
                // Copies the six force components into a seven-slot row and stores the face moment
                // in slot 6 for the k2 floor.
                Func<double[], double, double[]> tag = (x, fm) =>
                {
                    var t = new double[7];
                    Array.Copy(x, t, Math.Min(6, x.Length));
                    t[6] = fm;
                    return t;
                };
                // Builds the tagged rows of every combination at one station, plus copies with
                // raised positive moment for pattern live load.
                Func<int, List<double[]>> stationRows = q =>
                {
                    var list = new List<double[]>();
                    foreach (string cb in combos.Design)
                    {
                        var rws = combos.Rows(cb, endOf(f, q), 6, null, true);
                        if (q < 2)
                        {
                            // The face moment is taken only from the ends (q < 2), as the largest
                            // absolute major moment over the combination's rows.
                            double peak = rws.Count > 0 ? rws.Max(x => Math.Abs(x[5])) : 0;
                            double prev;
                            cbFace[cb] = cbFace.TryGetValue(cb, out prev) ? Math.Max(prev, peak) : peak;
                        }
                        double face;
                        cbFace.TryGetValue(cb, out face);
                        list.AddRange(rws.Select(x => tag(x, face)));
                        double extra = 0;
                        foreach (var lf in liveOf[cb])
                        {
                            CaseResult cr;
                            double[] at, e0, e1;
                            if (res.TryGetValue(lf.Key, out cr) && cr.FrameEnds.TryGetValue(f.Name + "|" + q, out at) &&
                                cr.FrameEnds.TryGetValue(f.Name + "|0", out e0) && cr.FrameEnds.TryGetValue(f.Name + "|1", out e1))
                            {
                                // The station's position as a fraction between the two end
                                // stations; when they coincide, 0.
                                double t = stx[1] > stx[0] ? (stx[q] - stx[0]) / (stx[1] - stx[0]) : 0;
                                // The part of the live-case moment above the straight line between
                                // its end moments.
                                double mid = at[5] - (e0[5] * (1 - t) + e1[5] * t);
                                // Adds the pattern factor times that span part minus the moment
                                // already in the combination. With end moments −40 and 60 at
                                // midspan, the span part is 100; a pattern factor of 1.25 and a
                                // load factor of 1.6 add 1.6·(125 − 60) = 104.
                                extra += lf.Value * (combos.PatternLive * mid - at[5]);
                            }
                        }
                        // Only a positive increase is applied; it duplicates every row of the
                        // combination with the major moment raised by it.
                        if (extra > 1e-9)
                            foreach (double[] w in rws)
                            {
                                double[] tagged = tag(w, face);
                                tagged[5] += extra;
                                list.Add(tagged);
                            }
                    }
                    return list;
                };
                // Effective depths to the top and bottom steel, from the respective covers.
                double dT = s.H - s.CoverTop;
                double dB = s.H - s.CoverBot;
                double[] asTop = new double[n];
                double[] asBot = new double[n];
                // k1 is the end positive-moment fraction of the negative moment and k2 the
                // fraction of the largest end moment applied along the span: 1/2 and 1/4 for
                // special, 1/3 and 1/5 for intermediate, and 0 otherwise.
                double k1 = spec.FrameType == "special" ? 0.5 : spec.FrameType == "intermediate" ? 1.0 / 3 : 0;
                double k2 = spec.FrameType == "special" ? 0.25 : spec.FrameType == "intermediate" ? 0.2 : 0;
                bool k2Axial = K2Axial && k2 > 0;
                double maxNeg = 0, maxPos = 0;
                bool bad = false;
                double[] mNeg = new double[n];
                double[] mPos = new double[n];
                double[] axTop = new double[n];
                double[] axBot = new double[n];
                // Selects whether compressive axial force may reduce the steel (benTop/benBot) or
                // only tension adds steel (axTop/axBot).
                bool benef = AxialHalf && BeamPuBeneficial && BeamAxial > 0;
                double[] benTop = new double[n];
                double[] benBot = new double[n];
                // Stations are processed in order, so by station 2 the end moments in mNeg and
                // mPos are already final and scaled.
                for (int st = 0; st < n; st++)
                {
                    // Read only at stations 2 and above, where entries 0 and 1 already hold scaled
                    // end moments.
                    double globalFloor = k2 * Math.Max(Math.Max(mNeg[0], mNeg[1]), Math.Max(mPos[0], mPos[1]));
                    foreach (double[] r in stationRows(st))
                    {
                        // Moments stay in analysis units until the station finishes; the scaling
                        // by 1e6 follows the row loop.
                        mNeg[st] = Math.Max(mNeg[st], -r[5]);
                        mPos[st] = Math.Max(mPos[st], r[5]);
                        // Tension is positive here, opposite to the column convention, and scaled
                        // by BeamAxial.
                        double N = BeamAxial * r[0] * 1000;
                        // At interior stations with k2 axial floors on, every moment used for
                        // axial steel is raised to k2 times either the global end maximum or the
                        // combination's own face moment.
                        double floor = st >= 2 && k2Axial ? (K2Global ? globalFloor : k2 * r[6] * 1e6) : 0;
                        Func<double, bool, bool, double> axAs = (mu, top, ben) => AxialAs(mu, N, top, ben, s, dT, dB);
                        // With a floor, both faces are designed for the larger of their own moment
                        // and the floor.
                        if (floor > 0)
                        {
                            double mTop = Math.Max(-r[5] * 1e6, floor);
                            double mBot = Math.Max(r[5] * 1e6, floor);
                            if (benef)
                            {
                                // Negative results from the beneficial calculation are clamped to
                                // 0 before taking the station maximum.
                                benTop[st] = Math.Max(benTop[st], Math.Max(0, axAs(mTop, true, true)));
                                benBot[st] = Math.Max(benBot[st], Math.Max(0, axAs(mBot, false, true)));
                            }
                            else if (N > 0)
                            {
                                // Without the beneficial path, only tensile axial force adds
                                // steel; AxialHalf chooses AxialAs over Capacity.BeamAsN.
                                axTop[st] = Math.Max(axTop[st], AxialHalf ? axAs(mTop, true, false) : Capacity.BeamAsN(mTop, N, s.B, dT, s.H, s.Fc, s.Fy));
                                axBot[st] = Math.Max(axBot[st], AxialHalf ? axAs(mBot, false, false) : Capacity.BeamAsN(mBot, N, s.B, dB, s.H, s.Fc, s.Fy));
                            }
                        }
                        else
                        {
                            // Tensile force on both faces puts the axial steel on the face
                            // opposite the moment sign as well.
                            bool both = TensionBothFaces && N > 0;
                            if (benef)
                            {
                                double compFromBot = 0;
                                double compFromTop = 0;
                                // AxialAs also reports compression steel needed on the opposite
                                // face, which the next lines move onto that face.
                                if (r[5] < 0 || both)
                                    benTop[st] = Math.Max(benTop[st], Math.Max(0, AxialAs(-r[5] * 1e6, N, true, true, s, dT, dB, out compFromTop)));
                                if (r[5] > 0 || both)
                                    benBot[st] = Math.Max(benBot[st], Math.Max(0, AxialAs(r[5] * 1e6, N, false, true, s, dT, dB, out compFromBot)));
                                // Compression steel from the top-face moment is bottom steel, and
                                // the reverse.
                                if (compFromTop > 0) benBot[st] = Math.Max(benBot[st], compFromTop);
                                if (compFromBot > 0) benTop[st] = Math.Max(benTop[st], compFromBot);
                                // At the two ends, the bottom face is also designed for the k1
                                // fraction of the negative end moment with the axial force
                                // included.
                                if (st < 2 && r[5] < 0 && FaceK1(spec) > 0)
                                    benBot[st] = Math.Max(benBot[st], Math.Max(0, axAs(-FaceK1(spec) * r[5] * 1e6, false, true)));
                            }
                            if (N > 0)
                            {
                                if (r[5] < 0)
                                    axTop[st] = Math.Max(axTop[st], AxialHalf ? axAs(-r[5] * 1e6, true, false) : Capacity.BeamAsN(-r[5] * 1e6, N, s.B, dT, s.H, s.Fc, s.Fy));
                                if (r[5] > 0)
                                    axBot[st] = Math.Max(axBot[st], AxialHalf ? axAs(r[5] * 1e6, false, false) : Capacity.BeamAsN(r[5] * 1e6, N, s.B, dB, s.H, s.Fc, s.Fy));
                                // When both faces carry tension, the face without moment still
                                // gets its axial share, calculated with the moment reversed.
                                if (both && AxialHalf && r[5] >= 0)
                                    axTop[st] = Math.Max(axTop[st], Math.Max(0, axAs(-r[5] * 1e6, true, false)));
                                if (both && AxialHalf && r[5] <= 0)
                                    axBot[st] = Math.Max(axBot[st], Math.Max(0, axAs(r[5] * 1e6, false, false)));
                                // The end positive-moment rule is applied to the axial bottom
                                // steel too.
                                if (AxialHalf && st < 2 && r[5] < 0 && FaceK1(spec) > 0)
                                    axBot[st] = Math.Max(axBot[st], axAs(-FaceK1(spec) * r[5] * 1e6, false, false));
                            }
                        }
                    }
                    // From here on, mNeg and mPos are in the section's units.
                    mNeg[st] *= 1e6;
                    mPos[st] *= 1e6;
                }
                // The largest end moment of either sign, the basis of the k2 floor.
                double mMax = Math.Max(Math.Max(mNeg[0], mNeg[1]), Math.Max(mPos[0], mPos[1]));
                // Raises the positive end moment to k1 times the negative one; for example a
                // negative end moment of 200 in a special frame gives at least 100.
                for (int e = 0; e < 2; e++)
                    mPos[e] = Math.Max(mPos[e], k1 * mNeg[e]);
                // Every station is floored at k2 times the end maximum, so 200 in a special frame
                // gives at least 50 everywhere.
                for (int st = 0; st < n; st++)
                {
                    mNeg[st] = Math.Max(mNeg[st], k2 * mMax);
                    mPos[st] = Math.Max(mPos[st], k2 * mMax);
                }
                for (int st = 0; st < n; st++)
                {
                    double mu1 = mNeg[st];
                    double mu2 = mPos[st];
                    maxNeg = Math.Max(maxNeg, mu1);
                    maxPos = Math.Max(maxPos, mu2);
                    double compBotReq, compTopReq;
                    // Tension steel for each moment, with the compression steel the section needs
                    // on the opposite face returned through the out value.
                    double top = Capacity.BeamAsD(mu1, s.B, dT, s.CoverBot, s.Fc, s.Fy, out compBotReq);
                    double bot = Capacity.BeamAsD(mu2, s.B, dB, s.CoverTop, s.Fc, s.Fy, out compTopReq);
                    // A NaN from any part marks the beam as failing and leaves this station's
                    // steel at 0.
                    if (double.IsNaN(top) || double.IsNaN(bot) || double.IsNaN(compBotReq) || double.IsNaN(compTopReq))
                    {
                        bad = true;
                        continue;
                    }
                    // On the beneficial path, the axial-inclusive demand replaces the flexural
                    // result, floored by the steel for k2 times the end maximum at the smaller
                    // effective depth.
                    if (benef)
                    {
                        double floorAs = Capacity.BeamAs(k2 * mMax, s.B, Math.Min(dT, dB), s.Fc, s.Fy);
                        top = Math.Max(benTop[st], floorAs);
                        bot = Math.Max(benBot[st], floorAs);
                        if (double.IsNaN(top) || double.IsNaN(bot))
                        {
                            bad = true;
                            continue;
                        }
                    }
                    // Special frames always get minimum steel; other frame types go through
                    // WithMin's reduced minimum.
                    bool always = spec.FrameType == "special";
                    asTop[st] = WithMin(top, s.B, dT, s.Fc, s.Fy, always);
                    asBot[st] = WithMin(bot, s.B, dB, s.Fc, s.Fy, always);
                    if (double.IsNaN(axTop[st]) || double.IsNaN(axBot[st]))
                    {
                        bad = true;
                        continue;
                    }
                    // Without the beneficial path, tension axial steel acts as a floor on the
                    // flexural steel.
                    if (!benef)
                    {
                        asTop[st] = Math.Max(asTop[st], axTop[st]);
                        asBot[st] = Math.Max(asBot[st], axBot[st]);
                    }
                    // The compression steel required on each face is kept as a floor for that
                    // face.
                    asTop[st] = Math.Max(asTop[st], compTopReq);
                    asBot[st] = Math.Max(asBot[st], compBotReq);
                }
                // Largest negative and positive design moments over all stations after the k1 and
                // k2 floors.
                c.BeamMoments[f] = new[] { maxNeg, maxPos };

                // Largest shear and torsion over all stations and combinations, plus the largest
                // gravity-only end shear for the capacity shear.
                double vMax = 0, tMax = 0, vGrav = 0;
                for (int q = 0; q < n; q++)
                {
                    foreach (double[] r in rowsAll(f, q))
                    {
                        vMax = Math.Max(vMax, Math.Abs(r[1]));
                        tMax = Math.Max(tMax, Math.Abs(r[3]));
                    }
                    // Gravity shear is taken only at the two ends.
                    if (q < 2)
                        foreach (string cb in gravity)
                            foreach (double[] r in combos.Rows(cb, endOf(f, q), 6, null, true))
                                vGrav = Math.Max(vGrav, Math.Abs(r[1]));
                }
                // Scaled to the section's force and moment units.
                vMax *= 1000;
                tMax *= 1e6;
                vGrav *= 1000;
                // For non-ordinary frames, shear is at least the probable moments at both ends
                // over the clear span plus the gravity shear; mprA pairs top steel at end 0 with
                // bottom steel at end 1 and mprB the reverse. For example 300e6 over ln = 6000
                // gives 50,000 plus vGrav.
                if (spec.FrameType != "ordinary" && !bad)
                {
                    // The clear span is floored at 500 after scaling.
                    double ln = Math.Max(500, (f.Length - f.OffI - f.OffJ) * 1000);
                    double mprA = 1.25 * Capacity.BeamMn(asTop[0], s.B, dT, s.Fc, s.Fy) + 1.25 * Capacity.BeamMn(asBot[1], s.B, dB, s.Fc, s.Fy);
                    double mprB = 1.25 * Capacity.BeamMn(asTop[1], s.B, dT, s.Fc, s.Fy) + 1.25 * Capacity.BeamMn(asBot[0], s.B, dB, s.Fc, s.Fy);
                    vMax = Math.Max(vMax, Math.Max(mprA, mprB) / ln + vGrav);
                }
                // The smaller effective depth governs shear and torsion.
                double d = Math.Min(dT, dB);
                double vSeis = 0, tSeis = 0, worst = 0;
                // For non-ordinary frames, non-gravity combinations are checked with the seismic
                // limit, and the shear and torsion pair with the worst ratio is kept.
                if (!VtPhi075 && spec.FrameType != "ordinary")
                    foreach (string cb in combos.Design)
                    {
                        if (gravity.Contains(cb)) continue;
                        for (int q = 0; q < n; q++)
                            foreach (double[] r in combos.Rows(cb, endOf(f, q), 6, null, false))
                            {
                                double v = Math.Abs(r[1]) * 1000;
                                double t = Math.Abs(r[3]) * 1e6;
                                // Rows without corners are used here, unlike the other beam loops.
                                double ratio = VtSeismic(s.B, s.H, d, s.Fc, v, t, spec.FrameType);
                                if (ratio > worst)
                                {
                                    worst = ratio;
                                    vSeis = v;
                                    tSeis = t;
                                }
                            }
                    }
                // VtRatio takes the larger of the envelope ratio and the recorded seismic pair; a
                // failed steel calculation gives 9.99.
                c.BeamShear[f] = bad ? 9.99 : VtRatio(s.B, s.H, d, s.Fc, new[] { vMax, tMax, vSeis, tSeis }, spec.FrameType);
                c.BeamShearForces[f] = new[] { vMax, tMax, vSeis, tSeis };

                // Zones 0 and 1 are the end thirds, which contain end stations 0 and 1, and zone 2
                // is the middle third. For length 6, a station at 1.5 falls in zone 0, 3 in the
                // middle and 4.5 in zone 1.
                double[] zone = new double[6];
                double len = f.Length;
                for (int st = 0; st < n; st++)
                {
                    // Station positions are compared with the frame length, so both must be in the
                    // same units; the 1e-6 tolerance places a station lying exactly on a third
                    // point in the end zone.
                    int z = st < 2 ? st : stx[st] <= len / 3 + 1e-6 ? 0 : stx[st] >= 2 * len / 3 - 1e-6 ? 1 : 2;
                    if (z < 2)
                    {
                        zone[z] = Math.Max(zone[z], asTop[st]);
                        zone[2 + z] = Math.Max(zone[2 + z], asBot[st]);
                    }
                    else
                    {
                        zone[4] = Math.Max(zone[4], asTop[st]);
                        zone[5] = Math.Max(zone[5], asBot[st]);
                    }
                }
                // Layout: top end 0, top end 1, bottom end 0, bottom end 1, top max, bottom max,
                // then top zones 0/1, bottom zones 0/1, top middle, bottom middle.
                c.BeamAs[f] = new[] { asTop[0], asTop[1], asBot[0], asBot[1], asTop.Max(), asBot.Max(), zone[0], zone[1], zone[2], zone[3], zone[4], zone[5] };
                // The largest excess of axial-inclusive steel over pure-flexure steel per face,
                // over all stations; NaN stations are skipped.
                double axExTop = 0, axExBot = 0;
                for (int st = 0; st < n; st++)
                {
                    double withAxTop = benef ? benTop[st] : axTop[st];
                    double withAxBot = benef ? benBot[st] : axBot[st];
                    if (double.IsNaN(withAxTop) || double.IsNaN(withAxBot)) continue;
                    double flexTop = Capacity.BeamAs(mNeg[st], s.B, dT, s.Fc, s.Fy);
                    double flexBot = Capacity.BeamAs(mPos[st], s.B, dB, s.Fc, s.Fy);
                    if (!double.IsNaN(flexTop)) axExTop = Math.Max(axExTop, withAxTop - flexTop);
                    if (!double.IsNaN(flexBot)) axExBot = Math.Max(axExBot, withAxBot - flexBot);
                }
                c.BeamAxAs[f] = new[] { axExTop, axExBot };
                c.BeamStationAs[f] = new[] { stx, asTop, asBot };
                // The larger face ratio of peak steel over b·d, divided by the maximum ratio; a
                // failed beam gets 9.99.
                double rho = Math.Max(asTop.Max() / (s.B * dT), asBot.Max() / (s.B * dB));
                c.BeamRho[f] = bad ? 9.99 : rho / spec.BeamRhoMax;
            }

            // When enabled, packing recomputes BeamRho from assigned effective depths before the
            // forced steel is applied.
            if (PackBeamD.On)
                BeamRhoPackD(c, an.M, dm, spec);
            // Forced steel replaces only the four end values, so the peaks, zones and BeamRho stay
            // as computed.
            foreach (var kv in c.BeamAs)
            {
                double[] forced;
                if (ForceBeamAs.TryGetValue(kv.Key.Name, out forced))
                    for (int i = 0; i < 4; i++)
                        kv.Value[i] = forced[i];
            }

            // Direction of a load case: the first response-spectrum load for spectrum cases,
            // otherwise the first auto-seismic pattern it loads, or -1.
            Func<string, int> caseDir = cs =>
            {
                LoadCase lc;
                if (!an.M.Cases.TryGetValue(cs, out lc)) return -1;
                if (lc.Type == "Response Spectrum")
                    return lc.RsLoads.Count > 0 ? lc.RsLoads[0].Dir : -1;
                AutoSeismic sc = lc.Loads.Select(l => an.M.Seismic.FirstOrDefault(s2 => s2.Pattern.Equals(l.Key, StringComparison.OrdinalIgnoreCase)))
                    .FirstOrDefault(s2 => s2 != null);
                return sc == null ? -1 : sc.Dir;
            };
            // Flattens nested combinations breadth-first, multiplying factors, up to 200 items,
            // and returns the direction of the case with the largest absolute factor. For 1.2 D +
            // 1.0 EX + 0.3 EY this is EX's direction.
            Func<string, int> comboDir = cb =>
            {
                int dir = -1;
                double best = 0;
                var items = new List<KeyValuePair<string, double>>(combos.All[cb].Items);
                for (int i = 0; i < items.Count && i < 200; i++)
                {
                    var it = items[i];
                    Combos.Combo sub;
                    // A combination that lists itself is treated as a case, which stops it
                    // expanding forever.
                    if (combos.All.TryGetValue(it.Key, out sub) && !ReferenceEquals(sub, combos.All[cb]))
                    {
                        foreach (var x in sub.Items)
                            items.Add(new KeyValuePair<string, double>(x.Key, x.Value * it.Value));
                    }
                    else
                    {
                        int d = caseDir(it.Key);
                        if (d >= 0 && Math.Abs(it.Value) > best)
                        {
                            best = Math.Abs(it.Value);
                            dir = d;
                        }
                    }
                }
                return dir;
            };
            // Index-aligned with combos.Design, as Joints relies on when it filters rows by
            // combination index.
            c.ComboDir = combos.Design.Select(comboDir).ToList();
            // Non-seismic combinations give empty lists instead of being dropped, so list index i
            // still refers to the i-th design combination.
            if (spec.CheckScwb)
                c.Joints(an, dm, spec, (fr, q) => combos.Design.Select(cb =>
                {
                    if (!BcAllCombos && !combos.All[cb].Items.Any(it => seismicCases.Contains(it.Key)))
                        return new List<double[]>();
                    return combos.Rows(cb, endOf(fr, q), 6, null, true);
                }).ToList());

            // The highest beam yield strength in the model sets the depth factor for every beam.
            double fyMax = dm.Beam.Count > 0 ? dm.Beam.Values.Max(b => b.Fy) : 0;
            foreach (var kv in dm.Beam)
            {
                // A non-positive result means no depth rule applied, and NaN is excluded as well;
                // BeamDefl is the required over the actual depth.
                double minH = BeamMinDepth(an.M, kv.Key, fyMax, dm, spec.FrameType);
                if (!(minH <= 0))
                {
                    c.BeamMinH[kv.Key] = minH;
                    c.BeamDefl[kv.Key] = minH / kv.Value.H;
                }
            }
            foreach (var kv in dm.Beam)
            {
                string aspect = JointAspect(an.M, kv.Key, dm, spec.FrameType);
                if (aspect != null)
                    c.BeamJointAspect[kv.Key] = aspect;
            }
            // Timing accumulates in a static field across runs.
            var sw = Stopwatch.StartNew();
            c.ColumnShear(an, res, combos, dm, seismicCases);
            ColShearSeconds += sw.Elapsed.TotalSeconds;
            // Runs after every check so its overrides replace the values already computed.
            if (WallMembersOn)
                c.MarkWallMembers(an.M, dm);

            foreach (var kv in dm.Col)
            {
                ColSec s = kv.Value;
                double len = kv.Key.Length;
                // Column concrete is area times full length, with the area scaled by 1e-6; steel
                // multiplies that volume by 7.85.
                c.Concrete += s.Ag * 1e-6 * len;
                c.Steel += s.As * 1e-6 * len * 7.85;
                AddDia(c.SteelByDia, s.BarDia, s.As * 1e-6 * len * 7.85);
                // Ties are counted only for rectangular columns with a positive spacing: the L2
                // legs span the depth and the L3 legs the width, each inside the cover.
                if (!s.Round && s.TieSpacing > 0)
                {
                    double tie = (s.L2 * (s.H - 2 * s.Cover) + s.L3 * (s.B - 2 * s.Cover)) * Capacity.BarArea(s.TieDia) / s.TieSpacing * 1e-6 * len * 7.85;
                    c.TieSteel += tie;
                    AddDia(c.TieByDia, s.TieDia, tie);
                }
            }
            foreach (var kv in dm.Beam)
            {
                BeamSec s = kv.Value;
                // Beam quantities use the clear length between offsets.
                double ln = kv.Key.Length - kv.Key.OffI - kv.Key.OffJ;
                c.Concrete += s.Ag * 1e-6 * ln;
                double[] a;
                if (c.BeamAs.TryGetValue(kv.Key, out a))
                {
                    // Steel quantity per face is capped at 4% of the gross area.
                    double cap = 0.04 * s.Ag;
                    double top, bot, topPeak, botPeak;
                    // With zone data, each face is a continuous run equal to the smallest zone
                    // plus 35% of each end's excess and 40% of the middle excess. For end values
                    // 1000 and 800 and middle 600: 600 + 140 + 70 + 0 = 810.
                    if (a.Length >= 12 && (a[6] > 0 || a[7] > 0 || a[10] > 0 || a[8] > 0 || a[9] > 0 || a[11] > 0))
                    {
                        double tI = Math.Min(a[6], cap), tJ = Math.Min(a[7], cap), tM = Math.Min(a[10], cap);
                        double bI = Math.Min(a[8], cap), bJ = Math.Min(a[9], cap), bM = Math.Min(a[11], cap);
                        double tRun = Math.Min(tI, Math.Min(tJ, tM));
                        double bRun = Math.Min(bI, Math.Min(bJ, bM));
                        top = tRun + 0.35 * Math.Max(0, tI - tRun) + 0.35 * Math.Max(0, tJ - tRun) + 0.4 * Math.Max(0, tM - tRun);
                        bot = bRun + 0.35 * Math.Max(0, bI - bRun) + 0.35 * Math.Max(0, bJ - bRun) + 0.4 * Math.Max(0, bM - bRun);
                        topPeak = Math.Max(tI, Math.Max(tJ, tM));
                        botPeak = Math.Max(bI, Math.Max(bJ, bM));
                    }
                    else
                    {
                        // Without zone data, the peak steel of each face is used.
                        top = topPeak = Math.Min(a[4], cap);
                        bot = botPeak = Math.Min(a[5], cap);
                    }
                    c.Steel += (top + bot) * 1e-6 * ln * 7.85;
                    // The bar size for each face is chosen from the peak steel, but the mass
                    // booked to it is the averaged run.
                    AddDia(c.SteelByDia, BeamBarDia(spec, s, topPeak), top * 1e-6 * ln * 7.85);
                    AddDia(c.SteelByDia, BeamBarDia(spec, s, botPeak), bot * 1e-6 * ln * 7.85);
                }
                double[] forces;
                if (ln > 0 && c.BeamShearForces.TryGetValue(kv.Key, out forces))
                {
                    // Divided by 1000 to bring BeamTieKg's result to the units of the other steel
                    // totals.
                    double tie = BeamTieKg(spec, s, ln, forces, s.Fy) / 1000;
                    c.BeamTieSteel += tie;
                    // Ties are booked under the pack tie diameter, or 10 when none is set.
                    AddDia(c.TieByDia, spec != null && spec.BeamPackTie > 0 ? spec.BeamPackTie : 10, tie);
                }
            }
            return c;
        }

        static void AddDia(Dictionary<double, double> d, double dia, double tonnes)
        {
            // Non-positive diameters or masses are not recorded.
            if (d == null || dia <= 0 || tonnes <= 0) return;
            double prev;
            d[dia] = d.TryGetValue(dia, out prev) ? prev + tonnes : tonnes;
        }

        /// <summary>
        /// Picks the smallest bar from the list whose count fits the beam's clear width, or 32 when
        /// none fits; a spec bar diameter overrides the search.
        /// </summary>
        public static double BeamBarDia(Spec spec, BeamSec s, double a)
        {
            if (a <= 0 || s == null) return 0;
            if (spec != null && spec.BeamPackBarDia > 0) return spec.BeamPackBarDia;
            double cover = spec != null && spec.BeamPackCover > 0 ? spec.BeamPackCover : 40;
            double tie = spec != null && spec.BeamPackTie > 0 ? spec.BeamPackTie : 10;
            // Clear width inside cover and tie on both sides, defaulting to 40 and 10.
            double clear = s.B - 2 * (cover + tie);
            foreach (double dia in new double[] { 16, 18, 20, 22, 25, 28, 32 })
            {
                double area = Capacity.BarArea(dia);
                // At least two bars are always used.
                int bars = (int)Math.Ceiling(a / area);
                if (bars < 2) bars = 2;
                // One layer fits when n·(db + 25) ≤ clear + db. With clear 200 and six 16 bars,
                // 6·41 = 246 > 216 fails.
                if (bars * (dia + 25) <= clear + dia) return dia;
                // Up to six bars may go in two layers: three 16 bars need 123 ≤ 216, so 16 is
                // chosen.
                if (bars <= 6 && bars / 2 * (dia + 25) <= clear + dia) return dia;
            }
            return 32;
        }

        /// <summary>
        /// Estimates tie mass from the shear and torsion demand: it sizes a spacing, counts ties in
        /// two end zones and the middle, and multiplies by the tie length.
        /// </summary>
        public static double BeamTieKg(Spec spec, BeamSec s, double L, double[] vt, double fyt)
        {
            // Missing data or a non-positive tie strength gives 0.
            if (s == null || vt == null || fyt <= 0) return 0;
            double b = s.B;
            double h = s.H;
            double tieDia = spec != null && spec.BeamPackTie > 0 ? spec.BeamPackTie : 10;
            double barDia = spec != null && spec.BeamPackBarDia > 0 ? spec.BeamPackBarDia : 16;
            double cover = spec != null && spec.BeamPackCover > 0 ? spec.BeamPackCover : 40;
            // Effective depth to the bar centre, from cover, tie and half the bar, using pack
            // defaults.
            double d = h - cover - tieDia - barDia / 2;
            // Sections too small for the cover give 0.
            if (d <= 0 || b <= 2 * cover || h <= 2 * cover) return 0;
            double legArea = Capacity.BarArea(tieDia);
            double phi = 0.75;
            double c = 45;
            // Area enclosed by the tie centreline, 45 in from each face.
            double aoh = Math.Max(0, b - 2 * c) * Math.Max(0, h - 2 * c);
            // Special frames take no concrete shear.
            double vc = spec != null && spec.FrameType == "special" ? 0 : 0.17 * Math.Sqrt(Math.Max(s.Fc, 1)) * b * d;
            Func<double, double, double> need = (v, t) =>
            {
                // Required Av/s for shear plus twice the one-leg torsion demand, with torsion
                // limited to a positive value and a nonzero core.
                double shear = Math.Max(0, Math.Abs(v) / phi - vc) / (fyt * d);
                double torsion = t > 0 && aoh > 0 ? Math.Abs(t) / (2 * aoh * phi * fyt) : 0;
                return shear + 2 * torsion;
            };
            double avs = need(vt[0], vt[1]);
            // When seismic values are present, the larger demand of the two pairs governs.
            if (vt.Length > 3) avs = Math.Max(avs, need(vt[2], vt[3]));
            // Two legs per tie; with no demand the spacing starts unbounded and the clamp sets it.
            double spacing = avs > 1e-9 ? 2 * legArea / avs : double.MaxValue;
            // Spacing is kept between 75 and the smaller of d/2 and 300.
            spacing = Math.Min(Math.Max(spacing, 75), Math.Min(d / 2, 300));
            double midSpacing = Math.Min(Math.Max(spacing, 75), Math.Min(d / 2, 600));
            double span = L * 1000;
            // End zones are twice the depth, at most half the span each.
            double endZone = Math.Min(2 * h, span / 2);
            // For h = 600, a 6000 span and spacing 150: end zone 1200 with 9 ties each, middle
            // ⌈3600/150⌉ − 1 = 23, 41 ties in all.
            double endTies = Math.Ceiling(endZone / spacing) + 1;
            double midTies = Math.Max(0, Math.Ceiling(Math.Max(0, span - 2 * endZone) / midSpacing) - 1);
            double count = 2 * endTies + midTies;
            // Tie length is the core perimeter plus two hooks of at least 75 or six diameters,
            // times leg area, count and 7.85e-6.
            return (2 * (b - 2 * cover + (h - 2 * cover)) + 2 * Math.Max(75, 6 * tieDia)) * legArea * count * 7.85e-6;
        }

        /// <summary>
        /// Overload that discards the compression steel result.
        /// </summary>
        static double AxialAs(double mu, double n, bool top, bool benef, BeamSec s, double dT, double dB)
        {
            double comp;
            return AxialAs(mu, n, top, benef, s, dT, dB, out comp);
        }

        /// <summary>
        /// Tension steel for moment mu on the chosen face with axial force n (tension positive),
        /// and through comp the compression steel needed on the opposite face, NaN when it cannot
        /// be sized.
        /// </summary>
        static double AxialAs(double mu, double n, bool top, bool benef, BeamSec s, double dT, double dB, out double comp)
        {
            comp = 0;
            // The old rule adds n/(2·φt·fy) or n/(2·fy) on the beneficial path, and otherwise
            // max(0, n)/(1.8·fy); for n = 100,000 and fy = 420 that is 132 mm².
            if (AxialOld)
            {
                if (benef)
                    return Capacity.BeamAs(mu, s.B, top ? dT : dB, s.Fc, s.Fy) + (n > 0 ? n / (2 * BeamAxialPhiT * s.Fy) : n / (2 * s.Fy));
                return Capacity.BeamAs(mu, s.B, top ? dT : dB, s.Fc, s.Fy) + Math.Max(0, n) / (1.8 * s.Fy);
            }
            // Off the beneficial path, compression is ignored.
            if (!benef) n = Math.Max(0, n);
            double d = top ? dT : dB;
            double dc = top ? s.CoverBot : s.CoverTop;
            // Moment transferred to the tension steel: the axial force acts at mid-depth, d − h/2
            // from it.
            double ms = mu - n * (d - s.H / 2);
            bool carried = false;
            // For compression under the "etabs" rule, it checks whether the concrete block alone
            // carries the force and moment.
            if (n < 0 && AxialCompRule == "etabs")
            {
                // Nominal moment about the compression steel, divided by 0.9.
                double mn = (ms + n * (d - dc)) / 0.9;
                // β1 is 0.85 up to f'c 28 and drops 0.05 per 7 above, not below 0.65; f'c 35 gives
                // 0.80.
                double beta1 = s.Fc <= 28 ? 0.85 : Math.Max(0.65, 0.85 - 0.05 * (s.Fc - 28) / 7);
                double k = 0.85 * s.Fc * s.B * beta1;
                // The discriminant of the quadratic in neutral-axis depth; a negative value skips
                // this branch.
                double disc = k * dc * k * dc - 2 * k * beta1 * mn;
                if (disc >= 0)
                {
                    // Neutral-axis depth from the larger root, and rest as the axial force the
                    // concrete cannot take, with the block limited to the full section depth.
                    double cDepth = (k * dc + Math.Sqrt(disc)) / (k * beta1);
                    double rest = -n / 0.9 - k * Math.Min(cDepth, s.H / beta1);
                    // If nothing remains, the compression is carried and the later
                    // compression-steel report is suppressed.
                    if (rest <= 0)
                        carried = true;
                    else if (mn < 0)
                    {
                        // Remaining compression goes to compression steel at a stress capped at fy
                        // and set from the strain at that depth; a net stress not above 1 gives
                        // NaN.
                        double fs = Math.Min(s.Fy, 600 * (cDepth - dc) / cDepth);
                        comp = fs - 0.85 * s.Fc > 1 ? rest / (fs - 0.85 * s.Fc) : double.NaN;
                        return 0;
                    }
                }
            }
            // Positive transferred moment: flexural steel plus the axial term, n/(0.9·fy), which
            // compression lowers.
            if (ms > 0)
            {
                double compReq;
                double req = Capacity.BeamAsD(ms, s.B, d, dc, s.Fc, s.Fy, out compReq);
                // Compression steel is reported when AxialComp is on, or for uncarried compression
                // under the "etabs" rule.
                if (AxialComp || n < 0 && AxialCompRule == "etabs" && !carried)
                    comp = compReq;
                if (!double.IsNaN(req))
                    return req + n / (0.9 * s.Fy);
                return req;
            }
            // A non-positive transferred moment takes the moment about the compression steel over
            // the lever arm d − dc, clamped at 0, divided by 0.9·fy.
            return Math.Max(0, (mu + n * (s.H / 2 - dc)) / (d - dc)) / (0.9 * s.Fy);
        }

        /// <summary>
        /// Same end positive-moment fraction as k1 in Run.
        /// </summary>
        static double FaceK1(Spec spec)
        {
            if (spec.FrameType == "special") return 0.5;
            if (spec.FrameType == "intermediate") return 1.0 / 3;
            return 0;
        }

        /// <summary>
        /// Minimum steel is max(0.25·√f'c/fy, 1.4/fy)·b·d; with f'c 28, fy 420, b 300 and d 540
        /// that is 540.
        /// </summary>
        static double WithMin(double asReq, double b, double d, double fc, double fy, bool always = false)
        {
            double asMin = Math.Max(0.25 * Math.Sqrt(fc) / fy, 1.4 / fy) * b * d;
            // Unless forced, zero demand stays zero and positive demand needs only the lesser of
            // the minimum and 4/3 of itself, so 300 becomes 400.
            if (always) return Math.Max(asReq, asMin);
            if (asReq <= 0) return 0;
            return Math.Max(asReq, Math.Min(asMin, 4.0 / 3 * asReq));
        }

        /// <summary>
        /// Ratio of combined shear and torsion stress to the limit; when seismic values are
        /// supplied for non-ordinary frames, the seismic ratio may govern.
        /// </summary>
        public static double VtRatio(double b, double h, double d, double fc, double[] vt, string frameType)
        {
            double c = 45;
            double sqrtFc = Math.Sqrt(fc);
            double aoh = (b - 2 * c) * (h - 2 * c);
            double ph = 2 * (b - 2 * c + (h - 2 * c));
            // Threshold torsion from the gross section; torsion under 75% of it is ignored.
            double tth = 0.083 * sqrtFc * b * b * h * h / (2 * (b + h));
            double tors = vt[1] > 0.75 * tth ? vt[1] * ph / (1.7 * aoh * aoh) : 0;
            // Shear stress on b·d and torsion stress through the core perimeter and area are
            // combined by square root of the sum of squares.
            double stress = Math.Sqrt(Math.Pow(vt[0] / (b * d), 2) + tors * tors);
            // The limit is a multiple of √f'c that depends on frame type.
            double limit = frameType == "special" ? ShearLimitSpecial * sqrtFc : 0.6225 * sqrtFc;
            double ratio = stress / limit;
            if (vt.Length > 3 && frameType != "ordinary" && !VtPhi075)
                ratio = Math.Max(ratio, VtSeismic(b, h, d, fc, vt[2], vt[3], frameType));
            return ratio;
        }

        /// <summary>
        /// Seismic variant using ColShearPhiSeismic for both the torsion threshold and the limit.
        /// </summary>
        public static double VtSeismic(double b, double h, double d, double fc, double v, double t, string frameType)
        {
            double c = 45;
            double sqrtFc = Math.Sqrt(fc);
            double phi = ColShearPhiSeismic;
            double aoh = (b - 2 * c) * (h - 2 * c);
            double ph = 2 * (b - 2 * c + (h - 2 * c));
            double tth = 0.083 * sqrtFc * b * b * h * h / (2 * (b + h));
            double tors = t > phi * tth ? t * ph / (1.7 * aoh * aoh) : 0;
            double limit = phi * (frameType == "special" ? ShearLimitSpecial / 0.75 : 0.8300000000000001) * sqrtFc;
            return Math.Sqrt(Math.Pow(v / (b * d), 2) + tors * tors) / limit;
        }

        /// <summary>
        /// Reads calibration.csv from the directory and multiplies a factor for each listed column
        /// into the static maps; it returns a summary line.
        /// </summary>
        public static string LoadCalibration(string verifyDir)
        {
            string path = Path.Combine(verifyDir, "calibration.csv");
            if (!File.Exists(path))
                return "calibration: no calibration.csv in " + verifyDir + " (run etabssolver verify there first)";
            int bcCount = 0;
            int shearCount = 0;
            // The header is skipped; columns are frame name, kind ("bc" or "colshear"), the value
            // here and the reference value; an unparsable number throws.
            foreach (string line in File.ReadAllLines(path).Skip(1))
            {
                string[] parts = line.Split(',');
                if (parts.Length < 4) continue;
                double ours = double.Parse(parts[2], CultureInfo.InvariantCulture);
                double theirs = double.Parse(parts[3], CultureInfo.InvariantCulture);
                // Only rows where the value here is at least 0.85 and exceeds a reference between
                // 0.05 and 9 are used, so every factor is above 1 and scales ratios down.
                if (ours < 0.85 || theirs <= 0.05 || ours <= theirs || theirs >= 9) continue;
                double factor = ours / theirs;
                double prev;
                // Repeated rows for a frame multiply their factors together.
                if (parts[1] == "bc")
                {
                    CalibBc[parts[0]] = CalibBc.TryGetValue(parts[0], out prev) ? prev * factor : factor;
                    bcCount++;
                }
                else if (parts[1] == "colshear")
                {
                    CalibColShear[parts[0]] = CalibColShear.TryGetValue(parts[0], out prev) ? prev * factor : factor;
                    shearCount++;
                }
            }
            return "calibration from " + Path.GetFileName(verifyDir) + ": B/C × " + bcCount + " columns" +
                (bcCount > 0 ? " (" + string.Join(", ", CalibBc.Select(k => k.Key + " " + k.Value.ToString("0.00", CultureInfo.InvariantCulture))) + ")" : "") +
                ", column shear × " + shearCount + " columns" +
                (shearCount > 0 ? " (" + string.Join(", ", CalibColShear.Select(k => k.Key + " " + k.Value.ToString("0.00", CultureInfo.InvariantCulture))) + ")" : "");
        }

        /// <summary>
        /// Computes the B/C ratio and joint shear at the top joint of each column, with optional
        /// strong-column raising of the face steel, then applies the exemptions.
        /// </summary>
        void Joints(Analysis an, DesignModel dm, Spec spec, Func<Frame, int, List<List<double[]>>> comboRows = null)
        {
            // Index of beams by end joint, shared by every column below.
            var beamsAt = new Dictionary<Joint, List<Frame>>();
            foreach (Frame g in dm.Beam.Keys)
                foreach (Joint j in new[] { g.I, g.J })
                {
                    List<Frame> list;
                    if (!beamsAt.TryGetValue(j, out list)) beamsAt[j] = list = new List<Frame>();
                    list.Add(g);
                }

            foreach (var kv in dm.Col)
            {
                Frame f = kv.Key;
                Frame up;
                dm.Upper.TryGetValue(f, out up);
                List<Frame> beams;
                // Columns with no beams at their top joint get no ratio.
                if (!beamsAt.TryGetValue(f.J, out beams)) continue;
                double[] e1 = new double[3];
                double[] e2 = new double[3];
                double[] e3 = new double[3];
                // The column's local axes; e2 and e3 give the plan directions of the two bending
                // axes.
                FrameElement.LocalAxes(f, e1, e2, e3);
                ColSec cs = dm.Col[f];
                double[] bc = new double[2];
                double[] js = new double[2];
                // Faces confining the joint are horizontal beams at least 75% as wide as the
                // column side they frame into.
                var faces = beams.Where(b =>
                {
                    if (Math.Abs(b.I.Z - b.J.Z) >= 0.01) return false;
                    double dx = b.J.X - b.I.X, dy = b.J.Y - b.I.Y, len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-6) return false;
                    double c2 = Math.Abs(dx * e2[0] + dy * e2[1]) / len;
                    double c3 = Math.Abs(dx * e3[0] + dy * e3[1]) / len;
                    return dm.Beam[b].B >= 0.75 * (c2 >= c3 ? cs.B : cs.H) - 1e-6;
                }).ToList();
                int nFaces = faces.Count;
                // γ is 1.7 with four faces, 1.25 with three or two opposite faces, and 1
                // otherwise.
                double gamma = nFaces >= 4 ? 1.7 : nFaces >= 3 ? 1.25 : nFaces == 2 && Opposite(faces, f.J) ? 1.25 : 1;
                // Average height of this storey and the one above when there is a column above.
                double storyH = up != null ? (f.Length + up.Length) / 2 : f.Length;
                double[] sumBs = new double[2];
                double[] sumT = new double[2];
                double[] bwMax = new double[2];
                double[][] tSides = new double[2][];
                double[][] mprSides = new double[2][];
                double[][] sides = new double[2][];
                bool[] overAx = new bool[2];
                // Sums beam capacities projected on each axis for the two sway directions, A and
                // B.
                for (int ax = 0; ax < 2; ax++)
                {
                    double[] dir = ax == 0 ? e2 : e3;
                    double sumMnA = 0, sumMnB = 0, sumTA = 0, sumTB = 0, sumMprA = 0, sumMprB = 0, bw = 0;
                    foreach (Frame b in beams)
                    {
                        double[] v = { b.J.X - b.I.X, b.J.Y - b.I.Y, 0 };
                        double len = Math.Sqrt(v[0] * v[0] + v[1] * v[1]);
                        if (len < 1e-6) continue;
                        // A signed cosine, so the side a beam lies on sets which face steel is in
                        // tension for each sway.
                        double cosS = (v[0] * dir[0] + v[1] * dir[1]) / len;
                        double cos = Math.Abs(cosS);
                        // Aligned-only mode keeps beams within cos 0.9 and counts them fully;
                        // otherwise any beam above BcMinCos counts by its cosine.
                        if (AlignedOnly ? cos < 0.9 : cos < BcMinCos) continue;
                        if (AlignedOnly) cos = 1;
                        bool atI = ReferenceEquals(b.I, f.J);
                        // A beam leaving the joint along +axis gives top steel in tension for sway
                        // A and bottom steel for B.
                        double sign = (atI ? 1 : -1) * Math.Sign(cosS);
                        double[] bAs;
                        if (!BeamAs.TryGetValue(b, out bAs)) continue;
                        double rho;
                        // Marks an axis whose beams exceed their steel limit, which can stop
                        // raising.
                        if (BeamRho.TryGetValue(b, out rho) && rho > 1) overAx[ax] = true;
                        BeamSec bs = dm.Beam[b];
                        // Only nearly aligned beams set the web width for joint area.
                        if (Math.Abs(cosS) >= 0.9) bw = Math.Max(bw, bs.B);
                        // End steel is taken from the beam end at this joint.
                        double asT = atI ? bAs[0] : bAs[1];
                        double asB = atI ? bAs[2] : bAs[3];
                        double mnT = cos * Capacity.BeamMn(asT, bs.B, bs.H - bs.CoverTop, bs.Fc, bs.Fy);
                        double mnBot = cos * Capacity.BeamMn(asB, bs.B, bs.H - bs.CoverBot, bs.Fc, bs.Fy);
                        // Bar tension at 1.25·fy, used for joint shear.
                        double tT = cos * 1.25 * bs.Fy * asT;
                        double tBot = cos * 1.25 * bs.Fy * asB;
                        // Probable moments at 1.25·fy, used to subtract column shear.
                        double mprT = cos * Capacity.BeamMn(asT, bs.B, bs.H - bs.CoverTop, bs.Fc, 1.25 * bs.Fy);
                        double mprBot = cos * Capacity.BeamMn(asB, bs.B, bs.H - bs.CoverBot, bs.Fc, 1.25 * bs.Fy);
                        if (sign > 0)
                        {
                            sumMnA += mnT; sumMnB += mnBot;
                            sumTA += tT; sumTB += tBot;
                            sumMprA += mprT; sumMprB += mprBot;
                        }
                        else
                        {
                            sumMnA += mnBot; sumMnB += mnT;
                            sumTA += tBot; sumTB += tT;
                            sumMprA += mprBot; sumMprB += mprT;
                        }
                    }
                    // The larger sway sum governs; both sides are kept for the row-based and
                    // joint-shear steps.
                    sumBs[ax] = Math.Max(sumMnA, sumMnB);
                    sumT[ax] = Math.Max(sumTA, sumTB);
                    bwMax[ax] = bw;
                    sides[ax] = new[] { sumMnA, sumMnB };
                    tSides[ax] = new[] { sumTA, sumTB };
                    mprSides[ax] = new[] { sumMprA, sumMprB };
                }
                // Per-combination rows at this column's top end and at the upper column's bottom
                // end; none in MnMin mode.
                var rfRows = !BcMnMinAll && comboRows != null ? comboRows(f, 1) : null;
                var ruRows = rfRows != null && up != null ? comboRows(up, 0) : null;
                // Ratio 1.2·ΣMnb/ΣMnc, with column Mn at the least favourable axial force. A
                // column above released about this axis contributes nothing; zero column capacity
                // gives 9.99.
                Func<ColSec, ColSec, int, double> bcRatio = (cJ, cU, ax) =>
                {
                    double sumB = sumBs[ax];
                    // Without beam moment on this axis the ratio is 0.
                    if (sumB <= 0) return 0;
                    double mnUp = up == null || up.RelI[ax == 0 ? 5 : 4] ? 0 :
                        MnMin(cU, PmmRows.ContainsKey(up) ? PmmRows[up] : PmmRows[f], ax == 0);
                    double mnSum = MnMin(cJ, PmmRows[f], ax == 0) + mnUp;
                    // For example ΣMnb 500e6 and ΣMnc 400e6 give 1.5.
                    double ratio = mnSum > 0 ? 1.2 * sumB / mnSum : 9.99;
                    // With rows, each row's axial force sets the column Mn, paired with the upper
                    // column's row of the same combination index (clamped), and the worst ratio or
                    // the weakest Mn governs.
                    if (rfRows != null)
                    {
                        bool withUp = up != null && !up.RelI[ax == 0 ? 5 : 4];
                        double best = 0, bestMn = 0;
                        for (int i = 0; i < rfRows.Count; i++)
                            for (int j = 0; j < rfRows[i].Count; j++)
                            {
                                double[] r = rfRows[i][j];
                                double mn = Capacity.MnAxis(cJ, -r[0] * 1000, ax == 0);
                                if (withUp && ruRows != null && i < ruRows.Count && ruRows[i].Count > 0)
                                    mn += Capacity.MnAxis(cU, -ruRows[i][Math.Min(j, ruRows[i].Count - 1)][0] * 1000, ax == 0);
                                // BcMaxRatio picks the row with the largest ratio; otherwise the
                                // row with the largest column Mn.
                                if (mn > 0 && (BcMaxRatio ? 1.2 * sumB / mn > best : mn > bestMn))
                                {
                                    best = 1.2 * sumB / mn;
                                    bestMn = mn;
                                }
                            }
                        // The row result replaces the minimum-capacity ratio when any row gives
                        // positive capacity.
                        if (best > 0) ratio = best;
                    }
                    if (DbgColV == f.Name)
                        Console.WriteLine("DBGBC " + f.Name + " ax " + ax + " sumB " + (sumB / 1e6).ToString("0.0") + " ratio " + ratio.ToString("0.000") +
                            " As below " + cJ.As.ToString("0") + (cU != null ? " above " + cU.As.ToString("0") : ""));
                    return ratio;
                };
                // Unraised face sections, designed only from the face rows, used to decide whether
                // raising is triggered.
                ColSec upSec = null;
                if (up != null) dm.Col.TryGetValue(up, out upSec);
                ColSec faceJ = AtFace(f, cs, 1, spec, null, 1);
                ColSec faceU = upSec != null ? AtFace(up, upSec, 0, spec, null, 1) : null;
                // Preferred raising applies to special frames, unless BccrAll is set.
                bool pref = Bccr && BccrPref && spec.FrameType == "special" && !BccrAll;
                // True when any beam at the joint exceeds its steel limit.
                bool anyOver = beams.Any(b =>
                {
                    double br;
                    return BeamRho.TryGetValue(b, out br) && br > 1;
                });
                double[] bccrSum = new double[2];
                // Per axis, the beam moment sum that the column faces must resist, or 0 when no
                // raising applies.
                for (int ax = 0; ax < 2; ax++)
                {
                    bool over = BccrPerAxis ? overAx[ax] : anyOver;
                    double v = 0;
                    // In preferred mode, an axis whose beams are over their limit is not raised
                    // unless BccrBeamOver allows it.
                    if (Bccr && (!(pref && over) || BccrBeamOver))
                    {
                        // Raising is triggered when the unraised ratio exceeds BccrTrigger.
                        if (pref)
                            v = bcRatio(faceJ, faceU, ax) > BccrTrigger ? sumBs[ax] : 0;
                        else
                            v = spec.FrameType == "special" || BccrNonSpecial ? sumBs[ax] : 0;
                    }
                    bccrSum[ax] = v;
                }
                bool raised = bccrSum[0] > 0 || bccrSum[1] > 0;
                // Raised faces take the full beam sum when there is no column above, otherwise
                // half each.
                ColSec secJ = raised ? AtFace(f, cs, 1, spec, bccrSum, upSec == null ? 1 : 0.5) : faceJ;
                ColSec secU = upSec != null ? (raised ? AtFace(up, upSec, 0, spec, bccrSum, 0.5) : faceU) : null;
                // Row mode replaces the section raise with extra rows carrying each combination's
                // own axial force.
                if (pref && BccrRows && (!anyOver || BccrBeamOver || BccrPerAxis) && rfRows != null)
                {
                    // Whether combination cbIdx raises an axis, filtered by over-limit beams and,
                    // with a direction rule, by the combination's direction against the axis.
                    Func<int, int, bool> raises = (cbIdx, ax) =>
                    {
                        if (BccrPerAxis && overAx[ax] && !BccrBeamOver) return false;
                        // Without a direction rule or known direction, every combination raises.
                        if (BccrDirRule == "" || ComboDir == null || cbIdx >= ComboDir.Count) return true;
                        int dir = ComboDir[cbIdx];
                        if (dir < 0) return false;
                        double[] axis = ax == 0 ? e2 : e3;
                        // The axis's component along the combination direction; "par" keeps
                        // components of 0.5 or more, any other rule the smaller ones.
                        double comp = Math.Abs(dir == 0 ? axis[0] : axis[1]);
                        return BccrDirRule == "par" ? comp >= 0.5 : comp < 0.5;
                    };
                    // For each row, adds a row with that axis moment raised to share·1.2·BccrPhi
                    // times the beam sum of the sway side chosen by the sign of k times the row
                    // moment.
                    Func<List<List<double[]>>, double, double, List<double[]>> extraRows = (rows, share, k) =>
                    {
                        var list = new List<double[]>();
                        for (int i = 0; i < rows.Count; i++)
                            foreach (double[] r in rows[i])
                            {
                                double p = -r[0] * 1000;
                                double m3 = Math.Abs(r[5]) * 1e6;
                                double m2 = Math.Abs(r[4]) * 1e6;
                                for (int ax = 0; ax < 2; ax++)
                                {
                                    if (sumBs[ax] <= 0 || !raises(i, ax)) continue;
                                    double m = ax == 0 ? r[5] : r[4];
                                    // BccrSideMax always uses the larger sway side.
                                    double side = BccrSideMax ? sumBs[ax] : k * m >= 0 ? sides[ax][0] : sides[ax][1];
                                    // BccrOnlyMax drops rows whose side is not the governing one.
                                    if (BccrOnlyMax && side < sumBs[ax] - 1e-6) continue;
                                    double need = share * 1.2 * BccrPhi * side;
                                    list.Add(ax == 0 ? new[] { p, Math.Max(m3, need), m2 } : new[] { p, m3, Math.Max(m2, need) });
                                }
                            }
                        return list;
                    };
                    // The extra rows are added to the face rows and the steel is redesigned from
                    // them.
                    secJ = AtFaceWith(f, cs, 1, spec, extraRows(rfRows, upSec == null ? 1 : 0.5, BccrSgn[0]));
                    if (upSec != null && ruRows != null)
                        secU = AtFaceWith(up, upSec, 0, spec, extraRows(ruRows, 0.5, BccrSgn[1]));
                    raised = true;
                }
                // The stored column ratio is raised to the raised face's steel, so the Pmm check
                // reflects the strong-column demand.
                if (pref && BccrReq && raised)
                {
                    double p;
                    // Only designed sections with a stored ratio are raised.
                    if (cs.Designed && Pmm.TryGetValue(f, out p))
                        Pmm[f] = Math.Max(p, secJ.As / cs.Ag / spec.ColRhoMax);
                    if (upSec != null && secU != null && upSec.Designed && Pmm.TryGetValue(up, out p))
                        Pmm[up] = Math.Max(p, secU.As / upSec.Ag / spec.ColRhoMax);
                }
                // Each axis gets its B/C ratio from the final face sections and its joint shear
                // ratio.
                for (int ax = 0; ax < 2; ax++)
                {
                    double sumB = sumBs[ax];
                    double bw = bwMax[ax];
                    if (sumB <= 0) continue;
                    bc[ax] = bcRatio(secJ, secU, ax);
                    double depth = ax == 0 ? cs.H : cs.B;
                    double width = ax == 0 ? cs.B : cs.H;
                    // Effective joint area is the column depth times the lesser of the column
                    // width and the web width plus the depth.
                    double aj = depth * Math.Min(width, bw + depth);
                    double g2 = gamma;
                    // With two faces, γ drops to 1 when a confining beam lies on the other axis.
                    if (nFaces == 2 && gamma > 1 && faces.Any(b =>
                    {
                        double dx = b.J.X - b.I.X, dy = b.J.Y - b.I.Y;
                        bool major = Math.Abs(dx * e2[0] + dy * e2[1]) >= Math.Abs(dx * e3[0] + dy * e3[1]);
                        return major != (ax == 0);
                    }))
                        g2 = 1;
                    // Capacity 0.85·γ·√f'c·Aj.
                    double cap = 0.85 * g2 * Math.Sqrt(cs.Fc) * aj;
                    double shear = 0;
                    // Joint shear is the bar tension of each side minus the column shear from
                    // probable moments over the storey height; with no column above nothing is
                    // subtracted.
                    for (int side = 0; side < 2; side++)
                        shear = Math.Max(shear, tSides[ax][side] - (up != null ? mprSides[ax][side] / (storyH * 1000) : 0));
                    // For example tension 1.2e6 against capacity 1.5e6 gives 0.8.
                    js[ax] = shear / cap;
                    if (DbgColV == f.Name)
                        Console.WriteLine("DBGJS " + f.Name + " ax " + ax + " T " + (tSides[ax][0] / 1000).ToString("0.0") + "/" + (tSides[ax][1] / 1000).ToString("0.0") +
                            " Vu " + (up != null ? (mprSides[ax][0] / storyH / 1e6).ToString("0.0") + "/" + (mprSides[ax][1] / storyH / 1e6).ToString("0.0") : "0 (no column above)") +
                            " depth " + depth + " width " + width + " bw " + bw + " faces " + nFaces + " gamma " + gamma + " cap " + (cap / 1000).ToString("0.0"));
                }
                // A calibration factor scales both B/C ratios.
                double calib;
                if (CalibBc.TryGetValue(f.Name, out calib))
                    for (int ax = 0; ax < 2; ax++)
                        bc[ax] *= calib;
                Bc[f] = bc;
                Js[f] = js;
                // With the switch on, a column released in bending at its top end is exempt.
                if (BcReleasedExempt && (f.RelJ[4] || f.RelJ[5]))
                    BcExempt[f] = "released at the joint";
            }

            // Columns are grouped into plan lines by start point, rounded to a 0.1 grid.
            var lines = dm.Col.Keys.GroupBy(fr => Math.Round(fr.I.X / 0.1).ToString() + "_" + Math.Round(fr.I.Y / 0.1).ToString())
                .ToDictionary(g => g.Key, g => g.ToList());
            foreach (var kv in Bc)
            {
                Frame col = kv.Key;
                // Only failing, non-exempt columns are considered.
                if (BcExempt.ContainsKey(col) || kv.Value.Max() <= spec.BcLimit) continue;
                var line = lines[Math.Round(col.I.X / 0.1).ToString() + "_" + Math.Round(col.I.Y / 0.1).ToString()];
                // On lines with more than two columns, only a column starting within 1 of the top
                // start level qualifies.
                if (line.Count > 2 && col.I.Z < line.Max(x => x.I.Z) - 1) continue;
                // Largest compression in the column's rows; exempt if below 0.1·Ag·f'c.
                double pMax = PmmRows[col].Count > 0 ? PmmRows[col].Max(r => r[0]) : 0;
                if (pMax < 0.1 * dm.Col[col].Ag * dm.Col[col].Fc)
                    BcExempt[col] = "9-20-6-4-5 (P < 0.1·Ag·f'c, top of the column line)";
            }

            // Failing columns that rank among the weakest quarter of lines in both plan directions
            // are exempt.
            var onX = new HashSet<Frame>();
            var onY = new HashSet<Frame>();
            foreach (int axis in new[] { 0, 1 })
            {
                // Lines are grouped by storey and rounded X (axis 0) or Y (axis 1).
                Func<Frame, string> lineKey = fr => fr.Story + "_" + Math.Round((axis == 0 ? fr.I.X : fr.I.Y) / 0.1).ToString();
                var counts = dm.Col.Keys.GroupBy(lineKey).ToDictionary(g => g.Key, g => g.Count());
                foreach (var grp in Bc.Where(k => !BcExempt.ContainsKey(k.Key) && k.Value.Max() > spec.BcLimit).GroupBy(k => lineKey(k.Key)))
                {
                    int count = counts[grp.Key];
                    // Lines of four or fewer columns exempt none.
                    if (count <= 4) continue;
                    // The count/4 least failing columns are chosen, with count taken from all
                    // columns on the line; nine columns give two.
                    foreach (var kv in grp.OrderBy(k => k.Value.Max()).Take(count / 4))
                        (axis == 0 ? onX : onY).Add(kv.Key);
                }
            }
            // Only columns chosen on both their X and Y lines are exempted.
            foreach (Frame fr in onX.Where(onY.Contains))
                BcExempt[fr] = "9-20-6-4-4 (one in four of the frame line)";
        }

        /// <summary>
        /// Rounds up to the next multiple of 5, with a 1e-6 tolerance; 42.3 gives 45, and
        /// 40.0000001 stays 40.
        /// </summary>
        static double Round5(double cm)
        {
            double up = Math.Ceiling(cm - 1e-6);
            if (up % 5 == 0) return up;
            return (Math.Floor(up / 5) + 1) * 5;
        }

        /// <summary>
        /// Which column dimension lies along direction (ux, uy): the rotated along component
        /// against the across component, with H winning ties; round columns always use H.
        /// </summary>
        static double ColumnExtent(Frame c, ColSec s, double ux, double uy)
        {
            if (s.Round) return s.H;
            double ang = c.Angle * Math.PI / 180;
            double along = Math.Abs(ux * Math.Cos(ang) + uy * Math.Sin(ang));
            double across = Math.Abs(-ux * Math.Sin(ang) + uy * Math.Cos(ang));
            return along >= across ? s.H : s.B;
        }

        /// <summary>
        /// Recomputes beam steel ratios from packed effective depths using peak steel and plan
        /// coordinates.
        /// </summary>
        static void BeamRhoPackD(Checks c, StructuralModel m, DesignModel dm, Spec spec)
        {
            var bs = new List<PackBeamD.Beam>();
            foreach (var kv in c.BeamAs)
            {
                BeamSec s; if (!dm.Beam.TryGetValue(kv.Key, out s)) continue;
                // Coordinates are scaled by 1000 and the peak top and bottom steel come from
                // BeamAs slots 4 and 5.
                bs.Add(new PackBeamD.Beam { Key = kv.Key, Story = kv.Key.Story, B = s.B, H = s.H,
                    AsTop = kv.Value[4], AsBot = kv.Value[5],
                    X1 = kv.Key.I.X * 1000, Y1 = kv.Key.I.Y * 1000, X2 = kv.Key.J.X * 1000, Y2 = kv.Key.J.Y * 1000 });
            }
            // Other model frames are added so the packing sees beams not in the design set.
            PackBeamD.AddOthers(bs, m, new HashSet<Frame>(c.BeamAs.Keys), null);
            PackBeamD.Assign(bs, spec.BeamPackCover, spec.BeamPackTie, spec.BeamPackBarDia);
            // Beams already failing at 9.99 keep that value.
            foreach (var b in bs)
                if (b.Key is Frame kf && c.BeamRho.TryGetValue(kf, out double br) && !(br >= 9.99))
                {
                    // The ratio becomes the larger face steel over b times the packed depth, over
                    // the maximum ratio; the depths are stored.
                    c.BeamRho[kf] = Math.Max(b.AsTop / (b.B * b.DTop), b.AsBot / (b.B * b.DBot)) / spec.BeamRhoMax;
                    c.BeamPackD[kf] = new[] { b.DTop, b.DBot, b.Db };
                }
        }

        /// <summary>
        /// Overload that discards the governing rule.
        /// </summary>
        public static double BeamMinDepth(StructuralModel m, Frame f, double fy, DesignModel dm, string frameType)
            => BeamMinDepth(m, f, fy, dm, frameType, out _);

        /// <summary>
        /// Minimum beam depth: table depth from span, support type and yield, floored by the
        /// shallowest beam, and for special frames by column bar anchorage at ends with no column
        /// above.
        /// </summary>
        public static double BeamMinDepth(StructuralModel m, Frame f, double fy, DesignModel dm, string frameType, out string governing)
        {
            governing = "";
            // Beams without support data need no depth (0).
            var res = BeamSupports.Of(m).For(f);
            if (res == null) return 0;
            double ux = f.J.X - f.I.X, uy = f.J.Y - f.I.Y, us = Math.Sqrt(ux * ux + uy * uy);
            if (us <= 1e-9) return 0;
            ux /= us; uy /= us;
            // Yield factor 0.4 + fy/700, so 420 gives 1.0; without fy it is 1.
            double ef = fy > 0 ? 0.4 + fy / 700.0 : 1.0;
            double span = res.Span;
            // For a cantilever, the span is reduced by half the widest support, not below 0.01.
            if (res.Cantilever)
            {
                // a cantilever span is measured from the face of its support
                double reduce = 0;
                foreach (var col in res.Root.ColumnsBelow)
                {
                    ColSec cs; if (dm == null || !dm.Col.TryGetValue(col, out cs)) continue;
                    reduce = Math.Max(reduce, ColumnExtent(col, cs, ux, uy) / 2000.0);
                }
                foreach (var bf in res.Root.SupportBeams)
                {
                    BeamSec sb; double half = dm != null && dm.Beam.TryGetValue(bf, out sb) ? sb.B / 2000.0 : bf.Sec.Width / 2.0;
                    reduce = Math.Max(reduce, half);
                }
                span = Math.Max(span - reduce, 0.01);
            }
            // Depth in cm: span·100/(divisor/ef), rounded up to 5; span 6, divisor 21 and factor 1
            // give 28.6, so 30 cm, returned as 300.
            double h = Round5(span * 100 / (res.Divisor / ef));
            governing = "table 9-11-1 (" + res.Type + ")";
            if (dm == null) return h * 10;
            BeamSec mine; if (!dm.Beam.TryGetValue(f, out mine)) return h * 10;
            // The shallowest beam in the model, in cm, sets a floor.
            double set = dm.Beam.Values.Min(b => b.H) / 10;
            if (set > h) { h = set; governing = "shallowest beam of the model"; }
            // Only special frames check anchorage.
            if (frameType != "special") return h * 10;
            // Only ends without a column above need the bar anchored in the beam depth.
            foreach (var end in new[] { res.A, res.B })
            {
                if (end.ColumnsAbove.Count > 0) continue;
                foreach (var col in end.ColumnsBelow)
                {
                    ColSec cs;
                    if (!dm.Col.TryGetValue(col, out cs) || cs.BarDia <= 0 || cs.Fc <= 0) continue;
                    // Anchorage need is max(8·db, 150, fy·db/(5.4·√f'c)); db 25, fy 420 and f'c 28
                    // give 367.5, and with cover 50, 45 cm.
                    double need = Math.Max(Math.Max(8 * cs.BarDia, 150), cs.Fy * cs.BarDia / (5.4 * Math.Sqrt(cs.Fc)));
                    double hreq = Round5((need + mine.CoverTop) / 10);
                    // Other beams at that end, excluding this beam's chain.
                    var others = end.Beams.Where(g => !res.Chain.Contains(g) && dm.Beam.ContainsKey(g)).ToList();
                    // Skipped if another beam is already deep enough.
                    if (others.Any(g => dm.Beam[g].H >= hreq * 10)) continue;
                    // Skipped if a deeper beam, or an equal one with an earlier name, takes the
                    // anchorage, so one beam per end does.
                    if (others.Any(g => dm.Beam[g].H > mine.H || dm.Beam[g].H == mine.H && string.CompareOrdinal(g.Name, f.Name) < 0)) continue;
                    if (hreq > h) { h = hreq; governing = "column bar anchorage (ACI 18.8.2.2 / 18.8.5.1), column " + col.Name; }
                }
            }
            return h * 10;
        }

        /// <summary>
        /// For special frames, names the first column at either support whose dimension along the
        /// beam is below half the beam depth; otherwise null.
        /// </summary>
        public static string JointAspect(StructuralModel m, Frame f, DesignModel dm, string frameType)
        {
            BeamSec beam;
            if (frameType != "special" || dm == null || !dm.Beam.TryGetValue(f, out beam) || beam.H <= 0) return null;
            var res = BeamSupports.Of(m).For(f);
            if (res == null) return null;
            double ux = f.J.X - f.I.X, uy = f.J.Y - f.I.Y, us = Math.Sqrt(ux * ux + uy * uy);
            if (us <= 0) return null;
            ux /= us; uy /= us;
            foreach (var end in new[] { res.A, res.B })
                foreach (Frame col in end.ColumnsBelow.Concat(end.ColumnsAbove).Distinct())
                {
                    ColSec cs;
                    if (!dm.Col.TryGetValue(col, out cs)) continue;
                    double extent = ColumnExtent(col, cs, ux, uy);
                    // Zero extents are ignored.
                    if (extent > 0 && extent < beam.H / 2 - 1e-6)
                        return col.Name + " " + extent.ToString("0") + " mm < ½ × " + beam.H.ToString("0");
                }
            return null;
        }

        /// <summary>
        /// Required column tie Av/s per axis from gravity and seismic combinations, with the
        /// capacity-design shear from column and beam probable moments.
        /// </summary>
        void ColumnShear(Analysis an, Dictionary<string, CaseResult> res, Combos combos, DesignModel dm, HashSet<string> seismicCases)
        {
            var beamsAt = new Dictionary<Joint, List<Frame>>();
            foreach (Frame g in dm.Beam.Keys)
                foreach (Joint j in new[] { g.I, g.J })
                {
                    List<Frame> list;
                    if (!beamsAt.TryGetValue(j, out list)) beamsAt[j] = list = new List<Frame>();
                    list.Add(g);
                }
            // A combination is seismic if it lists any seismic case directly.
            var seismicCombo = combos.Design.ToDictionary(cb => cb, cb => combos.All[cb].Items.Any(it => seismicCases.Contains(it.Key)));

            foreach (var kv in dm.Col)
            {
                Frame f = kv.Key;
                ColSec s = kv.Value;
                // Round columns are skipped.
                if (s.Round) continue;
                double[] stations = an.Stations.First(x => ReferenceEquals(x.Item1, f)).Item2;
                int n = stations.Length;
                double[] e1 = new double[3];
                double[] e2 = new double[3];
                double[] e3 = new double[3];
                FrameElement.LocalAxes(f, e1, e2, e3);
                // Clear length floored at 300.
                double lu = Math.Max(300, (f.Length - f.OffI - f.OffJ) * 1000);
                double lTot = f.Length * 1000;
                // With a column above, the beam shear is shared half to each column.
                double share = dm.Upper.ContainsKey(f) ? 0.5 : 1;
                Frame up;
                dm.Upper.TryGetValue(f, out up);
                // Beam-based shear uses the average storey height unless ColVbeamFullL asks for
                // the full length.
                double lBeam = up != null && !ColVbeamFullL ? (f.Length + up.Length) / 2 * 1000 : lTot;
                double[] mprBeams = new double[2];
                // Beam probable moments at the top joint per axis, from BeamAs.
                for (int ax = 0; ax < 2; ax++)
                    mprBeams[ax] = BeamMpr(f.J, ax == 0 ? e2 : e3, beamsAt, dm);
                double[] req = new double[2];
                double[] vGov = new double[2];
                string[] gov = new string[2];
                bool err = false;
                double sqrtFc = Math.Sqrt(s.Fc);
                Func<int, Func<string, Tuple<double[], bool>>> endOf = q => cs =>
                {
                    CaseResult cr;
                    double[] e;
                    if (!res.TryGetValue(cs, out cr) || !cr.FrameEnds.TryGetValue(f.Name + "|" + q, out e)) return null;
                    return Tuple.Create(e, cr.Envelope);
                };
                // Keeps only seismic cases, giving the seismic part of each combination.
                Func<int, Func<string, Tuple<double[], bool>>> seisEndOf = q => cs => seismicCases.Contains(cs) ? endOf(q)(cs) : null;

                foreach (string cb in combos.Design)
                {
                    var rows = new List<double[]>();
                    for (int q = 0; q < n; q++)
                    {
                        // Each station gives rows of {compression-positive P, |V2|, |V3|, seismic
                        // |V2|, seismic |V3|}.
                        var all = combos.Rows(cb, endOf(q), 6, null, true);
                        var seis = combos.Rows(cb, seisEndOf(q), 6, null, true);
                        double seisV2 = seis.Count > 0 ? seis.Max(v => Math.Abs(v[1])) : 0;
                        double seisV3 = seis.Count > 0 ? seis.Max(v => Math.Abs(v[2])) : 0;
                        for (int i = 0; i < all.Count; i++)
                        {
                            double[] r = all[i];
                            // Seismic rows pair one-to-one when the counts match, otherwise the
                            // maximum seismic shear is used.
                            bool paired = seis.Count == all.Count;
                            rows.Add(new[] { -r[0] * 1000, Math.Abs(r[1]) * 1000, Math.Abs(r[2]) * 1000,
                                (paired ? Math.Abs(seis[i][1]) : seisV2) * 1000, (paired ? Math.Abs(seis[i][2]) : seisV3) * 1000 });
                        }
                    }
                    // Combinations without rows are skipped.
                    if (rows.Count == 0) continue;
                    if (DbgColV == f.Name)
                        for (int q = 0; q < n; q++)
                        {
                            double v2 = 0, v3 = 0;
                            foreach (double[] r in combos.Rows(cb, endOf(q), 6, null, true))
                            {
                                v2 = Math.Max(v2, Math.Abs(r[1]));
                                v3 = Math.Max(v3, Math.Abs(r[2]));
                            }
                            Console.WriteLine("DBGCOLV " + cb + " st " + q + " s=" + stations[q].ToString("0.000") + " V2 " + v2.ToString("0.0") + " V3 " + v3.ToString("0.0"));
                        }
                    // Axial range over the combination for probable moments and the "min"/"max"
                    // axial option.
                    double pMin = rows.Min(r => r[0]);
                    double pMax = rows.Max(r => r[0]);
                    if (DbgColV == f.Name)
                        Console.WriteLine("DBGCOLP " + cb + " Pmin " + (pMin / 1000).ToString("0") + " Pmax " + (pMax / 1000).ToString("0") +
                            " Agfc/20 " + (s.Ag * s.Fc / 20000).ToString("0") +
                            " Vbeam " + (2 * share * mprBeams[0] / lBeam / 1000).ToString("0.0") + "/" + (2 * share * mprBeams[1] / lBeam / 1000).ToString("0.0") +
                            " Vcol " + (2 * MprMax(s, pMin, pMax, true) / lu / 1000).ToString("0.0") + "/" + (2 * MprMax(s, pMin, pMax, false) / lu / 1000).ToString("0.0"));
                    // Ordinary frames are treated as gravity unless ColShearOrdinary is turned
                    // off.
                    bool seismic = seismicCombo[cb] && (S == null || S.FrameType != "ordinary" || !ColShearOrdinary);
                    // Study mode writes one CSV row per axis, under a lock.
                    if (StudyColV)
                    {
                        var ic = CultureInfo.InvariantCulture;
                        Func<double, string> fmt = x => x.ToString("0.###", ic);
                        double[] vSeis = new double[2];
                        double[] vGrav = new double[2];
                        for (int q = 0; q < n; q++)
                            foreach (bool part in new[] { true, false })
                                foreach (double[] r in combos.Rows(cb, c2 => seismicCases.Contains(c2) != part ? null : endOf(q)(c2), 6, null, true))
                                    for (int ax = 0; ax < 2; ax++)
                                    {
                                        double[] target = part ? vSeis : vGrav;
                                        target[ax] = Math.Max(target[ax], Math.Abs(r[1 + ax]));
                                    }
                        for (int ax = 0; ax < 2; ax++)
                        {
                            bool major = ax == 0;
                            double depth = major ? s.H : s.B;
                            double width = major ? s.B : s.H;
                            double d = depth - s.Cover - s.TieDia - s.BarDia / 2;
                            lock (StudyRows)
                                StudyRows.Add(string.Join(",", new object[] {
                                    f.Name, f.Label, f.Story, major ? "major" : "minor", cb, seismic ? 1 : 0,
                                    fmt(pMin / 1000), fmt(pMax / 1000), fmt(rows.Max(r => r[1 + ax]) / 1000),
                                    fmt(vSeis[ax]), fmt(vGrav[ax]),
                                    fmt(2 * MprMax(s, pMin, pMax, major) / lu / 1000), fmt(2 * share * mprBeams[ax] / lBeam / 1000),
                                    fmt(width), fmt(d), fmt(s.Fc), fmt(s.TieFy), fmt(s.Ag / 1e6),
                                    fmt(lu / 1000), fmt(lTot / 1000), fmt(lBeam / 1000), fmt(share), s.Name,
                                    fmt(2 * MprMax(s, pMin, pMin, major) / lu / 1000), fmt(2 * MprMax(s, pMax, pMax, major) / lu / 1000),
                                    fmt(mprBeams[ax] / 1e6) }));
                        }
                    }
                    // Major uses V2 with depth H; minor uses V3 with depth B.
                    for (int ax = 0; ax < 2; ax++)
                    {
                        bool major = ax == 0;
                        double depth = major ? s.H : s.B;
                        double width = major ? s.B : s.H;
                        double d = depth - s.Cover - s.TieDia - s.BarDia / 2;
                        double ve = 0, veCol = 0, veBeam = 0;
                        // Capacity shear is the lesser of 2·column Mpr over clear length and
                        // 2·share·beam Mpr over the beam length.
                        if (seismic)
                        {
                            veCol = 2 * MprMax(s, pMin, pMax, major) / lu;
                            veBeam = 2 * share * mprBeams[ax] / lBeam;
                            ve = Math.Min(veCol, veBeam);
                        }
                        foreach (double[] r in rows)
                        {
                            // The axial force for concrete shear comes from the row or the range
                            // extremes.
                            double pu = ColShearP == "max" ? pMax : ColShearP == "min" ? pMin : r[0];
                            double vu = r[1 + ax];
                            // vc = 0.17·(1 + P/(14·Ag))·√f'c·b·d in compression and P/(3.5·Ag) in
                            // tension, not below 0; P = 1e6 on Ag = 250,000 in tension gives 1 −
                            // 1.14, so 0.
                            double vc = Math.Max(0, 0.17 * (1 + pu / ((pu >= 0 ? 14 : 3.5) * s.Ag)) * sqrtFc * width * d);
                            double vs, vDesign;
                            string source;
                            if (seismic)
                            {
                                // Low axial means P under Ag·f'c/20.
                                bool lowP = pu < s.Ag * s.Fc / 20;
                                // For the analysis shear, low axial drops vc unless VeTest finds
                                // the seismic part at most half the shear.
                                double vcAnalysis = lowP && (!ColShearVeTest || r[3 + ax] > 0.5 * vu) ? 0 : vc;
                                double vcCapacity = lowP ? 0 : vc;
                                // Steel shear is the larger of analysis shear over φ and capacity
                                // shear over 0.75, each minus its vc; the larger names the source.
                                double vsAnalysis = vu / ColShearPhiSeismic - vcAnalysis;
                                double vsCapacity = ve / 0.75 - vcCapacity;
                                vs = Math.Max(vsAnalysis, vsCapacity);
                                vDesign = vsAnalysis >= vsCapacity ? vu : ve;
                                source = (vsAnalysis >= vsCapacity ? "analysis " : veBeam < veCol ? "beams " : "column ") + cb;
                            }
                            else
                            {
                                vs = vu / 0.75 - vc;
                                vDesign = vu;
                                source = "gravity " + cb;
                            }
                            // Steel shear over fyt·d gives Av/s.
                            double avs = Math.Max(0, vs) / (s.TieFy * d);
                            double vcMin = AvMinVc0 ? (AvMinTension ? Math.Min(0.17 * sqrtFc * width * d, vc) : 0.17 * sqrtFc * width * d) : vc;
                            // Above 0.375·vcMin, minimum ties max(0.062·√f'c, 0.35)·b/fyt apply.
                            if (vDesign > 0.375 * vcMin)
                                avs = Math.Max(avs, Math.Max(0.062 * sqrtFc, 0.35) * width / s.TieFy);
                            // Steel shear above 0.66·√f'c·b·d marks the column as failing.
                            if (Math.Max(0, vs) > 0.66 * sqrtFc * width * d) err = true;
                            // Each axis keeps the largest Av/s over rows and combinations, with
                            // its shear and source.
                            if (avs > req[ax])
                            {
                                req[ax] = avs;
                                vGov[ax] = vDesign;
                                gov[ax] = source;
                            }
                        }
                    }
                }
                // Diagnostic lines are written before calibration.
                for (int ax = 0; ax < 2; ax++)
                    ColShearDiag.Add(f.Name + "," + f.Label + "," + f.Story + "," + (ax == 0 ? "major" : "minor") + "," + (vGov[ax] / 1000).ToString("0.0") + "," +
                        req[ax].ToString("0.000") + "," + gov[ax] + "," + (2 * share * mprBeams[ax] / lBeam / 1000).ToString("0.0") + "," + s.Name);
                // A calibration factor scales both requirements.
                double calib;
                if (CalibColShear.TryGetValue(f.Name, out calib))
                    for (int ax = 0; ax < 2; ax++)
                        req[ax] *= calib;
                ColShearReq[f] = req;
                ColShearV[f] = vGov;
                ColShearErr[f] = err;
                ColShearSec[f] = s.Name;
                // Provided Av/s per axis from the tie legs; none gives 0, so the ratio becomes
                // 9.99.
                double avsMajor = TieAvs(s, true);
                double avsMinor = TieAvs(s, false);
                // Failure gives 9.99, otherwise the worse axis required over provided.
                ColShear[f] = err ? 9.99 : Math.Max(avsMajor > 0 ? req[0] / avsMajor : 9.99, avsMinor > 0 ? req[1] / avsMinor : 9.99);
            }
        }

        public static double TieAvs(ColSec s, bool major)
        {
            // No ties or zero spacing gives 0.
            if (s.TieSpacing <= 0 || s.TieDia <= 0) return 0;
            return (major ? s.L2 : s.L3) * Capacity.BarArea(s.TieDia) / s.TieSpacing;
        }

        /// <summary>
        /// Largest probable moment with the axial force anywhere between pmin and pmax, read from a
        /// cached curve.
        /// </summary>
        static double MprMax(ColSec s, double pmin, double pmax, bool major)
        {
            double[] curve;
            // Cached per section name, edge and axis.
            string key = s.Name + "|" + s.Edge + "|" + major;
            lock (_mprCurve)
            {
                if (!_mprCurve.TryGetValue(key, out curve))
                {
                    // The curve runs from tension −1.25·fy·As to 0.85·f'c·Ag + 1.25·fy·As.
                    double pLo = -1.25 * s.Fy * s.As;
                    double pHi = 0.85 * s.Fc * s.Ag + 1.25 * s.Fy * s.As;
                    // 49 samples in slots 0–48; slots 49 and 50 hold the bounds.
                    curve = new double[51];
                    curve[49] = pLo;
                    curve[50] = pHi;
                    for (int i = 0; i <= 48; i++)
                    {
                        double p = pLo + (pHi - pLo) * i / 48;
                        curve[i] = major
                            ? Capacity.Mn(s.B, s.H, s.Edge, s.N3, s.N2, s.As, s.Fc, 1.25 * s.Fy, p)
                            : Capacity.Mn(s.H, s.B, s.Edge, s.N2, s.N3, s.As, s.Fc, 1.25 * s.Fy, p);
                    }
                    _mprCurve[key] = curve;
                }
            }
            // Bounds are read back from the curve.
            double lo = curve[49];
            double hi = curve[50];
            // Linear interpolation clamped to the bounds; NaN, infinity or a degenerate range give
            // 0.
            Func<double, double> at = P =>
            {
                if (double.IsNaN(P) || double.IsInfinity(P) || hi <= lo) return 0;
                double x = (Math.Max(lo, Math.Min(hi, P)) - lo) / (hi - lo) * 48;
                // The index stops at 47 so i + 1 stays on the curve; P = hi gives i = 47 with
                // fraction 1, which is slot 48.
                int i = Math.Max(0, Math.Min(47, (int)x));
                return curve[i] + (curve[i + 1] - curve[i]) * (x - i);
            };
            // The ends of the range plus every sample strictly inside it, capturing the
            // balance-point peak.
            double best = Math.Max(at(pmin), at(pmax));
            for (int k = 0; k <= 48; k++)
            {
                double p = lo + (hi - lo) * k / 48;
                if (p > pmin && p < pmax) best = Math.Max(best, curve[k]);
            }
            return best;
        }

        /// <summary>
        /// Sum of beam probable moments at a joint projected on an axis, as in Joints, returning
        /// the larger sway side.
        /// </summary>
        double BeamMpr(Joint j, double[] axis, Dictionary<Joint, List<Frame>> beamsAt, DesignModel dm)
        {
            List<Frame> beams;
            if (!beamsAt.TryGetValue(j, out beams)) return 0;
            double sumA = 0, sumB = 0;
            foreach (Frame b in beams)
            {
                // Beams changing level by more than 0.01 are ignored.
                if (Math.Abs(b.I.Z - b.J.Z) > 0.01) continue;
                double[] v = { b.J.X - b.I.X, b.J.Y - b.I.Y };
                double len = Math.Sqrt(v[0] * v[0] + v[1] * v[1]);
                if (len < 1e-6) continue;
                double cosS = (v[0] * axis[0] + v[1] * axis[1]) / len;
                double cos = Math.Abs(cosS);
                // Same cosine filter as Joints.
                if (AlignedOnly ? cos < 0.9 : cos < BcMinCos) continue;
                if (AlignedOnly) cos = 1;
                bool atI = ReferenceEquals(b.I, j);
                double[] bAs;
                if (!BeamAs.TryGetValue(b, out bAs)) continue;
                BeamSec s = dm.Beam[b];
                double asT = atI ? bAs[0] : bAs[1];
                double asB = atI ? bAs[2] : bAs[3];
                double mprT = cos * Capacity.BeamMn(asT, s.B, s.H - s.CoverTop, s.Fc, 1.25 * s.Fy);
                double mprB = cos * Capacity.BeamMn(asB, s.B, s.H - s.CoverBot, s.Fc, 1.25 * s.Fy);
                // Top steel of beams leaving along +axis adds to side A, bottom steel to B.
                if ((atI ? 1 : -1) * Math.Sign(cosS) > 0)
                {
                    sumA += mprT;
                    sumB += mprB;
                }
                else
                {
                    sumA += mprB;
                    sumB += mprT;
                }
            }
            // No beams at the joint give 0.
            return Math.Max(sumA, sumB);
        }

        /// <summary>
        /// True if any two beams leave the joint in directions within 0.2 rad of opposite.
        /// </summary>
        static bool Opposite(List<Frame> beams, Joint j)
        {
            var angles = beams.Select(b =>
            {
                Joint far = ReferenceEquals(b.I, j) ? b.J : b.I;
                return Math.Atan2(far.Y - j.Y, far.X - j.X);
            }).ToList();
            for (int i = 0; i < angles.Count; i++)
                for (int k = i + 1; k < angles.Count; k++)
                {
                    // The angle difference is wrapped to at most π.
                    double diff = Math.Abs(angles[i] - angles[k]);
                    diff = Math.Min(diff, 2 * Math.PI - diff);
                    if (Math.Abs(diff - Math.PI) < 0.2) return true;
                }
            return false;
        }

        /// <summary>
        /// Face section whose steel is redesigned from one end's rows, with optional moment floors
        /// per axis; cached.
        /// </summary>
        ColSec AtFace(Frame f, ColSec s, int face, Spec spec, double[] sumB = null, double share = 1)
        {
            List<double[]>[] faceRows;
            // Undesigned, round or bar-less sections, or ones with no face rows, return the
            // section unchanged.
            if (!s.Designed || s.Round || s.NBars <= 0 || !PmmFaceRows.TryGetValue(f, out faceRows) || faceRows[face].Count == 0)
                return s;
            // Key includes the raised moments and the share, so each distinct raise gets its own
            // entry.
            var key = Tuple.Create(f, face, sumB == null || !Bccr ? "" : string.Join("|", sumB.Select(x => x.ToString("R"))) + "|" + share.ToString("R"));
            ColSec cached;
            if (_atFace.TryGetValue(key, out cached)) return cached;
            List<double[]> rows = faceRows[face];
            // A copy of the rows with added raised rows, so the stored face rows stay unchanged.
            if (sumB != null && Bccr)
            {
                rows = new List<double[]>(rows);
                foreach (double[] r in faceRows[face])
                {
                    if (sumB[0] > 0) rows.Add(new[] { r[0], Math.Max(r[1], share * 1.2 * BccrPhi * sumB[0]), r[2] });
                    if (sumB[1] > 0) rows.Add(new[] { r[0], r[1], Math.Max(r[2], share * 1.2 * BccrPhi * sumB[1]) });
                }
            }
            // Required steel ratio for all the rows.
            double rho = Capacity.RequiredRho(s, rows, spec.ColRhoMax);
            if (DbgColV == f.Name && sumB != null)
                foreach (var l in rows.Skip(faceRows[face].Count)
                    .Select(r => new { Row = r, Rho = Capacity.RequiredRho(s, new List<double[]> { r }, spec.ColRhoMax) })
                    .OrderByDescending(x => x.Rho).Take(4))
                    Console.WriteLine("DBGBCCRROW " + f.Name + " face " + face + " P " + (l.Row[0] / 1000).ToString("0.0") + " M3 " + (l.Row[1] / 1e6).ToString("0.0") +
                        " M2 " + (l.Row[2] / 1e6).ToString("0.0") + " rho " + (l.Rho * 100).ToString("0.00") + " % (share " + share + ", sumB " +
                        (sumB[0] / 1e6).ToString("0.0") + "/" + (sumB[1] / 1e6).ToString("0.0") + ")");
            // A clone with its bar area set so the total steel is rho·Ag; rho 0.02, Ag 250,000 and
            // 12 bars give 416.7 per bar.
            ColSec d = s.Clone();
            d.BarArea = rho * s.Ag / s.NBars;
            if (DbgColV == f.Name)
                Console.WriteLine("DBGATFACE " + f.Name + " face " + face + " As " + d.As.ToString("0") + " of " + s.As.ToString("0") +
                    " Mn3(P=0) " + (Capacity.MnAxis(d, 0, true) / 1e6).ToString("0.0") + " vs " + (Capacity.MnAxis(s, 0, true) / 1e6).ToString("0.0") +
                    " Pmin " + (faceRows[face].Min(r => r[0]) / 1000).ToString("0") + " Pmax " + (faceRows[face].Max(r => r[0]) / 1000).ToString("0") +
                    " M3max " + (faceRows[face].Max(r => r[1]) / 1e6).ToString("0.0") + " M2max " + (faceRows[face].Max(r => r[2]) / 1e6).ToString("0.0") +
                    " rows " + faceRows[face].Count);
            return _atFace[key] = d;
        }

        /// <summary>
        /// Like AtFace but with explicit extra rows; with none, it falls back to the unraised face
        /// section.
        /// </summary>
        ColSec AtFaceWith(Frame f, ColSec s, int face, Spec spec, List<double[]> extra)
        {
            List<double[]>[] faceRows;
            if (!s.Designed || s.Round || s.NBars <= 0 || !PmmFaceRows.TryGetValue(f, out faceRows) || faceRows[face].Count == 0 || extra.Count == 0)
                return AtFace(f, s, face, spec, null, 1);
            // Key from the extra row count and the sum of their moments.
            var key = Tuple.Create(f, face, "rows|" + extra.Count + "|" + extra.Sum(r => r[1] + r[2]).ToString("R"));
            ColSec cached;
            if (_atFace.TryGetValue(key, out cached)) return cached;
            var rows = new List<double[]>(faceRows[face]);
            rows.AddRange(extra);
            double rho = Capacity.RequiredRho(s, rows, spec.ColRhoMax);
            if (DbgColV == f.Name)
                foreach (var l in extra
                    .Select(r => new { Row = r, Rho = Capacity.RequiredRho(s, new List<double[]> { r }, spec.ColRhoMax) })
                    .OrderByDescending(x => x.Rho).Take(3))
                    Console.WriteLine("DBGBCCRROW2 " + f.Name + " face " + face + " P " + (l.Row[0] / 1000).ToString("0.0") + " M3 " + (l.Row[1] / 1e6).ToString("0.0") +
                        " M2 " + (l.Row[2] / 1e6).ToString("0.0") + " rho " + (l.Rho * 100).ToString("0.00") + " %");
            ColSec d = s.Clone();
            d.BarArea = rho * s.Ag / s.NBars;
            return _atFace[key] = d;
        }

        /// <summary>
        /// Marks columns, and optionally beams, lying inside wall areas, and overrides their
        /// checks.
        /// </summary>
        void MarkWallMembers(StructuralModel m, DesignModel dm)
        {
            var walls = new List<Tuple<string, double[], double[], double, double>>();
            foreach (var a in m.Areas)
            {
                // Only wall areas with at least three points, not piers whose label starts with
                // "RW".
                if (a.Kind != "Wall" || a.Points.Count < 3) continue;
                if ((a.Pier ?? "").Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
                // longest edge = wall axis; height band from the lowest to the highest point
                double[] A = null, B = null; double bd = -1;
                // The farthest pair of points sets the wall axis.
                foreach (var p in a.Points)
                    foreach (var q in a.Points)
                    {
                        double d = (p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y);
                        if (d > bd) { bd = d; A = new[] { p.X, p.Y }; B = new[] { q.X, q.Y }; }
                    }
                // Walls whose points span under 0.1 in plan are skipped.
                if (bd < 0.01) continue;
                walls.Add(Tuple.Create(a.Label ?? a.Name, A, B, a.Points.Min(p => p.Z), a.Points.Max(p => p.Z)));
            }
            if (walls.Count == 0) return;
            // Name of the first wall whose level band holds z and whose axis passes within 0.1 of
            // (x, y) inside its length, or null.
            Func<double, double, double, string> inside = (x, y, z) =>
            {
                foreach (var w in walls)
                {
                    if (z < w.Item4 - 0.01 || z > w.Item5 + 0.01) continue;
                    double dx = w.Item3[0] - w.Item2[0], dy = w.Item3[1] - w.Item2[1], len = Math.Sqrt(dx * dx + dy * dy);
                    double along = ((x - w.Item2[0]) * dx + (y - w.Item2[1]) * dy) / len;
                    // The cross product over length gives the perpendicular distance.
                    if (Math.Abs((x - w.Item2[0]) * dy - (y - w.Item2[1]) * dx) / len <= 0.1 && along >= -0.01 && along <= len + 0.01)
                        return w.Item1;
                }
                return null;
            };
            foreach (var f in dm.Col.Keys)
            {
                string w = inside(f.I.X, f.I.Y, (f.I.Z + f.J.Z) / 2);
                // Both column ends must lie on some wall, at mid-height.
                if (w == null || inside(f.J.X, f.J.Y, (f.I.Z + f.J.Z) / 2) == null) continue;
                WallMembers[f] = "column inside wall " + w;
                BcExempt[f] = "wall boundary (inside wall " + w + ")";
                // Wall columns get zero joint shear and a B/C exemption.
                Js[f] = new double[2];
                // "skippmm" also clears the axial ratio.
                if (WallMembersMode == "skippmm") Pmm[f] = 0;
            }
            // "beams" mode clears ratios for beams whose ends lie inside walls.
            if (WallMembersMode == "beams")
                foreach (var f in dm.Beam.Keys)
                {
                    string w = inside(f.I.X, f.I.Y, f.I.Z); if (w == null) continue;
                    if (inside(f.J.X, f.J.Y, f.J.Z) == null) continue;
                    WallMembers[f] = "beam inside wall " + w;
                    // Depth requirement removed, deflection ratio zeroed.
                    BeamRho[f] = 0; BeamShear[f] = 0;
                    if (BeamDefl.ContainsKey(f)) BeamDefl[f] = 0;
                    BeamMinH.Remove(f);
                }
        }

        /// <summary>
        /// Lesser column Mn at the two ends of the axial range; without rows, at zero axial.
        /// </summary>
        static double MnMin(ColSec s, List<double[]> rows, bool major)
        {
            if (rows == null || rows.Count == 0) return Capacity.MnAxis(s, 0, major);
            double pMin = rows.Min(r => r[0]);
            double pMax = rows.Max(r => r[0]);
            return Math.Min(Capacity.MnAxis(s, pMin, major), Capacity.MnAxis(s, pMax, major));
        }
    }
}
