/*
 * Exercises the clash check and its register through a Session. The probe serves ISolidBooleans
 * and IOpeningMaker, so runCheck finds the pipe inside the wall and fix asks the probe for an
 * opening. Numbered report items are then changed by number, and the report file and the settings
 * are read back. The other tests use the core session to show refusals and how the settings filter
 * and clamp.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;

namespace Zensaren.Tests.Platform;

/// <summary>The coordination jobs: its settings, the clash check's register, and a clash fixed by the opening made for it.</summary>
public class CoordinationTests
{
    /// <summary>Stand-ins for the boolean library and a modeller: every body is taken to lie wholly in what it
    /// meets, and an opening made in a host is named after it.</summary>
    sealed class Probe : IZensarenModule, ISolidBooleans, IOpeningMaker
    {
        public string Id => "probe";
        public string Name => "Probe";
        /// <summary>
        /// Each Make call records the host id and whether the request was round.
        /// </summary>
        public List<string> Made { get; } = [];
        public void Register(IModuleRegistry r) { r.Service<ISolidBooleans>(this); r.Service<IOpeningMaker>(this); }
        /// <summary>
        /// Handing back the first solid makes every intersection non-empty, so any two bodies the
        /// check compares count as meeting.
        /// </summary>
        public Solid Intersection(Solid a, Solid b, string? tag = null) => a;
        public Solid Difference(Solid a, IReadOnlyList<Solid> cutters, string? tag = null) => a;
        public Solid Union(IReadOnlyList<Solid> solids, string? tag = null) => solids[0];
        public string? Make(IEdit ctx, Entity host, IReadOnlyList<Solid> through, OpeningRequest r)
        {
            Made.Add($"{host.Id} {r.Round}");
            return "opening-" + host.Id;
        }
        /// <summary>
        /// Returning false reports that no opening was enlarged.
        /// </summary>
        public bool Enlarge(IEdit ctx, Entity host, Entity opening, IReadOnlyList<Solid> through, OpeningRequest r) => false;
    }

    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        s.Execute(command, a, out var r);
        return r;
    }

    /// <summary>
    /// Builds an axis-aligned box between the two corners on the first storey and returns the
    /// element's id.
    /// </summary>
    internal static string Box(Session s, string cls, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var body = new JsonObject
        {
            ["positions"] = new JsonArray(x0, y0, z0, x1, y0, z0, x1, y1, z0, x0, y1, z0, x0, y0, z1, x1, y0, z1, x1, y1, z1, x0, y1, z1),
            ["indices"] = new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7),
        };
        return (string)Run(s, "element.createBody", new JsonObject { ["ifcClass"] = cls, ["storeyId"] = Spatial.Storeys(s.Model).First().Id, ["body"] = body })!["id"]!;
    }

    [Fact]
    public void ARunThroughAWallIsAClashTheFixMakesItsOpeningAndReopeningDropsIt()
    {
        var probe = new Probe();
        var s = new Session(ModuleCatalog.Create([probe]), new ProductManifest("test", "Test", ["core", "probe"]));
        s.New();
        var wall = Box(s, "IfcWall", 0, 0, 0, 4, 0.3, 3);
        // A pipe 0.2 m square runs through the wall's 0.3 m thickness at x 2, from z 1 to 1.2.
        Box(s, "IfcPipeSegment", 1.9, -0.5, 1, 2.1, 0.8, 1.2);

        var report = Run(s, "coordination.runCheck", [])!;
        var item = Assert.Single(report["items"]!.AsArray())!;
        // A pipe through a wall with no opening is a "missing" clash; just after a run the report
        // is not stale.
        Assert.Equal("missing", (string?)item["kind"]);
        Assert.Equal(1, (int)report["counts"]!["missing"]!);
        Assert.False((bool)s.Query("coordination.report", [])!["stale"]!);

        // The probe was asked once, for the wall, with a round opening, and the clash now points
        // at that opening.
        report = Run(s, "coordination.fix", new JsonObject { ["numbers"] = new JsonArray(1) })!;
        Assert.Equal([$"{wall} True"], probe.Made);
        item = report["items"]![0]!;
        Assert.Equal("fixed", (string?)item["state"]);
        Assert.Equal("opening-" + wall, (string?)item["fixedBy"]);
        Assert.Equal(1, (int)report["counts"]!["fixed"]!);

        // Setting the clash open again drops fixedBy.
        Run(s, "coordination.setItems", new JsonObject { ["numbers"] = new JsonArray(1), ["state"] = "open" });
        item = s.Query("coordination.report", [])!["items"]![0]!;
        Assert.Equal("open", (string?)item["state"]);
        Assert.Null(item["fixedBy"]);
        // The file is base64 of UTF-8 CSV that opens with a byte-order mark, trimmed before the
        // header is checked.
        Assert.StartsWith("No.,Kind,Status", (string)System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(
            (string)s.Query("coordination.reportFile", [])!["data"]!)).TrimStart('\uFEFF'));
    }

    [Fact]
    public void ClashesAreOnlySetOpenOrIgnoredAndOnlyThoseTheReportHas()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        Assert.Equal("Run the clash check first.",
            Assert.Throws<CommandException>(() => Run(s, "coordination.fix", new JsonObject { ["numbers"] = new JsonArray(1) })).Message);
        Run(s, "coordination.runCheck", []);
        // Clash 3 is not in the report, and an empty list of numbers is refused as well.
        Assert.Equal("The report has no clash 3.",
            Assert.Throws<CommandException>(() => Run(s, "coordination.setItems", new JsonObject { ["numbers"] = new JsonArray(3), ["state"] = "open" })).Message);
        Assert.Throws<CommandException>(() => Run(s, "coordination.setItems", new JsonObject { ["numbers"] = new JsonArray(), ["state"] = "open" }));
    }

    [Fact]
    public void TheSettingsKeepOnlyKnownKindsInTheirOrderAndClampTheDistances()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        Run(s, "coordination.setSettings", new JsonObject
        {
            ["kinds"] = new JsonArray("slab", "chimney", "wall", 7), ["offset"] = 0.8, ["clearance"] = -0.2,
        });
        var settings = s.Query("coordination.settings", [])!;
        // The unknown kind and the number 7 are dropped, and the kinds come out in the settings'
        // own order, wall before slab, not as given.
        Assert.Equal("[\"wall\",\"slab\"]", settings["kinds"]!.ToJsonString());
        // Offset 0.8 is clamped to 0.5, and clearance -0.2 to 0.
        Assert.Equal(0.5, (double)settings["offset"]!);
        Assert.Equal(0, (double)settings["clearance"]!);

        // An empty list is no kinds at all, where a missing one leaves them as they are.
        Run(s, "coordination.setSettings", new JsonObject { ["kinds"] = new JsonArray() });
        // This call leaves kinds out, so the empty list set just before stays.
        Run(s, "coordination.setSettings", new JsonObject { ["offset"] = 0 });
        Assert.Empty(s.Query("coordination.settings", [])!["kinds"]!.AsArray());
    }
}
