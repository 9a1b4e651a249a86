// A gate's transforms: it moves and copies with its placement carried along; a mirrored gate flips its hand and its swing
// and turns half round, so a mirrored copy does not end up lying on top of the original.
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Zensaren.Architecture;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Gates;

/// <summary>The transforms for a <c>ZensarenGate</c>: move, and mirror / copy.</summary>
internal sealed class GatePlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Class == "ZensarenGate";

    /// <summary>Flip a gate's hand, so a mirrored copy of it does not end up in front of the original.
    /// The hand (<c>left</c> becomes <c>right</c> and back), the rotation (turned by half a turn) and the <c>swing</c> (<c>out</c> becomes <c>in</c> and back) change.</summary>
    private static JsonObject Mirrored(Entity e, JsonObject attrs)
    {
        // The hand and swing are read from the entity as it was, so applying this once always
        // gives the opposite; anything not "left" becomes "left"'s opposite only when it is
        // "left", else it becomes "left".
        attrs["hand"] = e.Str("hand") == "left" ? "right" : "left";
        // The double modulo keeps the angle in [0, 360) even for negative input, e.g. -90 + 180 =
        // 90, and 270 + 180 = 450 gives 90; rounding to 6 places keeps repeated mirrors from
        // drifting.
        attrs["rotation"] = System.Math.Round((((Json.Number(attrs["rotation"]) ?? 0) + 180) % 360 + 360) % 360, 6);
        attrs["swing"] = e.Str("swing") == "out" ? "in" : "out";
        return attrs;
    }

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        var attrs = Placement.Carry(e, t);
        // The placement is carried first, then the mirror flips are applied on top of the carried
        // attributes.
        ctx.Replace(e.With(attrs: t.Mirrored ? Mirrored(e, attrs) : attrs));
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var id = Placement.DeepCopy(ctx, e, t);
        // The copy is mirrored from its own cloned attributes while hand and swing are read from
        // the source, which the copy shares.
        if (t.Mirrored && ctx.Model.Get(id) is { } copy)
            ctx.Replace(copy.With(attrs: Mirrored(e, copy.CloneAttrs())));
        return id;
    }
}
