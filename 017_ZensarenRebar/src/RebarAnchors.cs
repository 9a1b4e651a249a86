using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Rebar;

namespace Zensaren.Rebar;

/// <summary>
/// Reinforcement named places — anchors. An anchor is a point on a bar expressed in the bar's own local
/// frame, so it moves, turns and mirrors with the bar. Anchors sit the cover off the bar and are keyed
/// under the prefix `anchor:`.
/// </summary>
public static class RebarAnchors
{
    /// <summary>The bar's local origin, the cover off it.</summary>
    public const string Origin = "anchor:origin";
    public const string Start = "anchor:start";
    public const string End = "anchor:end";

    public static bool IsAnchor(string key) => key is not null && key.StartsWith("anchor:", StringComparison.Ordinal);

    /// <summary>
    /// What a bar's concrete cover is, and where it comes from. The bar's own cover wins; otherwise the
    /// owning host's stirrup gives it, its diameter added when the stirrup is enabled. A bar with neither
    /// takes the settings.
    /// </summary>
    public static (double Cover, string From) CoverOf(IModelView m, Entity e, RebarSettings st)
    {
        if (e.NumOrNull("cover") is { } own) return (own, "own");
        if (e.Str("host") is { } hostId && m.Get(hostId) is { } host
            && TypeStirrups.SpecOf(m, host) is { } stirrup) return (stirrup.Cover + (stirrup.Enabled ? stirrup.Diameter : 0), "host");
        return (st.Cover, "settings");
    }

    private static Vec2 Right(Vec2 u) => new(u.Y, -u.X);
    private static IReadOnlyList<Vec2> Corners(RebarSpec s) => RebarShapes.Def(s.Shape).Vertices(s.Params);

    /// <summary>Where a bar's ends are, in its own frame, the cover off the bar.</summary>
    public static List<(string Key, Vec2 Local)> LocalAnchors(RebarSpec s, double cover)
    {
        if (RebarShapes.Def(s.Shape).FreeVertices || s.Shape == "dot") return [];
        var list = new List<(string, Vec2)> { (Origin, new Vec2(-cover, -cover)) };
        var v = Corners(s);
        // A closed shape, whose first and last vertices meet, and a shape with fewer than two
        // corners have no free ends, so only the origin anchor is given.
        if (v.Count < 2 || (v[0] - v[^1]).Length < 1e-9) return list;
        var (hook0, hook1) = RebarShapes.HooksOf(s);
        // A hooked end, or an end sitting on the local origin, gets no anchor, which the origin
        // already covers there.
        if (hook0 is null && v[0].Length > 1e-6)
        {
            var u = (v[1] - v[0]).Normalized();
            // Start is outset a cover back along the first leg and a cover to its right; with u =
            // (1,0) and cover 30, vertex (100,0) gives (70,-30).
            list.Add((Start, v[0] - u * cover + Right(u) * cover));
        }
        if (hook1 is null && v[^1].Length > 1e-6)
        {
            var u = (v[^1] - v[^2]).Normalized();
            // End mirrors the start: a cover past the last vertex along the last leg and a cover
            // to its right.
            list.Add((End, v[^1] + u * cover + Right(u) * cover));
        }
        return list;
    }

    public sealed record Anchor(string Key, Vec2 At, Vec2 Local);

    public static List<Anchor> Anchors(RebarSpec s, Vec2 at, double cover) =>
        LocalAnchors(s, cover).Select(a => new Anchor(a.Key, RebarShapes.Place(s, at, a.Local), a.Local)).ToList();

    /// <summary>
    /// Where a dragged anchor takes the bar. The origin moves the whole bar; the end anchors go through
    /// the shape grip on their vertex, with the cover off the dragged point.
    /// </summary>
    public static (Vec2 At, RebarSpec Spec) Drag(RebarSpec s, Vec2 at, double cover, string key, Vec2 point)
    {
        var anchors = LocalAnchors(s, cover);
        var v = Corners(s);
        if (key == Origin && anchors.Count > 0)
            return (point - (RebarShapes.Place(s, at, anchors[0].Local) - at), s);
        if (key == End && anchors.Any(a => a.Key == End))
        {
            var u = (v[^1] - v[^2]).Normalized();
            var local = RebarShapes.Local(s, at, point) - (u * cover + Right(u) * cover);
            return (at, RebarShapes.Apply(s, GripFor(s, v[^1], u), local));
        }
        if (key == Start)
        {
            var u = (v[1] - v[0]).Normalized();
            // Start sits off vertex 0 by cover, so the corner under the dragged point is the point
            // itself minus that outset; the outset is constant whatever the dragged point is.
            var local = RebarShapes.Local(s, at, point) - (-u * cover + Right(u) * cover);
            if (anchors.Any(a => a.Key == Start)) return (at, RebarShapes.Apply(s, GripFor(s, v[0], u), local));
            if (v.Count >= 2 && RebarShapes.HooksOf(s).Item1 is null && (v[0] - v[^1]).Length > 1e-9)
            {
                // The start sits on a vertex the spine proper defines, so carrying it carries vertex 1
                // with it. Land vertex 1 where the point drags it to, and move the bar by how far
                // vertex 1 actually shifted along the first leg.
                var slide = u * Vec2.Dot(local - v[0], u);
                // Vertex 1 is asked to move back by the slide; the shape may clamp or snap it, so
                // the real shift is read back from the result.
                var moved = RebarShapes.Apply(s, GripFor(s, v[1], u), v[1] - slide);
                var v2 = RebarShapes.Def(s.Shape).Vertices(moved.Params)[1];
                // Only the shift along the first leg moves the bar, so vertex 0 stays under the
                // dragged point even if vertex 1 landed short.
                var slideOut = u * Vec2.Dot(v[1] - v2, u);
                return (RebarShapes.Place(s, at, slideOut), moved);
            }
        }
        // Also reached for an unknown key, or an origin drag on a bar with no anchors.
        throw new CommandException($"The bar has no anchor „{key}”.");
    }

    private static string GripFor(RebarSpec s, Vec2 vertex, Vec2 u)
    {
        // The grip is matched on the axis the leg mostly runs along, so a diagonal leg picks x
        // when |X| ≥ |Y|; a tie also picks x.
        char axis = Math.Abs(u.X) >= Math.Abs(u.Y) ? 'x' : 'y';
        double c(Vec2 p) => axis == 'x' ? p.X : p.Y;
        return RebarShapes.Grips(s).FirstOrDefault(g => g.Axis == axis && Math.Abs(c(g.At) - c(vertex)) < 1e-9)?.Key
            ?? throw new CommandException("That end of the bar has no parameter to set.");
    }
}
