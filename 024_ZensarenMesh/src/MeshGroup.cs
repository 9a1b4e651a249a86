using System.Collections.Generic;

namespace Zensaren.Mesh;

/// <summary>A building storey and its meshed children.</summary>
public sealed record MeshGroup(
    string GlobalId,
    string Name,
    string IfcClass,
    double Elevation,
    List<MeshElement> Elements);
