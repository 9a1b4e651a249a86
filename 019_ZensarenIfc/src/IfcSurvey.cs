/*
 * Builds a JSON survey of a parsed STEP model. It counts products by kind, which is the IFC class
 * with the name's category appended for generic classes, and groups those kinds into disciplines.
 * It also counts products per building storey, records 2D coverage and lists which property sets
 * are used. Summarize is the main path: it builds a storey resolver once, walks every rooted
 * product through KindOf, Split and the resolver, then groups the tallied kinds with DisciplineOf
 * in the order of Disciplines. Shape produces the same groups and storeys layout from counts the
 * caller has already gathered, and Label turns a kind into readable text. The lookup tables are
 * static and only read; the resolver's cache belongs to each StoreyResolver call.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zensaren.Ifc;

/// <summary>
/// What is in a model, read as a glance: counts by IFC class, split per
/// <b>discipline</b>, placed in a <b>level</b>, with its sets of properties.
/// </summary>
public static class IfcSurvey
{
    /// <summary>
    /// Classes that say nothing about the domain on their own, so they are split by the
    /// category written in the entity's name.
    /// </summary>
    private static readonly HashSet<string> Generic = new()
    {
        "IfcBuildingElementProxy", "IfcFurnishingElement", "IfcDistributionElement", "IfcDistributionFlowElement", "IfcDistributionControlElement",
        "IfcElementAssembly", "IfcGeographicElement", "IfcCivilElement",
    };

    /// <summary>The class, split where a name says more: `IfcWall|Basic Wall`.</summary>
    public static string KindOf(StepEntity e) => KindOf(IfcModel.ClassName(e.Type), e[2] as string);

    /// <summary>The grouping key: the class, with the name's category appended for generic classes.</summary>
    public static string KindOf(string cls, string? name) =>
        Generic.Contains(cls) && CategoryOfName(name) is { } c ? $"{cls}|{c}" : cls;

    /// <summary>
    /// Reads the same name attribute (index 2) that KindOf uses, so a non-string value gives no
    /// category.
    /// </summary>
    public static string? CategoryOf(StepEntity e) => CategoryOfName(e[2] as string);

    /// <summary>'Basic Wall : Generic - 200mm' -> 'Basic Wall'. A plain label has no such prefix.</summary>
    public static string? CategoryOfName(string? name)
    {
        // A null name has no category, and so does a name with no " : " separator.
        if (name is null) return null;
        var i = name.IndexOf(" : ", StringComparison.Ordinal);
        // The separator must start between index 1 and 40, so longer free text that happens to
        // contain " : " is not taken as a category. For 'Basic Wall : Generic - 200mm', i is 10
        // and the result is 'Basic Wall'.
        if (i is <= 0 or > 40) return null;
        // The prefix is trimmed, so a whitespace-only prefix such as "   : x" ends up empty and
        // yields null.
        var c = name[..i].Trim();
        return c.Length > 0 ? c : null;
    }

    /// <summary>The disciplines a survey is grouped into, in the order they are listed.</summary>
    public static readonly (string Id, string Label)[] Disciplines =
    [
        ("architecture", "Architecture"),
        ("structure", "Structure"),
        ("mep", "MEP"),
        ("furniture", "Furniture and equipment"),
        ("site", "Site"),
        ("other", "Other"),
    ];

    /// <summary>
    /// Resolves a product to its storey (0 when none) by `IfcRelContainedInSpatialStructure`,
    /// else `IfcRelAggregates`: the maps are built once, and each product's chain is walked
    /// once and cached.
    /// </summary>
    public static Func<int, int> StoreyResolver(StepFile f)
    {
        // child -> its container: storeys and spaces alike (chained to a fixpoint, since a
        // space nests inside a storey inside a building).
        var up = new Dictionary<int, int>();
        // Storey ids are where each upward walk stops; a storey id passed to the resolver resolves
        // to itself.
        var storeys = f.OfType("IFCBUILDINGSTOREY").Select(s => s.Id).ToHashSet();
        // Containment uses rel[4] as the list of products and rel[5] as the container. It writes
        // with the indexer, so if several containment relations list the same product, the last
        // one read wins.
        foreach (var rel in f.OfType("IFCRELCONTAINEDINSPATIALSTRUCTURE"))
            if (rel[5] is StepRef st) foreach (var p in Ids(rel[4])) up[p] = st.Id;
        // Aggregation runs after containment, and a part whose parent is already set keeps it.
        foreach (var rel in f.OfType("IFCRELAGGREGATES"))
        {
            // Wholes that are a project, site or building are skipped, as are wholes missing from
            // the entity table, so their parts get no upward link and resolve to 0.
            if (rel[4] is not StepRef whole || !f.Entities.TryGetValue(whole.Id, out var po) || po.Type is "IFCPROJECT" or "IFCSITE" or "IFCBUILDING") continue;
            // TryAdd keeps any container recorded by containment, so containment takes priority
            // over aggregation.
            foreach (var p in Ids(rel[5])) up.TryAdd(p, whole.Id);
        }
        // Results are cached per product id. GetOrAdd lets the returned delegate be called from
        // several threads; if it runs the factory twice for the same id, both runs give the same
        // answer because the maps are no longer changed.
        var known = new ConcurrentDictionary<int, int>();
        return id => known.GetOrAdd(id, start =>
        {
            var cur = start;
            // The walk is capped at 16 hops, so a cycle in the up map ends with 0 instead of
            // looping. For example, a space inside a storey reaches the storey on its second pass
            // through the loop.
            for (var hop = 0; hop < 16; hop++)
            {
                if (storeys.Contains(cur)) return cur;
                if (!up.TryGetValue(cur, out var next)) return 0;
                cur = next;
            }
            return 0;
        });
    }

    /// <summary>
    /// The class-to-discipline table, used only when the category lookup misses. Classes not listed
    /// here fall through to "other".
    /// </summary>
    private static readonly Dictionary<string, string> ByClass = new()
    {
        ["IfcWall"] = "architecture", ["IfcWallStandardCase"] = "architecture", ["IfcWallElementedCase"] = "architecture",
        ["IfcCurtainWall"] = "architecture", ["IfcDoor"] = "architecture", ["IfcDoorStandardCase"] = "architecture",
        ["IfcWindow"] = "architecture", ["IfcWindowStandardCase"] = "architecture", ["IfcSlab"] = "architecture",
        ["IfcSlabStandardCase"] = "architecture", ["IfcSlabElementedCase"] = "architecture", ["IfcRoof"] = "architecture",
        ["IfcCovering"] = "architecture", ["IfcStair"] = "architecture", ["IfcStairFlight"] = "architecture",
        ["IfcRamp"] = "architecture", ["IfcRampFlight"] = "architecture", ["IfcRailing"] = "architecture",
        ["IfcSpace"] = "architecture", ["IfcTransportElement"] = "architecture", ["IfcShadingDevice"] = "architecture",
        ["IfcChimney"] = "architecture", ["IfcOpeningElement"] = "architecture", ["IfcBuildingElementPart"] = "architecture",
        ["IfcBeam"] = "structure", ["IfcBeamStandardCase"] = "structure", ["IfcColumn"] = "structure",
        ["IfcColumnStandardCase"] = "structure", ["IfcMember"] = "structure", ["IfcMemberStandardCase"] = "structure",
        ["IfcPlate"] = "structure", ["IfcPlateStandardCase"] = "structure", ["IfcFooting"] = "structure", ["IfcPile"] = "structure",
        ["IfcReinforcingBar"] = "structure", ["IfcReinforcingMesh"] = "structure", ["IfcTendon"] = "structure",
        ["IfcTendonAnchor"] = "structure", ["IfcDiscreteAccessory"] = "structure", ["IfcMechanicalFastener"] = "structure", ["IfcFastener"] = "structure",
        ["IfcFurnishingElement"] = "furniture", ["IfcFurniture"] = "furniture", ["IfcSystemFurnitureElement"] = "furniture",
        ["IfcGeographicElement"] = "site", ["IfcCivilElement"] = "site",
    };

    /// <summary>
    /// Category names are matched without regard to case and are checked before the class. For
    /// example, IfcBuildingElementProxy|Furniture goes to furniture instead of other.
    /// </summary>
    private static readonly Dictionary<string, string> ByCategory = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Mechanical Equipment"] = "mep", ["Plumbing Fixtures"] = "mep", ["Plumbing Equipment"] = "mep",
        ["Electrical Equipment"] = "mep", ["Electrical Fixtures"] = "mep", ["Lighting Fixtures"] = "mep",
        ["Lighting Devices"] = "mep", ["Fire Alarm Devices"] = "mep", ["Fire Protection"] = "mep",
        ["Sprinklers"] = "mep", ["Ducts"] = "mep", ["Duct Fittings"] = "mep", ["Duct Accessories"] = "mep",
        ["Pipes"] = "mep", ["Pipe Fittings"] = "mep", ["Pipe Accessories"] = "mep", ["Cable Trays"] = "mep",
        ["Cable Tray Fittings"] = "mep", ["Conduits"] = "mep", ["Conduit Fittings"] = "mep", ["Air Terminals"] = "mep",
        ["Data Devices"] = "mep", ["Communication Devices"] = "mep", ["Security Devices"] = "mep",
        ["Nurse Call Devices"] = "mep", ["Telephone Devices"] = "mep", ["Flex Ducts"] = "mep", ["Flex Pipes"] = "mep", ["Wires"] = "mep",
        ["Furniture"] = "furniture", ["Furniture Systems"] = "furniture", ["Casework"] = "furniture",
        ["Entourage"] = "furniture", ["Planting"] = "furniture", ["Specialty Equipment"] = "furniture",
        ["Site"] = "site", ["Topography"] = "site", ["Parking"] = "site", ["Roads"] = "site", ["Pads"] = "site",
        ["Structural Framing"] = "structure", ["Structural Columns"] = "structure",
        ["Structural Foundations"] = "structure", ["Structural Connections"] = "structure", ["Structural Rebar"] = "structure",
        ["Walls"] = "architecture", ["Floors"] = "architecture", ["Ceilings"] = "architecture", ["Roofs"] = "architecture",
        ["Doors"] = "architecture", ["Windows"] = "architecture", ["Stairs"] = "architecture", ["Railings"] = "architecture",
    };

    /// <summary>
    /// Property sets that carry an authoring tool's internals rather than the model's
    /// information, in English and Spanish, plain and as DWF exports them.
    /// </summary>
    public static readonly HashSet<string> TechnicalSets = Technical(
        "Transform", "Transformar", "Internal", "Interno", "Entity Handle", "Identificador de entidad",
        "Geometry", "Geometría", "Solid History", "Historial de sólido", "Surface Associativity", "Asociatividad de superficie",
        "Trims", "Recortes", "AnnotationScaling", "3D Visualization", "Visualización 3D", "DWF Section", "Sección DWF");

    /// <summary>
    /// Adds each name twice, as given and with a "DWF - " prefix. For example, "Transform" also
    /// matches "DWF - Transform", and matching ignores case.
    /// </summary>
    private static HashSet<string> Technical(params string[] names)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in names)
        {
            set.Add(n);
            set.Add("DWF - " + n);
        }
        return set;
    }

    /// <summary>The discipline a kind belongs to ('other' when neither its category nor its class answers).</summary>
    public static string DisciplineOf(string cls, string? category)
    {
        // Class-name prefixes are checked first, so any class starting with one of them is "mep"
        // whatever its category. For example, IfcFlowSegment and IfcDistributionElement are "mep"
        // even though IfcDistributionElement is also a generic class.
        if (cls.StartsWith("IfcFlow", StringComparison.Ordinal) || cls.StartsWith("IfcDistribution", StringComparison.Ordinal)
            || cls.StartsWith("IfcEnergy", StringComparison.Ordinal) || cls.StartsWith("IfcDuct", StringComparison.Ordinal)
            || cls.StartsWith("IfcPipe", StringComparison.Ordinal) || cls.StartsWith("IfcCable", StringComparison.Ordinal)
            || cls.StartsWith("IfcElectric", StringComparison.Ordinal) || cls.StartsWith("IfcLight", StringComparison.Ordinal)
            || cls.StartsWith("IfcSanitary", StringComparison.Ordinal) || cls.StartsWith("IfcAir", StringComparison.Ordinal)
            || cls.StartsWith("IfcFire", StringComparison.Ordinal) || cls.StartsWith("IfcFan", StringComparison.Ordinal)
            || cls.StartsWith("IfcPump", StringComparison.Ordinal) || cls.StartsWith("IfcValve", StringComparison.Ordinal)
            || cls.StartsWith("IfcTank", StringComparison.Ordinal) || cls.StartsWith("IfcBoiler", StringComparison.Ordinal)
            || cls.StartsWith("IfcChiller", StringComparison.Ordinal) || cls.StartsWith("IfcCoil", StringComparison.Ordinal)
            || cls.StartsWith("IfcUnitary", StringComparison.Ordinal) || cls.StartsWith("IfcHeat", StringComparison.Ordinal)
            || cls.StartsWith("IfcCommunications", StringComparison.Ordinal) || cls.StartsWith("IfcAudio", StringComparison.Ordinal)
            || cls.StartsWith("IfcSensor", StringComparison.Ordinal) || cls.StartsWith("IfcActuator", StringComparison.Ordinal)
            || cls.StartsWith("IfcController", StringComparison.Ordinal) || cls.StartsWith("IfcAlarm", StringComparison.Ordinal)
            || cls.StartsWith("IfcSwitch", StringComparison.Ordinal) || cls.StartsWith("IfcOutlet", StringComparison.Ordinal)
            || cls.StartsWith("IfcJunction", StringComparison.Ordinal) || cls.StartsWith("IfcProtective", StringComparison.Ordinal)
            || cls.StartsWith("IfcTransformer", StringComparison.Ordinal) || cls.StartsWith("IfcMotor", StringComparison.Ordinal)
            || cls.StartsWith("IfcSolar", StringComparison.Ordinal) || cls.StartsWith("IfcSpaceHeater", StringComparison.Ordinal)
            || cls.StartsWith("IfcHumidifier", StringComparison.Ordinal) || cls.StartsWith("IfcEvaporat", StringComparison.Ordinal)
            || cls.StartsWith("IfcCompressor", StringComparison.Ordinal) || cls.StartsWith("IfcCondenser", StringComparison.Ordinal)
            || cls.StartsWith("IfcCooling", StringComparison.Ordinal) || cls.StartsWith("IfcCooled", StringComparison.Ordinal)
            || cls.StartsWith("IfcFilter", StringComparison.Ordinal) || cls.StartsWith("IfcInterceptor", StringComparison.Ordinal)
            || cls.StartsWith("IfcMedical", StringComparison.Ordinal) || cls.StartsWith("IfcStackTerminal", StringComparison.Ordinal)
            || cls.StartsWith("IfcWasteTerminal", StringComparison.Ordinal) || cls.StartsWith("IfcDamper", StringComparison.Ordinal)
            || cls.StartsWith("IfcSilencer", StringComparison.Ordinal) || cls.StartsWith("IfcVibration", StringComparison.Ordinal)
            || cls.StartsWith("IfcBurner", StringComparison.Ordinal) || cls.StartsWith("IfcEngine", StringComparison.Ordinal)
            || cls.StartsWith("IfcElectricGenerator", StringComparison.Ordinal)) return "mep";
        // Order of lookup is category, then class, then "other". For example,
        // IfcBuildingElementProxy with category "Pipes" gives mep, IfcWall with no category gives
        // architecture, and IfcBuildingElementProxy with no category gives other.
        return (category != null && ByCategory.TryGetValue(category, out var d)) ? d
            : ByClass.GetValueOrDefault(cls, "other");
    }

    /// <summary>
    /// The survey of one parsed file: products by kind grouped per discipline, counts per
    /// storey (ordered by elevation), products without a storey, 2D coverage and property sets.
    /// </summary>
    public static JsonObject Summarize(StepFile f, string name, long size)
    {
        // The length unit factor from IfcModel, which is multiplied into each storey's raw
        // elevation (attribute 9).
        var len = IfcModel.LengthUnit(f);
        var storeyOfProduct = StoreyResolver(f);

        int StoreyOf(int product) => storeyOfProduct(product);

        (int Id, string GlobalId, string Name, double Elevation) ToStoreyRecord(StepEntity s) =>
            (s.Id, (string?)s[0] ?? "", (string?)s[2] ?? (string?)s[7] ?? "Level", IfcModel.Num(s[9]) * len);

        // Storeys are sorted by ascending scaled elevation, and the output "storeys" array keeps
        // this order.
        var storeys = f.OfType("IFCBUILDINGSTOREY").Select(ToStoreyRecord).OrderBy(s => s.Elevation).ToList();
        // Each storey starts at 0 and is keyed by entity id, so a storey with no products still
        // appears with a count of 0.
        var perStorey = storeys.ToDictionary(s => s.Id, _ => 0);

        // Reads perStorey when it is called, so it only gives filled counts because the Select at
        // "storeys" runs after the product loop.
        JsonNode ToStoreyJson((int Id, string GlobalId, string Name, double Elevation) s) => new JsonObject
        {
            ["id"] = s.GlobalId,
            ["name"] = s.Name,
            ["elevation"] = Math.Round(s.Elevation, 3),
            ["count"] = perStorey[s.Id],
        };

        var noStorey = 0;
        var kinds = new Dictionary<string, (string Class, string? Category, int Count)>();
        var products = 0;
        var model = new IfcModel(f);
        var twoDElements = 0;
        var twoDOnly = 0;
        // A single pass over the rooted entities fills the product, 2D, kind and storey counters
        // together.
        foreach (var e in f.Rooted)
        {
            // Spaces are counted even if IsProductEntity does not accept them, and virtual
            // elements are then left out.
            if (!IfcImport.IsProductEntity(e) && e.Type != "IFCSPACE") continue;
            if (e.Type == "IFCVIRTUALELEMENT") continue;
            products++;
            // Spaces skip the Has2d call and count as 3D only. An element with both 2D and 3D goes
            // to "elements", and one with 2D alone goes to "only".
            var (has2d, has3d) = e.Type != "IFCSPACE" ? model.Has2d(e.Id) : (false, true);
            if (has2d && has3d) twoDElements++;
            else if (has2d) twoDOnly++;
            var kind = KindOf(e);
            var (cls, category) = Split(kind);
            // Class and category are stored next to the count so the grouping below does not need
            // to split the key again.
            kinds[kind] = (cls, category, kinds.TryGetValue(kind, out var seen) ? seen.Count + 1 : 1);
            var storey = StoreyOf(e.Id);
            // Products that resolve to 0, or to an id that is not among the storeys, are counted
            // in noStorey.
            if (storey != 0 && perStorey.ContainsKey(storey)) perStorey[storey]++;
            else noStorey++;
        }

        var groups = new JsonArray();
        // One group is built per discipline, in the order of Disciplines, and disciplines with no
        // kinds are left out.
        foreach (var (id, label) in Disciplines)
        {
            // Within a group, kinds sort by count descending. Ties break on the key with the
            // default string comparer, unlike the ordinal tie-break used in Sets.
            var rows = kinds.Where(k => DisciplineOf(k.Value.Class, k.Value.Category) == id)
                .OrderByDescending(k => k.Value.Count).ThenBy(k => k.Key).ToList();
            if (rows.Count == 0) continue;
            groups.Add(new JsonObject
            {
                ["discipline"] = id,
                ["label"] = label,
                ["count"] = rows.Sum(r => r.Value.Count),
                ["kinds"] = new JsonArray(rows.Select(r => (JsonNode)new JsonObject
                {
                    ["key"] = r.Key,
                    ["class"] = r.Value.Class,
                    ["category"] = r.Value.Category,
                    ["label"] = Label(r.Value.Class, r.Value.Category),
                    ["count"] = r.Value.Count,
                }).ToArray()),
            });
        }

        // Takes the sixth FILE_NAME header value, the STEP header's originating-system field, only
        // when the header has more than five values and that value is a string; otherwise null.
        var application = f.Header("FILE_NAME") is { Count: > 5 } fn && fn[5] is string app ? app : null;
        // The result has the same keys as Shape, plus twoD and sets.
        return new JsonObject
        {
            ["name"] = name,
            ["size"] = size,
            ["schema"] = f.Schema,
            ["application"] = application,
            ["products"] = products,
            ["storeys"] = new JsonArray(storeys.Select(ToStoreyJson).ToArray()),
            ["noStorey"] = noStorey,
            ["groups"] = groups,
            ["twoD"] = new JsonObject { ["elements"] = twoDElements, ["only"] = twoDOnly },
            ["sets"] = Sets(f),
        };
    }

    /// <summary>The property and quantity sets in use, with how many objects each is assigned to.</summary>
    private static JsonArray Sets(StepFile f)
    {
        var counts = new Dictionary<string, int>();
        foreach (var rel in f.OfType("IFCRELDEFINESBYPROPERTIES"))
        {
            // Each property relation is resolved through rel[5]; only property sets and element
            // quantities are counted.
            if (f.Get(rel[5]) is not { Type: "IFCPROPERTYSET" or "IFCELEMENTQUANTITY" } set) continue;
            // Sets without a string name, and sets that IfcExport.IsIntentSet accepts, are left
            // out.
            if (set[2] is not string setName || IfcExport.IsIntentSet(setName)) continue;
            // Adds the number of objects in rel[4] when it is a list, and 1 otherwise. For
            // example, two relations listing 3 and 2 objects give that set a count of 5.
            counts[setName] = counts.GetValueOrDefault(setName) + (rel[4] is List<object> objects ? objects.Count : 1);
        }
        // Sets sort by count descending, with ties broken by ordinal name order.
        return new JsonArray(counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => (JsonNode)new JsonObject
            {
                ["name"] = kv.Key,
                ["count"] = kv.Value,
                ["technical"] = TechnicalSets.Contains(kv.Key),
            }).ToArray());
    }

    /// <summary>
    /// Anything that is not a list gives no ids, and list items that are not references are
    /// dropped.
    /// </summary>
    private static IEnumerable<int> Ids(object? v) =>
        v is List<object> list ? list.OfType<StepRef>().Select(r => r.Id) : Array.Empty<int>();

    /// <summary>`IfcWall|Basic Wall` -> (`IfcWall`, `Basic Wall`); a plain class has no category.</summary>
    public static (string Class, string? Category) Split(string kind)
    {
        // Splits at the first '|'. For example, 'IfcWall|Basic Wall' gives (IfcWall, Basic Wall),
        // and any later '|' stays in the category.
        var i = kind.IndexOf('|');
        return i >= 0 ? (kind[..i], kind[(i + 1)..]) : (kind, null);
    }

    /// <summary>The survey's shape built from counts already gathered elsewhere.</summary>
    public static JsonObject Shape(string name, long size, string schema, string? application, IReadOnlyDictionary<string, int> kinds,
        IEnumerable<(string Id, string Name, double Elevation, int Count)> storeys, int noStorey)
    {
        // Groups kinds the same way Summarize does, but reads class and category by splitting each
        // caller-supplied key.
        var groups = new JsonArray();
        foreach (var (id, label) in Disciplines)
        {
            var rows = kinds.Select(k => (Key: k.Key, Kind: Split(k.Key), Count: k.Value))
                .Where(k => DisciplineOf(k.Kind.Class, k.Kind.Category) == id)
                .OrderByDescending(k => k.Count).ThenBy(k => k.Key).ToList();
            if (rows.Count == 0) continue;
            groups.Add(new JsonObject
            {
                ["discipline"] = id,
                ["label"] = label,
                ["count"] = rows.Sum(r => r.Count),
                ["kinds"] = new JsonArray(rows.Select(r => (JsonNode)new JsonObject
                {
                    ["key"] = r.Key,
                    ["class"] = r.Kind.Class,
                    ["category"] = r.Kind.Category,
                    ["label"] = Label(r.Kind.Class, r.Kind.Category),
                    ["count"] = r.Count,
                }).ToArray()),
            });
        }
        // The product count is the sum of the kind counts, and storeys are sorted by elevation
        // here. The result has no twoD or sets keys.
        return new JsonObject
        {
            ["name"] = name,
            ["size"] = size,
            ["schema"] = schema,
            ["application"] = application,
            ["products"] = kinds.Values.Sum(),
            ["storeys"] = new JsonArray(storeys.OrderBy(s => s.Elevation).Select(s => (JsonNode)new JsonObject
            {
                // The id is whatever string the caller passes, written unchanged.
                ["id"] = s.Id,
                ["name"] = s.Name,
                ["elevation"] = Math.Round(s.Elevation, 3),
                ["count"] = s.Count,
            }).ToArray()),
            ["noStorey"] = noStorey,
            ["groups"] = groups,
        };
    }

    /// <summary>A readable label: `IfcCurtainWall` -> 'Curtain wall', with the category after a dot.</summary>
    public static string Label(string cls, string? category)
    {
        // Drops a leading "Ifc", removes "StandardCase", shortens three long class names, and puts
        // a space wherever a lowercase letter is followed by an uppercase one. For example,
        // IfcCurtainWall becomes "Curtain Wall", and IfcWallStandardCase becomes "Wall".
        var label = Regex.Replace((cls.StartsWith("Ifc", StringComparison.Ordinal) ? cls[3..] : cls)
            .Replace("StandardCase", "").Replace("BuildingElementProxy", "Proxy")
            .Replace("FurnishingElement", "Furnishing").Replace("OpeningElement", "Opening"),
            "(?<=[a-z])(?=[A-Z])", " ");
        // Every character after the first is lowercased, so "Curtain Wall" becomes "Curtain wall".
        // Labels of length 0 or 1, such as from a bare "Ifc", are left unchanged.
        label = label.Length <= 1 ? label : label[0] + label[1..].ToLowerInvariant();
        // The category follows a middle dot. For example, IfcBuildingElementProxy|Basic Wall gives
        // "Proxy · Basic Wall".
        return category != null ? $"{label} · {category}" : label;
    }
}
