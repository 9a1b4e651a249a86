using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// Roof, cut by a line. Each piece is a roof of its own outline. An edge that lies
/// along an edge of the old outline keeps that edge's rule. A new edge becomes a gable
/// with no overhang and no gutter. Barrel vaults are not cut.
/// </summary>
internal sealed class RoofPieces : IOutlinePieces
{
    public bool Handles(Entity e) =>
        e.Class == "IfcRoof" && e.Attrs["contour"] is JsonArray;

    public string What(Entity e) => "A roof";

    public string? Refuse(IModelView m, Entity e, bool split) =>
        e.Str("shape") is "barrel"
            ? $"„{e.Name}” is a barrel vault: it is not cut by a line."
            : null;

    private static JsonObject RuleJson(EdgeRule r, JsonObject? old)
    {
        // The edge's kind, pitch and overhang, plus the gutter setting of its old override if it had one.
        var j = new JsonObject { ["kind"] = r.Kind == EdgeKind.Gable ? "gable" : "eave",
                                 ["pitch"] = r.Pitch, ["overhang"] = r.Overhang };
        if (old?["gutter"] is JsonValue g) j["gutter"] = g.DeepClone();
        return j;
    }

    public void Piece(ICommandContext ctx, Entity e, JsonObject attrs,
        IReadOnlyList<Vec2> corners, double[] rises, bool first, Func<Vec2, bool> on)
    {
        var m = ctx.Model;
        var was = Roof.Contour(e);
        var rules = Roof.Rules(e, was);
        // Maps each new corner to an old edge index, then keeps the match only if the new edge
        // runs along that old edge in the same direction; anything else is -1, a new edge.
        var c = RoofEdges.Match(was, corners)
            .Select((i, k) => i >= 0 && Along(was[i], was[(i + 1) % was.Count], corners[k], corners[(k + 1) % corners.Count]) ? i : -1)
            .ToArray();
        var overrides = e.Attrs["edges"] as JsonArray;
        // One rule per new edge: a cut edge becomes a gable with zero overhang and no gutter,
        // while a kept edge copies the old rule and the old override's gutter.
        attrs["edges"] = new JsonArray(c.Select(i => (JsonNode)(i < 0
            ? new JsonObject { ["kind"] = "gable", ["overhang"] = 0.0, ["gutter"] = false }
            : RuleJson(rules[i], overrides is { } a && i < a.Count ? a[i] as JsonObject : null)))
            .ToArray());
        // The piece drops the whole roof's low edge and shed direction.
        attrs.Remove("lowEdge"); attrs.Remove("shedFlip");
        // Each piece keeps the openings that lie on it.
        if (attrs["openings"] is JsonArray o)
            attrs["openings"] = new JsonArray(o.Where(x => x is JsonObject s && on(new(Json.Number(s["x"]) ?? 0, Json.Number(s["y"]) ?? 0))).Select(x => x!.DeepClone()).ToArray());
        // The cut must leave a roof that builds, and its planes must stay where
        // the whole roof had them.
        if (e.Str("shape") is not "flat" && Roof.Resolve(e, m) is { } f &&
            Roof.Solve(f).Item1 is { } whole &&
            Roof.Resolve(new(e.Id, e.Class, e.Name, attrs, e.PredefinedType), m) is { } after)
        {
            // The piece is resolved from its new attributes and must solve on its own, or the
            // whole cut is refused.
            var (part, why) = Roof.Solve(after);
            if (part is null) throw new CommandException($"„{e.Name}” cut there would not build: {why}");
            var x0 = corners.Min(p => p.X); var x1 = corners.Max(p => p.X);
            var y0 = corners.Min(p => p.Y); var y1 = corners.Max(p => p.Y);
            // Sample step is a fortieth of the larger bounding side but never under 0.1, so a 20
            // by 8 piece is tested every 0.5 on a 40 by 16 grid.
            var s = Math.Max(.1, Math.Max(x1 - x0, y1 - y0) / 40);
            for (var x = x0 + s / 2; x < x1; x += s)
            for (var y = y0 + s / 2; y < y1; y += s)
            {
                var q = new Vec2(x, y);
                // Points outside the piece or within 0.05 of its edges are skipped, since heights
                // near the new gables may differ from the whole roof.
                if (!Polygon2.Contains(corners, q) || Edges(corners).Min(t => Polyline2.SegmentDistance(q, t.P, t.Q)) < .05) continue;
                // Any sample where both roofs have a height and they differ by more than 0.001
                // means the planes moved, so the cut is refused.
                if (whole.HeightAt(q) is { } z0 && part.HeightAt(q) is { } z1 && Math.Abs(z0 - z1) > .001)
                    throw new CommandException($"Cut there, „{e.Name}” would change its slopes (each part keeps its edges' rules): cut it where its planes allow, as across a gable roof's ridge.");
            }
        }
    }

    /// <summary>
    /// Same direction within about 0.8 degrees, and both ends of the new edge within 1e-4 of the
    /// old edge's line; a reversed edge does not count.
    /// </summary>
    private static bool Along(Vec2 p, Vec2 q, Vec2 a, Vec2 b)
    {
        var d = (q - p).Normalized();
        return Vec2.Dot((b - a).Normalized(), d) > .9999 &&
               Math.Abs(Vec2.Cross(d, a - p)) < 1e-4 && Math.Abs(Vec2.Cross(d, b - p)) < 1e-4;
    }

    private static IEnumerable<(Vec2 P, Vec2 Q)> Edges(IReadOnlyList<Vec2> c)
    {
        for (var i = 0; i < c.Count; i++) yield return (c[i], c[(i + 1) % c.Count]);
    }

    /// <summary>Moves the roof's downpipes to the part they stand on. Walls that carried the roof also carry the second part.</summary>
    public void Rehost(ICommandContext ctx, Entity e, Entity? second, Func<Vec2, bool> onFirst)
    {
        var m = ctx.Model;
        // The roof's downpipes.
        var dropped = m.OfClass("ZensarenDownpipe").Where(p => p.Str("roofId") == e.Id).ToList();
        if (dropped.Count > 0 && Drainage.DrainOf(e, m) is { } was)
        {
            // Where a pipe stands on the old roof's gutter. If its gutter is gone, this is the origin.
            Vec2 Foot(Entity pipe)
            {
                // A pipe whose edge no longer has a gutter falls back to the origin, and onFirst
                // then decides its side from that point.
                var r = was.Gutters.FirstOrDefault(x => x.Edge == (int)pipe.Num("edge"));
                if (r is null) return default;
                var l = (r.B - r.A).Length;
                // The station is clamped to the gutter's length; a zero-length gutter puts the
                // foot at its start.
                return (r.A + (r.B - r.A) * (l < 1e-9 ? 0 : Math.Clamp(pipe.Num("station"), 0, l) / l)).Xy;
            }
            var down = dropped.Where(p => onFirst(Foot(p))).ToList();
            var up = dropped.Except(down).ToList();
            if (down.Count > 0) RoofEdges.Downpipes(ctx, e, m.Get(e.Id), RoofEdges.Match(Roof.Contour(e), Roof.Contour(m.Get(e.Id))), p => p, down);
            // Pipes off the first piece go to the second, or are removed when there is no second
            // piece.
            if (second is not null && up.Count > 0) RoofEdges.Downpipes(ctx, e, m.Get(second.Id), RoofEdges.Match(Roof.Contour(e), Roof.Contour(m.Get(second.Id))), p => p, up);
            else foreach (var p in up) ctx.Remove(p.Id);
        }
        if (second is null) return;
        // Every wall that carried the roof also carries the second part.
        foreach (var w in m.OfClass("IfcWall").Where(w => w.Attrs["roofIds"] is JsonArray a &&
                a.Any(x => (string?)x == e.Id)).ToList())
        {
            // Walls are edited on a copy of their attributes and replaced, so the roof list is
            // appended rather than changed in place.
            var o = w.CloneAttrs();
            ((JsonArray)o["roofIds"]!).Add(second.Id);
            ctx.Replace(w.With(null, o));
        }
    }
}
