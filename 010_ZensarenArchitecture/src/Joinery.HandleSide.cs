using Zensaren.Geometry;

namespace Zensaren.Architecture;

public static partial class Joinery
{
    /// <summary>The edge a leaf's grip stands at: opposite its hinge, or null for a leaf without one.</summary>
    public static string? HandleSide(string op) => op switch
    {
        _ when op.EndsWith("-left") => "right",
        _ when op.EndsWith("-right") => "left",
        "bottom-hung" => "top",
        "top-hung" => "bottom",
        _ => null,
    };

    /// <summary>The grip's measurements.</summary>
    private static (double Length, double Width, double Span, double Reach) Handle => (0.03, 0.05, 0.14, 0.03);

    // ----- boxes: the grips -----

    /// <summary>The grip on one face of a leaf, in the shown style: its rose or plate at the face and the grip standing off it.</summary>
    internal static IEnumerable<JoineryBox> HandleBoxes(JoinerySpec s, CellRect r, string op, double face, int outwards, bool door)
    {
        // The outwards sign sets which way the grip stands off the face, so the same sizes serve
        // both sides of a leaf.
        double Radial(double d) => face + outwards * d;
        JoineryBox Box(string role, double x0, double x1, double d0, double d1, double z0, double z1) => new(role,
            new(Math.Min(x0, x1), Math.Min(Radial(d0), Radial(d1)), Math.Min(z0, z1)),
            new(Math.Max(x0, x1), Math.Max(Radial(d0), Radial(d1)), Math.Max(z0, z1)));
        var style = HandleStyle(s, op);
        if (style == "none") yield break;
        // A leaf with no grip side, fixed or pivoting, draws no grip.
        if (HandleAt(s, r, op, door) is not { } at) yield break;
        var (cx, z, horizontalGrip) = at;
        // The lever points away from the nearer edge of the leaf.
        var side = cx > (r.X0 + r.X1) / 2 ? -1 : 1;
        if (style == "knob")
        {
            // Rose, neck and knob, each an octagon, stacked out from the face.
            yield return JoineryShapes.Prism("hardware", Octagon(cx, z, 0.028), Radial(0), Radial(0.008));
            yield return JoineryShapes.Prism("hardware", Octagon(cx, z, 0.011), Radial(0.008), Radial(0.035));
            yield return JoineryShapes.Prism("handle", Octagon(cx, z, 0.03), Radial(0.035), Radial(0.07));
        }
        else if (style == "pull")
        {
            // A pull bar: two stand-offs near its ends and the bar across them.
            double cap = door ? 0.6 : 0.25;
            var (lo, hi) = horizontalGrip ? (z, z) : (z - cap / 2, z + cap / 2);
            var (from, to) = horizontalGrip ? (cx - cap / 2, cx + cap / 2) : (cx, cx);
            // The stand-offs sit 20 mm in from each end of the bar.
            foreach (var (px, pz) in new[] { (from + (horizontalGrip ? 0.02 : 0), lo + (horizontalGrip ? 0 : 0.02)),
                (to - (horizontalGrip ? 0.02 : 0), hi - (horizontalGrip ? 0 : 0.02)) })
                yield return Box("hardware", px - 0.009, px + 0.009, 0, 0.06, pz - 0.009, pz + 0.009);
            yield return Box("handle", from - 0.0125, to + 0.0125, 0.06, 0.085, lo - 0.0125, hi + 0.0125);
        }
        else if (style == "lever")
        {
            yield return JoineryShapes.Prism("hardware", Octagon(cx, z, 0.026), Radial(0), Radial(0.008));
            yield return Box("hardware", cx - 0.009, cx + 0.009, 0.008, 0.055, z - 0.009, z + 0.009);
            if (horizontalGrip)
                yield return Box("handle", cx - 0.065, cx + 0.065, 0.04, 0.058, z - 0.009, z + 0.009);
            else
                yield return Box("handle", cx - 0.009 * side, cx + side * 0.13, 0.04, 0.058, z - 0.01, z + 0.01);
        }
        else
        {
            // A window handle: a plate at the face, a spindle, and the grip hanging down (or across on a horizontal edge).
            yield return Box("hardware", cx - 0.016, cx + 0.016, 0, 0.012, z - 0.04, z + 0.04);
            yield return Box("hardware", cx - 0.009, cx + 0.009, 0.012, 0.035, z - 0.009, z + 0.009);
            if (horizontalGrip)
                yield return Box("handle", cx - 0.06, cx + 0.06, 0.03, 0.05, z - 0.01, z + 0.01);
            else
                yield return Box("handle", cx - 0.011, cx + 0.011, 0.03, 0.05, z - 0.12, z + 0.01);
        }
    }

    /// <summary>The fitting's grip style: the shown one, else a pull on a frameless fitting, a lever on a door and a window handle on a window.</summary>
    public static string HandleStyle(JoinerySpec s) => s.Hardware?.Handle is { } shown && HandleStyles.Contains(shown) && shown != "auto"
        ? shown : s.Frameless != null ? "pull" : s.IsDoor ? "lever" : "window";

    /// <summary>The grip a leaf of the operation wears: a door's sash or lift-and-slide leaf takes a window handle, whatever the door's own.</summary>
    public static string HandleStyle(JoinerySpec s, string op)
        => HandleStyle(s) is var shown && shown != "none" && s.IsDoor && s.Frameless == null && (IsSash(op) || LiftSlides(op))
            ? "window" : shown;

    /// <summary>Where the grip stands on the leaf (across, height) and whether it lies horizontal, or null for a leaf with no grip side;
    /// a door's grip stands at the hardware height (1.05 m unless set), at most 0.3 m over the leaf's middle.</summary>
    public static (double X, double Z, bool Horizontal)? HandleAt(JoinerySpec s, CellRect r, string op, bool door)
    {
        var side = HandleSide(op);
        if (side == null) return null;
        var half = Handle.Reach + Handle.Length / 2;
        // A door's grip is at the hardware height above the leaf's foot, clamped to 0.3–2.2 m, and
        // no more than 0.3 m above its middle; e.g. a 2.1 m leaf gets min(1.05, 1.35) = 1.05.
        var z = door ? Math.Min(r.Z0 + Math.Clamp(s.Hardware?.Height ?? 1.05, 0.3, 2.2), (r.Z0 + r.Z1) / 2 + 0.3) : (r.Z0 + r.Z1) / 2;
        return side switch
        {
            "left" => (r.X0 + half, z, false),
            "right" => (r.X1 - half, z, false),
            _ => ((r.X0 + r.X1) / 2, side == "top" ? r.Z1 - half : r.Z0 + half, true),
        };
    }

    /// <summary>A regular octagon of circumradius <paramref name="r"/> about a point.</summary>
    private static List<Vec2> Octagon(double x, double z, double r) =>
        Enumerable.Range(0, 8).Select(i => new Vec2(x + r * Math.Cos(Math.PI * (i + 0.5) / 4), z + r * Math.Sin(Math.PI * (i + 0.5) / 4))).ToList();
}
