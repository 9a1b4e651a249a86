using Zensaren.Geometry;

namespace Zensaren.Drawing.Import;

/// <summary>Single-line TEXT (or MTEXT collapsed to one box) anchored at the insertion point.</summary>
public sealed record DxfText(Vec2 At, double Height, double RotationDeg, string Value,
    int HAlign, int VAlign) : DxfEntity
{
    /// <summary>
    /// Elevation sits outside the positional parameters, so deconstruction omits it; null means
    /// none was set.
    /// </summary>
    public double? Z { get; init; }
}
