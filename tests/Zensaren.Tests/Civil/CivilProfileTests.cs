/*
 * Drives profile editing on civil lines over the session's terrain. In these assertions the
 * terrain rises evenly with x, from 100 at x 0 to 104 at x 40. One test edits a section line's
 * profile points; another cuts cross profiles along a path and builds a profile view. A third
 * places plantings and entourage and turns drafted polylines into a road and a path. The last
 * grades a feature line and drapes it on the terrain. Zs reads back the z of each profile point,
 * in order.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Civil;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Tests.Civil.CivilSession;

namespace Zensaren.Tests.Civil;

public class CivilProfileTests
{
    /// <summary>
    /// Asks for the profile of the given line and returns its points' z values in station order.
    /// </summary>
    static double[] Zs(Session s, string line) =>
        [.. s.Ask("profile", new JsonObject { ["id"] = line })!["points"]!.AsArray().Select(p => (double)p!["z"]!)];

    [Fact]
    public void ASectionLineIsProfiledPointByPoint()
    {
        var s = Open();
        var t = Terrain(s);
        var line = Id(s.Run("addSectionLine", new JsonObject { ["points"] = Pts([0, 20], [40, 20]) }));
        Assert.Equal("Section line 1", s.Get(line).Name);
        // The new line records the terrain it was drawn on.
        Assert.Equal(t, s.Get(line).Str("terrain"));
        var profile = s.Ask("profile", new JsonObject { ["id"] = line })!;
        Assert.Equal(40, (double)profile["length"]!, 6);
        // A new line has only its two corners: 100 at x 0 and 104 at x 40.
        Assert.Equal([100, 104], Zs(s, line));

        // A point put in at 10 m, raised, rounded, locked, then taken out again.
        Assert.Equal(1, (int)s.Run("insertProfilePoint", new JsonObject { ["id"] = line, ["station"] = 10, ["z"] = 102 })!["index"]!);
        Assert.Equal([100, 102, 104], Zs(s, line));
        // Moving also shifts the point to station 12; only its new height is checked.
        s.Run("moveProfilePoint", new JsonObject { ["id"] = line, ["index"] = 1, ["z"] = 102.5, ["station"] = 12 });
        Assert.Equal(102.5, Zs(s, line)[1], 6);
        // A 4 m curve at index 1 is stored, but 40 m, the whole line's length, is refused.
        s.Run("setProfileCurve", new JsonObject { ["id"] = line, ["index"] = 1, ["length"] = 4 });
        Assert.Equal(4, FeatureLines.SpecOf(s.Get(line)).CurveAt(1));
        Assert.Throws<CommandException>(() => s.Run("setProfileCurve", new JsonObject { ["id"] = line, ["index"] = 1, ["length"] = 40 }));
        // While locked, the point can neither move nor be deleted; "locked" false releases it.
        s.Run("lockProfilePoint", new JsonObject { ["id"] = line, ["index"] = 1 });
        Assert.Throws<CommandException>(() => s.Run("moveProfilePoint", new JsonObject { ["id"] = line, ["index"] = 1, ["z"] = 103 }));
        Assert.Throws<CommandException>(() => s.Run("deleteProfilePoint", new JsonObject { ["id"] = line, ["index"] = 1 }));
        s.Run("lockProfilePoint", new JsonObject { ["id"] = line, ["index"] = 1, ["locked"] = false });
        s.Run("deleteProfilePoint", new JsonObject { ["id"] = line, ["index"] = 1 });
        Assert.Equal(2, FeatureLines.SpecOf(s.Get(line)).Corners.Count);
        // An end point (index 0) cannot be deleted.
        Assert.Throws<CommandException>(() => s.Run("deleteProfilePoint", new JsonObject { ["id"] = line, ["index"] = 0 }));
        // Inserting at station 40, the line's end, is refused.
        Assert.Throws<CommandException>(() => s.Run("insertProfilePoint", new JsonObject { ["id"] = line, ["station"] = 40 }));
    }

    [Fact]
    public void APathIsCutAcrossAndDrawnOnAProfileSheet()
    {
        var s = Open();
        Terrain(s);
        var path = Id(s.Run("addPath", new JsonObject { ["points"] = Pts([0, 20], [40, 20]), ["width"] = 3 }));
        // With one station the answer is a single object. At station 10 the ground is 101.
        var cross = s.Ask("crossProfile", new JsonObject { ["id"] = path, ["station"] = 10, ["width"] = 5 })!;
        Assert.Equal(101, (double)cross["z"]!, 6);
        // With a "stations" array, the answer is an array with one entry per station.
        Assert.Equal(3, s.Ask("crossProfile", new JsonObject { ["id"] = path, ["stations"] = new JsonArray(5, 10, 15) })!.AsArray().Count);

        // A point typed on a cross section makes the section line across the path at that station.
        var set = s.Run("setCrossPoint", new JsonObject { ["id"] = path, ["station"] = 10, ["offset"] = -2, ["z"] = 102, ["width"] = 5 })!;
        var across = s.Get(Id(set));
        // The new line stores the path it crosses under CrossKey.
        Assert.Equal(path, (string)across.Attrs[LineProfiles.CrossKey]!["id"]!);
        Assert.Equal(3, FeatureLines.SpecOf(across).Corners.Count);
        // An offset of 9 lies beyond a section 5 wide, so it is refused.
        Assert.Throws<CommandException>(() => s.Run("setCrossPoint", new JsonObject { ["id"] = path, ["station"] = 20, ["offset"] = 9, ["z"] = 1, ["width"] = 5 }));

        var view = s.Run("addProfileView", new JsonObject { ["lineId"] = path, ["kind"] = "cross", ["interval"] = 10 })!;
        Assert.Equal("Cross sections · " + s.Get(path).Name, s.Get(Id(view)).Name);
        // An interval of 10 on the 40 m path gives stations 0, 10, 20, 30 and 40.
        Assert.Equal(5, view["stations"]!.AsArray().Count);
        s.Run("updateProfileView", new JsonObject { ["id"] = Id(view), ["exaggeration"] = 50, ["name"] = "X" });
        // The exaggeration is stored as 20, not the 50 asked for, while the name is taken as
        // given.
        Assert.Equal((20.0, "X"), (s.Get(Id(view)).Num("exaggeration"), s.Get(Id(view)).Name));
        // A terrain is not a line, so a view on it is refused.
        Assert.Throws<CommandException>(() => s.Run("addProfileView", new JsonObject { ["lineId"] = Terrains.All(s.Model).First().Id }));
    }

    [Fact]
    public void PlantingsEntourageAndLineworkStandOnTheSite()
    {
        var s = Open();
        Terrain(s);
        var bed = Id(s.Run("addPlanting", new JsonObject { ["points"] = Pts([2, 2], [12, 2], [12, 12], [2, 12]), ["density"] = 5, ["seed"] = 7 }));
        var few = s.Quantity(bed, "Count");
        // The count of plants grows with density on the same outline.
        Assert.True(few > 0);
        s.Run("updatePlanting", new JsonObject { ["id"] = bed, ["density"] = 20 });
        Assert.True(s.Quantity(bed, "Count") > few);
        var tree = Id(s.Run("addPlanting", new JsonObject { ["x"] = 30, ["y"] = 30 }));
        // A planting placed at a single x, y takes the name of the catalog's first entry.
        Assert.Equal(Plantings.Catalog[0].Name, s.Get(tree).Name);
        // Two points make no area, so the planting is refused.
        Assert.Throws<CommandException>(() => s.Run("addPlanting", new JsonObject { ["points"] = Pts([0, 0], [1, 0]) }));

        var row = s.Run("addEntourage", new JsonObject { ["kind"] = "man", ["points"] = Pts([0, -5], [12, -5]) })!;
        // Along the 12 m line from x 0 to 12 the "man" kind makes 11 figures.
        Assert.Equal(11, row["ids"]!.AsArray().Count);
        Assert.Throws<CommandException>(() => s.Run("addEntourage", new JsonObject { ["kind"] = "dragon", ["x"] = 0, ["y"] = 0 }));
        var picture = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
        var bench = Id(s.Run("addEntourageKind", new JsonObject { ["name"] = "Bench", ["data"] = picture, ["mime"] = "image/png", ["height"] = 0.9, ["width"] = 1.8 }));
        // A custom kind can be placed by its id, and its figures are numbered after its name.
        Assert.Equal("Bench 1", s.Get(Id(s.Run("addEntourage", new JsonObject { ["kind"] = bench, ["x"] = 1, ["y"] = 1 }))).Name);
        // Without a name and with image/jpeg, the kind is refused.
        Assert.Throws<CommandException>(() => s.Run("addEntourageKind", new JsonObject { ["data"] = picture, ["mime"] = "image/jpeg" }));

        // A drafted polyline with its levels becomes a road that follows them.
        s.Edit("line", e => e.Add(new Entity("ann", "IfcAnnotation", "Line", new JsonObject
        {
            ["layer"] = "AXIS", ["shape"] = new JsonObject { ["type"] = "polyline", ["pts"] = Pts([0, 30], [20, 30], [40, 35]) },
            ["heights"] = new JsonArray(101, 102, 104),
        })));
        // The annotation becomes an IfcPavement whose corridor profile is in "design" mode, taken
        // from its heights.
        var road = s.Get(Id(s.Run("fromLinework", new JsonObject { ["id"] = "ann", ["as"] = "road" })));
        Assert.Equal("IfcPavement", road.Class);
        Assert.Equal("design", (string)road.Attrs["corridor"]!["profile"]!["mode"]!);
        // "bridge" is not a target that fromLinework accepts.
        Assert.Throws<CommandException>(() => s.Run("fromLinework", new JsonObject { ["id"] = "ann", ["as"] = "bridge" }));
        // Two pieces closing a ring become one path the whole way round.
        foreach (var (id, pts) in new[] { ("r1", Pts([5, 5], [35, 5], [35, 35])), ("r2", Pts([35, 35], [5, 35], [5, 5])) })
            s.Edit("line", e => e.Add(new Entity(id, "IfcAnnotation", "Line", new JsonObject { ["layer"] = "RING", ["shape"] = new JsonObject { ["type"] = "polyline", ["pts"] = pts } })));
        // Each piece runs 30 + 30 m, and joined at their shared ends they give 120.
        Assert.Equal(120, s.Quantity(Id(s.Run("fromLinework", new JsonObject { ["id"] = "r1", ["as"] = "path" })), "Length"), 6);
    }

    [Fact]
    public void AFeatureLineIsGradedAndDrapedOnItsTerrain()
    {
        var s = Open();
        var t = Terrain(s);
        // One grade of 0.02 over 30 m: 103 + 0.02 × 30 = 103.6.
        var line = Id(s.Run("addFeatureLine", new JsonObject { ["points"] = Pts([5, 30, 103], [35, 30]), ["grades"] = new JsonArray(0.02) }));
        // The second corner follows the grade from the first.
        Assert.Equal([103, 103.6], Zs(s, line));
        // "1:50" is 0.02, and "keep" "end" holds the end at 103.6, so the start goes to 103.6 −
        // 0.6.
        var z = s.Run("setSegmentGrade", new JsonObject { ["id"] = line, ["segment"] = 0, ["grade"] = "1:50", ["keep"] = "end" })!["z"]!.AsArray();
        Assert.Equal(103.6 - 0.6, (double)z[0]!, 6);
        // A grade text that cannot be parsed is refused.
        Assert.Throws<CommandException>(() => s.Run("setSegmentGrade", new JsonObject { ["id"] = line, ["segment"] = 0, ["grade"] = "steep" }));
        s.Run("setFeatureLineElevations", new JsonObject { ["id"] = line, ["indices"] = new JsonArray(0, 1), ["ground"] = true });
        // "ground" drops the chosen corners onto the terrain: 100.5 at x 5 and 103.5 at x 35.
        Assert.Equal([100.5, 103.5], Zs(s, line));
        s.Run("updateFeatureLine", new JsonObject { ["id"] = line, ["elevation"] = 102, ["name"] = "Contour 102" });
        // One elevation flattens every corner to 102.
        Assert.Equal([102, 102], Zs(s, line));
        // The point (20, 31) lies 1 m from the flat line, which is found as the nearest contour.
        Assert.Equal(line, (string)s.Ask("nearestContour", new JsonObject { ["x"] = 20, ["y"] = 31 })!["lineId"]!);
        // Its levels are carried into the terrain it lies on.
        Assert.NotNull(s.Get(t).Attrs[FeatureLines.Derived]);
        // A single point cannot make a feature line.
        Assert.Throws<CommandException>(() => s.Run("addFeatureLine", new JsonObject { ["points"] = Pts([5, 30]) }));
    }
}
