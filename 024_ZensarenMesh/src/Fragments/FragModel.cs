using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Mesh.Fragments;

/// <summary>
/// A Fragments (`.frag`) model: a FlatBuffers table, optionally behind a zlib stream. It holds the geometry, the
/// attributes, the relations and the spatial structure; the metadata it keeps verbatim.
/// </summary>
public sealed record FragModel(
    string? Metadata, string[]? Guids, uint[]? GuidsItems, uint MaxLocalId, uint[]? LocalIds, string[]? Categories, FragMeshes? Meshes,
    string[][]? Attributes, string[][]? Relations, int[]? RelationsItems, string? Guid, FragSpatial? SpatialStructure)
{
    /// <summary>The metadata, as the JSON the file stored; <see cref="MetadataJson"/> is the same, parsed.</summary>
    public string? Metadata { get; init; } = Metadata;

    /// <summary>The element guids, verbatim; <see cref="GuidsItems"/> maps each to a local id.</summary>
    public string[]? Guids { get; init; } = Guids;

    /// <summary>The local id of each of <see cref="Guids"/>, at the same index.</summary>
    public uint[]? GuidsItems { get; init; } = GuidsItems;

    /// <summary>The highest local id in the model.</summary>
    public uint MaxLocalId { get; init; } = MaxLocalId;

    /// <summary>Every local id in the model.</summary>
    public uint[]? LocalIds { get; init; } = LocalIds;

    /// <summary>The categories that actually occur.</summary>
    public string[]? Categories { get; init; } = Categories;

    /// <summary>The geometry.</summary>
    public FragMeshes? Meshes { get; init; } = Meshes;

    /// <summary>Per item, one `[key, value]` JSON pair per attribute; <see cref="AttributesOf"/> parses an item's.</summary>
    public string[][]? Attributes { get; init; } = Attributes;

    /// <summary>Per row, one JSON `[name, target…]` per relation; <see cref="RelationsOf"/> parses an element's.</summary>
    public string[][]? Relations { get; init; } = Relations;

    /// <summary>The local id each <see cref="Relations"/> row belongs to, parallel to it.</summary>
    public int[]? RelationsItems { get; init; } = RelationsItems;

    /// <summary>The model's own guid.</summary>
    public string? Guid { get; init; } = Guid;

    /// <summary>The root of the spatial tree.</summary>
    public FragSpatial? SpatialStructure { get; init; } = SpatialStructure;

    /// <summary><see cref="Metadata"/>, as a JSON object; <c>null</c> when it isn't one.</summary>
    public JsonObject? MetadataJson
    {
        get
        {
            try
            {
                // Valid JSON that is an array or a scalar also yields null through the `as` cast.
                return Metadata is null ? null : JsonNode.Parse(Metadata) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>Item <paramref name="index"/>'s attributes, name to value; an item this model has none for gets an empty map.</summary>
    public Dictionary<string, JsonNode?> AttributesOf(int index)
    {
        Dictionary<string, JsonNode?> map = [];
        if (Attributes is null || index >= Attributes.Length) return map;
        foreach (string pair in Attributes[index])
        {
            try
            {
                // Pairs that are malformed, shorter than two items or have a non-string key are
                // dropped. The value is deep-cloned because a JsonNode cannot belong to two
                // parents, and the parsed array still owns it.
                if (JsonNode.Parse(pair) is JsonArray kv && kv.Count >= 2 && (string?)kv[0] is { } key) map[key] = kv[1]?.DeepClone();
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { }
        }
        return map;
    }

    /// <summary>The element's relations: each category to the local ids it relates to; none gets an empty map.</summary>
    public Dictionary<string, List<uint>> RelationsOf(uint localId)
    {
        Dictionary<string, List<uint>> map = [];
        if (Relations is null || RelationsItems is null) return map;
        // RelationsItems holds ints; a negative entry cast to uint becomes a large id that no real
        // local id will normally match. A row past the end of Relations yields an empty map
        // instead of throwing.
        if (!FirstIndex(ref _relationIndex, RelationsItems, RelationsItems.Select(x => (uint)x)).TryGetValue(localId, out int row) || row >= Relations.Length) return map;
        foreach (string json in Relations[row])
        {
            try
            {
                if (JsonNode.Parse(json) is not JsonArray entry || entry.Count < 1 || (string?)entry[0] is not { } name) continue;
                List<uint> targets = [];
                for (int i = 1; i < entry.Count; i++)
                    if (entry[i] is JsonValue v && v.TryGetValue(out double n) && n >= 0) targets.Add((uint)n);
                // A later entry with the same name replaces an earlier one rather than merging
                // their targets.
                map[name] = targets;
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { }
        }
        return map;
    }

    /// <summary>The element's guid, or null where the file does not carry one.</summary>
    public string? GuidOf(uint localId)
    {
        // Assumes Guids and GuidsItems are both set, as Read always supplies them, if only as
        // empty arrays; an index beyond Guids gives null.
        if (!FirstIndex(ref _guidIndex, GuidsItems, GuidsItems!).TryGetValue(localId, out int index) || index >= Guids!.Length) return null;
        return Guids[index];
    }

    // Building the dictionary is one pass; every lookup re-walked the array to find its match, which made building a
    // model's structure quadratic in its element count and the per-element queries above linear on top. The key is the
    // array's reference, not a `Sequence.Equal` compare, since the arrays never change once read.
    private (object? Source, Dictionary<uint, int> Index)? _relationIndex, _guidIndex;

    /// <summary>
    /// Builds an id-to-position map once per source array and reuses it while that same array
    /// instance is stored. TryAdd keeps the first position for a repeated id, so a duplicated local
    /// id resolves to its earliest row, matching a front-to-back search.
    /// </summary>
    private static Dictionary<uint, int> FirstIndex<T>(ref (object? Source, Dictionary<uint, int> Index)? cache, T[]? array, IEnumerable<uint> ids)
    {
        // A record `with` copy that swaps in a different array fails this reference check, so the
        // cache is rebuilt for it rather than serving the old positions.
        if (cache is { } c && ReferenceEquals(c.Source, array)) return c.Index;
        Dictionary<uint, int> index = [];
        int i = 0;
        foreach (uint id in ids) index.TryAdd(id, i++);
        cache = (array, index);
        return index;
    }
}
