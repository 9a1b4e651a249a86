using Zensaren.Geometry;
using Zensaren.Phases;
using Zensaren.Platform;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Planning;

/// <summary>
/// What a selection of tasks holds in one of their fields. One task's value shows in full;
/// a few tasks show each value beside its count; a shared value reads cleanly. Beside values,
/// <see cref="Missing"/> counts the tasks whose field is missing. The read is pure.
/// </summary>
public sealed record TaskFieldValue(string? Value, bool Mixed,
    IReadOnlyList<(string Value, int Count)> Values, int Count, int Missing)
{
    /// <summary>
    /// The answer for an empty selection.
    /// </summary>
    public static readonly TaskFieldValue None = new(null, false, [], 0, 0);

    /// <summary>
    /// The <c>taskField</c> wire member — the band's text, for a part that renders it.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["value"] = Value, ["mixed"] = Mixed, ["count"] = Count, ["missing"] = Missing,
        ["values"] = new JsonArray(Values.Select(v => (JsonNode?)new JsonObject
            { ["value"] = v.Value, ["count"] = v.Count }).ToArray())
    };
}
