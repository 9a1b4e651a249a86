using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Platform;
using static Zensaren.Platform.DraftingTables;

namespace Zensaren.Drafting;

/// <summary>Totals a row, a column, or a block of a table by writing SUM, AVERAGE, COUNT, MIN or MAX formulas into it.</summary>
public static class TableAutoSum
{
    /// <summary>The functions an autoSum may use.</summary>
    public static readonly string[] Functions = { "sum", "average", "count", "min", "max" };

    /// <summary>
    /// Out-of-table positions count as non-numeric, which lets the scans walk off an edge and stop
    /// there. Headers, covered cells and blank text never count.
    /// </summary>
    static bool Numeric(Grid g, Values v, int r, int c) =>
        r >= 0 && c >= 0 && r < g.R && c < g.C && !g.Rows[r].Header && !g.Cells[r, c].Covered &&
        g.Cells[r, c].Text.Trim().Length > 0 && v.Value(r, c).Number != null;

    static string Formula(string fn, int r0, int c0, int r1, int c1) =>
        "{= " + fn + "(" + TableEdits.Write(null, (r0, c0), (r1, c1)) + ")}";

    static JsonObject Set(int r, int c, string text) =>
        new() { ["op"] = "set", ["cell"] = Address(r, c), ["text"] = text };

    /// <summary>The operations one autoSum needs, read off the table as it stands. A blank cell takes the total of the numbers right above it, or else of those right left of it; a range or a numeric cell totals each numeric column in it into the first free row below, and the table grows a row when none is free.</summary>
    public static List<JsonObject> Ops(Grid g, Values v, JsonObject op)
    {
        var fn = ((string?)op["fn"] ?? "sum").ToLowerInvariant();
        if (!Functions.Contains(fn))
            throw new CommandException("AutoSum takes " + string.Join(", ", Functions) + ".");
        var r = ParseRange((string?)op["range"] ?? (string?)op["cell"]) is var (pr0, pc0, pr1, pc1) ? (r0: pr0, c0: pc0, r1: pr1, c1: pc1) : throw new CommandException("Which cells? A range, such as B5 or B2:D9.");
        if (r.r0 >= g.R || r.c0 >= g.C) throw new CommandException("The cells are past the table.");
        // The far corner is clamped to the table, so a range that runs past the edge still totals
        // what it covers.
        var r1 = Math.Min(r.r1, g.R - 1); var c1 = Math.Min(r.c1, g.C - 1);
        var (sr, sc) = g.Master[r.r0, r.c0];
        int er = sr, ec = sc;
        // A range counts as one cell when it lies inside the merged block whose master is its
        // first cell, so selecting a whole merge behaves like clicking it.
        bool one = (r.r0 == r1 && r.c0 == c1) || g.Cells[sr, sc].RowSpan - 1 + sr >= r1 && g.Cells[sr, sc].ColSpan - 1 + sc >= c1;
        if (one && g.Cells[sr, sc].Text.Trim().Length == 0)
        {
            int top2 = sr;
            while (Numeric(g, v, top2 - 1, sc)) top2--;                            // the column above
            // The run above takes precedence, and the row to the left is tried only when no number
            // sits directly above.
            if (top2 < sr) return new() { Set(sr, sc, Formula(fn, top2, sc, sr - 1, sc)) };
            int left = sc;
            while (Numeric(g, v, sr, left - 1)) left--;                            // or the row it is a cell of
            if (left < sc) return new() { Set(sr, sc, Formula(fn, sr, left, sr, sc - 1)) };
            throw new CommandException("No numbers right above " + Address(sr, sc) + " or left of it to take the " + fn + " of.");
        }
        var (top0, left0, bottom0, right0) = (r.r0, r.c0, r1, c1);
        if (one)
        {
            // A single numeric cell (or a merged block one cell spans) totals the run of
            // numbers in its column, above and below it.
            if (!Numeric(g, v, sr, sc))
                throw new CommandException(Address(sr, sc) + " reads no number to take the " + fn + " of.");
            (top0, left0, bottom0, right0) = (sr, sc, er, ec);
            while (Numeric(g, v, top0 - 1, sc)) top0--;
            while (Numeric(g, v, bottom0 + 1, sc)) bottom0++;
        }
        // The columns that hold a number, each totalled from its first numeric row to its last.
        var cols = new List<(int c, int rr0, int rr1)>();
        for (int c = left0; c <= right0; c++)
        {
            // Each column spans from its own first numeric row to its last, so blanks or text at
            // the ends are left out, while gaps in between stay inside the range.
            var good = Enumerable.Range(top0, bottom0 - top0 + 1).Where(r => Numeric(g, v, r, c)).ToList();
            if (good.Count > 0) cols.Add((c, good[0], good[^1]));
        }
        if (cols.Count == 0) throw new CommandException("No numbers in " + TableEdits.Write(null, (top0, left0), (bottom0, right0)) + " to take the " + fn + " of.");
        // One row for them all: the first below the range that is free in every such column;
        // the table grows one when none is.
        var edits = new List<JsonObject>();
        int total = bottom0 + 1;
        while (total < g.R && cols.Any(x => g.Cells[total, x.c].Covered || g.Cells[total, x.c].Text.Trim().Length > 0)) total++;
        // No free row is left below, so one row is appended at the end, and the sets that follow
        // write into that new row.
        if (total >= g.R) edits.Add(new() { ["op"] = "insertRows", ["at"] = g.R, ["count"] = 1 });
        foreach (var (c, first, last) in cols)
            edits.Add(Set(total, c, Formula(fn, first, c, last, c)));
        return edits;
    }

    /// <summary>The autoSum operations of a batch, each resolved against the table as the batch has left it by then; the other operations pass through unchanged.</summary>
    public static JsonArray Expand(JsonObject table, JsonArray ops, IReadOnlyList<TableStyleDef> styles, Func<string, bool> exists,
        Func<JsonObject, (Grid grid, Values values)> read)
    {
        // A batch with no autoSum is returned as the same array, not a copy.
        if (!ops.OfType<JsonObject>().Any(o => (string?)o["op"] == "autoSum")) return ops;
        var resolved = new JsonArray();
        foreach (var node in ops)
            if (node is JsonObject o && (string?)o["op"] == "autoSum")
            {
                // Each autoSum reads the table with every earlier operation applied, so a total
                // row inserted by one autoSum is there for the next. The operations resolved so
                // far are cloned first, because a node cannot belong to two arrays.
                var (grid, values) = read(TableEdits.Apply(table, (JsonArray)resolved.DeepClone(), styles, exists));
                foreach (var extra in Ops(grid, values, o)) resolved.Add(extra);
            }
            else resolved.Add(node?.DeepClone());
        return resolved;
    }
}
