using System;

namespace EtabsSolver
{
    /// <summary>
    /// Flat 3/4-node shell of walls and floors: membrane (incompatible modes on quads, constant
    /// strain on triangles, drilling spring), plate (discrete Kirchhoff for Shell-Thin, MITC
    /// shear for Shell-Thick) and the geometric stiffness of its membrane forces. Dofs are ux uy
    /// uz rx ry rz per node in slot order; a triangle repeats its last node in slot 3, whose rows
    /// stay zero.
    /// </summary>
    public class ShellElement
    {
        public static bool FrameEdge = true;          // edge springs where a frame runs along a quad side
        public static bool ShellPDelta = true;        // shell geometric stiffness in the P-delta passes
        public static double ThinShearFactor = 0;     // > 0: Shell-Thin quads as thick plates with the shear rigidity × this
        const double Drill = 0.01, EdgeDrill = 1.0;   // drilling springs, × G·t·A

        public Area Obj;
        public Joint[] N = new Joint[4];
        public int Nodes = 4;
        public bool Floor, CsiMem;
        public double Area2D;
        public double[] E1 = new double[3], E2 = new double[3], E3 = new double[3];
        public double[,] K = new double[24, 24], Kg;

        int nn;                                       // distinct corners, 3 or 4
        double t, Gt;
        bool mem, plate, dk;                          // membrane, plate, discrete Kirchhoff plate
        readonly double[] x = new double[4], y = new double[4];
        double[,] Dm, Db, Ds, KL = new double[24, 24], Rinc;   // Rinc: incompatible modes from the 24 dofs
        static readonly double G = 1 / Math.Sqrt(3);
        static readonly double[] Rc = { -1, 1, 1, -1 }, Sc = { -1, -1, 1, 1 };

        public bool Build(Material mat, double thickness, string modeling, double[] mod)
        {
            nn = Nodes == 3 || ReferenceEquals(N[3], N[2]) ? 3 : 4;
            for (int i = 0; i < nn; i++) if (N[i] == null) return false;
            if (mat == null || mat.E <= 0 || thickness <= 0) return false;
            // normal from the diagonals (quad) or the two sides from node 0 (triangle)
            var P = new double[nn][];
            for (int i = 0; i < nn; i++) P[i] = new[] { N[i].X, N[i].Y, N[i].Z };
            double[] a = Sub(P[2], P[0]), b = nn == 4 ? Sub(P[3], P[1]) : Sub(P[1], P[0]);
            var n = nn == 4 ? FrameElement.Cross(a, b) : FrameElement.Cross(b, a);
            if (Math.Sqrt(FrameElement.Dot(n, n)) < 1e-9) return false;
            FrameElement.Norm(n);
            // local 1: global X on a horizontal element, else horizontal in its plane
            var e1 = Math.Abs(n[2]) > 0.999 ? new[] { 1 - n[0] * n[0], -n[0] * n[1], -n[0] * n[2] } : new[] { -n[1], n[0], 0.0 };
            FrameElement.Norm(e1);
            Array.Copy(n, E3, 3); Array.Copy(e1, E1, 3); Array.Copy(FrameElement.Cross(n, e1), E2, 3);
            double[] c = new double[3];
            for (int i = 0; i < nn; i++) for (int k = 0; k < 3; k++) c[k] += P[i][k] / nn;
            for (int i = 0; i < nn; i++) { var d = Sub(P[i], c); x[i] = FrameElement.Dot(d, E1); y[i] = FrameElement.Dot(d, E2); }
            Area2D = 0;
            for (int i = 0; i < nn; i++) Area2D += 0.5 * (x[i] * y[(i + 1) % nn] - x[(i + 1) % nn] * y[i]);
            if (Area2D <= 1e-9) return false;

            string md = (modeling ?? "").ToLowerInvariant();
            mem = !md.StartsWith("plate");
            plate = !md.StartsWith("membrane");
            bool thick = md.Contains("thick") || (ThinShearFactor > 0 && nn == 4);   // thin triangles stay discrete Kirchhoff
            dk = plate && !thick;
            Func<int, double> f = k => mod != null && mod.Length > k ? mod[k] : 1;
            t = thickness;
            double E = mat.E, nu = mat.Nu, Gm = mat.G > 0 ? mat.G : E / (2 * (1 + nu));
            Gt = Gm * t;
            Dm = Iso(E, nu, Gm, t, f(0), f(1), f(2));
            Db = Iso(E, nu, Gm, t * t * t / 12, f(3), f(4), f(5));
            double ks = 5.0 / 6 * Gm * t * (md.Contains("thick") ? 1 : ThinShearFactor);
            Ds = new[,] { { ks * f(6), 0 }, { 0, ks * f(7) } };

            KL = new double[24, 24];
            var k28 = new double[28, 28];
            foreach (var g in Points())
            {
                double r = g[0], s = g[1], w = g[2];
                if (mem) AddBtDB(k28, MemB(r, s, true, out double dj), Dm, w * dj);
                if (plate)
                {
                    AddBtDB(k28, dk ? BendDK(r, s, out double dj2) : Bend(r, s, out dj2), Db, w * dj2);
                    if (!dk) AddBtDB(k28, Shear(r, s), Ds, w * dj2);
                }
                if (Jac(r, s, out _) <= 0) return false;
            }
            // condense the four incompatible modes: K = Kcc − Kci·Kii⁻¹·Kic, α = Rinc·u
            Rinc = new double[4, 24];
            if (mem && nn == 4)
            {
                var kii = new double[4, 4];
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) kii[i, j] = k28[24 + i, 24 + j];
                var inv = Inverse(kii);
                for (int i = 0; i < 4; i++) for (int j = 0; j < 24; j++)
                    { double v = 0; for (int m = 0; m < 4; m++) v -= inv[i, m] * k28[24 + m, j]; Rinc[i, j] = v; }
                for (int i = 0; i < 24; i++) for (int j = 0; j < 24; j++)
                    { double v = 0; for (int m = 0; m < 4; m++) v += k28[i, 24 + m] * Rinc[m, j]; k28[i, j] += v; }
            }
            for (int i = 0; i < 24; i++) for (int j = 0; j < 24; j++) KL[i, j] = k28[i, j];
            // drilling: a spring between each corner's rz and the element's own rotation
            if (mem) for (int i = 0; i < nn; i++) AddDrill(i, Drill);
            CsiMem = mem && nn == 4;
            K = ToGlobal(KL);
            Kg = null;
            return true;
        }

        /// <summary>Stiff drilling springs at the flagged corners, where a frame runs along a side.</summary>
        public void AddFrameEdgeSprings(bool[] corners)
        {
            for (int i = 0; i < nn; i++) if (corners[i]) AddDrill(i, EdgeDrill);
            K = ToGlobal(KL);
        }

        public double[] NodalForces(double[] u24)
        {
            var f = new double[24];
            for (int i = 0; i < 24; i++) { double v = 0; for (int j = 0; j < 24; j++) v += K[i, j] * u24[j]; f[i] = v; }
            return f;
        }

        /// <summary>
        /// Geometric stiffness of the membrane forces at the centre under u24, on all three
        /// translations; null when the element is not in compression.
        /// </summary>
        public void BuildGeometric(double[] u24)
        {
            Kg = null;
            if (!mem) return;
            var ul = ToLocal(u24);
            var eps = Apply(MemB(nn == 4 ? 0 : 1.0 / 3, nn == 4 ? 0 : 1.0 / 3, false, out _), ul);
            var F = Mul(Dm, eps);
            double pmin = (F[0] + F[1]) / 2 - Math.Sqrt((F[0] - F[1]) * (F[0] - F[1]) / 4 + F[2] * F[2]);
            if (pmin >= 0) return;
            var kg = new double[24, 24];
            var Nr = new double[4]; var Ns = new double[4]; var Nv = new double[4];
            foreach (var g in Points())
            {
                Lin(g[0], g[1], Nv, Nr, Ns);
                double dj = Grad(Nr, Ns, out double[] nx, out double[] ny);
                for (int i = 0; i < nn; i++) for (int j = 0; j < nn; j++)
                {
                    double v = g[2] * dj * (nx[i] * F[0] * nx[j] + ny[i] * F[1] * ny[j] + F[2] * (nx[i] * ny[j] + ny[i] * nx[j]));
                    for (int d = 0; d < 3; d++) kg[6 * i + d, 6 * j + d] += v;
                }
            }
            Kg = ToGlobal(kg);
        }

        /// <summary>
        /// Normal stress (kN/m²) along a global direction at the corners: top face 0..3, bottom
        /// face 4..7 (a triangle repeats its last corner).
        /// </summary>
        public double[] StressAlong(double[] u24, double[] dir)
        {
            var res = new double[8];
            double d1 = FrameElement.Dot(dir, E1), d2 = FrameElement.Dot(dir, E2), dd = d1 * d1 + d2 * d2;
            if (dd < 1e-12) return res;
            var ul = ToLocal(u24);
            for (int c = 0; c < 4; c++)
            {
                int i = Math.Min(c, nn - 1);
                double r = nn == 4 ? Rc[i] : (i == 1 ? 1 : 0), s = nn == 4 ? Sc[i] : (i == 2 ? 1 : 0);
                var sm = mem ? Mul(Dm, Apply(MemB(r, s, false, out _), ul)) : new double[3];
                var mb = plate ? Mul(Db, Apply(dk ? BendDK(r, s, out _) : Bend(r, s, out _), ul)) : new double[3];
                for (int face = 0; face < 2; face++)
                {
                    double z = face == 0 ? 6 / (t * t) : -6 / (t * t);
                    double s11 = sm[0] / t + z * mb[0], s22 = sm[1] / t + z * mb[1], s12 = sm[2] / t + z * mb[2];
                    res[4 * face + c] = (d1 * d1 * s11 + d2 * d2 * s22 + 2 * d1 * d2 * s12) / dd;
                }
            }
            return res;
        }

        // ------------------------------------------------------------ element pieces

        // integration points (r, s, weight): 2×2 Gauss on quads, 3 interior points on triangles
        double[][] Points() => nn == 4
            ? new[] { new[] { -G, -G, 1.0 }, new[] { G, -G, 1.0 }, new[] { G, G, 1.0 }, new[] { -G, G, 1.0 } }
            : new[] { new[] { 1 / 6.0, 1 / 6.0, 1 / 6.0 }, new[] { 2 / 3.0, 1 / 6.0, 1 / 6.0 }, new[] { 1 / 6.0, 2 / 3.0, 1 / 6.0 } };

        // membrane strains (ε11 ε22 γ12) over the 24 local dofs and the 4 incompatible modes
        // (quads: u and v times 1−r², 1−s², taken through the centre Jacobian); unless raw, the
        // modes are expressed through Rinc
        double[][] MemB(double r, double s, bool raw, out double dj)
        {
            var B = new[] { new double[28], new double[28], new double[28] };
            var Nv = new double[4]; var Nr = new double[4]; var Ns = new double[4];
            Lin(r, s, Nv, Nr, Ns);
            dj = Grad(Nr, Ns, out double[] nx, out double[] ny);
            for (int i = 0; i < nn; i++)
            { B[0][6 * i] = nx[i]; B[1][6 * i + 1] = ny[i]; B[2][6 * i] = ny[i]; B[2][6 * i + 1] = nx[i]; }
            if (nn == 4)
            {
                double d0 = Jac(0, 0, out double[,] J0), sc = d0 / dj;
                // d/dx, d/dy of 1−r² and 1−s²
                double p1x = J0[0, 0] * -2 * r * sc, p1y = J0[1, 0] * -2 * r * sc, p2x = J0[0, 1] * -2 * s * sc, p2y = J0[1, 1] * -2 * s * sc;
                B[0][24] = p1x; B[0][25] = p2x; B[1][26] = p1y; B[1][27] = p2y;
                B[2][24] = p1y; B[2][25] = p2y; B[2][26] = p1x; B[2][27] = p2x;
                if (!raw)
                    foreach (var row in B)
                        for (int m = 0; m < 4; m++) { for (int j = 0; j < 24; j++) row[j] += row[24 + m] * Rinc[m, j]; row[24 + m] = 0; }
            }
            return B;
        }

        // drilling spring k·G·t·A between rz of corner i and ½(∂v/∂x − ∂u/∂y) at the centre
        void AddDrill(int i, double k)
        {
            var Nv = new double[4]; var Nr = new double[4]; var Ns = new double[4];
            Lin(nn == 4 ? 0 : 1.0 / 3, nn == 4 ? 0 : 1.0 / 3, Nv, Nr, Ns);
            Grad(Nr, Ns, out double[] nx, out double[] ny);
            var g = new double[24];
            g[6 * i + 5] = 1;
            for (int j = 0; j < nn; j++) { g[6 * j] += 0.5 * ny[j]; g[6 * j + 1] -= 0.5 * nx[j]; }
            double kd = k * Gt * Area2D;
            for (int a = 0; a < 24; a++) for (int b = 0; b < 24; b++) KL[a, b] += kd * g[a] * g[b];
        }

        // plate rotations as 24-vectors: βx = θy, βy = −θx (u = z·βx, v = z·βy)
        static double[] Bx(int i) { var v = new double[24]; v[6 * i + 4] = 1; return v; }
        static double[] By(int i) { var v = new double[24]; v[6 * i + 3] = -1; return v; }

        // curvatures (∂βx/∂x, ∂βy/∂y, ∂βx/∂y + ∂βy/∂x) from linear/bilinear rotations (thick plate)
        double[][] Bend(double r, double s, out double dj)
        {
            var B = new[] { new double[28], new double[28], new double[28] };
            var Nv = new double[4]; var Nr = new double[4]; var Ns = new double[4];
            Lin(r, s, Nv, Nr, Ns);
            dj = Grad(Nr, Ns, out double[] nx, out double[] ny);
            for (int i = 0; i < nn; i++)
            { B[0][6 * i + 4] = nx[i]; B[1][6 * i + 3] = -ny[i]; B[2][6 * i + 4] = ny[i]; B[2][6 * i + 3] = -nx[i]; }
            return B;
        }

        // discrete Kirchhoff curvatures: quadratic rotations (8- or 6-node) whose midside values
        // follow from the corner dofs: tangential from a cubic w along the side, normal linear
        double[][] BendDK(double r, double s, out double dj)
        {
            int m = 2 * nn;
            var bx = new double[m][]; var by = new double[m][];
            for (int i = 0; i < nn; i++) { bx[i] = Bx(i); by[i] = By(i); }
            for (int i = 0; i < nn; i++)
            {
                int j = (i + 1) % nn;
                double lx = x[j] - x[i], ly = y[j] - y[i], l = Math.Sqrt(lx * lx + ly * ly), c = lx / l, sn = ly / l;
                double[] X = new double[24], Y = new double[24];
                for (int q = 0; q < 24; q++)
                {
                    double bsi = c * bx[i][q] + sn * by[i][q], bsj = c * bx[j][q] + sn * by[j][q];
                    double bni = -sn * bx[i][q] + c * by[i][q], bnj = -sn * bx[j][q] + c * by[j][q];
                    double bs = -0.25 * (bsi + bsj), bn = 0.5 * (bni + bnj);
                    if (q == 6 * i + 2) bs += 1.5 / l;
                    if (q == 6 * j + 2) bs -= 1.5 / l;
                    X[q] = c * bs - sn * bn; Y[q] = sn * bs + c * bn;
                }
                bx[nn + i] = X; by[nn + i] = Y;
            }
            var Nv = new double[4]; var Nr = new double[4]; var Ns = new double[4];
            Lin(r, s, Nv, Nr, Ns);
            dj = Grad(Nr, Ns, out _, out _);
            var Qr = new double[m]; var Qs = new double[m];
            Quadratic(r, s, Qr, Qs);
            var B = new[] { new double[28], new double[28], new double[28] };
            Jac(r, s, out double[,] Ji);
            for (int k = 0; k < m; k++)
            {
                double qx = Ji[0, 0] * Qr[k] + Ji[0, 1] * Qs[k], qy = Ji[1, 0] * Qr[k] + Ji[1, 1] * Qs[k];
                for (int q = 0; q < 24; q++)
                { B[0][q] += qx * bx[k][q]; B[1][q] += qy * by[k][q]; B[2][q] += qy * bx[k][q] + qx * by[k][q]; }
            }
            return B;
        }

        // transverse shear (γxz, γyz) from covariant strains tied at the side midpoints (MITC4 / MITC3)
        double[][] Shear(double r, double s)
        {
            double[] gr, gs;
            if (nn == 4)
            {
                var rA = Cov(0, 1)[0]; var rC = Cov(0, -1)[0]; var sD = Cov(1, 0)[1]; var sB = Cov(-1, 0)[1];
                gr = new double[24]; gs = new double[24];
                for (int q = 0; q < 24; q++)
                { gr[q] = 0.5 * (1 + s) * rA[q] + 0.5 * (1 - s) * rC[q]; gs[q] = 0.5 * (1 + r) * sD[q] + 0.5 * (1 - r) * sB[q]; }
            }
            else
            {
                var r1 = Cov(0.5, 0)[0]; var s2 = Cov(0, 0.5)[1]; var c3 = Cov(0.5, 0.5);
                gr = new double[24]; gs = new double[24];
                for (int q = 0; q < 24; q++)
                {
                    double cc = c3[0][q] - r1[q] - c3[1][q] + s2[q];
                    gr[q] = r1[q] + cc * s; gs[q] = s2[q] - cc * r;
                }
            }
            Jac(r, s, out double[,] Ji);
            var B = new[] { new double[28], new double[28] };
            for (int q = 0; q < 24; q++)
            { B[0][q] = Ji[0, 0] * gr[q] + Ji[0, 1] * gs[q]; B[1][q] = Ji[1, 0] * gr[q] + Ji[1, 1] * gs[q]; }
            return B;
        }

        // covariant shear strains ∂w/∂r + β·∂x/∂r and ∂w/∂s + β·∂x/∂s at (r, s)
        double[][] Cov(double r, double s)
        {
            var Nv = new double[4]; var Nr = new double[4]; var Ns = new double[4];
            Lin(r, s, Nv, Nr, Ns);
            double xr = 0, yr = 0, xs = 0, ys = 0;
            for (int i = 0; i < nn; i++) { xr += Nr[i] * x[i]; yr += Nr[i] * y[i]; xs += Ns[i] * x[i]; ys += Ns[i] * y[i]; }
            var g = new[] { new double[24], new double[24] };
            for (int i = 0; i < nn; i++)
            {
                g[0][6 * i + 2] = Nr[i]; g[0][6 * i + 4] = Nv[i] * xr; g[0][6 * i + 3] = -Nv[i] * yr;
                g[1][6 * i + 2] = Ns[i]; g[1][6 * i + 4] = Nv[i] * xs; g[1][6 * i + 3] = -Nv[i] * ys;
            }
            return g;
        }

        // corner shape functions: bilinear quad, linear triangle (L1 = r, L2 = s)
        void Lin(double r, double s, double[] N, double[] Nr, double[] Ns)
        {
            if (nn == 4)
                for (int i = 0; i < 4; i++)
                {
                    N[i] = 0.25 * (1 + r * Rc[i]) * (1 + s * Sc[i]);
                    Nr[i] = 0.25 * Rc[i] * (1 + s * Sc[i]); Ns[i] = 0.25 * Sc[i] * (1 + r * Rc[i]);
                }
            else
            {
                N[0] = 1 - r - s; N[1] = r; N[2] = s;
                Nr[0] = -1; Nr[1] = 1; Nr[2] = 0; Ns[0] = -1; Ns[1] = 0; Ns[2] = 1;
            }
        }

        // derivatives of the 8-node serendipity / 6-node quadratic functions; node nn+i is the
        // midpoint of side i → i+1
        void Quadratic(double r, double s, double[] Nr, double[] Ns)
        {
            if (nn == 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    double ri = Rc[i], si = Sc[i];
                    Nr[i] = 0.25 * ri * (1 + s * si) * (2 * r * ri + s * si);
                    Ns[i] = 0.25 * si * (1 + r * ri) * (r * ri + 2 * s * si);
                    int j = (i + 1) % 4;
                    double rm = (Rc[i] + Rc[j]) / 2, sm = (Sc[i] + Sc[j]) / 2;
                    if (rm == 0) { Nr[4 + i] = -r * (1 + s * sm); Ns[4 + i] = 0.5 * (1 - r * r) * sm; }
                    else { Nr[4 + i] = 0.5 * rm * (1 - s * s); Ns[4 + i] = -s * (1 + r * rm); }
                }
            }
            else
            {
                double[] L = { 1 - r - s, r, s }, Lr = { -1, 1, 0 }, Ls = { -1, 0, 1 };
                for (int i = 0; i < 3; i++)
                {
                    int j = (i + 1) % 3;
                    Nr[i] = (4 * L[i] - 1) * Lr[i]; Ns[i] = (4 * L[i] - 1) * Ls[i];
                    Nr[3 + i] = 4 * (L[j] * Lr[i] + L[i] * Lr[j]); Ns[3 + i] = 4 * (L[j] * Ls[i] + L[i] * Ls[j]);
                }
            }
        }

        // det J and J⁻¹ at (r, s), so that (∂/∂x, ∂/∂y) = J⁻¹·(∂/∂r, ∂/∂s)
        double Jac(double r, double s, out double[,] Ji)
        {
            var Nv = new double[4]; var Nr = new double[4]; var Ns = new double[4];
            Lin(r, s, Nv, Nr, Ns);
            double xr = 0, yr = 0, xs = 0, ys = 0;
            for (int i = 0; i < nn; i++) { xr += Nr[i] * x[i]; yr += Nr[i] * y[i]; xs += Ns[i] * x[i]; ys += Ns[i] * y[i]; }
            double d = xr * ys - yr * xs;
            Ji = new[,] { { ys / d, -yr / d }, { -xs / d, xr / d } };
            return d;
        }

        double Grad(double[] Nr, double[] Ns, out double[] nx, out double[] ny)
        {
            double xr = 0, yr = 0, xs = 0, ys = 0;
            for (int i = 0; i < nn; i++) { xr += Nr[i] * x[i]; yr += Nr[i] * y[i]; xs += Ns[i] * x[i]; ys += Ns[i] * y[i]; }
            double d = xr * ys - yr * xs;
            nx = new double[4]; ny = new double[4];
            for (int i = 0; i < nn; i++) { nx[i] = (ys * Nr[i] - yr * Ns[i]) / d; ny[i] = (-xs * Nr[i] + xr * Ns[i]) / d; }
            return d;
        }

        // ------------------------------------------------------------ small algebra

        // isotropic in-plane rigidity times h, each term scaled by √(fi·fj) so it stays symmetric
        static double[,] Iso(double E, double nu, double G, double h, double f1, double f2, double f3)
        {
            double c = E * h / (1 - nu * nu);
            return new[,] { { c * f1, c * nu * Math.Sqrt(f1 * f2), 0 }, { c * nu * Math.Sqrt(f1 * f2), c * f2, 0 }, { 0, 0, G * h * f3 } };
        }

        static void AddBtDB(double[,] k, double[][] B, double[,] D, double w)
        {
            int n = B[0].Length, m = B.Length;
            var DB = new double[m][];
            for (int a = 0; a < m; a++) { DB[a] = new double[n]; for (int b = 0; b < m; b++) if (D[a, b] != 0) for (int j = 0; j < n; j++) DB[a][j] += D[a, b] * B[b][j]; }
            for (int i = 0; i < n; i++) for (int a = 0; a < m; a++)
                {
                    double bi = B[a][i] * w;
                    if (bi != 0) for (int j = 0; j < n; j++) k[i, j] += bi * DB[a][j];
                }
        }

        static double[] Apply(double[][] B, double[] u)
        {
            var e = new double[B.Length];
            for (int a = 0; a < B.Length; a++) for (int j = 0; j < 24; j++) e[a] += B[a][j] * u[j];
            return e;
        }

        static double[] Mul(double[,] D, double[] e)
        {
            var r = new double[3];
            for (int a = 0; a < 3; a++) for (int b = 0; b < 3; b++) r[a] += D[a, b] * e[b];
            return r;
        }

        static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

        double[] ToLocal(double[] u)
        {
            var R = new[] { E1, E2, E3 };
            var ul = new double[24];
            for (int b = 0; b < 8; b++) for (int i = 0; i < 3; i++)
                    ul[3 * b + i] = R[i][0] * u[3 * b] + R[i][1] * u[3 * b + 1] + R[i][2] * u[3 * b + 2];
            return ul;
        }

        // Tᵀ·k·T with T block-diagonal of the rows E1, E2, E3
        double[,] ToGlobal(double[,] k)
        {
            var R = new[] { E1, E2, E3 };
            var tmp = new double[24, 24]; var g = new double[24, 24];
            for (int i = 0; i < 24; i++) for (int b = 0; b < 8; b++) for (int c = 0; c < 3; c++)
                    { double v = 0; for (int a = 0; a < 3; a++) v += k[i, 3 * b + a] * R[a][c]; tmp[i, 3 * b + c] = v; }
            for (int j = 0; j < 24; j++) for (int b = 0; b < 8; b++) for (int c = 0; c < 3; c++)
                    { double v = 0; for (int a = 0; a < 3; a++) v += R[a][c] * tmp[3 * b + a, j]; g[3 * b + c, j] = v; }
            return g;
        }

        static double[,] Inverse(double[,] a)
        {
            int n = a.GetLength(0);
            var m = (double[,])a.Clone(); var inv = new double[n, n];
            for (int i = 0; i < n; i++) inv[i, i] = 1;
            for (int c = 0; c < n; c++)
            {
                int p = c;
                for (int i = c + 1; i < n; i++) if (Math.Abs(m[i, c]) > Math.Abs(m[p, c])) p = i;
                for (int j = 0; j < n; j++) { (m[c, j], m[p, j]) = (m[p, j], m[c, j]); (inv[c, j], inv[p, j]) = (inv[p, j], inv[c, j]); }
                double d = m[c, c];
                for (int j = 0; j < n; j++) { m[c, j] /= d; inv[c, j] /= d; }
                for (int i = 0; i < n; i++) if (i != c && m[i, c] != 0)
                    { double f = m[i, c]; for (int j = 0; j < n; j++) { m[i, j] -= f * m[c, j]; inv[i, j] -= f * inv[c, j]; } }
            }
            return inv;
        }
    }
}
