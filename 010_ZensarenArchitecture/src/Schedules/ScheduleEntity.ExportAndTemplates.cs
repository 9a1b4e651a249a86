using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Export;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Documents;

namespace Zensaren.Architecture.Schedules;

/// <summary>
/// The schedule sheet content: one <c>ZensarenSchedule</c> entity.
/// </summary>
public sealed partial class ScheduleEntity : ISheetContent, IDocumentTables
{
    /// <summary>The schedule as a titled grid: a source-backed schedule's
    /// own grid (its closing total row keyed when the live grid has one),
    /// otherwise the evaluated header + data rows under the schedule's
    /// name.</summary>
    private static ScheduleGrid DocumentGrid(IQueryContext q, Entity s)
    {
        var source = Source(q.Services, s.Str("kind"));
        if (source is not null)
        {
            var live = source.Grid(q, s);
            var grid = SourceGrid(q, s, source).ToGrid();
            var keys = live.Keys;
            // The closing row is keyed as a total only when the live grid carries one key per row
            // and its last key is null; the rebuilt grid then gets empty keys for every row but a
            // null on its last, e.g. 5 rows give four "" keys and one null.
            var totalled = keys is { Count: > 0 } && keys.Count == live.Rows.Count && keys[keys.Count - 1] is null && grid.Rows.Count > 0;
            // With no total detected, Keys stays null so the grid carries no per-row keys at all.
            return grid with { Keys = totalled ? [.. Enumerable.Repeat("", grid.Rows.Count - 1), null] : null };
        }
        var rows = Grid(s, Data(q, s)).Select(r => (IReadOnlyList<string>)r.ToList()).ToList();
        // The first evaluated row is always the header, so the data rows start after it.
        return new ScheduleGrid(s.Name, rows[0], rows.Skip(1).ToList(), null);
    }

    /// <summary>The evaluated header + padded data rows as CSV text.</summary>
    private static string Csv(IEnumerable<IEnumerable<string>> lines)
        => string.Concat(lines.Select(l => CsvText.Line(l) + "\n"));

    /// <summary>The schedule as CSV — header row then one row per entry
    /// with resolved level columns.</summary>
    public static string ToCsv(Entity s, ScheduleData data) => Csv(Grid(s, data));

    /// <summary>The schedule as one xlsx workbook: one sheet
    /// per table from <see cref="Tables"/>, each its <see cref="Grid"/>.</summary>
    public static byte[] ToXlsx(Entity s, ScheduleData data) => XlsxWriter.Write(Tables(s, data)
        .Select(t => (t.Title, (IReadOnlyList<IReadOnlyList<string>>)Grid(s, t.Data).Select(r => (IReadOnlyList<string>)r.ToList()).ToList())).ToList());

    /// <summary>The schedule as evaluated header + data rows — one shared
    /// value for <see cref="ToCsv"/> and <see cref="ToXlsx"/>
    /// and the sheet grid: the lintel row set when every entry is a
    /// lintel, otherwise the joinery column set.</summary>
    private static List<IEnumerable<string>> Grid(Entity s, ScheduleData data)
    {
        var table = ScheduleTable.Of(s);
        var rows = ScheduleLayout.Sort(data.Entries, table.Sort);
        // An empty entry list never takes the lintel layout, since All would be true on no
        // entries; it falls back to the joinery columns.
        if (data.Entries.Count > 0 && data.Entries.All(e => e.Kind == "lintel"))
        {
            var lintelRows = ScheduleLayout.Rows(data, table);
            // In the lintel layout each configured lintel row becomes a column, headed by its
            // label, after the mark.
            List<IEnumerable<string>> lintelOut = [new List<string> { "Mark" }.Concat(lintelRows.Select(r => r.Label))];
            lintelOut.AddRange(rows.Select(e => (IEnumerable<string>)new List<string> { e.Mark }.Concat(lintelRows.Select(r => r.Value(e)))));
            return lintelOut;
        }
        // Sizes are stored in metres and shown as whole millimetres with invariant digits, e.g.
        // 0.9105 becomes "911".
        var mm = (double u) => Math.Round(u * 1000).ToString(CultureInfo.InvariantCulture);
        List<string> header = ["Mark", "Name", "Width (mm)", "Height (mm)", "Opening", "Sill", .. data.Levels];
        var paramRows = ScheduleLayout.ParamRows(data);
        // Parameter rows carry a six-character prefix that is cut off for the header text.
        header.AddRange(["Total", "U", "Fire", .. paramRows.Select(p => p[6..]),
            .. table.CustomRows.Select(c => c.Label)]);
        // The operation column reuses the layout's "operation" row by running the table with only
        // that row; with none it prints empty.
        var operation = ScheduleLayout.Rows(data, table with { Rows = ["operation"] }).FirstOrDefault();
        // A cell entered in the table for the entry and column, else the computed value.
        string Cell(ScheduleEntry e, string id, string computed) => table.Cells.GetValueOrDefault(e.Key)?.GetValueOrDefault(id) ?? computed;
        List<IEnumerable<string>> lines = [header];
        foreach (var e in rows)
        {
            var manual = e.Kind == "manual";
            // Cells go through Cell with a column key, so an authored value can stand in for the
            // computed one; the order here must match the header built above.
            List<string> row = [e.Mark, Cell(e, "name", e.Name),
                manual ? Cell(e, "size", "") : mm(e.Width), manual ? "" : mm(e.Height),
                operation?.Value(e) ?? "",
                Cell(e, "sill", e.Kind == "window" && e.Spec is not null ? mm(e.Spec.SillHeight) : ""),
                .. data.Levels.Select(l => Cell(e, "level:" + l, e.Counts.TryGetValue(l, out var n) ? n.ToString(CultureInfo.InvariantCulture) : "")),
                Cell(e, "total", manual ? "" : e.Total.ToString(CultureInfo.InvariantCulture)),
                Cell(e, "uValue", ScheduleLayout.UValue(e) ?? ""),
                Cell(e, "fire", ScheduleLayout.FireRating(e) ?? ""),
                .. paramRows.Select(p => Cell(e, p, e.Params?.GetValueOrDefault(p[ScheduleLayout.ParamPrefix.Length..]) ?? "")),
                .. table.CustomRows.Select(c => Cell(e, "custom:" + c.Id, ""))];
            lines.Add(row);
        }
        return lines;
    }

    /// <summary>
    /// A missing, empty or blank template name falls back to "Field schedule".
    /// </summary>
    private static string TemplateName(JsonObject t) => ((string?)t["name"])?.Trim() is { Length: > 0 } name ? name : "Field schedule";

    private static JsonObject TemplateAttrs(JsonObject t, IServices? services = null)
    {
        // CheckSource is the model tier that keeps only source chips a
        // model has.
        var fields = FieldScheduleOptions.Check(t["fields"]);
        // Without services the source chips are kept unchecked, so comparing a template against
        // the project does not depend on which sources are installed.
        if (services is not null)
            fields = fields.CheckSource(services);
        var attrs = new JsonObject { ["kind"] = "fields", ["scale"] = 50, ["fields"] = fields.ToJson() };
        if (t["customColumns"] is JsonArray custom)
            attrs["customColumns"] = new JsonArray(custom.OfType<JsonObject>().Where(c => (string?)c["id"] is not null)
                .Select(c => (JsonNode)new JsonObject { ["id"] = (string?)c["id"], ["label"] = (string?)c["label"] ?? "" }).ToArray());
        if (t["charts"] is JsonArray charts)
            attrs["charts"] = charts.DeepClone();
        return attrs;
    }

    /// <summary>
    /// Template names match schedules case-insensitively, and only field schedules count.
    /// </summary>
    private static Entity? FieldScheduleNamed(IModelView m, string name) => m.OfClass(Class)
        .FirstOrDefault(e => e.Str("kind") == "fields" && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    private static LibraryMerge.Row TemplateRow(IModelView m, JsonObject t)
    {
        var name = TemplateName(t);
        var current = FieldScheduleNamed(m, name);
        if (current is null)
            return new(name, "schedule", name, LibraryMerge.Match.New);
        // Kind and scale are left out of the comparison, as update never copies them onto an
        // existing schedule.
        var scalars = TemplateAttrs(t);
        var project = new JsonObject();
        foreach (var k in new[] { "fields", "customColumns", "charts" })
            project[k] = current.Attrs[k]?.DeepClone();
        foreach (var k in new[] { "kind", "scale" })
            scalars.Remove(k);
        var diff = LibraryMerge.Differs(project, scalars);
        return new(name, "schedule", name, diff.Count == 0 ? LibraryMerge.Match.Same : LibraryMerge.Match.Name, diff);
    }

    /// <summary>Import one template payload (overwrite named, rename
    /// otherwise); the result is the merge tally with the
    /// schedule's id and name.</summary>
    private static JsonObject ImportTemplate(ICommandContext ctx, JsonObject t, JsonObject? choices, string? all)
    {
        var row = TemplateRow(ctx.Model, t);
        var current = FieldScheduleNamed(ctx.Model, row.Name);
        var tally = new LibraryMerge.Tally();
        string id;
        switch (LibraryMerge.Decide(row, choices, all))
        {
            case "same":
                tally.Kept++;
                // Same and skip both require an existing schedule, which the row only has when the
                // name matched.
                id = current!.Id;
                break;
            case "skip":
                tally.Skipped++;
                id = current!.Id;
                break;
            case "update":
                var attrs = current!.CloneAttrs();
                // Kind and scale of the existing schedule are kept; every other template attribute
                // replaces its own.
                foreach (var (k, v) in TemplateAttrs(t, ctx.Services))
                    if (k is not ("kind" or "scale"))
                        attrs[k] = v?.DeepClone();
                // A template without custom columns or charts clears those from the schedule so
                // the result matches the template rather than merging.
                if (t["customColumns"] is null) attrs.Remove("customColumns");
                if (t["charts"] is null) attrs.Remove("charts");
                ctx.Replace(current.With(null, attrs, null));
                tally.Updated++;
                id = current.Id;
                break;
            default:
                // Add (a name that is taken renames): pipeline
                // assets are project-unique by rule, the command's check
                // raised on a clash; the library import takes another free
                // name instead of breaking (the layout/layer span rule).
                var taken = ctx.Model.OfClass(Class).Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var name = taken.Contains(row.Name) ? LibraryMerge.FreeName(taken.Contains, row.Name) : row.Name;
                var added = new Entity(ctx.NewId(), Class, name, TemplateAttrs(t, ctx.Services));
                ctx.Add(added);
                tally.Added++;
                if (name != row.Name) tally.Renamed.Add(name);
                id = added.Id;
                break;
        }
        var result = tally.ToJson();
        result["id"] = (JsonNode?)id;
        // The name is read back from the model so a renamed add reports the name it got.
        result["name"] = ctx.Model.Get(id).Name;
        return result;
    }

    /// <summary>The schedule entity behind <paramref name="id"/> — the
    /// reads' shared arrived-entity check.</summary>
    private static Entity Require(IModelView m, string id)
        => m.Get(id ?? "") is { Class: Class } e ? e
            : throw new CommandException("There is no such schedule.");

    /// <summary>A <c>manual:mark</c> or <c>custom:key</c> column to its
    /// table bucket (the authored attrs object), its chip and its
    /// serialized key — one validated resolution for the authored-cell
    /// commands (the bind-nothing places).</summary>
    private static (string Attr, string Kind, string Key) Column(string column) => column switch
    {
        _ when column?.StartsWith("manual:", StringComparison.Ordinal) is true => ("manual", "mark", column[7..]),
        _ when column?.StartsWith("custom:", StringComparison.Ordinal) is true => ("customColumns", "label", column[7..]),
        _ => throw new CommandException("Which column of the schedule's own?"),
    };

    private static JsonArray ChartsJson(Entity s)
        => new(ScheduleChart.Of(s).Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c.Id, ["kind"] = c.Kind, ["title"] = c.Title, ["heading"] = c.Heading,
            ["category"] = c.Category, ["value"] = c.Value, ["aggregate"] = c.Aggregate,
            ["top"] = c.Top,
        }).ToArray());

    private static List<string> DefaultRows(Entity s, ScheduleTable t)
    {
        // Lintel schedules start from the lintel row set, all others from the joinery rows, and
        // custom rows are always appended.
        List<string> rows = [.. s.Str("kind") == "lintel" ? ScheduleLayout.LintelRows : ScheduleLayout.JoineryRows];
        rows.AddRange(t.CustomRows.Select(c => "custom:" + c.Id));
        return rows;
    }

    /// <summary>The shipped template matching an id or, failing that, a
    /// kind (of the effective registry).</summary>
    public static ShippedScheduleTemplate? Shipped(IServices services, string idOrKind)
        => services.All<ShippedScheduleTemplate>().FirstOrDefault(t => t.Id == idOrKind)
           ?? services.All<ShippedScheduleTemplate>().FirstOrDefault(t => t.Kind == idOrKind);
}
