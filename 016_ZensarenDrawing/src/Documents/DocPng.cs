using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Zensaren.Drawing.Documents;

/// <summary>
/// A minimal PNG encoder: eight bit depth, true colour (colour type 2, `Encode`) or true colour with alpha (colour type 6, `EncodeRgba`), filter 0 rows, CRCs computed, for turning a rasterized drawing view into the bytes of an embedded PNG image.
/// </summary>
public static class DocPng
{
    /// <summary>Encodes <paramref name="rgb"/> (three bytes per pixel, top row first) as a 'w' by 'h' PNG; raises <see cref="ArgumentException"/> on a stream shorter than 'w' * 'h' * 3.</summary>
    public static byte[] Encode(int w, int h, byte[] rgb)
    {
        if (w < 1 || h < 1 || rgb.Length < w * h * 3)
            throw new ArgumentException("rgb holds fewer than w × h pixels");
        // Each row takes one extra byte for its filter type. For w=2, h=2 this is 14 bytes, and
        // row 1's pixels start at offset 8.
        var raw = new byte[h * (w * 3 + 1)];
        for (var y = 0; y < h; y++) // each row gets its leading filter byte, 0 (none)
            Buffer.BlockCopy(rgb, y * w * 3, raw, y * (w * 3 + 1) + 1, w * 3);
        using var deflated = new MemoryStream();
        // The inner using disposes the compressor before deflated is read, so the zlib stream is
        // complete when IDAT is written.
        using (var z = new ZLibStream(deflated, CompressionLevel.Optimal)) z.Write(raw);
        using var file = new MemoryStream();
        file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }); // signature
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, (uint)w);
        BigEndian(ihdr, 4, (uint)h);
        // Bytes 10 to 12 stay 0: deflate compression, adaptive filtering and no interlace, the
        // only defined compression and filter methods.
        ihdr[8] = 8; ihdr[9] = 2; // depth 8, truecolour
        Chunk(file, "IHDR", ihdr);
        Chunk(file, "IDAT", deflated.ToArray());
        Chunk(file, "IEND", Array.Empty<byte>());
        return file.ToArray();
    }

    /// <summary>Encodes <paramref name="rgba"/> (four bytes per pixel, top row first) as a 'w' by 'h' PNG with colour type 6; raises <see cref="ArgumentException"/> on a stream shorter than 'w' * 'h' * 4.</summary>
    public static byte[] EncodeRgba(int w, int h, byte[] rgba)
    {
        if (w < 1 || h < 1 || rgba.Length < w * h * 4)
            throw new ArgumentException("rgba holds fewer than w × h pixels");
        var raw = new byte[h * (w * 4 + 1)];
        for (var y = 0; y < h; y++) // each row gets its leading filter byte, 0 (none)
            Buffer.BlockCopy(rgba, y * w * 4, raw, y * (w * 4 + 1) + 1, w * 4);
        using var deflated = new MemoryStream();
        using (var z = new ZLibStream(deflated, CompressionLevel.Fastest)) z.Write(raw);
        using var file = new MemoryStream();
        file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }); // signature
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, (uint)w);
        BigEndian(ihdr, 4, (uint)h);
        ihdr[8] = 8; ihdr[9] = 6; // depth 8, truecolour with alpha
        Chunk(file, "IHDR", ihdr);
        Chunk(file, "IDAT", deflated.ToArray());
        Chunk(file, "IEND", Array.Empty<byte>());
        return file.ToArray();
    }

    /// <summary>A one-pixel white PNG.</summary>
    public static byte[] White() => Encode(1, 1, new byte[] { 255, 255, 255 });

    private static void Chunk(Stream f, string type, byte[] data)
    {
        var length = new byte[4];
        BigEndian(length, 0, (uint)data.Length);
        f.Write(length);
        var name = Encoding.ASCII.GetBytes(type);
        f.Write(name);
        f.Write(data);
        // The CRC covers the type and data but not the length. It starts at all ones and is
        // inverted at the end.
        var c = Crc(Crc(uint.MaxValue, name), data) ^ uint.MaxValue;
        // The length buffer is reused to hold the CRC.
        BigEndian(length, 0, c);
        f.Write(length);
    }

    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        // 0xEDB88320 is the bit-reversed CRC-32 polynomial.
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc(uint c, byte[] data)
    {
        foreach (var d in data) c = Table[(int)(c ^ d) & 255] ^ (c >> 8);
        return c;
    }

    /// <summary>
    /// PNG integers are big-endian: 300 is written as 00 00 01 2C.
    /// </summary>
    private static void BigEndian(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24);
        b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8);
        b[at + 3] = (byte)v;
    }
}
