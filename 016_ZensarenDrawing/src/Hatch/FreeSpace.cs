using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>
/// The free space between material areas: the boundary loops of the areas'
/// union, and for a point outside the material, the smallest loop around it
/// together with the holes that lie within it.
/// </summary>
public sealed class FreeSpace
{
    /// <summary>
    /// Snap is both the weld grid for vertices and the distance tolerance in all tests. Side, 20 ×
    /// Snap, is how far the probes step off an edge, so they land clear of the weld tolerance.
    /// </summary>
    private const double Snap = 1e-6, Side = 2e-5;
    private readonly List<Area> _areas = [];
    private readonly List<Loop> _loops = [];
    private readonly Dictionary<(long, long), int> _index = [];
    private readonly List<Vec2> _vertices = [];
    private FreeSpace() { }

    public IEnumerable<IReadOnlyList<Vec2>> Loops => _loops.Select(l => l.Pts);

    public static FreeSpace Of(IEnumerable<IReadOnlyList<IReadOnlyList<Vec2>>> areas)
    {
        var a = new FreeSpace();
        foreach (var e in areas)
        {
            // Rings with fewer than three points are dropped. An area left with no rings is
            // skipped entirely.
            var rings = e.Where(r => r.Count >= 3).Select(r => r.ToArray()).ToArray();
            if (rings.Length == 0) continue;
            var all = rings.SelectMany(r => r).ToList();
            a._areas.Add(new(rings, all.Min(p => p.X), all.Min(p => p.Y), all.Max(p => p.X), all.Max(p => p.Y)));
        }
        a.Build();
        return a;
    }

    /// <summary>
    /// Is this point outline material. Area by area: the point is material
    /// when it lies inside the rings of any one area.
    /// </summary>
    public bool InMaterial(Vec2 p)
    {
        foreach (var a in _areas)
            if (p.X >= a.MinX && p.X <= a.MaxX && p.Y >= a.MinY && p.Y <= a.MaxY
                && Polygon2.Inside(a.Rings, p))
                return true;
        return false;
    }

    public FreeRegion? Around(Vec2 p)
    {
        // This returns null when the point is in material or when no loop encloses it.
        if (InMaterial(p)) return null;
        var loop = Smallest(p);
        if (loop is null) return null;
        // Holes are the negative loops within the outer loop's box whose
        // side probe finds the same smallest loop.
        var holes = new List<IReadOnlyList<Vec2>>();
        foreach (var l in _loops)
        {
            if (l.Signed >= 0) continue;
            // A hole must fit within the outer loop's box, give or take Snap.
            if (l.MinX < loop.MinX - Snap || l.MaxX > loop.MaxX + Snap
                || l.MinY < loop.MinY - Snap || l.MaxY > loop.MaxY + Snap) continue;
            var a = l.Pts[0]; var b = l.Pts[1];
            var dir = (b - a).Normalized();
            // The hole test probes 8e-5 beside the midpoint of the hole's first edge, farther out
            // than Side. The hole counts only if that point's smallest loop is this same outer
            // loop, which rejects holes nested inside another island.
            var mid = (a + b) * 0.5 + dir.Perp * 8e-5;
            if (!ReferenceEquals(Smallest(mid), loop)) continue;
            holes.Add(l.Pts);
        }
        return new(loop.Pts, holes);
    }

    /// <summary>
    /// The localisation rule: a point's region is the SMALLEST positive loop
    /// around it.
    /// </summary>
    private Loop? Smallest(Vec2 p)
    {
        Loop? best = null;
        foreach (var l in _loops)
        {
            if (l.Signed <= 0) continue;
            if (p.X < l.MinX || p.X > l.MaxX || p.Y < l.MinY || p.Y > l.MaxY) continue;
            if (!Polygon2.Contains(l.Pts, p)) continue;
            // Among positive loops that contain the point, the one with the least signed area is
            // the innermost one.
            if (best is null || l.Signed < best.Signed) best = l;
        }
        return best;
    }

    private int Vertex(Vec2 p)
    {
        // The key snaps to a 1e-6 grid. For example, x = 0.0000014 and x = 0.0000006 both round to
        // 1, so they weld into one vertex.
        var k = ((long)Math.Round(p.X / Snap), (long)Math.Round(p.Y / Snap));
        if (_index.TryGetValue(k, out var i)) return i;
        _vertices.Add(p); return _index[k] = _vertices.Count - 1;
    }

    private void Build()
    {
        // Node every segment at every crossing, weld coincident endpoints,
        // and keep exactly the edges with material on one side only.
        // Segments are sorted on x and windowed on box overlap.
        var segs = new List<(Vec2 a, Vec2 b, List<double> cuts)>();
        foreach (var a in _areas)
            foreach (var r in a.Rings)
                for (int i = 0; i < r.Length; i++)
                {
                    var p = r[i]; var q = r[(i + 1) % r.Length];
                    if ((q - p).Length > Snap) segs.Add((p, q, [0.0, 1.0]));
                }
        int[] order = Enumerable.Range(0, segs.Count).OrderBy(i => Math.Min(segs[i].a.X, segs[i].b.X)).ToArray();
        for (int k = 0; k < order.Length; k++)
        {
            int i = order[k]; var (a, b, cuts) = segs[i];
            var hi = Math.Max(a.X, b.X) + Snap;
            var lo = Math.Min(a.Y, b.Y) - Snap; var yhi = Math.Max(a.Y, b.Y) + Snap;
            for (int m = k + 1; m < order.Length; m++)
            {
                int j = order[m]; var (c, d, cutsJ) = segs[j];
                // Segments are visited in order of minimum x. Once a candidate starts right of
                // this segment's maximum x plus Snap, every later one does too.
                if (Math.Min(c.X, d.X) > hi) break;
                if (Math.Max(c.Y, d.Y) < lo || Math.Min(c.Y, d.Y) > yhi) continue;
                Split(a, b, cuts, c, d, cutsJ);
            }
        }

        var seen = new HashSet<(int, int)>();
        foreach (var (a, b, cuts) in segs)
        {
            cuts.Sort();
            int prev = Vertex(a);
            foreach (var t in cuts.Skip(1))
            {
                int cur = Vertex(a + (b - a) * t);
                // Edges are stored undirected with the smaller index first. An edge shared by two
                // areas, or repeated, is therefore kept only once.
                if (cur != prev) seen.Add(prev < cur ? (prev, cur) : (cur, prev));
                prev = cur;
            }
        }
        // Directed adjacency with inside on one side only.
        var adj = new Dictionary<int, List<int>>();
        foreach (var (u, v) in seen)
        {
            var p = _vertices[u]; var q = _vertices[v];
            var dir = (q - p).Normalized();
            var mid = (p + q) * 0.5;
            // This probes both sides of the edge. An edge with material on both sides or on
            // neither side is interior or stray and is dropped.
            bool wl = InMaterial(mid + dir.Perp * Side), wr = InMaterial(mid - dir.Perp * Side);
            if (wl == wr) continue;
            // Each edge is directed so that the material lies on its right.
            var (from, to) = wl ? (v, u) : (u, v);
            (adj.TryGetValue(from, out var l) ? l : adj[from] = []).Add(to);
        }
        // Trace boundary loops, always taking the sharpest turn; no directed
        // edge is walked twice.
        var used = new HashSet<(int, int)>();
        foreach (var (st, nexts) in adj)
        foreach (var st2 in nexts)
        {
            if (used.Contains((st, st2))) continue;
            var pts = new List<Vec2> { _vertices[st] };
            int cur = st, next = st2;
            used.Add((cur, next));
            bool closed = false;
            // This caps the walk so a malformed graph cannot loop forever.
            for (int step = 0; step < 1_000_000; step++)
            {
                if (next == st) { closed = true; break; }
                pts.Add(_vertices[next]);
                if (!adj.TryGetValue(next, out var forks)) break;   // dead end: not a closed loop, ignore it
                Vec2 dIn = _vertices[cur] - _vertices[next];
                double angIn = Math.Atan2(dIn.Y, dIn.X);
                int best = -1;
                double bv = double.MaxValue;
                foreach (int w in forks)
                {
                    if (used.Contains((next, w))) continue;
                    Vec2 dOut = _vertices[w] - _vertices[next];
                    double turn = angIn - Math.Atan2(dOut.Y, dOut.X);
                    while (turn <= 1e-12) turn += Math.PI * 2;
                    while (turn > Math.PI * 2 + 1e-12) turn -= Math.PI * 2;
                    if (turn < bv) { bv = turn; best = w; }
                }
                if (best < 0) break;
                used.Add((next, best));
                cur = next;
                next = best;
            }
            if (!closed || pts.Count < 3) continue;
            var clean = Clean(pts);
            if (clean.Length < 3) continue;
            double s = Polygon2.SignedArea([.. clean]);
            // Loops with near-zero area are degenerate slivers and are discarded.
            if (Math.Abs(s) < 1e-10) continue;
            _loops.Add(new(clean, s, clean.Min(p => p.X), clean.Min(p => p.Y), clean.Max(p => p.X), clean.Max(p => p.Y)));
        }
    }

    /// <summary>
    /// Removes every middle vertex that lies on the straight line between its
    /// neighbours, as long as more than three vertices remain.
    /// </summary>
    private static Vec2[] Clean(List<Vec2> pts)
    {
        var p = new List<Vec2>(pts);
        bool ch = true;
        while (ch && p.Count > 3)
        {
            ch = false;
            for (int i = 0; i < p.Count && p.Count > 3; i++)
            {
                var prev = p[(i + p.Count - 1) % p.Count]; var cur = p[i]; var next = p[(i + 1) % p.Count];
                var e = next - prev;
                if (e.Length <= 1e-12) continue;
                // This drops cur only when it is within Snap of the prev–next line and lies
                // between them. A spike that doubles back has a negative dot product and is kept.
                if (Math.Abs(Vec2.Cross(e, cur - prev)) / e.Length < Snap && Vec2.Dot(cur - prev, next - cur) > 0)
                {
                    p.RemoveAt(i); i--; ch = true;
                }
            }
        }
        return p.ToArray();
    }

    /// <summary>
    /// One crossing, exactly: the interior where they cross, and each
    /// parameter that lands on the OTHER segment's end (a T-junction cuts it
    /// there).
    /// </summary>
    private static void Split(Vec2 a, Vec2 b, List<double> ti, Vec2 c, Vec2 d, List<double> tj)
    {
        var d1 = b - a; var d2 = d - c;
        double l1 = d1.Length, l2 = d2.Length;
        void OnSide(Vec2 p, Vec2 s, Vec2 dir, double len, List<double> ts)
        {
            double u = Vec2.Dot(p - s, dir) / (len * len);
            // u·len is the distance along the segment. Points within Snap of either end are
            // already ends and add no cut.
            if (u <= Snap / len || u >= 1 - Snap / len) return;
            if (Math.Abs(Vec2.Cross(dir, p - s)) / len < Snap) ts.Add(u);
        }
        OnSide(c, a, d1, l1, ti); OnSide(d, a, d1, l1, ti);
        OnSide(a, c, d2, l2, tj); OnSide(b, c, d2, l2, tj);
        double det = Vec2.Cross(d1, d2);
        // Parallel or collinear segments have no single crossing. Their overlaps come only from
        // the endpoint checks above.
        if (Math.Abs(det) < 1e-15 * l1 * l2) return;
        var e = c - a;
        double t = Vec2.Cross(e, d2) / det, u2 = Vec2.Cross(e, d1) / det;
        if (t > Snap / l1 && t < 1 - Snap / l1 && u2 > Snap / l2 && u2 < 1 - Snap / l2)
        { ti.Add(t); tj.Add(u2); }
    }

    private sealed record Area(Vec2[][] Rings, double MinX, double MinY, double MaxX, double MaxY);

    private sealed record Loop(Vec2[] Pts, double Signed, double MinX, double MinY, double MaxX, double MaxY);
}
