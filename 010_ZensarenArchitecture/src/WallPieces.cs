using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

// Splits and trims walls: clears end details at new ends, and moves openings and sweeps
// onto the pieces they fall in.
public sealed class WallPieces : IPathPieces
{
    public bool Handles(Entity e) => e.Class == "IfcWall";

    public string? Refuse(IModelView m, Entity e) => e.Attrs["topProfile"] == null ? null : $"„{e.Name}” has a profile of its own along its top: make its top flat first.";

    public void Piece(IModelView m, Entity e, JsonObject attrs, double s0, double s1, bool newStart, bool newEnd)
    {
        // A piece with no new end keeps its end details unchanged.
        if (!newStart && !newEnd) return;
        // A new end has no layer end offsets of its own: clear them there, and drop the
        // attribute when nothing is left.
        if (attrs["layerEnds"] is JsonArray co)
        {
            JsonArray ce = [];
            var any = false;
            foreach (var node in co)
                if (node is JsonArray a && a.Count == 4)
                {
                    // Missing or non-numeric entries count as zero, so a malformed entry may be
                    // cleared and dropped.
                    var v = a.Select(n => Json.Number(n) ?? 0).ToArray();
                    if (newStart) v[0] = v[1] = 0;
                    if (newEnd) v[2] = v[3] = 0;
                    any |= v.Any(d => Math.Abs(d) > 1e-12);
                    ce.Add(new JsonArray((JsonNode)v[0], (JsonNode)v[1], (JsonNode)v[2], (JsonNode)v[3]));
                }
                else ce.Add(node?.DeepClone());
            // Entries that are not four-number arrays are copied unchanged but do not keep the
            // attribute alive on their own.
            if (any) attrs["layerEnds"] = ce;
            else attrs.Remove("layerEnds");
        }
        // Layer extents tied to a new end go too; with none left the attribute is dropped.
        var ex = LayerExtents.Of(e);
        if (ex.Count > 0)
        {
            var kept = ex.Where(x => (!newStart || x.Edge != "start") && (!newEnd || x.Edge != "end")).ToList();
            if (LayerExtents.ToJson(kept) is { } ja) attrs["layerExtents"] = ja;
            else attrs.Remove("layerExtents");
        }
    }

    public void Rehost(ICommandContext ctx, Entity e, IReadOnlyList<PathPiece> pieces)
    {
        var m = ctx.Model;
        var len = PathCurve.Of(e).Length;
        // Each opening must lie within one piece. This is checked before anything is changed,
        // so a rejected command leaves nothing half done.
        var placed = new List<(Openings.Placed p, PathPiece owner)>();
        foreach (var p in Openings.PlacedOn(m, e.Id))
        {
            var c0 = p.Along - p.Width / 2;
            var c1 = p.Along + p.Width / 2;
            var what = p.Fill?.Name ?? p.Opening.Name;
            // The tolerance lets an opening touching a cut exactly still belong to the piece on
            // either side; the first matching piece wins, so pieces are tried in list order.
            var owner = pieces.Select(x => (PathPiece?)x).FirstOrDefault(x => c0 >= x!.Value.S0 - 1e-6 && c1 <= x.Value.S1 + 1e-6)
                        ?? throw new CommandException(pieces.Any(x => c0 < x.S1 - 1e-6 && c1 > x.S0 + 1e-6)
                            ? pieces.Count > 1
                                ? $"„{what}” lies across the cut in „{e.Name}”: split it elsewhere, or move the opening first."
                                : $"„{what}” in „{e.Name}” would be cut by the new end: move it first, or keep the other part."
                            : $"„{what}” in „{e.Name}” would fall where the wall is cut away: move it first, or keep the other part.");
            placed.Add((p, owner));
        }
        // Openings on another piece are rehung to it, and their position is made relative
        // to the start of the piece they now belong to.
        foreach (var (p, owner) in placed)
        {
            if (owner.Id != e.Id) Rehang(ctx, e.Id, p.Opening.Id, owner.Id);
            // Piece positions are measured along the original wall, so an opening at 3.0 on a
            // piece starting at 2.0 ends up at 1.0 on that piece.
            var along = p.Along - owner.S0;
            var now = ctx.Model.Get(p.Opening.Id);
            // Only written when the position actually changes.
            if (Math.Abs(along - p.Along) > 1e-12)
            {
                var attrs = now.CloneAttrs();
                attrs["along"] = Math.Round(along, 9);
                ctx.Replace(now.With(attrs: attrs));
            }
        }
        // Each opening must still fit its piece at its new position.
        foreach (var (p, owner) in placed)
            Openings.CheckFits(ctx.Model, ctx.Model.Get(owner.Id), p.Along - owner.S0, p.Sill, p.Width, p.Height, p.Opening.Id);
        // Sweeps not taken from the wall's type are clipped to each piece they overlap: the
        // first such piece keeps the sweep, the others get copies, and a sweep that overlaps
        // no piece is removed.
        foreach (var rel in m.RelatedOf(e.Id, "IfcRelVoidsElement")
                            .Where(x => x.Class == "ZensarenWallSweep" && x.Str("typeSweep") == null).ToList())
        {
            var hs = rel.NumOrNull("start"); var he = rel.NumOrNull("end");
            var s0 = hs ?? 0; var s1 = he ?? len;
            var kept = true;
            foreach (var p in pieces)
            {
                var c0 = Math.Max(s0, p.S0); var c1 = Math.Min(s1, p.S1);
                // A sweep with no explicit start runs from the wall's start, so on a piece
                // extended before the old start it follows the extension rather than stopping at
                // zero.
                if (!hs.HasValue && p.S0 < 0) c0 = p.S0;
                // Likewise an open-ended sweep follows a piece extended past the old length.
                if (!he.HasValue && p.S1 > len) c1 = p.S1;
                // Overlaps shorter than a millimetre are skipped so no sliver sweeps are created.
                if (c1 - c0 < 0.001) continue;
                var attrs = rel.CloneAttrs();
                // An open start stays open when the clipped sweep begins at the piece start, so it
                // keeps tracking that end if the piece is later changed.
                if (!hs.HasValue && c0 <= p.S0 + 1e-9) attrs.Remove("start");
                else attrs["start"] = Math.Round(c0 - p.S0, 9);
                if (!he.HasValue && c1 >= p.S1 - 1e-9) attrs.Remove("end");
                else attrs["end"] = Math.Round(c1 - p.S0, 9);
                if (kept)
                {
                    ctx.Replace(rel.With(attrs: attrs));
                    // The original sweep is reused for the first overlapping piece, keeping its id
                    // and relations; only that one needs moving to another host.
                    if (p.Id != e.Id) Rehang(ctx, e.Id, rel.Id, p.Id);
                    kept = false;
                }
                else
                {
                    var copy = new Entity(ctx.NewId(), rel.Class, rel.Name, attrs, rel.PredefinedType);
                    ctx.Add(copy);
                    ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", p.Id, [copy.Id], null));
                    // Copies join the same spatial containers as the original sweep.
                    foreach (var sp in m.RelationsOf(rel.Id, "IfcRelContainedInSpatialStructure").Where(x => x.Related.Contains(rel.Id)).ToList())
                        ctx.Relate(sp.Class, sp.Relating, copy.Id);
                }
            }
            // No piece overlapped the sweep, so it lies wholly in a removed part.
            if (kept) ctx.Remove(rel.Id);
        }
        // New pieces get their type's sweeps rebuilt.
        foreach (var p in pieces.Where(p => p.Id != e.Id))
        {
            var f = ctx.Model.Get(p.Id);
            if (f != null) WallSweepTypes.Rebuild(ctx, f);
        }
    }

    private static void Rehang(ICommandContext ctx, string from, string id, string to)
    {
        foreach (var r in ctx.Model.RelationsOf(id, "IfcRelVoidsElement").Where(r => r.Relating == from && r.Related.Contains(id)).ToList())
            if (r.Related.Count == 1) ctx.ReplaceRelation(r with { Relating = to });
            else
            {
                ctx.ReplaceRelation(r with { Related = new List<string>(r.Related.Where(x => x != id)) });
                ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", to, [id], null));
            }
    }
}
