/*
 * Decodes the point records of a LAZ file into batches. Read checks the LASzip record in the
 * header: its compressor, item list and record size. It fails early on anything it cannot decode,
 * then hands off to Points. Points builds a list of chunks, each with a point count and a byte
 * length, and decodes each chunk in order through Pointwise or Layered. Both of those write every
 * decoded point into one shared record buffer, which Points copies into the current batch before
 * asking for the next point.
 */
using System.Buffers.Binary;

namespace Zensaren.PointClouds.Laz;

/// <summary>
/// Reconstructs the points of a compressed LAS.
/// </summary>
internal static class LazDecoder
{
    /// <summary>
    /// Type, Size and Version come from one 6-byte entry of the item list. Size is that item's byte
    /// share of a record.
    /// </summary>
    private sealed record Item(int Type, int Size, int Version);

    /// <summary>
    /// Yields the file's points in order, one batch at a time, decoding a chunk
    /// only when it is reached.
    /// </summary>
    public static IEnumerable<PointBatch> Read(LasReader las, IPointSource source, int batch, CancellationToken cancel)
    {
        var vlr = las.LazVlr;
        if (vlr.Length < 34)
        {
            throw new PointCloudException($"{source.Name}: its LASzip record is too short.");
        }

        int compressor = BinaryPrimitives.ReadUInt16LittleEndian(vlr);
        uint chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(vlr.AsSpan(12));
        int count = BinaryPrimitives.ReadUInt16LittleEndian(vlr.AsSpan(32));
        var items = new List<Item>();
        // The loop stops at the declared count or when fewer than 6 bytes remain. Two items, for
        // example, occupy bytes 34 to 45.
        for (int i = 0; i < count && 34 + 6 * i + 6 <= vlr.Length; i++)
        {
            int offset = 34 + 6 * i;
            items.Add(new Item(
                BinaryPrimitives.ReadUInt16LittleEndian(vlr.AsSpan(offset)),
                BinaryPrimitives.ReadUInt16LittleEndian(vlr.AsSpan(offset + 2)),
                BinaryPrimitives.ReadUInt16LittleEndian(vlr.AsSpan(offset + 4))));
        }

        bool layered = compressor == 3;
        if (compressor is not (1 or 2 or 3))
        {
            throw new PointCloudException($"{source.Name}: its LAZ compressor ({compressor}) is not one Zensaren reads.");
        }
        foreach (var item in items)
        {
            // Compressor 3 accepts only version-3 items of types 10, 11, 12 and 14. Compressors 1
            // and 2 accept only version-2 items of types 0, 6, 7 and 8.
            bool known = layered
                ? item.Version == 3 && item.Type is 10 or 11 or 12 or 14
                : item.Version == 2 && item.Type is 0 or 6 or 7 or 8;
            if (known)
            {
                continue;
            }
            throw new PointCloudException(item.Type is 9 or 13
                ? $"{source.Name}: its points carry waveforms (LAS point formats 4, 5, 9, 10), which Zensaren reads from LAS but not from LAZ: decompress it to LAS first."
                : $"{source.Name}: it was compressed by an old LASzip (item {item.Type}, version {item.Version}), which Zensaren does not read: decompress it to LAS first.");
        }

        // The item sizes must add up to the header's record length, because decoders write their
        // items back to back into one record of that length.
        int recordSize = items.Sum(i => i.Size);
        if (recordSize != las.RecordLength)
        {
            throw new PointCloudException(
                $"{source.Name}: its LAZ record ({recordSize} bytes) does not match its points ({las.RecordLength}).");
        }

        return Points(las, source, batch, cancel, compressor, chunkSize, items, layered, recordSize);
    }

    private static IEnumerable<PointBatch> Points(LasReader las, IPointSource source, int batch, CancellationToken cancel,
        int compressor, uint chunkSize, List<Item> items, bool layered, int recordSize)
    {
        using var stream = source.Open();
        long dataStart = las.PointOffset;
        bool fixedChunks = chunkSize == uint.MaxValue;

        var chunks = new List<(long Points, long Bytes)>();
        if (compressor == 1)
        {
            // Compressor 1 has no chunk table, so all points form one chunk running from the point
            // offset to the end of the file.
            chunks.Add((las.PointCount, source.Length - dataStart));
        }
        else
        {
            stream.Position = dataStart;
            var pointer = new byte[8];
            stream.ReadExactly(pointer);
            // An 8-byte pointer at the start of the point data gives the offset of the chunk
            // table. Chunk data begins right after it.
            long table = BinaryPrimitives.ReadInt64LittleEndian(pointer);
            dataStart += 8;
            // A usable offset must lie past the pointer and inside the file. Otherwise the last 8
            // bytes of the file are tried as the pointer.
            if (table <= dataStart - 8 || table >= source.Length)
            {
                // A file whose compressor rewrote the offset instead of keeping it at the front.
                stream.Position = source.Length - 8;
                stream.ReadExactly(pointer);
                table = BinaryPrimitives.ReadInt64LittleEndian(pointer);
                if (table <= dataStart - 8 || table >= source.Length)
                {
                    throw new PointCloudException($"{source.Name}: its LAZ chunk table is missing.");
                }
            }
            stream.Position = table;
            var tableBytes = new byte[source.Length - table];
            stream.ReadExactly(tableBytes);
            // The chunk count sits at table offset 4. The arithmetic-coded chunk entries start at
            // offset 8.
            uint chunkCount = BinaryPrimitives.ReadUInt32LittleEndian(tableBytes.AsSpan(4));
            var dec = new ArithmeticDecoder(tableBytes, 8, tableBytes.Length - 8);
            dec.ReadInitBytes();
            var ic = new IntegerDecompressor(32, 2, 8, 0);
            long pointsContext = 0, sizeContext = 0, remaining = las.PointCount;
            // Each chunk's values are decoded relative to the previous chunk's point count and
            // byte length. Both start at zero.
            for (long i = 0; i < chunkCount; i++)
            {
                // With a chunk size of uint.MaxValue, each chunk's point count is decoded from the
                // table. Otherwise chunks hold chunkSize points each and the last holds the rest:
                // 120000 points at 50000 give 50000, 50000 and 20000.
                long points = fixedChunks ? (uint)ic.Decompress(dec, (int)pointsContext, 0) : Math.Min(chunkSize, remaining);
                long bytes = (uint)ic.Decompress(dec, (int)sizeContext, 1);
                chunks.Add((points, bytes));
                (pointsContext, sizeContext) = (points, bytes);
                remaining -= points;
            }
        }

        var result = new PointBatch(batch);
        var record = new byte[recordSize];
        long position = dataStart;
        long decoded = 0;
        foreach (var (points, bytes) in chunks)
        {
            cancel.ThrowIfCancellationRequested();
            // take is capped so that no more points are decoded than the header declares, even if
            // the chunks claim more.
            long take = Math.Min(points, las.PointCount - decoded);
            if (take <= 0 || bytes <= 0)
            {
                break;
            }
            // buf needs a single array of the chunk's full length, so chunks too long for the file
            // or for an array are refused.
            if (bytes > source.Length - position || bytes > Array.MaxLength)
            {
                throw new PointCloudException($"{source.Name}: a LAZ chunk runs past the end of the file.");
            }
            var buf = new byte[bytes];
            stream.Position = position;
            if (stream.ReadAtLeast(buf, (int)bytes, throwOnEndOfStream: false) < recordSize)
            {
                break;
            }
            position += bytes;

            foreach (var _ in layered ? Layered(buf, items, record, take) : Pointwise(buf, items, record, take))
            {
                // A full batch is handed out only when another record needs room. The same
                // PointBatch object is then reused from Count zero, so a caller must consume each
                // batch before asking for the next.
                if (result.Full)
                {
                    yield return result;
                    result.Count = 0;
                }
                // The decoders overwrite record on their next step, so it is copied into the batch
                // here before the loop advances.
                las.AddRecord(result, record);
            }
            decoded += take;
        }

        if (result.Count > 0)
        {
            yield return result;
        }
    }

    /// <summary>
    /// A single stream, each point's items decoding themselves in turn. The first point is stored
    /// raw so that the following ones have something to be ahead of.
    /// </summary>
    private static IEnumerable<int> Pointwise(byte[] buf, List<Item> items, byte[] record, long n)
    {
        // Types 6, 7 and 8 have their own decoders. Any other accepted type, which here means type
        // 0, is handed to BytesV2 with its size.
        var decs = items.Select(IPointwiseItem (it) => it.Type switch
        {
            6 => new Point10V2(),
            7 => new GpsTimeV2(),
            8 => new Rgb12V2(),
            _ => new BytesV2(it.Size),
        }).ToList();

        int at = 0;
        foreach (var dec in decs)
        {
            dec.First(buf.AsSpan(at, dec.Size));
            at += dec.Size;
        }
        // The raw first record is copied out whole. Then the arithmetic stream starts right after
        // it in the chunk.
        buf.AsSpan(0, record.Length).CopyTo(record);
        yield return 0;
        var d = new ArithmeticDecoder(buf, record.Length, buf.Length - record.Length);
        d.ReadInitBytes();
        for (long written = 1; written < n; written++)
        {
            at = 0;
            foreach (var dec in decs)
            {
                // Each Next writes into its own slice of record, at the same offsets the items had
                // in the raw first point.
                dec.Next(d, record.AsSpan(at, dec.Size));
                at += dec.Size;
            }
            yield return 0;
        }
    }

    /// <summary>
    /// The version of LASzip after this one: one stream per kind of field, the header of each written first.
    /// </summary>
    private static IEnumerable<int> Layered(byte[] buf, List<Item> items, byte[] record, long n)
    {
        // Type 10 owns the first 30 bytes of its item and a colour item owns 6. rgbAt records
        // where the colour bytes sit in record, and stays -1 without one.
        var point = new Point14V3();
        Rgb14V3? rgb = null;
        int at = 0, rgbAt = -1;
        foreach (var it in items)
        {
            switch (it.Type)
            {
                case 10:
                    point.First(buf.AsSpan(at, 30));
                    break;
                case 11 or 12:
                    rgb = new Rgb14V3();
                    rgb.First(buf.AsSpan(at, 6), point.Current);
                    rgbAt = at;
                    break;
            }
            at += it.Size;
        }
        buf.AsSpan(0, record.Length).CopyTo(record);
        yield return 0;

        // After the raw first point come a 4-byte point count and then a size header per item,
        // read in item order.
        uint points = BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(at));
        at += 4;
        var rgbBytes = new List<uint>();
        foreach (var it in items)
        {
            switch (it.Type)
            {
                case 10: point.ReadSizes(buf, ref at); break;
                case 11: rgb!.ReadSizes(buf, ref at); break;
                case 12:
                    rgb!.ReadSizes(buf, ref at);
                    // For each type-12 item, one more size is read past its colour sizes. For each
                    // type-14 item, Size counts 4-byte lengths rather than bytes.
                    rgbBytes.Add(BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(at)));
                    at += 4;
                    break;
                case 14:
                    for (int j = 0; j < it.Size; j++)
                    {
                        rgbBytes.Add(BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(at)));
                        at += 4;
                    }
                    break;
            }
        }
        // The layers follow in the same item order. Streams counted in rgbBytes are not decoded,
        // only stepped over by their lengths.
        int channel = 0;
        foreach (var it in items)
        {
            switch (it.Type)
            {
                case 10: point.ReadLayers(buf, ref at); break;
                case 11: rgb!.ReadLayers(buf, ref at); break;
                case 12: rgb!.ReadLayers(buf, ref at); at += (int)rgbBytes[channel++]; break;
                case 14:
                    for (int j = 0; j < it.Size; j++)
                    {
                        at += (int)rgbBytes[channel++];
                    }
                    break;
            }
        }

        // The count stored in the chunk may differ from take, so the smaller one wins. Point 0 was
        // already yielded, so decoding starts at 1.
        long total = Math.Min(n, points);
        for (long written = 1; written < total; written++)
        {
            point.Next(record);
            rgb?.Next(record.AsSpan(rgbAt, 6), point.Current);
            yield return 0;
        }
    }
}
