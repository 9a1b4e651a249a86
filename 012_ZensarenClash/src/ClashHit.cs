using Zensaren.Geometry;

namespace Zensaren.Clash;

/// <summary>One clash the engine found between bodies <see cref="A"/> and <see cref="B"/> (indices
/// into the job's items): where, how deep or how far apart, and whether the surfaces cross.</summary>
public readonly record struct ClashHit(int A, int B, Vec3 Point, double Distance, bool Crossing);
