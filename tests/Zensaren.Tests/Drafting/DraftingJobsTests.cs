/*
 * Drives the drafting commands end to end through a Session from DraftingSession.Open, the way the
 * engine joins the drafting module. Each command goes through Run, which hands back the command's
 * JSON result, and each assertion reads either that result, a query, or the model's attributes.
 * Every test opens its own session, but within a test the steps build on one another, so later
 * assertions depend on the state earlier commands left behind. Refused input is checked last in
 * each test, as a CommandException thrown out of Run.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drafting;
using Zensaren.Platform;
using static Zensaren.Tests.Drafting.DraftingSession;

namespace Zensaren.Tests.Drafting;

/// <summary>The drafting jobs through Session with the drafting module registered, as the engine joins it.</summary>
public class DraftingJobsTests
{
    /// <summary>
    /// Reads the axis tags in the order Grids.Axes returns them; the assertions compare whole
    /// ordered arrays, so that order is part of what is tested.
    /// </summary>
    static string[] Tags(Session s, string grid) => Grids.Axes(s.Model.Get(grid)!).Select(a => a.Tag).ToArray();

    [Fact]
    public void AGridIsDrawnRetaggedLinedUpAndThinned()
    {
        var s = Open();
        // A vertical axis from (0,0) to (0,8); its result names the grid under "gridId" rather
        // than "id".
        var grid = s.Run("drafting.addAxis", new JsonObject { ["x1"] = 0, ["y1"] = 0, ["x2"] = 0, ["y2"] = 8 }).Id("gridId");
        var pinned = s.Run("probe.member", new JsonObject { ["start"] = P(0, 1), ["end"] = P(0, 5) }).Id();
        // Locks the member to axis "1", addressed as the grid id plus "#" and the tag; the
        // reference and line arrays give the current geometry of the axis and the member.
        s.Run("element.align", new JsonObject { ["ids"] = new JsonArray(pinned), ["referenceId"] = grid + "#1", ["lock"] = true,
            ["reference"] = new JsonArray(P(0, 0), P(0, 8)), ["line"] = new JsonArray(P(0, 1), P(0, 5)) });
        // Retags axis 1 as 9 and stretches it to y2 = 9, so the lock must survive a change of tag.
        s.Run("drafting.updateAxis", new JsonObject { ["gridId"] = grid, ["tag"] = "1", ["newTag"] = "9", ["y2"] = 9 });
        // A member locked to the axis follows it through the retag, and under its new tag after.
        s.Run("drafting.updateAxis", new JsonObject { ["gridId"] = grid, ["tag"] = "9", ["x1"] = 1, ["x2"] = 1 });
        // The axis moved from x = 0 to x = 1, and the locked member's start moved with it onto x =
        // 1.
        Assert.Equal("[1,1.5]", s.Model.Get(pinned)!.Attrs["start"]!.ToJsonString());
        // The made axes join the existing grid and are not put in a new one: the tags below show
        // them after axis 9.
        var made = s.Run("drafting.makeGrid", new JsonObject { ["x"] = new JsonArray(5, 5), ["origin"] = P(10, 0) })!;
        // With spacings one way only, one axis runs across them.
        Assert.Equal("[\"1\",\"2\",\"3\",\"A\"]", made["tags"]!.ToJsonString());
        Assert.Equal(["9", "1", "2", "3", "A"], Tags(s, grid));
        // Renumbering along x rewrites 9,1,2,3 as 1,2,3,4, so all four change, while A, which runs
        // the other way, keeps its tag.
        var renumbered = s.Run("drafting.renumberAxes", new JsonObject { ["gridId"] = grid, ["direction"] = "x" })!;
        Assert.Equal(["1", "2", "3", "4", "A"], Tags(s, grid));
        Assert.Equal(4, (int)renumbered["changed"]!);
        // The four axes across run to the outermost ends of them all.
        Assert.Equal(4, (int)s.Run("drafting.alignAxes", new JsonObject { ["gridId"] = grid })!["aligned"]!);
        // 9 is the end the first axis was given; -1.5 comes from the made axes, because the first
        // axis starts at 0.
        Assert.All(Grids.Axes(s.Model.Get(grid)!).Where(a => a.Tag != "A"), a => Assert.Equal((-1.5, 9.0), (Math.Min(a.A.Y, a.B.Y), Math.Max(a.A.Y, a.B.Y))));
        // Removing axis 4 leaves the remaining tags as they are, without renumbering them.
        s.Run("drafting.removeAxis", new JsonObject { ["gridId"] = grid, ["tag"] = "4" });
        Assert.Equal(["1", "2", "3", "A"], Tags(s, grid));
        // An axis whose two ends coincide, at (1,1), is refused.
        Assert.Throws<CommandException>(() => s.Run("drafting.addAxis", new JsonObject { ["x1"] = 1, ["y1"] = 1, ["x2"] = 1, ["y2"] = 1 }));
    }

    [Fact]
    public void ADimensionStringIsHeldEditedSplitJoinedAndCarriedToAnotherPlan()
    {
        var s = Open();
        var plan = Plan(s);
        var wall = Wall(s);
        // The wall from Wall spans x 0 to 4 along y = 0, so both picked points lie on its edge and
        // both ends report as associated.
        var added = s.Run("drafting.addDimension", new JsonObject { ["viewId"] = plan, ["a"] = P(0, 0), ["b"] = P(4, 0), ["at"] = P(2, -1) })!;
        var dim = added.Id();
        Assert.Equal("[true,true]", added["associated"]!.ToJsonString());
        s.Run("drafting.moveDimension", new JsonObject { ["id"] = dim, ["at"] = P(2, -2) });
        // Inserting a point at x = 1 and then moving it to x = 1.5 splits 0..4 into the segments
        // 1.5 and 2.5 read back below; values are measured along the string, and the points' y
        // plays no part.
        s.Run("drafting.insertDimensionPoint", new JsonObject { ["id"] = dim, ["point"] = P(1, -0.5) });
        s.Run("drafting.moveDimensionPoint", new JsonObject { ["id"] = dim, ["index"] = 1, ["point"] = P(1.5, -0.5) });
        // Overriding segment 1's text with "EQ" leaves the measured values unchanged.
        s.Run("drafting.setDimensionText", new JsonObject { ["id"] = dim, ["segment"] = 1, ["text"] = "EQ" });
        s.Run("drafting.moveDimensionText", new JsonObject { ["id"] = dim, ["segment"] = 0, ["by"] = P(0, 0.5) });
        var read = s.Query("drafting.dimension", new JsonObject { ["id"] = dim })!;
        Assert.Equal("[1.5,2.5]", read["values"]!.ToJsonString());

        // Split gives one dimension per segment, two here; joining them back returns the first id.
        // DeepClone is needed because a JsonNode can have only one parent.
        var parts = s.Run("drafting.splitDimension", new JsonObject { ["id"] = dim })!["ids"]!.AsArray();
        Assert.Equal(2, parts.Count);
        Assert.Equal(dim, s.Run("drafting.joinDimensions", new JsonObject { ["ids"] = parts.DeepClone() }).Id());
        // Removing the middle point merges the two segments back into the single 4.
        s.Run("drafting.removeDimensionPoint", new JsonObject { ["id"] = dim, ["index"] = 1 });
        Assert.Equal("[4]", s.Query("drafting.dimension", new JsonObject { ["id"] = dim })!["values"]!.ToJsonString());

        // With every end still associated there are no orphans, and so nothing to free.
        Assert.Empty(s.Query("drafting.orphans", new JsonObject { ["viewId"] = plan })!.AsArray());
        Assert.Equal(0, (int)s.Run("drafting.freeDimensions", new JsonObject { ["viewId"] = plan })!["freed"]!);
        var other = Plan(s, "GF copy");
        // The copy lands in the other plan under a new id.
        var copy = (string)s.Run("drafting.toView", new JsonObject { ["viewId"] = other, ["ids"] = new JsonArray(dim), ["copy"] = true })!["ids"]![0]!;
        Assert.Equal(other, (string?)Attrs(s, copy)["viewId"]);
        // Setting a value on this linear string is refused; the angular test below accepts the
        // same command on a dimension that holds members.
        Assert.Throws<CommandException>(() => s.Run("drafting.setDimensionValue", new JsonObject { ["id"] = dim, ["value"] = 5 }));
    }

    [Fact]
    public void AnAngleHeldOnTwoMembersTurnsTheSecondAndItsLockKeepsIt()
    {
        var s = Open();
        var plan = Plan(s);
        var a = s.Run("probe.member", new JsonObject { ["start"] = P(0, 0), ["end"] = P(5, 0) }).Id();
        var b = s.Run("probe.member", new JsonObject { ["start"] = P(0, 0), ["end"] = P(0, 5) }).Id();
        // The arms from centre (0,0) to (1,0) and (0,1) open at 90°; the dimension holds members a
        // and b and is locked.
        var dim = s.Run("drafting.addDimension", new JsonObject
        {
            ["viewId"] = plan, ["dimKind"] = "angular", ["c"] = P(0, 0), ["a"] = P(1, 0), ["b"] = P(0, 1), ["at"] = P(1, 1),
            ["holds"] = new JsonArray(new JsonObject { ["element"] = a }, new JsonObject { ["element"] = b }), ["locked"] = true,
        }).Id();
        // Going from 90° to 60° turns b, the second member: its end (0,5) moves to (5·cos 60°,
        // 5·sin 60°), so x = 2.5 as asserted below.
        s.Run("drafting.setDimensionValue", new JsonObject { ["id"] = dim, ["value"] = 60 });
        var read = s.Query("drafting.dimension", new JsonObject { ["id"] = dim })!;
        Assert.Equal(60, (double)read["value"]!, 6);
        Assert.True((bool)read["locked"]!);
        // The lock is kept as a plain attribute under AngleLocks.Key, holding the held angle of
        // 60.
        Assert.Equal(60, (double)Attrs(s, dim)[AngleLocks.Key]!);
        Assert.Equal(2.5, (double)Attrs(s, b)["end"]![0]!, 6);

        // Turning one member on its own would open the locked angle: refused. Both together keep it.
        var turn = new JsonObject { ["ids"] = new JsonArray(b), ["op"] = "rotate", ["center"] = P(0, 0), ["angle"] = 10 };
        Assert.Contains("locked at 60°", Assert.Throws<CommandException>(() => s.Run("probe.move", turn)).Message);
        // Turning both members 10° about the origin keeps the angle, so the move is allowed; a's
        // end (5,0) goes to x = 5·cos(π/18).
        s.Run("probe.move", new JsonObject { ["ids"] = new JsonArray(a, b), ["op"] = "rotate", ["center"] = P(0, 0), ["angle"] = 10 });
        Assert.Equal(Math.Cos(Math.PI / 18) * 5, (double)Attrs(s, a)["end"]![0]!, 6);
    }

    [Fact]
    public void ExteriorAndRoomStringsFollowTheProjectsRules()
    {
        var s = Open();
        var plan = Plan(s);
        Wall(s);
        // Only the exterior offset is set; the query below reads the rules back under the name
        // "drafting." + DimensionRules.Key.
        s.Run("drafting.setDimensionRules", new JsonObject { ["exterior"] = new JsonObject { ["offset"] = 2 } });
        var rules = s.Query("drafting." + DimensionRules.Key, new JsonObject())!;
        Assert.Equal(2, (double)rules["exterior"]!["offset"]!);
        var made = s.Run("drafting.exteriorDimensions", new JsonObject { ["viewId"] = plan })!;
        // Two exterior strings come from the single wall.
        Assert.Equal(2, (int)made["strings"]!);
        // The plan has no rooms, so none are dimensioned, while a negative offset is refused
        // outright.
        Assert.Equal(0, (int)s.Run("drafting.dimensionRooms", new JsonObject { ["viewId"] = plan })!["rooms"]!);
        Assert.Throws<CommandException>(() => s.Run("drafting.dimensionRooms", new JsonObject { ["viewId"] = plan, ["offset"] = -1 }));
    }
}
