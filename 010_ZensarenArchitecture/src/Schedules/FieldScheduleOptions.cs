using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Schedules;

/// <summary>
/// What a field schedule computes: which elements it lists (Filter), how it groups
/// them (GroupBy), which columns it shows (Columns) and whether the
/// table writes its 'Suma' row. The parameters are kept in the schedule entity's
/// attributes under <see cref="Key"/>.
/// </summary>
public sealed record FieldScheduleOptions(
    ElementFilter Filter,
    IReadOnlyList<string> GroupBy,
    IReadOnlyList<FieldColumn> Columns,
    bool Totals = true,
    bool Count = true,
    string? Source = null,
    /// <summary>Whether "Class", "Type" and "Name" are written once per group in a leading column (a section header) — on by default. Off writes them in every row as well.</summary>
    bool GroupColumns = true,
    IReadOnlyList<FieldSort>? Sort = null,
    /// <summary>The fields a 'Subtotal' row is written for, in order — each writes a line of its own before the grand total, whatever column holds the field.</summary>
    IReadOnlyList<string>? Subtotals = null,
    /// <summary>Whether the 'Suma' row is written even on a table nothing numeric is added up on — off drops it where there is nothing to total (while it still counts).</summary>
    bool TotalsAlways = false)
{
    public const string Key = "fields";
    public const int MaxColumns = 64;
    public const int MaxGroups = 8;

    /// <summary>The columns a plain table starts from: what an element is and what it is called.</summary>
    public static readonly FieldColumn[] DefaultColumns =
    [
        new("class", null, "Kind"),
        new("type", null, "Type"),
        new("name", null, "Name"),
    ];

    /// <summary>The sorted fields (empty when there are none).</summary>
    public IReadOnlyList<FieldSort> SortBy => Sort ?? [];

    /// <summary>The subtotal fields.</summary>
    public IReadOnlyList<string> SubtotalsBy => Subtotals ?? [];

    /// <summary>The parameters of a field schedule's entity (empty on any other one).</summary>
    public static FieldScheduleOptions Of(Entity? schedule) => Read(schedule?.Attrs[Key]);

    /// <summary>Pulls an int out of a node — whatever the json carries as int or double — kept to a table's decimals (0..9).</summary>
    private static int? Int(JsonNode? n) =>
        Json.Number(n) is { } d ? (int)Math.Clamp(Math.Round(d), 0, 9) : null;

    /// <summary>Pulls a string out of a node — null on a wrong-typed or empty one.</summary>
    private static string? Text(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim() is { Length: > 0 } t ? t : null;

    /// <summary>Pulls a flag out of a node — the fallback on a wrong-typed one.</summary>
    private static bool Flag(JsonNode? n, bool fallback) =>
        n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    /// <summary>A formula's body — with or without its '&lt;&gt;' (null when there is none).</summary>
    private static string? FormulaBody(string? f) => f is null ? null : ElementFields.FormulaOf(f) ?? (f.Trim() is { Length: > 0 } t ? t : null);

    /// <summary>A column of the table. A column takes a field or a formula; a bare
    /// string is a field, or a formula when written as '&lt;expr&gt;'.</summary>
    private static FieldColumn? Column(JsonNode? n)
    {
        // A bare string keeps its trimmed text as the field name, while FormulaOf is handed the
        // untrimmed string, so a formula is only recognised by what FormulaOf accepts.
        if (n is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim() is { Length: > 0 } t)
            return ElementFields.FormulaOf(s) is { } body ? new FieldColumn(null, body) : new FieldColumn(t);
        if (n is not JsonObject o) return null;
        var formula = FormulaBody(Text(o["formula"]));
        // When a formula is given, any field beside it is dropped: a column holds one or the
        // other, never both.
        var field = formula is null ? Text(o["field"]) : null;
        // A field written as '<expr>' is moved over to the formula, so {field: "<a*b>"} reads the
        // same as {formula: "<a*b>"}.
        if (field is not null && ElementFields.FormulaOf(field) is { } wrapped) { field = null; formula = wrapped; }
        if (field is null && formula is null) return null;
        // The aggregate is matched without regard to case but stored in the spelling of
        // FieldColumn.Aggregates; an unknown one becomes null here rather than failing, and only
        // Check rejects it.
        var agg = Text(o["aggregate"]) is { } a
            ? FieldColumn.Aggregates.FirstOrDefault(x => string.Equals(x, a, StringComparison.OrdinalIgnoreCase))
            : null;
        // Decimals are rounded and clamped to 0..9 by Int, so 2.6 becomes 3 and -1 becomes 0; a
        // bad format or level is dropped to null instead of failing.
        return new FieldColumn(field, formula, Text(o["heading"]), agg, Text(o["unit"]), Int(o["decimals"]),
            Text(o["format"]) is { } f && IsFormat(f) ? f : null,
            Text(o["level"]) is { } lv && Array.IndexOf(FieldColumn.Levels, lv) >= 0 ? lv : null);
    }

    /// <summary>A column's format: a number format written with 0, # and a point (0.00, #.##, 0.###); anything else writes the value as it stands.</summary>
    public static bool IsFormat(string f) => f.Length <= 24 && f.All(c => c is '#' or ',' or '.' or '0')
                                             && f.Count(c => c == '.') <= 1 && f.Contains('0');

    /// <summary>One sort key — a field name (ascending) or {field, desc}.</summary>
    private static FieldSort? SortOf(JsonNode? n)
    {
        if (Text(n) is { } s) return new FieldSort(s);
        if (n is not JsonObject o || Text(o["field"]) is not { } f) return null;
        return new FieldSort(f, Flag(o["desc"], false));
    }

    /// <summary>The fields of an array — its strings, each once — kept to a schedule's limits.</summary>
    private static List<string> Fields(JsonNode? n) => (n as JsonArray ?? [])
        .Select(Text).OfType<string>()
        .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxGroups).ToList();

    /// <summary>The columns and the grouping of a node — defaults on anything unreadable (a schedule offers a node before its author filled it in).</summary>
    public static FieldScheduleOptions Read(JsonNode? n)
    {
        if (n is not JsonObject o)
            return new FieldScheduleOptions(null, [], DefaultColumns);
        var group = Fields(o["groupBy"]);
        // Unreadable columns are skipped rather than failing, and an empty result falls back to
        // DefaultColumns, so a table always has at least one column.
        var columns = (o["columns"] as JsonArray ?? []).Select(Column).OfType<FieldColumn>().Take(MaxColumns).ToList();
        var sort = (o["sort"] as JsonArray ?? []).Select(SortOf).OfType<FieldSort>().Take(MaxGroups).ToList();
        var subtotals = Fields(o["subtotals"]);
        // "always" in totals both forces the 'Suma' row and turns Totals on; Flag alone would read
        // that string as a wrong-typed flag and fall back to true, so TotalsAlways would be lost.
        var describe = Text(o["totals"]) is { } tot && tot.Equals("always", StringComparison.OrdinalIgnoreCase);
        return new FieldScheduleOptions(ElementFilter.Read(o["filter"]),
            group, columns is { Count: > 0 } ? columns : DefaultColumns,
            describe || Flag(o["totals"], true), Flag(o["count"], true),
            Text(o["source"]), Flag(o["groupColumns"], true),
            sort is { Count: > 0 } ? sort : null, subtotals is { Count: > 0 } ? subtotals : null, describe);
    }

    /// <summary>Checks a node as field schedule options (the node editor's save): an object, with a filter, group columns and columns the way the file reads them.</summary>
    public static FieldScheduleOptions Check(JsonNode? n)
    {
        // A null node is accepted as the defaults, while any other non-object fails; Read gives
        // the same defaults for both.
        if (n is null) return new FieldScheduleOptions(null, [], DefaultColumns);
        if (n is not JsonObject o)
            throw new CommandException("A field schedule's options are an object: {filter, groupBy, columns, totals}.");
        ElementFilter.Check(o["filter"]);
        if (o["groupBy"] is { } g && g is not JsonArray) throw new CommandException("groupBy is a list of fields.");
        if ((o["groupBy"] as JsonArray)?.Count > MaxGroups)
            throw new CommandException($"A schedule groups by at most {MaxGroups} fields.");
        foreach (var key in new[] { "sort", "subtotals" })
        {
            if (o[key] is { } l && l is not JsonArray) throw new CommandException(key + " is a list of fields.");
            if ((o[key] as JsonArray)?.Count > MaxGroups) throw new CommandException($"A schedule takes at most {MaxGroups} fields in {key}.");
        }
        // A numeric or wrong-typed totals value fails here, although Read would silently fall back
        // to true for it.
        if (o["totals"] is JsonValue tv && !tv.TryGetValue<bool>(out _)
            && !string.Equals(Text(tv), "always", StringComparison.OrdinalIgnoreCase))
            throw new CommandException("totals is true, false or \"always\".");
        // A present source that is empty, blank or not a string is rejected rather than read as no
        // source.
        if (o["source"] is not null && Text(o["source"]) is null)
            throw new CommandException("source names the parts a schedule lists (timber, plants…).");
        var columns = o["columns"] as JsonArray ?? [];
        if (o["columns"] is { } c && c is not JsonArray) throw new CommandException("columns is a list: [{field | formula, heading, aggregate, unit, decimals}].");
        if (columns.Count > MaxColumns) throw new CommandException($"A schedule has at most {MaxColumns} columns.");
        foreach (var item in columns)
        {
            // Column returns null for anything that is neither a non-blank string nor an object
            // with a field or formula, so each such item fails here instead of being skipped as it
            // is in Read.
            if (Column(item) is not { } col) throw new CommandException("A column reads a field or a formula: {field} or {formula}.");
            if (item is JsonObject co && Text(co["aggregate"]) is { } a
                && !FieldColumn.Aggregates.Contains(a, StringComparer.OrdinalIgnoreCase))
                throw new CommandException($"„{a}”: a column adds up by {string.Join(", ", FieldColumn.Aggregates)}.");
            // Template formulas are left to their own handling and are not parsed by
            // ParamFormulas.Check.
            if (col.Formula is not null && !ParamFormulas.IsTemplate(col.Formula)) ParamFormulas.Check(col.Formula);
            if (item is JsonObject cf && Text(cf["format"]) is { } fmt && !IsFormat(fmt))
                throw new CommandException($"„{fmt}”: a column's format is written with 0, # and a point (0.00, 0.##).");
            if (item is JsonObject cl && Text(cl["level"]) is { } lv && Array.IndexOf(FieldColumn.Levels, lv) < 0)
                throw new CommandException($"„{lv}”: a level column is written as the project's (project), relative, absolute or both.");
        }
        // a group field written as a formula is checked as one
        foreach (var item in o["groupBy"] as JsonArray ?? [])
            if (ElementFields.FormulaOf(Text(item) ?? "") is { } f) ParamFormulas.Check(f);
        // The result comes from Read, so the saved options have the same defaults and limits as a
        // file read back later.
        return Read(o);
    }

    /// <summary>Checks this schedule's source against the parts a run lists — an unknown source fails as the task asks, not as
    /// a schedule that is silently empty.</summary>
    public FieldScheduleOptions CheckSource(IServices services)
    {
        // The comparison is ordinal and case-sensitive, unlike the field and aggregate matching.
        if (Source is not null && !services.All<IPartSource>().Any(p => p.Source == Source))
            throw new CommandException($"This edition has no parts „{Source}” to list (they come with the module that makes them).");
        return this;
    }

    /// <summary>
    /// Only values that differ from the defaults are written, apart from columns, so Read of this
    /// output gives back the same options.
    /// </summary>
    public JsonObject ToJson()
    {
        JsonObject o = new();
        if (Source is not null) o["source"] = Source;
        if (Filter is { IsEmpty: false }) o["filter"] = Filter.ToJson();
        if (GroupBy.Count > 0) o["groupBy"] = new JsonArray(GroupBy.Select(x => (JsonNode?)x).ToArray());
        o["columns"] = new JsonArray(Columns.Select(c => (JsonNode?)c.ToJson()).ToArray());
        if (!GroupColumns) o["groupColumns"] = false;
        if (SortBy.Count > 0) o["sort"] = new JsonArray(SortBy.Select(x => (JsonNode?)x.ToJson()).ToArray());
        if (SubtotalsBy.Count > 0) o["subtotals"] = new JsonArray(SubtotalsBy.Select(x => (JsonNode?)x).ToArray());
        // "always" already implies Totals, so false is only written when neither holds.
        if (TotalsAlways) o["totals"] = "always";
        else if (!Totals) o["totals"] = false;
        if (!Count) o["count"] = false;
        return o;
    }
}
