/*
 * Opens a PDF from its bytes and records where each numbered object lives: a byte offset in
 * _offsets, or a slot in an object stream in _packed. Objects are then read lazily through Get and
 * cached. Load follows the startxref chain back through Prev and XRefStm sections, and the first
 * section to name an object wins, so newer revisions hide older ones. If that chain fails or
 * yields no catalog, Scan rebuilds the offsets by searching the text for object headers. Reading
 * one object can need others (an indirect Length, an object stream), so Get guards against loops,
 * while Decoded undoes stream filters and Pages walks the page tree.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Zensaren.Platform.Cde.PdfRemarks;

/// <summary>
/// A PDF file opened for reading: its cross-reference (tables, streams and object streams, with
/// the earlier revisions they point back to), its trailer and its page tree. A file whose
/// cross-reference is damaged is read by scanning its objects instead. What cannot be read is
/// said in <see cref="Warnings"/>; only a file that is no PDF at all throws.
/// </summary>
public sealed partial class PdfDocument
{
    /// <summary>One page: its dictionary (with the resources it inherits), its boxes as [x0 y0 x1 y1] and its turn in degrees.</summary>
    public sealed record Page(PdfDict Dict, double[] MediaBox, double[]? CropBox, int Rotate);

    /// <summary>
    /// The whole file; every lexer and every stream slice reads from these bytes.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// Object number to the byte offset of its "n g obj" header.
    /// </summary>
    private readonly Dictionary<int, long> _offsets = [];
    /// <summary>
    /// Object number to the number of the object stream holding it and its index within that
    /// stream.
    /// </summary>
    private readonly Dictionary<int, (int Stream, int Index)> _packed = [];
    /// <summary>
    /// Objects already read; only non-null results are stored, so a missing object is looked up
    /// again on each call.
    /// </summary>
    private readonly Dictionary<int, PdfObj> _objects = [];
    /// <summary>
    /// Numbers whose reading is under way; Get gives null for a number found here.
    /// </summary>
    private readonly HashSet<int> _loading = [];

    public List<string> Warnings { get; } = [];
    public PdfDict Trailer { get; private set; } = PdfDict.Empty();

    private PdfDocument(byte[] data) => _data = data;

    /// <summary>
    /// Only the first 1024 bytes are searched for the header marker, so some bytes may come before
    /// it.
    /// </summary>
    public static PdfDocument Load(byte[] data)
    {
        var head = Encoding.Latin1.GetString(data, 0, Math.Min(data.Length, 1024));
        if (!head.Contains("%PDF-")) throw new FormatException("the file does not start as a PDF");
        var doc = new PdfDocument(data);
        // Only the listed exception kinds fall back to scanning; any other kind passes out of
        // Load.
        try { doc.ReadCrossReference(); }
        catch (Exception e) when (e is FormatException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
        {
            doc.Warnings.Add("The cross-reference could not be read (" + e.Message + "): the objects were scanned instead.");
            // Emptying the maps makes the check below run Scan, which fills them afresh rather
            // than on top of a half-read chain.
            doc._offsets.Clear(); doc._packed.Clear();
        }
        // Scan also runs when the chain was read but its Root does not resolve to a dictionary.
        if (doc._offsets.Count == 0 || doc.Dict(doc.Trailer["Root"]) is null) doc.Scan();
        if (doc.Dict(doc.Trailer["Root"]) is null) throw new FormatException("the file has no document catalog");
        return doc;
    }

    // ---- the cross-reference ------------------------------------------------------

    private void ReadCrossReference()
    {
        // The last startxref is taken because appended revisions put their pointer after the older
        // ones.
        var at = LastIndexOf("startxref");
        if (at < 0) throw new FormatException("no startxref");
        var lex = new PdfLexer(_data, at + 9);
        // Nine is the length of "startxref". A token that is no number gives -1, which ends the
        // loop at once and leaves _offsets empty, so Load scans.
        var offset = lex.Parse(0) is PdfNumber n ? (long)n.Value : -1;
        // Stops a Prev chain that loops back to a section already read, and stops an XRefStm from
        // being read twice.
        var seen = new HashSet<long>();
        var trailers = new List<PdfDict>();
        // Sections are visited newest first, which is why entries already present are never
        // overwritten below.
        while (offset >= 0 && offset < _data.Length && seen.Add(offset))
        {
            var trailer = Section(offset);
            trailers.Add(trailer);
            // A hybrid file keeps its compressed entries in a stream beside the table.
            if (trailer["XRefStm"] is PdfNumber stm && seen.Add((long)stm.Value)) Section((long)stm.Value);
            // A trailer without Prev ends the chain.
            offset = trailer["Prev"] is PdfNumber prev ? (long)prev.Value : -1;
        }
        // The newest trailer's keys win; older ones fill in what it leaves out.
        var map = new Dictionary<string, PdfObj>();
        foreach (var t in trailers)
            foreach (var (k, v) in t.Map)
                map.TryAdd(k, v);
        // Prev and XRefStm describe a single section, so they are not kept in the merged trailer.
        map.Remove("Prev"); map.Remove("XRefStm");
        Trailer = new PdfDict(map);
    }

    /// <summary>Reads one cross-reference section (a table or a stream) into the offsets not yet known, and gives its trailer.</summary>
    private PdfDict Section(long offset)
    {
        var lex = new PdfLexer(_data, (int)offset);
        var first = lex.Parse(0);
        // A classic table: the "xref" keyword, then subsections of "start count" followed by count
        // entries.
        if (first is PdfKeyword { Value: "xref" })
        {
            while (true)
            {
                var start = lex.Parse(0);
                // The dictionary after "trailer" ends the table; a missing one becomes an empty
                // dictionary.
                if (start is PdfKeyword { Value: "trailer" }) return lex.Parse(0) as PdfDict ?? PdfDict.Empty();
                if (start is not PdfNumber s || lex.Parse(0) is not PdfNumber count) throw new FormatException("a damaged xref table");
                for (var i = 0; i < (int)count.Value; i++)
                {
                    // Each entry is three tokens: offset, generation and the n or f kind. The
                    // generation is read and dropped.
                    var off = lex.Parse(0); lex.Parse(0); var kind = lex.Parse(0);
                    if (off is not PdfNumber o) throw new FormatException("a damaged xref entry");
                    var num = (int)s.Value + i;
                    // Only in-use entries are kept, and only for numbers no newer section has
                    // named. A subsection "10 3" covers objects 10, 11 and 12.
                    if (kind is PdfKeyword { Value: "n" } && !_offsets.ContainsKey(num) && !_packed.ContainsKey(num)) _offsets[num] = (long)o.Value;
                }
            }
        }
        // A cross-reference stream: "n g obj << /Type /XRef ... >> stream".
        lex.Pos = (int)offset;
        // Not a table, so it must be an indirect stream object whose Type is XRef.
        if (ReadIndirect(lex) is not PdfStream xs || Name(xs.Dict["Type"]) != "XRef") throw new FormatException("no xref at startxref");
        var w = Numbers(xs.Dict["W"]) ?? throw new FormatException("an xref stream without W");
        var bytes = Decoded(xs) ?? throw new FormatException("an xref stream that cannot be decoded");
        // Index holds pairs of first number and count; without it one run from 0 to Size is
        // assumed.
        var index = Numbers(xs.Dict["Index"]) ?? [0, Number(xs.Dict["Size"]) ?? 0];
        // Each row is w0+w1+w2 bytes; p is the row's start in the decoded data.
        int w0 = (int)w[0], w1 = (int)w[1], w2 = w.Length > 2 ? (int)w[2] : 0, row = w0 + w1 + w2, p = 0;
        for (var k = 0; k + 1 < index.Length; k += 2)
            for (var i = 0; i < (int)index[k + 1] && p + row <= bytes.Length; i++, p += row)
            {
                // Reads a big-endian field of the row. With W [1 2 1], the row 01 00 10 00 gives
                // type 1 and offset 0x0010, which is 16.
                long Field(int from, int len) { long v = 0; for (var j = 0; j < len; j++) v = v * 256 + bytes[p + from + j]; return v; }
                // A zero-width type field means every row is type 1.
                var type = w0 == 0 ? 1 : Field(0, w0);
                var num = (int)index[k] + i;
                // Numbers a newer section gave are kept, and type 0 (free) rows set nothing.
                if (_offsets.ContainsKey(num) || _packed.ContainsKey(num)) continue;
                // Type 1 stores the offset. Type 2 stores the object stream's number and the index
                // within it.
                if (type == 1) _offsets[num] = Field(w0, w1);
                else if (type == 2) _packed[num] = ((int)Field(w0, w1), (int)Field(w0 + w1, w2));
            }
        // A cross-reference stream's dictionary doubles as the trailer.
        return xs.Dict;
    }

    /// <summary>Finds every "n g obj" in the file, the later one of a number winning, and the last trailer or catalog.</summary>
    private void Scan()
    {
        // Latin-1 maps each byte to one char, so a string index equals a byte offset.
        var text = Encoding.Latin1.GetString(_data);
        foreach (Match m in ObjectHeader().Matches(text))
            _offsets[int.Parse(m.Groups[1].Value)] = m.Index + (m.Value.Length - m.Value.TrimStart().Length);
        // Objects cached while the old offsets were in use are dropped, so Get reads them again
        // from the scanned ones.
        _objects.Clear();
        var map = new Dictionary<string, PdfObj>();
        // Walks back from the last "trailer" keyword and stops at the first whose dictionary has
        // Root. The at > 0 test keeps LastIndexOf from being given -1.
        for (var at = text.LastIndexOf("trailer", StringComparison.Ordinal); at >= 0 && map.Count == 0; at = at > 0 ? text.LastIndexOf("trailer", at - 1, StringComparison.Ordinal) : -1)
            if (new PdfLexer(_data, at + 7).Parse(0) is PdfDict t && t.Has("Root"))
                foreach (var (k, v) in t.Map) map[k] = v;
        // Without a trailer, objects are tried in rising number order for an XRef stream carrying
        // Root, or else a Catalog dictionary.
        if (!map.ContainsKey("Root"))
            foreach (var num in _offsets.Keys.Order())
            {
                var o = Get(num);
                if (o is PdfStream { Dict: var d } && Name(d["Type"]) == "XRef" && d.Has("Root")) { foreach (var (k, v) in d.Map) map[k] = v; break; }
                if (o is PdfDict c && Name(c["Type"]) == "Catalog") { map["Root"] = new PdfRef(num, 0); break; }
            }
        // Packed objects are found through the object streams the scan met.
        foreach (var num in _offsets.Keys.ToList())
            if (Get(num) is PdfStream { Dict: var sd } os && Name(sd["Type"]) == "ObjStm")
                foreach (var (obj, i) in Header(os))
                    _packed.TryAdd(obj, (num, i));
        // As in ReadCrossReference, the section links are not part of the merged trailer.
        map.Remove("Prev"); map.Remove("XRefStm");
        Trailer = new PdfDict(map);
    }

    /// <summary>
    /// The lookbehind keeps a match from starting inside a longer number, so "112 0 obj" is never
    /// also read as object 12.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9])(\d+)\s+(\d+)\s+obj\b")]
    private static partial Regex ObjectHeader();

    /// <summary>
    /// Searches the raw bytes, with no decoding of the whole file.
    /// </summary>
    private int LastIndexOf(string s)
    {
        var t = Encoding.ASCII.GetBytes(s);
        return _data.AsSpan().LastIndexOf(t);
    }

    // ---- objects --------------------------------------------------------------------

    /// <summary>The object of a number, or null where the file has none.</summary>
    public PdfObj? Get(int num)
    {
        if (_objects.TryGetValue(num, out var known)) return known;
        if (!_loading.Add(num)) return null;   // an object that refers to itself through its length
        try
        {
            PdfObj? o = null;
            // An offset outside the file is treated like no offset, and the object stream is tried
            // next.
            if (_offsets.TryGetValue(num, out var off) && off >= 0 && off < _data.Length)
                o = ReadIndirect(new PdfLexer(_data, (int)off));
            else if (_packed.TryGetValue(num, out var packed))
                o = FromStream(packed.Stream, packed.Index);
            // A null result is not cached, so the lookup is repeated on a later call.
            if (o is not null) _objects[num] = o;
            return o;
        }
        catch (Exception e) when (e is FormatException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
        {
            // The failure is noted and null is returned, so callers see the object as missing.
            Warnings.Add($"Object {num} could not be read ({e.Message}).");
            return null;
        }
        finally { _loading.Remove(num); }
    }

    /// <summary>Reads "n g obj ... endobj" at the lexer, a stream's bytes included.</summary>
    private PdfObj? ReadIndirect(PdfLexer lex)
    {
        // The object and generation numbers at the offset are not compared with the number asked
        // for.
        if (lex.Parse(0) is not PdfNumber || lex.Parse(0) is not PdfNumber || lex.Parse(0) is not PdfKeyword { Value: "obj" })
            throw new FormatException("no object where the cross-reference points");
        var o = lex.Parse(0);
        if (o is not PdfDict dict) return o;
        // The position is saved so that a dictionary not followed by "stream" leaves the lexer
        // right after it.
        var back = lex.Pos;
        if (lex.Parse(0) is not PdfKeyword { Value: "stream" }) { lex.Pos = back; return dict; }
        // The data begins after the end of the "stream" line.
        var start = lex.Pos;
        // The line end after the keyword (CR LF, LF or CR) is not part of the data.
        if (start < lex.Length && _data[start] == 13) start++;
        if (start < lex.Length && _data[start] == 10) start++;
        // An indirect Length calls Get, which may recurse; _loading stops a Length that leads back
        // to this object.
        var length = dict["Length"] is PdfRef r ? Number(Get(r.Num)) : Number(dict["Length"]);
        int end;
        var endAt = lex.IndexOf("endstream", start);
        // The declared length is used when it fits the file and "endstream" is absent, lies within
        // two bytes of its end, or follows it. With start 100, Length 50 and "endstream" at 151,
        // the gap is 1, so the data ends at 150.
        if (length is { } len && len >= 0 && start + (long)len <= _data.Length
            && (endAt < 0 || Math.Abs(endAt - (start + (int)len)) <= 2 || new PdfLexer(_data, start + (int)len).Parse(0) is PdfKeyword { Value: "endstream" }))
            end = start + (int)len;
        else
        {
            // A wrong length: the data runs to "endstream", less the line end before it.
            end = endAt < 0 ? _data.Length : endAt;
            // LF is trimmed before CR, so a CR LF pair before "endstream" is removed whole.
            if (end > start && _data[end - 1] == 10) end--;
            if (end > start && _data[end - 1] == 13) end--;
        }
        return new PdfStream(dict, _data[start..end]);
    }

    /// <summary>The object numbers an object stream holds, with their place in it.</summary>
    private List<(int Num, int Index)> Header(PdfStream s)
    {
        // An object stream begins with N pairs of "number offset"; only the numbers and their
        // order are taken here.
        var list = new List<(int, int)>();
        var bytes = Decoded(s);
        if (bytes is null) return list;
        var lex = new PdfLexer(bytes);
        var n = (int)(Number(s.Dict["N"]) ?? 0);
        // The list stops early at the first pair that is not two numbers.
        for (var i = 0; i < n && lex.Parse(0) is PdfNumber num && lex.Parse(0) is PdfNumber; i++) list.Add(((int)num.Value, i));
        return list;
    }

    /// <summary>
    /// One entry per object stream: its decoded bytes and each member's absolute offset in them.
    /// </summary>
    private readonly Dictionary<int, (byte[] Bytes, List<long> Offsets)> _streams = [];

    /// <summary>The object at an index of an object stream.</summary>
    private PdfObj? FromStream(int stream, int index)
    {
        if (!_streams.TryGetValue(stream, out var unpacked))
        {
            if (Get(stream) is not PdfStream s || Decoded(s) is not { } bytes) return null;
            var lex = new PdfLexer(bytes);
            var n = (int)(Number(s.Dict["N"]) ?? 0);
            // Member offsets count from First. With First 40, the pair "7 15" puts object 7 at
            // byte 55.
            var first = (long)(Number(s.Dict["First"]) ?? 0);
            var offsets = new List<long>();
            for (var i = 0; i < n && lex.Parse(0) is PdfNumber && lex.Parse(0) is PdfNumber off; i++) offsets.Add(first + (long)off.Value);
            _streams[stream] = unpacked = (bytes, offsets);
        }
        // An index past the header, or an offset past the data, gives null rather than an error.
        if (index < 0 || index >= unpacked.Offsets.Count || unpacked.Offsets[index] >= unpacked.Bytes.Length) return null;
        return new PdfLexer(unpacked.Bytes, (int)unpacked.Offsets[index]).Parse(0);
    }

    /// <summary>Follows references to the object they name; null for none or a missing one.</summary>
    public PdfObj? Resolve(PdfObj? o)
    {
        // At most 32 hops; a longer chain still ends on a PdfRef, which then reads as null.
        for (var i = 0; i < 32 && o is PdfRef r; i++) o = Get(r.Num);
        return o is PdfRef or PdfNull ? null : o;
    }

    /// <summary>A dictionary, or a stream's dictionary.</summary>
    public PdfDict? Dict(PdfObj? o) => Resolve(o) switch { PdfDict d => d, PdfStream s => s.Dict, _ => null };
    public PdfArray? Array(PdfObj? o) => Resolve(o) as PdfArray;
    public string? Name(PdfObj? o) => Resolve(o) is PdfName n ? n.Value : null;
    public double? Number(PdfObj? o) => Resolve(o) is PdfNumber n ? n.Value : null;

    /// <summary>An array's numbers; an item that is no number reads as NaN.</summary>
    public double[]? Numbers(PdfObj? o) => Array(o)?.Items.Select(x => Number(x) ?? double.NaN).ToArray();

    /// <summary>A text string, decoded (<see cref="PdfText.Decode"/>).</summary>
    public string? Text(PdfObj? o) => Resolve(o) is PdfString s ? PdfText.Decode(s.Bytes) : null;

    // ---- streams -----------------------------------------------------------------------

    /// <summary>A stream's data through its filters; null where a filter is one this reader does not undo (an image codec, encryption).</summary>
    public byte[]? Decoded(PdfStream s)
    {
        // Filter may be one name or an array; an item that is not a name becomes "" and matches no
        // filter.
        var filters = Resolve(s.Dict["Filter"]) switch
        {
            PdfName n => [n.Value],
            PdfArray a => a.Items.Select(x => Name(x) ?? "").ToList(),
            _ => new List<string>(),
        };
        // DP is the short key; parameters line up with filters by position, and missing ones are
        // null.
        var parms = Resolve(s.Dict["DecodeParms"] ?? s.Dict["DP"]) switch
        {
            PdfDict d => [d],
            PdfArray a => a.Items.Select(Dict).ToList(),
            _ => new List<PdfDict?>(),
        };
        var bytes = s.Raw;
        for (var i = 0; i < filters.Count; i++)
        {
            var p = i < parms.Count ? parms[i] : null;
            // Each filter's output feeds the next, in the listed order.
            bytes = filters[i] switch
            {
                "FlateDecode" or "Fl" => Predict(Inflate(bytes), p),
                "LZWDecode" or "LZW" => Predict(Lzw(bytes, (int)(Number(p?["EarlyChange"]) ?? 1)), p),
                "ASCIIHexDecode" or "AHx" => AsciiHex(bytes),
                "ASCII85Decode" or "A85" => Ascii85(bytes),
                "RunLengthDecode" or "RL" => RunLength(bytes),
                _ => null,
            };
            // A single filter this reader cannot undo makes the whole stream unreadable.
            if (bytes is null) return null;
        }
        return bytes;
    }

    /// <summary>zlib data inflated; what a truncated stream gives before its break is kept.</summary>
    private static byte[] Inflate(byte[] raw)
    {
        var o = new MemoryStream();
        // The zlib test checks for compression method 8 in the low nibble and for the first two
        // bytes, read as a 16-bit number, being a multiple of 31; 78 9C gives 30876, which is 31
        // times 996.
        try
        {
            // Some writers leave out the zlib header: raw deflate is tried then.
            using Stream z = raw.Length >= 2 && (raw[0] & 0x0F) == 8 && ((raw[0] << 8) | raw[1]) % 31 == 0
                ? new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress)
                : new DeflateStream(new MemoryStream(raw), CompressionMode.Decompress);
            var buffer = new byte[16384];
            int n;
            while ((n = z.Read(buffer, 0, buffer.Length)) > 0) o.Write(buffer, 0, n);
        }
        catch (InvalidDataException) { if (o.Length == 0) throw; }
        // Holds everything inflated before an error, if any bytes came out first.
        return o.ToArray();
    }

    /// <summary>Undoes a PNG or TIFF predictor.</summary>
    private byte[] Predict(byte[] data, PdfDict? p)
    {
        // Predictor 1 or lower means no prediction, 2 is TIFF, and higher values are PNG rows.
        var predictor = (int)(Number(p?["Predictor"]) ?? 1);
        if (predictor < 2) return data;
        int colors = (int)(Number(p?["Colors"]) ?? 1), bits = (int)(Number(p?["BitsPerComponent"]) ?? 8), columns = (int)(Number(p?["Columns"]) ?? 1);
        // bpp is at least one byte and row is rounded up to whole bytes. Colors 1, 8 bits and 5
        // columns give bpp 1 and row 5.
        int bpp = Math.Max(1, colors * bits / 8), row = (colors * bits * columns + 7) / 8;
        if (predictor == 2)
        {
            // TIFF prediction is undone only for 8-bit components; other depths come back as
            // given.
            if (bits != 8) return data;
            var t = (byte[])data.Clone();
            // Each byte gets the byte one pixel to its left added, row by row; byte addition wraps
            // mod 256.
            for (var r = 0; r * row < t.Length; r++)
                for (var i = r * row + bpp; i < Math.Min((r + 1) * row, t.Length); i++) t[i] += t[i - bpp];
            return t;
        }
        // In PNG form each row is one filter-type byte followed by row bytes, hence the step of
        // row + 1.
        var o = new List<byte>(data.Length);
        // The row above the first row is all zero.
        var prior = new byte[row];
        for (var at = 0; at < data.Length; at += row + 1)
        {
            var kind = data[at];
            var cur = new byte[row];
            // A short last row keeps zeros where data ran out, and the full row is still emitted.
            for (var i = 0; i < row && at + 1 + i < data.Length; i++)
            {
                var x = data[at + 1 + i];
                int left = i >= bpp ? cur[i - bpp] : 0, up = prior[i], corner = i >= bpp ? prior[i - bpp] : 0;
                // The cast wraps the sum mod 256, which is how the differences are undone.
                cur[i] = (byte)(kind switch
                {
                    1 => x + left,
                    2 => x + up,
                    3 => x + (left + up) / 2,
                    4 => x + Paeth(left, up, corner),
                    _ => x,
                });
            }
            o.AddRange(cur);
            prior = cur;
        }
        return o.ToArray();
    }

    /// <summary>
    /// Picks the neighbour nearest a+b-c, preferring a, then b, on ties. With a=10, b=20 and c=15,
    /// p is 15 and c wins with distance 0.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static byte[] AsciiHex(byte[] data)
    {
        // A '>' marks the end; anything after it is ignored.
        var end = System.Array.IndexOf(data, (byte)'>');
        // The data is wrapped in angle brackets so the lexer parses it as a hex string.
        var lex = new PdfLexer([(byte)'<', .. end < 0 ? data : data[..end], (byte)'>']);
        return lex.Parse(0) is PdfString s ? s.Bytes : [];
    }

    private static byte[] Ascii85(byte[] data)
    {
        var o = new List<byte>();
        var group = new List<int>(5);
        for (var i = 0; i < data.Length; i++)
        {
            var c = data[i];
            // '~' starts the "~>" end marker.
            if (c == '~') break;
            if (PdfLexer.IsSpace(c)) continue;
            // 'z' stands for four zero bytes, but only at the start of a group.
            if (c == 'z' && group.Count == 0) { o.AddRange([0, 0, 0, 0]); continue; }
            // Bytes outside the digit range are skipped.
            if (c is < (byte)'!' or > (byte)'u') continue;
            group.Add(c - '!');
            // Five base-85 digits make four bytes.
            if (group.Count == 5) { Emit(group, 4); group.Clear(); }
        }
        // A final group of k digits is padded with 84 and gives k-1 bytes; a single leftover digit
        // gives none.
        if (group.Count > 1)
        {
            var n = group.Count - 1;
            while (group.Count < 5) group.Add(84);
            Emit(group, n);
        }
        return o.ToArray();

        void Emit(List<int> g, int count)
        {
            // A long is needed because five digits can exceed the 32-bit range; the byte cast
            // keeps the low eight bits of each shift.
            long v = 0;
            foreach (var d in g) v = v * 85 + d;
            for (var k = 0; k < count; k++) o.Add((byte)(v >> (24 - 8 * k)));
        }
    }

    /// <summary>
    /// A length byte n below 128 copies the next n+1 bytes, above 128 repeats the next byte 257-n
    /// times (254 gives three copies), and 128 ends the data.
    /// </summary>
    private static byte[] RunLength(byte[] data)
    {
        var o = new List<byte>();
        for (var i = 0; i < data.Length;)
        {
            int n = data[i++];
            if (n == 128) break;
            if (n < 128) { for (var k = 0; k <= n && i < data.Length; k++) o.Add(data[i++]); }
            else if (i < data.Length) { for (var k = 0; k < 257 - n; k++) o.Add(data[i]); i++; }
        }
        return o.ToArray();
    }

    /// <summary>
    /// Codes 0 to 255 are single bytes, 256 clears the table and 257 ends the data; the two empty
    /// entries hold those slots.
    /// </summary>
    private static byte[] Lzw(byte[] data, int early)
    {
        var o = new List<byte>();
        var table = new List<byte[]>();
        void Reset() { table.Clear(); for (var i = 0; i < 256; i++) table.Add([(byte)i]); table.Add([]); table.Add([]); }
        Reset();
        // Codes start at 9 bits and grow to at most 12.
        int width = 9, bit = 0;
        byte[]? prev = null;
        while (bit + width <= data.Length * 8)
        {
            var code = 0;
            // Bits are read most significant first.
            for (var k = 0; k < width; k++, bit++) code = (code << 1) | ((data[bit >> 3] >> (7 - (bit & 7))) & 1);
            if (code == 256) { Reset(); width = 9; prev = null; continue; }
            if (code == 257) break;
            // A code one past the table is the previous entry plus its own first byte.
            byte[] entry = code < table.Count ? table[code] : prev is null ? [] : [.. prev, prev[0]];
            o.AddRange(entry);
            // Every code after the first adds the previous entry extended by the current entry's
            // first byte.
            if (prev is not null && entry.Length > 0) table.Add([.. prev, entry[0]]);
            prev = entry;
            // With early 1 the width grows to 10 once the table holds 511 entries; with early 0,
            // at 512.
            if (table.Count + early >= (1 << width) && width < 12) width++;
        }
        return o.ToArray();
    }

    // ---- pages ---------------------------------------------------------------------

    /// <summary>The pages in order, each with what it inherits from the tree above it.</summary>
    public List<Page> Pages()
    {
        var pages = new List<Page>();
        var root = Dict(Trailer["Root"]) ?? throw new FormatException("no document catalog");
        var top = Dict(root["Pages"]) ?? throw new FormatException("no page tree");
        // Nodes are compared by identity, so a Kids array that leads back to a visited node is
        // skipped.
        Walk(top, null, null, null, null, new HashSet<PdfDict>(ReferenceEqualityComparer.Instance), pages, 0);
        return pages;
    }

    private void Walk(PdfDict node, PdfObj? resources, double[]? media, double[]? crop, double? rotate,
        HashSet<PdfDict> seen, List<Page> pages, int depth)
    {
        // The depth limit and the seen set both end the walk on looping or very deep trees.
        if (depth > 64 || !seen.Add(node)) return;
        // Inheritable values come from the nearest node up the tree that sets them.
        resources = node["Resources"] ?? resources;
        media = Box(node["MediaBox"]) ?? media;
        crop = Box(node["CropBox"]) ?? crop;
        rotate = Number(node["Rotate"]) ?? rotate;
        // A node with Kids that is not typed Page is an inner node; any other node is taken as a
        // page.
        if (Array(node["Kids"]) is { } kids && Name(node["Type"]) != "Page")
        {
            foreach (var kid in kids.Items)
                if (Dict(kid) is { } k) Walk(k, resources, media, crop, rotate, seen, pages, depth + 1);
            return;
        }
        var dict = node;
        // Inherited Resources go into a new dictionary, so the file's page object is left
        // unchanged.
        if (!node.Has("Resources") && resources is not null)
            dict = new PdfDict(new Dictionary<string, PdfObj>(node.Map) { ["Resources"] = resources });
        // An unset or odd turn is read to the nearest quarter.
        var turn = (int)Math.Round((rotate ?? 0) / 90) * 90 % 360;
        // The turn is rounded to a quarter and wrapped into 0..270: Rotate -90 gives 270 and
        // Rotate 100 gives 90. With no MediaBox anywhere in the tree, a fixed default box is used.
        pages.Add(new Page(dict, media ?? [0, 0, 612, 792], crop, turn < 0 ? turn + 360 : turn));
    }

    /// <summary>A rectangle as [x0 y0 x1 y1] with x0 ≤ x1 and y0 ≤ y1; null unless four finite numbers.</summary>
    private double[]? Box(PdfObj? o) => Numbers(o) is { Length: 4 } b && b.All(double.IsFinite)
        ? [Math.Min(b[0], b[2]), Math.Min(b[1], b[3]), Math.Max(b[0], b[2]), Math.Max(b[1], b[3])]
        : null;
}
