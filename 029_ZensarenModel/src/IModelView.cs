namespace Zensaren.Model;

/// <summary>
/// Read-only access to the entity model.  The view commands (explorer, inspector,
/// chart, BOM) consume this interface rather than IfcProject, so a view never
/// carries a copy of the structure it displays.
/// </summary>
public interface IModelView
{
    Entity Get(string id);
    Relation GetRelation(string id);
    IEnumerable<Entity> Entities { get; }
    IEnumerable<Relation> Relations { get; }

    /// <summary>Entities of one class, in model order.  In the index-backed
    /// store this is the class index rather than a filter over every entity.
    /// Views should prefer it over Entities.Where(e => e.Class == c).</summary>
    IEnumerable<Entity> OfClass(string @class);

    /// <summary>Relations touching this entity, on either side, in model order,
    /// optionally of one relation class.</summary>
    IEnumerable<Relation> RelationsOf(string id, string? relationClass = null);

    /// <summary>Position of the entity in model order, for views that group
    /// children (explorer, chart).</summary>
    int Order(string id);

    /// <summary>Any consistent order, model order is not required — for callers
    /// that only compare ids for equality.  In the index store this is the
    /// store's own (unsorted) dictionary rather than a sort by model order.</summary>
    IEnumerable<Entity> AnyOrder => Entities;

    /// <summary>Relations that list this entity on their related side, optionally
    /// of one relation class.  The index store answers this from its own index
    /// rather than filtering RelationsOf.</summary>
    IEnumerable<Relation> RelatedBy(string id, string? relationClass = null) =>
        RelationsOf(id, relationClass).Where(r => RelatedSets.Has(r, id));

    long Revision { get; }
}

/// <summary>Membership in a relation's related set: a straight Contains below
/// 32 items, a shared built-once set above.</summary>
public static class RelatedSets
{
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Relation, HashSet<string>> _sets = new();

    public static bool Has(Relation r, string id) =>
        r.Related.Count >= 32
            ? _sets.GetValue(r, x => [.. x.Related]).Contains(id)
            : System.Linq.Enumerable.Contains(r.Related, id);
}

/// <summary>The extension's shape.  A view that walks relations through these
/// helpers runs unchanged in any implementation of IModelView — the method is
/// written once.</summary>
public static class ModelViewExtensions
{
    /// <summary>The first existing relating entity of a relation of the given class
    /// that lists this entity as related — IfcRelDefinesByProperties,
    /// IfcRelAssociatesMaterial, IfcRelVoidsElement.  Saves the FirstOrDefault +
    /// inspect idiom at every view that asks "does this have a property set /
    /// material / void".</summary>
    public static Entity? RelatingOf(this IModelView m, string id, string relationClass) =>
        m.RelatedBy(id, relationClass).Select(r => m.Get(r.Relating)).FirstOrDefault(e => e != null);

    /// <summary>Entities this one relates through the class's relations,
    /// i.e. the related side of every such relation whose relating side is id.</summary>
    public static IEnumerable<Entity> RelatedOf(this IModelView m, string id, string relationClass) =>
        m.RelationsOf(id, relationClass).Where(r => r.Relating == id)
            .SelectMany(r => r.Related)
            .Select(m.Get)
            .OfType<Entity>();

    /// <summary>The first relation of the given class that lists this entity as
    /// related — for the views that render a relation rather than its target.</summary>
    public static Relation? RelationRelating(this IModelView m, string id, string relationClass) =>
        m.RelatedBy(id, relationClass).FirstOrDefault();
}

public sealed class ModelStore : IModelView
{
    readonly Dictionary<string, Entity> _entities = [];
    readonly Dictionary<string, Relation> _relations = [];
    readonly Dictionary<string, int> _order = [];
    int _next;
    /// <summary>Bumped by every write; a memo key for caches derived from the store.
    /// </summary>
    public long Revision { get; private set; }
    readonly Dictionary<string, HashSet<string>> _byClass = [];
    readonly Dictionary<string, HashSet<string>> _touching = [];
    readonly Dictionary<string, HashSet<string>> _relatedIn = [];
    /// <summary>Per-class stamp: sums of Mix(entity.Version) and Mix2(entity.Version)
    /// over every entity of the class; also holds the per-cell stamps.</summary>
    readonly Dictionary<string, (ulong, ulong)> _classStamp = [];
    /// <summary>For entities given a spatial extent (PlaceCells.Of), the set of
    /// occupied cells -> members.</summary>
    readonly Dictionary<string, HashSet<string>> _inCell = [];

    public Entity? Get(string id) => _entities.GetValueOrDefault(id);
    public Relation? GetRelation(string id) => _relations.GetValueOrDefault(id);

    /// <summary>Change stamp for a read key: "rel:" (relations around an entity),
    /// "extents:" (a class and its type class), "class:" / "cut:" (a class),
    /// a cell key, or a plain entity or relation id.  Null for "class:*" and for
    /// unrecognised colon keys; (0, 0) for an id absent from the store.</summary>
    public (ulong, ulong)? ReadStamp(string key)
    {
        // A relation's stamp sums Mix and Mix2 of its version over each relation touching the id,
        // so adding, replacing or removing any one of them moves both halves of the pair.
        if (key.StartsWith("rel:", StringComparison.Ordinal))
        {
            var id = key[4..];
            ulong x = 7, y = 7, n = 0;
            if (_touching.TryGetValue(id, out var t))
                foreach (var rid in t)
                {
                    var v = VersionOf(_relations[rid]);
                    x += Mix(v); y += Mix2(v); n++;
                }
            if (_relatedIn.TryGetValue(id, out var r))
                foreach (var rid in r)
                {
                    // Related-side membership in its own half, apart from touching.
                    var v = VersionOf(_relations[rid]) + 0x4000_0000_0000_0000;
                    x += Mix(v); y += Mix2(v); n++;
                }
            // Count folded into the stamp.
            return (x, y + n);
        }
        if (key.StartsWith("extents:", StringComparison.Ordinal))
        {
            // The class's stamp combined with that of its type class.
            var c = key[8..];
            // A missing class or type class adds (0, 0), so the stamp still changes when that
            // class gains its first member.
            var (cx, cy) = _classStamp.GetValueOrDefault(c);
            var (tx, ty) = _classStamp.GetValueOrDefault(c + "Type");
            return (cx + Mix(tx), cy + Mix2(ty));
        }
        if (key.StartsWith("class:", StringComparison.Ordinal) ||
            key.StartsWith("cut:", StringComparison.Ordinal))
            return key == "class:*" ? null : _classStamp.GetValueOrDefault(key[(key.IndexOf(':') + 1)..]);
        // Cell stamps share _classStamp with class stamps, so a cell key must never equal a class
        // name.
        if (PlaceCells.IsKey(key))
            return _classStamp.GetValueOrDefault(key);
        // An unrecognised colon key has no stamp: a plain entity id has no colon.
        if (key.Contains(':'))
            return null;
        if (_entities.TryGetValue(key, out var e))
            return ((ulong)e.Version, Mix2((ulong)e.Version));
        if (_relations.TryGetValue(key, out var rr))
        {
            // The same offset keeps relation versions apart from entity versions, which come from
            // their own counter and may take the same small numbers.
            var v = VersionOf(rr) + 0x4000_0000_0000_0000; // relation ids in their own half
            return (v, Mix2(v));
        }
        // Returning (0, 0) rather than null lets a caller record that the id was absent and notice
        // when it later appears.
        return (0, 0); // an element absent here is an observed absence, not a miss
    }

    // Per-relation version, assigned once on first read from a process-wide counter.
    static ulong VersionOf(Relation r) =>
        (ulong)(long)_relationVersions.GetValue(r, _ => Interlocked.Increment(ref _relationVersion));
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Relation, object> _relationVersions = new();
    static long _relationVersion;
    static int _entityVersion;

    /// <summary>Splitmix64 finalizer: scatters a value over the whole u64 space.</summary>
    public static ulong Mix(ulong v) { unchecked { v += 0x9E3779B97F4A7C15UL; v = (v ^ (v >> 30)) * 0xBF58476D1CE4E5B9UL; v = (v ^ (v >> 27)) * 0x94D049BB133111EBUL; return v ^ (v >> 31); } }

    /// <summary>A second scatter, independent of Mix: the stamps fold the pair
    /// (Mix, Mix2) so that a false stability needs both to collide.</summary>
    public static ulong Mix2(ulong v) { unchecked { return Mix(v ^ 0xD6E8FEB86659FD93UL) * 18397679294719823053UL + 0x2545F4914F6CDD1DUL; } }

    /// <summary>Whether any entity of the class exists at all — an O(1) probe in
    /// the index-backed store.</summary>
    public bool HasClass(string @class) => _byClass.TryGetValue(@class, out var s) && s.Count > 0;

    /// <summary>Exact count of a class's members.</summary>
    public int CountOf(string @class) => _byClass.TryGetValue(@class, out var s) ? s.Count : 0;
    public int RelationCount => _relations.Count;

    public IEnumerable<Entity> Entities =>
        _entities.Values.OrderBy(e => _order[e.Id]);
    public IEnumerable<Entity> AnyOrder => _entities.Values;

    public IEnumerable<Relation> Relations =>
        _relations.Values.OrderBy(r => _order[r.Id]);

    public int EntityCount => _entities.Count;

    /// <summary>Folds the entity's version into its class stamp (sign +1 adds,
    /// -1 removes) and its position hash into each cell it occupies, keeping the
    /// cell membership in step.</summary>
    void Stamp(string cls, Entity e, int sign)
    {
        var (x, y) = _classStamp.GetValueOrDefault(cls);
        var d = Mix((ulong)e.Version);
        // Subtraction is done as unsigned wrap-around addition, so a -1 stamp exactly undoes an
        // earlier +1 for the same version, whatever order entities arrive in.
        x += sign > 0 ? d : 0 - d;
        var dH = Mix2((ulong)e.Version);
        y += sign > 0 ? dH : 0 - dH;
        _classStamp[cls] = (x, y);
        ulong? key = null;
        foreach (var cell in PlaceCells.Of(e))
        {
            // The position hash is computed lazily, only when the entity occupies at least one
            // cell.
            key ??= PlaceCells.Hash(e);
            var (ax, w) = _classStamp.GetValueOrDefault(cell);
            var dk = Mix(key.Value);
            var dw = Mix2(key.Value);
            if (!_inCell.TryGetValue(cell, out var m)) _inCell[cell] = m = [];
            if (sign > 0)
            {
                _classStamp[cell] = (ax + dk, w + dw);
                m.Add(e.Id);
            }
            else
            {
                m.Remove(e.Id);
                // An emptied cell drops both its member set and its stamp, so a cell with no
                // members reads as absent rather than as a leftover non-zero sum.
                if (m.Count == 0) { _inCell.Remove(cell); _classStamp.Remove(cell); }
                else _classStamp[cell] = (ax - dk, w - dw);
            }
        }
    }

    /// <summary>The level-membership primitive: entities whose position rides the
    /// cell.  Empty for a cell no entity occupies.</summary>
    public IReadOnlyCollection<string> InCell(string cell) => _inCell.TryGetValue(cell, out var c) ? c : [];

    public IEnumerable<Entity> OfClass(string @class) =>
        _byClass.TryGetValue(@class, out var ids)
            ? ids.Select(id => _entities[id]).OrderBy(e => _order[e.Id])
            : [];

    public IEnumerable<Relation> RelationsOf(string id, string? relationClass = null) =>
        _touching.TryGetValue(id, out var rs)
            ? rs.Select(r => _relations[r])
                .Where(r => relationClass == null || r.Class == relationClass)
                .OrderBy(r => _order[r.Id])
            : [];

    public IEnumerable<Relation> RelatedBy(string id, string? relationClass = null) =>
        _relatedIn.TryGetValue(id, out var rs)
            ? rs.Select(r => _relations[r])
                .Where(r => relationClass == null || r.Class == relationClass)
                .OrderBy(r => _order[r.Id])
            : [];
    /// <summary>Model order of the id; int.MaxValue for an id not in the store.</summary>
    public int Order(string id) => _order.GetValueOrDefault(id, int.MaxValue);

    internal int? OrderOf(string id) => _order.TryGetValue(id, out var o) ? o : null;

    internal void Put(Entity e, int? order = null)
    {
        // An instance gets its version when first stored and keeps it, so one put back by undo
        // stamps as it did before, and a new instance (a replacement) stamps anew.
        if (e.Version == 0) e.Version = Interlocked.Increment(ref _entityVersion);
        // The old entity is unstamped under its own class and cells before the new one is stamped,
        // because a replacement may change class or position.
        if (_entities.TryGetValue(e.Id, out var old))
        {
            _byClass[old.Class].Remove(e.Id);
            Stamp(old.Class, old, -1);
        }
        _entities[e.Id] = e;
        Stamp(e.Class, e, +1);
        // Place keeps an existing model position when order is null, so a replaced entity keeps
        // its place.
        Place(e.Id, order);
        (_byClass.TryGetValue(e.Class, out var set) ? set : _byClass[e.Class] = []).Add(e.Id);
        Revision++;
    }

    internal void Delete(string id)
    {
        if (!_entities.Remove(id, out var e)) return;
        // The entity's _touching and _relatedIn entries are left alone because those indexes
        // belong to relations.
        Stamp(e.Class, e, -1);
        _byClass[e.Class].Remove(id);
        _order.Remove(id);
        Revision++;
    }

    internal void Put(Relation r, int? order = null)
    {
        // The old relation is unindexed first, so ids it no longer lists do not keep stale
        // entries.
        if (_relations.TryGetValue(r.Id, out var old)) Unindex(old);
        _relations[r.Id] = r;
        Place(r.Id, order);
        // The relating id is included here but not in _relatedIn: _touching covers both sides and
        // _relatedIn covers the related side only.
        foreach (var e in r.Related.Prepend(r.Relating))
            (_touching.TryGetValue(e, out var s) ? s : _touching[e] = []).Add(r.Id);
        foreach (var e in r.Related)
            (_relatedIn.TryGetValue(e, out var s) ? s : _relatedIn[e] = []).Add(r.Id);
        Revision++;
    }

    internal void DeleteRelation(string id)
    {
        if (!_relations.Remove(id, out var r)) return;
        Unindex(r);
        _order.Remove(id);
        Revision++;
    }

    void Unindex(Relation r)
    {
        foreach (var e in r.Related.Prepend(r.Relating))
            if (_touching.TryGetValue(e, out var s))
            {
                s.Remove(r.Id);
                // Empty sets are removed, so TryGetValue misses mean "no relations" and the index
                // does not grow with dead ids.
                if (s.Count == 0) _touching.Remove(e);
            }
        foreach (var e in r.Related)
            if (_relatedIn.TryGetValue(e, out var s))
            {
                s.Remove(r.Id);
                if (s.Count == 0) _relatedIn.Remove(e);
            }
    }

    void Place(string id, int? order)
    {
        // An explicit order moves _next past it, so later default positions never reuse an
        // explicitly taken one; for example, order 10 makes the next default 11.
        if (order != null) { _order[id] = order.Value; _next = Math.Max(_next, order.Value + 1); }
        else if (!_order.ContainsKey(id)) _order[id] = _next++;
    }

    internal void Clear()
    {
        _entities.Clear(); _relations.Clear(); _order.Clear();
        // Revision is bumped rather than reset, so memo keys taken before Clear cannot match the
        // cleared store.
        _byClass.Clear(); _touching.Clear(); _relatedIn.Clear(); _classStamp.Clear(); _inCell.Clear(); _next = 0;
        Revision++;
    }
}
