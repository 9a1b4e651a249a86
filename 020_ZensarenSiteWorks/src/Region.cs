using Zensaren.Geometry;

namespace Zensaren.SiteWorks;

/// A planar region of outer rings with obstacles cut out of it.
public sealed class Region(IReadOnlyList<Vec2[]> rings, IReadOnlyList<Vec2[]> obstacles)
{
    public IReadOnlyList<Vec2[]> Rings { get; } = rings;
    public IReadOnlyList<Vec2[]> Obstacles { get; } = obstacles;

    /// Chord intervals in which the segment lies inside the region; the parameter
    /// runs from 0 at A to 1 at B. Stretches inside an obstacle are left out.
    public List<(double T0, double T1)> Intervals(Vec2 a, Vec2 b)
    {
        List<(double T0, double T1)> intervals = [];
        Polygon2.InsideIntervals(Rings, a, b, 0, 1, intervals);
        if (Obstacles.Count == 0 || intervals.Count == 0) return Sorted(intervals);
        List<(double T0, double T1)> openings = [];
        foreach (Vec2[] obstacle in Obstacles) Polygon2.InsideIntervals([obstacle], a, b, 0, 1, openings);
        return Intersect(Sorted(intervals), Polygon2.Outside(openings));
    }

    static List<(double T0, double T1)> Sorted(List<(double T0, double T1)> l)
    {
        l.Sort((x, y) => x.T0.CompareTo(y.T0));
        return l;
    }

    /// Intervals shared by two sorted interval lists.
    public static List<(double T0, double T1)> Intersect(List<(double T0, double T1)> a, List<(double T0, double T1)> b)
    {
        List<(double T0, double T1)> result = [];
        foreach (var (a0, a1) in a)
        foreach (var (b0, b1) in b)
        {
            double low = Math.Max(a0, b0), high = Math.Min(a1, b1);
            // Overlaps shorter than 1e-9, touching ends included, are dropped.
            if (high - low > 1e-9) result.Add((low, high));
        }
        return Sorted(result);
    }

    /// Area of the region with the obstacles cut out, summed over horizontal
    /// slabs between the vertex and crossing heights.
    public double Area()
    {
        List<Vec2[]> all = [.. Rings, .. Obstacles];
        if (all.Count == 0) return 0;
        // Each ring is closed by pairing its last vertex with its first.
        List<(Vec2 A, Vec2 B)> sides = [.. all.SelectMany(r => r.Select((p, i) => (p, r[(i + 1) % r.Length])))];
        // Slab edges sit at every vertex height and every crossing height, so no side begins, ends
        // or crosses inside a slab, and the width at mid-height times the slab height is exact.
        List<double> ys = [.. sides.Select(e => e.A.Y)];
        for (int i = 0; i < sides.Count; i++)
        for (int j = i + 1; j < sides.Count; j++)
            if (Cross(sides[i].A, sides[i].B, sides[j].A, sides[j].B) is { } y) ys.Add(y);
        ys.Sort();
        // The scan line runs one unit past the extents so every stretch of the region falls inside
        // it.
        double dx = all.Min(r => r.Min(p => p.X)) - 1, x1 = all.Max(r => r.Max(p => p.X)) + 1, area = 0;
        for (int i = 0; i + 1 < ys.Count; i++)
        {
            double y0 = ys[i], y1 = ys[i + 1];
            // Repeated heights give empty slabs.
            if (y1 - y0 < 1e-12) continue;
            // Intervals returns fractions of the scan line, so they are scaled by its length: 0.25
            // to 0.75 on a line from -1 to 11 is 6 wide. Obstacle stretches are already left out.
            double width = Intervals(new(dx, (y0 + y1) / 2), new(x1, (y0 + y1) / 2)).Sum(t => t.T1 - t.T0) * (x1 - dx);
            area += width * (y1 - y0);
        }
        return area;
    }

    static double? Cross(Vec2 a, Vec2 b, Vec2 c, Vec2 d) =>
        Polyline2.Crosses(a, b, c, d, out double t) ? a.Y + (b.Y - a.Y) * t : null;

    public bool Contains(Vec2 p) =>
        Polygon2.Inside(Rings, p) && !Obstacles.Any(o => Polygon2.Contains(o, p));
}
