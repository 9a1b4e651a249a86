namespace Zensaren.Geometry;

/// Assembles an exact body: coincident points weld into one vertex and
/// faces that meet share their edges.
public sealed class ExactBuilder
{
    private readonly List<Vec3> _v = [];
    private readonly List<ExactEdge> _e = [];
    private readonly List<Vec3> _mid = [];
    private readonly List<ExactFace> _f = [];
    private readonly Dictionary<(long, long, long), List<int>> _byPoint = [];
    private readonly Dictionary<(int, int), List<int>> _byEnds = [];

    public int FaceCount => _f.Count;

    public int StartOf(int edge) => _e[edge].Start;

    private const double Weld = 1e-7;
    /// <summary>
    /// Cells are ten weld distances wide, so a point within Weld of another is always in the same
    /// or an adjacent cell.
    /// </summary>
    private static (long, long, long) Cell(Vec3 p) => ((long)Math.Floor(p.X / Weld / 10), (long)Math.Floor(p.Y / Weld / 10), (long)Math.Floor(p.Z / Weld / 10));

    /// One Vertex per point: a point a model order touches twice is one point.
    public int Vertex(Vec3 p)
    {
        var (cx, cy, cz) = Cell(p);
        // Searching the 27 surrounding cells finds a neighbour that straddles a cell border; the
        // first match within Weld wins.
        for (long x = cx - 1; x <= cx + 1; x++)
            for (long y = cy - 1; y <= cy + 1; y++)
                for (long z = cz - 1; z <= cz + 1; z++)
                    if (_byPoint.TryGetValue((x, y, z), out var cell))
                        foreach (var v in cell)
                            if ((_v[v] - p).Length <= Weld) return v;
        // A new vertex is filed only under its own cell, so its index equals its position in _v.
        _v.Add(p);
        var key = (cx, cy, cz);
        if (!_byPoint.TryGetValue(key, out var list)) _byPoint[key] = list = [];
        list.Add(_v.Count - 1);
        return _v.Count - 1;
    }

    /// One Edge per curve: reaching the same Vertex curve twice reuses it.
    /// Curves between the same vertices are told apart by their midpoints.
    public (int Edge, bool Forward) Edge(Vec3 a, Vec3 b, ExactCurve curve)
    {
        var i = Vertex(a); var j = Vertex(b);
        // The key ignores direction so a curve reached from b to a finds the edge first made from
        // a to b.
        var key = (Math.Min(i, j), Math.Max(i, j));
        // Two edges with the same ends, such as the halves of a circle, differ only in where their
        // midpoints fall.
        var mid = Middle(curve.Between(_v[i], _v[j]));
        if (_byEnds.TryGetValue(key, out var made))
            foreach (var k in made)
                if ((_mid[k] - mid).Length <= 1e-6) return (k, _e[k].Start == i);
        _e.Add(new(i, j, curve));
        _mid.Add(mid);
        if (!_byEnds.TryGetValue(key, out var list)) _byEnds[key] = list = [];
        list.Add(_e.Count - 1);
        return (_e.Count - 1, true);
    }

    public (int Edge, bool Forward) Line(Vec3 a, Vec3 b) => Edge(a, b, new LineCurve(a, (b - a).Normalized()));

    /// A reversed sweep flips the circle and the arc keeps the endpoints its
    /// model named.
    public (int Edge, bool Forward) Arc(Frame3 frame, double radius, Vec3 a, Vec3 b, double sweep)
    {
        // A negative sweep runs clockwise, so the Z axis is flipped and the curve still runs
        // counterclockwise from a to b.
        var ccwFrame = sweep >= 0 ? frame : new Frame3(frame.Origin, -frame.Z, frame.X);
        return Edge(a, b, new CircleCurve(ccwFrame, radius));
    }

    /// The point half way along the whole curve rather than along the chord.
    private static Vec3 Middle(List<Vec3> pts)
    {
        double total = 0;
        for (int i = 0; i + 1 < pts.Count; i++) total += (pts[i + 1] - pts[i]).Length;
        double left = total / 2;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            double n = (pts[i + 1] - pts[i]).Length;
            // A zero-length chord takes its start point instead of dividing by zero.
            if (left <= n) return pts[i] + (pts[i + 1] - pts[i]) * (n < 1e-15 ? 0 : left / n);
            left -= n;
        }
        // Reached only when the point list is empty of chords, such as a single point.
        return pts[^1];
    }

    /// A Face on the given Surface, bounded by its loops, with a point inside it.
    public void Face(ExactSurface surface, IReadOnlyList<IReadOnlyList<(int Edge, bool Forward)>> loops, Vec3 inside)
        => _f.Add(new(surface, true, [.. loops.Select(l => new ExactLoop(l))], inside));

    /// A planar Face whose normal comes from its outer loop, turned toward the
    /// hint when one is given.
    public void PlaneFace(IReadOnlyList<IReadOnlyList<(int Edge, bool Forward)>> loops, Vec3? normalHint = null)
    {
        // A temporary body over the current vertices and edges lets loop points be read before the
        // face exists.
        var body = new ExactBody(_v, _e, []);
        var rings = loops.Select(l => body.LoopPoints(new(l))).ToList();
        var n = VecMath.NewellNormal(rings[0]);
        // Turning toward the hint is done before the zero check so a degenerate normal falls back
        // to the hint itself.
        if (normalHint is { } hint && Vec3.Dot(n, hint) < 0) n = -n;
        if (n.Length < 1e-15) n = normalHint ?? Vec3.UnitZ;
        var origin = rings[0][0];
        _f.Add(new(new PlaneSurface(Frame3.Of(origin, n, rings[0].Count > 1 ? rings[0][1] - rings[0][0] : null)), true, [.. loops.Select(l => new ExactLoop(l))], InsidePoint(rings, n)));
    }

    /// A point strictly inside the region one Face bounds. A convex corner is
    /// not it: the centre of the largest triangle of the region is.
    internal static Vec3 InsidePoint(List<List<Vec3>> rings, Vec3 normal)
    {
        var pts = rings.SelectMany(r => r).ToList();
        int at = 0;
        // Each ring gets the run of indices it occupies in the flattened list, the first being the
        // outer boundary.
        var bounds = rings.Select(r => { var ids = Enumerable.Range(at, r.Count).ToArray(); at += r.Count; return ids; }).ToList();
        var t = Triangulator.Face(pts, bounds[0], bounds.Skip(1).ToArray(), normal, 1e-14);
        // A region that yields no triangles falls back to its first point.
        if (t.Count == 0) return pts[0];
        var (a, b, c) = t.MaxBy(tri => Vec3.Cross(pts[tri.Item2] - pts[tri.Item1], pts[tri.Item3] - pts[tri.Item1]).Length);
        return (pts[a] + pts[b] + pts[c]) * (1.0 / 3);
    }

    public ExactBody Body() => new([.. _v], [.. _e], [.. _f]);
}
