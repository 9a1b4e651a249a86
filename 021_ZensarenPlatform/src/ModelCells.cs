using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Documents;

namespace Zensaren.Platform;

/// <summary>
/// The formula cells (F28) of the <i>model</i>: <c>el.&lt;field&gt;</c> reads
/// the one element its own cell links (F21), <c>schedule.&lt;name&gt;.…</c>
/// reads a hosted schedule (F23). Read- but not edit-addressable (F29) — they
/// recompute and say in the drawing's own channel what they could not reach.
/// </summary>
public sealed class ModelCells(IQueryContext q)
{
    /// <summary>
    /// Readers, grids and filter results are cached per instance, so a render reads each element,
    /// schedule and filter once, however many cells use it.
    /// </summary>
    readonly Dictionary<string, ElementFields> fields = new();
    readonly Dictionary<string, ScheduleGrid> schedules = new();
    readonly Dictionary<string, List<Entity>> filtered = new();
    /// <summary>
    /// Schedule choices are loaded on first use and then kept for the life of this instance.
    /// </summary>
    List<DocTableChoice> choices;

    /// <summary>A cell name the model reads — the definer's extras.</summary>
    public static bool Reads(string name) =>
        name.StartsWith("el.", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("schedule.", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("filter.", StringComparison.OrdinalIgnoreCase);

    /// <summary>The naming of <i>this</i> grid (F28, F33).</summary>
    public DraftingTables.CellNames For(DraftingTables.Grid g) =>
        (r, c, name, errors) => Read(g, r, c, name, errors);

    // A cell the model cannot give, and why it was not.
    static (bool Known, string Text, XValue? Value) Unknown =>
        (false, null, null);

    /// <summary>
    /// The number is formatted the same way the formula layer formats it, so cells agree.
    /// </summary>
    static (bool, string, XValue?) Number(double n) =>
        (true, Expr.Format(n, null), XValue.Of(n));

    (bool Known, string Text, XValue? Value) Read(
        DraftingTables.Grid g, int r, int c, string name, List<string> errors)
    {
        var dot = name.IndexOf('.');
        // A name needs a head, a dot and something after it; "el." alone is unknown and adds no
        // error.
        if (dot < 0 || dot == name.Length - 1)
            return Unknown;
        // Only the head is case-insensitive; what follows is passed on as written.
        var head = name[..dot].ToLowerInvariant();
        var rest = name[(dot + 1)..];
        var at = DraftingTables.Address(r, c);
        switch (head)
        {
            case "el":
                var link = g.LinkOf(r, c);
                if (link == null)
                {
                    errors.Add(at + ": " + name + ": the cell reads no element (Link elements…).");
                    return Unknown;
                }
                var element = q.Model.Get(link);
                if (element == null)
                {
                    errors.Add(at + ": " + name + ": its element is gone.");
                    return Unknown;
                }
                if (!fields.TryGetValue(link, out var reader))
                    fields[link] = reader = new ElementFields(q, element);
                // A field without a number is carried as text, so it still shows and compares.
                var value = reader.Value(rest);
                return (true, value.Shown, value.Number is double d ? XValue.Of(d) : XValue.Of(value.Shown));
            case "schedule":
                return Schedule(rest, at, errors);
            case "filter":
                return Filter(rest, at, errors);
        }
        return Unknown;
    }

    static string Squash(string s) => TagText.Squash(s);

    /// <summary>The aggregates a field cell accepts (F23).</summary>
    public static readonly string[] Aggregates = ["sum", "average", "min", "max"];

    (bool, string, XValue?) Schedule(string rest, string at, List<string> errors)
    {
        var path = rest.Split('.');
        if (path.Length < 2)
        {
            errors.Add(at + ": schedule." + rest + ": say what of it (count, total.<column>, sum.<column>, a cell).");
            return Unknown;
        }
        // When the host registers no document-table service, the built-in schedule source is used.
        var source = q.Services.Get<IDocumentTables>() ?? new ScheduleSourceTables();
        choices ??= source.Choices(q)
            .Where(x => x.Source.StartsWith("schedule:", StringComparison.Ordinal)).ToList();
        var key = path[0];
        // A schedule matches by source id or by squashed label, and exactly one match is required,
        // so ambiguous names raise an error rather than picking one.
        var named = choices.Where(x =>
            x.Source == "schedule:" + key || Squash(x.Label) == Squash(key)).ToList();
        if (named.Count != 1)
        {
            errors.Add(named.Count == 0
                ? at + ": there is no schedule „" + key + "”."
                : at + ": " + named.Count + " schedules are called „" + key + "”: rename one.");
            return Unknown;
        }
        // A failed read is cached as null too, so it is not tried again in the same render.
        if (!schedules.TryGetValue(named[0].Source, out var grid))
            schedules[named[0].Source] = grid = source.Table(q, named[0].Source);
        if (grid == null)
        {
            errors.Add(at + ": the schedule „" + key + "” does not read.");
            return Unknown;
        }
        var what = path[1].ToLowerInvariant();
        var keys = grid.Keys;
        // Data rows are the ones with a key; a grid without keys counts every row.
        var rows = Enumerable.Range(0, grid.Rows.Count)
            .Where(i => keys == null || i < keys.Count && keys[i] != null).ToList();
        if (what == "count" && path.Length == 2)
            return Number(rows.Count);
        // A two-part path that parses as an address is read as a cell; "count" is handled first,
        // so it never counts as an address.
        if (path.Length == 2 && DraftingTables.Parse(path[1]) is { } address)
        {
            // a coordinate, relative to THIS schedule: row 0 is the header,
            // and a header is as good a coordinate as a value.
            var shown = address.R == 0
                ? address.C < grid.Columns.Count ? grid.Columns[address.C] : null
                : address.R - 1 < grid.Rows.Count && address.C < grid.Rows[address.R - 1].Count
                    ? grid.Rows[address.R - 1][address.C] : null;
            if (shown == null)
            {
                errors.Add(at + ": the schedule „" + key + "” has no cell " + path[1] + ".");
                return Unknown;
            }
            return (true, shown, XValue.Read(shown));
        }
        // total and the aggregates need a column after them.
        if (path.Length < 3 || (what != "total" && !Aggregates.Contains(what)))
        {
            errors.Add(at + ": schedule." + rest
                + ": count, total.<column>, sum|average|min|max.<column> or a cell (B3).");
            return Unknown;
        }
        // The column name may itself contain dots, so the rest of the path is joined back
        // together.
        var col = string.Join('.', path[2..]);
        var ci = ColumnOf(grid.Columns, col);
        if (ci < 0)
        {
            errors.Add(at + ": the schedule „" + key + "” has no column „" + col + "”.");
            return Unknown;
        }
        // the footer row a model-backed schedule carries (a row without a key)
        // is the model's own sum, already in the grid — take it rather than
        // sum a second time (F23)
        if (what == "total" && keys != null)
        {
            var footers = Enumerable.Range(0, grid.Rows.Count)
                .Where(i => !(i < keys.Count && keys[i] != null)).ToList();
            if (footers.Count > 0 && ci < grid.Rows[footers[^1]].Count
                && grid.Rows[footers[^1]][ci] is { Length: > 0 } sum)
                return (true, sum, XValue.Read(sum));
        }
        // Cells that do not read as numbers, and short rows, are skipped instead of counted as
        // zero.
        var nums = rows.Select(i => ci >= grid.Rows[i].Count ? null
            : XValue.Read(grid.Rows[i][ci]).Number).OfType<double>().ToList();
        return Aggregate(what == "total" ? "sum" : what, nums, at + ": schedule." + rest, errors);
    }

    static (bool, string, XValue?) Aggregate(
        string what, List<double> nums, string where, List<string> errors)
    {
        // The sum of nothing is 0; the other aggregates have no value over an empty list.
        if (what != "sum" && nums.Count == 0)
        {
            errors.Add(where + ": no numbers to take the " + what + " of.");
            return Unknown;
        }
        return Number(what switch
        {
            "average" => nums.Average(),
            "min" => nums.Min(),
            "max" => nums.Max(),
            _ => nums.Sum(),
        });
    }

    /// <summary>The column a name refers to: its text, or — a letter or two —
    /// the letter it is.</summary>
    static int ColumnOf(IReadOnlyList<string> columns, string col)
    {
        // relative to the table: the first column by that name, never the
        // first by a sheet address
        var want = TableImport.Norm(col);
        // An empty name matches no header, so it can only resolve as a letter.
        for (int c = 0; c < columns.Count; c++)
            if (TableImport.Norm(columns[c]) == want && want.Length > 0) return c;
        // a letter is a column in any table
        return col.Length is >= 1 and <= 3 && col.All(char.IsLetter)
            && DraftingTables.Parse(col + "1") is { C: var i } && i < columns.Count ? i : -1;
    }

    /// <summary>F32: the aggregates over what a model filter selects — the
    /// number of taken elements, or sum|average|min|max of a field over them.
    /// The definer runs once per render, so each filter enumerates once no
    /// matter how many cells read it.</summary>
    (bool, string, XValue?) Filter(string rest, string at, List<string> errors)
    {
        var path = rest.Split('.');
        if (path.Length < 2)
        {
            errors.Add(at + ": filter." + rest + ": count, or sum|average|min|max.<field>.");
            return Unknown;
        }
        var key = path[0];
        // Filters match by id or by squashed name, and exactly one match is required.
        var named = ViewFilters.All(q.Model)
            .Where(f => f.Id == key || Squash(f.Name) == Squash(key)).ToList();
        if (named.Count != 1)
        {
            errors.Add(named.Count == 0
                ? at + ": there is no filter „" + key + "”."
                : at + ": " + named.Count + " filters are called „" + key + "”: rename one.");
            return Unknown;
        }
        if (!filtered.TryGetValue(named[0].Id, out var taken))
            filtered[named[0].Id] = taken = ViewFilters.Taken(q.Model, named[0]);
        var what = path[1].ToLowerInvariant();
        if (what == "count" && path.Length == 2)
            return Number(taken.Count);
        if (path.Length < 3 || !Aggregates.Contains(what))
        {
            errors.Add(at + ": filter." + rest + ": count, or sum|average|min|max.<field>.");
            return Unknown;
        }
        var field = string.Join('.', path[2..]);
        // Element readers are shared with el. cells through the same cache.
        var nums = taken.Select(e =>
        {
            if (!fields.TryGetValue(e.Id, out var reader))
                reader = fields[e.Id] = new ElementFields(q, e);
            return reader.Value(field).Number;
        }).OfType<double>().ToList();
        return Aggregate(what, nums, at + ": filter." + rest, errors);
    }
}
