using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver.Design
{
    /// <summary>
    /// A column cross-section and its longitudinal arrangement.
    /// </summary>
    public class ColSec
    {
        public string Name;
        public double B, H;             // mm, section depth and width
        public bool Round;              // circular column

        public double Cover;            // clear cover to main steel, mm
        public double Edge;             // clear to the outer main bar's edge, mm (cover + ring)
        public int Legs2 = 0;           // tie legs set by hand along B and H;
        public int Legs3 = 0;           //  0 means derived from the bar count
        /// <summary>
        /// Integer division, e.g. N3 = 5 gives 3 legs and N3 = 4 gives 3 legs.
        /// </summary>
        public int L2 => Legs2 > 0 ? Legs2 : N3 / 2 + 1;
        public int L3 => Legs3 > 0 ? Legs3 : N2 / 2 + 1;
        public double TieDia = 10, TieSpacing = 100;   // mm, along the length
        public double FyTie;            // ties are often a lower grade (grade 40); 0 = same as the bars
        public double TieFy => FyTie > 0 ? FyTie : Fy;
        public double BarDia;           // mm (equal bars)
        public double BarArea;          // mm^2
        public int N3, N2;              // bars along the two faces (N3 horizontal face/top, N2 vertical face/left)
        /// <summary>
        /// Corner bars sit on two faces and are counted once, e.g. N3 = 4 and N2 = 3 give 10 bars.
        /// </summary>
        public int NBars;               // total longitudinal bars, 2*(N3+N2)-4

        // ----- for a hand-designed column -----
        public bool Designed;           // its bars were PLACED, not read from a dropdown
        public double Fc, Fy;           // concrete / steel grades this section is designed in
        public string Proto;

        /// <summary>
        /// A round section uses B as the diameter and ignores H.
        /// </summary>
        public double Ag  => Round ? Math.PI * B * B / 4.0 : B * H;   // gross concrete area, mm^2
        public double As  => NBars * BarArea;                      // total steel area, mm^2
        /// <summary>
        /// Centimetres, e.g. 400 × 600 mm gives "40×60" and a round 500 mm column gives "Ø50".
        /// </summary>
        public string Dims => Round ? "Ø" + (B / 10.0).ToString("0")
                                    : (B / 10.0).ToString("0") + "×" + (H / 10.0).ToString("0");   // cm

        public override string ToString() => Name;

        /// <summary>Independent copy, so that changing one arrangement does not leak into another.</summary>
        public ColSec Clone() => (ColSec)MemberwiseClone();
    }

    /// <summary>
    /// A beam cross-section with flexural reinforcement (longitudinal bottom + top bars).
    /// </summary>
    public class BeamSec
    {
        public string Name;
        public string Proto;            // the main / AISC section this was derived from (null for synthesised core sections)
        public double B, H;             // mm -- section width and depth

        public double Fc, Fy;           // concrete / steel grades this section is designed in

        public double CoverTop = 60.0;  // clear cover to top longitudinal bars, mm -- from the design vocabulary per member
        public double CoverBot = 60.0;  // clear cover to bottom longitudinal bars, mm

        public double Ag => B * H;      // mm^2
        public override string ToString() => Name;
    }

    public static class Capacity
    {

        public const double Alpha = 1.50;     // biaxial exponent
        public const double Phi = 0.65;       // strength reduction, tied columns
        public const double Ecu = 0.003;      // ultimate concrete strain
        public const double Es = 200000.0;    // steel modulus (MPa)
        public const double Tol = 0.50;       // solver residual tolerance

        // ----------------- bar-size alternatives -----------------
        // Only the LONGITUDINAL bar size is varied. The tie diameter and spacing are taken from the ETABS
        // model for each member (read off the imported design by property name) and are never changed.

        public static readonly double[] BarSizes = new double[] { 16, 18, 20, 22, 25, 28, 32 };  // longitudinal diameters, mm
        public const double MaxUnsupportedClear = 150.0;   // Code max clear distance along a tied FACE = 150 mm, SI units

        /// <summary>Use the measured P-M-M surfaces instead of the Bresler check. Set off to compare the two
        /// approaches.</summary>
        public static bool Use3D = true;
        /// <summary>Multiplied on the measured 3-D ratio; SOLVER_PMMFACTOR overrides the default 1.03.</summary>
        public static double PmmFactor = double.TryParse(
            Environment.GetEnvironmentVariable("SOLVER_PMMFACTOR"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var _pf) ? _pf : 1.03;

        /// <summary>Search the required steel on the 3-D surface; SOLVER_REQRHO=bresler uses the Bresler check
        /// instead.</summary>
        public static bool ReqRho3D = Environment.GetEnvironmentVariable("SOLVER_REQRHO") != "bresler";

        /// <summary>phi rises from 0.65 (strain at yield, tied) to 0.90 (net tension) on the governing tension
        /// bar's strain. Off: a flat 0.65.</summary>
        public static bool VariablePhi = true;

        /// <summary>Beams take compression steel where the concrete alone cannot carry the moment at the
        /// tension-controlled limit. SOLVER_BEAM_DOUBLY=0 switches this off.</summary>
        public static bool BeamDoubly = Environment.GetEnvironmentVariable("SOLVER_BEAM_DOUBLY") != "0";

        /// <summary>
        /// For example, 20 mm gives 314.16 mm^2.
        /// </summary>
        public static double BarArea(double d) => Math.PI * d * d / 4.0;

        /// <summary>Worst column design ratio with the steel area fixed at "As" (mm^2, bars spread evenly).
        /// The 3-D surface is used when enabled, for a rectangular section at its own steel area; otherwise
        /// the Bresler check. Each row is {Pu (compression +), Mu3, Mu2}.</summary>
        public static double Ratio(ColSec s, double As, IEnumerable<double[]> rows)
        {
            // The 3-D path is used only when As equals the section's own steel to within 1 mm^2.
            // Any other area, and every round section, goes to Bresler.
            if (Use3D && !s.Round && Math.Abs(As - s.As) < 1.0)   // the 3-D surface belongs to the catalogue area
                return PmmFactor * Pmm3D.Ratio(s, rows);
            return Bresler(s, As, rows);
        }

        /// <summary>Axial compression against 0.52 of the squash load, axial tension against 0.9 fy As, and
        /// the biaxial moment interaction with exponent Alpha (a round column takes the resultant moment).</summary>
        public static double Bresler(ColSec s, double As, IEnumerable<double[]> rows)
        {
            double worst = 0;
            // Concrete on the net area plus all steel at yield. For example, Fc 30, Ag 160000, As
            // 3200 and Fy 420 give 5,342,400 N, so Pu = 2,778,048 N.
            double pA = 0.85 * s.Fc * (s.Ag - As) + s.Fy * As;   // nominal axial capacity
            double Pu = 0.52 * pA;
            foreach (var gg in rows)
            {
                double P = gg[0], Mx = Math.Abs(gg[1]), Mz = Math.Abs(gg[2]);
                // At or above Pu the row's ratio is P/Pu and its moments are not checked.
                if (P >= Pu) { double rr = P / Pu; if (rr > worst) worst = rr; continue; }
                // The tension check does not end the row: the moment check still runs with P
                // negative.
                if (P < 0 && As > 0) { double rt = -P / (0.90 * s.Fy * As); if (rt > worst) worst = rt; }
                if (s.Round)
                {
                    double phiMn = Phi * MnRound(s.B, s.Edge, s.NBars, As, s.Fc, s.Fy, P);
                    // P is outside the section's axial range, and 9.99 makes that row govern.
                    if (phiMn <= 0) { if (9.99 > worst) worst = 9.99; continue; }
                    double r = Math.Max(Math.Sqrt(Mx * Mx + Mz * Mz) / phiMn, P / Pu);
                    if (r > worst) worst = r;
                    continue;
                }
                // Mu3 is paired with bending across H with N3 bars per edge row, and Mu2 with the
                // axes swapped. PhiMn already carries phi; the round branch applies the flat Phi.
                double phiMn3 = PhiMn(s.B, s.H, s.Edge, s.N3, s.N2, As, s.Fc, s.Fy, P);  // strong axis
                double phiMn2 = PhiMn(s.H, s.B, s.Edge, s.N2, s.N3, As, s.Fc, s.Fy, P);
                if (phiMn3 <= 0 || phiMn2 <= 0) { if (9.99 > worst) worst = 9.99; continue; }
                // For example, with Alpha 1.5, demand ratios of 0.6 and 0.5 give (0.465 +
                // 0.354)^(2/3) ≈ 0.875.
                double biaxial = Math.Pow(Math.Pow(Mx / phiMn3, Alpha) + Math.Pow(Mz / phiMn2, Alpha), 1.0 / Alpha);
                double ratio = Math.Max(biaxial, P / Pu);
                if (ratio > worst) worst = ratio;
            }
            return worst;
        }

        /// <summary>The steel ratio a column NEEDS: the smallest, from 1 %, whose ratio is at most 1 over the
        /// rows, found by bisection. The ceiling searched is max(rhoCap, 0.08) x Alpha; if even that fails,
        /// the ceiling is returned.</summary>
        public static double RequiredRho(ColSec s, IEnumerable<double[]> rows, double rhoCap)
        {
            // Listed once, because the rows are evaluated at every bisection step.
            var list = rows.ToList();
            // Ratio at a given steel level — 3-D panel when in its basis, calibration on it like Ratio()
            Func<double, double> rat = rho =>
            {
                if (ReqRho3D && Use3D && !s.Round && s.NBars > 0)
                {
                    // Works on a copy so the caller's section keeps its bars. The bar count is
                    // held and only the area per bar changes.
                    var c = s.Clone();
                    // For example, rho 0.02, Ag 160000 and 12 bars give 266.7 mm^2 per bar.
                    c.BarArea = rho * s.Ag / s.NBars;
                    return PmmFactor * Pmm3D.Ratio(c, list);
                }
                return Bresler(s, rho * s.Ag, list);
            };
            // the section's OWN floor: a column is never below B x H / 100
            if (rat(0.01) <= 1.0) return 0.01;
            double hi = Math.Max(rhoCap, 0.08) * Alpha;   // the ACI 318 upper bound rho_max, x alpha
            // When even the ceiling fails, the ceiling itself is returned. This can exceed rhoCap,
            // e.g. 0.12 for rhoCap 0.06.
            if (rat(hi) > 1.0) return hi;
            double lo = 0.01;
            // 25 halvings narrow a 0.01..0.12 bracket to about 3e-9. This holds only if the ratio
            // falls as rho rises.
            for (int it = 0; it < 25; it++)   // ratio is monotone decreasing in rho
            {
                double mid = 0.5 * (lo + hi);
                if (rat(mid) > 1.0) lo = mid; else hi = mid;
            }
            // hi only ever takes values whose ratio passed, starting from a ceiling that passed.
            return hi;   // guaranteed ratio <= 1
        }

        /// <summary>phi for a compression-controlled bar with tension-strain epsT: 0.65 at epsT=eps_y (tied),
        /// 0.9 at the 0.005 tension-controlled limit, linear between. phi_e = phi.</summary>
        static double PhiOf(double et, double fy)
        {
            if (!VariablePhi) return Phi;
            // Yield strain, e.g. 0.0021 at fy 420.
            double ey = fy / Es;
            if (et <= ey) return Phi;
            if (et >= 0.005) return 0.9;
            // For example, fy 420 and a strain of 0.0035 give 0.65 + 0.25 × 0.0014 / 0.0029 ≈
            // 0.771.
            return Phi + 0.25 * (et - ey) / (0.005 - ey);
        }

        /// <summary>phi x Mn at axial P, phi taken from the strain of the extreme tension bar.</summary>
        public static double PhiMn(double b, double h, double edge, int nEdge, int nSide, double As, double fc, double fy, double P)
        {
            double mn = Mn(b, h, edge, nEdge, nSide, As, fc, fy, P, out double c);
            if (mn <= 0) return 0;
            // Strain at the extreme tension bar from a linear profile with Ecu at the compression
            // face. For example, h 600, edge 60 and c 180 give 0.006, so phi = 0.9.
            double et = Ecu * (h - edge - c) / c;
            return PhiOf(et, fy) * mn;
        }

        /// <summary>Nominal Mn for forces (b,h) strong axis, bar ROWS along b: nEdge bars on each of the
        /// two edge rows plus two bars per interior side row.</summary>
        public static double Mn(double b, double h, double edge, int nEdge, int nSide, double As, double fc, double fy, double P) =>
            Mn(b, h, edge, nEdge, nSide, As, fc, fy, P, out _);

        /// <summary>Nominal Mn at axial P, with the neutral-axis depth found by bisection and returned in cOut.
        /// Returns 0 if P is outside the section's axial range.</summary>
        public static double Mn(double b, double h, double edge, int nEdge, int nSide, double As, double fc, double fy, double P, out double cOut)
        {
            cOut = h;
            // Same count as ColSec.NBars; As is shared equally among the bars.
            int n = 2 * (nEdge + nSide) - 4;
            double bar = As / n;
            var ys = new List<double>();
            var areas = new List<double>();
            ys.Add(edge);            areas.Add(nEdge * bar);
            // Interior rows carry one bar on each side face. nSide counts the corner bars, so
            // nSide = 2 gives no interior rows.
            for (int i = 1; i < nSide - 1; i++) { ys.Add(edge + (h - 2 * edge) * i / (nSide - 1)); areas.Add(2 * bar); }
            ys.Add(h - edge);        areas.Add(nEdge * bar);

            // beta1: ACI 318-19 Table 22.2.2.4.3
            double beta1 = fc <= 28.0 ? 0.85 : Math.Max(Phi, 0.85 - 0.05 * (fc - 28.0) / 7.0);
            Func<double, double[]> eval = c =>
            {
                // Compression positive. The block depth is capped at h for very deep neutral axes.
                double a = Math.Min(beta1 * c, h);
                double pc = 0.85 * fc * a * b, m = pc * (h / 2 - a / 2);
                for (int i = 0; i < ys.Count; i++)
                {
                    // Strain from depth below the compression face, with stress clipped to ±fy.
                    double es = Math.Max(-fy, Math.Min(fy, Es * Ecu * (c - ys[i]) / c));
                    // Bars inside the block would otherwise count the concrete they occupy twice.
                    if (ys[i] < a) es -= 0.85 * fc;               // displace the concrete under steel in the block
                    double f = es * areas[i];
                    // Moments are taken about mid-depth.
                    pc += f; m += f * (h / 2 - ys[i]);
                }
                return new[] { pc, m };   // axial force, moment
            };
            double lo = 0.001, hi = 50 * h;
            // Axial force rises with c, so P outside the values at 0.001 and 50h has no neutral
            // axis. Zero is returned, which callers treat as no capacity.
            if (eval(hi)[0] < P || eval(lo)[0] > P) return 0;
            for (int it = 0; it < 50; it++) { double mid = 0.5 * (lo + hi); if (eval(mid)[0] < P) lo = mid; else hi = mid; }
            cOut = 0.5 * (lo + hi);
            // A negative moment at the found depth is reported as 0.
            return Math.Max(0, eval(cOut)[1]);
        }

        /// <summary>
        /// Nominal Mn for a CIRCULAR column under P where bars sit on a circle of radius
        /// R-edge (R = B/2), spaced evenly. Whitney stress block acts over a circular-segment area,
        /// and each bar's moment arm is R - y_i (y_i measured from the compression face),
        /// matching the rectangular convention Mn = sum F * (R - y_i). Returns 0 if P is outside
        /// the section's axial range, mirroring the rectangular solver's failure behavior.
        /// </summary>
        public static double MnRound(double D, double edge, int n, double As, double fc, double fy, double P)
        {
            if (n < 1 || D <= 0) return 0;
            double R = D / 2.0, ringR = R - edge, bar = As / n;
            var ys = new double[n];                       // depth from the compression face
            for (int i = 0; i < n; i++)
                ys[i] = R - ringR * Math.Cos(2 * Math.PI * i / n);
            double beta1 = fc <= 28.0 ? 0.85 : Math.Max(Phi, 0.85 - 0.05 * (fc - 28.0) / 7.0);
            Func<double, double[]> eval = c =>
            {
                double a = Math.Min(beta1 * c, D);
                // θ is the half-angle of the compressed segment. The clamp keeps Acos in range
                // against rounding.
                double arg = Math.Max(-1.0, Math.Min(1.0, (R - a) / R));
                double th = Math.Acos(arg);
                // For example, a = R gives θ = π/2, which is half the circle: πR²/2.
                double segArea = R * R * (th - Math.Sin(th) * Math.Cos(th));
                // Distance from the centre to the segment's centroid; for a half circle this is
                // 4R/(3π).
                double lever = segArea > 1e-9 ? 2.0 * R * R * R * Math.Pow(Math.Sin(th), 3) / (3.0 * segArea) : R;
                double pc = 0.85 * fc * segArea, m = pc * lever;
                for (int i = 0; i < n; i++)
                {
                    double es = Math.Max(-fy, Math.Min(fy, Es * Ecu * (c - ys[i]) / c));
                    if (ys[i] < a) es -= 0.85 * fc;
                    double f = es * bar;
                    pc += f; m += f * (R - ys[i]);
                }
                return new[] { pc, m };
            };
            double lo = 0.001, hi = 50 * D;
            if (eval(hi)[0] < P || eval(lo)[0] > P) return 0;
            for (int it = 0; it < 50; it++) { double mid = 0.5 * (lo + hi); if (eval(mid)[0] < P) lo = mid; else hi = mid; }
            return Math.Max(0, eval((lo + hi) / 2)[1]);
        }

        /// <summary>Nominal Mn about the major or minor principal axis at axial P.</summary>
        public static double MnAxis(ColSec s, double P, bool major) =>
            s.Round ? MnRound(s.B, s.Edge, s.NBars, s.As, s.Fc, s.Fy, P)
                    : major ? Mn(s.B, s.H, s.Edge, s.N3, s.N2, s.As, s.Fc, s.Fy, P)
                            : Mn(s.H, s.B, s.Edge, s.N2, s.N3, s.As, s.Fc, s.Fy, P);

        /// <summary>Enumerate longitudinal arrangements for a fixed section (B, H, Cover) and its ties: every
        /// bar size and count per face whose spacing fits and whose steel ratio lies between 1 % and
        /// rhoMax. Only bar count and size vary.</summary>
        public static List<ColSec> Layouts(ColSec dims, double rhoMax)
        {
            var opts = new List<ColSec>();
            double tieDia = dims.TieDia > 0 ? dims.TieDia : 10.0;

            foreach (double D in BarSizes)
            {
                // For example, cover 40, tie 10 and bar 20 give 60 to the bar centre.
                double edge = dims.Cover + tieDia + D / 2.0;   // cover + tie dia + enough for the bar's own radius
                double spanB = dims.B - 2 * edge;
                double spanH = dims.H - 2 * edge;
                if (spanB <= 0 || spanH <= 0) continue;

                // For example, 20 mm bars give 60 mm and 32 mm bars give 80 mm.
                double minCC = D + Math.Max(1.5 * D, 40.0);   // min centre-to-centre: the bar plus a clear gap of max(1.5 db, 40 mm)
                // For example, 20 mm bars give 170 mm.
                double maxCC = MaxUnsupportedClear + D;       // 150 mm max clear distance between FACED-tie bars + the bar diameter

                var bNs = Counts(spanB, minCC, maxCC);
                var hNs = Counts(spanH, minCC, maxCC);

                double barAreaMm2 = BarArea(D);                // one bar, mm^2
                foreach (int nB in bNs) foreach (int nH in hNs)
                {
                    int n = 2 * (nB + nH) - 4;
                    double rho = n * barAreaMm2 / (dims.B * dims.H);   // steel ratio = bar area / section gross area
                    // The 1e-9 slack lets a ratio of exactly 1 % or exactly rhoMax through despite
                    // rounding.
                    if (rho < 0.01 - 1e-9 || rho > rhoMax + 1e-9) continue;   // 1 % floor, rhoMax ceiling
                    opts.Add(new ColSec
                    {
                        Name = "C" + (dims.B / 10).ToString("0") + "X" + (dims.H / 10).ToString("0")
                             + "-" + n + "T" + D.ToString("0"),
                        B = dims.B, H = dims.H,
                        Cover = dims.Cover, Edge = edge,
                        N3 = nB, N2 = nH, NBars = n, BarDia = D, BarArea = barAreaMm2,
                        TieDia = tieDia, TieSpacing = dims.TieSpacing, FyTie = dims.FyTie,
                        Fc = dims.Fc, Fy = dims.Fy, Proto = dims.Proto,
                    });
                }
            }
            return opts;
        }

        /// <summary>
        /// Bar counts (2 to 20) along a face of the given span whose centre-to-centre spacing lies
        /// within [minCc, maxCc].
        /// </summary>
        static List<int> Counts(double span, double minCc, double maxCc)
        {
            var ns = new List<int>();
            for (int nn = 2; nn <= 20; nn++)
            {
                double cc = span / (nn - 1);
                // Spacing only shrinks as the count grows, so the loop stops at the first count
                // that is too close. For example, span 280, min 60 and max 170 give {3, 4, 5}. An
                // empty list yields no layouts for that bar size.
                if (cc < minCc) break;
                if (cc <= maxCc) ns.Add(nn);
            }
            return ns;
        }

        /// <summary>
        /// True when column `lower` (the one below) is big enough to support column `upper` (the one above)
        /// at their shared joint: each of lower's cross-section dimensions must be at least upper's
        /// (sizes line up or shrink going down the building, never grow).
        /// </summary>
        public static bool Supports(ColSec lower, ColSec upper)
        {
            if (lower == null || upper == null) return true;   // top of column / nothing above: trivially fine
            // 0.5 mm slack for dimensions read as decimals.
            if (lower.B < upper.B - 0.5 || lower.H < upper.H - 0.5) return false;
            if (lower.Designed || upper.Designed) return true;   // designed columns have no bar-count relationship
            // A catalogue column below needs at least as many bars, each at least as large.
            return lower.NBars >= upper.NBars && lower.BarDia >= upper.BarDia - 0.01;
        }

        /// <summary>
        /// True when candidate `cand` does not reduce any dimension of the already-assigned column `cur`
        /// (never shrink an already-checked column). With a fixed section envelope this only ever
        /// keeps or raises steel, never shrinks.
        /// </summary>
        public static bool NoShrink(ColSec cand, ColSec cur)
        {
            // Round and rectangular never replace one another.
            return cur == null
                || (cand.Round == cur.Round
                    && cand.B >= cur.B - 0.5 && cand.H >= cur.H - 0.5
                    && (cand.Designed || cur.Designed || cand.As >= cur.As - 1.0));   // a hand-placed section keeps its own footprint
        }

        /// <summary>Prefer the smallest gross area, then least rectangular where the two are equal, then least steel.</summary>
        public static int Smaller(ColSec a, ColSec b)
        {
            // Negative when a is preferred, so this can serve directly as a sort comparison.
            int c = a.Ag.CompareTo(b.Ag);
            if (c != 0) return c;
            c = Math.Abs(a.B - a.H).CompareTo(Math.Abs(b.B - b.H));
            if (c != 0) return c;
            // Rounded to whole mm^2, so near-equal areas fall through to bar count and size.
            c = Math.Round(a.As).CompareTo(Math.Round(b.As));
            if (c != 0) return c;
            c = a.NBars.CompareTo(b.NBars);
            if (c != 0) return c;
            return a.BarDia.CompareTo(b.BarDia);
        }

        /// <summary>Tension steel (mm^2) for a moment Mu (N*mm) on an effective depth d (mm)
        /// and width b (mm), via the rectangular stress block, assuming singly reinforced and
        /// tension-controlled (phi = 0.9). Returns NaN if doubly reinforcement is needed.</summary>
        public static double BeamAs(double Mu, double b, double d, double fc, double fy)
        {
            Mu = Math.Abs(Mu);
            if (Mu <= 0) return 0;
            double phi = 0.9;
            // From Mu/phi = 0.85 fc b a (d - a/2), giving a = d - sqrt(d² - 2q).
            double q = Mu / (phi * 0.85 * fc * b);
            double disc = d * d - 2.0 * q;
            // No real stress-block depth exists, meaning the moment is beyond a singly reinforced
            // section.
            if (disc <= 0) return double.NaN;                // doubly reinforcement needed
            double a = d - Math.Sqrt(disc);
            return 0.85 * fc * b * a / fy;
        }

        /// <summary>Tension steel for Mu (N*mm) ACCOMPANIED by axial force Nu (N, tension positive): the tension
        /// bars resist Mu - Nu*(d - h/2), and ALSO Nu directly. phi = 0.9 throughout. Returns NaN if doubly
        /// reinforcement is needed.</summary>
        public static double BeamAsN(double Mu, double Nu, double b, double d, double h, double fc, double fy)
        {
            // Axial compression is ignored as well as zero.
            if (Nu <= 0) return BeamAs(Mu, b, d, fc, fy);   // no axial tension: pure flexure
            Mu = Math.Abs(Mu);
            double phi = 0.9;
            double Mt = Mu / phi;                            // bending on the tension bars
            double P = Nu / phi;                             // axial tension, N
            double C = 0.85 * fc * b;                        // stress-block concrete force per unit depth
            // Moment about the tension steel, with the tension acting at mid-depth.
            double qf = Mt - P * (d - h / 2.0);
            double disc = d * d - 2.0 * qf / C;
            if (disc <= 0) return double.NaN;                // doubly reinforcement needed
            double a = Math.Max(0, d - Math.Sqrt(disc));
            return (C * a + P) / fy;
        }

        /// <summary>Tension steel for Mu (N*mm) plus the compression steel needed when singly reinforcement won't work:
        /// if Mu exceeds what concrete alone can take at the tension-controlled limit (c/d = 0.375), the excess
        /// pairs a compression steel As' with MORE tension steel (phi = 0.9 throughout). Returns the total As,
        /// and As' in asComp. The sign of Mu is ignored.</summary>
        public static double BeamAsD(double Mu, double b, double d, double dp, double fc, double fy, out double asComp)
        {
            asComp = 0;
            // With this off, asComp stays 0 and the result can be NaN.
            if (!Capacity.BeamDoubly) return BeamAs(Mu, b, d, fc, fy);   // the A/B without the doubly assumption
            Mu = Math.Abs(Mu);
            if (Mu <= 0) return 0;
            // beta1 of the BEAM (ACI 318-19 Table 22.2.2.4.3)
            double beta1 = fc <= 28.0 ? 0.85 : Math.Max(Phi, 0.85 - 0.05 * (fc - 28.0) / 7.0);
            double c = 0.375 * d;                             // neutral axis at the tension-controlled limit
            double Wc = beta1 * c;                            // stress-block depth
            double C = 0.85 * fc * b * Wc;                    // concrete compression force, N
            // For example, fc 30, b 300 and d 540 give C ≈ 1,316,756 N and Mmax ≈ 5.38e8 N·mm.
            double Mmax = 0.9 * C * (d - Wc / 2.0);           // concrete's moment capacity at that limit
            if (Mu <= Mmax) return BeamAs(Mu, b, d, fc, fy);  // singly reinforcement covers it: no compression steel
            double excess = Mu - Mmax;                        // still to wind into bars
            // The neutral axis is held at 0.375 d, so the compression steel may stay below yield.
            // With dp at or below c its stress is not positive, and Asc becomes NaN.
            double fsp = Math.Min(fy, Es * Ecu * (c - dp) / c);   // compression steel stress at strain EPS_CU
            // Checked after fsp but before asComp is set, so this NaN comes back with asComp = 0.
            if (d - dp <= 0) return double.NaN;
            double Asc = fsp - 0.85 * fc > 0 ? excess / (0.9 * (fsp - 0.85 * fc) * (d - dp)) : double.NaN;  // compression steel needed
            asComp = Asc;
            // C/fy balances the concrete block. The second term is the tension partner of As'
            // acting over the lever arm d - dp.
            return C / fy + excess / (0.9 * fy * (d - dp));   // tension steel: concrete's share + the excess pair
        }

        /// <summary>Moment capacity (N*mm) of a tension steel area As (mm^2) on width b and effective depth d.
        /// Tension-controlled assumption made upstream</summary>
        public static double BeamMn(double As, double b, double d, double fc, double fy)
        {
            if (As <= 0) return 0;
            // a = As*fy / (0.85 fc' b): depth of the stress block balancing the bars' force
            double a = As * fy / (0.85 * fc * b);
            // Nominal moment; no phi is applied here.
            return As * fy * (d - a / 2.0);
        }
    }
}
