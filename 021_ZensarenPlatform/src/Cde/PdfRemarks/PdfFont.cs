using System.Globalization;
using System.Text;

namespace Zensaren.Platform.Cde.PdfRemarks;

/// <summary>
/// What a page's font says about the bytes shown with it: how the bytes split into codes, the
/// text each code stands for (its ToUnicode map, else its encoding) and each code's advance in
/// text space (a thousandth of the glyph widths). Enough to read a page's text, not to draw it.
/// </summary>
public sealed class PdfFont
{
    /// <summary>The font of text shown with none set, or with one that cannot be read: single bytes in WinAnsi, half an em wide.</summary>
    public static readonly PdfFont Fallback = new();

    private readonly bool _composite;
    private readonly List<(int Length, uint Lo, uint Hi)> _ranges = [];
    private readonly Dictionary<uint, string> _unicode = [];
    private readonly Dictionary<uint, double> _widths = [];
    private readonly double _defaultWidth = 0.5;
    private readonly string?[] _encoding = WinAnsi();

    private PdfFont() { }

    public PdfFont(PdfDocument doc, PdfDict font)
    {
        _composite = doc.Name(font["Subtype"]) == "Type0";
        if (doc.Resolve(font["ToUnicode"]) is PdfStream tu && doc.Decoded(tu) is { } map) ReadCMap(map, true);
        if (_composite)
        {
            // The encoding CMap says how bytes split into codes; Identity and named CMaps are two bytes.
            if (doc.Resolve(font["Encoding"]) is PdfStream enc && doc.Decoded(enc) is { } cmap) ReadCMap(cmap, false);
            if (_ranges.Count == 0) _ranges.Add((2, 0, 0xFFFF));
            var cid = doc.Dict(doc.Array(font["DescendantFonts"])?.Items.FirstOrDefault());
            _defaultWidth = (doc.Number(cid?["DW"]) ?? 1000) / 1000;
            var w = doc.Array(cid?["W"])?.Items.Select(doc.Resolve).ToList() ?? [];
            for (var i = 0; i < w.Count;)
            {
                if (w[i] is not PdfNumber first) { i++; continue; }
                if (i + 1 < w.Count && doc.Resolve(w[i + 1]) is PdfArray list)
                {
                    for (var k = 0; k < list.Items.Count; k++) _widths[(uint)first.Value + (uint)k] = (doc.Number(list.Items[k]) ?? 0) / 1000;
                    i += 2;
                }
                else if (i + 2 < w.Count && w[i + 1] is PdfNumber last && w[i + 2] is PdfNumber width)
                {
                    for (var c = (uint)first.Value; c <= (uint)last.Value && c - (uint)first.Value < 65536; c++) _widths[c] = width.Value / 1000;
                    i += 3;
                }
                else break;
            }
            return;
        }
        _ranges.Clear();
        _ranges.Add((1, 0, 0xFF));
        // A simple font: its base encoding, then the differences laid over it.
        var encoding = doc.Resolve(font["Encoding"]);
        var name = encoding is PdfName n ? n.Value : doc.Name((encoding as PdfDict)?["BaseEncoding"]);
        if (name == "MacRomanEncoding") _encoding = MacRoman();
        if (encoding is PdfDict e && doc.Array(e["Differences"]) is { } differences)
        {
            var code = 0;
            foreach (var item in differences.Items.Select(doc.Resolve))
                if (item is PdfNumber at) code = (int)at.Value;
                else if (item is PdfName glyph && code is >= 0 and < 256) _encoding[code++] = Glyph(glyph.Value);
        }
        var firstChar = (int)(doc.Number(font["FirstChar"]) ?? 0);
        if (doc.Array(font["Widths"]) is { } widths)
            for (var k = 0; k < widths.Items.Count; k++)
                _widths[(uint)(firstChar + k)] = (doc.Number(widths.Items[k]) ?? 0) / 1000;
        if (doc.Number(doc.Dict(font["FontDescriptor"])?["MissingWidth"]) is { } missing && missing > 0) _defaultWidth = missing / 1000;
    }

    /// <summary>The codes of shown bytes: each one's text (empty where unknown), its advance, and whether it is the single-byte space word spacing applies to.</summary>
    public IEnumerable<(string Text, double Width, bool Space)> Decode(byte[] bytes)
    {
        for (var at = 0; at < bytes.Length;)
        {
            var (code, length) = Next(bytes, at);
            at += length;
            string text;
            if (_unicode.TryGetValue(code, out var u)) text = u;
            else if (!_composite) text = _encoding[code & 0xFF] ?? "";
            else text = "";
            var width = _widths.TryGetValue(code, out var w) ? w : _composite ? _defaultWidth : code == 32 ? 0.25 : _defaultWidth;
            yield return (text, width, length == 1 && code == 32);
        }
    }

    /// <summary>One code at a place: the shortest code-space range that holds the bytes, else one byte (two in a composite font).</summary>
    private (uint Code, int Length) Next(byte[] b, int at)
    {
        foreach (var (length, lo, hi) in _ranges.OrderBy(r => r.Length))
        {
            if (at + length > b.Length) continue;
            uint v = 0;
            for (var k = 0; k < length; k++) v = (v << 8) | b[at + k];
            if (v >= lo && v <= hi) return (v, length);
        }
        var n = _composite && at + 1 < b.Length ? 2 : 1;
        return (n == 2 ? (uint)((b[at] << 8) | b[at + 1]) : b[at], n);
    }

    /// <summary>Reads a CMap's code-space ranges and, from a ToUnicode map, its bfchar and bfrange entries.</summary>
    private void ReadCMap(byte[] data, bool unicode)
    {
        var lex = new PdfLexer(data);
        var ops = new List<PdfObj>();
        var ranges = new List<(int, uint, uint)>();
        while (lex.Pos < lex.Length)
        {
            var o = lex.Parse(0);
            if (o is PdfKeyword { Value: "" }) break;
            if (o is not PdfKeyword kw) { ops.Add(o); continue; }
            switch (kw.Value)
            {
                case "endcodespacerange":
                    for (var i = 0; i + 1 < ops.Count; i += 2)
                        if (ops[i] is PdfString lo && ops[i + 1] is PdfString hi && lo.Bytes.Length is > 0 and <= 4)
                            ranges.Add((lo.Bytes.Length, Value(lo.Bytes), Value(hi.Bytes)));
                    break;
                case "endbfchar" when unicode:
                    for (var i = 0; i + 1 < ops.Count; i += 2)
                        if (ops[i] is PdfString src && ops[i + 1] is PdfString dst) _unicode[Value(src.Bytes)] = Utf16(dst.Bytes);
                        else if (ops[i] is PdfString src2 && ops[i + 1] is PdfName glyph) _unicode[Value(src2.Bytes)] = Glyph(glyph.Value) ?? "";
                    break;
                case "endbfrange" when unicode:
                    for (var i = 0; i + 2 < ops.Count; i += 3)
                    {
                        if (ops[i] is not PdfString lo || ops[i + 1] is not PdfString hi) continue;
                        uint from = Value(lo.Bytes), to = Math.Min(Value(hi.Bytes), from + 65535);
                        if (ops[i + 2] is PdfString start)
                        {
                            // The last byte of the destination counts up with the code.
                            for (uint c = from; c <= to; c++)
                            {
                                var d = (byte[])start.Bytes.Clone();
                                if (d.Length > 0) d[^1] = (byte)(d[^1] + (c - from));
                                _unicode[c] = Utf16(d);
                            }
                        }
                        else if (ops[i + 2] is PdfArray each)
                            for (uint c = from; c <= to && c - from < each.Items.Count; c++)
                                if (each.Items[(int)(c - from)] is PdfString s) _unicode[c] = Utf16(s.Bytes);
                    }
                    break;
            }
            ops.Clear();
        }
        // A ToUnicode map's code space only stands in where the encoding names none.
        if (ranges.Count > 0 && (!unicode || _ranges.Count == 0)) { _ranges.Clear(); _ranges.AddRange(ranges); }
    }

    private static uint Value(byte[] b) { uint v = 0; foreach (var x in b.Take(4)) v = (v << 8) | x; return v; }

    private static string Utf16(byte[] b) => b.Length % 2 == 0 ? Encoding.BigEndianUnicode.GetString(b) : Encoding.Latin1.GetString(b);

    /// <summary>A glyph name's text: uniXXXX, uXXXX, the letters and digits by name, and the common punctuation and Latin-1 names.</summary>
    private static string? Glyph(string name)
    {
        var bare = name.Split('.')[0];
        if (bare.Length == 1) return bare;
        if (bare.StartsWith("uni", StringComparison.Ordinal) && bare.Length >= 7 && int.TryParse(bare.AsSpan(3, 4), NumberStyles.HexNumber, null, out var uni)) return char.ConvertFromUtf32(uni);
        if (bare.StartsWith('u') && bare.Length is >= 5 and <= 7 && int.TryParse(bare.AsSpan(1), NumberStyles.HexNumber, null, out var u) && u <= 0x10FFFF) return char.ConvertFromUtf32(u);
        return Names.TryGetValue(bare, out var s) ? s : null;
    }

    private static readonly Dictionary<string, string> Names = BuildNames();

    private static Dictionary<string, string> BuildNames()
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        string[] digits = ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine"];
        for (var i = 0; i < 10; i++) d[digits[i]] = ((char)('0' + i)).ToString();
        const string pairs = "space: |exclam:!|quotedbl:\"|numbersign:#|dollar:$|percent:%|ampersand:&|quotesingle:'|quoteright:’|parenleft:(|parenright:)" +
            "|asterisk:*|plus:+|comma:,|hyphen:-|minus:−|period:.|slash:/|colon::|semicolon:;|less:<|equal:=|greater:>|question:?|at:@" +
            "|bracketleft:[|backslash:\\|bracketright:]|asciicircum:^|underscore:_|grave:`|quoteleft:‘|braceleft:{|bar:||braceright:}|asciitilde:~" +
            "|bullet:•|dagger:†|daggerdbl:‡|ellipsis:…|emdash:—|endash:–|florin:ƒ|fraction:⁄|guilsinglleft:‹|guilsinglright:›|perthousand:‰" +
            "|quotedblbase:„|quotedblleft:“|quotedblright:”|quotesinglbase:‚|trademark:™|fi:fi|fl:fl|ff:ff|ffi:ffi|ffl:ffl|Euro:€|degree:°" +
            "|copyright:©|registered:®|section:§|paragraph:¶|periodcentered:·|multiply:×|divide:÷|plusminus:±|mu:µ|sterling:£|yen:¥|cent:¢" +
            "|exclamdown:¡|questiondown:¿|guillemotleft:«|guillemotright:»|nbspace: |germandbls:ß|ae:æ|AE:Æ|oe:œ|OE:Œ|oslash:ø|Oslash:Ø" +
            "|ring:˚|dieresis:¨|acute:´|cedilla:¸|circumflex:ˆ|tilde:˜|onehalf:½|onequarter:¼|threequarters:¾|dotlessi:ı|lslash:ł|Lslash:Ł";
        foreach (var pair in pairs.Split('|'))
        {
            var at = pair.IndexOf(':');
            if (at > 0) d[pair[..at]] = pair[(at + 1)..];
        }
        d["bar"] = "|";
        // Accented letters: the base letter and the accent's name, "eacute" for é.
        (string Name, char Mark)[] accents = [("acute", '\u0301'), ("grave", '\u0300'), ("circumflex", '\u0302'), ("dieresis", '\u0308'),
            ("tilde", '\u0303'), ("ring", '\u030A'), ("cedilla", '\u0327'), ("caron", '\u030C')];
        foreach (var letter in "aceinouyzsACEINOUYZS")
            foreach (var (accent, mark) in accents)
                d.TryAdd(letter + accent, (letter.ToString() + mark).Normalize(NormalizationForm.FormC));
        return d;
    }

    /// <summary>The WinAnsi encoding as text per byte.</summary>
    private static string?[] WinAnsi()
    {
        var t = new string?[256];
        for (var i = 32; i < 127; i++) t[i] = ((char)i).ToString();
        const string high = "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ";
        for (var i = 0; i < high.Length; i++) t[0x80 + i] = high[i] == '\0' ? null : high[i].ToString();
        for (var i = 0xA0; i < 256; i++) t[i] = ((char)i).ToString();
        t[9] = "\t"; t[10] = "\n"; t[13] = "\n";
        return t;
    }

    /// <summary>The Mac Roman encoding as text per byte.</summary>
    private static string?[] MacRoman()
    {
        var t = WinAnsi();
        const string high = "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨≠ÆØ∞±≤≥¥µ∂∑∏π∫ªºΩæø¿¡¬√ƒ≈∆«»… ÀÃÕŒœ–—“”‘’÷◊ÿŸ⁄€‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ\uF8FFÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ";
        for (var i = 0; i < high.Length && 0x80 + i < 256; i++) t[0x80 + i] = high[i].ToString();
        return t;
    }
}
