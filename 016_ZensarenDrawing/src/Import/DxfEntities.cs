/*
 * Immutable records carry imported DXF entities: lines, bulged polylines, circles, arcs and
 * ellipses, plus hatch pattern lines. Every entity inherits a layer, a color index, an optional
 * true color and a linetype, from which the base record resolves a color string.
 */
using Zensaren.Geometry;


namespace Zensaren.Drawing.Import;

public sealed record DxfPatternLine(
    double AngleDeg,
    Vec2 Base,
    Vec2 Offset,
    IReadOnlyList<double> Dashes
);


public abstract record DxfEntity
{
    public string Layer { get; init; } = "0";

    public int Aci { get; init; } = 256;

    public int? TrueColor { get; init; }

    public string? LineType { get; init; }

    public bool ByLayer => Aci == 256 && TrueColor is null;

    public bool ByBlock => Aci == 0 && TrueColor is null;

    /// <summary>
    /// A true color takes priority over the index. Indexes 0 and 256 yield null, leaving by-block
    /// and by-layer entities without a color of their own. For example, Aci 7 without a TrueColor
    /// maps through DxfColors.Aci(7).
    /// </summary>
    public string? Color
    {
        get
        {
            if (TrueColor is { } color)
                return DxfColors.Css(color);
            return Aci is > 0 and < 256 ? DxfColors.Aci(Aci) : null;
        }
    }
}


public sealed record DxfLine(Vec2 A, Vec2 B) : DxfEntity
{
    public double? ZA { get; init; }

    public double? ZB { get; init; }
}


public sealed record DxfPolyline(List<(Vec2 Location, double Bulge)> Vertices, bool Closed) : DxfEntity
{
    public double? Elevation { get; init; }

    public List<double>? Zs { get; init; }
}


public sealed record DxfCircle(Vec2 C, double R) : DxfEntity;


public sealed record DxfArc(Vec2 C, double R, double StartDeg, double EndDeg) : DxfEntity;


public sealed record DxfEllipse(Vec2 C, Vec2 Major, double Ratio, double Start, double End) : DxfEntity;
