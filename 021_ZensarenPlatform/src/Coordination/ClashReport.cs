namespace Zensaren.Platform.Coordination;

/// <summary>
/// One coordination report: metadata, the clash items, and the
/// opening results that were left unchecked.
/// </summary>
public sealed record ClashReport(
    string Id,
    string Date,
    string Hash,
    double Clearance,
    int Ok,
    IReadOnlyList<ClashItem> Items)
{
    /// <summary>
    /// Informational: the opening results no check covered.
    /// Empty unless set.
    /// </summary>
    public IReadOnlyList<OpeningClash> Unchecked { get; init; } =
        Array.Empty<OpeningClash>();
}
