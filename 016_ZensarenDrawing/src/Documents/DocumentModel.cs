/*
 * Immutable records describe a filled document: its title, page geometry with optional header and
 * footer runs, ordered heading and paragraph blocks built from text runs, and metadata.
 */
namespace Zensaren.Drawing.Documents;

/// <summary>Metadata atașată documentului.</summary>
public sealed record DocMeta(
    string Author = "",
    string Subject = "",
    string Revision = "",
    string Status = "",
    string Lang = "ro");

public sealed record FilledDocument(
    string Title,
    DocPage Page,
    IReadOnlyList<DocBlock> Blocks,
    DocMeta Meta);

public sealed record DocPage(
    double W, double H, double Top, double Right, double Bottom, double Left,
    IReadOnlyList<DocRun>? Header, IReadOnlyList<DocRun>? Footer, DocStyle? Style = null) {
    /// <summary>
    /// Each access builds a new instance with empty, non-null header and footer lists and no style.
    /// </summary>
    public static DocPage A4 => new(210, 297, 20, 20, 20, 25,
        Array.Empty<DocRun>(), Array.Empty<DocRun>(), null);
    /// <summary>
    /// Width between the side margins; for A4 this is 210 - 25 - 20 = 165.
    /// </summary>
    public double TextWidth => W - Left - Right;
}

public sealed record DocRun(string Text, bool Bold = false, bool Italic = false,
    string? Field = null, bool Missing = false);

/// <summary>
/// Common base, so Blocks can hold headings and paragraphs in one ordered list.
/// </summary>
public abstract record DocBlock;

public sealed record DocHeading(int Level, IReadOnlyList<DocRun> Runs) : DocBlock;

public sealed record DocParagraph(IReadOnlyList<DocRun> Runs, string Style = "normal") : DocBlock;
