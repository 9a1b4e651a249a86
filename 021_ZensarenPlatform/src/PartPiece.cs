using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>One member of a structure: the member's key inside the owning part, its name and its own solid.</summary>
public sealed record PartPiece(string Key, string Name, Solid Solid);

/// <summary>One measured quantity on a structure: its name, value and kind.</summary>
public sealed record PartMeasure(string Name, double Value, string Kind);

/// <summary>One group a file binds its parts into, carried on every part assembled under it with its attribute
/// set, properties and measures.</summary>
public sealed record PartGroup(string Key, string Name, string Description = null, string ObjectType = null,
    string PropertySet = null, IReadOnlyList<(string Name,string Value)> Properties = null, IReadOnlyList<PartMeasure> Measures = null);
