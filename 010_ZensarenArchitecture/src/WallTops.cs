using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The own top of a wall: the roof grammar's profile (<see cref="Roofs.RoofTop"/>), the underside of the bodies it is attached to or stands under, and the wall's stored <c>topProfile</c>, merged.
/// </summary>
public static class WallTops
{
    public const string TopProfileKey = "topProfile";

    public const string GoneKey = "roofTopGone";

    /// <summary>
    /// The top along the wall: the grammar's, merged with the underside of the sampled bodies and with the wall's own <c>topProfile</c>, capped at the wall's height when the wall was imported.
    /// </summary>
    public static System.Collections.Generic.List<(double X, double Top)> Profile(Entity wall, Roofs.RoofTop.WallAxis w, IModelView m, IServices services)
    {
        var grammar = Roofs.RoofTop.Profile(wall, w, m);
        var bodies = Bodies(wall, m, services);
        var underside = bodies.Count != 0
            ? BodySampler.Underside(bodies, w.A, w.Dir, w.Length, w.Base, w.Height)
            : null;
        // With no bodies the grammar's profile is used as is, and with no grammar the underside;
        // both are merged only when both exist.
        var p = underside is null ? grammar : grammar is null ? underside : BodySampler.Merge(grammar, underside);

        var stored = Own(wall, w);
        if (stored is not null)
            p = p is null ? stored : BodySampler.Merge(p, stored);
        // The cap applies only to imported walls; any other wall keeps whatever top the roofs and
        // its own profile give it.
        if (p is null || wall.Attrs["imported"] is null) return p;
        return Capped(p, w.Height);
    }

    public static JsonArray ProfileJson(IEnumerable<(double X, double Top)> p) => new(
        p.Select(q => (JsonNode)new JsonArray(
            (JsonNode)Math.Round(q.X, 6), (JsonNode)Math.Round(q.Top, 6))).ToArray());

    /// <summary>The wall's own <c>topProfile</c>, measured along this axis; none for an arc or fewer than two points.</summary>
    private static List<(double X, double Top)> Own(Entity wall, Roofs.RoofTop.WallAxis w)
    {
        if (wall.Attrs[TopProfileKey] is not JsonArray arr || arr.Count < 2) return null;
        if (PathCurve.Of(wall).IsArc) return null;  // a circle's chord is not a line along the curve: none of it applies
        // The stored profile is measured from the wall's start, while the axis runs from its own
        // point A; shifting by the projected gap puts both on the same X.
        double off = Vec2.Dot(w.A - Walls.Start(wall), w.Dir);
        var p = new List<(double, double)>();
        foreach (JsonNode pair in arr)
            if (pair is JsonArray { Count: >= 2 } v && v[0] is { } a && v[1] is { } b)
                p.Add(((double)a - off, (double)b));
        if (p.Count < 2) return null;
        return p;
    }

    /// <summary>
    /// A profile cut off at a height, with the crossings added; none when all of it lies at that height.
    /// </summary>
    private static List<(double X, double Top)> Capped(List<(double X, double Top)> p, double h)
    {
        // The small tolerance keeps a top that sits at the height, give or take rounding, from
        // being treated as reaching over it.
        if (p.All(q => q.Top <= h + 1e-9)) return p;
        var c = new List<(double X, double Top)>();
        for (int i = 0; i < p.Count; i++)
        {
            // A crossing is added only where consecutive points lie on opposite sides of the
            // height and are not at the same X, which would divide by zero. Example: (0, 2) to (2,
            // 4) capped at 3 gives a crossing at (1, 3).
            if (i > 0 && (p[i - 1].Top - h) * (p[i].Top - h) < 0 && p[i].X - p[i - 1].X > 1e-12)
                c.Add((p[i - 1].X + (p[i].X - p[i - 1].X) * (h - p[i - 1].Top) / (p[i].Top - p[i - 1].Top), h));
            c.Add((p[i].X, Math.Min(p[i].Top, h)));
        }
        // When every point ends up at the cap height the profile says nothing beyond the wall's
        // own height, so none is returned.
        return c.All(q => Math.Abs(q.Top - h) < 1e-6) ? null : BodySampler.Simplify(c);
    }

    /// <summary>The triangles a wall's own top is read off: none when <c>roofTop</c> is <c>none</c> or there are no services.</summary>
    private static List<BodySampler.Tri> Bodies(Entity wall, IModelView m, IServices services)
    {
        var mode = wall.Str("roofTop") ?? "auto";
        // An unset roofTop counts as auto.
        if (mode == "none" || services is null) return new();
        var targets = Targets(wall, m, mode);
        return targets.Count > 0 ? BodySampler.Sample(wall, targets, m, services, false).Tris : new();
    }

    /// <summary>
    /// What the wall's own top could be read off: in <c>attach</c> the named ones, failing that every roof; otherwise the roofs over the wall. Never a wall or the wall itself; a roof without a stored body that resolves only when it is flat and attached to.
    /// </summary>
    private static List<Entity> Targets(Entity wall, IModelView m, string mode)
    {
        IEnumerable<Entity> src = mode == "attach"
            ? (Named(wall) is { } names
                ? names.Select(m.Get).OfType<Entity>().ToList()
                : (IEnumerable<Entity>)m.OfClass("IfcRoof"))
            : Roofs.RoofTop.RoofsOver(wall.Id, m);
        var ts = new List<Entity>();
        foreach (var o in src)
            if (o.Class != "IfcWall" && o.Id != wall.Id
                && !(o.Class == "IfcRoof" && !StoredBodies.Has(o)
                     && Roof.Resolve(o, m) is { } r && (!r.Flat || mode != "attach")))
                ts.Add(o);
        return ts;
    }

    public static List<string> Named(Entity wall)
    {
        if (wall.Attrs["roofIds"] is not JsonArray a) return null;
        // Entries that are not strings become null and are dropped; an empty list is reported as
        // no names at all.
        var ids = a.Select(x => (string)x).OfType<string>().ToList();
        return ids.Count == 0 ? null : ids;
    }

    /// <summary>What's wrong with a wall's top attachment: a cycle, named roofs that are gone, or roofs that were deleted.</summary>
    public static string Problem(IModelView m, Entity wall, IServices services = null)
    {
        string mode = wall.Str("roofTop") ?? "auto";
        // The cycle check needs services, so without them it is skipped and only the missing-roof
        // checks run.
        if (services is not null && mode == "attach")
            if (Attachments.CycleProblem(m, services, wall, "top") is { } c) return c;
        if (mode == "attach" && Named(wall) is { } names)
        {
            var missing = names.Where(id => m.Get(id) is null).ToList();
            if (missing.Count > 0)
                return missing.Count == names.Count
                    ? $"What its top is attached to is gone ({string.Join(", ", missing)}): it stands at its own height."
                    : $"Part of what its top is attached to is gone ({string.Join(", ", missing)}): it follows the rest.";
        }
        // GoneKey is set when the last attached roof is deleted, which also switches the mode to
        // none; it is reported only while the wall is still in that mode.
        if (mode == "none" && wall.Attrs[GoneKey] is JsonArray was && was.Count > 0)
            return $"What its top was attached to was deleted ({string.Join(", ", was.Select(x => $"„{(string)x}”"))}): it stands at its own height. Attach it again, or detach it.";
        return null;
    }
}

/// <summary>
/// Keeps walls' roof attachments in step when what they are attached to is deleted: the rest stay named, and when none is left the top stands at its own height and remembers what was there.
/// </summary>
internal sealed class AttachedLinks : IDeletionFollowers
{
    public void Deleting(ICommandContext ctx, System.Collections.Generic.IReadOnlySet<string> deleting)
    {
        // Walls being deleted in the same step are left alone; the list is copied because walls
        // are replaced while iterating.
        foreach (var wall in ctx.Model.OfClass("IfcWall").Where(w => !deleting.Contains(w.Id)).ToList())
        {
            if (WallTops.Named(wall) is not { } names || !names.Any(deleting.Contains)) continue;
            var attrs = wall.CloneAttrs();
            var keep = names.Where(id => !deleting.Contains(id)).ToList();
            if (keep.Count > 0)
                attrs["roofIds"] = new JsonArray(keep.Select(x => (JsonNode)x).ToArray());
            else
            {
                attrs.Remove("roofIds");
                attrs["roofTop"] = "none";
                // Names are read before deletion takes effect, so the message can show what was
                // there; an id without a name is kept as is.
                attrs["roofTopGone"] = new JsonArray(names.Select(id => (JsonNode)(ctx.Model.Get(id)?.Name ?? id)).ToArray());
            }
            ctx.Replace(wall.With(attrs: attrs));
        }
    }
}
