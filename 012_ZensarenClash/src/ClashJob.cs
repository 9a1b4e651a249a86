namespace Zensaren.Clash;

/// <summary>What <see cref="ClashEngine.Run"/> tests: the bodies, set A and set B as indices into
/// them (no set B tests A against itself), clearance or hard, the tolerance in metres, the result
/// cap, pairs to skip, whether a body inside another counts, and the thread count (0 = auto).</summary>
public sealed record ClashJob(
    IReadOnlyList<ClashBody> Items,
    IReadOnlyList<int> SetA,
    IReadOnlyList<int>? SetB,
    bool Clearance,
    double Tolerance,
    int MaxClashes = ClashEngine.MaxClashesPerTest,
    Func<int, int, bool>? Skip = null,
    bool Contained = true,
    int Threads = 0);
