using Zensaren.Geometry;

namespace Zensaren.Steel.Sdnf;

/// <summary>
/// A hole in a standard-format item.
/// </summary>
public sealed record SdnfHole(
    long Id,
    long Parent,
    int Periphery,
    double Thickness,
    IReadOnlyList<(Vec3 Point, double Bulge)> Top,
    IReadOnlyList<(Vec3 Point, double Bulge)> Bottom
)
{
    /// <summary>Four status flags, all zero by default.</summary>
    public IReadOnlyList<int> Status { get; init; } = new int[4];

    /// <summary>
    /// Source line the hole was read from; zero when the initializer does not set it.
    /// </summary>
    public int Line { get; init; }
}
