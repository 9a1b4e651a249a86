using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Makes and enlarges openings in walls and slabs for what passes through them.</summary>
internal sealed class OpeningMaker : Platform.Coordination.IOpeningMaker
{
    public string? Make(IEdit ctx, Entity host, IReadOnlyList<Solid> through, Platform.Coordination.OpeningRequest r)
    {
        IModelView m = ctx.Model;
        if (host.Class == "IfcWall")
        {
            var (along, sill, w, h, round) = InWall(m, host, through, r, null);
            return Openings.AddBare(ctx, host, along, sill, w, h, round ? "circle" : null).Id;
        }
        if (host.Class == "IfcSlab")
        {
            var pts = through.SelectMany(s => s.Vertices).Select(p => p.Xy)!;
            return Slabs.AddOpening(ctx, host, InSlab(pts.ToList(), r, null)).Id;
        }
        return null;
    }

    public string? MakeAt(IEdit edit, Entity host, Vec3 centre, double width, double height, bool round,
        Vec2? along = null)
    {
        IModelView m = edit.Model;
        if (host.Class == "IfcWall")
        {
            double a = Openings.AlongOf(host, centre.Xy);
            Openings.WallFrame wf = Openings.FrameOf(m, host, a);
            double span = PathCurve.Of(host).Length;
            double storey = Walls.HeightOf(m, host);
            // The hole is never wider than the wall nor taller than its storey.
            double w = Math.Min(width, span);
            double h = Math.Min(height, storey), u = w;
            // Same clamping as for an opening in a wall: the centre keeps half the width away from
            // each end, and the sill keeps the hole between the wall's base and its top.
            a = Math.Clamp(a, u / 2, Math.Max(u / 2, span - u / 2));
            double sill = Math.Clamp(centre.Z - wf.Base - h / 2, 0, Math.Max(0, storey - h));
            return Openings.AddBare(edit, host, a, sill, u, h, round ? "circle" : null).Id;
        }
        if (host.Class == "IfcSlab")
        {
            Vec2 c = centre.Xy;
            // Without a direction, or with one of near-zero length, the rectangle lines up with
            // the x axis.
            Vec2 ax = along is { } d && d.Length > 1e-9 ? d.Normalized() : new Vec2(1, 0);
            Vec2 perp = ax.Perp;
            var hw = c;
            IReadOnlyList<Vec2> pts = round
                ? Chords.Ring(hw, width / 2, true)
                : [hw - ax * (width / 2) - perp * (height / 2), hw + ax * (width / 2) - perp * (height / 2),
                   hw + ax * (width / 2) + perp * (height / 2), hw - ax * (width / 2) + perp * (height / 2)];
            return Slabs.AddOpening(edit, host, pts).Id;
        }
        return null;
    }

    public bool Enlarge(IEdit ctx, Entity host, Entity opening, IReadOnlyList<Solid> through, Platform.Coordination.OpeningRequest r)
    {
        IModelView m = ctx.Model;
        if (host.Class == "IfcWall")
        {
            Entity? filled = Openings.FillOf(m, opening.Id);
            // A filled opening takes its size from its filling, so it is refused rather than
            // resized.
            if (filled is not null)
                throw new Platform.CommandException($"„{filled.Name}” sets its opening's size: change its type, or make an opening of its own.");
            Openings.Placed now = Openings.Place(m, opening);
            (double along, double sill, double w, double h, bool round) = InWall(m, host, through, r, now);
            Openings.CheckFits(m, host, along, sill, w, h, opening.Id);
            var a = opening.CloneAttrs();
            a["along"] = along; a["sill"] = sill; a["width"] = w; a["height"] = h;
            // Clearing "rise" and, for a hole that is not round, "shape" keeps stale values from
            // overriding the new size.
            a.Remove("rise");
            if (round) a["shape"] = "circle"; else a.Remove("shape");
            ctx.Replace(opening.With(null, a));
            return true;
        }
        if (host.Class == "IfcSlab")
        {
            // A stairwell's well is sized by its stair, not by what passes through it.
            if (opening.Str("stairId") is not null)
                throw new Platform.CommandException("A stairwell follows its stair: move the pipe or make an opening of its own.");
            var pts = through.SelectMany(s => s.Vertices).Select(p => p.Xy)!.ToList();
            IReadOnlyList<Vec2> contour = InSlab(pts, r, Slabs.Contour(opening));
            var a = opening.CloneAttrs();
            a["contour"] = Slabs.ContourJson(Slabs.CheckContour(contour));
            ctx.Replace(opening.With(null, a));
            return true;
        }
        return false;
    }

    /// <summary>Where the opening in a wall for what passes through goes: along, sill, width, height,
    /// and whether it is round. <paramref name="keep"/> is the opening already standing, if any;
    /// the result then covers it as well as the run.</summary>
    private static (double, double, double, double, bool) InWall(IModelView m, Entity wall,
        IReadOnlyList<Solid> through, Platform.Coordination.OpeningRequest r, Openings.Placed? keep)
    {
        List<Vec3> pts = through.SelectMany(s => s.Vertices).ToList();
        if (pts.Count == 0) throw new Platform.CommandException("Nothing passes through the wall there.");
        var c2d = new Vec2(pts.Average(p => p.X), pts.Average(p => p.Y));
        Openings.WallFrame f = Openings.FrameOf(m, wall, Openings.AlongOf(wall, c2d));
        bool curved = PathCurve.Of(wall).IsArc;
        // Position along the wall: by its curve when it is an arc, projected on its direction otherwise.
        double along(Vec3 p) => curved ? Openings.AlongOf(wall, p.Xy) : Vec2.Dot(p.Xy - f.Start, f.Dir);
        // Along-wall extent of the run. Heights are measured from the wall frame's base, so the
        // sill and top below are relative to it.
        double s1 = pts.Min(along), s2 = pts.Max(along);
        double z1 = pts.Min(p => p.Z) - f.Base, z2 = pts.Max(p => p.Z) - f.Base;
        double w = s2 - s1, h = z2 - z1;
        // Round where the standing hole is round, or, without one, where the run is about as wide as it is tall.
        bool round = r.Round && (keep is { } kp
            ? kp.Shape?.Kind == "circle"
            : Math.Abs(w - h) <= Math.Max(r.Rule.Step, .005) + 1e-6);
        double width, height, cu, cz;
        if (keep is { } k)
        {
            // Covers both the standing hole and the cleared run.
            double lo = Math.Min(k.Along - k.Width / 2, s1 - r.Clearance), hi = Math.Max(k.Along + k.Width / 2, s2 + r.Clearance);
            double sill = Math.Min(k.Sill, z1 - r.Clearance), top = Math.Max(k.Sill + k.Height, z2 + r.Clearance);
            width = r.Rule.Size(hi - lo, 0);
            height = r.Rule.Size(top - sill, 0);
            // A round hole takes the larger side, so it covers the run in both directions.
            if (round) width = height = Math.Max(width, height);
            cu = (lo + hi) / 2; cz = (sill + top) / 2;
        }
        else
        {
            width = r.Rule.Size(w, r.Clearance);
            height = r.Rule.Size(h, r.Clearance);
            if (round) width = height = Math.Max(width, height);
            cu = (s1 + s2) / 2; cz = (z1 + z2) / 2;
        }
        // Kept within the wall's length and height.
        double span = PathCurve.Of(wall).Length, si = Walls.HeightOf(m, wall);
        // The centre is clamped so the hole stays within the wall's ends; the width is capped to
        // the wall's first, so the upper bound never drops below the lower.
        width = Math.Min(width, span);
        cu = Math.Clamp(cu, width / 2, Math.Max(width / 2, span - width / 2));
        double sill2 = Math.Clamp(cz - height / 2, 0, Math.Max(0, si - height));
        // The width is capped before the centre is clamped, so a hole as long as the wall is
        // centred at half the wall's length.
        return (cu, sill2, Math.Min(width, span), Math.Min(height, si), round);
    }

    /// <summary>The outline of the opening in a slab: the smallest rectangle over what passes through,
    /// or a circle where asked and the footprint is about as long as it is wide.
    /// <paramref name="keep"/> is the standing contour, if any: it joins the footprint, so the hole
    /// still covers it.</summary>
    private static IReadOnlyList<Vec2> InSlab(IReadOnlyList<Vec2> pts, Platform.Coordination.OpeningRequest r,
        IReadOnlyList<Vec2>? keep)
    {
        if (pts.Count == 0) throw new Platform.CommandException("Nothing passes through the floor there.");
        // A standing contour is merged into the hull, so the new outline always covers the old
        // hole as well as the run; the run's points then stand for squares of the clearance
        // round them, so the run keeps its clearance as in a wall.
        double c = r.Clearance;
        Vec2[] hull = Polygon2.ConvexHull(keep is { Count: > 0 } k
            ? pts.SelectMany(p => new[] { p + new Vec2(-c, -c), p + new Vec2(c, -c), p + new Vec2(c, c), p + new Vec2(-c, c) }).Concat(k).ToList()
            : [.. pts]);
        var (o, ax, perp, along, across) = MinRectangle(hull);
        // With a standing contour no further clearance is added: the run already has it.
        double over = keep is { Count: > 0 } ? 0 : r.Clearance;
        // Round only when both sides of the smallest rectangle are within one rule step, and at
        // least 5 mm, of each other. For sides of 0.30 and 0.32 with a 0.05 step, the hole is
        // round.
        if (r.Round && Math.Abs(along - across) <= Math.Max(r.Rule.Step, .005) + 1e-6)
        {
            Vec2 cc = new Vec2(hull.Average(p => p.X), hull.Average(p => p.Y));
            // The radius is measured from the vertex average, not from a smallest enclosing
            // circle, so every hull point falls inside the ring.
            double radius = hull.Max(p => (p - cc).Length);
            double d = r.Rule.Size(2 * radius, over);
            return Chords.Ring(cc, d / 2, true);
        }
        double a = r.Rule.Size(along, over) / 2, b = r.Rule.Size(across, over) / 2;
        return [o - ax * a - perp * b, o + ax * a - perp * b, o + ax * a + perp * b, o - ax * a + perp * b];
    }

    /// <summary>The smallest-area rectangle over the hull, tried along the x axis and each of its edges.</summary>
    private static (Vec2 origin, Vec2 axis, Vec2 perp, double along, double across) MinRectangle(Vec2[] hull)
    {
        // With fewer than two points the rectangle has zero size along the x axis; the caller
        // still adds clearance through Rule.Size.
        if (hull.Length < 2)
            return (hull.Length == 1 ? hull[0] : new Vec2(0, 0), new Vec2(1, 0), new Vec2(0, 1), 0, 0);
        (Vec2 origin, Vec2 axis, Vec2 perp, double along, double across, double area) best =
            (new(0, 0), new(1, 0), new(0, 1), 0, 0, double.MaxValue);
        var axes = new List<Vec2> { new(1, 0) };
        for (int i = 0; i < hull.Length; i++)
            if ((hull[(i + 1) % hull.Length] - hull[i]).Length > 1e-9)
                axes.Add((hull[(i + 1) % hull.Length] - hull[i]).Normalized());
        foreach (Vec2 ax in axes)
        {
            var perp = new Vec2(-ax.Y, ax.X);
            double a0 = hull.Min(p => Vec2.Dot(p, ax)), a1 = hull.Max(p => Vec2.Dot(p, ax));
            double p0 = hull.Min(p => Vec2.Dot(p, perp)), p1 = hull.Max(p => Vec2.Dot(p, perp));
            double area = (a1 - a0) * (p1 - p0);
            // The 1e-9 margin keeps the earlier axis on near-ties, so a footprint aligned with x
            // keeps the x axis rather than an edge direction that differs only by rounding.
            if (area < best.area - 1e-9)
                best = (ax * ((a0 + a1) / 2) + perp * ((p0 + p1) / 2), ax, perp, a1 - a0, p1 - p0, area);
        }
        return (best.origin, best.axis, best.perp, best.along, best.across);
    }
}
