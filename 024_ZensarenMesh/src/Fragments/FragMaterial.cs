namespace Zensaren.Mesh.Fragments;

/// <summary>
/// forma-fragments' Material: a colour with its alpha, which faces render and the stroke.
/// </summary>
public readonly record struct FragMaterial(byte R, byte G, byte B, byte A, sbyte RenderedFaces, sbyte Stroke);
