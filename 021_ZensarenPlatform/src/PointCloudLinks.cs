namespace Zensaren.Platform;

/// <summary>The large point cloud links: their cells are read from disk, indexed in the background.</summary>
public static partial class PointCloudLinks
{
    /// <summary>A link's <c>kind</c>.</summary>
    public const string Kind = "pointcloud";

    /// <summary>How many splats one page holds when they are read from disk.</summary>
    public const int SplatPageRecords = 262144;

    /// <summary>The thickness of a slice when a cloud's view names none, in the model's length unit.</summary>
    public const double DefaultSlice = 0.1;

    /// <summary>An upper bound for a slice.</summary>
    public const double MaxSlice = 100;

    /// <summary>Where the indexes are kept; the host may set it.</summary>
    public static string? CacheDir { get; set; }

    /// <summary>
    /// The cache directory is chosen in order: a non-empty ZENSAREN_POINTCLOUD_CACHE variable, then
    /// CacheDir when the host set it, then a "Zensaren/PointClouds" folder under local application
    /// data, or under the temp folder when that path is empty.
    /// </summary>
    public static string CacheRoot =>
        Environment.GetEnvironmentVariable("ZENSAREN_POINTCLOUD_CACHE") is { Length: > 0 } over
            ? over
            : CacheDir is { Length: > 0 } installed
                ? installed
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) is { Length: > 0 } local ? local
                    : Path.GetTempPath(), "Zensaren", "PointClouds");
}
