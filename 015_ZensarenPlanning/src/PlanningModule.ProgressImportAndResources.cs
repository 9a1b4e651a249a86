/*
 * Reads task progress from an XLSX or CSV table into the schedule. It also registers the commands
 * and the query that create, edit, assign and level resources. Each command reads the resolved
 * plan through ReadResolved and, where times are needed, solves it with Solve. Changes go back
 * through ctx.Replace or ctx.Add, built on cloned attributes, so the entity being edited stays
 * unchanged until it is replaced. The formwork command builds a derived resource from formwork
 * spans and task finishes. The levelling commands write or clear levelled starts through
 * WriteLevelStarts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using Zensaren.Model;
using Zensaren.Platform;
using Export = Zensaren.Drawing.Export;

namespace Zensaren.Planning
{
    public sealed partial class PlanningModule
    {
        /// <summary>
        /// Returns counts of rows read, rows that changed a task and rows that matched no task,
        /// plus any status date found above the headings. Only complete, actualStart and
        /// actualFinish on leaf tasks are written here, and dataDate on the schedule.
        /// </summary>
        static ProgressImport ImportProgress(ICommandContext ctx, byte[] bytes)
        {
            List<List<string>> rows;
            // A zip payload is read as a workbook; anything else is taken as UTF-8 CSV with a
            // leading byte-order mark stripped.
            if (Export.XlsxReader.IsZip(bytes))
            {
                try
                {
                    rows = Export.XlsxReader.Read(bytes);
                }
                catch (Exception ex) when (ex is InvalidDataException or XmlException)
                {
                    // Read errors are rethrown as CommandException, so the caller gets a message
                    // and not a parser exception.
                    throw new CommandException("The workbook could not be read: " + ex.Message);
                }
            }
            else
                rows = CsvText.Read(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            // The heading row is the first row that has both a progress column and an identifying
            // column; rows above it count as preamble.
            var head = rows.FindIndex(r => r.Select(NormalizeHead).Any(c =>
                CompleteHeads.Contains(c) || ActualStartHeads.Contains(c) || ActualFinishHeads.Contains(c))
                && r.Select(NormalizeHead).Any(c => IdHeads.Contains(c) || RowHeads.Contains(c) || WbsHeads.Contains(c)));
            // A missing column has index -1, so it reads as an empty cell, just like a short row.
            string Cell(List<string> r, int i) => i < 0 || i >= r.Count ? "" : r[i].Trim();
            if (head < 0)
                throw new CommandException("The table has no headings Zensaren knows: it needs a task's ID, WBS or GlobalId and a % complete, actual start or actual finish column (as Export XLSX writes them).");
            var heads = rows[head].Select(NormalizeHead).ToList();
            // Finds the first heading that matches any alias in the list, or -1 when none does.
            int Of(string[] names) => heads.FindIndex(h => names.Contains(h));
            int iId = Of(IdHeads), iRow = Of(RowHeads), iWbs = Of(WbsHeads),
                iComplete = Of(CompleteHeads), iStart = Of(ActualStartHeads), iFinish = Of(ActualFinishHeads);
            var plan = ReadResolved(ctx.Query);
            // Row numbers are keyed as invariant-culture text, so a cell reading "12" finds the
            // task on row 12.
            var byRow = plan.RowOf.ToDictionary(kv => kv.Value.ToString(CultureInfo.InvariantCulture), kv => kv.Key);
            var byWbs = plan.Wbs.ToDictionary(kv => kv.Value, kv => kv.Key);
            int matched = 0, changed = 0, unmatched = 0;
            DateOnly? dataDate = null;
            // Scans the preamble for a status heading followed by a date in the next cell; when
            // several appear, the last one wins.
            foreach (var r in rows.Take(head))
                for (int i = 0; i + 1 < r.Count; i++)
                    if (StatusHeads.Contains(NormalizeHead(r[i])) && CellDate(r[i + 1]) is { } d) dataDate = d;
            foreach (var r in rows.Skip(head + 1))
            {
                // Blank rows are skipped and are not counted anywhere.
                if (r.All(string.IsNullOrWhiteSpace)) continue;
                // The count is raised before matching, so it covers every non-blank row, matched
                // or not.
                matched++;
                // Lookup order is ID, then WBS, then row number, and the first one that resolves
                // wins. For example, an empty ID with WBS "1.2" resolves through byWbs.
                var id = (Cell(r, iId) is { Length: > 0 } i && plan.ById.ContainsKey(i) ? i : null)
                    ?? (Cell(r, iWbs) is { Length: > 0 } w && byWbs.TryGetValue(w, out var byW) ? byW : null)
                    ?? (Cell(r, iRow) is { Length: > 0 } n && byRow.TryGetValue(n, out var byR) ? byR : null);
                if (id is null) { unmatched++; continue; }
                // Summary rows are skipped and are counted as neither changed nor unmatched.
                if (plan.IsSummary(id)) continue;                                 // their bars follow the task
                var e = ctx.Model.Get(id);
                var a = e.CloneAttrs();
                if (iComplete >= 0)
                {
                    // A cell such as "45 %" becomes "45" before it is parsed.
                    var t = Cell(r, iComplete).TrimEnd('%').Trim();
                    // Only a finite value from 0 to 100 that differs from current progress by more
                    // than .051 is written, so re-importing an exported two-decimal value is not a
                    // change. With progress at 45, a cell of 45.04 is ignored and 45.1 is stored.
                    if (t is { Length: > 0 } && Export.XlsxReader.Number(t) is { } p
                        && double.IsFinite(p) && p >= 0 && p <= 100
                        && Math.Abs(p - plan.ProgressOf(id).Complete) > .051)
                        a["complete"] = Math.Round(p, 2);
                }
                // A date overwrites only when its cell parses; an empty cell keeps the existing
                // actual date.
                if (iStart >= 0 && CellDate(Cell(r, iStart)) is { } s) a["actualStart"] = D(s);
                if (iFinish >= 0 && CellDate(Cell(r, iFinish)) is { } f) a["actualFinish"] = D(f);
                // After merging, a finish earlier than the start is dropped. For example, a start
                // on day 10 and a finish on day 8 leaves only the start.
                if (WorkCalendar.ParseDate((string?)a["actualStart"]) is { } a0 && WorkCalendar.ParseDate((string?)a["actualFinish"]) is { } a1 && a1 < a0)
                    a.Remove("actualFinish");
                // The entity is replaced, and counted, only when its attributes really differ.
                if (!JsonNode.DeepEquals(a, e.Attrs)) { ctx.Replace(e.With(null, a)); changed++; }
            }
            if (dataDate is { } dd)
            {
                // The status date goes on the schedule entity returned by EnsureSchedule.
                var sched = EnsureSchedule(ctx).Schedule;
                var d = sched.CloneAttrs();
                d["dataDate"] = D(dd);
                ctx.Replace(sched.With(null, d));
            }
            return new ProgressImport(matched, changed, unmatched, dataDate);
        }

        // --- resources and levelling --------------------------------------------------------

        static string? ResText(JsonNode? n) =>
            n is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim().Length > 0 ? s.Trim() : null;

        /// <summary>
        /// A missing or non-numeric value becomes NaN and is rejected like a negative one; what
        /// names the field in the message.
        /// </summary>
        static double ResNum(JsonNode? n, string what)
        {
            double v = Json.Number(n) ?? double.NaN;
            return double.IsFinite(v) && v >= 0
                ? v
                : throw new CommandException("The " + what + " is a number not below 0.");
        }

        /// <summary>
        /// A null id is looked up as an empty string. Anything that is not one of the resource
        /// classes is reported as no such resource.
        /// </summary>
        static Entity RequireResource(IModelView m, string? id)
        {
            var res = m.Get(id ?? "");
            return res is not null && Resources.Classes.Contains(res.Class)
                ? res
                : throw new CommandException("There is no such resource.");
        }

        /// <summary>
        /// The three resource classes share one colour and the kind "resource".
        /// </summary>
        static void RegisterResourceClasses(IModuleRegistry r)
        {
            r.Class(new ClassDescriptor("IfcLaborResource", "Crew", [], Color: "#5b7a99",
                Kind: "resource"));
            r.Class(new ClassDescriptor("IfcConstructionEquipmentResource", "Equipment", [], Color: "#5b7a99",
                Kind: "resource"));
            r.Class(new ClassDescriptor("IfcConstructionProductResource", "Formwork sets", [], Color: "#5b7a99",
                Kind: "resource"));
        }

        static void RegisterResources(IModuleRegistry r)
        {
            RegisterResourceClasses(r);
            // The kind defaults to labour and unknown kinds are rejected. The name falls back to a
            // per-kind label, capacity to 1 and the unit to the kind's default. A rate is stored
            // only when one is given.
            r.Command("addResource", "New resource", static (ctx, a) =>
            {
                var kind = (string?)a["kind"] is not { } kk ? "labour"
                    : Resources.Kinds.Contains(kk)
                        ? kk
                        : throw new CommandException("A resource is labour, equipment or formwork.");
                var name = ResText(a["name"]) ?? kind switch
                {
                    "equipment" => "Equipment",
                    "formwork" => "Formwork sets",
                    _ => "Crew",
                };
                var attrs = new JsonObject
                {
                    ["capacity"] = a["capacity"] is null ? 1 : ResNum(a["capacity"], "limit"),
                    ["unit"] = ResText(a["unit"]) ?? Resources.DefaultUnit(kind),
                };
                if (a["rate"] is not null) attrs["rate"] = ResNum(a["rate"], "rate");
                var e = new Entity(ctx.NewId(), Resources.ClassOf(kind), name, attrs,
                    predefinedType: kind == "formwork" ? "FORMWORK" : null);
                ctx.Add(e);
                return new JsonObject { ["id"] = e.Id };
            });
            // Only keys present in the arguments change. An explicit null capacity or rate fails
            // in ResNum, and a null unit resets to the kind's default.
            r.Command("updateResource", "Change resource", (ctx, a) =>
            {
                var res = RequireResource(ctx.Model, (string?)a["id"]);
                var attrs = res.CloneAttrs();
                if (a.ContainsKey("capacity")) attrs["capacity"] = ResNum(a["capacity"], "limit");
                if (a.ContainsKey("rate")) attrs["rate"] = ResNum(a["rate"], "rate");
                if (a.ContainsKey("unit")) attrs["unit"] = ResText(a["unit"]) ?? Resources.DefaultUnit(Resources.KindOf(res.Class));
                // The name is passed only when the name key is present, and a blank one is
                // rejected.
                ctx.Replace(res.With(a.ContainsKey("name") ? ResText(a["name"]) ?? throw new CommandException("A resource has a name.") : null, attrs));
                return null;
            });
            // The task must exist. The reply reports how many tasks the map holds and the targets
            // AssignScope gives for that task.
            r.Command("assignResource", "Assign resource", static (ctx, a) =>
            {
                var plan = ReadResolved(ctx.Query);
                var res = RequireResource(ctx.Model, (string?)a["resource"]);
                var d = GetAssignments((JsonObject?)a["map"]);
                var e = ctx.Model.Get((string?)a["task"] ?? "")
                    ?? throw new CommandException("There is no such task.");
                var m = res.CloneAttrs();
                // The resource's assignments (task → units) are replaced as a whole by this map,
                // not merged with the old one.
                m["assign"] = Resources.AssignJson(d);
                ctx.Replace(res.With(null, m));
                return new JsonObject { ["assigned"] = d.Count, ["targets"] = Resources.AssignScope(plan, e) };
            });
            // Builds one formwork resource from formwork spans on the solved schedule, optionally
            // only for one formwork type.
            r.Command("formworkResource", "Formwork as a resource", static (ctx, a) =>
            {
                var plan = ReadResolved(ctx.Query, out var els);
                var (res, cpmErr) = Solve(plan);
                if (cpmErr is not null) throw new CommandException(cpmErr);
                var type = ResText(a["type"]);
                var forms = TaskLives.Of(plan, res, els, ctx.Services, ctx.Model)
                    .Where(static l => l.Kind == "formwork").ToList();
                if (type is not null)
                    forms = [.. forms.Where(l => ctx.Model.Get(l.Element) is { } ent && Types.Of(ctx.Model, ent)?.Id == type)];
                if (forms.Count == 0)
                    throw new CommandException("No formwork stands on the schedule: lay formwork (Site works) on elements some task builds.");
                var need = new Dictionary<string, Assignment>();
                foreach (var f in forms)
                {
                    // Each formwork is charged to the latest-finishing solved, non-summary task
                    // among those it serves. Formworks with no such task are skipped.
                    var task = f.Tasks.Where(t => res.Times.ContainsKey(t) && !plan.IsSummary(t))
                        .MaxBy(t => res.Times[t].Finish);
                    if (task is null) continue;
                    var after = res.Times[task].Finish;
                    // Hold is counted in working days from the day after the task finishes,
                    // through WorkingDays up to f.To plus one day, and never goes below 0.
                    int days = Math.Max(0, plan.Calendar.WorkingDays(after.AddDays(1), f.To.AddDays(1)));
                    var had = need.GetValueOrDefault(task);
                    // Formworks on the same task add one unit each and keep the longest hold. For
                    // example, two formworks with holds 3 and 5 give 2 units and hold 5.
                    need[task] = new Assignment((had?.Units ?? 0) + 1, Math.Max(had?.Hold ?? 0, days));
                }
                // This fails when every formwork was skipped for want of a solved task.
                if (need.Count == 0) throw new CommandException("No formwork stands on the schedule: lay formwork (Site works) on elements some task builds.");
                // Without a given capacity, the limit is the largest unit count on any one task,
                // and at least 1.
                double units = a["capacity"] is not null
                    ? ResNum(a["capacity"], "number of sets")
                    : Math.Max(1, need.Values.Max(static x => x.Units));
                var attrs = new JsonObject { ["capacity"] = units, ["unit"] = "sets", ["assign"] = Resources.AssignJson(need) };
                if (type is not null) attrs["formworkType"] = type;
                // An earlier derived resource for the same type, where no type matches no type, is
                // replaced and not duplicated. Resources without a derived flag are left alone.
                var ex = ctx.Model.OfClass("IfcConstructionProductResource")
                    .FirstOrDefault(x => x.Str("formworkType") == type && x.Attrs["derived"] is JsonValue);
                attrs["derived"] = true;
                // The label defaults to "Formwork sets", followed by the formwork type's name when
                // that type resolves to an entity.
                var label = ResText(a["name"]) ?? (type is null || ctx.Model.Get(type) is not { } form
                    ? "Formwork sets" : "Formwork sets · " + form.Name);
                if (ex is not null)
                {
                    ctx.Replace(ex.With(label, attrs));
                    return new JsonObject { ["id"] = ex.Id, ["tasks"] = need.Count, ["formworks"] = forms.Count };
                }
                var e = new Entity(ctx.NewId(), "IfcConstructionProductResource", label, attrs,
                    predefinedType: "FORMWORK");
                ctx.Add(e);
                return new JsonObject { ["id"] = e.Id, ["tasks"] = need.Count, ["formworks"] = forms.Count };
            });
            // Needs tasks, a solvable schedule and at least one assignment. Levelled starts are
            // written, and the reply gives the finish before and after levelling, the delay in
            // working days, and the tasks Levelling reports as too big.
            r.Command("level", "Level resources", (ctx, _) =>
            {
                var plan = ReadResolved(ctx.Query);
                if (plan.Rows.Count == 0) throw new CommandException("The schedule has no tasks.");
                var (res, cpmErr) = Solve(plan);
                if (cpmErr is not null) throw new CommandException(cpmErr);
                var defs = Resources.All(ctx.Model);
                if (defs.All(static x => x.Assign.Count == 0))
                    throw new CommandException("No resource is on a task yet: Construction → Resources… puts them on the tasks.");
                var lv = Levelling.Level(plan, res, defs);
                WriteLevelStarts(ctx, lv.Starts);
                return new JsonObject
                {
                    ["moved"] = lv.Starts.Count,
                    // A model day runs to midnight; the bar ends the day before it.
                    ["finishBefore"] = D(lv.FinishBefore.AddDays(-1)),
                    ["finishAfter"] = D(lv.FinishAfter.AddDays(-1)),
                    ["delay"] = plan.Calendar.WorkingDays(lv.FinishBefore, lv.FinishAfter),
                    ["tooBig"] = new JsonArray([.. lv.TooBig.Select(static x => (JsonNode?)x)]),
                    ["tooBigNames"] = new JsonArray([.. lv.TooBig.Select(id => (JsonNode?)plan.ById[id].Name)]),
                };
            });
            r.Command("clearLevelling", "Clear levelling", static (ctx, _) =>
            {
                // Writing an empty map of starts clears levelling, and the count WriteLevelStarts
                // returns is reported.
                int n = WriteLevelStarts(ctx, new Dictionary<string, DateOnly>());
                return new JsonObject { ["cleared"] = n };
            });
            r.Query("resources", static (q, _) =>
            {
                var plan = ReadResolved(q);
                // A solve error is discarded here, so the query still answers.
                var (res, _) = Solve(plan, true);
                var defs = Resources.All(q.Model);
                var load = Resources.LoadOf(plan, res, defs);
                return new JsonObject
                {
                    ["from"] = D(load.From), ["to"] = D(load.To),
                    ["nonWorking"] = new JsonArray([.. load.Days.Select((d, i) => (d, i)).Where(x => !plan.Calendar.Working(x.d))
                        .Select(x => (JsonNode?)x.i)]),
                    ["levelled"] = plan.Rows.Count(static t => t.LevelStart is not null),
                    ["resources"] = new JsonArray([.. defs.Select(x => (JsonNode?)new JsonObject
                    {
                        ["id"] = x.Id, ["name"] = x.Name, ["kind"] = x.Kind,
                        ["capacity"] = x.Capacity, ["unit"] = x.Unit, ["rate"] = x.Rate, ["formworkType"] = x.FormworkType,
                        ["assign"] = new JsonArray([.. x.Assign.Where(kv => plan.ById.ContainsKey(kv.Key))
                            .OrderBy(kv => plan.RowOf.GetValueOrDefault(kv.Key))
                            .Select(kv => (JsonNode?)new JsonObject
                            {
                                ["task"] = kv.Key, ["name"] = plan.ById[kv.Key].Name,
                                ["units"] = kv.Value.Units, ["hold"] = kv.Value.Hold,
                            })]),
                        ["demand"] = new JsonArray([.. load.Demand[x.Id].Select(static v => (JsonNode?)Math.Round(v, 3))]),
                        ["peak"] = Math.Round(load.Peak(x), 3),
                        ["over"] = load.Over(x),
                        ["cost"] = Resources.CostOf(x, load),
                    })]),
                };
            });
        }
    }
}
