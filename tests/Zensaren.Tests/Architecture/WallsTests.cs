/*
 * Drives the wall commands of an ArchitectureSession and checks the results through the Walls,
 * LayerSets and Openings helpers. The tests cover wall types built from material layers, joins,
 * tops, trimming and extending, openings kept in place through trims, walls drawn along a shape or
 * built from solid bodies, and sweeps inherited from a type. Each test opens its own session, and
 * walls are given as endpoint pairs by Line. Undo is used to step back before trying another
 * command on the same walls, and refused input shows up as CommandException. JsonAlso adds keys to
 * a payload inline.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Architecture;

public class WallsTests
{
    /// <summary>
    /// Builds the endpoint keys that the wall commands read. Callers add typeId, height, join and
    /// other keys to the same object.
    /// </summary>
    static JsonObject Line(double x1, double y1, double x2, double y2) => new() { ["x1"] = x1, ["y1"] = y1, ["x2"] = x2, ["y2"] = y2 };

    [Fact]
    public void WallFlow()
    {
        var s = ArchitectureSession.Open();
        string type = s.Run("createWallType", new() { ["name"] = "Brick 0.3", ["layers"] = new JsonArray(new JsonObject { ["material"] = "Brick", ["thickness"] = 0.3 }) }).Id();
        // The first wall gets the 0.3 brick type and a 2.8 height; the second wall is given
        // neither.
        var a = Line(0, 0, 5, 0); a["typeId"] = type; a["height"] = 2.8;
        string w1 = s.Run("addWall", a).Id();
        string w2 = s.Run("addWall", Line(5, 0, 5, 4)).Id();
        // The wallTop query reports the 2.8 height given when the wall was added.
        Assert.Equal(2.8, (double)s.Ask("wallTop", new() { ["id"] = w1 })!["height"]!, 6);
        Assert.NotEmpty(s.Quantities(w1));

        // Sending only x1 moves the start point's X to −1.
        s.Run("updateWall", new() { ["id"] = w1, ["x1"] = -1.0 });
        Assert.Equal(-1, Walls.Start(s.Get(w1)).X, 6);
        s.Run("setWallThickness", new() { ["ids"] = new JsonArray(w2), ["thickness"] = 0.2 });
        // setWallThickness takes a list of ids. The layers of w2's type then sum to 0.2.
        Assert.Equal(0.2, LayerSets.LayersOf(s.Model, Walls.TypeOf(s.Model, w2)!.Id).Sum(l => l.Thickness), 6);
        s.Run("flipWall", new() { ["ids"] = new JsonArray(w1) });
        var j = s.Run("joinWalls", new() { ["a"] = w1, ["b"] = w2, ["style"] = "butt" })!;
        Assert.Equal("butt", (string)j["style"]!);
        // restyleJoins reports how many corners it changed, and the butt join just made between w1
        // and w2 gives at least one.
        Assert.True((int)s.Run("restyleJoins", new() { ["ids"] = new JsonArray(w1, w2), ["style"] = "mitre" })!["corners"]! > 0);
        // Undo reverts the mitre restyle.
        s.Undo();
        s.Run("setWallTop", new() { ["ids"] = new JsonArray(w2), ["top"] = "unconnected", ["height"] = 2.0 });
        // With an unconnected top, the height given here is what wallTop reports.
        Assert.Equal(2.0, (double)s.Ask("wallTop", new() { ["id"] = w2 })!["height"]!, 6);
        var lines = (JsonArray)s.Ask("wallLines", new() { ["id"] = w2 })!["walls"]!;
        // wallLines returns two entries for w2, one of them w2's own.
        Assert.Equal(2, lines.Count);
        // faces holds the two face offsets of the wall, and their difference is the 0.2 thickness
        // set earlier.
        Assert.Equal(0.2, (double)lines.Single(l => (string)l!["id"]! == w2)!["faces"]![1]! - (double)lines.Single(l => (string)l!["id"]! == w2)!["faces"]![0]!, 6);
        s.Run("attachToRoof", new() { ["ids"] = new JsonArray(w1) });
        // attachToRoof records attach under roofTop, and detachFromRoof below sets it to none.
        Assert.Equal("attach", (string)s.Get(w1).Attrs["roofTop"]!);
        s.Run("detachFromRoof", new() { ["ids"] = new JsonArray(w1) });
        Assert.Equal("none", (string)s.Get(w1).Attrs["roofTop"]!);
    }

    [Fact]
    public void CornersTrimAndExtend()
    {
        var s = ArchitectureSession.Open();
        // Both walls are added with join false, and they do not touch: w1 ends at (4, 0) and w2
        // starts at (6, 2).
        string w1 = s.Run("addWall", Line(0, 0, 4, 0).Also("join", false)).Id();
        string w2 = s.Run("addWall", Line(6, 2, 6, 6).Also("join", false)).Id();
        // A 1 m fillet between the two walls leaves three or more IfcWall entities in the model.
        s.Run("filletWalls", new() { ["a"] = w1, ["b"] = w2, ["radius"] = 1.0 });
        Assert.True(s.Model.Entities.Count(e => e.Class == "IfcWall") >= 3);
        s.Undo();
        // The chamfer is only checked to run, then undone like the fillet.
        s.Run("chamferWalls", new() { ["a"] = w1, ["b"] = w2, ["distance"] = 1.0 });
        s.Undo();
        // w3 crosses w1 at x 2, running from y −2 to 2.
        string w3 = s.Run("addWall", Line(2, -2, 2, 2).Also("join", false)).Id();
        s.Run("addWindow", new() { ["wallId"] = w3, ["along"] = 3.0, ["sill"] = 0.2, ["width"] = 1.2, ["height"] = 1.0 });
        // Picking at y −1.5 cuts away the run south of w1, so the wall now runs from y 0 to 2. The
        // window, 3 along from y −2, sits at y 1, which is 1 from the new start.
        s.Run("trimWall", new() { ["id"] = w3, ["at"] = new JsonArray(2, -1.5) });
        Assert.Equal(0, Math.Min(Walls.Start(s.Get(w3)).Y, Walls.End(s.Get(w3)).Y), 1);
        // The window stays where it stood, 1 m along the trimmed wall.
        Assert.Equal(1, Openings.PlacedOn(s.Model, w3).Single().Along, 6);
        s.Run("extendWall", new() { ["id"] = w1, ["at"] = new JsonArray(3.5, 0) });
        // Picked at (3.5, 0), w1 is stretched to meet w2 at x 6.
        Assert.Equal(6, Walls.End(s.Get(w1)).X, 1);
    }

    [Fact]
    public void AMiddleTrimHandsTheFarOpeningsToTheFarWall()
    {
        var s = ArchitectureSession.Open();
        string w = s.Run("addWall", Line(0, 0, 10, 0).Also("join", false).Also("height", 3.0).Also("top", "unconnected")).Id();
        s.Run("addWall", Line(3, -2, 3, 2).Also("join", false));
        s.Run("addWall", Line(6, -2, 6, 2).Also("join", false));
        string window = s.Run("addWindow", new() { ["wallId"] = w, ["along"] = 8.0 }).Id();
        // Picking at 4.5, between the cross walls at 3 and 6, takes out that middle run and leaves
        // two walls, listed in ids. The second entry is the far one.
        var ids = (JsonArray)s.Run("trimWall", new() { ["id"] = w, ["at"] = new JsonArray(4.5, 0) })!["ids"]!;
        // The window stays where it stood, 2 m along the far wall from 6 to 10.
        Assert.Empty(Openings.PlacedOn(s.Model, w));
        var placed = Assert.Single(Openings.PlacedOn(s.Model, (string)ids[1]!));
        // The same opening entity moves to the far wall, and 8 − 6 = 2 gives its new position
        // along that wall.
        Assert.Equal(Openings.OpeningOf(s.Model, window)!.Id, placed.Opening.Id);
        Assert.Equal(2, placed.Along, 6);
    }

    [Fact]
    public void AnEndTrimRefusesAnOpeningInTheRunItCutsAway()
    {
        var s = ArchitectureSession.Open();
        string w = s.Run("addWall", Line(0, 0, 10, 0).Also("join", false).Also("height", 3.0).Also("top", "unconnected")).Id();
        s.Run("addWall", Line(3, -2, 3, 2).Also("join", false));
        s.Run("addWall", Line(7, -2, 7, 2).Also("join", false));
        s.Run("addWindow", new() { ["wallId"] = w, ["along"] = 8.5 });
        // The window would be left 1.5 m past the end of a 7 m wall.
        Assert.Throws<CommandException>(() => s.Run("trimWall", new() { ["id"] = w, ["at"] = new JsonArray(9.5, 0) }));
        // After the refusal the wall still ends at 10 and the window still sits at 8.5, so the
        // failed trim changed nothing.
        Assert.Equal(10, Walls.End(s.Get(w)).X, 6);
        Assert.Equal(8.5, Openings.PlacedOn(s.Model, w).Single().Along, 6);
    }

    [Fact]
    public void WallsAlongClosedShape()
    {
        var s = ArchitectureSession.Open();
        var r = s.Run("wallsAlong", new() { ["shape"] = new JsonObject { ["type"] = "polyline", ["closed"] = true, ["pts"] = ArchitectureSession.Pts([0, 0], [4, 0], [4, 3], [0, 3]) } })!;
        // The closed four-point outline yields four walls, the closing edge from (0, 3) back to
        // (0, 0) included.
        Assert.Equal(4, s.Model.Entities.Count(e => e.Class == "IfcWall"));
    }

    [Fact]
    public void WallRulesRefuse()
    {
        var s = ArchitectureSession.Open();
        // A wall whose two ends coincide is refused.
        Assert.Throws<CommandException>(() => s.Run("addWall", Line(1, 1, 1, 1)));
        string w = s.Run("addWall", Line(0, 0, 3, 0)).Id();
        // A negative height is refused.
        Assert.Throws<CommandException>(() => s.Run("updateWall", new() { ["id"] = w, ["height"] = -1.0 }));
        // restyleJoins without a style is refused.
        Assert.Throws<CommandException>(() => s.Run("restyleJoins", new() { ["ids"] = new JsonArray(w) }));
        // An unknown detach mode is refused.
        Assert.Throws<CommandException>(() => s.Run("detachFromRoof", new() { ["ids"] = new JsonArray(w), ["mode"] = "sky" }));
    }

    [Fact]
    public void WallTypesAndShape()
    {
        var s = ArchitectureSession.Open();
        // Two leaves of 0.1 and 0.15 make a 0.25 type.
        string type = s.Run("createWallType", new() { ["name"] = "Two leaves", ["layers"] = new JsonArray(
            new JsonObject { ["material"] = "Brick", ["thickness"] = 0.1 }, new JsonObject { ["material"] = "Block", ["thickness"] = 0.15 }) }).Id();
        string w = s.Run("addWall", Line(0, 0, 6, 0).Also("storeyId", s.Storey())).Id();
        s.Run("setWallType", new() { ["ids"] = new JsonArray(w), ["typeId"] = type });
        Assert.Equal(type, Walls.TypeOf(s.Model, w)!.Id);
        // updateWallType replaces the whole layer list: the sum becomes 0.3, not 0.25 + 0.3.
        s.Run("updateWallType", new() { ["id"] = type, ["layers"] = new JsonArray(new JsonObject { ["material"] = "Brick", ["thickness"] = 0.3 }) });
        Assert.Equal(0.3, LayerSets.LayersOf(s.Model, type).Sum(l => l.Thickness), 6);
        s.Run("setWallTypeTop", new() { ["id"] = type, ["top"] = "unconnected", ["height"] = 2.5 });
        Assert.Equal("unconnected", s.Get(type).Str(WallTop.TypeTopKey));
        // A type top of roof is refused, although unconnected was accepted.
        Assert.Throws<CommandException>(() => s.Run("setWallTypeTop", new() { ["id"] = type, ["top"] = "roof" }));
        s.Run("setWallReference", new() { ["ids"] = new JsonArray(w), ["kind"] = "exteriorFace" });
        // The reference kind is stored under WallReference.Key, and its JSON mentions exterior.
        Assert.Contains("exterior", s.Get(w).Attrs[WallReference.Key]!.ToJsonString());

        // The top profile is given as points at 0, 3 and 6 along the 6 m wall. A profile running
        // backwards, from 3 to 1, is refused below.
        s.Run("setWallProfile", new() { ["ids"] = new JsonArray(w), ["top"] = ArchitectureSession.Pts([0, 3], [3, 4], [6, 3]) });
        Assert.NotNull(s.Get(w).Attrs["topProfile"]);
        Assert.Throws<CommandException>(() => s.Run("setWallProfile", new() { ["ids"] = new JsonArray(w), ["top"] = ArchitectureSession.Pts([3, 3], [1, 4]) }));

        var sweep = s.Run("addWallSweep", new() { ["wallId"] = w, ["height"] = 0.3 })!;
        // The new sweep's Length quantity exceeds 5 on the 6 m wall.
        Assert.True(FloorsTests.Qty(s, (string)sweep["id"]!, "Length") > 5);
    }

    /// <summary>
    /// Builds a closed box body from eight corners, the bottom four at z 0 and the top four at h.
    /// It has twelve triangles, two per face, given as index triples into those corners.
    /// </summary>
    static JsonObject Box(double x0, double y0, double x1, double y1, double h) => new()
    {
        ["positions"] = new JsonArray(x0, y0, 0, x1, y0, 0, x1, y1, 0, x0, y1, 0, x0, y0, h, x1, y0, h, x1, y1, h, x0, y1, h),
        ["indices"] = new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7),
    };

    [Fact]
    public void WallFromSolids()
    {
        var s = ArchitectureSession.Open();
        // Creates a 4 m long, 2.5 m high solid on the current storey, spanning y0 to y1.
        string Solid(string name, double y0, double y1) =>
            s.Run("element.createBody", new() { ["name"] = name, ["storeyId"] = s.Storey(), ["body"] = Box(0, y0, 4, y1, 2.5) }).Id();
        // The two solids stack along y, 0 to 0.1 and 0.1 to 0.3, like two layers of one wall.
        var ids = new JsonArray(Solid("Brick", 0, 0.1), Solid("Concrete", 0.1, 0.3));
        // As a query, wallFromSolids only plans the wall and creates no IfcWall. Each call gets a
        // deep copy because a JsonNode can have only one parent and ids is used again.
        var plan = (JsonObject)((JsonArray)s.Ask("wallFromSolids", new() { ["ids"] = ids.DeepClone() })!["walls"]!)[0]!;
        Assert.Equal(4, (double)plan["length"]!, 3);
        // The thickness is the combined y extent, 0 to 0.3, and there is one layer per solid.
        Assert.Equal(0.3, (double)plan["thickness"]!, 3);
        Assert.Equal(2, ((JsonArray)plan["layers"]!).Count);
        Assert.Empty(s.Model.OfClass("IfcWall"));

        var made = (JsonArray)s.Run("wallFromSolids", new() { ["ids"] = ids.DeepClone() })!["made"]!;
        string wall = (string)made.Single()!["id"]!;
        Assert.Equal(0.3, LayerSets.LayersOf(s.Model, Walls.TypeOf(s.Model, wall)!.Id).Sum(l => l.Thickness), 6);
        Assert.Equal(4, Walls.End(s.Get(wall)).X - Walls.Start(s.Get(wall)).X, 3);
        // showOriginalSolids reports both source solids shown, and a second call is refused.
        Assert.Equal(2, (int)s.Run("showOriginalSolids", new() { ["id"] = wall })!["shown"]!);
        Assert.Throws<CommandException>(() => s.Run("showOriginalSolids", new() { ["id"] = wall }));
        // An unknown originals mode is refused.
        Assert.Throws<CommandException>(() => s.Run("wallFromSolids", new() { ["ids"] = ids.DeepClone(), ["originals"] = "burn" }));
    }

    [Fact]
    public void WallSweepChangesAndRestores()
    {
        var s = ArchitectureSession.Open();
        // The type carries one sweep of height 0.3, so each wall of this type gets it.
        string type = s.Run("createWallType", new() { ["name"] = "Plinth", ["layers"] = new JsonArray(new JsonObject { ["material"] = "Brick", ["thickness"] = 0.3 }),
            ["sweeps"] = new JsonArray(new JsonObject { ["height"] = 0.3 }) }).Id();
        string w = s.Run("addWall", Line(0, 0, 6, 0).Also("storeyId", s.Storey()).Also("typeId", type)).Id();
        // Finds the first entity with a typeSweep attribute. It is called again after reset and
        // after off, so the checks do not depend on an earlier id.
        string Sweep() => s.Model.Entities.First(e => e.Str("typeSweep") != null).Id;
        string sweep = Sweep();
        var side = s.Get(sweep).Str("side");
        s.Run("updateWallSweep", new() { ["ids"] = new JsonArray(sweep), ["side"] = "flip" });
        // Flipping changes the sweep's side, and reset below brings the first side back.
        Assert.NotEqual(side, s.Get(sweep).Str("side"));
        s.Run("updateWallSweep", new() { ["ids"] = new JsonArray(sweep), ["reset"] = true });
        Assert.Equal(side, s.Get(Sweep()).Str("side"));
        s.Run("updateWallSweep", new() { ["ids"] = new JsonArray(Sweep()), ["off"] = true });
        // Turning the sweep off removes every type sweep from the model.
        Assert.DoesNotContain(s.Model.Entities, e => e.Str("typeSweep") != null);
        s.Run("restoreWallSweeps", new() { ["wallId"] = w });
        // restoreWallSweeps brings back exactly one sweep for the wall.
        Assert.Single(s.Model.Entities, e => e.Str("typeSweep") != null);
        string own = s.Run("addWallSweep", new() { ["wallId"] = w, ["height"] = 1.0 }).Id();
        // A sweep added directly to the wall, not coming from the type, cannot be turned off.
        Assert.Throws<CommandException>(() => s.Run("updateWallSweep", new() { ["ids"] = new JsonArray(own), ["off"] = true }));
    }
}

/// <summary>
/// Sets a key and returns the same object so that keys can be chained; an existing key is
/// overwritten.
/// </summary>
static class JsonAlso
{
    public static JsonObject Also(this JsonObject o, string k, JsonNode? v) { o[k] = v; return o; }
}
