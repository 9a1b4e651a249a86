namespace Zensaren.Platform.Documents;

using System.Text.Json.Nodes;
using Zensaren.Drawing.Documents;
using Zensaren.Model;

/// <summary>Turns a filled <c>std.Document</c> into one of the office containers, or onto paper.</summary>
public static class DocumentExport
{
    /// <summary>
    /// Export accepts only these lower-case names; the format is trimmed and lower-cased before the
    /// check.
    /// </summary>
    public static readonly string[] Formats = ["docx", "odt", "pdf"];

    /// <summary>The bytes of a filled document in one format — the classes under <c>Drawing/Documents</c>.</summary>
    public static byte[] Write(FilledDocument doc, string format, IReadOnlyDictionary<string, DocPicture>? pictures) => format switch
    {
        "docx" => DocxWriter.Write(doc, pictures),
        "odt" => OdtWriter.Write(doc, pictures),
        "pdf" => DocumentPdf.Write(doc),
        _ => throw new CommandException("A document is exported as " + string.Join(", ", Formats) + "."),
    };

    public static string FileName(string name, string ext) => FileNames.Of(name, ext, "Document", "_");

    /// <summary>The pictures a drawing view sent along: name → SVG text plus the PNG it rendered (base64).</summary>
    public static Dictionary<string, DocPicture> Pictures(JsonNode? images)
    {
        // Anything other than a JSON object means no pictures, and null is passed on to the
        // writer.
        if (images is not JsonObject o) return null;
        var map = new Dictionary<string, DocPicture>();
        foreach (var (name, node) in o)
        {
            // Entries that are not objects are skipped silently.
            if (node is not JsonObject e) continue;
            byte[] png = null;
            // A data URL prefix up to the first comma is dropped, so "data:image/png;base64,AAAA"
            // and "AAAA" decode alike; an empty or absent png leaves it null.
            if ((string)e["png"] is { Length: > 0 } s)
                try { png = Convert.FromBase64String(s.Contains(',') ? s[(s.IndexOf(',') + 1)..] : s); }
                catch (FormatException) { throw new CommandException("The picture „" + name + "” is not base64."); }
            // A repeated name keeps the last entry.
            map[name] = new DocPicture((string)e["svg"], png);
        }
        return map;
    }

    /// <summary>Writes a filled document in one format; <see cref="Export"/> takes one in place of <see cref="Write"/>.</summary>
    public delegate byte[] Writer(FilledDocument doc, string format, IReadOnlyDictionary<string, DocPicture>? pictures);

    /// <summary>Fills a document from the working set, writes it, and names the file after the document.</summary>
    public static JsonObject Export(IQueryContext q, Entity doc, string format, JsonNode? images, Writer writer = null)
    {
        // Checked before filling so an unknown format fails without doing the fill.
        var f = format?.Trim().ToLowerInvariant();
        if (f == null || Array.IndexOf(Formats, f) < 0)
            throw new CommandException("A document is exported as " + string.Join(", ", Formats) + ".");

        var (filled, missing) = DocumentFill.Fill(q, doc);
        // The pictures go to the writer unchanged; the PDF path in Write does not use them.
        var bytes = (writer ?? Write)(filled, f, Pictures(images));
        return new JsonObject
        {
            ["name"] = FileName(doc.Name, f),
            ["data"] = Convert.ToBase64String(bytes),
            ["missing"] = new JsonArray([.. missing.Select(m => (JsonNode)m)]),
        };
    }
}
