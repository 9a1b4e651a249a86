namespace Zensaren.RoofPanels;

using Zensaren.Geometry;

/// <summary>
/// Plan-space (CAD xy) trimming of a panel outline by cut polygons. Each cut is
/// subtracted as an exact polygon difference; the resulting fragments are joined
/// back into outlines by cancelling shared half-edges.
/// </summary>
public static class PlanTrim
{
    private const double Snap = 1e-6;

    /// <summary>
    /// Subtracts every cut from the outline: the outline is triangulated, each
    /// fragment is clipped against each cut edge in turn (the part outside an edge
    /// is kept, the rest goes on to the next edge), and the surviving fragments are
    /// joined into rings. Returns the counter-clockwise rings as pieces and the
    /// clockwise ones as dropped.
    /// </summary>
    public static (List<List<Vec2>> Pieces, List<List<Vec2>> Dropped) Difference(
        IReadOnlyList<Vec2> ring, IReadOnlyList<IReadOnlyList<Vec2>> cuts)
    {
        var outline = Ccw(ring);
        // The outline's plan bounding box — a cut whose own box misses it cannot
        // touch the outline. Cuts with fewer than three points or no area are
        // skipped as well.
        var min = new Vec2(outline.Min(p => p.X), outline.Min(p => p.Y));
        var max = new Vec2(outline.Max(p => p.X), outline.Max(p => p.Y));
        var todo = cuts
            .Where(c => c.Count >= 3 && Math.Abs(Polygon2.SignedArea(c)) > 1e-9
                        && Overlaps(c, min, max))
            .Select(Ccw)
            // Each cut is split into triangles, which are convex, and those are subtracted one
            // after another.
            .SelectMany(c => Zensaren.Geometry.Triangulator
                .Face(c.Select(p => new Vec3(p.X, p.Y, 0)).ToList(),
                      Enumerable.Range(0, c.Count).ToArray(),
                      null, Vec3.UnitZ, 1e-14)
                .Select(t => Ccw(new[] { c[t.Item1], c[t.Item2], c[t.Item3] }))
                .Where(t => Math.Abs(Polygon2.SignedArea(t)) > 1e-12))
            .ToList();
        // With no cut to apply, the outline comes back whole without being triangulated.
        if (todo.Count == 0) return ([outline], []);
        var pieces = Zensaren.Geometry.Triangulator
            .Face(outline.Select(p => new Vec3(p.X, p.Y, 0)).ToList(),
                  Enumerable.Range(0, outline.Count).ToArray(),
                  null, Vec3.UnitZ, 1e-14)
            .Select(t => Ccw(new[] { outline[t.Item1], outline[t.Item2], outline[t.Item3] }))
            .Where(t => Math.Abs(Polygon2.SignedArea(t)) > 1e-12)
            .ToList();
        foreach (var cut in todo)
        {
            var next = new List<List<Vec2>>();
            foreach (var piece in pieces)
            {
                var clipped = piece;
                // Clipping stops once the remainder has fewer than three points, since nothing of
                // it is left to split.
                for (int k = 0; k < cut.Count && clipped.Count >= 3; k++)
                {
                    var ka = cut[k];
                    var d = cut[(k + 1) % cut.Count] - ka;
                    var nrm = d.Perp;
                    // Each cut edge splits the fragment: the part beyond this edge's line is kept
                    // as a finished piece, and the rest goes on to the next edge. Whatever is left
                    // after the last edge lies inside the cut and is never added, so it is
                    // removed.
                    var outside = Clip.Trim(clipped, -nrm, -Vec2.Dot(ka, nrm));   // outside this edge — kept
                    if (outside.Count >= 3 && Clip.Area(outside) > 1e-10) next.Add(outside);
                    clipped = Clip.Trim(clipped, nrm, Vec2.Dot(ka, nrm));        // go on with the rest
                }
            }
            // Later cuts work on the fragments left by earlier ones, so the cuts accumulate in
            // order.
            pieces = next;
        }
        return Join(pieces);
    }

    /// <summary>
    /// Overlap of a cut's plan box with the outline's box, with a 1e-7 margin:
    /// boxes that only touch within the margin do not count as overlapping.
    /// </summary>
    private static bool Overlaps(IReadOnlyList<Vec2> c, Vec2 min, Vec2 max) =>
        c.Min(p => p.X) < max.X - 1e-7 && c.Max(p => p.X) > min.X + 1e-7 &&
        c.Min(p => p.Y) < max.Y - 1e-7 && c.Max(p => p.Y) > min.Y + 1e-7;

    private static List<Vec2> Ccw(IReadOnlyList<Vec2> r)
    {
        var o = new List<Vec2>();
        // Consecutive points closer than 1e-9 collapse, and trailing points that repeat the first
        // are removed before the orientation test.
        foreach (var p in r)
            if (o.Count == 0 || (o[^1] - p).Length >= 1e-9) o.Add(p);
        while (o.Count > 1 && (o[0] - o[^1]).Length < 1e-9) o.RemoveAt(o.Count - 1);
        if (Polygon2.SignedArea(o) < 0) o.Reverse();
        return o;
    }

    private static (List<List<Vec2>> Pieces, List<List<Vec2>> Dropped) Join(List<List<Vec2>> pieces)
    {
        var points = new List<Vec2>();
        // Any point within Snap of one already seen reuses that index, so the same corner coming
        // from different fragments becomes one vertex. The first point seen becomes the
        // representative.
        var pieceIdx = pieces.Select(pc => pc.Select(p =>
        {
            for (int i = 0; i < points.Count; i++)
                if ((points[i] - p).Length < Snap) return i;
            points.Add(p);
            return points.Count - 1;
        }).ToList()).ToList();

        // Directed half-edges of every piece, split at any shared vertex lying on
        // them; a half-edge whose twin is also present is interior and cancels.
        var directed = new List<(int From, int To)>();
        foreach (var pc in pieceIdx)
            for (int k = 0; k < pc.Count; k++)
            {
                var a = pc[k]; var b = pc[(k + 1) % pc.Count];
                if (a == b) continue;
                // expand (a,b) with any vertex lying ON it
                var mids = new List<(double t, int v)>();
                var pa = points[a]; var pb = points[b];
                var ab = pb - pa; var len2 = Vec2.Dot(ab, ab);
                // Splitting at T-junctions lets a long edge cancel against a neighbour's shorter
                // edges. For a=(0,0), b=(4,0) and v=(1,0), t=0.25 gives the half-edges (a,v) and
                // (v,b).
                for (int v = 0; v < points.Count; v++)
                {
                    if (v == a || v == b) continue;
                    var t = Vec2.Dot(points[v] - pa, ab) / len2;
                    // Points at or next to the ends are excluded so that a and b are not split
                    // against themselves.
                    if (t <= 1e-9 || t >= 1 - 1e-9) continue;
                    var foot = pa + ab * t;
                    if ((points[v] - foot).Length < Snap) mids.Add((t, v));
                }
                mids.Sort((x, y) => x.t.CompareTo(y.t));
                int prev = a;
                foreach (var (_, v) in mids) { directed.Add((prev, v)); prev = v; }
                directed.Add((prev, b));                 // the trailing half-edge
            }

        var remaining = new Dictionary<(int, int), int>();
        foreach (var e in directed) remaining[e] = remaining.GetValueOrDefault(e) + 1;
        var boundary = new List<(int, int)>();
        foreach (var e in directed)
        {
            var tw = (e.To, e.From);
            // Each twin pair cancels once per occurrence, so repeated half-edges cancel only as
            // many times as their twins appear.
            if (remaining.GetValueOrDefault(tw) > 0 && remaining[e] > 0)
            { remaining[tw]--; remaining[e]--; continue; }   // interior — cancels
            if (remaining[e] > 0) { boundary.Add(e); remaining[e]--; }
        }

        // walk boundary half-edges into closed rings
        var next = new Dictionary<int, List<int>>();
        foreach (var (f, t) in boundary)
        {
            if (!next.TryGetValue(f, out var list)) next[f] = list = [];
            list.Add(t);
        }
        var rings = new List<List<Vec2>>();
        var drops = new List<List<Vec2>>();
        while (next.Count > 0)
        {
            var start = next.Keys.First();
            var ring = new List<int> { start };
            var at = start;
            while (next.TryGetValue(at, out var outs) && outs.Count > 0)
            {
                // Where several boundary edges leave one vertex, the last one added is taken and
                // the walk closes at start, so a ring does not repeat its first vertex.
                var to = outs[^1]; outs.RemoveAt(outs.Count - 1);
                if (outs.Count == 0) next.Remove(at);
                if (to == start) break;
                ring.Add(to); at = to;
                // This caps the walk at the number of boundary half-edges, so a chain that never
                // returns to start still ends.
                if (ring.Count > boundary.Count + 1) break;      // guard
            }
            var poly = Simplify(ring.Select(i => points[i]).ToList());
            // Slivers under 1e-8 in area go into neither list.
            if (poly.Count < 3 || Math.Abs(Polygon2.SignedArea(poly)) < 1e-8) continue;
            (Polygon2.SignedArea(poly) > 0 ? rings : drops).Add(poly);
        }
        return (rings, drops);
    }

    /// <summary>Drop collinear runs introduced by the cut.</summary>
    private static List<Vec2> Simplify(List<Vec2> o)
    {
        bool changed = true;
        while (changed && o.Count > 3)
        {
            changed = false;
            for (int i = 0; i < o.Count; i++)
            {
                var a = o[(i - 1 + o.Count) % o.Count];
                var b = o[i];
                var c = o[(i + 1) % o.Count];
                var ac = c - a;
                // The middle vertex is removed when it lies within 1e-7 of the chord from its
                // neighbours, or when those neighbours coincide. The loop stops at three vertices.
                if (ac.Length < 1e-12 || Math.Abs(Vec2.Cross(ac, b - a)) / ac.Length < 1e-7)
                { o.RemoveAt(i); changed = true; break; }
            }
        }
        return o;
    }
}
