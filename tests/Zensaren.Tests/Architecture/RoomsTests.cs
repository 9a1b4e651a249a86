/*
 * Builds four walls along a closed 6 × 4 outline and checks how rooms are placed, renamed,
 * divided, drawn and given openings. Areas are read through FloorsTests.Qty. A second session with
 * the drafting module turns a drawn circle into a round room.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;

namespace Zensaren.Tests.Architecture;

public class RoomsTests
{
    /// <summary>Four walls round a 6 × 4 box (axes), 0.2 thick by default or so.</summary>
    static Session Box()
    {
        var s = ArchitectureSession.Open();
        s.Run("wallsAlong", new() { ["shape"] = new JsonObject { ["type"] = "polyline", ["closed"] = true, ["pts"] = ArchitectureSession.Pts([0, 0], [6, 0], [6, 4], [0, 4]) } });
        return s;
    }

    [Fact]
    public void RoomFlow()
    {
        var s = Box();
        // A room placed by a point inside the box; its net area must fall between 20 and 24, at
        // most the 24 m² of the axis rectangle.
        string room = s.Run("addRoom", new() { ["x"] = 1.5, ["y"] = 2.0, ["name"] = "Living" }).Id();
        double area = FloorsTests.Qty(s, room, "NetFloorArea");
        Assert.InRange(area, 20, 24);
        s.Run("updateRoom", new() { ["id"] = room, ["name"] = "Kitchen", ["number"] = "K1" });
        Assert.Equal("Kitchen", s.Get(room).Name);
        Assert.Equal("K1", (string)s.Get(room).Attrs["number"]!);

        string divider = s.Run("addRoomDivider", new() { ["points"] = ArchitectureSession.Pts([3, 0], [3, 4]) }).Id();
        // updateRooms recomputes the rooms and reports one updated. The divider at x = 3 leaves
        // the room with about half its area: up to 1 below half, or at most 0.01 above.
        var r = s.Run("updateRooms", new())!;
        Assert.Equal(1, (int)r["updated"]!);
        Assert.InRange(FloorsTests.Qty(s, room, "NetFloorArea"), area / 2 - 1, area / 2 + 0.01);
        s.Run("updateRoomDivider", new() { ["id"] = divider, ["points"] = ArchitectureSession.Pts([2, 0], [2, 4]) });
        // A divider only 0.001 long is refused.
        Assert.Throws<CommandException>(() => s.Run("updateRoomDivider", new() { ["id"] = divider, ["points"] = ArchitectureSession.Pts([2, 0], [2, 0.001]) }));

        string drawn = s.Run("addRoom", new() { ["points"] = ArchitectureSession.Pts([10, 0], [12, 0], [12, 3], [10, 3]) }).Id();
        // A drawn 2 × 3 rectangle gives a gross area of 6 and gets a number different from the
        // first room's.
        Assert.Equal(6, FloorsTests.Qty(s, drawn, "GrossFloorArea"), 6);
        Assert.NotEqual((string)s.Get(room).Attrs["number"]!, (string)s.Get(drawn).Attrs["number"]!);

        // A circle drawn on a plan becomes a round room.
        var d = ArchitectureSession.Open(new Zensaren.Drafting.DraftingModule());
        string plan = d.Run("view.create", new() { ["kind"] = "plan", ["storeyId"] = d.Storey(), ["name"] = "P" }).Id();
        string circle = (string)d.Run("drafting.draw", new() { ["viewId"] = plan, ["shape"] = new JsonObject { ["type"] = "circle", ["c"] = new JsonArray(0, 0), ["r"] = 2.0 } })!["ids"]![0]!;
        string round = (string)d.Run("drafting.convert", new() { ["viewId"] = plan, ["converter"] = "room", ["ids"] = new JsonArray(circle) })!["ids"]![0]!;
        // A circle of radius 2 gives π·2² = 4π.
        Assert.Equal(4 * Math.PI, FloorsTests.Qty(d, round, "GrossFloorArea"), 4);
    }

    [Fact]
    public void RoomOpenings()
    {
        var s = Box();
        string room = s.Run("addRoom", new() { ["x"] = 3.0, ["y"] = 2.0 }).Id();
        // A door on side 0 and a window on side 2 create one IfcDoor and one IfcWindow; turning
        // openings off removes both.
        s.Run("setRoomOpenings", new() { ["id"] = room, ["on"] = true, ["items"] = new JsonArray(
            new JsonObject { ["kind"] = "door", ["side"] = 0 }, new JsonObject { ["kind"] = "window", ["side"] = 2 }) });
        Assert.Equal(2, s.Model.Entities.Count(e => e.Class is "IfcDoor" or "IfcWindow"));
        Assert.Equal(2, ((JsonArray)s.Ask("roomOpenings", new() { ["id"] = room })!["items"]!).Count);
        s.Run("setRoomOpenings", new() { ["id"] = room, ["on"] = false });
        Assert.Equal(0, s.Model.Entities.Count(e => e.Class is "IfcDoor" or "IfcWindow"));
    }
}
