using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zensaren.Geometry;

public static class Polygon2
{
    /// <remarks>
    /// No null check. <paramref name="pts"/> is not null.
    /// </remarks>
    public static double SignedArea(IReadOnlyList<Vec2> pts)
    {
        if (pts is Vec2[] a)
        {
            return SignedArea((ReadOnlySpan<Vec2>)a);
        }
        if (pts is List<Vec2> l)
        {
            return SignedArea(CollectionsMarshal.AsSpan(l));
        }
        double s = 0;
        for (int i = 0, n = pts.Count; i < n; i++)
        {
            Vec2 p = pts[i];
            Vec2 q = pts[(i + 1) % n];
            // Shoelace term; positive total means counter-clockwise with Y up. Unit square
            // (0,0),(1,0),(1,1),(0,1) gives 2, halved to 1.
            s += p.X * q.Y - q.X * p.Y;
        }
        return s / 2;
    }

    public static double SignedArea(ReadOnlySpan<Vec2> pts)
    {
        double s = 0;
        for (int i = 0, n = pts.Length; i < n; i++)
        {
            Vec2 p = pts[i];
            Vec2 q = pts[(i + 1) % n];
            s += p.X * q.Y - q.X * p.Y;
        }
        return s / 2;
    }

    /// <returns>CCW copy, or <paramref name="pts"/> itself if already ≥0.</returns>
    public static IReadOnlyList<Vec2> EnsureCcw(this IReadOnlyList<Vec2> pts)
        => SignedArea(pts) < 0 ? [.. pts.Reverse()] : pts;

    /// <remarks>
    /// No null checks. <paramref name="ccw"/> and <paramref name="distances"/> are not null.
    /// </remarks>
    /// <returns>Per-vertex outward-normal offset. Degenerate edges (≤ 1e-6) are skipped;
    /// their neighbouring vertices use the lines of the nearest real edges.</returns>
    public static Vec2[] Offset(IReadOnlyList<Vec2> ccw, IReadOnlyList<double> distances)
    {
        int n = ccw.Count;
        if (n < 3)
        {
            return [.. ccw];
        }
        (Vec2 pos, Vec2 dir)[] lines = new (Vec2 pos, Vec2 dir)[n];
        bool[] real = new bool[n];
        // Missing distances repeat the last entry, and an empty list means zero offset; {2}
        // offsets every edge by 2.
        double D(int q) => distances.Count == 0 ? 0 : distances[Math.Min(q, distances.Count - 1)];
        for (int i = 0; i < n; i++)
        {
            Vec2 a = ccw[i];
            Vec2 b = ccw[(i + 1) % n];
            // Edges no longer than 1e-6 get no direction and are skipped as lines for their
            // neighbours.
            real[i] = (b - a).Length > 1e-6;
            Vec2 dir = real[i] ? (b - a).Normalized() : new();
            Vec2 outward = new(dir.Y, -dir.X); // CCW: right of travel direction
            lines[i] = (a + outward * D(i), dir);
        }
        if (!real.Any(r => r))
        {
            return [.. ccw];   // polygon too small to offset
        }
        // Before steps back from edge i-1 and After starts at edge i itself, so vertex i joins the
        // edge ending at it with the edge leaving it. Both loops end because at least one edge is
        // real.
        int Before(int i) { int j = (i - 1 + n) % n; while (!real[j]) j = (j - 1 + n) % n; return j; }
        int After(int i) { int j = i; while (!real[j]) j = (j + 1) % n; return j; }
        Vec2[] o = new Vec2[n];
        for (int i = 0; i < n; i++)
        {
            (Vec2 pa, Vec2 da) = lines[Before(i)];
            (Vec2 pb, Vec2 db) = lines[After(i)];
            double c = Vec2.Cross(da, db);
            // Parallel neighbouring lines (straight run or reversal) have no intersection, so the
            // vertex takes the offset start of the outgoing edge.
            if (Math.Abs(c) < 1e-12)
            {
                o[i] = pb;
                continue;
            }
            // Solves pa + da·t on line pb + db·s. Square edges offset by 1 meet at the corner
            // moved by (1,1) diagonally.
            double t = Vec2.Cross(pb - pa, db) / c;
            o[i] = pa + da * t;
        }
        return o;
    }

    /// <summary>
    /// Andrew's monotone-chain convex hull. Returns the hull as a CCW ring with collinear points
    /// dropped. Fewer than 3 distinct points → returns those points (rounded and sorted).
    /// </summary>
    public static Vec2[] ConvexHull(IEnumerable<Vec2> points)
    {
        // Rounding to 9 decimals merges near-duplicates before Distinct, so float noise cannot add
        // hull points.
        List<Vec2> p = [.. points.Select(v => new Vec2(Math.Round(v.X, 9), Math.Round(v.Y, 9))).Distinct()
            .OrderBy(v => v.X).ThenBy(v => v.Y)];
        if (p.Count < 3)
        {
            return [.. p];
        }
        List<Vec2> hull = [];
        // First pass builds the lower chain, the reversed pass the upper; baseCount keeps the
        // second pass from popping points of the first.
        foreach (List<Vec2> chain in new[] { p, Enumerable.Reverse(p).ToList() })
        {
            int baseCount = hull.Count;
            foreach (Vec2 v in chain)
            {
                // The ≤ 1e-12 test also pops collinear points, so only turning corners remain.
                while (hull.Count >= baseCount + 2 && Vec2.Cross(hull[^1] - hull[^2], v - hull[^2]) <= 1e-12)
                {
                    hull.RemoveAt(hull.Count - 1);
                }
                hull.Add(v);
            }
            // Each chain's last point is the next chain's first, so dropping it avoids a duplicate
            // at both joins.
            hull.RemoveAt(hull.Count - 1);
        }
        return [.. hull];
    }

    public static double Perimeter(IReadOnlyList<Vec2> pts)
    {
        double s = 0;
        for (int i = 0; i < pts.Count; i++) s += (pts[(i + 1) % pts.Count] - pts[i]).Length;
        return s;
    }

    /// <remarks>
    /// No null checks. <paramref name="rings"/> is not null.
    /// </remarks>
    public static bool Inside(IReadOnlyList<Vec2[]> rings, Vec2 p)
    {
        bool inside = false;
        foreach (Vec2[] ring in rings)
        {
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                // The strict/non-strict Y split counts a vertex on the ray once; rings are summed
                // with one parity, so holes flip back to outside.
                if (ring[i].Y > p.Y != ring[j].Y > p.Y &&
                    p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                {
                    inside = !inside;
                }
            }
        }
        return inside;
    }

    /// <remarks>
    /// No null checks. <paramref name="rings"/> and <paramref name="into"/> are not null.
    /// </remarks>
    /// <summary>
    /// Appends to <paramref name="into"/> the sub-spans of t∈[<paramref name="lo"/>, <paramref name="hi"/>]
    /// along a→b that lie inside <paramref name="rings"/> (even-odd rule), found by all-ring crossings.
    /// Edges parallel to a→b contribute no crossing.
    /// </summary>
    public static void InsideIntervals(IReadOnlyList<Vec2[]> rings, Vec2 a, Vec2 b, double lo, double hi, List<(double, double)> into)
    {
        List<double> cuts = [lo, hi];
        Vec2 d = b - a;
        foreach (Vec2[] ring in rings)
        {
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                Vec2 q = ring[j];
                Vec2 e = ring[i] - q;
                double den = Vec2.Cross(d, e);
                if (Math.Abs(den) < 1e-15)
                {
                    continue; // parallel — no single crossing point
                }
                Vec2 w = q - a;
                // t is the position along a→b, u along the ring edge; u gets a small slack so hits
                // at edge ends still count.
                double t = Vec2.Cross(w, e) / den;
                double u = Vec2.Cross(w, d) / den;
                if (u >= -1e-12 && u <= 1 + 1e-12 && t > lo && t < hi)
                {
                    cuts.Add(t);
                }
            }
        }
        cuts.Sort();
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            double a0 = cuts[i];
            double a1 = cuts[i + 1];
            // Cuts closer than 1e-12 form empty spans; skipping them also stops double crossings
            // at shared vertices from testing a point on the boundary.
            if (a1 - a0 < 1e-12)
            {
                continue;
            }
            // Sampling the midpoint is enough because parity cannot change between consecutive
            // cuts.
            if (Inside(rings, a + d * ((a0 + a1) / 2)))
            {
                into.Add((a0, a1));
            }
        }
    }

    /// <summary>
    /// Sorted, merged gaps of [0,1] between covered <paramref name="intervals"/> — note: takes
    /// ownership and reorders the buffer.
    /// </summary>
    public static List<(double, double)> Outside(List<(double Lo, double Hi)> intervals)
    {
        intervals.Sort((x, y) => x.Lo.CompareTo(y.Lo));
        List<(double, double)> gaps = [];
        double start = 0;
        foreach ((double lo, double hi) in intervals)
        {
            // Intervals are assumed inside [0,1]; overlapping ones merge because start only moves
            // forward.
            if (lo > start)
            {
                gaps.Add((start, lo));
            }
            start = Math.Max(start, hi);
        }
        if (start < 1)
        {
            gaps.Add((start, 1));
        }
        return gaps;
    }

    /// <summary>
    /// A point inside the ring, found by stepping a short distance from an edge midpoint
    /// along its inward normal. Tries up to the 8 longest edges until one pokes inside; falls back
    /// to the first vertex (or the origin for an empty ring).
    /// </summary>
    /// <remarks>
    /// No null check. <paramref name="ring"/> is not null.
    /// </remarks>
    public static Vec2 InteriorPoint(IReadOnlyList<Vec2> ring)
    {
        int n = ring.Count;
        if (n < 3)
        {
            return n > 0 ? ring[0] : new();
        }
        bool ccw = SignedArea(ring) >= 0;
        // Long edges come first since their step distances are larger and less likely to land back
        // on the boundary.
        foreach (int i in Enumerable.Range(0, n).OrderByDescending(i => (ring[(i + 1) % n] - ring[i]).Length).Take(8))
        {
            Vec2 a = ring[i];
            Vec2 b = ring[(i + 1) % n];
            Vec2 t = b - a;
            double len = t.Length;
            if (len < 1e-12)
            {
                continue;
            }
            // Left normal for CCW rings, right normal for CW, scaled to unit length.
            Vec2 inward = (ccw ? new Vec2(-t.Y, t.X) : new Vec2(t.Y, -t.X)) * (1.0 / len);
            Vec2 m = (a + b) * 0.5;
            // Steps of 1e-6, 1e-5, 1e-4, 1e-3 and 1e-2 times the edge length; the nearest step
            // clears thin spikes, larger ones clear rounding error.
            for (double d = len * 1e-6; d <= len * 0.01; d *= 10)
            {
                Vec2 p = m + inward * d;
                if (Contains(ring, p))
                {
                    return p;
                }
            }
        }
        return ring[0];
    }

    /// <summary>
    /// Sutherland–Hodgman clip of a ring against the half-plane f(p) ≥ 0. A vertex with
    /// f ≥ -<paramref name="eps"/> is kept; a crossing point is inserted where consecutive vertices
    /// change side.
    /// </summary>
    public static List<Vec2> ClipHalf(IReadOnlyList<Vec2> ring, Func<Vec2, double> f, double eps = 0)
        => ClipHalf(ring, f, (p, q, t) => p + (q - p) * t, eps);

    /// <summary>
    /// Vec3 overload of the above; λ interpolated via lerp. The exact same loop works on any IReadOnlyList&lt;T> with a matched lerp.
    /// <remarks>
    /// No null checks. <paramref name="loop"/> and <paramref name="f"/> are not null.
    /// </remarks>
    /// </summary>
    public static List<Vec3> ClipHalf(IReadOnlyList<Vec3> loop, Func<Vec3, double> f, double eps = 0)
        => ClipHalf(loop, f, (p, q, t) => p + (q - p) * t, eps);

    /// <summary>
    /// T-keyed Sutherland–Hodgman half-plane clip with an interpolate closure — works on any
    /// vertex type because lerp carries the per-vertex geometry. The Vec2 and Vec3 overloads
    /// above delegate here.
    /// </summary>
    /// <remarks>
    /// No null checks. <paramref name="ring"/>, <paramref name="f"/>, and <paramref name="lerp"/> are not null.
    /// </remarks>
    public static List<T> ClipHalf<T>(IReadOnlyList<T> ring, Func<T, double> f, Func<T, T, double, T> lerp,
        double eps = 0)
    {
        int n = ring.Count;
        List<T> o = new(n + 2);
        if (n == 0)
        {
            return o;
        }
        double[] F = new double[n];
        for (int q = 0; q < n; q++) F[q] = f(ring[q]);
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double fi = F[i];
            double fj = F[j];
            // Vertices within eps of the line count as inside and produce no crossing.
            bool inI = fi >= -eps;
            bool inJ = fj >= -eps;
            if (inI)
            {
                o.Add(ring[i]);
            }
            if (inI != inJ)
            {
                // fi and fj have opposite signs here, so the divisor is non-zero unless eps lets
                // both sit near zero; the clamp keeps t within [0,1].
                double t = fi / (fi - fj);
                // Skip a crossing that would duplicate the kept vertex; clamp the rest.
                if (inI ? t > 0 : t < 1)
                {
                    o.Add(lerp(ring[i], ring[j], Math.Clamp(t, 0, 1)));
                }
            }
        }
        return o;
    }

    /// <summary>
    /// Clip ring to the axis-aligned rectangle [x0,x1]×[y0,y1] by four sequential half-plane
    /// clips. Infinite params skip the corresponding clip; an emptied ring skips the rest.
    /// </summary>
    public static List<Vec2> ClipBox(IReadOnlyList<Vec2> ring, double x0, double y0, double x1, double y1, double eps = 0)
    {
        // Copied first so the caller's ring is never returned or changed, even when every bound is
        // infinite.
        List<Vec2> r = [.. ring];
        // Each clip runs on the previous result, so the order only affects vertex order, not the
        // region kept.
        if (!double.IsInfinity(x0) && r.Count > 0)
        {
            r = ClipHalf(r, p => p.X - x0, eps);
        }

        if (!double.IsInfinity(x1) && r.Count > 0)
        {
            r = ClipHalf(r, p => x1 - p.X, eps);
        }

        if (!double.IsInfinity(y0) && r.Count > 0)
        {
            r = ClipHalf(r, p => p.Y - y0, eps);
        }

        if (!double.IsInfinity(y1) && r.Count > 0)
        {
            r = ClipHalf(r, p => y1 - p.Y, eps);
        }

        return r;
    }

    /// <remarks>
    /// No null check. <paramref name="poly"/> is not null.
    /// </remarks>
    /// <summary>
    /// Ray-cast point-in-polygon: inside iff the ray-crossing count is odd. Points exactly on a ring (or
    /// within <paramref name="tol"/> of any edge) count as contained.
    /// </summary>
    public static bool Contains(IReadOnlyList<Vec2> poly, Vec2 p, double tol)
    {
        for (int i = 0; i < poly.Count; i++)
        {
            // The edge check runs first because ray casting has no stable answer for points on the
            // boundary.
            if (Polyline2.SegmentDistance(p, poly[i], poly[(i + 1) % poly.Count]) <= tol)
            {
                return true;
            }
        }
        return Contains(poly, p);
    }

    /// <summary>
    /// True area centroid (shoelace). Falls back to the vertex average for a zero-area (degenerate) ring.
    /// </summary>
    public static Vec2 Centroid(IReadOnlyList<Vec2> ring)
    {
        int n = ring.Count;
        if (n == 0)
        {
            return new();
        }
        // Shoelace about ring[0] (reduces cancellation vs the origin).
        Vec2 origin = ring[0];
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < n; i++)
        {
            Vec2 p = ring[i] - origin;
            Vec2 q = ring[(i + 1) % n] - origin;
            double cross = p.X * q.Y - q.X * p.Y;
            a += cross;
            cx += (p.X + q.X) * cross;
            cy += (p.Y + q.Y) * cross;
        }

        double per = Perimeter(ring);
        // The threshold scales with perimeter squared, so it does not depend on units; the negated
        // form also sends NaN areas to the fallback.
        if (!(Math.Abs(a) > 1e-12 * per * per))
        {
            // Zero-area ring: vertex average rather than NaN.
            double sx = 0, sy = 0;
            foreach (Vec2 v in ring)
            {
                sx += v.X;
                sy += v.Y;
            }
            return new Vec2(sx / n, sy / n);
        }
        // a is twice the signed area, so dividing by 3a equals the usual sum over 6A; the result
        // does not depend on orientation.
        return origin + new Vec2(cx / (3 * a), cy / (3 * a));
    }

    public static bool Contains(IReadOnlyList<Vec2> poly, Vec2 p)
    {
        if (poly is Vec2[] a)
        {
            return Contains((ReadOnlySpan<Vec2>)a, p);
        }
        if (poly is List<Vec2> l)
        {
            return Contains(CollectionsMarshal.AsSpan(l), p);
        }
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            if (poly[i].Y > p.Y != poly[j].Y > p.Y &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    public static bool Contains(ReadOnlySpan<Vec2> poly, Vec2 p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            if (poly[i].Y > p.Y != poly[j].Y > p.Y &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }
}
