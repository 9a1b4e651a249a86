using Zensaren.Geometry;

// Exact face selection on known geometry: the solid carries its planar faces,
// and the hit ray's plane point picks the face — no surface re-derivation,
// no inverted normals.
namespace Zensaren.Studio;

public static class BrepPick
{
    public static IEnumerable<BrepFace> Faces(Solid s) =>
        s.Faces.Select(f => new BrepFace(f.Outer.Select(i => s.Vertices[i]).ToList(),
                                         f.Holes.Select(h => (IReadOnlyList<Vec3>)h.Select(i => s.Vertices[i]).ToList()).ToList(),
                                         f.Normal.Normalized()));

    // A plane point lies on a face when it projects onto that face's plane
    // within its outline (holes excluded) and on the plane itself.
    public static BrepFace Face(IEnumerable<Solid> solids, Vec3 point, Vec3 normal,
                                double reach = 0.05, bool inside = false)
    {
        // A navigation point may sit a hair off the face. With `inside`,
        // only faces whose outline holds the point are candidates.
        var n = normal.Normalized();
        BrepFace? best = null;
        double bestScore = double.MaxValue;
        foreach (var f in solids.SelectMany(Faces))
        {
            // 0.996 keeps faces whose normal is within about 5 degrees of the given normal;
            // opposite-facing faces (dot near -1) are never candidates.
            if (Vec3.Dot(f.Normal, n) < 0.996)
                continue;
            double offset = Math.Abs(Vec3.Dot(point - f.Outer[0], f.Normal));
            if (offset > reach) continue;
            bool within = Inside(f, point);
            if (inside && !within) continue;
            // A face the point lies within always beats one it merely hovers
            // above or beyond: the offset penalty makes that strict, and the
            // outline distance breaks ties between faces that both miss.
            double score = offset + (within ? 0 : 1 + OutlineDistance(f, point));
            if (score < bestScore) { bestScore = score; best = f; }
        }
        return best;
    }

    // Inside the outline (within a hair), and outside every hole.
    public static bool Inside(BrepFace f, Vec3 p)
    {
        var (u, v) = VecMath.PlaneBasis(f.Normal);
        var at = VecMath.Project(p, u, v);
        var outer = f.Outer.Select(q => VecMath.Project(q, u, v)).ToList();
        // A corner or edge of a closed outline counts: the navigation point
        // sits on the surface, its projection can land within a hair of the
        // boundary.
        if (!Polygon2.Contains(outer, at) && SegmentsDistance(outer, at) > 1e-4) return false;
        return !f.Holes.Any(h =>
        {
            var ring = h.Select(q => VecMath.Project(q, u, v)).ToList();
            // A point on a hole's boundary still counts as on the face: it is rejected only when
            // strictly inside the hole by more than the 1e-4 margin.
            return Polygon2.Contains(ring, at) && SegmentsDistance(ring, at) > 1e-4;
        });
    }

    private static double SegmentsDistance(IReadOnlyList<Vec2> ring, Vec2 p)
    {
        var d = double.MaxValue;
        for (int i = 0; i < ring.Count; i++)
            d = Math.Min(d, Polyline2.SegmentDistance(p, ring[i], ring[(i + 1) % ring.Count]));
        return d;
    }

    public static double SegDistance(Vec3 a, Vec3 b, Vec3 p)
    {
        var ab = b - a;
        // The 1e-18 floor keeps a zero-length segment from dividing by zero; t then clamps to 0
        // and the distance is to a.
        double t = Math.Clamp(Vec3.Dot(p - a, ab) / Math.Max(Vec3.Dot(ab, ab), 1e-18), 0, 1);
        return (a + ab * t - p).Length;
    }

    // How far from a face's outline (distance 0 once the point is on the face).
    private static double OutlineDistance(BrepFace f, Vec3 p)
        => f.Segments().Min(s => SegDistance(s.A, s.B, p));

    public static BrepEdge? EdgeAt(IReadOnlyList<Solid> solids, Vec3 point, Vec3 normal)
    {
        // inside is false so a point just past the face outline still finds the nearby face and
        // its edge.
        var f = Face(solids, point, normal, 0.05, inside: false);
        if (f is null) return null;
        // Segments() is assumed non-empty; First() throws on a face with no boundary segments.
        var seg = f.Segments().OrderBy(s => SegDistance(s.A, s.B, point)).First();
        return Edge(solids, seg.A, seg.B, f);
    }

    // The edge under the given world points: the face-boundary segment nearest
    // the chord between them, plus the face across it.
    public static BrepEdge? Find(IReadOnlyList<Solid> solids, Vec3 a, Vec3 b, double reach = 0.02)
    {
        var dir = (b - a).Normalized();
        var mid = (a + b) * 0.5;
        (Vec3 A, Vec3 B, BrepFace F)? best = null;
        double bestScore = double.MaxValue;
        foreach (var f in solids.SelectMany(Faces))
        foreach (var (p, q) in f.Segments())
        {
            var ab = q - p;
            // Only boundary segments parallel to the chord (within about 2.5 degrees, either
            // direction) are considered; degenerate segments are skipped before normalising.
            if (ab.Length < 1e-9 || Math.Abs(Vec3.Dot(ab.Normalized(), dir)) < 0.999)
                continue;
            double line = LineDistance(p, ab.Normalized(), mid);
            if (line > reach) continue;
            // The line distance alone ties for every collinear segment; adding the distance to the
            // chord's midpoint prefers the segment that actually spans it.
            double score = line + SegDistance(p, q, mid);
            if (score < bestScore) { bestScore = score; best = (p, q, f); }
        }
        return best is { } h ? Edge(solids, h.A, h.B, h.F) : null;
    }

    private static double LineDistance(Vec3 p, Vec3 dir, Vec3 at)
    {
        var d = at - p;
        return (d - dir * Vec3.Dot(d, dir)).Length;
    }

    private static BrepEdge Edge(IReadOnlyList<Solid> solids, Vec3 a, Vec3 b, BrepFace first)
    {
        // The second face faces another way and has a boundary segment on the
        // same line that overlaps this one.
        var dir = (b - a).Normalized();
        double len = (b - a).Length;
        BrepFace? second = null;
        foreach (var f in solids.SelectMany(Faces))
        {
            // Faces coplanar and same-facing with the first face, including the first face itself,
            // cannot be the second face.
            if (Vec3.Dot(f.Normal, first.Normal) > 0.9999) continue;
            foreach (var (p, q) in f.Segments())
            {
                var pq = q - p;
                if (pq.Length < 1e-9 || Math.Abs(Vec3.Dot(pq.Normalized(), dir)) < 0.9999)
                    continue;
                if (LineDistance(a, dir, p) > 1e-5) continue; // same line
                double t0 = Vec3.Dot(p - a, dir), t1 = Vec3.Dot(q - a, dir);
                // The tolerances require a real overlap: a segment that only touches this edge at
                // an endpoint is rejected.
                if (Math.Max(t0, t1) < 1e-6 || Math.Min(t0, t1) > len - 1e-6)
                    continue;
                second = f;
                break;
            }
            if (second != null) break;
        }
        // The second face is null when no other face shares an overlapping segment, e.g. on an
        // open sheet.
        return new (a, b, first, second);
    }
}
