using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>The planner's own columns and the view of a whole subtree that sit beside the document's
/// elements: <c>task.name</c> and friends, the mixed/empty rule, the colour scheme, and the
/// <c>querytaskfields</c> command.</summary>
///
/// <remarks>A task's own name, kind and notes are the task row's; wbs, level and parent its place
/// in the outline. Any other field is read from the document elements linked under the task
/// (see <see cref="TaskElements"/>).
///
/// The rule: a task's value for a field is its own when the field is a task column; otherwise the
/// trimmed values of the linked elements that carry it, compared case-insensitively. One distinct
/// value makes it plain, several make it mixed, none leaves it undefined.</remarks>
public static class TaskFields
{
    /// <summary>The task-own column prefix: <c>task.name</c> is the task's name, <c>task.kind</c> its
    /// kind, <c>task.notes</c> its notes.</summary>
    public const string TaskPrefix = "task.";

    /// <summary>One task's value for a field: its own column for <c>task.</c> fields, else the values
    /// of the elements linked under it, counted per distinct value.</summary>
    public static TaskFieldValue Of(Plan p, IModelView m, TaskElements links, string taskId, string field)
    {
        if (field.StartsWith(TaskPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var own = Own(p, m, taskId, field[TaskPrefix.Length..]);
            // An empty own column is treated like a missing one, reported with one blank so it
            // reads the same as an element-based field nobody filled in.
            return own is null or { Length: 0 }
                ? new TaskFieldValue(null, false, Array.Empty<(string, int)>(), 0, 1)
                : new TaskFieldValue(own, false, new[] { (own, 1) }, 1, 0);
        }

        // Both maps compare case-insensitively, so "Done" and "done" count as one value, shown in
        // the casing of the first record seen.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var numbers = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        int records = 0, blank = 0;
        foreach (var id in links.Under(taskId))
        {
            var fv = links.Field(id, field);
            // A linked element without the column counts as blank, not as a record; blanks are
            // reported alongside values but never make a task mixed.
            if (!fv.Exists) { blank++; continue; }   // a record without the column
            records++;
            var v = fv.Shown.Trim();
            counts[v] = counts.GetValueOrDefault(v) + 1;
            // TryAdd keeps the first record's number for a value, so " 5" and "5" share one key
            // after trimming but take the number of whichever record came first.
            numbers.TryAdd(v, fv.Number);            // kept once per distinct value, not per record
        }
        // With no records the task is undefined rather than an empty string, and the blank count
        // still tells how many linked elements lacked the field.
        if (records == 0)
            return new TaskFieldValue(null, false, Array.Empty<(string, int)>(), 0, blank);
        // Numeric order is used only when every distinct value parsed as a number; one text value
        // among numbers switches the whole list to natural order, so "2" sorts before "10" either
        // way.
        var values = counts.Keys.Any(k => numbers[k] == null)
            ? counts.OrderBy(kv => kv.Key, Natural).Select(kv => (kv.Key, kv.Value)).ToList()   // text: natural order
            : counts.OrderBy(kv => numbers[kv.Key]).Select(kv => (kv.Key, kv.Value)).ToList();   // numbers: numeric order
        // Two or more distinct values give a mixed value whose text joins them in the sorted
        // order, for example "high, low"; it is display text and never matches a legend entry.
        return values.Count == 1
            ? new TaskFieldValue(values[0].Item1, false, values, records, blank)
            : new TaskFieldValue(string.Join(", ", values.Select(v => v.Item1)), true, values, records, blank);
    }

    /// <summary>A task's own values — name, wbs, level, parent, kind and notes; any other key is the
    /// task element's own prop of that name as shown, or <c>null</c>.</summary>
    static string Own(Plan p, IModelView m, string taskId, string key) => key.ToLowerInvariant() switch
    {
        "name" => p.ById.TryGetValue(taskId, out var t) ? t.Name : null,
        "wbs" => p.Wbs.GetValueOrDefault(taskId),
        "level" => p.Level.TryGetValue(taskId, out var d) ? d.ToString(CultureInfo.InvariantCulture) : null,
        "parent" => (p.ById.TryGetValue(taskId, out var row) ? row.Parent : null) is { } par && p.ById.TryGetValue(par, out var pt) ? pt.Name : null,
        "kind" => p.ById.TryGetValue(taskId, out var k) ? k.Kind : null,
        "notes" => p.ById.TryGetValue(taskId, out var n) ? n.Notes : null,
        _ => m.Get(taskId) is { } el
             && el.Attrs.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value is JsonValue v
            ? (v.TryGetValue(out string s) ? s : Zensaren.Model.Json.Number(v) is { } num ? num.ToString("0.###", CultureInfo.InvariantCulture) : v.ToJsonString())
            : null   // any other column is the task element's own PROP of that name
    };

    /// <summary>The palette the colour scheme cycles through, in order.</summary>
    public static readonly string[] Palette =
    {
        "#4e79a7", "#f28e2b", "#59a14f", "#e15759", "#76b7b2", "#edc948",
        "#b07aa1", "#ff9da7", "#9c755f", "#86bc86", "#d4a6c8", "#5f9ed1",
    };

    /// <summary>
    /// NumericOrdering compares digit runs as numbers, so "Task 9" sorts before "Task 10";
    /// IgnoreCase keeps the order consistent with the case-insensitive keys.
    /// </summary>
    static readonly StringComparer Natural = StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);

    /// <summary>The colour scheme summary over values — the legend in value order (numeric when all
    /// values are numbers, else natural / NumericOrdering) paired with their colours (the persisted
    /// <see cref="GanttSettings.Colours"/> entry, else the palette in order): one
    /// <c>(value, colour, records)</c> per distinct value across <c>values</c>.</summary>
    public static List<(string Value, string Colour, int Records)> Legend(
        GanttSettings s, IEnumerable<TaskFieldValue> values)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in values)
            if (v is { Value: { } x, Mixed: false })    // mixed notes and blanks aren't values in their own right
                counts[x] = counts.GetValueOrDefault(x) + 1;
        // Uses the strict number test here rather than the elements' own numbers, so legend order
        // can differ from the order inside a single task's mixed list.
        var ordered = counts.Keys.All(k => FieldValue.StrictNumber(k) != null)
            ? counts.Keys.OrderBy(k => FieldValue.StrictNumber(k)).ToList()
            : counts.Keys.Order(Natural).ToList();
        var legend = new List<(string, string, int)>();
        // The palette index advances only for values without a persisted colour, so saved colours
        // never shift the automatic ones; after twelve values the palette repeats.
        var colour = 0;
        foreach (var value in ordered)
            legend.Add((value, s.Colours.TryGetValue(value, out var c) ? c : Palette[colour++ % Palette.Length], counts[value]));
        return legend;
    }

    /// <summary>The legend colour of one task's value: its colour when <c>Value</c> is among
    /// <c>legend</c>'s values (case-insensitively), the mixed colour when the value is mixed, and
    /// <c>null</c> when <c>Value</c> is empty or matches none.</summary>
    public static string ColourOf(
        TaskFieldValue v, IReadOnlyList<(string Value, string Colour, int Records)> legend)
        => v.Value switch
        {
            null => null,
            _ when v.Mixed => MixedColour,
            _ => legend.FirstOrDefault(l => string.Equals(l.Value, v.Value, StringComparison.OrdinalIgnoreCase)).Colour,
        };

    /// <summary>The shared mixed colour.</summary>
    public const string MixedColour = "#9aa3ad";

    /// <summary>Every task's values for the named fields — the one computation behind the renderer's
    /// `@field` cells and <see cref="Query"/>. Keyed task id → field → value, fields compared
    /// case-insensitively. <paramref name="tasks"/> restricts it to a list of ids (an id absent from
    /// <paramref name="p"/> gets no entry); <c>null</c> takes every task in document order.</summary>
    public static Dictionary<string, Dictionary<string, TaskFieldValue>> All(
        Plan p, IModelView m, TaskElements links, IReadOnlyList<string> fields, IEnumerable<string> tasks = null)
    {
        var result = new Dictionary<string, Dictionary<string, TaskFieldValue>>();
        // A null task list means every row in document order; listed ids keep the caller's order,
        // and an id listed twice is computed again and overwrites its entry.
        foreach (var id in tasks ?? p.Rows.Select(t => t.Id))
            if (p.ById.ContainsKey(id))
                result[id] = fields.ToDictionary(f => f, f => Of(p, m, links, id, f), StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>The <c>querytaskfields</c> command — <c>{"fields":[…],"tasks":[…]?}</c> → one entry per
    /// task (in document order; <c>tasks</c> restricts)
    /// <c>{"id":…,"fields":{field:…}}</c>.</summary>
    public static JsonObject Query(IQueryContext q, JsonObject a)
    {
        // Field names are trimmed, blank and non-string entries dropped, and duplicates removed
        // ignoring case, so the cap of 32 applies to distinct fields.
        var wanted = a["fields"] is JsonArray fields ? fields.Select(x => ((string)x)?.Trim()).OfType<string>().Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList() : new();
        if (wanted.Count == 0)
            throw new CommandException("Which fields?");
        if (wanted.Count > 32)
            throw new CommandException("At most 32 fields at once.");
        var p = PlanningModule.ReadResolved(q, out var links);
        // restrict to the listed tasks when given, else every task in document order
        var taskList = a["tasks"] is JsonArray ts ? ts.Select(x => (string)x).OfType<string>().ToList() : null;
        var values = All(p, q.Model, links, wanted, taskList);
        return new JsonObject
        {
            ["tasks"] = new JsonArray(values.Select(kv => new JsonObject
            {
                ["id"] = kv.Key,
                ["fields"] = new JsonObject(kv.Value.Select(f => KeyValuePair.Create(f.Key, (JsonNode)f.Value.ToJson()))),
            }).ToArray()),
        };
    }
}
