namespace Zensaren.Geometry;

/// <summary>
/// Sketches as planar graphs of segments. Authors draw regions by crossing strokes, not only by closing
/// them. This recovers the faces from the segments. It splits every segment at its crossings, drops the
/// dead ends of the resulting endpoint graph, and traces the remaining cycles as face rings.
/// </summary>
public static class SketchRegions
{
    /// <summary>
    /// Every face of the planar graph that the sketch's segments subdivide, traced off the graph itself.
    /// From each directed half-edge, the walk keeps turning rightmost until it closes.
    /// </summary>
    public static System.Collections.Generic.List<System.Collections.Generic.List<Vec2>> Regions(
        System.Collections.Generic.IReadOnlyList<(Vec2 A, Vec2 B)> segments, double tol = 1e-6)
    {
        // Segments no longer than tol are dropped. This keeps len2 nonzero in the projection
        // below.
        var segs = segments.Where(s => (s.B - s.A).Length > tol).ToList();

        // Vertices: every segment's endpoints plus every interior point where two segments cross.
        var verts = new System.Collections.Generic.List<Vec2>();
        int Node(Vec2 q)
        {
            // This is a linear scan, so building vertices is quadratic in their count. A point
            // within tol of an earlier vertex reuses that vertex, which is how crossings at a
            // shared point merge.
            for (int i = 0; i < verts.Count; i++) if ((verts[i] - q).Length <= tol) return i;
            verts.Add(q);
            return verts.Count - 1;
        }

        // Split each segment into edges at its own endpoints and at every crossing.
        var edges = new System.Collections.Generic.HashSet<(int, int)>();
        for (int i = 0; i < segs.Count; i++)
        {
            var s = segs[i];
            var d = s.B - s.A;
            double len2 = d.X * d.X + d.Y * d.Y;
            var ts = new System.Collections.Generic.List<double> { 0, 1 };
            for (int j = 0; j < segs.Count; j++)
            {
                if (j == i) continue;
                var o = segs[j];
                // The other segment's endpoints landing in this one's interior.
                foreach (var q in new[] { o.A, o.B })
                {
                    // t is q projected onto this segment, with 0 at A and 1 at B. For A=(0,0),
                    // B=(2,0) and q=(1,0.0000001), t is 0.5.
                    double t = ((q.X - s.A.X) * d.X + (q.Y - s.A.Y) * d.Y) / len2;
                    if (t > 0 && t < 1 && (s.A + d * t - q).Length <= tol) ts.Add(t);
                }
                // Proper crossings.
                var e = o.B - o.A;
                double den = d.X * e.Y - d.Y * e.X;
                // Parallel or collinear pairs have no single crossing. Collinear overlaps are
                // still split by the endpoint test above.
                if (System.Math.Abs(den) < 1e-15) continue;
                var w = o.A - s.A;
                double t2 = (w.X * e.Y - w.Y * e.X) / den;
                double u2 = (w.X * d.Y - w.Y * d.X) / den;
                // The tolerances on u2 let a crossing that lands at the other segment's endpoint
                // still count. The strict test on t2 leaves this segment's own endpoints to the 0
                // and 1 already in ts.
                if (t2 > 0 && t2 < 1 && u2 >= -1e-9 && u2 <= 1 + 1e-9) ts.Add(t2);
            }
            ts.Sort();
            var nodes = ts.Select(t => Node(s.A + d * t)).ToList();
            for (int k = 0; k + 1 < nodes.Count; k++)
                if (nodes[k] != nodes[k + 1])
                    edges.Add(nodes[k] < nodes[k + 1] ? (nodes[k], nodes[k + 1]) : (nodes[k + 1], nodes[k]));
        }

        // The planar graph's adjacency.
        var adj = verts.Select(_ => new System.Collections.Generic.HashSet<int>()).ToList();
        foreach (var (x, y) in edges)
        {
            adj[x].Add(y);
            adj[y].Add(x);
        }

        // Peel off dead ends. A node with a single neighbour bounds no face, and removing it may turn
        // its neighbour into a dead end as well.
        var dangling = new System.Collections.Generic.Queue<int>(Enumerable.Range(0, verts.Count).Where(v => adj[v].Count == 1));
        while (dangling.Count > 0)
        {
            int node = dangling.Dequeue();
            foreach (int next in adj[node].ToList())
            {
                adj[node].Remove(next);
                adj[next].Remove(node);
                // A node whose last edge is removed here is never enqueued again, so each node is
                // peeled at most once.
                if (adj[next].Count == 1) dangling.Enqueue(next);
            }
        }

        // Angular order at each node, computed once: the next-outgoing step of a walk below is then a
        // short scan of the ordering instead of a sort.
        var ordered = adj.Select((n, i) => n.OrderBy(j => System.Math.Atan2(verts[j].Y - verts[i].Y, verts[j].X - verts[i].X)).ToList()).ToList();

        // Trace every face. Start at each directed half-edge that no walk has used yet. At each node,
        // turn rightmost, onto the next edge clockwise about the node. Each half-edge is walked once.
        // Only the counter-clockwise rings are kept as faces.
        var walked = new System.Collections.Generic.HashSet<(int, int)>();
        var faces = new System.Collections.Generic.List<System.Collections.Generic.List<Vec2>>();
        for (int start = 0; start < verts.Count; start++)
            foreach (int second in ordered[start])
            {
                if (walked.Contains((start, second))) continue;
                var ring = new System.Collections.Generic.List<int>();
                int prev = start, cur = second;
                // The loop ends when the next half-edge is already walked, which closes the ring.
                // The guard caps a walk at 100000 steps.
                for (int guard = 0; walked.Add((prev, cur)) && guard++ < 100000; )
                {
                    ring.Add(prev);
                    var at = ordered[cur];
                    int i = at.IndexOf(prev);          // prev is adjacent to cur, so this isn't -1
                    (prev, cur) = (cur, at[(i - 1 + at.Count) % at.Count]);
                }
                // Fewer than three nodes means the walk only bounced along a bridge and back, so
                // it encloses no area.
                if (ring.Count < 3) continue;
                var outline = ring.Select(i => verts[i]).ToList();
                // Only positive signed area is kept. With the rightmost turn each bounded face
                // comes out counter-clockwise, while the outer boundary of each component comes
                // out clockwise and is dropped.
                if (Polygon2.SignedArea(outline) > 1e-12) faces.Add(outline);
            }
        return faces;
    }

    /// <summary>
    /// Returns the smallest-area face that contains p, or null when no face contains it.
    /// </summary>
    public static System.Collections.Generic.List<Vec2>? RegionAt(
        System.Collections.Generic.IReadOnlyList<(Vec2 A, Vec2 B)> segments, Vec2 p, double tol = 1e-6) =>
            Regions(segments, tol).Where(r => Polygon2.Contains(r, p)).OrderBy(r => System.Math.Abs(Polygon2.SignedArea(r))).FirstOrDefault();
}
