using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Platform;
using static Zensaren.Model.Json;

namespace Zensaren.Planning;

/// <summary>
/// Lo que un elemento lleva escrito en sus atributos cuando está ligado:
/// la regla, la parte, lo añadido, lo quitado y las marcas.
/// </summary>
public static class TaskLinkData
{
    /// <summary>Las claves que puede llevar.</summary>
    public static readonly string[] Keys = { "rule", "part", "add", "remove", "marks" };

    /// <summary>Solo está lo que importa: la regla, la parte, añadidos y quitados, y las
    /// marcas de los elementos. <c>null</c> si la tarea no está ligada a nada.</summary>
    public static JsonObject? Of(PlanTask t)
    {
        // Returns null only when the task has no links, no part and no marks; a rule alone does
        // not count as being linked.
        if (!t.Links && t.Part is null && t.Marks.Count == 0) return null;
        var a = new JsonObject();
        if (t.Rule is not null) a["rule"] = t.Rule.ToJson();
        if (t.Part is not null) a["part"] = t.Part;
        // Empty add and remove lists are left out rather than written as empty arrays.
        if (t.Add.Count > 0) a["add"] = new JsonArray(t.Add.Select(x => (JsonNode?)x).ToArray());
        if (t.Remove.Count > 0) a["remove"] = new JsonArray(t.Remove.Select(x => (JsonNode?)x).ToArray());
        if (t.Marks.Count > 0)
            a["marks"] = new JsonObject(t.Marks.Select(kv =>
                KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value.ToJson())));
        return a;
    }

    /// <summary>El texto como objeto, si lleva alguna de las claves; si no, <c>null</c>.</summary>
    public static JsonObject? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var a = JsonNode.Parse(text) as JsonObject;
            // Valid JSON that is not an object, or an object without any of the keys, is treated
            // as no link data.
            return a is not null && Keys.Any(a.ContainsKey) ? a : null;
        }
        catch (JsonException)
        {
            // Malformed text gives null instead of an error.
            return null;
        }
    }

    /// <summary>Copia a los atributos lo que se lee bien de la ligadura; lo que no se
    /// entiende se deja fuera.</summary>
    public static void Write(JsonObject attrs, JsonObject links)
    {
        // An unreadable rule leaves any rule already in the attributes as it was.
        var rule = TaskRule.Read(links["rule"]);
        if (rule is not null) attrs["rule"] = rule.ToJson();
        // A part that fails to parse is skipped, and any existing part stays.
        try
        {
            var part = TaskParts.Parse(links["part"]);
            if (part is not null) attrs["part"] = part;
        }
        catch (CommandException)
        {
        }
        foreach (var key in new[] { "add", "remove" })
        {
            if (links[key] is not JsonArray arr) continue;
            // Non-string entries are dropped and duplicates removed, keeping the order of first
            // appearance.
            var ids = arr.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                .OfType<string>().Distinct().ToList();
            // An empty result does not overwrite the key that is already there.
            if (ids.Count > 0) attrs[key] = new JsonArray(ids.Select(x => (JsonNode?)x).ToArray());
        }
        var marks = ElementMark.ReadAll(links["marks"]);
        if (marks is not null)
            attrs["marks"] = new JsonObject(marks.Select(kv =>
                KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value.ToJson())));
    }
}
