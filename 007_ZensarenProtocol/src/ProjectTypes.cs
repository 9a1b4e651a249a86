using System.Text.Json.Nodes;
using Zensaren.Package;
using Zensaren.Platform;
using Zensaren.Model;

namespace Zensaren.Protocol;

/// <summary>Reads a project's types so this edition can bring them INTO its own library — the
/// cross-edition trade. Only what this edition speaks comes across; the rest stay behind.</summary>
public static class ProjectTypes
{
    /// <summary>Read a project FILE and return its types node, plus how many occurrences each type has —
    /// the trade panel shows that, so nobody trades blind.</summary>
    public static (JsonObject Node, Dictionary<string, int> Counts) Read(Session host, byte[] bytes, string name)
    {
        // A classic package must not reach package.Read: it looks ZIP-shaped and dies with a raw
        // ZIP error. Say the plain truth: save it again in the current Zensaren.
        using (var probe = new MemoryStream(bytes))
            if (LegacyPackage.Is(probe))
                throw new CommandException("This is an old Zensaren project: open it and save it again, then import its types.");
        // The bytes are read from a fresh stream, because the probe above has already consumed its
        // own stream.
        PackageContent package;
        try { using var f = new MemoryStream(bytes); package = ZensarenPackage.Read(f); }
        catch (Exception x) when (x is InvalidDataException or IOException or System.Text.Json.JsonException or KeyNotFoundException)
        {
            // Only format, I/O, JSON and missing-key failures are turned into this message; any
            // other exception still propagates unchanged.
            throw new CommandException($"This is not a Zensaren project ({x.Message}).");
        }
        // Older entities are upgraded by the host before loading, so the type query below sees the
        // same classes this edition describes.
        var (entities, relations) = host.Upgraded(package.Entities, package.Relations);
        var model = new ModelStore();
        // The file is loaded into its own store, so reading it never touches the open model.
        new History(model).Load(entities, relations);
        var query = new ModelQuery(model, host.Catalog, host.Catalog.Class);
        var types = model.Entities.Where(e =>
        {
            // Classes this edition cannot describe give null and are dropped, which keeps foreign
            // types behind.
            var c = query.Describe(e.Class);
            return c is not null && c.Kind == "type" && e.Attrs["imported"] is not JsonObject
                && e.Str("linkId") is null;
        }).ToList();
        // Types that were themselves imported, or that carry a linkId, are excluded, so an empty
        // list here can still come from a file that has types.
        if (types.Count == 0) throw new CommandException("That project has no types this edition of Zensaren can bring in.");
        // Bring the project's NAME along, so the library shows where it came from
        var name2 = name is { Length: > 0 }
            ? Path.GetFileNameWithoutExtension(name.Replace('\\', '/').Split('/')[^1]) : null;
        // Only the final path segment is used, with either slash style, so "C:\a\House.zensaren"
        // gives "House"; an empty or null name passes null.
        var node = TypePacks.Export(query, [.. types.Select(t => t.Id)], name2);
        // Each type's occurrence count, for the panel
        var counts = types.ToDictionary(t => t.Id,
            t => model.RelatedOf(t.Id, "IfcRelDefinesByType").Count());
        return (node, counts);
    }

    /// <summary>What a type file would bring in, before it is taken in — the panel shows this, so a trade
    /// is never a leap into the dark.</summary>
    public static JsonObject Preview(Session host, byte[] bytes, string name)
    {
        var (node, counts) = Read(host, bytes, name);
        // The node is serialised and read back, so the preview judges exactly the text a later
        // import would receive.
        var text = node.ToJsonString();
        var pack = TypePacks.Read(text, host.Catalog.Class);
        var query = new ModelQuery(host.Model, host.Catalog, host.Catalog.Class);
        // How each type would land against THIS model: nothing, or whose changes it would overwrite
        var rows = TypePacks.Rows(query, pack, true);
        // A material of the same name that was EDITED here is a decision too — surfaced, not overwritten
        var (materialConflicts, conflicts) = TypePacks.Conflicts(host.Model, pack, true);
        var out2 = LibraryMerge.Preview(rows);
        out2["name"] = pack.Name;
        // The raw text is returned alongside, so the panel can import the same pack it previewed.
        out2["text"] = text;
        out2["types"] = new JsonArray([.. pack.Types.Select(t =>
        {
            // Every pack type is expected to have a row keyed "type:" plus its ref; First throws
            // when none is found.
            var r = rows.First(r => r.Key == "type:" + t.Ref);
            var entry = new JsonObject
            {
                ["ref"] = t.Ref,
                ["class"] = t.Class,
                ["label"] = query.Describe(t.Class)?.Label ?? t.Class,
                ["name"] = t.Name,
                ["count"] = counts.GetValueOrDefault(t.Ref),
                ["materials"] = new JsonArray([.. TypePacks.MaterialsOf(pack, t)
                    .Order(StringComparer.CurrentCultureIgnoreCase).Select(m => (JsonNode)m)]),
                // The shared rule's status beside every row — so the panel says what a decline
                // WOULD skip, not only what this file would take
                ["status"] = r.ToJson()["status"]!.DeepClone(),
                ["exists"] = r.Match != LibraryMerge.Match.New
            };
            // The differs list is added only for types that conflict with one already here.
            if (conflicts.FirstOrDefault(c => c.Key == t.Ref) is { } cf)
                entry["differs"] = new JsonArray([.. cf.Differs.Select(d => (JsonNode)d)]);
            return entry;
        })]);
        out2["materials"] = new JsonArray([.. materialConflicts.Select(m => (JsonNode)new JsonObject
        {
            ["name"] = m.Name, ["differs"] = new JsonArray([.. m.Differs.Select(d => (JsonNode)d)])
        })]);
        return out2;
    }
}
