using System.Text.Json.Nodes;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

using M = Zensaren.Model;

namespace Zensaren.Drafting;

/// <summary>Gives a tag saved without a <c>hold</c> one, held against its element as the loaded
/// project places it; tags that already hold, or for which no hold results, are left as they are.</summary>
public sealed class TagHoldUpgrade : IProjectUpgrade
{
    public (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        // Nothing is rebuilt unless some tag with an element lacks a hold; the inputs are returned
        // as they are.
        if (!entities.Any(e => TagHold.IsTag(e) && e.Attrs["hold"] == null && e.Str("element") != null)) return (entities, relations);
        var store = new ModelStore();
        // A scratch store is filled with the loaded entities and relations so Hold can look up
        // each tag's element.
        new History(store).Execute("Open", e => { foreach (var x in entities) e.Add(x); foreach (var r in relations) e.AddRelation(r); }, "me");
        var m = store;
        return (entities.Select(e =>
        {
            if (!TagHold.IsTag(e) || e.Attrs["hold"] != null) return e;
            var a = e.CloneAttrs();
            TagHold.Hold(m, a, m.Get(e.Str("element") ?? ""), TagHold.InPlan(m, e), null, null);
            // A tag for which Hold gives no hold keeps its original entity.
            return a["hold"] == null ? e : e.With(attrs: a);
        }).ToList(), relations);
    }
}
