/*
 * Registers one view role, "roof.unfoldedCovering", that applies only to IfcRoof elements. It
 * reads the bound roof from the view's "roofUnfold" string and creates views through
 * RoofUnfold.View.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// Element view roles provided by the roof module.
/// </summary>
internal sealed class RoofViewRoles : IElementViewRoles
{
    public IEnumerable<ElementViewRole> Roles() =>
    [
        new ElementViewRole(
            "roof.unfoldedCovering",
            "Unfolded covering",
            (_, e) => e.Class == "IfcRoof",
            v => v.Str("roofUnfold"),
            (ctx, e, _) => RoofUnfold.View(ctx, e).Id)
    ];
}
