using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>
/// How a Gantt schedule's bars read — the <c>attrs.gantt</c> members a template writes.
/// When a task's field is set, the bar takes that value's colour. A schedule without
/// <c>attrs.gantt</c> reads as <see cref="None"/>.
/// </summary>
public sealed record GanttSettings(string? ColourBy, IReadOnlyDictionary<string, string> Colours,
    string? GroupBy, IReadOnlyList<string> Columns)
{
    /// <summary>The settings of a schedule that names nothing.</summary>
    public static readonly GanttSettings None =
        new(null, new Dictionary<string, string>(), null, Array.Empty<string>());

    /// <summary>The key under the schedule's attrs — the settings block lives beside the rest.</summary>
    public const string Key = "gantt";

    /// <summary>Most fields in the task grid's side band.</summary>
    public const int MaxColumns = 6;

    /// <summary>
    /// The task field whose value sets each bar's colour — Materials.Code, …
    /// </summary>
    public string? ColourBy { get; init; } = ColourBy;

    /// <summary>Each value's colour, written lowercase as #rrggbb.</summary>
    public IReadOnlyDictionary<string, string> Colours { get; init; } = Colours;

    /// <summary>
    /// A task field to cluster the grid's rows by.
    /// </summary>
    public string? GroupBy { get; init; } = GroupBy;

    /// <summary>
    /// The task fields beside each task on the Gantt — Materials.Description, Materials.Uom,
    /// Materials.Budget…
    /// </summary>
    public IReadOnlyList<string> Columns { get; init; } = Columns;

    /// <summary>
    /// Every task field the settings touch — the colour source, the group and the band — in
    /// the order they make them: <see cref="ColourBy"/>, <see cref="GroupBy"/>, then each
    /// column, each field once.
    /// </summary>
    public IReadOnlyList<string> Fields =>
        new[] { ColourBy, GroupBy }.Concat(Columns).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The settings name no field.</summary>
    public bool IsEmpty => Fields.Count == 0;

    /// <summary>
    /// The schedule's settings — <see cref="None"/> when the block isn't there.
    /// </summary>
    public static GanttSettings Of(Entity? schedule) => Read(schedule?.Attrs[Key]);

    /// <summary>
    /// Blank or whitespace-only strings, and non-string values such as numbers, read as null, which
    /// keeps them out of Fields and ToJson.
    /// </summary>
    private static string? Text(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim().Length > 0
            ? s.Trim() : null;

    /// <summary>
    /// Only the #rrggbb form passes; #rgb, named colours and alpha forms are rejected.
    /// </summary>
    private static bool IsColour(string s) => s.Length == 7 && s[0] == '#'
                                              && s[1..].All(Uri.IsHexDigit);

    /// <summary>
    /// The settings a JSON value holds — anything but an object reads as <see cref="None"/>;
    /// colours that aren't #rrggbb and blank columns drop out.
    /// </summary>
    public static GanttSettings Read(JsonNode? n)
    {
        if (n is not JsonObject o) return None;
        var colours = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are trimmed and compared ignoring case, so "A " and "a" land on one entry and the
        // later one wins; colours are lowercased so ToJson writes one form.
        if (o["colours"] is JsonObject m)
            foreach (var (k, v) in m)
                if (Text(v) is { } s && IsColour(s) && k.Trim().Length > 0)
                    colours[k.Trim()] = s.ToLowerInvariant();
        // Duplicates are dropped ignoring case before the cut to MaxColumns, so six distinct
        // fields survive even when a repeat appears early; a seventh and later distinct field is
        // silently dropped here, while Check rejects it.
        var columns = (o["columns"] as JsonArray ?? [])
            .Select(Text).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxColumns).ToList();
        return new(Text(o["colourBy"]), colours, Text(o["groupBy"]), columns);
    }

    /// <summary>
    /// Reads the settings or says what is written wrong.
    /// </summary>
    public static GanttSettings Check(JsonNode? n)
    {
        // A missing block is allowed and means None, unlike any other non-object value, which
        // throws.
        if (n is null) return None;
        if (n is not JsonObject o)
            throw new CommandException("The Gantt's settings are an object: {colourBy, colours, groupBy, columns}.");
        if (o["columns"] is { } c && c is not JsonArray)
            throw new CommandException("columns is a list of fields.");
        // The count is taken on the raw array, blanks and repeats included, so seven entries fail
        // here even if Read would keep fewer than seven.
        if ((o["columns"] as JsonArray)?.Count > MaxColumns)
            throw new CommandException($"The Gantt shows at most {MaxColumns} columns of fields.");
        if (o["colours"] is { } cc && cc is not JsonObject)
            throw new CommandException("colours is an object: {value: \"#rrggbb\"}.");
        // Every colour must be valid here, whereas Read quietly drops bad ones; a blank key still
        // passes this check and is then dropped by Read.
        foreach (var (k, v) in o["colours"] as JsonObject ?? [])
            if (Text(v) is not { } s || !IsColour(s))
                throw new CommandException($"„{k}”: a colour is written #rrggbb.");
        // Fields are taken from the parsed settings, so formulas are checked only for fields that
        // survive trimming and de-duplication.
        var settings = Read(o);
        foreach (var name in settings.Fields)
        {
            // A field backed by a formula is checked like the grid's own formulas are.
            if (ElementFields.FormulaOf(name) is { } f && !ParamFormulas.IsTemplate(f))
                ParamFormulas.Check(f);
        }
        return settings;
    }


    /// <summary>
    /// The members as the attrs.gantt value — the JsonValue a template writes beside the rest.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // Null members are left out rather than written as null, so Read on the output gives back
        // the same settings.
        if (ColourBy is not null) o["colourBy"] = ColourBy;
        if (Colours.Count > 0)
            o["colours"] = new JsonObject(Colours.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));
        if (GroupBy is not null) o["groupBy"] = GroupBy;
        if (Columns.Count > 0)
            o["columns"] = new JsonArray(Columns.Select(c => (JsonNode?)c).ToArray());
        return o;
    }
}
