using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Export;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>What a command gives back: its answer and a line for the undo history.</summary>
public sealed class CommandResult(JsonObject? value = null, string? message = null)
{
    public JsonObject? Value { get; } = value;
    public string? Message { get; } = message;

    public static implicit operator JsonNode(CommandResult r) => r.Value ?? new JsonObject();
}

/// <summary>Reading a command's arguments: the schedule, a task, an id.</summary>
public static class PlanningArgs
{
    /// <summary>The work schedule, made with its calendar when the model has none.</summary>
    public static Entity Schedule(this ICommandContext ctx) => PlanningModule.EnsureSchedule(ctx).Schedule;

    /// <summary>The task the arguments name ("task" or "id"): an entity id or a row number.</summary>
    public static Entity Task(this ICommandContext ctx, JsonObject a) =>
        ctx.Model.Get(PlanningModule.TaskArg(ctx, a, a.ContainsKey("task") ? "task" : "id", true) ?? "")!;

    /// <summary>An entity id under the key; false when the key holds no text.</summary>
    public static bool IdArg(this ICommandContext ctx, JsonObject a, string key, out string? id)
    {
        id = a[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
        return id is not null;
    }

    /// <summary>The text under the key, or null.</summary>
    public static string? String(this IQueryContext q, JsonObject a, string key) =>
        a[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>The model's entities of the classes; a query carries no selection, so all of them.</summary>
    public static IEnumerable<Entity> Selected(this IQueryContext q, string[] classes) =>
        classes.SelectMany(c => q.Model.OfClass(c));

    extension(IQueryContext q)
    {
        /// <summary>Whether an entity is in the query's scope: every entity of the model.</summary>
        public Func<Entity, bool> InScope => _ => true;
    }

    extension(Entity e)
    {
        /// <summary>The files kept on a task ("fields": id, field, kind, blob).</summary>
        public IEnumerable<(string Id, string? Field, string? Kind, string? BlobRef)> Fields =>
            (e.Attrs["fields"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(f => ((string?)f["id"] ?? "", (string?)f["field"], (string?)f["kind"], (string?)f["blob"]));
    }
}

public sealed partial class Plan
{
    /// <summary>The task at a 1-based row, or null.</summary>
    public PlanTask? Find(int row) => RowOf.FirstOrDefault(kv => kv.Value == row).Key is { } id ? ById[id] : null;

    /// <summary>The tasks each task follows (by successor id).</summary>
    public ILookup<string, string> Predecessors => Links.ToLookup(l => l.To, l => l.From);

    /// <summary>The tasks that follow each task (by predecessor id).</summary>
    public ILookup<string, string> Successors => Links.ToLookup(l => l.From, l => l.To);
}

public static partial class Resources
{
    /// <summary>How many tasks an assignment on a task reaches: its leaf tasks.</summary>
    public static int AssignScope(Plan p, Entity task) => p.ById.ContainsKey(task.Id) ? p.LeavesOf(task.Id).Count : 0;
}

public static partial class Generator
{
    /// <summary>The generate command: builds the schedule from its specification.</summary>
    public static JsonNode Handler(ICommandContext ctx, JsonObject a) => PlanningModule.Generate(ctx, a);
}

public sealed partial record TaskRule
{
    /// <summary>The task the rule was made for, when it came from a selection.</summary>
    public string? Task { get; init; }

    /// <summary>The rule of the selected elements ("ids"): their kinds and their storeys, for the task ("task").</summary>
    public static TaskRule FromSelection(ICommandContext ctx, JsonObject a)
    {
        var task = ctx.Task(a);
        var ids = Zensaren.Platform.Groups.Expand(ctx.Model, ((a["ids"] ?? a["elements"]) as JsonArray ?? []).Select(x => (string?)x).OfType<string>()).Members;
        var links = TaskElements.Resolve(ctx);
        var picked = ids.Select(links.Facts).OfType<ElementFacts>().ToList();
        if (picked.Count == 0) throw new CommandException("Select elements of the model: the rule takes their kinds and storeys.");
        return new TaskRule(picked.Select(f => f.Element.Class).Distinct().ToList(), [],
            picked.Select(f => f.Storey).OfType<string>().Distinct().ToList(), [], [], []) { Task = task.Id };
    }
}

/// <summary>A link between two tasks as an IfcRelSequence holds it.</summary>
public sealed record TaskLink(string Id, string Pred, string Succ, string Relation, int Lag)
{
    public static TaskLink? From(Relation r) =>
        Plan.ReadLink(r) is { } l ? new TaskLink(l.Id, l.From, l.To, l.Type, l.Lag) : null;

    public static void WriteOnto(JsonObject attrs, string pred, string succ, string relation, int lag)
    {
        attrs["type"] = relation;
        attrs["lag"] = lag;
    }

    public static TaskLink? Between(Plan p, string pred, string succ) =>
        p.Links.FirstOrDefault(l => l.From == pred && l.To == succ) is { } l ? new TaskLink(l.Id, l.From, l.To, l.Type, l.Lag) : null;
}

/// <summary>The CDE's file handed to an import: text ("xml") or base64 ("data").</summary>
public static class CdeImport
{
    public static string Part(JsonObject a)
    {
        var xml = (string?)a["xml"] ?? (string?)a["text"];
        if (xml is null && (string?)a["data"] is { } data) xml = Encoding.UTF8.GetString(System.Convert.FromBase64String(data));
        return xml?.TrimStart('\uFEFF') ?? throw new CommandException("No MS Project XML to read.");
    }
}

/// <summary>The schedule as MS Project XML.</summary>
public static class MspExport
{
    public static string Write(IModelView m, Func<Entity, bool> inScope)
    {
        var plan = Plan.Read(m);
        return MsProject.Write(plan, PlanningModule.Solve(plan).Result);
    }
}

/// <summary>The schedule and its calendar as an Excel workbook.</summary>
public sealed class XlsxExport(IQueryContext q, Func<Entity, bool> inScope)
{
    public byte[] Workbook() => XlsxWriter.Write(PlanningModule.Sheets(q));
}

/// <summary>Work calendars as a table of days off.</summary>
public static class SchedulesModule
{
    public sealed record HolidayTable(IReadOnlyList<DateOnly> Holidays);

    /// <summary>The holidays of a calendar (the schedule's when none is named) for the schedule's years.</summary>
    public static HolidayTable TableFrom(IModelView m, string? calendarId)
    {
        var plan = Plan.Read(m);
        var cal = calendarId is not null && m.Get(calendarId) is { } c ? WorkCalendar.Read(c.Attrs) : plan.Calendar;
        var year = plan.Start.Year;
        var days = Enumerable.Range(year, 2).SelectMany(y => WorkCalendar.RomanianHolidays(y).Select(h => h.Day))
            .Where(d => cal.HolidayOf(d) is not null).ToList();
        return new HolidayTable(days);
    }
}

public sealed partial class PlanningModule
{
    /// <summary>The schedule sheets of the Excel export.</summary>
    internal static (string Name, IReadOnlyList<IReadOnlyList<string>> Rows)[] Sheets(IQueryContext q)
    {
        var plan = ReadResolved(q);
        var r = Solve(plan).Result;
        return [("Schedule", Table(plan, r, q)), ("Calendar", CalendarTable(plan))];
    }

    internal static JsonNode Generate(ICommandContext ctx, JsonObject a)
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
    }

    private static (string Message, string Id) CreateSchedule(ICommandContext ctx) =>
        ("New work schedule", EnsureSchedule(ctx).Schedule.Id);

    /// <summary>The attributes to change: "attrs", or the arguments themselves.</summary>
    private static JsonObject AttrArg(JsonObject a) => a["attrs"] as JsonObject ?? a;

    /// <summary>A new task before or after a given task, or last under a given parent, else last at the top level.</summary>
    private static (string Message, string Id) AddTask(ICommandContext ctx, JsonObject a)
    {
        var (schedule, _) = EnsureSchedule(ctx);
        var plan = Plan.Read(ctx.Model);
        var milestone = a["milestone"] is JsonValue m && m.TryGetValue<bool>(out var ms) && ms;
        var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : milestone ? "Milestone" : "New task";
        var duration = milestone ? 0 : a.ContainsKey("duration") ? Math.Max(0, Days(a["duration"], "duration")) : 5;
        var at = (string?)a["before"] ?? (string?)a["after"];
        string? parent = at is not null && plan.ById.ContainsKey(at) ? ParentIn(plan, at)
            : (string?)a["parent"] is { } under && plan.ById.ContainsKey(under) ? under : null;
        var siblings = SiblingsOf(plan, parent);
        var index = at is null || !siblings.Contains(at) ? siblings.Count
            : siblings.IndexOf(at) + (a.ContainsKey("before") ? 0 : 1);
        var id = ctx.NewId();
        var attrs = new JsonObject { ["schedule"] = schedule.Id, ["order"] = index + 1, ["duration"] = duration };
        if (parent is not null) attrs["parent"] = parent;
        if (milestone) attrs["milestone"] = true;
        ctx.Add(new Entity(id, Plan.TaskClass, name, attrs));
        siblings.Insert(index, id);
        Renumber(ctx, siblings);
        return (milestone ? "New milestone" : "New task", id);
    }

    /// <summary>Puts a task under a parent (none: the top level) at an index among the siblings.</summary>
    private static void MoveUnder(ICommandContext ctx, string id, string? parent, List<string> siblings, int index)
    {
        var t = ctx.Model.Get(id)!;
        if (t.Str("parent") != parent)
            Set(ctx, t, a => { if (parent is null) a.Remove("parent"); else a["parent"] = parent; });
        var list = siblings.Where(x => x != id).ToList();
        list.Insert(Math.Clamp(index, 0, list.Count), id);
        Renumber(ctx, list);
        var dropped = new List<string>();
        DropNestedLinks(ctx, dropped);
    }

    /// <summary>A link from one task to another; an existing link between the two is remade.</summary>
    private static void AddLink(ICommandContext ctx, Plan plan, string pred, string succ, string relation = "FS", int lag = 0)
    {
        RequireTask(ctx.Model, pred); RequireTask(ctx.Model, succ);
        var old = plan.Links.FirstOrDefault(l => l.From == pred && l.To == succ);
        var link = new PlanLink(old?.Id ?? ctx.NewId(), pred, succ, relation, lag);
        CheckLink(plan, link);
        PutLink(ctx, link);
    }

    /// <summary>A task named by its entity id or its 1-based row; null when the key is missing.</summary>
    internal static string? TaskArg(ICommandContext ctx, JsonObject a, string key, bool required = false)
    {
        var n = a[key];
        if (n is null) return required ? throw new CommandException($"Say which task (\"{key}\").") : null;
        var plan = Plan.Read(ctx.Model);
        if (n is JsonValue v && v.TryGetValue<int>(out var row))
            return plan.Find(row)?.Id ?? throw new CommandException($"There is no task at row {row}.");
        var id = (string?)n;
        return id is not null && plan.ById.ContainsKey(id) ? id : throw new CommandException("There is no such task.");
    }

    private static string RelArg(JsonNode? n) => LinkType(n);

    /// <summary>The links of a chain: every task from pred down to succ, each to the next; only the one link when succ comes first.</summary>
    private static List<(string Pred, string Succ, string Relation, int Lag)> NewLinks(Plan plan, string pred, string succ, string relation, int lag)
    {
        var leaves = plan.Rows.Where(t => !plan.IsSummary(t.Id)).Select(t => t.Id).ToList();
        int from = leaves.IndexOf(pred), to = leaves.IndexOf(succ);
        var ids = from >= 0 && to > from ? leaves.GetRange(from, to - from + 1) : [pred, succ];
        var chain = new List<(string, string, string, int)>();
        for (var i = 1; i < ids.Count; i++)
            if (!plan.Links.Any(l => l.From == ids[i - 1] && l.To == ids[i])) chain.Add((ids[i - 1], ids[i], relation, lag));
        return chain;
    }

    /// <summary>Reads MS Project XML into the schedule; a new import first removes the tasks there are.</summary>
    private static JsonObject ImportInto(ICommandContext ctx, string xml, bool fresh)
    {
        var read = MsProject.Read(xml);
        if (fresh) DeleteTasks(ctx, Plan.Read(ctx.Model).Rows.Select(t => t.Id).ToList());
        return ScheduleImport.Apply(ctx, read).ToJson();
    }

    /// <summary>A resource's assignments from a map of task to units (or {units, hold}).</summary>
    private static Dictionary<string, Assignment> GetAssignments(JsonObject? map)
    {
        var d = new Dictionary<string, Assignment>();
        foreach (var (k, v) in map ?? [])
        {
            var units = v is JsonObject o ? Json.Number(o["units"]) : Json.Number(v);
            var hold = v is JsonObject oh ? (int)Math.Round(Json.Number(oh["hold"]) ?? 0) : 0;
            if (units is not { } u || !double.IsFinite(u) || u < 0) throw new CommandException("A resource's units on a task are a number not below 0.");
            if (u > 0) d[k] = new Assignment(u, Math.Max(0, hold));
        }
        return d;
    }

    /// <summary>Puts the rule on its task; the hand-added elements it now takes leave the add list. The count of matched elements.</summary>
    private static int ApplyRule(ICommandContext ctx, TaskRule rule, IReadOnlyList<string> matched)
    {
        var task = RequireTask(ctx.Model, rule.Task);
        var n = task.CloneAttrs();
        n["rule"] = rule.ToJson();
        WriteIds(n, "add", Plan.ReadTask(task).Add.Where(id => !matched.Contains(id)).ToList());
        if (task.Str("gen") != null) n["own"] = true;
        ctx.Replace(task.With(attrs: n));
        return matched.Count;
    }

    /// <summary>A task's predecessors from text such as "2FS+1; 5SS".</summary>
    private sealed class SetChainEditor
    {
        public JsonNode Edit(ICommandContext ctx, JsonObject a)
        {
            var task = ctx.Task(a);
            var plan = Plan.Read(ctx.Model);
            var byRow = plan.RowOf.ToDictionary(kv => kv.Value, kv => kv.Key);
            var others = plan.Links.Where(l => l.To != task.Id).ToList();
            var made = new List<PlanLink>();
            foreach (var (row, type, lag) in ParsePredecessors((string?)a["text"] ?? ""))
            {
                if (!byRow.TryGetValue(row, out var from)) throw new CommandException($"There is no task {row}.");
                var existing = plan.Links.FirstOrDefault(l => l.From == from && l.To == task.Id);
                var link = new PlanLink(existing?.Id ?? ctx.NewId(), from, task.Id, type, lag);
                CheckLink(plan.WithLinks([.. others, .. made]), link);
                made.Add(link);
            }
            // Old links go only once every new one has passed its check.
            foreach (var old in plan.Links.Where(l => l.To == task.Id && made.All(m => m.Id != l.Id))) ctx.RemoveRelation(old.Id);
            foreach (var link in made) PutLink(ctx, link);
            return new CommandResult(new JsonObject { ["task"] = task.Id, ["links"] = made.Count }, "Predecessors");
        }
    }
}

public sealed partial class TaskElements
{
    /// <summary>The candidate elements the rule takes.</summary>
    public IReadOnlyList<string> Match(TaskRule rule) =>
        Candidates.Where(f => rule.Matches(FilterContext, f.Element, null)).Select(f => f.Element.Id).ToList();
}
