namespace Zensaren.Architecture.Balconies;

using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>
/// Adds the balcony's frame to the node properties, along with whether a wall hosts it.
/// </summary>
internal sealed class BalconyFrames : INodeProps
{
    public void Add(Entity e, IModelView m, JsonObject props)
    {
        // Non-balconies and balconies with no computable frame add nothing to props.
        if (e.Class != BalconyModule.Class || BalconyBuilder.Frame(m, e) is not { } f) return;

        props["balconyFrame"] = new JsonObject
        {
            ["at"] = new JsonArray(f.At.X, f.At.Y),
            ["u"] = new JsonArray(f.U.X, f.U.Y),
            ["v"] = new JsonArray(f.V.X, f.V.Y),
            ["hosted"] = f.Wall != null,
        };
    }
}
