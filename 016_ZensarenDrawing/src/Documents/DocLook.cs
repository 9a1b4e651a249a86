namespace Zensaren.Drawing.Documents;

/// <summary>
/// The formatting of a document that is shared by every output format.  A format asks here which face
/// and what size; it does not decide these for itself, and so does not decide them differently from
/// its neighbours.
///
/// All of it is derived from the document's style.
/// </summary>
public sealed class DocLook
{
    /// <summary>
    /// Millimetres, in the units of the page margins.
    /// </summary>
    public const double LogoGap = 4;

    private DocLook(DocStyle? s)
    {
        string? f = s?.Font;
        // An empty family counts as none and falls back to the default.
        Font = f is { Length: not 0 } ? f : DocText.Font;

        // A given PDF face decides the metrics even when the family says otherwise: any value but
        // "times" means Helvetica.
        string? p = s?.PdfFont;
        // named by the PDF font where one was given; otherwise by whether the family is a serif one.
        Times = p != null ? p == "times" : Serif.Contains(Font, StringComparer.OrdinalIgnoreCase);

        // A missing, zero or negative size leaves the preset sizes as they are; a size of 21 gives
        // a scale of 2.
        Scale = s?.Size is { } z && z > 0
            ? z / DocText.BodyPt
            : 1;

        HeadingColor = s?.HeadingColor;
        // A logo with no width or unreadable pixels is dropped here, so LogoBox and the PDF writer
        // never see it.
        Logo = s?.Logo is { W: > 0 } g && g.Pixels.HasValue ? g : null;
    }

    /// <summary>The face, faces, size and colour the document is set in.</summary>
    public static DocLook Of(DocPage page) => new(page.Style);

    /// <summary>The families that are measured as Times.</summary>
    static readonly string[] Serif =
    [
        "Times New Roman", "Times", "Georgia", "Liberation Serif",
        "Cambria", "Garamond", "Book Antiqua", "Palatino Linotype"
    ];

    /// <summary>The family the body is set in, as named by the formatting.</summary>
    public string Font { get; }

    /// <summary>Whether the text is measured in Times rather than Helvetica.</summary>
    public bool Times { get; }

    /// <summary>How much larger or smaller than the built-in body size the document is set.</summary>
    public double Scale { get; }

    /// <summary>The colour a heading is set in, or <c>null</c> for the same black as the text.</summary>
    public string? HeadingColor { get; }

    /// <summary>The style's logo, when it has a width and readable pixels.</summary>
    public DocLogo? Logo { get; }

    // the sizes the formats set their text at, being the preset scaled by this document's size.

    /// <summary>The ordinary text.</summary>
    public double Body => DocText.BodyPt * Scale;
    /// <summary>Captions.</summary>
    public double Caption => DocText.CaptionPt * Scale;
    /// <summary>The note under an image.</summary>
    public double Note => DocText.NotePt * Scale;
    /// <summary>The running page head.</summary>
    public double Header => DocText.HeaderPt * Scale;
    /// <summary>A table not asked to be set large or small.</summary>
    public double Table => DocText.TablePt * Scale;
    /// <summary>A heading by level — the preset's size, scaled.</summary>
    public double Heading(int level) => DocText.HeadingPt(level) * Scale;

    /// <summary>Width of <paramref name="s"/> in millimetres, in the face this document names.</summary>
    public double Mm(string s, bool bold, double pt) => Times
        ? TimesMetrics.Mm(s, bold, pt)
        : HelveticaMetrics.Mm(s, bold, pt);

    /// <summary>The header sits this far below the top of the page: 40% of the top margin, never less than 5mm.</summary>
    public static double HeaderTop(DocPage p) => Math.Max(5, p.Top * .4);

    /// <summary>The logo's place on its page: its left edge, its top edge, and the size it is drawn at.</summary>
    public (double X, double Y, double W, double H)? LogoBox(DocPage p)
    {
        // Both checks repeat the constructor's, and Pixels reads the file again.
        if (Logo is not { } g || g.Pixels is not { } px) return null;
        double top = HeaderTop(p);
        // no wider than half the text width, and no taller than the room down to the body.
        double w = Math.Min(g.W, p.TextWidth * .5);
        // Height keeps the pixel aspect: a 200 by 100 pixel logo at 40mm wide is 20mm tall.
        double h = w * px.H / px.W;
        // The 2mm keeps the logo off the body; room never drops below 4mm, so a tight margin still
        // leaves a visible logo.
        double room = Math.Max(4, p.Top - top - 2);
        // Shrinking to fit the height scales the width by the same factor, keeping the aspect.
        if (h > room) { w *= room / h; h = room; }
        // A right-hand logo ends flush with the right edge of the text.
        double x = g.Right ? p.Left + p.TextWidth - w : p.Left;
        return (x, top, w, h);
    }
}
