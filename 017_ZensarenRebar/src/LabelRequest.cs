using System.Globalization;

using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>
/// A null MarkText and an empty one both fall back to the number.
/// </summary>
public sealed record LabelRequest(
    ViewMark Mark,
    string Owner,
    string Key,
    LabelStyle Style,
    string Text,
    int MarkNo,
    string Color,
    IReadOnlyList<(Vec2 A, Vec2 B)> Segments,
    IReadOnlyList<Vec2> Dots,
    Vec2? Along,
    LabelPlace Placed)
{
    public bool Own { get; init; }

    public string? AutoSide { get; init; }

    public LabelString? String { get; init; }

    /// <summary>The balloon's own text; when it is missing or empty the balloon shows the mark
    /// number.</summary>
    public string? MarkText { get; init; }

    /// <summary>
    /// MarkNo is formatted invariantly so the balloon reads the same under every culture, e.g. 7
    /// shows as "7".
    /// </summary>
    public string Balloon => MarkText is { Length: > 0 } mt ? mt : MarkNo.ToString(CultureInfo.InvariantCulture);
}
