/*
 * Turns a solved displacement vector into a case's stored results and also runs modal analysis by
 * Ritz vectors. Collect reads `u` for diaphragm, joint, drift, member-station, pier and extra
 * results, then writes optional diagnostic lines to the shared `Log` when `SOLVER_DBG*`
 * environment variables are set. `ModalFromModel` picks `Ritz` or `Modal`. `Ritz` turns starting
 * loads on the mass DOFs into M-orthonormal vectors through K⁻¹, solves the small projected
 * eigenproblem with `Jacobi`, and fills `Periods`, `Omega`, `ModeShapes`, participation factors
 * and mass ratios. `FreeX` and `FreeY` map an equation number back to a joint coordinate for the
 * rotational inertia load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace EtabsSolver
{
    public partial class Analysis
    {
        // ---------------------------------------------------------------- extract
        void Collect(CaseResult res, double[] u, Combined c)
        {
            // DriftPairs and Stations are built lazily on the first call and then reused for every
            // later case.
            if (DriftPairs == null) BuildDriftPairs();
            if (Stations == null) BuildStations();

            // diaphragm results come straight from the constraint-level DOFs
            foreach (var d in Diaphs)
                res.Diaph[d.Key] = new[] { u[d.Eq], u[d.Eq + 1], u[d.Eq + 2] };

            // joint displacement
            foreach (var j in M.JointList)
                if (Active[j.Index])
                    res.JointU[j.Name] = JointDisp(u, j);

            // story drift
            foreach (var p in DriftPairs)
            {
                var du = JointDisp(u, p.Item1);
                var db = JointDisp(u, p.Item2);
                // Height is Item1's Z minus Item2's Z, so each drift is the relative displacement
                // per unit height between the two joints of the pair.
                double h = p.Item1.Z - p.Item2.Z;
                for (int dir = 0; dir < 2; dir++)
                {
                    string k = p.Item3 + "|" + (dir == 0 ? "X" : "Y");
                    // Example: Item1 moves 0.012 in X, Item2 moves 0.004, and h = 4; then d =
                    // 0.008 / 4 = 0.002.
                    double d = Math.Abs(du[dir] - db[dir]) / h;
                    // Keyed by Item1's name and direction, so a joint that is Item1 in several
                    // pairs keeps only the value from the last pair processed.
                    res.JointDrift[p.Item1.Name + "|" + (dir == 0 ? "X" : "Y")] = d;
                    // Story drift keeps the largest value over every pair that shares Item3 and
                    // direction.
                    res.Drift[k] = res.Drift.TryGetValue(k, out double cur) ? Math.Max(cur, d) : d;
                }
            }

            // member force diagrams — stations are independent, compute them in parallel
            var ends = new Dictionary<string, double[]>();
            // Each station list is computed on its own thread, and the shared dictionary is
            // written only under the lock. Keys are member name plus station index.
            Parallel.ForEach(Stations, s =>
            {
                var r = s.Item2.Select(x => StationForces(s.Item1, x, u, c)).ToArray();
                lock (ends) for (int i = 0; i < r.Length; i++) ends[s.Item1.Name + "|" + i] = r[i];
            });

            // shear-wall pier results
            foreach (var p in PierDefs)
                for (int a = 0; a < 2; a++)
                    ends[PierKey(p, a)] = PierForce(p, u, a);

            // extra result extractors
            foreach (var kv in Extra) ends["X:" + kv.Key] = kv.Value(u);

            // Station, pier ("PIER:") and extra ("X:") results all share one dictionary; the
            // prefixes keep their keys apart.
            res.FrameEnds = ends;

            // shell nodal forces at the joints listed in SOLVER_DBGJ
            var dbgJ = Environment.GetEnvironmentVariable("SOLVER_DBGJ");
            // SOLVER_DBGJ holds joint names separated by semicolons. Every shell corner at one of
            // those joints logs its six nodal forces.
            if (!string.IsNullOrEmpty(dbgJ))
                foreach (var jn in dbgJ.Split(';'))
                    foreach (var s in Shells)
                        for (int n = 0; n < 4; n++)
                        {
                            if (s.N[n].Name != jn) continue;
                            // When Nodes is set, corner slots at or beyond that count are not real
                            // nodes and are skipped.
                            if (s.Nodes > 0 && n >= s.Nodes) continue;
                            // NodalForces returns six values per corner, so corner n occupies
                            // entries 6n to 6n+5.
                            var f = s.NodalForces(ShellDisp(u, s));
                            // The object's own Mod is shown when present, otherwise its property's
                            // Mod.
                            lock (Log) Log.Add("DBGJ " + res.Case + " " + jn + " " + s.Obj.Label + " n" + n + " mod=" + string.Join("/", s.Obj.Mod ?? s.Obj.Prop.Mod) +
                                " t=" + s.Obj.Prop.Thickness + " " + s.Obj.Prop.Modeling + " F=" + string.Join(" ", Enumerable.Range(0, 6).Select(k => f[6 * n + k].ToString("0.000"))));
                        }
            var dbgKU = Environment.GetEnvironmentVariable("SOLVER_DBGKU");
            // Runs only for the case named in SOLVER_DBGKC, using displacements read from the file
            // named in SOLVER_DBGKU instead of `u`.
            if (!string.IsNullOrEmpty(dbgKU) && res.Case == Environment.GetEnvironmentVariable("SOLVER_DBGKC"))
            {
                // The header line is skipped, and each row is a joint name followed by
                // comma-separated invariant-culture numbers. A repeated joint name makes
                // ToDictionary throw.
                var uk = System.IO.File.ReadAllLines(dbgKU).Skip(1).Select(l => l.Split(',')).ToDictionary(p => p[0], p => p.Skip(1).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
                var labs = (Environment.GetEnvironmentVariable("SOLVER_DBGKE") ?? "").Split(';');
                // Shells listed by label or name in SOLVER_DBGKE are chosen; "*" selects every
                // shell that is not a floor.
                foreach (var s in Shells.Where(x => labs.Contains(x.Obj.Label) || labs.Contains(x.Obj.Name) || (labs.Contains("*") && !x.Floor)))
                {
                    // A shell is skipped unless all four corners appear in the file.
                    if (!s.N.All(j => uk.ContainsKey(j.Name))) continue;
                    var us = new double[24];
                    for (int n = 0; n < 4; n++) Array.Copy(uk[s.N[n].Name], 0, us, 6 * n, 6);
                    // The drilling scale defaults to 1, meaning unchanged, when SOLVER_DBGKDRILL
                    // is missing or does not parse.
                    double dr; if (!double.TryParse(Environment.GetEnvironmentVariable("SOLVER_DBGKDRILL"), NumberStyles.Float, CultureInfo.InvariantCulture, out dr)) dr = 1;
                    if (dr != 1)
                    {
                        // scale the rotation about the shell normal by SOLVER_DBGKDRILL,
                        // only at column-connected corners when SOLVER_DBGKCOL is "1"
                        double ex = s.N[2].X - s.N[0].X, ey = s.N[2].Y - s.N[0].Y, ez = s.N[2].Z - s.N[0].Z;
                        double fx = s.N[3].X - s.N[1].X, fy = s.N[3].Y - s.N[1].Y, fz = s.N[3].Z - s.N[1].Z;
                        // The normal is the cross product of the two diagonals, N0→N2 and N1→N3,
                        // and is then normalised to unit length.
                        var nm = new[] { ey * fz - ez * fy, ez * fx - ex * fz, ex * fy - ey * fx };
                        double nn = Math.Sqrt(nm[0] * nm[0] + nm[1] * nm[1] + nm[2] * nm[2]);
                        for (int k = 0; k < 3; k++) nm[k] /= nn;
                        // When SOLVER_DBGKCOL is "1", only corners at an end of a column element
                        // are scaled.
                        var colset = Environment.GetEnvironmentVariable("SOLVER_DBGKCOL") == "1" ? new HashSet<Joint>(Elems.Where(x => x.Obj.IsColumn).SelectMany(x => new[] { x.A, x.B })) : null;
                        for (int i = 0; i < 4; i++)
                        {
                            if (colset != null && !colset.Contains(s.N[i])) continue;
                            // w is the rotation component along the normal. Adding (dr−1)·w·n
                            // makes that component dr·w and leaves the in-plane rotation
                            // unchanged; for example, dr = 0 removes the drilling rotation.
                            double w = us[6 * i + 3] * nm[0] + us[6 * i + 4] * nm[1] + us[6 * i + 5] * nm[2];
                            for (int k = 0; k < 3; k++) us[6 * i + 3 + k] += (dr - 1) * w * nm[k];
                        }
                    }
                    var f = s.NodalForces(us);
                    for (int n = 0; n < 4; n++)
                        lock (Log) Log.Add("DBGKU " + res.Case + " " + s.Obj.Name + " " + s.N[n].Name + " F=" + string.Join(" ", Enumerable.Range(0, 6).Select(k => f[6 * n + k].ToString("0.000"))));
                }
            }

            // tie-beam and frame end forces from a joint-displacement file (SOLVER_DBGFU)
            var dbgFU = Environment.GetEnvironmentVariable("SOLVER_DBGFU");
            // Runs for the same SOLVER_DBGKC case and reads the SOLVER_DBGFU file in the same
            // format as above.
            if (!string.IsNullOrEmpty(dbgFU) && res.Case == Environment.GetEnvironmentVariable("SOLVER_DBGKC"))
            {
                var uf = System.IO.File.ReadAllLines(dbgFU).Skip(1).Select(l => l.Split(',')).ToDictionary(p => p[0], p => p.Skip(1).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
                var fes = (Environment.GetEnvironmentVariable("SOLVER_DBGFE") ?? "").Split(';');
                // A tie beam is chosen if either end joint is listed in SOLVER_DBGFE. Its Item3
                // matrix multiplies the stacked end displacements directly, with no
                // transformation.
                foreach (var tb in TieBeamList.Where(x => fes.Contains(x.Item1.Name) || fes.Contains(x.Item2.Name)))
                {
                    if (!uf.ContainsKey(tb.Item1.Name) || !uf.ContainsKey(tb.Item2.Name)) continue;
                    var dU = new double[12];
                    Array.Copy(uf[tb.Item1.Name], 0, dU, 0, 6);
                    Array.Copy(uf[tb.Item2.Name], 0, dU, 6, 6);
                    var fe = new double[12];
                    for (int i = 0; i < 12; i++) { double s = 0; for (int j2 = 0; j2 < 12; j2++) s += tb.Item3[i, j2] * dU[j2]; fe[i] = s; }
                    lock (Log) Log.Add("DBGTB " + res.Case + " " + tb.Item1.Name + "-" + tb.Item2.Name + " FA=" + string.Join(" ", fe.Take(6).Select(x => x.ToString("0.0000"))) + " FB=" + string.Join(" ", fe.Skip(6).Select(x => x.ToString("0.0000"))));
                }
                // Frame elements whose object name is listed get local end forces K·T·dU, then the
                // forces are rotated back to global axes per end.
                foreach (var fr in Elems.Where(x => fes.Contains(x.Obj.Name)))
                {
                    if (!uf.ContainsKey(fr.A.Name) || !uf.ContainsKey(fr.B.Name)) continue;
                    var dU = new double[12];
                    Array.Copy(uf[fr.A.Name], 0, dU, 0, 6);
                    Array.Copy(uf[fr.B.Name], 0, dU, 6, 6);
                    var T = fr.T();           // T[local, global]
                    var uLoc = new double[12];
                    // uLoc = T·dU, because T maps global to local.
                    for (int i = 0; i < 12; i++) { double s = 0; for (int j = 0; j < 12; j++) s += T[i, j] * dU[j]; uLoc[i] = s; }
                    var fLoc = new double[12];
                    for (int i = 0; i < 12; i++) { double s = 0; for (int j = 0; j < 12; j++) s += fr.K[i, j] * uLoc[j]; fLoc[i] = s; }
                    // Called before the transform back, so whatever AddGeometric puts into fLoc
                    // appears in the logged global forces.
                    AddGeometric(fr, dU, fLoc);
                    for (int e = 0; e < 2; e++)
                    {
                        var fg = new double[6];
                        // Entries j of column e·6+k of T give fg = Tᵀ·fLoc for end e.
                        for (int k = 0; k < 6; k++) { double s = 0; for (int j = 0; j < 12; j++) s += T[j, e * 6 + k] * fLoc[j]; fg[k] = s; }
                        lock (Log) Log.Add("DBGFU " + res.Case + " " + fr.Obj.Name + " " + (e == 0 ? fr.A : fr.B).Name + " F=" + string.Join(" ", fg.Select(x => x.ToString("0.0000"))));
                    }
                }
            }

            // shell stiffness columns: nodal forces for each unit displacement (dumped once)
            var dbgK = Environment.GetEnvironmentVariable("SOLVER_DBGKMAT");
            // The dump happens once per Analysis: after any DBGKMAT line exists in Log, later
            // cases skip it.
            if (!string.IsNullOrEmpty(dbgK) && !Log.Any(l => l.StartsWith("DBGKMAT")))
            {
                foreach (var s in Shells.Where(x => dbgK.Split(';').Contains(x.Obj.Name)))
                {
                    var col = new double[24];
                    // A unit value in slot j gives column j of the shell's force response. The
                    // slot is reset to zero so the next column starts from a clean vector.
                    for (int j = 0; j < 24; j++) { col[j] = 1; var fl = s.NodalForces(col); col[j] = 0;
                        // The "R" format writes round-trip precision so the columns can be
                        // reloaded exactly.
                        Log.Add("DBGKMAT " + s.Obj.Name + " " + string.Join(" ", s.N.Select(n => n.Name)) + " col" + j + " " + string.Join(" ", fl.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))); }
                }
            }

            // frame end forces for the members listed in SOLVER_DBGF
            var dbgF = Environment.GetEnvironmentVariable("SOLVER_DBGF");
            // Needs `c`, because EndForces takes it. Members listed in SOLVER_DBGF log global and
            // local end forces together with the joint displacement.
            if (!string.IsNullOrEmpty(dbgF) && c != null)
                foreach (var fn in dbgF.Split(';'))
                    foreach (var fr in Elems.Where(x => x.Obj.Name == fn))
                    {
                        var fl = EndForces(fr, u, c, true);
                        var T = fr.T();   // T[local, global]: fg = Tᵀ·fl
                        for (int end = 0; end < 2; end++)
                        {
                            var nd = end == 0 ? fr.A : fr.B;
                            var fg = new double[6];
                            for (int i = 0; i < 6; i++)
                            {
                                double s = 0;
                                // Same Tᵀ·fl product as above, limited to the six rows of this
                                // end.
                                for (int j = 0; j < 12; j++) s += T[j, end * 6 + i] * fl[j];
                                fg[i] = s;
                            }
                            var uj = JointDisp(u, nd);
                            lock (Log) Log.Add("DBGF " + res.Case + " " + fr.Obj.Label + " " + nd.Name + " Fglob=" + string.Join(" ", fg.Select(x => x.ToString("0.000"))) +
                                " Floc=" + string.Join(" ", Enumerable.Range(0, 6).Select(k => fl[end * 6 + k].ToString("0.000"))) +
                                " U=" + string.Join(" ", uj.Select(x => x.ToString("0.000000"))));
                        }
                    }
        }

        /// <summary>
        /// Public and static so that consumers of FrameEnds can rebuild the same key. `end` is 0 or
        /// 1, matching the loop in Collect.
        /// </summary>
        public static string PierKey(PierDef p, int end) =>
            "PIER:" + p.Label + "|" + p.Story + "|" + end;
        /// <summary>
        /// Returns the first case typed "Modal - Eigen", or null when the model has none.
        /// </summary>
        public LoadCase ModalCase => M.Cases.Values.FirstOrDefault(c => c.Type == "Modal - Eigen");

        // -------------------------------------------------------------- solving
        // Modal case matching the model: eigenvalue extraction, or Ritz vectors
        // when the case asks for it.
        public void ModalFromModel()
        {
            var mc = ModalCase;
            // Without a modal case, eigen analysis runs with 12 modes.
            if (mc != null && mc.Ritz) Ritz(mc); else Modal(mc != null ? mc.MaxModes : 12);
        }

        // Ritz-vector modal analysis: starting load vectors (unit accelerations by default,
        // or the case's Ritz loads) restricted to the mass DOFs are carried through K^-1,
        // M-orthogonalised, and the modes come from the projected eigenproblem.
        public void Ritz(LoadCase mc)
        {
            int r = MassDofs.Count;
            double[][] cols = new double[r][];
            // One unit load per mass DOF. SolveMany replaces each with the full-length K⁻¹ column,
            // so later steps need no further solves.
            for (int d = 0; d < r; d++) { cols[d] = new double[NEq]; cols[d][MassDofs[d].Eq] = 1; }
            KModal.SolveMany(cols);                       // K^-1 I per mass DOF
            double[] mass = MassDofs.Select(t => t.C).ToArray();
            // Maps a load on the mass DOFs to the displacement at those DOFs, using only the
            // mass-DOF rows of the stored columns. Zero load entries are skipped.
            Func<double[], double[]> apply = g =>          // mass DOFs → mass DOFs via K^-1
            {
                var o = new double[r];
                for (int d = 0; d < r; d++) if (g[d] != 0)
                    {
                        var c = cols[d];
                        for (int i = 0; i < r; i++) o[i] += c[MassDofs[i].Eq] * g[d];
                    }
                return o;
            };
            var vecs = new List<double[]>();
            // Without case Ritz loads, the defaults are unit accelerations in X, Y and about Z.
            var loads = mc.RitzLoads.Count > 0 ? mc.RitzLoads
                : new List<string> { "Accel:UX", "Accel:UY", "Accel:RZ" };
            foreach (var spec in loads)
            {
                var rv = new double[r];
                // The text after the first colon, or the whole string when there is no colon.
                string which = spec.Substring(spec.IndexOf(':') + 1);
                if (spec.StartsWith("Accel:"))
                {
                    // inertia load of a unit acceleration
                    for (int i = 0; i < r; i++)
                    {
                        int eq = MassDofs[i].Eq;
                        // The inertia load is the DOF's mass times its X or Y influence weight.
                        if (which == "UX") rv[i] = mass[i] * _ix[i];
                        else if (which == "UY") rv[i] = mass[i] * _iy[i];
                        else if (which == "RZ")
                        {
                            // For a diaphragm DOF, X gets −Ym, Y gets Xm and the rotation gets 1.
                            // A free joint uses its own coordinates through FreeX and FreeY, and
                            // gets 0 for other DOFs.
                            var d0 = Diaphs.FirstOrDefault(q => q.Eq <= eq && eq <= q.Eq + 2);
                            if (d0 != null)
                                rv[i] = mass[i] * (eq == d0.Eq ? -d0.Ym : eq == d0.Eq + 1 ? d0.Xm : 1);
                            else                               // free joint: its own mass
                                rv[i] = mass[i] * (_ix[i] != 0 ? -FreeY(eq) : _iy[i] != 0 ? FreeX(eq) : 0);
                        }
                    }
                }
                else
                {
                    // Any other spec is taken as a named load with factor 1, and only its mass-DOF
                    // entries are kept.
                    var F = LoadVector(new[] { new KeyValuePair<string, double>(which, 1) }).Rhs;
                    for (int i = 0; i < r; i++) rv[i] = F[MassDofs[i].Eq];
                    Log.Add("Ritz: load " + which + " restricted to the mass DOFs");
                }
                // All-zero starting loads are dropped, so `vecs` may have fewer entries than
                // `loads`.
                if (rv.Any(v => v != 0)) vecs.Add(rv);
            }

            // block iteration with full M-orthogonalisation (twice); a sequence whose new
            // vector is dependent on the ones already found is frozen
            int m = Math.Min(mc.MaxModes, r);
            var Vq = new List<double[]>();     // M-orthonormal Ritz vectors on the mass DOFs
            var Wq = new List<double[]>();     // the loads whose K^-1 gives Vq
            // Cloned so that updating W does not alter the starting loads in `vecs`.
            var W = vecs.Select(v => (double[])v.Clone()).ToList();   // current load of each starting sequence
            var frozen = new bool[vecs.Count];
            int n = 0;
            // Stops when m vectors exist or every sequence is frozen. With no starting loads, the
            // loop never runs and k becomes 0.
            while (Vq.Count < m && frozen.Any(d => !d))
            {
                n++;
                // A positive RitzMaxCycles caps the number of sweeps; zero means no cap.
                if (mc.RitzMaxCycles > 0 && n > mc.RitzMaxCycles) break;
                for (int q = 0; q < vecs.Count && Vq.Count < m; q++)
                {
                    if (frozen[q]) continue;
                    var f = W[q];
                    var u = apply(f);
                    // The M-norm before orthogonalisation is the reference for the dependence
                    // test.
                    double nrm0 = Math.Sqrt(u.Select((v, i) => v * v * mass[i]).Sum());
                    // Gram–Schmidt runs twice for accuracy. Because `u` is linear in `f`,
                    // subtracting the same coefficient from both keeps u = apply(f).
                    for (int pass = 0; pass < 2; pass++)
                        for (int j = 0; j < Vq.Count; j++)
                        {
                            double c = 0; for (int i = 0; i < r; i++) c += Vq[j][i] * mass[i] * u[i];
                            var wq = Wq[j];
                            for (int i = 0; i < r; i++) { u[i] -= c * Vq[j][i]; f[i] -= c * wq[i]; }
                        }
                    double nrm = Math.Sqrt(u.Select((v, i) => v * v * mass[i]).Sum());
                    // A vector whose M-norm falls below 1e-8 of its original is treated as
                    // dependent, and its sequence stops.
                    if (nrm0 == 0 || nrm < 1e-8 * nrm0) { frozen[q] = true; }
                    else
                    {
                        // Both are scaled by the same factor to keep the load–displacement
                        // pairing.
                        for (int i = 0; i < r; i++) { u[i] /= nrm; f[i] /= nrm; }
                        Vq.Add(u); Wq.Add(f);
                        // The next load is M·u, so each sequence advances like K⁻¹M iteration.
                        W[q] = u.Select((v, i) => v * mass[i]).ToArray();   // next load: M times the new vector
                    }
                }
            }

            int k = Vq.Count;
            var T = new double[k, k];
            for (int i = 0; i < k; i++)
                for (int j = 0; j < k; j++)
                {
                    double s = 0;
                    // T[i,j] = Vq_i·Wq_j is the stiffness projected onto the Ritz basis. Because
                    // the basis is M-orthonormal, its eigenvalues are ω².
                    for (int d = 0; d < r; d++) s += Vq[i][d] * Wq[j][d];
                    T[i, j] = s;
                }
            // Rounding can make T slightly unsymmetric, so it is averaged to a symmetric matrix
            // before the Jacobi solve.
            for (int i = 0; i < k; i++)
                for (int j = i + 1; j < k; j++) { double a = (T[i, j] + T[j, i]) / 2; T[i, j] = a; T[j, i] = a; }
            Jacobi.Eigen(T, out double[] lam, out double[,] P);

            // keep the positive eigenvalues; project the modes through the Ritz vectors
            var keep = Enumerable.Range(0, k).Where(i => lam[i] > 1e-12).OrderBy(i => lam[i]).ToArray();
            // Only eigenvalues above 1e-12 are kept, in ascending order, so mk can be smaller than
            // k.
            int mk = keep.Length;
            Periods = new double[mk]; Omega = new double[mk]; ModeShapes = new double[mk][];
            Gamma0 = new double[mk]; Gamma1 = new double[mk]; MassRatioX = new double[mk]; MassRatioY = new double[mk];
            double totX = 0, totY = 0;
            // Total X and Y mass, used as the denominators of the mass ratios.
            for (int d = 0; d < r; d++) { totX += mass[d] * _ix[d]; totY += mass[d] * _iy[d]; }
            for (int m2 = 0; m2 < mk; m2++)
            {
                int col = keep[m2];
                // Example: λ = 39.48 gives ω ≈ 6.283 and period ≈ 1.0.
                Omega[m2] = Math.Sqrt(lam[col]);
                Periods[m2] = 2 * Math.PI / Omega[m2];
                var v = new double[r]; var wv = new double[r];
                // The mode is the eigenvector-weighted sum of the Ritz vectors, and wv is the
                // matching combination of their loads.
                for (int i = 0; i < k; i++)
                {
                    double s = P[i, col];
                    for (int d = 0; d < r; d++) { v[d] += s * Vq[i][d]; wv[d] += s * Wq[i][d]; }
                }
                // full-DOF mode shape: K^-1 of the combined load
                var shape = new double[NEq];
                // Summing wv times the stored K⁻¹ columns gives the mode over every equation, not
                // just the mass DOFs.
                for (int d = 0; d < r; d++) if (wv[d] != 0)
                    { var c = cols[d]; for (int e = 0; e < NEq; e++) shape[e] += wv[d] * c[e]; }
                ModeShapes[m2] = shape;
                double gx = 0, gy = 0;
                for (int d = 0; d < r; d++) { gx += mass[d] * v[d] * _ix[d]; gy += mass[d] * v[d] * _iy[d]; }
                Gamma0[m2] = gx; Gamma1[m2] = gy;
                // The mode is M-normalised, so Γ²/total mass is its effective mass ratio.
                MassRatioX[m2] = gx * gx / totX; MassRatioY[m2] = gy * gy / totY;
            }
            Log.Add("Ritz: " + k + " vectors from " + vecs.Count + " starting loads in " + n +
                " cycles (" + r + " mass DOFs); mass ratio X " + MassRatioX.Sum().ToString("0.000") + ", Y " + MassRatioY.Sum().ToString("0.000"));
        }

        /// <summary>
        /// Looks for a joint whose X or Y DOF is a single term on equation `eq` and returns that
        /// joint's X coordinate, or 0 if no joint matches.
        /// </summary>
        double FreeX(int eq)
        {
            for (int j = 0; j < nJ; j++)
                if (Expr[6 * j].Length == 1 && Expr[6 * j][0].Eq == eq) return M.JointList[j].X;
                else if (Expr[6 * j + 1].Length == 1 && Expr[6 * j + 1][0].Eq == eq) return M.JointList[j].X;
            return 0;
        }
        /// <summary>
        /// Same search as FreeX, returning the joint's Y coordinate.
        /// </summary>
        double FreeY(int eq)
        {
            for (int j = 0; j < nJ; j++)
                if (Expr[6 * j].Length == 1 && Expr[6 * j][0].Eq == eq) return M.JointList[j].Y;
                else if (Expr[6 * j + 1].Length == 1 && Expr[6 * j + 1][0].Eq == eq) return M.JointList[j].Y;
            return 0;
        }
    }
}
