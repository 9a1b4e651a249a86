/*
 * Exercises stairs built from library types, following the solved risers, width, railings and type
 * through edits and an undo. Further tests cover stairs drawn from two side lines, and previews
 * and drawings that solve a spec without adding entities. Others push rule sets back onto types
 * and give the space under a stair its styles. Stair builds the shared start: a concrete library
 * type and a stair from (1,1) to (1,5).
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Architecture.ArchitectureSession;

namespace Zensaren.Tests.Architecture;

public class StairsTests
{
    /// <summary>
    /// Takes the first quantity with that name from any of the entity's quantity sets.
    /// </summary>
    static double Q(Session s, string id, string name) =>
        s.Quantities(id).SelectMany(q => q.Quantities).First(q => q.Name == name).Value;

    static (Session, string Type, string Stair) Stair()
    {
        var s = Open();
        var t = s.Run("stairTypeFromLibrary", new JsonObject { ["key"] = "concrete" }).Id();
        var st = s.Run("addStair", new JsonObject { ["storeyId"] = s.Storey(), ["typeId"] = t, ["x"] = 1, ["y"] = 1, ["x2"] = 1, ["y2"] = 5 }).Id();
        return (s, t, st);
    }

    [Fact]
    public void AStairRisesThroughItsStoreyAndFollowsEdits()
    {
        var (s, t, st) = Stair();
        // The run from (1,1) to (1,5) points along +y, hence a rotation of 90.
        Assert.Equal(90, s.Get(st).Num("rotation"), 9);
        // 3 m storey, residential rules: 18 risers of 166.7 mm, 17 treads of 280 mm.
        Assert.Equal(18, Q(s, st, "NumberOfRiser"));
        Assert.Equal(17, Q(s, st, "NumberOfTreads"));
        Assert.Equal(3.0 / 18, Q(s, st, "RiserHeight"), 9);
        var check = s.Ask("stairCheck", new JsonObject { ["id"] = st })!;
        Assert.True((bool)check["ok"]!);
        // stairCheck reports the levels the stair spans, 3 m apart on this storey.
        Assert.Equal(3.0, (double)check["toLevel"]! - (double)check["fromLevel"]!, 9);

        s.Run("updateStair", new JsonObject { ["id"] = st, ["width"] = 1.2 });
        Assert.Equal(1.2, (double)s.Ask("stairCheck", new JsonObject { ["id"] = st })!["width"]!, 9);
        // A blank value hands the width back to the type.
        s.Run("updateStair", new JsonObject { ["id"] = st, ["width"] = null });
        // With the stair's own width cleared, it falls back to the type's 1.0. Undo restores the
        // 1.2 stored on the stair.
        Assert.Equal(1.0, (double)s.Ask("stairCheck", new JsonObject { ["id"] = st })!["width"]!, 9);
        s.Undo();
        Assert.Equal(1.2, s.Get(st).Num("width"));

        // Asked for a height of 5, the right railing is held to 2.5. Turning the right side on
        // makes railingSides "both".
        s.Run("updateStairRailing", new JsonObject { ["id"] = st, ["side"] = "right", ["height"] = 5, ["on"] = true });
        Assert.Equal(2.5, (double)s.Get(st).Attrs["railings"]!["right"]!["height"]!);
        Assert.Equal("both", s.Get(st).Str("railingSides"));
        Assert.Throws<CommandException>(() => s.Run("updateStairRailing", new JsonObject { ["id"] = st, ["side"] = "middle" }));

        var spec = (JsonObject)s.Get(t).Attrs["spec"]!.DeepClone();
        spec["name"] = "Main stair";
        // The spec's name becomes the type's name.
        s.Run("updateStairType", new JsonObject { ["id"] = t, ["spec"] = spec });
        Assert.Equal("Main stair", s.Get(t).Name);
        var ramp = s.Run("stairTypeFromLibrary", new JsonObject { ["key"] = "ramp" }).Id();
        // A ramp spec cannot replace this stair type's spec, and the stair cannot move to the ramp
        // type. A copy made from the edited stair spec is accepted.
        Assert.Throws<CommandException>(() => s.Run("updateStairType", new JsonObject { ["id"] = t, ["spec"] = s.Get(ramp).Attrs["spec"]!.DeepClone() }));
        Assert.Throws<CommandException>(() => s.Run("updateStair", new JsonObject { ["id"] = st, ["typeId"] = ramp }));
        var copy = s.Run("createStairType", new JsonObject { ["spec"] = spec.DeepClone() }).Id();
        s.Run("updateStair", new JsonObject { ["id"] = st, ["typeId"] = copy });
        Assert.Equal(copy, s.Model.RelatingOf(st, "IfcRelDefinesByType")?.Id);
        // A start and end at the same point, with no storey given, throws.
        Assert.Throws<CommandException>(() => s.Run("addStair", new JsonObject { ["typeId"] = t, ["x"] = 1, ["y"] = 1, ["x2"] = 1, ["y2"] = 1 }));
    }

    [Fact]
    public void AStairDrawnBySketchStandsAtItsFootAndRedraws()
    {
        var s = Open();
        // Sides gives two parallel side lines of length l, at x = 0 and x = w, both starting at y
        // = 10.
        static JsonObject Sides(double w, double l) => new()
            { ["boundary"] = new JsonArray(new JsonArray(0, 10, 0, 10 + l), new JsonArray(w, 10, w, 10 + l)) };
        var check = s.Ask("stairSketchCheck", Sides(1, 5))!;
        Assert.True((bool)check["ok"]!);
        var a = Sides(1, 5); a["storeyId"] = s.Storey();
        var st = s.Run("addSketchStair", a).Id();
        // The foot sits midway between the lines at y = 10, so (0.5, 10); widening to 1.2 below
        // moves it to (0.6, 10).
        Assert.Equal("[0.5,10]", s.Get(st).Attrs["at"]!.ToJsonString());
        Assert.Equal(90, s.Get(st).Num("rotation"), 9);
        // The stored sketch reads back in world coordinates.
        Assert.Equal("[[0,10,0,15,0],[1,10,1,15,0]]", s.Ask("stairSketch", new JsonObject { ["id"] = st })!["boundary"]!.ToJsonString());

        var b = Sides(1.2, 5); b["id"] = st;
        s.Run("updateStairSketch", b);
        Assert.Equal("[0.6,10]", s.Get(st).Attrs["at"]!.ToJsonString());
        // Setting the sketch to null leaves stairSketch returning null.
        s.Run("updateStairSketch", new JsonObject { ["id"] = st, ["sketch"] = null });
        Assert.Null(s.Ask("stairSketch", new JsonObject { ["id"] = st }));

        // A side given as one point is refused, as is a sketch on a ramp type.
        var bad = Sides(1, 5); bad["boundary"]![0] = new JsonArray(0, 1);
        Assert.Throws<CommandException>(() => s.Run("addSketchStair", bad));
        var ramp = s.Run("stairTypeFromLibrary", new JsonObject { ["key"] = "ramp" }).Id();
        var onRamp = Sides(1, 5); onRamp["typeId"] = ramp;
        Assert.Throws<CommandException>(() => s.Run("addSketchStair", onRamp));
    }

    [Fact]
    public void PreviewsPlansAndDrawingsSolveAStairOutsideTheModel()
    {
        var (s, t, _) = Stair();
        var spec = s.Get(t).Attrs["spec"]!;
        // The count taken here is compared at the end, showing that the queries add nothing to the
        // model.
        var before = s.Model.Entities.Count();
        Assert.Equal(18, (int)s.Ask("stairPreview", new JsonObject { ["spec"] = spec.DeepClone(), ["height"] = 3 })!["risers"]!);
        // The plan of the first storey (the 1.5 m foundations) needs 9 risers.
        Assert.Equal(9, (int)s.Ask("stairPlan", new JsonObject { ["typeId"] = t })!["risers"]!);
        var drawing = s.Ask("stairDrawing", new JsonObject { ["spec"] = spec.DeepClone(), ["height"] = 3 })!;
        Assert.NotEmpty(drawing["plan"]!["pens"]!.AsArray());
        Assert.NotEmpty(drawing["section"]!["pens"]!.AsArray());
        Assert.Equal(before, s.Model.Entities.Count());
        // A spec given as a string throws.
        Assert.Throws<CommandException>(() => s.Ask("stairPreview", new JsonObject { ["spec"] = "x" }));
    }

    [Fact]
    public void StairRulesComeBackOntoTypesThatStrayed()
    {
        var (s, t, _) = Stair();
        // Residential riser maximum is 0.18. Raising the type's own to 0.2 makes applyStairRules
        // change one type back, and a second run changes none.
        Assert.Equal(0.18, (double)s.Ask("stairRules", new JsonObject { ["set"] = "residential" })!["riserMax"]!, 9);
        var spec = (JsonObject)s.Get(t).Attrs["spec"]!.DeepClone();
        spec["rules"]!["riserMax"] = 0.2;
        s.Run("updateStairType", new JsonObject { ["id"] = t, ["spec"] = spec });
        Assert.Equal(1, (int)s.Run("applyStairRules", new JsonObject())!["changed"]!);
        Assert.Equal(0.18, (double)s.Get(t).Attrs["spec"]!["rules"]!["riserMax"]!, 9);
        Assert.Equal(0, (int)s.Run("applyStairRules", new JsonObject())!["changed"]!);
    }

    [Fact]
    public void TheSpaceUnderAStairTakesAStyleAndKeepsItsNumber()
    {
        var (s, _, st) = Stair();
        var u = s.Run("addUnderStair", new JsonObject { ["stairId"] = st }).Id();
        // The first space is named "Storage cupboard 1". The office style renames it but keeps the
        // " 1" suffix.
        Assert.Equal("Storage cupboard 1", s.Get(u).Name);
        Assert.Equal(st, s.Get(u).Str("host"));
        s.Run("updateUnderStair", new JsonObject { ["id"] = u, ["style"] = "office" });
        Assert.Equal("office", s.Get(u).Str("style"));
        Assert.EndsWith(" 1", s.Get(u).Name);
        Assert.NotEqual("Storage cupboard 1", s.Get(u).Name);
        Assert.NotNull(s.Ask("underStairPreview", new JsonObject { ["id"] = u }));
        Assert.Throws<CommandException>(() => s.Run("updateUnderStair", new JsonObject { ["id"] = u, ["style"] = "nonesuch" }));
        // Passing the space itself as the stair throws.
        Assert.Throws<CommandException>(() => s.Run("addUnderStair", new JsonObject { ["stairId"] = u }));

        // A saved style takes its name into the space's spec; deleting it leaves the space its spec.
        var style = (string)s.Run("saveUnderStairStyle", new JsonObject { ["id"] = u, ["name"] = "Den", ["spec"] = s.Get(u).Attrs["spec"]!.DeepClone() })!["styleId"]!;
        Assert.Equal(style, s.Get(u).Str("style"));
        Assert.Equal("Den", (string)s.Get(u).Attrs["spec"]!["name"]!);
        s.Run("renameUnderStairStyle", new JsonObject { ["styleId"] = style, ["name"] = "Snug" });
        // After deletion the space has no style but keeps the spec name Den, though the style was
        // renamed Snug. Deleting it again throws.
        s.Run("deleteUnderStairStyle", new JsonObject { ["styleId"] = style });
        Assert.Null(s.Get(u).Str("style"));
        Assert.Equal("Den", (string)s.Get(u).Attrs["spec"]!["name"]!);
        Assert.Throws<CommandException>(() => s.Run("deleteUnderStairStyle", new JsonObject { ["styleId"] = style }));
    }
}
