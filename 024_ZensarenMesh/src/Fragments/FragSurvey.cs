using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Mesh.Fragments;

/// <summary>
/// Every method only reads the model and builds new collections from it.
/// </summary>
public static class FragSurvey
{
    // An item's IFC class from its Categories entry. A Category that is
    // missing, too short or not an IFC class at all falls back to the proxy.
    public static string ClassOf(FragModel m, int item) =>
        item < m.Categories.Length && m.Categories[item] is { Length: > 3 } c &&
        c.StartsWith("IFC", StringComparison.OrdinalIgnoreCase)
            ? Zensaren.Ifc.IfcModel.ClassName(c) : "IfcBuildingElementProxy";

    // The survey's own kind word for an item — delegates to IfcSurvey.KindOf,
    // fed by the item's class and its Name attribute.
    public static string KindOf(FragModel m, int item) => Zensaren.Ifc.IfcSurvey.KindOf(
        ClassOf(m, item),
        m.AttributesOf(item).TryGetValue("Name", out var n) && n is JsonValue v && v.TryGetValue(out string? nm) ? nm : null);

    // The building's storeys — IFCBUILDINGSTOREY items with their Name and
    // Elevation. Key is the storey's GlobalId when it has one, else
    // "local:<LocalId>".
    public static List<(uint Local, string Key, string Name, double? Elevation)> Storeys(FragModel m) => [.. Enumerable.Range(0, m.LocalIds.Length)
        .Where(i => i < m.Categories.Length && m.Categories[i] == "IFCBUILDINGSTOREY")
        // A storey without a Name is called "Storey n"; a missing elevation
        // stays empty.
        .Select(i => { var a = m.AttributesOf(i); return (m.LocalIds[i], KeyOf(m, m.LocalIds[i]), S(a, "Name") ?? $"Storey {m.LocalIds[i]}", D(a, "Elevation")); })];

    // An item's join key: the GlobalId, or "local:<LocalId>" when the item
    // has no 22-character GlobalId.
    public static string KeyOf(FragModel m, uint local)
    {
        var guid = m.GuidOf(local);
        // A GlobalId of any other length, or none at all, gets the local form; for example local
        // id 57 gives "local:57".
        return guid is { Length: 22 } ? guid : $"local:{local}";
    }

    // Each item's storey local-id: the first of its "ContainedInStructure"
    // relations that is a storey. An item with no such relation is simply
    // unplaced.
    public static Dictionary<uint, uint> StoreyOfItems(FragModel m,
        IEnumerable<uint> items, IReadOnlySet<uint> storeys)
    {
        var result = new Dictionary<uint, uint>();
        foreach (var item in items)
        {
            // An item with no ContainedInStructure relation gets an empty list here, so it stays
            // out of the result rather than failing.
            var rels = m.RelationsOf(item).GetValueOrDefault("ContainedInStructure") ?? [];
            foreach (var rel in rels)
                if (storeys.Contains(rel)) { result[item] = rel; break; }
        }
        return result;
    }

    // The items that have a mesh: each one's local id mapped to its item index.
    public static Dictionary<uint, int> ItemsWithGeometry(FragModel m)
    {
        var dict = new Dictionary<uint, int>();
        foreach (var g in m.Meshes.MeshesItems)
            if (g < m.LocalIds.Length) dict[m.LocalIds[g]] = (int)g;
        return dict;
    }

    // The survey object: item counts per kind, the storeys that hold items
    // with their counts, and the number of unplaced items, in the shape
    // Zensaren.Ifc.IfcSurvey.Shape gives.
    public static JsonObject Of(FragModel m, string name, long size)
    {
        var items = ItemsWithGeometry(m);
        var storeys = Storeys(m); // (local, key, name, elevation)
        var placingBy = StoreyOfItems(m, items.Keys, storeys.Select(s => s.Local).ToHashSet());

        // The item counts per kind and per storey.
        var byClass = new Dictionary<string, int>();
        var per = storeys.ToDictionary(s => s.Local, _ => 0);
        var unplaced = 0;
        // Only items that have a mesh are counted, so an element without geometry appears neither
        // under a kind nor as unplaced.
        foreach (var (li, item) in items)
        {
            var cls = KindOf(m, item);
            byClass[cls] = byClass.GetValueOrDefault(cls) + 1;
            // The ContainsKey check keeps a placement from throwing when it points at a local id
            // outside the storey list; such an item counts as unplaced.
            if (placingBy.TryGetValue(li, out var st) && per.ContainsKey(st)) per[st]++;
            else unplaced++;
        }

        // The writer's name for the file (nullable — no writer asserted).
        var generator = m.MetadataJson?["application"]?.ToString() ?? m.MetadataJson?["software"]?.ToString();
        // Only storeys with at least one item with geometry reach the report; an empty storey is
        // dropped. A storey with no Elevation is reported at 0, so 0 there can mean either a real
        // ground level or an unknown one.
        return Zensaren.Ifc.IfcSurvey.Shape(name, size, "Fragments", generator, byClass,
            storeys.Where(s => per[s.Local] > 0).Select(s => (s.Key, s.Name, s.Elevation ?? 0, per[s.Local])),
            unplaced);
    }

    static string? S(Dictionary<string, JsonNode?> a, string k) =>
        a.TryGetValue(k, out var n) && n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    static double? D(Dictionary<string, JsonNode?> a, string k) =>
        a.TryGetValue(k, out var n) && n is JsonValue v && v.TryGetValue(out double d) ? d : null;
}
