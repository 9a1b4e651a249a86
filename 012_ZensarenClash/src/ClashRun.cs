namespace Zensaren.Clash;

/// <summary>
/// Result of running clash over two models: the hits found, whether the hit list was
/// truncated, the count of candidate pairs probed, the counts on each side, and the
/// elapsed time in seconds.
/// </summary>
public sealed record ClashRun(
    IReadOnlyList<ClashHit> Hits,
    bool Truncated,
    long Candidates,
    int CountA,
    int CountB,
    double Seconds);
