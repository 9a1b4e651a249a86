using System;
using System.Buffers;
using System.Numerics;

namespace Zensaren.Analysis.Solver;

public partial interface ISymmetricFactor
{
    // A worker's own copy of the profile, for a case in parallel — the factor
    // is destroyed in place, so each worker needs its own.
    ISymmetricFactor Fresh();
    // The same, the factor's values taken from a store rather than made
    // anew — a factor closed back into it when the case is over. The profile
    // is the same whatever else is different.
    ISymmetricFactor Fresh(FactorStore store) => Fresh();
    /// <summary>
    /// By default nothing is given back; the values are then left to the garbage collector.
    /// </summary>
    void Release(FactorStore store) { }
}

/// <summary>
/// A symmetric matrix in skyline (profile) storage, column by column, the
/// upper triangle from each column's first stored row down to the diagonal.
/// Factored in place as LDLᵀ.
/// </summary>
public sealed class Skyline : ISymmetricFactor
{
    public const double PivotTolerance = 1e-11;

    readonly int _n;
    // The first stored row of each column.
    readonly int[] _first;
    // Where each column starts in the values; the last entry is their count.
    readonly long[] _ptr;
    double[] _a;
    bool _released;

    public int Size => _n;

    public long Stored => _ptr[_n];

    public Skyline(int[] first)
    {
        _n = first.Length;
        _first = first;
        _ptr = new long[_n + 1];
        for (int j = 0; j < _n; j++)
            _ptr[j + 1] = _ptr[j] + (j - first[j] + 1);
        _a = new double[_ptr[_n]];
    }

    Skyline(Skyline s)
    {
        (_n, _first, _ptr) = (s._n, s._first, s._ptr);
        _a = new double[_ptr[_n]];
    }

    public ISymmetricFactor Fresh() => new Skyline(this);

    Skyline(Skyline s, double[] values)
    {
        (_n, _first, _ptr) = (s._n, s._first, s._ptr);
        // A value array from the store still holds an old factor; it is cleared before new entries
        // are added.
        Array.Clear(values);
        _a = values;
    }

    public ISymmetricFactor Fresh(FactorStore store)
    {
        // The store is keyed by the ptr array, which is shared by every copy of the same profile.
        var values = store?.Take(_ptr) as double[];
        if (values == null) return new Skyline(this);
        return new Skyline(this, values);
    }

    public void Release(FactorStore store)
    {
        // A second release is a no-op, so the same array is never put into the store twice.
        if (_released) return;
        var values = _a;
        _a = null;
        _released = true;
        store.Put(_ptr, values);
    }

    double[] A => !_released
        ? _a
        : throw new InvalidOperationException("This factor gave its values up (§14.22): it can no longer be used.");

    long Index(int i, int j) => _ptr[j] + (i - _first[j]);

    /// <summary>Adds to the entry (i, j) and, by symmetry, (j, i).</summary>
    public void Add(int i, int j, double v)
    {
        if (i > j) (i, j) = (j, i);
        // An entry above the first stored row would need fill outside the profile, so it is
        // refused rather than dropped.
        if (i < _first[j]) throw new InvalidOperationException("An entry outside the profile.");
        A[Index(i, j)] += v;
    }

    public double Diagonal(int j) => A[Index(j, j)];

    /// <summary>
    /// Factors the matrix in place. Returns -1, or the first equation whose
    /// pivot fell below the tolerance relative to its original diagonal when
    /// no <paramref name="hold"/> is given; with one, its value is added to
    /// such a pivot and the factoring goes on.
    /// </summary>
    public int Factor(Func<int, double> hold = null)
    {
        var all = A;
        // Diagonals are kept as they were before factoring; each pivot is judged against its own
        // original diagonal.
        var diag0 = ArrayPool<double>.Shared.Rent(_n);
        try
        {
            return Factor(all, diag0, hold);
        }
        finally
        {
            ArrayPool<double>.Shared.Return(diag0);
        }
    }

    int Factor(double[] all, double[] diag0, Func<int, double> hold)
    {
        for (int j = 0; j < _n; j++) diag0[j] = all[Index(j, j)];
        Span<double> a = all.AsSpan();

        for (int j = 0; j < _n; j++)
        {
            int fj = _first[j];
            long col = _ptr[j];

            // The column's off-diagonal entries, reduced by the columns before.
            for (int i = fj + 1; i < j; i++)
            {
                // Only the rows that both columns store take part in the dot product, from the
                // lower of their two first rows.
                int top = Math.Max(_first[i], fj);
                int len = i - top;
                if (len > 0)
                {
                    long si = _ptr[i] + (top - _first[i]);
                    long sj = col + (top - fj);
                    // Before this loop a[i in column j] holds Uᵢⱼ and column i holds L values
                    // already scaled, so subtracting the dot gives the reduced Uᵢⱼ.
                    a[(int)(col + (i - fj))] -= Dot(all, si, sj, len);
                }
            }

            // Scaled by the pivots, and the diagonal reduced.
            double d = a[(int)(col + (j - fj))];
            for (int i = fj; i < j; i++)
            {
                int at = (int)(col + (i - fj));
                double u = a[at];
                if (u != 0)
                {
                    // Uᵢⱼ is replaced by Lᵢⱼ = Uᵢⱼ / Dᵢ and Dⱼ loses Lᵢⱼ·Uᵢⱼ; exact zeros are
                    // skipped because they add nothing.
                    double l = u / a[(int)Index(i, i)];
                    d -= l * u;
                    a[at] = l;
                }
            }

            double scale = Math.Abs(diag0[j]);
            // The negated test also catches a NaN pivot, and an original diagonal of zero is
            // always failed.
            if (!(d > PivotTolerance * scale) || scale == 0)
            {
                if (hold == null)
                {
                    // The failing pivot is stored before returning, so the caller can read it
                    // through Diagonal.
                    a[(int)(col + (j - fj))] = d;
                    return j;
                }
                d += hold(j);
            }
            a[(int)(col + (j - fj))] = d;
        }
        return -1;
    }

    static double Dot(double[] a, long si, long sj, int len)
    {
        var x = a.AsSpan((int)si, len);
        var y = a.AsSpan((int)sj, len);
        double sum = 0;
        int k = 0;
        if (Vector.IsHardwareAccelerated && len >= Vector<double>.Count * 2)
        {
            var acc = Vector<double>.Zero;
            for (int w = Vector<double>.Count; k <= len - w; k += w)
                acc += new Vector<double>(x.Slice(k, w)) * new Vector<double>(y.Slice(k, w));
            // Summing the lanes of the vector accumulator changes the order of additions, so
            // results can differ in the last bits from the scalar path.
            sum = Vector.Dot(acc, Vector<double>.One);
        }
        for (; k < len; k++) sum += x[k] * y[k];
        return sum;
    }

    /// <summary>Solves in place with the factored matrix: forward, diagonal, back.</summary>
    public void Solve(double[] b)
    {
        var a = A;
        for (int j = 0; j < _n; j++)
        {
            int fj = _first[j];
            int len = j - fj;
            // Forward pass: a column of L is a row of Lᵀ, so each b[j] depends only on b values
            // already solved.
            if (len > 0) b[j] -= DotWith(a, _ptr[j], b, fj, len);
        }
        for (int j = 0; j < _n; j++) b[j] /= a[Index(j, j)];
        for (int j = _n - 1; j >= 0; j--)
        {
            int fj = _first[j];
            double x = b[j];
            // Back pass by columns: a zero value would subtract nothing from the rows above.
            if (x == 0) continue;
            long col = _ptr[j];
            for (int i = fj; i < j; i++) b[i] -= a[col + (i - fj)] * x;
        }
    }

    static double DotWith(double[] a, long start, double[] b, int from, int len)
    {
        double sum = 0;
        for (int k = 0; k < len; k++) sum += a[start + k] * b[from + k];
        return sum;
    }
}
