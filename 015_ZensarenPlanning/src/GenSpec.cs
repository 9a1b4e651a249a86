/*
 * Describes a schedule-generation setup: a template name, ordered steps, four feature flags and an
 * optional start date, with conversion to and from JSON. Read overlays a JSON object on a fallback
 * spec, keeping fallback values for whatever is missing or unusable, and renames duplicate step
 * keys.
 */
namespace Zensaren.Planning;

using System.Text.Json.Nodes;

public sealed record GenSpec(string Template, IReadOnlyList<GenStep> Steps,
    bool ByStorey = true, bool Demolition = true, bool Formwork = true, bool Scaffolding = true,
    DateOnly? Start = null)
{
    public JsonObject ToJson(bool withStart = true)
    {
        var o = new JsonObject { ["template"] = Template, ["steps"] = new JsonArray([.. Steps.Select(s => s.ToJson())]),
            ["byStorey"] = ByStorey, ["demolition"] = Demolition, ["formwork"] = Formwork, ["scaffolding"] = Scaffolding };
        // The start date is written only when withStart is true and Start has a value.
        if (withStart && Start is { } st) { o["start"] = WorkCalendar.Date(st); }
        return o;
    }
    /// <summary>
    /// Absent, null or non-boolean values, such as the string "true", yield the fallback.
    /// </summary>
    static bool Flag(JsonNode? n, bool fallback) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    public static void Check(JsonObject o)
    {
        if (o["steps"] is JsonArray sa) { foreach (var x in sa) { GenStep.Check(x); } }
    }

    public static GenSpec Read(JsonObject o, GenSpec fallback)
    {
        // Steps for which GenStep.Read returns null are dropped.
        var steps = o["steps"] is JsonArray sa
            ? [.. sa.Select((x, i) => GenStep.Read(x, i)).OfType<GenStep>()]
            : fallback.Steps.ToList();
        // 同 key の工程をそのまま使うと、依存チェーンが自分自身を先行工程として
        // 抱え込み、後者が永久に着手できない（開始可能日が一日も立たない）。
        var seen = new HashSet<string>();
        for (int i = 0; i < steps.Count; i++)
        {
            var k = steps[i].Key;
            // Example: keys a, a, a become a, a-2, a-3; if a-2 is already taken, the suffix keeps
            // counting up.
            for (int n = 2; !seen.Add(k); n++) { k = $"{steps[i].Key}-{n}"; }
            if (k != steps[i].Key) { steps[i] = steps[i] with { Key = k }; }
        }
        // A whitespace-only template trims to empty and falls back.
        var tpl = ((string?)o["template"])?.Trim();
        return new GenSpec(string.IsNullOrEmpty(tpl) ? fallback.Template : tpl!, steps,
            Flag(o["byStorey"], fallback.ByStorey), Flag(o["demolition"], fallback.Demolition),
            Flag(o["formwork"], fallback.Formwork), Flag(o["scaffolding"], fallback.Scaffolding),
            o.ContainsKey("start") ? WorkCalendar.ParseDate((string?)o["start"]) : fallback.Start);
    }
}
