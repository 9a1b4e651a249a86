namespace Zensaren.Geometry;

/// <summary>
/// Builds the caps that close solids where clip planes cut them. Each solid's
/// section on each plane is outlined from its faces and clipped by the other
/// planes. The outline is triangulated with its holes. Rim edges are left out
/// where another solid with the same key already runs along them on that plane.
/// </summary>
public static class SectionCaps
{
    const double Tol = 1e-06;
    const double SeamTol = 1e-05;

    /// Cap meshes by solid, without the faces.
    public static TriMesh[] Make(IReadOnlyList<Solid> solids, IReadOnlyList<ClipPlane> planes,
        IReadOnlyList<string>? keys = null, double lift = 0) =>
        MakeWithFaces(solids, planes, keys, lift).Meshes;

    public static (TriMesh[] Meshes, List<CapFace>[] Faces) MakeWithFaces(
        IReadOnlyList<Solid> solids, IReadOnlyList<ClipPlane> planes, IReadOnlyList<string>? keys = null,
        double lift = 0)
    {
        int n = solids.Count;
        var mine = new List<Piece>[n];
        for (int i = 0; i < n; i++) mine[i] = new List<Piece>();

        var planesN = new ClipPlane[planes.Count];
        for (int i = 0; i < planes.Count; i++)
        {
            double l = planes[i].Normal.Length;
            // A plane with a zero normal becomes a fixed unit plane, so later divisions by the
            // length cannot blow up.
            planesN[i] = l < 1e-12 ? new ClipPlane(Vec3.UnitZ, 1) : new ClipPlane(planes[i].Normal * (1 / l), planes[i].Constant / l);
        }

        // A solid entirely behind any plane gets no caps at all; otherwise it is
        // capped on each plane it straddles.
        var whole = new bool[n];
        var inside = new bool[n, planesN.Length];
        for (int s = 0; s < n; s++)
        {
            for (int p = 0; p < planesN.Length; p++)
            {
                double min = double.MaxValue, max = double.MinValue;
                foreach (var v in solids[s].Vertices)
                {
                    double d = planesN[p].Distance(v);
                    min = Math.Min(min, d);
                    max = Math.Max(max, d);
                }
                // A solid entirely behind even one plane is dropped from every plane, not just
                // that one.
                if (max < 0) whole[s] = true;
                // Straddling needs a vertex strictly behind and one on or in front; a solid only
                // touching the plane is not capped there.
                inside[s, p] = min < 0 && max >= 0;
            }
        }

        for (int p = 0; p < planesN.Length; p++)
        {
            // The other planes' traces on this one.
            var frame = new PlaneFrame(planesN[p]);
            var lines = new List<Line>();
            bool tooFar = false;
            for (int q = 0; q < planesN.Length; q++)
            {
                if (q == p) continue;
                if (frame.LineOf(planesN[q], lift) is Line l) lines.Add(l);
                else if (Vec3.Dot(planesN[q].Normal, frame.O) + planesN[q].Constant < -Tol)
                    tooFar = true; // plane q retains nothing of p's
            }
            if (tooFar) continue;

            // Each solid's clipped profile first, then each cap's rim edges
            // against the other solids' profiles on this plane.
            var profiles = new List<(int Solid, List<Vec2[]> Loops)>();
            for (int s = 0; s < n; s++)
            {
                if (!whole[s] && inside[s, p])
                {
                    var loops = Loops(solids[s], planesN[p], frame, lines);
                    if (loops.Count > 0) profiles.Add((s, loops));
                }
            }
            // All profiles on the plane are built before any rim edges, since each cap's edges are
            // tested against every other profile.
            foreach (var (s, loops) in profiles)
                mine[s].Add(new Piece(frame, loops, Edges(s, loops, profiles, keys)));
        }

        // One mesh per solid; a solid with no caps gets an empty mesh.
        var meshes = new TriMesh[n];
        var faces = new List<CapFace>[n];
        for (int i = 0; i < n; i++)
        {
            meshes[i] = mine[i].Count == 0 ? TriMesh.Empty : Mesh(mine[i], lift);
            faces[i] = new List<CapFace>();
            foreach (var c in mine[i])
            {
                var f = c.Plane;
                // Origin is moved by lift along the plane's normal, as the mesh is.
                faces[i].Add(new CapFace(f.O + f.N * lift, f.U, f.V, -f.N, c.Loops.ToArray()));
            }
        }
        return (meshes, faces);
    }

    // ---- The outline where a plane stops -------------------------------

    static Vec2 Cross(Vec2 a, Vec2 b, double fa, double fb) => a + (b - a) * (fa / (fa - fb));

    static List<Vec2[]> Loops(Solid s, ClipPlane cut, PlaneFrame plane, List<Line> lines)
    {
        var chords = new List<(Vec2 P, Vec2 Q)>();
        var depth = new double[s.Vertices.Length];
        for (int i = 0; i < depth.Length; i++) depth[i] = cut.Distance(s.Vertices[i]);
        var hits = new List<(double T, Vec2 P)>();
        foreach (var f in s.Faces)
        {
            // This direction is the line where the face's plane meets the cut; a face parallel to
            // the cut has none and adds no chords.
            var d = Vec3.Cross(f.Normal, cut.Normal);
            if (d.Length < 1e-9) continue;

            hits.Clear();
            AddHits(s, f.Outer, depth, d, plane, hits);
            foreach (var h in f.Holes) AddHits(s, h, depth, d, plane, hits);
            hits.Sort((a, b) => a.T.CompareTo(b.T));
            // Crossings sorted along the face's line through the plane pair up as enter and leave,
            // so each pair is a chord inside the face; an odd last crossing is left unpaired.
            for (int i = 0; i + 1 < hits.Count; i += 2) chords.Add((hits[i].P, hits[i + 1].P));
        }
        if (chords.Count == 0) return [];

        // Each chord clipped to the kept side of every line.
        var segs = new List<(Vec2 P, Vec2 Q)>();
        foreach (var (p0, q0) in chords)
        {
            var p = p0;
            var q = q0;
            bool kept = true;
            foreach (var l in lines)
            {
                double a = l.Side(p), b = l.Side(q);
                // A chord wholly on the dropped side of any line is gone; otherwise the end on the
                // dropped side is moved onto the line.
                if (a < 0 && b < 0) { kept = false; break; }
                if (a < 0) p = Cross(p, q, a, b);
                else if (b < 0) q = Cross(p, q, a, b);
            }
            if (kept && (q - p).Length > Tol) segs.Add((p, q));
        }

        // Along each line, the stretches between the chords' crossings close
        // the outline there, clipped by the other lines.
        var hitList = new List<(double T, Vec2 P)>();
        for (int k = 0; k < lines.Count; k++)
        {
            var line = lines[k];
            hitList.Clear();
            foreach (var (p0, q0) in chords)
            {
                double a = line.Side(p0), b = line.Side(q0);
                // Only chords that cross this line give a crossing; the crossings, sorted along
                // the line, pair up into the stretches inside the section.
                if ((a >= 0) == (b >= 0)) continue;
                var x = Cross(p0, q0, a, b);
                hitList.Add((Vec2.Dot(x - line.Origin, line.Dir), x));
            }
            hitList.Sort((a, b) => a.T.CompareTo(b.T));
            for (int i = 0; i + 1 < hitList.Count; i += 2)
            {
                var p = hitList[i].P;
                var q = hitList[i + 1].P;
                bool kept = true;
                for (int j = 0; j < lines.Count && kept; j++)
                {
                    if (j == k) continue;
                    double a = lines[j].Side(p), b = lines[j].Side(q);
                    if (a < 0 && b < 0) kept = false;
                    else if (a < 0) p = Cross(p, q, a, b);
                    else if (b < 0) q = Cross(p, q, a, b);
                }
                if (kept && (q - p).Length > Tol) segs.Add((p, q));
            }
        }

        return Chain(segs);
    }

    // Where a face's ring crosses the plane, ordered along dir.
    static void AddHits(Solid s, int[] ring, double[] depth, Vec3 dir, PlaneFrame plane, List<(double T, Vec2 P)> hits)
    {
        for (int i = 0; i < ring.Length; i++)
        {
            int a = ring[i], b = ring[(i + 1) % ring.Length];
            // Only edges whose ends lie on opposite sides cross; a vertex exactly on the plane
            // counts as the kept side, so it is not counted twice.
            if ((depth[a] >= 0) == (depth[b] >= 0)) continue;
            double t = depth[a] / (depth[a] - depth[b]);
            var x = s.Vertices[a] + (s.Vertices[b] - s.Vertices[a]) * t;
            hits.Add((Vec3.Dot(x, dir), plane.Map(x)));
        }
    }

    // Segments joined end to end into closed rings; ends are matched within
    // Tol through a hash grid.
    static List<Vec2[]> Chain(List<(Vec2 P, Vec2 Q)> segs)
    {
        // Cells are 4e-6 wide, a little wider than Tol, so searching the cell and its eight
        // neighbours finds every end within Tol.
        long Key(long x, long y) => x * 73856093L ^ y * 19349663L;
        long Cell(double v) => (long)Math.Floor(v / 4e-6);

        bool[] used;
        var grid = new Dictionary<long, List<int>>();
        void Put(Vec2 p, int end)
        {
            long key = Key(Cell(p.X), Cell(p.Y));
            if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = new List<int>();
            bucket.Add(end);
        }
        Vec2 End(int e) => e % 2 == 0 ? segs[e / 2].P : segs[e / 2].Q;

        // The other unused end coincident with p, or -1.
        int Find(Vec2 p, int except)
        {
            long gx = Cell(p.X), gy = Cell(p.Y);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (grid.TryGetValue(Key(gx + dx, gy + dy), out var bucket))
                        foreach (int e in bucket)
                            if (!used[e / 2] && e / 2 != except && (End(e) - p).Length <= Tol)
                                return e;
            return -1;
        }

        for (int i = 0; i < segs.Count; i++) { Put(segs[i].P, 2 * i); Put(segs[i].Q, 2 * i + 1); }

        used = new bool[segs.Count];
        var rings = new List<Vec2[]>();
        for (int i = 0; i < segs.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            var ring = new List<Vec2> { segs[i].P };
            var end = segs[i].Q;
            bool closed = false;
            while (true)
            {
                if ((end - ring[0]).Length <= Tol && ring.Count >= 2)
                {
                    closed = true;
                    break;
                }
                int e = Find(end, i);
                if (e < 0) break;
                used[e / 2] = true;
                ring.Add(end);
                // Along the segment, not across it: its far end is the next one's start.
                end = e % 2 == 0 ? segs[e / 2].Q : segs[e / 2].P;
            }
            // Open chains, rings of fewer than three points and rings with almost no area are
            // dropped, so gaps in the section leave no cap there.
            if (closed && ring.Count >= 3 && Math.Abs(Polygon2.SignedArea(ring)) > 1e-10)
                rings.Add(ring.ToArray());
        }
        return rings;
    }

    // ---- Where each cap may end ----------------------------------------

    /// The rim edges of a cap: its loops' edges, less the stretches that lie
    /// along an edge of another solid's loop on this plane with the same key.
    static List<(Vec2 P, Vec2 Q)> Edges(
        int solid, List<Vec2[]> loops, List<(int Solid, List<Vec2[]> Loops)> all,
        IReadOnlyList<string>? keys)
    {
        var cuts = new List<(Vec2, Vec2)>();
        // A solid with no key, or beyond the keys list, shares no edges and keeps its whole rim.
        string? key = keys != null && solid < keys.Count ? keys[solid] : null;
        var others = new List<(Vec2 A, Vec2 B)>();
        if (key != null)
            foreach (var (o, rings) in all)
                if (o != solid && o < keys!.Count && keys[o] == key)
                    foreach (var ring in rings)
                        for (int i = 0; i < ring.Length; i++)
                            others.Add((ring[i], ring[(i + 1) % ring.Length]));

        var covered = new List<(double A, double B)>();
        foreach (var ring in loops)
        {
            for (int i = 0; i < ring.Length; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Length];
                double len = (b - a).Length;
                if (len < Tol) continue;

                if (others.Count == 0) { cuts.Add((a, b)); continue; }

                var dir = (b - a) * (1 / len);
                covered.Clear();
                foreach (var (c, d) in others)
                {
                    // Only other edges lying on this edge's line within SeamTol count; their
                    // overlap is clamped to 0..len along it.
                    if (Math.Abs(Vec2.Cross(dir, c - a)) > SeamTol || Math.Abs(Vec2.Cross(dir, d - a)) > SeamTol)
                        continue;
                    double ta = Vec2.Dot(c - a, dir), tb = Vec2.Dot(d - a, dir);
                    double lo = Math.Max(0, Math.Min(ta, tb)), hi = Math.Min(len, Math.Max(ta, tb));
                    if (hi - lo > SeamTol) covered.Add((lo, hi));
                }
                if (covered.Count == 0) { cuts.Add((a, b)); continue; }

                // Sorted overlaps are walked once; gaps longer than SeamTol between them stay as
                // rim edges. For len 10 covered by 2..4 and 3..7, the rim keeps 0..2 and 7..10.
                covered.Sort((x, y) => x.A.CompareTo(y.A));
                double at = 0;
                foreach (var (lo, hi) in covered)
                {
                    if (lo - at > SeamTol) cuts.Add((a + dir * at, a + dir * lo));
                    at = Math.Max(at, hi);
                }
                if (len - at > SeamTol) cuts.Add((a + dir * at, b));
            }
        }
        return cuts;
    }

    // ---- The cap's own edges -------------------------------------------

    static TriMesh Mesh(List<Piece> pieces, double lift)
    {
        var cv = new List<float>();
        var cn = new List<float>();
        var ci = new List<int>();
        var ce = new List<float>();

        void Put(List<float> into, Vec3 by)
        {
            into.Add((float)by.X);
            into.Add((float)by.Y);
            into.Add((float)by.Z);
        }

        foreach (var pc in pieces)
        {
            var f = pc.Plane;
            var normal = -f.N;
            var cloops = pc.Loops;

            // Each loop's nesting depth, counted over the larger loops that
            // contain it, and for odd depths the smallest enclosing loop one
            // level up.
            var areaC = new double[cloops.Count];
            for (int i = 0; i < cloops.Count; i++) areaC[i] = Math.Abs(Polygon2.SignedArea(cloops[i]));
            var depthC = new int[cloops.Count];
            var parentC = new int[cloops.Count];
            for (int i = 0; i < cloops.Count; i++)
            {
                parentC[i] = -1;
                for (int j = 0; j < cloops.Count; j++)
                {
                    // Only strictly larger loops can contain this one; the first point is tested,
                    // so loops are taken not to cross.
                    if (j == i || areaC[j] <= areaC[i]) continue;
                    if (Polygon2.Contains(cloops[j], cloops[i][0])) depthC[i]++;
                }
            }
            for (int i = 0; i < cloops.Count; i++)
            {
                // Odd-depth loops are holes; their parent is the smallest containing loop exactly
                // one level shallower.
                if (depthC[i] % 2 == 0) continue;
                for (int j = 0; j < cloops.Count; j++)
                {
                    if (j == i || depthC[j] % 2 != 0 || depthC[j] != depthC[i] - 1) continue;
                    if (!Polygon2.Contains(cloops[j], cloops[i][0])) continue;
                    if (parentC[i] < 0 || areaC[j] < areaC[parentC[i]]) parentC[i] = j;
                }
            }

            // Every even-depth loop filled, with its odd-depth children as holes.
            for (int root = 0; root < cloops.Count; root++)
            {
                if (depthC[root] % 2 != 0) continue;

                var pts = new List<Vec3>();
                int[] Ring(Vec2[] loop)
                {
                    var idx = new int[loop.Length];
                    for (int i = 0; i < loop.Length; i++)
                    {
                        idx[i] = pts.Count;
                        pts.Add(f.Back(loop[i], lift));
                    }
                    return idx;
                }

                var border = Ring(cloops[root]);
                var holes = new List<int[]>();
                for (int i = 0; i < cloops.Count; i++)
                    if (parentC[i] == root) holes.Add(Ring(cloops[i]));

                var tris = Triangulator.Face(pts, border, [.. holes], normal, 1e-14);
                // Indices from the triangulator are local to pts, so they are offset by the
                // vertices already written.
                int baseV = cv.Count / 3;
                foreach (var p in pts) { Put(cv, p); Put(cn, normal); }
                foreach (var (a, b, c) in tris) { ci.Add(a + baseV); ci.Add(b + baseV); ci.Add(c + baseV); }
            }

            foreach (var (p, q) in pc.Edges)
            {
                Put(ce, f.Back(p, lift));
                Put(ce, f.Back(q, lift));
            }
        }

        return new TriMesh(cv.ToArray(), cn.ToArray(), ci.ToArray(), ce.ToArray());
    }

    // ---- Types ---------------------------------------------------------

    sealed class PlaneFrame
    {
        public readonly Vec3 O, U, V, N;

        public PlaneFrame(ClipPlane p)
        {
            N = p.Normal;
            // The point of the plane nearest the world origin, given a unit normal: Distance is
            // zero there.
            O = N * -p.Constant;
            (U, V) = VecMath.PlaneBasis(N);
        }

        public Vec2 Map(Vec3 p)
        {
            var d = p - O;
            return new Vec2(Vec3.Dot(d, U), Vec3.Dot(d, V));
        }

        /// <summary>
        /// Lift moves the point along the normal, matching the inset of the trace lines in LineOf.
        /// </summary>
        public Vec3 Back(Vec2 p, double lift) => O + U * p.X + V * p.Y + N * lift;

        /// The other plane's trace on this one in plane coordinates, moved by
        /// inset; null when the two planes are parallel.
        public Line? LineOf(ClipPlane other, double inset)
        {
            double a = Vec3.Dot(other.Normal, U), b = Vec3.Dot(other.Normal, V);
            double len = Math.Sqrt(a * a + b * b);
            if (len < 1e-9) return null;
            double c = Vec3.Dot(other.Normal, O) + other.Constant;
            // Coefficients are divided by the in-plane length so Side gives a true distance; for
            // the other normal at 60° to this one, len is sin 60° and c is scaled by the same
            // amount.
            return new Line(a / len, b / len, c / len - inset);
        }
    }

    readonly record struct Line(double A, double B, double C)
    {
        public double Side(Vec2 p) => A * p.X + B * p.Y + C;
        public Vec2 Dir => new(-B, A);
        /// <summary>
        /// With a unit normal (A, B), this is the point of the line nearest the frame origin, and
        /// Dir runs along it.
        /// </summary>
        public Vec2 Origin => new(-A * C, -B * C);
    }

    sealed record Piece(PlaneFrame Plane, List<Vec2[]> Loops, List<(Vec2 P, Vec2 Q)> Edges);
}
