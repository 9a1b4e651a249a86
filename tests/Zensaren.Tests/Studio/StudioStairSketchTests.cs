/*
 * Tests that drive a studio session: commands go through Run, queries through Ask, and each test
 * then checks the model. The first test takes a stair sketch through its whole life: open, draw
 * two boundaries, check, flip, finish, re-open and cancel. The second builds a wall from a drawn
 * profile and places a primitive box. The third renames a part, places it, and turns its corners
 * into a sketch. Line draws into a view and returns the new id, and Volume totals an element's
 * solids, so both results can be checked.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Drafting;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Studio.StudioSession;

namespace Zensaren.Tests.Studio;

/// <summary>A stair drawn by sketch, and the studio's wall strip, placing and part jobs, through the session.</summary>
public class StudioStairSketchTests
{
    /// <summary>
    /// Builds a drafting.draw request for one line from (x0,y0) to (x1,y1) in the given view and
    /// returns the first id in the result's "ids".
    /// </summary>
    static string Line(Session s, string view, double x0, double y0, double x1, double y1, string? role = null)
    {
        var a = new JsonObject { ["viewId"] = view, ["shape"] = new JsonObject { ["type"] = "line", ["a"] = P(x0, y0), ["b"] = P(x1, y1) } };
        // The role key is set only when a role is given, so plain lines carry no role at all.
        if (role is not null) a["role"] = role;
        return s.Run("drafting.draw", a)!["ids"]![0]!.Id();
    }

    /// <summary>
    /// Adds Measure.Volume over every geometry part's solid; for the 4 × 0.2 × 3 wall below this
    /// gives 2.4.
    /// </summary>
    static double Volume(Session s, string id) => s.Geometry(id)!.Parts.Sum(p => Measure.Volume(p.Solid));

    [Fact]
    public void AStairIsSketchedCheckedFlippedFinishedAndReEdited()
    {
        // The manifest lists core besides the three modules, so all four names are enabled.
        var s = new Session(ModuleCatalog.Create([new ArchitectureModule(), new DraftingModule(), new Zensaren.Studio.StudioModule()]),
            new ProductManifest("test", "Test", ["core", "architecture", "drafting", "studio"]));
        s.New();
        // Opened with no id, the sketch starts blank, which is why its ids list is empty.
        var opened = s.Run("editStairSketch", new JsonObject())!;
        var view = (string)opened["viewId"]!;
        Assert.Empty((JsonArray)opened["ids"]!);
        // Two parallel boundary lines, 5 long and 1 apart, give the check something to pass.
        Line(s, view, 0, 0, 5, 0, "boundary");
        Line(s, view, 0, 1, 5, 1, "boundary");
        var check = s.Ask("stairSketchCheck", new JsonObject { ["viewId"] = view })!;
        Assert.True((bool)check["ok"]!, check.ToJsonString());
        s.Run("flipStairSketch", new JsonObject { ["viewId"] = view });
        Assert.True(s.Model.Get(view)!.Bool("stairSketchFlip"));
        // Finishing removes the sketch view and returns an IfcStair that keeps both boundaries and
        // the flip.
        var stair = s.Run("finishStairSketch", new JsonObject { ["viewId"] = view }).Id();
        Assert.Null(s.Model.Get(view));
        Assert.Equal("IfcStair", s.Model.Get(stair)!.Class);
        var sketch = s.Ask("architecture.stairSketch", new JsonObject { ["id"] = stair })!;
        Assert.Equal(2, ((JsonArray)sketch["boundary"]!).Count);
        Assert.True((bool)sketch["flip"]!);
        // Re-opened, the stair's own lines are drawn again and the stair stands down; cancelling leaves it.
        var again = s.Run("editStairSketch", new JsonObject { ["id"] = stair })!;
        view = (string)again["viewId"]!;
        // At least the two boundaries come back; other lines may be drawn as well.
        Assert.True(((JsonArray)again["ids"]!).Count >= 2);
        Assert.True(s.Model.Get(view)!.Bool("stairSketchFlip"));
        s.Run("cancelStairSketch", new JsonObject { ["viewId"] = view });
        Assert.Null(s.Model.Get(view));
        Assert.NotNull(s.Model.Get(stair)!.Attrs["sketch"]);
    }

    [Fact]
    public void AWallStripIsDrawnAndASolidPlaced()
    {
        var s = Open();
        var plan = Plan(s);
        // The wall's volume is its 4 m length times 0.2 thickness times 3 height, compared to six
        // places.
        var wall = s.Run("wall", new JsonObject { ["profileId"] = Line(s, plan, 0, 0, 4, 0), ["thickness"] = 0.2, ["height"] = 3 }).Id();
        Assert.Equal(4 * 0.2 * 3, Volume(s, wall), 6);
        var box = s.Run("primitive", new JsonObject { ["shape"] = "box", ["at"] = new JsonArray(0, 0, 1) }).Id();
        // Only x and y are given, and the expected at of (5, 6, 1) shows the box keeps its earlier
        // z.
        s.Run("place", new JsonObject { ["id"] = box, ["at"] = new JsonArray(5, 6), ["rotation"] = 90 });
        var e = s.Model.Get(box)!;
        Assert.Equal([5.0, 6.0, 1.0], ((JsonArray)e.Attrs["at"]!).Select(x => (double)x!));
        Assert.Equal(90, e.Num("rotation"), 9);
        // A solid drawn from a sketch moves with its sketch.
        Assert.Throws<CommandException>(() => s.Run("place", new JsonObject { ["id"] = wall, ["at"] = new JsonArray(1, 1) }));
    }

    [Fact]
    public void APartIsRenamedAndItsCornersBecomeASketch()
    {
        var s = Open();
        // One length parameter H (default 2) drives one body: a unit square on xy extruded by H,
        // so 1 × 1 × 2 = 2.
        var def = new JsonObject
        {
            ["params"] = new JsonArray(new JsonObject { ["key"] = "H", ["kind"] = "length", ["default"] = 2 }),
            ["bodies"] = new JsonArray(new JsonObject { ["plane"] = "xy", ["points"] = new JsonArray(P(0, 0), P(1, 0), P(1, 1), P(0, 1)), ["depth"] = "H" }),
        };
        var part = s.Run("createPart", new JsonObject { ["name"] = "Block", ["def"] = def }).Id();
        // The stored name comes out trimmed to "Brick".
        s.Run("updatePart", new JsonObject { ["id"] = part, ["name"] = " Brick " });
        Assert.Equal("Brick", s.Model.Get(part)!.Name);
        var placed = s.Run("placePart", new JsonObject { ["typeId"] = part, ["at"] = P(0, 0) }).Id();
        Assert.Equal(2, Volume(s, placed), 6);
        // Constraining gives exactly one sketch, and the placed part keeps its volume of 2.
        var sketches = (JsonArray)s.Run("constrainPart", new JsonObject { ["id"] = part })!["sketches"]!;
        Assert.Single(sketches);
        Assert.Equal(2, Volume(s, placed), 6);
        // A second constrain of the same part is refused.
        Assert.Throws<CommandException>(() => s.Run("constrainPart", new JsonObject { ["id"] = part }));
    }
}
