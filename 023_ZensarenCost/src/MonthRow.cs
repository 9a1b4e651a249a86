namespace Zensaren.Cost;

/// <summary>One box line: a chapter, the months the work ran, the period after the work ended, and the total.</summary>
public sealed record MonthRow(string Name, double[] Months, double NotScheduled, double Total);
