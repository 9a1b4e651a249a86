/*
 * Drives the balcony commands through a session. A balcony placed beside a wall is attached to it,
 * widened, saved as a named style, renamed, stacked to the storey above, and then its style is
 * deleted. Invalid input is raised as CommandException.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Architecture.ArchitectureSession;

namespace Zensaren.Tests.Architecture;

public class BalconiesTests
{
    /// <summary>
    /// Reads a quantity by set and name; First throws if the element has no such quantity.
    /// </summary>
    static double Q(Session s, string id, string set, string name) =>
        s.Quantities(id).Where(q => q.Name == set).SelectMany(q => q.Quantities).First(q => q.Name == name).Value;

    [Fact]
    public void ABalconyHangsOnItsWallIsWidenedStyledAndStacked()
    {
        var s = Open();
        var w = s.Run("addWall", new JsonObject { ["storeyId"] = s.Storey(), ["x1"] = 0, ["y1"] = 0, ["x2"] = 8, ["y2"] = 0 }).Id();
        // The point (4, -0.5) lies half a metre off the wall from (0, 0) to (8, 0), and the
        // balcony records that wall in wallId.
        var b = s.Run("addBalcony", new JsonObject { ["storeyId"] = s.Storey(), ["x"] = 4, ["y"] = -0.5 }).Id();
        Assert.Equal(w, s.Get(b).Str("wallId"));
        // A new balcony starts 3 wide.
        Assert.Equal(3, Q(s, b, "Qto_SlabBaseQuantities", "Width"));

        s.Run("updateBalcony", new JsonObject { ["id"] = b, ["attrs"] = new JsonObject { ["width"] = 4 } });
        Assert.Equal(4, Q(s, b, "Qto_SlabBaseQuantities", "Width"));
        Assert.Equal(4, (double)s.Ask("balconyPreview", new JsonObject { ["id"] = b })!["attrs"]!["width"]!);

        var style = (string)s.Run("saveBalconyStyle", new JsonObject { ["id"] = b, ["name"] = "Wide" })!["styleId"]!;
        Assert.Equal("Wide", s.Get(style).Name);
        Assert.Equal(style, s.Model.RelatingOf(b, "IfcRelDefinesByType")?.Id);
        // A name of only whitespace is refused.
        Assert.Throws<CommandException>(() => s.Run("saveBalconyStyle", new JsonObject { ["id"] = b, ["name"] = " " }));
        s.Run("renameBalconyStyle", new JsonObject { ["styleId"] = style, ["name"] = "Wider" });
        Assert.Equal("Wider", s.Get(style).Name);

        // Stacking returns one copy per id, placed on the storey above the ground floor.
        var copies = s.Run("stackBalcony", new JsonObject { ["ids"] = new JsonArray(b) })!["ids"]!.AsArray();
        Assert.Single(copies);
        Assert.Equal("First floor", Spatial.StoreyOf(s.Model, (string)copies[0]!)!.Name);
        s.Run("deleteBalconyStyle", new JsonObject { ["styleId"] = style });
        Assert.Null(s.Model.Get(style));
        // A balcony given by two points only 0.1 apart is refused.
        Assert.Throws<CommandException>(() => s.Run("addBalcony", new JsonObject { ["x1"] = 0, ["y1"] = -3, ["x2"] = 0.1, ["y2"] = -3 }));
    }
}
