using Zensaren.Geometry;

namespace Zensaren.Mep;

/// <summary>Generic pipe geometry: straight tubes and boxes, filleted bends,
/// centerline offsets and stations along polylines.</summary>
public static class Pipes
{
    /// <summary>Straight run a->b. sides<=0 round (chord-stepped), otherwise a
    /// regular polygon with that many sides; the ring starts at a's +u.</summary>
    public static Solid? Tube(Vec3 a, Vec3 b, double radius, int sides = 0, string? tag = null)
    {
        var d = b - a;
        // Zero length or zero radius gives no solid; callers must handle null.
        if (d.Length < 1e-6 || radius < 1e-6) return null;
        var (u, v) = VecMath.PlaneBasis(d);
        var ring = sides > 0
            ? Enumerable.Range(0, sides).Select(i =>
            {
                var ang = 2 * Math.PI * i / sides;
                return new Vec2(radius * Math.Cos(ang), radius * Math.Sin(ang));
            }).ToList()
            : Chords.Ring(new Vec2(0, 0), radius, false);
        var pts = new List<Vec3>();
        pts.AddRange(ring.Select(p => a + u * p.X + v * p.Y));
        return Prism.Extrude(pts, null, d, tag);
    }

    /// <summary>Rectangular prism a->b: width across the direction in the XY
    /// plane (the run's plan direction), height upward, square to the run.</summary>
    public static Solid? Box(Vec3 a, Vec3 b, double width, double height, string? tag = null)
    {
        var d = b - a;
        if (d.Length < 1e-6) return null;
        var w = new Vec3(d.X, d.Y, 0);
        // A vertical run has no plan direction, so width falls back to the X axis.
        var horiz = w.Length > 1e-9 ? Vec3.Cross(Vec3.UnitZ, w).Normalized() : new Vec3(1, 0, 0);
        var up = Vec3.Cross(d.Normalized(), horiz).Normalized();
        // Flipping up keeps height pointing upward whichever way the run is drawn.
        if (up.Z < 0) up = -up;
        var pts = new[]
        {
            a - horiz * (width / 2) - up * (height / 2), a + horiz * (width / 2) - up * (height / 2),
            a + horiz * (width / 2) + up * (height / 2), a - horiz * (width / 2) + up * (height / 2),
        };
        return Prism.Extrude(pts, null, d, tag);
    }

    /// <summary>Fillet polyline corners: each bend becomes a quadratic arc
    /// with a = B - u1*t, b = B + u2*t, t = r*tan(theta/2) (the standard
    /// fillet relation), or a sharp corner when it doesn't fit. Returns the
    /// segments (radius<=0 passes through) and the arc polylines.</summary>
    public static (List<(Vec3 A, Vec3 B)> Lines, List<List<Vec3>> Arcs) Fillet(
        IReadOnlyList<Vec3> pts, double radius, int arcSteps = 0)
    {
        var lines = new List<(Vec3, Vec3)>();
        var arcs = new List<List<Vec3>>();
        if (pts.Count < 2) return (lines, arcs);
        var cur = pts[0];
        // Only interior points are bends; cur is the last emitted point, so a previous fillet's
        // tangent point becomes the next bend's start.
        for (int i = 1; i < pts.Count - 1; i++)
        {
            Vec3 p = pts[i], prev = cur, nxt = pts[i + 1];
            var u1 = (p - prev).Normalized();          // direction arriving at the bend
            var u2 = (nxt - p).Normalized();
            double ang = Math.Acos(Math.Clamp(Vec3.Dot(u1, u2), -1, 1));
            double t = radius * Math.Tan(ang / 2);     // tangent length
            double l1 = (p - prev).Length, l2 = (nxt - p).Length;
            // The arc may use all of the incoming leg but only half of the outgoing one, leaving
            // room for the next bend's fillet. Straight, reversed or zero-radius corners stay
            // sharp.
            bool fits = !(ang < 1e-6 || radius < 1e-9 || t > l1 - 1e-9
                        || t > l2 / 2 - 1e-9 || ang > Math.PI - 1e-6);
            if (!fits) { lines.Add((cur, p)); cur = p; continue; }
            var a = p - u1 * t; var b = p + u2 * t;
            lines.Add((cur, a));
            var arc = new List<Vec3> { a };
            // For example, a 90 degree bend with 15 degree chords needs about 6 steps.
            int steps = arcSteps > 0 ? arcSteps : Chords.Count(radius, ang, 2, Math.PI / 12);   // ~15deg chords
            for (int s2 = 1; s2 < steps; s2++)
            {
                double tt = (double)s2 / steps, om = 1 - tt;
                // This is a quadratic Bezier with the corner as control point, not a true circular
                // arc; it passes through a and b tangent to both legs.
                arc.Add(a * (om * om) + p * (2 * tt * om) + b * (tt * tt));
            }
            arc.Add(b); arcs.Add(arc);
            cur = b;
        }
        lines.Add((cur, pts[^1]));
        return (lines, arcs);
    }

    /// <summary>2D offset of an open centerline with miter joins (miter
    /// limit 5).</summary>
    public static List<Vec2> Offset(IReadOnlyList<Vec2> pts, double offset) =>
        Polyline2.Offset(pts, offset, closed: false, maxMitre: 5);

    /// <summary>Intersection of the lines a+t*u and b+s*v (null if parallel).</summary>
    public static Vec2? Intersect(Vec2 a, Vec2 u, Vec2 b, Vec2 v) => Polyline2.LineIntersection(a, u, b, v);

    /// <summary>Total arc length of a polyline.</summary>
    public static double Length(IReadOnlyList<Vec2> pts) => Polyline2.Length(pts);

    /// <summary>Station (arclength from start) -> (point, segment index, unit dir).</summary>
    public static (Vec2 P, int Seg, Vec2 Dir) AtStation(IReadOnlyList<Vec2> pts, double station)
    {
        // Negative stations clamp to the start; stations past the end clamp to the last point
        // through the i == Count-1 case.
        double s = Math.Max(0, station);
        for (int i = 1; i < pts.Count; i++)
        {
            var seg = pts[i] - pts[i - 1]; double len = seg.Length;
            // Zero-length segments return their start point and a +X direction instead of dividing
            // by zero.
            if (s <= len || i == pts.Count - 1)
                return (pts[i - 1] + seg * (len < 1e-12 ? 0 : Math.Min(1, s / len)), i - 1,
                        len < 1e-12 ? new Vec2(1, 0) : seg * (1 / len));
            s -= len;
        }
        // Reached only with fewer than two points; an empty list would throw here.
        return (pts[0], 0, new Vec2(1, 0));
    }

    /// <summary>Nearest point on a polyline: (station, distance).</summary>
    public static (double Station, double Dist) Nearest(IReadOnlyList<Vec2> pts, Vec2 p)
    {
        double best = double.PositiveInfinity, st = 0, cum = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1]; var seg = pts[i] - a; double len2 = Vec2.Dot(seg, seg);
            // Projection is clamped to the segment, so a point beyond an end measures to that
            // endpoint.
            double t = len2 < 1e-18 ? 0 : Math.Clamp(Vec2.Dot(p - a, seg) / len2, 0, 1);
            double d = (p - (a + seg * t)).Length;
            // Strict less-than keeps the earliest segment on ties, such as at a shared vertex.
            if (d < best) { best = d; st = cum + t * Math.Sqrt(len2); }
            cum += Math.Sqrt(len2);
        }
        return (st, best);
    }
}
