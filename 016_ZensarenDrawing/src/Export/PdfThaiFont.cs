using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using HarfBuzzSharp;
using Buffer = HarfBuzzSharp.Buffer;
using File = System.IO.File;

namespace Zensaren.Drawing.Export;

/// <summary>Thai font support for PDF: shapes text with HarfBuzz, records the glyphs the text
/// actually used, and emits the PDF objects (Type0 font, CIDFontType2, FontDescriptor, embedded
/// font file and ToUnicode CMap) so the text stays searchable and copyable.</summary>
internal sealed class PdfThaiFont : IDisposable
{
    private readonly byte[] _file;
    private readonly Blob _blob;
    private readonly Face _face;
    private readonly Font _font;
    private readonly int _upem;
    // gid → (advance in PDF 1/1000ths, the source character at that glyph's cluster).
    // The source character is what the ToUnicode CMap records; it is taken from HarfBuzz's
    // per-glyph cluster boundaries in the shaped output.
    private readonly SortedDictionary<ushort, (int W, string Src)> _used = new();

    private PdfThaiFont(byte[] file)
    {
        _file = file;
        // _file is kept as well because the font bytes are embedded again as the FontFile2 stream.
        _blob = Blob.FromStream(new MemoryStream(file));
        _face = new Face(_blob, 0);
        _upem = _face.UnitsPerEm;
        _font = new Font(_face);
        // Setting the scale to units per em makes HarfBuzz return advances and offsets in font
        // units, so dividing by _upem gives ems.
        _font.SetScale(_upem, _upem);
    }

    public static bool HasThai(string s)
    {
        foreach (char c in s) if (c is >= '\u0E00' and <= '\u0E7F') return true;
        return false;
    }

    public static PdfThaiFont? TryCreate()
    {
        // Loaded from an embedded resource, so it is available however the host app is deployed.
        using Stream? s = typeof(PdfThaiFont).Assembly.GetManifestResourceStream(ResourceName);
        if (s is null) return null;
        using MemoryStream ms = new();
        s.CopyTo(ms);
        return new PdfThaiFont(ms.ToArray());
    }

    private const string ResourceName = $"{nameof(Zensaren)}.{nameof(Drawing)}.{nameof(Export)}.ZaltanorThai.ttf";

    /// <summary>Glyphs actually needed, in shaped order; the width is in em units (advance / units per em).</summary>
    public (List<Glyph> Glyphs, double Width) Shape(string text)
    {
        using Buffer buf = new();
        buf.AddUtf16(text);
        buf.GuessSegmentProperties();
        _font.Shape(buf);

        HarfBuzzSharp.GlyphInfo[] infos = buf.GlyphInfos;
        GlyphPosition[] pos = buf.GlyphPositions;
        List<Glyph> glyphs = new(infos.Length);
        double wTotal = 0;
        // Cluster start positions in source order (deduplicated); the end of the last
        // cluster is the end of the text.
        List<int> bounds = [.. infos.Select(static x => (int)x.Cluster).Distinct().OrderBy(static x => x)];
        // Running count of glyphs emitted at each cluster — picks the Nth character of a
        // cluster for the N+1th glyph sharing its cluster value.
        Dictionary<int, int> nth = new();
        for (int i = 0; i < infos.Length; i++)
        {
            ushort gid = (ushort)infos[i].Codepoint;
            double adv = pos[i].XAdvance / (double)_upem;
            glyphs.Add(new Glyph(gid, adv, pos[i].XOffset / (double)_upem, pos[i].YOffset / (double)_upem));
            wTotal += adv;
            // Only the first occurrence of a gid sets its width and source, so one glyph always
            // extracts as the same character.
            if (!_used.ContainsKey(gid))
            {
                int at = (int)infos[i].Cluster;
                // FirstOrDefault returns 0 when no later cluster exists, and the next line turns
                // that into the end of the text.
                int next = bounds.FirstOrDefault(c => c > at);
                int end = next > at ? next : text.Length;
                int charIdx = nth.GetValueOrDefault(at);
                // An empty source is stored when the cluster has fewer characters than glyphs.
                // Such glyphs are left out of the ToUnicode CMap.
                string src = at >= 0 && at + charIdx < end && at + charIdx < text.Length
                    ? text[at + charIdx].ToString() : "";
                // Example: with 2048 units per em, an advance of 1100 gives 0.537 em and a /W
                // entry of 537.
                _used[gid] = ((int)Math.Round(adv * 1000), src);
            }
            // Counted after the first-use check, so a later glyph in the same cluster maps to the
            // next character. Example: cluster 4 with two glyphs takes text[4] for the first and
            // text[5] for the second.
            nth[(int)infos[i].Cluster] = nth.GetValueOrDefault((int)infos[i].Cluster) + 1;
        }
        return (glyphs, wTotal);
    }

    /// <summary>Five indirect-object bodies, to be numbered from <paramref name="first"/> by the caller:
    /// [0]/[1] Type0 font + CIDFontType2, [2] FontDescriptor, [3] the Flate-compressed font file,
    /// [4] a ToUnicode CMap.</summary>
    public List<byte[]> Objects(int first)
    {
        byte[] Stream(string dict, byte[] data) => [.. Encoding.ASCII.GetBytes($"<< /Length {data.Length} {dict} >>\nstream\n"), .. data, .. Encoding.ASCII.GetBytes("\nendstream")];
        byte[] Deflate(byte[] data)
        {
            using MemoryStream ms = new();
            using (ZLibStream z = new(ms, CompressionLevel.Optimal)) z.Write(data);
            return ms.ToArray();
        }

        List<byte[]> o = [];
        // The object references assume the caller numbers the five bodies consecutively from
        // first, in list order.
        o.Add(Encoding.ASCII.GetBytes($"<< /Type /Font /Subtype /Type0 /BaseFont /ZaltanorBIMThai /Encoding /Identity-H /DescendantFonts [{first + 1} 0 R] /ToUnicode {first + 4} 0 R >>"));
        string wArr = string.Join(' ', _used.Select(g => $"{g.Key} [{g.Value.W}]"));
        // CIDToGIDMap /Identity makes each CID equal the glyph id, so the gids from Shape are
        // usable directly as CIDs in /W and in the text.
        o.Add(Encoding.ASCII.GetBytes($"<< /Type /Font /Subtype /CIDFontType2 /BaseFont /ZaltanorBIMThai /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor {first + 2} 0 R /CIDToGIDMap /Identity /DW 600 /W [{wArr}] >>"));
        o.Add(Encoding.ASCII.GetBytes($"<< /Type /FontDescriptor /FontName /ZaltanorBIMThai /Flags 4 /FontBBox [-200 -400 1300 1200] /ItalicAngle 0 /Ascent 950 /Descent -300 /CapHeight 716 /StemV 80 /FontFile2 {first + 3} 0 R >>"));
        // /Length1 is the uncompressed font size and /Length is the compressed size, as a
        // FontFile2 stream needs.
        o.Add(Stream($"/Filter /FlateDecode /Length1 {_file.Length}", Deflate(_file)));
        StringBuilder cmap = new("/CIDInit /ProcSet findresource begin 12 dict begin begincmap /CMapName /Adobe-Identity-UCS def /CMapType 2 def\n1 begincodespacerange <0000> <FFFF> endcodespacerange\n");
        // Every glyph that has a source character (`Src`) gets an entry.
        List<KeyValuePair<ushort, (int W, string Src)>> mapped = [.. _used.Where(g => g.Value.Src.Length > 0)];
        // Entries are written in blocks of at most 100 because a CMap bfchar section may hold no
        // more than 100 mappings.
        for (int i = 0; i < mapped.Count; i += 100)
        {
            List<KeyValuePair<ushort, (int W, string Src)>> chunk = [.. mapped.Skip(i).Take(100)];
            cmap.Append(chunk.Count).Append(" beginbfchar\n");
            foreach (KeyValuePair<ushort, (int W, string Src)> g in chunk)
                cmap.Append('<').Append(g.Key.ToString("X4", CultureInfo.InvariantCulture)).Append("> <")
                    .Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(g.Value.Src))).Append(">\n");
            cmap.Append("endbfchar\n");
        }
        cmap.Append("endcmap CMapName currentdict /CMap defineresource pop end end");
        o.Add(Stream("/Filter /FlateDecode", Deflate(Encoding.ASCII.GetBytes(cmap.ToString()))));
        return o;
    }

    /// <summary>
    /// Disposal runs in reverse order of creation, font before face before blob.
    /// </summary>
    public void Dispose()
    {
        _font.Dispose();
        _face.Dispose();
        _blob.Dispose();
    }

    public readonly record struct Glyph(ushort Id, double Advance, double Dx, double Dy);
}
