using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Graphs;

/// <summary>Values flowing on graph wires: number, bool, string, Vec3, or polyline.</summary>
public static class Values
{
    /// <summary>Convert a value to JSON for the output argument (NC form).</summary>
    public static JsonNode? ToArg(object? v) => v switch
    {
        null => null,
        double d => JsonValue.Create(d),
        int i => JsonValue.Create(i),
        bool b => JsonValue.Create(b),
        string s => JsonValue.Create(s),
        Vec3 p when p.Z != 0 => new JsonArray(JsonValue.Create(p.X)!, JsonValue.Create(p.Y)!, JsonValue.Create(p.Z)!),
        Vec3 p => new JsonArray(JsonValue.Create(p.X)!, JsonValue.Create(p.Y)!),
        Polyline pl => new JsonArray(pl.Points.Select(p => ToArg(p)).ToArray()),
        List<object?> list => new JsonArray(list.Select(ToArg).ToArray()),
        JsonNode node => node.DeepClone(),
        _ => JsonValue.Create(v.ToString()),
    };

    /// <summary>Convert a value to JSON for display in the monitor (markup form).</summary>
    public static JsonNode? ToDisplay(object? v, int most = 100)
    {
        // Points, polylines, lists and documents get a display form; everything else falls back to
        // the output form.
        switch (v)
        {
            case Vec3 p:
                // Display always writes all three coordinates, unlike ToArg, which drops Z when it
                // is 0.
                return new JsonObject { ["$pt"] = new JsonArray(R(p.X), R(p.Y), R(p.Z)) };
            case Polyline pl:
                // Only the first most points are shown, and the polyline carries no count of the
                // dropped ones.
                return new JsonObject
                {
                    ["$line"] = new JsonArray(pl.Points.Take(most).Select(p => (JsonNode)new JsonArray(R(p.X), R(p.Y), R(p.Z))).ToArray()),
                    ["closed"] = pl.Closed,
                };
            case List<object?> list:
                return Cut(list, most);
            case JsonNode node:
                // A large document is shown cut instead of being copied for a monitor line.
                return node.ToJsonString().Length > MarkupLimit ? JsonValue.Create("{…}") : node.DeepClone();
        }
        return ToArg(v);
    }

    /// <summary>A document longer than this is not copied for a monitor line: it costs one serialisation and is shown cut.</summary>
    private const int MarkupLimit = 4000;

    private static JsonArray Cut(List<object?> list, int most)
    {
        // The same limit applies at every depth, so each nested list is cut to most items as well.
        var head = new JsonArray(list.Take(most).Select(x => ToDisplay(x, most)).ToArray());
        if (list.Count > most)
        {
            // Records how many items were left out, e.g. 250 items with most = 100 show 100 and
            // then {"$more": 150}.
            head.Add(new JsonObject { ["$more"] = list.Count - most });
        }
        return head;
    }

    /// <summary>Round to six decimals for display.</summary>
    private static double R(double x) => Math.Round(x, 6);

    /// <summary>Restore an engine value from its JSON form: values are arguments and come back as NC objects.</summary>
    public static object? FromJson(JsonNode? n) => n switch
    {
        null => null,
        JsonArray a => a.Select(FromJson).ToList(),
        JsonValue v when Model.Json.Number(v) is { } d && v.GetValueKind() == JsonValueKind.Number => d,
        JsonValue v when v.TryGetValue(out bool b) => b,
        JsonValue v when v.TryGetValue(out string? s) => s,
        _ => n.DeepClone(),
    };

    /// <summary>Restore a value from the stored parameter form: constants here are bare JSON, and an array is either a list or a point.</summary>
    public static object? FromConstant(JsonNode? n) => n is JsonObject o && o["$pt"] is JsonArray pt ? Point(pt) : FromJson(n);

    /// <summary>
    /// A missing or non-numeric coordinate becomes 0, so a two-item array reads as a point with Z =
    /// 0.
    /// </summary>
    private static Vec3 Point(JsonArray a) => new(Model.Json.Number(a.ElementAtOrDefault(0)) ?? 0, Model.Json.Number(a.ElementAtOrDefault(1)) ?? 0, Model.Json.Number(a.ElementAtOrDefault(2)) ?? 0);

    /// <summary>Read a number.</summary>
    public static double Number(object? v, string what) => v switch
    {
        double d => d,
        int i => i,
        bool b => b ? 1 : 0,
        string s when Numbers.Parse(s) is { } x => x,
        JsonNode n when Model.Json.Number(n) is { } x => x,
        null => throw new CommandException($"{what}: a number is missing."),
        _ => throw new CommandException($"{what}: {Describe(v)} is not a number."),
    };

    /// <summary>
    /// Only null takes the fallback; a value that is present but not a number still throws.
    /// </summary>
    public static double Number(object? v, string what, double fallback) => v is null ? fallback : Number(v, what);

    /// <summary>
    /// Rounds the number with Math.Round before the cast, so 2.5 becomes 2 under its default
    /// midpoint rule.
    /// </summary>
    public static int Integer(object? v, string what, int fallback) => v is null ? fallback : (int)Math.Round(Number(v, what));

    /// <summary>
    /// Numbers use the invariant culture so the decimal separator never follows the machine's
    /// locale.
    /// </summary>
    public static string Text(object? v) => v switch
    {
        null => "",
        string s => s,
        double d => d.ToString("0.######", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        Vec3 p => $"({p.X.ToString("0.###", CultureInfo.InvariantCulture)}, {p.Y.ToString("0.###", CultureInfo.InvariantCulture)}, {p.Z.ToString("0.###", CultureInfo.InvariantCulture)})",
        List<object?> list => string.Join(", ", list.Select(Text)),
        JsonNode node => node.ToJsonString(),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// Any value not matched here, such as a point or a list, counts as true, even an empty list.
    /// </summary>
    public static bool Bool(object? v) => v switch
    {
        null => false,
        bool b => b,
        double d => d != 0,
        string s => s is "true" or "1" or "yes",
        _ => true,
    };

    /// <summary>Read a point.</summary>
    public static Vec3 Point(object? v, string what) => v switch
    {
        Vec3 p => p,
        List<object?> { Count: 2 or 3 } xs when xs.All(x => x is double) => new Vec3((double)xs[0]!, (double)xs[1]!, xs.Count > 2 ? (double)xs[2]! : 0),
        JsonArray a when a.Count is 2 or 3 => Point(a),
        JsonObject o when o["$pt"] is JsonArray pt => Point(pt),
        null => throw new CommandException($"{what}: a point is missing."),
        _ => throw new CommandException($"{what}: {Describe(v)} is not a point."),
    };

    /// <summary>
    /// A single value is wrapped in a one-item list and an existing list is returned as is, not
    /// copied.
    /// </summary>
    public static List<object?> List(object? v) => v switch
    {
        null => [],
        List<object?> list => list,
        _ => [v],
    };

    /// <summary>
    /// Strings longer than 40 characters are cut to keep error messages short.
    /// </summary>
    public static string Describe(object? v) => v switch
    {
        null => "nothing",
        string s => "„" + (s.Length > 40 ? s[..40] + "…" : s) + "”",
        List<object?> l => $"a list of {l.Count}",
        Vec3 => "a point",
        Polyline => "a polyline",
        JsonObject => "an object",
        _ => Text(v),
    };

    /// <summary>How many written forms this value folds to: a list counts itself and its items.</summary>
    public static int Size(object? v) => v is List<object?> xs ? xs.Sum(Size) + 1 : 1;
}
