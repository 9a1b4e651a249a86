/*
 * Checks three editing paths. A window type's outline is drawn on a drafting board and then saved
 * or cancelled. A drawn symbol becomes a door in the wall it crosses. A floor slab is cut by a
 * line. Each test builds geometry with commands and then reads quantities, attributes or the model
 * back. The Wall helper supplies the 8 m wall used by the first two tests.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drafting;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Architecture.ArchitectureSession;

namespace Zensaren.Tests.Architecture;

public class JoineryOutlineTests
{
    /// <summary>
    /// Opens a session with any extra modules, such as drafting, and adds a wall from (0,0) to
    /// (8,0) on the session's storey; returns the session and the wall id.
    /// </summary>
    static (Session, string Wall) Wall(params IZensarenModule[] more)
    {
        var s = Open(more);
        return (s, s.Run("addWall", new JsonObject { ["storeyId"] = s.Storey(), ["x1"] = 0, ["y1"] = 0, ["x2"] = 8, ["y2"] = 0 }).Id());
    }

    [Fact]
    public void AWindowTypesOutlineIsDrawnOnABoardAndSaved()
    {
        var (s, w) = Wall(new DraftingModule());
        var win = s.Run("addWindow", new JsonObject { ["wallId"] = w, ["along"] = 4, ["sill"] = 0.9, ["width"] = 1.2, ["height"] = 1.4 }).Id();
        // The outline belongs to the window's type, which is reached through its
        // IfcRelDefinesByType relation.
        var t = s.Model.RelatingOf(win, "IfcRelDefinesByType")!.Id;
        var v = (string)s.Run("architecture.editJoineryOutline", new JsonObject { ["typeId"] = t })!["viewId"]!;
        // Asking again for the same type returns the board already open rather than a second one.
        Assert.Equal(v, (string)s.Run("architecture.editJoineryOutline", new JsonObject { ["typeId"] = t })!["viewId"]!);

        // The draft outline is redrawn as a triangle 1 m wide and 1.2 m high.
        var line = s.Model.OfClass("IfcAnnotation").Single(x => x.Str("viewId") == v);
        // The shape is changed by replacing the annotation's attributes inside an edit, not by a
        // command.
        s.Edit("draw", e =>
        {
            var at = line.CloneAttrs();
            at["shape"] = new JsonObject { ["type"] = "polyline", ["pts"] = Pts([-0.5, 0], [0.5, 0], [0, 1.2]), ["closed"] = true };
            e.Replace(line.With(attrs: at));
        });
        // Finishing measures the drawn triangle: x runs from −0.5 to 0.5, giving width 1, and y
        // from 0 to 1.2, giving height 1.2. The board view and its annotations are removed
        // afterwards.
        var done = s.Run("architecture.finishJoineryOutline", new JsonObject { ["viewId"] = v })!;
        Assert.Equal("outline", (string)done["shape"]!);
        Assert.Equal(1, (double)done["width"]!);
        Assert.Equal(1.2, (double)done["height"]!);
        Assert.Null(s.Model.Get(v));
        Assert.DoesNotContain(s.Model.OfClass("IfcAnnotation"), x => x.Str("viewId") == v);

        var v2 = (string)s.Run("architecture.editJoineryOutline", new JsonObject { ["typeId"] = t })!["viewId"]!;
        // Cancelling also removes the board and its annotations, so a later finish on the same
        // view id throws.
        s.Run("architecture.cancelJoineryOutline", new JsonObject { ["viewId"] = v2 });
        Assert.Null(s.Model.Get(v2));
        Assert.DoesNotContain(s.Model.OfClass("IfcAnnotation"), x => x.Str("viewId") == v2);
        Assert.Throws<CommandException>(() => s.Run("architecture.finishJoineryOutline", new JsonObject { ["viewId"] = v2 }));
        var door = s.Run("addDoor", new JsonObject { ["wallId"] = w, ["along"] = 1.5 }).Id();
        // A door's type is refused for outline editing.
        Assert.Throws<CommandException>(() => s.Run("architecture.editJoineryOutline", new JsonObject { ["typeId"] = s.Model.RelatingOf(door, "IfcRelDefinesByType")!.Id }));
    }

    [Fact]
    public void ACadSymbolBecomesADoorInTheWallItCrosses()
    {
        var (s, w) = Wall();
        // The symbol from (2,0) to (2.9,0) lies on the wall's axis and yields a door 0.9 wide. The
        // same symbol at y = 3 crosses no wall and throws. A 0.1 m piece asked as a window also
        // throws.
        var d = s.Run("fillAt", new JsonObject { ["storeyId"] = s.Storey(), ["a"] = new JsonArray(2, 0), ["ends"] = new JsonArray(new JsonArray(2.9, 0)) }).Id();
        Assert.Equal("IfcDoor", s.Get(d).Class);
        Assert.Equal(0.9, s.Quantities(d).SelectMany(q => q.Quantities).First(q => q.Name == "Width").Value, 9);
        Assert.Throws<CommandException>(() => s.Run("fillAt", new JsonObject { ["storeyId"] = s.Storey(), ["a"] = new JsonArray(2, 3), ["ends"] = new JsonArray(new JsonArray(2.9, 3)) }));
        Assert.Throws<CommandException>(() => s.Run("fillAt", new JsonObject { ["storeyId"] = s.Storey(), ["a"] = new JsonArray(5, 0), ["ends"] = new JsonArray(new JsonArray(5.1, 0)), ["kind"] = "window" }));
    }

    [Fact]
    public void AFloorIsSplitAndTrimmedAlongALine()
    {
        var s = Open();
        var sl = s.Run("addSlab", new JsonObject { ["storeyId"] = s.Storey(), ["points"] = Pts([0, 0], [8, 0], [8, 6], [0, 6]) }).Id();
        // A vertical line at x = 4 cuts the 8 × 6 slab into two 4 × 6 parts of 24 m² each.
        var ids = s.Run("splitOutline", new JsonObject { ["id"] = sl, ["a"] = new JsonArray(4, -1), ["b"] = new JsonArray(4, 7) })!["ids"]!.AsArray();
        Assert.Equal(2, ids.Count);
        double Area(string id) => s.Quantities(id).First(q => q.Name == "Qto_SlabBaseQuantities").Quantities.First(q => q.Name == "GrossArea").Value;
        Assert.Equal(24, Area((string)ids[0]!), 9);
        Assert.Equal(24, Area((string)ids[1]!), 9);
        // After the split, the original slab holds the part from x = 0 to 4. Trimming along y = 3
        // and keeping the side holding point (1, 1) leaves the 4 × 3 rectangle below the line.
        s.Run("trimOutline", new JsonObject { ["id"] = sl, ["a"] = new JsonArray(-1, 3), ["b"] = new JsonArray(9, 3), ["keep"] = new JsonArray(1, 1) });
        Assert.Equal("[[0,3],[0,0],[4,0],[4,3]]", s.Get(sl).Attrs["contour"]!.ToJsonString());
        // A trim given no keep point throws.
        Assert.Throws<CommandException>(() => s.Run("trimOutline", new JsonObject { ["id"] = sl, ["a"] = new JsonArray(1, -1), ["b"] = new JsonArray(1, 7) }));
        var w = s.Run("addWall", new JsonObject { ["storeyId"] = s.Storey(), ["x1"] = 0, ["y1"] = 10, ["x2"] = 8, ["y2"] = 10 }).Id();
        // splitOutline refuses a wall even when the line crosses it.
        Assert.Throws<CommandException>(() => s.Run("splitOutline", new JsonObject { ["id"] = w, ["a"] = new JsonArray(4, 9), ["b"] = new JsonArray(4, 11) }));
    }
}
