/*
 * Tests the civil module's terrain commands. CivilSession opens a session holding only the civil
 * module, prefixes command and query names with civil., and builds a standard 40 m square survey
 * whose ground rises 0.1 m per metre eastwards from 100. Most tests start from that terrain, so
 * expected heights follow from z = 100 + 0.1·x. They then reshape it, place platforms, spots,
 * slopes, parcels and subregions on it, split or merge it, and read it back through elevationAt,
 * quantities, plan drawings or LandXML. One test writes LandXML straight from an alignment,
 * without a session.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Civil;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Civil;

/// <summary>The civil module in a session, as the engine joins it.</summary>
static class CivilSession
{
    public static Session Open()
    {
        // The catalog holds only CivilModule, and New is called before returning so a model exists
        // for the first command.
        var s = new Session(ModuleCatalog.Create([new CivilModule()]), new ProductManifest("test", "Test", ["core", "civil"]));
        s.New();
        return s;
    }

    /// <summary>
    /// Prefixes the command name and returns the result that Execute hands back through its out
    /// argument.
    /// </summary>
    public static JsonNode? Run(this Session s, string command, JsonObject a)
    {
        s.Execute("civil." + command, a, out var r);
        return r;
    }

    /// <summary>
    /// Adds the civil. prefix only when it is missing, so callers may pass either form.
    /// </summary>
    public static JsonNode? Ask(this Session s, string query, JsonObject a) =>
        s.Query(query.StartsWith("civil.") ? query : "civil." + query, a);

    public static string Id(JsonNode? r) => (string)r!["id"]!;

    public static Entity Get(this Session s, string id) => s.Model.Get(id)!;

    /// <summary>
    /// Wraps each coordinate array as a JSON array of numbers. Points may carry two or three
    /// coordinates.
    /// </summary>
    public static JsonArray Pts(params double[][] p) => new([.. p.Select(x => (JsonNode)new JsonArray([.. x.Select(v => (JsonNode)v)]))]);

    /// <summary>A 40 m square of survey points from (x0, y0), rising 0.1 m a metre eastwards from 100.</summary>
    public static string Terrain(Session s, double x0 = 0, double y0 = 0)
    {
        // Steps of 5 from 0 to 40 inclusive give 9 values on each axis, 81 points in all. Points
        // are added x-major, so index = 9·(x/5) + y/5, and z depends on x alone.
        var pts = new JsonArray();
        for (var x = 0; x <= 40; x += 5)
            for (var y = 0; y <= 40; y += 5) pts.Add(new JsonArray(x0 + x, y0 + y, 100 + x * 0.1));
        return Id(s.Run("addTerrain", new JsonObject { ["points"] = pts }));
    }

    /// <summary>
    /// Used only where the point lies on the terrain. For points off it, tests call Ask directly
    /// and expect null.
    /// </summary>
    public static double Z(Session s, string terrain, double x, double y) =>
        (double)s.Ask("civil.elevationAt", new JsonObject { ["id"] = terrain, ["x"] = x, ["y"] = y })!;

    /// <summary>
    /// Searches every quantity set of the element, and First throws if the name is absent.
    /// </summary>
    public static double Quantity(this Session s, string id, string name) =>
        s.Quantities(id).SelectMany(q => q.Quantities).First(q => q.Name == name).Value;
}

public class CivilTerrainTests
{
    [Fact]
    public void ATerrainIsSurveyedReshapedAndReadBack()
    {
        var s = CivilSession.Open();
        var t = CivilSession.Terrain(s);
        // At x 20 the survey stands at 100 + 0.1 × 20 = 102.
        Assert.Equal(102, CivilSession.Z(s, t, 20, 10), 6);
        // (60, 0) lies outside the 40 m square, so elevationAt returns null.
        Assert.Null(s.Ask("civil.elevationAt", new JsonObject { ["id"] = t, ["x"] = 60, ["y"] = 0 }));
        // The plan area is 40 × 40 = 1600.
        Assert.Equal(1600, s.Quantity(t, "PlanArea"), 6);

        s.Run("updateTerrain", new JsonObject { ["id"] = t, ["interval"] = 0.5, ["cutFillGrid"] = 0.2, ["analysis"] = "none" });
        Assert.Equal(0.5, s.Get(t).Num("cutFillGrid"));
        // An unknown analysis kind is refused.
        Assert.Throws<CommandException>(() => s.Run("updateTerrain", new JsonObject { ["id"] = t, ["analysis"] = "colours" }));

        s.Run("setBreakline", new JsonObject { ["id"] = t, ["points"] = CivilSession.Pts([5, 5, 100.5], [35, 35, 103.5]) });
        Assert.Single(s.Get(t).Attrs["breaklines"]!.AsArray());
        s.Run("setBreakline", new JsonObject { ["id"] = t, ["remove"] = 0 });
        // Removing the only breakline by index 0 drops the breaklines attribute altogether.
        Assert.Null(s.Get(t).Attrs["breaklines"]);

        // A point raised, a row lowered, one added and one taken away.
        var moved = s.Run("moveTerrainPoint", new JsonObject { ["id"] = t, ["index"] = 40, ["z"] = 105 });
        Assert.Equal(105, (double)moved!["elevation"]!);
        Assert.Equal(105, CivilSession.Z(s, t, 20, 20), 6);
        // Indices 0 and 1 are (0, 0) and (0, 5), and dz shifts both by −1, so (0, 0) drops from
        // 100 to 99.
        s.Run("setTerrainPoints", new JsonObject { ["id"] = t, ["indices"] = new JsonArray(0, 1), ["dz"] = -1 });
        Assert.Equal(99, CivilSession.Z(s, t, 0, 0), 6);
        var added = s.Run("addTerrainPoint", new JsonObject { ["id"] = t, ["x"] = 12.5, ["y"] = 12.5, ["z"] = 110 });
        // Adding a point raises the count from 81 to 82.
        Assert.Equal(82, (int)added!["points"]!);
        Assert.Equal(110, CivilSession.Z(s, t, 12.5, 12.5), 6);
        s.Run("removeTerrainPoint", new JsonObject { ["id"] = t, ["index"] = (int)added["index"]! });
        // With the added point gone, (12.5, 12.5) reads the plain slope again: 100 + 0.1 × 12.5 =
        // 101.25.
        Assert.Equal(101.25, CivilSession.Z(s, t, 12.5, 12.5), 6);
        // With 81 points, numbered 0 to 80, index 81 is out of range and is refused.
        Assert.Throws<CommandException>(() => s.Run("moveTerrainPoint", new JsonObject { ["id"] = t, ["index"] = 81, ["z"] = 1 }));

        // Control points spread a move to the ground around them.
        Assert.Equal(2, (int)s.Run("setTerrainControls", new JsonObject { ["id"] = t, ["indices"] = new JsonArray(30, 50), ["reach"] = 8 })!["count"]!);

        // A stroke raises the ground under it until it is cleared; the ground as it was is kept.
        s.Run("snapshotExisting", new JsonObject { ["id"] = t });
        Assert.NotNull(s.Get(t).Attrs["existingPoints"]);
        var before = CivilSession.Z(s, t, 30, 30);
        // sculpt is given only a position, with no terrain id, and the reply counts one stroke.
        Assert.Equal(1, (int)s.Run("sculpt", new JsonObject { ["x"] = 30, ["y"] = 30, ["radius"] = 4, ["amount"] = 1 })!["strokes"]!);
        Assert.True(CivilSession.Z(s, t, 30, 30) > before + 0.1);
        s.Run("clearSculpt", new JsonObject { ["id"] = t });
        // clearSculpt returns the ground to the height read before the stroke.
        Assert.Equal(before, CivilSession.Z(s, t, 30, 30), 6);
        // An unknown sculpt kind is refused.
        Assert.Throws<CommandException>(() => s.Run("sculpt", new JsonObject { ["x"] = 30, ["y"] = 30, ["kind"] = "dig" }));
    }

    [Fact]
    public void ATerrainsContoursShowOnTheSitePlan()
    {
        var s = CivilSession.Open();
        var t = CivilSession.Terrain(s);
        s.Run("updateTerrain", new JsonObject { ["id"] = t, ["interval"] = 0.25 });
        s.Execute("view.create", new JsonObject { ["kind"] = "plan", ["site"] = "situation" }, out var v);
        var pens = s.Query("view.drawing", new JsonObject { ["id"] = CivilSession.Id(v) })!["pens"]!.AsArray();
        // The ground rises 0.1 m a metre eastwards: its 100.25 m contour runs north–south 2.5 m in.
        var seen = pens.Single(p => (string?)p!["layer"] == "SEEN")!["segments"]!.AsArray().Select(x => (double)x!).Chunk(4);
        Assert.Contains(seen, g => Math.Abs(g[0] - 2.5) < 1e-6 && Math.Abs(g[2] - 2.5) < 1e-6);
    }

    [Fact]
    public void APlatformIsCutIntoTheTerrainAndItsOutlineDressed()
    {
        var s = CivilSession.Open();
        var t = CivilSession.Terrain(s);
        var square = CivilSession.Pts([10, 10], [20, 10], [20, 20], [10, 20]);
        // With no level given the platform takes the ground under its middle.
        var added = s.Run("addPlatform", new JsonObject { ["terrainId"] = t, ["points"] = square });
        var pad = CivilSession.Id(added);
        // The middle of the square is at x 15, where the ground stands at 100 + 1.5 = 101.5.
        Assert.Equal(101.5, (double)added!["elevation"]!, 6);
        Assert.Equal("Platform 1", s.Get(pad).Name);
        // The platform is tied to the terrain it was added on, as TerrainOf shows.
        Assert.Equal(t, Terrains.TerrainOf(s.Model, pad)!.Id);

        s.Run("updatePlatform", new JsonObject { ["id"] = pad, ["elevation"] = 102, ["cutSlope"] = 1.5, ["fillSlope"] = 0 });
        Assert.Equal(102, s.Get(pad).Num("elevation"));
        Assert.Equal(1.5, s.Get(pad).Num("cutSlope"));
        // A fillSlope of 0 clears the attribute instead of storing zero, while the cutSlope of 1.5
        // is kept.
        Assert.Null(s.Get(pad).Attrs["fillSlope"]);

        // A hole drawn inside finds its platform; one outside every platform is refused.
        Assert.Equal(pad, CivilSession.Id(s.Run("addOutlineHole", new JsonObject { ["points"] = CivilSession.Pts([12, 12], [14, 12], [14, 14], [12, 14]) })));
        Assert.Single(OutlineHoles.Of(s.Get(pad)));
        Assert.Throws<CommandException>(() => s.Run("addOutlineHole", new JsonObject { ["points"] = CivilSession.Pts([30, 30], [32, 30], [32, 32]) }));
        s.Run("removeOutlineHole", new JsonObject { ["id"] = pad, ["hole"] = 0 });
        // Removing hole 0 leaves the platform with no holes.
        Assert.Empty(OutlineHoles.Of(s.Get(pad)));

        s.Run("chamferCorner", new JsonObject { ["id"] = pad, ["index"] = 0, ["distance"] = 1 });
        // Chamfering corner 0 replaces one corner with two, so the square's 4 corners become 5.
        Assert.Equal(5, Terrains.Contour(s.Get(pad)).Count);
        s.Run("setEdgeArc", new JsonObject { ["id"] = pad, ["index"] = 2, ["rise"] = 1 });
        // The rise of 1 is stored in the arcs list at the edge's index, 2.
        Assert.Equal(1, ArcOutline.RisesOf(s.Get(pad), "contour", "arcs")![2]);
        s.Run("roundCorner", new JsonObject { ["id"] = pad, ["index"] = 4, ["radius"] = 2 });
        // Rounding corner 4 of the five adds points along the arc, so the count passes 5.
        Assert.True(Terrains.Contour(s.Get(pad)).Count > 5);
        // A fractional index is refused, and so is index 99, past the corners.
        Assert.Throws<CommandException>(() => s.Run("roundCorner", new JsonObject { ["id"] = pad, ["index"] = 1.5, ["radius"] = 2 }));
        Assert.Throws<CommandException>(() => s.Run("chamferCorner", new JsonObject { ["id"] = pad, ["index"] = 99, ["distance"] = 1 }));
    }

    [Fact]
    public void SpotsSlopesParcelsAndSubregionsArePlacedOnTheTerrain()
    {
        var s = CivilSession.Open();
        var t = CivilSession.Terrain(s);
        Assert.Equal(1, (int)s.Run("addSpot", new JsonObject { ["x"] = 20, ["y"] = 20 })!["count"]!);
        s.Run("setSpotDatum", new JsonObject { ["id"] = t, ["index"] = 0, ["datum"] = "absolute" });
        // Spot 0 now carries an absolute datum.
        Assert.Equal("absolute", Terrains.SpotLevels(s.Get(t))[0].Datum);
        s.Run("removeSpot", new JsonObject { ["id"] = t, ["x"] = 19, ["y"] = 19 });
        // removeSpot at (19, 19) takes away the spot placed at (20, 20), and with it gone the
        // spots attribute is dropped.
        Assert.Null(s.Get(t).Attrs["spots"]);
        // With no spots left, setting a datum on all of them is refused.
        Assert.Throws<CommandException>(() => s.Run("setSpotDatum", new JsonObject { ["id"] = t, ["all"] = true, ["datum"] = "relative" }));

        s.Run("addSlope", new JsonObject { ["x1"] = 5, ["y1"] = 5, ["x2"] = 15, ["y2"] = 5 });
        s.Run("addSlope", new JsonObject { ["x"] = 25, ["y"] = 25 });
        // One slope given by two points and one by a single point make two slope tags.
        Assert.Equal(2, Terrains.SlopeTags(s.Get(t)).Count);
        // A slope 0.01 m long is refused.
        Assert.Throws<CommandException>(() => s.Run("addSlope", new JsonObject { ["x1"] = 5, ["y1"] = 5, ["x2"] = 5.01, ["y2"] = 5 }));
        s.Run("removeSlope", new JsonObject { ["id"] = t, ["all"] = true });
        Assert.Empty(Terrains.SlopeTags(s.Get(t)));

        var parcel = s.Run("setParcel", new JsonObject { ["points"] = CivilSession.Pts([2, 2], [38, 2], [38, 38], [2, 38]) });
        // The parcel runs 2 to 38 on each side: 36 × 36 = 1296.
        Assert.Equal(1296, (double)parcel!["area"]!);
        s.Run("setBoundary", new JsonObject { ["id"] = t, ["fromParcel"] = true });
        Assert.Equal(4, Terrains.Contour(s.Get(t), "boundary").Count);
        // The boundary taken from the parcel has its four corners, and (1, 1) falls outside it, so
        // elevationAt returns null.
        Assert.Null(s.Ask("civil.elevationAt", new JsonObject { ["id"] = t, ["x"] = 1, ["y"] = 1 }));

        var sub = s.Run("addSubregion", new JsonObject { ["id"] = t, ["points"] = CivilSession.Pts([25, 5], [30, 5], [30, 10], [25, 10]), ["name"] = "Lawn" });
        var hard = s.Run("subregionToHardscape", new JsonObject { ["terrainId"] = t, ["subregionId"] = CivilSession.Id(sub) });
        Assert.Equal("ZensarenHardscape", s.Get(CivilSession.Id(hard)).Class);
        // The subregion becomes a ZensarenHardscape element and is removed from the terrain.
        Assert.Empty(Terrains.SubregionsOf(s.Get(t)));
        s.Run("addSubregion", new JsonObject { ["id"] = t, ["points"] = CivilSession.Pts([5, 25], [10, 25], [10, 30]) });
        s.Run("removeSubregion", new JsonObject { ["id"] = t, ["all"] = true });
        // removeSubregion with all clears the triangle just added.
        Assert.Empty(Terrains.SubregionsOf(s.Get(t)));
    }

    [Fact]
    public void TerrainsAreSplitMergedAndBuiltFromOutlines()
    {
        var s = CivilSession.Open();
        var t = CivilSession.Terrain(s);
        var flat = CivilSession.Id(s.Run("addFlatTerrain", new JsonObject { ["x1"] = 40, ["y1"] = 0, ["x2"] = 60, ["y2"] = 40, ["elevation"] = 104 }));
        // The flat terrain spans x 40 to 60 and reads 104 everywhere, including at (50, 20).
        Assert.Equal(104, CivilSession.Z(s, flat, 50, 20), 6);
        // A strip only 0.2 m wide is refused.
        Assert.Throws<CommandException>(() => s.Run("addFlatTerrain", new JsonObject { ["x1"] = 0, ["y1"] = 0, ["x2"] = 0.2, ["y2"] = 9 }));

        var merged = s.Run("mergeTerrains", new JsonObject { ["ids"] = new JsonArray(t, flat) });
        // mergeTerrains keeps the first id and deletes the second, whose ground at (50, 20) now
        // reads through t.
        Assert.Equal(t, CivilSession.Id(merged));
        Assert.Null(s.Model.Get(flat));
        Assert.Equal(104, CivilSession.Z(s, t, 50, 20), 6);
        // Merging a terrain with itself is refused.
        Assert.Throws<CommandException>(() => s.Run("mergeTerrains", new JsonObject { ["ids"] = new JsonArray(t, t) }));

        var ids = s.Run("splitTerrain", new JsonObject { ["id"] = t, ["points"] = CivilSession.Pts([20, -5], [20, 45]) })!["ids"]!.AsArray();
        var other = (string)ids[1]!;
        // The cut at x 20 runs past both edges, from y −5 to 45. The second id's name is t's name
        // with " 2" added.
        Assert.Equal(s.Get(t).Name + " 2", s.Get(other).Name);
        // Each half keeps the ground on its side of the cut.
        Assert.Null(s.Ask("civil.elevationAt", new JsonObject { ["id"] = other, ["x"] = 50, ["y"] = 20 }));
        // The other terrain holds the west side, where (10, 20) reads 100 + 1 = 101.
        Assert.Equal(101, CivilSession.Z(s, other, 10, 20), 6);

        var outlined = s.Run("addTerrainOnOutline", new JsonObject { ["points"] = CivilSession.Pts([100, 0], [120, 0], [120, 20], [100, 20]), ["elevation"] = 5 });
        var o = CivilSession.Id(outlined);
        Assert.Equal(5, CivilSession.Z(s, o, 110, 10), 6);
        // outlineToPoints returns the same terrain id.
        Assert.Equal(o, CivilSession.Id(s.Run("outlineToPoints", new JsonObject { ["id"] = o })));

        // The slope analysis and the LandXML the terrains are written back to.
        Assert.NotNull(s.Ask("analysis", new JsonObject { ["id"] = t, ["kind"] = "slope" }));
        var xml = (string)s.Ask("landXml", new JsonObject { ["ids"] = new JsonArray(t) })!["text"]!;
        Assert.Contains("<Surface", xml);
        // The LandXML written for one terrain holds exactly one surface.
        Assert.Single(LandXml.Surfaces(xml));
    }

    [Fact]
    public void AMovedBoundaryCornerKeepsTheHeightItStoodAt()
    {
        // A terrain on a 20 m square whose corner (20, 20) stands at 7, with a breakline at 10 from
        // it inwards: the corner dragged to (25, 25) takes its own 7, not the ground's 10.
        var s = CivilSession.Open();
        var t = CivilSession.Id(s.Run("addTerrainOnOutline", new JsonObject { ["points"] = CivilSession.Pts([0, 0, 5], [20, 0, 6], [20, 20, 7], [0, 20, 8]) }));
        s.Run("setBreakline", new JsonObject { ["id"] = t, ["points"] = CivilSession.Pts([20, 20, 10], [10, 10, 10]) });
        // Of the four boundary corners, only (20, 20) moves, to (25, 25).
        s.Run("setBoundary", new JsonObject { ["id"] = t, ["points"] = CivilSession.Pts([0, 0], [20, 0], [25, 25], [0, 20]) });
        Assert.Equal(7, CivilSession.Z(s, t, 25, 25), 6);
    }

    [Fact]
    public void AGradeBreakIsWrittenAsAPviOfTheLandXmlProfile()
    {
        // A 200 m straight whose profile climbs 2 % to 12 m at 100 m, then falls 1 %, with no curve
        // between the two grades: the break is a PVI of its own.
        var line = new Zensaren.Alignments.HorizontalSegment(Zensaren.Alignments.HorizontalType.Line, new Zensaren.Geometry.Vec2(0, 0), 0, 0, 0, 200);
        var alignment = new Zensaren.Alignments.Alignment([line],
        [
            new(Zensaren.Alignments.VerticalType.ConstantGradient, 0, 100, 10, 0.02, 0.02),
            new(Zensaren.Alignments.VerticalType.ConstantGradient, 100, 100, 12, -0.01, -0.01),
        ]);
        var xml = LandXml.Write([], [new LandXml.AlignmentOut("a", "Road", alignment)]);
        // PVI elements are matched by local name, so the LandXML namespace does not get in the
        // way; each value is a station followed by an elevation.
        var pvis = System.Xml.Linq.XDocument.Parse(xml).Descendants().Where(x => x.Name.LocalName == "PVI").Select(x => x.Value).ToList();
        // 10 + 0.02 × 100 = 12 at station 100, and 12 − 0.01 × 100 = 11 at station 200.
        Assert.Equal(["0 10", "100 12", "200 11"], pvis);
    }

    [Fact]
    public void APlanWritesTheSpotLevelsSlopesAndPlatformLevels()
    {
        var s = CivilSession.Open();
        var t = CivilSession.Terrain(s);
        s.Run("addSpot", new JsonObject { ["x"] = 20, ["y"] = 20 });
        s.Run("addSlope", new JsonObject { ["x1"] = 5, ["y1"] = 5, ["x2"] = 15, ["y2"] = 5 });
        s.Run("addPlatform", new JsonObject { ["terrainId"] = t, ["points"] = CivilSession.Pts([25, 25], [35, 25], [35, 35], [25, 35]), ["elevation"] = 103 });
        // The plan view is made on the storey that holds the terrain.
        s.Execute("view.create", new JsonObject { ["kind"] = "plan", ["storeyId"] = Spatial.StoreyOf(s.Model, t)!.Id }, out var view);
        var drawing = s.Query("view.drawing", new JsonObject { ["id"] = CivilSession.Id(view) })!;
        var texts = drawing["pens"]!.AsArray().Where(p => (string?)p!["layer"] == "TEXT")
            .SelectMany(p => p!["texts"]!.AsArray()).Select(x => (string)x!["text"]!).ToList();
        // +102.00 is the spot at (20, 20), 10.0 % is the slope along x at 0.1 m per metre, and
        // +103.00 is the platform's level.
        Assert.Contains("+102.00", texts);
        Assert.Contains("10.0 %", texts);
        Assert.Contains("+103.00", texts);
    }

    [Fact]
    public void ADraggedContourCarriesTheGroundForward()
    {
        var s = CivilSession.Open();
        var t = CivilSession.Terrain(s);
        // The 102 contour runs along x = 20. Dragged 2 m east within 6 m, it is stored 2 m on, the
        // ground at the grab takes the height from 2 m back, and 5 m out from one sixth of 2 m back.
        JsonNode Drag(double x0, double x1) => s.Run("dragContour", new JsonObject { ["id"] = t, ["elevation"] = 102, ["from"] = new JsonArray(x0, 20), ["to"] = new JsonArray(x1, 20), ["reach"] = 6 })!;
        var line = CivilSession.Id(Drag(20, 22));
        // Every corner of the stored contour line sits at x 22.
        Assert.All(FeatureLines.SpecOf(s.Get(line)).Corners, c => Assert.Equal(22, c.X, 6));
        // At the grab point, x 20, the ground takes the height from x 18: 100 + 1.8 = 101.8.
        Assert.Equal(101.8, CivilSession.Z(s, t, 20, 20), 6);
        // At x 25, 5 m out within the 6 m reach, the shift falls to 2/6 m, so the height comes
        // from x 25 − 1/3: 102.5 − 0.2/6 ≈ 102.467.
        Assert.Equal(102.5 - 0.2 / 6, CivilSession.Z(s, t, 25, 20), 6);
        // Dragged on, the stored contour moves with the ground.
        Assert.Equal(line, CivilSession.Id(Drag(22, 23)));
        Assert.All(FeatureLines.SpecOf(s.Get(line)).Corners, c => Assert.Equal(23, c.X, 6));
    }
}
