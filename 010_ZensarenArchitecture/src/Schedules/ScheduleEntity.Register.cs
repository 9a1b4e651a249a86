/*
 * Registers the schedule class and its fields, the services the entity offers, two table sources
 * from other modules, and the commands and queries that edit and read a schedule. Each editing
 * command follows the same steps. It loads the entity with Require, changes the attrs returned by
 * CloneAttrs, and passes e.With(...) to ctx.Replace. A schedule whose kind is answered by an
 * IScheduleSource takes the source-grid path in layout, xlsx and csv; every other schedule is
 * built from Data. Empty cells, lists and maps are removed from attrs rather than kept as empty
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Documents;

using static Zensaren.Model.Json;

namespace Zensaren.Architecture.Schedules;

/// <summary>
/// A schedule: the model's per-type numbers in one table — doors, windows, all their
/// kinds, and lintels — or a table another module offers. `attrs` keeps the row:
/// `kind` (door|window|all|lintel|…), `scale`, the order `sort`, and the rows, columns,
/// cells and charts the schedule adds of its own.
/// </summary>
public sealed partial class ScheduleEntity : ISheetContent, IDocumentTables
{
	/// <summary>Registers the schedule class, its services, commands and queries.</summary>
	public void Register(IModuleRegistry r)
	{
		// The kind field offers the Kinds list and sort offers five orders; the other positional
		// arguments are passed as they stand.
		r.Class(new ClassDescriptor(Class, "Schedule",
			new[] {
				new FieldDescriptor("kind", "Lists", "choice", default, default, Kinds, true),
				new FieldDescriptor("scale", "Drawings 1:", "number", 1, 500),
				new FieldDescriptor("sort", "Order", "choice", default, default, new[] { "mark", "name", "width", "height", "total" }),
			},
			"#555555", "view"));
		// The entity registers itself under both interfaces, so the sheet and document-table hosts
		// reach this same instance.
		r.Service<ISheetContent>(this);
		r.Service<IDocumentTables>(this);
		// A table source another module offers (takeoff: quantity takeoff).
		r.Service<IScheduleSource>(new QuantityTakeoff());
		// Source later picks one of the registered sources by the schedule's kind.
		r.Service<IScheduleSource>(new FieldSchedule());
		r.Command("createSchedule", "New schedule", (ctx, a) =>
		{
			// A missing kind falls back to "all".
			var kind = (string?)a["kind"] ?? "all";
			var source = Source(ctx.Services, kind);
			// A kind must be one of the built-in Kinds or be answered by a registered source; for
			// example, an unknown kind with no source throws here before anything is added.
			if (!Kinds.Contains(kind) && source is null)
				throw new CommandException("A schedule lists doors, windows, all of them, lintels, or a table another module offers.");
			// The name is chosen in this order: the given name, then the source's label, then a
			// label by kind. "all" and any other kind fall to "Joinery schedule".
			var name = (string?)a["name"] ?? source?.Label ?? kind switch { "door" => "Door schedule", "window" => "Window schedule", "lintel" => "Lintel schedule", _ => "Joinery schedule" };
			// New schedules start at scale 50; updateSchedule later accepts any positive scale.
			var attrs = new JsonObject { ["kind"] = kind, ["scale"] = 50 };
			// Type-assembly tables start with the "buildup" drawing listed.
			if (source is TypeAssemblies) attrs["drawings"] = new JsonArray("buildup");
			// Field options pass through Check and CheckSource against the registered services
			// before they are stored as JSON.
			if (source is FieldSchedule)
				attrs["fields"] = FieldScheduleOptions.Check(a["fields"] as JsonObject).CheckSource(ctx.Services).ToJson();
			var e = new Entity(ctx.NewId(), Class, name, attrs);
			ctx.Add(e);
			return new JsonObject { ["id"] = e.Id };
		});
		r.Command("updateSchedule", "Change schedule", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			var attrs = e.CloneAttrs();
			// A key that is present with null removes that attribute, a key with a value stores a
			// deep copy, and an absent key leaves it unchanged. DeepClone is needed because a
			// System.Text.Json node that already has a parent cannot be added to another.
			foreach (var key in new[] { "rows", "sort", "drawings", "parts", "reviewed", "unused", "sortBy", "sortDesc", "groupBy", "classes", "partitions" })
				if (a.ContainsKey(key))
				{
					if (a[key] is null) attrs.Remove(key);
					else attrs[key] = a[key]!.DeepClone();
				}
			// Only a schedule of kind "fields" accepts new field options.
			if (a.ContainsKey("fields"))
			{
				if (e.Str("kind") != "fields")
					throw new CommandException("Only a field schedule takes fields to list.");
				attrs["fields"] = FieldScheduleOptions.Check(a["fields"] as JsonObject).CheckSource(ctx.Services).ToJson();
			}
			// Only a number from Number is checked: 0 or -5 throws, 100 is stored, and an absent
			// scale keeps the current one.
			if (Number(a["scale"]) is { } m) attrs["scale"] = m > 0 ? m : throw new CommandException("A scale is positive.");
			// `name` may be null or missing: leave the title as it is.
			ctx.Replace(e.With((((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : null), attrs));
			return null;
		});
		r.Command("importSchedule", "Schedule from template", (ctx, a) =>
		{
			// "builtin" selects a shipped template by id and throws if none matches; otherwise the
			// raw "text" or "template" argument is read.
			var parsed = a["builtin"] is { } shipped
				? FieldSchedule.ReadTemplate(Shipped(ctx.Services, (string)shipped)?.Template()
					?? throw new CommandException($"This edition ships no schedule template „{(string)shipped}”."))
				: FieldSchedule.ReadTemplate(a["text"] ?? a["template"] ?? throw new CommandException("Which template?"));
			// When choices or "all" are given, ImportTemplate handles the import and its result is
			// returned; otherwise one new schedule is created.
			if (a["choices"] is JsonObject || a["all"] is not null)
				return ImportTemplate(ctx, parsed, a["choices"] as JsonObject, (string?)a["all"]);
			// A blank name falls back to the name TemplateName derives from the template.
			var name = ((string?)a["name"])?.Trim() is { Length: > 0 } given ? given
				: TemplateName(parsed);
			var entity = new Entity(ctx.NewId(), Class, name, TemplateAttrs(parsed, ctx.Services));
			ctx.Add(entity);
			return new JsonObject { ["id"] = entity.Id, ["name"] = entity.Name };
		});
		r.Query("schedule.templatePreview", (q, a) =>
		{
			// Resolves the template as importSchedule does, except that only "text" is read here,
			// not "template".
			var parsed = a["builtin"] is { } shipped
				? FieldSchedule.ReadTemplate(Shipped(q.Services, (string)shipped)?.Template()
					?? throw new CommandException($"This edition ships no schedule template „{(string)shipped}”."))
				: FieldSchedule.ReadTemplate(a["text"] ?? throw new CommandException("Which template?"));
			// The template becomes a single row, so the preview is run as a one-item library merge
			// and then tagged with the schedule file format.
			var preview = LibraryMerge.Preview(new[] { TemplateRow(q.Model, parsed) });
			preview["format"] = "zensaren-schedule";
			preview["extension"] = FieldSchedule.Spec.Extension;
			preview["what"] = FieldSchedule.Spec.What;
			// A header is returned only when the template has a format and "text" is a string that
			// parses as a JSON object; otherwise header is null.
			preview["header"] = parsed["format"] is not null && a["text"] is JsonValue text && text.TryGetValue<string>(out var raw)
				&& JsonNode.Parse(raw) is JsonObject header
				? LibraryFile.HeaderOf(header, FieldSchedule.Spec).ToJson()
				: null;
			return preview;
		});
		// The library format reuses TemplateRow and ImportTemplate, wrapping the file text in a
		// JsonValue just as the query and command receive it.
		r.Service<ILibraryFormat>(new LibraryFormat(FieldSchedule.Spec,
			(q, text) => new[] { TemplateRow(q.Model, FieldSchedule.ReadTemplate(JsonValue.Create(text))) },
			(ctx, text, choices, all) => ImportTemplate(ctx, FieldSchedule.ReadTemplate(JsonValue.Create(text)), choices, all)));
		r.Command("scheduleCell", "Schedule cell", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			var entry = (string?)a["entry"] ?? throw new CommandException("Which entry?");
			var row = (string?)a["row"] ?? throw new CommandException("Which row?");
			var source = Source(ctx.Services, e.Str("kind"));
			// For a source schedule, an entry "r:abc#3" with row "c:qty" calls source.Write with
			// "abc" and "qty". The part between "r:" and the last '#' is the row key, and hash > 2
			// requires at least one character there.
			if (source is not null && entry.StartsWith("r:", StringComparison.Ordinal))
			{
				var hash = entry.LastIndexOf('#');
				if (hash > 2 && row.StartsWith("c:", StringComparison.Ordinal)
					&& source.Write(ctx, entry.Substring(2, hash - 2), row.Substring(2), (string?)a["text"]))
					return null;
			}
			// When the ids do not match that form, or Write returns false, the text is stored as
			// an override in the schedule's own cells.
			var attrs = e.CloneAttrs();
			var cells = attrs["cells"] as JsonObject ?? new JsonObject();
			var cell = cells[entry] as JsonObject ?? new JsonObject();
			var text = (string?)a["text"];
			// && binds before ||, so null text always clears the cell, while empty text clears it
			// only outside custom rows, where an empty string is kept.
			if (text is null || text.Length == 0 && !row.StartsWith("custom:", StringComparison.Ordinal)) cell.Remove(row);
			else cell[row] = text;
			// Empty cell objects and an empty cells map are removed rather than stored.
			if (cell.Count > 0) cells[entry] = cell;
			else cells.Remove(entry);
			if (cells.Count > 0) attrs["cells"] = cells;
			else attrs.Remove("cells");
			ctx.Replace(e.With(null, attrs));
			return null;
		});
		r.Command("addScheduleRow", "Schedule row", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			var label = ((string?)a["label"])?.Trim();
			if (string.IsNullOrEmpty(label))
				throw new CommandException("A row needs a label.");
			var table = ScheduleTable.Of(e);
			// Row ids are the first eight characters of a new id; Substring throws if NewId
			// returns fewer.
			var id = ctx.NewId().Substring(0, 8);
			var attrs = e.CloneAttrs();
			var custom = attrs["customRows"] as JsonArray ?? new JsonArray();
			custom.Add(new JsonObject { ["id"] = id, ["label"] = label });
			attrs["customRows"] = custom;
			// Without an explicit order the default rows are written out first, so the new custom
			// row is appended after them and the order becomes explicit.
			attrs["rows"] = new JsonArray((table.Rows ?? DefaultRows(e, table)).Append("custom:" + id).Select(x => (JsonNode?)x).ToArray());
			ctx.Replace(e.With(null, attrs));
			return new JsonObject { ["rowId"] = "custom:" + id };
		});
		r.Command("removeScheduleRow", "Remove schedule row", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			var rowId = (string?)a["rowId"] ?? "";
			// Accepts either "custom:abc" or the bare "abc". An unknown id throws nothing here:
			// the filters keep every item.
			var id = rowId.StartsWith("custom:", StringComparison.Ordinal) ? rowId.Substring("custom:".Length) : rowId;
			var attrs = e.CloneAttrs();
			attrs["customRows"] = new JsonArray((attrs["customRows"] as JsonArray ?? new JsonArray())
				.Where(x => (string?)x?["id"] != id).Select(x => x?.DeepClone()).ToArray());
			if (attrs["rows"] is JsonArray rows)
				attrs["rows"] = new JsonArray(rows.Where(x => (string?)x != "custom:" + id).Select(x => x?.DeepClone()).ToArray());
			if (attrs["cells"] is JsonObject cells)
			{
				// The cell objects are changed in place, and the keys to drop are collected with
				// ToList first, because removing from a JsonObject while enumerating it throws.
				foreach (var (_, cell) in cells.ToList())
					(cell as JsonObject)?.Remove("custom:" + id);
				foreach (var key in cells.Where(c => c.Value is JsonObject { Count: 0 }).Select(c => c.Key).ToList())
					cells.Remove(key);
				if (cells.Count == 0) attrs.Remove("cells");
			}
			ctx.Replace(e.With(null, attrs));
			return null;
		});
		r.Command("addScheduleColumn", "Schedule column", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			var label = ((string?)a["label"])?.Trim();
			if (string.IsNullOrEmpty(label))
				throw new CommandException("A column needs a name.");
			var id = ctx.NewId().Substring(0, 8);
			var attrs = e.CloneAttrs();
			// Built-in kinds keep their own columns in "manual", named by "mark". Other kinds use
			// "customColumns", named by "label". The returned id carries the matching "manual:" or
			// "custom:" prefix.
			var list = Kinds.Contains(e.Str("kind") ?? "all") ? "manual" : "customColumns";
			if (list == "manual" && e.Str("kind") == "lintel")
				throw new CommandException("A lintel schedule lists the lintels the walls make: it takes rows of its own, not columns.");
			var columns = attrs[list] as JsonArray ?? new JsonArray();
			columns.Add(list == "manual"
				? new JsonObject { ["id"] = id, ["mark"] = label }
				: new JsonObject { ["id"] = id, ["label"] = label });
			attrs[list] = columns;
			ctx.Replace(e.With(null, attrs));
			return new JsonObject { ["column"] = (list == "manual" ? "manual:" : "custom:") + id };
		});
		r.Command("renameScheduleColumn", "Rename schedule column", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			var label = ((string?)a["label"])?.Trim();
			if (string.IsNullOrEmpty(label))
				throw new CommandException("A column needs a name.");
			// Column splits the reference into the attrs list that holds the column, the field
			// that stores its name, and its id.
			var (list, field, id) = Column((string)a["column"]!);
			var attrs = e.CloneAttrs();
			var column = (attrs[list] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(o => (string?)o["id"] == id)
				?? throw new CommandException("The schedule has no such column of its own.");
			column[field] = label;
			ctx.Replace(e.With(null, attrs));
			return null;
		});
		r.Command("removeScheduleColumn", "Remove schedule column", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			var column = (string)a["column"]!;
			var (list, _, id) = Column(column);
			var attrs = e.CloneAttrs();
			// A column that is not in that list throws, so only columns added by the schedule
			// itself can be removed.
			if (attrs[list] is not JsonArray columns || columns.OfType<JsonObject>().All(o => (string?)o["id"] != id))
				throw new CommandException("The schedule has no such column of its own.");
			var kept = new JsonArray(columns.Where(x => (string?)x?["id"] != id).Select(x => x?.DeepClone()).ToArray());
			if (kept.Count > 0) attrs[list] = kept;
			else attrs.Remove(list);
			if (attrs["cells"] is JsonObject cells)
			{
				// A manual column is a key of cells itself, while a custom column is a key inside
				// each entry's cell, so each is removed at its own level.
				if (list == "manual") cells.Remove(column);
				else
					foreach (var (_, cell) in cells.ToList())
						(cell as JsonObject)?.Remove(column);
				foreach (var key in cells.Where(c => c.Value is JsonObject { Count: 0 }).Select(c => c.Key).ToList())
					cells.Remove(key);
				if (cells.Count == 0) attrs.Remove("cells");
			}
			// Sorting by a removed custom column would point at nothing, so both the sort key and
			// its direction are cleared.
			if (list == "customColumns" && e.Str("sortBy") == column)
			{
				attrs.Remove("sortBy");
				attrs.Remove("sortDesc");
			}
			ctx.Replace(e.With(null, attrs));
			return null;
		});
		r.Command("addScheduleManualRow", "Schedule row", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			// Manual rows are only for kinds other than the built-in ones, which add rows by label
			// instead.
			if (Kinds.Contains(e.Str("kind") ?? "all"))
				throw new CommandException("A joinery or lintel schedule takes rows of its own by their label (addScheduleRow).");
			var id = ctx.NewId().Substring(0, 8);
			var attrs = e.CloneAttrs();
			var rows = attrs["manualRows"] as JsonArray ?? new JsonArray();
			// The bare id is stored, while callers and cells use "m:" + id.
			rows.Add((JsonNode?)id);
			attrs["manualRows"] = rows;
			ctx.Replace(e.With(null, attrs));
			return new JsonObject { ["row"] = "m:" + id };
		});
		r.Command("removeScheduleManualRow", "Remove schedule row", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			var row = (string?)a["row"] ?? "";
			// Accepts "m:abc" or "abc"; an id not in manualRows throws.
			var id = row.StartsWith("m:", StringComparison.Ordinal) ? row.Substring("m:".Length) : row;
			var attrs = e.CloneAttrs();
			if (attrs["manualRows"] is not JsonArray rows || rows.All(x => (string?)x != id))
				throw new CommandException("The schedule has no such row of its own.");
			var kept = new JsonArray(rows.Where(x => (string?)x != id).Select(x => x?.DeepClone()).ToArray());
			if (kept.Count > 0) attrs["manualRows"] = kept;
			else attrs.Remove("manualRows");
			if (attrs["cells"] is JsonObject cells)
			{
				cells.Remove("m:" + id);
				if (cells.Count == 0) attrs.Remove("cells");
			}
			ctx.Replace(e.With(null, attrs));
			return null;
		});
		r.Command("scheduleChart", "Schedule chart", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			var chart = a["chart"] as JsonObject ?? throw new CommandException("Which chart?");
			// Kind defaults to "column" and aggregate to "sum"; both must appear in
			// ScheduleChart's lists.
			var kind = (string?)chart["kind"] ?? "column";
			if (!ScheduleChart.Kinds.Contains(kind))
				throw new CommandException($"A chart is one of: {string.Join(", ", ScheduleChart.Kinds)}.");
			var aggregate = (string?)chart["aggregate"] ?? "sum";
			if (!ScheduleChart.Aggregates.Contains(aggregate))
				throw new CommandException($"A chart adds up by one of: {string.Join(", ", ScheduleChart.Aggregates)}.");
			var category = ((string?)chart["category"])?.Trim() is { Length: > 0 } cat ? cat
				: throw new CommandException("A chart needs the column its categories come from.");
			var value = ((string?)chart["value"])?.Trim() is { Length: > 0 } val ? val : null;
			// Only "count" may leave out the value column, because it counts rows instead of
			// adding a column up.
			if (value is null && aggregate != "count")
				throw new CommandException("A chart needs the column it adds up, or counts the rows.");
			// top must be between 2 and 50: 1 or 51 throws. A fractional value such as 2.5 passes
			// and is stored as (int) 2.
			if (Number(chart["top"]) is { } top && top is not (>= 2 and <= 50))
				throw new CommandException("A chart keeps between 2 and 50 categories.");
			// A given id replaces the chart with that id further down; without one a new
			// eight-character id is made.
			var id = (string?)chart["id"] is { Length: > 0 } given ? given : ctx.NewId().Substring(0, 8);
			var spec = new JsonObject { ["id"] = id, ["kind"] = kind, ["category"] = category, ["aggregate"] = aggregate };
			if (value is not null) spec["value"] = value;
			if (((string?)chart["title"])?.Trim() is { Length: > 0 } title) spec["title"] = title;
			if (Number(chart["top"]) is { } keep) spec["top"] = (int)keep;
			var (columns, rows) = ChartGrid(ctx.Query, e);
			// The result is discarded; the spec is run against the current columns and rows, so
			// anything Values throws stops the command before attrs change.
			ScheduleCharts.Values(ScheduleChart.From(spec), columns, rows);
			var attrs = e.CloneAttrs();
			// The existing charts are deep-copied into a plain list so one can be swapped by index
			// and all of them placed in a new array.
			var charts = (attrs["charts"] as JsonArray)?.Select(x => x?.DeepClone()).ToList() ?? new List<JsonNode?>();
			var at = charts.FindIndex(x => (string?)x?["id"] == id);
			if (at >= 0) charts[at] = spec;
			else charts.Add(spec);
			attrs["charts"] = new JsonArray(charts.ToArray());
			ctx.Replace(e.With(null, attrs));
			return new JsonObject { ["chartId"] = id };
		});
		r.Command("removeScheduleChart", "Remove schedule chart", (ctx, a) =>
		{
			var e = Require(ctx.Model, (string)a["id"]!);
			var id = (string?)a["chartId"];
			var attrs = e.CloneAttrs();
			if (attrs["charts"] is not JsonArray charts || charts.All(x => (string?)x?["id"] != id))
				throw new CommandException("The schedule has no such chart.");
			var kept = new JsonArray(charts.Where(x => (string?)x?["id"] != id).Select(x => x?.DeepClone()).ToArray());
			if (kept.Count > 0) attrs["charts"] = kept;
			else attrs.Remove("charts");
			ctx.Replace(e.With(null, attrs));
			return null;
		});
		// Only the first page from Pages is used, with maxWidth defaulting to 380.
		r.Query("schedule.layout", (q, a) =>
		{
			var s = Require(q.Model, (string)a["id"]!);
			var source = Source(q.Services, s.Str("kind"));
			if (source is not null)
			{
				// The source path returns the same keys as the built-in path but leaves the
				// joinery-only ones empty, so both kinds have the same layout shape.
				var grid = SourceGrid(q, s, source);
				var (w, h, pens) = Pages(q, s, Number(a["maxWidth"]) ?? 380, null)[0];
				var table = grid.ToGrid();
				var result = new JsonObject { ["w"] = w, ["h"] = h };
				result["pens"] = new JsonArray(pens.Select(p => p.ToJson()).ToArray());
				result["entries"] = new JsonArray();
				result["rows"] = new JsonArray();
				result["problems"] = new JsonObject { ["twice"] = 0, ["none"] = 0, ["marks"] = new JsonArray() };
				result["available"] = new JsonArray();
				result["order"] = new JsonArray();
				result["drawings"] = s.Attrs["drawings"]?.DeepClone() ?? new JsonArray();
				result["parts"] = new JsonArray();
				result["reviewed"] = new JsonArray();
				result["check"] = new JsonArray();
				result["overridden"] = new JsonObject();
				result["table"] = new JsonObject
				{
					["columns"] = new JsonArray(table.Columns.Select(c => (JsonNode?)c).ToArray()),
					["rows"] = new JsonArray(table.Rows.Select(row => (JsonNode?)new JsonArray(row.Select(c => (JsonNode?)c).ToArray())).ToArray()),
				};
				result["grid"] = ScheduleGrids.ToJson(grid);
				result["charts"] = ChartsJson(s);
				result["chartColumns"] = new JsonArray(table.Columns.Select(c => (JsonNode?)c).ToArray());
				return result;
			}
			var data = Data(q, s);
			var pages = Pages(q, s, Number(a["maxWidth"]) ?? 380, null);
			var (twice, none, marks) = Check(s, data);
			var (width, height, pagePens) = pages[0];
			var layout = new JsonObject { ["w"] = width, ["h"] = height };
			layout["pens"] = new JsonArray(pagePens.Select(p => p.ToJson()).ToArray());
			// Entries follow the table's sort order, and each entry carries its value for every
			// row, keyed by row id.
			layout["entries"] = new JsonArray(ScheduleLayout.Sort(data.Entries, ScheduleTable.Of(s).Sort).Select(e => (JsonNode?)new JsonObject
			{
				["key"] = e.Key,
				["type"] = e.TypeKey,
				["mark"] = e.Mark,
				["name"] = e.Name,
				["total"] = e.Total,
				["manual"] = e.Kind == "manual",
				["rows"] = new JsonObject(ScheduleLayout.Rows(data, ScheduleTable.Of(s)).Select(row => KeyValuePair.Create(row.Id, (JsonNode?)row.Value(e)))),
			}).ToArray());
			layout["rows"] = new JsonArray(ScheduleLayout.Rows(data, ScheduleTable.Of(s)).Select(row => (JsonNode?)new JsonObject
			{
				["id"] = row.Id,
				["label"] = row.Label,
				["fromModel"] = row.FromModel,
				["param"] = row.Param,
			}).ToArray());
			layout["unused"] = ShowsUnused(s);
			// Lintel schedules report no unused entries; other kinds count the entries of their
			// kind whose total is 0.
			layout["unusedCount"] = s.Str("kind") == "lintel" ? 0 : Schedules.Of(q, s.Str("kind") ?? "all").Entries.Count(e => e.Total == 0);
			layout["charts"] = ChartsJson(s);
			layout["chartColumns"] = new JsonArray(ChartGrid(q, s).Item1.Select(c => (JsonNode?)c).ToArray());
			layout["problems"] = new JsonObject
			{
				["twice"] = twice.Count,
				["none"] = none.Count,
				["marks"] = new JsonArray(marks.Select(m => (JsonNode?)$"{m.Item1}: {m.Item2} × {m.Item3}").ToArray()),
			};
			layout["available"] = new JsonArray(Available(s, data).Select(x => (JsonNode?)new JsonObject { ["id"] = x.Item1, ["label"] = x.Item2 }).ToArray());
			// The row order is the explicit one stored in attrs, or else every available row in
			// the order Available gives.
			var order = ScheduleTable.Of(s).Rows ?? Available(s, data).Select(x => x.Item1).ToList();
			layout["order"] = new JsonArray(order.Select(x => (JsonNode?)x).ToArray());
			layout["drawings"] = new JsonArray(Drawings(s).Select(x => (JsonNode?)x).ToArray());
			layout["parts"] = s.Attrs["parts"]?.DeepClone() ?? new JsonArray();
			layout["reviewed"] = s.Attrs["reviewed"]?.DeepClone() ?? new JsonArray();
			var check = new List<JsonNode?>();
			// The check list first names elements found in two or more parts, using the part
			// titles or the id when no title matches, then elements found in no part.
			check.AddRange(twice.Select(t => (JsonNode?)new JsonObject
			{
				["id"] = t.Key,
				["name"] = q.Model.Get(t.Key)?.Name,
				["why"] = "in " + string.Join(" and ", t.Value.Select(pid => Parts(s).FirstOrDefault(x => x.Id == pid)?.Title ?? pid)),
			}));
			check.AddRange(none.Select(id => (JsonNode?)new JsonObject
			{
				["id"] = id,
				["name"] = q.Model.Get(id)?.Name,
				["why"] = "in no table",
			}));
			layout["check"] = new JsonArray(check.ToArray());
			// Lists, for each entry, the rows whose value was overridden; custom rows are left out
			// because their cells hold entered text, not overrides.
			layout["overridden"] = new JsonObject(ScheduleTable.Of(s).Cells.Select(c => KeyValuePair.Create(c.Key,
				(JsonNode?)new JsonArray(c.Value.Keys.Where(k => !k.StartsWith("custom:", StringComparison.Ordinal)).Select(k => (JsonNode?)k).ToArray()))));
			return layout;
		});
		r.Query("schedule.xlsx", (q, a) =>
		{
			var s = Require(q.Model, (string)a["id"]!);
			var source = Source(q.Services, s.Str("kind"));
			if (source is not null)
			{
				// The sheet has a single page named by TitleOf, with the column headers as its
				// first row; the workbook bytes are returned as Base64.
				var grid = SourceGrid(q, s, source).ToGrid();
				var title = TitleOf(source, s);
				IReadOnlyList<IReadOnlyList<string>> sheet = [grid.Columns, .. grid.Rows];
				return Convert.ToBase64String(XlsxWriter.Write([(title, sheet)]));
			}
			return Convert.ToBase64String(ToXlsx(s, Data(q, s)));
		});
		r.Query("schedule.kinds", (q, _) =>
		{
			var kinds = new List<JsonNode?>();
			// The four built-in kinds come first, then one entry for each registered source.
			kinds.AddRange(new[] { ("all", "Joinery schedule"), ("door", "Door schedule"), ("window", "Window schedule"), ("lintel", "Lintel schedule") }
				.Select(k => (JsonNode?)new JsonObject { ["kind"] = k.Item1, ["label"] = k.Item2 }));
			kinds.AddRange(q.Services.All<IScheduleSource>()
				.Select(x => (JsonNode?)new JsonObject { ["kind"] = x.Kind, ["label"] = x.Label }));
			return new JsonArray(kinds.ToArray());
		});
		// Template() is called once for each shipped template; "source" is read from the
		// template's fields.source.
		r.Query("schedule.shippedTemplates", (q, _) => new JsonArray(q.Services.All<ShippedScheduleTemplate>().Select(t =>
		{
			var template = t.Template();
			return (JsonNode?)new JsonObject
			{
				["id"] = t.Id,
				["label"] = t.Label,
				["kind"] = t.Kind,
				["source"] = (string?)template["fields"]?["source"],
				["template"] = template,
			};
		}).ToArray()));
		// Part sources are grouped by source id, using the first member's label. Their fields are
		// merged and deduplicated by key, ignoring case, so "Width" and "width" become one entry,
		// the first one seen.
		r.Query("schedule.partSources", (q, _) => new JsonArray(q.Services.All<IPartSource>().GroupBy(p => p.Source).Select(g => (JsonNode?)new JsonObject
		{
			["source"] = g.Key,
			["label"] = g.First().Label,
			["fields"] = new JsonArray(g.SelectMany(p => p.Fields)
				.DistinctBy(f => f.Item1, StringComparer.OrdinalIgnoreCase)
				.Select(f => (JsonNode?)new JsonObject { ["key"] = f.Item1, ["label"] = f.Item2 }).ToArray()),
		}).ToArray()));
		r.Query("schedule.takeoffClasses", (q, _) => new JsonArray(QuantityTakeoff.Classes(q)
			.Select(c => (JsonNode?)new JsonObject { ["class"] = c.Item1, ["label"] = c.Item2, ["count"] = c.Item3 }).ToArray()));
		r.Query("schedule.exportTemplate", (q, a) =>
		{
			var s = Require(q.Model, (string)a["id"]!);
			// Only field schedules can be exported as a template.
			if (s.Str("kind") != "fields")
				throw new CommandException("Only a field schedule is kept as a template.");
			var template = FieldSchedule.Template(q.Model, s);
			return new JsonObject
			{
				["text"] = FieldSchedule.TemplateText(template),
				["file"] = FileNames.Of(s.Name, "lapinschedule", "schedule", "_"),
				["template"] = template,
			};
		});
		r.Query("schedule.csv", (q, a) =>
		{
			var s = Require(q.Model, (string)a["id"]!);
			var source = Source(q.Services, s.Str("kind"));
			if (source is not null)
			{
				var grid = SourceGrid(q, s, source).ToGrid();
				// The CSV starts with the column headers, followed by the grid rows.
				return Csv([grid.Columns, .. grid.Rows]);
			}
			return ToCsv(s, Data(q, s));
		});
	}
}
