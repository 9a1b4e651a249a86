using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>Splitting, as rebar reads it: each bar on the split host moves to the piece
/// that holds its position. Where the host has a path, that is found along the path;
/// otherwise it is found inside the piece's contour.</summary>
internal sealed class RebarParts : ISplitFollower
{
    public void Parts(ICommandContext ctx, Entity was, IReadOnlyList<PathPiece> pieces)
    {
        // With fewer than two pieces there is nothing to redistribute.
        if (pieces.Count < 2) return;
        var m = ctx.Model;
        // A host with both start and end has a path: bars are assigned by distance along it,
        // otherwise by contour containment.
        var seam = was.Attrs["start"] is JsonArray && was.Attrs["end"] is JsonArray
            ? (PathCurve?)PathCurve.Of(was) : null;
        foreach (var bar in m.OfClass("ZensarenRebar")
            .Where(b => b.Str("host") == was.Id).ToList())
        {
            var f = Rebar3D.FrameOf(m, ctx.Services, Views.Find(m, bar.Str("viewId") ?? ""));
            // Bars whose view frame cannot be resolved stay on the old host.
            if (f is null) continue;
            var p = Rebars.At(bar); var w = f.Origin + f.Right * p.X + f.Up * p.Y;
            string? owner = null;
            // The piece range is widened by 1e-6 so a bar exactly on the cut still lands on a
            // piece; at a shared end the first piece listed wins.
            if (seam is { } c) { double s = PathEdits.Along(c, w.Xy); owner = pieces.Where(x => s >= x.S0 - 1e-6 && s <= x.S1 + 1e-6).Select(x => x.Id).FirstOrDefault(); }
            else owner = pieces.Select(piece => piece.Id).FirstOrDefault(id => { var o = m.Get(id); var ring = o is null ? null : ArcOutline.BuiltOf(o, "contour", "arcs"); return ring is { Count: >= 3 } && Polygon2.Contains(ring, w.Xy); });
            // A bar with no owning piece keeps its old host.
            if (owner is { } id && id != was.Id)
            { var attrs = bar.CloneAttrs(); attrs["host"] = id; ctx.Replace(bar.With(null, attrs, null)); }
        }
    }
}
