namespace Zensaren.Package;

using Zensaren.Model;

/// <summary>A semantic diff between two models: entities added/removed/changed (by GUID) plus relationship counts.</summary>
public sealed record ModelDiff(
    IReadOnlyList<EntityChange> Added, IReadOnlyList<EntityChange> Removed, IReadOnlyList<EntityChange> Changed,
    int RelationsAdded, int RelationsRemoved, int RelationsChanged)
{
    /// <summary>At least one entity or relationship was added, removed or changed.</summary>
    public bool Any => Added.Count + Removed.Count + Changed.Count + RelationsAdded + RelationsRemoved + RelationsChanged > 0;
}

/// <summary>
/// A file-level diff between two package manifests: part paths added/removed/changed, the number of
/// content-identical parts, and the changed parts counted per area.
/// </summary>
public sealed record PartsDiff(
    IReadOnlyList<string> Added, IReadOnlyList<string> Removed, IReadOnlyList<string> Changed,
    int Same, IReadOnlyDictionary<string, int> Areas)
{
    /// <summary>At least one part was added, removed or changed (by path and content hash).</summary>
    public bool Any => Added.Count + Removed.Count + Changed.Count > 0;
}

/// <summary>Semantic comparison of two models (ISO 16739: an object's identity/significance is its GUID).</summary>
public static class ModelCompare
{
    /// <summary>Two entities are the same object state: same ifcClass, Name, PredefinedType and attributes (id excluded).</summary>
    public static bool Same(Entity a, Entity b) =>
        a.Class == b.Class && a.Name == b.Name && a.PredefinedType == b.PredefinedType &&
        System.Text.Json.Nodes.JsonNode.DeepEquals(a.Attrs, b.Attrs);

    /// <summary>Two relationships are the same link: same ifcClass, Relating, Related (order-sensitive) and attributes.</summary>
    public static bool Same(Relation a, Relation b) =>
        a.Class == b.Class && a.Relating == b.Relating && a.Related.SequenceEqual(b.Related) &&
        System.Text.Json.Nodes.JsonNode.DeepEquals(a.Attrs, b.Attrs);

    /// <summary>Which fields of two same-id entities differ: "class", "name", "predefinedType", or the changed attribute key.</summary>
    public static IReadOnlyList<string> Fields(Entity a, Entity b)
    {
        var keys = new List<string>();
        if (a.Class != b.Class) keys.Add("class");
        if (a.Name != b.Name) keys.Add("name");
        if (a.PredefinedType != b.PredefinedType) keys.Add("predefinedType");
        // The attribute keys of both sides are merged and ordinally sorted, so the list of changed
        // fields comes out in a stable order.
        foreach (var k in a.Attrs.Select(k => k.Key).Union(b.Attrs.Select(k => k.Key), StringComparer.Ordinal).Order(StringComparer.Ordinal))
            if (!System.Text.Json.Nodes.JsonNode.DeepEquals(a.Attrs[k], b.Attrs[k])) keys.Add(k);
        return keys;
    }

    /// <summary>
    /// Diff one model state (<paramref name="aEntities"/>/<paramref name="aRelations"/>) against another
    /// (<paramref name="bEntities"/>/<paramref name="bRelations"/>). Entities with the same GUID but different
    /// content are reported as changed, with the differing fields. Relations are only counted.
    /// </summary>
    public static ModelDiff Compare(IEnumerable<Entity> aEntities, IEnumerable<Relation> aRelations, IEnumerable<Entity> bEntities, IEnumerable<Relation> bRelations)
    {
        // Ids must be unique within each input; a duplicate makes ToDictionary throw.
        var am = aEntities.ToDictionary(e => e.Id);
        var bm = bEntities.ToDictionary(e => e.Id);
        var added = new List<EntityChange>();
        var removed = new List<EntityChange>();
        var changed = new List<EntityChange>();
        foreach (var e in bm.Values)
            if (!am.TryGetValue(e.Id, out var a)) added.Add(new EntityChange(e.Id, e.Class, e.Name));
            else if (!Same(a, e)) changed.Add(new EntityChange(e.Id, e.Class, e.Name, Fields(a, e)));
        foreach (var e in am.Values)
            if (!bm.ContainsKey(e.Id)) removed.Add(new EntityChange(e.Id, e.Class, e.Name));

        var ar = aRelations.ToDictionary(r => r.Id);
        var br = bRelations.ToDictionary(r => r.Id);
        var ra = br.Keys.Count(id => !ar.ContainsKey(id));
        var rr = ar.Keys.Count(id => !br.ContainsKey(id));
        // Only relation ids present on both sides can count as changed. New and dropped ids are
        // counted in ra and rr instead.
        var rc = br.Values.Count(r => ar.TryGetValue(r.Id, out var a) && !Same(a, r));
        return new ModelDiff(added, removed, changed, ra, rr, rc);
    }

    /// <summary>
    /// Diff two package manifests by path: parts added/removed/changed (by content hash), content-identical parts
    /// counted in <c>Same</c>, and the differing parts counted per <c>Module</c> in <c>Areas</c>.
    /// </summary>
    public static PartsDiff Parts(PackageManifest a, PackageManifest b)
    {
        // Paths must be unique within a manifest; a duplicate makes ToDictionary throw.
        var pa = a.Parts.ToDictionary(p => p.Path);
        var pb = b.Parts.ToDictionary(p => p.Path);

        var added = pb.Keys.Where(p => !pa.ContainsKey(p)).Order(StringComparer.Ordinal).ToList();
        var removed = pa.Keys.Where(p => !pb.ContainsKey(p)).Order(StringComparer.Ordinal).ToList();
        var changed = pb.Where(kv => pa.TryGetValue(kv.Key, out var x) && x.Sha256 != kv.Value.Sha256).Select(kv => kv.Key).Order(StringComparer.Ordinal).ToList();
        // Same counts only paths in both manifests with equal hashes, so added and removed paths
        // never count here.
        var same = pb.Count(kv => pa.TryGetValue(kv.Key, out var x) && x.Sha256 == kv.Value.Sha256);

        // Parts without a Module are grouped under "project" when their path starts with "project/",
        // otherwise under "model".
        var areas = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var p in added.Concat(removed).Concat(changed))
        {
            // Added and changed paths resolve through the newer manifest, and removed ones only
            // exist in the older. An explicit Module wins. Otherwise, for example,
            // "project/site.json" counts under "project" and "geo/a.json" under "model".
            var module = (pb.GetValueOrDefault(p) ?? pa[p]).Module ?? (p.StartsWith("project/", StringComparison.Ordinal) ? "project" : "model");
            areas[module] = areas.GetValueOrDefault(module) + 1;
        }

        return new PartsDiff(added, removed, changed, same, areas);
    }

    /// <summary>
    /// Bring the editor's model to <paramref name="entities"/>/<paramref name="relations"/>: missing items are added,
    /// differing ones replaced (a class change as remove+add) and extra ones removed; entities lost through
    /// removals are added again.
    /// </summary>
    public static void Apply(IEdit edit, IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        // Only the ids are looked up here. Entity order still comes from the list, so additions
        // follow input order.
        var em = entities.ToDictionary(e => e.Id);
        foreach (var e in entities)
        {
            var cur = edit.Model.Get(e.Id);
            if (cur is null) edit.Add(e);
            else if (cur.Class != e.Class) { edit.Remove(e.Id); edit.Add(e); } // class change, as delete+add
            else if (!Same(cur, e)) edit.Replace(e);
        }
        // Snapshot with ToList because removals change the live entity set during the loop.
        foreach (var e in edit.Model.Entities.ToList())
            if (!em.ContainsKey(e.Id) && edit.Model.Get(e.Id) is { } cur) edit.Remove(e.Id);
        // The removals above can take out entities the target still holds, so any target entity
        // now missing is added again.
        foreach (var e in entities)
            if (edit.Model.Get(e.Id) is null) edit.Add(e);

        var rm = relations.ToDictionary(r => r.Id);
        // Extra relations are removed before target relations are added or replaced. Like
        // entities, the list is snapshotted first.
        foreach (var r in edit.Model.Relations.ToList())
            if (!rm.ContainsKey(r.Id) && edit.Model.GetRelation(r.Id) is not null) edit.RemoveRelation(r.Id);
        foreach (var r in relations)
        {
            if (edit.Model.GetRelation(r.Id) is not { } cur) edit.AddRelation(r);
            else if (cur.Class != r.Class) { edit.RemoveRelation(r.Id); edit.AddRelation(r); }
            else if (!Same(cur, r)) edit.ReplaceRelation(r);
        }
    }
}
