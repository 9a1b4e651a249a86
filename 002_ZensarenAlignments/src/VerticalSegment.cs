/*
 * Describes one vertical profile segment, whose end distance is derived rather than stored: start
 * 100 plus length 50 gives 150.
 */
namespace Zensaren.Alignments;

/// <summary>One vertical segment, in (distance along, height).</summary>
public sealed record VerticalSegment(
    VerticalType Type,
    double StartDistAlong,
    double HorizontalLength,
    double StartHeight,
    double StartGradient,
    double EndGradient,
    double? RadiusOfCurvature = null )
{
    public double EndDistAlong => StartDistAlong + HorizontalLength;
}
