namespace Zensaren.Mesh.Fragments;

/// <summary>
/// forma-fragments' Meshes container — the geometry pool of a model.
/// Coordinates is an optional transform; null when none is present.
/// </summary>
public sealed record FragMeshes(
    FragTransform? Coordinates,
    uint[] MeshesItems,
    FragSample[] Samples,
    FragRepresentation[] Representations,
    FragMaterial[] Materials,
    FragShell[] Shells,
    int CircleExtrusions,
    FragTransform[] LocalTransforms,
    FragTransform[] GlobalTransforms,
    uint[] MaterialIds,
    uint[] RepresentationIds,
    uint[] SampleIds,
    uint[] LocalTransformIds,
    uint[] GlobalTransformIds);
