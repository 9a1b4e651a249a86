namespace Zensaren.Mesh.Fragments;

/// <summary>
/// forma-fragments' Spatial: one node of the decomposition tree, holding an
/// optional local id, an optional category and its child nodes.
/// </summary>
public sealed record FragSpatial(
    uint? LocalId,
    string? Category,
    FragSpatial[] Children);
