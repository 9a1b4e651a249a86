using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>A wall is placed by its own placement; a mirror also flips its layer set, moves its
/// ZensarenWallSweeps to the other side and flips the fills of its openings.</summary>
internal sealed class WallPlacement : IElementPlacement
{
    /// <summary>
    /// Walls that carry an operation are left to another placement handler.
    /// </summary>
    public bool Handles(Entity e) => e.Class == "IfcWall" && e.Str("operation") is null;

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        // The model's current copy is used if present, since the passed entity may be stale.
        Placement.Own(ctx, ctx.Model.Get(e.Id) ?? e, t, moving);
        if (t.Mirrored)
        {
            Mirror(ctx, e.Id);
        }
    }

    /// <summary>Mirror the layer set, the sweeps and the opening fills that belong to the wall.</summary>
    static void Mirror(ICommandContext ctx, string wallId)
    {
        LayerSets.Flip(ctx, wallId);
        // The relation list is copied first because replacing entities changes the model while
        // iterating.
        foreach (var o in ctx.Model.RelatedOf(wallId, "IfcRelVoidsElement").ToList())
        {
            // A ZensarenWallSweep goes to the other side of its wall.
            if (o.Class == "ZensarenWallSweep")
            {
                var attrs = o.CloneAttrs();
                // Any side other than right, including none, becomes right.
                attrs["side"] = o.Str("side") == "right" ? "left" : "right";
                ctx.Replace(o.With(attrs: attrs));
            }
            else
            {
                var fill = Openings.FillOf(ctx.Model, o.Id);
                if (fill is not null) // a fitting's side follows the wall
                {
                    var attrs = fill.CloneAttrs();
                    // A missing flipSide is read as false, so the first mirror sets it true.
                    attrs["flipSide"] = !fill.Bool("flipSide");
                    ctx.Replace(fill.With(attrs: attrs));
                }
            }
        }
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        // The deep copy returns the new wall's id, and the mirror must act on that copy, not the
        // source.
        var wallId = Placement.DeepCopy(ctx, e, t);
        if (t.Mirrored)
        {
            Mirror(ctx, wallId); // the copy is mirrored too
        }
        return wallId;
    }
}
