using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Project templates: reusable document skeletons of a building (types,
/// resources, levels, views, project head) with the building model taken out,
/// and fresh ids so a template can be inserted into another model.</summary>
public static class ProjectTemplates
{
    /// <summary>Project head fields that belong to one job and are cleared from a template.</summary>
    public static readonly HashSet<string> JobInfo = new()
    {
        "number", "phase", "phaseName", "contract", "client", "clientAddress",
        "address", "cadastral", "landBook", "permit", "permitDate"
    };

    // Spatial containers that are never dropped.
    static readonly HashSet<string> SpatialRoots = new() { "IfcProject", "IfcSite", "IfcBuilding", "IfcBuildingStorey" };
    // Catalogue kinds that count as building model.
    static readonly HashSet<string> ModelKinds = new() { "element", "annotation", "group" };
    // Catalogue kinds that start the walk unless their class opts out of templates.
    static readonly HashSet<string> KeptKinds = new() { "type", "resource", "spatial", "view" };

    // Strings longer than a global id are scanned for embedded ids; the cap keeps
    // big payloads from being scanned.
    const int GlobalIdLength = 22;
    /// <summary>
    /// Scanning a string costs one lookup per character position, so very long strings are left
    /// unscanned, and any ids embedded in them are neither kept nor renamed.
    /// </summary>
    const int MaxScanned = 4096;

    /// <summary>The pure strip: spatial roots and catalogue types, resources, spatial and view
    /// classes are kept, together with every non-model entity they reach by id or through
    /// relations. Elements, annotations, groups and anything placed in the spatial structure
    /// are dropped. A relation survives when its relating end survived, trimmed to its
    /// surviving related ends. Survivors are the original instances (the project excepted,
    /// whose job info is cleared), so callers that modify what they get back should clone.</summary>
    public static (List<Entity> Entities, List<Relation> Relations) Strip(IModelView m, ModuleCatalog catalog)
    {
        // Anything placed in the spatial structure counts as building model.
        var placed = new HashSet<string>();
        // Containment in the spatial structure marks an element as building model even when the
        // catalogue does not list its class.
        foreach (var r in m.Relations)
            if (r.Class == "IfcRelContainedInSpatialStructure") placed.UnionWith(r.Related);
        bool IsModel(Entity e)
        {
            if (SpatialRoots.Contains(e.Class)) return false;
            if (placed.Contains(e.Id)) return true;
            var d = catalog.Class(e.Class);
            // A class missing from the catalogue counts as model only if it has geometry, so
            // unknown non-geometric data can still be kept.
            return d != null ? ModelKinds.Contains(d.Kind) : catalog.Geometry(e.Class) != null;
        }

        bool IsRoot(Entity e)
        {
            if (SpatialRoots.Contains(e.Class)) return true;
            var d = catalog.Class(e.Class);
            // Template must be explicitly false to opt out; a null value keeps the class.
            return d != null && d.Template != false && KeptKinds.Contains(d.Kind);
        }

        var keep = new HashSet<string>();
        var queue = new Queue<Entity>();
        void Keep(Entity e) { if (keep.Add(e.Id)) queue.Enqueue(e); }
        // This is a breadth-first walk from the roots. The keep set both dedupes and stops cycles,
        // and model entities are never entered, so references do not pass through them.
        foreach (var e in m.Entities) if (IsRoot(e)) Keep(e);
        while (queue.Count > 0)
        {
            var e = queue.Dequeue();
            foreach (var id in NamedIds(e.Attrs, m))
                if (m.Get(id) is { } t && !IsModel(t)) Keep(t);
            foreach (var r in m.RelatedBy(e.Id))
                if (m.Get(r.Relating) is { } t && !IsModel(t)) Keep(t);
        }
        var entities = new List<Entity>();
        foreach (var e in m.Entities)
            if (keep.Contains(e.Id))
                entities.Add(e.Class == "IfcProject" ? OfficeProject(e) : e);
        var relations = new List<Relation>();
        foreach (var r in m.Relations)
            if (keep.Contains(r.Relating))
            {
                var related = r.Related.Where(keep.Contains).ToList();
                // The relation instance is reused when nothing was trimmed. A trimmed relation
                // becomes a copy, and one left with no related ends is dropped.
                if (related.Count != 0) relations.Add(related.Count == r.Related.Count ? r : r with { Related = related });
            }
        return (entities, relations);
    }

    /// <summary>Office defaults: the project's job-specific head fields are removed;
    /// everything else about the project stays.</summary>
    static Entity OfficeProject(Entity project)
    {
        var attrs = project.CloneAttrs();
        // The project is cloned first, so clearing job fields leaves the source model's project
        // unchanged.
        if (attrs["info"] is JsonObject info)
            foreach (var k in JobInfo)
                info.Remove(k);
        return project.With("Project", attrs, null);
    }

    /// <summary>Ids referenced anywhere in an attrs tree: keys and string values that resolve
    /// in the model, plus global-id-shaped substrings of longer strings that resolve.</summary>
    static IEnumerable<string> NamedIds(JsonNode? node, IModelView m)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (k, v) in o)
                {
                    // Keys can themselves be ids (maps keyed by entity).
                    if (m.Get(k) != null) yield return k;
                    foreach (var id in NamedIds(v, m)) yield return id;
                }
                break;
            case JsonArray a:
                foreach (var v in a) foreach (var id in NamedIds(v, m)) yield return id;
                break;
            case JsonValue val:
                if (val.TryGetValue<string>(out var s))
                {
                    // A whole-string match is reported once and the string is not scanned further
                    // for embedded ids.
                    if (m.Get(s) != null) { yield return s; break; }
                    if (s.Length <= GlobalIdLength || s.Length > MaxScanned) break;
                    // Every global-id-sized window that resolves counts as an embedded id.
                    for (int i = 0; i + GlobalIdLength <= s.Length; i++)
                    {
                        // Windows overlap, so a 30-character string checks 9 substrings and may
                        // report overlapping matches.
                        var id = s.Substring(i, GlobalIdLength);
                        if (m.Get(id) != null) yield return id;
                    }
                }
                break;
        }
    }

    /// <summary>Fresh ids for a set of entities and typed relations, references following —
    /// so a template can be inserted into a model without its ids colliding with the
    /// existing model's ids.</summary>
    public static (List<Entity> Entities, List<Relation> Relations) Renew(
        IEnumerable<Entity> entities, IEnumerable<Relation> relations, Func<string>? newId = null)
    {
        newId ??= GlobalId.New;
        var es = entities.ToList();
        var rs = relations.ToList();
        var map = new Dictionary<string, string>();
        // Only ids that are valid global ids are renamed. Other ids, and references to them, pass
        // through unchanged.
        foreach (var e in es) if (GlobalId.IsValid(e.Id)) map[e.Id] = newId();
        foreach (var r in rs) if (GlobalId.IsValid(r.Id)) map[r.Id] = newId();
        // The span lookup tests each window without allocating a substring.
        var lookup = map.GetAlternateLookup<ReadOnlySpan<char>>();
        string Map(string s)
        {
            if (map.TryGetValue(s, out var id)) return id;
            if (s.Length <= GlobalIdLength || s.Length > MaxScanned) return s;
            // Swap embedded ids too, found by the same scan as NamedIds.
            StringBuilder? b = null;
            int copied = 0, i = 0;
            while (i + GlobalIdLength <= s.Length)
            {
                // Unlike NamedIds, a match here skips past the whole window, so overlapping ids
                // are never replaced twice.
                if (lookup.TryGetValue(s.AsSpan(i, GlobalIdLength), out var mapped))
                {
                    b ??= new StringBuilder(s.Length);
                    b.Append(s, copied, i - copied).Append(mapped);
                    i += GlobalIdLength;
                    copied = i;
                }
                else i++;
            }
            return b == null ? s : b.Append(s, copied, s.Length - copied).ToString();
        }
        JsonNode? MapNode(JsonNode? n)
        {
            return n switch
            {
                JsonObject o => new JsonObject(o.Select(kv => new KeyValuePair<string, JsonNode?>(Map(kv.Key), MapNode(kv.Value)))),
                JsonArray a => new JsonArray(a.Select(MapNode).ToArray()),
                JsonValue v when v.TryGetValue<string>(out var s) => JsonValue.Create(Map(s)),
                _ => n?.DeepClone()
            };
        }
        // The attrs cast assumes Attrs is non-null; MapNode returns null only for null input.
        Entity Copy(Entity e) => new(Map(e.Id), e.Class, e.Name, (JsonObject)MapNode(e.Attrs)!, e.PredefinedType);
        Relation Copy2(Relation r) => new(Map(r.Id), r.Class, Map(r.Relating), r.Related.Select(Map).ToList(),
            r.Attrs == null ? null : (JsonObject)MapNode(r.Attrs)!);
        return (es.Select(Copy).ToList(), rs.Select(Copy2).ToList());
    }
}
