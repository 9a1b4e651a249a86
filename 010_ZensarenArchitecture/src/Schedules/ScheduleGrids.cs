/*
 * Merges a model-derived schedule grid with the user's edits, which are stored in the schedule
 * entity's attributes: typed cell values, added custom columns, manual rows and sort settings.
 * Apply builds the columns, gives each model row a key, fills each cell from a typed value or else
 * from the model, appends manual rows, sorts, and keeps a trailing total row last. ToJson
 * serializes the result for the editor, and ToGrid flattens it back to labels and cell lists.
 */
using System.Collections;
using Zensaren.Platform;
using Zensaren.Model;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Schedules;

public sealed record GridColumn(string Key, string Label, bool Custom);

/// <summary>
/// Typed holds the keys of model columns in model rows whose shown value is a typed value rather
/// than the model's.
/// </summary>
public sealed record GridRow(string Key, bool Manual, List<string> Cells, HashSet<string> Typed);

/// The editor's working shape.
public sealed record EditableGrid(string Title, List<GridColumn> Columns, List<GridRow> Rows)
{
    public ScheduleGrid ToGrid()
    {
        // Each row's Cells list is passed on as the same instance, not copied.
        return new ScheduleGrid(Title, Columns.Select(c => c.Label).ToList(), Rows.Select(r => (IReadOnlyList<string>)r.Cells).ToList(), null);
    }
}

/// A schedule is not a dumb table: the user tweaks cells directly and adds rows.
/// The grid is derived from the model; what the user did is kept beside it.
public static class ScheduleGrids
{
    public const string ManualRow = "m:";

    /// The custom columns the user has added, in order: (key, label).
    public static List<(string, string)> CustomColumns(Entity s)
    {
        if (s.Attrs["customColumns"] is not JsonArray a)
        {
            return new List<(string, string)>();
        }
        // Entries without an "id" are skipped, and a missing label becomes "".
        return [.. ((IEnumerable)a).OfType<JsonObject>().Where((JsonObject o) => (string?)o["id"] != null).Select((JsonObject o) => ((string)o["id"]!, (string)o["label"] ?? ""))];
    }

    public static List<string> ManualRows(Entity s)
    {
        if (s.Attrs["manualRows"] is not JsonArray a)
        {
            return new List<string>();
        }
        return [.. a.Select((JsonNode? x) => (string?)x).OfType<string>()];
    }

    public static EditableGrid Apply(ScheduleGrid grid, Entity s)
    {
        ScheduleTable table = ScheduleTable.Of(s);
        // Model columns are keyed "c:" plus their label, so two model columns with the same label
        // share one key and one typed value.
        List<GridColumn> columns = [.. grid.Columns.Select((string c) => new GridColumn("c:" + c, c, false))];
        columns.AddRange(CustomColumns(s).Select(((string, string) c) => new GridColumn("custom:" + c.Item1, c.Item2, true)));
        Dictionary<string, int> counter = new();
        // A typed value always wins. Otherwise a model column takes the model cell at the same
        // index, which lines up because model columns come first, and custom or out-of-range
        // columns stay blank.
        GridRow Row(string key, bool manual, IReadOnlyList<string> model)
        {
            Dictionary<string, string>? typed = table.Cells.GetValueOrDefault(key);
            HashSet<string> derived = new();
            List<string> cells = [.. columns.Select((GridColumn c, int i) => { if (typed?.TryGetValue(c.Key, out var t) ?? false) { if (!c.Custom && !manual)
                    {
                        // Only model cells in model rows are flagged, since manual rows and custom
                        // columns have no model value to override.
                        derived.Add(c.Key);
                    }
                    return t; } else { if (!c.Custom && i < model.Count)
                    {
                        return model[i];
                    }
                    return ""; } })];
            return new GridRow(key, manual, cells, derived);
        }
        List<GridRow> rows = new();
        GridRow? total = null;
        for (int i = 0; i < grid.Rows.Count; i++)
        {
            IReadOnlyList<string> row = grid.Rows[i];
            IReadOnlyList<string>? keys = grid.Keys;
            // Without grid.Keys, the first three cells identify the row, e.g. "D1", "Door", "900"
            // gives "D1|Door|900".
            string parent = (keys != null && i < keys.Count ? keys[i] : null) ?? string.Join("|", row.Take(3));
            // Repeats are numbered, so a second "D1|Door|900" becomes "r:D1|Door|900#2". Typed
            // values for duplicates therefore follow row order.
            int duplicate = counter[parent] = counter.GetValueOrDefault(parent) + 1;
            GridRow item = Row($"r:{parent}#{duplicate}", false, row);
            // The last row is set aside as a total only if there are at least two rows and IsTotal
            // accepts it, so sorting cannot move it.
            if (i == grid.Rows.Count - 1 && grid.Rows.Count > 1 && ScheduleCharts.IsTotal(row))
            {
                total = item;
            }
            else
            {
                rows.Add(item);
            }
        }
        // Manual rows get an empty model, so they show only typed values.
        rows.AddRange(ManualRows(s).Select((string id) => Row(ManualRow + id, true, Array.Empty<string>())));
        string? sort = s.Str("sortBy");
        if (sort != null)
        {
            int col = columns.FindIndex((GridColumn c) => c.Key == sort);
            if (col >= 0)
            {
                // Only a JSON boolean true makes the sort descending.
                bool desc = s.Attrs["sortDesc"] is JsonValue jv && jv.TryGetValue<bool>(out var flag) && flag;
                rows = rows.OrderBy(x => x, Comparer<GridRow>.Create(delegate (GridRow x, GridRow y)
                                                                                {
                                                                                    int compare;
                                                                                    string a = x.Cells[col];
                                                                                    string b = y.Cells[col];
                                                                                    // If both cells parse as numbers, they are compared
                                                                                    // as numbers. Otherwise a culture comparison with
                                                                                    // numeric ordering puts "D2" before "D10". OrderBy
                                                                                    // is stable, so ties keep their order.
                                                                                    compare = (ScheduleCharts.Number(a) is double && ScheduleCharts.Number(b) is double) ? ScheduleCharts.Number(a)!.Value.CompareTo(ScheduleCharts.Number(b)!.Value) : string.Compare(a, b, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.CompareOptions.NumericOrdering);
                                                                                    if (!desc)
                                                                                    {
                                                                                        return compare;
                                                                                    }
                                                                                    return -compare;
                                                                                })).ToList();
            }
        }
        if (total != null)
        {
            // The total goes after the sorted rows and the manual rows.
            rows.Add(total);
        }
        return new EditableGrid(grid.Title, columns, rows);
    }

    public static JsonObject ToJson(EditableGrid g)
    {
        return new JsonObject
        {
            ["columns"] = new JsonArray([.. g.Columns.Select((GridColumn c) => new JsonObject { ["key"] = c.Key, ["label"] = c.Label, ["custom"] = c.Custom })]),
            ["rows"] = new JsonArray([.. g.Rows.Select((GridRow r) => new JsonObject { ["key"] = r.Key, ["manual"] = r.Manual, ["cells"] = new JsonArray([.. r.Cells.Select((string c) => (JsonNode)c)]), ["typed"] = new JsonArray([.. r.Typed.Select((string t) => (JsonNode)t)]) })])
        };
    }
}
