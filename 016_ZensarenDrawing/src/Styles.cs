using Zensaren.Geometry;

namespace Zensaren.Drawing;

/// <summary>A named text style: glyph height in paper mm, font family, weight, slant and an
/// optional #RRGGBB colour.</summary>
public sealed record TextStyle(
    string Id,
    string Name,
    double Height,
    string Font,
    bool Bold,
    bool Italic,
    string? Color);

/// <summary>A named dimension style. Sizes are paper mm; "project" values and nulls inherit
/// from the style book (see <see cref="Standards.ResolveDim"/>).</summary>
public sealed record DimStyle(
    string Id,
    string Name,
    string TextStyle,
    string Arrow,
    double ArrowSize,
    double ExtGap,
    double ExtOver,
    string Placement,
    double TextGap,
    int Precision,
    string Unit,
    string? Color,
    string OpeningHeight,
    string Zeros,
    string AutoText,
    double? TextLeader,
    string? ExtSuppress,
    double? ExtFixed,
    double? ExtWeight,
    string? ExtColor,
    string? ExtLineType,
    double? DimLineWeight,
    string? DimLineColor,
    string? DimLineType,
    string? TextColor,
    double? TickWeight,
    string? OpeningText)
{
    /// <summary>Whether trailing zeros are dropped (a resolved style says "keep" or "suppress").</summary>
    public bool SuppressesZeros => Zeros == "suppress";

    /// <summary>Whether texts that do not fit their segment are placed automatically.</summary>
    public bool PlacesTexts => AutoText == "on";

    /// <summary>Whether the extension line of one leg (0 the first, 1 the second) is left out.</summary>
    public bool SuppressesExtension(int leg) =>
        ExtSuppress == "both" || ExtSuppress == "first" && leg == 0 || ExtSuppress == "second" && leg == 1;

    /// <summary>Whether the extension line of point <paramref name="i"/> of <paramref name="count"/> is left
    /// out: the first point's as the first leg, the last point's as the second.</summary>
    public bool SuppressesExtension(int i, int count) =>
        i == 0 && SuppressesExtension(0) || i == count - 1 && SuppressesExtension(1);

    /// <summary>The extension line from a measured point towards its point on the dimension line, a unit
    /// <paramref name="toward"/> apart by <paramref name="distance"/>: it starts the gap off the point (or the
    /// fixed length short of the line) and runs the overshoot past the line; null when nothing is left.</summary>
    public (Vec2, Vec2)? Extension(Vec2 foot, Vec2 onLine, Vec2 toward, double distance, double mm)
    {
        double from = ExtGap * mm;
        if (ExtFixed is > 0 && distance - ExtFixed.Value * mm > from) from = distance - ExtFixed.Value * mm;
        return distance + ExtOver * mm - from > 1e-9 ? (foot + toward * from, onLine + toward * (ExtOver * mm)) : null;
    }

    /// <summary>The extension lines' weight, else <paramref name="fallback"/>.</summary>
    public double ExtWeightOr(double fallback) => ExtWeight ?? fallback;

    /// <summary>The dimension line's weight, else <paramref name="fallback"/>.</summary>
    public double DimLineWeightOr(double fallback) => DimLineWeight ?? fallback;

    /// <summary>The ticks' weight, else <paramref name="fallback"/>, else the seen-line pen.</summary>
    public double TickWeightOr(double? fallback = null) => TickWeight ?? fallback ?? Views.Pens.Default.Seen;
}
