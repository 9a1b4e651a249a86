/*
 * Builds railings from point lists and checks their length after redrawing, arcing a segment, and
 * filleting or chamfering corners, both within one railing and between two. Rail adds a railing
 * through the given points. Length reads the Length in Qto_RailingBaseQuantities, which each
 * assertion traces through a geometric change.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;
using static Zensaren.Tests.Architecture.ArchitectureSession;

namespace Zensaren.Tests.Architecture;

public class RailingsTests
{
    static double Length(Session s, string id) =>
        s.Quantities(id).First(q => q.Name == "Qto_RailingBaseQuantities").Quantities.First(q => q.Name == "Length").Value;
    static string Rail(Session s, params double[][] p) => s.Run("addRailing", new JsonObject { ["points"] = Pts(p) }).Id();

    [Fact]
    public void ARailingIsRedrawnAndArced()
    {
        var s = Open();
        var r = Rail(s, [0, 0], [4, 0], [4, 3]);
        // Segments of 4 and 3 give 7; redrawn to 5 and 3 they give 8.
        Assert.Equal(7, Length(s, r), 9);
        Assert.Equal("balusters", s.Get(r).Str("style"));
        s.Run("updateRailing", new JsonObject { ["id"] = r, ["points"] = Pts([0, 0], [5, 0], [5, 3]) });
        Assert.Equal(8, Length(s, r), 9);
        // A 5 m chord bowed by 1 m: an arc of radius 3.625.
        s.Run("setRailingArc", new JsonObject { ["id"] = r, ["index"] = 0, ["rise"] = 1 });
        // A rise h = 1 on a chord c = 5 gives a radius of (c²/4 + h²)/(2h) = (6.25 + 1)/2 = 3.625.
        // The arc length is 2R·asin(2.5/R), plus the straight 3.
        Assert.Equal(3 + 2 * 3.625 * Math.Asin(2.5 / 3.625), Length(s, r), 6);
        // Three points make segments 0 and 1 only, so index 2 throws.
        Assert.Throws<CommandException>(() => s.Run("setRailingArc", new JsonObject { ["id"] = r, ["index"] = 2, ["rise"] = 1 }));
        // The corner next to an arc cannot be rounded.
        Assert.Throws<CommandException>(() => s.Run("roundRailingCorner", new JsonObject { ["id"] = r, ["index"] = 1, ["radius"] = 0.5 }));
    }

    [Fact]
    public void CornersAreFilletedAndChamfered()
    {
        var s = Open();
        var r = Rail(s, [0, 0], [4, 0], [4, 4]);
        s.Run("roundRailingCorner", new JsonObject { ["id"] = r, ["index"] = 1, ["radius"] = 1 });
        // Radius 1 on a right angle trims 1 m from each leg, leaving points (3,0) and (4,1). The
        // length becomes 3 + 3 plus a quarter circle of π/2.
        Assert.Equal("[[0,0],[3,0],[4,1],[4,4]]", s.Get(r).Attrs["points"]!.ToJsonString());
        Assert.Equal(6 + Math.PI / 2, Length(s, r), 6);

        var c = Rail(s, [10, 0], [14, 0], [14, 4]);
        s.Run("chamferRailingCorner", new JsonObject { ["id"] = c, ["index"] = 1, ["distance"] = 0.5 });
        // A 0.5 chamfer cuts 0.5 back along each leg from the corner.
        Assert.Equal("[[10,0],[13.5,0],[14,0.5],[14,4]]", s.Get(c).Attrs["points"]!.ToJsonString());

        // Picked on two segments of one railing.
        var f = Rail(s, [20, 0], [24, 0], [24, 4]);
        // The two picks lie on the two segments of one railing, so the result matches rounding
        // corner 1.
        s.Run("filletRailings", new JsonObject { ["a"] = f, ["radius"] = 1, ["atA"] = new JsonArray(22, 0), ["atB"] = new JsonArray(24, 2) });
        Assert.Equal(6 + Math.PI / 2, Length(s, f), 6);
        // Both picks on the first segment throw.
        Assert.Throws<CommandException>(() => s.Run("filletRailings", new JsonObject { ["a"] = f, ["radius"] = 1, ["atA"] = new JsonArray(20.5, 0), ["atB"] = new JsonArray(21, 0) }));

        // Two railings whose ends would meet at (35, 0) are joined into one with the corner cut.
        var a = Rail(s, [30, 0], [34, 0]);
        var b = Rail(s, [35, 1], [35, 5]);
        // The ends (34,0) and (35,1) are extended to meet at (35,0) and 0.5 is cut from each leg.
        // Railing b is merged into a and deleted.
        s.Run("chamferRailings", new JsonObject { ["a"] = a, ["b"] = b, ["distance"] = 0.5 });
        Assert.Equal("[[30,0],[34.5,0],[35,0.5],[35,5]]", s.Get(a).Attrs["points"]!.ToJsonString());
        Assert.Null(s.Model.Get(b));
        var para = Rail(s, [40, 0], [44, 0]);
        var other = Rail(s, [40, 2], [44, 2]);
        // Parallel railings never meet, and the command throws.
        Assert.Throws<CommandException>(() => s.Run("chamferRailings", new JsonObject { ["a"] = para, ["b"] = other, ["distance"] = 0.5 }));
    }
}
