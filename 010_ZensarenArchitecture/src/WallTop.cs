using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Where a wall's top is — a property of the wall: the level of a storey (the one
/// above the storey the wall stands on, or a named one) plus an offset, or none, where the
/// wall's own stored height stands.</summary>
public static class WallTop
{
    /// <summary>The attribute: "top" — a storey's id, or `above` (the storey above the one the
    /// wall stands on, its elevation read at check time). Absent, the wall's own height
    /// stands.</summary>
    public const string Key = "top";

    public const string OffsetKey = "topOffset";
    public const string Above = "above";
    public const string TypeTopKey = "defaultTop";
    public const string TypeOffsetKey = "defaultTopOffset";
    public const string TypeHeightKey = "defaultHeight";
    public const string Unconnected = "unconnected";

    /// <summary>A wall shorter than this (1 cm) is no wall: its top must stand above
    /// its base</summary>
    public const double MinHeight = 0.01;

    /// <summary>The wall's top attribute, or null when it has none.</summary>
    /// <param name="wall">The wall whose top this is.</param>
    /// <returns>The storey id or `above`, or null.</returns>
    public static string? Of(Entity wall)
        => wall.Str(Key) is { Length: > 0 } top ? top : null;

    /// <summary>The wall's base level.</summary>
    /// <param name="m">The model the levels are read from.</param>
    /// <param name="wall">The wall whose base is read.</param>
    /// <returns>The level the wall stands at.</returns>
    public static double Base(IModelView m, Entity wall) => Spatial.Base(m, wall);

    /// <summary>The storey above a storey — the first whose elevation is above it</summary>
    /// <param name="m">The model the storeys are read from.</param>
    /// <param name="storey">The storey to look above.</param>
    /// <returns>The storey above, or null when there is none.</returns>
    public static Entity? StoreyAbove(IModelView m, Entity storey)
        => Spatial.Storeys(m).FirstOrDefault(s => s.Num("elevation", 0) > storey.Num("elevation", 0) + 1e-6);

    /// <summary>The storey the wall's top follows, or null when it follows none ("above" and
    /// no storey above, or a target that is gone)</summary>
    /// <param name="m">The model the storeys are read from.</param>
    /// <param name="wall">The wall whose top follows a storey.</param>
    /// <returns>The target storey, or null.</returns>
    public static Entity? TargetStorey(IModelView m, Entity wall)
    {
        var top = Of(wall);
        if (top is null)
            return null;
        if (top == Above)
        {
            var own = Spatial.StoreyOf(m, wall.Id);
            if (own is null)
                return null;
            return StoreyAbove(m, own);
        }
        var s = m.Get(top);
        // An id that now names something other than a storey counts as gone, just like a missing
        // one.
        return s?.Class == "IfcBuildingStorey" ? s : null;
    }

    /// <summary>The level the wall's top sits at, or null when it has none (the height the
    /// wall stores stands then)</summary>
    public static double? Level(IModelView m, Entity wall)
    {
        var top = Of(wall);
        if (top is null)
            return null;
        var level = TargetStorey(m, wall)?.Num("elevation", 0);
        // "above" with no storey above: the level rides the wall's own storey's top
        // instead, where that storey has a height
        if (level is null && top == Above)
        {
            var own = Spatial.StoreyOf(m, wall.Id);
            // A storey with no height, or none above zero, gives no level at all, and the stored
            // height stands.
            if (own?.NumOrNull("height") is { } h && h > 0)
                level = own.Num("elevation", 0) + h;
        }
        // The offset applies only when a level exists: 3 m plus an offset of -0.2 gives a top at
        // 2.8 m.
        return level is null ? null : level.Value + wall.Num(OffsetKey, 0);
    }

    /// <summary>A storey's height, or the default where it has none</summary>
    /// <param name="storey">The storey whose height is read, or null when none is at hand.</param>
    /// <returns>The storey's height, or the default.</returns>
    public static double StoreyHeight(Entity? storey)
        => storey?.Num("height", DefaultStoreyHeight) ?? DefaultStoreyHeight;

    /// <summary>The storey height used where no storey height is at hand</summary>
    public const double DefaultStoreyHeight = 3;

    /// <summary>The stored height — an unconnected wall's, and the fallback where a top gives
    /// no usable level</summary>
    public static double Stored(Entity wall) => wall.Num("height", DefaultStoreyHeight);

    /// <summary>The height the wall answers: the level its top sits at, minus its base — or
    /// the stored height when its top sits at none, or at or below its base</summary>
    public static double Height(IModelView m, Entity wall)
        => Level(m, wall) is double level && level - Base(m, wall) >= MinHeight
            ? level - Base(m, wall) : Stored(wall);

    /// <summary>What is wrong with a wall's top, for `validate`: the target storey is gone,
    /// or the top is at or below the wall's base</summary>
    public static string? Problem(IModelView m, Entity wall)
    {
        var top = Of(wall);
        if (top is null)
            return null;
        // "above" losing its storey is not reported here: its level falls back to the
        // wall's own storey's top
        if (top != Above && TargetStorey(m, wall) is null)
            return "The storey its top went to is gone: it stands " + Fmt(Stored(wall))
                + " m high, its own height.";
        if (Level(m, wall) is double level && level - Base(m, wall) < MinHeight)
            return $"Its top ({(top == Above ? "the storey above" : TargetStorey(m, wall)?.Name)}{Offset(wall)})"
                + $" is at or below its base: it stands {Fmt(Stored(wall))} m high, its own height.";
        return null;
    }

    private static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Offset(Entity wall)
    {
        var d = wall.Num(OffsetKey, 0);
        // Offsets within 1e-9 of zero print as nothing; the minus sign is the typographic one, not
        // a hyphen.
        return Math.Abs(d) > 1e-9 ? $" {(d > 0 ? "+" : "−")} {Fmt(Math.Abs(d))} m" : "";
    }

    /// <summary>Writes `top`/`topOffset`/`height` onto a wall's attrs (units in meters): a null
    /// top removes them, the wall keeping the height it had. A given height is written; a set
    /// top then re-derives the height from where the new top leaves it, where it gives a
    /// level.</summary>
    public static void Set(IModelView m, Entity wall, JsonObject attrs, string? top, double offset,
                           double? height)
    {
        // `above` is accepted without a storey check, since its storey is looked up each time.
        if (top is not null && top != Above && m.Get(top) is not { Class: "IfcBuildingStorey" })
            throw new CommandException(
                "A wall's top goes to a storey: the storey above, or one of the project's.");
        if (height is { } h && !(h > 0))
            throw new CommandException("A wall's height must be positive.");
        if (top is null)
        {
            // the wall keeps its height, now truly its own (a stated height is the answer)
            if (height is null && Of(wall) is not null)
                attrs["height"] = Math.Round(Height(m, wall), 6);
            attrs.Remove(Key);
            attrs.Remove(OffsetKey);
            if (height is not null)
                attrs["height"] = height;
            return;
        }
        attrs[Key] = top;
        // An offset within 1e-12 of zero is removed rather than stored as zero.
        if (Math.Abs(offset) > 1e-12)
            attrs[OffsetKey] = offset;
        else
            attrs.Remove(OffsetKey);
        if (height is not null)
            attrs["height"] = height;
        // The level is read from a copy carrying the new attrs; the wall in the model is left as
        // it is.
        var after = wall.With(attrs: attrs);
        if (Level(m, after) is not { } l)
        {
            if (height is null)
                attrs["height"] = Height(m, wall); // no level here: the height stands
            return;
        }
        var h2 = l - Base(m, after);
        // A top too low is refused here, while on an existing wall Problem only reports it.
        if (h2 < MinHeight)
            throw new CommandException(
                $"„{wall.Name}”: its top would be at or below its base ({Fmt(l)} m against"
                + $" {Fmt(Base(m, after))} m). Choose a storey higher up, or a smaller offset.");
        attrs["height"] = Math.Round(h2, 6);
    }

    /// <summary>A NEW wall's top, offset and height from its attributes, a type's own defaults
    /// filling what the attributes leave out; `Explicit` tells whether a top was given</summary>
    public static (string? Top, double Offset, double Height, bool Explicit) ForNew(
        JsonObject a, Entity? type)
    {
        // Each value is taken from the attributes first, then the type's default, then a fixed
        // default: 3 m high, no offset.
        var height = Zensaren.Model.Json.Number(a["height"]) is { } hh
            ? hh
            : type?.NumOrNull(TypeHeightKey) ?? DefaultStoreyHeight;
        var offset = Zensaren.Model.Json.Number(a[OffsetKey]) is { } oo
            ? oo
            : type?.NumOrNull(TypeOffsetKey) ?? 0;
        if (a.ContainsKey(Key))
        {
            string? value = (string?)a[Key];
            // an explicitly given top: empty or `unconnected` means none
            var top = value is { Length: > 0 } && value != Unconnected
                ? value : null;
            return (top, offset, height, true);
        }
        // A given height with no top makes an unconnected wall, and any offset is dropped, since
        // the offset belongs to a top.
        if (Zensaren.Model.Json.Number(a["height"]) is not null)
            // an explicitly given height: no top, and the offset belongs to a top
            return (null, 0, height, false);
        // A new wall follows the storey above unless its type says unconnected.
        var deflt = type?.Str(TypeTopKey) == Unconnected ? null : Above;
        return (deflt, offset, height, false);
    }

    /// <summary>A wall type's own defaults for its walls' top, offset and height: keys absent
    /// leave a default as it is, empty ones reset it</summary>
    public static void SetTypeDefaults(IEdit edit, JsonObject a, Entity type)
    {
        var attrs = type.CloneAttrs();
        if (a.ContainsKey(Key))
        {
            string? top = (string?)a[Key];
            // Empty or missing means above, which is stored as the absence of the key.
            var v = top is { Length: > 0 } && top != Above ? top : Above;
            if (v is not (Above or Unconnected))
                throw new CommandException(
                    "A wall type's top is the storey above, or unconnected (its own height).");
            if (v == Above)
                attrs.Remove(TypeTopKey);
            else
                attrs[TypeTopKey] = Unconnected;
        }
        if (a.ContainsKey(OffsetKey))
        {
            if (Zensaren.Model.Json.Number(a[OffsetKey]) is { } off && Math.Abs(off) > 1e-12)
                attrs[TypeOffsetKey] = off;
            else
                attrs.Remove(TypeOffsetKey);
        }
        if (a.ContainsKey("height"))
        {
            // A height that is not a number resets the default, while a number at or below zero is
            // refused.
            if (Zensaren.Model.Json.Number(a["height"]) is { } h)
                attrs[TypeHeightKey] = h > 0 ? h : throw new CommandException(
                    "A wall's height must be positive.");
            else
                attrs.Remove(TypeHeightKey);
        }
        edit.Replace(type.With(attrs: attrs));
    }

    /// <summary>Frees the walls whose top follows this storey: each keeps the height it has
    /// now as its own. Returns how many were freed.</summary>
    public static int Release(IEdit edit, Entity storey)
    {
        var freed = 0;
        // The list is copied first because edit.Replace inside the loop changes the model being
        // read.
        foreach (var w in edit.Model.OfClass("IfcWall").Where(w => Of(w) is not null).ToList())
        {
            // Walls with top `above` whose storey above is this one are freed as well as those
            // naming it.
            if (TargetStorey(edit.Model, w)?.Id != storey.Id)
                continue;
            var a = w.CloneAttrs();
            // rounded against the float noise of recomputed levels
            a["height"] = Math.Round(Height(edit.Model, w), 6);
            a.Remove(Key);
            a.Remove(OffsetKey);
            edit.Replace(w.With(attrs: a));
            freed++;
        }
        return freed;
    }
}
