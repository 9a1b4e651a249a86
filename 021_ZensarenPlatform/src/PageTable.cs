/*
 * Holds a table's columns, rows and totals as immutable records and turns them into a
 * System.Text.Json node tree through ToJson.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

public sealed record PageColumn(string Key, string Label, string Kind = "text");

public sealed record PageRow(IReadOnlyList<JsonNode?> Cells, IReadOnlyList<string> Elements, bool Heading = false);
public sealed record PageTotal(string Label, double Value, double? Percent = null);

public sealed record PageTable(string Key, string Title, string? Note, bool Indicative,
    IReadOnlyList<PageColumn> Columns, IReadOnlyList<PageRow> Rows, IReadOnlyList<PageTotal> Totals,
    string? Currency = null, string? Name = null)
{
    /// <summary>
    /// Unset Name, Note, Currency and Percent are still written, with JSON null values.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["key"] = Key,
        ["title"] = Title,
        ["name"] = Name,
        ["note"] = Note,
        ["indicative"] = Indicative,
        ["currency"] = Currency,
        ["columns"] = new JsonArray(Columns.Select(c => (JsonNode?)new JsonObject { ["key"] = c.Key, ["label"] = c.Label, ["kind"] = c.Kind }).ToArray()),
        ["rows"] = new JsonArray(Rows.Select(r => (JsonNode?)new JsonObject
        {
            // Each cell is deep-cloned because a JsonNode can have only one parent, so adding the
            // stored node directly would fail if it already belongs to a tree.
            ["cells"] = new JsonArray(r.Cells.Select(c => (JsonNode?)c?.DeepClone()).ToArray()),
            ["elements"] = new JsonArray(r.Elements.Select(e => (JsonNode?)e).ToArray()),
            ["heading"] = r.Heading ? true : null
        }).ToArray()),
        ["totals"] = new JsonArray(Totals.Select(t => (JsonNode?)new JsonObject { ["label"] = t.Label, ["value"] = t.Value, ["percent"] = t.Percent }).ToArray()),
    };
}
