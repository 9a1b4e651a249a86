namespace Zensaren.Alignments;

/// <summary>A vertical segment with its prepared evaluator of profile points by distance.</summary>
public sealed class PreparedVerticalSegment
{
    private readonly Func<double, ProfilePoint> _at;
    public VerticalSegment Segment { get; }

    /// <summary>
    /// The evaluator is supplied by the preparing code inside this assembly; At only forwards to
    /// it.
    /// </summary>
    internal PreparedVerticalSegment(VerticalSegment segment, Func<double, ProfilePoint> at)
    {
        Segment = segment;
        _at = at;
    }

    public ProfilePoint At(double d) => _at(d);
}
