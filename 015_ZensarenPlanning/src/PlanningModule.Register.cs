/*
 * Registers the planning module's entity classes, template catalog, services, commands and queries
 * with the host registry, and holds the helpers those commands call. Most commands read the
 * current plan from the editable model with Plan.Read and check their JSON arguments, throwing
 * CommandException with a user-facing message when one is wrong. They then write whole entities
 * back by cloning attributes and calling Replace, or the relation methods for links. The hierarchy
 * commands (moveTask, indent, outdent) each work out the target parent's ordered children and hand
 * them to MoveUnder. Task times are derived rather than typed: SetTiming and Retime rerun
 * TaskTiming, and Solve turns the plan into dates, falling back to a single date when the solver
 * throws.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Zensaren.Model;
using Zensaren.Phases;
using Zensaren.Platform;
using Zensaren.Platform.Cde;

namespace Zensaren.Planning;

/// <summary>Work schedules, their tasks, the links between them and how long each takes.</summary>
public sealed partial class PlanningModule : IZensarenModule, IDeletion
{
    /// <summary>The predecessors a task's field holds: comma or semicolon separated row numbers, each with the relation („5SS+2” is from start to start with a lag of two days; a bare 5 is finish to start).</summary>
    public static List<(int Task, string Type, int Lag)> ParsePredecessors(string text)
    {
        // Entries come back in input order, and duplicates are kept. Empty or separator-only text
        // yields an empty list, because RemoveEmptyEntries drops the blank parts.
        var result = new List<(int Task, string Type, int Lag)>();
        foreach (var part in text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Group 1 is the row, group 2 an optional relation code, group 3 the lag's sign and
            // group 4 its digits, followed by an optional day word. The anchors make the whole
            // part match, so a sign with no digits ("5+") fails. Case is ignored, so "5 ss + 2
            // days" matches.
            var m = Regex.Match(part, @"^(\d+)\s*(FS|SS|FF|SF|[IÎ][IÎ]|[TS][IÎ]|TT|[IÎ][TS])?\s*(?:([+-])\s*(\d+)\s*(?:d|days?|z|zile|zi)?)?$", RegexOptions.IgnoreCase);
            // One bad part rejects the whole text, and no partial list is returned.
            if (!m.Success) throw new CommandException($"„{part}” is not a predecessor: a row number, maybe a type and a lag (5SS+2).");
            var type = m.Groups[2].Value.ToUpperInvariant().Replace('Î', 'I');
            // The four English codes pass through unchanged. II maps to SS, SI and TI to FS, and
            // TT to FF. The remaining regex matches, IT and IS, map to SF. With no code the
            // relation is FS.
            var t = m.Groups[2].Success
                ? type switch { "FS" or "FF" or "SS" or "SF" => type, "II" => "SS", "SI" or "TI" => "FS", "TT" => "FF", _ => "SF" }
                : "FS";
            // The regex ensures only digits reach this point, so this fails only on int overflow,
            // such as an eleven-digit row. Whether the row exists is not checked here.
            if (!int.TryParse(m.Groups[1].Value, out var task))
                throw new CommandException($"„{part}”: there is no row {m.Groups[1].Value}.");
            var lag = 0;
            // The lag stays 0 when the part has none; a lag too large for an int is rejected.
            if (m.Groups[4].Success && !int.TryParse(m.Groups[4].Value, out lag))
                throw new CommandException($"„{part}”: a lag of {m.Groups[4].Value} days is too long.");
            // The sign is applied after parsing. "5SS+2" gives (5, "SS", 2), and "7-3d" gives (7,
            // "FS", -3).
            result.Add((task, t, m.Groups[3].Value == "-" ? -lag : lag));
        }
        return result;
    }

    /// <summary>Deleting a task takes its subtasks with it.</summary>
    public bool Delete(ICommandContext ctx, string id)
    {
        // Returns false without changing anything when the id is unknown or is not an IfcTask.
        var e = ((IEdit)ctx).Model.Get(id);
        if (e is null || e.Class != "IfcTask") return false;
        DeleteTasks(ctx, [id]);
        return true;
    }

    /// <summary>
    /// Collects the given tasks and all their descendants into one set, so a subtask that is also
    /// listed, or reached twice, is removed only once. Ids that are not tasks in the plan are
    /// skipped silently.
    /// </summary>
    private static void DeleteTasks(ICommandContext ctx, IEnumerable<string> ids)
    {
        // The plan is read once, before anything is removed, so descendant lookups see the
        // hierarchy as it was.
        var plan = Plan.Read(((IEdit)ctx).Model);
        var doomed = new HashSet<string>();
        foreach (var id in ids)
            if (plan.ById.ContainsKey(id))
            {
                doomed.Add(id);
                foreach (var d in plan.Descendants(id)) doomed.Add(d);
            }
        foreach (var id in doomed) ((IEdit)ctx).Remove(id);
    }

    public void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor("IfcWorkSchedule", "Work schedule", [], "#5b7a99", "resource", false));
        r.Class(new ClassDescriptor("IfcWorkCalendar", "Work calendar", [], "#5b7a99", "resource", null));
        r.Class(new ClassDescriptor("IfcTask", "Task", [], "#5b7a99", "resource", false));
        r.Class(new ClassDescriptor("ZensarenNormTable", "Productivity norms", [], "#5b7a99", "resource", null));
        // The generator's templates are published as a JSON catalog under "scheduleTemplates".
        r.Catalog("scheduleTemplates", new JsonArray(Generator.Templates.Select(t => t.ToJson()).ToArray()));
        // The module itself is the IDeletion service, so deletions of tasks reach Delete above.
        r.Service<IDeletion>(this);
        r.Service<IIfcProcesses>(new ScheduleIfc());
        r.Service<Zensaren.Platform.Cde.ICdeRule>(new TaskCheck());

        r.Command("createSchedule", "New work schedule", (ctx, a) =>
        {
            var (m, id) = CreateSchedule(ctx);
            return new CommandResult(new JsonObject { ["id"] = id }, m);
        });
        r.Command("updateSchedule", "Work schedule", (ctx, a) =>
        {
            var s = ctx.Schedule();
            UpdateSchedule(ctx, s, AttrArg(a));
            return new CommandResult(new JsonObject { ["id"] = s.Id });
        });
        r.Command("addTask", "New task", (ctx, a) =>
        {
            var (m, id) = AddTask(ctx, a);
            return new CommandResult(new JsonObject { ["id"] = id }, m);
        });
        r.Command("updateTask", "Change task", (ctx, a) =>
        {
            // Start and finish are refused because they are results of the links and durations,
            // not inputs.
            var t = ctx.Task(a);
            var now = AttrArg(a);
            if (now.ContainsKey("start") || now.ContainsKey("finish"))
                throw new CommandException("A task's start and finish are worked out from its links and its length; change those instead.");
            // Edits go into a clone, and the task entity changes only at the single Replace below.
            var attrs = t.CloneAttrs();
            // Links run before timing, so SetTiming resolves the task's elements from the new
            // rule, part, add and remove values.
            SetLinks(attrs, now);
            SetTiming(ctx, t, attrs, now);
            ((IEdit)ctx).Replace(t.With(null, attrs, null));
            return new CommandResult(null, "Task changed");
        });
        r.Command("deleteTasks", "Delete tasks", (ctx, a) =>
        {
            // IdList drops non-string entries and duplicates.
            var ids = IdList(a["tasks"]);
            if (ids.Count == 0) throw new CommandException("Say which tasks to delete (\"tasks\").");
            DeleteTasks(ctx, ids);
            // Both counts are the number of distinct ids asked for. They include ids that were not
            // tasks and leave out the subtasks removed with them.
            return new CommandResult(new JsonObject { ["deleted"] = ids.Count, ["changedCount"] = ids.Count });
        });
        r.Command("moveTask", "Move task", (ctx, a) =>
        {
            var t = ctx.Task(a);
            // The row is a 1-based position among the new siblings, and it must be a JSON integer
            // of at least 1.
            if (a["row"] is not JsonValue rv || !rv.TryGetValue<int>(out var row) || row < 1)
                throw new CommandException("Moving a task is to a row: 1 for the first.");
            var plan = Plan.Read(((IEdit)ctx).Model);
            // A missing or JSON-null parent means the top level; any value other than a string is
            // an error.
            var parent = a["parent"] is null ? null : a["parent"] is JsonValue pv && pv.TryGetValue<string>(out var p) ? p : throw new CommandException("parent is a task entity id, or none.");
            if (parent is not null && !plan.ById.ContainsKey(parent))
                throw new CommandException($"There is no IfcTask {parent}.");
            // Refusing the task itself or any of its descendants keeps the hierarchy free of
            // cycles.
            if (parent is not null && (parent == t.Id || plan.Descendants(t.Id).Contains(parent)))
                throw new CommandException("A task's parent cannot be the task itself or one of its subtasks.");
            // The task is left out of its siblings, so rows count positions after it is taken out.
            // With three other siblings, rows 1 to 4 are valid, and 4 puts it last.
            var siblings = plan.Rows.Where(x => x.Parent == parent && x.Id != t.Id).OrderBy(x => x.Order).Select(x => x.Id).ToList();
            if (row > siblings.Count + 1) throw new CommandException($"Row {row} is past the end, which is row {siblings.Count + 1}.");
            // MoveUnder takes a zero-based index.
            MoveUnder(ctx, t.Id, parent, siblings, row - 1);
            return new CommandResult(new JsonObject { ["parent"] = parent, ["row"] = row }, "Task moved");
        });
        r.Command("indent", "Indent", (ctx, a) =>
        {
            var t = ctx.Task(a);
            var plan = Plan.Read(((IEdit)ctx).Model);
            // A null parent means the task is at the top level.
            var parent = plan.ById.GetValueOrDefault(t.Id)?.Parent;
            var siblings = plan.Rows.Where(x => x.Parent == parent).OrderBy(x => x.Order).Select(x => x.Id).ToList();
            var index = siblings.IndexOf(t.Id);
            // Index 0 (first at its level) and -1 (not found among the rows) are both rejected.
            if (index < 1) throw new CommandException("Only a task with another above it at its level can be indented under that one.");
            var above = siblings[index - 1];
            var under = plan.Rows.Where(x => x.Parent == above).OrderBy(x => x.Order).Select(x => x.Id).ToList();
            // The task becomes the last child of the sibling above it. With siblings A, B and C,
            // indenting C makes it B's last child.
            MoveUnder(ctx, t.Id, above, under, under.Count);
            return new CommandResult(new JsonObject { ["changed"] = t.Id }, "Indented");
        });
        r.Command("outdent", "Outdent", (ctx, a) =>
        {
            var t = ctx.Task(a);
            var plan = Plan.Read(((IEdit)ctx).Model);
            // A task with no parent cannot be outdented.
            var parent = plan.ById.GetValueOrDefault(t.Id)?.Parent ?? throw new CommandException("The task is at the top level already.");
            var grandparent = plan.ById.GetValueOrDefault(parent)?.Parent;
            // The grandparent may be null, which is the top level; the task is left out of the
            // siblings.
            var siblings = plan.Rows.Where(x => x.Parent == grandparent && x.Id != t.Id).OrderBy(x => x.Order).Select(x => x.Id).ToList();
            // The task lands directly after its former parent. If the grandparent's children are
            // X, P and Y and the task sits under P, the index is 2, which places it between P and
            // Y.
            MoveUnder(ctx, t.Id, grandparent, siblings, siblings.IndexOf(parent) + 1);
            return new CommandResult(new JsonObject { ["changed"] = t.Id }, "Outdented");
        });
        r.Command("link", "Link tasks", (ctx, a) =>
        {
            if (!ctx.IdArg(a, "pred", out var pred) || !ctx.IdArg(a, "succ", out var succ)) throw new CommandException("A link names the task before (\"pred\") and the task after it (\"succ\").");
            var plan = Plan.Read(((IEdit)ctx).Model);
            AddLink(ctx, plan, pred!, succ!);
            return new CommandResult(new JsonObject { ["pred"] = pred, ["succ"] = succ }, "Linked");
        });
        r.Command("linkChain", "Link tasks", (ctx, a) =>
        {
            // The successor is read first, and each of succ and pred may be given as a row number
            // or an entity id.
            var succ = TaskArg(ctx, a, "succ", true) ?? throw new CommandException("A link names the task after (\"succ\"), a row or an entity id.");
            var pred = TaskArg(ctx, a, "pred") ?? throw new CommandException("A link names the task before (\"pred\"), a row or an entity id.");
            var rel = RelArg(a["relation"]);
            // An absent lag is 0; anything other than a JSON integer is rejected.
            var lag = a["lag"] is null ? 0 : a["lag"] is JsonValue lv && lv.TryGetValue<int>(out var days) ? days : throw new CommandException("A lag is a whole number of days, backwards when negative.");
            var plan = Plan.Read(((IEdit)ctx).Model);
            // NewLinks can yield several links for one request, and all of them are added against
            // the plan read once above. The response reports how many were created.
            var chain = NewLinks(plan, pred, succ, rel, lag);
            foreach (var link in chain) AddLink(ctx, plan, link.Pred, link.Succ, link.Relation, link.Lag);
            return new CommandResult(new JsonObject { ["pred"] = pred, ["succ"] = succ, ["created"] = chain.Count }, "Linked");
        });
        r.Command("updateLink", "Change link", (ctx, a) =>
        {
            if (!ctx.IdArg(a, "link", out var id) || id is null) throw new CommandException("A link has an id.");
            var entity = ((IEdit)ctx).Model.GetRelation(id) ?? throw new CommandException("There is no such link.");
            var link = TaskLink.From(entity) ?? throw new CommandException("There is no such link.");
            // Relation and lag keep the link's current values when their keys are absent. A "lag"
            // key present with a null value fails, because null is not a JsonValue.
            var rel = a.ContainsKey("relation") ? RelArg(a["relation"]) : link.Relation;
            var lag = !a.ContainsKey("lag") ? link.Lag : a["lag"] is JsonValue lv && lv.TryGetValue<int>(out var days) ? days : throw new CommandException("A lag is a whole number of days, backwards when negative.");
            // Other attributes on the relation are carried over, and pred and succ are rewritten
            // unchanged.
            var attrs = entity.Attrs?.DeepClone().AsObject() ?? new JsonObject();
            TaskLink.WriteOnto(attrs, link.Pred, link.Succ, rel, lag);
            ((IEdit)ctx).ReplaceRelation(entity with { Attrs = attrs });
            return new CommandResult(new JsonObject { ["link"] = id }, "Link changed");
        });
        r.Command("unlink", "Unlink tasks", (ctx, a) =>
        {
            var plan = Plan.Read(((IEdit)ctx).Model);
            string? id = null;
            // An explicit link id wins; otherwise the link is found from the pred/succ pair.
            if (!ctx.IdArg(a, "link", out id) || id is null)
            {
                if (!ctx.IdArg(a, "pred", out var pred) || !ctx.IdArg(a, "succ", out var succ))
                    throw new CommandException("Unlinking names a link (\"link\") or the two tasks it joins (\"pred\" and \"succ\").");
                id = TaskLink.Between(plan, pred!, succ!)?.Id;
            }
            // This covers both a pair with no link between it and a link id no longer in the
            // model.
            if (id is null || ((IEdit)ctx).Model.GetRelation(id) is null) throw new CommandException("There is no such link.");
            ((IEdit)ctx).RemoveRelation(id);
            return new CommandResult(new JsonObject { ["link"] = id }, "Unlinked");
        });
        r.Command("setPredecessors", "Predecessors", (ctx, a) => new SetChainEditor().Edit(ctx, a));
        r.Command("setCalendar", "Work calendar", (ctx, a) =>
        {
            var s = ctx.Schedule();
            string? id = null;
            // An absent or null calendar leaves id null, which removes the schedule's workCalendar
            // attribute.
            if (a["calendar"] is not null && !ctx.IdArg(a, "calendar", out id))
                throw new CommandException("Say the work calendar as an entity id, or say none („calendar: null”) to work on the built-in one.");
            // A given id must name an IfcWorkCalendar entity.
            if (id is not null && ((IEdit)ctx).Model.Get(id)?.Class != "IfcWorkCalendar") throw new CommandException($"{id} is not a work calendar.");
            var attrs = s.CloneAttrs();
            if (id is null) attrs.Remove("workCalendar");
            else attrs["workCalendar"] = id;
            ((IEdit)ctx).Replace(s.With(null, attrs, null));
            return new CommandResult(new JsonObject { ["id"] = s.Id }, id is null ? "Work calendar off" : "Work calendar changed");
        });
        // Only a mode of "new", in any case, passes true; a missing or different mode passes
        // false.
        r.Command("importMsp", "Import MS Project XML", (ctx, a) => new CommandResult(ImportInto(ctx, CdeImport.Part(a), string.Equals((string?)a["mode"], "new", StringComparison.OrdinalIgnoreCase))));
        r.Command("assign", "Add to task", (ctx, a) =>
        {
            var t = ctx.Task(a);
            var added = IdList(a["elements"]);
            if (added.Count == 0) throw new CommandException("Say what to assign (\"elements\").");
            // New element ids are appended to the task's "add" list in order, skipping ids already
            // there.
            var work = IdList(t.Attrs["add"]);
            work.AddRange(added.Where(id => !work.Contains(id)).ToList());
            var attrs = t.CloneAttrs();
            WriteIds(attrs, "add", work);
            // The same ids come off the "remove" list, so an element is not both added and
            // removed. An emptied list drops its key.
            WriteIds(attrs, "remove", IdList(t.Attrs["remove"]).Except(added).ToList());
            ((IEdit)ctx).Replace(t.With(null, attrs, null));
            return new CommandResult(new JsonObject { ["task"] = t.Id }, "Added to task");
        });
        r.Command("ruleFromSelection", "Task rule", (ctx, a) =>
        {
            var rule = TaskRule.FromSelection(ctx, a);
            // The rule is matched against every candidate element, since Resolve gets no plan
            // here, and ApplyRule's result is reported as "assigned".
            var made = ApplyRule(ctx, rule, TaskElements.Resolve(ctx, null).Match(rule));
            return new CommandResult(new JsonObject { ["task"] = rule.Task, ["assigned"] = made }, "Schedule includes the task");
        });

        RegisterGenerator(r);
        RegisterSimulation(r);
        RegisterProgress(r);
        RegisterResources(r);
        r.Service<IVersionCompare>(new ScheduleCompare());
        r.Service<IWorkSchedules>(new ScheduleTimesOf());
        r.Query("schedule", (ctx, a) =>
        {
            var g = Plan.Read(ctx.Model);
            // Solve catches solver failures, so the query still answers, with placeholder dates
            // and the error text.
            var (solved, error) = Solve(g);
            return new JsonObject
            {
                ["planned"] = new JsonArray(g.Rows.Select(row =>
                {
                    // Both the solver result and Solve's fallback supply times for the rows,
                    // looked up here by task id.
                    var times = solved.Times[row.Id];
                    return (JsonNode)new JsonObject
                    {
                        ["task"] = row.Id,
                        ["name"] = row.Name,
                        ["outline"] = g.Wbs[row.Id],
                        ["parent"] = row.Parent,
                        ["plannedStart"] = D(times.Start),
                        ["plannedFinish"] = D(times.Finish),
                    };
                }).ToArray()),
                ["start"] = D(g.Start),
                ["error"] = error,
            };
        });
        // Retiming works every task's times out again from its own fields and the norm table; summary tasks are left to their subtasks.
        r.Command("retimeFromFields", "Retime from fields", (ctx, a) =>
        {
            var c = Retime(ctx);
            // The counts come from Retime's JSON result.
            return new CommandResult(c, $"Retimed {(int)c["timed"]!} tasks, {(int)c["changed"]!} of them changed");
        });
        r.Query("taskFields", (ctx, a) =>
        {
            var tasks = new List<Entity>();
            if (a["task"] is not null)
            {
                // A given task is a row number and must be a JSON integer; otherwise the selected
                // IfcTask entities are used.
                if (a["task"] is not JsonValue tv || !tv.TryGetValue<int>(out var row)) throw new CommandException("task is a row number.");
                var t = Plan.Read(ctx.Model).Find(row) ?? throw new CommandException($"There is no task at row {row}.");
                // The row found in the plan is assumed to exist in the model as an entity.
                tasks.Add(ctx.Model.Get(t.Id)!);
            }
            else tasks.AddRange(ctx.Selected(["IfcTask"]));
            var result = new JsonArray();
            // The fields of all chosen tasks are flattened into one list.
            foreach (var f in tasks.SelectMany(x => x.Fields))
                result.Add(new JsonObject { ["id"] = f.Id, ["field"] = f.Field, ["kind"] = f.Kind, ["blob"] = f.BlobRef });
            return new JsonObject { ["fields"] = result };
        });
        // The on-screen Gantt's data with its field values, and the values behind the planner's @field columns.
        r.Query("scheduleOf", (q, a) => ScheduleJson(q));
        r.Query("tasksOf", (q, a) => TaskFields.Query(q, a));
        r.Query("ruleOptions", (ctx, a) => RuleOptions(ctx));
        r.Query("unlinked", (ctx, a) =>
        {
            // The "link" argument names the task being looked at.
            var task = ctx.String(a, "link") ?? throw new CommandException("Say which task is looked at (\"link\").");
            var plan = Plan.Read(ctx.Model);
            // The answer leaves out the task itself and its direct predecessors and successors
            // from the plan.
            var linked = plan.Predecessors[task].Concat(plan.Successors[task]).Append(task).ToHashSet();
            return new JsonObject { ["tasks"] = new JsonArray(plan.Rows.Where(x => !linked.Contains(x.Id)).Select(x => (JsonNode)x.Id).ToArray()) };
        });
        r.Query("holidays", (ctx, a) =>
        {
            // Holidays come from the named calendar's table and are written as dates with
            // WorkCalendar.Date.
            var table = SchedulesModule.TableFrom(ctx.Model, ctx.String(a, "calendar"));
            return new JsonObject { ["dates"] = new JsonArray(table.Holidays.Select(d => (JsonNode)D(d)).ToArray()) };
        });
        r.Query("exportMsp", (ctx, a) => new JsonObject { ["text"] = MspExport.Write(ctx.Model, ctx.InScope) });
        // The workbook bytes are returned as base64 text under a fixed file name.
        r.Query("exportXlsx", (ctx, a) => new JsonObject { ["xlsx"] = System.Convert.ToBase64String(new XlsxExport(ctx, ctx.InScope).Workbook()), ["name"] = "schedule.xlsx" });
    }

    /// <summary>
    /// A non-array gives an empty list. Non-string items are dropped, and duplicates removed,
    /// keeping first-seen order.
    /// </summary>
    private static List<string> IdList(JsonNode? n) =>
        n is JsonArray list
            ? list.Select(x => x is JsonValue v && v.TryGetValue<string>(out var id) ? id : null).OfType<string>().Distinct().ToList()
            : [];

    /// <summary>
    /// An empty list removes the key instead of storing [], so "no ids" is always written as an
    /// absent key.
    /// </summary>
    private static void WriteIds(JsonObject attrs, string key, IReadOnlyList<string> ids)
    {
        if (ids.Count == 0)
        {
            attrs.Remove(key);
            return;
        }
        attrs[key] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray());
    }

    /// <summary>
    /// Only keys present in the arguments are touched. A rule object is checked and normalised by
    /// TaskRule.Check, and null removes it. A part that TaskParts.Parse returns as null removes the
    /// stored part.
    /// </summary>
    private static void SetLinks(JsonObject attrs, JsonObject a)
    {
        if (a.ContainsKey("rule"))
        {
            if (a["rule"] is JsonObject) attrs["rule"] = TaskRule.Check(a["rule"]).ToJson();
            else if (a["rule"] is null) attrs.Remove("rule");
            else throw new CommandException("A task's rule is an object (classes, types, storeys, materials, groups, phases, conditions), or null.");
        }
        if (a.ContainsKey("part"))
        {
            var part = TaskParts.Parse(a["part"]);
            if (part is not null) attrs["part"] = part;
            else attrs.Remove("part");
        }
        if (a.ContainsKey("add")) WriteIds(attrs, "add", IdList(a["add"]));
        if (a.ContainsKey("remove")) WriteIds(attrs, "remove", IdList(a["remove"]));
    }

    /// <summary>
    /// Returns null and leaves attrs as they are when no timing field or crew is given. It does the
    /// same when link keys are given but the task has neither a duration field nor a quantity
    /// field. Otherwise it writes the fields and recomputes timing into attrs.
    /// </summary>
    private static JsonObject? SetTiming(ICommandContext ctx, Entity e, JsonObject attrs, JsonObject a)
    {
        var fields = new[] { "durationField", "quantityField", "norm" };
        if (!fields.Any(a.ContainsKey) && !a.ContainsKey("crew")
            && (!TaskLinkData.Keys.Any(a.ContainsKey) || (attrs["durationField"] ?? attrs["quantityField"]) is null))
            return null;
        foreach (var key in fields)
        {
            if (!a.ContainsKey(key)) continue;
            var value = ((string?)a[key])?.Trim();
            // A blank or null value removes that field rather than storing an empty string.
            if (string.IsNullOrEmpty(value))
            {
                attrs.Remove(key);
                continue;
            }
            if (key != "norm")
            {
                // Duration and quantity fields that hold a formula are checked, unless
                // ParamFormulas treats the formula as a template.
                var formula = ElementFields.FormulaOf(value);
                if (formula is not null && !ParamFormulas.IsTemplate(formula)) ParamFormulas.Check(formula);
            }
            // A norm must exist in the project's norm table.
            if (key == "norm" && Norms.Of(((IEdit)ctx).Model).Find(value) is null)
                throw new CommandException($"The project has no norm „{value}”.");
            attrs[key] = value;
        }
        if (a.ContainsKey("crew"))
        {
            if (a["crew"] is null) attrs.Remove("crew");
            else if (Json.Number(a["crew"]) is double crew && crew >= 1 && crew <= 1000) attrs["crew"] = (int)Math.Round(crew);
            else throw new CommandException("A crew is a number of people, 1 or more.");
        }
        // The task is rebuilt from the pending attrs, so element resolution sees this edit's
        // values.
        var task = Plan.ReadTask(new Entity(e.Id, e.Class, e.Name, attrs, e.PredefinedType));
        var elements = TaskElements.Resolve(ctx, null);
        TaskTiming.Apply(attrs, elements.Of(task), elements, Norms.Of(((IEdit)ctx).Model), Plan.Read(((IEdit)ctx).Model).Calendar.Hours);
        return attrs;
    }

    /// <summary>
    /// Non-summary tasks are retimed one by one against a single plan, element set and norm table.
    /// Tasks whose entity is gone, or for which TaskTiming.Apply returns false, are skipped and not
    /// counted as timed. A task counts as changed only when its serialised attributes differ, and
    /// only those tasks are replaced.
    /// </summary>
    private static JsonObject Retime(ICommandContext ctx)
    {
        var plan = Plan.Read(((IEdit)ctx).Model);
        var elements = TaskElements.Resolve(ctx, plan);
        var norms = Norms.Of(((IEdit)ctx).Model);
        var timed = 0;
        var changed = 0;
        foreach (var task in plan.Rows)
        {
            if (plan.IsSummary(task.Id)) continue;
            var entity = ((IEdit)ctx).Model.Get(task.Id);
            if (entity is null) continue;
            var attrs = entity.CloneAttrs();
            // A task with no elements gets an empty map instead of null.
            if (!TaskTiming.Apply(attrs, elements.ByTask.GetValueOrDefault(task.Id) ?? new Dictionary<string, ulong>(), elements, norms, plan.Calendar.Hours)) continue;
            timed++;
            if (attrs.ToJsonString() != entity.Attrs.ToJsonString())
            {
                ((IEdit)ctx).Replace(entity.With(null, attrs, null));
                changed++;
            }
        }
        return new JsonObject { ["timed"] = timed, ["changed"] = changed };
    }

    /// <summary>
    /// Builds the pick-lists for task rules from the candidate elements, each tallied through
    /// Tally.
    /// </summary>
    private static JsonObject RuleOptions(IQueryContext q)
    {
        var links = TaskElements.Resolve(q, null);
        var m = q.Model;
        var storeyOrder = Spatial.Storeys(m).Select((s, i) => (s.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // Ids that are not in the model give null, and OfType drops them from the storey list.
        JsonObject? Named(string id) => m.Get(id) is { } e ? new JsonObject { ["id"] = id, ["name"] = e.Name } : null;
        // Storeys follow the building's spatial order, with storeys outside that order last
        // (int.MaxValue). A JsonNode can have only one parent, so the sorted objects are cloned
        // before going into the new array.
        var storeys = Tally(links.Candidates.Select(f => f.Storey), Named).OfType<JsonObject>()
            .OrderBy(o => storeyOrder.GetValueOrDefault((string)o["id"]!, int.MaxValue))
            .Select(o => o.DeepClone())
            .ToArray();
        var settings = PhasesModule.Settings(m);
        // The phase matching the settings' DefaultCreated phase is flagged as the default.
        var defaultPhase = settings.DefaultCreated?.Id ?? "";
        return new JsonObject
        {
            ["classes"] = Tally(links.Candidates.Select(f => f.Element.Class), c => new JsonObject { ["id"] = c, ["name"] = c }),
            ["types"] = Tally(links.Candidates.Select(f => f.Type), Named),
            ["storeys"] = new JsonArray(storeys),
            ["materials"] = Tally(links.Candidates.SelectMany(f => f.Materials), Named),
            ["groups"] = Tally(links.Candidates.Select(f => f.Group), Named),
            ["phases"] = new JsonArray(settings.Phases.Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.Name, ["kind"] = p.Kind, ["default"] = p.Id == defaultPhase }).ToArray()),
            ["demolished"] = new JsonArray(settings.Phases
                .Select(p => (Phase: p, Count: links.Candidates.Count(f => f.Demolished == p.Id)))
                .Where(x => x.Count > 0)
                .Select(x => (JsonNode)new JsonObject { ["id"] = x.Phase.Id, ["name"] = x.Phase.Name, ["kind"] = x.Phase.Kind, ["count"] = x.Count })
                .ToArray()),
            ["categories"] = new JsonArray(Materials.Categories.Select(c => (JsonNode)c).ToArray()),
        };
    }

    /// <summary>
    /// Each key is optional, and all changes go out in one Replace. Dates pass through DateArg and
    /// are stored in WorkCalendar's form. A blank or null status date removes it, and gantt
    /// settings that are null or empty are removed. A given name is trimmed and must not be empty.
    /// </summary>
    private static void UpdateSchedule(ICommandContext ctx, Entity s, JsonObject a)
    {
        var attrs = s.CloneAttrs();
        if (a.ContainsKey("start")) attrs["start"] = WorkCalendar.Date(DateArg(a["start"], "start"));
        if (a.ContainsKey("dataDate"))
        {
            if ((string?)a["dataDate"] is { Length: > 0 }) attrs["dataDate"] = WorkCalendar.Date(DateArg(a["dataDate"], "status date"));
            else attrs.Remove("dataDate");
        }
        if (a.ContainsKey("gantt"))
        {
            var gantt = GanttSettings.Check(a["gantt"]);
            if (gantt is not null && !gantt.IsEmpty) attrs["gantt"] = gantt.ToJson();
            else attrs.Remove("gantt");
        }
        var name = s.Name;
        if (a.ContainsKey("name"))
        {
            name = ((string?)a["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) throw new CommandException("A schedule has a name.");
        }
        ((IEdit)ctx).Replace(s.With(name, attrs, null));
    }

    /// <summary>Works the schedule out; when that fails every task sits on the first working day and the reason comes back with it.</summary>
    public static (CpmResult Result, string? Error) Solve(Plan p, bool levelled = true)
    {
        try
        {
            // The levelled flag goes to Cpm.Solve unchanged.
            return (Cpm.Solve(p, levelled), null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The fallback puts every task's start and finish on the date NextWorking gives from
            // the plan start, with zero for the numeric values.
            var start = p.Calendar.NextWorking(p.Start, false);
            var times = p.Rows.ToDictionary(t => t.Id, t => new TaskTimes(start, start, start, start, 0, 0, false, 0, "planned", 0));
            // A CommandException's message is returned as it is, and other failures get a prefix.
            // OutOfMemoryException is not caught.
            return (new CpmResult(times, start, new HashSet<string>()), e is CommandException ? e.Message : "The schedule could not be worked out: " + e.Message);
        }
    }

    private static string D(DateOnly d) => WorkCalendar.Date(d);
}
