/*
 * Creates a grid ceiling type, lays a 3 by 3 ceiling, and places a fixture and a diffuser layout.
 * It then reshapes the ceiling and changes its type, checking the quantities after each step.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;

namespace Zensaren.Tests.Architecture;

public class CeilingsTests
{
    [Fact]
    public void CeilingFlow()
    {
        var s = ArchitectureSession.Open();
        string type = s.Run("createCeilingType", new() { ["spec"] = new JsonObject { ["name"] = "Grid 600", ["system"] = "grid" } }).Id();
        string c = s.Run("addCeiling", new() { ["points"] = ArchitectureSession.Pts([0, 0], [3, 0], [3, 3], [0, 3]), ["typeId"] = type }).Id();
        Assert.Equal(9, FloorsTests.Qty(s, c, "GrossArea"), 6);
        // The grid system counts whole tiles on the 3 by 3 outline; after the switch to a plain
        // system the count drops to 0.
        Assert.Equal(25, FloorsTests.Qty(s, c, "WholeTiles"));
        // One pick at (0.9, 0.9) places a single fixture, which shows up as one LightPanels
        // quantity.
        var cell = s.Run("ceilingFixture", new() { ["id"] = c, ["x"] = 0.9, ["y"] = 0.9 })!;
        Assert.Equal(1, (int)cell["count"]!);
        Assert.Equal(1, FloorsTests.Qty(s, c, "LightPanels"));
        s.Run("ceilingLayout", new() { ["id"] = c, ["kind"] = "diffuser", ["every"] = 2 });
        Assert.True(FloorsTests.Qty(s, c, "AirDiffusers") > 0);

        // Doubling the outline to 6 by 3 doubles GrossArea to 18.
        s.Run("updateCeiling", new() { ["id"] = c, ["points"] = ArchitectureSession.Pts([0, 0], [6, 0], [6, 3], [0, 3]) });
        Assert.Equal(18, FloorsTests.Qty(s, c, "GrossArea"), 6);
        s.Run("updateCeilingType", new() { ["id"] = type, ["spec"] = new JsonObject { ["name"] = "Plain", ["system"] = "plain", ["thickness"] = 0.02 } });
        Assert.Equal(0.02, FloorsTests.Qty(s, c, "Width"), 6);
        Assert.Equal(0, FloorsTests.Qty(s, c, "WholeTiles"));
        // An addCeiling given only the point (50, 50) is refused.
        Assert.Throws<CommandException>(() => s.Run("addCeiling", new() { ["x"] = 50.0, ["y"] = 50.0 }));
    }
}
