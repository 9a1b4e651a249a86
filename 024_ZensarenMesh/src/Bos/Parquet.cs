using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using static Zensaren.Mesh.Bos.Thrift;

namespace Zensaren.Mesh.Bos;

/// <summary>The Apache Parquet encoding: what the dataset formats keep their rows in. Zensaren reads
/// flat (unnested) columns — the footer, the schema and the pages: the plain encoding, the dictionary,
/// run-length and bit-packed, delta bit-packing, in V1 and V2 data pages — and writes them.</summary>
public static partial class Parquet
{
    /// <summary>Reads one Parquet file's columns, in file order. Every failure — a file that is not
    /// Parquet, a footer whose bytes lie, a page whose values do not fill it — comes back as an
    /// InvalidDataException, not as whatever happened to break first. The values a column chunk may
    /// claim are bounded by the file's own size, so a small file cannot make the reader allocate
    /// gigabytes before it has looked at the data.</summary>
    public static List<ParquetColumn> Read(byte[] file)
    {
        // Every exception type a malformed page can raise while decoding is folded into one
        // InvalidDataException, so callers only need to catch that one; any other exception type
        // still escapes as it is.
        try { return ReadColumns(file); }
        // a page or its metadata that does not hold what it says trips over one of these
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or OverflowException or NullReferenceException or InvalidCastException)
        { throw new InvalidDataException("it is damaged (a page or its metadata does not hold what it says)"); }
    }

    private static List<ParquetColumn> ReadColumns(byte[] file)
    {
        // Twelve bytes is the least a file can be: the leading magic, the footer length and the
        // trailing magic. A file that fails either magic check is refused before anything else is
        // read.
        if (file.Length < 12 || !file.AsSpan(0, 4).SequenceEqual(Magic) || !file.AsSpan(file.Length - 4).SequenceEqual(Magic))
            throw new InvalidDataException("not a Parquet file");
        // The four bytes before the trailing magic give the footer's length, and the footer sits
        // directly in front of them.
        int footerLength = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(file.Length - 8));
        // A zero, negative or oversized length would place the footer before the leading magic or
        // outside the file, so it is refused before the reader starts.
        if (footerLength <= 0 || footerLength > file.Length - 12) throw new InvalidDataException("its metadata is damaged");

        var metadata = new Reader(file, file.Length - 8 - footerLength).ReadStruct();
        var schema = metadata.Items(2).OfType<Fields>().ToList();   // repeated SchemaElement (2): element 0 is the root
        if (schema.Count == 0) throw new InvalidDataException("it has no schema");
        var leaves = schema.Skip(1).ToList();
        // A schema element with children (field 5), or a REPEATED one (field 3 is 2), makes the file
        // nested, and this reader refuses the whole file rather than reading only part of it.
        if (leaves.Any(s => s.Int(5) > 0 || s.Int(3) == 2)) throw new InvalidDataException("it has nested columns, which Zensaren does not read");
        var columns = leaves.Select(s => new ParquetColumn(s.Text(4) ?? "")).ToList();  // num_children 0: a leaf
        // Each leaf gets one list of per-row-group arrays, and the lists are joined once every row
        // group has been read.
        var chunks = leaves.Select(_ => new List<Array>()).ToList();
        foreach (var s in leaves)                       // a column declared 8 bits wide: the logical type's integer
            columns[leaves.IndexOf(s)].Byte =          // width (field 10, then its field 10), or the legacy
                s.Sub(10)?.Sub(10) is { } legacy && legacy.Long(1) == 8
                || s.Int(6) is 11 or 15;               // converted type (field 6) UINT_8 or INT_8
        // how many values one column chunk may claim: in proportion to the file's size, at least a
        // million so a small file is never refused, and never more than an array can hold
        long budget = Math.Min(Array.MaxLength, Math.Max(1048576, file.Length * ValuesPerByte));

        // every chunk in file order — Parquet keeps column chunks in schema order within each row group
        foreach (var rowGroup in metadata.Items(4).OfType<Fields>())           // repeated RowGroup (4)
        {
            var rowChunks = rowGroup.Items(1).OfType<Fields>().ToList();       // field 1 of RowGroup is its column chunks
            // Chunks are matched to leaves by position. Any chunks beyond the leaf count are
            // ignored, and a row group with fewer chunks simply leaves those columns shorter.
            for (int i = 0; i < rowChunks.Count && i < leaves.Count; i++)
            {
                var md = rowChunks[i].Sub(3) ?? throw new InvalidDataException("a column chunk has no metadata");
                // Only OPTIONAL columns carry definition levels. REQUIRED columns are read as if
                // every slot were present; REPEATED ones were refused earlier.
                chunks[i].Add(ReadChunk(file, md, leaves[i].Int(3) == 1, budget));   // field 3 of SchemaElement: its repetition, 1 OPTIONAL
            }
        }

        for (int i = 0; i < columns.Count; i++)
            Assign(columns[i], leaves[i].Int(1), chunks[i]);                    // field 1 of SchemaElement: its physical type
        return columns;
    }

    /// <summary>PyArrow's defaults: INT32 and INT64, FLOAT and DOUBLE, BOOLEAN and BYTE_ARRAY (UTF-8
    /// — a written string that is not valid UTF-8 comes back mangled, which is what every Parquet
    /// reader does and why Zensaren never writes one of those). Nothing else.</summary>
    private static void Assign(ParquetColumn col, int type, List<Array> parts)
    {
        switch (type)
        {
            case Boolean: col.Bools = parts.SelectMany(p => (bool[])p).ToArray(); break;
            case Int32: col.Ints = parts.SelectMany(p => (int[])p).ToArray(); break;
            case Int64: col.Longs = parts.SelectMany(p => (long[])p).ToArray(); break;
            case Float: col.Floats = parts.SelectMany(p => (float[])p).ToArray(); break;
            case Double: col.Doubles = parts.SelectMany(p => (double[])p).ToArray(); break;
            case ByteArray: col.Strings = parts.SelectMany(p => (string[])p).ToArray(); break;
            default: throw new InvalidDataException($"column „{col.Name}” has a physical type ({type}) Zensaren does not read");
        }
    }

    private static Array ReadChunk(byte[] file, Fields md, bool optional, long budget)
    {
        int type = md.Int(1);                           // field 1 of ColumnMetaData: the physical type
        int codec = md.Int(4);                          // field 4: the codec every page of the chunk is compressed with
        long total = md.Long(5);                        // field 5: the values the chunk holds
        // For example, a 2,000-byte file gives max(1048576, 2000 × 1024) = 2,048,000 values at
        // most.
        if (total < 0 || total > budget)                // bounded by the file's size (ReadColumns)
            throw new InvalidDataException($"a column chunk claims {total} values, more than the file can hold");

        // field 11 of ColumnMetaData is the dictionary page's offset, which comes first when there is
        // one; a chunk without a dictionary may leave it out or hold 0 or -1 there, so only a positive one counts
        long start = md.TryGetValue(11, out var dictionaryOffset) && dictionaryOffset is long dictAt && dictAt > 0
            ? dictAt
            : md.Long(9);                               // field 9 of ColumnMetaData: the data pages' offset
        // The first page header must begin after the leading magic and before the footer-length
        // field.
        if (start < 4 || start >= file.Length - 8) throw new InvalidDataException("a column chunk starts outside the file");
        int at = (int)start;

        Array? dictionary = null;
        var parts = new List<Array>();
        long done = 0;
        while (done < total)
        {
            // a page tells its own length: its header, then its bytes; the next page follows them
            var rd = new Reader(file, at); var header = rd.ReadStruct(); at = rd.Position;
            long compressed = header.Long(3), uncompressed = header.Long(2);
            // This check lets the int casts below truncate nothing and keeps the span inside the
            // file.
            if (compressed < 0 || compressed > file.Length - at) throw new InvalidDataException("a page runs past the end of the file");
            if (uncompressed < 0 || uncompressed > Array.MaxLength) throw new InvalidDataException("a page claims an impossible size");
            var payload = file.AsSpan(at, (int)compressed);
            at += (int)compressed;

            switch (header.Int(1))                      // field 1 of PageHeader: the page type
            {
                // The dictionary replaces any earlier one, and only pages that come after it in
                // the chunk can use it.
                case 2:                                 // DICTIONARY_PAGE
                    var dict = header.Sub(7) ?? throw new InvalidDataException("a dictionary page has no header");   // 7: DictionaryPageHeader
                    var raw = Decompress(payload, codec, (int)uncompressed);
                    int dat = 0;
                    dictionary = PlainValues(raw, ref dat, type, dict.Int(1));                                       // 1: its value count
                    break;
                case 0:                                 // DATA_PAGE
                    var dp = header.Sub(5) ?? throw new InvalidDataException("a data page has no header");           // 5: DataPageHeader
                    // Rows caps the count at the values still owed, so a page cannot make the
                    // chunk run past its total.
                    int n = Rows(dp.Long(1), total - done);       // 1: its value count
                    var body = Decompress(payload, codec, (int)uncompressed);
                    int o = 0;
                    bool[]? defined = null;
                    if (optional)
                    {
                        // V1 pages put a 4-byte length in front of the definition-level runs.
                        // There are no repetition levels to skip, because nested columns were
                        // refused earlier.
                        int length = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(o)); o += 4;   // one bit wide: 0 undefined, 1 defined
                        if (length < 0 || length > body.Length - o) throw new InvalidDataException("a page's definition levels run past it");
                        defined = Hybrid(body.AsSpan(o, length), 1, n).Select(v => v == 1).ToArray(); o += length;
                    }
                    parts.Add(Page(body, o, dp.Int(2), type, n, defined, dictionary));
                    done += n;
                    break;
                case 3:                                 // DATA_PAGE_V2
                    // the level runs travel uncompressed, before the data, and the data section's
                    // own flag says whether it is compressed
                    var dv = header.Sub(8) ?? throw new InvalidDataException("a data page has no header");          // 8: DataPageHeaderV2
                    int nv = Rows(dv.Long(1), total - done);
                    int dl = dv.Int(5), rl = dv.Int(6);          // 5: definition level bytes, 6: repetition level bytes
                    // The sums are taken as long so that two large positive ints cannot wrap
                    // around and get past this check.
                    if (dl < 0 || rl < 0 || (long)dl + (long)rl > payload.Length) throw new InvalidDataException("a page's levels run past it");
                    var levels = payload[..(rl + dl)];           // level bytes are NOT compressed — skip the rep-levels and read the def-levels straight
                    bool[]? definedV = optional && dl > 0 ? Hybrid(levels.Slice(rl, dl), 1, nv).Select(v => v == 1).ToArray() : null;
                    var data = payload[(rl + dl)..];
                    // The uncompressed size counts the level bytes, so they are subtracted to get
                    // the size of the data section alone. The result is clamped at 0.
                    var bytesV = dv.Bool(7, true) ? Decompress(data, codec, (int)Math.Max(0, uncompressed - rl - dl)) : data.ToArray();   // 7: is_compressed (absent: true)
                    parts.Add(Page(bytesV, 0, dv.Int(4), type, nv, definedV, dictionary));                          // 4: the data encoding
                    done += nv;
                    break;
                // an unfamiliar PageType (an index page…) is skipped by its own length
            }
        }
        return Concat(type, parts);
    }

    /// <summary>A page's claimed value count, checked against what is left of the column chunk it
    /// belongs to — both readers size their arrays from it, so without this a page with any
    /// non-negative count gets one allocated before anything has looked at its bytes.</summary>
    private static int Rows(long n, long left)
    {
        // Because n can be no larger than left, and left is no larger than the budget, the cast to
        // int cannot overflow.
        if (n < 0 || n > left) throw new InvalidDataException($"a page claims {n} values, more than its column chunk has left ({left})");
        return (int)n;
    }

    private static Array Concat(int type, List<Array> parts) => type switch                        // each page arrives as one TYPED array
    {
        Boolean => parts.SelectMany(p => (bool[])p).ToArray(),
        Int32 => parts.SelectMany(p => (int[])p).ToArray(),
        Int64 => parts.SelectMany(p => (long[])p).ToArray(),
        Float => parts.SelectMany(p => (float[])p).ToArray(),
        Double => parts.SelectMany(p => (double[])p).ToArray(),
        ByteArray => parts.SelectMany(p => (string[])p).ToArray(),
        _ => throw new InvalidDataException($"a physical type ({type}) Zensaren does not read"),
    };

    /// <summary>A data page's values, as an array of the column's own type, with the slots the
    /// definition levels said absent left at their default.</summary>
    private static Array Page(byte[] data, int at, int encoding, int type, int n, bool[]? defined, Array? dictionary)
    {
        // For example, with levels 1,0,1,1 the value is 3: the encoding holds three values that
        // fill four slots.
        int present = defined?.Count(p => p) ?? n;       // the levels count every slot; the encoding only the present ones
        Array values;
        switch (encoding)
        {
            case Plain: values = PlainValues(data, ref at, type, present); break;
            case PlainDictionary or RleDictionary:
                if (dictionary == null) throw new InvalidDataException("a dictionary-encoded page has no dictionary");
                if (at >= data.Length) throw new InvalidDataException("a dictionary-encoded page is empty");
                // A width of 0 is allowed: every index then decodes as 0, which picks the
                // dictionary's only entry.
                int width = data[at];                   // one byte: how wide the indices are
                var indices = Hybrid(data.AsSpan(at + 1), width, present);
                values = Array.CreateInstance(dictionary.GetType().GetElementType()!, present);
                // An index outside the dictionary makes GetValue throw, and Read reports that as
                // damage.
                for (int i = 0; i < present; i++) values.SetValue(dictionary.GetValue(indices[i]), i);
                break;
            case Rle when type == Boolean:
                int length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));   // the booleans repeat a length before their runs
                if (length < 0 || length > data.Length - at - 4) throw new InvalidDataException("a page's booleans run past it");
                values = Hybrid(data.AsSpan(at + 4, length), 1, present).Select(v => v == 1).ToArray();
                break;
            case DeltaBinaryPacked:
                // Delta always gives back longs. Int32 columns are narrowed by an unchecked cast,
                // which keeps the low 32 bits.
                var deltas = Delta(data, ref at, present);
                values = type switch
                {
                    Int64 => deltas,                                 // already the column's own type
                    Int32 => deltas.Select(v => (int)v).ToArray(),   // narrow it back to the column's own type
                    _ => throw new InvalidDataException("DELTA_BINARY_PACKED on a non-integer column"),
                };
                break;
            default: throw new InvalidDataException($"an encoding ({encoding}) Zensaren does not read");
        }
        if (defined == null) return values;
        var withGaps = Array.CreateInstance(values.GetType().GetElementType()!, n);   // a gap where the levels say the value is absent
        // The p-th present value goes to the i-th defined slot. Undefined slots keep the element
        // type's default: 0, false or null.
        for (int i = 0, p = 0; i < n; i++) if (defined[i]) withGaps.SetValue(values.GetValue(p++), i);
        return withGaps;
    }

    private static Array PlainValues(byte[] data, ref int at, int type, int n)
    {
        long width = type switch { Int32 or Float or ByteArray => 4, Int64 or Double => 8, _ => 0 };   // a 0 the switch below never reads bytes for
        // n * width is computed in long because width is long, so a huge n cannot wrap past the
        // bounds check. ByteArray's 4 is only the smallest each string can need.
        long needed = type == Boolean ? (n + 7L) / 8 : n * width;
        if (n < 0 || needed > data.Length - at) throw new InvalidDataException($"a page claims {n} values, more than its {data.Length - at} bytes hold");
        switch (type)
        {
            case Int32: var iv = new int[n]; for (int i = 0; i < n; i++, at += 4) iv[i] = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at)); return iv;
            case Int64: var lv = new long[n]; for (int i = 0; i < n; i++, at += 8) lv[i] = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(at)); return lv;
            case Float: var fv = new float[n]; for (int i = 0; i < n; i++, at += 4) fv[i] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(at)); return fv;
            case Double: var dv = new double[n]; for (int i = 0; i < n; i++, at += 8) dv[i] = BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(at)); return dv;
            case Boolean:
                var bv = new bool[n];                                // one bit a value, the lowest bit of each byte first
                // Value i is bit i mod 8 of byte i / 8. For example, i = 10 reads bit 2 of byte 1.
                for (int i = 0; i < n; i++) bv[i] = (data[at + (i >> 3)] >> (i & 7) & 1) == 1;
                at += (n + 7) / 8;                                   // a partly filled last byte still counts whole
                return bv;
            case ByteArray:
                var sv = new string[n];
                for (int i = 0; i < n; i++)
                {
                    int length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at)); at += 4;
                    // This comparison is done in int. A length near int.MaxValue can make at +
                    // length overflow to a negative number and slip past it, and GetString then
                    // throws instead, which Read still reports as damage.
                    if (length < 0 || at + length > data.Length) throw new InvalidDataException("a string runs past its page");
                    sv[i] = Encoding.UTF8.GetString(data, at, length);
                    at += length;
                }
                return sv;
            default: throw new InvalidDataException($"a physical type ({type}) Zensaren does not read");
        }
    }

    /// <summary>THE RLE/BIT-PACKING HYBRID (the spec's "RLE_BITPACKED_HYBRID"): levels, dictionary
    /// indices and booleans. bit width 0 is legitimate (a single-value dictionary needs no bits), and
    /// the repeated value then takes no bytes — only the run count says how many.</summary>
    private static int[] Hybrid(ReadOnlySpan<byte> data, int width, int n)
    {
        if (width is < 0 or > 32) throw new InvalidDataException($"a page's values are {width} bits wide");
        var output = new int[n];
        // A repeated value takes the smallest whole number of bytes that holds width bits. For
        // example, width 9 takes 2 bytes.
        int at = 0, p = 0, repeatBytes = (width + 7) / 8;
        // If the data runs out before n values, the slots that remain stay 0.
        while (p < n && at < data.Length)
        {
            ulong header = 0;                            // an unsigned varint: its lowest bit says which kind of run follows
            for (int shift = 0; ; shift += 7)
            {
                byte b = data[at++];
                header |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
            }
            if ((header & 1) == 1)
            {
                // The header counts groups of eight values, and each group takes width bytes.
                // Comparing the group count with the bytes left is a coarse limit, and the reads
                // below can still index past the span and throw.
                if ((header >> 1) > (ulong)(data.Length - at)) throw new InvalidDataException("a bit-packed run is longer than its page");
                int groups = (int)(header >> 1);         // eight values per group
                int total = groups * 8;
                long bit = 0;
                for (int k = 0; k < total; k++)
                {
                    int value = 0;
                    for (int b = 0; b < width; b++, bit++)   // the LSB-first bit order, one value at a time: a value need not start on a byte
                        if ((data[at + (int)(bit >> 3)] >> (int)(bit & 7) & 1) == 1) value |= 1 << b;
                    if (p < n) output[p++] = value;
                }
                // Eight values of width bits make exactly width bytes per group. For example, 2
                // groups at width 3 take 6 bytes.
                at += groups * width;
            }
            else
            {
                // Values beyond n are dropped, so a long run cannot write past the output.
                int count = (int)Math.Min(header >> 1, (ulong)(n - p));
                int value = 0;
                for (int b = 0; b < repeatBytes; b++) value |= data[at + b] << (8 * b);   // little-endian
                at += repeatBytes;
                for (int k = 0; k < count && p < n; k++) output[p++] = value;
            }
        }
        return output;
    }

    /// <summary>DELTA_BINARY_PACKED (the spec's encoding 5): a header — block size, miniblocks per
    /// block, value count, first value — then blocks, each a minimum delta, one bit width for every
    /// miniblock and the packed deltas. No more values come out than the page holds.</summary>
    private static long[] Delta(byte[] data, ref int at, int n)
    {
        ulong Uv(ref int p) { ulong r = 0; int sh = 0; while (true) { byte b = data[p++]; r |= (ulong)(b & 0x7F) << sh; if ((b & 0x80) == 0) return r; sh += 7; } }
        long ZigZag(ref int p) { ulong r = Uv(ref p); return (long)(r >> 1) ^ -(long)(r & 1); }
        // The header's own value count is capped at n, the count the page claims.
        ulong block = Uv(ref at), miniblocks = Uv(ref at), total = Math.Min(Uv(ref at), (ulong)Math.Max(n, 0));
        // a block of at most a million values, split into a whole number of non-empty miniblocks

        if (block == 0 || block > 1048576 || miniblocks == 0 || miniblocks > block || block % miniblocks != 0)
            throw new InvalidDataException("a DELTA_BINARY_PACKED page has a damaged header");
        int widths = (int)miniblocks;                    // one bit width for each miniblock of a block
        var output = new long[Math.Max(n, 0)];
        if (total == 0 || n == 0) return output;
        // The first value is stored on its own, as a zigzag varint. Every later value adds a delta
        // to the one before it.
        long last = ZigZag(ref at);
        output[0] = last;
        int p = 1, perMiniblock = (int)block / widths;
        while ((uint)p < total && p < n)
        {
            long minDelta = ZigZag(ref at);              // each block restates its minimum delta and the width of each miniblock's packed deltas
            // The width bytes are copied because at moves forward as the miniblocks are read.
            var bits = data.AsSpan(at, widths).ToArray();
            at += widths;
            for (int i = 0; i < widths && (uint)p < total && p < n; i++)
            {
                byte bitWidth = bits[i];
                if (bitWidth > 64) throw new InvalidDataException("a DELTA_BINARY_PACKED miniblock is wider than 64 bits");
                long bit = 0;
                for (int k = 0; k < perMiniblock && (uint)p < total && p < n; k++)
                {
                    ulong value = 0;
                    for (int b = 0; b < bitWidth; b++, bit++) if ((data[at + (int)(bit >> 3)] >> (int)(bit & 7) & 1) == 1) value |= 1UL << b;
                    // Each delta is the block's minimum plus the packed offset, and the sum wraps
                    // silently in unchecked arithmetic.
                    last += minDelta + (long)value;
                    output[p++] = last;
                }
                // A miniblock's bytes are its value count times its bit width, divided by eight.
                // For example, 32 values at width 5 take 20 bytes.
                at += perMiniblock * bitWidth / 8;
            }
        }
        return output;
    }

    /// <summary>What a column holds, classified the way the writer stores it. The dataset formats
    /// build columns whose values are only ever one of these.</summary>
    private static (int Type, bool Optional) TypeOf(ParquetColumn c) =>   // a declared-but-empty column has no values to say anything about — it is a number
        c.Strings != null ? (ByteArray, true)
        : c.Ints != null ? (Int32, false)
        : c.Longs != null ? (Int64, false)
        : c.Floats != null ? (Float, false)
        : c.Doubles != null ? (Double, false)
        : c.Bools != null ? (Boolean, false)
        : (Int32, false);

    /// <summary>A column's values in the plain encoding: little-endian numbers, booleans one bit a
    /// value, strings as a length and their UTF-8 bytes (a missing string is left to the levels).</summary>
    private static void WritePlain(Stream o, ParquetColumn c, int type)
    {
        Span<byte> buffer = stackalloc byte[8];
        switch (type)
        {
            case Int32:
                // A column with no values of any kind reaches here as Int32 through TypeOf, so
                // null Ints is written as no values.
                foreach (int v in c.Ints ?? Array.Empty<int>()) { BinaryPrimitives.WriteInt32LittleEndian(buffer, v); o.Write(buffer[..4]); }
                break;
            case Int64:
                foreach (long v in c.Longs!) { BinaryPrimitives.WriteInt64LittleEndian(buffer, v); o.Write(buffer); }
                break;
            case Float:
                foreach (float v in c.Floats!) { BinaryPrimitives.WriteSingleLittleEndian(buffer, v); o.Write(buffer[..4]); }
                break;
            case Double:
                foreach (double v in c.Doubles!) { BinaryPrimitives.WriteDoubleLittleEndian(buffer, v); o.Write(buffer); }
                break;
            case Boolean:
                var bools = c.Bools!;
                for (int i = 0; i < bools.Length; i += 8)
                {
                    byte packed = 0;
                    for (int b = 0; b < 8 && i + b < bools.Length; b++)
                        if (bools[i + b]) packed |= (byte)(1 << b);
                    o.WriteByte(packed);
                }
                break;
            case ByteArray:
                foreach (string s in c.Strings!)
                {
                    // A null string writes nothing here; the definition levels are left to record
                    // that it is absent.
                    if (s == null) continue;
                    byte[] bytes = Encoding.UTF8.GetBytes(s);
                    BinaryPrimitives.WriteInt32LittleEndian(buffer, bytes.Length);
                    o.Write(buffer[..4]);
                    o.Write(bytes);
                }
                break;
        }
    }

    /// <summary>A page's bytes in the codec asked for, when that is Brotli and the platform has it;
    /// otherwise as they are, and the codec says so.</summary>
    private static (byte[] Bytes, int Codec) Compress(byte[] raw, int codec)
    {
        // An empty page, or any codec other than Brotli, is written uncompressed, and the returned
        // codec says so.
        if (codec != Brotli || raw.Length == 0) return (raw, Uncompressed);
        try
        {
            var buffer = new byte[BrotliEncoder.GetMaxCompressedLength(raw.Length)];
            // The arguments are quality 6 and a window of 22 bits. If the compression fails, the
            // page is written uncompressed.
            if (BrotliEncoder.TryCompress(raw, buffer, out int written, 6, 22)) return (buffer[..written], Brotli);
        }
        catch (PlatformNotSupportedException) { }
        return (raw, Uncompressed);
    }

    private static void WriteVarint(Stream o, ulong v)
    {
        // This writes an unsigned LEB128 varint: seven bits per byte, low bits first, with the
        // high bit set on every byte except the last.
        for (; v >= 0x80; v >>= 7) o.WriteByte((byte)(v | 0x80));
        o.WriteByte((byte)v);
    }

    private static readonly byte[] Magic = "PAR1"u8.ToArray();

    // Parquet's physical types, encodings and codecs: the numbers parquet.thrift gives them
    private const int Boolean = 0, Int32 = 1, Int64 = 2,   // Parquet's physical types: parquet.thrift's order
                          Float = 4, Double = 5, ByteArray = 6;
    private const int Plain = 0,                     // the encodings a column's values ride in
                          PlainDictionary = 2, Rle = 3, BitPacked = 4, DeltaBinaryPacked = 5, RleDictionary = 8;
    public const int Uncompressed = 0, Snappy = 1, Gzip = 2, Brotli = 4;   // the codecs a column chunk's pages may be in
    /// <summary>
    /// This ratio scales the value budget in ReadColumns. Lowering it makes larger chunks in small
    /// files fail to read.
    /// </summary>
    public const long ValuesPerByte = 1024;          // how many values a column chunk may claim for each byte of the file it is in
}
