/*
 * Parses a PLY header and streams its vertices as point batches. The constructor reads the header
 * byte by byte up to end_header, records the byte offset where the data begins, builds the list of
 * elements and properties, checks the vertex layout and fills Header. Files that
 * CompressedPlyReader.Is accepts get a splat header instead and skip the layout checks. Read
 * reopens the source, seeks past the header and skips any elements declared before vertex. It then
 * decodes each vertex row, as ASCII tokens or fixed-width binary fields, into doubles, which Emit
 * maps to position, colour, intensity and classification.
 */
using System.Globalization;
using System.Text;

namespace Zensaren.PointClouds;

/// <summary>Reads a PLY point cloud.</summary>
public sealed class PlyReader : IPointReader
{
    /// <summary>
    /// Matched case-insensitively by Find, so the first declared vertex property that matches any
    /// of these names is used.
    /// </summary>
    private static readonly string[] IntensityNames = ["intensity", "scalar_intensity", "scalar_Intensity", "reflectance", "scalar_reflectance"];
    private static readonly string[] ClassNames = ["classification", "scalar_classification", "scalar_Classification", "class", "label"];

    /// <summary>
    /// Kept so that each call to Read can open its own stream, independent of the one the
    /// constructor used for the header.
    /// </summary>
    private readonly IPointSource _source;
    internal readonly Encoding _enc;
    /// <summary>
    /// Byte offset just past the newline that ends the end_header line, where element data starts.
    /// </summary>
    internal readonly long _dataAt;
    /// <summary>
    /// Elements in header order; the order matters because every element declared before vertex
    /// must be skipped to reach the vertices.
    /// </summary>
    internal readonly List<Element> _elements = [];

    /// <summary>The file's header.</summary>
    public PointCloudHeader Header { get; }

    /// <summary>Reads the header of a PLY point cloud.</summary>
    /// <param name="source">The file to read.</param>
    public PlyReader(IPointSource source)
    {
        _source = source;
        // Bytes are read one at a time so the count in at is exact: a buffered reader could
        // consume data past the header, and the offset would be lost.
        using var s = source.Open();
        var lines = new List<string>();
        var current = new StringBuilder();
        long at = 0;
        while (true)
        {
            int b = s.ReadByte();
            if (b < 0)
                throw new PointCloudException(source.Name + ": its PLY header has no end_header.");
            at++;
            if (b == '\n')
            {
                // Both LF and CRLF line endings give the same line, because a trailing carriage
                // return is removed before trimming.
                string ln = current.ToString().TrimEnd('\r').Trim();
                current.Clear();
                lines.Add(ln);
                if (ln == "end_header")
                    break;
                // Caps a header that never reaches end_header at about 10000 lines rather than
                // scanning an entire binary file.
                if (lines.Count > 10000)
                    throw new PointCloudException(source.Name + ": its PLY header does not end.");
            }
            else
                current.Append((char)b);
        }
        _dataAt = at;

        if (lines[0] != "ply")
            throw new PointCloudException(source.Name + " is not a PLY file.");

        Encoding? enc = null;
        foreach (string ln in lines.Skip(1))
        {
            string[] t = ln.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            switch (t[0])
            {
                // A later format line replaces an earlier one, and an unknown or empty format
                // leaves enc null, which is rejected after the loop.
                case "format" when t.Length > 1:
                    enc = t[1] switch
                    {
                        "ascii" => Encoding.Ascii,
                        "binary_little_endian" => Encoding.Little,
                        "binary_big_endian" => Encoding.Big,
                        _ => null,
                    };
                    break;
                case "format":
                    enc = null;
                    break;
                case "element":
                    if (t.Length >= 3)
                        _elements.Add(new Element(t[1], long.Parse(t[2], NumberStyles.Integer, CultureInfo.InvariantCulture), []));
                    break;
                case "property":
                    if (_elements.Count == 0) break;
                    // In "property list uchar int vertex_indices", t[2] is the count type, t[3]
                    // the item type and t[4] the name, so Type holds the item type and ListCount
                    // the count type.
                    if (t.Length >= 5 && t[1] == "list")
                        _elements[^1].Props.Add(new Prop(t[4], t[3], t[2]));
                    else if (t.Length >= 3)
                        _elements[^1].Props.Add(new Prop(t[2], t[1]));
                    break;
            }
        }
        if (enc is null)
            throw new PointCloudException(source.Name + ": its PLY header names no format Zensaren knows (ascii, binary_little_endian, binary_big_endian).");
        _enc = enc.Value;

        Element v = Vertex ?? throw new PointCloudException(source.Name + ": the PLY file has no vertex element.");

        // Returns early, so a compressed splat file is not held to the list, x/y/z and known-type
        // checks below.
        if (CompressedPlyReader.Is(this))
        {
            Header = new PointCloudHeader
            {
                Format = "Compressed PLY Gaussian splats",
                Count = v.Count,
                HasColor = true,
                Up = "-y",
                Splats = true,
            };
            return;
        }

        // Each vertex row must have a fixed width and a fixed token count, which list properties
        // would break.
        if (v.Props.Any(p => p.ListCount is not null))
            throw new PointCloudException(source.Name + ": its vertices carry lists, which Zensaren does not read.");
        var names = v.Props.Select(p => p.Name).ToHashSet();
        if (!names.Contains("x") || !names.Contains("y") || !names.Contains("z"))
            throw new PointCloudException(source.Name + ": its vertices have no x, y and z.");
        // Size returns 0 for an unknown type; rejecting such types here guarantees a non-zero
        // binary row size in Read.
        foreach (Prop p in v.Props)
            if (Size(p.Type) == 0)
                throw new PointCloudException(source.Name + ": the PLY type " + p.Type + " is not one Zensaren knows.");

        Header = new PointCloudHeader
        {
            Format = "PLY " + (_enc == Encoding.Ascii ? "ascii" : "binary"),
            Count = v.Count,
            HasColor = ColorProps(v) is not null,
            HasIntensity = Find(v, IntensityNames) is not null,
            HasClassification = Find(v, ClassNames) is not null,
            Faces = _elements.FirstOrDefault(e => e.Name == "face")?.Count ?? 0,
        };
    }

    internal Element? Vertex => _elements.FirstOrDefault(e => e.Name == "vertex");

    /// <summary>
    /// Scans properties in declaration order and returns the first property index whose name equals
    /// any entry, or null when none match.
    /// </summary>
    private static int? Find(Element e, string[] names)
    {
        for (int i = 0; i < e.Props.Count; i++)
            if (Array.Exists(names, n => n.Equals(e.Props[i].Name, StringComparison.OrdinalIgnoreCase)))
                return i;
        return null;
    }

    private static int[]? ColorProps(Element e)
    {
        // Sets are tried in this order, and the first set with all three channels present wins; a
        // file with both red/green/blue and r/g/b uses red/green/blue.
        string[][] sets = [["red", "green", "blue"], ["r", "g", "b"], ["diffuse_red", "diffuse_green", "diffuse_blue"]];
        foreach (string[] s in sets)
        {
            var idx = s.Select(n => e.Props.FindIndex(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (idx.All(i => i >= 0)) return idx;
        }
        return null;
    }

    /// <summary>
    /// Byte width of a scalar PLY type, or 0 for an unknown name, which callers treat as
    /// unsupported.
    /// </summary>
    internal static int Size(string type) => type switch
    {
        "char" or "int8" or "uchar" or "uint8" => 1,
        "short" or "int16" or "ushort" or "uint16" => 2,
        "int" or "int32" or "uint" or "uint32" or "float" or "float32" => 4,
        "double" or "float64" => 8,
        _ => 0,
    };

    /// <summary>
    /// Decodes one scalar from the start of b, honouring the file's byte order; the default branch
    /// reads an 8-byte double.
    /// </summary>
    internal double Value(ReadOnlySpan<byte> b, string type)
    {
        bool big = _enc == Encoding.Big;
        return type switch
        {
            "char" or "int8" => (sbyte)b[0],
            "uchar" or "uint8" => b[0],
            "short" or "int16" => big ? System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(b) : System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(b),
            "ushort" or "uint16" => big ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b) : System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b),
            "int" or "int32" => big ? System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b) : System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b),
            "uint" or "uint32" => big ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b) : System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b),
            "float" or "float32" => big ? System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(b) : System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(b),
            _ => big ? System.Buffers.Binary.BinaryPrimitives.ReadDoubleBigEndian(b) : System.Buffers.Binary.BinaryPrimitives.ReadDoubleLittleEndian(b),
        };
    }

    /// <summary>The convention in a PLY file is that colour is a value from 0 to 1.</summary>
    private static ushort Channel(double v, string type) => type is "float" or "float32" or "double" or "float64"
        ? (ushort)Math.Clamp(Math.Round(v * 255), 0, 255)
        : (ushort)Math.Clamp(v, 0, 65535);

    /// <summary>
    /// Float values up to 1.0001 are taken as normalised: 0.5 gives 32767.5, rounded to 32768. An
    /// 8-bit 255 becomes 255 × 257 = 65535, and other integers are only clamped.
    /// </summary>
    private static ushort IntensityOf(double v, string type)
        => type is "float" or "float32" or "double" or "float64" ? (ushort)Math.Clamp(Math.Round(v <= 1.0001 ? v * 65535 : v), 0, 65535)
         : type is "uchar" or "uint8" or "char" or "int8" ? (ushort)Math.Clamp(v * 257, 0, 65535)
         : (ushort)Math.Clamp(v, 0, 65535);

    /// <inheritdoc/>
    public IEnumerable<PointBatch> Read(int batch = 65536, CancellationToken cancel = default)
    {
        // Cannot be null here, because the constructor throws when there is no vertex element.
        Element v = Vertex!;
        int[]? rgb = ColorProps(v);
        // Position names are matched case-sensitively, as the constructor checked them.
        int ix = v.Props.FindIndex(p => p.Name == "x"), iy = v.Props.FindIndex(p => p.Name == "y"), iz = v.Props.FindIndex(p => p.Name == "z");
        int? ii = Find(v, IntensityNames), ic = Find(v, ClassNames);

        void Emit(PointBatch to, double[] x)
        {
            ushort r = 0, g = 0, b = 0;
            if (rgb is not null)
            {
                r = Channel(x[rgb[0]], v.Props[rgb[0]].Type);
                g = Channel(x[rgb[1]], v.Props[rgb[1]].Type);
                b = Channel(x[rgb[2]], v.Props[rgb[2]].Type);
            }
            // Classification is clamped to 0..255 and then truncated by the byte cast, so 3.7
            // becomes 3.
            to.Add(x[ix], x[iy], x[iz], r, g, b, ii is not null ? IntensityOf(x[ii.Value], v.Props[ii.Value].Type) : (ushort)0,
                ic is not null ? (byte)Math.Clamp(x[ic.Value], 0, 255) : (byte)0);
        }

        using var s = _source.Open();
        // Data starts right after the header, so seeking to _dataAt skips the header without
        // parsing it again.
        s.Position = _dataAt;
        var batch_ = new PointBatch(batch);
        var row = new double[v.Props.Count];

        if (_enc == Encoding.Ascii)
        {
            // One line per item is assumed, so each earlier element is skipped by reading Count
            // lines.
            using var text = new StreamReader(s, System.Text.Encoding.ASCII, false, 65536);
            // The other elements come first, in the order they were declared.
            foreach (Element e in _elements.TakeWhile(e => e != v))
                for (long i = 0; i < e.Count; i++)
                    text.ReadLine();
            for (long n = 0; n < v.Count; n++)
            {
                // Cancellation is checked once every 65536 rows, at n = 0, 65536 and so on.
                if ((n & 65535) == 0) cancel.ThrowIfCancellationRequested();
                string? ln = text.ReadLine();
                if (ln is null) break;
                string[] t = ln.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // A short row is dropped but still counts toward v.Count.
                if (t.Length < v.Props.Count) continue;
                for (int i = 0; i < row.Length; i++)
                    row[i] = double.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : 0;
                // The same PointBatch object is yielded and then reset, so a consumer must finish
                // with or copy a batch before asking for the next one.
                if (batch_.Full) { yield return batch_; batch_.Count = 0; }
                Emit(batch_, row);
            }
        }
        else
        {
            foreach (Element e in _elements.TakeWhile(e => e != v))
                Skip(s, e);
            var off = new int[v.Props.Count];
            int size = 0;
            // Offsets are running sums of field widths: with float x, y, z and uchar red, the
            // offsets are 0, 4, 8 and 12, and size is 13.
            for (int i = 0; i < off.Length; i++) { off[i] = size; size += Size(v.Props[i].Type); }
            const int rows = 8192;
            var chunk = new byte[size * rows];
            for (long n = v.Count; n > 0;)
            {
                cancel.ThrowIfCancellationRequested();
                int take = (int)Math.Min(n, rows);
                // Dividing by size drops a trailing partial row, and a short read means the file
                // ended, which ends the loop below.
                int got = s.ReadAtLeast(chunk.AsSpan(0, take * size), take * size, false) / size;
                for (int i = 0; i < got; i++)
                {
                    var span = chunk.AsSpan(i * size, size);
                    for (int c = 0; c < row.Length; c++)
                        row[c] = Value(span[off[c]..], v.Props[c].Type);
                    if (batch_.Full) { yield return batch_; batch_.Count = 0; }
                    Emit(batch_, row);
                }
                n -= got;
                if (got < take) break;
            }
        }
        if (batch_.Count > 0) yield return batch_;
    }

    internal void Skip(Stream s, Element e)
    {
        // An element with no list properties has a fixed item width, so all of its items are
        // skipped with a single seek.
        int fixedSize = e.Props.All(p => p.ListCount is null) ? e.Props.Sum(p => Size(p.Type)) : -1;
        if (fixedSize >= 0) { s.Seek((long)fixedSize * e.Count, SeekOrigin.Current); return; }

        var b = new byte[8];
        for (long i = 0; i < e.Count; i++)
            foreach (Prop p in e.Props)
                if (p.ListCount is { } count)
                {
                    // For a list property, its length is decoded from ListCount's width, and then
                    // that many items of Type's width are skipped.
                    int cs = Size(count);
                    s.ReadExactly(b.AsSpan(0, cs));
                    long n = (long)Value(b, count);
                    s.Seek(n * Size(p.Type), SeekOrigin.Current);
                }
                else
                    s.Seek(Size(p.Type), SeekOrigin.Current);
    }

    /// <summary>
    /// Data encoding named by the header's format line.
    /// </summary>
    internal enum Encoding { Ascii, Little, Big }

    /// <summary>
    /// A non-null ListCount marks a list property, with ListCount as the length type and Type as
    /// the item type.
    /// </summary>
    internal sealed record Prop(string Name, string Type, string? ListCount = null);

    /// <summary>
    /// Count is the number of items declared in the header, and Props are in declaration order,
    /// which is the field order in each row.
    /// </summary>
    internal sealed record Element(string Name, long Count, List<Prop> Props);
}
