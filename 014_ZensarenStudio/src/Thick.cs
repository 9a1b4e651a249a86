using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// The thickenings on offer: turn one shape into a band of material.
///
/// <list type="bullet">
///   <item><c>ring</c> — from a circle, an arc or a closed outline;</item>
///   <item><c>box</c> — from a closed polyline or a circle;</item>
///   <item><c>wall</c> — a strip along a line, a polyline or an arc.</item>
/// </list>
///
/// <para>
/// Bands are built with <see cref="Offsets.Loop"/>, <see cref="Offsets.Open"/> and, for a circle,
/// <see cref="Chords.Ring"/>.
/// </para>
/// </summary>
public static class Thick
{
    public const string Ring = "ring";
    public const string Box = "box";
    public const string Wall = "wall";

    public const string BoxSlab = "boxSlab";

    public static readonly string[] Ops = [Ring, Box, Wall];
    public static readonly string[] Justifications = ["inside", "outside", "centre", "left", "right"];

    public static bool Is(string op) => op == Ring || op == Box || op == Wall;

    /// <summary>
    /// A wall strip is centred on its line by default; a ring or a box lies inside its outline.
    /// </summary>
    public static string DefaultJustify(string op) => op == Wall ? "centre" : "inside";

    /// <summary>What is wrong with turning <paramref name="s"/> into <paramref name="op"/>, or null when nothing is.</summary>
    public static string? ShapeProblem(string op, Shape? s) => (op, s) switch
    {
        (_, null) => "Pick a drafted shape.",

        (Ring, Circle) => null,
        (Ring, Arc) => null,
        (Ring, Polyline { Closed: true }) => null,
        (Ring, _) => "A ring is made from a circle, an arc or a closed outline.",

        (Box, Circle) => null,
        (Box, Polyline { Closed: true }) => null,
        (Box, _) => "A box is made from a rectangle, a closed polyline or a circle.",

        (Wall, Line or Polyline or Arc or Circle) => null,
        _ => "A wall strip is made from a line, a polyline or an arc.",
    };

    public static string? JustifyProblem(string op, string j) =>
        op == Wall
            ? (j is "left" or "right" or "centre" ? null : "A wall strip lies left of its line, right of it or centred on it.")
            : (j is "inside" or "outside" or "centre" ? null : "A ring or a box lies inside its outline, outside it or centred on it.");

    /// <summary>
    /// Turns <paramref name="shape"/> into a band <paramref name="t"/> thick, placed as
    /// <paramref name="justify"/> says: the band's outline, its hole if it has one, and that
    /// hole's curve as <see cref="Band.Inner"/>.
    /// <para>
    /// A clockwise outline is walked the other way round before it is thickened, so that "inside"
    /// means the same for either winding.
    /// </para>
    /// </summary>
    public static Band Build(Shape shape, double t, string justify)
    {
        // Written as a negation so that NaN fails as well as zero and negative values.
        if (!(t > 0))
        {
            return Band.Fail("The thickness must be positive.");
        }

        switch (shape)
        {
            case Circle c:
            {
                // A circle thickens into the ring between two of its own radii; "inside" keeps
                // the outer radius the circle already is, "outside" the inner one, and "centre"
                // leaves the line the circle was drawn on in the middle of the material. A
                // thickness that leaves no hole is refused.
                var (outc, inc) = Split(justify, t);
                // Split gives (0, t) for "inside", so ri stays at the drawn radius and ro shrinks
                // by t; with R = 1 and t = 0.2 the radii are 1 and 0.8.
                double ri = c.R + outc, ro = c.R - inc;
                // A radius below 1e-6 means the thickness reaches the centre and leaves no hole.
                if (ro < 1e-6)
                {
                    return Band.Fail($"The thickness ({t:0.###} m) leaves no hole inside the circle (radius {c.R:0.###} m).");
                }

                var inner = CirclePts(c.C, ro);
                // The length is 2π times the mean radius; for radii 1 and 0.8 that is π · 1.8 ≈
                // 5.65.
                return new Band(CirclePts(c.C, ri), [inner], inner, Math.PI * (ri + ro));
            }

            case Arc a:
            {
                // An arc thickens into two arcs at radii set by the same rule as the circle above,
                // joined end to end into one closed loop.
                var (outc, inc) = Split(justify, t);
                double ri = a.R + outc, ro = a.R - inc;
                if (ro < 1e-6)
                {
                    return Band.Fail($"The thickness ({t:0.###} m) reaches past the arc's centre (radius {a.R:0.###} m).");
                }

                double sweep = a.Sweep;
                // This takes one step per π/32 of sweep and never fewer than 8, so a half-turn arc
                // gets 32 steps.
                int steps = Math.Max(8, (int)Math.Ceiling(sweep / (Math.PI / 32)));
                var band = new List<Vec2>();
                for (int k = 0; k <= steps; k++)
                {
                    double th = a.Start + sweep * k / steps;
                    band.Add(a.C + new Vec2(Math.Cos(th), Math.Sin(th)) * ri);
                }
                // The second radius is walked backwards so that the two arcs join end to end into
                // one loop without crossing.
                for (int k = steps; k >= 0; k--)
                {
                    double th = a.Start + sweep * k / steps;
                    band.Add(a.C + new Vec2(Math.Cos(th), Math.Sin(th)) * ro);
                }

                // The length is the sweep times the mean radius, measured along the band's middle.
                return new Band(band, [], null, sweep * (ri + ro) / 2);
            }

            case Polyline p when p.Closed:
            {
                var closed = Offsets.Clean(p.Pts, closed: true);
                // Fewer than three points, or an area under 1e-9, leaves nothing to thicken, and
                // the winding test below would mean nothing.
                if (closed.Count < 3 || Math.Abs(Polygon2.SignedArea(closed)) < 1e-9)
                {
                    return Band.Fail("The outline has no area.");
                }
                bool ccw = Polygon2.SignedArea(closed) > 0;

                // Work on the counter-clockwise image of the outline: the left of the ring *is*
                // its inside then. The mirrored justification is applied to that same walk.
                var ring = ccw ? closed : [.. closed.AsEnumerable().Reverse()];
                // Only "left" and "right" change when the walk is reversed, because they name
                // sides of the walk; "inside", "outside" and "centre" do not depend on direction.
                string j = !ccw && justify == "left" ? "right" : !ccw && justify == "right" ? "left" : justify;

                var (inRight, outLeft) = Split(j, t);
                // A zero share skips the offset and reuses the outline itself, so one side of the
                // band lies exactly on the drawn line.
                var inner = inRight == 0 ? ring : Offsets.Loop(ring, inRight);
                var outer = outLeft == 0 ? ring : Offsets.Loop(ring, -outLeft);

                // The offset toward the inside is checked, because that is the side that folds
                // when the thickness is too large. A loop that has turned clockwise or lost its
                // area counts as folded.
                if (!Forward(ring, outer, closed: true) || Polygon2.SignedArea(outer) <= 1e-9)
                {
                    return Band.Fail($"The thickness ({t:0.###} m) is too much for the outline: its inner side would fold over itself.");
                }

                // The length is the perimeter of the loop midway between the two offsets.
                return new Band(inner, [outer], outer, Perimeter(Offsets.Loop(ring, (inRight - outLeft) / 2), true));
            }

            case Line or Polyline:
            {
                // A line is treated as a two-point polyline.
                IReadOnlyList<Vec2> pts = shape is Line ln ? new[] { ln.A, ln.B } : ((Polyline)shape).Pts;
                var p = Offsets.Clean(pts, closed: false);
                if (p.Count < 2)
                {
                    return Band.Fail("The line has no length.");
                }

                // An offset fails where a mitre falls on a side too short for it; the two
                // offsets, the second walked backwards, close the strip.
                var (left, right) = Split(justify, t);
                var o1 = right == 0 ? p : Offsets.Open(p, right);
                var o2 = left == 0 ? p : Offsets.Open(p, -left);

                // Both offsets must keep every edge running forward; one reversed edge means a
                // mitre overran a short side.
                if (!Forward(p, o1, closed: false) || !Forward(p, o2, closed: false))
                {
                    return Band.Fail($"A side of the line is too short for its mitred corners at {t:0.###} m thick: lengthen it or make the wall thinner.");
                }

                // One offset walked forward and the other walked backward form a single closed
                // strip with no holes.
                return new Band([.. o1.Concat(o2.AsEnumerable().Reverse())], [], null, Perimeter(Offsets.Open(p, (right - left) / 2), false));
            }

            default:
                return Band.Fail("That shape cannot be given a thickness.");
        }
    }

    private static List<Vec2> CirclePts(Vec2 c, double r) => Chords.Ring(c, r);

    /// <summary>
    /// How a thickness splits between the two sides of a shape's line for a justification:
    /// all of it on one side, all of it on the other, or half each.
    /// </summary>
    private static (double left, double right) Split(string justify, double t) => justify switch
    {
        "inside" or "left" => (0, t),
        "outside" or "right" => (t, 0),
        _ => (t / 2, t / 2),
    };

    /// <summary>A path's total length; closed adds the closing edge once.</summary>
    private static double Perimeter(IReadOnlyList<Vec2> pts, bool closed)
    {
        double len = 0;
        for (int i = 0; i + 1 < pts.Count; i++) len += (pts[i + 1] - pts[i]).Length;
        // With two or fewer points the closing edge would retrace the only edge, so it is not
        // added.
        return !closed || pts.Count <= 2 ? len : len + (pts[0] - pts[^1]).Length;
    }

    /// <summary>
    /// Whether every edge of <paramref name="moved"/> still runs the same way as the matching edge
    /// of <paramref name="line"/>; an offset too large for a short edge folds that edge back.
    /// </summary>
    private static bool Forward(IReadOnlyList<Vec2> line, IReadOnlyList<Vec2> moved, bool closed)
    {
        int n = line.Count;
        // This expects moved to have the same point count as line, since edges are paired by
        // index. A closed path also checks the edge from the last point back to the first.
        for (int i = 0; i < (closed ? n : n - 1); i++)
        {
            int j = (i + 1) % n;
            // A dot product at or below 1e-12 catches an edge that reversed and also one that
            // collapsed to zero length.
            if (Vec2.Dot(line[j] - line[i], moved[j] - moved[i]) <= 1e-12)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// On failure Problem holds the reason and the other fields are empty, with a zero length;
    /// callers should check Problem first.
    /// </summary>
    public sealed record Band(
        IReadOnlyList<Vec2> Outer,
        IReadOnlyList<IReadOnlyList<Vec2>> Holes,
        IReadOnlyList<Vec2>? Inner,
        double Length,
        string? Problem = null)
    {
        /// <summary>An empty band whose problem is <paramref name="why"/>.</summary>
        public static Band Fail(string why) => new([], [], null, 0, why);
    }
}
