using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Zensaren.Platform.Lighting;

/// <summary>
/// Photometric profiles — where a fixture's light goes, as relative candela over vertical angle (from straight down) and
/// horizontal angle (C). A profile is named by its key: a library built-in (`builtin:`), a parametric spot (`gen:spot:`), or an
/// uploaded .ies file (`ies:`, from the .ies's own hash — the data is the identity, so the same file twice is one profile).
/// </summary>
public static class LightProfiles
{
    public const string FilePrefix = "ies:", BuiltInPrefix = "builtin:", GeneratedPrefix = "gen:";

    public const string DownlightNarrow = "builtin:downlight-narrow";
    public const string DownlightMedium = "builtin:downlight-medium";
    public const string Flood = "builtin:flood";
    public const string WallWasher = "builtin:wall-washer";
    public const string Pendant = "builtin:pendant";
    public const string Hemispherical = "gen:hemi";
    private const string SpotPrefix = "gen:spot:";

    /// <summary>The stable key an uploaded file answers to: the first 8 bytes of the SHA-256 of its UTF-8 text (line ends normalised), in hex.</summary>
    public static string KeyOf(string text)
    {
        // A null text hashes as an empty string. CRLF is folded so that the same file saved with
        // Windows line endings gets the same key.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes((text ?? "").Replace("\r\n", "\n")));
        // Eight bytes, or 16 hex characters, are taken in lower case, giving keys of the form
        // "ies:" followed by 16 characters.
        return FilePrefix + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    private static LightProfile[] builtIns;

    /// <summary>The bundled photometric library, built once on first use.</summary>
    public static IReadOnlyList<LightProfile> BuiltIns => builtIns ??= new[]
    {
        // Narrow downlight: a tight core over a faint wide foot that fades out by 60°.
        LightProfile.FromFunction(DownlightNarrow, "Downlight, narrow (25°)", (g, c) => Down(g, 29) + 0.04 * Down(g, 2) * Fade(g, 60)),
        LightProfile.FromFunction(DownlightMedium, "Downlight, medium (40°)", (g, c) => Down(g, 11) + 0.05 * Down(g, 1.5) * Fade(g, 70)),
        // Flood: swelling with sin² away from straight down, faded out by 82°, a faint 0.02 from the horizon up.
        LightProfile.FromFunction(Flood, "Wide flood (120°)", (g, c) => g >= 90 ? 0.02 : (0.75 + 0.45 * Math.Sin(Rad(g)) * Math.Sin(Rad(g))) * Fade(g, 82)),
        // Wall washer: a little direct down, mostly a lobe 35° off straight down, turned towards C = 0 (the wall side).
        LightProfile.FromFunction(WallWasher, "Wall washer (C 0° towards the wall)",
            (g, c) => 0.25 * Down(g, 2) + Math.Pow(0.5 + 0.5 * Math.Cos(Rad(c)), 3) * Math.Exp(-Math.Pow((g - 35) / 18, 2)) * Fade(g, 85)),
        // Pendant: light both ways — the downward side the brighter one.
        LightProfile.FromFunction(Pendant, "Pendant (up and down)", (g, c) =>
        {
            double cos = Math.Cos(Rad(g));
            // The downward side peaks at 1.0 and the upward side at 0.63, with 0.18 at the horizon
            // on both.
            return cos > 0 ? 0.18 + 0.82 * Math.Pow(cos, 1.6) : 0.18 + 0.45 * Math.Pow(-cos, 1.6);
        }),
    };

    /// <summary>
    /// Unknown keys return null. Generated and file keys are never found here.
    /// </summary>
    public static LightProfile BuiltIn(string key) => BuiltIns.FirstOrDefault(p => p.Key == key);

    /// <summary>
    /// The parametric spot's key for a beam/field pair (degrees): full candela inside the beam half-angle, a smoothstep fall
    /// to zero at the field half-angle, whole degrees so the key cannot proliferate over sub-degree differences.
    /// </summary>
    public static string SpotKey(double beam, double field)
    {
        if (!double.IsFinite(beam) || !double.IsFinite(field) || field <= 0) return null;
        // Field is clamped to 1–179 first, then beam to 1–field. For example, beam 60.4 with field
        // 40 gives "gen:spot:40:40".
        int f = (int)Math.Clamp(Math.Round(field), 1, 179), b = (int)Math.Clamp(Math.Round(beam), 1, f);
        return string.Create(CultureInfo.InvariantCulture, $"{SpotPrefix}{b}:{f}");
    }

    private static bool TryParseSpot(string key, out int beam, out int field)
    {
        beam = field = 0;
        if (key == null || !key.StartsWith(SpotPrefix, StringComparison.Ordinal)) return false;
        var parts = key[SpotPrefix.Length..].Split(':');
        return parts.Length == 2
            && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out beam)
            && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out field)
            && beam >= 1 && field >= beam && field <= 179;
    }

    /// <summary>Builds a parametric profile from its key; null when the key is neither the half sphere nor a spot.</summary>
    public static LightProfile Generated(string key)
    {
        if (key == Hemispherical)
            return LightProfile.FromFunction(key, "Even half sphere (a panel's)", (g, c) => g < 90 ? Math.Cos(Rad(g)) : 0);
        if (!TryParseSpot(key, out int beam, out int field)) return null;
        // The fall-off is at least 2° wide, so a spot whose beam equals its field still gets a
        // soft edge and the smoothstep never divides by zero.
        double inner = beam * 0.5, outer = Math.Max(field * 0.5, inner + 2);
        return LightProfile.FromFunction(key, string.Create(CultureInfo.InvariantCulture, $"Spot ({beam}° beam, {field}° field)"), (g, c) =>
        {
            if (g <= inner) return 1;
            if (g >= outer) return 0;
            double t = (outer - g) / (outer - inner);            // 1 at the beam edge, 0 at the field edge
            return t * t * (3 - 2 * t);                          // smoothstep
        });
    }

    private static double Rad(double d) => d * Math.PI / 180;
    private static double Down(double g, double power) => g < 90 ? Math.Pow(Math.Cos(Rad(g)), power) : 0;
    /// <summary>1 up to 10° before <paramref name="end"/>, then a linear ramp to zero at <paramref name="end"/>°.</summary>
    private static double Fade(double g, double end) => Math.Clamp((end - g) / 10, 0, 1);
}
