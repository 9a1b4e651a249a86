/*
 * Builds a .docx package in memory as a zip of XML parts. Write first renders every block into the
 * body through Block, which calls Table and Para. Para turns runs into WordprocessingML runs and
 * also fills the header and footer. Pictures found during that pass go onto a shared media list,
 * and each picture's position there gives its relationship id and part name, so the relationships
 * part can only be built after the body. The section properties, styles, header, footer and core
 * properties are then written beside the body into the archive, and its bytes are returned once
 * the archive is closed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Zensaren.Drawing.Documents;

/// <summary>
/// A filled document as a WordprocessingML package (.docx): page size and margins, header and
/// footer with their page fields, headings, paragraphs, lists, tables, pictures, the contents
/// and page breaks, set in the face and sizes of its <see cref="DocLook"/>.
/// </summary>
public static class DocxWriter
{
    /// <summary>
    /// Main WordprocessingML namespace, bound to the w prefix on the document, styles, header and
    /// footer roots.
    /// </summary>
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Serves both as the r prefix for r:id and r:embed and as the base of relationship types such
    /// as R/styles and R/image.
    /// </summary>
    const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of the two .rels parts, the package-level one and the document's own.
    /// </summary>
    const string PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>The .docx bytes; a picture is taken from <paramref name="pictures"/> by the image's key.</summary>
    public static byte[] Write(FilledDocument doc, IReadOnlyDictionary<string, DocPicture>? pictures)
    {
        // look supplies the font name and the point size for each role; page geometry comes
        // straight from doc.Page.
        var look = DocLook.Of(doc.Page);
        // Block appends here as it finds pictures; entry i is later written as
        // media/image{i+1}.png and referenced as rImg{i+1}.
        var media = new List<byte[]>();
        var body = new StringBuilder();
        // The body must be rendered before rels is finished, since the number of image
        // relationships is known only after this pass.
        foreach (var block in doc.Blocks) Block(body, block, doc, look, pictures, media);

        var p = doc.Page;
        // rHeader and rFooter are the ids the sectPr below points to; they are fixed because there
        // is exactly one header and one footer part.
        var rels = new StringBuilder(DocText.XmlHead).Append($"<Relationships xmlns=\"{PkgRel}\">")
            .Append($"<Relationship Id=\"rStyles\" Type=\"{R}/styles\" Target=\"styles.xml\"/>")
            .Append($"<Relationship Id=\"rHeader\" Type=\"{R}/header\" Target=\"header1.xml\"/>")
            .Append($"<Relationship Id=\"rFooter\" Type=\"{R}/footer\" Target=\"footer1.xml\"/>");
        // One image relationship per stored picture; two pictures add rImg1 and rImg2, matching
        // the r:embed values Block wrote in order.
        for (var i = 1; i <= media.Count; i++)
            rels.Append($"<Relationship Id=\"rImg{i}\" Type=\"{R}/image\" Target=\"media/image{i}.png\"/>");

        // The section properties close the body: header and footer references, page size in twips,
        // landscape only when width exceeds height (a square page stays portrait), margins, and
        // header and footer distances, both taken from DocLook.HeaderTop.
        var document = $"{DocText.XmlHead}<w:document xmlns:w=\"{W}\" xmlns:r=\"{R}\" {DrawingNs}><w:body>{body}"
            + "<w:sectPr><w:headerReference w:type=\"default\" r:id=\"rHeader\"/><w:footerReference w:type=\"default\" r:id=\"rFooter\"/>"
            + $"<w:pgSz w:w=\"{DocText.Twips(p.W)}\" w:h=\"{DocText.Twips(p.H)}\"{(p.W > p.H ? " w:orient=\"landscape\"" : "")}/>"
            + $"<w:pgMar w:top=\"{DocText.Twips(p.Top)}\" w:right=\"{DocText.Twips(p.Right)}\" w:bottom=\"{DocText.Twips(p.Bottom)}\" w:left=\"{DocText.Twips(p.Left)}\""
            + $" w:header=\"{DocText.Twips(DocLook.HeaderTop(p))}\" w:footer=\"{DocText.Twips(DocLook.HeaderTop(p))}\" w:gutter=\"0\"/></w:sectPr></w:body></w:document>";

        // leaveOpen true keeps ms usable after the archive is disposed; the inner using must end
        // before ToArray, because the archive's central directory is written on dispose.
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // Content types: rels, xml and png by extension, and the main, styles, header, footer
            // and core-properties parts by name; any new part kind needs an entry here.
            DocText.Put(zip, "[Content_Types].xml", DocText.XmlHead
                + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/>"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                + "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>"
                + "<Override PartName=\"/word/header1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.header+xml\"/>"
                + "<Override PartName=\"/word/footer1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.footer+xml\"/>"
                + "<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/></Types>");
            DocText.Put(zip, "_rels/.rels", DocText.XmlHead + $"<Relationships xmlns=\"{PkgRel}\">"
                + $"<Relationship Id=\"rId1\" Type=\"{R}/officeDocument\" Target=\"word/document.xml\"/>"
                + "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/></Relationships>");
            // Title, author, subject and language pass through DocText.Xml so markup characters in
            // them cannot break the part.
            DocText.Put(zip, "docProps/core.xml", DocText.XmlHead
                + "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">"
                + $"<dc:title>{DocText.Xml(doc.Title)}</dc:title><dc:creator>{DocText.Xml(doc.Meta.Author)}</dc:creator>"
                + $"<dc:subject>{DocText.Xml(doc.Meta.Subject)}</dc:subject><dc:language>{DocText.Xml(doc.Meta.Lang)}</dc:language></cp:coreProperties>");
            DocText.Put(zip, "word/document.xml", document);
            DocText.Put(zip, "word/_rels/document.xml.rels", rels.Append("</Relationships>").ToString());
            // Document defaults: the look's font for ASCII, high-ANSI and complex-script text, the
            // body size in half-points, the document language, and 120 twips (6 pt) after each
            // paragraph unless a paragraph sets its own spacing.
            DocText.Put(zip, "word/styles.xml", DocText.XmlHead + $"<w:styles xmlns:w=\"{W}\"><w:docDefaults><w:rPrDefault><w:rPr>"
                + $"<w:rFonts w:ascii=\"{DocText.Xml(look.Font)}\" w:hAnsi=\"{DocText.Xml(look.Font)}\" w:cs=\"{DocText.Xml(look.Font)}\"/>"
                + $"<w:sz w:val=\"{Half(look.Body)}\"/><w:lang w:val=\"{DocText.Xml(doc.Meta.Lang)}\"/></w:rPr></w:rPrDefault>"
                + "<w:pPrDefault><w:pPr><w:spacing w:after=\"120\"/></w:pPr></w:pPrDefault></w:docDefaults></w:styles>");
            // Header and footer are each a single paragraph at the header size; a null run list
            // still gives an empty paragraph, and page fields become PAGE or NUMPAGES through
            // Para.
            DocText.Put(zip, "word/header1.xml", $"{DocText.XmlHead}<w:hdr xmlns:w=\"{W}\">{Para(p.Header ?? [], look.Header)}</w:hdr>");
            DocText.Put(zip, "word/footer1.xml", $"{DocText.XmlHead}<w:ftr xmlns:w=\"{W}\">{Para(p.Footer ?? [], look.Header)}</w:ftr>");
            // PNG data is compressed already.
            for (var i = 0; i < media.Count; i++) DocText.Put(zip, $"word/media/image{i + 1}.png", media[i], store: true);
        }
        // Runs only after the archive block has closed, so the bytes include the finished zip
        // directory.
        return ms.ToArray();
    }

    /// <summary>
    /// Declared on the document root because the inline pictures in the body use the wp, a and pic
    /// prefixes.
    /// </summary>
    const string DrawingNs = "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" "
        + "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"";

    /// <summary>
    /// Appends the markup of one block to b; only image blocks add to media, so the order of calls
    /// fixes the image numbers.
    /// </summary>
    static void Block(StringBuilder b, DocBlock block, FilledDocument doc, DocLook look,
        IReadOnlyDictionary<string, DocPicture>? pictures, List<byte[]> media)
    {
        switch (block)
        {
            case DocHeading h:
                // The colour is written as bare hex without '#': '#336699' becomes '336699'; a
                // null or empty colour leaves the runs uncoloured.
                var color = look.HeadingColor is { Length: > 0 } c ? c.TrimStart('#') : null;
                // keepNext keeps the heading on the page of the next paragraph. outlineLvl is
                // zero-based and clamped: level 1 gives 0, level 0 gives 0, level 12 gives 8,
                // while the size lookup uses the unclamped level.
                b.Append(Para(h.Runs, look.Heading(h.Level), $"<w:keepNext/><w:spacing w:before=\"240\"/><w:outlineLvl w:val=\"{Math.Clamp(h.Level, 1, 9) - 1}\"/>",
                    bold: true, color: color));
                break;
            case DocParagraph p:
                // Any style other than caption or note, null included, falls back to body size; a
                // note is grey and a caption italic.
                b.Append(p.Style switch
                {
                    "caption" => Para(p.Runs, look.Caption, italic: true),
                    "note" => Para(p.Runs, look.Note, color: "808080"),
                    _ => Para(p.Runs, look.Body),
                });
                break;
            case DocList l:
                // Items are ordinary paragraphs with the marker typed as text plus a tab; left 360
                // with hanging 360 twips puts the marker at the margin and wraps text under the
                // text start. The third item of an ordered list begins '3.\t'.
                for (var i = 0; i < l.Items.Count; i++)
                    b.Append(Para([new DocRun(l.Ordered ? $"{i + 1}.\t" : "•\t"), .. l.Items[i]], look.Body,
                        "<w:ind w:left=\"360\" w:hanging=\"360\"/>"));
                break;
            case DocTable t:
                Table(b, t, doc, look);
                break;
            case DocImage im:
                // Only a picture with non-empty PNG bytes is embedded; a null dictionary, an
                // unknown key or empty bytes writes no drawing, but the caption below is still
                // written.
                if (pictures?.GetValueOrDefault(im.Key) is { Png.Length: > 0 } pic)
                {
                    media.Add(pic.Png);
                    // Fit gives a size within the text width, and the EMU values are used for both
                    // the inline extent and the picture transform.
                    var (w, h) = DocText.Fit(im, doc.Page.TextWidth);
                    var (cx, cy) = (DocText.Emu(w), DocText.Emu(h));
                    // After Add, n is this picture's one-based number, so docPr id, rImg{n} and
                    // image{n}.png agree with what Write emits.
                    var n = media.Count;
                    b.Append("<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr><w:r><w:drawing>")
                        .Append($"<wp:inline><wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"{n}\" name=\"Picture {n}\"/>")
                        .Append("<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>")
                        .Append($"<pic:nvPicPr><pic:cNvPr id=\"{n}\" name=\"image{n}.png\"/><pic:cNvPicPr/></pic:nvPicPr>")
                        .Append($"<pic:blipFill><a:blip r:embed=\"rImg{n}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>")
                        .Append($"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>")
                        .Append("</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>");
                }
                if (im.Caption is { Length: > 0 } cap) b.Append(Para([new DocRun(cap)], look.Caption, "<w:jc w:val=\"center\"/>", italic: true));
                break;
            case DocToc toc:
                // The contents title is set at heading-1 size but carries no outlineLvl, so it is
                // not itself an outline heading.
                b.Append(Para([new DocRun(toc.Title)], look.Heading(1), bold: true));
                // Each entry is the heading's runs, a tab and its page number in invariant digits;
                // the right tab at the text width with a dot leader pushes the number to the right
                // edge, and headings below level 1 are indented 360 twips.
                foreach (var (heading, page) in DocText.Contents(doc))
                    b.Append(Para([.. heading.Runs, new DocRun("\t" + page.ToString(CultureInfo.InvariantCulture))], look.Body,
                        $"<w:tabs><w:tab w:val=\"right\" w:leader=\"dot\" w:pos=\"{DocText.Twips(doc.Page.TextWidth)}\"/></w:tabs>"
                        + (heading.Level > 1 ? "<w:ind w:left=\"360\"/>" : "")));
                break;
            case DocPageBreak:
                // A page break is written as its own paragraph holding only the break.
                b.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
                break;
        }
    }

    /// <summary>
    /// Writes a table whose column widths come from DocText.ColumnWidths; the same widths, in
    /// twips, set both the grid and each cell.
    /// </summary>
    static void Table(StringBuilder b, DocTable t, FilledDocument doc, DocLook look)
    {
        var widths = DocText.ColumnWidths(t, doc.Page.TextWidth, 3, look.Mm, look.Table);
        // With no columns nothing is written, not even the title.
        if (widths.Length == 0) return;
        // The title is a bold body paragraph kept with the table that follows it.
        if (t.Title is { Length: > 0 } title) b.Append(Para([new DocRun(title)], look.Body, "<w:keepNext/>", bold: true));
        // Plain tables get nil borders on every edge and inner line; the others get thin grey
        // single lines of size 4, in eighths of a point.
        var border = t.Plain ? "nil" : "single";
        // Auto table width leaves the total to the grid columns.
        b.Append("<w:tbl><w:tblPr><w:tblW w:w=\"0\" w:type=\"auto\"/><w:tblBorders>")
            .Append(string.Concat(new[] { "top", "left", "bottom", "right", "insideH", "insideV" }
                .Select(e => $"<w:{e} w:val=\"{border}\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/>")))
            .Append("</w:tblBorders></w:tblPr><w:tblGrid>")
            .Append(string.Concat(widths.Select(w => $"<w:gridCol w:w=\"{DocText.Twips(w)}\"/>"))).Append("</w:tblGrid>");
        // A plain table drops its header row. Otherwise each header string becomes a cell with one
        // run, bold and marked tblHeader so it repeats on each page the table spans.
        if (!t.Plain && t.Header.Count > 0)
            Row(b, t.Header.Select(h => (IReadOnlyList<DocRun>)[new DocRun(h)]).ToList(), true, true);
        // With TotalRow only the last row is bold; with no rows the loop writes nothing.
        for (var r = 0; r < t.Rows.Count; r++) Row(b, t.Rows[r], false, t.TotalRow && r == t.Rows.Count - 1);
        // The table is followed by an empty paragraph, so the next block starts outside it.
        b.Append("</w:tbl><w:p/>");

        // Local so it can use widths, look and t; cells past widths.Length are dropped and missing
        // ones written as empty paragraphs.
        void Row(StringBuilder s, IReadOnlyList<IReadOnlyList<DocRun>> cells, bool header, bool bold)
        {
            s.Append(header ? "<w:tr><w:trPr><w:tblHeader/></w:trPr>" : "<w:tr>");
            // Cell paragraphs set spacing after to zero over the 120-twip default; columns listed
            // in t.Numeric are right-aligned.
            for (var c = 0; c < widths.Length; c++)
                s.Append($"<w:tc><w:tcPr><w:tcW w:w=\"{DocText.Twips(widths[c])}\" w:type=\"dxa\"/></w:tcPr>")
                    .Append(Para(c < cells.Count ? cells[c] : [], look.Table,
                        "<w:spacing w:after=\"0\"/>" + (t.Numeric.Contains(c) ? "<w:jc w:val=\"right\"/>" : ""), bold)).Append("</w:tc>");
            s.Append("</w:tr>");
        }
    }

    /// <summary>One paragraph of runs at a size; a page or pages field becomes the word processor's own field.</summary>
    static string Para(IReadOnlyList<DocRun> runs, double pt, string pPr = "", bool bold = false, bool italic = false, string? color = null)
    {
        // The call's bold, italic and colour apply to every run, and a run's own Bold or Italic
        // only adds to them; all runs share the size pt.
        var b = new StringBuilder("<w:p>");
        if (pPr.Length > 0) b.Append("<w:pPr>").Append(pPr).Append("</w:pPr>");
        foreach (var r in runs)
        {
            var rPr = $"<w:rPr>{(bold || r.Bold ? "<w:b/>" : "")}{(italic || r.Italic ? "<w:i/>" : "")}"
                + $"{(color is null ? "" : $"<w:color w:val=\"{DocText.Xml(color)}\"/>")}<w:sz w:val=\"{Half(pt)}\"/></w:rPr>";
            // A page or pages field not marked Missing becomes a simple field showing 1 until the
            // word processor updates it; a Missing field falls through to plain text from
            // DocText.Of.
            if (!r.Missing && r.Field is "page" or "pages")
            {
                b.Append($"<w:fldSimple w:instr=\"{(r.Field == "page" ? "PAGE" : "NUMPAGES")}\"><w:r>{rPr}<w:t>1</w:t></w:r></w:fldSimple>");
                continue;
            }
            var text = DocText.Of(r);
            // A run with no text produces no element at all.
            if (text.Length == 0) continue;
            // Tabs and line ends are their own elements in a run.
            var parts = text.Replace("\r\n", "\n").Split('\n');
            b.Append("<w:r>").Append(rPr);
            for (var i = 0; i < parts.Length; i++)
            {
                // Example: 'a\tb\nc' gives t(a), tab, t(b), br, t(c); an empty piece writes no
                // w:t, and xml:space preserve keeps leading and trailing spaces.
                if (i > 0) b.Append("<w:br/>");
                var tabs = parts[i].Split('\t');
                for (var j = 0; j < tabs.Length; j++)
                {
                    if (j > 0) b.Append("<w:tab/>");
                    if (tabs[j].Length > 0) b.Append("<w:t xml:space=\"preserve\">").Append(DocText.Xml(tabs[j])).Append("</w:t>");
                }
            }
            b.Append("</w:r>");
        }
        return b.Append("</w:p>").ToString();
    }

    /// <summary>Points in half-points, the unit of a run's size.</summary>
    static int Half(double pt) => (int)Math.Round(pt * 2);
}
