/*
 * Builds labelled planar faces for slab and wall elements from model data. A slab outline is made
 * anticlockwise and gives a soffit, a top and one upright face per non-degenerate edge, with the
 * slab's holes cut into both levels. An arc wall gets only two side faces and a top. A straight
 * wall gets two sides, a top, two ends and extra side faces for ring-beam and concrete zone bands.
 * Its openings become rectangular holes in the two main sides, which follow a roof profile when
 * one with at least two points is returned.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Faces of <c>IfcSlab</c> and <c>IfcWall</c> elements, answered through <see cref="IElementFaces"/>.</summary>
public sealed class ArchitectureFaces : IElementFaces
{
    /// <summary>
    /// Matches exactly the classes FacesOf dispatches on; any other class yields an empty list
    /// there.
    /// </summary>
    public bool Covers(string ifcClass) => ifcClass is "IfcSlab" or "IfcWall";

    /// <summary>
    /// Walls reached through this overload get null services for their roof-following top profile.
    /// </summary>
    public IReadOnlyList<ElementFace> FacesOf(Entity e, IModelView m) => FacesOf(e, m, null);

    /// <summary>A wall carries its openings as holes and its ring-beam and concrete zone bands as extra faces;
    /// <paramref name="services"/> is handed to the roof-following top profile.</summary>
    public IReadOnlyList<ElementFace> FacesOf(Entity e, IModelView m, IServices services) => e.Class switch
    {
        "IfcSlab" => Slab(e, m),
        "IfcWall" => Wall(e, m, services),
        _ => [],
    };

    static List<ElementFace> Slab(Entity slab, IModelView m)
    {
        var outline = Slabs.Contour(slab);
        // Fewer than three points cannot enclose an area, so the slab gets no faces.
        if (outline.Count < 3) return [];
        var outlineCcw = Polygon2.EnsureCcw(outline);

        var top = Slabs.Top(m, slab);
        var section = Slabs.Section(m, slab);
        // The soffit is taken from the unmodified top, so it must be computed before the next line
        // raises top. For example, top 3.0 with bands (-0.25, -0.2) and (-0.2, 0) gives soffit
        // 2.75 and top 3.0.
        var soffit = top + section.Min(b => b.Item1);
        top += section.Max(b => b.Item2);

        var holes = Slabs.Holes(m, slab.Id).Select(h => h.contour).ToList();
        var faces = new List<ElementFace>
        {
            ElementFaces.Level("Soffit", "Soffit", outlineCcw, soffit, down: true, holes),
            ElementFaces.Level("Top", "Top", outlineCcw, top, down: false, holes),
        };
        for (var i = 0; i < outlineCcw.Count; i++)
        {
            var a = outlineCcw[i];
            var b = outlineCcw[(i + 1) % outlineCcw.Count];
            if ((b - a).Length < 1e-6) continue;  // a zero-length edge would give a degenerate quad
            // The face normal is the edge's perpendicular negated, which depends on the outline
            // having been made anticlockwise above. Roles count edges from 0 and labels count them
            // from 1.
            faces.Add(ElementFaces.Upright($"Edge[{i}]", $"Edge {i + 1}", a, b, soffit, top, -(b - a).Normalized().Perp));
        }
        return faces;
    }

    static List<ElementFace> Wall(Entity wall, IModelView m, IServices services)
    {
        // A wall without a frame gets no faces at all.
        if (Walls.Frame(wall, m) is not { } geom) return [];
        var z0 = Spatial.Base(m, wall);
        var z1 = z0 + Walls.HeightOf(m, wall);
        var curve = PathCurve.Of(wall);
        if (curve.IsArc)
        {
            // A curved wall gets its two faces and its top only.
            var at = curve.TangentAt(curve.Length / 2);
            var normal = at.Perp;
            return
            [
                ElementFaces.Along("Face.Left", "Left face", curve.Line(0, curve.Length, geom.YMax), z0, new Vec3(normal.X, normal.Y, 0)),
                ElementFaces.Along("Face.Right", "Right face", curve.Line(0, curve.Length, geom.YMin), z0, new Vec3(-normal.X, -normal.Y, 0)),
                ElementFaces.Level("Top", "Top", curve.Band(_ => 0, a => curve.Length, geom.YMin, geom.YMax), z1, down: false),
            ];
        }
        var dir = (geom.End - geom.Start).Normalized();
        var left = dir.Perp;
        // The profile is given the wall's start, direction, length, base, height and thickness,
        // and its X values are distances along the wall axis.
        var roofTop = WallTops.Profile(wall, new(geom.Start, dir, (geom.End - geom.Start).Length, z0, z1 - z0, geom.YMax - geom.YMin), m, services);
        // An opening centred at Along 2.0 with Width 1.0 spans 1.5 to 2.5 along the axis. It runs
        // from the base plus its sill up to the base plus sill plus height.
        var holes = Openings.PlacedOn(m, wall.Id).Select(o => (
            X1: geom.Start + dir * (o.Along - o.Width / 2),
            X2: geom.Start + dir * (o.Along + o.Width / 2),
            Z1: z0 + o.Sill,
            Z2: z0 + o.Sill + o.Height)).ToList();

        // Offsets a point on the axis by y along the left perpendicular, so YMax lies on the left
        // face and YMin on the right.
        Vec2 At(Vec2 a, double y) => a + left * y;
        ElementFace Side(string role, string label, double y, Vec2 outward)
        {
            // Under a roof profile the face climbs along the roof line; otherwise it is a plain upright from z0 to z1.
            if (roofTop is { Count: >= 2 })
            {
                var o = new Vec3(outward.X, outward.Y, 0).Normalized();
                // Wind the outline anticlockwise as seen from outside, whichever way the wall runs.
                var ccw = Vec3.Dot(Vec3.Cross(new Vec3(dir.X, dir.Y, 0), Vec3.UnitZ), o) > 0;
                var outline = new List<Vec3>(roofTop.Count + 2);
                if (ccw)
                {
                    outline.Add(At(geom.Start, y).At(z0));
                    outline.Add(At(geom.End, y).At(z0));
                    // Roof points are added in reverse so the outline returns from the end back to
                    // the start along the top.
                    for (var i = roofTop.Count - 1; i >= 0; i--) outline.Add(At(geom.Start + dir * roofTop[i].X, y).At(z0 + roofTop[i].Top));
                }
                else
                {
                    outline.Add(At(geom.End, y).At(z0));
                    outline.Add(At(geom.Start, y).At(z0));
                    for (var i = 0; i < roofTop.Count; i++) outline.Add(At(geom.Start + dir * roofTop[i].X, y).At(z0 + roofTop[i].Top));
                }
                // With no openings the face gets null holes rather than an empty list.
                var roofHoles = holes.Count == 0 ? null : holes.Select(h => (IReadOnlyList<Vec3>)
                    [At(h.X1, y).At(h.Z1), At(h.X2, y).At(h.Z1), At(h.X2, y).At(h.Z2), At(h.X1, y).At(h.Z2)]).ToList();
                return new(role, label, outline, o, roofHoles);
            }
            // Without a usable roof profile the side is a flat upright from z0 to z1, and holes
            // are only attached when openings exist.
            var even = ElementFaces.Upright(role, label, At(geom.Start, y), At(geom.End, y), z0, z1, outward);
            return holes.Count == 0 ? even : even with { Holes = holes.Select(h => (IReadOnlyList<Vec3>)
                [At(h.X1, y).At(h.Z1), At(h.X2, y).At(h.Z1), At(h.X2, y).At(h.Z2), At(h.X1, y).At(h.Z2)]).ToList() };
        }
        var faces = new List<ElementFace>
        {
            Side("Face.Left", "Left face", geom.YMax, left),
            Side("Face.Right", "Right face", geom.YMin, -left),
            ElementFaces.Level("Top", "Top",
                [
                    At(geom.Start, geom.YMin), At(geom.End, geom.YMin), At(geom.End, geom.YMax), At(geom.Start, geom.YMax),
                ], z1, down: false),
            ElementFaces.Upright("End.Start", "Start", At(geom.Start, geom.YMin), At(geom.Start, geom.YMax), z0, z1, -dir),
            ElementFaces.Upright("End.End", "End", At(geom.End, geom.YMin), At(geom.End, geom.YMax), z0, z1, dir),
        };
        // Ring-beam and concrete bands get their own faces on both sides.
        if (Walls.TypeOf(m, wall.Id) is { } type)
            foreach (var b in WallZones.Bands(WallZones.Of(type), z1 - z0)
                .Where(b => b.Zone.Role is "ringBeam" or "concrete"))
            {
                // Band Z0 and Z1 are relative to the wall base, since the bands were computed for
                // the wall height z1 - z0.
                faces.Add(ElementFaces.Upright($"Zone[{b.Zone.Key}].Left", $"{b.Zone.Name}, left",
                    At(geom.Start, geom.YMax), At(geom.End, geom.YMax), z0 + b.Z0, z0 + b.Z1, left));
                faces.Add(ElementFaces.Upright($"Zone[{b.Zone.Key}].Right", $"{b.Zone.Name}, right",
                    At(geom.Start, geom.YMin), At(geom.End, geom.YMin), z0 + b.Z0, z0 + b.Z1, -left));
            }
        return faces;
    }
}
