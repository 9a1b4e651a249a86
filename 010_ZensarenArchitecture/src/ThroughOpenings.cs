using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Punch an opening in a butting wall with one in the wall across it.</summary>
public static class ThroughOpenings
{
    /// <summary>
    /// Attribute name read by On; an opening without it, or with a non-boolean value, counts as
    /// cutting through.
    /// </summary>
    public const string Key = "cutThrough";
    const double Touch = 0.001;
    const double Parallel = 0.0001;
    const double Eps = 1e-6;

    /// <summary>How far from a face a neighbour wall may stand before it isn't close enough
    /// to share one opening: half its thickness, equal and opposite sides allowed, is enough.</summary>
    const double OtherReach = 1.5;

    /// <summary>
    /// True unless the attribute holds a boolean false: missing, null, or a string all leave the
    /// opening cutting.
    /// </summary>
    public static bool On(Entity opening) =>
        (opening.Attrs[Key] is not JsonValue v || !v.TryGetValue<bool>(out var b)) || b;

    private readonly record struct Span(Entity Wall, Vec2 Start, Vec2 Dir, double Length,
                                        double Base, double Height, double YMin, double YMax)
    { public Vec2 Left => Dir.Perp; }

    /// <summary>
    /// Null for anything that is not a straight, drawn wall shorter than Touch or without section
    /// bands; callers then treat the wall as not cutting.
    /// </summary>
    static Span? SpanOf(IModelView m, Entity wall)
    {
        if (wall.Class != "IfcWall" || wall.Attrs["imported"] is not null
            || PathCurve.Of(wall).IsArc) // a curve has no single direction for the other wall to meet
            return null;
        var a = Walls.Start(wall); var b = Walls.End(wall);
        var d = b - a; double l = d.Length;
        if (l < Touch) return null;
        var bands = Walls.Section(m, wall);
        if (bands.Count == 0) return null;
        return new(wall, a, d * (1 / l), l, Spatial.Base(m, wall), Walls.HeightOf(m, wall),
            bands.Min(x => x.From), bands.Max(x => x.To));
    }

    /// <summary>Both walls' extents in <paramref name="s"/>'s frame: along, and side × their own.</summary>
    static (double A0, double A1, double Y0, double Y1)? In(Span s, Span o)
    {
        // Non-parallel walls have no shared frame, so they never share an opening.
        if (Math.Abs(Vec2.Cross(s.Dir, o.Dir)) > Parallel) return null;
        double a = Vec2.Dot(o.Start - s.Start, s.Dir), b = Vec2.Dot(o.Start + o.Dir * o.Length - s.Start, s.Dir);
        double y = Vec2.Dot(o.Start - s.Start, s.Left);
        // A wall drawn the opposite way has its left side on this wall's right, so its band flips
        // and negates: band 0.1..0.3 at offset 2 becomes 1.7..1.9.
        var (y0, y1) = Vec2.Dot(s.Dir, o.Dir) > 0 ? (y + o.YMin, y + o.YMax) : (y - o.YMax, y - o.YMin);
        return (Math.Min(a, b), Math.Max(a, b), y0, y1);
    }

    /// <summary>
    /// Strict: extents that only touch within Eps do not count as overlapping.
    /// </summary>
    static bool Overlap(double a0, double a1, double b0, double b1) =>
        Math.Min(a1, b1) - Math.Max(a0, b0) > Eps;

    /// <summary>Whether two extents touch — an extrusion two walls stand on ends where the
    /// drawn band ends, so the overlap the wall's own contours make is only to a tolerance;
    /// the band must still reach, or nothing is what the wall itself says there is to cut.</summary>
    static bool Meet(double a0, double a1, double b0, double b1) =>
        Math.Min(a1, b1) - Math.Max(a0, b0) >= -0.001;

    /// <summary>The walls a user could have held one thought of: running the same way, in
    /// the same plane, alongside this one — close enough to be one run his model splits.</summary>
    static IEnumerable<(Span, (double A0, double A1, double Y0, double Y1))> Along(IModelView m, Span s)
    {
        var to = s.Start + s.Dir * s.Length;
        // Search half-width: the farther band edge plus OtherReach, so a wall with band -0.1..0.2
        // is looked for within 1.7 of the axis.
        double reach = Math.Max(Math.Abs(s.YMin), Math.Abs(s.YMax)) + OtherReach;
        foreach (var c in PlaceReads.Candidates(m, "IfcWall", s.Start, to, reach))
        {
            if (c.Id == s.Wall.Id || c.Attrs["imported"] is not null) continue;
            var p = Walls.Start(c); var q = Walls.End(c); var w = q - p;
            // Cheap rejection on raw endpoints before building a Span, which reads the section.
            if (w.Length < Touch || Math.Abs(Vec2.Cross(s.Dir, w.Normalized())) > Parallel
                || Math.Abs(Vec2.Cross(s.Dir, p - s.Start)) > reach) continue;
            double ca = Vec2.Dot(p - s.Start, s.Dir), cb = Vec2.Dot(q - s.Start, s.Dir);
            double c0 = Math.Min(ca, cb), c1 = Math.Max(ca, cb);
            // Meet, not Overlap, so a wall butting end to end with this one still counts.
            if (!Meet(c0, c1, 0, s.Length)) continue;
            if (SpanOf(m, c) is not { } cs || In(s, cs) is not { } r) continue;
            if (!Meet(r.A0, r.A1, 0, s.Length) || !Meet(r.Y0, r.Y1, s.YMin, s.YMax)) continue;
            if (!Meet(cs.Base, cs.Base + cs.Height, s.Base, s.Base + s.Height)) continue;
            // Candidates may come from an index that lags the model; only walls the model still
            // holds are returned.
            if (m.Get(c.Id) is not null) yield return (cs, r);
        }
    }

    /// <summary>The openings that would reach <paramref name="wall"/>'s skin through the wall at its end.</summary>
    public static List<(Openings.Placed Cut, Entity Cutter)> Into(IModelView m, Entity wall)
    {
        var result = new List<(Openings.Placed, Entity)>();
        if (SpanOf(m, wall) is not { } s) return result;
        foreach (var (o, r) in Along(m, s))
        foreach (var cutter in Openings.Of(m, o.Wall.Id))
        {
            if (!On(cutter)) continue;
            var placed = Openings.Place(m, cutter);
            if (placed.Width <= 0 || placed.Height <= 0) continue;
            // The cutter's centre and sill are moved into this wall's frame, measured along its
            // axis and up from its base.
            double a = Vec2.Dot(o.Start + o.Dir * placed.Along - s.Start, s.Dir), sill = o.Base + placed.Sill - s.Base;
            // The hole must truly overlap this wall's length and height; one that only touches its
            // end is left out.
            if (Overlap(a - placed.Width / 2, a + placed.Width / 2, 0, s.Length)
                && Overlap(sill, sill + placed.Height, 0, s.Height))
                result.Add((placed with { Along = a, Sill = sill }, o.Wall));
        }
        return result;
    }

    /// <summary>The extent of an opening cut through <paramref name="wall"/>: its own reach,
    /// grown to what a wall across it shows of the same hole.</summary>
    public static (double Width0, double Width1, double Sill, double Height)
        Reach(IModelView m, Entity wall, double along, double sill, double width, double height, bool through = true)
    {
        double l = PathCurve.Of(wall).Length;
        double w0 = 0, w1 = l, b0 = 0, b1 = Walls.HeightOf(m, wall);
        // A wall that does not cut is not asked of at all, and the ends are the end.
        if (!through || SpanOf(m, wall) is not { } s) return (w0, w1, b0, b1);
        var seen = WallsBeside(m, s).ToList();
        bool grew = true;
        // A wall taken in on one pass can bring another into reach next pass; the loop stops once
        // no extent grows by more than Eps, and extents only grow, so it ends.
        while (grew) // a run of more than two: the reach spreads until nothing new comes in
        {
            grew = false;
            foreach (var (o, (A0, A1, Y0, Y1)) in seen)
            {
                double bb0 = o.Base - s.Base, bb1 = o.Base - s.Base + o.Height;
                // A neighbour counts only if the hole crosses it and it touches the reach found so
                // far, so separate walls beyond a gap are never chained in.
                if (!Overlap(along - width / 2, along + width / 2, A0, A1)
                    || !Overlap(sill, sill + height, bb0, bb1)
                    || !Meet(A0, A1, w0, w1) || !Meet(bb0, bb1, b0, b1)) continue;
                double x0 = Math.Min(w0, A0), x1 = Math.Max(w1, A1), y0 = Math.Min(b0, bb0), y1 = Math.Max(b1, bb1);
                if (x0 < w0 - Eps || x1 > w1 + Eps || y0 < b0 - Eps || y1 > b1 + Eps) { w0 = x0; w1 = x1; b0 = y0; b1 = y1; grew = true; }
            }
        }
        return (w0, w1, b0, b1);
    }

    /// <summary>Every wall in the model running parallel to this one whose side extent
    /// meets its own, wherever along the line it stands.</summary>
    static IEnumerable<(Span, (double A0, double A1, double Y0, double Y1))> WallsBeside(IModelView m, Span s)
    {
        double reach = Math.Max(Math.Abs(s.YMin), Math.Abs(s.YMax)) + OtherReach;
        // Unlike Along, this scans every wall, so walls anywhere along the line can join the
        // reach.
        foreach (var c in m.OfClass("IfcWall"))
        {
            if (c.Id == s.Wall.Id || c.Attrs["imported"] is not null) continue;
            var p = Walls.Start(c); var w = Walls.End(c) - p;
            if (w.Length < Touch || Math.Abs(Vec2.Cross(s.Dir, w.Normalized())) > Parallel
                || Math.Abs(Vec2.Cross(s.Dir, p - s.Start)) > reach) continue;
            if (SpanOf(m, c) is not { } cs || In(s, cs) is not { } r) continue;
            if (Meet(r.Y0, r.Y1, s.YMin, s.YMax)) yield return (cs, r);
        }
    }
}
