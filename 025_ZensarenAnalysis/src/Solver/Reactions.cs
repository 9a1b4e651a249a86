using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// A load on a span: distributed on [A, B], running linearly from Qa at A to Qb at B,
/// or a point load at A when Point is set.
/// </summary>
public readonly record struct SpanLoad(double A, double B, Vec3 Qa, Vec3 Qb, bool Point = false)
{
    public static SpanLoad Uniform(double a, double b, Vec3 q)
        => new SpanLoad(a, b, q, q);

    /// <summary>A point load f at part coordinate at.</summary>
    public static SpanLoad Force(double at, Vec3 f)
        => new SpanLoad(at, at, f, f, true);

    /// <summary>
    /// Trapezoid area: Qa 2, Qb 4 over A 1 to B 4 gives (2+4)*3/2 = 9; a point load's resultant is
    /// Qa itself.
    /// </summary>
    public Vec3 Total => Point ? Qa : (Qa + Qb) * ((B - A) / 2.0);

    /// <summary>
    /// Point and the span ends are kept; only magnitudes scale.
    /// </summary>
    public SpanLoad Scaled(double k) => this with { Qa = Qa * k, Qb = Qb * k };
}

/// <summary>
/// A span's load in the span's local frame, with its components at the A end (Xa, Ya, Za)
/// and at the B end (Xb, Yb, Zb).
/// </summary>
public readonly record struct LocalLoad(
    double A, double B,
    double Xa, double Ya, double Za,
    double Xb, double Yb, double Zb,
    bool Point)
{
    public LocalLoad Scaled(double k)
        => new LocalLoad(A, B, Xa * k, Ya * k, Za * k, Xb * k, Yb * k, Zb * k, Point);

    /// <summary>The load at part-coordinate s, varying linearly on [A, B].</summary>
    public (double X, double Y, double Z) At(double s)
    {
        // A zero-length span (B equal to A, as for point loads) gives f = 0, so At returns the
        // A-end values instead of dividing by zero; s outside [A, B] extrapolates rather than
        // clamps.
        double f = (B - A) > 1e-12 ? (s - A) / (B - A) : 0.0;
        return (Xa + (Xb - Xa) * f, Ya + (Yb - Ya) * f, Za + (Zb - Za) * f);
    }
}
