using System.Text.Json.Nodes;

namespace Zensaren.Platform;

public static partial class LibraryMerge
{
    /// <summary>What it is called as a kind, for a dialog that says what changes.</summary>
    public static string Label(string key) => key switch
    {
        "color" => "colour",
        "section" => "section hatch", "plan" => "plan hatch", "elevation" => "elevation hatch",
        "params" => "parameters", "measure" => "measurement", "drawJoints" => "joints",
        "spec" => "configuration",
        _ => key,
    };

    /// <summary>The fields two objects disagree on, each by its label and once.</summary>
    public static List<string> Differs(JsonObject a, JsonObject b, IReadOnlyCollection<string>? ignore = null)
    {
        var d = new List<string>();
        foreach (var key in a.Select(x => x.Key).Union(b.Select(x => x.Key)))
        {
            // Ignored keys are never reported even when they differ.
            if (ignore?.Contains(key) == true) continue;
            var va = a[key]; var vb = b[key];
            // A key missing on one side reads as null, so missing and null count as equal.
            if (va is null && vb is null) continue;
            if (!JsonNode.DeepEquals(va, vb)) d.Add(Label(key));
        }
        // Several keys can share a label, and each label is reported only once.
        return d.Distinct().ToList();
    }

    /// <summary>The rows of an import and how many are new, the same, or in conflict.</summary>
    public static JsonObject Preview(IEnumerable<Row> rows)
    {
        // The rows are enumerated once, so a lazy source is not run again for each count.
        var all = rows.ToList();
        return new JsonObject
        {
            ["rows"] = new JsonArray([.. all.Select(r => (JsonNode)r.ToJson())]),
            ["new"] = all.Count(r => r.Match == Match.New),
            [Same] = all.Count(r => r.Match == Match.Same),
            ["conflicts"] = all.Count(r => r.Conflict),
        };
    }
}
