/*
 * Shows an inner view with some entities replaced or added and some ids hidden, leaving the inner
 * view untouched. Relations, relation lookups and Revision pass straight to the inner view; only
 * entity reads are changed.
 */
using Zensaren.Model;
using System.Linq;

namespace Zensaren.Platform;

/// <summary>A model view with some entities put over the inner model and some removed from it.</summary>
public sealed class OverlayModel(IModelView inner, IEnumerable<Entity> put, IEnumerable<string>? gone = null) : IModelView
{
    /// <summary>
    /// ToDictionary throws if two put entities share an id.
    /// </summary>
    private readonly Dictionary<string, Entity> over = put.ToDictionary(e => e.Id);
    private readonly HashSet<string> removed = new(gone ?? Array.Empty<string>());

    public Entity? Get(string id) =>
        removed.Contains(id) ? null : over.TryGetValue(id, out var e) ? e : inner.Get(id);
    public Relation? GetRelation(string id) => inner.GetRelation(id);
    /// <summary>
    /// Inner entities keep their inner order with replacements swapped in; put entities with no
    /// inner counterpart are appended after them.
    /// </summary>
    public IEnumerable<Entity> Entities =>
        inner.Entities.Where(e => !removed.Contains(e.Id))
            .Select(e => over.TryGetValue(e.Id, out var o) ? o : e)
            .Concat(over.Values.Where(e => inner.Get(e.Id) is null));
    public IEnumerable<Relation> Relations => inner.Relations;
    /// <summary>
    /// A put entity whose class changed leaves its old class list through the Class filter and
    /// joins the new one through the Concat, because there the inner entity has another class.
    /// </summary>
    public IEnumerable<Entity> OfClass(string @class) =>
        inner.OfClass(@class).Where(e => !removed.Contains(e.Id))
            .Select(e => over.TryGetValue(e.Id, out var o) ? o : e)
            .Where(e => e.Class == @class)
            .Concat(over.Values.Where(e => e.Class == @class
                && (inner.Get(e.Id) is not { } i || (i.Class != @class && !removed.Contains(e.Id)))));
    public IEnumerable<Relation> RelationsOf(string id, string? relationClass = null) => inner.RelationsOf(id, relationClass);
    public IEnumerable<Relation> RelatedBy(string id, string? relationClass = null) => inner.RelatedBy(id, relationClass);
    /// <summary>
    /// Only entities absent from the inner view sort last; replacements keep their inner position.
    /// </summary>
    public int Order(string id) =>
        !over.ContainsKey(id) || inner.Get(id) is not null ? inner.Order(id) : int.MaxValue;
    public long Revision => inner.Revision;
}
