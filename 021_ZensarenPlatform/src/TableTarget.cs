using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Platform;

// Zensaren-core: tables — the table service layer. A command that operates on a
// TABLE instead of on a model selection says so here: a named sheet with
// columns + a step over rows. The UI then builds the dialog — grid, Compute,
// apply-reports — and the CLI builds help from the same metadata, with no
// per-command wizard coding in either place.

/// <summary>One table a command operates on. <c>Steps</c> computes a row into
/// ordered summaries; returning more than one step is the chained case (Python:
/// apply_to_many_wall_groups) — the first is what use_message says, the rest
/// ride along as further applies for the last computed row.</summary>
public sealed record TableTarget(string Id, string Label, string Module,
    IReadOnlyList<TableColumn> Columns,
    Func<IQueryContext, TableRow, IReadOnlyList<TableStep>> Steps,
    bool Open = false, string? Description = null,
    IReadOnlyList<string[]>? Example = null)
{
    /// <summary>For a column, the module and command of the connecting
    /// wizard that can be opened from it. Set by an initializer rather than
    /// the positional list, so TableTarget stays the declarative record it
    /// has always been.</summary>
    public Func<IQueryContext, string, (string Module, string Command)>?
        OpenColumn { get; init; }
}

/// <summary>One row of a table, as a step sees it: its cells, its already
/// shared values, and whatever a wizard connected. Read-once-written-once:
/// shared is filled by the step in column order.</summary>
public sealed class TableRow
{
    private readonly IReadOnlyDictionary<string, string> cells;
    private readonly IReadOnlyDictionary<string, string> units;
    public TableRow(int number, IReadOnlyDictionary<string, string> cells,
        IReadOnlyDictionary<string, string> units,
        IReadOnlyList<(string Column, string Command)> open,
        Dictionary<string, object?>? shared = null)
    { this.cells = cells; this.units = units; Number = number;
      // Without a shared dictionary each row gets its own new one. Rows share values only when the
      // caller passes the same instance.
      Shared = shared ?? []; OpenCells = open; }
    public int Number { get; }
    /// <summary>What earlier steps (this row) and earlier waves (the batch) put
    /// in: external trigger ids, the new walls' ids. A step reads what it needs
    /// and fills what it makes — columns stay independent; Shared is the wire.</summary>
    public Dictionary<string, object?> Shared { get; }
    /// <summary>Cells the user connected a command to: column → command.</summary>
    public IReadOnlyList<(string Column, string Command)> OpenCells { get; }

    /// <summary>
    /// Whitespace-only cells count as empty, both here and in Text.
    /// </summary>
    public bool Has(string key) => cells.TryGetValue(key, out var v) && v.Trim().Length > 0;
    public string? Text(string key) => cells.TryGetValue(key, out var v) && v.Trim().Length > 0 ? v.Trim() : null;
    /// <summary>
    /// Need throws with the label, so the message names the column rather than the key.
    /// </summary>
    public string Need(string key, string label) => Text(key)
        ?? throw new CommandException($"{label} is empty.");

    /// <summary>The UNIT written in this cell, if any — the single place that
    /// answers "what unit did the builder put here". Each caller keeps its
    /// own default: <see cref="Num"/> keeps a built-in kind default,
    /// Structural's BeamRows keeps the step's profile-family unit.</summary>
    public string? Unit(string key) => units.TryGetValue(key, out var u) ? u : null;

    /// <summary>The cell as a double, in the kind's base unit. <c>kind:
    /// "length"/"force"/"lineLoad"/…</c> converts <i>through whichever unit
    /// the cell actually wrote</i> (the unit segment), falling back to the
    /// kind's base when no unit was written. No declared kind = no conversion.</summary>
    public double? Num(string key, string? kind = null)
    {
        var s = Text(key);
        if (s is null) return null;
        // An empty cell returns null, but text that does not split into a number throws. A typo is
        // reported rather than read as missing.
        if (TableUnits.Split(s) is not (var v, var du))
            throw new CommandException($"„{s}” is not a number.");
        // A unit written in the cell wins over the unit stored for the column. The stored unit is
        // used only when the cell itself has none.
        var unit = du ?? Unit(key);
        // A bare number with no kind returns as typed. With a unit but no kind, Factor takes the
        // first kind that knows the unit. Example: "100 kip" with kind "force" gives 100 ×
        // 4.4482216 = 444.82216 kN.
        return kind == null && unit == null ? v : v * TableUnits.Factor(kind, unit);
    }
}

/// <summary>The unit vocabulary a table cell may carry — one grammar, kind-aware.
/// <para>Self-describing cell: a unit segment MAY follow any number ("100 kip",
/// "30 kN/m", "5 kPa"). A step names the KIND it expects (length / force /
/// lineLoad / areaLoad); a bare number is in that kind's base unit (m / kN /
/// kN·m⁻¹ / kN·m⁻²), an unrecognised segment (none, or e.g. "mm") keeps the
/// base factor. So imperial input works wherever the builder declares
/// <c>kind:"force"</c> — no per-command unit maps, no per-step wiring.</para></summary>
public static class TableUnits
{
    public sealed record Unit(string Name, double Factor, string[] Spellings);

    /// <summary>
    /// Each kind lists its base unit first with factor 1.0, and Of relies on this to put the
    /// default unit first. Spellings are kept already normalised, in lowercase with no spaces, so
    /// they compare directly against Norm output.
    /// </summary>
    private static readonly Dictionary<string, Unit[]> Kinds = new()
    {
        ["length"] =
        [
            new("m", 1.0, ["m", "metri", "meter", "metres", "meters"]),
            new("cm", 0.01, ["cm"]), new("mm", 0.001, ["mm"]),
            new("ft", 0.3048, ["ft", "feet"]), new("in", 0.0254, ["in", "inch"]),
        ],
        ["force"] =
        [
            new("kN", 1.0, ["kn"]), new("N", 0.001, ["n"]), new("daN", 0.01, ["dan"]),
            new("kgf", 0.00980665, ["kgf", "kg"]), new("tf", 9.80665, ["tf", "t"]),
            new("kip", 4.4482216, ["kip", "kips"]),
        ],
        ["lineLoad"] =
        [
            new("kN/m", 1.0, ["kn/m", "knm-1"]), new("N/m", 0.001, ["n/m"]),
            new("daN/m", 0.01, ["dan/m"]),
            new("kgf/m", 0.00980665, ["kgf/m", "kg/m"]), new("tf/m", 9.80665, ["tf/m", "t/m"]),
            new("plf", 0.0145939, ["plf", "lb/ft"]), new("klf", 14.5939, ["klf", "kip/ft"]),
        ],
        ["areaLoad"] =
        [
            new("kN/m²", 1.0, ["kn/m2", "kn/m²", "kpa"]), new("N/m²", 0.001, ["n/m2", "n/m²", "pa"]),
            new("daN/m²", 0.01, ["dan/m2", "dan/m²"]),
            new("kgf/m²", 0.00980665, ["kgf/m2", "kgf/m²", "kg/m2", "kg/m²"]),
            new("tf/m²", 9.80665, ["tf/m2", "t/m2", "tf/m²"]),
            new("psf", 0.04788026, ["psf", "lb/ft2"]), new("ksf", 47.88026, ["ksf"]),
        ],
    };

    /// <summary>The units a column of this kind offers in its header,
    /// first is the base — also the default for a bare cell; the list is
    /// what the selector and the heading decoration SHOW. The kinds nest:
    /// a <c>load</c> column offers all three (KN, KN/m', KN/m^2) and the
    /// value's own unit decides what it converts to; nothing else decides
    /// anything. An unknown kind offers none.</summary>
    public static IReadOnlyList<Unit> Of(string kind)
        => kind == "load"
            ? [.. Kinds["force"], .. Kinds["lineLoad"], .. Kinds["areaLoad"]]
            : Kinds.TryGetValue(kind, out var u) ? u : [];

    /// <summary>The factor to the kind's base unit. No kind or an
    /// unrecognised unit keeps the cell as typed.</summary>
    public static double Factor(string? kind, string? unit)
    {
        // Without a unit the value is already in base units, whatever the kind.
        if (unit == null) return 1.0;
        var u = Norm(unit);
        // With a kind, only that kind's table is searched. A kind that is not a key here,
        // including "load", matches nothing and falls through to factor 1.0.
        foreach (var (k, arr) in Kinds)
            if (kind != null && k != kind) continue;
            else if (arr.FirstOrDefault(x => Norm(x.Name) == u
                || x.Spellings.Contains(u)) is { } hit) return hit.Factor;
        // Unrecognised units keep factor 1.0, so "mm" in a force cell converts as if it were kN.
        return 1.0;
    }

    /// <summary>The kind of a unit written in a cell or its header
    /// decoration — ignoring case, spaces and the superscript/middot
    /// forms. <c>null</c> when nothing is recognised.</summary>
    public static (string Kind, Unit Unit)? Find(string text)
    {
        var u = Norm(text);
        // Kinds are searched in insertion order and the first match wins. "kN" therefore always
        // reports force, even though "load" columns share the vocabulary.
        foreach (var (kind, arr) in Kinds)
            if (arr.FirstOrDefault(x => Norm(x.Name) == u || x.Spellings.Contains(u)) is { } hit)
                return (kind, hit);
        return null;
    }

    /// <summary>
    /// Case, spaces, "^2" and "²" collapse to one form, and the middot is removed. Example: "KN/m²"
    /// becomes "kn/m2", and "kN·m" becomes "knm".
    /// </summary>
    private static string Norm(string s) => s.Trim().ToLowerInvariant()
        .Replace(" ", "").Replace("^2", "2").Replace("²", "2").Replace("·", "");

    /// <summary>The unit decorated onto a column header — the first bracketed
    /// or the last-word unit of the kind the column offers ("Load [kN/m²]",
    /// "Load (KN/m)", "Length m", "P kip"); the decoration any unit-carrying
    /// step writes so the grid actually shows it. <c>null</c> when the
    /// heading has no unit of that kind.</summary>
    public static string? FromHeading(string heading, string kind)
    {
        var arr = Of(kind);
        if (arr.Count == 0) return null;
        var parts = new List<string>();
        // Only the first bracket pair is read. The closing bracket is searched for after the
        // opening one, so "Load ]x[" yields no bracketed part.
        var open = heading.IndexOfAny(['(', '[']);
        if (open >= 0)
        {
            var close = heading.IndexOfAny([')', ']'], open);
            if (close > open) parts.Add(heading[(open + 1)..close]);
        }
        var words = heading.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A one-word heading is never read as a unit, so a column titled just "m" stays a label.
        if (words.Length > 1) parts.Add(words[^1]);
        // The bracketed part is tried before the last word. "Load [kN] kip" reads kN.
        foreach (var part in parts)
        {
            var p = Norm(part);
            if (arr.FirstOrDefault(x => Norm(x.Name) == p || x.Spellings.Contains(p)) is { } hit)
                return hit.Name;
        }
        return null;
    }


    /// <summary>A cell's number and, when a unit segment follows it,
    /// that segment — the multi-token grammar ("100 kip") in one place.</summary>
    public static (double Number, string? Unit)? Split(string text)
    {
        // The number may carry a sign, including U+2212, as well as grouping spaces, NBSP, narrow
        // NBSP and apostrophes, and it must end in a digit. The unit must start with a non-digit
        // and non-space character. Example: "1 250,5 kN/m" gives "1 250,5" and "kN/m".
        var m = System.Text.RegularExpressions.Regex.Match(text.Trim(),
            @"^([-+−]?[\d.,' \u00a0\u202f]*\d(?:[eE][-+]?\d+)?)\s*([^\d\s].*)?$");
        // A match whose number does not parse returns null, the same as no match.
        if (!m.Success || Parse(m.Groups[1].Value) is not { } v) return null;
        var u = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null;
        // A unit segment that trims to nothing counts as no unit.
        return (v, u is { Length: > 0 } ? u : null);
    }

    /// <summary>A bare number: digits, optional one decimal mark (. or ,) and
    /// grouping NBSP/'/space — what an engineering cell can hold.</summary>
    // Table cells are never dates and never years — a year does not live in a
    // load's cell — so nothing here ever resolves against the calendar.
    public static double? Parse(string text) => Zensaren.Model.Numbers.Parse(text, Zensaren.Model.NumberMode.Grouped);
}
