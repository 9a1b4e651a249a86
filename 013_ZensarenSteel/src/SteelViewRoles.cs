using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Steel;

/// <summary>
/// The steelwork's two sheets for a hall: the frame elevation and the anchor plan.
/// </summary>
internal sealed class SteelViewRoles : IElementViewRoles
{
    /// <summary>
    /// A hall matches directly, and so does any member that belongs to a hall, so both sheets are
    /// offered from a member as well.
    /// </summary>
    private static bool OfHall(IModelView m, Entity e) => e.Class == "ZensarenSteelHall" || Halls.HallOfMember(m, e.Id) != null;

    public IEnumerable<ElementViewRole> Roles() =>
    [
        new ElementViewRole("steel.frame", "Frame elevation", OfHall,
            v => v.Str("steelFrame"),
            (ctx, e, a) => SteelDrawings.FrameView(ctx, e.Id, (int?)Json.Number(a["frame"]))),
        new ElementViewRole("steel.anchorPlan", "Anchor plan", OfHall,
            v => v.Str("steelAnchors"),
            (ctx, e, _) => SteelDrawings.AnchorPlan(ctx, e.Id)),
    ];
}
