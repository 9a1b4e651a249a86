/*
 * Converts a MeshScene into BIM Open Schema tables held in a BosData and returns their serialized
 * bytes. Write first creates project, site and building entities. It then walks each group as a
 * storey, or as the site itself, and recursively each element, adding relations, parameters from
 * the optional FragContext, and welded, de-duplicated geometry instances. The local functions
 * share the dictionaries declared in Write, which intern categories, numbers, materials, types,
 * meshes and transforms so each is written once. Openings are written last because they look up
 * hosts and fillers in entityOf and storeyOf, which only Element fills.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Mesh.Fragments;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;
using Zensaren.Model;

namespace Zensaren.Mesh.Bos;

/// <summary>
/// The whole scene, written as a BIM Open Schema file (.bos).
///
/// Entities are rows, parameters are a table, geometry is columnar.
/// </summary>
public static class BosWriter
{
    public static byte[] Write(MeshScene scene,
                               FragContext? context = null,
                               IReadOnlyList<OpeningVoid>? openings = null)
    {
        // All tables accumulate here, and every int passed between the local functions below is a
        // row index into one of its lists.
        var d = new BosData();

        d.Documents.Add((d.Intern(scene.Project), -1));

        // Maps a 0..1 channel to a byte and clamps out-of-range values; e.g. 0.5 gives 127.5,
        // which Math.Round takes to the even 128.
        static byte B(double x) => (byte)Math.Clamp(Math.Round(x * 255), 0, 255);

        // Keyed by the upper-cased IFC class name, so category entities are shared regardless of
        // casing.
        Dictionary<string, int> categories = [];
        // Interns float parameter values so equal numbers share one slot in d.Numbers.
        Dictionary<float, int> numbers = [];

        // The Category calls create their category entities on first use; guids come from the
        // context when one is given, else null.
        var project = d.Entity(scene.Project, Category("IfcProject"), context?.ProjectGuid);
        var site    = d.Entity("Site", Category("IfcSite"), context?.SiteGuid);
        var bldg    = d.Entity(scene.Building, Category("IfcBuilding"), context?.BuildingGuid);
        d.Relations.Add((site, project, BosRelation.PartOf));
        d.Relations.Add((bldg, site, BosRelation.PartOf));

        Dictionary<string, int> materialEntities = [];
        Dictionary<string, int> typeEntities = [];

        // Materials are appended in scene order, so a part's Material index is used directly as a
        // row in d.Materials; the opening material, if any, goes after them.
        foreach (var m in scene.Materials)
            d.Materials.Add((B(m.R), B(m.G), B(m.B), B(m.Alpha),
                             B(m.Pbr.Roughness), B(m.Pbr.Metalness)));

        // Maps a geometry signature to the mesh rows that share it, since different meshes can
        // share a signature.
        Dictionary<string, List<int>> meshIndex = [];
        // Deduplicates translation-only transforms by their float centre.
        Dictionary<(float, float, float), int> transformIndex = [];
        // Maps a GlobalId to its entity index, keeping the first occurrence; WriteOpenings uses it
        // to find hosts and fillers.
        Dictionary<string, int> entityOf = [];
        // Maps an element entity to the storey or site entity that contains it, nested children
        // included.
        Dictionary<int, int> storeyOf = [];

        foreach (var group in scene.Groups)
        {
            // A group of class IfcSite is merged into the site entity rather than getting its own;
            // a GlobalId is passed through only when it has exactly 22 characters.
            var storey = group.IfcClass == "IfcSite"
                ? site
                : d.Entity(group.Name, Category(group.IfcClass),
                    group.GlobalId is not null && group.GlobalId.Length == 22 ? group.GlobalId : null);

            if (group.IfcClass != "IfcSite")
            {
                // Only real storeys are linked to the building and get an elevation, rounded to
                // six decimals.
                d.Relations.Add((storey, bldg, BosRelation.PartOf));
                Attr(storey, "Ifc:Elevation", "IFCBUILDINGSTOREY",
                    Math.Round(group.Elevation, 6), "m");
            }

            foreach (var el in group.Elements)
                Element(el, storey, assembly: -1);
        }

        // Must follow the group loop: an opening whose host was never written as an element is
        // skipped.
        WriteOpenings();

        // Point clouds are dropped, and the note tells the user so.
        if (scene.Clouds.Count > 0)
            scene.Notes.Add("BIM Open Schema has no point clouds: they were left out.");

        return d.Write(Session.AppVersion);

        // Returns the category entity for a class, creating an entity with category -1 the first
        // time; "IfcWall" and "IFCWALL" resolve to the same entity.
        int Category(string ifcClass)
        {
            var key = ifcClass.ToUpperInvariant();
            if (!categories.TryGetValue(key, out var category))
                categories[key] = category = d.Entity(key, -1, null);

            return category;
        }

        // Each opening in the scene written as an IFCOPENINGELEMENT, its host
        // voided and its filler filled.
        void WriteOpenings()
        {
            // A null or empty list writes nothing and adds no note.
            if (openings is not { Count: > 0 })
                return;

            // Passed to the tessellator for every opening solid.
            const double tol = 20;

            // The opening material is added lazily, once, on the first opening that yields
            // triangles.
            int? material = null;
            int written   = 0;

            foreach (var o in openings)
            {
                // Without a host entity the opening is neither written nor counted.
                if (!entityOf.TryGetValue(o.HostId, out var host))
                    continue;

                // The name is "Opening" plus the mark, trimmed so that an empty mark leaves just
                // "Opening"; a 22-character OpeningId is preferred over GlobalId.
                var entity = d.Entity(("Opening " + o.Mark).Trim(),
                    Category("IfcOpeningElement"),
                    o.OpeningId is { Length: 22 } ? o.OpeningId : o.GlobalId);

                d.Relations.Add((entity, host, BosRelation.Voids));

                // The filler relation is added only when the filler element was written too.
                if (o.FillId is not null && entityOf.TryGetValue(o.FillId, out var fill))
                    d.Relations.Add((fill, entity, BosRelation.Fills));

                // An opening in no storey has nothing containing it.
                if (storeyOf.TryGetValue(host, out var storey))
                    d.Relations.Add((entity, storey, BosRelation.ContainedIn));

                Attr(entity, "Ifc:PredefinedType", "IFCOPENINGELEMENT", "OPENING");

                Attr(entity, "Ifc:ObjectType", "IFCOPENINGELEMENT", o.Kind);
                Attr(entity, "Shape", "Pset_ProvisionForVoid", o.Shape);
                Attr(entity, "Width", "Qto_OpeningElementBaseQuantities", Math.Round(o.Width, 6), "m");
                Attr(entity, "Height", "Qto_OpeningElementBaseQuantities", Math.Round(o.Height, 6), "m");
                Attr(entity, "Depth", "Qto_OpeningElementBaseQuantities", Math.Round(o.Depth, 6), "m");

                // Counted even when tessellation yields no geometry below.
                written++;

                var tri = Tessellator.Tessellate(o.Solid, tol);
                // Fewer than 3 indices means no triangle, so the opening keeps its entity and
                // parameters but gets no instance.
                if (tri.Indices.Length < 3)
                    continue;

                if (material is null)
                {
                    material = d.Materials.Count;
                    d.Materials.Add((176, 92, 255, 90, 128, 0));
                }

                // Shifts the tessellated positions by scene.Origin before handing them to
                // Geometry; a trailing partial triple is left at zero.
                var (osx, osy, osz) = scene.Origin;
                var ox   = new float[tri.Positions.Length];
                for (var i = 0; i + 2 < ox.Length; i += 3)
                {
                    ox[i] = (float)(tri.Positions[i] - osx);
                    ox[i + 1] = (float)(tri.Positions[i + 1] - osy);
                    ox[i + 2] = (float)(tri.Positions[i + 2] - osz);
                }

                // Flag 1 is the same value that Element uses for IfcSpace parts.
                Geometry(entity, new MeshPart(material.Value, ox, tri.Normals, tri.Indices, null), 1);
            }

            // The note's plural follows the count: 1 gives "1 opening", 3 gives "3 openings".
            if (written > 0)
                scene.Notes.Add($"{written} opening{(written == 1 ? "" : "s")} written as " +
                                "IFCOPENINGELEMENT, voiding their hosts and filled by their doors and windows.");
        }

        // Writes one element and then its children recursively; assembly is -1 for top-level
        // elements and otherwise the parent element's entity.
        void Element(MeshElement el, int container, int assembly)
        {
            var entity = d.Entity(el.Name, Category(el.IfcClass),
                el.GlobalId is not null && el.GlobalId.Length == 22 ? el.GlobalId : null);

            // TryAdd keeps the first entity for a repeated GlobalId.
            if (el.GlobalId is not null)
                entityOf.TryAdd(el.GlobalId, entity);
            // Children inherit the container passed down from their top-level ancestor, so
            // openings hosted by them still find a storey.
            storeyOf[entity] = container;

            // Nested elements are linked to their assembly only, not directly to the storey.
            if (assembly >= 0)
                d.Relations.Add((entity, assembly, BosRelation.MemberOf));
            else
                d.Relations.Add((entity, container, BosRelation.ContainedIn));

            var ifcClass = el.IfcClass.ToUpperInvariant();
            var source   = context?.Element(el.GlobalId!);

            if (source is not null)
            {
                foreach (var a in source.Attributes)
                    Attr(entity, "Ifc:" + a.Name, ifcClass, a.Value);

                // Type entities are shared across elements by type id; the element row's sixth
                // field is then replaced with the type entity index.
                if (source.Type is (var typeId, var typeName))
                {
                    if (!typeEntities.TryGetValue(typeId, out var t))
                        typeEntities[typeId] = t = d.Entity(typeName,
                            Category(el.IfcClass + "Type"),
                            typeId is { Length: 22 } ? typeId : null);

                    var row = d.Entities[entity];
                    d.Entities[entity] = row with { Item6 = t };
                }

                // Material entities are shared by name, with one HasMaterial relation per element
                // and material.
                foreach (var m in source.Materials)
                {
                    if (!materialEntities.TryGetValue(m, out var mat))
                        materialEntities[m] = mat = d.Entity(m, Category("IfcMaterial"), null);

                    d.Relations.Add((entity, mat, BosRelation.HasMaterial));
                }

                // Items of the set named "Attributes" become "Ifc:" attributes grouped under the
                // element's upper-case class, while other sets keep their own names; the item
                // category picks the unit, e.g. IFCQUANTITYAREA gives m².
                foreach (var set in source.Sets)
                    foreach (var item in set.Items)
                    {
                        var attr = set.Name == "Attributes" ? "Ifc:" + item.Name : item.Name;
                        var set2 = set.Name == "Attributes" ? ifcClass : set.Name;
                        var value = item.Value.Value;
                        Attr(entity, attr, set2, value, item.Category switch
                        {
                            "IFCQUANTITYLENGTH" => "m",
                            "IFCQUANTITYAREA" => "m²",
                            "IFCQUANTITYVOLUME" => "m³",
                            "IFCQUANTITYWEIGHT" => "kg",
                            _ => null
                        });
                    }
            }

            // IfcSpace geometry is flagged 1 and everything else 0.
            var xray = el.IfcClass == "IfcSpace" ? (byte)1 : (byte)0;
            foreach (var p in el.Parts)
                Geometry(entity, p, xray);

            // A null Children list counts as empty.
            foreach (var c in el.Children ?? [])
                Element(c, container, entity);
        }

        // Welds a part's vertices, drops degenerate triangles, and reuses an identical mesh if one
        // exists. It then adds an instance linking the entity, material, mesh and a translation to
        // the part's bounding-box centre.
        void Geometry(int entity, MeshPart part, byte flags)
        {
            var f  = part.Positions;
            var n  = f.Length / 3;
            // An empty part, or one without a full triangle, adds nothing.
            if (n == 0 || part.Indices.Length < 3)
                return;

            var (ox, oy, oz) = (double.MaxValue, double.MaxValue, double.MaxValue);
            var (Mx, My, Mz) = (double.MinValue, double.MinValue, double.MinValue);
            for (var i = 0; i < n; i++)
            {
                ox = Math.Min(ox, f[i * 3]); Mx = Math.Max(Mx, f[i * 3]);
                oy = Math.Min(oy, f[i * 3 + 1]); My = Math.Max(My, f[i * 3 + 1]);
                oz = Math.Min(oz, f[i * 3 + 2]); Mz = Math.Max(Mz, f[i * 3 + 2]);
            }

            // The bounding-box centre, rounded to three decimals, becomes the instance
            // translation, and vertices are stored relative to it.
            var tx = Math.Round((ox + Mx) / 2, 3);
            var ty = Math.Round((oy + My) / 2, 3);
            var tz = Math.Round((oz + Mz) / 2, 3);

            var map = new Dictionary<(int, int, int), int>();
            var vx  = new List<int>();
            var vy  = new List<int>();
            var vz  = new List<int>();
            var remap = new int[n];

            for (var i = 0; i < n; i++)
            {
                // Vertices are quantized to 1/10000 of a unit relative to the centre, and any two
                // that round to the same key are merged; e.g. x = 1.23456 with tx = 1.0 gives key
                // 2346.
                var key = ((int)Math.Round((f[i * 3] - tx) * 10000),
                           (int)Math.Round((f[i * 3 + 1] - ty) * 10000),
                           (int)Math.Round((f[i * 3 + 2] - tz) * 10000));

                if (!map.TryGetValue(key, out var idx))
                {
                    map[key] = idx = vx.Count;
                    vx.Add(key.Item1); vy.Add(key.Item2); vz.Add(key.Item3);
                }

                remap[i] = idx;
            }

            var tri = new List<int>(part.Indices.Length);
            // Indices are read through remap, and a trailing partial triple is ignored.
            for (var i = 0; i + 2 < part.Indices.Length; i += 3)
            {
                var a = remap[part.Indices[i]];
                var b = remap[part.Indices[i + 1]];
                var c = remap[part.Indices[i + 2]];

                // Triangles collapsed by the welding are dropped.
                if (a != b && b != c && a != c)
                {
                    tri.Add(a);
                    tri.Add(b);
                    tri.Add(c);
                }
            }

            if (tri.Count == 0)
                return;

            // The signature narrows the candidates, and MeshMatches confirms an exact match before
            // a mesh is reused.
            var sig = BosWriter.Signature(vx, vy, vz, tri);

            if (!meshIndex.TryGetValue(sig, out var bucket))
                bucket = meshIndex[sig] = [];

            var mesh = bucket.FirstOrDefault(m => MeshMatches(m, vx, vy, vz, tri), -1);

            if (mesh < 0)
            {
                // A new mesh row records where its indices and vertices start; its indices stay
                // local to its own vertices.
                bucket.Add(mesh = d.Meshes.Count);
                d.Meshes.Add((d.Indices.Count, d.VertexX.Count));

                d.VertexX.AddRange(vx);
                d.VertexY.AddRange(vy);
                d.VertexZ.AddRange(vz);
                d.Indices.AddRange(tri);
            }

            // A translation only: identity rotation, unit scale.
            var (cx, cy, cz) = ((float)tx, (float)ty, (float)tz);

            // Parts whose centres round to the same floats share one transform row.
            if (!transformIndex.TryGetValue((cx, cy, cz), out var transform))
            {
                transformIndex[(cx, cy, cz)] = transform = d.Transforms.Count;
                d.Transforms.Add((cx, cy, cz, 0f, 0f, 0f, 1f, 1f, 1f, 1f));
            }

            // A material index outside d.Materials becomes -1.
            d.Instances.Add((entity,
                part.Material >= 0 && part.Material < d.Materials.Count ? part.Material : -1,
                mesh, transform, flags));
        }

        // Compares a stored mesh with the candidate exactly: first the vertex and index counts,
        // then every coordinate and index in order.
        bool MeshMatches(int m, List<int> vx, List<int> vy, List<int> vz,
                         List<int> idx)
        {
            var (v0, v1, i0, i1) = d.MeshRange(m);
            if (v1 - v0 != vx.Count || i1 - i0 != idx.Count)
                return false;

            for (var i = 0; i < vx.Count; i++)
                if (d.VertexX[v0 + i] != vx[i] || d.VertexY[v0 + i] != vy[i]
                    || d.VertexZ[v0 + i] != vz[i])
                    return false;

            for (var i = 0; i < idx.Count; i++)
                if (d.Indices[i0 + i] != idx[i])
                    return false;

            return true;
        }

        // Adds one parameter row whose descriptor type follows the JSON value; anything that is
        // not a JsonValue, including null, is skipped.
        void Attr(int entity, string name, string group, JsonNode? value,
                  string? units = null)
        {
            if (value is not JsonValue v)
                return;

            // Booleans are stored as Int 1 or 0.
            if (v.TryGetValue<bool>(out var b))
            {
                d.Parameters.Add((entity, d.Descriptor(name, group, BosParameterType.Int, units),
                                  b ? 1 : 0));
                return;
            }

            if (v.GetValueKind() == System.Text.Json.JsonValueKind.Number
                && v.TryGetValue<double>(out var number))
            {
                // A unitless integral number that reads as int is stored as Int; e.g. 3.0 becomes
                // Int 3, while 3.0 with unit "m", or 2.5, goes through Numbers.
                if (units is null && number == Math.Round(number) && Math.Abs(number) < int.MaxValue
                    && v.TryGetValue<int>(out var i))
                {
                    d.Parameters.Add((entity,
                        d.Descriptor(name, group, BosParameterType.Int, null), i));
                }
                else
                {
                    // Narrowed to float and interned, so the parameter value is an index into
                    // d.Numbers.
                    var asFloat = (float)number;
                    if (!numbers.TryGetValue(asFloat, out var vi))
                    {
                        numbers[asFloat] = vi = d.Numbers.Count;
                        d.Numbers.Add(asFloat);
                    }

                    d.Parameters.Add((entity,
                        d.Descriptor(name, group, BosParameterType.Number, units), vi));
                }

                return;
            }

            // Strings are interned, and the parameter holds the string index.
            if (v.TryGetValue<string>(out var s))
                d.Parameters.Add((entity, d.Descriptor(name, group, BosParameterType.String, units),
                                  d.Intern(s)));
        }
    }

    /// <summary>
    /// Builds a key from the vertex count, the index count, a hash of every coordinate and index,
    /// and the first and last vertex; equal meshes get equal keys, but unequal ones can collide.
    /// </summary>
    private static string Signature(List<int> x, List<int> y, List<int> z, List<int> idx)
    {
        // Every vertex contributes, unsampled.
        var h = new HashCode();
        for (var i = 0; i < x.Count; i++)
        {
            h.Add(x[i]);
            h.Add(y[i]);
            h.Add(z[i]);
        }

        foreach (var i in idx)
            h.Add(i);

        return $"{x.Count}:{idx.Count}:{h.ToHashCode()}:{x[0]},{y[0]},{z[0]}:{x[^1]},{y[^1]},{z[^1]}";
    }
}
