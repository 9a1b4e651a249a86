using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;
using Zensaren.Platform.Coordination;

namespace Zensaren.Architecture;

/// <summary>Architecture's contributions to the structural analysis model: walls as shells, slabs as shells,
/// and roofs as their deck's shells or, where framed, as their planes and framing members.</summary>
public sealed class ArchitectureAnalytical : IAnalyticalElements
{
    public void Contribute(IModelView m, AnalyticalContribution into)
    {
        foreach (var w in m.OfClass("IfcWall"))
        {
            var a = Walls.Start(w);
            var b = Walls.End(w);
            var d = b - a;
            if (d.Length < 0.001) { into.LeftOut.Add(new(w.Id, w.Name, w.Class, "no length")); continue; }
            var section = Walls.Section(m, w);
            // the material at the axis, not the widest of them: masonry carries its core at 0 and the leaves say only
            // what to enter for them, and an axial analysis meets the core
            var core = section.FirstOrDefault(b => b.Core);
            // A core band of no thickness (or no core at all, the default band) falls back to the
            // widest band of the section.
            var span = core.To - core.From > 1e-6
                ? core : section.MaxBy(b => b.To - b.From);
            // The axis offset is the band's middle; with a core from 0.1 to 0.3 the shell line
            // sits 0.2 off the wall's drawn line, along Perp.
            var axial = (span.From + span.To) / 2;
            // a curved wall's line is its curve: each span meets the section at the point IT passes through, and the
            // shell is the segments joined. Where Architecture drew the arc as facets, the join is real; where it is
            // true curvature the analysis model meets the same plan lines in the same order, so the loft stays linear
            var curve = PathCurve.Of(w);
            var line = curve.IsArc
                ? curve.Line(0, curve.Length, axial)
                : new System.Collections.Generic.List<Vec2> { a + (b - a).Normalized().Perp * axial, b + (b - a).Normalized().Perp * axial };
            var z0 = Spatial.Base(m, w);
            var type = Walls.TypeOf(m, w.Id);
            var thickness = span.To - span.From;
            var height = Walls.HeightOf(m, w);
            // each opening as Architecture places it: along the plan, on its side, its level height and size
            var openings = new System.Collections.Generic.List<AnalyticalOpening>();
            foreach (var o in Openings.PlacedOn(m, w.Id))
            {
                // on a curved wall the axis is the arc and each hole sits at its own point on it, with the run
                // tangent; from a chord the bridge would cut into the wall on the inside of the bow
                Vec2 at, along;
                if (!curve.IsArc)
                {
                    at = a + (b - a).Normalized() * o.Along;
                    along = (b - a).Normalized();
                }
                else
                {
                    // An opening placed beyond the arc's length is pinned to its nearest end
                    // rather than read off the curve past it.
                    at = curve.PointAt(System.Math.Clamp(o.Along, 0, curve.Length));
                    // The tangent is a chord 0.01 either side of the hole, clamped to the arc's
                    // ends, so a hole at either end still gets a direction from the one-sided
                    // span.
                    along = (curve.PointAt(System.Math.Min(o.Along + 0.01, curve.Length))
                        - curve.PointAt(System.Math.Max(o.Along - 0.01, 0))).Normalized();
                }
                openings.Add(new AnalyticalOpening(o.Opening.Id, at, along, o.Width / 2, z0 + o.Sill, z0 + o.Sill + o.Height));
            }
            // its top follows the roof or the slab over it, taken from the same arithmetic Architecture draws them
            // with; where nothing is there the wall's own height is the answer. A curved wall keeps its flat top here.
            System.Collections.Generic.List<Vec3> wallTop = null;
            if (!curve.IsArc && into.Services != null)
            {
                var dir = (b - a).Normalized();
                // The reach is the whole section, outermost face to outermost face, not the chosen
                // band, so the top is found over the full wall width.
                var reach = section.Max(b => b.To) - section.Min(b => b.From);
                var prof = WallTops.Profile(w, new Roofs.RoofTop.WallAxis(a, dir, (b - a).Length, z0, height, reach), m, into.Services);
                // A profile with fewer than two points cannot make a top edge, so the wall keeps
                // its flat height.
                if (prof != null && prof.Count >= 2)
                    wallTop = prof.Select(p => (line[0] + dir * p.X).At(z0 + p.Top)).ToList();
            }
            into.Shells.Add(new AnalyticalShell(w.Id, w.Name, w.Class, "wall",
                type?.Id ?? $"wall-{System.Math.Round(thickness * 1000)}",
                type?.Name ?? $"Wall {System.Math.Round(thickness * 1000)} mm",
                thickness, span.Material, Spatial.StoreyOf(m, w.Id)?.Id, Provisions.LoadBearing(m, w) == true,
                null, 0, line, z0, z0 + height,
                curve.IsArc ? $"curved: {line.Count - 1} planar panels on its chords"
                : wallTop != null ? "its top follows the roof or slab over it" : null)
            { Openings = openings, Top = wallTop, Unsaid = Provisions.LoadBearingOrNull(m, w) == null
                && w.PredefinedType != "PARTITIONING" && type?.PredefinedType != "PARTITIONING" });
        }
        foreach (var s in m.OfClass("IfcSlab"))
        {
            var contour = Slabs.Contour(s);
            if (contour.Count < 3) { into.LeftOut.Add(new(s.Id, s.Name, s.Class, "no outline")); continue; }
            // the floor's slab keeps its whole outline, and each hole the model records through it is the
            // slab's hole in the analytical model
            var section = Slabs.Section(m, s);
            var bands = Zensaren.Platform.LayerSets.BandsOf(m, s.Id);
            var core = bands?.FirstOrDefault(b => b.Core);
            (double From, double To, string Material) band;
            // The layer set's core wins only where it has thickness; otherwise the widest band of
            // the drawn section stands in.
            if (core is { } k && k.To - k.From > 1e-6)
                band = (k.From, k.To, k.Material);
            else
            {
                var widest = section.MaxBy(b => b.Item2 - b.Item1);
                band = (widest.Item1, widest.Item2, widest.Item3);
            }
            var type = m.RelatingOf(s.Id, "IfcRelDefinesByType");
            var thickness = band.To - band.From;
            into.Shells.Add(new AnalyticalShell(s.Id, s.Name, s.Class, "slab",
                type?.Id ?? $"slab-{System.Math.Round(thickness * 1000)}",
                type?.Name ?? $"Floor {System.Math.Round(thickness * 1000)} mm",
                thickness, band.Material, Spatial.StoreyOf(m, s.Id)?.Id, true, contour, Slabs.Top(m, s) + (band.From + band.To) / 2)
            {
                Holes = Slabs.Holes(m, s.Id).Select(h => h.contour).ToList()
            });
        }
        foreach (var r in m.OfClass("IfcRoof")) RoofOf(m, r, into);
    }

    private static void RoofOf(IModelView m, Entity roof, AnalyticalContribution into)
    {
        // A roof with a stored body has no parameters to solve, so it is listed as left out rather
        // than guessed at.
        if (Zensaren.Platform.StoredBodies.Has(roof))
        {
            into.LeftOut.Add(new(roof.Id, roof.Name, roof.Class, "an imported roof: Zensaren knows its body, not its structure"));
            return;
        }
        var r = Roofs.Roof.Resolve(roof, m);
        if (r == null) { into.LeftOut.Add(new(roof.Id, roof.Name, roof.Class, "no outline")); return; }
        if (r.Barrel) { into.LeftOut.Add(new(roof.Id, roof.Name, roof.Class, "a barrel vault is not in the analytical model yet")); return; }
        var storey = Spatial.StoreyOf(m, roof.Id)?.Id;
        var deckingType = Roofs.RoofCoverings.DeckMaterialOf(roof, m);
        // the deck's own shell, in both branches below: flat, or under a shed's planes
        var deckType = $"roof-deck-{System.Math.Round(r.DeckThickness * 1000)}";
        var deckName = $"Roof deck {System.Math.Round(r.DeckThickness * 1000)} mm";
        if (r.Flat)
        {
            // the deck is a slab, and the analytical model is a shell
            into.Shells.Add(new AnalyticalShell(roof.Id, roof.Name, "IfcRoof", "slab",
                deckType, deckName, r.DeckThickness, deckingType, storey,
                true, Roofs.Roof.EaveOutline(r),
                r.BaseZ + r.StructureDepth / 2, null, 0, 0, "the roof's deck"));
            return;
        }
        // Only the solved planes are used here; the other part of the result is not needed for the
        // analytical model.
        var solved = Roofs.Roof.Solve(r).Item1;
        if (solved == null) { into.LeftOut.Add(new(roof.Id, roof.Name, roof.Class, "the roof cannot be solved")); return; }
        // The list passed in collects messages from placing openings; they are not reported from
        // here.
        var placed = Roofs.RoofOpenings.Place(roof, solved, m, new System.Collections.Generic.List<string>());
        if (!r.Framed)
        {
            // The roof's deck is a shell too, when the deck is solid. Each plane is its own shell, half the
            // structure's depth above the surface; the openings are its holes, and the gradient is the plane's
            // pitch as a plan-to-height factor. A framed deck is joists and boards, which a shell would say
            // wrongly, so there each member goes in on its own.
            for (var k = 0; k < solved.Planes.Count; k++)
            {
                var pts = solved.Planes[k].Points;
                // the plane's normal by Newell's method, whatever the order of its points
                var normal = VecMath.NewellNormal(pts).Normalized();
                if (normal.Z < 0) normal = -normal;               // the top face looks up, whatever the order said
                // A near-vertical or degenerate plane has no plan-to-height factor (it would
                // divide by ~0), so it adds no shell.
                if (normal.Z < 1e-6 || pts.Count < 3) continue;
                // Lifting the mid-surface by half the structure's depth measured square to the
                // plane takes half / normal.Z vertically; e.g. depth 0.2 on a plane with normal.Z
                // 0.8 gives 0.1 / 0.8 = 0.125 above the surface.
                var half = r.StructureDepth / 2 / normal.Z;
                // The plane as z = gradient·xy + baseD: the slope in x is -nx/nz, so a normal of
                // (0.6, 0, 0.8) rises 0.75 per metre against x.
                var gradient = new Vec2(-normal.X / normal.Z, -normal.Y / normal.Z);
                // baseD makes the plane pass through its first point lifted by half, so every
                // point of the plane yields the same offset surface.
                var baseD = pts[0].Z + half - Vec2.Dot(gradient, pts[0].Xy);
                into.Shells.Add(new AnalyticalShell(roof.Id, roof.Name, "IfcRoof", "slab",
                    deckType, deckName, r.DeckThickness, deckingType, storey,
                    true, pts.Select(p => p.Xy).ToList(), baseD, null, 0, 0, $"the roof's deck, plane {k + 1}")
                {
                    Gradient = gradient,
                    Holes = placed.Where(o => o.Host.PlaneIndex == k).Select(o => o.Hole.Select(p => p.Xy).ToList()).ToList()
                });
            }
            return;
        }
        // a framed roof goes in as its planes, and its members as frames
        into.Roofs.Add(new AnalyticalRoof(roof.Id, solved.Planes.Select(p => (IReadOnlyList<Vec3>)p.Points).ToList()));
        // the structural members, each its own frame: a loft per joist, wall plate, bearer and ridge
        // on ITS OWN section: a joist is not a rafter
        var i = 0;
        foreach (var m2 in Roofs.RoofParts.Framing(r, solved, placed))
        {
            // The counter rises before the skip, so member names keep their place in the framing
            // order even when a zero-length member is left out.
            i++;
            if (m2.Length < 0.001) continue;
            var section = Roofs.Roof.TimberSection(m2);
            // a section per size, shared by a run of them: the joists are as many
            // as the roof can keep, and a section each would be that many drawings for one beam
            var fs = new FrameSection($"timber-{System.Math.Round(m2.Width * 1000)}x{System.Math.Round(m2.Depth * 1000)}",
                "Timber " + section,
                new SectionShape("rectangle", m2.Width, m2.Depth),
                $"Roof „{roof.Name}”, {Roofs.RoofParts.RoleLabel(m2.Role).ToLowerInvariant()} {section}");
            var fAxis = (m2.B - m2.A).Normalized();
            into.Frames.Add(new AnalyticalFrame(roof.Id, $"{roof.Name}: {Roofs.RoofParts.RoleLabel(m2.Role)} {i}",
                "IfcMember", System.Math.Abs(fAxis.Z) > 0.999999 ? "column" : "beam", "roofs",
                m2.Path ?? [m2.A, m2.B],
                System.Math.Abs(fAxis.Z) > 0.999999 ? new Vec3(0, 1, 0) : Vec3.UnitZ,   // vertical: the permitted reference
                fs, r.Grade, storey, m2.Depth, m2.Width,
                m2.Truss >= 0 ? $"truss:{m2.Truss + 1}:{m2.Role}" : m2.Role));
        }
    }
}
