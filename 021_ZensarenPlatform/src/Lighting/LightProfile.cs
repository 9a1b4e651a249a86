using System.Globalization;
using System.Security.Cryptography;
using Zensaren.Geometry;

namespace Zensaren.Platform.Lighting;

/// <summary>The colour of light by its correlated colour temperature, between <see cref="Min"/> and <see cref="Max"/> Kelvin.</summary>
public static class Kelvin
{
    public const double Min = 1000, Max = 12000;

    /// <summary>Correlated colour temperature (Kelvin) → chromaticity (CIE 1931 x, y) on the Planckian locus. Temperatures
    /// outside ~1000 K to 12000 K are clamped, so there is always a defined chromaticity.</summary>
    public static (double X, double Y) Chromaticity(double kelvin)
    {
        // A non-finite temperature falls back to 6500 K; everything else is clamped to the range.
        double t = Math.Clamp(double.IsFinite(kelvin) ? kelvin : 6500, Min, Max);
        // A rational approximation of the locus in CIE 1960 (u, v), converted to (x, y) below.
        double u = (0.860117757 + 0.000154118254 * t + 0.000000128641212 * t * t) / (1 + 0.000842420235 * t + 0.000000708145163 * t * t);
        double v = (0.317398726 + 0.0000422806245 * t + 0.0000000420481691 * t * t) / (1 - 0.0000289741816 * t + 0.000000161456053 * t * t);
        double d = 2 * u - 8 * v + 4;
        return (3 * u / d, 2 * v / d);
    }

    /// <summary>Correlated colour temperature (Kelvin) → linear-ish RGB, normalised so its largest channel is 1 — tints the
    /// daylight falling on a surface (a warm sunset on red brick is visibly different from a blue midday sky). Built from the
    /// Planckian-locus chromaticity (<see cref="Chromaticity"/>), so it never disagrees with <see cref="Chromaticity"/>.</summary>
    public static (double R, double G, double B) Rgb(double kelvin)
    {
        var (x, y) = Chromaticity(kelvin);
        // xyY → XYZ (Y = 1), then XYZ → sRGB — the standard matrixes, which make D65 (~6500 K) white again.
        double ex = x / y, ez = (1 - x - y) / y;
        double r = 3.2404542 * ex - 1.5371385 - 0.4985314 * ez;
        double g = -0.9692660 * ex + 1.8760108 + 0.0415560 * ez;
        double b = 0.0556434 * ex - 0.2040259 + 1.0572252 * ez;
        r = Math.Max(0, r); g = Math.Max(0, g); b = Math.Max(0, b);
        double peak = Math.Max(r, Math.Max(g, b));
        return peak > 0 ? (r / peak, g / peak, b / peak) : (1, 1, 1);
    }
}

/// <summary>
/// A photometric web: relative candela as a function of vertical angle (gamma, 0° straight down to 180° up) and horizontal angle
/// (C), normalised to 1 at its peak, with the scale that brings its integral to 4π and its own lumen count.
///
/// Stored as a 32 x 16 grid, built by sampling either a parametric function (the built-in library) or a parsed .ies file
/// (interpolating the file's own grid). Sampling is bilinear in the grid and wraps round in C.
/// </summary>
public sealed class LightProfile
{
    public const int Vertical = 32, Horizontal = 16, TableSize = Vertical * Horizontal;
    /// <summary>~5.8 degree vertical / 22.5 degree horizontal.</summary>
    public const double GammaStep = 180.0 / (Vertical - 1), CStep = 360.0 / Horizontal;

    public required string Key { get; init; }
    public required string Name { get; init; }
    public required double[] Table { get; init; }
    /// <summary>4π over the table's integral, so the scaled table integrates to 4π; 1 when the table is (almost) dark.</summary>
    public double Scale { get; init; } = 1;
    /// <summary>The absolute luminous flux, lumens; 0 for the built-in shapes.</summary>
    public double Lumens { get; init; }
    /// <summary>The beam's full width at half maximum (degrees); 0 when there is no single beam to measure.</summary>
    public double BeamAngle { get; init; }
    /// <summary>The angle beyond which intensity has fallen below 2% of the centre, degrees.</summary>
    public double FieldAngle { get; init; }

    public bool IsFile => Key.StartsWith(LightProfiles.FilePrefix, StringComparison.Ordinal);

    /// <summary>Candela in some direction — gamma from straight down (0…180°), C the horizontal angle (degrees).</summary>
    public double Sample(double gamma, double c) => SampleTable(Table, gamma, c);

    internal static double SampleTable(double[] table, double gamma, double c)
    {
        double v = Math.Clamp(gamma, 0, 180) / GammaStep;
        // The top cell is capped at Vertical - 2 so v0 + 1 stays in the grid; at gamma 180 this
        // gives v0 = 30 and vt = 1, which reads the last row exactly.
        int v0 = Math.Min((int)v, Vertical - 2); double vt = v - v0;
        // C wraps at 360°; a negative angle would have the modulo hand back a negative texel index, so it is normalised
        // instead of trusted.
        double wrapped = c % 360;
        if (wrapped < 0) wrapped += 360;
        double h = wrapped / CStep;
        // The cast already floors h because h is never negative. The modulo keeps h0 below
        // Horizontal when float rounding lands wrapped on 360, and it makes h1 wrap from the last
        // column back to 0.
        int h0 = (int)h % Horizontal, h1 = (h0 + 1) % Horizontal;   // wrapped in C
        double ht = h - Math.Floor(h);
        double a = table[v0 * Horizontal + h0], b = table[v0 * Horizontal + h1], cc = table[(v0 + 1) * Horizontal + h0], d = table[(v0 + 1) * Horizontal + h1];
        double lo = a + (b - a) * ht, hi = cc + (d - cc) * ht;
        return lo + (hi - lo) * vt;
    }

    /// <summary>Builds a profile by sampling a function at every grid point, then normalising it to its peak.</summary>
    public static LightProfile FromFunction(string key, string name, Func<double, double, double> intensity, double lumens = 0)
    {
        double[] table = new double[TableSize];
        double peak = 0;
        for (int v = 0; v < Vertical; v++)
            for (int h = 0; h < Horizontal; h++)
            {
                // Negative values are clamped to 0 first. NaN survives Math.Max, so the finite
                // check that follows is still needed.
                double value = Math.Max(0, intensity(v * GammaStep, h * CStep));
                if (!double.IsFinite(value)) value = 0;
                table[v * Horizontal + h] = value;
                if (value > peak) peak = value;
            }
        // A table that is dark everywhere, or a function that only returns non-finite values,
        // becomes an even sphere of 1 rather than staying all zero. The later division therefore
        // never divides by zero.
        if (peak <= 0) Array.Fill(table, 1);
        else for (int i = 0; i < TableSize; i++) table[i] /= peak;

        double integral = Integrate(table);
        return new LightProfile
        {
            Key = key, Name = name, Table = table,
            Scale = integral > 1e-6 ? (4 * Math.PI) / integral : 1,
            Lumens = lumens,
            BeamAngle = BeamOf(table),
            FieldAngle = FieldOf(table)
        };
    }

    /// <summary>Parses an .ies body; returns null, with the reason in <paramref name="error"/>, when it is not one.</summary>
    public static LightProfile FromIes(string key, string name, string text, out string error)
    {
        IesData? data = IesData.Parse(text, out error);
        return data == null ? null : FromFunction(key, name, data.Candela, data.TotalLumens());
    }

    /// <summary>The integral of the table over the sphere, ∫I dΩ.</summary>
    public static double Integrate(double[] table)
    {
        double total = 0;
        // This is a finer grid than the table itself, so the bilinear sampler is integrated rather
        // than just the stored texels. Sampling at band midpoints means sin(gamma) is never
        // exactly 0 at the poles.
        const int bands = 360, around = 64;                                  // 0.5 × 5.625 degrees
        double dGamma = Math.PI / bands, dC = 2 * Math.PI / around;
        for (int b = 0; b < bands; b++)
        {
            double gamma = (b + 0.5) * dGamma;
            // The solid-angle element is sin(gamma) dGamma dC. An even table of 1 sums to about
            // 4π, which gives Scale ≈ 1.
            double weight = Math.Sin(gamma) * dGamma * dC;
            for (int k = 0; k < around; k++) total += SampleTable(table, gamma * 180 / Math.PI, (k + 0.5) * (360.0 / around)) * weight;
        }
        return total;
    }

    private static double[] Rows(double[] table)
    {
        double[] rows = new double[Vertical];
        for (int v = 0; v < Vertical; v++)
        {
            double sum = 0;
            for (int h = 0; h < Horizontal; h++) sum += table[v * Horizontal + h];
            rows[v] = sum / Horizontal;
        }
        return rows;
    }

    /// <summary>Full width at half maximum, read along the hottest row; 0 when the light has no single beam (an even dome's rows all read the same).</summary>
    private static double BeamOf(double[] table)
    {
        double[] rows = Rows(table);
        int top = 0;
        for (int v = 1; v < Vertical; v++) if (rows[v] > rows[top]) top = v;
        double peak = rows[top];
        // A hottest row more than 30° off straight down means there is no downward beam to
        // measure, as with a flood or a wall washer, so it reports 0.
        if (peak <= 0 || top * GammaStep > 30) return 0;
        for (int v = top; v < Vertical - 1; v++)
            if (rows[v + 1] < peak * 0.5)
            {
                // This interpolates linearly between the two rows that straddle half of the peak.
                // The 1e-9 floor prevents a division by zero when both rows are equal. The result
                // is doubled to turn the half-angle into a full width.
                double t = (rows[v] - peak * 0.5) / Math.Max(rows[v] - rows[v + 1], 1e-9);
                return 2 * (v + t) * GammaStep;
            }
        // The rows never fall below half of the peak before the last row, so the beam is reported
        // as 360.
        return 360;
    }

    /// <summary>Where the falloff lands on 2% — the edge the eye accepts as the end of the beam.</summary>
    private static double FieldOf(double[] table)
    {
        double[] rows = Rows(table);
        double peak = rows.Max();
        // The scan runs from the top row down, so the outermost row still at 2% or more sets the
        // edge, not the first dip. A lit top row reports 360.
        for (int v = Vertical - 1; v >= 0; v--)
            if (rows[v] >= peak * 0.02) return v == Vertical - 1 ? 360 : Math.Min(360, 2 * (v + 1) * GammaStep);
        return 360;
    }
}

/// <summary>
/// An IESNA LM-63 type-C photometric file. `[keyword]` lines ahead of the TILT line are kept in <see cref="Keywords"/>;
/// `TILT=INCLUDE` reads the tilt curve from the file itself; a tilt file named by `TILT=<name>` is not read, which is flagged
/// in <see cref="TiltFileIgnored"/>.
/// </summary>
public sealed class IesData
{
    public Dictionary<string, string> Keywords { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int Lamps { get; private set; }
    public double LumensPerLamp { get; private set; }
    public double Multiplier { get; private set; }
    public int PhotometricType { get; private set; }
    public double InputWatts { get; private set; }
    /// <summary>The tilt curve when the file carried a usable one: angles (degrees) and the factor at each; null otherwise.</summary>
    public double[] TiltAngles { get; private set; }
    public double[] TiltFactors { get; private set; }
    public bool TiltFileIgnored { get; private set; }

    /// <summary>Caps the size of a file this parses; real .ies files are tens of kB.</summary>
    public const int MaxChars = 512 * 1024;

    public static IesData Parse(string text, out string error)
    {
        // The `[tag]` lines before TILT are optional: a file that opens on TILT is valid too.
        error = null;
        if (string.IsNullOrWhiteSpace(text)) { error = "The file is empty."; return null; }
        if (text.Length > MaxChars) { error = "The file is too big for an .ies file."; return null; }
        // All line-ending styles are normalised to \n before splitting. CRLF is replaced first so
        // that it does not produce blank lines.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var data = new IesData();
        int i = 0;
        string tilt = null;
        for (; i < lines.Length; i++)
        {
            string t = lines[i].Trim();
            if (t.StartsWith("TILT", StringComparison.OrdinalIgnoreCase))
            {
                int eq = t.IndexOf('=');
                tilt = eq >= 0 ? t[(eq + 1)..].Trim() : "";
                // The TILT line itself is consumed here. Numeric data starts on the next line.
                i++;
                break;
            }
            if (t.StartsWith('['))
            {
                int end = t.IndexOf(']');
                // Keywords are kept only when the tag is non-empty (end > 1). TryAdd keeps the
                // first value when a tag repeats, and tag matching ignores case.
                if (end > 1) data.Keywords.TryAdd(t[1..end], t[(end + 1)..].Trim());
            }
        }
        if (tilt == null) { error = "Not an IES photometric file (no TILT line)."; return null; }
        var numbers = new List<double>();
        for (; i < lines.Length; i++)
            foreach (var tok in lines[i].Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries))
            {
                if (!double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                { error = "Unreadable number „" + (tok.Length > 20 ? tok[..20] + "…" : tok) + "” in the photometric data."; return null; }
                numbers.Add(value);
            }
        // Next returns NaN past the end instead of throwing. Each header field is then checked
        // explicitly, so a short file fails as damaged rather than crashing.
        int at = 0; double Next() => at < numbers.Count ? numbers[at++] : double.NaN;
        if (string.Equals(tilt, "INCLUDE", StringComparison.OrdinalIgnoreCase))
        {
            Next();                                                           // skipped
            double points = Next();                                           // how many curve points, capped
            // The negated comparisons also reject a NaN count. The check requires at least n
            // angles and n factors to be left before either loop reads them.
            if (!(points >= 0) || !(points < 1000) || numbers.Count - at < 2 * (int)points) { error = "Damaged TILT data."; return null; }
            int n = (int)points;
            double[] ang = new double[n], fac = new double[n];
            for (int a = 0; a < n; a++) ang[a] = Next();
            // A non-finite or negative factor is read as 1, meaning no tilt effect, and factors
            // are capped at 10.
            for (int a = 0; a < n; a++) { double f = Next(); fac[a] = double.IsFinite(f) && f >= 0 ? Math.Min(f, 10) : 1; }
            // The curve is kept only if it is non-empty with finite, strictly increasing angles.
            // Otherwise it is dropped and TiltAngles stays null.
            bool sorted = n > 0; for (int a = 0; a < n; a++) if (!double.IsFinite(ang[a]) || (a > 0 && !(ang[a] > ang[a - 1]))) sorted = false;
            if (sorted) { data.TiltAngles = ang; data.TiltFactors = fac; }
        }
        else if (tilt.Length > 0 && !string.Equals(tilt, "NONE", StringComparison.OrdinalIgnoreCase))
            // A tilt file by name: not read, which is reported rather than silent.
            data.TiltFileIgnored = true;
        double lamps = Next(), lumensPerLamp = Next(), multiplier = Next();
        double vertical = Next(), horizontal = Next(), type = Next();
        for (int k = 0; k < 6; k++) Next();                                   // units, dimensions and the rest of the header
        double watts = Next();
        // Each count must lie between 2 and 2000 for vertical and between 1 and 2000 for
        // horizontal, and the !(x >= …) form also rejects NaN. This caps the grid before anything
        // is allocated.
        if (double.IsNaN(type) || !(vertical >= 2) || !(vertical <= 2000) || !(horizontal >= 1) || !(horizontal <= 2000))
        { error = "Damaged photometric header (angle counts)."; return null; }
        // Truncation after the Max sets Lamps to at least 1. NaN is carried through Math.Max, so
        // it is not reliably caught here.
        data.Lamps = (int)Math.Max(1, lamps);
        data.LumensPerLamp = lumensPerLamp;
        data.Multiplier = multiplier > 0 && double.IsFinite(multiplier) ? multiplier : 1;
        data.InputWatts = double.IsFinite(watts) && watts > 0 ? watts : 0;
        data.PhotometricType = (int)type;
        // Only type C is supported; A and B are the floodlight and road-light layouts, on another grid entirely.
        if (data.PhotometricType != 1) { error = (data.PhotometricType is 2 or 3 ? "Type " + (data.PhotometricType == 2 ? "B" : "A") + " photometry (floodlights, road lights) is not supported: only type C." : "Unknown photometric type."); return null; }
        int v = (int)vertical, h = (int)horizontal;
        // One count check covers both angle lists and every candela value, so the loops below
        // never read past the end.
        if (numbers.Count - at < v + h + v * h) { error = "The file ends before all its candela values."; return null; }
        data.Vertical = new double[v];
        data.Horizontal = new double[h];
        for (int a = 0; a < v; a++) data.Vertical[a] = Next();
        for (int a = 0; a < h; a++) data.Horizontal[a] = Next();
        data.Values = new double[h][];
        for (int p = 0; p < h; p++)
        {
            data.Values[p] = new double[v];
            for (int a = 0; a < v; a++)
            {
                // The multiplier is applied to every candela value. Non-positive or non-finite
                // results are stored as 0.
                double candela = Next() * data.Multiplier;
                data.Values[p][a] = double.IsFinite(candela) && candela > 0 ? candela : 0;
            }
        }
        if (!Increasing(data.Vertical) || !Increasing(data.Horizontal)) { error = "The angles are out of order or out of range."; return null; }
        // A small 0.01° tolerance lets angles written as, for example, 180.0001 still pass.
        if (data.Vertical[0] < -0.01 || data.Vertical[^1] > 180.01 || data.Horizontal[0] < -0.01 || data.Horizontal[^1] > 360.01) { error = "The angles are out of order or out of range."; return null; }
        return data;

        bool Increasing(double[] a) { for (int i = 1; i < a.Length; i++) if (!(a[i] > a[i - 1])) return false; return true; }
    }

    public double[] Vertical { get; private set; } = Array.Empty<double>();
    public double[] Horizontal { get; private set; } = Array.Empty<double>();
    public double[][] Values { get; private set; } = Array.Empty<double[]>();

    /// <summary>Candela in some direction, bilinear over the file's own angles, mirrored into the span a symmetric file covers and wrapping round past its last plane.</summary>
    public double Candela(double gamma, double c)
    {
        double lo = Vertical[0], hi = Vertical[^1];
        // Outside the measured vertical span the intensity is 0 rather than clamped to the edge
        // row.
        if (gamma < lo - 1e-3 || gamma > hi + 1e-3) return 0;
        c %= 360; if (c < 0) c += 360;
        double c0 = Horizontal[0], cEnd = Horizontal[^1];
        if (Horizontal.Length == 1) return Along(Values[0], gamma);
        // A file whose planes run 0–90, 0–180 or 90–270 leaves the rest out as symmetric; the angle is mirrored into the
        // authored span rather than read against a wider one.
        if (c0 < 1e-3 && Math.Abs(cEnd - 90) < 1e-3) { c %= 180; if (c > 90) c = 180 - c; }
        else if (c0 < 1e-3 && Math.Abs(cEnd - 180) < 1e-3) { if (c > 180) c = 360 - c; }
        else if (Math.Abs(c0 - 90) < 1e-3 && Math.Abs(cEnd - 270) < 1e-3) { if (c < 90) c = 180 - c; else if (c > 270) c = 540 - c; }
        if (c <= c0) return Along(Values[0], gamma);
        int plane = 0;
        while (plane < Horizontal.Length - 1 && Horizontal[plane + 1] < c) plane++;
        if (plane >= Horizontal.Length - 1)
        {
            // Between the last plane and 360 + first, the value blends back to plane 0. A full
            // 0–360 file has a span of 0 and just returns the last plane.
            double span = c0 + 360 - cEnd;                                    // past the last plane, back round to the first
            if (span < 1e-3) return Along(Values[^1], gamma);
            return Lerp(Along(Values[^1], gamma), Along(Values[0], gamma), Math.Clamp((c - cEnd) / span, 0, 1));
        }
        double t = Math.Clamp((c - Horizontal[plane]) / (Horizontal[plane + 1] - Horizontal[plane]), 0, 1);
        return Lerp(Along(Values[plane], gamma), Along(Values[plane + 1], gamma), t);
    }

    private double Along(double[] plane, double g)
    {
        if (g <= Vertical[0]) return plane[0];
        if (g >= Vertical[^1]) return plane[^1];
        int v = 0;
        while (v < Vertical.Length - 2 && Vertical[v + 1] < g) v++;
        double t = Math.Clamp((g - Vertical[v]) / (Vertical[v + 1] - Vertical[v]), 0, 1);
        return Lerp(plane[v], plane[v + 1], t);
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>Total flux, ∫I dΩ, in lumens.</summary>
    public double TotalLumens()
    {
        double total = 0;
        const int bands = 360, around = 72;
        double dGamma = Math.PI / bands, dC = 360.0 / around;
        for (int b = 0; b < bands; b++)
        {
            double gamma = (b + 0.5) * dGamma;
            // dC is in degrees here, unlike in LightProfile.Integrate, so it is converted to
            // radians inside the weight.
            double weight = Math.Sin(gamma) * dGamma * Math.PI / 180 * dC;
            for (int k = 0; k < around; k++) total += Candela(gamma * 180 / Math.PI, (k + 0.5) * dC) * weight;
        }
        return total;
    }
}
