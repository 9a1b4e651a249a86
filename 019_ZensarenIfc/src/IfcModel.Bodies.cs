using Zensaren.Geometry;

namespace Zensaren.Ifc;

/// <summary>One exchange file, exploded into entities that point at each other.</summary>
public sealed partial class IfcModel
{
    private Affine3 Axis2(object? r)
    {
        StepEntity? a = File.Get(r);
        if (a == null) return Affine3.Identity;
        Vec3 at = Point(a[0]);
        if (a.Type == "IFCAXIS2PLACEMENT2D")
        {
            Vec3 v = Direction(a[1]) is { } d ? d : new Vec3(1, 0, 0);
            // In 2D, y is x turned 90° within the plane, and z stays up. For example, x=(0,1,0)
            // gives y=(-1,0,0).
            return new Affine3(v, new Vec3(-v.Y, v.X, 0), new Vec3(0, 0, 1), at);
        }
        Vec3 z = Direction(a[1]) is { } zz ? zz : new Vec3(0, 0, 1);
        // With no reference direction, an axis that is far from z is picked. X is used unless z
        // lies within about 25° of it, in which case Y is used.
        Vec3 w = Direction(a[2]) is { } ww ? ww : Math.Abs(z.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
        // This keeps only the part of the reference axis that is perpendicular to z, so x and z
        // end up at right angles. For example, w=(1,0,1) with z=(0,0,1) becomes (1,0,0).
        w = (w - z * Vec3.Dot(w, z)).Normalized();
        return new Affine3(w, Vec3.Cross(z, w), z, at);
    }

    /// <summary>Where an IfcLocalPlacement puts things: relative to the parent's, all the way to the site's.</summary>
    public Affine3 Placement(object? r)
    {
        if (r is not StepRef)
            return Affine3.Identity;
        if (_placements.TryGetValue(((StepRef)r).Id, out Affine3 cached))
            return cached;
        _placements[((StepRef)r).Id] = Affine3.Identity; // guard against placements that point at themselves
        StepEntity? a = File.Get(r);
        Affine3 result = a?.Type switch
        {
            "IFCLOCALPLACEMENT" => Placement(a[0]).Then(Axis2(a[1])),
            "IFCLINEARPLACEMENT" => a.Args.Count > 2 && a[2] is StepRef
                ? Placement(a[0]).Then(Axis2(a[2]))
                : Placement(a[0]),
            _ => Affine3.Identity,
        };
        // This replaces the identity guard with the real result. A placement that reached itself
        // during the recursion got identity for that inner step.
        _placements[((StepRef)r).Id] = result;
        return result;
    }

    private Affine3 Operator(StepEntity? t)
    {
        if (t == null) return Affine3.Identity;
        Vec3 x = Direction(t[0]) is { } dx ? dx : new Vec3(1, 0, 0);
        bool three = t.Type.Contains("3D");
        Vec3 zAxis = three ? (Direction(t[4]) is { } dz ? dz : new Vec3(0, 0, 1)) : new Vec3(0, 0, 1);
        Vec3 y = Direction(t[1]) is { } dy ? dy : Vec3.Cross(zAxis, x);
        // A missing scale means 1, and it also stands in for the y and z scales when the operator
        // is uniform.
        double s = t[3] == null ? 1 : Num(t[3]);
        bool nonUniform = t.Type.Contains("NONUNIFORM");
        // The second scale comes after the 3D operator's third axis, so it sits one slot later in
        // 3D.
        int i = three ? 5 : 4;
        double sy = nonUniform && t[i] != null ? Num(t[i]) : s;
        double sz = nonUniform && three && t[6] != null ? Num(t[6]) : s;
        return new Affine3(x * s, y * sy, zAxis * sz, Point(t[2]));
    }

    /// <summary>The shape recorded against a product, evaluated once and shared: a product's own body, and the
    /// openings that cut it. Evaluating once is thread-safe.</summary>
    public (List<(MeshBuilder M, string? C)> B, List<MeshBuilder> O) Shape(int product, ISolidBooleans? booleans = null)
    {
        // The cut shape and the plain one are different meshes, so they cache apart.
        bool cut = booleans != null && HasBooleans(product);
        // The Lazy makes sure each (product, cut) pair is evaluated once, even when several
        // threads ask at the same moment. Every caller shares the same lists.
        var lazy = _shapes.GetOrAdd((product, cut), _ => new(() => Evaluate(product, cut ? booleans : null)));
        return lazy.Value;
    }

    private bool HasBooleans(int product) =>
        HasBooleanRepresentation(File.Entities.GetValueOrDefault(product)) ||
            (_openings.GetValueOrDefault(product) ?? new()).Any(o => HasBooleanRepresentation(File.Entities.GetValueOrDefault(o)));

    private (List<(MeshBuilder M, string? C)> B, List<MeshBuilder> O) Evaluate(int product, ISolidBooleans? booleans)
    {
        StepEntity root = File.Entities[product];
        // A product's own body.
        var body = Body(root, booleans);
        // The openings, each a body of its own.
        var opening = (_openings.GetValueOrDefault(product) ?? new()).Select(o => File.Entities.GetValueOrDefault(o))
            .OfType<StepEntity>().SelectMany(o => Body(o, booleans).Select(b => b.M)).ToList();
        return (body, opening);
    }

    /// <summary>An opening on its own, decoded the same way as a product's body.</summary>
    public List<MeshBuilder> OpeningBody(int opening, ISolidBooleans? booleans = null)
    {
        if (File.Entities.GetValueOrDefault(opening) is not { } e) return new();
        return Body(e, booleans != null && HasBooleans(opening) ? booleans : null)
            .Select(b => b.M).ToList();
    }

    /// <summary>A product's body, as the meshes its representation items are made of, each under its colour.
    /// Axis, profile, box, surface and curve representations are left out.</summary>
    private List<(MeshBuilder M, string? C)> Body(StepEntity e, ISolidBooleans? booleans)
    {
        var body = new List<(MeshBuilder M, string? C)>();
        Affine3 at = Placement(e[5]);
        foreach (StepEntity item in Items(File.Get(e[6])?[2]))
        {
            // Representation identifiers are compared in upper case, so "body" and "Axis" match
            // whatever case the file uses.
            if (item[1] is string id && NotBody.Contains(id.ToUpperInvariant()))
                continue;
            foreach (StepEntity rep in Items(item[3]))
                Item(rep, at, body, null, booleans);
        }
        return body;
    }

    /// <summary>
    /// Mapped items and boolean results may reference one another without end; past 64 levels the
    /// references are taken to loop.
    /// </summary>
    private static void Deeper(int depth, StepEntity at)
    {
        // Depth 64 still passes, and the 65th level of nesting throws.
        if (depth > 64)
            throw new FormatException($"IFC #{at.Id}: references nested deeper than {64} (they loop).");
    }

    /// <summary>One representation item transformed by the item that placed it, and placed under a colour: its
    /// own, or the one it inherited from whatever placed it.</summary>
    private void Item(StepEntity item, Affine3 at, List<(MeshBuilder M, string? C)> o, string? inherited, ISolidBooleans? booleans, int depth = 0)
    {
        Deeper(depth, item);
        // An item's own colour wins over the one passed down from whatever placed it.
        string? colour = _colours.GetValueOrDefault(item.Id) ?? inherited;

        if (item.Type == "IFCMAPPEDITEM")
        {
            StepEntity? map = File.Get(item[0]);
            // The order is the outer placement, then the mapping operator, then the mapped origin.
            // The mapped items are therefore laid out in the mapping's own frame first.
            Affine3 local = at.Then(Operator(File.Get(item[1]))).Then(Axis2(map?[0]));
            foreach (StepEntity rep in Items(File.Get(map?[1])?[3]))
                Item(rep, local, o, colour, booleans, depth + 1);
            return;
        }

        if (item.Type is "IFCBOOLEANRESULT" or "IFCBOOLEANCLIPPINGRESULT")
        {
            // The first operand, evaluated on its own; the operator decides what the second does to it.
            string? op = (item[0] as StepEnum)?.Value;
            var first = new List<(MeshBuilder M, string? C)>();
            StepEntity? el = File.Get(item[1]);
            if (el != null) Item(el, at, first, colour, booleans, depth + 1);

            if (op == "UNION")
            {
                o.AddRange(first);
                StepEntity? both = File.Get(item[2]);
                if (both != null) Item(both, at, o, colour, booleans, depth + 1);
                return;
            }

            // The tool is sized from the vertices of every piece of the first operand together.
            // Without a kernel, or with nothing to cut, no tool is built.
            Solid? cut = booleans == null || first.Count == 0 ? null :
                Cutter(File.Get(item[2]), at, first.SelectMany(f => f.M.Vertices).ToList(), booleans, depth + 1);
            // Every blob gets its own cut: the ones the cutter reaches into, and the ones it does not.
            foreach ((MeshBuilder piece, string? pColour) in first)
            {
                Solid? solid = null;
                if (cut != null)
                {
                    MeshBuilder w = piece.Welded();
                    solid = SolidFromMesh.Build(w.Vertices, w.Triangles);
                }
                // When there is no tool, or the piece does not close into a solid, the piece
                // passes through uncut.
                if (solid == null) { o.Add((piece, pColour)); continue; }
                Solid? result;
                try
                {
                    result = op == "INTERSECTION" ? booleans!.Intersection(solid, cut!)
                           : booleans!.Difference(solid, new[] { cut! });
                }
                catch (InvalidOperationException) { o.Add((piece, pColour)); continue; } // the kernel refused; the piece remains
                // A null result drops the piece.
                if (result != null)
                    o.Add((MeshBuilder.FromSolid(result), pColour));
            }
            return;
        }

        MeshBuilder? b = Solid(item);
        if (b == null || b.Triangles.Count == 0) return;
        b.Transform(at);
        o.Add((b, colour));
    }

    /// <summary>The tool's volume: a half-space is a slab in itself; anything else is a solid in the model's own place.</summary>
    private Solid? Cutter(StepEntity? s, Affine3 at, List<Vec3> body, ISolidBooleans? booleans, int depth)
    {
        if (s == null) return null;
        Deeper(depth, s);
        if (s.Type is "IFCHALFSPACESOLID" or "IFCBOXEDHALFSPACE" or "IFCPOLYGONALBOUNDEDHALFSPACE")
        {
            // About the body rather than far from it: twice the body's own size on every side is more than
            // a blob ever reaches.
            double size = 0;
            foreach (Vec3 p in body) size = Math.Max(size, (p - body[0]).Length);
            // The slab's half-width is twice the body's largest reach from its first vertex, plus
            // 10. The 10 keeps the slab from shrinking to nothing when the body is a single point.
            // For example, a body reaching 5 from its first vertex gives h=20, so the slab runs
            // from -20 to 20.
            double h = 2 * size + 10;
            Affine3 plane = at.Then(Axis2(File.Get(s[0])?[0]));
            bool agree = (s[1] as StepEnum)?.Value != "F";
            var slab = new List<Vec3> { new(-h, -h, 0), new(h, -h, 0), new(h, h, 0), new(-h, h, 0) };
            MeshBuilder tool = Prism(slab, new(), new(0, 0, h));
            // Before this shift the slab spans z from 0 to h. Afterwards it spans -h to 0, below
            // the plane.
            if (agree) tool.Transform(new Affine3(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), new(0, 0, -h))); // only the plane's side stays
            tool.Transform(plane);
            Solid? halfspace = SolidFromMesh.Build(tool.Vertices, tool.Triangles);
            if (s.Type != "IFCPOLYGONALBOUNDEDHALFSPACE" || halfspace == null) return halfspace;
            List<Vec3> boundary = Curve(File.Get(s[3]));
            // A boundary with fewer than three points encloses nothing, so the plain half-space is
            // used.
            if (boundary.Count < 3) return halfspace;
            // What the agreement kept is then limited to the boundary: a prism over the curve, placed at its
            // own position, intersected with the slab.
            MeshBuilder pillar = Prism(boundary, new(), new(0, 0, 2 * h));
            // The pillar is shifted down by h so that it spans -h to h. It then covers the slab
            // whichever side of the plane the slab lies on.
            pillar.Transform(at.Then(Axis2(s[2])).Then(new Affine3(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), new(0, 0, -h))));
            Solid? column = SolidFromMesh.Build(pillar.Vertices, pillar.Triangles);
            if (column == null) return halfspace;
            try { return booleans!.Intersection(halfspace, column); }
            catch (InvalidOperationException) { return halfspace; }
        }
        MeshBuilder? notSlab = Solid(s);
        if (notSlab == null) return null;
        notSlab.Transform(at);
        MeshBuilder w = notSlab.Welded();
        return SolidFromMesh.Build(w.Vertices, w.Triangles);
    }

    private MeshBuilder? Solid(StepEntity s)
    {
        MeshBuilder? m = s.Type switch
        {
            "IFCEXTRUDEDAREASOLID" or "IFCEXTRUDEDAREASOLIDTAPERED" => Extrusion(s),
            "IFCFACETEDBREP" or "IFCFACETEDBREPWITHVOIDS" => Faces(Items(File.Get(s[0])?[0])),
            "IFCSHELLBASEDSURFACEMODEL" => Surfaces(Items(s[0]).SelectMany(sh => Items(sh[0]))),
            // A face-based surface model is the same faces again, only the shell name in front of each list.
            "IFCFACEBASEDSURFACEMODEL" => Surfaces(Items(s[0]).SelectMany(sh => Items(sh[0]))),
            "IFCTRIANGULATEDFACESET" => TriangulatedSet(s),
            "IFCPOLYGONALFACESET" => PolygonalSet(s),
            "IFCREVOLVEDAREASOLID" => Revolution(s),
            "IFCSWEPTDISKSOLID" => Tube(s),
            "IFCADVANCEDBREPWITHVOIDS" or "IFCADVANCEDBREP" => AdvancedFaces(Items(File.Get(s[0])?[0])),
            _ => null,
        };
        return m;
    }

    /// <summary>A shell is faces, and some of them are bent: an advanced face draws its surface.</summary>
    private MeshBuilder Surfaces(IEnumerable<StepEntity> faces)
    {
        var all = faces.ToList();
        MeshBuilder m = Faces(all.Where(f => f.Type != "IFCADVANCEDFACE"));
        m.Append(AdvancedFaces(all.Where(f => f.Type == "IFCADVANCEDFACE")));
        return m;
    }

    private MeshBuilder Faces(IEnumerable<StepEntity> faces)
    {
        // Large sets are split into parts that share nothing, built in parallel and joined in order.
        IReadOnlyList<StepEntity> all = faces as IReadOnlyList<StepEntity> ?? faces.ToList();
        if (all.Count < FacesInParts) return FacesOf(all);
        int parts = Environment.ProcessorCount * 2;
        // This is ceiling division, so every face lands in some part. For example, 100 faces over
        // 16 parts gives 7 per part and only 15 meshes. That is why the mesh count is worked out
        // again from the part size.
        int size = (all.Count + parts - 1) / parts;
        var meshes = new MeshBuilder[(all.Count + size - 1) / size];
        try
        {
            Parallel.For(0, meshes.Length, k => meshes[k] = FacesOf(all.Skip(k * size).Take(size).ToList()));
        }
        catch (AggregateException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerExceptions[0]); }
        // The parts are joined in index order, so the faces keep their input order.
        MeshBuilder m = meshes[0];
        for (int i = 1; i < meshes.Length; i++) m.Append(meshes[i]);
        return m;
    }

    private MeshBuilder FacesOf(IReadOnlyList<StepEntity> faces)
    {
        // Corners are shared through an index, so faces that meet reuse the same vertices.
        var m = new MeshBuilder();
        // Each part has its own index. Corners that are shared across a part border are therefore
        // stored once per part.
        var index = new Dictionary<int, int>();
        foreach (StepEntity face in faces)
        {
            List<StepEntity> bounds = Items(face[0]);
            // When no bound is marked outer, the first bound is taken as the outer one and the
            // rest as holes.
            StepEntity? outer = bounds.FirstOrDefault(b => b.Type == "IFCFACEOUTERBOUND") ?? bounds.FirstOrDefault();
            if (outer == null) continue;
            m.Polygon(ReadLoop(outer), bounds.Where(b => b != outer).Select(ReadLoop).ToArray());
        }
        return m;

        int[] ReadLoop(StepEntity bound)
        {
            IEnumerable<object?> corners = Items(bound[0]);
            // An orientation of false means the points run the wrong way round, so read them in reverse.
            if (bound[0] is StepRef loop && File.Get(loop) is { Type: "IFCPOLYLOOP" } polygon)
                corners = Items(polygon[0]);
            IEnumerable<Vec3> all = corners.Select(c => c is StepEntity p ? Point(new StepRef(p.Id)) : Point(c));
            // Only an orientation of false reverses the listed order.
            Vec3[] pts = bound[1] is not StepEnum { Value: "F" } ? all.ToArray() : all.Reverse().ToArray();
            // Points with the same Hash are merged into one vertex.
            return pts.Select(p => index.TryGetValue(p.Hash, out int i) ? i : index[p.Hash] = m.Add(p)).ToArray();
        }
    }

    private List<Vec3> PointList(object? r) =>
        (File.Get(r)?[0] as List<object?>)?.OfType<List<object?>>().Select(c => new Vec3(
            Num(c.ElementAtOrDefault(0)) * _len, Num(c.ElementAtOrDefault(1)) * _len, c.Count > 2 ? Num(c[2]) * _len : 0)).ToList() ?? new();

    private static int[] Indices(object? v) =>
        v is List<object?> l ? l.Select(x => (int)Num(x)).ToArray() : Array.Empty<int>();

    /// <summary>
    /// Indices are 1-based. When a remap list is present, i first picks from it, so pn=[5,2] with
    /// i=2 reads point 2 and returns 1. Anything out of range gives -1, and the triangle or corner
    /// is dropped.
    /// </summary>
    private static int Vertex(int i, int[] pn, int count)
    {
        if (pn.Length != 0)
            i = i >= 1 && i <= pn.Length ? pn[i - 1] : 0;
        return i < 1 || i > count ? -1 : i - 1;
    }

    private MeshBuilder TriangulatedSet(StepEntity s)
    {
        var m = new MeshBuilder();
        foreach (Vec3 p in PointList(s[0])) m.Add(p);
        int[] pn = Indices(s[4]);
        if (s[3] is List<object?> tris)
            foreach (int[] t in tris.OfType<List<object?>>().Select(Indices).Where(t => t.Length == 3))
            {
                int i0 = Vertex(t[0], pn, m.Vertices.Count), i1 = Vertex(t[1], pn, m.Vertices.Count), i2 = Vertex(t[2], pn, m.Vertices.Count);
                if (i0 >= 0 && i1 >= 0 && i2 >= 0) m.Triangles.Add((i0, i1, i2));
            }
        return m;
    }

    private MeshBuilder PolygonalSet(StepEntity s)
    {
        var m = new MeshBuilder();
        foreach (Vec3 p in PointList(s[0])) m.Add(p);
        int[] pn = Indices(s[3]);
        int[] ResolveVertices(int[] lst) => lst.Select(i => Vertex(i, pn, m.Vertices.Count)).Where(i => i >= 0).ToArray();
        foreach (StepEntity face in Items(s[2]))
            m.Polygon(ResolveVertices(Indices(face[0])), face.Type == "IFCINDEXEDPOLYGONALFACEWITHVOIDS"
                ? (face[1] as List<object?>)?.Select(x => ResolveVertices(Indices(x))).ToArray() ?? Array.Empty<int[]>() : Array.Empty<int[]>());
        return m;
    }

    private MeshBuilder? Extrusion(StepEntity s)
    {
        var profiles = Profile(File.Get(s[0]));
        if (profiles.Count == 0) return null;
        Vec3 dir = Direction(s[2]) is { } d ? d : new Vec3(0, 0, 1);
        // The depth is scaled by the length unit, just as the points are.
        double depth = Num(s[3]) * _len;
        var result = new MeshBuilder();
        foreach ((List<Vec3> outer, List<List<Vec3>> inner) in profiles)
            result.Append(Prism(outer, inner, dir * depth));
        // The profile is extruded in its own coordinates first, and only then moved by the solid's
        // position.
        result.Transform(Axis2(s[1]));
        return result;
    }
}
