using Zensaren.Alignments;
using Zensaren.Geometry;

namespace Zensaren.Civil;

/** A 2D boundary piece of a section: a straight line or a circular arc. */
public sealed record Piece2(Vec2 A, Vec2 B, Vec2 Centre, double Radius, double From, double Sweep, bool Arc)
{
    /// <summary>
    /// A line has no radius or sweep; its centre is just the midpoint.
    /// </summary>
    public static Piece2 Line(Vec2 a, Vec2 b) => new(a, b, (a + b) * 0.5, 0, 0, 0, false);

    /** A piece of a circle from <paramref name="from"/>, sweeping clockwise for negative <paramref name="sweep"/>. */
    public static Piece2 ArcOf(Vec2 c, double r, double from, double sweep) => new(
        c + new Vec2(Math.Cos(from), Math.Sin(from)) * r,
        c + new Vec2(Math.Cos(from + sweep), Math.Sin(from + sweep)) * r,
        c, r, from, sweep, true);

    /// <summary>
    /// t runs from 0 to 1 over the piece for both lines and arcs.
    /// </summary>
    public Vec2 At(double t) => Arc ? Centre + new Vec2(Math.Cos(From + Sweep * t), Math.Sin(From + Sweep * t)) * Radius
                                    : A + (B - A) * t;

    public Vec2 Tangent(double t) => Arc
        ? new Vec2(-Math.Sin(From + Sweep * t), Math.Cos(From + Sweep * t)) * (Radius * Sweep)
        : B - A;

    public double Length => Arc ? Math.Abs(Sweep) * Radius : (B - A).Length;

    public BSplineCurve Curve() => Arc
        ? BSplineCurve.Arc(new Vec3(Centre.X, Centre.Y, 0), new Vec3(1, 0, 0), new Vec3(0, 1, 0), Radius, From, Sweep)
        : BSplineCurve.Line(new Vec3(A.X, A.Y, 0), new Vec3(B.X, B.Y, 0));

    /** Vertex parameters: the ends for a line, the chord-deviation count for an arc. */
    public double[] Samples()
    {
        if (!Arc) return new[] { 0.0, 1.0 };
        // The chord count depends on radius and sweep, with pi/12 passed as an angle bound.
        int n = Chords.Count(Radius, Math.Abs(Sweep), 1, Math.PI / 12);
        // n + 1 parameters include both ends, so consecutive pieces share their joining point.
        return Enumerable.Range(0, n + 1).Select(k => (double)k / n).ToArray();
    }

    /** Reflected in the axis X = 0, kept clockwise with its endpoints exchanged. */
    public Piece2 Mirrored()
    {
        static Vec2 M(Vec2 p) => new(-p.X, p.Y);
        // The mirrored arc starts where the original ended, so the sweep keeps its sign while the
        // direction stays clockwise.
        return Arc ? ArcOf(M(Centre), Radius, Math.PI - (From + Sweep), Sweep) : Line(M(B), M(A));
    }

    /// <summary>
    /// Only the points move; radius, start angle and sweep are unchanged.
    /// </summary>
    public Piece2 Moved(double dx, double dy) { var d = new Vec2(dx, dy); return this with { A = A + d, B = B + d, Centre = Centre + d }; }
}
