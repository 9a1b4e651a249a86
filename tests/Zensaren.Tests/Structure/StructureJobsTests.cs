/*
 * Drives the structure module's commands through a Session built the way the engine builds it, and
 * checks the model, quantities, joins and geometry each command leaves behind. Every test opens a
 * fresh session, and the helpers add the "structure." prefix and read ids back from the JSON
 * results. Types are created before the elements that use them, and a column must already stand
 * before padsUnderColumns can find it. Refused commands are checked as CommandException throws out
 * of Execute.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Tests.Structure;

/// <summary>The structure jobs through Session with the structure module registered, as the engine joins it.</summary>
public class StructureJobsTests
{
    /// <summary>
    /// Only the structure module is registered; New() must run first, since every command and the
    /// Storey lookup work on the model it starts.
    /// </summary>
    static Session Open()
    {
        var s = new Session(ModuleCatalog.Create([new StructureModule()]), new ProductManifest("test", "Test", ["core", "structure"]));
        s.New();
        return s;
    }

    /// <summary>
    /// A refused command throws out of Execute instead of returning, which the Assert.Throws checks
    /// rely on.
    /// </summary>
    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        s.Execute("structure." + command, a, out var r);
        return r;
    }

    /// <summary>
    /// Commands that make one element return its id under "id".
    /// </summary>
    static string Id(JsonNode? r) => (string)r!["id"]!;
    /// <summary>
    /// Commands that make several elements return their ids as an array under "ids".
    /// </summary>
    static string[] Ids(JsonNode? r) => r!["ids"]!.AsArray().Select(n => (string)n!).ToArray();
    static Entity Get(Session s, string id) => s.Model.Get(id)!;
    /// <summary>
    /// First throws if the new model holds no storey named Ground floor.
    /// </summary>
    static string Storey(Session s) => Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id;
    /// <summary>
    /// Takes the first quantity of that name across all quantity sets of that name; First throws
    /// when it is missing, so an absent quantity fails the test.
    /// </summary>
    static double Sum(Session s, string id, string set, string name) =>
        s.Quantities(id).Where(q => q.Name == set).SelectMany(q => q.Quantities).First(q => q.Name == name).Value;
    /// <summary>
    /// A rectangular section, width and depth in metres, as the type commands take it.
    /// </summary>
    static JsonObject Rect(double w, double d) => new() { ["kind"] = "rectangle", ["width"] = w, ["depth"] = d };

    [Fact]
    public void AColumnIsTypedPlacedMovedRetypedAndItsTypeChanged()
    {
        var s = Open();
        // A 0.4 × 0.4 m section is named by its sides in centimetres: 40×40.
        var t = Id(Run(s, "createColumnType", new JsonObject { ["section"] = Rect(0.4, 0.4), ["height"] = 3.2 }));
        Assert.Equal("Column 40×40", Get(s, t).Name);
        var c = Id(Run(s, "addColumn", new JsonObject { ["storeyId"] = Storey(s), ["typeId"] = t, ["x"] = 1, ["y"] = 2 }));
        // Net volume is section area times type height: 0.4 × 0.4 × 3.2 = 0.512 m³, to six
        // decimals.
        Assert.Equal(0.4 * 0.4 * 3.2, Sum(s, c, "Qto_ColumnBaseQuantities", "NetVolume"), 6);

        // Only y and rotation are sent; x stays 1, so the stored point becomes [1,5].
        Run(s, "updateColumn", new JsonObject { ["id"] = c, ["y"] = 5, ["rotation"] = 90 });
        Assert.Equal("[1,5]", Get(s, c).Attrs["at"]!.ToJsonString());
        Assert.Equal(90, Get(s, c).Num("rotation"));

        // An auto-named type follows its new section, and its columns take the new name.
        Run(s, "updateType", new JsonObject { ["id"] = t, ["section"] = Rect(0.5, 0.3) });
        Assert.Equal("Column 50×30", Get(s, t).Name);
        Assert.Equal("Column 50×30", Get(s, c).Name);
        // A zero height is refused.
        Assert.Throws<CommandException>(() => Run(s, "updateType", new JsonObject { ["id"] = t, ["height"] = 0 }));

        // A section may also be given as a profile string; the given name is stored trimmed.
        var other = Id(Run(s, "createColumnType", new JsonObject { ["name"] = " HEA ", ["section"] = "HEA 240" }));
        Assert.Equal("HEA", Get(s, other).Name);
        Run(s, "setType", new JsonObject { ["typeId"] = other, ["id"] = c });
        // setType is checked through the IfcRelDefinesByType relation the column now points to.
        Assert.Equal(other, TypeOf(s, c));
        var beamType = Id(Run(s, "createBeamType", new JsonObject { ["section"] = Rect(0.3, 0.5) }));
        // A beam type cannot be given to a column.
        Assert.Throws<CommandException>(() => Run(s, "setType", new JsonObject { ["typeId"] = beamType, ["id"] = c }));
    }

    /// <summary>
    /// The entity on the relating side of the element's IfcRelDefinesByType relation, or null when
    /// it has none.
    /// </summary>
    static string? TypeOf(Session s, string id) => s.Model.RelatingOf(id, "IfcRelDefinesByType")?.Id;

    [Fact]
    public void ColumnsStandWhereGridAxesCrossOnce()
    {
        var s = Open();
        static JsonObject Axis(string tag, double x1, double y1, double x2, double y2) =>
            new() { ["tag"] = tag, ["a"] = new JsonArray(x1, y1), ["b"] = new JsonArray(x2, y2) };
        // The grid is written straight into the model in one edit, not through a structure
        // command.
        s.Edit("grid", e => e.Add(new Entity(e.NewId(), "IfcGrid", "Grid", new JsonObject
        {
            ["axes"] = new JsonArray(Axis("1", 0, -1, 0, 9), Axis("2", 6, -1, 6, 9), Axis("A", -1, 0, 9, 0), Axis("B", -1, 8, 2, 8)),
        })));
        // Axes 1 (x = 0) and 2 (x = 6) run from y −1 to 9; A (y = 0) runs from x −1 to 9, but B (y
        // = 8) only from x −1 to 2.
        var made = Ids(Run(s, "addColumnsAtGrid", new JsonObject { ["storeyId"] = Storey(s) }));
        // 1/A, 2/A and 1/B cross; B stops short of axis 2.
        Assert.Equal(["[0,0]", "[0,8]", "[6,0]"], made.Select(id => Get(s, id).Attrs["at"]!.ToJsonString()).Order());
        // Running it again on the same storey is refused, so each crossing gets a single column.
        Assert.Throws<CommandException>(() => Run(s, "addColumnsAtGrid", new JsonObject { ["storeyId"] = Storey(s) }));
    }

    [Fact]
    public void ABeamBetweenColumnsIsTrimmedJoinedFlippedMovedAndRestyled()
    {
        var s = Open();
        var st = Storey(s);
        // Two columns placed without a type, at x = 0 and x = 6.
        foreach (var x in new[] { 0.0, 6.0 }) Run(s, "addColumn", new JsonObject { ["storeyId"] = st, ["x"] = x, ["y"] = 0 });
        var t = Id(Run(s, "createBeamType", new JsonObject { ["section"] = Rect(0.25, 0.4) }));
        Assert.Equal("Beam 25×40", Get(s, t).Name);
        // The beam is drawn between the column centres, 6 m apart.
        var b1 = Id(Run(s, "addBeam", new JsonObject { ["storeyId"] = st, ["typeId"] = t, ["x1"] = 0, ["y1"] = 0, ["x2"] = 6, ["y2"] = 0 }));
        // The 300 mm columns take 150 mm off each end: 5.7 m of beam are left.
        Assert.Equal(5.7, Sum(s, b1, "Qto_BeamBaseQuantities", "Length"), 6);
        // 0.25 × 0.4 × 5.7 = 0.57 m³, so the volume follows the trimmed length.
        Assert.Equal(0.25 * 0.4 * 5.7, Sum(s, b1, "Qto_BeamBaseQuantities", "NetVolume"), 6);

        // b2 starts at b1's end at (6, 0) and turns 90°, so the two beams form a joined corner.
        var b2 = Id(Run(s, "addBeam", new JsonObject { ["storeyId"] = st, ["typeId"] = t, ["x1"] = 6, ["y1"] = 0, ["x2"] = 6, ["y2"] = 4 }));
        var join = Joins.Between(s.Model, b1, b2)!;
        // A new corner is joined with a mitre, until restyleJoins turns it to butt.
        Assert.Equal("mitre", (string?)join.Attrs!["style"]);
        Run(s, "restyleJoins", new JsonObject { ["ids"] = new JsonArray(b1, b2), ["style"] = "butt" });
        Assert.Equal("butt", (string?)Joins.Between(s.Model, b1, b2)!.Attrs!["style"]);

        // Flip toggles: the first call sets flipped to true, and the second removes the attribute
        // instead of storing false.
        Run(s, "flip", new JsonObject { ["ids"] = new JsonArray(b1) });
        Assert.True(Get(s, b1).Bool("flipped"));
        Run(s, "flip", new JsonObject { ["ids"] = new JsonArray(b1) });
        Assert.Null(Get(s, b1).Attrs["flipped"]);

        // Only the end is sent, so the start stays at (6, 0); arc is stored as given.
        Run(s, "updatePath", new JsonObject { ["id"] = b2, ["x2"] = 6, ["y2"] = 8, ["arc"] = 0.5 });
        Assert.Equal("[6,8]", Get(s, b2).Attrs["end"]!.ToJsonString());
        Assert.Equal(0.5, Get(s, b2).Num("arc"));
    }

    [Fact]
    public void BeamCommandsRefuseWhatTheyCannotDo()
    {
        var s = Open();
        var st = Storey(s);
        var c = Id(Run(s, "addColumn", new JsonObject { ["storeyId"] = st, ["x"] = 0, ["y"] = 0 }));
        var b = Id(Run(s, "addBeam", new JsonObject { ["storeyId"] = st, ["x1"] = 3, ["y1"] = 3, ["x2"] = 8, ["y2"] = 3 }));
        // A beam 0.5 mm long is refused.
        Assert.Throws<CommandException>(() => Run(s, "addBeam", new JsonObject { ["storeyId"] = st, ["x1"] = 1, ["y1"] = 1, ["x2"] = 1.0005, ["y2"] = 1 }));
        // A column can neither be flipped nor have its path updated.
        Assert.Throws<CommandException>(() => Run(s, "flip", new JsonObject { ["ids"] = new JsonArray(c) }));
        Assert.Throws<CommandException>(() => Run(s, "updatePath", new JsonObject { ["id"] = c, ["x1"] = 1 }));
        // b runs from (3, 3) to (8, 3), clear of the column at the origin, and has no join to
        // restyle.
        Assert.Throws<CommandException>(() => Run(s, "restyleJoins", new JsonObject { ["ids"] = new JsonArray(b), ["style"] = "butt" }));
        // A beam that lies wholly in a column has no span left, and so no body.
        var inside = Id(Run(s, "addBeam", new JsonObject { ["storeyId"] = st, ["x1"] = -0.1, ["y1"] = 0, ["x2"] = 0.1, ["y2"] = 0 }));
        // Geometry still comes back, but with no parts.
        Assert.Empty(s.Geometry(inside)!.Parts);
    }

    [Fact]
    public void StripAndPadFootingsAreTypedLaidJoinedAndLevelled()
    {
        var s = Open();
        var st = Storey(s);
        // One 0.3 m layer of reinforced concrete on a 0.7 m footing.
        var strip = Id(Run(s, "createStripType", new JsonObject
        {
            ["layers"] = new JsonArray(new JsonObject { ["material"] = "Reinforced concrete", ["thickness"] = 0.3 }), ["footingWidth"] = 0.7,
        }));
        // Named from the 0.3 m thickness in centimetres.
        Assert.Equal("SF 30", Get(s, strip).Name);
        var f1 = Id(Run(s, "addStripFooting", new JsonObject { ["storeyId"] = st, ["typeId"] = strip, ["x1"] = 0, ["y1"] = 0, ["x2"] = 5, ["y2"] = 0 }));
        var f2 = Id(Run(s, "addStripFooting", new JsonObject { ["storeyId"] = st, ["typeId"] = strip, ["x1"] = 5, ["y1"] = 0, ["x2"] = 5, ["y2"] = 4 }));
        // f2 starts where f1 ends, at (5, 0), so the two are joined.
        Assert.NotNull(Joins.Between(s.Model, f1, f2));
        // Unlike a column, a strip footing can be flipped.
        Run(s, "flip", new JsonObject { ["ids"] = new JsonArray(f1) });

        // One step of 1.2 × 1.0 × 0.5 m, with its bottom at −1.5.
        var pad = Id(Run(s, "createPadType", new JsonObject
        {
            ["steps"] = new JsonArray(new JsonObject { ["length"] = 1.2, ["width"] = 1.0, ["height"] = 0.5 }), ["bottom"] = -1.5,
        }));
        Assert.Equal("PF 120×100", Get(s, pad).Name);
        var col = Id(Run(s, "addColumn", new JsonObject { ["storeyId"] = st, ["x"] = 10, ["y"] = 0 }));
        // One pad is made under each column on the storey, here the one at (10, 0).
        var pads = Ids(Run(s, "padsUnderColumns", new JsonObject { ["storeyId"] = st, ["typeId"] = pad }));
        Assert.Equal("[10,0]", Get(s, Assert.Single(pads)).Attrs["at"]!.ToJsonString());
        // A second run finds the column already padded and makes nothing, where addColumnsAtGrid
        // refuses.
        Assert.Empty(Ids(Run(s, "padsUnderColumns", new JsonObject { ["storeyId"] = st, ["typeId"] = pad })));
        var lone = Id(Run(s, "addPadFooting", new JsonObject { ["storeyId"] = st, ["typeId"] = pad, ["x"] = 20, ["y"] = 0 }));

        // padLevel reports how a pad's level is set: "column" with the column it sits under, or
        // "storey" for a pad with none.
        JsonNode? Level(string id) => s.Query("structure.padLevel", new JsonObject { ["id"] = id });
        Assert.Equal("column", (string?)Level(pads[0])!["rule"]);
        Assert.Equal(col, (string?)Level(pads[0])!["column"]!["id"]);
        Assert.Equal("storey", (string?)Level(lone)!["rule"]);
        // Fixing the top at −0.4 puts the 0.5 m step's bottom at −0.4 − 0.5 = −0.9.
        Run(s, "setPadLevel", new JsonObject { ["ids"] = new JsonArray(pads[0], lone), ["top"] = -0.4 });
        Assert.Equal(-0.9, (double)Level(lone)!["bottom"]!, 6);
        // follow sets the pad back to following its column.
        Run(s, "setPadLevel", new JsonObject { ["ids"] = new JsonArray(pads[0]), ["follow"] = true });
        Assert.Equal("column", (string?)Level(pads[0])!["rule"]);

        // Neither top nor follow is given, so the command is refused.
        Assert.Throws<CommandException>(() => Run(s, "setPadLevel", new JsonObject { ["ids"] = new JsonArray(lone) }));
        // Strip footings take no pad level and no pad type, and padLevel gives null for them.
        Assert.Throws<CommandException>(() => Run(s, "setPadLevel", new JsonObject { ["ids"] = new JsonArray(f1), ["top"] = 0 }));
        Assert.Throws<CommandException>(() => Run(s, "setType", new JsonObject { ["typeId"] = pad, ["id"] = f1 }));
        Assert.Null(Level(f1));
    }

    [Fact]
    public void AProfiledStripEndingAgainstAnotherRunsOnToItsFarFace()
    {
        var s = Open();
        var st = Storey(s);
        // The layered run's layers lie off its axis, more of them on the side the other comes from.
        var run = Id(Run(s, "addStripFooting", new JsonObject { ["storeyId"] = st, ["stem"] = true, ["x1"] = -3, ["y1"] = 0, ["x2"] = 3, ["y2"] = 0 }));
        var ending = Id(Run(s, "addStripFooting", new JsonObject { ["storeyId"] = st, ["stem"] = false, ["x1"] = 0, ["y1"] = -3, ["x2"] = 0, ["y2"] = 0 }));
        // The run lies along x at y = 0 and the ending strip comes up from y = −3, so the frame's
        // YMax is the run's far face.
        var far = StripFootings.Frame(Get(s, run), s.Model)!.YMax;
        // The ending strip's plan outline reaches exactly that far face.
        Assert.Equal(far, s.Geometry(ending)!.Plan!.Single(p => p.Kind == "outline").Points.Max(p => p.Y), 6);
    }
}
