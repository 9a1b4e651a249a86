using Zensaren.Geometry;

namespace Zensaren.Alignments;
public enum PiSegmentKind
{
    Line,
    Arc,
    /// <summary>
    /// Direction of travel from the tangent into the curve.
    /// </summary>
    SpiralIn,  // tangent into the curve
    SpiralOut, // curve back onto the tangent
}

/// <summary>What is wrong for a curve at a point.</summary>
public enum PiProblem
{
    TooFewPoints,
    Coincident,
    NoRadius,
    SpiralsTooLong,
    OverlapsPrevious,
    RunsPastNext,
}
