namespace Zensaren.Platform;

using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

/// <summary>
/// What an outline is that building elements work with: a floor, a ceiling, a roof, a drawn room, a drawn platform, a parcel.
/// The split and trim commands talk to this, not to the kind of element.
/// </summary>
public interface IOutlinePieces
{
    /// <summary>The attribute key the outline is kept under: “contour” (IfcSpace) unless the element keeps it elsewhere.</summary>
    public string Key => "contour";
    /// <summary>The key its bows are kept under.</summary>
    public string ArcsKey => "arcs";
    /// <summary>What it is, in a sentence the choice picks it from — “the outline of storey ‘3’”.</summary>
    public string What(Entity e) => "An outline";

    bool Handles(Entity e);

    /// <summary>Why the element cannot be cut up. <c>null</c>: it can.</summary>
    public string? Refuse(IModelView m, Entity e, bool split) => null;

    /// <summary>The elements created on it — its openings — with the points they stand on, to decide which side each of them ends up on.</summary>
    public System.Collections.Generic.IEnumerable<(Entity, System.Collections.Generic.IReadOnlyList<Vec2> points)> Hosted(IModelView m, Entity e)
        => System.Array.Empty<(Entity, System.Collections.Generic.IReadOnlyList<Vec2>)>();

    /// <summary>
    /// A piece is created as the cut left it: its attributes can be adjusted here before it is written.
    /// The piece is the first when this asks about the first.
    /// </summary>
    public void Piece(ICommandContext ctx, Entity e, JsonObject attrs, System.Collections.Generic.IReadOnlyList<Vec2> corners, double[]? rises, bool first, System.Func<Vec2, bool> on) { }

    /// <summary>
    /// Moves what the element hosts onto the second piece where it lies on that side. <c>second</c> is absent when the outline was trimmed.
    /// </summary>
    public void Rehost(ICommandContext ctx, Entity e, Entity? second, System.Func<Vec2, bool> onFirst) { }
}

/// <summary>
/// <c>element.splitOutline</c> and <c>element.trimOutline</c> handle whatever holds an outline in <see cref="IOutlinePieces"/>
/// — a floor, a ceiling, a roof, a drawn room, a platform, a parcel.
/// </summary>
public static class OutlineSplits
{
    public static void Register(IModuleRegistry r)
    {
        r.Command("element.splitOutline", "Split outline", (ctx, a) => Cut(ctx, a, true));
        r.Command("element.trimOutline", "Trim outline", (ctx, a) => Cut(ctx, a, false));
    }

    public static JsonObject Cut(ICommandContext ctx, JsonObject a, bool split)
    {
        var m = ctx.Model;
        var e = m.Get(a["id"]?.GetValue<string>() ?? "") ?? throw new CommandException("The element is not in the project.");
        var h = ctx.Services.All<IOutlinePieces>().FirstOrDefault(x => x.Handles(e))
            ?? throw new CommandException($"„{e.Name}” is not cut by a line: floors, ceilings, roofs, drawn rooms, platforms and parcels are.");
        // The pin check comes before any geometry is read, so a pinned element is refused even
        // with a bad line.
        Pins.RefuseEdit(e, false);
        var refusal = h.Refuse(m, e, split);
        if (refusal != null) throw new CommandException(refusal);
        var contour = Args.StoredPoints(e.Attrs[h.Key]);
        if (contour.Count < 3) throw new CommandException($"„{e.Name}” has no outline.");
        // Holes and elliptical edges are read only when the outline is under "contour"; elements
        // keeping it under another key are cut without them.
        if (h.Key == "contour")
        {
            var ellipses = EllipseEdge.Of(e, "contour");
            if (ellipses != null && ellipses.Any(x => x != null)) throw new CommandException($"„{e.Name}” has an elliptical edge: it is not cut by a line yet.");
        }
        var p1 = Args.TryPoint(a["a"]) ?? throw new CommandException("The line's first point?");
        var p2 = Args.TryPoint(a["b"]) ?? throw new CommandException("The line's second point?");
        var keepAt = Args.TryPoint(a["keep"]);
        if (!split && keepAt == null) throw new CommandException("Which side to keep? A point on it.");
        var (part1, part2) = OutlineCuts.Split(contour, ArcOutline.Rises(e.Attrs[h.ArcsKey], contour.Count), p1, p2);
        var d = (p2 - p1).Normalized();
        // Without a keep point, the piece with the larger absolute area, bows included, is kept;
        // on a tie the first piece wins.
        var keepLeft = keepAt is { } kp ? Vec2.Cross(d, kp - p1) > 0 : Math.Abs(ArcOutline.SignedArea(part1.Corners, part1.Rises)) >= Math.Abs(ArcOutline.SignedArea(part2.Corners, part2.Rises));
        var (kept, lost) = keepLeft ? (part1, part2) : (part2, part1);
        // Left of the line means a positive cross product of its direction with the point; a point
        // exactly on the line is never on the kept side.
        bool on(Vec2 v) => Vec2.Cross(d, v - p1) > 0 == keepLeft;
        bool Region(System.Collections.Generic.IReadOnlyList<Vec2> points, string label)
        {
            var sides = points.Select(x => Vec2.Cross(d, x - p1)).ToList();
            // The 1e-6 tolerance lets a hole or opening touch the line without counting as
            // crossed; only points clearly on both sides refuse the cut.
            if (sides.Any(s => s > 1e-6) && sides.Any(s => s < -1e-6)) throw new CommandException("The line crosses " + label + ": draw it beside it.");
            // Points exactly on the line count as either side; their summed signed distance picks
            // the side, so a region merely touching the line still goes where most of it lies.
            return sides.Sum() > 0 == keepLeft;
        }
        var what = h.What(e);
        // Both pieces are checked before either is written, so a degenerate piece refuses the
        // whole cut.
        var (keptContour, keptRises) = ArcOutline.Check(kept.Corners, kept.Rises, what);
        var (lostContour, lostRises) = ArcOutline.Check(lost.Corners, lost.Rises, what);
        var lostOpenings = new System.Collections.Generic.List<Entity>();
        // Openings and holes are checked before anything is written, so a refusal leaves the model
        // unchanged.
        foreach (var (o, points) in h.Hosted(m, e).ToList())
            if (!Region(points, $"the opening „{o.Name}”"))
            {
                // A trim has no second element to take an opening that lies away, so it refuses
                // rather than losing it.
                if (!split) throw new CommandException($"The opening „{o.Name}” lies in the part cut away: delete it first, or keep that side.");
                lostOpenings.Add(o);
            }
        System.Collections.Generic.IReadOnlyList<OutlineHoles.Hole> holeList = h.Key == "contour" ? OutlineHoles.Of(e) : System.Array.Empty<OutlineHoles.Hole>();
        var keptHoles = new System.Collections.Generic.List<OutlineHoles.Hole>();
        var lostHoles = new System.Collections.Generic.List<OutlineHoles.Hole>();
        foreach (var hole in holeList)
            if (Region(hole.Points, $"a hole of „{e.Name}”")) keptHoles.Add(hole);
            else if (!split) throw new CommandException($"A hole of „{e.Name}” lies in the part cut away: take it away first, or keep that side.");
            else lostHoles.Add(hole);
        // what lies on each side of it is as the cut left it
        JsonObject Attrs(System.Collections.Generic.IReadOnlyList<Vec2> corners, double[]? rises, System.Collections.Generic.List<OutlineHoles.Hole> hs, bool first)
        {
            var attrs = e.CloneAttrs();
            attrs[h.Key] = new JsonArray(corners.Select(v => (JsonNode?)new JsonArray(v.X, v.Y)).ToArray());
            ArcOutline.Write(attrs, rises, h.ArcsKey);
            if (h.Key == "contour")
            {
                OutlineHoles.Write(attrs, hs);
                // Elliptical edges were refused above, so the cleared value only drops an empty
                // entry carried over by the clone.
                EllipseEdge.Write(attrs, null);
            }
            // The second piece is handed the negated test, so each piece asks "is this point on my
            // side" the same way.
            h.Piece(ctx, e, attrs, corners, rises, first, first ? (Vec2 v) => on(v) : (Vec2 v) => !on(v));
            return attrs;
        }
        var keptAttrs = Attrs(keptContour, keptRises, keptHoles, true);
        if (!split)
        {
            ctx.Replace(e.With(null, keptAttrs));
            h.Rehost(ctx, e, null, _ => on(_));
            // A trim leaves a single piece, so attached paths follow the one element under its own
            // id.
            PathEdits.Follow(ctx, e, [new PathPiece(e.Id, 0, 0)]);
            return new() { ["id"] = e.Id };
        }
        // the part cut away is an element of its own
        var rest = Attrs(lostContour, lostRises, lostHoles, false);
        // The original keeps its id as the kept piece, so what refers to it keeps pointing at the
        // larger or chosen side.
        ctx.Replace(e.With(null, keptAttrs));
        var other = PathEdits.AddLike(ctx, e, rest);
        foreach (var o in lostOpenings)
            foreach (var r in ctx.Model.RelationsOf(o.Id, "IfcRelVoidsElement").Where(r => r.Relating == e.Id).ToList())
                if (r.Related.Count == 1) ctx.ReplaceRelation(r with { Relating = other.Id });
                else
                {
                    ctx.ReplaceRelation(r with { Related = [.. r.Related.Where(x => x != o.Id)] });
                    ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", other.Id, [o.Id]));
                }
        h.Rehost(ctx, e, ctx.Model.Get(other.Id), _ => on(_));
        PathEdits.Follow(ctx, e, [new PathPiece(e.Id, 0, 0), new PathPiece(other.Id, 0, 0)]);
        return new() { ["ids"] = new JsonArray(e.Id, other.Id) };
    }
}
