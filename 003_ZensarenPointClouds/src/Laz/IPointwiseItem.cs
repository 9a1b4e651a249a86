namespace Zensaren.PointClouds.Laz;

/// <summary>One item of a point-wise compressed record, decoding its own bytes.</summary>
internal interface IPointwiseItem
{
    int Size { get; }

    /// <summary>
    /// Takes this item's bytes from a chunk's first point, which is stored uncompressed.
    /// </summary>
    void First(ReadOnlySpan<byte> raw);

    void Next(ArithmeticDecoder dec, Span<byte> out_);
}
