namespace Zensaren.Mesh.Fragments;

/// <summary>
/// forma-fragments' Representation: the geometry a sample shows, with its bounding box
/// and its class (<see cref="FragSchema.RepresentationShell"/> for a shell).
/// </summary>
public readonly record struct FragRepresentation(uint Id, float[] Min, float[] Max, sbyte Class);
