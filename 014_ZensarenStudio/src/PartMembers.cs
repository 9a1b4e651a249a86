using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// A part's members: named sub-elements kept in the part's definition beside its bodies, and
/// the joins between them. They are edited with the part itself (createPart, updatePart).
/// </summary>
public static class PartMembers
{
    /// <summary>The members as sent, each an object with an id of its own; copied, keeping extra keys.</summary>
    public static JsonArray Check(JsonArray members, IReadOnlyDictionary<string, double> defaults)
    {
        var result = new JsonArray();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in members)
        {
            if (n is not JsonObject m || (string?)m["id"] is not { Length: > 0 } id)
                throw new CommandException("Each member is {id, ...}.");
            if (!ids.Add(id)) throw new CommandException($"„{id}” is a member twice.");
            result.Add(m.DeepClone());
        }
        return result;
    }

    /// <summary>The joins {a, b} whose two ends name members of the part; the others are dropped.</summary>
    public static JsonArray CheckJoins(JsonArray joins, JsonArray members)
    {
        var ids = members.OfType<JsonObject>().Select(m => (string?)m["id"]).OfType<string>().ToHashSet();
        return [.. joins.OfType<JsonObject>()
            .Where(j => (string?)j["a"] is { } a && (string?)j["b"] is { } b && a != b && ids.Contains(a) && ids.Contains(b))
            .Select(j => j.DeepClone())];
    }

    /// <summary>Whether the definition holds members.</summary>
    public static bool HasMembers(JsonObject? def) => def?["members"] is JsonArray { Count: > 0 };

    /// <summary>The members as the part tree lists them: id and name, under the instance.</summary>
    public static JsonArray Tree(Entity instance, JsonObject def) =>
        [.. (def["members"] as JsonArray ?? []).OfType<JsonObject>().Select(m => (JsonNode)new JsonObject
        {
            ["id"] = $"{instance.Id}/{(string?)m["id"]}",
            ["name"] = (string?)m["name"] ?? (string?)m["id"],
        })];

    /// <summary>Members add no commands of their own: they come and go with the part's definition.</summary>
    public static void Register(IModuleRegistry r) { }
}
