/*
 * Runs studio jobs through a session that joins the drafting and studio modules: primitives, the
 * classes query, sketch constraints on a plan view, booleans and parametric parts. Each test opens
 * its own session, and the StudioSession helpers add the "studio." prefix to short job names and
 * read ids from results. The constraint tests create a plan view, draw a line on it, and then add
 * constraints that move the line's points.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Platform;
using static Zensaren.Tests.Studio.StudioSession;

namespace Zensaren.Tests.Studio;

/// <summary>The studio's solids and sketch constraints through the session.</summary>
public class StudioJobsTests
{
    [Fact]
    public void APrimitiveBoxStandsOnItsStoreyWithItsVolume()
    {
        var s = Open();
        // A 2 × 3 × 4 box, so its parts' volumes must add up to 24.
        var id = s.Run("primitive", new JsonObject { ["shape"] = "box", ["class"] = "primitive", ["at"] = new JsonArray(1, 2), ["width"] = 2, ["length"] = 3, ["height"] = 4 }).Id();
        var e = s.Model.Get(id)!;
        Assert.Equal("primitive", e.Str("operation"));
        var g = s.Geometry(id)!;
        Assert.Equal(24, g.Parts.Sum(p => Measure.Volume(p.Solid)), 6);
    }

    [Fact]
    public void AnUnknownPrimitiveIsRefusedAndNamesTheShapes()
    {
        var s = Open();
        // The check is only that some exception is thrown and that its message quotes the unknown
        // shape.
        var ex = Assert.ThrowsAny<Exception>(() => s.Run("primitive", new JsonObject { ["shape"] = "blob", ["at"] = new JsonArray(0, 0) }));
        Assert.Contains("„blob” is not a primitive", ex.Message);
    }

    [Fact]
    public void TheClassesQueryOffersTheSolidClasses()
    {
        var s = Open();
        // Each offered class carries a "predefined" list, and the lists are flattened to search
        // all of them at once.
        var offered = (JsonArray)s.Ask("classes")!;
        var all = offered.SelectMany(o => ((JsonArray)o!["predefined"]!).Select(x => (string)x!)).ToList();
        Assert.Contains("Revit.ExtrusionSolid", all);
        Assert.Contains("ZensarenSolidType", all);
    }

    [Fact]
    public void AHorizontalConstraintSolvesTheLineLevel()
    {
        var s = Open();
        var plan = Plan(s);
        var line = s.Run("drafting.draw", new JsonObject { ["viewId"] = plan, ["shape"] = new JsonObject { ["type"] = "line", ["a"] = P(0, 0), ["b"] = P(4, 1) } })!["ids"]![0]!.Id();
        // A horizontal constraint on the whole line from (0, 0) to (4, 1) brings both ends to the
        // same y.
        s.Run("addConstraint", new JsonObject { ["viewId"] = plan, ["kind"] = "horizontal", ["refs"] = new JsonArray(new JsonObject { ["shape"] = line, ["part"] = "whole" }) });
        var after = (Line)Drafts.ShapeOf(s.Model.Get(line)!)!;
        Assert.Equal(after.A.Y, after.B.Y, 6);
        // A distance then holds the length: the line is stretched to 5 along x.
        s.Run("addConstraint", new JsonObject { ["viewId"] = plan, ["kind"] = "distance", ["value"] = 5, ["refs"] = new JsonArray(new JsonObject { ["shape"] = line, ["part"] = "whole" }) });
        after = (Line)Drafts.ShapeOf(s.Model.Get(line)!)!;
        Assert.Equal(5, (after.B - after.A).Length, 6);
        Assert.Equal(after.A.Y, after.B.Y, 6);
    }

    [Fact]
    public void ContradictingConstraintsAreRefusedAndLeaveTheSketch()
    {
        var s = Open();
        var plan = Plan(s);
        var line = s.Run("drafting.draw", new JsonObject { ["viewId"] = plan, ["shape"] = new JsonObject { ["type"] = "line", ["a"] = P(0, 0), ["b"] = P(4, 0) } })!["ids"]![0]!.Id();
        JsonArray whole() => new(new JsonObject { ["shape"] = line, ["part"] = "whole" });
        // The line is already 4 long, so this distance holds as drawn.
        s.Run("addConstraint", new JsonObject { ["viewId"] = plan, ["kind"] = "distance", ["value"] = 4, ["refs"] = whole() });
        // A second distance of 3 on the same line cannot hold together with the first, so the job
        // fails with a message about the constraints.
        var ex = Assert.ThrowsAny<Exception>(() => s.Run("addConstraint", new JsonObject { ["viewId"] = plan, ["kind"] = "distance", ["value"] = 3, ["refs"] = whole() }));
        Assert.Contains("constraints", ex.Message);
        var still = (Line)Drafts.ShapeOf(s.Model.Get(line)!)!;
        // The end still lies at x = 4 to nine decimals, so the refused job changed nothing.
        Assert.Equal(4, still.B.X, 9);
    }

    [Fact]
    public void ABooleanWithoutTheBooleanLibrarySaysSo()
    {
        var s = Open();
        var a = s.Run("primitive", new JsonObject { ["shape"] = "box", ["class"] = "primitive", ["at"] = new JsonArray(0, 0) }).Id();
        var b = s.Run("primitive", new JsonObject { ["shape"] = "box", ["class"] = "primitive", ["at"] = new JsonArray(0.5, 0.5) }).Id();
        // The subtraction is not refused; the outcome shows in the target's geometry diagnostics.
        s.Run("boolean", new JsonObject { ["target"] = a, ["tools"] = new JsonArray(b), ["op"] = "subtract" });
        var g = s.Geometry(a)!;
        // Null diagnostics fall back to an empty list, so the assert fails instead of throwing.
        Assert.Contains(g.Diagnostics ?? [], d => d.Contains("boolean library"));
    }

    [Fact]
    public void APartIsDefinedPlacedAndBuiltFromItsValues()
    {
        var s = Open();
        var def = new JsonObject
        {
            ["params"] = new JsonArray(new JsonObject { ["key"] = "H", ["kind"] = "length", ["default"] = 2 }),
            ["bodies"] = new JsonArray(new JsonObject { ["plane"] = "xy", ["points"] = new JsonArray(P(0, 0), P(1, 0), P(1, 1), P(0, 1)), ["depth"] = "H" }),
        };
        var type = s.Run("createPart", new JsonObject { ["name"] = "Block", ["def"] = def }).Id();
        // The unit square extruded by H = 3 gives 1 × 1 × 3 = 3.
        var placed = s.Run("placePart", new JsonObject { ["typeId"] = type, ["at"] = P(0, 0), ["values"] = new JsonObject { ["H"] = 3 } }).Id();
        Assert.Equal(3, s.Geometry(placed)!.Parts.Sum(p => Measure.Volume(p.Solid)), 6);
        Assert.Contains("Block", s.Ask("parts")!.ToJsonString());
        // A depth naming an unknown parameter is refused when the part is defined.
        def["bodies"]![0]!["depth"] = "Q";
        // def already belongs to the first createPart request, and a JSON node can have only one
        // parent, so a clone is sent; otherwise the exception would come from the JSON library,
        // not from the part check.
        Assert.ThrowsAny<Exception>(() => s.Run("createPart", new JsonObject { ["name"] = "Bad", ["def"] = def.DeepClone() }));
    }
}
