using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>How a hatch sees its boundary's curvature: every outline point
/// mapped to a <c>(s, y)</c> band coordinate, with the inverse from one of
/// those coordinates back to the document. The straight axis is the flat
/// case.</summary>
public sealed class BandAxis
{
    private readonly Func<Vec2, (double S, double Y)> _toBand;
    private readonly Func<double, double, Vec2> _fromBand;

    public BandAxis(
        Func<Vec2, (double S, double Y)> toBand, Func<double, double, Vec2> fromBand)
    {
        _toBand = toBand;
        _fromBand = fromBand;
    }

    public (double S, double Y) ToBand(Vec2 p) => _toBand(p);
    public Vec2 FromBand(double s, double y) => _fromBand(s, y);

    /// <summary>The flat band: only the distance along (and across) one
    /// direction matters.</summary>
    public static BandAxis Straight(Vec2 origin, Vec2 direction)
    {
        // The direction is normalised so that s and y are true distances; n is its perpendicular,
        // the across-band axis.
        Vec2 d = direction.Normalized(), n = d.Perp;
        return new BandAxis(
            p => (Vec2.Dot(p - origin, d), Vec2.Dot(p - origin, n)),
            (s, y) => origin + (d * s) + (n * y));
    }
}
