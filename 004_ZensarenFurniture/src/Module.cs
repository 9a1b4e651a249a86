/*
 * Lists furniture in two schedules: one grouped by type and size with the rooms each group stands
 * in, and one grouped by room and then by type. Both place a piece in the first space on its
 * storey whose decoded outline holds the piece's plan point. Each grid computes this once for the
 * whole model through FurnitureRooms.Of(q). The kind, size and room helpers are shared by the
 * grids and by the derived fields that RegisterTemplate adds, which the shipped template groups,
 * sorts and lists by.
 */
using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Furniture;

internal static class FurnitureRooms
{
    /// Furniture id to its room, for a whole table. Outlines are decoded here,
    /// where the geometry is in reach; Spatial.StoreyOf runs once per item and
    /// once per space instead of once per pair in a nested scan.
    public static Dictionary<string, Entity> Of(IQueryContext q)
    {
        IModelView m = q.Model;
        // Spaces whose outline cannot be decoded are dropped here, so they can never be a piece's
        // room. Storey ids are compared as strings, so a null storey matches only pieces whose
        // storey is also null.
        var spaces = m.OfClass("IfcSpace")
                      .Select(r => (r, storey: Spatial.StoreyOf(m, r.Id)?.Id,
                                   outline: Rooms.Of(r, m, q.Geometry)))
                      .Where(x => x.outline != null).ToList();
        var result = new Dictionary<string, Entity>();
        foreach (var e in m.OfClass("IfcFurniture"))
        {
            Vec2 p = Args.PointOf(e.Attrs["at"]);
            string storey = Spatial.StoreyOf(m, e.Id)?.Id;
            // With no match, FirstOrDefault yields a default tuple, so the piece is still entered
            // with a null room. Callers read the table with GetValueOrDefault and get null in both
            // cases.
            result[e.Id] = spaces.FirstOrDefault(r =>
                r.storey == storey && r.outline.Holds(p)).r;
        }
        return result;
    }

    /// <summary>
    /// Single-piece form for the queried field. It decodes outlines only for spaces on the piece's
    /// storey and stops at the first that holds the point. It scans spaces in the same order as the
    /// table form, so both give the same room.
    /// </summary>
    public static Entity Of(IQueryContext q, Entity e)
    {
        IModelView m = q.Model;
        Vec2 p = Args.PointOf(e.Attrs["at"]);
        string storey = Spatial.StoreyOf(m, e.Id)?.Id;
        return m.OfClass("IfcSpace")
                .Where(r => Spatial.StoreyOf(m, r.Id)?.Id == storey)
                .FirstOrDefault(r =>
                {
                    Rooms.Outline o = Rooms.Of(r, m, q.Geometry);
                    return o != null && o.Holds(p);
                });
    }

    /// Number then name (just the name if the number is unset).
    public static string Label(Entity room) =>
        room == null ? "" : room.Str("number") is { Length: > 0 } n ? $"{n} {room.Name}" : room.Name;

    /// <summary>
    /// Model kinds show their group and model name, and casework shows its own label after the
    /// kind. Any other kind shows just the kind label.
    /// </summary>
    public static string KindLabel(Spec s) => s.Kind.Key switch
    {
        "model" => $"{FurnitureModels.Of(s).Group} · {FurnitureModels.Of(s).Name}",
        "casework" => s.Kind.Label + " · " + Casework.Label(s),
        // A one-wall kitchen is the plain case and says no more than its kind.
        "kitchen" when KitchenLayouts.Of(s) is var layout && layout != "one-wall" =>
            s.Kind.Label + " · " + KitchenLayouts.Label(layout),
        _ => s.Kind.Label
    };
    public static string Mm(double v) => Numbers.Mm(v);

    /// <summary>
    /// Every part goes through Numbers.Mm. For a kitchen, an instance length of 3600 replaces the
    /// type's W, while depth and height still come from the type.
    /// </summary>
    public static string Size(Entity e, Spec s) => s.Kind.Key switch
    {
        // The run length is the instance's own; depth and height come from the type.
        "kitchen" => $"{Mm(e.NumOrNull("length") ?? s.W)} × {Mm(KitchenLayouts.Depth(s))} × {Mm(s.H)}",
        "model" => FurnitureModels.SizeOf(s, FurnitureModels.Of(s)) switch
        {
            var (w, d, h) => $"{Mm(w)} × {Mm(d)} × {Mm(h)}"
        },
        _ => $"{Mm(s.W)} × {Mm(s.D)} × {Mm(s.H)}"
    };
}

/// Furniture in a list, grouped by type and size.
///
/// An instance's at is its plan position; the room it stands in is the space
/// on its storey whose outline holds that point.
public sealed class FurnitureSchedule : IScheduleSource
{
    public string Kind => "furniture";
    public string Label => "Furniture schedule";

    public static void RegisterTemplate(IModuleRegistry r)
    {
        // furnitureKindOrder is the kind's index in FurnitureKinds.All, written as an
        // invariant-culture string. A kind missing from that list gives -1.
        DerivedFields.Add("IfcFurniture", new DerivedField("furnitureKind", "Furniture: kind",
            (m, e) => FurnitureRooms.KindLabel(SpecOf(m, e))));
        DerivedFields.Add("IfcFurniture", new DerivedField("furnitureKindOrder", "Furniture: kind's place in the list",
            (m, e) => FurnitureKinds.All.ToList().IndexOf(SpecOf(m, e).Kind)
                          .ToString(System.Globalization.CultureInfo.InvariantCulture)));
        DerivedFields.Add("IfcFurniture", new DerivedField("furnitureSize", "Furniture: size (mm)",
            (m, e) => FurnitureRooms.Size(e, SpecOf(m, e))));
        // This is a queried field because finding the room needs q.Geometry to decode outlines. A
        // piece in no room yields null rather than an empty string.
        DerivedFields.AddQueried("IfcFurniture", new QueriedField("furnitureRoom", "Furniture: the room it stands in (number and name)",
            (q, e) => FurnitureRooms.Label(FurnitureRooms.Of(q, e)) is { Length: > 0 } label ? label : null));
        r.Service(ShippedScheduleTemplate.Of("furniture", "Furniture schedule", "furniture",
            """
            {
              "filter": { "classes": ["IfcFurniture"] },
              "groupBy": ["type", "furnitureSize"], "groupColumns": false, "count": false, "totals": "always",
              "sort": ["furnitureKindOrder", "type"],
              "columns": [
                { "field": "type", "heading": "Type", "aggregate": "first" },
                { "field": "furnitureKind", "heading": "Kind", "aggregate": "first" },
                { "field": "furnitureSize", "heading": "Size (mm)", "aggregate": "first" },
                { "field": "class", "heading": "Count", "aggregate": "rows" },
                { "field": "furnitureRoom", "heading": "Rooms", "aggregate": "list" }
              ]
            }
            """));
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        IModelView m = q.Model;
        Dictionary<string, Entity> rooms = FurnitureRooms.Of(q);
        // Rows are keyed by type id and the formatted size string. Pieces of one type with
        // different kitchen run lengths therefore split into separate rows. Untyped pieces share
        // the empty id and merge when their sizes agree.
        var items = m.OfClass("IfcFurniture").Select(e => (e, t: FurnitureModule.TypeOf(m, e)))
            .GroupBy(x => (type: x.t?.Id ?? "", size: FurnitureRooms.Size(x.e, new Spec(x.t?.Attrs["spec"] as JsonObject))))
            .Select(g =>
            {
                Spec s = new(g.First().t?.Attrs["spec"] as JsonObject);
                // Pieces in no room give an empty label and are left out. The rest are
                // deduplicated and sorted ordinally, so a room holding two chairs of one row is
                // listed once.
                List<string> names = g.Select(x => FurnitureRooms.Label(
                                        rooms.GetValueOrDefault(x.e.Id))).Where(x => x.Length > 0)
                                      .Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
                // Rows sort by the kind's index in FurnitureKinds.All, where an unlisted kind's -1
                // puts it first, then ordinally by the shown type name.
                return (order: FurnitureKinds.All.ToList().IndexOf(s.Kind), row: new[] {
                    g.First().t?.Name ?? g.First().e.Name,
                    FurnitureRooms.KindLabel(s),
                    g.Key.size,
                    g.Count().ToString(System.Globalization.CultureInfo.InvariantCulture),
                    string.Join(", ", names)
                }, type: g.First().t?.Id);
            })
            .OrderBy(x => x.order).ThenBy(x => x.row[0], StringComparer.Ordinal).ToList();
        var rows = items.Select(x => x.row).ToList();
        var refs = items.Select(x => x.type).ToList();
        // The total adds the count column back up from the row strings. It is added only when at
        // least one row exists, and its null ref keeps refs the same length as rows.
        if (rows.Count > 0) { rows.Add(new[] { "Total", "", "", items.Sum(x => int.Parse(x.row[3],
            System.Globalization.CultureInfo.InvariantCulture)).ToString(System.Globalization.CultureInfo.InvariantCulture), "" }); refs.Add(null); }
        return new(Label, ["Type", "Kind", "Size (mm)", "Count", "Rooms"], rows, refs);
    }

    internal static Spec SpecOf(IModelView m, Entity e) =>
        new(FurnitureModule.TypeOf(m, e)?.Attrs["spec"] as JsonObject);
}

/// Furniture by room: every piece in every space, grouped by type, for "what's
/// in the front bedroom".
public sealed class FurnitureByRoom : IScheduleSource
{
    public string Kind => "furnitureRooms";
    public string Label => "Furniture by room";

    public ScheduleGrid Grid(IQueryContext q)
    {
        IModelView m = q.Model;
        Dictionary<string, Entity> rooms = FurnitureRooms.Of(q);
        // Storeys are ranked by their position in Spatial.Storeys. A room whose storey is not in
        // that list sorts with rank 99.
        var storeys = Spatial.Storeys(m).Select((s, i) => (s.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var rows = new List<IReadOnlyList<string>>();
        // The empty key collects pieces in no room. Rooms sort by storey rank and then by room
        // number compared ordinally.
        foreach (var g in m.OfClass("IfcFurniture")
                           .GroupBy(e => rooms.GetValueOrDefault(e.Id)?.Id ?? "")
                           .OrderBy(g => g.Key == "" ? 1 : 0)                       // the unplaced last
                           .ThenBy(g => g.Key == "" ? 0
                                            : storeys.GetValueOrDefault(Spatial.StoreyOf(m, g.Key)?.Id ?? "", 99))
                           .ThenBy(g => g.Key == "" ? "" : m.Get(g.Key)?.Str("number") ?? "", StringComparer.Ordinal))
        {
            // Only the first row of a room carries its label, so a room with three types takes
            // three rows with the label on the first.
            string room = (g.Key == "" ? null : m.Get(g.Key)) is { } r ? FurnitureRooms.Label(r) : "(no room)";
            bool first = true;
            // Untyped pieces are keyed by their own id, so each gets its own row with a count of
            // 1. The Type column shows the first piece's own name.
            foreach (var t in g.GroupBy(e => FurnitureModule.TypeOf(m, e)?.Id ?? e.Id)
                               .OrderBy(t => t.First().Name, StringComparer.Ordinal))
            {
                Spec s = new(FurnitureModule.TypeOf(m, t.First())?.Attrs["spec"] as JsonObject);
                rows.Add(new[] { first ? room : "", t.First().Name,
                                 FurnitureRooms.KindLabel(s),
                                 t.Count().ToString(System.Globalization.CultureInfo.InvariantCulture) });
                first = false;
            }
        }
        // No row references are passed, unlike the type-grouped schedule, which refers each row to
        // its type.
        return new(Label, ["Room", "Type", "Kind", "Count"], rows, null);
    }
}
