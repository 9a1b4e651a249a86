using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>The placement of a ceiling. It moves or copies the element and
/// carries the grid's rotation, its origin and, under a mirror, its
/// fixtures.</summary>
internal sealed class CeilingPlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Class == "ZensarenCeiling";

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    { var carried = Carried(ctx.Model, e, t); Placement.Own(ctx, e, t, moving); ctx.Replace(ctx.Model.Get(e.Id).With(null, carried, null)); }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    { var carried = Carried(ctx.Model, e, t); var id = Placement.DeepCopy(ctx, e, t); ctx.Replace(ctx.Model.Get(id).With(null, carried, null)); return id; }

    /// <summary>The carried placement plus the grid's rotation off the spec,
    /// normalised to ±180 degrees, and the origin through
    /// <see cref="Placement2D.Point"/>. A mirror shifts the origin across the
    /// grid's length and flips each fixture's j.</summary>
    private static JsonObject Carried(IModelView m, Entity e, Placement2D t)
    {
        var c = Placement.Carry(e, t);
        // With fewer than three contour points there is no area, so only the plain carried
        // placement is returned.
        if (Slabs.Contour(e).Count < 3) return c;
        var g = Ceilings.GridOf(m, e);
        var axis = t.Dir(g.U);
        var rot = Math.Atan2(axis.Y, axis.X) * 180 / Math.PI - Ceilings.SpecOf(m, e).Rotation;
        // Folds the angle into ±180 by subtracting the nearest whole turn, so 350 becomes -10 and
        // -190 becomes 170; rounding to nine places drops float noise.
        rot = Math.Round(rot - 360 * Math.Round(rot / 360), 9);
        // A zero rotation removes the key instead of storing 0.
        if (Math.Abs(rot) > 1e-9) c["gridRotation"] = rot; else c.Remove("gridRotation");
        var o = t.Point(g.Origin);
        if (t.Mirrored)
        {
            // A mirror flips the grid's perpendicular, so the origin moves across the grid's
            // length to keep the same corner.
            o -= axis.Perp * g.L;
            // The mirror reverses the j direction, so each fixture's j is negated while its kind
            // and i stay as they are.
            c["fixtures"] = new JsonArray([.. Ceilings.Fixtures(e).Select(f => (JsonNode)new JsonObject { ["kind"] = f.kind, ["i"] = f.i, ["j"] = -f.j })]);
        }
        // The origin is written only when the ceiling already stores one.
        if (Ceilings.OriginOf(e) is not null) c["origin"] = new JsonArray((JsonNode)Math.Round(o.X, 9), (JsonNode)Math.Round(o.Y, 9));
        return c;
    }
}
