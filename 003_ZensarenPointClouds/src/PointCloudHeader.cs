namespace Zensaren.PointClouds;

/// <summary>What a point cloud's file says about itself, read before any point.</summary>
public sealed class PointCloudHeader
{
    /// <summary>The format, in words, such as "LAZ 1.4, point format 6".</summary>
    public string Format { get; init; } = "";

    /// <summary>How many points the file says it holds, or null where it does not say.</summary>
    public long? Count { get; init; }

    /// <summary>The bounds the file records, <c>[minX, minY, minZ, maxX, maxY, maxZ]</c>, or null.</summary>
    public double[]? Bounds { get; init; }

    public bool HasColor { get; init; }
    public bool HasIntensity { get; init; }
    public bool HasClassification { get; init; }

    /// <summary>The spatial reference as a registry name, such as "EPSG:28992", where one was recognised.</summary>
    public string? Crs { get; init; }

    /// <summary>The spatial reference as the file writes it.</summary>
    public string? CrsText { get; init; }

    /// <summary>The linear unit: "m", "ft" or "usft", or null where the file names none.</summary>
    public string? Units { get; init; }

    /// <summary>The step the coordinates are stored on, one per axis, where the format has one.</summary>
    public double[]? Precision { get; init; }

    /// <summary>Notes on what the reader had to leave aside.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>The file's up axis where it is not z, such as "y" or "-y".</summary>
    public string? Up { get; init; }

    /// <summary>Whether the points are Gaussian splats.</summary>
    public bool Splats { get; init; }

    /// <summary>The splats' spherical-harmonics degree.</summary>
    public int ShDegree { get; init; }

    /// <summary>The faces of a mesh file; 0 for a point cloud.</summary>
    public long Faces { get; init; }
}
