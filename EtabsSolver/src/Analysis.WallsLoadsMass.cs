/*
 * Turns model objects into analysis input in three stages. MeshWalls cuts four-point walls into
 * sub-quads and adds shared seam joints to the model. BuildLoads rebuilds the per-pattern joint
 * load vectors from self weight, floor loads, null-line loads and out-of-plane shell loads.
 * BuildMass then turns mass-source patterns, those joint loads and self mass into JMass, so it
 * relies on JointLoads, UnhostedNullLines and AreaJointShare as BuildLoads leaves them. Centroid,
 * WallLocal3, ShellExpr, ShellDisp and PierForce are shell helpers, and PierForce reduces shell
 * nodal forces at a pier end to one resultant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver
{
    public partial class Analysis
    {
        /// <summary>Cuts wall areas at WallMeshMax into sub-quads with interpolated seam joints.</summary>
        // Each wall is cut into ceil(L/max) × ceil(H/max) sub-quads with
        // corner-bilinearly-interpolated seam joints; the sub-quads are stored in WallMesh.
        public static void MeshWalls(StructuralModel m, List<string> log)
        {
            // A zero or negative mesh size turns wall meshing off entirely, and no wall gets a
            // WallMesh.
            if (m.WallMeshMax <= 0) return;
            // Walls that already have a WallMesh are skipped, so calling this again does not
            // re-cut them.
            var walls = m.Areas.Where(a => a.Kind == "Wall" && a.Prop != null
                                        && a.Points.Count == 4 && a.WallMesh == null).ToList();
            if (walls.Count == 0) return;
            // Coordinates are rounded to thousandths, so points within about half a thousandth
            // share a key; for example x = 1.2344 and x = 1.2341 both give 1234.
            Func<double, double, double, string> key = (x, y, z) =>
                Math.Round(x * 1000).ToString() + "|" + Math.Round(y * 1000) + "|" + Math.Round(z * 1000);
            var lookup = new Dictionary<string, Joint>();
            // When several existing joints share a key, the first one in JointList is used.
            foreach (var j in m.JointList) { string k2 = key(j.X, j.Y, j.Z); if (!lookup.ContainsKey(k2)) lookup[k2] = j; }
            int added = 0, cut = 0;
            foreach (var w in walls)
            {
                var pts = w.Points;
                Func<Joint, Joint, double> len = (u, v) => Math.Sqrt((u.X - v.X) * (u.X - v.X) + (u.Y - v.Y) * (u.Y - v.Y) + (u.Z - v.Z) * (u.Z - v.Z));
                // Only a blank or "Default" mesh option is auto-meshed; any other option leaves
                // the wall as a single quad.
                bool autoMesh = string.IsNullOrEmpty(w.MeshOption) || w.MeshOption.Equals("Default", StringComparison.OrdinalIgnoreCase);
                // The longer of the two opposite edges sets the count, and the 1e-6 keeps exact
                // multiples from gaining a division; for example 6 / 2 gives 3, not 4 from
                // rounding noise.
                int nx = autoMesh ? Math.Max(1, (int)Math.Ceiling(Math.Max(len(pts[0], pts[1]), len(pts[3], pts[2])) / m.WallMeshMax - 1e-6)) : 1;   // along p0-p1 edge
                int ny = autoMesh ? Math.Max(1, (int)Math.Ceiling(Math.Max(len(pts[0], pts[3]), len(pts[1], pts[2])) / m.WallMeshMax - 1e-6)) : 1;   // along p0-p3 edge
                w.WallMesh = new List<Joint[]>();
                // Uncut walls keep their four corners as the only sub-quad and are not counted in
                // cut.
                if (nx == 1 && ny == 1) { w.WallMesh.Add(pts.ToArray()); continue; }
                cut++;
                var grid = new Joint[nx + 1, ny + 1];
                for (int i = 0; i <= nx; i++)
                    for (int j = 0; j <= ny; j++)
                    {
                        double s = (double)i / nx, t = (double)j / ny;
                        // Bilinear corner weights; at s = 0.5, t = 0 they are 0.5, 0.5, 0, 0,
                        // which gives the midpoint of edge p0-p1.
                        double w0 = (1 - s) * (1 - t), w1 = s * (1 - t), w2 = s * t, w3 = (1 - s) * t;
                        // Grid corners reuse the wall's own corner joints directly instead of
                        // going through the rounded lookup.
                        if (w0 == 1) { grid[i, j] = pts[0]; continue; }
                        if (w1 == 1) { grid[i, j] = pts[1]; continue; }
                        if (w2 == 1) { grid[i, j] = pts[2]; continue; }
                        if (w3 == 1) { grid[i, j] = pts[3]; continue; }
                        double X = w0 * pts[0].X + w1 * pts[1].X + w2 * pts[2].X + w3 * pts[3].X;
                        double Y = w0 * pts[0].Y + w1 * pts[1].Y + w2 * pts[2].Y + w3 * pts[3].Y;
                        double Z = w0 * pts[0].Z + w1 * pts[1].Z + w2 * pts[2].Z + w3 * pts[3].Z;
                        string k3 = key(X, Y, Z);
                        // A seam point that matches an existing or earlier generated joint is
                        // shared, so adjacent walls with matching divisions connect along their
                        // common edge.
                        if (!lookup.TryGetValue(k3, out var nd))
                        {
                            // Index is set to the count before the Add, so it equals the new
                            // joint's position in JointList.
                            nd = new Joint { Name = "~w" + (m.JointList.Count + 1), X = X, Y = Y, Z = Z, Story = w.Story, Index = m.JointList.Count };
                            m.Joints[nd.Name] = nd; m.JointList.Add(nd); lookup[k3] = nd; added++;
                            // restraint of a boundary node: shared by both edge ends
                            Joint e0 = null, e1 = null;
                            // A new joint on a wall edge takes a restraint DOF only if both end
                            // joints of that edge restrain it; interior joints get no restraint
                            // here. Bottom and top edges are tested before the sides.
                            if (j == 0) { e0 = pts[0]; e1 = pts[1]; }
                            else if (j == ny) { e0 = pts[3]; e1 = pts[2]; }
                            else if (i == 0) { e0 = pts[0]; e1 = pts[3]; }
                            else if (i == nx) { e0 = pts[1]; e1 = pts[2]; }
                            // With AddRestraints off, generated edge joints keep whatever
                            // restraints the new Joint starts with.
                            if (w.AddRestraints && e0 != null) for (int q = 0; q < 6; q++) nd.Restraint[q] = e0.Restraint[q] && e1.Restraint[q];
                        }
                        grid[i, j] = nd;
                    }
                // Each sub-quad is listed (i,j), (i+1,j), (i+1,j+1), (i,j+1), which follows the
                // same order as p0, p1, p2, p3.
                for (int i = 0; i < nx; i++)
                    for (int j = 0; j < ny; j++)
                        w.WallMesh.Add(new[] { grid[i, j], grid[i + 1, j], grid[i + 1, j + 1], grid[i, j + 1] });
            }
            log.Add("wall mesh (max " + m.WallMeshMax + " m): " + cut + " of " + walls.Count + " wall objects cut, " + added + " joints added");
        }

        // centroid of the shell edges lying at level z (weighted by length × thickness)
        static void Centroid(List<ShellElement> els, double z, out double x, out double y)
        {
            // Sums of edge weight and weighted edge midpoints; the result is their ratio.
            double sw = 0, X = 0, Y = 0;
            foreach (var s in els)
                for (int a = 0; a < 4; a++)
                {
                    var n0 = s.N[a]; var n1 = s.N[(a + 1) % 4];
                    // Only edges with both ends within 0.01 of level z count.
                    if (Math.Abs(n0.Z - z) > 0.01 || Math.Abs(n1.Z - z) > 0.01) continue;
                    double len = Math.Sqrt((n0.X - n1.X) * (n0.X - n1.X) + (n0.Y - n1.Y) * (n0.Y - n1.Y));
                    // Membrane thickness is used when positive, otherwise the plain thickness.
                    double th = s.Obj.Prop.MembraneThickness > 0 ? s.Obj.Prop.MembraneThickness : s.Obj.Prop.Thickness;
                    // Example: an edge of length 2, thickness 0.2, midpoint x = 0 and an edge of
                    // length 2, thickness 0.3, midpoint x = 5 give x = (0.4·0 + 0.6·5) / 1.0 = 3.
                    sw += len * th; X += len * th * (n0.X + n1.X) / 2; Y += len * th * (n0.Y + n1.Y) / 2;
                }
            if (sw <= 0)
            {
                // If no edge qualifies, the result is the plain average of the node coordinates at
                // level z; nodes shared by several elements are counted once per element.
                var js = els.SelectMany(e => e.N).Where(j => Math.Abs(j.Z - z) < 0.01).ToList();
                // If no node lies on the level either, the result is 0.
                x = js.Count > 0 ? js.Average(j => j.X) : 0;
                y = js.Count > 0 ? js.Average(j => j.Y) : 0;
                return;
            }
            x = X / sw; y = Y / sw;
        }

        static double[] WallLocal3(ShellElement s)
        {
            // local 3 from the first horizontal wall edge
            for (int i = 0; i < 4; i++)
            {
                var p0 = s.N[i]; var p1 = s.N[(i + 1) % 4];
                double dx = p1.X - p0.X, dy = p1.Y - p0.Y; double len = Math.Sqrt(dx * dx + dy * dy);
                // Edges shorter than 0.05 in plan, which are effectively vertical, are skipped, so
                // the first horizontal edge sets the axis.
                if (len < 0.05) continue;
                // rotate -90°: normal of a horizontal axis = (axZ, -axX)
                double axX = WallAxisSign * dx / len, axZ = WallAxisSign * dy / len;
                // Example: an edge along +X with WallAxisSign = 1 gives (0, -1, 0); local 3 stays
                // horizontal and WallAxisSign flips its sense.
                return new[] { axZ, -axX, 0.0 };
            }
            // A wall with no horizontal edge gets a zero vector, so its normal loads add nothing.
            return new double[3];
        }

        Term[][] ShellExpr(ShellElement s)
        {
            // There are 24 rows, 6 DOFs for each of 4 nodes; row 6k+d is the joint's row 6·Index+d
            // in Expr.
            var e = new Term[24][];
            for (int k = 0; k < 4; k++)
                for (int d = 0; d < 6; d++) e[6 * k + d] = Expr[6 * s.N[k].Index + d];
            return e;
        }

        public double[] ShellDisp(double[] u, ShellElement s)
        {
            // Uses the same 6k+d layout as ShellExpr, and PierForce indexes the nodal forces that
            // way.
            var d = new double[24];
            for (int i = 0; i < 4; i++)
            {
                Array.Copy(JointDisp(u, s.N[i]), 0, d, 6 * i, 6);
            }
            return d;
        }

        // pier force resultant at an end joint set (signs like frame end forces)
        public double[] PierForce(PierDef p, double[] u, int end)
        {
            // End 0 uses the bottom joint set and bottom reference point; any other value uses the
            // top.
            var ns = end == 0 ? p.Bot : p.Top;
            double cx = end == 0 ? p.Xb : p.Xt, cy = end == 0 ? p.Yb : p.Yt, cz = end == 0 ? p.Zb : p.Zt;
            var R = new double[6];
            foreach (var s in p.Els)
            {
                var f = s.NodalForces(ShellDisp(u, s));
                for (int k = 0; k < 4; k++)
                {
                    var jn = s.N[k];
                    // Only nodes in the end's joint set contribute, so a shell's nodes at the
                    // other end are ignored.
                    if (!ns.Contains(jn)) continue;
                    double fx = f[6 * k], fy = f[6 * k + 1], fz = f[6 * k + 2];
                    double dx = jn.X - cx, dy = jn.Y - cy, dz = jn.Z - cz;
                    R[0] += fx; R[1] += fy; R[2] += fz;
                    // Each moment is the nodal moment plus r × F, with r taken from the reference
                    // point to the node.
                    R[3] += f[6 * k + 3] + dy * fz - dz * fy;
                    R[4] += f[6 * k + 4] + dz * fx - dx * fz;   // M2
                    R[5] += f[6 * k + 5] + dx * fy - dy * fx;   // M3
                }
            }
            double sg = end == 0 ? -1 : 1;   // the two ends are reported with opposite signs
            // The output order is Z force, X force, Y force, Z moment, X moment, Y moment.
            // Example: a bottom end with summed fz = 100 reports -100 first.
            return new[] { sg * R[2], sg * R[0], sg * R[1], sg * R[5], sg * R[3], sg * R[4] };
        }

        public IEnumerable<string> GravityPatterns
        {
            get
            {
                // The set is case-insensitive, so pattern names that differ only in case collapse
                // to one. Self-weight patterns count only with a nonzero multiplier.
                var res = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in M.Frames)
                    foreach (var l in f.Loads) res.Add(l.Pattern);
                foreach (var a in M.Areas)
                    foreach (var kv in a.Loads) res.Add(kv.Key);
                foreach (var kv in M.SelfWeight)
                    if (kv.Value != 0) res.Add(kv.Key);
                return res;
            }
        }

        void BuildLoads()
        {
            // regenerate derived load sets (frame self weight, wall self weight,
            // floor self weight, floor and null-line loads onto joints)
            foreach (var f in M.Frames) f.Loads.RemoveAll(l => l.Generated);
            // Generated frame loads and these collections are cleared so that repeated solves do
            // not accumulate them.
            AreaJointShare.Clear(); UnhostedNullLines.Clear();
            foreach (var a in M.Areas)
            {
                // BaseLoads is captured once, on the first call. Later calls reset Loads from it,
                // which removes self weight added on an earlier call.
                if (a.BaseLoads == null) a.BaseLoads = a.Loads.ToList();
                // Areas flagged NotMeshed get an empty load list and so carry no load at all.
                a.Loads = a.NotMeshed ? new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>()
                                      : a.BaseLoads.ToList();   // re-derived each solve: self weight re-adds per pattern
            }
            foreach (var ld in M.SelfWeight)
            {
                if (ld.Value == 0) continue;
                foreach (var f in M.Frames)
                {
                    M.Materials.TryGetValue(f.Sec.Mat, out Material mat);
                    // Weight per length multiplies the section's and the frame's unit-weight
                    // modifiers (index 7) with the pattern multiplier.
                    double w = mat.UnitWeight * f.Sec.A * f.Sec.Mod[7] * f.Mod[7] * ld.Value;
                    double a0 = 0, bh = f.Length;
                    // With SelfWeightClear, non-column frames are loaded only between their end
                    // offsets; columns always carry the full length.
                    if (Opt.SelfWeightClear && !f.IsColumn) { a0 = f.OffI; bh = f.Length - f.OffJ; }
                    // This is a uniform load, Fa = Fb, pointing down; Generated marks it for
                    // removal on the next call.
                    f.Loads.Add(new SpanLoad { Pattern = ld.Key, Kind = 0, A = a0, B = bh, Fa = w, Fb = w, Dir = new[] { 0.0, 0, -1 }, Generated = true });
                }
                // walls: gravity lumps to the four wall joints as a pattern-level point load
                foreach (var s in Shells.Where(x => !x.Floor))
                {
                    if (!M.Materials.TryGetValue(s.Obj.Prop.Mat ?? "", out Material matw)) continue;
                    // self weight drops with the unit-weight factor
                    var cmod = s.Obj.Mod ?? s.Obj.Prop.Mod;
                    double tw = s.Obj.Prop.MembraneThickness > 0 ? s.Obj.Prop.MembraneThickness : s.Obj.Prop.Thickness;
                    // Example: a unit weight of 25, thickness 0.2, Area2D 3 and multipliers 1 give
                    // 15, so 3.75 goes to each corner.
                    double wper = matw.UnitWeight * tw * s.Area2D * cmod[9] * ld.Value / 4.0;
                    var arrw = JointLoad(ld.Key);
                    // The load goes on DOF 2 (Z) and is negative because gravity acts down.
                    foreach (var jn in s.N) arrw[6 * jn.Index + 2] -= wper;   // kN
                }
                foreach (var a in M.Areas)
                {
                    if (a.Prop == null || a.Kind != "Floor") continue;
                    if (a.NotMeshed) continue;   // not meshed in analysis
                    if (!M.Materials.TryGetValue(a.Prop.Mat ?? "", out Material matf)) continue;
                    double sfw = a.Mod != null ? a.Mod[9] : a.Prop.Mod[9];   // self weight drops with unit weight
                    // Floor self weight is added as one more area load in this pattern, so it
                    // follows the same distribution path as the floor's other loads.
                    a.Loads.Add(new System.Collections.Generic.KeyValuePair<string, double>(ld.Key, matf.UnitWeight * a.Prop.Thickness * sfw * ld.Value));
                }
            }
            // Meshed plate floors take their area loads straight onto shell nodes below, so they
            // are excluded from AreaDistribution.
            var plateFloorAreas = new HashSet<Area>(Shells.Where(s => s.Floor && PlateFloor(s.Obj)).Select(s => s.Obj));
            // Supported holds every joint touched by a frame element or a shell.
            Supported = new HashSet<Joint>(Elems.SelectMany(e => new[] { e.A, e.B }).Concat(Shells.SelectMany(s => s.N)));
            // loaded floors that are not meshed plate floors: distributed as joint loads
            foreach (var a in M.Areas.Where(x => x.Kind == "Floor" && x.Loads.Count > 0 && !plateFloorAreas.Contains(x)))
                AreaDistribution.Distribute(this, a, null);
            foreach (var nl in M.NullLines)
            {
                if (nl.Loads.Count == 0) continue;
                // The line's mid-height, length and plan midpoint are used to find a host floor.
                double z = (nl.I.Z + nl.J.Z) / 2, L = nl.Length;
                double mx = (nl.I.X + nl.J.X) / 2, my = (nl.I.Y + nl.J.Y) / 2;
                // The host must be a meshed floor at the same average elevation within 0.05, and
                // the line must be level, with both ends and the midpoint inside within 0.005. The
                // first matching area wins.
                Area host = M.Areas.FirstOrDefault(a =>
                    a.Kind == "Floor" && a.Prop != null && !a.NotMeshed &&
                    Math.Abs(a.Points.Average(p => p.Z) - z) < 0.05 &&
                    Math.Abs(nl.I.Z - nl.J.Z) < 0.05 &&
                    AreaDistribution.Inside(a.Points, nl.I.X, nl.I.Y, 0.005) &&
                    AreaDistribution.Inside(a.Points, nl.J.X, nl.J.Y, 0.005) &&
                    AreaDistribution.Inside(a.Points, mx, my, 0.005));
                // Zero-length lines are treated like unhosted ones.
                if (host == null || L < 1e-6)
                {   // without a meshed floor under it the null line's load is left out; the mass stays
                    UnhostedNullLines.Add(nl);
                    Log.Add("null line " + nl.Label + " (" + nl.Story + "): no meshed floor under it, its load is left out (ETABS), its mass kept");
                    continue;
                }
                var pts = new List<Tuple<double, double, string, double>>();   // x,y,pattern,magnitude
                foreach (var ld in nl.Loads)
                {
                    // ud is the downward component of the load direction; loads with no vertical
                    // component are dropped.
                    double ud = -ld.Dir[2];
                    if (Math.Abs(ud) < 1e-12) continue;
                    if (ld.Kind == LoadKind.Point)
                    {   // concentrated: a single point load
                        // A is a distance along the line, so t is the fraction of the length from
                        // I.
                        double t = ld.A / L;
                        pts.Add(Tuple.Create(nl.I.X + t * (nl.J.X - nl.I.X), nl.I.Y + t * (nl.J.Y - nl.I.Y), ld.Pattern, ld.Fa * ud));
                    }
                    else
                    {
                        // trapezoidal distributed: integrate over the span (≥4 midpoints)
                        int ninteg = Math.Max(4, (int)Math.Ceiling((ld.B - ld.A) / 0.05));
                        double step = (ld.B - ld.A) / ninteg;
                        for (int i = 0; i < ninteg; i++)
                        {
                            double s = ld.A + (i + 0.5) * step;   // midpoint
                            double t = s / L;
                            // The intensity is interpolated linearly at the strip midpoint; for
                            // example Fa = 2, Fb = 4 on 0 to 1 gives 2.05 at s = 0.025, which
                            // times step is the strip's force.
                            double mz = ld.Fa + (ld.Fb - ld.Fa) * (ld.B > ld.A ? (s - ld.A) / (ld.B - ld.A) : 0);
                            pts.Add(Tuple.Create(nl.I.X + t * (nl.J.X - nl.I.X), nl.I.Y + t * (nl.J.Y - nl.I.Y), ld.Pattern, mz * step * ud));
                        }
                    }
                }
                if (!plateFloorAreas.Contains(host))
                {   // host is not a meshed plate floor: distribute over the area
                    // For a host that is not a plate floor, the point forces go to
                    // AreaDistribution together with the host's own distribution.
                    AreaDistribution.Distribute(this, host, pts);
                    continue;
                }
                // meshed plate floor: point loads go to the surrounding shell nodes (shape functions)
                var hostCells = Shells.Where(x => x.Floor && ReferenceEquals(x.Obj, host)).Select(x => x.N.Take(x.Nodes).ToArray()).ToList();
                foreach (var pt in pts)
                {
                    var cell = hostCells.FirstOrDefault(e => AreaDistribution.Inside(e.ToList(), pt.Item1, pt.Item2, 0.005));
                    // A point that falls in no cell within tolerance is dropped.
                    if (cell == null) continue;   // on a hole boundary
                    var sh = AreaDistribution.Shape(cell, pt.Item1, pt.Item2);
                    var arr = JointLoad(pt.Item3);
                    // Shape-function weights split each point force among the cell's nodes, acting
                    // downward.
                    for (int k = 0; k < cell.Length; k++) arr[6 * cell[k].Index + 2] -= sh[k] * pt.Item4;
                }
            }
            foreach (var s in Shells.Where(x => x.Floor && PlateFloor(x.Obj)))
                foreach (var kv in s.Obj.Loads)
                {
                    var arr = JointLoad(kv.Key);
                    // Each node gets an equal share; for example 5 × 2 m² / 4 nodes = 2.5 per
                    // node. This includes the floor self weight added above.
                    double per = kv.Value * s.Area2D / s.Nodes;
                    for (int k = 0; k < s.Nodes; k++) arr[6 * s.N[k].Index + 2] -= per;
                }
            // shells loaded perpendicular to their plane: area load lumps to the four
            // corners along the wall-local 3
            foreach (var s in Shells)
            {
                if (s.Obj.NormalLoads.Count == 0) continue;
                double[] l3 = WallLocal3(s);
                foreach (var kv in s.Obj.NormalLoads)
                {
                    var arr = JointLoad(kv.Key);
                    double per = kv.Value * s.Area2D / 4.0;   // kN/m2 × area ÷ 4 → kN
                    foreach (var jn in s.N)
                        for (int d = 0; d < 3; d++) arr[6 * jn.Index + d] += per * l3[d];
                }
            }
        }

        public double[] JointLoad(string pattern)
        {
            // A pattern's vector is created zeroed on first use, sized for 6 DOFs per joint, and
            // the same array is returned afterwards so callers can accumulate into it.
            if (!JointLoads.TryGetValue(pattern, out double[] v)) JointLoads[pattern] = v = new double[6 * nJ];
            return v;
        }

        void BuildMass()
        {
            JMass = new double[nJ];
            // Area mass onto nodes via each element's own mesh and node shares.
            var massTri = new Dictionary<Area, Tuple<Joint[], double[]>[]>();
            if (Opt.AreaMassToNodes)
            {
            // Areas that already exist as meshed floor shells are left out here.
            var finishedAreas = new HashSet<Area>(Shells.Where(s => s.Floor).Select(s => s.Obj));
            foreach (var ma in M.Areas)
            {
                if (ma.Kind != "Floor" || ma.Loads.Count == 0) continue;
                if (finishedAreas.Contains(ma)) continue;   // it already enters as a meshed floor
                double zz = ma.Points.Average(p => p.Z);
                // Openings at the same average elevation, within 0.05, are passed as holes.
                var holes = M.Areas.Where(o => o.Kind == "Opening" && Math.Abs(o.Points.Average(p => p.Z) - zz) < 0.05).Select(o => o.Points).ToList();
                var meshes = (ma.Mesh != null && ma.Mesh.Count > 0) ? ma.Mesh
                    : new List<Joint[]> { ma.Points.ToArray() };
                var tri = meshes.Select(e => Tuple.Create(e, AreaDistribution.NodeShares(e, holes))).ToArray();
                // An area whose elements all got node shares is mass-lumped here; if any element's
                // shares are null, the area is skipped entirely.
                if (!tri.Any(t => t.Item2 == null)) massTri[ma] = tri;   // elements we don't cover keep plain tributary nodes
            }
            }
            foreach (var msrc in M.MassSource)
            {
                // gf turns a unit of load in this pattern into mass, using the mass-source
                // multiplier divided by g.
                double gf = msrc.Value / g;   // kN per unit of pattern load → t
                foreach (var kv2 in massTri)
                {
                    var a = kv2.Key;
                    // This is the sum of the area's loads in the mass-source pattern, matched
                    // case-insensitively; areas with none are skipped.
                    double lp = a.Loads.Where(l => l.Key.Equals(msrc.Key, StringComparison.OrdinalIgnoreCase)).Sum(l => l.Value);
                    if (lp == 0) continue;
                    foreach (var e in kv2.Value)
                        for (int k = 0; k < e.Item1.Length; k++) JMass[e.Item1[k].Index] += lp * e.Item2[k] * gf;
                    // less the area's tributary joint shares
                    if (AreaJointShare.TryGetValue(a, out var share))
                        foreach (var js in share) JMass[js.Key.Index] -= js.Value * lp * gf;
                }
                foreach (var f in M.Frames)
                    foreach (var l in f.Loads.Where(l => l.Pattern.Equals(msrc.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        // line loads produced by a floor area whose mass is lumped above are skipped
                        if (l.SrcArea != null && massTri.ContainsKey(l.SrcArea)) continue;
                        // With ObjectMass, a load not derived from an area is lumped over the
                        // whole frame object; otherwise it is lumped per analysis element.
                        if (!l.FromArea && Opt.ObjectMass) LumpVertical(new FrameElement { A = f.I, B = f.J, S0 = 0, S1 = f.Length }, l, gf);
                        else foreach (var e in ByFrame[f]) LumpVertical(e, l, gf);
                    }
                // unhosted null-line loads: mass lumped along the whole line
                foreach (var f in UnhostedNullLines)
                    foreach (var l in f.Loads.Where(l => l.Pattern.Equals(msrc.Key, StringComparison.OrdinalIgnoreCase)))
                        LumpVertical(new FrameElement { A = f.I, B = f.J, S0 = 0, S1 = f.Length }, l, gf);
                // Downward joint loads (negative Z) add mass and upward ones reduce it; this
                // includes the wall self-weight lumps from BuildLoads.
                if (JointLoads.TryGetValue(msrc.Key, out double[] jl))
                    for (int k2 = 0; k2 < nJ; k2++) JMass[k2] += -jl[6 * k2 + 2] * gf;
            }
            if (M.MassFromSelf)   // only when Mass from Loads lists the self weight
                foreach (var f in M.Frames)
                {
                    M.Materials.TryGetValue(f.Sec.Mat, out Material mt);
                    // Frame self mass uses the mass modifiers (index 6) over the full length and
                    // goes half to each end joint.
                    double m = mt.UnitMass * f.Sec.A * f.Sec.Mod[6] * f.Mod[6] * f.Length / 2;
                    JMass[f.I.Index] += m; JMass[f.J.Index] += m;
                }
            if (M.MassFromSelf)   // only when Mass from Loads lists the self weight
            foreach (var s in Shells.Where(x => !x.Floor))
                {
                if (!M.Materials.TryGetValue(s.Obj.Prop.Mat ?? "", out Material mt)) continue;
                var wmod = s.Obj.Mod ?? s.Obj.Prop.Mod;
                double tw = s.Obj.Prop.MembraneThickness > 0 ? s.Obj.Prop.MembraneThickness : s.Obj.Prop.Thickness;
                // Wall self mass uses modifier index 8, while wall self weight used index 9, and a
                // quarter goes to each corner.
                double m = mt.UnitMass * tw * s.Area2D * wmod[8] / 4.0;   // per-property mass multiplier
                foreach (var jn in s.N) JMass[jn.Index] += m;
            }
            // optionally split the mass of every joint between story levels onto the two
            // surrounding levels by the distance ratio
            if (Opt.LumpToStories)
            {
                // FindIndex below relies on the story elevations being listed in ascending order.
                var elev = M.Stories.Select(s => s.Elev).ToArray();
                LumpedFrom = new double[nJ];
                foreach (var j in M.JointList)   // includes generated wall-mesh joints carrying wall mass
                {
                    double m0 = JMass[j.Index];
                    if (m0 == 0) continue;
                    if (Array.FindIndex(elev, e => Math.Abs(e - j.Z) < 0.01) >= 0) continue;   // exactly on a level
                    int ab = Array.FindIndex(elev, e => e > j.Z);
                    // Joints below the lowest level (ab = 0) or above the highest (ab = -1) keep
                    // their mass in place.
                    if (ab <= 0) continue;   // off the model: keep as-is
                    // Example: levels at 3 and 6 with a joint at 4 give fr = 1/3, so a third goes
                    // to the upper level and two thirds to the lower.
                    double fr = (j.Z - elev[ab - 1]) / (elev[ab] - elev[ab - 1]);
                    // Moved mass is taken out of JMass and kept only in LumpedUp as joint, story
                    // index and mass.
                    JMass[j.Index] = 0;
                    LumpedUp.Add(Tuple.Create(j, ab, m0 * fr));
                    LumpedUp.Add(Tuple.Create(j, ab - 1, m0 * (1 - fr)));
                }
            }
            // The logged total sums JMass after story lumping, together with the mass-source
            // patterns and multipliers.
            Log.Add("mass: total lateral " + JMass.Sum().ToString("0.0") + " t; source " + string.Join(" + ", M.MassSource.Select(s3 => s3.Value + "·" + s3.Key)) + (M.MassFromSelf ? " + self" : ""));
        }
    }
}
