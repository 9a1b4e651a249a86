/*
 * Builds the JSON description of a schedule entity from an id and an optional maxWidth argument.
 * It resolves the entity and then takes one of two paths. When its kind yields a source, the
 * answer comes from that source's grid. Otherwise it comes from the schedule data, which adds
 * per-entry values, row definitions and checks for duplicated or unplaced items. Both paths size
 * the result from the first page returned by Pages.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Documents;
using static Zensaren.Model.Json;

namespace Zensaren.Architecture.Schedules;

public sealed partial class ScheduleEntity : ISheetContent, IDocumentTables
{
    /// <summary>
    /// The four kind values; "all" is also the fallback used below when an entity has no kind.
    /// </summary>
    public static readonly string[] Kinds = { "door", "window", "all", "lintel" };

    /// <summary>
    /// Maps row ids to their display labels.
    /// </summary>
    private static readonly Dictionary<string, string> RowLabels = new()
    {
        ["name"] = "Name", ["size"] = "Size", ["operation"] = "Opening", ["sill"] = "Sill height",
        ["levels"] = "Count by level", ["total"] = "Total", ["uValue"] = "U value", ["fire"] = "Fire rating",
        ["lintel"] = "Lintel", ["lintelKind"] = "Kind", ["product"] = "Product", ["section"] = "Section",
        ["length"] = "Length", ["openings"] = "Openings", ["concrete"] = "Concrete", ["steel"] = "Steel",
    };

    /// <summary>
    /// Pairs each kind value with the title of its schedule.
    /// </summary>
    private static readonly (string Value, string Label)[] KindLabels =
    {
        ("all", "Joinery schedule"), ("door", "Door schedule"), ("window", "Window schedule"),
        ("lintel", "Lintel schedule"),
    };

    private JsonNode Describe(IQueryContext q, JsonObject a)
    {
        // The "id" argument is cast to string before the lookup.
        var e = Require(q.Model, (string)a["id"]);
        // A null source sends the call to the data-driven path further down.
        var source = Source(q.Services, e.Str("kind"));
        if (source != null)
        {
            // maxWidth defaults to 380 when the argument is missing or not a number, and only the
            // first page's width, height and pens are reported.
            var grid = SourceGrid(q, e, source);
            var (w, h, pens) = Pages(q, e, Number(a["maxWidth"]) ?? 380, null)[0];
            var table = grid.ToGrid();
            // The entry, row, problem and order lists are sent empty here, and the columns and
            // rows come from the source grid as a plain table.
            return new JsonObject
            {
                ["w"] = w, ["h"] = h, ["pens"] = new JsonArray(pens.Select(p => p.ToJson()).ToArray()),
                ["entries"] = new JsonArray(), ["rows"] = new JsonArray(),
                ["problems"] = new JsonObject { ["twice"] = 0, ["none"] = 0, ["marks"] = new JsonArray() },
                ["available"] = new JsonArray(), ["order"] = new JsonArray(),
                ["drawings"] = e.Attrs["drawings"]?.DeepClone() ?? new JsonArray(),
                ["parts"] = new JsonArray(), ["reviewed"] = new JsonArray(),
                ["check"] = new JsonArray(),
                ["overridden"] = new JsonObject(),
                ["table"] = new JsonObject
                {
                    ["columns"] = new JsonArray(table.Columns.Select(c => (JsonNode)c).ToArray()),
                    ["rows"] = new JsonArray(table.Rows.Select(r => (JsonNode)new JsonArray(r.Select(c => (JsonNode)c).ToArray())).ToArray()),
                },
                ["grid"] = ScheduleGrids.ToJson(grid),
                ["charts"] = ChartsJson(e),
                ["chartColumns"] = new JsonArray(table.Columns.Select(c => (JsonNode)c).ToArray()),
            };
        }
        // Check yields three things: duplicates as id-to-part-ids pairs, ids placed in no table,
        // and mark triples that are shown as "a: b × c".
        var data = Data(q, e);
        var pages = Pages(q, e, Number(a["maxWidth"]) ?? 380, null);
        var (dup, none, marks) = Check(e, data);
        var (w0, h0, pens0) = pages[0];
        // For lintel schedules unusedCount is always 0. For other kinds it counts entries with a
        // zero total in the schedule of that kind, using "all" when the kind is unset. The order
        // falls back to every available row id when the table stores no order. The overridden map
        // lists each cell's override keys but drops those beginning with "custom:".
        return new JsonObject
        {
            ["w"] = w0, ["h"] = h0,
            ["pens"] = new JsonArray(pens0.Select(p => p.ToJson()).ToArray()),
            ["entries"] = new JsonArray(ScheduleLayout.Sort(data.Entries, ScheduleTable.Of(e).Sort).Select(r => (JsonNode)new JsonObject
            {
                // Each entry carries a rows object that maps every row id to that entry's value,
                // so entries and row definitions share the same ids.
                ["key"] = r.Key, ["type"] = r.TypeKey, ["mark"] = r.Mark, ["name"] = r.Name,
                ["total"] = r.Total, ["manual"] = r.Kind == "manual",
                ["rows"] = new JsonObject(ScheduleLayout.Rows(data, ScheduleTable.Of(e)).Select(row =>
                    new KeyValuePair<string, JsonNode?>(row.Id, row.Value(r)))),
            }).ToArray()),
            ["rows"] = new JsonArray(ScheduleLayout.Rows(data, ScheduleTable.Of(e)).Select(r => (JsonNode)new JsonObject
            {
                // Row definitions are listed once here, in the same order used for each entry's
                // values.
                ["id"] = r.Id, ["label"] = r.Label, ["fromModel"] = r.FromModel, ["param"] = r.Param,
            }).ToArray()),
            ["unused"] = ShowsUnused(e),
            ["unusedCount"] = e.Str("kind") == "lintel"
                ? 0 : Schedules.Of(q, e.Str("kind") ?? "all").Entries.Count(x => x.Total == 0),
            ["charts"] = ChartsJson(e),
            ["chartColumns"] = new JsonArray(ChartGrid(q, e).Columns.Select(c => (JsonNode)c).ToArray()),
            ["problems"] = new JsonObject
            {
                ["twice"] = dup.Count, ["none"] = none.Count,
                ["marks"] = new JsonArray(marks.Select(m => (JsonNode)$"{m.Item1}: {m.Item2} × {m.Item3}").ToArray()),
            },
            ["available"] = new JsonArray(Available(e, data).Select(r => (JsonNode)new JsonObject
            {
                // Rows that can be added to the table, taken from the schedule data.
                ["id"] = r.Id, ["label"] = r.Label,
            }).ToArray()),
            ["order"] = new JsonArray((ScheduleTable.Of(e).Rows ?? Available(e, data).Select(r => r.Id).ToList())
                .Select(x => (JsonNode)x).ToArray()),
            ["drawings"] = new JsonArray(Drawings(e).Select(x => (JsonNode)x).ToArray()),
            ["parts"] = e.Attrs["parts"]?.DeepClone() ?? new JsonArray(),
            ["reviewed"] = e.Attrs["reviewed"]?.DeepClone() ?? new JsonArray(),
            ["check"] = new JsonArray(dup.Select(t => (JsonNode)new JsonObject
            {
                // Each duplicate names the parts holding it, using a part's title or its raw id
                // when no part matches. The name is null when the model has no such element.
                ["id"] = t.Key, ["name"] = q.Model.Get(t.Key)?.Name,
                ["why"] = "in " + string.Join(" and ", t.Value.Select(pid =>
                    Parts(e).FirstOrDefault(x => x.Id == pid)?.Title ?? pid)),
            }).Concat(none.Select(id => (JsonNode)new JsonObject
            {
                // Elements that appear in no part of the schedule.
                ["id"] = id, ["name"] = q.Model.Get(id)?.Name, ["why"] = "in no table",
            })).ToArray()),
            ["overridden"] = new JsonObject(ScheduleTable.Of(e).Cells.Select(c =>
                new KeyValuePair<string, JsonNode?>(c.Key, new JsonArray(c.Value.Keys
                    .Where(k => !k.StartsWith("custom:", StringComparison.Ordinal)).Select(k => (JsonNode)k).ToArray())))),
        };
    }
}
