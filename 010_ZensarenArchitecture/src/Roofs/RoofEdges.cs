using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// Carrying a roof's edge references through a change to its outline.
///
/// Attached parts point at the roof's edges by index into <c>edges</c>.
/// Those indices are positional, so an edit that adds, removes or reverses
/// outline points leaves them pointing at whatever has slid into their slot
/// unless they are renumbered.
/// </summary>
public static class RoofEdges
{
    /// <summary>New index -> old index for a roof whose outline runs the
    /// opposite way: midpoint j of the old outline is edge mirror(j) of the
    /// new one, so old edge i is new edge mirror(i - 1). Its own inverse.</summary>
    public static int[] Mirrored(int n)
        => Enumerable.Range(0, n).Select(k => (((n - 2 - k) % n) + n) % n).ToArray();

    /// <summary>For each edge of <paramref name="after"/>, the edge of
    /// <paramref name="before"/> that lies along it, or -1 where none does.</summary>
    public static int[] Match(IReadOnlyList<Vec2> before, IReadOnlyList<Vec2> after)
    {
        int old = before.Count;
        int n = after.Count;
        var from = new int[n];
        for (int e = 0; e < n; e++)
        {
            // Edge e runs from point e to point e+1, wrapping at the end.
            var p = after[e]; var q = after[(e + 1) % n];
            var d = (q - p).Normalized();
            from[e] = -1;
            for (int i = 0; i < old; i++)
            {
                var a = before[i]; var b = before[(i + 1) % old];
                var u = (b - a).Normalized();
                // Directions must agree to within a cosine of 0.9999; a reversed edge never
                // matches.
                if (Vec2.Dot(d, u) < 0.9999) continue;
                if (Math.Abs(Vec2.Cross(u, p - a)) > 1e-4) continue;
                double t = Vec2.Dot(p - a, u), s = Vec2.Dot(q - a, u);
                // The new edge must overlap the old one in length, not just touch it at an
                // endpoint.
                if (s > 1e-4 && t < (b - a).Length - 1e-4) { from[e] = i; break; }
            }
            // When the point count is unchanged, an unmatched edge keeps its own index.
            if (from[e] < 0 && old == n) from[e] = e;
        }
        return from;
    }

    /// <summary>Rewrite an <c>edges</c> array and <c>lowEdge</c> so edge i of
    /// the new outline carries what edge <c>from[i]</c> carried, and drop
    /// what no longer exists.</summary>
    public static void Renumber(System.Text.Json.Nodes.JsonObject attrs, int[] from)
    {
        if (attrs["edges"] is System.Text.Json.Nodes.JsonArray old)
        {
            // Entries are deep-cloned, so a node is never attached to two arrays. Slots with no
            // old edge become null.
            var moved = new System.Text.Json.Nodes.JsonArray(from.Select(i => i < 0 || i >= old.Count ? null : old[i]?.DeepClone()).ToArray());
            // An array of only nulls is removed rather than stored.
            if (moved.Any(x => x is not null)) attrs["edges"] = moved; else attrs.Remove("edges");
        }
        if (Json.Number(attrs["lowEdge"]) is double v and >= 0)
        {
            // The first new edge that came from the old low edge takes it. If none did, lowEdge is
            // dropped.
            int i = Array.IndexOf(from, (int)v);
            if (i >= 0) attrs["lowEdge"] = i; else attrs.Remove("lowEdge");
        }
    }

    /// <summary>Move the downpipes that drain into a roof onto its new
    /// outline. Each pipe's old position on its gutter is carried across and
    /// set on the nearest gutter of the edge that matches its old one, or of
    /// any edge where none matches.</summary>
    public static void Downpipes(ICommandContext ctx, Entity before, Entity after, int[] from, Func<Vec2, Vec2> carry, IEnumerable<Entity>? pipes = null)
    {
        var model = ctx.Model;
        // By default the pipes are all downpipes whose roofId names the old roof.
        pipes ??= [.. model.OfClass("ZensarenDownpipe").Where(p => p.Str("roofId") == before.Id)];
        var drain = Drainage.DrainOf(before, model);
        // Without the old drainage there is no gutter to read a pipe's position from, so nothing
        // moves.
        if (drain is null) return;
        var gutters = Roof.Resolve(after, model) is { } retarget
            && Roof.Solve(retarget).Item1 is { } retargetShape
                ? RoofParts.Gutters(retarget, retargetShape) : [];
        if (gutters.Count == 0) return;
        foreach (var p in pipes)
        {
            // Pipes whose edge had no old gutter are left as they were.
            int edge = (int)p.Num("edge");
            var old = drain.Gutters.FirstOrDefault(g => g.Edge == edge);
            if (old is null) continue;
            // Station is clamped to the gutter length, then turned into a plan point and carried
            // onto the new outline.
            var whereItWas = carry((old.A + (old.B - old.A)
                * (Math.Clamp(p.Num("station"), 0, old.Length) / old.Length)).Xy);
            // An edge that matches one of the old outline goes to it;
            // where the outline has no such edge any more it follows the
            // nearest gutter instead.
            var onNew = gutters.Where(g => g.Edge >= 0 && g.Edge < from.Length && from[g.Edge] == edge).ToList();
            var (gutter, station, _) = (onNew.Count > 0 ? onNew : gutters)
                .Select(g => { var a = g.A.Xy; var ab = g.B.Xy;
                    // The pipe is projected onto each gutter, clamped to its ends, and the nearest
                    // one wins.
                    double u = Math.Clamp(Vec2.Dot(whereItWas - a, (ab - a).Normalized()), 0, g.Length);
                    return (g, u, ((a + (ab - a).Normalized() * u) - whereItWas).Length); })
                .MinBy(x => x.Item3);
            var attrs = p.CloneAttrs();
            attrs["edge"] = gutter.Edge; attrs["station"] = Math.Round(station, 4);
            // roofId is only rewritten when the roof id actually changed.
            if (p.Str("roofId") != after.Id) attrs["roofId"] = after.Id;
            ctx.Replace(p.With(attrs: attrs));
        }
    }
}
