/*
 * Builds an .odt package in memory. Write walks the blocks once, putting content markup into body
 * and, for each table, its generated table and column styles into auto. Pictures go into media,
 * and a picture's one-based position names both its frame and its Pictures part. Named paragraph
 * and text styles, the page layout, the header and the footer are then built into styles.xml, and
 * the style names the body, Row and Spans use must match these. The archive is closed before its
 * bytes are returned.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Zensaren.Drawing.Documents;

/// <summary>
/// A filled document as an OpenDocument text (.odt): the page layout with header and footer,
/// headings, paragraphs, lists, tables, pictures, the contents and page breaks, set in the face
/// and sizes of its <see cref="DocLook"/>.
/// </summary>
public static class OdtWriter
{
    /// <summary>
    /// Shared by the content, styles and meta roots; office:version 1.3 matches the manifest
    /// version.
    /// </summary>
    const string Ns = "xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\" "
        + "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" "
        + "xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\" xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\" "
        + "xmlns:xlink=\"http://www.w3.org/1999/xlink\" xmlns:svg=\"urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0\" "
        + "xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:meta=\"urn:oasis:names:tc:opendocument:xmlns:meta:1.0\" office:version=\"1.3\"";

    /// <summary>The .odt bytes; a picture is taken from <paramref name="pictures"/> by the image's key.</summary>
    public static byte[] Write(FilledDocument doc, IReadOnlyDictionary<string, DocPicture>? pictures)
    {
        var look = DocLook.Of(doc.Page);
        var p = doc.Page;
        var media = new List<byte[]>();
        // Automatic styles for content.xml: one table style and one style per column for each
        // written table.
        var auto = new StringBuilder();
        var body = new StringBuilder();
        // Gives tables the names Table1, Table2 and so on; a table skipped for lack of columns
        // uses no number.
        var tables = 0;
        foreach (var block in doc.Blocks)
        {
            switch (block)
            {
                case DocHeading h:
                    // Only three heading styles exist, so level 5 uses H3 while keeping outline
                    // level 5; level 0 or below gives H1 and outline level 1.
                    body.Append($"<text:h text:style-name=\"H{Math.Clamp(h.Level, 1, 3)}\" text:outline-level=\"{Math.Max(1, h.Level)}\">{Spans(h.Runs)}</text:h>");
                    break;
                case DocParagraph para:
                    // Any style other than caption or note, null included, maps to Body.
                    body.Append($"<text:p text:style-name=\"{para.Style switch { "caption" => "Caption", "note" => "Note", _ => "Body" }}\">{Spans(para.Runs)}</text:p>");
                    break;
                case DocList l:
                    // No list style is used, so the marker is typed into the text with a space and
                    // numbering follows the item index: item 2 of an ordered list starts '2. '.
                    body.Append("<text:list>");
                    for (var i = 0; i < l.Items.Count; i++)
                        body.Append($"<text:list-item><text:p text:style-name=\"Body\">{X(l.Ordered ? $"{i + 1}. " : "• ")}{Spans(l.Items[i])}</text:p></text:list-item>");
                    body.Append("</text:list>");
                    break;
                case DocTable t:
                    // Widths are written below through Mm, which only appends the unit, so column
                    // widths, text width and page values are treated as millimetres here.
                    var widths = DocText.ColumnWidths(t, p.TextWidth, 3, look.Mm, look.Table);
                    if (widths.Length == 0) break;
                    var name = $"Table{++tables}";
                    // The table's width is the sum of its column widths; the column styles are
                    // named Table{n}.C0, Table{n}.C1 and so on.
                    auto.Append($"<style:style style:name=\"{name}\" style:family=\"table\"><style:table-properties style:width=\"{Mm(widths.Sum())}\" table:align=\"left\"/></style:style>");
                    for (var c = 0; c < widths.Length; c++)
                        auto.Append($"<style:style style:name=\"{name}.C{c}\" style:family=\"table-column\"><style:table-column-properties style:column-width=\"{Mm(widths[c])}\"/></style:style>");
                    // The title uses the bold Title style, which keeps it on the page of the
                    // table.
                    if (t.Title is { Length: > 0 } title) body.Append($"<text:p text:style-name=\"Title\">{X(title)}</text:p>");
                    body.Append($"<table:table table:name=\"{name}\" table:style-name=\"{name}\">");
                    for (var c = 0; c < widths.Length; c++) body.Append($"<table:table-column table:style-name=\"{name}.C{c}\"/>");
                    // A plain table drops its header row; otherwise each header string becomes a
                    // bold cell inside table-header-rows.
                    if (!t.Plain && t.Header.Count > 0)
                        body.Append("<table:table-header-rows>")
                            .Append(Row(t, t.Header.Select(h => (IReadOnlyList<DocRun>)[new DocRun(h)]).ToList(), widths.Length, true))
                            .Append("</table:table-header-rows>");
                    // With TotalRow only the last row is bold.
                    for (var r = 0; r < t.Rows.Count; r++) body.Append(Row(t, t.Rows[r], widths.Length, t.TotalRow && r == t.Rows.Count - 1));
                    body.Append("</table:table>");
                    break;
                case DocImage im:
                    // Only non-empty PNG bytes are embedded; a null dictionary, unknown key or
                    // empty bytes gives no frame, yet the caption is still written.
                    if (pictures?.GetValueOrDefault(im.Key) is { Png.Length: > 0 } pic)
                    {
                        media.Add(pic.Png);
                        var (w, hh) = DocText.Fit(im, p.TextWidth);
                        // media.Count after Add is this picture's one-based number, tying
                        // Picture{n} to Pictures/image{n}.png in the manifest and archive; as-char
                        // anchoring keeps the frame inline in the centred paragraph.
                        body.Append($"<text:p text:style-name=\"Center\"><draw:frame draw:name=\"Picture{media.Count}\" text:anchor-type=\"as-char\" svg:width=\"{Mm(w)}\" svg:height=\"{Mm(hh)}\">")
                            .Append($"<draw:image xlink:href=\"Pictures/image{media.Count}.png\" xlink:type=\"simple\" xlink:show=\"embed\" xlink:actuate=\"onLoad\"/></draw:frame></text:p>");
                    }
                    if (im.Caption is { Length: > 0 } cap) body.Append($"<text:p text:style-name=\"Caption\">{X(cap)}</text:p>");
                    break;
                case DocToc toc:
                    // The contents title uses the H1 style on a text:p rather than text:h, so it
                    // has no outline level.
                    body.Append($"<text:p text:style-name=\"H1\">{X(toc.Title)}</text:p>");
                    foreach (var (heading, page) in DocText.Contents(doc))
                        body.Append($"<text:p text:style-name=\"{(heading.Level > 1 ? "Toc2" : "Toc1")}\">{Spans(heading.Runs)}<text:tab/>{page.ToString(CultureInfo.InvariantCulture)}</text:p>");
                    break;
                case DocPageBreak:
                    // An empty paragraph whose Break style starts a new page before it.
                    body.Append("<text:p text:style-name=\"Break\"/>");
                    break;
            }
        }

        // Escaped once and reused in the font-face declaration and in every paragraph style.
        var font = X(look.Font);
        // Builds one paragraph style: para goes into the paragraph properties, more into the text
        // properties, and bottom sets the space after (2.5mm unless given, 0mm for cells).
        string Text(string name, double pt, string more = "", string para = "", string bottom = "2.5mm") =>
            $"<style:style style:name=\"{name}\" style:family=\"paragraph\"><style:paragraph-properties fo:margin-bottom=\"{bottom}\"{para}/>"
            + $"<style:text-properties style:font-name=\"{font}\" fo:font-family=\"{font}\" fo:font-size=\"{Pt(pt)}\"{more}/></style:style>";
        // Unlike the .docx path, the colour needs a leading '#': '336699' becomes '#336699',
        // '#336699' stays as is, and an empty colour adds nothing.
        var headingInk = look.HeadingColor is { Length: > 0 } hc ? $" fo:color=\"{X(hc.StartsWith('#') ? hc : "#" + hc)}\"" : "";
        // Right-aligned dotted tab stop at the text width, shared by both contents styles.
        var tab = $"<style:tab-stops><style:tab-stop style:position=\"{Mm(p.TextWidth)}\" style:type=\"right\" style:leader-style=\"dotted\" style:leader-text=\".\"/></style:tab-stops>";
        // The page's top and bottom margins are the header distance, and the gap under the header
        // is Top minus twice that distance, never below zero. With Top 25 and HeaderTop 10 the
        // edge margin is 10mm and the gap 5mm; with Top 15 the gap is 0mm. The footer follows the
        // same rule with Bottom.
        var styles = $"{DocText.XmlHead}<office:document-styles {Ns}><office:font-face-decls><style:font-face style:name=\"{font}\" svg:font-family=\"{font}\"/></office:font-face-decls><office:styles>"
            + Text("Body", look.Body) + Text("Caption", look.Caption, " fo:font-style=\"italic\"")
            + Text("Note", look.Note, " fo:color=\"#808080\"") + Text("Title", look.Body, " fo:font-weight=\"bold\"", " fo:keep-with-next=\"always\"")
            + Text("Center", look.Body, "", " fo:text-align=\"center\"") + Text("Header", look.Header)
            + Text("Cell", look.Table, "", "", "0mm") + Text("CellNum", look.Table, "", " fo:text-align=\"end\"", "0mm")
            + Text("Break", look.Body, "", " fo:break-before=\"page\"")
            + string.Concat(Enumerable.Range(1, 3).Select(l => Text($"H{l}", look.Heading(l), " fo:font-weight=\"bold\"" + headingInk, " fo:margin-top=\"4mm\" fo:keep-with-next=\"always\"")))
            + $"<style:style style:name=\"Toc1\" style:family=\"paragraph\" style:parent-style-name=\"Body\"><style:paragraph-properties>{tab}</style:paragraph-properties></style:style>"
            + $"<style:style style:name=\"Toc2\" style:family=\"paragraph\" style:parent-style-name=\"Body\"><style:paragraph-properties fo:margin-left=\"6mm\">{tab}</style:paragraph-properties></style:style>"
            + "<style:style style:name=\"B\" style:family=\"text\"><style:text-properties fo:font-weight=\"bold\"/></style:style>"
            + "<style:style style:name=\"I\" style:family=\"text\"><style:text-properties fo:font-style=\"italic\"/></style:style>"
            + "<style:style style:name=\"BI\" style:family=\"text\"><style:text-properties fo:font-weight=\"bold\" fo:font-style=\"italic\"/></style:style>"
            + "</office:styles><office:automatic-styles><style:page-layout style:name=\"Page\">"
            + $"<style:page-layout-properties fo:page-width=\"{Mm(p.W)}\" fo:page-height=\"{Mm(p.H)}\" style:print-orientation=\"{(p.W > p.H ? "landscape" : "portrait")}\""
            + $" fo:margin-top=\"{Mm(DocLook.HeaderTop(p))}\" fo:margin-bottom=\"{Mm(DocLook.HeaderTop(p))}\" fo:margin-left=\"{Mm(p.Left)}\" fo:margin-right=\"{Mm(p.Right)}\"/>"
            + $"<style:header-style><style:header-footer-properties fo:min-height=\"0mm\" fo:margin-bottom=\"{Mm(Math.Max(0, p.Top - 2 * DocLook.HeaderTop(p)))}\"/></style:header-style>"
            + $"<style:footer-style><style:header-footer-properties fo:min-height=\"0mm\" fo:margin-top=\"{Mm(Math.Max(0, p.Bottom - 2 * DocLook.HeaderTop(p)))}\"/></style:footer-style>"
            + "</style:page-layout></office:automatic-styles><office:master-styles><style:master-page style:name=\"Standard\" style:page-layout-name=\"Page\">"
            + $"<style:header><text:p text:style-name=\"Header\">{Spans(p.Header ?? [])}</text:p></style:header>"
            + $"<style:footer><text:p text:style-name=\"Header\">{Spans(p.Footer ?? [])}</text:p></style:footer>"
            + "</style:master-page></office:master-styles></office:document-styles>";
        // content.xml carries the per-table automatic styles gathered in auto and the body text.
        var content = $"{DocText.XmlHead}<office:document-content {Ns}><office:automatic-styles>{auto}</office:automatic-styles>"
            + $"<office:body><office:text>{body}</office:text></office:body></office:document-content>";
        var meta = $"{DocText.XmlHead}<office:document-meta {Ns}><office:meta><dc:title>{X(doc.Title)}</dc:title>"
            + $"<meta:initial-creator>{X(doc.Meta.Author)}</meta:initial-creator><dc:subject>{X(doc.Meta.Subject)}</dc:subject>"
            + $"<dc:language>{X(doc.Meta.Lang)}</dc:language></office:meta></office:document-meta>";
        // The manifest lists the package's own media type, the three XML parts and each picture
        // part.
        var manifest = new StringBuilder(DocText.XmlHead)
            .Append("<manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.3\">")
            .Append("<manifest:file-entry manifest:full-path=\"/\" manifest:media-type=\"application/vnd.oasis.opendocument.text\"/>");
        foreach (var part in new[] { "content.xml", "styles.xml", "meta.xml" })
            manifest.Append($"<manifest:file-entry manifest:full-path=\"{part}\" manifest:media-type=\"text/xml\"/>");
        for (var i = 1; i <= media.Count; i++)
            manifest.Append($"<manifest:file-entry manifest:full-path=\"Pictures/image{i}.png\" manifest:media-type=\"image/png\"/>");

        using var ms = new MemoryStream();
        // leaveOpen true keeps ms open after the archive is disposed; disposing writes the zip
        // directory, so it must happen before ToArray.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // The mimetype comes first and uncompressed, so the format can be told from its first bytes.
            DocText.Put(zip, "mimetype", Encoding.ASCII.GetBytes("application/vnd.oasis.opendocument.text"), store: true);
            DocText.Put(zip, "META-INF/manifest.xml", manifest.Append("</manifest:manifest>").ToString());
            DocText.Put(zip, "content.xml", content);
            DocText.Put(zip, "styles.xml", styles);
            DocText.Put(zip, "meta.xml", meta);
            // PNG data is stored uncompressed, as it is already compressed.
            for (var i = 0; i < media.Count; i++) DocText.Put(zip, $"Pictures/image{i + 1}.png", media[i], store: true);
        }
        return ms.ToArray();
    }

    /// <summary>One table row; a missing cell is written empty, numeric columns set to the right.</summary>
    static string Row(DocTable t, IReadOnlyList<IReadOnlyList<DocRun>> cells, int n, bool bold)
    {
        // Writes exactly n cells: cells past n are dropped and missing ones left empty.
        var b = new StringBuilder("<table:table-row>");
        for (var c = 0; c < n; c++)
        {
            var runs = c < cells.Count ? cells[c] : [];
            // For a header or total row, each run is copied with Bold set, so Spans wraps it in B
            // or BI; the caller's runs are left unchanged.
            if (bold) runs = [.. runs.Select(r => r with { Bold = true })];
            // Each cell is a string value; columns listed in t.Numeric use CellNum, which is
            // end-aligned.
            b.Append($"<table:table-cell office:value-type=\"string\"><text:p text:style-name=\"{(t.Numeric.Contains(c) ? "CellNum" : "Cell")}\">{Spans(runs)}</text:p></table:table-cell>");
        }
        return b.Append("</table:table-row>").ToString();
    }

    /// <summary>Runs as text spans; page and pages fields become the word processor's own fields.</summary>
    static string Spans(IReadOnlyList<DocRun> runs)
    {
        var b = new StringBuilder();
        foreach (var r in runs)
        {
            string text;
            // A page or pages field not marked Missing shows 1 until the word processor updates
            // it; a Missing field falls through to escaped plain text.
            if (!r.Missing && r.Field == "page") text = "<text:page-number text:select-page=\"current\">1</text:page-number>";
            else if (!r.Missing && r.Field == "pages") text = "<text:page-count>1</text:page-count>";
            else text = X(DocText.Of(r)).Replace("\t", "<text:tab/>").Replace("\r\n", "\n").Replace("\n", "<text:line-break/>");
            // A run with no text adds nothing, not even an empty span.
            if (text.Length == 0) continue;
            var style = r.Bold && r.Italic ? "BI" : r.Bold ? "B" : r.Italic ? "I" : null;
            b.Append(style is null ? text : $"<text:span text:style-name=\"{style}\">{text}</text:span>");
        }
        return b.ToString();
    }

    static string X(string? s) => DocText.Xml(s);

    /// <summary>
    /// Up to three decimals in invariant culture, so the separator is always '.': 12.34567 gives
    /// '12.346mm' and 10 gives '10mm'.
    /// </summary>
    static string Mm(double mm) => mm.ToString("0.###", CultureInfo.InvariantCulture) + "mm";

    /// <summary>
    /// Up to two decimals in invariant culture: 10.5 gives '10.5pt' and 10.666 gives '10.67pt'.
    /// </summary>
    static string Pt(double pt) => pt.ToString("0.##", CultureInfo.InvariantCulture) + "pt";
}
