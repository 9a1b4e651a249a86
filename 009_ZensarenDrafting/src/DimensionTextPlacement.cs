using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Drafting;

/// <summary>
/// Lays a set of dimension labels along a line so that they don't overlap.
///
/// A label that fits in its own gap stays there. One that doesn't is tried
/// beside its gap, then in rows above and below the line, and takes the
/// position that overlaps the fewest boxes already in the room and whose
/// leader crosses the fewest of them.
/// </summary>
public static class DimensionTextPlacement
{
    /// <summary>Padding either side of a label before segments are compared for fit.</summary>
    public const double Pad = 0.4;

    /// <summary>
    /// The clearance a label keeps from every other box in the room. Scaled by
    /// millimetre like `Pad`.
    /// </summary>
    public const double Margin = 0.25;
    public const double LeaderGap = 0.5;

    public sealed record Seg(
        int Index, Vec2 Mid, double Length, Vec2 R, Vec2 Up,
        Vec2 Centre, double W, double H, bool Fits, bool Moved);

    /// <summary>
    /// Whether a label this long fits on a line of this length with its ends
    /// `Pad` short of it at each end.
    /// </summary>
    public static bool Fits(double w, double length, double mm)
        => w + 0.8 * mm <= length + 1e-12;

    /// <summary>The levels of the rows a label can be stacked into, measured
    /// from the line, alternating between the two sides of it.</summary>
    public static List<double> Rows(string placement, double h, double gap)
    {
        var step = h + gap;
        var rows = new List<double>();
        for (var k = 1; k <= 3; k++) switch (placement)
        {
            case "below":
                rows.Add(-k * step);
                // This mirrors the default case, with the larger first clearance on the upper
                // side.
                rows.Add(h + 2d * gap + (k - 1) * step);
                break;
            case "centered":
                rows.Add(k * step); rows.Add(-k * step); break;
            default:
                // Example with h = 2 and gap = 0.5: the rows are 2.5, -3, 5, -5.5, 7.5, -8. The
                // first row below clears by an extra gap.
                rows.Add(k * step); rows.Add(-(h + 2d * gap) - (k - 1) * step); break;
        }
        return rows;
    }

    /// <summary>Returns the label offset (along the line's own axes) for each
    /// segment's global index.</summary>
    public static Dictionary<int, Vec2> Place(
        string owner, IReadOnlyList<Seg> segs, TextRoom room,
        string placement, double gap, double mm)
    {
        var offsets = new Dictionary<int, Vec2>();
        var along = segs.OrderBy(s => Vec2.Dot(s.Mid, s.R)).ToList();
        // This maps each global index to its position along the line, so neighbours can be found
        // by position.
        var pos = along.Select((s, i) => (s.Index, i)).ToDictionary(p => p.Index, p => p.i);

        // Labels that don't fit in their own gap, from the ends of the line inwards.
        var pending = along.Where(s => !s.Fits && !s.Moved)
            .OrderBy(s => Math.Min(pos[s.Index], along.Count - 1 - pos[s.Index]))
            .ThenBy(s => pos[s.Index])
            .ToList();

        foreach (var seg in pending)
        {
            var at = pos[seg.Index];

            // Beside placement is allowed only when there is no neighbour on that side, or the
            // neighbour's own label stays in its gap or has already moved.
            bool SideFree(int side) =>
                at + side < 0 || at + side >= along.Count
                || along[at + side].Fits || along[at + side].Moved;

            double NeighbourLength(int side) =>
                at + side >= 0 && at + side < along.Count
                    ? along[at + side].Length
                    : double.PositiveInfinity;

            // The offset sets the label's near edge Pad beyond the segment end: half the gap, plus
            // the pad, plus half the label width.
            var beside = seg.Length / 2d + Pad * mm + seg.W / 2d;
            // The side with the longer neighbour is tried first. A line end counts as infinitely
            // long, so a label at an end prefers to move outward.
            var sides = new[] { 1, -1 }.OrderByDescending(NeighbourLength).ToList();

            // Candidate offsets with their cost: beside the gap, then each row
            // on the line and beside it.
            var candidates = new List<(Vec2 Offset, int Cost)>();
            foreach (var side in sides)
            {
                if (SideFree(side))
                    candidates.Add((seg.R * (side * beside), 0));
            }

            var rows = Rows(placement, seg.H, gap);
            for (var o = 0; o < rows.Count; o++)
            {
                // Rows alternate sides, so o / 2 is the tier. Both sides of a tier cost the same,
                // and each tier further out costs 3 more.
                var cost = 3 * (o / 2);
                candidates.Add((seg.Up * rows[o], cost));
                foreach (var side in sides)
                    candidates.Add((seg.Up * rows[o] + seg.R * (side * beside), cost + 2));
            }

            // Rows always adds six levels, so the candidate list is never empty. The first
            // candidate scored always replaces this default.
            var best = candidates[0].Offset;
            var bestScore = int.MaxValue;
            foreach (var (offset, cost) in candidates)
            {
                var box = Box(owner, seg, offset).Grown(Margin * mm);
                var leader = TextRoom.Box.Segment(owner, TextRoom.Kind.Text, seg.Mid, seg.Centre + offset);
                // A leader crossing costs ten times one overlapping box.
                var score = cost + room.Score(in box) + 10 * room.Crossings(in leader);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = offset;
                }
                // Candidates are in preference order, so the first one with zero cost is kept.
                if (score == 0)
                    break;
            }

            offsets[seg.Index] = best;
            // The label's box is stored without the margin. Later pending labels then see it,
            // which is why the ends-inward order matters.
            room.Boxes.Add(Box(owner, seg, best));
        }

        return offsets;
    }

    /// <summary>The box a segment's label takes when moved by the given offset.</summary>
    public static TextRoom.Box Box(string owner, Seg s, Vec2 by)
        => new TextRoom.Box(owner, TextRoom.Kind.Text, s.Centre + by, s.R, s.Up, s.W / 2d, s.H / 2d);

    /// <summary>
    /// Where a leader from a point ends on the box around a group of labels,
    /// grown by the gap; none when there are no labels or the point lies inside it.
    /// </summary>
    public static Vec2? LeaderEnd(IReadOnlyList<TextRoom.Box> boxes, Vec2 from, double gap)
    {
        if (boxes.Count == 0)
            return null;

        // The first box's axes define the group frame.
        var origin = boxes[0].C;
        var right = boxes[0].R;
        var up = boxes[0].Up;

        var minX = double.MaxValue;
        var maxX = double.MinValue;
        var minY = double.MaxValue;
        var maxY = double.MinValue;
        foreach (var b in boxes)
        {
            var x = Vec2.Dot(b.C - origin, right);
            var y = Vec2.Dot(b.C - origin, up);
            // This is the half-extent of a possibly rotated box projected onto the group axes.
            var halfX = Math.Abs(Vec2.Dot(b.R, right)) * b.Hw + Math.Abs(Vec2.Dot(b.Up, right)) * b.Hh;
            var halfY = Math.Abs(Vec2.Dot(b.R, up)) * b.Hw + Math.Abs(Vec2.Dot(b.Up, up)) * b.Hh;
            minX = Math.Min(minX, x - halfX);
            maxX = Math.Max(maxX, x + halfX);
            minY = Math.Min(minY, y - halfY);
            maxY = Math.Max(maxY, y + halfY);
        }

        var group = new TextRoom.Box(
            boxes[0].Owner, TextRoom.Kind.Text,
            origin + right * ((minX + maxX) / 2d) + up * ((minY + maxY) / 2d),
            right, up,
            (maxX - minX) / 2d + gap, (maxY - minY) / 2d + gap);

        var d = from - group.C;
        // A point inside the grown group box, or on its edge within tolerance, has no leader end.
        if (Math.Abs(Vec2.Dot(d, right)) <= group.Hw + 1e-12
            && Math.Abs(Vec2.Dot(d, up)) <= group.Hh + 1e-12)
            return null;

        return group.Nearest(from);
    }
}
