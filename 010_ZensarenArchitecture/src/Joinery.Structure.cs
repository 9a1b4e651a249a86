using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Architecture;

public static partial class Joinery
{
    // ----- bars, and the solids of a fitting -----

    /// <summary>One leaf of a meeting pair: the rebate's or the astragal's share of it, and where its grip stands.</summary>
    private sealed record LeafMeeting(JoineryPair Pair, JoineryPanel Panel, CellRect Cell, JoineryMeeting? Setting)
    {
        /// <summary>
        /// Panel records compare by value, so an identical copy would count as the same leaf.
        /// </summary>
        public bool IsLeft => Pair.Left == Panel;

        public bool IsActive => Pair.Active == Panel;

        public double X => IsLeft ? Cell.X1 : Cell.X0;

        private int Into => IsLeft ? -1 : 1;

        /// <summary>
        /// Only a rebate splits its width between the two leaves; the astragal and butt kinds take
        /// none off the body.
        /// </summary>
        private double Half => Pair.Kind == "rebated" ? Setting!.WidthOf / 2 : 0;

        /// <summary>The leaf running to the meeting edge (to the rebate's middle).</summary>
        public CellRect Body => IsLeft
            ? Cell with { X1 = Cell.X1 - Half }
            : Cell with { X0 = Cell.X0 + Half };

        /// <summary>A meeting leaf carries a grip when it is the active leaf, or when there is no meeting rule at all.</summary>
        public bool HasHandle => Setting == null || IsActive;

        /// <summary>The cell the grip is placed in: clear of the astragal on the active leaf, else the body.</summary>
        public CellRect HandleRect => Pair.Kind == "astragal" && IsActive
            ? IsLeft ? Body with { X1 = X - Setting!.WidthOf / 2 } : Body with { X0 = X + Setting!.WidthOf / 2 }
            : Body;

        public IEnumerable<JoineryBox> Boxes(JoinerySpec s, double y0, double y1)
        {
            // Without a meeting rule the pair is a plain butt and draws nothing here.
            if (Setting == null) yield break;
            // Under an arched head the meeting edge stops at the lower of the pane tops either side of it.
            var arch = JoineryShapes.PaneTop(s, Cell);
            // Null from PaneTop means a flat top at the cell's height.
            var top = arch != null ? Math.Min(arch(X - Setting.WidthOf / 2), arch(X + Setting.WidthOf / 2)) : Cell.Z1;
            if (Pair.Kind == "rebated")
            {
                // The active leaf's rebate fills the back half of the depth, the inactive one's
                // the front half, so together they lap over the full depth.
                var x0 = IsActive ? y0 : (y0 + y1) / 2;
                var x1 = IsActive ? (y0 + y1) / 2 : y1;
                yield return new("leaf", new(X - Half, x0, Cell.Z0), new(X + Half, x1, top));
            }
            else if (Pair.Kind == "astragal" && IsActive)
                yield return new("leaf", new(X - Setting.WidthOf / 2, y0 - Setting.ThicknessOf, Cell.Z0), new(X + Setting.WidthOf / 2, y0, top));

            // The inactive leaf's bolts: 200 mm long, 30 mm from the foot and from the top.
            if (!IsActive && Setting.Bolts)
            {
                // Bolts start at the inner edge of the astragal or rebate and run 12 to 32 mm into
                // the leaf.
                var inner = X + Into * (Pair.Kind == "astragal" ? Setting.WidthOf / 2 : Half);
                var near = inner + Into * 0.012;
                var far = inner + Into * 0.032;
                // Each bolt is 0.2 m long, 30 mm in from the foot and from the top.
                foreach (var (from, to) in new[] { (Cell.Z0 + 0.03, Cell.Z0 + 0.23), (top - 0.23, top - 0.03) })
                    yield return new("hardware", new(Math.Min(near, far), y0 - 0.005, from), new(Math.Max(near, far), y0, to));
            }
        }
    }

    /// <summary>The mullions, the transoms and their crossings, each left out where a panel spans it; beside a leaf that slides past
    /// a mullion, the mullion gives way to the leaf's track.</summary>
    private static IEnumerable<JoineryBox> Bars(JoinerySpec s, List<JoineryPanel> panels, double y0, double y1, double track = 0)
    {
        var (cols, rows) = Grid(s);
        // Every leaf sliding past a mullion, with the mullion it passes.
        var past = panels.Select(p => (Panel: p, Boundary: SlidesPast(s, panels, p))).Where(x => x.Boundary.HasValue).ToList();
        var arched = JoineryShapes.ArchedPanes(s);

        // A panel crossing the mullion at this boundary in this row removes that piece of it.
        bool SpansColumns(int boundary, int row)
            => panels.Any(p => p.Col <= boundary && p.Col + p.ColSpan - 1 > boundary && p.Row <= row && p.Row + p.RowSpan - 1 >= row);
        bool SpansRows(int boundary, int col)
            => panels.Any(p => p.Row <= boundary && p.Row + p.RowSpan - 1 > boundary && p.Col <= col && p.Col + p.ColSpan - 1 >= col);
        JoineryBox Bar(double x0, double x1, double z0, double z1) => new("frame", new(x0, y0, z0), new(x1, y1, z1));
        (double Lo, double Hi) Depth(int boundary, int row)
        {
            // Each passing leaf shaves its own track's depth off the mullion: an inner-track leaf
            // from the back, any other from the front.
            var (lo, hi) = (y0, y1);
            foreach (var (panel, _) in past.Where(x => x.Boundary == boundary && x.Panel.Row <= row && x.Panel.Row + x.Panel.RowSpan - 1 >= row))
            {
                if (TrackOf(s, panels, panel) < 0) lo = Math.Max(lo, y0 + track);
                else hi = Math.Min(hi, y1 - track);
            }

            return (lo, hi);
        }

        for (var c = 0; c < cols.Count - 1; c++)
            for (var r = 0; r < rows.Count; r++)
            {
                if (SpansColumns(c, r)) continue;
                var (lo, hi) = Depth(c, r);
                // Where both tracks take the whole depth nothing of the mullion is left to draw.
                if (!(hi - lo > 1e-6)) continue;
                // In the top row of an arched fitting the mullion is cut to the arch, so it is
                // drawn as a prism up to the head.
                if (arched && r == rows.Count - 1)
                {
                    double x0 = cols[c].To, x1 = cols[c + 1].From;
                    yield return JoineryShapes.Prism("frame",
                        [new Vec2(x0, rows[r].From), new Vec2(x1, rows[r].From),
                         new Vec2(x1, JoineryShapes.Top(s, x1, s.Frame.Width)), new Vec2(x0, JoineryShapes.Top(s, x0, s.Frame.Width))], lo, hi);
                }
                else yield return new JoineryBox("frame", new(cols[c].To, lo, rows[r].From), new(cols[c + 1].From, hi, rows[r].To));
            }

        for (var r = 0; r < rows.Count - 1; r++)
            for (var c = 0; c < cols.Count; c++)
                if (!SpansRows(r, c))
                    yield return Bar(cols[c].From, cols[c].To, rows[r].To, rows[r + 1].From);

        // A crossing is left out only when panels span all four bars meeting there.
        for (var c = 0; c < cols.Count - 1; c++)
            for (var r = 0; r < rows.Count - 1; r++)
                if (!(SpansColumns(c, r) && SpansColumns(c, r + 1) && SpansRows(r, c) && SpansRows(r, c + 1)))
                    yield return Bar(cols[c].To, cols[c + 1].From, rows[r].To, rows[r + 1].From);
    }

    /// <summary>The four members of a rectangular surround <paramref name="w"/> wide: two stiles over the full height, two rails between.</summary>
    private static IEnumerable<JoineryBox> Ring(CellRect r, double w, double y0, double y1, string role)
    {
        // The stiles take the full height and the rails sit between them, so corners are never
        // drawn twice.
        yield return new JoineryBox(role, new(r.X0, y0, r.Z0), new(r.X0 + w, y1, r.Z1));
        yield return new JoineryBox(role, new(r.X1 - w, y0, r.Z0), new(r.X1, y1, r.Z1));
        yield return new JoineryBox(role, new(r.X0 + w, y0, r.Z0), new(r.X1 - w, y1, r.Z0 + w));
        yield return new JoineryBox(role, new(r.X0 + w, y0, r.Z1 - w), new(r.X1 - w, y1, r.Z1));
    }

    /// <summary>A member drawn in each outline of its section, or plain where the section has none.</summary>
    private static IEnumerable<JoineryBox> WithSection(JoineryBox box, JsonObject? section, bool upright, int inward)
    {
        // With no outlines the box is drawn plain; with several, one copy per outline.
        var outlines = MemberOutline.Of(section);
        if (outlines.Count == 0)
        {
            yield return box;
            yield break;
        }

        foreach (var outline in outlines)
            yield return box with { Member = new JoineryMember(outline, upright, inward) };
    }

    private static IEnumerable<JoineryBox> SectionRing(CellRect r, double w, double y0, double y1, string role, JsonObject? section)
    {
        // The inward sign points each member toward the opening: the left stile and foot rail +1,
        // the right stile and head rail −1.
        foreach (var b in WithSection(new JoineryBox(role, new(r.X0, y0, r.Z0), new(r.X0 + w, y1, r.Z1)), section, true, 1))
            yield return b;
        foreach (var b in WithSection(new JoineryBox(role, new(r.X1 - w, y0, r.Z0), new(r.X1, y1, r.Z1)), section, true, -1))
            yield return b;
        foreach (var b in WithSection(new JoineryBox(role, new(r.X0 + w, y0, r.Z0), new(r.X1 - w, y1, r.Z0 + w)), section, false, 1))
            yield return b;
        foreach (var b in WithSection(new JoineryBox(role, new(r.X0 + w, y0, r.Z1 - w), new(r.X1 - w, y1, r.Z1)), section, false, -1))
            yield return b;
    }

    private static CellRect Inset(CellRect r, double d) => new(r.X0 + d, r.X1 - d, r.Z0 + d, r.Z1 - d);

    /// <summary>The boards along the frame: a window's along its foot, a door's at the top of each solid bottom panel.</summary>
    private static IEnumerable<JoineryBox> Boards(JoinerySpec s, double y0, double y1, CellRect outer)
    {
        // Window and door boards differ: a window's run the full width at the foot, a door's sit
        // only over solid bottom panels.
        if (!s.IsDoor)
        {
            // A window's boards run along the foot of the frame, 25 mm high.
            if (s.Board.Interior > 0) yield return new("board", new(outer.X0, y0 - s.Board.Interior, 0), new(outer.X1, y0, 0.025));
            if (s.Board.Exterior > 0) yield return new("board", new(outer.X0, y1, 0), new(outer.X1, y1 + s.Board.Exterior, 0.025));
            yield break;
        }

        if (s.Board.Interior <= 0 && s.Board.Exterior <= 0) yield break;
        // A frameless door has no parapet, so no boards.
        if (s.Frameless != null) yield break;
        var cols = Grid(s).Columns;
        foreach (var panel in Normalised(s).Where(p => p.Row == 0))
            if (ParapetTop(s, panel) is { } top)
            {
                var mullions = MullionWidths(s);
                // An edge panel's board runs to the outer edge; an inner one stops at the middle
                // of the bar beside it.
                var left = panel.Col == 0 ? outer.X0 : cols[panel.Col].From - mullions[panel.Col - 1] / 2;
                var right = panel.Col + panel.ColSpan - 1 is var last && last == cols.Count - 1 ? outer.X1 : cols[last].To + mullions[last] / 2;
                if (s.Board.Interior > 0) yield return new("board", new(left, y0 - s.Board.Interior, top - 0.025), new(right, y0, top));
                if (s.Board.Exterior > 0) yield return new("board", new(left, y1, top - 0.025), new(right, y1 + s.Board.Exterior, top));
            }
    }

    /// <summary>The glazing bars of a pane, clipped to the pane's outline where it has one.</summary>
    private static IEnumerable<JoineryBox> Muntins(JoinerySpec s, CellRect pane, double y, double depth, IReadOnlyList<Vec2>? outline = null)
    {
        if (s.Muntins is not { } muntins || muntins.Pattern == "none") yield break;
        // The bars are at least 10 mm thicker than the glass, or half the given depth if that is
        // more.
        var thickness = Math.Max(s.Sash.GlassThickness + 0.01, depth * 0.5);
        // The bar width is held between 8 mm and 0.1 m.
        var width = Math.Clamp(muntins.Width, 0.008, 0.1);
        foreach (var line in JoineryShapes.MuntinLines(muntins, pane))
        {
            (Vec2, Vec2)? clipped = outline == null ? (line.Item1, line.Item2) : JoineryShapes.ClipConvex(line.Item1, line.Item2, outline);
            // A line wholly outside the outline clips to nothing and is skipped.
            if (clipped is not (var c0, var c1)) continue;
            if (JoineryShapes.Bar("muntin", c0, c1, width, y - thickness / 2, y + thickness / 2) is { } bar) yield return bar;
        }
    }
}
