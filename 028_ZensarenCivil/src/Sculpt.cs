using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

/// <summary>One brush stamp on a terrain's sculpt list: a <paramref name="Kind"/> shaping the original surface inside a disc of <paramref name="Radius"/>.</summary>
public sealed record SculptDab(string Kind, Vec2 At, double Radius, double Amount, double Level, double Strength)
{
    public static readonly string[] Kinds = ["raise", "lower", "flatten", "smooth"];

    public JsonObject ToJson() => new()
    {
        ["kind"] = Kind, ["x"] = At.X, ["y"] = At.Y, ["radius"] = Radius,
        ["amount"] = Amount, ["level"] = Level, ["strength"] = Strength,
    };

    public static SculptDab? From(JsonNode? n)
    {
        // Radius must be a number over 0.05; an unknown kind or a missing radius drops the dab.
        if (n is not JsonObject o || !Kinds.Contains((string?)o["kind"]) || Json.Number(o["radius"]) is not > 0.05)
            return null;
        return new((string)o["kind"]!, new(Json.Number(o["x"]) ?? 0, Json.Number(o["y"]) ?? 0),
            Json.Number(o["radius"])!.Value, Json.Number(o["amount"]) ?? 0, Json.Number(o["level"]) ?? 0,
            Math.Clamp(Json.Number(o["strength"]) ?? 0.5, 0, 1));
    }
}

/// <summary>Sculpts. Each dab reshapes the terrain only inside its disc: source points there get a new z and grid samples are added there, while every point outside keeps its original z.</summary>
public static class Sculpt
{
    /// <summary>The sculpt list of a terrain entity; empty when it has none.</summary>
    public static List<SculptDab> Of(Entity terrain) =>
        (terrain.Attrs["sculpts"] as JsonArray)?.Select(SculptDab.From).OfType<SculptDab>().ToList() ?? [];

    /// <summary>The sculpted point set - the source with every dab applied, in list order. Points outside every dab's disc are returned unchanged.</summary>
    public static List<Vec3> Apply(List<Vec3> points, IReadOnlyList<(int A, int B)> segments, IReadOnlyList<SculptDab> dabs)
    {
        // Without a spanning triangulation nothing can be interpolated, so the source is returned
        // as is.
        if (dabs.Count == 0 || !Tin.Spans(points))
            return points;
        var hull = Hull(points);
        foreach (var d in dabs)
            points = One(points, segments, d, hull);
        return points;
    }

    private sealed class TooFew : Exception;

    /// <summary>Raised falloff: <c>3t^2-2t^3</c> - zero at the edge, one at the centre, with no ridge at the rim.</summary>
    private static double Weight(SculptDab d, Vec2 p)
    {
        var t = 1 - (p - d.At).Length / d.Radius;
        return t <= 0 ? 0 : t >= 1 ? 1 : t * t * (3 - 2 * t);
    }

    private static List<Vec3> One(List<Vec3> points, IReadOnlyList<(int A, int B)> segments, SculptDab d, IReadOnlyList<Vec2> hull)
    {
        // Grid step is a quarter of the radius but never under 0.25, so radius 2 gives step 0.5
        // and radius 0.6 gives 0.25.
        var step = Math.Max(d.Radius / 4, 0.25);
        // Gather reaches one step beyond the disc so the smoothing neighbours of rim samples fall
        // inside it; the tiny extra stops a point sitting exactly on the boundary from dropping
        // out through rounding.
        var gather = (d.Radius + step + 1e-6) * 2;
        while (true)
        {
            var ids = Enumerable.Range(0, points.Count).Where(i => (points[i].Xy - d.At).Length <= gather).ToList();
            // Once the gather holds every point, triangulate the whole set; this always ends the
            // loop, because a segment can only stop the subset while some point is left out.
            if (ids.Count == points.Count)
            {
                var whole = new Terrain(Tin.Delaunay(points, segments));
                return Stroke(points, d, step, (x, y) => whole.ElevationAt(x, y));
            }
            var at = new Dictionary<int, int>();
            for (var i = 0; i < ids.Count; i++)
                at[ids[i]] = i;
            var subset = new List<(int A, int B)>();
            var kept = false;
            foreach (var s in segments)
                if (at.TryGetValue(s.A, out var a) && at.TryGetValue(s.B, out var b))
                    subset.Add((a, b));
                else if (Polyline2.SegmentDistance(d.At, points[s.A].Xy, points[s.B].Xy) <= gather)
                    { kept = true; break; }
            if (!kept)
            {
                var tin = Tin.Delaunay(ids.Select(i => points[i]).ToList(), subset);
                var t = new Terrain(tin);
                double? Before(double x, double y)
                {
                    // Outside the source hull there was no ground before, so no sample is added
                    // there.
                    if (!Inside(hull, new(x, y))) return null;
                    var (tri, z) = t.TriangleAt(x, y);
                    // A sample inside the hull with no triangle means the subset is too small
                    // there; give up on this subset and widen.
                    if (tri < 0) throw new TooFew();
                    var (a, b, c) = tin.Triangles[tri];
                    var (centre, radius) = Circle(tin.Points[a].Xy, tin.Points[b].Xy, tin.Points[c].Xy);
                    // Sample only triangles whose circumcircle lies wholly within the gathered
                    // disc, since only those are the same as in the full triangulation; any other
                    // triangle could differ, so the gather doubles and the dab is tried again.
                    if (!((centre - d.At).Length + radius < gather * 0.999999999))
                        throw new TooFew();
                    return z;
                }
                try
                {
                    // If Stroke throws TooFew, the caller widens the gather; a partly built result
                    // is simply dropped.
                    return Stroke(points, d, step, Before);
                }
                catch (TooFew) { /* retreat to the large set */ }
            }
            gather *= 2;
        }
    }

    /// <summary>Strokes one dab: every source point inside the disc gets its new elevation, then every grid sample inside the disc that is not already a point is added at the shaped elevation of the ground before. A sample with no ground before it is skipped.</summary>
    private static List<Vec3> Stroke(List<Vec3> points, SculptDab d, double step, Func<double, double, double?> before)
    {
        double Target(Vec2 t, double z0, double w) => d.Kind switch
        {
            "raise" => z0 + d.Amount * w,
            "lower" => z0 - d.Amount * w,
            "flatten" => z0 + (d.Level - z0) * w,
            _ => z0 + (Around(before, t, step) - z0) * w * d.Strength,
        };
        var done = new List<Vec3>(points.Count);
        var stamped = new HashSet<(long, long)>();
        foreach (var p in points)
        {
            var w = Weight(d, new(p.X, p.Y));
            done.Add(!(w > 0) ? p : p with { Z = Target(new(p.X, p.Y), p.Z, w) });
            // Every source point is marked, even one outside the disc, so no sample lands on top
            // of an existing point.
            stamped.Add(Key(p.X, p.Y, step));
        }
        // The 1e-9 slack keeps the far edge of the grid when repeated adding of step falls just
        // short of it.
        for (var x = d.At.X - d.Radius; x <= d.At.X + d.Radius + 1e-9; x += step)
        for (var y = d.At.Y - d.Radius; y <= d.At.Y + d.Radius + 1e-9; y += step)
        {
            var p = new Vec2(x, y);
            var w = Weight(d, p);
            // Near-zero weights at the rim add no sample; a sample whose cell already holds a
            // point, or with no ground before it, is skipped too.
            if (w <= 1e-6 || !stamped.Add(Key(x, y, step)) || before(x, y) is not { } z0)
                continue;
            done.Add(new(x, y, Target(p, z0, w)));
        }
        return done;
    }

    /// <summary>The mean of the ground one step on either side of a point, in both directions; the ground at the point itself when none of those is known, zero when that is not known either.</summary>
    private static double Around(Func<double, double, double?> t, Vec2 p, double step)
    {
        double sum = 0;
        var n = 0;
        foreach (var (dx, dy) in new[] { (step, 0.0), (-step, 0.0), (0.0, step), (0.0, -step) })
            if (t(p.X + dx, p.Y + dy) is { } z)
                { sum += z; n++; }
        return n > 0 ? sum / n : t(p.X, p.Y) ?? 0;
    }

    /// <summary>The cell of a point on a grid a little under half a step wide, so a source point and a sample that nearly coincide count as one.</summary>
    private static (long, long) Key(double x, double y, double step) =>
        ((long)Math.Round(x / (step * 0.45)), (long)Math.Round(y / (step * 0.45)));

    /// <summary>A triangle's circumscribed circle - its centre and radius; an infinite radius when the triangle is degenerate.</summary>
    private static (Vec2 Centre, double Radius) Circle(Vec2 a, Vec2 b, Vec2 c)
    {
        var bx = b.X - a.X;
        var by = b.Y - a.Y;
        var cx = c.X - a.X;
        var cy = c.Y - a.Y;
        var det = 2 * (bx * cy - by * cx);
        // Collinear points give no finite circle; an infinite radius always fails the containment
        // test.
        if (Math.Abs(det) < 1e-300)
            return (a, double.PositiveInfinity);
        var d2 = bx * bx + by * by;
        var e2 = cx * cx + cy * cy;
        var x = (cy * d2 - by * e2) / det;
        var y = (bx * e2 - cx * d2) / det;
        return (new(a.X + x, a.Y + y), Math.Sqrt(x * x + y * y));
    }

    /// <summary>The convex hull of the finite points in plan, counter-clockwise; the distinct points themselves when there are fewer than three.</summary>
    private static List<Vec2> Hull(IReadOnlyList<Vec3> points)
    {
        var src = points.Where(q => double.IsFinite(q.X) && double.IsFinite(q.Y))
            .Select(q => q.Xy).Distinct().OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        if (src.Count < 3)
            return src;
        // Andrew's monotone chain: the lower hull from the left, the upper from the right.
        var hull = new List<Vec2>(src.Count * 2);
        foreach (var chain in new[] { src, src.AsEnumerable().Reverse().ToList() })
        {
            var from = hull.Count;
            foreach (var q in chain)
            {
                // A zero cross product also pops, so collinear points are left off the hull.
                while (hull.Count >= from + 2 && Vec2.Cross(hull[^1] - hull[^2], q - hull[^2]) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(q);
            }
            // Each chain's last point starts the other chain, so it is dropped to avoid listing it
            // twice.
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    /// <summary>The hull's edges run with the source's exterior on the right, so a point is <i>inside</i> when no edge has it on that side - a cross product against the edge's length, so the tolerance is a distance.</summary>
    private static bool Inside(IReadOnlyList<Vec2> hull, Vec2 q)
    {
        for (var i = 0; i < hull.Count; i++)
        {
            var a = hull[i];
            var b = hull[(i + 1) % hull.Count];
            var edge = b - a;
            var length = edge.Length;
            // Zero-length edges are skipped; the 1e-6 lets a point just on an edge count as
            // inside.
            if (length > 0 && Vec2.Cross(b - a, q - a) / length < -1e-6)
                return false;
        }
        return true;
    }
}
