/*
 * Exercises the clash module end to end through a Session. Each test opens a fresh model whose
 * product enables the clash module, adds box-shaped elements through CoordinationTests.Box, and
 * defines sets and tests with clash.setSet and clash.setTest. It then reads the outcome back
 * through clash.list, clash.results and the report queries. Commands go through Execute, which
 * hands back a result node, while reads go through Query. The last test calls ClashTests.Merge
 * directly, without a session, to check how a run's findings are folded into the clashes already
 * stored.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Clash;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Tests.Platform;

namespace Zensaren.Tests.Clash;

/// <summary>The clash jobs through Session with the clash module registered, as the engine joins it.</summary>
public class ClashJobsTests
{
    /// <summary>
    /// Builds a session whose catalog holds only ClashModule, with a manifest that enables "core"
    /// and "clash". New then starts the empty model every test builds on.
    /// </summary>
    static Session Open()
    {
        var s = new Session(ModuleCatalog.Create([new ClashModule()]), new ProductManifest("test", "Test", ["core", "clash"]));
        s.New();
        return s;
    }

    /// <summary>
    /// Wraps Execute so a command's result can be used inline. The node is null when the command
    /// gives none, so callers add ! only where they expect a result.
    /// </summary>
    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        s.Execute(command, a, out var r);
        return r;
    }

    /// <summary>
    /// Makes a set with one rule that matches elements whose class is any of the given names, and
    /// returns the new set's id.
    /// </summary>
    static string Set(Session s, string name, params string[] classes)
        => (string)Run(s, "clash.setSet", new JsonObject { ["name"] = name, ["rules"] = new JsonArray(
            new JsonObject { ["field"] = "class", ["op"] = "isOneOf", ["values"] = new JsonArray(classes.Select(c => (JsonNode)c).ToArray()) }) })!["id"]!;

    /// <summary>
    /// Creates a test, or updates one when the arguments carry an id, and returns its id.
    /// </summary>
    static string Test(Session s, JsonObject a) => (string)Run(s, "clash.setTest", a)!["id"]!;

    [Fact]
    public void SetsAndTestsAreMadeListedRenamedAndDeletedAndAUsedSetStays()
    {
        var s = Open();
        // Only a wall is drawn, so Walls counts one member and Pipes counts none.
        CoordinationTests.Box(s, "IfcWall", 0, 0, 0, 4, 0.3, 3);
        var walls = Set(s, "Walls", "IfcWall");
        var pipes = Set(s, "Pipes", "IfcPipeSegment");
        var test = Test(s, new JsonObject { ["setA"] = walls, ["setB"] = pipes });

        var list = s.Query("clash.list", [])!;
        // Sets come back sorted by name rather than in creation order, so Walls sits at index 1,
        // where its count is read.
        Assert.Equal(["Pipes", "Walls"], list["sets"]!.AsArray().Select(x => (string?)x!["name"]));
        Assert.Equal(1, (int)list["sets"]![1]!["count"]!);
        var t = Assert.Single(list["tests"]!.AsArray())!;
        // A test given no name is named from its two sets. A test created without a kind gets a
        // tolerance of 0.005.
        Assert.Equal("Walls × Pipes", (string?)t["name"]);
        Assert.Equal(0.005, (double)t["tolerance"]!);

        // An empty string clears setB. Switching the kind to clearance without giving a tolerance
        // moves the tolerance to that kind's default, 0.05.
        Run(s, "clash.setTest", new JsonObject { ["id"] = test, ["kind"] = "clearance", ["setB"] = "" });
        t = s.Query("clash.list", [])!["tests"]![0]!;
        Assert.Equal(("clearance", 0.05), ((string?)t["kind"], (double)t["tolerance"]!));
        Assert.Null(t["setB"]);

        // A set still used by a test is refused for deletion, and the message names that test.
        // Once the test is deleted, the set can go.
        var e = Assert.Throws<CommandException>(() => Run(s, "clash.deleteSet", new JsonObject { ["id"] = walls }));
        Assert.Contains("Walls × Pipes", e.Message);
        Run(s, "clash.deleteTest", new JsonObject { ["id"] = test });
        Run(s, "clash.deleteSet", new JsonObject { ["id"] = walls });
        Assert.Equal(["Pipes"], s.Query("clash.list", [])!["sets"]!.AsArray().Select(x => (string?)x!["name"]));
    }

    [Fact]
    public void SeedWritesTheStockSetsAndTestsOnce()
    {
        var s = Open();
        // The second seed must add nothing, leaving exactly three sets and four tests.
        Run(s, "clash.seed", []);
        Run(s, "clash.seed", []);
        var list = s.Query("clash.list", [])!;
        Assert.Equal(["Architecture", "Services", "Structure"], list["sets"]!.AsArray().Select(x => (string?)x!["name"]));
        Assert.Equal(4, list["tests"]!.AsArray().Count);
        Assert.Contains(list["tests"]!.AsArray(), x => (string?)x!["kind"] == "openings");
    }

    [Fact]
    public void MembersAndValuesReadTheElements()
    {
        var s = Open();
        // The walls span y 0 to 0.3 and y 5 to 5.3. The pipe's box crosses only the first wall,
        // whose id is kept for the inline check.
        var wall = CoordinationTests.Box(s, "IfcWall", 0, 0, 0, 4, 0.3, 3);
        CoordinationTests.Box(s, "IfcWall", 0, 5, 0, 4, 5.3, 3);
        CoordinationTests.Box(s, "IfcPipeSegment", 1.9, -0.5, 1, 2.1, 0.8, 1.2);
        var walls = Set(s, "Walls", "IfcWall");

        Assert.Equal(2, (int)s.Query("clash.members", new JsonObject { ["id"] = walls })!["count"]!);
        // Passing a "set" object instead of an "id" evaluates its rules without storing a set.
        // Here isNot IfcWall leaves only the pipe.
        var inline = s.Query("clash.members", new JsonObject { ["set"] = new JsonObject { ["rules"] = new JsonArray(
            new JsonObject { ["field"] = "class", ["op"] = "isNot", ["values"] = new JsonArray("IfcWall") }) } })!;
        Assert.DoesNotContain(wall, inline["ids"]!.AsArray().Select(x => (string?)x));
        Assert.Equal(1, (int)inline["count"]!);

        // Counts elements per distinct value of the field, sorted by value.
        var values = s.Query("clash.values", new JsonObject { ["field"] = "class" })!.AsArray();
        Assert.Equal([("IfcPipeSegment", 1), ("IfcWall", 2)], values.Select(v => ((string)v!["value"]!, (int)v["count"]!)));
        Assert.Throws<CommandException>(() => s.Query("clash.members", new JsonObject { ["id"] = "none" }));
    }

    [Fact]
    public void ARunFindsThePipeThroughTheWallAndTheClashIsTrackedReportedAndRemarked()
    {
        var s = Open();
        // The pipe spans x 1.9 to 2.1, y -0.5 to 0.8 and z 1 to 1.2. That lies inside the wall's x
        // 0 to 4 and z 0 to 3 and runs through its y 0 to 0.3, so the two bodies overlap. The
        // second pipe, at y 2 to 3, stays clear of the wall.
        var wall = CoordinationTests.Box(s, "IfcWall", 0, 0, 0, 4, 0.3, 3);
        var pipe = CoordinationTests.Box(s, "IfcPipeSegment", 1.9, -0.5, 1, 2.1, 0.8, 1.2);
        CoordinationTests.Box(s, "IfcPipeSegment", 1.9, 2, 1, 2.1, 3, 1.2);
        var test = Test(s, new JsonObject { ["setA"] = Set(s, "Walls", "IfcWall"), ["setB"] = Set(s, "Pipes", "IfcPipeSegment") });

        // A run with no ids runs every test and returns one entry per test. Here countA is 1 wall
        // and countB is 2 pipes, and only one pair is found, which is new.
        var run = Run(s, "clash.run", [])![0]!;
        Assert.Equal((1, 1, 1, 2), ((int)run["found"]!, (int)run["new"]!, (int)run["countA"]!, (int)run["countB"]!));
        var c = Assert.Single(s.Query("clash.results", new JsonObject { ["id"] = test })!["clashes"]!.AsArray())!;
        // The stored clash keeps the wall as a and the pipe as b, and is flagged crossing because
        // the bodies interpenetrate.
        Assert.Equal((wall, pipe, "new", true), ((string?)c["a"], (string?)c["b"], (string?)c["status"], (bool)c["crossing"]!));
        Assert.True((double)c["d"]! > 0.005);

        // Clashes are addressed by their number within a test. Resolving one keeps its notes and
        // stamps a resolved value.
        Run(s, "clash.setStatus", new JsonObject { ["id"] = test, ["numbers"] = new JsonArray(1), ["status"] = "resolved", ["notes"] = "moved" });
        c = s.Query("clash.results", new JsonObject { ["id"] = test, ["status"] = "resolved" })!["clashes"]![0]!;
        Assert.Equal("moved", (string?)c["notes"]);
        Assert.NotNull(c["resolved"]);
        // Rerunning just this test finds the same pair again. A resolved clash seen again is
        // counted as reopened rather than new.
        run = Run(s, "clash.run", new JsonObject { ["ids"] = new JsonArray(test) })![0]!;
        Assert.Equal((0, 1), ((int)run["new"]!, (int)run["reopened"]!));
        c = s.Query("clash.results", new JsonObject { ["id"] = test })!["clashes"]![0]!;
        // The reopened clash turns active, keeps n at 1, and loses its resolved stamp.
        Assert.Equal(("active", 1), ((string?)c["status"], (int)c["n"]!));
        Assert.Null(c["resolved"]);

        // The first call adds one remark per clash. A second call updates that same remark, and
        // the clash links to the remark's id.
        var remarks = Run(s, "clash.remarks", new JsonObject { ["id"] = test })!;
        Assert.Equal(1, (int)remarks["added"]!);
        Assert.Equal(1, (int)Run(s, "clash.remarks", new JsonObject { ["id"] = test })!["updated"]!);
        Assert.Equal((string?)remarks["ids"]![0], (string?)s.Query("clash.results", new JsonObject { ["id"] = test })!["clashes"]![0]!["remark"]);

        // The report comes back as base64. The default format is XML, naming each result Clash
        // plus its number and carrying its current status.
        var xml = Encoding.UTF8.GetString(Convert.FromBase64String((string)s.Query("clash.reportFile", new JsonObject { ["id"] = test })!["data"]!));
        Assert.Contains("<clashresult name=\"Clash1\"", xml);
        Assert.Contains("status=\"active\"", xml);
        var pdf = s.Query("clash.reportFile", new JsonObject { ["id"] = test, ["format"] = "pdf" })!;
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String((string)pdf["data"]!)));
        // PDF starts with the %PDF signature, while an unknown format such as csv is refused.
        Assert.Throws<CommandException>(() => s.Query("clash.reportFile", new JsonObject { ["id"] = test, ["format"] = "csv" }));
    }

    [Fact]
    public void AClearanceTestFindsAGapBelowItsDistanceAndAMovedAwayPipeIsResolved()
    {
        var s = Open();
        // Faces on values a float holds exactly: the bodies' boxes are exact, their tessellated triangles float.
        CoordinationTests.Box(s, "IfcWall", 0, 0, 0, 4, 0.25, 3);
        // The pipe's face at y 0.28125 against the wall's face at 0.25 leaves a gap of 0.03125.
        // That is below the clearance default of 0.05, so the clash is reported as not crossing.
        // The range allows for the float triangles.
        var pipe = CoordinationTests.Box(s, "IfcPipeSegment", 1.9, 0.28125, 1, 2.1, 0.8, 1.2);
        var test = Test(s, new JsonObject { ["setA"] = Set(s, "Walls", "IfcWall"), ["setB"] = Set(s, "Pipes", "IfcPipeSegment"), ["kind"] = "clearance" });

        Run(s, "clash.run", []);
        var c = Assert.Single(s.Query("clash.results", new JsonObject { ["id"] = test })!["clashes"]!.AsArray())!;
        Assert.False((bool)c["crossing"]!);
        Assert.InRange((double)c["d"]!, 0.03, 0.0313);

        // Redrawing the pipe at y 0.375 widens the gap to 0.125, beyond 0.05. The edit marks the
        // test stale until it runs again. That run finds nothing and resolves the earlier clash.
        Run(s, "element.delete", new JsonObject { ["ids"] = new JsonArray(pipe) });
        CoordinationTests.Box(s, "IfcPipeSegment", 1.9, 0.375, 1, 2.1, 0.8, 1.2);
        Assert.True((bool)s.Query("clash.list", [])!["tests"]![0]!["stale"]!);
        var run = Run(s, "clash.run", [])![0]!;
        Assert.Equal((0, 1), ((int)run["found"]!, (int)run["resolved"]!));
    }

    [Fact]
    public void BadTestsSetsStatusesAndRunsAreRefused()
    {
        var s = Open();
        var walls = Set(s, "Walls", "IfcWall");
        void Refused(string command, JsonObject a) => Assert.Throws<CommandException>(() => Run(s, command, a));
        // These are refused: an unknown kind, a tolerance of 2.5, a setA that is no set, and a
        // rule on an unknown field.
        Refused("clash.setTest", new JsonObject { ["setA"] = walls, ["kind"] = "soft" });
        Refused("clash.setTest", new JsonObject { ["setA"] = walls, ["tolerance"] = 2.5 });
        Refused("clash.setTest", new JsonObject { ["setA"] = "nothing" });
        Refused("clash.setSet", new JsonObject { ["rules"] = new JsonArray(new JsonObject { ["field"] = "colour", ["values"] = new JsonArray("red") }) });
        // A run is refused when there are no tests, and again when the only test is disabled.
        Refused("clash.run", []);
        var test = Test(s, new JsonObject { ["setA"] = walls, ["enabled"] = false });
        Refused("clash.run", []);
        // "closed" is not an accepted status, so the call is refused even though the test and its
        // id are valid.
        Refused("clash.setStatus", new JsonObject { ["id"] = test, ["numbers"] = new JsonArray(1), ["status"] = "closed" });
        // A test with only setA checks that set against itself, as its name shows.
        Assert.Equal("Walls × itself", (string?)s.Query("clash.list", [])!["tests"]![0]!["name"]);
    }

    [Fact]
    public void ASelfTestReportsABodyBuriedInAnotherOnceAtItsThickness()
    {
        var s = Open();
        var wall = CoordinationTests.Box(s, "IfcWall", 0, 0, 0, 4, 0.25, 3);
        // The pipe, x 1.875 to 2.125 and y 0.0625 to 0.1875, lies wholly inside the wall's y 0 to
        // 0.25. A self test over a set holding both must report the pair once, with d equal to the
        // pipe's thickness: 0.1875 − 0.0625 = 0.125.
        var pipe = CoordinationTests.Box(s, "IfcPipeSegment", 1.875, 0.0625, 1, 2.125, 0.1875, 1.25);
        var test = Test(s, new JsonObject { ["setA"] = Set(s, "All", "IfcWall", "IfcPipeSegment") });

        Run(s, "clash.run", []);
        var c = Assert.Single(s.Query("clash.results", new JsonObject { ["id"] = test })!["clashes"]!.AsArray())!;
        Assert.Equal(ClashTests.KeyOf(wall, pipe), (string?)c["key"]);
        Assert.Equal(0.125, (double)c["d"]!, 4);
    }

    [Fact]
    public void OnlyACompleteRunResolvesWhatItDidNotFindAndNumbersAreNeverReused()
    {
        // The pairs (b, a) and (a, b) fold into one key, "a|b", so keys ignore order and
        // duplicates count once. Numbers start at 1.
        var (first, _, _, _) = ClashTests.Merge([], [("b", "a", Vec3.Zero, 0.1, true), ("a", "b", Vec3.Zero, 0.1, true), ("a", "c", Vec3.Zero, 0.1, true)], true, "t1");
        Assert.Equal([(1, "a|b"), (2, "a|c")], first.Select(c => (c.Number, c.Key)));

        // With complete set to false and nothing found, the fourth value is 0 and the clash stays
        // new: an incomplete run resolves nothing.
        var (kept, _, _, presumed) = ClashTests.Merge(first, [], false, "t2");
        Assert.Equal((0, "new"), (presumed, kept[0].Status));

        // A complete run that finds only c|d resolves both earlier clashes. It gives the new clash
        // number 3, after the highest number already used.
        var (merged, added, _, resolved) = ClashTests.Merge(first, [("c", "d", Vec3.Zero, 0.1, true)], true, "t2");
        Assert.Equal((1, 2), (added, resolved));
        Assert.Equal([(1, "resolved"), (2, "resolved"), (3, "new")], merged.Select(c => (c.Number, c.Status)));
    }
}
