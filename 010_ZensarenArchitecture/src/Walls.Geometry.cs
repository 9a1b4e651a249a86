using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Architecture.Roofs;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// The wall's geometry: every cell of its type's layer rule, laid across the
/// footprint as it runs, heights as they run, each piece cut at the ends and
/// again by the openings that pass through it; then the boxes the openings
/// brought with them (lintels, downstands) and the linings they left behind.
public static partial class Walls
{
    /// <summary>
    /// Builds the straight wall's parts, plan-cut outlines and problems; an arc wall is handed off
    /// whole. Problems collect along the way and are returned only when at least one was found.
    /// </summary>
    public static ElementGeometry Geometry(Entity wall, IModelView m, IServices? services = null)
    {
        var start = Start(wall);
        var end = End(wall);
        var axis = end - start;
        // Walls shorter than MinLength have no direction to build along, so they return only a
        // problem.
        if (axis.Length < MinLength)
        {
            return new(System.Array.Empty<GeometryPart>(), Diagnostics: new[] {
                "The wall has no length." });
        }
        // A curved wall is one extrusion along its own path, with its own
        // ends and its own openings.
        var curve = PathCurve.Of(wall);
        if (curve.IsArc)
        {
            return ArcGeometry(wall, curve, m, services);
        }

        var problems = new List<string>();
        {
            var flagInOf = WallTop.Problem(m, wall);
            if (flagInOf != null) problems.Add(flagInOf);
        }
        {
            var flagInOf = WallTops.Problem(m, wall, services);
            if (flagInOf != null) problems.Add(flagInOf);
        }
        {
            var flagInOf = WallLean.Problem(m, wall, services);
            if (flagInOf != null) problems.Add(flagInOf);
        }
        var taper = WallTaper.Problem(m, wall, services);
        if (taper != null) problems.Add(taper);
        if (WallLean.Touches(m, wall))
        {
            var flagInOf = LeanGeometry(wall, m, services, problems);
            if (flagInOf != null) return flagInOf;
        }

        // Where another path element ends against this one, the end is
        // shortened and cut to meet it.
        var joins = services?.Get<IPathElements>();
        // With no path-element service, both ends stay unjoined.
        (Vec2 At, EndCut Cut)?[] meets = joins != null ? Joins.EndsOf(m, wall, joins, problems) : new (Vec2 At, EndCut Cut)?[2];
        (Vec2 At, EndCut Cut)?[] fitted = Joins.WithOwnEnds(meets, wall, Frame(wall, m));
        if (fitted[0] is { } cutIn) start = cutIn.At;
        if (fitted[1] is { } cutOf) end = cutOf.At;
        // Ends with no join stay square.
        var startCut = fitted[0]?.Cut ?? EndCut.Square;
        var endCut = fitted[1]?.Cut ?? EndCut.Square;

        var delta = end - start;
        var length = delta.Length;
        var dir = delta.Normalized();
        var left = dir.Perp;
        var storeyIn = Spatial.StoreyOf(m, wall.Id);
        var z = (storeyIn?.Num("elevation", 0) ?? 0) + wall.Num("baseOffset", 0);
        var height = HeightOf(m, wall);
        var bands = Section(m, wall);
        var yMin = bands.Min(b => b.From);
        var yMax = bands.Max(b => b.To);
        var cutOrder = services?.Get<ICutters>();

        // With no cutter service no neighbour has a priority.
        int? Priority(Entity other) => cutOrder?.PriorityOf(other, m);
        var corners = joins != null
            ? LayerCorners(m, wall, joins, start, dir, length, bands, Priority)
            : new Func<Band, (double A, double B)>[2];

        // A point of the wall's plan, along its run and across it.
        Vec2 PointAt(double along, double across) => start + dir * along + left * across;

        // What the walls crossing this one carry: a cell held back within its
        // height, extended along its length past the surface it ends at.
        var crossingsOf = joins != null
            ? LayerCrossings(m, wall, joins, start, dir, bands, Priority)
            : _ => new List<Crossing>();
        var extents = LayerExtents.Effective(wall, m);
        var wrap = WallEndWraps.Of(m, wall, bands, meets, corners, extents, length,
            (n, y) => n == 0 ? -CutReach(startCut, y, yMin, yMax) : length + CutReach(endCut, y, yMin, yMax), PointAt);

        // How far a band reaches past the given end, on its one face or the other: as the layer
        // corner there has it, else as the end is cut; held back where its layer stops short of
        // the end, or where a free end's wrap covers it.
        double EndReach(int side, Band band, bool atFrom)
        {
            var back = LayerExtents.Short(extents, band.Index, side == 0 ? "start" : "end") - (wrap?.Short(side, band) ?? 0);
            if (corners[side] is not { } corner) return CutReach(side == 0 ? startCut : endCut, atFrom ? band.From : band.To, yMin, yMax) + back;
            var (fromSide, toSide) = corner(band);
            return (atFrom ? fromSide : toSide) + back;
        }

        var hostType = TypeOf(m, wall.Id);
        var zoneBands = hostType != null
            ? WallZones.Bands(WallZones.Of(hostType), height)
            : System.Array.Empty<ZoneBand>();
        var parts = new List<GeometryPart>();
        var planItems = new List<PlanItem>();
        // The axis is taken again from the wall's own ends, not the shortened ones, because the
        // roof profile is laid along the full wall; using the cut start here would shift the roof
        // line by the shortened amount.
        axis = End(wall) - Start(wall);
        var wallDir = axis.Normalized();
        var roofTop = WallTops.Profile(wall,
            new RoofTop.WallAxis(Start(wall), wallDir, axis.Length, z, height, yMax - yMin), m, services);
        var built = roofTop == null ? height : Math.Max(height, roofTop.Max(p => p.Top));
        var openings = Openings.PlacedOn(m, wall.Id);
        var framed = new Openings.WallFrame(start, dir, left, z, yMin, yMax);

        // The wall's own openings and the ones passing through it, as one
        // ordered run, so a shared lintel can be told which opening it serves.
        var passing = ThroughOpenings.Into(m, wall).Select(x => x.Cut).ToList();

        // The opened cutters every cell is cut by: each opening's own.
        // Like the through-runs below, each is laid from the wall's own start.
        var cutters = openings.SelectMany(p => Openings.Cutters(m, wall, framed, p with { Along = p.Along - Vec2.Dot(start - Start(wall), dir) }))
            .Select(c => (Placed: c.Opening, c.Cutter))
            .ToList();
        foreach (var p in passing)
        {
            // The through-run, like the rule, is laid from the wall's own start:
            // where the wall is shortened the along moves back with it, so the
            // shifted opening still stands where it stands.
            var moved = p with { Along = p.Along - Vec2.Dot(start - Start(wall), dir) };
            var wCutter = Openings.Cutter(framed, moved);
            if (wCutter != null)
            {
                cutters.Add((p, wCutter));
            }
        }

        // Hosts may switch off cutting openings into the layers.
        var doAlong = services?.Get<GeometryOptions>()?.CutOpenings ?? true;
        // Clearing the list also silences the missing-library problem below, since it only fires
        // when cutters remain.
        if (!doAlong) cutters.Clear();

        var cutSolids = services?.Get<ISolidBooleans>();
        if (cutters.Count > 0 && cutSolids == null)
        {
            problems.Add("Openings need the boolean library (manifold), missing here: "
                + "the wall is drawn uncut.");
        }
        // How far the shortened start has moved along the wall.
        var shift = Vec2.Dot(start - Start(wall), dir);
        var lintelBoxes = new List<(Lintel Lintel, int Piece, Solid Solid)>();
        var lintelPieces = LintelPieces(wall, m, services, passing);
        List<(double S0, double S1, Solid Box)> intoCore;
        foreach (var r in LintelJoins.Resolve(wall, lintelPieces, m, services, out intoCore))
        {
            var p = r.Piece;
            var box = p.Box();
            if (box != null)
            {
                if (r.CutBy.Count > 0 && cutSolids != null)
                {
                    try
                    {
                        // A failed difference that yields null keeps the uncut box.
                        box = cutSolids.Difference(box, r.CutBy, box.Tag) ?? box;
                    }
                    catch (InvalidOperationException flag)
                    {
                        problems.Add(
                            "A lintel could not be cut at its corner ("
                            + flag.Message + ").");
                    }
                }
                // Lintel pieces cut down to nothing are dropped.
                if (Measure.Volume(box) > 1e-9)
                {
                    lintelBoxes.Add((p.Lintel, p.Piece, box));
                }
            }
        }

        // What each part is cut with: the openings reaching into it, and in the core the lintel boxes
        // and the other walls' lintels cutting into it.
        var above = PlanCutAbove(m, wall);
        var opened = new WallCuts { booleans = cutSolids, cutters = cutters, lintelBoxes = lintelBoxes, intoCore = intoCore,
            z = z, problems = problems, planCut = above, shift = shift, height = height, start = start, dir = dir };
        // A part cut by the openings, then by the crossing walls' cells that strike it within its heights.
        GeometryPart Joined(GeometryPart part, double z0, double z1, bool core, List<(Solid Cut, double Z0, double Z1)>? whole)
        {
            part = opened.Cut(part, z0, z1, core);
            var strikes = whole?.Where(g => g.Z0 < z1 - 1e-9 && g.Z1 > z0 + 1e-9).Select(g => g.Cut).ToList();
            if (strikes is not { Count: > 0 } || cutSolids is null) return part;
            try { return part with { Solid = cutSolids.Difference(part.Solid, strikes, part.Solid.Tag) }; }
            catch (InvalidOperationException e) { problems.Add($"{part.Name}: a crossing wall could not be cut ({e.Message})."); return part; }
        }

        var layerBands = LayerSets.BandsOf(m, wall.Id);
        var nodeFill = joins != null
            ? new[] { NodeFill(m, wall, 0, Priority), NodeFill(m, wall, 1, Priority) }
            : new (int Index, Vec2[] Section)?[2];
        // The gaps the openings leave along the run, in the frame the plan
        // pieces are clipped in, ordered from the run's start.
        var edges = openings.Concat(passing)
            .Where(p => Openings.Cutter(framed, p) != null)
            .Select(p => (Lo: p.Along - shift - p.Width / 2, Hi: p.Along - shift + p.Width / 2))
            .OrderBy(g => g.Lo)
            .ToList();
        // Each band is built twice. The footprint with the layer extents is only broken into plan
        // pieces, and the footprint without them is extruded into solids, so extended layers show
        // in plan without doubling their volume here.
        foreach (var band in bands)
        {
            // A band with no thickness would give a degenerate prism, so it is skipped.
            if (band.To - band.From <= 1e-9) continue;
            var footprint = new[] {
                PointAt(-EndReach(0, band, atFrom: true), band.From),
                PointAt(length + EndReach(1, band, atFrom: true), band.From),
                PointAt(length + EndReach(1, band, atFrom: false), band.To),
                PointAt(-EndReach(0, band, atFrom: false), band.To) };
            var raised = Math.Max(0, LayerExtents.Offset(extents, band.Index, "start"));
            var dropped = Math.Max(0, LayerExtents.Offset(extents, band.Index, "end"));
            // A layer extended past the wall's ends is offered that far in plan.
            var footPast = raised + dropped > 1e-9 ? new[] {
                PointAt(-EndReach(0, band, atFrom: true) - raised, band.From),
                PointAt(length + EndReach(1, band, atFrom: true) + dropped, band.From),
                PointAt(length + EndReach(1, band, atFrom: false) + dropped, band.To),
                PointAt(-EndReach(0, band, atFrom: false) - raised, band.To) } : footprint;
            var crossings = crossingsOf(band);
            {
                var clipped = WithFill(footPast, band, nodeFill, wrap);
                // The walls crossing this row at the plan cut break its plan pieces.
                var lines = new List<(Cutter Left, Cutter Right)>();
                lines.AddRange(crossings.Where(g => g.At(above)).Select(g => g.Lines));
                var pieces = Pieces(clipped, lines, start, dir, length);
                // The cells striking the wall across the run are cut at the
                // wall crossing each finished face where it strikes.
                var whole = cutSolids is null ? new List<(Solid, double, double)>() : crossings
                    .Where(g => !g.Whole)
                    .Select(g => (Cut: GapBody(g, band, start, dir, length, z, built), At: g.Z0, Strike: g.Z1))
                    .Where(g => g.Cut is not null)
                    .Select(g => (g.Cut!, g.At, g.Strike))
                    .ToList();
                var clippedCell = WithFill(footprint, band, nodeFill, wrap);
                var refusingLines = new List<(Cutter Left, Cutter Right)>();
                refusingLines.AddRange(crossings.Where(g => g.At(above)).Select(g => g.Lines));
                var pieceRefused = Pieces(
                    clippedCell, refusingLines, start, dir, length);
                for (var k = 0; k < pieceRefused.Count; k++)
                {
                    var pts = pieceRefused[k];
                    var (hLo, hHi) = HeightExtents(
                        extents, band, height, roofTop != null);
                    if (band.Core && zoneBands.Count > 0)
                    {
                        // Zoned parts over the scheme's bands.
                        for (var bi = 0; bi < zoneBands.Count; bi++)
                        {
                            var zb = zoneBands[bi];
                            // Only the lowest zone takes the bottom height extent, and only the
                            // topmost takes the top one. The top extent is added only when no
                            // gable rises above the wall's height, since a gable carries hHi
                            // itself.
                            var z0 = zb.Z0 - (bi == 0 ? hLo : 0);
                            var z1 = zb.Z1 + (bi == zoneBands.Count - 1 && built <= height + 1e-9 ? hHi : 0);
                            if (z1 - z0 <= 1e-6) continue;
                            var zoned = Prism.ExtrudeFootprint(
                                pts, z + z0, z1 - z0,
                                zb.Zone.Name);
                            if (zoned != null)
                            {
                                parts.Add(Joined(new(zb.Zone.Name, Materials.ColorOf(m, zb.Zone.Material),
                                        zoned, zb.Zone.Material, "zone:" + zb.Zone.Key), z0, z1,
                                    true, whole));
                            }
                        }
                        // The gable takes the last masonry zone's material, else the top zone's.
                        // zoneBands is known to be non-empty here, so the [^1] index holds.
                        if (built > height + 1e-9)
                        {
                            // A gable above the wall's height: its own part.
                            var gzb = zoneBands.LastOrDefault(zb => zb.Zone.Role == "masonry") ?? zoneBands[^1];
                            var gz = gzb.Zone;
                            var gable = Prism.ExtrudeFootprint(pts, z + height, built - height + hHi, "gable");
                            if (gable != null)
                            {
                                parts.Add(Joined(new("Gable (" + gz.Name + ")", Materials.ColorOf(m,
                                        gz.Material), gable, gz.Material, "zone:gable"),
                                    height, built + hHi, true, whole));
                            }
                        }
                    }
                    else
                    {
                        var span = LayerSpan(band, built, hLo, hHi);
                        if (span != null)
                        foreach (var piece in HeightPieces(m, band, span.Value.Z0, span.Value.Z1))
                        {
                            var part = Prism.ExtrudeFootprint(pts, z + piece.Z0, piece.Z1 - piece.Z0,
                                piece.Name);
                            if (part != null)
                            {
                                parts.Add(Joined(new(piece.Name, Materials.ColorOf(m, piece.Material),
                                        part, piece.Material, "layer:" + band.Index),
                                    piece.Z0, piece.Z1, band.Core, whole));
                            }
                        }
                    }
                }
                foreach (var pts in pieces)
                {
                    // The piece's range along the run, broken where the
                    // openings stand.
                    double Proj(Vec2 g) => Vec2.Dot(g - start, dir);
                    var lo = pts.Min(Proj);
                    var hi = pts.Max(Proj);
                    var lo0 = lo;
                    // A closing gap at (hi, hi) is appended so the last stretch after the final
                    // opening is also emitted. lo0 only grows, so overlapping gaps never reopen a
                    // stretch already skipped.
                    foreach (var gap in edges.Append((Lo: hi, Hi: hi)))
                    {
                        var cut = ClipX(pts, start, dir, lo0, gap.Lo);
                        // Clips with fewer than three points have no area and are dropped.
                        if (cut.Count >= 3)
                        {
                            planItems.Add(new("cut", true, cut, 0, 2, null, null,
                                layerBands is not null && band.Index < layerBands.Count
                                    ? LayerSets.SubOf(m, layerBands[band.Index])
                                    : null));
                        }
                        lo0 = Math.Max(lo0, gap.Hi);
                    }
                }
            }
        }

        if (roofTop != null)
        {
            if (cutSolids == null)
            {
                problems.Add(
                    "The roof needs the boolean library (manifold), missing here: the wall keeps its height.");
            }
            else
            {
                // This cache is shared across all parts, so each height is cut from the roof only
                // once.
                var aboveBy = new Dictionary<double, Solid>();
                // The wall's roof line closed over the wall's whole depth, from its own start.
                Solid? Clipped(Solid s)
                {
                    if (!aboveBy.TryGetValue(0, out var over))
                        aboveBy[0] = over = AboveRoof([.. roofTop], 0, Start(wall), wallDir, wallDir.Perp, z, yMin, yMax, built)!;
                    if (over is null) return s;
                    try { return cutSolids.Difference(s, [over], s.Tag); }
                    catch (InvalidOperationException e) { problems.Add($"The roof could not be cut ({e.Message})."); return s; }
                }
                parts = parts.Select(p =>
                {
                    var clippedSolid = Clipped(p.Solid);
                    // The part is replaced only when the clip gave a different solid. A null
                    // result passes through the cast and drops out at OfType.
                    return clippedSolid is not { } solid ? (GeometryPart?)null
                        : solid != p.Solid ? p with { Solid = solid } : p;
                }).OfType<GeometryPart>().ToList();
            }
        }

        // The priorities, once per element, right before the extensions join below.
        parts = CutPriorities.Apply(wall, m, services, parts, problems);

        // Extensions: joined onto the adjacent cell where they overlap,
        // appended to the run otherwise.
        foreach (var x in Extensions(wall, m, services))
        {
            var band = x.Band;
            GeometryPart piece;
            // An extension on a zoned core takes the bottom zone when it runs down and the top
            // zone when it runs up.
            if (band.Core && zoneBands.Count > 0)
            {
                var zz = (x.Down ? zoneBands[0] : zoneBands[^1]).Zone;
                piece = new(zz.Name, Materials.ColorOf(m, zz.Material), x.Solid,
                    zz.Material, "zone:" + zz.Key);
            }
            else
            {
                var exMat = (x.Down ? band.Parts : null) is { Count: > 0 } eps
                    ? eps[0].Material : band.Material;
                piece = new(band.Name, Materials.ColorOf(m, exMat), x.Solid,
                    exMat, "layer:" + band.Index);
            }
            // Extensions are assumed always to have bounds, and the ! throws if one does not.
            var exBounds = Measure.Bounds(x.Solid)!.Value;
            // An extension is merged into a part of the same key and material whose plan overlaps
            // it by more than 1e-6 and whose face touches it. A downward extension must meet the
            // part's bottom, and an upward one its top.
            var exIn = parts.FindIndex(p =>
                p.Key == piece.Key && p.Material == piece.Material &&
                Measure.Bounds(p.Solid) is var pb && pb.HasValue &&
                pb.Value.Min.X < exBounds.Max.X - 1e-6 && pb.Value.Max.X > exBounds.Min.X + 1e-6 &&
                pb.Value.Min.Y < exBounds.Max.Y - 1e-6 && pb.Value.Max.Y > exBounds.Min.Y + 1e-6 &&
                (x.Down ? Math.Abs(pb.Value.Min.Z - exBounds.Max.Z) < 1e-6
                        : Math.Abs(pb.Value.Max.Z - exBounds.Min.Z) < 1e-6));
            Solid? grown = null;
            if (exIn >= 0 && cutSolids != null)
            {
                // If the union fails, the extension is added as a separate part rather than lost.
                try { grown = cutSolids.Union(new[] { parts[exIn].Solid, x.Solid }, parts[exIn].Solid.Tag); }
                catch (InvalidOperationException) { grown = null; }
            }
            if (grown != null) parts[exIn] = parts[exIn] with { Solid = grown };
            else parts.Add(piece);
        }

        foreach (var piece in ExtentPieces(wall, m, services, false))
        {
            LayerExtents.AddJoined(parts, Joined(new(piece.Name, Materials.ColorOf(m, piece.Material),
                    piece.Solid, piece.Material, piece.Key), piece.Z0 - z, piece.Z1 - z, piece.Core, null), cutSolids);
        }

        // The boxes the openings brought with them.
        if (cutSolids != null)
        {
            foreach (var tag in lintelBoxes)
            {
                var p = tag.Lintel;
                var b = tag.Piece; var box = tag.Solid;
                // A downstand takes the ring beam zone's material; a lintel its
                // rule's, else reinforced concrete.
                var matZone = p.Kind == "downstand" ? zoneBands.FirstOrDefault(zb => zb.Zone.Role == "ringBeam") : null;
                // A downstand with no ring beam zone, or a lintel whose material is not found, has
                // no material and is drawn in the fallback grey.
                var m0 = p.Kind == "downstand"
                    ? matZone?.Zone.Material
                    : p.Rule?.Material is { } lm ? Materials.Find(m, lm)?.Id
                      : Materials.Find(m, "Reinforced concrete")?.Id;
                var color = m0 != null ? Materials.ColorOf(m, m0) : "#a8a8a8";
                var assemblyName = p.Kind == "downstand" ? "Ring beam over opening" : (p.Precast ? "Lintel (precast)" : "Lintel (cast)");
                parts.Add(new(assemblyName, color, box, m0, $"{p.Kind}:{p.Key}:{b}")
                { TypeId = p.Kind == "lintel" ? p.Rule?.BeamTypeIn(m) : null });
            }
        }

        // Each of the wall's own openings brings its lining.
        foreach (var p in openings)
        {
            // Linings are placed in the shortened run, hence along minus shift.
            var lining = BareOpenings.Lining(m, p, framed, p.Along - shift);
            if (lining != null)
            {
                parts.Add(lining);
            }
        }

        // The layer extents cut last, after linings and lintels are in place.
        parts = LayerExtents.CutBy(wall, m, services, parts, problems);

        return new(parts, planItems, new[] { start, end },
            problems.Count > 0 ? problems : null);
    }
}
