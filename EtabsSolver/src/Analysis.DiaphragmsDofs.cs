/*
 * Builds rigid floor diaphragms from area and joint assignments and folds lumped story masses into
 * them or onto nearby joints. It then numbers the equations and writes every joint dof as a linear
 * combination of equations. BuildDiaphragms must run before NumberDofs, because it fills DiaphOf
 * and Diaphs and settles JMass. NumberDofs uses these to collapse each diaphragm into one graph
 * super-node with three equations (X, Y, rotation about Z at the mass centre). It orders nodes
 * with Rcm, gives equations to free dofs, and fills Expr for diaphragm, restrained and tied dofs.
 * It then builds MassDofs with the parallel _mZ, _ix and _iy arrays, while LumpVertical turns
 * vertical span loads into JMass contributions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver
{
    public partial class Analysis
    {
        // lumping a vertical joint load at b = -Dir.Z onto end/point joints (static integration)
        void LumpVertical(FrameElement el, SpanLoad ld, double mult)
        {
            // Only the load component against +Z counts, so a load along -Z gives b = 1 and a
            // horizontal load adds nothing.
            double b = -ld.Dir[2];
            if (Math.Abs(b) < 1e-12) return;
            // L is the element's station span; a zero length splits every load half and half
            // between the end joints.
            double L = el.S1 - el.S0;
            if (ld.Kind == LoadKind.Point)
            {
                // Point loads outside the element's station range, with a 1e-9 tolerance, are
                // ignored.
                if (ld.A < el.S0 - 1e-9 || ld.A > el.S1 + 1e-9) return;
                // Lever rule: with L = 4 and A = S0 + 1, sp = 0.25, so 75% goes to joint A and 25%
                // to joint B.
                double sp = L > 0 ? (ld.A - el.S0) / L : 0.5;
                JMass[el.A.Index] += ld.Fa * b * mult * (1 - sp);
                JMass[el.B.Index] += ld.Fa * b * mult * sp;
                return;
            }
            // Clip the load's range [A, B] to the element's stations; no overlap means nothing to
            // lump.
            double s0 = Math.Max(ld.A, el.S0), s1 = Math.Min(ld.B, el.S1);
            if (s1 <= s0) return;
            // Intensity runs linearly from Fa at station A to Fb at station B; a zero-length range
            // keeps Fa.
            Func<double, double> q = x => ld.Fa + (ld.Fb - ld.Fa) * (ld.B > ld.A ? (x - ld.A) / (ld.B - ld.A) : 0);
            // R is the trapezoid resultant over the clipped piece; for f0 = 0, f1 = 10 and len =
            // 3, R = 15.
            double f0 = q(s0), f1 = q(s1), len = s1 - s0, R = (f0 + f1) / 2 * len;
            // Trapezoid centroid: the same numbers give xc = s0 + 3*20/30 = s0 + 2. The 1e-300
            // keeps the division finite when f0 + f1 is zero, where R is zero anyway.
            double xc = len > 0 ? s0 + len * (f0 + 2 * f1) / (3 * (f0 + f1) + 1e-300) : s0;
            // The resultant is split between the end joints by the same lever rule as a point
            // load.
            double s = L > 0 ? (xc - el.S0) / L : 0.5;
            JMass[el.A.Index] += R * b * mult * (1 - s);
            JMass[el.B.Index] += R * b * mult * s;
        }

        // --------------------------------------------------------------- rigid diaphragms
        void BuildDiaphragms()
        {
            // DiaphOf maps a joint index to its owning diaphragm; it is filled only in the
            // ownership pass, after all candidate memberships are gathered.
            DiaphOf = new Diaphragm[nJ];
            var byKey = new Dictionary<string, Diaphragm>();
            // Finds or creates the diaphragm for a name and story pair, so one name on two stories
            // gives two diaphragms; Diaphs keeps creation order, which later settles ownership
            // conflicts.
            Func<string, string, Diaphragm> get = (name, story) =>
            {
                string key = name + "|" + story;
                Diaphragm found;
                if (!byKey.TryGetValue(key, out found))
                {
                    found = new Diaphragm { Key = key, Name = name, Story = story };
                    byKey[key] = found;
                    Diaphs.Add(found);
                }
                return found;
            };
            // Floor and Null areas on a rigid (not semi-rigid) diaphragm add their corner points
            // plus every joint on the area's mean level (0.01 tolerance) inside its outline;
            // DiaphragmInterior chooses the inside tolerance.
            foreach (var ar in M.Areas.Where(a => a.Diaphragm != null && !M.SemiRigid.Contains(a.Diaphragm) && (a.Kind == "Floor" || a.Kind == "Null")))
            {
                var dia = get(ar.Diaphragm, ar.Story);
                foreach (var pt in ar.Points) dia.Joints.Add(pt);
                double z = ar.Points.Average(p => p.Z);
                foreach (var jt in M.JointList)
                    if (Math.Abs(jt.Z - z) < 0.01 && AreaDistribution.Inside(ar.Points, jt.X, jt.Y, Opt.DiaphragmInterior ? -1 : 0.005))
                        dia.Joints.Add(jt);
            }
            // Joints with a directly assigned rigid diaphragm join it as well.
            foreach (var jt in M.JointList.Where(x => x.Diaphragm != null && !M.SemiRigid.Contains(x.Diaphragm)))
                get(jt.Diaphragm, jt.Story).Joints.Add(jt);
            // Membrane groups are created after all named diaphragms, so a joint claimed by both
            // stays with the named one.
            if (Opt.MembraneFloorsRigid)
            {
                // connected floor areas of a story without an assigned diaphragm form one rigid group
                var floors = M.Areas.Where(a => a.Diaphragm == null && a.Kind == "Floor" && a.Prop != null && a.MembraneMesh == null).ToList();
                // Breadth-first grouping: each unvisited floor starts a new group number, and
                // floors of the same story sharing a corner point join it, so a group never spans
                // stories.
                var group = new Dictionary<Area, int>();
                int ng = 0;
                foreach (var fl in floors)
                {
                    if (group.ContainsKey(fl)) continue;
                    var queue = new Queue<Area>();
                    queue.Enqueue(fl);
                    group[fl] = ++ng;
                    while (queue.Count > 0)
                    {
                        var cur = queue.Dequeue();
                        // The neighbour test rescans the whole floor list for each dequeued area.
                        foreach (var nb in floors.Where(y => !group.ContainsKey(y) && y.Story == cur.Story && y.Points.Intersect(cur.Points).Any()))
                        {
                            group[nb] = ng;
                            queue.Enqueue(nb);
                        }
                    }
                }
                foreach (var kv in group)
                {
                    // Each group becomes a diaphragm named membrane plus its group number; only
                    // these get NoEcc.
                    var dia = get("membrane" + kv.Value, kv.Key.Story);
                    dia.NoEcc = true;
                    foreach (var pt in kv.Key.Points)
                        if (DiaphOf[pt.Index] == null) dia.Joints.Add(pt);
                }
            }
            // Ownership pass in Diaphs order, over a ToList copy so removal is allowed: joints
            // restrained in UX, UY or RZ leave the diaphragm, and a joint already owned by an
            // earlier diaphragm is dropped from later ones.
            foreach (var dia in Diaphs)
                foreach (var jt in dia.Joints.ToList())
                {
                    if (jt.Restraint[0] || jt.Restraint[1] || jt.Restraint[5])
                    {
                        dia.Joints.Remove(jt);
                        Log.Add("joint " + jt.Name + " restrained: removed from diaphragm " + dia.Key);
                    }
                    else if (DiaphOf[jt.Index] != null && DiaphOf[jt.Index] != dia)
                    {
                        Log.Add("joint " + jt.Name + " in two diaphragms; kept " + DiaphOf[jt.Index].Key);
                        dia.Joints.Remove(jt);
                    }
                    else DiaphOf[jt.Index] = dia;
                }
            // With LumpToPoint, each lumped entry (joint, story index, mass) moves onto another
            // joint at the same XY on its story elevation if that joint is in no diaphragm; moved
            // entries leave LumpedUp.
            if (Opt.LumpToPoint)
                foreach (var lu in LumpedUp.ToList())
                {
                    double ze = M.Stories[lu.Item2].Elev;
                    var target = M.JointList.FirstOrDefault(j => j != lu.Item1 && Math.Abs(j.Z - ze) < 0.01 && Math.Abs(j.X - lu.Item1.X) < 0.01 && Math.Abs(j.Y - lu.Item1.Y) < 0.01);
                    if (target != null && DiaphOf[target.Index] == null)
                    {
                        JMass[target.Index] += lu.Item3;
                        LumpedUp.Remove(lu);
                    }
                }
            var lumpedStories = new HashSet<string>();
            foreach (var dia in Diaphs)
            {
                // Emptied diaphragms are logged and dropped after this loop; the continue comes
                // before the story check, so they never claim a story's lumped masses.
                if (dia.Joints.Count == 0) { Log.Add("diaphragm " + dia.Key + " has no joints left"); continue; }
                // ms, mx and my accumulate mass and its first moments for the mass centre, while
                // the plan extents widen joint by joint.
                double ms = 0, mx = 0, my = 0;
                foreach (var jt in dia.Joints)
                {
                    ms += JMass[jt.Index]; mx += JMass[jt.Index] * jt.X; my += JMass[jt.Index] * jt.Y;
                    dia.MinX = Math.Min(dia.MinX, jt.X); dia.MaxX = Math.Max(dia.MaxX, jt.X);
                    dia.MinY = Math.Min(dia.MinY, jt.Y); dia.MaxY = Math.Max(dia.MaxY, jt.Y);
                }
                // Lumped entries count in the mass and Ip of the first diaphragm of their story, at
                // their own XY. They are matched by story name.
                bool firstOnStory = lumpedStories.Add(dia.Story);
                // Entries stay in LumpedUp; the later pass skips every story that still has a
                // diaphragm, so each entry is counted once.
                var lumped = LumpedUp.Where(x => firstOnStory && M.Stories[x.Item2].Name == dia.Story).ToList();
                foreach (var lu in lumped)
                {
                    ms += lu.Item3; mx += lu.Item3 * lu.Item1.X; my += lu.Item3 * lu.Item1.Y;
                }
                dia.Mass = ms;
                // Without mass, the centre falls back to the plain average of the joints' X and Y.
                dia.Xm = ms > 0 ? mx / ms : dia.Joints.Average(j => j.X);
                dia.Ym = ms > 0 ? my / ms : dia.Joints.Average(j => j.Y);
                // Z is the highest joint level in the diaphragm and is recorded with its mass
                // dofs.
                dia.Z = dia.Joints.Max(j => j.Z);
                // Polar mass moment about the mass centre: joints of mass 2 at (0,0) and (4,0)
                // give Xm = 2 and Ip = 2*4 + 2*4 = 16.
                dia.Ip = dia.Joints.Sum(j => JMass[j.Index] * ((j.X - dia.Xm) * (j.X - dia.Xm) + (j.Y - dia.Ym) * (j.Y - dia.Ym)));
                dia.Ip += lumped.Sum(x => x.Item3 * ((x.Item1.X - dia.Xm) * (x.Item1.X - dia.Xm) + (x.Item1.Y - dia.Ym) * (x.Item1.Y - dia.Ym)));
            }
            Diaphs.RemoveAll(x => x.Joints.Count == 0);
            int shares = 0;
            double lumpedMass = 0;
            // Entries on stories left without a diaphragm go to the nearest active joint on that
            // elevation by plan distance, skipping joints restrained in both X and Y; if none
            // qualifies, the mass is not placed.
            foreach (var lu in LumpedUp)
            {
                var st = M.Stories[lu.Item2];
                if (Diaphs.Any(x => x.Story == st.Name)) continue;
                Joint best = null;
                double bestD = 1e30;
                foreach (var jt in M.JointList)
                {
                    if (!Active[jt.Index] || Math.Abs(jt.Z - st.Elev) > 0.01) continue;
                    if (jt.Restraint[0] && jt.Restraint[1]) continue;
                    double dd = (jt.X - lu.Item1.X) * (jt.X - lu.Item1.X) + (jt.Y - lu.Item1.Y) * (jt.Y - lu.Item1.Y);
                    if (dd < bestD) { bestD = dd; best = jt; }
                }
                if (best != null)
                {
                    JMass[best.Index] += lu.Item3;
                    shares++;
                    lumpedMass += lu.Item3;
                }
            }
            if (shares > 0) Log.Add("mass lumped to levels without a rigid diaphragm: " + lumpedMass.ToString("0.00") + " t on the nearest level joints (" + shares + " shares)");
            Log.Add("diaphragms: " + string.Join(", ", Diaphs.Select(x => x.Key + " z=" + x.Joints.Min(j => j.Z).ToString("0.00") + ".." + x.Joints.Max(j => j.Z).ToString("0.00")
                + " n=" + x.Joints.Count + " m=" + x.Mass.ToString("0.0") + " Ip=" + x.Ip.ToString("0") + " cm=(" + x.Xm.ToString("0.000") + "," + x.Ym.ToString("0.000") + ")")));
        }

        // --------------------------------------------------------------- DOF numbering
        void NumberDofs()
        {
            // connectivity for profile ordering
            int nNodes = nJ + Diaphs.Count;
            // Nodes 0..nJ-1 are joints and nJ + k is diaphragm k; each link is added both between
            // collapsed nodes and between the raw joints.
            var adj = new List<HashSet<int>>();
            for (int i = 0; i < nNodes; i++) adj.Add(new HashSet<int>());
            foreach (var e in Elems)
            {
                // Links inside one diaphragm would be self-loops at the collapsed level and are
                // skipped.
                int na = Node(e.A), nb = Node(e.B);
                if (na != nb) { adj[na].Add(nb); adj[nb].Add(na); }
                adj[e.A.Index].Add(e.B.Index); adj[e.B.Index].Add(e.A.Index);
            }
            // Every ordered pair of the four shell nodes is visited, so each link is added in both
            // directions.
            foreach (var sh in Shells)
                for (int a = 0; a < 4; a++)
                    for (int c = 0; c < 4; c++)
                        if (a != c)
                        {
                            int na = Node(sh.N[a]), nc = Node(sh.N[c]);
                            if (na != nc) adj[na].Add(nc);
                            adj[sh.N[a].Index].Add(sh.N[c].Index);
                        }
            // Active diaphragm members are also linked to their super-node.
            for (int i = 0; i < nJ; i++)
                if (DiaphOf[i] != null && Active[i])
                {
                    int d = nJ + Diaphs.IndexOf(DiaphOf[i]);
                    adj[i].Add(d); adj[d].Add(i);
                }
            BuildEdgeTies();
            foreach (var tb in TieBeamList)
            {
                int pa = Node(tb.Item1), pb = Node(tb.Item2);
                if (pa != pb) { adj[pa].Add(pb); adj[pb].Add(pa); }
                adj[tb.Item1.Index].Add(tb.Item2.Index); adj[tb.Item2.Index].Add(tb.Item1.Index);
            }
            // Maps a tied joint to its two edge joints and interpolation parameter; a joint listed
            // twice keeps its last entry.
            var tied = new Dictionary<int, Tuple<Joint, Joint, double>>();
            foreach (var t in EdgeTies)
            {
                tied[t.Item1.Index] = Tuple.Create(t.Item2, t.Item3, t.Item4);
                // keep tied joints near the edge joints in the numbering (smaller bandwidth)
                int pa = Node(t.Item1), pb = Node(t.Item2), pc = Node(t.Item3);
                adj[pa].Add(pb); adj[pb].Add(pa);
                adj[pa].Add(pc); adj[pc].Add(pa);
            }
            // This node order drives equation numbering, so connected nodes get nearby equation
            // numbers.
            int[] order = Rcm.Order(adj);

            // Six entries per joint (UX, UY, UZ, RX, RY, RZ), each a list of equation and
            // coefficient terms; null means not yet defined and an empty array means fixed at
            // zero.
            Expr = new Term[6 * nJ][];
            int eq = 0;
            foreach (int v in order)
            {
                if (v >= nJ)
                {
                    // A diaphragm takes three consecutive equations: Eq for X, Eq + 1 for Y, Eq +
                    // 2 for rotation about Z.
                    var d = Diaphs[v - nJ]; d.Eq = eq; eq += 3; continue;
                }
                var j = M.JointList[v];
                if (!Active[v]) continue;
                for (int c = 0; c < 6; c++)
                {
                    // Own equations go only to dofs not carried by a diaphragm, not restrained and
                    // not tied; a tied joint always loses its translations, and its rotations too
                    // when TieRotations or TieCubic is set.
                    if (DiaphOf[v] != null && (c == 0 || c == 1 || c == 5)) continue;
                    if (j.Restraint[c]) continue;
                    if (tied.ContainsKey(v) && (c < 3 || TieRotations || TieCubic)) continue;
                    Expr[6 * v + c] = new[] { new Term(eq++, 1) };
                }
            }
            NEq = eq;
            // expressions for dependent (diaphragm, released, tied) dofs
            for (int v = 0; v < nJ; v++)
            {
                // This pass covers all joints, active or not, and fills every dof still null.
                Diaphragm d = DiaphOf[v];
                Joint j = M.JointList[v];
                for (int c = 0; c < 6; c++)
                {
                    if (Expr[6 * v + c] != null) continue;
                    if (d != null)
                    {
                        // a point cannot leave its diaphragm: an unrestrained rotation is the
                        // diaphragm rotation (prop 4..6 joints were already coplanar / have no
                        // plane rotation; map the in-plane rotation and the translations).
                        if (c == 0 || c == 1 || c == 5)
                        {
                            // Rigid plan motion about the mass centre: for a joint at dx = 3, dy =
                            // 2 from (Xm, Ym), UX = U - 2*theta and UY = V + 3*theta.
                            if (c == 0) Expr[6 * v + 0] = new[] { new Term(d.Eq, 1), new Term(d.Eq + 2, -(j.Y - d.Ym)) };
                            if (c == 1) Expr[6 * v + 1] = new[] { new Term(d.Eq + 1, 1), new Term(d.Eq + 2, (j.X - d.Xm)) };
                            if (c == 5) Expr[6 * v + 5] = new[] { new Term(d.Eq + 2, 1) };
                            continue;
                        }
                    }
                    // Remaining dofs become fixed unless they are free dofs of a tied joint, which
                    // stay null for the tie step.
                    if (!tied.ContainsKey(v) || j.Restraint[c]) Expr[6 * v + c] = new Term[0];
                }
            }
            // tied joints: dofs = combination of the two edge joints
            if (tied.Keys.Any(k => tied.ContainsKey(tied[k].Item1.Index) || tied.ContainsKey(tied[k].Item2.Index)))
            {
                // When an edge joint is itself tied, the expressions depend on each other and
                // SolveTieChains resolves them; otherwise every edge expression is already
                // complete and one direct pass suffices.
                SolveTieChains(tied);
            }
            else
            {
                foreach (var kv in tied)
                {
                    for (int c = 0; c < 6; c++)
                    {
                        if (Expr[6 * kv.Key + c] != null) continue;
                        if (TieCubic)
                        {
                            // Read as a map whose row c mixes all six dofs of both edge joints,
                            // column 6*r + c2 being dof c2 of edge joint r.
                            double[,] M = CubicTie(kv.Value.Item1, kv.Value.Item2, kv.Value.Item3);
                            var dict = new Dictionary<int, double>();
                            int[] js = { kv.Value.Item1.Index, kv.Value.Item2.Index };
                            for (int r = 0; r < 2; r++)
                                for (int c2 = 0; c2 < 6; c2++)
                                {
                                    double m = M[c, 6 * r + c2];
                                    // Zero weights are skipped, terms on one equation are summed,
                                    // and sums below 1e-14 are dropped.
                                    if (m == 0) continue;
                                    foreach (var t in Expr[6 * js[r] + c2])
                                        dict[t.Eq] = (dict.TryGetValue(t.Eq, out double v) ? v : 0) + t.C * m;
                                }
                            Expr[6 * kv.Key + c] = dict.Where(x => Math.Abs(x.Value) > 1e-14).Select(x => new Term(x.Key, x.Value)).ToArray();
                        }
                        else
                        {
                            var dict = new Dictionary<int, double>();
                            // Linear tie per component: (1 - t) times edge joint 1 plus t times
                            // edge joint 2; t = 0.25 with UX on equations 10 and 14 gives 0.75 on
                            // 10 and 0.25 on 14.
                            var pieces = new[] { Tuple.Create(kv.Value.Item1, 1 - kv.Value.Item3), Tuple.Create(kv.Value.Item2, kv.Value.Item3) };
                            foreach (var piece in pieces)
                                foreach (var t in Expr[6 * piece.Item1.Index + c])
                                    dict[t.Eq] = (dict.TryGetValue(t.Eq, out double v) ? v : 0) + t.C * piece.Item2;
                            Expr[6 * kv.Key + c] = dict.Where(x => Math.Abs(x.Value) > 1e-14).Select(x => new Term(x.Key, x.Value)).ToArray();
                        }
                    }
                }
            }
            // diaphragm mass/inertia dofs
            foreach (var d in Diaphs)
            {
                // Mass goes on the X and Y equations and Ip on the rotation equation; _mZ stays
                // parallel to MassDofs, one level per entry.
                MassDofs.Add(new Term(d.Eq, d.Mass)); MassDofs.Add(new Term(d.Eq + 1, d.Mass)); MassDofs.Add(new Term(d.Eq + 2, d.Ip));
                _mZ.Add(d.Z); _mZ.Add(d.Z); _mZ.Add(d.Z);
            }
            double leftover = 0;
            for (int v = 0; v < nJ; v++)
            {
                // Joints outside diaphragms carry lateral mass only; a joint restrained in X alone
                // keeps a Y mass dof, because its empty X expression fails the single-term check.
                if (DiaphOf[v] != null) continue;
                if (JMass[v] <= 0) continue;
                var j = M.JointList[v];
                if (j.Restraint[0] && j.Restraint[1]) continue; // restrained horizontally: no lateral mass dofs
                // Mass on inactive joints has no equation and is only totalled for the log.
                if (!Active[v]) { leftover += JMass[v]; continue; }
                for (int c = 0; c < 2; c++)
                    if (Expr[6 * v + c].Length == 1)
                    {
                        // A single-term expression stands for one equation, which receives the
                        // joint's mass at the joint's level.
                        MassDofs.Add(new Term(Expr[6 * v + c][0].Eq, JMass[v]));
                        _mZ.Add(j.Z);
                    }
            }
            if (leftover > 0) Log.Add("mass on joints without stiffness or diaphragm lost: " + leftover.ToString("0.00") + " t");
            // Unit influence vectors parallel to MassDofs: 1 where the mass dof moves in global X
            // or Y, 0 on diaphragm rotation equations.
            _ix = new double[MassDofs.Count]; _iy = new double[MassDofs.Count];
            var dEqs = new HashSet<int>(Diaphs.Select(d => d.Eq));
            var dEqsY = new HashSet<int>(Diaphs.Select(d => d.Eq + 1));
            var dEqsRz = new HashSet<int>(Diaphs.Select(d => d.Eq + 2));
            for (int m = 0; m < MassDofs.Count; m++)
            {
                int e = MassDofs[m].Eq;
                if (dEqs.Contains(e)) { _ix[m] = 1; continue; }
                if (dEqsY.Contains(e)) { _iy[m] = 1; continue; }
                if (dEqsRz.Contains(e)) continue;
                // A joint mass dof's owner is found by scanning all joints, testing X before Y for
                // each joint.
                for (int v = 0; v < nJ; v++)
                {
                    if (Expr[6 * v].Length == 1 && Expr[6 * v][0].Eq == e && DiaphOf[v] == null) { _ix[m] = 1; break; }
                    if (Expr[6 * v + 1].Length == 1 && Expr[6 * v + 1][0].Eq == e && DiaphOf[v] == null) { _iy[m] = 1; break; }
                }
            }
            Log.Add("equations: " + NEq + ", mass dofs: " + MassDofs.Count);
        }
        /// <summary>
        /// Maps a joint to its ordering-graph node; IndexOf makes each call linear in the number of
        /// diaphragms.
        /// </summary>
        int Node(Joint j) { return DiaphOf[j.Index] == null ? j.Index : nJ + Diaphs.IndexOf(DiaphOf[j.Index]); }

        // ------------------------------------------------------------ joint springs
        public IEnumerable<Joint> SpringJoints { get { return M.JointList.Where(j => j.Spring != null && Active[j.Index]); } }
    }
}
