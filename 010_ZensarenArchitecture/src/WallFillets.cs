using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The corners between wall axes: <c>wall.fillet</c> rounds one at a <c>radius</c>, and
/// <c>wall.chamfer</c> cuts it across at a <c>distance</c> from the corner along each wall (its
/// legacy <c>d1</c> a synonym). Each keeps each wall on the side where it was picked, pulls both
/// back from the corner and closes the gap between them with a new wall. <see cref="Trim"/> cuts
/// a wall back to the walls crossing it, and <see cref="Extend"/> carries one on to the next.
/// Fillet refuses walls that differ in type, height, base or thickness, unless asked to match the
/// first, and walls on two storeys: the refusal names what differs.
/// </summary>
public static class WallFillets {
    /// <summary>The shortest a wall left after the cut may be.</summary>
    public const double MinLength = 0.05;

    /// <summary>Where a fillet's radius is measured: on the axis or on either face.</summary>
    public static readonly string[] Lines = ["axis", "inside", "outside"];

    private static readonly string[] OwnKeys = ["start", "end", "arc", "imported", "layerEnds",
        "startAngle", "endAngle", "autoJoin", "topProfile", "pinned"];

    /// <summary>Fillet or chamfer two walls' axes at their corner.</summary>
    public static JsonObject Apply(ICommandContext ctx, JsonObject a, IPathElements paths,
                                    bool chamfer) {
        IModelView m = ctx.Model;
        var wa = Spatial.Require(m, (string?)a["a"], "IfcWall");
        var wb = Spatial.Require(m, (string?)a["b"], "IfcWall");
        if (wa.Id == wb.Id) {
            throw new CommandException("Pick two walls: a corner is between one wall and another.");
        }
        double s = chamfer
            ? (Json.Number(a["distance"]) ?? Json.Number(a["d1"]) ?? 0) : (Json.Number(a["radius"]) ?? 0);
        if (!double.IsFinite(s) || s < 0) {
            throw new CommandException(
                chamfer ? "A chamfer's distance is a length, 0 or more."
                        : "A fillet's radius is a length, 0 or more.");
        }
        string line = (string?)a["line"] ?? "axis";
        if (!Lines.Contains(line)) {
            throw new CommandException("The radius is the axis's, or the inside or the outside face's.");
        }
        bool matchFirst = (a["matchFirst"] is JsonValue v) && v.TryGetValue(out bool b1) && b1;
        Pins.Refuse((IEnumerable<Entity>)[wa, wb]);
        foreach (Entity w in (IEnumerable<Entity>)[wa, wb]) {
            if (w.Attrs["start"] is not JsonArray || w.Attrs["end"] is not JsonArray) {
                throw new CommandException(
                    $"„{w.Name}” has no axis to fillet: it is a reference from a file.");
            }
            if (PathCurve.Of(w).IsArc) {
                throw new CommandException(
                    $"„{w.Name}” is curved: fillet and chamfer take two straight walls.");
            }
            if (w.Attrs["topProfile"] is not null) {
                throw new CommandException($"„{w.Name}” has a profile of its own along it: " +
                    "make its top flat first.");
            }
        }
        if (Spatial.StoreyOf(m, wa.Id)?.Id != Spatial.StoreyOf(m, wb.Id)?.Id) {
            throw new CommandException("The walls stand on different storeys.");
        }
        if (!matchFirst) {
            string? diff = Differences(m, wa, wb);
            if (diff is not null) {
                throw new CommandException(
                    $"The walls differ ({diff}): fillet them with the first wall's, or make them alike first.");
            }
        }
        Vec2 a0 = Walls.Start(wa), a1 = Walls.End(wa), b0 = Walls.Start(wb), b1e = Walls.End(wb);
        Vec2 ua = (a1 - a0).Normalized(), ub = (b1e - b0).Normalized();
        double cross = Vec2.Cross(ua, ub);
        if (Math.Abs(cross) < 1e-6) {
            throw new CommandException("The walls run parallel: they never meet in a corner.");
        }
        // The corner itself: where their lines cross.
        Vec2 pick = a0 + ua * (Vec2.Cross(b0 - a0, ub) / cross);
        // The side of the corner each one's end is: the side of its far end, or, picked
        // point by point, of that called point.
        var (sa, i, lenA) = Side(a0, a1, ua, pick, Args.TryPoint(a["atA"]));
        var (sb, j, lenB) = Side(b0, b1e, ub, pick, Args.TryPoint(a["atB"]));
        // A kept end under MinLength from the corner means the pick landed on the wrong side, or
        // the wall barely reaches the corner.
        if (lenA < MinLength || lenB < MinLength) {
            throw new CommandException(
                "Pick each wall on the part to keep: that one lies on the other side of the corner.");
        }
        double phi = Math.Acos(Math.Clamp(Vec2.Dot(sa, sb), -1, 1));
        if (phi < 1e-3) {
            // Below about 1e-3 rad the two kept sides point almost the same way, so tan(phi/2) in
            // the fillet run would be near zero and the run would blow up.
            throw new CommandException(
                "The walls run on along each other: there is no corner between them.");
        }
        // The bend's way, as a sign: which way the run turns at the corner.
        bool endAtB = i == 1;
        // The sign of the cross product between the incoming run and the outgoing side gives the
        // turn: +1 one way, -1 the other. The radius correction, the thickness check and the arc's
        // bulge all depend on it.
        int dir = Math.Sign(endAtB ? Vec2.Cross(-sa, sb) : Vec2.Cross(-sb, sa));
        JoinWall frame = paths.FrameOf(wa, m) ??
            throw new CommandException($"„{wa.Name}” has no body to fillet.");
        double r = s;
        if (!chamfer && s > 0 && line != "axis") {
            // A radius on a face names the corner on that face: turn it down to the axis.
            double close = line == "inside" ? (dir > 0 ? frame.YMax : frame.YMin)
                                            : (dir > 0 ? frame.YMin : frame.YMax);
            r = s + dir * close;
        }
        // The face on the bend's inside must still turn round a positive radius. Example: dir = 1,
        // YMax = 0.15, r = 0.1 gives -0.05, which is refused.
        if (!chamfer && s > 0 && r - dir * (dir > 0 ? frame.YMax : frame.YMin) < 1e-3) {
            throw new CommandException(
                $"The radius is too small for the wall's thickness: its inside face would turn round " +
                $"nothing (the axis needs more than {dir * (dir > 0 ? frame.YMax : frame.YMin):0.###} m).");
        }
        // How far back along each wall the corner runs: the radius pulled off, or, for a
        // chamfer, set straight, the run taken from the corner along the wall.
        double d = s <= 1e-9 ? 0 : chamfer ? s : r / Math.Tan(phi / 2);
        if (lenA - d < MinLength || lenB - d < MinLength) {
            throw new CommandException(
                $"Too large for these walls: it needs {d:0.###} m along each from the corner, " +
                $"and they run {lenA:0.###} m and {lenB:0.###} m from it.");
        }
        Vec2 p = pick + sa * d, q = pick + sb * d;
        Entity cutA = Trimmed(wa, i, p);
        Entity cutB = Trimmed(wb, j, q);
        // Openings keep their place in plan: each is measured again from its wall's new start,
        // and one that would fall where the wall is cut away is refused.
        var moves = new List<(Entity, double)>();
        foreach ((Entity w, Entity cut) in (IEnumerable<(Entity, Entity)>)[(wa, cutA), (wb, cutB)]) {
            Vec2 e0 = Walls.Start(w), dir2 = (Walls.End(w) - Walls.Start(w)).Normalized();
            Vec2 start = Walls.Start(cut);
            foreach (Openings.Placed pl in Openings.PlacedOn(m, w.Id)) {
                // The opening's old position in plan, measured again along the wall from the cut
                // wall's new start. The direction is unchanged, so only the offset shifts.
                double nw = Vec2.Dot(e0 + dir2 * pl.Along - start, dir2);
                try {
                    Openings.CheckFits(m, cut, nw, pl.Sill, pl.Width, pl.Height, pl.Opening.Id, false);
                } catch (CommandException) {
                    throw new CommandException(
                        $"„{pl.Fill?.Name ?? pl.Opening.Name}” in „{w.Name}” would fall where the wall is " +
                        $"cut away: a smaller {(chamfer ? "distance" : "radius")}, or move it first.");
                }
                // Only openings whose offset actually changes are rewritten. Their new along
                // values are applied after the walls are replaced, so CheckFits saw the cut wall
                // first.
                if (Math.Abs(nw - pl.Along) > 1e-9) {
                    moves.Add((pl.Opening, nw));
                }
            }
        }
        // A sharp corner keeps the style the two walls were joined with.
        Relation? old = Joins.Between(m, wa.Id, wb.Id);
        JoinStyle style = old is not null ? Joins.StyleOf(old) : JoinStyle.Mitre;
        // Joins between the two, and those at the ends that move, go.
        foreach ((Entity w, int moved) in (IEnumerable<(Entity, int)>)[(wa, i), (wb, j)]) {
            foreach (Relation rel in Joins.Of(m, w.Id).ToList()) {
                string? key = (string?)rel.Attrs?[rel.Relating == w.Id ? "relatingConnection"
                                                                       : "relatedConnection"];
                // A join between the two walls always goes, and so does any other join at the end
                // that moves. Joins at the far ends stay.
                if (rel.Touches(wa.Id) && rel.Touches(wb.Id)
                    || key == (moved == 0 ? "ATSTART" : "ATEND")) {
                    ctx.RemoveRelation(rel.Id);
                }
            }
        }
        ctx.Replace(cutA);
        ctx.Replace(cutB);
        foreach ((Entity opening, double along) in moves) {
            Entity now = ctx.Model.Get(opening.Id)!;
            var oa = now.CloneAttrs();
            oa["along"] = along;
            ctx.Replace(now.With(attrs: oa));
        }
        Joins.Refresh(ctx, paths, [wa.Id, wb.Id]);
        // A zero size gives a sharp corner: the ends meet at the crossing and are re-joined with
        // the old style. No wall is added.
        if (d <= 1e-9) {
            Joins.Join(ctx, paths, ctx.Model.Get(wa.Id), ctx.Model.Get(wb.Id), style);
            return new JsonObject { ["a"] = wa.Id, ["b"] = wb.Id };
        }
        // The gap between the two pulled-back ends is closed by a new wall: an arc bulged
        // with the bend for a fillet, straight across for a chamfer.
        Vec2 arcStart = endAtB ? p : q;
        Vec2 arcEnd = endAtB ? q : p;
        // The bulge is the chord's half-length times tan of a quarter of the turned angle, (π −
        // phi), signed against the bend. Example: a right angle with a 1.414 m chord gives 0.707 ×
        // tan(22.5°) ≈ 0.293.
        double rise = chamfer ? 0 : -dir * (arcEnd - arcStart).Length / 2 *
            Math.Tan((Math.PI - phi) / 4);
        Entity extra = Twin(ctx, wa, arcStart, arcEnd, rise);
        Joins.Join(ctx, paths, ctx.Model.Get(wa.Id), ctx.Model.Get(extra.Id),
                   chamfer ? JoinStyle.Mitre : null);
        Joins.Join(ctx, paths, ctx.Model.Get(extra.Id), ctx.Model.Get(wb.Id),
                   chamfer ? JoinStyle.Mitre : null);
        var result = new JsonObject { ["id"] = extra.Id, ["a"] = wa.Id, ["b"] = wb.Id };
        if (!chamfer) {
            result["radius"] = Math.Round(r, 9);
        }
        return result;
    }

    /// <summary>The side of the corner a wall is kept on, which of its ends moves, and how far
    /// its kept end lies from the corner.</summary>
    private static (Vec2 dir, int moved, double len) Side(Vec2 st, Vec2 en, Vec2 u, Vec2 pick,
                                                          Vec2? by) {
        double far = Vec2.Dot(st - pick, u), near = Vec2.Dot(en - pick, u);
        // A picked point on the corner itself, within 1e-6 along the line, gives no side. The far
        // end, whichever lies further from the corner, decides instead. An exact zero falls back
        // to +1.
        int sign = by is Vec2 c && Math.Abs(Vec2.Dot(c - pick, u)) > 1e-6
            ? Math.Sign(Vec2.Dot(c - pick, u))
            : Math.Abs(near) >= Math.Abs(far) ? Math.Sign(near) : Math.Sign(far);
        if (sign == 0) {
            sign = 1;
        }
        double farS = far * sign, nearS = near * sign;
        // After flipping to the kept side, the smaller coordinate is the end that moves. len is
        // the kept end's distance from the corner, and it is negative when both ends lie on the
        // other side.
        return (u * sign, nearS < farS ? 1 : 0, Math.Max(farS, nearS));
    }

    /// <summary>The wall with one end moved and that end's angle dropped.</summary>
    private static Entity Trimmed(Entity w, int moved, Vec2 to) {
        var a = w.CloneAttrs();
        a[moved == 0 ? "start" : "end"] = new JsonArray(to.X, to.Y);
        a.Remove(moved == 0 ? "startAngle" : "endAngle");
        return w.With(attrs: a);
    }

    /// <summary>What differs between two walls that fillet would have to reconcile: their type,
    /// height, base or thickness.</summary>
    private static string? Differences(IModelView m, Entity a, Entity b) {
        var d = new List<string>();
        if (Walls.TypeOf(m, a.Id)?.Id != Walls.TypeOf(m, b.Id)?.Id) {
            d.Add("type");
        }
        if (Math.Abs(Walls.HeightOf(m, a) - Walls.HeightOf(m, b)) > 1e-6) {
            d.Add("height");
        }
        if (Math.Abs(a.Num("baseOffset") - b.Num("baseOffset")) > 1e-6) {
            d.Add("base");
        }
        if (Math.Abs((a.NumOrNull("thickness") ?? 0) - (b.NumOrNull("thickness") ?? 0)) > 1e-6) {
            d.Add("thickness");
        }
        return d.Count == 0 ? null : string.Join(", ", d);
    }

    /// <summary>Another wall like the given one, on its own line from <paramref name="p"/> to
    /// <paramref name="q"/> (an arc where <paramref name="rise"/> is not zero): it stands where
    /// the given wall stands, is of its type and of its material, and keeps only the layer
    /// extents at its bottom and top.</summary>
    private static Entity Twin(ICommandContext ctx, Entity like, Vec2 p, Vec2 q, double rise) {
        IModelView m = ctx.Model;
        var attrs = like.CloneAttrs();
        // These keys belong to the given wall's own line, ends and pins, and must not carry over
        // to a wall on another line.
        foreach (string k in OwnKeys) {
            attrs.Remove(k);
        }
        attrs["start"] = new JsonArray(p.X, p.Y);
        attrs["end"] = new JsonArray(q.X, q.Y);
        if (Math.Abs(rise) > 1e-9) {
            attrs["arc"] = Math.Round(rise, 9);
        }
        // Layer extents at the wall's ends refer to the old wall's ends. Only those at the bottom
        // and top still apply to the new wall.
        var faces = LayerExtents.Of(like).Where(x => x.Edge is "bottom" or "top").ToList();
        if (faces.Count > 0) {
            attrs["layerExtents"] = new JsonArray([.. faces.Select(x => x.ToJson())]);
        } else {
            attrs.Remove("layerExtents");
        }
        var extra = new Entity(ctx.NewId(), "IfcWall", like.Name, attrs, like.PredefinedType);
        ctx.Add(extra);
        // The new wall's storey, type and material are the given wall's; a layer set usage is
        // copied for it rather than shared.
        foreach (var r in m.RelationsOf(like.Id).Where(r => r.Related.Contains(like.Id)).ToList()) {
            switch (r.Class) {
                case "IfcRelContainedInSpatialStructure":
                case "IfcRelDefinesByType":
                    ctx.Relate(r.Class, r.Relating, extra.Id);
                    break;
                case "IfcRelAssociatesMaterial": {
                    Entity? use = m.Get(r.Relating);
                    // A layer set usage gets its own copy, with the usage's own associations
                    // re-related, so the two walls' layer usages stay independent. Any other
                    // material is shared.
                    if (use is not null &&
                        use.Class == "IfcMaterialLayerSetUsage") {
                        Entity set = new(ctx.NewId(), use.Class, use.Name, use.CloneAttrs(),
                            use.PredefinedType);
                        ctx.Add(set);
                        foreach (Relation mr in m.RelationsOf(use.Id)
                                     .Where(x => x.Related.Contains(use.Id)).ToList()) {
                            ctx.Relate(mr.Class, mr.Relating, set.Id);
                        }
                        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelAssociatesMaterial",
                            set.Id, [extra.Id]));
                    } else if (use is not null) {
                        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelAssociatesMaterial",
                            use.Id, [extra.Id]));
                    }
                    break;
                }
            }
        }
        // Its sweep is built anew for its own line.
        WallSweepTypes.Rebuild(ctx, extra);
        return ctx.Model.Get(extra.Id);
    }

    /// <summary>wall.trim: cuts away the run of a wall between the crossings on either side of
    /// where it was picked; picked between two crossings, the wall is split and the far part
    /// becomes a new wall.</summary>
    public static JsonObject Trim(ICommandContext ctx, JsonObject a, IPathElements paths) {
        IModelView m = ctx.Model;
        string id = (string?)a["id"] ?? throw new CommandException("Which wall?");
        Entity? w = m.Get(id);
        if (w is null || w.Class != "IfcWall") {
            throw new CommandException("There is no such wall.");
        }
        if (PathCurve.Of(w).IsArc) {
            throw new CommandException("Only straight walls can be trimmed.");
        }
        Vec2 pick = Args.PointOf(a["at"]);
        Vec2 s = Walls.Start(w), e = Walls.End(w);
        double len = (e - s).Length;
        if (len < MinLength) {
            throw new CommandException("The wall is too short.");
        }
        Vec2 u = (e - s).Normalized();
        // Crossings with other straight walls overlapping this one in height.
        string? storey = Spatial.StoreyOf(m, w.Id)?.Id;
        double lo = Spatial.Base(m, w), hi = lo + Walls.HeightOf(m, w);
        var cuts = new List<double>();
        foreach (Entity o in m.OfClass("IfcWall")) {
            if (o.Id == w.Id
                || PathCurve.Of(o).IsArc
                || storey is not null && Spatial.StoreyOf(m, o.Id)?.Id != storey) {
                continue;
            }
            double oLo = Spatial.Base(m, o), oHi = oLo + Walls.HeightOf(m, o);
            // Walls that only touch in height, within 1e-3, do not cut this one.
            if (oHi <= lo + 1e-3 || oLo >= hi - 1e-3) {
                continue;
            }
            Vec2 p1 = Walls.Start(o), p2 = Walls.End(o);
            double mr = u.X * (p2.Y - p1.Y) - u.Y * (p2.X - p1.X);
            if (Math.Abs(mr) < 1e-9) {
                continue;
            }
            double rx = p1.X - s.X, ry = p1.Y - s.Y;
            // t is the distance along this wall to the crossing, and f is the fraction along the
            // other wall. The crossing must lie strictly inside this wall and on the other wall,
            // within 1e-4.
            double t = (rx * (p2.Y - p1.Y) - ry * (p2.X - p1.X)) / mr;
            double f = (rx * u.Y - ry * u.X) / mr;
            if (t <= 1e-4 || t >= len - 1e-4 || f < -1e-4 || f > 1 + 1e-4) {
                continue;
            }
            cuts.Add(t);
        }
        cuts.Sort();
        // Stops run from 0 to len through each distinct crossing. Crossings within 1e-4 of each
        // other count once, so the segments never have zero length.
        var stops = new List<double> { 0 };
        foreach (double t in cuts) {
            if (t - stops[^1] > 1e-4) {
                stops.Add(t);
            }
        }
        if (len - stops[^1] > 1e-4) {
            stops.Add(len);
        }
        // Fewer than three stops means no crossing lies strictly inside the wall.
        if (stops.Count < 3) {
            throw new CommandException("Nothing crosses that wall.");
        }
        // A pick beyond either end is clamped onto the wall, so it falls in the first or last
        // segment.
        double along = Math.Clamp(Vec2.Dot(pick - s, u), 0, len);
        int seg = 0;
        for (int i = 0; i < stops.Count - 1; i++) {
            if (along >= stops[i] - 1e-9 && along <= stops[i + 1] + 1e-9) {
                seg = i;
                break;
            }
        }
        double segFrom = stops[seg], segTo = stops[seg + 1];
        bool middle = segFrom > 1e-4 && segTo < len - 1e-4;
        var farJoins = new List<(string, JoinStyle, char)>();
        // Joins at the removed ends go: they pointed at the piece that is no longer there.
        foreach (Relation rel in Joins.Of(m, w.Id).ToList()) {
            string key = (string?)rel.Attrs?[rel.Relating == w.Id ? "relatingConnection"
                                                                  : "relatedConnection"] ?? "";
            // Only the ends that are actually cut away lose their joins. A middle pick hands the
            // old end's joins on to the far piece.
            if (segFrom <= 1e-4 && key == "ATSTART" || segTo >= len - 1e-4 && key == "ATEND") {
                ctx.RemoveRelation(rel.Id);
            } else if (middle && key == "ATEND") {
                farJoins.Add((rel.Relating == w.Id ? rel.Related.First() : rel.Relating,
                              Joins.StyleOf(rel), rel.Relating == w.Id ? 'a' : 'b'));
                ctx.RemoveRelation(rel.Id);
            }
        }
        // Picked on the first or last run: that end moves onto the crossing.
        if (segFrom <= 1e-4) {
            if (len - segTo < MinLength) {
                throw new CommandException("The remaining wall would be too short.");
            }
            ctx.Replace(Trimmed(w, 0, s + u * segTo));
            // Openings and sweeps are measured from the new start; one in the cut-away run is refused.
            new WallPieces().Rehost(ctx, w, [new PathPiece(w.Id, segTo, len)]);
            Joins.Refresh(ctx, paths, [w.Id]);
            return new JsonObject { ["ids"] = new JsonArray(w.Id) };
        }
        if (segTo >= len - 1e-4) {
            if (segFrom < MinLength) {
                throw new CommandException("The remaining wall would be too short.");
            }
            ctx.Replace(Trimmed(w, 1, s + u * segFrom));
            new WallPieces().Rehost(ctx, w, [new PathPiece(w.Id, 0, segFrom)]);
            Joins.Refresh(ctx, paths, [w.Id]);
            return new JsonObject { ["ids"] = new JsonArray(w.Id) };
        }
        if (segFrom < MinLength || len - segTo < MinLength) {
            throw new CommandException("The remaining wall would be too short.");
        }
        // Picked in the middle: the near half ends at the crossing, and the far half is a wall
        // of the same kind from the crossing on the other side to the old end.
        ctx.Replace(Trimmed(w, 1, s + u * segFrom));
        // The far piece is built after the near wall is replaced. Twin copies the attributes as
        // they are now, apart from the own-line keys it removes.
        Entity extra = Twin(ctx, w, s + u * segTo, e, 0);
        // Openings and sweeps go to the piece they fall in, measured from its start, as in a split.
        new WallPieces().Rehost(ctx, w, [new PathPiece(w.Id, 0, segFrom), new PathPiece(extra.Id, segTo, len)]);
        Joins.Refresh(ctx, paths, [w.Id, extra.Id]);
        foreach ((string other, JoinStyle js, char lead) in farJoins) {
            Joins.Join(ctx, paths, ctx.Model.Get(extra.Id), ctx.Model.Get(other), js, lead);
        }
        return new JsonObject { ["ids"] = new JsonArray(w.Id, extra.Id) };
    }

    /// <summary>Moves each placed opening's offset along its wall by <paramref name="by"/>.</summary>
    private static void Shift(ICommandContext ctx, List<Openings.Placed> placed, double by) {
        foreach (Openings.Placed pl in placed) {
            Entity now = ctx.Model.Get(pl.Opening.Id)!;
            var oa = now.CloneAttrs();
            oa["along"] = pl.Along + by;
            ctx.Replace(now.With(attrs: oa));
        }
    }

    /// <summary>wall.extend: carries the wall's end nearer where it was picked on to the nearest
    /// wall ahead, or, failing one, to the nearest wall's line carried on.</summary>
    public static JsonObject Extend(ICommandContext ctx, JsonObject a, IPathElements paths) {
        IModelView m = ctx.Model;
        string id = (string?)a["id"] ?? throw new CommandException("Which wall?");
        Entity? w = m.Get(id);
        if (w is null || w.Class != "IfcWall") {
            throw new CommandException("There is no such wall.");
        }
        if (PathCurve.Of(w).IsArc) {
            throw new CommandException("Only straight walls can be extended.");
        }
        Vec2 pick = Args.PointOf(a["at"]);
        Vec2 s = Walls.Start(w), e = Walls.End(w);
        double len = (e - s).Length;
        if (len < MinLength) {
            throw new CommandException("The wall is too short.");
        }
        Vec2 u = (e - s).Normalized();
        // The end called for is the one the wall is carried out at; the other end keeps its
        // join and whatever else is there.
        int movedEnd = Vec2.Dot(pick - s, u) < len / 2 ? 0 : 1;
        Vec2 end = movedEnd == 0 ? s : e;
        Vec2 dir = movedEnd == 0 ? -u : u;
        string? storey = Spatial.StoreyOf(m, w.Id)?.Id;
        double lo = Spatial.Base(m, w), hi = lo + Walls.HeightOf(m, w);
        // The nearest wall the carried line runs into; failing one, the nearest wall whose
        // line, carried on, it crosses.
        double? through = null, past = null;
        foreach (Entity o in m.OfClass("IfcWall")) {
            if (o.Id == w.Id
                || PathCurve.Of(o).IsArc
                || storey is not null && Spatial.StoreyOf(m, o.Id)?.Id != storey) {
                continue;
            }
            double oLo = Spatial.Base(m, o), oHi = oLo + Walls.HeightOf(m, o);
            if (oHi <= lo + 1e-3 || oLo >= hi - 1e-3) {
                continue;
            }
            Vec2 p1 = Walls.Start(o), p2 = Walls.End(o);
            double mr = dir.X * (p2.Y - p1.Y) - dir.Y * (p2.X - p1.X);
            if (Math.Abs(mr) < 1e-9) {
                continue;
            }
            double rx = p1.X - end.X, ry = p1.Y - end.Y;
            double t = (rx * (p2.Y - p1.Y) - ry * (p2.X - p1.X)) / mr;
            double f = (rx * dir.Y - ry * dir.X) / mr;
            // The first choice is a wall actually hit ahead of the end. Otherwise the nearest
            // crossing with another wall's line carried past its ends is used. Crossings behind
            // the end, with t ≤ 1e-4, are never used.
            if (t > 1e-4 && f >= -1e-4 && f <= 1 + 1e-4) {
                if (through is null || t < through) {
                    through = t;
                }
                continue;
            }
            if (t > 1e-4 && (past is null || t < past)) {
                past = t;
            }
        }
        double? reach = through ?? past;
        if (reach is null) {
            throw new CommandException(
                "No wall lies ahead to extend to, nor a wall's line carried on.");
        }
        // Joins at the moved end go.
        foreach (Relation rel in Joins.Of(m, w.Id).ToList()) {
            if ((string?)rel.Attrs?[rel.Relating == w.Id ? "relatingConnection"
                                                         : "relatedConnection"]
                == (movedEnd == 0 ? "ATSTART" : "ATEND")) {
                ctx.RemoveRelation(rel.Id);
            }
        }
        var openings = Openings.PlacedOn(m, w.Id).ToList();
        ctx.Replace(Trimmed(w, movedEnd, end + dir * reach.Value));
        if (movedEnd == 0) {
            Shift(ctx, openings, reach.Value);
        }
        Joins.Refresh(ctx, paths, [w.Id]);
        return new JsonObject { ["id"] = w.Id };
    }
}
