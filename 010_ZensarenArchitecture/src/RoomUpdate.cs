using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
///     Passes every change to a room on to the room rename handling.
/// </summary>
internal sealed class RoomUpdate : IElementUpdate
{
    /// <summary>
    /// Only rooms go on to the rename handling; other classes are ignored here.
    /// </summary>
    public void Updated(ICommandContext ctx, Entity before, Entity after)
    {
        if (after.Class == "IfcSpace")
        {
            Rooms.Renamed(ctx, before, after);
        }
    }
}
