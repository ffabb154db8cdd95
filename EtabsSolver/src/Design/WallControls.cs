/*
 * Runs three shear-wall checks on a shell analysis of the structural model and reports each one as
 * a text line plus CSV rows. Run does one analysis with vertical-stress probes on the wall shells
 * and passes its results to the boundary-zone check, the wall25 frame-share check and the
 * shearwall50 check; Wall25Now and Check50 run the last two on their own. Wall25 and Wall50 change
 * frame releases and frame and area stiffness modifiers on the shared model, reanalyse, and
 * restore the saved values in finally blocks. Results also go into public fields (Cols25, Beams25,
 * Last25, Piers50, LastWall50, PDeltaNote) for callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// Wall controls on the shell model:
//   boundary zone — the stress method of ACI 18.10.6.3 per shear pier on the
//     wall design combos, compared with the same rule on ETABS's 'Pier Forces'
//   wall25 (2800 §3-4-1-4) — dual systems: the frame alone (walls ×0.001)
//     scaled to Frame25Share of the dual base shear; columns and beams over
//     the limit are listed (Cols25 / Beams25)
//   shearwall50 — phase 1 model (frames hinged, columns on walls and walls
//     weakened, the other columns ×0.001), seismic cases scaled, then per pier
//     the uniform reinforcement ρ 0.25 … 4 % and V ÷ (0.75 · 0.83√f′c · Acv)

namespace EtabsSolver.Design {
    public partial class WallControls {
        /// <summary>
        /// Every number written into the report text and the CSV uses this culture, so decimals
        /// always use '.', which keeps the comma-separated rows parseable.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        private readonly StructuralModel M;
        private readonly Tables T;
        private readonly Spec S;
        private readonly Combos Cb;
        private readonly DesignModel Dm;
        private readonly SolverOptions Base;
        public double Seconds;
        public Checks Last25; // checks of the last wall25 run
        public string LastWall50;    // human line of the last Check50()
        public string PDeltaNote;    // P-Delta note of the last wall50 analysis
        public int Analyses50;       // no-P-Delta reruns of the 50 % model
        /// <summary>
        /// Each control appends rows in the order of this header. The "etabs" column is left empty
        /// where there is no ETABS value to compare. Nothing in this class clears the list, so rows
        /// from repeated runs add up.
        /// </summary>
        public readonly List<string> Csv = new List<string>{ "control,story,pier,quantity,etabs,ours,note" };
        public List<Frame> Cols25 = new List<Frame>();
        public List<Frame> Beams25 = new List<Frame>();
        public readonly List<Pier50> Piers50 = new List<Pier50>(); // last wall50 check
        /// <summary>
        /// Keyed elsewhere as "Label|Story". Fc is the material Fc divided by 1000, Angle is in
        /// degrees, and L and t come from the larger of the bottom and top values.
        /// </summary>
        public class PierInfo { public string Story, Label, Mat; public double Angle, L, t, Fc; }

        public WallControls(StructuralModel m, Tables t, Spec s, Combos cb, DesignModel dm, SolverOptions baseOpt) {
            M = m; T = t; S = s; Cb = cb; Dm = dm; Base = baseOpt;
        }

        // «RW…» pier — a retaining wall
        static bool RW(string pier) { return pier != null && pier.Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase); }

        // «shear wall» — a wall area with a property, not a retaining wall («RW…»)
        public static bool IsShearWall(Area a) { return a.Kind == "Wall" && a.Prop != null && !RW(a.Pier); }

        // the shell model, membrane floors and P-Delta copied from the base options
        SolverOptions ShellOpt() {
            // Always a shell model. Only the floor membrane setting and the P-Delta switch follow
            // the caller's options; every other option keeps its default.
            return new SolverOptions { Shells = true, MembraneFloorsRigid = Base.MembraneFloorsRigid, PDelta = Base.PDelta };
        }
        /// <summary>
        /// Builds a fresh Analysis for the given options and solves every linear static and every
        /// response spectrum case by name, matched case-insensitively. The hook runs after Prepare
        /// and before the modal solve, so anything it adds (such as the S22 probes) is already in
        /// place when the cases are solved.
        /// </summary>
        Dictionary<string, CaseResult> Analyze(SolverOptions o, out Analysis an, Action<Analysis> hook = null) {
            an = new Analysis(M, o);
            an.Prepare();
            if (hook != null) hook(an);
            var first = M.Cases.Values.FirstOrDefault(c => c.Type == "Modal - Eigen");
            an.ModalFromModel();
            var res = new Dictionary<string, CaseResult>(StringComparer.OrdinalIgnoreCase);
            // Case types other than linear static and response spectrum get no entry, so later
            // lookups by name for them simply miss.
            foreach (var c in M.Cases.Values.Where(c => c.Type == "Linear Static")) res[c.Name] = an.SolveStatic(c);
            foreach (var c in M.Cases.Values.Where(c => c.Type == "Response Spectrum")) res[c.Name] = an.SolveSpectrum(c);
            return res;
        }

        // ---------- combined run (viewer) ----------
        public string Run() {
            var sw = Stopwatch.StartNew();
            var sb = new StringBuilder();
            // IsShearWall is the filter, so retaining walls and wall areas without a property do
            // not count towards the early exit.
            int nWalls = M.Areas.Count(IsShearWall);
            if (nWalls == 0) {
                Seconds = sw.Elapsed.TotalSeconds;
                return "Wall controls (boundary zone, wall25, shearwall50): موضوعیت ندارد — the model has no shear wall (wall areas other than RW retaining walls).";
            }
            // S22 probes on every shear-wall shell (vertical stress), read by the automatic crack state
            var probes = new Dictionary<string, ShellElement>();
            // A single dual-model analysis serves all three controls, so the base shears, pier
            // forces and probe stresses they use all come from the same solve.
            Analysis an; var dual = Analyze(ShellOpt(), out an, a => {
                int i = 0;
                // Only vertical (non-floor) shells of shear walls get a probe. The running index i
                // makes each key unique.
                foreach (var k in a.Shells.Where(x => !x.Floor && IsShearWall(x.Obj))) {
                    string key = "S22:" + (i++);
                    // Copies the loop element into its own local so each lambda keeps its own
                    // shell.
                    var el = k;
                    probes[key] = el;
                    // Stress along the global vertical axis (0,0,1), computed from the shell's
                    // share of each solution vector. Wall50 reads these values back under the key
                    // "X:" plus this key.
                    a.Extra[key] = u => el.StressAlong(a.ShellDisp(u, el), new[] { 0.0, 0.0, 1.0 });
                }
            });
            sb.AppendLine("Wall controls on the shell model (" + nWalls + " shear-wall areas; " + an.PierDefs.Count(p => !RW(p.Label)) + " shear piers, " + an.PierDefs.Count(p => RW(p.Label)) + " RW).");
            sb.AppendLine(Boundary(an, dual));
            sb.AppendLine(Wall25(dual));
            sb.AppendLine(Wall50(an, dual, probes));
            Seconds = sw.Elapsed.TotalSeconds;
            sb.AppendLine("(wall controls " + Seconds.ToString("0.0", C) + " s)");
            return sb.ToString().TrimEnd();
        }

        // ---------- per-pier geometry (table 'Pier Section Properties') ----------
        Dictionary<string, PierInfo> PierInfos(Analysis an) {
            var infos = new Dictionary<string, PierInfo>(StringComparer.OrdinalIgnoreCase);
            var fcMat = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var mat = T["Material Properties - Concrete Data"];
            // Divides the material Fc by 1000. With Fc = 30000 in the table, Fc = 30 here, which
            // the PMM in Wall50 pairs with fy in MPa.
            foreach (var r in mat.Rows) fcMat[mat.S(r, "Material")] = mat.D(r, "Fc", 0) / 1000.0;
            var tab = T["Pier Section Properties"];
            foreach (var r in tab.Rows) {
                var pi = new PierInfo { Story = tab.S(r, "Story"), Label = tab.S(r, "Pier"), Angle = tab.D(r, "AxisAngle", 0),
                    Mat = tab.S(r, "Material"), L = Math.Max(tab.D(r, "Width Bottom", 0), tab.D(r, "Width Top", 0)), t = Math.Max(tab.D(r, "Thickness Bottom", 0), tab.D(r, "Thickness Top", 0)) };
                // A missing or unknown material leaves Fc at 0. Boundary and Wall50 then skip the
                // pier.
                double fc; pi.Fc = fcMat.TryGetValue(pi.Mat ?? "", out fc) ? fc : 0;
                infos[pi.Label + "|" + pi.Story] = pi;
            }
            foreach (var p in an.PierDefs) { // no pier section row: geometry from the model
                var key = p.Label + "|" + p.Story;
                if (infos.ContainsKey(key)) continue;
                var e = p.Els[0];
                // Plan angle in degrees of the first element's local 1-axis, used as the pier's
                // axis angle for Local. With E1 = (0,1,·) this gives 90°.
                var deg = Math.Atan2(e.E1[1], e.E1[0]) * 180 / Math.PI;
                double L = 0; // the lower edge is the pier's length
                foreach (var el in p.Els) for (int q = 0; q < 4; q++) {
                    var a = el.N[q]; var b = el.N[(q + 1) % 4];
                    // Adds up every element edge whose two end nodes both lie within 0.01 of the
                    // pier's lower edge Zb. Two 2 m panels side by side give L = 4.
                    if (Math.Abs(a.Z - p.Zb) < 0.01 && Math.Abs(b.Z - p.Zb) < 0.01) L += Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
                }
                // With no matching material, TryGetValue leaves fc at 0.
                var mt = e.Obj.Prop.Mat; double fc; fcMat.TryGetValue(mt ?? "", out fc);
                infos[key] = new PierInfo { Story = p.Story, Label = p.Label, Angle = deg, L = L, t = e.Obj.Prop.Thickness, Mat = mt, Fc = fc };
            }
            // thickness = the largest of the pier's own areas
            foreach (var p in an.PierDefs) {
                PierInfo pi;
                if (!infos.TryGetValue(p.Label + "|" + p.Story, out pi)) continue;
                // Elements without a property are ignored. If no element has one, DefaultIfEmpty
                // gives 0 and the table or model thickness is kept.
                var t = p.Els.Where(x => x.Obj.Prop != null).Select(x => x.Obj.Prop.Thickness).DefaultIfEmpty(0).Max();
                if (t > 0) pi.t = t;
            }
            return infos;
        }
        /// <summary>
        /// Turns a global six-component end force (P, V, V, T, M, M) into the pier's axes by
        /// rotating the two shear and the two moment components by the axis angle. P and T stay
        /// unchanged. At 90° the second component becomes g[2] and the third becomes −g[1].
        /// </summary>
        static double[] Local(double[] g, double angDeg) {
            double th = angDeg * Math.PI / 180, c = Math.Cos(th), s = Math.Sin(th);
            return new[] { g[0], g[1] * c + g[2] * s, -g[1] * s + g[2] * c, g[3], g[4] * c + g[5] * s, -g[4] * s + g[5] * c };
        }

        // every row of the given combos' forces at one end of a pier, in the
        // pier's local axes (P,V2,V3,T,M2,M3); envelope cases as absolute values
        List<double[]> PierRows(Dictionary<string, CaseResult> res, Analysis.PierDef p, int end, double ang, IEnumerable<string> combos) {
            // end 0 or 1 picks the pier's bottom or top result key. Callers loop over both ends so
            // that both sections are enveloped.
            string key = Analysis.PierKey(p, end);
            var list = new List<double[]>();
            foreach (var cs in combos) list.AddRange(Cb.Rows(cs, cs2 => {
                // A combo member with no solved case, or with no force at this pier end, returns
                // null instead of a row.
                CaseResult r; if (!res.TryGetValue(cs2, out r)) return null;
                double[] g; if (!r.FrameEnds.TryGetValue(key, out g)) return null;
                var f = Local(g, ang);
                // Envelope results take absolute values of every component, because their signs
                // carry no direction. The flag is passed on to the combo expansion.
                return Tuple.Create(r.Envelope ? f.Select(Math.Abs).ToArray() : f, r.Envelope);
            }, 6));
            return list;
        }

        // the boundary-zone extent by the stress method (ACI 18.10.6.3): none while
        // the edge stress P/A + M(L/2)/I stays under 0.2·f'c, else to where the
        // stress drops to 0.15·f'c, within 0 … L
        public static double Extent(double P, double M, double A, double I, double L, double fc) {
            // No boundary element while the compressed-edge stress P/A + M·(L/2)/I stays under
            // 0.2·fc. Callers pass M as an absolute value and P with compression positive.
            if (P / A + M * (L / 2) / I < 0.2 * fc) return 0;
            if (M <= 0) return L;       // no moment: the whole wall is stressed
            // Solves P/A + M·(L/2 − x)/I = 0.15·fc for the distance x from the compressed edge.
            // Example: L=4, t=0.3 (A=1.2, I=1.6), P=6000, M=8000, fc=30000 gives an edge stress of
            // 15000 > 6000 and x = 2 − (4500−5000)·1.6/8000 = 2.1.
            double x = L / 2 - (0.15 * fc - P / A) * I / M;
            return Math.Max(0, Math.Min(L, x));
        }

        /// <summary>
        /// Works out the boundary-element extent at the left and right edge of each shear pier
        /// twice: from ETABS's 'Pier Forces' rows, and from this solver's own pier forces over the
        /// same wall combos. It then counts the need, the agreement and the mean and worst
        /// difference of the larger edge.
        /// </summary>
        string Boundary(Analysis an, Dictionary<string, CaseResult> res) {
            var info = PierInfos(an);
            // The list is used for the per-pier rows and the set filters the ETABS table. Both
            // match names case-insensitively.
            var combos = WallCombos(); var cset = new HashSet<string>(combos, StringComparer.OrdinalIgnoreCase);
            var pf = T["Pier Forces"];
            var etabs = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase); // pier|story → {left, right}
            foreach (var g in pf.Rows.Where(r => cset.Contains(pf.S(r, "Output Case"))).GroupBy(r => pf.S(r, "Pier") + "|" + pf.S(r, "Story"))) {
                // Piers without usable geometry or f′c, and retaining-wall piers, get no ETABS
                // value and so are not counted as matched.
                PierInfo pi; if (!info.TryGetValue(g.Key, out pi) || RW(pi.Label) || pi.L <= 0 || pi.t <= 0 || pi.Fc <= 0) continue;
                // Rectangular section of the pier in its plane. Multiplying fc by 1000 undoes the
                // division in PierInfos, so fc is in the table's own stress units, the same as
                // P/A.
                double A = pi.L * pi.t, I = pi.t * Math.Pow(pi.L, 3) / 12; var fc = pi.Fc * 1000;
                double left = 0, right = 0;
                // The table P is negated so that compression comes out positive. A positive or
                // zero M3 is put on the left edge and a negative M3 on the right, and each edge
                // keeps the largest extent over all rows of the pier and story.
                foreach (var r in g) { double P0 = -pf.D(r, "P", 0), M = pf.D(r, "M3", 0), len = Extent(P0, Math.Abs(M), A, I, pi.L, fc); if (M >= 0) left = Math.Max(left, len); else right = Math.Max(right, len); }
                etabs[g.Key] = new[] { left, right };
            }
            int need = 0, piers = 0, matched = 0, agreeGood = 0, agreeTotal = 0; var offs = new List<string>(); var devs = new List<double>();
            // Ordered by label and then from the top story down, so the report lists each pier's
            // stories together.
            foreach (var p in an.PierDefs.Where(x => !RW(x.Label)).OrderBy(x => x.Label).ThenByDescending(x => x.Zb)) {
                PierInfo pi; if (!info.TryGetValue(p.Label + "|" + p.Story, out pi) || pi.L <= 0 || pi.t <= 0 || pi.Fc <= 0) continue;
                double A = pi.L * pi.t, I = pi.t * Math.Pow(pi.L, 3) / 12; var fc = pi.Fc * 1000;
                double left = 0, right = 0;
                for (int e = 0; e < 2; e++) foreach (var row in PierRows(res, p, e, pi.Angle, combos)) {
                    // row[0] is local P and row[5] is local M3. The sign rule for the edges is the
                    // same as for the ETABS rows, so the two sides can be compared.
                    double P0 = -row[0], M = row[5]; // compression negative
                    double len = Extent(P0, Math.Abs(M), A, I, pi.L, fc);
                    if (M >= 0) left = Math.Max(left, len); else right = Math.Max(right, len);
                }
                piers++;
                if (left > 0 || right > 0) need++;
                double[] er; var hasE = etabs.TryGetValue(p.Label + "|" + p.Story, out er);
                // A pier agrees when both sides say need or both say no need. A difference (ours
                // minus ETABS, larger edge only) is only recorded when at least one side needs a
                // boundary element, so piers that need nothing on both sides do not pull the mean
                // towards zero.
                if (hasE) { matched++; var ourNeed = left > 0 || right > 0; var theirNeed = er[0] > 0 || er[1] > 0; if (ourNeed == theirNeed) agreeGood++; var eo = Math.Max(er[0], er[1]); var oo = Math.Max(left, right); if (eo > 0 || oo > 0) devs.Add(oo - eo); }
                Csv.Add("boundary," + p.Story + "," + p.Label + ",left/right m," + (hasE ? er[0].ToString("0.00", C) + "/" + er[1].ToString("0.00", C) : "") + "," + left.ToString("0.00", C) + "/" + right.ToString("0.00", C) + ",L " + pi.L.ToString("0.00", C));
                // Lists a pier when either side finds a need, so a disagreement shows even where
                // this solver finds none.
                if (left > 0 || right > 0 || (hasE && (er[0] > 0 || er[1] > 0))) offs.Add(p.Label + "/" + p.Story + " " + left.ToString("0.00", C) + "/" + right.ToString("0.00", C) + (hasE ? " (ETABS forces " + er[0].ToString("0.00", C) + "/" + er[1].ToString("0.00", C) + ")" : ""));
            }
            // The worst difference is the one with the largest absolute value, printed with its
            // sign.
            return "Boundary zone (boundaryzone plugin, stress method ACI 18.10.6.3, " + combos.Count + " combos" + (T["Shear Wall Design Load Combination Data"].Rows.Count > 0 ? " of the wall design" : " — no wall design combo table: the concrete design combos") + "): " + need + " of " + piers + " shear piers need a special boundary element" + (offs.Count > 0 ? " — left/right m: " + string.Join("; ", offs) : "") + (matched > 0 ? ". Same rule on ETABS's 'Pier Forces': need / no need agrees on " + agreeGood + " of " + matched + (devs.Count > 0 ? ", larger edge ours − ETABS mean " + devs.Average().ToString("+0.00;-0.00", C) + " m, worst " + devs.OrderBy(Math.Abs).Last().ToString("+0.00;-0.00", C) + " m" : "") : "") + ".";
        }

        // ---------- seismic case sets and scaling ----------
        bool IsDriftPattern(string p) { string t; return M.PatternType.TryGetValue(p, out t) && t.IndexOf("Drift", StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// True when the case appears among the spec's drift cases, matched by name
        /// case-insensitively.
        /// </summary>
        bool IsDriftCase(string c) { return S.DriftCases.Any(k => k.Key.Equals(c, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Linear static cases with exactly one load pattern, where that pattern is a seismic
        /// pattern in direction dir (0 = X, 1 = Y). Drift patterns are left out unless withDrift is
        /// set.
        /// </summary>
        List<LoadCase> StaticSeismic(int dir, bool withDrift) { return M.Cases.Values.Where(c => c.Type == "Linear Static" && c.Loads.Count == 1).Where(c => { var a = M.Seismic.FirstOrDefault(x => x.Pattern.Equals(c.Loads[0].Key, StringComparison.OrdinalIgnoreCase)); return a != null && a.Dir == dir && (withDrift || !IsDriftPattern(a.Pattern)); }).ToList(); }
        /// <summary>
        /// Response spectrum cases whose first spectral load acts in direction dir. Drift cases are
        /// left out unless withDrift is set.
        /// </summary>
        List<LoadCase> Spectral(int dir, bool withDrift) { return M.Cases.Values.Where(c => c.Type == "Response Spectrum" && c.RsLoads.Count > 0 && c.RsLoads[0].Dir == dir && (withDrift || !IsDriftCase(c.Name))).ToList(); }
        /// <summary>
        /// Returns a new result with every force, displacement, reaction and applied load
        /// multiplied by f. The two drift maps are multiplied by |f|, so they keep their sign even
        /// when f is negative.
        /// </summary>
        static CaseResult Scaled(CaseResult r, double f) {
            // ToDictionary copies the key set, so the scaled result does not share its
            // dictionaries with r.
            Func<Dictionary<string, double[]>, Dictionary<string, double[]>> sc = d => d.ToDictionary(k => k.Key, k => k.Value.Select(x => x * f).ToArray());
            return new CaseResult {
                Case = r.Case, Envelope = r.Envelope,
                Diaph = sc(r.Diaph), Drift = r.Drift.ToDictionary(k => k.Key, k => k.Value * Math.Abs(f)),
                Base = r.Base.Select(x => x * f).ToArray(), FrameEnds = sc(r.FrameEnds), StoryShear = sc(r.StoryShear),
                JointU = sc(r.JointU), JointDrift = r.JointDrift.ToDictionary(k => k.Key, k => k.Value * Math.Abs(f)),
                U = r.U == null ? null : r.U.Select(x => x * f).ToArray(), Reactions = sc(r.Reactions), Applied = r.Applied.Select(x => x * f).ToArray()
            };
        }

        // ---------- wall25 (2800 §3-4-1-4) ----------
        static bool IsDual(string system) { return (system ?? "").Contains("دوگانه"); }

        // dual in either direction
        public bool Dual { get { return IsDual(S.SystemX) || IsDual(S.SystemY); } }

        // recomputes wall25 on the current model (the report line, Cols25 / Beams25 / Last25)
        public string Wall25Now() {
            // Clears earlier output first, so the early return below leaves no stale columns,
            // beams or checks behind.
            Cols25.Clear(); Beams25.Clear(); Last25 = null;
            if (!Dual || !M.Areas.Any(IsShearWall)) return null; // not dual or no shear wall: nothing to check
            Dm.Push();
            // A fresh dual-model analysis without the probes that Run installs. Wall25 only needs
            // base shears.
            Analysis an; Dictionary<string, CaseResult> dual = Analyze(ShellOpt(), out an);
            return Wall25(dual); // also fills Cols25/Beams25/Last25
        }

        /// <summary>
        /// Gets the dual-system base shear in each direction, analyses the frame alone with the
        /// walls made nearly stiffness-free, and scales each seismic case to Frame25Share of that
        /// shear. It then runs the normal member checks and lists the columns and beams that exceed
        /// their limits.
        /// </summary>
        string Wall25(Dictionary<string, CaseResult> dual) {
            bool x = IsDual(S.SystemX), y = IsDual(S.SystemY);
            if (!x && !y) return "wall25 (2800 §3-4-1-4): موضوعیت ندارد — the system is not dual in X («" + S.SystemX + "») or Y («" + S.SystemY + "»).";
            var statics = new[] { StaticSeismic(0, false), StaticSeismic(1, false) };
            var specs = new[] { Spectral(0, false), Spectral(1, false) };
            var vdual = new double[2];
            for (int i = 0; i < 2; i++) {
                // Prefers the static case whose pattern has no eccentricity (EccSign 0). Otherwise
                // it takes the first static case in that direction.
                var st = statics[i].FirstOrDefault(c => M.Seismic.Any(a => a.Pattern.Equals(c.Loads[0].Key, StringComparison.OrdinalIgnoreCase) && a.EccSign == 0)) ?? statics[i].FirstOrDefault();
                // Takes the spectral case with the shortest name, so one base case is picked out
                // of a family of named variants.
                var sp = specs[i].OrderBy(c => c.Name.Length).FirstOrDefault();
                CaseResult r;
                // V_dual is the larger absolute base shear of the chosen static and spectral case
                // in that direction. It stays 0 if neither was solved.
                if (st != null && dual.TryGetValue(st.Name, out r)) vdual[i] = Math.Max(vdual[i], Math.Abs(r.Base[i]));
                if (sp != null && dual.TryGetValue(sp.Name, out r)) vdual[i] = Math.Max(vdual[i], Math.Abs(r.Base[i]));
            }
            // the frame-only model: shear-wall modifiers ×0.001 (the last two kept),
            // restored after the analysis
            var saved = new Dictionary<Area, double[]>();
            // Saves the area's own modifier array, which may be null, and puts 0.001 on the first
            // eight entries. The last two come from the area or, failing that, its property.
            foreach (var a in M.Areas.Where(IsShearWall)) { saved[a] = a.Mod; var full = a.Mod ?? a.Prop.Mod; a.Mod = new[] { .001, .001, .001, .001, .001, .001, .001, .001, full[8], full[9] }; }
            Analysis an2;
            Dictionary<string, CaseResult> framed;
            try { framed = Analyze(ShellOpt(), out an2); }
            finally { foreach (var kv in saved) kv.Key.Mod = kv.Value; }
            // Starts from a copy of the frame-only results, so cases that are not rescaled below
            // (gravity and the like) go into the checks unchanged.
            var scaled = new Dictionary<string, CaseResult>(framed, StringComparer.OrdinalIgnoreCase);
            var note = new List<string>();
            for (int i = 0; i < 2; i++) {
                bool d = i == 0 ? x : y;
                foreach (var c in statics[i].Concat(specs[i])) {
                    CaseResult r; if (!framed.TryGetValue(c.Name, out r)) continue;
                    // In a dual direction, f = Frame25Share·V_dual/V_frame; with share 0.25,
                    // V_dual 5000 and V_frame 3000, f ≈ 0.417. A direction that is not dual gets
                    // 1e-6, which all but removes its seismic effect. A zero frame shear keeps f =
                    // 1.
                    double v = Math.Abs(r.Base[i]); double f = !d ? .000001 : (v > 0 ? S.Frame25Share * vdual[i] / v : 1);
                    scaled[c.Name] = Scaled(r, f);
                    note.Add(c.Name + " ×" + f.ToString(d ? "0.000" : "0e0", C));
                }
            }
            var chk = Checks.Run(an2, scaled, Cb, Dm, S);
            var roles = BeamRoles.FromModel(M);
            // a beam in a wall pier stiffens the wall and is not part of the 2800 check;
            // marked beams are left out too
            var skip = new HashSet<string>(roles.Beams.Where(b => b.InWall || b.Marked).Select(b => b.Name));
            // Beams labelled L followed by digits only are left out of the beam list.
            var lbl = new Regex(@"^L\d+$", RegexOptions.IgnoreCase);
            // Columns whose PMM ratio is above 1. The small tolerance keeps ratios that round to
            // exactly 1.0 off the list. The worst come first.
            var cols = chk.Pmm.Where(kv => kv.Value > 1 + 1e-9).OrderByDescending(kv => kv.Value).ToList();
            var beams = Dm.Beam.Keys.Where(f => !skip.Contains(f.Name) && !lbl.IsMatch(f.Label ?? ""))
                .Select(f => new { f, rho = chk.BeamRho.ContainsKey(f) ? chk.BeamRho[f] : 0, vt = chk.BeamShear.ContainsKey(f) ? chk.BeamShear[f] : 0 })
                .Where(x2 => x2.rho > 1 + 1e-9 || x2.vt > 1 + 1e-9).ToList();
            // The outputs are only set after the check succeeds, so a failure leaves the cleared
            // values from Wall25Now.
            Last25 = chk;
            Cols25 = cols.Select(kv => kv.Key).ToList(); Beams25 = beams.Select(x2 => x2.f).ToList();
            foreach (var kv in cols) Csv.Add("wall25-column," + kv.Key.Story + "," + kv.Key.Label + ",PMM,," + kv.Value.ToString("0.000", C) + "," + Dm.Col[kv.Key].Name);
            foreach (var x2 in beams) Csv.Add("wall25-beam," + x2.f.Story + "," + x2.f.Label + ",rho/rhomax|V+T,," + x2.rho.ToString("0.000", C) + "|" + x2.vt.ToString("0.000", C) + "," + Dm.Beam[x2.f].Name);
            return "wall25 (2800 §3-4-1-4, dual in " + (x && y ? "X and Y" : x ? "X only" : "Y only") + "): V_dual X/Y " + vdual[0].ToString("0", C) + "/" + vdual[1].ToString("0", C) + " kN → " + (S.Frame25Share * 100).ToString("0", C) + " % on the frame alone (walls 0.001; " + string.Join(", ", note) + "). Frame over the limit: " + cols.Count + " columns (PMM > 1.0" + (cols.Count > 0 ? ": " + string.Join(", ", cols.Take(12).Select(kv => kv.Key.Label + "/" + kv.Key.Story + " " + kv.Value.ToString("0.00", C))) + (cols.Count > 12 ? " …" : "") : "") + "), " + beams.Count + " beams (ρ > ρmax or V+T limit" + (beams.Count > 0 ? ": " + string.Join(", ", beams.Take(12).Select(x2 => x2.f.Label + "/" + x2.f.Story)) + (beams.Count > 12 ? " …" : "") : "") + "; " + skip.Count + " in-wall / NONE / B1 beams left out). `design` grows these members (Optimizer.GrowForWall25), as the plugin upgrades them; `check` / `walls` only report.";
        }

        // ---------- shearwall50 ----------
        // the per-pier results of the 50 % wall check
        public class Pier50 {
            public string Label, Story;
            /// <summary>
            /// Zb is used to order piers from the top story down.
            /// </summary>
            public double Zb, T;    // the pier's lower edge height and thickness (m)
            public double Rho;      // required ρ, +∞ where 4 % is not enough
            public double VRatio;   // V / Vmax = V / (0.75 · 0.83√f′c · Acv)
            public List<Area> Areas;
            /// <summary>
            /// The small tolerance on VRatio keeps a ratio of exactly 1.0 from counting as a
            /// failure.
            /// </summary>
            public bool Fails { get { return double.IsInfinity(Rho) || VRatio > 1 + 1e-9; } }
            public string Why { get { return (double.IsInfinity(Rho) ? "ρ > 4 %" : "ρ " + (Rho * 100).ToString("0.00", C) + " %") + ", V/Vmax " + VRatio.ToString("0.00", C); } }
        }
        /// <summary>
        /// Runs only the 50 % check, with its own dual analysis and S22 probes set up the same way
        /// as in Run. It returns Piers50, which stays empty when the model has no shear wall.
        /// </summary>
        public List<Pier50> Check50() {
            Piers50.Clear();
            if (!M.Areas.Any(IsShearWall)) return Piers50;
            var probes = new Dictionary<string, ShellElement>();
            Analysis an; var res = Analyze(ShellOpt(), out an, a => {
                int i = 0;
                foreach (var k in a.Shells.Where(x => !x.Floor && IsShearWall(x.Obj))) {
                    string key = "S22:" + (i++);
                    var el = k;
                    probes[key] = el;
                    a.Extra[key] = u => el.StressAlong(a.ShellDisp(u, el), new[] { 0.0, 0.0, 1.0 });
                }
            });
            LastWall50 = Wall50(an, res, probes);
            return Piers50;
        }

        // the wall reinforcement on the 50 % model: uniform reinforcement of
        // ρ 0.25 … 4 %, the pier's own f′c, fy the largest of the column sections
        // (400 MPa without any), V/Vmax = V / (0.75 · 0.83√f′c · 0.8 L · t)
        string Wall50(Analysis an0, Dictionary<string, CaseResult> res0, Dictionary<string, ShellElement> probes) {
            // Resets the outputs of an earlier call before anything else, so the fields always
            // describe this call.
            Piers50.Clear(); PDeltaNote = null; Analyses50 = 0;
            // A null setting is treated as automatic. Text that starts with "crack" or "intact",
            // or contains one of the other recognised markers, forces the state; anything else
            // selects the automatic rule.
            var crackMode = (S.WallCrackMode ?? "auto").ToLowerInvariant();
            bool crack; string method;
            if (crackMode.StartsWith("crack") || crackMode.Contains("ترک\u200Cخورده") || crackMode.Contains("ترک خورده")) { crack = true; method = "cracked (form)"; }
            else if (crackMode.StartsWith("intact") || crackMode.Contains("سالم")) { crack = false; method = "intact (form)"; }
            else {
                // automatic: the largest |S22| of the wall probes over the cases and
                // combos against the wall shear capacity
                double worst = 0; string where = "";
                foreach (var pr in probes) {
                    // The probe values stored by the hook are read from each result's FrameEnds
                    // under the "X:" prefix.
                    string key = "X:" + pr.Key;
                    foreach (var r in res0.Values) {
                        double[] v; if (!r.FrameEnds.TryGetValue(key, out v)) continue;
                        // A probe can hold several values per result; the largest absolute one
                        // counts.
                        double b = v.Max(z => Math.Abs(z));
                        if (b > worst) { worst = b; where = pr.Value.Obj.Label + "/" + pr.Value.Obj.Story + " " + r.Case; }
                    }
                    foreach (var c in Cb.All.Keys)
                        foreach (var row in Cb.Rows(c, cs => { CaseResult r2; double[] v2; if (!res0.TryGetValue(cs, out r2) || !r2.FrameEnds.TryGetValue(key, out v2)) return null; return Tuple.Create(v2, r2.Envelope); }, 8)) {
                            double b = row.Max(z => Math.Abs(z));
                            if (b > worst) { worst = b; where = pr.Value.Obj.Label + "/" + pr.Value.Obj.Story + " " + c; }
                        }
                }
                // Dividing by 1000 puts the probe stress in MPa for the comparison with
                // WallShearCapacity. A maximum above the capacity selects the cracked state.
                crack = worst / 1000.0 > S.WallShearCapacity;
                method = "automatic: largest |S22| " + (worst / 1000).ToString("0.00", C) + " MPa (" + where + ") " + (crack ? ">" : "≤") + " " + S.WallShearCapacity.ToString("0.##", C) + " MPa → " + (crack ? "cracked" : "intact");
            }
            // Cracked walls and the columns on them get 0.35 of their stiffness, intact ones 0.7.
            double kWall = crack ? 0.35 : 0.7;
            // phase 1: frames hinged, columns and walls weakened
            var roles = BeamRoles.FromModel(M);
            // Beams in a wall or marked beams keep their end fixity.
            var keep = new HashSet<string>(roles.Beams.Where(b => b.InWall || b.Marked).Select(b => b.Name));
            // Every joint of a shear-wall area. A column touching one of these at either end
            // counts as standing on a wall.
            var wallJoints = new HashSet<Joint>(M.Areas.Where(IsShearWall).SelectMany(a => a.Points));
            var savedRel = new Dictionary<Frame, bool[][]>();
            var savedMod = new Dictionary<Frame, double[]>();
            var savedArea = new Dictionary<Area, double[]>();
            int nHinged = 0, nKeep = 0, nOnWall = 0, nBlocks = 0;
            foreach (var f in M.Frames) {
                if (f.IsLink) continue;
                // Frames whose section name contains NOUN are counted and neither hinged nor
                // listed as kept. Being a column still gets them new modifiers below.
                if (f.Sec != null && (f.Sec.Name ?? "").ToUpperInvariant().Contains("NOUN")) nBlocks++;
                else if (keep.Contains(f.Name)) nKeep++;
                else {
                    // The release arrays are cloned before they are changed, so the finally block
                    // can put back the original values.
                    savedRel[f] = new[] { (bool[])f.RelI.Clone(), (bool[])f.RelJ.Clone() };
                    f.RelI[4] = f.RelI[5] = true; f.RelJ[3] = f.RelJ[4] = f.RelJ[5] = true; nHinged++;
                }
                if (f.IsColumn) {
                    var onWall = wallJoints.Contains(f.I) || wallJoints.Contains(f.J); if (onWall) nOnWall++;
                    double mc = onWall ? kWall : 0.001;
                    savedMod[f] = f.Mod;
                    // Only the two bending entries change. Columns on walls get kWall, all other
                    // columns 0.001, so lateral load goes to the walls.
                    f.Mod = new[] { 1.0, 1.0, 1.0, 1.0, mc, mc, 1.0, 1.0 };
                }
            }
            foreach (var area in M.Areas.Where(IsShearWall)) {
                savedArea[area] = area.Mod;
                // kWall on every entry except the third and the last four, which are set to 1.
                area.Mod = new[] { kWall, kWall, 1.0, kWall, kWall, kWall, 1.0, 1.0, 1.0, 1.0 };
            }
            // joints left without stiffness by the hinging are held
            // (Skyline.FixMechanisms), the switch restored afterwards
            int fixedN = 0;
            // The global switch is saved first and restored in finally, so other analyses run with
            // their earlier setting.
            bool prevFix = Skyline.FixMechanisms; Skyline.FixMechanisms = true;
            Analysis an; Dictionary<string, CaseResult> res;
            try {
                res = Analyze(ShellOpt(), out an);
                // The number of degrees of freedom the solver had to hold because the hinging left
                // them without stiffness. It is reported when above zero.
                fixedN = an.K.Fixed;
                // Runs only when the analysis did P-Delta. A second run without it shows whether
                // the P-Delta amplification has become unrealistic.
                if (an.PDeltaN != null && an.PDeltaN.Count > 0) { // compare with a run without P-Delta
                    var fo = ShellOpt(); fo.PDelta = false;
                    Analysis an9; var res9 = Analyze(fo, out an9);
                    Analyses50++;
                    double worstF = 1; string worstC = "";
                    foreach (var c in StaticSeismic(0, false).Concat(StaticSeismic(1, false))) {
                        // Direction of the case's seismic pattern. StaticSeismic only returns
                        // cases that have such a pattern, so First finds one.
                        int d = M.Seismic.First(a => a.Pattern.Equals(c.Loads[0].Key, StringComparison.OrdinalIgnoreCase)).Dir;
                        CaseResult withPd, noPd;
                        if (!res.TryGetValue(c.Name, out withPd) || !res9.TryGetValue(c.Name, out noPd) || noPd.Diaph.Count == 0) continue;
                        // Takes the diaphragm with the largest displacement in the load direction
                        // in the run without P-Delta. Its displacement in the P-Delta run gives
                        // the amplification.
                        var big = noPd.Diaph.OrderByDescending(k => Math.Abs(k.Value[d])).First(); double dA = Math.Abs(big.Value[d]);
                        if (dA < 1e-9) continue;
                        double[] dB; if (!withPd.Diaph.TryGetValue(big.Key, out dB)) continue;
                        // A negative ratio means the P-Delta run moves the other way, which is
                        // beyond buckling. Its worstF goes negative and the loop stops. Otherwise
                        // worstF keeps the largest ratio; 20 mm without and 50 mm with P-Delta
                        // gives 2.5.
                        double ra = dB[d] / big.Value[d];
                        if (ra < 0 || ra > worstF) { worstF = ra < 0 ? ra : Math.Max(worstF, ra); worstC = c.Name + " " + big.Key; if (ra < 0) break; }
                    }
                    // An amplification above 2, or a reversal, throws away the P-Delta results and
                    // uses the linear run together with its own held-DOF count.
                    if (worstF < 0 || worstF > 2) {
                        PDeltaNote = "P-Delta past buckling in the 50 % model (" + worstC + ": displacement × " + worstF.ToString("0.00", C) + " of the linear one) → analysed without P-Delta";
                        res = res9; an = an9; fixedN = an9.K.Fixed;
                    } else PDeltaNote = "P-Delta amplification of the 50 % model ≤ " + worstF.ToString("0.00", C);
                }
            } finally {
                // All releases and modifiers are restored here, even when an analysis throws.
                // Every result used below comes from the weakened model, while the model itself is
                // back to its original state.
                Skyline.FixMechanisms = prevFix;
                foreach (var kv in savedRel) { kv.Key.RelI = kv.Value[0]; kv.Key.RelJ = kv.Value[1]; }
                foreach (var kv in savedMod) kv.Key.Mod = kv.Value;
                foreach (var kv in savedArea) kv.Key.Mod = kv.Value;
            }
            // the seismic cases scaled by Wall50Percent
            var cases = StaticSeismic(0, false).Concat(StaticSeismic(1, false)).Concat(Spectral(0, true)).Concat(Spectral(1, true)).Select(c => c.Name).Distinct().ToList();
            // Every force and displacement of these cases is multiplied by Wall50Percent before
            // the pier checks.
            foreach (var cn in cases) { CaseResult r; if (res.TryGetValue(cn, out r)) res[cn] = Scaled(r, S.Wall50Percent); }
            var info = PierInfos(an);
            var combos = WallCombos();
            // Takes the largest fy of all column sections, or 400 when there are none.
            double fy = Dm.Col.Values.Select(s => s.Fy).DefaultIfEmpty(400).Max();
            var notes = new List<string>(); int nPiers = 0, nviol = 0;
            // Same order and skip rules as Boundary. Piers without usable geometry or f′c are left
            // out of nPiers.
            foreach (var p in an.PierDefs.Where(x => !RW(x.Label)).OrderBy(x => x.Label).ThenByDescending(x => x.Zb)) {
                PierInfo pi; if (!info.TryGetValue(p.Label + "|" + p.Story, out pi) || pi.L <= 0 || pi.t <= 0 || pi.Fc <= 0) continue;
                var rows = new List<double[]>();
                for (int e = 0; e < 2; e++) rows.AddRange(PierRows(res, p, e, pi.Angle, combos));
                // A pier with no force rows in these combos is skipped and not counted in nPiers.
                if (rows.Count == 0) continue;
                nPiers++;
                double Lmm = pi.L * 1000, tmm = pi.t * 1000;
                // About one bar every 250 mm per face, and at least 2. L = 3000 mm gives 13 bars
                // per face, 26 in total.
                int perFace = Math.Max(2, (int)Math.Round(Lmm / 250.0) + 1);
                Func<double, double> ratio = rho => Pmm3D.Ratio(new ColSec {
                    H = Lmm, B = tmm, Edge = 60, N3 = 2, N2 = perFace, NBars = 2 * perFace,
                    BarArea = rho * Lmm * tmm / (2 * perFace), Fc = pi.Fc, Fy = fy
                }, rows.Select(r => new[] { -r[0] * 1000, Math.Abs(r[5]) * 1e6, Math.Abs(r[4]) * 1e6 })); // N(+c), M3, M2
                const double rhoMin = .0025, rhoMax = .04;
                double need;
                // Keeps the minimum ρ if it already passes, and gives +∞ if even 4 % fails.
                // Otherwise it bisects and assumes the PMM ratio falls as ρ rises.
                if (ratio(rhoMin) <= 1) need = rhoMin;
                else if (ratio(rhoMax) > 1) need = double.PositiveInfinity;
                else { double lo = rhoMin, hi = rhoMax; for (int i = 0; i < 20; i++) { double m = (lo + hi) / 2; if (ratio(m) > 1) lo = m; else hi = m; } need = hi; }
                double vMax = rows.Max(r => Math.Abs(r[1])); // V2 — the in-plane shear of the wall
                // For f′c 30, L 3000 and t 250 this gives 0.6225·5.477·600000 N ≈ 2046 kN.
                double cap = 0.75 * 0.83 * Math.Sqrt(pi.Fc) * Lmm * 0.8 * tmm / 1000; // Acv = 0.8 L × thickness, N → kN
                double ratioV = vMax / cap;
                // Counts piers where the ρ search failed or the shear ratio is above 1.
                if (double.IsInfinity(need) || ratioV > 1) nviol++;
                Piers50.Add(new Pier50 { Label = p.Label, Story = p.Story, Zb = p.Zb, T = pi.t, Rho = need, VRatio = ratioV,
                                         Areas = p.Els.Select(x => x.Obj).Distinct().ToList() });
                // The CSV reports the largest compression and the largest |M3| over all rows of
                // the pier. These can come from different combos.
                double pmax = rows.Max(r => -r[0]), mmax = rows.Max(r => Math.Abs(r[5]));
                Csv.Add("wall50," + (p.Story + "," + p.Label) + ",rho_req|V/Vmax,," + (double.IsInfinity(need) ? ">0.04" : need.ToString("0.0000", C)) + "|" + ratioV.ToString("0.00", C) + ",Pu " + pmax.ToString("0", C) + " Mu3 " + mmax.ToString("0", C));
                notes.Add(p.Label + "/" + p.Story + " ρ " + (double.IsInfinity(need) ? "> 4 %" : (need * 100).ToString("0.00", C) + " %") + ", V/Vmax " + ratioV.ToString("0.00", C));
            }
            return "shearwall50 (phase 1 model: " + nHinged + " frames hinged TJ M2 M3, " + nBlocks + " NOUN and " + nKeep + " in-wall / NONE / B1 kept, " + nOnWall + " columns on walls at I×" + kWall.ToString("0.##", C) + " and the rest ×0.001, walls ×" + kWall.ToString("0.##", C) + "; seismic ×" + S.Wall50Percent.ToString("0.##", C) + " on " + cases.Count + " cases; " + method + (PDeltaNote != null ? "; " + PDeltaNote : "") + (fixedN > 0 ? "; " + fixedN + " DOFs without stiffness held" : "") + "). Phase 2 is ETABS's own wall design (manual) — here the uniform reinforcement the 50 % forces need (our PMM, f'c of the pier, fy " + fy.ToString("0", C) + " MPa, ρ 0.25 … 4 %) and V ÷ 0.75·0.83√f'c·Acv: " + nviol + " of " + nPiers + " piers over a limit (ρ > 4 % or shear)" + (notes.Count > 0 ? " — " + string.Join("; ", notes) : "") + ".";
        }

    }
}
