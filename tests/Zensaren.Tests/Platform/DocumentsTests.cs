/*
 * Checks documents built from a JSON template of blocks. document.create stores a document and
 * returns its id, and document.export returns the file as base64 under "data" for docx, odt or
 * pdf. The docx and odt zips are opened and their XML parts are checked for bold text, escaping,
 * page breaks, contents entries with page numbers, and footer page fields.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class DocumentsTests
{
    /// <summary>
    /// The template has a footer with a page placeholder and a contents block. It also has a
    /// paragraph with a bold run and an ampersand, an ordered list, and a page break followed by a
    /// level-2 heading, so the contents have an entry on page 2. The string is not interpolated, so
    /// the doubled braces reach the template as written.
    /// </summary>
    static readonly string Template = """
        {"id":"memo","title":"Memo","page":{"footer":"Page {{page}}"},"blocks":[
          {"kind":"heading","level":1,"text":"Description"},{"kind":"toc"},
          {"kind":"paragraph","text":"**Bold** & plain"},{"kind":"list","ordered":true,"items":["one","two"]},
          {"kind":"pageBreak"},{"kind":"heading","level":2,"text":"Second"}]}
        """;

    /// <summary>
    /// Any export that returns no "data" string fails here with an exception.
    /// </summary>
    static byte[] Export(Session s, string id, string format) =>
        Convert.FromBase64String((string)s.Query("document.export", new() { ["id"] = id, ["format"] = format })!["data"]!);

    /// <summary>
    /// Reads one named entry from the zip. A missing entry fails on the null-forgiving GetEntry,
    /// and XML that is not well formed makes XDocument.Parse throw.
    /// </summary>
    static string Part(byte[] zip, string name)
    {
        using var z = new ZipArchive(new MemoryStream(zip));
        using var r = new StreamReader(z.GetEntry(name)!.Open());
        var text = r.ReadToEnd();
        System.Xml.Linq.XDocument.Parse(text);   // every part is well-formed XML
        return text;
    }

    [Fact]
    public void ADocumentFromATemplateExportsAsWordOpenDocumentAndPdf()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        var id = (string)SheetsTests.Run(s, "document.create", new() { ["name"] = "Memo", ["template"] = JsonNode.Parse(Template) })["id"]!;
        Assert.Equal("Memo", (string?)s.Query("document.list", [])![0]!["name"]);

        var docx = Export(s, id, "docx");
        var body = Part(docx, "word/document.xml");
        // "<w:b/>" comes from the bold run, and the ampersand must arrive escaped as "&amp;".
        Assert.Contains("<w:b/>", body);
        Assert.Contains("&amp; plain", body);
        Assert.Contains("w:type=\"page\"", body);
        // The contents list the second heading on the page after the break.
        Assert.Matches("Second</w:t></w:r><w:r>.*<w:tab/><w:t[^>]*>2<", body);
        Assert.Contains("PAGE", Part(docx, "word/footer1.xml"));

        var odt = Export(s, id, "odt");
        // ODF requires mimetype to be the first zip entry, stored uncompressed. After its 30-byte
        // local header come the 8-byte name "mimetype" and the 39-byte media type, which makes 47
        // bytes.
        Assert.Equal("mimetypeapplication/vnd.oasis.opendocument.text", Encoding.ASCII.GetString(odt, 30, 47));
        Assert.Contains("<text:h text:style-name=\"H2\" text:outline-level=\"2\">Second</text:h>", Part(odt, "content.xml"));
        Assert.Contains("<text:page-number", Part(odt, "styles.xml"));

        // Every PDF file begins with the "%PDF" header.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(Export(s, id, "pdf"), 0, 4));
    }

    [Fact]
    public void ADocumentNeedsATemplateAndAKnownFormat()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        // A document without a template is refused, and so is a template with an unknown block
        // kind. A missing name is allowed, as the next call shows, and an unknown export format is
        // refused.
        Assert.Throws<CommandException>(() => SheetsTests.Run(s, "document.create", new() { ["name"] = "Memo" }));
        Assert.Throws<CommandException>(() => SheetsTests.Run(s, "document.create", new() { ["template"] = JsonNode.Parse("""{"id":"x","blocks":[{"kind":"poem"}]}""") }));
        var id = (string)SheetsTests.Run(s, "document.create", new() { ["template"] = JsonNode.Parse(Template) })["id"]!;
        Assert.Throws<CommandException>(() => s.Query("document.export", new() { ["id"] = id, ["format"] = "rtf" }));
    }
}
