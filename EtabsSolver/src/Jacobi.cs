/*
 * Computes the eigenvalues and eigenvectors of a symmetric matrix by plane rotations on a working
 * copy. Each rotation zeroes one off-diagonal pair and is also applied to V. Sweeps over all pairs
 * repeat until the off-diagonal part is negligible.
 */
using System;

namespace EtabsSolver
{
    /// <summary>Cyclic Jacobi eigen-decomposition of a symmetric matrix.</summary>
    public static class Jacobi
    {
        /// <summary>
        /// A = V·diag(lam)·Vᵀ with orthonormal eigenvector columns in V. The eigenvalues come
        /// unsorted; A itself is left as it was.
        /// </summary>
        public static void Eigen(double[,] A, out double[] lam, out double[,] V)
        {
            int n = A.GetLength(0);
            // The rotations run on a copy, so the caller's A comes back unchanged.
            var a = (double[,])A.Clone();
            V = new double[n, n];
            for (int i = 0; i < n; i++) V[i, i] = 1;
            // The loop is capped at 100 sweeps; if it has not converged by then, the current
            // diagonal and V are returned as they stand.
            for (int sweep = 0; sweep < 100; sweep++)
            {
                double off = 0, dia = 0;
                for (int i = 0; i < n; i++) { dia += a[i, i] * a[i, i]; for (int j = i + 1; j < n; j++) off += a[i, j] * a[i, j]; }
                // Convergence is relative: the squared upper off-diagonal sum must be at most
                // 1e-30 times the squared diagonal sum. For example, dia = 4 gives a limit of
                // 4e-30.
                if (off <= 1e-30 * dia || off == 0) break;
                for (int p = 0; p < n; p++)
                    for (int q = p + 1; q < n; q++)
                    {
                        if (a[p, q] == 0) continue;
                        // Rotation angle that zeroes a[p,q]: t = tan θ, the smaller root.
                        double th = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        // Equal diagonal entries give th = 0, whose sign is taken as +1. Then t =
                        // 1 and c = s = 1/√2, a 45° turn; for example, a[p,p] = a[q,q] = 2 and
                        // a[p,q] = 1.
                        double t = Math.Sign(th == 0 ? 1 : th) / (Math.Abs(th) + Math.Sqrt(th * th + 1));
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        // Columns p and q are rotated here and rows p and q in the next loop.
                        // Together they form the similarity transform, which keeps a symmetric
                        // with the same eigenvalues; doing only one of them would break this.
                        for (int k = 0; k < n; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq; a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk; a[q, k] = s * apk + c * aqk;
                        }
                        // The same rotation is accumulated into V, so that each column of V ends
                        // as the eigenvector of the matching diagonal entry.
                        for (int k = 0; k < n; k++)
                        {
                            double vkp = V[k, p], vkq = V[k, q];
                            V[k, p] = c * vkp - s * vkq; V[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            lam = new double[n];
            // lam[i] pairs with column i of V; no sorting is done.
            for (int i = 0; i < n; i++) lam[i] = a[i, i];
        }
    }
}
