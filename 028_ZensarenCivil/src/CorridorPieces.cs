using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Cutting a <see cref="Corridor"/>: each piece's args carry its corridor spec
/// trimmed to the station range it covers.</summary>
public sealed class CorridorPieces : IPolylinePieces
{
    /// <summary>Corridors whose "path" attribute is a point list.</summary>
    public bool Handles(Entity e) => Corridors.Is(e) && e.Attrs["path"] is System.Text.Json.Nodes.JsonArray;

    /// <summary>A corridor on an IFC 4.3 alignment of its own is not cut here.</summary>
    public string? Refuse(IModelView m, Entity e) =>
        CorridorSpec.Of(e).Horizontal is null ? null
        : $"„{e.Name}” runs on an IFC 4.3 alignment of its own segments: its axis is not cut here.";

    public (List<Vec2> points, double[]? rises) Line(Entity e)
    {
        var path = Terrains.Contour(e, "path").ToList();
        return (path, new double[Math.Max(0, path.Count - 1)]);
    }

    /// <summary>Writes the piece's path and its corridor spec: start station, the sections
    /// and joints inside its range, and its curves (none at its ends).</summary>
    public void Piece(IModelView m, Entity e, JsonObject attrs,
        PolySlice slice, bool newStart, bool newEnd)
    {
        attrs["path"] = Terrains.ContourJson(slice.Points);
        var spec = CorridorSpec.Of(e);
        var chain = Corridors.ChainOf(e);
        double length = new PolylineEdits.Line(Terrains.Contour(e, "path"), null).Length;
        bool curved = spec.Curves.Any(c => !c.IsCorner);
        double Station(Vec2 p, double s)
        {
            // Before the path's start or past its end, the station is extended straight from the
            // chain's ends by the overshoot, without projecting.
            if (s <= 0) return chain.Start + s;
            if (s >= length) return chain.End + (s - length);
            var (along, off) = chain.Project(p);
            // Off the axis by more than a millimetre on a curved chain means the straight point
            // path cuts across an arc, so its station would be wrong.
            if (curved && Math.Abs(off) > 0.001)
                throw new CommandException(
                    $"„{e.Name}” would be cut in a curve of its axis: cut it on a straight stretch.");
            return along;
        }

        double start = Station(slice.Points[0], slice.S0);
        double end = Station(slice.Points[^1], slice.S1);
        // A first piece with no corridor spec yet and a start equal to the chain's start keeps the
        // original corridor unchanged.
        if (attrs["corridor"] is not JsonObject && Math.Abs(start - chain.Start) < 1e-9)
            return;

        var curves = curved ? slice.From.Select(i => i is int v && v < spec.Curves.Count
            ? spec.Curves[v] : PiCurve.None).ToList() : [];
        // A piece's end vertices become plain corners: a curve can't sit on an endpoint, since an
        // end has only one tangent.
        if (curves.Count > 0) { curves[0] = PiCurve.None; curves[^1] = PiCurve.None; }
        var piece = spec with
        {
            StationStart = Math.Round(start, 9),
            Sections = [.. spec.Sections.Where(s => s >= start - 1e-6 && s <= end + 1e-6)],
            JointsAt = [.. spec.JointsAt.Where(s => s > start + 1e-6 && s < end - 1e-6)],
            Curves = curves,
        };
        if (curves.Any(c => !c.IsCorner))
        {
            // Rebuilding the piece's chain checks that each kept curve still fits between its now
            // shorter tangents; a non-null Problem means it doesn't.
            string? bad = new Chain(slice.Points, curves, start).Problem;
            if (bad is not null) throw new CommandException(
                $"„{e.Name}” cut there leaves a curve no room: {bad}");
        }
        attrs["corridor"] = piece.ToJson();
    }

    /// <summary>The corridor's terrain is voided by each new piece; the corridor's kind
    /// is told about every piece.</summary>
    public void Rehost(ICommandContext ctx, Entity e,
        IReadOnlyList<PathPiece> pieces, JsonObject args)
    {
        var terrain = Terrains.TerrainOf(ctx.Model, e.Id);
        if (terrain is not null)
            foreach (var p in pieces.Where(p => p.Id != e.Id))
                ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", terrain.Id, [p.Id], null));
        foreach (var p in pieces) CorridorKinds.Of(e)?.AfterChange(ctx, p.Id);
    }
}
