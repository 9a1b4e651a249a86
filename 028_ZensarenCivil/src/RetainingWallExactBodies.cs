using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

// exact bodies for battered retaining walls, built from the wall's battered pieces
internal sealed class RetainingWallExactBodies : IIfcExactBodies
{
    /// <summary>
    /// Only battered walls of the retaining-wall class get an exact body; anything else returns
    /// null so other handlers can answer.
    /// </summary>
    public ExactBody ExactOf(IModelView model, IServices services, Entity element, Solid body)
    {
        if (element.Class != "ZensarenRetainingWall" || !BatteredWalls.Is(element)) return null;
        // Reuses the battered pieces already attached to the body when there are any and builds
        // them again only when there are none.
        return BatteredWalls.Exact(BatteredWalls.Of(body) ?? BatteredWalls.Build(element, model, services.Get<ISolidBooleans>()), body, 0.003);
    }

    // a leg part gets an exact body only when the leg carries a warp; the battered body is then kept whole
    public ExactBody ExactOfPart(IModelView model, IServices services, Entity element, string key, Solid body)
    {
        if (element.Class != "ZensarenRetainingWall" || !key.StartsWith("leg:", System.StringComparison.Ordinal)) return null;
        var b = BatteredWalls.Of(body) ?? BatteredWalls.Build(element, model, services.Get<ISolidBooleans>());
        var part = b.Parts.FirstOrDefault(p => p.Key == key);
        // An unknown key, or a leg without a warp, gives null and the part keeps its ordinary
        // body.
        if (part == null || !b.Pieces.Warps.Any(w => w.Leg == part.Leg)) return null;
        return BatteredWalls.Exact(b, body, 0.003);
    }
}
