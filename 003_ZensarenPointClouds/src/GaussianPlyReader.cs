using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zensaren.PointClouds;

/// <summary>
/// A Gaussian-splat PLY. Positions, colour, opacity and shape come from the ordinary vertex
/// element, but the colour is stored as SH coefficients and the opacity through a sigmoid.
/// Harmonics past degree 3 are not read.
/// </summary>
public sealed class GaussianPlyReader : ISplatReader, IPointReader
{
    static readonly string[] Needed = ["x", "y", "z", "f_dc_0", "f_dc_1", "f_dc_2", "opacity",
        "scale_0", "scale_1", "scale_2", "rot_0", "rot_1", "rot_2", "rot_3"];

    readonly IPointSource _source;
    readonly PlyReader _ply;
    readonly int[] _pos, _dc, _scale, _rot, _rest;
    readonly int _opacity;

    public PointCloudHeader Header { get; }
    public int ShDegree { get; }

    internal static bool Is(PlyReader ply)
    {
        var v = ply.Vertex;
        return v is not null && Needed.All(n => v.Props.Any(p => p.Name == n));
    }

    public GaussianPlyReader(IPointSource source) : this(source, new PlyReader(source)) { }

    internal GaussianPlyReader(IPointSource source, PlyReader ply)
    {
        _source = source;
        _ply = ply;
        var v = ply.Vertex ?? throw new PointCloudException($"{source.Name}: the PLY file has no vertex element.");
        int dx(string n) => v.Props.FindIndex(p => p.Name == n) is var i && i >= 0 ? i
            : throw new PointCloudException($"{source.Name}: its Gaussians have no {n}.");
        _pos = [dx("x"), dx("y"), dx("z")];
        _dc = [dx("f_dc_0"), dx("f_dc_1"), dx("f_dc_2")];
        _scale = [dx("scale_0"), dx("scale_1"), dx("scale_2")];
        _rot = [dx("rot_0"), dx("rot_1"), dx("rot_2"), dx("rot_3")];
        _opacity = dx("opacity");

        // The view-dependent terms. Their count decides the SH degree: 0, 3, 8 or 15 per channel.
        var rest = new List<int>();
        for (int k = 0; ; k++)
        {
            // Numbering must be unbroken. Any f_rest after the first gap is never read.
            int i = v.Props.FindIndex(p => p.Name == $"f_rest_{k}");
            if (i < 0) break;
            rest.Add(i);
        }
        int per = rest.Count / 3;
        // The degree comes from the count per channel, rounded down. For example, 45 f_rest
        // columns give 15 per channel, which is degree 3, and 24 give 8, which is degree 2.
        // Leftover columns beyond a multiple of 3 are ignored.
        int deg = per >= 15 ? 3 : per >= 8 ? 2 : per >= 3 ? 1 : 0;

        _rest = [.. rest];
        ShDegree = deg;
        var notes = new List<string>();
        // Anything past degree 3 is dropped; say so rather than refuse the file.
        if (per > 15) notes.Add($"{source.Name} has spherical harmonics of degree 4; Zensaren keeps degrees 1–3.");
        Header = new PointCloudHeader
        {
            Format = "PLY Gaussian splats" + (deg > 0 ? $", harmonics of degree {deg}" : ""),
            Count = v.Count, HasColor = true, Up = "-y", Splats = true, ShDegree = deg,
            Notes = notes,
        };
    }

    /// <summary>
    /// Every vertex record as the values of all its properties, in property order. The array is
    /// reused from one record to the next.
    /// </summary>
    IEnumerable<double[]> Records(CancellationToken cancel) { var v = _ply.Vertex!;
        using var stream = _source.Open();
        stream.Position = _ply._dataAt;
        var x = new double[v.Props.Count];
        if (_ply._enc == PlyReader.Encoding.Ascii)
        {
            // Every property of the element, not the named ones: reading a value as the wrong
            // column is worse than reading a column we then throw away.
            using var text = new StreamReader(stream, System.Text.Encoding.ASCII, false, 1 << 16);
            // This assumes one line per record in every element before the vertices.
            foreach (var e in _ply._elements.TakeWhile(e => e != v))
                for (long k = 0; k < e.Count; k++) text.ReadLine();
            for (long n = 0; n < v.Count; n++)
            {
                // Cancellation is checked once every 65536 text records, and once per 4096-record
                // chunk in binary.
                if ((n & 0xFFFF) == 0) cancel.ThrowIfCancellationRequested();
                var line = text.ReadLine();
                if (line is null) yield break;
                var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // A line with too few fields is skipped, and extra fields are ignored. A field
                // that fails to parse reads as 0.
                if (f.Length < x.Length) continue;
                for (int k = 0; k < x.Length; k++)
                    x[k] = double.TryParse(f[k], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
                yield return x;
            }
            yield break;
        }
        foreach (var e in _ply._elements.TakeWhile(e => e != v)) _ply.Skip(stream, e);
        var off = new int[v.Props.Count];
        int size = 0;
        // off[k] is a property's byte offset within a record, and size is the record stride. For
        // example, three floats give offsets 0, 4 and 8 and a size of 12.
        for (int k = 0; k < off.Length; k++) { off[k] = size; size += PlyReader.Size(v.Props[k].Type); }
        const int chunk = 4096;
        var data = new byte[size * chunk];
        long left = v.Count;
        while (left > 0)
        {
            cancel.ThrowIfCancellationRequested();
            // tapC is the number of records wanted this pass, at most 4096. ReadAtLeast does not
            // throw at end of stream, so `got` counts only whole records read, and a trailing
            // partial record is dropped.
            int tapC = (int)Math.Min(left, chunk), got = stream.ReadAtLeast(data.AsSpan(0, tapC * size), tapC * size, false) / size;
            for (int r = 0; r < got; r++)
            {
                for (int k = 0; k < x.Length; k++)
                    x[k] = _ply.Value(data.AsSpan(r * size + off[k]), v.Props[k].Type);
                yield return x;
            }
            left -= got;
            // A short read means the data ended before the header's count, so reading stops
            // without an error.
            if (got < tapC) yield break;
        }
    }

    /// <summary>
    /// A splat too transparent to draw, or with a position that isn't finite, is dropped here,
    /// at load.
    /// </summary>
    bool Shown(double[] x, out double alpha)
        => (alpha = Splat.Sigmoid(x[_opacity])) >= 1.0 / 255
        && double.IsFinite(x[_pos[0]]) && double.IsFinite(x[_pos[1]]) && double.IsFinite(x[_pos[2]]);

    public IEnumerable<PointBatch> Read(int batch = 1 << 16, CancellationToken cancel = default)
    {
        var b = new PointBatch(batch);
        foreach (var x in Records(cancel))
        {
            if (!Shown(x, out _)) continue;
            // The same batch object is yielded each time and then cleared, so a caller must copy
            // its contents before asking for the next one.
            if (b.Full) { yield return b; b.Count = 0; }
            b.Add(x[_pos[0]], x[_pos[1]], x[_pos[2]],
                Splat.ColorOf(x[_dc[0]]), Splat.ColorOf(x[_dc[1]]), Splat.ColorOf(x[_dc[2]]), 0, 0);
        }
        if (b.Count > 0) yield return b;
    }

    public IEnumerable<SplatBatch> ReadSplats(int batch = 1 << 16, bool sh = false,
        CancellationToken cancel = default)
    {
        int coeffs = sh ? Splat.ShCoeffs(ShDegree) : 0;
        // `_rest` groups by colour channel, but `Sh` wants coefficients before channels. The
        // column of a channel's `d`-th coefficient is therefore `per*c + d`.
        int per = _rest.Length / 3;

        var b = new SplatBatch(batch, coeffs);
        foreach (var x in Records(cancel))
        {
            if (!Shown(x, out var alpha)) continue;
            if (b.Full) { yield return b; b.Count = 0; }
            // Scales are stored as logarithms. Because kept splats have alpha of at least 1/255,
            // their opacity byte is never 0.
            var i = b.Add(x[_pos[0]], x[_pos[1]], x[_pos[2]],
                (float)Math.Exp(x[_scale[0]]), (float)Math.Exp(x[_scale[1]]), (float)Math.Exp(x[_scale[2]]),
                (float)x[_rot[0]], (float)x[_rot[1]], (float)x[_rot[2]], (float)x[_rot[3]],
                Splat.ColorOf(x[_dc[0]]), Splat.ColorOf(x[_dc[1]]), Splat.ColorOf(x[_dc[2]]),
                (byte)Math.Clamp(Math.Round(alpha * 255), 0, 255));
            // Output interleaves the channels per coefficient, while the file stores them channel
            // by channel. With per = 15, channel 1's coefficient 2 comes from rest column 17.
            for (int d = 0; d < coeffs; d++)
                for (int c = 0; c < 3; c++)
                    b.ShBytes[(i * coeffs + d) * 3 + c] = Splat.ShByte(x[_rest[c * per + d]]);
        }
        if (b.Count > 0) yield return b;
    }
}
