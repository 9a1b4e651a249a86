namespace Zensaren.Geometry;

/// <summary>
/// A triangulated irregular network: points paired with a triangle
/// topology referencing them by index. A plain topology + geometry record —
/// it carries no renderer buffers and has no dependency on WebGPU, so the
/// same record describes terrain to any backend that can draw triangles.
/// </summary>
public sealed record Tin(
    IReadOnlyList<Vec3> Points,
    IReadOnlyList<(int A, int B, int C)> Triangles
)
{
    /// <summary>
    /// Points inserted by the Delaunay builder on the current thread.
    /// </summary>
    [ThreadStatic]
    private static long _inserted;
    /// <summary>
    /// The counter is per thread and is never reset here, so a caller has to read it before and
    /// after a call to get that call's count.
    /// </summary>
    public static long Inserted => _inserted;

    /// <summary>
    /// Bowyer-Watson incremental Delaunay: start from a super-triangle
    /// enclosing the input and insert one point at a time, removing every
    /// triangle whose circumcircle contains it and fanning the cavity
    /// around the new point. Deterministic, with no
    /// computational-geometry dependency; duplicates and non-finite points
    /// are dropped up front. Triangles touching the super-triangle are not
    /// part of the result.
    /// </summary>
    public static Tin Delaunay(
        IReadOnlyList<Vec3> input,
        IReadOnlyList<(int A, int B)>? constraints = null
    ) => Delaunay(input, constraints, boundary: null);

    /// <summary>
    /// As <see cref="Delaunay(IReadOnlyList{Vec3}, IReadOnlyList{ValueTuple{int, int}}?)"/>, but
    /// confined to a polygon's x/y footprint when <paramref name="boundary"/>
    /// has at least three finite vertices. The polygon's vertices take their
    /// elevation from the surface of the survey points (or from the nearest
    /// survey point where that surface doesn't reach), are inserted into the
    /// triangulation, and its edges are added as constraints. Triangles whose
    /// centroid lies outside the polygon are then dropped; if none remain,
    /// the unclipped constrained mesh is returned.
    /// </summary>
    public static Tin Delaunay(
        IReadOnlyList<Vec3> input,
        IReadOnlyList<(int A, int B)>? constraints,
        IReadOnlyList<Vec2>? boundary
    )
    {
        // Points that coincide in x/y would give degenerate triangles, so
        // they are merged; non-finite points are dropped.
        var seen = new Dictionary<(long X, long Y), int>();
        var unique = new List<Vec3>();
        var map = new int[input.Count];
        for (int i = 0; i < input.Count; i++)
        {
            var p = input[i];
            map[i] = -1;
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                continue;
            // 1µm grid, not exact bit pattern: the same survey point sighted
            // twice through different pipelines lands on floating-point
            // values that differ only in the low bits (a lossy text round
            // trip, a different normalization multiply order), so exact
            // equality doesn't catch it. Below surveying precision, so no
            // legitimately distinct point is merged.
            var key = Key(p.X, p.Y);
            if (!seen.TryGetValue(key, out int idx))
            {
                seen[key] = idx = unique.Count;
                unique.Add(p);
            }
            map[i] = idx;
        }
        int surveyCount = unique.Count;
        if (surveyCount < 3)
            return new Tin(unique, Array.Empty<(int, int, int)>());

        // Constraints index the input; they are remapped onto the merged
        // points and dropped if an endpoint was dropped or both endpoints
        // merged into one point.
        var cons = constraints is { Count: > 0 }
            ? constraints
                .Where(c => c.A >= 0 && c.B >= 0 && c.A < map.Length && c.B < map.Length)
                .Select(c => (a: map[c.A], b: map[c.B]))
                .Where(c => c.a >= 0 && c.b >= 0 && c.a != c.b)
                .ToList()
            : new List<(int, int)>();

        // A footprint is only worth honouring at three finite vertices; a
        // degenerate polygon (two points, or just one) falls through to the
        // unbounded triangulation rather than to an empty mesh.
        bool bounded =
            boundary is { Count: >= 3 } && boundary.All(v => double.IsFinite(v.X) && double.IsFinite(v.Y));
        // Silhouette indices into the augmented point list; left empty (and
        // unused) when the triangulation isn't bounded. Appended after every
        // real survey point, so they never shift a survey point's index.
        var boundaryIdx = new int[bounded ? boundary!.Count : 0];
        if (bounded)
        {
            for (int j = 0; j < boundary!.Count; j++)
            {
                var key = Key(boundary[j].X, boundary[j].Y);
                if (!seen.TryGetValue(key, out int idx))
                {
                    seen[key] = idx = unique.Count;
                    // NaN until the survey surface supplies an elevation below.
                    unique.Add(new Vec3(boundary[j].X, boundary[j].Y, double.NaN));
                }
                boundaryIdx[j] = idx;
            }
        }
        int total = unique.Count;

        // The survey points are triangulated alone first: the boundary
        // vertices take their elevations from this surface.
        var b = new BowyerWatson(unique);
        // Only survey points go in first; boundary vertices still have NaN elevation, and
        // inserting them later leaves survey point indices unchanged.
        b.Insert(Enumerable.Range(0, surveyCount));
        var tris = b.Triangles();

        if (!bounded)
        {
            if (cons.Count > 0)
                tris = Constrained.Apply(unique, tris, cons);
            // An empty mesh is a valid return (e.g. collinear points).
            return new Tin(unique, tris);
        }

        if (total > surveyCount)
        {
            var survey = unique.GetRange(0, surveyCount);
            var surface = new Tin(survey, cons.Count > 0 ? Constrained.Apply(survey, tris, cons) : tris);
            // With the survey points collinear there is no surface to sample heights from, so the
            // empty survey mesh is returned without the boundary.
            if (surface.Triangles.Count == 0)
                return surface;
            var terrain = new Terrain(surface);
            for (int k = surveyCount; k < total; k++)
            {
                var v = unique[k];
                // Where the surface doesn't reach a boundary corner, the nearest survey point in
                // x/y lends its height. A corner at (0,0) with survey points at (1,0) and (3,4)
                // takes the height of (1,0).
                double z = terrain.ElevationAt(v.X, v.Y)
                    ?? survey.MinBy(q => (q.X - v.X) * (q.X - v.X) + (q.Y - v.Y) * (q.Y - v.Y)).Z;
                unique[k] = v with { Z = z };
            }
            b.Insert(Enumerable.Range(surveyCount, total - surveyCount));
            tris = b.Triangles();
        }
        else if (tris.Count == 0)
        {
            return new Tin(unique, tris);
        }

        // The polygon's edges join the survey constraints, so the footprint
        // is traced exactly by triangle edges.
        var edges = new List<(int, int)>(cons);
        for (int k = 0; k < boundaryIdx.Length; k++)
        {
            int next = boundaryIdx[(k + 1) % boundaryIdx.Length];
            // Consecutive boundary vertices that merged onto one key would give a zero-length
            // constraint, so they are skipped.
            if (boundaryIdx[k] != next)
                edges.Add((boundaryIdx[k], next));
        }
        var constrained = Constrained.Apply(unique, tris, edges);

        var inside = new List<(int, int, int)>();
        foreach (var (ia, ib, ic) in constrained)
        {
            Vec3 pa = unique[ia], pb = unique[ib], pc = unique[ic];
            var centroid = new Vec2((pa.X + pb.X + pc.X) / 3, (pa.Y + pb.Y + pc.Y) / 3);
            // Testing the centroid, which lies strictly inside the triangle, avoids ambiguity for
            // triangles whose edges run along the boundary.
            if (Polygon2.Contains(boundary!, centroid))
                inside.Add((ia, ib, ic));
        }
        // A footprint that covers no triangle falls back to the unclipped mesh.
        if (inside.Count != 0)
            return Compact(unique, inside);
        return new Tin(unique, constrained);
    }

    /// <summary>
    /// Renumbers triangles to use only the vertices they reference.
    /// </summary>
    public static Tin Compact(IReadOnlyList<Vec3> points, IEnumerable<(int, int, int)> triangles)
    {
        var remap = new Dictionary<int, int>();
        var compact = new List<Vec3>();
        int idx(int i)
        {
            if (!remap.TryGetValue(i, out var n)) { n = compact.Count; remap[i] = n; compact.Add(points[i]); }
            return n;
        }
        // Vertices are numbered in order of first use by the triangles, and unreferenced points
        // are left out.
        var tris = triangles.Select(t => (idx(t.Item1), idx(t.Item2), idx(t.Item3))).ToList();
        return new Tin(compact, tris);
    }

    /// <summary>True if the input's distinct x/y positions span an area, i.e. are not all collinear.</summary>
    public static bool Spans(IReadOnlyList<Vec3> input)
    {
        // Dedupe the same way Delaunay does, so only distinct x/y positions
        // are tested.
        var unique = input
            .Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z))
            .DistinctBy(p => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6)))
            .ToList();
        if (unique.Count < 3)
            return false;
        var a = unique[0];
        var far = unique.MaxBy(p => (p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        double len2 = (far.X - a.X) * (far.X - a.X) + (far.Y - a.Y) * (far.Y - a.Y);
        // The tolerance scales with the squared baseline length, so the collinearity test does not
        // depend on the coordinate units.
        return unique.Any(p => Math.Abs(Cross(a, far, p)) > 1e-12 * len2);
    }

    /// <summary>
    /// Builds a Tin from a flat triangle soup (position triplets + triplet
    /// indices), merging vertices that coincide on a 1e-5 grid — each source
    /// triangle arrives with its own three copies of every shared position,
    /// and topology has to be consistent across those copies to be useful.
    /// Triangles collapsed by the merge are dropped, and the rest are wound
    /// counter-clockwise.
    /// </summary>
    public static Tin FromMesh(
        IReadOnlyList<double> positions,
        IReadOnlyList<int> indices
    )
    {
        var pts = new List<Vec3>();
        var index = new Dictionary<(long, long, long), int>();
        int Id(int v)
        {
            var p = new Vec3(positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2]);
            // Z is part of the key, so positions sharing x/y at different heights stay separate
            // vertices.
            var key = ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5), (long)Math.Round(p.Z * 1e5));
            if (!index.TryGetValue(key, out int i))
            {
                index[key] = i = pts.Count;
                pts.Add(p);
            }
            return i;
        }
        var tris = new List<(int, int, int)>();
        // A trailing one or two indices that don't make a whole triangle are ignored.
        for (int i = 0; i + 2 < indices.Count; i += 3)
        {
            int a = Id(indices[i]), b = Id(indices[i + 1]), c = Id(indices[i + 2]);
            double cross = Cross(pts[a], pts[b], pts[c]);
            // Triangles with near-zero signed area in x/y are dropped, including vertical faces as
            // well as those collapsed by the merge.
            if (Math.Abs(cross) < 1e-10)   // collapsed by vertex merging
                continue;
            tris.Add(cross > 0 ? (a, b, c) : (a, c, b));
        }
        return new Tin(pts, tris);
    }

    private static double Cross(Vec3 a, Vec3 b, Vec3 c) => Vec2.Cross(b.Xy - a.Xy, c.Xy - a.Xy);

    /// <summary>
    /// Parses survey text into points, accepting whitespace, comma, semicolon
    /// and tab delimiters with optional <c>#</c>/<c>//</c> comments. A record
    /// whose first field is a number or contains a letter and which has three
    /// more numbers is read as <c>number, northing, easting, elevation</c>;
    /// otherwise its first three numbers are read as <c>x, y, height</c>.
    /// Non-finite numbers don't count as numbers.
    /// </summary>
    public static List<Vec3> ParseSurveyPoints(string text)
    {
        var pts = new List<Vec3>();
        foreach (var line in text.Split('\n'))
        {
            var s = line.Trim();
            if (s.Length == 0 || s.StartsWith('#') || s.StartsWith("//"))
                continue;
            // With semicolons or tabs present, a comma is read as a decimal separator, so
            // "1,5;2,5;3" gives 1.5, 2.5 and 3.
            var fields = s.Contains(';') || s.Contains('\t')
                ? s.Split([';', '\t'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim().Replace(',', '.')).ToArray()
                : s.Split([' ', ',', ';', '\t'], StringSplitOptions.RemoveEmptyEntries);
            double? N(int i) => i < fields.Length && double.TryParse(
                fields[i],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var v) && double.IsFinite(v) ? v : null;
            if ((N(0) is not null || (fields.Length > 0 && fields[0].Any(char.IsLetter)))
                && N(1) is double north && N(2) is double east && N(3) is double elevation)
            {
                // Northing is the survey y and easting the x, so the pair is swapped into x/y
                // order.
                pts.Add(new Vec3(east, north, elevation));
                continue;
            }
            if (N(0) is double x && N(1) is double y && N(2) is double z)
                pts.Add(new Vec3(x, y, z));
        }
        return pts;
    }

    internal static (long X, long Y) Key(double x, double y) =>
        ((long)Math.Round(x * 1e6), (long)Math.Round(y * 1e6));

    private sealed class BowyerWatson
    {
        private readonly int _n;
        private readonly List<(double X, double Y)> _xy;
        private readonly List<(int A, int B, int C, double Cx, double Cy, double R2, bool Alive)> _tris = new();
        private readonly Dictionary<(int, int), int> _owner = new();
        // Triangles with no finite circumcircle; every insert re-examines them.
        private readonly List<int> _flat = new();

        public BowyerWatson(IReadOnlyList<Vec3> pts)
        {
            _n = pts.Count;
            double minX = pts.Min(p => p.X);
            double minY = pts.Min(p => p.Y);
            double maxX = pts.Max(p => p.X);
            double maxY = pts.Max(p => p.Y);
            // The super-triangle is twenty times the larger extent, and never smaller than 1e-9 so
            // a single repeated x/y position still gets an enclosing triangle. For a 100 × 40
            // extent its corners sit at ±2000 around the centre.
            double size = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-9) * 20;
            double cx = (minX + maxX) / 2;
            double cy = (minY + maxY) / 2;
            // Centred coordinates keep the circumcircle arithmetic well conditioned.
            _xy = pts.Select(p => (p.X - cx, p.Y - cy)).ToList();
            _xy.Add((-size, -size));
            _xy.Add((size, -size));
            _xy.Add((0, size));
            Add(_n, _n + 1, _n + 2);
        }

        private void Add(int a, int b, int c)
        {
            var (ax, ay) = _xy[a];
            var (bx, by) = _xy[b];
            var (cx, cy) = _xy[c];
            // Vertices are reordered counter-clockwise so every directed edge (a,b) in _owner has
            // its triangle on the left; Locate and the cavity walk look up the twin edge (v,u) to
            // find the neighbour across.
            if ((bx - ax) * (cy - ay) - (by - ay) * (cx - ax) < 0)
            {
                (b, c) = (c, b);
                (bx, by) = _xy[b];
                (cx, cy) = _xy[c];
            }
            int t = _tris.Count;
            _owner[(a, b)] = t;
            _owner[(b, c)] = t;
            _owner[(c, a)] = t;
            double den = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            // Collinear vertices give a zero denominator; such a triangle gets an infinite radius
            // so InCircle always reports the point inside, and it is kept in _flat so every later
            // insert re-examines it.
            if (Math.Abs(den) < 1e-300)
            {
                _tris.Add((a, b, c, 0, 0, double.PositiveInfinity, true));
                _flat.Add(t);
                return;
            }
            double a2 = ax * ax + ay * ay;
            double b2 = bx * bx + by * by;
            double c2 = cx * cx + cy * cy;
            double ux = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / den;
            double uy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / den;
            _tris.Add((a, b, c, ux, uy, (ax - ux) * (ax - ux) + (ay - uy) * (ay - uy), true));
        }

        private bool InCircle(int t, double px, double py)
        {
            var tri = _tris[t];
            double dx = px - tri.Cx;
            double dy = py - tri.Cy;
            // The 1e-12 relative slack counts a point sitting on the circumcircle, up to rounding,
            // as inside, so cocircular points (a square grid, for example) are split consistently
            // rather than left to rounding noise.
            return !(dx * dx + dy * dy > tri.R2 * 1.000000000001);
        }

        private double Side(int a, int b, double px, double py) =>
            (_xy[b].X - _xy[a].X) * (py - _xy[a].Y) - (_xy[b].Y - _xy[a].Y) * (px - _xy[a].X);

        // Walks from the newest triangle towards the point; -1 if the walk
        // doesn't settle.
        private int Locate(double px, double py)
        {
            int t = _tris.Count - 1;
            // The step limit stops a walk that cycles on nearly degenerate triangles; a -1 result
            // makes Insert fall back to a linear scan for a triangle whose circumcircle holds the
            // point.
            for (int step = 0; step <= _tris.Count; step++)
            {
                var tri = _tris[t];
                int next = -1;
                foreach (var (u, v) in new[] { (tri.A, tri.B), (tri.B, tri.C), (tri.C, tri.A) })
                {
                    if (Side(u, v, px, py) < 0 && _owner.TryGetValue((v, u), out int neighbour))
                    {
                        next = neighbour;
                        break;
                    }
                }
                if (next < 0)
                    return t;
                t = next;
            }
            return -1;
        }

        public void Insert(IEnumerable<int> batch)
        {
            var cavity = new List<int>();
            var visited = new HashSet<int>();
            var stack = new Stack<int>();
            // Points go in sorted by x then y, so the walk from the newest triangle starts close
            // to the next point, and the same input always gives the same mesh.
            foreach (int point in batch.OrderBy(i => _xy[i].X).ThenBy(i => _xy[i].Y))
            {
                _inserted++;
                var (px, py) = _xy[point];
                cavity.Clear();
                visited.Clear();
                stack.Clear();
                // Located on a triangle whose circumcircle holds the point, the walk grows the
                // cavity through neighbours whose circumcircles also contain it.
                int start = Locate(px, py);
                if (start < 0)
                {
                    for (int k = 0; k < _tris.Count; k++)
                    {
                        if (_tris[k].Alive && InCircle(k, px, py))
                        {
                            start = k;
                            break;
                        }
                    }
                }
                if (start >= 0)
                {
                    stack.Push(start);
                    visited.Add(start);
                }
                foreach (int flat in _flat)
                {
                    if (_tris[flat].Alive && visited.Add(flat))
                        stack.Push(flat);
                }
                while (stack.TryPop(out int cur))
                {
                    // The located triangle is taken into the cavity even if rounding puts the
                    // point just outside its circumcircle, so every insert removes at least one
                    // triangle and the point is never skipped.
                    if (cur != start && !InCircle(cur, px, py))
                        continue;
                    cavity.Add(cur);
                    var tri = _tris[cur];
                    foreach (var (u, v) in new[] { (tri.A, tri.B), (tri.B, tri.C), (tri.C, tri.A) })
                    {
                        if (_owner.TryGetValue((v, u), out int neighbour) && _tris[neighbour].Alive && visited.Add(neighbour))
                            stack.Push(neighbour);
                    }
                }
                // Sorting the cavity makes the edge dictionary's fill order, and so the order of
                // the new triangles, independent of stack order, keeping the result deterministic.
                cavity.Sort();
                var edgeCount = new Dictionary<(int, int), int>();
                foreach (int dead in cavity)
                {
                    var tri = _tris[dead];
                    var killed = tri;
                    killed.Alive = false;
                    _tris[dead] = killed;
                    foreach (var (u, v) in new[] { (tri.A, tri.B), (tri.B, tri.C), (tri.C, tri.A) })
                    {
                        // Only the directed edges still owned by the dying triangle are removed;
                        // an edge already reassigned to a triangle added earlier in this insert
                        // keeps its owner.
                        if (_owner.TryGetValue((u, v), out int owner) && owner == dead)
                            _owner.Remove((u, v));
                        var key = u < v ? (u, v) : (v, u);
                        edgeCount[key] = edgeCount.GetValueOrDefault(key) + 1;
                    }
                }
                _flat.RemoveAll(f => !_tris[f].Alive);
                // An edge seen once lies on the cavity boundary; fan it to the new point.
                foreach (var ((u, v), count) in edgeCount)
                {
                    // An edge counted twice is shared by two dead triangles and lies inside the
                    // cavity, so it is not refanned.
                    if (count == 1)
                        Add(u, v, point);
                }
            }
        }

        public List<(int, int, int)> Triangles() =>
            _tris
                .Where(t => t.Alive && t.A < _n && t.B < _n && t.C < _n)
                .Select(t => (t.A, t.B, t.C))
                .ToList();
    }
}
