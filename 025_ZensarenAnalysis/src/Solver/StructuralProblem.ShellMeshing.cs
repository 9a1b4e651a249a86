/*
 * Turns the model's slabs and walls into shell finite elements for the solver. ShellsTaken picks
 * the shells by the options and by material, and gathers notes on those it leaves out. MeshShells
 * reduces each taken shell to a plane, convex outline and hands the outlines to ShellMesher. It
 * then adds the new nodes and the MITC4/MITC3 elements to Problem, records the line elements that
 * pass through mesh nodes, and holds mesh nodes along supports and wall feet. It fills the shared
 * _paths, _faces, _wallFaces, _shellNodes, Surfaces and ShellInfo state. Inside and OnFace work on
 * single meshed faces: one tests whether a point lies in a polygon, the other spreads a point
 * force onto a face's corners.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

public sealed partial class StructuralProblem
{
    /// <summary>The shells of the model with their materials: concrete ones, and masonry
    /// walls. Those that the options leave out, those of other materials and those with no E
    /// are reported and left out.</summary>
    private static Dictionary<AShell, StructuralMaterial> ShellsTaken(AnalyticalModel am,
        AnalysisSettings settings, Func<string, StructuralMaterial?> materialOf, List<string> notes)
    {
        // Joins at most six names for a note, with an ellipsis when more were left off.
        string List(HashSet<string> xs) => string.Join(", ", xs.Take(6)) + (xs.Count > 6 ? "…" : "");
        var taken = new Dictionary<AShell, StructuralMaterial>();
        var otherMaterials = new HashSet<string>();
        var masonryUsed = new HashSet<string>();
        var wallsNotConcrete = new HashSet<string>();
        var noE = new HashSet<string>();
        foreach (var shell in am.Shells)
        {
            var isWall = shell.Source.Kind == "wall";
            // Each is kept out only when its own option says so.
            if (isWall ? !settings.Walls : !settings.Slabs) continue;
            var material = materialOf(shell.Source.MaterialId);
            // Concrete counts for both slabs and walls, but masonry only for walls, so a masonry
            // slab lands in otherMaterials.
            var structured = material?.Kind is "concrete"
                          || (isWall && material?.Kind == "masonry");
            if (!structured)
            {
                (isWall ? wallsNotConcrete : otherMaterials).Add(shell.Source.Name);
                continue;
            }
            // With no E there is no stiffness, so the shell is only named in the note.
            if (material!.E == null) { noE.Add(shell.Source.Name); continue; }
            // Only masonry walls are listed, with grade and with E shown in GPa (E / 1e9), since
            // the note explains how their elastic model is built.
            if (material.Kind == "masonry")
                masonryUsed.Add($"{shell.Source.Name}: {material.Grade}, E = {material.E.Value / 1e9:0.##} GPa");
            taken[shell] = material;
        }
        // Each of these notes is given only when the model actually has a shell of the left-out
        // kind.
        if (!settings.Slabs
            && am.Shells.Any(s => s.Source.Kind == "slab"))
            notes.Add("The options leave the slabs out of the shells: their loads go to what holds them by the 45° rule (as in S1).");
        if (!settings.Walls
            && am.Shells.Any(s => s.Source.Kind == "wall"))
            notes.Add("The options leave the walls out of the shells: the load-bearing walls are line supports (as in S1).");
        if (otherMaterials.Count > 0)
            notes.Add($"Slabs not of concrete ({List(otherMaterials)}): not shells; their loads go to what holds them by the 45° rule.");
        if (masonryUsed.Count > 0)
            notes.Add($"Masonry walls as shells ({List(masonryUsed)}): linear elastic, isotropic (E = KE·fk, G = 0.4 E: EN 1996-1-1 §3.7, as CR 6-2013 takes it; indicative unless the material gives its own {StructuralMasonry}), no tension cut-off (masonry carries no tension: not modelled in S3).");
        if (wallsNotConcrete.Count > 0)
            notes.Add($"Walls not of concrete ({List(wallsNotConcrete)}): line supports.");
        if (noE.Count > 0)
            notes.Add($"No E for {List(noE)}: not shells (as in S1).");
        return taken;
    }

    /// <summary>
    /// Meshes the shells taken into MITC4/MITC3 elements. Each plane, convex piece is meshed
    /// at a quarter of its width (within the mesh size); the line elements that run on the
    /// shells follow the mesh nodes along them, and the mesh nodes along the line-support
    /// walls and at the shell walls' feet are held.
    /// </summary>
    private void MeshShells(Dictionary<AShell, StructuralMaterial> shellOf,
        Func<string, StructuralMaterial?> materialOf)
    {
        // _paths is sized to the line elements before any early return, so it exists even when
        // nothing is meshed; an entry stays null unless mesh nodes split that element.
        _paths = new List<int>[Problem.Elements.Count];
        if (shellOf.Count == 0) return;
        var pieces = new List<MeshPiece>();
        var placed = new List<(AShell Shell, Vec3 Normal, Vec3? Axis, string Group)>();
        var skipped = new List<string>();
        foreach (var shell in Model.Shells)
        {
            if (!shellOf.ContainsKey(shell)) continue;
            var ring = shell.Nodes.Select(n => NodeIndex[n]).ToList();
            var pts = ring.Select(i => Problem.Nodes[i]).ToList();
            var normal = VecMath.NewellNormal(pts);
            // Newell's normal of a ring whose points are collinear or coincide has almost no
            // length, so such a shell has no plane to mesh in.
            if (normal.Length < 1e-9) { skipped.Add(shell.Id); continue; }
            normal = normal.Normalized();
            Vec3? lineAxis = null;
            string groupId;
            if (shell.Source.Kind == "wall")
            {
                // A wall's face lies along the wall's line: the part of that line most nearly
                // at right angles to the face's normal gives the face its axis, its outward
                // normal and its group.
                var normal2 = new Vec2(normal.X, normal.Y);
                // A horizontal normal part under 0.7 means the face leans too far from vertical to
                // be a wall face; a wall also needs a line of at least two points.
                if (normal2.Length < 0.7
                    || shell.Source.Line is not { Count: >= 2 } line)
                { skipped.Add(shell.Id); continue; }
                normal2 = normal2.Normalized();
                // Zero-length segments are passed over; the largest |cross| with the normal marks
                // the segment most nearly parallel to the face, e.g. a segment along X against a
                // normal along Y gives 1.
                var seg = Enumerable.Range(0, line.Count - 1)
                    .Where(i => (line[i + 1] - line[i]).Length > 1e-9)
                    .MaxBy(i => Math.Abs(Vec2.Cross((line[i + 1] - line[i]).Normalized(), normal2)))!;
                var span = line[seg + 1] - line[seg];
                var along = span.Normalized();
                // The normal becomes the segment's right-hand perpendicular, so every face on one
                // segment shares one normal, axis and group whichever way its ring runs.
                normal = new Vec3(along.Y, -along.X, 0);
                lineAxis = new Vec3(along.X, along.Y, 0);
                groupId = $"{shell.Source.SourceId}:{seg}";
            }
            else
            {
                // A slab must face up or down to within FaceReach; its normal is then turned
                // upward so every slab piece has +Z on the same side.
                if (Math.Abs(normal.Z) < FaceReach) { skipped.Add(shell.Id); continue; }
                if (normal.Z < 0) normal = -normal;
                groupId = shell.Source.SourceId;
            }
            // Only the corners: points where the outline goes straight on are dropped.
            var keep = new List<int>();
            for (var q = 0; q < ring.Count; q++)
            {
                var p0 = pts[(q + ring.Count - 1) % ring.Count];
                var p1 = pts[q];
                var p2 = pts[(q + 1) % ring.Count];
                var d1 = p1 - p0;
                var d2 = p2 - p1;
                // A repeated point gives a zero-length edge, and that point is dropped.
                if (d1.Length < 1e-9 || d2.Length < 1e-9) continue;
                var cross = Vec3.Cross(d1.Normalized(), d2.Normalized());
                // A point is kept where the outline turns, or where it doubles straight back (dot
                // below zero); the midpoint of a straight edge has cross 0 and a positive dot, so
                // it is dropped.
                if (cross.Length > 1e-4 || Vec3.Dot(d1, d2) < 0) keep.Add(q);
            }
            if (keep.Count < 3) { skipped.Add(shell.Id); continue; }
            var (e1, e2) = VecMath.PlaneBasis(normal);
            var plane = keep.Select(i => VecMath.Project(pts[i], e1, e2)).ToList();
            // A counterclockwise piece; a clockwise description of the same face is rewound.
            var area = Polygon2.SignedArea(plane);
            if (area < 0) { plane.Reverse(); area = -area; }
            // Convex (no corner turns to the right); others are left out of the mesh.
            var convex = Enumerable.Range(0, plane.Count).All(
                i => Vec2.Cross(plane[(i + 1) % plane.Count] - plane[i],
                                plane[(i + 2) % plane.Count] - plane[(i + 1) % plane.Count]) >= -1e-9);
            // FaceReach also serves here as the least area a piece may have.
            if (area < FaceReach || !convex) { skipped.Add(shell.Id); continue; }
            // The element size: a quarter of the piece's width (the narrowest distance
            // between two of its edges).
            var width = double.PositiveInfinity;
            // For a convex polygon the narrowest width is reached with one edge lying flat. So for
            // each edge the farthest corner's distance from its line is found, and the least of
            // these is the width. A 6 by 2 rectangle gives 2 from its long edges and 6 from its
            // short ones, so its width is 2.
            for (var q = 0; q < plane.Count; q++)
            {
                var a = plane[q];
                var b = plane[(q + 1) % plane.Count];
                var span = b - a;
                var l = span.Length;
                if (l < 1e-9) continue;
                width = Math.Min(width, plane.Max(p => Math.Abs(Vec2.Cross(span * (1 / l), p - a))));
            }
            // A width of 2 gives a size of 0.5; the size stays within 0.05 and the mesh size
            // option, so a wide piece is meshed at the mesh size.
            var size = Math.Clamp(width / 4, 0.05, Settings.MeshSize);
            // pieces and placed grow together, so a face's Piece index finds its shell, normal,
            // axis and group in placed.
            pieces.Add(new(keep.Select(i => ring[i]).ToList(), groupId, normal, size));
            placed.Add((shell, normal, lineAxis, groupId));
        }
        if (skipped.Count > 0)
            Notes.Add($"{skipped.Count} shell piece{(skipped.Count == 1 ? "" : "s")} with no area, not plane or not convex: left out of the mesh ({string.Join(", ", skipped.Take(6))}{(skipped.Count > 6 ? "…" : "")}).");
        if (pieces.Count == 0) return;

        // Given nodes: the line elements' ends and the pieces' outlines.
        var given = new HashSet<int>();
        // The mesher gets as given nodes every line element end and every node of a placed shell's
        // ring, including the straight-on points left out of the pieces.
        foreach (var e in Problem.Elements) { given.Add(e.I); given.Add(e.J); }
        foreach (var (shell, _, _, _) in placed)
            foreach (var node in shell.Nodes) given.Add(NodeIndex[node]);
        ShellMesh mesh;
        // Only these three exception kinds are caught; nothing has been added to Problem yet at
        // this point.
        try { mesh = ShellMesher.Mesh(Problem.Nodes, pieces, given, Settings.MeshSize, FaceReach); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            Notes.Add($"The shells could not be meshed ({ex.Message}): the slabs and walls are taken as in S1.");
            return;
        }
        // Face node numbers are read against Problem.Nodes below, so the new nodes are added in
        // the mesh's own order, named m1, m2 and so on.
        for (var i = mesh.Given; i < mesh.Nodes.Count; i++)
            Problem.AddNode(mesh.Nodes[i], $"m{i - mesh.Given + 1}");

        var degenerate = 0;
        var counts = new Dictionary<AShell, int>();
        foreach (var face in mesh.Faces)
        {
            var (shell, normal, lineAxis, groupId) = placed[face.Piece];
            var material = shellOf[shell];
            var pts = face.Nodes.Select(n => Problem.Nodes[n]).ToArray();
            // The face's plane coordinates are, for a wall, the horizontal distance along the axis
            // and the height, and for a slab, plan X and Y. The index passed is the one the
            // element gets once added.
            var meshed = MeshedFace.Of(Problem.Shells.Count, lineAxis.HasValue
                ? pts.Select(q => new Vec2(q.X * lineAxis.Value.X + q.Y * lineAxis.Value.Y, q.Z)).ToArray()
                : pts.Select(q => q.Xy).ToArray());
            // A face of near-zero area in these coordinates adds no element and is only counted.
            if (meshed.Area < 1e-10) { degenerate++; continue; }
            // Parts are numbered per model shell from 1, giving ids such as "id/1" and "id/2".
            var part = counts[shell] = counts.GetValueOrDefault(shell) + 1;
            Problem.Shells.Add(new()
            {
                Id = $"{shell.Id}/{part}", Nodes = face.Nodes,
                E = material.E!.Value / 1000,
                Nu = material.Poisson?.Value ?? 0.2,
                Thickness = shell.Source.Thickness, Axis = lineAxis, Group = groupId,
                SourceId = shell.Source.SourceId, Name = shell.Source.Name,
                Material = material.Kind,
            });
            var index = Problem.Shells.Count - 1;
            // Each model shell keeps its meshed faces in _faces; wall faces are also kept with
            // their element index, corner points and outward normal.
            if (!_faces.TryGetValue(shell, out var list)) _faces[shell] = list = [];
            list.Add(meshed);
            if (lineAxis.HasValue) _wallFaces.Add((index, pts, normal));
            _shellNodes.UnionWith(face.Nodes);
            // TryAdd keeps the first face's entry, so one surface is recorded per group.
            Surfaces.TryAdd(groupId, (shell.Source.SourceId, shell.Source.Name, shell.Source.Kind, normal));
        }
        if (degenerate > 0) Notes.Add($"{degenerate} mesh element{(degenerate == 1 ? "" : "s")} with no area left out.");

        // The mesh nodes along the line elements that run on the shells.
        var onLines = new HashSet<int>();
        for (var i = 0; i < Problem.Elements.Count; i++)
        {
            var element = Problem.Elements[i];
            // Only an element with both ends on the mesh can run along it; a path longer than its
            // two ends means mesh nodes lie between them, and that path goes into _paths.
            if (!_shellNodes.Contains(element.I) || !_shellNodes.Contains(element.J)) continue;
            var path = mesh.NodesAlong(element.I, element.J, FaceReach);
            if (path.Count > 2) { _paths[i] = path; foreach (var n in path) onLines.Add(n); }
        }
        // Nodes a line element reaches, at its ends or along its path; a wall foot node among them
        // gets no line support below.
        var coupled = Problem.Elements.SelectMany(e => new[] { e.I, e.J }).Concat(onLines).ToHashSet();
        var held = 0;
        // For each shell that is not meshed, mesh nodes along an edge whose two ends are both held
        // are held too, counted when Hold returns true.
        foreach (var shell in Model.Shells.Where(s => !shellOf.ContainsKey(s)))
        {
            var n = shell.Nodes;
            var ring = n.Select(x => NodeIndex[x]).ToList();
            for (var q = 0; q < ring.Count; q++)
            {
                var a = ring[q];
                int b;
                b = ring[(q+ 1) % ring.Count];
                if (Problem.Held[a] == null || Problem.Held[b] == null) continue;
                foreach (var node in mesh.NodesAlong(a, b, FaceReach))
                    if (Hold(node, null)) held++;
            }
        }
        // The foot of each shell wall: its lowest nodes and the mesh nodes between them, held
        // as the foot's own nodes are, or as a line support where nothing holds them.
        var slabNodes = _faces.Where(x => x.Key.Source.Kind == "slab")
            .SelectMany(x => x.Value).SelectMany(f => Problem.Shells[f.Shell].Nodes).ToHashSet();
        var stiltFoot = new HashSet<string>();
        foreach (var group in _faces.Keys.Where(s => s.Source.Kind == "wall")
            .GroupBy(s => s.Source.SourceId))
        {
            // The faces of one wall source are taken together; nodes within 0.01 of the lowest Z
            // form the foot, so with the lowest at 0 a node at 0.008 counts and one at 0.02 does
            // not.
            var low = group.Min(s => s.Nodes.Min(n => n.At.Z));
            var footing = group.SelectMany(s => s.Nodes)
                .Where(n => n.At.Z <= low + 0.01).Select(n => NodeIndex[n]).Distinct().ToList();
            // The first held foot node gives the fixity for the whole foot.
            var fixity = footing.Select(n => Problem.Held[n]).FirstOrDefault(h => h is not null);
            var pinned = new HashSet<int>(footing);
            foreach (var shell in group)
            {
                var outline = shell.Nodes.Select(n => NodeIndex[n]).ToList();
                for (var q = 0; q < outline.Count; q++)
                {
                    var a = outline[q];
                    int b;
                    b = outline[(q + 1) % outline.Count];
                    if (!footing.Contains(a) || !footing.Contains(b)) continue;
                    // Mesh nodes between two foot nodes on an outline edge join the foot, so the
                    // meshed bottom edge is held along its length.
                    foreach (var node in mesh.NodesAlong(a, b, FaceReach)) pinned.Add(node);
                }
            }
            foreach (var node in pinned)
                if (Problem.Held[node] is null)
                {
                    if (fixity is not null)
                        Problem.Held[node] = (bool[])fixity.Clone();
                    else if (!coupled.Contains(node) && !slabNodes.Contains(node) && Hold(node, null))
                        stiltFoot.Add(group.First().Source.Name);
                }
        }
        if (held > 0) Notes.Add($"{held} mesh node{(held == 1 ? "" : "s")} along walls that are line supports held as the walls' own nodes are.");
        if (stiltFoot.Count > 0) Notes.Add($"Shell walls with nothing modelled under their foot ({string.Join(", ", stiltFoot.Take(6))}{(stiltFoot.Count > 6 ? "…" : "")}): their foot held as a line support (translations).");
        // Quadrilaterals and triangles are told apart by node count; the node count here excludes
        // the given nodes.
        ShellInfo = new(Surfaces.Count, Problem.Shells.Count,
            Problem.Shells.Count(x => x.Count == 4), Problem.Shells.Count(x => x.Count == 3),
            mesh.Nodes.Count - mesh.Given, Settings.MeshSize);
        Notes.Add($"Shells (S2): {Problem.Shells.Count} elements ({ShellInfo.Quads} MITC4 quadrilaterals, {ShellInfo.Triangles} MITC3 triangles) on {Surfaces.Count} surface{(Surfaces.Count == 1 ? "" : "s")}, mesh {Settings.MeshSize:0.###} m (at least 4 elements across a narrow piece); the slabs' loads stay on them, the 45° rule only where a slab is not a shell.");
    }

    /// <summary>Whether a point is on or in a polygon (counterclockwise; to the given
    /// tolerance outside, in model units).</summary>
    private static bool Inside(Vec2[] poly, Vec2 q, double tolerance)
    {
        // Each edge's signed distance to q (cross over length) must not fall below -tolerance. For
        // a counterclockwise polygon this is a half-plane test, which is exact for convex ones.
        // For the unit square, q = (0.5, -0.01) and tolerance 0.02, the bottom edge gives -0.01
        // and q passes. Zero-length edges are skipped.
        for (var i = 0; i < poly.Length; i++)
        {
            var a = poly[i];
            var span = poly[(i + 1) % poly.Length] - a;
            var l = span.Length;
            if (l < 1e-12) continue;
            if (Vec2.Cross(span, q - a) / l < -tolerance) return false;
        }
        return true;
    }

    /// <summary>
    /// Places a force at a point of a mesh face on the face's corners, each by its weight
    /// at that point.
    /// </summary>
    private void OnFace(MappedCase mc, MeshedFace face, Vec2 at, Vec3 f)
    {
        var nodes = Problem.Shells[face.Shell].Nodes;
        // The weights are read by the same index as the element's nodes; a weight near zero adds
        // no load.
        var weights = CornerWeights(face.ByNode, at);
        for (var i = 0; i < nodes.Length; i++) if (Math.Abs(weights[i]) > 1e-15) mc.Loads.AddNodal(nodes[i], f * weights[i]);
    }
}
