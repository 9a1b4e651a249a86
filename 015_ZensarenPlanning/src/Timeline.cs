using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>
/// The planned construction schedule of one revision folded down to the
/// elements it builds: the CPM dates, per task, go through the
/// element ⨝ task links and every element takes the span of all of its
/// tasks. Demolition tasks don't build an element, they take one down:
/// an element with a demolition task gets a demolish span of its own.
/// Tasks that bring in temporary elements give those a present span.
/// </summary>
public sealed class Timeline
{
    /// <summary>The revision's schedule.</summary>
    public Plan Plan { get; }
    public CpmResult Result { get; }
    /// <summary>The revision's simulation look.</summary>
    public SimulationLook Look { get; }

    private Timeline(Plan p, CpmResult r)
    {
        Plan = p;
        Result = r;
        Look = SimulationLook.Of(p);
        // The first working day is the calendar's first working day at or
        // after the planning start.
        Start = p.Calendar.NextWorking(p.Start, false);
        Finish = r.Times.Count > 0 ? r.Times.Values.Max(t => t.Finish) : Start;
    }

    /// <summary>The first working day of the plan.</summary>
    public DateOnly Start { get; }

    /// <summary>The latest task finish, or <see cref="Start"/>
    /// when no task has times.</summary>
    public DateOnly Finish { get; }

    /// <summary>Element id → its planned spans.</summary>
    public Dictionary<string, ElementTime> Elements { get; } = [];

    /// <summary>Element id → how many layers its material profile has —
    /// only for elements whose profile has more than one.</summary>
    public Dictionary<string, int> LayerCounts { get; } = [];

    /// <summary>Element id → the facts of its profile's layers, for the
    /// same elements as <see cref="LayerCounts"/>.</summary>
    public Dictionary<string, ElementFacts> LayerFacts { get; } = [];

    /// <summary>The element's work as one fold: CPM results, task links
    /// and progress. Not cached here — see <see cref="Of"/>.</summary>
    public static Timeline Build(IQueryContext q) => Build(q.Model, q.Services, q.Describe, q.Quantities, q);

    /// <summary>Without quantities and without a query context.</summary>
    public static Timeline Build(Model.IModelView m, IServices services,
        Func<string, ClassDescriptor> describe)
        => Build(m, services, describe, null);

    public static Timeline Build(Model.IModelView m, IServices services,
        Func<string, ClassDescriptor> describe, Func<string, IReadOnlyList<QuantitySet>> quantities,
        IQueryContext query = null)
    {
        var plan = Plan.Read(m);
        var tasks = TaskElements.Resolve(m, services, describe, plan, query);
        PlanningModule.ApplyProgress(m, quantities, plan, tasks);
        var res = PlanningModule.Solve(plan, true).Item1;
        var b = new Timeline(plan, res);

        // Phase one: every linked task's span goes to its elements.
        var built = new Dictionary<string, DaySpan>();
        var marked = new Dictionary<string, Dictionary<int, DaySpan>>();
        var demolished = new Dictionary<string, DaySpan>();
        var basedDemolition = new Dictionary<string, DaySpan>();
        foreach (var row in plan.Rows)
        {
            if (!tasks.ByTask.TryGetValue(row.Id, out var links) || !res.Times.TryGetValue(row.Id, out var ct))
                continue;
            var span = new DaySpan(ct.Start, ct.Finish);
            var demolition = Demolishes(row);
            // The baseline's own span.
            var basedSpan = row.Baseline is { } bl ? new DaySpan(bl.Start, bl.Finish) : null;
            foreach (var (elementId, bits) in links)
            {
                // The element's progress marks override the task's span:
                // a start mark moves its start, a done mark its end.
                var applied = span;
                if (row.Marks.TryGetValue(elementId, out var mark))
                {
                    // Example: task 10→20 with only a done mark on 5 gives 5→5; with only a start
                    // mark on 25 gives 25→25.
                    var from = mark.Started ?? (mark.Done is { } d0 && d0 < span.From ? d0 : span.From);
                    // With no start mark, a done mark earlier than the planned start pulls the
                    // start back to it, so the span never begins after it ends.
                    var to = mark.Done ?? (span.To < from ? from : span.To);
                    // A start mark later than the done mark is clamped to the done date; the span
                    // collapses to one day rather than running backwards.
                    applied = new DaySpan(from <= to ? from : to, to);
                }
                if (demolition)
                {
                    // Several demolition tasks on one element widen its demolish span to cover all
                    // of them; a demolition never adds a build span or layer spans.
                    demolished[elementId] = demolished.TryGetValue(elementId, out var o) ? o.With(applied) : applied;
                    continue;
                }
                // The baseline span is gathered only from building tasks, so the "base" compared
                // against is the baseline of the build, not of the demolition.
                if (basedSpan != null)
                    basedDemolition[elementId] = basedDemolition.TryGetValue(elementId, out var bo)
                        ? bo.With(basedSpan) : basedSpan;
                built[elementId] = built.TryGetValue(elementId, out var o2) ? o2.With(applied) : applied;
                // A multi-layer element takes the span on each layer whose
                // bit the link sets.
                var fact = tasks.Facts(elementId);
                var n = fact?.Layers.Count ?? 1;
                if (n > 1)
                {
                    b.LayerCounts[elementId] = n;
                    b.LayerFacts[elementId] = fact;
                    // The per-layer map is created on the first multi-layer link and shared by
                    // later tasks for the same element.
                    var per = marked.TryGetValue(elementId, out var p) ? p : marked[elementId] = [];
                    // Layer bits live in a 64-bit mask, so layers past index 63 never get a span
                    // of their own.
                    for (var i = 0; i < Math.Min(64, n); i++)
                        if ((bits & (1UL << i)) != 0)
                            per[i] = per.TryGetValue(i, out var os) ? os.With(applied) : applied;
                }
            }
        }

        // Phase two: one entry per built or demolished element; layer spans
        // only where they don't all equal the whole build span.
        foreach (var id in built.Keys.Union(demolished.Keys))
        {
            var b0 = built.GetValueOrDefault(id);
            // Layer spans are kept only when some layer is unlinked or differs from the whole
            // build span; when every layer equals the build span they add nothing and are dropped.
            var layerSpans = marked.TryGetValue(id, out var per0) && b0 != null
                    && (per0.Count < b.LayerCounts[id] || per0.Values.Any(s => s != b0))
                ? per0 : null;
            // A demolish-only element has no build span, so it gets no layers and no baseline
            // either.
            b.Elements[id] = new ElementTime(id, b0, layerSpans, demolished.GetValueOrDefault(id), null, null,
                b0 != null ? basedDemolition.GetValueOrDefault(id) : null);
        }

        // Phase three: temporary elements, each present over its own span.
        foreach (var life in TaskLives.Of(plan, res, tasks, services, m))
            b.Elements[life.Element] = new ElementTime(life.Element, null, null, null, life.Kind,
                new DaySpan(life.From, life.To), null);
        return b;
    }

    /// <summary>Task kinds that take an element down instead of building it.</summary>
    public static readonly string[] DemolitionKinds = ["DEMOLITION", "REMOVAL", "DISMANTLE", "DISPOSAL"];

    /// Whether a task is a demolition — by its Kind, or by its rule naming
    /// demolished elements.
    public static bool Demolishes(PlanTask t)
        => t.Kind != null && DemolitionKinds.Contains(t.Kind) || (t.Rule?.Demolished.Count ?? 0) > 0;

    /// <summary>
    /// Keyed weakly on the model object, so a dropped model releases its timeline without explicit
    /// eviction.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Holder> Cache = new();

    // Memo of Build per model, valid while the model's revision is unchanged.
    sealed class Holder(long revision, Timeline value)
    {
        public long Revision { get; } = revision;
        public Timeline Value { get; } = value;
    }

    public static Timeline Of(IQueryContext q)
    {
        var m = q.Model;
        // The lock covers only the lookup and the store; Build runs outside it, so two callers may
        // build at once and the last store wins.
        lock (Cache)
            if (Cache.TryGetValue(m, out var h) && h.Revision == m.Revision) return h.Value;
        var built = Build(q);
        // The revision read here may be newer than the one Build saw; a stale timeline could then
        // be served until the next change.
        lock (Cache) Cache.AddOrUpdate(m, new Holder(m.Revision, built));
        return built;
    }

    /// <summary>The element's state on a date; "unlinked" when it has no
    /// timeline.</summary>
    public string StateOf(string id, DateOnly d)
        => Elements.TryGetValue(id, out var e) ? StateOf(e, d) : "unlinked";

    /// <summary>The state measured against the baseline: still planned or
    /// active past the baseline → late; active or done before the baseline
    /// start → ahead. Without a baseline or a build span, the plain state.</summary>
    public static string Compared(ElementTime e, DateOnly d)
    {
        var raw = StateOf(e, d);
        // Without a baseline or a build span (demolish-only or temporary), delays cannot be
        // measured and the plain state is returned.
        if (e.Base is not { } was || e.Build == null) return raw;
        return raw switch
        {
            "planned" when d >= was.From => "late",
            "active" when d > was.To => "late",
            "active" or "done" when d < was.From => "ahead",
            _ => raw,
        };
    }

    /// <summary>What the viewer and the filter ask: with the compare mode off
    /// this is <see cref="StateOf(ElementTime, DateOnly)"/>, with it on the
    /// delay states take over.</summary>
    public string Shown(ElementTime e, DateOnly d) => Look.Compare ? Compared(e, d) : StateOf(e, d);

    /// <summary>Temporary elements are there over their present span; a
    /// demolished element exists until its demolition, then is gone; a
    /// built element is planned, active or done.</summary>
    public static string StateOf(ElementTime e, DateOnly d)
        => e.Present is { } pr ? pr.Holds(d) ? "temporary" : "gone"
        : e.Demolish is { } dm && (e.Build == null || d >= dm.From)
            ? d < dm.From ? "existing"
                : d <= dm.To ? "demolishing" : "gone"
        : Built(e.Build, d);

    /// <summary>One layer of an element, by its own span — unless the
    /// element has no layers, is temporary, or its demolition has begun.</summary>
    public static string LayerStateOf(ElementTime e, int index, DateOnly d)
    {
        // Once demolition begins, every layer follows the element's demolish state rather than its
        // own build span.
        if (e.Layers == null || e.Present != null
            || e.Demolish is { } dm6 && d >= dm6.From)
            return StateOf(e, d);
        return Built(e.LayerSpan(index), d);
    }

    static string Built(DaySpan s, DateOnly d) => s == null ? "unlinked"
        : d < s.From ? "planned"
        : d <= s.To ? "active" : "done";

    /// <summary>The non-summary tasks with work on this date.</summary>
    public IEnumerable<PlanTask> TasksOn(DateOnly d) => Plan.Rows.Where(t
        => !Plan.IsSummary(t.Id) && Result.Times.TryGetValue(t.Id, out var ct) && ct.Duration > 0 && d >= ct.Start && d <= ct.Finish);

    /// <summary>Candidate seek dates for one mode, sorted and thinned to at
    /// most <paramref name="max"/>: "months" = month ends, "weeks" = every
    /// n-th week end, otherwise the finishes of top-level tasks.</summary>
    public List<DateOnly> StageDates(string mode, int max = 12, int weeks = 4)
    {
        var o = new List<DateOnly>();
        if (mode == "months")
        {
            // Month ends: the last day of each month the timeline touches.
            for (var d = new DateOnly(Start.Year, Start.Month, 1).AddMonths(1).AddDays(-1); d < Finish;
                 d = new DateOnly(d.Year, d.Month, 1).AddMonths(2).AddDays(-1)) o.Add(d);
            // The finish is always added, so the last stage lands on the plan end even mid-month.
            o.Add(Finish);
        }
        else if (mode == "weeks")
        {
            // Week ends, every n-th, with the finish last.
            for (var d = Start.AddDays(7 * Math.Max(1, weeks) - 1); d < Finish;
                 d = d.AddDays(7 * Math.Max(1, weeks))) o.Add(d);
            o.Add(Finish);
        }
        else
        {
            // Chapter boundaries: the finishes of top-level tasks.
            foreach (var t in Plan.Rows.Where(t => Plan.Level.GetValueOrDefault(t.Id) == 0))
                if (Result.Times.TryGetValue(t.Id, out var ct)) o.Add(ct.Finish);
        }
        // Sorting is needed for the thinning below, which picks by index.
        o = [.. o.Distinct().Order()];
        if (o.Count > max && max > 1)
        {
            // Evenly thinned, always keeping the first and the last.
            var step = (o.Count - 1) / (double)(max - 1);
            // Distinct guards against rounding picking one index twice; max ≤ 1 skips thinning
            // entirely.
            o = [.. Enumerable.Range(0, max).Select(i => o[(int)Math.Round(i * step)]).Distinct()];
        }
        return o;
    }

    /// <summary>The part keys of an element's layer, or «layer:n» when its
    /// profile doesn't name that layer.</summary>
    public IReadOnlyList<string> KeysOf(string id, int index)
        => LayerFacts.TryGetValue(id, out var f) && f.Layers.FirstOrDefault(l => l.Index == index) is { } lf
            ? lf.PartKeys
            : (IReadOnlyList<string>)[$"layer:{index}"];

    public JsonObject ToJson()
    {
        var els = new JsonArray();
        foreach (var e in Elements.Values)
        {
            var o = new JsonObject { ["id"] = e.Id };
            if (e.Build is { } build) o["build"] = build.ToJson();
            if (e.Layers != null)
            {
                var ls = new JsonObject();
                // Layer keys come from the profile; two layers sharing a part key leave the later
                // layer's span in the JSON.
                for (var i = 0; i < LayerCounts.GetValueOrDefault(e.Id); i++)
                    if (e.LayerSpan(i) is { } s)
                        foreach (var key in KeysOf(e.Id, i)) ls[key] = s.ToJson();
                o["layers"] = ls;
            }

            if (e.Demolish is { } dm) o["demolish"] = dm.ToJson();
            if (e.Base is { } b) o["base"] = b.ToJson();

            if (e.Present is { } pr)
            {
                o["temporary"] = e.Temporary;
                o["present"] = pr.ToJson();
            }

            els.Add(o);
        }

        var tasks = new JsonArray();
        foreach (var t in Plan.Rows)
            if (!Plan.IsSummary(t.Id) && Result.Times.TryGetValue(t.Id, out var ct))
                tasks.Add(new JsonObject
                {
                    ["id"] = t.Id, ["name"] = t.Name,
                    ["start"] = WorkCalendar.Date(ct.Start), ["finish"] = WorkCalendar.Date(ct.Finish),
                    ["duration"] = ct.Duration,
                });

        return new JsonObject
        {
            ["start"] = WorkCalendar.Date(Start), ["finish"] = WorkCalendar.Date(Finish),
            ["dataDate"] = Plan.DataDate is { } dd ? WorkCalendar.Date(dd) : null,
            ["baseline"] = Elements.Values.Any(e => e.Base != null),
            ["look"] = Look.ToJson(),
            ["elements"] = els,
            ["tasks"] = tasks,
            ["stages"] = new JsonObject
            {
                ["chapters"] = new JsonArray([.. StageDates("chapters").Select(x => (JsonNode)WorkCalendar.Date(x))]),
                ["months"] = new JsonArray([.. StageDates("months").Select(x => (JsonNode)WorkCalendar.Date(x))]),
            },
        };
    }
}

/// <summary>
/// plan.stateatdate: hides or styles elements by their construction state
/// on the view's state date. Elements whose material profile has layers
/// take their state from their layers, and single layers can be hidden
/// while they are still planned.
/// </summary>
public sealed class StateAtDate : IViewElementFilter, IViewPartFilter
{
    /// <summary>Without a query context there is no timeline: no verdict.</summary>
    public (bool Hide, string Color)? For(Model.IModelView model, Model.Entity view, Model.Entity element) => null;

    /// The view's state date, when it has one.
    public static DateOnly? DateOf(Model.Entity view)
        => WorkCalendar.ParseDate(view.Str("stateDate"));

    public (bool Hide, string Color)? For(IQueryContext q, Model.Entity view, Model.Entity element)
    {
        // Elements without a linkId get no verdict at all, even if the timeline has an entry for
        // them.
        if (DateOf(view) is not { } d || element.Str("linkId") == null) return null;
        var b = Timeline.Of(q);
        if (!b.Elements.TryGetValue(element.Id, out var e))
            // An element with no timeline is hidden only when the look asks
            // for it, the model has planning at all, and it is a built
            // element placed on a storey.
            return b.Look.HideUnlinked && b.Elements.Count > 0 && Spatial.StoreyOf(q.Model, element.Id) != null
                   && IsBuilt(q, element) ? (true, null) : null;
        var state = b.Shown(e, d);
        // Delayed and advanced elements take their own styles.
        if (state == "late") return (false, b.Look.Late);
        if (state == "ahead") return (false, b.Look.Ahead);
        // Per-layer: an element whose profile has layers is active while any
        // layer is, planned while all are, done otherwise.
        if (state is "planned" or "active" or "done"
                && e.Layers != null && b.Look.Layers)
        {
            var states = Enumerable.Range(0, b.LayerCounts.GetValueOrDefault(element.Id))
                .Select(i => Timeline.LayerStateOf(e, i, d)).ToList();
            // Layers with no span of their own count as "unlinked", which is neither active nor
            // planned and so pushes the result toward "done".
            state = states.Contains("active") ? "active"
                : states.All(s => s == "planned") ? "planned"
                : "done";
        }
        return state switch
        {
            "planned" when !b.Look.Ghosts => (true, null),
            "planned" => (false, b.Look.Planned),
            "active" => (false, b.Look.Active),
            "demolishing" => (false, b.Look.Demolishing),
            "temporary" => (false, b.Look.Temporary),
            "gone" => (true, null),
            _ => (false, null),
        };
    }

    /// <summary>A layer part is hidden while its own layer is still planned
    /// but the element as a whole is already active or done. The part key
    /// resolves to a layer through the profile's facts, or as «layer:n».</summary>
    public bool Hides(IQueryContext q, Model.Entity view, Model.Entity element, string partKey)
    {
        if (DateOf(view) is not { } d || partKey == null) return false;
        var b = Timeline.Of(q);
        if (!b.Look.Layers || !b.Elements.TryGetValue(element.Id, out var e) || e.Layers == null) return false;
        // With profile facts the key resolves through them; only elements without facts fall back
        // to parsing «layer:n».
        int? layer = b.LayerFacts.TryGetValue(element.Id, out var facts)
            ? TaskParts.LayerOf(facts, partKey)
            : partKey.StartsWith("layer:", StringComparison.Ordinal)
              && int.TryParse(partKey.AsSpan(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n : null;
        if (layer is not { } index) return false;
        var state = Timeline.StateOf(e, d);
        // Only parts of an element already underway are hidden; a wholly planned element is
        // handled by the element filter.
        return state is "active" or "done" && Timeline.LayerStateOf(e, index, d) == "planned";
    }

    static bool IsBuilt(IQueryContext q, Model.Entity e)
    {
        var d = q.Describe(e.Class);
        // A class with no descriptor counts as built, so unknown classes can still be hidden as
        // unlinked.
        return d == null || d.Kind == "element";
    }
}
