/*
 * Round-trips a wall type between two separate sessions through the text that exportTypes
 * produces. It also checks that copying a wall to another storey brings its hosted door along and
 * that an unknown "keep" value is refused.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Architecture;

public class TypesExchangeTests
{
    [Fact]
    public void ExportReadImport()
    {
        // The type is made here and read back in a second session, so that it does not exist yet
        // on the reading side.
        var s = ArchitectureSession.Open();
        s.Run("createWallType", new() { ["name"] = "Block 0.2", ["layers"] = new JsonArray(new JsonObject { ["material"] = "Block", ["thickness"] = 0.2 }) });
        string text = (string)s.Ask("exportTypes", new())!["text"]!;
        Assert.Contains("Block 0.2", text);

        var t = ArchitectureSession.Open();
        var rows = (JsonArray)t.Ask("readTypes", new() { ["text"] = text })!["types"]!;
        // readTypes only lists rows; "exists" is false because session t has no type of that name
        // until importTypes runs.
        Assert.Contains(rows, r => (string)r!["name"]! == "Block 0.2" && !(bool)r["exists"]!);
        var result = t.Run("importTypes", new() { ["text"] = text })!;
        // The check is only for at least one, because the exported text may carry other types as
        // well.
        Assert.True((int)result["created"]! >= 1);
        Assert.Contains(t.Model.OfClass("IfcWallType"), x => x.Name == "Block 0.2");
        // importTypes without a "text" argument throws CommandException.
        Assert.Throws<CommandException>(() => t.Run("importTypes", new()));
    }

    [Fact]
    public void CopyToStoreys()
    {
        var s = ArchitectureSession.Open();
        // SkipWhile starts the list at the session's current storey, so storeys[0] is that storey
        // and storeys[1] is the one after it in Spatial.Storeys order; the test needs at least
        // two.
        var storeys = Spatial.Storeys(s.Model).SkipWhile(x => x.Id != s.Storey()).ToList();
        string wall = s.Run("addWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 4.0, ["y2"] = 0.0, ["storeyId"] = storeys[0].Id }).Id();
        s.Run("addDoor", new() { ["wallId"] = wall, ["along"] = 2.0 });
        // "hosted" true copies the door with its wall, so the model ends with two walls and two
        // doors.
        var made = (JsonArray)s.Run("element.copyToStoreys", new() { ["ids"] = new JsonArray(wall), ["storeyIds"] = new JsonArray(storeys[1].Id), ["hosted"] = true })!["ids"]!;
        Assert.Equal(2, s.Model.OfClass("IfcWall").Count());
        Assert.Equal(2, s.Model.OfClass("IfcDoor").Count());
        Assert.Contains(made, id => Spatial.StoreyOf(s.Model, (string)id!)?.Id == storeys[1].Id);
        Assert.Throws<CommandException>(() => s.Run("element.copyToStoreys", new() { ["ids"] = new JsonArray(wall), ["storeyIds"] = new JsonArray(storeys[1].Id), ["keep"] = "moon" }));
    }
}
