/*
 * Row-major n×n dense helpers for the solver: a plain product, a product that reads its first
 * factor transposed, and a Gauss-Jordan inverse. FrameElement chains Mul then MulTransposedA to
 * form Tᵀ·K·T, and it inverts its released-DOF block with Inverse.
 */
namespace Zensaren.Analysis.Solver;

internal static class Dense
{
    // o = a·b, all n×n and row-major
    public static void Mul(ReadOnlySpan<double> a, ReadOnlySpan<double> b, Span<double> o, int n)
    {
        for (var i = 0; i < n; i++)
            for (var j = 0; j < n; j++)
            {
                var sum = 0.0;
                for (var k = 0; k < n; k++) sum += a[i * n + k] * b[k * n + j];
                o[i * n + j] = sum;
            }
    }

    // o = aᵀ·b, all n×n and row-major
    public static void MulTransposedA(ReadOnlySpan<double> a, ReadOnlySpan<double> b, Span<double> o, int n)
    {
        for (var i = 0; i < n; i++)
            for (var j = 0; j < n; j++)
            {
                var sum = 0.0;
                // Reading a[k*n+i] takes column i of a as row i of aᵀ, so no transposed copy is
                // needed.
                for (var k = 0; k < n; k++) sum += a[k * n + i] * b[k * n + j];
                o[i * n + j] = sum;
            }
    }

    // the inverse of an n×n row-major matrix: Gauss-Jordan with partial pivoting
    public static double[] Inverse(double[] m, int n)
    {
        // Work on a clone so the caller's matrix survives; inv starts as the identity and receives
        // every row operation applied to a.
        var a = (double[])m.Clone();
        var inv = new double[n * n];
        for (var i = 0; i < n; i++) inv[i * n + i] = 1;

        for (var col = 0; col < n; col++)
        {
            var pivot = col;
            for (var r = col + 1; r < n; r++)
                if (Math.Abs(a[r * n + col]) > Math.Abs(a[pivot * n + col])) pivot = r;
            // A largest pivot below 1e-300 means the matrix is singular, so no inverse is
            // returned.
            if (Math.Abs(a[pivot * n + col]) < 1e-300)
                throw new InvalidOperationException("A bar's releases leave it no stiffness.");

            if (pivot != col)
                for (var k = 0; k < n; k++)
                {
                    (a[pivot * n + k], a[col * n + k]) = (a[col * n + k], a[pivot * n + k]);
                    (inv[pivot * n + k], inv[col * n + k]) = (inv[col * n + k], inv[pivot * n + k]);
                }

            var d = a[col * n + col];
            for (var k = 0; k < n; k++) { a[col * n + k] /= d; inv[col * n + k] /= d; }
            for (var r = 0; r < n; r++)
            {
                if (r == col) continue;
                var f = a[r * n + col];
                // Rows already zero in this column need no elimination.
                if (f == 0) continue;
                for (var k = 0; k < n; k++)
                {
                    a[r * n + k] -= f * a[col * n + k];
                    inv[r * n + k] -= f * inv[col * n + k];
                }
            }
        }

        return inv;
    }
}
