using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;
using Zensaren.Architecture.Roofs;
using static Zensaren.Platform.Spatial;

namespace Zensaren.Architecture;

/// <summary>IOpeningVoids — where openings subtract from walls, floors and roofs.</summary>
internal sealed class ArchitectureVoids : IOpeningVoids
{
    /// <summary>
    /// Yields wall voids, then slab voids, then roof voids; a void that comes out null is skipped,
    /// so one host can give fewer voids than it has openings.
    /// </summary>
    public IEnumerable<OpeningVoid> Voids(IModelView m, double offset)
    {
        // 1) walls: the wall's own openings, then through-openings placed into it via ThroughOpenings.Into
        foreach (var wall in m.OfClass("IfcWall"))
        {
            foreach (var o in Openings.Of(m, wall.Id))
            {
                if (InWall(m, wall, Openings.Place(m, o), o.Id, offset) is { } v) yield return v;
            }
            // A through-opening can pass several walls, so its key joins the opening id and wall
            // id with "@" to stay distinct per wall; the wall's own openings are keyed by opening
            // id alone.
            foreach (var (p0, fill) in ThroughOpenings.Into(m, wall))
            {
                // key the void by the opening and the wall it passes through
                if (InWall(m, wall, p0, p0.Opening.Id + "@" + wall.Id, offset) is { } v) yield return v;
            }
        }
        // 2) slabs: each hole's plan contour
        foreach (var s in m.OfClass("IfcSlab"))
        {
            foreach (var (o, cont) in Slabs.Holes(m, s.Id))
                if (InSlab(m, s, o, cont, offset) is { } v) yield return v;
        }
        // 3) roofs: the openings placed on the solved roof shape
        foreach (var roof in m.OfClass("IfcRoof"))
        {
            var results = InRoof(m, roof, offset);
            foreach (var v in results)
                yield return v;
        }
    }

    /// <summary>Wall subtract volume from a placed opening grown by offset; null when too small or no wall section.
    /// Shaped joinery cuts its outline through the wall depth, otherwise a box over the wall frame.</summary>
    private static OpeningVoid? InWall(IModelView m, Entity wall, Openings.Placed p0, string key, double offset)
    {
        var o = p0.Opening;
        // Offset grows the opening on every side: width and height gain 2*offset and the sill
        // drops by offset, so 0.9 by 2.1 at sill 0 with offset 0.05 becomes 1.0 by 2.2 at sill
        // -0.05.
        var p = p0 with
        {
            Width = p0.Width + 2 * offset, Height = p0.Height + 2 * offset, Sill = p0.Sill - offset
        };
        // A negative offset can shrink an opening to nothing; anything under 5 mm either way gives
        // no void.
        if (p.Width < 0.005 || p.Height < 0.005) return null;
        if (Walls.Section(m, wall).Count == 0) return null;
        var f = Openings.FrameOf(m, wall, p.Along);
        // A bare shape with no joinery spec still gets a default window spec so it can be outlined
        // as shaped joinery.
        var joinery = p.Spec ?? (p.Shape is { } ms ? JoinerySpec.DefaultWindow("Opening") with { Shape = ms } : null);
        var faceted = joinery is { } faced && JoineryShapes.Shaped(faced);

        Solid? prism;
        // Arc walls always get a banded box over the width along the arc, even for shaped joinery,
        // and that void is reported as a rectangle.
        if (PathCurve.Of(wall) is { IsArc: true } arc)
        {
            double u1 = p.Along - p.Width / 2;
            double u2 = p.Along + p.Width / 2;
            prism = Prism.ExtrudeFootprint(arc.Band(_ => u1, _ => u2, f.YMin, f.YMax), f.Base + p.Sill, p.Height, "void");
        }
        else if (faceted)
        {
            // The outline is taken at the grown size, and its points are offsets from the opening
            // centre and sill, mapped into the wall frame.
            var pts = JoineryShapes.Outline(joinery! with { Width = p.Width, Height = p.Height }, 0, 0)
                .Select(q => f.At(p.Along + q.X, f.YMin, p.Sill + q.Y));
            // Extrudes across the wall depth from the YMin face to the YMax face.
            prism = Prism.Extrude(pts.ToList(), null, f.At(0, f.YMax, 0) - f.At(0, f.YMin, 0), "void");
        }
        else
        {
            double u1 = p.Along - p.Width / 2;
            double u2 = p.Along + p.Width / 2;
            prism = Prism.ExtrudeFootprint(new[]
            {
                f.Start + f.Dir * u1 + f.Left * f.YMin, f.Start + f.Dir * u2 + f.Left * f.YMin,
                f.Start + f.Dir * u2 + f.Left * f.YMax, f.Start + f.Dir * u1 + f.Left * f.YMax
            }, f.Base + p.Sill, p.Height, "void");
        }
        if (prism is null) return null;
        // Doors give "door", any other fill gives "window", and an opening with no fill gives
        // "wall".
        var kind = p.Fill is { } fill ? fill.Class == "IfcDoor" ? "door" : "window" : "wall";
        return new OpeningVoid(key, wall.Id, o.Id, p.Fill?.Id, kind,
            !faceted ? "Rectangle" : joinery!.Shape?.Kind == "circle" ? "Round" : "Undefined",
            p.Width, p.Height, f.YMax - f.YMin, prism, Spatial.StoreyOf(m, wall.Id)?.Id) { Along = f.Dir };
    }

    /// <summary>The slab-side void from one opening and its contour grown by offset, extruded from the
    /// lowest bottom to the highest top of the slab's section; null when the contour is degenerate.</summary>
    private static OpeningVoid? InSlab(IModelView m, Entity slab, Entity opening, IReadOnlyList<Vec2> contour, double offset)
    {
        var profile = Slabs.Section(m, slab);
        if (profile.Count == 0) return null;
        var plan = Polygon2.EnsureCcw(contour);
        // The contour is made counter-clockwise first so a positive offset grows the hole.
        var q = offset == 0 ? plan : Polygon2.Offset(plan, new[] { offset });
        // A clockwise or near-zero result, for example from a large negative offset, gives no
        // void.
        if (Math.Abs(Polygon2.SignedArea(q)) < 1e-6 || Polygon2.SignedArea(q) < 0) return null;
        double top = Slabs.Top(m, slab);
        // Section bottoms and tops are relative to the slab top, so the prism spans the whole
        // section even when its layers differ in depth.
        double zLo = top + profile.Min(b => b.From);
        double zHi = top + profile.Max(b => b.To);
        var lower = zLo;
        var prism = Prism.ExtrudeFootprint(q, lower, zHi - lower, "void");
        if (prism is null) return null;

        // Shape and size: bounding extents, or the edge lengths of a rectangle.
        double w = q.Max(x => x.X) - q.Min(x => x.X), l = q.Max(x => x.Y) - q.Min(x => x.Y);
        var kind = IsRound(q) ? "Round" : q.Count == 4 && IsRectangle(q) ? "Rectangle" : "Undefined";
        // For a rectangle the two edge lengths replace the bounding extents, which would be too
        // large for a rotated hole.
        if (kind == "Rectangle") { var e0 = q[1] - q[0]; var e1 = q[2] - q[1]; w = e0.Length; l = e1.Length; }
        return new OpeningVoid(opening.Id, slab.Id, opening.Id, null, "slab", kind, w, l, zHi - lower, prism, Spatial.StoreyOf(m, slab.Id)?.Id);
    }

    /// <summary>Roof-side voids for the openings placed on a pitched, non-barrel roof, grown by offset;
    /// each is a vertical prism from the roof plane up through the roof thickness.</summary>
    private static IEnumerable<OpeningVoid> InRoof(IModelView m, Entity roof, double offset)
    {
        var resolved = Roof.Resolve(roof, m);
        // Flat and barrel roofs give no voids.
        if (resolved is null || resolved.Flat) yield break;
        if (resolved.Barrel) yield break;
        var (shape, _) = Roof.Solve(resolved);
        if (shape is null) yield break;
        var openings = RoofOpenings.Place(roof, shape, m, new List<string>());
        foreach (var p in openings)
        {
            // the hole is vertical: its footprint is the opening's plan footprint, its height the
            // roof thickness measured plumb
            var cosPitch = Math.Cos(p.Host.Plane.Pitch * Math.PI / 180);
            var q0 = Polygon2.EnsureCcw(p.Hole.Select(q => q.Xy).ToList());
            var q = offset == 0 ? q0 : Polygon2.Offset(q0, new[] { offset });
            if (Polygon2.SignedArea(q) <= 1e-6) continue;
            // Dividing by the cosine of the pitch gives the plumb thickness: 0.3 at 30 degrees
            // gives about 0.346.
            double thick = resolved.Thickness / cosPitch;
            // Each footprint point is lifted onto the host roof plane, then extruded straight up.
            var prism = Prism.Extrude(q.Select(v => v.At(p.Host.Z(v))).ToList(),
                null, new Vec3(0, 0, thick), "void");
            if (prism is not null)
                yield return new OpeningVoid($"{roof.Id}#{p.Opening.Id}", roof.Id, null, null, "roof",
                    "Rectangle", p.Opening.Width + 2 * offset, p.Opening.Length + 2 * offset, resolved.Thickness,
                    prism, Spatial.StoreyOf(m, roof.Id)?.Id);
        }
    }

    private static bool IsRectangle(IReadOnlyList<Vec2> q)
    {
        for (int i = 0; i < 4; i++)
        {
            var e0 = q[(i + 1) % 4] - q[i]; var e1 = q[(i + 2) % 4] - q[(i + 1) % 4];
            if (Math.Abs(Vec2.Dot(e0.Normalized(), e1.Normalized())) > 1e-3) return false;
        }
        return true;
    }

    private static bool IsRound(IReadOnlyList<Vec2> q)
    {
        // Fewer than 12 points never counts as round.
        if (q.Count < 12) return false;
        var c = new Vec2(q.Average(p => p.X), q.Average(p => p.Y));
        var rs = q.Select(p => (p - c).Length).ToList();
        // The radius spread must stay under 1% of the mean radius, but never under 2 mm.
        return rs.Max() - rs.Min() < Math.Max(2e-3, rs.Average() * 0.01);
    }
}
