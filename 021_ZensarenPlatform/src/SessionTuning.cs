namespace Zensaren.Platform;

/// <summary>What the session may lower: the memo size, the size above which memory is released,
/// whether seam planes are kept, whether cutters are cached, and the entity count from which the
/// memo is used.</summary>
public sealed record SessionTuning(long MemoBytes, long ReleaseAboveBytes,
    bool KeepSeamPlanes, bool CacheCutters, int MemoFromEntities = 5000)
{
    /// <summary>
    /// Shifting by 20 multiplies by 1 MiB: 384L &lt;&lt; 20 is 402,653,184 bytes.
    /// </summary>
    public static readonly SessionTuning Desktop = new(384L << 20, 640L << 20, false, true);
    public static readonly SessionTuning Browser = new(96L << 20, 160L << 20, false, true);
    /// <summary>
    /// A zero memo and a release threshold that is never reached mean nothing is memoised or
    /// released.
    /// </summary>
    public static readonly SessionTuning Reference = new(0, long.MaxValue, true, false);

    public static SessionTuning Default => OperatingSystem.IsBrowser() ? Browser : Desktop;
}
