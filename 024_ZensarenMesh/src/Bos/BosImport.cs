/*
 * Turns a BIM Open Schema file into entities of the session's model. Read parses the bytes into a
 * view and reports parse failures as a command error. Run builds a Reader and, inside one session
 * edit, runs Apply (optionally wrapped in a group named after the file), then shape recognition
 * and editable references over the entities this import newly created, then storey replacement
 * using the storeys Apply recorded. The Reader's counters, notes and per-class tallies are merged
 * afterwards with the reports gathered in the edit. One Reader's caches for translucent materials
 * and the relation index live for that whole import.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Mesh.Fragments;

namespace Zensaren.Mesh.Bos;

/// <summary>
/// Brings BIM Open Schema files into the model. Entities are reconstructed from the tables the format carries.
/// </summary>
public static partial class BosImport
{
    /// <summary>Parses the file. Malformed input is reported as a command error.</summary>
    public static BosView Read(byte[] bytes, string name)
    {
        // Only exceptions that malformed bytes can raise while parsing are turned into a
        // CommandException; any other exception propagates unchanged.
        try
        {
            return new BosView(BosData.Read(bytes));
        }
        catch (Exception x) when (x is InvalidDataException or IndexOutOfRangeException
                                      or ArgumentException or OverflowException or FormatException)
        {
            throw new CommandException($"„{name}” is not a BIM Open Schema file Zensaren can read: {x.Message}");
        }
    }

    public static FragImportResult Run(Session session, BosView view, string name,
        out Diff diff, FragImportOptions? options = null)
    {
        // Null options mean the defaults.
        var o = options ?? new FragImportOptions();
        var reader = new Reader(session, view, name, o);
        EditableReport? editable = null;
        Ifc.MeshRecognitionReport? recognition = null;
        // These three are assigned inside the edit callback and folded into the returned result
        // after Edit.
        var replaced = StoreyReplacement.None;
        diff = session.Edit($"Import {name}", edit =>
        {
            void Spatial()
            {
                // Ids are snapshotted first so that created holds only ids new to the model.
                // Entities Apply replaced under an existing id are not in it, so recognition and
                // editable references never touch them.
                var before = edit.Model.Entities.Select(e => e.Id).ToHashSet();
                reader.Apply(edit);
                var created = edit.Model.Entities.Where(e => !before.Contains(e.Id)).Select(e => e.Id).ToList();
                if (o.Recognize)
                    recognition = Ifc.MeshRecognition.Recognize(edit, session.Catalog, created, o.Fidelity);
                if (o.Editable)
                    editable = EditableReferences.Make(edit, session.Catalog, created);
            }
            // With Group, the reading runs inside a group named after the file without its
            // extension, e.g. "plan.bos" gives "plan".
            if (o.Group) Groups.Around(edit, Path.GetFileNameWithoutExtension(name), _ => Spatial()); else Spatial();
            // Runs outside the group, after Apply has filled FileStoreys.
            replaced = ImportStoreys.Replace(edit, session.Catalog, reader.FileStoreys);
        });
        var result = reader.Result;
        // The replacement's notes come after the reader's own notes.
        return result with { Editable = editable, Recognition = recognition, Replaced = replaced,
            Notes = [.. result.Notes, .. replaced.Notes()] };
    }

    sealed partial class Reader(Session session, BosView v, string name, FragImportOptions o)
    {
        /// <summary>
        /// byClass counts imported elements per final class. glassIds maps colour plus alpha to a
        /// material id, so each translucent colour gets one material per import. The counters feed
        /// Result and the closing notes.
        /// </summary>
        readonly BosData d = v.Data;
        readonly List<string> notes = [];
        readonly Dictionary<string, int> byClass = [];
        readonly Dictionary<string, string> glassIds = [];
        int elements, shared, storeysMade, skipped, native, leftOut;
        public IReadOnlyList<string> FileStoreys { get; private set; } = [];

        double MinZ(int k) => v.MinZ(k);
        Vec3 Vertex(int i) => v.Vertex(i);
        Func<Vec3, Vec3> Transform(int t) => v.Transform(t);

        /// <summary>
        /// Negative when an odd number of the three Rest values is negative, e.g. (1, -1, 1)
        /// mirrors and (-1, -1, 1) does not. Out-of-range transform indices count as not mirroring.
        /// </summary>
        bool Mirrors(int t) => t >= 0 && t < d.Transforms.Count &&
                               d.Transforms[t].Rest.Item1 * d.Transforms[t].Rest.Item2 * d.Transforms[t].Rest.Item3 < 0;

        public FragImportResult Result => new(elements, shared, storeysMade, skipped, notes, byClass, native, leftOut);

        /// <summary>
        /// Reads the file into the edit: the storeys its kept elements stand on, then each entity with
        /// instances as an element of its class. A body that several elements repeat at one placement
        /// each is stored once and placed at each; an element this project already has under the same
        /// GlobalId is left as it is.
        /// </summary>
        public void Apply(IEdit edit)
        {
            // Low is the lowest Z over the element's instances; it places elements that have no
            // storey.
            var kept = new List<(int Entity, int? Storey, List<int> Instances, double Low)>();
            var partsOf = new Dictionary<int, List<(string, string, IReadOnlyList<Vec3>, IReadOnlyList<(int, int, int)>, (byte, byte, byte, byte))>>();
            // Entities are read in ascending index order, so ids, element order and shared-body
            // order do not depend on dictionary order.
            foreach (var (e, instances) in v.InstancesOf.OrderBy(kv => kv.Key))
            {
                // Storey entities are not imported as elements; the loop below makes them.
                if (v.Storeys.Contains(e)) continue;
                int? storey = v.StoreyOf.TryGetValue(e, out var on) ? on : null;
                // What the survey's choice leaves out; an element on no storey is taken only when "" is chosen.
                if (o.Kinds is { } kinds && !kinds.Contains(BosSurvey.KindOf(v, e))
                    || o.Storeys is { } chosen && !chosen.Contains(storey is { } s ? v.StoreyKey(s) : "")) { leftOut++; continue; }
                // World-space parts are built once here. They serve both to drop bodiless elements
                // and as the body of any element whose body is not shared.
                var parts = Parts(instances, true);
                // No valid triangle in any instance: counted as skipped, not left out.
                if (parts.Count == 0) { skipped++; continue; }
                partsOf[e] = parts;
                kept.Add((e, storey, instances, instances.Min(MinZ)));
            }

            var building = Spatial.EnsureBuilding(edit);
            var storeyIds = new Dictionary<int, (string Id, double Elevation)>();
            // Only storeys that a kept element stands on are created or updated.
            foreach (var s in kept.Select(x => x.Storey).OfType<int>().Distinct())
            {
                var z = v.Elevation(s) ?? 0;
                var storeyName = v.Name(s) ?? $"Storey {s}";
                // Without a GUID, the id is hashed from the file name and the storey key, so
                // importing the same file again reaches the same storey.
                var id = v.Guid(s) ?? DerivedId("storey\n" + v.StoreyKey(s));
                // An existing storey keeps its other attributes and only takes the file's
                // elevation and name. A new one gets a height of 3.0 and is counted in
                // storeysMade.
                if (edit.Model.Get(id) is { Class: "IfcBuildingStorey" } existing)
                {
                    var attrs = existing.CloneAttrs();
                    attrs["elevation"] = z;
                    edit.Replace(existing.With(storeyName, attrs));
                }
                else { id = Spatial.AddStorey(edit, building, id, storeyName, z, 3.0).Id; storeysMade++; }
                storeyIds[s] = (id, z);
            }
            FileStoreys = [.. storeyIds.Values.Select(x => x.Id)];

            // Bodies that more than one element repeats: the same meshes in the same materials, each
            // element at one placement that does not mirror.
            string? KeyOf(List<int> instances)
            {
                // Null when instances use different transforms or the single transform mirrors.
                // Otherwise the key lists mesh|material per instance in order, e.g. meshes 4 and 7
                // in material 2 give "4|2;7|2".
                var placements = instances.Select(k => d.Instances[k].Transform).Distinct().ToList();
                return placements.Count != 1 || Mirrors(placements[0]) ? null
                    : string.Join(";", instances.Select(k => $"{d.Instances[k].Mesh}|{d.Instances[k].Material}"));
            }
            // A key is shared only when at least two kept elements produce it.
            var repeated = kept.Select(x => KeyOf(x.Instances)).OfType<string>().GroupBy(k => k)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
            var sharedIds = new Dictionary<string, string>();
            foreach (var x in kept)
            {
                // Without a GUID, the id is hashed from the source id, or else the entity index.
                var id = v.Guid(x.Entity) ?? DerivedId("entity\n" + (v.SourceId(x.Entity) ?? x.Entity.ToString()));
                // The project's own element, come back in its own export: it stays as it is.
                if (edit.Model.Get(id) is { } own && own.Attrs["bos"] is not JsonObject) { native++; continue; }
                var cls = v.Class[x.Entity];
                // A spatial entity with a body of its own (a site's terrain) comes in as a proxy.
                if (cls is "IfcProject" or "IfcSite" or "IfcBuilding" or "IfcMaterial") cls = "IfcBuildingElementProxy";
                // Without a name, the class minus its first three characters is used, e.g.
                // "IfcWall" gives "Wall".
                var elementName = v.Name(x.Entity) ?? cls[3..];
                var (properties, predefined, quantities) = Properties(x.Entity);
                JsonObject attrs;
                if (KeyOf(x.Instances) is { } key && repeated.Contains(key))
                {
                    // The first element with a repeated key stores the body once, in untransformed
                    // coordinates, under an id derived from the key. Later elements only point at
                    // it.
                    if (!sharedIds.TryGetValue(key, out var bodyId))
                    {
                        sharedIds[key] = bodyId = DerivedId("shared\n" + key);
                        Put(edit, new Entity(bodyId, StoredBodies.SharedClass, elementName + " (shared)",
                            new JsonObject { ["body"] = Stored(edit, Parts(x.Instances, false)), ["source"] = name }));
                    }
                    // All instances share one transform (see KeyOf), so the first instance's
                    // matrix places the whole body.
                    attrs = new JsonObject { ["bodyOf"] = bodyId, ["xf"] = StoredBodies.WriteXf(Xf(d.Instances[x.Instances[0]].Transform)) };
                    shared++;
                }
                else attrs = new JsonObject { ["body"] = Stored(edit, partsOf[x.Entity]) };
                // This marker is what the native check above looks for when the same file is
                // imported again.
                attrs["bos"] = new JsonObject { ["entity"] = x.Entity, ["localId"] = d.Entities[x.Entity].LocalId, ["category"] = v.Category[x.Entity] };
                if ((string?)properties["Attributes"]?["Type"] is { } typeName) attrs["fileTypeName"] = typeName;
                attrs["properties"] = properties;
                if (quantities.Count > 0) attrs["fileQuantities"] = ReferenceQuantities.Write(quantities);
                Put(edit, new Entity(id, cls, elementName, attrs, predefined));
                // An element on no storey stands on the highest storey at or below its lowest point.
                var storeyId = x.Storey is { } st && storeyIds.TryGetValue(st, out var at) ? at.Id
                    : storeyIds.Values.Where(s => s.Elevation <= x.Low + 0.05).OrderBy(s => s.Elevation).Select(s => s.Id).LastOrDefault()
                      ?? storeyIds.Values.OrderBy(s => s.Elevation).Select(s => s.Id).FirstOrDefault()
                      ?? Spatial.EnsureStorey(edit, session.Product).Id;
                Spatial.Contain(edit, storeyId, id);
                elements++;
                byClass[cls] = byClass.GetValueOrDefault(cls) + 1;
            }

            if (v.Hidden > 0) notes.Add($"{v.Hidden} hidden instance(s) were not read.");
            if (leftOut > 0) notes.Add($"{leftOut} element(s) left out, as chosen.");
            if (skipped > 0) notes.Add($"{skipped} element(s) left out: their meshes make no triangle.");
            if (shared > 0) notes.Add($"{shared} element(s) share {sharedIds.Count} bod(ies) the file repeats, each kept once.");
            if (native > 0) notes.Add($"{native} element(s) are this project's own (the same GlobalId) and were left as they are.");
        }

        /// <summary>12-value column-major world matrix: the three axes, then the origin.</summary>
        double[] Xf(int t)
        {
            // Transforming the origin and the three unit axes, then subtracting the origin's
            // image, yields the linear columns of an affine transform. A pure shift by (5, 0, 0)
            // gives identity axes and m[9] = 5.
            var tf = Transform(t);
            var o = tf(new Vec3(0, 0, 0));
            var m = new double[12];
            Vec3[] basis = [new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)];
            for (var k = 0; k < 3; k++)
            {
                var c = tf(basis[k]) - o;
                m[k * 3] = c.X; m[k * 3 + 1] = c.Y; m[k * 3 + 2] = c.Z;
            }
            m[9] = o.X; m[10] = o.Y; m[11] = o.Z;
            return m;
        }

        /// <summary>Each instance's mesh as a body part, transformed to world when asked.</summary>
        List<(string, string, IReadOnlyList<Vec3>, IReadOnlyList<(int, int, int)>, (byte, byte, byte, byte))>
            Parts(List<int> instances, bool world)
        {
            var parts = new List<(string, string, IReadOnlyList<Vec3>, IReadOnlyList<(int, int, int)>,
                (byte, byte, byte, byte))>();
            foreach (var inst in instances)
            {
                var (_, material, mesh, transform, _) = d.Instances[inst];
                // Vertex range [vs, ve) and index range [its, ie) of the mesh in the shared
                // arrays.
                var (vs, ve, its, ie) = d.MeshRange(mesh);
                // Empty ranges, fewer than three indices, or ranges past the arrays skip the
                // instance.
                if (ve <= vs || ie - its < 3 || ve > d.VertexX.Count || ie > d.Indices.Count) continue;
                // Local coordinates are wanted for shared bodies, which are placed later by their
                // matrix.
                var tf = world ? Transform(transform) : new Func<Vec3, Vec3>(p => p);
                var local = new List<Vec3>(ve - vs);
                for (var i = vs; i < ve; i++) local.Add(tf(Vertex(i)));
                // A mirroring transform flips handedness, so swapping b and c keeps each triangle
                // facing the same way.
                var mirror = world && Mirrors(transform);
                var tris = new List<(int, int, int)>((ie - its) / 3);
                var n = local.Count;
                for (var r = its; r + 2 < ie; r += 3)
                {
                    var a = d.Indices[r]; var b = d.Indices[r + 1]; var c = d.Indices[r + 2];
                    // Indices are relative to the mesh's vertex range. Out-of-range indices and
                    // triangles with a repeated corner are dropped.
                    if (a < 0 || b < 0 || c < 0 || a >= n || b >= n || c >= n || a == b || b == c || a == c) continue;
                    tris.Add(mirror ? (a, c, b) : (a, b, c));
                }
                // An instance left with no triangles contributes no part.
                if (tris.Count == 0) continue;
                // A missing or out-of-range material falls back to opaque grey 200, 200, 200.
                var (r8, g8, b8, a8, _, _) = material >= 0 && material < d.Materials.Count
                    ? d.Materials[material] : ((byte)200, (byte)200, (byte)200, (byte)255, (byte)128, (byte)0);
                // The colour becomes lowercase hex, e.g. "#c8c8c8". The full RGBA is kept for the
                // transparency pass in Stored.
                parts.Add(("Body", $"#{r8:x2}{g8:x2}{b8:x2}", (IReadOnlyList<Vec3>)local, (IReadOnlyList<(int, int, int)>)tris, (r8, g8, b8, a8)));
            }
            return parts;
        }

        /// <summary>
        /// Stored body beside the entity. A translucent part gets a material of its own that carries the
        /// transparency, because the body's colour has no opacity.
        /// </summary>
        JsonObject Stored(IEdit edit,
            List<(string, string, IReadOnlyList<Vec3>, IReadOnlyList<(int, int, int)>, (byte, byte, byte, byte))> parts)
        {
            // Alpha is not passed to Write; it is applied per part below.
            var json = Platform.StoredBodies.Write([.. parts.Select(p => (p.Item1, p.Item2, p.Item3, p.Item4))]);
            if (json["parts"] is not JsonArray arr) return json;
            // Assumes Write emits parts in the same order as given.
            for (var i = 0; i < parts.Count && i < arr.Count; i++)
            {
                var (_, _, _, a) = parts[i].Item5;
                if (a >= 255 || arr[i] is not JsonObject part) continue;
                var hex = $"#{parts[i].Item5.Item1:x2}{parts[i].Item5.Item2:x2}{parts[i].Item5.Item3:x2}";
                // Key for grey at alpha 128: "#c8c8c8128".
                var key = hex + a;
                if (!glassIds.TryGetValue(key, out var id))
                {
                    // Alpha 128 gives round(50.2) = 50, so "BOS C8C8C8 50%", and a transparency of
                    // round(1 - 0.502, 3) = 0.498.
                    var mat = Platform.Materials.Ensure(edit, $"BOS {hex.TrimStart('#').ToUpperInvariant()} {Math.Round(100d * a / 255)}%", hex);
                    var attrs = mat.CloneAttrs();
                    attrs["transparency"] = Math.Round(1 - a / 255d, 3);
                    edit.Replace(mat.With(attrs: attrs));
                    glassIds[key] = id = mat.Id;
                }
                part["material"] = id;
            }
            return json;
        }

        /// <summary>BOS parameters as "set -> name -> value", which the inspector reads top to bottom.</summary>
        ValueTuple<JsonObject, string?, List<ValueTuple<string, string, string, double>>> Properties(int e)
        {
            // Numbers in a quantity set whose unit is known come back too as set, name, quantity kind and
            // the value in SI units.
            var quantities = new List<(string, string, string, double)>();
            var set = new JsonObject();
            var attrs = new JsonObject();
            string? predefined = null;
            foreach (var (name, group, type, value, units) in v.Params(e))
            {
                // Parameters whose value cannot be read are dropped entirely.
                if (Value(type, value) is not { } val) continue;
                string target, key;
                // "Ifc:" names with no group, or a group starting with "IFC" and containing no
                // space, go to Attributes, e.g. "Ifc:Name" gives "Name".
                if (name.StartsWith("Ifc:", StringComparison.Ordinal) && (group == null || group.StartsWith("IFC", StringComparison.Ordinal) && !group.Contains(' ')))
                {
                    target = "Attributes"; key = name[4..];
                }
                else if (name.StartsWith("Rvt:", StringComparison.Ordinal) || name.StartsWith("Bos:", StringComparison.Ordinal))
                {
                    // The key is the text after the last colon, e.g. "Rvt:Dim:Width" gives
                    // "Width".
                    target = group ?? (name.StartsWith("Rvt:") ? "Revit" : "BIM Open Schema");
                    key = name[(name.LastIndexOf(':') + 1)..];
                }
                else { target = group ?? "Properties"; key = name; }
                // Enumeration dots are trimmed, e.g. ".STANDARD." gives "STANDARD".
                if (key == "PredefinedType" && val is JsonValue pv && pv.TryGetValue<string>(out var pdt))
                    predefined = pdt.Trim('.');
                // Each property set object is created on first use.
                var bucket = target == "Attributes"
                    ? attrs
                    : (set[target] as JsonObject
                        ?? (JsonObject)(set[target] = new JsonObject()));
                bucket[key] = val;
                // In a quantity set, 2500 with unit "mm" is recorded as ("LENGTH", 2.5).
                // Non-numeric values and unknown units are not recorded.
                if (target != "Attributes" && IsQuantitySet(target) &&
                    Model.Json.Number(val) is { } measure &&
                    QuantityUnit(units) is (var q, var scale))
                    quantities.Add((target, key, q, measure * scale));
            }
            // A named type entity overwrites any Type read from parameters.
            if (d.Entities[e].Item6 is var ti and >= 0 && ti < d.Entities.Count &&
                v.Name(ti) is { } typeName) attrs["Type"] = typeName;
            var materials = new List<string>();
            // Materials come from direct relations and, one level down, from the material of each
            // layer.
            foreach (var (_, rel, kind) in RelationsOf(e))
            {
                if (kind == BosRelation.HasMaterial && v.Name(rel) is { } mn) materials.Add(mn);
                if (kind == BosRelation.HasLayer)
                    foreach (var (_, lm, lk) in RelationsOf(rel))
                        if (lk == BosRelation.HasMaterial && v.Name(lm) is { } ln) materials.Add(ln);
            }
            // Repeated material names appear once, in first-seen order.
            if (materials.Count > 0) attrs["Material"] = string.Join(", ", materials.Distinct());
            // Attributes is added after all other sets, and only when not empty.
            if (attrs.Count > 0) set["Attributes"] = attrs;
            return (set, predefined, quantities);
        }

        // Sets such as "Qto_WallBaseQuantities" or "BaseQuantities", without calling ordinary settings quantities.
        static bool IsQuantitySet(string set) =>
            set.StartsWith("Qto_", StringComparison.Ordinal) ||
            set.EndsWith("Quantities", StringComparison.OrdinalIgnoreCase);

        static ValueTuple<string, double>? QuantityUnit(string? units)
        {
            if (string.IsNullOrWhiteSpace(units)) return null;
            // "m²" and "M^2" both become "m2".
            var u = units.Trim().Replace("^", "").Replace("²", "2").Replace("³", "3").ToLowerInvariant();
            if (u == "kg") return ("WEIGHT", 1);
            if (u == "g") return ("WEIGHT", 0.001);
            if (u == "t") return ("WEIGHT", 1000);
            // "cm2" gives 0.01 × 0.01 = 0.0001; "mm3" gives 1e-9.
            if (u.EndsWith('2') && LengthUnit(u[..^1]) is (_, var a)) return ("AREA", a * a);
            if (u.EndsWith('3') && LengthUnit(u[..^1]) is (_, var c)) return ("VOLUME", c * c * c);
            // A plain length unit, or null when unknown.
            return LengthUnit(u);
        }

        static ValueTuple<string, double>? LengthUnit(string x) => x switch
        {
            "m" => ("LENGTH", 1), "mm" => ("LENGTH", 0.001), "cm" => ("LENGTH", 0.01),
            "dm" => ("LENGTH", 0.1), "km" => ("LENGTH", 1000),
            "ft" => ("LENGTH", 0.3048), "in" => ("LENGTH", 0.0254),
            _ => null,
        };

        /// <summary>Relations that start at e, indexed on first use.</summary>
        Dictionary<int, List<int>>? relationsOf;
        IEnumerable<(int, int, BosRelation)> RelationsOf(int e)
        {
            // Built on first call and reused for the rest of the import; it maps each source
            // entity to the positions of its relations.
            if (relationsOf is null)
            {
                relationsOf = [];
                for (var i = 0; i < d.Relations.Count; i++)
                    (relationsOf.TryGetValue(d.Relations[i].Item1, out var x) ? x : relationsOf[d.Relations[i].Item1] = []).Add(i);
            }
            foreach (var r in relationsOf.GetValueOrDefault(e) ?? [])
                yield return d.Relations[r];
        }

        /// <summary>
        /// Int values are returned as they stand. Other kinds are range-checked, and an invalid
        /// index yields null, so the parameter is dropped. Points are formatted as "x, y, z".
        /// </summary>
        JsonNode? Value(BosParameterType type, int value) => type switch
        {
            BosParameterType.Int => value,
            BosParameterType.Number => value >= 0 && value < d.Numbers.Count && float.IsFinite(d.Numbers[value])
                ? Round(d.Numbers[value]) : (JsonNode?)null,
            BosParameterType.String => d.Text(value),
            BosParameterType.Entity => value >= 0 && value < d.Entities.Count ? v.Name(value) : null,
            BosParameterType.Point => value >= 0 && value < d.Points.Count
                ? $"{Round(d.Points[value].Item1)}, {Round(d.Points[value].Item2)}, {Round(d.Points[value].Item3)}" : null,
            _ => null,
        };

        /// <summary>
        /// Rounding through seven significant digits makes 0.1f read as 0.1 rather than
        /// 0.10000000149.
        /// </summary>
        static double Round(float f) => double.Parse(f.ToString("G7", System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// An MD5 hash of the file name and the key, taken as a GUID. The same file name and key
        /// always give the same id; another file name gives a different one.
        /// </summary>
        string DerivedId(string key) => GlobalId.FromGuid(new Guid(Platform.Md5.HashData(
            System.Text.Encoding.UTF8.GetBytes(name + "\n" + key))));

        /// <summary>Added, or replaced when an entity with that id is already there.</summary>
        static void Put(IEdit edit, Entity e)
        {
            if (edit.Model.Get(e.Id) is not null) edit.Replace(e); else edit.Add(e);
        }
    }
}
