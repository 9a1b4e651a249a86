/*
 * Exercises drafted linework, layers, texts with leaders, draw order and tags through a session
 * from DraftingSession. The shape tests edit a few lines in sequence, so each expected shape
 * follows from the one before it, and lines drawn earlier serve as cutting edges and boundaries
 * for later picks. Shapes are compared as serialized JSON, while draw order is compared through
 * the ranks DrawOrder.Of reads. Each test ends with the input a command refuses.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Drafting.Cad;
using Zensaren.Platform;
using static Zensaren.Tests.Drafting.DraftingSession;

namespace Zensaren.Tests.Drafting;

/// <summary>Drafted linework, layers, texts, draw order and tags through the session.</summary>
public class DraftingShapesTests
{
    /// <summary>
    /// Compares serialized JSON, so the key order matters; the expected values are built with Line,
    /// which writes type, a and b in that same order.
    /// </summary>
    static string Shape(Session s, string id) => Attrs(s, id)["shape"]!.ToJsonString();

    [Fact]
    public void DraftedLinesAreChangedMovedOffsetTrimmedCorneredJoinedExplodedAndHatched()
    {
        var s = Open();
        var plan = Plan(s);
        // a runs along y = 0 from x 0 to 4, and b crosses it upright at x = 2.
        var a = Draw(s, plan, Line(0, 0, 4, 0));
        var b = Draw(s, plan, Line(2, -1, 2, 3));
        s.Run("drafting.updateDraft", new JsonObject { ["id"] = a, ["color"] = "#ff0000" });
        Assert.Equal("#ff0000", (string?)Attrs(s, a)["color"]);
        s.Run("drafting.transform", new JsonObject { ["op"] = "move", ["by"] = P(0, 1), ["ids"] = new JsonArray(a) });
        Assert.Equal(Line(0, 1, 4, 1).ToJsonString(), Shape(s, a));
        // Offsetting a by 1 toward the point (0,5) puts the parallel copy at y = 2.
        var parallel = s.Run("drafting.offset", new JsonObject { ["id"] = a, ["side"] = P(0, 5), ["distance"] = 1 }).Id();
        Assert.Equal(Line(0, 2, 4, 2).ToJsonString(), Shape(s, parallel));
        // The pick at x = 3 lies past the crossing with b at x = 2, so that piece is cut away and
        // 0..2 remains.
        s.Run("drafting.trim", new JsonObject { ["id"] = a, ["at"] = P(3, 1) });
        Assert.Equal(Line(0, 1, 2, 1).ToJsonString(), Shape(s, a));
        // The parallel line is cut at the line x = 3 and keeps the side of the pick at x = 1, so
        // its end moves from 4 to 3.
        s.Run("drafting.trimExtend", new JsonObject { ["id"] = parallel, ["at"] = P(1, 2), ["line"] = new JsonArray(P(3, -5), P(3, 5)) });
        Assert.Equal(Line(0, 2, 3, 2).ToJsonString(), Shape(s, parallel));
        Draw(s, plan, Line(6, -5, 6, 5));
        // The pick near a's end at x = 2 extends that end to the next drawn boundary, the line at
        // x = 6.
        s.Run("drafting.extend", new JsonObject { ["id"] = a, ["at"] = P(1.9, 1) });
        Assert.Equal(Line(0, 1, 6, 1).ToJsonString(), Shape(s, a));

        var c = Draw(s, plan, Line(10, 0, 14, 0));
        var d = Draw(s, plan, Line(10, 1, 10, 5));
        // c and d would meet at the corner (10,0); a chamfer distance of 0.5 trims c back to start
        // at x = 10.5.
        s.Run("drafting.chamfer", new JsonObject { ["a"] = c, ["b"] = d, ["atA"] = P(12, 0), ["atB"] = P(10, 3), ["d1"] = 0.5 });
        Assert.Equal(Line(10.5, 0, 14, 0).ToJsonString(), Shape(s, c));
        var g = Draw(s, plan, Line(0, 10, 4, 10));
        var h = Draw(s, plan, Line(0, 11, 0, 14));
        // The fillet of radius 0.5 at the corner (0,10) trims g to start at x = 0.5 and adds a new
        // arc, whose id is returned.
        var arc = s.Run("drafting.fillet", new JsonObject { ["a"] = g, ["b"] = h, ["atA"] = P(2, 10), ["atB"] = P(0, 12), ["radius"] = 0.5 }).Id();
        Assert.Equal(Line(0.5, 10, 4, 10).ToJsonString(), Shape(s, g));
        Assert.Equal("arc", (string?)Attrs(s, arc)["shape"]!["type"]);
        var e = Draw(s, plan, Line(20, 0, 21, 0));
        var f = Draw(s, plan, Line(21, 0, 21, 1));
        // e and f share the point (21,0), so f is merged into e and deleted; exploding e then
        // gives back two pieces.
        var joined = s.Run("drafting.join", new JsonObject { ["ids"] = new JsonArray(e, f) })!;
        Assert.Equal(1, (int)joined["joined"]!);
        Assert.Null(s.Model.Get(f));
        var pieces = s.Run("drafting.explode", new JsonObject { ["ids"] = new JsonArray(e) })!;
        Assert.Equal(2, (int)pieces["pieces"]!);

        // A closed 2 by 2 square; a hatch picked at (31,1) inside it finds one loop, and a pick at
        // (50,50) with no boundary around it is refused.
        var box = Draw(s, plan, new JsonObject { ["type"] = "polyline", ["pts"] = new JsonArray(P(30, 0), P(32, 0), P(32, 2), P(30, 2)), ["closed"] = true });
        var hatch = s.Run("drafting.hatch", new JsonObject { ["viewId"] = plan, ["at"] = P(31, 1) })!;
        Assert.Equal(1, (int)hatch["loops"]!);
        Assert.Throws<CommandException>(() => s.Run("drafting.hatch", new JsonObject { ["viewId"] = plan, ["at"] = P(50, 50) }));
    }

    [Fact]
    public void LayersAreListedSetAndRemovedTheirShapesFallingBackToLayerZero()
    {
        var s = Open();
        var plan = Plan(s);
        s.Run("drafting.setLayer", new JsonObject { ["name"] = "A-WALL", ["color"] = "#00ff00" });
        var line = (string)s.Run("drafting.draw", new JsonObject { ["viewId"] = plan, ["layer"] = "A-WALL", ["shape"] = Line(0, 0, 1, 0) })!["ids"]![0]!;
        var layers = s.Query("drafting.layers", new JsonObject())!.AsArray();
        Assert.Equal("#00ff00", (string?)layers.Single(l => (string?)l!["name"] == "A-WALL")!["color"]);
        // Shapes left on the removed layer fall back to layer "0", and "0" itself cannot be
        // removed.
        s.Run("drafting.removeLayer", new JsonObject { ["name"] = "A-WALL" });
        Assert.DoesNotContain(s.Query("drafting.layers", new JsonObject())!.AsArray(), l => (string?)l!["name"] == "A-WALL");
        Assert.Equal("0", (string?)Attrs(s, line)["layer"]);
        Assert.Throws<CommandException>(() => s.Run("drafting.removeLayer", new JsonObject { ["name"] = "0" }));
    }

    [Fact]
    public void ATextsLeaderMovesAndDrawOrderRanksNotesInFrontBehindAndPastOthers()
    {
        var s = Open();
        var plan = Plan(s);
        var text = s.Run("drafting.addText", new JsonObject { ["viewId"] = plan, ["text"] = "Note", ["at"] = P(0, 5), ["leader"] = new JsonArray(P(1, 1), P(0, 5)) }).Id();
        // Index 0 is the leader's first point, which started at (1,1).
        s.Run("drafting.moveLeaderPoint", new JsonObject { ["id"] = text, ["index"] = 0, ["at"] = P(2, 2) });
        Assert.Equal("[2,2]", Attrs(s, text)["leader"]![0]!.ToJsonString());
        var a = Draw(s, plan, Line(0, 0, 1, 0));
        var b = Draw(s, plan, Line(0, 0, 0, 1));
        double Rank(string id) => DrawOrder.Of(s.Model.Get(id)!);
        // Every move is made relative to the text, passed as the reference.
        JsonNode? Order(string move, params string[] ids) => s.Run("drafting.drawOrder", new JsonObject
            { ["ids"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray()), ["move"] = move, ["refs"] = new JsonArray(text) });

        Order("front", a);
        // Front and behind set ranks of 1 and -1; above and under then place a shape just past the
        // text, so b lands between the text and a, and a drops below the text.
        Assert.Equal(1, Rank(a));
        Order("behind", b);
        Assert.Equal(-1, Rank(b));
        Order("above", b);
        Assert.True(Rank(b) > Rank(text) && Rank(b) < Rank(a));
        Order("under", a);
        Assert.True(Rank(a) < Rank(text));
        // An unknown move name is refused.
        Assert.Throws<CommandException>(() => s.Run("drafting.drawOrder", new JsonObject { ["ids"] = new JsonArray(a), ["move"] = "sideways" }));
    }

    [Fact]
    public void ATagIsPlacedChangedPreviewedAndFollowsItsMember()
    {
        var s = Open();
        var plan = Plan(s);
        var member = s.Run("probe.member", new JsonObject { ["start"] = P(0, 0), ["end"] = P(4, 0) }).Id();
        // The tag text "{name} here" fills in the member's name "M".
        var tag = s.Run("drafting.addTag", new JsonObject { ["viewId"] = plan, ["element"] = member, ["at"] = P(2, 1), ["text"] = "{name} here" }).Id();
        s.Run("drafting.updateTag", new JsonObject { ["id"] = tag, ["at"] = P(2, 2), ["end"] = P(2, 0) });
        Assert.Equal("[\"M here\"]", s.Query("drafting.tagPreview", new JsonObject { ["id"] = tag })!["lines"]!.ToJsonString());
        Assert.Equal("[\"M\"]", s.Query("drafting.tagPreview", new JsonObject { ["element"] = member, ["field"] = "name" })!["lines"]!.ToJsonString());
        Assert.Contains(s.Query("drafting.tagFields", new JsonObject { ["element"] = member })!.AsArray(), f => (string?)f!["field"] == "name");
        Assert.NotNull(s.Query("drafting.buildupPreview", new JsonObject { ["element"] = member }));

        s.Run("probe.move", new JsonObject { ["ids"] = new JsonArray(member), ["op"] = "move", ["by"] = P(3, 0) });
        // Moving the member by (3,0) carries the tag's point from (2,2) to (5,2).
        Assert.Equal("[5,2]", Attrs(s, tag)["at"]!.ToJsonString());
        // A tag with no element is refused, and so is an unknown tag type.
        Assert.Throws<CommandException>(() => s.Run("drafting.addTag", new JsonObject { ["viewId"] = plan, ["at"] = P(0, 0) }));
        Assert.Throws<CommandException>(() => s.Run("drafting.updateTag", new JsonObject { ["id"] = tag, ["tagType"] = "nothing" }));
    }
}
