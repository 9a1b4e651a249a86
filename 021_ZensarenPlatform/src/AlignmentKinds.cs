/*
 * Defines a contract for picking an entity's mark prefix, plus a computed-mark record that
 * round-trips through JSON objects.
 */
using Zensaren.Model;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

public interface IMarkKinds
{
    string PrefixOf(IModelView m, Entity e);
    /// <summary>
    /// Returns null by default, so an implementer may supply only PrefixOf.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Seeds(IQueryContext q) => null;
}

/// <summary>A computed mark: prefix + number + structural signature.</summary>
public sealed record MarkEntry(string Mark, string Prefix, int Number, string Sig, List<string> Ids, int Turn = 0, bool Flip = false)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["mark"] = Mark, ["prefix"] = Prefix, ["number"] = Number, ["sig"] = Sig, ["ids"] = new JsonArray(Ids.Select(x => (JsonNode)x).ToArray()) };

        // Turn and Flip are left out when they hold their defaults, and From reads missing keys
        // back as 0 and false.
        if (Turn != 0) o["turn"] = Turn;
        if (Flip) o["flip"] = true;
        return o;
    }

    /// <summary>
    /// Yields null unless the node is an object with string mark and sig values; any other missing
    /// field falls back to its default.
    /// </summary>
    public static MarkEntry? From(JsonNode? n) =>
        n is JsonObject o && (string?)o["mark"] is { } mk && (string?)o["sig"] is { } sg
            ? new(mk, (string?)o["prefix"] ?? "", (int)(Json.Number(o["number"]) ?? 0), sg,
                  (o["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList() ?? [],
                  (int)(Json.Number(o["turn"]) ?? 0), o["flip"] is JsonValue v && v.TryGetValue<bool>(out var f) && f)
            : null;
}
