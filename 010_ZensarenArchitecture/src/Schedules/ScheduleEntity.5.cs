/*
 * Defines the command specs for schedules: creating one of a built-in kind or from another
 * module's table, changing its settings, building one from a field-schedule template, previewing
 * and importing templates, writing one cell, and adding or removing rows and columns of its own.
 * Editing handlers look the schedule up by its "id" argument, clone its attributes, change the
 * clone, and pass a new entity to ctx.Replace. Creating handlers hand a new Entity to ctx.Add and
 * return its id. The template query only reads the model and returns a preview.
 */
namespace Zensaren.Architecture.Schedules;

using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Documents;
using static Zensaren.Model.Json;

/// <summary>
/// A schedule on a sheet: a table that lists the model's doors, windows or lintels, or a table another module offers, together with the commands that create and edit it.
/// </summary>
public sealed partial class ScheduleEntity : ISheetContent, IDocumentTables
{
    static ScheduleRow.Spec[] queries = [
        new(ScheduleEntity.Class, typeof(ScheduleEntity), "schedule of doors", ScheduleEntity.Kinds, ["sort", "partitions"],
            ["door", "window", "lintel"],
            (ctx, a) => {
                // A missing or null "kind" falls back to "all".
                var kind = (string)a["kind"] ?? "all";
                // A null source means no module answers this kind, so only a built-in kind is
                // allowed past the check below.
                var src = ScheduleEntity.Source(ctx.Services, kind);
                // A built-in kind, or a name some source answers.
                if (!ScheduleEntity.Kinds.Contains(kind) && src == null) throw new CommandException("A schedule lists doors, windows, all of them, lintels, or a table another module offers.");
                // The name comes from the "name" argument, then the source's label, then the kind:
                // "window" gives "Window schedule", and "all" or any unmatched kind gives "Joinery
                // schedule".
                var name = (string)a["name"] ?? (src?.Label ?? kind switch { "door" => "Door schedule", "window" => "Window schedule", "lintel" => "Lintel schedule", _ => "Joinery schedule" });
                // The kind and the scale, never the occurrences.
                var attrs = new JsonObject { ["kind"] = kind, ["scale"] = 50 };
                // A schedule of assemblies draws each one's build-up.
                if (src is TypeAssemblies) attrs["drawings"] = new JsonArray("buildup");
                // A field schedule's list, checked where it is typed.
                if (src is FieldSchedule) attrs["fields"] = FieldScheduleOptions.Check(a["fields"] as JsonObject).CheckSource(ctx.Services).ToJson();
                var s = new Entity(ctx.NewId(), Class, name, attrs);
                ctx.Add(s);
                return new JsonObject { ["id"] = s.Id };
            }),
        new(ScheduleEntity.UpdateClass, typeof(ScheduleEntity), "set up a schedule", ScheduleEntity.UpdateSet, ["sort", "partitions"], ["fields"],
            (ctx, a) => {
                // Every change below goes into a clone of the attributes, so the stored entity is
                // untouched until ctx.Replace.
                var s = ScheduleEntity.Require(ctx.Model, (string)a["id"]);
                var attrs = s.CloneAttrs();
                // For each listed key the caller sends, a JSON null deletes the attribute and any
                // other value is deep-cloned. A JsonNode can have only one parent, so storing
                // a["k"] itself while it still belongs to the argument object would throw.
                foreach (var k in new[] { "rows", "sort", "drawings", "parts", "reviewed", "unused", "sortBy", "sortDesc", "groupBy", "classes", "partitions" })
                    if (a.ContainsKey(k)) {
                        if (a[k] == null) attrs.Remove(k);
                        else attrs[k] = a[k].DeepClone();
                    }
                // A field schedule's list, checked where it is typed.
                if (a.ContainsKey("fields"))
                {
                    // Fields are accepted only when the schedule's kind is "fields".
                    if (s.Str("kind") != "fields") throw new CommandException("Only a field schedule takes fields to list.");
                    attrs["fields"] = FieldScheduleOptions.Check(a["fields"] as JsonObject).CheckSource(ctx.Services).ToJson();
                }
                // The negated comparison rejects zero, negatives and NaN, so 0 or -1 throws while
                // 1 or 50 is stored. A missing scale leaves the attribute as it was.
                if (Zensaren.Model.Json.Number(a["scale"]) is { } scale) { if (!(scale > 0)) throw new CommandException("A scale is positive."); attrs["scale"] = scale; }
                // A missing or blank name passes null, as the cell and row commands do when they
                // leave the name alone. Otherwise the trimmed name is passed.
                ctx.Replace(s.With(((string)a["name"])?.Trim() is { Length: > 0 } n ? n : null, attrs));
                return null;
            }),
        new(ScheduleEntity.CreateFromBuiltinClass, typeof(ScheduleEntity), "build a schedule from a builtin", ["builtin"], ["name"], [], (ctx, a) => {
            var builtin = (string)a["builtin"];
            // With no "builtin", the template is read from "text", then "template". A named
            // builtin must be shipped, or the command throws.
            var tpl = builtin == null
                ? FieldSchedule.ReadTemplate(a["text"] ?? a["template"] ?? throw new CommandException("Which template?"))
                : FieldSchedule.ReadTemplate(ScheduleEntity.Shipped(ctx.Services, builtin)?.Template() ?? throw new CommandException($"This edition ships no schedule template „{builtin}”."));
            // Choices or an "all" value turn the command into an import. The import's result is
            // returned instead of a single new schedule.
            if (a["choices"] is JsonObject || a["all"] != null) return ScheduleEntity.ImportTemplate(ctx, tpl, a["choices"] as JsonObject, (string)a["all"]);
            var name = ((string)a["name"])?.Trim();
            // A blank or missing name falls back to the name the template gives.
            var e = new Entity(ctx.NewId(), Class, name is { Length: > 0 } ? name : ScheduleEntity.TemplateName(tpl), ScheduleEntity.TemplateAttrs(tpl, ctx.Services));
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id, ["name"] = e.Name };
        }),
        new("query-template", typeof(ScheduleEntity), "a transcription's readings against the model", (q, a) => {
            var builtin = (string)a["builtin"];
            var tpl = builtin == null
                ? FieldSchedule.ReadTemplate(a["text"] ?? throw new CommandException("Which template?"))
                : FieldSchedule.ReadTemplate(ScheduleEntity.Shipped(q.Services, builtin)?.Template() ?? throw new CommandException($"This edition ships no schedule template „{builtin}”."));
            // The template's rows are compared with the model through LibraryMerge.Preview, and
            // format details are then added to that preview.
            var result = LibraryMerge.Preview([.. ScheduleEntity.TemplateRow(q.Model, tpl)]);
            result["format"] = "zensaren-schedule";
            result["extension"] = FieldSchedule.Spec.Extension;
            result["what"] = FieldSchedule.Spec.What;
            // A header is returned only when the template carries a "format" and "text" is a JSON
            // string that parses to an object. Otherwise "header" is null.
            result["header"] = tpl["format"] != null && a["text"] is JsonValue v && v.TryGetValue<string>(out var t) && JsonNode.Parse(t) is JsonObject body ? LibraryFile.HeaderOf(body, FieldSchedule.Spec).ToJson() : null;
            return result;
        }),
        new("preview-schedule-template", typeof(ScheduleEntity), "the library names a card's header (and rows) would save", ["text"], [], [],
            (q, text) => [.. ScheduleEntity.TemplateRow(q.Model, FieldSchedule.ReadTemplate(JsonValue.Create(text)))], Zensaren.Platform.LibraryMerge.ToRows),
        new("import-schedule-template", typeof(ScheduleEntity), "build a schedule, saving the chosen columns under their names", ["text"], ["choices", "name", "all"], [],
            (ctx, text, choices, all) => ScheduleEntity.ImportTemplate(ctx, FieldSchedule.ReadTemplate(JsonValue.Create(text)), choices, all)),
        new(ScheduleRow.CheckClass, typeof(ScheduleRow), "check one row number",
            ["entry", "row", "text"], [], [],
            (ctx, a) => {
                var s = ScheduleEntity.Require(ctx.Model, (string)a["id"]);
                var entry = (string)a["entry"] ?? throw new CommandException("Which entry?");
                var row = (string)a["row"] ?? throw new CommandException("Which row?");
                // A cell of another source's table goes to the source. `Write` may decline, and the text falls through to the schedule's own cells below.
                var source = ScheduleEntity.Source(ctx.Services, s.Str("kind"));
                // For entry "r:abc#2" and row "c:width", split is 5, so the source gets "abc" and
                // "width". The check split > 2 makes sure at least one character lies between "r:"
                // and the last '#'.
                if (source != null && entry.StartsWith("r:", StringComparison.Ordinal) && entry.LastIndexOf('#') is var split and > 2 && row.StartsWith("c:", StringComparison.Ordinal)
                    && source.Write(ctx, entry[2..split], row[2..], (string)a["text"])) return null;
                var attrs = s.CloneAttrs();
                var cells = attrs["cells"] as JsonObject ?? [];
                var perRow = cells[entry] as JsonObject ?? [];
                var text = (string)a["text"];
                // Because && binds tighter than ||, null text always clears the cell. Empty text
                // clears it too, except on a custom: row, where an empty string is kept.
                if (text == null || text.Length == 0 && !row.StartsWith("custom:", StringComparison.Ordinal)) perRow.Remove(row);
                else perRow[row] = text;
                // Empty containers are pruned upward, so an entry with no cells, and then a
                // schedule with no cells, leave no empty objects behind.
                if (perRow.Count > 0) cells[entry] = perRow; else cells.Remove(entry);
                if (cells.Count > 0) attrs["cells"] = cells; else attrs.Remove("cells");
                ctx.Replace(s.With(null, attrs));
                return null;
            }),
        new("add-schedule-row", typeof(ScheduleEntity), "add the schedule a row of their own, saying what it is (a custom:<id> key)",
            ["id", "label"], [], [],
            (ctx, a) => {
                var s = ScheduleEntity.Require(ctx.Model, (string)a["id"]);
                var label = ((string)a["label"])?.Trim();
                if (string.IsNullOrEmpty(label)) throw new CommandException("A row needs a label.");
                var t = ScheduleTable.Of(s);
                // The first eight characters of a fresh id form the key custom:<id>.
                var id = ctx.NewId()[..8];
                var attrs = s.CloneAttrs();
                var list = attrs["customRows"] as JsonArray ?? [];
                list.Add(new JsonObject { ["id"] = id, ["label"] = label });
                attrs["customRows"] = list;
                // The new row is appended to the explicit row order. When the schedule has none
                // yet, it is appended to the default order, which fixes that order as explicit
                // from now on.
                attrs["rows"] = new JsonArray((t.Rows ?? ScheduleEntity.DefaultRows(s, t)).Append($"custom:{id}").Select(x => (JsonNode)x).ToArray());
                ctx.Replace(s.With(null, attrs));
                return new JsonObject { ["rowId"] = "custom:" + id };
            }),
        new("remove-schedule-row", typeof(ScheduleEntity), "delete a row of the schedule's own copy",
            ["id", "rowId"], [], [],
            (ctx, a) => {
                var s = ScheduleEntity.Require(ctx.Model, (string)a["id"]);
                var rowId = (string)a["rowId"] ?? "";
                // Either "custom:<id>" or a bare id is accepted. A missing rowId becomes "" and
                // matches nothing.
                var id = rowId.StartsWith("custom:", StringComparison.Ordinal) ? rowId["custom:".Length..] : rowId;
                var attrs = s.CloneAttrs();
                var list = attrs["customRows"] as JsonArray ?? [];
                // Kept items are deep-cloned into a new array, because nodes still attached to the
                // old array cannot be added to another.
                attrs["customRows"] = new JsonArray(list.Where(x => (string)x?["id"] != id).Select(x => x?.DeepClone()).ToArray());
                if (attrs["rows"] is JsonArray rows) attrs["rows"] = new JsonArray(rows.Where(x => (string)x != "custom:" + id).Select(x => x?.DeepClone()).ToArray());
                if (attrs["cells"] is JsonObject cells)
                {
                    // The row's text is dropped from every entry's cells.
                    foreach (var (_, v) in cells.ToList()) (v as JsonObject)?.Remove("custom:" + id);
                    // Entries left empty are then removed. The keys are listed first so that cells
                    // is not changed while being enumerated.
                    foreach (var k in cells.Where(c => c.Value is JsonObject o && o.Count == 0).Select(c => c.Key).ToList()) cells.Remove(k);
                    if (cells.Count == 0) attrs.Remove("cells");
                }
                ctx.Replace(s.With(null, attrs));
                return null;
            }),
        new("add-schedule-column", typeof(ScheduleEntity), "add the schedule a column of their own, saying what it is (a custom:<id> key)",
            ["id", "label"], [], [],
            (ctx, a) => {
                var s = ScheduleEntity.Require(ctx.Model, (string)a["id"]);
                var label = ((string)a["label"])?.Trim();
                if (string.IsNullOrEmpty(label)) throw new CommandException("A column needs a name.");
                var id = ctx.NewId()[..8];
                var attrs = s.CloneAttrs();
                var kind = s.Str("kind") ?? "all";
                // Built-in kinds keep added columns under "manual", each with a "mark". Schedules
                // backed by another source keep them under "customColumns", each with a "label".
                var manual = Kinds.Contains(kind) ? "manual" : "customColumns";
                if (manual == "manual" && s.Str("kind") == "lintel") throw new CommandException("A lintel schedule lists the lintels the walls make: it takes rows of its own, not columns.");
                var list = attrs[manual] as JsonArray ?? [];
                list.Add(manual == "manual" ? new JsonObject { ["id"] = id, ["mark"] = label } : new JsonObject { ["id"] = id, ["label"] = label });
                attrs[manual] = list;
                ctx.Replace(s.With(null, attrs));
                // The returned column key carries the prefix that matches where the column was
                // stored.
                return new JsonObject { ["column"] = (manual == "manual" ? "manual:" : "custom:") + id };
            }),
    ];
}
