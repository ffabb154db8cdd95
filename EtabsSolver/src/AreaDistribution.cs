/*
 * Distributes area loads onto the supporting beams as point span loads, and onto panel corner
 * joints as nodal loads where an edge has no beam. Distribute either handles each mesh element of
 * a one-way panel separately or uses the whole panel outline. DistributeOne samples the surface as
 * edge samples, span strips or grid cells, and sends each sample through one shared accumulator
 * into 50 mm bins per beam or into shares per joint. Those are then written as SpanLoad entries
 * and joint load vector entries. NodeShares and Shape split an element's area among its 3 or 4
 * nodes using shape functions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver
{
    // Area load distribution.
    // One-way / Deck panel: strips along the span direction onto the supporting beams
    // Two-way / unknown panel: each grid cell to the nearest edge and its supporting beams
    public static class AreaDistribution
    {
        /// <summary>
        /// Bin is also the elevation tolerance for matching beams and openings to the panel level,
        /// and the target spacing between samples.
        /// </summary>
        private const double Bin = 0.05; // 50 mm bin size along a beam

        /// <summary>
        /// Starts true only when the SOLVER_DECKWHOLE environment variable is exactly "1".
        /// Distribute then ignores the edge mesh and always works on the panel outline.
        /// </summary>
        public static bool DeckWhole =
            Environment.GetEnvironmentVariable("SOLVER_DECKWHOLE") == "1";

        /// <summary>
        /// Distance within which a beam inside the panel, but not on an edge line, may still
        /// support that edge. It defaults to 0.25 when the variable is absent or does not parse in
        /// invariant culture. A value of zero or less turns the fallback search off.
        /// </summary>
        public static double NearTol =            double.TryParse(
                Environment.GetEnvironmentVariable("SOLVER_NEARBEAM"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double nt) ? nt : 0.25;

        /// <summary>
        /// Each pointLoads entry is (x, y, load pattern, force). When the list is null, the area's
        /// own uniform loads from ar.Loads are spread instead, and no point loads are applied.
        /// </summary>
        public static void Distribute(Analysis an, Area ar,
            List<Tuple<double, double, string, double>> pointLoads = null)
        {
            // The per-element path needs at least two mesh elements, each with three or more
            // non-null joints; anything else falls through to the panel outline.
            bool oneWay = ar.Prop != null && (ar.Prop.OneWay || ar.Prop.Type == "Deck");
            if (!DeckWhole && oneWay && ar.EdgeMesh != null && ar.EdgeMesh.Count > 1 &&
                ar.EdgeMesh.All(e => e.Length >= 3 && e.All(j => j != null)))
            {
                // Each point load goes to the first element that contains it, with 5 mm tolerance,
                // so a load on a shared boundary is taken once. Taken loads are matched by value,
                // so identical loads are removed together.
                var rest = pointLoads == null ? null : pointLoads.ToList();
                foreach (var el in ar.EdgeMesh)
                {
                    var poly = el.ToList();
                    // Without point loads, every element is distributed on its own with element
                    // set to true, which lets DistributeOne test for whole-element spreading.
                    if (rest == null) { DistributeOne(an, ar, poly, null, true); continue; }
                    var hit = rest.Where(p => Inside(poly, p.Item1, p.Item2, 0.005)).ToList();
                    // Elements that contain none of the remaining point loads add nothing in
                    // point-load mode.
                    if (hit.Count == 0) continue;
                    DistributeOne(an, ar, poly, hit, true);
                    rest = rest.Where(p => !hit.Contains(p)).ToList();
                }
                // Point loads that lie in no element, beyond the 5 mm tolerance, fall back to the
                // full panel outline with element set to false.
                if (rest != null && rest.Count > 0)
                    DistributeOne(an, ar, ar.Points, rest, false);
                return;
            }
            DistributeOne(an, ar, ar.Points, pointLoads, false);
        }

        /// <summary>
        /// pts is an ordered polygon; edge e runs from pts[e] to pts[(e + 1) % n]. When element is
        /// true, pts is one mesh element rather than the panel outline.
        /// </summary>
        private static void DistributeOne(Analysis an, Area ar,
            List<Joint> pts, List<Tuple<double, double, string, double>> pointLoads, bool element)
        {
            int n = pts.Count;
            // The mean elevation z selects only beams and openings lying at the panel's level.
            double z = pts.Average(p => p.Z);

            // Edge → supporting beams on that edge (or nearby inside the panel)
            var edges = new List<Frame>[n];
            for (int e = 0; e < n; e++)
            {
                var a = pts[e]; var b = pts[(e + 1) % n];
                // An edge's beams are non-column frames with both ends within 1 cm of the edge
                // line, both ends within Bin of z, and more than 1 cm of overlap along the edge.
                // Several beams can qualify for one edge.
                edges[e] = an.M.Frames.Where(f => !f.IsColumn
                    && OnLine(f.I, a, b) && OnLine(f.J, a, b)
                    && Overlap(f, a, b)
                    && Math.Abs(f.I.Z - z) < Bin && Math.Abs(f.J.Z - z) < Bin).ToList();
                // Fallback: a beam set slightly inside the slab may carry the edge. For example,
                // with NearTol 0.25, a beam 0.2 from the edge line with both ends inside the
                // polygon is accepted.
                if (edges[e].Count == 0 && NearTol > 0)
                    edges[e] = an.M.Frames.Where(f => !f.IsColumn
                        && Dist(f.I, a, b) < NearTol && Dist(f.J, a, b) < NearTol
                        && Inside(pts, f.I.X, f.I.Y, 0.005) && Inside(pts, f.J.X, f.J.Y, 0.005)
                        && Overlap(f, a, b)
                        && Math.Abs(f.I.Z - z) < Bin && Math.Abs(f.J.Z - z) < Bin).ToList();
            }

            bool oneWay = ar.Prop != null && (ar.Prop.OneWay || ar.Prop.Type == "Deck");
            var bins = new Dictionary<Tuple<Frame, int>, double[]>();  // (Frame, bin) → [Area, Σ A·Coordinate]
            var jointShare = new Dictionary<Joint, double>();           // Joint → Area
            double sumArea = 0;

            // Subtract openings covering this surface from the load area
            var holes = an.M.Areas.Where(o => o.Kind == "Opening"
                && !ReferenceEquals(o, ar)
                && Math.Abs(o.Points.Average(p => p.Z) - z) < Bin)
                .Select(o => o.Points).ToList();
            // Tolerance 0 means only points strictly inside an opening polygon count as in a hole.
            Func<double, double, bool> isHole = (x, y) => holes.Any(hp => Inside(hp, x, y, 0));

            // An edge is uncovered when it has no beam and neither of its end joints is in
            // an.Supported. The one-way and point-load paths avoid sending load to such edges.
            Func<int, bool> noCov = e => edges[e].Count == 0
                && !an.Supported.Contains(pts[e]) && !an.Supported.Contains(pts[(e + 1) % n]);
            // acc sends weight w at point (x, y) to edge e. The first beam whose length range
            // contains the point's projection takes all of w, and the return stops there, so
            // overlapping beams never count a sample twice. Example: for a beam from (0,0) to
            // (4,0), the point (1.23, 0.1) projects to c = 1.23 and lands in bin 24.
            Action<double, double, int, double> acc = (x, y, e, w) =>
            {
                foreach (var f in edges[e])
                {
                    double len = f.Length;
                    double c = ((x - f.I.X) * (f.J.X - f.I.X) + (y - f.I.Y) * (f.J.Y - f.I.Y)) / len;
                    // Points projecting beyond a beam's end by more than 1e-6 are left for the
                    // next beam; a tiny overshoot is clamped onto the end.
                    if (c < -1e-6 || c > len + 1e-6) continue;
                    c = Math.Max(0, Math.Min(len, c));
                    var key = Tuple.Create(f, (int)Math.Floor(c / Bin));
                    if (!bins.TryGetValue(key, out var v)) bins[key] = v = new double[2];
                    v[0] += w; v[1] += w * c;
                    return;
                }
                // No beam takes it: split linearly between the edge's end joints
                var pa = pts[e]; var pb = pts[(e + 1) % n];
                // A point a quarter of the way along the edge gives 0.75 w to pa and 0.25 w to pb.
                // A zero-length edge splits the weight half and half.
                double len2 = Math.Sqrt((pb.X - pa.X) * (pb.X - pa.X) + (pb.Y - pa.Y) * (pb.Y - pa.Y));
                double t = len2 > 0 ? ((x - pa.X) * (pb.X - pa.X) + (y - pa.Y) * (pb.Y - pa.Y)) / (len2 * len2) : 0.5;
                t = Math.Max(0, Math.Min(1, t));
                Add(jointShare, pa, w * (1 - t));
                Add(jointShare, pb, w * t);
            };

            double xmin = pts.Min(p => p.X); double xmax = pts.Max(p => p.X);
            double ymin = pts.Min(p => p.Y); double ymax = pts.Max(p => p.Y);
            // step is the larger side of the bounding box; only the grid path uses it, to size
            // square cells.
            double step = Math.Max(xmax - xmin, ymax - ymin);
            // Whole-element spreading when only span-parallel edges carry beams
            bool deckWhole = false;

            // Whole-element spreading is considered only for uniform loads on a mesh element of a
            // one-way panel.
            if (pointLoads == null && oneWay && element)
            {
                double th0 = ar.Angle * Math.PI / 180.0;
                double ux = Math.Cos(th0), uy = Math.Sin(th0);
                bool nonParBeam = false, parBeam = false;
                for (int e = 0; e < n; e++)
                {
                    var pa = pts[e]; var pb = pts[(e + 1) % n];
                    double cdx = pb.X - pa.X, cdy = pb.Y - pa.Y;
                    double len = Math.Sqrt(cdx * cdx + cdy * cdy);
                    if (len < 1e-6) continue;
                    // The cross product of the edge with the span direction, divided by the edge
                    // length, is the sine of the angle between them. Below 1e-3 the edge counts as
                    // parallel to the span.
                    bool par = Math.Abs(cdx * -uy + cdy * ux) / len < 1e-3;
                    if (edges[e].Count > 0) { if (par) parBeam = true; else nonParBeam = true; }
                }
                // This is true only when at least one beam-carrying edge is parallel to the span
                // and none of the beam-carrying edges are not.
                deckWhole = parBeam && !nonParBeam;
            }

            if (pointLoads == null && deckWhole)
            {
                // Whole element area spread uniformly along the beam-carrying edges,
                // in proportion to their lengths
                double A = Math.Abs(PolygonArea(pts));
                double beamEdgeLen = 0; var cov = new List<int>();
                for (int e = 0; e < n; e++)
                {
                    if (edges[e].Count > 0)
                    {
                        var pa = pts[e]; var pb = pts[(e + 1) % n];
                        cov.Add(e);
                        beamEdgeLen += Math.Sqrt((pb.X - pa.X) * (pb.X - pa.X) + (pb.Y - pa.Y) * (pb.Y - pa.Y));
                    }
                }
                foreach (int e in cov)
                {
                    var pa = pts[e]; var pb = pts[(e + 1) % n];
                    double len = Math.Sqrt((pb.X - pa.X) * (pb.X - pa.X) + (pb.Y - pa.Y) * (pb.Y - pa.Y));
                    // There are at least 20 samples per edge, otherwise one per 50 mm; a 3 m edge
                    // gets 60. Openings are not subtracted on this path.
                    int m = Math.Max(20, (int)Math.Ceiling(len / Bin));
                    for (int q = 0; q < m; q++)
                    {
                        double t = (q + 0.5) / m;
                        // Each sample's area is chosen so that all samples together sum to A. With
                        // A=6, two 3 m edges (beamEdgeLen=6) and m=60, each sample holds 0.05, so each
                        // edge receives 3.
                        double w = A * len / beamEdgeLen / m;
                        sumArea += w;
                        acc(pa.X + t * (pb.X - pa.X), pa.Y + t * (pb.Y - pa.Y), e, w);
                    }
                }
            }
            else if (pointLoads == null && oneWay)
            {
                // One-way panel: strips along the span direction, each strip's area
                // split in halves to the two edges it crosses
                double th0 = ar.Angle * Math.PI / 180.0;
                // (sx, sy) is the span direction from ar.Angle in degrees, and (nx, ny) is
                // perpendicular to it. c0 to c1 is the polygon's width across the span, cut into
                // ms strips of width hp (at least 20 strips).
                double sx = Math.Cos(th0), sy = Math.Sin(th0);
                double nx = -sy, ny = sx;
                double c0 = pts.Min(p => p.X * nx + p.Y * ny);
                double c1 = pts.Max(p => p.X * nx + p.Y * ny);
                int ms = Math.Max(20, (int)Math.Ceiling((c1 - c0) / Bin));
                double hp = (c1 - c0) / ms;
                for (int q = 0; q < ms; q++)
                {
                    // Each strip's centreline sits at offset c; its crossings with the edges are
                    // stored as (position along span, edge index).
                    double c = c0 + (q + 0.5) * hp;
                    var hit = new List<Tuple<double, int>>();
                    for (int e = 0; e < n; e++)
                    {
                        var pa = pts[e]; var pb = pts[(e + 1) % n];
                        double d0 = pa.X * nx + pa.Y * ny - c, d1 = pb.X * nx + pb.Y * ny - c;
                        // An edge is crossed when its end distances differ in sign, and f is the
                        // fraction along the edge where the distance reaches zero. For example, d0
                        // = -1 and d1 = 3 give f = 0.25. A distance of exactly zero counts as not
                        // positive.
                        if (d0 > 0 == d1 > 0 || d0 == d1) continue;
                        double f = d0 / (d0 - d1);
                        double px = pa.X + f * (pb.X - pa.X), py = pa.Y + f * (pb.Y - pa.Y);
                        hit.Add(Tuple.Create(px * sx + py * sy, e));
                    }
                    // Sorted crossings are paired in order (0-1, 2-3, ...). Each pair bounds one
                    // chord of the strip inside the polygon, so concave outlines yield several
                    // chords.
                    hit.Sort((p, r) => p.Item1.CompareTo(r.Item1));
                    for (int i = 0; i + 1 < hit.Count; i += 2)
                    {
                        double L = hit[i + 1].Item1 - hit[i].Item1;
                        if (L <= 0) continue;
                        // The chord area L·hp is split into two halves; L = 4 and hp = 0.05 give
                        // 0.1 per end. sumArea counts the full chord before openings, so opening
                        // area is lost after the final scaling.
                        double w = L * hp / 2;
                        sumArea += 2 * w;
                        if (holes.Count > 0)
                        {
                            int cov = 0;
                            // Forty points along the chord measure the fraction lying in openings.
                            // If 10 of 40 fall in a hole, the chord's weight drops by 25%.
                            for (int s = 0; s < 40; s++)
                            {
                                double p = hit[i].Item1 + (s + 0.5) / 40 * L;
                                if (isHole(p * sx + c * nx, p * sy + c * ny)) cov++;
                            }
                            w *= 1 - cov / 40.0;
                            if (w <= 0) continue;
                        }
                        // If exactly one end lies on an uncovered edge, that end is skipped and
                        // the other end takes both halves (2w). If both ends are uncovered, both
                        // still receive w, which acc then passes to corner joints.
                        bool eA = noCov(hit[i].Item2), eB = noCov(hit[i + 1].Item2);
                        for (int b = 0; b < 2; b++)
                        {
                            if (eA != eB && noCov(hit[i + b].Item2)) continue;
                            double p = hit[i + b].Item1;
                            acc(p * sx + c * nx, p * sy + c * ny, hit[i + b].Item2, eA != eB ? 2 * w : w);
                        }
                    }
                }
            }
            else if (pointLoads == null)
            {
            // Other panels: each grid cell to the nearest edge
            int m = Math.Max(30, (int)Math.Ceiling(step / Bin));
            double h = step / m;
            for (double x = xmin + h / 2; x < xmax; x += h)
            for (double y = ymin + h / 2; y < ymax; y += h)
            {
                if (!Inside(pts, x, y, 0)) continue;
                // Cells are counted into sumArea before the opening test, so cells in openings
                // reduce the applied load after scaling.
                sumArea += h * h;
                if (holes.Count > 0 && isHole(x, y)) continue;
                // The cell's whole area goes to the closest point on the nearest edge, using
                // projection clamped to the segment. Because the comparison is strict, ties keep
                // the lower edge index.
                int best = -1; double bd = 1e30; double bx = 0, by = 0;
                for (int e = 0; e < n; e++)
                {
                    var pa = pts[e]; var pb = pts[(e + 1) % n];
                    double dx = pb.X - pa.X, dy = pb.Y - pa.Y;
                    double l2 = dx * dx + dy * dy;
                    double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((x - pa.X) * dx + (y - pa.Y) * dy) / l2)) : 0;
                    double qx = pa.X + t * dx, qy = pa.Y + t * dy;
                    double dd = (x - qx) * (x - qx) + (y - qy) * (y - qy);
                    if (dd < bd) { bd = dd; best = e; bx = qx; by = qy; }
                }
                acc(bx, by, best, h * h);
            }
            }

            if (pointLoads != null)
            {
                // Point loads: one-way panels split the load by the lever rule between
                // the two edges crossed by the span-direction line through the load;
                // otherwise the whole load goes to the nearest supported edge
                foreach (var pl in pointLoads)
                {
                    // bins and jointShare are reset for every load, so each load writes only its
                    // own span loads and nodal loads. The method returns before the uniform-load
                    // scaling below.
                    bins = new Dictionary<Tuple<Frame, int>, double[]>();
                    jointShare = new Dictionary<Joint, double>();
                    // fz is applied downward: as Dir (0,0,-1) on span loads and by subtraction in
                    // the joint vectors.
                    double px = pl.Item1, py = pl.Item2, fz = pl.Item4;

                    var segs = new List<Tuple<double, double, int, double>>();   // (x, y, edge, t)
                    if (oneWay)
                    {
                        double th = ar.Angle * Math.PI / 180.0;
                        double sx = Math.Cos(th), sy = Math.Sin(th);
                        double nx = -sy, ny = sx;
                        double pLine = px * nx + py * ny;
                        double pSpan = px * sx + py * sy;

                        // Crossings of the line through the load with the panel edges
                        var hit = new List<Tuple<double, int>>();
                        for (int e = 0; e < n; e++)
                        {
                            var pa = pts[e]; var pb = pts[(e + 1) % n];
                            double d0 = pa.X * nx + pa.Y * ny - pLine, d1 = pb.X * nx + pb.Y * ny - pLine;
                            // Crossing fractions may overshoot 0 to 1 by at most 1e-9 and are then
                            // clamped, so a line passing through a corner is counted on both
                            // adjacent edges.
                            if (Math.Abs(d0 - d1) < 1e-12) continue;   // edge parallel to the line
                            double f = d0 / (d0 - d1);
                            if (f < -1e-9 || f > 1 + 1e-9) continue;
                            f = Math.Max(0, Math.Min(1, f));
                            hit.Add(Tuple.Create((pa.X + f * (pb.X - pa.X)) * sx + (pa.Y + f * (pb.Y - pa.Y)) * sy, e));
                        }
                        // lo is the nearest crossing at or behind the load along the span, and hi
                        // is the nearest at or ahead. A load exactly on a crossing can pick the
                        // same point for both, which the spread check below rejects.
                        var lo = hit.Where(h => h.Item1 <= pSpan + 1e-9).OrderBy(h => pSpan - h.Item1).FirstOrDefault();
                        var hi = hit.Where(h => h.Item1 >= pSpan - 1e-9).OrderBy(h => h.Item1 - pSpan).FirstOrDefault();
                        if (lo != null && hi != null && hi.Item1 - lo.Item1 > 1e-6)
                        {
                            double L = hi.Item1 - lo.Item1;
                            // Lever rule: with L = 6 and the load 2 from lo, tLo = 1/3 and tHi =
                            // 2/3. The lo edge receives tHi = 2/3 and the hi edge receives 1/3.
                            double tHi = (hi.Item1 - pSpan) / L, tLo = (pSpan - lo.Item1) / L;
                            bool eA = noCov(lo.Item2), eB = noCov(hi.Item2);
                            // When one side is uncovered and the other is not, the covered side
                            // takes the whole load.
                            if (eA && !eB) { tLo = 1; tHi = 0; }
                            else if (eB && !eA) { tHi = 1; tLo = 0; }
                            segs.Add(Tuple.Create(lo.Item1 * sx + pLine * nx, lo.Item1 * sy + pLine * ny, lo.Item2, tHi));
                            segs.Add(Tuple.Create(hi.Item1 * sx + pLine * nx, hi.Item1 * sy + pLine * ny, hi.Item2, tLo));
                        }
                    }
                    // For two-way panels, or when no crossing pair was found, the load goes whole
                    // to the nearest covered edge. If every edge is uncovered, nothing is added
                    // for this load.
                    if (segs.Count == 0)
                    {
                        // Nearest edge with support
                        int bestE = -1; double bd = 1e30, bx = 0, by = 0;
                        for (int e = 0; e < n; e++)
                        {
                            var pa = pts[e]; var pb = pts[(e + 1) % n];
                            double dx = pb.X - pa.X, dy = pb.Y - pa.Y;
                            double l2 = dx * dx + dy * dy;
                            double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((px - pa.X) * dx + (py - pa.Y) * dy) / l2)) : 0;
                            double qx = pa.X + t * dx, qy = pa.Y + t * dy;
                            double dd = (px - qx) * (px - qx) + (py - qy) * (py - qy);
                            if (dd < bd && !noCov(e)) { bd = dd; bestE = e; bx = qx; by = qy; }
                        }
                        if (bestE >= 0) segs.Add(Tuple.Create(bx, by, bestE, 1.0));
                    }
                    foreach (var sg in segs)
                        if (sg.Item4 > 0) acc(sg.Item1, sg.Item2, sg.Item3, sg.Item4);

                    // Beam bins → span loads, joint shares → nodal loads
                    foreach (var kv in bins)
                    {
                        kv.Key.Item1.Loads.Add(new SpanLoad
                        {
                            Pattern = pl.Item3, Kind = LoadKind.Point, A = kv.Value[1] / kv.Value[0],
                            Fa = kv.Value[0] * fz, Dir = new[] { 0.0, 0.0, -1.0 }, Generated = true, FromArea = true
                        });
                    }
                    var f2 = an.JointLoad(pl.Item3);
                    // Each joint owns six consecutive entries, and offset 2 is the one loaded
                    // here. Subtracting makes the force act downward, matching the span loads.
                    foreach (var kv in jointShare) f2[6 * kv.Key.Index + 2] -= kv.Value * fz;
                }
                return;
            }

            // Uniform loads: scale the distributed shares to the exact polygon area
            double polyArea = Math.Abs(PolygonArea(pts));
            // Scaling corrects the sampling error. A polygon of area 12.0 sampled as 11.94 gives a
            // scale of about 1.005. If nothing was sampled, the scale is 0 and no load is applied.
            double scale = sumArea > 0 ? polyArea / sumArea : 0;
            Dictionary<Joint, double> target;
            // Scaled joint area shares for the area are kept independent of load pattern, and they
            // add up across every element of the same area.
            if (!an.AreaJointShare.TryGetValue(ar, out target))
                an.AreaJointShare[ar] = target = new Dictionary<Joint, double>();
            foreach (var kv in jointShare) Add(target, kv.Key, kv.Value * scale);

            foreach (var lc in ar.Loads)
            {
                // Bins hold unscaled sampled area, so area times ps gives the scaled force.
                // Patterns with zero intensity add nothing.
                double ps = lc.Value * scale;
                if (ps == 0) continue;
                foreach (var kv in bins)
                {
                    double area = kv.Value[0];
                    kv.Key.Item1.Loads.Add(new SpanLoad { Pattern = lc.Key, Kind = LoadKind.Point, A = kv.Value[1] / area, Fa = area * ps,
                        Dir = new[] { 0.0, 0.0, -1.0 }, Generated = true, FromArea = true, SrcArea = ar });
                }
                var f = an.JointLoad(lc.Key);
                foreach (var kv in jointShare)
                    f[6 * kv.Key.Index + 2] -= kv.Value * ps;
            }
            // The logged percentage compares unscaled joint shares with unscaled sampled area.
            if (jointShare.Count > 0)
                an.Log.Add("area " + ar.Name + " (" + ar.Story + "): " +
                    (100.0 * jointShare.Values.Sum() / Math.Max(1e-9, sumArea)).ToString("0") +
                    "% of load on edges without beam → corner joints");
        }

        /// <summary>
        /// Adds v to the joint's running total, creating the entry at v when it is missing.
        /// </summary>
        private static void Add(Dictionary<Joint, double> d, Joint j, double v) { d[j] = d.TryGetValue(j, out var s) ? s + v : v; }

        /// Surface element nodal area partition (area share per node), null on failure.
        /// Each grid cell is split to the nodes by the element shape functions, scaled to the exact area.
        public static double[] NodeShares(Joint[] el, List<List<Joint>> holes)
        {
            int n = el.Length;
            if (n != 3 && n != 4) return null;
            var poly = el.ToList();
            double area = Math.Abs(PolygonArea(poly));
            if (area < 1e-9) return null;
            var w = new double[n];
            Action<double, double, double> acc = (x, y, wt) =>
            {
                var N = Shape(el, x, y);
                for (int k = 0; k < n; k++) w[k] += N[k] * wt;
            };

            // Openings touching this element are left out of the load
            var holes2 = holes.Where(h => h.Any(p => Inside(poly, p.X, p.Y, 0.005)) ||
                poly.Any(p => Inside(h, p.X, p.Y, 0.005))).ToList();

            // At least 40 cells per direction are used; a 3 m wide element gets 60 cells of 0.05.
            double xmin = el.Min(p => p.X), xmax = el.Max(p => p.X);
            double ymin = el.Min(p => p.Y), ymax = el.Max(p => p.Y);
            int mx = Math.Max(40, (int)Math.Ceiling((xmax - xmin) / Bin));
            int my = Math.Max(40, (int)Math.Ceiling((ymax - ymin) / Bin));
            double hx = (xmax - xmin) / mx, hy = (ymax - ymin) / my;
            double binned = 0;
            for (int i = 0; i < mx; i++)
                for (int j = 0; j < my; j++)
                {
                    double x = xmin + (i + 0.5) * hx, y = ymin + (j + 0.5) * hy;
                    if (!Inside(poly, x, y, 0)) continue;
                    // Cells are counted before the opening test, so scaling to the exact area
                    // corrects only the sampling error and leaves opening area removed.
                    binned += hx * hy;
                    if (holes2.Any(hp => Inside(hp, x, y, 0))) continue;
                    acc(x, y, hx * hy);
                }
            if (binned <= 0) return null;
            double scale = area / binned;
            for (int k = 0; k < n; k++) w[k] *= scale;
            return w;
        }

        // Quad4 isoparametric shape + global coordinates→(ξ,η) Newton inversion
        public static double[] Shape(Joint[] el, double x, double y)
        {
            if (el.Length == 3)
            {
                double x1 = el[0].X, y1 = el[0].Y, x2 = el[1].X, y2 = el[1].Y, x3 = el[2].X, y3 = el[2].Y;
                double det = (y2 - y3) * (x1 - x3) + (x3 - x2) * (y1 - y3);
                double a = ((y2 - y3) * (x - x3) + (x3 - x2) * (y - y3)) / det;
                double b = ((y3 - y1) * (x - x3) + (x1 - x3) * (y - y3)) / det;
                return new[] { a, b, 1 - a - b };
            }
            // Newton's method starts from the element centre (0, 0). It runs at most 20 iterations
            // and stops early on a near-singular Jacobian or a step below 1e-10, returning the
            // shape values at the last estimate.
            double xi = 0, eta = 0;
            var s = new double[4];
            for (int it = 0; it < 20; it++)
            {
                s[0] = (1 - xi) * (1 - eta) / 4; s[1] = (1 + xi) * (1 - eta) / 4;
                s[2] = (1 + xi) * (1 + eta) / 4; s[3] = (1 - xi) * (1 + eta) / 4;
                double gx = 0, gy = 0;
                for (int k = 0; k < 4; k++) { gx += s[k] * el[k].X; gy += s[k] * el[k].Y; }
                var dxi = new[] { -(1 - eta) / 4, (1 - eta) / 4, (1 + eta) / 4, -(1 + eta) / 4 };
                var deta = new[] { -(1 - xi) / 4, -(1 + xi) / 4, (1 + xi) / 4, (1 - xi) / 4 };
                double j11 = 0, j12 = 0, j21 = 0, j22 = 0;
                for (int k = 0; k < 4; k++)
                {
                    j11 += dxi[k] * el[k].X; j12 += deta[k] * el[k].X;
                    j21 += dxi[k] * el[k].Y; j22 += deta[k] * el[k].Y;
                }
                // The step solves J·Δ = residual using the explicit 2×2 inverse, where the
                // residual is the gap between the target point and the current mapped point.
                double rx = x - gx, ry = y - gy, det = j11 * j22 - j12 * j21;
                if (Math.Abs(det) < 1e-14) break;
                double dxi2 = (j22 * rx - j12 * ry) / det, deta2 = (-j21 * rx + j11 * ry) / det;
                xi += dxi2; eta += deta2;
                if (Math.Abs(dxi2) + Math.Abs(deta2) < 1e-10) break;
            }
            s[0] = (1 - xi) * (1 - eta) / 4; s[1] = (1 + xi) * (1 - eta) / 4;
            s[2] = (1 + xi) * (1 + eta) / 4; s[3] = (1 - xi) * (1 + eta) / 4;
            return s;
        }

        /// <summary>
        /// Gives the perpendicular distance from p to the infinite line through a and b. A
        /// zero-length edge returns 1e30 so that no beam passes the NearTol test.
        /// </summary>
        private static double Dist(Joint p, Joint a, Joint b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, L = Math.Sqrt(dx * dx + dy * dy);
            return L < 1e-9 ? 1e30 : Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / L;
        }

        /// <summary>
        /// True when p lies within 1 cm of the infinite line through a and b; always false for a
        /// zero-length edge.
        /// </summary>
        private static bool OnLine(Joint p, Joint a, Joint b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, L = Math.Sqrt(dx * dx + dy * dy);
            if (L < 1e-9) return false;
            double d = Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / L;
            return d < 0.01;
        }

        /// <summary>
        /// Projects the beam ends onto the edge and clips the interval to [0, L]. The beam
        /// qualifies when more than 1 cm remains. Example: for an edge spanning 0 to 5 and a beam
        /// spanning 4.995 to 8, the overlap is 0.005, giving false.
        /// </summary>
        private static bool Overlap(Frame f, Joint a, Joint b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, L = Math.Sqrt(dx * dx + dy * dy);
            double ta = ((f.I.X - a.X) * dx + (f.I.Y - a.Y) * dy) / L;
            double tb = ((f.J.X - a.X) * dx + (f.J.Y - a.Y) * dy) / L;
            double lo = Math.Max(0, Math.Min(ta, tb)), hi = Math.Min(L, Math.Max(ta, tb));
            return hi - lo > 0.01;
        }

        /// <summary>
        /// Requires p to be within 1 cm of the line and its projection to lie within the segment,
        /// with 0.1% slack at each end.
        /// </summary>
        private static bool OnSegmentLine(Joint p, Joint a, Joint b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, L = Math.Sqrt(dx * dx + dy * dy);
            if (L < 1e-9) return false;
            double d = ((p.X - a.X) * dy - (p.Y - a.Y) * dx) / L;
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (L * L);
            return Math.Abs(d) < 0.01 && t > -0.001 && t < 1.001;
        }

        /// <summary>
        /// Shoelace formula: the result is positive for counterclockwise order, and callers take
        /// its absolute value. A unit square gives ±1.
        /// </summary>
        public static double PolygonArea(List<Joint> p)
        {
            double s = 0;
            for (int k = 0; k < p.Count; k++)
            {
                var a = p[k]; var b = p[(k + 1) % p.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2;
        }

        /// <summary>
        /// The tol sign selects how the boundary is treated. Negative tol puts points within 5 mm
        /// of the boundary outside (2.5e-5 is 0.005 squared). Positive tol puts points within tol
        /// of the boundary inside. Zero uses the ray test alone.
        /// </summary>
        public static bool Inside(List<Joint> p, double x, double y, double tol)
        {
            int n = p.Count; bool inside = false;
            if (tol < 0)
                for (int i = 0; i < n; i++)
                {
                    var A = p[i]; var B = p[(i + 1) % n];
                    double dx = B.X - A.X, dy = B.Y - A.Y, L2 = dx * dx + dy * dy;
                    double tt = L2 > 0 ? Math.Max(0, Math.Min(1, ((x - A.X) * dx + (y - A.Y) * dy) / L2)) : 0;
                    double cx = A.X + tt * dx - x, cy = A.Y + tt * dy - y;
                    if (cx * cx + cy * cy <= 2.5e-5) return false;
                }
            if (tol > 0)
                for (int i = 0; i < n; i++)
                {
                    var A = p[i]; var B = p[(i + 1) % n];
                    double dx = B.X - A.X, dy = B.Y - A.Y, L2 = dx * dx + dy * dy;
                    double t = L2 > 0 ? Math.Max(0, Math.Min(1, ((x - A.X) * dx + (y - A.Y) * dy) / L2)) : 0;
                    double cx = A.X + t * dx - x, cy = A.Y + t * dy - y;
                    if (cx * cx + cy * cy <= tol * tol) return true;
                }
            // Even-odd rule: a ray cast toward +x toggles inside at each edge crossing. Horizontal
            // edges never count because their end Y comparisons agree.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                if ((p[i].Y > y) != (p[j].Y > y) &&
                    x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X)
                    inside = !inside;
            }
            return inside;
        }
    }
}
