/*
 * Checks moving, copying, rotating and mirroring walls with element.transform, aligning a wall to
 * a drafting grid axis with element.align, and pinning with element.pin. Ends reads a wall's start
 * and end points, and Middle finds the plan centre of any element's box from its frame. Together
 * they show the hosted doors moving with their walls. The pin test checks that pinning blocks
 * moves, both by transform and by an update of the end points, while a rename still goes through.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drafting;
using Zensaren.Platform;
using Zensaren.Tests.Architecture;

namespace Zensaren.Tests.Platform;

/// <summary>element.transform, element.align and element.pin on walls, with the architecture module as the engine joins it.</summary>
public class PlacingJobsTests
{
    /// <summary>
    /// Every test wall is 3 high with an unconnected top.
    /// </summary>
    static string Wall(Session s, double x1, double y1, double x2, double y2) =>
        s.Run("addWall", new() { ["x1"] = x1, ["y1"] = y1, ["x2"] = x2, ["y2"] = y2, ["height"] = 3.0, ["top"] = "unconnected" }).Id();

    /// <summary>
    /// The start point followed by the end point, rounded to 6 places to absorb floating error from
    /// rotations.
    /// </summary>
    static double[] Ends(Session s, string id) =>
        [.. s.Get(id).Attrs["start"]!.AsArray().Concat(s.Get(id).Attrs["end"]!.AsArray()).Select(v => Math.Round((double)v!, 6))];

    /// <summary>The middle of an element's box in plan, whichever corner its frame starts at.</summary>
    static (double X, double Y) Middle(Session s, string id)
    {
        var f = s.Query("element.frame", new JsonObject { ["id"] = id })!;
        double V(string k, int i) => (double)f[k]![i]!;
        // u and w are the middles of the box along the frame's own x and y axes. For example, min
        // (0, 0) and max (2, 1) give u 1 and w 0.5.
        double u = (V("min", 0) + V("max", 0)) / 2, w = (V("min", 1) + V("max", 1)) / 2;
        // The plan point is origin + x·u + y·w. With origin (0, 0) and axes (1, 0) and (0, 1) this
        // gives (1, 0.5).
        return (Math.Round(V("origin", 0) + V("x", 0) * u + V("y", 0) * w, 6), Math.Round(V("origin", 1) + V("x", 1) * u + V("y", 1) * w, 6));
    }

    [Fact]
    public void TwoWallsMoveCopyTurnAndMirrorAndTheirDoorsRideAlong()
    {
        var s = ArchitectureSession.Open();
        var (w1, w2) = (Wall(s, 0, 0, 6, 0), Wall(s, 0, 4, 6, 4));
        var door = s.Run("addDoor", new() { ["wallId"] = w1, ["along"] = 1.5 }).Id();
        s.Run("addDoor", new() { ["wallId"] = w2, ["along"] = 2.0 });
        // Adds both walls' ids to each transform and returns its result.
        JsonNode T(JsonObject a) { a["ids"] = new JsonArray(w1, w2); return s.Run("element.transform", a)!; }
        var (x, y) = Middle(s, door);

        // Both walls are reported as moved. w1 goes from (0, 0)–(6, 0) to (1, 0)–(7, 0), and its
        // door shifts by 1 in x.
        Assert.Equal(2, T(new() { ["op"] = "move", ["by"] = new JsonArray(1, 0) })["moved"]!.AsArray().Count);
        Assert.Equal([1.0, 0, 7, 0], Ends(s, w1));
        Assert.Equal((x + 1, y), Middle(s, door));

        // "copies" maps each original id to its copy's id. w2 at y 4 lands at y 14, and each copy
        // takes its door along, so there are 4 doors.
        var copies = T(new() { ["op"] = "copy", ["by"] = new JsonArray(0, 10) })["copies"]!;
        Assert.Equal([1.0, 14, 7, 14], Ends(s, (string)copies[w2]!));
        Assert.Equal(4, s.Model.Entities.Count(e => e.Class == "IfcDoor"));

        // A quarter turn about (1, 0) takes (X, Y) to (1 - Y, X - 1): the door at (x + 1, y) goes to (1 - y, x).
        T(new() { ["op"] = "rotate", ["center"] = new JsonArray(1, 0), ["angle"] = 90 });
        // w2 at (1, 4)–(7, 4) turns to (1 − 4, 1 − 1) = (−3, 0) and (1 − 4, 7 − 1) = (−3, 6).
        Assert.Equal([-3.0, 0, -3, 6], Ends(s, w2));
        Assert.Equal((1 - y, x), Middle(s, door));

        // Mirrored about x = 5: (X, Y) goes to (10 - X, Y).
        T(new() { ["op"] = "mirror", ["a"] = new JsonArray(5, 0), ["b"] = new JsonArray(5, 1) });
        // After the turn, w1 runs from (1, 0) to (1, 6). Mirroring gives (10 − 1, 0) and (10 − 1,
        // 6), which is (9, 0) and (9, 6).
        Assert.Equal([9.0, 0, 9, 6], Ends(s, w1));
        Assert.Equal((10 - (1 - y), x), Middle(s, door));
    }

    [Fact]
    public void AWallAlignsToAGridAxisAndIsLockedToIt()
    {
        var s = ArchitectureSession.Open(new DraftingModule());
        var w = Wall(s, 1, 0, 1, 6);
        // The axis runs vertically at x 3, and the command returns the id of its grid.
        var grid = (string)s.Run("drafting.addAxis", new() { ["x1"] = 3, ["y1"] = -5, ["x2"] = 3, ["y2"] = 10 })!["gridId"]!;
        s.Run("element.align", new()
        {
            ["ids"] = new JsonArray(w), ["referenceId"] = grid + "#1", ["lock"] = true,
            ["reference"] = ArchitectureSession.Pts([3, -5], [3, 10]), ["line"] = ArchitectureSession.Pts([1, 0], [1, 6]),
        });
        // The wall, which ran along x 1, now runs along x 3, and the lock records the axis kind.
        Assert.Equal([3.0, 0, 3, 6], Ends(s, w));
        Assert.Equal("axis", (string?)s.Get(w).Attrs[Pins.LockedToKey]!["kind"]);
        // A copy comes out free: neither pinned nor locked to the axis.
        var copy = (string)s.Run("element.transform", new() { ["ids"] = new JsonArray(w), ["op"] = "copy", ["by"] = new JsonArray(2, 0) })!["copies"]![w]!;
        Assert.Null(s.Get(copy).Attrs[Pins.LockedToKey]);
    }

    [Fact]
    public void APinnedWallRefusesAMoveAndMovesOnceUnpinned()
    {
        var s = ArchitectureSession.Open();
        var w = Wall(s, 0, 0, 6, 0);
        JsonObject Move() => new() { ["ids"] = new JsonArray(w), ["op"] = "move", ["by"] = new JsonArray(0, 2) };
        s.Run("element.pin", new() { ["ids"] = new JsonArray(w), ["pinned"] = true });
        // While pinned, the wall refuses a transform and an update of its end points, but a rename
        // still goes through.
        Assert.Contains("is pinned", Assert.Throws<CommandException>(() => s.Run("element.transform", Move())).Message);
        JsonObject Shift() => new() { ["id"] = w, ["attrs"] = new JsonObject { ["start"] = new JsonArray(1.0, 0.0), ["end"] = new JsonArray(7.0, 0.0) } };
        Assert.Contains("is pinned", Assert.Throws<CommandException>(() => s.Run("element.update", Shift())).Message);
        s.Run("element.rename", new() { ["id"] = w, ["name"] = "North" });
        Assert.Equal("North", s.Get(w).Name);
        s.Run("element.pin", new() { ["ids"] = new JsonArray(w), ["pinned"] = false });
        s.Run("element.update", Shift());
        s.Run("element.transform", Move());
        // After unpinning, the update shifts the wall to x 1 to 7, and the move then lifts it to y
        // 2.
        Assert.Equal([1.0, 2, 7, 2], Ends(s, w));
    }
}
