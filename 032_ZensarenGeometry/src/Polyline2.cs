using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

/// <summary>
/// Planar polyline helpers.
/// </summary>
public static class Polyline2
{
    public static double Length(IReadOnlyList<Vec2> pts)
    {
        double s = 0;
        for (int i = 1; i < pts.Count; i++) s += (pts[i] - pts[i - 1]).Length;
        return s;
    }

    /// <summary>
    /// Consecutive points within tolerance are merged, keeping the first of each run.
    /// </summary>
    public static List<Vec2> Dedupe(IReadOnlyList<Vec2> pts, bool closed = false, double tolerance = 1e-6)
    {
        var r = new List<Vec2>(pts.Count);
        foreach (var p in pts)
            if (r.Count == 0 || (p - r[^1]).Length > tolerance) r.Add(p);
        // For a closed ring, a last point that repeats the first is dropped, unless two or fewer
        // points remain.
        if (closed && r.Count > 2 && (r[0] - r[^1]).Length <= tolerance) r.RemoveAt(r.Count - 1);
        return r;
    }

    public static double SegmentDistance(Vec2 p, Vec2 a, Vec2 b)
    {
        var ab = b - a; double len2 = Vec2.Dot(ab, ab);
        // For a zero-length segment the distance is measured to a.
        double t = len2 < 1e-18 ? 0 : Math.Clamp(Vec2.Dot(p - a, ab) / len2, 0, 1);
        return (p - (a + ab * t)).Length;
    }

    /// <summary>Minimum distance between two segments. Zero when they cross.</summary>
    public static double SegmentsDistance(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        => Crosses(a, b, c, d) ? 0
            : Math.Min(Math.Min(SegmentDistance(c, a, b), SegmentDistance(d, a, b)),
                       Math.Min(SegmentDistance(a, c, d), SegmentDistance(b, c, d)));

    /// <summary>Intersection of the lines through (a, u) and (b, v), or null if parallel.</summary>
    public static Vec2? LineIntersection(Vec2 a, Vec2 u, Vec2 b, Vec2 v)
    {
        double den = Vec2.Cross(u, v);
        // Parallelism is judged relative to |u||v|; the negated test also returns null when den is
        // NaN.
        if (!(Math.Abs(den) >= 1e-9 * Math.Max(1e-12, u.Length * v.Length))) return null;
        // t is the parameter along u, so the point is a + u*t.
        double t = Vec2.Cross(b - a, v) / den;
        return a + u * t;
    }

    /// <summary>
    /// True if segments a-b and c-d cross in their interiors; <paramref name="t"/>
    /// is then the crossing's parameter along a-b.
    /// </summary>
    public static bool Crosses(Vec2 a, Vec2 b, Vec2 c, Vec2 d, out double t)
    {
        t = double.NaN;
        var r = b - a; var s = d - c;
        double den = Vec2.Cross(r, s);
        // Parallel or collinear segments never count as crossing.
        if (Math.Abs(den) < 1e-15 * Math.Max(1, r.Length * s.Length)) return false;
        double ta = Vec2.Cross(c - a, s) / den, tb = Vec2.Cross(c - a, r) / den;
        // Crossings at or within 1e-9 of an endpoint are rejected; the negated tests also reject
        // NaN.
        if (!(ta > 1e-9) || !(ta < 1 - 1e-9) || !(tb > 1e-9) || !(tb < 1 - 1e-9)) return false;
        t = ta; return true;
    }

    public static bool Crosses(Vec2 a, Vec2 b, Vec2 c, Vec2 d) => Crosses(a, b, c, d, out _);

    /// <summary>
    /// Offset an open or closed polyline by <paramref name="d"/> in-plane, mitred
    /// at vertices but with the miter limited.
    /// </summary>
    public static List<Vec2> Offset(IReadOnlyList<Vec2> pts, double d, bool closed = false, double maxMitre = double.PositiveInfinity)
    {
        int n = pts.Count;
        if (n < 2 || Math.Abs(d) < 1e-12) return pts.ToList();
        var o = new List<Vec2>(n);
        for (int i = 0; i < n; i++)
        {
            bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
            // An open polyline's ends have one neighbour, so the single segment direction serves
            // for both sides.
            var d1 = hasPrev ? (pts[i] - pts[(i - 1 + n) % n]).Normalized() : (pts[i + 1] - pts[i]).Normalized();
            var d2 = hasNext ? (pts[(i + 1) % n] - pts[i]).Normalized() : d1;
            var m = (d1 + d2).Normalized();
            double cos = Vec2.Dot(d1, m);
            if (m.Length < 1e-9) { m = d1; cos = 1; }                 // 180-degree turn
            var nrm = new Vec2(-m.Y, m.X);
            // The offset is divided by the half-turn cosine to keep parallel spacing d; maxMitre
            // caps the division, for example maxMitre 2 limits the push to 2d.
            o.Add(pts[i] + nrm * (d / Math.Max(cos, 1.0 / maxMitre)));
        }
        return o;
    }
}
