using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Phases;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>Writes a construction schedule from the model: one task per trade, or per storey, timed by the project's norms.</summary>
/// <remarks>
/// Generated relations are replaced; relations that were not generated and whose tasks both remain are kept.
/// </remarks>
public static partial class Generator
{
    public const string StylesKey = "scheduleStyles";
    public const string OwnPrefix = "own:";

    private static readonly string[] Mep = { "IfcDistributionElement" };
    private static readonly string[] Interior = { "ZensarenRoomFinish", "ZensarenSkirting", "ZensarenCeiling", "IfcCovering", "ZensarenWallSweep", "ZensarenRailing", "IfcRailing", "ZensarenUnderStair", "IfcFurniture" };
    private static readonly GenStep DemolitionStep = S("demolition", "Demolition", [], "once", 5, "LAP-DEMO", kind: "DEMOLITION");
    private static readonly GenStep Site = S("site", "Site set-up", [], "once", 5, null);
    private static readonly GenStep Earth = S("earthworks", "Earthworks", ["IfcEarthworksCut", "IfcEarthworksFill", "IfcGeographicElement"], "once", 5, "LAP-EARTH");
    private static readonly GenStep Found = S("foundations", "Foundations", ["IfcFooting", "IfcPile"], "once", 10, "LAP-FOUND", wet: true);
    private static readonly GenStep Roof = S("roof", "Roof structure", ["IfcRoof"], "once", 10, "LAP-ROOF", part: "core");
    private static readonly GenStep RoofCovering = S("roofCovering", "Roof covering", ["IfcRoof"], "once", 5, "LAP-COVER", part: "finishes");
    private static readonly GenStep Downpipes = S("downpipes", "Gutters and downpipes", ["ZensarenDownpipe"], "once", 2, null, link: "SS", lag: 2);
    private static readonly GenStep Openings = S("openings", "Doors and windows", ["IfcDoor", "IfcWindow", "IfcCurtainWall"], "storey", 5, "LAP-OPEN");
    private static readonly GenStep Services = S("mep", "Installations", Mep, "storey", 10, "LAP-MEP");
    private static readonly GenStep WallFinishes = S("wallFinishes", "Wall finishes", ["IfcWall"], "storey", 10, "LAP-PLAST", part: "finishes", wet: true);
    private static readonly GenStep Fittings = S("interior", "Floors, ceilings and fittings", Interior, "storey", 10, "LAP-FINISH", link: "SS", lag: 5);
    private static readonly GenStep External = S("external", "External works", ["IfcPavement", "ZensarenPlanting", "ZensarenSiteFeature", "ZensarenRetainingWall"], "once", 5, "LAP-EXT");
    private static readonly string[] Concrete = { "IfcColumn", "IfcBeam", "IfcSlab", "IfcStair", "IfcRamp", "ZensarenRebar", "ZensarenRebarRun" };

    /// <remarks>The built-in starting points, one per kind of structure.</remarks>
    public static readonly IReadOnlyList<Template> Templates =
    [
        new("concrete", "Concrete frame", "Columns, beams and floors a storey at a time, then the walls between them", new GenSpec("concrete", [
            DemolitionStep, Site, Earth, Found,
            S("structure", "Structure", Concrete, "storey", 10, "LAP-FRAME", wet: true, cycle: true),
            S("masonry", "Masonry", ["IfcWall"], "storey", 10, "LAP-MASON", part: "core"),
            Roof, RoofCovering, Downpipes, Openings, Services, WallFinishes, Fittings, External], true, true, true, true, null)),
        new("masonry", "Load-bearing masonry", "The walls of a storey, then its floor and ring beams over them", new GenSpec("masonry", [
            DemolitionStep, Site, Earth, Found,
            S("walls", "Load-bearing walls", ["IfcWall"], "storey", 10, "LAP-MASON", part: "core", cycle: true),
            S("floors", "Floors and ring beams", Concrete, "storey", 10, "LAP-FLOOR", wet: true, cycle: true),
            Roof, RoofCovering, Downpipes, Openings, Services, WallFinishes, Fittings, External], true, true, true, true, null)),
        new("steel", "Steel hall", "The frames and their bracing, the cladding, then the floor slab inside", new GenSpec("steel", [
            DemolitionStep, Site, Earth, Found,
            S("steel", "Steel structure", ["ZensarenSteelMember", "ZensarenSteelNode", "IfcColumn", "IfcBeam", "IfcMember", "IfcPlate"], "once", 15, "LAP-STEEL"),
            S("roof", "Roof cladding", ["IfcRoof", "ZensarenDownpipe"], "once", 10, "LAP-CLAD"),
            S("cladding", "Wall cladding", ["IfcWall", "IfcCurtainWall"], "once", 10, "LAP-CLAD"),
            S("slab", "Floor slab", ["IfcSlab", "IfcStair"], "once", 10, "LAP-FLOOR", wet: true),
            Openings with { Split = "once" }, Services with { Split = "once" }, Fittings with { Split = "once" }, External], true, true, true, true, null)),
        new("timber", "Timber frame", "Framed walls a storey at a time, then the floor over them", new GenSpec("timber", [
            DemolitionStep, Site, Earth, Found,
            S("frame", "Timber frame walls", ["IfcWall"], "storey", 10, "LAP-TIMBER", part: "core", cycle: true),
            S("floors", "Floors", ["IfcSlab", "IfcBeam", "IfcColumn", "IfcStair", "IfcMember"], "storey", 5, "LAP-JOIST", cycle: true),
            Roof, RoofCovering, Downpipes, Openings, Services, WallFinishes with { Wet = false }, Fittings, External], true, true, true, true, null)),
    ];

    private static GenStep S(string key, string name, string[] classes, string split, int days, string? norm, string? part = null, bool wet = false, string link = "FS", int lag = 0, string? kind = null, bool cycle = false) =>
        new(key, name, classes, part, split, days, norm, 0, wet, link, lag, true, kind, cycle, null, null, null, null);

    /// <summary>Steel hall, timber frame, concrete frame or masonry, from what is in the model.</summary>
    public static string Suggest(IModelView m)
    {
        if (m.OfClass("ZensarenSteelHall").Any()) return "steel";
        // Timber is chosen only when a timber-frame wall type exists and some wall is actually
        // typed by one; a type defined but unused does not count.
        if (m.OfClass("IfcWallType").Any(t => (t.Attrs["wood"] as JsonObject)?["construction"]?.ToString() == "timberFrame") &&
            m.OfClass("IfcWall").Any(w =>
            {
                var rel = m.RelatingOf(w.Id, "IfcRelDefinesByType");
                return rel != null && (rel.Attrs["wood"] as JsonObject)?["construction"]?.ToString() == "timberFrame";
            }))
            return "timber";
        // With no columns at all, the model is taken for load-bearing masonry.
        return m.OfClass("IfcColumn").Any() ? "concrete" : "masonry";
    }

    /// <summary>
    /// An unknown or null id falls back to the first template, the concrete frame.
    /// </summary>
    public static Template TemplateOf(string? id) => Templates.FirstOrDefault(t => t.Id == id) ?? Templates[0];

    /// <summary>The schedule styles the project has written, in order. A broken entry is passed over: a schedule is still to be drawn from any other.</summary>
    public static List<JsonObject> OwnStyles(IModelView m) => Spatial.Project(m)?.Attrs[StylesKey] is JsonArray { } a ? [.. a.OfType<JsonObject>()] : [];

    /// <summary>The rule behind an id: a template on the class, or one of this project's styles.</summary>
    public static GenSpec? StyleSpec(IModelView m, string? id)
    {
        if (id == null) return null;
        if (id.StartsWith(OwnPrefix, StringComparison.Ordinal))
            return OwnStyles(m).FirstOrDefault(s => (string?)s["id"] == id) is { } s && s["spec"] is JsonObject spec
                ? GenSpec.Read(spec, TemplateOf(null).Spec)
                : null;
        return Templates.FirstOrDefault(t => t.Id == id)?.Spec;
    }

    /// <summary>What the schedule's <c>generator</c> says, merged into what this building needs.</summary>
    public static GenSpec Current(IModelView m)
    {
        var suggested = TemplateOf(Suggest(m)).Spec;
        return Plan.ScheduleOf(m)?.Attrs["generator"] is JsonObject g ? GenSpec.Read(g, suggested) : suggested;
    }

    /// <summary>The spec, saved as a schedule style: replaced when <paramref name="id"/> is that style, added otherwise.</summary>
    public static string SaveStyle(ICommandContext ctx, GenSpec spec, string label, string? id)
    {
        label = label.Trim();
        if (label.Length == 0) throw new CommandException("A schedule style needs a name.");
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var styles = OwnStyles(ctx.Model);
        // With an id, the style is found by id; without one, a style of the same name, ignoring
        // case, is overwritten rather than duplicated.
        var existing = styles.FirstOrDefault(s => id != null
            ? (string?)s["id"] == id
            : string.Equals((string?)s["label"], label, StringComparison.OrdinalIgnoreCase));
        // An id that names no style is refused instead of quietly adding a new style.
        if (id != null && existing == null) throw new CommandException("The project has no such schedule style.");
        var sid = (string?)existing?["id"] ?? OwnPrefix + ctx.NewId();
        var style = new JsonObject { ["id"] = sid, ["label"] = label, ["spec"] = spec.ToJson(withStart: false) };
        // Other styles are copied so that the new array does not take nodes still owned by the old
        // one.
        List<JsonNode?> list = [.. styles.Select(s => (JsonNode)((string?)s["id"] == sid ? style : s.DeepClone()))];
        if (existing == null) list.Add(style);
        var attrs = project.CloneAttrs();
        attrs[StylesKey] = new JsonArray([.. list.Cast<JsonNode>()]);
        ctx.Replace(project.With(null, attrs));
        return sid;
    }

    public static void RenameStyle(ICommandContext ctx, string id, string label)
    {
        label = label.Trim();
        if (label.Length == 0) throw new CommandException("A schedule style needs a name.");
        EditStyles(ctx, list => (list.FirstOrDefault(x => (string?)x["id"] == id) ?? throw new CommandException("The project has no such schedule style."))["label"] = label);
    }

    public static void DeleteStyle(ICommandContext ctx, string id) =>
        EditStyles(ctx, list => { if (list.RemoveAll(x => (string?)x["id"] == id) == 0) throw new CommandException("The project has no such schedule style."); });

    private static void EditStyles(ICommandContext ctx, Action<List<JsonObject>> edit)
    {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var list = OwnStyles(ctx.Model).Select(s => (JsonObject)s.DeepClone()).ToList();
        edit(list);
        var attrs = project.CloneAttrs();
        // Removing the last style drops the key entirely, so no empty array stays on the project.
        if (list.Count == 0) attrs.Remove(StylesKey);
        else attrs[StylesKey] = new JsonArray([.. list.Select(x => (JsonNode)x).ToArray()]);
        ctx.Replace(project.With(null, attrs));
    }

    private static double? Pick(IReadOnlyList<Quantity> qs, string basis) => MeasureQuantities.Pick(qs, basis);

    /// <summary>How much of one element corresponds to an asked-for basis, whether the whole is asked for or only some of its layers.</summary>
    public static double MeasureOf(IReadOnlyList<QuantitySet> sets, ElementFacts f, ulong mask, string basis)
    {
        // An empty mask asks for nothing of the element, even where the basis is a count.
        if (mask == 0) return 0;
        if (basis == "count") return 1;
        // Asking for every layer, or for an element with at most one layer, is the whole element,
        // so the layer sets are not summed one by one.
        if ((mask & f.All) == f.All || f.Layers.Count <= 1)
        {
            // The whole element: its own aggregate, else the sum of its parts.
            foreach (var s in sets.Where(s => s.Part == null))
                if (Pick(s.Quantities, basis) is {} v) return v;
            var parts = sets.Where(s => s.Part != null);
            return parts.Sum(s => Pick(s.Quantities, basis) ?? 0);
        }
        var total = 0.0;
        var handled = new HashSet<int>();
        foreach (var s in sets)
        {
            if (s.Part is not { } part || part.StartsWith("zone:", StringComparison.Ordinal)) continue;
            // A layer index is a bit of the 64-bit mask, so an index of 64 or more cannot be asked
            // for and is passed over rather than shifted out of range.
            if (TaskParts.LayerOf(f, part) is not {} layer || layer >= 64 || ((long)mask & (1L << layer)) == 0) continue;
            handled.Add(layer);
            total += Pick(s.Quantities, basis) ?? 0;
        }
        // The core's share, which the zone sets carry, unless a set of its own was counted.
        if (f.Layers.FirstOrDefault(l => l.Core) is { } core
            && core.Index < 64 && ((long)mask & (1L << core.Index)) != 0 && !handled.Contains(core.Index))
            total += sets.Where(s => s.Part?.StartsWith("zone:", StringComparison.Ordinal) ?? false).Sum(s => Pick(s.Quantities, basis) ?? 0);
        // A keyed layer with no set of its own takes the element's aggregate.
        foreach (var layer in f.Layers)
            if (layer.Keys is {Count: >0} && layer.Index < 64 && ((long)mask & (1L << layer.Index)) != 0 && !handled.Contains(layer.Index))
                total += sets.Where(s => s.Part == null).Select(s => Pick(s.Quantities, basis)).FirstOrDefault(v => v != null) ?? 0;
        return total;
    }

    private static JsonArray Arr(IEnumerable<string> xs) => new([.. xs.Select(x => (JsonNode)x)]);

    /// <summary>The schedule the spec produces, against what this building already has of one.</summary>
    public static Outcome Build(IQueryContext q, GenSpec spec, bool keep, Func<string> newId)
    {
        IModelView m = q.Model;
        var notes = new List<string>();
        var plan = Plan.Read(m);
        var links = TaskElements.Resolve(q, plan);
        var norms = Norms.Of(m);
        var calendar = plan.Calendar;
        var phases = PhasesModule.Settings(m);
        var defaultPhase = phases.DefaultCreated?.Id ?? "";
        var existing = phases.Phases.Where(p => p.Kind == "existing").Select(p => p.Id).ToHashSet();
        // Only when some element sits in an existing phase is this a retrofit; an existing phase
        // with nothing in it leaves the takeoff unrestricted.
        var built = existing.Count > 0 && links.Candidates.Any(f => existing.Contains(f.Phase ?? defaultPhase))
            ? phases.Phases.Where(p => !existing.Contains(p.Id)).Select(p => p.Id).ToList() // a retrofit: what is already there is not built
            : [];

        var quantities = new Dictionary<string, IReadOnlyList<QuantitySet>>();
        IReadOnlyList<QuantitySet> TakeOff(string id)
        {
            if (quantities.TryGetValue(id, out var cached)) return cached;
            // Caches by element id, so steps that share an element read its quantities from the
            // model once.
            return quantities[id] = q.Quantities(id); // a set every step drawing on it would otherwise read again
        }
        // Where two tasks share a gen key, only the first is reused; the other is no longer
        // generated and is kept or removed like any other task.
        var byGen = m.OfClass("IfcTask").Where(t => t.Str("gen") != null).GroupBy(t => t.Str("gen")!).ToDictionary(g => g.Key, g => g.First());
        var storeys = Spatial.Storeys(m).ToList();
        var existingSchedule = Plan.ScheduleOf(m);
        var scheduleId = existingSchedule?.Id ?? "draft-schedule";
        var made = new List<Made>();
        var tasks = new List<Entity>();
        var _ord = 0;

        Entity Task(string gen, string name, string? parent, int ord, JsonObject? extra, string? kind)
        {
            // The task keeps the id it had under the same gen key, so regenerating replaces rows
            // in place and links made to them by hand survive.
            var id = byGen.TryGetValue(gen, out var old) ? old.Id : newId();
            JsonObject attrs = new() { ["schedule"] = scheduleId, ["order"] = ord, ["gen"] = gen };
            if (parent != null) attrs["parent"] = parent;
            foreach (var (k, v) in extra ?? []) attrs[k] = v?.DeepClone();
            // The user's own markers on the task this one replaces are kept.
            foreach (var k in new[] { "add", "remove", "notes" }.Where(k => old?.Attrs[k] != null)) attrs[k] = old!.Attrs[k]!.DeepClone();
            return new(id, "IfcTask", name, attrs, kind);
        }

        // Duration, crew and how the duration was reached.
        (int Days, string From, double? Quantity, string? Unit, int Crew) Timing(GenStep step, Dictionary<string, ulong> elements)
        {
            var norm = norms.Find(step.Norm);
            // A crew set on the step wins over the norm's crew, and 1 is used when neither gives
            // one.
            var crew = step.Crew > 0 ? step.Crew : norm?.Crew ?? 1;
            // A prepared duration field, else the norm against the quantity, else the step default.
            if (step.DurationField is { } durField && TaskTiming.Days(links, elements.Keys, durField) is { } prepared)
                return (prepared, "field", null, null, crew);
            if (norm != null && elements.Count > 0)
            {
                var basis = Norms.BasisOf(norm.Unit);
                double? measure = null;
                // The prepared sum is taken to be in the norm's unit already and is only scaled by
                // the basis factor; no takeoff is read.
                if (step.QuantityField is {} qf) // a prepared amount carries its own unit: scaled by the norm's reference, not counted afresh
                    measure = TaskTiming.Sum(links, elements.Keys, qf) is {} v ? v * (basis?.Item2 ?? 1) : null;
                else if (basis is { Item1: var measureName })
                {
                    var own = 0.0;
                    foreach (var (id, mask) in elements)
                    {
                        if (links.Facts(id) is not {} f) continue;
                        own += MeasureOf(TakeOff(id), f, mask, measureName);
                    }
                    measure = own * basis.Value.Item2;
                }
                if (measure is {} mm && mm > 1e-9)
                {
                    // Hours of work over crew hours per day, rounded up; the small subtraction
                    // keeps an exact fit such as 3.0000000001 days from becoming 4. The calendar's
                    // day is held to at least half an hour so a zero-hour calendar cannot divide
                    // by zero. E.g. 120 m² at 0.4 h/m² with a crew of 2 on 8-hour days gives 48 /
                    // 16 = 3 days.
                    var days = (int)Math.Ceiling(mm * norm.Hours / (crew * Math.Max(0.5, calendar.Hours)) - 1e-9);
                    return (Math.Max(1, days), from: "norm", mm, norm.Unit, crew);
                }
            }
            return (step.Days, from: "default", null, null, crew);
        }

        JsonObject StepRule(GenStep step, string? storey, IReadOnlyList<string>? demolished = null)
        {
            JsonObject rule = new();
            if (step.Conditions.Count > 0)
                rule["conditions"] = new JsonArray([.. step.Conditions.Select(c => (JsonNode)c.ToJson())]);
            if (demolished != null)
                rule["demolished"] = Arr(demolished);
            else
            {
                rule["classes"] = Arr(step.Classes);
                if (storey != null) rule["storeys"] = Arr([storey]);
                if (built.Count > 0) rule["phases"] = Arr(built); // what already stood is built, whatever the taker-off would otherwise see
            }
            return rule;
        }
        Entity Leaf(GenStep step, string gen, string name, string? parent, int ord, JsonObject? rule, Dictionary<string, ulong> elements, string? storey)
        {
            var (days, from, q, unit, crew) = Timing(step, elements);
            JsonObject extra = new() { ["duration"] = days, ["crew"] = crew, ["durationFrom"] = from };
            if (rule != null) extra["rule"] = rule;
            if (step.Part != null) extra["part"] = step.Part;
            if (step.Wet) extra["wet"] = true;
            if (step.Norm != null) extra["norm"] = step.Norm; // the schedule view reads what the price was taken from off its own row
            if (step.DurationField != null) extra["durationField"] = step.DurationField;
            if (step.QuantityField != null) extra["quantityField"] = step.QuantityField;
            if (q != null)
            {
                extra["quantity"] = Math.Round(q.Value, 3);
                extra["unit"] = unit;
            }
            var task = Task(gen, name, parent, ord, extra, step.Kind);
            made.Add(new(task.Id, gen, step, storey, false, from, q, unit, elements.Count));
            return task;
        }

        // What a step is split into, which carries no takeoff: one entry per combination of what it is split by,
        // read from the same links the takeoff uses, so a group with no elements has no task at all. A number is natural-sorted and an absent
        // value sorts last.
        List<(string Key, string Name, JsonObject Rule, Dictionary<string, ulong> Elements)> Groups(GenStep step, JsonObject rule, Dictionary<string, ulong> els)
        {
            // The distinct field-value combinations, each keeping the values it was taken from so a group is named and ordered from them rather than
            // read back off a key string, where a separator inside one value and a number's own digits both blur it.
            Dictionary<string, FieldValue[]> combos = new(StringComparer.OrdinalIgnoreCase);
            foreach (var id in els.Keys)
            {
                var vals = step.SplitBy.Select(f => links.Field(id, f)).ToArray();
                // Keys compare case-insensitively, so "A" and "a" make one group, named after
                // whichever element came first; an absent value is keyed "∅" apart from any real
                // value.
                combos.TryAdd(string.Join("|", vals.Select(v => v.Exists ? v.Shown.Trim() : "∅")), vals);
            }
            // A split over more than 200 combinations is refused, so a near-unique field cannot
            // flood the schedule.
            if (combos.Count > 200)
                throw new CommandException($"„{step.Name}” would be {combos.Count} tasks split by {string.Join(", ", step.SplitBy)}: at most {200}.");
            var natural = StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
            var base0 = TaskRule.Read(rule);
            List<(string, string, JsonObject, Dictionary<string, ulong>)> result = [];
            foreach (var (key, vals) in combos.OrderBy(g => g.Value, Comparer<FieldValue[]>.Create((a, b) =>
            {
                for (var i = 0; i < a.Length; i++)
                {
                    // An absent value sorts after every present one; two numbers compare by value,
                    // and anything else by natural, case-insensitive text order.
                    if (a[i].Exists != b[i].Exists) return a[i].Exists ? -1 : 1;
                    var c = a[i].Number is {} x && b[i].Number is {} y ? x.CompareTo(y) : natural.Compare(a[i].Shown, b[i].Shown);
                    if (c != 0) return c;
                }
                return 0;
            })))
            {
                var conds = step.SplitBy.Select((f, i) => vals[i].Exists
                    ? new FieldCondition(f, "=", vals[i].Shown.Trim(), null)
                    : new FieldCondition(f, "missing", null, null)).ToList();
                var groupRule = base0.With(conds).ToJson();
                // Each group's elements are drawn afresh through its own rule rather than taken
                // from els, so an empty group gets no task.
                var drawn = links.Of(Probe(groupRule, step.Part));
                if (drawn.Count == 0) continue; // nothing there, so no task there
                var name = string.Join(" · ", step.SplitBy.Select((f, i) => TaskTiming.ValueLabel(f, vals[i])));
                // Grouped tasks are keyed by their lower-cased values, so the same group gets the
                // same task id on the next run.
                result.Add(("=" + key.ToLowerInvariant(), name, groupRule, drawn));
            }
            return result;
        }

        // A step's one task, or one task per group behind a summary,
        // whose finish is the finish of the whole.
        string Emit(GenStep step, string gen, string name, string? parent, int ord, JsonObject? rule, Dictionary<string, ulong> els, string? storey)
        {
            if (step.SplitBy.Count == 0)
            {
                var leaf = Leaf(step, gen, name, parent, ord, rule, els, storey);
                tasks.Add(leaf);
                return leaf.Id;
            }
            var groups = Groups(step, rule!, els);
            // The summary's duration of 1 is a placeholder; its real span comes from its child
            // tasks.
            var summary = Task(gen, name, parent, ord, new JsonObject { ["duration"] = 1 }, null);
            tasks.Add(summary);
            made.Add(new(summary.Id, gen, step, storey, true, "summary", null, null, els.Count));
            var order = 0;
            foreach (var (g, gname, gr, ge) in groups)
                tasks.Add(Leaf(step, gen + "/" + g, name + " · " + gname, summary.Id, ++order, gr, ge, storey));
            return summary.Id;
        }

        // Demolition that found nothing demolished, and a step with no elements on the site, stay out of the chain.
        var stepTasks = new List<(GenStep Step, bool PerStorey, Dictionary<string, string> Tasks)>();
        var demolishedCodes = links.Candidates.Where(f => f.Demolished != null).Select(f => f.Demolished!).Distinct().ToList();

        foreach (var step in spec.Steps.Where(s => s.On))
        {
            var stepMark = new Dictionary<string, string>();
            if (step.Key == "demolition")
            {
                // The elements marked as demolished, by what they are marked with.
                if (!spec.Demolition || demolishedCodes.Count == 0)
                    continue;
                var drule = StepRule(step, null, demolishedCodes);
                var delements = links.Of(Probe(drule, step.Part));
                if (delements.Count == 0) continue;
                stepMark[""] = Emit(step, step.Key, step.Name, null, ++_ord, drule, delements, null);
                stepTasks.Add((step, false, stepMark));
            }
            else if (step.Classes.Count == 0)
            {
                var task = Leaf(step, step.Key, step.Name, null, ++_ord, null, [], null);
                tasks.Add(task);
                stepMark[""] = task.Id;
                stepTasks.Add((step, false, stepMark));
            }
            else if (spec.ByStorey && step.Split == "storey")
            {
                // Only the storeys with something to take off.
                List<(Entity Storey, JsonObject Rule, Dictionary<string, ulong> Els)> per = [];
                foreach (var s in storeys)
                {
                    var rule = StepRule(step, s.Id);
                    var els = links.Of(Probe(rule, step.Part));
                    if (els.Count > 0) per.Add((s, rule, els));
                }
                if (per.Count == 0) continue;
                var summaryGen = step.Key + "/";
                var summary = Task(summaryGen, step.Name, null, ++_ord, new JsonObject { ["duration"] = 1 }, null);
                tasks.Add(summary);
                made.Add(new(summary.Id, summaryGen, step, null, true, "summary", null, null, per.Sum(c => c.Els.Count)));
                var order = 0;
                foreach (var (s, rule, els) in per)
                    stepMark[s.Id] = Emit(step, step.Key + "/" + s.Id, step.Name + " · " + s.Name, summary.Id, ++order, rule, els, s.Id);
                stepTasks.Add((step, true, stepMark));
            }
            else
            {
                var rule = StepRule(step, null);
                var elements = links.Of(Probe(rule, step.Part));
                if (elements.Count == 0) continue;
                stepMark[""] = Emit(step, step.Key, step.Name, null, ++_ord, rule, elements, null);
                stepTasks.Add((step, false, stepMark));
            }
        }
        var generated = tasks.Select(t => t.Id).ToHashSet();
        // The task as the schedule holds it: one the user marked as their own stays as it is.
        List<Entity> kept = [];
        foreach (var t in tasks)
        {
            var h = m.Get(t.Id);
            // A task marked own is kept exactly as the model holds it, while keeping the generated
            // id and place in the chain.
            kept.Add(h != null && h.Bool("own") && h.Class == "IfcTask" ? h : t);
        }
        var manual = new HashSet<string>();
        List<Entity> manualTasks = [];
        foreach (var t in m.OfClass("IfcTask"))
        {
            if (generated.Contains(t.Id)) continue;
            // Ungenerated tasks survive only with keep set, or when marked own; every other one
            // not regenerated goes to the removed set.
            if (t.Bool("own") || (t.Str("gen") == null && keep)) manualTasks.Add(t);
            else manual.Add(t.Id);
        }
        var group = generated.Concat(manualTasks.Select(t => t.Id)).ToHashSet();

        // Kept hand-made tasks go after the generated rows of their group, in the order the plan shows them.
        var maxOrder = new Dictionary<string, int>();
        // Hand-made tasks are numbered after the highest generated order in their parent, so they
        // follow the generated rows.
        foreach (var t in kept) { var parent = t.Str("parent") ?? ""; maxOrder[parent] = Math.Max(maxOrder.GetValueOrDefault(parent), (int)t.Num("order", 0)); }
        foreach (var t in manualTasks.OrderBy(t => plan.RowOf.GetValueOrDefault(t.Id, int.MaxValue)))
        {
            JsonObject attrs = t.CloneAttrs();
            // A parent that is no longer in the schedule is dropped.
            if (t.Str("parent") is { } parent && !group.Contains(parent)) attrs.Remove("parent");
            var at = (string?)attrs["parent"] ?? "";
            var k = maxOrder[at] = maxOrder.GetValueOrDefault(at) + 1;
            attrs["order"] = k;
            attrs["schedule"] = scheduleId;
            kept.Add(t.With(null, attrs));
        }

        // The links that will be kept: existing ones between tasks, then the ones we write. A dependency already present between two roots is respected.
        var rels = new List<Relation>();
        foreach (var t in m.OfClass("IfcTask"))
            foreach (var r in m.RelationsOf(t.Id, "IfcRelSequence"))
                if (r.Relating == t.Id && !rels.Any(x => x.Id == r.Id)) rels.Add(r);
        List<Relation> finalLinks = [];
        foreach (var r in rels)
        {
            // Every earlier generated link is dropped here and written again only where this build
            // still draws it, under its old id.
            if (r.Attrs?["gen"] != null) continue;
            // Only the first related task is read; a hand-drawn link survives only while both of
            // its ends stay in the schedule.
            if (!group.Contains(r.Relating) || r.Related.Count == 0 || !group.Contains(r.Related[0])) continue;
            finalLinks.Add(r);
        }
        List<Relation> oldGen = [.. rels.Where(r => r.Attrs?["gen"] != null)];

        // The links so far, as a graph: a generated link is not added where it would close a cycle.
        Dictionary<string, HashSet<string>> graph = [];
        foreach (var r in finalLinks) Link(r.Relating, r.Related[0]);
        void Link(string from, string to) { (graph.TryGetValue(from, out var set) ? set : graph[from] = []).Add(to); }
        // Whether to is reachable from from over the links so far.
        bool Path(string from, string to)
        {
            HashSet<string> seen = [];
            Stack<string> walk = new([from]);
            while (walk.Count > 0)
            {
                var id = walk.Pop();
                if (id == to) return true;
                if (seen.Add(id) && graph.TryGetValue(id, out var next)) foreach (var n in next) walk.Push(n);
            }
            return false;
        }
        void Dependency(string from, string to, string type, int lag)
        {
            // A link the user already drew between the same two tasks wins over the generated one,
            // keeping its own type and lag.
            if (from == to || finalLinks.Any(r => r.Relating == from && r.Related[0] == to)) return;
            // A generated link is dropped where the user's links or earlier generated ones already
            // lead from its target back to its source, so the schedule never holds a loop.
            if (Path(to, from)) return; // would close a cycle
            // Reusing the id of the previous generated link between the same pair lets Apply see
            // it as unchanged instead of removing and re-adding it.
            var id = oldGen.FirstOrDefault(r => r.Relating == from && r.Related[0] == to)?.Id ?? newId();
            finalLinks.Add(new(id, "IfcRelSequence", from, [to], new JsonObject { ["type"] = type, ["lag"] = lag, ["gen"] = true }));
            Link(from, to);
        }
        // The last cycled step's task on the nearest earlier storey that has one, when that step comes after step k; else null.
        string? CycleLast(string storey, int k)
        {
            // Walks storeys downward from the one just below; the first storey holding any cycled
            // task decides, and storeys further down are never consulted even when that storey's
            // last cycled step comes earlier.
            for (var i = storeys.FindIndex(x => x.Id == storey) - 1; i >= 0; i--)
                if (stepTasks.Select((x, j) => (x, j)).Where(s => s.x.PerStorey && s.x.Step.Cycle && s.x.Tasks.ContainsKey(storeys[i].Id)).ToList()
                    is { Count: > 0 } g) return g[^1].j > k ? g[^1].x.Tasks[storeys[i].Id] : null;
            return null;
        }
        for (var i = 0; i < stepTasks.Count; i++)
        {
            var (step, perStorey, mark) = stepTasks[i];
            if (!perStorey)
            {
                // A once-only step follows the whole of the step before it: its task, or that
                // step's task on the highest storey that has one.
                if (i > 0) foreach (var d in LastOf(stepTasks[i - 1], storeys)) Dependency(d, mark[""], "FS", 0);
                continue;
            }
            // Each storey of a step follows the storey before it, and a cycled step follows the cycle's last step on the storey before.
            string? prev = null;
            foreach (var s in storeys)
            {
                if (!mark.TryGetValue(s.Id, out var id)) continue;
                if (prev != null) Dependency(prev, id, "FS", 0);
                // With a concrete frame, the structure on storey 2 thus waits for the masonry on
                // storey 1, not only for the structure on storey 1.
                if (step.Cycle && CycleLast(s.Id, i) is { } c) Dependency(c, id, "FS", 0);
                prev = id;
                // The nearest earlier step on this storey, or the nearest one done once for the whole building.
                for (var j = i - 1; j >= 0; j--)
                {
                    var (sp, jp, mp) = stepTasks[j];
                    // A step done once for the whole building ends the search even when it has no
                    // task, so a per-storey step never reaches past it to an older per-storey
                    // step.
                    if (!jp) { if (mp.TryGetValue("", out var p)) Dependency(p, id, step.Link, step.Lag); break; }
                    if (mp.TryGetValue(s.Id, out var pj)) { Dependency(pj, id, step.Link, step.Lag); break; }
                }
            }
        }

        JsonObject schedule = existingSchedule?.CloneAttrs() ?? new JsonObject();
        // A start in the spec always wins; otherwise a schedule's own start is kept, and a new one
        // starts the Monday after today.
        if (spec.Start is { } start) schedule["start"] = WorkCalendar.Date(start);
        else if (schedule["start"] == null) schedule["start"] = WorkCalendar.Date(Plan.NextMonday(Plan.Today()));
        schedule["generator"] = spec.ToJson(withStart: false);
        var scheduleEntity = existingSchedule != null ? existingSchedule.With(null, schedule) : new Entity(scheduleId, "IfcWorkSchedule", "Work schedule", schedule, "PLANNED");

        // Steps with classes that fell back to default days are reported, except site set-up,
        // which has no norm on purpose; summaries are not counted.
        var nothing = made.Where(x => !x.Summary && x.Source == "default" && x.Step.Classes.Count > 0 && x.Step.Key != "site")
            .Select(x => x.Step.Name).Distinct().ToList();
        if (nothing.Count > 0) notes.Add("No norm timed: " + string.Join(", ", nothing));
        return new(scheduleEntity, kept, finalLinks, made, manual, spec, notes);
    }
    private static IEnumerable<string> LastOf((GenStep Step, bool PerStorey, Dictionary<string, string> Tasks) st, List<Entity> storeys)
    {
        if (!st.PerStorey) { if (st.Tasks.TryGetValue("", out var id)) yield return id; yield break; }
        for (var i = storeys.Count - 1; i >= 0; i--)
            if (st.Tasks.TryGetValue(storeys[i].Id, out var id)) { yield return id; yield break; }
    }

    /// <summary>A task this step would be, for asking what it would cover.</summary>
    private static PlanTask Probe(JsonObject rule, string? part) =>
        new("probe", "", null, 0, 1, false, null, null, false, null, null, TaskRule.Read(rule), part, null, null, null, null, null, null, null, null);

    /// <summary>Write an outcome onto the model in one replacement: the schedule, its tasks, and the links, aligned by id so nothing is
    /// removed only to be added back.</summary>
    public static void Apply(ICommandContext ctx, Outcome o)
    {
        // The schedule's calendar is set from the one ensured here, whatever calendar the outcome
        // carried.
        var (schedule, cal) = PlanningModule.EnsureSchedule(ctx, null, null);
        var attrs = o.Schedule.CloneAttrs();
        attrs["calendar"] = cal.Id;
        ctx.Replace(schedule.With(null, attrs));
        // Only ids that are still tasks are removed, so an id reused by another class is left
        // alone.
        foreach (var id in o.Removed) if (ctx.Model.Get(id)?.Class == "IfcTask") ctx.Remove(id);
        foreach (var t in o.Tasks)
        {
            var attrs2 = t.CloneAttrs();
            attrs2["schedule"] = schedule.Id;
            var t2 = new Entity(t.Id, t.Class, t.Name, attrs2, t.PredefinedType);
            var cur = ctx.Model.Get(t.Id);
            // A task identical in name, type and attributes is not replaced, so an unchanged row
            // adds nothing to the change.
            if (cur != null) { if (cur.Name != t2.Name || cur.PredefinedType != t2.PredefinedType || cur.Attrs.ToJsonString() != t2.Attrs.ToJsonString()) ctx.Replace(t2); }
            else ctx.Add(t2);
        }
        var wanted = o.Links.ToDictionary(r => r.Id);
        // Every sequence relation in the model that the outcome does not hold is removed, not only
        // those of this schedule.
        foreach (var r in ctx.Model.Relations.Where(r => r.Class == "IfcRelSequence").ToList())
            if (!wanted.ContainsKey(r.Id)) ctx.RemoveRelation(r.Id);
        foreach (var r in o.Links)
        {
            if (ctx.Model.GetRelation(r.Id) is { } cur)
            {
                if (cur.Relating == r.Relating && cur.Related.SequenceEqual(r.Related) && cur.Attrs?.ToJsonString() == r.Attrs?.ToJsonString()) continue;
                ctx.ReplaceRelation(r);
            }
            else ctx.AddRelation(r);
        }
    }

    public sealed record Template(string Id, string Label, string Description, GenSpec Spec)
    {
        public JsonObject ToJson() => new() { ["id"] = Id, ["label"] = Label, ["description"] = Description, ["spec"] = Spec.ToJson(false) };
    }

    public sealed record Made(string Id, string Gen, GenStep Step, string? Storey, bool Summary, string Source, double? Quantity, string? Unit, int Count);

    public sealed record Outcome(Entity Schedule, List<Entity> Tasks, List<Relation> Links, List<Made> Made, HashSet<string> Removed, GenSpec Spec, List<string> Notes);
}
