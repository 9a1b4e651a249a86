using Zensaren.Geometry;

namespace Zensaren.Architecture;

/// <summary>
/// How a room measures up in plan: the least width between its walls and fittings, and the
/// largest circle that fits among them.
/// </summary>
public static class RoomWidths
{
    /// <summary>
    /// Edges shorter than this are not measured from, so short returns and jambs do not set the
    /// least width.
    /// </summary>
    private const double ShortEdge = 0.3;
    private const double Step = 0.05;

    /// <summary>
    /// Every edge of the room's outline and of its fittings, skipping edges of no length.
    /// </summary>
    private static IEnumerable<(Vec2 From, Vec2 To)> Edges(IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> islands)
    {
        foreach (var loop in islands.Prepend(outer))
        {
            for (var i = 0; i < loop.Count; i++)
            {
                var from = loop[i];
                // The modulo wraps the last vertex back to the first, which closes the loop.
                var to = loop[(i + 1) % loop.Count];
                if ((to - from).Length > 1e-9) yield return (from, to);
            }
        }
    }

    /// <summary>Inside the room's own walls and outside every fitting.</summary>
    private static bool Inside(IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> islands, Vec2 p) =>
        Polygon2.Contains(outer, p) && !islands.Any(i => Polygon2.Contains(i, p));

    /// <summary>The room's least interior width, or null where no edge keeps one.</summary>
    public static double? Least(IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> islands)
    {
        if (outer.Count < 3) return null;
        var edges = Edges(outer, islands).ToList();
        double? least = null;
        for (var i = 0; i < edges.Count; i++)
        {
            var (from, to) = edges[i];
            var along = to - from;
            var length = along.Length;
            if (length < ShortEdge) continue;

            var direction = along * (1 / length);
            var inward = direction.Perp;
            var mid = from + along * 0.5;
            // Perp may point out of the room or into a fitting, so the other side is tried. An
            // edge with room on neither side is skipped.
            if (!Inside(outer, islands, mid + inward * 0.0001)) inward = -inward;
            if (!Inside(outer, islands, mid + inward * 0.0001)) continue;

            // Roughly one sample per 5 cm, capped at 400. For example, a 3 m edge gives 60
            // samples, so 61 points are measured.
            int samples = Math.Min(400, Math.Max(1, (int)Math.Floor(length / Step)));
            for (var s = 0; s <= samples; s++)
            {
                // Samples stay 1 cm clear of each end, so a ray does not start on the corner it
                // shares with a neighbouring edge.
                double u = 0.01 + (length - 0.02) * s / samples;
                var point = from + direction * u;
                var across = Ray(edges, i, point, inward);
                if (across is { } a && (least is not { } best || a < best)) least = a;
            }
        }

        return least;
    }

    private static double? Ray(List<(Vec2 From, Vec2 To)> edges, int self, Vec2 point, Vec2 direction)
    {
        double? hit = null;
        for (var j = 0; j < edges.Count; j++)
        {
            // The edge the ray starts from is skipped, so it cannot hit itself at distance zero.
            if (j == self) continue;
            var (from, to) = edges[j];
            var edge = to - from;
            double denominator = Vec2.Cross(direction, edge);
            if (Math.Abs(denominator) < 1e-12) continue;

            var offset = from - point;
            double t = Vec2.Cross(offset, edge) / denominator;
            double along = Vec2.Cross(offset, direction) / denominator;
            // The smallest positive distance t to an edge whose crossing parameter lies within
            // 0..1 is kept. Direction is a unit vector, so t is in metres.
            if (t > 1e-6 && along >= -1e-9 && along <= 1 + 1e-9 && (hit is not { } best || t < best)) hit = t;
        }

        return hit;
    }

    /// <summary>
    /// The diameter of the largest circle that fits inside the room's walls and outside every
    /// fitting (the turning circle). Squares over the room's bounds are subdivided best first, by
    /// how far their circle could still grow; a square that cannot gain more than the precision
    /// past the best found is discarded.
    /// </summary>
    public static double LargestCircle(IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> islands, double precision = 0.005)
    {
        if (outer.Count < 3) return 0;
        var edges = Edges(outer, islands).ToList();
        var (left, bottom) = (outer.Min(p => p.X), outer.Min(p => p.Y));
        var (right, top) = (outer.Max(p => p.X), outer.Max(p => p.Y));
        // The room's bounds are tiled with squares as wide as the shorter side. For example, a 4 ×
        // 10 m room gives 4 m squares, three of them across the long side.
        var size = Math.Min(right - left, top - bottom);
        if (size <= 0) return 0;

        double smallest = size / 2;
        var queue = new PriorityQueue<(Vec2 Center, double Half, double Distance), double>();
        void Push(Vec2 center, double half)
        {
            double d = Distance(edges, outer, islands, center);
            // half·√2 is the half-diagonal, the most a circle centred in the square could gain
            // over its centre's distance. The priority is negated because the queue dequeues the
            // smallest value first.
            queue.Enqueue((center, half, d), -(d + half * Math.Sqrt(2)));
        }

        for (double x = left; x < right; x += size)
        for (double y = bottom; y < top; y += size)
            Push(new Vec2(x + smallest, y + smallest), smallest);
        // The centroid gives an early lower bound, so squares can be discarded sooner. Its
        // distance is negative when it lies outside the room.
        double best = Distance(edges, outer, islands, Polygon2.Centroid(outer));
        int spent = 0;

        // At most 200,000 squares are examined, which bounds the time spent on large or complex
        // rooms.
        while (queue.Count > 0 && spent++ < 200_000)
        {
            var candidate = queue.Dequeue();
            if (candidate.Distance > best) best = candidate.Distance;
            if (candidate.Distance + candidate.Half * Math.Sqrt(2) - best <= precision) continue;

            double half = candidate.Half / 2;
            Push(candidate.Center + new Vec2(-half, -half), half);
            Push(candidate.Center + new Vec2(half, -half), half);
            Push(candidate.Center + new Vec2(-half, half), half);
            Push(candidate.Center + new Vec2(half, half), half);
        }

        // best is a radius, so it is doubled to give the diameter. A negative best, where nothing
        // was found inside, gives 0.
        return Math.Max(0, best) * 2;
    }

    private static double Distance(List<(Vec2 From, Vec2 To)> edges, IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> islands, Vec2 p)
    {
        double sum = double.PositiveInfinity;
        foreach (var (from, to) in edges) sum = Math.Min(sum, SegDist(p, from, to));
        // The distance is signed: positive inside the room and outside every fitting, negative
        // elsewhere.
        return Inside(outer, islands, p) ? sum : -sum;
    }

    private static double SegDist(Vec2 p, Vec2 a, Vec2 b)
    {
        var ab = b - a;
        double t = Vec2.Dot(ab, ab);
        // An edge of zero length gives t = 0, so the distance is measured to its single point.
        t = t > 0 ? Math.Clamp(Vec2.Dot(p - a, ab) / t, 0, 1) : 0;
        return (p - (a + ab * t)).Length;
    }
}
