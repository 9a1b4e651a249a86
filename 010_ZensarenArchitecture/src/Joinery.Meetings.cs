/*
 * Lays the fitting out as a grid and places its panels in it. Splits divides an interval into
 * weighted spans separated by bars; Grid applies it across the columns with mullions and up the
 * rows with transoms inside InnerRect. Normalised turns the declared panels into a cover of that
 * grid with no overlaps. PanelRect, Meetings, TrackOf and SlidesPast read the grid and the
 * normalised panels to size each cell, pair meeting door leaves and assign sliding tracks.
 * Mirrored and IsMirrored deal with the fitting's hand.
 */
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class Joinery
{
    // ----- the array: where every cell is, edge to edge -----

    private static List<(double From, double To)> Splits(double[] weights, double from, double to, double[] bars)
    {
        // Negative weights count as zero; when all weights are zero the total becomes 1, so every
        // span has size 0 instead of dividing by zero.
        var total = weights.Sum(w => Math.Max(w, 0));
        if (total == 0) total = 1;
        // The free length is what the bars leave; from -0.5 to 0.5 with weights [1, 2] and bars
        // [0.1], free is 0.9 and the spans are (-0.5, -0.2) and (-0.1, 0.5).
        var free = to - from - bars.Sum();
        var spans = new List<(double From, double To)>();
        var at = from;
        for (var i = 0; i < weights.Length; i++)
        {
            var size = free * Math.Max(weights[i], 0) / total;
            spans.Add((at, at + size));
            // A bar follows every span but the last, so bars needs at least weights.Length - 1
            // entries.
            at += size + (i < weights.Length - 1 ? bars[i] : 0);
        }

        return spans;
    }

    /// <summary>The columns across and the rows up the opening, between the mullions and the transoms.</summary>
    public static (List<(double From, double To)> Columns, List<(double From, double To)> Rows) Grid(JoinerySpec s)
    {
        var inner = InnerRect(s);
        return (Splits(s.Columns, inner.X0, inner.X1, MullionWidths(s)), Splits(s.Rows, inner.Z0, inner.Z1, TransomWidths(s)));
    }

    /// <summary>
    /// A frameless fitting's gap stands in for both the mullion and the transom width.
    /// </summary>
    public static double MullionOf(JoinerySpec s) => s.Frameless?.Gap ?? s.Frame.Mullion;

    public static double TransomOf(JoinerySpec s) => s.Frameless?.Gap ?? s.Frame.Transom;

    /// <summary>
    /// A per-bar width applies only to a framed fitting and only when it is finite; it is clamped
    /// at 0, and otherwise the fallback is used.
    /// </summary>
    private static double At(JoinerySpec s, double?[]? list, int i, double fallback)
        => s.Frameless == null && list != null && i < list.Length && list[i] is { } v && double.IsFinite(v) ? Math.Max(0, v) : fallback;

    /// <summary>
    /// There is one width per gap between columns, so a single column gives an empty array.
    /// </summary>
    public static double[] MullionWidths(JoinerySpec s)
        => Enumerable.Range(0, Math.Max(0, s.Columns.Length - 1)).Select(i => At(s, s.Mullions, i, MullionOf(s))).ToArray();

    public static double[] TransomWidths(JoinerySpec s)
        => Enumerable.Range(0, Math.Max(0, s.Rows.Length - 1)).Select(i => At(s, s.Transoms, i, TransomOf(s))).ToArray();

    private static bool HingedLeft(string op) => op is "swing-left" or "double-acting-left";

    private static bool HingedRight(string op) => op is "swing-right" or "double-acting-right";

    /// <summary>The pairs of a door's hinged leaves meeting without a mullion between them.</summary>
    public static List<JoineryPair> Meetings(JoinerySpec s)
    {
        var pairs = new List<JoineryPair>();
        // Only framed doors have meeting leaves.
        if (s.Frameless != null || !s.IsDoor) return pairs;
        var mullions = MullionWidths(s);
        var panels = Normalised(s);
        for (var i = 0; i < mullions.Length; i++)
        {
            // A mullion with any width separates the leaves, so only zero-width joints can pair.
            if (mullions[i] > 1e-9) continue;
            // The left leaf must end at column i hinged on the left, and the right leaf must start
            // at column i + 1 hinged on the right.
            var left = panels.FirstOrDefault(p => p.Col + p.ColSpan - 1 == i && HingedLeft(p.Operation));
            var right = panels.FirstOrDefault(p => p.Col == i + 1 && HingedRight(p.Operation));
            // The two leaves must share at least one row.
            if (left == null || right == null || left.Row + left.RowSpan <= right.Row || right.Row + right.RowSpan <= left.Row) continue;
            var meeting = s.Meeting;
            // A configured kind applies only when both leaves are plain swing leaves;
            // double-acting pairs, or pairs with no setting, butt.
            var kind = meeting == null || !left.Operation.StartsWith("swing") || !right.Operation.StartsWith("swing") ? "butt" : meeting.Kind;
            // The right leaf is active unless the setting names the left one.
            var activeLeft = meeting?.Active == "left";
            pairs.Add(new JoineryPair(i, left, right, activeLeft ? left : right, activeLeft ? right : left, kind));
        }

        return pairs;
    }

    /// <summary>A panel's cell, over its spans; a sliding leaf reaches past the mullion it runs by.</summary>
    public static CellRect PanelRect(JoinerySpec s, JoineryPanel p)
    {
        var (cols, rows) = Grid(s);
        // Spans that run past the grid are clamped to its last column and row.
        var lastCol = Math.Min(cols.Count - 1, p.Col + p.ColSpan - 1);
        var lastRow = Math.Min(rows.Count - 1, p.Row + p.RowSpan - 1);
        // A door sash standing on its own rail starts one frame width higher.
        var bottom = rows[p.Row].From + (RailUnder(s, p) ? s.Frame.Width : 0);
        var rect = new CellRect(cols[p.Col].From, cols[lastCol].To, bottom, rows[lastRow].To);
        // For a right-sliding leaf the boundary is its last column, so X1 reaches the next
        // column's start and covers the mullion. For a left-sliding leaf the boundary is before
        // its first column, so X0 reaches back to the previous column's end.
        if (SlidesPast(s, Normalised(s), p) is { } past)
            rect = past <= lastCol - 1 ? rect with { X0 = cols[past].To } : rect with { X1 = cols[past + 1].From };
        return rect;
    }

    public static bool HasTracks(JoinerySpec s, List<JoineryPanel> panels)
    {
        // A frameless fitting has no tracks.
        if (s.Frameless != null) return false;
        // A door has tracks only with a lift- or tilt-slide leaf, and a window only with a
        // horizontal sliding sash.
        if (s.IsDoor && panels.Any(p => LiftSlides(p.Operation))) return true;
        return !s.IsDoor && panels.Any(p => p.Operation is "sliding-left" or "sliding-right");
    }

    /// <summary>The track a panel runs on: -1 the inner, 1 the outer, 0 none.</summary>
    public static int TrackOf(JoinerySpec s, List<JoineryPanel> panels, JoineryPanel p)
    {
        if (!HasTracks(s, panels)) return 0;
        if (s.IsDoor && LiftSlides(p.Operation)) return -1;
        // With tracks present, a fixed light in the bottom row stands on the outer track, and one
        // in any other row on none.
        if (p.Operation == "fixed") return p.Row == 0 ? 1 : 0;
        if (!s.IsDoor && p.Operation is "sliding-left" or "sliding-right")
            return panels.Count(q => q.Row == p.Row && q.Operation is "sliding-left" or "sliding-right") <= 1 || p.Col % 2 != 1 ? -1 : 1;
        return 0;
    }

    /// <summary>The mullion a sliding leaf runs past, onto a neighbour on another track; null where it does not.</summary>
    public static int? SlidesPast(JoinerySpec s, List<JoineryPanel> panels, JoineryPanel p)
    {
        var doorTrack = s.IsDoor && LiftSlides(p.Operation);
        var windowTrack = !s.IsDoor && p.Operation is "sliding-left" or "sliding-right";
        if (!doorTrack && !windowTrack) return null;
        var track = TrackOf(s, panels, p);
        if (track == 0) return null;
        var right = p.Operation.EndsWith("-right", StringComparison.Ordinal);
        // The boundary is the mullion index on the side the leaf slides toward.
        var boundary = right ? p.Col + p.ColSpan - 1 : p.Col - 1;
        var mullions = MullionWidths(s);
        // Without a real mullion on that side there is nothing to slide past.
        if (boundary < 0 || boundary >= mullions.Length || mullions[boundary] <= 1e-9) return null;
        var col = right ? boundary + 1 : boundary;
        // The neighbour is whichever panel covers the next column and overlaps the leaf's rows.
        var other = panels.FirstOrDefault(q => q.Col <= col && q.Col + q.ColSpan - 1 >= col
            && q.Row <= p.Row + p.RowSpan - 1 && q.Row + q.RowSpan - 1 >= p.Row);
        // The boundary counts only when the neighbour runs on a different, non-zero track.
        return other != null && TrackOf(s, panels, other) is var otherTrack && otherTrack != 0 && otherTrack != track ? boundary : null;
    }

    /// <summary>The fitting seen from its other side: columns, mullions and panels reversed, each operation's hand swapped.</summary>
    public static JoinerySpec Mirrored(JoinerySpec s)
    {
        var columns = s.Columns.Length;
        return s with
        {
            Columns = Enumerable.Reverse(s.Columns).ToArray(),
            Mullions = s.Mullions == null
                ? null
                : Enumerable.Range(0, Math.Max(0, columns - 1)).Select(i => i < s.Mullions.Length ? s.Mullions[i] : null).Reverse().ToArray(),
            Meeting = s.Meeting?.Mirrored(),
            Panels = s.Panels.Select(p =>
            {
                // The span is clamped into the grid, so its mirrored column starts inside it.
                var span = Math.Max(1, Math.Min(p.ColSpan, columns - p.Col));
                return p with
                {
                    Col = p.Col >= 0 && p.Col < columns ? columns - p.Col - span : p.Col,
                    ColSpan = span,
                    Operation = IfcHands.MirrorText(p.Operation),
                };
            }).ToArray(),
        };
    }

    /// <summary>
    /// Flipping both hand and side leaves the fitting unmirrored.
    /// </summary>
    public static bool IsMirrored(Entity fill) => fill.Bool("flipHand") != fill.Bool("flipSide");

    /// <summary>The panels that fit the grid, each clipped to it and none overlapping another, with a fixed light in every cell left over.</summary>
    public static List<JoineryPanel> Normalised(JoinerySpec s)
    {
        var cols = s.Columns.Length;
        var rows = s.Rows.Length;
        var taken = new bool[cols, rows];
        var panels = new List<JoineryPanel>();
        foreach (var panel in s.Panels)
        {
            // A panel whose origin lies outside the grid is skipped.
            if (panel.Col < 0 || panel.Row < 0 || panel.Col >= cols || panel.Row >= rows) continue;
            var colSpan = Math.Max(1, Math.Min(panel.ColSpan, cols - panel.Col));
            var rowSpan = Math.Max(1, Math.Min(panel.RowSpan, rows - panel.Row));
            // The first panel declared wins; a later one that overlaps any taken cell is dropped
            // whole.
            var free = true;
            for (var c = panel.Col; c < panel.Col + colSpan; c++)
                for (var r = panel.Row; r < panel.Row + rowSpan; r++)
                    if (taken[c, r]) free = false;
            if (!free) continue;
            for (var c = panel.Col; c < panel.Col + colSpan; c++)
                for (var r = panel.Row; r < panel.Row + rowSpan; r++)
                    taken[c, r] = true;
            // The panel is stored with its spans clamped to the grid.
            panels.Add(panel with { ColSpan = colSpan, RowSpan = rowSpan });
        }

        // Every cell still uncovered gets a 1x1 fixed light with no declared infill, which
        // InfillOf treats as glass.
        for (var c = 0; c < cols; c++)
            for (var r = 0; r < rows; r++)
                if (!taken[c, r])
                    panels.Add(new JoineryPanel(c, r, "fixed", 1, 1, false, null));
        return panels;
    }
}
