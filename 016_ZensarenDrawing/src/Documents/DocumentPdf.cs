using System.Linq;
using Zensaren.Drawing.Export;

namespace Zensaren.Drawing.Documents;

/// <summary>
/// The document written as a PDF — the laid-out sheet, drawn.  It is laid out twice: the second pass
/// knows the pages the headings fell on and how many pages there are.
/// </summary>
public static class DocumentPdf
{
    /// <summary>A PDF, with an outline of the headings of levels 1 to 3.</summary>
    public static byte[] Write(FilledDocument doc)
    {
        // The first pass has no heading pages or page count, so page and contents fields may set
        // to different widths; the second pass supplies them.
        var first = new DocumentLayout(doc).Run();
        var laid  = new DocumentLayout(doc, first.Headings.Select(placed => placed.Page).ToList(), first.Pages.Count).Run();
        var outlines = laid.Headings.Where(h => h.Heading.Level <= 3)
            .Select(h => new PdfOutline(DocText.Plain(h.Heading.Runs), h.Page - 1, Math.Max(0, h.Y - 2), h.Heading.Level)).ToList();
        var info = new PdfInfo(doc.Title, doc.Meta.Author, doc.Meta.Subject, outlines);
        var logo = DocLook.Of(doc.Page).Logo;
        // Only the image id "doc-logo" resolves, and only when the document has a logo.
        return PdfWriter.Write(laid.Pages, logo == null ? null : id => id == "doc-logo" ? logo.Data : null, info);
    }

    /// <summary>The document's headings with the pages they fall on, from one layout pass.</summary>
    public static IReadOnlyList<(DocHeading Heading, int Page)> Headings(FilledDocument doc) =>
        [..new DocumentLayout(doc).Run().Headings.Select(h => (h.Heading, h.Page))];

    /// <summary>The same laid-out pages the bytes are written from.</summary>
    public static IReadOnlyList<PaperPage> Pages(FilledDocument doc)
    {
        var first = new DocumentLayout(doc).Run();
        // Matches Write's two passes, so these pages are the ones the bytes show.
        return new DocumentLayout(doc, first.Headings.Select(placed => placed.Page).ToList(), first.Pages.Count).Run().Pages;
    }
}
