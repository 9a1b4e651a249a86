using System.Buffers.Binary;
using System.IO.Compression;
using Zensaren.Model;
using static Zensaren.Mesh.Bos.Thrift;

namespace Zensaren.Mesh.Bos;

/// <summary>The writing half of <see cref="Parquet"/>, and the codecs the reader takes pages out of.</summary>
public static partial class Parquet
{
    /// <summary>One Parquet file of one row group: each column one chunk of one plain data page, in
    /// <paramref name="codec"/> where it can be had (see <see cref="Compress"/>), strings optional and
    /// everything else required.</summary>
    public static byte[] Write(IReadOnlyList<ParquetColumn> columns, int codec)
    {
        using var o = new MemoryStream();
        o.Write(Magic);
        long rows = columns.Count == 0 ? 0 : columns.Max(c => c.Count);
        var chunks = new List<(int Type, int Codec, long At, long Raw, long Stored, int Count)>();
        Span<byte> length = stackalloc byte[4];
        foreach (var c in columns)
        {
            var (type, optional) = TypeOf(c);
            using var page = new MemoryStream();
            if (optional)
            {
                // The definition levels, one bit wide, as runs of the same level behind their length.
                using var levels = new MemoryStream();
                var strings = c.Strings!;
                for (int i = 0; i < strings.Length;)
                {
                    int run = 1;
                    bool defined = strings[i] != null;
                    while (i + run < strings.Length && (strings[i + run] != null) == defined) run++;
                    WriteVarint(levels, (ulong)run << 1);
                    levels.WriteByte(defined ? (byte)1 : (byte)0);
                    i += run;
                }
                BinaryPrimitives.WriteInt32LittleEndian(length, (int)levels.Length);
                page.Write(length);
                levels.Position = 0;
                levels.CopyTo(page);
            }
            WritePlain(page, c, type);
            var raw = page.ToArray();
            var (bytes, used) = Compress(raw, codec);
            var header = new Writer()
                .Int(1, 0)                                  // DATA_PAGE
                .Int(2, raw.Length).Int(3, bytes.Length)
                .Begin(5).Int(1, c.Count).Int(2, Plain).Int(3, Rle).Int(4, Rle).End()
                .Finish().ToArray();
            long at = o.Position;
            o.Write(header);
            o.Write(bytes);
            chunks.Add((type, used, at, header.Length + raw.Length, header.Length + bytes.Length, c.Count));
        }

        var footer = new Writer().Int(1, 1);
        footer.BeginList(2, TStruct, columns.Count + 1);
        footer.BeginElement().Text(4, "schema").Int(5, columns.Count).End();
        foreach (var c in columns)
        {
            var (type, optional) = TypeOf(c);
            footer.BeginElement().Int(1, type).Int(3, optional ? 1 : 0).Text(4, c.Name);
            if (type == ByteArray) footer.Int(6, 0);        // converted type UTF8
            else if (c.Byte) footer.Int(6, 11);             // converted type UINT_8
            footer.End();
        }
        footer.Long(3, rows);
        footer.BeginList(4, TStruct, 1).BeginElement();
        footer.BeginList(1, TStruct, columns.Count);
        for (int i = 0; i < columns.Count; i++)
        {
            var (type, used, at, raw, stored, count) = chunks[i];
            footer.BeginElement().Long(2, at).Begin(3)
                .Int(1, type)
                .BeginList(2, TI32, 2).ListInt(Plain).ListInt(Rle)
                .BeginList(3, TBinary, 1).ListText(columns[i].Name)
                .Int(4, used).Long(5, count).Long(6, raw).Long(7, stored).Long(9, at)
                .End().End();
        }
        footer.Long(2, chunks.Sum(c => c.Raw)).Long(3, rows).End();
        footer.Text(6, "Zensaren").Finish();
        var metadata = footer.ToArray();
        o.Write(metadata);
        BinaryPrimitives.WriteInt32LittleEndian(length, metadata.Length);
        o.Write(length);
        o.Write(Magic);
        return o.ToArray();
    }

    /// <summary>A page's bytes out of its codec: none, Snappy, gzip or Brotli. The result must come to
    /// the <paramref name="size"/> the page header says, or the page is damaged.</summary>
    private static byte[] Decompress(ReadOnlySpan<byte> data, int codec, int size)
    {
        switch (codec)
        {
            case Uncompressed: return data.ToArray();
            case Snappy:
                var snappy = SnappyCodec.Decompress(data);
                return snappy.Length == size ? snappy : throw new InvalidDataException("a page does not hold what it says");
            case Gzip:
                using (var gzip = new GZipStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress))
                    return BoundedRead.Exactly(gzip, size, "a page");
            case Brotli:
                var output = new byte[size];
                return BrotliDecoder.TryDecompress(data, output, out int written) && written == size
                    ? output : throw new InvalidDataException("a page does not hold what it says");
            default: throw new InvalidDataException($"a codec ({codec}) Zensaren does not read");
        }
    }
}
