using Zensaren.Geometry;
using Zensaren.Model;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// The catalog of this one product — each module's registrations.
public sealed class ModuleCatalog : IServices, ICutters, IPathElements, IGeometryProducers
{
    /// Per IFC class: the frame of a path element at a join.
    private readonly Dictionary<string, PathFrame> _paths = new();

    /// Per IFC class: its rank when elements overlap, and the producer of its cutting body.
    private readonly Dictionary<string, (int Rank, EnvelopeProducer? Envelope)> _cutters = new();

    /// True ⇒ a class's earlier scans are remembered (see CandidatesOf). Only the flag moves without
    /// rebuilding: the lists revalidate against the store on their own.
    public bool CacheCutters { get; set; } = true;

    private readonly Dictionary<string, (ClassDescriptor Descriptor, string Module)> _classes = new();
    private readonly Dictionary<string, CommandEntry> _commands = new();
    private readonly Dictionary<string, QueryHandler> _queries = new();

    /// Scans since the last model change: per class, every candidate with its body, bounds and reads —
    /// anchored to the store revision, so an edit retires it all.
    private CandidateCache? _candidates;
    private sealed record Candidate(Entity Entity, int? Priority, Solid? Solid, (Vec3 Min, Vec3 Max)? Bounds,
        HashSet<string> Reads, bool Joins = true);
    private sealed class CandidateCache(ModelStore store, long revision)
    {
        public readonly ModelStore Store = store;
        public readonly long Revision = revision;
        public readonly ConcurrentDictionary<(string Cls, bool All), Lazy<Candidates>> Lists = new();
    }
    private sealed class Candidates
    {
        /// Candidates keyed by the 4 m grid cells of their box; the boxes that will not index
        /// (not finite, or over too many cells) wait in _wide — every query scans those. A candidate
        /// without a box is not indexed at all.
        private readonly Dictionary<(long X, long Y), List<Candidate>> _cells;
        private readonly List<Candidate> _wide;
        public HashSet<string> Reads { get; } = new();
        public Candidates(List<Candidate> all)
        {
            All = all;
            _cells = Index(all, out _wide);
            // A short list is read whole, so its reads are gathered once here.
            if (all.Count <= LongList)
                foreach (var c in all)
                    Reads.UnionWith(c.Reads);
        }
        public List<Candidate> All { get; }
        public int Count => All.Count;
        const double Grid = 4.0;
        private static (long X0, long Y0, long X1, long Y1)? Span((Vec3 Min, Vec3 Max) b)
        {
            var x0 = Math.Floor(b.Min.X / Grid);
            var y0 = Math.Floor(b.Min.Y / Grid);
            var x1 = Math.Floor(b.Max.X / Grid);
            var y1 = Math.Floor(b.Max.Y / Grid);
            // A box maps to the grid cells its corners fall in, so a box from 0 to 8 m spans cells
            // 0 to 2 on each axis: 3 × 3 = 9 cells. A max that lies exactly on a line still claims
            // the next cell. A box over 4096 cells, or one with a NaN or infinite corner, returns
            // null, and callers treat it as too wide to index.
            if (!double.IsFinite(x0 + y0 + x1 + y1) || (x1 - x0 + 1) * (y1 - y0 + 1) > 4096)
                return null;
            return ((long)x0, (long)y0, (long)x1, (long)y1);
        }
        private static Dictionary<(long, long), List<Candidate>> Index(List<Candidate> all,
            out List<Candidate> wide)
        {
            var cells = new Dictionary<(long, long), List<Candidate>>();
            wide = new List<Candidate>();
            foreach (var c in all)
            {
                // A candidate without bounds never comes back from Near. In a short list the
                // overlap test in For skips it anyway, so both paths drop it.
                if (c.Bounds is not { } b) continue;
                if (Span(b) is not (var x0, var y0, var x1, var y1))
                {
                    wide.Add(c);
                    continue;
                }
                for (long x = x0; x <= x1; x++)
                    for (long y = y0; y <= y1; y++)
                        (cells.TryGetValue((x, y), out var list) ? list : cells[(x, y)] = new()).Add(c);
            }
            return cells;
        }
        /// Every candidate with a cell in the box — each once, both here and there, which is all a
        /// caller asks: what reaches this view at all is then tested exactly.
        public IEnumerable<Candidate> Near((Vec3 Min, Vec3 Max) b)
        {
            if (Span(b) is not (var x0, var y0, var x1, var y1))
            {
                // When the query box cannot be placed on the grid, every indexed and wide
                // candidate is returned. A candidate sits in every cell its box covers, so
                // Distinct keeps each one to a single yield.
                foreach (var c in _cells.Values.SelectMany(l => l).Concat(_wide).Distinct())
                    yield return c;
                yield break;
            }
            // Identity, not record equality: two candidates with equal fields are still two
            // elements, and each must be yielded.
            var seen = new HashSet<Candidate>(ReferenceEqualityComparer.Instance);
            for (var x = x0; x <= x1; x++)
                for (var y = y0; y <= y1; y++)
                    if (_cells.TryGetValue((x, y), out var cell))
                        foreach (var c in cell)
                            if (seen.Add(c))
                                yield return c;
            foreach (var c in _wide)
                if (seen.Add(c))
                    yield return c;
        }
    }
    /// Over this many candidates the search is by place: near each tests only the grid cells its
    /// own box covers. Under it the list is scanned whole: the grid sort costs the little list more
    /// than it saves. (The threshold is a choice, not a proof; the bounds are.)
    const int LongList = 500;

    private readonly List<IZensarenModule> _modules = new();
    public IReadOnlyList<IZensarenModule> Modules => _modules;
    private readonly Dictionary<string, JsonNode> _catalogs = new();
    public IReadOnlyDictionary<string, JsonNode> Catalogs => _catalogs;
    /// The services modules register, by request type; All collects every one of a type.
    private readonly List<(Type Type, object Impl)> _services = new();
    /// The classes the modules own, and which module owns each.
    public IEnumerable<(ClassDescriptor Descriptor, string Module)> Classes => _classes.Values;
    /// The commands and queries the modules registered.
    public IEnumerable<CommandEntry> Commands => _commands.Values;
    public IEnumerable<string> QueryNames => _queries.Keys;
    private readonly List<(OverrideInfo Info, Delegate Handler)> _pending = new();
    private readonly List<OverrideInfo> _overrides = new();

    public static ModuleCatalog Create(IEnumerable<IZensarenModule> modules)
    {
        var c = new ModuleCatalog();
        // The floor first: class ownership stands before any module declares one, and every
        // product carries at least these.
        foreach (var m in modules.Prepend(new CoreModule()))
        {
            // A module id may be loaded only once.
            if (c._modules.Any(x => x.Id == m.Id))
                throw new InvalidOperationException($"Module „{m.Id}” is loaded twice.");
            c._modules.Add(m);
            m.Register(new Registry(c, m.Id));
        }
        // Wrap last, whatever the manifest order: the policy sees the handler of a module loaded
        // later too, not only of those before it.
        foreach (var (o, h) in c._pending)
            c.Wrap(o, h);
        c._pending.Clear();
        // The absent modules answer for driven elements and the IFC export filter, after whatever
        // the modules themselves registered for these.
        var absent = new AbsentModules(c._modules.Select(x => x.Id).ToHashSet());
        // These are added after every module's services, so Get returns a module's own
        // implementation first, while All returns the module's and then these.
        c._services.Add((typeof(IDrivenElements), absent));
        c._services.Add((typeof(IIfcExportFilter), absent));
        return c;
    }

    /// Puts an override around a registered command or query: the override gets the inner handler
    /// to call on.
    private void Wrap(OverrideInfo o, Delegate handler)
    {
        if (o.Kind is "command")
        {
            if (!_commands.TryGetValue(o.Name, out var c))
                throw new InvalidOperationException(
                    $"„{o.Module}” overrides the command {o.Name}, which no module of this product registers.");
            // The inner handler is captured before the entry is replaced. Otherwise the wrapper
            // would call itself.
            var inner = c.Handler;
            var wrap = (CommandOverride)handler;
            _commands[o.Name] = c with
            {
                Handler = (ctx, a) => wrap(ctx, a, a2 => inner(ctx, a2))
            };
        }
        else
        {
            if (!_queries.TryGetValue(o.Name, out var inner))
                throw new InvalidOperationException(
                    $"„{o.Module}” overrides the query {o.Name}, which no module of this product registers.");
            var wrap = (QueryOverride)handler;
            _queries[o.Name] = (ctx, a) => wrap(ctx, a, a2 => inner(ctx, a2));
        }
        _overrides.Add(o);
    }

    public IReadOnlyList<OverrideInfo> Overrides => _overrides;

    public string? OwnerOf(string ifcClass) => _classes.TryGetValue(ifcClass, out var v) ? v.Module
        : CoreModule.Owns(ifcClass) ? "core" : null;
    public ClassDescriptor? Class(string ifcClass) => _classes.TryGetValue(ifcClass, out var v) ? v.Descriptor : null;
    public CommandEntry? Command(string name) => _commands.GetValueOrDefault(name);
    public QueryHandler? Query(string name) => _queries.GetValueOrDefault(name);

    private readonly Dictionary<string, GeometryProducer> _geometry = new();
    /// The producer that builds the geometry of this class — null ⇒ none registered.
    public GeometryProducer? Geometry(string ifcClass) => _geometry.GetValueOrDefault(ifcClass);
    private readonly Dictionary<string, QuantityProducer> _quantities = new();
    /// The producer that measures this class — null ⇒ none registered.
    public QuantityProducer? QuantitiesOf(string ifcClass) => _quantities.GetValueOrDefault(ifcClass);

    public T Get<T>() where T : class
    {
        // The interfaces the catalog implements itself are answered by the catalog.
        if (typeof(T) == typeof(ICutters)) return (T)(object)this;
        if (typeof(T) == typeof(IPathElements)) return (T)(object)this;
        if (typeof(T) == typeof(IGeometryProducers)) return (T)(object)this;
        // An optional service no module registered: nothing — no product breaks for the absence.
        return _services.Where(s => s.Type == typeof(T)).Select(s => (T)s.Impl).FirstOrDefault();
    }

    public bool IsPath(string ifcClass) => _paths.ContainsKey(ifcClass);
    public JoinWall? FrameOf(Entity entity, IModelView model) =>
        _paths.TryGetValue(entity.Class, out var f) ? f(entity, model) : null;

    /// The default rank of each cutting class, as its module declared it.
    public IReadOnlyDictionary<string, int> CutDefaults => _cutters.ToDictionary(x => x.Key, x => x.Value.Rank);
    /// The class's rank in this model: the model's cut order where it names the class, else the
    /// registered default; null when the class does not cut.
    public int? ClassPriority(string ifcClass, IModelView model) =>
        _cutters.TryGetValue(ifcClass, out var c)
            ? (CutOrder.Of(model) is { } order && Json.Number(order[ifcClass]) is { } o ? (int)o : c.Rank) : null;

    /// What an element ranks as here: an explicit `cutPriority` is what its building settled on; else a
    /// store material takes the material's number; else its export class's; else its IFC class's.
    /// Null when its IFC class does not cut.
    public int? PriorityOf(Entity e, IModelView model)
    {
        if (ClassPriority(e.Class, model) is not { } mine) return null;
        var exported = e.Str("exportAs") is { } ex ? ClassPriority(ex, model) : null;
        // Precedence example: with `cutPriority` 7, a material rank of 5 and a class rank of 3,
        // the result is 7. Without `cutPriority` it is 5. A class that does not cut gives null
        // even when the element carries `cutPriority`.
        return (int)(e.NumOrNull("cutPriority") ?? CutOrder.ByMaterial(e, model) ?? exported ?? mine);
    }

    /// True when the element outranks <paramref name="mine"/> by its own `cutPriority`, its export
    /// class or its material, rather than by its class.
    private bool Raised(Entity e, IModelView model, int mine) =>
        e.NumOrNull("cutPriority") is { } c && c > mine
        || (e.Str("exportAs") is { } x && ClassPriority(x, model) is { } b && b > mine)
        || CutOrder.ByMaterial(e, model) is { } m && m > mine;

    /// The cutting bodies of everything that outranks <paramref name="target"/> and overlaps
    /// <paramref name="bounds"/>; for a path element, those it is already joined to are left out.
    public IReadOnlyList<Solid> For(Entity target, IModelView model, (Vec3 Min, Vec3 Max) bounds)
    {
        // A target that does not cut, or whose material does not join, is cut by nothing.
        if (PriorityOf(target, model) is not { } mine || !Materials.Joins(model, target)) return [];
        var isPath = IsPath(target.Class);
        // Only path elements skip their joined partners. For other targets the set stays empty.
        var already = isPath ? Joins.Of(model, target.Id).Select(r => Joins.Other(r, target.Id)).ToHashSet()
            : new HashSet<string>();
        var result = new List<Solid>();
        // Every class that cuts with a body of its own.
        foreach (var (cls, (_, envelope)) in _cutters)
        {
            // Classes that rank without a body of their own are skipped here. CutsByProvisions
            // reports those classes.
            if (envelope is null) continue;
            if (ClassPriority(cls, model) is not { } prio) continue;
            // With a tracking view over the store, the class's scan is remembered per store revision.
            if (CacheCutters && model is TrackingView tv && tv.Inner is ModelStore store)
            {
                // A class that outranks the target, or a model that ranks by material, is scanned
                // whole; otherwise only its elements with a rank of their own can outrank the target.
                var whole = prio > mine || CutOrder.MaterialsOf(model) is not null;
                var all = CandidatesOf(store, cls, envelope, whole);
                // The read key matches the scan: the whole class when every element was a
                // candidate, and the class's cut key when only self-ranked elements were.
                tv.Read.Add(whole ? TrackingView.ClassKey(cls) : TrackingView.CutKey(cls));
                // A long list records the reads of the grid cells near the bounds and of each
                // overlapping candidate; a short one records all its reads at once.
                var near = all.Count > LongList;
                // The split point is the same as in the Candidates constructor, so a list of
                // exactly 500 is read whole, and its gathered Reads are not empty.
                if (near)
                {
                    tv.Read.Add(NearReads.Any(cls));
                    foreach (var c in NearReads.Cells(cls, bounds)) tv.Read.Add(c);
                }
                else
                    tv.Read.UnionWith(all.Reads);
                // Its box overlaps this element's: the grid's near sieve when the list is long, the
                // whole list when it is short.
                foreach (var c in near ? all.Near(bounds) : all.All)
                {
                    // The overlap is strict on all three axes with a 1e-6 margin, so boxes that
                    // only touch or share a face count as apart and cut nothing.
                    if (c.Bounds is not (var min, var max)
                        || min.X >= bounds.Max.X - 1e-6 || max.X <= bounds.Min.X + 1e-6
                        || min.Y >= bounds.Max.Y - 1e-6 || max.Y <= bounds.Min.Y + 1e-6
                        || min.Z >= bounds.Max.Z - 1e-6 || max.Z <= bounds.Min.Z + 1e-6) continue;
                    // In a long list the candidate's reads are recorded once its box overlaps.
                    // This happens before the id, join and rank filters, so a later edit that
                    // raises its rank still retires this result.
                    if (near) tv.Read.UnionWith(c.Reads);
                    if (c.Entity.Id == target.Id || already.Contains(c.Entity.Id)) continue;
                    // A list not scanned whole holds only elements with their own `cutPriority` or
                    // `exportAs`. For those, Raised confirms the higher rank comes from those
                    // attributes or a material, not from the class.
                    if (c.Priority is not { } prio2 || prio2 <= mine || !c.Joins
                        || !(whole || Raised(c.Entity, model, mine))) continue;
                    if (c.Solid is not null) result.Add(c.Solid);
                }
                continue;
            }
            // Without the cache: below the target's rank, and with no material ranks, only the
            // elements raised by a rank of their own are tested.
            var entities = prio <= mine && CutOrder.MaterialsOf(model) is null
                ? (model as TrackingView is { } tv2
                    ? tv2.OfClassUnder(cls, TrackingView.CutKey(cls)).Where(e => Raised(e, model, mine))
                        .Select(e => model.Get(e.Id)!)
                    : model.OfClass(cls).Where(e => Raised(e, model, mine)))
                : model.OfClass(cls);
            foreach (var other in entities)
            {
                if (StoredBodies.Has(other)) continue;
                if (other.Id == target.Id || already.Contains(other.Id)) continue;
                if (PriorityOf(other, model) is not { } other2) continue;
                if (other2 <= mine || !Materials.Joins(model, other)) continue;
                if (envelope(other, model) is not { } solid) continue;
                // A body that does not overlap this view cuts nothing here.
                if (Measure.Bounds(solid) is not (var bmin, var bmax)
                    || bmin.X >= bounds.Max.X - 1e-6 || bmax.X <= bounds.Min.X + 1e-6
                    || bmin.Y >= bounds.Max.Y - 1e-6 || bmax.Y <= bounds.Min.Y + 1e-6
                    || bmin.Z >= bounds.Max.Z - 1e-6 || bmax.Z <= bounds.Min.Z + 1e-6) continue;
                result.Add(solid);
            }
        }
        return result;
    }

    private Candidates CandidatesOf(ModelStore store, string cls, EnvelopeProducer envelope, bool whole)
    {
        var cache = Volatile.Read(ref _candidates);
        // The cache is anchored to one store and one revision. Any other store, or any edit that
        // moves the revision, starts an empty cache rather than reusing lists built on older data.
        if (cache is null || !ReferenceEquals(cache.Store, store) || cache.Revision != store.Revision)
        {
            cache = new CandidateCache(store, store.Revision);
            // The volatile write publishes the fresh cache to other threads. A thread that still
            // holds the old one finishes on it without harm, because that one is never mutated
            // after it is replaced.
            Volatile.Write(ref _candidates, cache);
        }
        // Lazy per key: a concurrent miss waits for the winner's build instead of racing a second.
        return cache.Lists.GetOrAdd((cls, whole), _ => new Lazy<Candidates>(Build)).Value;
        // Over the store's own reads, never a filtered view's: each candidate is read through a
        // tracking view of its own, so its reads are kept with it.
        Candidates Build()
        {
            var all = new List<Candidate>();
            foreach (var e in store.OfClass(cls))
            {
                // Unless the class is scanned whole, only elements with a rank of their own count.
                if (!whole && !e.Attrs.ContainsKey("cutPriority") && !e.Attrs.ContainsKey("exportAs")) continue;
                // Elements whose bodies are stored are left out, here and in the uncached loop
                // alike.
                if (StoredBodies.Has(e)) continue;
                // Each candidate gets a fresh view over the bare store, so the reads kept with it
                // are its own and not mixed with another element's.
                var view = new TrackingView(store);
                view.Get(e.Id);
                var priority = PriorityOf(e, view);
                // A ranked element that does not join keeps no body.
                var joins = priority is null || Materials.Joins(view, e);
                var solid = priority is not null && joins ? envelope(e, view) : null;
                all.Add(new Candidate(e, priority, solid, solid is null ? null : Measure.Bounds(solid), view.Read, joins));
            }
            return new Candidates(all);
        }
    }

    /// Drops the remembered scans: the next request rebuilds each class's candidates.
    public void ForgetCutters() => Volatile.Write(ref _candidates, null);

    /// True ⇒ the class has a cut rank but registers no cutting body of its own.
    public bool CutsByProvisions(string ifcClass) =>
        _cutters.TryGetValue(ifcClass, out var c) && c.Envelope is null;

    /// A class's cutting solid for one of its elements — null ⇒ the class has none.
    public Solid? EnvelopeOf(Entity element, IModelView model) =>
        _cutters.TryGetValue(element.Class, out var c) ? c.Envelope?.Invoke(element, model) : null;

    /// Every module's implementation of a service request type.
    public IReadOnlyList<T> All<T>() where T : class =>
        _services.Where(s => s.Type == typeof(T)).Select(s => (T)s.Impl).ToList();

    /// What one module registers through: its unqualified names are qualified with its id.
    private sealed class Registry(ModuleCatalog c, string module) : IModuleRegistry
    {
        /// <summary>
        /// A name that already contains a dot is kept as given and is not placed under this module.
        /// </summary>
        private string Qualified(string name) => name.Contains('.') ? name : module + "." + name;

        public void Class(ClassDescriptor d)
        {
            if (c._classes.TryGetValue(d.Class, out var owner))
                throw new InvalidOperationException($"{d.Class} is owned by „{owner.Module}”; „{module}” cannot own it too.");
            // Only the core module may register a class the platform owns, even when no module has
            // claimed it yet.
            if (module != "core" && CoreModule.Owns(d.Class))
                throw new InvalidOperationException($"{d.Class} belongs to the platform.");
            c._classes[d.Class] = (d, module);
        }

        public void Command(string name, string label, CommandHandler handler)
        {
            var full = Qualified(name);
            if (!c._commands.TryAdd(full, new CommandEntry(full, label, module, handler)))
                throw new InvalidOperationException($"Command {full} is registered twice.");
        }

        public void Query(string name, QueryHandler handler)
        {
            var full = Qualified(name);
            if (!c._queries.TryAdd(full, handler))
                throw new InvalidOperationException($"Query {full} is registered twice.");
        }

        public void Geometry(string ifcClass, GeometryProducer producer)
        {
            // Ownership is checked through OwnerOf, so a module must register the class before its
            // producers. Core-owned classes accept producers only from "core".
            if (c.OwnerOf(ifcClass) != module)
                throw new InvalidOperationException($"„{module}” builds the geometry of {ifcClass}, which it does not own.");
            c._geometry[ifcClass] = producer;
        }

        public void Quantities(string ifcClass, QuantityProducer producer)
        {
            if (c.OwnerOf(ifcClass) != module)
                throw new InvalidOperationException($"„{module}” measures {ifcClass}, which it does not own.");
            c._quantities[ifcClass] = producer;
        }

        public void Cutter(string ifcClass, int priority, EnvelopeProducer envelope)
        {
            if (c.OwnerOf(ifcClass) != module)
                throw new InvalidOperationException($"„{module}” gives cut priorities to {ifcClass}, which it does not own.");
            // Only the owner can get past the check above, so a second registration by that owner
            // replaces the first.
            c._cutters[ifcClass] = (priority, envelope);
        }

        public void PathElement(string ifcClass, PathFrame frame)
        {
            if (c.OwnerOf(ifcClass) != module)
                throw new InvalidOperationException($"„{module}” makes {ifcClass} a path element, which it does not own.");
            c._paths[ifcClass] = frame;
        }

        public void Catalog(string name, JsonNode data) => c._catalogs[Qualified(name)] = data;

        public void Service<T>(T implementation) where T : class => c._services.Add((typeof(T), implementation));

        public void Override(string command, CommandOverride handler) =>
            c._pending.Add((new OverrideInfo("command", Full(command, "command"), module), handler));

        public void OverrideQuery(string query, QueryOverride handler) =>
            c._pending.Add((new OverrideInfo("query", Full(query, "query"), module), handler));

        private string Full(string name, string kind)
        {
            // Overrides must name their target in full. They are resolved only after every module
            // has registered, and an unqualified name would not say which module's command is
            // meant.
            if (!name.Contains('.'))
                throw new InvalidOperationException(
                    $"„{module}” overrides the {kind} „{name}”: name it in full, with its module („architecture.addWall”).");
            return name;
        }
    }
}
