using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>What one view shows — where its projection plane sits (<see cref="Frame"/>) and how far in front of and
/// behind that plane it looks. <see cref="Kind"/> names the view kind ("plan", "section", "elevation").</summary>
/// <param name="Cut">Whether the view cuts through the model at its plane.</param>
/// <param name="Below">Faces within this distance behind the cut plane are shown; unbounded when not given.</param>
/// <param name="BeyondFrom">Only faces more than this far behind the cut plane are shown; null for no such bound.</param>
/// <param name="Above">How far in front of the cut plane to look.</param>
/// <param name="Hidden">Whether hidden lines are drawn.</param>
/// <param name="Up">Whether the view looks up rather than down.</param>
public sealed record ViewSpec(
    string Kind,
    ViewFrame Frame,
    bool Cut,
    double Below = double.PositiveInfinity,
    double? BeyondFrom = null,
    double Above = 0,
    bool Hidden = true,
    bool Up = false)
{
    /// <summary>Span and rise for a longitudinal section. Null for ordinary single-profile views.</summary>
    public (double Lo, double Hi)? Span { get; init; }
    /// <summary>
    /// Like Span, this is given as a pair of coordinates from Lo to Hi.
    /// </summary>
    public (double Lo, double Hi)? Rise { get; init; }

    /// <summary>Draw only the cut faces themselves, not every face behind the cut plane.</summary>
    public bool CutOnly { get; init; }

    /// <summary>A plan view cut at plane <c>z=cutZ</c>, looking down +Z.</summary>
    public static ViewSpec Plan(double cutZ, RangeBands bands, bool hidden = true, bool up = false) =>
        new("plan", new ViewFrame(new Vec3(0, 0, cutZ), new Vec3(1, 0, 0), new Vec3(0, 1, 0), -Vec3.UnitZ), true,
            bands.Below, bands.BeyondFrom, bands.Above, hidden, up);

    /// <summary>A vertical section along the segment a→b (up = +Z, depth = plan-perpendicular of a→b). With
    /// <paramref name="spanned"/> the section carries the segment's length as its span.</summary>
    public static ViewSpec Section(Vec2 a, Vec2 b, double depth, bool hidden = true, bool spanned = false)
    {
        var dir = (b - a).Normalized();
        var right = dir.Perp;
        // The origin sits at a on z=0, with right along a→b, up +Z and depth to the
        // plan-perpendicular side.
        var frame = new ViewFrame(new Vec3(a.X, a.Y, 0), new Vec3(dir.X, dir.Y, 0), Vec3.UnitZ, new Vec3(right.X, right.Y, 0));
        // The section looks only behind its plane, up to depth. Example: a=(0,0), b=(3,4) with
        // spanned gives Span (0,5).
        return new ViewSpec("section", frame, true, depth, null, 0, hidden) { Span = spanned ? (0, (b - a).Length) : null };
    }

    /// <summary>An elevation into the model along plan direction <paramref name="dir"/>: the view plane sits in front
    /// of the whole model of <paramref name="bounds"/> and nothing is cut, depth infinite. <paramref name="originX"/>
    /// (when set) pins the origin's coordinate along the view's right axis to that value rather than the model
    /// centre, so several elevations can share one anchor.</summary>
    public static ViewSpec Elevation(Vec2 dir, (Vec3 Min, Vec3 Max) bounds, bool hidden = false, double? originX = null)
    {
        var dir2 = dir.Normalized();
        // The right axis is dir turned a quarter clockwise, so dir (0,1) gives right (1,0).
        var right = new Vec2(dir2.Y, -dir2.X);
        var centre = (bounds.Min + bounds.Max) * 0.5;
        // This is the full diagonal length. That exceeds the centre-to-corner distance, so the
        // origin lies clear of the model box.
        var halfDiag = (bounds.Max - bounds.Min).Length;
        // The origin is moved back against dir from the centre and placed at z=0.
        var origin = new Vec3(centre.X - dir2.X * halfDiag, centre.Y - dir2.Y * halfDiag, 0);
        // This swaps the origin's right-axis coordinate for x and keeps its depth, since right is
        // perpendicular to dir. Example: right (1,0), origin (5,-9), x=0 gives (0,-9).
        if (originX is { } x)
            origin += new Vec3(right.X, right.Y, 0) * (x - Vec3.Dot(origin, new Vec3(right.X, right.Y, 0)));
        // With no cut and infinite Below, every face in front of the viewer is in range.
        return new ViewSpec("elevation", new ViewFrame(origin, new Vec3(right.X, right.Y, 0), Vec3.UnitZ, new Vec3(dir2.X, dir2.Y, 0)),
            false, double.PositiveInfinity, null, 0, hidden);
    }
}
