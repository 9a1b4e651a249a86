using System.Globalization;
using System.Text;

namespace Zensaren.Platform.Cde.PdfRemarks;

/// <summary>
/// Reads PDF objects from bytes: numbers, names, strings, arrays, dictionaries, references
/// (<c>n g R</c>) and bare keywords (operators, <c>obj</c>, <c>stream</c>). At the end of the
/// bytes <see cref="Parse"/> gives an empty keyword.
/// </summary>
public sealed class PdfLexer(byte[] data, int pos = 0)
{
    /// <summary>Nesting deeper than this is refused, so a hostile file cannot exhaust the stack.</summary>
    private const int MaxDepth = 256;

    public byte[] Data { get; } = data;
    public int Pos { get; set; } = pos;
    public int Length => Data.Length;

    public static bool IsSpace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
    public static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']'
        or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    /// <summary>Skips white space and comments.</summary>
    public void SkipSpace()
    {
        while (Pos < Length)
        {
            if (IsSpace(Data[Pos])) Pos++;
            else if (Data[Pos] == '%') while (Pos < Length && Data[Pos] is not (10 or 13)) Pos++;
            else break;
        }
    }

    /// <summary>Where <paramref name="token"/> next stands as a whole word at or after <paramref name="from"/>; -1 when it does not.</summary>
    public int IndexOf(string token, int from)
    {
        var t = Encoding.ASCII.GetBytes(token);
        for (var i = Math.Max(0, from); i < Length; i++)
        {
            var k = Data.AsSpan(i).IndexOf(t);
            if (k < 0) return -1;
            i += k;
            bool before = i == 0 || IsSpace(Data[i - 1]) || IsDelimiter(Data[i - 1]);
            bool after = i + t.Length >= Length || IsSpace(Data[i + t.Length]) || IsDelimiter(Data[i + t.Length]);
            if (before && after) return i;
        }
        return -1;
    }

    /// <summary>The next object; a keyword for an operator, an empty keyword at the end.</summary>
    public PdfObj Parse(int depth)
    {
        if (depth > MaxDepth) throw new FormatException("objects nested too deeply");
        SkipSpace();
        if (Pos >= Length) return new PdfKeyword("");
        var c = Data[Pos];
        switch (c)
        {
            case (byte)'/': Pos++; return new PdfName(Regular(true));
            case (byte)'(': Pos++; return Literal();
            case (byte)'[':
                {
                    Pos++;
                    var items = new List<PdfObj>();
                    while (true)
                    {
                        SkipSpace();
                        if (Pos >= Length) break;
                        if (Data[Pos] == ']') { Pos++; break; }
                        var o = Parse(depth + 1);
                        if (o is PdfKeyword { Value: "" }) break;
                        items.Add(o);
                    }
                    return new PdfArray(items);
                }
            case (byte)'<':
                if (Pos + 1 < Length && Data[Pos + 1] == '<')
                {
                    Pos += 2;
                    var map = new Dictionary<string, PdfObj>();
                    while (true)
                    {
                        SkipSpace();
                        if (Pos >= Length) break;
                        if (Data[Pos] == '>') { Pos += Pos + 1 < Length && Data[Pos + 1] == '>' ? 2 : 1; break; }
                        var key = Parse(depth + 1);
                        if (key is PdfKeyword { Value: "" }) break;
                        // A key that is not a name is skipped with its place: the dictionary stays readable.
                        if (key is not PdfName name) continue;
                        SkipSpace();
                        if (Pos < Length && Data[Pos] == '>') { map[name.Value] = PdfNull.Value; continue; }
                        map[name.Value] = Parse(depth + 1);
                    }
                    return new PdfDict(map);
                }
                Pos++;
                return Hex();
            case (byte)')' or (byte)'>' or (byte)']' or (byte)'{' or (byte)'}':
                Pos++;
                return new PdfKeyword(((char)c).ToString());
        }
        if (c is (byte)'+' or (byte)'-' or (byte)'.' || char.IsAsciiDigit((char)c))
        {
            var word = Regular(false);
            // A malformed number ("1.2.3", "--") reads as zero, as lenient readers take it.
            if (!double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) v = 0;
            // "n g R" is a reference: look two words ahead and come back if it is not one.
            if (word.All(char.IsAsciiDigit))
            {
                var back = Pos;
                SkipSpace();
                var g = Pos < Length && char.IsAsciiDigit((char)Data[Pos]) ? Regular(false) : null;
                if (g is not null && g.All(char.IsAsciiDigit))
                {
                    SkipSpace();
                    if (Pos < Length && Data[Pos] == 'R' && (Pos + 1 >= Length || IsSpace(Data[Pos + 1]) || IsDelimiter(Data[Pos + 1])))
                    {
                        Pos++;
                        return new PdfRef(int.TryParse(word, out var n) ? n : 0, int.TryParse(g, out var gen) ? gen : 0);
                    }
                }
                Pos = back;
            }
            return new PdfNumber(v);
        }
        var kw = Regular(false);
        return kw switch
        {
            "true" => new PdfBool(true),
            "false" => new PdfBool(false),
            "null" => PdfNull.Value,
            _ => new PdfKeyword(kw),
        };
    }

    /// <summary>A run of regular characters; in a name, <c>#xx</c> stands for a byte.</summary>
    private string Regular(bool name)
    {
        var bytes = new List<byte>();
        while (Pos < Length && !IsSpace(Data[Pos]) && !IsDelimiter(Data[Pos]))
        {
            if (name && Data[Pos] == '#' && Pos + 2 < Length && HexValue(Data[Pos + 1]) >= 0 && HexValue(Data[Pos + 2]) >= 0)
            {
                bytes.Add((byte)(HexValue(Data[Pos + 1]) * 16 + HexValue(Data[Pos + 2])));
                Pos += 3;
                continue;
            }
            bytes.Add(Data[Pos++]);
        }
        // A keyword made of no regular character (a stray delimiter) still moves the reader on.
        if (!name && bytes.Count == 0 && Pos < Length) bytes.Add(Data[Pos++]);
        return name ? Encoding.UTF8.GetString(bytes.ToArray()) : Encoding.Latin1.GetString(bytes.ToArray());
    }

    private static int HexValue(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - '0',
        >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
        >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
        _ => -1,
    };

    /// <summary>A literal string after its opening parenthesis: balanced parentheses and escapes.</summary>
    private PdfString Literal()
    {
        var o = new List<byte>();
        var nest = 1;
        while (Pos < Length)
        {
            var b = Data[Pos++];
            if (b == '(') nest++;
            else if (b == ')' && --nest == 0) break;
            else if (b == '\\' && Pos < Length)
            {
                var e = Data[Pos++];
                switch (e)
                {
                    case (byte)'n': o.Add(10); continue;
                    case (byte)'r': o.Add(13); continue;
                    case (byte)'t': o.Add(9); continue;
                    case (byte)'b': o.Add(8); continue;
                    case (byte)'f': o.Add(12); continue;
                    case 13: if (Pos < Length && Data[Pos] == 10) Pos++; continue;   // a line continued
                    case 10: continue;
                    case >= (byte)'0' and <= (byte)'7':
                        {
                            int v = e - '0';
                            for (var k = 0; k < 2 && Pos < Length && Data[Pos] is >= (byte)'0' and <= (byte)'7'; k++) v = v * 8 + (Data[Pos++] - '0');
                            o.Add((byte)v);
                            continue;
                        }
                    default: o.Add(e); continue;
                }
            }
            o.Add(b);
        }
        return new PdfString(o.ToArray());
    }

    /// <summary>A hexadecimal string after its opening bracket; an odd last digit counts as followed by 0.</summary>
    private PdfString Hex()
    {
        var o = new List<byte>();
        var hi = -1;
        while (Pos < Length && Data[Pos] != '>')
        {
            var v = HexValue(Data[Pos++]);
            if (v < 0) continue;
            if (hi < 0) hi = v;
            else { o.Add((byte)(hi * 16 + v)); hi = -1; }
        }
        if (Pos < Length) Pos++;
        if (hi >= 0) o.Add((byte)(hi * 16));
        return new PdfString(o.ToArray());
    }
}
