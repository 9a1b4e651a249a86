using Zensaren.Drawing.Views;

namespace Zensaren.Drawing.Documents;

/// <summary>Ordered / bulleted list of formatted items.</summary>
public sealed record DocList(bool Ordered, IReadOnlyList<IReadOnlyList<DocRun>> Items) : DocBlock;

/// <summary>
/// A data table: a header row over body rows, with optional right-aligned numeric columns,
/// explicit column widths, a total row and a caption.
/// </summary>
/// <param name="Header">Column titles of the header row. Empty = body only.</param>
/// <param name="Rows">Body rows matching the columns.</param>
/// <param name="Numeric">Indexes of right-aligned (number) columns.</param>
/// <param name="Widths">Optional explicit column fractions; else all columns share evenly.</param>
/// <param name="TotalRow">Marks the last body row as a summary row.</param>
/// <param name="Plain">Skips the header bold.</param>
/// <param name="Title">Optional caption above the grid.</param>
public sealed record DocTable(IReadOnlyList<string> Header,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<DocRun>>> Rows,
    IReadOnlySet<int> Numeric, IReadOnlyList<double>? Widths = null,
    bool TotalRow = false, bool Plain = false, string? Title = null) : DocBlock;

/// <summary>
/// Embedded image referenced by <paramref name="Key"/>, sized <paramref name="W"/> ×
/// <paramref name="H"/>, with the <paramref name="Pens"/> (per-series colours) and an optional caption.
/// </summary>
public sealed record DocImage(string Key, double W, double H,
    IReadOnlyList<Pen> Pens, string? Caption = null) : DocBlock;

/// <summary>Explicit table of contents with its title.</summary>
public sealed record DocToc(string Title = "Cuprins") : DocBlock;

/// <summary>Hard page break.</summary>
public sealed record DocPageBreak() : DocBlock;
