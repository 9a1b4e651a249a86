using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Copies elements onto another storey, and points the links of copies at the copies of
/// what they link to.</summary>
public static class StoreyCopy
{
    /// <summary>The assembly an element is a part of; null when it stands on its own.</summary>
    public static Entity? AssemblyOf(IModelView m, Entity e) => Assemblies.WholeOf(m, e.Id);

    /// <summary>Adds to <paramref name="map"/> the openings <paramref name="src"/> hosts and what fills
    /// them, each paired by order with its counterpart on <paramref name="copy"/>.</summary>
    public static void MapHosted(IModelView m, string src, string copy, IDictionary<string, string> map)
    {
        var a = m.RelatedOf(src, "IfcRelVoidsElement").ToList();
        var b = m.RelatedOf(copy, "IfcRelVoidsElement").ToList();
        for (var i = 0; i < Math.Min(a.Count, b.Count); i++)
        {
            map.TryAdd(a[i].Id, b[i].Id);
            var fa = m.RelatedOf(a[i].Id, "IfcRelFillsElement").ToList();
            var fb = m.RelatedOf(b[i].Id, "IfcRelFillsElement").ToList();
            for (var k = 0; k < Math.Min(fa.Count, fb.Count); k++) map.TryAdd(fa[k].Id, fb[k].Id);
        }
    }

    /// <summary>A copy of the attributes with every id that <paramref name="map"/> holds, at any depth,
    /// replaced by its copy; the top-level keys in <paramref name="except"/> are left as they are.
    /// Null when nothing changed.</summary>
    public static JsonObject? Remap(JsonObject attrs, IReadOnlyDictionary<string, string> map, IReadOnlySet<string>? except = null)
    {
        var copy = (JsonObject)attrs.DeepClone();
        var changed = false;
        foreach (var (key, value) in copy.ToList())
            if (except?.Contains(key) != true)
            {
                if (Mapped(value, map) is { } to) { copy[key] = to; changed = true; }
                else changed |= Walk(value, map);
            }
        return changed ? copy : null;
    }

    static string? Mapped(JsonNode? n, IReadOnlyDictionary<string, string> map) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && map.TryGetValue(s, out var to) ? to : null;

    static bool Walk(JsonNode? n, IReadOnlyDictionary<string, string> map)
    {
        var changed = false;
        if (n is JsonObject o)
            foreach (var (key, value) in o.ToList())
            {
                if (Mapped(value, map) is { } to) { o[key] = to; changed = true; }
                else changed |= Walk(value, map);
            }
        else if (n is JsonArray a)
            for (var i = 0; i < a.Count; i++)
            {
                if (Mapped(a[i], map) is { } to) { a[i] = to; changed = true; }
                else changed |= Walk(a[i], map);
            }
        return changed;
    }

    /// <summary>Copies <paramref name="items"/>, with the riders the <paramref name="copiers"/> add and the
    /// parts of each assembly, onto <paramref name="target"/>; the ids in <paramref name="skip"/> are not
    /// copied. Each copy is re-based as <see cref="StoreyMove.Rehomed"/> does with <paramref name="keep"/>.
    /// With <paramref name="hosted"/> the openings and fillings copied with their hosts move to the target
    /// too and links to them follow. With <paramref name="relations"/> path joins between copies are copied
    /// and the <paramref name="relationKeys"/> links follow the copies; without, those keys keep pointing
    /// at the originals, as the keys in <paramref name="except"/> always do. Every copier then hears of
    /// the step. Returns the copies made, and the copy of each source.</summary>
    public static (List<string> Made, Dictionary<string, string> Map) CopyOnto(ICommandContext ctx,
        IReadOnlyList<Entity> items, IReadOnlyCollection<string> skip, Entity target, string keep, bool hosted,
        bool relations, IReadOnlyCollection<string> except, IReadOnlyList<IStoreyCopy> copiers,
        IReadOnlySet<string> relationKeys, bool inserted)
    {
        var m = ctx.Model;
        var seen = new HashSet<string>(skip);
        var all = new List<Entity>();
        void Take(Entity e)
        {
            if (!seen.Add(e.Id)) return;
            all.Add(e);
            foreach (var c in copiers)
                foreach (var r in c.Riders(m, e).ToList()) Take(r);
        }
        foreach (var e in items) Take(e);

        var map = new Dictionary<string, string>();
        var made = new List<string>();
        void Copy(Entity e, string? whole)
        {
            var from = Spatial.StoreyOf(m, e.Id);
            var id = Placement.Copy(ctx, e, Placement2D.Move(Vec2.Zero));
            map[e.Id] = id;
            made.Add(id);
            if (whole != null) ctx.Relate("IfcRelAggregates", whole, id);
            if (whole == null || from != null) Spatial.Contain(ctx, target.Id, id);
            if (from != null && m.Get(id) is { } c && StoreyMove.Rehomed(ctx, c, from, target, keep) is { } shifted)
                ctx.Replace(c.With(null, shifted));
            if (hosted)
            {
                var before = map.Count;
                MapHosted(m, e.Id, id, map);
                foreach (var h in map.Values.Skip(before).ToList())
                    if (Spatial.StoreyOf(m, h) != null) Spatial.Contain(ctx, target.Id, h);
            }
            // The parts of an assembly come along with it.
            foreach (var part in m.RelatedOf(e.Id, "IfcRelAggregates").ToList())
                if (!Assemblies.SpatialClasses.Contains(part.Class) && seen.Add(part.Id)) Copy(part, id);
        }
        foreach (var e in all) Copy(e, null);

        if (relations)
            foreach (var j in map.Keys.SelectMany(id => m.RelationsOf(id, "IfcRelConnectsPathElements"))
                         .DistinctBy(r => r.Id).Where(r => map.ContainsKey(r.Relating) && r.Related.All(map.ContainsKey)).ToList())
                ctx.AddRelation(new Relation(ctx.NewId(), j.Class, map[j.Relating], [.. j.Related.Select(x => map[x])],
                    j.Attrs?.DeepClone() as JsonObject));
        var kept = except.ToHashSet();
        if (!relations) kept.UnionWith(relationKeys);
        CopyLinks.Remap(ctx, map, kept);

        var step = new StoreyCopyStep(target, map, keep, hosted, relations) { Inserted = inserted };
        foreach (var c in copiers) c.Copied(ctx, step);
        return (made, map);
    }
}
