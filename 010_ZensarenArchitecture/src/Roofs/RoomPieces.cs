using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// Room, cut by a line. Every piece but the first gets a fresh number on its
/// storey. Rooms bounded by their walls are not cut.
/// </summary>
internal sealed class RoomPieces : IOutlinePieces
{
    public bool Handles(Entity e) =>
        e.Class == "IfcSpace" && e.Attrs["contour"] is JsonArray;

    public string What(Entity e) => "A room";

    public string? Refuse(IModelView m, Entity e, bool split) =>
        !e.Bool("auto")
            ? null
            : $"„{e.Name}” is bounded by its walls: place a room separation line across it instead.";

    public void Piece(ICommandContext ctx, Entity e, JsonObject attrs,
        IReadOnlyList<Vec2> corners, double[] rises, bool first, Func<Vec2, bool> on)
    {
        // The first piece keeps the old number; later pieces get a new one only when the room has
        // a storey, otherwise they keep the copied number.
        if (!first && Spatial.StoreyOf(ctx.Model, e.Id) is { } st)
            attrs["number"] = Rooms.NextNumber(ctx.Model, st.Id);
    }
}
