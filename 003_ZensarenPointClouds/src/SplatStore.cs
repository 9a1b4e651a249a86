using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace Zensaren.PointClouds;

// Splats converted for the viewer, kept together in one directory.
//
// splats.bin is the interleaved 32-byte records in .splat's own field order: position and scale as
// little-endian floats, colour and alpha as bytes, and the rotation as one byte per component over
// [-1..1], folded so that w is never negative. rank.bin is one byte per splat, in the same order.
// sh.bin holds each splat's own coefficients as bytes, in splat order, and is omitted entirely at
// degree zero. splats.json records the version, the count, the degree and the histogram of ranks.
//
// A splat's rank is its impact, alpha*(s0*s1*s2)^(2/3), on a log2 scale from 2^-64 to 2^32 split into
// 256 bins, so a budget is met by taking the highest ranks first.
public sealed class SplatStore
{
    private static readonly string[] Files = { "splats.json", "splats.bin", "sh.bin", "rank.bin" };

    public const int BytesPerSplat = 32;
    public const int Bins = 256;
    private const double LogLo = -64, LogHi = 32;

    private byte[]? _ranks;
    public string Directory { get; }
    public long Count { get; private init; }
    public int ShDegree { get; private init; }
    public long[] Histogram { get; private set; } = new long[Bins];

    private SplatStore(string dir) { Directory = dir; }

    public static bool Exists(string dir) => File.Exists(Path.Combine(dir, "splats.json"));

    public static void Delete(string dir)
    {
        foreach (string f in Files)
        {
            string p = Path.Combine(dir, f);
            if (File.Exists(p)) File.Delete(p);
        }
    }

    public static byte Rank(double alpha, double s0, double s1, double s2)
    {
        // a = alpha*(s0*s1*s2)^(2/3): alpha times the square of the scales' geometric mean.
        double log = Math.Log2(Math.Max(alpha * Math.Pow(Math.Max(s0 * s1 * s2, 1e-300), 0.6666666666666666), 1e-300));
        // Maps log2 impact from [-64, 32] onto 256 bins, 0.375 of a power of two each; an impact
        // of 1 (log 0) gives floor(64/96*256) = 170. Impacts outside the range land in bin 0 or
        // 255.
        return (byte)Math.Clamp(Math.Floor((log - LogLo) / (LogHi - LogLo) * Bins), 0, Bins - 1);
    }

    public static void Pack(Span<byte> o, float x, float y, float z, float s0, float s1, float s2,
                            byte r, byte g, byte b, byte a, float qw, float qx, float qy, float qz)
    {
        // Maps [-1..1] to 0..255 as v*128+128; 1.0 becomes 256 and is clamped to 255, so a stored
        // component reads back at most 127/128 before renormalising.
        byte Q(float v) => (byte)Math.Clamp(MathF.Round(v * 128 + 128), 0, 255);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(o, x);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(o[4..], y);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(o[8..], z);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(o[12..], s0);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(o[16..], s1);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(o[20..], s2);
        o[24] = r; o[25] = g; o[26] = b; o[27] = a;
        // q and -q are the same rotation, so folding w to be non-negative keeps that component
        // within [0..1] and frees its sign.
        if (qw < 0) { (qw, qx, qy, qz) = (-qw, -qx, -qy, -qz); }
        o[28] = Q(qw); o[29] = Q(qx); o[30] = Q(qy); o[31] = Q(qz);
    }

    public static (float X, float Y, float Z, float S0, float S1, float S2, byte R, byte G, byte B, byte A, float Qw, float Qx, float Qy, float Qz)
        Unpack(ReadOnlySpan<byte> o)
    {
        float qw = (o[28] - 128) / 128f, qx = (o[29] - 128) / 128f, qy = (o[30] - 128) / 128f, qz = (o[31] - 128) / 128f;
        // Quantisation leaves the quaternion off unit length, so it is renormalised here.
        float n = MathF.Sqrt(qw * qw + qx * qx + qy * qy + qz * qz);
        if (n < 1e-6f) { qw = 1; qx = qy = qz = 0; n = 1; } // a zero quaternion is the identity
        return (System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(o),
                System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(o[4..]),
                System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(o[8..]),
                System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(o[12..]),
                System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(o[16..]),
                System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(o[20..]),
                o[24], o[25], o[26], o[27], qw / n, qx / n, qy / n, qz / n);
    }

    // ---- writing ---------------------------------------------------------------

    public static SplatStore Write(ISplatReader reader, string dir, Action<double>? progress = null, CancellationToken cancel = default)
    {
        System.IO.Directory.CreateDirectory(dir);
        // Deleting splats.json first means a conversion that fails part way leaves nothing that
        // Exists reports as a store.
        Delete(dir); // a previous conversion's files must not survive; sh.bin is not written at degree zero
        int sh = Math.Clamp(reader.ShDegree, 0, 3);
        var hist = new long[Bins];
        // Only for progress; an unknown or zero header count becomes 1 and the fraction is capped
        // at 1.
        long done = 0, total = Math.Max(1, reader.Header.Count ?? 1);
        using (var bin = new FileStream(Path.Combine(dir, "splats.bin"), FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
        using (var shOut = sh > 0 ? new FileStream(Path.Combine(dir, "sh.bin"), FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16) : null)
        using (var rnk = new FileStream(Path.Combine(dir, "rank.bin"), FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
        {
            byte[] rec = Array.Empty<byte>(), rk = Array.Empty<byte>();
            foreach (var b in reader.ReadSplats(65536, sh > 0, cancel))
            {
                // The buffers only grow, so a smaller later batch reuses them and only its first
                // Count entries are written.
                if (rec.Length < b.Count * BytesPerSplat) { rec = new byte[b.Count * BytesPerSplat]; rk = new byte[b.Count]; }
                for (int i = 0; i < b.Count; i++)
                {
                    Pack(rec.AsSpan(i * BytesPerSplat), (float)b.X[i], (float)b.Y[i], (float)b.Z[i], b.ScaleX[i], b.ScaleY[i], b.ScaleZ[i],
                         b.Red[i], b.Green[i], b.Blue[i], b.Alpha[i], b.RotationW[i], b.RotationX[i], b.RotationY[i], b.RotationZ[i]);
                    byte rank = Rank(b.Alpha[i] / 255.0, b.ScaleX[i], b.ScaleY[i], b.ScaleZ[i]);
                    rk[i] = rank;
                    hist[rank]++;
                }
                bin.Write(rec, 0, b.Count * BytesPerSplat);
                rnk.Write(rk, 0, b.Count);
                if (shOut is not null)
                {
                    // A batch whose splats carry another number of coefficients than the store's degree
                    // is written splat by splat, each with at most the store's number and zero-filled up to it.
                    int coefficients = Splat.ShCoeffs(sh) * 3;
                    if (b.ShCoeffs * 3 == coefficients) shOut.Write(b.ShBytes, 0, b.Count * coefficients);
                    else
                    {
                        int own = Math.Min(coefficients, b.ShCoeffs * 3);
                        var pad = new byte[coefficients - own];
                        for (int i = 0; i < b.Count; i++) { shOut.Write(b.ShBytes, i * b.ShCoeffs * 3, own); shOut.Write(pad, 0, pad.Length); }
                    }
                }
                done += b.Count;
                progress?.Invoke(Math.Min(1, (double)done / total));
            }
        }
        // The count is the splats actually written, not the header's figure, so Open's length
        // check against splats.bin holds.
        var json = new JsonObject { ["version"] = 1, ["count"] = done, ["shDegree"] = sh,
                                    ["histogram"] = new JsonArray(hist.Select(v => (JsonNode)v).ToArray()) };
        File.WriteAllText(Path.Combine(dir, "splats.json"), json.ToJsonString());
        return Open(dir) ?? throw new PointCloudException("The splats could not be read back.");
    }

    public static SplatStore? Open(string dir)
    {
        string j = Path.Combine(dir, "splats.json");
        if (!File.Exists(j) || !File.Exists(Path.Combine(dir, "splats.bin"))) return null;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(j)) is not JsonObject o || o["version"]?.GetValue<int>() != 1) return null;
            long n = o["count"]?.GetValue<long>() ?? 0;
            // A splats.bin of another length than count records means the store is incomplete or
            // stale and is not opened.
            if (new FileInfo(Path.Combine(dir, "splats.bin")).Length != n * BytesPerSplat) return null;
            var s = new SplatStore(dir) { Count = n, ShDegree = o["shDegree"]?.GetValue<int>() ?? 0 };
            var h = (o["histogram"] as JsonArray)?.Select(v => v?.GetValue<long>() ?? 0).ToArray();
            // A missing or wrongly sized histogram becomes all zeros, in which case Cut takes
            // every splat.
            s.Histogram = h is { Length: Bins } ? h : new long[Bins];
            return s;
        }
        catch (Exception ex) when (ex is JsonException or IOException or FormatException or InvalidOperationException) { return null; }
    }

    // ---- reading ---------------------------------------------------------------

    public byte[] Ranks => _ranks ??= File.ReadAllBytes(Path.Combine(Directory, "rank.bin"));

    // The rank at which the budget runs out, how many splats of that rank still fit in it, and the total
    // taken; ranks above the cut are taken whole. Rank -1 means the budget holds every splat.
    public (int Rank, long Skip, long Take) Cut(long budget)
    {
        if (budget >= Count) return (-1, 0, Count);
        long taken = 0;
        for (int r = Bins - 1; r >= 0; r--)
        {
            // The first rank, from the top, that would overflow the budget is the cut; budget -
            // taken of its splats still fit, and the total taken is then exactly the budget.
            if (taken + Histogram[r] > budget) return (r, budget - taken, budget);
            taken += Histogram[r];
        }
        // Reached only when the histogram sums to less than the budget, so every splat is taken.
        return (-1, 0, Count);
    }

    // The stored coefficients of splats [start, start+count), or none when there are none or sh.bin is short.
    public byte[] ReadSh(long start, int count)
    {
        int per = Splat.ShCoeffs(ShDegree) * 3;
        start = Math.Clamp(start, 0, Count);
        long end = Math.Min(Count, start + count);
        var path = Path.Combine(Directory, "sh.bin");
        if (per == 0 || end <= start || !File.Exists(path)) return Array.Empty<byte>();
        var data = new byte[(end - start) * per];
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read);
        // A short read means sh.bin holds fewer coefficients than count and degree promise, so
        // nothing is returned rather than a partly filled buffer.
        if (RandomAccess.Read(handle, data, start * per) < data.Length) return Array.Empty<byte>();
        return data;
    }

    // The asked degree, clamped to the file's degree and to 0..3, lowered a step at a time until the
    // coefficients of the kept splats fit in the given number of bytes.
    public static int DegreeFor(int fileDegree, int asked, long kept, long bytes)
    {
        int d = Math.Clamp(Math.Min(asked, fileDegree), 0, 3);
        while (d > 0 && kept * 3L * Splat.ShCoeffs(d) > bytes) d--;
        return d;
    }

    // The records of splats [start, start+count) as one contiguous 32-byte buffer, and the indices of those
    // the budget keeps: every splat ranked above the cut, and of the cut rank the first ones in file order
    // as far as the budget allows.
    public (List<long> Order, byte[] Data) Read(long start, int count, long budget)
    {
        start = Math.Clamp(start, 0, Count);
        long end = Math.Min(Count, start + count);
        var (keep, skip, taken) = Cut(budget);
        var data = new byte[(end - start) * BytesPerSplat];
        if (data.Length > 0)
        {
            using var handle = File.OpenHandle(Path.Combine(Directory, "splats.bin"), FileMode.Open, FileAccess.Read);
            RandomAccess.Read(handle, data, start * BytesPerSplat);
        }
        var order = new List<long>((int)(end - start));
        // With no cut every splat in the range is kept and rank.bin is never loaded.
        if (keep < 0) { for (long i = start; i < end; i++) order.Add(i); return (order, data); }
        var rk = Ranks;
        long have = 0;
        // Counting the cut rank's splats before start is what makes a range read give the same
        // choice as reading the whole file; it costs a pass over rank.bin up to start.
        for (long i = 0; i < start; i++) if (rk[i] == keep) have++;
        for (long i = start; i < end; i++)
        {
            byte r = rk[i];
            if (r < keep) continue;
            // A splat of the cut rank is kept only while fewer than skip of that rank have been
            // seen from the start of the file, counting those before start, so any range agrees on
            // which ones fit.
            if (r == keep && have++ >= skip) continue;
            order.Add(i);
        }
        return (order, data);
    }
}
