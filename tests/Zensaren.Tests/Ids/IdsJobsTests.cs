/*
 * Builds IDS 1.0 documents from string fragments and a small IFC4 model, then drives IdsCalls over
 * a bare core session through a whole job: add, read back, run against an uploaded file or the
 * session's model, look up failures, write a report, and turn model failures into remarks.
 * Document, Spec, Entity, Ifc and Open are shared, and IdsRulesTests imports them statically. The
 * calls keep state between them, so order matters: Results, Report and MakeRemarks all work on the
 * last Run.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Ids;
using Zensaren.Platform;

namespace Zensaren.Tests.Ids;

/// <summary>The IDS jobs as the engine's <c>ids.*</c> methods call them: <see cref="IdsCalls"/> over a core session.</summary>
public class IdsJobsTests
{
    /// <summary>An IDS 1.0 document around the given specifications.</summary>
    internal static string Document(string specifications) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
        "<ids xmlns=\"http://standards.buildingsmart.org/IDS\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"" +
        " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"" +
        " xsi:schemaLocation=\"http://standards.buildingsmart.org/IDS http://standards.buildingsmart.org/IDS/1.0/ids.xsd\">\n" +
        "<info><title>Test requirements</title><author>qa@example.org</author><date>2024-05-01</date></info>\n" +
        "<specifications>" + specifications + "</specifications></ids>";

    /// <summary>
    /// Fragments are spliced in unescaped, so callers pass ready-made XML. The defaults give an
    /// IFC4 specification whose applicability is minOccurs 1, maxOccurs unbounded, which the
    /// cardinality tests treat as required, so finding nothing to apply to is a failure.
    /// </summary>
    internal static string Spec(string name, string applicability, string requirements, string version = "IFC4", string occurs = "minOccurs=\"1\" maxOccurs=\"unbounded\"") =>
        $"<specification name=\"{name}\" ifcVersion=\"{version}\"><applicability {occurs}>{applicability}</applicability>" +
        $"<requirements>{requirements}</requirements></specification>";

    /// <summary>
    /// Serves both as an applicability facet and as the target inside a partOf facet.
    /// </summary>
    internal static string Entity(string cls) => $"<entity><name><simpleValue>{cls}</simpleValue></name></entity>";

    /// <summary>A small IFC4 file in millimetres: a storey, a named wall that has its facts, and a bare one.</summary>
    internal const string Ifc = """
        ISO-10303-21;
        HEADER;
        FILE_DESCRIPTION((''),'2;1');
        FILE_NAME('t.ifc','2024-01-01T00:00:00',(''),(''),'','','');
        FILE_SCHEMA(('IFC4'));
        ENDSEC;
        DATA;
        #1=IFCPROJECT('0Project00000000000001',$,'P',$,$,$,$,$,#2);
        #2=IFCUNITASSIGNMENT((#3));
        #3=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
        #4=IFCBUILDINGSTOREY('0Storey000000000000001',$,'Ground',$,$,$,$,$,.ELEMENT.,0.);
        #5=IFCRELAGGREGATES('0Aggregate000000000001',$,$,$,#1,(#4));
        #10=IFCWALL('1Wall0000000000000000A',$,'W1',$,$,$,$,$,.STANDARD.);
        #11=IFCWALL('1Wall0000000000000000B',$,$,$,'Parapet',$,$,$,.USERDEFINED.);
        #12=IFCRELCONTAINEDINSPATIALSTRUCTURE('0Contained000000000001',$,$,$,(#10,#11),#4);
        #20=IFCPROPERTYSET('2Pset00000000000000001',$,'Pset_WallCommon',$,(#21,#22));
        #21=IFCPROPERTYSINGLEVALUE('IsExternal',$,IFCBOOLEAN(.T.),$);
        #22=IFCPROPERTYSINGLEVALUE('Width',$,IFCLENGTHMEASURE(200.),$);
        #23=IFCRELDEFINESBYPROPERTIES('2Defines00000000000001',$,$,$,(#10),#20);
        #30=IFCCLASSIFICATION($,$,$,'Uniclass',$,$,$);
        #31=IFCCLASSIFICATIONREFERENCE($,'EF_25_10',$,#30,$,$);
        #32=IFCRELASSOCIATESCLASSIFICATION('3Classified00000000001',$,$,$,(#10),#31);
        #40=IFCMATERIAL('Concrete',$,$);
        #41=IFCRELASSOCIATESMATERIAL('4Material0000000000001',$,$,$,(#10),#40);
        ENDSEC;
        END-ISO-10303-21;
        """;

    /// <summary>
    /// The catalogue holds no extra modules and the manifest lists only core. New gives the session
    /// the fresh model that model runs and remarks work on.
    /// </summary>
    internal static Session Open()
    {
        var s = new Session(ModuleCatalog.Create([]), new ProductManifest("test", "Test", ["core"]));
        s.New();
        return s;
    }

    /// <summary>
    /// The second specification targets IFC2X3, so a run over the IFC4 test file skips it. That is
    /// where the run's skipped count of 1 comes from.
    /// </summary>
    static readonly string Walls = Document(
        Spec("Walls have a name", Entity("IFCWALL"), "<attribute><name><simpleValue>Name</simpleValue></name></attribute>") +
        Spec("Old walls", Entity("IFCWALL"), "", version: "IFC2X3"));

    [Fact]
    public void AnIdsIsAddedReadRunOnAnIfcFileAndItsResultsAndReportComeBack()
    {
        var s = Open();
        var ids = new IdsCalls(s, (_, _, _) => { });
        // Add takes an argument object, the raw bytes and a file name, and the test expects a diff
        // along with the reply.
        var (added, diff) = ids.Add([], Encoding.UTF8.GetBytes(Walls), "walls.ids");
        var reply = (JsonObject)added;
        Assert.NotNull(diff);
        Assert.Equal("Test requirements", (string?)reply["title"]);
        Assert.Equal(2, reply["ids"]!["specifications"]!.AsArray().Count);
        // The same id is later passed as "id" to Read and as "file" to Results.
        var id = (string)reply["id"]!;

        var read = (JsonObject)ids.Read(new JsonObject { ["id"] = id }).reply;
        Assert.Equal("Walls have a name", (string?)read["ids"]!["specifications"]![0]!["name"]);

        // Passing a (bytes, name) pair checks that file; passing null, as in the next test, checks
        // the session's model.
        var run = (JsonObject)ids.Run([], (Encoding.UTF8.GetBytes(Ifc), "t.ifc")).reply;
        var file = run["files"]![0]!;
        // One failing specification (the Name one) and one skipped (the IFC2X3 one).
        Assert.Equal(("IFC4", 1, 1), ((string)file["schema"]!, (int)file["failing"]!, (int)file["skipped"]!));
        var spec = file["specifications"]![0]!;
        // Both walls are applicable. W1 passes and wall #11 fails, because its Name is $.
        Assert.Equal(("fail", 2, 1, 1), ((string)spec["status"]!, (int)spec["applicable"]!, (int)spec["passed"]!, (int)spec["failed"]!));

        var detail = (JsonObject)ids.Results(new JsonObject { ["file"] = id, ["spec"] = 0 }).reply;
        // The single failure is wall #11, whose GlobalId ends in B.
        Assert.Equal("1Wall0000000000000000B", (string?)Assert.Single(detail["failures"]!.AsArray())!["globalId"]);

        byte[]? xlsx = null;
        ids.Report([], (bytes, name) => { xlsx = bytes.ToArray(); return new JsonObject { ["name"] = name }; });
        // The report comes through a callback that receives the bytes and a name. An xlsx workbook
        // is a zip, so its first two bytes are "PK".
        Assert.Equal("PK"u8.ToArray(), xlsx![..2]);
        // Remarks are made from a run over the model only.
        Assert.Throws<CommandException>(() => ids.MakeRemarks([]));
    }

    [Fact]
    public void ARunOverTheModelMakesOneRemarkPerFailingSpecification()
    {
        var s = Open();
        var ids = new IdsCalls(s, (_, _, _) => { });
        ids.AddMany([], new JsonArray(new JsonObject
        {
            ["name"] = "storeys.ids",
            ["text"] = Document(
                Spec("Storeys are named", Entity("IFCBUILDINGSTOREY"), "<attribute><name><simpleValue>Name</simpleValue></name></attribute>") +
                Spec("There are beams", Entity("IFCBEAM"), "<attribute><name><simpleValue>Name</simpleValue></name></attribute>")),
        }));

        // With no file, the reply's source is "model".
        var run = (JsonObject)ids.Run([], null).reply;
        Assert.Equal("model", (string?)run["source"]);
        var specs = run["files"]![0]!["specifications"]!.AsArray();
        // The test expects the model from New to hold three storeys, all named.
        Assert.Equal(("pass", 3), ((string)specs[0]!["status"]!, (int)specs[0]!["applicable"]!));
        // A fresh model has no beams, and a required specification with nothing applicable fails.
        Assert.Equal("fail", (string?)specs[1]!["status"]);

        // Only the failing specification gives a remark, and the remarks.list query on the session
        // shows exactly one.
        var made = (JsonObject)ids.MakeRemarks(new JsonObject { ["author"] = "qa" }).reply;
        Assert.Equal(1, (int)made["made"]!);
        Assert.Single(s.Query("remarks.list", [])!["remarks"]!.AsArray());
        // A second run finds the same remark again.
        ids.Run([], null);
        // The second MakeRemarks finds the earlier remark and counts it as updated, not made.
        Assert.Equal(1, (int)((JsonObject)ids.MakeRemarks([]).reply)["updated"]!);
    }
}
