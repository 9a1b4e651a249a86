using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.PointClouds;

/// <summary>The other format that stores a trained Gaussian splat: SOG.</summary>
/// <remarks>
/// <para>A SOG file is a zip of <c>meta.json</c> and a handful of
/// <see cref="WebPLossless">lossless WebP</see> images, one or two per attribute, each value
/// quantised against a range or a 256-value codebook. Versions 2 and 3 are read.</para>
/// <para>A SOG folder, <c>meta.json</c> beside its <c>.webp</c> images, is the same thing
/// unwrapped; it is read when the meta.json is a file on the desktop beside the images it names.</para>
/// </remarks>
public sealed class SogReader : ISplatReader, IPointReader
{
    private readonly IPointSource _source;
    private readonly JsonObject _meta;
    private readonly int _version;
    private readonly int _count;
    private readonly int _fileBands;
    private readonly Func<string, byte[]?> _file;
    private readonly Dictionary<string, WebPLossless.Image> _images = [];

    public PointCloudHeader Header { get; }

    public int ShDegree { get; }

    public SogReader(IPointSource source)
    {
        _source = source;
        byte[]? metaBytes;
        if (Path.GetFileName(source.Name).Equals("meta.json", StringComparison.OrdinalIgnoreCase))
        {
            // a SOG folder, its meta.json beside the .webp images it names — on the desktop,
            // where the folder is; the bundle below has no folder to reach
            if (source is not FileSource fs)
                throw new PointCloudException(source.Name + ": a SOG folder's meta.json is read beside its images, on the desktop; link the bundled .sog file instead.");
            var dir = Path.GetDirectoryName(fs.Path)!;
            // Only the file name of each entry in meta.json is taken, so a name with folders in it
            // still resolves inside this folder; an empty name reads as missing.
            _file = n =>
                Path.GetFileName(n) is { Length: > 0 } name && File.Exists(Path.Combine(dir, name)) ? File.ReadAllBytes(Path.Combine(dir, name)) : null;
            metaBytes = File.ReadAllBytes(fs.Path);
        }
        else
        {
            // a bundled SOG: a zip whose entries are loaded once, and the bytes kept
            var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var stream = source.Open();
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
                foreach (var entry in zip.Entries)
                {
                    // A zip directory entry has a trailing slash and no data, and is skipped
                    // rather than stored as an empty image.
                    if (entry.Length == 0 && entry.FullName.EndsWith('/')) continue;   // a directory
                    // Entries over 1 GiB are refused, which also keeps the cast of the entry
                    // length to an array size in range.
                    if (entry.Length > 1 << 30)
                        throw new PointCloudException(source.Name + ": " + entry.FullName + " is larger than Zensaren reads from a SOG file.");
                    using var b = entry.Open();
                    var data = new byte[entry.Length];
                    b.ReadExactly(data);
                    // by its name in the bundle, and by the name alone: meta.json names
                    // its images as the file names a SOG folder keeps beside it
                    entries.TryAdd(entry.FullName, data);
                    entries.TryAdd(Path.GetFileName(entry.FullName), data);
                }
            }
            catch (InvalidDataException) { throw new PointCloudException(source.Name + " is not a SOG file (it is not a zip)."); }
            // Look up by the full name first, then by the file name alone. With duplicates, the
            // first entry under each name wins because of TryAdd.
            _file = n => entries.TryGetValue(n, out var b) || entries.TryGetValue(Path.GetFileName(n), out b) ? b : null;
            metaBytes = _file("meta.json");
        }

        if (metaBytes == null)
            throw new PointCloudException(source.Name + ": a SOG file without its meta.json.");
        try
        {
            _meta = JsonNode.Parse(metaBytes) as JsonObject
                ?? throw new PointCloudException(source.Name + ": its meta.json is not an object.");
        }
        catch (JsonException e) { throw new PointCloudException(source.Name + ": its meta.json cannot be read (" + e.Message + ")."); }

        // A missing or non-numeric version reads as 0. Only a version-0 file with means.shape is
        // named as the first layout.
        _version = (int?)Num(_meta["version"]) ?? 0;
        if (_version == 0 && _meta["means"]?["shape"] != null)
            throw new PointCloudException(source.Name + " is SOG's first layout (before version 2); convert it again with SplatTransform or SuperSplat.");
        if (_version is not (2 or 3))
            throw new PointCloudException($"{source.Name} is SOG version {_version}; Zensaren reads versions 2 and 3.");
        _count = (int?)Num(_meta["count"]) ?? throw new PointCloudException(source.Name + ": its meta.json has no count.");
        if (_count < 0)
            throw new PointCloudException(source.Name + ": its count is negative.");
        // With no shN object, or no bands in it, the file has no harmonics. Degree 4 is accepted
        // but trimmed to 3 below.
        _fileBands = _meta["shN"] is JsonObject shN ? (int?)Num(shN["bands"]) ?? 0 : 0;
        if (_fileBands is < 0 or > 4)
            throw new PointCloudException($"{source.Name}: {_fileBands} harmonic bands, which SOG does not have.");
        ShDegree = Math.Min(3, _fileBands);

        var notes = new List<string>();
        if (_fileBands > 3) notes.Add($"{source.Name} has spherical harmonics of degree {_fileBands}; Zensaren keeps degrees 1–3.");
        if (_meta["blind"] != null) notes.Add(source.Name + " carries blind data, which Zensaren leaves aside.");
        if ((string?)_meta["model"] == "2dgs") notes.Add(source.Name + " holds 2D Gaussian surfels; Zensaren draws them as flat Gaussians.");
        double[]? bounds = null;
        // The bounds are only given when both mins and maxs have at least three numbers. They are
        // taken out of log1p space like the coordinates.
        if (Floats(_meta["means"]?["mins"], 3) is float[] mins && Floats(_meta["means"]?["maxs"], 3) is float[] maxs)
            bounds = [Unlog(mins[0]), Unlog(mins[1]), Unlog(mins[2]), Unlog(maxs[0]), Unlog(maxs[1]), Unlog(maxs[2])];
        Header = new()
        {
            Format = $"SOG version {_version} Gaussian splats{(ShDegree > 0 ? $", harmonics of degree {ShDegree}" : "")}",
            Count = _count,
            HasColor = true,
            Up = "-y",
            Splats = true,
            ShDegree = ShDegree,
            Notes = notes,
            Bounds = bounds,
        };
    }

    /// <summary>
    /// Any JSON value that is not a number, including null or a string, reads as absent.
    /// </summary>
    static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : null;

    static float[]? Floats(JsonNode? n, int count)
    {
        // An array shorter than count fails; a longer one is kept whole. Non-numeric items inside
        // it read as 0.
        if (n is not JsonArray a || a.Count < count) return null;
        var v = new float[a.Count];
        for (int i = 0; i < a.Count; i++) v[i] = (float)(Num(a[i]) ?? 0);
        return v;
    }

    /// <summary>
    /// This inverts the signed log1p: sign(n)·(e^|n| − 1). For example, Unlog(−1) is −(e − 1),
    /// about −1.718, and Unlog(0) is 0.
    /// </summary>
    static double Unlog(double n) => Math.Sign(n) * (Math.Exp(Math.Abs(n)) - 1);

    float[] Codebook(string prop) => Floats(_meta[prop]?["codebook"], 256) ??
        throw new PointCloudException(_source.Name + ": its " + prop + " has no codebook of 256 values.");

    WebPLossless.Image Image(string prop, int i, bool perGaussian = true)
    {
        var file = _meta[prop]?["files"] is JsonArray a ? a.ElementAtOrDefault(i) : null;
        var name = (string?)file ?? throw new PointCloudException(
            _source.Name + ": its meta.json names no file for " + prop + ".");

        // Images are cached by file name, so a sheet that several attributes name is decoded only
        // once.
        if (_images.TryGetValue(name, out var image)) return image;

        var bytes = _file(name) ?? throw new PointCloudException(_source.Name + ": " + name + " is missing.");
        try { image = WebPLossless.Decode(bytes); }
        catch (WebPLossless.WebPException e) { throw new PointCloudException($"{_source.Name}: {name} is {e.Message}."); }
        // a sheet per attribute holds a pixel for every Gaussian, and the reading loop takes that many
        if (perGaussian && (long)image.Width * image.Height < _count)
            throw new PointCloudException($"{_source.Name}: {name} has fewer pixels than its {_count:N0} Gaussians.");
        // The check runs before caching, so a sheet that is too small is never cached. The shN
        // centroids pass perGaussian false because they are a palette.
        return _images[name] = image;
    }

    /// <summary>The channels of an ARGB pixel.</summary>
    static int R(uint p) => (int)(p >> 16 & 0xFF);

    static int G(uint p) => (int)(p >> 8 & 0xFF);

    static int B(uint p) => (int)(p & 0xFF);

    static int A(uint p) => (int)(p >> 24);

    IEnumerable<(int Index, double X, double Y, double Z,
                 float S0, float S1, float S2,
                 float Qw, float Qx, float Qy, float Qz,
                 byte R, byte G, byte B, byte A)> Gaussians(CancellationToken cancel)
    {
        // their mins/maxs are in log1p space, the coordinates are not
        var mins = Floats(_meta["means"]?["mins"], 3) ?? throw new PointCloudException(_source.Name + ": its means have no mins.");
        var maxs = Floats(_meta["means"]?["maxs"], 3) ?? throw new PointCloudException(_source.Name + ": its means have no maxs.");

        var means0 = Image("means", 0).Argb;
        var means1 = Image("means", 1).Argb;
        var scale = Image("scales", 0).Argb;
        var quat = Image("quats", 0).Argb;
        var sh0 = Image("sh0", 0).Argb;

        var scaleCb = Codebook("scales");
        var colourCb = Codebook("sh0");

        // 16 bits of a coordinate, the low byte in the first means sheet and the high in the second
        double Coordinate(int k, int low, int high) =>
            Unlog(mins[k] + (maxs[k] - mins[k]) * ((high << 8 | low) / 65535.0));

        for (int g = 0; g < _count; g++)
        {
            // Cancellation is checked every 65,536 Gaussians, starting at the first one.
            if ((g & 0xFFFF) == 0) cancel.ThrowIfCancellationRequested();

            var a = sh0[g];
            // Version 3 stores the square root of opacity scaled to 204: A=204 gives 1.0, A=102
            // gives 0.25, and anything above 204 is capped at 1. Version 2 stores a plain A/255.
            var opacity = _version >= 3 ? Math.Min(1.0, Math.Pow(A(a) / 204.0, 2.0)) : A(a) / 255.0;
            // Skipped Gaussians still keep their index g, so the shN labels read in ReadSplats
            // stay aligned.
            if (opacity < Splat.MinAlpha) continue;        // below one step of 8-bit alpha

            var m0 = means0[g];
            var m1 = means1[g];
            var x = Coordinate(0, R(m0), R(m1));
            var y = Coordinate(1, G(m0), G(m1));
            var z = Coordinate(2, B(m0), B(m1));

            var s = scale[g];
            var q = quat[g];
            float qw, qx, qy, qz;
            if (_version >= 3)
            {
                (qw, qx, qy, qz) = ExpMap(R(q), G(q), B(q));
            }
            else
            {
                // The three stored components are the smallest ones, each within ±1/√2. The fourth
                // is rebuilt as the positive root so that the quaternion has unit length.
                float u = DecodeQuatComponent(R(q)), v = DecodeQuatComponent(G(q)), w = DecodeQuatComponent(B(q)),
                      rest = MathF.Sqrt(MathF.Max(0, 1 - u * u - v * v - w * w));

                // the alpha byte says which of the four components was left out
                (qw, qx, qy, qz) = (A(q) - 252) switch
                {
                    0 => (rest, u, v, w),
                    1 => (u, rest, v, w),
                    2 => (u, v, rest, w),
                    3 => (u, v, w, rest),
                    _ => (1f, 0f, 0f, 0f),
                };
            }

            // Scales are stored as logarithms in a codebook and are exponentiated here. Colour
            // bytes are codebook degree-zero coefficients turned into 8-bit colour.
            yield return (g, x, y, z, MathF.Exp(scaleCb[R(s)]), MathF.Exp(scaleCb[G(s)]), MathF.Exp(scaleCb[B(s)]),
                qw, qx, qy, qz, Splat.ColorOf(colourCb[R(a)]), Splat.ColorOf(colourCb[G(a)]), Splat.ColorOf(colourCb[B(a)]),
                (byte)Math.Clamp(Math.Round(opacity * 255), 0, 255));
        }
    }

    /// <summary>A quaternion from three bytes read as an exponential map: each byte on [−1, 1],
    /// the angle π/2 times the length of the vector they make.</summary>
    internal static (float W, float X, float Y, float Z) ExpMap(int r, int g, int b)
    {
        // its bytes ride a [−1, 1] ramp as 0…255
        double x = (r - 128) / 127.0, y = (g - 128) / 127.0, z = (b - 128) / 127.0;
        // For example, bytes (255, 128, 128) give x = 1 and l = 1, so θ = π/2, a half turn of 180°
        // about x: (0, 1, 0, 0). When l is 0 the result is the identity.
        var l = Math.Sqrt(x * x + y * y + z * z);
        var theta = Math.PI / 2 * l;
        var s = l > 0 ? Math.Sin(theta) / l : 0;
        return ((float)Math.Cos(theta), (float)(x * s), (float)(y * s), (float)(z * s));
    }

    public IEnumerable<PointBatch> Read(int batch = 1 << 16, CancellationToken cancel = default)
    {
        var b = new PointBatch(batch);
        foreach (var (_, x, y, z, _, _, _, _, _, _, _, r, g, bl, _) in Gaussians(cancel))
        {
            // The batch object is reused: its count is reset once the caller has had it, so
            // callers must copy out anything they keep before asking for the next batch.
            if (b.Full) { yield return b; b.Count = 0; }
            b.Add(x, y, z, r, g, bl, 0, 0);
        }
        if (b.Count > 0) yield return b;
    }

    public IEnumerable<SplatBatch> ReadSplats(int batch = 1 << 16, bool sh = false, CancellationToken cancel = default)
    {
        // Harmonics are only filled when asked for. coeffs counts up to degree 3, while fileCoeffs
        // counts the file's own degree, which may be 4.
        int coeffs = sh && ShDegree > 0 ? Splat.ShCoeffs(ShDegree) : 0;
        var b = new SplatBatch(batch, coeffs);
        uint[]? labels = null, centroids = null;
        float[]? cb = null;
        // Centroid rows hold fileCoeffs pixels per entry, even when only coeffs of them are read.
        int fileCoeffs = Splat.ShCoeffs(_fileBands);
        int entries = 0, width = 0;
        if (coeffs > 0)
        {
            labels = Image("shN", 1).Argb;
            var centroidsImage = Image("shN", 0, false);
            centroids = centroidsImage.Argb;
            width = centroidsImage.Width;
            cb = Codebook("shN");
            entries = (int?)Num(_meta["shN"]?["count"]) ?? 0;
            // the same harmonics as the PLY's means the same layout; and says so, when the
            // sheet and the degree are out of step, rather than reading off its end
            if (width != 64 * fileCoeffs)
                throw new PointCloudException($"{_source.Name}: its harmonics' palette is {width} pixels wide, not {64 * fileCoeffs}.");
        }

        foreach (var (gaussian, x, y, z, s0, s1, s2, qw, qx, qy, qz, r, g, bl, a) in Gaussians(cancel))
        {
            if (b.Full) { yield return b; b.Count = 0; }
            int i = b.Add(x, y, z, s0, s1, s2, qw, qx, qy, qz, r, g, bl, a);
            if (labels == null) continue;

            // an index past the palette leaves the Gaussian with zero harmonics, so nothing
            // of an earlier batch's coefficients stays in its block
            var l = labels[gaussian];
            // Version 3 labels are 24 bits; version 2 labels are 16 bits, from R and G.
            int k = _version >= 3 ? R(l) | G(l) << 8 | B(l) << 16 : R(l) | G(l) << 8;
            // A label of 128 means a zero coefficient, because the batch buffers are reused
            // between batches.
            if (k >= entries || (k / 64 + 1) * width > centroids!.Length) { b.ShBytes.AsSpan(i * coeffs * 3, coeffs * 3).Fill(128); continue; }

            // For example, k=130 with fileCoeffs=15 is row 2 and column 2, so from = 2·960 + 30 =
            // 1950.
            int from = k / 64 * width + k % 64 * fileCoeffs;
            for (int j = 0; j < coeffs; j++)
            {
                var p = centroids[from + j];
                int o = (i * coeffs + j) * 3;
                b.ShBytes[o] = Splat.ShByte(cb![R(p)]);
                b.ShBytes[o + 1] = Splat.ShByte(cb[G(p)]);
                b.ShBytes[o + 2] = Splat.ShByte(cb[B(p)]);
            }
        }
        if (b.Count > 0) yield return b;
    }

    /// <summary>A stored quaternion component's 0…255 back onto [−1/√2, 1/√2].</summary>
    internal static float DecodeQuatComponent(int b) => (b / 255f - 0.5f) * 2f / MathF.Sqrt(2f);
}

/// <summary>A batch of Gaussian splats, one array per attribute.</summary>
public sealed class SplatBatch(int capacity, int shCoeffs = 0)
{
    public readonly double[] X = new double[capacity], Y = new double[capacity], Z = new double[capacity];
    public readonly float[] ScaleX = new float[capacity], ScaleY = new float[capacity], ScaleZ = new float[capacity];
    public readonly float[] RotationW = new float[capacity], RotationX = new float[capacity], RotationY = new float[capacity], RotationZ = new float[capacity];
    public readonly byte[] Red = new byte[capacity], Green = new byte[capacity], Blue = new byte[capacity], Alpha = new byte[capacity];
    /// <summary>The Gaussians' spherical-harmonic coefficients as bytes, <see cref="ShCoeffs"/>
    /// per Gaussian: each coefficient's red, green, then blue.</summary>
    public readonly byte[] ShBytes = new byte[capacity * shCoeffs * 3];
    public readonly int ShCoeffs = shCoeffs;
    public int Count;

    public bool Full => Count >= X.Length;

    public int Add(double x, double y, double z, float s0, float s1, float s2,
                   float qw, float qx, float qy, float qz,
                   byte r, byte g, byte b, byte a)
    {
        int i = Count++;
        X[i] = x; Y[i] = y; Z[i] = z;
        ScaleX[i] = s0; ScaleY[i] = s1; ScaleZ[i] = s2;
        // a quantised rotation is close to, not on, the unit sphere
        float n = MathF.Sqrt(qw * qw + qx * qx + qy * qy + qz * qz);
        // A near-zero rotation falls back to the identity instead of dividing by zero.
        if (n > 1e-12f) { qw /= n; qx /= n; qy /= n; qz /= n; } else { qw = 1; qx = qy = qz = 0; }
        RotationW[i] = qw; RotationX[i] = qx; RotationY[i] = qy; RotationZ[i] = qz;
        Red[i] = r; Green[i] = g; Blue[i] = b; Alpha[i] = a;
        return i;
    }
}
