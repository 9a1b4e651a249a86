namespace Zensaren.Planning;

/// <summary>
/// CPM time values of one task, in absolute calendar dates.
/// </summary>
public sealed record TaskTimes(
    System.DateOnly EarlyStart,
    System.DateOnly EarlyFinish,
    System.DateOnly LateStart,
    System.DateOnly LateFinish,
    int TotalFloat,
    int FreeFloat,
    bool Critical,
    int Duration,
    string Status = "planned",
    int Remaining = 0)
{
    /// <summary>Visible start of the bar.</summary>
    public System.DateOnly Start => EarlyStart;

    /// <summary>Visible finish — last working day of the bar, inclusive.</summary>
    public System.DateOnly Finish => EarlyFinish > EarlyStart
        ? EarlyFinish.AddDays(-1)
        : EarlyStart;
}
