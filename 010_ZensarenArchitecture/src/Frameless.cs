using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Glass hung with no frames of its own: swinging, double-acting and sliding doors, and
/// fixed frameless windows. The glass's thickness, its gaps and its fittings are checked, the floor
/// spring a door's leaves hang from is chosen from the catalogue, and the glass and its hardware are
/// built as boxes.</summary>
public static class Frameless
{
    public const double GlassDensity = 2500; // kg/m3

    public const double Plate = 0.012;   // depth a gripper fitting clamps around the glass
    private const double Spindle = 0.04;            // how far a spring's box reaches behind its pivot
    public const double Rail = 0.07;                // head rail the sliding glass hangs from
    public const double Overlap = 0.05;             // a sliding pane runs this far past its cell
    private const double PatchLength = 0.18;        // a patch fitting along the glass
    private const double PatchHeight = 0.055;       // and up it
    private const double HingeLength = 0.085;       // a hinge across the glass from the leaf's edge
    private const double HingeHeight = 0.09;
    private const double Channel = 0.03;
    public const double StrapLength = 0.1;         // a heel strap along the glass
    public const double StrapHeight = 0.04;         // and up it
    /// <summary>Thickness of the cover over a floor spring's box, flush with the floor.</summary>
    public const double CoverPlate = 0.003;
    /// <summary>How far the cover runs past the spring's box on every side.</summary>
    public const double CoverMargin = 0.01;

    /// <summary>How frameless glass is held.</summary>
    public static readonly string[] Fixings = ["pivot", "hinges", "floor-spring"];

    /// <summary>What holds a floor spring's leaf at the bottom.</summary>
    public static readonly string[] Bottoms = ["patch", "strap"];

    /// <summary>How a pane of frameless glass may move.</summary>
    public static readonly string[] Operations =
    [
        "fixed", "swing-left", "swing-right", "double-acting-left", "double-acting-right",
        "door-sliding-left", "door-sliding-right",
    ];

    /// <summary>Whether the opening's leaves hang without frames.</summary>
    public static bool Of(JoinerySpec s) => s.Frameless != null;

    /// <summary>What is wrong with a frameless opening, else null: its shape, its fixing, the
    /// glass's thickness, its gaps, its floor spring and its panes.</summary>
    public static string? Problem(JoinerySpec s)
    {
        var f = s.Frameless!;
        if (s.Bay != null) return "A bay, bow or box window has frames: frameless glass stands flat in its wall.";
        if (JoineryShapes.Shaped(s)) return "Frameless glass is a rectangle: choose the rectangle shape.";
        if (Array.IndexOf(Fixings, f.Fixing) < 0)
            return $"„{f.Fixing}” is not a fixing of frameless glass ({string.Join(", ", Fixings)}).";
        if (!double.IsFinite(f.Glass) || f.Glass is < 0.006 or > 0.025)
            return "Frameless glass is toughened glass 6 to 25 mm thick.";
        if (!double.IsFinite(f.Gap) || f.Gap is < 0 or > 0.020)
            return "The gap round frameless glass is 0 to 20 mm.";
        if (!double.IsFinite(f.Floor) || f.Floor is < 0 or > Channel)
            return "The gap under a frameless leaf is 0 to 30 mm.";
        // Spring checks run before the pane loop, so a spring problem is reported ahead of any
        // pane problem.
        if (f.Fixing == "floor-spring" && SpringProblem(s) is { } problem) return problem;
        foreach (var pa in Joinery.Normalised(s))
        {
            if (!s.IsDoor && pa.Operation != "fixed")
                return "A frameless window is fixed glazing: its panes do not open.";
            if (Array.IndexOf(Operations, pa.Operation) < 0)
                return "A frameless leaf swings, swings both ways or slides; folding needs frames.";
            var pane = PaneRect(s, pa);
            if (pane.X1 - pane.X0 < 0.15 || pane.Z1 - pane.Z0 < 0.15)
                return "A pane of frameless glass is too small: widen it.";
            // Door leaves must start at the bottom of the opening, because their fittings and
            // spring are built from the pane's bottom edge.
            if (Joinery.IsDoorLeaf(pa.Operation) && pane.Z0 > Joinery.InnerRect(s).Z0 + 1e-6)
                return "A frameless leaf stands on the floor: put it in the bottom row.";
        }
        return null;
    }

    /// <summary>Whether a leaf hangs from a floor spring: every swinging or double-acting door leaf
    /// of a floor-spring opening does; a sliding leaf has none.</summary>
    public static bool OnSpring(JoinerySpec s, JoineryPanel p) =>
        s.Frameless is { Fixing: "floor-spring" } && Joinery.IsDoorLeaf(p.Operation) && !Slides(p.Operation);

    #region The floor spring

    /// <summary>The floor springs in the catalogue, weakest first, each with the heaviest and the
    /// widest leaf it carries, its EN 1154 class and its box's length, width and depth; `auto`
    /// chooses the weakest that carries the opening's leaves.</summary>
    public static readonly FloorSpringModel[] Springs =
    [
        new("60", MaxMass: 60, MaxWidth: .95, "EN 1–3", .27, .07, .038),
        new("100", MaxMass: 100, MaxWidth: 1.1, "EN 1–4", .28, .09, .045),
        new("150", MaxMass: 150, MaxWidth: 1.4, "EN 3–6", .32, .10, .055),
        new("300", MaxMass: 300, MaxWidth: 1.6, "EN 4–7", .35, .12, .07),
    ];

    /// <summary>The mass of a leaf's glass: its area times its thickness and the glass's
    /// density.</summary>
    public static double LeafMass(JoinerySpec s, JoineryPanel p)
    {
        var pane = PaneRect(s, p);
        // Example: a 0.9 × 2.1 m leaf in 10 mm glass is 1.89 m² × 0.010 m × 2500 kg/m³ = 47.25 kg,
        // within the "60" spring's 60 kg.
        return (pane.X1 - pane.X0) * (pane.Z1 - pane.Z0) * s.Frameless!.Glass * GlassDensity;
    }

    /// <summary>`auto`'s spring for an opening's floor-spring doors — the weakest that carries the
    /// heaviest and the widest of its leaves — or the one a named spring names; null when none is or
    /// the opening has no floor spring.</summary>
    public static FloorSpringModel? SpringOf(JoinerySpec s)
    {
        var f = s.Frameless;
        if (f is not { Fixing: "floor-spring" }) return null;
        // A named spring is returned as named, even if it cannot carry the leaves; SpringProblem
        // reports that case. An unknown name gives null.
        if (f.Spring != "auto") return Springs.FirstOrDefault(m => m.Id == f.Spring);
        var leaves = Joinery.Normalised(s).Where(p => OnSpring(s, p)).ToList();
        var mass = leaves.Count == 0 ? 0 : leaves.Max(p => LeafMass(s, p));
        var width = leaves.Count == 0 ? 0 : leaves.Max(p => PaneRect(s, p).X1 - PaneRect(s, p).X0);
        // Springs is ordered weakest first, so the first model passing both limits is the weakest
        // that carries the heaviest and the widest leaf. These two may be different leaves. The
        // 1e-9 slack lets a leaf exactly at a limit pass despite rounding. With no leaves, mass
        // and width are 0 and the weakest spring is chosen.
        return Springs.FirstOrDefault(m => mass <= m.MaxMass + 1e-9 && width <= m.MaxWidth + 1e-9);
    }

    private static string Kg(double v) => Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static string Mm(double v) => Zensaren.Model.Numbers.Mm(v);

    /// <summary>What is wrong with the floor spring the leaves hang from, else null: a named spring
    /// is catalogued, the leaf bottom is one of its fittings, the pivot stands the right distance
    /// from the leaf's edge, the hold-open angle is in range, and the spring carries every leaf.</summary>
    private static string? SpringProblem(JoinerySpec s)
    {
        var f = s.Frameless!;
        if (f.Spring != "auto" && Springs.All(m => m.Id != f.Spring))
            return $"„{f.Spring}” is not a floor spring (auto, {string.Join(", ", Springs.Select(m => m.Id))}).";
        if (Array.IndexOf(Bottoms, f.Bottom) < 0)
            return "A floor spring's leaf is held at the bottom by a patch fitting or a heel strap.";
        // The lower bound reuses Channel (30 mm), so changing Channel also moves the pivot limit
        // and the floor-gap limit.
        if (!double.IsFinite(f.Pivot) || f.Pivot is < Channel or > .15)
            return "A floor spring's pivot stands 30 to 150 mm in from the leaf's edge.";
        // Zero means no hold-open; any other value must be 60 to 180 degrees. && binds tighter
        // than ||, so a non-finite value is rejected before the range test.
        if (!double.IsFinite(f.HoldOpen) || f.HoldOpen != 0 && f.HoldOpen is < 60 or > 180)
            return "A floor spring holds open at 60° to 180°, or not at all (0).";
        foreach (var leaf in Joinery.Normalised(s).Where(p => OnSpring(s, p)))
        {
            var pane = PaneRect(s, leaf);
            var width = pane.X1 - pane.X0;
            var height = pane.Z1 - pane.Z0;
            // Example: a 0.6 m leaf allows a pivot of at most 0.2 m. This only matters for leaves
            // under 0.45 m, because the pivot is already capped at 150 mm.
            if (f.Pivot > width / 3)
                return "The pivot stands within a third of the leaf's width from its edge: bring it in or widen the leaf.";
            var mass = LeafMass(s, leaf);
            string problem = $"A leaf of {Mm(width)} × {Mm(height)} in {Mm(f.Glass)} mm glass weighs {Kg(mass)} kg";
            // SpringOf does not depend on the leaf, so every pass of the loop gets the same
            // spring. A null here means auto found no spring; a named spring that is not
            // catalogued was already rejected above.
            var spring = SpringOf(s);
            if (spring == null)
                return $"{problem}: it is heavier or wider than any floor spring carries ({Kg(Springs[^1].MaxMass)} kg, {Mm(Springs[^1].MaxWidth)} mm).";
            if (mass > spring.MaxMass + 1e-9)
                return $"{problem}: the floor spring „{spring.Id}” carries {Kg(spring.MaxMass)} kg; choose a stronger one.";
            if (width > spring.MaxWidth + 1e-9)
                return $"{problem}: the floor spring „{spring.Id}” carries leaves up to {Mm(spring.MaxWidth)} mm wide; choose a stronger one.";
        }
        return null;
    }

    /// <summary>Where along the wall a leaf's spring pivots: the pivot distance in from the leaf's
    /// edge on its hinge side.</summary>
    public static double PivotX(JoinerySpec s, JoineryPanel p)
    {
        var pane = PaneRect(s, p);
        return p.Operation.EndsWith("-left") ? pane.X0 + s.Frameless!.Pivot : pane.X1 - s.Frameless!.Pivot;
    }

    #endregion

    /// <summary>The inside of the hole frameless glass takes: a gap on every side, and under a
    /// door the gap over the floor.</summary>
    public static CellRect Inner(JoinerySpec s)
    {
        var f = s.Frameless!;
        // A door's bottom uses the floor gap rather than the side gap, so the leaf can clear the
        // floor.
        return new(-s.Width / 2 + f.Gap, s.Width / 2 - f.Gap, s.IsDoor ? f.Floor : f.Gap, s.Height - f.Gap);
    }

    public static bool Slides(string op) => op.StartsWith("door-sliding");

    /// <summary>A pane's rectangle: its cell of the grid, or for a sliding pane its cell widened by
    /// the overlap within the opening and kept under the head rail.</summary>
    public static CellRect PaneRect(JoinerySpec s, JoineryPanel p)
    {
        var cell = Joinery.PanelRect(s, p);
        // Swing doors never share a plane, so their panes never overlap.
        if (!Slides(p.Operation)) return cell; // swing doors never share a plane, so never overlap
        var inner = Inner(s);
        // A sliding pane runs past its cell by the overlap, within the opening, and stops under the
        // head rail it hangs from.
        return new(Math.Max(inner.X0, cell.X0 - Overlap), Math.Min(inner.X1, cell.X1 + Overlap), cell.Z0,
            Math.Min(cell.Z1, s.Height - Rail - s.Frameless!.Gap));
    }

    /// <summary>The plane a pane stands in: the frame's plane for the swinging and fixed glass, and
    /// for the sliding panes one shared plane set back from it by the glass's thickness and 20 mm.</summary>
    public static double Plane(JoinerySpec s, JoineryPanel p) => Slides(p.Operation) ? SlidingPlane(s) : s.Frame.Offset;

    /// <summary>
    /// Sliding panes share one plane set back by the glass thickness plus 20 mm. Example: 10 mm
    /// glass with frame offset 0 gives a plane at -0.03.
    /// </summary>
    private static double SlidingPlane(JoinerySpec s) => s.Frame.Offset - (s.Frameless!.Glass + .02);

    #region Geometry

    /// <summary>Every solid frameless glass is made of: its panes, their fittings and handles, a
    /// floor spring's box and cover, and the sliding glass's head rail; boxes with no extent are
    /// left out.</summary>
    public static List<JoineryBox> Boxes(JoinerySpec s)
    {
        var f = s.Frameless!;
        var g = f.Glass;
        // Clamp orders x itself, so callers can pass ends running in either direction along out_.
        // Its depth is the glass plus Plate on each face.
        JoineryBox Clamp(double x0, double x1, double z0, double z1, double bw, bool leaf) => new("hardware",
            new(Math.Min(x0, x1), bw - g / 2 - Plate, z0), new(Math.Max(x0, x1), bw + g / 2 + Plate, z1)) { Leaf = leaf };
        var inner = Inner(s);
        var boxes = new List<JoineryBox>();
        foreach (var pa in Joinery.Normalised(s))
        {
            var r = PaneRect(s, pa);
            var bw = Plane(s, pa);
            var moving = Joinery.IsDoorLeaf(pa.Operation);
            boxes.Add(new("glass", new(r.X0, bw - g / 2, r.Z0), new(r.X1, bw + g / 2, r.Z1)) { Leaf = moving });
            if (pa.Operation == "fixed")
            {
                // Fixed glazing is clamped along its bottom and its top where they meet the opening.
                if (r.Z0 <= inner.Z0 + 1e-6) boxes.Add(Clamp(r.X0, r.X1, r.Z0, r.Z0 + Channel, bw, false));
                if (r.Z1 >= inner.Z1 - 1e-6) boxes.Add(Clamp(r.X0, r.X1, r.Z1 - Channel, r.Z1, bw, false));
                continue;
            }
            if (Slides(pa.Operation))
            {
                // Two hangers at the pane's head, and a floor guide at its leading edge.
                foreach (var px in new[] { r.X0 + .15, r.X1 - .15 })
                    boxes.Add(Clamp(px - .04, px + .04, r.Z1 - .06, r.Z1 + f.Gap, bw, true));
                var b = pa.Operation.EndsWith("-left") ? r.X1 : r.X0;
                // The floor guide is at the leading edge, at X1 for a left-sliding pane. Its
                // height is at least Plate, so it is still built when the pane sits right on the
                // floor.
                boxes.Add(new("hardware", new(b - Channel, bw - g / 2 - .008, 0), new(b + Channel, bw + g / 2 + .008, Math.Max(r.Z0, Plate))));
            }
            else
            {
                // out_ is +1 for left-hinged leaves (hinge at X0) and -1 for right-hinged ones, so
                // fittings extend from the hinge across the leaf. On the free side they run back
                // the other way.
                int out_ = pa.Operation.EndsWith("-left") ? 1 : -1; // the direction from the hinge side across the leaf
                var hinge = pa.Operation.EndsWith("-left") ? r.X0 : r.X1;
                var free = pa.Operation.EndsWith("-left") ? r.X1 : r.X0;
                if (OnSpring(s, pa) && SpringOf(s) is { } spring)
                {
                    var x = PivotX(s, pa);
                    // The box starts Spindle behind the pivot and runs spring.Length across the
                    // leaf. Example: a left leaf with the pivot at 0.1 and the "100" spring spans
                    // 0.06 to 0.34.
                    var x0 = x - out_ * Spindle;
                    var x1 = x0 + out_ * spring.Length;
                    // The spring's box under the floor, reaching a little behind its pivot, and the
                    // cover over it, flush with the floor.
                    boxes.Add(new("hardware",
                        new(Math.Min(x0, x1), bw - spring.Width / 2, -.003 - spring.Depth),
                        new(Math.Max(x0, x1), bw + spring.Width / 2, -.003)) { Underfloor = true });
                    boxes.Add(new("hardware",
                        new(Math.Min(x0, x1) - CoverMargin, bw - spring.Width / 2 - CoverMargin, -.003),
                        new(Math.Max(x0, x1) + CoverMargin, bw + spring.Width / 2 + CoverMargin, 0)) { Underfloor = true });
                    // The top pivot's spindle, from the leaf's head up to the opening's.
                    boxes.Add(new("hardware", new(x - 0.02, bw - 0.02, r.Z1), new(x + 0.02, bw + 0.02, s.Height)));
                    boxes.Add(Clamp(hinge, hinge + out_ * PatchLength, r.Z1 - PatchHeight, r.Z1, bw, true));
                    // At the bottom of the hinge side, a heel strap or a patch fitting, and a patch
                    // fitting at the bottom of the free side.
                    boxes.Add(f.Bottom == "strap"
                        ? Clamp(hinge, hinge + out_ * StrapLength, r.Z0, r.Z0 + StrapHeight, bw, true)
                        : Clamp(hinge, hinge + out_ * PatchLength, r.Z0, r.Z0 + PatchHeight, bw, true));
                    boxes.Add(Clamp(free, free - out_ * PatchLength, r.Z0, r.Z0 + PatchHeight, bw, true));
                }
                else if (f.Fixing == "hinges")
                    // Hinges on the hinge side, 250 mm in from the top and the bottom, and a third at
                    // the middle of a leaf taller than 2.3 m.
                    foreach (var z in r.Z1 - r.Z0 > 2.3
                        ? new[] { r.Z0 + .25, (r.Z0 + r.Z1) / 2, r.Z1 - .25 }
                        : new[] { r.Z0 + .25, r.Z1 - .25 })
                        boxes.Add(Clamp(hinge - out_ * f.Gap, hinge + out_ * HingeLength,
                            z - HingeHeight / 2, z + HingeHeight / 2, bw, false));
                else
                {
                    // Patch fittings clamp the glass at top and bottom on the hinge side, and at the
                    // bottom on the free side.
                    boxes.Add(Clamp(hinge, hinge + out_ * PatchLength, r.Z0, r.Z0 + PatchHeight, bw, true));
                    boxes.Add(Clamp(hinge, hinge + out_ * PatchLength, r.Z1 - PatchHeight, r.Z1, bw, true));
                    boxes.Add(Clamp(free, free - out_ * PatchLength, r.Z0, r.Z0 + PatchHeight, bw, true));
                }
            }

            // A handle on each face of the glass.
            foreach (var b in Joinery.HandleBoxes(s, r, pa.Operation, bw - g / 2, -1, true)) boxes.Add(b with { Leaf = true });
            foreach (var b in Joinery.HandleBoxes(s, r, pa.Operation, bw + g / 2, 1, true)) boxes.Add(b with { Leaf = true });
        }
        // The single head rail spans the whole inner width whenever any pane slides, because all
        // sliding panes share one plane.
        if (Joinery.Normalised(s).Any(p => Slides(p.Operation)))
        {
            var bw = SlidingPlane(s);
            boxes.Add(new("hardware", new(inner.X0, bw - g / 2 - .02, s.Height - Rail),
                new(inner.X1, bw + g / 2 + .02, s.Height)));
        }
        // Zero-size boxes are dropped; they come from clamped sliding panes or floor guides
        // squeezed to nothing.
        return boxes.Where(b => b.Max.X - b.Min.X > 1e-6 && b.Max.Y - b.Min.Y > 1e-6 && b.Max.Z - b.Min.Z > 1e-6).ToList();
    }

    #endregion
}

/// <summary>The floor spring a frameless door hangs from, as a property set on the door: its
/// catalogued limits and box, the heaviest leaf it carries, and how it is fitted, so a controls
/// system or the tender can say what it installed.</summary>
internal sealed class FloorSpringSets : IIfcElementSets
{
    public const string Set = "Zensaren_FloorSpring";

    /// <summary>A floor spring's set; only a floor-spring door whose leaves a catalogued spring
    /// carries has one.</summary>
    public IEnumerable<IfcStandardSet> Sets(IModelView model, Entity element)
    {
        // Only doors with a frameless spec on floor springs get the set; the element's class and
        // its opening's spec are both checked first, so other joinery yields nothing.
        if (element.Class != "IfcDoor" || Openings.SpecOf(model, element.Id) is not { } spec || spec.Frameless is not { Fixing: "floor-spring" })
            yield break;
        var leaves = Joinery.Normalised(spec).Where(p => Frameless.OnSpring(spec, p)).ToList();
        // No set when no leaf hangs from a spring or no catalogued spring carries them, since the
        // limits and box below all come from the chosen spring.
        if (leaves.Count == 0 || Frameless.SpringOf(spec) is not { } spring) yield break;
        // Whether the leaves swing one way, both ways, or some of each.
        var doubleActing = leaves.Count(p => p.Operation.StartsWith("double-acting", StringComparison.Ordinal));
        var fixing = new List<IfcStandardProperty>
        {
            new("Model", "IFCLABEL", spring.Id),
            new("MaxLeafMass", "IFCMASSMEASURE", spring.MaxMass),
            new("MaxLeafWidth", "IFCPOSITIVELENGTHMEASURE", spring.MaxWidth),
            new("ClosingForce", "IFCLABEL", spring.Strength),
            new("LeafMass", "IFCMASSMEASURE", Math.Round(leaves.Max(p => Frameless.LeafMass(spec, p)), 1)),
            new("Action", "IFCLABEL", doubleActing == leaves.Count ? "double action" : doubleActing == 0 ? "single action"
                : "single and double action"),
            new("PivotOffset", "IFCPOSITIVELENGTHMEASURE", spec.Frameless!.Pivot),
            new("TopFitting", "IFCLABEL", "top pivot and patch fitting"),
            new("BottomFitting", "IFCLABEL", spec.Frameless!.Bottom == "strap" ? "heel strap" : "patch fitting"),
            new("BoxLength", "IFCPOSITIVELENGTHMEASURE", spring.Length),
            new("BoxWidth", "IFCPOSITIVELENGTHMEASURE", spring.Width),
            new("BoxDepth", "IFCPOSITIVELENGTHMEASURE", spring.Depth),
        };
        // The angle is only written when hold-open is on. It is stored in radians, as
        // IFCPLANEANGLEMEASURE values are here, so 90° is written as about 1.571.
        if (spec.Frameless!.HoldOpen > 0) fixing.Add(new("HoldOpenAngle", "IFCPLANEANGLEMEASURE", spec.Frameless!.HoldOpen * Math.PI / 180));
        yield return new(Set, fixing);
    }
}
