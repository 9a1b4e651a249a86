using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>An IfcWall whose axis tilts off plumb gets a swept solid: the plumb cross-section, from the
/// lowest course's start to the highest course's end as the lean places them, swept along the leaning
/// direction over the wall's height.</summary>
internal sealed class LeaningWallBodies : IIfcSweptBodies
{
    public IfcSweptBody? BodyOf(IModelView m, Entity e)
    {
        if (e.Class != "IfcWall" || WallLean.Of(m, e) is not { } lean)
        {
            return null;
        }
        var start = Walls.Start(e);
        var end = Walls.End(e);
        var length = (end - start).Length;
        // A wall of zero length has no direction to sweep along, so it gets no body.
        if (length < 1e-9)
        {
            return null;
        }
        var sec = Walls.SectionPlumb(m, e);
        var u = (end - start).Normalized();
        var p = u.Perp;
        // The profile spans the lowest layer start to the highest layer end, offset by the lean at
        // height zero.
        var y0 = lean.At(sec.Min(b => b.From), 0);
        var y1 = lean.At(sec.Max(b => b.To), 0);
        // The lean tilts the axis sideways by Tan per unit of rise; for Tan 0.1 the axis is (0.1p,
        // 1), slant about 1.005.
        var lt = new Vec3(p.X * lean.Tan, p.Y * lean.Tan, 1);
        var slant = lt.Length;
        // The sweep depth is the plumb height times the slant, so a 3 m wall at that lean sweeps
        // about 3.015 m.
        return new IfcSweptBody(new IfcSweep(
            [new Vec2(0, y0), new Vec2(length, y0), new Vec2(length, y1), new Vec2(0, y1)],
            [],
            start.At(Spatial.Base(m, e)),
            new Vec3(u.X, u.Y, 0),      // X runs along the wall...
            new Vec3(0, 0, 1),          // ... Z rises
            Walls.HeightOf(m, e) * slant)
        {
            // The height is measured along the leaning axis, so the direction is the unit lean.
            Direction = lt * (1 / slant),
        }, [], []);
    }
}
