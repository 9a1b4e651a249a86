/*
 * Commands and queries for one schedule entity. The commands edit the columns, hand-entered rows
 * and charts that the schedule keeps in its attrs. The queries export the schedule and list the
 * kinds, templates, part fields and classes it can draw on. Each command looks the schedule up by
 * id, edits what CloneAttrs returns, and finally hands `s.With(attrs: attrs)` to ctx.Replace, so
 * every check that throws runs before that call. Removals drop an attrs key once its array or
 * object is empty, and both exports first try the schedule source named by the schedule's kind
 * before falling back to the schedule's own rows.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Export;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Documents;

namespace Zensaren.Architecture.Schedules;

public sealed partial class ScheduleEntity : ISheetContent, IDocumentTables
{
    // -------- The schedule's own columns, rows and charts, and what is read off it --------

    // A new name for a column the schedule added.
    private static JsonNode? RenameColumn(ICommandContext ctx, JsonObject a)
    {
        var s = Require(ctx.Model, (string)a["id"]!);
        var label = ((string?)a["label"])?.Trim();
        if (string.IsNullOrEmpty(label)) throw new CommandException("A column needs a name.");
        // Column splits the column reference into the attrs key of the array it lives in, the
        // property to write the label to, and the column's id.
        var (kind, key, id) = Column((string)a["column"]!);
        var attrs = s.CloneAttrs();
        // Only a column whose object is found by id in that array is renamed; a reference to any
        // other column throws.
        if (attrs[kind] is JsonArray cols && cols.OfType<JsonObject>().FirstOrDefault(o => (string?)o["id"] == id) is { } c)
            c[key] = label;
        else throw new CommandException("The schedule has no such column of its own.");
        ctx.Replace(s.With(attrs: attrs));
        return null;
    }

    // A column the schedule added, off the schedule. Its cells go too, and the sort by it.
    private static JsonNode? RemoveColumn(ICommandContext ctx, JsonObject a)
    {
        var s = Require(ctx.Model, (string)a["id"]!);
        var column = (string)a["column"]!;
        var (kind, _, id) = Column(column);
        var attrs = s.CloneAttrs();
        if (attrs[kind] is not JsonArray cols || cols.OfType<JsonObject>().All(o => (string?)o["id"] != id))
            throw new CommandException("The schedule has no such column of its own.");
        // The kept entries are deep-cloned because a JSON node cannot be added to a second parent
        // while it still belongs to cols.
        var kept = new JsonArray([.. cols.Where(x => (string?)x?["id"] != id).Select(x => x?.DeepClone())]);
        if (kept.Count > 0) attrs[kind] = kept; else attrs.Remove(kind);
        if (attrs["cells"] is JsonObject cells)
        {
            // Cells for a "manual" column are keyed by the column itself; for other kinds each
            // cell entry holds one value per column, so the column is taken out of each of them.
            if (kind == "manual") cells.Remove(column);
            else foreach (var (_, cell) in cells.ToList()) (cell as JsonObject)?.Remove(column);
            // The keys are collected into a list first because cells is changed while they are
            // walked; any entry the column removal left empty is dropped.
            foreach (var key in cells.Where(c => c.Value is JsonObject o && o.Count == 0).Select(c => c.Key).ToList())
                cells.Remove(key);
            if (cells.Count == 0) attrs.Remove("cells");
        }
        // A sort by a removed custom column would point at nothing, so the sort and its direction
        // are both cleared.
        if (kind == "customColumns" && s.Str("sortBy") == column) { attrs.Remove("sortBy"); attrs.Remove("sortDesc"); }
        ctx.Replace(s.With(attrs: attrs));
        return null;
    }

    // A row entered by hand, with an id of its own.
    private static JsonNode? AddRow(ICommandContext ctx, JsonObject a)
    {
        var s = Require(ctx.Model, (string)a["id"]!);
        // A missing kind counts as "all", so a schedule with no kind is refused here too.
        if (ScheduleEntity.Kinds.Contains(s.Str("kind") ?? "all")) throw new CommandException("A joinery or lintel schedule takes rows of its own by their label (addScheduleRow).");
        // The row id is the first eight characters of a new id, and the returned reference adds
        // the "m:" prefix that the cells use for it.
        var id = ctx.NewId()[..8];
        var attrs = s.CloneAttrs();
        // The first hand row creates the manualRows array.
        var rows = attrs["manualRows"] as JsonArray ?? [];
        rows.Add(id);
        attrs["manualRows"] = rows;
        ctx.Replace(s.With(attrs: attrs));
        return new JsonObject { ["row"] = "m:" + id };
    }

    private static JsonNode? RemoveRow(ICommandContext ctx, JsonObject a)
    {
        var s = Require(ctx.Model, (string)a["id"]!);
        var row = (string?)a["row"] ?? "";
        // The row may be given with or without the prefix: "m:ab12cd34" and "ab12cd34" both remove
        // the row stored as "ab12cd34", and the cell entry "m:ab12cd34" goes with it. A missing
        // row becomes "", which matches nothing and throws.
        var key = row.StartsWith("m:", StringComparison.Ordinal) ? row[2..] : row;
        var attrs = s.CloneAttrs();
        if (attrs["manualRows"] is not JsonArray rows || rows.All(x => (string?)x != key))
            throw new CommandException("The schedule has no such row of its own.");
        var kept = new JsonArray([.. rows.Where(x => (string?)x != key).Select(x => x?.DeepClone())]);
        if (kept.Count > 0) attrs["manualRows"] = kept; else attrs.Remove("manualRows");
        if (attrs["cells"] is JsonObject cells)
        {
            cells.Remove("m:" + key);
            if (cells.Count == 0) attrs.Remove("cells");
        }
        ctx.Replace(s.With(attrs: attrs));
        return null;
    }

    // A chart saved on the schedule's attrs: the categories of one column, with another added up or the
    // rows counted. A save with the id of a saved chart replaces it.
    private static JsonNode? SaveChart(ICommandContext ctx, JsonObject a)
    {
        var s = Require(ctx.Model, (string)a["id"]!);
        var spec = a["chart"] as JsonObject ?? throw new CommandException("Which chart?");
        // An omitted kind defaults to "column" and an omitted aggregate to "sum", so a value
        // column is then required.
        var kind = (string?)spec["kind"] ?? "column";
        if (!ScheduleChart.Kinds.Contains(kind)) throw new CommandException("A chart is one of: " + string.Join(", ", ScheduleChart.Kinds) + ".");
        var aggregate = (string?)spec["aggregate"] ?? "sum";
        if (!ScheduleChart.Aggregates.Contains(aggregate)) throw new CommandException("A chart adds up by one of: " + string.Join(", ", ScheduleChart.Aggregates) + ".");
        var category = ((string?)spec["category"])?.Trim() is { Length: > 0 } c ? c : throw new CommandException("A chart needs the column its categories come from.");
        var value = ((string?)spec["value"])?.Trim() is { Length: > 0 } v ? v : null;
        // Only "count" can go without a value column, since it counts rows rather than adding a
        // column up.
        if (value is null && aggregate != "count") throw new CommandException("A chart needs the column it adds up, or counts the rows.");
        // A top outside 2 to 50 throws; a missing top is not stored, and the chart then has no
        // limit on its categories.
        if (Json.Number(spec["top"]) is { } t && t is not (>= 2 and <= 50)) throw new CommandException("A chart keeps between 2 and 50 categories.");
        var id = (string?)spec["id"] is { Length: > 0 } given ? given : ctx.NewId()[..8];
        var saved = new JsonObject { ["id"] = id, ["kind"] = kind, ["category"] = category, ["aggregate"] = aggregate };
        if (value is not null) saved["value"] = value;
        if (((string?)spec["title"])?.Trim() is { Length: > 0 } title) saved["title"] = title;
        if (Json.Number(spec["top"]) is { } top) saved["top"] = (int)top;
        // Rolled up once against the schedule's grid before it is saved.
        var (columns, shown) = ChartGrid(ctx.Query, s);
        // The roll-up's result is not kept, so any exception it throws stops the save before the
        // attrs change.
        ScheduleCharts.Values(ScheduleChart.From(saved), columns, shown);
        var attrs = s.CloneAttrs();
        var chartList = (attrs["charts"] as JsonArray)?.Select(x => x?.DeepClone()).ToList() ?? [];
        var at = chartList.FindIndex(x => (string?)x?["id"] == id);
        // Saving with an id that is already present replaces that chart in place: with charts [A,
        // B], saving B gives [A, new B], and saving C gives [A, B, C].
        if (at >= 0) chartList[at] = saved; else chartList.Add(saved);
        attrs["charts"] = new JsonArray([.. chartList]);
        ctx.Replace(s.With(attrs: attrs));
        return new JsonObject { ["chartId"] = id };
    }

    private static JsonNode? RemoveChart(ICommandContext ctx, JsonObject a)
    {
        var s = Require(ctx.Model, (string)a["id"]!);
        var id = (string)a["chartId"]!;
        var attrs = s.CloneAttrs();
        if (attrs["charts"] is not JsonArray charts || charts.All(x => (string?)x?["id"] != id))
            throw new CommandException("The schedule has no such chart.");
        var kept = new JsonArray([.. charts.Where(x => (string?)x?["id"] != id).Select(x => x?.DeepClone())]);
        // Removing the last chart removes the charts key as well.
        if (kept.Count > 0) attrs["charts"] = kept; else attrs.Remove("charts");
        ctx.Replace(s.With(attrs: attrs));
        return null;
    }

    // The schedule as a spreadsheet, in base64: a source's grid on a sheet under its title, otherwise the
    // schedule's own rows.
    private static JsonNode ExportSpec(IQueryContext q, JsonObject a)
    {
        var s = Require(q.Model, (string)a["id"]!);
        if (Source(q.Services, s.Str("kind")) is { } source)
        {
            // The source's header row goes in front of its data rows, and the whole grid is
            // written as the only sheet, named by TitleOf.
            var parsed = SourceGrid(q, s, source).ToGrid();
            var title = TitleOf(source, s);
            IReadOnlyList<IReadOnlyList<string>> rows = [parsed.Columns, .. parsed.Rows];
            return Convert.ToBase64String(XlsxWriter.Write([(title, rows)]));
        }
        // A schedule whose kind names no source is written from its own rows instead.
        return Convert.ToBase64String(ToXlsx(s, Data(q, s)));
    }

    // The kinds a schedule can be: the built-in ones, then each schedule source's.
    private static JsonNode OptionMenus(IQueryContext q, JsonObject a)
    {
        var kinds = new List<JsonNode>();
        // The four built-in kinds always come first, followed by one entry for each registered
        // IScheduleSource.
        kinds.AddRange(new[]
        {
            ("all", "Joinery schedule"), ("door", "Door schedule"), ("window", "Window schedule"), ("lintel", "Lintel schedule"),
        }.Select(k => (JsonNode)new JsonObject { ["kind"] = k.Item1, ["label"] = k.Item2 }));
        kinds.AddRange(q.Services.All<IScheduleSource>()
            .Select(x => (JsonNode)new JsonObject { ["kind"] = x.Kind, ["label"] = x.Label }));
        return new JsonArray([.. kinds]);
    }

    private static JsonNode? TemplatesOf(IQueryContext q, JsonObject a)
    {
        var shipped = q.Services.All<ShippedScheduleTemplate>()
            .Select(t =>
            {
                // Template is called once per shipped template; its fields.source, which may be
                // null, is also given at the top level of the entry.
                var template = t.Template();
                return (JsonNode)new JsonObject
                {
                    ["id"] = t.Id, ["label"] = t.Label, ["kind"] = t.Kind,
                    ["source"] = (string?)template["fields"]?["source"],
                    ["template"] = template,
                };
            }).ToArray();
        return new JsonArray(shipped);
    }

    private static JsonNode? MetaFields(IQueryContext q, JsonObject a)
    {
        // Part sources that share a Source value become one group, labelled by the group's first
        // member.
        var groups = q.Services.All<IPartSource>()
            .GroupBy(p => p.Source)
            .Select(g => (JsonNode)new JsonObject
            {
                ["source"] = g.Key,
                ["label"] = g.First().Label,
                ["fields"] = new JsonArray([.. g.SelectMany(p => p.Fields)
                    .DistinctBy(f => f.Item1, StringComparer.OrdinalIgnoreCase)
                    .Select(f => (JsonNode)new JsonObject { ["key"] = f.Item1, ["label"] = f.Item2 })]),
            });
        return new JsonArray([.. groups]);
    }

    private static JsonNode? MetaClasses(IQueryContext q, JsonObject a) =>
        new JsonArray([.. QuantityTakeoff.Classes(q).Select(c => (JsonNode)new JsonObject { ["class"] = c.Class, ["label"] = c.Kind, ["count"] = c.Count })]);

    // A field schedule as a template: its text, a file name for it, and the template itself.
    private static JsonNode? AsTemplate(IQueryContext q, JsonObject a)
    {
        var s = Require(q.Model, (string)a["id"]!);
        // Only a "fields" schedule can become a template; every other kind throws.
        if (s.Str("kind") != "fields") throw new CommandException("Only a field schedule is kept as a template.");
        var template = FieldSchedule.Template(q.Model, s);
        return new JsonObject
        {
            ["text"] = FieldSchedule.TemplateText(template),
            ["file"] = FileNames.Of(s.Name, "lapinschedule", "schedule", "_"),
            ["template"] = template,
        };
    }

    private static JsonNode? CarFileOf(IQueryContext q, JsonObject a)
    {
        var s = Require(q.Model, (string)a["id"]!);
        // The CSV follows the same branch as the spreadsheet export: a source's grid with its
        // header row first, otherwise the schedule's own rows.
        if (Source(q.Services, s.Str("kind")) is { } source)
        {
            var grid = SourceGrid(q, s, source).ToGrid();
            return Csv([grid.Columns, .. grid.Rows]);
        }
        return ToCsv(s, Data(q, s));
    }
}
