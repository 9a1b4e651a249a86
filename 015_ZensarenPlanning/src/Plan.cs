using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>A dated, linked view of a schedule: tasks reconstructed into a WBS tree, ready for the scheduler.</summary>
public sealed partial class Plan
{
    public const string ScheduleClass = "IfcWorkSchedule";
    public const string TaskClass = "IfcTask";
    public const string SequenceClass = "IfcRelSequence";

    /// <summary>Link kinds and constraint kinds accepted in `link`/`taskSet` requests.</summary>
    public static readonly string[] LinkTypes = ["FS", "SS", "FF", "SF"];
    public static readonly string[] Constraints = ["snet", "mso"];
    /// <summary>Task kinds (predefined types).</summary>
    public static readonly string[] Kinds = ["ATTENDANCE", "CONSTRUCTION", "DEMOLITION", "DISMANTLE", "DISPOSAL",
        "INSTALLATION", "LOGISTIC", "MAINTENANCE", "MOVE", "OPERATION", "REMOVAL", "RENOVATION"];

    public Entity? Schedule { get; init; }
    public Entity? CalendarEntity { get; init; }
    public WorkCalendar Calendar { get; init; } = WorkCalendar.Default;

    /// <summary>When plan day 0 falls. The scheduler works in day numbers; dates appear beside them.</summary>
    public DateOnly Start { get; init; }

    /// <summary>Measured progress by task id; empty ⇒ nothing done.</summary>
    public Dictionary<string, TaskProgress> Progress { get; private set; } = new();
    /// <summary>The schedule's data date, if set.</summary>
    public DateOnly? DataDate { get; init; }

    /// <summary>When the baseline was saved, if ever.</summary>
    public DateOnly? BaselineSaved { get; init; }
    public string Name { get; init; } = "Work schedule";

    /// <summary>
    /// A task with no entry, such as one added after reading, reports TaskProgress.None.
    /// </summary>
    public TaskProgress ProgressOf(string id) => Progress.TryGetValue(id, out var p) ? p : TaskProgress.None;

    /// <summary>Measure % complete + EV for every leaf, then roll summaries up. Sampling lives in the caller.</summary>
    public void ApplyElements(
        Func<string, IReadOnlyDictionary<string, ulong>> elementsOf,
        Func<PlanTask, string, ulong, double> measure)
    {
        // Only leaves are measured; summaries get their values from Rollup, which must run after
        // every leaf is set.
        foreach (var t in Rows)
            if (!IsSummary(t.Id)) Progress[t.Id] = TaskProgress.Of(t, elementsOf(t.Id), measure);
        TaskProgress.Rollup(this);
    }

    /// <summary>All tasks in WBS order (rows). Children are the slice following their
    /// parent at depth+1. This is what every view renders.</summary>
    public IReadOnlyList<PlanTask> Rows { get; private set; } = [];

    /// <summary>Sequence links between tasks of this plan.</summary>
    public IReadOnlyList<PlanLink> Links { get; private set; } = [];

    /// <summary>A task with ≥1 child row is a summary.</summary>
    public bool IsSummary(string id) => Children.TryGetValue(id, out var c) && c.Count > 0;
    public Dictionary<string, PlanTask> ById { get; } = new();
    public Dictionary<string, List<string>> Children { get; } = new();
    public Dictionary<string, int> Level { get; } = new();
    public Dictionary<string, string> Wbs { get; } = new();   // "1", "1.3", "2.1.4"
    public Dictionary<string, int> RowOf { get; } = new();    // 1-based row number for link strings

    public static Entity? ScheduleOf(IModelView m) => m.OfClass(ScheduleClass).FirstOrDefault();

    /// <summary>Monday of plan week 0 — the earliest possible start for a schedule without one.</summary>
    public static DateOnly NextMonday(DateOnly d)
    {
        int dow = (int)d.DayOfWeek; // Sun=0
        // Moves forward to the next Monday; a Monday is returned unchanged. Saturday (6) gives
        // (8-6)%7 = 2 days, and Sunday (0) gives 8%7 = 1 day.
        return d.AddDays(dow == 1 ? 0 : (8 - dow) % 7);
    }

    public static DateOnly Today() => DateOnly.FromDateTime(DateTime.Now);

    public static PlanTask ReadTask(Entity e)
    {
        // An unknown constraint falls out of the valid set.
        string? constraint() { var s = e.Str("constraint"); return s != null && Constraints.Contains(s) ? s : null; }
        return new PlanTask(
            e.Id, e.Name,
            e.Str("parent"),
            e.Num("order"),
            Math.Max(0, (int)Math.Round(e.Num("duration", 1))),
            e.Bool("milestone"),
            constraint(),
            WorkCalendar.ParseDate(e.Str("constraintDate")),
            e.Bool("wet"),
            e.PredefinedType,
            e.Str("notes"),
            TaskRule.Read(e.Attrs["rule"]),
            PartOf(e.Str("part")),
            Ids(e.Attrs["add"]),
            Ids(e.Attrs["remove"]),
            WorkCalendar.ParseDate(e.Str("actualStart")),
            WorkCalendar.ParseDate(e.Str("actualFinish")),
            e.NumOrNull("complete") is { } c && double.IsFinite(c) ? Math.Clamp(c, 0, 100) : null,
            ElementMark.ReadAll(e.Attrs["marks"]),
            TaskBaseline.Read(e.Attrs["baseline"]),
            WorkCalendar.ParseDate(e.Str("levelStart")));
    }

    /// <summary>Read-side tolerance: a corrupted part JSON parses to "no part" instead
    /// of failing the whole plan.</summary>
    private static string? PartOf(string? s)
    {
        try { return TaskParts.Parse(s); }
        catch (CommandException) { return null; }
    }

    /// <summary>Distinct string ids of a JSON array; null when the node is not an array.</summary>
    private static List<string>? Ids(JsonNode? n) =>
        n is JsonArray a ? a.Select(x => (string?)x).OfType<string>().Distinct().ToList() : null;

    public static PlanLink? ReadLink(Relation r)
    {
        // Only the first related task is used as the successor.
        if (r.Class != SequenceClass || r.Related.Count == 0) return null;
        // A missing or unknown link type is read as FS.
        var type = r.Attrs?["type"] is JsonNode jn && (string?)jn is string w && LinkTypes.Contains(w) ? w : "FS";
        // Lag is rounded to whole days, and a missing or non-numeric lag counts as 0.
        int lag = r.Attrs?["lag"] is { } ln ? (int)Math.Round(Json.Number(ln) ?? 0) : 0;
        return new PlanLink(r.Id, r.Relating, r.Related[0], type, lag);
    }

    // ── reading ─────────────────────────────────────────────────────────

    /// <summary>Read the schedule's tasks and links into a plan. No scheduling here.</summary>
    public static Plan Read(IModelView m)
    {
        var schedule = ScheduleOf(m);
        // Uses the calendar the schedule refers to. When there is no reference, or the id does not
        // resolve, it falls back to the first calendar in the model.
        var cal = (schedule?.Str("calendar") is { } refId ? m.Get(refId) : null) ?? m.OfClass("IfcWorkCalendar").FirstOrDefault();
        var tasks = m.OfClass(TaskClass)
            .Where(t => schedule == null || t.Str("schedule") == null || t.Str("schedule") == schedule.Id)
            .Select(ReadTask)
            .ToList();
        var taskIds = tasks.Select(t => t.Id).ToHashSet();
        var links = new List<PlanLink>();
        foreach (var t in tasks)
            foreach (var r in m.RelationsOf(t.Id, SequenceClass))
                if (r.Relating == t.Id && ReadLink(r) is { } l && taskIds.Contains(l.To)) links.Add(l);

        var plan = new Plan
        {
            Schedule = schedule,
            CalendarEntity = cal,
            Calendar = WorkCalendar.Read(cal?.Attrs),
            Start = WorkCalendar.ParseDate(schedule?.Str("start")) ?? NextMonday(Today()),
            DataDate = WorkCalendar.ParseDate(schedule?.Str("dataDate")),
            BaselineSaved = WorkCalendar.ParseDate(schedule?.Str("baselineSaved")),
            Name = schedule?.Name ?? "Work schedule",
            Links = links,
        };
        foreach (var t in tasks) plan.ById[t.Id] = t;

        // A task whose parent vanished (or sits in a parent cycle) is promoted to a root.
        string? effParent(PlanTask t)
        {
            var seen = new HashSet<string> { t.Id };
            var p = t.Parent;
            while (p != null)
            {
                // A dangling direct parent, or a walk that comes back to this task, makes the task a
                // root. A dangling or cyclic chain further up keeps the task under its existing
                // parent; the walk stops on a repeated id instead of looping forever.
                if (p == t.Id) return null; // → promote
                if (!plan.ById.ContainsKey(p)) return p == t.Parent ? null : t.Parent;
                if (!seen.Add(p)) return t.Parent;
                p = plan.ById.TryGetValue(p, out var up) ? up.Parent : null;
            }
            return t.Parent;
        }

        foreach (var t in tasks)
        {
            var ep = effParent(t);
            if (ep == null) continue;
            if (!plan.Children.TryGetValue(ep, out var l))
                l = plan.Children[ep] = [];
            l.Add(t.Id);
        }
        // Siblings by their order, ties in stored order.
        var order = new Dictionary<string, int>();
        int i = 0;
        foreach (var t in tasks) order[t.Id] = i++;

        var rows = new List<PlanTask>();
        void collectTasks(IEnumerable<PlanTask> level, int depth, string prefix)
        {
            int n = 0;
            // Siblings with equal Order keep their stored order through the index captured above,
            // so numbering stays stable between reads.
            foreach (var t in level.OrderBy(x => x.Order).ThenBy(x => order[x.Id]))
            {
                n++;
                // The WBS number is the parent's number plus the 1-based position among siblings.
                // The second child of "2.1" becomes "2.1.2".
                var wbs = prefix.Length == 0 ? $"{n}" : $"{prefix}.{n}";
                plan.Level[t.Id] = depth;
                plan.Wbs[t.Id] = wbs;
                rows.Add(t);
                // Set after the Add, so the first row is 1, matching the row numbers shown in link
                // text.
                plan.RowOf[t.Id] = rows.Count;
                if (plan.Children.TryGetValue(t.Id, out var kids))
                    collectTasks(kids.Select(k => plan.ById[k]), depth + 1, wbs);
            }
        }
        // Roots are exactly the tasks whose effective parent is null, so promoted tasks get
        // top-level WBS numbers. A task in a parent cycle is never listed under a parent, so it
        // appears once as a root and is never reached through a child list.
        collectTasks(tasks.Where(t => effParent(t) == null), 0, "");
        // Child lists were built in stored order. Re-sorting them by row number keeps Descendants
        // and LeavesOf in the same order as Rows.
        foreach (var k in plan.Children.Values) k.Sort((a, b) => plan.RowOf[a].CompareTo(plan.RowOf[b]));
        plan.Rows = rows;

        // Leaf progress is read from the tasks; summaries derive by rollup.
        foreach (var t in rows)
            if (!plan.IsSummary(t.Id))
                plan.Progress[t.Id] = TaskProgress.Of(t, null, null);
        TaskProgress.Rollup(plan);

        return plan;
    }

    // ── scheduling ──────────────────────────────────────────────────────────

    /// <summary>A copy of the plan with other links; progress is copied, not shared.</summary>
    public Plan WithLinks(IReadOnlyList<PlanLink> links)
    {
        var p = (Plan)MemberwiseClone();
        p.Links = links;
        // MemberwiseClone shares the dictionaries, so Progress gets a fresh copy to keep
        // ApplyElements on the copy from changing the original. ById, Children and the other
        // lookups stay shared.
        p.Progress = new(Progress);
        return p;
    }

    /// <summary>All descendants depth-first (parent, children, grandchildren), children in row order.</summary>
    public IEnumerable<string> Descendants(string id)
    {
        if (!Children.TryGetValue(id, out var kids)) yield break;
        foreach (var k in kids)
        {
            yield return k;
            foreach (var d in Descendants(k)) yield return d;
        }
    }

    /// <summary>Innermost first; walks the parent chain while the parent exists.</summary>
    public IEnumerable<string> Ancestors(string id)
    {
        var p = ById.GetValueOrDefault(id)?.Parent;
        // Stops at the first parent id that is not in the plan, so a dangling chain yields only
        // the ancestors that exist.
        var seen = new HashSet<string>();
        while (p != null && ById.ContainsKey(p) && seen.Add(p)) { yield return p; p = ById[p].Parent; }
    }

    /// <summary>A link between a task and its own ancestor or descendant: relationships
    /// run between sibling sub-trees.</summary>
    public static bool Nested(Plan p, PlanLink l) => p.Ancestors(l.To).Contains(l.From) || p.Ancestors(l.From).Contains(l.To);

    /// <summary>The tasks a summary stands for: its leaf descendants in WBS order. A leaf
    /// stands for itself.</summary>
    public List<string> LeavesOf(string id) => IsSummary(id)
        ? [.. Descendants(id).Where(d => !IsSummary(d))]
        : [id];

    /// <summary>"3SS+5d" — the predecessor's row number, then type and lag; a plain FS link is just the row.</summary>
    public string LinkText(PlanLink l) =>
        $"{RowOf.GetValueOrDefault(l.From)}{(l.Type == "FS" && l.Lag == 0 ? "" : l.Type)}{(l.Lag == 0 ? "" : l.Lag > 0 ? $"+{l.Lag}d" : $"{l.Lag}d")}";
}
