/*
 * Immutable record for one load: a 2D outline at height Z with value, unit and total, plus
 * optional holes, 3D points and direction set through initializers.
 */
using Zensaren.Geometry;

namespace Zensaren.Analysis;

public sealed record DerivedLoad(
    string Kind,
    string CaseId,
    string SourceId,
    string SourceName,
    string StoreyId,
    string Shape,
    IReadOnlyList<Vec2> Points,
    double Z,
    double Value,
    string Unit,
    double Total,
    string? Category = null)
{
    /// <summary>
    /// Defaults to an empty array, so code can enumerate holes without a null check when an
    /// initializer omits them.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Vec2>> Holes { get; init; } = Array.Empty<IReadOnlyList<Vec2>>();
    public IReadOnlyList<Vec3> Points3 { get; init; }
    public Vec3? Direction { get; init; }
    public string Key { get; init; }
    public bool? Projected { get; init; }
}
