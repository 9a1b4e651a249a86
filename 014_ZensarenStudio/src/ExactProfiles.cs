using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Studio;

/// <summary>
/// Extrusion cross-sections as the analytic segments the solver (and the display) meshes exactly.
/// The profile truth is drawn lines, polylines and arcs; a polyline is its chain of lines, a
/// circle or an arc one arc piece, a profile of several pieces one closed chain with the joins
/// forgiven by <see cref="Join"/>. Anything that is not a closed chain this way (a curve in the
/// contract, an open chain) draws a polygon instead.
/// </summary>
public static class ExactProfiles
{
    /// <summary>
    /// Joints forgiven between collinear pieces: geometry-exact coincidence, not a laundered
    /// fact -- a tiny gap still fails loudly as an open profile.
    /// </summary>
    private const double Join = 1e-6;

    /// <summary>One drafted shape's analytic pieces, the flag marking a curve that closes by itself.</summary>
    private static (List<ExactSeg> Pieces, bool Whole)? Pieces(Shape s)
    {
        var xAxis = new Vec3(1, 0, 0);
        var yAxis = new Vec3(0, 1, 0);
        return s switch
        {
            Line l => (new List<ExactSeg> { new LineSeg(of(l.A), of(l.B)) }, false),
            Polyline { Closed: false } p => (p.Pts.Zip(p.Pts.Skip(1), (a, b) => (ExactSeg)new LineSeg(of(a), of(b))).ToList(), false),
            Polyline p => (p.Pts.Select((a, i) => (ExactSeg)new LineSeg(of(a), of(p.Pts[(i + 1) % p.Pts.Count]))).ToList(), true),
            Circle c => (new List<ExactSeg> { new ArcSeg(of(c.C), xAxis, yAxis, c.R, 0, Math.Tau) }, true),
            Arc a => (new List<ExactSeg> { new ArcSeg(of(a.C), xAxis, yAxis, a.R, a.Start, a.Sweep) }, false),
            _ => null,
        };
    }

    /// <summary>
    /// A profile's analytic cross-section, counter-clockwise, or null when it is not one closed
    /// chain (heterogeneous geometry, a curve in the contract, an open chain).
    /// </summary>
    /// <remarks>Pure read of drafting truth: the contract stays a shape.</remarks>
    public static List<ExactSeg>? Of(IModelView m, Sketches.Outline outline)
    {
        var parts = new List<List<ExactSeg>>();
        foreach (var id in outline.Ids)
        {
            // A missing entity or an unsupported shape makes the whole profile non-exact.
            if (m.Get(id) is not { } e || Pieces(Drafts.ShapeOf(e)) is not { } p) return null;
            // A self-closing curve is a profile only when it is the outline's single id; mixed
            // with other pieces it is rejected.
            if (p.Whole) return outline.Ids.Count == 1 ? Clean(p.Pieces) : null;
            parts.Add(p.Pieces);
        }
        if (parts.Count == 0) return null;
        var loop = new List<ExactSeg>(parts[0]);
        var used = new bool[parts.Count];
        used[0] = true;
        // Each pass appends exactly one unused part, so parts.Count - 1 passes consume them all or
        // fail.
        for (var k = 1; k < parts.Count; k++)
        {
            var tip = loop[^1].End;
            int pick = -1;
            var flip = false;
            for (var i = 0; i < parts.Count && pick < 0; i++)
                if (!used[i])
                {
                    // A part may join by its start or, reversed, by its end; the first match in id
                    // order wins.
                    if ((parts[i][0].Start - tip).Length <= Join) pick = i;
                    else if ((parts[i][^1].End - tip).Length <= Join) { pick = i; flip = true; }
                }
            if (pick < 0) return null; // no piece continues the chain: an open or branching profile
            used[pick] = true;
            // A flipped part reverses both order and each piece, so its end becomes the chain's
            // new tip.
            loop.AddRange(flip ? parts[pick].AsEnumerable().Reverse().Select(s => s.Reversed()) : parts[pick]);
        }
        // Closure uses the same Join tolerance as the joins between parts.
        if ((loop[^1].End - loop[0].Start).Length > Join) return null; // a gap left open
        return Clean(loop);
    }

    /// <summary>
    /// Zero-length pieces, such as repeated points, are dropped so later splits and crossings never
    /// divide by a null length.
    /// </summary>
    private static List<ExactSeg> Clean(List<ExactSeg> loop) => loop.Where(s => s.Length > 1e-12).ToList();

    /// <summary>Sample points to analytic pieces: the polygon footprints, as closed straight chains.</summary>
    public static List<ExactSeg> FromPolygon(IReadOnlyList<Vec2> ring) => Clean(
        ring.Select((a, i) => (ExactSeg)new LineSeg(new Vec3(a.X, a.Y, 0), new Vec3(ring[(i + 1) % ring.Count].X, ring[(i + 1) % ring.Count].Y, 0))).ToList());

    /// <summary>The analytic chain's polygon at its curve sampling density, for the mesher and the NEF cap.</summary>
    public static List<Vec2> Polygon(IReadOnlyList<ExactSeg> loop) =>
        loop.SelectMany(s => s.Points().SkipLast(1)).Select(p => p.Xy).ToList();

    /// <summary>
    /// Normalized for the displaced top builder: counter-clockwise, and rotated to start where the
    /// horizontal through the ring's bounding-box centre crosses it furthest to the right, the
    /// piece there split when the crossing falls inside it. The un-reshaped face keeps the
    /// analytic boundary; only the recut top triangulates from this polygonal copy.
    /// </summary>
    public static List<ExactSeg> Normalized(IReadOnlyList<ExactSeg> loop0)
    {
        var loop = loop0.ToList();
        // A clockwise ring is turned by reversing the piece order and each piece's direction, so
        // the chain stays connected end to start.
        if (Polygon2.SignedArea(Polygon(loop)) < 0) loop = loop.AsEnumerable().Reverse().Select(s => s.Reversed()).ToList();
        var pts = Polygon(loop);
        // The bounding-box centre, not the centroid: for a square from (0,0) to (4,2) it is (2,1),
        // and the scan line is y = 1.
        var corner = new Vec2((pts.Min(p => p.X) + pts.Max(p => p.X)) / 2, (pts.Min(p => p.Y) + pts.Max(p => p.Y)) / 2);
        var bestX = double.NegativeInfinity;
        var frac = 0.0;
        var at = -1;
        // the rightmost crossing beyond the centre, and the fraction along the piece it lies on
        for (var i = 0; i < loop.Count; i++)
            foreach (var (x, fr) in Crossings(loop[i], corner.Y))
                if (x > corner.X && x > bestX) { bestX = x; frac = fr; at = i; }
        // No crossing right of the centre leaves the loop unrotated, already counter-clockwise.
        if (at < 0) return loop;
        var reordered = new List<ExactSeg>();
        var host = loop[at];
        // A crossing strictly inside the piece splits it, so the loop starts at the crossing and
        // the head closes it at the end.
        if (frac > 1e-9 && frac < 1 - 1e-9)
        {
            var (head, tail) = host.Split(frac);
            reordered.Add(tail);
            reordered.AddRange(loop.Skip(at + 1));
            reordered.AddRange(loop.Take(at));
            reordered.Add(head);
        }
        else
        {
            // A crossing at the piece's end starts from the next piece; one at its start starts
            // from this piece, so nothing degenerate is added.
            var idx = frac >= 1 - 1e-9 ? (at + 1) % loop.Count : at;
            reordered.AddRange(loop.Skip(idx));
            reordered.AddRange(loop.Take(idx));
        }
        return reordered;
    }

    /// <summary>Where one analytic piece crosses a horizontal line: (x, piece fraction) pairs.</summary>
    static IEnumerable<(double x, double frac)> Crossings(ExactSeg s, double y)
    {
        switch (s)
        {
            case LineSeg l:
            {
                var (a, b) = (l.A, l.B);
                // Horizontal pieces and pieces wholly above or below the line give no crossing; a
                // piece touching the line at an end still counts.
                if (Math.Abs(b.Y - a.Y) < 1e-12 || (a.Y - y) * (b.Y - y) > 0) yield break;
                var f = (y - a.Y) / (b.Y - a.Y);
                yield return (a.X + (b.X - a.X) * f, f);
                break;
            }
            case ArcSeg c:
            {
                // Both intersections of the full circle with the line are tried, and each is kept
                // only if its angle lies on the arc's sweep.
                foreach (var sign in new[] { 1.0, -1 })
                {
                    var d2 = c.Radius * c.Radius - (y - c.Centre.Y) * (y - c.Centre.Y);
                    // When the line misses the circle, neither sign can cross, so the loop ends.
                    if (d2 < 0) yield break;
                    var x = c.Centre.X + sign * Math.Sqrt(d2);
                    var loc = new Vec3(x, y, 0) - c.Centre;
                    // The angle is measured in the arc's own axes, so arcs with rotated or
                    // mirrored frames map to the same parameter as their sweep.
                    var ang = Math.Atan2(Vec3.Dot(loc, c.Y), Vec3.Dot(loc, c.X));
                    if (Fraction(c, ang) is { } f) yield return (x, f);
                }
                break;
            }
        }
    }

    /// <summary>An angle's fraction along the directed arc (turns are whole, the sweep's side matters), or null beyond it.</summary>
    static double? Fraction(ArcSeg c, double a)
    {
        // The offset is wrapped into the sweep's own direction, giving 0..Tau for positive sweeps
        // and -Tau..0 for negative ones, so dividing by the sweep gives a fraction.
        var d = a - c.From;
        if (c.Sweep >= 0)
        {
            while (d < -1e-12) d += Math.Tau;
            while (d > Math.Tau + 1e-12) d -= Math.Tau;
        }
        else
        {
            while (d > 1e-12) d -= Math.Tau;
            while (d < -Math.Tau - 1e-12) d += Math.Tau;
        }
        var f = d / c.Sweep;
        // Fractions within 1e-12 of the ends are clamped to 0..1, so a crossing at an endpoint
        // still counts.
        return f is >= -1e-12 and <= 1 + 1e-12 ? Math.Clamp(f, 0, 1) : null;
    }

    /// <summary>A canonical analytic loop carried onto a placed profile's world plane (per-piece placement, the exact truth).</summary>
    public static List<ExactSeg> Placed(IReadOnlyList<ExactSeg> loop, Func<Vec2, Vec3> world)
    {
        // the plane map's linear part, taken as first-order differences at the origin
        var a0 = world(new Vec2(0, 0));
        // Points go through the full map; direction vectors only through its linear part, found by
        // subtracting the image of the origin.
        return loop.Select(s => s.Moved(p => world(p.Xy), v => world(v.Xy) - a0)).ToList();
    }

    internal static Vec3 of(Vec2 p) => new(p.X, p.Y, 0);
}
