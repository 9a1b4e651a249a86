namespace Zensaren.Geometry;

/// <summary>
/// A crease on the edge between control vertices <see cref="A"/> and <see cref="B"/>
/// of a subdivision surface, with its sharpness.
/// </summary>
public readonly record struct SubDCrease(int A, int B, double Sharpness);
