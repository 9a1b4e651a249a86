// SolidBooleans — a stand-in for the solid boolean library (the native CSG engine the desktop host
// hands in), which is not in this repository. Exact set operations on the closed polyhedral Solids
// the callers pass, by BSP-tree clipping: each face is cut into triangles by the Geometry part's own
// Triangulator, the triangles are clipped against the other solid's tree, and the kept pieces are
// rebuilt as a Solid with outward faces. The pieces of one source face are merged back into one face
// where they join into simple rings, and left as pieces where they do not. Each kept face keeps its
// source face's Tag; the result takes the tag asked for, or the first solid's. An empty result is
// null, as the callers test for.

using Zensaren.Geometry;

namespace Zensaren.Booleans;

public sealed class SolidBooleans : ISolidBooleans
{
    /// <summary>Points this close to a plane lie on it; points this close together are one.</summary>
    const double Eps = 1e-6;

    public Solid Difference(Solid a, IReadOnlyList<Solid> cutters, string? tag = null)
    {
        int src = 0;
        var polys = Polygons(a, ref src);
        bool cut = false;
        foreach (var c in cutters)
        {
            // A cutter whose box misses the body's takes nothing away.
            if (polys.Count == 0 || !Overlap(Box(polys.SelectMany(p => p.V)), Box(c.Vertices))) continue;
            var b = new Node(Polygons(c, ref src));
            var n = new Node(polys);
            n.Invert(); n.ClipTo(b); b.ClipTo(n); b.Invert(); b.ClipTo(n); b.Invert(); n.Build(b.All()); n.Invert();
            polys = n.All();
            cut = true;
        }
        return cut ? Rebuild(polys, tag ?? a.Tag) : a with { Tag = tag ?? a.Tag };
    }

    public Solid Union(IReadOnlyList<Solid> solids, string? tag = null)
    {
        // A solid turned inside out counts against the others, as a winding number does: it is
        // taken away from the union of the rest.
        var inverted = solids.Where(s => Measure.SignedVolume(s) < 0).ToList();
        if (inverted.Count > 0 && inverted.Count < solids.Count)
            return Union([.. solids.Except(inverted)], tag) is { } rest ? Difference(rest, [.. inverted.Select(SolidBuilder.Flip)], tag) : null!;
        if (solids.Count == 0) return null!;
        int src = 0;
        var polys = Polygons(solids[0], ref src);
        for (int i = 1; i < solids.Count; i++)
        {
            var more = Polygons(solids[i], ref src);
            // Solids apart from one another are joined as they are.
            if (!Overlap(Box(polys.SelectMany(p => p.V)), Box(solids[i].Vertices))) { polys.AddRange(more); continue; }
            var n = new Node(polys);
            var b = new Node(more);
            n.ClipTo(b); b.ClipTo(n); b.Invert(); b.ClipTo(n); b.Invert(); n.Build(b.All());
            polys = n.All();
        }
        return Rebuild(polys, tag ?? solids[0].Tag);
    }

    public Solid Intersection(Solid a, Solid b, string? tag = null)
    {
        if (!Overlap(Box(a.Vertices), Box(b.Vertices))) return null!;
        int src = 0;
        var n = new Node(Polygons(a, ref src));
        var m = new Node(Polygons(b, ref src));
        n.Invert(); m.ClipTo(n); m.Invert(); n.ClipTo(m); m.ClipTo(n); n.Build(m.All()); n.Invert();
        return Rebuild(n.All(), tag ?? a.Tag);
    }

    /// <summary>A convex piece of a source face: its corners, the face's plane, the face's number and tag.</summary>
    sealed record Poly(Vec3[] V, Vec3 N, double W, int Src, string? Tag)
    {
        public Poly Flip() => new([.. V.Reverse()], -N, -W, Src, Tag);
    }

    /// <summary>Every face of <paramref name="s"/> as triangles in the face's plane, each face numbered from <paramref name="src"/> on.</summary>
    static List<Poly> Polygons(Solid s, ref int src)
    {
        var list = new List<Poly>();
        foreach (var f in s.Faces)
        {
            int id = src++;
            var ring = f.Outer.Select(i => s.Vertices[i]).ToArray();
            var n = VecMath.NewellNormal(ring);
            if (n.Length < 1e-12) continue;
            // The face's normal says which side is out; the ring gives the plane's exact direction.
            n = n.Normalized();
            if (Vec3.Dot(n, f.Normal) < 0) n = -n;
            double w = ring.Sum(p => Vec3.Dot(n, p)) / ring.Length;
            var tris = Triangulator.Face(s.Vertices, f.Outer, f.Holes, n);
            foreach (var (i, j, k) in tris)
            {
                Vec3 p = s.Vertices[i], q = s.Vertices[j], r = s.Vertices[k];
                var t = Vec3.Cross(q - p, r - p);
                if (t.Length < 1e-12) continue;
                Vec3[] tri = Vec3.Dot(t, n) < 0 ? [p, r, q] : [p, q, r];
                // A face that is not quite flat gives each triangle off its plane its own plane, and
                // its own face.
                if (tri.All(x => Math.Abs(Vec3.Dot(n, x) - w) <= Eps)) list.Add(new(tri, n, w, id, f.Tag));
                else
                {
                    var tn = Vec3.Cross(tri[1] - tri[0], tri[2] - tri[0]).Normalized();
                    list.Add(new(tri, tn, Vec3.Dot(tn, tri[0]), src++, f.Tag));
                }
            }
        }
        return list;
    }

    static (Vec3 Min, Vec3 Max) Box(IEnumerable<Vec3> pts)
    {
        Vec3 lo = new(double.MaxValue, double.MaxValue, double.MaxValue), hi = -lo;
        foreach (var p in pts)
        {
            lo = new(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y), Math.Min(lo.Z, p.Z));
            hi = new(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y), Math.Max(hi.Z, p.Z));
        }
        return (lo, hi);
    }

    static bool Overlap((Vec3 Min, Vec3 Max) a, (Vec3 Min, Vec3 Max) b) =>
        a.Min.X <= b.Max.X + Eps && b.Min.X <= a.Max.X + Eps && a.Min.Y <= b.Max.Y + Eps && b.Min.Y <= a.Max.Y + Eps
        && a.Min.Z <= b.Max.Z + Eps && b.Min.Z <= a.Max.Z + Eps;

    /// <summary>
    /// Splits <paramref name="p"/> by the plane: whole into front or back, or in two; a piece in the
    /// plane goes with the side its normal faces.
    /// </summary>
    static void Split(Vec3 n, double w, Poly p, List<Poly> coFront, List<Poly> coBack, List<Poly> front, List<Poly> back)
    {
        const int Front = 1, Back = 2;
        int k = p.V.Length, all = 0;
        var d = new double[k];
        var t = new int[k];
        for (int i = 0; i < k; i++)
        {
            d[i] = Vec3.Dot(n, p.V[i]) - w;
            t[i] = d[i] < -Eps ? Back : d[i] > Eps ? Front : 0;
            all |= t[i];
        }
        switch (all)
        {
            case 0: (Vec3.Dot(n, p.N) > 0 ? coFront : coBack).Add(p); break;
            case Front: front.Add(p); break;
            case Back: back.Add(p); break;
            default:
                var f = new List<Vec3>(k + 1);
                var b = new List<Vec3>(k + 1);
                for (int i = 0; i < k; i++)
                {
                    int j = (i + 1) % k;
                    if (t[i] != Back) f.Add(p.V[i]);
                    if (t[i] != Front) b.Add(p.V[i]);
                    if ((t[i] | t[j]) == (Front | Back))
                    {
                        var v = p.V[i] + (p.V[j] - p.V[i]) * (d[i] / (d[i] - d[j]));
                        f.Add(v);
                        b.Add(v);
                    }
                }
                if (f.Count >= 3) front.Add(p with { V = [.. f] });
                if (b.Count >= 3) back.Add(p with { V = [.. b] });
                break;
        }
    }

    /// <summary>
    /// A BSP tree over a solid's pieces: each node a plane, the pieces in it, and the trees in front
    /// of and behind it; behind a leaf is inside. Walked with stacks, so deep trees do not overflow.
    /// </summary>
    sealed class Node
    {
        Vec3 n;
        double w;
        bool split;
        List<Poly> polys = [];
        Node? front, back;

        public Node(List<Poly>? list = null) { if (list is not null) Build(list); }

        IEnumerable<Node> Nodes()
        {
            var stack = new Stack<Node>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                var x = stack.Pop();
                yield return x;
                if (x.front is not null) stack.Push(x.front);
                if (x.back is not null) stack.Push(x.back);
            }
        }

        /// <summary>Turns the solid inside out.</summary>
        public void Invert()
        {
            foreach (var x in Nodes())
            {
                for (int i = 0; i < x.polys.Count; i++) x.polys[i] = x.polys[i].Flip();
                x.n = -x.n;
                x.w = -x.w;
                (x.front, x.back) = (x.back, x.front);
            }
        }

        /// <summary>The pieces of <paramref name="list"/> outside this tree's solid.</summary>
        public List<Poly> Clip(List<Poly> list)
        {
            var result = new List<Poly>();
            var stack = new Stack<(Node, List<Poly>)>();
            stack.Push((this, list));
            while (stack.Count > 0)
            {
                var (x, ps) = stack.Pop();
                if (!x.split) { result.AddRange(ps); continue; }
                var f = new List<Poly>();
                var b = new List<Poly>();
                foreach (var p in ps) Split(x.n, x.w, p, f, b, f, b);
                if (x.front is not null) stack.Push((x.front, f)); else result.AddRange(f);
                if (x.back is not null) stack.Push((x.back, b));
            }
            return result;
        }

        /// <summary>Drops the pieces of this tree that lie inside <paramref name="bsp"/>'s solid.</summary>
        public void ClipTo(Node bsp)
        {
            foreach (var x in Nodes()) x.polys = bsp.Clip(x.polys);
        }

        public List<Poly> All() => [.. Nodes().SelectMany(x => x.polys)];

        /// <summary>Files the pieces into the tree, each new node taking the plane of its first piece.</summary>
        public void Build(List<Poly> list)
        {
            var stack = new Stack<(Node, List<Poly>)>();
            stack.Push((this, list));
            while (stack.Count > 0)
            {
                var (x, ps) = stack.Pop();
                if (ps.Count == 0) continue;
                int from = 0;
                // A new node takes its first piece whole, so each node holds at least one.
                if (!x.split) { x.n = ps[0].N; x.w = ps[0].W; x.split = true; x.polys.Add(ps[0]); from = 1; }
                var f = new List<Poly>();
                var b = new List<Poly>();
                for (int i = from; i < ps.Count; i++) Split(x.n, x.w, ps[i], x.polys, x.polys, f, b);
                if (f.Count > 0) stack.Push((x.front ??= new Node(), f));
                if (b.Count > 0) stack.Push((x.back ??= new Node(), b));
            }
        }
    }

    /// <summary>The kept pieces as a Solid: the pieces of each source face merged where they can be.</summary>
    static Solid Rebuild(List<Poly> polys, string? tag)
    {
        if (polys.Count == 0) return null!;
        var (pts, map) = SolidBuilder.Weld([.. polys.SelectMany(p => p.V)], Eps);
        var rings = new List<int[]>(polys.Count);
        int at = 0;
        foreach (var p in polys)
        {
            var r = new int[p.V.Length];
            for (int i = 0; i < r.Length; i++) r[i] = map[at++];
            rings.Add(r);
        }
        var faces = new List<FaceInput>();
        foreach (var group in Enumerable.Range(0, polys.Count).GroupBy(i => polys[i].Src))
        {
            var first = polys[group.First()];
            if (Merge(pts, [.. group.Select(i => rings[i])], first.N) is { } merged)
                faces.AddRange(merged.Select(m => new FaceInput(m.Outer, m.Holes, first.N, first.Tag)));
            else
                faces.AddRange(group.Select(i => new FaceInput(rings[i], null, first.N, first.Tag)));
        }
        // Two faces on the same corners facing opposite ways, where a solid closes on itself, cancel out.
        var seen = new Dictionary<string, int>();
        var gone = new HashSet<int>();
        for (int i = 0; i < faces.Count; i++)
        {
            if (faces[i].Holes is { Length: > 0 }) continue;
            var key = string.Join(",", faces[i].Outer.Order());
            if (seen.Remove(key, out var j) && Vec3.Dot(faces[i].Normal!.Value, faces[j].Normal!.Value) < 0) { gone.Add(i); gone.Add(j); }
            else seen[key] = i;
        }
        faces = [.. faces.Where((_, i) => !gone.Contains(i))];
        Heal(pts, faces);
        var solid = SolidBuilder.Make(pts, faces, tag, Eps);
        return solid.Faces.Length == 0 ? null! : solid;
    }

    /// <summary>
    /// Where a corner of one face lies on an edge of another, that edge takes the corner too, so
    /// that the faces meet edge to edge and the shell closes. The corners near an edge are sought
    /// along the axis the edge runs least along.
    /// </summary>
    static void Heal(List<Vec3> pts, List<FaceInput> faces)
    {
        var used = faces.SelectMany(f => f.Outer.Concat(f.Holes?.SelectMany(h => h) ?? [])).Distinct().ToArray();
        static double At(Vec3 p, int k) => k == 0 ? p.X : k == 1 ? p.Y : p.Z;
        var order = new int[3][];
        var keys = new double[3][];
        for (int k = 0; k < 3; k++)
        {
            order[k] = [.. used.OrderBy(i => At(pts[i], k))];
            keys[k] = [.. order[k].Select(i => At(pts[i], k))];
        }
        int[] Ring(int[] r)
        {
            var o = new List<int>(r.Length);
            for (int i = 0; i < r.Length; i++)
            {
                int a = r[i], b = r[(i + 1) % r.Length];
                o.Add(a);
                var d = pts[b] - pts[a];
                double len2 = d.SquaredLength;
                if (len2 == 0) continue;
                int k = Math.Abs(d.X) <= Math.Abs(d.Y) && Math.Abs(d.X) <= Math.Abs(d.Z) ? 0 : Math.Abs(d.Y) <= Math.Abs(d.Z) ? 1 : 2;
                double lo = Math.Min(At(pts[a], k), At(pts[b], k)) - Eps, hi = Math.Max(At(pts[a], k), At(pts[b], k)) + Eps;
                int j = Array.BinarySearch(keys[k], lo);
                if (j < 0) j = ~j;
                List<(double T, int V)>? on = null;
                for (; j < keys[k].Length && keys[k][j] <= hi; j++)
                {
                    int c = order[k][j];
                    if (c == a || c == b) continue;
                    double t = Vec3.Dot(pts[c] - pts[a], d) / len2;
                    if (t > 0 && t < 1 && (pts[a] + d * t - pts[c]).SquaredLength < Eps * Eps) (on ??= []).Add((t, c));
                }
                if (on is null) continue;
                on.Sort();
                o.AddRange(on.Select(x => x.V));
            }
            return [.. o];
        }
        for (int i = 0; i < faces.Count; i++)
            faces[i] = faces[i] with { Outer = Ring(faces[i].Outer), Holes = faces[i].Holes?.Select(Ring).ToArray() };
    }

    /// <summary>
    /// The pieces of one plane joined into faces: the edges two pieces share cancel out and the rest
    /// chain into rings, outer rings running with <paramref name="n"/> and holes against it. Null
    /// when the rings are not simple (a corner where two rings meet, a hole in no ring).
    /// </summary>
    static List<(int[] Outer, int[][] Holes)>? Merge(List<Vec3> pts, List<int[]> rings, Vec3 n)
    {
        if (rings.Count == 1) return [(rings[0], [])];
        var corners = rings.SelectMany(r => r).Distinct().ToArray();
        var edges = new Dictionary<(int, int), int>();
        void Add(int x, int y)
        {
            if (x == y) return;
            if (edges.TryGetValue((y, x), out var c)) { if (c == 1) edges.Remove((y, x)); else edges[(y, x)] = c - 1; }
            else edges[(x, y)] = edges.GetValueOrDefault((x, y)) + 1;
        }
        foreach (var r in rings)
            for (int i = 0; i < r.Length; i++)
            {
                int a = r[i], b = r[(i + 1) % r.Length];
                // A corner of another piece lying on this edge splits it, so that the pieces' edges meet end to end.
                var d = pts[b] - pts[a];
                double len2 = d.SquaredLength;
                var on = new List<(double T, int V)>();
                foreach (var c in corners)
                {
                    if (c == a || c == b) continue;
                    double s = Vec3.Dot(pts[c] - pts[a], d) / len2;
                    if (s > 0 && s < 1 && (pts[a] + d * s - pts[c]).SquaredLength < Eps * Eps) on.Add((s, c));
                }
                on.Sort();
                int from = a;
                foreach (var (_, c) in on) { Add(from, c); from = c; }
                Add(from, b);
            }
        var next = new Dictionary<int, int>();
        foreach (var ((x, y), c) in edges)
            if (c > 1 || !next.TryAdd(x, y)) return null;
        var loops = new List<List<int>>();
        var seen = new HashSet<int>();
        foreach (var start in next.Keys)
        {
            if (seen.Contains(start)) continue;
            var loop = new List<int>();
            for (int v = start; seen.Add(v); )
            {
                loop.Add(v);
                if (!next.TryGetValue(v, out v)) return null;
            }
            // A walk that ends anywhere but at its start is not a ring.
            if (next[loop[^1]] != start) return null;
            // Corners on a straight run are dropped.
            for (int i = 0; i < loop.Count && loop.Count >= 3; )
            {
                Vec3 p = pts[loop[(i + loop.Count - 1) % loop.Count]], q = pts[loop[i]], r = pts[loop[(i + 1) % loop.Count]];
                if (Vec3.Cross(q - p, r - q).Length <= Eps * (r - p).Length && Vec3.Dot(q - p, r - q) > 0) loop.RemoveAt(i);
                else i++;
            }
            if (loop.Count >= 3) loops.Add(loop);
        }
        var (u, v2) = VecMath.PlaneBasis(n);
        double Area(List<int> l) => Vec3.Dot(VecMath.NewellNormal(l.Select(i => pts[i]).ToArray()), n);
        var outers = loops.Where(l => Area(l) > 0).OrderBy(Area).ToList();
        var result = outers.Select(o => (Outer: o, Holes: new List<int[]>())).ToList();
        foreach (var hole in loops.Where(l => Area(l) <= 0))
        {
            int home = result.Count == 1 ? 0 : result.FindIndex(o =>
            {
                var ring = o.Outer.Select(i => VecMath.Project(pts[i], u, v2)).ToArray();
                return hole.Where(h => !o.Outer.Contains(h)).Any(h => Polygon2.Contains(ring, VecMath.Project(pts[h], u, v2)));
            });
            if (home < 0) return null;
            result[home].Holes.Add([.. hole]);
        }
        return [.. result.Select(o => (o.Outer.ToArray(), o.Holes.ToArray()))];
    }
}
