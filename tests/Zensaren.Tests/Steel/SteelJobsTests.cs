/*
 * Drives the steel module through a Session opened with the structure, drafting and steel modules,
 * with helpers that add the steel. prefix to commands and queries and read ids back. The tests
 * place members and joists, type them, cut their ends, find and edit connection nodes, build halls
 * from span and bay attributes, drill holes and carry them through an SDNF export and import,
 * convert drafted outlines into members and make shop drawing sheets. Each test opens a new
 * session and checks stored entities, types through IfcRelDefinesByType and the replies of
 * commands.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Steel;
using Zensaren.Structure;
using Zensaren.Drafting;

namespace Zensaren.Tests.Steel;

/// <summary>The steel jobs through Session with the structure and steel modules registered, as the engine joins them.</summary>
public class SteelJobsTests
{
    static Session Open()
    {
        var s = new Session(ModuleCatalog.Create([new StructureModule(), new DraftingModule(), new SteelModule()]),
            new ProductManifest("test", "Test", ["core", "structure", "drafting", "steel"]));
        s.New();
        return s;
    }

    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        // Callers name commands without the steel. prefix; shop drawing, structure and storey
        // commands go to Execute directly instead.
        s.Execute("steel." + command, a, out var r);
        return r;
    }

    static JsonNode? Ask(Session s, string query, JsonObject a) => s.Query("steel." + query, a);
    static string Id(JsonNode? r) => (string)r!["id"]!;
    static Entity Get(Session s, string id) => s.Model.Get(id)!;
    /// <summary>
    /// The type is the relating side of the element's IfcRelDefinesByType relation, or null when it
    /// has none.
    /// </summary>
    static string? TypeOf(Session s, string id) => s.Model.RelatingOf(id, "IfcRelDefinesByType")?.Id;
    /// <summary>
    /// A level IPE 300 member from (x1, y1) to (x2, y2), both ends at height z, 3 m unless given.
    /// </summary>
    static JsonObject Member(double x1, double y1, double x2, double y2, double z = 3) =>
        new() { ["x1"] = x1, ["y1"] = y1, ["x2"] = x2, ["y2"] = y2, ["z1"] = z, ["z2"] = z, ["section"] = "IPE 300" };

    [Fact]
    public void AMemberIsTypedPlacedMovedRetypedFlippedAndItsTypeChanged()
    {
        var s = Open();
        var t = Id(Run(s, "createType", new JsonObject { ["section"] = "HEA 200" }));
        Assert.Equal("Member HEA 200", Get(s, t).Name);
        var m = Id(Run(s, "addMember", Member(0, 0, 6, 0)));
        // Names follow the section: the type is Member HEA 200, the member placed with its own
        // section Member IPE 300.
        Assert.Equal("Member IPE 300", Get(s, m).Name);
        Run(s, "updateMember", new JsonObject { ["id"] = m, ["x2"] = 8, ["insertion"] = "top" });
        // Only x2 changed, so the end becomes [8,0,3] with y and z kept.
        Assert.Equal("[8,0,3]", Get(s, m).Attrs["end"]!.ToJsonString());
        // x2 0 puts the end on the start at (0,0,3), a member of no length, which is refused.
        Assert.Throws<CommandException>(() => Run(s, "updateMember", new JsonObject { ["id"] = m, ["x2"] = 0 }));

        Run(s, "setType", new JsonObject { ["typeId"] = t, ["ids"] = new JsonArray(m) });
        Assert.Equal(t, TypeOf(s, m));
        // Setting the type renames the member after the type's section, and updating the type's
        // section renames the type.
        Assert.Equal("Member HEA 200", Get(s, m).Name);
        Run(s, "updateType", new JsonObject { ["id"] = t, ["section"] = "HEB 200" });
        Assert.Equal("Member HEB 200", Get(s, t).Name);

        Run(s, "flip", new JsonObject { ["ids"] = new JsonArray(m) });
        // The flipped member still produces geometry.
        Assert.True(Get(s, m).Bool("flipped"));
        Assert.NotNull(s.Geometry(m));
    }

    static JsonObject Ids(params string[] ids) => new() { ["ids"] = new JsonArray([.. ids.Select(i => (JsonNode)i)]) };
    static string[] IdsOf(JsonNode? r) => r!["ids"]!.AsArray().Select(n => (string)n!).ToArray();

    [Fact]
    public void EndsAreCutAndTheJointsFoundBecomeConnections()
    {
        var s = Open();
        // A vertical HEA 200 column at the origin from 0 to 4 m, and a 6 m beam starting at its
        // top at 4 m.
        var column = Id(Run(s, "addMember", new JsonObject { ["x1"] = 0, ["y1"] = 0, ["z1"] = 0, ["x2"] = 0, ["y2"] = 0, ["z2"] = 4, ["section"] = "HEA 200" }));
        var beam = Id(Run(s, "addMember", Member(0, 0, 6, 0, 4)));
        // The beam's start, which meets the column, is stored with a fit cut; a single member is
        // refused.
        Run(s, "fit", Ids(beam, column));
        Assert.Equal("fit", (string?)Get(s, beam).Attrs["steelEnds"]!["start"]!["cut"]);
        Assert.Throws<CommandException>(() => Run(s, "fit", Ids(beam)));

        var found = IdsOf(Run(s, "findNodes", new JsonObject()));
        // The first search finds two nodes, of kinds base and eaves; a second search finds none,
        // so joints already made into nodes are not found again.
        Assert.Equal(["base", "eaves"], found.Select(n => (string?)Ask(s, "node", new JsonObject { ["id"] = n })!["kind"]).Order());
        Assert.Empty(IdsOf(Run(s, "findNodes", new JsonObject())));

        Assert.Contains("8.8", Ask(s, "boltGrades", new JsonObject())!["grades"]!.AsArray().Select(g => (string?)g));
        // The grade 10.9 is one the boltGrades query offers; setting base to glued is refused.
        Run(s, "updateNode", new JsonObject { ["id"] = found[0], ["params"] = new JsonObject { ["grade"] = "10.9" } });
        Assert.Equal("10.9", (string?)Ask(s, "node", new JsonObject { ["id"] = found[0] })!["params"]!["grade"]);
        Assert.Throws<CommandException>(() => Run(s, "updateNode", new JsonObject { ["id"] = found[0], ["params"] = new JsonObject { ["base"] = "glued" } }));

        // Two rafters mitred into each other make an apex; two square beams in line, a splice.
        var left = Id(Run(s, "addMember", Member(10, 0, 13, 0, 5)));
        // The right rafter runs from 16 back to 13, so both rafters end at x 13 and 5 m high.
        var right = Id(Run(s, "addMember", Member(16, 0, 13, 0, 5)));
        Run(s, "mitre", Ids(left, right));
        var next = Id(Run(s, "addMember", Member(6, 0, 9, 0, 4)));
        // A plane cut with a 20° plan angle is stored on the member, while setEnds refuses mitre
        // as a cut.
        Run(s, "setEnds", new JsonObject { ["ids"] = new JsonArray(next), ["end"] = new JsonObject { ["cut"] = "plane", ["planAngle"] = 20 } });
        Assert.Throws<CommandException>(() => Run(s, "setEnds", new JsonObject { ["ids"] = new JsonArray(next), ["end"] = new JsonObject { ["cut"] = "mitre" } }));
        // The apex is the two rafters; the splice is the beam ending at x 6 and next starting
        // there, both at 4 m.
        Assert.Equal(["apex", "splice"], IdsOf(Run(s, "findNodes", new JsonObject())).Select(n => Get(s, n).Str("kind")).Order());
        // A node can also be made by hand from member ends; glue is not a kind, so the next add is
        // refused.
        var own = Id(Run(s, "addNode", new JsonObject { ["kind"] = "splice", ["members"] = new JsonArray(new JsonObject { ["id"] = beam, ["end"] = "end" }, new JsonObject { ["id"] = next, ["end"] = "start" }) }));
        Assert.Equal("splice", Get(s, own).Str("kind"));
        Assert.Throws<CommandException>(() => Run(s, "addNode", new JsonObject { ["kind"] = "glue", ["members"] = new JsonArray(new JsonObject { ["id"] = beam }) }));
    }

    [Fact]
    public void AHallIsPreviewedBuiltChangedStyledHaunchedAndDrawn()
    {
        var s = Open();
        var small = new JsonObject { ["span"] = 12, ["bays"] = new JsonArray(6, 6) };
        var preview = Ask(s, "hallPreview", new JsonObject { ["attrs"] = small.DeepClone() })!;
        // A 12 m span over two 6 m bays gives three frames.
        Assert.Equal(3, (int)preview["summary"]!["frames"]!);
        Assert.Equal(-1, (double)Ask(s, "hallPreview", new JsonObject { ["attrs"] = new JsonObject { ["span"] = -1 } })!["attrs"]!["span"]!);
        // A negative span is not an error in the preview: it comes back unchanged in attrs, with a
        // problem text.
        Assert.NotNull(Ask(s, "hallPreview", new JsonObject { ["attrs"] = new JsonObject { ["span"] = -1 } })!["problem"]);

        var hall = Id(Run(s, "addHall", new JsonObject { ["attrs"] = small }));
        var members = Halls.Members(s.Model, hall);
        // The middle frame stands on columns, the two gables on posts.
        Assert.Equal(2, members.Keys.Count(r => Halls.KindOfRole(Halls.SpecOf(Get(s, hall)), r) == "column"));
        Run(s, "updateHall", new JsonObject { ["id"] = hall, ["attrs"] = new JsonObject { ["eaves"] = 5 } });
        // Updating eaves alone sets the hall's spec to 5.
        Assert.Equal(5, Halls.SpecOf(Get(s, hall)).Eaves);

        // Saving a style returns its id and links the hall to it; styles are kept on the project
        // entity under HallStyles.Key.
        var style = (string)Run(s, "saveHallStyle", new JsonObject { ["id"] = hall, ["name"] = "Shed" })!["styleId"]!;
        Assert.Equal(style, Get(s, hall).Str("style"));
        Run(s, "renameHallStyle", new JsonObject { ["styleId"] = style, ["name"] = "Barn" });
        Assert.Contains("Barn", Spatial.Project(s.Model)!.Attrs[HallStyles.Key]!.ToJsonString());
        Run(s, "deleteHallStyle", new JsonObject { ["styleId"] = style });
        // Deleting the same style twice is refused.
        Assert.Throws<CommandException>(() => Run(s, "deleteHallStyle", new JsonObject { ["styleId"] = style }));

        // Any rafter of the hall, found through the kind of its role in the hall's spec.
        var rafter = Halls.Members(s.Model, hall).First(x => Halls.KindOfRole(Halls.SpecOf(Get(s, hall)), x.Key) == "rafter").Value.Id;
        Run(s, "setHaunch", new JsonObject { ["id"] = rafter, ["end"] = "end", ["haunch"] = new JsonObject { ["length"] = 1.5, ["depth"] = 0.3 } });
        // The end haunch set here is marked as the rafter's own.
        Assert.True(Haunch.Of(Get(s, rafter)).End!.Own);
        Assert.Throws<CommandException>(() => Run(s, "setHaunch", new JsonObject { ["id"] = rafter, ["end"] = "middle" }));
        // middle is not an end and glued is not a haunch kind, so both are refused.
        Assert.Throws<CommandException>(() => Run(s, "setHaunch", new JsonObject { ["id"] = rafter, ["end"] = "start", ["haunch"] = new JsonObject { ["length"] = 1, ["depth"] = 0.3, ["kind"] = "glued" } }));

        var plan = Id(Run(s, "anchorPlan", new JsonObject { ["id"] = hall }));
        // The anchor plan asked for from the hall or from one of its members is the same view.
        Assert.Equal(plan, Id(Run(s, "anchorPlan", new JsonObject { ["id"] = rafter })));
        var view = Id(Run(s, "frameView", new JsonObject { ["id"] = hall, ["frame"] = 2 }));
        Assert.Equal("section", Get(s, view).Str("kind"));
        // Frame 2 of the three gives a section view; frame 4 is past the last and refused.
        Assert.Throws<CommandException>(() => Run(s, "frameView", new JsonObject { ["id"] = hall, ["frame"] = 4 }));
    }

    [Fact]
    public void JoistsAreTypedPlacedMovedAndRetyped()
    {
        var s = Open();
        // A type from the OWJ 400 preset with a depth of 0.6 given; the preset OWJ 9 is unknown
        // and refused.
        var deep = Id(Run(s, "createJoistType", new JsonObject { ["name"] = "Deep", ["preset"] = "OWJ 400", ["depth"] = 0.6 }));
        Assert.Throws<CommandException>(() => Run(s, "createJoistType", new JsonObject { ["preset"] = "OWJ 9" }));
        // A joist placed without a type or storey still gets geometry.
        var joist = Id(Run(s, "addJoist", new JsonObject { ["x1"] = 0, ["y1"] = 0, ["x2"] = 8, ["y2"] = 0 }));
        Assert.NotNull(s.Geometry(joist));
        Run(s, "updateJoist", new JsonObject { ["id"] = joist, ["x2"] = 10 });
        Assert.Equal(10, (double)Get(s, joist).Attrs["end"]![0]!);
        // x2 10 moves the end, while 0.05 would leave a joist 5 cm long, which is refused.
        Assert.Throws<CommandException>(() => Run(s, "updateJoist", new JsonObject { ["id"] = joist, ["x2"] = 0.05 }));
        Run(s, "setJoistType", new JsonObject { ["typeId"] = deep, ["ids"] = new JsonArray(joist) });
        Assert.Equal(deep, TypeOf(s, joist));
        // On a storey at 3 m a joist without heights stands at that storey's top, 3 m above it.
        s.Execute("storey.create", new JsonObject { ["elevation"] = 3 }, out var up);
        var high = Id(Run(s, "addJoist", new JsonObject { ["storeyId"] = Id(up), ["x1"] = 0, ["y1"] = 0, ["x2"] = 8, ["y2"] = 0 }));
        // start[2] is the z of the joist's start point.
        Assert.Equal(3, (double)Get(s, high).Attrs["start"]![2]!);
    }

    [Fact]
    public void HolesAreDrilledClearedAndTravelThroughSdnf()
    {
        var s = Open();
        var beam = Id(Run(s, "addMember", Member(0, 0, 6, 0)));
        Id(Run(s, "addMember", Member(0, 4, 6, 4)));
        // Four holes from station 0.05 m at a 0.08 m pitch; four holes from 5.9 m on the 6 m beam
        // are refused, and side is refused as a face.
        Assert.Equal(4, (int)Run(s, "addHoles", new JsonObject { ["id"] = beam, ["station"] = 0.05, ["count"] = 4, ["pitch"] = 0.08 })!["holes"]!);
        Assert.Throws<CommandException>(() => Run(s, "addHoles", new JsonObject { ["id"] = beam, ["station"] = 5.9, ["count"] = 4 }));
        Assert.Throws<CommandException>(() => Run(s, "addHoles", new JsonObject { ["id"] = beam, ["station"] = 1, ["face"] = "side" }));

        // The export reports both members and the four holes, and its data text is what is
        // imported below.
        var export = Ask(s, "sdnfExport", new JsonObject())!;
        Assert.Equal(2, (int)export["report"]!["members"]!);
        Assert.Equal(4, (int)export["report"]!["holes"]!);
        Run(s, "clearHoles", Ids(beam));
        // Clearing leaves the beam without holes; the export text taken before still holds them.
        Assert.False(MemberHoles.Has(Get(s, beam)));

        // Into another project: the members come in with their holes, and again they are updated.
        var other = Open();
        var data = new JsonObject { ["data"] = (string?)export["data"], ["name"] = "frame.sdnf" };
        var first = Run(other, "importSdnf", (JsonObject)data.DeepClone())!;
        Assert.Equal(2, (int)first["made"]!);
        Assert.Equal(4, (int)first["holes"]!);
        // Imported members may come in as IfcBeam or ZensarenSteelMember, so both classes are
        // counted.
        Assert.Equal(2, other.Model.OfClass("IfcBeam").Concat(other.Model.OfClass("ZensarenSteelMember")).Count());
        // Importing the same data again updates the two members instead of making new ones.
        var again = Run(other, "importSdnf", (JsonObject)data.DeepClone())!;
        Assert.Equal(0, (int)again["made"]!);
        Assert.Equal(2, (int)again["updated"]!);
        Assert.Throws<CommandException>(() => Run(other, "importSdnf", new JsonObject { ["text"] = "no packets here" }));
        // Text with no packets and a text with only a packet header are both refused.
        Assert.Throws<CommandException>(() => Run(other, "importSdnf", new JsonObject { ["text"] = "Packet 00\n\"SDNF Version 3.0\"\n" }));
    }

    [Fact]
    public void ADraftedBandIsReadAndConvertedToAMember()
    {
        var s = Open();
        var storey = Spatial.Storeys(s.Model).First().Id;
        // Draws a closed polyline through the given x, y pairs as a DRAFT annotation on the
        // model's first view, making a plan view of the first storey when none exists, and returns
        // the annotation's id.
        string Draft(params double[] xy)
        {
            var id = "";
            var pts = new JsonArray([.. xy.Chunk(2).Select(p => (JsonNode)new JsonArray(p[0], p[1]))]);
            s.Edit("draw", e =>
            {
                var view = s.Model.OfClass("ZensarenView").FirstOrDefault()?.Id;
                // The view made by the first draft is found by the OfClass lookup in later drafts
                // and reused.
                if (view == null) e.Add(new Entity(view = e.NewId(), "ZensarenView", "Plan", new JsonObject { ["kind"] = "plan", ["storeyId"] = storey }));
                e.Add(new Entity(id = e.NewId(), "IfcAnnotation", "Outline", new JsonObject
                {
                    ["viewId"] = view,
                    ["shape"] = new JsonObject { ["type"] = "polyline", ["closed"] = true, ["pts"] = pts },
                }, "DRAFT"));
            });
            return id;
        }
        var band = Draft(0, 0, 4, 0, 4, 0.2, 0, 0.2);
        var read = Ask(s, "readSketch", new JsonObject { ["id"] = band })!;
        // A 4 by 0.2 m rectangle reads as a band of that length and width.
        Assert.Equal(4, (double)read["length"]!, 6);
        Assert.Equal(0.2, (double)read["width"]!, 6);
        var blob = Draft(0, 0, 1, 0, 0.5, 1);
        // A triangle is not a band, so reading it gives a problem.
        Assert.NotNull(Ask(s, "readSketch", new JsonObject { ["id"] = blob })!["problem"]);

        var made = Run(s, "convertSketch", Ids(band, blob))!;
        Assert.Single(made["ids"]!.AsArray());
        // Converting both makes one member from the band and removes it, while the triangle is
        // skipped and stays; converting the triangle alone is refused.
        Assert.Single(made["skipped"]!.AsArray());
        Assert.Null(s.Model.Get(band));
        Assert.NotNull(s.Model.Get(blob));
        Assert.Throws<CommandException>(() => Run(s, "convertSketch", Ids(blob)));
    }

    [Fact]
    public void TwoMembersGetTheirShopDrawingsAndAConcreteColumnIsRefused()
    {
        var s = Open();
        var beam = Id(Run(s, "addMember", Member(0, 0, 6, 0)));
        var post = Id(Run(s, "addMember", new JsonObject { ["x1"] = 0, ["y1"] = 2, ["z1"] = 0, ["x2"] = 0, ["y2"] = 2, ["z2"] = 4, ["section"] = "HEA 200" }));
        s.Execute("shopDrawing.create", Ids(beam, post), out var made);
        var sheets = made!["sheets"]!.AsArray().Select(n => Get(s, (string)n!)).ToList();
        // Front, top and the iso, each placed and drawn, on a sheet named by the member's mark.
        Assert.All(sheets, sheet => Assert.Equal(3, s.Query("sheet.drawing", new JsonObject { ["id"] = sheet.Id })!["viewports"]!.AsArray().Count));
        // Each member gets one sheet, named after its mark M1 or M2, and Marks.Register holds the
        // two marks.
        Assert.Equal(["Member M1", "Member M2"], sheets.Select(x => x.Name).Order());
        // Each shop drawing entity names its member through its element attribute.
        Assert.Equal(new HashSet<string> { beam, post }, s.Model.OfClass(ShopDrawings.Class).Select(d => d.Str("element")!).ToHashSet());
        Assert.Equal(2, Marks.Register(s.Model).Count);

        s.Execute("structure.addColumn", new JsonObject { ["storeyId"] = Spatial.Storeys(s.Model).First().Id, ["x"] = 3, ["y"] = 3 }, out var column);
        // A column added by structure.addColumn has no drawing rule, and the refusal message says
        // so.
        Assert.Contains("no drawing rule", Assert.Throws<CommandException>(() => s.Execute("shopDrawing.create", new JsonObject { ["id"] = Id(column) }, out _)).Message);
    }
}
