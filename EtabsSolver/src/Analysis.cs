/*
 * Turns a structural model into a finite element problem and, through Prepare, into a factored
 * stiffness. The constructor first builds wide-column piers (when shells are off) or wall meshes
 * (when shells are on), and meshes semi-rigid or free floors, which can add centre joints to the
 * model. Prepare then runs these phases in a fixed order, each timed: mesh, loads, mass,
 * diaphragms, dof numbering, assembly, and then either P-delta iteration or factoring. Mesh splits
 * every frame at the joints lying on it, gives the pieces rigid end zones and centroid offsets,
 * and then adds wall, floor and membrane shell elements. It marks each joint that an element
 * touches in Active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace EtabsSolver
{
    /// <summary>
    /// The finite element problem assembled from the model: elements, node
    /// transformations, diaphragms, loads, and the stiffness matrix.
    /// </summary>
    public partial class Analysis
    {
        /// <summary>
        /// Standard gravity in m/s².
        /// </summary>
        public const double g = 9.80665;

        public readonly StructuralModel M;
        public Diaphragm[] DiaphOf;
        public double[] JMass;
        public double[] LumpedFrom;
        /// <summary>
        /// Indexed by joint Index. An entry is true once any built frame or shell element touches
        /// that joint.
        /// </summary>
        public bool[] Active;
        public Term[][] Expr;
        public int NEq;
        public Skyline K;
        public Skyline KModal;
        public double[][] ModeShapes;
        public double[] Omega;
        public double[] Gamma0;
        public double[] Gamma1;
        public double[] MassRatioX;
        public double[] MassRatioY;
        private double[] _ix;
        private double[] _iy;
        public Dictionary<FrameElement, double> PDeltaN;
        public SolverOptions Opt;
        /// <summary>
        /// Read after the constructor's floor meshing, so it counts the centre joints that
        /// MeshSemiRigid appends and Active is large enough for them.
        /// </summary>
        private readonly int nJ;
        public List<WideColumns.Pier> Piers;
        private bool _noGeo;
        public List<Tuple<Joint, Joint, string>> DriftPairs;
        public List<Tuple<Frame, double[]>> Stations;
        public List<FrameElement> Elems = new List<FrameElement>();
        public Dictionary<Frame, List<FrameElement>> ByFrame = new Dictionary<Frame, List<FrameElement>>();
        public List<Diaphragm> Diaphs = new List<Diaphragm>();
        public Dictionary<Area, Dictionary<Joint, double>> AreaJointShare = new Dictionary<Area, Dictionary<Joint, double>>();
        public HashSet<Joint> Supported = new HashSet<Joint>();
        public List<Frame> UnhostedNullLines = new List<Frame>();
        public List<Tuple<Joint, int, double>> LumpedUp = new List<Tuple<Joint, int, double>>();
        public Dictionary<string, double[]> JointLoads = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double[]> FrameSW = new Dictionary<string, double[]>();
        public List<string> Log = new List<string>();
        /// <summary>
        /// Seconds per phase. Time adds to an existing entry, so repeated phase names accumulate.
        /// </summary>
        public Dictionary<string, double> Timing = new Dictionary<string, double>();
        public double[] Periods = new double[0];
        public List<Term> MassDofs = new List<Term>();
        private List<double> _mZ = new List<double>();
        public List<ShellElement> Shells = new List<ShellElement>();
        public List<PierDef> PierDefs = new List<PierDef>();
        public List<Tuple<Joint, Joint, Joint, double>> EdgeTies = new List<Tuple<Joint, Joint, Joint, double>>();
        public List<Tuple<Joint, Joint, double[,]>> TieBeamList = new List<Tuple<Joint, Joint, double[,]>>();
        public Dictionary<string, Func<double[], double[]>> Extra = new Dictionary<string, Func<double[], double[]>>();

        /// <summary>
        /// The order matters: MeshSemiRigid may append joints to m.JointList, and nJ is taken only
        /// afterwards.
        /// </summary>
        public Analysis(StructuralModel m, SolverOptions opt = null)
        {
            M = m;
            Opt = opt ?? new SolverOptions();
            var tPiers = Stopwatch.StartNew();
            // With shells on, walls are kept as shell panels, so no wide-column piers are built.
            Piers = Opt.Shells ? new List<WideColumns.Pier>() : WideColumns.Build(m, Log);
            if (Opt.Shells && Opt.WallMesh) MeshWalls(m, Log);
            // semi-rigid floors become a triangle fan around a centre joint
            if (m.SemiRigid.Count > 0 || (Analysis.FreeFloorMembrane && !Opt.MembraneFloorsRigid && m.Areas.Any(FreeFloor)))
                MeshSemiRigid(m, Log, Analysis.FreeFloorMembrane && !Opt.MembraneFloorsRigid);
            // This figure also includes the wall meshing and semi-rigid floor meshing done just
            // above.
            Timing["walls → wide columns"] = tPiers.Elapsed.TotalSeconds;
            nJ = m.JointList.Count;
        }

        void Time(string what, Action a)
        {
            // The action runs before the elapsed time is read, so an exception skips the Timing
            // entry.
            var sw = Stopwatch.StartNew(); a();
            Timing[what] = (Timing.ContainsKey(what) ? Timing[what] : 0) + sw.Elapsed.TotalSeconds;
        }

        /// <summary>Build elements, diaphragms, loads, stiffness.</summary>
        public void Prepare()
        {
            // Mesh fills Elems, ByFrame, Shells and Active. The later phases are run in this order
            // after it.
            Time("mesh", Mesh);
            Time("loads", BuildLoads);
            Time("mass", BuildMass);
            Time("diaphragms", BuildDiaphragms);
            Time("dofs", NumberDofs);
            Time("stiffness", () => K = Assemble(null));
            // P-delta: iterate the second-order stiffness; otherwise factor the linear one
            if (M.PDelta.Count > 0 && M.Cases.Values.Any(c => c.PDelta) && Opt.PDelta)
                Time("p-delta", PDeltaIterate);
            else
                Time("factor", () => K.Factor());
            // the case whose mode shapes are reported sees its own initial
            // state: without P-delta it gets the stiffness without it
            KModal = K;
            var mc = ModalCase;
            if (mc != null && !mc.PDelta && M.PDelta.Count > 0
                && M.Cases.Values.Any(c => c.PDelta) && Opt.PDelta)
                Time("modal stiffness", () => { KModal = Assemble(null); KModal.Factor();
                    Log.Add("modal case " + mc.Name + ": stiffness without P-delta (its own initial conditions)"); });
        }

        // ------------------------------------------------------- mesh & transforms

        void Mesh()
        {
            foreach (var f in M.Frames)
            {
                double[] e1 = new double[3], e2 = new double[3], e3 = new double[3];
                FrameElement.LocalAxes(f, e1, e2, e3);
                double L = f.Length;

                // find joints of other objects lying on this line (ETABS meshes automatically)
                var on = new List<KeyValuePair<double, Joint>>();
                // A bounding box around the member, padded by 1e-3, cheaply rejects joints before
                // the projection test.
                double zlo = Math.Min(f.I.Z, f.J.Z) - 1e-3, zhi = Math.Max(f.I.Z, f.J.Z) + 1e-3,
                       xlo = Math.Min(f.I.X, f.J.X) - 1e-3, xhi = Math.Max(f.I.X, f.J.X) + 1e-3,
                       ylo = Math.Min(f.I.Y, f.J.Y) - 1e-3, yhi = Math.Max(f.I.Y, f.J.Y) + 1e-3;
                foreach (var p in M.JointList)
                {
                    if (p == f.I || p == f.J || p.Z < zlo || p.Z > zhi || p.X < xlo || p.X > xhi
                        || p.Y < ylo || p.Y > yhi) continue;
                    double px = p.X - f.I.X, py = p.Y - f.I.Y, pz = p.Z - f.I.Z;
                    double s = px * e1[0] + py * e1[1] + pz * e1[2];
                    if (s < 1e-3 || s > L - 1e-3) continue;
                    // perpendicular distance
                    double dx = px - s * e1[0], dy = py - s * e1[1], dz = pz - s * e1[2];
                    // The squared perpendicular distance must be below 1e-6, i.e. the joint lies
                    // within 1e-3 of the member line. Example: a joint at s = 2.5 on a 5 m beam
                    // splits it into elements spanning 0–2.5 and 2.5–5.
                    if (dx * dx + dy * dy + dz * dz < 1e-6) on.Add(new KeyValuePair<double, Joint>(s, p));
                }
                // in order along the member
                on.Sort((x, y) => x.Key.CompareTo(y.Key));
                var seq = new List<KeyValuePair<double, Joint>> { new KeyValuePair<double, Joint>(0, f.I) };
                seq.AddRange(on);
                seq.Add(new KeyValuePair<double, Joint>(L, f.J));

                var made = new List<FrameElement>();
                // This writes to the model's frame object, not to the element.
                if (!Opt.Transform) f.NoTransform = true;
                // centroid offsets to the joints (degrees of freedom are at the joints)
                double[] jof = FrameElement.CentroidOffset(f, f.JointOffI, e2, e3),
                         jof2 = FrameElement.CentroidOffset(f, f.JointOffJ, e2, e3);
                // rigid end zones: the rigid-zone factor times the end offsets
                double rfM = Opt.RigidZones ? f.RigidFactor : 0;
                // Example: a rigid factor of 0.5 and an end offset of 0.4 give a rigid zone of 0.2
                // at that end.
                double rOfI = rfM * f.OffI, rOfJ = rfM * f.OffJ;
                if (Opt.RigidZones && !Analysis.ReleaseAtFlexEnd)
                {
                    // Indices 4 and 5 of the release arrays are the ones checked here for the
                    // moment release.
                    if (f.RelI[4] || f.RelI[5]) rOfI = f.OffI; // moment release at I: the whole offset is rigid
                    if (f.RelJ[4] || f.RelJ[5]) rOfJ = f.OffJ; // likewise at J
                }
                // without modifiers the six section modifiers are reset to 1
                if (!Opt.Modifiers) for (int i = 0; i < 6; i++) f.Mod[i] = 1;
                for (int k = 0; k + 1 < seq.Count; k++)
                {
                    var el = new FrameElement { Obj = f, A = seq[k].Value, B = seq[k + 1].Value,
                                                S0 = seq[k].Key, S1 = seq[k + 1].Key };
                    Array.Copy(e1, el.E1, 3); Array.Copy(e2, el.E2, 3); Array.Copy(e3, el.E3, 3);
                    // "old": each end's rigid zone goes on the first/last element; otherwise each
                    // element takes the part of the end zones that lies on it
                    if (Analysis.RigidSplit == "old")
                        { el.Ri = k == 0 ? rOfI : 0; el.Rj = k + 2 == seq.Count ? rOfJ : 0; }
                    else
                    {
                        // zones that would leave no flexible length are dropped ("flex") or scaled down
                        double tot = el.S1 - el.S0;
                        // wantI is the overlap of the I-end zone [0, rOfI] with this element's
                        // span [S0, S1], and wantJ the overlap of [L − rOfJ, L]. Example: with
                        // rOfI = 0.3 and elements 0–2.5 and 2.5–5, the first gets 0.3 and the
                        // second 0.
                        double wantI = Math.Max(0, Math.Min(el.S1, rOfI) - el.S0);
                        double wantJ = Math.Max(0, el.S1 - Math.Max(el.S0, L - rOfJ));
                        // The zones must leave at least 1e-3 of flexible length. Example of
                        // scaling: tot = 0.5 with wantI = wantJ = 0.3 gives sc = 0.499/0.6, so
                        // each zone is about 0.2495 and 0.001 stays flexible.
                        if (wantI + wantJ > tot - 1e-3)
                        {
                            if (Analysis.RigidSplit == "flex") { wantI = wantJ = 0; }
                            else { double sc = (tot - 1e-3) / Math.Max(1e-9, wantI + wantJ);
                                   wantI *= sc; wantJ *= sc; }
                        }
                        el.Ri = wantI; el.Rj = wantJ;
                    }
                    double a = el.S0 / L, bb = el.S1 / L;
                    for (int t = 0; t < 3; t++)
                    {
                        el.DA[t] = jof[t] + (jof2[t] - jof[t]) * a + el.Ri * e1[t];
                        el.DB[t] = jof[t] + (jof2[t] - jof[t]) * bb - el.Rj * e1[t];
                    }
                    el.Lf = el.S1 - el.S0 - el.Ri - el.Rj;
                    // This is reached in "old" mode, or when a scaled split still falls short. The
                    // element is kept with a 1e-3 flexible length.
                    if (el.Lf < 1e-3) { Log.Add("frame " + f.Name + ": rigid zones longer than the element; flexible length set to 1 mm"); el.Lf = 1e-3; }
                    Material mat;
                    // A frame whose section material is absent aborts the whole mesh phase.
                    if (!M.Materials.TryGetValue(f.Sec.Mat, out mat)) throw new InvalidOperationException("material " + f.Sec.Mat + " missing");
                    el.Build(mat);
                    made.Add(el); Elems.Add(el);
                }
                ByFrame[f] = made;
            }
            // Active is allocated here, so the shell builders called below must run after this
            // point.
            Active = new bool[nJ];
            foreach (var el in Elems) { Active[el.A.Index] = true; Active[el.B.Index] = true; }
            Log.Add("mesh: " + M.Frames.Count + " frame objects → " + Elems.Count + " elements");
            // area objects
            if (Opt.Shells) BuildShells();
            // floors with a membrane mesh get membrane (or plate) elements on it
            BuildFloorMembranes();
        }

        /// <summary>
        /// A floor with a property but no diaphragm assignment.
        /// </summary>
        static bool FreeFloor(Area x) => x.Kind == "Floor" && x.Prop != null && x.Diaphragm == null;

        /// <summary>
        /// Meshes semi-rigid floors (and, when <paramref name="free"/> is set, floors without a
        /// diaphragm) into membrane panels.  A panel whose sides pass through other joints of the
        /// floor plane becomes a fan of triangles around a new centre joint; any other panel is
        /// kept as one element.
        /// </summary>
        public static void MeshSemiRigid(StructuralModel m, List<string> log, bool free = false)
        {
            // a model that already carries membrane meshes is left as it is
            if (m.Areas.Any(a => a.MembraneMesh != null)) return;
            int done = 0, kept = 0, added = 0;
            foreach (var floor in m.Areas.Where(x => x.Kind == "Floor" && x.Prop != null
                     && (x.Diaphragm != null && m.SemiRigid.Contains(x.Diaphragm)
                         || (free && FreeFloor(x)))))
            {
                floor.MembraneMesh = new List<Joint[]>();
                // The floor plane is taken at the mean Z of the outline. Joints within 1e-2 of it
                // are candidates to lie on panel sides.
                double z = floor.Points.Average(p => p.Z);
                var planeJoints = m.JointList.Where(j => Math.Abs(j.Z - z) < 1e-2).ToList();
                // Uses the floor's own mesh panels when it has them, otherwise the whole outline
                // as a single panel.
                foreach (var panel in floor.Mesh ?? new List<Joint[]> { floor.Points.ToArray() })
                {
                    // the panel's corners, each followed by the joints of the plane that lie on
                    // the side after it, in order along that side
                    var ring = new List<Joint>();
                    int N = panel.Length;
                    for (int s = 0; s < N; s++)
                    {
                        var P = panel[s]; var Q = panel[(s + 1) % N];
                        ring.Add(P);
                        // The side test works in plan (X, Y) only. Height was already limited by
                        // the plane filter.
                        double sx = Q.X - P.X, sy = Q.Y - P.Y, den = sx * sx + sy * sy;
                        // For a zero-length side, corner P is still added to the ring, but no
                        // joints are searched along that side.
                        if (den < 1e-8) continue;
                        var hits = new List<KeyValuePair<double, Joint>>();
                        foreach (var x in planeJoints)
                        {
                            if (panel.Contains(x)) continue;
                            // tq is the joint's fractional position along side P→Q. Positions
                            // within 1e-3 of either corner are rejected.
                            double tq = ((x.X - P.X) * sx + (x.Y - P.Y) * sy) / den;
                            if (tq * Math.Sqrt(den) < 1e-3 || (1 - tq) * Math.Sqrt(den) < 1e-3) continue;
                            double ex = P.X + tq * sx - x.X, ey = P.Y + tq * sy - x.Y;
                            // The joint counts only if it lies within 1e-3 of the side line.
                            if (ex * ex + ey * ey < 1e-6) hits.Add(new KeyValuePair<double, Joint>(tq, x));
                        }
                        ring.AddRange(hits.OrderBy(x => x.Key).Select(x => x.Value));
                    }
                    // No side picked up a joint, so the panel stays as one element and no centre
                    // joint is made.
                    if (ring.Count == N) { floor.MembraneMesh.Add(panel); kept++; continue; }
                    // The centre joint sits at the mean of the ring joints. It gets the next free
                    // Index and is registered in both the joint map and the joint list.
                    var c = new Joint { Name = "~sr" + (++added), Story = floor.Story,
                                        X = ring.Average(j => j.X), Y = ring.Average(j => j.Y), Z = z,
                                        Index = m.JointList.Count };
                    m.Joints[c.Name] = c; m.JointList.Add(c);
                    // One triangle per ring edge, all sharing the centre. Example: a quadrilateral
                    // with one mid-side joint has a ring of 5, which gives 5 triangles.
                    for (int s = 0; s < ring.Count; s++)
                        floor.MembraneMesh.Add(new[] { c, ring[s], ring[(s + 1) % ring.Count] });
                    done++;
                }
            }
            log.Add("semi-rigid floors: " + kept + " panels as one element, " + done
                    + " panels as triangle fans around " + added + " centre joints");
        }

        bool PlateFloor(Area a)
        {
            // A membrane-meshed floor counts as a plate only with shells on and a property
            // modeling name starting "Shell". Any other area returns true.
            if (a.MembraneMesh != null) return Opt.Shells && (a.Prop.Modeling ?? "").StartsWith("Shell");
            return true;
        }

        /// <summary>
        /// One element per panel of each floor's membrane mesh: a membrane, or the floor's own
        /// shell model when shells are on and its property is a shell.
        /// </summary>
        void BuildFloorMembranes()
        {
            int done = 0, skipped = 0;
            foreach (var floor in M.Areas.Where(x => x.MembraneMesh != null))
            {
                Material fmat;
                // A floor whose material is not found is skipped as a whole and counted once.
                if (!M.Materials.TryGetValue(floor.Prop.Mat ?? "", out fmat)) { skipped++; continue; }
                // With modifiers off, ten unit factors are used in place of the object's or
                // property's modifiers.
                var mod = Opt.Modifiers ? (floor.Mod ?? floor.Prop.Mod)
                                        : new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1.0 };
                // A positive membrane thickness takes precedence over the property's thickness.
                double fth = floor.Prop.MembraneThickness > 0 ? floor.Prop.MembraneThickness : floor.Prop.Thickness;
                foreach (var panel in floor.MembraneMesh)
                {
                    var el = new ShellElement { Obj = floor, Floor = true, Nodes = panel.Length };
                    // Triangles repeat their last node in the fourth slot: for three nodes, N[3] =
                    // panel[2]. Nodes records the true count.
                    for (int n = 0; n < 4; n++) el.N[n] = panel[Math.Min(n, panel.Length - 1)];
                    if (!el.Build(fmat, fth, Opt.Shells && (floor.Prop.Modeling ?? "").StartsWith("Shell")
                                           ? floor.Prop.Modeling : "Membrane", mod)) { skipped++; continue; }
                    Shells.Add(el); done++;
                    // Only panels whose element built successfully mark their joints active.
                    foreach (var q in panel) Active[q.Index] = true;
                }
            }
            if (done > 0 || skipped > 0) Log.Add("semi-rigid floors: " + done + " membrane elements on the ETABS floor mesh"
                + (skipped > 0 ? " (" + skipped + " skipped)" : ""));
        }

        /// <summary>area objects: walls, and meshed floors without a membrane mesh, as shell
        /// elements; then edge springs where frames run along panels, and the pier groups.</summary>
        void BuildShells()
        {
            int skipped = 0;
            // walls: one shell per panel
            var walls = M.Areas.Where(a => a.Kind == "Wall" && a.Prop != null).ToList();
            foreach (var a in walls)
            {
                // Walls are taken only as quadrilaterals. Any other point count is skipped whole.
                if (a.Points.Count != 4)
                { skipped++; continue; }
                Material mat;
                if (!M.Materials.TryGetValue(a.Prop.Mat ?? "", out mat)) { skipped++; continue; }
                double t = a.Prop.MembraneThickness > 0 ? a.Prop.MembraneThickness : a.Prop.Thickness;
                // each panel carries its object's modifiers
                var m = Opt.Modifiers ? (a.Mod ?? a.Prop.Mod) : new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1.0 };
                // the wall's own mesh when asked for, else the whole wall as one panel
                var panels = Opt.WallMesh ? a.WallMesh : null;
                if (panels == null) { panels = new List<Joint[]>(); panels.Add(a.Points.ToArray()); }
                foreach (var pan in panels) {
                    var el = new ShellElement { Obj = a };
                    // Each panel is read as exactly four nodes.
                    for (int n = 0; n < 4; n++) el.N[n] = pan[n];
                    if (!el.Build(mat, t, a.Prop.Modeling, m)) { skipped++; continue; }
                    Shells.Add(el);
                    foreach (var j in el.N) Active[j.Index] = true;
                }
            }
            // meshed floors without a membrane mesh: one element per mesh panel, as their property models them
            int floorShells = 0;
            // Floors that already have a membrane mesh are left to BuildFloorMembranes.
            foreach (var a in M.Areas.Where(x => x.Kind == "Floor" && x.Prop != null && x.Mesh != null && x.MembraneMesh == null))
            {
                Material mat;
                if (!M.Materials.TryGetValue(a.Prop.Mat ?? "", out mat)) { skipped++; continue; }
                var m = Opt.Modifiers ? (a.Mod ?? a.Prop.Mod) : new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1.0 };
                double t = a.Prop.MembraneThickness > 0 ? a.Prop.MembraneThickness : a.Prop.Thickness;
                foreach (var p in a.Mesh)
                {
                    var el = new ShellElement { Obj = a, Floor = true, Nodes = p.Length };
                    for (int n = 0; n < 4; n++) el.N[n] = p[Math.Min(n, p.Length - 1)];
                    if (!el.Build(mat, t, a.Prop.Modeling, m)) { skipped++; continue; }
                    Shells.Add(el);
                    floorShells++;
                    foreach (var j in p) Active[j.Index] = true;
                }
            }
            if (floorShells > 0)
                Log.Add("plate slabs: " + floorShells + " shell elements from the ETABS floor mesh");
            // quadrilateral panels with a frame element along a side get edge springs at the
            // corners of that side
            if (ShellElement.FrameEdge)
            {
                // Each frame element's end pair is keyed as min·1e6 + max, so the order of the
                // ends does not matter.
                var frameEdges = new HashSet<long>();
                // Lists the frame elements meeting at each joint index, for the partial-side
                // search below.
                var atJoint = new Dictionary<int, List<FrameElement>>();
                foreach (var f in Elems)
                {
                    long a = f.A.Index, b = f.B.Index;
                    frameEdges.Add(Math.Min(a, b) * 1000000 + Math.Max(a, b));
                    foreach (var j in new[] { f.A, f.B })
                    { if (!atJoint.TryGetValue(j.Index, out var l)) atJoint[j.Index] = l = new List<FrameElement>(); l.Add(f); }
                }
                int frameEdgeShells = 0;
                foreach (var el in Shells.Where(x => x.Nodes == 4))
                {
                    var sides = new bool[4];
                    for (int e = 0; e < 4; e++)
                    {
                        long a = el.N[e].Index, b = el.N[(e + 1) % 4].Index;
                        // A frame element spanning the whole side marks both of that side's
                        // corners.
                        if (frameEdges.Contains(Math.Min(a, b) * 1000000 + Math.Max(a, b)))
                        { sides[e] = true; sides[(e + 1) % 4] = true; continue; }
                        // otherwise, a frame element from either corner that runs along the side
                        if (!Analysis.FrameEdgePartial) continue;
                        var p = el.N[e]; var q = el.N[(e + 1) % 4];
                        double u = q.X - p.X, v = q.Y - p.Y, w = q.Z - p.Z, L = Math.Sqrt(u * u + v * v + w * w);
                        foreach (var f in atJoint.TryGetValue(p.Index, out var atP) ? atP : new List<FrameElement>())
                        {
                            var o = ReferenceEquals(f.A, p) ? f.B : f.A;
                            // t is the fractional position of the frame's far end o along the side
                            // from p. It must lie in (0, 1] and within 1e-3 of the side line, and
                            // then only corner p is marked.
                            double t = ((o.X - p.X) * u + (o.Y - p.Y) * v + (o.Z - p.Z) * w) / (L * L);
                            double dx = p.X + t * u - o.X, dy = p.Y + t * v - o.Y, dz = p.Z + t * w - o.Z;
                            if (t > 1e-6 && t < 1.000001 && dx * dx + dy * dy + dz * dz < 1e-6) sides[e] = true;
                        }
                        foreach (var f in atJoint.TryGetValue(q.Index, out var atQ) ? atQ : new List<FrameElement>())
                        {
                            var o = ReferenceEquals(f.A, q) ? f.B : f.A;
                            // The same test from corner q looking back toward p. A match marks
                            // only corner q.
                            double t = ((o.X - q.X) * -u + (o.Y - q.Y) * -v + (o.Z - q.Z) * -w) / (L * L);
                            double dx = q.X - t * u - o.X, dy = q.Y - t * v - o.Y, dz = q.Z - t * w - o.Z;
                            if (t > 1e-6 && t < 1.000001 && dx * dx + dy * dy + dz * dz < 1e-6) sides[(e + 1) % 4] = true;
                        }
                    }
                    // stiffen only when a frame really runs along a side
                    if (sides.Any(x => x) && el.CsiMem) { el.AddFrameEdgeSprings(sides); frameEdgeShells++; }
                }
                if (frameEdgeShells > 0)
                    Log.Add("frame on a panel edge: " + frameEdgeShells + " panels stiffened (ETABS edge springs)");
            }
            // pier wall groups (ETABS output by pier): panels sharing a pier name and a story
            var label = new Dictionary<Area, string>();
            foreach (var e in Shells.Where(x => !x.Floor))
                if (!string.IsNullOrEmpty(e.Obj.Pier) && !e.Obj.Pier.Equals("None", StringComparison.OrdinalIgnoreCase))
                    label[e.Obj] = e.Obj.Pier;
            // Shells are grouped by "label|story". Unlabelled shells get a null key and are
            // dropped.
            foreach (var grp in Shells.GroupBy(x => label.ContainsKey(x.Obj) ? label[x.Obj] + "|" + x.Obj.Story : null).Where(g => g.Key != null))
            {
                var pg = new PierDef { Label = grp.Key.Split('|')[0], Story = grp.Key.Split('|')[1] };
                pg.Els.AddRange(grp);
                var all = pg.Els.SelectMany(e => e.N).Distinct().ToList();
                // The pier spans from the lowest to the highest node Z. Nodes within 0.01 of
                // either level go into the bottom or top joint sets.
                pg.Zb = all.Min(j => j.Z); pg.Zt = all.Max(j => j.Z);
                foreach (var j in all) { if (Math.Abs(j.Z - pg.Zb) < 0.01) pg.Bot.Add(j); if (Math.Abs(j.Z - pg.Zt) < 0.01) pg.Top.Add(j); }
                // Centroid computes the group's plan centroid at the base and top levels.
                Centroid(pg.Els, pg.Zb, out pg.Xb, out pg.Yb);
                Centroid(pg.Els, pg.Zt, out pg.Xt, out pg.Yt);
                PierDefs.Add(pg);
            }
            // The skipped count lumps together walls and floors skipped for shape, material, or a
            // failed element build.
            Log.Add("walls: " + Shells.Count + " shell elements" + (skipped > 0 ? " (" + skipped + " wall objects skipped: not a quadrilateral or no material)" : "")
                    + ", " + PierDefs.Count + " pier groups");
        }
    }
}
