using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
///     The room a piece stands in, the rooms on either side of a door or window, and the
///     finish fields a room shows.
/// </summary>
public static class RoomScopes
{
    /// <summary>
    ///     How far past a wall's face the point on each side of an opening lies.
    /// </summary>
    private const double Past = 0.25;

    public static void Register()
    {
        ParamScopes.Add("room", Room);
        // fromRoom and toRoom give null for anything that is not a door or window hosted in a wall
        // on a storey.
        ParamScopes.Add("fromRoom", (m, e) => Sides(m, e) is var (storey, near, far)
            ? At(m, storey, near)
            : null);
        ParamScopes.Add("toRoom", (m, e) => Sides(m, e) is var (storey, _, far)
            ? At(m, storey, far)
            : null);
        DerivedFields.Add("IfcSpace", new DerivedField("finish.name", "Finish",
            (m, r) => FinishType(m, r)?.Name));
        DerivedFields.Add("IfcSpace", new DerivedField("finish.floor", "Finish: floor",
            (m, r) => Face(m, r, "floor")));
        DerivedFields.Add("IfcSpace", new DerivedField("finish.walls", "Finish: walls",
            (m, r) => Face(m, r, "walls")));
        DerivedFields.Add("IfcSpace", new DerivedField("finish.ceiling", "Finish: ceiling",
            (m, r) => Face(m, r, "ceiling")));
        DerivedFields.Add("IfcSpace", new DerivedField("finishFloor", "Floor finish",
            (m, r) => Face(m, r, "floor")));
    }

    /// <summary>The room's finish type, or none - the word every derived field and scope this
    /// block registers for a finished room is judged from.</summary>
    public static Entity? FinishType(IModelView m, Entity room)
    {
        // The id must resolve to a ZensarenRoomFinishType entity; an id pointing at any other class
        // counts as no finish.
        return room.Str("finishType") is { } id && m.Get(id) is { Class: "ZensarenRoomFinishType" } f
            ? f
            : null;
    }

    /// <summary>The material of a face's exposed layer - the first of the floor's, the last of
    /// the walls' or ceiling's - or none.</summary>
    public static string? Face(IModelView m, Entity room, string part)
    {
        // Any part other than "floor" or "walls" reads the ceiling layers. An empty layer list
        // gives null.
        return FinishType(m, room) is { } type && RoomFinishes.SpecOf(m, type) is { } spec
            ? (part == "floor" ? spec.Floor : part == "walls" ? spec.Walls : spec.Ceiling)
                is { Count: > 0 } layers
                ? part == "floor" ? layers[0].Material : layers[^1].Material
                : null
            : null;
    }

    public static Entity? Room(IModelView m, Entity e)
    {
        // A room stands in no room.
        if (e.Class == "IfcSpace")
        {
            return null;
        }

        // A door or window lies in the room on its far side, else in the one on its near side.
        if (Sides(m, e) is var (storey, near, far))
        {
            // The far side wins, so a door between two rooms belongs to the room it opens into.
            // The near side is used only when no room holds the far point.
            return At(m, storey, far) ?? At(m, storey, near);
        }

        // Pieces other than doors and windows need both a point and a storey scope, else null.
        return PointOf(e) is { } point && ParamScopes.Of(m, e, "storey") is { } at
            ? At(m, at, point)
            : null;
    }

    /// <summary>The room, among those on storey <paramref name="storey"/>, whose polygon holds
    /// point <paramref name="p"/>.</summary>
    public static Entity? At(IModelView m, Entity storey, Vec2 p)
    {
        // Rooms without a stored outline are skipped. Where outlines overlap, the first room in
        // relation order wins.
        return m.RelatedOf(storey.Id, "IfcRelContainedInSpatialStructure")
            .Where(r => r.Class == "IfcSpace")
            .FirstOrDefault(r => Rooms.Stored(r) is { } o && o.Holds(p));
    }

    /// <summary>
    ///     The storey a door or window's two sides lie on, and a point just past each side's
    ///     face - the shared core of every scope that reads what's on either side of it.
    /// </summary>
    private static (Entity Storey, Vec2 Near, Vec2 Far)? Sides(IModelView m, Entity fill)
    {
        Entity? opening = fill.Class is "IfcDoor" or "IfcWindow" ? Openings.OpeningOf(m, fill.Id) : null;
        if (opening is null || Openings.WallOf(m, opening.Id) is not { Class: "IfcWall" } wall ||
            Spatial.StoreyOf(m, wall.Id) is not { } storey)
        {
            return null;
        }

        Openings.Placed placed = Openings.Place(m, opening);
        Openings.WallFrame frame = Openings.FrameOf(m, wall, placed.Along);
        Vec2 Across(double y) => frame.Start + (frame.Dir * placed.Along) + (frame.Left * y);

        // flipSide swaps which side counts as near and which as far.
        int flip = fill.Bool("flipSide") ? -1 : 1;
        // Half the wall's depth plus Past puts each point just clear of the face. For example,
        // with YMin -0.1, YMax 0.1 and Centre 0, across is 0.35, giving near -0.35 and far +0.35
        // along Left.
        double across = (frame.YMax - frame.YMin) / 2 + Past;
        return (storey, Across(frame.Centre - (flip * across)), Across(frame.Centre + (flip * across)));
    }

    /// <summary>
    ///     The point a piece stands at: the middle of its start and end, its at point, or its
    ///     x and y.
    /// </summary>
    private static Vec2? PointOf(Entity e)
    {
        // The midpoint of a start/end pair.
        if (e.Attrs["start"] is { } start
            && e.Attrs["end"] is { } end
            && PointFrom(start) is { } from
            && PointFrom(end) is { } to)
        {
            // Start and end take precedence over "at", which takes precedence over x and y. For
            // example, start [0, 0] and end [4, 2] give (2, 1).
            return (from + to) * 0.5;
        }

        if (PointFrom(e.Attrs["at"]) is { } at)
        {
            return at;
        }

        return e.Attrs["x"].Number() is { } x && e.Attrs["y"].Number() is { } y ? new Vec2(x, y) : null;
    }

    /// <summary>A point saved as an [x, y] array, or none.</summary>
    internal static Vec2? PointFrom(System.Text.Json.Nodes.JsonNode? n)
    {
        // Only the first two entries are read; an array with fewer than two gives null.
        return n is System.Text.Json.Nodes.JsonArray { Count: >= 2 } a
                && a[0].Number() is { } x
                && a[1].Number() is { } y
            ? new Vec2(x, y)
            : null;
    }
}
