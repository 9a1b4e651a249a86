/*
 * Wraps a model view and records in Read a key for each read it passes through. Reads by id record
 * the id, class reads record class: plus the class, whole-model reads record class:*, and relation
 * reads record rel: plus the id. Order and Revision are passed through without recording.
 */
using Zensaren.Model;
using System.Linq;

namespace Zensaren.Platform;

/// <summary>Passes reads through to the inner view and records the keys that were read.</summary>
internal sealed class TrackingView(IModelView inner) : IModelView
{
    public readonly HashSet<string> Read = new();

    public IModelView Inner => inner;
    public static string ClassKey(string ifcClass) => "class:" + ifcClass;
    public static string RelationsKey(string id) => "rel:" + id;
    public Entity? Get(string id) { Read.Add(id); return inner.Get(id); }
    public Relation? GetRelation(string id) { Read.Add(id); return inner.GetRelation(id); }
    /// <summary>
    /// Entities and Relations both record the same class:* key.
    /// </summary>
    public IEnumerable<Entity> Entities { get { Read.Add("class:*"); return inner.Entities; } }
    public IEnumerable<Relation> Relations { get { Read.Add("class:*"); return inner.Relations; } }
    public IEnumerable<Entity> OfClass(string @class) { Read.Add(ClassKey(@class)); return inner.OfClass(@class); }
    /// <summary>
    /// Records the caller's key instead of the class key, for example one made by CutKey, yet
    /// returns the same entities as OfClass.
    /// </summary>
    public IEnumerable<Entity> OfClassUnder(string @class, string key) { Read.Add(key); return inner.OfClass(@class); }
    public static string CutKey(string ifcClass) => "cut:" + ifcClass;
    public IEnumerable<Relation> RelationsOf(string id, string? relationClass = null) { Read.Add(RelationsKey(id)); return inner.RelationsOf(id, relationClass); }
    /// <summary>
    /// RelatedBy records the same rel: key as RelationsOf, so either read marks the same
    /// dependency.
    /// </summary>
    public IEnumerable<Relation> RelatedBy(string id, string? relationClass = null) { Read.Add(RelationsKey(id)); return inner.RelatedBy(id, relationClass); }
    public int Order(string id) => inner.Order(id);
    public long Revision => inner.Revision;
}
