using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>One IFC element occupying a host's opening, read from IfcRelFillsElement rather than
/// inferred after the fact.</summary>
public sealed record ForeignFill(string GlobalId, string IfcClass, string Name, double? Width,
    double? Height, string Operation, string TypeName, string TypeGlobalId, JsonObject Properties,
    string? UserDefined = null, IReadOnlyList<IfcJoineryPanel>? Panels = null,
    /// <summary>Shaped sashes only — from the unit's own placement axes.</summary>
    Vec2? OpensTowards = null,
    /// <summary>A combination frame's constructional mullions and transoms (IFCRELAGGREGATES).</summary>
    IReadOnlyList<(string IfcClass, string TypeName)>? Constituents = null);
