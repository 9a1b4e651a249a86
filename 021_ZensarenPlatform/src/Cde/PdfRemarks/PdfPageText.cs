using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Zensaren.Platform.Cde.PdfRemarks;

/// <summary>
/// The text layer of a PDF — what the extraction sees when it reads one as a deposit.
///
/// A PDF is a page-layout format, so this is not a matter of scanning bytes: a line of
/// text can live in any number of content streams, be set one character at a time with
/// kerning between glyphs, or be drawn glyph-by-glyph from a subset font whose code are
/// not characters at all. What a reader takes for granted — ordinary text "is right
/// there in the file" — is simply not true of a PDF.
///
/// The machinery below is just enough to read what was written:
///
/// * the cross-reference table (and the stream form of it, since most modern files keep
///   theirs compressed in an object stream), with a whole-file scan to rebuild it when
///   a writer has got the offsets wrong;
/// * objects inside object streams, indirect lengths, the standard stream filters;
/// * page content streams, walked operator by operator — positioning (Td/TD/Tm/T*),
///   text (Tj/TJ/'/"), graphics state (q/Q/cm), and one level of nested form
///   (Do) — with each font's own code space carried across for the duration of the file,
///   which gives the page text in reading order, not everything text-shaped that happens
///   to lie in the file;
/// * a font's encoding: the simple-font code table (WinAnsi/MacRoman/Standard plus the
///   /Differences array, which is how most distiller output spells "fi", accents and
///   smart quotes) and Type 0 fonts with a CMap walk over the byte codes, Identity
///   assumed only where ISO 32000 itself assumes it. A glyph in a subset font with none
///   of that is a code, not a character — and what is written is what is read;
/// * a line is a line because its glyphs meet, not because the content stream has a
///   newline in it: text is regrouped into lines by geometry (same baseline, advancing
///   pen) so a paragraph set one word at a time still comes out as a paragraph, while
///   lines in separate columns stay separate.
///
/// Like <see cref="HtmlRemarks"/>, this hands back text as written and never decides what
/// the words mean. What it must never do is pretend: a PDF it cannot extract from is
/// reported as unreadable, not read as empty.
/// </summary>
public static class PdfPageText
{
    /// <summary>
    /// What was found of a PDF: the text of each page it reached, in reading order and
    /// document order. <see cref="Unreadable"/> names why a PDF the file types *did* mean
    /// is not a source at all (encrypted, or not a PDF), as opposed to one with no
    /// extractable text (scanned) or an empty <see cref="Pages"/>, which a view reports as
    /// a read with nothing in it.
    /// </summary>
    public sealed record Result(
        IReadOnlyList<(int Page, string Text)> Pages,
        int PageCount,
        string? Unreadable)
    {
        /// <summary>The whole file as one text, pages in order — the deposit's extractable content.</summary>
        public string All => string.Join("\n\n", Pages.Select(p => p.Text));
    }

    /// Limits on the work a hostile or damaged file can demand. Generous for any real PDF.
    private const int MaxOperators = 4000000;
    private const int MaxChars = 2000000;

    /// <summary>
    /// Extract the text of a PDF, page by page, in reading order — the path a dropped PDF
    /// takes through a view. Never throws on a bad file: a file that is not a readable PDF,
    /// is encrypted, or has no text layer comes back with <see cref="Result.Unreadable"/>
    /// saying why, so a view and the report can say what was found instead of swallowing it.
    ///
    /// <paramref name="pages"/>, when given, limits extraction to those pages (1-based, the
    /// numbering a reader sees): the content walk is the expensive part of a large PDF, and
    /// a user who has chosen two pages should not wait on the other ninety-eight. Only pages
    /// not in the set are skipped — pages in it are extracted exactly as before,
    /// <see cref="Budget"/> and <see cref="Result.PageCount"/> included.
    /// </summary>
    public static Result Read(byte[] data, IReadOnlyCollection<int>? pages = null)
    {
        PdfDocument doc;
        try { doc = PdfDocument.Load(data); }
        catch (Exception ex) { return new Result([], 0, $"not a readable PDF ({ex.Message})"); }
        // Encryption is reported before any page is walked, since encrypted content would decode
        // as noise.
        if (doc.Trailer.Has("Encrypt")) return new Result([], 0, "it is encrypted");
        List<PdfDocument.Page> leaves;
        try { leaves = doc.Pages(); }
        catch (Exception ex) { return new Result([], 0, $"its pages could not be read ({ex.Message})"); }
        // A page tree with no leaves is reported rather than returned as an empty read.
        if (leaves.Count == 0) return new Result([], 0, "it has no pages");

        var pages_ = new List<(int, string)>();
        var budget = new Budget();
        for (var p = 0; p < leaves.Count; p++)
        {
            // The page set is 1-based. Skipped pages add no entry, but PageCount below still
            // counts every page.
            if (pages is not null && !pages.Contains(p + 1)) continue;
            // A fresh interpreter per page means line grouping and the font cache never cross a
            // page boundary.
            var interp = new Interpreter(doc, budget);
            try { interp.Run(leaves[p].Dict, Matrix.Identity, 0); }
            catch (Exception) { /* a page that cannot be interpreted contributes what it gave */ }
            // A page that threw still contributes the lines gathered before the failure, because
            // Text flushes the pending line.
            pages_.Add((p + 1, interp.Text()));
        }
        // This is judged only over the extracted pages, so a chosen set of blank pages reports no
        // text layer even if other pages have some.
        var unreadable = pages_.All(p => string.IsNullOrWhiteSpace(p.Item2))
            ? "it has no text layer (a scan?)"
            : null;
        return new Result(pages_, leaves.Count, unreadable);
    }

    private sealed class Budget { public int Operators; public int Chars; }

    // ---- geometry ------------------------------------------------------------------

    /// <summary>The PDF matrix [a b 0 / c d 0 / e f 1] as a transform of points.</summary>
    private readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);
        /// <summary>
        /// For example, with (2,0,0,2,10,20) the point (1,1) maps to (12,22).
        /// </summary>
        public (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);
        /// <summary>this ∘ other — PDF concatenation, outermost first.</summary>
        public Matrix Then(Matrix m) => new(
            A * m.A + B * m.C, A * m.B + B * m.D,
            C * m.A + D * m.C, C * m.B + D * m.D,
            E * m.A + F * m.C + m.E, E * m.B + F * m.D + m.F);
    }

    private sealed record State(
        Matrix Ctm, PdfFont? Font, double Size, double CharSpace, double WordSpace,
        double Scale, double Leading, double Rise);

    // ---- interpretation ------------------------------------------------------------

    private sealed class Interpreter
    {
        private readonly PdfDocument doc;
        private readonly Budget budget;
        private readonly Dictionary<PdfDict, PdfFont> _fonts = new(ReferenceEqualityComparer.Instance);
        private readonly StringBuilder _text = new();
        private readonly StringBuilder _line = new();
        private double _lineY, _lineEnd, _lineHeight;
        private bool _hasLine;

        public Interpreter(PdfDocument doc, Budget budget) { this.doc = doc; this.budget = budget; }

        public string Text() { FlushLine(); return _text.ToString().TrimEnd(); }

        private void FlushLine()
        {
            // Trailing spaces from word-space glyphs are cut per line. Empty lines are never
            // emitted.
            if (_line.Length > 0) _text.Append(_line.ToString().TrimEnd()).Append('\n');
            _line.Clear(); _hasLine = false;
        }

        /// <summary>Interpret a page (or form) dictionary's content, innermost resources.</summary>
        public void Run(PdfDict owner, Matrix ctm, int depth)
        {
            // This caps nesting, together with the depth check in Draw.
            if (depth > 12) return;
            var resources = doc.Dict(owner["Resources"]) ?? PdfDict.Empty();
            var bytes = new List<byte>();
            var contents = doc.Resolve(owner["Contents"]);
            foreach (var item in contents switch { PdfArray a => a.Items, null => [], _ => [contents] })
            {
                if (doc.Resolve(item) is PdfStream s)
                {
                    var d = doc.Decoded(s);
                    // The newline keeps the last token of one stream from fusing with the first
                    // token of the next when an array of streams is joined.
                    if (d is not null) { bytes.AddRange(d); bytes.Add((byte)'\n'); }
                }
            }
            // Each run starts with no font and spacing at zero and horizontal scale at 1. Only the
            // CTM comes from the caller.
            Content(bytes.ToArray(), resources, new State(ctm, null, 0, 0, 0, 1, 0, 0), depth);
        }

        private void Content(byte[] content, PdfDict resources, State state, int depth)
        {
            var lex = new PdfLexer(content);
            var operands = new List<PdfObj>();
            double N(int i) => i < operands.Count && operands[i] is PdfNumber nn ? nn.Value : 0;
            var stack = new Stack<State>();
            var tm = Matrix.Identity;   // text matrix
            var tlm = Matrix.Identity;  // text line matrix
            while (lex.Pos < lex.Length)
            {
                // The budget is shared by all pages of one Read. Once it is spent, later pages
                // yield empty text. Chars is only checked here and is counted in Show.
                if (++budget.Operators > MaxOperators || budget.Chars > MaxChars) return;
                var obj = lex.Parse(0);
                if (obj is not PdfKeyword kw)
                {
                    operands.Add(obj);
                    // Only the last 64 operands are kept. Operators read their operands by
                    // position from this window.
                    if (operands.Count > 64) operands.RemoveAt(0);
                    continue;
                }
                // An empty keyword ends the walk of this content.
                if (kw.Value.Length == 0) break;
                switch (kw.Value)
                {
                    // The saved state includes CTM, font and text parameters. The text matrices
                    // are locals and are not saved.
                    case "q": stack.Push(state); break;
                    // An unbalanced Q is ignored rather than failing the page.
                    case "Q": if (stack.Count > 0) state = stack.Pop(); break;
                    // The new matrix is concatenated before the current CTM, as the cm operator
                    // specifies.
                    case "cm": state = state with { Ctm = new Matrix(N(0), N(1), N(2), N(3), N(4), N(5)).Then(state.Ctm) }; break;
                    // Each BT starts both text matrices at identity. Operators other than Tm that
                    // set a position are relative to the line matrix.
                    case "BT": tm = tlm = Matrix.Identity; break;
                    case "Tf": state = state with { Size = N(1) }; if (operands.Count > 0 && operands[0] is PdfName fn) state = state with { Font = Font(resources, fn.Value) }; break;
                    case "Tc": state = state with { CharSpace = N(0) }; break;
                    case "Tw": state = state with { WordSpace = N(0) }; break;
                    // Tz is given in percent: 100 becomes 1.
                    case "Tz": state = state with { Scale = N(0) / 100 }; break;
                    case "TL": state = state with { Leading = N(0) }; break;
                    case "Ts": state = state with { Rise = N(0) }; break;
                    case "Td": tlm = tm = new Matrix(1, 0, 0, 1, N(0), N(1)).Then(tlm); break;
                    // TD also sets leading to minus its y operand: "0 -14 TD" gives leading 14.
                    case "TD": state = state with { Leading = -N(1) }; tlm = tm = new Matrix(1, 0, 0, 1, N(0), N(1)).Then(tlm); break;
                    case "Tm": tlm = tm = new Matrix(N(0), N(1), N(2), N(3), N(4), N(5)); break;
                    // T* moves down one leading from the start of the current line, not from the
                    // pen.
                    case "T*": tlm = tm = new Matrix(1, 0, 0, 1, 0, -state.Leading).Then(tlm); break;
                    case "Tj":
                        if (operands.Count > 0 && operands[^1] is PdfString s0) Show(s0.Bytes, state, ref tm);
                        break;
                    case "'":
                        tlm = tm = new Matrix(1, 0, 0, 1, 0, -state.Leading).Then(tlm);
                        if (operands.Count > 0 && operands[^1] is PdfString s1) Show(s1.Bytes, state, ref tm);
                        break;
                    case "\"":
                        // The " operator takes word spacing, then character spacing, then the
                        // string at operand 2.
                        state = state with { WordSpace = N(0), CharSpace = N(1) };
                        tlm = tm = new Matrix(1, 0, 0, 1, 0, -state.Leading).Then(tlm);
                        if (operands.Count > 2 && operands[2] is PdfString s2) Show(s2.Bytes, state, ref tm);
                        break;
                    case "TJ":
                        if (operands.Count > 0 && operands[^1] is PdfArray arr)
                            foreach (var o in arr.Items)
                            {
                                if (o is PdfString so) Show(so.Bytes, state, ref tm);
                                else if (o is PdfNumber adj) // thousandths of a unit, shifted the other way
                                    tm = new Matrix(1, 0, 0, 1, -adj.Value / 1000 * state.Size * state.Scale, 0).Then(tm);
                            }
                        break;
                    case "Do":
                        if (operands.Count > 0 && operands[^1] is PdfName xn) Draw(xn.Value, resources, state, depth);
                        break;
                    // Inline image data is binary. It is skipped to the EI after ID so it is never
                    // lexed as operators.
                    case "BI":
                        {
                            var id = lex.IndexOf("ID", lex.Pos);
                            var ei = id < 0 ? -1 : lex.IndexOf("EI", id + 2);
                            lex.Pos = ei < 0 ? lex.Length : ei + 2;
                            break;
                        }
                }
                // Operands are dropped after every keyword, including ones not handled here, so
                // they never carry into the next operator.
                operands.Clear();
            }
        }

        private PdfFont Font(PdfDict resources, string name)
        {
            var fonts = doc.Dict(resources["Font"]);
            var f = doc.Dict(fonts?[name]);
            if (f is null) return PdfFont.Fallback;
            // Fonts are cached by dictionary identity for this page. A font that fails to load is
            // cached as the fallback, so it is not retried on every Tf.
            if (!_fonts.TryGetValue(f, out var font)) { try { font = new PdfFont(doc, f); } catch (Exception) { font = PdfFont.Fallback; } _fonts[f] = font; }
            return font;
        }

        /// <summary>Show a string: each code's glyph width advances the matrix, spaces delimit words.</summary>
        private void Show(byte[] bytes, State state, ref Matrix tm)
        {
            var font = state.Font ?? PdfFont.Fallback;
            var size = state.Size;
            foreach (var (text, width, space) in font.Decode(bytes))
            {
                // Text rendering matrix: font size and horizontal scale, then rise, then the text
                // matrix, then the CTM. With size 12, scale 1, rise 0 and identity matrices it is
                // (12,0,0,12,0,0), so glyph-space x = 0.5 lands at page x = 6.
                var trm = new Matrix(size * state.Scale, 0, 0, size, 0, state.Rise).Then(tm).Then(state.Ctm);
                // Advance in text space is the glyph width times size, plus Tc, plus Tw only for a
                // word space, all times Tz. For width 0.5, size 12, Tc 0 and Tw 2 on a space, that
                // is (6 + 0 + 2) × 1 = 8.
                var advance = (width * size + state.CharSpace + (space ? state.WordSpace : 0)) * state.Scale;
                // Where the glyph's ink is, in page space: left edge, baseline, and the advance.
                var start = trm.Apply(0, 0);
                var end = trm.Apply(width, 0);
                // This is the page-space length of the glyph's vertical unit, i.e. the effective
                // font height. It is floored at 1e-6 so the line thresholds below never collapse
                // to zero under a degenerate matrix.
                var scale = Math.Max(Math.Sqrt(trm.C * trm.C + trm.D * trm.D), 1e-6);
                // The pen moves before the empty-text check, so codes that decode to no character
                // still push later glyphs along.
                tm = new Matrix(1, 0, 0, 1, advance, 0).Then(tm);
                if (text.Length == 0) continue;
                budget.Chars += text.Length;
                if (_hasLine)
                {
                    var m = Math.Max(scale, _lineHeight);
                    // At height 12, a baseline shift over 6 or a pen more than 48 behind the
                    // previous glyph's end starts a new line. Smaller backward moves stay on the
                    // line, as with overprinting or kerning.
                    if (Math.Abs(start.Y - _lineY) > 0.5 * m || start.X < _lineEnd - 4 * m)
                        FlushLine(); // a new line, carriage return, or the pen going backwards
                    else if (start.X - _lineEnd > 0.25 * m && _line.Length > 0 && _line[^1] != ' ' && !text.StartsWith(' '))
                        _line.Append(' ');
                }
                // The baseline is taken only from a line's first glyph and is not updated
                // afterwards, so later glyphs are compared against that anchor.
                if (!_hasLine) { _hasLine = true; _lineY = start.Y; _lineHeight = scale; }
                if (text.Trim().Length == 0)
                {
                    if (_line.Length > 0 && _line[^1] != ' ') _line.Append(' ');
                }
                else _line.Append(text);
                _lineEnd = end.X;
                _lineHeight = scale;
            }
        }

        private void Draw(string name, PdfDict resources, State state, int depth)
        {
            var xobjects = doc.Dict(resources["XObject"]);
            if (doc.Resolve(xobjects?[name]) is not PdfStream xo || doc.Name(xo.Dict["Subtype"]) != "Form" || depth >= 12)
                return;
            // The form matrix is used only when exactly six numbers are present. Otherwise it is
            // identity.
            var m = doc.Numbers(xo.Dict["Matrix"]) is { Length: 6 } n
                ? new Matrix(n[0], n[1], n[2], n[3], n[4], n[5]) : Matrix.Identity;
            // A form without its own resources resolves names against the caller's.
            var r = doc.Dict(xo.Dict["Resources"]) ?? resources;
            var bytes = doc.Decoded(xo);
            if (bytes is null) return;
            // The form inherits the caller's state, with its matrix placed before the current CTM.
            Content(bytes, r, state with { Ctm = m.Then(state.Ctm) }, depth + 1);
        }
    }
}
