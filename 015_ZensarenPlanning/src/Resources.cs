using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Planning;

/// <summary>
/// A resource of the model: one of the three construction-resource classes, with its
/// capacity, unit, rate and its assignments to tasks (units per task and the number
/// of whole non-working days the resource stays held after the task finished).
/// </summary>
public sealed record ResourceDef(string Id, string Name, string Kind,
    double Capacity, string Unit, double Rate,
    IReadOnlyDictionary<string, Assignment> Assign,
    string? FormworkType = null)
{
    /// <summary>The resource class, derived from Kind so the two cannot disagree.</summary>
    public string Class => Resources.ClassOf(Kind);
}

public sealed record Assignment(double Units, int Hold = 0);

public static partial class Resources
{
    public const string Labour = "IfcLaborResource", Equipment = "IfcConstructionEquipmentResource",
                        Product = "IfcConstructionProductResource";
    public static readonly string[] Classes = { Labour, Equipment, Product };

    /// <summary>The kind vocabulary.</summary>
    public static readonly string[] Kinds = { "labour", "equipment", "formwork" };

    public static string ClassOf(string kind) => kind switch
    {
        "equipment" => Equipment, "formwork" => Product, _ => Labour,
    };

    /// <summary>
    /// An unknown class reads as labour, the same fallback ClassOf uses for an unknown kind.
    /// </summary>
    public static string KindOf(string cls) => cls == Equipment ? "equipment" : cls == Product ? "formwork" : "labour";

    public static string DefaultUnit(string kind) => kind switch
    {
        "equipment" => "pcs", "formwork" => "sets", _ => "workers",
    };

    /// <summary>The one read: a resource entity → the record.</summary>
    public static ResourceDef Read(Entity e)
    {
        var assign = new Dictionary<string, Assignment>();
        // Any other shape of "assign" leaves the resource with no assignments.
        if (e.Attrs["assign"] is JsonObject o)
            foreach (var (task, v) in o)
            {
                var units = v is JsonObject oj ? Json.Number(oj["units"]) : Json.Number(v);
                // A bare number is units with no hold. A negative hold is clamped to 0 below, and
                // a fractional hold is rounded to whole days.
                var hold = v is JsonObject oh ? (int)Math.Round(Json.Number(oh["hold"]) ?? 0) : 0;
                // Zero, negative, missing or non-finite units drop the assignment.
                if (units is > 0 and var u && double.IsFinite(u))
                    assign[task] = new Assignment(u, Math.Max(0, hold));
            }

        var kind = KindOf(e.Class);
        // Capacity defaults to 1 and rate to 0. Both are clamped at 0.
        return new ResourceDef(
            e.Id, e.Name, kind,
            Capacity: Math.Max(0, e.NumOrNull("capacity") ?? 1),
            Unit: e.Str("unit") ?? DefaultUnit(kind),
            Rate: Math.Max(0, e.NumOrNull("rate") ?? 0),
            Assign: assign,
            FormworkType: e.Str("formworkType"));
    }

    /// <summary>
    /// The one place the resources of a model are enumerated, in model order.
    /// An assignment whose task no longer exists is dropped.
    /// </summary>
    public static List<ResourceDef> All(IModelView m)
    {
        var tasks = m.OfClass("IfcTask").Select(t => t.Id).ToHashSet();
        // The three classes are merged and then sorted by model position, not grouped by class.
        return Classes.SelectMany(m.OfClass).OrderBy(e => m.Order(e.Id)).Select(Read)
                .Select(r => r with { Assign = r.Assign.Where(kv => tasks.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value) })
                .ToList();
    }

    /// <summary>
    /// The serialisation of an assignment set: `{ taskId: units }`, or
    /// `{ taskId: { units, hold } }` when `hold` is positive.
    /// </summary>
    public static JsonObject AssignJson(IReadOnlyDictionary<string, Assignment> a) =>
        new(a.OrderBy(kv => kv.Key, StringComparer.Ordinal)
             .Select(kv => KeyValuePair.Create<string, JsonNode?>(
                kv.Key, kv.Value.Hold <= 0
                    ? JsonValue.Create(kv.Value.Units)
                    : new JsonObject { ["units"] = kv.Value.Units, ["hold"] = kv.Value.Hold })));

    /// <summary>
    /// The held-day expansion: the `duration` working days a task occupies from
    /// `start` on its own (wet or dry) calendar, followed by `hold` further
    /// working days counted on the dry calendar after the last of them.
    /// </summary>
    public static List<DateOnly> Held(WorkCalendar cal, DateOnly start, int duration, bool wet, int hold)
    {
        var days = new List<DateOnly>();
        var d = cal.NextWorking(start, wet);
        for (var i = 0; i < duration; i++)
        {
            days.Add(d);
            d = cal.NextWorking(d.AddDays(1), wet);
        }

        // Hold days begin on the first dry working day after the task's last day, whatever
        // calendar the task itself uses. With no working days, they begin at the first dry working
        // day from start. For example, duration 3 with hold 2 gives five dates, and duration 0
        // with hold 2 gives only the two held dates.
        var after = duration > 0 ? cal.NextWorking(days[^1].AddDays(1), wet: false) : cal.NextWorking(start, wet: false);
        for (var i = 0; i < hold; i++)
        {
            days.Add(after);
            after = cal.NextWorking(after.AddDays(1), wet: false);
        }

        return days;
    }

    /// <summary>
    /// The working days of a task between its early start and early finish;
    /// a milestone or a zero-duration task answers 0.
    /// </summary>
    public static int DaysOf(Plan p, TaskTimes t, string id)
    {
        // A zero here leaves only the hold days in Held.
        if (p.ById[id].Milestone || t.Duration == 0) return 0;
        return p.Calendar.WorkingDays(t.EarlyStart, t.EarlyFinish, p.ById[id].Wet);
    }

    /// <summary>Per-calendar-day demand of every resource over the span of the schedule and its held days.</summary>
    public static Load LoadOf(Plan p, CpmResult r, IReadOnlyList<ResourceDef> resources)
    {
        var cal = p.Calendar;
        var fallback = cal.NextWorking(p.Start);
        var held = new Dictionary<string, Dictionary<DateOnly, double>>();
        // The span starts at the latest scheduled finish and is pushed out below by any held day
        // past it.
        var last = r.Times.Count > 0 ? r.Times.Values.Max(t => t.Finish) : fallback;
        foreach (var res in resources)
        {
            var h = held[res.Id] = [];
            foreach (var (task, a) in res.Assign)
            {
                // Assignments to unscheduled tasks and to summary tasks add no demand.
                if (!r.Times.TryGetValue(task, out var t) || p.IsSummary(task)) continue;
                foreach (var d in Held(cal, t.EarlyStart, DaysOf(p, t, task), p.ById[task].Wet, a.Hold))
                {
                    // Overlapping assignments of one resource add up per date.
                    h[d] = h.GetValueOrDefault(d) + a.Units;
                    if (d > last) last = d;
                }
            }
        }
        // The span is pulled back to the first working day on or after the plan start, so the load
        // always covers it even when every task starts later.
        var first = r.Times.Count > 0 ? r.Times.Values.Min(t => t.Start) : fallback;
        if (first > fallback) first = fallback;
        var days = new List<DateOnly>();
        for (var d = first; d <= last; d = d.AddDays(1)) days.Add(d);
        // Every resource gets a row of the same length as Days, so a resource without demand reads
        // as all zeros.
        return new Load(first, last, days, resources.ToDictionary(x => x.Id, x => days.Select(d => held[x.Id].GetValueOrDefault(d)).ToArray()));
    }

    // Rounds to cents; within the decimal range the rounding is done in decimal.
    private static double Money(double v) => double.IsFinite(v) && Math.Abs(v) < 1e15
        ? (double)Math.Round((decimal)v, 2, MidpointRounding.AwayFromZero)
        : Math.Round(v, 2, MidpointRounding.AwayFromZero);

    // The total demand of the resource times its rate.
    public static double CostOf(ResourceDef r, Load load) =>
        load.Demand.TryGetValue(r.Id, out var d) ? Money(d.Sum() * r.Rate) : 0;

    /// <summary>
    /// The daily demand of the resources: `Demand` maps each resource to its
    /// per-calendar-day demand over `Days`, from `From` to `To`.
    /// </summary>
    public sealed record Load(DateOnly From, DateOnly To, IReadOnlyList<DateOnly> Days,
                              IReadOnlyDictionary<string, double[]> Demand)
    {
        /// <summary>The number of days strictly over capacity, with a 1e-9 slack.</summary>
        public int Over(ResourceDef r) =>
            Demand.TryGetValue(r.Id, out var d) ? d.Count(x => x > r.Capacity + 1e-9) : 0;

        /// <summary>The highest daily demand of the resource, or 0 without a demand row.</summary>
        public double Peak(ResourceDef r) => Demand.TryGetValue(r.Id, out var d) && d.Length > 0 ? d.Max() : 0;
    }
}
