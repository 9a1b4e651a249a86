namespace Zensaren.PointClouds;

/// <summary>Picks the reader for a point cloud by its file name, and by its first bytes where the
/// name does not tell.</summary>
public static class PointReaders
{
    public static IPointReader Open(IPointSource source)
    {
        string ext = Path.GetExtension(source.Name).ToLowerInvariant();
        if (Path.GetFileName(source.Name).Equals("meta.json", StringComparison.OrdinalIgnoreCase))
            return new SogReader(source);
        switch (ext)
        {
            case ".las" or ".laz": return new LasReader(source);
            case ".e57": return new E57Reader(source);
            case ".ply": return Ply(source);
            case ".spz": return new SpzReader(source);
            case ".sog": return new SogReader(source);
        }
        Span<byte> head = stackalloc byte[8];
        int got;
        using (var s = source.Open())
            got = s.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        var magic = head[..got];
        if (magic.StartsWith("LASF"u8)) return new LasReader(source);
        if (magic.StartsWith("ASTM-E57"u8)) return new E57Reader(source);
        if (magic.StartsWith("ply"u8)) return Ply(source);
        return new TextPointReader(source);
    }

    // A PLY holds plain points, trained Gaussians or compressed Gaussians.
    static IPointReader Ply(IPointSource source)
    {
        var ply = new PlyReader(source);
        return CompressedPlyReader.Is(ply) ? new CompressedPlyReader(source, ply)
            : GaussianPlyReader.Is(ply) ? new GaussianPlyReader(source, ply)
            : ply;
    }
}

/// <summary>A point cloud in a file on disk.</summary>
public sealed class FileSource(string path) : IPointSource
{
    public string Path { get; } = path;
    public string Name => System.IO.Path.GetFileName(Path);
    public long Length => new FileInfo(Path).Length;
    public Stream Open() => File.OpenRead(Path);
}

/// <summary>A point cloud handed over as bytes, such as a file dropped in the browser.</summary>
public sealed class BytesSource(string name, byte[] bytes) : IPointSource
{
    public string Name { get; } = name;
    public long Length => bytes.Length;
    public Stream Open() => new MemoryStream(bytes, writable: false);
}
