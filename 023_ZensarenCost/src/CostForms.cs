using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>
/// One row of a form. <see cref="Key"/> identifies the row where it has one. Style tags the appearance.
/// </summary>
public sealed record FormRow(IReadOnlyList<string> Cells, string? Key = null, string Style = "line");

/// <summary>A calculation form — a data table: id, title, subtitle, a column header, rows.
/// <see cref="Numeric"/> names the numeric columns.</summary>
public sealed record CostForm(string Id, string Title, string Subtitle,
    IReadOnlyList<string> Columns, IReadOnlyList<FormRow> Rows, IReadOnlySet<int> Numeric)
{
    /// <summary>
    /// Row keys stay index-aligned with the cell lists, so a grid row maps back to its form row.
    /// </summary>
    public ScheduleGrid ToGrid() => new(Title, Columns,
        Rows.Select(r => r.Cells).ToList(), Rows.Select(r => r.Key).ToList());
    /// <summary>Header at index 0, then <see cref="Rows"/> cell texts — the shape spreadsheets read.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Table => [Columns, .. Rows.Select(r => r.Cells)];
}
