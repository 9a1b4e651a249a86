/*
 * Measures how wide text will render by summing per-character font metrics, then scaling the
 * result so that the requested height is the cap height. Widest applies this per line and keeps
 * the maximum.
 */
using System.Linq;
using Zensaren.Drawing.Documents;
using Zensaren.Drawing;

using Zensaren.Drawing.Export;
namespace Zensaren.Drawing;

public static class TextMeasure
{
    /// <summary>
    /// Width is em × h / CapHeight, so em 1.0 at h 7.18 gives 10.
    /// </summary>
    public const double CapHeight = 0.718;
    public const double LinePitch = 1.4;
    /// <summary>
    /// Only the exact string "times" selects Times; null or any other value falls back to
    /// Helvetica.
    /// </summary>
    public static bool IsTimes(string? font) => font == "times";
    public static double Em(string s, string? font = null, bool bold = false)
    {
        var times = IsTimes(font);
        double total = 0;
        // GreekWidth is already in ems and wins when it has a value; the table widths are in
        // thousandths.
        foreach (var ch in s)
            total += PdfWriter.GreekWidth(ch) is { } g ? g
                   : (times ? TimesMetrics.Width(ch, bold) : HelveticaMetrics.Width(ch, bold)) / 1000.0;
        return total;
    }
    public static double Width(string s, double h, string? font = null, bool bold = false, bool italic = false) =>
        Em(s, font, bold) * h / CapHeight;
    /// <summary>
    /// Width of the longest line of a multi-line string.
    /// </summary>
    public static double Widest(string text, double h, string? font = null, bool bold = false, bool italic = false) =>
        text.Length == 0 ? 0 : text.Replace("\r\n", "\n").Split('\n')
            .Max(l => Width(l, h, font, bold, italic));
    /// <summary>
    /// DefaultIfEmpty makes an empty sequence give 0 instead of Max throwing.
    /// </summary>
    public static double Widest(IEnumerable<string> lines, double h, string? font = null, bool bold = false, bool italic = false) =>
        lines.Select(l => Width(l, h, font, bold, italic)).DefaultIfEmpty(0).Max();
    /// <summary>
    /// An explicit h overrides the style's own height.
    /// </summary>
    public static double Width(string s, TextStyle style, double? h = null) =>
        Width(s, h ?? style.Height, style.Font, style.Bold, style.Italic);
}
