using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// What a query reads: the element classes, types, storeys, materials, groups and phases it asks about, plus the field
/// conditions an element must meet, as data that is read from and written to JSON.
/// </summary>
public sealed record ElementFilter(IReadOnlyList<string> Classes, IReadOnlyList<string> Types,
    IReadOnlyList<string> Storeys, IReadOnlyList<string> Materials, IReadOnlyList<string> Groups,
    IReadOnlyList<string> Phases, IReadOnlyList<FieldCondition> Conditions)
{
    /// <summary>The list keys a filter carries.</summary>
    public static readonly string[] Keys = ["classes", "types", "storeys", "materials", "groups", "phases", "demolished"];

    /// <summary>The most conditions a checked filter may hold, every one counted at every depth.</summary>
    public const int MaxConditions = 32;

    /// <summary>
    /// The filter with nothing set. It lets every listed element through.
    /// </summary>
    public static readonly ElementFilter All = new([], [], [], [], [], [], []);

    /// <summary>Entity classes that are never listed as elements.</summary>
    private static readonly HashSet<string> NotListed = new()
    {
        "IfcOpeningElement", "IfcAnnotation", "IfcGrid", "IfcVirtualElement", "ZensarenSharedBody", "ZensarenIfcRecord"
    };

    /// <summary>The phases an element must have been demolished in.</summary>
    public IReadOnlyList<string> Demolished { get; init; } = [];
    /// <summary>
    /// When true, this level's conditions are joined with OR and written as match "any". Otherwise
    /// they are all required.
    /// </summary>
    public bool Any { get; init; }

    /// <summary>
    /// Parenthesisation, one level down: each group is a <see cref="ConditionGroup"/> with its own nesting.
    /// </summary>
    public IReadOnlyList<ConditionGroup> Nested { get; init; } = [];

    /// <summary>This level's own conditions and OR-flag, as the single group they are together.</summary>
    public ConditionGroup Block => new(Any, Conditions, Nested);

    /// <summary>
    /// Entries are trimmed, and non-strings, blanks and duplicates are dropped. A missing or
    /// non-array value gives an empty list, so an absent key means the filter does not restrict by
    /// it.
    /// </summary>
    private static List<string> Strings(JsonNode? n) => (n as JsonArray)?.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : null)
        .OfType<string>().Where(s => s.Length > 0).Distinct().ToList() ?? new();

    private IEnumerable<(string Key, IReadOnlyList<string> List)> Lists() => new[]
    {
        ("classes", Classes), ("types", Types), ("storeys", Storeys),
        ("materials", Materials), ("groups", Groups), ("phases", Phases), ("demolished", Demolished)
    };

    /// <summary>
    /// A filter is empty only when all seven lists, including demolished, and the whole condition
    /// block have nothing in them.
    /// </summary>
    public bool IsEmpty => Lists().All(l => l.List.Count == 0) && Block.IsEmpty;

    /// <summary>
    /// Lenient: reads a filter from JSON without checking it. A user filter goes through <see cref="Check"/>.
    /// </summary>
    public static ElementFilter? Read(JsonNode? n) => n is JsonObject o ? From(o, false) : null;

    private static ElementFilter From(JsonObject o, bool check)
    {
        // The condition body is read first, in strict or lenient mode, and its match flag and
        // nesting are carried onto the record alongside the plain lists.
        var body = ConditionGroup.Read(o, check);
        return new(Strings(o["classes"]), Strings(o["types"]), Strings(o["storeys"]),
            Strings(o["materials"]), Strings(o["groups"]), Strings(o["phases"]), body.Conditions)
        { Demolished = Strings(o["demolished"]), Any = body.Any, Nested = body.Nested };
    }

    /// <summary>
    /// Strict, for a filter a user writes: a value that is not an object, or a filter with more than
    /// <see cref="MaxConditions"/> conditions, is an error.
    /// </summary>
    public static ElementFilter? Check(JsonNode? n)
    {
        if (n == null) return null;
        if (n is not JsonObject b) throw new CommandException("A filter is an object: {classes, types, storeys, materials, groups, phases, demolished, match, conditions, nested}.");
        var f = From(b, true);
        // All() counts conditions in every nested group. For example, 20 top-level conditions plus
        // 13 nested ones make 33, which exceeds 32 and is rejected.
        if (f.Block.All().Count() > MaxConditions)
            throw new CommandException($"A filter has at most {MaxConditions} conditions.");
        return f;
    }

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // Empty lists and default flags are left out, so reading this JSON back yields an equal
        // filter and an empty filter writes as {}.
        foreach (var (key, list) in Lists()) if (list.Count > 0) o[key] = new JsonArray(list.Select(x => (JsonNode)x).ToArray());
        if (Any) o["match"] = "any";
        if (Conditions.Count > 0) o["conditions"] = new JsonArray(Conditions.Select(c => (JsonNode)c.ToJson()).ToArray());
        if (Nested.Count > 0) o["nested"] = new JsonArray(Nested.Select(g => (JsonNode)g.ToJson()).ToArray());
        return o;
    }

    /// <summary>
    /// Whether a model entity is listed as an element: not of an excluded class, not superseded, and described as an
    /// element, or, where its class has no descriptor, holding a stored body.
    /// </summary>
    public static bool IsListed(IQueryContext q, Entity e) =>
        !NotListed.Contains(e.Class) &&
        Superseded.Counts(q.Model, e) &&
        (q.Describe(e.Class) is { } d ? d.Kind == "element" : StoredBodies.Has(e));

    /// <summary>
    /// The listed elements that a filter lets through, in model order. <c>null</c> takes every listed element.
    /// </summary>
    public static List<Entity> Elements(IQueryContext q, ElementFilter? filter, string? units = null)
    {
        units ??= DraftingResources.Book(q.Model).Units;
        // The context is built only when there is a filter, so the null filter path never reads
        // phases or caches, and the null-forgiving use below runs only when it exists.
        var ctx = filter is null ? null : new ElementFilter.Context(q, null, units);
        var found = new List<Entity>();
        // Entities are visited in model order and kept in that order, so results follow the model.
        foreach (var e in q.Model.Entities)
            if (IsListed(q, e) && (filter is null || filter.Matches(ctx!, e, new ElementFields(q, e, units))))
                found.Add(e);
        return found;
    }

    /// <summary>Whether an entity is named in a list, by its id or, ignoring case, by its name.</summary>
    private static bool Named(IReadOnlyList<string> wanted, Entity? x, string? name = null) =>
        x is not null && wanted.Any(w => w == x.Id || string.Equals(w, name ?? x.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a phase, by its id or its name, is among the wanted ones.</summary>
    private static bool InPhases(Context ctx, IReadOnlyList<string> wanted, string phase)
    {
        var names = ctx.PhaseNames(phase);
        // An exact id match compares case-sensitively, while every other wanted entry is compared
        // to the id or name ignoring case. So "EXISTING" still finds the phase named "Existing".
        return wanted.Any(w => names.Any(n => string.Equals(w, n,
            w == phase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Whether a filter's class list lets this class in: by its name, by its name without the <c>Ifc</c>
    /// prefix, ignoring case, or as a subtype of a listed class.</summary>
    public bool TakesClass(string cls) => Classes.Any(c => c == cls || "Ifc" + c == cls
        || string.Equals(c, cls, StringComparison.OrdinalIgnoreCase)
        || IfcSchema.Parent(cls) is not null && IfcSchema.IsA(cls, c));

    /// <summary>Whether an element passes the filter, reading its fields from <paramref name="fields"/>.</summary>
    public bool Matches(Context ctx, Entity e, ElementFields fields) => Matches(ctx, e, fields.Value);

    /// <summary>
    /// Whether an element passes the filter, reading every field through a callback the caller supplies.
    /// </summary>
    public bool Matches(Context ctx, Entity e, Func<string, FieldValue> field)
    {
        var m = ctx.Query.Model;
        // Classes match by name, by name with an Ifc prefix added, ignoring case, or by subtype
        // for classes the schema knows.
        if (Classes.Count > 0 && !TakesClass(e.Class)) return false;
        if (Types.Count > 0)
        {
            var type = Zensaren.Platform.Types.Of(m, e);
            // An element without a type object is matched by the name its reference type gives. An
            // element with a type object is matched by the type's id or its reference name.
            if (type is null
                ? !Types.Any(t => string.Equals(t, ReferenceTypes.NameOf(m, e), StringComparison.OrdinalIgnoreCase))
                : !Named(Types, type, ReferenceTypes.Name(type))) return false;
        }
        if (Storeys.Count > 0 && !Named(Storeys, Spatial.StoreyOf(m, e, followHost: true))) return false;
        if (Groups.Count > 0 && !Named(Groups, Zensaren.Platform.Groups.Of(m, e.Id))) return false;
        if (Phases.Count > 0)
        {
            // An element with no phaseCreated counts as created in the default phase, so a phase
            // filter still sorts elements that carry no phase of their own.
            var created = e.Str("phaseCreated") ?? ctx.DefaultPhase;
            if (!InPhases(ctx, Phases, created)) return false;
        }
        if (Demolished.Count > 0)
        {
            var gone = e.Str("phaseDemolished");
            // An element never demolished fails any demolished filter, because there is no phase
            // to compare.
            if (gone is null || !InPhases(ctx, Demolished, gone)) return false;
        }
        if (Materials.Count > 0)
        {
            var mats = ctx.MaterialsOf(e);
            // A wanted material matches by exact id or, ignoring case, by the material's name.
            if (!Materials.Any(w => mats.Contains(w) || mats.Any(id => string.Equals(m.Get(id)?.Name, w, StringComparison.OrdinalIgnoreCase))))
                return false;
        }
        // Field conditions are checked last, after every cheaper list test has passed.
        return Block.Holds(c => ctx.Holds(c, e, field));
    }

    /// <summary>The storey an element is on, located exactly by <see cref="Spatial.StoreyOf"/>.</summary>
    public static Entity? StoreyOf(IModelView m, Entity e) => Spatial.StoreyOf(m, e, followHost: true);

    /// <summary>
    /// Every material an element is made of: the one-material shorthand on the element and on its type, what their
    /// material associations reach within two hops, the drawn layer bands, the type's layers, the build-up the element's
    /// class implies, and the materials of its geometry parts.
    /// </summary>
    public static HashSet<string> MaterialsOf(IQueryContext q, Entity e)
    {
        var m = q.Model;
        var mats = new HashSet<string>(StringComparer.Ordinal);
        // Only ids that resolve to an IfcMaterial are kept. A layer or part naming a missing or
        // non-material entity adds nothing.
        void Put(string? id) { if (id is not null && m.Get(id) is { Class: "IfcMaterial" } mt) mats.Add(mt.Id); }
        void Walk(Entity? r, int depth)
        {
            // The walk stops below two hops from the association, so a far-reaching attribute
            // graph cannot pull in unrelated materials or loop forever.
            if (r is null || depth > 2) return;
            if (r.Class == "IfcMaterial") { mats.Add(r.Id); return; }
            // Skipping an entity that names itself keeps a self-reference from being walked as a
            // hop.
            foreach (var id in Ids(r.Attrs)) if (m.Get(id) is { } x && x.Id != r.Id) Walk(x, depth + 1);
        }
        var type = Model.ModelViewExtensions.RelatingOf(m, e.Id, "IfcRelDefinesByType");
        // The element comes before its type, and both contribute, so a type's material shows on
        // every instance even when the instance names its own.
        foreach (var x in new[] { e, type })
        {
            if (x is null) continue;
            Put(x.Str("material"));
            Walk(Model.ModelViewExtensions.RelatingOf(m, x.Id, "IfcRelAssociatesMaterial"), 0);
        }
        foreach (var b in LayerSets.DrawnBandsOf(m, e.Id) ?? [])
        {
            Put(b.Material);
            foreach (var p in b.Parts ?? []) Put(p.Material);
        }
        if (type is not null) foreach (var l in LayerSets.LayersOf(m, type.Id))
        {
            Put(l.Material);
            foreach (var p in l.Parts ?? []) Put(p.Material);
        }
        // The class's defining build-up and the materials of its parts.
        foreach (var l in BuildUps.Of(m, e, q.Services)?.Layers ?? [])
        {
            Put(l.Material);
            foreach (var id in l.PartMaterials ?? []) Put(id);
        }
        // Solid geometry carries a material of its own.
        foreach (var p in q.Geometry(e.Id)?.Parts ?? [])
            Put(p.Material);
        return mats;
    }

    // Exhaustive on purpose: ids arrive in several shapes (a bare string, an array of them, a node reference held as an
    // object).
    private static IEnumerable<string> Ids(JsonNode? n)
    {
        switch (n)
        {
            case JsonValue v when v.TryGetValue<string>(out var s): yield return s; break;
            case JsonArray a: foreach (var x in a) foreach (var s in Ids(x)) yield return s; break;
            case JsonObject o: foreach (var (_, x) in o) foreach (var s in Ids(x!)) yield return s; break;
        }
    }

    /// <summary>
    /// What evaluating a filter against one model needs, read once: the project's phases, the default phase, the units,
    /// and per-element caches of materials and quantities.
    /// </summary>
    public sealed class Context
    {
        private static readonly Dictionary<string, string> DefaultNames = new()
        {
            ["existing"] = "Existing", ["new-construction"] = "New construction"
        };

        private readonly IQueryContext _query;
        private readonly string? _defaultPhase;
        private readonly Dictionary<string, HashSet<string>> _materials;
        private readonly Dictionary<string, Func<string, double?>> _quantities;
        private List<(string Id, string Name, string Kind)>? _phases;

        public Context(IQueryContext q, string? defaultPhase = null, string? units = null)
        {
            _query = q;
            _defaultPhase = defaultPhase;
            Units = units ?? DraftingResources.Book(_query.Model).Units;
            _materials = new();
            _quantities = new();
        }

        public IQueryContext Query => _query;

        public string Units { get; }

        /// <summary>The project's phases, as id, name and kind; a phase without an id is skipped.</summary>
        public List<(string Id, string Name, string Kind)> Phases => _phases ??=
            ((Spatial.Project(_query.Model)?.Attrs["phases"] as JsonObject)?["phases"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(p => ((string?)p["id"] ?? "", (string?)p["name"] ?? "", (string?)p["kind"] ?? ""))
            .Where(p => p.Item1.Length > 0)
            .ToList();

        /// <summary>The phase an element without its own is in: the one given, else the first construction phase, else
        /// the first phase, else <c>new-construction</c>.</summary>
        public string DefaultPhase => _defaultPhase is { Length: > 0 } given
            ? given
            : Phases.FirstOrDefault(p => p.Kind == "construction").Id
              ?? Phases.FirstOrDefault().Id
              ?? "new-construction";

        /// <summary>A phase's id and, where it differs, its name.</summary>
        public IReadOnlyList<string> PhaseNames(string id)
        {
            // A phase that is not in the project's list has no name, and the built-in names for
            // "existing" and "new-construction" stand in only when the project lists no phases at
            // all. For example, a project with no phases gives "new-construction" the names
            // ["new-construction", "New construction"].
            var name = Phases.FirstOrDefault(p => p.Id == id).Name
                ?? (Phases.Count == 0 ? DefaultNames.GetValueOrDefault(id) : null);
            // Returns just the id when the name is blank or equal to it, so no entry is compared
            // twice.
            if (string.IsNullOrEmpty(name) || name == id) return [id];
            return [id, name];
        }

        /// <summary>
        /// Materials are gathered once per element id within this context and reused by later
        /// conditions and filters.
        /// </summary>
        public HashSet<string> MaterialsOf(Entity e) =>
            _materials.TryGetValue(e.Id, out var found) ? found : _materials[e.Id] = ElementFilter.MaterialsOf(_query, e);

        /// <summary>
        /// The quantity reader is built once per element id and reused for the life of the context.
        /// </summary>
        public Func<string, double?> QuantitiesOf(Entity e) =>
            _quantities.TryGetValue(e.Id, out var found) ? found : _quantities[e.Id] = ParamFormulas.Quantities(_query, e.Id);

        /// <summary>Whether a condition holds for an element: a facet field against all its values, any other field
        /// against the value the callback reads.</summary>
        public bool Holds(FieldCondition c, Entity e, Func<string, FieldValue> field) =>
            ElementFacets.Is(c.Field)
                ? c.HoldsAny(ElementFacets.Values(this, e, c.Field))
                : c.Holds(field(c.Field));
    }
}
