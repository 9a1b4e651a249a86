using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>
/// The storeys a destructive load (IFC open/revert) superseded — the model the open
/// notice's Levels section derives from. Merged = project storey renamed to absorb the
/// file's levels (in the same command); Removed = empty storey wholly replaced by a mirror
/// (nothing references it — plain removal); Kept = empty storey whose level dies but which
/// holds elements or a bound drawing (stays, measuring 0). The loader computes it; the DTO
/// serializes it; the studio words it; the load reply re-sends it.
/// </summary>
public sealed record StoreyReplacement(
    IReadOnlyList<(string Storey, string Into)> Merged,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Kept)
{
    /// <summary>
    /// Shared empty instance whose Any is false, so the Levels section is hidden.
    /// </summary>
    public static readonly StoreyReplacement None = new([], [], []);
    /// <summary>Nothing was replaced → the section doesn't show.</summary>
    public bool Any => Merged.Count + Removed.Count + Kept.Count > 0;

    /// <summary>The words (the studio renders them).</summary>
    public IEnumerable<string> Notes()
    {
        // The replace sentence names the merges when there are any; otherwise a bare sentence is
        // used only when something was removed, so Kept alone gets no replace sentence.
        if (Merged.Count > 0) yield return
            "The file's storeys replace the project's: " + string.Join(", ", Merged.Select(m => $"„{m.Storey}” merged into „{m.Into}”")) + " (at the same level).";
        else if (Removed.Count > 0) yield return "The file's storeys replace the project's.";
        // Removed storeys are listed even when the merge sentence was already shown.
        if (Removed.Count > 0) yield return
            "Empty storey(s) removed: " + string.Join(", ", Removed.Select(n => $"„{n}”")) + ".";
        if (Kept.Count > 0) yield return
            "Kept, since they hold elements and match no storey of the file: " + string.Join(", ", Kept.Select(n => $"„{n}”")) + ".";
    }

    /// <summary>
    /// All three arrays are always written, even when empty, and each merge tuple becomes an object
    /// with "storey" and "into" keys.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["merged"] = new JsonArray(Merged.Select(m => (JsonNode)new JsonObject { ["storey"] = m.Storey, ["into"] = m.Into }).ToArray()),
        ["removed"] = new JsonArray(Removed.Select(n => (JsonNode)n).ToArray()),
        ["kept"] = new JsonArray(Kept.Select(n => (JsonNode)n).ToArray())
    };
}
