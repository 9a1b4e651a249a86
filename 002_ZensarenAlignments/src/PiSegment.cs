using Zensaren.Geometry;

namespace Zensaren.Alignments;

/// <summary>One piece of a point alignment.</summary>
/// <param name="Kind">Kind.</param>
/// <param name="S">Distance along the alignment (m).</param>
/// <param name="Length">Length (m).</param>
/// <param name="Start">Position at the beginning.</param>
/// <param name="Direction">Direction at the beginning (rad).</param>
/// <param name="Radius">Curve radius (infinite for the lines).</param>
/// <param name="Turn">+1 to the left, -1 to the right.</param>
/// <param name="Pi">The point it comes from (0-based).</param>
public sealed record PiSegment(PiSegmentKind Kind, double S, double Length, Vec2 Start, double Direction, double Radius, int Turn, int Pi);
