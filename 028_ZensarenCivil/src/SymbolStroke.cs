using Zensaren.Geometry;

namespace Zensaren.Civil;

/// <summary>
/// One stroke of a symbol: an open polyline or a closed ring, optionally a fill instead of an
/// outline, and optionally marked as detail.
/// </summary>
public sealed record SymbolStroke(IReadOnlyList<Vec2> Points, bool Closed, bool Fill = false, bool Detail = false);
