namespace Zensaren.Geometry;

/// <summary>Builders and edits for subdivision cages: a <c>Solid</c>'s faces taken over, a box, a cylinder or a plane made from scratch, and faces extruded, loops cut, faces deleted and creases set.
/// <para>Kept apart from <see cref="SubD"/>, which describes the limit a cage makes and has nothing to build one from. <see cref="Extrude"/>, <see cref="InsertLoop"/>, <see cref="DeleteFaces"/> and <see cref="SetCreases"/> return the edited cage or why there is none. <see cref="Compact"/>, <see cref="PointsOf"/> and <see cref="Move"/> are the building blocks between an edit and the cage it produces, and are public so callers can phrase their own tweaks with them.</para></summary>
public static class SubDCages
{
    /// <summary>A cage of an axis-aligned box of the given size, centred on the z axis and standing on z = 0, <paramref name="nx"/> by <paramref name="ny"/> by <paramref name="nz"/> quads to a side, with no creases.</summary>
    public static SubDCage Box(double w, double l, double h, int nx = 1, int ny = 1, int nz = 1)
    {
        // A count below 1 is raised to 1, so a box always has at least one quad to a side.
        nx = Math.Max(1, nx); ny = Math.Max(1, ny); nz = Math.Max(1, nz);
        var index = new Dictionary<(int, int, int), int>();
        var pts = new List<Vec3>();
        // Hands out each grid corner's index once, so faces on different sides share their edge
        // and corner points. With nx = ny = nz = 1 there are 8 points and 6 faces.
        int P(int i, int j, int k)
        {
            if (index.TryGetValue((i, j, k), out var at)) { return at; }
            index[(i, j, k)] = pts.Count;
            pts.Add(new(-w / 2 + w * i / nx, -l / 2 + l * j / ny, h * k / nz));
            return pts.Count - 1;
        }
        var faces = new List<int[]>();
        // The bottom and top rings run in opposite orders, so both faces point away from the box;
        // the side loops below pair their orders the same way.
        for (var i = 0; i < nx; i++) { for (var j = 0; j < ny; j++) { faces.Add(new[] { P(i, j, 0), P(i, j + 1, 0), P(i + 1, j + 1, 0), P(i + 1, j, 0) }); faces.Add(new[] { P(i, j, nz), P(i + 1, j, nz), P(i + 1, j + 1, nz), P(i, j + 1, nz) }); } }
        for (var i = 0; i < nx; i++) { for (var k = 0; k < nz; k++) { faces.Add(new[] { P(i, 0, k), P(i + 1, 0, k), P(i + 1, 0, k + 1), P(i, 0, k + 1) }); faces.Add(new[] { P(i, ny, k), P(i, ny, k + 1), P(i + 1, ny, k + 1), P(i + 1, ny, k) }); } }
        for (var j = 0; j < ny; j++) { for (var k = 0; k < nz; k++) { faces.Add(new[] { P(0, j, k), P(0, j, k + 1), P(0, j + 1, k + 1), P(0, j + 1, k) }); faces.Add(new[] { P(nx, j, k), P(nx, j + 1, k), P(nx, j + 1, k + 1), P(nx, j, k + 1) }); } }
        return new SubDCage(pts, faces);
    }

    /// <summary>A cage of a cylinder about the z axis, <paramref name="sides"/> around a ring, <paramref name="nz"/> rows from the base at 0 to the top at <paramref name="h"/>: each cap is one face with a corner per side and, when <paramref name="creasedCaps"/> is on, the rim between each cap and the wall is a hard crease.</summary>
    public static SubDCage Cylinder(double r, double h, int sides = 8, int nz = 1, bool creasedCaps = true)
    {
        // Fewer than three sides would leave no area for a cap, so the count is raised to 3.
        sides = Math.Max(3, sides); nz = Math.Max(1, nz);
        var pts = new List<Vec3>();
        for (var k = 0; k <= nz; k++) { for (var s = 0; s < sides; s++) { var a = 2 * Math.PI * s / sides; pts.Add(new(r * Math.Cos(a), r * Math.Sin(a), h * k / nz)); } }
        // s % sides wraps the last side back to the first. With sides = 8, At(8, k) equals At(0,
        // k), which closes each ring without a duplicate point.
        int At(int s, int k)
            => k * sides + s % sides;
        var faces = new List<int[]>();
        for (var k = 0; k < nz; k++) { for (var s = 0; s < sides; s++) { faces.Add(new[] { At(s, k), At(s + 1, k), At(s + 1, k + 1), At(s, k + 1) }); } }
        // The bottom cap runs its ring in reverse so its face points down, away from the wall, as
        // the top cap points up.
        faces.Add(Enumerable.Range(0, sides).Reverse().Select(s => At(s, 0)).ToArray());
        faces.Add(Enumerable.Range(0, sides).Select(s => At(s, nz)).ToArray());
        var creases = new List<SubDCrease>();
        if (creasedCaps)
        {
            for (var s = 0; s < sides; s++)
            {
                // 10 is the same ceiling SetCreases caps sharpness at.
                creases.Add(new(At(s, 0), At(s + 1, 0), 10));
                creases.Add(new(At(s, nz), At(s + 1, nz), 10));
            }
        }
        return new SubDCage(pts, faces, creases);
    }

    /// <summary>A cage of a flat rectangle on the plane z = 0 in the world frame, <paramref name="w"/> by <paramref name="l"/>, <paramref name="nx"/> by <paramref name="ny"/> quads.</summary>
    public static SubDCage Plane(double w, double l, int nx = 4, int ny = 4)
    {
        nx = Math.Max(1, nx); ny = Math.Max(1, ny);
        var pts = new List<Vec3>();
        for (var j = 0; j <= ny; j++) { for (var i = 0; i <= nx; i++) { pts.Add(new(-w / 2 + w * i / nx, -l / 2 + l * j / ny, 0)); } }
        // Row-major over an (nx + 1)-wide grid. With nx = 4, P(1, 1) is 6.
        int P(int i, int j)
            => j * (nx + 1) + i;
        var faces = new List<int[]>();
        for (var j = 0; j < ny; j++) { for (var i = 0; i < nx; i++) { faces.Add(new[] { P(i, j), P(i + 1, j), P(i + 1, j + 1), P(i, j + 1) }); } }
        return new SubDCage(pts, faces);
    }

    /// <summary>A cage of a solid's boundary, its faces taken over as they are.
    /// <para>Refused when the solid has no faces, more than <paramref name="maxFaces"/> faces, or a face with a hole; otherwise the compacted cage is checked with <see cref="SubD.Problem"/>.</para></summary>
    /// <param name="maxFaces">The most faces a cage is made from.</param>
    /// <returns>The cage, or why there is not one.</returns>
    public static (SubDCage? Cage, string? Problem) FromSolid(Solid s, int maxFaces = 2000)
    {
        if (s.Faces.Length == 0) { return (null, "The solid has no faces."); }
        // The face count is checked before any work, so an oversized solid is refused without
        // building a cage.
        if (s.Faces.Length > maxFaces) { return (null, $"The solid has {s.Faces.Length} faces: a cage is made of at most {maxFaces}."); }
        if (s.Faces.Any(f => f.Holes.Length > 0)) { return (null, "A face of the solid has a hole: a cage's faces have none."); }
        // Compacting first drops solid vertices no outer ring uses, so the check below sees only
        // points the faces reach.
        var cage = Compact(new SubDCage(s.Vertices, s.Faces.Select(f => f.Outer).ToList()));
        var problem = SubD.Problem(cage);
        return problem == null ? (cage, null) : (null, problem);
    }

    /// <summary>The cage with only the points its faces use, renumbered in the order the faces first reach them; its creases are renumbered too, and those whose ends are not both kept or that no longer lie on an edge are dropped.</summary>
    public static SubDCage Compact(SubDCage c)
    {
        // -1 marks a point no face has reached yet. An index still at -1 at the end is dropped
        // from the cage.
        var map = new int[c.Points.Length];
        Array.Fill(map, -1);
        var points = new List<Vec3>();
        var faces = new List<int[]>();
        foreach (var face in c.Faces)
        {
            var outer = new int[face.Length];
            for (var k = 0; k < face.Length; k++)
            {
                var i = face[k];
                if (map[i] < 0) { map[i] = points.Count; points.Add(c.Points[i]); }
                outer[k] = map[i];
            }
            faces.Add(outer);
        }
        var baked = new SubDCage(points, faces);
        // Built from the renumbered faces, so the edge check below uses the new indices.
        var edges = baked.Edges().Select(x => SubD.Key(x.A, x.B)).ToHashSet();
        // The bounds test comes first because a crease may name indices outside the old point
        // list, and map would throw on them.
        var creases = c.Creases.Where(x => x.A >= 0 && x.B >= 0 && x.A < map.Length && x.B < map.Length && map[x.A] >= 0 && map[x.B] >= 0)
            .Select(x => x with { A = map[x.A], B = map[x.B] })
            .Where(x => edges.Contains(SubD.Key(x.A, x.B)))
            .ToList();
        return new(points, faces, creases);
    }

    /// <summary>The points of <paramref name="c"/> a selection touches: each of <paramref name="points"/>, both ends of each of <paramref name="edges"/>, and each corner of each of <paramref name="faces"/>, in first-mention order and each once. Throws, naming the index, when the cage has no such point, edge or face.</summary>
    public static List<int> PointsOf(SubDCage c, IEnumerable<int>? points, IEnumerable<(int A, int B)>? edges, IEnumerable<int>? faces)
    {
        var o = new List<int>();
        var seen = new HashSet<int>();
        void Take(int k)
        {
            if (k < 0 || k >= c.Points.Length) { throw new ArgumentException($"The cage has no point {k}."); }
            if (seen.Add(k)) { o.Add(k); }
        }
        foreach (var k in points ?? []) { Take(k); }
        // Built only when edges are given, which is why the lookup below can assume it is there.
        var onEdge = edges == null ? null : c.Edges().Select(x => SubD.Key(x.A, x.B)).ToHashSet();
        foreach (var (u, v) in edges ?? [])
        {
            if (!onEdge!.Contains(SubD.Key(u, v))) { throw new ArgumentException($"The cage has no edge {u}–{v}."); }
            Take(u); Take(v);
        }
        foreach (var i in faces ?? [])
        {
            if (i < 0 || i >= c.Faces.Length) { throw new ArgumentException($"The cage has no face {i}."); }
            foreach (var k in c.Faces[i]) { Take(k); }
        }
        return o;
    }

    /// <summary>A copy of the cage whose given points are each thrown through <paramref name="move"/>: the faces and the creases are untouched.</summary>
    public static SubDCage Move(SubDCage c, IEnumerable<int> points, Func<Vec3, Vec3> move)
    {
        // Works on a copy of the point array, so the cage passed in keeps its positions.
        var p = (Vec3[])c.Points.Clone();
        // Distinct makes a point listed twice move only once. An index outside the cage throws
        // when it is used.
        foreach (var i in points.Distinct())
        {
            p[i] = move(p[i]);
        }
        return new(p, c.Faces, c.Creases);
    }

    /// <summary>The cage with the given faces pushed out <paramref name="distance"/>: each of their corners moves along the mean of the normals of the picked faces it belongs to, and a side wall joins each edge on the rim of the picked region to its lifted copy.</summary>
    public static (SubDCage? Cage, string? Problem) Extrude(SubDCage c, IReadOnlyCollection<int> faces, double distance)
    {
        if (faces.Count == 0) { return (null, "Pick the faces to extrude."); }
        if (!double.IsFinite(distance) || Math.Abs(distance) < 1e-9) { return (null, "Extrude by more than nothing."); }
        var picked = faces.ToHashSet();
        if (picked.Any(f => f < 0 || f >= c.Faces.Length)) { return (null, "A face to extrude is not in the cage."); }

        var push = new Dictionary<int, Vec3>();
        foreach (var f in picked)
        {
            var n = VecMath.NewellNormal(c.Faces[f].Select(k => c.Points[k]).ToArray());
            // A degenerate face has a zero normal. It is left unnormalised, so it adds nothing to
            // its corners' push.
            if (n.Length > 0) { n = n.Normalized(); }
            foreach (var k in c.Faces[f])
            {
                // A corner shared by several picked faces sums their unit normals, so it moves
                // along their mean direction.
                push[k] = push.GetValueOrDefault(k) + n;
            }
        }
        // The lifted copies go after every old point. Old points no face uses any more, such as
        // the corners inside the region, are removed by Compact at the end.
        var points = c.Points.ToList();
        var lifted = new Dictionary<int, int>();
        foreach (var (k, sum) in push)
        {
            lifted[k] = points.Count;
            // A corner whose normals cancel out is copied in place instead of dividing by a
            // near-zero length.
            points.Add(c.Points[k] + (sum.Length > 1e-12 ? sum.Normalized() : Vec3.Zero) * distance);
        }

        // How many picked faces each edge belongs to: an edge in one of them lies on the rim of the region.
        var land = new Dictionary<long, int>();
        foreach (var f in picked)
        {
            var face = c.Faces[f];
            for (var k = 0; k < face.Length; k++)
            {
                var key = SubD.Key(face[k], face[(k + 1) % face.Length]);
                land[key] = land.GetValueOrDefault(key) + 1;
            }
        }
        var out_ = new List<int[]>();
        var across = new List<int[]>();
        for (var f = 0; f < c.Faces.Length; f++)
        {
            if (!picked.Contains(f)) { out_.Add(c.Faces[f]); continue; }
            var face = c.Faces[f];
            out_.Add(face.Select(k => lifted[k]).ToArray());
            for (var k = 0; k < face.Length; k++)
            {
                var i = face[k];
                var j = face[(k + 1) % face.Length];
                // An edge two picked faces share lies inside the region and gets no wall. Only rim
                // edges, counted once, get one.
                if (land[SubD.Key(i, j)] != 1) { continue; }
                // The wall runs i, j, then j's copy, then i's copy. Its edge i–j goes in the
                // opposite order from the picked face's, so the wall matches its neighbour's
                // winding.
                across.Add(new[] { i, j, lifted[j], lifted[i] });
            }
        }
        out_.AddRange(across);
        var creases = new List<SubDCrease>();
        foreach (var x in c.Creases)
        {
            // A crease inside the picked region moves to the lifted copy; one on its rim is kept and copied onto the lifted edge.
            var into = lifted.ContainsKey(x.A) && lifted.ContainsKey(x.B) ? land.GetValueOrDefault(SubD.Key(x.A, x.B)) : 0;
            // Both ends have been lifted and the edge lies between two picked faces, so the old
            // edge no longer exists and the crease moves to the copy.
            if (into == 2) { creases.Add(x with { A = lifted[x.A], B = lifted[x.B] }); }
            else
            {
                creases.Add(x);
                if (into == 1) { creases.Add(x with { A = lifted[x.A], B = lifted[x.B] }); }
            }
        }
        var cage = Compact(new SubDCage(points, out_, creases));
        var problem = SubD.Problem(cage);
        return problem == null ? (cage, null) : (null, problem);
    }

    /// <summary>The cage with a loop cut through the edge <paramref name="a"/>–<paramref name="b"/>, at <paramref name="fraction"/> along it from <paramref name="a"/>: every quad beside the edge is split in two across it, and the cut is carried on through the quads beyond the opposite edge until it reaches a face that is not a quad, a rim or a quad already cut.
    /// <para>Faces that are not split but border a cut edge take the new point as an extra corner.</para></summary>
    public static (SubDCage? Cage, string? Problem) InsertLoop(SubDCage c, int a, int b, double fraction = 0.5)
    {
        // Written as a negated range test so that NaN is refused as well.
        if (!(fraction > 0 && fraction < 1)) { return (null, "A loop cuts its edges between their ends: a fraction above 0 and below 1."); }
        var byEdge = new Dictionary<long, List<int>>();
        for (var f = 0; f < c.Faces.Length; f++)
        {
            var face = c.Faces[f];
            for (var k = 0; k < face.Length; k++)
            {
                var key = SubD.Key(face[k], face[(k + 1) % face.Length]);
                if (!byEdge.TryGetValue(key, out var list)) { byEdge[key] = list = new(); }
                list.Add(f);
            }
        }
        if (!byEdge.TryGetValue(SubD.Key(a, b), out var first)) { return (null, $"The cage has no edge {a}–{b}."); }
        // The loop needs at least one quad beside the edge. If some neighbours are quads and
        // others are not, only the quads are crossed.
        if (first.All(f => c.Faces[f].Length != 4)) { return (null, "The edge has no quad beside it for a loop to run across."); }

        var pts = c.Points.ToList();
        var split = new Dictionary<long, int>();
        void cut(int sideA, int sideB)
        {
            var key = SubD.Key(sideA, sideB);
            // The key does not depend on direction, so the first cut of an edge fixes the point
            // and which end the fraction counts from.
            if (!split.ContainsKey(key)) { split[key] = pts.Count; pts.Add(c.Points[sideA] + (c.Points[sideB] - c.Points[sideA]) * fraction); }
        }
        var ring = new Dictionary<int, int>(); // the quad → the position, along its own ring, of the side the loop enters it through
        void across(int f, int pa, int pb)
        {
            while (true)
            {
                var face = c.Faces[f];
                // A quad already in ring is where a closed loop has come back round, so the walk
                // stops there instead of cutting it twice.
                if (face.Length != 4 || ring.ContainsKey(f)) { return; }
                var i = 0;
                while (SubD.Key(face[i], face[(i + 1) % 4]) != SubD.Key(pa, pb)) { i++; }
                var p0 = face[i]; var p1 = face[(i + 1) % 4]; var p2 = face[(i + 2) % 4]; var p3 = face[(i + 3) % 4];
                // Pairs each far corner with the near corner on the same side of the quad, so the
                // cut sits at the same fraction from the matching end. If p0 is pa, its partner
                // across the quad is p3.
                var (far0, far1) = p0 == pa ? (p3, p2) : (p2, p3);
                ring[f] = i;
                cut(pa, pb); cut(far0, far1);
                // p2–p3 is the side opposite the entry side p0–p1, whichever way round pa and pb
                // came in.
                var next = byEdge[SubD.Key(p2, p3)].Where(g => g != f).ToList();
                if (next.Count != 1) { return; } // a seam, or the edge lies on the rim: nothing further to carry the cut to
                (f, pa, pb) = (next[0], far0, far1);
            }
        }
        cut(a, b);
        // Each quad beside the start edge begins its own walk. Both directions of a loop through
        // the edge therefore get cut.
        foreach (var f in first) { across(f, a, b); }

        // A quad the loop crossed splits in two; any other face takes the new points on its cut edges.
        var faces = new List<int[]>();
        for (var f = 0; f < c.Faces.Length; f++)
        {
            var face = c.Faces[f];
            if (ring.TryGetValue(f, out var k))
            {
                var p0 = face[k]; var p1 = face[(k + 1) % 4]; var p2 = face[(k + 2) % 4]; var p3 = face[(k + 3) % 4];
                // Both opposite sides were cut when this quad entered ring, so these lookups
                // always find a point.
                var mid1 = split[SubD.Key(p0, p1)]; var mid2 = split[SubD.Key(p2, p3)];
                faces.Add(new[] { p0, mid1, mid2, p3 });
                faces.Add(new[] { mid1, p1, p2, mid2 });
            }
            else
            {
                var o = new List<int>(face.Length + 2);
                for (var i = 0; i < face.Length; i++)
                {
                    o.Add(face[i]);
                    // A triangle or n-gon beside a cut edge takes the new point as an extra corner
                    // in winding order, so it still shares that edge with the split quads.
                    if (split.TryGetValue(SubD.Key(face[i], face[(i + 1) % face.Length]), out var m)) { o.Add(m); }
                }
                faces.Add(o.ToArray());
            }
        }
        // A crease on a cut edge splits in two with it, keeping its sharpness.
        var creases = new List<SubDCrease>();
        foreach (var x in c.Creases)
        {
            // The two halves run from A to the new point and from the new point to B.
            if (split.TryGetValue(SubD.Key(x.A, x.B), out var m)) { creases.Add(x with { B = m }); creases.Add(x with { A = m }); }
            else { creases.Add(x); }
        }
        var cage = new SubDCage(pts, faces, creases);
        var problem = SubD.Problem(cage);
        return problem == null ? (cage, null) : (null, problem);
    }

    /// <summary>The cage with the given faces gone and compacted to the points the remaining faces use; refused when it would leave no face.</summary>
    public static (SubDCage? Cage, string? Problem) DeleteFaces(SubDCage c, IReadOnlyCollection<int> faces)
    {
        var gone = faces.ToHashSet();
        if (gone.Count == 0) { return (null, "Pick the faces to delete."); }
        if (gone.Any(f => f < 0 || f >= c.Faces.Length)) { return (null, "A face to delete is not in the cage."); }
        // The indices are deduplicated and range-checked first, so reaching the face count means
        // every face would go.
        if (gone.Count >= c.Faces.Length) { return (null, "That would leave no face: delete the solid instead."); }
        var cage = Compact(new SubDCage(c.Points, c.Faces.Where((_, i) => !gone.Contains(i)).ToList(), c.Creases));
        var problem = SubD.Problem(cage);
        return problem == null ? (cage, null) : (null, problem);
    }

    /// <summary>The cage with each given edge made the same crease (or smooth again, for zero): one shared sharpness for all of them, capped at 10.</summary>
    public static (SubDCage? Cage, string? Problem) SetCreases(SubDCage c, IReadOnlyCollection<(int A, int B)> edges, double sharpness)
    {
        if (edges.Count == 0) { return (null, "Pick the edges to crease."); }
        // Written as a negated test so that NaN is refused along with negatives.
        if (!(sharpness >= 0)) { return (null, "A crease's sharpness is 0 (smooth) or more."); }
        var onEdge = c.Edges().Select(x => SubD.Key(x.A, x.B)).ToHashSet();
        var picked = new HashSet<long>();
        foreach (var (u, v) in edges)
        {
            if (!onEdge.Contains(SubD.Key(u, v))) { return (null, $"The cage has no edge {u}–{v}."); }
            picked.Add(SubD.Key(u, v));
        }
        // Removes any existing crease on a picked edge in either direction, so the new value
        // replaces it rather than being added alongside it.
        var creases = c.Creases.Where(x => !picked.Contains(SubD.Key(x.A, x.B))).ToList();
        if (sharpness > 0)
        {
            // Stored with the lower index first and one crease per edge, even when an edge is
            // picked twice in either direction.
            creases.AddRange(edges.Select(x => new SubDCrease(Math.Min(x.A, x.B), Math.Max(x.A, x.B), Math.Min(sharpness, 10))).DistinctBy(x => SubD.Key(x.A, x.B)));
        }
        // Faces and points are unchanged, so the result is returned without another SubD.Problem
        // check.
        return (new(c.Points, c.Faces, creases), null);
    }
}
