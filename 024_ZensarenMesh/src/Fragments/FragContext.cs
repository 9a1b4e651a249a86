using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mesh.Fragments;

/// <summary>
/// The per-element and per-model data the .frag carries from the session: identity,
/// the IFC attribute strip (Psets and quantities as IfcElement-attribute rows), and
/// the georeferencing the viewer needs to place the model.
/// </summary>
public sealed class FragContext
{
    /// <summary>Element data by express id, the part fragment's express ids;
    /// null outside a session, where only identity is written.</summary>
    public Func<string, FragElementData?> Element { get; init; } = _ => null;

    public string? ProjectGuid { get; init; }
    public string? SiteGuid { get; init; }
    public string? BuildingGuid { get; init; }

    /// <summary>
    /// The coordinate reference system as a web-ifc GeoObject.  Datum and projection
    /// only when the tie names a known system.
    /// </summary>
    public JsonObject? Crs { get; init; }

    public static FragContext Of(Session session, MeshScene scene, MeshExportOptions o)
    {
        return Of(session.Reader, scene);
    }

    public static FragContext Of(IQueryContext session, MeshScene scene)
    {
        string? Gid(Entity e)
        {
            var g = e?.Id;
            // Only a 22-character id is passed on as a GUID; any other id leaves the field null
            // instead of writing a value the viewer cannot use.
            return g is { Length: 22 } ? g : null;
        }

        var m = session.Model;
        var project = Spatial.Project(m);
        var site = m.OfClass("IfcSite").FirstOrDefault();
        var building = Spatial.Building(m);
        return new FragContext
        {
            ProjectGuid = Gid(project),
            SiteGuid = Gid(site),
            BuildingGuid = Gid(building),
            Crs = CrsOf(m, scene.Origin),
            Element = id =>
            {
                var e = m.Get(id);
                return e is null ? null : ElementOf(session, e);
            },
        };
    }

    /// <summary>
    /// The model's map tie as a web-ifc GeoObject, in the tie's own values: the body
    /// is scene coordinate plus the session origin, so the origin is carried into
    /// the eastings, northings and height.
    /// </summary>
    public static JsonObject? CrsOf(IModelView m, (double X, double Y, double Z) origin)
    {
        double R(double v) => Math.Round(v, 6);
        var tie = GeoRef.Tie(m);
        if (tie is null) return null;
        var cos = tie.XAxisAbscissa;
        var sin = tie.XAxisOrdinate;
        var ox = origin.X;
        var oy = origin.Y;
        var oz = origin.Z;
        return new JsonObject
        {
            ["name"] = tie.Name,
            ["description"] = tie.Known?.Name,
            ["geodeticDatum"] = tie.Known?.Datum,
            ["verticalDatum"] = null,
            ["mapProjection"] = tie.Known?.Projection,
            ["mapZone"] = tie.Zone,
            ["mapUnit"] = "METRE",
            ["mapConversion"] = new JsonObject
            {
                ["eastings"] = R(tie.Eastings + cos * ox - sin * oy),
                ["northings"] = R(tie.Northings + sin * ox + cos * oy),
                ["orthogonalHeight"] = R(tie.Height + oz),
                ["xAxisAbscissa"] = R(cos),
                ["xAxisOrdinate"] = R(sin),
                ["scale"] = 1.0,
            },
        };
    }

    /// <summary>
    /// The element's whole face, identity included: tag, type reference,
    /// description, predefined type, materials, and the IFC attribute strip - Psets
    /// and quantities as the IfcElement attributes PropertySet and BaseQuantities
    /// carry them.  Derived from the entity, whether the source is IFC or not.
    /// </summary>
    static FragElementData ElementOf(IQueryContext session, Entity e)
    {
        var m = session.Model;
        var attributes = new List<FragValue>();
        var description = e.Str("description");
        if (description is { Length: > 0 })
            attributes.Add(new FragValue("Description", description, "IFCTEXT"));
        attributes.Add(new FragValue("Tag", e.Id, "IFCIDENTIFIER"));
        if (e.PredefinedType is { Length: > 0 } pre)
            attributes.Add(new FragValue("PredefinedType", pre, "IFCLABEL"));

        ValueTuple<string, string?>? type = m.RelatingOf(e.Id, "IfcRelDefinesByType") is { } t
            ? (t.Id, t.Name)
            : null;

        var materials = new List<string>();
        try
        {
            foreach (var part in session.Geometry(e.Id)?.Parts ?? [])
            {
                if (part.Material is null) continue;
                var mat = m.Get(part.Material);
                if (mat is not null && !materials.Contains(mat.Name)) materials.Add(mat.Name);
            }
        }
        catch (Exception ex) when (Unreadable(ex)) { }

        IReadOnlyList<QuantitySet> sets;
        try { sets = session.Quantities(e.Id); }
        catch (Exception ex) when (Unreadable(ex)) { sets = []; }
        var reference = ReferenceQuantities.Applies(e)
            ? sets.Where(q => q.Part is null).Select(q => q.Name).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>();
        var group = new List<FragSet>();
        // Properties are read from "properties" first and then from the imported copy; with
        // neither, the element has no property sets.
        var props = (e.Attrs["properties"] as JsonObject)
            ?? (e.Attrs["imported"] as JsonObject)?["properties"] as JsonObject
            ?? new JsonObject();
        foreach (var (set, value) in props)
        {
            // Sets whose names match a whole-element quantity set are skipped so the same name is
            // not written both as a property set and as a quantity set; the "Fragments" set is
            // never carried.
            if (value is not JsonObject group2 || set == "Fragments" || reference.Contains(set)) continue;
            // Only scalar values are kept; nested objects and arrays inside a set are dropped, and
            // a set left empty is not added.
            var items = group2.Where(kv => kv.Value is JsonValue)
                .Select(kv => Single(kv.Key, kv.Value!.DeepClone(), TypeOf(kv.Value))).ToList();
            if (items.Count > 0) group.Add(new FragSet(set, false, null, items));
        }
        // Authored parameters: plain ones ride one set; one that names a set rides
        // that set, unless a property set of that name is already there.
        var loose = new List<FragSetItem>();
        var keyed = new Dictionary<string, List<FragSetItem>>();
        foreach (var o in (e.Attrs["params"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var pname = (string?)o["name"];
            if (pname is null || o["value"] is not JsonValue pv) continue;
            // The value is cloned because a JsonNode can have only one parent, and this one still
            // belongs to the entity's params array.
            var pnode = pv.DeepClone();
            var ptype = (string?)o["kind"] switch
            {
                "length" => "IFCLENGTHMEASURE",
                "area" => "IFCAREAMEASURE",
                "angle" or "number" => "IFCREAL",
                "bool" => "IFCBOOLEAN",
                "choice" => "IFCLABEL",
                _ => TypeOf(pv),
            };
            var item = Single(pname, pnode, ptype);
            var keySet = Params.SetOf(o);
            if (keySet is not null)
            {
                if (!keyed.TryGetValue(keySet, out var list)) keyed[keySet] = list = [];
                list.Add(item);
            }
            else loose.Add(item);
        }
        foreach (var (set, items) in keyed)
            if (!group.Any(s => s.Name == set)) group.Add(new FragSet(set, false, null, items));
        if (loose.Count > 0) group.Add(new FragSet("Zensaren_Parameters", false, null, loose));
        foreach (var set in sets)
        {
            var items = new List<FragSetItem>();
            // Decimal rendering: the camel default prints 131.69000000000003, and
            // every quantity a contractor reads comes through here.
            var seen = new Dictionary<string, int>();
            // Non-finite values are skipped because JSON cannot hold NaN or infinity.
            foreach (var q in set.Quantities.Where(x => double.IsFinite(x.Value)))
            {
                var (kind, valueName, ifc) = q.Kind switch
                {
                    "LENGTH" => ("IFCQUANTITYLENGTH", "LengthValue", "IFCLENGTHMEASURE"),
                    "AREA" => ("IFCQUANTITYAREA", "AreaValue", "IFCAREAMEASURE"),
                    "VOLUME" => ("IFCQUANTITYVOLUME", "VolumeValue", "IFCVOLUMEMEASURE"),
                    "WEIGHT" => ("IFCQUANTITYWEIGHT", "WeightValue", "IFCMASSMEASURE"),
                    "COUNT" => ("IFCQUANTITYCOUNT", "CountValue", "IFCCOUNTMEASURE"),
                    _ => ((string?)null, (string?)null, (string?)null),
                };
                // Kinds outside the five known quantity types are left out.
                if (kind is null) continue;
                // A name that repeats within one set is suffixed by its count, so two "Width" rows
                // become "Width" and "Width (2)".
                var dup = seen[q.Name] = seen.GetValueOrDefault(q.Name) + 1;
                // Counts are written as whole numbers; other kinds are rounded to nine places, so
                // 131.69000000000003 is written as 131.69.
                JsonNode node = q.Kind == "COUNT" ? (int)Math.Round(q.Value) : Math.Round(q.Value, 9);
                items.Add(new FragSetItem(kind, dup == 1 ? q.Name : $"{q.Name} ({dup})",
                    new FragValue(valueName!, node, ifc!), q.Label));
            }
            if (items.Count > 0) group.Add(new FragSet(set.Name, true,
                set.Part is null ? null : set.PartName ?? set.Part, items));
        }

        return new FragElementData(attributes, type, materials, group);
    }

    /// <summary>
    /// Only these exception types count as unreadable data; any other exception propagates to the
    /// caller.
    /// </summary>
    static bool Unreadable(Exception ex) => ex is CommandException or ModelException
        or InvalidOperationException or ArgumentException or FormatException;

    static FragSetItem Single(string name, JsonNode value, string type) =>
        new("IFCPROPERTYSINGLEVALUE", name, new FragValue("NominalValue", value, type), null);

    /// <summary>List/table entry types, derived from the value's shape so a Pset
    /// imported from an IFC file reads the same as one authored here.</summary>
    static string TypeOf(JsonNode? v) => v is JsonValue jv && jv.TryGetValue<bool>(out _) ? "IFCBOOLEAN"
        : Json.Number(v) is not null && v!.GetValueKind() == JsonValueKind.Number ? "IFCREAL" : "IFCLABEL";
}

/// <summary>
/// One element's identity and IFC attribute strip, as the fragment's express-id
/// table carries it: the IfcElement attributes, the type, the materials, and the
/// Psets and quantities as IfcPropertySet / IfcElementQuantity occurrences.
/// </summary>
public sealed record FragElementData(
    IReadOnlyList<FragValue> Attributes,
    ValueTuple<string, string?>? Type,
    IReadOnlyList<string> Materials,
    IReadOnlyList<FragSet> Sets);
