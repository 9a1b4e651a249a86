/*
 * Exercises curtain walls: creating one with its type, assigning another type, querying cells and
 * members, and resizing. It also overrides panels, adds a door in a cell, and sets member profiles
 * and a shaped top. Unknown keys, bad sizes and bad profiles are refused with CommandException.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Architecture;

public class CurtainWallsTests
{
    [Fact]
    public void CurtainWallFlow()
    {
        var s = ArchitectureSession.Open();
        string w = s.Run("addCurtainWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 6.0, ["y2"] = 0.0, ["height"] = 3.0 }).Id();
        // A new curtain wall comes with a type linked through IfcRelDefinesByType.
        string type = s.Model.RelatingOf(w, "IfcRelDefinesByType")!.Id;
        // DeepClone gives a detached copy, since a JsonNode that already has a parent cannot be
        // added to another object.
        var spec = (JsonObject)s.Get(type).Attrs["spec"]!.DeepClone();
        string other = s.Run("createCurtainWallType", new() { ["name"] = "Wide grid", ["spec"] = spec }).Id();
        s.Run("setCurtainWallType", new() { ["ids"] = new JsonArray(w), ["typeId"] = other });
        Assert.Equal(other, s.Model.RelatingOf(w, "IfcRelDefinesByType")!.Id);

        var cells = (JsonArray)s.Ask("curtainCells", new() { ["id"] = w })!["cells"]!;
        Assert.True(cells.Count >= 4);
        // The reported length matches the 6 between the endpoints and follows the end when x2
        // moves to 9.
        Assert.Equal(6, (double)s.Ask("curtainMembers", new() { ["id"] = w })!["length"]!, 6);
        s.Run("updateCurtainWall", new() { ["id"] = w, ["x2"] = 9.0 });
        Assert.Equal(9, (double)s.Ask("curtainMembers", new() { ["id"] = w })!["length"]!, 6);
        // Moving x2 to 0.05, right next to the start, is refused.
        Assert.Throws<CommandException>(() => s.Run("updateCurtainWall", new() { ["id"] = w, ["x2"] = 0.05 }));

        string panel = s.Run("createCurtainPanelType", new() { ["name"] = "Solid", ["panel"] = new JsonObject { ["kind"] = "solid", ["thickness"] = 0.05 } }).Id();
        string key = (string)cells[0]!["key"]!;
        s.Run("setCurtainPanels", new() { ["id"] = w, ["keys"] = new JsonArray(key), ["typeId"] = panel });
        // A cell given its own panel type is flagged own.
        Assert.True((bool)((JsonArray)s.Ask("curtainCells", new() { ["id"] = w })!["cells"]!).First(c => (string)c!["key"]! == key)!["own"]!);
        s.Run("updateCurtainPanelType", new() { ["id"] = panel, ["name"] = "Solid 2" });
        Assert.Equal("Solid 2", s.Get(panel).Name);
        // An unknown cell key is refused.
        Assert.Throws<CommandException>(() => s.Run("setCurtainPanels", new() { ["id"] = w, ["keys"] = new JsonArray("nope"), ["typeId"] = panel }));

        // The door goes into the second cell, and its id comes back in ids.
        string door = ((JsonArray)s.Run("addCurtainDoor", new() { ["id"] = w, ["keys"] = new JsonArray((string)cells[1]!["key"]!) })!["ids"]!)[0]!.ToString();
        var seat = ((JsonArray)s.Ask("curtainCells", new() { ["id"] = w })!["doors"]!).Single()!;
        Assert.Equal(door, (string)seat["id"]!);
        // Placed as added, the door's seat reports no problem.
        Assert.Null((string?)seat["problem"]);
        // Unfitted, the default door is taller than its cell and is refused.
        Assert.Throws<CommandException>(() => s.Run("updateCurtainDoor", new() { ["ids"] = new JsonArray(door), ["fit"] = false }));
    }

    [Fact]
    public void CurtainDoorTypeMembersAndProfile()
    {
        var s = ArchitectureSession.Open();
        string w = s.Run("addCurtainWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 6.0, ["y2"] = 0.0, ["height"] = 3.0 }).Id();
        // A curtain door type is an IfcDoorType. Two leaves give a width of 1.8, and three leaves
        // are refused.
        string door = s.Run("createCurtainDoorType", new() { ["name"] = "Pair", ["leaves"] = 2 }).Id();
        Assert.Equal("IfcDoorType", s.Get(door).Class);
        Assert.Equal(1.8, Zensaren.Architecture.JoinerySpec.From(s.Get(door).Attrs["spec"])!.Width, 6);
        Assert.Throws<CommandException>(() => s.Run("createCurtainDoorType", new() { ["leaves"] = 3 }));

        // The first member piece gets a 0.08 by 0.2 profile and is then flagged own; an unknown
        // key such as mullion:99 is refused.
        string key = (string)((JsonArray)s.Ask("curtainMembers", new() { ["id"] = w })!["pieces"]!)[0]!["key"]!;
        s.Run("setCurtainMembers", new() { ["id"] = w, ["keys"] = new JsonArray(key), ["profile"] = new JsonObject { ["width"] = 0.08, ["depth"] = 0.2 } });
        var piece = ((JsonArray)s.Ask("curtainMembers", new() { ["id"] = w })!["pieces"]!).First(p => (string)p!["key"]! == key)!;
        Assert.True((bool)piece["own"]!);
        Assert.Throws<CommandException>(() => s.Run("setCurtainMembers", new() { ["id"] = w, ["keys"] = new JsonArray("mullion:99") }));

        // A top profile peaking at 4 raises the reported height to 4; points that run backwards
        // along the wall are refused.
        s.Run("setCurtainWallProfile", new() { ["ids"] = new JsonArray(w), ["top"] = ArchitectureSession.Pts([0, 3], [3, 4], [6, 3]) });
        Assert.Equal(4, (double)s.Ask("curtainMembers", new() { ["id"] = w })!["height"]!, 6);
        Assert.Throws<CommandException>(() => s.Run("setCurtainWallProfile", new() { ["ids"] = new JsonArray(w), ["top"] = ArchitectureSession.Pts([4, 3], [1, 4]) }));
        // Omitting top removes topProfile.
        s.Run("setCurtainWallProfile", new() { ["ids"] = new JsonArray(w) });
        Assert.Null(s.Get(w).Attrs["topProfile"]);
    }
}
