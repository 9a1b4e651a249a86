using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// The union of closed outline rings: the region they cover, as outer
/// boundaries and holes. Exact corners carry through; arc bulges ride the
/// Rise slots.
/// </summary>
public static class OutlineUnion
{
    // Coincidence and zero-length tolerance.
    private const double Eps = 1e-6;

    public sealed record Loop(List<Vec2> Corners, double[]? Rises);

    /// <summary>Outers may exceed one. Outers are the walked rings with a
    /// positive (counter-clockwise) area, holes those with a negative one.</summary>
    public sealed record Result(List<Loop> Outers, List<Loop> Holes)
    {
        /// <summary>
        /// Non-null only when the union is one boundary with no holes.
        /// </summary>
        public Loop? Single => Outers.Count == 1 && Holes.Count == 0 ? Outers[0] : null;
    }

    /// <summary>Every ring normalized CCW (arc rings get their corners AND
    /// Rises walked backwards), split where the rings cross, and the
    /// boundary of the covered region walked back into rings. Returns null
    /// when a walk cannot close.</summary>
    public static Result? Of(IReadOnlyList<Loop> loops)
    {
        // 1. Normalize orientation; degenerate rings are dropped.
        var rings = new List<Loop>();
        foreach (var l in loops)
        {
            if (l.Corners.Count < 3)
                continue;
            var signed = ArcOutline.SignedArea(l.Corners, l.Rises);
            // Rings whose area is below 1e-9 cover nothing and are ignored.
            if (System.Math.Abs(signed) < 1e-9)
                continue;
            if (signed > 0) rings.Add(l);
            else rings.Add(new Loop(Enumerable.Reverse(l.Corners).ToList(), ArcOutline.Reversed(l.Rises)));
        }

        if (rings.Count == 0)
            return new Result(new List<Loop>(), new List<Loop>());

        // 2. Split every edge at crossings with other rings. An arc edge that
        // crosses or touches another ring is replaced by its chords first, so
        // the union can cut it where no corner does.
        var built = rings.Select(l => ArcOutline.Points(l.Corners, l.Rises, null).ToList()).ToList();
        var split = new List<List<(Vec2 A, Vec2 B, double Rise)>>();
        for (int i = 0; i < rings.Count; i++)
        {
            var (ringCorners, rises) = (rings[i].Corners, rings[i].Rises);
            var edges = new List<(Vec2 A, Vec2 B, double Rise)>();
            for (int e = 0; e < ringCorners.Count; e++)
            {
                var edge = ArcOutline.Edge(ringCorners, rises, e);
                if (!edge.IsArc) { edges.Add((edge.Start, edge.End, 0)); continue; }
                var chords = edge.Stations(0, edge.Length).Select(edge.PointAt).ToList();
                // The first and last chord points are pinned to the exact arc ends so they map to
                // the same point indices as neighbouring edges.
                chords[0] = edge.Start; chords[^1] = edge.End;
                // An arc that stays clear of every other ring keeps its bulge; otherwise it is
                // broken into straight chords that can be cut.
                if (!Enumerable.Range(0, rings.Count).Where(j => j != i).Any(j => Near(chords, built[j], edge.Start, edge.End)))
                { edges.Add((edge.Start, edge.End, edge.Rise)); continue; }
                for (int k = 0; k + 1 < chords.Count; k++) edges.Add((chords[k], chords[k + 1], 0));
            }
            split.Add(edges);
        }
        var points = new List<Vec2>();
        int Add(Vec2 p)
        {
            // Points within Eps of an earlier point reuse its index; the first match wins, so
            // earlier points anchor the merge.
            for (int i = 0; i < points.Count; i++)
                if ((points[i] - p).Length <= Eps) return i;
            points.Add(p);
            return points.Count - 1;
        }

        // Straight edges are cut at every end point of another ring lying on
        // them and at every proper crossing with another ring's straight edge.
        var all = new List<Edge>();
        for (int i = 0; i < split.Count; i++)
            foreach (var (a, b, r) in split[i])
            {
                if (r != 0)
                {
                    int head = Add(a), tail = Add(b);
                    if (head != tail) all.Add(new Edge(head, tail, r, i));
                    continue;
                }
                var length = (b - a).Length;
                if (length <= Eps) continue;
                var dir = (b - a) * (1 / length);
                var ss = new List<double> { 0, length };
                for (int j = 0; j < split.Count; j++)
                {
                    if (j == i) continue;
                    foreach (var (p, q, sr) in split[j])
                    {
                        foreach (var d in new[] { p, q })
                            if (Polyline2.SegmentDistance(d, a, b) <= Eps) ss.Add(Vec2.Dot(d - a, dir));
                        if (sr != 0) continue;
                        if (Crossing(a, b, p, q) is Vec2 x) ss.Add(Vec2.Dot(x - a, dir));
                    }
                }
                // Projections of points found within Eps can fall just outside the edge, so they
                // are clamped to [0, length]. Duplicate stations then collapse through Add.
                var order = ss.Select(s => System.Math.Clamp(s, 0, length)).OrderBy(s => s).ToList();
                var from = Add(a);
                for (int m = 1; m < order.Count; m++)
                {
                    // The last piece ends at b itself rather than at a + dir * length, so it meets
                    // the next edge's exact point.
                    var to = m == order.Count - 1 ? Add(b) : Add(a + dir * order[m]);
                    if (to != from) all.Add(new Edge(from, to, 0, i));
                    from = to;
                }
            }

        // 3. Survivors: an edge another ring runs back along is interior and
        // drops; an edge other rings share in the same direction is judged once,
        // by the lowest ring; an edge stays unless its midpoint lies
        // inside another ring.
        var kept = new List<Edge>();
        foreach (var e in all)
        {
            var others = all.Where(o => o.Owner != e.Owner).ToList();
            // A ring walking the same points backwards with the negated bulge traces the same
            // curve. Such a shared boundary lies between two covered regions and is not part of
            // the outline.
            if (others.Any(o => o.From == e.To && o.To == e.From && Close(o.Rise, -e.Rise)))
                continue;
            var same = others.Where(o => o.From == e.From && o.To == e.To && Close(o.Rise, e.Rise)).ToList();
            if (same.Count > 0)
            {
                // Among coincident same-direction edges, only the lowest owner may keep it, so the
                // boundary appears once.
                if (!same.All(o => o.Owner > e.Owner))
                    continue;
            }
            var curve = new PathCurve(points[e.From], points[e.To], e.Rise);
            var mid = curve.PointAt(curve.Length / 2);
            // The test uses the curve midpoint, not the chord midpoint, so arced edges are judged
            // on their true path.
            if (!Enumerable.Range(0, rings.Count).Any(j => j != e.Owner && !same.Any(o => o.Owner == j) && Polygon2.Contains(built[j], mid)))
                kept.Add(e);
        }

        // 4. Walk the survivors, taking the sharpest right turn at every
        // point.
        var corners = new HashSet<int>(rings.SelectMany(l => l.Corners).Select(Add));
        // Edge is a record, so value equality would merge two edges with the same From, To, Rise
        // and Owner; sets of edges here compare by reference so every split piece is tracked on
        // its own.
        var keptSet = new HashSet<Edge>(kept, System.Collections.Generic.ReferenceEqualityComparer.Instance);
        // Points that are no ring corner, and the end points of dropped
        // edges, may be cleaned out of straight runs.
        var loose = new HashSet<int>(Enumerable.Range(0, points.Count).Where(i => !corners.Contains(i)));
        foreach (var e in all.Where(o => !keptSet.Contains(o)))
        { loose.Add(e.From); loose.Add(e.To); }
        var outgoing = kept.GroupBy(e => e.From).ToDictionary(g => g.Key, g => g.ToList());
        // Reference equality for the same reason: each walked edge is consumed exactly once, even
        // if a value-equal copy exists.
        var used = new HashSet<Edge>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        var outers = new List<Loop>();
        var holes = new List<Loop>();
        foreach (var start in kept)
        {
            if (used.Contains(start)) continue;
            var walk = new List<Edge>();
            var e = start;
            while (true)
            {
                used.Add(e); walk.Add(e);
                // The walk closes only on returning to the start edge's From point, not at any
                // earlier repeated point.
                if (e.To == start.From) break;
                var dirIn = Tangent(e, points, atEnd: true);
                // Only unused edges leaving this point are candidates; an empty or missing list
                // makes the walk fail.
                var next = outgoing.GetValueOrDefault(e.To)?.Where(o => !used.Contains(o))
                    .OrderBy(o =>
                    {
                        var dirOut = Tangent(o, points, atEnd: false);
                        // Atan2 of cross and dot gives the signed turn from the incoming
                        // direction, in (-pi, pi]. Ascending order puts the sharpest right turn
                        // first: a right angle scores -pi/2, straight ahead 0, a left angle +pi/2.
                        return System.Math.Atan2(Vec2.Cross(dirIn, dirOut), Vec2.Dot(dirIn, dirOut));
                    }).FirstOrDefault();
                // A dead end means the survivors do not form closed rings, and the whole union
                // gives up with null.
                if (next == null) return null;
                e = next;
            }
            var ring = Clean(walk, points, loose);
            // A ring of only two corners is kept when it has bulges, since two arcs can still
            // enclose area.
            if (ring.Corners.Count < 3 && !(ring.Rises != null && ring.Corners.Count >= 2)) continue;

            // Sense by the same chord-based SignedArea as the input rings:
            // positive is CCW.
            var signed = ArcOutline.SignedArea(ring.Corners, ring.Rises);
            if (System.Math.Abs(signed) < 1e-9) continue;
            (signed > 0 ? outers : holes).Add(ring);
        }
        return new Result(outers, holes);
    }

    private static Vec2 Tangent(Edge e, List<Vec2> points, bool atEnd)
    {
        var curve = new PathCurve(points[e.From], points[e.To], e.Rise);
        var length = curve.Length;
        // The tangent is sampled over at most 1e-3 or a quarter of the edge, so short edges still
        // give a direction. An edge of length 0.002 is sampled over 0.0005.
        double tA = atEnd ? System.Math.Max(0, length - System.Math.Min(1e-3, length / 4)) : 0;
        double tB = atEnd ? length : System.Math.Min(1e-3, length / 4);
        return (curve.PointAt(tB) - curve.PointAt(tA)).Normalized();
    }

    private static Loop Clean(List<Edge> walk, List<Vec2> points, HashSet<int> loose)
    {
        var idx = walk.Select(e => e.From).ToList();
        var corners = idx.Select(i => points[i]).ToList();
        var rises = walk.Select(e => e.Rise).ToList();
        bool removed = true;
        // Cleaning stops at three corners so a ring never drops below a polygon.
        while (removed && corners.Count > 3)
        {
            removed = false;
            for (int i = 0; i < corners.Count && corners.Count > 3; i++)
            {
                var prev = corners[(i + corners.Count - 1) % corners.Count];
                var next = corners[(i + 1) % corners.Count];
                var prevRise = rises[(i + corners.Count - 1) % corners.Count];
                // A point is removed only when both adjoining edges are straight, the point is
                // loose, and it lies within Eps of the chord from its neighbours. Real ring
                // corners are never removed.
                if (prevRise == 0 && rises[i] == 0 && loose.Contains(idx[i])
                    && Polyline2.SegmentDistance(corners[i], prev, next) <= Eps)
                {
                    corners.RemoveAt(i); rises.RemoveAt(i); idx.RemoveAt(i);
                    removed = true;
                    // Removing shifts later indices, so the scan restarts from the beginning.
                    break;   // indices shifted: rescan
                }
            }
        }
        return new Loop(corners, rises.Any(x => x != 0) ? rises.ToArray() : null);
    }

    /// <summary>Proper crossing of AB and PQ (interiors only), or null;
    /// parallel segments give null.</summary>
    private static Vec2? Crossing(Vec2 a, Vec2 b, Vec2 p, Vec2 q)
    {
        var d1 = b - a; var d2 = q - p;
        var cross = Vec2.Cross(d1, d2);
        // The parallel test scales with both lengths, so long and short segments are judged alike.
        if (System.Math.Abs(cross) < 1e-12 * System.Math.Max(1, d1.Length * d2.Length)) return null;
        var t = Vec2.Cross(p - a, d2) / cross;
        var s = Vec2.Cross(p - a, d1) / cross;
        // Strict interior: a crossing AT either endpoint is not split at.
        return t > 0 && t < 1 && s > 0 && s < 1 ? a + d1 * t : null;
    }

    /// <summary>Whether a run of chords crosses a ring, or touches it other
    /// than at the run's own end points.</summary>
    private static bool Near(List<Vec2> run, IReadOnlyList<Vec2> ring, Vec2 start, Vec2 end)
    {
        bool AtEnd(Vec2 x) => (x - start).Length <= Eps || (x - end).Length <= Eps;
        for (int i = 0; i + 1 < run.Count; i++)
            for (int j = 0; j < ring.Count; j++)
            {
                var (p, q) = (ring[j], ring[(j + 1) % ring.Count]);
                if (Crossing(run[i], run[i + 1], p, q) != null) return true;
                if (!AtEnd(p) && Polyline2.SegmentDistance(p, run[i], run[i + 1]) <= Eps) return true;
                // The first run point is the arc's own start, which may legitimately touch the
                // other ring, so it is skipped.
                if (i > 0 && Polyline2.SegmentDistance(run[i], p, q) <= Eps) return true;
            }
        return false;
    }

    internal static bool Close(double x, double y) => System.Math.Abs(x - y) <= Eps;

    /// <summary>A directed edge between two point indices, with its arc
    /// bulge and the ring it came from.</summary>
    private sealed record Edge(int From, int To, double Rise, int Owner);
}
