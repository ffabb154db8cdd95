// Direct sparse solver: profile (skyline) LDLᵀ factorization, then a
// multi-RHS forward/back substitution in parallel.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EtabsSolver
{
    /// <summary>
    /// Holds a symmetric matrix as its lower triangle, row by row. Row i keeps columns _first[i]
    /// through i contiguously in _a, ending with the diagonal.
    /// </summary>
    public class Skyline
    {
        public readonly int N;
        readonly int[] _first;          // first column of each row (lower triangle incl. diag)
        readonly long[] _diag;          // index of the diagonal element within each row
        readonly double[] _a;           // packed profile values
        public bool Factored { get; private set; }
        /// <summary>
        /// Static, so it applies to every instance at once.
        /// </summary>
        public static bool FixMechanisms;
        public int Fixed;

        public Skyline(int[] first)
        {
            N = first.Length;
            _first = first;
            _diag = new long[N];
            long k = -1;
            // Row i holds i - first[i] + 1 values, and k ends each row on that row's diagonal.
            // Example: first = {0,0,1} gives _diag = {0,2,4} and five stored values.
            for (int i = 0; i < N; i++) { k += i - first[i] + 1; _diag[i] = k; }
            _a = new double[k + 1];
        }

        public long Size { get { return _a.Length; } }
        public Skyline Clone()
        {
            // The clone shares the _first array with this instance; only the values are copied.
            var s = new Skyline(_first);
            Array.Copy(_a, s._a, _a.Length);
            return s;
        }

        // (i, j), 0-based, i <= j
        public void Add(int i, int j, double v)
        {
            // After the swap j is the row, and element (i, j) sits j - i slots before row j's
            // diagonal.
            if (i > j) { int t = i; i = j; j = t; }
            if (i < _first[j]) throw new InvalidOperationException("outside profile");
            _a[_diag[j] - (j - i)] += v;
        }
        public double Get(int i, int j)
        {
            if (i > j) { int t = i; i = j; j = t; }
            if (i < _first[j]) return 0.0;
            return _a[_diag[j] - (j - i)];
        }
        /// <summary>
        /// Factors in place: afterwards the strictly lower entries hold L and the diagonal holds D.
        /// The first loop reduces row k by dot products over the overlapping profile from column c,
        /// leaving L·D products. The second loop divides these by the earlier pivots to get L and
        /// subtracts their contribution from the pivot.
        /// </summary>
        public void Factor()
        {
            for (int k = 0; k < N; k++)
            {
                int fk = _first[k];
                long dk = _diag[k];
                for (int i = fk + 1; i < k; i++)
                {
                    int c = Math.Max(_first[i], fk);
                    if (c >= i) continue;
                    long pi = _diag[i] - (i - c), pk = dk - (k - c);
                    double s = 0.0;
                    for (int t = c; t < i; t++) s += _a[pi++] * _a[pk++];
                    _a[dk - (k - i)] -= s;
                }
                double piv = _a[dk];
                double orig = piv;
                for (int j = fk; j < k; j++)
                {
                    long idx = dk - (k - j);
                    double uij = _a[idx];
                    double l = uij / _a[_diag[j]];
                    _a[idx] = l;
                    piv -= l * uij;
                }
                // A pivot that is tiny in absolute terms, or tiny relative to the original
                // diagonal, is replaced with max(1e6, 1e6·|orig|), and Fixed counts each
                // replacement.
                if (FixMechanisms && (Math.Abs(piv) < 1e-14 || Math.Abs(piv) < 1e-10 * Math.Abs(orig)))
                { piv = Math.Max(1e6, 1e6 * Math.Abs(orig)); Fixed++; }
                if (Math.Abs(piv) < 1e-14) throw new InvalidOperationException("singular stiffness at equation " + k + " (unstable structure)");
                _a[dk] = piv;
            }
            Factored = true;
        }
        /// <summary>
        /// Overwrites b with the solution of K x = b. It runs forward substitution with unit L row
        /// by row, then scales by D, then back substitution with Lᵀ column by column. It needs
        /// Factor to have run first; Factored is not checked here.
        /// </summary>
        public void Solve(double[] b)
        {
            for (int k = 0; k < N; k++)
            {
                int fk = _first[k];
                long dk = _diag[k] - (k - fk);
                double s = 0.0;
                for (int j = fk; j < k; j++) s += _a[dk++] * b[j];
                b[k] -= s;
            }
            for (int k = 0; k < N; k++) b[k] /= _a[_diag[k]];
            for (int k = N - 1; k >= 0; k--)
            {
                int fk = _first[k];
                long dk = _diag[k] - (k - fk);
                double x = b[k];
                // A zero component adds nothing to the earlier entries, so its column is skipped.
                if (x == 0.0) continue;
                for (int j = fk; j < k; j++) b[j] -= _a[dk++] * x;
            }
        }
        public void SolveMany(IList<double[]> rhs)
        {
            // Solve only reads _a and writes into its own vector, so each right-hand side must be
            // a separate array.
            Parallel.For(0, rhs.Count, i => Solve(rhs[i]));
        }

        // y = K x  for an assembled (unfactored) skyline, 0-based
        public void Multiply(double[] x, double[] y)
        {
            // Each off-diagonal value is stored once and applied to both y[j] and y[i] to account
            // for symmetry.
            Array.Clear(y, 0, N);
            for (int i = 0; i < N; i++)
            {
                int fi = _first[i];
                long di = _diag[i] - (i - fi);
                for (int j = fi; j < i; j++)
                {
                    y[j] += _a[di] * x[i];
                    y[i] += _a[di] * x[j];
                    di++;
                }
                y[i] += _a[di] * x[i];
            }
        }
    }
}
