using Zensaren.Geometry;

namespace Zensaren.Steel.Sdnf;

/// <summary>
/// A plate with its top and bottom outlines.
/// </summary>
public sealed record SdnfPlate(
    long Id,
    int ConnectPoint,
    string Type,
    string PieceMark,
    string Grade,
    double Thickness,
    int Periphery,
    IReadOnlyList<(Vec3 Point, double Bulge)> Top,
    IReadOnlyList<(Vec3 Point, double Bulge)> Bottom
)
{
    /// <summary>
    /// Plate status, class and revision are single integers, unlike a hole's four status flags; all
    /// default to zero.
    /// </summary>
    public int Status { get; init; }
    public int Class { get; init; }
    public int Revision { get; init; }
    public int Line { get; init; }
}
