/*
 * Converts window and door specifications into IFC joinery types and placements, and reads IFC
 * door operations and window partitionings back into specifications. Of builds an IFC type from a
 * spec: an overall operation or partitioning, one IFC panel per normalised cell in row-then-column
 * order, a lining, and a list of extra properties, with handed values reflected when mirrored.
 * Size and Place locate an element either through its host opening and wall or, for a curtain wall
 * panel, through its cell seat. FromIfc goes the other way: Door rebuilds a single row of leaves,
 * and Window rebuilds a grid and gives each cell an operation from the matching IFC panel.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The join between a window or a door and the IFC: the partitioning of the opening
/// area and the operations of its panels.
/// </summary>
public sealed class JoineryIfc : IJoineryIfc
{
    /// <summary>The IFC of an element's opening, by its own specification.</summary>
    public IfcJoineryType? Type(IModelView m, Entity type, bool mirrored)
    {
        // When the spec attribute yields no specification, there is no IFC type.
        var s = JoinerySpec.From(type.Attrs["spec"]);
        return s == null ? null : Of(s, mirrored);
    }

    public static IfcJoineryType Of(JoinerySpec spec, bool mirrored = false)
    {
        // The overall operation and sill are taken from the spec before a projecting bay is
        // developed. The panels, lining and properties are taken from the developed spec.
        var (panel, sill) = spec.IsDoor ? Joinery.DoorOperation(spec) : Joinery.WindowPartitioning(spec);

        // A projecting bay is written out developed flat.
        if (BayWindows.Projecting(spec)) { spec = BayWindows.Developed(spec); }

        var inner = Joinery.InnerRect(spec);
        // The clear width is floored at 1e-9 so that a degenerate inner rectangle cannot cause a
        // division by zero when door panel widths are turned into fractions of it.
        double clear = Math.Max(1e-9, inner.X1 - inner.X0);

        // Sorting by row, then column, fixes the order of the IFC panels and of the
        // PanelOperations list, whatever order the spec stores its cells in.
        var cells = Joinery.Normalised(spec).OrderBy(p => p.Row).ThenBy(p => p.Col).ToList();

        var panels = cells
            .Select(p =>
            {
                var loc = Joinery.PanelRect(spec, p);
                // A door panel's width is its fraction of the clear width, capped at 1 and rounded
                // to four places; 0.45 in a 0.9 clear opening gives 0.5. A window panel carries no
                // width, and its operation is handed as well as its position.
                return spec.IsDoor
                    ? new IfcJoineryPanel(Joinery.DoorPanelOperation(p.Operation),
                        Hand(Joinery.PanelPosition(spec, p, "door")),
                        Math.Round(Math.Min(1, (loc.X1 - loc.X0) / clear), 4))
                    : new IfcJoineryPanel(Hand(Joinery.WindowPanelOperation(p.Operation)),
                        Hand(Joinery.PanelPosition(spec, p, "window")), null);
            })
            .ToList();

        var psets = new List<(string, string)>();
        if (spec.IsDoor)
        {
            // A PanelOperations entry is added only for a door holding a sash or a lift-slide
            // leaf. It lists every cell's term in panel order, separated by semicolons.
            if (cells.Any(p => Joinery.IsSash(p.Operation) || Joinery.LiftSlides(p.Operation)))
            {
                psets.Add(("PanelOperations", string.Join("; ", cells.Select(p => Hand(Joinery.DoorPanelTerm(p.Operation))))));
            }
        }

        // The motion a human would call it: a leaf that lifts and slides, or tilts and slides.
        var lifting = cells.FirstOrDefault(p => Joinery.LiftSlides(p.Operation));
        if (lifting != null)
        {
            // Only the first lift-slide cell is looked at. An operation starting with lift is
            // reported as lift-and-slide, and any other as tilt-and-slide.
            psets.Add(("Opening", lifting.Operation.StartsWith("lift", StringComparison.Ordinal)
                ? "lift-and-slide" : "tilt-and-slide"));
        }

        var glazing = spec.Sash.Glazing;
        // Glazing is reported only for framed joinery whose glazing name is not empty.
        if (!string.IsNullOrEmpty(glazing) && spec.Frameless == null)
        {
            psets.Add(("Glazing", glazing));
        }

        var (alongLining, perpLining) = Joinery.LiningOffsets(spec);
        if (mirrored)
        {
            // Each fraction is reflected and the list reversed; [0.2, 0.5] gives [0.8, 0.5], then
            // [0.5, 0.8].
            alongLining = alongLining.Select(x => Math.Round(1 - x, 6)).Reverse().ToList();
        }

        var (bx, by) = Joinery.LiningBars(spec);
        var frameless = spec.Frameless;
        // Frameless joinery fills the lining from its glass and gap, with zeros where framed
        // joinery puts its frame width and threshold. A framed door's threshold is clamped at
        // zero, and a window's is always zero.
        var lining = frameless is not null
            ? new IfcJoineryLining(frameless.Glass, 0, frameless.Gap, frameless.Gap, 0,
                alongLining, perpLining)
            : new IfcJoineryLining(spec.Frame.Depth, spec.Frame.Width, bx, by,
                spec.IsDoor ? Math.Max(0, spec.Threshold) : 0, alongLining, perpLining);

        // A garage door also carries the IFC operation of its mechanism.
        var operation = GarageDoors.KindOf(spec) is { } kind ? GarageDoors.Operation(kind).OperationType : null;
        // Properties stays null rather than an empty list when nothing was added, and Operation4X3
        // is set only when the spec is a garage door.
        return new IfcJoineryType(
            spec.IsDoor,
            Hand(panel),
            sill != null ? HandText(sill) : null,
            panels,
            lining)
        {
            Operation4X3 = operation != null ? Hand(operation) : null,
            Properties = psets.Count > 0 ? psets : null,
        };

        // Hand reflects a value only when the type is mirrored; otherwise the value passes through
        // unchanged.
        string Hand(string v) => mirrored ? IfcHands.Mirror(v) : v;

        // Text with lower case letters is mirrored as text, an IFC code as a hand.
        string HandText(string u) => !mirrored ? u
            : !u.Any(char.IsLower) ? IfcHands.Mirror(u) : IfcHands.MirrorText(u);
    }

    /// <summary>
    /// The size comes from the curtain cell seat's spec when there is one. Otherwise it comes from
    /// the opening's spec, but only for an element with its own size; any other element has no
    /// size.
    /// </summary>
    public (double Width, double Height)? Size(IModelView m, Entity element)
    {
        var seat = CurtainCells.SeatOf(m, element);
        var s = seat?.Spec ?? (Openings.HasOwnSize(element) ? Openings.SpecOf(m, element.Id) : null);
        return s == null ? null : (s.Width, s.Height);
    }

    /// <summary>
    /// An element in an opening is placed from its wall's frame at the opening's position. With no
    /// opening, a curtain cell seat without a problem is used instead. An opening without a wall,
    /// or a seat reporting a problem, gives no place.
    /// </summary>
    public IfcJoineryPlace? Place(IModelView m, Entity element)
    {
        var opening = Openings.OpeningOf(m, element.Id);
        var wall = opening == null ? null : Openings.WallOf(m, opening.Id);
        if (opening == null)
        {
            // The panels of a curtain wall are joinery, but they sit neither in an opening
            // nor in a wall's outside face: their place is their cells' own.
            var s = CurtainCells.SeatOf(m, element);
            if (s is { Problem: null })
            {
                return PlaceIn(element, s.Frame, s.Placed);
            }
        }

        if (opening == null || wall == null)
        {
            return null;
        }

        var placed = Openings.Place(m, opening);
        var f = Openings.FrameOf(m, wall, placed.Along);
        return PlaceIn(element, f, placed);
    }

    private static IfcJoineryPlace PlaceIn(Entity element, Openings.WallFrame f, Openings.Placed placed)
    {
        // Each flag turns one sign, and the place is reported as mirrored only when exactly one
        // flag is set, since two flips cancel.
        int hand = element.Bool("flipHand") ? -1 : 1;
        int side = element.Bool("flipSide") ? -1 : 1;
        var right = f.Left * side;
        // The normal is the right axis turned a quarter turn clockwise, so flipping the side
        // reverses both the right axis and the facing direction.
        var normal = new Vec2(right.Y, -right.X);
        // The outside face is the frame's YMin side, or its YMax side when the element is flipped
        // to the other side.
        double outsideFace = side > 0 ? f.YMin : f.YMax;
        double bottom = placed.FillSill;
        // The anchor sits on the outside face at the fill sill height, offset along the normal by
        // half the width; the width is taken from the spec when one is present.
        var pos = f.At(placed.Along, outsideFace, bottom)
            - new Vec3(normal.X, normal.Y, 0) * ((placed.Spec?.Width ?? placed.Width) / 2);
        return new IfcJoineryPlace(pos, new Vec3(normal.X, normal.Y, 0), new Vec3(right.X, right.Y, 0),
            hand * side < 0);
    }

    // The operation Zensaren names an IFC window panel's operation by.
    private static string? Zensaren(string? ifc) => ifc switch
    {
        "FIXEDCASEMENT" => "fixed",
        "SIDEHUNGLEFTHAND" => "side-left",
        "SIDEHUNGRIGHTHAND" => "side-right",
        "TILTANDTURNLEFTHAND" => "tilt-turn-left",
        "TILTANDTURNRIGHTHAND" => "tilt-turn-right",
        "BOTTOMHUNG" => "bottom-hung",
        "TOPHUNG" => "top-hung",
        "PIVOTHORIZONTAL" => "pivot-horizontal",
        "PIVOTVERTICAL" => "pivot-vertical",
        "SLIDINGVERTICAL" => "sliding-vertical",
        _ => null,
    };

    /// <summary>
    /// Maps an IFC door operation to its leaves from left to right; for example, SWING_FIXED_RIGHT
    /// gives a fixed panel, then a right-hand swing. An unknown operation gives null, so the
    /// user-defined type or the panels are tried instead.
    /// </summary>
    private static string[]? Leaves(string op) => op switch
    {
        "SINGLE_SWING_LEFT" => ["swing-left"],
        "SINGLE_SWING_RIGHT" => ["swing-right"],
        "DOUBLE_SWING_LEFT" => ["double-acting-left"],
        "DOUBLE_SWING_RIGHT" => ["double-acting-right"],
        "SLIDING_TO_LEFT" => ["door-sliding-left"],
        "SLIDING_TO_RIGHT" => ["door-sliding-right"],
        "FOLDING_TO_LEFT" => ["folding-left"],
        "FOLDING_TO_RIGHT" => ["folding-right"],
        "SWING_FIXED_LEFT" => ["swing-left", "fixed"],
        "SWING_FIXED_RIGHT" => ["fixed", "swing-right"],
        "DOUBLE_DOOR_SINGLE_SWING" => ["swing-left", "swing-right"],
        "DOUBLE_DOOR_SINGLE_SWING_OPPOSITE_LEFT" => ["swing-left", "swing-left"],
        "DOUBLE_DOOR_SINGLE_SWING_OPPOSITE_RIGHT" => ["swing-right", "swing-right"],
        "DOUBLE_DOOR_DOUBLE_SWING" => ["double-acting-left", "double-acting-right"],
        "DOUBLE_DOOR_SLIDING" => ["door-sliding-left", "door-sliding-right"],
        "DOUBLE_DOOR_FOLDING" => ["folding-left", "folding-right"],
        _ => null,
    };

    /// <summary>
    /// Ranks LEFT first, RIGHT last, and any other or missing position between them. OrderBy is
    /// stable, so panels with the same rank keep their IFC order.
    /// </summary>
    private static int Order(string? position)
        => position switch { "LEFT" => 0, "RIGHT" => 2, _ => 1 };

    /// <summary>
    /// The specification an element goes back to from an IFC door's operation or a window's
    /// partitioning and its panels, on its own base specification.
    /// </summary>
    public static JoinerySpec? FromIfc(JoinerySpec baseSpec, string? operation,
        string? userDefined, IReadOnlyList<IfcJoineryPanel>? panels)
    {
        // NOTDEFINED and the empty string count as no operation, and a missing panel list counts
        // as empty, so Door and Window need no null checks on panels.
        operation = operation is "NOTDEFINED" or "" ? null : operation;
        panels ??= [];
        return baseSpec.IsDoor ? Door(baseSpec, operation, userDefined, panels) : Window(baseSpec, operation, panels);
    }

    private static JoinerySpec? Door(JoinerySpec s, string? operation, string? userDefined,
        IReadOnlyList<IfcJoineryPanel> panels)
    {
        // A garage door says which it is in its operation type; with no operation, a single
        // rolling-up panel is read as a roller.
        var kind = GarageDoors.FromIfc(operation, userDefined)
            ?? ((operation is null or "USERDEFINED") && panels.Count == 1 && panels[0].Operation == "ROLLINGUP"
                ? "roller" : null);
        // A garage door becomes a single cell of its kind, with no mullions, no meeting and no
        // threshold.
        if (kind != null)
        {
            return s with
            {
                Columns = [1], Rows = [1],
                Panels = [new JoineryPanel(0, 0, kind, 1, 1)],
                Mullions = null, Meeting = null, Threshold = 0,
            };
        }

        string[]? leaves = operation != null ? Leaves(operation) : null;
        double[]? widths = null;
        // Where the operation names no leaves, the user-defined type may list them, joined by '+'.
        if (leaves == null && !string.IsNullOrEmpty(userDefined))
        {
            var names = userDefined.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // For example, "swing-left + fixed" gives two leaves. If any name is not fixed, a door
            // leaf or a sash, the whole list is ignored.
            if (names.Length > 0 && names.All(o => o == "fixed" || Joinery.IsDoorLeaf(o) || Joinery.IsSash(o)))
            {
                leaves = names;
            }
        }

        if (panels.Count > 0)
        {
            var ordered = panels.OrderBy(p => Order(p.Position)).ToList();
            // A SLIDING_TO operation's direction becomes the direction of every lift-slide or
            // tilt-slide leaf read from the panels.
            string? hand = operation == "SLIDING_TO_LEFT" ? "left" : operation == "SLIDING_TO_RIGHT" ? "right" : null;

            // Panels with operations the door's operation cannot say are read one by one.
            bool atRisk = ordered.Any(p =>
                p.Operation is "LIFTANDSLIDE" or "TILTANDSLIDE" || Zensaren(p.Operation) is { } l && l != "fixed");
            // The panels replace the leaves when there are none. They also replace them when a
            // panel is at risk and either the counts agree or one named leaf faces two panels.
            if (leaves == null || (atRisk && (leaves.Length == ordered.Count
                || (leaves.Length == 1 && ordered.Count == 2))))
            {
                // Each panel becomes a leaf in left-to-right order. Without a hand from the
                // operation, a lift-slide or tilt-slide leaf in the LEFT position slides right,
                // and in any other position it slides left. An unknown operation is read as fixed.
                leaves = ordered
                    .Select(p => p.Operation switch
                    {
                        "SWINGING" => p.Position == "RIGHT" ? "swing-right" : "swing-left",
                        "DOUBLE_ACTING" => p.Position == "RIGHT" ? "double-acting-right" : "double-acting-left",
                        "SLIDING" => p.Position == "RIGHT" ? "door-sliding-right" : "door-sliding-left",
                        "FOLDING" => p.Position == "RIGHT" ? "folding-right" : "folding-left",
                        "LIFTANDSLIDE" => "lift-slide-" + (hand ?? (p.Position == "LEFT" ? "right" : "left")),
                        "TILTANDSLIDE" => "tilt-slide-" + (hand ?? (p.Position == "LEFT" ? "right" : "left")),
                        "SLIDINGHORIZONTAL" => p.Position == "RIGHT" ? "sliding-right" : "sliding-left",
                        _ => Zensaren(p.Operation) ?? "fixed",
                    })
                    .ToArray();
            }

            // Panel widths are used only when there is one panel per leaf and every width lies in
            // (0, 1]; otherwise the default widths apply.
            if (ordered.Count == leaves.Length)
            {
                // Widths given as fractions of the clear opening, one per leaf, are the columns.
                if (ordered.All(p => p.Width is > 0 and <= 1))
                {
                    widths = ordered.Select(p => p.Width!.Value).ToArray();
                }
            }
        }

        // A door with no leaves from any source cannot be rebuilt, so no specification is
        // returned.
        if (leaves == null || leaves.Length == 0)
        {
            return null;
        }

        // With no widths, a leaf beside a fixed panel takes two parts to its one.
        widths ??= leaves.Length == 2 && leaves.Contains("fixed")
            ? leaves.Select(l => l == "fixed" ? 1.0 : 2.0).ToArray()
            : leaves.Select(_ => 1.0).ToArray();

        // All leaves sit in one row, one column each, in order. With no widths, [swing-left,
        // fixed] gets columns [2, 1].
        return s with
        {
            Columns = widths,
            Rows = [1],
            Panels = leaves
                .Select((op, i) => new JoineryPanel(i, 0, op, 1, 1))
                .ToArray(),
        };
    }

    /// <summary>
    /// Every cell first gets a default operation from its place in the grid, and a matching IFC
    /// panel can then override it.
    /// </summary>
    private static JoinerySpec? Window(JoinerySpec s, string? partitioning, IReadOnlyList<IfcJoineryPanel> panels)
    {
        // A partitioning IFC names is the grid it gives; any other is read from the panels,
        // one column each.
        (double[] Cols, double[] Rows, List<JoineryPanel> Cells)? grid = partitioning switch
        {
            "SINGLE_PANEL" => ([1], [1], [new JoineryPanel(0, 0)]),
            "DOUBLE_PANEL_VERTICAL" => ([1, 1], [1], [new JoineryPanel(0, 0), new JoineryPanel(1, 0)]),
            "TRIPLE_PANEL_VERTICAL" => ([1, 1, 1], [1], [new JoineryPanel(0, 0), new JoineryPanel(1, 0), new JoineryPanel(2, 0)]),
            "DOUBLE_PANEL_HORIZONTAL" => ([1], [1, 1], [new JoineryPanel(0, 0), new JoineryPanel(0, 1)]),
            "TRIPLE_PANEL_HORIZONTAL" => ([1], [1, 1, 1], [new JoineryPanel(0, 0), new JoineryPanel(0, 1), new JoineryPanel(0, 2)]),
            "TRIPLE_PANEL_BOTTOM" => ([1, 1], [1, 1], [new JoineryPanel(0, 0, "", 2), new JoineryPanel(0, 1), new JoineryPanel(1, 1)]),
            "TRIPLE_PANEL_TOP" => ([1, 1], [1, 1], [new JoineryPanel(0, 0), new JoineryPanel(1, 0), new JoineryPanel(0, 1, "", 2)]),
            "TRIPLE_PANEL_LEFT" => ([1, 1], [1, 1], [new JoineryPanel(0, 0, "", 1, 2), new JoineryPanel(1, 0), new JoineryPanel(1, 1)]),
            "TRIPLE_PANEL_RIGHT" => ([1, 1], [1, 1], [new JoineryPanel(0, 0), new JoineryPanel(0, 1), new JoineryPanel(1, 0, "", 1, 2)]),
            _ => null,
        };
        if (grid == null)
        {
            // An unnamed partitioning is rebuilt only from one to six panels, as that many equal
            // columns in a single row.
            if (panels.Count is 0 or > 6)
            {
                return null;
            }

            int n = panels.Count;
            grid = (Enumerable.Repeat(1.0, n).ToArray(), [1.0],
                Enumerable.Range(0, n).Select(i => new JoineryPanel(i, 0)).ToList());
        }

        var (cols, rows, cells) = grid.Value;
        // A lone cell tilts and turns. So does the cell in column 0 of row 0, and the row-0 cell
        // of a single column. The rightmost row-0 cell is side-hung right when row 0 holds more
        // than one cell, and every other cell is fixed. TRIPLE_PANEL_VERTICAL gives
        // tilt-turn-left, fixed, side-right.
        var ops = cells.Select(c => (string?)
            (cells.Count == 1 ? "tilt-turn-left"
            : cols.Length > 1 && c.Col == 0 && c.Row == 0 ? "tilt-turn-left"
            : cols.Length > 1 && c.Col + c.ColSpan == cols.Length && c.Row == 0 && cells.Count(x => x.Row == 0) > 1 ? "side-right"
            : rows.Length > 1 && cols.Length == 1 && c.Row == 0 ? "tilt-turn-left"
            : "fixed")).ToArray();

        // Each cell takes the panel at its position; an operation Zensaren has no name for
        // leaves the cell as it was.
        var left = panels.ToList();
        // Lit takes the first unused panel that matches and removes it, so each IFC panel feeds at
        // most one cell.
        IfcJoineryPanel? Lit(Func<IfcJoineryPanel, bool> where)
        {
            var found = left.FirstOrDefault(where);
            if (found != null)
            {
                left.Remove(found);
            }

            return found;
        }
        for (int i = 0; i < cells.Count; i++)
        {
            var c = cells[i];
            // In a single row the position follows the column; in a single column it follows the
            // row, with row 0 as BOTTOM. In a two-way grid, a full-width cell is BOTTOM or TOP and
            // any other cell is LEFT or RIGHT by its column. TRIPLE_PANEL_BOTTOM gives BOTTOM,
            // LEFT, RIGHT.
            string? position = cells.Count == 1 ? null
                : cols.Length > 1 && rows.Length == 1 ? (c.Col == 0 ? "LEFT" : c.Col + c.ColSpan == cols.Length ? "RIGHT" : "MIDDLE")
                : cols.Length == 1 ? (c.Row == 0 ? "BOTTOM" : c.Row + c.RowSpan == rows.Length ? "TOP" : "MIDDLE")
                : (c.ColSpan == cols.Length ? (c.Row == 0 ? "BOTTOM" : "TOP") : c.RowSpan == rows.Length ? (c.Col == 0 ? "LEFT" : "RIGHT") : (c.Col == 0 ? "LEFT" : "RIGHT"));
            // A cell spanning the whole width or height of a multi-cell grid falls back to a
            // MIDDLE panel when no panel carries its own position.
            bool spanned = cells.Count > 1 && (c.ColSpan == cols.Length && cols.Length > 1 || c.RowSpan == rows.Length && rows.Length > 1);
            // A lone cell has no position and takes the first panel, whatever that panel's
            // position.
            var panel = position != null
                ? Lit(x => x.Position == position) ?? (spanned ? Lit(x => x.Position == "MIDDLE") : null)
                : Lit(_ => true);
            // An operation that Zensaren names takes precedence, then horizontal sliding; anything
            // else leaves the default operation in place.
            if (panel is { Operation: { Length: > 0 } sub } && Zensaren(sub) is { } back)
            {
                ops[i] = back;
            }
            else if (panel?.Operation == "SLIDINGHORIZONTAL")
            {
                // A panel sliding horizontally reads as sliding right only in the RIGHT position,
                // and as sliding left anywhere else.
                ops[i] = position == "RIGHT" ? "sliding-right" : "sliding-left";
            }
        }

        // Only the grid and the operations change; each cell keeps its column, row and spans.
        return s with
        {
            Columns = cols,
            Rows = rows,
            Panels = cells.Select((c, i) => c with { Operation = ops[i] }).ToArray(),
        };
    }
}
