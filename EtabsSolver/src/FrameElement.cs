/*
 * Builds the stiffness of one frame segment, which lies between joints A and B at span positions
 * S0 to S1 of its frame, and maps it to global joint freedoms. Build forms a 12x12 shear-flexible
 * beam matrix from modified section properties and then condenses the end releases statically. T
 * and GlobalK rotate that matrix by the local axes E1..E3 and shift it by the end offsets DA and
 * DB. AddFixedEnd turns span loads into fixed-end vectors, and CondenseLoad then reduces those
 * with the same releases, using the KFull that Build keeps. Lf, Ri, Rj, S0, S1, the axes and the
 * offsets must be set before Build and T run.
 */
using System;

namespace EtabsSolver
{
    public class FrameElement
    {
        public Frame Obj;
        public Joint A, B;
        public double S0, S1;          // span positions of the two joints

        // Diagnostic flag: SOLVER_RIGIDAXIAL=1 makes axial use the flexible length only
        public static bool RigidAxial = Environment.GetEnvironmentVariable("SOLVER_RIGIDAXIAL") == "1";
        /// <summary>
        /// Lf is the bending length; axial and torsion also add Ri and Rj unless RigidAxial is set.
        /// Lf must be positive, since Build and PointReaction divide by it.
        /// </summary>
        public double Ri, Rj, Lf;      // rigid end offsets, flexible length (m)

        /// <summary>
        /// Kept only when some DOF is released, otherwise null; CondenseLoad needs the unreduced
        /// matrix so it can eliminate released load rows in step with K.
        /// </summary>
        public double[,] KFull;        // full 12x12 element stiffness (before condensation)
        public bool[] Released = new bool[12];
        public double EA;              // E*A of the element (for axial-HL check)

        /// <summary>
        /// Rows of the global-to-local rotation used by T; they must be unit vectors, such as
        /// LocalAxes produces.
        /// </summary>
        public double[] E1 = new double[3], E2 = new double[3], E3 = new double[3];  // local axes in global
        /// <summary>
        /// Global vectors from each joint to its element end; T moves joint displacements to these
        /// points as u + theta x d.
        /// </summary>
        public double[] DA = new double[3], DB = new double[3];                      // end offsets of the I and J nodes

        // 5-point Gauss-Legendre abscissae and weights
        static readonly double[] Gx = { -0.9061798459, -0.5384693101, 0.0, 0.5384693101, 0.9061798459 };
        static readonly double[] Gw = { 0.2369268851, 0.4786286705, 0.5688888889, 0.4786286705, 0.2369268851 };

        public static void LocalAxes(Frame f, double[] e1, double[] e2, double[] e3)
        {
            double dx = f.J.X - f.I.X, dy = f.J.Y - f.I.Y, dz = f.J.Z - f.I.Z;
            double L = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            e1[0] = dx / L; e1[1] = dy / L; e1[2] = dz / L;
            double[] e2t, e3t;
            // Members whose axis has a horizontal projection under 0.001 are treated as vertical,
            // where e1 x Z would be near zero.
            if (Math.Sqrt(e1[0] * e1[0] + e1[1] * e1[1]) < 1e-3)
            {
                e2t = new double[] { 1, 0, 0 };     // degenerate: 1-2 plane resolved with global X
                e3t = Cross(e1, e2t);
            }
            else
            {
                e3t = Cross(e1, new double[] { 0, 0, 1 });
                Norm(e3t);
                e2t = Cross(e3t, e1);
            }
            Norm(e2t); Norm(e3t);
            // Angle turns axes 2 and 3 about axis 1, in degrees; at 90 degrees, axis 2 becomes the
            // old axis 3 and axis 3 the negated old axis 2.
            double ang = f.Angle * Math.PI / 180.0;
            double c = Math.Cos(ang), s = Math.Sin(ang);
            for (int k = 0; k < 3; k++) { e2[k] = c * e2t[k] + s * e3t[k]; e3[k] = -s * e2t[k] + c * e3t[k]; }
        }

        /// <summary>Cardinal offset: centroid location relative to the joints.</summary>
        public static double[] CentroidOffset(Frame f, double[] jointOff, double[] e2, double[] e3)
        {
            // Works on a copy, so the caller's offset is untouched; NoTransform or a Cardinal
            // outside 1..9 returns it unshifted.
            var o = (double[])jointOff.Clone();
            if (f.NoTransform || f.Cardinal < 1 || f.Cardinal > 9) return o;
            // Cardinal 1..9 maps to a 3x3 grid with i and j each in -1, 0, 1. Cardinal 1 gives i =
            // j = -1 and moves the centroid by +d/2 on axis 2 and +w/2 on axis 3; cardinal 5 gives
            // no shift, and cardinal 8 (i=1, j=0) gives -d/2 on axis 2.
            int c = f.Cardinal - 1, i = c / 3 - 1, j = c % 3 - 1;
            double d = f.Sec.Depth, w = f.Sec.Width;
            for (int k = 0; k < 3; k++) o[k] -= (i * d / 2.0) * e2[k] + (j * w / 2.0) * e3[k];
            return o;
        }

        /// <summary>
        /// Replaced by Build; when nothing is released, it is the same array as the uncondensed
        /// matrix.
        /// </summary>
        public double[,] K = new double[12, 12];            // condensed 12x12 (after moment releases)

        /// <summary>
        /// Needs Lf, Ri, Rj, S0 and S1 set first. Each property is scaled by both the section and
        /// the frame modifier arrays, at indexes 0..5 for A, As2, As3, J, I22 and I33.
        /// </summary>
        public void Build(Material mat)
        {
            var f = Obj;
            var sec = f.Sec;
            double E = mat.E, G = mat.G;
            double A = sec.A * sec.Mod[0] * f.Mod[0];
            double As2 = sec.As2 * sec.Mod[1] * f.Mod[1];
            double As3 = sec.As3 * sec.Mod[2] * f.Mod[2];
            double J = sec.J * sec.Mod[3] * f.Mod[3];
            double I22 = sec.I22 * sec.Mod[4] * f.Mod[4];
            double I33 = sec.I33 * sec.Mod[5] * f.Mod[5];
            double Lf = this.Lf;

            EA = E * A;
            // Shear-deformation factors: a zero shear area gives phi 0, which is pure bending. The
            // 1-2 plane uses I33 with As2, and the 1-3 plane uses I22 with As3.
            double phi_y = As2 > 0 ? 12 * E * I33 / (G * As2 * Lf * Lf) : 0;
            double phi_z = As3 > 0 ? 12 * E * I22 / (G * As3 * Lf * Lf) : 0;
            var k = new double[12, 12];

            // Axial uses the FULL span incl. end offsets (ETABS semantics); bending uses Lf
            double Lax = RigidAxial ? Lf : Lf + Ri + Rj;
            double kax = E * A / Lax, ktor = G * J / Lax;
            // With phi 0 these reduce to 12EI/L^3, 6EI/L^2, 4EI/L and 2EI/L.
            double kv = 12 * E * I33 / (Lf * Lf * Lf * (1 + phi_y));
            double kvm = 6 * E * I33 / (Lf * Lf * (1 + phi_y));
            double k4 = (4 + phi_y) * E * I33 / (Lf * (1 + phi_y));
            double k2m = (2 - phi_y) * E * I33 / (Lf * (1 + phi_y));
            double kw = 12 * E * I22 / (Lf * Lf * Lf * (1 + phi_z));
            double kwm = 6 * E * I22 / (Lf * Lf * (1 + phi_z));
            double k4b = (4 + phi_z) * E * I22 / (Lf * (1 + phi_z));
            double k2wm = (2 - phi_z) * E * I22 / (Lf * (1 + phi_z));

            Set(k, 0, 0, kax); Set(k, 0, 6, -kax); Set(k, 6, 6, kax);
            Set(k, 3, 3, ktor); Set(k, 3, 9, -ktor); Set(k, 9, 9, ktor);
            // Bending in the 1-2 plane couples translation along axis 2 with rotation about axis
            // 3, at DOFs 1, 5, 7 and 11.
            Set(k, 1, 1, kv); Set(k, 1, 5, kvm); Set(k, 1, 7, -kv); Set(k, 1, 11, kvm);
            Set(k, 5, 5, k4); Set(k, 5, 7, -kvm); Set(k, 5, 11, k2m);
            Set(k, 7, 7, kv); Set(k, 7, 11, -kvm); Set(k, 11, 11, k4);
            // Bending in the 1-3 plane uses DOFs 2, 4, 8 and 10, with the coupling signs flipped
            // relative to the 1-2 plane.
            Set(k, 2, 2, kw); Set(k, 2, 4, -kwm); Set(k, 2, 8, -kw); Set(k, 2, 10, -kwm);
            Set(k, 4, 4, k4b); Set(k, 4, 8, kwm); Set(k, 4, 10, k2wm);
            Set(k, 8, 8, kw); Set(k, 8, 10, kwm); Set(k, 10, 10, k4b);

            // End releases (joint local DOFs 1-6 at I, 7-12 at J) - only where the end
            // is a real joint node (not mid-span)
            for (int i = 0; i < 6; i++)
            {
                Released[i] = Math.Abs(S0) < 1e-9 && f.RelI[i];
                Released[6 + i] = Math.Abs(S1 - f.Length) < 1e-9 && f.RelJ[i];
            }
            bool any = false;
            foreach (bool r in Released) any |= r;
            KFull = any ? k : null;
            K = Condense(k, Released);
        }

        static void Set(double[,] k, int i, int j, double v) { k[i, j] = v; k[j, i] = v; }

        /// <summary>Static condensation of released DOFs (Gauss elimination).</summary>
        public static double[,] Condense(double[,] k, bool[] rel)
        {
            // Released DOFs are eliminated one at a time in index order. Without shear
            // deformation, releasing DOF 11 turns k[5,5] from 4EI/L into 4EI/L - (2EI/L)^2/(4EI/L)
            // = 3EI/L.
            var rm = new System.Collections.Generic.List<int>();
            for (int i = 0; i < 12; i++) if (rel[i]) rm.Add(i);
            // With nothing released, the input array itself is returned, not a copy.
            if (rm.Count == 0) return k;
            var w = (double[,])k.Clone();
            foreach (int i in rm)
            {
                double piv = w[i, i];
                // The pivot test is relative to the original diagonal. A pivot that an earlier
                // elimination has already driven to zero is skipped; for example, with torsion
                // released at both ends, k[9,9] becomes ktor - ktor^2/ktor = 0.
                double tol = 1e-12 * Math.Max(1.0, Math.Abs(k[i, i]));
                if (Math.Abs(piv) > tol)
                {
                    for (int a = 0; a < 12; a++)
                    {
                        if (a == i) continue;
                        double f = w[a, i] / piv;
                        if (f == 0) continue;
                        // Only b >= a is computed and then mirrored, which keeps w symmetric; rows
                        // already eliminated are zero and are skipped by the f == 0 test.
                        for (int b = a; b < 12; b++)
                        {
                            if (b == i) continue;
                            double v = w[a, b] - f * w[i, b];
                            w[a, b] = v; w[b, a] = v;
                        }
                    }
                }
                // Zeroing row and column i leaves the released DOF with no stiffness, even when
                // its pivot was skipped.
                for (int a = 0; a < 12; a++) { w[a, i] = 0; w[i, a] = 0; }
            }
            return w;
        }

        /// <summary>12x12 transformation global = T' * local.</summary>
        public double[,] T()
        {
            // Each 6x6 end block is R*N. N moves joint translations to the offset end by u + theta
            // x d and keeps rotations, and R applies the rows E1, E2, E3 to both the translation
            // and the rotation triple. The two ends do not couple.
            var t = new double[12, 12];
            for (int e = 0; e < 2; e++)
            {
                double[] d = e == 0 ? DA : DB;
                var n = new double[6, 6];
                for (int i = 0; i < 6; i++) n[i, i] = 1.0;
                n[0, 4] = d[2]; n[0, 5] = -d[1];
                n[1, 3] = -d[2]; n[1, 5] = d[0];
                n[2, 3] = d[1]; n[2, 4] = -d[0];
                double[][] L = { E1, E2, E3 };
                for (int i = 0; i < 2; i++)
                    for (int b = 0; b < 3; b++)
                        for (int c = 0; c < 6; c++)
                        {
                            double s = 0;
                            for (int m = 0; m < 3; m++) s += L[b][m] * n[i * 3 + m, c];
                            t[e * 6 + i * 3 + b, e * 6 + c] = s;
                        }
            }
            return t;
        }

        /// <summary>Global stiffness = T' K_local T.</summary>
        public double[,] GlobalK(double[,] t)
        {
            // Computes K*t first, then t' times that, filling only the upper triangle and
            // mirroring it, so the result is symmetric.
            var tmp = new double[12, 12];
            for (int i = 0; i < 12; i++)
                for (int j = 0; j < 12; j++)
                {
                    double s = 0;
                    for (int m = 0; m < 12; m++) s += K[i, m] * t[m, j];
                    tmp[i, j] = s;
                }
            var g = new double[12, 12];
            for (int i = 0; i < 12; i++)
                for (int j = i; j < 12; j++)
                {
                    double s = 0;
                    for (int m = 0; m < 12; m++) s += t[m, i] * tmp[m, j];
                    g[i, j] = s; g[j, i] = s;
                }
            return g;
        }

        /// <summary>Global stiffness, plus the geometric stiffness of axial force n when n is not 0.</summary>
        public double[,] StiffnessGlobal(double n)
        {
            // The geometric term is added in global coordinates after the transform, so it acts on
            // the joint DOFs directly.
            var g = GlobalK(T());
            if (n == 0) return g;
            var kg = GeometricK(n);
            for (int i = 0; i < 12; i++) for (int j = 0; j < 12; j++) g[i, j] += kg[i, j];
            return g;
        }

        /// <summary>P-Delta geometric stiffness for axial force n, global.</summary>
        public double[,] GeometricK(double n)
        {
            // Uses joint positions A and B, not the offset ends DA and DB, and couples only
            // translations. The block (I - a a') n / len adds lateral stiffness for positive n,
            // removes it for negative n, and gives none along the axis.
            var g = new double[12, 12];
            double dx = B.X - A.X, dy = B.Y - A.Y, dz = B.Z - A.Z;
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            var a = new double[] { dx / len, dy / len, dz / len };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    double v = ((i == j ? 1.0 : 0.0) - a[i] * a[j]) * n / len;
                    g[i, j] += v; g[6 + i, 6 + j] += v; g[i, 6 + j] -= v; g[6 + i, j] -= v;
                }
            return g;
        }

        /// <summary>Distributed-load fixed-end reactions, proper clipping for spans crossing ends.</summary>
        public void AddFixedEnd(SpanLoad ld, double scale, double[] r, double[] rRigid)
        {
            // The load direction is resolved into local components, which apply to every point
            // force below.
            double[] pd = { Dot(E1, ld.Dir), Dot(E2, ld.Dir), Dot(E3, ld.Dir) };
            if (ld.Kind == LoadKind.Point)
            {
                // Point loads outside [S0, S1] are ignored; one lying exactly on a shared end
                // is taken only by the element that starts there.
                if (ld.A < S0 - 1e-9 || ld.A > S1 + 1e-9) return;
                // A load exactly at S1 of an inner segment is skipped, so the next segment, whose
                // S0 equals it, takes it once.
                if (ld.A > S1 - 1e-9 && Math.Abs(S1 - Obj.Length) >= 1e-9) return;
                PointReaction(ld.A, ld.Fa * scale, pd, r, rRigid);
                return;
            }
            // Clips the load span to this segment; a load that misses the segment or only touches
            // it adds nothing.
            double s0 = Math.Max(ld.A, S0), s1 = Math.Min(ld.B, S1);
            if (s1 <= s0 + 1e-12) return;
            // split at rigid-zone boundaries so the quadrature isn't smeared
            var pts = new System.Collections.Generic.List<double> { s0, s1 };
            double[] extra = { S0 + Ri, S1 - Rj };
            // For a load over 0..4 on segment 1..3 with Ri 0.5 and Rj 0, the pieces are 1..1.5 and
            // 1.5..3. PointReaction changes form at these boundaries, so with a linear load each
            // piece is integrated exactly.
            foreach (double e in extra) if (e > s0 && e < s1) pts.Add(e);
            pts.Sort();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double a0 = pts[i], b0 = pts[i + 1];
                double half = (b0 - a0) / 2, mid = (a0 + b0) / 2;
                for (int k = 0; k < Gx.Length; k++)
                {
                    double s = mid + half * Gx[k];
                    // Intensity is linear from Fa at ld.A to Fb at ld.B; a zero-length load uses
                    // Fa.
                    double w = ld.Fa + (ld.Fb - ld.Fa) * (ld.B > ld.A ? (s - ld.A) / (ld.B - ld.A) : 0);
                    // half is the Jacobian from [-1, 1] to the piece, so the Gauss forces sum to
                    // the load's resultant over it.
                    double P = w * half * Gw[k] * scale;
                    PointReaction(s, P, pd, r, rRigid);
                }
            }
        }

        // P along (pdir . local axes), at span point s; DOF indices: 1-axis idx0/6, 2-axis idx1/7, 3-axis idx2/8, etc.
        void PointReaction(double s, double P, double[] dir, double[] r, double[] rr)
        {
            // Reactions are negated fixed-end forces; loads in either rigid zone go into rr, and
            // loads in the flexible length go into r.
            double rx = P * dir[0], ry = P * dir[1], rz = P * dir[2];
            double a = s - S0 - Ri;      // flexible-region distance from I
            if (a <= 0)   // load on the I rigid zone: all to I
            {
                rr[0] -= rx; rr[1] -= ry; rr[2] -= rz;
                rr[4] += a * rz;
                rr[5] += -a * ry;
                return;
            }
            if (a >= Lf)  // on the J rigid zone
            {
                // bb is the non-negative distance past the end of the flexible length.
                double bb = a - Lf;
                rr[6] -= rx; rr[7] -= ry; rr[8] -= rz;
                rr[10] += bb * rz; rr[11] += -bb * ry;
                return;
            }
            double Lz = Lf, aa = a, b = Lz - a;
            r[0] += -rx * b / Lz; r[6] += -rx * aa / Lz;
            r[1] += -ry * b * b * (3 * aa + b) / (Lz * Lz * Lz);
            r[7] += -ry * aa * aa * (aa + 3 * b) / (Lz * Lz * Lz);
            r[5] += -ry * aa * b * b / (Lz * Lz); r[11] += ry * aa * aa * b / (Lz * Lz);
            r[2] += -rz * b * b * (3 * aa + b) / (Lz * Lz * Lz);
            r[8] += -rz * aa * aa * (aa + 3 * b) / (Lz * Lz * Lz);
            r[4] += rz * aa * b * b / (Lz * Lz); r[10] += -rz * aa * aa * b / (Lz * Lz);
        }

        /// <summary>Fixed-end load vector of a released element: the released rows are eliminated
        /// against the original stiffness and their entries set to zero.</summary>
        public void CondenseLoad(double[] r)
        {
            // With no releases, r is left unchanged; otherwise the elimination repeats Condense
            // step for step, so the reduced load matches K.
            if (KFull == null) return;
            var w = (double[,])KFull.Clone();
            for (int i = 0; i < 12; i++)
            {
                if (!Released[i]) continue;
                double piv = w[i, i];
                double tol = 1e-12 * Math.Max(1.0, Math.Abs(KFull[i, i]));
                if (Math.Abs(piv) > tol)
                {
                    double fi = r[i];
                    // Continuing the midspan example with DOF 11 released and no shear
                    // deformation, r[11] = PL/8 is passed on to give r[5] = -3PL/16, r[1] =
                    // -11P/16 and r[7] = -5P/16.
                    for (int a = 0; a < 12; a++) if (a != i) r[a] -= w[a, i] * fi / piv;     // w symmetric: r_j - K_j,i f_i / K_ii
                    for (int a = 0; a < 12; a++)
                    {
                        if (a == i) continue;
                        double f = w[a, i] / piv;
                        if (f == 0) continue;
                        for (int b = a; b < 12; b++) { if (b==i) continue; double v = w[a,b]-f*w[i,b]; w[a,b]=v; w[b,a]=v; }
                    }
                }
                for (int a = 0; a < 12; a++) { w[a, i] = 0; w[i, a] = 0; }
                // The released entry is cleared only after its value has been passed on.
                r[i] = 0;
            }
        }

        public static double Dot(double[] a, double[] b) { return a[0]*b[0]+a[1]*b[1]+a[2]*b[2]; }
        public static double[] Cross(double[] a, double[] b)
        { return new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] }; }
        /// <summary>
        /// A zero vector is left unchanged.
        /// </summary>
        public static void Norm(double[] v) { double m = Math.Sqrt(Dot(v, v)); if (m > 0) for (int i = 0; i < 3; i++) v[i] /= m; }
    }
}
