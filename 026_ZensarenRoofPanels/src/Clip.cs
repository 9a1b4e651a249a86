/*
 * Offers helpers for polygons stored as Vec2 vertex lists: shoelace area, half-plane clipping,
 * strip clipping, bounds, translation and a separating-axis gap test. Edges supplies the wrapped
 * vertex pairs that Area, Trim and Separated walk. Strip chains Trim calls, feeding each clipped
 * polygon into the next half-plane cut.
 */
namespace Zensaren.RoofPanels;

using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

public static class Clip
{
    public static IEnumerable<(Vec2 A, Vec2 B)> Edges(IReadOnlyList<Vec2> p)
    {
        // The modulo pairs the last vertex with the first, so the closing edge is included; an
        // empty list yields no edges.
        for (int i = 0; i < p.Count; i++) yield return (p[i], p[(i + 1) % p.Count]);
    }

    public static double Area(IReadOnlyList<Vec2> p)
    {
        if (p.Count < 3) return 0;
        // Shoelace sum; the absolute value on return makes the area independent of winding order.
        double a = 0; foreach (var (A, B) in Edges(p)) a += A.X * B.Y - A.Y * B.X;
        return Math.Abs(a) / 2;
    }

    public static List<Vec2> Trim(IReadOnlyList<Vec2> poly, Vec2 direction, double limit)
    {
        var r = new List<Vec2>();
        if (poly.Count == 0) return r;
        const double e = 1e-9;
        foreach (var (A, B) in Edges(poly))
        {
            double da = Vec2.Dot(A, direction) - limit, db = Vec2.Dot(B, direction) - limit;
            // Points up to 1e-9 below the limit count as inside, so vertices on the boundary are
            // kept.
            bool ia = da >= -e, ib = db >= -e;
            // On a crossing edge, the cut point sits at t = da/(da-db); e.g. da = -1 and db = 3
            // give t = 0.25.
            if (ia != ib) r.Add(A + (B - A) * (da / (da - db)));
            if (ib) r.Add(B);
        }
        return r;
    }

    // Clips to x0 <= x <= x1, and also to y0 <= y <= y1 when both y bounds are given.
    public static List<Vec2> Strip(IReadOnlyList<Vec2> poly, double x0, double x1, double? y0 = null, double? y1 = null)
    {
        // The negated direction and limit turn x <= x1 into -x >= -x1.
        var r = Trim(Trim(poly, new Vec2(1, 0), x0), new Vec2(-1, 0), -x1);
        if (y0 is not null && y1 is not null) r = Trim(Trim(r, new Vec2(0, 1), y0.Value), new Vec2(0, -1), -y1.Value);
        return r;
    }

    /// <summary>
    /// LINQ Min and Max throw on an empty list, such as a fully clipped Strip result.
    /// </summary>
    public static double MinX(IReadOnlyList<Vec2> p) => p.Min(q => q.X);
    public static double MaxX(IReadOnlyList<Vec2> p) => p.Max(q => q.X);
    public static double MinY(IReadOnlyList<Vec2> p) => p.Min(q => q.Y);
    public static double MaxY(IReadOnlyList<Vec2> p) => p.Max(q => q.Y);

    public static List<Vec2> Shift(IReadOnlyList<Vec2> p, double dx, double dy) => p.Select(q => new Vec2(q.X + dx, q.Y + dy)).ToList();

    // SAT: convex polygons separated along some edge normal by a gap of at least 0.0049.
    public static bool Separated(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        foreach (var set in new[] { a, b })
        {
            foreach (var (A, B) in Edges(set))
            {
                var d = B - A; double len = d.Length; if (len < 1e-8) continue;
                var n = new Vec2(-d.Y / len, d.X / len);
                double a0 = double.MaxValue, a1 = double.MinValue, b0 = double.MaxValue, b1 = double.MinValue;
                foreach (var p in a) { double t = Vec2.Dot(p, n); a0 = Math.Min(a0, t); a1 = Math.Max(a1, t); }
                foreach (var p in b) { double t = Vec2.Dot(p, n); b0 = Math.Min(b0, t); b1 = Math.Max(b1, t); }
                // Takes the gap on whichever side b lies; it is negative when the projections
                // overlap.
                if (Math.Max(b0 - a1, a0 - b1) >= 0.0049) return true;
            }
        }
        return false;
    }
}
