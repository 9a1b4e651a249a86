/*
 * Reads ground elevation at a plan point from whichever terrain lies under it, or null where none
 * does.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

internal sealed class Ground : Zensaren.Platform.IGround
{
    public double? ElevationAt(IModelView model, double x, double y)
    {
        var terrain = Terrains.Under(model, new Vec2(x, y));
        return terrain is null ? null : Terrains.Of(terrain).ElevationAt(x, y);
    }
}
