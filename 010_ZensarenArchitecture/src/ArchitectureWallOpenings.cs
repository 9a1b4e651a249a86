/*
 * Turns the openings held by each IfcWall into boxes for clearance checks. Each opening is placed
 * along its wall and framed there, giving eight corners through the wall's depth and two sill
 * points on its centre line.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Platform.Spatial;

namespace Zensaren.Architecture;

/// <summary>IWallOpenings — where each IfcWall's openings are, for clearance checks.</summary>
internal sealed class ArchitectureWallOpenings : IWallOpenings
{
    public IEnumerable<WallOpening> Openings(IModelView m)
    {
        foreach (var wall in m.OfClass("IfcWall"))
        {
            var held = Architecture.Openings.Of(m, wall.Id).ToList();
            // Walls with no openings or an empty section yield nothing.
            if (held.Count == 0 || Walls.Section(m, wall).Count == 0) continue;
            var storey = Spatial.StoreyOf(m, wall.Id)?.Id;
            foreach (var o in held)
            {
                var p = Architecture.Openings.Place(m, o);
                if (p.Width <= 0 || p.Height <= 0) continue;
                var f = Architecture.Openings.FrameOf(m, wall, p.Along);
                double u0 = p.Along - p.Width / 2, u1 = p.Along + p.Width / 2;
                var corners = new List<Vec3>(8);
                // Corners run u, then y, then z: index 0 is (u0, YMin, Sill) and index 7 is (u1,
                // YMax, Sill + Height).
                foreach (var u in new[] { u0, u1 })
                    foreach (var y in new[] { f.YMin, f.YMax })
                        foreach (var z in new[] { p.Sill, p.Sill + p.Height })
                            corners.Add(f.At(u, y, z));
                // The last value adds the sill to the wall's baseOffset, taken as 0 when absent.
                yield return new WallOpening(o.Id, p.Fill?.Id, wall.Id, storey, corners, f.At(u0, f.Centre, p.Sill), f.At(u1, f.Centre, p.Sill), p.Width, p.Height,
                    wall.Num("baseOffset", 0) + p.Sill);
            }
        }
    }
}
