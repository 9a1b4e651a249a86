using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The consolidation pass behind the <c>import</c> command. A re-issued model
/// arrives with brand-new storey ids, and without this pass the project would hold two
/// storeys for every level. An old storey is merged into the new one at the same level.
/// Where nothing in the model rests on an old storey, it is retired. Otherwise it is kept
/// and reported.</summary>
public static class ImportStoreys
{
    /// <summary>The largest elevation difference at which two storeys count as the same level.</summary>
    public const double Tolerance = 0.05; // m

    public static StoreyReplacement Replace(
        IEdit edit, IServices services, IEnumerable<string> fileStoreyIds)
    {
        IModelView m = edit.Model;
        // Duplicate ids, unknown ids and entities that are not storeys are dropped. With no
        // storeys left, nothing is merged or retired.
        List<Entity> file = fileStoreyIds.Distinct().Select(m.Get).OfType<Entity>()
            .Where(s => s.Class == "IfcBuildingStorey").ToList();
        if (file.Count == 0) return StoreyReplacement.None;
        HashSet<string> fileIds = file.Select(s => s.Id).ToHashSet();

        // What was here before: any storey the file does not mention.
        List<Entity> wereHere = Spatial.Storeys(m)
            .Where(s => !fileIds.Contains(s.Id)).ToList();
        if (wereHere.Count == 0) return StoreyReplacement.None;
        HashSet<string> replaced = wereHere.Select(s => s.Id).ToHashSet();

        // Everything that refers to each old storey, which is exactly what then has to
        // stand under the counterpart.
        Dictionary<string, List<string>> referers = wereHere.ToDictionary(
            s => s.Id, _ => new List<string>());
        foreach (Entity e in m.Entities)
        {
            // Old storeys are not counted as referers of one another, since all of them are being
            // replaced. Any id that Mentions returns is in the replaced set, so its referers entry
            // always exists.
            if (e.Attrs == null || replaced.Contains(e.Id)) continue;
            foreach (string hit in Mentions(e.Attrs, replaced))
                if (!referers[hit].Contains(e.Id)) referers[hit].Add(e.Id);
        }

        List<(string, string)> merged = [];
        List<string> retired = [];
        List<string> kept = [];
        foreach (Entity old in wereHere)
        {
            // The nearest new storey by elevation is picked, and a tie between one above and one
            // below goes to the lower. The file list is never empty here, so First always
            // succeeds.
            Entity into = file.OrderBy(f => Math.Abs(f.Num("elevation") - old.Num("elevation")))
                .ThenBy(f => f.Num("elevation")).First();
            // The 1e-9 slack lets a difference of exactly 0.05 still count as the same level
            // despite floating-point error. For example, 3.05 − 3.00 comes out slightly above
            // 0.05.
            if (Math.Abs(into.Num("elevation") - old.Num("elevation")) <= Tolerance + 1e-9)
            {
                Merge(edit, services, old, into, referers[old.Id]);
                merged.Add((old.Name ?? old.Id, into.Name ?? into.Id));
                continue;
            }
            // Something in our model answers to the old storey directly, so it stays.
            if (Holds(m, old, referers[old.Id])) { kept.Add(old.Name ?? old.Id); continue; }
            // Nothing of ours rests on it, so the counterpart takes over its references.
            Retarget(edit, old, into, referers[old.Id]);
            // The old storey is removed only after its references have been moved to the
            // counterpart.
            edit.Remove(old.Id);
            retired.Add(old.Name ?? old.Id);
        }
        return new StoreyReplacement(merged, retired, kept);
    }

    /// <summary>Whether the model attaches anything to a storey — related entities — or
    /// has a referer that is not a view, or rests anything on one of its floor plans.</summary>
    private static bool Holds(IModelView m, Entity s, List<string> referers)
    {
        if (m.RelationsOf(s.Id, null).Any(r => r.Relating == s.Id && r.Related.Count > 0))
            return true;
        // The storey's own plan id is included so that an entity whose viewId is "plan:" plus the
        // storey id counts as resting on it.
        var plans = new HashSet<string> { "plan:" + s.Id };
        foreach (string id in referers)
            if (m.Get(id) is Entity e && e.Class == "ZensarenView")
            {
                if (StoreyPlans.IsFloorPlan(e, s.Id)) plans.Add(e.Id);
            }
            else return true;
        // Views themselves are excluded here. Only non-view entities placed on one of the plans
        // count.
        return m.Entities.Any(e => e.Class != "ZensarenView"
            && e.Str("viewId") is { } v && plans.Contains(v));
    }

    /// <summary>Content moves over by relating the old storey's relationships to the new
    /// one. An element contained in the old storey whose levels are named in its own data
    /// keeps its height, shifted by the difference between the two storeys' reference
    /// elevations.</summary>
    private static void Merge(
        IEdit edit, IServices services, Entity from, Entity into, List<string> referers)
    {
        IModelView m = edit.Model;
        var levels = services.All<IStoreyLevels>();
        // The relations are copied to a list first because RelateAll changes them while the loop
        // runs.
        foreach (Relation r in m.RelationsOf(from.Id, null).Where(r => r.Relating == from.Id).ToList())
        {
            if (r.Class == "IfcRelContainedInSpatialStructure")
                foreach (string child in r.Related)
                {
                    if (m.Get(child) is not Entity e) continue;
                    var spots = levels.SelectMany(l => l.LevelsOf(e)).Distinct().ToList();
                    if (spots is { Count: > 0 })
                    {
                        var attrs = e.CloneAttrs();
                        foreach (var (name, fromTop) in spots)
                        {
                            double Ref(Entity st) => st.Num("elevation") + (fromTop ? st.Num("height", 3) : 0);
                            // With reference elevations of 3.00 on the old storey and 3.02 on the
                            // new one, a stored value of 1.00 becomes 0.98, so the element keeps
                            // its absolute height. When measured from the top, each storey's
                            // height is added first, and a missing height counts as 3.
                            attrs[name] = e.Num(name) + Ref(from) - Ref(into);
                        }
                        edit.Replace(e.With(null, attrs, null));
                    }
                }
            EditRelations.RelateAll(edit, r.Class, into.Id, [.. r.Related]);
        }
        Retarget(edit, from, into, referers);
        // The old storey is removed only after its relations and references point at the
        // counterpart.
        edit.Remove(from.Id);
    }

    /// <summary>Every id from <paramref name="ids"/> that the data mentions at any depth,
    /// either as a plain string or as a <c>plan:</c> reference. Arrays whose head is a
    /// number are skipped.</summary>
    private static IEnumerable<string> Mentions(JsonNode node, HashSet<string> ids)
    {
        if (node is JsonObject obj)
        {
            foreach (var (_, child) in obj)
                if (child is not null)
                    foreach (string hit in Mentions(child, ids)) yield return hit;
        }
        else if (node is JsonArray arr)
        {
            // A whole array is skipped when its first item is a number, so any strings inside it
            // never count as references.
            if (arr.Count > 0 && arr[0] is JsonValue head && head.GetValueKind() == JsonValueKind.Number)
                yield break;
            foreach (JsonNode? child in arr)
                if (child is not null)
                    foreach (string hit in Mentions(child, ids)) yield return hit;
        }
        else if (node is JsonValue v && v.GetValueKind() == JsonValueKind.String)
        {
            string s = v.GetValue<string>();
            if (ids.Contains(s)) yield return s;
            else if (s.StartsWith("plan:", StringComparison.Ordinal)
                     && ids.Contains(s["plan:".Length..])) yield return s["plan:".Length..];
        }
    }

    /// <summary>References to the old storey, and to its floor plan, now stand under its
    /// counterpart. A floor-plan view of the old storey is removed instead when the
    /// counterpart already has one of its own and nothing else refers to that view.</summary>
    private static void Retarget(IEdit edit, Entity from, Entity to, List<string> referers)
    {
        var map = new Dictionary<string, string> { [from.Id] = to.Id, ["plan:" + from.Id] = "plan:" + to.Id };
        foreach (string id in referers)
        {
            Entity? e = edit.Model.Get(id);
            if (e?.Attrs is not { } attrs) continue;
            if (StoreyPlans.IsFloorPlan(e, from.Id)
                && StoreyPlans.Of(edit.Model, to.Id) is not null
                && !edit.Model.Entities.Any(x => x.Id != e.Id && x.Attrs is { } a
                    && Mentions(a, [e.Id]).Any()))
            { edit.Remove(e.Id); continue; }
            // The attributes are cloned so the entity changes only through Replace, and only when
            // a swap actually happened.
            var clone = (JsonObject)attrs.DeepClone();
            if (Swap(clone, map)) edit.Replace(e.With(null, clone, null));
        }
    }

    /// <summary>Replaces every string the map names, at any depth, and returns whether
    /// anything was swapped.</summary>
    private static bool Swap(JsonNode node, Dictionary<string, string> map)
    {
        bool changed = false;
        if (node is JsonObject obj)
            foreach (string key in obj.Select(kv => kv.Key).ToList())
            {
                JsonNode? child = obj[key];
                if (child is JsonValue v && v.GetValueKind() == JsonValueKind.String
                    && map.TryGetValue(v.GetValue<string>(), out string? to))
                { obj[key] = to; changed = true; }
                else if (child is not null) changed |= Swap(child, map);
            }
        else if (node is JsonArray arr)
        {
            bool swapped = false;

            for (int i = 0; i < arr.Count; i++)
            {
                JsonNode? child = arr[i];
                if (child is JsonValue v && v.GetValueKind() == JsonValueKind.String
                    && map.TryGetValue(v.GetValue<string>(), out string? to))
                { arr[i] = to; swapped = true; }
                else if (child is not null) changed |= Swap(child, map);
            }
            // A list that named both storeys now names their counterpart twice, so keep
            // the first of each string and drop the rest.
            if (swapped)
            {
                changed = true;
                var seen = new HashSet<string>();
                // Every repeated string in the array is removed, including repeats that were there
                // before the swap. The first occurrence keeps its position.
                for (int i = 0; i < arr.Count;)
                    if (arr[i] is JsonValue v && v.GetValueKind() == JsonValueKind.String && !seen.Add(v.GetValue<string>()))
                        arr.RemoveAt(i);
                    else i++;
            }
        }
        return changed;
    }
}
