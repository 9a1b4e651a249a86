using System.Text.Json.Nodes;

namespace Zensaren.Mep.Fans;

/// <summary>One per-kind parameter (Key/Kind name the setting and its input type), with an
/// optional range, optional choices, and the values of other settings it is shown for.</summary>
public sealed record FanParam(string Key, string Label, string Kind,
    double? Min = null, double? Max = null, string[]? Choices = null,
    IReadOnlyDictionary<string, string[]>? ShowIf = null)
{
    public JsonObject ToJson()
    {
        // Null Min, Max, Choices or ShowIf are still written as explicit JSON nulls.
        var o = new JsonObject
        {
            ["key"] = Key, ["label"] = Label, ["kind"] = Kind,
            ["min"] = Min, ["max"] = Max,
            ["choices"] = Choices is null ? null : new JsonArray(Choices.Select(x => (JsonNode?)x).ToArray()),
            ["showIf"] = ShowIf is null ? null : new JsonObject(ShowIf.Select(kv =>
                KeyValuePair.Create(kv.Key, (JsonNode?)new JsonArray(kv.Value.Select(v => (JsonNode?)v).ToArray())))),
        };
        return o;
    }

    /// <summary>
    /// Shown only if every ShowIf entry lists the current value of its key; a null or empty ShowIf
    /// always shows. Several keys combine as AND, and listed values within one key as OR.
    /// </summary>
    public bool Applies(Func<string, string> value) =>
        ShowIf is null || ShowIf.Count == 0 || ShowIf.All(c => c.Value.Contains(value(c.Key)));
}

/// <summary>One kind row: its predefined axis, the mountings it's orderable
/// in, and its per-kind defaults (plain JSON read by key).</summary>
public sealed record FanKind(string Key, string Label, string Predefined, string[] Mountings, JsonObject Defaults)
{
    public JsonObject ToJson() => new()
    {
        ["key"] = Key, ["label"] = Label, ["predefined"] = Predefined,
        ["mountings"] = new JsonArray(Mountings.Select(x => (JsonNode?)x).ToArray()),
        ["defaults"] = Defaults.DeepClone(),
    };
}
