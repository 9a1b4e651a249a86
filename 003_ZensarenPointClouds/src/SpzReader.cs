using System.Buffers.Binary;

namespace Zensaren.PointClouds;

/// <summary>
/// Reads Gaussian splats in Niantic's SPZ (<c>.spz</c>) format. What is kept is what SPZ
/// keeps: centres, opacities, scales, rotations, colours and the spherical-harmonic
/// coefficients up to degree 3 if they are there. Coordinates come as SPZ writes them,
/// y up, and are not turned.
/// <para>
/// Versions 1 to 3 are gzip; version 4 is not gzipped as a whole, and its streams
/// are Zstandard, decompressed with <see cref="Zstd"/>.
/// </para>
/// </summary>
public sealed class SpzReader : ISplatReader, IPointReader
{
    /// <summary><c>NGSP</c>, the front of every SPZ header.</summary>
    const uint Magic = 0x5053474E;

    /// <summary>
    /// The scale the colour was stored at: the byte's distance from mid-grey over it
    /// is the colour's coefficient.
    /// </summary>
    const float ColorScale = 0.15f;

    readonly IPointSource _source;
    readonly int _version;
    readonly int _fractional;
    readonly int _fileDegree;
    readonly long _count;
    readonly bool _v4;
    /// <summary>The cloud unpacked, decompressed and aligned, read once and kept.</summary>
    byte[]? _core;
    /// <summary>The harmonics stream of a version 4 file, decompressed once.</summary>
    byte[]? _sh4;

    public PointCloudHeader Header { get; }
    public int ShDegree { get; }

    public SpzReader(IPointSource source)
    {
        _source = source;
        // A version 4 file is not gzipped: its raw bytes begin with NGSP, where
        // the earlier versions' begin with gzip's.
        using (var raw = source.Open())
        {
            Span<byte> m = stackalloc byte[4];
            // Read without gzip; false returns a short count at end of stream instead of throwing,
            // so a file under four bytes counts as not version 4.
            _v4 = raw.ReadAtLeast(m, 4, false) == 4 && BinaryPrimitives.ReadUInt32LittleEndian(m) == Magic;
        }
        Span<byte> h = stackalloc byte[16];
        // Version 4 is read raw and the earlier versions through gzip, so the same 16-byte header
        // check serves both.
        using (var fd = _v4 ? source.Open() : Open())
            if (fd.ReadAtLeast(h, 16, false) < 16)
                throw new PointCloudException($"{source.Name}: its SPZ header is cut short.");
        if (BinaryPrimitives.ReadUInt32LittleEndian(h) != Magic)
            throw new PointCloudException($"{source.Name} is not an SPZ file (its header has no NGSP).");
        _version = (int)BinaryPrimitives.ReadUInt32LittleEndian(h[4..]);
        // Version 4 must be raw and versions 1 to 3 gzipped; a raw file below 4 or a gzipped one
        // outside 1 to 3 is refused here, before the version bound below.
        if (_v4 ? _version < 4 : _version is < 1 or > 3)
            throw new PointCloudException($"{source.Name} is SPZ version {_version} {(_v4 ? "without gzip" : "in gzip")}, which SPZ does not have.");
        if (_version > 4)
            throw new PointCloudException($"{source.Name} is SPZ version {_version}; Zensaren reads versions 1 to 4.");
        _count = BinaryPrimitives.ReadUInt32LittleEndian(h[8..]);
        _fileDegree = h[12];
        if (_fileDegree > 4)
            throw new PointCloudException($"{source.Name}: its harmonics' degree, {_fileDegree}, is not one SPZ has.");
        _fractional = h[13];
        // A degree 4 file keeps its full rows in kFile, but only degrees up to 3 are handed out.
        ShDegree = Math.Min(3, _fileDegree);
        var notes = new List<string>();
        if (_fileDegree > 3)
            notes.Add($"{source.Name} has spherical harmonics of degree {_fileDegree}; Zensaren keeps degrees 1–3.");
        if (_v4 && (h[14] & 0x2) != 0)
            notes.Add($"{source.Name} carries extensions (a vendor's records), which Zensaren leaves aside.");
        Header = new PointCloudHeader
        {
            Format = $"SPZ version {_version} Gaussian splats{(ShDegree > 0 ? $", harmonics of degree {ShDegree}" : "")}",
            Count = _count, HasColor = true, Up = "y", Splats = true, ShDegree = ShDegree, Notes = notes
        };
    }

    /// <summary>The file, gunzipped. Every call opens a fresh stream over the source.</summary>
    Stream Open()
    {
        var s = _source.Open();
        return new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress);
    }

    // Bytes a position takes: version 1 is half floats, the later versions fixed point.
    int PosBytes => _version == 1 ? 3 * 2 : 3 * 3;
    // A rotation: version 3's smallest three in four bytes, the earlier versions' xyz in three.
    int RotBytes => _version >= 3 ? 4 : 3;
    // Bytes of the header and every attribute but the harmonics.
    long CoreBytes => 16 + _count * (PosBytes + 1 + 3 + 3 + RotBytes);

    byte[] Core()
    {
        // The core is decoded once and kept, so Read and ReadSplats after the first call do no
        // file reads for it.
        if (_core != null) return _core;
        // The core goes into one array, so its length cannot exceed Array.MaxLength; the count is
        // a 32-bit field, so CoreBytes itself cannot overflow a long.
        if (CoreBytes > Array.MaxLength)
            throw new PointCloudException(
                $"{_source.Name} holds {_count:N0} Gaussians: more than Zensaren reads from one SPZ file.");
        if (_v4) return _core = CoreV4();
        var c = new byte[CoreBytes];
        using var fd = Open();
        if (fd.ReadAtLeast(c, c.Length, false) < c.Length) throw new PointCloudException($"{_source.Name}: its data is cut short.");
        return _core = c;
    }

    // The version 4 core: its streams decompressed per the table of contents and laid
    // out as the earlier versions' are, the harmonics stream kept apart in _sh4.
    byte[] CoreV4()
    {
        byte[] f;
        using (var s = _source.Open())
        {
            if (_source.Length > Array.MaxLength)
                throw new PointCloudException(_source.Name + " is larger than Zensaren reads from one SPZ file.");
            f = new byte[_source.Length];
            s.ReadExactly(f);
        }
        // A version 4 header is 32 bytes; the table offset is at byte 16.
        if (f.Length < 32) throw new PointCloudException(_source.Name + ": its SPZ header is cut short.");
        byte numStreams = f[15];
        long tableAt = BinaryPrimitives.ReadUInt32LittleEndian(f.AsSpan(16));
        if (tableAt < 32 || tableAt + numStreams * 16L > f.Length)
            throw new PointCloudException(_source.Name + ": its table of contents is outside the file.");
        long n = _count;
        long[] uncompressed =
        {
            n * PosBytes, n, 3 * n, 3 * n, n * RotBytes, n * Splat.ShCoeffs(_fileDegree) * 3L
        };
        var c = new byte[CoreBytes];
        f.AsSpan(0, 16).CopyTo(c);
        long dataAt = tableAt + numStreams * 16L;
        long dst = 16;
        int stream = 0;
        for (int k = 0; k < uncompressed.Length; k++)
        {
            // A version 4 file writes no stream for an attribute of zero bytes, so the stream
            // index runs behind k and is counted apart; with no Gaussians or degree 0 the
            // harmonics take no stream.
            if (uncompressed[k] == 0) continue; // an empty attribute has no stream
            if (stream >= numStreams) throw new PointCloudException($"{_source.Name}: {numStreams} streams, fewer than its attributes need.");
            // Each table entry is 16 bytes: the compressed length, then the decompressed length,
            // both little-endian 64-bit.
            ulong raw = BinaryPrimitives.ReadUInt64LittleEndian(f.AsSpan((int)(tableAt + 16 * stream)));
            ulong unc = BinaryPrimitives.ReadUInt64LittleEndian(f.AsSpan((int)(tableAt + 16 * stream + 8)));
            stream++;
            // Comparing as unsigned means a length of 2^63 or more, negative as a long, still
            // counts as too long.
            if (raw > (ulong)(f.Length - dataAt)) throw new PointCloudException(_source.Name + ": a stream runs past the file's end.");
            if ((long)unc != uncompressed[k])
                throw new PointCloudException($"{_source.Name}: a stream of {unc:N0} bytes where {uncompressed[k]:N0} were expected.");
            byte[] de;
            try { de = Zstd.Decompress(f.AsSpan((int)dataAt, (int)raw), (int)unc); }
            catch (Zstd.ZstdException e) { throw new PointCloudException(_source.Name + ": a Zstandard stream cannot be read (" + e.Message + ")."); }
            if (de.Length != (int)unc) throw new PointCloudException($"{_source.Name}: a stream decompressed to {de.Length:N0} bytes, not {unc:N0}.");
            // The first five streams are laid end to end after the header in the order Gaussians
            // reads them, so the version 4 core has the same layout as a gunzipped earlier file.
            if (k < 5) // positions, alphas, colours, scales, rotations
            {
                de.CopyTo(c, (int)dst);
                dst += de.Length;
            }
            else _sh4 = de;
            dataAt += (long)raw;
        }
        return c;
    }

    // Every Gaussian the core holds, the fully transparent ones skipped.
    IEnumerable<(long I, double X, double Y, double Z, float Size, float SizeY, float SizeZ,
                 float W, float RX, float RY, float RZ, byte Alpha, byte Red, byte Green, byte Blue)>
        Gaussians(CancellationToken cancel)
    {
        var d = Core();
        long n = _count;
        long pos = 16, alpha = pos + n * PosBytes, color = alpha + n, scale = color + 3 * n,
             rot = scale + 3 * n;
        // The positions are fixed point with _fractional bits after the point; with 12 bits, k is
        // 1/4096, so a stored 8192 is 2.0.
        double k = 1.0 / (1 << _fractional);
        for (long i = 0; i < n; i++)
        {
            // Cancellation is checked once per 65536 Gaussians to keep the loop cheap.
            if ((i & 0xFFFF) == 0) cancel.ThrowIfCancellationRequested();
            byte a = d[alpha + i];
            // This equals a == 0: only a byte of zero falls below 1/255, and any other alpha is
            // kept.
            if (a / 255.0 < 1 / 255.0) continue;
            double x, y, z;
            if (_version == 1)
            {
                var p = d.AsSpan((int)(pos + 6 * i), 6);
                x = (double)BinaryPrimitives.ReadHalfLittleEndian(p);
                y = (double)BinaryPrimitives.ReadHalfLittleEndian(p[2..]);
                z = (double)BinaryPrimitives.ReadHalfLittleEndian(p[4..]);
            }
            else
            {
                long pp = pos + 9 * i;
                x = Fixed(d, pp) * k;
                y = Fixed(d, pp + 3) * k;
                z = Fixed(d, pp + 6) * k;
            }
            long cg = color + 3 * i, sg = scale + 3 * i;
            (float W, float RX, float RY, float RZ) q;
            if (_version >= 3)
            {
                uint comp = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)(rot + 4 * i)));
                var s = SmallestThree(comp);
                q = (s.W, s.X, s.Y, s.Z);
            }
            else
            {
                long rg = rot + 3 * i;
                // A byte maps onto [-1, 1]: 0 is -1, 255 is 1. W is rebuilt as the non-negative
                // root, clamped at 0 when rounding pushes x²+y²+z² past 1.
                float rx = d[rg] / 127.5f - 1, ry = d[rg + 1] / 127.5f - 1, rz = d[rg + 2] / 127.5f - 1;
                float rw = MathF.Sqrt(MathF.Max(0, 1 - rx * rx - ry * ry - rz * rz));
                q = (rw, rx, ry, rz);
            }
            yield return (i, x, y, z, DecodeScale(d[sg]), DecodeScale(d[sg + 1]), DecodeScale(d[sg + 2]),
                          q.W, q.RX, q.RY, q.RZ, a, DecodeColor(d[cg]), DecodeColor(d[cg + 1]), DecodeColor(d[cg + 2]));
        }
    }

    static int Fixed(byte[] d, long at)
    {
        int v = d[at] | (d[at + 1] << 8) | (d[at + 2] << 16);
        // Sign-extends the 24-bit two's-complement value: with bit 23 set, the top byte is filled
        // with ones, so 0xFFFFFF reads as -1 and 0x800000 as -8388608.
        return (v & 0x800000) != 0 ? v | unchecked((int)0xFF000000) : v;
    }

    /// <summary>Version 3's smallest three: the top two bits name the largest component,
    /// which is dropped; the 30 below it are the other three, ten bits each, a sign bit
    /// over nine of magnitude.</summary>
    internal static (float X, float Y, float Z, float W) SmallestThree(uint comp)
    {
        int largest = (int)(comp >> 30);
        Span<float> q = stackalloc[] { 0f, 0f, 0f, 0f };
        float sum2 = 0;
        // Components come from the low bits up, taken from the highest index down, so the last of
        // the three read sits just below the two index bits.
        for (int i = 3; i >= 0; i--)
        {
            if (i == largest) continue;
            uint mag = comp & 0x1FF, neg = (comp >> 9) & 0x1;
            comp >>= 10;
            // The three smaller components of a unit quaternion lie within ±1/√2, so 511 maps to
            // √0.5 ≈ 0.7071.
            q[i] = MathF.Sqrt(0.5f) * mag / 511 * (neg == 1 ? -1 : 1);
            sum2 += q[i] * q[i];
        }
        q[largest] = MathF.Sqrt(MathF.Max(0, 1 - sum2));
        return (q[0], q[1], q[2], q[3]); // (x, y, z, w)
    }

    public IEnumerable<PointBatch> Read(int batch = 65536, CancellationToken cancel = default)
    {
        var b = new PointBatch(batch);
        foreach (var g in Gaussians(cancel))
        {
            // The same batch object is emptied and handed out again, so a caller has to use a
            // batch before asking for the next.
            if (b.Full) { yield return b; b.Count = 0; }
            b.Add(g.X, g.Y, g.Z, g.Red, g.Green, g.Blue, 0, 0);
        }
        if (b.Count > 0) yield return b;
    }

    // The harmonics follow the core, one row of the file's degree per Gaussian; the
    // rows of skipped Gaussians are passed over, and of each row only the kept
    // degrees' coefficients are copied.
    public IEnumerable<SplatBatch> ReadSplats(int batch = 65536, bool sh = false, CancellationToken cancel = default)
    {
        int k = sh ? Splat.ShCoeffs(ShDegree) : 0, kFile = Splat.ShCoeffs(_fileDegree);
        var out_ = new SplatBatch(batch, k);
        // Core fills _sh4 as a side effect when it first reads a version 4 file; the stream below
        // would find it null if this call came after.
        if (k > 0 && _v4) Core(); // fills _sh4
        using Stream? fd = k == 0 ? null : _v4 ? new MemoryStream(_sh4 ?? throw new PointCloudException(_source.Name + ": its harmonics' stream is missing."), false) : Open();
        var row = new byte[kFile * 3];
        long cursor = 0;
        // A gzip stream cannot seek, so the core's bytes are read through to reach the harmonics
        // that follow it.
        if (fd != null && !_v4) Skip(fd, CoreBytes);
        foreach (var g in Gaussians(cancel))
        {
            if (out_.Full) { yield return out_; out_.Count = 0; }
            int at = out_.Add(g.X, g.Y, g.Z, g.Size, g.SizeY, g.SizeZ, g.W, g.RX, g.RY, g.RZ, g.Red, g.Green, g.Blue, g.Alpha);
            if (fd != null)
            {
                // The harmonics rows of skipped Gaussians are passed over here, so cursor always
                // names the row the stream stands at; without this step a Gaussian after a
                // transparent one would take its neighbour's coefficients.
                if (g.I > cursor) { Skip(fd, (g.I - cursor) * row.Length); cursor = g.I; }
                fd.ReadExactly(row);
                cursor++;
                // Each row begins with the lowest-degree coefficients, so the first k*3 bytes are
                // the kept degrees and the rest of a degree 4 row is dropped.
                var d = row.AsSpan(0, k * 3);
                d.CopyTo(out_.ShBytes.AsSpan(at * k * 3));
            }
        }
        if (out_.Count > 0) yield return out_;
    }

    static void Skip(Stream s, long n)
    {
        var b = new byte[Math.Min(n, 65536)];
        while (n > 0)
        {
            int r = s.Read(b, 0, (int)Math.Min(n, b.Length));
            // Running out early means the file is shorter than its count and degree imply.
            if (r <= 0) throw new EndOfStreamException();
            n -= r;
        }
    }

    // Scales are stored as exp(b/16 - 10); colours about mid-grey at ColorScale.
    internal static float DecodeScale(byte b) => MathF.Exp(b / 16f - 10);
    /// <summary>
    /// 128 is mid-grey, about 0.01 as a coefficient; 255 gives (1 - 0.5)/0.15 ≈ 3.33.
    /// </summary>
    internal static byte DecodeColor(byte b) => Splat.ColorOf((b / 255.0 - 0.5) / ColorScale);
}
