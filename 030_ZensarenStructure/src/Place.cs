using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>The small shared pieces every structural element needs.</summary>
internal static class Place
{
    public static Vec2 Point(Zensaren.Model.Entity e, string key = "at")
    {
        // A missing key, a non-array, fewer than two items or a non-numeric coordinate all give
        // the origin rather than an error.
        return e.Attrs[key] is not JsonArray a || a.Count < 2
               || Zensaren.Model.Json.Number(a[0]) is not double x
               || Zensaren.Model.Json.Number(a[1]) is not double y
            ? default : new Vec2(x, y);
    }

    public static JsonArray Json2(Vec2 p) => [p.X, p.Y];

    /// <summary>The level an element's offset is measured from: its storey's
    /// elevation.  A wall or a slab is cut at its storey and draws there; a
    /// footing lies under one, at <c>elevation + offset</c>, where its own
    /// offset places it.</summary>
    public static double Elevation(IModelView m, Zensaren.Model.Entity e)
        => (Spatial.StoreyOf(m, e.Id)?.Num("elevation") ?? 0)
         + (e.Class == "IfcFooting" ? e.Num("offset") : 0);

    /// <summary>The storey's height, or the default when it has none.</summary>
    public static double StoreyHeight(IModelView m, Zensaren.Model.Entity e)
        => Spatial.StoreyOf(m, e.Id)?.Num("height", 3) ?? 3;

    /// <summary>An outline turned about its origin and put at a point.</summary>
    public static Vec2[] Placed(this IEnumerable<Vec2> outline, Vec2 at, double rotation)
    {
        // Rotation is taken in degrees; 90 turns (1, 0) into (0, 1) before it is moved to the
        // point.
        double c = Math.Cos(rotation * Math.PI / 180), s = Math.Sin(rotation * Math.PI / 180);
        return [.. outline.Select(p => new Vec2(at.X + p.X * c - p.Y * s, at.Y + p.X * s + p.Y * c))];
    }

    /// <summary>The storey a command's <c>storeyId</c> names, or the first one.</summary>
    public static Zensaren.Model.Entity Storey(ICommandContext ctx, JsonObject a)
        => Spatial.Require(ctx.Model, (string?)a["storeyId"]
                                      ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id,
                           "IfcBuildingStorey");

    /// <summary>A point read straight out of two wire arguments.</summary>
    public static Vec2 P(JsonObject a, string x, string y) => Platform.Args.Point(a, x, y);

    /// <summary>The type of the element <paramref name="id"/> names.</summary>
    public static Zensaren.Model.Entity TypeOf(IModelView m, string id) => Types.Of(m, id);

    /// <summary>The type an add runs on: an existing <c>typeId</c>, else the
    /// first fitting type of the class found in the model, else a new one.</summary>
    public static Zensaren.Model.Entity TypeFor(ICommandContext ctx, JsonObject a, string typeClass,
                                 Func<Zensaren.Model.Entity> make, Func<Zensaren.Model.Entity, bool>? fits = null)
    {
        // A named type must exist, be of the asked class and fit; otherwise the add fails instead
        // of falling back to another type.
        if ((string?)a["typeId"] is { } id)
        {
            var t = ctx.Model.Get(id);
            if (t is null || t.Class != typeClass || !(fits?.Invoke(t) ?? true))
                throw new CommandException($"There is no such {typeClass}.");
            return t;
        }
        // With no typeId, the first fitting type already in the model is reused, so make runs only
        // when none fits.
        return ctx.Model.OfClass(typeClass).FirstOrDefault(t => fits?.Invoke(t) ?? true) ?? make();
    }
}
