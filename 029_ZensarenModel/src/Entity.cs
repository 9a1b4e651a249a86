using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Zensaren.Model;

/// <summary>
/// Een IFC-entiteit.
/// Soortspecifieke eigenschappen staan in Attrs.
/// </summary>
public sealed class Entity(string id, string @class, string name, JsonObject attrs, string? predefinedType = null)
{
    public string Id { get; } = id;
    /// <summary>
    /// Ignored by JSON in both directions, so an entity read back through ModelJson starts at
    /// Version 0.
    /// </summary>
    [JsonIgnore]
    public int Version { get; set; }
    public string Class { get; } = @class;
    public string Name { get; } = name;
    /// <summary>Predefined type voor soorten als IfcWall → WALL.</summary>
    public string? PredefinedType { get; } = predefinedType;
    /// <summary>
    /// Attrs is shared by reference, not copied, so edits through the caller's object show up here.
    /// </summary>
    public JsonObject Attrs { get; } = attrs;

    /// <summary>The attribute as text; null when it is absent or not a string.</summary>
    public string? Str(string key) =>
        Attrs[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>The attribute as a number (<see cref="Json.Number"/>), or <paramref name="fallback"/>.</summary>
    public double Num(string key, double fallback = 0) => Json.Number(Attrs[key]) ?? fallback;

    /// <summary>The attribute as a number (<see cref="Json.Number"/>); null when it does not read as one.</summary>
    public double? NumOrNull(string key) => Json.Number(Attrs[key]);

    /// <summary>Whether the attribute is a stored true; anything else is false.</summary>
    public bool Bool(string key) => Attrs[key] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>The attribute read through a source-generated type; default when it is absent.</summary>
    public T? Get<T>(string key, JsonTypeInfo<T> type) =>
        Attrs[key] is { } node ? node.Deserialize(type) : default;

    /// <summary>A deep copy of the attributes, to change and hand to <see cref="With"/>.</summary>
    public JsonObject CloneAttrs() => (JsonObject)Attrs.DeepClone();

    /// <summary>The same entity (id and class) with what is given changed; a null argument keeps what it had.</summary>
    public Entity With(string? name = null, JsonObject? attrs = null, string? predefinedType = null) =>
        new(Id, Class, name ?? Name, attrs ?? Attrs, predefinedType ?? PredefinedType);
}

public sealed record Relation(
    string Id,
    string Class,
    string Relating,
    IReadOnlyList<string> Related,
    JsonObject? Attrs = null
)
{
    /// <summary>Whether the id is on either side of the relationship.</summary>
    public bool Touches(string id) => Relating == id || RelatedSets.Has(this, id);
}
