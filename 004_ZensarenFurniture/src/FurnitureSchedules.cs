/*
 * Builds every furniture piece at the origin and turns the builds into two schedules.
 * FurnitureBuilds.Of reads each piece's spec from its type's "spec" attribute, fills a Builder and
 * yields the piece, its type and the builder. The kitchen schedule writes one row per built unit.
 * The cut list merges equal boards into counted rows.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Furniture;

/// <summary>The pieces built at the origin, one builder a placed piece, in model order.</summary>
internal static class FurnitureBuilds
{
    public static IEnumerable<(Entity Piece, Entity? Type, Builder B)> Of(IModelView m)
    {
        foreach (var e in m.OfClass(FurnitureModule.Class))
        {
            var t = FurnitureModule.TypeOf(m, e);
            // The as-cast gives null when the piece has no type or its spec is not a JSON object.
            var s = new Spec(t?.Attrs["spec"] as JsonObject);
            var b = new Builder(new Vec2(0, 0), 0, 0, FurnitureBodies.Handed(s));
            FurnitureBodies.Build(b, s, e.NumOrNull("length"));
            yield return (e, t, b);
        }
    }

    public static string N(int v) => v.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Every kitchen's units, run by run, as the kitchen builds them.</summary>
public sealed class KitchenUnitsSchedule : IScheduleSource
{
    public string Kind => "kitchenUnits";
    public string Label => "Kitchen units";

    public ScheduleGrid Grid(IQueryContext q)
    {
        var rows = new List<IReadOnlyList<string>>();
        var refs = new List<string?>();
        // Of is an iterator, so each enumeration builds every piece again.
        foreach (var (e, _, b) in FurnitureBuilds.Of(q.Model))
            foreach (var u in b.Units)
            {
                rows.Add(new[] { e.Name, u.Line, FurnitureBuilds.N(u.Index), u.Type,
                    Numbers.Mm(u.Width), Numbers.Mm(u.Height), u.Detail });
                // refs stays aligned with rows: row i links to the piece whose id is refs[i].
                refs.Add(e.Id);
            }
        return new(Label, ["Kitchen", "Line", "No.", "Unit", "Width (mm)", "Height (mm)", "Detail"], rows, refs);
    }
}

/// <summary>The boards of every piece's carcasses, like boards of one type counted together.</summary>
public sealed class CutListSchedule : IScheduleSource
{
    public string Kind => "cutList";
    public string Label => "Cut list";

    public ScheduleGrid Grid(IQueryContext q)
    {
        // A board with no type is listed under its piece's name. Boards equal in all seven key
        // fields form one row, so three identical shelves give a count of 3.
        var rows = FurnitureBuilds.Of(q.Model)
            .SelectMany(x => x.B.Boards.Select(d => (Type: x.Type?.Name ?? x.Piece.Name, Board: d)))
            .GroupBy(x => (x.Type, x.Board.Part, x.Board.Role, x.Board.Length, x.Board.Width, x.Board.Thickness, x.Board.Grain))
            .Select(g => (IReadOnlyList<string>)new[] { g.Key.Type, g.Key.Part, g.Key.Role,
                Numbers.Mm(g.Key.Length), Numbers.Mm(g.Key.Width), Numbers.Mm(g.Key.Thickness), g.Key.Grain,
                FurnitureBuilds.N(g.Count()) })
            .ToList();
        // A merged row may cover several pieces, so no refs are given.
        return new(Label, ["Type", "Part", "Role", "Length (mm)", "Width (mm)", "Thickness (mm)", "Grain", "Count"], rows, null);
    }
}
