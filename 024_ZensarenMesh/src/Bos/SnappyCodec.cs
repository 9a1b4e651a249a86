namespace Zensaren.Mesh.Bos;

/// <summary>Snappy's raw block format, as Parquet pages use it. Decompression only.</summary>
public static class SnappyCodec
{
    /// <summary>Decompresses a raw Snappy block: a varint with the uncompressed length, then literal
    /// and copy tags. A block that declares more than its tags could produce, or whose copies reach
    /// outside what has been written, is refused as damaged.</summary>
    public static byte[] Decompress(ReadOnlySpan<byte> src)
    {
        int p = 0;
        ulong total = 0;
        for (int shift = 0; ; shift += 7)
        {
            byte b = src[p++];
            total |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) break;
        }
        // no tag yields more than 22 bytes of output for each byte it takes, so a block that
        // declares more than that is damaged
        if (total > (ulong)src.Length * 22 + 64) throw new InvalidDataException("a Snappy block claims more than it can hold");
        var output = new byte[(int)total];           // bounded by the check above
        int o = 0;

        void Copy(int length, int offset)
        {
            // An offset of 0 or one reaching before the start of the output is refused, and so is
            // a length that would write past the declared total.
            if (offset <= 0 || offset > o || o + length > output.Length) throw new InvalidDataException("a Snappy block is damaged");
            // An offset smaller than the length repeats the last bytes written. For example,
            // offset 1 with length 5 writes the same byte five times.
            for (int i = 0; i < length; i++, o++) output[o] = output[o - offset];   // byte by byte: an overlapping copy is the back-reference
        }

        while (p < src.Length)
        {
            byte tag = src[p++];
            switch (tag & 3)
            {
                case 0:                                  // a LITERAL: the bytes themselves, their length in the tag (long ones, in the bytes after it)
                    int length = (tag >> 2) + 1;
                    // Length codes 61 to 64 mean that 1 to 4 little-endian bytes follow, holding
                    // the length minus one.
                    if (length > 60)
                    {
                        int extra = length - 60;         // 1–4 bytes spell the length; the literal follows them
                        length = 0;
                        for (int i = 0; i < extra; i++) length |= src[p++] << (8 * i);
                        length++;
                    }
                    src.Slice(p, length).CopyTo(output.AsSpan(o));
                    p += length;
                    o += length;
                    break;
                case 1:                                  // length 4–11 and the offset's high bits in the tag, its low byte after it
                    // The tag's top three bits are bits 8 to 10 of the offset, so offsets can
                    // reach 2047.
                    Copy(4 + (tag >> 2 & 7), (tag >> 5) << 8 | src[p++]);
                    break;
                case 2:                                  // an offset in the two bytes after the tag
                    Copy((tag >> 2) + 1, src[p] | src[p + 1] << 8);
                    p += 2;
                    break;
                default:                                 // an offset in the four bytes after the tag
                    Copy((tag >> 2) + 1, src[p] | src[p + 1] << 8 | src[p + 2] << 16 | src[p + 3] << 24);
                    p += 4;
                    break;
            }
        }
        // Output shorter than the declared total is refused as well, so a block that stops early
        // never returns trailing zeros.
        if (o != output.Length) throw new InvalidDataException("a Snappy block is damaged");
        return output;
    }
}
