using Zensaren.Geometry;

namespace Zensaren.Civil;

/** A closed cross-section boundary: its arc pieces, in order, oriented clockwise (section convention). */
public sealed record LiningRing(IReadOnlyList<Piece2> Pieces)
{
    /** Set on a composite lining, the piece count of its first (left) half; null on a ring. */
    public int? Half { get; init; }

    /** A boundary integral of f dy, by Gauss–Legendre quadrature on the arc-exact boundary. */
    private double LineIntegral(Func<double, double, double> f)
    {
        double sum = 0;
        foreach (var piece in Pieces)
        {
            // Arcs are split into spans of at most a quarter pi each, so a full circle gets 8
            // spans of 8 Gauss points.
            int n = piece.Arc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(piece.Sweep) / (Math.PI / 4))) : 1;
            for (int k = 0; k < n; k++)
                for (int i = 0; i < GaussX.Length; i++)
                {
                    // Maps the Gauss abscissa from [-1, 1] onto span k of n within the piece.
                    double t = (k + (GaussX[i] + 1) / 2) / n;
                    var p = piece.At(t);
                    // Half the weight rescales [-1, 1] to a unit span, and dividing by n scales it
                    // to one span; the tangent's Y is dy/dt.
                    sum += GaussW[i] / 2 / n * f(p.X, p.Y) * piece.Tangent(t).Y;
                }
        }
        return sum;
    }

    /// <summary>
    /// ∮x dy is the enclosed area; it stays positive only while the ring keeps the orientation this
    /// integral assumes.
    /// </summary>
    public double Area => LineIntegral((x, _) => x);

    /** ∫x dA, the first moment of area. */
    public double Qx => LineIntegral((x, _) => x * x / 2);

    public double Perimeter => Pieces.Sum(p => p.Length);

    /** The boundary as a closed polyline, for rendering. */
    public List<Vec2> Points() => Pieces.SelectMany(p => p.Samples()[..^1].Select(p.At)).ToList();

    /** Axis-aligned extent; arc crests are added at the axis extremes the arc actually passes. */
    public (double minX, double maxX, double minY, double maxY) Box()
    {
        // Sampled points alone can miss an arc's true extreme, which the crests added below
        // supply.
        var pts = Pieces.SelectMany(p => p.Samples().Select(p.At)).ToList();
        foreach (var arc in Pieces.Where(p => p.Arc))
            for (int k = -4; k <= 8; k++)
            {
                double a = k * Math.PI / 2;
                var (lo, hi) = arc.Sweep >= 0 ? (arc.From, arc.From + arc.Sweep) : (arc.From + arc.Sweep, arc.From);
                if (a > lo && a < hi)
                    pts.Add(arc.Centre + new Vec2(Math.Cos(a), Math.Sin(a)) * arc.Radius);
            }
        return (pts.Min(p => p.X), pts.Max(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.Y));
    }

    /** This ring inset by <paramref name="d"/> along its inward normal: the inner face of a wall of thickness d. */
    public LiningRing Offset(double d)
    {
        var parts = new List<Piece2>();
        for (int i = 0; i < Pieces.Count; i++)
        {
            var p = Pieces[i];
            var next = Pieces[(i + 1) % Pieces.Count];
            if (p.Arc)
                // A clockwise arc tightens, an anticlockwise one widens.
                parts.Add(Piece2.ArcOf(p.Centre, p.Radius + Math.Sign(p.Sweep) * d, p.From, p.Sweep));
            else
            {
                var t = (p.B - p.A).Normalized();
                // The normal points to the right of the direction of travel.
                var n = new Vec2(t.Y, -t.X);
                parts.Add(Piece2.Line(p.A + n * d, p.B + n * d));
            }
            // Where the boundary turns left, a round of radius d bridges the corner.
            var t0 = p.Tangent(1).Normalized();
            var t1 = next.Tangent(0).Normalized();
            // A signed angle between the exit and entry tangents; positive means the boundary
            // turns left.
            double turn = Math.Atan2(t0.X * t1.Y - t0.Y * t1.X, Vec2.Dot(t0, t1));
            if (turn > 1e-9)
            {
                // The round starts at the angle of the exit tangent rotated a quarter turn, around
                // the corner point.
                double theta = Math.Atan2(-t0.X, t0.Y);
                parts.Add(Piece2.ArcOf(p.B, d, theta, turn));
            }
        }
        // Half is recounted because corner rounds add pieces; it must count exactly as the loop
        // above does, or the halves are misassigned.
        if (Half is { } h)
        {
            int pieces = 0;
            for (int i = 0; i < h; i++)
            {
                pieces++;
                var t0 = Pieces[i].Tangent(1).Normalized();
                var t1 = Pieces[(i + 1) % Pieces.Count].Tangent(0).Normalized();
                if (Math.Atan2(t0.X * t1.Y - t0.Y * t1.X, Vec2.Dot(t0, t1)) > 1e-9) pieces++;
            }
            return new LiningRing(parts) { Half = pieces };
        }
        return new LiningRing(parts);
    }

    private static readonly double[] GaussX =
    {
        -0.9602898564975363, -0.7966664774136267, -0.525532409916329, -0.1834346424956498,
        0.1834346424956498, 0.525532409916329, 0.7966664774136267, 0.9602898564975363,
    };

    private static readonly double[] GaussW =
    {
        0.1012285362903763, 0.2223810344533745, 0.3137066458778873, 0.362683783378362,
        0.362683783378362, 0.3137066458778873, 0.2223810344533745, 0.1012285362903763,
    };
}
