using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Pins a model entity to its place.<para/>
/// A pinned element is frozen: the commands that can move or resize it (set-place, align, pick-point
/// final, trim-extend, fillet, chamfer, set-trace-outline, stamp-hole, polyline-op, layout) refuse
/// until it is unpinned.<para/>
/// Presentation (move in the object browser) stays possible, so an element can still be put in its
/// right group. The flag lives in Attrs and travels with the node through the model and the IFC
/// (Pset_Zensaren).
/// </summary>
public static class Pins
{
    /// <summary>The attribute key the flag travels under.</summary>
    public const string Key = "pinned";

    /// <summary>
    /// The attribute key of the target an element is locked to; the element follows that target
    /// when it moves.
    /// </summary>
    public const string LockedToKey = "lockedTo";

    /// <summary>Whether the element is pinned in place.</summary>
    public static bool Is(Entity e) => e?.Attrs[Key] is JsonValue v && v.TryGetValue<bool>(out var p) && p;

    /// <summary>The text every refusal shows.</summary>
    public static string Message(Entity e) =>
        $"„{e.Name}” is pinned: unpin it first (Modify → Unpin, or untick Pinned in its properties).";

    /// <summary>
    /// Throws when any of the entities is pinned.
    /// </summary>
    public static void Refuse(System.Collections.Generic.IEnumerable<Entity> entities)
    {
        // FirstOrDefault stops at the first pinned entity, so the message names only that one even
        // when several are pinned.
        var pinned = entities.FirstOrDefault(Is);
        if (pinned != null) throw new CommandException(Message(pinned));
    }

    /// <summary>An element is a reference when it carries a stored body or a reference attribute.</summary>
    public static bool IsReference(Entity e) => StoredBodies.Has(e) || e.Attrs["reference"] != null;

    /// <summary>
    /// Asked before an edit is applied: a reference is read-only and says so in its own words,
    /// a pinned element is refused.
    /// </summary>
    public static void RefuseEdit(Entity e, bool reference = false)
    {
        // The reference check comes first, so a pinned reference is refused with the reference
        // message and never the pin message.
        if (reference || IsReference(e))
            throw new CommandException($"„{e.Name}” is a reference from a file: convert it to native first.");
        Refuse(new[] { e });
    }

    /// <summary>Refuses a change of placement fields on a pinned element.</summary>
    public static void RefuseMove(Entity e, System.Collections.Generic.IEnumerable<string> keys)
    {
        // A pinned element may still change fields outside PlaceKeys, so editing its other
        // properties stays allowed.
        if (Is(e) && keys.Any(k => PlaceKeys.Contains(k))) throw new CommandException(Message(e));
    }

    /// <summary>
    /// Unpins what the platform just duplicated: the original keeps its place, the copy comes out
    /// free.
    /// </summary>
    public static void Unpinned(ICommandContext ctx, System.Collections.Generic.IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            var e = ctx.Model.Get(id);
            // Ids that no longer resolve and copies that came out unpinned and unlocked are skipped,
            // so no revision is written for them.
            if (e == null || (!Is(e) && e.Attrs[LockedToKey] == null)) continue;
            var a = e.CloneAttrs();
            a.Remove(Key);
            a.Remove(LockedToKey);   // a copy does not follow the original's axis or plane
            ctx.Replace(e.With(null, a, null));
        }
    }

    /// <summary>
    /// These are the attribute keys that hold an element's place; RefuseMove refuses only when one
    /// of them changes.
    /// </summary>
    public static readonly string[] PlaceKeys =
    {
        "start", "end", "at", "a", "b", "rotation", "contour", "points", "islands", "shape", "xf",
    };

    /// <summary>
    /// Pins or unpins the selection and every element of the groups it names, like Transform and
    /// Delete. Returns the number of entities whose flag moves.<para/>
    /// A project, a site, a building or a storey is where every element lives: it is never pinned
    /// (and a project has no place of its own to be pinned to), so it is left as it is.
    /// </summary>
    public static int Set(ICommandContext ctx, System.Collections.Generic.IReadOnlyList<string> given, bool pinned)
    {
        var (elements, groups) = Groups.Expand(ctx.Model, given);
        int n = 0;
        // An id named both directly and through a group is handled only once, so the count is
        // never inflated by duplicates.
        foreach (var id in elements.Concat(groups).Distinct())
        {
            var e = ctx.Model.Get(id);
            if (e == null || e.Class is "IfcProject" or "IfcSite" or "IfcBuilding" or "IfcBuildingStorey") continue;
            // Only elements whose flag actually changes are counted, so the result can be smaller
            // than the selection.
            if (Is(e) == pinned) continue;   // no revision for nothing
            var a = e.CloneAttrs();
            if (pinned) a[Key] = true;
            else
            {
                a.Remove(Key);
                // Unpinning also drops the lock, so after this the element no longer follows its
                // axis or plane.
                a.Remove(LockedToKey);   // an element taken out of place is not followed
            }
            ctx.Replace(e.With(null, a, null));
            n++;
        }
        return n;
    }

    /// <summary>
    /// Locks or releases the selection and every element of the groups it names, like Set above.
    /// A target stamps the element with it and pins it; null removes the stamp without touching
    /// the flag.<para/>
    /// A project, a site, a building and a storey never take a stamp: they hold every element.
    /// </summary>
    public static int LockTo(ICommandContext ctx, System.Collections.Generic.IReadOnlyList<string> given, JsonObject target)
    {
        var (elements, groups) = Groups.Expand(ctx.Model, given);
        int n = 0;
        // Unlike Set, this writes every element, even when the stamp and flag are already as
        // asked, so every resolved element is counted.
        foreach (var id in elements.Concat(groups).Distinct())
        {
            var e = ctx.Model.Get(id);
            if (e == null || e.Class is "IfcProject" or "IfcSite" or "IfcBuilding" or "IfcBuildingStorey") continue;
            var a = e.CloneAttrs();
            // Releasing keeps the pinned flag, so a released element stays frozen until it is
            // unpinned.
            if (target == null) a.Remove(LockedToKey);
            else
            {
                // The target is copied because a JsonNode can have only one parent; attaching the
                // same object to several elements would throw.
                a[LockedToKey] = target.DeepClone();
                a[Key] = true;   // a locked element is pinned too
            }
            ctx.Replace(e.With(null, a, null));
            n++;
        }
        return n;
    }

    /// <summary>Whether the placement moves nothing.</summary>
    static bool IsIdentity(Placement2D t)
    {
        // The origin must stay within 1e-9 and the x axis must keep its direction, so a small
        // drift counts as a move.
        if (t.Point(new Geometry.Vec2(0, 0)).Length >= 1e-9) return false;
        var d = t.Dir(new Geometry.Vec2(1, 0)) - new Geometry.Vec2(1, 0);
        if (d.Length >= 1e-9) return false;
        // A reflection across a line through the origin can keep the origin and even x fixed, so
        // the mirror flag is tested on its own.
        return !t.Mirrored;
    }

    /// <summary>
    /// Moved with an axis: every element stamped on that line of that grid follows:
    /// <paramref name="t"/> is applied to it.
    /// </summary>
    public static void FollowAxis(ICommandContext ctx, string gridId, string tag, Placement2D t)
    {
        if (IsIdentity(t)) return;   // adds no revision when nothing moves
        var followers = ctx.Model.Entities
            .Where(e => e.Attrs[LockedToKey] is JsonObject h && (string)h["kind"] == "axis"
                     && (string)h["gridId"] == gridId && (string)h["tag"] == tag)
            .ToList();
        if (followers.Count == 0) return;
        // All followers move in one set, so each one sees the others as moving with it rather than
        // as fixed neighbours.
        var moving = followers.Select(e => e.Id).ToHashSet();
        foreach (var f in followers)
        {
            // The entity is fetched again because a previous follower's transform may already have
            // replaced it.
            var e = ctx.Model.Get(f.Id);
            if (e != null) Placement.Transform(ctx, e, t, moving);
        }
    }

    /// <summary>
    /// Moved with a plane: every element stamped on that plane and not already moving follows.
    /// </summary>
    public static void FollowPlane(ICommandContext ctx, string planeId, Placement2D t,
        System.Collections.Generic.IReadOnlySet<string> alreadyMoving)
    {
        if (IsIdentity(t)) return;
        var followers = ctx.Model.Entities
            .Where(e => !alreadyMoving.Contains(e.Id) && e.Attrs[LockedToKey] is JsonObject h
                     && (string)h["kind"] == "plane" && (string)h["id"] == planeId)
            .ToList();
        if (followers.Count == 0) return;
        // The union with alreadyMoving lets the transform treat the original movers and the
        // followers as one moving group.
        var moving = alreadyMoving.Concat(followers.Select(e => e.Id)).ToHashSet();
        foreach (var f in followers)
        {
            var e = ctx.Model.Get(f.Id);
            if (e != null) Placement.Transform(ctx, e, t, moving);
        }
    }
}
