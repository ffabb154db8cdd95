/*
 * Finds joints that lie on shell or floor-deck edges and ties them to those edges, assembles the
 * constraint-reduced stiffness and load vector, runs the P-delta iteration, and recovers joint
 * displacements and frame end forces. Each joint DOF maps through Expr to an array of Terms
 * (equation index and coefficient). Assembly, loading and result recovery all go through that same
 * map, so Expr must hold an expression for every DOF an element touches before Assemble or
 * LoadVector runs. SolveTieChains fills in the tied DOFs that are still unresolved. PDeltaIterate
 * reassembles with the axial forces from each solve and leaves a factored K and PDeltaN, which
 * EndForces uses through AddGeometric.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver
{
    public partial class Analysis
    {
        // Tied DOFs that are not independent: a tie may refer to DOFs that are
        // themselves tied. The whole chain is solved as one linear system so that
        // every resulting expression refers straight to free DOFs.
        void SolveTieChains(Dictionary<int, Tuple<Joint, Joint, double>> tied)
        {
            // pos maps each unresolved tied DOF code (6·joint index + component) to its row in the
            // chain system, and ids is the reverse map. Only DOFs whose Expr is still null become
            // unknowns; DOFs already set are treated as known.
            var pos = new Dictionary<int, int>();
            var ids = new List<int>();
            foreach (var g in tied)
                for (int c = 0; c < 6; c++)
                    if (Expr[6 * g.Key + c] == null) { pos[6 * g.Key + c] = ids.Count; ids.Add(6 * g.Key + c); }
            int np = ids.Count;
            var A = new double[np, np];
            var ch = new Dictionary<int, double>[np];
            // Each row states x_i − Σ v·x_parent = Σ v·(known expression), so A·x = ch, where ch
            // holds combinations of free equations. Example with linear ties: P sits at tq 0.5 on
            // a–b, and b's DOF sits at tq 0.25 on c–d, with a, c and d free. Row P is [1, −0.5]
            // with ch = 0.5a, and row b is [0, 1] with ch = 0.75c + 0.25d. Solving gives P = 0.5a
            // + 0.375c + 0.125d.
            for (int i = 0; i < np; i++)
            {
                A[i, i] = 1;
                int cs = ids[i];
                int id = cs / 6, c = cs % 6;

                var t = tied[id];
                // Rows of q are the tied point's 6 DOFs; columns 0–5 are the first end's DOFs and
                // columns 6–11 the second end's.
                var q = TieCubic ? CubicTie(t.Item1, t.Item2, t.Item3) : new double[6, 12];
                // linear ties: DOF c follows the same DOF of the edge ends, weighted 1 − tq and tq
                if (!TieCubic) { q[c, c] = 1 - t.Item3; q[c, 6 + c] = t.Item3; }
                ch[i] = new Dictionary<int, double>();
                for (int w = 0; w < 2; w++)
                {
                    Joint jo = w == 0 ? t.Item1 : t.Item2;
                    for (int c2 = 0; c2 < 6; c2++)
                    {
                        double v = q[c, 6 * w + c2];                                     // ∂x_DOF/∂u_jo,c2
                        if (v == 0) continue;
                        int code = 6 * jo.Index + c2;
                        int parent;
                        // An end DOF that is itself an unknown moves to the left side as a
                        // coupling in A. Otherwise its known expression is expanded into free
                        // equations on the right side, merged by equation index. An end DOF that
                        // is neither contributes nothing.
                        if (pos.TryGetValue(code, out parent)) A[i, parent] -= v;
                        else if (Expr[code] != null) foreach (var tm in Expr[code])
                            { double cur; ch[i].TryGetValue(tm.Eq, out cur); ch[i][tm.Eq] = cur + v * tm.C; }
                    }
                }
            }

            // Invert A.
            var inv = new double[np, np];
            for (int i = 0; i < np; i++) inv[i, i] = 1;
            // Gauss-Jordan elimination with partial pivoting applies every row operation to both A
            // and inv, so A ends as the identity and inv as A's inverse. A pivot below 1e-12, even
            // after picking the largest in the column, means the chain has no unique solution and
            // the solve throws.
            for (int b = 0; b < np; b++)
            {
                int r = b;
                for (int i = b + 1; i < np; i++)
                    if (Math.Abs(A[i, b]) > Math.Abs(A[r, b])) r = i;
                if (Math.Abs(A[r, b]) < 1e-12) throw new InvalidOperationException("edge ties: singular tie chain");
                if (r != b) for (int c = 0; c < np; c++)
                {
                    double tq = A[b, c]; A[b, c] = A[r, c]; A[r, c] = tq;
                    tq = inv[b, c]; inv[b, c] = inv[r, c]; inv[r, c] = tq;
                }
                double p = A[b, b];
                for (int c = 0; c < np; c++) { A[b, c] /= p; inv[b, c] /= p; }
                for (int i = 0; i < np; i++) if (i != b && A[i, b] != 0)
                {
                    double f = A[i, b];
                    for (int c = 0; c < np; c++) { A[i, c] -= f * A[b, c]; inv[i, c] -= f * inv[b, c]; }
                }
            }

            // Row i of inv times the right-hand sides expresses DOF i directly in free equations:
            // combo = Σ_j inv[i,j]·ch[j]. Weights under 1e-15 are skipped and resulting
            // coefficients under 1e-14 are dropped, so numerical leftovers add no couplings.
            for (int i = 0; i < np; i++)
            {
                var combo = new Dictionary<int, double>();
                for (int j = 0; j < np; j++)
                {
                    double w = inv[i, j];
                    if (Math.Abs(w) < 1e-15) continue;
                    foreach (var kv in ch[j]) { double cur; combo.TryGetValue(kv.Key, out cur); combo[kv.Key] = cur + w * kv.Value; }
                }
                Expr[ids[i]] = combo.Where(x2 => Math.Abs(x2.Value) > 1e-14).Select(x2 => new Term(x2.Key, x2.Value)).ToArray();
            }
            Log.Add("edge ties: " + np + " tied DOFs solved together (chains)");
        }

        // matrix taking a's and b's 6 DOFs to a point at parametric position tq on the line a-b
        static double[,] CubicTie(Joint a, Joint b, double tq)
        {
            // Builds the 6×12 map with cubic Hermite functions in tq. The axial part (projector
            // e1·e1ᵀ) and the torsion interpolate linearly. Transverse translation uses A and C on
            // the end translations and L·B, L·D on the end rotations. Transverse rotation uses the
            // derivatives divided by L. E is the cross-product matrix of e1, so E·θ = e1 × θ. At
            // tq 0 the map picks a's DOFs and at tq 1 it picks b's. Example at tq 0.5: A = C =
            // 0.5, B = 0.125, D = −0.125, A1 = −1.5, C1 = 1.5, B1 = D1 = −0.25.
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z, L = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double[] e1 = { dx / L, dy / L, dz / L };
            double A = 1 - 3 * tq * tq + 2 * tq * tq * tq, B = tq - 2 * tq * tq + tq * tq * tq;
            double C = 3 * tq * tq - 2 * tq * tq * tq, D = -tq * tq + tq * tq * tq;
            double A1 = -6 * tq + 6 * tq * tq, B1 = 1 - 4 * tq + 3 * tq * tq, C1 = 6 * tq - 6 * tq * tq, D1 = -2 * tq + 3 * tq * tq;
            var k = new double[6, 12];
            double[,] E = { { 0, -e1[2], e1[1] }, { e1[2], 0, -e1[0] }, { -e1[1], e1[0], 0 } };
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
            {
                double e = e1[i] * e1[j], w = (i == j ? 1 : 0) - e;
                k[i, j] = (1 - tq) * e + A * w;          k[i, 6 + j] = tq * e + C * w;
                k[i, 3 + j] = -L * B * E[i, j];          k[i, 9 + j] = -L * D * E[i, j];
                k[3 + i, j] = A1 / L * E[i, j];          k[3 + i, 6 + j] = C1 / L * E[i, j];
                k[3 + i, 3 + j] = (1 - tq) * e + B1 * w; k[3 + i, 9 + j] = tq * e + D1 * w;
            }
            return k;
        }

        // Joints lying on a shell edge, strictly between its ends, are tied to that
        // edge: either by constraint beams along the edge (TieBeams), or by following
        // the edge ends through a cubic interpolation (EdgeTies). Joints on floor
        // deck edges follow those edges the same way.
        void BuildEdgeTies()
        {
            EdgeTies.Clear(); TieBeamList.Clear();
            int made = 0;
            // Returns after clearing, so with no shells or with the option off both lists stay
            // empty; deck ties are not built in that case either.
            if (Shells.Count == 0 || !Opt.EdgeTies) return;
            // onShell marks the nodes of every shell; on floor shells only such joints may be
            // tied.
            var onShell = new bool[nJ];
            foreach (var s in Shells) for (int j = 0; j < s.Nodes; j++) onShell[s.N[j].Index] = true;
            // best keeps one edge per joint. The first edge that accepts a joint wins, because the
            // later candidate filters exclude joints already in best.
            var best = new Dictionary<Joint, Tuple<Joint, Joint, double>>();
            foreach (var sh in Shells)
                if (!sh.Floor || sh.Obj.MembraneMesh == null)
                for (int i = sh.Nodes, j = 0; j < i; j++)
                {
                    // Edges run around the node loop, with the last node wrapping back to the
                    // first. Repeated nodes and edges shorter than 1e-3 are skipped.
                    var a = sh.N[j]; var b = sh.N[(j + 1) % i];
                    if (a == b) continue;
                    double ex = b.X - a.X, ey = b.Y - a.Y, ez = b.Z - a.Z, edgeLen = Math.Sqrt(ex * ex + ey * ey + ez * ez);
                    if (edgeLen < 1e-3) continue;
                    // A bounding box grown by 1e-3 on each side preselects candidates before the
                    // exact projection test.
                    double xmin = Math.Min(a.X, b.X) - 1e-3, xmax = Math.Max(a.X, b.X) + 1e-3;
                    double ymin = Math.Min(a.Y, b.Y) - 1e-3, ymax = Math.Max(a.Y, b.Y) + 1e-3;
                    double zmin = Math.Min(a.Z, b.Z) - 1e-3, zmax = Math.Max(a.Z, b.Z) + 1e-3;
                    var ties = M.JointList.Where(p => Active[p.Index] && p.X >= xmin && p.X <= xmax && p.Y >= ymin && p.Y <= ymax && p.Z >= zmin && p.Z <= zmax
                        && (onShell[p.Index] || !sh.Floor)
                        && !sh.N.Contains(p) && !best.ContainsKey(p)
                        && !(TieSameStory && p.Story != sh.Obj.Story)).ToList();
                    foreach (var p in ties)
                    {
                        // tq is the projection parameter of p on a→b: 0 at a and 1 at b. Example:
                        // a at (0,0,0), b at (4,0,0) and p at (1,0,0) give tq 0.25. Joints within
                        // 1e-3 of either end, or more than 1e-3 off the line (squared distance
                        // 1e-6), are rejected.
                        var tq = ((p.X - a.X) * ex + (p.Y - a.Y) * ey + (p.Z - a.Z) * ez) / (edgeLen * edgeLen);
                        if (tq * edgeLen < 1e-3 || (1 - tq) * edgeLen < 1e-3) continue;
                        double fx = a.X + tq * ex - p.X, fy = a.Y + tq * ey - p.Y, fz = a.Z + tq * ez - p.Z;
                        if (fx * fx + fy * fy + fz * fz > 1e-6) continue;
                        if (TieBeams)
                        {
                            if (sh.Obj.Prop == null) continue;
                            Material mt;
                            if (!M.Materials.TryGetValue(sh.Obj.Prop.Mat ?? "", out mt)) continue;
                            double th = sh.Obj.Prop.MembraneThickness > 0 ? sh.Obj.Prop.MembraneThickness : sh.Obj.Prop.Thickness;
                            // h is the shell area divided by the edge length. G falls back to E /
                            // (2(1+ν)) when it is not given; for example, E 200 and ν 0.25 give G
                            // 80.
                            double h = sh.Area2D / edgeLen, G = mt.G > 0 ? mt.G : mt.E / (2 * (1 + mt.Nu));
                            // Each accepted joint splits the edge into two constraint beams, a–p
                            // and p–b. Joints tied by beams are not entered into best, so one
                            // joint can receive beams from several shells, each counted in made.
                            TieBeamList.Add(Tuple.Create(a, p, TieBeamK(a, p, sh.E3, mt.E, G, th, h)));
                            TieBeamList.Add(Tuple.Create(p, b, TieBeamK(p, b, sh.E3, mt.E, G, th, h)));
                            if (TieAB)
                            {
                                // With TieAB, a full a–b beam is added with negated stiffness,
                                // which subtracts one a–b beam's stiffness from the two segment
                                // beams.
                                var kab = TieBeamK(a, b, sh.E3, mt.E, G, th, h);
                                for (int r = 0; r < 12; r++) for (int c = 0; c < 12; c++) kab[r, c] = -kab[r, c];
                                TieBeamList.Add(Tuple.Create(a, b, kab));
                            }
                            made++;
                            if (Environment.GetEnvironmentVariable("SOLVER_DBGTIES") == "1")
                                Log.Add("tiebeam " + p.Name + " on " + a.Name + "-" + b.Name + " shell " + sh.Obj.Name + " (" + sh.Obj.Label + ") t=" + th
                                    + " h=" + h.ToString("0.000") + " vertical=" + (Math.Abs(ez) > 0.9 * edgeLen));
                        }
                        else if (!best.ContainsKey(p)) best[p] = Tuple.Create(a, b, tq);
                    }
                }
            // Floor decks meshed only along their edges: joints lying on such an
            // edge follow it as well.
            if (DeckTies)
                foreach (var w in M.Areas.Where(x => x.Kind == "Floor" && x.EdgeMesh != null && x.Mesh == null && x.MembraneMesh == null))
                    foreach (var ih in w.EdgeMesh)
                        for (int i = ih.Length, j = 0; j < i; j++)
                        {
                            // Each EdgeMesh loop of a floor deck meshed only along its edges is
                            // walked like a shell edge. Both ends must be non-null, distinct and
                            // active, and candidates need not be shell nodes here.
                            var a = ih[j]; var b = ih[(j + 1) % i];
                            if (a == null || b == null || a == b || !Active[a.Index] || !Active[b.Index]) continue;
                            double ex = b.X - a.X, ey = b.Y - a.Y, ez = b.Z - a.Z, edgeLen = Math.Sqrt(ex * ex + ey * ey + ez * ez);
                            if (edgeLen < 1e-3) continue;
                            double xmin = Math.Min(a.X, b.X) - 1e-3, xmax = Math.Max(a.X, b.X) + 1e-3;
                            double ymin = Math.Min(a.Y, b.Y) - 1e-3, ymax = Math.Max(a.Y, b.Y) + 1e-3;
                            double zmin = Math.Min(a.Z, b.Z) - 1e-3, zmax = Math.Max(a.Z, b.Z) + 1e-3;
                            var ties = M.JointList.Where(p => Active[p.Index] && p.X >= xmin && p.X <= xmax && p.Y >= ymin && p.Y <= ymax && p.Z >= zmin && p.Z <= zmax
                                && !ih.Contains(p) && !best.ContainsKey(p) && !(TieSameStory && p.Story != w.Story)).ToList();
                            foreach (var p in ties)
                            {
                                var tq = ((p.X - a.X) * ex + (p.Y - a.Y) * ey + (p.Z - a.Z) * ez) / (edgeLen * edgeLen);
                                if (tq * edgeLen < 1e-3 || (1 - tq) * edgeLen < 1e-3) continue;
                                double fx = a.X + tq * ex - p.X, fy = a.Y + tq * ey - p.Y, fz = a.Z + tq * ez - p.Z;
                                if (fx * fx + fy * fy + fz * fz > 1e-6) continue;
                                // Deck ties go into best whether or not TieBeams is set.
                                best[p] = Tuple.Create(a, b, tq);
                            }
                        }
            if (made > 0) Log.Add("edge constraints: " + made + " (joint, shell edge) pairs → " + TieBeamList.Count + " constraint beams (ETABS '@LC')");
            int skipped = 0;
            foreach (var g in best)
            {
                // A tie whose edge end is itself tied is kept for the chain solve;
                // with chains off it is skipped.
                if (!TieChains && (best.ContainsKey(g.Value.Item1) || best.ContainsKey(g.Value.Item2))) { skipped++; continue; }
                // EdgeTies items are ordered: tied joint, edge start, edge end, tq.
                EdgeTies.Add(Tuple.Create(g.Key, g.Value.Item1, g.Value.Item2, g.Value.Item3));
            }
            // Per-tie logging runs only when the environment variable equals "1".
            if (Environment.GetEnvironmentVariable("SOLVER_DBGTIES") == "1")
                foreach (var g in EdgeTies)
                    Log.Add("tie " + g.Item1.Name + " (" + g.Item1.X + "," + g.Item1.Y + "," + g.Item1.Z + ") on " + g.Item2.Name + "-" + g.Item3.Name + " t=" + g.Item4.ToString("0.000") + " shellnode=" + onShell[g.Item1.Index]);
            if (EdgeTies.Count > 0 || skipped > 0) Log.Add("edge ties: " + EdgeTies.Count + " joints follow the shell edge they lie on" + (skipped > 0 ? " (" + skipped + " skipped: edge end tied itself)" : ""));
        }

        /// <summary>
        /// Returns the 12 DOF expressions of a frame element, end A's six then end B's six,
        /// matching the row order of element stiffness matrices and T. The returned arrays are
        /// Expr's own array references.
        /// </summary>
        Term[][] ElemExpr(FrameElement e)
        {
            var x = new Term[12][];
            for (int i = 0; i < 6; i++) { x[i] = Expr[6 * e.A.Index + i]; x[6 + i] = Expr[6 * e.B.Index + i]; }
            return x;
        }

        // ---------------------------------------------------- assembly and solve
        Skyline Assemble(Dictionary<FrameElement, double> axial)
        {
            // sparsity: a row joins a column only where they interact
            var colFirst = Enumerable.Range(0, NEq).ToArray();
            // colFirst[eq] is the lowest equation that eq couples with, starting at eq itself for
            // the diagonal. Every equation an element touches is lowered to that element's
            // smallest equation. For example, an element over equations 7, 12 and 20 sets colFirst
            // of 12 and 20 to at most 7. An element whose DOFs have no terms changes nothing.
            foreach (var e in Elems)
            {
                var x = ElemExpr(e);
                int mn = int.MaxValue;
                foreach (var r in x) foreach (var t in r) mn = Math.Min(mn, t.Eq);
                foreach (var r in x) foreach (var t in r) colFirst[t.Eq] = Math.Min(colFirst[t.Eq], mn);
            }
            foreach (var s in Shells)
            {
                var x = ShellExpr(s);
                int mn = int.MaxValue;
                foreach (var r in x) foreach (var t in r) mn = Math.Min(mn, t.Eq);
                foreach (var r in x) foreach (var t in r) colFirst[t.Eq] = Math.Min(colFirst[t.Eq], mn);
            }
            foreach (var tb in TieBeamList)
            {
                var x = TieExpr(tb.Item1, tb.Item2); int mn = int.MaxValue;
                foreach (var r in x) foreach (var t in r) mn = Math.Min(mn, t.Eq);
                foreach (var r in x) foreach (var t in r) colFirst[t.Eq] = Math.Min(colFirst[t.Eq], mn);
            }
            foreach (var p in SpringJoints)
                for (int dof = 0; dof < 6; dof++)
                {
                    var c = Expr[6 * p.Index + dof];
                    // A spring on a DOF with a single term adds only to the diagonal, so only
                    // expressions with two or more terms widen the profile.
                    if (c.Length >= 2)
                    {
                        int mn = c.Min(tm => tm.Eq);
                        foreach (var tm in c) colFirst[tm.Eq] = Math.Min(colFirst[tm.Eq], mn);
                    }
                }
            var K = new Skyline(colFirst);

            // A null axial means a linear assembly: every frame gets axial force 0 and shell Kg is
            // cleared. Otherwise axial must hold an entry for every element.
            var ke = Elems.Select(e => new { e, kg = e.StiffnessGlobal(axial != null ? axial[e] : 0) }).ToList();
            if (axial == null) foreach (var s in Shells) s.Kg = null;       // linear: no geometric stiffness
            foreach (var x in ke) Scatter(K, ElemExpr(x.e), x.kg);
            foreach (var s in Shells)
            {   // shells add their geometric stiffness Kg, where built, to the linear K
                if (s.Kg == null) Scatter(K, ShellExpr(s), s.K);        // no compression → linear
                else
                {
                    var ks = new double[24, 24];
                    for (int i = 0; i < 24; i++) for (int j = 0; j < 24; j++)
                        ks[i, j] = s.K[i, j] + s.Kg[i, j];
                    Scatter(K, ShellExpr(s), ks);
                }
            }
            foreach (var tb in TieBeamList) Scatter(K, TieExpr(tb.Item1, tb.Item2), tb.Item3);
            // Joint springs on unrestrained DOFs.
            foreach (var p in SpringJoints)
                for (int dof = 0; dof < 6; dof++)
                {
                    double k = p.Spring[dof];
                    if (k == 0 || p.Restraint[dof]) continue;
                    var c = Expr[6 * p.Index + dof];
                    // A spring k on a DOF expressed as Σ C·eq adds k·Ci·Cj for each pair of terms.
                    // Only pairs with ti.Eq ≤ tj.Eq are added, matching the upper-triangle
                    // storage. Zero springs and restrained DOFs are skipped.
                    foreach (var ti in c) foreach (var tj in c)
                            if (ti.Eq <= tj.Eq) K.Add(ti.Eq, tj.Eq, ti.C * tj.C * k);
                }
            return K;
        }

        /// <summary>
        /// Adds xᵀ·k·x into K, where entry k[i,j] reaches every pair of terms of DOF i and DOF j
        /// with weight a.C·b.C. If equation 3 is in x[i] and equation 8 is in x[j], pair (i,j) adds
        /// to (3,8), while (j,i) would add to (8,3) and is skipped. The stored upper entry is
        /// therefore exactly (xᵀkx)[3,8], with no double count. Zero entries are skipped.
        /// </summary>
        static void Scatter(Skyline K, Term[][] x, double[,] k)
        {
            int n = x.Length;
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
                {
                    double v = k[i, j];
                    if (v == 0) continue;
                    foreach (var a in x[i]) foreach (var b in x[j]) if (a.Eq <= b.Eq) K.Add(a.Eq, b.Eq, a.C * b.C * v);
                }
        }

        /// <summary>
        /// Holds one load combination: the right-hand side by equation, plus the per-element
        /// fixed-end actions that EndForces adds back.
        /// </summary>
        public class Combined
        {
            public double[] Rhs;
            // Keyed by pattern name (case-insensitive); repeated names are summed.
            public Dictionary<string, double> Pats;
            /// <summary>
            /// Each frame's span loads, paired with their nonzero pattern weights.
            /// </summary>
            public Dictionary<Frame, List<KeyValuePair<SpanLoad, double>>> Span = new Dictionary<Frame, List<KeyValuePair<SpanLoad, double>>>();
            public Dictionary<FrameElement, double[]> Rf = new Dictionary<FrameElement, double[]>();   // condensed fixed-end actions, local
            public Dictionary<FrameElement, double[]> Rt = new Dictionary<FrameElement, double[]>();   // total fixed-end actions, local
        }

        public Combined LoadVector(IEnumerable<KeyValuePair<string, double>> patterns)
        {
            // Pattern scales whose names match up to case are summed; for example, ("Dead", 1.2)
            // and ("DEAD", 0.2) give 1.4. Later lookups of span-load patterns are also
            // case-insensitive.
            var cb = new Combined { Rhs = new double[NEq], Pats = patterns.GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(gp => gp.Key, gp => gp.Sum(p => p.Value), StringComparer.OrdinalIgnoreCase) };
            foreach (var fr in M.Frames)
            {
                var fl = new List<KeyValuePair<SpanLoad, double>>();
                foreach (var sp in fr.Loads)
                {
                    double w;
                    if (cb.Pats.TryGetValue(sp.Pattern, out w) && w != 0) fl.Add(new KeyValuePair<SpanLoad, double>(sp, w));
                }
                // Frames without weighted loads get no Span, Rf or Rt entry.
                if (fl.Count == 0) continue;
                cb.Span[fr] = fl;
                foreach (var e in ByFrame[fr])
                {
                    var rf = new double[12]; var rt = new double[12];         // local fixed-end actions by pattern weight
                    foreach (var kv in fl) e.AddFixedEnd(kv.Key, kv.Value, rf, rt);
                    e.CondenseLoad(rf);
                    cb.Rf[e] = rf;
                    var rt2 = new double[12]; for (int i = 0; i < 12; i++) rt2[i] = rf[i] + rt[i]; cb.Rt[e] = rt2;   // total fixed-end actions
                    var T = e.T();
                    var x = ElemExpr(e);
                    // The equivalent joint load is −Tᵀ·rt2: the fixed-end actions are rotated to
                    // global with T's transpose and negated. They are then spread over equations
                    // by each term's coefficient, the same transpose mapping that Scatter uses for
                    // stiffness.
                    for (int i = 0; i < 12; i++)
                    {
                        double g = 0;
                        for (int j = 0; j < 12; j++) g -= T[j, i] * rt2[j];
                        foreach (var t in x[i]) cb.Rhs[t.Eq] += t.C * g;
                    }
                }
            }
            foreach (var kv in cb.Pats)
            {
                double[] jl;
                if (!JointLoads.TryGetValue(kv.Key, out jl)) continue;
                // JointLoads holds 6 values per joint for each pattern, indexed 6·j + c. Each
                // nonzero value is scaled by the pattern weight and spread over that DOF's terms.
                for (int j = 0; j < nJ; j++)
                    for (int c = 0; c < 6; c++)
                    {
                        double F = jl[6 * j + c] * kv.Value;
                        if (F == 0) continue;
                        foreach (var t in Expr[6 * j + c]) cb.Rhs[t.Eq] += t.C * F;
                    }
            }
            return cb;
        }

        void PDeltaIterate()
        {
            // second-order by fixed point on the axial forces
            var cb = LoadVector(M.PDelta);
            // With ax null, the first pass factors K exactly as it was assembled before this call.
            Dictionary<FrameElement, double> ax = null;
            double[] u = null;
            // At most 12 passes. Each pass solves with the current K, takes each element's axial
            // force as its negated local end-A axial force, and the next pass reassembles with
            // those forces.
            for (int it = 1; it <= 12; it++)
            {
                if (it > 1) K = Assemble(ax);
                K.Factor();
                var r = (double[])cb.Rhs.Clone();
                K.Solve(r);
                var na = new Dictionary<FrameElement, double>();
                foreach (var e in Elems)
                {
                    var f = EndForces(e, r, cb);
                    na[e] = -f[0];
                }
                // shell geometric stiffness, rebuilt from the latest displacements
                if (ShellElement.ShellPDelta) foreach (var s in Shells) s.BuildGeometric(ShellDisp(r, s));
                // The change is ‖r − u‖ / ‖r‖ against the previous solution, and 1 on the first
                // pass; for example, norms of 0.01 and 10 give 0.001. Math.Max guards against an
                // all-zero solution.
                double ch = u == null ? 1 : Math.Sqrt(Enumerable.Zip(r, u, (a, b) => (a - b) * (a - b)).Sum()
                    / Math.Max(1e-30, r.Sum(a => a * a)));
                Log.Add("p-delta iteration " + it + ": relative change " + ch.ToString("0.000000"));
                ax = na; u = r;
                // The loop can stop from the second pass on, once the change falls below
                // M.PDeltaTol.
                if (it > 1 && ch < M.PDeltaTol) break;
            }
            // K is rebuilt and factored once more from the last axial forces, and PDeltaN keeps
            // those forces for AddGeometric.
            K = Assemble(ax);
            K.Factor();
            PDeltaN = ax;
        }

        // ---------------------------------------------------- results
        public double[] JointDisp(double[] u, Joint j)
        {
            // Each DOF value is Σ C·u[Eq] over its expression, so an empty expression gives 0. u
            // must be indexed by equation, such as the vector that K.Solve fills.
            var r = new double[6];
            for (int c = 0; c < 6; c++)
                foreach (var t in Expr[6 * j.Index + c]) r[c] += t.C * u[t.Eq];
            return r;
        }

        /// <summary>
        /// Gathers both ends' global displacements in ElemExpr order and rotates them with T into
        /// the element's local axes.
        /// </summary>
        public double[] LocalDisp(FrameElement e, double[] u)
        {
            var d = new double[12];
            Array.Copy(JointDisp(u, e.A), 0, d, 0, 6);
            Array.Copy(JointDisp(u, e.B), 0, d, 6, 6);
            var T = e.T();
            var q = new double[12];
            for (int i = 0; i < 12; i++)
            {
                double v = 0;
                for (int j = 0; j < 12; j++) v += T[i, j] * d[j];
                q[i] = v;
            }
            return q;
        }

        /// <summary>
        /// Local end forces are e.K times the local displacements, plus the combination's condensed
        /// fixed-end actions Rf when cb has an entry for the element. cb may be null, and geometric
        /// false skips the P-delta shear.
        /// </summary>
        public double[] EndForces(FrameElement e, double[] u, Combined cb, bool geometric = true)
        {
            var ug = new double[12];
            Array.Copy(JointDisp(u, e.A), 0, ug, 0, 6); Array.Copy(JointDisp(u, e.B), 0, ug, 6, 6);
            var T = e.T();
            var ul = new double[12];
            for (int i = 0; i < 12; i++)
            {
                double v = 0;
                for (int j = 0; j < 12; j++) v += T[i, j] * ug[j];
                ul[i] = v;
            }
            var f = new double[12];
            for (int i = 0; i < 12; i++)
            {
                double v = 0;
                for (int j = 0; j < 12; j++) v += e.K[i, j] * ul[j];
                f[i] = v;
            }
            double[] rf;
            if (cb != null && cb.Rf.TryGetValue(e, out rf)) for (int i = 0; i < 12; i++) f[i] += rf[i];
            if (geometric) AddGeometric(e, ug, f);
            return f;
        }

        // P-delta shear: the member's axial force acting through its chord
        // rotation, added to the end forces along the member's local axes.
        void AddGeometric(FrameElement e, double[] dj, double[] f)
        {
            double n;
            // Returns unchanged when geometric forces are off, when no P-delta forces are stored,
            // or when the element has no force or a zero one.
            if (_noGeo || PDeltaN == null || !PDeltaN.TryGetValue(e, out n) || n == 0) return;
            double L = Math.Sqrt((e.B.X - e.A.X) * (e.B.X - e.A.X) + (e.B.Y - e.A.Y) * (e.B.Y - e.A.Y) + (e.B.Z - e.A.Z) * (e.B.Z - e.A.Z));
            double[] Ln = new double[] { (e.B.X - e.A.X) / L, (e.B.Y - e.A.Y) / L, (e.B.Z - e.A.Z) / L };
            // v is end A's translation minus end B's. Removing its axial component s leaves the
            // transverse relative displacement, and n/L times that gives the shear pair. Example:
            // n 100, L 4 and a transverse offset of 0.02 give 0.5.
            double[] v = new double[] { dj[0] - dj[6], dj[1] - dj[7], dj[2] - dj[8] };
            double s = Ln[0] * v[0] + Ln[1] * v[1] + Ln[2] * v[2];
            var cr = new double[3];
            for (int i = 0; i < 3; i++) cr[i] = n / L * (v[i] - Ln[i] * s);
            var ax = new[] { e.E1, e.E2, e.E3 };
            // The shear vector is projected onto the element axes E1–E3, added at end A and
            // subtracted at end B, so the pair balances itself.
            for (int i = 0; i < 3; i++)
            {
                double df = ax[i][0] * cr[0] + ax[i][1] * cr[1] + ax[i][2] * cr[2];
                f[0 + i] += df; f[6 + i] -= df;
            }
        }

    }
}
