namespace Zensaren.Drawing.Export;

/// PDF document outline (bookmark) -- a TOC entry navigating to a page position.
public sealed record PdfOutline(string Title, int Page, double Y, int Level);
