using Zensaren.Furniture;
using Zensaren.Geometry;

namespace Zensaren.Furniture;

/// <summary>Where a piece's plumbing stands — in the piece's own frame.</summary>
public sealed record SanitaryPort(string Key, string Service, string Flow, Vec3 At, Vec3 Dir, double Size = 0);

/// <summary>
/// A plumbing port where the placed piece puts it.
/// </summary>
public sealed record PlacedPort(string Key, string Service, string Flow, Vec3 At, Vec3 Dir, double Size);
