namespace Zensaren.Geometry;

/// <summary>
/// Recovers a Solid from a triangle mesh by splitting needle triangles, grouping neighbouring
/// coplanar triangles into faces, and reading the boundary of each group as the face's loops.
/// </summary>
/// <remarks>
/// The boundary of a group is the set of directed edges that have no opposite. Walking those
/// edges, taking the leftmost turn at each vertex, gives closed loops. Loops that wind
/// counter-clockwise in the face's plane are outer loops; the others are holes, and each hole
/// goes to the smallest outer loop that contains it.
/// </remarks>
public static class SolidFromMesh
{
    /// <summary>
    /// Builds a Solid from a triangle mesh, or returns null when the mesh has fewer than four
    /// triangles or yields fewer than four faces. Neighbouring triangles whose normals agree
    /// within <paramref name="angleTol"/> and whose vertices lie within <paramref name="distTol"/>
    /// of the first triangle's plane make one face.
    /// </summary>
    public static Solid? Build(IReadOnlyList<Vec3> vertices, IReadOnlyList<(int A, int B, int C)> triangles, string? tag = null, double angleTol = 1e-6, double distTol = 1e-7)
    {
        // Fewer than four triangles cannot enclose a volume.
        if (triangles.Count < 4) return null;
        // Needles are split first, so each long edge is shared by matching edges on both sides
        // before edges are grouped.
        var tris = SplitNeedles(vertices, triangles);

        // Unnormalised normals: twice the area, zero on a degenerate triangle.
        var normals = new Vec3[tris.Length];
        for (int t = 0; t < tris.Length; t++)
        {
            var (a, b, c) = tris[t];
            normals[t] = Vec3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
        }

        var edgeTris = new Dictionary<long, List<int>>(EdgeKeys.Comparer);
        for (int t = 0; t < tris.Length; t++)
            for (int k = 0; k < 3; k++)
            {
                var key = Undirected(Edge(tris[t], k));
                if (!edgeTris.TryGetValue(key, out var l)) edgeTris[key] = l = [];
                l.Add(t);
            }

        // Flood fill across shared edges, staying on the seed triangle's plane.
        var group = new int[tris.Length];
        Array.Fill(group, -1);
        var groups = new List<List<int>>();
        for (int seed = 0; seed < tris.Length; seed++)
        {
            // Degenerate triangles never seed or join a group and so add no face.
            if (group[seed] >= 0 || normals[seed].Length < 1e-20) continue;
            var n = normals[seed].Normalized();
            // The plane offset is taken from the seed, so every member is measured against the
            // seed's plane, not its neighbour's, and flatness cannot drift across a long group.
            var offset = Vec3.Dot(n, vertices[tris[seed].Item1]);
            var members = new List<int>();
            var stack = new Stack<int>();
            stack.Push(seed);
            group[seed] = groups.Count;
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                members.Add(t);
                for (int k = 0; k < 3; k++)
                    foreach (var u in edgeTris[Undirected(Edge(tris[t], k))])
                    {
                        // With angleTol = 1e-6 the normals may differ by about 0.08 degrees, since
                        // cos theta must be at least 1 - 1e-6.
                        if (group[u] >= 0 || normals[u].Length < 1e-20 || Vec3.Dot(normals[u].Normalized(), n) < 1 - angleTol) continue;
                        var (ua, ub, uc) = tris[u];
                        if (Math.Abs(Vec3.Dot(n, vertices[ua]) - offset) > distTol
                            || Math.Abs(Vec3.Dot(n, vertices[ub]) - offset) > distTol
                            || Math.Abs(Vec3.Dot(n, vertices[uc]) - offset) > distTol) continue;
                        group[u] = groups.Count;
                        stack.Push(u);
                    }
            }
            groups.Add(members);
        }

        var faces = new List<FaceInput>();
        foreach (var members in groups)
        {
            var sum = Vec3.Zero;
            foreach (var t in members) sum += normals[t];
            // Summing unnormalised normals weights each triangle by its area.
            var normal = sum.Normalized();

            var directed = new HashSet<long>(EdgeKeys.Comparer);
            foreach (var t in members)
                for (int k = 0; k < 3; k++) directed.Add(Edge(tris[t], k));
            var boundary = new List<long>();
            foreach (var e in directed)
                if (!directed.Contains(Pack(To(e), From(e)))) boundary.Add(e);

            var (bu, bv) = VecMath.PlaneBasis(normal);
            var plane = new Plane(vertices, bu, bv);
            var loops = Loops(boundary, plane);
            var flat = new List<Vec2[]>(loops.Count);
            foreach (var loop in loops) flat.Add(plane.Of(loop));

            var outers = new List<int>();
            var holes = new List<int>();
            var area = new double[loops.Count];
            for (int i = 0; i < loops.Count; i++)
            {
                area[i] = Polygon2.SignedArea(flat[i]);
                (area[i] > 0 ? outers : holes).Add(i);
            }
            // Smallest first, so a hole goes to the innermost loop around it.
            outers.Sort((x, y) => area[x].CompareTo(area[y]));

            var boxes = new (Vec2 Min, Vec2 Max)[loops.Count];
            foreach (var o in outers) boxes[o] = BoxOf(flat[o]);

            var holesOf = new Dictionary<int, List<int[]>>();
            foreach (var h in holes)
            {
                // A point beside the first edge of the hole is tested, not a vertex, so a hole
                // touching its outer loop at a vertex still tests as inside.
                var probe = Inside(flat[h]);
                foreach (var o in outers)
                {
                    var (min, max) = boxes[o];
                    // The bounding box rejects most outers cheaply before the full
                    // point-in-polygon test.
                    if (probe.X < min.X || probe.X > max.X || probe.Y < min.Y || probe.Y > max.Y) continue;
                    if (!Polygon2.Contains(flat[o], probe)) continue;
                    if (!holesOf.TryGetValue(o, out var list)) holesOf[o] = list = [];
                    list.Add([.. loops[h]]);
                    // Outers are sorted smallest first, so the first one that contains the hole is
                    // the innermost; a hole no outer contains is dropped.
                    break;
                }
            }

            // Faces are emitted in loop order, not by area.
            foreach (var o in outers.Order())
                faces.Add(new FaceInput([.. loops[o]], (holesOf.GetValueOrDefault(o) ?? new List<int[]>()).ToArray(), normal, null));
        }

        // Fewer than four faces cannot close a solid.
        if (faces.Count < 4) return null;
        // A tight weld tolerance keeps distinct mesh vertices apart.
        return SolidBuilder.Make(vertices, faces, tag, 1e-9);
    }

    /// <summary>
    /// Splits every needle triangle (one whose third vertex lies on its long side) on that
    /// vertex, together with the triangle across the long side, until none remains.
    /// </summary>
    private static (int, int, int)[] SplitNeedles(IReadOnlyList<Vec3> v, IReadOnlyList<(int A, int B, int C)> triangles)
    {
        var ctx = new NeedleContext { Vertices = v };
        var tris = new List<(int A, int B, int C)>(triangles.Count);
        for (int t = 0; t < triangles.Count; t++) tris.Add(triangles[t]);

        var edgeOwner = new Dictionary<long, int>(tris.Count * 3, EdgeKeys.Comparer);
        var work = new Queue<int>();

        // Every needle starts in the queue.
        for (int t = 0; t < tris.Count; t++)
        {
            // A directed edge maps to one owner; if two triangles share the same directed edge,
            // the later one wins.
            for (int k = 0; k < 3; k++) edgeOwner[Edge(tris[t], k)] = t;
            if (Needle(tris[t], out _, ref ctx)) work.Enqueue(t);
        }
        if (work.Count == 0) return [.. tris];

        var removed = new HashSet<int>();
        // The guard bounds the work on meshes where splitting keeps making new needles.
        for (int guard = 0; work.Count > 0 && guard < 4 * triangles.Count + 16; guard++)
        {
            var t = work.Dequeue();
            // Stale queue entries for removed or already changed triangles are skipped here.
            if (removed.Contains(t)) continue;
            if (!Needle(tris[t], out var long_, ref ctx)) continue;

            var (a, b, c) = long_;
            // The mate is the triangle that owns the long edge the other way round, b -> a.
            if (!edgeOwner.TryGetValue(Pack(b, a), out var m) || m == t || removed.Contains(m)) continue;
            var om = tris[m];
            // d is the mate's vertex off the long edge.
            var d = om.A != a && om.A != b ? om.A : om.B != a && om.B != b ? om.B : om.C;
            if (d == c || d == a || d == b) continue; // folded back over itself: no middle to put a vertex on

            for (int k = 0; k < 3; k++) { edgeOwner.Remove(Edge(tris[t], k)); edgeOwner.Remove(Edge(tris[m], k)); }
            removed.Add(t);
            // The needle t and its mate a-b-d become b-c-d and c-a-d, putting c on the former long
            // edge; winding follows the original a -> b -> c order.
            tris[m] = (b, c, d);
            var n = tris.Count;
            tris.Add((c, a, d));
            for (int k = 0; k < 3; k++) { edgeOwner[Edge(tris[m], k)] = m; edgeOwner[Edge(tris[n], k)] = n; }
            // Both new triangles are checked again, as either may itself be a needle.
            work.Enqueue(m);
            work.Enqueue(n);
        }

        var keep = new List<(int, int, int)>(tris.Count - removed.Count);
        for (int t = 0; t < tris.Count; t++) if (!removed.Contains(t)) keep.Add(tris[t]);
        return [.. keep];
    }

    /// <summary>
    /// The low half is cast through uint so a negative b cannot sign-extend into the high half.
    /// </summary>
    private static long Pack(int a, int b) => ((long)a << 32) | (uint)b;
    private static int From(long e) => (int)(e >> 32);
    private static int To(long e) => (int)e;
    private static long Edge((int A, int B, int C) t, int i) => i switch
    {
        0 => Pack(t.A, t.B),
        1 => Pack(t.B, t.C),
        _ => Pack(t.C, t.A)
    };
    /// <summary>
    /// The smaller index goes first, so both directions of an edge map to one key.
    /// </summary>
    private static long Undirected(long e) => From(e) < To(e) ? e : Pack(To(e), From(e));

    private struct NeedleContext { public IReadOnlyList<Vec3> Vertices; }

    private static (Vec2, Vec2) BoxOf(Vec2[] loop)
    {
        var x0 = double.MaxValue; var y0 = double.MaxValue; var x1 = double.MinValue; var y1 = double.MinValue;
        foreach (var v in loop)
        {
            x0 = Math.Min(x0, v.X); y0 = Math.Min(y0, v.Y);
            x1 = Math.Max(x1, v.X); y1 = Math.Max(y1, v.Y);
        }
        return (new Vec2(x0, y0), new Vec2(x1, y1));
    }

    /// <summary>
    /// A point just beside the midpoint of the loop's first edge, off the boundary,
    /// used to find the outer loop a hole lies in.
    /// </summary>
    private static Vec2 Inside(Vec2[] loop)
    {
        var a = loop[0];
        var b = loop[1];
        var dir = (b - a).Normalized();
        // Offsets to the right of the first edge by 1e-6; for a clockwise hole this lies in the
        // material around it, not in the hole.
        return (a + b) * 0.5 - dir.Perp * 1e-6;
    }

    private sealed class Plane(IReadOnlyList<Vec3> vertices, Vec3 u, Vec3 v)
    {
        public Vec2 At(int i) => VecMath.Project(vertices[i], u, v);

        public Vec2[] Of(List<int> ids)
        {
            var r = new Vec2[ids.Count];
            for (int i = 0; i < r.Length; i++) r[i] = At(ids[i]);
            return r;
        }
    }

    /// <summary>
    /// Walks directed edges into closed cycles, taking the leftmost turn at each
    /// step. The turn is read in the face's plane.
    /// </summary>
    private static List<List<int>> Loops(List<long> edges, Plane p)
    {
        var adj = new Dictionary<int, List<int>>();
        foreach (var e in edges)
        {
            if (!adj.TryGetValue(From(e), out var l)) adj[From(e)] = l = [];
            l.Add(To(e));
        }

        var used = new HashSet<long>(EdgeKeys.Comparer);
        var loops = new List<List<int>>();
        // Allocated once, not once per vertex.
        var options = new List<int>();

        foreach (var start in edges)
        {
            if (used.Contains(start)) continue;
            var loop = new List<int> { From(start) };
            used.Add(start);
            var prev = From(start);
            var cur = To(start);

            // A closed cycle uses at most every directed edge once.
            for (int guard = 0; cur != From(start) && guard < edges.Count + 1; guard++)
            {
                loop.Add(cur);
                options.Clear();
                // A dead end leaves an open chain; it is kept only if it has three or more
                // vertices.
                if (!adj.TryGetValue(cur, out var nexts)) break;
                foreach (var n in nexts) if (!used.Contains(Pack(cur, n))) options.Add(n);
                if (options.Count == 0) break;

                var next = options[0];
                if (options.Count > 1)
                {
                    // The incoming direction comes from the previous vertex, so the turn is
                    // measured relative to travel.
                    var dIn = (p.At(cur) - p.At(prev)).Normalized();
                    double Turn(int n)
                    {
                        var dOut = (p.At(n) - p.At(cur)).Normalized();
                        return Math.Atan2(Vec2.Cross(dIn, dOut), Vec2.Dot(dIn, dOut));
                    }
                    // Signed turn in (-pi, pi]: left positive, right negative.
                    // The leftmost turn is taken.
                    var best = Turn(next);
                    for (int i = 1; i < options.Count; i++)
                    {
                        var t = Turn(options[i]);
                        // On a tie the first option in adjacency order stays.
                        if (t.CompareTo(best) > 0) { best = t; next = options[i]; }
                    }
                }

                used.Add(Pack(cur, next));
                (prev, cur) = (cur, next);
            }

            if (loop.Count >= 3) loops.Add(loop);
        }
        return loops;
    }

    private static bool Needle((int A, int B, int C) t, out (int A, int B, int C) turned, ref NeedleContext ctx)
    {
        turned = t;
        var v = ctx.Vertices;
        // The long side is the longest one; the triangle is turned so that it runs A -> B.
        var ab = (v[t.B] - v[t.A]).Length;
        var bc = (v[t.C] - v[t.B]).Length;
        var ca = (v[t.A] - v[t.C]).Length;
        // On equal lengths the earlier side is kept as the long side.
        if (bc > ab) { ab = bc; turned = (t.B, t.C, t.A); }
        if (ca > ab) { ab = ca; turned = (t.C, t.A, t.B); }
        if (ab < 1e-9) return false; // a point, nothing to split
        var a = v[turned.A];
        var db = v[turned.B] - a;
        var da = v[turned.C] - a;
        // Projection of the third vertex onto the long side, measured from A.
        var along = Vec3.Dot(da, db) / ab;
        // Height of the third vertex over the long side. A needle has it on the side,
        // strictly between the two ends.
        var height = Vec3.Cross(db, da).Length / ab;
        // The third vertex must lie more than 1e-9 inside both ends, so a triangle with a repeated
        // vertex is not split.
        return height < 1e-9 && along > 1e-9 && ab - along > 1e-9;
    }
}
