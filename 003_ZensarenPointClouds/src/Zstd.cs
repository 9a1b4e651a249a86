namespace Zensaren.PointClouds;

/// <summary>Zstandard streams, as SPZ version 4 stores them (through ZstdSharp).</summary>
internal static class Zstd
{
    /// <summary>A stream that cannot be decompressed.</summary>
    public sealed class ZstdException(string message) : Exception(message);

    /// <summary>Decompresses a whole frame of at most <paramref name="size"/> bytes.</summary>
    public static byte[] Decompress(ReadOnlySpan<byte> data, int size)
    {
        using var decompressor = new ZstdSharp.Decompressor();
        var buffer = new byte[size];
        try
        {
            int n = decompressor.Unwrap(data, buffer);
            return n == size ? buffer : buffer[..n];
        }
        catch (ZstdSharp.ZstdException e)
        {
            throw new ZstdException(e.Message);
        }
    }
}
