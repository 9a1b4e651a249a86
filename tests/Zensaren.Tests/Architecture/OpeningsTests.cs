/*
 * Tests the architecture module's door, window and opening commands, using the ArchitectureSession
 * helpers on a fresh session for each test. Most tests start from a single 6 m wall. Joinery types
 * are created and edited, openings are placed, resized, retyped, flipped and moved, and bay
 * styles, materials, symbols, sill defaults and cut settings are stored and read back. Further
 * tests cover tagging openings on a plan with the drafting module, enlarging a slab opening around
 * a run with the opening maker, and checking which drawing layers a plan cut produces below and
 * through a window.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;

namespace Zensaren.Tests.Architecture;

public class OpeningsTests
{
    static (Session, string) WallSession()
    {
        var s = ArchitectureSession.Open();
        // A 6 m wall along x from the origin, 3 m high with its top unconnected. Id() reads the
        // result whether it is a bare string or an object holding "id".
        return (s, s.Run("addWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 6.0, ["y2"] = 0.0, ["height"] = 3.0, ["top"] = "unconnected" }).Id());
    }

    [Fact]
    public void DoorsAndWindowsFlow()
    {
        var (s, wall) = WallSession();
        // createThaiJoinery yields six types. The first type's spec is cloned and widened to 1.2
        // m, and createJoineryType files the result as an IfcDoorType.
        var types = (JsonArray)s.Run("createThaiJoinery", new())!["ids"]!;
        Assert.Equal(6, types.Count);
        var spec = (JsonObject)s.Get((string)types[0]!).Attrs["spec"]!.DeepClone();
        spec["name"] = "Wide door"; spec["width"] = 1.2;
        // The spec is deep-cloned for every command because a JsonNode can have only one parent,
        // which keeps the local spec free to edit again.
        string wide = s.Run("createJoineryType", new() { ["spec"] = spec.DeepClone() }).Id();
        Assert.Equal("IfcDoorType", s.Get(wide).Class);

        string door = s.Run("addDoor", new() { ["wallId"] = wall, ["along"] = 1.5, ["typeId"] = wide }).Id();
        // The window gets no typeId. Each of the two openings adds its own IfcOpeningElement.
        string window = s.Run("addWindow", new() { ["wallId"] = wall, ["along"] = 4.0 }).Id();
        Assert.Equal(1.2, Openings.SpecOf(s.Model, door)!.Width, 6);
        Assert.Equal(2, s.Model.Entities.Count(e => e.Class == "IfcOpeningElement"));

        s.Run("setJoinerySize", new() { ["ids"] = new JsonArray(window), ["width"] = 1.4 });
        Assert.Equal(1.4, Openings.SpecOf(s.Model, window)!.Width, 6);
        // Switching the door to the second Thai type takes its width, 0.8 m, in place of the 1.2
        // m.
        s.Run("setJoineryType", new() { ["ids"] = new JsonArray(door), ["typeId"] = (string)types[1]! });
        Assert.Equal(0.8, Openings.SpecOf(s.Model, door)!.Width, 6);
        spec["width"] = 1.0;
        s.Run("updateJoineryType", new() { ["id"] = wide, ["spec"] = spec.DeepClone() });
        Assert.Equal(1.0, JoinerySpec.From(s.Get(wide).Attrs["spec"])!.Width, 6);
        var before = s.Get(door).Attrs.ToJsonString();
        s.Run("flipJoinery", new() { ["ids"] = new JsonArray(door), ["axis"] = "x" });
        Assert.NotEqual(before, s.Get(door).Attrs.ToJsonString());
        s.Run("moveOpening", new() { ["ids"] = new JsonArray(window), ["along"] = 4.5 });
        Assert.NotEqual(before, s.Get(window).Attrs.ToJsonString());
        Assert.NotNull(s.Ask("openingReferences", new() { ["id"] = window }));
        Assert.NotNull(s.Ask("joineryPreview", new() { ["spec"] = spec.DeepClone() }));
        // Undo closes the sequence and must not throw after all these jobs.
        s.Undo();
    }

    [Fact]
    public void BareOpeningAndDefaults()
    {
        var (s, wall) = WallSession();
        // A 1 × 1 m hole at 2 m along the wall with a 0.5 m sill. It can be widened to 1.5 m, but
        // a width of 20 m on the 6 m wall is refused.
        string hole = s.Run("addWallOpening", new() { ["wallId"] = wall, ["along"] = 2.0, ["width"] = 1.0, ["height"] = 1.0, ["sill"] = 0.5 }).Id();
        s.Run("updateWallOpening", new() { ["id"] = hole, ["width"] = 1.5 });
        Assert.Equal(1.5, s.Get(hole).Num("width", 0), 6);
        Assert.Throws<CommandException>(() => s.Run("updateWallOpening", new() { ["id"] = hole, ["width"] = 20.0 }));

        // sillFrom is not "finished" until setOpeningDefaults sets it.
        Assert.NotEqual("finished", (string?)s.Ask("openingDefaults")!["sillFrom"]);
        s.Run("setOpeningDefaults", new() { ["sillFrom"] = "finished" });
        Assert.Equal("finished", (string?)s.Ask("openingDefaults")!["sillFrom"]);
        // moveOpening with an empty id list is refused.
        Assert.Throws<CommandException>(() => s.Run("moveOpening", new() { ["ids"] = new JsonArray() }));
    }

    [Fact]
    public void JoineryDisplayAndPlace()
    {
        var (s, wall) = WallSession();
        string window = s.Run("addWindow", new() { ["wallId"] = wall, ["along"] = 3.0 }).Id();
        s.Run("setJoineryOpen", new() { ["ids"] = new JsonArray(window), ["openMode"] = "open" });
        Assert.Equal("open", s.Get(window).Str("openMode"));
        // openMode "ajar", position from "sky", and joinery data set on a wall are each refused.
        Assert.Throws<CommandException>(() => s.Run("setJoineryOpen", new() { ["ids"] = new JsonArray(window), ["openMode"] = "ajar" }));
        s.Run("setJoineryPosition", new() { ["ids"] = new JsonArray(window), ["position"] = new JsonObject { ["from"] = "interior", ["distance"] = 0.05 } });
        Assert.Equal("interior", (string)s.Get(window).Attrs["position"]!["from"]!);
        Assert.Throws<CommandException>(() => s.Run("setJoineryPosition", new() { ["ids"] = new JsonArray(window), ["position"] = new JsonObject { ["from"] = "sky" } }));
        Assert.Throws<CommandException>(() => s.Run("setJoineryData", new() { ["ids"] = new JsonArray(wall) }));
    }

    [Fact]
    public void BayStylesMaterialsAndSymbols()
    {
        var (s, wall) = WallSession();
        string window = s.Run("addWindow", new() { ["wallId"] = wall, ["along"] = 3.0 }).Id();
        var type = s.Model.RelatingOf(window, "IfcRelDefinesByType")!;
        var spec = (JsonObject)type.Attrs["spec"]!.DeepClone();
        // The window's type spec has no "bay", so saving it as a bay style is refused. Once a box
        // bay is added, the save returns a styleId.
        Assert.Throws<CommandException>(() => s.Run("saveBayStyle", new() { ["name"] = "Flat", ["spec"] = spec.DeepClone() }));
        spec["bay"] = new JsonObject { ["kind"] = "box" };
        string style = (string)s.Run("saveBayStyle", new() { ["name"] = "Box bay", ["spec"] = spec.DeepClone() })!["styleId"]!;
        s.Run("renameBayStyle", new() { ["styleId"] = style, ["name"] = "Deep box" });
        Assert.Equal("Deep box", (string)ProjectStyles.Of(s.Model, "bayStyles", style)!["label"]!);
        s.Run("deleteBayStyle", new() { ["styleId"] = style });
        Assert.Empty(ProjectStyles.All(s.Model, "bayStyles"));
        // Deleting a style that is already gone is refused.
        Assert.Throws<CommandException>(() => s.Run("deleteBayStyle", new() { ["styleId"] = style }));

        // Materials are set on the type, and the window's spec reads them through that type.
        s.Run("joineryMaterials", new() { ["id"] = type.Id, ["materials"] = new JsonObject { ["frame"] = "Oak" } });
        Assert.Equal("Oak", Openings.SpecOf(s.Model, window)!.Materials!.Frame);
        s.Run("joinerySymbols", new() { ["convention"] = "hinge", ["windowSwing"] = "dashed" });
        Assert.Equal("dashed", Joinery.WindowSwing(s.Model));
        Assert.Throws<CommandException>(() => s.Run("joinerySymbols", new() { ["convention"] = "knob" }));

        string hole = Openings.OpeningOf(s.Model, window)!.Id;
        // cutThrough is stored on the window's opening, not on the window. Calling without the
        // flag removes the attribute.
        s.Run("setCutThrough", new() { ["ids"] = new JsonArray(window), ["cutThrough"] = false });
        Assert.False((bool)s.Get(hole).Attrs["cutThrough"]!);
        s.Run("setCutThrough", new() { ["ids"] = new JsonArray(window) });
        Assert.Null(s.Get(hole).Attrs["cutThrough"]);
        // The window placed before sillFrom was set to "finished" refuses reachStructure. The one
        // added afterwards accepts it.
        Assert.Throws<CommandException>(() => s.Run("setReachStructure", new() { ["ids"] = new JsonArray(window), ["reachStructure"] = true }));
        s.Run("setOpeningDefaults", new() { ["sillFrom"] = "finished" });
        string low = s.Run("addWindow", new() { ["wallId"] = wall, ["along"] = 1.0 }).Id();
        s.Run("setReachStructure", new() { ["ids"] = new JsonArray(low), ["reachStructure"] = true });
        Assert.True(OpeningSills.ReachesStructure(Openings.OpeningOf(s.Model, low)!));
    }

    [Fact]
    public void TagOpeningsOnPlan()
    {
        // Tags are drafting annotations, so the drafting module joins the session.
        var s = new Session(ModuleCatalog.Create([new ArchitectureModule(), new Zensaren.Drafting.DraftingModule()]), new ProductManifest("test", "Test", ["core", "architecture", "drafting"]));
        s.New();
        var plan = s.Model.OfClass("ZensarenView").First(v => v.Str("kind") == "plan" && v.Str("storeyId") == s.Storey());
        string wall = s.Run("addWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 6.0, ["y2"] = 0.0, ["storeyId"] = s.Storey() }).Id();
        s.Run("addDoor", new() { ["wallId"] = wall, ["along"] = 1.5 });
        s.Run("addWindow", new() { ["wallId"] = wall, ["along"] = 4.0 });
        // Both the door and the window are tagged. Passing a wall id as the view is refused.
        Assert.Equal(2, (int)s.Run("tagOpenings", new() { ["viewId"] = plan.Id })!["tagged"]!);
        Assert.Throws<CommandException>(() => s.Run("tagOpenings", new() { ["viewId"] = wall }));
    }

    [Fact]
    public void AFloorOpeningEnlargedForARunKeepsTheClearanceRoundIt()
    {
        var s = ArchitectureSession.Open();
        string slab = s.Run("addSlab", new() { ["points"] = ArchitectureSession.Pts([0, 0], [6, 0], [6, 6], [0, 6]) }).Id();
        string hole = s.Run("addSlabOpening", new() { ["points"] = ArchitectureSession.Pts([2, 2], [2.4, 2], [2.4, 2.4], [2, 2.4]) }).Id();
        // A run 0.8 by 0.2 in plan, reaching 0.5 past the hole's side at x 2.4.
        var run = Prism.Box(new Vec3(2.5, 2.2, 0), 0.8, 0.2, 2)!;
        var maker = s.Catalog.All<IOpeningMaker>().Single();
        // The enlargement runs inside one Edit, with a 0.05 clearance.
        s.Edit("Enlarge", edit => maker.Enlarge(edit, s.Get(slab), s.Get(hole), [run], new OpeningRequest(0.05, false, new CutOrder.MepCut(Step: 0))));
        // The hole keeps its old sides and clears the run's far end by the 50 mm, as a wall's does.
        var contour = Slabs.Contour(s.Get(hole));
        // The near side stays at 2 and the far side moves to 2.9 + 0.05 = 2.95.
        Assert.Equal(2, contour.Min(p => p.X), 6);
        Assert.Equal(2.95, contour.Max(p => p.X), 6);
    }

    [Fact]
    public void APlanCutUnderAWindowsSillSeesItOverheadAndOneThroughItCutsIt()
    {
        var s = ArchitectureSession.Open();
        string wall = s.Run("addWall", new() { ["x1"] = 0.0, ["y1"] = 0.0, ["x2"] = 8.0, ["y2"] = 0.0, ["storeyId"] = s.Storey() }).Id();
        s.Run("addWindow", new() { ["wallId"] = wall, ["along"] = 4.0, ["sill"] = 0.9, ["width"] = 1.2, ["height"] = 1.4 });
        // Creates a plan view at the given cut height and lists the layers of its drawing's pens.
        IEnumerable<string?> Layers(double cut)
        {
            s.Execute("view.create", new JsonObject { ["kind"] = "plan", ["storeyId"] = s.Storey(), ["cutHeight"] = cut }, out var v);
            return s.Query("view.drawing", new JsonObject { ["id"] = v.Id() })!["pens"]!.AsArray().Select(p => (string?)p!["layer"]);
        }
        // The window spans 0.9 to 2.3 m. A cut at 0.5, below its sill, draws it on OVERHEAD; a cut
        // at 1.2, through it, does not.
        Assert.Contains("OVERHEAD", Layers(0.5));
        Assert.DoesNotContain("OVERHEAD", Layers(1.2));
    }
}
