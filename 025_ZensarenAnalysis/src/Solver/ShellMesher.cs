/*
 * Meshes a set of planar polygonal pieces into quadrilaterals, with leftover triangles, so that
 * pieces sharing a boundary chord also share its nodes. Mesh first finds, through a spatial hash,
 * the hard nodes and corners lying on each piece side, and records the smallest part size any
 * piece requests for each chord. A second pass subdivides each chord once, caching the new nodes,
 * and meshes each piece in a 2-D frame of its own plane. Four-sided pieces with matching opposite
 * counts get a transfinite grid; other pieces, and any grid with a non-convex cell, get a
 * triangulation whose triangles are paired into quads. Generated nodes are appended after the
 * given ones.
 */
using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

public static class ShellMesher
{
    /// <summary>
    /// Lowest corner-angle score a triangle pair must reach to become a quad; on Quality's scale,
    /// 0.35 lets each quad angle stray at most 0.65 × 90° = 58.5° from a right angle.
    /// </summary>
    public const double MinQuality = 0.35;
    public static ShellMesh Mesh(
        IReadOnlyList<Vec3> nodes, IReadOnlyList<MeshPiece> pieces, IReadOnlyCollection<int> hard,
        double size, double tolerance = 1e-6)
    {
        // The negated test also rejects a NaN size.
        if (!(size > 0)) throw new ArgumentOutOfRangeException(nameof(size));
        // Working node list: given nodes keep their indices and every generated node is appended
        // after them.
        var all = nodes.ToList();
        var faces = new List<MeshFace>();
        // Subdivision cache: for each chord keyed by (smaller, larger) index, the ids of its
        // interior nodes running from the smaller end.
        var edges = new Dictionary<(int, int), int[]>();
        // Hash cell edge is the target size but at least 0.25, so a very small size does not
        // multiply the cells scanned per segment.
        var cell = Math.Max(size, 0.25);
        var grid = new Dictionary<(long, long, long), List<int>>();
        (long, long, long) Key(Vec3 p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));
        // Yields every cell in the inclusive box between two cell keys, x outermost.
        static IEnumerable<(long, long, long)> Cells((long, long, long) first, (long, long, long) last)
        {
            for (var x = first.Item1; x <= last.Item1; x++)
                for (var y = first.Item2; y <= last.Item2; y++)
                    for (var z = first.Item3; z <= last.Item3; z++)
                        yield return (x, y, z);
        }
        // Cells touched by a cube one cell wide centred on q: at most two per axis, so at most
        // eight.
        IEnumerable<(long, long, long)> Around(Vec3 q) =>
            Cells(Key(q - new Vec3(cell, cell, cell) * 0.5), Key(q + new Vec3(cell, cell, cell) * 0.5));
        // Only hard nodes and piece corners enter the hash, so only they can be found lying on a
        // side; Distinct keeps a node from being listed twice in its cell.
        foreach (var c in hard.Concat(pieces.SelectMany(p => p.Corners)).Distinct())
        {
            var key = Key(nodes[c]);
            if (!grid.TryGetValue(key, out var list)) grid[key] = list = new();
            list.Add(c);
        }
        // The given nodes lying on the segment a–b, ordered from a.
        List<int> OnEdge(int a, int b)
        {
            var pa = all[a]; var pb = all[b];
            var len = (pb - pa).Length;
            var dir = (pb - pa) * (1.0 / len);
            var lo = Key(new Vec3(Math.Min(pa.X, pb.X) - tolerance, Math.Min(pa.Y, pb.Y) - tolerance, Math.Min(pa.Z, pb.Z) - tolerance));
            var hi = Key(new Vec3(Math.Max(pa.X, pb.X) + tolerance, Math.Max(pa.Y, pb.Y) + tolerance, Math.Max(pa.Z, pb.Z) + tolerance));
            var hits = new List<(double, int)>();
            var boxCount = (hi.Item1 - lo.Item1 + 1) * (hi.Item2 - lo.Item2 + 1) * (hi.Item3 - lo.Item3 + 1);
            // Scans the segment's whole bounding box when it has at most 4 × (len/cell + 2) cells,
            // otherwise samples along it. Example: a diagonal of length 10 with cell 1 spans over
            // a thousand box cells against a limit of 48, so 22 points half a cell apart, the last
            // clamped to b, are taken and the cells around each gathered.
            var cells = boxCount <= 4 * (len / cell + 2)
                ? Cells(lo, hi)
                : Enumerable.Range(0, (int)(len / (cell / 2)) + 2)
                    .Select(s => pa + dir * Math.Min(len, s * cell / 2))
                    .SelectMany(q => Around(q))
                    .Distinct();
            foreach (var k in cells)
            {
                if (!grid.TryGetValue(k, out var found)) continue;
                foreach (var n in found)
                {
                    // The endpoints themselves are never hits.
                    if (n == a || n == b) continue;
                    var o = all[n] - pa;
                    var along = Vec3.Dot(o, dir);
                    // A hit must lie strictly between the ends, at least tolerance from each, and
                    // within tolerance of the line.
                    if (along <= tolerance || along >= len - tolerance) continue;
                    if ((o - dir * along).Length > tolerance) continue;
                    hits.Add((along, n));
                }
            }
            // Ordered by distance from a along the segment.
            return hits.OrderBy(h => h.Item1).Select(h => h.Item2).Distinct().ToList();
        }
        // Each side runs through the given nodes lying on it; the chords between
        // them are subdivided once and shared by every piece that uses them.
        var fixedEdges = new List<List<int>>[pieces.Count];
        // Smallest part size any piece using a chord asks for; it must be complete before Seg
        // first runs, which is why the pieces are walked twice.
        var partSize = new Dictionary<(int, int), double>();
        // A null or non-positive piece size falls back to the global size; otherwise the smaller
        // wins, so a piece can only refine.
        double PartSize(MeshPiece piece) => piece.Size is > 0 ? Math.Min(piece.Size.Value, size) : size;
        // Interior node ids of chord a–b ordered from a, created on first request and reused
        // afterwards, so pieces sharing a chord share its nodes.
        int[] Seg(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            if (!edges.TryGetValue(key, out var ids))
            {
                var (p, q) = (all[key.Item1], all[key.Item2]);
                // Part count is ceil(length / part size), at least 1; the 1e-6 stops a length that
                // is an exact multiple from gaining a part by rounding. Example: length 1.0 with
                // part size 0.3 gives ceil(3.33) = 4 parts and nodes at 0.25, 0.5 and 0.75 of the
                // chord.
                var n = Math.Max(1, (int)Math.Ceiling((q - p).Length / partSize.GetValueOrDefault(key, size) - 1e-6));
                ids = new int[n - 1];
                for (var i = 1; i < n; i++)
                {
                    all.Add(p + (q - p) * (i / (double)n));
                    ids[i - 1] = all.Count - 1;
                }
                edges[key] = ids;
            }
            // Cached ids run from the smaller index, so they are reversed when the chord is walked
            // the other way.
            return a < b ? ids : Enumerable.Reverse(ids).ToArray();
        }
        // Corner order whose Newell normal agrees with the piece's given normal, or its own when
        // none is given; reversed otherwise.
        List<int> Oriented(MeshPiece piece)
        {
            var normal = VecMath.NewellNormal(piece.Corners.Select(c => all[c]).ToList());
            var wanted = (piece.Normal ?? normal).Normalized();
            return Vec3.Dot(normal, wanted) < 0 ? piece.Corners.Reverse().ToList() : piece.Corners.ToList();
        }
        // First pass: side lists through the found nodes, and part sizes per chord; pieces with
        // fewer than three corners are skipped in both passes and yield no faces.
        for (var pi = 0; pi < pieces.Count; pi++)
        {
            var piece = pieces[pi];
            if (piece.Corners.Count < 3) continue;
            var oriented = Oriented(piece);
            var sides = new List<List<int>>();
            for (var k = 0; k < oriented.Count; k++)
            {
                int a = oriented[k], b = oriented[(k + 1) % oriented.Count];
                var pts = new List<int> { a };
                pts.AddRange(OnEdge(a, b));
                pts.Add(b);
                sides.Add(pts);
                for (var i = 0; i + 1 < pts.Count; i++)
                {
                    var key = pts[i] < pts[i + 1] ? (pts[i], pts[i + 1]) : (pts[i + 1], pts[i]);
                    // A chord shared by pieces of different sizes takes the smallest, so one
                    // subdivision fits all of them.
                    partSize[key] = Math.Min(partSize.GetValueOrDefault(key, double.PositiveInfinity), PartSize(piece));
                }
            }
            fixedEdges[pi] = sides;
        }
        // Second pass, with partSize final: subdivide chords and mesh each piece.
        for (var pi = 0; pi < pieces.Count; pi++)
        {
            var piece = pieces[pi];
            if (piece.Corners.Count < 3) continue;
            var normal = (piece.Normal ?? VecMath.NewellNormal(piece.Corners.Select(c => all[c]).ToList())).Normalized();
            var oriented = Oriented(piece);
            var fe = fixedEdges[pi];
            var pts = oriented.Select(c => all[c]).ToList();
            var origin = pts[0];
            // The longest side sets the local x axis.
            var longest = Enumerable.Range(0, oriented.Count).MaxBy(i => (pts[(i + 1) % pts.Count] - pts[i]).Length);
            var ex = (pts[(longest + 1) % pts.Count] - pts[longest]);
            // Removing the normal component keeps ex in the plane even when a given normal is not
            // exactly perpendicular to that side; ey = normal × ex keeps the counter-clockwise
            // corner order counter-clockwise in 2-D.
            ex = (ex - normal * Vec3.Dot(ex, normal)).Normalized();
            var ey = Vec3.Cross(normal, ex);
            Vec2 To2(Vec3 p) => new(Vec3.Dot(p - origin, ex), Vec3.Dot(p - origin, ey));
            // Maps 2-D points back onto the plane through corner 0.
            Vec3 To3(Vec2 q) => origin + ex * q.X + ey * q.Y;
            // Full side lists in the same `oriented` order as `fe`.
            var sides = new List<List<int>>();
            for (var k = 0; k < oriented.Count; k++)
            {
                var s = fe[k];
                var chain = new List<int> { s[0] };
                // Each chord of the side contributes its interior nodes, then its end node.
                for (var i = 0; i + 1 < s.Count; i++) { chain.AddRange(Seg(s[i], s[i + 1])); chain.Add(s[i + 1]); }
                chain.RemoveAt(chain.Count - 1); // corner k+1 opens the next side
                sides.Add(chain);
            }
            List<int[]>? quads = null;
            // A structured grid needs four sides with equal counts on opposite sides; each count
            // is the side's segment count, since its end corner is left out.
            if (oriented.Count == 4 && sides[0].Count == sides[2].Count && sides[1].Count == sides[3].Count)
                quads = Transfinite(sides, all, To2, To3);
            // Also the fallback when Transfinite rejects a non-convex cell.
            quads ??= Unstructured(sides, all, To2, To3, PartSize(piece));
            foreach (var quad in quads) faces.Add(new MeshFace(pi, quad));
        }
        // Given holds the input node count, so any index at or above it is generated; Edges hands
        // back the chord subdivision cache.
        return new ShellMesh { Nodes = all, Faces = faces, Given = nodes.Count, Edges = edges };
    }

    /// <summary>Structured quads of a meshed quadrilateral: every interior point
    /// is the transfinite interpolation of its four sides, accepted only when
    /// all cells stay convex. Sides are in order, 0→1 | 1→2 | 2→3 | 3→0.</summary>
    private static List<int[]>? Transfinite(
        List<List<int>> sides, List<Vec3> all, Func<Vec3, Vec2> to2, Func<Vec2, Vec3> to3)
    {
        // m and n are the segment counts of sides 0 and 1.
        int m = sides[0].Count, n = sides[1].Count;
        var g = new int[m + 1, n + 1];
        var p = new Vec2[m + 1, n + 1];
        // Sides 2 and 3 run backwards across the grid, hence m−i and n−j; each side starts at its
        // corner, so g[0,0], g[m,0], g[m,n] and g[0,n] come from sides 0, 1, 2 and 3.
        for (var i = 0; i < m; i++) { g[i, 0] = sides[0][i]; g[m - i, n] = sides[2][i]; }
        for (var j = 0; j < n; j++) { g[m, j] = sides[1][j]; g[0, n - j] = sides[3][j]; }
        for (var i = 0; i <= m; i++)
            for (var j = 0; j <= n; j++)
                if (i == 0 || j == 0 || i == m || j == n) p[i, j] = to2(all[g[i, j]]);
        var inner = new List<(int I, int J)>();
        for (var i = 1; i < m; i++)
            for (var j = 1; j < n; j++)
            {
                var (u, v) = ((double)i / m, (double)j / n);
                // Coons patch: the two linear blends between opposite sides, minus the bilinear
                // blend of the four corners.
                p[i, j] = p[i, 0] * (1 - v) + p[i, n] * v
                        + p[0, j] * (1 - u) + p[m, j] * u
                        - (p[0, 0] * ((1 - u) * (1 - v)) + p[m, 0] * (u * (1 - v))
                         + p[m, n] * (u * v) + p[0, n] * ((1 - u) * v));
                inner.Add((i, j));
            }
        // Every cell is checked before any node is added, so a rejected piece leaves all untouched
        // for the fallback.
        for (var i = 0; i < m; i++)
            for (var j = 0; j < n; j++)
                if (!Convex(p[i, j], p[i + 1, j], p[i + 1, j + 1], p[i, j + 1])) return null;
        foreach (var (I, J) in inner)
        {
            all.Add(to3(p[I, J]));
            g[I, J] = all.Count - 1;
        }
        var quads = new List<int[]>();
        for (var i = 0; i < m; i++)
            for (var j = 0; j < n; j++) quads.Add([g[i, j], g[i + 1, j], g[i + 1, j + 1], g[i, j + 1]]);
        return quads;
    }

    /// <summary>
    /// Twice the signed area of a, b, c; positive when c lies left of a→b.
    /// </summary>
    private static double Cross(Vec2 a, Vec2 b, Vec2 c) => Vec2.Cross(b - a, c - a);
    private static bool Convex(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
    {
        var perimeter = (b - a).Length + (c - b).Length + (d - c).Length + (a - d).Length;
        // The threshold scales like an area: a unit square has perimeter 4, so 1.6e-8 against
        // cross products of 1.
        var scale = 1e-9 * perimeter * perimeter;
        // Every corner must turn left by more than the threshold, so clockwise or nearly flat
        // quads fail.
        return Cross(a, b, c) > scale && Cross(b, c, d) > scale && Cross(c, d, a) > scale && Cross(d, a, b) > scale;
    }
    /// <summary>
    /// 0 for a non-convex quad, otherwise the worst corner score 1 − |angle − 90°| / 90°: a square
    /// scores 1, a 45° corner 0.5.
    /// </summary>
    private static double Quality(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
    {
        if (!Convex(a, b, c, d)) return 0;
        var p = new[] { a, b, c, d };
        var worst = 1.0;
        for (var i = 0; i < 4; i++)
        {
            var u = p[(i + 3) % 4] - p[i];   // ‖ side  i−1 → i
            var v = p[(i + 1) % 4] - p[i];   // ‖ side  i → i+1
            var angle = Math.Acos(Math.Clamp(Vec2.Dot(u, v) / (u.Length * v.Length), -1, 1));
            worst = Math.Min(worst, 1 - Math.Abs(angle - Math.PI / 2) / (Math.PI / 2));
        }
        return worst;
    }

    /// <summary>Unstructured mesh of a counter-clockwise side list: grid points
    /// inside the boundary are added to an ear-clipped boundary triangulation,
    /// refined by flips and smoothing, then triangles are paired into quads
    /// where the quad is convex and well shaped.</summary>
    private static List<int[]>? Unstructured(
        List<List<int>> sides, List<Vec3> all, Func<Vec3, Vec2> to2, Func<Vec2, Vec3> to3, double size)
    {
        var clean = sides.SelectMany(x => x).ToList();
        // Side number of each boundary point, used by Ears.
        var side = sides.SelectMany((x, i) => x.Select(_ => i)).ToArray();
        var p = clean.Select(i => to2(all[i])).ToList();
        var nb = p.Count;
        // A negative signed area means the boundary runs clockwise in the plane frame.
        if (Area(p) < 0) throw new InvalidOperationException("A piece turning against its normal.");
        var (minX, maxX, minY, maxY) = (p.Min(q => q.X), p.Max(q => q.X), p.Min(q => q.Y), p.Max(q => q.Y));
        var nx = (int)Math.Floor((maxX - minX) / size);
        var ny = (int)Math.Floor((maxY - minY) / size);
        // Centres the grid in the bounding box: width 1.05 with size 0.25 gives nx = 4 and a 0.025
        // margin on each side.
        var (ox, oy) = (minX + (maxX - minX - nx * size) / 2, minY + (maxY - minY - ny * size) / 2);
        for (var i = 0; i <= nx; i++)
            for (var j = 0; j <= ny; j++)
            {
                // A small fixed jitter keeps grid points out of exact alignment
                // with each other and with the boundary.
                var c = new Vec2(ox + i * size + 0.00013 * size * (((i * 7) + j * 3) % 5 - 2),
                    oy + j * size + 0.00011 * size * (((i * 3) + j * 5) % 7 - 3));
                // Points closer than 0.45 × size to the boundary are dropped so none crowd the
                // boundary nodes.
                if (Inside(p, nb, c, 0.45 * size)) p.Add(c);
            }
        var tri = new Triangulation(p);
        tri.Ears(nb, side, sides.Count);
        tri.Delaunay();
        // Interior points go into the boundary-only triangulation after it is made Delaunay; their
        // indices in p are their triangulation indices.
        for (var i = nb; i < p.Count; i++) tri.Insert(i);
        // Each smoothing pass moves points, after which flips restore the Delaunay condition.
        for (var pass = 0; pass < 4; pass++) { tri.Smooth(nb); tri.Delaunay(); }
        const double minQuality = MinQuality;
        var quads = tri.Pair(minQuality);
        // Boundary points map to their given ids; interior points are appended to all at their
        // final smoothed positions.
        var index = new int[p.Count];
        for (var i = 0; i < nb; i++) index[i] = clean[i];
        for (var i = nb; i < p.Count; i++) { all.Add(to3(tri.Points[i])); index[i] = all.Count - 1; }
        return quads.Select(f => f.Select(v => index[v]).ToArray()).ToList();
    }

    /// <summary>2-D triangulation refined by edge flips, with walking point
    /// location: boundary nodes 0..nb−1, interior points afterwards.</summary>
    private sealed class Triangulation(List<Vec2> points)
    {
        public readonly List<Vec2> Points = points;
        /// <summary>
        /// Tolerance relative to the coordinate magnitudes, with a floor of 1e-12.
        /// </summary>
        private double Scale => 1e-12 * Math.Max(1, Points.Max(p => Math.Abs(p.X) + Math.Abs(p.Y)));
        /// <summary>
        /// Vertex triple per triangle, counter-clockwise.
        /// </summary>
        private readonly List<int[]> _v = [];
        /// <summary>
        /// _n[t][i] is the triangle across the edge opposite vertex i, v[i+1]–v[i+2], or −1 at the
        /// boundary.
        /// </summary>
        private readonly List<int[]> _n = [];
        /// <summary>
        /// Triangle where the next Locate walk starts.
        /// </summary>
        private int _last;

        /// <summary>Ear clipping of the boundary, widest ear first: never a flat
        /// ear, and never one whose two neighbors lie on one side. Clipping
        /// stops when no ear is left.</summary>
        public void Ears(int nb, int[] side, int count)
        {
            // Boundary index x opens a new side.
            bool Corner(int x) => x == 0 || side[x - 1] != side[x];
            // x is side s itself or the corner where s ends and s+1 begins
            bool Has(int x, int s) => side[x] == s || (Corner(x) && ((side[x] - 1 + count) % count) == s);
            // True when a and t lie on one side, counting a corner as the end of the previous side
            // too.
            bool OneSide(int a, int t) => Has(t, side[a]) || (Corner(a) && Has(t, (side[a] - 1 + count) % count));
            // Boundary points still on the remaining polygon, in order.
            var rem = Enumerable.Range(0, nb).ToList();
            var tris = new List<int[]>();
            while (rem.Count > 3)
            {
                var bestAngle = -1.0;
                var bestI = -1;
                for (var i = 0; i < rem.Count; i++)
                {
                    var a = rem[(i - 1 + rem.Count) % rem.Count];
                    int b = rem[i], c = rem[(i + 1) % rem.Count];
                    var p = Points[a]; var q = Points[b]; var r = Points[c];
                    // The flatness threshold grows with the ear's two edge lengths.
                    if (Cross(p, q, r) <= Scale * ((q - p).Length + (r - q).Length)) continue; // flat
                    // With a and c on one side, chord a–c would run along that straight side.
                    if (rem.Count > 3 && OneSide(a, c)) continue;  // both neighbors on one side
                    // An ear must hold no other remaining boundary node, or it would leave the polygon.
                    if (rem.Any(x => x != a && x != b && x != c && Cross(p, q, Points[x]) >= 0 &&
                        Cross(q, r, Points[x]) >= 0 && Cross(r, p, Points[x]) >= 0)) continue;

                    // Among valid ears, the one with the largest smallest angle wins.
                    var angle = MinAngle(p, q, r);
                    if (angle > bestAngle) { bestAngle = angle; bestI = i; }
                }
                if (bestI < 0) break;                                 // no ear left
                tris.Add([rem[(bestI - 1 + rem.Count) % rem.Count], rem[bestI], rem[(bestI + 1) % rem.Count]]);
                rem.RemoveAt(bestI);
            }
            // The last three points form a triangle only if they turn left.
            if (rem.Count == 3 && Cross(Points[rem[0]], Points[rem[1]], Points[rem[2]]) > 0) tris.Add([rem[0], rem[1], rem[2]]);
            // Neighbours start unknown; Link fills them.
            foreach (var t in tris) { _v.Add(t); _n.Add([-1, -1, -1]); }
            Link();
        }

        private static double MinAngle(Vec2 a, Vec2 b, Vec2 c)
        {
            double Ang(Vec2 p, Vec2 q, Vec2 r)
            {
                var u = q - p; var v = r - p;
                return Math.Acos(Math.Clamp(Vec2.Dot(u, v) / (u.Length * v.Length), -1, 1));
            }
            return Math.Min(Ang(a, b, c), Math.Min(Ang(b, c, a), Ang(c, a, b)));
        }

        /// <summary>
        /// Matches each directed edge with its reverse, so it needs consistently counter-clockwise
        /// triangles; an edge without a reverse stays −1.
        /// </summary>
        private void Link()
        {
            var edges = new Dictionary<(int, int), (int Tri, int Opp)>();
            for (var t = 0; t < _v.Count; t++)
                for (var i = 0; i < 3; i++)
                {
                    var key = (_v[t][(i + 1) % 3], _v[t][(i + 2) % 3]);
                    if (edges.TryGetValue((key.Item2, key.Item1), out var other))
                    {
                        _n[t][i] = other.Tri;
                        _n[other.Tri][other.Opp] = t;
                    }
                    else edges[key] = (t, i);
                }
        }

        /// <summary>
        /// Determinant after moving d to the origin: positive when d lies inside the circumcircle
        /// of the counter-clockwise triangle t; the threshold uses the fourth power of the scale,
        /// matching the determinant's degree.
        /// </summary>
        private bool InCircle(int t, Vec2 d)
        {
            var a = Points[_v[t][0]] - d; var b = Points[_v[t][1]] - d; var c = Points[_v[t][2]] - d;
            var det = (a.X * a.X + a.Y * a.Y) * Vec2.Cross(b, c) - (b.X * b.X + b.Y * b.Y) * Vec2.Cross(a, c)
                    + (c.X * c.X + c.Y * c.Y) * Vec2.Cross(a, b);
            var scale = a.Length + b.Length + c.Length;
            return det > 1e-10 * scale * scale * scale * scale;
        }

        /// <summary>
        /// Cyclic shift making vertex k slot 0, with neighbour slots kept aligned.
        /// </summary>
        private void Rotate(int t, int k)
        {
            if (k == 0) return;
            var v = _v[t]; var n = _n[t];
            _v[t] = [v[k], v[(k + 1) % 3], v[(k + 2) % 3]];
            _n[t] = [n[k], n[(k + 1) % 3], n[(k + 2) % 3]];
        }

        /// <summary>Redirects t's link to neighbor `from` to point at `to`.</summary>
        private void Repoint(int t, int from, int to)
        {
            if (t < 0) return;
            for (var i = 0; i < 3; i++) if (_n[t][i] == from) _n[t][i] = to;
        }

        /// <summary>
        /// The edge opposite k is flipped only when the neighbour's far vertex d lies inside t's
        /// circumcircle and quad a, b, d, c is strictly convex, so both new triangles turn left.
        /// </summary>
        private bool Illegal(int t, int k)
        {
            var o = _n[t][k];
            if (o < 0) return false;
            var d = Points[_v[o].First(x => x != _v[t][(k + 1) % 3] && x != _v[t][(k + 2) % 3])];
            if (!InCircle(t, d)) return false;
            var a = Points[_v[t][k]]; var b = Points[_v[t][(k + 1) % 3]]; var c = Points[_v[t][(k + 2) % 3]];
            var perimeter = (b - a).Length + (c - a).Length + (d - b).Length + (d - c).Length;
            var margin = 1e-10 * perimeter * perimeter;
            return Cross(a, b, d) > margin && Cross(a, d, c) > margin;
        }

        /// <summary>In place flip: (a,b,c) and (d,c,b) on shared edge b–c
        /// become (a,b,d) and (a,d,c).</summary>
        private (int, int) Flip(int t, int k)
        {
            // Now t reads (a,b,c) with t2 across b–c.
            Rotate(t, k);
            var t2 = _n[t][0];
            var a = _v[t][0]; var b = _v[t][1]; var c = _v[t][2];
            // t2 holds the shared edge reversed, so with d leading it reads (d,c,b).
            Rotate(t2, Array.FindIndex(_v[t2], x => x != b && x != c));
            var d2 = _v[t2][0];
            var tc = _n[t][1]; var tb = _n[t][2];
            // In (d,c,b), slot 1 holds the neighbour across b–d and slot 2 the one across d–c;
            // each is placed opposite the matching edge in the new triangles.
            var dc = _n[t2][1]; var db = _n[t2][2];
            _v[t] = [a, b, d2]; _n[t] = [dc, t2, tb];
            _v[t2] = [a, d2, c]; _n[t2] = [db, tc, t];
            // Only outside neighbours whose adjacent triangle changed are redirected.
            Repoint(dc, t2, t); Repoint(tc, t, t2);
            return (t, t2);
        }

        public void Delaunay()
        {
            var queue = new Stack<(int, int)>();
            for (var t = 0; t < _v.Count; t++) for (var k = 0; k < 3; k++) queue.Push((t, k));
            // Caps the pops: 20 triangles give 50 × 30 × 3 = 4500; when it runs out, remaining
            // edges are left as they are.
            var budget = 50 * (_v.Count + 10) * 3;
            while (queue.Count > 0 && budget-- > 0)
            {
                var (t, k) = queue.Pop();
                if (!Illegal(t, k)) continue;
                var (t1, t2) = Flip(t, k);
                for (var i = 0; i < 3; i++) { queue.Push((t1, i)); queue.Push((t2, i)); }
            }
        }

        /// <summary>Walk to the triangle holding p, or −1 outside the mesh.</summary>
        private int Locate(Vec2 p)
        {
            // Starting from the last insertion keeps the walk short for nearby points.
            var t = _last < _v.Count ? _last : 0;
            for (var guard = 0; guard < 4 * _v.Count + 10; guard++)
            {
                var outside = false;
                for (var i = 0; i < 3; i++)
                {
                    var a = Points[_v[t][(i + 1) % 3]]; var b = Points[_v[t][(i + 2) % 3]];
                    // Steps across the first edge p lies strictly right of; at a boundary edge
                    // there is no step, so a point outside can end in a boundary triangle, which
                    // Insert's strict-inside test then turns away.
                    if (Cross(a, b, p) < 0 && _n[t][i] >= 0) { t = _n[t][i]; outside = true; break; }
                }
                if (!outside) return t;
            }
            // Degenerate walk: fall back to a scan.
            for (var x = 0; x < _v.Count; x++)
                if (Enumerable.Range(0, 3).All(k => Cross(Points[_v[x][(k + 1) % 3]], Points[_v[x][(k + 2) % 3]], p) >= 0))
                    return x;
            return -1;
        }

        public void Insert(int i)
        {
            var p = Points[i];
            var t = Locate(p);
            if (t < 0) return;  // outside the mesh
            var (a, b, c) = (_v[t][0], _v[t][1], _v[t][2]);
            // Within 10 × Scale of any of the three edges.
            if (Cross(Points[b], Points[c], p) <= Scale * 10 || Cross(Points[c], Points[a], p) <= Scale * 10 ||
                Cross(Points[a], Points[b], p) <= Scale * 10)
            {
                // Near an edge or on top of a node: duplicates are the flip
                // algorithm's worst case, a whisper off-center is harmless.
                var midpoint = (Points[a] + Points[b] + Points[c]) * (1.0 / 3);
                // Moves the point 1% toward the centroid and stores the new position.
                p += (midpoint - p) * 0.01;
                Points[i] = p;
                if (Cross(Points[b], Points[c], p) <= 0 || Cross(Points[c], Points[a], p) <= 0 ||
                    Cross(Points[a], Points[b], p) <= 0)
                    return; // still not strictly inside: the point is left out
            }
            var (n0, n1, n2) = (_n[t][0], _n[t][1], _n[t][2]);
            var t1 = _v.Count; var t2 = _v.Count + 1;
            // Splits t into three triangles sharing i: t keeps edge b–c and neighbour n0, t1 takes
            // c–a, t2 takes a–b.
            _v[t] = [i, b, c]; _n[t] = [n0, t1, t2];
            _v.Add([i, c, a]); _n.Add([n1, t2, t]);
            _v.Add([i, a, b]); _n.Add([n2, t, t1]);
            // n0 already points at t.
            Repoint(n1, t, t1); Repoint(n2, t, t2);
            _last = t;
            var stack = new Stack<int>([t, t1, t2]);
            while (stack.Count > 0)
            {
                var x = stack.Pop();
                // Only the edge opposite the new point can have become illegal; each flip yields
                // two triangles holding i, which are checked in turn.
                var k = Array.IndexOf(_v[x], i);
                if (k < 0 || !Illegal(x, k)) continue;
                var (f1, f2) = Flip(x, k);
                stack.Push(f1); stack.Push(f2);
            }
        }

        /// <summary>Laplacian smoothing of interior points (never boundary).</summary>
        public void Smooth(int nb)
        {
            // Triangles touching each point, built once per pass.
            var ring = new List<int>[Points.Count];
            for (var i = 0; i < Points.Count; i++) ring[i] = new();
            for (var t = 0; t < _v.Count; t++) foreach (var v in _v[t]) ring[v].Add(t);
            for (var i = nb; i < Points.Count; i++)
            {
                if (ring[i].Count == 0) continue;
                var adjacent = ring[i].SelectMany(t => _v[t]).Where(x => x != i).Distinct().ToList();
                // Positions change in place, so later points use already-smoothed neighbours.
                var centroid = adjacent.Aggregate(new Vec2(0, 0), (s, x) => s + Points[x]) * (1.0 / adjacent.Count);
                var old = Points[i];
                Points[i] = centroid;
                // The move is undone if any incident triangle flattens or inverts.
                if (ring[i].Any(t => Cross(Points[_v[t][0]], Points[_v[t][1]], Points[_v[t][2]]) <= Scale)) Points[i] = old;
            }
        }

        /// <summary>Greedy matching on the quad quality — the best-shaped quads
        /// first — and whatever stays alone remains a triangle.</summary>
        public List<int[]> Pair(double minQuality)
        {
            var candidates = new List<(double Q, int A, int B, int[] Corners)>();
            for (var t = 0; t < _v.Count; t++)
                for (var i = 0; i < 3; i++)
                {
                    var o = _n[t][i];
                    // o < t skips boundary edges (−1) and edges already seen from the other
                    // triangle.
                    if (o < t) continue;
                    var a = _v[t][i];
                    var (b, c) = (_v[t][(i + 1) % 3], _v[t][(i + 2) % 3]);
                    var d = _v[o].First(x => x != b && x != c);
                    // a, b, d, c walk the pair's outline counter-clockwise, the shared edge b–c
                    // becoming a diagonal.
                    var corners = new[] { a, b, d, c };
                    var q = Quality(Points[a], Points[b], Points[d], Points[c]);
                    if (q >= minQuality) candidates.Add((q, t, o, corners));
                }
            var used = new bool[_v.Count];
            var quads = new List<int[]>();
            // Best quality first; a pair touching an already used triangle is skipped.
            foreach (var (_, t, o, corners) in candidates.OrderByDescending(c => c.Q))
            {
                if (used[t] || used[o]) continue;
                used[t] = used[o] = true;
                quads.Add(corners);
            }
            // Unpaired triangles stay as three-index faces.
            for (var t = 0; t < _v.Count; t++) if (!used[t]) quads.Add(_v[t]);
            return quads;
        }
    }
    private static double Area(List<Vec2> p) => Polygon2.SignedArea(p);

    /// <summary>Inside the polygon and at least `margin` from each side.</summary>
    private static bool Inside(List<Vec2> p, int nb, Vec2 q, double margin)
    {
        var inside = false;
        for (var a = 0; a < nb; a++)
        {
            var (s, t) = (p[a], p[(a + 1) % nb]);
            var d = t - s;
            // Ray cast toward +x: each edge crossing the ray flips the parity.
            if ((s.Y > q.Y) != (t.Y > q.Y) && q.X < s.X + (q.Y - s.Y) * (t.X - s.X) / (t.Y - s.Y)) inside = !inside;
            // A zero-length edge gets no distance test; its ray test cannot flip the parity
            // either.
            if (d.Length < 1e-12) continue;
            // Clamping u measures distance to the nearest point of the segment, not of its line.
            var u = Math.Clamp(Vec2.Dot(q - s, d) / (d.Length * d.Length), 0, 1);
            if ((q - (s + d * u)).Length < margin) return false;
        }
        return inside;
    }
}
