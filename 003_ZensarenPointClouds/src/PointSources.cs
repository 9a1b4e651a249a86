namespace Zensaren.PointClouds;

/// <summary>An input whose points arrive one batch at a time, never all at once.</summary>
public interface IPointReader
{
    PointCloudHeader Header { get; }

    /// <summary>Reads the cloud front to back, at most <paramref name="batch"/> points at a time.</summary>
    IEnumerable<PointBatch> Read(int batch = 65536, CancellationToken cancel = default);
}

/// <summary>A 3D Gaussian Splatting cloud, whose points carry more than colour.</summary>
public interface ISplatReader : IPointReader
{
    /// <summary>Spherical-harmonics degree stored with the points.</summary>
    int ShDegree { get; }

    /// <summary>
    /// Reads the cloud front to back as Gaussians; <paramref name="sh"/> asks for the
    /// spherical-harmonics columns too.
    /// </summary>
    IEnumerable<SplatBatch> ReadSplats(int batch = 65536, bool sh = false,
        CancellationToken cancel = default);
}

/// <summary>
/// Where a point cloud's bytes come from.
/// </summary>
public interface IPointSource
{
    /// <summary>The name the file arrived under.</summary>
    string Name { get; }

    /// <summary>The whole file's length.</summary>
    long Length { get; }

    /// <summary>The whole file, from its first byte.</summary>
    Stream Open();
}
