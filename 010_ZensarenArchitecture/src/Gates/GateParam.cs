using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Gates;

/// <summary>
/// Descriptor for a generated gate's single source of truth: a profile-library
/// parameter plus the UI metadata (label, control kind, range, visibility
/// condition) a generic panel needs to render and lay it out.
/// </summary>
public sealed record GateParam(
    string Key,
    string Label,
    string Kind,
    double? Min = null,
    double? Max = null,
    string[]? Choices = null,
    IReadOnlyDictionary<string, string[]>? ShowIf = null,
    string Group = "Gate")
{
    /// <summary>
    /// Serialized with the keys in a fixed order; null members are written
    /// as JSON nulls.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["key"] = Key, ["label"] = Label, ["kind"] = Kind,
            ["min"] = Min, ["max"] = Max, ["group"] = Group };
        // The string arrays are cast to JsonNode? so that each element becomes a JSON string
        // value.
        o["choices"] = Choices == null ? null : new JsonArray(Choices.Select(x => (JsonNode?)x).ToArray());
        // Each visibility condition maps a controlling key to the values that show this parameter.
        // Every value array is copied into a JsonArray, and the outer object keeps the
        // dictionary's enumeration order.
        o["showIf"] = ShowIf == null ? null
            : new JsonObject(ShowIf.Select(kv => KeyValuePair.Create<string, JsonNode?>(
                kv.Key, new JsonArray(kv.Value.Select(v => (JsonNode?)v).ToArray()))));
        return o;
    }
}
