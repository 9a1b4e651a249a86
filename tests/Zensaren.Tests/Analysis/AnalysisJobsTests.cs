/*
 * Tests the analysis module's commands and queries through a Session that also holds Probe, a test
 * module whose "place" command turns JSON into columns, beams, pads, slabs, rooms and roofs, and
 * whose Contribute hands them to the analytical model as frames, supports, shells and roofs. The
 * helpers Open, Run, Ask and Place wrap Session.Execute and Session.Query, adding the "analysis."
 * prefix where a name has no dot. Every test builds its own session, so nothing carries from one
 * test to the next. Within a test, defaultCases has to run before Case can find a code such as
 * "Q-A" or a load can name its case.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Analysis;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Tests.Analysis;

/// <summary>The analysis jobs through Session with the analysis module registered, on what a test
/// module frames: columns, beams, pads and slabs placed by its own command.</summary>
public class AnalysisJobsTests
{
    /// <summary>A structural module as the analysis meets one: its command places members (a to b),
    /// pads (at a) and slabs (an outline at z); it hands them to the analytical model.</summary>
    sealed class Probe : IZensarenModule, IAnalyticalElements
    {
        /// <summary>
        /// The id must match the "probe" entry in Open's manifest and the "probe." prefix that
        /// Place sends its command under.
        /// </summary>
        public string Id => "probe";
        public string Name => "Probe";
        public void Register(IModuleRegistry r)
        {
            // Registering this object as the IAnalyticalElements service is what lets the analysis
            // module call Contribute.
            r.Service<IAnalyticalElements>(this);
            // IfcSpace is registered so rooms can be placed for the occupancy jobs. Contribute
            // passes no spaces to the analysis.
            foreach (var c in new[] { "IfcColumn", "IfcBeam", "IfcFooting", "IfcSlab", "IfcSpace", "IfcRoof" }) r.Class(new(c, c, []));
            r.Command("place", "Place", (ctx, a) =>
            {
                // The attributes are a deep clone because a JsonNode can have only one parent, and
                // "at" still belongs to the argument object. Place has already written "class" and
                // "name" into "at", so both also end up in Attrs.
                var e = new Entity(ctx.NewId(), (string)a["class"]!, (string)a["name"]!, (JsonObject)a["at"]!.DeepClone());
                ctx.Add(e);
                // Place reads this "id" back as the new entity's id.
                return new JsonObject { ["id"] = e.Id };
            });
        }

        /// <summary>
        /// Builds the contribution from whatever the model holds at call time, so entities placed
        /// after an earlier run are included in the next one.
        /// </summary>
        public void Contribute(IModelView m, AnalyticalContribution into)
        {
            // Every frame shares one 0.3 × 0.3 m rectangular section.
            var square = new FrameSection("c30", "30×30", new SectionShape("rectangle", 0.3, 0.3), "test");
            // Reads a three-number attribute such as "a" as a Vec3. A component for which
            // Json.Number returns null becomes 0.
            Vec3 P(Entity e, string k) => new(Json.Number(e.Attrs[k]![0]) ?? 0, Json.Number(e.Attrs[k]![1]) ?? 0, Json.Number(e.Attrs[k]![2]) ?? 0);
            // Columns take UnitX as their orientation vector and beams take UnitZ. The "role"
            // attribute is passed through, and the framed-roof tests set it to "truss:rafter".
            foreach (var e in m.OfClass("IfcColumn").Concat(m.OfClass("IfcBeam")))
                into.Frames.Add(new AnalyticalFrame(e.Id, e.Name, e.Class, e.Class == "IfcColumn" ? "column" : "beam", "frames",
                    [P(e, "a"), P(e, "b")], e.Class == "IfcColumn" ? Vec3.UnitX : Vec3.UnitZ, square, "Concrete C25/30", null, 0.3, 0.3, e.Str("role")));
            // The roof's "plane" point list becomes a single polygon, wrapped in the outer list.
            foreach (var e in m.OfClass("IfcRoof"))
                into.Roofs.Add(new AnalyticalRoof(e.Id, [[.. e.Attrs["plane"]!.AsArray().Select(p => new Vec3(Json.Number(p![0]) ?? 0, Json.Number(p[1]) ?? 0, Json.Number(p[2]) ?? 0))]]));
            // Each pad is a fixed support over a 1 × 1 m square centred on its point a, reaching
            // 0.5 m below it. For example, F1 at (0,0,0) has a region from (−0.5,−0.5) to
            // (0.5,0.5), Bottom −0.5 and Top 0.
            foreach (var e in m.OfClass("IfcFooting"))
            {
                var c = P(e, "a");
                into.Supports.Add(new AnalyticalSupport(e.Id, e.Name, SupportSpec.Fixed("pad"),
                    Region: [new Vec2(c.X - 0.5, c.Y - 0.5), new Vec2(c.X + 0.5, c.Y - 0.5), new Vec2(c.X + 0.5, c.Y + 0.5), new Vec2(c.X - 0.5, c.Y + 0.5)],
                    Bottom: c.Z - 0.5, Top: c.Z));
            }
            // Slabs are 0.2 m shells at height "z". The gradient (0, rise) tilts them along y, so
            // a rise of 0.75 lifts a 4 m deep slab by 3 m.
            foreach (var e in m.OfClass("IfcSlab"))
                into.Shells.Add(new AnalyticalShell(e.Id, e.Name, "IfcSlab", "slab", "S20", "Slab 20", 0.2, "Concrete C25/30", null, true,
                    [.. e.Attrs["outline"]!.AsArray().Select(p => new Vec2(Json.Number(p![0]) ?? 0, Json.Number(p[1]) ?? 0))], e.Num("z")) { Gradient = new Vec2(0, e.Num("rise")) });
        }
    }

    static Session Open()
    {
        // The manifest's module list names core, probe and analysis. New() starts the model that
        // every later command and query works on.
        var s = new Session(ModuleCatalog.Create([new Probe(), new AnalysisModule()]), new ProductManifest("test", "Test", ["core", "probe", "analysis"]));
        s.New();
        return s;
    }

    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        // Unqualified names go to the analysis module. The result comes back through the out
        // parameter and may be null.
        s.Execute(command.Contains('.') ? command : "analysis." + command, a, out var r);
        return r;
    }

    /// <summary>
    /// Queries always go to the analysis module. Missing arguments become an empty object, and a
    /// null result is not expected.
    /// </summary>
    static JsonNode Ask(Session s, string query, JsonObject? a = null) => s.Query("analysis." + query, a ?? [])!;

    static string Place(Session s, string cls, string name, JsonObject at)
    {
        at["class"] = cls; at["name"] = name;
        // The same "at" object is both annotated and sent as the command's "at"; the command's
        // deep clone then becomes the entity's attributes.
        return (string)Run(s, "probe.place", new JsonObject { ["class"] = cls, ["name"] = name, ["at"] = at })!["id"]!;
    }

    static JsonArray V(double x, double y, double z) => new(x, y, z);
    /// <summary>
    /// Finds the storey named "Ground floor" in the model; First throws if no storey has that name.
    /// </summary>
    static string Storey(Session s) => Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id;
    static string Case(Session s, string code) => s.Model.OfClass("IfcStructuralLoadCase").First(c => c.Str("code") == code).Id;
    /// <summary>
    /// Picks one case's entry, by entity id, from the "cases" array a run returns.
    /// </summary>
    static JsonNode CaseOf(JsonNode run, string id) => run["cases"]!.AsArray().First(c => (string?)c!["id"] == id)!;

    /// <summary>A portal: two 3 m columns on pads, a 4 m beam across their heads; the default cases
    /// and 10 kN at the beam's middle in Q-A.</summary>
    static (Session S, string Beam, string Pad) Portal()
    {
        var s = Open();
        Place(s, "IfcColumn", "C1", new JsonObject { ["a"] = V(0, 0, 0), ["b"] = V(0, 0, 3) });
        Place(s, "IfcColumn", "C2", new JsonObject { ["a"] = V(4, 0, 0), ["b"] = V(4, 0, 3) });
        var beam = Place(s, "IfcBeam", "B1", new JsonObject { ["a"] = V(0, 0, 3), ["b"] = V(4, 0, 3) });
        var pad = Place(s, "IfcFooting", "F1", new JsonObject { ["a"] = V(0, 0, 0) });
        Place(s, "IfcFooting", "F2", new JsonObject { ["a"] = V(4, 0, 0) });
        // The default cases must exist before Case can find "Q-A" on the next line.
        Run(s, "defaultCases", []);
        // The plan point (2,0) at z 3 is the midpoint of the beam from (0,0,3) to (4,0,3).
        Run(s, "addPointLoad", new JsonObject { ["storeyId"] = Storey(s), ["at"] = new JsonArray(2, 0), ["z"] = 3, ["value"] = 10, ["caseId"] = Case(s, "Q-A") });
        return (s, beam, pad);
    }

    [Fact]
    public void CasesCombinationsAndLoadsAreKeptAndReported()
    {
        var s = Open();
        // defaultCases reports five new case ids.
        Assert.Equal(5, Run(s, "defaultCases", [])!["ids"]!.AsArray().Count);
        // A VARIABLE_Q case of category B is given the code Q-B.
        var b = (string)Run(s, "addCase", new JsonObject { ["name"] = "Offices", ["actionType"] = "VARIABLE_Q", ["category"] = "B", ["derives"] = new JsonArray("occupancy") })!["id"]!;
        Assert.Equal("Q-B", s.Model.Get(b)!.Str("code"));
        Run(s, "updateCase", new JsonObject { ["id"] = b, ["name"] = "Open offices" });
        Assert.Equal("Open offices", s.Model.Get(b)!.Name);
        // The project's own qk for category B replaces the listed one, and the category list then
        // marks it as overridden.
        Run(s, "setImposedLoad", new JsonObject { ["category"] = "B", ["qk"] = 4 });
        var offices = Ask(s, "categories").AsArray().First(c => (string?)c!["key"] == "B")!;
        Assert.Equal(4, (double)offices["qk"]!);
        Assert.True((bool)offices["overridden"]!);

        // A room's category of use brings its case; one the list lacks comes with the missing ones.
        var room = Place(s, "IfcSpace", "Hall", []);
        // Giving a room category C3 also brings in a Q-C3 case.
        Run(s, "setOccupancy", new JsonObject { ["ids"] = new JsonArray(room), ["category"] = "C3" });
        Assert.Equal("C3", s.Model.Get(room)!.Str("loadCategory"));
        Assert.NotNull(Case(s, "Q-C3"));
        // The gym gets C4 straight through its attributes, so no case comes with it.
        // addMissingCases then adds exactly that one case, Q-C4.
        Place(s, "IfcSpace", "Gym", new JsonObject { ["loadCategory"] = "C4" });
        var missing = Run(s, "addMissingCases", [])!["ids"]!.AsArray();
        Assert.Equal("Q-C4", s.Model.Get((string)missing.Single()!)!.Str("code"));
        Run(s, "removeCase", new JsonObject { ["id"] = (string)missing[0]! });
        Assert.DoesNotContain(s.Model.OfClass("IfcStructuralLoadCase"), c => c.Str("code") == "Q-C4");

        var storey = Storey(s);
        var q = Case(s, "Q-A");
        // Each load type is totalled per case. The point load gives 10. The 5 kN/m line load over
        // 4 m gives 20 and is filed by case name "G2". The 1.5 kN/m² area load on a 2 × 3 m
        // rectangle gives 9.
        Run(s, "addPointLoad", new JsonObject { ["storeyId"] = storey, ["at"] = new JsonArray(2, 0), ["value"] = 10, ["caseId"] = q });
        Run(s, "addLineLoad", new JsonObject { ["storeyId"] = storey, ["a"] = new JsonArray(0, 0), ["b"] = new JsonArray(4, 0), ["value"] = 5, ["caseName"] = "G2" });
        Run(s, "addAreaLoad", new JsonObject { ["storeyId"] = storey, ["points"] = new JsonArray(new JsonArray(0, 0), new JsonArray(2, 0), new JsonArray(2, 3), new JsonArray(0, 3)), ["value"] = 1.5, ["caseId"] = b });
        var loads = Ask(s, "loads");
        double Total(string id) => (double)loads["cases"]!.AsArray().First(c => (string?)c!["id"] == id)!["total"]!;
        Assert.Equal(10, Total(q), 6);
        Assert.Equal(20, Total(Case(s, "G2")), 6);
        Assert.Equal(9, Total(b), 6);
        var preview = Ask(s, "preview", new JsonObject { ["caseId"] = q });
        // The preview of case Q-A shows the point load at its plan position [2,0].
        Assert.Equal("[2,0]", preview["points"]![0]!["at"]!.ToJsonString());

        // A user combination is keyed "user/" plus its id, and its formula is written from the
        // factors, as in "1.2 G1 + 1.6 Q-A".
        var mine = (string)Run(s, "addCombination", new JsonObject
        {
            ["name"] = "Mine", ["kind"] = "uls",
            ["factors"] = new JsonArray(new JsonObject { ["caseId"] = Case(s, "G1"), ["factor"] = 1.2 }, new JsonObject { ["caseId"] = q, ["factor"] = 1.6 }),
        })!["id"]!;
        Run(s, "updateCombination", new JsonObject { ["id"] = mine, ["name"] = "Mine too" });
        Run(s, "setCombinationEnabled", new JsonObject { ["key"] = "user/" + mine, ["enabled"] = false });
        Run(s, "setCombinationOptions", new JsonObject { ["gammaQ"] = 1.6 });
        JsonNode Combination(string key) => Ask(s, "combinations")["combinations"]!.AsArray().First(c => (string?)c!["key"] == key)!;
        var user = Combination("user/" + mine);
        Assert.Equal("Mine too", (string?)user["name"]);
        Assert.Equal("1.2 G1 + 1.6 Q-A", (string?)user["formula"]);
        Assert.False((bool)user["enabled"]!);
        // The generated ULS combination for a case is keyed "uls/" plus the case id, and it uses
        // the gammaQ of 1.6 set above.
        Assert.Contains("1.6 Q-A", (string?)Combination("uls/" + q)["formula"]);
        Run(s, "removeCombination", new JsonObject { ["id"] = mine });
        Assert.Null(s.Model.Get(mine));
        // Removing the combination also drops its key from the combination options, where
        // setCombinationEnabled had recorded it.
        Assert.DoesNotContain("user/" + mine, Ask(s, "combinations")["options"]!.ToJsonString());
    }

    [Fact]
    public void ClimateAndSeismicSettingsAreStoredAndRead()
    {
        var s = Open();
        // setClimate creates load cases, and at least one snow case and one wind case are among
        // them.
        var made = Run(s, "setClimate", new JsonObject { ["snow"] = new JsonObject { ["s0k"] = 1.5 }, ["wind"] = new JsonObject { ["qb"] = 0.4, ["terrain"] = "III" } })!["ids"]!.AsArray();
        Assert.NotEmpty(made);
        Assert.Contains(made, id => s.Model.Get((string)id!)!.Str("category") == "snow");
        Assert.Contains(made, id => s.Model.Get((string)id!)!.Str("category") == "wind");
        var climate = Ask(s, "climate");
        Assert.Equal(1.5, (double)climate["snow"]!["s0k"]!);
        Assert.Equal("III", (string?)climate["wind"]!["terrain"]);

        // "given" stays false until setSeismic has run.
        Assert.False((bool)Ask(s, "seismicOptions")["given"]!);
        Run(s, "setSeismic", new JsonObject { ["ag"] = 0.2, ["tc"] = 0.7 });
        var options = Ask(s, "seismicOptions");
        Assert.True((bool)options["given"]!);
        Assert.Equal(0.7, (double)options["tc"]!);
        var spectrum = Ask(s, "spectrum");
        // ag is set as 0.2 and the spectrum reports it multiplied by 9.80665.
        Assert.Equal(0.2 * 9.80665, (double)spectrum["ag"]!, 4);
        // With TC given as 0.7, TB comes out as 0.14, a fifth of it.
        Assert.Equal(0.14, (double)spectrum["TB"]!, 6);
    }

    [Fact]
    public void TheFrameIsSolvedAndItsResultsDiagramsAndChecksRead()
    {
        var (s, beam, pad) = Portal();
        var q = Case(s, "Q-A");
        // The run solves every case. Its per-case "sumReactions"[2] is the vertical total, which
        // equals the 10 kN load.
        var run = Ask(s, "run");
        Assert.True((bool)run["ok"]!);
        Assert.Equal(10, (double)CaseOf(run, q)["sumReactions"]![2]!, 6);
        Assert.True((bool)CaseOf(run, q)["balanced"]!);

        // The point load on the beam's middle: half to each foot, the largest moment under it.
        var results = Ask(s, "results", new JsonObject { ["case"] = q });
        var feet = results["reactions"]!.AsArray();
        Assert.Equal(2, feet.Count);
        // With the load at midspan, each of the two feet takes 5 kN.
        Assert.All(feet, r => Assert.Equal(5, (double)r!["f"]![2]!, 6));
        var diagram = Ask(s, "diagram", new JsonObject { ["case"] = q, ["quantity"] = "Mz", ["elementId"] = beam });
        var line = diagram["polylines"]![0]!;
        var xs = line["xs"]!.AsArray().Select(x => (double)x!).ToList();
        var values = line["values"]!.AsArray().Select(x => Math.Abs((double)x!)).ToList();
        // Along the 4 m beam, the largest |Mz| is found at x = 2, under the load.
        Assert.Equal(2, xs[values.IndexOf(values.Max())], 3);

        var checks = Ask(s, "checks");
        Assert.True((bool)checks["ok"]!);
        // Three members are checked: the two columns and the beam.
        Assert.Equal(3, checks["members"]!.AsArray().Count);
        Assert.NotNull(Ask(s, "check", new JsonObject { ["id"] = beam })["members"]![0]!["governing"]);
        Assert.NotNull(Ask(s, "reinforcement", new JsonObject { ["id"] = beam }));
        // A 30×30 C30/37 column with 20 cm² of B500 squashes at 1800 + 800 kN: at a strain of 0.002
        // its steel carries 400 MPa, short of its design yield.
        Assert.Null(Zensaren.Analysis.Design.ConcreteDesign.MomentResistance(2640, 0.3, 0.3, 0.05, 0.002, new Zensaren.Analysis.Design.ConcreteValues(30e6)));
        // S420 buckles on the curves of S355; only S460 takes the better ones (Table 6.2).
        Assert.Equal(("a", "b"), Zensaren.Analysis.Design.SteelDesign.Curves(new SectionShape("I", 0.15, 0.3, 0.0071, 0.0107), 420e6));
        Assert.True((bool)Ask(s, "walls")["ok"]!);
        Run(s, "setDesign", new JsonObject { ["cover"] = 0.035 });
        Assert.Equal(0.035, (double)Ask(s, "designOptions")["project"]!["cover"]!);
        Run(s, "setOptions", new JsonObject { ["meshSize"] = 0.4 });
        Assert.Equal(0.4, (double)Ask(s, "options")["meshSize"]!);
        // The portal has no slabs, so the ULS mx contour has no surfaces.
        Assert.Empty(Ask(s, "contours", new JsonObject { ["envelope"] = "uls", ["quantity"] = "mx" })["surfaces"]!.AsArray());

        // A pinned end: the beam carries no moment there, and more in its middle.
        Run(s, "setReleases", new JsonObject { ["ids"] = new JsonArray(beam), ["i"] = "pinned" });
        // Once the beam's i end is pinned, its first station carries no Mz, while a later station
        // still carries some.
        var pinned = Ask(s, "results", new JsonObject { ["case"] = q, ["elementId"] = beam })["frames"]![0]!["stations"]!.AsArray();
        Assert.Equal(0, (double)pinned[0]!["Mz"]!, 6);
        Assert.NotEqual(0, (double)pinned[10]!["Mz"]!, 3);

        Run(s, "setAxial", new JsonObject { ["ids"] = new JsonArray(beam), ["axial"] = false });
        Run(s, "setOnly", new JsonObject { ["ids"] = new JsonArray(beam), ["only"] = "compression" });
        // setSheeting reports one member changed. The three settings are stored as the
        // analysisAxial, analysisOnly and analysisSheeting attributes.
        Assert.Equal(1, (int)Run(s, "setSheeting", new JsonObject { ["ids"] = new JsonArray(beam), ["sheeting"] = true })!["members"]!);
        var b = s.Model.Get(beam)!;
        Assert.False(b.Attrs["analysisAxial"]!.GetValue<bool>());
        Assert.Equal("compression", b.Str("analysisOnly"));
        Assert.True(b.Attrs["analysisSheeting"]!.GetValue<bool>());

        // A pad on Winkler's bed: its node on springs, which the support's options show.
        Run(s, "setSupport", new JsonObject { ["ids"] = new JsonArray(pad), ["winkler"] = 50000 });
        // The bed modulus set on the pad reads back as its own setting and as the vertical spring
        // (k[2]) of its first node. A run with the springs still succeeds.
        var support = Ask(s, "supportOptions", new JsonObject { ["id"] = pad });
        Assert.Equal(50000, (double)support["own"]!["winkler"]!);
        Assert.Equal(50000, (double)support["nodes"]![0]!["k"]![2]!, 6);
        Assert.True((bool)Ask(s, "run")["ok"]!);
    }

    [Fact]
    public void TheFramesBucklingAndModesAreRead()
    {
        var (s, _, _) = Portal();
        var key = "uls/" + Case(s, "Q-A");
        // Reading the first combination, its first alpha above 1 means this load level does not
        // reach the frame's first buckling load.
        var buckling = Ask(s, "buckling", new JsonObject { ["combination"] = key });
        Assert.True((bool)buckling["ok"]!);
        Assert.True((double)buckling["combinations"]![0]!["alpha"]![0]! > 1);
        Assert.NotEmpty(Ask(s, "bucklingMode", new JsonObject { ["combination"] = key, ["mode"] = 1 })["polylines"]!.AsArray());

        // Modal analysis reports not ok until seismic settings are given.
        Assert.False((bool)Ask(s, "modal")["ok"]!);
        Run(s, "setSeismic", new JsonObject { ["ag"] = 0.2 });
        var modal = Ask(s, "modal");
        Assert.True((bool)modal["ok"]!);
        Assert.True((double)modal["modes"]![0]!["T"]! > 0);
        Assert.NotEmpty(Ask(s, "mode", new JsonObject { ["mode"] = 1 })["polylines"]!.AsArray());
        var seismic = Ask(s, "seismic");
        Assert.True((bool)seismic["ok"]!);
        // The first base-shear value is positive once the seismic settings are in place.
        Assert.True((double)seismic["base"]![0]! > 0);
    }

    [Fact]
    public void ASlabOnItsCornersCarriesItsLoadAsAShell()
    {
        var s = Open();
        // The slab has no columns or pads. Its reactions come out at its four corners, as the
        // asserts below check.
        var slab = Place(s, "IfcSlab", "S1", new JsonObject { ["outline"] = new JsonArray(new JsonArray(0, 0), new JsonArray(4, 0), new JsonArray(4, 4), new JsonArray(0, 4)), ["z"] = 3 });
        Run(s, "defaultCases", []);
        var q = Case(s, "Q-A");
        Run(s, "addAreaLoad", new JsonObject { ["storeyId"] = Storey(s), ["points"] = new JsonArray(new JsonArray(0, 0), new JsonArray(4, 0), new JsonArray(4, 4), new JsonArray(0, 4)), ["z"] = 3, ["value"] = 5, ["caseId"] = q });
        var run = Ask(s, "run");
        Assert.True((bool)run["ok"]!);
        Assert.True((int)run["shells"]!["elements"]! > 4);
        // 5 kN/m² over the 4 × 4 m slab is 80 kN, split equally as 20 kN at each corner.
        Assert.Equal(80, (double)CaseOf(run, q)["sumReactions"]![2]!, 4);
        var corners = Ask(s, "results", new JsonObject { ["case"] = q })["reactions"]!.AsArray();
        Assert.Equal(4, corners.Count);
        Assert.All(corners, r => Assert.Equal(20, (double)r!["f"]![2]!, 3));

        // The plate sags most at its middle.
        var w = Ask(s, "contours", new JsonObject { ["case"] = q, ["quantity"] = "w", ["shellId"] = slab })["surfaces"]![0]!;
        // Positions are flat x, y, z triples, so vertex k's x is at 3k and its y at 3k + 1.
        var positions = w["positions"]!.AsArray().Select(x => (double)x!).ToList();
        var sag = w["values"]!.AsArray().Select(x => (double)x!).ToList();
        var low = sag.IndexOf(sag.Min());
        Assert.Equal(2, positions[low * 3], 6);
        Assert.Equal(2, positions[low * 3 + 1], 6);
        // A square plate on its corners: w = 0.0249·q·a⁴/D at the middle, D = E·t³/(12(1 − ν²)).
        var d = 31.476e6 * 0.2 * 0.2 * 0.2 / (12 * (1 - 0.2 * 0.2));
        Assert.Equal(0.0249 * 5 * 256 / d, -sag.Min(), 0.05 * 0.0249 * 5 * 256 / d);
    }

    [Fact]
    public void ASlopedSlabTakesAnAreaLoadOnItsSlope()
    {
        // A slab rising 3 m over 4 m, so nz = 0.8: 5 kN/m² of imposed load, stated neither way, is
        // taken on the slope as a framed roof takes it, 5 · 16 / 0.8 = 100 kN.
        var s = Open();
        var square = new JsonArray(new JsonArray(0, 0), new JsonArray(4, 0), new JsonArray(4, 4), new JsonArray(0, 4));
        // A rise of 0.75 per metre of y lifts the slab 3 m over 4 m. nz = 1 / √(1 + 0.75²) = 0.8,
        // which gives 80 / 0.8 = 100 kN.
        Place(s, "IfcSlab", "S1", new JsonObject { ["outline"] = square, ["z"] = 3, ["rise"] = 0.75 });
        Run(s, "defaultCases", []);
        var q = Case(s, "Q-A");
        Run(s, "addAreaLoad", new JsonObject { ["storeyId"] = Storey(s), ["points"] = square.DeepClone(), ["z"] = 3, ["value"] = 5, ["caseId"] = q });
        var run = Ask(s, "run");
        Assert.True((bool)run["ok"]!);
        Assert.Equal(100, (double)CaseOf(run, q)["sumReactions"]![2]!, 3);
    }

    [Fact]
    public void EachFramedRoofTakesTheLoadOnIt()
    {
        // Two framed roofs apart, one rising from 3 to 4 m, the other from 10 to 11 m, each on two
        // rafters and four columns: a load on the lower one at its ridge goes to its rafters.
        var s = Open();
        foreach (var (x, z) in new[] { (0.0, 3.0), (20.0, 10.0) })
        {
            foreach (var (dx, y) in new[] { (0.0, 0.0), (4.0, 0.0), (0.0, 4.0), (4.0, 4.0) })
            {
                // Each column top follows the roof line z + y/4, so it meets the rafter end above
                // it.
                Place(s, "IfcColumn", "C", new JsonObject { ["a"] = V(x + dx, y, 0), ["b"] = V(x + dx, y, z + y / 4) });
                Place(s, "IfcFooting", "F", new JsonObject { ["a"] = V(x + dx, y, 0) });
            }
            foreach (var dx in new[] { 0.0, 4.0 })
                Place(s, "IfcBeam", "R", new JsonObject { ["a"] = V(x + dx, 0, z), ["b"] = V(x + dx, 4, z + 1), ["role"] = "truss:rafter" });
            Place(s, "IfcRoof", "Roof", new JsonObject { ["plane"] = new JsonArray(V(x, 0, z), V(x + 4, 0, z), V(x + 4, 4, z + 1), V(x, 4, z + 1)) });
        }
        Run(s, "defaultCases", []);
        var q = Case(s, "Q-A");
        // This plan square at z 4 lies over the roof at x 0 to 4 only. Full mapping shows up as
        // zero "unmapped" load.
        Run(s, "addAreaLoad", new JsonObject { ["storeyId"] = Storey(s), ["points"] = new JsonArray(new JsonArray(0, 0), new JsonArray(4, 0), new JsonArray(4, 4), new JsonArray(0, 4)), ["z"] = 4, ["value"] = 2, ["caseId"] = q });
        var run = Ask(s, "run");
        Assert.True((bool)run["ok"]!);
        Assert.Equal(0, (double)CaseOf(run, q)["unmapped"]!, 6);
    }

    [Fact]
    public void AFramedRoofTakesOnlyTheLoadedPartOfItsPlane()
    {
        // One framed roof rising from 3 to 4 m over 4 m on two rafters and four columns: 2 kN/m²
        // on its lower half only, 4 × 2 m of plan, taken on the slope, is 16 · √17 / 4 kN.
        var s = Open();
        foreach (var (x, y) in new[] { (0.0, 0.0), (4.0, 0.0), (0.0, 4.0), (4.0, 4.0) })
        {
            Place(s, "IfcColumn", "C", new JsonObject { ["a"] = V(x, y, 0), ["b"] = V(x, y, 3 + y / 4) });
            Place(s, "IfcFooting", "F", new JsonObject { ["a"] = V(x, y, 0) });
        }
        foreach (var x in new[] { 0.0, 4.0 })
            Place(s, "IfcBeam", "R", new JsonObject { ["a"] = V(x, 0, 3), ["b"] = V(x, 4, 4), ["role"] = "truss:rafter" });
        Place(s, "IfcRoof", "Roof", new JsonObject { ["plane"] = new JsonArray(V(0, 0, 3), V(4, 0, 3), V(4, 4, 4), V(0, 4, 4)) });
        Run(s, "defaultCases", []);
        var q = Case(s, "Q-A");
        // The loaded plan is 4 × 2 = 8 m². On a slope rising 1 in 4 it is multiplied by √17 / 4,
        // so 2 · 8 · √17 / 4 = 16 · √17 / 4 ≈ 16.49 kN.
        Run(s, "addAreaLoad", new JsonObject { ["storeyId"] = Storey(s), ["points"] = new JsonArray(new JsonArray(0, 0), new JsonArray(4, 0), new JsonArray(4, 2), new JsonArray(0, 2)), ["z"] = 4, ["value"] = 2, ["caseId"] = q });
        var run = Ask(s, "run");
        Assert.True((bool)run["ok"]!);
        Assert.Equal(16 * Math.Sqrt(17) / 4, (double)CaseOf(run, q)["sumReactions"]![2]!, 3);
    }

    [Fact]
    public void TheRulesRefuseWhatTheAnalysisCannotTake()
    {
        var (s, beam, _) = Portal();
        var q = Case(s, "Q-A");
        // A case holding loads stays; a combination takes the project's own cases, each once.
        Assert.Throws<CommandException>(() => Run(s, "removeCase", new JsonObject { ["id"] = q }));
        // A beam id given as a case id is refused, and so is the same case listed twice in one
        // combination.
        Assert.Throws<CommandException>(() => Run(s, "addCombination", new JsonObject { ["name"] = "X", ["factors"] = new JsonArray(new JsonObject { ["caseId"] = beam, ["factor"] = 1 }) }));
        Assert.Throws<CommandException>(() => Run(s, "addCombination", new JsonObject { ["name"] = "X", ["factors"] = new JsonArray(new JsonObject { ["caseId"] = q, ["factor"] = 1 }, new JsonObject { ["caseId"] = q, ["factor"] = 2 }) }));
        // Releases that let the bar slide are refused, and so are a bar's settings on a load case.
        Assert.Throws<CommandException>(() => Run(s, "setReleases", new JsonObject { ["ids"] = new JsonArray(beam), ["i"] = new JsonArray(true, false, false, false, false, false), ["j"] = new JsonArray(true, false, false, false, false, false) }));
        Assert.Throws<CommandException>(() => Run(s, "setAxial", new JsonObject { ["ids"] = new JsonArray(q), ["axial"] = true }));
        Assert.Throws<CommandException>(() => Run(s, "setOccupancy", new JsonObject { ["ids"] = new JsonArray(beam), ["category"] = "B" }));
        // Snow given as a bare number, not an object, is refused.
        Assert.Throws<CommandException>(() => Run(s, "setClimate", new JsonObject { ["snow"] = 2 }));
        // Results name what they are of.
        Assert.Throws<CommandException>(() => Ask(s, "results", []));
        Assert.Throws<CommandException>(() => Ask(s, "results", new JsonObject { ["case"] = "none" }));
        Assert.Throws<CommandException>(() => Ask(s, "diagram", new JsonObject { ["case"] = q, ["quantity"] = "speed" }));

        // A load off every bar and slab is left out, and the run says how much.
        Run(s, "addPointLoad", new JsonObject { ["storeyId"] = Storey(s), ["at"] = new JsonArray(2, 2), ["z"] = 3, ["value"] = 7, ["caseId"] = q });
        Assert.Equal(7, (double)CaseOf(Ask(s, "run"), q)["unmapped"]!, 6);
    }
}
