/*
 * Drives the engine's file-side methods through ProtocolEngine, each test over fresh temporary
 * folders. In one test, three engines share a user folder: one leaves a journal with a torn last
 * line, the next restores it, the third discards it. Other tests keep a project as a template and
 * reuse it, link a saved project at a placement and relink it after it changes, find a returned
 * PDF and read its remarks, import wall types from another project, and optimize an exported IFC
 * into a smaller copy. O, Info and Box build the JSON params.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Architecture;
using Zensaren.Platform;
using Zensaren.Tests.Platform;

namespace Zensaren.Tests.Protocol;

/// <summary>The methods over files beside the project: the journal a crash leaves, templates, links, PDFs
/// that came back, another project's types and an IFC made lighter.</summary>
public class ProtocolFileJobsTests
{
    /// <summary>
    /// Builds a JsonObject from key/value tuples in the order given; a repeated key makes the
    /// JsonObject constructor throw.
    /// </summary>
    static JsonObject O(params (string Key, JsonNode? Value)[] pairs) => new(pairs.Select(p => KeyValuePair.Create(p.Key, p.Value)));

    /// <summary>
    /// Each call makes a new, uniquely named temporary folder; none is deleted here.
    /// </summary>
    static string Folder() => Directory.CreateTempSubdirectory("zensaren-files-").FullName;

    /// <summary>
    /// Wraps one project field into doc.execute params: Info("number", "R-1") gives
    /// {"command":"project.setInfo","args":{"number":"R-1"}}.
    /// </summary>
    static JsonObject Info(string key, string value) => O(("command", "project.setInfo"), ("args", O((key, value))));

    [Fact]
    public void TheJournalOfARunThatEndedUnsavedIsListedRestoredAndDiscarded()
    {
        var user = Folder();
        var ended = new ProtocolEngine(user);
        ended.Ok("doc.execute", Info("number", "R-1"));
        ended.Ok("doc.execute", Info("name", "House"));
        // Disposing the journal without saving ends the run, leaving its file in the recovery
        // folder for the next engine.
        ended.Recovery!.Dispose();
        // The run ended in the middle of writing a third edit.
        File.AppendAllText(Directory.GetFiles(Path.Combine(user, "recovery")).Single(), "{\"op\":\"tx\",\"lab");

        // A second engine over the same user folder sees one journal with two edits, so the torn
        // third line is not counted.
        var next = new ProtocolEngine(user);
        var work = Assert.Single(next.Ok("recovery.list")!.AsArray())!;
        Assert.Equal(2, (int)work["edits"]!);
        // Restoring replaces the whole model, so the diff comes back as a reset.
        Assert.True(next.Send("recovery.restore", O(("file", work["file"]!.DeepClone()))).Diff!.Reset);
        var info = next.Ok("doc.query", O(("name", "project.info")))!;
        Assert.Equal(("R-1", "House"), ((string?)info["number"], (string?)info["name"]));
        // This journal is disposed before a third engine opens the same folder.
        next.Recovery!.Dispose();

        var third = new ProtocolEngine(user);
        // The file name from the list is what identifies a journal to discard; afterwards the list
        // is empty.
        third.Ok("recovery.discard", O(("file", work["file"]!.DeepClone())));
        Assert.Empty(third.Ok("recovery.list")!.AsArray());
    }

    [Fact]
    public void TheProjectIsKeptAsATemplateListedMadeNewFromRenamedAndDeleted()
    {
        // A user folder is needed here: without one, Templates is null.
        var e = new ProtocolEngine(Folder());
        e.Ok("doc.execute", O(("command", "sheet.create"), ("args", O(("name", "Ground plan")))));
        Assert.Equal("Office", (string?)e.Ok("project.saveTemplate", O(("name", "Office")))!["id"]);
        Assert.Equal("Office", (string?)Assert.Single(e.Ok("project.templates")!.AsArray())!["id"]);

        // The first project.new drops the sheet, so finding it after the second proves it came
        // from the template.
        e.Ok("project.new");
        e.Ok("project.new", O(("template", "Office")));
        Assert.Contains(e.Session.Model.OfClass("ZensarenSheet"), s => s.Name == "Ground plan");

        // The template's id follows its new name, so the delete uses "Office 2".
        Assert.Equal("Office 2", (string?)e.Ok("project.renameTemplate", O(("id", "Office"), ("name", "Office 2")))!["id"]);
        e.Ok("project.deleteTemplate", O(("id", "Office 2")));
        Assert.Empty(e.Ok("project.templates")!.AsArray());
    }

    /// <summary>A box of 4 × 0.2 × 3 m from the origin along x, as a wall's own body.</summary>
    static JsonObject Box(double x) => O(("command", "element.createBody"), ("args", O(("ifcClass", "IfcWall"), ("body", O(
        ("positions", new JsonArray(x, 0, 0, x + 4, 0, 0, x + 4, 0.2, 0, x, 0.2, 0, x, 0, 3, x + 4, 0, 3, x + 4, 0.2, 3, x, 0.2, 3)),
        ("indices", new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7)))))));

    [Fact]
    public void AnotherProjectIsLinkedTurnedToItsPlaceAndRelinkedAfterItChanges()
    {
        var path = Path.Combine(Folder(), "b.zensaren");
        // The project to be linked is built and saved by a separate engine with no user folder.
        var other = new ProtocolEngine();
        other.Ok("doc.execute", Box(0));
        other.Ok("project.save", O(("path", path)));

        var e = new ProtocolEngine();
        // The placement: 10 m along x, 0 along y, turned 90 degrees.
        var at = O(("path", path), ("x", 10), ("y", 0), ("rotation", 90));
        // The params are cloned because a JsonNode can have only one parent; passing at itself
        // would tie it to this message and block its reuse below.
        var link = (string)e.Ok("project.link", (JsonObject)at.DeepClone())!["linkId"]!;
        var wall = Assert.Single(e.Session.Model.Entities, x => x.Str("linkId") == link);
        // The box from (0, 0) to (4, 0.2), turned a quarter about the origin and moved 10 m along x.
        var (v, _) = StoredBodies.ReadPart(wall.Attrs["body"]!["parts"]![0]!.AsObject());
        // Positions are flat x, y, z triples, so every third value from index 0 is an x and from
        // index 1 a y.
        var (xs, ys) = (v.Where((_, i) => i % 3 == 0).ToList(), v.Where((_, i) => i % 3 == 1).ToList());
        // The box spans x 0 to 4 and y 0 to 0.2; a quarter turn, (x, y) to (−y, x), gives x −0.2
        // to 0 and y 0 to 4; moving 10 m gives x 9.8 to 10. Rounding to six places absorbs
        // floating error.
        Assert.Equal((9.8, 10, 0, 4), (Math.Round(xs.Min(), 6), Math.Round(xs.Max(), 6), Math.Round(ys.Min(), 6), Math.Round(ys.Max(), 6)));

        // A second box from x = 6 is added and saved over the same path, since no path is given.
        other.Ok("doc.execute", Box(6));
        other.Ok("project.save");
        // With the link's id in the params, project.link relinks that link instead of adding
        // another, answering the same id.
        at["id"] = link;
        Assert.Equal(link, (string?)e.Ok("project.link", at)!["linkId"]);
        Assert.Equal(2, e.Session.Model.OfClass("IfcWall").Count(x => x.Str("linkId") == link));
        // The first wall keeps its id through the relink while the second wall joins it.
        Assert.NotNull(e.Session.Model.Get(wall.Id));
    }

    [Fact]
    public void AnIssuedPdfThatCameBackMarkedUpIsFoundByTheScanAndItsRemarksRead()
    {
        var e = new ProtocolEngine();
        e.Ok("doc.execute", Info("author", "Ana"));
        var sheet = (string)e.Ok("doc.execute", O(("command", "sheet.create"), ("args", O(("paper", "A3"), ("name", "Plan")))))!["id"]!;
        e.Ok("doc.execute", O(("command", "cde.setFolder"), ("args", O(("path", Folder())))));
        // The issue must produce exactly one PDF for the sheet; its name is reused for the
        // returned copy.
        var issued = Assert.Single(e.Ok("cde.issue", O(("sheets", new JsonArray(sheet)), ("revision", "P01"), ("status", "S2")))!["files"]!.AsArray(),
            f => (string?)f!["kind"] == "pdf" && (string?)f["sheetId"] == sheet)!;

        // The reviewer's copy comes back under the same name, later, with a note on it.
        var path = Path.Combine((string)e.Ok("doc.query", O(("name", "cde.settings")))!["folder"]!, "Shared", (string)issued["name"]!);
        // The returned copy carries an annotation reference, standing for the reviewer's note.
        File.WriteAllBytes(path, CdeTests.PdfWith("Plan", "/Annots [6 0 R]"));
        // Its write time is set five minutes ahead so the scan reports it as newer than the issued
        // file.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(5));
        var found = Assert.Single(e.Ok("cde.scanPdfRemarks")!.AsArray())!;
        Assert.Equal((sheet, true, true), ((string?)found["sheetId"], (bool)found["newer"]!, (bool)found["unread"]!));

        var read = e.Ok("cde.readPdfRemarks", O(("path", path)))!;
        Assert.Equal(("issue", "P01"), ((string?)read["by"], (string?)read["revision"]));
        Assert.Equal("Move this door", (string?)Assert.Single(read["remarks"]!.AsArray())!["text"]);
    }

    [Fact]
    public void TheTypesOfAnotherProjectAreReadAndImported()
    {
        var path = Path.Combine(Folder(), "other.zensaren");
        // The architecture module joins the core here because createWallType comes from it; the
        // importing engine below is built the same way.
        var other = new ProtocolEngine(null, new ArchitectureModule());
        other.Ok("doc.execute", O(("command", "architecture.createWallType"), ("args", O(("name", "Brick 0.3"),
            ("layers", new JsonArray(O(("material", "Brick"), ("thickness", 0.3))))))));
        other.Ok("project.save", O(("path", path)));

        var e = new ProtocolEngine(null, new ArchitectureModule());
        // readTypes answers both a list of types and a text; the text is cloned into the import
        // command because a node cannot have two parents.
        var read = e.Ok("project.readTypes", O(("path", path)))!;
        Assert.Equal("Brick 0.3", (string?)Assert.Single(read["types"]!.AsArray())!["name"]);
        var imported = e.Ok("doc.execute", O(("command", "library.importProjectTypes"), ("args", O(("text", read["text"]!.DeepClone())))))!;
        Assert.Equal(1, (int)imported["created"]!);
        Assert.Contains(e.Session.Model.OfClass("IfcWallType"), t => t.Name == "Brick 0.3");
    }

    [Fact]
    public void AnIfcIsOptimizedIntoASmallerCopyThatOpens()
    {
        var e = new ProtocolEngine(null, new ArchitectureModule());
        // Two 6 m walls, at y = 0 and y = 3, give the export two products.
        foreach (var y in new[] { 0, 3 })
            e.Ok("doc.execute", O(("command", "architecture.addWall"), ("args", O(("x1", 0), ("y1", y), ("x2", 6), ("y2", y), ("height", 3)))));
        var path = Path.Combine(Folder(), "a.ifc");
        e.Ok("project.exportIfc", O(("path", path)));

        var steps = new List<JsonObject>();
        // Progress reports are collected so the test can check that the optimization reported
        // steps.
        e.Dispatcher.Progress = steps.Add;
        var report = e.Ok("project.optimizeIfc", O(("path", path), ("options", O(("preset", "fast")))))!;
        var copy = (string)report["path"]!;
        // The copy is written beside the source with ".optimized" before the extension.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(path)!, "a.optimized.ifc"), copy);
        Assert.True(new FileInfo(copy).Length < new FileInfo(path).Length);
        Assert.Equal(new FileInfo(copy).Length, (long)report["bytesAfter"]!);
        Assert.NotEmpty(steps);

        // A fresh engine surveys the copy and still counts both walls, so the smaller file opens
        // with its products intact.
        Assert.Equal(2, (int)new ProtocolEngine().Ok("project.survey", O(("path", copy)))!["products"]!);
    }
}
