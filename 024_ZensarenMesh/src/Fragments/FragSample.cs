namespace Zensaren.Mesh.Fragments;

/// <summary>
/// forma-fragments' Sample: one mesh instance — a reference to an item,
/// a material, a shell, and a local transform.
/// </summary>
public readonly record struct FragSample(
    uint Item,
    uint Material,
    uint Representation,
    uint LocalTransform);
