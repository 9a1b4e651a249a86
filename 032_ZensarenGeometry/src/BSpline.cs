using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

/// <summary>Knot vectors and B-spline basis functions, after Piegl and Tiller.</summary>
/// <remarks>
///  The project's curves and surfaces store their knots themselves; everything that evaluates them lives here, once.
///
///  A clamped vector carries p+1 equal knots at each end: the basis functions are then a partition of unity,
///  the curve passes through its first and last control points, and the first and last tangents are the chords
///  of the control net—the same guarantees at both ends.
/// </remarks>
public static class BSpline
{
    /// <summary>The knot span that contains <paramref name="u"/>.</summary>
    public static int FindSpan(int n, int p, double u, IReadOnlyList<double> U)
    {
        // The two ends are not bisection cases, and bisecting to them picks the wrong span when an end knot is repeated.
        // Take the last span able to hold u at the upper end instead, and the first one able to at the lower end.

        if (u >= U[n + 1]) return LastSpan(n, U);
        if (u <= U[p]) return FirstSpan(p, U);

        // Here U[p] < u < U[n+1] holds, and the loop keeps U[low] <= u < U[high], so it ends on a
        // non-empty span.
        var low = p;
        var high = n + 1;
        var mid = (low + high) / 2;
        while (u < U[mid] || u >= U[mid + 1])
        {
            if (u < U[mid]) high = mid; else low = mid;
            mid = (low + high) / 2;
        }
        return mid;
    }

    // The last knot span whose lower knot lies below the upper end of the domain.
    private static int LastSpan(int n, IReadOnlyList<double> U)
    {
        // With U = {0,0,0,1,2,2,2} and n = 3, this gives 3, because U[3] = 1 < 2.
        var i = n;
        while (i > 0 && U[i] >= U[n + 1]) i--;
        return i;
    }

    // The first knot span not flat down to its lower edge.
    private static int FirstSpan(int p, IReadOnlyList<double> U)
    {
        // This skips the knots equal to U[p]. The guard keeps i+1 a valid index.
        var i = p;
        while (i + 1 < U.Count - 1 && U[i + 1] <= U[p]) i++;
        return i;
    }

    /// <summary>The p+1 basis functions that are non-zero at u (Piegl and Tiller algorithm A2.2).</summary>
    /// <returns>
    ///  Indexed locally: basis k is B[i-p+k, p, u], and the set is a partition of unity.
    /// </returns>
    public static double[] BasisFuns(int i, double u, int p, IReadOnlyList<double> U)
    {
        var N = new double[p + 1];
        var left = new double[p + 1];
        var right = new double[p + 1];
        N[0] = 1.0;

        for (var j = 1; j <= p; j++)
        {
            // Slot 0 of left and right is never used; j starts at 1.
            left[j] = u - U[i + 1 - j];
            right[j] = U[i + j] - u;
            var saved = 0.0;

            for (var r = 0; r < j; r++)
            {
                var den = right[r + 1] + left[j - r];
                var temp = den == 0.0 ? 0.0 : N[r] / den;          // A zero-width span has conventionally no extent.
                N[r] = saved + right[r + 1] * temp;
                saved = left[j - r] * temp;
            }

            N[j] = saved;
        }

        return N;
    }

    /// <summary>All basis functions and their derivatives up to order <paramref name="d"/> (Piegl and Tiller algorithm A2.3); the result is ordered by derivative, 0..d.</summary>
    public static double[,] DersBasisFuns(int i, double u, int p, int d, IReadOnlyList<double> U)
    {
        var ders = new double[d + 1, p + 1];
        var ndu = new double[p + 1, p + 1];
        var left = new double[p + 1];
        var right = new double[p + 1];

        ndu[0, 0] = 1.0;
        for (var j = 1; j <= p; j++)
        {
            left[j] = u - U[i + 1 - j];
            right[j] = U[i + j] - u;
            var saved = 0.0;

            for (var r = 0; r < j; r++)
            {
                ndu[j, r] = right[r + 1] + left[j - r];          // Lower triangle: the knot differences.
                var temp = ndu[j, r] == 0.0 ? 0.0 : ndu[r, j - 1] / ndu[j, r];
                ndu[r, j] = saved + right[r + 1] * temp;          // Upper triangle: the basis functions themselves.
                saved = left[j - r] * temp;
            }

            ndu[j, j] = saved;
        }

        // Column p of the upper triangle holds the degree-p functions.
        for (var j = 0; j <= p; j++) ders[0, j] = ndu[j, p];

        // Two rows are enough: s1 holds the previous order and s2 the current one, and they swap
        // after each k.
        var a = new double[2, p + 1];
        // Derivatives above degree p are zero, and those rows of ders are left at zero.
        var dd = Math.Min(d, p);

        for (var r = 0; r <= p; r++)
        {
            var s1 = 0;
            var s2 = 1;
            a[0, 0] = 1.0;

            for (var k = 1; k <= dd; k++)
            {
                var value = 0.0;
                var rk = r - k;
                var pk = p - k;

                if (r >= k)
                {
                    a[s2, 0] = Div(a[s1, 0], ndu[pk + 1, rk]);
                    value = a[s2, 0] * ndu[rk, pk];
                }

                // j1 and j2 keep rk + j within the columns of ndu that exist.
                var j1 = rk >= -1 ? 1 : -rk;
                var j2 = r - 1 <= pk ? k - 1 : p - r;

                for (var j = j1; j <= j2; j++)
                {
                    a[s2, j] = Div(a[s1, j] - a[s1, j - 1], ndu[pk + 1, rk + j]);
                    value += a[s2, j] * ndu[rk + j, pk];
                }

                if (r <= pk)
                {
                    a[s2, k] = Div(-a[s1, k - 1], ndu[pk + 1, r]);
                    value += a[s2, k] * ndu[r, pk];
                }

                ders[k, r] = value;
                (s1, s2) = (s2, s1);
            }
        }

        // Multiply through by the factor that restores the true scaling of the derivatives.
        var factor = (double)p;
        // For p = 3 the factors are 3, 6 and 6, which is p!/(p-k)!.
        for (var k = 1; k <= dd; k++)
        {
            for (var j = 0; j <= p; j++) ders[k, j] *= factor;
            factor *= p - k;
        }

        return ders;
    }

    private static double Div(double a, double b) => b == 0.0 ? 0.0 : a / b;             // A zero-width span contributes nothing.

    /// <summary>Binomial coefficients up to order <paramref name="n"/>.</summary>
    internal static double[,] Binomials(int n)
    {
        var b = new double[n + 1, n + 1];
        // This is Pascal's rule; entries with k > i stay zero. For example, b[4,2] = 6.
        for (var i = 0; i <= n; i++)
        {
            b[i, 0] = 1.0;
            for (var k = 1; k <= i; k++)
                b[i, k] = b[i - 1, k - 1] + (k <= i - 1 ? b[i - 1, k] : 0.0);
        }
        return b;
    }

    /// <summary>A clamped knot vector: degree+1 equal knots at each end, the given interior between them.</summary>
    public static double[] Clamped(int p, IEnumerable<double> interior, double start = 0, double end = 1)
    {
        // The interior is used as given, so it must be non-decreasing and lie within [start, end].
        // The length is interior + 2(p+1).
        var U = new List<double>();
        U.AddRange(Enumerable.Repeat(start, p + 1));
        U.AddRange(interior);
        U.AddRange(Enumerable.Repeat(end, p + 1));
        return U.ToArray();
    }

    /// <summary>
    ///  The distinct values of a knot vector and how often each occurs.
    /// </summary>
    public static (double[] Values, int[] Multiplicities) Distinct(IReadOnlyList<double> U, double tol = 1e-12)
    {
        var values = new List<double>();
        var mults = new List<int>();

        foreach (var u in U)
        {
            // Each knot is compared to the first value of its run, so input must be sorted. Equal
            // values that are not adjacent stay separate. For {0,0,0,0.5,1,1,1} the result is
            // {0,0.5,1} with {3,1,3}.
            if (values.Count > 0 && Math.Abs(u - values[^1]) <= tol) mults[^1]++;
            else { values.Add(u); mults.Add(1); }
        }

        return (values.ToArray(), mults.ToArray());
    }

    /// <summary>Rebuilds a knot vector from its distinct values and multiplicities.</summary>
    public static double[] FromDistinct(IReadOnlyList<double> values, IReadOnlyList<int> multiplicities) =>
        values.SelectMany((x, i) => Enumerable.Repeat(x, multiplicities[i])).ToArray();

    /// <summary>How often the given value occurs in a knot vector, within tolerance.</summary>
    public static int Multiplicity(IReadOnlyList<double> U, double u, double tol = 1e-12) =>
        U.Count(k => Math.Abs(k - u) <= tol);

    /// <summary>
    ///  Curve-fitting interior knots by averaging over the supplied parameters.
    ///  The parameterisation is left to the caller.
    /// </summary>
    public static double[] Averaged(IReadOnlyList<double> t, int p)
    {
        var n = t.Count - 1;
        var interior = new List<double>();

        // For t = {0,1/3,2/3,1} and p = 2 there is one interior knot, 0.5, giving
        // {0,0,0,0.5,1,1,1}.
        for (var j = 1; j <= n - p; j++)
        {
            var sum = 0.0;
            for (var i = j; i <= j + p - 1; i++) sum += t[i];
            interior.Add(sum / p);
        }

        return Clamped(p, interior, t[0], t[n]);
    }

    /// <summary>Accumulated chord lengths of the given points, scaled into [0, 1].</summary>
    public static double[] ChordLength(IReadOnlyList<Vec3> q)
    {
        var n = q.Count - 1;
        var t = new double[n + 1];

        var total = 0.0;
        for (var k = 1; k <= n; k++) total += (q[k] - q[k - 1]).Length;

        // Coincident points fall back to uniform spacing. A single point gets {0}.
        if (total <= 1e-15)
        {
            for (var k = 0; k <= n; k++) t[k] = n == 0 ? 0 : (double)k / n;
            return t;
        }

        // For points (0,0,0), (3,0,0), (3,4,0) the total is 7, giving {0, 3/7, 1}.
        for (var k = 1; k < n; k++) t[k] = t[k - 1] + (q[k] - q[k - 1]).Length / total;
        // The last value is set exactly, so rounding in the sum cannot leave it off 1.
        t[n] = 1;
        return t;
    }

    // Basis matrix of a set of parameters under given knots: interpolation's and 1D fitting's system matrix.
    internal static double[,] Collocation(IReadOnlyList<double> t, int p, IReadOnlyList<double> U, int count)
    {
        var a = new double[t.Count, count];
        for (var i = 0; i < t.Count; i++)
        {
            // U must hold count + p + 1 knots. Each row has at most p+1 non-zeros, starting at
            // column span - p.
            var span = FindSpan(count - 1, p, t[i], U);
            var basis = BasisFuns(span, t[i], p, U);
            for (var j = 0; j <= p; j++) a[i, span - p + j] = basis[j];
        }
        return a;
    }

    /// <summary>
    ///  How many arcs an approximating curve of this length needs for a chordal error and a turning, read straight
    ///  off the control net: the error is on the second difference of the control points (the modulus of continuity
    ///  of the second derivative, divided by 8), the turning on their first differences. The larger of both, rounded
    ///  up, and no parameter values anywhere, which would turn on where the caller happened to cut the span.
    /// </summary>
    internal static int Pieces(double length, double second, double turn)
    {
        // Non-positive and NaN lengths both take this branch.
        if (!(length > 0)) return 1;

        var n = 0.0;
        if (second > 1e-15) n = Math.Max(n, length / Math.Sqrt(0.008 / second));
        if (turn > 1e-15) n = Math.Max(n, length * turn / 0.2617993877991494);

        // The result is at least 1 and at most 4096. The small subtraction keeps a product that
        // rounds just above an integer from gaining a piece.
        return (int)Math.Clamp(Math.Ceiling(n * 1.15 - 1e-9), 1, 4096);
    }

    /// <summary>LU decomposition with partial pivoting; at one hundred control points the curve solves are trivial.</summary>
    internal sealed class Lu
    {
        private readonly double[,] _a;
        private readonly int[] _perm;
        private readonly int _n;
        public bool Singular { get; }

        public Lu(double[,] a)
        {
            _n = a.GetLength(0);
            // The caller's matrix is copied and never changed.
            _a = (double[,])a.Clone();
            _perm = [.. Enumerable.Range(0, _n)];

            for (var k = 0; k < _n; k++)
            {
                var pivot = k;
                for (var i = k + 1; i < _n; i++)
                    if (Math.Abs(_a[i, k]) > Math.Abs(_a[pivot, k])) pivot = i;
                // The factorisation stops here, half done. Solve has no meaning while Singular is
                // true.
                if (Math.Abs(_a[pivot, k]) < 1e-14) { Singular = true; return; }
                if (pivot != k)
                {
                    for (var j = 0; j < _n; j++) (_a[k, j], _a[pivot, j]) = (_a[pivot, j], _a[k, j]);
                    (_perm[k], _perm[pivot]) = (_perm[pivot], _perm[k]);
                }
                for (var i = k + 1; i < _n; i++)
                {
                    // The multiplier is stored in place of the eliminated entry, so L's unit
                    // diagonal stays implicit.
                    var m = _a[i, k] /= _a[k, k];
                    for (var j = k + 1; j < _n; j++) _a[i, j] -= m * _a[k, j];
                }
            }
        }

        public Vec4[] Solve(IReadOnlyList<Vec4> b)
        {
            var y = new Vec4[_n];
            for (var i = 0; i < _n; i++)
            {
                // The pivoting row swaps are applied to b through _perm.
                var s = b[_perm[i]];
                for (var j = 0; j < i; j++) s -= y[j] * _a[i, j];
                y[i] = s;
            }

            var x = new Vec4[_n];
            for (var i = _n - 1; i >= 0; i--)
            {
                var s = y[i];
                for (var j = i + 1; j < _n; j++) s -= x[j] * _a[i, j];
                // Each Vec4 right side solves all four homogeneous coordinates at once.
                x[i] = s * (1 / _a[i, i]);
            }
            return x;
        }
    }
}
