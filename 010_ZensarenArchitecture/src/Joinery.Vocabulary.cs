using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The drawn fitting: a window or a door, as a grid of openings described by its <see cref="JoinerySpec"/>.
/// </summary>
public static partial class Joinery
{
    // ----- vocabulary -----

    public static readonly string[] WindowOperations =
        ["fixed", "side-left", "side-right", "tilt-turn-left", "tilt-turn-right",
         "bottom-hung", "top-hung", "pivot-horizontal", "pivot-vertical",
         "sliding-left", "sliding-right", "sliding-vertical"];

    /// <summary>
    /// The door operations; the lift-slide and tilt-slide ones run on the inner track, and those
    /// with a "-left" or "-right" end have a hand that Mirrored swaps.
    /// </summary>
    public static readonly string[] DoorOperations =
        ["swing-left", "swing-right", "double-acting-left", "double-acting-right", "door-sliding-left",
         "door-sliding-right", "folding-left", "folding-right", "sectional-overhead", "roller", "up-and-over",
         "sectional-side-left", "sectional-side-right", "lift-slide-left",
         "lift-slide-right", "tilt-slide-left", "tilt-slide-right"];

    /// <summary>The handling of a hinged door's swing end: a handle, or a hinge line in its place.</summary>
    public static readonly string[] Conventions = ["handle", "hinge"];

    /// <summary>What fills a leaf: glass, or a solid leaf (see <see cref="InfillOf"/>).</summary>
    public static readonly string[] Infills = ["glass", "solid"];

    /// <summary>The profile systems: one outfit of measurements (frame, sash and profile) each.</summary>
    public static readonly IReadOnlyDictionary<string, (JoineryFrame Frame, JoinerySash Sash, JoineryProfile Profile)> ProfileSystems =
        new Dictionary<string, (JoineryFrame, JoinerySash, JoineryProfile)>
        {
            // Each entry is frame, sash and profile; drip is the profile's last flag, and steel is
            // the only system without one.
            ["pvc"] = (new JoineryFrame(0.07, 0.06, 0.08, 0.08),
                new JoinerySash(0.075, 0.07, 0.04, 0.024),
                new JoineryProfile("pvc", 0.018, 0.008, 0.02, true)),
            ["aluminium"] = (new JoineryFrame(0.065, 0.05, 0.06, 0.06),
                new JoinerySash(0.06, 0.065, 0.04, 0.024),
                new JoineryProfile("aluminium", 0.012, 0.006, 0.015, true)),
            ["timber"] = (new JoineryFrame(0.078, 0.068, 0.09, 0.09),
                new JoinerySash(0.078, 0.068, 0.044, 0.024),
                new JoineryProfile("timber", 0.02, 0.012, 0.018, true)),
            ["steel"] = (new JoineryFrame(0.06, 0.04, 0.05, 0.05),
                new JoinerySash(0.045, 0.055, 0.04, 0.02),
                new JoineryProfile("steel", 0.01, 0.005, 0.012, false)),
        };

    /// <summary>
    /// The ways a window's swing may be drawn; WindowSwing falls back to "auto" for any value
    /// outside this list.
    /// </summary>
    public static readonly string[] WindowSwings = ["auto", "none", "dashed", "solid"];

    /// <summary>The shown grip's shape (<see cref="JoineryHardware.Handle"/>); "auto" leaves the choice to the kind of fitting.</summary>
    public static readonly string[] HandleStyles = ["auto", "lever", "knob", "pull", "window", "none"];

    /// <summary>
    /// A door leaf is any door operation, garage and lift-slide leaves included; "fixed" is in
    /// neither list, so a fixed panel is never a leaf.
    /// </summary>
    public static bool IsDoorLeaf(string operation) => DoorOperations.Contains(operation);

    /// <summary>
    /// Every window operation but "fixed" is a sash; an unknown operation is neither a sash nor a
    /// door leaf.
    /// </summary>
    public static bool IsSash(string operation) => operation != "fixed" && WindowOperations.Contains(operation);

    /// <summary>
    /// Ordinal prefixes catch both hands: "lift-slide-left" and "tilt-slide-right" both count.
    /// </summary>
    public static bool LiftSlides(string operation)
        => operation.StartsWith("lift-slide", StringComparison.Ordinal) || operation.StartsWith("tilt-slide", StringComparison.Ordinal);

    /// <summary>Whether the fitting is a door or a window by its panels; a frameless or projecting fitting, or one with neither kind of
    /// panel, keeps its declared kind.</summary>
    public static string KindOf(JoinerySpec s)
    {
        // A frameless or bay fitting is judged by its own rules, so its panels never change the
        // declared kind.
        if (s.Frameless != null || s.Bay != null) return s.Kind;
        var panels = Normalised(s);
        // A single door leaf makes the whole a door, even where sashes sit beside it.
        if (panels.Any(p => IsDoorLeaf(p.Operation))) return "door";
        return panels.Any(p => IsSash(p.Operation)) ? "window" : s.Kind;
    }

    /// <summary>Whether a door's sash in the bottom row stands on a rail of its own.</summary>
    public static bool RailUnder(JoinerySpec s, JoineryPanel p)
        => s.IsDoor && s.Frameless == null && p.Row == 0 && IsSash(p.Operation);

    /// <summary>The top of a door's solid fixed bottom panel, under the rows above it; null where there is none.</summary>
    public static double? ParapetTop(JoinerySpec s, JoineryPanel bottom)
    {
        // Only a solid fixed panel in the bottom row of a framed door qualifies, and only when
        // rows remain above it; a panel spanning every row has no top to report.
        if (!s.IsDoor || s.Frameless != null || bottom.Row != 0 || bottom.Operation != "fixed" || InfillOf(bottom) != "solid"
            || bottom.RowSpan >= s.Rows.Length)
            return null;
        // The next row's start lies past the transom, so the top includes the bar over the panel.
        return Grid(s).Rows[bottom.Row + bottom.RowSpan].From;
    }

    /// <summary>What fills a panel: its declared infill, else a solid leaf for an unglazed door leaf, glass for all else.</summary>
    public static string InfillOf(JoineryPanel p)
    {
        // An explicit infill wins; any other value falls through to the operation's default.
        if (p.Infill is "glass" or "solid") return p.Infill;
        // Windows, sashes and lift-slide leaves are glazed unless told otherwise; only a plain
        // door leaf reads the Glazed flag.
        if (!IsDoorLeaf(p.Operation) || LiftSlides(p.Operation)) return "glass";
        return p.Glazed ? "glass" : "solid";
    }

    /// <summary>Whether a leaf swings into the opening in plan.</summary>
    public static bool SwingsInPlan(string operation)
        => operation is "side-left" or "side-right" or "swing-left" or "tilt-turn-left" or "tilt-turn-right"
            or "swing-right" or "double-acting-left" or "double-acting-right";

    /// <summary>Whether a sash (a panel of a window) swings into the opening in plan.</summary>
    public static bool SashSwingsInPlan(string operation)
        => operation is "side-left" or "side-right" or "tilt-turn-left" or "tilt-turn-right";

    /// <summary>
    /// 0.15 m.
    /// </summary>
    public const double ReachesFloor = 0.15;

    /// <summary>The project's joinery symbol settings: the convention at a hinged leaf's swing end, and whether hardware is drawn.</summary>
    public static (string Convention, bool Hardware) SymbolSettings(IModelView m)
    {
        // A missing project or settings object yields nulls, and the defaults below apply.
        var settings = Spatial.Project(m)?.Attrs["joinerySymbols"] as JsonObject;
        // Hardware is drawn only for a stored boolean true; a string "true" or a number counts as
        // off.
        var hardware = settings?["hardware"] is JsonValue h && h.TryGetValue<bool>(out var b) && b;
        // Any convention but "hinge", missing included, reads as "handle".
        return ((string?) settings?["convention"] == "hinge" ? "hinge" : "handle", hardware);
    }

    /// <summary>How a window's swing is drawn, from the project's joinery symbol settings; "auto" when unset or unknown.</summary>
    public static string WindowSwing(IModelView m)
    {
        var value = (Spatial.Project(m)?.Attrs["joinerySymbols"] as JsonObject)?["windowSwing"] as JsonValue;
        return value != null && value.TryGetValue<string>(out var swing) && WindowSwings.Contains(swing) ? swing : "auto";
    }

    /// <summary>The opening inside the frame: above the threshold (a door) or the sill, under the head or its spring line; a round
    /// window's is the square inscribed in its ring.</summary>
    public static CellRect InnerRect(JoinerySpec s)
    {
        // A frameless fitting has no frame members, so its opening comes from its own rule.
        if (s.Frameless != null) return Frameless.Inner(s);
        var frame = s.Frame.Width;
        // A door's opening starts at the threshold, clamped to the floor when negative; a window's
        // starts above the sill member.
        var bottom = s.IsDoor ? Math.Max(0, s.Threshold) : frame;
        var top = JoineryShapes.ArchedPanes(s) ? JoineryShapes.Top(s, 0, frame)
            : JoineryShapes.Headed(s) ? JoineryShapes.Spring(s) - Math.Max(s.Frame.Transom, 0.02)
            : s.Height - frame;
        if (JoineryShapes.Round(s))
        {
            // Dividing by √2 gives the half side of the square inscribed in the inner circle; e.g.
            // a 1.0 m wide round with a 0.07 m frame gives (0.5 − 0.07)/1.414 ≈ 0.304.
            var halfX = (s.Width / 2 - frame) / Math.Sqrt(2);
            var halfZ = (s.Height / 2 - frame) / Math.Sqrt(2);
            // The square is centred on the fitting's middle height, not on the sill.
            return new CellRect(-halfX, halfX, s.Height / 2 - halfZ, s.Height / 2 + halfZ);
        }

        // X is measured from the fitting's centre line, so the width is split evenly either side
        // of zero.
        return new CellRect(-s.Width / 2 + frame, s.Width / 2 - frame, bottom, top);
    }

    /// <summary>The clear width and height inside the frame; a door's height from the threshold unless <paramref name="lessThreshold"/>
    /// is off, then from the floor.</summary>
    public static (double Width, double Height) ClearOpening(JoinerySpec s, bool lessThreshold = true)
    {
        // Frameless opening sizes are clamped at zero so an oversized gap never yields a negative
        // clearance.
        if (s.Frameless != null)
        {
            var inner = Frameless.Inner(s);
            return (Math.Max(0, inner.X1 - inner.X0), Math.Max(0, inner.Z1 - inner.Z0));
        }

        var frame = s.Frame.Width;
        // A round fitting's clearance is the full inner diameter both ways, not the inscribed
        // square InnerRect gives.
        if (JoineryShapes.Round(s)) return (Math.Max(0, s.Width - 2 * frame), Math.Max(0, s.Height - 2 * frame));
        // With lessThreshold off a door is measured from the floor, so a raised threshold adds to
        // the height.
        var bottom = s.IsDoor ? lessThreshold ? Math.Max(0, s.Threshold) : 0 : frame;
        // Under a head the clear height runs to the head's inner top at the centre line, not to
        // the spring line.
        var top = JoineryShapes.Headed(s) ? JoineryShapes.Top(s, 0, frame) : s.Height - frame;
        return (Math.Max(0, s.Width - 2 * frame), Math.Max(0, top - bottom));
    }

    /// <summary>Whether a door's clear height is measured from the threshold: on unless the project's drafting settings turn it off.</summary>
    public static bool ClearHeightLessThreshold(IModelView m)
        => Standards.ClearHeightLessThresholdOf(Spatial.Project(m)?.Attrs["drafting"]?["clearHeightLessThreshold"]) is not false;
}
