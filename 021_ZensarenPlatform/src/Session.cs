/*
 * Holds an edited model and turns each change to it into a diff for a front-end. Commands and
 * deliveries are committed as history transactions, and DiffAfter turns each of these, each undo
 * and each redo into a diff by rebuilding every element whose recorded reads the change touched.
 * Each build is made by its class's producer through a TrackingView, so what it read lands in a
 * reverse index that later edits look up, and builds lying near a changed box are re-emitted so
 * that seam grooves between neighbours of one seam key stay right. Live builds are counted in
 * estimated bytes and given back storey by storey above a ceiling, then built again on demand.
 * Replaced builds wait in a bounded band that an undo takes back while their read stamps still
 * match. A change counter stamps queued deliveries so stale ones are dropped, and a script step
 * locks editing to the connection that opened it.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Cde.Remarks;
using Zensaren.Platform.Cde.References;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Platform;

/// <summary>The document a front-end edits. It owns the model, its history, its catalog and its derived state.</summary>
public sealed partial class Session
{
    /// <summary>
    /// The assembly's informational version, cut at the first '+' so that anything appended after
    /// it is left out, or "0" when the assembly carries no such attribute.
    /// </summary>
    public static string AppVersion { get; } = (typeof(Session).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false).FirstOrDefault() as System.Reflection.AssemblyInformationalVersionAttribute)?.InformationalVersion.Split('+')[0] ?? "0";

    /// <summary>The storeys a new project begins with when the product names none and the caller gives none: three, 1.5 m below grade, at grade and above, each 3 m high.</summary>
    public static readonly IReadOnlyList<(string Name, double Elevation, double Height)> NewProjectStoreys =
    new[] {
        ("Foundations", -1.5, 1.5),
        ("Ground floor", 0.0, 3.0),
        ("First floor", 3.0, 3.0),
    };

    /// <summary>Whether a class is drawn as is in a render: no seam grooves in it or in anything it is drawn over.</summary>
    /// <remarks>A pavement, a site, an earthworks-cut: they are drawn in front of the ground and are not joinery, and a face where they meet what is behind them is the ground's own.</remarks>
    private static readonly HashSet<string> Unseamed = ["IfcPavement", "IfcGeographicElement", "IfcEarthworksCut"];

    /// <summary>
    /// Counts only the builds Compute made anew, not the remembered ones it handed back; it is
    /// incremented with Interlocked because BuildMany may run Compute inside Parallel.For.
    /// </summary>
    private long _buildsMade;
    /// <summary>
    /// Set only for the length of DiffAfterUndoing and read by Compute, which may run on worker
    /// threads; while it is set, Compute first looks for a kept build in the early band.
    /// </summary>
    private volatile bool _undoing;
    /// <summary>
    /// The sum of Bytes over the builds in _built. Register adds to it, Forget subtracts from it,
    /// and MaintainMemory subtracts a build's bytes when it gives that build back.
    /// </summary>
    private long _liveBytes;
    /// <summary>
    /// How many entries of _built are marked Released. RehydrateAround returns at once while it is
    /// zero, and Forget lowers it when a released build is removed.
    /// </summary>
    private int _releasedCount;
    /// <summary>
    /// The sum of Bytes over the early band. KeepBuild drops the oldest entries while it is above
    /// MemoBytes.
    /// </summary>
    private long _earlierBytes;
    /// <summary>
    /// KeepBuild trims each element's list to this many kept builds, dropping the oldest first.
    /// </summary>
    private const int EarlierPerElement = 3;
    /// <summary>
    /// A counter that only rises; Touch stamps a storey with its next value, so a higher value
    /// means the storey was worked in more recently.
    /// </summary>
    private long _useClock;
    /// <summary>
    /// MaintainMemory never gives back builds on the storeys with the highest use-clock values, up
    /// to this many storeys.
    /// </summary>
    private const int HotStoreys = 3;
    private readonly ModuleCatalog _catalog;
    private readonly ProductManifest _product;
    private readonly History _history;
    /// <summary>
    /// Rises by one for every diff made, and for every extra part Parts cuts, so diffs can be
    /// ordered by it.
    /// </summary>
    private long _version;
    /// <summary>
    /// Set during Recover, so that replaying a journal raises no history events and Edit returns
    /// empty diffs rather than full ones.
    /// </summary>
    private bool _quiet;
    /// <summary>
    /// In CapBatts this is turned into model units by the drawing scale: at scale 50 the smallest
    /// band is 1.2 × 50 / 1000 = 0.06.
    /// </summary>
    public const double MinBattBandMm = 1.2;
    private IReadOnlyList<string>? _newProfileStandards;
    /// <summary>
    /// LabelOf and Begin cut a caller's label to this many characters.
    /// </summary>
    public const int MaxBatchLabel = 120;
    /// <summary>
    /// A change counter. Commit raises it after each committed transaction, and so do Undo, Redo,
    /// RollbackStep and StartOver; delivery stamps and _changedAt are measured against it.
    /// </summary>
    private long _changes;
    /// <summary>
    /// The counter's value at the last StartOver. A delivery stamped below it belongs to a model
    /// that has since been loaded or replaced, so Stale rejects it.
    /// </summary>
    private long _startedAt;
    /// <summary>
    /// True while Commit runs an edit. A stamp taken during that time counts the increment the edit
    /// is about to make.
    /// </summary>
    private bool _inEdit;
    /// <summary>
    /// Set when a stamp is taken during an edit, so that Commit raises the counter even when the
    /// edit yields no transaction; without it, that stamp would point past the counter.
    /// </summary>
    private bool _stampedInEdit;
    private DeliveriesOf? _deliveriesOf;
    /// <summary>
    /// From this many elements, BuildMany and EmitMany run in parallel, and BuildMany reports
    /// progress.
    /// </summary>
    private const int ParallelFrom = 16;
    /// <summary>
    /// A part with more faces than this gets no seam grooves, and the same figure is passed to the
    /// hatching calls as their limit.
    /// </summary>
    private const int SeamedUpTo = 20000;
    public const string ScriptEditing = "A script is editing the model: wait for it to finish, or stop it.";
    public const string NoStep = "No step is open.";
    /// <summary>
    /// The connection that opened the current script step. It is compared with Equals against
    /// Connection to decide who may commit or roll back.
    /// </summary>
    private object? _stepOwner;
    /// <summary>
    /// How many nested Begin calls the owner has made past the first; Commit and Rollback lower it
    /// before they act on the step itself.
    /// </summary>
    private int _stepDepth;

    /// <summary>
    /// The early band, newest at the front; when its bytes exceed MemoBytes, entries are dropped
    /// from the back.
    /// </summary>
    private readonly LinkedList<(string Id, Built Built)> _earlier = new();
    /// <summary>
    /// Storey id mapped to the _useClock value of its last touch; MaintainMemory sorts storeys by
    /// it.
    /// </summary>
    private readonly Dictionary<string, long> _storeyUse = new();
    private readonly ModelStore _store = new();

    /// <summary>
    /// Each element's current build. A released build stays in here with its geometry and render
    /// removed, so its reads and bounds are still known.
    /// </summary>
    private readonly Dictionary<string, Built> _built = new();
    /// <summary>
    /// A reverse index from a read key (an id, a class key, a relations key, a cell) to the
    /// elements whose builds read it; DiffOf and DependentsOf look up keys here.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _readers = new();

    /// <summary>The class each element of a model now belongs to, when that class is a module's that is not here.</summary>
    private readonly Dictionary<string, string> _foreignClasses = new();

    /// <summary>
    /// Seam-plane sets cached per solid object. Keys compare by reference, so two equal solids each
    /// get their own set; the dictionary is concurrent because Emitted may run on several threads.
    /// </summary>
    private readonly ConcurrentDictionary<Solid, List<Seams.Plane>> _planes = new(ReferenceEqualityComparer.Instance);

    /// <summary>The solids whose seam planes some build has since asked for, while <see cref="SessionTuning.KeepSeamPlanes"/> is off.</summary>
    private readonly ConcurrentDictionary<Solid, byte> _planesUsed = new(ReferenceEqualityComparer.Instance);

    // The shared meshes by body, with what each was made from; a mesh made anew is sent to the client again.
    private readonly Dictionary<string, (object Props, SharedMesh Mesh)> _meshes = new();
    /// <summary>
    /// The shared-body ids whose meshes have already gone out in a diff. Snapshot clears it, and
    /// MeshOfLocked removes an id whose mesh it has just made anew.
    /// </summary>
    private readonly HashSet<string> _meshesSent = [];
    /// <summary>
    /// Warnings waiting for TakeWarnings; every access locks the list, because Emit and Warn may be
    /// called from other threads.
    /// </summary>
    private readonly List<string> _warnings = [];
    /// <summary>Who is editing, for the journal and for history.</summary>
    public string Author { get; set; } = "me";
    /// <summary>The project's reference CDE, for the commands that fetch a source.</summary>
    public IReferenceFiles ReferenceFiles { get; set; } = new MemoryReferenceFiles();
    /// <summary>Where document files are copied off the clipboard into a file system the session reaches.</summary>
    /// <remarks>Kept on the session and read by the command context. The default keeps them in memory.</remarks>
    public ICopyState CopyState { get; set; } = new MemoryCopyState();

    /// <summary>
    /// Serves a solid's seam planes from the cache and computes them on the first request.
    /// ConcurrentDictionary.GetOrAdd may run Seams.Planes more than once when threads race for one
    /// solid, but only one result is stored.
    /// </summary>
    private List<Seams.Plane> PlanesOf(Solid s)
    {
        // Marked as asked for, so that TrimSeamPlanes keeps it while the sets are not kept for good.
        if (!_tuning.KeepSeamPlanes) _planesUsed[s] = 0;
        return _planes.GetOrAdd(s, Seams.Planes);
    }

    // The change stream and the epoch.
    private readonly Dictionary<string, long> _changedAt = [];
    /// <summary>
    /// Deliver enqueues and TakeDeliveries drains in order; each entry keeps the stamp its producer
    /// took, so staleness is judged against the model it saw.
    /// </summary>
    private readonly ConcurrentQueue<(string Label, DeliveryStamp Stamp, Action<ICommandContext> Apply, IReadOnlyCollection<string>? Reads)> _deliveries = new();

    // The fine and the maquette geometry of a build, each made once.
    private readonly ConditionalWeakTable<ElementGeometry, ElementGeometry> _fine = new();
    /// <summary>
    /// Keyed weakly by the build's geometry object, so a derived shape lives only as long as that
    /// geometry does; a rebuild brings a new key, and the shape is then derived again.
    /// </summary>
    private readonly ConditionalWeakTable<ElementGeometry, ElementGeometry> _maquette = new();

    /// <summary>
    /// The session starts with a project holding the product's single default storey, so the model
    /// is never empty of spatial structure.
    /// </summary>
    public Session(ModuleCatalog catalog, ProductManifest product)
    {
        _catalog = catalog; _product = product;
        _history = new History(_store);
        StartEmpty();
    }

    /// <summary>The model in full, for tooling that acts on elements and relations directly.</summary>
    public IModelView Model => _store;
    /// <summary>The modules this session has, for servers that must describe it and for tooling.</summary>
    public ModuleCatalog Catalog => _catalog;
    /// <summary>What this session was built for: its product identity and the shell settings.</summary>
    public ProductManifest Product => _product;
    /// <summary>The edit history, for tooling that records transactions: the CLI's journal, say.</summary>
    public History History => _history;
    /// <summary>The path the project was last opened from or saved to, or null for a project that has never been (the CLI, an unsaved template).</summary>
    public string? Path { get; private set; }
    /// <summary>The knobs for the flow engine. See <see cref="SessionTuning"/>.</summary>
    private SessionTuning _tuning = SessionTuning.Default;
    /// <summary>
    /// Setting this also passes the cutter-caching switch on to the catalog, and a memo ceiling of
    /// zero or less empties the early band at once.
    /// </summary>
    public SessionTuning Tuning
    {
        get => _tuning;
        set
        {
            _tuning = value; _catalog.CacheCutters = value.CacheCutters;
            if (value.MemoBytes <= 0) ForgetEarlier();
        }
    }

    // What the flow engine held, for the engine drill's commands: builds made since this session began, the ones freed by the byte ceiling, and what the early band holds.
    public long BuildsMade => Interlocked.Read(ref _buildsMade);
    public int ReleasedBuilds => _releasedCount;
    /// <summary>
    /// Read without a lock or Interlocked, so the pair may be a moment apart when builds are
    /// running.
    /// </summary>
    public (long LiveBytes, long EarlierBytes) HeldBytes => (_liveBytes, _earlierBytes);

    /// <summary>Apply an undo or redo, reusing the builds kept from earlier states where they still hold.</summary>
    private Diff DiffAfterUndoing(Transaction t)
    {
        // The flag is reset in finally, so a failing diff cannot leave later ordinary builds
        // reusing kept ones.
        _undoing = true; try { return DiffAfter(t); }
        finally { _undoing = false; }
    }

    /// <summary>Drop the seam-plane sets no build of this model has asked for since the last trim, when <see cref="SessionTuning.KeepSeamPlanes"/> is off.</summary>
    /// <param name="whole">Every element has just been emitted: a snapshot's pass.</param>
    private void TrimSeamPlanes(bool whole)
    {
        // With KeepSeamPlanes on, the cache is never trimmed here; only Forget and MaintainMemory
        // remove entries.
        if (_tuning.KeepSeamPlanes) return;
        // After a whole-model pass every set is dropped, even those just asked for; otherwise only
        // the sets no Emitted call asked for since the last trim are removed.
        if (whole) _planes.Clear();
        else foreach (var s in _planes.Keys) if (!_planesUsed.ContainsKey(s)) _planes.TryRemove(s, out _);
        // Clearing the marks starts a new period, so a set must be asked for again before the next
        // trim to survive it.
        _planesUsed.Clear();
    }

    /// <summary>What keeping a build is worth in the memory: its geometry, the triangles its view carries, the plan and the entities it read.</summary>
    private static long Estimate(ElementGeometry? g, RenderItem? item, HashSet<string> reads)
    {
        // A rough byte count, not a measurement. A base of 512 plus 96 per read key, 200 per part,
        // 220 per solid face, 24 per vertex, 8 and 4 per mesh float and index, plus the render's
        // arrays at 4 bytes an entry. One solid of 6 faces and 8 vertices with 3 reads comes to
        // 512 + 288 + 200 + 1320 + 192 = 2512 before its render.
        long n = 512 + reads.Count * 96;
        foreach (var p in g?.Parts ?? [])
        {
            n += 200;
            if (p.HasSolid) n += p.Solid.Faces.Length * 220L + p.Solid.Vertices.Length * 24L;
            if (p.Mesh is var (pos, idx)) n += pos.Length * 8L + idx.Length * 4L;
        }
        // Each plan item is counted at 120 plus 16 per point, whether or not the render carries
        // it.
        foreach (var i in g?.Plan ?? []) n += 120 + i.Points.Count * 16L;
        if (item is not null)
        {
            n += (item.Positions.Length + item.Normals.Length + item.Edges.Length + item.Indices.Length) * 4L;
            foreach (var d in item.Plan) n += 120 + d.Points.Length * 8L;
            foreach (var p in item.Parts ?? [])
            {
                n += 200 + (p.Positions.Length + p.Normals.Length + p.Edges.Length + p.Indices.Length) * 4L;
                foreach (var l in p.Lods ?? []) n += 100 + (l.Positions.Length + l.Normals.Length + l.Edges.Length + l.Indices.Length) * 4L;
            }
        }
        return n;
    }
    /// <summary>Whether the early band takes anything: the ceiling is on, and the model is large enough for an undo not to start again.</summary>
    private bool KeepsEarlier => _tuning.MemoBytes > 0 && _store.EntityCount >= _tuning.MemoFromEntities;

    /// <summary>What makes a build reusable: the elements and relations it read, each at its version now.</summary>
    /// <remarks>Two folds over the same pairs, each mixing them its own way, so that one matching by chance is not enough.</remarks>
    private (ulong Sum, ulong Product)? StampOf(HashSet<string> reads)
    {
        // Both folds are sums over every read key, so the order the set yields its keys in does
        // not change the result. A key with no stamp in the store, such as an entity since
        // deleted, makes the whole stamp null, and such a build is never remembered.
        ulong sum = 0, prod = 0;
        foreach (var key in reads)
        {
            (ulong Version, ulong Other) v;
            // A place-cell read has no stamp of its own. It counts as unchanged with a fixed pair,
            // unless the model holds elements cut by provisions, in which case it makes the build
            // unstampable.
            if (key.StartsWith("pcell:", StringComparison.Ordinal))
            {
                if (ProvisionRunsExist()) return null;
                v = (11, 11);
            }
            else if (_store.ReadStamp(key) is { } value) v = value;
            else return null;
            // The key's hash is mixed with its version and its other value in two different ways,
            // so a build only matches when both sums agree.
            var k = KeyHash(key);
            sum += ModelStore.Mix(v.Version * 0x9E3779B97F4A7C15 ^ k);
            prod += ModelStore.Mix2(v.Other + k * 0xC2B2AE3D27D4EB4F);
        }
        return (sum, prod);
    }

    /// <summary>A well mixed 64-bit value for one key; both folds take one of these and differ only in how they combine a pair.</summary>
    private static ulong KeyHash(string key)
    {
        // Each character is XORed in and then multiplied through a 64-bit value, and the result is
        // mixed once more, so keys that differ slightly spread apart.
        var k = 0xCBF29CE484222325UL;
        foreach (var ch in key) k = (k ^ ch) * 0x100000001B3;
        return ModelStore.Mix(k);
    }

    /// <summary>The classes of CutDefaults the catalog cuts by provisions, computed once rather than once per build.</summary>
    private string[]? _provisionClasses;
    /// <summary>Whether the model holds elements of a class the catalog cuts by provisions.</summary>
    private bool ProvisionRunsExist() => (_provisionClasses ??= _catalog.CutDefaults.Keys.Where(_catalog.CutsByProvisions).ToArray()).Any(_store.HasClass);

    /// <summary>The builds kept per element in the early band, the most recent first.</summary>
    private readonly Dictionary<string, List<LinkedListNode<(string Id, Built Built)>>> _earlierOf = [];

    /// <summary>The build this element kept, when its reads are no different now from then and it belongs to the storey it belongs to now.</summary>
    private Built? Remembered(Entity e)
    {
        // Tries the element's kept builds newest first. A build qualifies only when it was made
        // from the element's present version, its stamp over the same reads equals the stamp taken
        // now, and the storey it rendered on is still the element's storey (or it rendered nothing
        // and had none).
        if (!_earlierOf.TryGetValue(e.Id, out var nodes)) return null;
        foreach (var node in nodes)
        {
            var b = node.Value.Built;
            if (b.EntityVersion != e.Version) continue;
            if (b.Stamp is not { } was || StampOf(b.Reads) is not { } now || now.Sum != was.Sum || now.Product != was.Product) continue;
            // The storey check keeps a build from coming back on the wrong storey after a move
            // that its reads did not record.
            if (b.Storey == (b.HadItem ? Spatial.ShownOn(_store, e)?.Id : null)) return b;
        }
        return null;
    }

    /// <summary>Keep the build that has just been replaced, when the model is large enough for an undo to start again otherwise.</summary>
    /// <param name="id">The element whose build this is.</param>
    private void KeepBuild(string id, Built old)
    {
        // Nothing is kept when the band is off, the build has no stamp, was given back, is pinned
        // to a pooled body, or by itself exceeds a quarter of the ceiling: with a 64 MB ceiling, a
        // build over 16 MB is never kept.
        if (!KeepsEarlier || old.Stamp is not { } stamp || old.Released || old.Pinned || old.Bytes > _tuning.MemoBytes / 4) return;
        // The build goes to the front of the global list and of the element's own list, so both
        // stay newest first and the ends of both are the oldest.
        var node = _earlier.AddFirst((id, old));
        if (!_earlierOf.TryGetValue(id, out var nodes)) _earlierOf[id] = nodes = [];
        nodes.Insert(0, node);
        _earlierBytes += old.Bytes;
        while (nodes.Count > EarlierPerElement) DropEarlier(nodes[^1]);  // the three most recent stay
        while (_earlierBytes > _tuning.MemoBytes && _earlier.Last is { } m) DropEarlier(m);
    }

    /// <summary>Forget one kept build, everywhere it is recorded.</summary>
    private void DropEarlier(LinkedListNode<(string Id, Built Built)> node)
    {
        // Removes the node from the global list and from its element's list, lowers the byte sum,
        // and drops the element's entry once its list is empty, so _earlierOf never holds empty
        // lists.
        _earlier.Remove(node);
        _earlierBytes -= node.Value.Built.Bytes;
        if (_earlierOf.TryGetValue(node.Value.Id, out var nodes))
        {
            nodes.Remove(node);
            if (nodes.Count == 0) _earlierOf.Remove(node.Value.Id);
        }
    }

    /// <summary>Forget a build that has been put back: it is where it was left, and a copy of it left behind would be taken as where it is.</summary>
    private void TookBuild(string id, Built built)
    {
        // Register calls this when a remembered build becomes live again. It matches by reference,
        // so only that exact object leaves the band; leaving it in would let it be taken a second
        // time.
        if (!_earlierOf.TryGetValue(id, out var nodes)) return;
        if (nodes.FirstOrDefault(n => ReferenceEquals(n.Value.Built, built)) is { } node) DropEarlier(node);
    }

    /// <summary>Forget the whole band.</summary>
    private void ForgetEarlier()
    {
        // Used by ForgetAll and when the memo ceiling is turned off; the byte sum goes back to
        // zero with the lists.
        _earlier.Clear();
        _earlierOf.Clear();
        _earlierBytes = 0;
    }

    // ---- memory over the working set ------------------------------------------------------------

    /// <summary>Note that a storey has been worked in, for the release policy to keep before the others.</summary>
    private void Touch(string? storey)
    {
        // A null storey is ignored, so builds with no storey never affect the release order.
        if (storey is not null) _storeyUse[storey] = ++_useClock;
    }

    /// <summary>When the live builds are over the ceiling, give back the ones the user is not working in, the storeys touched last, until they fit again.</summary>
    private void MaintainMemory()
    {
        // Returns at once under the ceiling. Above it, builds are released until the live bytes
        // are at or below three quarters of the ceiling, so release does not trigger again on the
        // next small edit.
        if (_liveBytes <= _tuning.ReleaseAboveBytes) return;
        // The storeys with the highest clock values are protected; with fewer than three storeys
        // touched, every touched storey is.
        var protect = _storeyUse.OrderByDescending(kv => kv.Value).Take(HotStoreys).Select(kv => kv.Key).ToHashSet();
        var stories = new Dictionary<string, List<string>>();
        foreach (var (id, b) in _built)
        {
            if (b.Released || b.Pinned) continue;
            // Builds with no storey are never released, and neither are pinned or already released
            // ones, nor builds that hold neither geometry nor a render.
            if (b.Storey is not { } s || protect.Contains(s)) continue;
            if (b.Geometry is null && b.Item is null) continue;
            (stories.TryGetValue(s, out var l) ? l : stories[s] = []).Add(id);
        }
        // The storeys used longest ago go first, until the live builds are down to three quarters of the ceiling.
        var floor = _tuning.ReleaseAboveBytes / 4 * 3;
        // Storeys never touched read as 0 and go first; ties are broken by storey id in ordinal
        // order, so the choice does not depend on dictionary order.
        foreach (var (_, ids) in stories.OrderBy(kv => _storeyUse.GetValueOrDefault(kv.Key)).ThenBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // The floor is checked only between storeys, so each storey is released whole even
            // when that takes the total below three quarters of the ceiling. With a ceiling of 400
            // MB the floor is 300 MB.
            if (_liveBytes <= floor) return;
            foreach (var id in ids)
            {
                var b = _built[id];
                _liveBytes -= b.Bytes;
                // Reads and Bounds stay, so the reverse index and neighbour searches still see the
                // element; Bytes becomes 0 because its bytes have already come off the live sum.
                _built[id] = b with { Geometry = null, Item = null, Released = true, Bytes = 0 };
                _releasedCount++;
                // The released solids' seam planes are dropped too, since no build refers to those
                // solid objects any more.
                foreach (var part in b.Geometry?.Parts ?? []) _planes.TryRemove(part.Solid, out _);
            }
        }
    }

    /// <summary>Build again what was given back among these elements and their neighbours.</summary>
    private void RehydrateAround(IReadOnlyList<string> ids, BoxGrid grid)
    {
        // Builds again every released build among the given ids and among the builds whose boxes
        // overlap theirs, so seam grooves can be cut against neighbours that have geometry again.
        if (_releasedCount == 0) return;
        var around = new HashSet<string>();
        foreach (var id in ids)
        {
            around.Add(id);
            if (_built.TryGetValue(id, out var b) && b.Bounds is { } box)
                foreach (var (near, _) in grid.Near([box])) around.Add(near);
        }
        Rehydrate(around);
    }

    /// <summary>
    /// Raised for "start", "tx", "undo", "redo" and "saved"; Recover silences it through _quiet.
    /// </summary>
    public event Action<HistoryEvent>? HistoryChanged;

    /// <summary>
    /// Each handler runs on its own, so one that fails with an I/O, access, disposed,
    /// invalid-operation or not-supported error becomes a warning, and the rest still run; any
    /// other exception reaches the caller. The author "me" is sent as null.
    /// </summary>
    private void Emit(string kind, Transaction? t = null, string? author = null)
    {
        if (_quiet || HistoryChanged is not { } handlers) return;
        var ev = new HistoryEvent(kind, t, author == "me" ? null : author, null);
        foreach (var handler in handlers.GetInvocationList().Cast<Action<HistoryEvent>>())
        {
            try { handler(ev); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException or InvalidOperationException or NotSupportedException)
            {
                Console.Error.WriteLine($"[engine] the recovery journal: {ex}");
                lock (_warnings) _warnings.Add("The recovery journal could not be written (" + ex.Message + "): what is done since is not kept if Zensaren stops unexpectedly. Save the project.");
            }
        }
    }

    public void Warn(string message)
    {
        lock (_warnings) _warnings.Add(message);
    }

    /// <summary>
    /// Duplicates are collapsed, keeping the order in which each message first came, and the list
    /// is emptied, so each warning is handed out once.
    /// </summary>
    public IReadOnlyList<string> TakeWarnings()
    {
        lock (_warnings)
        {
            if (_warnings.Count == 0) return [];
            var taken = _warnings.Distinct().ToList();
            _warnings.Clear();
            return taken;
        }
    }

    /// <summary>
    /// Describes the session to a client from the catalog: its modules, classes, commands, catalogs
    /// and overrides, with empty lists where the session has nothing to add, and overrides sent as
    /// null when there are none.
    /// </summary>
    public SessionInfo Info() => new(
        _product,
        _catalog.Modules.Select(m => new ModuleInfo(m.Id, m.Name, m.SchemaVersion)).ToList(),
        [],
        _catalog.Classes.Select(c => new NodeTypeInfo(c.Item1.Class, c.Item1.Label, c.Item2, c.Item1.Color, c.Item1.Color, c.Item1.Kind, "", c.Item1.Kind == "element", c.Item1.Fields, [], false)).ToList(),
        [],
        _catalog.Commands.Select(c => new CommandInfo(c.Name, c.Label)).ToList(),
        "m", AppVersion, _catalog.Catalogs, _catalog.Overrides.Count > 0 ? _catalog.Overrides : null);

    /// <summary>
    /// The storeys come from the first source present: none but the default storey when plain, then
    /// the caller's list, then the product's own, then NewProjectStoreys. The profile standards
    /// travel through a field because StartEmpty reads them inside its edit, and the field is
    /// cleared afterwards.
    /// </summary>
    public Diff New(bool plain = false, IReadOnlyList<(string Name, double Elevation, double Height)>? storeys = null, IReadOnlyList<string>? profileStandards = null)
    {
        _newProfileStandards = plain ? null : profileStandards;
        if (plain) StartEmpty();
        else if (storeys is { Count: > 0 }) StartEmpty(storeys, true);
        else StartEmpty(_product.Storeys is { Length: > 0 } given ? given.Select(x => (x.Name, x.Elevation, x.Height)).ToList() : NewProjectStoreys, true);
        _newProfileStandards = null;
        Path = null;
        Emit("start");
        return Snapshot();
    }

    /// <summary>
    /// A seed with no storeys gets the product's default storey, and that same single level is put
    /// back into the seed that StartEmpty receives, so the seed and the storey list agree.
    /// </summary>
    public Diff New(SpatialSeed seed)
    {
        var (name, elevation, height) = Spatial.DefaultStorey(_product);
        IReadOnlyList<SpatialSeed.Level> levels = seed.Storeys.Count > 0 ? seed.Storeys : [new SpatialSeed.Level(null, name, elevation, height, null)];
        StartEmpty(levels.Select(x => (x.Name, x.Elevation, x.Height)).ToList(), true, seed with { Storeys = levels });
        Path = null;
        Emit("start");
        return Snapshot();
    }

    /// <summary>
    /// The template is loaded into a throwaway store, stripped against the catalog, checked for at
    /// least one storey, and given renewed content before being loaded like a saved project with no
    /// path.
    /// </summary>
    public Diff NewFromTemplate(IEnumerable<Entity> entities, IEnumerable<Relation> relations, IReadOnlyDictionary<string, string>? classModules = null)
    {
        var staging = new ModelStore();
        new History(staging).Load(entities, relations);
        var (kept, links) = ProjectTemplates.Strip(staging, _catalog);
        if (!kept.Any(e => e.Class == "IfcBuildingStorey")) throw new CommandException("The template has no storey: it is not a Zensaren project.");
        var (es, rs) = ProjectTemplates.Renew(kept, links, null);
        return Load(es, rs, null, classModules);
    }

    public (List<Entity> Entities, List<Relation> Relations) TemplateContent() => ProjectTemplates.Strip(_store, _catalog);

    private void StartEmpty() => StartEmpty([Spatial.DefaultStorey(_product)]);

    /// <summary>
    /// Refuses even the owner of an open step, clears the foreign classes and shared meshes, and
    /// builds the new project in a single history transaction. Afterwards it drops every build and
    /// starts the change count over, so the snapshot that follows is made from scratch.
    /// </summary>
    private void StartEmpty(IReadOnlyList<(string Name, double Elevation, double Height)> storeys, bool fresh = false, SpatialSeed? seed = null)
    {
        RefuseDuringStep(true);
        _foreignClasses.Clear();
        ForgetMeshes();
        _history.Load([], []);
        _history.Execute("New project", edit =>
        {
            var building = Spatial.EnsureBuilding(edit, seed);
            if (fresh && Spatial.Project(edit.Model) is { } project)
            {
                // Only a fresh project gets a drafting block with one standard dimension style,
                // any profile standards, and whatever each INewProject starter writes; the
                // project's attributes are then replaced in the same transaction.
                var attrs = project.CloneAttrs();
                attrs["drafting"] = new JsonObject
                {
                    ["dimStyles"] = new JsonArray(new JsonObject { ["id"] = "standard", ["name"] = "Standard", ["openingHeight"] = "number" }),
                };
                if (_newProfileStandards is not null) ProfileStandards.Write(attrs, _newProfileStandards);
                foreach (var starter in _catalog.All<INewProject>()) starter.Start(attrs);
                edit.Replace(project.With(null, attrs, null));
            }
            for (var i = 0; i < storeys.Count; i++)
            {
                var (name, elevation, height) = storeys[i];
                var level = seed is not null && i < seed.Storeys.Count ? seed.Storeys[i] : null;
                Spatial.AddStorey(edit, building, level?.Id, name, elevation, height, level?.Aggregation);
            }
            // A cut-order record is made only when there is more than one storey and the catalog
            // can cut pipe segments.
            if (storeys.Count > 1 && _catalog.CutDefaults.ContainsKey("IfcPipeSegment"))
                edit.Add(new Entity(edit.NewId(), "ZensarenCutOrder", "Cut order", new JsonObject { ["priorities"] = new JsonObject(), ["mep"] = CutOrder.MepCut.NewProject.ToJson() }, null));
            // With more than one storey and a site-plan host, one view is made per site-plan
            // purpose, plus the drawing keys when some module owns annotations.
            if (storeys.Count > 1 && SitePlans.Host(edit.Model) is { } host)
                foreach (var purpose in SitePlans.Purposes)
                {
                    var (viewAttrs, viewName) = SitePlans.New(purpose, host.Id, null, null);
                    var view = new Entity(edit.NewId(), "ZensarenView", viewName, viewAttrs, null);
                    edit.Add(view);
                    if (_catalog.OwnerOf("IfcAnnotation") is not null)
                        foreach (var key in DrawingKeys.SiteKeys(edit.NewId, view.Id, true, true)) edit.Add(key);
                }
        }, "me");
        _history.Reset();
        ForgetAll();
        StartOver();
    }

    /// <summary>
    /// The catalog's owner comes first; otherwise the module recorded when the model was loaded, or
    /// "unknown".
    /// </summary>
    public string ModuleOf(string ifcClass) => _catalog.OwnerOf(ifcClass) ?? _foreignClasses.GetValueOrDefault(ifcClass, "unknown");

    /// <summary>
    /// Lists the modules named by loaded elements that this catalog lacks: those from the foreign
    /// classes with at least one element present, plus owners recorded on the elements themselves,
    /// in ordinal order and without repeats.
    /// </summary>
    public IReadOnlyList<string> AbsentModules()
    {
        var here = _catalog.Modules.Select(m => m.Id).ToHashSet();
        var absent = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (cls, module) in _foreignClasses)
            if (!here.Contains(module) && module != "unknown" && Model.OfClass(cls).Any()) absent.Add(module);
        foreach (var e in Model.Entities)
            if (ModuleOwned.Of(e) is { } owner && !here.Contains(owner)) absent.Add(owner);
        return [.. absent];
    }

    /// <summary>
    /// A class that a module here owns is never recorded as foreign, so the catalog always wins
    /// over a file's claims.
    /// </summary>
    public void AdoptClasses(IReadOnlyDictionary<string, string> classModules)
    {
        foreach (var (cls, module) in classModules)
            if (_catalog.OwnerOf(cls) is null) _foreignClasses[cls] = module;
    }

    /// <summary>
    /// Classes the catalog owns are skipped when recording foreign classes. The entities go through
    /// every project upgrade before the history is loaded, and the change count starts over, so
    /// deliveries stamped against the old model come out stale.
    /// </summary>
    public Diff Load(IEnumerable<Entity> entities, IEnumerable<Relation> relations, string? path, IReadOnlyDictionary<string, string>? classModules = null)
    {
        RefuseDuringStep(true);
        _foreignClasses.Clear();
        foreach (var (cls, module) in classModules ?? new Dictionary<string, string>())
            if (_catalog.OwnerOf(cls) is null) _foreignClasses[cls] = module;
        var (es, rs) = Upgraded(entities, relations);
        _history.Load(es, rs);
        StartOver();
        ForgetAll();
        ForgetMeshes();
        Path = path;
        Emit("start");
        return Snapshot();
    }

    /// <summary>
    /// Each upgrade takes the previous one's output, in the order the catalog lists them. Inputs
    /// that are already lists are used as they are.
    /// </summary>
    public (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgraded(IEnumerable<Entity> entities, IEnumerable<Relation> relations)
    {
        var es = entities as IReadOnlyList<Entity> ?? entities.ToList();
        var rs = relations as IReadOnlyList<Relation> ?? relations.ToList();
        foreach (var upgrade in _catalog.All<IProjectUpgrade>()) (es, rs) = upgrade.Upgrade(es, rs);
        return (es, rs);
    }

    /// <summary>
    /// Loads the saved state, then replays the journal in order with events silenced, so the replay
    /// is not journalled a second time. An undo or redo that carries its transaction is replayed
    /// exactly; one without it is undone or redone by author.
    /// </summary>
    public Diff Recover(IEnumerable<Entity> entities, IEnumerable<Relation> relations, string? path, IReadOnlyDictionary<string, string>? classModules, IEnumerable<HistoryEvent> edits)
    {
        _quiet = true;
        try
        {
            // Load emits "start" and returns a snapshot here too, but _quiet suppresses the event.
            Load(entities, relations, path, classModules);
            foreach (var ev in edits)
                switch (ev.Kind)
                {
                    case "tx":
                        _history.Replay(ev.Transaction ?? throw new InvalidDataException("A journal edit without its changes."));
                        break;
                    case "replay":
                        (ev.Replay ?? throw new InvalidDataException("A journal edit without a way to do it again."))(this);
                        break;
                    case "undo":
                        if (ev.Transaction is { } undone) _history.ReplayUndo(undone, true, ev.Author ?? "me");
                        else _history.Undo(ev.Author ?? "me");
                        break;
                    case "redo":
                        if (ev.Transaction is { } redone) _history.ReplayUndo(redone, false, ev.Author ?? "me");
                        else _history.Redo(ev.Author ?? "me");
                        break;
                }
        }
        finally { _quiet = false; }
        // The replay wrote to the store through the history alone, so every build is dropped and
        // the snapshot is made from scratch.
        ForgetAll();
        return Snapshot();
    }

    public JsonObject? EditSource { get; set; }
    public Action<string, int, int>? Progress { get; set; }
    public CancellationToken Cancellation { get; set; }

    /// <summary>
    /// Until the returned object is disposed, new ids come from the seed and a running count alone,
    /// so the same edits with the same seed give the same ids; disposing puts the previous
    /// generator back.
    /// </summary>
    public IDisposable SeededIds(long seed)
    {
        var was = _history.NewId;
        long n = 0;
        _history.NewId = () => SeededId(seed, ref n);
        return new Restore(() => _history.NewId = was);
    }

    /// <summary>The seed's n-th id, counting on: derived from the seed and the count alone.</summary>
    private static string SeededId(long seed, ref long n) =>
        GlobalId.Derive(seed.ToString(System.Globalization.CultureInfo.InvariantCulture), (n++).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Ends what a remote caller left on the session: its author, connection, progress and token.</summary>
    public void FinishRemote()
    {
        Author = "me";
        Connection = null;
        Progress = null;
        Cancellation = CancellationToken.None;
    }

    /// <summary>
    /// Marks the history as saved and returns a diff that carries only the changed state, such as
    /// the dirty flag and the path.
    /// </summary>
    public Diff Saved(string path)
    {
        Path = path;
        _history.MarkSaved();
        Emit("saved");
        return Empty();
    }

    public IQueryContext Reader => new QueryContext(this);

    public Diff Execute(string command, JsonObject args, out JsonNode? result) => Execute(command, args, Author, out result);

    /// <summary>
    /// The handler, the driven updates, each follow-up (which may replace the result), type
    /// defaults and components all run inside one transaction, so an undo takes all of them back
    /// together. Commands starting with "link." or ending in ".importDxf" may touch linked content.
    /// </summary>
    public Diff Execute(string command, JsonObject args, string author, out JsonNode? result)
    {
        var entry = _catalog.Command(command) ?? throw new CommandException("Unknown command „" + command + "”.");
        JsonNode? r = null;
        var allowLinked = command.StartsWith("link.", StringComparison.Ordinal) || command.EndsWith(".importDxf", StringComparison.Ordinal);
        var t = Commit(LabelOf(entry, args), edit =>
        {
            var ctx = new CommandContext(edit, _catalog, new QueryContext(this), allowLinked);
            r = entry.Handler(ctx, args);
            Driven.After(ctx, edit, command);
            foreach (var followUp in ctx.Services.All<ICommandFollowUp>()) r = followUp.After(ctx, edit, command, args, r);
            TypeDefaults.Settle(edit);
            Components.Settle(ctx, edit);
        }, author);
        result = r;
        if (t is null) return Empty();
        // A transaction whose sequence number is zero is not emitted to the journal, but its diff
        // is still returned.
        if (t.Seq != 0) Emit("tx", t);
        return DiffAfter(t);
    }

    /// <summary>
    /// Only edit.batch takes its label from the arguments: a non-blank string, trimmed and cut to
    /// MaxBatchLabel characters. Any other command, or a blank label, uses the command's own label.
    /// </summary>
    private static string LabelOf(CommandEntry entry, JsonObject args)
    {
        if (entry.Name == "edit.batch" && args["label"] is JsonValue value && value.TryGetValue<string>(out var text) && text.Trim() is { Length: > 0 } label)
            return label.Length <= MaxBatchLabel ? label : label[..MaxBatchLabel];
        return entry.Label;
    }

    /// <summary>
    /// While recovering, the transaction is still committed and journalled, but an empty diff comes
    /// back.
    /// </summary>
    public Diff Edit(string label, Action<IEdit> edit)
    {
        var t = Commit(label, edit, Author);
        if (t is null) return Empty();
        if (t.Seq != 0) Emit("tx", t);
        return _quiet ? Empty() : DiffAfter(t);
    }

    /// <summary>
    /// Refuses while a step belongs to another connection. After the edit it raises the change
    /// counter once, when a transaction resulted or a stamp was taken during the edit, and marks
    /// the touched ids at the new count.
    /// </summary>
    private Transaction? Commit(string label, Action<IEdit> edit, string author)
    {
        RefuseDuringStep();
        Transaction? t = null;
        _inEdit = true;
        try { t = _history.Execute(label, edit, author); }
        finally
        {
            // Suppose the counter is 10 and the edit takes a stamp, which reads 11. The counter
            // then becomes 11, and the touched ids are marked at 11, not past it, so a delivery
            // made from that stamp is not stale because of its own edit.
            if (t is not null || _stampedInEdit) Interlocked.Increment(ref _changes);
            _inEdit = _stampedInEdit = false;
        }
        if (t is not null) Changed(t);
        return t;
    }

    /// <summary>
    /// Made on first use and then kept, so every caller shares one instance.
    /// </summary>
    public IDeliveries Deliveries => _deliveriesOf ??= new DeliveriesOf(this);

    public event Action? DeliveryWaiting;

    public bool DeliveriesWaiting => !_deliveries.IsEmpty;

    /// <summary>
    /// Each id the transaction touched is marked with the current counter; Stale compares these
    /// marks with a delivery's stamp.
    /// </summary>
    private void Changed(Transaction t)
    {
        foreach (var id in t.TouchedIds()) _changedAt[id] = _changes;
    }

    /// <summary>
    /// A new starting point for deliveries: the counter rises, and the per-id marks are cleared,
    /// since earlier stamps are rejected outright anyway.
    /// </summary>
    private void StartOver()
    {
        _startedAt = Interlocked.Increment(ref _changes);
        _changedAt.Clear();
    }

    /// <summary>
    /// A delivery stamped 5 that read ids a and b is stale if a or b was marked at 6 or later. One
    /// that names no reads is stale after any change at all, and one stamped before the last start
    /// is always stale.
    /// </summary>
    private bool Stale(DeliveryStamp since, IReadOnlyCollection<string>? reads)
    {
        if (since.Value < _startedAt) return true;
        if (reads is null) return _changes > since.Value;
        foreach (var id in reads)
            if (_changedAt.TryGetValue(id, out var at) && at > since.Value) return true;
        return false;
    }

    /// <summary>
    /// Nothing runs while a script step is open, and the queue is left for later. Each delivery is
    /// committed as a transaction of its own, so one that fails or is stale is reported and the
    /// rest still run, each with the author its stamp recorded.
    /// </summary>
    public IReadOnlyList<DeliveryOutcome> TakeDeliveries()
    {
        var outcomes = new List<DeliveryOutcome>();
        if (StepOpen) return outcomes;
        while (_deliveries.TryDequeue(out var d))
        {
            if (Stale(d.Stamp, d.Reads))
            {
                outcomes.Add(new DeliveryOutcome(d.Label, "stale", d.Stamp.Author, null, null));
                continue;
            }
            Transaction? t;
            try
            {
                t = Commit(d.Label, edit => d.Apply(new CommandContext(edit, _catalog, new QueryContext(this), false)), d.Stamp.Author);
            }
            catch (Exception ex)
            {
                outcomes.Add(new DeliveryOutcome(d.Label, "failed", d.Stamp.Author, null, ex.Message));
                continue;
            }
            if (t is null) outcomes.Add(new DeliveryOutcome(d.Label, "empty", d.Stamp.Author, null, null));
            else
            {
                Emit("tx", t);
                outcomes.Add(new DeliveryOutcome(d.Label, "applied", d.Stamp.Author, DiffAfter(t), null));
            }
        }
        return outcomes;
    }

    /// <summary>
    /// A transaction that reverts another one is journalled as an ordinary edit; otherwise an undo
    /// event with its author is. The diff goes through DiffAfterUndoing, so kept builds can be
    /// reused.
    /// </summary>
    public Diff Undo(string? author = null)
    {
        author ??= Author;
        RefuseDuringStep(true);
        if (_history.Undo(author) is not { } t) return Empty();
        Interlocked.Increment(ref _changes);
        Changed(t);
        if (t.Reverts is not null) Emit("tx", t);
        else Emit("undo", t, author);
        return DiffAfterUndoing(t);
    }

    /// <summary>
    /// Mirrors Undo: a transaction that redoes another one is journalled as an edit, and otherwise
    /// as a redo event.
    /// </summary>
    public Diff Redo(string? author = null)
    {
        author ??= Author;
        RefuseDuringStep(true);
        if (_history.Redo(author) is not { } t) return Empty();
        Interlocked.Increment(ref _changes);
        Changed(t);
        if (t.Redoes is not null) Emit("tx", t);
        else Emit("redo", t, author);
        return DiffAfterUndoing(t);
    }

    /// <summary>
    /// The shared state, with undo and redo availability and labels taken from this author's own
    /// edits.
    /// </summary>
    public DocState StateFor(string author) => State() with
    {
        CanUndo = _history.CanUndoOf(author),
        CanRedo = _history.CanRedoOf(author),
        UndoLabel = _history.UndoLabelOf(author),
        RedoLabel = _history.RedoLabelOf(author),
    };

    public JsonNode? Query(string name, JsonObject args) =>
        (_catalog.Query(name) ?? throw new CommandException("Unknown query „" + name + "”."))(new QueryContext(this), args);

    /// <summary>
    /// Builds the model first if nothing is built yet. Collects the elements whose builds read the
    /// id or its relations, leaving out the element itself, elements since deleted, and builds
    /// without geometry, in ordinal order.
    /// </summary>
    public IReadOnlyList<string> DependentsOf(string id)
    {
        EnsureBuilt();
        var found = new HashSet<string>();
        foreach (var key in new[] { id, TrackingView.RelationsKey(id) })
            if (_readers.TryGetValue(key, out var readers)) found.UnionWith(readers);
        found.Remove(id);
        return [.. found.Where(x => _store.Get(x) is not null && (!_built.TryGetValue(x, out var b) || b.HasGeometry)).Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Builds the model first if nothing is built yet. Lists what the element's build read, leaving
    /// out itself and ids no longer in the model.
    /// </summary>
    public IReadOnlyList<string> DependenciesOf(string id)
    {
        EnsureBuilt();
        if (!_built.TryGetValue(id, out var b)) return [];
        return [.. b.Reads.Where(r => r != id && _store.Get(r) is not null).Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Does something only when no build exists at all, so one built element is enough to skip it.
    /// </summary>
    private void EnsureBuilt()
    {
        if (_built.Count > 0) return;
        var es = _store.Entities.Where(e => ProducerOf(e) is not null).ToList();
        if (es.Count > 0) BuildMany(es);
    }

    /// <summary>
    /// A released build is built again before it is returned, and its storey is touched so memory
    /// release keeps it. An element with no build yet is built and registered on demand.
    /// </summary>
    public ElementGeometry? Geometry(string id)
    {
        if (_built.TryGetValue(id, out var b))
        {
            if (b.Released)
            {
                Rehydrate([id]);
                _built.TryGetValue(id, out b);
            }
            Touch(b?.Storey);
            return b?.Geometry;
        }
        return _store.Get(id) is { } e ? Build(e)?.Geometry : null;
    }

    /// <summary>
    /// Builds with the given options through a service layered over the catalog. The result is
    /// neither registered nor tracked, and it is built again on every call.
    /// </summary>
    public ElementGeometry? Geometry(string id, GeometryOptions options)
    {
        if (_store.Get(id) is not { } e || ProducerOf(e) is not { } producer) return null;
        var services = new ServicesWith(_catalog, options);
        var g = producer(e, _store, services);
        if (g is not null)
            foreach (var filter in _catalog.All<IGeometryFilter>()) g = filter.Apply(e, g, _store, services) ?? g;
        return g;
    }

    /// <summary>
    /// Only geometry marked as having a fine shape gets a fine variant; it is made once per build
    /// geometry and falls back to the plain one when the fine build yields nothing.
    /// </summary>
    public ElementGeometry? FineGeometry(string id)
    {
        var g = Geometry(id);
        if (g is null || !g.FineShape) return Geometry(id);
        return _fine.GetValue(g, _ => Geometry(id, new GeometryOptions(true, true, false)) ?? g);
    }

    public ElementGeometry? MaquetteGeometry(string id)
    {
        var g = Geometry(id);
        if (g is null || !g.VegetationShape) return Geometry(id);
        return _maquette.GetValue(g, _ => Geometry(id, new GeometryOptions(true, false, true)) ?? g);
    }

    /// <summary>
    /// A detail of 400 or more asks for fine shapes; when neither fine shapes nor maquette is
    /// wanted, an empty list is returned without building anything. With no ids given, every build
    /// flagged fine or maquette is taken.
    /// </summary>
    public FineBodies FineBodies(string? viewId, IReadOnlyList<string>? ids)
    {
        Entity? view;
        if (viewId is not null && viewId != "3d")
            view = _store.Get(viewId) is { Class: "ZensarenView" } v && v.Str("kind") == "3d" ? v : throw new CommandException("Not a 3D view.");
        else view = GraphicsSets.As3dView(_store);
        var vg = VisibilityGraphics.Of(_store, view);
        var detail = ViewDetail.Of(_store, view, vg);
        var fine = detail >= 400;
        if (!fine && !vg.Maquette) return new FineBodies(detail, []);
        EnsureBuilt();
        var bodies = new List<FineBody>();
        var bands = new Dictionary<string, IReadOnlyList<LayerBand>>();
        var query = new QueryContext(this);
        foreach (var id in ids ?? _built.Where(kv => fine && kv.Value.Fine || vg.Maquette && kv.Value.Maquette).Select(kv => kv.Key).ToList())
        {
            if (_store.Get(id) is not { } e || Geometry(id) is not { } g) continue;
            var shaped = fine && g.FineShape ? FineGeometry(id) : vg.Maquette && g.VegetationShape ? vg.Shaped(query, id, g) : null;
            if (shaped is null) continue;
            bodies.Add(new FineBody(id, shaped.Parts.Select(p =>
            {
                var m = p.Tessellate();
                return new RenderPart(p.Name, p.Color, m.Positions, m.Normals, m.Indices, m.Edges, p.Material, ViewStyles.HiddenBy(_store, e.Id, p, bands), null, p.Key);
            }).ToList()));
        }
        return new FineBodies(detail, bodies) { Vegetation = vg.Vegetation };
    }

    public IReadOnlyList<QuantitySet> Quantities(string id)
    {
        if (_store.Get(id) is not { } e) return [];
        if (!Superseded.Counts((IModelView)_store, e)) return [];
        if (ExternalBodies.IsOwned(e)) return ExternalBodies.Quantities(e, Geometry(id), _store);
        if (ReferenceQuantities.Applies(e)) return ReferenceQuantities.Quantities(e, Geometry(id), _store);
        if (_catalog.QuantitiesOf(e.Class) is not { } producer) return [];
        var sets = producer(e, Geometry(id), _store).ToList();
        foreach (var filter in _catalog.All<IQuantityFilter>()) sets.AddRange(filter.Add(e, _store));
        return sets;
    }

    /// <summary>
    /// Finds the builds that a set of clip planes cuts and makes their section caps. When drawing,
    /// each cap also gets its material's fill and hatch lines at the drawing scale. The solids,
    /// owners and seam keys lists stay index-aligned with the meshes that come back, one entry per
    /// shown part.
    /// </summary>
    public List<CapItem> Caps(IReadOnlyList<ClipPlane> planes, double lift = 0.0005, bool drawing = false, double scale = 50, string layers = "all", bool fine = false, bool maquette = false)
    {
        var caps = new List<CapItem>();
        if (planes.Count == 0) return caps;
        var solids = new List<Solid>();
        var owners = new List<(string Id, int Index, GeometryPart Part)>();
        var keys = new List<string?>();
        var perKind = new Dictionary<string, string>();
        var shown = new Dictionary<string, IReadOnlyList<LayerBand>>();
        foreach (var (id, built) in _built.ToArray())
        {
            if (built.Bounds is not { } box || !built.HadItem || !built.HasGeometry) continue;
            var cut = false;
            var outside = false;
            foreach (var plane in planes)
            {
                double min = double.MaxValue, max = double.MinValue;
                // The three bits of c pick min or max on each axis, so c runs through all eight
                // corners: c = 5 takes max X, min Y, max Z.
                for (var c = 0; c < 8; c++)
                {
                    var d = plane.Distance(new Vec3((c & 1) == 0 ? box.Min.X : box.Max.X, (c & 2) == 0 ? box.Min.Y : box.Max.Y, (c & 4) == 0 ? box.Min.Z : box.Max.Z));
                    min = Math.Min(min, d);
                    max = Math.Max(max, d);
                }
                // An element is skipped when all its corners are on the negative side of some
                // plane, and also when no plane has a corner there, as it is then wholly on the
                // positive side and nothing is cut.
                if (max < 0) { outside = true; break; }
                if (min < 0) cut = true;
            }
            if (outside || !cut) continue;
            Built? b = built;
            if (b.Released)
            {
                Rehydrate([id]);
                if (!_built.TryGetValue(id, out b)) continue;
            }
            if (b.Geometry is not { } g || b.Item is null) continue;
            var shape = fine && g.FineShape ? FineGeometry(id) ?? g : maquette && g.VegetationShape ? MaquetteGeometry(id) ?? g : g;
            var cls = _store.Get(id)?.Class ?? b.Item.Type;
            for (var i = 0; i < shape.Parts.Count; i++)
            {
                if (!ViewStyles.Shows3d(_store, layers, id, shape.Parts[i], shown)) continue;
                solids.Add(shape.Parts[i].Solid);
                owners.Add((id, i, shape.Parts[i]));
                keys.Add(Views.SeamKeyOf(_store, shape.Parts[i].Material, cls, perKind));
            }
        }
        var (meshes, faces) = SectionCaps.MakeWithFaces(solids, planes, keys, lift);
        var byId = new Dictionary<string, List<CapPart>>();
        var patterns = drawing ? DraftingResources.Patterns(_store) : null;
        var standard = MaterialStandards.Of((IModelView)_store);
        var bandsOf = drawing && LayerGraphics.Any(_store) ? new Dictionary<string, IReadOnlyList<LayerBand>>() : null;
        var looks = new ResolvedMaterial?[meshes.Length];
        // This loop runs only when drawing; each cap's material look is resolved for a section,
        // then overlaid with the owner's layer bands when layer graphics are in use.
        for (var i = 0; i < meshes.Length && drawing; i++)
        {
            if (meshes[i].Indices.Length == 0) continue;
            var (owner, _, part) = owners[i];
            var look = MaterialGraphics.Resolve(part.Material is null ? null : _store.Get(part.Material), "section",
                part.Material is not null && _store.Get(part.Material) is null && !GlobalId.IsValid(part.Material) ? part.Material : null,
                false, scale, standard, null);
            if (bandsOf is not null && part.Material is not null)
            {
                if (!bandsOf.TryGetValue(owner, out var bands)) bandsOf[owner] = bands = LayerSets.DrawnBandsOf(_store, owner);
                look = LayerGraphics.Over(look, LayerGraphics.Of(bands, part.Key, part.Material), scale);
            }
            looks[i] = look;
        }
        // Batt hatches are laid across all caps before any single cap is hatched, because faces of
        // different caps in one plane are hatched together.
        var batts = drawing ? CapBatts(faces, looks, owners.Select(x => x.Id).ToList(), keys, patterns, scale) : null;
        for (var i = 0; i < meshes.Length; i++)
        {
            var mesh = meshes[i];
            if (mesh.Indices.Length == 0) continue;
            var (owner, index, part) = owners[i];
            if (!byId.TryGetValue(owner, out var parts))
            {
                byId[owner] = parts = [];
                caps.Add(new CapItem(owner, parts));
            }
            if (!drawing)
                parts.Add(new CapPart(index, part.Color, part.Material, mesh.Positions, mesh.Normals, mesh.Indices, mesh.Edges, null, null));
            else
            {
                var (fill, hatch) = CapHatch(faces[i], looks[i]!, patterns, scale, batts, i);
                parts.Add(new CapPart(index, part.Color, part.Material, mesh.Positions, mesh.Normals, mesh.Indices, mesh.Edges, fill, hatch));
            }
        }
        return caps;
    }

    private static (string Fill, float[] Lines) CapHatch(List<CapFace> faces, ResolvedMaterial look, IReadOnlyList<HatchPattern>? patterns, double scale, Dictionary<(int Cap, int Face), List<HatchSegment>>? batts, int cap)
    {
        // With no pattern found, the cap gets the fill alone; a solid pattern becomes a fill with
        // no lines.
        var fill = look.Fill ?? "#ffffff";
        var pattern = look.Hatch is { } name ? HatchLibrary.Find(name, patterns) : null;
        var lines = new List<float>();
        if (pattern is null) return (fill, []);
        if (pattern.Solid) return (SolidFill.Of(look, look.Fill, "#000000", false), []);
        for (var f = 0; f < faces.Count; f++)
        {
            var face = faces[f];
            var n = face.Normal;
            // An in-plane frame for the face: u is horizontal for steep faces, and the X axis for
            // near-horizontal ones whose normal has |Z| of 0.9 or more.
            var u = Math.Abs(n.Z) < 0.9 ? Vec3.Cross(n, Vec3.UnitZ).Normalized() : new Vec3(1, 0, 0);
            var v = Math.Abs(n.Z) < 0.9 ? Vec3.Cross(u, n).Normalized() : Vec3.Cross(n, u).Normalized();
            // Lines are lifted 0.0002 along the normal, so they sit just in front of the cap.
            var offset = Vec3.Dot(face.Origin, n) + 0.0002;
            var loops = face.Loops.Select(l => l.Select(p =>
            {
                var on = face.At(p);
                return new Vec2(Vec3.Dot(on, u), Vec3.Dot(on, v));
            }).ToList()).ToList<IReadOnlyList<Vec2>>();
            // Near-horizontal faces, and looks aligned to the layer, follow the longest edge of
            // their largest loop; other faces keep angle 0.
            var (angle, origin) = Math.Abs(n.Z) >= 0.9 || look.HatchAlign == "layer" ? AlongLayer(loops) : (0d, null);
            List<HatchSegment> segments;
            if (!BattHatch.Is(pattern))
            {
                var lay = HatchScale.Lay(pattern, scale, look.HatchScale, angle + look.HatchAngle, origin, SeamedUpTo, look.HatchUnits, 0.7);
                if (lay is null) segments = [];
                else (segments, _) = HatchFill.Segments(loops, pattern, lay);
            }
            else segments = batts?.GetValueOrDefault((cap, f)) ?? [];
            // Each segment end is taken back to 3D through u, v and the lifted offset, and added
            // as three floats, so one segment gives six.
            foreach (var s in segments)
                foreach (var end in new[] { s.A, s.B })
                {
                    var x = u * end.X + v * end.Y + n * offset;
                    lines.Add((float)x.X);
                    lines.Add((float)x.Y);
                    lines.Add((float)x.Z);
                }
        }
        return (fill, lines.ToArray());
    }

    /// <summary>
    /// Groups the faces of batt-hatched caps by their plane, rounded to 4 decimals, seam key, hatch
    /// scale and flip, and lays each group as one call. A cap with no seam key gets a key of its
    /// own index, so it never shares a group with another cap. The callback tells the layout when
    /// two bands belong to different elements.
    /// </summary>
    private static Dictionary<(int Cap, int Face), List<HatchSegment>> CapBatts(List<CapFace>[] faces, ResolvedMaterial?[] looks, List<string> owners, List<string?> keys, IReadOnlyList<HatchPattern>? patterns, double scale)
    {
        var result = new Dictionary<(int Cap, int Face), List<HatchSegment>>();
        var bands = new List<(int Cap, int Face, object Group, List<IReadOnlyList<Vec2>> Loops, double Scale, bool Flip)>();
        for (var c = 0; c < looks.Length; c++)
        {
            if (looks[c] is not { Hatch: { } name } look || !BattHatch.Is(HatchLibrary.Find(name, patterns))) continue;
            var flip = BattHatch.FlipsAt(look.HatchAngle);
            for (var f = 0; f < faces[c].Count; f++)
            {
                var face = faces[c][f];
                var n = face.Normal;
                var u = Math.Abs(n.Z) < 0.9 ? Vec3.Cross(n, Vec3.UnitZ).Normalized() : new Vec3(1, 0, 0);
                var v = Math.Abs(n.Z) < 0.9 ? Vec3.Cross(u, n).Normalized() : Vec3.Cross(n, u).Normalized();
                var loops = face.Loops.Select(l => l.Select(p =>
                {
                    var on = face.At(p);
                    return new Vec2(Vec3.Dot(on, u), Vec3.Dot(on, v));
                }).ToList()).ToList<IReadOnlyList<Vec2>>();
                // Faces in one plane, of one seam key and one batt look, are hatched together.
                var key = (Math.Round(n.X, 4), Math.Round(n.Y, 4), Math.Round(n.Z, 4), Math.Round(Vec3.Dot(face.Origin, n), 4), keys[c] ?? "\0" + c, look.HatchScale, flip);
                bands.Add((c, f, key, loops, look.HatchScale, flip));
            }
        }
        foreach (var group in bands.GroupBy(x => x.Group))
        {
            var list = group.ToList();
            var segments = BattHatch.Segments(list.Select(x => new BattHatch.BattBand(x.Loops, null, x.Scale, x.Flip)).ToList(), MinBattBandMm * scale / 1000, SeamedUpTo,
                (a, b) => owners[list[a].Cap] != owners[list[b].Cap]);
            for (var i = 0; i < list.Count; i++) result[(list[i].Cap, list[i].Face)] = segments[i];
        }
        return result;
    }

    /// <summary>The angle of the longest edge of the largest loop, folded into (-90°, 90°], and where that edge starts.</summary>
    private static (double Angle, Vec2? Origin) AlongLayer(List<IReadOnlyList<Vec2>> loops)
    {
        // Folds the angle into (-90°, 90°]: an edge pointing along (0, -1) gives -90°, which
        // becomes 90°, and one along (-1, 0) gives 180°, which becomes 0°. With no loop of at
        // least two points, it returns angle 0 and no origin.
        IReadOnlyList<Vec2>? outer = null;
        var largest = -1.0;
        foreach (var loop in loops)
        {
            var area = Math.Abs(Polygon2.SignedArea(loop));
            if (area > largest) { largest = area; outer = loop; }
        }
        if (outer is null || outer.Count < 2) return (0, null);
        var at = 0;
        var longest = -1.0;
        for (var i = 0; i < outer.Count; i++)
        {
            var length = (outer[(i + 1) % outer.Count] - outer[i]).Length;
            if (length > longest) { longest = length; at = i; }
        }
        var edge = outer[(at + 1) % outer.Count] - outer[at];
        var angle = Math.Atan2(edge.Y, edge.X) * 180 / Math.PI;
        if (angle > 90.000000001 || angle <= -89.999999999) angle += angle > 0 ? -180 : 180;
        return (angle, outer[at]);
    }

    /// <summary>
    /// Drops every build and builds the whole model again. It emits every render, clears what has
    /// been sent so that every shared mesh goes out again, and releases memory only after emitting,
    /// so the full pass has its neighbours' geometry for seams.
    /// </summary>
    public Diff Snapshot()
    {
        ForgetAll();
        var es = _store.Entities.Where(e => ProducerOf(e) is not null).ToList();
        var built = BuildMany(es);
        var ids = new List<string>();
        for (var i = 0; i < es.Count; i++)
            if (built[i]?.Item is not null) ids.Add(es[i].Id);
        var grid = new BoxGrid(_built);
        var render = EmitMany(ids, grid, true);
        _meshesSent.Clear();
        MaintainMemory();
        return new Diff(++_version, true, _store.Entities.Select(Dto).ToList(), [], [], [], render, [], State(), _store.Relations.Select(Dto).ToList(), [], MeshesFor(render), []);
    }

    /// <summary>A diff cut into parts of at most <paramref name="max"/> nodes, renders and relations each; the first carries the removals.</summary>
    public IReadOnlyList<Diff> Parts(Diff d, int max)
    {
        // With 250 nodes, 40 renders and max 100, it makes three parts. Only the first keeps the
        // diff's version, reset flag, removals and meshes; the others get new versions, and all
        // carry the state.
        var longest = Math.Max(d.Nodes.Count, Math.Max(d.Render.Count, d.Relations.Count));
        if (max <= 0 || longest <= max) return [d];
        var parts = new List<Diff>();
        var k = 0;
        while (k * max < longest)
        {
            var first = k == 0;
            parts.Add(new Diff(first ? d.Version : ++_version, first && d.Reset, Page(d.Nodes), first ? d.RemovedNodes : [], first ? d.Edges : [], first ? d.RemovedEdges : [],
                Page(d.Render), first ? d.RenderRemoved : [], d.State, Page(d.Relations), first ? d.RemovedRelations : [], first ? d.Meshes : [], first ? d.MeshesRemoved : []));
            k++;
        }
        return parts;

        // Reads k at the time it is called, so each part takes its own page.
        List<T> Page<T>(IReadOnlyList<T> l) => l.Skip(k * max).Take(max).ToList();
    }

    /// <summary>
    /// Even an empty diff takes a new version and carries the current state.
    /// </summary>
    private Diff Empty() => new(++_version, false, [], [], [], [], [], [], State(), [], [], null, null);

    /// <summary>
    /// Any failure in building the diff is logged, and a full snapshot is sent instead, so the
    /// client never stays on a model that is out of date.
    /// </summary>
    private Diff DiffAfter(Transaction t)
    {
        try { return DiffOf(t); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[engine] The diff of „{t.Label}” failed; the whole project is sent instead: {ex}");
            return Snapshot();
        }
    }

    /// <summary>What one transaction changed: its nodes and relations, and the renders of what it
    /// touched, of every build that read something it changed, and of their seam neighbours.</summary>
    private Diff DiffOf(Transaction t)
    {
        // The read keys the edit moved: ids, classes, relations around an entity, place cells.
        var keys = new HashSet<string> { "class:*" };
        // "class:*" is always changed, so every build that read it is rebuilt after any edit.
        var nodes = new List<string>();
        var provisions = new List<Change<Entity>>();
        foreach (var c in t.Entities)
        {
            keys.Add(c.Id);
            nodes.Add(c.Id);
            foreach (var e in new[] { c.Before, c.After }.OfType<Entity>())
            {
                // Each entity before and after the edit changes its class, cut and layer-extent
                // keys. A class ending in "Type" also changes its occurrence's key, so
                // "IfcWallType" changes the key of "IfcWall".
                keys.Add(TrackingView.ClassKey(e.Class));
                keys.Add(TrackingView.CutKey(e.Class));
                keys.Add(LayerExtentReads.ReadKey(e.Class));
                if (e.Class.EndsWith("Type", StringComparison.Ordinal)) keys.Add(LayerExtentReads.ReadKey(e.Class[..^4]));
                if (PlaceCells.Moved(c.Before, c.After)) keys.UnionWith(PlaceCells.Of(e));
            }
            // Elements of classes cut by provisions are set aside, so the cells their boxes took
            // can be rebuilt once the new builds exist.
            if (new[] { c.Before, c.After }.OfType<Entity>().Any(e => _catalog.CutsByProvisions(e.Class))) provisions.Add(c);
        }
        foreach (var c in t.Relations)
        {
            keys.Add(c.Id);
            // Past the relation's own id come the entities whose relations it changed.
            foreach (var id in Transaction.Concerned(c).Skip(1))
            {
                keys.Add(TrackingView.RelationsKey(id));
                if (_store.Get(id) is not null) nodes.Add(id);
            }
        }
        // A provision element's boxes before the edit, while its old build is still here.
        var was = provisions.ToDictionary(c => c.Id, c => _built.GetValueOrDefault(c.Id)?.Bounds);
        var done = new HashSet<string>();
        var removed = new List<string>();
        var boxes = new List<(Vec3 Min, Vec3 Max)>();
        // First the edited elements and everything that read a changed key are built again, then
        // whatever read the provision cells. The shared done set keeps any element from being
        // built twice.
        Rebuild(t.Entities.Select(c => c.Id).Concat(ReadersOf(keys)));
        // A provision element declares the cells its geometry took before and takes now; one
        // without a box declares them all.
        var cells = new HashSet<string>();
        foreach (var c in provisions)
        {
            // The cells taken before come from the old box and the cells taken now from the new
            // one; an element without a box stands for every cell.
            if (c.Before is not null) cells.UnionWith(was[c.Id] is { } b ? Coordination.ProvisionCells.Of(b) : [Coordination.ProvisionCells.Any]);
            if (_store.Get(c.Id) is not null) cells.UnionWith(_built.GetValueOrDefault(c.Id)?.Bounds is { } a ? Coordination.ProvisionCells.Of(a) : [Coordination.ProvisionCells.Any]);
        }
        if (cells.Count > 0) Rebuild(ReadersOf(cells));

        // The grid is made after the rebuilds, so it holds the new boxes.
        var grid = new BoxGrid(_built);
        var emit = done.Where(id => _built.TryGetValue(id, out var b) && b.Item is not null).ToList();
        // Elements whose boxes meet an old or new box of a rebuilt element are emitted again
        // without being rebuilt, so their seam grooves follow the change.
        emit.AddRange(Neighbours(grid, boxes, done));
        var render = EmitMany(emit, grid);
        MaintainMemory();
        var relations = t.Relations.Select(c => c.Id).Distinct().ToList();
        return new Diff(++_version, false,
            nodes.Distinct().Select(_store.Get).OfType<Entity>().Select(Dto).ToList(),
            t.Entities.Select(c => c.Id).Distinct().Where(id => _store.Get(id) is null).ToList(), [], [],
            render, removed.Distinct().ToList(), State(),
            relations.Select(_store.GetRelation).OfType<Relation>().Select(Dto).ToList(),
            relations.Where(id => _store.GetRelation(id) is null).ToList(), MeshesFor(render), []);

        // The elements that read any of the keys, each listed once.
        List<string> ReadersOf(IEnumerable<string> read) =>
            [.. read.SelectMany(k => _readers.TryGetValue(k, out var r) ? r : []).Distinct()];

        // Builds each element anew once, keeping its replaced build for an undo, and notes the
        // boxes it took before and takes now, for the neighbours whose grooves meet it.
        void Rebuild(IEnumerable<string> ids)
        {
            // An element is handled once per diff. Its old build's box is noted and the build is
            // offered to the early band; an element that is gone, or no longer has a producer, is
            // forgotten and reported removed if it had a render.
            var es = new List<(Entity Entity, Built? Old)>();
            foreach (var id in ids)
            {
                if (!done.Add(id)) continue;
                var old = _built.GetValueOrDefault(id);
                if (old is not null)
                {
                    if (old.Bounds is { } b) boxes.Add(b);
                    KeepBuild(id, old);
                }
                if (_store.Get(id) is { } e && ProducerOf(e) is not null) es.Add((e, old));
                else if (old is not null)
                {
                    Forget(id);
                    if (old.HadItem) removed.Add(id);
                }
            }
            var built = BuildMany(es.Select(x => x.Entity).ToList());
            for (var i = 0; i < es.Count; i++)
            {
                if (built[i]?.Bounds is { } b) boxes.Add(b);
                // An element whose new build renders nothing, where the old one did, is reported
                // as removed.
                if (built[i]?.Item is null && es[i].Old?.HadItem == true) removed.Add(es[i].Entity.Id);
                Touch(built[i]?.Storey);
            }
        }
    }

    /// <summary>Build again the given-back builds among these elements.</summary>
    private void Rehydrate(IEnumerable<string> ids)
    {
        // Only builds marked released are built again; ids whose entity is gone are skipped.
        var es = ids.Where(id => _built.TryGetValue(id, out var b) && b.Released).Select(_store.Get).OfType<Entity>().ToList();
        if (es.Count > 0) BuildMany(es);
    }

    private DocState State() => new(_history.CanUndo, _history.CanRedo, _history.UndoLabel, _history.RedoLabel, _history.Dirty, Path, _store.EntityCount, _store.RelationCount);

    /// <summary>
    /// Body data, stored bodies, placement, IFC data and remarks are stripped from the attributes
    /// sent. Each module then adds its own properties, and a module that throws is skipped without
    /// affecting the others. A storey is not given a storey of its own.
    /// </summary>
    private NodeDto Dto(Entity e)
    {
        var attrs = e.CloneAttrs();
        attrs.Remove("body");
        attrs.Remove("solidBody");
        foreach (var key in StoredBodies.ExportOnly) attrs.Remove(key);
        attrs.Remove("bodyOf");
        attrs.Remove("xf");
        attrs.Remove("ifc");
        Cde.Remarks.Remarks.Strip(e, attrs);
        if (e.PredefinedType is not null) attrs["predefinedType"] = e.PredefinedType;
        if (ExternalBodies.IsOwned(e)) attrs["scriptOwned"] = true;
        foreach (var props in _catalog.All<INodeProps>())
        {
            // A module whose props fail leaves the node without them.
            try { props.Add(e, _store, attrs); }
            catch (Exception) { }
        }
        var module = _catalog.OwnerOf(e.Class);
        var storey = e.Class == "IfcBuildingStorey" ? null : Spatial.ShownOn(_store, e)?.Id;
        return new NodeDto(e.Id, e.Class, e.Name, Spatial.ParentOf(_store, e.Id)?.Id, 0, 0, attrs, module is not null || StoredBodies.Has(e), module, storey);
    }

    private static RelationDto Dto(Relation r) => new(r.Id, r.Class, r.Relating, r.Related);

    /// <summary>
    /// An element holding a stored body is drawn from that body, ahead of whatever geometry its
    /// class would produce.
    /// </summary>
    private GeometryProducer? ProducerOf(Entity e)
    {
        if (StoredBodies.Has(e)) return StoredBodies.ViewGeometry;
        return _catalog.Geometry(e.Class);
    }

    /// <summary>
    /// Builds one element and registers the build; an element with no producer returns null and
    /// nothing is registered.
    /// </summary>
    private Session.Built? Build(Entity e)
    {
        var built = Compute(e);
        return built is null ? null : Register(e, built);
    }

    /// <summary>Whether a batched build runs on <b>1 core</b>.</summary>
    public bool OneCore { get; set; }

    /// <summary>
    /// Computes the builds in parallel when there are enough of them, then registers them one after
    /// another on the calling thread, since the registers are plain dictionaries. Progress is
    /// reported about every 1%: for 1000 elements, every 10th build and the last.
    /// </summary>
    private Session.Built?[] BuildMany(IReadOnlyList<Entity> es)
    {
        var o = new Built?[es.Count];
        var done = 0;
        var step = Math.Max(1, es.Count / 100);
        if (OneCore || es.Count < ParallelFrom)
            for (var i = 0; i < es.Count; i++) { o[i] = Compute(es[i]); Tick(); }
        else
            Parallel.For(0, es.Count, i => { o[i] = Compute(es[i]); Tick(); });
        // Cutters cached during the batch are released once the batch is computed.
        _catalog.ForgetCutters();
        for (var i = 0; i < es.Count; i++) if (o[i] is { } b) o[i] = Register(es[i], b);
        return o;

        void Tick()
        {
            var n = Interlocked.Increment(ref done);
            if (Progress is not null && es.Count >= ParallelFrom && (n == es.Count || n % step == 0)) Progress("Building the model", n, es.Count);
        }
    }

    /// <summary>Render each element of <paramref name="ids"/>, in that order, with its seam-plane calls done in parallel where they are independent.</summary>
    private List<RenderItem> EmitMany(IReadOnlyList<string> ids, BoxGrid grid, bool whole = false)
    {
        // Released builds among these elements and their neighbours are built again first, so that
        // every seam neighbour has geometry.
        RehydrateAround(ids, grid);
        var slots = new RenderItem?[ids.Count];
        if (OneCore || ids.Count < ParallelFrom)
        {
            // Each thread has its own seam-key dictionary, because a plain Dictionary cannot be
            // shared between threads.
            var perKind = new Dictionary<string, string>();
            for (var i = 0; i < ids.Count; i++) slots[i] = Emitted(ids[i], perKind, grid);
        }
        else
            Parallel.For(0, ids.Count,
                () => new Dictionary<string, string>(),
                (i, _, perKind) => { slots[i] = Emitted(ids[i], perKind, grid); return perKind; },
                _ => { });
        // Trims the seam-plane cache after emitting, keeping only the sets asked for during this
        // pass, or clearing them all after a whole pass.
        TrimSeamPlanes(whole);
        return slots.OfType<RenderItem>().ToList();
    }

    /// <summary>
    /// The element's previous build is forgotten first, so its bytes and reads are not counted
    /// twice. If this build came out of the early band, it is removed from there too. Each read key
    /// then records the element as a reader.
    /// </summary>
    private Built Register(Entity e, Built built)
    {
        Forget(e.Id);
        TookBuild(e.Id, built);
        _built[e.Id] = built;
        _liveBytes += built.Bytes;
        foreach (var item in built.Reads)
        {
            if (!_readers.TryGetValue(item, out var set)) set = _readers[item] = [];
            set.Add(e.Id);
        }
        return built;
    }

    /// <summary>
    /// Makes an element's build. Returns null with no producer; on an undo or redo it returns a
    /// kept build that still holds; otherwise it runs the producer and the catalog's geometry
    /// filters through a TrackingView that records every read, then renders the result.
    /// </summary>
    private Built? Compute(Entity e)
    {
        var producer = ProducerOf(e);
        if (producer is null) return null;

        // On an undo or redo, a build kept from an earlier state serves when what it read is as it was then.
        if (_undoing && _earlierOf.Count > 0 && Remembered(e) is { } old) return old;

        Interlocked.Increment(ref _buildsMade);
        var track = new TrackingView(_store);
        // The element's own id is always a read, so any edit to it reaches this build through the
        // reverse index.
        track.Read.Add(e.Id);
        // The producer, its catalog filters and the drawing are inside one try: whatever throws, the element still gets
        // a render that carries the problem.
        ElementGeometry? geometry = null; RenderItem? item = null; var problems = new List<string>();
        bool reused;
        try
        {
            geometry = producer(e, track, _catalog);
            var declared = geometry?.Parts;
            if (geometry is not null)
                foreach (var filter in _catalog.All<IGeometryFilter>())
                    geometry = filter.Apply(e, geometry, track, _catalog) ?? geometry;
            // A filter that hands back a different part list has changed the body: it is no longer the pooled one.
            if (geometry?.Instance is not null && !ReferenceEquals(geometry.Parts, declared))
                geometry = geometry with { Instance = null };
            if (geometry is not null) item = Render(e, geometry, problems, track);
        }
        catch (Exception ex)
        {
            geometry = null;
            // Messages from model, invalid-operation and argument errors are shown bare; any other
            // error is shown with its type name in front.
            problems.Add(ex is ModelException or InvalidOperationException or ArgumentException ? ex.Message : ex.GetType().Name + ": " + ex.Message);
            item = Render(e, null, problems, track);
        }
        // A body still tied to a pooled instance after the filters is pinned, and gets no stamp.
        reused = geometry?.Instance is not null;
        var stored = new Built(geometry, track.Read, item, BoundsOf(geometry))
        { HasGeometry = geometry is not null, HadItem = item is not null, Fine = geometry?.FineShape ?? false, Maquette = geometry?.VegetationShape ?? false, Storey = item?.StoreyId,
          // A body taken from the project's pool is pinned: it is not given back to free memory.
          Pinned = reused, EntityVersion = e.Version,
          Bytes = Estimate(geometry, item, track.Read),
          // Two stamps, a sum and a product over the same reads (see StampOf).
          // Kept only while the early band takes anything, and not for a pooled body.
          Stamp = KeepsEarlier && !reused ? StampOf(track.Read) : null };
        return stored;
    }

    /// <summary>
    /// The union of the parts' boxes; null when no part has one, and such a build takes no place in
    /// the grid.
    /// </summary>
    private static (Vec3 Min, Vec3 Max)? BoundsOf(ElementGeometry? g)
    {
        (Vec3 Min, Vec3 Max)? box = null;
        foreach (var p in g?.Parts ?? [])
            if (p.Bounds() is var (pb, pe))
                box = box is { } old ? (new(Math.Min(old.Min.X, pb.X), Math.Min(old.Min.Y, pb.Y), Math.Min(old.Min.Z, pb.Z)), new(Math.Max(old.Max.X, pe.X), Math.Max(old.Max.Y, pe.Y), Math.Max(old.Max.Z, pe.Z))) : (pb, pe);
        return box;
    }

    /// <summary>
    /// Boxes count as overlapping when they touch or are less than the tolerance apart on every
    /// axis.
    /// </summary>
    private static bool Overlaps((Vec3 Min, Vec3 Max) a, (Vec3 Min, Vec3 Max) b, double tol = 0.001) =>
        a.Min.X <= b.Max.X + tol && b.Min.X <= a.Max.X + tol &&
        a.Min.Y <= b.Max.Y + tol && b.Min.Y <= a.Max.Y + tol &&
        a.Min.Z <= b.Max.Z + tol && b.Min.Z <= a.Max.Z + tol;

    /// <summary>
    /// Builds that rendered something and lie near any of the boxes, except those already handled.
    /// </summary>
    private static IEnumerable<string> Neighbours(BoxGrid grid, IReadOnlyList<(Vec3 Min, Vec3 Max)> boxes, ICollection<string> except) =>
        grid.Near(boxes).Where(n => n.Built.HadItem && !except.Contains(n.Id)).Select(n => n.Id);

    /// <summary>Whether an element takes part in the seam-plane grooves. A body the project keeps once is not one of them, nor a class in <see cref="Unseamed"/>.</summary>
    private static bool Seamed(Entity? e) => e is not null && !StoredBodies.Has(e) && !Unseamed.Contains(e.Class);

    /// <summary>The render of one element, with seam-plane grooves cut where its parts meet parts of its neighbours of the same seam key.</summary>
    /// <param name="perKind">The seam keys already worked out, shared by the calls on one thread.</param>
    private RenderItem? Emitted(string id, Dictionary<string, string> perKind, BoxGrid grid)
    {
        // Returns the render unchanged when the element has no geometry or box, when its render
        // parts do not match its geometry's parts one to one, or when it is not seamed. Grooves
        // are cut only on solid parts, and only against parts of seamed neighbours with the same
        // seam key whose boxes meet the part's box.
        if (!_built.TryGetValue(id, out var stored) || stored.Item is not { } item) return null;
        var geometry = stored.Geometry;
        var bounds = stored.Bounds;
        if (geometry is null || bounds is null || item.Parts is not { Count: > 0 } itemParts || itemParts.Count != geometry.Parts.Count) return item;
        if (!Seamed(_store.Get(id))) return item;
        var cls = _store.Get(id)?.Class ?? item.Type;
        var neighbours = new List<(Built Built, string Class)>();
        foreach (var (k, _) in grid.Near([bounds.Value]))
        {
            if (k == id || !_built.TryGetValue(k, out var n) || n.Geometry is null) continue;
            if (Seamed(_store.Get(k))) neighbours.Add((n, _store.Get(k)?.Class ?? n.Item?.Type ?? ""));
        }
        if (neighbours.Count == 0) return item;
        List<RenderPart>? parts = null;
        for (var i = 0; i < itemParts.Count; i++)
        {
            var part = geometry.Parts[i];
            // Mesh parts and parts over the face limit are never grooved; a part with no seam key
            // or no box is skipped.
            if (part.Mesh is not null || part.FaceCount > SeamedUpTo) continue;
            var key = Views.SeamKeyOf(_store, part.Material, cls, perKind);
            if (key is null) continue;
            if (part.Bounds() is not { } own) continue;
            var planes = new List<Zensaren.Geometry.Seams.Plane>();
            foreach (var (built, nClass) in neighbours)
                foreach (var p in built.Geometry!.Parts)
                {
                    if (p.Mesh is not null || p.FaceCount > SeamedUpTo || Views.SeamKeyOf(_store, p.Material, nClass, perKind) != key) continue;
                    if (p.Bounds() is not { } b || !Overlaps(own, b)) continue;
                    planes.AddRange(PlanesOf(p.Solid));
                }
            if (planes.Count == 0) continue;
            // The parts list is copied only on the first groove, so an element that gets none
            // shares its stored render.
            parts ??= [.. itemParts];
            parts[i] = itemParts[i] with { Edges = Seams.Flat(Seams.Edges(part.Solid, planes)) };
        }
        return parts is null ? item : item with { Parts = parts };
    }

    // Forget an element's build and what it read.
    private void Forget(string id)
    {
        // Does nothing for an element with no build. Otherwise it takes the build's bytes off the
        // live sum, fixes the released count, drops its solids' seam planes, and removes it from
        // every reader set, removing any set left empty.
        if (!_built.Remove(id, out var old)) return;
        _liveBytes -= old.Bytes;
        if (old.Released) _releasedCount--;
        foreach (var p in old.Geometry?.Parts ?? []) _planes.TryRemove(p.Solid, out _);
        foreach (var read in old.Reads)
            if (_readers.TryGetValue(read, out var set))
            {
                set.Remove(id);
                if (set.Count == 0) _readers.Remove(read);
            }
    }

    /// <summary>The mesh of a shared body, made once for all the elements that place it.</summary>
    private SharedMesh? MeshOf(SharedInstance inst, Entity e, IModelView read, Dictionary<string, IReadOnlyList<LayerBand>>? bands)
    {
        // A local instance is its own body and its own parts. A stored one needs a shared-body
        // record with a JSON body, or no mesh is made. The lock is needed because Compute may
        // render on several threads.
        if (inst.Local is { } local)
            lock (_meshes) return MeshOfLocked(inst.Body, local, local, e, read, bands);
        if (read.Get(inst.Body) is not { Class: "ZensarenSharedBody" } body || body.Attrs["body"] is not JsonObject json) return null;
        lock (_meshes) return MeshOfLocked(inst.Body, json, StoredBodies.SharedParts(body), e, read, bands);
    }

    /// <summary>The mesh for one shared body's parts: the body the record holds, or the instance's own parts for an unstored block.</summary>
    private SharedMesh? MeshOfLocked(string bodyId, object body, IReadOnlyList<GeometryPart> shared, Entity e, IModelView read, Dictionary<string, IReadOnlyList<LayerBand>>? bands)
    {
        // A mesh is reused only when it was made from the very same object; a different object,
        // even an equal one, makes the mesh anew.
        if (_meshes.TryGetValue(bodyId, out var existing) && existing.Props == (object)body) return existing.Mesh;
        var parts = new List<RenderPart>();
        (Vec3 Min, Vec3 Max)? b = null;
        foreach (var p in shared)
        {
            var m = p.Tessellate();
            parts.Add(new(p.Name, p.Color, m.Positions, m.Normals, m.Indices, m.Edges, p.Material, ViewStyles.HiddenBy(read, e.Id, p, bands), RenderLod.Of(m, p.LodKeepsEdges), p.Key));
            if (p.Bounds() is var (pb, pe)) b = b is { } old ? (new(Math.Min(old.Min.X, pb.X), Math.Min(old.Min.Y, pb.Y), Math.Min(old.Min.Z, pb.Z)), new(Math.Max(old.Max.X, pe.X), Math.Max(old.Max.Y, pe.Y), Math.Max(old.Max.Z, pe.Z))) : (pb, pe);
        }
        // A body whose parts have no boxes gets a box of zeros.
        var (bmin, bmax) = b ?? ((Vec3)Vec3.Zero, (Vec3)Vec3.Zero);
        var mesh = new SharedMesh(bodyId, parts, [(float)bmin.X, (float)bmin.Y, (float)bmin.Z, (float)bmax.X, (float)bmax.Y, (float)bmax.Z]);
        _meshes[bodyId] = (body, mesh);
        // Once made anew, a mesh is no longer counted as sent, so MeshesFor sends it out again.
        _meshesSent.Remove(bodyId);
        return mesh;
    }

    /// <summary>The meshes a set of renders uses that this connection has not been sent yet.</summary>
    private List<SharedMesh> MeshesFor(IEnumerable<RenderItem> render)
    {
        // Each shared mesh goes out once, the first time a render refers to it, and is then marked
        // as sent.
        var fresh = new List<SharedMesh>();
        foreach (var item in render)
            if (item.Instance is { } i && !_meshesSent.Contains(i.Mesh) && _meshes.TryGetValue(i.Mesh, out var m)) { fresh.Add(m.Mesh); _meshesSent.Add(i.Mesh); }
        return fresh;
    }

    /// <summary>Forget every shared mesh and what the client has been sent of them.</summary>
    private void ForgetMeshes() { lock (_meshes) { _meshes.Clear(); _meshesSent.Clear(); } }

    /// <summary>
    /// Drops every build, reader, seam plane, kept build, byte count and storey clock; shared
    /// meshes are left alone.
    /// </summary>
    private void ForgetAll() { _built.Clear(); _readers.Clear(); _planes.Clear(); ForgetEarlier(); _liveBytes = 0; _releasedCount = 0; _storeyUse.Clear(); }

    /// <summary>
    /// An element on a shared body gets a placement over the body's mesh, with no parts of its own.
    /// Any other element has each part tessellated. Both keep only the plan items of the first
    /// entourage mode, and both carry the problems and the geometry's diagnostics.
    /// </summary>
    private RenderItem Render(Entity e, ElementGeometry? g, List<string> problems, IModelView read)
    {
        var parts = new List<RenderPart>();
        var bands = new Dictionary<string, IReadOnlyList<LayerBand>>();  // the band sets the parts' layers name, one read per material
        if (g?.Instance is { } instance && MeshOf(instance, e, read, bands) is { } shared)
        {
            // A reused body is not tessellated again: the element keeps a placement over the body's mesh, written once project-wide.
            var plan = g.Plan?.Where(i => i.In(ViewStyles.EntourageModes[0])).Select(i => new PlanItemDto(i.Kind, i.Closed, [.. i.Points.SelectMany(v => new[] { v.X, v.Y })], null)).ToList() ?? [];
            return new(e.Id, e.Class, Spatial.ShownOn(_store, e)?.Id, _catalog.OwnerOf(e.Class) is not null || StoredBodies.Has(e), shared.Parts.FirstOrDefault()?.Color ?? "#c9ced6", [], [], [], [], plan, [], [.. problems, .. g.Diagnostics ?? []], [], new(instance.Body, instance.Xf.Select(v => (float)v).ToArray()));
        }
        foreach (var p in g?.Parts ?? [])
        {
            var m = p.Tessellate();
            parts.Add(new(p.Name, p.Color, m.Positions, m.Normals, m.Indices, m.Edges, p.Material, ViewStyles.HiddenBy(read, e.Id, p, bands), RenderLod.Of(m, p.LodKeepsEdges), p.Key));
        }
        // Plan details left at their defaults, 0 for the minimum and 2 for the maximum, are sent
        // as null.
        var plan2 = g?.Plan?.Where(i => i.In(ViewStyles.EntourageModes[0])).Select(i => new PlanItemDto(i.Kind, i.Closed, [.. i.Points.SelectMany(v => new[] { v.X, v.Y })], null, i.MinDetail != 0 ? i.MinDetail : null, i.MaxDetail != 2 ? i.MaxDetail : null, i.Style?.Pattern, i.Sub, i.Paper is { } pa ? new[] { pa.At.X, pa.At.Y, pa.Scale } : null)).ToList() ?? [];
        var snaps = g?.Snaps is { } s ? s.SelectMany(v => new[] { v.X, v.Y }).ToArray() : [];
        // The element's lines, as segments for the client to draw over the body.
        float[]? linesArr = null;
        if (g?.Lines is { } lines && lines.Count > 0)
        {
            var flat = new List<float>();
            // A polyline of n points becomes n - 1 segments of six floats each, so three points
            // give 12 floats; an element with no segments sends null.
            foreach (var l in lines)
                for (var i = 0; i + 1 < l.Count; i++)
                    flat.AddRange(new[] { (float)l[i].X, (float)l[i].Y, (float)l[i].Z, (float)l[i + 1].X, (float)l[i + 1].Y, (float)l[i + 1].Z });
            if (flat.Count > 0) linesArr = flat.ToArray();
        }
        return new(e.Id, e.Class, Spatial.ShownOn(_store, e)?.Id, _catalog.OwnerOf(e.Class) is not null || StoredBodies.Has(e), g?.LineColor ?? parts.FirstOrDefault()?.Color ?? "#c9ced6", [], [], [], [], plan2, snaps, [.. problems, .. g?.Diagnostics ?? []], parts, null, linesArr);
    }

    // ---- script steps ---------------------------------------------------------------------------

    /// <summary>The connection being served, for the step a script opens.</summary>
    public object? Connection { get; set; }

    /// <summary>
    /// The step belongs to the history; this session only records who owns it and how deep it is
    /// nested.
    /// </summary>
    public bool StepOpen => _history.StepOpen;

    /// <summary>
    /// True only while a step is open and its owner equals the given connection.
    /// </summary>
    public bool OwnsStep(object? connection) => _history.StepOpen && Equals(_stepOwner, connection);

    /// <summary>Open a step for the connection being served; true when it already owned one and this one is nested in it.</summary>
    public bool Begin(string? label)
    {
        // The owner's Begin nests inside the open step and only raises the depth. Any other call
        // is refused while a step is open, and then opens a new step labelled "Script" when no
        // label is given, cut to MaxBatchLabel characters.
        if (OwnsStep(Connection))
        {
            _stepDepth++;
            return true;
        }
        RefuseDuringStep(true);
        var name = string.IsNullOrWhiteSpace(label) ? "Script" : label.Trim();
        _history.Begin(name.Length > MaxBatchLabel ? name[..MaxBatchLabel] : name, Author);
        _stepOwner = Connection;
        _stepDepth = 0;
        return false;
    }

    /// <summary>
    /// A nested commit only lowers the depth. The outermost one releases the owner, commits the
    /// step's transaction and journals it; the returned diff is empty.
    /// </summary>
    public Diff Commit()
    {
        RefuseIfNotOwner();
        if (_stepDepth > 0)
        {
            _stepDepth--;
            return Empty();
        }
        _stepOwner = null;
        if (_history.Commit() is { } t) Emit("tx", t);
        return Empty();
    }

    /// <summary>
    /// A nested rollback only lowers the depth, and the step stays open; the outermost one rolls
    /// the whole step back.
    /// </summary>
    public Diff Rollback()
    {
        RefuseIfNotOwner();
        if (_stepDepth > 0)
        {
            _stepDepth--;
            return Empty();
        }
        return RollbackStep();
    }

    /// <summary>
    /// Rolls back the step of the given connection, at any depth; null when that connection owns no
    /// step.
    /// </summary>
    public Diff? RollbackFor(object? connection) => OwnsStep(connection) ? RollbackStep() : null;

    /// <summary>
    /// The owner and depth are cleared first, so the step counts as closed even when nothing is
    /// rolled back. A rollback that undoes something raises the counter, marks the ids and is
    /// diffed like an undo.
    /// </summary>
    private Diff RollbackStep()
    {
        _stepOwner = null;
        _stepDepth = 0;
        if (_history.Rollback() is not { } t) return Empty();
        Interlocked.Increment(ref _changes);
        Changed(t);
        return DiffAfterUndoing(t);
    }

    /// <summary>
    /// Refuses with NoStep when no step is open, and with ScriptEditing when the connection being
    /// served does not own it.
    /// </summary>
    private void RefuseIfNotOwner()
    {
        if (!_history.StepOpen) throw new CommandException(NoStep);
        if (!Equals(_stepOwner, Connection)) throw new CommandException(ScriptEditing);
    }

    /// <summary>
    /// Nothing is refused when no step is open. Another connection is always refused; the owner is
    /// refused only when ownerToo is set, and then gets a message naming its own step.
    /// </summary>
    public void RefuseDuringStep(bool ownerToo = false)
    {
        if (!_history.StepOpen) return;
        if (ownerToo || !Equals(_stepOwner, Connection))
            throw new CommandException(Equals(_stepOwner, Connection) ? "The script's step „" + _history.StepLabel + "” is open: that waits for it to end." : ScriptEditing);
    }

    // ---- nested types ---------------------------------------------------------------------------

    private sealed record Built(ElementGeometry? Geometry, HashSet<string> Reads, RenderItem? Item, (Vec3 Min, Vec3 Max)? Bounds)
    {
        public bool HasGeometry { get; init; }
        /// <summary>
        /// Whether the build rendered anything; Remembered and the removal checks in Rebuild use
        /// it.
        /// </summary>
        public bool HadItem { get; init; }
        public bool Fine { get; init; }
        public bool Maquette { get; init; }
        /// <summary>
        /// The storey the render was shown on; memory release groups builds by it.
        /// </summary>
        public string? Storey { get; init; }
        /// <summary>
        /// A released build keeps its reads and bounds but has lost its geometry and render until
        /// it is built again.
        /// </summary>
        public bool Released { get; init; }
        /// <summary>
        /// Pinned builds use a pooled body; they are neither released nor kept in the early band.
        /// </summary>
        public bool Pinned { get; init; }
        /// <summary>
        /// The element version the build was made from; Remembered reuses a build only when it
        /// matches the present one.
        /// </summary>
        public long EntityVersion { get; init; }
        /// <summary>
        /// Null when the early band was off or the body was pooled, and such a build is never kept.
        /// </summary>
        public (ulong Sum, ulong Product)? Stamp { get; init; }
        /// <summary>
        /// The estimate counted in _liveBytes and _earlierBytes; 0 once released.
        /// </summary>
        public long Bytes { get; init; }
    }

    /// <summary>
    /// Runs the given action when disposed; SeededIds uses it to restore the previous id generator.
    /// </summary>
    private sealed class Restore(Action back) : IDisposable
    {
        public void Dispose() => back();
    }

    /// <summary>
    /// Lets background work stamp the model it saw and queue an edit for TakeDeliveries to apply
    /// later.
    /// </summary>
    private sealed class DeliveriesOf(Session s) : IDeliveries
    {
        public DeliveryStamp Stamp()
        {
            // A stamp taken during an edit reads one past the counter, since Commit is about to
            // raise it, and it makes sure Commit does raise it.
            if (s._inEdit) s._stampedInEdit = true;
            return new DeliveryStamp(Interlocked.Read(ref s._changes) + (s._inEdit ? 1 : 0), s.Author);
        }

        /// <summary>
        /// The reads are copied into an array, so the caller's collection can change afterwards
        /// without affecting the staleness check; listeners are told that something is waiting.
        /// </summary>
        public void Deliver(string label, DeliveryStamp since, Action<ICommandContext> apply, IReadOnlyCollection<string>? reads = null)
        {
            ArgumentNullException.ThrowIfNull(apply);
            s._deliveries.Enqueue((label, since, apply, reads is null ? null : reads.ToArray()));
            s.DeliveryWaiting?.Invoke();
        }
    }

    /// <summary>The built elements' boxes in a grid over plan, for finding what lies near a box.</summary>
    private sealed class BoxGrid
    {
        /// <summary>
        /// A box spanning more cells than this goes into the large list instead of the grid.
        /// </summary>
        private const int MaxCells = 256;
        /// <summary>
        /// The cell size is twice the median plan size of the boxes, at least 0.05, and 1 when
        /// there are none. With sizes 0.2, 0.3 and 4 the median is 0.3, so cells are 0.6 across.
        /// </summary>
        private readonly double _cell;
        private readonly List<(string Id, Built Built, (Vec3 Min, Vec3 Max) Box)> _items = [];
        private readonly Dictionary<(int, int), List<int>> _cells = [];
        /// <summary>
        /// Indexes of boxes too large or too far out for the grid; every query checks them.
        /// </summary>
        private readonly List<int> _large = [];

        /// <summary>
        /// Only builds with bounds are placed; each box is listed in every cell its plan extent
        /// covers, widened by the same 0.001 margin that Overlaps uses.
        /// </summary>
        public BoxGrid(IEnumerable<KeyValuePair<string, Built>> built)
        {
            foreach (var (id, b) in built)
                if (b.Bounds is { } box) _items.Add((id, b, box));
            var sizes = _items.Select(i => Math.Max(i.Box.Max.X - i.Box.Min.X, i.Box.Max.Y - i.Box.Min.Y)).Where(double.IsFinite).Order().ToList();
            _cell = sizes.Count == 0 ? 1 : Math.Max(2 * sizes[sizes.Count / 2], 0.05);
            for (var k = 0; k < _items.Count; k++)
            {
                if (Range(_items[k].Box) is not { } r)
                {
                    _large.Add(k);
                    continue;
                }
                for (var x = r.X0; x <= r.X1; x++)
                    for (var y = r.Y0; y <= r.Y1; y++)
                        (_cells.TryGetValue((x, y), out var list) ? list : _cells[(x, y)] = []).Add(k);
            }
        }

        /// <summary>The cells a box covers, or null when it covers too many to list.</summary>
        private (int X0, int Y0, int X1, int Y1)? Range((Vec3 Min, Vec3 Max) b)
        {
            var x0 = Math.Floor((b.Min.X - 0.001) / _cell);
            var y0 = Math.Floor((b.Min.Y - 0.001) / _cell);
            var x1 = Math.Floor((b.Max.X + 0.001) / _cell);
            var y1 = Math.Floor((b.Max.Y + 0.001) / _cell);
            // With cells of 0.6, a box spanning 0 to 10 on X and Y covers cells -1 through 16 on
            // each axis, 18 × 18 = 324 cells, which is over the limit, so it counts as large.
            // Boxes whose cell numbers would not fit an int also count as large.
            if (!double.IsFinite(x0 + y0 + x1 + y1) || Math.Abs(x0) > 1e9 || Math.Abs(y0) > 1e9 || Math.Abs(x1) > 1e9 || Math.Abs(y1) > 1e9) return null;
            if ((x1 - x0 + 1) * (y1 - y0 + 1) > MaxCells) return null;
            return ((int)x0, (int)y0, (int)x1, (int)y1);
        }

        /// <summary>
        /// A query box too large for the grid is tested against every item; otherwise it is tested
        /// against the large items and the items in its cells. Results come in the order the grid
        /// received the builds, each once.
        /// </summary>
        public IEnumerable<(string Id, Built Built)> Near(IReadOnlyList<(Vec3 Min, Vec3 Max)> boxes)
        {
            if (boxes.Count == 0) return [];
            var found = new HashSet<int>();
            foreach (var box in boxes)
            {
                if (Range(box) is not { } r)
                {
                    for (var k = 0; k < _items.Count; k++) Take(k, box);
                    continue;
                }
                foreach (var k in _large) Take(k, box);
                for (var x = r.X0; x <= r.X1; x++)
                    for (var y = r.Y0; y <= r.Y1; y++)
                        if (_cells.TryGetValue((x, y), out var list))
                            foreach (var k in list) Take(k, box);
            }
            return found.Order().Select(k => (_items[k].Id, _items[k].Built));

            void Take(int index, (Vec3 Min, Vec3 Max) near)
            {
                // A cell hit is only a candidate; the real box test decides, and the set keeps any
                // item from being listed twice.
                if (!found.Contains(index) && Overlaps(near, _items[index].Box)) found.Add(index);
            }
        }
    }

    /// <summary>The catalog's services with one more put in front of them.</summary>
    private sealed class ServicesWith(IServices inner, object extra) : IServices
    {
        /// <summary>
        /// The extra service is returned first when it is of the type asked for, ahead of the
        /// catalog's own.
        /// </summary>
        public T? Get<T>() where T : class => extra as T ?? inner.Get<T>();

        /// <summary>
        /// The extra service comes first in the list when it is of the type asked for.
        /// </summary>
        public IReadOnlyList<T> All<T>() where T : class => extra is T own ? [own, .. inner.All<T>()] : inner.All<T>();
    }

    /// <summary>
    /// A read-only view of the session handed to commands and queries. Its geometry calls go
    /// through the session, so they build and release as the session does.
    /// </summary>
    private sealed class QueryContext(Session s) : IQueryContext
    {
        public IModelView Model => s._store;
        public IServices Services => s._catalog;
        public ElementGeometry? Geometry(string entityId) => s.Geometry(entityId);
        public ElementGeometry? FineGeometry(string entityId) => s.FineGeometry(entityId);
        public ElementGeometry? MaquetteGeometry(string entityId) => s.MaquetteGeometry(entityId);

        public string? Title
        {
            get
            {
                // The last path segment without its extension, splitting on either kind of slash,
                // so "a/b/Tower.x" gives "Tower"; null when no path is set.
                if (s.Path is not { Length: > 0 } path) return null;
                var segments = path.Replace('\\', '/').Split('/');
                return System.IO.Path.GetFileNameWithoutExtension(segments[^1]);
            }
        }

        public IReadOnlyList<string> DependentsOf(string id) => s.DependentsOf(id);
        public IReadOnlyList<string> DependenciesOf(string id) => s.DependenciesOf(id);
        public IReadOnlyList<QuantitySet> Quantities(string id) => s.Quantities(id);
        public ClassDescriptor? Describe(string ifcClass) => s._catalog.Class(ifcClass);
        public IDeliveries Deliveries => s.Deliveries;
        public IReferenceFiles ReferenceFiles => s.ReferenceFiles;
        public ICopyState CopyState => s.CopyState;
        public Action<string, int, int>? Progress => s.Progress;
        public CancellationToken Cancellation => s.Cancellation;
        public void Warn(string message) => s.Warn(message);
    }
}
