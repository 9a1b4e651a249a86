/*
 * Exercises the rebar and structure commands and queries through a Session opened on a new
 * project, with both modules registered. Run executes a command and returns its result node,
 * adding the "rebar." prefix only to names without a dot. Ask does the same for queries. The
 * helpers for views, storeys, bars and columns chain these calls, so each test starts from views
 * on the ground floor. Besides the Session calls, the tests read the model directly through Get,
 * Rebars, ColumnBars and RebarSchedule to check what each command left behind.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Rebar;
using Zensaren.Structure;

namespace Zensaren.Tests.Rebar;

/// <summary>The rebar jobs through Session with the rebar and structure modules registered, as the engine joins them.</summary>
public class RebarJobsTests
{
    static Session Open()
    {
        // The manifest lists core, structure and rebar, matching the two modules in the catalog.
        var s = new Session(ModuleCatalog.Create([new StructureModule(), new RebarModule()]),
            new ProductManifest("test", "Test", ["core", "structure", "rebar"]));
        // New must run before any command, because the helpers look up the ground floor storey of
        // the fresh project.
        s.New();
        return s;
    }

    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        // A name such as "add" becomes "rebar.add", while "view.create" or "structure.addBeam"
        // passes through unchanged.
        s.Execute(command.Contains('.') ? command : "rebar." + command, a, out var r);
        return r;
    }

    static JsonNode Ask(Session s, string query, JsonObject? a = null) => s.Query("rebar." + query, a ?? [])!;
    static string Id(JsonNode? r, string key = "id") => (string)r![key]!;
    static Entity Get(Session s, string id) => s.Model.Get(id)!;
    static string Storey(Session s) => Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id;
    /// <summary>
    /// Every call creates a new view, so a test that calls it twice gets two views.
    /// </summary>
    static string View(Session s, string kind = "plan") => Id(Run(s, "view.create", new JsonObject
        { ["kind"] = kind, ["storeyId"] = Storey(s), ["name"] = kind, ["discipline"] = "Structure" }));
    static JsonArray P(double x, double y) => new(x, y);

    /// <summary>A 6 m straight bar on a plan.</summary>
    static string Bar(Session s, string view, double length = 6) => Id(Run(s, "add", new JsonObject
        { ["viewId"] = view, ["shape"] = "straight", ["at"] = P(0, 0), ["diameter"] = 0.016, ["params"] = new JsonObject { ["length"] = length } }));

    [Fact]
    public void ABarIsDrawnDescribedUpdatedGrippedCopiedAndSplit()
    {
        var s = Open();
        var plan = View(s);
        // A 14 m bar is used so that the describe query flags it as overStock.
        var bar = Bar(s, plan, 14);
        var info = Ask(s, "describe", new JsonObject { ["id"] = bar });
        Assert.Equal(14, (double)info["length"]!, 3);
        Assert.True((bool)info["overStock"]!);

        Run(s, "update", new JsonObject { ["id"] = bar, ["diameter"] = 0.02 });
        Assert.Equal(0.02, Get(s, bar).Num("diameter"));
        Run(s, "grip", new JsonObject { ["id"] = bar, ["key"] = "at", ["point"] = P(1, 2) });
        Assert.Equal("[1,2]", Get(s, bar).Attrs["at"]!.ToJsonString());
        // The copy records the bar it came from under "original".
        var copy = Id(Run(s, "duplicateAs", new JsonObject { ["id"] = bar, ["view"] = "section", ["at"] = P(5, 5) }));
        Assert.Equal(bar, Get(s, copy).Str("original"));

        // The cut from 6 to 7 is an overlap shared by both pieces: the first runs from 0 to 7 (7
        // m) and the second from 6 to 14 (8 m), so 7 + 8 = 15 m, one metre more than the bar.
        var preview = Ask(s, "splitPreview", new JsonObject { ["id"] = bar, ["from"] = 6, ["to"] = 7 });
        Assert.Equal(7, (double)preview["first"]!, 6);
        Assert.Equal(8, (double)preview["second"]!, 6);
        var tail = Id(Run(s, "split", new JsonObject { ["id"] = bar, ["from"] = 6, ["to"] = 7 }), "second");
        Assert.Equal(7, (double)Ask(s, "describe", new JsonObject { ["id"] = bar })["length"]!, 3);
        Assert.Equal(8, (double)Ask(s, "describe", new JsonObject { ["id"] = tail })["length"]!, 3);
        // The split-off piece gets a mark of its own.
        Assert.NotEqual(Rebars.Mark(Get(s, bar)), Rebars.Mark(Get(s, tail)));
    }

    [Fact]
    public void ABarIsSplitOnlyInsideItsLengthWithALap()
    {
        var s = Open();
        var bar = Bar(s, View(s));
        // On a 6 m bar, a cut starting at 0 touches the end, a 0.001 overlap is too short, and a
        // cut from 5 to 7 runs past the bar's end; each throws.
        Assert.Throws<CommandException>(() => Run(s, "split", new JsonObject { ["id"] = bar, ["from"] = 0, ["to"] = 0.5 }));
        Assert.Throws<CommandException>(() => Run(s, "split", new JsonObject { ["id"] = bar, ["from"] = 3, ["to"] = 3.001 }));
        Assert.Throws<CommandException>(() => Run(s, "split", new JsonObject { ["id"] = bar, ["from"] = 5, ["to"] = 7 }));
        // The preview reports a refusal as an "error" field instead of throwing.
        Assert.Equal("The cut is too close to the end.", (string?)Ask(s, "splitPreview", new JsonObject { ["id"] = bar, ["from"] = 0, ["to"] = 1 })["error"]);
    }

    [Fact]
    public void ADistributionIsLaidAtItsStepAndUpdated()
    {
        var s = Open();
        // 3 m at a 0.15 step gives 20 spaces and 21 positions, counting both ends.
        var run = Id(Run(s, "addRun", new JsonObject { ["viewId"] = View(s), ["start"] = P(0, 0), ["end"] = P(3, 0), ["step"] = 0.15 }));
        Assert.Equal(21, (int)Ask(s, "describe", new JsonObject { ["id"] = run })["positions"]!);
        Run(s, "updateRun", new JsonObject { ["id"] = run, ["step"] = 0.2 });
        // A 0.2 step gives 15 spaces and 16 positions.
        Assert.Equal(16, (int)Ask(s, "describe", new JsonObject { ["id"] = run })["positions"]!);
        // A run whose start and end are the same point is refused.
        Assert.Throws<CommandException>(() => Run(s, "addRun", new JsonObject { ["viewId"] = View(s), ["start"] = P(1, 1), ["end"] = P(1, 1) }));
    }

    [Fact]
    public void SettingsAreSetOnTheProjectAndRefusedOutOfRange()
    {
        var s = Open();
        // A partial labels object is accepted, and only the columnBars side is given.
        Run(s, "setSettings", new JsonObject { ["cover"] = 0.04, ["lapLength"] = 0.9, ["labels"] = new JsonObject { ["columnBars"] = new JsonObject { ["side"] = "left" } } });
        var st = Ask(s, "settings");
        Assert.Equal(0.04, (double)st["cover"]!);
        Assert.Equal("left", (string?)st["labels"]!["columnBars"]!["side"]);
        // A 0.5 cover is out of range, and so is a labels entry that is an empty object.
        Assert.Throws<CommandException>(() => Run(s, "setSettings", new JsonObject { ["cover"] = 0.5 }));
        Assert.Throws<CommandException>(() => Run(s, "setSettings", new JsonObject { ["labels"] = new JsonObject { ["beams"] = new JsonObject() } }));
        Assert.Equal("SD40", (string?)Ask(s, "rules")["defaultSteel"]);
    }

    /// <summary>
    /// Two parameters and two legs with a 90° turn between them. The second leg's length is an
    /// expression, so callers can vary it or point it at an undefined parameter.
    /// </summary>
    static JsonObject Shape(string code, string b = "B") => new()
    {
        ["code"] = code, ["label"] = "Hooked",
        ["params"] = new JsonArray(new JsonObject { ["key"] = "A", ["default"] = 1 }, new JsonObject { ["key"] = "B", ["default"] = 0.3 }),
        ["legs"] = new JsonArray(new JsonObject { ["length"] = "A", ["turn"] = 90 }, new JsonObject { ["length"] = b }),
    };

    [Fact]
    public void AProjectShapeIsMadePreviewedUsedChangedWrittenReadAndDeleted()
    {
        var s = Open();
        var shape = Id(Run(s, "createShape", new JsonObject { ["def"] = Shape("21") }));
        var corners = Ask(s, "shapePreview", new JsonObject { ["id"] = shape, ["params"] = new JsonObject { ["A"] = 2 } })["corners"]!.AsArray();
        // Two legs give three corners: start, bend and end.
        Assert.Equal(3, corners.Count);
        var bar = Id(Run(s, "add", new JsonObject { ["viewId"] = View(s), ["shapeId"] = shape, ["at"] = P(0, 0) }));
        // The library counts the bar placed with the shape as one use.
        Assert.Equal(1, (int)Ask(s, "shapeLibrary")["shapes"]![0]!["uses"]!);

        Run(s, "updateShape", new JsonObject { ["id"] = shape, ["def"] = Shape("21", "2*B") });
        // The bar's stored shape definition follows the update.
        Assert.Equal("2*B", (string?)Get(s, bar).Attrs["shapeDef"]!["legs"]![1]!["length"]);
        var text = (string)Ask(s, "exportShapes")["text"]!;
        Run(s, "deleteShape", new JsonObject { ["id"] = shape });
        Assert.Empty(Ask(s, "shapeLibrary")["shapes"]!.AsArray());
        // The text exported before the delete brings the shape back as the library's only entry.
        Run(s, "importShapes", new JsonObject { ["text"] = text });
        Assert.Single(Ask(s, "shapeLibrary")["shapes"]!.AsArray());
        // An empty code is refused, and so is a leg length that names C, which is not a parameter.
        Assert.Throws<CommandException>(() => Run(s, "createShape", new JsonObject { ["def"] = Shape("", "B") }));
        Assert.Throws<CommandException>(() => Run(s, "createShape", new JsonObject { ["def"] = Shape("22", "C") }));
    }

    [Fact]
    public void MarksArePartitionedRenumberedAndLabelsPlaced()
    {
        var s = Open();
        var plan = View(s);
        var a = Id(Run(s, "add", new JsonObject { ["viewId"] = plan, ["at"] = P(0, 0), ["mark"] = 5, ["partition"] = "P1" }));
        var b = Id(Run(s, "add", new JsonObject { ["viewId"] = plan, ["at"] = P(1, 0), ["mark"] = 9, ["partition"] = "P1" }));
        Bar(s, plan);
        // The plain bar has no partition and is listed as "", sorted before "P1".
        Assert.Equal(["", "P1"], Ask(s, "partitions").AsArray().Select(x => (string)x!));
        // Marks 5 and 9 in P1 are renumbered to 1 and 2, which changes both bars.
        Assert.Equal(2, (int)Run(s, "renumber", new JsonObject { ["partition"] = "P1" })!["changed"]!);
        Assert.Equal([1, 2], new[] { Rebars.Mark(Get(s, a)), Rebars.Mark(Get(s, b)) });

        Run(s, "placeLabel", new JsonObject { ["viewId"] = plan, ["owner"] = a, ["key"] = "label", ["at"] = P(2, 2) });
        // Label positions are kept on the view under "owner:key".
        Assert.Equal("[2,2]", Get(s, plan).Attrs["rebarLabels"]![a + ":label"]!["at"]!.ToJsonString());
        // A placeLabel call without an owner is refused.
        Assert.Throws<CommandException>(() => Run(s, "placeLabel", new JsonObject { ["viewId"] = plan, ["key"] = "label" }));
    }

    static JsonObject Rect(double w, double d) => new() { ["kind"] = "rectangle", ["width"] = w, ["depth"] = d };

    /// <summary>A 40×40 column type with one 3 m column on it.</summary>
    static (string Type, string Column) Column(Session s)
    {
        // A 0.4 × 0.4 rectangular section, 3 m high.
        var t = Id(Run(s, "structure.createColumnType", new JsonObject { ["section"] = Rect(0.4, 0.4), ["height"] = 3 }));
        // The column stands at (1, 1) on the ground floor.
        return (t, Id(Run(s, "structure.addColumn", new JsonObject { ["storeyId"] = Storey(s), ["typeId"] = t, ["x"] = 1, ["y"] = 1 })));
    }

    [Fact]
    public void AColumnTypesStirrupsAndBarsAreLaidScheduledAndWritten()
    {
        var s = Open();
        var (type, column) = Column(s);
        // The stirrups are set on the type, so every column of that type gets them.
        Run(s, "setTypeStirrups", new JsonObject { ["id"] = type, ["enabled"] = true, ["diameter"] = 0.008, ["step"] = 0.2, ["pattern"] = "cross" });
        Run(s, "setColumnBars", new JsonObject { ["id"] = type, ["enabled"] = true, ["perFace"] = 3, ["diameter"] = 0.016, ["top"] = "hooks" });
        var spec = ColumnBarsSpec.Of(Get(s, type))!;
        // Enabling the bars gives them a positive mark.
        Assert.True(spec.Mark > 0);
        var laid = ColumnBars.Of(s.Model, Get(s, column), new ColumnBars.Bases(s.Model))!;
        // Three bars per face on a square section share the corners, so 4 × 3 − 4 = 8 bars.
        Assert.Equal(8, laid.Bars.Count);

        var bodies = Ask(s, "bodies");
        Assert.True((int)bodies["triangles"]! > 0);
        var rows = Ask(s, "bendingSchedule")["rows"]!.AsArray();
        Assert.Empty(rows); // bars laid by types have no drawn shape
        // With no drawn shapes, there are no rows for the BVBS export and it throws.
        Assert.Throws<CommandException>(() => Ask(s, "exportBvbs"));
        Assert.Contains(RebarSchedule.Entries(s.Model), e => e.Shape == "Stirrup");
        Assert.Contains(RebarSchedule.Entries(s.Model), e => e.Count == 8 && e.Diameter == 0.016);
        // setColumnBars is refused on a column instead of a type, with an oversized 0.1 diameter,
        // and a 0.001 stirrup step is refused too.
        Assert.Throws<CommandException>(() => Run(s, "setColumnBars", new JsonObject { ["id"] = column }));
        Assert.Throws<CommandException>(() => Run(s, "setColumnBars", new JsonObject { ["id"] = type, ["diameter"] = 0.1 }));
        Assert.Throws<CommandException>(() => Run(s, "setTypeStirrups", new JsonObject { ["id"] = type, ["step"] = 0.001 }));
    }

    [Fact]
    public void ColumnBarsRunOnIntoTheColumnAboveAndHookUnderAFreeTop()
    {
        var s = Open();
        var (type, column) = Column(s);
        // A 0.8 lap sets how far the bars run into a column above.
        Run(s, "setColumnBars", new JsonObject { ["id"] = type, ["enabled"] = true, ["lap"] = 0.8 });
        var free = ColumnBars.Of(s.Model, Get(s, column), new ColumnBars.Bases(s.Model))!;
        Assert.True(free.Hooked);
        // With nothing above, the first bar has three points, ending in a hook under the free top.
        Assert.Equal(3, free.Bars[0].Length);
        // A second column of the same type and storey is added by hand, its attributes copied with
        // a base offset of 3, so it stands on top of the first.
        s.Edit("above", e =>
        {
            var c = Get(s, column);
            var attrs = c.CloneAttrs();
            attrs["baseOffset"] = 3;
            var id = e.NewId();
            e.Add(new Entity(id, "IfcColumn", "above", attrs));
            e.Relate("IfcRelDefinesByType", type, id);
            e.Relate("IfcRelContainedInSpatialStructure", Storey(s), id);
        });
        // A new Bases instance is built, so the added column is picked up.
        var laid = ColumnBars.Of(s.Model, Get(s, column), new ColumnBars.Bases(s.Model))!;
        Assert.False(laid.Hooked);
        // The second point rises 3 m for the column plus the 0.8 lap above the first point.
        Assert.Equal(free.Bars[0][0].Z + 3 + 0.8, laid.Bars[0][1].Z, 6);
    }

    [Fact]
    public void ASetIsLaidInAFootingUpdatedAndDescribed()
    {
        var s = Open();
        // A 0.3 m reinforced concrete layer under a 0.7 m footing, laid 5 m along the x axis.
        var strip = Id(Run(s, "structure.createStripType", new JsonObject
            { ["layers"] = new JsonArray(new JsonObject { ["material"] = "Reinforced concrete", ["thickness"] = 0.3 }), ["footingWidth"] = 0.7 }));
        var f = Id(Run(s, "structure.addStripFooting", new JsonObject { ["storeyId"] = Storey(s), ["typeId"] = strip, ["x1"] = 0, ["y1"] = 0, ["x2"] = 5, ["y2"] = 0 }));
        var set = Id(Run(s, "addSet", new JsonObject { ["host"] = f }));
        var d = Ask(s, "describeSet", new JsonObject { ["id"] = set });
        // The JSON is passed as the failure message, so an empty set shows what was described.
        Assert.True((int)d["bars"]! > 0, d.ToJsonString());
        Run(s, "updateSet", new JsonObject { ["id"] = set, ["diameter"] = 0.016 });
        Assert.Equal(0.016, Get(s, set).Num("diameter"));
        // A set cannot host another set.
        Assert.Throws<CommandException>(() => Run(s, "addSet", new JsonObject { ["host"] = set }));
        Assert.NotEmpty(Ask(s, "bendingSchedule")["rows"]!.AsArray());
        Assert.StartsWith("BF2D@", (string)Ask(s, "exportBvbs")["text"]!);
        // A set excluded from the schedule takes its rows out of the bending schedule.
        Run(s, "updateSet", new JsonObject { ["id"] = set, ["excludeSchedule"] = true });
        Assert.Empty(Ask(s, "bendingSchedule")["rows"]!.AsArray());
    }

    [Fact]
    public void ASectionIsTakenAcrossABeamAndABarLaidAlongItsOutline()
    {
        var s = Open();
        var plan = View(s);
        var beam = Id(Run(s, "structure.addBeam", new JsonObject { ["storeyId"] = Storey(s), ["x1"] = 0, ["y1"] = 0, ["x2"] = 6, ["y2"] = 0 }));
        // Cutting the beam at (3, 0) on the plan returns a section view and an inset id.
        var cut = Run(s, "sectionHere", new JsonObject { ["viewId"] = plan, ["id"] = beam, ["point"] = P(3, 0) })!;
        var section = Id(cut, "viewId");
        Assert.NotNull(cut["insetId"]);
        // The bar is laid on the new section view, along the beam's outline.
        var bar = Id(Run(s, "alongOutline", new JsonObject { ["viewId"] = section, ["hostId"] = beam, ["diameter"] = 0.012 }));
        Assert.Equal(section, Get(s, bar).Str("viewId"));
        // A 1 m cover is refused.
        Assert.Throws<CommandException>(() => Run(s, "alongOutline", new JsonObject { ["viewId"] = section, ["hostId"] = beam, ["cover"] = 1 }));
    }

    [Fact]
    public void APlanDrawsAColumnsBarsEndOnWithTheirLabel()
    {
        var s = Open();
        var plan = View(s);
        var (type, column) = Column(s);
        Run(s, "setColumnBars", new JsonObject { ["id"] = type, ["enabled"] = true, ["perFace"] = 2 });
        // The plan shows a single mark for the column bars, owned by "column:columnBars".
        var mark = Assert.Single(Views.Render(s.Reader, Get(s, plan)).Marks, m => m.Owner == column + ":columnBars");
        // Two per face on a square section give 4 × 2 − 4 = 4 bars.
        Assert.Equal(4, mark.Fills.Count); // each bar a dot
        Assert.NotNull(mark.Data);
    }

    [Fact]
    public void ABarGoesWithTheHostDeletedUnderIt()
    {
        var s = Open();
        var plan = View(s);
        var beam = Id(Run(s, "structure.addBeam", new JsonObject { ["storeyId"] = Storey(s), ["x1"] = 0, ["y1"] = 0, ["x2"] = 6, ["y2"] = 0 }));
        var bar = Id(Run(s, "add", new JsonObject { ["viewId"] = plan, ["at"] = P(1, 0), ["host"] = beam }));
        var other = Bar(s, plan);
        // Earlier warnings are cleared, so the check below sees only those from the delete.
        s.TakeWarnings();
        Run(s, "element.delete", new JsonObject { ["ids"] = new JsonArray(beam) });
        // The bar hosted on the beam goes with it, while the unhosted bar stays.
        Assert.Null(s.Model.Get(bar));
        Assert.NotNull(s.Model.Get(other));
        Assert.Equal(["Bars were deleted with their host."], s.TakeWarnings());
    }
}
