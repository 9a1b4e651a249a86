namespace Zensaren.Geometry;

/// <summary>Exact subdivision: uniform bicubic B-spline patches over regular faces, planar facets over the rest of the limit mesh.</summary>
public static class SubDExact
{
    /// <summary>A depth-<paramref name="level" /> exact body and what it is made of. <c>PatchLevel</c> is the subdivision level the patches were placed at: 0 when every cage face is regular, else two levels down (at most <paramref name="level" />).</summary>
    public sealed record Result(ExactBody Body, int Patches, int Facets, int PatchLevel);

    /// <summary>The exact body at <paramref name="level" />, or null if <paramref name="cage" /> is open, is not a subdivision surface, <paramref name="level" /> is below 1, or there is no regular face at the patch level.</summary>
    public static Result? Of(SubDCage cage, int level)
    {
        if (!cage.IsClosed || SubD.Problem(cage) != null || level < 1) return null;
        // patchLevel is 0 only when every cage face is regular; otherwise it is 2, or 1 when level
        // is 1, so it never exceeds level.
        bool[] byCage = Regular(cage); int patchLevel = byCage.All(r => r) ? 0 : Math.Min(2, level);
        // Patches sit on the cage itself when every face is regular; otherwise up to two uniform steps down, where the irregular vertices are isolated.
        var cages = new List<SubDCage> { cage };
        // Catmull-Clark bookkeeping: a face splits into one face per corner, in order, so each finer face can be mapped back to the span face it came from.
        for (int k = 1; k <= Math.Max(patchLevel, level); k++) cages.Add(SubD.Step(cages[^1]));
        // Regularity is checked again on the span cage because subdivision can make faces regular
        // that were not regular on the cage.
        var span = cages[patchLevel]; var haveRegular = Regular(span);
        if (!haveRegular.Any(r => r)) return null;
        // The facets and the patch boundary pieces use limit positions of this finer cage, so
        // shared endpoints agree exactly.
        var limitCage = cages[level];
        var (limit, _) = SubD.Limit(limitCage);
        // faceOrigin maps each face at a level back to its span face. It starts as the identity
        // and is expanded one level per pass.
        var faceOrigin = Enumerable.Range(0, span.Faces.Length).ToArray();
        for (int d = patchLevel; d < level; d++)
        {
            var next = new List<int>();
            // Each face at level d yields one child per corner, in the same order, so a quad
            // parent repeats its origin four times, e.g. span face 3 gives entries 3,3,3,3.
            for (int f = 0; f < cages[d].Faces.Length; f++) for (int k = 0; k < cages[d].Faces[f].Length; k++) next.Add(faceOrigin[f]);
            faceOrigin = next.ToArray();
        }
        var edgeIndex = new List<Dictionary<long, int>>();
        for (int d = 0; d < cages.Count; d++)
        {
            var dict = new Dictionary<long, int>();
            var es = cages[d].Edges();
            // The edge's position in Edges() fixes the number of its edge point at the next level;
            // Piece relies on this ordering.
            for (int i = 0; i < es.Count; i++) dict[SubD.Key(es[i].Item1, es[i].Item2)] = i;
            edgeIndex.Add(dict);
        }
        var halfAt = new Dictionary<(int, int), int>();
        for (int f = 0; f < span.Faces.Length; f++)
        {
            var q = span.Faces[f];
            // Each directed half-edge maps to the face that owns it; looking up the reversed pair
            // (b, a) finds the face across the edge.
            for (int i = 0; i < q.Length; i++) halfAt[(q[i], q[(i + 1) % q.Length])] = f;
        }
        var b = new ExactBuilder();
        var pieces = new Dictionary<long, int>(); // limit-level edge key -> the exact edge piece along it
        // 1. regular faces: exact patches and their boundary edges.
        int patches = 0;
        for (int f = 0; f < span.Faces.Length; f++)
        {
            if (!haveRegular[f]) continue;
            var net = Net(span, f, halfAt);
            if (net == null) continue;
            var surface = BSplineSurface.UniformBicubic(net);
            var q = span.Faces[f];
            var loop = new List<(int Edge, bool Forward)>();
            // The four boundary curves follow the face's vertex order q0→q1→q2→q3, reversed where
            // the iso-curve runs against the loop, so the loop stays consistently oriented.
            foreach (var (curve, a, c) in new[]
            {
                (surface.IsoV(0), q[0], q[1]), (surface.IsoU(1), q[1], q[2]),
                (surface.IsoV(1).Reversed(), q[2], q[3]), (surface.IsoU(0).Reversed(), q[3], q[0])
            })
            {
                // Between two regular faces each patch builds its own whole boundary curve; no
                // limit-level split is needed, since neither side is faceted.
                if (halfAt.TryGetValue((c, a), out int neighbor) && haveRegular[neighbor])
                {
                    loop.Add(b.Edge(curve.At(curve.Start), curve.At(curve.End), new SplineCurve(curve)));
                    continue;
                }
                // Next to a face that is not exact, the boundary is cut into one piece per limit-level edge, so the facets there can share them.
                var ring = Piece(a, c, patchLevel, level, ref cages, ref edgeIndex);
                // With a gap of g levels the span edge has 2^g limit segments, e.g. a gap of 2
                // gives a ring of 5 vertices and n = 4.
                int n = ring.Count - 1;
                var piece = curve;
                for (int k = 0; k < n; k++)
                {
                    BSplineCurve part;
                    // The last part is the remainder of the splits, so rounding in the split
                    // parameters cannot leave a gap at the end.
                    if (k == n - 1) part = piece;
                    else
                    {
                        // Uniform parameter cuts, e.g. n = 4 on [0,1] cut at 0.25, 0.5, 0.75. Each
                        // split takes off the leading part, and piece keeps the rest.
                        double p = curve.Start + (curve.End - curve.Start) * (k + 1) / n;
                        (part, piece) = piece.Split(p);
                    }
                    var e = b.Edge(limit[ring[k]], limit[ring[k + 1]], new SplineCurve(part));
                    // The piece is stored under the undirected key so a facet on either side finds
                    // it and sets direction by comparing start vertices.
                    pieces[SubD.Key(ring[k], ring[k + 1])] = e.Item1;
                    loop.Add(e);
                }
            }
            b.Face(new SplineSurface(surface), [loop], surface.At(0.5, 0.5));
            patches++;
        }
        // 2. faces not exact: a flat limit quad becomes one plane face, any other two triangles.
        int facets = 0;
        for (int f = 0; f < limitCage.Faces.Length; f++)
        {
            // Only limit faces that descend from a non-exact span face become facets; the others
            // are covered by patches.
            if (haveRegular[faceOrigin[f]]) continue;
            var q = limitCage.Faces[f];
            // Four corners are indexed, so every limit face is assumed to be a quad, which holds
            // after at least one Catmull-Clark step.
            if (Flat(limit[q[0]], limit[q[1]], limit[q[2]], limit[q[3]]))
            {
                b.PlaneFace([[
                    Edge(q[0], q[1], ref b, pieces, limit), Edge(q[1], q[2], ref b, pieces, limit),
                    Edge(q[2], q[3], ref b, pieces, limit), Edge(q[3], q[0], ref b, pieces, limit)]]);
                facets++;
            }
            else
            {
                // A quad that is not flat is split along its shorter diagonal into two triangles, each exactly planar.
                var (p, r, s, d) = (limit[q[0]] - limit[q[2]]).Length <= (limit[q[1]] - limit[q[3]]).Length
                    ? (q[0], q[1], q[2], q[3])
                    : (q[1], q[2], q[3], q[0]);
                foreach (var (t1, t2, t3) in new[] { (p, r, s), (p, s, d) })
                {
                    b.PlaneFace([[Edge(t1, t2, ref b, pieces, limit), Edge(t2, t3, ref b, pieces, limit), Edge(t3, t1, ref b, pieces, limit)]]);
                    facets++;
                }
            }
        }
        return new Result(b.Body(), patches, facets, patchLevel);
    }

    /// <summary>Whether the four points lie within about 1e-6 of the plane through their centroid with their Newell normal.</summary>
    private static bool Flat(Vec3 a, Vec3 b, Vec3 c, Vec3 d)
    {
        var n = VecMath.NewellNormal([a, b, c, d]);
        // A near-zero normal means a degenerate quad with no defined plane, so it is treated as
        // not flat and gets split into triangles.
        if (n.Length < 1e-18) return false;
        n = n.Normalized();
        var o = (a + b + c + d) * 0.25;
        // Each corner's distance from the centroid plane must be within the tolerance; one outlier
        // makes the quad non-flat.
        return Math.Abs(Vec3.Dot(a - o, n)) <= 1.0000000000000002e-6 && Math.Abs(Vec3.Dot(b - o, n)) <= 1.0000000000000002e-6
            && Math.Abs(Vec3.Dot(c - o, n)) <= 1.0000000000000002e-6 && Math.Abs(Vec3.Dot(d - o, n)) <= 1.0000000000000002e-6;
    }

    /// <summary>Per face, whether it is regular: a quad whose vertices all have valence 4, whose surrounding faces are all quads, and where no edge of those faces is a sharp crease. Its limit is the uniform bicubic B-spline patch of the 16 surrounding points.</summary>
    public static bool[] Regular(SubDCage c)
    {
        var incident = new List<int>[c.Points.Length];
        for (int i = 0; i < incident.Length; i++) incident[i] = [];
        for (int f = 0; f < c.Faces.Length; f++) foreach (int v in c.Faces[f]) incident[v].Add(f);
        var sharp = c.Creases.Where(x => x.Sharpness > 0).Select(x => SubD.Key(x.A, x.B)).ToHashSet();
        var r = new bool[c.Faces.Length];
        for (int f = 0; f < c.Faces.Length; f++)
        {
            var q = c.Faces[f];
            if (q.Length != 4) continue;
            bool ok = true; var nb = new HashSet<int>();
            foreach (int v in q)
            {
                // Valence here is the count of incident faces, which equals edge valence on a
                // closed mesh.
                if (incident[v].Count != 4) { ok = false; break; }
                foreach (int g in incident[v])
                {
                    if (c.Faces[g].Length != 4) ok = false;
                    nb.Add(g);
                }
            }
            // Crease check covers every edge of every face around the quad, not just the quad's
            // own edges, since creases on the ring change the limit.
            if (ok) foreach (int g in nb)
            {
                var h = c.Faces[g];
                for (int i = 0; i < 4 && ok; i++) if (sharp.Contains(SubD.Key(h[i], h[(i + 1) % 4]))) ok = false;
            }
            r[f] = ok;
        }
        return r;
    }

    /// <summary>The 4x4 control net around face <paramref name="f" />: the face, its four edge neighbors and its four corner faces, or null if any of them is missing.</summary>
    private static Vec3[,]? Net(SubDCage c, int f, Dictionary<(int, int), int> faceOf)
    {
        var q = c.Faces[f];
        // Rows and columns 1-2 are the face itself; the outer ring comes from the neighbors.
        var bi = new int[4, 4];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) bi[i, j] = -1;
        // Interior layout: column index 1 is the q0-q1 side, so net[i, j] with i along u and j
        // along v matches IsoV(0) running q0 to q1.
        bi[1, 1] = q[0]; bi[2, 1] = q[1]; bi[2, 2] = q[2]; bi[1, 2] = q[3];
        // Neighbor across each cage edge.
        var nb = new (int A, int B)?[4];
        for (int i = 0; i < 4; i++)
        {
            nb[i] = Half(q[i], q[(i + 1) % 4], faceOf, c);
        }
        // Any missing neighbor means the face is at an open edge, so no patch is made and the face
        // gets neither patch nor facets.
        if (nb[0] == null || nb[1] == null || nb[2] == null || nb[3] == null) return null;
        (bi[1, 0], bi[2, 0]) = nb[0].Value;
        (bi[3, 1], bi[3, 2]) = nb[1].Value;
        (bi[2, 3], bi[1, 3]) = nb[2].Value;
        (bi[0, 2], bi[0, 1]) = nb[3].Value;
        // Outer corners: the far vertex of the face diagonally across, -1 if there is none.
        bi[0, 0] = Cross(q[0], bi[1, 0], bi[0, 1], faceOf, c);
        bi[3, 0] = Cross(q[1], bi[2, 0], bi[3, 1], faceOf, c);
        bi[3, 3] = Cross(q[2], bi[3, 2], bi[2, 3], faceOf, c);
        bi[0, 3] = Cross(q[3], bi[1, 3], bi[0, 2], faceOf, c);
        var net = new Vec3[4, 4];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++)
            {
                if (bi[i, j] < 0) return null;
                net[i, j] = c.Points[bi[i, j]];
            }
        return net;
    }

    /// <summary>The vertex chain from <paramref name="a" /> to <paramref name="b" /> at level <paramref name="to" />, for an edge of level <paramref name="from" />. A level's edge point is numbered after that level's points, in the order of its edges.</summary>
    private static List<int> Piece(int a, int b, int from, int to, ref List<SubDCage> cages, ref List<Dictionary<long, int>> edgeIndex)
    {
        if (from == to) return [a, b];
        // The midpoint of edge (a, b) at the next level has index = point count + edge index at
        // this level.
        int mid = cages[from].Points.Length + edgeIndex[from][SubD.Key(a, b)];
        var left = Piece(a, mid, from + 1, to, ref cages, ref edgeIndex);
        var right = Piece(mid, b, from + 1, to, ref cages, ref edgeIndex);
        var all = new List<int>(left);
        // Skip(1) drops the shared midpoint so it is not listed twice.
        all.AddRange(right.Skip(1));
        return all;
    }

    /// <summary>The exact edge from <paramref name="x" /> to <paramref name="y" />: the recorded patch piece along it if there is one, else a straight line.</summary>
    private static (int, bool) Edge(int x, int y, ref ExactBuilder b, Dictionary<long, int> pieces, Vec3[] limit)
        => pieces.TryGetValue(SubD.Key(x, y), out int e)
            ? (e, b.StartOf(e) == b.Vertex(limit[x]))
            : b.Line(limit[x], limit[y]);

    /// <summary>The two far corners of the face across edge (<paramref name="a" />, <paramref name="b" />), or null if there is none.</summary>
    private static (int, int)? Half(int a, int b, Dictionary<(int, int), int> faceOf, SubDCage c)
    {
        if (!faceOf.TryGetValue((b, a), out int g)) return null;
        var q = c.Faces[g]; var i = Array.IndexOf(q, a);
        // For the quad across the edge, a is followed by the two far corners in winding order.
        return (q[(i + 1) % 4], q[(i + 2) % 4]);
    }

    /// <summary>The vertex past corner <paramref name="at" /> of a patch, between <paramref name="p" /> and <paramref name="q" />: the far corner of the face holding both edges, else -1.</summary>
    private static int Cross(int at, int p, int q, Dictionary<(int, int), int> faceOf, SubDCage c)
    {
        // Both orders are tried because the diagonal face may hold the corner with either edge
        // leading.
        foreach (var (x, y) in new[] { (p, q), (q, p) })
            if (faceOf.TryGetValue((x, at), out int g))
            {
                var w = c.Faces[g]; int i = Array.IndexOf(w, at);
                if (w[(i + 1) % 4] == y) return w[(i + 2) % 4];
            }
        return -1;
    }
}
