using System.Linq;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// Subspace iteration for the smallest eigenpairs of **K** x = λ M x with DIAGONAL
/// **M** — matrix-free. The caller supplies solve(x) (overwrite x with K⁻¹x) and M as
/// its diagonal array.
/// </summary>
public static class Subspace
{
    /// <summary>
    /// Smallest <paramref name="p"/> eigenpairs, ascending. <paramref name="mass"/> is the
    /// diagonal of M (entries ≤ 0 → no-mass DOFs, excluded from the eigenproblem);
    /// <paramref name="kDiag"/> the matching K diagonal, used to rank the unit start
    /// directions. Pass <paramref name="start"/> — approximate eigenvectors in the same
    /// id space — to seed the block.
    /// </summary>
    public static EigenResult Solve(System.Action<double[]> solve, double[] mass, double[] kDiag,
                                    int p, int maxIterations = 200, double tolerance = 1e-8,
                                    IReadOnlyList<double[]>? start = null)
    {
        int n = mass.Length;
        var active = Enumerable.Range(0, n).Where(i => mass[i] > 0.0).ToList(); // live M rows
        // p is capped by the count of positive-mass rows, since the eigenproblem has no more
        // finite modes than that; with no such rows an empty converged result comes back.
        p = Math.Min(p, active.Count);
        if (p <= 0) return new EigenResult(Array.Empty<double>(), Array.Empty<double[]>(), 0, true);

        // The block holds min(2p, p+8) vectors, never more than the live rows; for p = 3 that is
        // 6, and for p = 20 it is 28.
        int sub = Math.Min(Math.Min(2 * p, p + 8), active.Count);          // oversampled block
        var x = new double[sub][];
        x[0] = (double[])mass.Clone();                       // seed: the M-diagonal itself
        // Live rows ranked by M/K, largest first, so unit seeds hit the softest, heaviest DOFs;
        // the floor keeps a zero K diagonal from dividing by zero.
        var ratios = active.OrderByDescending(i => mass[i] / Math.Max(kDiag[i], 1e-300)).ToList();
        // Warm start: the given vectors fill the first slots, the rest are unit
        // directions taken from the M/K ranking.
        int nStart = start?.Count ?? 0;
        for (int j = 1; j < sub; j++)
        {
            // Warm-start vectors never take the last slot when sub is at least 3, so the ±1 mix
            // always survives; extra start vectors beyond sub - 2 are ignored.
            if (j - 1 < nStart && j < sub - 1)
            {
                x[j] = (double[])start![j - 1].Clone();
                continue;
            }
            x[j] = new double[n];
            // The ranking index is shifted past the slots used by start vectors, so unit seeds
            // begin at the top-ranked row; the modulo wraps when the ranking is shorter.
            if (j < sub - 1 || sub < 3) x[j][ratios[(j - 1 - Math.Min(nStart, sub - 2)) % ratios.Count]] = 1.0;
            else
            {
                // Last slot: a deterministic ±1 mix over the live rows, against the
                // modes the unit seeds miss.
                uint seed = 12345u;
                foreach (int i in active)
                {
                    seed = seed * 1664525u + 1013904223u;            // deterministic LCG
                    x[j][i] = ((seed >> 16) % 2 == 0) ? 1.0 : -1.0;
                }
            }
        }
        // NaN makes the first comparison fail, so convergence needs at least two iterations with a
        // settled spectrum.
        var prev = new double[p]; Array.Fill(prev, double.NaN);
        double[] result = Array.Empty<double>();
        double[][] resultVecs = Array.Empty<double[]>();
        int iterations = 0; bool converged = false;

        while (iterations < maxIterations)
        {
            iterations++;
            // 1) y_j = M x_j;  2) x̃_j = K⁻¹ M x_j — one threaded pass over the block.
            var y = new double[sub][]; var xb = new double[sub][];
            // Each worker writes only its own y[j] and xb[j]; solve must be callable concurrently
            // on distinct arrays.
            FemParallel.For(sub, n, j =>
            {
                y[j] = new double[n];
                for (int i = 0; i < n; i++) y[j][i] = mass[i] > 0.0 ? mass[i] * x[j][i] : 0.0;
                xb[j] = (double[])y[j].Clone();
                solve(xb[j]);
            });
            var mr = new double[sub, sub];               // x̃_jᵀ M x_l (symmetric)
            var mr0 = new double[sub, sub];              // x̃_jᵀ M x̃_l — Gram of the new block
            for (int j = 0; j < sub; j++)
                for (int i = j; i < sub; i++)
                {
                    double q = 0.0; double q0 = 0.0;
                    var xi = xb[i]; var pi = y[i];
                    var l = xb[j]; var pl = y[j];
                    for (int k = 0; k < n; k++) q += xi[k] * pl[k] + l[k] * pi[k];
                    // Only live rows add to the Gram, so zero-mass DOFs cannot make a column look
                    // independent.
                    foreach (int k in active) q0 += xi[k] * mass[k] * l[k];
                    mr[j, i] = mr[i, j] = q / 2.0;       // symmetrized: inexact solves leave
                                                         // a small asymmetry
                    mr0[j, i] = mr0[i, j] = q0;
                }

            // 3) rank-revealing (pivoted) Cholesky of the Gram: keeps the linearly
            //    independent columns of x̃.
            var pivots = new List<int>();                // pivot ids in selection order
            var cs = new double[sub, sub];               // incremental factor by pivot
            // The pivot threshold is relative to the largest diagonal, so the cut scales with the
            // block's M-norm.
            double dmax = Enumerable.Range(0, sub).Max(i => mr0[i, i]);
            for (int i = 0; i < sub; i++)
            {
                int k = pivots.Count;
                var w = new double[k + 1];               // solve L_k w = mr0 column i
                for (int r = 0; r < k; r++)
                {
                    double s = mr0[i, pivots[r]];
                    for (int t = 0; t < r; t++) s -= w[t] * cs[r, t];
                    w[r] = s / cs[r, r];
                }
                double d = mr0[i, i];
                for (int r = 0; r < k; r++) d -= w[r] * w[r];
                // Columns whose residual M-norm is below this are dropped as dependent; the kept
                // count r_ can fall below p.
                if (d > 1e-12 * dmax)                    // keeps M-norm > √1e-12 ≫ tol
                {
                    for (int t = 0; t < k; t++) cs[k, t] = w[t];
                    cs[k, k] = Math.Sqrt(d);
                    pivots.Add(i);
                }
            }
            int r_ = pivots.Count;
            var v = new double[r_, r_];                  // L⁻¹ · mr on the kept block
            for (int l = 0; l < r_; l++)
                for (int i = 0; i < r_; i++)
                {
                    double s = mr[pivots[i], pivots[l]];
                    for (int t = 0; t < i; t++) s -= cs[i, t] * v[t, l];
                    v[i, l] = s / cs[i, i];
                }
            var w2a = new double[r_, r_];                // S = L⁻¹ mr L⁻ᵀ, symmetrized
            for (int j = 0; j < r_; j++)
                for (int i = 0; i < r_; i++)
                {
                    double s = v[j, i];
                    for (int t = 0; t < i; t++) s -= w2a[j, t] * cs[i, t];
                    w2a[j, i] = s / cs[i, i];
                }
            for (int j = 0; j < r_; j++)
                for (int i = j + 1; i < r_; i++)
                    w2a[i, j] = w2a[j, i] = (w2a[j, i] + w2a[i, j]) / 2.0;

            // small projected problem: cyclic Jacobi.
            var (values, e) = Jacobi(w2a);
            // Jacobi returns unsorted values, so the order array maps ascending rank to its
            // eigenvector column.
            int[] order = Enumerable.Range(0, r_).OrderBy(i => values[i]).ToArray();
            var lam = order.Select(i => values[i]).ToArray();

            // u = X̃_kept L⁻ᵀ E — the M-orthonormal Ritz vectors, in ascending order.
            var z = new double[r_, r_];                  // L⁻ᵀ E
            for (int j = 0; j < r_; j++)
                for (int t = r_ - 1; t >= 0; t--)
                {
                    double s = e[t, j];
                    for (int u = t + 1; u < r_; u++) s -= cs[u, t] * z[u, j];
                    z[t, j] = s / cs[t, t];
                }
            var ub = new double[r_][];
            for (int j = 0; j < r_; j++)
            {
                ub[j] = new double[n];
                int col = order[j];
                for (int t = 0; t < r_; t++)
                {
                    double c = z[t, col];
                    // Exact zeros skip the whole length-n accumulation for that column.
                    if (c == 0.0) continue;
                    var xt = xb[pivots[t]];
                    for (int i = 0; i < n; i++) ub[j][i] += c * xt[i];
                }
            }
            result = lam; resultVecs = ub;

            // Only the wanted p values are tested; the oversampled extras may still move.
            int take = Math.Min(p, r_);
            bool done = true;
            for (int i = 0; i < take; i++)
            {
                // The negated test also fails on NaN, so a missing previous value counts as not
                // yet converged.
                if (!(Math.Abs(lam[i] - prev[i]) <= tolerance * Math.Abs(lam[i]))) done = false;
                prev[i] = lam[i];
            }
            if (done && iterations > 1) { converged = true; break; }

            // refill the block: Ritz vectors first, unit directions from the M/K
            // ranking for the rest.
            x = new double[sub][];
            // Slots not filled by Ritz vectors get unit directions from the ranking, indexed by
            // slot number so each refill reuses the same rows.
            for (int j = 0; j < sub; j++) x[j] = j < r_ ? ub[j] : Digit(j);
        }
        // Fewer than p values come back when the Cholesky kept fewer columns than p.
        int reached = Math.Min(p, result.Length);
        return new EigenResult(result.Take(reached).ToArray(), resultVecs.Take(reached).ToArray(), iterations,
                               converged);

        double[] Digit(int c)                            // unit direction from the ranking
        { var d = new double[n]; d[ratios[c % ratios.Count]] = 1.0; return d; }
    }

    /// <summary>Cyclic Jacobi for a small symmetric matrix. Returns the eigenvalues
    /// (unsorted) and V whose COLUMNS are the eigenvectors.</summary>
    public static (double[] Values, double[,] Vectors) Jacobi(double[,] a0)
    {
        int r = a0.GetLength(0);
        var a = (double[,])a0.Clone();
        var v = new double[r, r];
        for (int i = 0; i < r; i++) v[i, i] = 1.0;
        for (int sweep = 0; sweep < 100; sweep++)
        {
            double off = 0, diag = 0;
            for (int i = 0; i < r; i++) { diag += a[i, i] * a[i, i]; for (int j = i + 1; j < r; j++) off += a[i, j] * a[i, j]; }
            // Stops when the off-diagonal energy is negligible against the diagonal; the off == 0
            // test covers an all-zero matrix, where diag is also zero.
            if (off <= 1e-30 * diag || off == 0.0) break;
            for (int p = 0; p < r - 1; p++)
                for (int q = p + 1; q < r; q++)
                {
                    // skip pairs that are already zero
                    if (Math.Abs(a[p, q]) < 1e-300) continue;
                    double theta = (a[q, q] - a[p, p]) / (2.0 * a[p, q]);
                    // The smaller root of the rotation equation keeps the angle within ±45°; theta
                    // of zero gives t = 1.
                    double t = Math.Sign(theta == 0.0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
                    double c = 1.0 / Math.Sqrt(t * t + 1.0), s = t * c;
                    // The column and row updates together apply Rᵀ A R; the v update collects the
                    // rotations so its columns are the eigenvectors.
                    for (int k = 0; k < r; k++) { double x = a[k, p], y = a[k, q]; a[k, p] = c * x - s * y; a[k, q] = s * x + c * y; }
                    for (int k = 0; k < r; k++) { double x = a[p, k], y = a[q, k]; a[p, k] = c * x - s * y; a[q, k] = s * x + c * y; }
                    for (int k = 0; k < r; k++) { double x = v[k, p], y = v[k, q]; v[k, p] = c * x - s * y; v[k, q] = s * x + c * y; }
                }
        }
        var values = new double[r];
        for (int i = 0; i < r; i++) values[i] = a[i, i];
        return (values, v);
    }
}
