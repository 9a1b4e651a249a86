/*
 * Checks two analysis jobs through a Session. A probe module serves IAnalyticalElements and hands
 * the JG exchange two columns, a beam and two pads. The test surveys them, exports them and reads
 * material values back from the base64 JSON. The U-value test adds a layer provider for coverings
 * and follows rTotal and u as the thermal case and settings change.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Tests.Platform;

/// <summary>The analysis jobs of the platform: the JG exchange of what the modules contribute, and an element's U-value.</summary>
public class AnalysisJobsTests
{
    /// <summary>A module's contribution, as a structural module gives it: two concrete columns on pads and a steel beam between their heads.</summary>
    sealed class Frame : IZensarenModule, IAnalyticalElements
    {
        public string Id => "probe";
        public string Name => "Probe";
        public void Register(IModuleRegistry r) => r.Service<IAnalyticalElements>(this);
        public void Contribute(IModelView m, AnalyticalContribution into)
        {
            // All three members share one 0.3 m square section. The materials take three routes: a
            // concrete class in the name, a steel grade, and the project's own material.
            var square = new FrameSection("c30", "30×30", new SectionShape("rectangle", 0.3, 0.3), "test");
            into.Frames.Add(new AnalyticalFrame("col", "C1", "IfcColumn", "column", "columns",
                [new Vec3(0, 0, 0), new Vec3(0, 0, 3)], new Vec3(1, 0, 0), square, "Concrete C25/30", null, 0.3, 0.3));
            into.Frames.Add(new AnalyticalFrame("beam", "B1", "IfcBeam", "beam", "beams",
                [new Vec3(0, 0, 3), new Vec3(4, 0, 3)], Vec3.UnitZ, square, "S355", null, 0.3, 0.3));
            into.Frames.Add(new AnalyticalFrame("post", "C2", "IfcColumn", "column", "columns",
                [new Vec3(4, 0, 0), new Vec3(4, 0, 3)], new Vec3(1, 0, 0), square, "Beton simplu", null, 0.3, 0.3));
            // Each pad is a 1 m square in plan, centred on a column foot at x 0 or x 4, and runs
            // from 0.5 m down up to 0.
            foreach (var x in new[] { 0, 4 })
                into.Supports.Add(new AnalyticalSupport("pad" + x, "F" + x, SupportSpec.Fixed("pad"),
                    Region: [new Vec2(x - 0.5, -0.5), new Vec2(x + 0.5, -0.5), new Vec2(x + 0.5, 0.5), new Vec2(x - 0.5, 0.5)], Bottom: -0.5, Top: 0));
        }
    }

    static JsonNode Material(JsonNode root, string name) =>
        root["materials"]!.AsArray().Single(x => (string?)x!["name"] == name)!;

    [Fact]
    public void TheExchangeCarriesTheMembersAndTheValuesTheirMaterialsDataOrClassesGive()
    {
        var s = new Session(ModuleCatalog.Create([new Frame()]), new ProductManifest("test", "Test", ["core", "probe"]));
        s.New();
        // The project's own concrete gives its fck and an E no one could mean (5 MPa).
        s.Execute("material.create", new JsonObject
        {
            ["name"] = "Beton simplu",
            ["params"] = new JsonArray(new JsonObject { ["name"] = "Compressive strength", ["kind"] = "number", ["value"] = 30 },
                new JsonObject { ["name"] = "Young's modulus", ["kind"] = "number", ["value"] = 5 }),
        }, out _);
        // Members are counted by the group each one names; supports are counted on their own.
        var survey = s.Query("jg.survey", [])!;
        Assert.Equal(2, (int)survey["kinds"]!["columns"]!);
        Assert.Equal(1, (int)survey["kinds"]!["beams"]!);
        Assert.Equal(2, (int)survey["kinds"]!["supports"]!);

        var export = s.Query("jg.export", new JsonObject { ["units"] = "si" })!;
        Assert.True((bool)export["report"]!["ready"]!);
        // "data" holds the exchange as base64 of UTF-8 JSON.
        var root = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)export["data"]!)))!;
        Assert.Equal(3, root["frames"]!.AsArray().Count);

        // The class in the name gives fck 25 MPa, written as 25000, so stresses here are in kPa.
        // Both concrete E values fit 22·((fck + 8)/10)^0.3 GPa: 33 MPa gives 31.48 GPa, and 38 MPa
        // gives 32.84 GPa.
        var classed = Material(root, "Concrete C25/30");
        Assert.Equal("C25/30", (string?)classed["source"]!["grade"]);
        Assert.Equal(25000, (double)classed["compressive_strength"]!);
        Assert.Equal(31.476e6, (double)classed["elastic_modulus"]!, 1e3);
        var steel = Material(root, "S355");
        Assert.Equal("steel", (string?)steel["kind"]);
        Assert.Equal(355000, (double)steel["yield_strength"]!);
        Assert.Equal(210e6, (double)steel["elastic_modulus"]!);

        // The project's 30 becomes fck 30 MPa. Its E of 5 falls outside the accepted range, so it
        // is left out with a note and E is worked out from fck instead.
        var own = Material(root, "Beton simplu");
        Assert.Equal("concrete", (string?)own["kind"]);
        Assert.Equal("project_data", (string?)own["source"]!["kind"]);
        Assert.Equal(30000, (double)own["compressive_strength"]!);
        Assert.Equal(32.84e6, (double)own["elastic_modulus"]!, 1e4);
        Assert.Contains("Young's modulus is not a value from 100 to 1000000: left out", own["source"]!["notes"]!.AsArray().Select(x => (string?)x));
    }

    [Fact]
    public void AUValueIsWorkedOutFromTheLayersTheCaseAndTheProjectsSurfaceResistances()
    {
        // For every IfcCovering the provider returns the "wall" case and two layers: 0.1 m of EPS
        // and 0.25 m of brick.
        Thermal.AddLayers("IfcCovering", (m, e) => ("wall", [new("EPS 100", null!, 0.1), new("Brick", null!, 0.25)], "element", []));
        var s = CoreSessionTests.NewSession();
        s.New();
        // A unit cube with eight corners and twelve triangles gives the covering a body.
        var body = new JsonObject
        {
            ["positions"] = new JsonArray(0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0, 0, 0, 1, 1, 0, 1, 1, 1, 1, 0, 1, 1),
            ["indices"] = new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7),
        };
        s.Execute("element.createBody", new JsonObject { ["ifcClass"] = "IfcCovering", ["body"] = body }, out var made);
        var id = (string)made!["id"]!;
        double RTotal() => (double)s.Query("thermal.of", new JsonObject { ["id"] = id })!["rTotal"]!;

        // 0.13 + 0.1 / 0.040 (EPS) + 0.25 / 0.80 (brick) + 0.04, the λ indicative by the layers' names.
        var of = s.Query("thermal.of", new JsonObject { ["id"] = id })!;
        // The layers give 0.13 + 2.5 + 0.3125 + 0.04 = 2.9825, and u is 1 / 2.9825 = 0.3353.
        Assert.Equal(2.9825, (double)of["rTotal"]!, 4);
        Assert.Equal(0.3353, (double)of["u"]!, 4);
        s.Execute("thermal.setCase", new JsonObject { ["id"] = id, ["case"] = "wallGround" }, out _);
        // The ground case takes 0.04 off the surfaces: 2.8125 for the layers plus 0.13.
        Assert.Equal(2.9425, RTotal(), 4);
        s.Execute("thermal.setSettings", new JsonObject { ["cases"] = new JsonObject { ["wallGround"] = new JsonObject { ["rsi"] = 0.2, ["rse"] = 0.1 } } }, out _);
        // With rsi 0.2 and rse 0.1 the same layers give 2.8125 + 0.3 = 3.1125.
        Assert.Equal(3.1125, RTotal(), 4);
        s.Execute("thermal.setSettings", new JsonObject { ["indicative"] = false }, out _);
        // With indicative λ turned off, the names no longer give conductivities, so there is no u.
        Assert.Null(s.Query("thermal.of", new JsonObject { ["id"] = id })!["u"]);

        // An unknown case is refused, and so are surface resistances of 2 and 0.
        Assert.Throws<CommandException>(() => s.Execute("thermal.setCase", new JsonObject { ["id"] = id, ["case"] = "attic" }, out _));
        Assert.Throws<CommandException>(() => s.Execute("thermal.setSettings", new JsonObject { ["cases"] = new JsonObject { ["wall"] = new JsonObject { ["rsi"] = 2, ["rse"] = 0 } } }, out _));
    }
}
