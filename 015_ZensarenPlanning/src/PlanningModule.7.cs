using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Phases;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>
/// The schedule: tasks linked by finish-to-start sequences (IfcRelSequence),
/// timed by the project calendar, and shown as rectangles on a Gantt chart.
/// </summary>
public sealed partial class PlanningModule : IZensarenModule, IDeletion
{
    public void Activate(IModuleSite site)
    {
        site.AddCommand(new CommandDeclaration<JsonObject>("schedule.generate", GenSpec.ParseArgs, (ctx, a) =>
        {
            var spec = SpecOf(ctx.Model, a);
            // A start in the arguments overrides the start taken from the specification.
            if (a.ContainsKey("start"))
                spec = spec with { Start = DateArg(a["start"], "start") };
            var outcome = Generator.Build(new CommandQuery(ctx), spec, Keep(a), ctx.NewId);
            Generator.Apply(ctx, outcome);
            return new JsonObject
            {
                ["tasks"] = outcome.Tasks.Count,
                ["made"] = outcome.Made.Count,
                ["removed"] = outcome.Removed.Count,
                ["kept"] = outcome.Tasks.Count(t => t.Bool("own") || t.Str("gen") == null),
            };
        }));

        site.AddCommand("schedule.fromStart", (ctx, a) =>
        {
            var (schedule, calendar) = EnsureSchedule(ctx);
            // Without a name or start, the schedule and calendar are only ensured and nothing is
            // rewritten.
            if (a.ContainsKey("name") || a.ContainsKey("start"))
                UpdateSchedule(ctx, schedule, a);
            return new JsonObject { ["id"] = schedule.Id, ["calendar"] = calendar.Id };
        });

        site.AddCommand("schedule.setSchedule", (ctx, a) =>
        {
            var (schedule, _) = EnsureSchedule(ctx);
            UpdateSchedule(ctx, schedule, a);
            return null;
        });

        // A new task goes before or after a given task, or last under
        // a given parent, else last at the top level.
        site.AddCommand("plan.addTask", (ctx, a) =>
        {
            var (schedule, _) = EnsureSchedule(ctx);
            var plan = Plan.Read(ctx.Model);
            // Only a JSON true makes a milestone; a string or number does not.
            var milestone = a["milestone"] is JsonValue m && m.TryGetValue<bool>(out var ms) && ms;
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n
                : milestone ? "Milestone" : "New task";
            // A new task without a duration gets 5 days, and a negative one is raised to 0.
            var duration = milestone ? 0
                : a.ContainsKey("duration") ? Math.Max(0, Days(a["duration"], "duration")) : 5;

            string? parent = null;
            List<string> siblings;
            int index;
            // A before or after id that is not in the plan falls through to the parent rule, so a
            // stale id still adds the task.
            if ((string?)a["before"] is string before && plan.ById.ContainsKey(before))
            {
                parent = ParentIn(plan, before);
                siblings = SiblingsOf(plan, parent);
                index = siblings.IndexOf(before);
            }
            else if ((string?)a["after"] is string after && plan.ById.ContainsKey(after))
            {
                parent = ParentIn(plan, after);
                siblings = SiblingsOf(plan, parent);
                index = siblings.IndexOf(after) + 1;
            }
            else
            {
                parent = (string?)a["parent"] is string under && plan.ById.ContainsKey(under)
                    ? under : null;
                siblings = SiblingsOf(plan, parent);
                index = siblings.Count;
            }

            var id = ctx.NewId();
            // Order is 1-based here; Renumber then rewrites the numbers of all siblings so they
            // stay dense.
            var planned = new JsonObject { ["schedule"] = schedule.Id, ["order"] = index + 1, ["duration"] = duration };
            if (parent != null)
                planned["parent"] = parent;
            if (milestone)
                planned["milestone"] = true;
            ctx.Add(new Entity(id, "IfcTask", name, planned));
            siblings.Insert(index, id);
            Renumber(ctx, siblings);
            return new JsonObject { ["id"] = id };
        });

        // Every attribute is optional: a task is edited one box at a
        // time, and a caretaker who ticks "own" keeps their own start
        // and finish — the planner stops rewriting that row.
        site.AddCommand(new CommandDeclaration<JsonObject>("plan.update", UpdateArgs.Parse, (ctx, a) =>
        {
            var task = RequireTask(ctx.Model, (string)a["id"]);
            var plan = Plan.Read(ctx.Model);
            var isSummary = plan.IsSummary(task.Id);
            // An absent name keeps the old one, but a blank name sent on purpose is refused.
            var name = a.ContainsKey("name")
                ? ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n
                    : throw new CommandException("A task has a name.")
                : null;
            string? preType = null;
            if (a.ContainsKey("kind"))
            {
                // An empty or null kind clears the predefined type; the empty string is turned
                // into null when the entity is written.
                preType = (string?)a["kind"] switch
                {
                    string k when Plan.Kinds.Contains(k) => k,
                    var k when k is null or "" => "",
                    _ => throw new CommandException("Not a kind of task IFC knows."),
                };
            }
            // Any timing field on a summary is refused before anything is changed, so a mixed edit
            // is rejected whole.
            if (isSummary && (a.ContainsKey("duration") || a.ContainsKey("finish") || a.ContainsKey("start") ||
                              a.ContainsKey("milestone") || a.ContainsKey("constraint") ||
                              a["durationField"] != null || a["quantityField"] != null))
                throw new CommandException("A summary task takes its dates from the tasks under it.");

            var attrs = task.CloneAttrs();
            // A milestone has no duration, whatever it had before.
            if (a.ContainsKey("milestone"))
            {
                if (a["milestone"] is JsonValue m && m.TryGetValue<bool>(out var milestone) && milestone)
                {
                    attrs["milestone"] = true;
                    attrs["duration"] = 0;
                }
                else
                {
                    attrs.Remove("milestone");
                    // A task that stops being a milestone is given a day
                    // of work if it had none.
                    if (task.Num("duration", 0) <= 0)
                        attrs["duration"] = 1;
                }
            }

            // A duration sent with a milestone flag wins, because it is applied after it: zero
            // makes a milestone and anything else clears it.
            if (a.ContainsKey("duration"))
            {
                var days = Days(a["duration"], "duration");
                if (days < 0) throw new CommandException("A duration is not negative.");
                attrs["duration"] = days;
                if (days == 0)
                    attrs["milestone"] = true;
                else
                    attrs.Remove("milestone");
            }

            if (a.ContainsKey("constraint"))
            {
                var c = (string?)a["constraint"];
                if (c is null or "" or "asap")
                {
                    attrs.Remove("constraint");
                    attrs.Remove("constraintDate");
                }
                else
                {
                    if (!Plan.Constraints.Contains(c))
                        throw new CommandException("A constraint is snet (start no earlier than) or mso (must start on).");
                    attrs["constraint"] = c;
                    // With no date given, the schedule is solved strictly and the task's current
                    // start becomes the constraint date.
                    attrs["constraintDate"] = WorkCalendar.Date(a.ContainsKey("constraintDate")
                        ? DateArg(a["constraintDate"], "constraint's date")
                        // A new constraint with no date is taken as holding
                        // the task where it already begins.
                        : Solve(ReadResolved(ctx.Query), strict: true).Model.Times[task.Id].Start);
                }
            }
            else if (a.ContainsKey("constraintDate") && attrs["constraint"] != null)
                attrs["constraintDate"] = WorkCalendar.Date(DateArg(a["constraintDate"], "constraint's date"));

            // Sent to a date, a task is taken as holding to it.
            if (a.ContainsKey("start"))
            {
                var start = DateArg(a["start"], "start");
                // A must-start-on constraint keeps its kind and only takes the new date; any other
                // task, or one with no constraint, becomes start-no-earlier-than.
                if ((string)attrs["constraint"]! != "mso") attrs["constraint"] = "snet";
                attrs["constraintDate"] = WorkCalendar.Date(start);
                attrs.Remove("levelStart");
            }
            // And to a finish, at the duration that fits: the work days
            // between its start and that finish, inclusive.
            if (a.ContainsKey("finish"))
            {
                var finish = DateArg(a["finish"], "finish");
                // A start sent in the same call is moved to the next working day for this task's
                // wet flag, so the duration is counted from the day work can begin.
                var start = a.ContainsKey("start")
                    ? plan.Calendar.NextWorking(DateArg(a["start"], "start"),
                        task.Bool("wet"))
                    : Solve(ReadResolved(ctx.Query), strict: true).Model.Times[task.Id].Start;
                // The finish is taken as inclusive, so one day is added before counting work days.
                // A Monday start with a Wednesday finish on a weekday calendar gives 3. The
                // duration is never below 1, even when the finish falls before the start.
                attrs["duration"] = Math.Max(1, plan.Calendar.WorkingDays(start,
                    finish.AddDays(1), attrs["wet"] is JsonValue wv && wv.TryGetValue<bool>(out var wvv) && wvv));
                attrs.Remove("milestone");
            }

            if (a.ContainsKey("wet"))
            {
                if (a["wet"] is JsonValue w && w.TryGetValue<bool>(out var v) && v)
                    attrs["wet"] = true;
                else
                    attrs.Remove("wet");
            }

            if (a.ContainsKey("notes"))
            {
                if (((string?)a["notes"])?.Trim() is { Length: > 0 } memo)
                    attrs["notes"] = memo;
                else
                    attrs.Remove("notes");
            }

            SetLinks(attrs, a);

            // Timing changes, when there are any, replace the attributes built so far, so they
            // must come after every plain edit above.
            var timing = SetTiming(ctx, task, attrs, a);
            if (timing != null)
                attrs = timing;

            if (a.ContainsKey("own"))
            {
                if (a["own"] is JsonValue v && v.TryGetValue<bool>(out var own) && own)
                    attrs["own"] = true;
                else
                    attrs.Remove("own");
            }
            else if (task.Str("gen") != null && OwnKeys.Any(a.ContainsKey))
                // A duration, a date or a constraint moves this task
                // by hand, so the orders stop moving it.
                attrs["own"] = true;

            ctx.Replace(new Entity(task.Id, task.Class, name ?? task.Name, attrs,
                preType == null ? task.PredefinedType : preType.Length == 0 ? null : preType));
            return null;
        }));

        // Delete the highlighted tasks.
        site.AddCommand(new CommandDeclaration<JsonObject>("plan.delete", Ids.Parse, (ctx, a) =>
        {
            var ids = Args.Ids(a);
            // An empty selection is refused rather than treated as nothing to do.
            if (ids.Count == 0) throw new CommandException("Select the tasks to delete.");
            DeleteTasks(ctx, ids);
            return null;
        }));

        // Move a task up or down among its siblings. Only the order
        // number changes, numbering that is dense in schedule order.
        site.AddCommand(new CommandDeclaration<JsonObject>("plan.move", MoveArgs.Parse, (ctx, a) =>
        {
            var task = RequireTask(ctx.Model, (string)a["id"]);
            var plan = Plan.Read(ctx.Model);
            var siblings = SiblingsOf(plan, ParentIn(plan, task.Id));
            var index = siblings.IndexOf(task.Id);
            // The offset is rounded to whole steps and clamped to the sibling range, so the task
            // moves at most to the ends. For example, index 2 with offset -5 lands at 0, and
            // offset 0.6 moves one step down.
            var to = Math.Clamp(index + (int)Math.Round(Json.Number(a["offset"]) ?? 0), 0, siblings.Count - 1);
            // When the clamp leaves the task where it was, nothing is written.
            if (index == to) return null;
            siblings.RemoveAt(index);
            siblings.Insert(to, task.Id);
            Renumber(ctx, siblings);
            return null;
        }));

        // Indent the highlighted tasks, walked in schedule order: each
        // goes under the task above it at its level, and a task whose
        // parent is highlighted too moves along with that parent.
        site.AddCommand(new CommandDeclaration<JsonObject>("plan.indent", Ids.Parse, (ctx, a) =>
        {
            var ids = Args.Ids(a);
            var plan = Plan.Read(ctx.Model);
            var done = 0;
            var nested = new List<string>();
            foreach (var id in ids.Where(plan.ById.ContainsKey).OrderBy(x => plan.ById[x].Num("order", 0)))
            {
                // The plan is read again for each task, because earlier indents in this loop have
                // already changed parents and siblings.
                plan = Plan.Read(ctx.Model);
                var parent = ParentIn(plan, id);
                // A task whose parent is also highlighted is left where it is, so it stays under
                // that parent as the parent moves.
                if (parent != null && ids.Contains(parent)) continue;
                var siblings = SiblingsOf(plan, parent);
                var index = siblings.IndexOf(id);
                // The first task at its level has nothing above it to go under, so it is skipped
                // rather than failing the whole command.
                if (index <= 0) continue;
                var under = siblings[index - 1];
                var underSiblings = SiblingsOf(plan, under);
                // A link from the new parent to the task goes.
                foreach (var link in plan.Links.Where(l => l.Before == under && l.After == id))
                    ctx.RemoveRelation(link.Id);
                Set(ctx, ctx.Model.Get(id), attrs => attrs["parent"] = under);
                underSiblings.Add(id);
                Renumber(ctx, underSiblings);
                DropNestedLinks(ctx, nested);
                done++;
            }
            // The command fails only when no highlighted task could move; skipped ones alone do
            // not raise an error.
            if (done == 0)
                throw new CommandException("A task is indented under the task above it at its level: the first has none.");
            return Dropped(nested);
        }));

        // Outdent walks the highlighted tasks from the last: each moves
        // out to follow its summary, and the tasks below it there go
        // under it.
        site.AddCommand(new CommandDeclaration<JsonObject>("plan.outdent", Ids.Parse, (ctx, a) =>
        {
            var ids = Args.Ids(a);
            var plan = Plan.Read(ctx.Model);
            var done = 0;
            var nested = new List<string>();
            // Walking from the last keeps a later highlighted sibling out of reach of an earlier
            // one. Otherwise the earlier task would first take it under itself as one of the tasks
            // below.
            foreach (var id in ids.Where(plan.ById.ContainsKey).OrderByDescending(x => plan.ById[x].Num("order", 0)))
            {
                var now = Plan.Read(ctx.Model);
                var parent = ParentIn(now, id);
                if (parent == null) continue;
                var siblings = SiblingsOf(now, parent);
                var index = siblings.IndexOf(id);

                // The tasks below it at its level are taken under it.
                var own = SiblingsOf(now, id);
                foreach (var (moved, k) in siblings.Skip(index + 1).ToList().Select((x, k) => (x, k)))
                {
                    // Links are recorded where their two ends share a context.
                    foreach (var link in now.Links.Where(l => l.Before == id && l.After == moved))
                        ctx.RemoveRelation(link.Id);
                    Set(ctx, ctx.Model.Get(moved), attrs => attrs["parent"] = id);
                    own.Add(moved);
                }
                Renumber(ctx, own);

                var grand = ParentIn(now, parent);
                var outer = SiblingsOf(now, grand);
                // The task lands directly after its old summary, among the summary's own siblings.
                outer.Insert(outer.IndexOf(parent) + 1, id);
                // A task moved to the top level loses its parent attribute entirely rather than
                // holding a null.
                Set(ctx, ctx.Model.Get(id), attrs => { if (grand is null) attrs.Remove("parent"); else attrs["parent"] = grand; });
                Renumber(ctx, outer);
                DropNestedLinks(ctx, nested);
                done++;
            }
            if (done == 0)
                throw new CommandException("Only a task under a summary can be outdented.");
            return Dropped(nested);
        }));
    }
}
