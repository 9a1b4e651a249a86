namespace Zensaren.PointClouds;

/// <summary>The arithmetic of a Gaussian splat's colour: its degree-zero colour and the
/// spherical-harmonic coefficients stored alongside it.</summary>
public static class Splat
{
    /// <summary>The degree-zero spherical-harmonic constant.</summary>
    public const double ShDcFactor = 0.28209479177387814;

    /// <summary>The least opacity a splat is kept at: one step of 8-bit alpha.</summary>
    public const double MinAlpha = 1.0 / 255;

    public static double Sigmoid(double v) => 1.0 / (1.0 + Math.Exp(-v));

    /// <summary>A degree-zero colour coefficient, as the 8-bit colour it means.</summary>
    public static byte ColorOf(double fdc) => (byte)Math.Clamp(Math.Round((0.5 + ShDcFactor * fdc) * 255), 0, 255);

    /// <summary>The harmonic coefficients per colour channel up to a degree, degree zero left out.</summary>
    public static int ShCoeffs(int degree) => (degree + 1) * (degree + 1) - 1;

    /// <summary>A harmonic coefficient as a byte, 128 at zero.</summary>
    public static byte ShByte(double v) => (byte)Math.Clamp(Math.Round(v * 128 + 128), 0, 255);

    public static double ShValue(byte b) => (b - 128) / 128.0;

    /// <summary>Evaluate the 15 real spherical harmonics of degrees 1 to 3 along a unit vector, in order:
    /// the 3 of degree 1, the 5 of degree 2, the 7 of degree 3, as many as <paramref name="o"/> holds.</summary>
    public static void ShBasis(double x, double y, double z, Span<double> o)
    {
        double xx = x * x, yy = y * y, zz = z * z, xy = x * y, yz = y * z, zx = x * z;
        ReadOnlySpan<double> b =
        [
            -0.4886025119029199 * y,
            0.4886025119029199 * z,
            -0.4886025119029199 * x,
            1.0925484305920792 * xy,
            -1.0925484305920792 * yz,
            0.31539156525252005 * (2 * zz - xx - yy),
            -1.0925484305920792 * zx,
            0.5462742152960396 * (xx - yy),
            -0.5900435899266435 * y * (3 * xx - yy),
            2.890611442640554 * xy * z,
            -0.4570457994644658 * y * (4 * zz - xx - yy),
            0.3731763325901154 * z * (2 * zz - 3 * xx - 3 * yy),
            -0.4570457994644658 * x * (4 * zz - xx - yy),
            1.445305721320277 * z * (xx - yy),
            -0.5900435899266435 * x * (xx - 3 * yy),
        ];
        // A span shorter than 15 takes only the first few; any extra entries of o stay untouched.
        b[..Math.Min(o.Length, 15)].CopyTo(o);
    }

    /// <summary>A splat's colour from its degree-zero <paramref name="baseColour"/> and its
    /// <paramref name="sh"/> coefficients (red-green-blue per coefficient, <see cref="ShValue"/>), seen
    /// along <paramref name="dir"/> (from the splat towards the camera): the base, plus the
    /// harmonics' red, green and blue terms, each clamped at zero.</summary>
    public static (double R, double G, double B) Colour((double r, double g, double b) baseColour, ReadOnlySpan<byte> sh,
                                                         int degree, (double X, double Y, double Z) dir)
    {
        // The count is limited to the coefficients the bytes actually hold, so a short span cannot
        // be read past its end.
        int coeffs = ShCoeffs(Math.Clamp(degree, 0, 3));
        coeffs = Math.Min(coeffs, sh.Length / 3);
        double n = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
        // A zero, NaN or infinite-length direction leaves the base colour as it is.
        if (coeffs == 0 || !(n > 0)) return baseColour;
        Span<double> o = stackalloc double[15];
        ShBasis(dir.X / n, dir.Y / n, dir.Z / n, o);
        var (r, g, b) = baseColour;
        for (int i = 0; i < coeffs; i++)
        {
            r += o[i] * ShValue(sh[3 * i]);
            g += o[i] * ShValue(sh[3 * i + 1]);
            b += o[i] * ShValue(sh[3 * i + 2]);
        }
        // Only the lower bound is clamped; the sum can still exceed 1.
        return (Math.Max(0, r), Math.Max(0, g), Math.Max(0, b));
    }
}
