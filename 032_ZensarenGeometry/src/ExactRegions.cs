using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

/// <summary>Assemble an exact boundary representation from a solid cut by curved surfaces.
/// Faces lying on the same curved surface are merged into regions, and each region's
/// boundary is chained from the solid's own edges into loops of exact curves.</summary>
public static class ExactRegions
{
    /// <summary>The exact assembly, or null where the regions can't be built exactly (the
    /// caller then keeps the faceted body).</summary>
    public static ExactBody? Of(Solid s, IReadOnlyList<ExactSurface> curved,
        double onSurface = 1e-6, Func<IReadOnlyList<Vec3>, ExactCurve>? curveOf = null)
    {
        int numFaces = s.Faces.Length;
        // Classify the wall faces against the curved surfaces.
        int[] wallOf = new int[numFaces];
        for (int f = 0; f < numFaces; f++)
        {
            wallOf[f] = -1;
            var pts = s.Faces[f].Outer.Select(i => s.Vertices[i]).ToList();
            Vec3 c = pts.Aggregate(Vec3.Zero, (a, p) => a + p) * (1.0 / pts.Count);
            for (int k = 0; k < curved.Count && wallOf[f] < 0; k++)
                if (pts.All(p => curved[k].Distance(p) <= onSurface) && curved[k].Distance(c) <= 4e-3)
                    wallOf[f] = k;
        }
        // Every directed edge knows its face.
        var faceOfEdge = new Dictionary<(int A, int B), int>();
        foreach (var (f, loop) in Loops(s))
            for (int i = 0; i < loop.Length; i++) faceOfEdge[(loop[i], loop[(i + 1) % loop.Length])] = f;
        // Merge faces across every edge shared by two walls of the same curved surface.
        int[] region = new int[numFaces];
        for (int f = 0; f < numFaces; f++) region[f] = f;
        // Union-find with path halving. Parents are rewritten on the way up, so later lookups stay
        // short.
        int find(int x) { while (region[x] != x) { region[x] = region[region[x]]; x = region[x]; } return x; }
        foreach (var ((a, b), f) in faceOfEdge)
        {
            if (wallOf[f] < 0) continue;
            if (faceOfEdge.TryGetValue((b, a), out int other) && wallOf[other] == wallOf[f])
                region[find(f)] = find(other);
        }
        // Flatten every face to its root, so region[] can be compared directly from here on.
        for (int f = 0; f < numFaces; f++) region[f] = find(f);
        // A vertex where three or more regions meet is a corner of the boundary.
        var regionsAt = new Dictionary<int, HashSet<int>>();
        foreach (var (f, loop) in Loops(s))
            foreach (int v in loop)
            {
                if (!regionsAt.TryGetValue(v, out var set)) regionsAt[v] = set = new();
                set.Add(region[f]);
            }
        // Three or more regions at a vertex means the boundary branches there, so a piece must end
        // at it.
        bool isCorner(int v) => regionsAt[v].Count >= 3;
        // The face across the directed edge u→w is the owner of the twin w→u.
        int across(int u, int w) => region[faceOfEdge[(w, u)]];
        // For each adjacent region pair, the boundary runs are the directed source edges
        // whose far side lies in the other region.
        var piecesOf = new Dictionary<int, List<(int, int)>>();     // region -> boundary edges (A,B) with the region on their left
        foreach (var ((a, b), f) in faceOfEdge)
        {
            // Every directed edge needs its reverse twin on a neighbouring face. A missing twin
            // means the solid is not closed, so no exact boundary can be chained.
            if (!faceOfEdge.TryGetValue((b, a), out int other)) return null;
            if (region[other] != region[f])
            {
                if (!piecesOf.TryGetValue(region[f], out var e1)) piecesOf[region[f]] = e1 = new();
                e1.Add((a, b));
            }
        }
        var builder = new ExactBuilder();
        var edges = new Dictionary<(int, int, int), (int Id, bool Fwd)>();
        // Chain each region's boundary edges into closed rings, then cut each ring into
        // pieces at its corners.
        foreach (var (r, seeds) in piecesOf)
        {
            var loops = new List<List<(int E, bool Fwd)>>();
            var areas = new List<double>();
            var followers = new Dictionary<int, List<int>>();
            foreach (var (u, v) in seeds)
            {
                if (!followers.TryGetValue(u, out var l1)) followers[u] = l1 = new();
                l1.Add(v);
            }
            var used = new HashSet<(int, int)>();
            foreach (var (u0, v0) in seeds)
            {
                if (used.Contains((u0, v0))) continue;
                var ring = new List<int> { u0 };
                int u = u0, v = v0;
                while (true)
                {
                    used.Add((u, v));
                    if (v == u0) break;
                    ring.Add(v);
                    // At a vertex where a region touches itself, several boundary edges can leave.
                    // This takes the first one not yet walked, so each directed edge ends up in
                    // exactly one ring.
                    int next = followers.GetValueOrDefault(v)?.FirstOrDefault(x => !used.Contains((v, x)), -1) ?? -1;
                    // Without a continuation, the ring cannot close back to its start vertex.
                    if (next < 0) return null;               // no continuation — give up
                    u = v; v = next;
                }
                var loop = new List<(int, bool)>();
                foreach (var chain in Chains(ring, isCorner, across))
                    loop.Add(Piece(chain));
                loops.Add(loop);
                // The length of Newell's normal is twice the area enclosed by the ring. That is
                // enough to rank the loops against each other.
                areas.Add(VecMath.NewellNormal(ring.Select(v => s.Vertices[v]).ToList()).Length);
            }
            // The loop with the largest area is the outer one; the others are holes.
            var ordered = Enumerable.Range(0, loops.Count).OrderByDescending(k => areas[k])
                .Select<int, IReadOnlyList<(int, bool)>>(k => loops[k]).ToList();
            var faces = Enumerable.Range(0, numFaces).Where(f => region[f] == r).ToList();
            // A region only merges walls of one surface, so its first face's wall index stands for
            // all of its faces. -1 means a flat region.
            int fst = wallOf[faces[0]];
            if (fst < 0)
                builder.PlaneFace(ordered, s.Faces[faces[0]].Normal);
            else
            {
                int big = faces.MaxBy(f => Measure.FaceArea(s, f));
                var ring = s.Faces[big].Outer.Select(i => s.Vertices[i]).ToList();
                Vec3 c = ring.Aggregate(Vec3.Zero, (a, p) => a + p) * (1.0 / ring.Count);
                // For a spline surface, the centroid of the largest facet is projected onto the
                // surface. This gives the face a seed point that lies on it. Nearest is evaluated
                // twice, once for each parameter.
                Vec3 seed = curved[fst] is SplineSurface ss
                    ? ss.Surface.At(ss.Nearest(c).Item1, ss.Nearest(c).Item2) : c;
                builder.Face(curved[fst], ordered, seed);
            }
        }
        return builder.Body();

        // The solid's loops — outer rings and holes — with their owning face.
        static IEnumerable<(int Face, int[] Loop)> Loops(Solid s)
        {
            for (int f = 0; f < s.Faces.Length; f++)
            {
                yield return (f, s.Faces[f].Outer);
                foreach (var c in s.Faces[f].Holes) yield return (f, c);
            }
        }
        // Cut a closed ring at its corners and wherever the region across the ring changes;
        // a ring with fewer than two cuts is split in half.
        static List<List<int>> Chains(List<int> ring, Func<int, bool> corner, Func<int, int, int> across)
        {
            int n = ring.Count;
            var termAt = new List<int>();
            for (int i = 0; i < n; i++)
            {
                int u = ring[(i - 1 + n) % n], v = ring[i], w = ring[(i + 1) % n];
                if (corner(v) || across(u, v) != across(v, w)) termAt.Add(i);
            }
            // With no cuts, a ring would become one piece starting and ending at the same vertex.
            // Cutting at the lowest vertex index and about half-way round gives two pieces with
            // distinct ends, and both sides of the seam pick the same two vertices.
            int opp(int i) { int p = (i + n / 2) % n, q = (i + (n + 1) / 2) % n; return ring[p] <= ring[q] ? p : q; }
            if (termAt.Count == 0) { int m = ring.IndexOf(ring.Min()); termAt = new List<int> { m, opp(m) }; }
            if (termAt.Count == 1) termAt.Add(opp(termAt[0]));
            termAt.Sort();
            var chains = new List<List<int>>();
            for (int k = 0; k < termAt.Count; k++)
            {
                int a = termAt[k], b = termAt[(k + 1) % termAt.Count];
                // The last piece wraps past the end of the ring. With cuts at 2 and 6 and n = 8,
                // the pair (6, 2) becomes 6..10, which walks vertices 6, 7, 0, 1, 2.
                if (b <= a) b += n;
                var chain = new List<int>();
                for (int i = a; i <= b; i++) chain.Add(ring[i % n]);
                chains.Add(chain);
            }
            return chains;
        }
        // One boundary piece, reversed when walked against the canonical direction —
        // so twin pieces across a region pair resolve to the same oriented edge.
        (int, bool) Piece(List<int> chain)
        {
            var alt = chain.AsEnumerable().Reverse().ToList();
            // Pick one fixed direction per piece: compare the first two vertices of the chain and
            // of its reverse. The region on the other side walks this piece backwards, so both
            // sides choose the same key and the same stored edge.
            var key = new ValueTuple<int, int>(chain[0], chain[1]).CompareTo(new ValueTuple<int, int>(alt[0], alt[1])) <= 0
                ? chain : alt;
            // The key is first, second and last vertex. The end vertices alone can match two
            // different runs between the same corners (for example, the two halves of a split
            // ring), and the second vertex tells them apart.
            var ek = (key[0], key[1], key[^1]);
            if (!edges.TryGetValue(ek, out var e))
            {
                var pts = key.Select(v => s.Vertices[v]).ToList();
                e = builder.Edge(pts[0], pts[^1], Curve(pts));
                edges[ek] = e;
            }
            // Reference equality: the flag is flipped only when the reversed list was taken as the
            // key.
            return key == chain ? e : (e.Id, !e.Fwd);
        }
        // One boundary piece as an exact curve: a straight run is a line; otherwise the
        // caller's curve for the run is used where it offers one, else an interpolating spline.
        ExactCurve Curve(List<Vec3> pts)
        {
            var last = pts[^1];
            var a = pts[0]; var dir = (last - a).Normalized();
            bool straight = pts.All(p =>
            {
                var d = p - a;
                // This is the distance from the line through the first and last points. A
                // tolerance of 1e-7 counts the run as straight.
                return (d - dir * Vec3.Dot(d, dir)).Length <= 1e-7;
            });
            if (straight) return new LineCurve(a, dir);
            var upstream = curveOf?.Invoke(pts);
            if (upstream is not null) return upstream;
            return new SplineCurve(BSplineCurve.Interpolate(pts, 2));
        }
    }
}
