/*
 * Runs a batch of named edits against a table stored as JSON and returns the edited copy. Normal
 * deep-copies the table and pads it into a full grid. Apply then runs the edits in order, reading
 * the grid again before each one, so every edit sees what the earlier ones did. Cell writes go
 * through Own and Tidy, so a slot with nothing of its own stays null. Inserting or deleting lines
 * rewrites spans and then every formula of the table through ShiftAll, MapRefs and Shift, and
 * ApplyTracked also returns the list of those moves. Any bad term throws a CommandException, and
 * because all work happens on the copy, the caller's table is left as it was.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>
/// Named edits on a table held as JSON: a grid of rows and columns, one slot per cell with its
/// text, merge and the few properties the page cares about (background, text style, padding, the
/// line on the cell's own sides). Each edit checks its terms and throws a CommandException when
/// they are wrong.
/// </summary>
public static class TableEdits
{
    /// <summary>
    /// The edit names Apply accepts, also quoted in its error messages; each one has a case in
    /// Apply's switch, and the autoSum case only throws.
    /// </summary>
    public static readonly string[] Ops = ["set", "style", "borders", "merge", "split", "insertRows", "deleteRows", "insertCols", "deleteCols", "colWidth", "rowHeight", "fit", "tableStyle", "preset", "header", "link", "linkRows", "parts", "load", "autoSum"];

    /// <summary>What a reference becomes when its cells are deleted.</summary>
    public const string Gone = "REF";

    /// <summary>
    /// Values of a borders edit's "edges"; Borders turns "none" into a zero-width line on all
    /// sides, and "default" removes the cell's own lines.
    /// </summary>
    public static readonly string[] BorderKinds = ["all", "outer", "inner", "top", "bottom", "left", "right", "none", "default"];
    /// <summary>
    /// Keys a "style" edit may set on cells; grid and outline are missing here, so StyleValue's
    /// line cases are reached only from tableStyle.
    /// </summary>
    static readonly string[] CellStyleKeys = ["fill", "color", "bold", "italic", "size", "align", "valign", "pad", "rot"];
    /// <summary>
    /// Keys of the table-wide style object; bold, italic and rot are refused here.
    /// </summary>
    static readonly string[] TableStyleKeys = ["size", "pad", "color", "fill", "align", "valign", "grid", "outline"];
    /// <summary>
    /// The order in which Borders visits a cell's sides.
    /// </summary>
    static readonly string[] Sides = ["top", "bottom", "left", "right"];

    /// <summary>
    /// These accessors cast without checks: they rely on Normal having made rows, cols and each
    /// row's cells arrays.
    /// </summary>
    static JsonArray Rows(JsonObject t) => (JsonArray)t["rows"]!;
    static JsonArray Cols(JsonObject t) => (JsonArray)t["cols"]!;
    static JsonArray CellsOf(JsonObject t, int r) => (JsonArray)((JsonObject)Rows(t)[r]!)["cells"]!;

    /// <summary>A table with at least one cell, and every row as many cells as the grid has columns.</summary>
    public static JsonObject Normal(JsonObject? table)
    {
        // A deep copy, so nothing below ever writes into the caller's object; with no table at
        // all, a new 1×1 table takes its place.
        var t = table?.DeepClone() as JsonObject ?? DraftingTables.New(1, 1, 25d, 7d, "grid");
        // An empty or missing column list becomes one 25 mm column, and likewise an empty row list
        // becomes one 7 mm row.
        if (t["cols"] is not JsonArray c || c.Count <= 0) t["cols"] = new JsonArray(new JsonObject { ["w"] = 25 });
        if (t["rows"] is not JsonArray rs || rs.Count <= 0) t["rows"] = new JsonArray(new JsonObject { ["h"] = 7 });
        if (t["style"] is not JsonObject) t["style"] = new JsonObject();
        // Every row is cut or padded to the column count. For example, with 3 columns a row of 5
        // cells loses its last two, and a row of 1 cell gets two null slots.
        var w = Cols(t).Count;
        foreach (var row in Rows(t))
        {
            if (row["cells"] is not JsonArray cc) row["cells"] = cc = [];
            while (cc.Count < w) cc.Add(null);
            while (cc.Count > w) cc.RemoveAt(cc.Count - 1);
        }
        return t;
    }

    /// <summary>A cell or a range the edit names, checked against the grid.</summary>
    static (int, int, int, int) RangeOf(JsonObject op, DraftingTables.Grid g, string key = "range")
    {
        // A "range" key wins over "cell"; the message is thrown only when neither is present.
        string? r = (string?)op[key] ?? (string?)op["cell"]
            ?? throw new CommandException("Which cells? A range such as A1:C3, or a cell such as B2.");
        var b = DraftingTables.ParseRange(r) ?? throw new CommandException($"„{r}” is not a cell or a range (A1, A1:C3).");
        // Only the range's third and fourth items, its far row and column, are checked against the
        // grid, so a range may reach up to the last cell but no further.
        if (b.Item3 >= g.R || b.Item4 >= g.C) throw new CommandException($"„{r}” is outside the table ({DraftingTables.Address(g.R - 1, g.C - 1)} is its last cell).");
        return b;
    }

    /// <summary>
    /// Reads a count or a position: a missing or non-number value throws "{what}?", and 2.5, -1 or
    /// 100001 throw too, while 3.0 becomes 3.
    /// </summary>
    static int Whole(JsonNode? n, string what)
    {
        double? v = Json.Number(n);
        if (v is not { } x) throw new CommandException($"{what}?");
        if (x != Math.Floor(x) || x < 0 || x > 100000) throw new CommandException($"{what} is a whole number.");
        return (int)x;
    }

    /// <summary>The cell at (r, c) as its own object: the one stored, or one just added.</summary>
    static JsonObject Own(JsonObject t, int r, int c)
    {
        // Callers that write through Own call Tidy afterwards, so an object made here and left
        // empty turns back into null.
        var cells = CellsOf(t, r);
        if (cells[c] is JsonObject o) return o;
        cells[c] = o = new JsonObject();
        return o;
    }

    /// <summary>A cell with nothing of its own is not written: the file keeps no empty object per slot.</summary>
    static void Tidy(JsonObject t, int r, int c)
    {
        // Undoes Own's empty object: a slot whose object has no keys left becomes null again.
        if (CellsOf(t, r)[c] is JsonObject o && o.Count == 0) CellsOf(t, r)[c] = null;
    }

    /// <summary>A colour the way HexColor reads it: #rrggbb, or #rrggbbaa with its opacity.</summary>
    static string Colour(JsonNode? n, string what)
    {
        // HexColor only validates the colour; the trimmed text as given is what gets stored.
        if ((string?)n is not { } s || !HexColor.TryParse(s, out _, out _, out _)) throw new CommandException($"{what} is a colour (#rrggbb, or #rrggbbaa with its opacity).");
        return s.Trim();
    }

    /// <summary>One value of a style, or null when it is removed. Throws on a value the page could not use.</summary>
    static JsonNode? StyleValue(string k, JsonNode? v)
    {
        // A JSON null means "remove this key", and the callers do exactly that when they get null
        // back.
        if (v is null) return null;
        switch (k)
        {
            case "fill":
            case "color": return Colour(v, k == "fill" ? "A background" : "A text's colour");
            case "bold":
            case "italic":
                // Only a value that reads as a bool passes.
                if (v is not JsonValue pv || !pv.TryGetValue(out bool b)) throw new CommandException($"{k} is true or false.");
                return b;
            case "size":
                var size = Json.Number(v);
                // Size and pad return the number itself; out-of-range values, such as a 0.4 mm
                // height or a 60 mm padding, throw.
                if (size is not { } s2 || s2 < 0.5 || s2 > 50) throw new CommandException("A text's height is 0.5 to 50 mm.");
                return s2;
            case "pad":
                var pad = Json.Number(v);
                if (pad is not { } p || p < 0 || p > 50) throw new CommandException("A cell's padding is 0 to 50 mm.");
                return p;
            case "rot":
                var rot = Json.Number(v);
                // The int cast is only a lookup into Rotations; 90.5 casts to 90 but then fails
                // the whole-number test.
                if (rot is not { } rr || !DraftingTables.Rotations.Contains((int)rr) || rr != Math.Floor(rr)) throw new CommandException("A cell's text turns 0, 90 or 270°.");
                // Rotation 0 comes back as null, so setting it removes the key, just as clearing
                // it would.
                return rr == 0 ? null : (int)rr;
            case "align":
                var al = (string?)v;
                if (al is null || !DraftingTables.Aligns.Contains(al)) throw new CommandException($"A text aligns {string.Join(", ", DraftingTables.Aligns)}.");
                return al;
            case "valign":
                var va = (string?)v;
                if (va is null || !DraftingTables.VAligns.Contains(va)) throw new CommandException($"A text stands {string.Join(", ", DraftingTables.VAligns)}.");
                return va;
            case "grid":
            case "outline":
                // A line style is validated and rebuilt as {w, c} by SideValue.
                return SideValue(v);
            default:
                throw new CommandException($"„{k}” is not a style.");
        }
    }

    /// <summary>A line: its width (mm, 0: none) and colour.</summary>
    static JsonObject SideValue(JsonNode v)
    {
        // A line must be an object with a width from 0 to 5 mm; a missing or null "c" is stored as
        // #000000, and any other colour is checked by Colour.
        if (v is not JsonObject o) throw new CommandException("A line is {w, c}: its width (mm, 0: none) and colour.");
        double w = Json.Number(o["w"]) is { } x && x >= 0 && x <= 5 ? x : throw new CommandException("A line's width is 0 to 5 mm.");
        return new() { ["w"] = w, ["c"] = o["c"] is null ? "#000000" : Colour(o["c"], "A line's colour") };
    }

    /// <summary>
    /// Applies the edits in order to a copy of the table: an edit that fails throws, so a batch of
    /// edits is all-or-nothing. <paramref name="styles"/> are the document's table-style definitions;
    /// <paramref name="exists"/> checks an element's id.
    /// </summary>
    public static JsonObject Apply(JsonObject table, JsonArray ops, IReadOnlyList<TableStyleDef>? styles = null, Func<string, bool>? exists = null)
        => Apply(table, ops, null, styles, exists);

    /// <summary>A cell reference in a formula: its table (null for the table's own), its cell, and a range's other end.</summary>
    public sealed record Ref(string? Table, (int Row, int Col) A, (int Row, int Col)? B);

    /// <summary>One insertion or deletion of rows or columns, as an edit made it.</summary>
    public sealed record Shifted(bool Rows, int At, int Count, bool Insert);

    /// <summary>The edits, and what they did to the table's rows and columns, in order.</summary>
    public static (JsonObject, List<Shifted>) ApplyTracked(JsonObject table, JsonArray ops, IReadOnlyList<TableStyleDef>? styles = null, Func<string, bool>? exists = null)
    {
        // Apply fills this list in the same order as the edits. If an edit throws, the exception
        // escapes and no list is returned.
        var shifts = new List<Shifted>();
        return (Apply(table, ops, shifts, styles, exists), shifts);
    }

    /// <summary>Edits that insert or delete rows or columns record it in <paramref name="shifts"/>.</summary>
    static JsonObject Apply(JsonObject table, JsonArray ops, List<Shifted>? shifts, IReadOnlyList<TableStyleDef>? styles, Func<string, bool>? exists)
    {
        // All edits work on this copy, so an edit that throws midway leaves no partial change in
        // the caller's table.
        var t = Normal(table);
        foreach (var node in ops)
        {
            var op = node as JsonObject ?? throw new CommandException("An edit of a table is {op, …}.");
            string name = (string?)op["op"] ?? throw new CommandException("Which edit? One of " + string.Join(", ", Ops) + ".");
            // Read fresh for each edit, so ranges, spans and Covered flags reflect the earlier
            // edits of the batch; within one edit, g goes stale once lines are inserted.
            var g = DraftingTables.Read(t);
            switch (name)
            {
                case "set":
                    Set(t, g, op);
                    break;
                case "style":
                    {
                        // Each style key is checked before it is written, and written to the
                        // master of every merged cell the range touches. A bad key throws after
                        // earlier keys were written, but only into the discarded copy.
                        var (r1, c1, r2, c2) = RangeOf(op, g);
                        if (op["style"] is not JsonObject st) throw new CommandException("A style is {fill, color, bold, italic, size, align, valign}.");
                        foreach (var (k, v) in st)
                        {
                            if (!CellStyleKeys.Contains(k)) throw new CommandException($"„{k}” is not a cell's style ({string.Join(", ", CellStyleKeys)}).");
                            var val = StyleValue(k, v);
                            foreach (var (mr, mc) in Masters(g, (r1, c1, r2, c2)))
                            {
                                var o = Own(t, mr, mc);
                                // The clone is needed because one JsonNode can have only one
                                // parent, and the same value goes into many cells.
                                if (val is null) o.Remove(k); else o[k] = val.DeepClone();
                                Tidy(t, mr, mc);
                            }
                        }
                        break;
                    }
                case "borders":
                    Borders(t, g, op);
                    break;
                case "merge":
                    Merge(t, g, RangeOf(op, g));
                    break;
                case "split":
                    {
                        // A merge touched only partly is still split whole, because Masters maps
                        // each covered slot to its master's position.
                        var (sr1, sc1, sr2, sc2) = RangeOf(op, g);
                        foreach (var (mr, mc) in Masters(g, (sr1, sc1, sr2, sc2)))
                            if (CellsOf(t, mr)[mc] is JsonObject o) { o.Remove("rs"); o.Remove("cs"); Tidy(t, mr, mc); }
                        break;
                    }
                case "insertRows":
                case "insertCols":
                    {
                        bool rows = name == "insertRows";
                        // count defaults to 1; Whole limits the raw numbers, and Insert and Delete
                        // check them against the grid. The shift is recorded only after the change
                        // succeeded.
                        int at = Whole(op["at"], "Where"), count = op["count"] is null ? 1 : Whole(op["count"], "How many");
                        Insert(t, g, rows, at, count);
                        shifts?.Add(new(rows, at, count, true));
                        break;
                    }
                case "deleteRows":
                case "deleteCols":
                    {
                        bool rows = name == "deleteRows";
                        int at = Whole(op["at"], "Which"), count = op["count"] is null ? 1 : Whole(op["count"], "How many");
                        Delete(t, g, rows, at, count);
                        shifts?.Add(new(rows, at, count, false));
                        break;
                    }
                case "colWidth":
                case "rowHeight":
                    {
                        var (r1, c1, r2, c2) = RangeOf(op, g);
                        // The value must be more than 0 and at most 1000 mm; a colWidth reads "w"
                        // and a rowHeight reads "h".
                        double val = Json.Number(op[name == "colWidth" ? "w" : "h"]) is { } d && d > 0 && d <= 1000 ? d : throw new CommandException("A width or a height is more than 0 and up to 1000 mm.");
                        var list = name == "colWidth" ? Cols(t) : Rows(t);
                        // colWidth uses the range's columns and rowHeight its rows: colWidth on
                        // B2:D5 sets columns B to D. A fixed size also drops "fit", so it replaces
                        // auto-fitting.
                        int from = name == "colWidth" ? c1 : r1, to = name == "colWidth" ? c2 : r2;
                        for (int i = from; i <= to; i++) { var item = (JsonObject)list[i]!; item[name == "colWidth" ? "w" : "h"] = val; item.Remove("fit"); }
                        break;
                    }
                case "fit":
                    {
                        var (r1, c1, r2, c2) = RangeOf(op, g);
                        // Fit defaults to rows; only rows, cols or both are accepted.
                        string axis = (string?)op["axis"] ?? "rows";
                        if (axis is not ("rows" or "cols" or "both")) throw new CommandException("Fit rows, cols or both.");
                        // "on" turns fitting off only when it is an explicit false; a missing or
                        // non-boolean value turns it on.
                        bool on = op["on"] is not JsonValue fv || !fv.TryGetValue(out bool fit) || fit;
                        // This local Set, not the class's Set(t, g, op), is the one called by the
                        // two lines after it.
                        void Set(JsonArray list, int from, int to)
                        {
                            for (int i = from; i <= to; i++)
                            {
                                var item = (JsonObject)list[i]!;
                                if (on) item["fit"] = true; else item.Remove("fit");
                                foreach (var k in new[] { "min", "max" })
                                    if (op.ContainsKey(k))
                                    {
                                        // min and max change only when the edit names them: a
                                        // number above 0 and up to 1000 is stored, null removes
                                        // it, and anything else throws, {"max": 0} included.
                                        if (Json.Number(op[k]) is { } x && x > 0 && x <= 1000) item[k] = x;
                                        else if (op[k] is null) item.Remove(k);
                                        else throw new CommandException("A min or a max is more than 0 and up to 1000 mm.");
                                    }
                            }
                        }
                        if (axis is "rows" or "both") Set(Rows(t), r1, r2);
                        if (axis is "cols" or "both") Set(Cols(t), c1, c2);
                        break;
                    }
                case "header":
                    {
                        // Only the range's rows matter; its columns are ignored.
                        var (r1, _, r2, _) = RangeOf(op, g);
                        bool on = op["on"] is not JsonValue hv || !hv.TryGetValue(out bool head) || head;
                        for (int i = r1; i <= r2; i++)
                        {
                            var row = (JsonObject)Rows(t)[i]!;
                            if (on) row["header"] = true; else row.Remove("header");
                        }
                        break;
                    }
                case "link":
                    {
                        // A null "el" unlinks; an id is checked through exists when that is given.
                        string? el = Element(op["el"], exists);
                        string on = (string?)op["on"] ?? "cells";
                        // Linking the table needs no range, so this case returns before RangeOf
                        // would ask for one.
                        if (on == "table") { if (el is not null) t["el"] = el; else t.Remove("el"); break; }
                        var (r1, c1, r2, c2) = RangeOf(op, g);
                        if (on == "rows")
                        {
                            for (int i = r1; i <= r2; i++)
                            {
                                var row = (JsonObject)Rows(t)[i]!;
                                if (el is not null) row["el"] = el; else row.Remove("el");
                            }
                        }
                        else if (on == "cells")
                        {
                            // Cells link through their masters, so a merged cell gets a single
                            // link.
                            foreach (var (mr, mc) in Masters(g, (r1, c1, r2, c2)))
                            {
                                var o = Own(t, mr, mc);
                                if (el is not null) o["el"] = el; else o.Remove("el");
                                Tidy(t, mr, mc);
                            }
                        }
                        else throw new CommandException("Link cells, rows or the table.");
                        break;
                    }
                case "linkRows":
                    {
                        // From a row down: each row after takes the next element; the rows the block lacks are inserted.
                        var start = DraftingTables.Parse((string?)op["at"] ?? (string?)op["cell"]) ?? throw new CommandException("From which row? A cell of it, such as A2.");
                        // Only the row of the given cell is used.
                        int at = start.Item1;
                        if (at >= g.R) throw new CommandException($"Row {at + 1} is past the table.");
                        // Unlike link, a null in the list is refused: every entry must be an
                        // existing id.
                        var els = (op["els"] as JsonArray ?? throw new CommandException("Which elements? els: [ids].")).Select(x => Element(x, exists) ?? throw new CommandException("An element's id is missing.")).ToList();
                        if (els.Count == 0) throw new CommandException("Which elements? els: [ids].");
                        // Example: at is row index 1, row 2 is linked, row 3 is blank and row 4
                        // has text, so stop ends at 4 and the block is rows 1 to 3. The blank test
                        // reads g, which was taken before this edit inserted anything.
                        int stop = at + 1;
                        // The block runs on over linked rows and blank ones.
                        while (stop < g.R && ((Rows(t)[stop] is JsonObject ro && ro["el"] is not null) || Enumerable.Range(0, g.C).All(c => g.Cells[stop, c].Text.Length == 0))) stop++;
                        // With 5 elements in that example, extra is 1 + 5 − 4 = 2, so two rows are
                        // inserted at row 4, pushing the text row down.
                        int extra = at + els.Count - stop;
                        if (extra > 0) { Insert(t, g, true, stop, extra); shifts?.Add(new(true, stop, extra, true)); }
                        // Copying defaults to on; only an explicit false turns it off, and then
                        // the rows only get linked.
                        bool copy = op["copy"] is not JsonValue cv || !cv.TryGetValue(out bool cp) || cp;
                        // Fetched after any insertion, which happens below row at, so the first
                        // row's cells stay where they were.
                        var first = CellsOf(t, at);
                        // Row at + i gets the i-th element; the first row keeps its own text, and
                        // the others may take copies of its formulas.
                        for (int i = 0; i < els.Count; i++)
                        {
                            ((JsonObject)Rows(t)[at + i]!)["el"] = els[i];
                            if (!copy || i == 0) continue;
                            var target = CellsOf(t, at + i);
                            for (int x = 0; x < target.Count && x < first.Count; x++)
                            {
                                var o = target[x] as JsonObject;
                                // A cell is skipped when the first row's cell has no text or the
                                // target already has a "t": existing text is never overwritten.
                                if (first[x] is not JsonObject f || (string?)f["t"] is not { Length: > 0 } ft || o is not null && o.ContainsKey("t")) continue;
                                int down = i;
                                // Own-table references move down by i rows, while another table's
                                // references stay as written. With i = 2, {=A2*B2} becomes
                                // {=A4*B4}.
                                var written = MapRefs(ft, r => r.Table == null
                                    ? Write(null, (r.A.Row + down, r.A.Col), r.B is { } b ? (b.Row + down, b.Col) : null)
                                    : null);
                                // A cell that already exists keeps its own look and gets only the
                                // text.
                                if (o is not null) o["t"] = written;
                                else
                                {
                                    // A new cell takes the first row's look: only its spans and link are dropped.
                                    var c = (JsonObject)f.DeepClone();
                                    c.Remove("rs"); c.Remove("cs"); c.Remove("el"); c["t"] = written;
                                    target[x] = c;
                                }
                            }
                        }
                        break;
                    }
                case "parts":
                    {
                        // A long table breaks into parts: after a number of rows, or at a height.
                        if (op["off"] is JsonValue off && off.TryGetValue(out bool gone) && gone) { t.Remove("split"); break; }
                        var p = new JsonObject();
                        // A part holds 1 to 500 whole rows, or breaks at a height above 0 and up
                        // to 5000 mm; both limits may be set together.
                        if (op["rows"] is not null) p["rows"] = Json.Number(op["rows"]) is { } n && n >= 1 && n <= 500 && n == Math.Floor(n) ? (int)n : throw new CommandException("A part holds 1 row or more.");
                        if (op["height"] is not null) p["height"] = Json.Number(op["height"]) is { } h && h > 0 && h <= 5000 ? h : throw new CommandException("A part's height is more than 0 and up to 5000 mm.");
                        if (p.Count == 0) throw new CommandException("Break the table after how many rows (rows), or at what height (height, mm)?");
                        // The gap defaults to 10 mm, and the direction defaults to right; any
                        // value other than right or down throws.
                        p["gap"] = op["gap"] is null ? 10.0 : Json.Number(op["gap"]) is { } gap && gap >= 0 && gap <= 1000 ? gap : throw new CommandException("The gap between parts is 0 to 1000 mm.");
                        p["dir"] = (string?)op["dir"] == "down" ? "down" : (string?)op["dir"] is null or "right" ? "right" : throw new CommandException("The parts go right or down.");
                        // The split object is replaced whole: setting only a height drops a row
                        // count set earlier.
                        t["split"] = p;
                        break;
                    }
                case "load":
                    {
                        // A CSV text, or a file's bytes that Tables reads.
                        var data = Loaded(op);
                        // Loading starts at A1 unless "at" or "cell" names another cell.
                        var at = DraftingTables.Parse((string?)op["at"] ?? (string?)op["cell"] ?? "A1") ?? throw new CommandException("From which cell? Its address, such as A1.");
                        // How far the data reaches past the grid. Loading 4 rows, the widest 3
                        // cells long, at B2 (row 1, column 1) into a 3×2 table gives needR = 1 + 4
                        // − 3 = 2 and needC = 1 + 3 − 2 = 2.
                        int needR = at.Item1 + data.Count - g.R, needC = at.Item2 + (data.Count == 0 ? 0 : data.Max(x => x.Count)) - g.C;
                        if (at.Item1 + data.Count > 500 || at.Item2 + (data.Count == 0 ? 0 : data.Max(x => x.Count)) > 100)
                            throw new CommandException("A table has up to 500 rows and 100 columns.");
                        // Rows are appended at the end, so no span straddles the insertion point
                        // and no formula range lies below it.
                        if (needR > 0) { Insert(t, g, true, g.R, needR); shifts?.Add(new(true, g.R, needR, true)); }
                        // The grid is read again so the column insert also reaches the rows just
                        // added; Insert gives one new slot to each row that g counts.
                        if (needC > 0) { var g2 = DraftingTables.Read(t); Insert(t, g2, false, g2.C, needC); shifts?.Add(new(false, g2.C, needC, true)); }
                        // A third read gives the Covered flags for the grown grid.
                        var gw = DraftingTables.Read(t);
                        // Slots covered by a merge are skipped without error; an empty string
                        // clears a cell's text, and a short row writes only its own cells.
                        for (int r = 0; r < data.Count; r++) for (int c = 0; c < data[r].Count; c++)
                            if (!gw.Cells[at.Item1 + r, at.Item2 + c].Covered) Write(t, at.Item1 + r, at.Item2 + c, data[r][c]);
                        break;
                    }
                case "tableStyle":
                    {
                        if (op["style"] is not JsonObject keys) throw new CommandException($"A table's style is {{{string.Join(", ", TableStyleKeys)}}}.");
                        // Normal guarantees this object exists.
                        var style = (JsonObject)t["style"]!;
                        foreach (var (k, v) in keys)
                        {
                            if (!TableStyleKeys.Contains(k)) throw new CommandException($"„{k}” is not a table's style ({string.Join(", ", TableStyleKeys)}).");
                            var val = StyleValue(k, v);
                            // A null from StyleValue removes the key from the table style.
                            if (val is not null) style[k] = val; else style.Remove(k);
                        }
                        break;
                    }
                case "preset":
                    {
                        string which = (string?)op["preset"] ?? throw new CommandException($"Which preset? One of {string.Join(", ", DraftingTables.Presets)}, or a table style.");
                        // A document style of that name wins; only when none is found is the name
                        // treated as a built-in preset.
                        var ts = DraftingTables.StyleOf(styles, which);
                        if (ts is not null) DraftingTables.ApplyStyle(t, ts, false); else DraftingTables.ApplyPreset(t, which);
                        break;
                    }
                case "autoSum":
                    // This pass cannot compute sums, so the edit always throws here.
                    throw new CommandException("AutoSum reads the table's values: drafting.editTable works it out.");
                default:
                    throw new CommandException($"„{name}” is not an edit of a table ({string.Join(", ", Ops)}).");
            }
        }
        return t;
    }

    /// <summary>A CSV's text, or a file's bytes: the rows of cells to load, with trailing blanks dropped.</summary>
    static List<List<string>> Loaded(JsonObject op)
    {
        List<List<string>> data;
        // A non-empty "data" wins over "text"; an empty "data" string falls through to "text". A
        // leading byte-order mark is cut from the text.
        if ((string?)op["data"] is { Length: > 0 } b64)
        {
            byte[] bytes;
            // A bad base64 string becomes a CommandException rather than a FormatException.
            try { bytes = Convert.FromBase64String(b64); } catch (FormatException) { throw new CommandException("The file is not base64."); }
            data = Tables.Read(bytes);
        }
        else if ((string?)op["text"] is { } text) data = Tables.Csv(text.TrimStart('\uFEFF'));
        else throw new CommandException("What to load? A CSV text, or a file's data (base64).");
        // Trailing cells that are blank or only whitespace are cut from each row, then trailing
        // empty rows go; empty rows in the middle stay. Example: [["a","",""],[" "],[]] becomes
        // [["a"]].
        data = data.Select(r => { var x = r.ToList(); while (x.Count > 0 && x[^1].Trim().Length == 0) x.RemoveAt(x.Count - 1); return x; }).ToList();
        while (data.Count > 0 && data[^1].Count == 0) data.RemoveAt(data.Count - 1);
        // If nothing is left after trimming, the load fails rather than writing no cells.
        if (data.Count == 0) throw new CommandException("The file holds no cells.");
        return data;
    }

    /// <summary>An element's id that exists, or null to unlink.</summary>
    static string? Element(JsonNode? n, Func<string, bool>? exists)
    {
        // A null node means unlink; a present but blank or non-text id throws.
        if (n is null) return null;
        string id = ((string?)n)?.Trim() is { Length: > 0 } s ? s : throw new CommandException("An element's id, or null to unlink.");
        // Without an exists check, any non-blank id is accepted.
        if (exists is not null && !exists(id)) throw new CommandException("There is no such element.");
        return id;
    }

    /// <summary>The master of each distinct cell a range touches, in reading order.</summary>
    static List<(int, int)> Masters(DraftingTables.Grid g, (int r1, int c1, int r2, int c2) b)
    {
        // Each covered slot counts as its master, which may sit above or left of the range;
        // duplicates are dropped, keeping the order in which slots are first met.
        var list = new List<(int, int)>();
        for (int r = b.r1; r <= b.r2; r++)
            for (int c = b.c1; c <= b.c2; c++)
                if (!list.Contains(g.Master[r, c])) list.Add(g.Master[r, c]);
        return list;
    }

    static void Set(JsonObject t, DraftingTables.Grid g, JsonObject op)
    {
        // A cell is required even for a block paste, since the block starts from it.
        var at = DraftingTables.Parse((string?)op["cell"]) ?? throw new CommandException("Which cell? Its address, such as B2.");
        // „values” is a block: rows of cell texts, pasted from the cell given, as in a spreadsheet.
        if (op["values"] is JsonArray block)
        {
            // Each entry of values is a row, or a single value pasted as a one-cell row.
            for (int r = 0; r < block.Count; r++)
            {
                // The scalar is cloned because a node already in values cannot also be placed in
                // the new array.
                var row = block[r] as JsonArray ?? [block[r]?.DeepClone()];
                for (int c = 0; c < row.Count; c++)
                {
                    int rr = at.Item1 + r, cc = at.Item2 + c;
                    // A block that runs past the grid throws partway through, after earlier cells
                    // were written into the discarded copy.
                    if (rr >= g.R || cc >= g.C) throw new CommandException("The pasted cells reach past the table (" + DraftingTables.Address(g.R - 1, g.C - 1) + " is its last cell).");
                    // Covered slots are skipped. The value's text form is written, and a null
                    // entry clears the cell's text.
                    if (!g.Cells[rr, cc].Covered) Write(t, rr, cc, row[c]?.ToString());
                }
            }
            return;
        }
        // A single write into a covered slot throws and names the master cell to write in instead.
        if (at.Item1 >= g.R || at.Item2 >= g.C) throw new CommandException($"{DraftingTables.Address(at.Item1, at.Item2)} is outside the table.");
        if (g.Cells[at.Item1, at.Item2].Covered)
        {
            var (hr, hc) = g.Master[at.Item1, at.Item2];
            throw new CommandException($"{DraftingTables.Address(at.Item1, at.Item2)} is inside a merged cell: write in {DraftingTables.Address(hr, hc)}.");
        }
        Write(t, at.Item1, at.Item2, (string?)op["text"]);
    }

    static void Write(JsonObject t, int r, int c, string? text)
    {
        // Line endings become \n before the 10000-character check, so a CRLF counts as one
        // character.
        text = text?.Replace("\r\n", "\n");
        if (text is { Length: > 10000 })
            throw new CommandException("A cell holds at most 10000 characters.");
        var o = Own(t, r, c);
        // An empty or null text removes "t", and Tidy then drops the cell if nothing else is left.
        if (string.IsNullOrEmpty(text)) o.Remove("t"); else o["t"] = text;
        Tidy(t, r, c);
    }

    static void Borders(JsonObject t, DraftingTables.Grid g, JsonObject op)
    {
        var (r1, c1, r2, c2) = RangeOf(op, g);
        // "edges" defaults to all.
        string kind = (string?)op["edges"] ?? "all";
        if (!BorderKinds.Contains(kind)) throw new CommandException("Which lines? One of " + string.Join(", ", BorderKinds) + ".");
        // default gives null, which removes the cell's own line; none gives a zero-width black
        // line; any other kind builds the line from w (0.25 mm if absent) and c (black if absent).
        JsonObject? line = kind == "default" ? null
            : kind == "none" ? new() { ["w"] = 0, ["c"] = "#000000" }
            : SideValue(new JsonObject { ["w"] = op["w"]?.DeepClone() ?? (JsonNode)0.25, ["c"] = op["c"]?.DeepClone() });
        if (kind == "none") kind = "all";   // none writes a line of no width on every side
        foreach (var (mr, mc) in Masters(g, (r1, c1, r2, c2)))
        {
            var cell = g.Cells[mr, mc];
            // The far row and column of the master's span, which decide whether its sides lie on
            // the range's edge.
            int mr2 = mr + cell.RowSpan - 1, mc2 = mc + cell.ColSpan - 1;
            // outer and the single-side kinds pick sides on the range's border, and inner picks
            // the sides inside it. For example, inner on an unmerged A1:B2 gives A1 bottom and
            // right, and B2 top and left.
            var want = new Dictionary<string, bool>
            {
                ["top"] = kind == "all" || kind == "default" ? true : kind == "outer" || kind == "top" ? mr <= r1 : kind == "inner" ? mr > r1 : false,
                ["bottom"] = kind == "all" || kind == "default" ? true : kind == "outer" || kind == "bottom" ? mr2 >= r2 : kind == "inner" ? mr2 < r2 : false,
                ["left"] = kind == "all" || kind == "default" ? true : kind == "outer" || kind == "left" ? mc <= c1 : kind == "inner" ? mc > c1 : false,
                ["right"] = kind == "all" || kind == "default" ? true : kind == "outer" || kind == "right" ? mc2 >= c2 : kind == "inner" ? mc2 < c2 : false,
            };
            foreach (var side in Sides)
            {
                if (!want[side]) continue;
                var o = Own(t, mr, mc);
                // Each side gets its own clone, since one node cannot have two parents.
                if (line is null) o.Remove(side); else o[side] = line.DeepClone();
                Tidy(t, mr, mc);
                // The same edge drawn from the cell behind it is the same line: a grid's left edge is one line, not two.
                string behind = side == "top" ? "bottom" : side == "bottom" ? "top" : side == "left" ? "right" : "left";
                // The strip of slots on the other side of this edge, along the master's whole
                // span. A top edge of a cell spanning columns 1 to 2 at row 3 gives row 2, columns
                // 1 to 2.
                var (nr, nc, kr, kc) = side switch
                {
                    "top" => (mr - 1, mc, mr - 1, mc2),
                    "bottom" => (mr2 + 1, mc, mr2 + 1, mc2),
                    "left" => (mr, mc - 1, mr2, mc - 1),
                    _ => (mr, mc2 + 1, mr2, mc2 + 1),
                };
                for (int r = nr; r <= kr; r++)
                    for (int c = nc; c <= kc; c++)
                        if (r >= 0 && c >= 0 && r < g.R && c < g.C)
                        {
                            // Covered slots lead back to their master, which is where the facing
                            // line would be stored.
                            var (mr3, mc3) = g.Master[r, c];
                            if (CellsOf(t, mr3)[mc3] is JsonObject oo && oo.Remove(behind)) Tidy(t, mr3, mc3);
                        }
            }
        }
    }

    static void Merge(JsonObject t, DraftingTables.Grid g, (int r1, int c1, int r2, int c2) b)
    {
        // A single cell is refused; a range of two cells or more becomes one cell.
        if (b.r1 == b.r2 && b.c1 == b.c2) throw new CommandException("Merge two cells or more.");
        // Every merged cell touched must lie wholly inside the range. With B2:C3 merged, merging
        // A1:B2 throws, because B2's span reaches row 3.
        foreach (var (mr, mc) in Masters(g, b))
        {
            var cell = g.Cells[mr, mc];
            if (mr < b.r1 || mc < b.c1 || mr + cell.RowSpan - 1 > b.r2 || mc + cell.ColSpan - 1 > b.c2)
                throw new CommandException($"The range cuts through the merged cell {DraftingTables.Address(mr, mc)}: take it in whole, or split it first.");
        }
        // Every slot except the top-left is nulled, losing its text and style.
        for (int r = b.r1; r <= b.r2; r++) for (int c = b.c1; c <= b.c2; c++) if (r != b.r1 || c != b.c1) CellsOf(t, r)[c] = null;
        var o = Own(t, b.r1, b.c1);
        o["rs"] = b.r2 - b.r1 + 1;
        o["cs"] = b.c2 - b.c1 + 1;
        // A span of 1 is not stored, so a one-row merge keeps only "cs".
        if ((int)o["rs"]! == 1) o.Remove("rs");
        if ((int)o["cs"]! == 1) o.Remove("cs");
    }

    static void Insert(JsonObject t, DraftingTables.Grid g, bool rows, int at, int count)
    {
        int n = rows ? g.R : g.C;
        // at may equal the count, which appends lines after the last one.
        if (at > n) throw new CommandException($"Insert at 0 to {n}.");
        // count must be at least 1, and the result at most 500 rows or 100 columns.
        if (count < 1 || n + count > (rows ? 500 : 100)) throw new CommandException(rows ? "A table has up to 500 rows." : "A table has up to 100 columns.");
        // A span the new lines fall into grows across them.
        for (int r = 0; r < g.R; r++) for (int c = 0; c < g.C; c++)
        {
            var cell = g.Cells[r, c];
            if (cell.Covered || CellsOf(t, r)[c] is not JsonObject o) continue;
            int start = rows ? r : c, span = rows ? cell.RowSpan : cell.ColSpan;
            string key = rows ? "rs" : "cs";
            // Only a span that strictly straddles at grows. With rs 3 from row 2, inserting 2 rows
            // at 3 gives rs 5, while inserting at 2 moves the whole cell down instead.
            if (start < at && start + span > at) o[key] = span + count;
        }
        if (rows)
        {
            var model = (JsonObject)Rows(t)[Math.Max(0, Math.Min(at, g.R) - 1)]!;
            for (int i = 0; i < count; i++)
            {
                var row = new JsonObject { ["h"] = model["h"]?.DeepClone(), ["cells"] = new JsonArray(Enumerable.Range(0, g.C).Select(_ => (JsonNode?)null).ToArray()) };
                if (model["fit"] is JsonValue fit) row["fit"] = fit.DeepClone();
                Rows(t).Insert(at, row);
            }
        }
        else
        {
            var model = (JsonObject)Cols(t)[Math.Max(0, Math.Min(at, g.C) - 1)]!;
            // Each row listed in g gets a null slot, so t must hold exactly g's rows, which is why
            // load reads the grid again first.
            for (int i = 0; i < count; i++) { Cols(t).Insert(at, new JsonObject { ["w"] = model["w"]?.DeepClone() }); for (int r = 0; r < g.R; r++) CellsOf(t, r).Insert(at, null); }
        }
        // Formulas are shifted before Extend, so Extend sees the moved rows' texts with their
        // references already shifted.
        ShiftAll(t, rows, at, count, insert: true);
        // Extend runs only for rows and only when there is a row above the insertion point.
        if (rows && at > 0) Extend(t, at, count);
    }

    /// <summary>A range in a formula below the new rows that ends on the row just above them grows over them, so a sum under a column takes in the rows added to it.</summary>
    static void Extend(JsonObject t, int at, int count)
    {
        var rows = Rows(t);
        // Only rows below the inserted block are scanned.
        for (int r = at + count; r < rows.Count; r++)
        {
            var cells = (rows[r] as JsonObject)?["cells"] as JsonArray ?? [];
            foreach (var n in cells)
            {
                if (n is not JsonObject o || (string?)o["t"] is not { } text || !text.Contains("{=", StringComparison.Ordinal)) continue;
                // Only own-table ranges whose lower end is the row just above the insertion grow.
                // Inserting 2 rows at 3 turns a SUM over A1:A3 into one over A1:A5; single-cell
                // references are left alone.
                string now = MapRefs(text, x => x.Table is null && x.B is { } b && Math.Max(x.A.Row, b.Row) == at - 1
                    ? Write(null, (Math.Min(x.A.Row, b.Row), Math.Min(x.A.Col, b.Col)), (at - 1 + count, Math.Max(x.A.Col, b.Col)))
                    : null);
                if (now != text) o["t"] = now;
            }
        }
    }

    static void Delete(JsonObject t, DraftingTables.Grid g, bool rows, int at, int count)
    {
        int n = rows ? g.R : g.C;
        // The deleted block must lie inside the grid and hold at least one line, and at least one
        // line must remain.
        if (count < 1 || at + count > n) throw new CommandException(rows ? $"The table has rows 1 to {n}." : $"The table has columns A to {DraftingTables.ColName(n - 1)}.");
        if (count >= n) throw new CommandException(rows ? "A table keeps one row at least." : "A table keeps one column at least.");
        int end = at + count;
        // A span the deleted lines cut shortens; one that starts among them moves what is left of it to the first line after.
        for (int r = 0; r < g.R; r++) for (int c = 0; c < g.C; c++)
        {
            var cell = g.Cells[r, c];
            if (cell.Covered || CellsOf(t, r)[c] is not JsonObject o) continue;
            int start = rows ? r : c, span = rows ? cell.RowSpan : cell.ColSpan;
            string key = rows ? "rs" : "cs";
            // Single spans and spans that do not overlap the deleted block need no change.
            if (span == 1 || start + span <= at || start >= end) continue;
            // cut is how many lines of the span are deleted. For a master at row 0 with rs 3,
            // deleting row 1 gives cut 1 and rs 2.
            int cut = Math.Min(start + span, end) - Math.Max(start, at);
            // When the master itself goes, a copy with the remaining span, text and style
            // included, moves to the first slot after the block. With rows 2 to 5 merged and rows
            // 1 to 3 deleted, a copy with rs 2 lands in row 4.
            if (start >= at)
            {
                int left = start + span - end;
                if (left <= 0) continue;
                var stub = (JsonObject)o.DeepClone();
                stub[key] = left;
                if (rows) CellsOf(t, end)[c] = stub; else CellsOf(t, r)[end] = stub;
            }
            else o[key] = span - cut;
        }
        // The lines are removed at the same index count times; the loop after this turns the spans
        // left at 1 back into plain cells.
        if (rows) for (int i = 0; i < count; i++) Rows(t).RemoveAt(at);
        else for (int i = 0; i < count; i++)
        {
            Cols(t).RemoveAt(at);
            foreach (var row in Rows(t)) ((JsonArray)((JsonObject)row!)["cells"]!).RemoveAt(at);
        }
        // A span of one line or less is no span.
        foreach (var row in Rows(t)) foreach (var cell in (JsonArray)((JsonObject)row!)["cells"]!)
                if (cell is JsonObject o) foreach (var key in new[] { "rs", "cs" }) if (Json.Number(o[key]) is { } x && x <= 1) o.Remove(key);
        // Formulas are rewritten after the grid itself has changed, and deleted references become
        // Gone.
        ShiftAll(t, rows, at, count, insert: false);
    }

    /// <summary>Every formula that reads a cell of the table follows the cell when lines move.</summary>
    static void ShiftAll(JsonObject t, bool rows, int at, int count, bool insert)
    {
        MapCells(t, text => ShiftRefs(text, rows, at, count, insert));
    }

    /// <summary>Maps through f every cell's text that holds a brace. True if anything changed.</summary>
    public static bool MapCells(JsonObject t, Func<string, string> f)
    {
        // Only texts holding a brace are passed to f. Missing rows or cells arrays are read as
        // empty, and the result says whether any text changed.
        bool any = false;
        foreach (var row in t["rows"] as JsonArray ?? [])
            foreach (var cell in (row as JsonObject)?["cells"] as JsonArray ?? [])
                if (cell is JsonObject o && (string?)o["t"] is { } s && s.Contains('{')) { var n = f(s); if (n != s) { o["t"] = n; any = true; } }
        return any;
    }

    /// <summary>
    /// With at 2 and count 3 deleted, index 1 stays 1, 3 becomes null (deleted), and 5 becomes 2;
    /// on insert, any index at or after at moves up by count.
    /// </summary>
    static int? Moved(int i, int at, int count, bool insert)
        => insert ? (i >= at ? i + count : i) : i >= at ? (i < at + count ? null : i - count) : i;

    /// <summary>A cell's address as a formula writes it (table-qualified when it is another table's).</summary>
    public static string Write(string? table, (int Row, int Col) a, (int Row, int Col)? b)
    {
        // A qualified reference is prefixed with "table.", then the table's name and a dot.
        string qual = table is null ? "" : "table." + table + ".";
        if (b is not { } second) return qual + DraftingTables.Address(a.Row, a.Col);
        // The corners are reordered so the top-left cell comes first, whichever way round the
        // range was given.
        int r1 = Math.Min(a.Row, second.Row), c1 = Math.Min(a.Col, second.Col), r2 = Math.Max(a.Row, second.Row), c2 = Math.Max(a.Col, second.Col);
        return qual + DraftingTables.Address(r1, c1) + ":" + DraftingTables.Address(r2, c2);
    }

    /// <summary>One reference after lines are inserted or deleted: Gone when all its cells went with them.</summary>
    public static string Shift(Ref r, bool rows, int at, int count, bool insert)
    {
        // A reference is one cell or a block of them (the sum a column heads): a line inside the block grows it from its own side.
        var a = r.A;
        if (r.B is not { } b)
        {
            // A single cell moves along the edited axis; if its line was deleted, the reference
            // becomes Gone.
            int? m = Moved(rows ? r.A.Row : r.A.Col, at, count, insert);
            if (m is not { } moved) return Gone;
            return Write(r.Table, rows ? (moved, r.A.Col) : (r.A.Row, moved), null);
        }
        int r1 = Math.Min(a.Row, b.Row), r2 = Math.Max(a.Row, b.Row), c1 = Math.Min(a.Col, b.Col), c2 = Math.Max(a.Col, b.Col);
        int p1, p2;
        if (insert)
        {
            // On insert, each end moves only if it is at or after at, so lines inserted inside a
            // block grow it. Rows 1 to 4 with 2 rows inserted at 3 become rows 1 to 6.
            p1 = (rows ? r1 : c1) >= at ? (rows ? r1 : c1) + count : (rows ? r1 : c1);
            p2 = ((rows ? r2 : c2) >= at ? (rows ? r2 : c2) + count : (rows ? r2 : c2));
        }
        else
        {
            // On delete, a start inside the deleted block moves to at, and an end inside it moves
            // to at − 1. Rows 1 to 4 with rows 3 to 5 deleted become rows 1 to 2.
            int short1 = rows ? r1 : c1, short2 = rows ? r2 : c2;
            p1 = short1 < at ? short1 : short1 >= at + count ? short1 - count : at;
            p2 = short2 < at ? short2 : short2 >= at + count ? short2 - count : at - 1;
        }
        // If every line of the block was deleted, the ends cross: rows 3 to 4 with rows 2 to 5
        // deleted give p1 2 and p2 1, so the reference is Gone.
        if (p2 < p1) return Gone;
        // Only the edited axis changes; the other axis keeps the block's ordered bounds.
        return rows ? Write(r.Table, (p1, c1), (p2, c2)) : Write(r.Table, (r1, p1), (r2, p2));
    }

    /// <summary>A text's references to its own table, shifted; another table's are left as they are.</summary>
    public static string ShiftRefs(string text, bool rows, int at, int count, bool insert)
        => MapRefs(text, r => r.Table is null ? Shift(r, rows, at, count, insert) : null);

    /// <summary>Maps every cell reference in a text: those in the body of a live value {=…}, and a lone cell in braces such as {A1}. A null from the map keeps the reference as written.</summary>
    public static string MapRefs(string text, Func<Ref, string?> map)
    {
        var b = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            // Text outside braces is copied as it is.
            if (text[i] != '{') { b.Append(text[i]); continue; }
            // A live value's body: its references are mapped where they stand.
            if (i + 1 < text.Length && text[i + 1] == '=')
            {
                // With no matching close, the rest of the text is copied unchanged and mapping
                // stops.
                int end = LiveText.CloseOf(text, i + 2);
                if (end < 0) { b.Append(text, i, text.Length - i); break; }
                b.Append(text, i, i + 2 - i);
                // The body is mapped, and the braces are written back around it.
                b.Append(MapBody(text[(i + 2)..end], map));
                b.Append('}');
                i = end;
                continue;
            }
            // A plain brace counts only when a '}' follows with no other '{' before it; otherwise
            // the '{' is copied and scanning goes on, so nested or unclosed braces pass through.
            int close = text.IndexOf('}', i + 1);
            int open = close < 0 ? -1 : text.IndexOf('{', i + 1, close - i - 1);
            if (close < 0 || open >= 0) { b.Append(text, i, i + 1 - i); continue; }
            var inner = text[(i + 1)..close];
            b.Append(text, i, i + 1 - i);
            // The inner text is trimmed for parsing; a reference the map keeps (null) is written
            // back with its original spacing.
            var s = inner.Trim();
            var p = TableScope.Split(s);
            // The map is called only when TableScope.Split gives a pair whose cell parses.
            var cell = p is { } split && DraftingTables.Parse(split.cell) is { } pos ? map(new(split.table, pos, null)) : null;
            b.Append(cell ?? inner);
            b.Append('}');
            i = close;
        }
        return b.ToString();
    }

    /// <summary>A formula's running text: cells mapped, a table-qualified one with its table; quoted text and function names kept as written.</summary>
    static string MapBody(string s, Func<Ref, string?> map)
    {
        // A dot and an underscore count as word characters, so a qualified name is read as one
        // word.
        static bool WordChar(char ch) => char.IsLetterOrDigit(ch) || ch is '.' or '_';   // a table's name is one name: table_1.A1
        int WordEnd(int k) { while (k < s.Length && WordChar(s[k])) k++; return k; }
        int Space(int k) { while (k < s.Length && char.IsWhiteSpace(s[k])) k++; return k; }
        var b = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length;)
        {
            char ch = s[i];
            // Straight quotes close on the same character, while „ and “ close on ”. An unclosed
            // quote copies the rest of the body.
            if (ch is '"' or '\'' or '“' or '„')
            {
                char close = ch is '“' or '„' ? '”' : ch;
                int q = s.IndexOf(close, i + 1);
                q = q < 0 ? s.Length : q + 1;
                b.Append(s, i, q - i);
                i = q;
            }
            else if (!char.IsLetter(ch) && ch != '_' || (i > 0 && WordChar(s[i - 1])))
            {
                // A character that cannot start a word, or one that follows a word character, is
                // copied alone, so in 2A1 the A1 is not read as a cell.
                b.Append(ch);
                i++;
            }
            else
            {
                int e = WordEnd(i);
                string name = s[i..e];
                int at = Space(e);
                string? scope = null;
                (int, int)? found = null;
                // A word followed (after any spaces) by '(' is a function name and stays as
                // written.
                if (at >= s.Length || s[at] != '(')
                {
                    // A dotted word is a cell only through TableScope.Split; a plain word must
                    // also parse as a cell.
                    if (TableScope.Split(name) is { } db2 && DraftingTables.Parse(db2.cell) is { } dm) { scope = db2.table; found = dm; }
                    else if (!name.Contains('.') && DraftingTables.Parse(name) is { } p) found = p;   // A1; a dotted name is not a cell of this table
                }
                if (found is not { } first)
                {
                    b.Append(name);
                    i = e;
                    continue;
                }
                // A range's end is a plain cell, or a cell of the same table: Sales.A1:A3 and Sales.A1:Sales.A3 read alike.
                (int, int)? b2 = null;
                int to = e;
                // Without a usable end after ':', the reference stays a single cell, and the colon
                // is copied by the loop as plain text.
                if (at < s.Length && s[at] == ':')
                {
                    int end = Space(at + 1);
                    if (end < s.Length && WordEnd(end) is { } ee && ee > end)
                    {
                        string pos = s[end..ee];
                        // The end is a plain cell, or a cell of the same table compared
                        // case-insensitively; an end in another table is not taken.
                        if (!pos.Contains('.') && DraftingTables.Parse(pos) is { } p2) { to = ee; b2 = p2; }
                        else if (scope != null && TableScope.Split(pos) is { } sc && string.Equals(sc.table, scope, StringComparison.OrdinalIgnoreCase) && DraftingTables.Parse(sc.cell) is { } p3) { to = ee; b2 = p3; }
                    }
                }
                // When the map keeps a reference, its original slice is written back, spaces
                // around ':' included.
                b.Append(map(new(scope, first, b2)) ?? s[i..to]);
                i = to;
            }
        }
        return b.ToString();
    }
}
