/*
 * Produces the schedule's export tables and the progress and baseline commands that edit task
 * attributes. Table and CalendarTable take a plan and its solved times and return rows of strings,
 * starting with a header row. ReadResolved reads the plan, resolves which model elements each task
 * covers, then converts per-element marks into task progress, so later solving sees that progress.
 * The mark commands write per-element marks into each task's "marks" attribute, and setProgress
 * writes percentages and actual dates directly. saveBaseline solves the resolved plan and stores
 * each task's start, finish and duration. CellDate turns workbook cell text into a date.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Phases;
using Zensaren.Platform;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Planning;

public sealed partial class PlanningModule : IZensarenModule, IDeletion
{
    /// <summary>
    /// Returns one header row, then one row per task in p.Rows order. The r.Times indexer requires
    /// r to hold times for every task id in the plan.
    /// </summary>
    public static List<IReadOnlyList<string>> Table(Plan p, CpmResult r, IQueryContext q)
    {
        // Grouping links by their target gives each task its incoming links, which fill the
        // Predecessors column. A task with no incoming link gets an empty list below, so its cell
        // is blank.
        var into = p.Links
            .GroupBy(l => l.To)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Elements are resolved once for the whole table, and each row then reads only its own
        // task's count.
        var scope = TaskElements.Resolve(q, p);
        var rows = new List<IReadOnlyList<string>>
        {
            new[]
            {
                "ID", "WBS", "Task", "Duration (working days)", "Start", "Finish", "Predecessors",
                "Total float", "Free float", "Critical", "Milestone", "Summary", "% complete",
                "Actual start", "Actual finish", "Baseline start", "Baseline finish", "Finish variance",
                "GlobalId", "Elements", "Rule",
            },
        };
        foreach (var t in p.Rows)
        {
            var tt = r.Times[t.Id];
            bool s = p.IsSummary(t.Id);
            // Only non-summary tasks can be milestones, and a zero duration counts as one even
            // without the flag. For example, a plain task with Duration 0 shows "yes" and a
            // duration of 0.
            bool ms = !s && (t.Milestone || t.Duration == 0);
            // The duration cell uses the solver's span for summaries, 0 for milestones, and the
            // stored duration otherwise. The name is indented two spaces per level. The Rule cell
            // is filled only when the task has links or a part.
            rows.Add(new string[]
            {
                $"{p.RowOf[t.Id]}",
                p.Wbs[t.Id],
                new string(' ', 2 * p.Level[t.Id]) + t.Name,
                $"{(s ? tt.Duration : (ms ? 0 : t.Duration))}",
                D(tt.Start),
                D(tt.Finish),
                string.Join(", ", (into.GetValueOrDefault(t.Id) ?? new List<PlanLink>())
                    .Select(p.LinkText)),
                $"{tt.TotalFloat}",
                $"{tt.FreeFloat}",
                tt.Critical ? "yes" : "",
                ms ? "yes" : "",
                s ? "yes" : "",
                Pct(p.ProgressOf(t.Id).Complete),
                p.ProgressOf(t.Id).ActualStart is { } actualStart ? D(actualStart) : "",
                p.ProgressOf(t.Id).ActualFinish is { } actualFinish ? D(actualFinish) : "",
                t.Baseline != null ? D(t.Baseline.Start) : "",
                t.Baseline != null ? D(t.Baseline.Finish) : "",
                t.Baseline != null ? $"{t.Baseline.FinishVariance(p.Calendar, tt.Finish)}" : "",
                t.Id,
                $"{scope.Under(t.Id).Count}",
                t.Links || t.Part != null
                    ? TaskElements.Describe(q.Model, q.Describe, t.Rule, t.Part, t.Add.Count, t.Remove.Count)
                    : "",
            });
        }
        return rows;
    }

    /// <summary>
    /// The value is rounded to one decimal, and a trailing ".0" is dropped through the "0.#"
    /// format. For example, 37.46 becomes "37.5" and 50 becomes "50".
    /// </summary>
    private static string Pct(double v) => Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>The schedule's working calendar and every day it doesn't work, from the start year
    /// to the year after the finish, with the reason.</summary>
    private static List<IReadOnlyList<string>> CalendarTable(Plan p)
    {
        var cal = p.Calendar;
        // Index 0 is blank, so the day numbers 1 to 7 in cal.Days index Mon to Sun directly.
        string[] names = { "", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
        var rows = new List<IReadOnlyList<string>>
        {
            new[] { "Calendar", p.CalendarEntity?.Name ?? "Standard" },
            new[] { "Working days", string.Join(" ", cal.Days.Select(d => names[d])) },
            new[] { "Day", $"{cal.DayStart}, {cal.Hours} h" },
            new[] { "Holidays", cal.Holidays == "ro" ? "Romania's legal holidays" : "none" },
            new[] { "Winter break (wet tasks)",
                    cal.Winter ? cal.WinterFrom + " to " + cal.WinterTo : "off" },
            new[] { "", "" },
            new[] { "Not worked", "Why" },
        };
        // The solved finish bounds the listing. Non-working days run from 1 January of the start
        // year to 31 December of the year after the finish year. A start in one year and a finish
        // in the next therefore lists three full years.
        var last = Solve(p, true).Item1.Finish;
        foreach (var (d, why) in cal.NonWorking(new DateOnly(p.Start.Year, 1, 1), new DateOnly(last.Year + 1, 12, 31)))
            rows.Add(new string[] { D(d), why });
        return rows;
    }

    /// <summary>Reads the plan, resolves the elements tied to each task and applies the progress
    /// marked on them.</summary>
    public static Plan ReadResolved(IQueryContext q, out TaskElements links)
    {
        // The order matters: links must be resolved before ApplyProgress can measure marked
        // elements, and the same plan object is returned with progress applied.
        var p = Plan.Read(q.Model);
        links = TaskElements.Resolve(q, p);
        ApplyProgress(q.Model, q.Quantities, p, links);
        return p;
    }

    /// <summary>Convenience for callers that only need the plan. Still applies progress.</summary>
    public static Plan ReadResolved(IQueryContext q)
        => ReadResolved(q, out _);

    /// <summary>Read-stage helper: push <see cref="ElementMark"/> fractions onto the task rows that
    /// <paramref name="links"/> ties to their element tags, measured through the quantities
    /// (<c>quantities</c> null → whole elements). No-op when no task carries a mark, so the
    /// common, mark-free schedule costs nothing.</summary>
    public static void ApplyProgress(IModelView m, Func<string, IReadOnlyList<QuantitySet>?>? quantities, Plan p, TaskElements links)
    {
        // Returning before any allocation keeps plans without marks untouched.
        if (!p.Rows.Any(t => t.Marks.Count > 0)) return;
        // sets caches each element's quantity sets so the quantities callback runs once per
        // element. bases caches each task's measuring basis, including a null result.
        var sets = new Dictionary<string, IReadOnlyList<QuantitySet>?>();
        var bases = new Dictionary<string, (string, double)?>();                   // basis per task id
        p.ApplyElements(
            id => links.ByTask.TryGetValue(id, out var mask) ? mask : null,
            (t, id, mask) =>
            {
                // The basis comes from the task's "unit" attribute through Norms.BasisOf, and is
                // null when the task has no unit.
                if (!bases.TryGetValue(t.Id, out var b))
                    bases[t.Id] = b = m.Get(t.Id)?.Str("unit") is { } unit ? Norms.BasisOf(unit) : null;
                // Each element weighs its measured quantity, or 1 when there is no quantities
                // source, no basis, a "count" basis, or no facts for the element. With weight 1,
                // progress is a plain share of elements.
                return quantities != null && b is not null && b.Value.Item1 != "count"
                                        && links.Facts(id) is { } f
                    ? Generator.MeasureOf(sets.TryGetValue(id, out var s) ? s : sets[id] = quantities(id), f, mask, b.Value.Item1) : 1d;
            });
    }

    /// <summary>The day a mark is for: the given date, else the plan's data date, else today.</summary>
    private static DateOnly MarkDay(JsonObject a, Plan p)
        => a.ContainsKey("date") && (string?)a["date"] is { Length: > 0 } s
            ? DateArg(a["date"], "date")
            : p.DataDate ?? Plan.Today();

    /// <summary>Marks the selected elements (in every task they are tied to, or only in the named one):
    /// sets the state on each, keeping an earlier start date. <c>state</c>: "done" |
    /// "started" | "none".</summary>
    private static JsonObject Mark(ICommandContext ctx, JsonObject a, string state)
    {
        // Groups in the selection are expanded to their members, so selecting a group marks each
        // member.
        var ids = Groups.Expand(ctx.Model, IdList(a["ids"])).Members;
        var p = Plan.Read(ctx.Model);
        var links = TaskElements.Resolve(ctx, p);
        var day = MarkDay(a, p);
        // A named task is checked to exist. Null means every task the element is tied to.
        var only = (string?)a["task"] is { Length: > 0 } want ? RequireTask(ctx.Model, want).Id : null;
        // Ids without resolved facts are dropped, and an empty result is an error before anything
        // is read or written.
        var combined = ids.Where(id => links.Facts(id) != null).ToList();
        if (combined.Count == 0)
            throw new CommandException("Select elements of the model: in 3D or in a plan.");
        // changed counts element-in-task edits, tasks counts tasks rewritten, and none counts
        // selected elements with no eligible task.
        int changed = 0, tasks = 0, none = 0;
        // Summary tasks are never marked.
        var touched = new Dictionary<string, Dictionary<string, ElementMark>>();
        foreach (var id in combined)
        {
            var work = links.TasksOf(id).Where(t => !p.IsSummary(t) && (only == null || t == only)).ToList();
            if (work.Count == 0) { none++; continue; }
            foreach (var tid in work)
            {
                var marks = touched.TryGetValue(tid, out var cached)
                    ? cached
                    : touched[tid] = p.ById[tid].Marks.ToDictionary(kv => kv.Key, kv => kv.Value);
                var prior = marks.GetValueOrDefault(id);
                // An earlier start is kept. If a prior start falls three days before the mark day,
                // "done" keeps that start and finishes on the mark day. A prior start after the
                // mark day is moved back to the mark day. "none" yields null, which removes the
                // mark.
                var next = state switch
                {
                    "done" => new ElementMark(prior?.Started is { } d1 && d1 <= day ? d1 : day, day),
                    "started" => new ElementMark(prior?.Started is { } d0 && d0 <= day ? d0 : day, null),
                    _ => null,
                };
                // When the new mark equals the existing one, or both are null, nothing counts as
                // changed.
                if (next == prior)
                    continue;
                if (next == null)
                    marks.Remove(id);
                else
                    marks[id] = next;
                changed++;
            }
        }
        // Marks are written in ordinal key order, so the stored JSON doesn't depend on selection
        // order. An empty set removes the attribute.
        foreach (var (tid, marks) in touched)
        {
            var before = ctx.Model.Get(tid);
            var attrs = before.CloneAttrs();
            if (marks.Count == 0)
                attrs.Remove("marks");
            else
                attrs["marks"] = new JsonObject(marks
                    .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value.ToJson())));
            // A task is replaced only when its serialized marks really differ, so tasks counts
            // only real rewrites.
            if (!JsonNode.DeepEquals(attrs["marks"], before.Attrs["marks"]))
            {
                ctx.Replace(before.With(attrs: attrs));
                tasks++;
            }
        }
        // This check comes after the loops. When it fails, touched is empty and nothing has been
        // replaced.
        if (none == combined.Count)
            throw new CommandException(only != null
                ? "None of the elements selected is in that task."
                : "None of the elements selected is in a task: add them to one first (Planning → Add to task…).");
        return new JsonObject
        {
            ["changed"] = changed, ["tasks"] = tasks, ["none"] = none, ["date"] = D(day),
        };
    }

    private static void RegisterProgress(IModuleRegistry r)
    {
        // The three commands share Mark and differ only in the state passed.
        r.Command("markDone", "Mark done", (ctx, a) => Mark(ctx, a, "done"));
        r.Command("markStarted", "Mark started", (ctx, a) => Mark(ctx, a, "started"));
        r.Command("unmark", "Mark not started", (ctx, a) => Mark(ctx, a, "none"));

        // Progress. null = remove the value.
        r.Command("setProgress", "Progress", (ctx, a) =>
        {
            var e = RequireTask(ctx.Model, (string)a["id"]!);
            if (Plan.Read(ctx.Model).IsSummary(e.Id))
                throw new CommandException("A summary task takes its progress from the tasks under it.");
            var attrs = e.CloneAttrs();
            if (a.ContainsKey("complete"))
            {
                // A null or blank value removes the percentage. Anything else must be a finite
                // number from 0 to 100 and is rounded to two decimals, so 37.456 is stored as
                // 37.46.
                if (a["complete"] != null
                    && (a["complete"] is not JsonValue text || !text.TryGetValue<string>(out var s) || s.Trim() is { Length: > 0 }))
                {
                    var c = Json.Number(a["complete"]);
                    if (c is not { } v || !double.IsFinite(v) || v is < 0 or > 100)
                        throw new CommandException("A task's progress is a percentage, from 0 to 100.");
                    attrs["complete"] = Math.Round(v, 2);
                }
                else attrs.Remove("complete");
            }
            // Each actual date present in the arguments is parsed and stored in normalized form.
            // An empty or null value removes it.
            foreach (var key in new[] { "actualStart", "actualFinish" })
                if (a.ContainsKey(key))
                {
                    if (a[key] is { } v && (string?)v is { Length: > 0 })
                        attrs[key] = D(DateArg(a[key], key == "actualStart" ? "actual start" : "actual finish"));
                    else attrs.Remove(key);
                }
            // The order check uses the merged attributes, so setting only a finish is still
            // checked against the stored start.
            if (WorkCalendar.ParseDate((string?)attrs["actualStart"]) is { } aS
                && WorkCalendar.ParseDate((string?)attrs["actualFinish"]) is { } aE && aE < aS)
                throw new CommandException("A task finishes on or after the day it started.");
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        // Baseline = the accepted schedule, computed + stored per task. Re-save to re-accept.
        r.Command("saveBaseline", "Save baseline", (ctx, a) =>
        {
            var (sched, _) = EnsureSchedule(ctx);
            // The plan is read with element progress applied before it is solved.
            var p = ReadResolved(ctx.Query);
            if (p.Rows.Count == 0)
                throw new CommandException("The schedule has no tasks to keep as a baseline.");
            var (c, cycle) = Solve(p, true);
            // A cycle stops the command before any task is written.
            if (cycle != null) throw new CommandException(cycle);
            foreach (var t in p.Rows)
            {
                var tt = c.Times[t.Id];
                var e = ctx.Model.Get(t.Id);
                var at = e.CloneAttrs();
                // Summaries store the solver's span, and milestones store 0.
                var dur = p.IsSummary(t.Id) ? tt.Duration : (t.Milestone ? 0 : t.Duration);
                at["baseline"] = new TaskBaseline(tt.Start, tt.Finish, dur).ToJson();
                ctx.Replace(e.With(attrs: at));
            }
            var se = ctx.Model.Get(sched.Id);
            var sa = se.CloneAttrs();
            // The saved date is the given date, or today when none is given.
            sa["baselineSaved"] = D(a.ContainsKey("date") ? DateArg(a["date"], "date") : Plan.Today());
            ctx.Replace(ctx.Model.Get(sched.Id).With(attrs: sa));
            return new JsonObject { ["tasks"] = p.Rows.Count };
        });
        r.Command("clearBaseline", "Clear baseline", (ctx, _) =>
        {
            var (sched, _) = EnsureSchedule(ctx);
            // The matching tasks are listed before any replacement, so the model is not enumerated
            // while it changes.
            foreach (var e in ctx.Model.OfClass("IfcTask").Where(t => t.Attrs["baseline"] != null).ToList())
            {
                var at = e.CloneAttrs();
                at.Remove("baseline");
                ctx.Replace(e.With(attrs: at));
            }
            var se = ctx.Model.Get(sched.Id).CloneAttrs();
            se.Remove("baselineSaved");
            ctx.Replace(ctx.Model.Get(sched.Id).With(attrs: se));
            return null;
        });

        // Progress from a base64-encoded workbook.
        r.Command("importProgress", "Import progress", (ctx, a) =>
        {
            var data = (string)a["data"]!;
            if (data == null) throw new CommandException("No workbook to read.");
            // Text that isn't valid base64 makes Convert.FromBase64String throw a FormatException.
            var workbook = Convert.FromBase64String(data);
            return ImportProgress(ctx, workbook).ToJson();
        });
    }

    /// <summary>Cell date writings Excel actually stores: ISO (what we write), EU d.m.y, and
    /// the OLE serial a cell dragged back to text becomes. Null for anything else.</summary>
    public static DateOnly? CellDate(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // Text longer than ten characters is cut to its first ten, which drops a trailing time
        // part before the ISO parse.
        if (WorkCalendar.ParseDate(s.Length >= 10 ? s[..10] : s) is { } d) return d;
        // These formats are day first, so "7.5.24" reads as day 7 of month 5.
        if (DateOnly.TryParseExact(s, new[] { "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "d.M.yy", "dd/MM/yyyy", "d/M/yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var eu)) return eu;
        // A number in range counts whole days from 30 December 1899, and any fraction is dropped,
        // so 45000.6 reads as 45000 days after that day.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial is > 20000 and < 80000
            ? new DateOnly(1899, 12, 30).AddDays((int)Math.Floor(serial))
            : null;
    }
}
