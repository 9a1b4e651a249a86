using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Schedules;

/// <summary>One schedule part — a filtered slice of the element index. Parsed from the schedule JSON:
/// <c>{ id, title, kind?, levels?[], external?, types?[], exclude?[], include?[] }</c></summary>
public sealed record SchedulePart(
    string Id, string Title,
    string? Kind = null,
    System.Collections.Generic.IReadOnlyList<string>? Levels = null,
    bool? External = null,
    System.Collections.Generic.IReadOnlyList<string>? Types = null,
    System.Collections.Generic.IReadOnlyList<string>? Exclude = null,
    System.Collections.Generic.IReadOnlyList<string>? Include = null)
{
    /// <summary>
    /// Returns null rather than an empty list when the node is not an array or nothing survives
    /// filtering, so an absent filter and an empty one look the same. Non-string items (numbers,
    /// nulls, objects) and empty strings are dropped; for example ["L1", "", 3] yields ["L1"], and
    /// ["", 3] yields null.
    /// </summary>
    private static System.Collections.Generic.List<string>? Strings(JsonNode? n) =>
        n is JsonArray a
            ? a.Select(x => x is JsonValue jv && jv.TryGetValue<string>(out var str) ? str : null).OfType<string>().Where(s => s.Length > 0).ToList() is { Count: > 0 } v ? v : null
            : null;

    /// <summary>Parse one schedule object; null if it lacks an id.</summary>
    public static SchedulePart? From(JsonNode? n) =>
        n is JsonObject o && (string?)o["id"] is { } id
            ? new SchedulePart(
                id, (string?)o["title"] ?? "",
                (string?)o["kind"] is { } k && (k == "door" || k == "window") ? (string?)o["kind"] : null,
                Strings(o["levels"]),
                o["external"] is JsonValue ev && ev.TryGetValue<bool>(out var ex) ? ex : null,
                Strings(o["types"]), Strings(o["exclude"]), Strings(o["include"]))
            : null;
}
