using System;

namespace Zensaren.Drawing.Import;

/// <summary>
/// AutoCAD's 256-colour index, resolved to CSS — for layers that assign an
/// ACI instead of a true RGB. Indices 1–9 are the standard colours;
/// 250–255 the greys; 10–249 a hue/value ring, computed by a compact formula.
/// </summary>
public static class DxfColors
{
    /// <summary>
    /// This table is indexed directly by the ACI. Entry 0 is never read, because Aci only uses it
    /// for indices 1–9.
    /// </summary>
    private static readonly (int r, int g, int b)[] Standard =
    [
        (0, 0, 0), (255, 0, 0), (255, 255, 0), (0, 255, 0), (0, 255, 255),
        (0, 0, 255), (255, 0, 255), (24, 24, 27), (128, 128, 128), (192, 192, 192)
    ];

    /// <summary>
    /// These are five brightness levels, one per pair of neighbouring indices within a block of
    /// ten.
    /// </summary>
    private static readonly double[] Values = [255, 165, 127, 76, 38];
    private static readonly int[] Greys = [51, 91, 132, 173, 214, 255];

    /// <summary>
    /// Reads the low 24 bits as 0xRRGGBB and ignores anything above them.
    /// </summary>
    public static string Css(int rgb) =>
        $"#{(rgb >> 16) & 255:x2}{(rgb >> 8) & 255:x2}{rgb & 255:x2}";

    public static string Css(int r, int g, int b) => $"#{r:x2}{g:x2}{b:x2}";

    public static string Aci(int i)
    {
        if (i is >= 1 and <= 9) { var c = Standard[i]; return Css(c.r, c.g, c.b); }
        if (i is >= 250 and <= 255) { var grey = Greys[i - 250]; return Css(grey, grey, grey); }
        // Index 0, negative indices and indices above 255 all map to black.
        if (i < 10 || i > 249) return "#000000";

        // Integer division steps the hue by 15° every ten indices, reaching at most 345° at 249.
        // Example: i=25 gives hue 15 and value Values[2]=127.
        double hue = (i - 10) / 10 * 15, value = Values[(i - 10) % 10 / 2];
        double r = 0, g = 0, b = 0;
        (r, g, b) = HueRgb(hue);
        // Odd offsets blend the colour halfway toward white before scaling by value.
        if ((i - 10) % 2 == 1) { r = .5 + .5 * r; g = .5 + .5 * g; b = .5 + .5 * b; }
        return Css((int)Math.Round(value * r), (int)Math.Round(value * g), (int)Math.Round(value * b));
    }

    private static (double r, double g, double b) HueRgb(double hue)
    {
        // This is the standard hue-to-RGB mapping at full saturation. Floor(x) stays between 0 and
        // 5 because hue is at most 345.
        double x = hue / 60, c = 1 - Math.Abs(x % 2 - 1);
        return (int)Math.Floor(x) switch
        {
            0 => (1, c, 0), 1 => (c, 1, 0), 2 => (0, 1, c),
            3 => (0, c, 1), 4 => (c, 0, 1), _ => (1, 0, c)
        };
    }
}
