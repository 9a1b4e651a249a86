using Zensaren.Geometry;

namespace Zensaren.Alignments;

/// <summary>One horizontal segment in plan XY.</summary>
public sealed record HorizontalSegment(
    HorizontalType Type,
    Vec2 Start,
    double StartDirection,
    double StartRadius,
    double EndRadius,
    double Length,
    double? GravityCenterLineHeight = null )
{
    /// <summary>The spec's single end radius: 0 for lines, <c>StartRadius</c> for arcs (unless it is 0),
    /// otherwise <c>EndRadius</c>.</summary>
    public double EndRadiusOf => Type == HorizontalType.Line ? 0 : ( Type == HorizontalType.CircularArc && StartRadius != 0 ? StartRadius : EndRadius );
}
