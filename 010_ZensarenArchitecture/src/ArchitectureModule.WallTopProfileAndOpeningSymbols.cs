using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>The building reference: storeys, walls with openings, columns and slabs.</summary>
public sealed partial class ArchitectureModule : IZensarenModule, IViewAnnotations
{
    /// <summary>The wall's profile above its flat top.</summary>
    internal static JsonNode? WallTopProfileCommand(ICommandContext ctx, JsonObject a)
    {
        // Every id is checked and replaced in turn, so a later failing wall throws after earlier
        // walls were already replaced in this command.
        IEnumerable<string> targets = Ids(a);
        if (!targets.Any()) throw new CommandException("Which wall?");
        foreach (string id in targets)
        {
            Entity wall = Spatial.Require(ctx.Model, id, "IfcWall");
            // Only straight walls take a profile, since u is measured along a straight
            // start-to-end run.
            if (PathCurve.Of(wall).IsArc)
                throw new CommandException("A curved wall keeps a flat top: its profile is for straight walls.");
            JsonObject f = wall.CloneAttrs();
            // A missing, non-array or empty "top" removes the profile and leaves the wall flat.
            if (a["top"] is not JsonArray arr || arr.Count == 0)
            {
                // No profile: the flat top.
                f.Remove("topProfile");
                ctx.Replace(wall.With(attrs: f));
                continue;
            }
            // Each point at the wall's length along, so the wall's end stays the wall's end.
            double l = (Walls.End(wall) - Walls.Start(wall)).Length;
            var outline = new List<(double U, double V)>();
            foreach (JsonNode? n in arr)
            {
                if (n is not JsonArray p || p.Count < 2 || Json.Number(p[0]) is not { } u
                        || Json.Number(p[1]) is not { } v)
                    throw new CommandException("A profile is a list of [u, v] points.");
                // u is clamped rather than rejected: on a 6 m wall, [7, 2.5] is stored as (6,
                // 2.5), and [-1, 3] as (0, 3).
                outline.Add((Math.Clamp(u, 0, l), v));
            }
            // Counted after parsing, so one valid point still fails here.
            if (outline.Count < 2) throw new CommandException("A profile needs two points at least.");
            // From the wall's start to its end, in order along it, no reentry: the rib is a function of u.
            for (var k = 1; k < outline.Count; k++)
                if (outline[k].U < outline[k - 1].U - 1e-9)
                    throw new CommandException("A profile runs from the wall's start to its end: its points in order along it.");
            // V is height over the wall's base in metres: 0.05 is the 50 mm floor and 100 the
            // ceiling.
            if (outline.Any(q => q.V < 0.05)) throw new CommandException("A profile stays 50 mm over the wall's base at least.");
            if (outline.Any(q => q.V > 100)) throw new CommandException("A profile stays under 100 m.");
            f["topProfile"] = WallTops.ProfileJson(outline);
            ctx.Replace(wall.With(attrs: f));
        }
        return null;
    }

    /// <summary>The opening symbols of the view: the door and window operation marks on elevations.</summary>
    /// <remarks>Each opening is drawn on its exterior face when the view looks at that face, unless it or its
    /// wall is hidden or occluded.</remarks>
    private IEnumerable<ViewMark> OpeningSymbols(ViewContext c)
    {
        // Elevations only, unless the view turns the symbols off.
        if (c.Kind != "elevation" || c.View.Str("openingSymbols") == "hide") yield break;
        IModelView m = c.Model;
        var (symbols, _) = Joinery.SymbolSettings(m);
        // Non-string entries in hiddenElements are dropped; without the array nothing is hidden by
        // id.
        var hidden = ViewHiding.Hidden(c.View);
        VisibilityGraphics vis = VisibilityGraphics.Of(m, c.View);
        foreach (Entity e in m.OfClass("IfcDoor").Concat(m.OfClass("IfcWindow")))
        {
            if (hidden.Contains(e.Id) || vis.Hides(e)) continue;
            Openings.WallFrame f; Openings.Placed p; JoinerySpec spec; HashSet<string> cutsBy;
            CurtainCells.DoorSeat seat = CurtainCells.SeatOf(m, e);
            // A door seated in a curtain cell takes its frame from the seat, not from an opening
            // element.
            if (seat is not null)
            {
                // A seat with a problem or no spec draws nothing, and hiding the host wall hides
                // the door too.
                if (seat.Problem is not null || seat.Spec is null || hidden.Contains(seat.Wall.Id)) continue;
                (f, p, spec) = (seat.Frame, seat.Placed, seat.Spec);
                // The ids excluded from the occlusion test: the element and whatever cuts it, so
                // they don't hide their own mark.
                cutsBy = [e.Id, seat.Wall.Id];
            }
            else
            {
                Entity? op = Openings.OpeningOf(m, e.Id);
                Entity? wall = op is null ? null : Openings.WallOf(m, op.Id);
                // Joinery with no opening, or an opening with no wall, has nothing to draw on.
                if (wall is null) continue;
                JoinerySpec? more = Openings.SpecOf(m, e.Id);
                if (more is null || hidden.Contains(wall.Id)) continue;
                p = Openings.Place(m, op!);
                f = Openings.FrameOf(m, wall, p.Along);
                (spec, cutsBy) = (more, [e.Id, wall.Id, op!.Id]);
            }
            // sx mirrors x along the wall for a flipped hand, so a symbol drawn at +x lands at -x.
            int sx = e.Bool("flipHand") ? -1 : 1; // x along the wall, mirrored by the hand
            int side = e.Bool("flipSide") ? -1 : 1;
            Vec2 outward = f.Left * -side; // the wall-left run on the wanted side
            // Only faces turned toward the viewer are drawn; the dot product must be at most -0.5,
            // within about 60° of facing the view.
            if (Vec3.Dot(new Vec3(outward.X, outward.Y, 0), c.Frame.Dir) > -0.5) continue; // faces away
            double yExt = side > 0 ? f.YMin : f.YMax; // the exterior face, or the near one
            // z is measured from the fill sill, so z = 0 is the sill and spec.Height the head.
            Func<double, double, Vec3> world = (x, z) => f.At(p.Along + sx * x, yExt, p.FillSill + z);
            Func<Vec2, Vec2> map = q => c.Map(world(q.X, q.Y));
            // Shown only where seen: test the opening's centre at mid-height on its face.
            if (!ElevationMarkers.Sees(c, world(0, spec.Height / 2))
                    || c.Occluded(world(0, spec.Height / 2), cutsBy)) continue;
            var mark = new ViewMark(e.Id);
            // Ringed shapes draw no panel symbols.
            var symbolPanels = JoineryShapes.Ringed(spec) ? [] : Joinery.Normalised(spec);
            foreach (JoineryPanel pane in symbolPanels)
            {
                CellRect ps = Joinery.PanelRect(spec, pane);
                foreach (JStroke s in JoinerySymbols.OpeningMarks(pane.Operation, ps, true, symbols,
                        JoineryShapes.PaneTop(spec, ps)))
                    mark.Polyline([.. s.Pts.Select(map)], s.Closed, "JOINERY", 0.18, "#000000", s.Dashed ? [2, 1.5] : null);
            }
            // An opening that produced no strokes yields no mark at all.
            if (mark.Lines.Count > 0) yield return mark;
        }
    }
}
