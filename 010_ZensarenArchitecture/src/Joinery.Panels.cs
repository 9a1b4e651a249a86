/*
 * Checks a spec for errors and maps the fitting onto the IFC4 vocabularies. Problem runs its
 * checks in a fixed order and returns the first message that applies. The mapping methods turn
 * operation names into window and door panel operations, and the grid and normalised panels into
 * panel positions, the partitioning type and the door operation type. LiningOffsets and LiningBars
 * give the bar positions, as fractions of width and height, and the bar widths.
 */
using Zensaren.Geometry;

namespace Zensaren.Architecture;

public static partial class Joinery
{
    /// <summary>Why a joinery cannot be drawn, or null when it can be.</summary>
    public static string? Problem(JoinerySpec s)
    {
        // Positive also rejects NaN and infinity.
        bool Positive(double v) => double.IsFinite(v) && v > 0;
        // Every other check is skipped for a door given a bay.
        if (s.Bay != null && s.IsDoor) return "A door does not project: only a window is a bay, a bow or a box.";
        // A projecting fitting is checked by its own rules alone, and that result is returned even
        // when it is null.
        if (BayWindows.Projecting(s)) return BayWindows.Problem(s);
        if (!Positive(s.Width) || !Positive(s.Height)) return "Width and height must be positive.";
        if (!Positive(s.Frame.Depth) || !Positive(s.Frame.Width)) return "The frame needs a positive depth and width.";
        // Each of columns and rows may have 1 to 12 entries.
        if (s.Columns.Length is < 1 or > 12 || s.Rows.Length is < 1 or > 12) return "Use 1 to 12 columns and rows.";
        if (!s.Columns.Concat(s.Rows).All(Positive)) return "Column widths and row heights must be positive.";
        // Null entries are skipped; each width given must be finite and between 0 and 1.
        if ((s.Mullions ?? []).Concat(s.Transoms ?? []).Any(v => v is { } x && (!double.IsFinite(x) || x < 0 || x > 1)))
            return "Mullion and transom widths must be zero or positive (and under a metre).";
        if (s.Meeting is { } m)
        {
            if (!JoineryMeeting.Kinds.Contains(m.Kind)) return $"„{m.Kind}” is not a meeting of two leaves ({string.Join(", ", JoineryMeeting.Kinds)}).";
            if (!JoineryMeeting.Sides.Contains(m.Active)) return "The active leaf is the left or the right one.";
            // These limits apply only to the values that are set; unset widths and thicknesses are
            // left unchecked.
            if (m.Width is { } w && (!double.IsFinite(w) || w <= 0 || w > 0.12)) return "A rebate's overlap or an astragal's width is over 0 and up to 120 mm.";
            if (m.Thickness is { } t && (!double.IsFinite(t) || t <= 0 || t > 0.04)) return "An astragal is over 0 and up to 40 mm thick.";
        }

        // An empty glazing string is not checked.
        if (s.Sash.Glazing is { Length: > 0 } build)
        {
            if (GlazingBuildUp.Parse(build) is not { } layers)
                return $"„{build}” is not a glazing build-up: panes and cavities in millimetres, from outside in, as 4-16-4 or 33.1-16-4.";
            // Only framed fittings are checked: the build-up must leave 0.004 within the deeper of
            // sash and frame.
            if (s.Frameless == null && layers.Thickness > Math.Max(s.Sash.Depth, s.Frame.Depth) - 0.004)
                return "The glazing is thicker than the sash and frame hold: a thinner build-up or a deeper profile.";
        }

        // A frameless fitting's remaining checks are all its own.
        if (s.Frameless != null) return Frameless.Problem(s);
        // Lift-slide placement is checked on the normalised panels, so panels dropped for
        // overlapping are ignored.
        if (s.IsDoor && Normalised(s).Where(p => LiftSlides(p.Operation)).Any(p => p.Row != 0))
            return "A lift-and-slide leaf stands on the threshold: put it in the bottom row.";
        // A garage operation on a window is an error; on a door its own rules decide.
        if (s.Panels.Any(p => GarageDoors.Is(p.Operation))) return s.IsDoor ? GarageDoors.Problem(s) : "A garage door's operation is a door's.";
        // A round window needs 0.1 clear inside two frame widths on each axis; a 0.07 frame needs
        // at least 0.24.
        if (JoineryShapes.Round(s)) return s.Width >= 2 * s.Frame.Width + 0.1 && s.Height >= 2 * s.Frame.Width + 0.1
            ? null : "A round window needs room inside its frame.";
        if (JoineryShapes.Ringed(s))
        {
            if (s.IsDoor) return "A door's outline is a rectangle or one of the heads: an outline of its own is a window's (one fixed light).";
            // The outline inset by the frame width needs at least 3 points and a signed area of at
            // least 0.01.
            var outline = JoineryShapes.Outline(s, s.Frame.Width);
            return s.Width >= 2 * s.Frame.Width + 0.1 && s.Height >= 2 * s.Frame.Width + 0.1 && outline.Count >= 3 && Polygon2.SignedArea(outline) >= 0.01
                ? null : "The outline needs room inside its frame: draw it larger or slim the frame.";
        }
        // Under a plain head, the spring line less the transom (at least 0.02) must stand 0.1 or
        // more above the opening's foot.
        if (JoineryShapes.Headed(s) && !JoineryShapes.ArchedPanes(s)
            && JoineryShapes.Spring(s) - Math.Max(s.Frame.Transom, 0.02) - InnerRect(s).Z0 < 0.1)
            return "The head leaves no room for the panels under it: make it taller or lower the rise.";
        var (cols, rows) = Grid(s);
        // Under arched panes, the head's inner line at every column edge must stand at least 0.1
        // above the top row's bottom.
        if (JoineryShapes.ArchedPanes(s) && cols.SelectMany(c => new[] { c.From, c.To })
                .Any(x => JoineryShapes.Top(s, x, s.Frame.Width) - rows[^1].From < 0.1))
            return "The head comes down onto the top row of panes: lower that row, add the transom at the spring line or lower the rise.";
        // Every column and row must keep at least 0.05 between its bars.
        if (cols.Any(c => c.To - c.From < 0.05) || rows.Any(r => r.To - r.From < 0.05))
            return "The frame, mullions and transoms leave no room for the panels.";
        foreach (var panel in Normalised(s))
        {
            var r = PanelRect(s, panel);
            // Only sashes are sized: each needs two sash widths plus 0.05 both ways, so a 0.075
            // sash needs 0.2.
            if (panel.Operation != "fixed" && !IsDoorLeaf(panel.Operation) &&
                (r.X1 - r.X0 < 2 * s.Sash.Width + 0.05 || r.Z1 - r.Z0 < 2 * s.Sash.Width + 0.05))
                return "A sash is too small for its profile: widen the panel or slim the sash.";
        }

        return null;
    }

    // ----- the panel operation vocabularies (IFC4) -----

    public static string WindowPanelOperation(string op) => op switch
    {
        "fixed" => "FIXEDCASEMENT",
        "side-left" => "SIDEHUNGLEFTHAND",
        "side-right" => "SIDEHUNGRIGHTHAND",
        "tilt-turn-left" => "TILTANDTURNLEFTHAND",
        "tilt-turn-right" => "TILTANDTURNRIGHTHAND",
        "bottom-hung" => "BOTTOMHUNG",
        "top-hung" => "TOPHUNG",
        "pivot-horizontal" => "PIVOTHORIZONTAL",
        "pivot-vertical" => "PIVOTVERTICAL",
        "sliding-left" or "sliding-right" => "SLIDINGHORIZONTAL",
        "sliding-vertical" => "SLIDINGVERTICAL",
        _ => "OTHEROPERATION",
    };

    /// <summary>
    /// Lift- and tilt-slide leaves map to SLIDING, garage leaves to their own value, and window
    /// sashes in a door to USERDEFINED.
    /// </summary>
    public static string DoorPanelOperation(string op) => op switch
    {
        "swing-left" or "swing-right" => "SWINGING",
        "double-acting-left" or "double-acting-right" => "DOUBLE_ACTING",
        "door-sliding-left" or "door-sliding-right" => "SLIDING",
        _ when LiftSlides(op) => "SLIDING",
        "folding-left" or "folding-right" => "FOLDING",
        _ when GarageDoors.Is(op) => GarageDoors.PanelOperation(op),
        _ => IsSash(op) ? "USERDEFINED" : "FIXEDPANEL",
    };

    /// <summary>
    /// A window sash keeps the window vocabulary, lift- and tilt-slide leaves take their own terms,
    /// and everything else uses the door operation.
    /// </summary>
    public static string DoorPanelTerm(string op) => !IsSash(op)
        ? op.StartsWith("lift-slide", StringComparison.Ordinal) ? "LIFTANDSLIDE"
            : op.StartsWith("tilt-slide", StringComparison.Ordinal) ? "TILTANDSLIDE"
            : DoorPanelOperation(op)
        : WindowPanelOperation(op);

    /// <summary>Where the panel stands: which edge of the whole it is beside.</summary>
    public static string PanelPosition(JoinerySpec s, JoineryPanel p, string kind)
    {
        var columns = s.Columns.Length;
        var rows = s.Rows.Length;
        // axis is the panel's last column.
        var axis = p.Col + p.ColSpan - 1;
        if (columns > 1)
            return p.Col == 0 && axis < columns - 1 ? "LEFT" : axis == columns - 1 && p.Col > 0 ? "RIGHT" : "MIDDLE";
        // Rows decide the position only for a single-column window.
        if (kind == "window" && rows > 1)
        {
            var top = p.Row + p.RowSpan - 1;
            if (p.Row == 0 && top < rows - 1) return "BOTTOM";
            if (top == rows - 1 && p.Row > 0) return "TOP";
        }

        return "MIDDLE";
    }

    /// <summary>The window's partitioning type, with a note where it is user-defined.</summary>
    public static (string Value, string? Note) WindowPartitioning(JoinerySpec s)
    {
        // A projecting window counts the panels of its developed, flat spec.
        if (BayWindows.Projecting(s)) return ("USERDEFINED", BayWindows.Describe(s) + ", " + Normalised(BayWindows.Developed(s)).Count + " panels");
        var panels = Normalised(s);
        var grid = s.Columns.Length + "x" + s.Rows.Length + " grid, " + panels.Count + " panels";
        // One normalised panel is a single panel whatever the grid.
        if (panels.Count == 1) return ("SINGLE_PANEL", null);
        // The cases test rows first: one row with two or three columns is vertical, and one column
        // with two or three rows is horizontal.
        switch (s.Rows.Length, s.Columns.Length)
        {
            case (1, 2): return ("DOUBLE_PANEL_VERTICAL", null);
            case (1, 3): return ("TRIPLE_PANEL_VERTICAL", null);
            // One row with four or more columns has no fitting value and becomes user-defined.
            case (1, _): return ("USERDEFINED", grid);
            case (2, 1): return ("DOUBLE_PANEL_HORIZONTAL", null);
            case (3, 1): return ("TRIPLE_PANEL_HORIZONTAL", null);
            case (_, 1): return ("USERDEFINED", grid);
        }

        // A 2x2 grid with three panels must have one panel spanning two cells.
        if (s.Columns.Length == 2 && s.Rows.Length == 2 && panels.Count == 3)
        {
            var wide = panels.FirstOrDefault(p => p.ColSpan == 2);
            // A panel spanning both columns in row 1 is the top one; with rows counted from the
            // bottom, the row 0 case is TRIPLE_PANEL_BOTTOM.
            if (wide != null) return (wide.Row == 1 ? "TRIPLE_PANEL_TOP" : "TRIPLE_PANEL_BOTTOM", null);
            var tall = panels.FirstOrDefault(p => p.RowSpan == 2);
            if (tall != null) return (tall.Col == 0 ? "TRIPLE_PANEL_LEFT" : "TRIPLE_PANEL_RIGHT", null);
        }

        return ("USERDEFINED", grid);
    }

    /// <summary>A door's operation type, from its leaves; user-defined with the leaves' operations as the note where no type fits.</summary>
    public static (string Value, string? Note) DoorOperation(JoinerySpec s)
    {
        var panels = Normalised(s);
        // The door leaves are ordered left to right by their first column.
        var leaves = panels.Where(p => IsDoorLeaf(p.Operation)).OrderBy(p => p.Col).Select(p => p.Operation).ToList();
        // A full-height fixed light or sash beside a single swinging leaf makes a swing-and-fixed door.
        var fixedLight = panels.Any(p => (p.Operation == "fixed" || IsSash(p.Operation)) && p.RowSpan == s.Rows.Length);
        // A single leaf maps by its operation.
        if (leaves.Count == 1) switch (leaves[0])
        {
            case "lift-slide-left" or "tilt-slide-left": return ("SLIDING_TO_LEFT", null);
            case "lift-slide-right" or "tilt-slide-right": return ("SLIDING_TO_RIGHT", null);
            case "swing-left": return (fixedLight ? "SWING_FIXED_LEFT" : "SINGLE_SWING_LEFT", null);
            case "swing-right": return (fixedLight ? "SWING_FIXED_RIGHT" : "SINGLE_SWING_RIGHT", null);
            case "double-acting-left": return ("DOUBLE_SWING_LEFT", null);
            case "double-acting-right": return ("DOUBLE_SWING_RIGHT", null);
            case "door-sliding-left": return ("SLIDING_TO_LEFT", null);
            case "door-sliding-right": return ("SLIDING_TO_RIGHT", null);
            case "folding-left": return ("FOLDING_TO_LEFT", null);
            case "folding-right": return ("FOLDING_TO_RIGHT", null);
            // A garage leaf takes its type and note from GarageDoors; any other single leaf falls
            // through to user-defined.
            default:
                if (GarageDoors.Is(leaves[0]))
                {
                    var (type, note, _) = GarageDoors.Operation(leaves[0]);
                    return (type, note);
                }
                break;
        }

        // Two leaves are matched in left-to-right order, so a swing-right leaf followed by a
        // swing-left one stays user-defined.
        if (leaves.Count == 2)
        {
            var (first, second) = (leaves[0], leaves[1]);
            if (first == "swing-left" && second == "swing-right") return ("DOUBLE_DOOR_SINGLE_SWING", null);
            if (first == "swing-left" && second == "swing-left") return ("DOUBLE_DOOR_SINGLE_SWING_OPPOSITE_LEFT", null);
            if (first == "swing-right" && second == "swing-right") return ("DOUBLE_DOOR_SINGLE_SWING_OPPOSITE_RIGHT", null);
            if (first == "double-acting-left" && second == "double-acting-right") return ("DOUBLE_DOOR_DOUBLE_SWING", null);
            if ((first.StartsWith("door-sliding") || LiftSlides(first)) && (second.StartsWith("door-sliding") || LiftSlides(second)))
                return ("DOUBLE_DOOR_SLIDING", null);
            if (first.StartsWith("folding") && second.StartsWith("folding")) return ("DOUBLE_DOOR_FOLDING", null);
        }

        // The note lists the leaves' operations, or reads "fixed" when the door has no leaf.
        return ("USERDEFINED", leaves.Count > 0 ? string.Join(" + ", leaves) : "fixed");
    }

    /// <summary>
    /// Each bar centre is given as a fraction of the width from the left edge or of the height from
    /// the floor; with width 2, a column ending at -0.03 and a 0.06 mullion give (−0.03 + 0.03 + 1)
    /// / 2 = 0.5. Zero-width bars are skipped unless the fitting is frameless.
    /// </summary>
    public static (List<double> Interior, List<double> Exterior) LiningOffsets(JoinerySpec s)
    {
        var (cols, rows) = Grid(s);
        var mw = MullionWidths(s);
        var tw = TransomWidths(s);
        return (
            cols.Take(cols.Count - 1).Select((c, i) => (c, i)).Where(x => s.Frameless != null || mw[x.i] > 1e-9)
                .Select(x => (x.c.To + mw[x.i] / 2 + s.Width / 2) / s.Width).ToList(),
            rows.Take(rows.Count - 1).Select((r, i) => (r, i)).Where(x => s.Frameless != null || tw[x.i] > 1e-9)
                .Select(x => (x.r.To + tw[x.i] / 2) / s.Height).ToList());
    }

    public static (double Frame, double Transom) LiningBars(JoinerySpec s)
    {
        var mulls = MullionWidths(s);
        var transoms = TransomWidths(s);
        // The widest mullion and transom are used, falling back to the defaults when there are
        // none or all are zero.
        var frameX = mulls.Length == 0 ? 0 : mulls.Max();
        var frameZ = transoms.Length == 0 ? 0 : transoms.Max();
        return (frameX > 1e-9 ? frameX : MullionOf(s), frameZ > 1e-9 ? frameZ : TransomOf(s));
    }
}
