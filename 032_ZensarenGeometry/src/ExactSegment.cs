/*
 * Represents a boundary segment as either a straight line or a circular arc, each able to report
 * its ends, midpoint, length, tessellation and B-spline form. An arc is parametrised by angle,
 * measured from X toward Y in its plane, so every arc operation works on From and Sweep. Reversal
 * starts at the old end angle with a negated sweep, and splitting divides the sweep. Moved maps
 * positions through one function and directions through another.
 */
namespace Zensaren.Geometry;

public abstract record ExactSeg
{
    public abstract Vec3 Start { get; }
    public abstract Vec3 End { get; }
    public abstract Vec3 Mid { get; }
    public abstract ExactSeg Reversed();
    public abstract BSplineCurve Curve();

    /// Arc length.
    public abstract double Length { get; }
    /// The tessellation: a line is its ends, an arc the points of its chords.
    public abstract List<Vec3> Points();
    /// At measure 0 to 1 along it, and the measure halfway along the whole
    /// is half its Length, wherever it bulges.
    public abstract (ExactSeg First, ExactSeg Second) Split(double t);
    public abstract ExactSeg Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir);
}

public sealed record LineSeg(Vec3 A, Vec3 B) : ExactSeg
{
    public override Vec3 Start => A;
    public override Vec3 End => B;
    public override Vec3 Mid => (A + B) * 0.5;
    public override ExactSeg Reversed() => new LineSeg(B, A);
    public override BSplineCurve Curve() => BSplineCurve.Line(A, B);
    public override double Length => (B - A).Length;
    public override List<Vec3> Points() => [A, B];
    /// <summary>
    /// t is a fraction of the length: t = 0.25 with A = (0,0,0) and B = (4,0,0) gives m = (1,0,0).
    /// </summary>
    public override (ExactSeg, ExactSeg) Split(double t) { var m = A + (B - A) * t; return (new LineSeg(A, m), new LineSeg(m, B)); }
    public override ExactSeg Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir) => new LineSeg(point(A), point(B));
}

public sealed record ArcSeg(Vec3 Centre, Vec3 X, Vec3 Y, double Radius, double From, double Sweep) : ExactSeg
{
    public Vec3 At(double a) => Centre + X * (Radius * Math.Cos(a)) + Y * (Radius * Math.Sin(a));
    public override Vec3 Start => At(From);
    public override Vec3 End => At(From + Sweep);
    public override Vec3 Mid => At(From + Sweep / 2);
    /// <summary>
    /// True for a full circle in either direction, within 1e-9 radians.
    /// </summary>
    public bool Whole => Math.Abs(Math.Abs(Sweep) - Math.Tau) < 1e-9;
    public override ExactSeg Reversed() => new ArcSeg(Centre, X, Y, Radius, From + Sweep, -Sweep);
    public override BSplineCurve Curve() => BSplineCurve.Arc(Centre, X, Y, Radius, From, Sweep);
    public override double Length => Math.Abs(Sweep) * Radius;
    public override List<Vec3> Points()
    {
        int n = Chords.Count(Radius, Sweep, 1, Math.PI / 12);
        // Angles step evenly and both ends are included: with n = 2 and Sweep = π, the points sit
        // at From, From + π/2 and From + π.
        return [.. Enumerable.Range(0, n + 1).Select(k => At(From + Sweep * k / n))];
    }
    public override (ExactSeg, ExactSeg) Split(double t) => (this with { Sweep = Sweep * t }, this with { From = From + Sweep * t, Sweep = Sweep * (1 - t) });
    /// <summary>
    /// The radius scales by the mapped X axis's length, and both axes are renormalised so At keeps
    /// using unit directions.
    /// </summary>
    public override ExactSeg Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir) { var x = dir(X); var y = dir(Y); return new ArcSeg(point(Centre), x.Normalized(), y.Normalized(), Radius * x.Length, From, Sweep); }
    public Frame3 Frame => new(Centre, Vec3.Cross(X, Y).Normalized(), X);
}
