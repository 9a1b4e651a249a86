using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Drawing;

namespace Zensaren.Platform;

/// <summary>Dynamic drafting tables: a grid of text on the drawing, as the paper sees it.</summary>
/// <remarks>
/// The Excel sheet is the pattern: columns A..Z..AA.., rows 1..n, every cell text that a formula
/// can read. An entity owns its own grid in <c>table</c>, so a table is printed with its drawing,
/// copies with it, and undoes with it.
///
/// A column has a width; it is set in millimetres, or it follows its widest cell (<c>fit</c>). A row
/// has a height, or it fits its text. Everything here is in millimetres on the paper and never in
/// metres of the model.
///
/// A cell may be a formula over the others (<c>{=B2*1.21}</c>) that reads cells and ranges of the
/// table, another table's cells, and the names its model and its caller answer.
/// </remarks>
public static partial class DraftingTables
{
    /// <summary>The kind a table entity has.</summary>
    public const string Predefined = "TABLE";

    /// <summary>More rows than this is no sheet any more: a copy would be a question of memory.</summary>
    public const int MaxRows = 500;

    public const int MaxCols = 100;
    public const int MaxText = 10000;

    /// <summary>How far apart the lines of a wrapped cell are, as a multiple of the text size.</summary>
    public const double LineStep = 1.4;

    /// <summary>The background of a header row's cell.</summary>
    public const string HeaderFill = "#e6e6e6";

    /// <summary>The kind a <see cref="Parts">part</see> of a split table is.</summary>
    public const string PartPredefined = "TABLEPART";

    /// <summary>A zero-based column as an Excel letter: A, B, ..., Z, AA...</summary>
    public static string ColName(int c)
    {
        var sb = new StringBuilder();
        c++;
        for (; c > 0;)
        {
            // Bijective base 26: c is shifted to 1-based so that 26 gives Z and 27 gives AA rather
            // than an A0.
            sb.Insert(0, (char)('A' + (c - 1) % 26));
            c = (c - 1) / 26;
        }
        return sb.ToString();
    }

    public static string Address(int r, int c) => ColName(c) + (r + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>Each cell address's own letters and digits: A..ZZZ, then 1..99999.</summary>
    [GeneratedRegex("^([A-Za-z]{1,3})([0-9]{1,5})$")]
    private static partial Regex CellRef();

    /// <summary>An address read back: "B2" is the zero-based (1, 1), whitespace aside.</summary>
    public static (int R, int C)? Parse(string? address)
    {
        var match = address == null ? null : CellRef().Match(address.Trim());
        if (match == null || !match.Success) return null;
        int c = 0;
        // Letters fold as bijective base 26, so "AA" is 27 and becomes column 26 zero-based.
        foreach (char ch in match.Groups[1].Value.ToUpperInvariant()) c = c * 26 + (ch - 'A' + 1);
        int row = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // Row 0 is not an address; "A0" answers none.
        return row >= 1 ? (row - 1, c - 1) : null;
    }

    /// <summary>An address that may be a range, read back: "B2:D5" is its four corners, anchored at 0.</summary>
    public static (int R1, int C1, int R2, int C2)? ParseRange(string? range)
    {
        if (range == null) return null;
        string[] parts = range.Split(':');
        // More than one colon, or a first address that does not parse, makes the range none.
        if (parts.Length is not (1 or 2) || Parse(parts[0]) is not (int r1, int c1)) return null;
        (int R, int C)? second = parts.Length == 2 ? Parse(parts[1]) : (r1, c1);
        if (second == null) return null;
        var (r2, c2) = second.Value;
        // Corners are ordered, so "D5:B2" reads the same as "B2:D5".
        return (Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
    }

    /// <summary>Read a grid out of a table entity, the way every place that draws or sizes one does it.</summary>
    public static Grid Read(Entity e) => Read(e.Attrs["table"] as JsonObject);

    /// <summary>Read a grid out of a table node: shapes and defaults in, never a null.</summary>
    /// <remarks>
    /// A table under construction, one a user is typing into, and one that arrived in someone
    /// else's file are all this one shape, so everything that puts a table anywhere reads it here:
    /// the two cannot disagree. A cell a merge covers is blank and names the merge's first cell in
    /// <see cref="Grid.Master"/>; a merge never reaches past the table.
    /// </remarks>
    public static Grid Read(JsonObject? t)
    {
        // Columns that are not objects, or have no positive width, fall back to 25 mm and no fit,
        // so a damaged node still reads as a usable column.
        var cols = ((t?["cols"] as JsonArray) ?? [])
            .Select(n => n as JsonObject ?? [])
            .Select(o => new Col(Json.Number(o["w"]) is > 0 and double w ? w : 25,
                o["fit"] is JsonValue f && f.TryGetValue<bool>(out bool b) && b, Json.Number(o["min"]), Json.Number(o["max"])))
            .ToList();
        // A grid always has at least one column and one row, so every loop and every layout below
        // can index the first cell without a check.
        if (cols.Count == 0) cols.Add(new Col(25, false, null, null));
        var rowsIn = ((t?["rows"] as JsonArray) ?? [])
            .Select(n => n as JsonObject ?? [])
            .ToList();
        if (rowsIn.Count == 0) rowsIn.Add([]);
        // A row with no positive height gets 7 mm; its link is kept only when it is a non-empty
        // string.
        var rows = rowsIn.Select(o => new Row(Json.Number(o["h"]) is > 0 and double h ? h : 7,
            o["fit"] is JsonValue f && f.TryGetValue<bool>(out bool b) && b, Json.Number(o["min"]), Json.Number(o["max"]),
            o["header"] is JsonValue hd && hd.TryGetValue<bool>(out bool hdr) && hdr) { El = o["el"] is JsonValue el && el.TryGetValue<string>(out string? link) && link?.Length > 0 ? link : null }).ToList();

        int nr = rows.Count, nc = cols.Count;
        var cells = new Cell[nr, nc];
        var master = new (int R, int C)[nr, nc];
        for (int r = 0; r < nr; r++) for (int c = 0; c < nc; c++)
        {
            // Every slot starts as a blank single cell sharing the one empty style object, and
            // masters itself, before any merge is read.
            cells[r, c] = new Cell("", 1, 1, NoStyle);
            master[r, c] = (r, c);
        }
        for (int r = 0; r < nr; r++)
        {
            var row = (rowsIn[r]["cells"] as JsonArray) ?? [];
            for (int c = 0; c < nc && c < row.Count; c++)
            {
                // A cell an earlier merge already covers is skipped even if its JSON says
                // something, so the first merge in reading order wins.
                if (row[c] is not JsonObject o || cells[r, c].Covered) continue;
                // Spans are clamped so a merge never reaches past the last row or column: a "rs"
                // of 9 on row 3 of a 5-row table becomes 2, and a zero or negative span becomes 1.
                int rs = (int)Math.Clamp(Json.Number(o["rs"]) ?? 1, 1, nr - r), cs = (int)Math.Clamp(Json.Number(o["cs"]) ?? 1, 1, nc - c);
                // A merge stops before the first cell to its right that is already covered or is
                // the start of another merge, so two merges never overlap; the cell at k keeps its
                // own span and this one shrinks to k columns.
                for (int k = 1; k < cs; k++) if (cells[r, c + k].Covered || cells[r, c + k].RowSpan > 1 || cells[r, c + k].ColSpan > 1) { cs = k; break; }
                cells[r, c] = new Cell(o["t"] is JsonValue tv && tv.TryGetValue<string>(out string? tt) && tt != null ? tt : "", rs, cs, o);
                // Every cell the merge covers becomes blank and covered and points back at this
                // cell in the master grid; the master cell alone keeps the text and the style
                // object.
                for (int y = r; y < r + rs; y++) for (int x = c; x < c + cs; x++)
                    if (y != r || x != c) { cells[y, x] = new Cell("", 1, 1, NoStyle) { Covered = true }; master[y, x] = (r, c); }
            }
        }
        return new Grid { Cols = cols, Rows = rows, Cells = cells, Master = master, Style = t?["style"] as JsonObject ?? [], El = t?["el"] is JsonValue el && el.TryGetValue<string>(out string? link) && link?.Length > 0 ? link : null };
    }

    /// <summary>The value if it is one of the names allowed, else the default.</summary>
    private static string Pick(string? v, string[] allowed, string d) => v is not null && allowed.Contains(v) ? v : d;

    /// <summary><c>rot</c> if the cell asks for one of Rotations, or 0.</summary>
    /// <remarks>
    /// A cell may say which way its text reads: 0, 90 (up the page) or 270 (down it). Anything
    /// else, or no such key, answers 0.
    /// </remarks>
    public static int RotOf(Cell cell) =>
        cell.Num("rot") is double r && Rotations.Contains((int)r) && r == Math.Floor(r) ? (int)r : 0;

    /// <summary><c>pad</c> if the cell says how far its text keeps from the sides, or the style's.</summary>
    public static double PadOf(Grid g, Cell cell) =>
        cell.Num("pad") is double n && n >= 0 ? n : g.Pad;

    /// <summary><c>size</c> if the cell names its own text size, or the grid's default.</summary>
    private static double SizeOf(Grid g, Cell cell) => cell.Num("size") is double n && n > 0 ? n : g.Size;

    /// <summary>The finished description of one cell's text, shared by measuring, laying, and drawing.</summary>
    /// <remarks>
    /// Cell style keys (<c>bold</c>, <c>italic</c>, <c>size</c>, <c>align</c>, <c>valign</c>,
    /// <c>pad</c>, <c>color</c>, <c>rot</c>) override the grid default and the caller's; a column of
    /// wrapping text fills the cell's width less its padding, but never less than one letter.
    /// </remarks>
    public static CellText Style(Grid g, Cell cell, string shown, double? width,
        string font, bool bold, bool italic, string color) => new(
        shown.Length == 0 ? [] : TextWrap.Lines(shown, l => TextMeasure.Width(l, SizeOf(g, cell), font, cell.Bool("bold") ?? bold, cell.Bool("italic") ?? italic), width is { } w ? Math.Max(TextMeasure.Width("x", SizeOf(g, cell), font, cell.Bool("bold") ?? bold, cell.Bool("italic") ?? italic), w - 2 * PadOf(g, cell)) : null),
        SizeOf(g, cell), cell.Bool("bold") ?? bold, cell.Bool("italic") ?? italic,
        cell.Str("color") ?? (string?)g.Style["color"] ?? color,
        Pick(cell.Str("align") ?? (string?)g.Style["align"], Aligns, "left"),
        Pick(cell.Str("valign") ?? (string?)g.Style["valign"], VAligns, "middle"),
        RotOf(cell), PadOf(g, cell), font);

    /// <summary>A cell's text block's height: its lines, one after the other.</summary>
    public static double TextHeight(CellText t) => t.Lines.Count == 0 ? 0 : t.Size + (t.Lines.Count - 1) * t.Size * LineStep;

    /// <summary>How long a cell's text runs along its own lines: a vertical cell's height is its length.</summary>
    public static double TextLength(CellText t) => TextMeasure.Widest(t.Lines, t.Size, t.Font, t.Bold, t.Italic);

    /// <summary>Every column's width, every row's height and every cell's text, in paper millimetres.</summary>
    /// <remarks>
    /// <c>text</c> is the font, weight, slant and colour a cell has when it says none of its own. A
    /// fitted column is as wide as its widest one-column cell (sideways text by its height), within
    /// its clamps; a fitted row is as tall as its tallest one-row text, and at least its minimum or,
    /// without one, its height. A fixed column or row is that many millimetres whatever its text.
    /// </remarks>
    public static Layout Lay(Grid g, Values v, (string Font, bool Bold, bool Italic, string Color) text)
    {
        // The fixed height of a run of rows, or null as soon as one of them fits its text:
        // sideways text can wrap only when the space along it is known before rows are sized.
        double? Fixed(int at, int rs) { double s = 0; for (int k = at; k < at + rs; k++) { if (g.Rows[k].Fit) return null; s += g.Rows[k].H; } return s; }
        var cw = new double[g.C];
        for (int c = 0; c < g.C; c++)
        {
            var col = g.Cols[c];
            if (!col.Fit) { cw[c] = col.W; continue; }
            double w = 0;
            for (int r = 0; r < g.R; r++)
            {
                var cell = g.Cells[r, c];
                // Only cells spanning one column size a fitted column; a merged cell across
                // columns does not widen any of them.
                if (cell.Covered || cell.ColSpan != 1) continue;
                double p = PadOf(g, cell);
                // Sideways text widens its column by the height of its block, measured with the
                // wrapping its fixed rows allow.
                if (RotOf(cell) != 0) { var t = Style(g, cell, v.Shown(r, c), Fixed(r, cell.RowSpan), text.Font, text.Bold, text.Italic, text.Color); w = Math.Max(w, TextHeight(t) + 2 * p); }
                else { w = Math.Max(w, TextMeasure.Widest(v.Shown(r, c), SizeOf(g, cell), text.Font, cell.Bool("bold") ?? text.Bold, cell.Bool("italic") ?? text.Italic) + 2 * p); }
            }
            // A column with no text keeps its set width; the clamp defaults to 2..1000 mm, and the
            // upper bound is lifted to the minimum when the two cross, so Math.Clamp never sees
            // min above max.
            cw[c] = Math.Clamp(w > 0 ? w : col.W, col.Min ?? 2, Math.Max(col.Min ?? 2, col.Max ?? 1000));
        }
        var texts = new CellText?[g.R, g.C];
        // Texts are styled only after every column width is final, because wrapping depends on the
        // width of the whole merge.
        for (int r = 0; r < g.R; r++) for (int c = 0; c < g.C; c++)
        {
            var cell = g.Cells[r, c];
            if (!cell.Covered)
            {
                // A merged cell wraps to the sum of the widths of the columns it spans.
                double cellWidth = 0; for (int k = c; k < c + cell.ColSpan; k++) cellWidth += cw[k];
                texts[r, c] = Style(g, cell, v.Shown(r, c), RotOf(cell) != 0 ? Fixed(r, cell.RowSpan) : cellWidth, text.Font, text.Bold, text.Italic, text.Color);
            }
        }
        var rh = new double[g.R];
        for (int r = 0; r < g.R; r++)
        {
            var row = g.Rows[r];
            // Row heights come after texts, since a fitted row depends on how many lines its cells
            // wrapped to.
            if (!row.Fit) { rh[r] = row.H; continue; }
            double h = 0;
            for (int c = 0; c < g.C; c++)
            {
                var t = texts[r, c];
                // Only cells spanning one row size a fitted row; covered cells have no text and
                // are skipped.
                if (t is null || g.Cells[r, c].RowSpan != 1) continue;
                // Sideways text runs along its own lines: it is as tall as it is long.
                h = Math.Max(h, (t.Rot != 0 ? TextLength(t) : TextHeight(t)) + 2 * t.Pad);
            }
            // A fitted row is at least its minimum, or without one its stored height, and is
            // clamped to 1..1000 mm with the same guard against a maximum below 1.
            rh[r] = Math.Clamp(Math.Max(h, row.Min ?? row.H), 1, Math.Max(1, row.Max ?? 1000));
        }
        return new Layout(cw, rh, texts);
    }

    /// <summary>Where every cell's text block is, in paper millimetres from the linework's top-left.</summary>
    /// <remarks>
    /// A block that is taller or wider than its cell runs into what is below or right of it; that is
    /// what a fixed width does and what the page shows.
    /// </remarks>
    public static IEnumerable<Placed> Placements(Grid g, Layout l)
    {
        for (int r = 0; r < g.R; r++) for (int c = 0; c < g.C; c++)
        {
            var t = l.Texts[r, c];
            if (t is not { Lines.Count: > 0 })
                continue;
            var cell = g.Cells[r, c];
            double
                x0 = l.X(c), y0 = l.Y(r),
                x1 = l.X(c + cell.ColSpan), y1 = l.Y(r + cell.RowSpan);
            double w, h;
            if (t.Rot != 0)
            {
                // For sideways text the cell's height is the run of the line and its width the
                // space across lines, so the same alignment code serves both.
                double pw = y1 - y0, ph = x1 - x0;
                w = pw; h = ph;
            }
            else
            {
                double pw = x1 - x0, ph = y1 - y0;
                w = pw; h = ph;
            }
            double th = TextHeight(t);
            // Vertical alignment works in the text's own frame; a block taller than the cell gets
            // a negative top and overflows, as the remarks allow.
            double top = t.VAlign switch { "top" => t.Pad, "bottom" => h - t.Pad - th, _ => h / 2 - th / 2 };
            var (a, anchor) = t.Align switch { "center" => (w / 2, "middle"), "right" => (w - t.Pad, "end"), _ => (t.Pad, "start") };
            for (int k = 0; k < t.Lines.Count; k++)
            {
                // Each line's baseline is one text size below the block top, then one LineStep of
                // text size per line: size 2.5 puts lines at 2.5, 6.0, 9.5 mm.
                double tx = top + t.Size + k * t.Size * LineStep;
                // At 90 degrees lines advance to the right from the left edge and the run starts
                // from the bottom; at 270 they advance left from the right edge and run from the
                // top.
                var (x, y) = t.Rot switch { 90 => (x0 + tx, y1 - a), 270 => (x1 - tx, y0 + a), _ => (x0 + a, y0 + tx) };
                yield return new Placed(x, y, t.Lines[k], anchor, t.Rot, t);
            }
        }
    }

    /// <summary>Each cell's own fill as a rectangle in paper millimetres, drawn before the rules.</summary>
    public static IEnumerable<(double X0, double Y0, double X1, double Y1, string Hex)> Fills(Grid g, Layout l)
    {
        for (int r = 0; r < g.R; r++) for (int c = 0; c < g.C; c++)
        {
            var cell = g.Cells[r, c];
            if (cell.Covered) continue;
            // A fill that is not a colour HexColor can read is not drawn at all.
            if (cell.Str("fill") is not string hex || !HexColor.TryParse(hex, out _, out _, out _)) continue;
            yield return (l.X(c), l.Y(r), l.X(c + cell.ColSpan), l.Y(r + cell.RowSpan), hex);
        }
    }

    /// <summary>The wider of two cells' strokes along one edge, else the grid's rule or outline, or none.</summary>
    /// <remarks>
    /// Inside one merge there is no edge. Where neither cell names a stroke, an edge with a cell on
    /// only one side takes the outline and any other the grid's rule; a stroke of no width is none.
    /// </remarks>
    public static Side Edge(Grid g, (int R, int C)? a, string aSide, (int R, int C)? b, string bSide)
    {
        // Each side resolves to the first cell of its merge, since only masters hold strokes.
        var am = a == null ? null : ((int R, int C)?)g.Master[a.Value.R, a.Value.C];
        var bm = b == null ? null : ((int R, int C)?)g.Master[b.Value.R, b.Value.C];
        // Two sides of the same merge share a master, so no rule is drawn between them.
        if (am != null && am == bm) return null;
        var s1 = am == null ? null : g.Cells[am.Value.R, am.Value.C].SideOf(aSide);
        var s2 = bm == null ? null : g.Cells[bm.Value.R, bm.Value.C].SideOf(bSide);
        // When both cells name a stroke the wider wins, and on equal widths the first cell's.
        var s = s1 == null ? s2 : s2 == null ? s1 : s1.W >= s2.W ? s1 : s2;
        // A stroke of zero width, whether named or the default, is returned as none.
        return (s ?? (am == null || bm == null ? g.Outline : g.GridSide)) is { W: > 0 } w ? w : null;
    }

    /// <summary>The segments that make the table's grid: rules that cross where the grid does, and by their own colour and width.</summary>
    public static List<(double X1, double Y1, double X2, double Y2, Side Side)> Lines(Grid g, Layout l)
    {
        var result = new List<(double X1, double Y1, double X2, double Y2, Side Side)>();
        static void Merge(List<(double P1, double P2, Side Side)> parts, Func<double, double, (double X1, double Y1, double X2, double Y2)> at,
            ref List<(double X1, double Y1, double X2, double Y2, Side Side)> acc)
        {
            (double P1, double P2, Side Side)? current = null;
            foreach (var (p1, p2, side) in parts)
            {
                // Consecutive parts with the same stroke are one segment the grid happens to dot,
                // and a gap between them is no stroke at all: each becomes one piece of paper.
                if (current is var (cp1, cp2, cside) && side != null && side == cside && Math.Abs(cp2 - p1) < 1e-9)
                { current = (cp1, p2, cside); continue; }
                if (current is var (ap1, ap2, aside)) { var (x1, y1, x2, y2) = at(ap1, ap2); acc.Add((x1, y1, x2, y2, aside)); }
                // A part with no stroke ends the current segment and starts nothing, leaving a
                // gap.
                current = side == null ? null : (p1, p2, side);
            }
            // The last open segment is flushed after the loop, or the final run along each rule
            // would be lost.
            if (current is var (bp1, bp2, bside)) { var (x1, y1, x2, y2) = at(bp1, bp2); acc.Add((x1, y1, x2, y2, bside)); }
        }

        // There are R+1 horizontal rules, from the top edge to the bottom, each with the cell
        // above on one side and the cell below on the other.
        for (int k = 0; k <= g.R; k++)
        {
            double y = l.Y(k);
            var parts = new List<(double P1, double P2, Side Side)>();
            for (int c = 0; c < g.C; c++)
                parts.Add((l.X(c), l.X(c + 1), Edge(g, k > 0 ? (k - 1, c) : null, "bottom", k < g.R ? (k, c) : null, "top")));
            Merge(parts, (p1, p2) => (p1, y, p2, y), ref result);
        }
        // Likewise C+1 vertical rules, from the left edge to the right.
        for (int k = 0; k <= g.C; k++)
        {
            double x = l.X(k);
            var parts = new List<(double P1, double P2, Side Side)>();
            for (int r = 0; r < g.R; r++)
                parts.Add((l.Y(r), l.Y(r + 1), Edge(g, k > 0 ? (r, k - 1) : null, "right", k < g.C ? (r, k) : null, "left")));
            Merge(parts, (p1, p2) => (x, p1, x, p2), ref result);
        }
        return result;
    }

    /// <summary>A stroke as a table's JSON holds it: width in millimetres, colour as #RRGGBB.</summary>
    private static JsonObject SideJson(double w, string c = "#000000") =>
        new() { ["w"] = w, ["c"] = c };

    /// <summary>What the style fields are for one of Presets, and whether its first row is a header.</summary>
    public static (JsonObject Style, bool Header) PresetStyle(string preset) => preset switch
    {
        "grid" => (new JsonObject { ["grid"] = SideJson(0.18), ["outline"] = SideJson(0.35) }, false),
        "minimal" => (new JsonObject { ["grid"] = SideJson(0), ["outline"] = SideJson(0) }, true),
        "none" => (new JsonObject { ["grid"] = SideJson(0), ["outline"] = SideJson(0) }, false),
        _ => (new JsonObject { ["grid"] = SideJson(0.18), ["outline"] = SideJson(0.35) }, true),
    };

    /// <summary>Apply a preset to a table definition: its hairline style, what its header row is, and how a normalise reads it.</summary>
    public static void ApplyPreset(JsonObject t, string preset)
    {
        if (!Presets.Contains(preset)) throw new CommandException("A table's preset is one of " + string.Join(", ", Presets)
            + ", or a table style of the drafting standards.");
        // A minimal table's header is a rule under words on a page that has no other reason to be
        // white: it goes with the preset rather than with every style that is minimal and wants a tone.
        var (styleOf, skipHeader) = PresetStyle(preset);
        var style = t["style"] as JsonObject ?? (t["style"] = new JsonObject());
        // Preset values are cloned because a JsonNode can belong to only one parent.
        foreach (var (k, v) in styleOf) style[k] = v?.DeepClone();
        t["preset"] = preset;
        // ApplyPreset expects rows and each row's cells to be present arrays and throws on casts
        // otherwise.
        var rows = (JsonArray)t["rows"]!;
        for (int r = 0; r < rows.Count; r++)
        {
            var row = (JsonObject)rows[r]!;
            bool header = r == 0 && skipHeader;
            // Only row 0 can be a header under a preset; the flag is removed from every other row.
            if (header) row["header"] = true; else row.Remove("header");
            if (r == 0)
            {
                // What a preset decides is each cell's own stroke and background, the rules that
                // follow a cell wherever it moves and the fill behind its words: a merge keeps them,
                // and only switching a header off or choosing another preset changes them.
                var cells = (JsonArray)row["cells"]!;
                for (int c = 0; c < cells.Count; c++)
                {
                    if (cells[c] is not JsonObject cell)
                    {
                        // A missing first-row cell is created only when it must carry header
                        // looks; otherwise it stays null.
                        if (!header) continue;
                        cells[c] = cell = [];
                    }
                    if (header)
                    {
                        cell["bold"] = true;
                        // A minimal header is marked by a rule under it and no fill; the other
                        // presets mark it by a grey fill and drop that rule.
                        if (preset == "minimal") { cell["bottom"] = SideJson(0.35); cell.Remove("fill"); }
                        else { cell["fill"] = HeaderFill; cell.Remove("bottom"); }
                    }
                    else { cell.Remove("bold"); cell.Remove("fill"); cell.Remove("bottom"); }
                }
            }
        }
    }

    /// <summary>A copy of a table with every measure in it scaled, the rest untouched.</summary>
    public static JsonObject Scaled(JsonObject table, double k)
    {
        var t = (JsonObject)table.DeepClone();
        // A scale within 1e-12 of 1 returns the clone unchanged, so rounding never touches an
        // unscaled table.
        if (Math.Abs(k - 1) < 1e-12) return t;
        void Scale(JsonObject? o, string[] keys)
        {
            if (o == null) return;
            foreach (string key in keys)
                if (Json.Number(o[key]) is double v)
                    o[key] = Math.Round(v * k, 6);
        }
        foreach (var n in (t["cols"] as JsonArray) ?? []) Scale(n as JsonObject, ["w", "min", "max"]);
        foreach (var n in (t["rows"] as JsonArray) ?? [])
        {
            Scale(n as JsonObject, ["h", "min", "max"]);
            foreach (var c in ((n as JsonObject)?["cells"] as JsonArray) ?? []) Scale(c as JsonObject, ["size", "pad"]);
        }
        // The table's default text size and padding scale with it.
        Scale(t["style"] as JsonObject, ["size", "pad"]);
        return t;
    }

    /// <summary>What a <c>split</c> object settled to, or none when the table is to be one.</summary>
    /// <remarks>
    /// A limit is a number of rows or a height, where the sheet ends and the table goes on somewhere
    /// else. Without <c>down</c>, <c>dir</c> defaults to <c>right</c>.
    /// </remarks>
    public static Split? SplitOf(JsonObject? t)
    {
        // A split exists only when it sets a positive row count or a positive height.
        if (t?["split"] is not JsonObject sp || (Json.Number(sp["rows"]) is not > 0 && Json.Number(sp["height"]) is not > 0)) return null;
        double n = Json.Number(sp["rows"]) ?? 0, h = Json.Number(sp["height"]) ?? 0, gap = Json.Number(sp["gap"]) ?? 10;
        // A row limit below 1 is dropped; a negative gap falls back to 10 mm, and any dir other
        // than "down" is right.
        return new Split(n >= 1 ? (int)n : null, h > 0 ? h : null, gap < 0 ? 10 : gap, (string?)sp["dir"] == "down" ? "down" : "right");
    }

    /// <summary>How many of the grid's rows repeat at the head of every part.</summary>
    /// <remarks>
    /// The rows that are one continuous block from the top, marked as heads: a table with no header
    /// row has none.
    /// </remarks>
    public static int HeaderRows(Grid g) => g.Rows.TakeWhile(r => r.Header).Count();

    /// <summary>The grid split into the parts a split table makes, as the table's own row indexes.</summary>
    /// <remarks>
    /// A part repeats the header rows atop its own, and fills what is under its limit with whole rows,
    /// so no body row is printed twice and none stops where a sheet does. Without a limit, or with
    /// nothing but header rows, the table is one part.
    /// </remarks>
    public static List<List<int>> Parts(Grid g, Layout l, Split? s)
    {
        var all = Enumerable.Range(0, g.R).ToList();
        if (s == null) return [all];
        // Header rows repeat in every part, and the height they take counts against every part's
        // limit.
        int head = HeaderRows(g);
        // A table that is all header has no body to split.
        if (head >= g.R) return [all];
        double hs = Enumerable.Range(0, head).Sum(i => l.RowH[i]);
        var result = new List<List<int>>();
        var rows = new List<int>();
        double fill = hs;
        for (int r = head; r < g.R; r++)
        {
            rows.Add(r);
            fill += l.RowH[r];
            double next = r + 1 < g.R ? l.RowH[r + 1] : 0;
            // A part is full at its row count, or when the next row would not fit under the
            // height; at least one body row always goes into a part, even one too tall alone.
            bool over = s.Rows is int per && rows.Count >= per || s.Height is double hgt && fill + next > hgt;
            // A cell that climbs off the row above it is the rows' own seam: the part ends before
            // one, never inside one, so what climbs in stays whole.
            if (over && r + 1 < g.R && !Enumerable.Range(0, g.C).Any(c => g.Master[r + 1, c].R <= r))
            { result.Add([..Enumerable.Range(0, head), ..rows]); rows = []; fill = hs; }
        }
        // The remaining body rows form the last part; when the last row closed a part already, no
        // empty part is added.
        if (rows.Count > 0) result.Add([..Enumerable.Range(0, head), ..rows]);
        return result;
    }

    /// <summary>One part's rows as a self-contained grid layout, their spans and heights recomputed.</summary>
    public static (Grid Grid, Layout Layout) Slice(Grid g, Layout l, IReadOnlyList<int> rows)
    {
        var map = new Dictionary<int, int>();
        for (int i = 0; i < rows.Count; i++) map[rows[i]] = i;
        int nr = rows.Count;
        var cells = new Cell[nr, g.C];
        var master = new (int R, int C)[nr, g.C];
        var texts = new CellText?[nr, g.C];
        for (int i = 0; i < nr; i++) for (int c = 0; c < g.C; c++)
        {
            int r = rows[i];
            var (mr, mc) = g.Master[r, c];
            // A cell whose merge's first row is in this part keeps its place; one whose master was
            // cut off becomes a blank single cell.
            if (map.TryGetValue(mr, out int pr))
            {
                // A merge that climbs off the sheet summarises the rows the sheet kept: its span is
                // what fits in the rows that are printed, neither the table's nor nothing.
                var cell = g.Cells[r, c];
                int span = 1;
                while (span < cell.RowSpan && i + span < nr && rows[i + span] == r + span) span++;
                // Covered cells stay covered and point at the master's row within the part.
                cells[i, c] = cell.Covered ? cell : cell with { RowSpan = span };
                master[i, c] = (pr, mc);
                texts[i, c] = l.Texts[r, c];
            }
            else
            {
                cells[i, c] = new Cell("", 1, 1, []);
                master[i, c] = (i, c);
            }
        }
        return (
            new Grid { Cols = g.Cols, Rows = rows.Select(r => g.Rows[r]).ToList(), Cells = cells, Master = master, Style = g.Style, El = g.El },
            new Layout(l.ColW, rows.Select(r => l.RowH[r]).ToArray(), texts));
    }

    /// <summary>The catalog style an id or a name names; none for one of Presets.</summary>
    public static TableStyleDef? StyleOf(IReadOnlyList<TableStyleDef>? styles, string? id) =>
        id is null || Presets.Contains(id) ? null
            : styles?.FirstOrDefault(s => s.Id == id) ?? styles?.FirstOrDefault(s => string.Equals(s.Name, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Read a style's header context into a table: the catalog equivalent of <see cref="ApplyPreset"/>.</summary>
    /// <remarks>
    /// A catalog style's header is rows, not a flag: the table's first rows take the style's header
    /// rows slot by slot, the rest repeat its body rows, and each cell's look keys are replaced by its
    /// slot's. With <c>sizes</c>, rows and columns take the style's sizes as well.
    /// </remarks>
    public static void ApplyStyle(JsonObject t, TableStyleDef st, bool sizes)
    {
        var src = st.Table;
        var srcRows = (src["rows"] as JsonArray)?.Select(n => n as JsonObject ?? []).ToList() ?? [];
        var srcCols = (src["cols"] as JsonArray)?.Select(n => n as JsonObject ?? []).ToList() ?? [];
        int captions = srcRows.TakeWhile(r => r["header"] is JsonValue v && v.TryGetValue<bool>(out bool h) && h).Count();
        int body = srcRows.Count - captions;
        t["style"] = (src["style"] as JsonObject)?.DeepClone() ?? new JsonObject { ["size"] = 2.5, ["pad"] = 1 };
        t["preset"] = st.Id;
        var rows = (JsonArray)t["rows"]!;
        for (int r = 0; r < rows.Count; r++)
        {
            var row = (JsonObject)rows[r]!;
            // Rows past the style's header rows cycle through its body rows: with 1 header and 2
            // body rows, table row 4 takes slot 1 + (3 % 2) = 2. With no body rows they take no
            // slot.
            int si = r < captions ? r : body > 0 ? captions + (r - captions) % body : -1;
            // The flag travels with the slot's shape, so a first row that became the header as a
            // position stays one when the style reads it back, and no other row ever is.
            if (r < captions) row["header"] = true; else row.Remove("header");
            var srcRow = si >= 0 && si < srcRows.Count ? srcRows[si] : null;
            if (sizes && srcRow != null)
                foreach (string k in new[] { "h", "fit", "min", "max" })
                    if (srcRow[k]?.DeepClone() is { } v) row[k] = v;
                    else if (k != "h") row.Remove(k);
            var cells = (JsonArray)row["cells"]!;
            var srcCells = (srcRow?["cells"] as JsonArray)?.Select(n => n as JsonObject ?? []).ToList();
            for (int c = 0; c < cells.Count; c++)
            {
                // A source row shorter than the table lends its last cell to the cells past it.
                var srcCell = srcCells is { Count: > 0 } ? srcCells[Math.Min(c, srcCells.Count - 1)] : null;
                var cell = cells[c] as JsonObject;
                var slot = cell ?? [];
                // Every look key is cleared first, so a key the style leaves out does not survive
                // from the old look.
                foreach (string k in LookKeys) slot.Remove(k);
                if (srcCell != null) foreach (string k in LookKeys) if (srcCell[k]?.DeepClone() is { } v) slot[k] = v;
                // A cell that says nothing draws as it did bare, and a slot the taking-over rule alone
                // filled in is removed again rather than scattered bare through rows the table draws whole.
                if (slot.Count == 0) cells[c] = null;
                else if (cell == null) cells[c] = slot;
            }
        }
        if (!sizes || srcCols.Count == 0) return;
        // Only the sizes the style was authored at arrive with it: its looks are reset above and the
        // table's own shape is kept, so a grid drawn at its working size is the same table after
        // every style except one that lays its own grid down.
        var mine = (JsonArray)t["cols"]!;
        for (int c = 0; c < mine.Count; c++)
        {
            // Table columns past the style's last column take the style's last column.
            var srcCol = srcCols[Math.Min(c, srcCols.Count - 1)];
            var dst = (JsonObject)mine[c]!;
            foreach (string k in new[] { "w", "fit", "min", "max" })
                if (srcCol[k]?.DeepClone() is { } v) dst[k] = v; else if (k != "w") dst.Remove(k);
        }
    }

    /// <summary>A table's grid as a style carries it: geometry kept, text dropped unless the style draws it.</summary>
    /// <remarks>
    /// Without <c>cells</c>, every cell loses its text and its spans, and a cell left with nothing
    /// to say is removed.
    /// </remarks>
    public static JsonObject StyleFrom(JsonObject table, bool cells)
    {
        var t = (JsonObject)table.DeepClone();
        if (cells) return t;
        foreach (var n in (t["rows"] as JsonArray) ?? [])
        {
            if ((n as JsonObject)?["cells"] is not JsonArray cs) continue;
            for (int c = 0; c < cs.Count; c++)
                if (cs[c] is JsonObject o)
                {
                    // Only text and spans are removed; looks and strokes stay with the style.
                    foreach (string k in new[] { "t", "rs", "cs" }) o.Remove(k);
                    if (o.Count == 0) cs[c] = null;
                }
        }
        return t;
    }

    /// <summary>A new table in one of Presets or in a catalog style.</summary>
    /// <remarks>
    /// A style that carries its own cells is copied whole; any other style is laid over a plain grid
    /// of the size asked for, sizes and all.
    /// </remarks>
    public static JsonObject New(int rows, int cols, double colWidth, double rowHeight, string preset,
        IReadOnlyList<TableStyleDef>? styles)
    {
        // A name that is no catalog style builds a plain preset table, which throws on a preset it
        // does not know.
        if (StyleOf(styles, preset) is not { } st) return New(rows, cols, colWidth, rowHeight, preset);
        if (st.Cells)
        {
            // A style that carries its own cells returns a copy of its table, ignoring the rows,
            // columns and sizes asked for.
            var own = (JsonObject)st.Table.DeepClone();
            own["preset"] = st.Id;
            return own;
        }
        // A catalog style is laid over a plain grid built with the grid preset, then takes the
        // style's sizes.
        var t = New(rows, cols, colWidth, rowHeight, "grid");
        ApplyStyle(t, st, true);
        return t;
    }

    /// <summary>A table of rows and columns with every column the same width and every row the same height.</summary>
    public static JsonObject New(int rows, int cols, double colWidth, double rowHeight, string preset)
    {
        if (rows is < 1 or > MaxRows) throw new CommandException($"A table has 1 to {MaxRows} rows.");
        if (cols is < 1 or > MaxCols) throw new CommandException($"A table has 1 to {MaxCols} columns.");
        // Widths and heights must be over 0 and at most 1000 mm, the same ceiling Lay clamps
        // fitted sizes to.
        if (colWidth is not (> 0 and <= 1000) || rowHeight is not (> 0 and <= 1000)) throw new CommandException("A column's width and a row's height are more than 0 and up to 1000 mm.");
        var t = new JsonObject
        {
            ["cols"] = new JsonArray(Enumerable.Range(0, cols).Select(_ => (JsonNode?)new JsonObject { ["w"] = colWidth }).ToArray()),
            ["rows"] = new JsonArray(Enumerable.Range(0, rows).Select(_ => (JsonNode?)new JsonObject
            {
                // New rows fit their text, with the given height acting as their minimum in Lay.
                ["h"] = rowHeight, ["fit"] = true, ["cells"] = new JsonArray(Enumerable.Range(0, cols).Select(_ => (JsonNode?)null).ToArray()),
            }).ToArray()),
        };
        t["style"] = new JsonObject { ["size"] = 2.5, ["pad"] = 1 };
        ApplyPreset(t, preset);
        return t;
    }

    public static readonly string[] Presets = ["header", "grid", "minimal", "none"];
    public static readonly string[] Aligns = ["left", "center", "right"];
    public static readonly string[] VAligns = ["top", "middle", "bottom"];

    /// <summary>What a cell says nothing with: a shared empty object to lend to a merged or missing cell.</summary>
    private static readonly JsonObject NoStyle = [];

    /// <summary>What a <c>rot</c> value in a cell means: sideways one way or the other, or level.</summary>
    public static readonly int[] Rotations = [0, 90, 270];

    /// <summary>The keys that make a cell's look, as a style hands them on.</summary>
    public static readonly string[] LookKeys = ["fill", "color", "bold", "italic", "size", "align", "valign", "pad", "rot", "top", "bottom", "left", "right"];

    public sealed record Side(double W, string C);

    /// <summary>One column, settled from its JSON: a width in millimetres, whether it follows its content, its clamps.</summary>
    public sealed record Col(double W, bool Fit, double? Min, double? Max);

    /// <summary>One row, likewise.</summary>
    public sealed record Row(double H, bool Fit, double? Min, double? Max, bool Header)
    {
        /// <summary>The row's link, if it has one.</summary>
        public string? El { get; init; }
    }

    /// <summary>One cell as it sits in the grid, covered or not: span, own look-ups and merge state.</summary>
    public sealed record Cell(string Text, int RowSpan, int ColSpan, JsonObject Own)
    {
        /// <summary>Whether this cell is hidden inside another cell's span.</summary>
        public bool Covered { get; init; }

        /// <summary>A cell's own string, if it has one.</summary>
        public string? Str(string k) => Own[k] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;
        /// <summary>A cell's own number, read back out of what its table holds.</summary>
        public double? Num(string k) => Json.Number(Own[k]);
        /// <summary>A cell's own flag, read back out of what its table holds.</summary>
        public bool? Bool(string k) => Own[k] is JsonValue v && v.TryGetValue<bool>(out bool b) ? b : null;
        /// <summary>A cell's own stroke on one side, or none.</summary>
        /// <remarks>The cell's own stroke is <c>{ "w": 0.35, "c": "#000000" }</c>, the shape of a grid's.</remarks>
        public Side? SideOf(string k) => Own[k] is JsonObject o
            ? new Side(Math.Max(0, Json.Number(o["w"]) ?? 0), (string?)o["c"] ?? "#000000") : null;
    }

    /// <summary>A table as read: its columns, rows and cells, the cell each covered cell belongs to, and its style.</summary>
    public sealed class Grid
    {
        public required List<Col> Cols { get; init; }
        public required List<Row> Rows { get; init; }
        public required Cell[,] Cells { get; init; }
        public required JsonObject Style { get; init; }
        public int R => Rows.Count;
        public int C => Cols.Count;

        /// <summary>For every cell, the first cell of the merge it belongs to, or itself.</summary>
        public required (int R, int C)[,] Master { get; init; }

        /// <summary>The table's link, if it has one.</summary>
        public string? El { get; init; }

        /// <summary>The link a cell leads to: its merge's own, its row's, or the table's.</summary>
        public string? LinkOf(int r, int c)
        {
            var (mr, mc) = Master[r, c];
            // A cell's link is read from its merge's master, then that master's row, then the
            // table.
            return Cells[mr, mc].Str("el") is { Length: > 0 } own ? own : Rows[mr].El ?? El;
        }

        /// <summary>The default text size, 2.5 mm unless the style says otherwise.</summary>
        public double Size => Json.Number(Style["size"]) is > 0 and double s ? s : 2.5;

        /// <summary>The default padding, 1 mm unless the style says otherwise.</summary>
        public double Pad => Json.Number(Style["pad"]) is >= 0 and double p ? p : 1;

        public Side GridSide => SideIn(Style["grid"], new Side(0.18, "#000000"));

        public Side Outline => SideIn(Style["outline"], new Side(0.35, "#000000"));

        private static Side SideIn(JsonNode? n, Side d) => n is not JsonObject o
            ? d : new Side(Math.Max(0, Json.Number(o["w"]) ?? d.W), (string?)o["c"] ?? d.C);
    }

    /// <summary>One cell's text block: its lines and how they stand on the paper.</summary>
    /// <remarks>
    /// Measuring, laying and drawing a cell all go through <see cref="Style"/>, which reads the same
    /// look-ups, so what is measured is what is drawn.
    /// </remarks>
    public sealed record CellText(List<string> Lines, double Size, bool Bold, bool Italic, string Color, string Align, string VAlign,
        int Rot = 0, double Pad = 1.0, string Font = "sans");

    /// <summary>One line of a cell's text where it is drawn: its anchor, how it turns, and its cell's look.</summary>
    public sealed record Placed(double X, double Y, string Text, string Anchor, int Turn, CellText Style);

    /// <summary>Every column's width and every row's height in millimetres, and every cell's text as <see cref="Lay"/> settled it.</summary>
    public sealed record Layout(double[] ColW, double[] RowH, CellText?[,] Texts)
    {
        public double Width => ColW.Sum();
        public double Height => RowH.Sum();
        /// <summary>
        /// X and Y sum from the start every call: X(c) is the left edge of column c, X(C) the
        /// table's width.
        /// </summary>
        public double X(int c) => ColW.Take(c).Sum();
        public double Y(int r) => RowH.Take(r).Sum();
    }

    /// <summary>How one part of a split table fits the sheet it is printed on, in millimetres.</summary>
    /// <remarks>At least one limit is set; a part ends at whichever is reached first.</remarks>
    public sealed record Split(int? Rows, double? Height, double Gap, string Dir);

    /// <summary>How a model answers a name read in one of its table's cells.</summary>
    /// <remarks>
    /// <c>r</c> and <c>c</c> are the cell being worked out; an error the model raises goes into
    /// <c>errors</c>.
    /// </remarks>
    public delegate (bool Found, string Text, XValue? Value) CellNames(int r, int c, string name,
        List<string> errors);

    /// <summary>What every cell of a grid says, worked out once, with the errors met on the way.</summary>
    public sealed class Values(Grid g, Func<string, (bool Found, string? Text)>? outer = null,
        TableScope? scope = null, Entity? self = null, Func<string, string>? fields = null,
        CellNames? model = null)
    {
        public List<string> Errors { get; } = [];

        public Grid Grid => g;

        /// <summary>What a cell says: its own text, or a formula worked out once.</summary>
        public string Shown(int r, int c) => Get(r, c).Item1;

        /// <summary>What a formula computed for one cell, kept apart from the words the page prints.</summary>
        public XValue Value(int r, int c) => Get(r, c).Item2;

        /// <summary>Whether this cell is being worked out now.</summary>
        internal bool Busy(int r, int c) => busy.Contains((key, r, c));

        // The cells being worked out: a name the model answers is asked of the one on top, which is
        // the one being worked out now.
        private readonly Stack<(int R, int C)> asking = new();
        private readonly Dictionary<(int R, int C), (string Text, XValue Value)> done = [];
        /// <summary>
        /// The busy set is shared with the scope when there is one, so cycles are caught across
        /// tables and not only inside one.
        /// </summary>
        private readonly HashSet<(string Key, int R, int C)> busy = scope?.Busy ?? [];
        /// <summary>
        /// A table with no entity is keyed by the empty id in the shared busy set.
        /// </summary>
        private readonly string key = self?.Id ?? "";

        private (string Text, XValue Value) Get(int r, int c)
        {
            if (done.TryGetValue((r, c), out var hit)) return hit;
            var cell = g.Cells[r, c];
            // A covered or empty cell answers an empty text with no number, and that is cached
            // too.
            if (cell.Covered || cell.Text.Length == 0) return done[(r, c)] = ("", new XValue(null, ""));
            // The cell is marked busy under this table's id before anything is evaluated, so a
            // formula that reaches back to it, directly or through another table sharing the same
            // busy set, is reported instead of recursing.
            busy.Add((key, r, c));
            asking.Push((r, c));
            try
            {
                var faults = new List<string>();
                string text = cell.Text;
                if (fields != null && text.Contains('{')) text = fields(text);
                XValue? evaluated = null;
                if (text.Contains("{=", StringComparison.Ordinal))
                {
                    string t = text.Trim();
                    // Only a text that is one formula from its first brace to its last is treated
                    // as a single value; anything else has its formulas replaced inside the
                    // surrounding words.
                    if (t.StartsWith("{=", StringComparison.Ordinal) && LiveText.CloseOf(t, 2) == t.Length - 1)
                    {
                        var (expr, format) = LiveText.SplitFormat(t[2..^1]);
                        var (ok, fault) = Expr.TryEvalValue(expr, Name, Range);
                        // Whitespace around a lone formula is kept around its result, so padding
                        // typed into the cell still shows.
                        string lead = text[..(text.Length - text.TrimStart().Length)],
                               trail = text[(text.TrimEnd().Length)..];
                        if (ok is { } applied)
                        {
                            // Only an unformatted result keeps its value; a formatted one is its text.
                            if (format == null) evaluated = applied;
                            text = lead + Expr.Format(applied, format) + trail;
                        }
                        else
                        { faults.Add("= " + expr.Trim() + (fault != null ? " (" + fault + ")" : "")); text = lead + "<" + expr.Trim() + ">" + trail; }
                    }
                    else text = LiveText.Formulas(text, Name, faults, Range);
                }
                // Tokens are filled only after formulas have been worked out, and only when a
                // caller, another table or the model can answer names; otherwise braces left in
                // the text stay as written.
                if ((outer != null || scope != null || model != null) && text.Contains('{')) text = TitleBlocks.Fill(text, Token, faults);
                foreach (string f in faults) Errors.Add(Address(r, c) + ": " + f);
                // A result is cached per cell, so each cell is worked out at most once per Values,
                // however many formulas read it.
                return done[(r, c)] = (text, evaluated ?? XValue.Read(text));
            }
            finally { busy.Remove((key, r, c)); asking.Pop(); }
        }

        /// <summary>A model's own cell read by name, when the model speaks it and its drafting profile asks.</summary>
        private (bool Found, string Text, XValue? Value)? Model(string name) =>
            model is { } read && asking.Count > 0 && ModelCells.Reads(name)
            && read(asking.Peek().R, asking.Peek().C, name, Errors) is (true, _, _) modelled ? modelled : null;

        /// <summary>A line's token: another table's cell, the model's, or the caller's.</summary>
        private (bool Found, string? Text) Token(string name) =>
            scope is not null && TableScope.IsRef(name) && scope.Cell(self, name, Errors) is { } winNamed ? (true, winNamed.Item1)
            : Model(name) is { } modelled ? (true, modelled.Text)
            : outer?.Invoke(name) ?? (false, null);

        /// <summary>A cell's value for a formula: a blank cell is 0, and one past the table is none.</summary>
        /// <remarks>
        /// A cell still working out is not asked again: it reports that it reads itself.
        /// </remarks>
        internal XValue? Local(int r, int c, string? from = null)
        {
            // A reference past the right or bottom edge answers none rather than throwing; Parse
            // never yields a negative index.
            if (r >= g.R || c >= g.C) return null;
            if (Busy(r, c)) { Errors.Add((from ?? Address(r, c)) + " reads itself."); return null; }
            var v = Value(r, c);
            // A blank cell reads as the number 0 in a formula, so SUM-like expressions over empty
            // cells still work.
            return v.Text == "" && v.Number == null ? new XValue(0, "") : v;
        }

        /// <summary>A formula's name: a cell here, another table's cell, the model's, or the caller's.</summary>
        private XValue? Name(string name) =>
            Parse(name) is (int r, int c) ? Local(r, c) :
            scope is not null && TableScope.IsRef(name) ? scope.Cell(self, name, Errors) is { } win ? win.Item2 : null :
            Model(name) is { } read ? read.Value :
            outer?.Invoke(name) is (true, var token) ? XValue.Read(token ?? "") : null;

        /// <summary>The non-blank values a range covers, in reading order, or none when one of them is being worked out.</summary>
        /// <remarks>
        /// A range reaching past the edge stops at it. <c>table</c> names the table in an error.
        /// </remarks>
        internal IReadOnlyList<XValue>? Cells((int R1, int C1, int R2, int C2) b, string? table = null)
        {
            var cells = new List<XValue>();
            // A range is clipped to the grid; a range wholly outside it yields an empty list, not
            // none.
            for (int r = b.Item1; r <= Math.Min(b.Item3, g.R - 1); r++)
                for (int c = b.Item2; c <= Math.Min(b.Item4, g.C - 1); c++)
                {
                    // One busy cell in a range makes the whole range answer none, after recording
                    // which cell reads itself.
                    if (Busy(r, c)) { Errors.Add(table + Address(r, c) + " reads itself."); return null; }
                    var v = Value(r, c);
                    // Blank cells are left out of a range's values, so a count or an average over
                    // a range sees only filled cells.
                    if (v.Number != null || !string.IsNullOrWhiteSpace(v.Text)) cells.Add(v);
                }
            return cells;
        }

        /// <summary>A name's range: another table's, or this grid's own cells.</summary>
        private IReadOnlyList<XValue>? Range(string from, string to) => scope is not null && TableScope.IsRef(from)
            ? scope.Range(self, from, to, Errors)
            : ParseRange(from + ":" + to) is { } b ? Cells(b) : null;
    }
}
