using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

/// <summary>
/// 2-D triangulation of a planar region, with per-vertex scalar channels.
///
/// Vertices are inserted into the triangle (or edge) that holds them, and the
/// Delaunay property is restored by edge flips using the orient / inCircle
/// predicates. Constrained edges are never flipped.
/// </summary>
public sealed class PlanMesh
{
    /// <summary>
    /// Undirected edge key: the smaller index goes first, so (5, 2) and (2, 5) both map to (2, 5).
    /// </summary>
    static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    public readonly List<Vec2> Points = new();
    public readonly List<double[]> Values = new();
    public readonly List<(int A, int B, int C)> Triangles = new();
    readonly HashSet<(int, int)> _fixed = new();      // constrained (undirected) edges
    readonly int _channels;

    /// <summary>
    /// At least one channel is always kept, so zero or negative requests still give every vertex a
    /// one-element value array.
    /// </summary>
    public PlanMesh(int channels) => _channels = Math.Max(1, channels);

    // ---- construction ------------------------------------------------

    /// <summary>
    /// Conforming triangulation of the region bounded by <paramref name="outline"/>
    /// with <paramref name="holes"/> excluded. Rings are closed polylines; the
    /// holding interior is between them.
    /// </summary>
    public static PlanMesh? Of(IReadOnlyList<Vec2> outline,
        IReadOnlyList<IReadOnlyList<Vec2>>? holes, int channels = 1)
    {
        var pts3 = new List<Vec3>();
        // Each ring's points are appended to one shared list and its indices returned, so the
        // outline and the holes index into the same point array that later becomes Points.
        int[] ring(IReadOnlyList<Vec2> r)
        {
            var idx = new int[r.Count];
            for (int i = 0; i < r.Count; i++) { idx[i] = pts3.Count; pts3.Add(r[i].At(0)); }
            return idx;
        }
        var o = ring(outline);
        var hs = new List<int[]>();
        foreach (var h in holes ?? Array.Empty<IReadOnlyList<Vec2>>())
            if (h.Count >= 3) hs.Add(ring(h));

        // Rings with fewer than three points are skipped above; with no holes left, null is passed
        // rather than an empty array.
        var tris = Triangulator.Face(pts3, o, hs.Count > 0 ? hs.ToArray() : null, Vec3.UnitZ);
        if (tris.Count == 0) return null;

        var m = new PlanMesh(channels);
        foreach (var p in pts3) m.AddPoint(new Vec2(p.X, p.Y));
        foreach (var (a, b, c) in tris)
        {
            // Orient CCW overall (normal is ±Z; flip if needed).
            var t = Orient(m.Points[a], m.Points[b], m.Points[c]) >= 0 ? (a, b, c) : (a, c, b);
            // Degenerate (zero-area) triangles are dropped; the same orientation test decides
            // whether the winding is swapped.
            if (!(Math.Abs(Orient(m.Points[a], m.Points[b], m.Points[c])) < 1e-18)) m.Triangles.Add(t);
        }
        // The outer boundary and the hole boundaries are marked constrained so edge flips never
        // alter the region's outline.
        foreach (var (a, b) in m.BoundaryEdges()) m._fixed.Add(Key(a, b));
        return m;
    }

    int AddPoint(Vec2 p, double[]? values = null)
    {
        Points.Add(p); Values.Add(values ?? new double[_channels]);
        return Points.Count - 1;
    }

    static double Orient(Vec2 a, Vec2 b, Vec2 c) =>
        PlanPredicates.Orient(a.X, a.Y, b.X, b.Y, c.X, c.Y);

    /// <summary>Sum of triangle areas.</summary>
    public double Area => Triangles.Sum(t => Orient(Points[t.A], Points[t.B], Points[t.C]) / 2);

    // ---- topology ----------------------------------------------------

    public List<(int A, int B)> BoundaryEdges()
    {
        var all = new HashSet<(int A, int B)>();
        foreach (var (a, b, c) in Triangles) { all.Add((a, b)); all.Add((b, c)); all.Add((c, a)); }
        // Triangles are stored CCW, so an interior edge appears once in each direction; a directed
        // edge whose reverse is missing lies on the boundary.
        return all.Where(e => !all.Contains((e.B, e.A))).ToList();
    }

    /// <summary>Triangle containing <paramref name="p"/> and its barycentric
    /// coordinates, or null if p is outside the mesh.</summary>
    public (int Triangle, double W1, double W2, double W3)? Locate(Vec2 p, double tol = 1e-9)
    {
        (int, double, double, double)? best = null;
        double bestMin = double.NegativeInfinity;
        for (int i = 0; i < Triangles.Count; i++)
        {
            var (a, b, c) = Triangles[i];
            var (pa, pb, pc) = (Points[a], Points[b], Points[c]);
            double d = Orient(pa, pb, pc);
            // Only CCW triangles with positive area are tested; d is twice the signed area.
            if (d <= 0) continue;
            double w1 = Orient(pb, pc, p) / d, w2 = Orient(pc, pa, p) / d, w3 = 1 - w1 - w2;
            double m = Math.Min(w1, Math.Min(w2, w3));
            // The triangle whose smallest barycentric weight is largest is kept, so a point
            // slightly outside every triangle still resolves to the nearest one.
            if (m > bestMin) { bestMin = m; best = (i, w1, w2, w3); }
        }
        // Acceptance is looser than tol by a factor of 1000: with tol = 1e-9, weights down to
        // -1e-6 are still treated as inside.
        return bestMin >= -tol * 1e3 ? best : null;
    }

    public double[]? ValuesAt(Vec2 p)
    {
        var loc = Locate(p);
        // Points outside the mesh give null instead of an extrapolated value.
        if (loc is not var (t, w1, w2, w3)) return null;
        var (a, b, c) = Triangles[t];
        var v = new double[_channels];
        for (int k = 0; k < _channels; k++)
            v[k] = w1 * Values[a][k] + w2 * Values[b][k] + w3 * Values[c][k];
        return v;
    }

    // ---- insertion ---------------------------------------------------

    /// <summary>Insert a vertex and return its index (or the index of an existing
    /// vertex within <paramref name="snap"/>), or -1 if it lies outside the mesh.
    /// The Delaunay property is restored by edge flips.</summary>
    public int Insert(Vec2 p, double[]? values = null, double snap = 1e-6)
    {
        // Snapping comes first, so inserting near an existing vertex only overwrites its values
        // and never adds a duplicate.
        for (int i = 0; i < Points.Count; i++)
            if ((Points[i] - p).Length <= snap)
            {
                if (values != null) Values[i] = (double[])values.Clone();
                return i;
            }

        // Interpolate before changing anything, so the new vertex carries the
        // value the mesh actually had at that point.
        if (Locate(p) is not { } found) return -1;
        var val = values != null ? (double[])values.Clone() : ValuesAt(p)!;

        var (t0, wa, wb, wc) = found;
        var (ca, cb, cc) = Triangles[t0];
        int v = AddPoint(p, val);

        var dirty = new Stack<(int A, int B)>();
        const double eps = 1e-9;
        // A near-zero weight places the point on the edge opposite that corner, which is then
        // split instead of the triangle.
        var on = wa < eps ? (cb, cc) : wb < eps ? (cc, ca) : wc < eps ? (ca, cb)
                 : ((int, int)?)null;
        if (on is var (e0, e1))
        {
            // Split two triangles sharing the edge, preserving its constraint.
            bool fixEdge = _fixed.Remove(Key(e0, e1));
            // Both halves must keep the constrained flag, or later flips could remove a boundary
            // or segment edge.
            var t = Triangles[t0]; int third = t.A != e0 && t.A != e1 ? t.A : t.B != e0 && t.B != e1 ? t.B : t.C;
            Triangles[t0] = (e0, v, third); Triangles.Add((v, e1, third));
            dirty.Push((e1, third)); dirty.Push((third, e0));
            // The neighbour across the edge holds it reversed (e1, e0); on a boundary edge there
            // is none and only one side is split.
            int t1 = Triangles.FindIndex(x => Has(x, e1, e0));
            if (t1 >= 0)
            {
                int other = Third(Triangles[t1], e0, e1);
                Triangles[t1] = (e1, v, other); Triangles.Add((v, e0, other));
                dirty.Push((e0, other)); dirty.Push((other, e1));
            }
            if (fixEdge) { _fixed.Add(Key(e0, v)); _fixed.Add(Key(v, e1)); }
        }
        else
        {
            // Three-way split of the containing triangle; each new triangle keeps CCW order with v
            // last.
            Triangles[t0] = (ca, cb, v); Triangles.Add((cb, cc, v)); Triangles.Add((cc, ca, v));
            dirty.Push((ca, cb)); dirty.Push((cb, cc)); dirty.Push((cc, ca));
        }

        Legalise(v, dirty);
        return v;
    }

    static bool Has((int A, int B, int C) t, int u, int v)
        => (t.A == u && t.B == v) || (t.B == u && t.C == v) || (t.C == u && t.A == v);

    static int Third((int A, int B, int C) t, int u, int v)
        => t.A != u && t.A != v ? t.A : t.B != u && t.B != v ? t.B : t.C;

    void Legalise(int k, Stack<(int, int)> stack)
    {
        int guard = 0;
        // The guard caps flip iterations at 100000 so that round-off in the predicates cannot
        // cause an endless loop.
        while (stack.Count > 0 && guard++ < 100000)
        {
            var (u, v) = stack.Pop();
            if (_fixed.Contains(Key(u, v))) continue;
            // i1 is the triangle on the new vertex k's side of edge u-v; i2 lies across the edge.
            int i1 = Triangles.FindIndex(x => Has(x, u, v) && Third(x, u, v) == k);
            int i2 = Triangles.FindIndex(x => Has(x, v, u));
            if (i1 < 0 || i2 < 0) continue;
            int near = Third(Triangles[i2], u, v);      // opposite vertex, other side
            // A flip needs the opposite vertex inside the circumcircle and the quad u-k-v-near to
            // be convex (k and near separating u from v), so the new diagonal k-near stays inside
            // it.
            bool flip = InCircle(Points[u], Points[v], Points[k], Points[near])
                        && Orient(Points[k], Points[near], Points[u])
                           * Orient(Points[k], Points[near], Points[v]) < 0;
            if (!flip) continue;
            Triangles[i1] = (u, near, k);
            Triangles[i2] = (near, v, k);
            // After the flip, the two edges facing k are rechecked.
            stack.Push((u, near)); stack.Push((near, v));
        }
    }

    static bool InCircle(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        => PlanPredicates.InCircle(a.X, a.Y, b.X, b.Y, c.X, c.Y, d.X, d.Y);

    // ---- constrained segments and level-set splitting ----------------

    /// <summary>
    /// Force the segment <paramref name="a"/>-<paramref name="b"/> to be present
    /// as a union of triangle edges, by inserting each endpoint, cutting the
    /// triangles the segment crosses, and marking the edges along it as constrained.
    /// </summary>
    public bool InsertSegment(Vec2 a, Vec2 b)
    {
        int ia = Insert(a), ib = Insert(b);
        if (ia < 0 || ib < 0) return false;
        var pa = Points[ia]; var pb = Points[ib];
        var d = pb - pa; double len2 = Vec2.Dot(d, d);
        // Once both endpoints snap to the same vertex the segment is empty and there is nothing to
        // cut.
        if (len2 < 1e-18) return true;

        // Cut the crossed triangles along the segment's line.
        Split(i => Orient(pa, pb, Points[i]) / Math.Sqrt(len2), t =>
        {
            // Triangles that could contain a transverse crossing of the same line.
            var (a1, b1, c1) = Triangles[t];
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (var (p, q) in new[] { (a1, b1), (b1, c1), (c1, a1) })
            {
                double u = Orient(pa, pb, Points[p]), v = Orient(pa, pb, Points[q]);
                // s is the position along a-b: 0 at a and 1 at b.
                void Along(Vec2 w) { double s = Vec2.Dot(w - pa, d) / len2; lo = Math.Min(lo, s); hi = Math.Max(hi, s); }
                if (Math.Abs(u) <= 1e-12 * len2) Along(Points[p]);
                if (u > 1e-12 * len2 && v < -1e-12 * len2 || u < -1e-12 * len2 && v > 1e-12 * len2)
                    Along(Points[p] + (Points[q] - Points[p]) * (u / (u - v)));
            }
            // The chord in the triangle must have nonzero length and overlap the open interval (0,
            // 1) of the segment.
            return hi - lo > 1e-9 && hi > 1e-9 && lo < 1 - 1e-9;
        }, 1e-12);

        // Cut points land on the line, so every edge with both ends on the segment is now part of
        // it and gets marked.
        foreach (var (a1, b1, c1) in Triangles)
            foreach (var (p, q) in new[] { (a1, b1), (b1, c1), (c1, a1) })
                if (OnSegment(Points[p], pa, pb) && OnSegment(Points[q], pa, pb))
                    _fixed.Add(Key(p, q));
        return true;
    }

    static bool OnSegment(Vec2 p, Vec2 a, Vec2 b)
    {
        var d = b - a; double len = d.Length;
        if (len < 1e-12) return (p - a).Length < 1e-9;
        if (Math.Abs(Vec2.Cross(d, p - a)) / len > 1e-7) return false;
        // t is the projection parameter, accepted within [0, 1] plus a 1e-9 slack.
        double t = Vec2.Dot(p - a, d) / (len * len);
        return t > -1e-9 && t < 1 + 1e-9;
    }

    /// <summary>
    /// Cut the mesh at the zero level set of <paramref name="f"/> (indexed by
    /// vertex), inserting interpolated vertices on crossing edges and
    /// re-triangulating only the crossing triangles. Returns the number of
    /// vertices added.
    /// </summary>
    public int Split(Func<int, double> f, Func<int, bool>? which = null, double tol = 1e-12)
    {
        var fv = new List<double>(Points.Count);
        for (int i = 0; i < Points.Count; i++) fv.Add(f(i));
        // Values within tol of zero count as on the level set, so an edge reaching such a vertex
        // is never cut.
        int Sign(int i) => fv[i] > tol ? 1 : fv[i] < -tol ? -1 : 0;

        var cut = new Dictionary<(int, int), int>();
        int added = 0;

        // Cuts are cached by undirected edge, so the two triangles sharing an edge reuse one new
        // vertex.
        int Cut(int p, int q)
        {
            var key = Key(p, q);
            if (cut.TryGetValue(key, out int m)) return m;
            // Linear zero crossing: with fv[p] = 2 and fv[q] = -1, s = 2/3 of the way from p to q.
            double s = fv[p] / (fv[p] - fv[q]);
            var val = new double[_channels];
            for (int k = 0; k < _channels; k++) val[k] = Values[p][k] + (Values[q][k] - Values[p][k]) * s;
            m = AddPoint(Points[p] + (Points[q] - Points[p]) * s, val);
            // The new vertex is recorded with value 0, which keeps fv aligned with Points.
            fv.Add(0); cut[key] = m; added++;
            // A constrained edge that is split stays constrained as its two halves.
            if (_fixed.Remove(key)) { _fixed.Add(Key(p, m)); _fixed.Add(Key(m, q)); }
            return m;
        }
        int? On(int p, int q) => cut.TryGetValue(Key(p, q), out int m) ? m : null;

        var dirty = new HashSet<int>();
        for (int t = 0; t < Triangles.Count; t++)
        {
            if (which != null && !which(t)) continue;
            var (a, b, c) = Triangles[t];
            if (Sign(a) * Sign(b) < 0 || Sign(b) * Sign(c) < 0 || Sign(c) * Sign(a) < 0)
                dirty.Add(t);
        }
        if (dirty.Count == 0) return 0;

        foreach (int t in dirty)
        {
            var (a, b, c) = Triangles[t];
            foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                if (Sign(p) * Sign(q) < 0) Cut(p, q);
        }

        // The count is taken first so that newly added triangles are not visited again.
        int n = Triangles.Count;
        // All triangles are visited, not just the dirty ones, because a neighbour outside the
        // filter may still share a cut edge and must be split to stay conforming.
        for (int t = 0; t < n; t++)
        {
            var (a, b, c) = Triangles[t];
            int? ab = On(a, b), bc = On(b, c), ca = On(c, a);
            int cuts = (ab.HasValue ? 1 : 0) + (bc.HasValue ? 1 : 0) + (ca.HasValue ? 1 : 0);
            if (cuts == 0) continue;

            // Rotate until edge x-y is cut (and, with two or more cuts, y-z too).
            (int x, int y, int z, int? xy, int? yz, int? zx) Rot(
                int u, int v, int w, int? uv, int? vw, int? wu)
                => (u, v, w, uv, vw, wu);
            var r = Rot(a, b, c, ab, bc, ca);
            // At most three rotations, which keeps the winding; a single cut needs x-y cut, two
            // cuts need x-y and y-z.
            for (int k = 0; k < 3 && (r.xy == null || cuts != 1 && r.yz == null); k++)
                r = Rot(r.y, r.z, r.x, r.yz, r.zx, r.xy);
            var (x, y, z, xy, yz, zx) = r;

            switch (cuts)
            {
                case 1:
                    Triangles[t] = (x, xy!.Value, z);
                    Triangles.Add((xy!.Value, y, z));
                    break;
                case 2:
                    Triangles[t] = (xy!.Value, y, yz!.Value);
                    Triangles.Add((x, xy!.Value, yz!.Value));
                    Triangles.Add((x, yz!.Value, z));
                    break;
                default:
                    int zm = zx!.Value;
                    Triangles[t] = (x, xy!.Value, zm);
                    Triangles.Add((xy!.Value, y, yz!.Value));
                    Triangles.Add((yz!.Value, z, zm));
                    Triangles.Add((xy!.Value, yz!.Value, zm));
                    break;
            }
        }
        return added;
    }

    // ---- output ------------------------------------------------------

    /// <summary>As a terrain: z = value['channel'], xy = position.</summary>
    public Tin ToTin(int channel = 0)
    {
        var pts = new List<Vec3>();
        // Indices match Points, so Triangles can be reused unchanged.
        pts.AddRange(Points.Select((p, i) => p.At(Values[i][channel])));
        return new Tin(pts, Triangles.ToArray());
    }

    /// <summary>A new mesh with only the triangles satisfying <paramref name="which"/>,
    /// and values copied.</summary>
    public PlanMesh Sub(Func<int, bool> which)
    {
        var m = new PlanMesh(_channels);
        var map = new Dictionary<int, int>();
        int Map(int i)
        {
            // Vertices are copied lazily, so only those used by the kept triangles appear in the
            // new mesh.
            if (!map.TryGetValue(i, out int j)) { j = m.AddPoint(Points[i], (double[])Values[i].Clone()); map[i] = j; }
            return j;
        }
        for (int t = 0; t < Triangles.Count; t++)
            if (which(t))
            {
                var (a, b, c) = Triangles[t];
                m.Triangles.Add((Map(a), Map(b), Map(c)));
            }
        // The new outline is constrained in the same way as in Of.
        foreach (var (a, b) in m.BoundaryEdges()) m._fixed.Add(Key(a, b));
        return m;
    }

    /// <summary>
    /// True 3-D solid over this mesh's footprint with a bottom surface and a
    /// top surface, each given as a height function of the vertex index.
    /// Returns null when the slab is degenerate.
    /// </summary>
    public Solid? Body(Func<int, double> bottom, Func<int, double> top, string tag)
    {
        int n = Points.Count;
        if (Triangles.Count == 0) return null;
        bool tall = false;
        // The slab is built if at least one vertex has top above bottom by more than 1e-9.
        for (int i = 0; i < n && !tall; i++) tall = top(i) - bottom(i) > 1e-9;
        if (!tall) return null;

        var vertices = new List<Vec3>(n * 2);
        for (int i = 0; i < n; i++) vertices.Add(Points[i].At(bottom(i)));
        for (int i = 0; i < n; i++) vertices.Add(Points[i].At(top(i)));
        var tris = new List<(int, int, int)>();
        foreach (var (a, b, c) in Triangles)
        {
            tris.Add((n + a, n + b, n + c));     // top, upward normal
            // Reversed winding so the bottom faces down.
            tris.Add((a, c, b));                  // bottom, downward normal
        }
        foreach (var (a, b) in BoundaryEdges())   // side walls
        {
            // Each boundary edge a-b becomes a quad of two triangles spanning bottom index a to
            // top index n + a.
            tris.Add((a, b, n + b));
            tris.Add((a, n + b, n + a));
        }
        var s = SolidFromMesh.Build(vertices, tris, tag);
        if (s == null) return null;
        // Thin closed slabs (depth much smaller than the footprint) can come out
        // inward-wound; flip those so the solid is outward-oriented.
        return Measure.SignedVolume(s) < 0 ? SolidBuilder.Flip(s) : s;
    }
}
