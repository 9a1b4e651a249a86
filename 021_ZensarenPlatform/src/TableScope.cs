using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Geometry;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Platform;

namespace Zensaren.Platform;

/// <summary>
/// Several <c>table</c> formulas in one model share their results: one table asking
/// for „table.spaces.F12” works the numbers out once. Built for one recomputation
/// and thrown away with it, so nothing stale outlives the pass.
/// </summary>
public sealed partial class TableScope
{
    /// <summary>
    /// References are matched against this prefix case-insensitively, so „TABLE.spaces.F12” is a
    /// reference too.
    /// </summary>
    public const string Prefix = "table.";

    // A table that reads another makes it, even another that reads it back;
    // every cell being asked for which is one of the cells this pass is itself
    // computing is broken, not deep.
    internal HashSet<(string id, int row, int col)> Busy { get; } = [];

    /// <summary>
    /// The view every table name is looked up in; each table found is cached by its id.
    /// </summary>
    private readonly IModelView model;
    private readonly Func<Entity, Func<string, (bool, string)>>? outerFor;
    private readonly Func<DraftingTables.Grid, DraftingTables.CellNames>? modelFor;
    private readonly Dictionary<string, DraftingTables.Values> made = new();

    public TableScope(IModelView m, Func<Entity, Func<string, (bool, string)>>? outerFor = null, Func<DraftingTables.Grid, DraftingTables.CellNames>? modelFor = null)
    { model = m; this.outerFor = outerFor; this.modelFor = modelFor; }

    public IModelView Model => model;

    /// <summary>
    /// A name is a letter or underscore then up to 63 letters, digits or underscores, 64 characters
    /// at most.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{0,63}$")]
    private static partial Regex Word();

    public static bool IsName(string? name) => name is not null && Word().IsMatch(name);

    /// <summary>A cell is named <c>table.schedule.F12</c> — three names.</summary>
    public static bool IsRef(string? name) => Split(name) is not null;

    /// <summary>
    /// Splits „table.spaces.F12” into („spaces”, „F12”); null when the prefix, the table name or
    /// the cell is missing or the table name is not a name.
    /// </summary>
    public static (string table, string cell)? Split(string? name)
    {
        if (name is null || !name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
        // The search starts after the prefix, so the dot found is the one ending the table name.
        var dot = name.IndexOf('.', Prefix.Length);
        if (dot < 0) return null;
        var t = name[Prefix.Length..dot];
        // The cell is everything after its own dot, so „table.legend.A1.B2” keeps
        // „A1.B2” as its cell, and a name with nothing after that dot is not a cell.
        return IsName(t) && dot + 1 < name.Length ? (t, name[(dot + 1)..]) : null;
    }

    /// <summary>Every table annotation in the model.</summary>
    public static IEnumerable<Entity> Tables(IModelView m)
        => m.OfClass("IfcAnnotation").Where(e => e.PredefinedType == "TABLE");

    /// <summary>
    /// Returns the table with that name, ignoring case; when several share it, the one in the
    /// asking element's view wins, and otherwise why is set and the result is null.
    /// </summary>
    public static Entity? Find(IModelView m, string name, Entity? from, out string? why)
    {
        why = null;
        var all = Tables(m).Where(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        // One table of that name is the common case and needs no view to tell them apart.
        if (all.Count == 1) return all[0];
        if (all.Count == 0) { why = $"there is no table „{name}”"; return null; }
        var v = from?.Str("viewId");
        // With no asking element or no view id, nothing narrows the choice and a duplicate name is
        // refused.
        var here = v is null ? [] : all.Where(e => e.Str("viewId") == v).ToList();
        if (here.Count == 1) return here[0];
        why = $"{all.Count} tables are called „{name}”: rename one";
        return null;
    }

    /// <summary>
    /// Each table's values are built once per scope and reused, so a table read from many formulas
    /// is computed once.
    /// </summary>
    public DraftingTables.Values Of(Entity table)
    {
        // Checked before building, so a table reached again while it is still being made gets the
        // same values object back.
        if (made.TryGetValue(table.Id, out var hit)) return hit;
        var g = DraftingTables.Read(table);
        return made[table.Id] = new DraftingTables.Values(g, outerFor?.Invoke(table), this, table, null, modelFor?.Invoke(g));
    }

    /// <summary>
    /// The value of one cell of another table, and how it is shown. Null when the
    /// reference is not a cell of a table, there is no such table or cell, or the
    /// read comes back into itself — the last three after saying why into
    /// <paramref name="errors"/>.
    /// </summary>
    internal (string Text, XValue Value)? Cell(Entity? from, string reference, List<string> errors)
    {
        // A reference that is not shaped like a cell of a table adds no error; the caller treats
        // it as some other name.
        if (Split(reference) is not (var name, var at)) return null;
        if (DraftingTables.Parse(at) is not (var row, var col)) { errors.Add(reference + ": „" + at + "” is not a cell."); return null; }
        var table = Find(model, name, from, out var why);
        if (table is null) { errors.Add(reference + ": " + why + "."); return null; }
        var v = Of(table);
        // A cell still being computed in this pass means the read has come round to itself.
        if (v.Busy(row, col))
        {
            errors.Add(reference + " reads back into the cell asking for it.");
            // That cycle may have none of its own — asking through another table's
            // values is what led here — and would then be silent; promote it into
            // the table being read, or it is swallowed.
            if (!ReferenceEquals(v.Errors, errors)) v.Errors.Add(DraftingTables.Address(row, col) + " reads back into itself through another table.");
            return null;
        }
        // A null local value has already been reported by the table's own values.
        if (v.Local(row, col, reference) is not { } value) return null;
        return (v.Shown(row, col), value);
    }

    /// <summary>
    /// The values of a rectangle of cells of one table. Null when the two ends do
    /// not name a range of one table or the table is not found — the last two after
    /// saying why into <paramref name="errors"/>.
    /// </summary>
    internal IReadOnlyList<XValue>? Range(Entity? from, string first, string last, List<string> errors)
    {
        // Only the first end must carry the prefix; the second may be a bare cell, as in
        // „table.a.A1:B3”, or a full reference to the same table.
        if (Split(first) is not (var name, var a)) return null;
        // A second end naming another table gives null and is refused as a range of one table.
        var end = Split(last) is (var t2, var b)
            ? (string.Equals(t2, name, StringComparison.OrdinalIgnoreCase) ? b : null)
            : last;
        if (end is null || DraftingTables.ParseRange(a + ":" + end) is not { } range)
        { errors.Add(first + ":" + last + " is not a range of one table."); return null; }
        var table = Find(model, name, from, out var why);
        if (table is null) { errors.Add(first + ":" + last + ": " + why + "."); return null; }
        // The prefix and table name are passed so cells inside the range can be reported under
        // their full reference.
        return Of(table).Cells(range, Prefix + name + ".");
    }
}
