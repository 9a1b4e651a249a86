using System.Runtime.InteropServices;

namespace Zensaren.Geometry;

public static class Triangulator
{
    private static double Cross2(Vec2 a, Vec2 b, Vec2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    /// <summary>
    /// The &gt;= tests count the edges as inside, and they expect a counter-clockwise triangle.
    /// </summary>
    private static bool InTriangle(Vec2 a, Vec2 b, Vec2 c, Vec2 p) =>
        Cross2(a, b, p) >= 0 && Cross2(b, c, p) >= 0 && Cross2(c, a, p) >= 0;

    /// <summary>
    /// Compares each axis separately against tol, which is a box test rather than a distance test.
    /// </summary>
    private static bool Same(Vec2 a, Vec2 b, double tol) => Math.Abs(a.X - b.X) <= tol && Math.Abs(a.Y - b.Y) <= tol;

    private static int[] OrderBy(double[] key)
    {
        var order = new int[key.Length];
        for (int i = 0; i < order.Length; i++) order[i] = i;
        Array.Sort(order, (x, y) =>
        {
            int c = key[x].CompareTo(key[y]);
            // Ties go by index, so an equal key keeps its original order and the result is
            // deterministic.
            return c != 0 ? c : x.CompareTo(y);
        });
        return order;
    }

    // Morton code of a point: its place in the box, scaled to 15 bits per axis, with the bits interleaved.
    private static int ZOrder(double x, double y, double minX, double minY, double scale)
    {
        int Spread(double t)
        {
            // 15 bits per axis means two spread values interleave into 30 bits and never reach the
            // sign bit of an int.
            int v = (int)Math.Clamp(t, 0, 32767);
            v = (v | v << 8) & 0x00FF00FF;
            v = (v | v << 4) & 0x0F0F0F0F;
            v = (v | v << 2) & 0x33333333;
            return (v | v << 1) & 0x55555555;
        }
        return Spread((x - minX) * scale) | Spread((y - minY) * scale) << 1;
    }

    // The face exists only once it is planar, so its boundary lies in a plane: that plane becomes the
    // frame the triangulation runs in, the points are carried into it, and the triangles are mapped back.
    public static List<(int A, int B, int C)> Face(
        IReadOnlyList<Vec3> points, int[] outer, int[][] holes, Vec3 normal, double tol = 1e-14)
    {
        // A face with fewer than three boundary points has no area and gives no triangles.
        if (outer.Length < 3) return [];
        var (u, v) = VecMath.PlaneBasis(normal);
        var flat = new Flat(points, u, v);

        // Fixed rotation, not data-dependent: the same boundary is always wound the same way, so the
        // triangulation is reproducible and the holes always point against the outer ring.
        var current = Wound(outer, flat, clockwise: false);
        var holePlanar = new List<Loop>();
        var holeMinX = new List<double>();
        foreach (int[] hole in holes ?? [])
        {
            // A hole of fewer than three points encloses nothing and is skipped.
            if (hole.Length < 3) continue;
            var ring = Wound(hole, flat, clockwise: true);
            holePlanar.Add(ring);
            double min = ring.Pos[0].X;
            for (int i = 1; i < ring.Pos.Count; i++) min = Math.Min(min, ring.Pos[i].X);
            holeMinX.Add(min);
        }

        // Join the holes in the order of their leftmost point, the leftmost first; the holes not yet
        // joined still count as walls a bridge must not cross.
        var ordered = new List<Loop>(holePlanar.Count);
        foreach (int i in OrderBy(holeMinX.ToArray()))
            ordered.Add(holePlanar[i]);
        for (int i = 0; i < ordered.Count; i++)
        {
            var joined = BridgeHole(current, ordered[i], ordered.GetRange(i + 1, ordered.Count - i - 1));
            if (joined is not null) current = joined;
        }
        return EarClip(current, tol);
    }

    /// <summary>
    /// Same as Corner inside EarClip, but reads the arrays from a RingLinks.
    /// </summary>
    private static double CornerAt(int k, ref RingLinks links) => Cross2(links.pos[links.prev[k]], links.pos[k], links.pos[links.next[k]]);

    [StructLayout(LayoutKind.Auto)]
    private struct RingLinks

    {
        public int[] next;
        public int[] prev;
        public bool hashed;
        public int[] prevZ;
        public int[] nextZ;
        public Vec2[] pos;
        public double tol;
        public bool relaxed;
        public double minX;
        public double minY;
        public double scale;
        public int[] z;
    }
    private static List<(int A, int B, int C)> EarClip(Loop ring, double tol)
    {
        int n = ring.Ids.Count;
        var triangles = new List<(int, int, int)>(Math.Max(0, n - 2));
        if (n < 3) return triangles;

        var local = new List<(int A, int B, int C)>(Math.Max(0, n - 2));

        // Index links rather than linked nodes the way a doubly linked list is usually written: the
        // vertices live in two arrays, and a node with object references would put a pointer in each
        // slot and a collector behind every pointer.
        int[] prev = new int[n], next = new int[n];
        for (int i = 0; i < n; i++) { prev[i] = i == 0 ? n - 1 : i - 1; next[i] = i == n - 1 ? 0 : i + 1; }

        Vec2[] pos = ring.Pos.ToArray();
        // Rings of more than 80 vertices use the z-order index; smaller rings scan the whole ring,
        // which costs less.
        bool hashed = n > 80;
        int[] z = [], prevZ = [], nextZ = [];
        double minX = 0, minY = 0, scale = 0;
        if (hashed)
        {
            // The space is fixed while the triangles are cut: the bounding box of the ring in the
            // plane, one bit range per axis.
            double maxX = pos[0].X, maxY = pos[0].Y;
            minX = maxX; minY = maxY;
            for (int i = 1; i < n; i++)
            {
                var p = pos[i];
                if (p.X < minX) minX = p.X; else if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; else if (p.Y > maxY) maxY = p.Y;
            }
            double grid = Math.Max(maxX - minX, maxY - minY);
            // The larger side maps onto the full 15-bit range, keeping both axes on one scale. A
            // ring of one point gets scale 0, so every code is 0.
            scale = grid > 0 ? 32767.0 / grid : 0;

            // Each vertex gets its Morton code, and the vertices are linked in code order as well as
            // along the ring, so a range of codes holds the vertices near a place.
            z = new int[n];
            var idx = new int[n];
            var keys = new int[n];
            for (int i = 0; i < n; i++) { z[i] = ZOrder(pos[i].X, pos[i].Y, minX, minY, scale); idx[i] = i; keys[i] = z[i]; }
            // Sorting keys and idx together gives the vertex order by code.
            Array.Sort(keys, idx);
            prevZ = new int[n]; nextZ = new int[n];
            for (int k = 0; k < n; k++)
            {
                // -1 marks the two ends of the z-order chain. That chain does not wrap, unlike the
                // ring.
                prevZ[idx[k]] = k == 0 ? -1 : idx[k - 1];
                nextZ[idx[k]] = k == n - 1 ? -1 : idx[k + 1];
            }
        }
        bool relaxed = false;

        // Cutting a vertex out unlinks it from the ring and, when hashed, from the z-order.
        void Remove(int at)
        {
            next[prev[at]] = next[at];
            prev[next[at]] = prev[at];
            if (!hashed) return;
            if (prevZ[at] >= 0) nextZ[prevZ[at]] = nextZ[at];
            if (nextZ[at] >= 0) prevZ[nextZ[at]] = prevZ[at];
        }

        // The cross of the two walls at a vertex: positive is a convex corner.
        double Corner(int k) => Cross2(pos[prev[k]], pos[k], pos[next[k]]);

        // Does the vertex at k keep a-b-c from being an ear? A vertex on one of the corners does not;
        // one inside the triangle does unless its own corner is convex, and one lying on the side c-a
        // does unless its corner is convex.
        bool Blocks(int k, int a, int b, int c, double x0, double x1, double y0, double y1)
        {
            if (k == a || k == b || k == c) return false;
            var p = pos[k];
            if (p.X < x0 || p.X > x1 || p.Y < y0 || p.Y > y1) return false;
            var A = pos[a]; var B = pos[b]; var C = pos[c];
            if (Same(p, A, tol) || Same(p, B, tol) || Same(p, C, tol)) return false;

            double size = x1 - x0 + (y1 - y0);
            // The band grows with the square of the box size, so it scales like the cross products
            // it is compared with.
            double band = 1e-12 * size * size;
            // A reflex or flat vertex inside the triangle blocks; a convex one does not, within
            // the tolerance.
            if (InTriangle(A, B, C, p)) return Corner(k) <= Math.Max(tol, band);
            // The side c-a is the new edge left behind by the cut. Where a bridge runs twice
            // through the same points, a reflex vertex lying on it would be cut across. The
            // relaxed pass uses the absolute corner, so only a vertex that is flat there blocks.
            return (relaxed ? Math.Abs(Corner(k)) : Corner(k)) <= band
                && Math.Abs(Cross2(C, A, p)) <= band
                && Vec2.Dot(p - C, A - C) > 0
                && Vec2.Dot(p - A, C - A) > 0;
        }

        bool IsEar(int i)
        {
            int a = prev[i], b = i, c = next[i];

            // A clockwise corner is where a triangle would swallow the hole or dent outside the outline.
            if (Cross2(pos[a], pos[b], pos[c]) <= tol) return false;

            double ax = pos[a].X, ay = pos[a].Y, bx = pos[b].X, by = pos[b].Y, cx = pos[c].X, cy = pos[c].Y;
            double x0 = Math.Min(ax, Math.Min(bx, cx)), x1 = Math.Max(ax, Math.Max(bx, cx));
            double y0 = Math.Min(ay, Math.Min(by, cy)), y1 = Math.Max(ay, Math.Max(by, cy));

            // Widen the pruning box a little so a vertex coincident with a corner is still a candidate;
            // the exact test after it decides, this only narrows the search.
            double eps = 1e-9 * (x1 - x0 + (y1 - y0));
            x0 -= eps; x1 += eps; y0 -= eps; y1 += eps;

            if (!hashed)
            {
                // The walk starts after c and stops before a, so the triangle's own corners are
                // never tested.
                for (int j = next[c]; j != a; j = next[j])
                    if (Blocks(j, a, b, c, x0, x1, y0, y1)) return false;
                return true;
            }

            // Query only this triangle's bounding box.
            int lo = ZOrder(x0 - tol, y0 - tol, minX, minY, scale);
            int hi = ZOrder(x1 + tol, y1 + tol, minX, minY, scale);

            for (int j = nextZ[i]; j >= 0 && z[j] <= hi; j = nextZ[j])
                if (Blocks(j, a, b, c, x0, x1, y0, y1)) return false;
            for (int j = prevZ[i]; j >= 0 && z[j] >= lo; j = prevZ[j])
                if (Blocks(j, a, b, c, x0, x1, y0, y1)) return false;

            return true;
        }

        int left = n, at = 0, stop = 0;

        while (left > 3)
        {
            if (IsEar(at))
            {
                int p = prev[at], nextAt = next[at];
                local.Add((p, at, nextAt));
                Remove(at);
                left--;
                // The search restarts two vertices past the cut, and stop resets so a full pass is
                // counted from there.
                at = stop = next[nextAt];
                relaxed = false;
                continue;
            }

            at = next[at];
            if (at != stop) continue;

            // No ear found in a whole pass. Relax the Blocks test for one more pass; if even that
            // finds nothing, cut at the vertex with the most convex corner.
            if (!relaxed) { relaxed = true; continue; }

            relaxed = false;
            int best = at; double bestCorner = double.NegativeInfinity;
            int k = at;
            // When no ear is found even in relaxed mode, the cut falls on the largest corner
            // value. It can be reflex, but the loop always shrinks, so the clipping always ends.
            do { double c = Corner(k); if (c > bestCorner) { bestCorner = c; best = k; } k = next[k]; } while (k != at);
            int afterBest = next[best];
            local.Add((prev[best], best, afterBest));
            Remove(best);
            left--;
            at = stop = afterBest;
        }

        // The last three linked vertices form the final triangle.
        if (left == 3) local.Add((prev[at], at, next[at]));
        foreach (var t in local)
        {
            // A triangle of no area changes neither area nor edges, so it is dropped.
            if (Math.Abs(Cross2(pos[t.A], pos[t.B], pos[t.C])) > tol)
                triangles.Add((ring.Ids[t.A], ring.Ids[t.B], ring.Ids[t.C]));
        }
        return triangles;
    }

    // Do ab and cd cross? A touch or a shared endpoint is not a cross.
    private static bool Crosses(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
    {
        double d1 = Cross2(c, d, a), d2 = Cross2(c, d, b);
        double d3 = Cross2(a, b, c), d4 = Cross2(a, b, d);
        if (Math.Abs(d1) <= 1e-12 && Math.Abs(d2) <= 1e-12)
        {
            // They lie on one line, and then only overlapping ground is a cross.
            var dir = b - a;
            double len = Vec2.Dot(dir, dir);
            // A degenerate ab has no direction to project onto.
            if (len < 1e-12) return false;
            double t1 = Vec2.Dot(c - a, dir) / len, t2 = Vec2.Dot(d - a, dir) / len;
            // The overlap comes from the parameters of c and d along ab, clamped to [0,1]. A
            // length above 1e-9 counts as a cross, so a shared end point alone does not.
            return Math.Min(1, Math.Max(t1, t2)) - Math.Max(0, Math.Min(t1, t2)) > 1e-9;
        }
        return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12))
            && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
    }

    /// <summary>
    /// A ring as point ids together with their places in the plane.
    /// </summary>
    private sealed record Loop(List<int> Ids, List<Vec2> Pos);

    /// <summary>
    /// A face's points in the plane of the face, with each one projected once.
    /// </summary>
    private sealed class Flat(IReadOnlyList<Vec3> points, Vec3 u, Vec3 v)
    {
        private readonly Dictionary<int, int> index = [];
        private readonly List<Vec2> flat = [];
        public Vec2 At(int id)
        {
            // Each id is projected on its first use and cached after that, so a point shared by
            // several loops is projected only once.
            if (!index.TryGetValue(id, out int at)) { at = flat.Count; flat.Add(VecMath.Project(points[id], u, v)); index[id] = at; }
            return flat[at];
        }
        public Vec2[] Of(IReadOnlyList<int> ids)
        {
            var xy = new Vec2[ids.Count];
            for (int i = 0; i < xy.Length; i++) xy[i] = At(ids[i]);
            return xy;
        }
    }

    private static Loop Wound(int[] loop, Flat flat, bool? clockwise)
    {
        var ids = new List<int>(loop);
        var pos = new List<Vec2>(flat.Of(loop));
        // SignedArea is positive for counter-clockwise. A ring already in the requested direction
        // is kept, and a zero-area ring is never reversed.
        if ((clockwise == true ? Polygon2.SignedArea([.. pos]) > 0 : Polygon2.SignedArea([.. pos]) < 0))
        { ids.Reverse(); pos.Reverse(); }
        return new Loop(ids, pos);
    }

    private static Loop? BridgeHole(Loop outer, Loop hole, List<Loop> waiting)
    {
        int start = 0;
        for (int i = 1; i < hole.Pos.Count; i++)
        {
            var p = hole.Pos[i]; var left = hole.Pos[start];
            // The leftmost point wins, with the lower Y breaking ties, so the same hole always
            // bridges from the same point.
            if (p.X < left.X || (p.X == left.X && p.Y < left.Y)) start = i;
        }
        var m = hole.Pos[start];
        var ringPoly = outer.Pos.ToArray();

        // Every boundary as the segments the crossing test walks: the outer ring, this hole and every
        // hole still waiting to be joined.
        int edges = outer.Pos.Count + hole.Pos.Count;
        foreach (var other in waiting) edges += other.Pos.Count;
        var from = new Vec2[edges]; var to = new Vec2[edges]; int k = 0;
        // Each loop is closed: its last point gets an edge back to its first.
        void Along(List<Vec2> loop) { for (int i = 0; i < loop.Count; i++) { from[k] = loop[i]; to[k] = loop[i + 1 == loop.Count ? 0 : i + 1]; k++; } }
        Along(outer.Pos); Along(hole.Pos);
        foreach (var other in waiting) Along(other.Pos);

        // Their boxes, so a candidate is checked only against the edges it could touch.
        var ex0 = new double[edges]; var ex1 = new double[edges]; var ey0 = new double[edges]; var ey1 = new double[edges];
        for (int e = 0; e < edges; e++)
        {
            ex0[e] = Math.Min(from[e].X, to[e].X); ex1[e] = Math.Max(from[e].X, to[e].X);
            ey0[e] = Math.Min(from[e].Y, to[e].Y); ey1[e] = Math.Max(from[e].Y, to[e].Y);
        }

        // The waiting holes' planar points, the same for every bridge, so they are made once
        // rather than once per candidate.
        Vec2[][]? waitingPolys = null;

        Func<Vec2, bool> clear = c =>
        {
            // The 1e-9 margin keeps edges that only touch the bridge's box as candidates; Crosses and
            // the corner test make the final decision.
            double x0 = Math.Min(m.X, c.X) - 1e-9, x1 = Math.Max(m.X, c.X) + 1e-9;
            double y0 = Math.Min(m.Y, c.Y) - 1e-9, y1 = Math.Max(m.Y, c.Y) + 1e-9;
            for (int e = 0; e < edges; e++)
                if (ex1[e] >= x0 && ex0[e] <= x1 && ey1[e] >= y0 && ey0[e] <= y1 && (Crosses(m, c, from[e], to[e])
                    // A bridge that runs through a ring corner other than its own two ends is not clear either.
                    || Math.Abs(Cross2(m, c, from[e])) <= 1e-12 && Vec2.Dot(from[e] - m, c - m) > 1e-12 && Vec2.Dot(from[e] - c, m - c) > 1e-12)) return false;

            // The bridge's middle must lie inside the outer ring and outside every hole still waiting.
            var mid = (m + c) * 0.5;
            if (!Polygon2.Contains(ringPoly, mid)) return false;

            // Built lazily, only when a candidate gets past the edge test.
            waitingPolys ??= waiting.Select(w => w.Pos.ToArray()).ToArray();
            foreach (var o in waitingPolys)
                if (Polygon2.Contains(o, mid)) return false;

            return true;
        };

        var n = ringPoly.Length;
        var dist = new double[n];
        double minDist = double.PositiveInfinity, maxDist = 0;
        for (int i = 0; i < n; i++)
        {
            dist[i] = (ringPoly[i] - m).Length;
            if (dist[i] > 1e-12 && dist[i] < minDist) minDist = dist[i];
            if (dist[i] > maxDist) maxDist = dist[i];
        }
        int best = -1;
        List<int> ids;
        List<Vec2> pos;
        void Add(int id, Vec2 p) { ids.Add(id); pos.Add(p); }

        // Candidates in bands of doubling distance, the nearest first.
        int Dist(int x, int y) { int c = dist[x].CompareTo(dist[y]); return c != 0 ? c : x.CompareTo(y); }
        var searchOrder = new List<int>();
        // Bands double from twice the nearest distance: with minDist 1 they are (0,2], (2,4],
        // (4,8] and so on, until a bridgehead is found or maxDist is passed. If every ring vertex
        // coincides with m, minDist stays infinite and no band runs.
        for (double lo = 0, hi = minDist * 2; best < 0 && lo < maxDist && !double.IsInfinity(minDist); lo = hi, hi *= 2)
        {
            searchOrder.Clear();
            // Vertices sitting on m itself are skipped, since a bridge of zero length would join
            // nothing.
            for (int i = 0; i < n; i++) if (dist[i] > 1e-12 && dist[i] > lo && dist[i] <= hi) searchOrder.Add(i);
            searchOrder.Sort(Dist);
            foreach (int i in searchOrder)
            {
                var p = ringPoly[i];
                var a = ringPoly[(i - 1 + n) % n]; var c = ringPoly[(i + 1) % n];

                // The hole's point must lie on the inner side of the corner at the vertex.
                bool inside = Cross2(a, p, c) >= 0
                    ? Cross2(a, p, m) >= 0 && Cross2(p, c, m) >= 0
                    : Cross2(a, p, m) >= 0 || Cross2(p, c, m) >= 0;
                if (!inside) continue;
                if (!clear(p)) continue;

                best = i; break;
            }
        }
        // With no clear bridge the hole is dropped from the result, and Face keeps the ring it
        // had.
        if (best < 0) return null;

        // The ring runs to the bridgehead, round the hole from its leftmost point and back to it,
        // then on from the bridgehead.
        ids = new List<int>(n + hole.Pos.Count + 2); pos = new List<Vec2>(n + hole.Pos.Count + 2);
        for (int i = 0; i <= best; i++) Add(outer.Ids[i], ringPoly[i]);

        for (int i = 0; i < hole.Pos.Count; i++)
        {
            int h = (start + i) % hole.Pos.Count;
            Add(hole.Ids[h], hole.Pos[h]);
        }
        // Closing back on the hole's leftmost point gives the return side of the bridge; the two
        // bridge edges lie on one line but run opposite ways.
        Add(hole.Ids[start], hole.Pos[start]);
        // Starting at best again repeats the bridgehead, so the ring walks the bridge twice, once
        // each way, and the hole's leftmost point was added twice just before. The joined ring has
        // n + holeCount + 2 vertices.
        for (int i = best; i < n; i++) Add(outer.Ids[i], ringPoly[i]);
        return new Loop(ids, pos);
    }
}
