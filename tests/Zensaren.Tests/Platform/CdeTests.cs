/*
 * Runs the CDE and IDS jobs through a Session on a fresh project. It covers the naming, the issue
 * register with its revision series and file storage, and the property check. It also covers
 * remarks read from a PDF's annotations and imported, and IDS files with the remarks written from
 * them. Pdf and PdfWith build a small PDF in memory so pdfRemarks has a real file to parse.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

/// <summary>The CDE jobs through the session: the naming, the issue register, the checks and the remarks read off a PDF.</summary>
public class CdeTests
{
    static Session WithProject()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        return s;
    }

    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        s.Execute(command, a, out var r);
        return r;
    }

    /// <summary>A one-page PDF (A3 landscape) with its cross-reference table: the objects are numbered from 1, 1 the catalogue.</summary>
    internal static byte[] Pdf(params string[] objects)
    {
        var b = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each offset is taken before its object is written, so it points at that object's "obj"
        // line.
        for (var i = 0; i < objects.Length; i++) { offsets.Add(b.Length); b.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        var xref = b.Length;
        // The table starts with object 0, the free entry a PDF cross-reference opens with, then
        // one ten-digit offset for each object.
        b.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) b.Append($"{o:D10} 00000 n \n");
        // startxref gives the offset of the "xref" line, and /Root 1 0 R makes object 1 the
        // catalogue.
        b.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // Latin-1 writes one byte per character, so the StringBuilder lengths used as offsets are
        // also byte offsets.
        return Encoding.Latin1.GetBytes(b.ToString());
    }

    /// <summary>
    /// Objects 1 to 6 are the catalogue, the page tree, one page, its content stream, Helvetica and
    /// a text annotation. The page lists the annotation only when annots refers to it, as "/Annots
    /// [6 0 R]" does. 1190.55 by 841.89 pt is 420 by 297 mm.
    /// </summary>
    internal static byte[] PdfWith(string text, string annots = "") => Pdf(
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1190.55 841.89] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> {annots} >>",
        $"<< /Length {text.Length + 34} >>\nstream\nBT /F1 12 Tf 72 720 Td ({text}) Tj ET\nendstream",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        "<< /Type /Annot /Subtype /Text /Rect [283.46 708.66 311.81 737.01] /Contents (Move this door) /T (Ana) /NM (a1) >>");

    [Fact]
    public void AnIssueIsNumberedRevisedInItsSeriesStoredDroppedAndDeleted()
    {
        var s = WithProject();
        Run(s, "cde.setNaming", new JsonObject { ["project"] = "abc", ["originator"] = "zen" });
        // Project and originator are upper-cased into the name; the other fields shown come from
        // the settings as they stand.
        Assert.Equal("ABC-ZEN-ZZ-ZZ-M3-A-0001", (string?)s.Query("cde.settings", [])!["example"]);

        // Both issues carry this file, with the same hash and a size of 10.
        var file = new JsonObject { ["name"] = "a.pdf", ["kind"] = "pdf", ["sha256"] = new string('a', 64), ["size"] = 10, ["stored"] = true };
        var first = Run(s, "cde.recordIssue", new JsonObject
        {
            ["revision"] = "P01", ["status"] = "S2", ["container"] = "Shared", ["files"] = new JsonArray(file.DeepClone()),
        })!;
        Assert.Equal(1, (int)first["number"]!);
        var id = (string)first["id"]!;
        var second = Run(s, "cde.recordIssue", new JsonObject
        {
            ["of"] = id, ["revision"] = "P02", ["status"] = "S3", ["container"] = "Shared", ["files"] = new JsonArray(file.DeepClone()),
        })!;
        // "of" puts the issue in the first one's series, so it keeps number 1 and the next
        // revision offered is P03.
        Assert.Equal(1, (int)second["number"]!);
        Assert.Equal("P03", (string?)s.Query("cde.settings", [])!["nextRevision"]);
        var storage = s.Query("cde.storage", [])!;
        // Two issues carry the same hash, yet storage counts 10 bytes, not 20; the second issue's
        // entry reports them as shared.
        Assert.Equal(10, (long)storage["size"]!);
        Assert.Equal(10, (long)storage["issues"]![1]!["shared"]!);

        // Once the first issue's file is dropped and the second issue is deleted, nothing is left
        // stored.
        Assert.Equal(1, (int)Run(s, "cde.dropIssueFiles", new JsonObject { ["id"] = id })!["dropped"]!);
        Run(s, "cde.deleteIssue", new JsonObject { ["id"] = (string)second["id"]! });
        Assert.Single(s.Query("cde.issues", [])!.AsArray());
        Assert.Equal(0, (long)s.Query("cde.storage", [])!["size"]!);
    }

    [Theory]
    [InlineData("P1", "S2", "Shared", "A revision is")]
    [InlineData("P01", "S9", "Shared", "A status code is")]
    [InlineData("P01", "S2", "Bin", "The container is one of")]
    public void AnIssueWithABadRevisionStatusOrContainerIsRefusedWithoutAStep(string revision, string status, string container, string message)
    {
        var s = WithProject();
        var e = Assert.Throws<CommandException>(() => Run(s, "cde.recordIssue", new JsonObject
        {
            ["revision"] = revision, ["status"] = status, ["container"] = container,
            ["files"] = new JsonArray(new JsonObject { ["name"] = "a.pdf" }),
        }));
        Assert.StartsWith(message, e.Message);
        // A refused command records no issue.
        Assert.Empty(s.Query("cde.issues", [])!.AsArray());
    }

    [Fact]
    public void ARevisionThatDoesNotComeAfterItsSeriesIsRefused()
    {
        var s = WithProject();
        var id = (string)Run(s, "cde.recordIssue", new JsonObject
        {
            ["revision"] = "P02", ["status"] = "S2", ["container"] = "Shared", ["files"] = new JsonArray(new JsonObject { ["name"] = "a.pdf" }),
        })!["id"]!;
        var e = Assert.Throws<CommandException>(() => Run(s, "cde.recordIssue", new JsonObject
        {
            ["of"] = id, ["revision"] = "P01", ["status"] = "S2", ["container"] = "Shared", ["files"] = new JsonArray(new JsonObject { ["name"] = "b.pdf" }),
        }));
        // The message names the revision the series has already reached.
        Assert.Contains("is at P02 already", e.Message);
    }

    [Fact]
    public void TheCheckAsksTheRequiredPropertiesTheSettingsName()
    {
        var s = WithProject();
        // Only the listed properties are asked for, so IsExternal is reported and LoadBearing is
        // not.
        Run(s, "cde.setNaming", new JsonObject { ["requiredProps"] = new JsonArray("IsExternal") });
        Assert.Equal("[\"IsExternal\"]", s.Query("cde.settings", [])!["requiredProps"]!.ToJsonString());

        var ground = Spatial.Storeys(s.Model).First();
        // A 4 × 0.3 × 3 m box for the wall.
        var body = new JsonObject
        {
            ["positions"] = new JsonArray(0, 0, 0, 4, 0, 0, 4, 0.3, 0, 0, 0.3, 0, 0, 0, 3, 4, 0, 3, 4, 0.3, 3, 0, 0.3, 3),
            ["indices"] = new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7),
        };
        var wall = (string)Run(s, "element.createBody", new JsonObject { ["ifcClass"] = "IfcWall", ["storeyId"] = ground.Id, ["body"] = body })!["id"]!;

        var findings = s.Query("cde.check", [])!["findings"]!.AsArray();
        Assert.Contains(findings, f => (string?)f!["rule"] == "psetCommon" && ((string)f["message"]!).Contains("Pset_WallCommon.IsExternal is empty"));
        Assert.DoesNotContain(findings, f => ((string)f!["message"]!).Contains("LoadBearing"));
    }

    [Fact]
    public void RemarksWrittenOnASheetsPdfAreReadOntoTheSheetImportedOnceAndResolved()
    {
        var s = WithProject();
        var sheet = (string)Run(s, "sheet.create", new JsonObject { ["paper"] = "A3", ["name"] = "Plan" })!["id"]!;
        var pdf = PdfWith("Plan", "/Annots [6 0 R]");

        // pdfRemarks only reads; nothing is stored until importRemarks.
        var read = s.Query("cde.pdfRemarks", new JsonObject { ["data"] = Convert.ToBase64String(pdf), ["name"] = "x.pdf", ["sheetId"] = sheet })!;
        var remark = Assert.Single(read["remarks"]!.AsArray())!;
        Assert.Equal("Move this door", (string?)remark["text"]);
        Assert.Equal("Ana", (string?)remark["author"]);
        Assert.Equal("note", (string?)remark["kind"]);
        // 283.46 pt from the left is 100 mm; 737.01 pt up an 841.89 pt page is 37 mm down it.
        Assert.Equal(100, (double)remark["rect"]![0]!, 1);
        Assert.Equal(37, (double)remark["rect"]![1]!, 1);

        var remarks = new JsonArray(remark.DeepClone());
        Assert.Equal(1, (int)Run(s, "cde.importRemarks", new JsonObject { ["remarks"] = remarks })!["added"]!);
        // The same remark imported again is matched and updated, not added.
        Assert.Equal(1, (int)Run(s, "cde.importRemarks", new JsonObject { ["remarks"] = remarks.DeepClone() })!["updated"]!);
        var id = (string)Assert.Single(s.Query("cde.remarks", [])!.AsArray())!["id"]!;
        Run(s, "cde.setRemarkStatus", new JsonObject { ["id"] = id, ["status"] = "resolved" });
        Assert.Equal("resolved", (string?)s.Query("cde.remarks", [])![0]!["status"]);
        // "done" is not an accepted status.
        Assert.Throws<CommandException>(() => Run(s, "cde.setRemarkStatus", new JsonObject { ["id"] = id, ["status"] = "done" }));
        Run(s, "cde.deleteRemarks", new JsonObject { ["id"] = id });
        Assert.Empty(s.Query("cde.remarks", [])!.AsArray());
    }

    [Fact]
    public void AnIdsFileIsKeptReplacedUnderItsPathRefusedTwiceAndItsRemarksReopenedOnARerun()
    {
        var s = WithProject();
        var id = (string)Run(s, "ids.store", new JsonObject { ["file"] = "dir/req.ids", ["xml"] = "<ids/>" })!["id"]!;
        // Stored as "REQ.ids", it gets the first file's id and replaces its XML, so the match
        // ignores the folder and the case.
        Assert.Equal(id, (string?)Run(s, "ids.store", new JsonObject { ["file"] = "REQ.ids", ["xml"] = "<ids a='1'/>" })!["id"]);
        // The same XML under another path is refused.
        Assert.Contains("has this IDS already", Assert.Throws<CommandException>(() =>
            Run(s, "ids.store", new JsonObject { ["file"] = "other.ids", ["xml"] = "<ids a='1'/>" })).Message);
        Run(s, "ids.setRules", new JsonObject { ["blocks"] = false });
        var files = s.Query("ids.files", new JsonObject { ["text"] = true })!;
        Assert.Equal("<ids a='1'/>", (string?)Assert.Single(files["files"]!.AsArray())!["xml"]);
        // setRules changed only "blocks"; "onSubmit" stays true.
        Assert.Equal((false, true), ((bool)files["blocks"]!, (bool)files["onSubmit"]!));

        var remark = new JsonObject { ["guid"] = "0b1c2d3e-4f50-4617-8293-a4b5c6d7e8f9", ["title"] = "Walls lack FireRating" };
        var made = (string)Run(s, "ids.writeRemarks", new JsonObject { ["remarks"] = new JsonArray(remark.DeepClone()) })!["ids"]![0]!;
        Run(s, "remarks.update", new JsonObject { ["id"] = made, ["status"] = "Closed" });
        // Writing the same remark again updates the closed one, and it is listed as open
        // afterwards.
        Assert.Equal(1, (int)Run(s, "ids.writeRemarks", new JsonObject { ["remarks"] = new JsonArray(remark.DeepClone()) })!["updated"]!);
        Assert.True((bool)s.Query("remarks.list", [])!["remarks"]![0]!["open"]!);

        Run(s, "ids.remove", new JsonObject { ["id"] = id });
        Assert.Empty(s.Query("ids.files", [])!["files"]!.AsArray());
    }
}
