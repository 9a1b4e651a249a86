/*
 * Defines search-set conditions and nested condition groups, and converts both to and from JSON
 * objects. A RuleGroup holds rules plus child groups and is read back recursively by From. Reading
 * tolerates missing keys: op defaults to "is", absent arrays become empty, and rules without a
 * string "field" are dropped.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Clash;

/// <summary>One condition: field &lt;op&gt; values, optionally naming a parameter.</summary>
public sealed record SetRule(string Field, string Op, IReadOnlyList<string> Values, string? Parameter = null)
{
    /// <summary>Whether the condition has the value(s) its operator needs.</summary>
    public bool IsComplete => SearchSets.TakesNoValue(Op)
        ? Field is not ("parameter" or "field") || !string.IsNullOrWhiteSpace(Parameter)
        : Values.Count > 0 && (Field is not ("parameter" or "field") || !string.IsNullOrWhiteSpace(Parameter))
            ? SearchSets.IsNumeric(Op) ? Values.Count >= (Op == "between" ? 2 : 1) && Values.Take(Op == "between" ? 2 : 1).All(v => SearchSets.TryNumber(v, out _))
              : SearchSets.IsText(Op) ? Values.Any(v => v.Trim().Length > 0) : true
            : false;

    public JsonObject ToJson()
    {
        var o = new JsonObject { ["field"] = Field, ["op"] = Op, ["values"] = new JsonArray([.. Values.Select(v => (JsonNode?)v)]) };
        // The key is omitted when null, so From reads it back as null.
        if (Parameter is not null) o["parameter"] = Parameter;
        return o;
    }

    public static SetRule? From(JsonNode? n)
    {
        // A null return lets RuleGroup.From filter out malformed rules with OfType.
        if (n is not JsonObject o || (string?)o["field"] is not string field) return null;
        var op = (string?)o["op"] ?? "is";
        // Non-string entries keep their JSON text, so the number 5 becomes "5".
        var values = o["values"] as JsonArray ?? [];
        return new SetRule(field, op, [.. values.Select(v => v is JsonValue j && j.TryGetValue<string>(out var s) ? s : (v?.ToJsonString() ?? ""))],
            (string?)o["parameter"]);
    }
}

/// <summary>A group of rules and nested groups, matched all or any.</summary>
public sealed record RuleGroup(bool MatchAll, IReadOnlyList<SetRule> Rules, IReadOnlyList<RuleGroup> Groups)
{
    /// <summary>
    /// Recursive, and only complete rules count, so a group holding only incomplete rules reports
    /// no conditions.
    /// </summary>
    public bool HasConditions => Rules.Any(r => r.IsComplete) || Groups.Any(g => g.HasConditions);

    public JsonObject ToJson() => new()
    {
        ["matchAll"] = MatchAll,
        ["rules"] = new JsonArray([.. Rules.Select(r => (JsonNode?)r.ToJson())]),
        ["groups"] = new JsonArray([.. Groups.Select(g => (JsonNode?)g.ToJson())])
    };

    /// <summary>
    /// MatchAll is true only for a JSON boolean true; a missing or non-boolean value gives an
    /// any-match group, and a null object gives an empty one.
    /// </summary>
    public static RuleGroup From(JsonObject? o) => new(
        (o?["matchAll"] as JsonValue) is { } matchAll && matchAll.TryGetValue<bool>(out var m) && m,
        [.. (o?["rules"] as JsonArray ?? []).Select(SetRule.From).OfType<SetRule>()],
        [.. (o?["groups"] as JsonArray ?? []).Select(g => From(g as JsonObject))]);
}
