using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver.Design
{
    // Standard 2800 §3-3-2 redundancy factor ρ, evaluated per horizontal direction (k = 0: X, k = 1: Y).
    //
    // For each direction the storeys that carry a large share of the shear are checked: the storey strength
    // lost when one frame beam or one slender wall is removed, the torsional irregularity now and after such
    // a removal, and the number of bays on either side of the centre of mass.  If the conditions hold ρ = 1,
    // otherwise ρ stays at the required value.
    public class Rho
    {
        public const double StrengthLimit = 0.35;   // storey shear share and strength loss limit
        public const double ExtremeTir = 1.4;       // ratio > 1.4 is extreme torsional irregularity
        public const double ParallelCos = 0.7071;   // member axis parallel to the seismic direction


        private readonly StructuralModel M;
        private readonly DesignModel D;
        private readonly Checks Ck;
        private readonly Spec S;

        /// <summary>
        /// Columns by top joint (J); _colBot holds columns by bottom joint (I).
        /// </summary>
        private readonly Dictionary<Joint, List<Frame>> _colTop = new Dictionary<Joint, List<Frame>>();
        private readonly Dictionary<Joint, List<Frame>> _colBot = new Dictionary<Joint, List<Frame>>();
        private readonly Dictionary<Joint, List<Frame>> _beamsAt = new Dictionary<Joint, List<Frame>>();
        // moment capacity of a column: [about one local axis, about the other]
        private readonly Dictionary<Frame, double[]> _mnCol = new Dictionary<Frame, double[]>();
        // beam moment capacity: end I top, end I bottom, end J top, end J bottom
        private readonly Dictionary<Frame, double[]> _mnBeam = new Dictionary<Frame, double[]>();
        public readonly List<Wall> Walls = new List<Wall>();

        /// <summary>
        /// Storey height by name, compared without case.
        /// </summary>
        private readonly Dictionary<string, double> _height = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public Rho(StructuralModel m, DesignModel d, Checks ck, Spec s, Dictionary<string, CaseResult> res)
        {
            M = m; D = d; Ck = ck; S = s;
            // The lowest storey gets height 0. Its walls therefore never count as removable (h/l =
            // 0) and add no bays.
            foreach (var k in M.Stories.Select((st, i) => new { st.Name, H = i == 0 ? 0.0 : M.Stories[i].Elev - M.Stories[i - 1].Elev }))
                _height[k.Name] = k.H;

            ReadWalls();

            foreach (var k in D.Col.Keys) { Add(_colTop, k.J, k); Add(_colBot, k.I, k); }
            foreach (var k in D.Beam.Keys) { Add(_beamsAt, k.I, k); Add(_beamsAt, k.J, k); }

            // Dead and 0.5 × Live under the same pattern.
            var wDead = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Only single-load linear static cases qualify. A pattern type matching both "Dead"
            // and "Live" counts as dead.
            foreach (var c in M.Cases.Values.Where(c => c.Type == "Linear Static" && c.Loads.Count == 1))
                if (M.PatternType.TryGetValue(c.Loads[0].Key, out var pt))
                {
                    if (pt.IndexOf("Dead", StringComparison.OrdinalIgnoreCase) >= 0) wDead[c.Name] = c.Loads[0].Value;
                    else if (pt.IndexOf("Live", StringComparison.OrdinalIgnoreCase) >= 0) wDead[c.Name] = 0.5 * c.Loads[0].Value;
                }

            foreach (var kv in d.Col)
            {
                double axial = 0;
                foreach (var w in wDead)
                    if (res.TryGetValue(w.Key, out var rr) && rr.FrameEnds.TryGetValue(kv.Key.Name + "|0", out var end))
                        axial += -end[0] * 1000.0 * w.Value;           // × 1000, compression positive
                // Column capacities depend on the gravity axial force, so wDead must be filled
                // before this loop.
                _mnCol[kv.Key] = new[] { Capacity.MnAxis(kv.Value, axial, true), Capacity.MnAxis(kv.Value, axial, false) };
            }
            foreach (var kv in d.Beam)
                if (ck.BeamAs.TryGetValue(kv.Key, out var a))
                {
                    var b = kv.Value;
                    double dTop = b.H - b.CoverTop, dBot = b.H - b.CoverBot;
                    _mnBeam[kv.Key] = new[] { Capacity.BeamMn(a[0], b.B, dTop, b.Fc, b.Fy), Capacity.BeamMn(a[2], b.B, dBot, b.Fc, b.Fy),
                                              Capacity.BeamMn(a[1], b.B, dTop, b.Fc, b.Fy), Capacity.BeamMn(a[3], b.B, dBot, b.Fc, b.Fy) };
                }
        }

        private static void Add(Dictionary<Joint, List<Frame>> d, Joint j, Frame f) { if (!d.TryGetValue(j, out var l)) d[j] = l = new List<Frame>(); l.Add(f); }
        public const double WallRhoT = 0.0025;             // pier-core minimum reinforcement ratio
        public const double WallFactor = 0.001;            // modifier of a removed wall core


        private bool IsDrift(string pattern)
        {
            return M.PatternType.TryGetValue(pattern, out var pt)
                   && pt.IndexOf("Drift", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ReadWalls()
        {
            var byWall = new Dictionary<string, Wall>();
            foreach (var a in M.Areas.Where(x => x.Kind == "Wall" && x.Points.Count >= 3))
            {
                double zmin = a.Points.Min(p => p.Z), zmax = a.Points.Max(p => p.Z);
                // Footing points lie within 0.001 of the lowest Z; an area with fewer than two has
                // no plan line.
                var foot = a.Points.Where(p => p.Z < zmin + 0.001).ToList();
                if (foot.Count < 2) continue;
                // the two footing points farthest apart give the wall's plan line
                Joint p1 = null, p2 = null; double dmax = -1;
                for (int u = 0; u < foot.Count; u++)
                    for (int v = u + 1; v < foot.Count; v++)
                    {
                        double d = Math.Sqrt(Math.Pow(foot[u].X - foot[v].X, 2) + Math.Pow(foot[u].Y - foot[v].Y, 2));
                        if (d > dmax) { dmax = d; p1 = foot[u]; p2 = foot[v]; }
                    }

                bool named = !string.IsNullOrEmpty(a.Pier) && a.Pier != "None";
                var part = new Panel
                {
                    Prop = a.Prop != null ? a.Prop.Name : "",
                    PierName = named ? a.Pier : "",
                    X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y, Zb = zmin, Zt = zmax
                };
                part.Areas.Add(a);

                // One wall per storey and pier; an area without a pier is a wall of its own.
                string key = a.Story + "|" + (named ? "P:" + a.Pier : "A:" + a.Name);
                if (!byWall.TryGetValue(key, out var w)) { byWall[key] = w = new Wall { Story = a.Story, Label = named ? a.Pier : a.Label }; Walls.Add(w); }
                // A panel overlapping an existing one on the same line extends it; otherwise it
                // starts a new one. Every wall therefore has at least one panel.
                if (!Merge(w.Panels, part)) w.Panels.Add(part);
            }

            // The first beam's positive Fy stands in for the wall steel; 400 is used when no beam
            // has one.
            double fy = D.Beam.Values.Select(b => b.Fy).FirstOrDefault(v => v > 0);
            if (fy <= 0) fy = 400;

            foreach (var w in Walls)
                foreach (var p in w.Panels)
                {
                    var t = p.Areas[0].Prop;
                    if (t == null || t.Thickness <= 0)
                    {
                        // Flag the panel rather than silently dropping it.
                        p.Issue = "wall section unknown";
                        continue;
                    }
                    if (t.Mat == null || !D.MatFc.TryGetValue(t.Mat, out var f) || f <= 0)
                    {
                        p.Issue = "wall material not concrete";
                        continue;
                    }
                    // Thickness × 1000 gives mm. The membrane thickness is preferred when set.
                    p.T = (t.MembraneThickness > 0 ? t.MembraneThickness : t.Thickness) * 1000;
                    p.Fc = f;

                    // A pier has one height: the full height over all its panels.
                    double hwall = Math.Max(0, p.Zt - p.Zb);
                    if (!string.IsNullOrEmpty(p.PierName))
                    {
                        // The pier height spans every panel carrying that pier name, in every
                        // storey.
                        var pane = Walls.SelectMany(x => x.Panels).Where(q => q.PierName == p.PierName).ToList();
                        hwall = pane.Max(q => q.Zt) - pane.Min(q => q.Zb);
                    }
                    double hw = p.Length <= 0 ? 0 : hwall / p.Length;
                    // co falls linearly from 0.25 at hw 1.5 to 0.17 at hw 2.0. For hw 1.75, co =
                    // 0.21.
                    double co = hw <= 1.5 ? 0.25 : hw >= 2.0 ? 0.17 : 0.25 - (hw - 1.5) / 0.5 * 0.08;
                    // With T = 250 mm and Length = 3 m, ac = 750 000 mm².
                    double ac = p.T * p.Length * 1000;                          // mm²
                    // the lower of the concrete-plus-steel term and the upper limit
                    p.Vn = Math.Min(ac * (co * Math.Sqrt(f) + WallRhoT * fy), 0.66 * ac * Math.Sqrt(f));  // N
                }
        }


        // Two wall meshes of the same wall line and section, collinear and overlapping, are one wall.
        private static bool Merge(List<Panel> panels, Panel w)
        {
            foreach (var p in panels)
            {
                // Panels merge only when the section name is the same string.
                if (p.Prop != w.Prop) continue;
                double lp = p.Length, lw = w.Length;
                // A zero-length panel has no direction, so it never merges.
                if (lp <= 0 || lw <= 0) continue;
                double tol = 0.01 * Math.Max(lp, lw);
                double u1 = (p.X2 - p.X1) / lp, v1 = (p.Y2 - p.Y1) / lp;
                // parallel, then on the same line
                if (Math.Abs(u1 * (w.Y2 - w.Y1) / lw - v1 * (w.X2 - w.X1) / lw) > 0.0175) continue;   // 1°
                // Perpendicular distance of w's start from p's line must be within 1 % of the
                // longer panel.
                if (Math.Abs(-(w.X1 - p.X1) * v1 + (w.Y1 - p.Y1) * u1) > tol) continue;
                // e1 and e2 are w's end points projected onto p's axis, measured from p's start.
                double e1 = (w.X1 - p.X1) * u1 + (w.Y1 - p.Y1) * v1;
                double e2 = (w.X2 - p.X1) * u1 + (w.Y2 - p.Y1) * v1;
                // A gap of more than tol beyond either end of p means no overlap along the line.
                if (Math.Min(e1, e2) > lp + tol || Math.Max(e1, e2) < -tol) continue;
                if (w.Zb > p.Zt + tol || w.Zt < p.Zb - tol) continue;

                // Union of both spans in p's axis coordinates, with p.X1 at 0: lo ≤ 0 and hi ≥ lp
                // always. For lp = 4, e1 = 3, e2 = 6 this gives lo = 0 and hi = 6, so the merged
                // panel is 6 long.
                double lo = Math.Min(0, Math.Min(e1, e2)), hi = Math.Max(lp, Math.Max(e1, e2));
                // X1/Y1 are shifted first and X2/Y2 are rebuilt from the new start, so the order
                // of these assignments matters.
                p.X1 += u1 * lo; p.Y1 += v1 * lo; p.X2 = p.X1 + u1 * (hi - lo);
                p.Y2 = p.Y1 + v1 * (hi - lo);
                p.Zb = Math.Min(p.Zb, w.Zb); p.Zt = Math.Max(p.Zt, w.Zt);
                p.Areas.AddRange(w.Areas);
                return true;
            }
            return false;
        }


        // Walls as removal targets: retaining walls are skipped, and only walls with
        // storey height / length > 1 in direction k are kept.
        private IEnumerable<Wall> RemovableWalls(int k)
        {
            foreach (var w in Walls)
            {
                if (w.Retaining) continue;
                double l = w.LengthAlong(k);
                if (l <= 0 || !_height.TryGetValue(w.Story, out var h)) continue;
                // Squat walls are not removal targets. For example, h = 3 and l = 2 gives 1.5, so
                // the wall is kept.
                if (h / l <= 1.0) continue;
                yield return w;
            }
        }


        // Component along and across direction k (0: X, 1: Y).
        private static double Along(int k, double dx, double dy) { return k == 0 ? dx : dy; }
        private static double Across(int k, double dx, double dy) { return k == 0 ? dy : dx; }
        private static double Cos(int k, Frame b)
        {
            double dx = b.J.X - b.I.X, dy = b.J.Y - b.I.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length member has no direction and gives 0.
            return len < 1e-9 ? 0 : Math.Abs(Along(k, dx, dy)) / len;
        }
        private bool ColumnJoint(Joint j) { return _colTop.ContainsKey(j) || _colBot.ContainsKey(j); }
        private static bool Rel(Frame b, bool i) { var set = i ? b.RelI : b.RelJ; return set[4] || set[5]; }   // M22/M33

        private double ColMn(Frame c, int k)
        {
            var ex = new double[3];
            var ey = new double[3];
            var ez = new double[3];
            FrameElement.LocalAxes(c, ex, ey, ez);
            // comp is the share of local axis 2 lying along direction k.
            double comp = Math.Abs(k == 0 ? ey[0] : ey[1]);
            double weak = Math.Sqrt(Math.Max(0, 1 - comp * comp));
            // Every column in D.Col has an entry, filled by the constructor; any other column
            // would throw here.
            var m = _mnCol[c];
            // Elliptical interaction: 1/M² = (comp/M0)² + (weak/M1)². With comp = weak = 0.7071
            // and M0 = M1 = 100, inv = 1e-4 and the result is 100. A zero capacity along a loaded
            // axis adds 1e30, which drives the result to about zero.
            double inv = (m[0] > 0 ? comp * comp / (m[0] * m[0]) : comp > 1e-6 ? 1e30 : 0)
                       + (m[1] > 0 ? weak * weak / (m[1] * m[1]) : weak > 1e-6 ? 1e30 : 0);
            return inv > 0 ? 1 / Math.Sqrt(inv) : 0;
        }


        // estimated beam capacity available to one column end
        private double JointBeams(Joint j, int k, int sense, Frame removed)
        {
            if (!_beamsAt.TryGetValue(j, out var bs)) return 0;
            double sum = 0;
            foreach (var b in bs)
            {
                // The removed beam and sloping beams give nothing to the joint.
                if (ReferenceEquals(b, removed) || Math.Abs(b.I.Z - b.J.Z) > 0.01) continue;
                bool atI = ReferenceEquals(b.I, j);
                if (Rel(b, atI)) continue;
                if (!_mnBeam.TryGetValue(b, out var m)) continue;
                double d = Along(k, b.J.X - b.I.X, b.J.Y - b.I.Y);
                bool otherSense = (atI ? d > 0 : d < 0);          // beam pointing away from j
                bool same = (sense > 0) == otherSense;
                // When the sway sense matches the beam's direction away from j, the bottom
                // capacity of that end is used, otherwise the top. The capacity is then projected
                // onto k by Cos.
                sum += (atI ? (same ? m[1] : m[0]) : (same ? m[3] : m[2])) * Cos(k, b);
            }
            return sum;
        }


        // storey strength, N, in direction k for one sense; a removed beam or wall is left out
        private double Strength(string story, int k, int sense, Frame removed, Wall removedWall = null)
        {
            double sum = 0;
            foreach (var c in D.Col.Keys.Where(x => x.Story == story))
            {
                double L = c.Length * 1000;
                if (L <= 0) continue;
                // A column continuing above shares the beam capacity at the joint, so only half
                // counts. The same rule applies at the base with mcb.
                double mct = _colBot.ContainsKey(c.J) ? 0.5 : 1;
                double mcb = _colTop.ContainsKey(c.I) ? 0.5 : 1;
                // Top end: the lesser of the column capacity and its share of the beams framing
                // in.
                double joint = Math.Min(ColMn(c, k), mct * JointBeams(c.J, k, sense, removed));
                // bottom end: a fixed base gives the full column capacity, a pinned base none
                var restI = c.I.Restraint;
                double bottom = restI[3] && restI[4] ? ColMn(c, k)
                    : restI[0] || restI[1] ? 0.0
                    : Math.Min(ColMn(c, k), mcb * JointBeams(c.I, k, sense, removed));
                // Column shear is (top + bottom) / L with L in mm. For example, 200e6 and 100e6
                // over 3000 mm give 100 000.
                sum += (joint + bottom) / L;
            }
            foreach (var w in Walls.Where(x => x.Story == story))
                if (!ReferenceEquals(w, removedWall)) sum += w.V(k);
            return sum;
        }


        // level frame beams in direction k with a moment connection to a column at either end
        private IEnumerable<Frame> FrameBeams(int k)
        {
            // Cos > 0.01 admits almost any beam that is not perpendicular to k. A moment
            // connection to a column at one end is enough.
            return D.Beam.Keys.Where(b =>
                Math.Abs(b.I.Z - b.J.Z) < 0.01 && Cos(k, b) > 0.01 &&
                ((!Rel(b, true) && ColumnJoint(b.I)) || (!Rel(b, false) && ColumnJoint(b.J))));
        }


        // Torsional irregularity ratio in direction k over all eccentric seismic cases and storeys.
        // skipIgnored leaves out the storeys the specification marks as ignored.
        public static double TirOf(Analysis an, Dictionary<string, CaseResult> res, StructuralModel m, int k, Spec s, bool skipIgnored)
        {
            return Tir(an, res, m, k, s, out _, skipIgnored);
        }

        private static double Tir(Analysis an, Dictionary<string, CaseResult> res, StructuralModel m, int k, Spec s, out string at, bool skipIgnored = true)
        {
            double worst = 0; at = "";
            foreach (var ag in m.Seismic.Where(a => a.EccSign != 0 && a.Dir == k))
            {
                if (m.PatternType.TryGetValue(ag.Pattern, out var pt) && pt.IndexOf("Drift", StringComparison.OrdinalIgnoreCase) >= 0) continue;  // not a load case
                // Only the first single-load linear static case of the pattern is used.
                var c = m.Cases.Values.FirstOrDefault(x => x.Type == "Linear Static" && x.Loads.Count == 1 && x.Loads[0].Key.Equals(ag.Pattern, StringComparison.OrdinalIgnoreCase));
                if (c == null || !res.TryGetValue(c.Name, out var r)) continue;
                // Starts at 1 because the lowest storey only serves as the reference level below.
                for (int i = 1; i < m.Stories.Count; i++)
                {
                    var st = m.Stories[i]; var below = m.Stories[i - 1];
                    if (skipIgnored && s.IsIgnored(st.Name)) continue;
                    // joint of the storey below at the same X/Y
                    var atGrid = m.JointList.Where(j => an.Active[j.Index] && Math.Abs(j.Z - below.Elev) < 0.01 && r.JointU.ContainsKey(j.Name))
                                           .GroupBy(j => Math.Round(j.X, 2) + "_" + Math.Round(j.Y, 2))
                                           .ToDictionary(g => g.Key, g => g.First());
                    var d = new List<double>();
                    foreach (var j in m.JointList.Where(j => an.Active[j.Index] && Math.Abs(j.Z - st.Elev) < 0.01 && r.JointU.ContainsKey(j.Name)))
                    {
                        double below0 = 0;
                        // With no joint below at the same X/Y, the storey directly above the
                        // lowest level takes the absolute displacement (below0 = 0). Higher
                        // storeys skip that joint.
                        if (atGrid.TryGetValue(Math.Round(j.X, 2) + "_" + Math.Round(j.Y, 2), out var jb)) below0 = r.JointU[jb.Name][k];
                        else if (i > 1) continue;
                        d.Add(Math.Abs(r.JointU[j.Name][k] - below0));
                    }
                    if (d.Count < 2) continue;
                    // The mean is the average of the largest and smallest drift, so the ratio lies
                    // between 1 and 2. Drifts of 10 and 6 give mean 8 and ratio 1.25.
                    double mean = (d.Max() + d.Min()) / 2;
                    if (mean <= 1e-9) continue;                   // ~0, no drift
                    double ratio = d.Max() / mean;
                    if (ratio > worst) { worst = ratio; at = st.Name + " " + c.Name; }
                }
            }
            return worst;
        }

        public const double StrengthLimit4 = 0.33;         // ed.4: strength loss limit
        public const double IrregularTir4 = 1.2;
        public const int MinStories4 = 3;
        public const double MinHeight4 = 10.0;             // m

        public class Result
        {
            public string Dir;
            public bool Adequate;
            public double WorstReduction;
            public double TirNow, TirAfter;
            public double Rho = 1.0;
            public List<string> Reasons = new List<string>();
            public string WorstMember = "", WorstStory = "";
        }

        // analysis of the model as reanalysed after a removal
        public Analysis LastAnalysis;

        // requiredRho is the structure's ρ when the conditions are not met
        public List<Result> Evaluate(Analysis an, Dictionary<string, CaseResult> res, Func<Dictionary<string, CaseResult>> reanalyze, double requiredRho)
        {
            var list = new List<Result>();
            bool ed4 = S.Ed4;

            bool e = false;                  // "shall be regular in plan and not have a torsional irregularity"
            double f = ed4 ? StrengthLimit4 : StrengthLimit;
            string fLabel = ed4 ? "33 %" : "35 %";
            // ed. 4: fewer than 3 stories or under 10 m → ρ = 1 in both directions
            if (ed4 && S.RoofRead && (S.CountedStoryCount < MinStories4 || S.RoofHeight < MinHeight4))
            {
                foreach (var dir in new[] { "X", "Y" })
                    list.Add(new Result
                    {
                        Dir = dir,
                        Rho = 1.0,
                        Adequate = true,
                        Reasons = { string.Format(C, "2800 ed. 4 §3-3-2-3-a: {0} stories, H {1:0.00} m (fewer than 3 stories or under 10 m) → ρ = 1",
                            S.CountedStoryCount, S.RoofHeight) }
                    });
                return list;
            }
            // ed. 4: the bay count route applies only to a regular building with TIR ≤ 1.2 in both directions
            double tX = Tir(an, res, M, 0, S, out _), tY = Tir(an, res, M, 1, S, out _);
            e = ed4 && !S.IrregularBuilding && Math.Max(tX, tY) <= IrregularTir4;
            for (int k = 0; k < 2; k++)
            {
                var r = new Result { Dir = k == 0 ? "X" : "Y", Rho = requiredRho };
                list.Add(r);

                // An unknown wall section contributes no Vn, so ρ = 1 cannot be granted.
                var unknown = Walls.SelectMany(w => w.Panels).Where(p => p.Issue.Length > 0).Select(p => { var w = Walls.First(x => x.Panels.Contains(p)); return w.Label + "/" + w.Story + " (" + p.Issue + ")"; }).ToList();
                if (unknown.Count > 0) { r.Reasons.Add("walls without capacity, ρ = 1 not possible: " + string.Join(", ", unknown.Take(6))); continue; }

                // The story shears come from the non-eccentric, non-drift seismic pattern of
                // direction k.
                var auto = M.Seismic.FirstOrDefault(x => x.Dir == k && x.EccSign == 0 && !IsDrift(x.Pattern));
                var shearCase = auto == null ? null : M.Cases.Values.FirstOrDefault(c => c.Type == "Linear Static" && c.Loads.Count == 1
                                   && c.Loads[0].Key.Equals(auto.Pattern, StringComparison.OrdinalIgnoreCase));
                if (shearCase == null || !res.TryGetValue(shearCase.Name, out var rr) || rr.StoryShear.Count == 0)
                { r.Reasons.Add("no static seismic case for the story shears"); continue; }

                // Shear of each storey above the base: the sum of the storey entries at or above it.
                double baseElev = Environment.GetEnvironmentVariable("DELTA_RHO_BASE") == "0" ? double.NegativeInfinity
                                  : RoofStories.TopOfBase(M, S.BaseStory);
                var vst = new Dictionary<string, double>();
                foreach (var st in M.Stories)
                    if (st.Elev > baseElev + 1e-6)
                        vst[st.Name] = Math.Abs(rr.StoryShear.Where(kv => { var ss = M.StoryOf(kv.Key); return ss != null && ss.Elev >= st.Elev - 1e-6; }).Sum(kv => kv.Value[k]));
                if (vst.Count == 0) { r.Reasons.Add("no story above the base level"); continue; }
                double max = vst.Values.Max();

                // Storeys carrying more than 35 % of the largest shear, except the lowest storey.
                var qs = new HashSet<string>(vst.Where(kv => kv.Value > StrengthLimit * max
                                                         && M.StoryOf(kv.Key) != M.Stories[0]
                                                         && (!ed4 || !S.IsIgnored(kv.Key))).Select(kv => kv.Key));
                var d = new List<string>();

                r.TirNow = Tir(an, res, M, k, S, out var at);
                if (r.TirNow > ExtremeTir) d.Add((ed4 ? "ed. 4 §3-3-2-2-b" : "note 4") + ": extreme torsional irregularity now, TIR " + r.TirNow.ToString("0.000", C) + " (" + at + ")");

                // Bays on either side of the centre of mass of each storey.
                foreach (var sn in qs)
                {
                    // In ed. 4, bays are counted only on the regular-building route; break skips
                    // all storeys.
                    if (ed4 && !e) break;
                    // The heaviest diaphragm of the storey supplies the centre of mass.
                    var dia = an.Diaphs.Where(x => x.Story == sn).OrderByDescending(x => x.Mass).FirstOrDefault();
                    if (dia == null) { d.Add("story " + sn + ": no diaphragm / centre of mass"); continue; }
                    double minus = 0, plus = 0;
                    foreach (var b in D.Beam.Keys.Where(b => b.Story == sn && Math.Abs(b.I.Z - b.J.Z) < 0.01 && Cos(k, b) >= ParallelCos
                            && !Rel(b, true) && !Rel(b, false) && ColumnJoint(b.I) && ColumnJoint(b.J)))
                    {
                        // Multiplying by 1000 puts the ±1 mm band below in the same units as the
                        // coordinates × 1000.
                        double off = Across(k, (b.I.X + b.J.X) / 2 - dia.Xm, (b.I.Y + b.J.Y) / 2 - dia.Ym) * 1000;
                        // a beam within 1 mm of the CM counts for neither side
                        if (off < -1) minus++; else if (off > 1) plus++;
                    }
                    // a wall counts as bays by its length over the storey height
                    _height.TryGetValue(sn, out var sH);
                    foreach (var w in Walls.Where(x => x.Story == sn))
                    {
                        // Ed. 4 counts fractional bays, otherwise whole bays only. A 5 m wall in a
                        // 3 m storey gives 1.67 or 1.
                        double units = sH > 0 ? (ed4 ? w.LengthAlong(k) / sH : Math.Floor(w.LengthAlong(k) / sH)) : 0;
                        double off = Across(k, w.MidX - dia.Xm, w.MidY - dia.Ym) * 1000;
                        if (off < -1) minus += units; else if (off > 1) plus += units;
                    }
                    // at least two bays on each side
                    if (minus < 2 - 1e-9 || plus < 2 - 1e-9) d.Add((ed4 ? "ed. 4 §3-3-2-2-a" : "a") + ": story " + sn + " has " + minus.ToString("0.##", C) + " and " + plus.ToString("0.##", C) + " bays on the two sides of the CM");
                }

                // Ed. 4 route a decides on bays and current torsion alone, without removal checks.
                // Ed. 4 with e false falls through to the removal checks below.
                if (ed4 && e)
                {
                    r.Reasons.AddRange(d); r.Adequate = d.Count == 0;
                    if (r.Adequate) { r.Rho = 1.0; r.Reasons.Add("ed. 4 §3-3-2-2-a: regular in plan (form regular, TIR ≤ 1.2), two bays each side of the CM"); }
                    continue;
                }

                bool anyBeam = FrameBeams(k).Any(b => Cos(k, b) >= ParallelCos && qs.Contains(b.Story));
                bool anyWall = RemovableWalls(k).Any(w => qs.Contains(w.Story));
                // With nothing removable in the checked storeys, the result rests on bays and
                // current torsion only.
                if (!anyBeam && !anyWall) { r.Reasons.AddRange(d); r.Adequate = d.Count == 0;
                    if (r.Adequate) { r.Rho = 1.0; r.Reasons.Add(ed4 ? "ed. 4 §3-3-2-2-b: no removable member, no extreme torsion" : "note 2: only walls with h/l ≤ 1, two bays each side"); } continue; }

                // Storey strength in both senses before any removal.
                var baseArr = new Dictionary<string, double[]>();
                // Index 0 holds the +1 sense and index 1 the −1 sense; the removal loops use the
                // same mapping.
                foreach (var s in qs) baseArr[s] = new[] { Strength(s, k, 1, null), Strength(s, k, -1, null) };

                // Strength loss from removing each slender wall, then each frame beam.
                foreach (var w in RemovableWalls(k).Where(x => qs.Contains(x.Story)))
                    for (int sign = 0; sign < 2; sign++)
                    {
                        double b0 = baseArr[w.Story][sign];
                        double after = Strength(w.Story, k, sign == 0 ? 1 : -1, null, w);
                        // Relative loss. Going from 1000 to 600 is 0.40, which exceeds 0.35. A
                        // base strength of zero or less counts as no loss.
                        double red = b0 <= 0 ? 0 : 1 - after / b0;
                        if (red > r.WorstReduction) { r.WorstReduction = red; r.WorstMember = "wall " + w.Label + "/" + w.Story; r.WorstStory = w.Story; }
                    }
                foreach (var b in FrameBeams(k))
                {
                    var stories = new HashSet<string>();
                    // A beam affects the storeys of the columns whose top or bottom meets either
                    // end, that is, the storey below and the storey above.
                    foreach (var j in new[] { b.I, b.J })
                    {
                        if (_colTop.TryGetValue(j, out var cs)) foreach (var c in cs) stories.Add(c.Story);
                        if (_colBot.TryGetValue(j, out cs)) foreach (var c in cs) stories.Add(c.Story);
                    }
                    foreach (var s in stories.Where(qs.Contains))
                        for (int sign = 0; sign < 2; sign++)
                        {
                            double b0 = baseArr[s][sign];
                            double after = Strength(s, k, sign == 0 ? 1 : -1, b, null);
                            double red = b0 <= 0 ? 0 : 1 - after / b0;
                            if (red > r.WorstReduction) { r.WorstReduction = red; r.WorstMember = b.Label + "/" + b.Story; r.WorstStory = s; }
                        }
                }

                if (r.WorstReduction > f)
                    d.Add((ed4 ? "ed. 4 §3-3-2-2-b" : "b") + ": removing " + r.WorstMember + " cuts story " + r.WorstStory + " by " + (r.WorstReduction * 100).ToString("0.0", C) + " % > " + fLabel);

                // Torsional irregularity after a removal, from a reanalysis of the model.
                if (d.Count == 0 && reanalyze != null)
                {
                    // On each side of the CM, the beam with the largest capacity × offset has its end
                    // moments released.
                    foreach (int side in new[] { -1, 1 })
                    {
                        Frame worstB = null; double worstMom = 0;
                        foreach (var b in FrameBeams(k).Where(b => qs.Contains(b.Story) && Cos(k, b) >= ParallelCos))
                        {
                            var dia = an.Diaphs.Where(x => x.Story == b.Story).OrderByDescending(x => x.Mass).FirstOrDefault();
                            if (dia == null) continue;
                            double off = Across(k, (b.I.X + b.J.X) / 2 - dia.Xm, (b.I.Y + b.J.Y) / 2 - dia.Ym);
                            if (Math.Sign(off) != side) continue;
                            if (!_mnBeam.TryGetValue(b, out var mn)) continue;
                            // Beam capacity summed over all four ends, times the plan offset in
                            // model units.
                            double mom = mn.Sum() * Math.Abs(off);
                            if (mom > worstMom) { worstMom = mom; worstB = b; }
                        }
                        if (worstB == null) continue;
                        var saveI = (bool[])worstB.RelI.Clone(); var saveJ = (bool[])worstB.RelJ.Clone();
                        // Releasing both bending moments at both ends stands in for removal. The
                        // finally block restores the arrays even if reanalysis throws.
                        worstB.RelI[4] = worstB.RelI[5] = worstB.RelJ[4] = worstB.RelJ[5] = true;
                        try
                        {
                            var after = reanalyze();
                            // Tir reads LastAnalysis, so the reanalyze callback must leave the
                            // reanalysed model's analysis there before it returns.
                            double tb = Tir(LastAnalysis, after, M, k, S, out var at2);
                            r.TirAfter = Math.Max(r.TirAfter, tb);
                            if (tb > ExtremeTir) d.Add("c: removing beam " + worstB.Label + "/" + worstB.Story + " gives TIR " + tb.ToString("0.000", C) + " (" + at2 + ")");
                        }
                        finally { worstB.RelI = saveI; worstB.RelJ = saveJ; }
                    }

                    // On each side of the CM, the wall with the largest V × offset.
                    foreach (int side in new[] { -1, 1 })
                    {
                        // Once any beam removal has failed, the wall reanalyses are skipped.
                        if (d.Count > 0) break;
                        Wall worst = null; double worstMoment = 0;
                        foreach (var w in RemovableWalls(k).Where(x => qs.Contains(x.Story)))
                        {
                            var dia = an.Diaphs.Where(x => x.Story == w.Story).OrderByDescending(x => x.Mass).FirstOrDefault();
                            if (dia == null) continue;
                            double off = Across(k, w.MidX - dia.Xm, w.MidY - dia.Ym);
                            if (Math.Sign(off) != side) continue;
                            double moment = w.V(k) * Math.Abs(off);
                            if (moment > worstMoment) { worstMoment = moment; worst = w; }
                        }
                        if (worst == null) continue;
                        // All the wall's areas together have their modifiers scaled by WallFactor.
                        var areas = worst.Panels.SelectMany(p => p.Areas).Distinct().ToList();
                        // The original Mod, even if null, is kept so that it can be restored
                        // exactly.
                        var saved = areas.ToDictionary(area => area, area => area.Mod);
                        foreach (var area in areas)
                        {
                            // The property's modifiers are cloned so the shared property array
                            // stays unchanged.
                            var mod = (double[])(area.Mod ?? area.Prop.Mod).Clone();
                            for (int i = 0; i < 8; i++) mod[i] *= WallFactor;
                            area.Mod = mod;
                        }
                        try
                        {
                            var after = reanalyze();
                            double tw = Tir(LastAnalysis, after, M, k, S, out var at2);
                            r.TirAfter = Math.Max(r.TirAfter, tw);
                            if (tw > ExtremeTir) d.Add("c: removing wall " + worst.Label + "/" + worst.Story + " gives TIR " + tw.ToString("0.000", C) + " (" + at2 + ")");
                        }
                        finally { foreach (var kv in saved) kv.Key.Mod = kv.Value; }
                    }
                }

                r.Reasons.AddRange(d);
                r.Adequate = d.Count == 0;
                if (r.Adequate) { r.Rho = 1.0; r.Reasons.Add((ed4 ? "both conditions of ed. 4 §3-3-2-2-b hold" : "both conditions of 3-5-2-a hold") + "; largest strength drop " + (r.WorstReduction * 100).ToString("0.0", C) + " % (" + r.WorstMember + "), TIR " + r.TirNow.ToString("0.000", C) + " → " + r.TirAfter.ToString("0.000", C) + " after removal"); }
            }

            // ed.4 §3-3-2-1: one ρ for the whole building; a direction that passed fails when the other fails
            if (ed4 && list.Count == 2 && !(list[0].Adequate && list[1].Adequate))
                for (int i = 0; i < 2; i++)
                    if (list[i].Adequate) {
                        list[i].Adequate = false; list[i].Rho = requiredRho;
                        list[i].Reasons.Add("ed. 4 §3-3-2-1: one ρ for the building" + (e ? " (route a wants two bays in both directions)" : "")
                            + "; " + list[1-i].Dir + " failed → ρ = " + requiredRho.ToString("0.0", C));
                    }
            return list;
        }

        private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

        public class Panel
        {
            public string Prop, PierName;
            public double X1, Y1, X2, Y2, Zb, Zt, T, Fc, Vn;      // Vn per panel, N
            public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
            public double CosK(int k) { double L = Length; return L <= 0 ? 0 : Math.Abs(k == 0 ? X2 - X1 : Y2 - Y1) / L; }
            public List<Area> Areas = new List<Area>();
            public string Issue = "";              // why this wall carries no capacity, shown to the user
        }
        public class Wall
        {
            public string Story;
            public string Label;   // what is removed as a shear line
            /// <summary>
            /// Labels starting "RW" mark retaining walls.
            /// </summary>
            public bool Retaining => Label != null && Label.StartsWith("RW", StringComparison.OrdinalIgnoreCase);
            public List<Panel> Panels = new List<Panel>();
            /// <summary>
            /// Panel Vn is projected onto k. A panel at 45° gives 0.707 Vn to each direction.
            /// </summary>
            public double V(int k) { double s = 0; foreach (var p in Panels) s += p.Vn * p.CosK(k); return s; }
            // length of the panels parallel to direction k
            public double LengthAlong(int k) { double sum = 0; foreach (var p in Panels) if (p.CosK(k) >= ParallelCos) sum += p.Length; return sum; }
            /// <summary>
            /// The plain average of panel midpoints, not weighted by length.
            /// </summary>
            public double MidX => Panels.Average(p => (p.X1 + p.X2) / 2);
            public double MidY => Panels.Average(p => (p.Y1 + p.Y2) / 2);
        }
    }
}
