using Zensaren.Geometry;

namespace Zensaren.Drawing.Export;

/// Result of a pick: the picked element's id, its fill contour loops, and its stroked
/// line segments as point pairs.
public sealed record SvgPick(string Id, IReadOnlyList<IReadOnlyList<Vec2>> Loops, IReadOnlyList<(Vec2 P, Vec2 Q)> Lines);
