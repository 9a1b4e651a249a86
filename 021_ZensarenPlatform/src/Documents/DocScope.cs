using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>
/// One step of a document's loop: a named
/// collection, an optional index into it, an optional name under which the repeated item
/// is addressable, and an optional filter on its facts.
/// A document's <c>scope</c> is one of these or an array of them, outermost first.
/// </summary>
public sealed record DocScope(string Collection, int Index = 0, string? As = null, JsonObject? Where = null)
{
    public static DocScope From(JsonNode n)
    {
        if (n is not JsonObject o)
            throw new CommandException("A scope is {collection, index?, as?, where?}.");
        // "over" is accepted as an alternate spelling of "collection", and surrounding whitespace
        // is trimmed.
        var collection = (((string?)o["collection"]) ?? (string?)o["over"])?.Trim();
        if (collection is not { Length: > 0 })
            throw new CommandException("A scope says its collection.");
        // A missing or negative index becomes 0, and a fractional index is truncated toward zero.
        return new DocScope(collection, (int)Math.Max(0, Json.Number(o["index"]) ?? 0),
            (string?)o["as"], o["where"] as JsonObject);
    }

    /// A scope node (object or array, outermost first) as its steps.
    public static List<DocScope> Chain(JsonNode? n) =>
        n is null ? [] : n is JsonArray a ? [.. a.Select(From)] : [From(n)];
}
