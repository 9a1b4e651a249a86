/*
 * Reads text point clouds in two passes. The constructor samples up to 2000 non-blank lines to
 * work out the separator, whether commas are decimal commas, any .pts count line and heading,
 * where each column sits, and how intensity and colour are scaled. Read then reopens the source,
 * skips the same number of non-blank leading lines and fills PointBatch objects using that layout.
 * Split, Fix and Num share the separator and decimal-comma choice, so both passes parse tokens
 * alike. Lines lacking a needed column, or whose x, y or z won't parse, are dropped silently.
 */
using System.Globalization;

namespace Zensaren.PointClouds;

/// <summary>
/// The text formats — ASCII .xyz, Cloud Compare's .pts, and comma-, semicolon- or blank-
/// separated columns with an optional heading line. Exports of dense clouds are
/// overwhelmingly this, so it must not break a sweat; it leans on double.TryParse
/// and works out what each line's columns are once, from the first lines.
/// </summary>
public sealed class TextPointReader : IPointReader
{
    private readonly IPointSource _source;
    private readonly char[] _separators;
    private readonly bool _decimalComma;
    private readonly int _skip;
    /// <summary>
    /// Column positions within a split line; -1 means the column is absent, while x, y and z always
    /// end up set.
    /// </summary>
    private readonly int _x, _y, _z, _r = -1, _g = -1, _b = -1, _i = -1, _c = -1;
    private readonly int _intensityKind; // 0 0..65535, 1 0..1, 2 the .pts range, 3 0..255
    /// <summary>
    /// True when colours are written as 0..1 fractions, which Read multiplies by 255.
    /// </summary>
    private readonly bool _colorFloat;
    public PointCloudHeader Header { get; }

    public TextPointReader(IPointSource source)
    {
        _source = source;
        // The first couple of thousand lines only — enough to know the shape, cheaply.
        var sample = new List<string>();
        using (var s = new StreamReader(source.Open()))
        {
            string? line;
            // Blank lines are left out, so sample positions count only non-blank lines, as Read's
            // skipping does.
            while (sample.Count < 2000 && (line = s.ReadLine()) != null)
                if (line.Trim().Length > 0) sample.Add(line.Trim());
        }
        if (sample.Count == 0) throw new PointCloudException(source.Name + " is empty.");
        string ext = Path.GetExtension(source.Name).ToLowerInvariant();

        int data = 0;
        long? declared = null;
        // A digits-only first line followed by more lines is taken as the point count: "12345"
        // gives a declared count of 12345, and data moves past it.
        if (sample[0].All(char.IsDigit) && sample.Count > 1) // a .pts' point count
        {
            if (!long.TryParse(sample[0], NumberStyles.None, CultureInfo.InvariantCulture, out long n))
                throw new PointCloudException(source.Name + ": its first line (" + sample[0][..Math.Min(sample[0].Length, 24)] + "…) is too large a number of points.");
            declared = n;
            data = 1;
        }
        var rows = sample.Skip(data).Take(50).ToList();
        // Priority is semicolon, then tab, then comma (never for .pts), else blanks, judged from
        // at most 50 rows.
        _separators = rows.Any(l => l.Contains(';')) ? new[] { ';' }
            : rows.Any(l => l.Contains('\t')) ? new[] { '\t' }
            : (rows.Any(l => l.Contains(',')) && !ext.Equals(".pts")) ? new[] { ',' }
            : new[] { ' ' };
        // With tab or semicolon separators any comma is read as a decimal point, so "1,5;2,25;3"
        // gives 1.5, 2.25 and 3.
        _decimalComma = _separators[0] is '\t' or ';' && rows.Any(l => l.Contains(','));
        string[] first = Split(rows[0]);
        string[]? names = null;
        // One unparsable token on the first row makes it a heading; names are lower-cased and
        // stripped of quotes, slashes and hashes, so "//X" becomes "x".
        if (first.Any(t => !double.TryParse(Fix(t), NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
        {
            names = first.Select(t => t.Trim().Trim('"', '/', '#', '/').ToLowerInvariant()).ToArray();
            data++;
            rows = rows.Skip(1).ToList();
        }
        _skip = data;
        if (rows.Count == 0) throw new PointCloudException(source.Name + " has no points.");
        // The first data row fixes the column count; later lines shorter than the highest used
        // column are dropped in Read.
        int cols = Split(rows[0]).Length;
        if (cols < 3) throw new PointCloudException(source.Name + ": a line has fewer than three numbers (x, y, z).");
        if (names != null)
        {
            _x = Idx("x", "//x", "easting", "e"); _y = Idx("y", "northing", "n"); _z = Idx("z", "elevation", "h", "height");
            // If any axis name is missing, all three fall back to the first three columns.
            if (_x < 0 || _y < 0 || _z < 0) { _x = 0; _y = 1; _z = 2; }
            _r = Idx("r", "red"); _g = Idx("g", "green"); _b = Idx("b", "blue");
            _i = Idx("i", "intensity", "scalar_intensity", "reflectance");
            _c = Idx("class", "classification", "scalar_classification", "label");
        }
        else
        {
            _x = 0; _y = 1; _z = 2;
            // Without a heading: 7 or more columns are x y z i r g b, 6 are x y z r g b, exactly 4
            // are x y z i, and 3 or 5 give positions only.
            if (cols >= 7) { _i = 3; _r = 4; _g = 5; _b = 6; }
            else if (cols >= 6) { _r = 3; _g = 4; _b = 5; }
            else if (cols == 4) _i = 3;
        }
        // Colour counts only when all three channels were found.
        if (_r < 0 || _g < 0 || _b < 0) _r = _g = _b = -1;
        if (names != null)
        {
            int most = Math.Max(Math.Max(_x, _y), Math.Max(_z, Math.Max(_r, Math.Max(_i, _c))));
            if (most >= cols) // the heading must name what the lines contain
                throw new PointCloudException($"{source.Name}: its heading names {names.Length} columns ({names[most]} is column {most + 1}), its lines have {cols}.");
        }

        // What its intensity is, and its colour.
        var sampleRows = rows.Select(l => Split(l).Select(t => double.TryParse(Fix(t), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0).ToArray())
            .Where(a => a.Length >= cols).ToList();
        if (_i >= 0 && sampleRows.Count > 0)
        {
            double lo = sampleRows.Min(a => a[_i]), hi = sampleRows.Max(a => a[_i]);
            bool frac = sampleRows.Any(a => a[_i] != Math.Floor(a[_i]));
            // Examples: values 0.2..0.8 with fractions give kind 1; 0..200 give kind 3; any
            // negative value or a .pts file gives kind 2; 0..4000 stay raw.
            _intensityKind = ext == ".pts" || lo < 0 ? 2
                : hi <= 1.0001 && frac ? 1 : hi <= 255 ? 3 : 0;
        }
        if (_r >= 0 && sampleRows.Count > 0)
        {
            // Needs every channel at most 1.0001 and at least one fractional red value, so plain
            // 0/1 colours stay integers.
            _colorFloat = sampleRows.All(a => a[_r] <= 1.0001 && a[_g] <= 1.0001 && a[_b] <= 1.0001)
                          && sampleRows.Any(a => a[_r] != Math.Floor(a[_r]));
        }

        Header = new PointCloudHeader
        {
            Format = ext switch { ".pts" => "PTS", ".csv" => "CSV", ".xyz" => "XYZ", _ => "Text" },
            Count = declared, HasColor = _r >= 0, HasIntensity = _i >= 0, HasClassification = _c >= 0,
        };

        // Returns the position of the first key present, trying keys in the order given.
        int Idx(params string[] keys)
        {
            foreach (string key in keys)
            {
                int at = Array.IndexOf(names!, key);
                if (at >= 0) return at;
            }
            return -1;
        }
    }

    private string Fix(string t) => _decimalComma ? t.Replace(',', '.') : t;
    /// <summary>
    /// For blank separators, spaces and tabs both split; empty entries are removed, so runs of
    /// blanks count as one.
    /// </summary>
    private string[] Split(string l) => l.Split(_separators[0] == ' ' ? new[] { ' ', '\t' } : _separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public IEnumerable<PointBatch> Read(int batch = 65_536, CancellationToken cancel = default)
    {
        // Opens the source afresh with a 64 KiB buffer, detecting the encoding from a byte-order
        // mark.
        using var s = new StreamReader(_source.Open(), null, true, 1 << 16, false);
        var b = new PointBatch(batch);
        int skipped = 0;
        long lines = 0;
        double x = 0, y = 0, z = 0;
        ushort r = 0, g = 0, bl = 0, intensity = 0;
        byte klass = 0;
        string? line;
        while ((line = s.ReadLine()) != null)
        {
            // Cancellation is checked once every 65536 lines.
            if ((++lines & 0xFFFF) == 0) cancel.ThrowIfCancellationRequested();
            var span = line.AsSpan().Trim();
            if (span.Length == 0) continue;
            // Skips the count and heading lines found by the constructor, counting only non-blank
            // lines.
            if (skipped < _skip) { skipped++; continue; }
            string[] f = Split(line); // the line's own columns
            int need = Math.Max(Math.Max(_x, _y), Math.Max(_z, Math.Max(_r, Math.Max(_i, _c))));
            if (f.Length <= need || !Num(f[_x], out x) || !Num(f[_y], out y) || !Num(f[_z], out z)) continue;
            // Resets the optional values so a line without them doesn't keep the previous line's.
            r = g = bl = 0; intensity = 0; klass = 0;
            if (_r >= 0 && Num(f[_r], out double cr) && Num(f[_g], out double cg) && Num(f[_b], out double cb))
            {
                if (_colorFloat) { cr *= 255; cg *= 255; cb *= 255; }
                r = (ushort)Math.Clamp(cr, 0, 65535);
                g = (ushort)Math.Clamp(cg, 0, 65535);
                bl = (ushort)Math.Clamp(cb, 0, 65535);
            }
            if (_i >= 0 && Num(f[_i], out double iv))
            {
                // Kind 2 maps -2048..2047 onto 0..65520; kind 3 turns 255 into 65535; kind 1 turns
                // 1.0 into 65535.
                double v = _intensityKind switch { 1 => iv * 65535, 2 => (iv + 2048) * 16, 3 => iv * 257, _ => iv };
                intensity = (ushort)Math.Clamp(v, 0, 65535);
            }
            if (_c >= 0 && Num(f[_c], out double cv)) klass = (byte)Math.Clamp(cv, 0, 255);
            // The same PointBatch is handed out, cleared and refilled, so a consumer must finish
            // with each batch before taking the next.
            if (b.Full) { yield return b; b.Count = 0; }
            b.Add(x, y, z, r, g, bl, intensity, klass);
        }
        // Yields the last, partly filled batch.
        if (b.Count > 0) yield return b;
    }

    private bool Num(string t, out double v) => double.TryParse(Fix(t), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
