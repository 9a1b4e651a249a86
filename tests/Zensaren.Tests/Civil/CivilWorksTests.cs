/*
 * Builds site works on the session's terrain and checks their quantities, their links to the
 * terrain and how their edits are checked. Hardscapes come typed, kerbed and graded down to the
 * ground; paths, ditches, retaining walls, kerbs and channels are laid along lines. A battered
 * wall's end plane is checked directly through BatteredWalls.EndPlane. A corridor is profiled and
 * cut across, and a tunnel lining opens a portal. Assertions rely on the terrain rising evenly
 * with x: 100 at x 0, 104 at x 40.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Civil;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Civil.CivilSession;

namespace Zensaren.Tests.Civil;

public class CivilWorksTests
{
    /// <summary>
    /// A 10 m square from 5 to 15, so 100 m² with its middle at (10, 10). It is cloned where used,
    /// because a JsonNode can have only one parent.
    /// </summary>
    static readonly JsonArray Yard = Pts([5, 5], [15, 5], [15, 15], [5, 15]);

    [Fact]
    public void AHardscapeIsTypedKerbedAndGradedDownToTheGround()
    {
        var s = Open();
        var t = Terrain(s);
        var type = Id(s.Run("addHardscapeType", new JsonObject { ["name"] = "Pavers", ["preset"] = "pavers" }));
        s.Run("updateHardscapeType", new JsonObject { ["id"] = type, ["name"] = "Granite setts" });
        Assert.Equal("Granite setts", s.Get(type).Name);

        // An empty "kerb" object still asks for a kerb, whose id comes back as "kerbId".
        var added = s.Run("addHardscape", new JsonObject { ["points"] = Yard.DeepClone(), ["typeId"] = type, ["kerb"] = new JsonObject() });
        var yard = Id(added);
        Assert.Equal(t, (string)added!["terrainId"]!);
        // Level with the ground under its middle, and it opens the terrain it sits on.
        Assert.Equal(101, s.Quantity(yard, "MinElevation"), 6);
        Assert.Equal(100, s.Quantity(yard, "Area"), 6);
        Assert.Equal(t, Terrains.TerrainOf(s.Model, yard)!.Id);
        var kerb = (string)added["kerbId"]!;
        Assert.Equal(kerb, Kerbs.Of(s.Model, yard)!.Id);

        s.Run("updateHardscape", new JsonObject { ["id"] = yard, ["name"] = "Yard", ["elevation"] = 101.5 });
        Assert.Equal("Yard", s.Get(yard).Name);
        // Raising the yard to 101.5 shows in MaxElevation.
        Assert.Equal(101.5, s.Quantity(yard, "MaxElevation"), 6);
        s.Run("setHardscapeKerb", new JsonObject { ["id"] = yard, ["edges"] = new JsonArray(true, false, false, false) });
        // One flag per edge of the four-sided yard; only the first edge keeps its kerb.
        Assert.Equal([true, false, false, false], Kerbs.SpecOf(s.Get(kerb), 4).On);
        var edges = s.Ask("hardscapeEdges", new JsonObject { ["id"] = yard })!;
        // One point list per edge of the yard.
        Assert.Equal(4, edges["points"]!.AsArray().Count);

        // A slope from its edge down to the ground, steeper where asked.
        var grading = s.Run("addGrading", new JsonObject { ["kind"] = "slope", ["edges"] = new JsonArray(yard) });
        var g = Id(grading);
        Assert.Equal(t, (string)grading!["terrainId"]!);
        var wide = s.Quantity(g, "MaxWidth");
        // "1:1" and "100 %" are two notations for the same steepness, and the steeper slopes make
        // the grading narrower.
        s.Run("updateGrading", new JsonObject { ["id"] = g, ["fillSlope"] = "1:1", ["cutSlope"] = "100 %" });
        Assert.True(s.Quantity(g, "MaxWidth") < wide);
        var shape = s.Ask("gradingShape", new JsonObject { ["id"] = g })!;
        Assert.Equal("slope", (string)shape["kind"]!);
        // Its edge's heights are the yard's until the edge is detached.
        Assert.Throws<CommandException>(() => s.Run("setGradingPoints", new JsonObject { ["id"] = g, ["edge"] = 0, ["indices"] = new JsonArray(0), ["dz"] = 0.1 }));
        s.Run("detachGradingEdge", new JsonObject { ["id"] = g, ["edge"] = 0 });
        // Once detached, the edge's points take a z of their own.
        s.Run("setGradingPoints", new JsonObject { ["id"] = g, ["edge"] = 0, ["indices"] = new JsonArray(0), ["z"] = 103 });
        // A terrain is not an edge, so it cannot start a grading.
        Assert.Throws<CommandException>(() => s.Run("addGrading", new JsonObject { ["kind"] = "slope", ["edges"] = new JsonArray(t) }));
        // A slope text that cannot be parsed is refused.
        Assert.Throws<CommandException>(() => s.Run("updateGrading", new JsonObject { ["id"] = g, ["cutSlope"] = "steep" }));
    }

    [Fact]
    public void PathsDitchesWallsKerbsAndChannelsAreLaidAlongTheirLines()
    {
        var s = Open();
        var t = Terrain(s);
        var path = Id(s.Run("addPath", new JsonObject { ["points"] = Pts([2, 20], [30, 20]), ["width"] = 3 }));
        // From x 2 to 30 is 28 m, and 28 × 3 = 84 m²; at width 4, 28 × 4 = 112.
        Assert.Equal(28, s.Quantity(path, "Length"), 6);
        Assert.Equal(84, s.Quantity(path, "GrossArea"), 6);
        s.Run("updatePath", new JsonObject { ["id"] = path, ["width"] = 4 });
        Assert.Equal(112, s.Quantity(path, "GrossArea"), 6);

        var ditch = Id(s.Run("addDitch", new JsonObject { ["points"] = Pts([2, 35], [38, 35]), ["depth"] = 0.6 }));
        // The ditch ties itself to the terrain it is drawn over.
        Assert.Equal(t, Terrains.TerrainOf(s.Model, ditch)!.Id);
        s.Run("updateDitch", new JsonObject { ["id"] = ditch, ["depth"] = 0.8 });
        Assert.Equal(0.8, s.Get(ditch).Num("depth"));

        var wall = Id(s.Run("addRetainingWall", new JsonObject { ["points"] = Pts([2, 2], [38, 2]), ["height"] = 1.5, ["thickness"] = 0.3 }));
        Assert.Equal(36, s.Quantity(wall, "Length"), 6);
        var volume = s.Quantity(wall, "StemVolume");
        s.Run("updateRetainingWall", new JsonObject { ["id"] = wall, ["thickness"] = 0.6 });
        // Doubling the thickness from 0.3 to 0.6 raises the stem volume.
        Assert.True(s.Quantity(wall, "StemVolume") > volume);
        s.Run("setRetainingWallSegment", new JsonObject { ["id"] = wall, ["index"] = 0, ["name"] = "South" });
        // A two-point wall has only segment 0, so index 1 is refused.
        Assert.Throws<CommandException>(() => s.Run("setRetainingWallSegment", new JsonObject { ["id"] = wall, ["index"] = 1 }));

        var kerb = s.Run("addKerb", new JsonObject { ["points"] = Pts([2, 25], [20, 25]) });
        Assert.Equal(t, (string)kerb!["terrainId"]!);
        Assert.Equal(18, s.Quantity(Id(kerb), "Length"), 6);
        s.Run("updateKerb", new JsonObject { ["id"] = Id(kerb), ["points"] = Pts([2, 25], [32, 25]) });
        // Replacing the points changes the length from 18 to 30.
        Assert.Equal(30, s.Quantity(Id(kerb), "Length"), 6);
        // A kerb without points is refused.
        Assert.Throws<CommandException>(() => s.Run("addKerb", new JsonObject { ["name"] = "No line" }));

        var channel = Id(s.Run("addChannel", new JsonObject { ["points"] = Pts([2, 30], [20, 30]), ["kind"] = "u" }));
        Assert.Equal(18, s.Quantity(channel, "Length"), 6);
        s.Run("updateChannel", new JsonObject { ["id"] = channel, ["name"] = "Gutter" });
        Assert.Equal("Gutter", s.Get(channel).Name);
    }

    [Fact]
    public void ALeaningFreeEndIsCutThroughItsCrownWithItsFootOut()
    {
        // A leg 10 m along x, its crown at 103 over a stem standing at 100, both ends leaning 1 in 5.
        var g = new BatteredWalls.Leg { A = new(0, 0), B = new(10, 0), D = new(1, 0), H = new(0, 1), L = 10, Z0 = 103, Z1 = 103, Zf = 100, StartLean = 0.2, EndLean = 0.2 };
        // At each end the plane must pass through the crown at 103 and through the foot at 100,
        // out by 0.2 × 3 = 0.6 m. That puts the foot at −0.6 at the start and at 10.6 at the end.
        foreach (var (atEnd, x, foot) in new[] { (false, 0.0, -0.6), (true, 10.0, 10.6) })
        {
            var (n, d) = BatteredWalls.EndPlane(g, atEnd, false);
            // The plane is every point p with n · p = d.
            Assert.Equal(d, Vec3.Dot(n, new Vec3(x, 0, 103)), 9);
            Assert.Equal(d, Vec3.Dot(n, new Vec3(foot, 0, 100)), 9);
        }
    }

    [Fact]
    public void ACorridorIsProfiledAndCutAcrossAndAPortalOpensForItsTunnel()
    {
        var s = Open();
        Terrain(s);
        var path = Id(s.Run("addPath", new JsonObject { ["points"] = Pts([0, 20], [40, 20]), ["width"] = 3 }));
        // The ground rises evenly, so its fitted profile is one straight grade.
        Assert.Equal(2, (int)s.Run("profileFromGround", new JsonObject { ["id"] = path, ["every"] = 20 })!["pvis"]!);
        s.Run("setCorridor", new JsonObject
        {
            ["id"] = path, ["interval"] = 5,
            ["profile"] = new JsonObject { ["mode"] = "design", ["pvis"] = Pts([0, 100], [40, 104]) },
        });
        var corridor = s.Ask("corridor", new JsonObject { ["id"] = path })!;
        Assert.Equal(40, (double)corridor["length"]!, 6);
        // Every 5 m over 40 m gives 9 stations, counting both ends.
        Assert.Equal(9, corridor["stations"]!.AsArray().Count);
        // The section across it sits on the designed line, halfway up at its middle.
        var across = s.Ask("crossSection", new JsonObject { ["id"] = path, ["station"] = 20 })!;
        // At station 20 the design line is halfway from 100 to 104, so the section's highest point
        // is at 102.
        Assert.Equal(102, across["parts"]!.AsArray().SelectMany(p => p!["polygon"]!.AsArray()).Max(p => (double)p![1]!), 6);
        // A design profile with a single intersection point is refused.
        Assert.Throws<CommandException>(() => s.Run("setCorridor", new JsonObject { ["id"] = path, ["profile"] = new JsonObject { ["mode"] = "design", ["pvis"] = Pts([0, 100]) } }));

        var values = s.Ask("civil.portalValues", new JsonObject { ["spec"] = new JsonObject { ["faceLength"] = 12 } })!;
        // The values returned echo the faceLength given in the spec.
        Assert.Equal(12, (double)values["values"]!["faceLength"]!);
        var portal = Id(s.Run("addPortal", new JsonObject { ["origin"] = new JsonArray(20, 30), ["spec"] = new JsonObject() }));
        Assert.Equal("Tunnel portal 1", s.Get(portal).Name);
        s.Run("updatePortal", new JsonObject { ["id"] = portal, ["spec"] = new JsonObject { ["faceLength"] = 14 } });
        // The update stores the new faceLength in the portal's spec under Portals.Key.
        Assert.Equal(14, Json.Number(s.Get(portal).Attrs[Portals.Key]!["faceLength"]));

        // A lining through the portal, swept in its band (a circular one has no shell), its opening cut out of the portal.
        var lining = Id(s.Run("addTunnelLining", new JsonObject { ["points"] = Pts([20, 25], [20, 65]), ["spec"] = new JsonObject { ["preset"] = "circular" } }));
        // The lining's geometry has only the "lining" part.
        Assert.Equal(["lining"], s.Geometry(lining)!.Parts.Select(p => p.Key));
        Assert.Equal(40, s.Quantity(lining, "Length"), 6);
        // A circular lining 0.4 thick inside a 4.75 radius.
        Assert.Equal(Math.PI * (5.15 * 5.15 - 4.75 * 4.75) * 40, s.Quantity(lining, "LiningVolume"), 1);
        // The lining through the portal gives it at least one cutter.
        Assert.NotEmpty(Tunnels.PortalCutters(s.Model, s.Get(portal)));
        // One point is not a line, so no lining is made.
        Assert.Throws<CommandException>(() => s.Run("addTunnelLining", new JsonObject { ["points"] = Pts([0, 0]) }));
    }
}
