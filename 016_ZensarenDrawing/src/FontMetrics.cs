using System.Text;
using Zensaren.Drawing.Export;

namespace Zensaren.Drawing;

/// <summary>The advance widths of the PDF core fonts Helvetica and Helvetica-Bold, in thousandths of
/// an em (the Adobe font metrics), for the characters the PDF writer sets in them.</summary>
public static class HelveticaMetrics
{
    private static readonly short[] Regular =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556,
        556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, 1015, 667, 667, 722, 722, 667,
        611, 778, 722, 278, 500, 667, 556, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667,
        667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500,
        222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    ];
    private static readonly short[] Bold =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556,
        556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611, 975, 722, 722, 722, 722, 667,
        611, 778, 722, 278, 556, 722, 611, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667,
        667, 611, 333, 278, 333, 584, 556, 333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556,
        278, 889, 611, 611, 611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584,
    ];

    /// <summary>The width of one character, in thousandths of an em.</summary>
    public static int Width(char ch, bool bold) => CoreMetrics.Width(ch, bold ? Bold : Regular, false);

    /// <summary>The width of a text in millimetres at <paramref name="pt"/> points.</summary>
    public static double Mm(string s, bool bold, double pt) => CoreMetrics.Mm(s, pt, c => Width(c, bold));
}

/// <summary>The advance widths of the PDF core fonts Times-Roman and Times-Bold, in thousandths of
/// an em.</summary>
public static class TimesMetrics
{
    private static readonly short[] Regular =
    [
        250, 333, 408, 500, 500, 833, 778, 180, 333, 333, 500, 564, 250, 333, 250, 278, 500, 500, 500,
        500, 500, 500, 500, 500, 500, 500, 278, 278, 564, 564, 564, 444, 921, 722, 667, 667, 722, 611,
        556, 722, 722, 333, 389, 722, 611, 889, 722, 722, 556, 722, 667, 556, 611, 722, 722, 944, 722,
        722, 611, 333, 278, 333, 469, 500, 333, 444, 500, 444, 500, 444, 333, 500, 500, 278, 278, 500,
        278, 778, 500, 500, 500, 500, 333, 389, 278, 500, 500, 722, 500, 500, 444, 480, 200, 480, 541,
    ];
    private static readonly short[] Bold =
    [
        250, 333, 555, 500, 500, 1000, 833, 278, 333, 333, 500, 570, 250, 333, 250, 278, 500, 500, 500,
        500, 500, 500, 500, 500, 500, 500, 333, 333, 570, 570, 570, 500, 930, 722, 667, 722, 722, 667,
        611, 778, 778, 389, 500, 778, 667, 944, 722, 778, 611, 778, 722, 556, 667, 722, 722, 1000, 722,
        722, 667, 333, 278, 333, 581, 500, 333, 500, 556, 444, 556, 444, 333, 500, 556, 278, 333, 556,
        278, 833, 556, 500, 556, 556, 444, 389, 333, 556, 500, 722, 500, 500, 444, 394, 220, 394, 520,
    ];

    /// <summary>The width of one character, in thousandths of an em.</summary>
    public static int Width(char ch, bool bold) => CoreMetrics.Width(ch, bold ? Bold : Regular, true);

    /// <summary>The width of a text in millimetres at <paramref name="pt"/> points.</summary>
    public static double Mm(string s, bool bold, double pt) => CoreMetrics.Mm(s, pt, c => Width(c, bold));
}

/// <summary>The width lookup both core families share.</summary>
internal static class CoreMetrics
{
    /// <summary>Widths of the Latin-1 and Windows-1252 signs that no ASCII letter stands for:
    /// (Helvetica, Times).</summary>
    private static readonly Dictionary<char, (short H, short T)> Signs = new()
    {
        ['\u00A0'] = (278, 250), ['\u00AD'] = (333, 333), ['°'] = (400, 400), ['±'] = (584, 564), ['²'] = (333, 300),
        ['³'] = (333, 300), ['¹'] = (333, 300), ['µ'] = (556, 500), ['·'] = (278, 250), ['×'] = (584, 564),
        ['÷'] = (584, 564), ['©'] = (737, 760), ['®'] = (737, 760), ['§'] = (556, 500), ['¶'] = (537, 453),
        ['«'] = (556, 500), ['»'] = (556, 500), ['ß'] = (611, 500), ['æ'] = (889, 667), ['Æ'] = (1000, 889),
        ['ø'] = (611, 500), ['Ø'] = (778, 722), ['¼'] = (834, 750), ['½'] = (834, 750), ['¾'] = (834, 750),
        ['¿'] = (611, 444), ['¡'] = (333, 333), ['¢'] = (556, 500), ['£'] = (556, 500), ['¤'] = (556, 500),
        ['¥'] = (556, 500), ['¦'] = (260, 200), ['¨'] = (333, 333), ['¯'] = (333, 333), ['´'] = (333, 333),
        ['¸'] = (333, 333), ['ª'] = (370, 276), ['º'] = (365, 310), ['¬'] = (584, 564), ['€'] = (556, 500),
        ['–'] = (556, 500), ['—'] = (1000, 1000), ['‘'] = (222, 333), ['’'] = (222, 333), ['‚'] = (222, 333),
        ['“'] = (333, 444), ['”'] = (333, 444), ['„'] = (333, 444), ['•'] = (350, 350), ['…'] = (1000, 1000),
        ['‰'] = (1000, 1000), ['™'] = (1000, 980), ['†'] = (556, 500), ['‡'] = (556, 500), ['‹'] = (333, 333),
        ['›'] = (333, 333), ['−'] = (333, 333), ['ð'] = (556, 500), ['Ð'] = (722, 722), ['þ'] = (556, 500),
        ['Þ'] = (667, 556), ['Œ'] = (1000, 889), ['œ'] = (944, 722), ['ƒ'] = (556, 500),
    };

    /// <summary>An ASCII character by its table; a sign by its own width; an accented letter by its
    /// base letter; anything else as a digit.</summary>
    public static int Width(char ch, short[] table, bool times)
    {
        if (ch is >= ' ' and <= '~') return table[ch - ' '];
        if (Signs.TryGetValue(ch, out var w)) return times ? w.T : w.H;
        var bare = ch.ToString().Normalize(NormalizationForm.FormD);
        return bare.Length > 0 && bare[0] is >= ' ' and <= '~' ? table[bare[0] - ' '] : table['0' - ' '];
    }

    /// <summary>A text's width in millimetres at a size in points: Greek as the writer sets it in
    /// Symbol, the rest by <paramref name="width"/>.</summary>
    public static double Mm(string s, double pt, Func<char, int> width)
    {
        double em = 0;
        foreach (var ch in s) em += PdfWriter.GreekWidth(ch) ?? width(ch) / 1000.0;
        return em * pt * 25.4 / 72;
    }
}
