/*
 * Builds the global 12 x 12 stiffness of a rectangular tie beam between two joints and gathers the
 * twelve matching dof expressions from Expr. The matrix rows run over dofs 0-5 of a, then 0-5 of
 * b, the order TieExpr returns, so rows pair with expressions.
 */
using System;

namespace EtabsSolver
{
    public partial class Analysis
    {
        static double[,] TieBeamK(Joint a, Joint b, double[] n, double E, double G, double t, double h)
        {
            // Local x runs from a to b and local y is n minus its axial part, so thickness t lies
            // along n and depth h across it; a and b must differ and n must not be parallel to
            // a-b, since Lw and ny divide.
            double[] d = { b.X - a.X, b.Y - a.Y, b.Z - a.Z };
            double Lw = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
            double[] ex = { d[0] / Lw, d[1] / Lw, d[2] / Lw };
            double np = n[0] * ex[0] + n[1] * ex[1] + n[2] * ex[2];
            var ey = new double[3]; for (int i = 0; i < 3; i++) ey[i] = n[i] - np * ex[i];
            double ny = Math.Sqrt(ey[0] * ey[0] + ey[1] * ey[1] + ey[2] * ey[2]);
            for (int i = 0; i < 3; i++) ey[i] /= ny;
            var ez = new[] { ey[1] * ex[2] - ey[2] * ex[1], ey[2] * ex[0] - ey[0] * ex[2], ey[0] * ex[1] - ey[1] * ex[0] };
            // Axial E*t*h; t*h^3/12 resists deflection across n, h*t^3/12 deflection along n;
            // torsion uses the thin-rectangle G*h*t^3/3.
            double EAxial = E * t * h, I1 = t * h * h * h / 12, I2 = h * t * t * t / 12, GJsec = G * h * t * t * t / 3;
            var k = new double[12, 12];
            // Acc mirrors each off-diagonal entry, so only the upper triangle is written.
            Action<int, int, double> Acc = (i, j, v) => { k[i, j] += v; if (i != j) k[j, i] += v; };
            double EA = EAxial / Lw, GJ = GJsec / Lw;
            Acc(0, 0, EA); Acc(0, 6, -EA); Acc(6, 6, EA);
            Acc(3, 3, GJ); Acc(3, 9, -GJ); Acc(9, 9, GJ);
            double bb = 12 * E * I1 / (Lw * Lw * Lw), cc = 6 * E * I1 / (Lw * Lw), dd = 4 * E * I1 / Lw, ee = 2 * E * I1 / Lw;
            Acc(1, 1, bb); Acc(1, 5, cc); Acc(1, 7, -bb); Acc(1, 11, cc);
            Acc(5, 5, dd); Acc(5, 7, -cc); Acc(5, 11, ee);
            Acc(7, 7, bb); Acc(7, 11, -cc); Acc(11, 11, dd);
            double bb2 = 12 * E * I2 / (Lw * Lw * Lw), cc2 = 6 * E * I2 / (Lw * Lw), dd2 = 4 * E * I2 / Lw, ee2 = 2 * E * I2 / Lw;
            Acc(2, 2, bb2); Acc(2, 4, -cc2); Acc(2, 8, -bb2); Acc(2, 10, -cc2);
            Acc(4, 4, dd2); Acc(4, 8, cc2); Acc(4, 10, ee2);
            Acc(8, 8, bb2); Acc(8, 10, cc2); Acc(10, 10, dd2);
            // Block rows are local x, z, y in that order; with ez = ey x ex this frame is
            // right-handed.
            var ts = new[] { ex, ez, ey };
            var rr = new double[12, 12];
            for (int node = 0; node < 4; node++)
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        rr[3 * node + i, 3 * node + j] = ts[i][j];
            var kg = new double[12, 12];
            for (int i = 0; i < 12; i++)
                for (int j = 0; j < 12; j++)
                {
                    double s = 0;
                    // kg = R^T k R; the zero tests skip R's empty off-block entries.
                    for (int p = 0; p < 12; p++) if (rr[p, i] != 0)
                        for (int q = 0; q < 12; q++) if (rr[q, j] != 0)
                            s += rr[p, i] * k[p, q] * rr[q, j];
                    kg[i, j] = s;
                }
            return kg;
        }
        Term[][] TieExpr(Joint a, Joint b)
        {
            var ef = new Term[12][];
            // Entries reference the existing Expr arrays, in a-then-b order matching TieBeamK's
            // rows.
            for (int c = 0; c < 6; c++) { ef[0 + c] = Expr[6 * a.Index + c]; ef[6 + c] = Expr[6 * b.Index + c]; }
            return ef;
        }
    }
}
