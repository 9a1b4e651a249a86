using Zensaren.Model;
using Zensaren.Platform;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Zensaren.Wood;

/// <summary>Wood supplies the "frame" view of an open-frame wall — verb `Framed`, view type
/// `wood.frame`.</summary>
internal sealed class WoodViewRoles : IElementViewRoles
{
    /// <summary>
    /// Each call builds a new array; the role's label comes from the element's "woodFrame" string,
    /// and requests return the created frame view's Id.
    /// </summary>
    public IEnumerable<ElementViewRole> Roles() => new[]
    {
        new ElementViewRole("wood.frame", "Frame elevation", WoodModule.Framed,
            v => v.Str("woodFrame"),
            (ctx, e, _) => WoodModule.FrameView(ctx, e).Id),
    };
}
