/*
 * Builds the building-wide values and the collection rows that a document template fills in from a
 * model view. Fields takes the storeys that hold walls, curtain walls or spaces, sorted by
 * elevation. It computes each one's footprint once, then derives areas, maximum height, a levels
 * string and element counts from those footprints. Items switches on a collection key and returns
 * one string dictionary per row. Footprint, LayersText, UsedTypes and LevelsText are shared
 * between the two paths, so changing them affects both the fields and the rows.
 */
using System.Text.RegularExpressions;
using Zensaren.Architecture.Roofs;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Documents;

namespace Zensaren.Architecture;

/// <summary>
/// Tjänsten <see cref="IDocumentFields"/> som konsumenterna delar: byggnaden som helhet, dess
/// våningar och de samlingar ett dokument vill radas upp.
/// </summary>
public sealed partial class DocumentFields : IDocumentFields
{
    /// <summary>Plan vars golv ligger under denna nivå räknas som källarplan.</summary>
    public const double BasementBelow = -1;

    /// <summary>Plan vars namn visar att de är vind.</summary>
    [GeneratedRegex(@"\b(mansard\w*|attic|loft|pod)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AtticName();

    /// <summary>Element vars fotavtryck ger planets yta.</summary>
    private static readonly string[] Footprinted = ["IfcWall", "IfcCurtainWall", "IfcColumn", "IfcSlab"];

    /// <summary>
    /// Classes whose direct containment in a storey marks it as having content; a storey holding
    /// only slabs or columns is left out of Counting.
    /// </summary>
    private static readonly string[] Counted = ["IfcWall", "IfcCurtainWall", "IfcSpace"];
    /// <summary>
    /// Classes scanned by MaxHeight; the top of every geometry part of each of their instances is
    /// compared.
    /// </summary>
    private static readonly string[] Tall =
    [
        "IfcWall", "IfcCurtainWall", "IfcSlab", "IfcRoof", "IfcColumn", "IfcBeam",
        "IfcStair", "IfcRailing", "IfcChimney", "IfcMember", "IfcBuildingElementProxy"
    ];

    /// <summary>
    /// Looks only at elements placed directly in the storey through
    /// IfcRelContainedInSpatialStructure, so elements reached through other relations do not count.
    /// </summary>
    private static bool HasContent(IModelView m, Entity storey) =>
        m.RelatedOf(storey.Id, "IfcRelContainedInSpatialStructure")
         .Any(e => Counted.Contains(e.Class));

    /// <summary>Våningarna med innehåll (väggar eller rum), nedifrån upp.</summary>
    private static List<Entity> Counting(IModelView m) =>
        Platform.Spatial.Storeys(m).OrderBy(s => s.Num("elevation")).Where(s => HasContent(m, s)).ToList();

    /// <summary>
    /// Relies on the list being sorted by ascending elevation, as Counting provides. For elevations
    /// -3, -0.5 and 3, the ground storey is the -0.5 one, because -0.5 is not below -1.
    /// </summary>
    private static Entity? Ground(IReadOnlyList<Entity> storeys) =>
        storeys.FirstOrDefault(s => s.Num("elevation") >= BasementBelow);

    /// <summary>
    /// Whole-word match, ignoring case, so "Loft 2" matches and "Mansardvåning" matches through the
    /// \w* suffix.
    /// </summary>
    private static bool IsAttic(Entity s) => AtticName().IsMatch(s.Name);

    /// <summary>S för källarplanen, M om markplanet är vind, P för markplanet i övrigt, sedan
    /// E för våningarna ovanför och M för vindarna.</summary>
    public static string LevelsText(IReadOnlyList<Entity> storeys)
    {
        // With no storeys the text is empty, and Fields then reports the field as null.
        if (storeys.Count == 0) return "";
        var basements = storeys.Count(s => s.Num("elevation") < BasementBelow);
        var ground = Ground(storeys);
        // Upper storeys must lie more than 1e-6 above the ground storey, so another storey at the
        // same elevation as the ground is counted neither as ground nor as upper. If every storey
        // is a basement, ground is null and there are no upper storeys.
        var upper = ground is null ? [] : storeys.Where(s => s.Num("elevation") > ground.Num("elevation") + 1e-6).ToList();
        // Attics are counted only among upper storeys; an attic-named ground storey is handled on
        // its own.
        var attics = upper.Count(IsAttic);
        var floors = upper.Count - attics;
        var parts = new List<string>();
        // Example: elevations -3, 0, 3 and 6, with the last named "Attic", give basements 1,
        // ground P, floors 1, attics 1, so "S+P+1E+M". Floors always carry their count, so a
        // single one prints as "1E".
        if (basements > 0) parts.Add(basements == 1 ? "S" : $"{basements}S");
        if (ground is not null) parts.Add(IsAttic(ground) ? "M" : "P");
        if (floors > 0) parts.Add($"{floors}E");
        if (attics > 0) parts.Add(attics == 1 ? "M" : $"{attics}M");
        return string.Join("+", parts);
    }

    /// <summary>Planets yta: väggarnas, pelarnas och bjälklagens fotavtryck (sammanfogade
    /// väggar, annars ett snitt genom elementets mitt) slås ihop, och ytan innanför de yttre
    /// konturerna summeras.</summary>
    public static double Footprint(IQueryContext q, Entity storey)
    {
        var m = q.Model;
        // Either service may be absent; without paths every element is sectioned, and without
        // cutters only joined footprints contribute.
        var paths = q.Services.Get<IPathElements>();
        var cutters = q.Services.Get<ICutters>();
        var shapes = new List<IReadOnlyList<IReadOnlyList<Vec2>>>();
        foreach (var e in m.RelatedOf(storey.Id, "IfcRelContainedInSpatialStructure"))
        {
            if (!Footprinted.Contains(e.Class)) continue;
            // Slabs never use the joined-path outline; other classes use it when one exists and
            // skip the section.
            if (e.Class != "IfcSlab" && paths is not null)
            {
                var joined = RoomBounds.JoinedFootprint(e, m, paths);
                if (joined is not null)
                {
                    shapes.Add([joined]);
                    continue;
                }
            }

            Solid? solid;
            // Only these three exception types skip the element; any other exception leaves
            // Footprint.
            try
            {
                solid = cutters is not null ? cutters.EnvelopeOf(e, m) : null;
            }
            catch (Exception ex) when (ex is ModelException or InvalidOperationException or ArgumentException)
            {
                continue;
            }
            // An element with no envelope or no bounds adds nothing to the outline.
            if (solid is null || Measure.Bounds(solid) is not { } box) continue;
            var (lo, hi) = box;
            // The cut is a horizontal plane at the middle of the element's bounding box, with
            // world X and Y as the section axes.
            var z = (lo.Z + hi.Z) / 2;
            var cut = HiddenLines.Section(solid,
                new ViewFrame(new Vec3(0, 0, z), new Vec3(1, 0, 0), new Vec3(0, 1, 0), -Vec3.UnitZ));
            // Each section line becomes one loop of the element's shape; an empty section is
            // dropped.
            if (cut.Count > 0) shapes.Add(cut.Select(l => (IReadOnlyList<Vec2>)l).ToList());
        }
        // No shapes gives 0, which Positive turns into a missing field.
        if (shapes.Count == 0) return 0;

        // FreeSpace merges all shapes into loops, and each loop is paired with its signed area so
        // the sign can separate the two kinds of loop.
        var loops = Drawing.Hatch.FreeSpace.Of(shapes).Loops
            .Select(l => (Loop: l, Area: Polygon2.SignedArea(l)))
            .ToList();
        double total = 0;
        // Only negative-area loops are summed, as magnitudes. Such a loop is skipped when a
        // positive loop of larger magnitude contains the midpoint of its first edge. Example:
        // loops -100 and +20 give 100; a -30 loop inside a +150 loop is skipped.
        foreach (var (loop, area) in loops.Where(x => x.Area < 0))
        {
            var probe = (loop[0] + loop[1]) * 0.5;
            if (!loops.Any(c => c.Area > 0 && c.Area > -area && Polygon2.Contains(c.Loop, probe)))
                total -= area;
        }
        return total;
    }

    /// <summary>
    /// Falls back to the id itself when no entity has that id.
    /// </summary>
    private static string MaterialName(IModelView m, string id) => m.Get(id)?.Name ?? id;

    /// <summary>Typerna som klassens element använder, med antalet element per typ, i modellens ordning.</summary>
    private static List<(Entity Type, int Used)> UsedTypes(IModelView m, string cls) =>
        m.OfClass(cls)
            .Select(e => m.RelatingOf(e.Id, "IfcRelDefinesByType"))
            .OfType<Entity>()
            .GroupBy(t => t.Id)
            .Select(g => (Type: g.First(), Used: g.Count()))
            .OrderBy(x => m.Order(x.Type.Id))
            .ToList();

    /// <summary>Vald uppsättnings skikt för delen, annars för golvet rummets angivna golvytskikt.</summary>
    private static string? FinishText(IModelView m, Entity room, string part, DocFormat f)
    {
        // The room's finishType names a type entity whose spec holds the layers for floor, walls
        // and ceiling.
        var typeId = room.Str("finishType");
        var type = typeId is not null ? m.Get(typeId) : null;
        if (type is not null && RoomFinishes.SpecOf(m, type) is { } spec)
        {
            // Any part other than "floor" or "walls" reads the ceiling layers.
            var layers = part switch { "floor" => spec.Floor, "walls" => spec.Walls, _ => spec.Ceiling };
            if (layers is { Count: > 0 })
                return LayersText(layers.Select(l => (l.Material, l.Thickness)), f);
        }
        // With no spec or no layers, walls and ceiling give null, while floor falls back to the
        // room's plain finishFloor text.
        if (part != "floor") return null;
        return room.Str("finishFloor");
    }

    /// <summary>Skikten som text, med tjocklek för de skikt som har en.</summary>
    public static string LayersText(IEnumerable<(string Material, double Thickness)> layers, DocFormat f) =>
        string.Join(" + ", layers.Select(l => l.Thickness > 1e-9 ? l.Material + " " + DocNumbers.Thickness(l.Thickness, f) : l.Material));

    public IEnumerable<DocCollection> Collections =>
    [
        new DocCollection("rooms", "Rooms", "room"),
        new DocCollection("wallTypes", "Wall types", "wallType"),
        new DocCollection("slabTypes", "Slab types", "slabType"),
        new DocCollection("roofs", "Roofs", "roof"),
        new DocCollection("materials", "Materials", "material"),
        new DocCollection("joineryTypes", "Door and window types", "joinery")
    ];

    /// <summary>
    /// Because this is an iterator, the storeys and footprints are computed when enumeration
    /// starts, and again on each new enumeration.
    /// </summary>
    public IEnumerable<DocField> Fields(IQueryContext q, DocFormat f)
    {
        var m = q.Model;
        var storeys = Counting(m);
        // Footprints are computed only for storeys with content, so foot has no entry for an empty
        // storey.
        var foot = storeys.ToDictionary(s => s.Id, s => Footprint(q, s));
        string? AreaText(double? v) => v is double a ? DocNumbers.Area(a, f) : null;

        var ground = Ground(storeys);
        // Built area is the ground storey's footprint alone.
        yield return new DocField("areas.built", "Built area",
            AreaText(ground is null ? null : Positive(foot[ground.Id])));
        // Gross area sums every storey with content, basements included.
        yield return new DocField("areas.gross", "Gross floor area",
            AreaText(Positive(foot.Values.Sum())));
        // Basements are storeys strictly below -1, matching the S count in the levels text.
        yield return new DocField("areas.basement", "Basement area",
            AreaText(Positive(storeys.Where(s => s.Num("elevation") < BasementBelow).Sum(s => foot[s.Id]))));
        // Usable area comes from the net areas of all spaces in the model, whatever their storey,
        // summed through AreaRounding with the format's area step and units.
        yield return new DocField("areas.usable", "Usable area", AreaText(
            Positive(AreaRounding.Sum(m.OfClass("IfcSpace").Select(r => Rooms.NetAreaOf(r, m, q.Geometry)), f.AreaStep, f.Units))));

        var maxHeight = MaxHeight(q);
        yield return new DocField("height.max", "Maximum height",
            maxHeight is double mh ? DocNumbers.Length(mh, f) : null);
        // Uses the same storeys with content, so empty storeys do not appear in the levels text.
        var levels = LevelsText(storeys);
        yield return new DocField("levels.text", "Height regime", levels is { Length: > 0 } ? levels : null);

        // Counts use the invariant culture so the digits never carry culture-specific formatting.
        yield return new DocField("counts.doors", "Doors",
            m.OfClass("IfcDoor").Count().ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return new DocField("counts.windows", "Windows",
            m.OfClass("IfcWindow").Count().ToString(System.Globalization.CultureInfo.InvariantCulture));
        yield return new DocField("counts.rooms", "Rooms",
            m.OfClass("IfcSpace").Count().ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>En storhet som bara finns när den är positiv: en byggnad utan yta skriver
    /// inte en rad med <c>0,00</c>.</summary>
    private static double? Positive(double v) => v > 1e-9 ? v : null;

    /// <summary>Den högsta punkten ovanför nollnivån bland byggnadens höga element.</summary>
    private static double? MaxHeight(IQueryContext q)
    {
        // Because each top is compared against max ?? 0, only tops above zero are recorded; a
        // building lying entirely at or below zero gives null.
        double? max = null;
        foreach (var sel in Tall)
            foreach (var e in q.Model.OfClass(sel))
                foreach (var p in q.Geometry(e.Id)?.Parts ?? [])
                {
                    // Item2 is the upper corner of the part's bounds; parts without bounds are
                    // skipped.
                    var b = p.Bounds();
                    if (b?.Item2.Z is { } top && top > (max ?? 0)) max = top;
                }
        return max;
    }

    /// <summary>Material som används av vägg- och bjälklagstyper, rummens ytskikt och elementen.</summary>
    private static List<Entity> UsedMaterials(IModelView m)
    {
        // A set, so a material reached through several types, layers or elements is listed once.
        var ids = new HashSet<string>();
        foreach (var cls in new[] { "IfcWall", "IfcSlab" })
            foreach (var (t, _) in UsedTypes(m, cls))
            {
                // Both the layers and any parts within a layer contribute their material ids.
                foreach (var l in LayerSets.LayersOf(m, t.Id))
                {
                    ids.Add(l.Material);
                    foreach (var part in l.Parts ?? []) ids.Add(part.Material);
                }
            }

        // Each distinct finishType id used by a space is resolved once.
        foreach (var room in m.OfClass("IfcSpace").Select(r => r.Str("finishType")).OfType<string>().Distinct())
        {
            if (m.Get(room) is { } r && RoomFinishes.SpecOf(m, r) is { } spec)
                foreach (var name in spec.Materials())
                    if (Platform.Materials.Find(m, name) is { } hit) ids.Add(hit.Id);
        }
        // Any entity whose material property points to an IfcMaterial entity adds that material.
        foreach (var e in m.Entities)
        {
            var mat = e.Str("material");
            if (mat is not null && m.Get(mat) is { Class: "IfcMaterial" }) ids.Add(mat);
        }

        // Collected ids that are not IfcMaterial entities drop out here, and the result follows
        // model order.
        return m.OfClass("IfcMaterial").Where(x => ids.Contains(x.Id)).OrderBy(x => m.Order(x.Id)).ToList();
    }

    public IEnumerable<IReadOnlyDictionary<string, string>> Items(IQueryContext q, string collection, DocFormat f)
    {
        var m = q.Model;
        switch (collection)
        {
            // Rows cover every storey, not only those with content; a storey without content gets
            // an empty area.
            case "storeys":
                return Platform.Spatial.Storeys(m).Select(s =>
                {
                    var rooms = m.RelatedOf(s.Id, "IfcRelContainedInSpatialStructure")
                                 .Where(e => e.Class == "IfcSpace").ToList();
                    // Usable area here counts only spaces placed directly in this storey.
                    double usable = AreaRounding.Sum(rooms.Select(r => Rooms.NetAreaOf(r, m, q.Geometry)), f.AreaStep, f.Units);
                    return (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
                    {
                        ["id"] = s.Id,
                        ["area"] = HasContent(m, s) ? DocNumbers.Area(Footprint(q, s), f) : "",
                        ["usable"] = usable > 0 ? DocNumbers.Area(usable, f) : "",
                        ["rooms"] = rooms.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    };
                }).ToList();

            case "rooms":
                // Rummen ordnas efter våning och sedan efter nummer.
                var order = Platform.Spatial.Storeys(m).Select((s, i) => (s.Id, i)).ToDictionary(x => x.Id, x => x.i);
                return m.OfClass("IfcSpace")
                    .Select(r => (Room: r, Storey: Platform.Spatial.StoreyOf(m, r.Id)))
                    .OrderBy(x => x.Storey is not null ? order.GetValueOrDefault(x.Storey.Id) : int.MaxValue)
                    .ThenBy(x => x.Room.Str("number") ?? "", StringComparer.OrdinalIgnoreCase)
                    .Select(x => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
                    {
                        ["id"] = x.Room.Id,
                        ["mark"] = x.Room.Str("number") ?? "",
                        ["name"] = x.Room.Name,
                        ["floor"] = FinishText(m, x.Room, "floor", f) ?? "",
                        ["walls"] = FinishText(m, x.Room, "walls", f) ?? "",
                        ["ceiling"] = FinishText(m, x.Room, "ceiling", f) ?? ""
                    }).ToList();

            case "wallTypes":
            case "slabTypes":
                // Rows follow UsedTypes, so only types actually used by walls or slabs appear,
                // each with its element count.
                return UsedTypes(m, collection == "wallTypes" ? "IfcWall" : "IfcSlab").Select(x =>
                {
                    var layers = LayerSets.LayersOf(m, x.Type.Id);
                    return (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
                    {
                        ["id"] = x.Type.Id,
                        ["name"] = x.Type.Name,
                        ["mark"] = x.Type.Str("mark") ?? "",
                        ["thickness"] = layers.Count > 0 ? DocNumbers.Thickness(layers.Sum(l => l.Thickness), f) : "",
                        ["layers"] = LayersText(layers.Select(l => (MaterialName(m, l.Material), l.Thickness)), f),
                        ["core"] = LayersText(layers.Where(l => l.Core).Select(l => (MaterialName(m, l.Material), l.Thickness)), f),
                        ["used"] = x.Used.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    };
                }).ToList();

            case "roofs":
                return m.OfClass("IfcRoof").Select(r => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
                {
                    ["id"] = r.Id,
                    ["name"] = r.Name,
                    ["storey"] = Platform.Spatial.StoreyOf(m, r.Id)?.Name ?? "",
                    ["shape"] = r.Str("shape") ?? "hip",
                    ["pitch"] = r.Str("shape") == "flat" ? "" : DocNumbers.Number(r.NumOrNull("pitch") ?? 30, f, 0) + "°",
                    ["covering"] = RoofCatalog.CoveringOf(r.Str("covering")).Id
                }).ToList();

            case "materials":
                return UsedMaterials(m).Select(mat => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
                {
                    ["id"] = mat.Id,
                    ["name"] = mat.Name,
                    ["category"] = mat.Str("category") is { Length: > 0 } c ? c : Platform.Materials.IsFinish(mat) ? "Finish" : "Other"
                }).ToList();

            case "joineryTypes":
                // Uses the "all" schedule and keeps only door and window entries with at least one
                // instance.
                return Schedules.Schedules.Of(q, "all").Entries
                    .Where(e => e.Total > 0 && e.Kind is "door" or "window")
                    .Select(e => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
                    {
                        ["id"] = e.Key,
                        ["mark"] = e.Mark,
                        ["name"] = e.Name,
                        ["kind"] = e.Kind,
                        ["width"] = Math.Round(e.Width * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["height"] = Math.Round(e.Height * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["size"] = Math.Round(e.Width * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + " × " +
                                   Math.Round(e.Height * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["count"] = e.Total.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    }).ToList();

            // An unknown collection key gives no rows.
            default:
                return [];
        }
    }
}
