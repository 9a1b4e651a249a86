namespace Zensaren.Platform;

using Zensaren.Geometry;
using Zensaren.Model;

/// <summary>A followed polyline: its points, and the station of its first one.</summary>
public sealed record FollowedPath(IReadOnlyList<Vec2> Points, double Station0 = 0);
