/*
 * A fixed model view built once from entity and relation lists, with every lookup table filled in
 * the constructor. Entities keep their given order and relations follow, sharing one order
 * counter. Revision is always 0.
 */
using Zensaren.Model;
using System.Linq;

namespace Zensaren.Platform;

public sealed class ModelSnapshot : IModelView
{
    private readonly Dictionary<string, Entity> _entities = new();
    private readonly Dictionary<string, Relation> _relations = new();
    /// <summary>
    /// Entities take positions 0 to n-1 and relations n onward: two entities and one relation give
    /// 0, 1 and 2.
    /// </summary>
    private readonly Dictionary<string, int> _order = new();
    private readonly Dictionary<string, List<Entity>> _byClass = new();
    /// <summary>
    /// Keyed by every id a relation touches, its relating id and each related id.
    /// </summary>
    private readonly Dictionary<string, List<Relation>> _touching = new();
    private readonly List<Entity> _list;
    private readonly List<Relation> _rels;

    public ModelSnapshot(IEnumerable<Entity> entities, IEnumerable<Relation> relations)
    {
        _list = entities.ToList();
        _rels = relations.ToList();
        int i = 0;
        // A repeated entity id overwrites the id lookup and order, but both copies stay in _list
        // and _byClass.
        foreach (var e in _list) { _entities[e.Id] = e; _order[e.Id] = i++; (_byClass.TryGetValue(e.Class, out var list) ? list : _byClass[e.Class] = new()).Add(e); }
        foreach (var r in _rels)
        {
            _relations[r.Id] = r; _order[r.Id] = i++;
            // Distinct keeps a relation from being listed twice under an id that is both relating
            // and related.
            foreach (var p in new[] { r.Relating }.Concat(r.Related).Distinct()) (_touching.TryGetValue(p, out var rs) ? rs : _touching[p] = new()).Add(r);
        }
    }
    public Entity? Get(string id) => _entities.GetValueOrDefault(id);
    public Relation? GetRelation(string id) => _relations.GetValueOrDefault(id);
    public IEnumerable<Entity> Entities => _list;
    public IEnumerable<Relation> Relations => _rels;
    /// <summary>
    /// An unknown class gives an empty list, not null.
    /// </summary>
    public IEnumerable<Entity> OfClass(string @class) => _byClass.GetValueOrDefault(@class) ?? new List<Entity>();
    public IEnumerable<Relation> RelationsOf(string id, string? relationClass = null) =>
        _touching.GetValueOrDefault(id) is { } r ? r.Where(r => relationClass is null || r.Class == relationClass) : Array.Empty<Relation>();
    /// <summary>
    /// Ids not in the snapshot sort last, at int.MaxValue.
    /// </summary>
    public int Order(string id) => _order.GetValueOrDefault(id, int.MaxValue);
    public long Revision => 0;
}
