using System;
using Zensaren.Geometry;

namespace Zensaren.Alignments;

/// <summary>
/// One horizontal segment prepared once for repeated reads along its own distance along.
/// </summary>
public sealed class PreparedHorizontalSegment
{
    /// <summary>
    /// A closure built by the preparer. Each read runs it without caching the result.
    /// </summary>
    private readonly Func<double, PlanPoint> _at;

    /// <summary>The underlying raw segment.</summary>
    public HorizontalSegment Segment { get; }
    /// <summary>The segment's length along its own distance along.</summary>
    public double Length => Segment.Length;

    internal PreparedHorizontalSegment(HorizontalSegment segment, Func<double, PlanPoint> at)
    {
        Segment = segment;
        _at = at;
    }

    /// <summary>Reads the prepared state at a distance along.</summary>
    public PlanPoint At(double s) => _at(s);

    /// <summary>Cached sample of the segment as interleaved coordinates with its bounding box.</summary>
    internal sealed record Scan(int N, double[] Xy, double MinX, double MinY, double MaxX, double MaxY);

    /// <summary>
    /// The scan is mutable and internal and is created lazily by its users; a null value means it
    /// has not been built yet.
    /// </summary>
    internal Scan? ScanCache;
}
