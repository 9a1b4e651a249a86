using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;

namespace Zensaren.Mesh;

/// <summary>A building model as triangle meshes, grouped by storey, with the materials its parts use.</summary>
public sealed record MeshScene(
    string Project,
    string Building,
    List<MeshGroup> Groups,
    List<MeshMaterial> Materials,
    (double Easting, double Northing, double Elevation) RootOffset,
    List<string> Notes,
    (double E, double N, double H) Origin = default)
{
    /// <summary>Point clouds on the survey's coordinates, placed into the model with the other elements.</summary>
    public List<MeshCloud> Clouds { get; init; } = new();

    /// <summary>
    /// Counted over all nesting levels. Assemblies built only from their members have no parts and
    /// are not counted.
    /// </summary>
    public int ElementCount => Groups.Sum(g => g.Elements.SelectMany(e => e.Flatten()).Count(e => e.Parts.Count > 0));

    /// <summary>
    /// Each three indices make one triangle.
    /// </summary>
    public int TriangleCount => Groups.Sum(g =>
        g.Elements.SelectMany(e => e.Flatten()).Sum(e => e.Parts.Sum(p => p.Indices.Length / 3)));

    /// <summary>Builds the mesh of the session's model.</summary>
    public static MeshScene Build(Session session, MeshExportOptions o) => Build(session.Reader, o);

    /// <summary>Builds the mesh of the elements kept by the options, grouped by their storey and assemblies.</summary>
    public static MeshScene Build(IQueryContext q, MeshExportOptions o)
    {
        var m = q.Model;
        var notes = new List<string>();
        var project = Spatial.Project(m);
        // At a 3D view, the elements the view hides are not taken either.
        var view = o.ViewId == null ? null : o.ViewId == "3d"
            ? GraphicsSets.As3dView(m)
            : m.Get(o.ViewId) is { Class: "ZensarenView" } v2 && v2.Str("kind") == "3d"
                ? v2
                : throw new CommandException("A 3D export takes a 3D view, or the whole model.");
        var vg = view == null ? null : VisibilityGraphics.Of(m, view);
        var hiddenInView = view is null ? new HashSet<string>() : ViewHiding.Hidden(view);
        // Elements hidden by the options are left out alongside those the view hides.
        if (o.Hidden != null) hiddenInView.UnionWith(o.Hidden);
        var cuts = MeshClip.Unit(o.Planes ?? Array.Empty<ClipPlane>());
        var filtersAll = q.Services.All<IViewElementFilter>();
        var reader = q;
        var partFilters = view != null ? q.Services.All<IViewPartFilter>() : Array.Empty<IViewPartFilter>();
        var layers = o.Layers ?? (view != null ? ViewStyles.Of(m, view).Layers : "all");
        var bands = new Dictionary<string, IReadOnlyList<LayerBand>>();

        var basep = Location.Base(m);
        double ox, oy, oz;
        if (o.Origin == "internal") { ox = 0; oy = 0; oz = 0; }
        else
        {
            // Without an "internal" or a usable "survey" origin, positions are made relative to
            // the base point, including its elevation.
            ox = basep.At.X; oy = basep.At.Y; oz = basep.Elevation;
        }

        var offset = (E: 0.0, N: 0.0, H: 0.0); // the coordinates a client adds back, to restore the model
        if (o.Origin == "survey")
        {
            var survey = Location.Survey(m);
            if (survey is { Easting: { } e, Northing: { } n, Elevation: { } h })
            {
                (ox, oy, oz) = (survey.At.X, survey.At.Y, 0);
                // The survey point's own position is taken off the positions, but not its height.
                // Clients add the easting, northing and elevation back to restore the model.
                offset = (e, n, h); // the level is in the positions; the coordinates get it back
            }
            else notes.Add("The project has no survey point with its coordinates: the export is from the base point.");
        }

        var mats = new List<MeshMaterial>();
        var index = new Dictionary<string, int>();

        // One material per model material, or per plain colour where a part has none.
        int MaterialOf(GeometryPart p)
        {
            var mat = p.Material != null ? m.Get(p.Material) : null;
            // Materials are shared by model id. Parts with no material share one material per
            // colour string, so each material is written once.
            var key = mat?.Id ?? "colour:" + p.Color;
            if (index.TryGetValue(key, out var known)) return known;
            var (red, green, blue) = Rgb(mat?.Str("color") ?? p.Color);
            var look = mat != null ? MaterialLook.Of(mat) : MaterialLook.Plain;
            // A transparency of 0.65 gives an opacity of 0.35; values outside 0 to 1 are clamped
            // first.
            var opacity = 1 - Math.Clamp(look.Transparency, 0, 1);
            var image = Texture(mat, "textureImage", "image");
            mats.Add(new MeshMaterial(mat?.Name ?? "Colour " + p.Color.TrimStart('#'), red, green, blue, (float)opacity,
                mat?.Str("category"), image, look)
            {
                NormalMap = Texture(mat, "normalImage", "normal map"),
                BumpMap = Texture(mat, "bumpImage", "bump map"),
                RoughnessMap = Texture(mat, "roughnessImage", "roughness map"),
                OcclusionMap = Texture(mat, "aoImage", "occlusion map")
            });
            // The returned index is the material's place in mats, which MeshPart refers to.
            return index[key] = mats.Count - 1;
        }

        MeshTexture? Texture(Entity? mat, string imageKey, string what)
        {
            var img = mat != null ? Images.Of(m, mat, imageKey) : null;
            if (img == null) return null;
            var size = Images.SizeOf(mat!);
            try
            {
                // When the image has no stored MIME type, PNG is assumed.
                return new MeshTexture(img.Name, img.Str("mime") ?? "image/png", Images.Bytes(img), size[0], size[1]);
            }
            catch (FormatException)
            {
                // An unreadable map costs only that map; the material is still exported.
                notes.Add($"The {what} of „{mat!.Name}” could not be read: the material goes out without it.");
                return null;
            }
        }

        var groups = new Dictionary<string, MeshGroup>();
        foreach (var s in Spatial.Storeys(m))
            groups[s.Id] = new MeshGroup(s.Id, s.Name, "IfcBuildingStorey", s.Num("elevation", 0), new List<MeshElement>());
        var site = m.OfClass("IfcSite").FirstOrDefault();
        var siteGroup = new MeshGroup(site?.Id ?? "site", site?.Name ?? "Site", "IfcSite", 0, new List<MeshElement>());

        var elementOf = new Dictionary<string, (MeshGroup, MeshElement)>();
        foreach (var e in m.Entities.ToList())
        {
            if (!IsElement(q, e) || !InPhase(project, e, o.Phase) || hiddenInView.Contains(e.Id)) continue;
            var link = Links.Of(m, e);
            if (link != null && !Links.Visible(link)) continue;
            if (view == null && e.Class == "IfcSpace") continue; // without a view, spaces are left out
            if (view != null)
            {
                if (vg!.Hides(e)) continue;
                // The first filter that has an answer for the element decides; later filters are
                // not asked.
                var fv = filtersAll.Select(f => f.For(reader, view!, e)).FirstOrDefault(x => x.HasValue);
                if (fv?.Item1 == true) continue; // the 3D view filter leaves this element out too
            }
            ElementGeometry? geom;
            try { geom = view != null ? vg!.Shaped(q, e.Id, q.Geometry(e.Id)) : q.Geometry(e.Id); }
            catch (Exception x) when (x is ModelException or InvalidOperationException or ArgumentException)
            {
                notes.Add($"„{e.Name}” was left out: {x.Message}");
                continue;
            }
            // Parts with no faces, parts on layers the view does not show, and parts a filter or
            // the view hides are dropped before tessellation.
            var keep = geom?.Parts.Where(p => p.Solid.Faces.Length > 0 &&
                ViewStyles.Shows3d(m, layers, e.Id, p, bands) &&
                !partFilters.Any(f => f.Hides(reader, view!, e, p.Key)) &&
                !(vg?.HidesPart(e, p.Key, cut: true) ?? false)).ToList() ?? new List<GeometryPart>();
            if (keep.Count == 0) continue;
            // At a cut the solids are cut, and the cut faces are closed in their materials when asked for.
            var planes = cuts.Length > 0 && o.Caps ? SectionCaps.Make(keep.Select(p => p.Solid).ToList(), cuts) : null;
            var byMat = new Dictionary<int, List<TriMesh>>();
            var edges = new List<float>();
            for (var i = 0; i < keep.Count; i++)
            {
                var p = keep[i];
                var tris = MeshClip.Clip(Tessellator.Tessellate(p.Solid, 20), cuts);
                // The caps come in the same order as keep, so planes[i] belongs to keep[i].
                var cap = planes != null ? planes[i] : null;
                if (cap is { Indices.Length: > 0 }) tris = TriMesh.Merge(new[] { tris, cap });
                // A part cut away entirely adds neither a material nor edges.
                if (tris.Indices.Length == 0) continue;
                var mat = MaterialOf(p);
                if (!byMat.TryGetValue(mat, out var bucket)) byMat[mat] = bucket = new List<TriMesh>();
                bucket.Add(tris);
                if (o.Edges) edges.AddRange(tris.Edges);
            }
            if (byMat.Count == 0) continue;
            // parts are ordered by their material, for the parts of one material to sit next to each other
            var parts = byMat.OrderBy(kv => kv.Key).Select(kv =>
            {
                var merged = TriMesh.Merge(kv.Value);
                var mat = mats[kv.Key];
                // The first texture map of the material sets the UV scale; with no map, no UVs are
                // written.
                var any = mat.Maps().Select(x => x.Map).FirstOrDefault();
                var uv = any != null ? BoxUv(merged.Positions, merged.Normals, any.Width, any.Height, mat.Pbr.TextureRotation) : null;
                return new MeshPart(kv.Key, Shift(merged.Positions, ox, oy, oz), merged.Normals, merged.Indices, uv);
            }).ToList();
            var type = m.RelatingOf(e.Id, "IfcRelDefinesByType")?.Name;
            var me = new MeshElement(e.Id, e.Name, ExportClass(e), type, parts, Shift(edges.ToArray(), ox, oy, oz));
            var storey = Spatial.StoreyOf(m, e, followHost: true);
            // Elements with no storey, or whose storey is not in the groups, go into the site
            // group.
            var group = storey != null && groups.TryGetValue(storey.Id, out var g) ? g : siteGroup;
            group.Elements.Add(me);
            elementOf[e.Id] = (group, me);
        }

        Assemblies(m, elementOf);
        var voidGroup = o.Voids ? VoidGroup(q, ox, oy, oz, mats, notes) : null;
        if (layers != "all")
            notes.Add(layers == "core"
                ? "The layered elements with their cores only, as the 3D view shows them."
                : "The layered elements without their finishes, as the 3D view shows them.");
        if (cuts.Length > 0)
            notes.Add($"Cut as the 3D view cuts it ({cuts.Length} plane{(cuts.Length == 1 ? "" : "s")}){(o.Caps ? ", the cuts closed in their materials" : "")}.");
        // Storeys with no exported elements are left out.
        var list = groups.Values.Where(g => g.Elements.Count > 0).ToList();
        // The site group leads the list, and the opening voids come last.
        if (siteGroup.Elements.Count > 0) list.Insert(0, siteGroup);
        if (voidGroup is { Elements.Count: > 0 }) list.Add(voidGroup);
        return new MeshScene(
            project?.Name ?? "Project",
            Spatial.Building(m)?.Name ?? "Building",
            list, mats, offset, notes, (ox, oy, oz));
    }

    /// <summary>The model's openings, as one group of their own.</summary>
    private static MeshGroup? VoidGroup(IQueryContext q, double ox, double oy, double oz, List<MeshMaterial> materials, List<string> notes)
    {
        var all = OpeningVoids.Of(q.Model, q.Services, VoidOptions.From(q.Model, null));
        // a translucent material of its own, so it is not taken for the part of an element
        var (r, g, b) = Rgb("#b05cff");
        // Opacity 0.35 matches the transparency of 0.65 in its look. It is added even when no
        // opening produces a mesh.
        materials.Add(new MeshMaterial("Opening void", r, g, b, 0.35f,
            null, null, MaterialLook.Plain with { Transparency = 0.65 }));
        var idx = materials.Count - 1;
        var group = new MeshGroup(OpeningVoids.DerivedId("opening-voids", "group"), "Opening voids", "IfcGroup", 0, new List<MeshElement>());
        foreach (var v in all)
        {
            var m = Tessellator.Tessellate(v.Solid, 20);
            if (m.Indices.Length == 0) continue;
            group.Elements.Add(new MeshElement(v.GlobalId, "Opening void " + v.Mark, "IfcBuildingElementProxy",
                "Opening void", new List<MeshPart> { new(idx, Shift(m.Positions, ox, oy, oz), m.Normals, m.Indices) }, Array.Empty<float>()));
        }
        if (group.Elements.Count > 0) notes.Add($"{group.Elements.Count} opening void{(group.Elements.Count == 1 ? "" : "s")} in the group „Opening voids”.");
        return group;
    }

    /// <summary>Box-projected texture coordinates: each vertex is projected onto the plane its normal faces most,
    /// scaled by the map's size and turned by the rotation in degrees.</summary>
    public static float[] BoxUv(float[] positions, float[] normals, double width, double height, double rotation = 0)
    {
        // Positions and normals are read as matching triples, one normal per vertex.
        var n = positions.Length / 3;
        var uv = new float[n * 2];
        var c = Math.Cos(rotation * Math.PI / 180);
        var sn = Math.Sin(rotation * Math.PI / 180);
        for (var i = 0; i < n; i++)
        {
            var nx = Math.Abs(normals[i * 3]);
            var ny = Math.Abs(normals[i * 3 + 1]);
            var nz = Math.Abs(normals[i * 3 + 2]);
            // A face turned mostly up or down is read in plan; the others on the vertical plane they face most.
            (double side, double up) = nz >= nx && nz >= ny ? (positions[i * 3], positions[i * 3 + 1])
                : nx >= ny ? (positions[i * 3 + 1], positions[i * 3 + 2])
                : (positions[i * 3], positions[i * 3 + 2]);
            if (rotation != 0)
            {
                // This turns (side, up) by the rotation. At 90 degrees, (side 2, up 0) becomes (0,
                // -2).
                var (rs, ru) = (side * c + up * sn, -side * sn + up * c);
                (side, up) = (rs, ru);
            }
            // Dividing by the map's size gives one repeat per width. A side of 4 on a map 2 wide
            // gives u = 2, so the image tiles twice.
            uv[i * 2] = (float)(side / width);
            uv[i * 2 + 1] = (float)(up / height);
        }
        return uv;
    }

    private static float[] Shift(float[] xyz, double ox, double oy, double oz)
    {
        // A zero offset hands back the same array, not a copy, so the result may share storage
        // with the mesh.
        if (ox == 0 && oy == 0 && oz == 0) return xyz;
        var r = new float[xyz.Length];
        // Only whole x, y, z triples are shifted; trailing values that do not make a triple stay
        // zero in the copy.
        for (var i = 0; i + 2 < xyz.Length; i += 3)
        {
            r[i] = (float)(xyz[i] - ox);
            r[i + 1] = (float)(xyz[i + 1] - oy);
            r[i + 2] = (float)(xyz[i + 2] - oz);
        }
        return r;
    }

    /// <summary>The IFC class an element is exported as: its "exportAs" where that names an Ifc class, else its own class.</summary>
    public static string ExportClass(Entity e)
    {
        var mapped = e.Str("exportAs");
        // Longer than 3 rules out a bare "Ifc" with no class name after it.
        return mapped is { Length: > 3 } && mapped.StartsWith("Ifc", StringComparison.Ordinal) ? mapped : e.Class;
    }

    /// <summary>Brings the elements that are parts into their assemblies: an assembly goes into the group of its first part,
    /// and an assembly inside an assembly is one inside the other.</summary>
    private static void Assemblies(IModelView m, Dictionary<string, (MeshGroup group, MeshElement el)> elementOf)
    {
        var all = m.OfClass("IfcElementAssembly").ToList();
        var ids = all.Select(a => a.Id).ToHashSet();
        // An assembly that goes down to assemblies is one level deeper than the deepest of them:
        // that is the order in which the hierarchy is written, so that the bottom of it is read first.
        var depth = new Dictionary<string, int>();
        int Depth(string id, HashSet<string> path)
        {
            if (depth.TryGetValue(id, out var d)) return d;
            // A repeat on the current path ends the walk with depth 0 instead of recursing without
            // end.
            if (!path.Add(id)) return 0; // a cycle is one the model reports, not one this walk goes round
            d = m.RelatedOf(id, "IfcRelAggregates").Where(p => ids.Contains(p.Id))
                .Select(p => Depth(p.Id, path) + 1).DefaultIfEmpty(0).Max();
            path.Remove(id);
            return depth[id] = d;
        }
        // Depth is 0 for an assembly with no assemblies below it, and one more than its deepest
        // sub-assembly otherwise. Sorting by it ascending builds inner assemblies first, so an
        // outer one finds them in elementOf as members.
        foreach (var a in all.OrderBy(a => Depth(a.Id, new HashSet<string>())))
        {
            // an assembly already exported with a body of its own stays as it is
            if (elementOf.ContainsKey(a.Id)) continue;
            var members = m.RelatedOf(a.Id, "IfcRelAggregates")
                .Select(p => elementOf.GetValueOrDefault(p.Id))
                .Where(x => x.el != null).ToList();
            if (members.Count == 0) continue;
            // The assembly goes into the group of its first member, even when other members sit on
            // other storeys.
            var group = members[0].group;
            // Members leave their own groups, so each element is written once, inside its
            // assembly.
            foreach (var (g, el) in members) g.Elements.Remove(el);
            var asBody = new MeshElement(a.Id, a.Name, "IfcElementAssembly", a.Str("objectType"),
                new List<MeshPart>(), Array.Empty<float>(), members.Select(p => p.el).ToList());
            group.Elements.Add(asBody);
            elementOf[a.Id] = (group, asBody);
        }
    }

    /// <summary>An IfcElement, as opposed to an annotation, a grid, an opening or a space.</summary>
    private static bool IsElement(IQueryContext q, Entity e)
    {
        var hasGeom = q.Services.Get<IGeometryProducers>()?.Geometry(e.Class) != null || StoredBodies.Has(e);
        // Openings, grids and annotations can have geometry but are never exported as elements.
        if (hasGeom && e.Class is "IfcOpeningElement" or "IfcGrid" or "IfcAnnotation") hasGeom = false;
        // A class with no description counts as an element.
        return hasGeom && (q.Describe(e.Class)?.Kind ?? "element") == "element";
    }

    /// <summary>An element meant for a building phase, or for none.</summary>
    private static bool InPhase(Entity? project, Entity e, string? phase)
    {
        if (phase == null || project == null) return true;
        var phases = (project.Attrs["phases"] as System.Text.Json.Nodes.JsonObject)
            ?["phases"] as System.Text.Json.Nodes.JsonArray;
        var table = phases?.OfType<System.Text.Json.Nodes.JsonObject>().ToList() ?? new();
        // A phase's place in the project's table is its order, so comparing indices compares
        // phases in time; an id not in the table gives -1.
        int I(string? id) => id == null ? -1 : table.FindIndex(p => (string)p["id"]! == id);
        var target = I(phase);
        // A phase the project does not list filters nothing, so every element is kept.
        if (target < 0) return true;
        var from = I(e.Str("phaseCreated"));
        // An element with no known creation phase counts as built in the first "construction"
        // phase, or in the first phase when there is none.
        if (from < 0) from = Math.Max(0, table.FindIndex(p => (string)p["kind"]! == "construction"));
        var to = I(e.Str("phaseDemolished"));
        // An element is kept from its creation phase up to and including its demolition phase.
        // With phases 0, 1 and 2, one created in 0 and demolished in 1 shows at 0 and 1, but not
        // at 2.
        return from <= target && (to < 0 || to >= target);
    }

    /// <summary>A hex colour as the formats take it: 0–1 per channel, and the default when the colour does not read.</summary>
    public static (float R, float G, float B) Rgb(string hex)
    {
        // A colour that does not read falls back to a light grey.
        var (r, g, b) = HexColor.Unit(hex, (0.79, 0.81, 0.84));
        return ((float)r, (float)g, (float)b);
    }
}
