/*
 * Drives element.update, element.setMark, the parameter commands, a property-table import and
 * edit.batch through a Session. Most tests open the Session with ArchitectureSession and the
 * structure or wood module; the batch test uses a bare core session. Results are read back from
 * geometry, element attributes and the undo history. The tests check that a generic edit reaches a
 * module's own rules, such as a room's renaming or a wall type's framing. They also check that an
 * element held by a module that is not loaded refuses edits.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;
using Zensaren.Tests.Architecture;
using Zensaren.Wood;

namespace Zensaren.Tests.Platform;

/// <summary>The element's own edits and the batch, through Session over the modules that use them.</summary>
public class ElementEditsTests
{
    /// <summary>
    /// The highest Z over every vertex of every part of the element's geometry. An element with no
    /// geometry makes the null-forgiving access throw.
    /// </summary>
    static double Top(Session s, string id) => s.Geometry(id)!.Parts.SelectMany(p => p.Solid.Vertices).Max(v => v.Z);

    [Fact]
    public void ElementUpdateSetsAColumnsHeightAndIsRefusedForAnElementAMissingModuleHolds()
    {
        var s = ArchitectureSession.Open(new StructureModule());
        string column = s.Run("structure.addColumn", new() { ["storeyId"] = s.Storey(), ["x"] = 1.0, ["y"] = 1.0 }).Id();
        // Setting a height of 5 is expected to raise the top by 2, so under this setup the column
        // starts 3 high.
        double low = Top(s, column);
        s.Run("element.update", new() { ["id"] = column, ["attrs"] = new JsonObject { ["height"] = 5.0 } });
        Assert.Equal(low + 2.0, Top(s, column), 6);

        // A room's plain edit reaches the rooms' IElementUpdate: a new function renames an unnamed room.
        string room = s.Run("addRoom", new() { ["points"] = ArchitectureSession.Pts([0, 0], [3, 0], [3, 3], [0, 3]), ["function"] = "Kitchen" }).Id();
        // The room was added with the function Kitchen. Changing the function to Bedroom also
        // changes its name.
        s.Run("element.update", new() { ["id"] = room, ["attrs"] = new JsonObject { ["function"] = "Bedroom" } });
        Assert.Equal("Bedroom", s.Get(room).Name);

        // A null height removes the attribute. Writing "ghost" under ModuleOwned.Key marks the
        // column as held by a module that is not loaded, and after that any further update is
        // refused with that module's name.
        s.Run("element.update", new() { ["id"] = column, ["attrs"] = new JsonObject { ["height"] = null, [ModuleOwned.Key] = "ghost" } });
        Assert.Null(s.Get(column).Attrs["height"]);
        Assert.Contains("„ghost”", Assert.Throws<CommandException>(() =>
            s.Run("element.update", new() { ["id"] = column, ["attrs"] = new JsonObject { ["height"] = 4.0 } })).Message);
    }

    [Fact]
    public void AWallTypeGivenATimberSpecByElementUpdateIsFramed()
    {
        var s = ArchitectureSession.Open(new WoodModule());
        // A wall type with a single timber layer 0.145 thick.
        string type = s.Run("createWallType", new() { ["name"] = "Timber frame", ["layers"] = new JsonArray(new JsonObject { ["material"] = "Timber", ["thickness"] = 0.145 }) }).Id();
        string wall = s.Run("addWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 6.0, ["y2"] = 0.0, ["height"] = 2.7, ["top"] = "unconnected", ["typeId"] = type }).Id();
        // The timber frame spec goes onto the type through the generic update. wood.editStuds on a
        // wall of that type then succeeds and stores stud edits on the wall.
        s.Run("element.update", new() { ["id"] = type, ["attrs"] = new JsonObject { [FrameSpec.Key] = FrameSpec.Nordic.ToJson() } });
        s.Run("wood.editStuds", new() { ["id"] = wall, ["remove"] = new JsonArray(1.2) });
        Assert.NotNull(s.Get(wall).Attrs[Framing.StudEdits.Key]);
    }

    [Fact]
    public void APropertyTableRenamesAndSetsParametersByTheListsRules()
    {
        var s = ArchitectureSession.Open(new StructureModule());
        // The property table is offered among the import targets of the session's services.
        Assert.Contains(TableImport.Targets(s.Reader.Services), t => t.Id == PropertyTable.Id);
        string a = s.Run("structure.addColumn", new() { ["x"] = 1.0, ["y"] = 1.0 }).Id();
        string b = s.Run("structure.addColumn", new() { ["x"] = 4.0, ["y"] = 1.0 }).Id();
        // Both columns get the mark, trimmed to "C-01" as asserted below. The singular "id" form
        // then gives b its own mark.
        s.Run("element.setMark", new() { ["ids"] = new JsonArray(a, b), ["mark"] = " C-01 " });
        s.Run("element.setMark", new() { ["id"] = b, ["mark"] = "C-02" });

        // Rows are matched to elements by the Mark column, and Name renames them. The unknown Load
        // heading becomes a parameter, with "8" stored as the number 8.
        s.Run("tables.import", new() { ["target"] = PropertyTable.Id, ["text"] = "Mark;Name;Load\nC-01;Pillar A;12.5\nC-02;Pillar B;8\n" });
        Assert.Equal("Pillar A", s.Get(a).Name);
        Assert.Equal("C-01", s.Get(a).Str("mark"));
        Assert.Equal(8.0, (double)s.Get(b).Attrs["params"]![0]!["value"]!);

        // A value the kind refuses leaves the element as it was; a removed parameter leaves no list.
        Assert.Throws<CommandException>(() => s.Run("element.setParam", new() { ["id"] = b, ["name"] = "load", ["kind"] = "number", ["value"] = "heavy" }));
        // A text parameter stores 7 as the string "7".
        s.Run("element.setParam", new() { ["id"] = b, ["pset"] = "Site", ["name"] = "Lot", ["kind"] = "text", ["value"] = 7 });
        // Removing "LOAD" matches the "Load" parameter despite the case, which leaves the Site
        // set's Lot parameter first in the list.
        s.Run("element.removeParam", new() { ["id"] = b, ["name"] = "LOAD" });
        Assert.Equal("7", (string?)s.Get(b).Attrs["params"]![0]!["value"]);
        // "site" matches the "Site" set. With no parameter left, the whole "params" attribute is
        // removed.
        s.Run("element.removePset", new() { ["id"] = b, ["pset"] = "site" });
        Assert.Null(s.Get(b).Attrs["params"]);
    }

    [Fact]
    public void ABatchIsOneUndoStepUnderItsLabel()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        var storey = Spatial.Storeys(s.Model).First();
        // Each step carries a command name and its args, as a single Execute would take them.
        var steps = new JsonArray(
            new JsonObject { ["command"] = "project.setInfo", ["args"] = new JsonObject { ["number"] = "P-7" } },
            new JsonObject { ["command"] = "element.rename", ["args"] = new JsonObject { ["id"] = storey.Id, ["name"] = "Basement" } });
        // The batch is one history step, so the single Undo below reverts both the project number
        // and the storey's rename.
        s.Execute("edit.batch", new JsonObject { ["label"] = "Set up", ["steps"] = steps }, out _);
        Assert.Equal("Set up", s.StateFor("me").UndoLabel);
        s.Undo();
        Assert.Equal(storey.Name, s.Model.Get(storey.Id)!.Name);
        Assert.Null((string?)s.Query("project.info", [])!["number"]);
        Assert.False(s.StateFor("me").CanUndo);
    }
}
