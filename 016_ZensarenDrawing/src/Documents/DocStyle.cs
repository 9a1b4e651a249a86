namespace Zensaren.Drawing.Documents;

/// <summary>The formatting a document asks for: its family, body size, heading colour, PDF face and logo.</summary>
public sealed record DocStyle(string? Font = null, double? Size = null, string? HeadingColor = null, string? PdfFont = null, DocLogo? Logo = null);
