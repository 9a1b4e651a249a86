namespace Zensaren.Geometry;

/// <summary>
/// Projects solids to 2D in a chosen view and computes their visible (and
/// optionally hidden) edges. Each edge is clipped against the projected
/// faces in front of it.
/// </summary>
public static class HiddenLines
{
    private const double DepthEps = 1e-5;
    private const double FeatureCos = 0.99996;
    private const double SeamParallelCos = 0.9063;

    /// <summary>
    /// Welds vertices that occupy the same position to one index. Adjacent
    /// tents' faces index the shared ridge separately; the topology (and so
    /// the edge map) only knows about position. 1e-6 m is still invisible.
    /// Returns the new map from old indices so face tags can follow, or null
    /// when nothing was welded.
    /// </summary>
    public static (Solid solid, int[] map) Welded(Solid s)
    {
        // Positions are rounded to 1e-6. Points about 1e-7 apart can still land in different
        // buckets when they straddle a rounding boundary.
        long Q(double v) => (long)Math.Round(v * 1e6);
        var byPos = new Dictionary<(long, long, long), int>(s.Vertices.Length);
        var map = new int[s.Vertices.Length];
        var verts = new List<Vec3>(s.Vertices.Length);
        for (int i = 0; i < s.Vertices.Length; i++)
        {
            var p = s.Vertices[i];
            var key = (Q(p.X), Q(p.Y), Q(p.Z));
            if (!byPos.TryGetValue(key, out int m))
            {
                m = verts.Count;
                verts.Add(p);
                byPos[key] = m;
            }
            map[i] = m;
        }
        // With nothing welded, the input solid is returned as is and map is null. Callers use a
        // null map to skip a second topology.
        if (verts.Count == s.Vertices.Length) return (s, null);

        var faces = s.Faces.Select(f => f with
        {
            Outer = f.Outer.Select(i => map[i]).ToArray(),
            Holes = f.Holes.Select(h => h.Select(i => map[i]).ToArray()).ToArray(),
        }).ToArray();

        // Drop exact-opposite back-to-back pairs (gutters, parapet outside):
        // they span zero volume and their two wraps are the two sides of one
        // dihedral fold, which the topology can't tell apart.
        var byCorners = new Dictionary<int, List<(int[] corners, int face)>>();
        for (int fi = 0; fi < faces.Length; fi++)
        {
            // Faces with holes are never paired. Corners are compared as sorted distinct sets, so
            // ring order and duplicated corners do not matter.
            if (faces[fi].Holes.Length > 0) continue;
            var c = faces[fi].Outer.Distinct().OrderBy(x => x).ToArray();
            var h = new HashCode(); foreach (var v in c) h.Add(v);
            int hash = h.ToHashCode();
            if (!byCorners.TryGetValue(hash, out var bucket)) byCorners[hash] = bucket = [];
            int dup = bucket.FindIndex(x => x.corners.AsSpan().SequenceEqual(c)
                                            && Vec3.Dot(faces[x.face].Normal, faces[fi].Normal) < -0.99996);
            if (dup >= 0)
            {
                // Void, not drop, so the face indices stay put.
                faces[fi] = faces[fi] with { Outer = [] };
                faces[bucket[dup].face] = faces[bucket[dup].face] with { Outer = [] };
                bucket.RemoveAt(dup);
            }
            else bucket.Add((c, fi));
        }
        return (new Solid(verts.ToArray(), faces, s.Tag), map);
    }

    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>
    /// Gentle breaks (flatter than the crease angle, sharper than the facet
    /// feature) that pair up with a like break on a shared face: the seams
    /// of a chord-approximated curve.
    /// </summary>
    public static HashSet<(int, int)> ChordSeams(Solid s, Topology topo, double creaseCos)
    {
        var gentle = new List<((int, int) key, Vec3 dir, double ang, int side, int k1, int k2)>();
        foreach (var (key, idx) in topo.ByEdge)
        {
            if (idx.Count != 2) continue;
            var h1 = topo.HalfEdges[idx[0]]; int f1 = h1.Face, f2 = topo.HalfEdges[idx[1]].Face;
            if (f1 == f2) continue;
            var n1 = s.Faces[f1].Normal; var n2 = s.Faces[f2].Normal;
            double d = Vec3.Dot(n1, n2);
            // Keeps only breaks between the 0.5° facet feature and the crease angle. Sharper folds
            // are real edges.
            if (d > FeatureCos || d <= creaseCos) continue;
            var ev = s.Vertices[h1.To] - s.Vertices[h1.From];
            if (ev.Length < 1e-12) continue;
            ev = ev.Normalized();
            // side is the fold's handedness relative to the edge direction. It is zero when the
            // cross product is perpendicular to the edge, and Alike rejects that case.
            gentle.Add((key, ev, Math.Acos(Math.Clamp(d, -1, 1)), Math.Sign(Vec3.Dot(Vec3.Cross(n1, n2), ev)), f1, f2));
        }
        var seams = new HashSet<(int, int)>();
        if (gentle.Count < 2) return seams;
        // Two breaks join one ring when they share a face and are alike.
        var perEnd = new Dictionary<int, List<int>>();
        for (int i = 0; i < gentle.Count; i++)
            foreach (int v in new[] { gentle[i].k1, gentle[i].k2 })
            {
                if (perEnd.TryGetValue(v, out var lst)) lst.Add(i);
                else perEnd[v] = [i];
            }
        bool Alike(int a, int b) =>
            gentle[a].side == gentle[b].side && gentle[a].side != 0   // convex and concave folds are two different features
            && Math.Abs(Vec3.Dot(gentle[a].dir, gentle[b].dir)) >= SeamParallelCos     // near-parallel edges
            && Math.Max(gentle[a].ang, gentle[b].ang) <= 3 * Math.Min(gentle[a].ang, gentle[b].ang);  // turn angles within a factor of 3
        for (int a = 0; a < gentle.Count; a++)
        {
            // A break already paired is skipped, but it can still be picked up again as b by a
            // later a.
            if (seams.Contains(gentle[a].key)) continue;
            bool joined = false;
            foreach (int k in new[] { gentle[a].k1, gentle[a].k2 })
            {
                // Only the first 64 breaks bordering a face are tried, which bounds the cost for
                // faces with many breaks.
                foreach (int b in perEnd[k].Take(64))  // a face may border many breaks; 64 is plenty
                    if (b != a && Alike(a, b))
                    { seams.Add(gentle[a].key); seams.Add(gentle[b].key); joined = true; break; }
                if (joined) break;
            }
        }
        return seams;
    }

    public static (List<Seg2> edges, List<CutArea> cuts, List<Seg2> hidden) Draw(
        IReadOnlyList<(Solid solid, int tag)> solids, ViewFrame view, bool cut = false, double maxDepth = double.PositiveInfinity,
        bool hidden = false, IReadOnlyList<string> keys = null,
        (double, double)? span = null, (double, double)? rise = null,
        IReadOnlyList<bool> smooth = null, bool chords = false)
    {
        // Same image part: the same solid, or two solids with the same key.
        bool SameImagePart(int i, int j) => i == j || keys == null || (keys[i] != null && keys[i] == keys[j]);
        double Along(Vec3 p) => Vec3.Dot(p - view.Origin, view.Right);
        double Rise(Vec3 p) => Vec3.Dot(p - view.Origin, view.Up);
        List<Vec3> ClipToView(List<Vec3> r) => cut ? ClipFront(r, view) : r;
        Vec2[] Project(List<Vec3> r) => r.Select(view.Map).ToArray();

        // A 20° crease: normals with a cosine above about 0.94 are gentle enough to be tangent or
        // chord seams.
        double creaseCos = Math.Cos(20 * Math.PI / 180);
        var occluders = new List<Occluder>();
        var cuts = new List<CutArea>();
        var sil = new List<(Vec3, Vec3, int, int, int, int)>();   // segments with their solid, two faces and tag

        var faceOccluders = new Dictionary<(int, int), Occluder>(); // (solid, face) -> occluder, for the coplanar test along an edge
        for (int k = 0; k < solids.Count; k++)
        {
            var (s, tag) = solids[k];
            if (span != null)
            {
                var r = span.Value;
                if (s.Vertices.Length != 0)
                {
                    double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
                    foreach (var v in s.Vertices) { double u = Along(v); lo = Math.Min(lo, u); hi = Math.Max(hi, u); }
                    // The solid is culled only when its whole along-range misses the band. Partial
                    // overlaps are clipped later per edge and per ring.
                    if (hi < r.Item1 - 1e-9 || lo > r.Item2 + 1e-9) continue;
                }
            }
            if (rise != null)
            {
                // Same cull as span for the vertical axis.
                var r = rise.Value;
                if (s.Vertices.Length != 0)
                {
                    double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
                    foreach (var v in s.Vertices) { double u = Rise(v); lo = Math.Min(lo, u); hi = Math.Max(hi, u); }
                    if (hi < r.Item1 - 1e-9 || lo > r.Item2 + 1e-9) continue;
                }
            }
            if (cut)
            {
                var rings = Section(s, view);
                if (span != null) { var r = span.Value; rings = ClipBand(rings, r.Item1, r.Item2, p => p.X); }
                if (rise != null) { var r = rise.Value; rings = ClipBand(rings, r.Item1, r.Item2, p => p.Y); }
                if (rings.Count > 0)
                {
                    cuts.Add(new CutArea(rings, tag));
                    // A cut area occludes at depth 0 everywhere (a = b = c = 0) and has face -1,
                    // so it never matches an edge's own faces.
                    AddOccluder(occluders, rings, 0, 0, 0, k, -1);
                }
            }
            for (int fi = 0; fi < s.Faces.Length; fi++)
            {
                var f = s.Faces[fi];
                double ndir = Vec3.Dot(f.Normal, view.Dir);
                // Faces edge-on or facing away neither draw nor occlude. The -1e-6 margin also
                // keeps ndir away from zero for the plane coefficients below.
                if (ndir > -1e-6) continue;    // back-facing in this view
                // Outer ring, then the holes, clipped to the viewer's side of the cut.
                var loops = new[] { f.Outer }.Concat(f.Holes)
                    .Select(r => r.Select(i => s.Vertices[i]).ToList())
                    .Select(ClipToView)
                    .Where(r => r.Count >= 3)
                    .Select(Project).ToList();
                if (loops.Count == 0) continue;
                var n = s.Vertices[f.Outer[0]];
                // Plane depth as a linear function of screen x,y. For example, a face whose normal
                // is -Dir gives a = b = 0, a constant depth.
                double a = -Vec3.Dot(f.Normal, view.Right) / ndir;
                double b = -Vec3.Dot(f.Normal, view.Up) / ndir;
                double c = -Vec3.Dot(f.Normal, view.Origin - n) / ndir;
                faceOccluders[(k, fi)] = AddOccluder(occluders, loops, c, a, b, k, fi);
            }
            var topo = Topology.Build(s);
            // Chord seams are only searched when chords is on and the solid is not already handled
            // by the smooth rule. Welding and a second topology are skipped otherwise.
            bool plain = !chords || smooth != null && smooth[k];
            Solid weldedSolid;
            int[] map;
            if (plain) { weldedSolid = s; map = null; }
            else (weldedSolid, map) = Welded(s);
            var weldedTopo = map == null ? topo : Topology.Build(weldedSolid);
            HashSet<(int, int)> seams = plain ? null : ChordSeams(weldedSolid, weldedTopo, creaseCos);

            foreach (var (key, he) in topo.ByEdge)
            {
                var h = topo.HalfEdges[he[0]];
                int fa = h.Face;
                int fb = he.Count > 1 ? topo.HalfEdges[he[1]].Face : -1;
                var na = s.Faces[fa].Normal;
                // FeatureCos 0.99996 is about 0.5°. Neighbours closer than that count as one
                // plane.
                if (fb >= 0 && Vec3.Dot(na, s.Faces[fb].Normal) > FeatureCos) continue;   // coplanar facets: no edge
                // An edge is kept if either adjacent face fronts the viewer; a border edge (fb <
                // 0) depends on its one face.
                bool vis = Vec3.Dot(na, view.Dir) < -1e-6
                           || (fb >= 0 && Vec3.Dot(s.Faces[fb].Normal, view.Dir) < -1e-6);
                if (!vis) continue;
                // On a smooth solid, a gentle edge between two front faces is a tangent seam.
                if (smooth != null && smooth[k] && fb >= 0
                    && Vec3.Dot(na, s.Faces[fb].Normal) > creaseCos
                    && Vec3.Dot(na, view.Dir) < -1e-6
                    && Vec3.Dot(s.Faces[fb].Normal, view.Dir) < -1e-6)
                    continue;
                // A chord seam between two front faces is not drawn either.
                if (seams != null && seams.Count > 0)
                {
                    // Seams were found on the welded solid, so the edge key must go through the
                    // weld map before the lookup.
                    var wk = map == null ? key : Key(map[h.From], map[h.To]);
                    if (seams.Contains(wk)
                        && weldedTopo.ByEdge.TryGetValue(wk, out var wec) && wec.Count == 2
                        && Vec3.Dot(weldedSolid.Faces[weldedTopo.HalfEdges[wec[0]].Face].Normal, view.Dir) < -1e-6
                        && Vec3.Dot(weldedSolid.Faces[weldedTopo.HalfEdges[wec[1]].Face].Normal, view.Dir) < -1e-6)
                        continue;
                }
                sil.Add((s.Vertices[h.From], s.Vertices[h.To], k, fa, fb, tag));
            }
        }

        var grid = new Grid(occluders);
        var edges = new List<Seg2>();
        var hiddenEdges = new List<Seg2>();
        var intervals = new List<(double, double)>();
        foreach (var (a, b, k, fa, fb, tag) in sil)
        {
            double da = view.Depth(a), db = view.Depth(b);
            double t0 = 0, t1 = 1;   // only the part in front of the cut
            // With a cut, only the part with depth >= 0, on the viewer's side, is kept; maxDepth
            // then trims the far end.
            if (cut && !ClipInterval(da, db, 0, ref t0, ref t1)) continue;
            if (!double.IsPositiveInfinity(maxDepth) && !ClipInterval(-da, -db, -maxDepth, ref t0, ref t1)) continue;
            if (span != null)
            {
                var r = span.Value;
                double ua = Along(a), ub = Along(b);
                if (!ClipInterval(ua, ub, r.Item1, ref t0, ref t1) || !ClipInterval(-ua, -ub, -r.Item2, ref t0, ref t1)) continue;
            }
            if (rise != null)
            {
                var r = rise.Value;
                double va = Rise(a), vb = Rise(b);
                if (!ClipInterval(va, vb, r.Item1, ref t0, ref t1) || !ClipInterval(-va, -vb, -r.Item2, ref t0, ref t1)) continue;
            }
            var p = Lerp(a, b, t0);
            var q = Lerp(a, b, t1);
            double dp = view.Depth(p), dq = view.Depth(q);

            var ap = view.Map(p);
            var aq = view.Map(q);
            // Segments that project to under 1e-7, such as edges along the view direction, are
            // dropped.
            if ((aq - ap).Length < 1e-7) continue;

            intervals.Clear();
            Occluder ours = faceOccluders.GetValueOrDefault((k, fa));
            Occluder their = fb >= 0 ? faceOccluders.GetValueOrDefault((k, fb)) : null;
            // An edge between two front faces has both occluders and gets no own face; a
            // silhouette edge has exactly one. Null here means no offset and no coplanar test.
            var own = ours == null ? their : their == null ? ours : null;   // the one front face of a silhouette edge
            var (pap, paq) = (ap, aq);
            if (own != null)
            {
                // Offset the edge off its own face, to the outer side.
                var d = (aq - ap).Perp;
                d = d.Normalized() * 1e-4;
                // If the midpoint plus the offset falls inside the own face, the other side is the
                // outer one.
                if (Polygon2.Inside(own.Rings, (ap + aq) * 0.5 + d)) d = -d;
                pap = ap + d; paq = aq + d;
            }

            foreach (var o in grid.Near(ap, aq))
            {
                // The edge's own faces always contain it and must never hide it.
                if (o.Solid == k && (o.Face == fa || (fb >= 0 && o.Face == fb))) continue;
                if (own != null && SameImagePart(k, o.Solid) && Coplanar(o, own, (ap + aq) * 0.5))
                    // A coplanar face of the same part hides the edge where it covers the offset line.
                    Polygon2.InsideIntervals(o.Rings, pap, paq, 0, 1, intervals);
                else
                {
                    // MinDepth is the nearest point of the whole face. If even that is not
                    // DepthEps closer than the edge's nearer end, no part of the edge can be
                    // covered.
                    if (o.MinDepth > Math.Max(dp, dq) - DepthEps) continue;  // wholly behind the edge
                    Covered(o, ap, aq, dp, dq, intervals);
                }
            }

            var visible = Polygon2.Outside(intervals);
            foreach (var (s0, s1) in visible)
                if (s1 - s0 > 1e-9) edges.Add(new Seg2(ap + (aq - ap) * s0, ap + (aq - ap) * s1, tag));

            if (!hidden) continue;
            // The hidden runs, less where a coplanar face of the same part lies over them.
            var coplanar = new List<(double, double)>();
            if (own != null)
                foreach (var o in grid.Near(ap, aq))
                {
                    if (o.Solid == k && (o.Face == fa || (fb >= 0 && o.Face == fb))) continue;
                    if (SameImagePart(k, o.Solid) && Coplanar(o, own, (ap + aq) * 0.5))
                        Polygon2.InsideIntervals(o.Rings, pap, paq, 0, 1, coplanar);
                }
            // Hidden runs are the complement of the visible ones, intersected piece by piece with
            // the runs outside any coplanar face of the same part.
            foreach (var (s0, s1) in Polygon2.Outside(visible.ToList()))
                foreach (var (u0, u1) in Polygon2.Outside(coplanar).Select(v => (Math.Max(v.Item1, s0), Math.Min(v.Item2, s1))))
                    if (u1 - u0 > 1e-9) hiddenEdges.Add(new Seg2(ap + (aq - ap) * u0, ap + (aq - ap) * u1, tag));
        }

        return (edges, cuts, hiddenEdges);
    }

    private static Vec3 Lerp(Vec3 a, Vec3 b, double t) => a + (b - a) * t;

    /// <summary>
    /// Keeps [t0,t1] clipped so that value(t) = va + (vb-va)*t is >= min;
    /// false if nothing survives.
    /// </summary>
    private static bool ClipInterval(double va, double vb, double min, ref double t0, ref double t1)
    {
        bool ia = va >= min, ib = vb >= min;
        if (!ia && !ib) return false;
        // Both ends pass: the interval is unchanged, and it survives only if longer than 1e-12.
        if (ia && ib) return t1 - t0 > 1e-12;
        // Here exactly one end fails, so va != vb and the division is defined.
        double x = (min - va) / (vb - va);
        if (va < min) t0 = Math.Max(t0, x);
        else t1 = Math.Min(t1, x);
        return t1 - t0 > 1e-12;
    }

    private static Occluder AddOccluder(List<Occluder> list, List<Vec2[]> rings,
        double c, double a, double b, int solid, int face)
    {
        var all = rings.SelectMany(r => r).ToList();
        double minD = double.PositiveInfinity;
        foreach (var p in all) minD = Math.Min(minD, c + a * p.X + b * p.Y);
        var o = new Occluder
        {
            Rings = rings, C = c, A = a, B = b,
            Solid = solid, Face = face, MinDepth = minD,
            MinX = all.Min(p => p.X), MinY = all.Min(p => p.Y),
            MaxX = all.Max(p => p.X), MaxY = all.Max(p => p.Y),
        };
        list.Add(o);
        return o;
    }

    /// <summary>
    /// One projected face (or cut area) with its plane: depth at a screen
    /// point is C + A*x + B*y.
    /// </summary>
    private sealed class Occluder
    {
        public required List<Vec2[]> Rings;
        public required double MinX, MinY, MaxX, MaxY;
        public required double MinDepth;
        public required double C, A, B;
        public required int Solid, Face;
    }

    /// <summary>
    /// Uniform spatial grid over the occluders' bounding boxes: a visible
    /// segment only ever needs the few polygons its box crosses.
    /// </summary>
    private sealed class Grid
    {
        private readonly List<Occluder>[,] _cells;
        private readonly double _x0, _y0;
        private readonly double _size;
        private readonly int _nx, _ny;
        private readonly HashSet<Occluder> _seen = [];

        public Grid(List<Occluder> all)
        {
            if (all.Count == 0)
            {
                _cells = new List<Occluder>[1, 1];
                _cells[0, 0] = [];
                _nx = _ny = 1;
                _size = 1;
                return;
            }
            _x0 = all.Min(o => o.MinX);
            _y0 = all.Min(o => o.MinY);
            // The 1e-6 floor keeps the cell size non-zero when every occluder lies on one line or
            // point.
            double spanX = Math.Max(all.Max(o => o.MaxX) - _x0, 1e-6);
            double spanY = Math.Max(all.Max(o => o.MaxY) - _y0, 1e-6);
            // About sqrt(n) cells per side, capped at 128. For example, 400 occluders give a
            // 20-cell side over the longer span.
            int perSide = Math.Clamp((int)Math.Sqrt(all.Count), 1, 128);
            _size = Math.Max(spanX, spanY) / perSide;
            _nx = (int)(spanX / _size) + 1;
            _ny = (int)(spanY / _size) + 1;
            _cells = new List<Occluder>[_nx, _ny];
            for (int i = 0; i < _nx; i++) for (int j = 0; j < _ny; j++) _cells[i, j] = [];
            foreach (var o in all)
                for (int i = Cx(o.MinX); i <= Cx(o.MaxX); i++)
                    for (int j = Cy(o.MinY); j <= Cy(o.MaxY); j++)
                        _cells[i, j].Add(o);
        }

        private int Cx(double x) => Math.Clamp((int)((x - _x0) / _size), 0, _nx - 1);
        private int Cy(double y) => Math.Clamp((int)((y - _y0) / _size), 0, _ny - 1);

        /// <summary>
        /// Occluders whose bounding box meets the segment's box, each once.
        /// </summary>
        public IEnumerable<Occluder> Near(Vec2 from, Vec2 to)
        {
            // _seen is shared, so only one Near enumeration may run at a time. Each caller
            // finishes its loop before the next call.
            _seen.Clear();
            double x0 = Math.Min(from.X, to.X), x1 = Math.Max(from.X, to.X);
            double y0 = Math.Min(from.Y, to.Y), y1 = Math.Max(from.Y, to.Y);
            for (int i = Cx(x0); i <= Cx(x1); i++)
                for (int j = Cy(y0); j <= Cy(y1); j++)
                    foreach (var o in _cells[i, j])
                        if (o.MaxX >= x0 && o.MinX <= x1 && o.MaxY >= y0 && o.MinY <= y1
                            && _seen.Add(o))
                            yield return o;
        }
    }

    /// <summary>
    /// Depth of occluder o at screen point p — linear over its plane exactly.
    /// </summary>
    private static double DepthAt(Occluder o, Vec2 p) => o.C + o.A * p.X + o.B * p.Y;

    /// <summary>
    /// Same underlying plane at the given point.
    /// </summary>
    private static bool Coplanar(Occluder o, Occluder f, Vec2 at) =>
        Math.Abs(o.A - f.A) < 1e-6 && Math.Abs(o.B - f.B) < 1e-6 &&
        Math.Abs(DepthAt(o, at) - DepthAt(f, at)) < DepthEps;

    /// <summary>
    /// Adds the sub-intervals of segment a-b hidden by occluder o,
    /// using o's exact linear plane.
    /// </summary>
    private static void Covered(Occluder o, Vec2 a, Vec2 b, double da, double db, List<(double, double)> hidden)
    {
        // Positive can/cb means the occluder lies behind the edge at that end. Clipping -can >=
        // DepthEps keeps only the part where the face is at least DepthEps nearer, so a face
        // touching the edge never hides it.
        double can = DepthAt(o, a) - da, cb = DepthAt(o, b) - db;   // hidden where can<0 and cb<0
        double t0 = 0, t1 = 1;
        if (!ClipInterval(-can, -cb, DepthEps, ref t0, ref t1)) return;
        Polygon2.InsideIntervals(o.Rings, a, b, t0, t1, hidden);
    }

    /// <summary>
    /// Clips each ring to min &lt;= along(p) &lt;= max; rings left with fewer
    /// than three points are dropped.
    /// </summary>
    private static List<Vec2[]> ClipBand(List<Vec2[]> loops, double min, double max, Func<Vec2, double> along)
    {
        var result = new List<Vec2[]>(loops.Count);
        foreach (var r in loops)
        {
            var clipped = ClipHalf(ClipHalf(r, p => along(p) - min), p => max - along(p));
            if (clipped.Count >= 3) result.Add(clipped.ToArray());
        }

        return result;
    }

    private static List<Vec2> ClipHalf(IReadOnlyList<Vec2> ring, Func<Vec2, double> inside)
    {
        var result = new List<Vec2>();
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[i];
            var q = ring[(i + 1) % ring.Count];
            double dp = inside(p), dq = inside(q);
            if (dp >= 0) result.Add(p);
            // Adds the crossing point when the edge changes side. The division is safe because the
            // signs differ.
            if (dp >= 0 != dq >= 0) result.Add(p + (q - p) * (dp / (dp - dq)));
        }

        return result;
    }

    /// <summary>
    /// Clips a planar ring against the half-space towards the viewer (3D depth >= 0).
    /// </summary>
    private static List<Vec3> ClipFront(List<Vec3> ring, ViewFrame view)
    {
        var result = new List<Vec3>();
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[i];
            var q = ring[(i + 1) % ring.Count];
            double dp = view.Depth(p), dq = view.Depth(q);
            if (dp >= 0) result.Add(p);
            if (dp >= 0 != dq >= 0) result.Add(Lerp(p, q, dp / (dp - dq)));
        }

        return result;
    }

    /// <summary>
    /// Section of a solid by the view plane (depth 0), as closed rings in view coordinates.
    /// </summary>
    public static List<Vec2[]> Section(Solid s, ViewFrame view)
    {
        var segs = new List<(Vec2, Vec2)>();
        var alongs = s.Vertices.Select(view.Depth).ToArray();
        foreach (var f in s.Faces)
        {
            var ax = Vec3.Cross(f.Normal, view.Dir);
            if (ax.Length < 1e-9) continue;                       // face-on: no line
            // Every ring, holes included.
            var crossings = new List<(double, Vec2)>();
            foreach (var ring in new[] { f.Outer }.Concat(f.Holes))
                for (int i = 0; i < ring.Length; i++)
                {
                    int a = ring[i], b = ring[(i + 1) % ring.Length];
                    if (alongs[a] >= 0 == alongs[b] >= 0) continue;
                    // Ordering the endpoints makes both faces sharing an edge compute the same
                    // crossing bit-for-bit, so Chain can join them.
                    if (a > b) (a, b) = (b, a);   // same crossing point from both faces sharing the edge
                    var h = Lerp(s.Vertices[a], s.Vertices[b], alongs[a] / (alongs[a] - alongs[b]));
                    crossings.Add((Vec3.Dot(h, ax), view.Map(h)));
                }
            // Sorted along the face's line in the cut plane, consecutive crossing pairs bound the
            // inside spans. An odd leftover crossing is ignored.
            crossings.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            for (int i = 0; i + 1 < crossings.Count; i += 2)
                segs.Add((crossings[i].Item2, crossings[i + 1].Item2));
        }

        return Chain(segs);
    }

    private static List<Vec2[]> Chain(List<(Vec2, Vec2)> segs)
    {
        var byPoint = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < segs.Count; i++)
            foreach (var p in new[] { segs[i].Item1, segs[i].Item2 })
            {
                if (!byPoint.TryGetValue(Snap(p), out var l)) byPoint[Snap(p)] = l = [];
                l.Add(i);
            }

        var used = new bool[segs.Count];
        var rings = new List<Vec2[]>();
        for (int i = 0; i < segs.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            var ring = new List<Vec2> { segs[i].Item1 };
            var cur = segs[i].Item2;
            while (Snap(cur) != Snap(ring[0]))
            {
                // At a point touched by more than two segments, the first unused one wins.
                int n = byPoint[Snap(cur)].FirstOrDefault(j => !used[j], -1);
                if (n < 0) break;
                used[n] = true;
                ring.Add(cur);
                cur = Snap(segs[n].Item1) == Snap(cur) ? segs[n].Item2 : segs[n].Item1;
            }

            // Open chains, rings under three points, and rings with near-zero area are dropped.
            if (Snap(cur) == Snap(ring[0]) && ring.Count >= 3
                && Math.Abs(Polygon2.SignedArea(ring)) > 1e-10)
                rings.Add(ring.ToArray());
        }

        return rings;
    }

    /// <summary>
    /// The same 1e-6 quantum used for welding makes endpoints from different faces meet.
    /// </summary>
    internal static (long, long) Snap(Vec2 p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6));
}
