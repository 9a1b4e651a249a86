namespace Zensaren.Geometry;

/// <summary>
/// A face's edges checked against its NEIGHBOURS' faces: where a coplanar neighbouring
/// face covers part of an edge, that part is not drawn, and what is left of the edge is.
/// </summary>
public static class Seams
{
    /// <summary>
    /// One face, through its corners: its plane, an in-plane basis, its rings projected
    /// onto that basis, and its bounding box.
    /// </summary>
    /// <remarks>
    /// World space, and the arithmetic stays double.
    /// </remarks>
    public sealed class Plane
    {
        public required Vec3 Normal;
        public required double D;
        public required Vec3 U;
        public required Vec3 V;
        public required Vec2[][] Rings;
        public required Vec3 Min;
        public required Vec3 Max;

        public Vec2 Map(Vec3 p) => VecMath.Project(p, U, V);

        /// <summary>
        /// Both tests are needed: parallel normals alone would also match parallel planes some
        /// distance apart, and D is compared directly, so opposite-facing planes never match.
        /// </summary>
        public bool Coplanar(Plane f) =>
            Vec3.Dot(Normal, f.Normal) > CoplanarCos && Math.Abs(D - f.D) < PlaneTol;

        /// <summary>
        /// Whether the two bounding boxes overlap, within <see cref="BoxTol"/>; asking it
        /// first gets the plane pairs that are nowhere near each other out early.
        /// </summary>
        public bool Touches(Plane f) =>
            Min.X <= f.Max.X + BoxTol && f.Min.X <= Max.X + BoxTol &&
            Min.Y <= f.Max.Y + BoxTol && f.Min.Y <= Max.Y + BoxTol &&
            Min.Z <= f.Max.Z + BoxTol && f.Min.Z <= Max.Z + BoxTol;
    }

    /// <summary>planes this nearly parallel are the same plane for these purposes</summary>
    private const double CoplanarCos = 0.99999;

    /// <summary>a hundredth of a millimetre in metres</summary>
    private const double PlaneTol = 0.00001;

    /// <summary>
    /// How far beside an edge the test line runs, in metres: a tenth of a millimetre,
    /// off the edge's own face, so that it falls only on the neighbouring faces that
    /// cover that side.
    /// </summary>
    private const double Beside = 0.0001;

    /// <summary>a millimetre in metres</summary>
    private const double BoxTol = 0.001;

    /// <summary>its own faces, in its own metres</summary>
    public static List<Plane> Planes(Solid s)
    {
        var ps = new List<Plane>(s.Faces.Length);
        foreach (var f in s.Faces)
        {
            if (f.Outer.Length < 3) continue;
            var n = f.Normal;
            var (u, v) = VecMath.PlaneBasis(n);
            var loops = new List<int[]> { f.Outer };
            loops.AddRange(f.Holes);
            var rings = new Vec2[loops.Count][];
            // The box starts at a real corner rather than at infinities, so it never holds a
            // sentinel.
            var lo = s.Vertices[f.Outer[0]];
            var hi = lo;
            for (var i = 0; i < loops.Count; i++)
            {
                var pts = new Vec2[loops[i].Length];
                for (var k = 0; k < loops[i].Length; k++)
                {
                    var p = s.Vertices[loops[i][k]];
                    pts[k] = VecMath.Project(p, u, v);
                    lo = new(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y), Math.Min(lo.Z, p.Z));
                    hi = new(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y), Math.Max(hi.Z, p.Z));
                }
                rings[i] = pts;
            }
            ps.Add(new()
            {
                Normal = n,
                D = Vec3.Dot(n, s.Vertices[f.Outer[0]]),
                U = u,
                V = v,
                Rings = rings,
                Min = lo,
                Max = hi,
            });
        }
        return ps;
    }

    /// <summary>
    /// Every edge its faces should show, less the parts that coplanar neighbouring
    /// faces cover.
    /// </summary>
    /// <param name="neighbours">the neighbouring faces' planes, in the same metres: what these faces are to be checked against</param>
    public static List<(Vec3 From, Vec3 To)> Edges(Solid s, IReadOnlyList<Plane> neighbours)
    {
        var planes = new Plane?[s.Faces.Length];
        {
            // a face's plane is its corners', so the two walks must agree about
            // which faces have corners — hence the same test here, not a count
            var ps = Planes(s);
            // Planes skips the same faces this loop skips, so k advances only for faces with at
            // least three corners and stays in step with ps.
            var k = 0;
            for (var i = 0; i < s.Faces.Length; i++)
                if (s.Faces[i].Outer.Length >= 3)
                    planes[i] = ps[k++];
        }

        // each face's own coplanar neighbours, resolved once rather than per edge
        var nearby = new List<Plane>?[s.Faces.Length];
        for (var i = 0; i < planes.Length; i++)
        {
            var p = planes[i];
            if (p is null) continue;
            // Stays null when no neighbour matches, letting Edges skip the face without walking
            // anything.
            List<Plane>? hit = null;
            foreach (var f in neighbours)
                if (f.Touches(p) && f.Coplanar(p))
                    (hit ??= []).Add(f);
            nearby[i] = hit;
        }

        var topo = Topology.Build(s);
        var edges = new List<(Vec3, Vec3)>(topo.ByEdge.Count);
        // one list reused for the per-edge walk
        var covered = new List<(double, double)>();
        foreach (var pair in topo.ByEdge.Values)
        {
            var h0 = topo.HalfEdges[pair[0]];
            var a = s.Vertices[h0.From];
            var b = s.Vertices[h0.To];
            covered.Clear();
            foreach (var i in pair)
            {
                var f = topo.HalfEdges[i].Face;
                // A face with no coplanar neighbour leaves its side of the edge uncovered.
                if (nearby[f] is not { } onward) continue;
                var face = planes[f];
                if (face is not null) Cover(face, onward, a, b, covered);
            }

            // Nothing covered means the whole edge is drawn, without calling Outside.
            if (covered.Count == 0)
            {
                edges.Add((a, b));
                continue;
            }

            // Covered stretches may overlap or come from both faces of the edge; Outside yields
            // the gaps left between them in 0..1, e.g. cover (0.2,0.5) leaves (0,0.2) and (0.5,1).
            foreach (var (tlo, thi) in Polygon2.Outside(covered))
                if (thi - tlo > 1e-9)
                    edges.Add((a + (b - a) * tlo, a + (b - a) * thi));
        }
        return edges;
    }

    /// <summary>
    /// The parts of the edge that the neighbouring faces cover, in the edge's parameter
    /// from 0 to 1, added to <paramref name="covered"/>. The test line runs beside the
    /// edge on the side away from face <paramref name="f"/>; a degenerate edge adds nothing.
    /// </summary>
    private static void Cover(
        Plane f, List<Plane> onward,
        Vec3 a, Vec3 b,
        List<(double, double)> covered)
    {
        var dir = Vec3.Cross(f.Normal, b - a);
        var len = dir.Length;
        // A zero-length edge or one parallel to the normal has no side direction, so nothing is
        // covered by it.
        if (len < 1e-12) return;
        // Scales the side direction to exactly Beside, whatever the edge length, e.g. len 2 gives
        // a step of 0.00005 times dir.
        var nudge = dir * (Beside / len);
        var mid = (a + b) * 0.5;
        // If the nudged midpoint falls inside this face, the nudge points into it, so flip it to
        // test the side away from the face where a neighbour could lie.
        if (Polygon2.Inside(f.Rings, f.Map(mid + nudge))) nudge = -nudge;
        foreach (var o in onward)
            Polygon2.InsideIntervals(o.Rings,
                o.Map(a + nudge), o.Map(b + nudge), 0, 1, covered);
    }

    /// <summary>
    /// <paramref name="edges"/>, packed two points to an edge as [ax, ay, az, bx, by, bz].
    /// </summary>
    public static float[] Flat(List<(Vec3 From, Vec3 To)> edges)
    {
        // Six floats per edge; converting to float loses precision the double arithmetic above
        // kept.
        var flat = new float[edges.Count * 6];
        for (var e = 0; e < edges.Count; e++)
        {
            var (f, t) = edges[e];
            flat[e * 6] = (float)f.X;
            flat[e * 6 + 1] = (float)f.Y;
            flat[e * 6 + 2] = (float)f.Z;
            flat[e * 6 + 3] = (float)t.X;
            flat[e * 6 + 4] = (float)t.Y;
            flat[e * 6 + 5] = (float)t.Z;
        }
        return flat;
    }
}
