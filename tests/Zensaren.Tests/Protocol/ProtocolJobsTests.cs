/*
 * Sends each group of the engine's methods as text through a ProtocolEngine and checks the reply's
 * result, error, diff or delivered bytes. File contents travel as Base64 in "data" params and come
 * back as buffer references read through Frame.Data. WithBox seeds a project with one wall of
 * triangles that several tests export, quantify or publish. The point-cloud test polls a status
 * query until the background load is ready before asking for tiles. The recovery test wires a
 * Recovery to a session directly rather than through a user folder.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Protocol;
using Zensaren.Tests.Ids;
using Zensaren.Tests.PointClouds;

namespace Zensaren.Tests.Protocol;

/// <summary>The engine's methods, one group a test, sent as text through the dispatcher as the start joins it.</summary>
public class ProtocolJobsTests
{
    /// <summary>
    /// Builds a JsonObject from key/value tuples in order; a repeated key throws.
    /// </summary>
    static JsonObject O(params (string Key, JsonNode? Value)[] pairs) => new(pairs.Select(p => KeyValuePair.Create(p.Key, p.Value)));

    /// <summary>
    /// Encodes text as UTF-8 and then Base64, the form the import methods take in their "data"
    /// param.
    /// </summary>
    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>A closed box of one metre, as an OBJ file.</summary>
    const string Cube = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0 0 1\nv 1 0 1\nv 1 1 1\nv 0 1 1\n" +
        "f 1 3 2\nf 1 4 3\nf 5 6 7\nf 5 7 8\nf 1 2 6\nf 1 6 5\nf 2 3 7\nf 2 7 6\nf 3 4 8\nf 3 8 7\nf 4 1 5\nf 4 5 8\n";

    /// <summary>A new project with one wall of a box's body on its first storey.</summary>
    static (ProtocolEngine E, string Id) WithBox()
    {
        var e = new ProtocolEngine();
        // Eight corners of a 4 × 0.2 × 3 m box, then twelve triangles as index triples into those
        // corners.
        var body = O(("positions", new JsonArray(0, 0, 0, 4, 0, 0, 4, 0.2, 0, 0, 0.2, 0, 0, 0, 3, 4, 0, 3, 4, 0.2, 3, 0, 0.2, 3)),
            ("indices", new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7)));
        // The created wall's id comes back in the result and is returned with the engine.
        var id = (string)e.Ok("doc.execute", O(("command", "element.createBody"), ("args", O(("ifcClass", "IfcWall"), ("body", body)))))!["id"]!;
        return (e, id);
    }

    [Fact]
    public void SessionInfoAndTheCatalogueDescribeTheEngine()
    {
        var e = new ProtocolEngine();
        var info = e.Ok("session.info")!;
        Assert.Equal("test", (string?)info["product"]!["id"]);
        Assert.Contains(info["commands"]!.AsArray(), c => (string?)c!["name"] == "project.setInfo");

        var catalogue = e.Ok("session.catalogue")!;
        // The catalogue states its format as 1 and lists the queries beside the commands.
        Assert.Equal(1, (int)catalogue["format"]!);
        Assert.Contains(catalogue["queries"]!.AsArray(), c => (string?)c!["name"] == "project.info");
    }

    [Fact]
    public void DocExecuteUndoAndRedoComeBackAsDiffsAndDocQueryReadsTheModel()
    {
        var e = new ProtocolEngine();
        // Reads the project number back through doc.query, giving null while it is unset.
        string? Number() => (string?)e.Ok("doc.query", O(("name", "project.info")))!["number"];

        var set = e.Send("doc.execute", O(("command", "project.setInfo"), ("args", O(("number", "P-17")))));
        Assert.Null(set.Error);
        // The diff carries the undo state and the changed nodes, among them the project entity.
        Assert.True(set.Diff!.State.CanUndo);
        Assert.Contains(set.Diff.Nodes, n => n.Type == "IfcProject");
        Assert.Equal("P-17", Number());

        Assert.NotNull(e.Send("doc.undo").Diff);
        // Undo clears the number, so the query answers null; redo brings "P-17" back.
        Assert.Null(Number());
        Assert.NotNull(e.Send("doc.redo").Diff);
        Assert.Equal("P-17", Number());

        var snapshot = e.Ok("doc.snapshot")!;
        // A snapshot is a reset diff of the whole model, so the new project's storey is in it.
        Assert.True((bool)snapshot["reset"]!);
        Assert.Contains(snapshot["nodes"]!.AsArray(), n => (string?)n!["type"] == "IfcBuildingStorey");
    }

    [Fact]
    public void TheProjectExportsAsIfcAndTheFileIsSurveyedAndImportedIntoAnother()
    {
        var (e, id) = WithBox();
        // Given the name "out", the export delivers "out.ifc"; its bytes open with the STEP
        // header.
        var ifc = e.Send("project.exportIfc", O(("name", "out")));
        Assert.Equal("out.ifc", (string?)ifc.Result!["name"]);
        Assert.Equal(1, (int)ifc.Result["elements"]!);
        Assert.StartsWith("ISO-10303-21;", Encoding.UTF8.GetString(ifc.Data));
        Assert.Equal(1, (int)e.Ok("project.exportSurvey")!["products"]!);
        var step = e.Send("project.exportStep");
        Assert.Equal(1, (int)step.Result!["solids"]!);
        Assert.Contains("AUTOMOTIVE_DESIGN", Encoding.UTF8.GetString(step.Data));

        // A second engine surveys and imports the delivered bytes; the wall keeps the id it had in
        // the first project.
        var other = new ProtocolEngine();
        var file = O(("data", Convert.ToBase64String(ifc.Data)), ("name", "out.ifc"));
        Assert.Equal(1, (int)other.Ok("project.survey", (JsonObject)file.DeepClone())!["products"]!);
        var read = other.Send("project.importIfc", (JsonObject)file.DeepClone());
        // A wall of triangles comes in as a reference: its body kept, not rebuilt.
        Assert.Equal(1, (int)read.Result!["referencesByClass"]!["IfcWall"]!);
        Assert.Contains(read.Diff!.Nodes, n => n.Id == id && n.Type == "IfcWall");

        // Another file of the same name and size is read for itself, not taken for the one surveyed before.
        var third = new ProtocolEngine();
        third.Ok("project.survey", (JsonObject)file.DeepClone());
        // "IFCWALL(" and "IFCSLAB(" are both eight characters, so the changed file has the same
        // name and size as the one surveyed, yet is read as a slab.
        var slab = Encoding.UTF8.GetString(ifc.Data).Replace("IFCWALL(", "IFCSLAB(");
        read = third.Send("project.importIfc", O(("data", Base64(slab)), ("name", "out.ifc")));
        Assert.Equal(1, (int)read.Result!["referencesByClass"]!["IfcSlab"]!);
    }

    [Fact]
    public void AMeshIsImportedAsElementsAndTheModelExportsAsGlb()
    {
        var e = new ProtocolEngine();
        // The OBJ cube of twelve triangles comes in as one element and its import answers a diff.
        var read = e.Send("project.importMesh", O(("data", Base64(Cube)), ("name", "cube.obj")));
        Assert.Equal(1, (int)read.Result!["elements"]!);
        Assert.NotNull(read.Diff);

        var glb = e.Send("project.exportMesh", O(("format", "glb")));
        // A GLB file opens with the ASCII tag "glTF".
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb.Data, 0, 4));
        Assert.Equal(1, (int)glb.Result!["elements"]!);
    }

    [Fact]
    public void RemarksGoOutAsBcfAndComeIntoAnotherProject()
    {
        var e = new ProtocolEngine();
        e.Ok("doc.execute", O(("command", "remarks.create"), ("args", O(("title", "Leak at the roof")))));
        var bcf = e.Send("project.exportBcf");
        // BCF is a zip, so its bytes open with "PK".
        Assert.Equal("PK", Encoding.ASCII.GetString(bcf.Data, 0, 2));

        var other = new ProtocolEngine();
        var read = other.Send("project.importBcf", O(("data", Convert.ToBase64String(bcf.Data)), ("name", "remarks.bcf")));
        Assert.Equal(1, (int)read.Result!["added"]!);
        Assert.Contains(other.Session.Model.Entities, x => x.Class == "ZensarenRemark" && x.Name == "Leak at the roof");
    }

    [Fact]
    public void ASheetExportsAsPdfAndDxfAndIsPublished()
    {
        var e = new ProtocolEngine();
        var id = (string)e.Ok("doc.execute", O(("command", "sheet.create"), ("args", O(("name", "Plans")))))!["id"]!;

        var pdf = e.Send("export.pdf", O(("sheets", new JsonArray(id))));
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf.Data, 0, 8));
        var dxf = e.Send("export.dxf", O(("id", id)));
        Assert.Contains("SECTION", Encoding.UTF8.GetString(dxf.Data));
        Assert.EndsWith(".dxf", (string?)dxf.Result!["name"]);

        // Publishing one sheet in two formats gives a zip of two entries, one PDF and one DXF.
        var published = e.Send("export.publish", O(("sheets", new JsonArray(id)), ("formats", O(("pdf", true), ("dxf", true)))));
        using var zip = new ZipArchive(new MemoryStream(published.Data));
        Assert.Equal(2, zip.Entries.Count);
    }

    [Fact]
    public void TheProjectPageIsPlannedAndWrittenAsOneHtmlFile()
    {
        var (e, id) = WithBox();
        var plan = e.Ok("project.htmlPlan")!;
        // The plan lists drawings and a positive size for the 3D model before anything is written.
        Assert.NotEmpty(plan["drawings"]!.AsArray());
        Assert.True((long)plan["sizes"]!["model3d"]! > 0);

        var page = e.Send("project.exportHtml");
        Assert.EndsWith(".html", (string?)page.Result!["name"]);
        var html = Encoding.UTF8.GetString(page.Data);
        Assert.Contains("<html", html);
        Assert.Contains(id, html);
        // The reported total size equals the length of the delivered page.
        Assert.Equal(page.Data.Length, (long)page.Result["sizes"]!["total"]!);
    }

    [Fact]
    public void ALinkedPointCloudStreamsItsTilesInTheFramesBuffers()
    {
        var e = new ProtocolEngine();
        var id = (string)e.Ok("doc.execute", O(("command", "pointcloud.link"), ("args", O(("data", LazSamples.Laz12), ("name", "scan.laz")))))!["id"]!;
        // The cloud loads in the background, so the status is polled up to 150 times, 100 ms
        // apart, about 15 s in all, before the hierarchy is read.
        for (var i = 0; i < 150 && (string?)e.Ok("doc.query", O(("name", "pointcloud.status"), ("args", O(("id", id)))))!["state"] != "ready"; i++)
            Thread.Sleep(100);
        var nodes = e.Ok("doc.query", O(("name", "pointcloud.hierarchy"), ("args", O(("id", id)))))!["nodes"]!.AsArray();
        // Each hierarchy node is an array whose first item is its name; all names are asked for at
        // once.
        var names = new JsonArray([.. nodes.Select(n => (JsonNode?)(string)n![0]!)]);

        var tiles = e.Send("pointcloud.tiles", O(("id", id), ("names", names)));
        var count = tiles.Result!.AsArray().Sum(t => (int)t!["positions"]!["n"]!);
        // n counts floats, three per point, so the tiles together hold 3 × LazSamples.Count
        // values.
        Assert.Equal(3 * LazSamples.Count, count);
        var first = tiles.Doc.RootElement.GetProperty("result")[0];
        // The first tile's positions are a reference into the frame's buffers, decoded to exactly
        // n floats.
        Assert.Equal((int)tiles.Result[0]!["positions"]!["n"]!, BinaryFrame.Floats(first.GetProperty("positions"), tiles.Buffers).Length);

        // Asking for splats from a plain point cloud answers an error rather than a result.
        Assert.Contains("no Gaussian splats", (string?)e.Send("pointcloud.splats", O(("id", id))).Error);
    }

    [Fact]
    public void AnIdsIsAddedRunAndReported()
    {
        var e = new ProtocolEngine();
        var ids = IdsJobsTests.Document(IdsJobsTests.Spec("Walls have a name", IdsJobsTests.Entity("IFCWALL"),
            "<attribute><name><simpleValue>Name</simpleValue></name></attribute>"));
        var added = e.Ok("ids.add", O(("text", ids), ("name", "walls.ids")))!;
        Assert.Equal("Walls have a name", (string?)e.Ok("ids.read", O(("id", added["id"]!.DeepClone())))!["ids"]!["specifications"]![0]!["name"]);

        // The added IDS is run against an IFC sent as Base64; the report comes back as a zip-based
        // .xlsx.
        var run = e.Ok("ids.run", O(("data", Base64(IdsJobsTests.Ifc)), ("name", "walls.ifc")))!;
        Assert.Contains("Walls have a name", run.ToJsonString());
        Assert.NotNull(e.Ok("ids.results"));
        var report = e.Send("ids.report");
        Assert.EndsWith(".xlsx", (string?)report.Result!["name"]);
        Assert.Equal("PK", Encoding.ASCII.GetString(report.Data, 0, 2));
    }

    [Fact]
    public void QuantitiesAreReadForOneElementAndForMany()
    {
        var (e, id) = WithBox();
        var sets = e.Ok("quantities.of", O(("id", id)))!.AsArray();
        Assert.NotEmpty(sets);

        // An unknown id such as "gone" answers an empty list instead of failing the whole request.
        var many = e.Ok("quantities.many", O(("ids", new JsonArray(id, "gone"))))!.AsObject();
        Assert.Equal(sets.ToJsonString(), many[id]!.ToJsonString());
        Assert.Empty(many["gone"]!.AsArray());
    }

    [Fact]
    public void VersionsAreSavedComparedAndRestoredAndTheHistoryCommits()
    {
        var e = new ProtocolEngine();
        var path = Path.Combine(Directory.CreateTempSubdirectory("zensaren-protocol-").FullName, "p.zensaren");
        // The project is saved to a file first, so versions and commits are stored in it.
        e.Ok("project.save", O(("path", path)));
        Assert.Equal(1, (int)e.Ok("project.saveVersion", O(("name", "First")))!["number"]!);
        e.Ok("doc.execute", O(("command", "project.setInfo"), ("args", O(("number", "P-2")))));

        Assert.Equal("First", (string?)e.Ok("project.versions")![0]!["name"]);
        // Comparing version 1 with the current model finds the project entity changed by the new
        // number.
        var compared = e.Ok("project.compareVersions", O(("a", 1)))!;
        Assert.False((bool)compared["same"]!);
        Assert.Contains(compared["entities"]!["changed"]!.AsArray(), c => (string?)c!["class"] == "IfcProject");

        Assert.NotNull(e.Send("project.restoreVersion", O(("number", 1))).Diff);
        // Restoring version 1 brings back the project without its number.
        Assert.Null((string?)e.Ok("doc.query", O(("name", "project.info")))!["number"]);

        var commit = (string)e.Ok("history.commit", O(("message", "Start")))!["commit"]!["id"]!;
        Assert.Equal(commit, (string?)e.Ok("history.status")!["head"]);
        Assert.Equal("Start", (string?)e.Ok("history.log")![0]!["message"]);

        // The file holds the version and the commit: another engine opens it.
        var next = new ProtocolEngine();
        // A fresh engine opening the file finds the same version and the same head commit.
        Assert.Equal(path, (string?)next.Ok("project.open", O(("path", path)))!["path"]);
        Assert.Equal("First", (string?)next.Ok("project.versions")![0]!["name"]);
        Assert.Equal(commit, (string?)next.Ok("history.status")!["head"]);
    }

    [Fact]
    public void UnsavedWorkIsJournalledAndTheNextRunRestoresIt()
    {
        var folder = Directory.CreateTempSubdirectory("zensaren-recovery-").FullName;
        var e = new ProtocolEngine();
        // The journal is disposed right after one edit, ending the run unsaved.
        using (new Recovery(folder, e.Session))
            e.Ok("doc.execute", O(("command", "project.setInfo"), ("args", O(("number", "R-1")))));

        var next = new ProtocolEngine();
        // A second journal over the same folder lists the first run's work, one edit, and restores
        // it into the new session.
        using var recovery = new Recovery(folder, next.Session);
        var work = Assert.Single(recovery.List());
        Assert.Equal(1, work.Edits);
        Assert.NotNull(recovery.Restore(work.File));
        Assert.Equal("R-1", (string?)next.Ok("doc.query", O(("name", "project.info")))!["number"]);
    }
}
