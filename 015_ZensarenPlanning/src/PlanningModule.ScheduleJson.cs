/*
 * Builds one JSON document for a whole schedule. It reads the resolved plan and its
 * task-to-element mapping, solves the critical path once, then walks the plan rows in order to
 * emit one task object each. After the tasks come the links, calendar, non-working days, plan-wide
 * progress, baseline summary, costs, element coverage and temporaries. Costs come from an optional
 * IScheduleCosts service. Writable task fields and the colour legend are built only when the
 * schedule's Gantt settings are not empty.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>The project-planning object type: a new query (<c>EntityType = "plan"</c>) that
/// assembles one plan as schedule-ready element rows from a project, its milestones and
/// activities.</summary>
public sealed partial class PlanningModule :
    IZensarenModule, IDeletion
{
    /// <summary>The whole schedule as one document. The CPM runs once every read, however many
    /// pieces of it the page fetches.</summary>
    public static JsonObject ScheduleJson(IQueryContext q)
    {
        IModelView model = q.Model;
        Plan plan = ReadResolved(q, out TaskElements tasks);
        (CpmResult cpm, string problem) = Solve(plan, true);
        (List<ElementFacts> unlinked, List<(ElementFacts, List<LayerFact>)> partial) =
            tasks.Unlinked();
        // Costs are skipped when the plan has no rows, or when no IScheduleCosts service is
        // registered (the null-conditional call then yields null). Every later cost output checks
        // this null.
        ScheduleCosts? ratesCosts = plan.Rows.Count == 0 ? null :
            q.Services.Get<IScheduleCosts>()?.Costs(
                q, ScheduleTimesOf.Of(plan, cpm, tasks));
        // Incoming links are grouped by target task, and each group is sorted by its source task's
        // row position. A source missing from RowOf sorts at the default value. This order is the
        // order of the "predecessors" text below.
        Dictionary<string, List<PlanLink>> byTo = plan.Links.GroupBy(l => l.To).ToDictionary(
            g => g.Key, g => g.OrderBy(l =>
                plan.RowOf.GetValueOrDefault(l.From)).ToList());

        // Each task's writable fields and the schedule's own colour legend.
        GanttSettings sched = GanttSettings.Of(plan.Schedule);
        // When non-null, this is keyed by task id and then by field name.
        Dictionary<string, Dictionary<string, TaskFieldValue>>? taskFields = sched.IsEmpty
            ? null
            : TaskFields.All(plan, model, tasks, sched.Fields);
        string? colourBy = sched.ColourBy;
        // The legend needs both a colour-by field and the task fields. It is fed each task's value
        // for that one field.
        List<(string Value, string Colour, int Tasks)>? legend = colourBy != null
            && taskFields != null ? TaskFields.Legend(
            sched, taskFields.Values.Select(v => v[colourBy])) : null;

        JsonArray tasksOut = [];
        foreach (PlanTask t in plan.Rows)
        {
            // The indexer requires that every plan row has solved times, or the lookup throws.
            TaskTimes times = cpm.Times[t.Id];
            bool summary = plan.IsSummary(t.Id);
            // A non-summary task flagged as a milestone, or with zero duration, is reported as a
            // milestone with duration 0. For example, Milestone true with Duration 3 outputs 0.
            // Summary rows report the solved duration rather than their own.
            bool chaseFinish = !summary && (t.Milestone || t.Duration == 0);
            // If lateFinish is after lateStart, it is shown one day earlier; otherwise it equals
            // lateStart. For example, lateStart 3 Mar and lateFinish 6 Mar give 5 Mar. The parent
            // is emitted only when that id is itself in the plan.
            JsonObject entry = new()
            {
                ["id"] = t.Id, ["row"] = plan.RowOf[t.Id], ["name"] = t.Name,
                ["wbs"] = plan.Wbs[t.Id], ["level"] = plan.Level[t.Id],
                ["parent"] = t.Parent != null && plan.ById.ContainsKey(t.Parent)
                    ? t.Parent : null, ["summary"] = summary,
                ["milestone"] = chaseFinish, ["duration"] = summary ? times.Duration
                    : chaseFinish ? 0 : t.Duration, ["start"] = D(times.Start),
                ["finish"] = D(times.Finish), ["lateStart"] = D(times.LateStart),
                ["lateFinish"] = D(times.LateFinish > times.LateStart
                    ? times.LateFinish.AddDays(-1) : times.LateStart),
                ["totalFloat"] = times.TotalFloat, ["freeFloat"] = times.FreeFloat,
                ["critical"] = times.Critical, ["predecessors"] = string.Join(", ",
                    (byTo.GetValueOrDefault(t.Id) ?? []).Select(plan.LinkText))
            };
            // The constraint is written only when both the type and its date are set.
            if (t.Constraint is { } fix && t.ConstraintDate is { } on)
            {
                entry["constraint"] = t.Constraint;
                entry["constraintDate"] = D(on);
            }
            if (t.Wet)
            {
                entry["wet"] = true;
            }
            if (t.LevelStart is { } levelStart)
            {
                entry["levelStart"] = D(levelStart);
            }
            if (t.Kind != null)
            {
                entry["kind"] = t.Kind;
            }
            if (t.Notes != null)
            {
                entry["notes"] = t.Notes;
            }
            // "count" is always written, but the element id list is only added when it is
            // non-empty.
            HashSet<string> under = tasks.Under(t.Id);
            entry["count"] = under.Count;
            if (under.Count > 0)
            {
                entry["elements"] = new JsonArray(under.Select(x =>
                    (JsonNode)x).ToArray());
            }
            if (t.Rule != null)
            {
                entry["rule"] = t.Rule.ToJson();
            }
            if (t.Part != null)
            {
                entry["part"] = t.Part;
            }
            if (t.Add.Count > 0)
            {
                entry["added"] = t.Add.Count;
            }
            if (t.Remove.Count > 0)
            {
                entry["removed"] = t.Remove.Count;
            }
            // These are the task's progress figures, rounded to one decimal place. "remaining" is
            // written only while the solved status is "started".
            TaskProgress progress = plan.ProgressOf(t.Id);
            entry["complete"] = Math.Round(progress.Complete, 1);
            entry["progressFrom"] = progress.From;
            entry["status"] = times.Status;
            if (times.Status == "started")
            {
                entry["remaining"] = times.Remaining;
            }
            if (progress.ActualStart is { } actStart)
            {
                entry["actualStart"] = D(actStart);
            }
            if (progress.ActualFinish is { } actFinish)
            {
                entry["actualFinish"] = D(actFinish);
            }
            // The marked-elements breakdown appears only once at least one element is done or
            // started.
            if (progress.Done + progress.Started > 0)
            {
                entry["marked"] = new JsonObject
                {
                    ["done"] = progress.Done, ["started"] = progress.Started,
                    ["of"] = progress.Count
                };
            }
            // The task's own entered progress is sent only for non-summary rows, next to the
            // progress figures above.
            if (!summary)
            {
                if (t.Complete is { } own)
                {
                    entry["completeOwn"] = own;
                }
                if (t.ActualStart is { } ownStart)
                {
                    entry["actualStartOwn"] = D(ownStart);
                }
                if (t.ActualFinish is { } ownFinish)
                {
                    entry["actualFinishOwn"] = D(ownFinish);
                }
                if (t.Marks.Count > 0)
                {
                    entry["marks"] = new JsonObject(t.Marks.Select(kv =>
                        KeyValuePair.Create(kv.Key, (JsonNode)kv.Value.ToJson())));
                }
            }
            // A cost is written only when costs were computed and contain this task.
            if (ratesCosts != null && ratesCosts.Tasks.TryGetValue(t.Id,
                out TaskCost taskCost))
            {
                // The task's scheduled cost, and the part of it the work done so far covers.
                entry["cost"] = taskCost.Cost;
                entry["costDone"] = taskCost.Done;
            }
            // Variances are measured on the plan calendar, comparing the saved snapshot with the
            // solved start and finish.
            if (t.Baseline is { } snapshot)
            {
                entry["baselineStart"] = D(snapshot.Start);
                entry["baselineFinish"] = D(snapshot.Finish);
                entry["baselineDuration"] = snapshot.Duration;
                entry["startVariance"] = snapshot.StartVariance(plan.Calendar, times.Start);
                entry["finishVariance"] = snapshot.FinishVariance(plan.Calendar, times.Finish);
            }
            // The stored entity with the task's id is optional. Without it, none of its defaults
            // are added.
            Entity? link = model.Get(t.Id);
            if (link is { } detail)
            {
                if (detail.Str("gen") is { } what)
                {
                    entry["gen"] = what;
                }
                if (detail.Bool("own"))
                {
                    entry["own"] = true;
                }
                // The task's stored defaults, to pre-fill its edit page.
                foreach (string field in new[]
                    { "durationFrom", "norm", "unit", "durationField", "quantityField" })
                {
                    if (detail.Str(field) is { } value)
                    {
                        entry[field] = value;
                    }
                }
                // The quantity to do and the crew size doing it.
                if (detail.NumOrNull("quantity") is { } quantity)
                {
                    entry["quantity"] = quantity;
                }
                if (detail.NumOrNull("crew") is { } crew)
                {
                    // Crew is rounded with .NET's default to-even rule, so 2.5 becomes 2 and 3.5
                    // becomes 4.
                    entry["crew"] = (int)Math.Round(crew);
                }
            }
            // The task's writable timeline fields, and its Gantt colour point.
            if (taskFields != null && taskFields.TryGetValue(t.Id,
                    out Dictionary<string, TaskFieldValue>? fields))
            {
                entry["fields"] = new JsonObject(fields.Select(kv =>
                    KeyValuePair.Create(kv.Key, (JsonNode)kv.Value.Value)));
                // A colour is set only when a colour-by field is configured, a legend exists, and
                // ColourOf finds a point for this task's value.
                if (sched.ColourBy is { } field && legend != null &&
                    TaskFields.ColourOf(fields[field], legend) is { } point)
                {
                    entry["colour"] = point;
                }
            }
            tasksOut.Add(entry);
        }
        // Each link is flagged critical when the solver listed its id among the critical links.
        JsonArray linksOut = new(plan.Links.Select<PlanLink, JsonNode>(l => new JsonObject
        {
            ["id"] = l.Id, ["from"] = l.From, ["to"] = l.To, ["type"] = l.Type,
            ["lag"] = l.Lag, ["critical"] = cpm.CriticalLinks.Contains(l.Id)
        }).ToArray());
        // The plan end is the latest solved finish. It falls back to the plan start when nothing
        // was solved.
        DateOnly end = cpm.Times.Count > 0 ? cpm.Times.Values.Max(t => t.Finish) : plan.Start;
        JsonObject calMap = plan.Calendar.ToJson();
        calMap["id"] = plan.CalendarEntity?.Id;
        calMap["name"] = plan.CalendarEntity?.Name ?? "Standard";
        // Non-working days are listed from 62 days before the start to 400 days after the end.
        DateOnly half = plan.Start.AddDays(-62);
        DateOnly through = end.AddDays(400);
        // Summary rows are left out of plan-wide progress, so their rolled-up values are not
        // counted twice.
        List<PlanTask> real = plan.Rows.Where(t => !plan.IsSummary(t.Id)).ToList();
        // Milestones and negative durations weigh nothing in this total.
        int realTotal = real.Sum(t => t.Milestone ? 0 : Math.Max(0, t.Duration));
        // Progress is the duration-weighted average. For example, 10 days at 50% and 30 days at
        // 100% give (500 + 3000) / 40 = 87.5. If every weight is zero it uses a plain average, and
        // with no real tasks it is 0.
        double complete = real.Count == 0 ? 0 : realTotal > 0
            ? real.Sum(t => plan.ProgressOf(t.Id).Complete *
                (t.Milestone ? 0 : Math.Max(0, t.Duration))) / realTotal
            : real.Average(t => plan.ProgressOf(t.Id).Complete);
        // This counts baselined non-summary tasks whose solved finish lands after their baseline
        // finish on the plan calendar.
        int late = real.Count(t => t.Baseline is { } snapshot && cpm.Times.TryGetValue(t.Id,
            out TaskTimes taskTimes) &&
            snapshot.FinishVariance(plan.Calendar, taskTimes.Finish) > 0);
        // This is the latest baseline finish. With no baselines it is DateOnly's default, but then
        // the "baseline" block is null and the value is never shown.
        DateOnly baselineEnd = plan.Rows.Where(t => t.Baseline != null)
            .Select(t => t.Baseline!.Finish).DefaultIfEmpty().Max();
        // The schedule's own header: its dates, data date, saved baseline and whole-plan
        // progress.
        JsonObject scheduleOut = new()
        {
            ["id"] = plan.Schedule?.Id, ["name"] = plan.Name,
            ["start"] = D(plan.Start), ["finish"] = D(end),
            ["dataDate"] = plan.DataDate is { } dataDate ? D(dataDate) : null,
            ["complete"] = Math.Round(complete, 1),
            ["baseline"] = plan.Rows.Any(t => t.Baseline != null) ? new JsonObject()
            {
                ["saved"] = plan.BaselineSaved is { } saved ? D(saved) : null,
                ["finish"] = D(baselineEnd), ["finishVariance"] =
                    new TaskBaseline(baselineEnd, baselineEnd, 0).FinishVariance(
                        plan.Calendar, end),
                ["late"] = late
            } : null
        };
        // Working days are counted from the calendar's NextWorking day for the plan start up to
        // the solver's finish.
        scheduleOut["workingDays"] = plan.Calendar.WorkingDays(
            plan.Calendar.NextWorking(plan.Start, false), cpm.Finish);
        scheduleOut["calendar"] = calMap;
        scheduleOut["nonWorking"] = new JsonArray(plan.Calendar.NonWorking(half, through)
            .Select(x => (JsonNode)new JsonObject
            {
                ["date"] = D(x.Day), ["why"] = x.Name
            }).ToArray());
        scheduleOut["tasks"] = tasksOut;
        scheduleOut["links"] = linksOut;
        scheduleOut["problem"] = problem;
        scheduleOut["gantt"] = sched.IsEmpty ? null : sched.ToJson();
        scheduleOut["legend"] = legend == null ? null : new JsonArray(legend.Select(l =>
            (JsonNode)new JsonObject
            { ["value"] = l.Value, ["colour"] = l.Colour, ["tasks"] = l.Tasks }).ToArray());
        // The plan's costs by rates, when the model carries them.
        scheduleOut["cost"] = ratesCosts == null ? null : new JsonObject
        {
            ["currency"] = ratesCosts.Currency, ["budget"] = ratesCosts.Budget,
            ["scheduled"] = ratesCosts.Scheduled, ["toDate"] = ratesCosts.ToDate
        };
        // "total" counts candidate elements that need a task. "none" and "partial" come from the
        // Unlinked split made earlier.
        scheduleOut["elements"] = new JsonObject
        {
            ["total"] = tasks.Candidates.Count(tasks.NeedsTask),
            ["none"] = unlinked.Count, ["partial"] = partial.Count
        };
        // Temporaries get the same solved times, element mapping and services as the rest of the
        // document.
        scheduleOut["temporaries"] = TemporariesJson(
            TaskLives.Of(plan, cpm, tasks, q.Services, model));
        return scheduleOut;
    }

    // The scheduled presence of each temporary the plan covers, with the tasks that hold it.
    private static JsonArray TemporariesJson(IEnumerable<TemporaryTime> lives) => new(
        lives.Select<TemporaryTime, JsonNode>(x => new JsonObject
        {
            ["id"] = x.Element, ["kind"] = x.Kind, ["from"] = D(x.From), ["to"] = D(x.To),
            ["tasks"] = new JsonArray(x.Tasks.Select(t => (JsonNode)t).ToArray())
        }).ToArray());
}
