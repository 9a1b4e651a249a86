using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// A part's profile: its top and bottom contours along its run, the span from <c>V0</c> to <c>V1</c> across it,
/// the spans at its right and left ends, whether it is a band, its volume and the gaps along it.
/// </summary>
/// <param name="Top">The top contour along the run.</param>
/// <param name="Bottom">The bottom contour along the run.</param>
/// <param name="V0">Where the part begins across the run.</param>
/// <param name="V1">Where the part ends across the run.</param>
/// <param name="Right">The span at the right end.</param>
/// <param name="Left">The span at the left end.</param>
public sealed record PartProfile(IReadOnlyList<Vec2>? Top, IReadOnlyList<Vec2>? Bottom, double V0, double V1, (double V0, double V1) Right, (double V0, double V1) Left, bool Band, double Volume, IReadOnlyList<(double, double)>? Gaps = null)
{
    /// <summary>
    /// Negative when V1 lies below V0.
    /// </summary>
    public double Thickness => V1 - V0;

    /// <summary>
    /// The volume from the part's own contour: the area between its top and bottom contours, over the run's length,
    /// times the thickness and the mean span of its two ends. Null when the contour is too short to tell.
    /// </summary>
    public double? BandVolume()
    {
        // The run's width comes from the top contour's first and last X; a width near zero or NaN
        // gives null instead of dividing by it.
        if (Top is not { Count: >= 2 } t || Bottom is not { Count: >= 2 } b || t[^1].X - t[0].X is var w && !(w > 1e-9))
            return null;
        // Mid is the mean of the two end spans: ends of 0.2 and 0.4 give 0.3.
        double top = PartProfiles.AreaUnder(t) - PartProfiles.AreaUnder(b), mid = (Right.V1 - Right.V0 + Left.V1 - Left.V0) / 2;
        // The area difference over the width is a mean height. For example, area 6 over width 3 is
        // height 2; thickness 0.5 and mid 0.3 then give 0.3.
        return top * Thickness * mid / w;
    }
}
