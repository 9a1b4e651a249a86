/*
 * Registers the planning module's commands and queries with the platform. The commands cover task
 * links, a task's predecessors, the project calendar, schedule import, a task's model elements and
 * rule, re-timing, and resource assignments. Most command handlers read the current state from
 * ctx.Model, usually through Plan.Read, and check arguments, throwing CommandException on bad
 * input. They then write through PutLink, ctx.Replace or ctx.RemoveRelation. Query handlers only
 * read: they resolve the plan, solve start dates where needed, and return JSON or base64-encoded
 * XML and XLSX exports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Export;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning {

public sealed partial class PlanningModule : IZensarenModule, IDeletion {
    /// <summary>
    /// Only registers closures here; each handler runs later, when the platform invokes it with a
    /// context and the argument object.
    /// </summary>
    public void Activate(IPlatform platform) {
        platform.RegisterCommand(new CommandSpec { Id = "planning.linkTasks",
            Description = "Link two tasks: the second begins, in workable time, a lag after the first." }, (ctx, a) => {
            var from = RequireTask(ctx.Model, (string?)a["from"]).Id;
            var to = RequireTask(ctx.Model, (string?)a["to"]).Id;
            var plan = Plan.Read(ctx.Model);
            // A link between the same two tasks is reused, so linking a pair again edits that link
            // instead of adding a second one.
            var old = plan.Links.FirstOrDefault(l => l.From == from && l.To == to);
            // Each field takes the argument if given, else the old link's value, else FS with lag
            // 0. Example: relinking with only lag 2 over an existing SS link keeps its id and SS,
            // and sets lag 2.
            var link = new PlanLink(old?.Id ?? ctx.NewId(), from, to,
                a.ContainsKey("type") ? LinkType(a["type"]) : old?.Type ?? "FS",
                a.ContainsKey("lag") ? Days(a["lag"], "lag") : old?.Lag ?? 0);
            // Validated against the plan as read before the write, so a rejected link leaves the
            // model untouched.
            CheckLink(plan, link);
            PutLink(ctx, link);
            return new JsonObject { ["id"] = link.Id };
        });
        platform.RegisterCommand(new CommandSpec { Id = "planning.chain",
            Description = "Link the selected tasks, in order on the schedule, one by one." }, (ctx, a) => {
            var plan = Plan.Read(ctx.Model);
            // Unknown ids and duplicates are dropped, and the rest are ordered by schedule row.
            // Example: tasks on rows 5, 2 and 9 chain as 2→5, then 5→9.
            var ids = Args.Ids(a).Where(plan.ById.ContainsKey).Distinct().OrderBy(id => plan.RowOf[id]).ToList();
            if (ids.Count < 2) throw new CommandException("Select two tasks or more to link them one after the other.");
            for (var i = 1; i < ids.Count; i++) {
                // Read again on each step so CheckLink sees the links put by earlier iterations.
                plan = Plan.Read(ctx.Model);
                // An existing link between the pair is kept as it is; its type and lag are not
                // reset to FS 0.
                if (plan.Links.Any(l => l.From == ids[i - 1] && l.To == ids[i])) continue;   // already linked
                var link = new PlanLink(ctx.NewId(), ids[i - 1], ids[i], "FS", 0);
                CheckLink(plan, link);
                PutLink(ctx, link);
            }
            return null;
        });
        platform.RegisterCommand(new CommandSpec { Id = "planning.updateLink",
            Description = "The kind of a place link, or how many working days the second task begins later." }, (ctx, a) => {
            var rel = ctx.Model.GetRelation((string?)a["id"] ?? "");
            // Only IfcRelSequence relations are links; any other relation id is refused.
            if (rel == null || rel.Class != "IfcRelSequence") throw new CommandException("There is no such link.");
            var old = Plan.ReadLink(rel);
            // The record copy keeps the link's id and both tasks; only type and lag can change.
            var link = old with {
                Type = a.ContainsKey("type") ? LinkType(a["type"]) : old.Type,
                Lag = a.ContainsKey("lag") ? Days(a["lag"], "lag") : old.Lag
            };
            CheckLink(Plan.Read(ctx.Model), link);
            PutLink(ctx, link);
            return null;
        });
        platform.RegisterCommand(new CommandSpec { Id = "planning.unlink",
            Description = "Take a link off the schedule." }, (ctx, a) => {
            var victims = new List<string>();
            // Ids come from an explicit list, a single link id, and the task selection below, and
            // all three can be combined.
            if (a["links"] is JsonArray links) victims.AddRange(links.Select(x => (string?)x).OfType<string>());
            if ((string?)a["link"] is { } one) victims.Add(one);
            // The selection: one task takes off all its links, several tasks take off the links between them.
            var ids = Args.Ids(a).ToHashSet();
            // Example: with tasks A and B selected, A→B is removed but A→C stays; with only A
            // selected, both go.
            if (ids.Count == 1) victims.AddRange(Plan.Read(ctx.Model).Links.Where(l => ids.Contains(l.From) || ids.Contains(l.To)).Select(l => l.Id));
            else if (ids.Count > 1) victims.AddRange(Plan.Read(ctx.Model).Links.Where(l => ids.Contains(l.From) && ids.Contains(l.To)).Select(l => l.Id));
            var removed = 0;
            // Distinct because a link can be named and also picked by the selection; ids that are
            // no longer IfcRelSequence relations are skipped and not counted.
            foreach (var id in victims.Distinct())
                if (ctx.Model.GetRelation(id) is { Class: "IfcRelSequence" }) { ctx.RemoveRelation(id); removed++; }
            if (removed == 0) throw new CommandException("No link to take off.");
            return new JsonObject { ["removed"] = removed };
        });
        platform.RegisterCommand(new CommandSpec { Id = "planning.setPredecessors",
            Description = "A task's predecessors, as \"2FS+1; 5SS\": numbers of the other tasks, no number for this one." }, (ctx, a) => {
            var task = RequireTask(ctx.Model, (string?)a["id"]);
            var plan = Plan.Read(ctx.Model);
            var preds = ParsePredecessors((string?)a["text"] ?? "");
            // Inverts RowOf so that the row numbers typed in the text map back to task ids.
            var byRow = plan.RowOf.ToDictionary(kv => kv.Value, kv => kv.Key);
            // Every link except those into this task: the new set replaces all of the task's
            // incoming links.
            var links = plan.Links.Where(l => l.To != task.Id).ToList();
            var made = new List<PlanLink>();
            foreach (var (row, type, lag) in preds) {
                if (!byRow.TryGetValue(row, out var from)) throw new CommandException($"There is no task {row}.");
                // A predecessor that was already linked keeps its link id.
                var existing = plan.Links.FirstOrDefault(l => l.From == from && l.To == task.Id);
                var link = new PlanLink(existing?.Id ?? ctx.NewId(), from, task.Id, type, lag);
                // Each link is checked against the other links plus the ones accepted so far, and
                // all checks run before the removals and puts below, so a rejected entry changes
                // nothing.
                CheckLink(plan.WithLinks([.. links, .. made]), link);
                made.Add(link);
            }
            // Incoming links whose id was not reused are removed before the new ones are put.
            foreach (var old in plan.Links.Where(l => l.To == task.Id && made.All(m => m.Id != l.Id))) ctx.RemoveRelation(old.Id);
            foreach (var link in made) PutLink(ctx, link);
            return null;
        });
        platform.RegisterCommand(new CommandSpec { Id = "planning.setCalendar",
            Description = "The project's calendar: the working days, where a day starts, the working hours, the holidays, the exceptions." }, (ctx, a) => {
            var schema = EnsureSchedule(ctx).Item2;
            // The current calendar as JSON; only the keys given in the arguments are overwritten.
            var n = WorkCalendar.Read(schema.Attrs).ToJson();
            foreach (var k in new[] { "days", "dayStart", "hours", "holidays", "exceptions" })
                if (a.ContainsKey(k)) n[k] = a[k]?.DeepClone();
            // The winter settings are merged key by key, so a patch may change one of them and
            // keep the rest.
            if (a["winter"] is JsonObject patch) {
                var winter = (JsonObject)n["winter"]!;
                foreach (var (k, v) in patch) winter[k] = v?.DeepClone();
            }
            // Checked only when days is an array: at least one entry must be a weekday number from
            // 1 to 7.
            if (n["days"] is JsonArray listed && !listed.Any(d => Json.Number(d) is >= 1 and <= 7))
                throw new CommandException("The calendar works on one weekday at least.");
            // Hours are checked only when given; the allowed range is above 0 and up to 24.
            if (a.ContainsKey("hours") && Json.Number(a["hours"]) is not (> 0 and <= 24))
                throw new CommandException("A working day has between 0 and 24 hours.");
            // A value that is not a string, or a code HolidayCode does not know, is refused.
            if (a.ContainsKey("holidays") && WorkCalendar.HolidayCode(a["holidays"] is JsonValue hv && hv.TryGetValue(out string? code) ? code : null) == null)
                throw new CommandException($"The holidays are \"ro\" (Romania's legal holidays) or \"none\": \"{a["holidays"]}\" is not known.");
            var calendar = WorkCalendar.Read(n);
            var name = ((string?)a["name"])?.Trim();
            // A blank or missing name keeps the schedule's current name.
            ctx.Replace(schema.With(name is { Length: > 0 } ? name : schema.Name, calendar.ToJson()));
            return null;
        });
        platform.RegisterCommand(new CommandSpec { Id = "planning.importSchedule",
            Description = "Import a plan as tasks: Microsoft Project XML." }, (ctx, a) => {
            // The XML rides as text or, for a file, base64.
            var xml = (string?)a["xml"];
            // The text field wins; base64 data is decoded as UTF-8 only when no xml text is given.
            if (xml is null && a["data"] is { } data) xml = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)data!));
            if (xml is null) throw new CommandException("No MS Project XML to read.");
            // A leading byte order mark is stripped before parsing.
            var read = MsProject.Read(xml.TrimStart('\uFEFF'));
            return ScheduleImport.Apply(ctx, read).ToJson();
        });
        platform.RegisterCommand(new CommandSpec { Id = "planning.updateTask",
            Description = "Adjust the selected tasks' model elements: take them out of the task, or add the selection." }, (ctx, a) => {
            var task = RequireTask(ctx.Model, (string?)a["task"] ?? (string?)a["id"]);
            // Remove mode only for a JSON boolean true; anything else adds.
            var remove = a["remove"] is JsonValue jv && jv.TryGetValue(out bool r) && r;
            var (ids, _, _) = Groups.Expand(ctx.Model, IdList(a["ids"]));
            var plan = Plan.Read(ctx.Model);
            var tasks = plan.ById[task.Id];
            var links = TaskElements.Resolve(ctx, plan);
            // Selected ids with no element facts, as well as ids with none after group expansion,
            // are dropped.
            var picked = ids.Select(links.Facts).OfType<ElementFacts>().ToList();
            if (picked.Count == 0) throw new CommandException(remove ? "Select the task's elements to take out of it."
                                                                     : "Select elements of the model to add to the task.");
            var added = tasks.Add.ToList();
            var removed = tasks.Remove.ToList();
            var changed = 0; var noPart = 0;
            // The add list keeps only elements the rule misses, and the remove list only elements
            // the rule takes. Example: adding a wall that the rule takes and that sits on the
            // remove list takes it off that list, counts one change, and does not put it on the
            // add list.
            foreach (var f in picked) {
                var id = f.Element.Id; var rule = links.RuleTakes(tasks, f);
                if (remove) {
                    if (added.Remove(id)) changed++;
                    if (rule && !removed.Contains(id)) { removed.Add(id); changed++; }
                } else if (TaskParts.Mask(tasks.Part, f, ctx.Model) == 0) {
                    noPart++;   // nothing of the element is of the task's part
                } else {
                    if (removed.Remove(id)) changed++;
                    if (!rule && !added.Contains(id)) { added.Add(id); changed++; }
                }
            }
            // The task is rewritten only when a list changed.
            if (changed > 0) {
                var n = task.CloneAttrs(); WriteIds(n, "add", added); WriteIds(n, "remove", removed);
                ctx.Replace(task.With(attrs: n));
            }
            // Resolved afresh so the count reflects the task's element lists as just written.
            return new JsonObject { ["changed"] = changed, ["noPart"] = noPart,
                ["count"] = TaskElements.Resolve(ctx).ByTask.GetValueOrDefault(task.Id)?.Count ?? 0 };
        });
        // The task's rule from the selection: its kinds and its storeys; the elements added by hand
        // that the rule now takes leave the task's add list.
        platform.RegisterCommand(new CommandSpec { Id = "planning.defineTask",
            Description = "Make the task's rule this selection's elements: their kinds, their parts, their storeys, their groups." }, (ctx, a) => {
            var task = RequireTask(ctx.Model, (string?)a["id"]);
            var (ids, _, _) = Groups.Expand(ctx.Model, IdList(a["ids"]));
            var links = TaskElements.Resolve(ctx);
            var picked = ids.Select(links.Facts).OfType<ElementFacts>().ToList();
            if (picked.Count == 0) throw new CommandException("Select elements of the model: the rule takes their kinds and storeys.");
            // The rule gets the distinct element classes and the storeys of the picked elements;
            // its other lists are left empty.
            var rule = new TaskRule(picked.Select(f => f.Element.Class).Distinct().ToList(), [],
                picked.Select(f => f.Storey).OfType<string>().Distinct().ToList(), [], [], []);
            var n = task.CloneAttrs();
            n["rule"] = rule.ToJson();
            var plan = Plan.ReadTask(task);
            // Hand-added ids that the new rule matches leave the add list; ids with no facts stay.
            WriteIds(n, "add", plan.Add.Where(id => { var f = links.Facts(id); return f == null || !rule.Matches(links.FilterContext, f.Element, null); }).ToList());
            if (task.Str("gen") != null) n["own"] = true;   // a defined task is the modeler's own, not a generated structure
            ctx.Replace(task.With(attrs: n));
            return null;
        });
        platform.RegisterQueryHandler("planning.scheduleOf", (q, a) => ScheduleJson(q));
        platform.RegisterCommand(new CommandSpec { Id = "planning.retime",
            Description = "Re-time the tasks on their links: each begins after its predecessors, in workable time." }, (ctx, a) => Retime(ctx));
        platform.RegisterQueryHandler("planning.tasksOf", (q, a) => TaskFields.Query(q, a));
        platform.RegisterQueryHandler("planning.ruleOptions", (q, a) => RuleOptions(q));
        platform.RegisterQueryHandler("planning.staleTasks", (q, a) => {
            var (none, partial) = TaskElements.Resolve(q).Unlinked();
            return new JsonObject {
                ["none"] = new JsonArray(none.Select(f => (JsonNode?)f.Element.Id).ToArray()),
                ["partial"] = new JsonArray(partial.Select(x => (JsonNode?)x.Item1.Element.Id).ToArray())
            };
        });
        platform.RegisterQueryHandler("planning.workingTime", (q, a) => {
            // The year defaults to the current year from Plan.Today.
            var year = (int)(Json.Number(a["year"]) ?? Plan.Today().Year);
            return new JsonArray(WorkCalendar.RomanianHolidays(year).Select(h => (JsonNode?)new JsonObject {
                ["date"] = WorkCalendar.Date(h.Item1), ["name"] = h.Item2 }).ToArray());
        });
        // The schedule out for MS Project, the Gantt as two sheets for Excel.
        platform.RegisterQueryHandler("planning.scheduleXml", (q, a) => {
            var plan = ReadResolved(q);
            // Item1 of Solve holds the start dates the XML writer needs; the XML text is returned
            // as base64 of its UTF-8 bytes.
            return (JsonNode?)Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(MsProject.Write(plan, Solve(plan, true).Item1)));
        });
        platform.RegisterQueryHandler("planning.scheduleXlsx", (q, a) => {
            var plan = ReadResolved(q);
            var starts = Solve(plan, true).Item1;
            // One workbook with two sheets, Schedule and Calendar, returned as base64.
            return (JsonNode?)Convert.ToBase64String(XlsxWriter.Write([("Schedule", Table(plan, starts, q)), ("Calendar", CalendarTable(plan))]));
        });

        platform.RegisterCommand(new CommandSpec { Id = "planning.assignResource",
            Description = "Put a resource on the selected tasks: how much of it, and how long the hold outlives the task." }, (ctx, a) => {
            var resource = RequireResource(ctx.Model, (string?)a["resource"] ?? (string?)a["id"]);
            var plan = Plan.Read(ctx.Model);
            // Selected tasks are expanded into their leaves, so a task with three leaf tasks puts
            // the resource on each of the three.
            var tasks = IdList(a["tasks"]).Where(plan.ById.ContainsKey).SelectMany(plan.LeavesOf).Distinct().ToList();
            if (tasks.Count == 0) throw new CommandException("Select the tasks to put the resource on in the Gantt.");
            // Units default to 1; a value of 0 takes the resource off the selected tasks.
            var units = Json.Number(a["units"]) ?? 1;
            if (!double.IsFinite(units) || units < 0) throw new CommandException("A resource's units on a task are a number not below 0.");
            // Hold is rounded to whole days; below it, a negative hold becomes 0 and a missing
            // hold keeps each task's current one, or 0.
            var hold = (int?)Math.Round(Json.Number(a["hold"]) ?? 0);
            var assign = Resources.Read(resource).Assign.ToDictionary(kv => kv.Key, kv => kv.Value);
            foreach (var id in tasks)
                if (units <= 0) assign.Remove(id);
                else assign[id] = new Assignment(units, a.ContainsKey("hold") ? Math.Max(0, hold!.Value) : assign.GetValueOrDefault(id)?.Hold ?? 0);
            var n = resource.CloneAttrs();
            // An empty assignment map removes the assign attribute altogether.
            if (assign.Count == 0) n.Remove("assign"); else n["assign"] = Resources.AssignJson(assign);
            ctx.Replace(resource.With(attrs: n));
            return new JsonObject { ["tasks"] = tasks.Count };
        });
    }
}
}
