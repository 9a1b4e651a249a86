using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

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
}

public sealed record Relation(
    string Id,
    string Class,
    string Relating,
    IReadOnlyList<string> Related,
    JsonObject? Attrs = null
);
