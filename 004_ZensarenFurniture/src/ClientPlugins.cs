using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Furniture;

/// A piece's frame: its plan point at its elevation plus offset, x turned by
/// its rotation, y up.
internal sealed class FurnitureFrames : IElementFrames
{
    public (Vec3, Vec3, Vec3)? AxesOf(IModelView m, Entity e)
    {
        if (e.Class != "IfcFurniture" || Args.TryPoint(e.Attrs["at"]) is not { } at)
            return null;
        // Rotation is stored in degrees; a missing rotation is taken as zero by Num.
        double a = e.Num("rotation") * Math.PI / 180;
        // The frame's second axis is UnitZ, so it stands vertical whatever the rotation.
        return (new Vec3(at.X, at.Y, Spatial.Elevation(m, e) + e.Num("offset")),
                new Vec3(Math.Cos(a), Math.Sin(a), 0), Vec3.UnitZ);
    }
}


// ── Element placement ────────────────────────────────────────────────────────

internal sealed class FurniturePlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Class == "IfcFurniture";

    // Mirroring turns the piece half about and toggles its mirror flag.
    static JsonObject Mirrored(Entity e, JsonObject attrs)
    {
        // The double modulo keeps the angle in 0 to 360 even when the stored rotation is negative,
        // e.g. -270 + 180 = -90 gives 270; rounding to 6 places drops float noise.
        attrs["rotation"] = Math.Round((((Json.Number(attrs["rotation"]) ?? 0) + 180) % 360 + 360) % 360, 6);
        // The flag is removed rather than set to false, so an unmirrored piece never stores it.
        if (e.Bool("mirror")) attrs.Remove("mirror"); else attrs["mirror"] = true;
        return attrs;
    }

    public void Transform(ICommandContext ctx, Entity e, Placement2D t,
                          IReadOnlySet<string> moving)
    {
        JsonObject attrs = Placement.Carry(e, t);
        ctx.Replace(e.With(null, t.Mirrored ? Mirrored(e, attrs) : attrs));
    }

    /// A mirrored copy is turned and flagged the same way a mirrored move is.
    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        string id = Placement.DeepCopy(ctx, e, t);
        if (t.Mirrored && ctx.Model.Get(id) is { } copy)
            ctx.Replace(copy.With(null, Mirrored(e, copy.CloneAttrs())));
        return id;
    }
}
