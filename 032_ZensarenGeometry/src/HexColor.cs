namespace Zensaren.Geometry;

using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>sRGB hex colours: <c>#rrggbb</c>, optionally with an alpha byte
/// (<c>#rrggbbaa</c>).</summary>
public static class HexColor
{
    /// <summary>The colour bytes of a <c>#rrggbb</c> or <c>#rrggbbaa</c> hex. The <c>#</c> is
    /// optional and surrounding whitespace is ignored. Anything else is no colour.</summary>
    public static bool TryParse(string? hex, out int r, out int g, out int b)
    {
        r = g = b = 0;
        if (hex == null) return false;
        ReadOnlySpan<char> s = hex.Trim().AsSpan();
        if (s.Length > 0 && s[0] == '#') s = s[1..];
        // The two alpha digits must be valid hex but are then dropped. Bad alpha digits leave
        // eight characters, and the length check rejects them.
        if (s.Length == 8 && int.TryParse(s[6..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _)) s = s[..6];
        // Six hex digits always fit in an int.
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb)) return false;
        // For example, 1a2b3c becomes 0x1a2b3c, which gives 26, 43 and 60.
        int red = (rgb >> 16) & 0xff, green = (rgb >> 8) & 0xff, blue = rgb & 0xff;
        r = red; g = green; b = blue;
        return true;
    }

    /// <summary>An eight-digit hex's alpha in 0–1; 1 for anything else. The <c>#</c> is
    /// optional, as in <see cref="TryParse"/>.</summary>
    public static double Alpha(string? hex)
    {
        ReadOnlySpan<char> s = (hex ?? "").Trim().AsSpan();
        if (s.Length > 0 && s[0] == '#') s = s[1..];
        // For example, alpha 80 is 128, giving 128 / 255 ≈ 0.502. Bad digits read as opaque.
        return s.Length == 8 && int.TryParse(s[6..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int a) ? a / 255.0 : 1;
    }

    /// <summary>The hex without its alpha when that alpha is below opaque; otherwise the input
    /// unchanged.</summary>
    public static string Opaque(string hex) =>
        TryParse(hex, out int r, out int g, out int b) && Alpha(hex) < 1 ? $"#{r:x2}{g:x2}{b:x2}" : hex;

    /// <summary>The hex with its alpha replaced: eight digits when the alpha is below opaque,
    /// six otherwise. <paramref name="alpha"/> is clamped to 0–1; not finite reads as opaque.
    /// Not a colour: unchanged.</summary>
    public static string WithAlpha(string hex, double alpha)
    {
        if (!TryParse(hex, out int r, out int g, out int b)) return hex;
        // For example, 0.5 × 255 = 127.5, which rounds to the even value 128, written as 80. A
        // value that rounds to 255 gives six digits.
        int a = double.IsFinite(alpha) ? (int)Math.Round(Math.Clamp(alpha, 0, 1) * 255) : 255;
        return a < 255 ? $"#{r:x2}{g:x2}{b:x2}{a:x2}" : $"#{r:x2}{g:x2}{b:x2}";
    }

    /// <summary>The colour's bytes, or <paramref name="fallback"/> when it isn't one.</summary>
    public static (int R, int G, int B) Bytes(string? hex, (int R, int G, int B) fallback = default) =>
        TryParse(hex, out int r, out int g, out int b) ? (r, g, b) : fallback;

    /// <summary>The colour's channels in 0–1, or <paramref name="fallback"/> when it isn't one.</summary>
    public static (double R, double G, double B) Unit(string? hex, (double R, double G, double B) fallback = default) =>
        TryParse(hex, out int r, out int g, out int b) ? (r / 255.0, g / 255.0, b / 255.0) : fallback;

    /// <summary>A six-digit hex from channels in 0–1, each clamped and rounded; a channel that
    /// isn't finite reads as 0.</summary>
    public static string Of(double r, double g, double b)
    {
        return $"#{C(r):x2}{C(g):x2}{C(b):x2}";
        int C(double v) => double.IsFinite(v) ? (int)Math.Round(Math.Clamp(v, 0, 1) * 255) : 0;
    }
    /// <summary>Whether the text is a hex colour: <c>#rrggbb</c>, <c>#rrggbbaa</c> when
    /// <paramref name="alpha"/> is set, <c>#rgb</c> when <paramref name="shortForm"/> is set.</summary>
    public static bool IsColour(string? s, bool alpha = false, bool shortForm = false) =>
        s is not null && s.Length is 4 or 7 or 9 && s[0] == '#'
        && (s.Length != 9 || alpha) && (s.Length != 4 || shortForm)
        && s[1..].All(char.IsAsciiHexDigit);

    /// <summary>A JSON node's colour value: its string when that is a colour, else
    /// <paramref name="fallback"/>.</summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(fallback))]
    public static string? Read(JsonNode? n, string? fallback = null, bool alpha = false) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && IsColour(s, alpha) ? s : fallback;

    /// <summary>A CSS hex colour's bytes: the three-digit short form, with or without its
    /// <c>#</c>, doubles each digit; anything else is read as by <see cref="TryParse"/>.</summary>
    public static bool TryParseCss(string? css, out int r, out int g, out int b)
    {
        string? s = css?.Trim();
        // The short form is widened to six digits before parsing, so abc becomes #aabbcc.
        if (s is { Length: 4 } && IsColour(s, shortForm: true))
            s = $"#{s[1]}{s[1]}{s[2]}{s[2]}{s[3]}{s[3]}";
        else if (s is { Length: 3 } && IsColour("#" + s, shortForm: true))
            s = $"#{s[0]}{s[0]}{s[1]}{s[1]}{s[2]}{s[2]}";
        return TryParse(s, out r, out g, out b);
    }

    /// <summary>An eight-digit hex split into its six-digit colour and its alpha in 0–1;
    /// anything else whole, with alpha 1.</summary>
    public static (string Opaque, double Alpha) SplitAlpha(string colour) =>
        IsColour(colour, alpha: true) && colour.Length == 9 ? (colour[..7], Alpha(colour)) : (colour, 1);

    /// <summary>Each channel mixed towards white by <paramref name="towardsWhite"/>, rounded,
    /// with the alpha kept. Not a colour: unchanged.</summary>
    public static string Mix(string css, double towardsWhite)
    {
        int M(int hue) => (int)Math.Round(hue + (255 - hue) * towardsWhite);
        // IsColour rejects the short form and input without a #, so those come back unchanged.
        if (!IsColour(css, alpha: true) || !TryParse(css, out int r, out int g, out int b)) return css;
        string mixed = $"#{M(r):x2}{M(g):x2}{M(b):x2}";
        double a = Alpha(css);
        return a < 1 ? WithAlpha(mixed, a) : mixed;
    }

    /// <summary>Each channel's byte multiplied by <paramref name="k"/>, clamped to 0–255 and
    /// rounded. Only six-digit colours are scaled; anything else comes back unchanged.</summary>
    public static string Scale(string css, double k)
    {
        int C(int f) => (int)Math.Round(Math.Clamp(f * k, 0, 255));
        // Eight-digit colours fail IsColour here, so colours with alpha are never scaled.
        if (!IsColour(css) || !TryParse(css, out int r, out int g, out int b)) return css;
        return $"#{C(r):x2}{C(g):x2}{C(b):x2}";
    }
}
