/*
 * Exercises the studio's definitions and editing boards through a session. Families and parts are
 * defined, changed, placed, exported, imported and deleted; part sketches are constrained and
 * dragged; profile, floor outline and wall top boards are opened, edited and closed. Each edit
 * opens a drafting view, and both finishing and cancelling remove it again. Volumes of placed
 * elements are summed from their geometry parts and compared with products worked out from the
 * definitions, so a wrong parameter value shows up as a wrong volume.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Drafting;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Studio.StudioSession;

namespace Zensaren.Tests.Studio;

/// <summary>Families, parts and their sketches, and the drawing views' constrained sketches, through the session.</summary>
public class StudioSketchTests
{
    /// <summary>
    /// A unit square on xy extruded by H, default 2, so a placement at default values is 2 m³. Each
    /// call makes a new object, because a node attached to one request cannot be attached to
    /// another.
    /// </summary>
    static JsonObject BlockDef() => new()
    {
        ["params"] = new JsonArray(new JsonObject { ["key"] = "H", ["kind"] = "length", ["default"] = 2 }),
        ["bodies"] = new JsonArray(new JsonObject { ["plane"] = "xy", ["points"] = new JsonArray(P(0, 0), P(1, 0), P(1, 1), P(0, 1)), ["depth"] = "H" }),
    };

    /// <summary>
    /// The total volume of all geometry parts of an element.
    /// </summary>
    static double Volume(Session s, string id) => s.Geometry(id)!.Parts.Sum(p => Measure.Volume(p.Solid));

    /// <summary>
    /// Draws a closed square with a corner at the origin and returns the drawn shape's id.
    /// </summary>
    static string Square(Session s, string view, double size) => s.Run("drafting.draw", new JsonObject
    {
        ["viewId"] = view,
        ["shape"] = new JsonObject { ["type"] = "polyline", ["pts"] = new JsonArray(P(0, 0), P(size, 0), P(size, size), P(0, size)), ["closed"] = true },
    })!["ids"]![0]!.Id();

    [Fact]
    public void AFamilyIsMadePlacedExportedImportedAndDeleted()
    {
        var s = Open();
        // Families take the same definition shape as parts.
        var fam = s.Run("createFamily", new JsonObject { ["name"] = "Block", ["def"] = BlockDef() }).Id();
        s.Run("updateFamily", new JsonObject { ["id"] = fam, ["name"] = "Cube" });
        var placed = s.Run("placeFamily", new JsonObject { ["familyId"] = fam, ["at"] = P(0, 0) }).Id();
        // Placed at the default H = 2.
        Assert.Equal(2, Volume(s, placed), 6);
        // Values set on the placement rebuild its body: H = 4 gives 4.
        s.Run("setFamilyValues", new JsonObject { ["ids"] = new JsonArray(placed), ["values"] = new JsonObject { ["H"] = 4 } });
        Assert.Equal(4, Volume(s, placed), 6);
        // The preview builds the family with H = 3 without placing it.
        var preview = s.Ask("familyPreview", new JsonObject { ["id"] = fam, ["values"] = new JsonObject { ["H"] = 3 } })!;
        Assert.Equal(3, (double)preview["bodies"]![0]!["volume"]!, 6);
        var listed = (JsonArray)s.Ask("families")!["families"]!;
        // The listing counts placements and shows the new name.
        Assert.Equal(1, (int)listed.Single()!["uses"]!);
        Assert.Equal("Cube", (string)listed.Single()!["name"]!);
        // A family in use is kept; out of a file it comes back under a free name.
        Assert.ThrowsAny<Exception>(() => s.Run("deleteFamily", new JsonObject { ["id"] = fam }));
        // Export returns a file name and its text, and importing that text makes a second family.
        var file = s.Ask("exportFamily", new JsonObject { ["id"] = fam })!;
        Assert.EndsWith(".lapinfamily", (string)file["file"]!);
        var imported = s.Run("importFamily", new JsonObject { ["text"] = (string)file["text"]! })!;
        // "Cube" is taken, so the copy gets another name.
        Assert.NotEqual("Cube", (string)imported["name"]!);
        // The copy has no placements, so it can be deleted.
        s.Run("deleteFamily", new JsonObject { ["id"] = imported.Id() });
        Assert.Null(s.Model.Get(imported.Id()));
        // A closed outline drawn on a plan makes a family of its own.
        var plan = Plan(s);
        var sq = Square(s, plan, 2);
        // A 2 × 2 square at depth 0.5 gives 4 × 0.5 = 2.
        var sketched = s.Run("familyFromSketch", new JsonObject { ["viewId"] = plan, ["ids"] = new JsonArray(sq), ["depth"] = 0.5, ["name"] = "Slab" }).Id();
        var slab = s.Run("placeFamily", new JsonObject { ["familyId"] = sketched, ["at"] = P(5, 5) }).Id();
        Assert.Equal(2, Volume(s, slab), 6);
    }

    static double Len(Line l) => (l.B - l.A).Length;

    /// <summary>
    /// A closed square polyline with its own id, so a body can name it as its shape.
    /// </summary>
    static JsonObject SquareShape(string id, double size) => new()
        { ["id"] = id, ["type"] = "polyline", ["pts"] = new JsonArray(P(0, 0), P(size, 0), P(size, size), P(0, size)), ["closed"] = true };

    [Fact]
    public void APartsParametersAndBodiesDriveItsPlacements()
    {
        var s = Open();
        var part = s.Run("createPart", new JsonObject { ["name"] = "Block", ["def"] = BlockDef() }).Id();
        // W starts at 1, and its default is then raised to 2.
        s.Run("addPartParam", new JsonObject { ["partId"] = part, ["param"] = new JsonObject { ["key"] = "W", ["kind"] = "length", ["default"] = 1 } });
        s.Run("updatePartParam", new JsonObject { ["partId"] = part, ["key"] = "W", ["changes"] = new JsonObject { ["default"] = 2 } });
        // Moving W to index 0 puts it before H in the parameter list.
        s.Run("movePartParam", new JsonObject { ["partId"] = part, ["key"] = "W", ["to"] = 0 });
        Assert.Equal("W", (string)Parts(s, part)["params"]![0]!["key"]!);
        var sk = s.Run("addPartSketch", new JsonObject { ["partId"] = part, ["plane"] = "xy" }).Id();
        // The sketch holds one 1 × 1 square with the id "sq".
        s.Run("partSketchSetShapes", new JsonObject { ["partId"] = part, ["sketchId"] = sk, ["shapes"] = new JsonArray(SquareShape("sq", 1)) });
        // The new body extrudes "sq" by W, and the job returns the body's name.
        var body = (string)s.Run("addPartBody", new JsonObject { ["partId"] = part, ["sketchId"] = sk, ["shape"] = "sq", ["depth"] = "W" })!["name"]!;
        var placed = s.Run("placePart", new JsonObject { ["typeId"] = part, ["at"] = P(0, 0) }).Id();
        // Two unit-square bodies, one extruded by H = 2 and one by W = 2.
        Assert.Equal(2 + 2, Volume(s, placed), 6);
        s.Run("setPartValues", new JsonObject { ["ids"] = new JsonArray(placed), ["values"] = new JsonObject { ["W"] = 3 } });
        // W = 3 on the placement gives 2 + 3.
        Assert.Equal(2 + 3, Volume(s, placed), 6);
        var values = (JsonArray)s.Ask("partValues", new JsonObject { ["id"] = placed })!["values"]!;
        Assert.Equal(3, (double)values.Single(v => (string)v!["key"]! == "W")!["value"]!, 9);
        // A fixed depth of 1 replaces W on the body, so the placement's W of 3 no longer counts.
        s.Run("updatePartBody", new JsonObject { ["partId"] = part, ["name"] = body, ["depth"] = 1 });
        Assert.Equal(2 + 1, Volume(s, placed), 6);
        Assert.NotNull(s.Ask("partTree", new JsonObject { ["id"] = placed }));
        // The preview lists both bodies.
        Assert.Equal(2, ((JsonArray)s.Ask("partPreview", new JsonObject { ["id"] = part })!["bodies"]!).Count);
        // W is no longer used once the body stands at 1, so it goes with its placed value.
        s.Run("removePartBody", new JsonObject { ["partId"] = part, ["name"] = body });
        // Removing W reports one placed value dropped: the 3 set on the placement.
        Assert.Equal(1, (int)s.Run("removePartParam", new JsonObject { ["partId"] = part, ["key"] = "W" })!["droppedValues"]!);
        // Only the H body is left: 2.
        Assert.Equal(2, Volume(s, placed), 6);
        var file = s.Ask("exportPart", new JsonObject { ["id"] = part })!;
        var copy = s.Run("importPart", new JsonObject { ["text"] = (string)file["text"]! }).Id();
        // The imported copy stands beside the original.
        Assert.Equal(2, ((JsonArray)s.Ask("parts")!["parts"]!).Count);
        s.Run("deletePart", new JsonObject { ["id"] = copy });
        Assert.Null(s.Model.Get(copy));
        var plan = Plan(s);
        // A 2 × 2 square drawn on a plan, at depth 1, gives 4.
        var fromSketch = s.Run("partFromSketch", new JsonObject { ["viewId"] = plan, ["ids"] = new JsonArray(Square(s, plan, 2)), ["depth"] = 1 }).Id();
        Assert.Equal(4, (double)s.Ask("partPreview", new JsonObject { ["id"] = fromSketch })!["bodies"]![0]!["volume"]!, 6);
        // A script's element is kept, and a Studio solid of its volume is made beside it.
        s.Execute("element.createBody", new JsonObject { ["body"] = Platform.ElementJobsTests.Box(0, 3) }, out var made);
        // With keep set, the job returns the new solid's id in an array.
        var solid = ((JsonArray)s.Run("fromElement", new JsonObject { ["ids"] = new JsonArray(made.Id()), ["keep"] = true })!["ids"]!)[0]!.Id();
        Assert.Equal(3, Volume(s, solid), 6);
    }

    /// <summary>
    /// Reads a part's definition from the parts listing; Single throws if the id is missing.
    /// </summary>
    static JsonObject Parts(Session s, string id) => (JsonObject)((JsonArray)s.Ask("parts")!["parts"]!).Single(p => (string)p!["id"]! == id)!["def"]!;

    [Fact]
    public void APartSketchIsConstrainedDraggedDrawnAndRemoved()
    {
        var s = Open();
        var part = s.Run("createPart", new JsonObject { ["name"] = "Block", ["def"] = BlockDef() }).Id();
        // A sketch on the xz plane named "Side".
        var sk = s.Run("addPartSketch", new JsonObject { ["partId"] = part, ["plane"] = "xz", ["name"] = "Side" }).Id();
        // Adds the part and sketch ids to a request and returns the same object.
        JsonObject On(JsonObject a) { a["partId"] = part; a["sketchId"] = sk; return a; }
        // One line with the id "ln", from (0, 0) to (4, 1).
        s.Run("partSketchSetShapes", On(new JsonObject { ["shapes"] = new JsonArray(new JsonObject { ["id"] = "ln", ["type"] = "line", ["a"] = P(0, 0), ["b"] = P(4, 1) }) }));
        var whole = new JsonArray(new JsonObject { ["shape"] = "ln", ["part"] = "whole" });
        var c = s.Run("partSketchAddConstraint", On(new JsonObject { ["kind"] = "horizontal", ["refs"] = whole })).Id();
        // whole already belongs to the first constraint request, so a clone is sent.
        var d = s.Run("partSketchAddConstraint", On(new JsonObject { ["kind"] = "distance", ["value"] = 4, ["refs"] = whole.DeepClone() })).Id();
        // The distance is found by its id and changed from 4 to 3.
        s.Run("partSketchUpdateConstraint", On(new JsonObject { ["id"] = d, ["value"] = 3 }));
        JsonObject Sketch() => (JsonObject)Parts(s, part)["sketches"]![0]!;
        // The distance is the second constraint, after the horizontal one.
        Assert.Equal(3, (double)Sketch()["constraints"]![1]!["value"]!, 9);
        // The drag settles the end on the level of the start, at the length held.
        var preview = s.Ask("partSketchDragPreview", On(new JsonObject { ["shape"] = "ln", ["part"] = "end", ["to"] = P(3, 2) }))!;
        Assert.True((bool)preview["ok"]!);
        var dragged = s.Run("partSketchDrag", On(new JsonObject { ["shape"] = "ln", ["part"] = "end", ["to"] = P(3, 2) }))!["shapes"]![0]!;
        Assert.Equal((double)dragged["a"]![1]!, (double)dragged["b"]![1]!, 6);
        Assert.Equal(3, Math.Abs((double)dragged["b"]![0]! - (double)dragged["a"]![0]!), 6);
        // The preview shows exactly what the drag then commits.
        Assert.Equal(dragged.ToJsonString(), preview["shapes"]![0]!.ToJsonString());
        // Removing the horizontal leaves only the distance.
        s.Run("partSketchRemoveConstraint", On(new JsonObject { ["ids"] = new JsonArray(c) }));
        Assert.Single((JsonArray)Sketch()["constraints"]!);
        // Its drawing opens on a view of its own, once; finishing or cancelling closes it.
        var view = (string)s.Run("editPartSketch", On(new JsonObject()))!["viewId"]!;
        Assert.Equal(view, (string?)s.Ask("partSketchView", On(new JsonObject()))!["viewId"]);
        // Editing again while the view is open returns the same view.
        Assert.Equal(view, (string)s.Run("editPartSketch", On(new JsonObject()))!["viewId"]!);
        s.Run("finishPartSketch", new JsonObject { ["viewId"] = view });
        // Once finished, the sketch has no open view and still holds its line.
        Assert.Null(s.Ask("partSketchView", On(new JsonObject()))!["viewId"]);
        Assert.Equal("ln", (string)Sketch()["shapes"]![0]!["id"]!);
        view = (string)s.Run("editPartSketch", On(new JsonObject()))!["viewId"]!;
        s.Run("cancelPartSketch", new JsonObject { ["viewId"] = view });
        // Cancelling deletes the view.
        Assert.Null(s.Model.Get(view));
        s.Run("renamePartSketch", On(new JsonObject { ["name"] = "Front" }));
        Assert.Equal("Front", (string)Sketch()["name"]!);
        s.Run("removePartSketch", On(new JsonObject()));
        // With its only sketch removed, the definition has no sketches entry at all.
        Assert.Null(Parts(s, part)["sketches"]);
    }

    [Fact]
    public void AProfileBoardIsDrawnConstrainedDraggedAndFinished()
    {
        var s = Open();
        // The board opens on a 0.1 × 0.1 square ring: area 0.01.
        var board = (string)s.Run("editProfile", new JsonObject { ["name"] = "Tube", ["rings"] = new JsonArray(new JsonArray(P(0, 0), P(0.1, 0), P(0.1, 0.1), P(0, 0.1))) })!["viewId"]!;
        Assert.Equal(0.01, (double)s.Ask("profileBoard", new JsonObject { ["viewId"] = board })!["area"]!, 9);
        // Replacing the shapes with a 0.2 × 0.1 rectangle doubles the area to 0.02.
        s.Run("setBoardShapes", new JsonObject { ["viewId"] = board, ["shapes"] = new JsonArray(new JsonObject
            { ["type"] = "polyline", ["pts"] = new JsonArray(P(0, 0), P(0.2, 0), P(0.2, 0.1), P(0, 0.1)), ["closed"] = true }) });
        Assert.Equal(0.02, (double)s.Ask("profileBoard", new JsonObject { ["viewId"] = board })!["area"]!, 9);
        // A line drawn with its constraint: level, held 0.3 long.
        var line = ((JsonArray)s.Run("drawConstrained", new JsonObject
        {
            ["viewId"] = board, ["shape"] = new JsonObject { ["type"] = "line", ["a"] = P(0, 0.3), ["b"] = P(0.3, 0.3) },
            ["constraints"] = new JsonArray(new JsonObject { ["kind"] = "horizontal", ["refs"] = new JsonArray(new JsonObject { ["new"] = 0 }) }),
        })!["ids"]!)[0]!.Id();
        var whole = new JsonArray(new JsonObject { ["shape"] = line, ["part"] = "whole" });
        // The line already has the horizontal it was drawn with, whose ref of new 0 points at the
        // shape drawn in that same job; a distance of 0.3 is added next to it.
        var d = s.Run("addConstraint", new JsonObject { ["viewId"] = board, ["kind"] = "distance", ["value"] = 0.3, ["refs"] = whole }).Id();
        // The constraint is found by its id alone, and raising it to 0.4 stretches the line.
        s.Run("updateConstraint", new JsonObject { ["id"] = d, ["value"] = 0.4 });
        Assert.Equal(0.4, Len((Line)Drafts.ShapeOf(s.Model.Get(line)!)!), 6);
        // The horizontal from the drawing plus the distance.
        Assert.Equal(2, ((JsonArray)s.Ask("constraints", new JsonObject { ["viewId"] = board })!["constraints"]!).Count);
        Assert.NotNull(s.Ask("sketchStatus", new JsonObject { ["viewId"] = board })!["status"]);
        var drag = new JsonObject { ["viewId"] = board, ["shape"] = line, ["part"] = "end", ["to"] = P(0.5, 0.6) };
        // The same request is sent to the preview and then run unchanged.
        Assert.True((bool)s.Ask("dragPreview", drag)!["ok"]!);
        s.Run("dragSketch", drag);
        var after = (Line)Drafts.ShapeOf(s.Model.Get(line)!)!;
        // The end settles on the start's level, 0.4 away, not at (0.5, 0.6).
        Assert.Equal(after.A.Y, after.B.Y, 6);
        Assert.Equal(0.4, Len(after), 6);
        s.Run("removeConstraint", new JsonObject { ["ids"] = new JsonArray(d) });
        Assert.Single((JsonArray)s.Ask("constraints", new JsonObject { ["viewId"] = board })!["constraints"]!);
        s.Run("setBoardShapes", new JsonObject { ["viewId"] = board, ["shapes"] = new JsonArray(new JsonObject
            { ["type"] = "polyline", ["pts"] = new JsonArray(P(0, 0), P(0.2, 0), P(0.2, 0.1), P(0, 0.1)), ["closed"] = true }) });
        // The changed board finishes as a new profile; a board cancelled leaves nothing behind.
        var done = s.Run("finishProfile", new JsonObject { ["viewId"] = board })!;
        // The board changed, so finishing reports it and closes the view.
        Assert.True((bool)done["changed"]!);
        Assert.Null(s.Model.Get(board));
        // A board can also open without a name and on a triangle.
        board = (string)s.Run("editProfile", new JsonObject { ["rings"] = new JsonArray(new JsonArray(P(0, 0), P(0.1, 0), P(0.1, 0.1))) })!["viewId"]!;
        s.Run("cancelProfile", new JsonObject { ["viewId"] = board });
        Assert.Null(s.Model.Get(board));
    }

    [Fact]
    public void AFloorOutlineIsEditedAsASketch()
    {
        // The outline and wall jobs also need the architecture module, so three modules are
        // joined.
        var s = new Session(ModuleCatalog.Create([new ArchitectureModule(), new DraftingModule(), new Zensaren.Studio.StudioModule()]),
            new ProductManifest("test", "Test", ["core", "architecture", "drafting", "studio"]));
        s.New();
        // A 4 × 2 slab, whose volume is kept to compare after the edit.
        var slab = s.Run("architecture.addSlab", new JsonObject { ["points"] = new JsonArray(P(0, 0), P(4, 0), P(4, 2), P(0, 2)) }).Id();
        var before = Volume(s, slab);
        var opened = s.Run("editOutline", new JsonObject { ["id"] = slab })!;
        var view = (string)opened["viewId"]!;
        // The outline opens as four edge shapes, one per side.
        Assert.Equal(4, ((JsonArray)opened["ids"]!).Count);
        Assert.Equal(view, (string?)s.Ask("outlineSketchView", new JsonObject { ["id"] = slab })!["viewId"]);
        // Pulling one corner drags its neighbour's end along, and the floor takes the new corner.
        var edge = (string)opened["ids"]![0]!;
        // The end of the first edge, where its neighbour starts.
        var end = ((Line)Drafts.ShapeOf(s.Model.Get(edge)!)!).B;
        s.Run("dragSketch", new JsonObject { ["viewId"] = view, ["shape"] = edge, ["part"] = "end", ["to"] = P(end.X + 1, end.Y + 1) });
        s.Run("finishOutline", new JsonObject { ["viewId"] = view });
        Assert.Null(s.Model.Get(view));
        // The slab's stored contour holds the moved corner to within 1e-6.
        Assert.Contains(Args.StoredPoints(s.Model.Get(slab)!.Attrs["contour"]), p => (p - new Vec2(end.X + 1, end.Y + 1)).Length < 1e-6);
        // The volume differs from the earlier one at six decimals.
        Assert.NotEqual(before, Volume(s, slab), 6);
        view = (string)s.Run("editOutline", new JsonObject { ["id"] = slab })!["viewId"]!;
        s.Run("cancelOutline", new JsonObject { ["viewId"] = view });
        // After cancelling, the slab has no open outline view.
        Assert.Null(s.Ask("outlineSketchView", new JsonObject { ["id"] = slab })!["viewId"]);
        // A wall's top is drawn on a board of the wall's length and set back on the wall.
        var storey = Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id;
        var wall = s.Run("architecture.addWall", new JsonObject { ["storeyId"] = storey, ["x1"] = 0, ["y1"] = 0, ["x2"] = 8, ["y2"] = 0 }).Id();
        var wb = (string)s.Run("editWallProfile", new JsonObject { ["id"] = wall })!["viewId"]!;
        // The wall is 8 m long, so its board is 8 long.
        Assert.Equal(8, (double)s.Ask("profileBoard", new JsonObject { ["viewId"] = wb })!["length"]!, 6);
        s.Run("cancelWallProfile", new JsonObject { ["viewId"] = wb });
        Assert.Null(s.Model.Get(wb));
        wb = (string)s.Run("editWallProfile", new JsonObject { ["id"] = wall })!["viewId"]!;
        // A top line rising from 3 to 4 across the board.
        s.Run("setBoardShapes", new JsonObject { ["viewId"] = wb, ["shapes"] = new JsonArray(new JsonObject { ["type"] = "line", ["a"] = P(0, 3), ["b"] = P(8, 4) }) });
        // The board reads the top as two points.
        Assert.Equal(2, ((JsonArray)s.Ask("profileBoard", new JsonObject { ["viewId"] = wb })!["top"]!).Count);
        // Finishing returns the wall's id and stores its top.
        Assert.Equal(wall, s.Run("finishWallProfile", new JsonObject { ["viewId"] = wb }).Id());
        Assert.NotNull(s.Model.Get(wall)!.Attrs["top"]);
    }
}
