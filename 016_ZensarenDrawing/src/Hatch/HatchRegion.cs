using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>
/// Figures out whose loop a point is standing on from nothing but the loops it could be standing on.
/// </summary>
public static class HatchRegion
{
    /// <summary>Unsigned area of a loop.</summary>
    public static double LoopArea(IReadOnlyList<Vec2> pts) => Math.Abs(Polygon2.SignedArea(pts));

    /// <summary>
    /// Bounds and area are computed once per loop, so the nesting and duplicate tests below compare
    /// cached numbers instead of rescanning points.
    /// </summary>
    private sealed record Loop(IReadOnlyList<Vec2> Pts, double Area, double MinX, double MinY, double MaxX, double MaxY);

    private static Loop Info(IReadOnlyList<Vec2> pts) => new(
        pts, LoopArea(pts),
        pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));

    private static bool OnBoundary(Vec2 p, Loop l, double tol)
    {
        // j starts at the last point, so the closing edge from the last point back to the first is
        // tested too.
        for (int i = 0, j = l.Pts.Count - 1; i < l.Pts.Count; j = i++)
            if (Polyline2.SegmentDistance(p, l.Pts[j], l.Pts[i]) <= tol) return true;
        return false;
    }

    /// <summary>Point-in-polygon test; points on the boundary do not count as inside.</summary>
    public static bool Contains(IReadOnlyList<Vec2> poly, Vec2 p) => Polygon2.Contains(poly, p);

    /// <summary>A loop is not nested in one that is no bigger than itself, so coinciding loops are
    /// not holes of one another.</summary>
    private static bool Inside(Loop inner, Loop outer)
    {
        // Equal areas fail here, so two coinciding loops are never each other's hole.
        if (inner.Area >= outer.Area) return false;
        // Bounds first - a point strictly inside a polygon is inside its own bounding box
        if (inner.MinX < outer.MinX - 1e-9 || inner.MaxX > outer.MaxX + 1e-9
            || inner.MinY < outer.MinY - 1e-9 || inner.MaxY > outer.MaxY + 1e-9) return false;

        // Contains does not count the boundary as inside, so points on the outer edge are skipped;
        // a loop lying wholly on it is judged by its centre.
        double tol = Math.Max((outer.MaxX - outer.MinX) * 1e-9, (outer.MaxY - outer.MinY) * 1e-9), tol2 = Math.Max(tol, 1e-12);
        // Stays false only when every inner point lies on the outer boundary; the centre test
        // below then decides.
        bool strict = false;
        foreach (var p in inner.Pts)
        {
            if (OnBoundary(p, outer, tol2)) continue;                 // shared edge: neither inside nor outside
            if (!Contains(outer.Pts, p)) return false;
            strict = true;                                            // at least one point strictly inside
        }
        if (strict) return true;

        // This is the plain average of the vertices. It is reached only for a loop drawn entirely
        // along the outer edge.
        var c = new Vec2(inner.Pts.Average(p => p.X), inner.Pts.Average(p => p.Y));
        return Contains(outer.Pts, c);
    }

    /// <summary>The same piece offered twice - a boundary that overlaps itself - is one loop.</summary>
    private static bool Same(Loop a, Loop b)
    {
        // The 1e-9 floor keeps the tolerance above zero for a loop whose points all coincide.
        double size = Math.Max(Math.Max(a.MaxX - a.MinX, a.MaxY - a.MinY), 1e-9),
               tol = size * 1e-6;
        // The area tolerance scales with size squared so it tracks the units of the drawing. For a
        // 100-wide loop it allows 0.01.
        if (Math.Abs(a.Area - b.Area) > size * size * 1e-6) return false;
        if (Math.Abs(a.MinX - b.MinX) > tol || Math.Abs(a.MinY - b.MinY) > tol
            || Math.Abs(a.MaxX - b.MaxX) > tol || Math.Abs(a.MaxY - b.MaxY) > tol) return false;
        // The check runs both ways, so a loop covering only part of the other's edge is not taken
        // as the same.
        return a.Pts.All(v => OnBoundary(v, b, tol)) && b.Pts.All(v => OnBoundary(v, a, tol));
    }

    /// <summary>
    /// Outside edge first, then any loop standing on it with no loop of its own in between is an
    /// island to take out; loops nested deeper follow. Null when no loop holds the point.
    /// </summary>
    public static List<IReadOnlyList<Vec2>>? At(Vec2 p, IEnumerable<IReadOnlyList<Vec2>> loops)
    {
        var loopsInfo = new List<Loop>();
        foreach (var l in loops)
            if (l.Count >= 3)
            {
                var li = Info(l);
                double span = Math.Max(li.MaxX - li.MinX, li.MaxY - li.MinY);
                // Near-zero-area loops, such as collinear points, are dropped. Of duplicates, only
                // the first one offered is kept.
                if (li.Area > span * span * 1e-12 && !loopsInfo.Any(v => Same(v, li)))
                    loopsInfo.Add(li);
            }

        Loop? outer = null;
        // The comparison is strict, so when two loops of equal area hold the point, the first one
        // listed stays the outer edge.
        foreach (var l in loopsInfo)
            // Bounding box before Contains; the smallest loop holding the point is the outside edge
            if (!(p.X < l.MinX || p.X > l.MaxX || p.Y < l.MinY || p.Y > l.MaxY) && Contains(l.Pts, p) && (outer == null || l.Area < outer.Area))
                outer = l;
        if (outer == null) return null;

        // Loops that themselves hold the point enclose the outer edge or cross it, so they cannot
        // be holes.
        var candidates = loopsInfo.Where(l => l != outer && !Contains(l.Pts, p) && Inside(l, outer)).ToList();
        // Holes are the candidates not nested in another candidate
        var holes = candidates.Where(l => !candidates.Any(o => o != l && Inside(l, o))).ToList();
        // These are the candidates nested in another candidate, for example islands inside holes.
        var overlaps = candidates.Where(l => !holes.Contains(l));

        var outs = new List<IReadOnlyList<Vec2>> { outer.Pts };
        outs.AddRange(holes.Select(h => h.Pts));
        // Loops nested inside the holes come last
        outs.AddRange(overlaps.Select(h => h.Pts));
        return outs;
    }
}
