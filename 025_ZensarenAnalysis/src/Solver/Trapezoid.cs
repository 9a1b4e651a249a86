namespace Zensaren.Analysis.Solver;

/// <summary>
/// Trapezoidal (linear) distribution w over the ordinate span [S0, S1].
/// </summary>
public readonly record struct Trapezoid(double S0, double S1, double W0, double W1)
{
    /// <summary>∫ w ds — exact over the span.</summary>
    public double Integral => (W0 + W1) / 2.0 * (S1 - S0);

    /// <summary>Centroid of the weighting w; midpoint when W0 + W1 ≈ 0.</summary>
    public double Centroid
    {
        get
        {
            double q = W0 + W1;
            // The centroid of a linear load lies (W0 + 2·W1)/(3·(W0 + W1)) of the span from S0;
            // for S0 = 0, S1 = 3, W0 = 1, W1 = 2 that gives 5/3.
            return Math.Abs(q) > 1e-15 ? S0 + (S1 - S0) * (W0 + 2 * W1) / (3 * q) : (S0 + S1) / 2;
        }
    }

    /// <summary>Linear evaluation; degenerate spans return W0.</summary>
    public double At(double s) => S1 - S0 > 1e-15 ? W0 + (W1 - W0) * (s - S0) / (S1 - S0) : W0;

    /// <summary>Clip to [a, b]: null when the overlap is ≤ 1e-12.</summary>
    public Trapezoid? Clip(double a, double b)
    {
        double lo = Math.Max(a, S0), hi = Math.Min(b, S1);
        // Spans at or under 1e-12, including no overlap at all, return null rather than a sliver.
        if (hi - lo <= 1e-12) return null;
        return new Trapezoid(lo, hi, At(lo), At(hi));
    }
}
