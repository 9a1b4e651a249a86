using Zensaren.Geometry;

namespace Zensaren.Clash;

/// <summary>One element as the clash engine measures it: its id, its box and its triangles,
/// built only when a pair needs them.</summary>
public sealed record ClashBody(string Id, Vec3 Min, Vec3 Max, Func<IReadOnlyList<Tri>> Triangles);
