using Zensaren.Model;
using Zensaren.Phases;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>What the schedule is about: the model's elements and which of their layers each
/// task of a plan takes. Classes come from the class descriptor, kind element. What an element
/// asks for is the task rule: the model's fields, the element's type, storey, materials,
/// groups and phases.</summary>
public sealed partial class TaskElements
{
    static readonly HashSet<string> NotBuilt = ["IfcOpeningElement", "IfcSpace", "IfcAnnotation",
        "IfcGrid", "IfcVirtualElement", "ZensarenOrthophoto", "ZensarenSharedBody", "IfcElementAssembly"];

    readonly IModelView m;
    readonly IServices services;
    readonly Func<string, ClassDescriptor> describe;
    readonly IQueryContext query;
    readonly string units;
    readonly string defaultPhase;
    readonly PhaseSettings phases;
    readonly ElementFilter.Context filterContext;
    readonly Plan plan;
    readonly Dictionary<string, ElementFacts> facts = [];
    readonly Dictionary<string, ElementFields> readers = [];
    readonly Dictionary<(string, string), FieldValue> values = [];

    /// <summary>Each task's elements and their layers under it (not its subtasks).</summary>
    public Dictionary<string, Dictionary<string, ulong>> ByTask { get; } = [];

    /// <summary>Every element's layers any task of the plan covers.</summary>
    public Dictionary<string, ulong> Covered { get; } = [];

    /// <summary>The candidates: built classes of kind element that still count, with a stored
    /// or producible body, not linked and not a task's temporary.</summary>
    public List<ElementFacts> Candidates { get; } = [];
    readonly HashSet<string> candidateIds = [];

    TaskElements(IModelView m, IServices services, Func<string, ClassDescriptor> describe, Plan plan, IQueryContext query)
    {
        this.m = m; this.services = services; this.describe = describe; this.plan = plan;
        // A query already bound to this model is used as is; any other, or none, is wrapped in a
        // view query over this model so filters read this model's fields.
        this.query = query is { Model: var k } && k == m ? query : new ViewQuery(m, services, describe, query);
        units = DraftingResources.Book(m).Units;
        phases = PhasesModule.Settings(m);
        // With no default created phase this is the empty string, and an element without its own
        // phase is then looked up under that id.
        defaultPhase = phases.DefaultCreated?.Id ?? "";
        filterContext = new ElementFilter.Context(this.query, defaultPhase, units);
    }

    /// <summary>The quick filter's context for this model: its query, default phase and units.</summary>
    public ElementFilter.Context FilterContext => filterContext;

    /// <summary>The edit-time form: the command context carries the model, its services and
    /// its query.</summary>
    public static TaskElements Resolve(ICommandContext ctx, Plan? plan = null) =>
        Resolve(ctx.Model, ctx.Services, ctx.Describe, plan, ctx.Query);

    /// <summary>The read-time form: the query context carries the model and its services.</summary>
    public static TaskElements Resolve(IQueryContext q, Plan? plan = null) =>
        Resolve(q.Model, q.Services, q.Describe, plan, q);

    /// <summary>Reads the plan when none is given, collects the candidates and each task's
    /// elements with the layers they cover.</summary>
    public static TaskElements Resolve(IModelView m, IServices services,
        Func<string, ClassDescriptor> describe, Plan? plan = null, IQueryContext? query = null)
    {
        plan ??= Plan.Read(m);
        var r = new TaskElements(m, services, describe, plan, query);
        var producers = services.Get<IGeometryProducers>();
        var tied = services.All<ITaskLife>().SelectMany(l => l.Temporaries(m))
            .Select(x => x.Element).ToHashSet();
        foreach (var e in m.Entities)
            if (r.IsCandidate(e, producers, tied) && r.Facts(e.Id) is { } f)
            { r.Candidates.Add(f); r.candidateIds.Add(e.Id); }
        foreach (var t in plan.Rows)
        {
            var own = r.Of(t);
            // A task taking nothing gets no entry in ByTask, so ByTask lookups must allow a
            // missing task.
            if (own.Count == 0) continue;
            r.ByTask[t.Id] = own;
            // Masks are OR-ed, so two tasks that each take a different layer of one element
            // together cover both; a task that takes none adds nothing, since Of leaves empty
            // masks out.
            foreach (var (id, bits) in own) r.Covered[id] = r.Covered.GetValueOrDefault(id) | bits;
        }
        return r;
    }

    bool IsCandidate(Entity e, IGeometryProducers? producers, HashSet<string> tied)
    {
        if (NotBuilt.Contains(e.Class)) return false;
        if (!Superseded.Counts(m, e)) return false;
        // A class the descriptor does not know passes here; only a known class of another kind is
        // dropped.
        if (describe(e.Class) is { } d && d.Kind != "element") return false;
        // Without a stored body the element counts only if a producer can make geometry for its
        // class; with no producer service at all it must have a stored body.
        if (!StoredBodies.Has(e) && (producers?.Geometry(e.Class) is null)) return false;
        if (e.Str("linkId") is not null) return false;
        // Elements a task keeps as its temporaries are left out, so a schedule never asks for a
        // task for them.
        if (tied.Contains(e.Id)) return false;
        return true;
    }

    /// <summary>Whether an element is part of the project work the plan schedules: demolished,
    /// or created in a phase that is not an existing one.</summary>
    public bool NeedsTask(ElementFacts f) =>
        f.Demolished is not null || phases.Phases.FirstOrDefault(p => p.Id == (f.Phase ?? defaultPhase))?.Kind != "existing";

    /// <summary>
    /// Both found and not-found results are cached, so an id that yields null is not looked up
    /// again.
    /// </summary>
    public ElementFacts? Facts(string id)
    {
        if (facts.TryGetValue(id, out var f)) return f;
        var e = m.Get(id);
        ElementFacts? r = null;
        if (e is not null && !NotBuilt.Contains(e.Class))
        {
            var h = describe(e.Class);
            // Same rule as the candidate check: an unknown class is still treated as an element.
            if (h is null || h.Kind == "element")
            {
                var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
                var storey = Spatial.StoreyOf(m, e, true);
                var chosen = Groups.Of(m, e.Id);
                var layers = LayersOf(e, type);
                var mats = layers.SelectMany(l => l.Materials).ToHashSet();
                r = new ElementFacts(e, type?.Id, storey?.Id, chosen?.Id,
                    e.Str("phaseCreated"), e.Str("phaseDemolished"), layers, mats);
            }
        }
        facts[id] = r;
        return r;
    }

    /// <summary>The layer stack an element's schedule goes over: the element's own bands; else
    /// its type's material layers; else a build-up whose layers all carry keys; else one core
    /// layer over the materials found on the element, its type and the build-up.</summary>
    List<LayerFact> LayersOf(Entity e, Entity? type)
    {
        // The element's own bands
        var own = LayerSets.BandsOf(m, e.Id);
        if (own is { Count: > 0 })
            return [.. own.Select(b => new LayerFact(b.Index, b.Core, b.Name,
                [b.Material, .. (b.Parts ?? []).Select(p => p.Material)], null))];
        // The type's material layers, the core one marked
        var stack = type is null ? null : LayerSets.LayersOf(m, type.Id);
        if (stack is { Count: > 0 })
        {
            var core = Zensaren.Model.Layers.CoreIndex(stack);
            return [.. stack.Select((l, i) => new LayerFact(i, i == core, l.Name ?? MaterialName(l.Material),
                        [l.Material, .. (l.Parts ?? []).Select(p => p.Material)], null))];
        }
        var materials = new List<string>();
        // Only ids of existing material entities are kept, once each and in first-seen order, so
        // the fallback layer's name comes from the first one found.
        void Add(string? id) { if (id is not null && m.Get(id) is { Class: "IfcMaterial" } && !materials.Contains(id)) materials.Add(id); }
        string MaterialName(string id) => m.Get(id)?.Name ?? id;
        Add(e.Str("material"));
        Add(m.RelatingOf(e.Id, "IfcRelAssociatesMaterial")?.Id);
        if (type is not null)
        {
            Add(type.Str("material"));
            Add(m.RelatingOf(type.Id, "IfcRelAssociatesMaterial")?.Id);
        }
        // A build-up of more than one layer, each carrying its keys
        var built = BuildUps.Of(m, e, services);
        // A build-up with a single layer, or with any layer lacking keys, does not give its own
        // stack; its materials only feed the one core layer below.
        if (built is { Layers.Count: > 1 } && built.Layers.All(l => l.Keys is not null))
            return [.. built.Layers.OrderBy(l => l.Index).Select(l =>
            {
                // A build-up layer whose material is not a material entity carries no materials at
                // all, its part materials included.
                string[] partMats = l.Material is { } bm && m.Get(bm) is { Class: "IfcMaterial" }
                    ? [bm, .. l.PartMaterials ?? []] : [];
                return new LayerFact(l.Index, l.Core, l.Name, partMats, l.Keys);
            })];
        foreach (var l in built?.Layers ?? []) Add(l.Material);
        // Else one core layer named after its first material, or after the element
        return [new(0, true, materials.Count > 0 ? MaterialName(materials[0]) : e.Name, materials, null)];
    }

    /// <summary>Each element field a filter reads, decoded once per element and field.</summary>
    public FieldValue Field(string elementId, string field)
    {
        // Values are cached per element and field, so a filter read over many tasks decodes each
        // field once.
        if (values.TryGetValue((elementId, field), out var v)) return v;
        if (!readers.TryGetValue(elementId, out var f))
        {
            var e = m.Get(elementId);
            // A missing element caches Missing for this field but creates no reader, so a later
            // different field of it checks the model again.
            if (e is null) return values[(elementId, field)] = FieldValue.Missing;
            readers[elementId] = f = new ElementFields(query, e, units);
        }
        return values[(elementId, field)] = f.Value(field);
    }

    bool Takes(TaskRule rule, ElementFacts f) =>
        rule.Matches(filterContext, f.Element, field => Field(f.Element.Id, field));

    /// <summary>What a task takes: the candidates its rule takes and the added elements, less
    /// the removed ones, each with the layer mask of the task's part. An element whose mask is
    /// empty is left out.</summary>
    public Dictionary<string, ulong> Of(PlanTask task)
    {
        var r = new Dictionary<string, ulong>();
        // A task with neither a rule nor added elements takes nothing, whatever it removes.
        if (task.Rule is null && task.Add.Count == 0) return r;
        var removed = task.Remove.ToHashSet();
        void Take(ElementFacts f)
        {
            // Removal wins over both the rule and the added list; the first take of an element
            // stays, so an element in both is masked once.
            if (removed.Contains(f.Element.Id) || r.ContainsKey(f.Element.Id)) return;
            var bits = TaskParts.Mask(task.Part, f, m);
            if (bits != 0) r[f.Element.Id] = bits;
        }
        if (task.Rule is { } rule)
            foreach (var f in Candidates)
                if (Takes(rule, f)) Take(f);
        // Added elements need not be candidates: any element Facts accepts can be added, even one
        // that is linked or superseded.
        foreach (var id in task.Add)
            if (Facts(id) is { } f) Take(f);
        return r;
    }

    /// <summary>Whether a candidate element is taken by the task's rule itself.</summary>
    public bool RuleTakes(PlanTask task, ElementFacts f) =>
        task.Rule is { } rule && candidateIds.Contains(f.Element.Id) && Takes(rule, f);

    /// <summary>The elements a task covers, its own and its subtasks'.</summary>
    public HashSet<string> Under(string taskId)
    {
        // A task that takes nothing still yields its subtasks' elements.
        var r = new HashSet<string>(ByTask.GetValueOrDefault(taskId)?.Keys ?? Enumerable.Empty<string>());
        foreach (var d in plan.Descendants(taskId))
            if (ByTask.TryGetValue(d, out var e)) r.UnionWith(e.Keys);
        return r;
    }

    /// <summary>The tasks whose own elements include an element, in plan order.</summary>
    public IEnumerable<string> TasksOf(string elementId) =>
        plan.Rows.Where(t => ByTask.TryGetValue(t.Id, out var own) && own.ContainsKey(elementId)).Select(t => t.Id);

    /// <summary>What is missing: the elements needing a task that have none, and those whose
    /// layers are only partly covered, with the layers left.</summary>
    public (List<ElementFacts> unlinked, List<(ElementFacts, List<LayerFact> layers)> gaps) Unlinked()
    {
        var none = new List<ElementFacts>();
        var partial = new List<(ElementFacts, List<LayerFact>)>();
        foreach (var f in Candidates)
            if (NeedsTask(f))
            {
                var covered = Covered.GetValueOrDefault(f.Element.Id);
                // An element no task touches goes to the first list only; the second lists those
                // with some but not all of their layers.
                if (covered == 0) none.Add(f);
                else if ((covered & f.All) != f.All)
                    partial.Add((f, [.. f.Layers.Where(l => l.Index < 64 && (covered & (1UL << l.Index)) == 0)]));
            }
        return (none, partial);
    }

    /// <summary>What a task asks for, in words: the rule's classes, types, storeys, materials,
    /// groups, phases and conditions, or every element; then the part, and the counts of
    /// elements added and removed.</summary>
    public static string Describe(IModelView m, Func<string, ClassDescriptor?> describe,
        TaskRule? rule, string? part, int added, int removed)
    {
        List<string> parts = [];
        if (rule is not null)
        {
            if (rule.Classes.Count > 0) parts.Add(string.Join(", ", rule.Classes.Select(c => describe(c)?.Label ?? c.Replace("Ifc", ""))));
            var names = (IEnumerable<string> ids) => string.Join(", ", ids.Select(id => m.Get(id)?.Name ?? id));
            if (rule.Types.Count > 0) parts.Add(names(rule.Types));
            if (rule.Storeys.Count > 0) parts.Add(names(rule.Storeys));
            if (rule.Materials.Count > 0) parts.Add(names(rule.Materials));
            if (rule.Groups.Count > 0) parts.Add(names(rule.Groups));
            if (rule.Phases.Count > 0)
            {
                var ph = PhasesModule.Settings(m);
                parts.Add(string.Join(", ", rule.Phases.Select(p =>
                    ph.Phases.FirstOrDefault(x => x.Id == p)?.Name ?? p)));
            }
            if (rule.Demolished.Count > 0)
            {
                var ph = PhasesModule.Settings(m);
                parts.Add("demolished in " + string.Join(", ", rule.Demolished.Select(p =>
                    ph.Phases.FirstOrDefault(x => x.Id == p)?.Name ?? p)));
            }
            if (rule.Conditions.Count > 0) parts.Add(string.Join(", ", rule.Conditions));
            // Only a rule with no criteria reads as every element; no rule at all adds no words.
            if (parts.Count == 0) parts.Add("every element");
        }
        if (part is { } bim)
        {
            parts.Add(bim switch
            {
                "core" => "core",
                "finishes" => "finishes",
                _ when bim.StartsWith("material:", StringComparison.Ordinal) =>
                    m.Get(bim[9..])?.Name ?? bim,
                _ => bim["category:".Length..],
            });
        }
        if (added > 0) parts.Add($"+{added}");
        // The minus sign is the Unicode one, not a hyphen.
        if (removed > 0) parts.Add($"−{removed}");
        return string.Join(" · ", parts);
    }
}
