using System.Buffers.Binary;
using System.Text;

namespace Zensaren.PointClouds;

/// <summary>
/// A compressed Gaussian splat PLY. A <c>chunk</c> element holds the bounds of every run of 256 vertices, and each
/// vertex packs its position, rotation, scale and colour into four 32-bit words relative to its chunk's bounds.
///
/// A Gaussian's position is eleven, ten and eleven bits against its chunk's minimum and maximum, its scale the
/// same against the chunk's scale range, and its rotation two bits for which component is largest plus ten for
/// each of the other three, from which the largest is reconstructed. The colour is eight bits a channel and eight
/// of opacity, stretched over the chunk's colour range where the file carries one. An optional <c>sh</c> element
/// holds one byte per harmonic coefficient.
/// </summary>
public sealed class CompressedPlyReader : ISplatReader, IPointReader
{
    const int ChunkSize = 256;

    private readonly IPointSource _source;
    private readonly PlyReader _ply;
    private readonly PlyReader.Element _chunk;
    private readonly PlyReader.Element _vertex;
    private readonly PlyReader.Element? _sh;
    private readonly int _fileCoeffs;

    static readonly string[] ChunkProps =
        ["min_x", "min_y", "min_z", "max_x", "max_y", "max_z", "min_scale_x", "min_scale_y", "min_scale_z",
         "max_scale_x", "max_scale_y", "max_scale_z"];
    static readonly string[] ColorProps = ["min_r", "min_g", "min_b", "max_r", "max_g", "max_b"];
    static readonly string[] Packed = ["packed_position", "packed_rotation", "packed_scale", "packed_color"];

    public PointCloudHeader Header { get; }
    public int ShDegree { get; }

    internal static bool Is(PlyReader ply)
    {
        var chunk = ply._elements.FirstOrDefault(e => e.Name == "chunk");
        var vertex = ply.Vertex;
        if (chunk is null || vertex is null) return false;
        return ChunkProps.All(n => HasTypedProp(chunk, n, "float", "float32"))
            && Packed.All(n => HasTypedProp(vertex, n, "uint", "uint32"));
    }

    public CompressedPlyReader(IPointSource source, PlyReader ply)
    {
        _source = source;
        _ply = ply;
        // Every value is read as raw binary at computed offsets, and text data cannot be read that
        // way.
        if (ply._enc == PlyReader.Encoding.Ascii)
            throw new PointCloudException(
                source.Name + ": a compressed PLY is binary; this one says ascii.");
        _chunk = ply._elements.First(e => e.Name == "chunk");
        _vertex = ply.Vertex!;
        _sh = ply._elements.FirstOrDefault(e => e.Name == "sh");
        // The chunk count must be the number of Gaussians divided by 256, rounded up. For example,
        // 1000 Gaussians need 4 chunks.
        if (_chunk.Count != (_vertex.Count + ChunkSize - 1) / ChunkSize)
            throw new PointCloudException(
                $"{source.Name}: {_chunk.Count:N0} chunks for {_vertex.Count:N0} Gaussians (a chunk is {ChunkSize} of them).");
        // Start assumes every element has a fixed record size. That assumption holds only when no
        // element carries lists.
        foreach (var e in ply._elements)
            if (e.Props.Any(p => p.ListCount is not null))
                throw new PointCloudException(source.Name + ": its " + e.Name + " element carries lists, which a compressed PLY does not have.");

        var notes = new List<string>();
        int fileCoeffs = 0;
        if (_sh is not null)
        {
            // The sh properties are split evenly over three colour channels. For example, 45 bytes
            // give 15 coefficients per channel.
            fileCoeffs = _sh.Props.Count / 3;
            if (_sh.Count != _vertex.Count || _sh.Props.Count % 3 != 0 || _sh.Props.Any(p => p.Type is not ("uchar" or "uint8")))
                throw new PointCloudException(source.Name + ": its sh element is not one byte a coefficient for every Gaussian.");
        }
        _fileCoeffs = fileCoeffs;
        // Degrees 1, 2 and 3 need 3, 8 and 15 coefficients per channel. A count between these
        // steps rounds down to the lower degree.
        ShDegree = fileCoeffs >= 15 ? 3 : fileCoeffs >= 8 ? 2 : fileCoeffs >= 3 ? 1 : 0;
        Header = new PointCloudHeader
        {
            Format = "Compressed PLY Gaussian splats" + (ShDegree > 0 ? $", harmonics of degree {ShDegree}" : ""),
            Count = _vertex.Count,
            HasColor = true,
            Up = "-y",
            Splats = true,
            ShDegree = ShDegree,
            Notes = notes,
            Bounds = BoundsOfChunks(),
        };
    }

    /// <summary>Where an element begins: the data section in the order the header declared them.</summary>
    private long Start(PlyReader.Element el)
    {
        long at = _ply._dataAt;
        foreach (var e in _ply._elements)
        {
            if (e == el) return at;
            // This offset is exact only because each element's records have one fixed size.
            at += e.Count * e.Props.Sum(p => PlyReader.Size(p.Type));
        }
        throw new InvalidOperationException();
    }

    /// <summary>Every chunk's bounds, eighteen values a chunk, read once and kept.</summary>
    private float[]? _chunks;

    private float[] Chunks()
    {
        if (_chunks is not null) return _chunks;
        var props = _chunk.Props;
        int stride = props.Sum(p => PlyReader.Size(p.Type));
        // A chunk table too large for one array throws here instead of wrapping to a wrong size.
        var buf = new byte[checked((int)(_chunk.Count * stride))];
        using (var f = _source.Open())
        {
            f.Position = Start(_chunk);
            if (f.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false) < buf.Length)
                throw new PointCloudException(_source.Name + ": its chunks are cut short.");
        }
        // This flag is only set here, so Gaussians must call Chunks before it reads the flag.
        _chunkColors = ColorProps.All(n => props.Any(p => p.Name == n));
        var read = ChunkProps.Concat(_chunkColors ? ColorProps : []).ToArray();
        var fields = read.Select(n =>
        {
            int o = 0;
            foreach (var p in props) { if (p.Name == n) return (o, p.Type); o += PlyReader.Size(p.Type); }
            throw new InvalidOperationException();
        }).ToArray();
        // The first 12 slots hold positions and scales, and slots 12 to 17 hold colour bounds. The
        // colour slots stay zero when the file has no colour range.
        var c = new float[_chunk.Count * 18];
        for (long i = 0; i < _chunk.Count; i++)
            for (int j = 0; j < read.Length; j++)
                c[i * 18 + j] = (float)_ply.Value(
                    buf.AsSpan((int)(i * stride) + fields[j].o), fields[j].Type);
        return _chunks = c;
    }

    /// <summary>
    /// The bounds of the whole cloud, taken from its chunks' bounds. A file whose chunk table does not read keeps
    /// no bounds.
    /// </summary>
    private double[]? BoundsOfChunks()
    {
        try
        {
            float[] c = Chunks();
            // With no chunks, the seeded extremes below would stand as the bounds, so none are
            // given.
            if (_chunk.Count == 0) return null;
            var b = new[] { double.MaxValue, double.MaxValue, double.MaxValue,
                            double.MinValue, double.MinValue, double.MinValue };
            for (long i = 0; i < _chunk.Count; i++)
                for (int j = 0; j < 3; j++)
                {
                    b[j] = Math.Min(b[j], c[i * 18 + j]);
                    b[3 + j] = Math.Max(b[3 + j], c[i * 18 + 3 + j]);
                }
            return b;
        }
        catch (Exception e) when (e is IOException or PointCloudException) { return null; }
    }

    /// <summary>A field packed into <paramref name="v"/>'s low <paramref name="bits"/>, as a fraction.</summary>
    private static float Unorm(uint v, int bits) =>
        (float)(v & ((1 << bits) - 1)) / ((1 << bits) - 1);

    private static float Lerp(float a, float b, float t) => a * (1 - t) + b * t;

    /// <summary>
    /// The Gaussians themselves, one at a time, decoded from their packed form: the source both
    /// <see cref="Read"/> and <see cref="ReadSplats"/> are written over.
    /// </summary>
    private IEnumerable<(long index, double x, double y, double z,
                         float sx, float sy, float sz, float rx, float ry, float rz, float rw,
                         byte cr, byte cg, byte cb, byte opacity)> Gaussians(CancellationToken cancel)
    {
        var props = _vertex.Props;
        int stride = props.Sum(p => PlyReader.Size(p.Type));
        // The vertex fields read once, by where each sits in a record.
        int IndexOf(string n) { int o = 0; foreach (var p in props) { if (p.Name == n) return o; o += PlyReader.Size(p.Type); } return -1; }
        var packed = Packed.Select(IndexOf).ToArray();   // position, rotation, scale, color
        bool big = _ply._enc == PlyReader.Encoding.Big;
        uint Word(byte[] b, int j, int k) =>
            big ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(k * stride + packed[j]))
                : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(k * stride + packed[j]));

        float[] ch = Chunks();
        using var f = _source.Open();
        f.Position = Start(_vertex);
        const int per = 4096;
        var buf = new byte[stride * per];
        long v = 0;
        float sqrt2 = MathF.Sqrt(2f);
        while (v < _vertex.Count)
        {
            cancel.ThrowIfCancellationRequested();
            int n = (int)Math.Min(_vertex.Count - v, per);
            if (f.ReadAtLeast(buf.AsSpan(0, n * stride), n * stride, throwOnEndOfStream: false) < n * stride)
                throw new PointCloudException(_source.Name + ": its Gaussians are cut short.");
            for (int i = 0; i < n; i++, v++)
            {
                uint w0 = Word(buf, 0, i), w1 = Word(buf, 1, i), w2 = Word(buf, 2, i), w3 = Word(buf, 3, i);
                byte opacity = (byte)w3;
                // Opacity is a whole byte, so this test drops only an opacity of exactly 0. A
                // skipped Gaussian still advances v, so every index that is yielded stays that
                // Gaussian's place in the file.
                if (opacity / 255.0 < 1.0 / 255.0) continue;       // a Gaussian that shows nothing is none

                // Each chunk covers 256 consecutive Gaussians and takes 18 floats. Gaussian 600
                // therefore reads chunk 2, starting at float 36.
                int c = (int)(v / ChunkSize) * 18;
                // Word 0 holds x in bits 21 to 31, y in bits 11 to 20 and z in bits 0 to 10.
                float x = Lerp(ch[c + 0], ch[c + 3], Unorm(w0 >> 21, 11));
                float y = Lerp(ch[c + 1], ch[c + 4], Unorm(w0 >> 11, 10));
                float z = Lerp(ch[c + 2], ch[c + 5], Unorm(w0, 11));
                // Scales are stored as logarithms over the chunk's range, so the lerped value is
                // exponentiated.
                float sx = MathF.Exp(Lerp(ch[c + 6], ch[c + 9], Unorm(w2 >> 21, 11)));
                float sy = MathF.Exp(Lerp(ch[c + 7], ch[c + 10], Unorm(w2 >> 11, 10)));
                float sz = MathF.Exp(Lerp(ch[c + 8], ch[c + 11], Unorm(w2, 11)));
                // the largest of the four rotation components is left out: reconstruct it from the other three
                float a = (Unorm(w1 >> 20, 10) - 0.5f) * sqrt2;
                float b = (Unorm(w1 >> 10, 10) - 0.5f) * sqrt2;
                float s = (Unorm(w1, 10) - 0.5f) * sqrt2;
                // Rounding can push the sum of squares slightly above 1. Clamping at 0 keeps the
                // square root from returning NaN.
                float t = MathF.Sqrt(MathF.Max(0f, 1f - (a * a + b * b + s * s)));
                var (rx, ry, rz, rw) = (w1 >> 30) switch
                {
                    0 => (t, a, b, s),
                    1 => (a, t, b, s),
                    2 => (a, b, t, s),
                    _ => (a, b, s, t),
                };
                // The top byte is red, then green, then blue. The low byte is the opacity taken
                // above.
                float r = Unorm(w3 >> 24, 8), g = Unorm(w3 >> 16, 8), b2 = Unorm(w3 >> 8, 8);
                if (_chunkColors)
                {
                    // stretch the colour over the chunk's own colour range
                    r = Lerp(ch[c + 12], ch[c + 15], r);
                    g = Lerp(ch[c + 13], ch[c + 16], g);
                    b2 = Lerp(ch[c + 14], ch[c + 17], b2);
                }
                yield return (v, x, y, z, sx, sy, sz, rx, ry, rz, rw,
                              ToByteColor(r), ToByteColor(g), ToByteColor(b2), opacity);
            }
        }
    }

    public IEnumerable<PointBatch> Read(int batch = 65536, CancellationToken cancel = default)
    {
        var b = new PointBatch(batch);
        foreach (var g in Gaussians(cancel))
        {
            // The same batch object is handed out again after its count is reset. A consumer must
            // finish with it before asking for the next one.
            if (b.Full) { yield return b; b.Count = 0; }
            b.Add(g.x, g.y, g.z, g.cr, g.cg, g.cb, 0, 0);
        }
        if (b.Count > 0) yield return b;
    }

    /// <summary>
    /// The harmonic coefficient a byte of the <c>sh</c> element stands for: code <c>i</c> is the centre of its
    /// bin, <c>(i + 0.5) / 256</c>, except at the ends, which reach 0 and 1, and the result is scaled to −4..4.
    /// </summary>
    internal static double ShValue(byte b) => ((b == 255 ? 1.0 : b == 0 ? 0.0 : (b + 0.5) / 256.0) - 0.5) * 8;

    public IEnumerable<SplatBatch> ReadSplats(int batch = 65536, bool sh = false,
        CancellationToken cancel = default)
    {
        int dc = sh && _sh is not null ? Splat.ShCoeffs(ShDegree) : 0;
        var b = new SplatBatch(batch, dc);
        // The harmonics are read through a stream of their own, so that the vertex stream keeps
        // its position.
        using var harm = dc > 0 ? _source.Open() : null;
        var row = new byte[_fileCoeffs * 3];            // one Gaussian's coefficients, channel by channel
        long seek = 0;
        if (harm is not null) harm.Position = Start(_sh!);
        foreach (var g in Gaussians(cancel))
        {
            if (b.Full) { yield return b; b.Count = 0; }
            int k = b.Add(g.x, g.y, g.z, g.sx, g.sy, g.sz, g.rx, g.ry, g.rz, g.rw,
                          g.cr, g.cg, g.cb, g.opacity);
            if (harm is not null)
            {
                // Gaussians that show nothing are skipped, so the record at hand may lie further along the file
                if (g.index > seek) { harm.Seek((g.index - seek) * row.Length, SeekOrigin.Current); seek = g.index; }
                harm.ReadExactly(row);
                seek++;
                for (int cf = 0; cf < dc; cf++)
                    for (int ch = 0; ch < 3; ch++)
                        b.ShBytes[(k * dc + cf) * 3 + ch] = Splat.ShByte(ShValue(row[ch * _fileCoeffs + cf]));
            }
        }
        if (b.Count > 0) yield return b;
    }

    internal static bool HasTypedProp(PlyReader.Element e, string n, params string[] types) =>
        e.Props.Any(p => p.Name == n && p.ListCount is null && types.Contains(p.Type));

    /// <summary>
    /// A chunk's colour range can carry the lerped value outside 0..1, so the result is clamped.
    /// </summary>
    internal static byte ToByteColor(float v) => (byte)Math.Clamp(MathF.Round(v * 255f), 0f, 255f);

    private bool _chunkColors;
}
