namespace Zensaren.Alignments;

/// <summary>One cant segment: left/right superelevation; a null End value carries the start value.</summary>
public sealed record CantSegment(
    CantType Type,
    double StartDistAlong,
    double HorizontalLength,
    double StartCantLeft,
    double? EndCantLeft,
    double StartCantRight,
    double? EndCantRight )
{
    public double EndDistAlong => StartDistAlong + HorizontalLength;
    /// <summary>
    /// A null end cant means the cant stays constant, so the end equals the start value.
    /// </summary>
    public double EndLeft => EndCantLeft ?? StartCantLeft;
    public double EndRight => EndCantRight ?? StartCantRight;
}
