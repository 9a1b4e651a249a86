using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Steel.Sdnf;

/// <summary>
/// The protocol of one SDNF import: the reader's notes, plain notes, and what was left out
/// (skips) or changed (warnings), grouped by reason with the items each reason hit.
/// </summary>
public sealed class SdnfProtocol(IEnumerable<string> notes)
{
    readonly List<string> notes = [.. notes];

    /// <summary>Items left out, by reason, in the order the reasons first came up.</summary>
    public Dictionary<string, List<string>> Skips { get; } = [];
    /// <summary>Items brought in otherwise than the file has them, by reason.</summary>
    public Dictionary<string, List<string>> Warnings { get; } = [];

    public void Note(string note) { if (!notes.Contains(note)) notes.Add(note); }
    public void Skip(string reason, string item) => Add(Skips, reason, item);
    public void Warn(string reason, string item) => Add(Warnings, reason, item);

    static void Add(Dictionary<string, List<string>> to, string reason, string item)
    {
        if (!to.TryGetValue(reason, out var items)) to[reason] = items = [];
        items.Add(item);
    }

    /// <summary>The notes, then one line a reason: how many items were left out or changed and why.</summary>
    public IEnumerable<string> Lines()
        => notes.Concat(Skips.Select(s => $"{s.Value.Count} {s.Key}: left out."))
            .Concat(Warnings.Select(w => $"{w.Value.Count} {w.Key}."));

    /// <summary>The reasons with their counts and items, for the import's answer.</summary>
    public static JsonArray Json(Dictionary<string, List<string>> byReason)
        => new([.. byReason.Select(r => (JsonNode)new JsonObject
        {
            ["reason"] = r.Key,
            ["count"] = r.Value.Count,
            ["items"] = new JsonArray([.. r.Value.Select(i => (JsonNode)i)]),
        })]);
}
