namespace Zensaren.Drawing.Export;

/// Optional PDF metadata (title/author/subject) embedded in the Info dictionary.
public sealed record PdfInfo(string Title = "", string Author = "", string Subject = "", IReadOnlyList<PdfOutline>? Outline = null);
