using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>
/// The month box of cost over time: per chapter the month amounts plus the period after the work ended,
/// the totals per month, and the work done per month.
/// </summary>
/// <param name="Direct">Direct cost per month, the last entry the period after the work ended.</param>
/// <param name="Net">Total without VAT per month, the last entry the period after the work ended.</param>
/// <param name="WithVat">The same including VAT.</param>
/// <param name="DoneTotals">Direct cost of the work done per month.</param>
public sealed record MonthTable(
    IReadOnlyList<DateOnly> Months, IReadOnlyList<MonthRow> Chapters, IReadOnlyList<MonthRow> Done,
    double[] Direct, double[] Net, double[] WithVat, double[] DoneTotals);
