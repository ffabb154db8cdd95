/*
 * Computes demand/capacity ratios for rectangular columns under axial load and biaxial moment.
 * Point builds one factored (P, Mzz, Myy) capacity point by clipping the section rectangle at a
 * neutral-axis angle and depth and adding the bar forces from Layout. Surface bisects on depth to
 * build a quarter grid of such points, cached per geometry and settings. GridRatio casts a ray
 * from the origin through the demand and intersects it with the grid's triangles. Ratio uses that
 * first and falls back to a direct two-level bisection, and the row overload applies it to many
 * load rows with optional Bresler screening.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver.Design
{
    // 3D P-Mx-My interaction for biaxial column demands, so the capacity
    // surface is a true P-Mx-My shape rather than a P-Mzz sweep.
    //
    // Steel is treated as axial point loads at matching depths/angles,
    // which keeps the integration to a 2D polygon clip plus a monotone
    // root find along the neutral-axis direction.
    public static class Pmm3D
    {
        /// <summary>
        /// The switches are read from the environment once, when the type is initialized.
        /// </summary>
        public static bool Grid = Environment.GetEnvironmentVariable("SOLVER_PMMGRID") != "0";
        public static int NumCurves = 24;                // sweep of the resultant
        /// <summary>
        /// Falls back to 11 when the variable is missing or not an integer.
        /// </summary>
        public static int NumPoints = int.TryParse(Environment.GetEnvironmentVariable("SOLVER_PMMPOINTS"), out int points) ? points : 11;   // axial sections per curve
        public static bool TopAtZeroMoment = Environment.GetEnvironmentVariable("SOLVER_PMMTOP0") == "1";      // caps the top at (Pmax,0,0)
        public static bool CurvesToP0 = Environment.GetEnvironmentVariable("SOLVER_PMMTOP") == "p0";           // extends curves to phiPn near zero
        public static bool MomentAngles = Environment.GetEnvironmentVariable("SOLVER_PMMMOMANG") == "1";   // adds mid points at the demand angles
        public static bool Screen = Environment.GetEnvironmentVariable("SOLVER_PMMSCREEN") == "1";         // screens the rows by Bresler before exact ratios

        // One surface per geometry.
        private static readonly Dictionary<string, double[][][]> _grid =
            new Dictionary<string, double[][][]>();

        private class Bars
        {
            public double[] Y;
            public double[] Z;
            public double A;
        }

        // Bars along the two faces of each axis, equal area each.
        private static Bars Layout(ColSec s)
        {
            var ys = new List<double>();
            var zs = new List<double>();
            // y0 and z0 are the bar-line offsets from the centre, half the section size less the
            // edge distance.
            double y0 = s.H / 2 - s.Edge;
            double z0 = s.B / 2 - s.Edge;
            for (int i = 0; i < s.N3; i++)
            {
                // The N3 bars on each y face are spread evenly in z from -z0 to z0, with one bar
                // at z = 0 when N3 is 1.
                double z = s.N3 == 1 ? 0 : -z0 + 2 * z0 * i / (s.N3 - 1);
                ys.Add(y0); zs.Add(z);
                ys.Add(-y0); zs.Add(z);
            }
            // Starting at 1 and stopping before N2 - 1 leaves out the corner bars already placed
            // on the y faces.
            for (int i = 1; i < s.N2 - 1; i++)
            {
                double y = -y0 + 2 * y0 * i / (s.N2 - 1);
                ys.Add(y); zs.Add(z0);
                ys.Add(y); zs.Add(-z0);
            }
            // Example: N3 = 3 and N2 = 3 give 6 face bars plus 2 side bars, so each bar carries As
            // / 8.
            return new Bars { Y = ys.ToArray(), Z = zs.ToArray(), A = s.As / ys.Count };
        }

        // Factored (P, Mzz, Myy) at neutral-axis angle th and depth c.
        private static double[] Point(ColSec s, Bars bars, double th, double c)
        {
            double ny = Math.Cos(th), nz = Math.Sin(th);
            double[][] cs = { new[] { s.H / 2, s.B / 2 }, new[] { s.H / 2, -s.B / 2 },
                          new[] { -s.H / 2, -s.B / 2 }, new[] { -s.H / 2, s.B / 2 } };
            double maxS = cs.Max(p => p[0] * ny + p[1] * nz);
            double minS = cs.Min(p => p[0] * ny + p[1] * nz);
            // Example: Fc = 35 gives 0.85 - 0.05 = 0.80, and the value never drops below 0.65.
            double beta1 = s.Fc <= 28 ? 0.85 : Math.Max(0.65, 0.85 - 0.05 * (s.Fc - 28) / 7.0);
            // maxS - minS is the section depth along the axis direction, so a deep c produces a
            // fully compressed section.
            double a = Math.Min(beta1 * c, maxS - minS);

            // Concrete compression block.
            var poly = Clip(cs, ny, nz, maxS - a);
            double A = 0, xc = 0, yc = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                var p1 = poly[i];
                var p2 = poly[(i + 1) % poly.Count];
                // Shoelace sums: A accumulates twice the signed area, and xc, yc accumulate the
                // centroid numerators that are divided by 6A below.
                double cross = p1[0] * p2[1] - p2[0] * p1[1];
                A += cross;
                xc += (p1[0] + p2[0]) * cross;
                yc += (p1[1] + p2[1]) * cross;
            }
            A /= 2;
            if (Math.Abs(A) > 1e-9) { xc /= (6 * A); yc /= (6 * A); } else { xc = yc = 0; }
            A = Math.Abs(A);
            double Pc = 0.85 * s.Fc * A;
            // Moments are taken about the section centre; index 0 is the y (H) direction and feeds
            // Mzz, and index 1 is the z (B) direction and feeds Myy.
            double Mzz = Pc * xc, Myy = Pc * yc;

            double dMax = maxS - c, epsT = -1e9;
            for (int i = 0; i < bars.Y.Length; i++)
            {
                double d = bars.Y[i] * ny + bars.Z[i] * nz;
                // Strain equals Ecu at the extreme fibre, where d = maxS, and falls linearly to
                // zero at depth c; compression is positive.
                double strain = Capacity.Ecu * (d - dMax) / c;
                double ss = Math.Max(-s.Fy, Math.Min(s.Fy, Capacity.Es * strain));
                // Bars inside the block subtract the concrete they displace, so that area is not
                // counted twice.
                if (d >= maxS - a) ss -= 0.85 * s.Fc;
                Pc += ss * bars.A; Mzz += ss * bars.A * bars.Y[i]; Myy += ss * bars.A * bars.Z[i];
                epsT = Math.Max(epsT, -strain);
            }
            double ey = s.Fy / Capacity.Es;
            // With Fy = 420 and Es = 200000, ey = 0.0021; a tensile strain between ey and 0.005
            // interpolates from Capacity.Phi toward 0.90 when VariablePhi is set.
            double phi = !Capacity.VariablePhi || epsT <= ey ? Capacity.Phi
                : epsT >= 0.005 ? 0.90 : Capacity.Phi + 0.25 * (epsT - ey) / (0.005 - ey);
            return new[] { phi * Pc, phi * Mzz, phi * Myy };
        }
        private static List<double[]> Clip(double[][] pts, double ny, double nz, double s0)
        {
            var r = new List<double[]>();
            for (int i = 0; i < pts.Length; i++)
            {
                var p1 = pts[i];
                var p2 = pts[(i + 1) % pts.Length];
                // a and b are signed distances of the edge ends past the cut line; a point on the
                // kept side and each crossing point are added, with the crossing at t = a / (a -
                // b).
                double a = p1[0] * ny + p1[1] * nz - s0, b = p2[0] * ny + p2[1] * nz - s0;
                if (a >= 0) { r.Add(p1); }
                if (a >= 0 != b >= 0) { double t = a / (a - b); r.Add(new[] { p1[0] + t * (p2[0] - p1[0]), p1[1] + t * (p2[1] - p1[1]) }); }
            }
            return r;
        }
        private static double[] PointAtMomentAngle(ColSec s, Bars bars, double psi, double Pi, double big)
        {
            Func<double, double[]> at = th =>
            {
                double lo = 1e-3, hi = big;
                // Geometric-mean bisection suits a c range that spans 0.001 up to 50 times the
                // section size; larger c is taken to raise P.
                for (int it = 0; it < 50; it++)
                {
                    double mid = Math.Sqrt(lo * hi);
                    var q = Point(s, bars, th, mid);
                    if (q[0] < Pi) lo = mid; else hi = mid;
                }
                return Point(s, bars, th, Math.Sqrt(lo * hi));
            };
            if (psi <= 1e-9) return at(0);
            if (psi >= Math.PI / 2 - 1e-9) return at(Math.PI / 2);
            double lo2 = 0, hi2 = Math.PI / 2; double[] f = null;
            // The outer bisection adjusts the neutral-axis angle until the capacity point's moment
            // angle atan2(|My|, |Mz|) reaches psi.
            for (int it = 0; it < 40; it++)
            {
                double mid = (lo2 + hi2) / 2;
                f = at(mid);
                double ang = Math.Atan2(Math.Abs(f[2]), Math.Abs(f[1]));
                if (ang < psi) lo2 = mid; else hi2 = mid;
            }
            return f;
        }
        // Quarter sweep of P-M curves, each at a fixed neutral-axis angle.
        private static double[][][] Surface(ColSec s, Bars bars, double Pmax, double Pt)
        {
            // The key holds every input that changes the grid; Pmax uses the round-trip format, so
            // caps that differ slightly get separate surfaces.
            string key = s.B + "|" + s.H + "|" + s.As + "|" + s.N3 + "|" + s.N2 + "|" + s.Edge + "|" + s.Fc + "|" + s.Fy + "|" + Capacity.VariablePhi + "|" + Pmax.ToString("R") + "|" + MomentAngles;
            lock (_grid) { if (_grid.TryGetValue(key, out var hit)) return hit; }
            // With NumCurves = 24 this gives 7 curves at 0, 15, ... 90 degrees, which covers one
            // quadrant; demands are folded into it by taking absolute moments.
            int numCurves = NumCurves / 4 + 1;
            double[][][] g = new double[numCurves][][];
            double big = 50 * Math.Max(s.H, s.B);
            for (int i = 0; i < numCurves; i++)
            {
                double th = i * 2 * Math.PI / NumCurves;
                g[i] = new double[NumPoints][];
                for (int j = 0; j < NumPoints; j++)
                {
                    // Axial levels are evenly spaced from the tension limit Pt (j = 0) to the cap
                    // Pmax; 11 points give 10 steps.
                    double Pi = Pt + (Pmax - Pt) * j / (NumPoints - 1);
                    double lo = 1e-3, hi = big;
                    for (int k = 0; k < 50; k++)
                    {
                        double mid = Math.Sqrt(lo * hi);
                        var q = Point(s, bars, th, mid);
                        if (q[0] < Pi) lo = mid;
                        else hi = mid;
                    }
                    // When MomentAngles is set, interior points use th as a target moment angle,
                    // so each curve lies in one moment direction.
                    var f = MomentAngles && j > 0 && j < NumPoints - 1 ? PointAtMomentAngle(s, bars, th, Pi, big) : Point(s, bars, th, Math.Sqrt(lo * hi));
                    g[i][j] = new[] { Pi, Math.Abs(f[1]), Math.Abs(f[2]) };
                    // The bottom row is forced to pure tension with zero moment, which closes the
                    // surface at Pt.
                    if (j == 0)
                        g[i][j] = new double[] { Pt, 0, 0 };
                    if (j == NumPoints - 1 && (TopAtZeroMoment || CurvesToP0))
                        g[i][j] = new double[] { Pmax, 0, 0 };
                }
            }
            lock (_grid) { _grid[key] = g; }
            return g;
        }
        // Demand over capacity along the load ray through the interaction surface.
        private static double GridRatio(ColSec s, Bars bars, double P, double M3, double M2, double Pmax, double Pt, double top = double.NaN)
        {
            var g = Surface(s, bars, double.IsNaN(top) ? Pmax : top, Pt);
            double pS = Math.Max(Math.Abs(Pmax), Math.Abs(Pt));
            // P and moments are scaled to comparable sizes, with mS = pS * max(B, H) / 4, so the
            // triangle tests are well conditioned.
            double mS = pS * Math.Max(s.B, s.H) / 4;
            double[] demand = { P / pS, M3 / mS, M2 / mS };
            double best = double.MaxValue;
            Action<double[], double[], double[]> tri = (ai, bi, ai1) =>
            {
                double[] p0 = { ai[0] / pS, ai[1] / mS, ai[2] / mS };
                double[] p1 = { bi[0] / pS, bi[1] / mS, bi[2] / mS };
                double[] p2 = { ai1[0] / pS, ai1[1] / mS, ai1[2] / mS };
                double[] e1 = { p1[0] - p0[0], p1[1] - p0[1], p1[2] - p0[2] };
                double[] e2 = { p2[0] - p0[0], p2[1] - p0[1], p2[2] - p0[2] };
                // This is a Möller–Trumbore test: the ray starts at the origin with direction
                // demand, and u and v are barycentric coordinates within the triangle.
                double[] nrm = { demand[1] * e2[2] - demand[2] * e2[1],
                                 demand[2] * e2[0] - demand[0] * e2[2],
                                 demand[0] * e2[1] - demand[1] * e2[0] };
                double det = e1[0] * nrm[0] + e1[1] * nrm[1] + e1[2] * nrm[2];
                if (Math.Abs(det) < 1e-14) return;
                double inv = 1 / det;
                double[] e0 = { -p0[0], -p0[1], -p0[2] };
                double u = inv * (e0[0] * nrm[0] + e0[1] * nrm[1] + e0[2] * nrm[2]);
                if (u < -1e-9 || u > 1 + 1e-9) return;
                double[] qx = { e0[1] * e1[2] - e0[2] * e1[1],
                                e0[2] * e1[0] - e0[0] * e1[2],
                                e0[0] * e1[1] - e0[1] * e1[0] };
                double v = inv * (demand[0] * qx[0] + demand[1] * qx[1] + demand[2] * qx[2]);
                if (v < -1e-9 || u + v > 1 + 1e-9) return;
                double t = inv * (e2[0] * qx[0] + e2[1] * qx[1] + e2[2] * qx[2]);
                // Capacity is reached at t times the demand, so the nearest hit gives the ratio 1
                // / t; for example, t = 2 gives 0.5.
                if (t > 1e-12 && t < best) best = t;
            };
            // Each grid cell between adjacent curves and axial levels is split into two triangles.
            for (int i = 0; i + 1 < g.Length; i++)
                for (int j = 0; j + 1 < NumPoints; j++) { tri(g[i][j], g[i][j + 1], g[i + 1][j + 1]); tri(g[i][j], g[i + 1][j + 1], g[i + 1][j]); }
            if (P > 0)
            {
                // The flat compression cap P = Pmax can be reached before the surface; for
                // example, P = 1000 with Pmax = 2000 gives a = 2, or a ratio of 0.5.
                double a = Pmax / pS / demand[0];
                if (a > 0 && a < best) best = a;
            }
            // 9.99 marks a ray that hit nothing, and the caller then uses the direct search.
            return best < double.MaxValue ? 1 / best : 9.99;
        }

        // Biaxial columns use the grid surface by default; the direct search is the fallback.
        public static double Ratio(ColSec s, double P, double M3, double M2)
        {
            if (Grid && Math.Sqrt(M3 * M3 + M2 * M2) > 1e-6)
            {
                // Nominal squash load, with concrete over the net area plus yielded steel.
                double fP0 = 0.85 * s.Fc * (s.Ag - s.As) + s.Fy * s.As;
                double g = GridRatio(s, Layout(s), P, Math.Abs(M3), Math.Abs(M2), 0.80 * Capacity.Phi * fP0, -0.90 * s.Fy * s.As,
                    CurvesToP0 ? Capacity.Phi * fP0 : double.NaN);
                // Any grid result below 9 is accepted, so only a miss reaches the direct search.
                if (g < 9) return g;
            }
            M3 = Math.Abs(M3);
            M2 = Math.Abs(M2);
            double Pmax = 0.85 * s.Fc * (s.Ag - s.As) + s.Fy * s.As;
            double phiPmax = 0.80 * Pmax * Capacity.Phi;       // phi=0.65 tied column cap
            double Md = Math.Sqrt(M3 * M3 + M2 * M2);
            if (Md < 1e-6)
            {
                // Pure axial demand: ratio along the P axis.
                if (P > 0) return P / phiPmax;
                return -P / (s.Fy * s.As * 0.9);
            }
            Bars bars = Layout(s);
            double psi = Math.Atan2(M2, M3);
            double big = 50 * Math.Max(s.H, s.B);

            // Find point on the surface in the load direction, using
            // the same psi as (M3, M2).  The surface param is the
            // neutral-axis depth c.
            Func<double, double[]> On = th =>
            {
                Func<double, double> g = c =>
                {
                    var f0 = Point(s, bars, th, c);
                    double mm = Math.Sqrt(f0[1] * f0[1] + f0[2] * f0[2]);
                    // Zero when the capacity point's P/M equals the demand's P/Md, which puts the
                    // point on the load ray in the P-M plane.
                    return f0[0] * Md - mm * P;
                };
                double lo = 1e-3, hi = big;
                double flo = g(lo), fhi = g(hi);
                // Without a sign change the search returns the bound it would clamp to: the
                // shallowest depth when even that is above the ray, and the deepest when even that
                // is below it.
                if (flo > 0) return Point(s, bars, th, lo);
                if (fhi < 0) return Point(s, bars, th, hi);
                for (int it = 0; it < 40; it++)
                {
                    double mid = Math.Sqrt(lo * hi);
                    double fm = g(mid);
                    if (fm < 0) lo = mid; else hi = mid;
                }
                return Point(s, bars, th, Math.Sqrt(lo * hi));
            };

            // Outer bisection on th so that the angle of the surface
            // point's (My, Mz) equals psi -- the load direction.
            double lo_th = 0, hi_th = Math.PI / 2;
            double[] best = null;
            for (int it = 0; it < 30; it++)
            {
                double mid = (lo_th + hi_th) / 2;
                var f = On(mid);                  // (P, Mz, My)
                // (P, Mzz, Myy) ordering makes this the moment direction of the capacity point,
                // compared with psi = atan2(M2, M3).
                double ang = Math.Atan2(f[2], f[1]);
                best = f;
                if (ang < psi) lo_th = mid; else hi_th = mid;
            }
            double Mr = Math.Sqrt(best[1] * best[1] + best[2] * best[2]);

            // Both distances are normalized by the unfactored Pmax and Pmax * max(B, H) / 4, so r1
            // / r0 compares demand against the capacity point on the same ray.
            double r1 = Math.Sqrt(Math.Pow(P / Pmax, 2) + Math.Pow(Md / (Pmax * Math.Max(s.B, s.H) / 4.0), 2));
            double r0 = Math.Sqrt(Math.Pow(best[0] / Pmax, 2) + Math.Pow(Mr / (Pmax * Math.Max(s.B, s.H) / 4.0), 2));
            // A zero-length capacity point reports 9.99, and a capacity point above phiPmax under
            // compression reports P / phiPmax instead.
            double r2 = r0 > 0 ? r1 / r0 : 9.99;
            // If point P hits the compression cap, report against that cap
            // so the engineer sees the failure mode clearly.
            if (best[0] > phiPmax && P > 0)
                r2 = P / phiPmax;
            return r2;
        }

        // Screens the rows by Bresler and takes exact ratios only for those close to the worst.
        public static double Ratio(ColSec s, IEnumerable<double[]> rows)
        {
            var list = rows.ToList();
            if (list.Count == 0) return 0;
            // Without screening, every row gets the full ratio and the largest is returned.
            if (Grid && !Screen) return list.Max(r => Ratio(s, r[0], r[1], r[2]));
            var bres = list.Select(r => Capacity.Bresler(s, s.As, new[] { r })).ToArray();
            double bMax = bres.Max();
            double ratio = 0;
            // Only rows whose Bresler value is at least 80 % of the worst get an exact ratio; with
            // bMax = 1.0, rows below 0.8 are skipped.
            for (int i = 0; i < list.Count; i++)
                if (bres[i] >= 0.800 * bMax) ratio = Math.Max(ratio, Ratio(s, list[i][0], list[i][1], list[i][2]));
            return ratio;
        }
    }
}
