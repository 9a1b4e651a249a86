using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>Reader and serializer for the legacy Autodesk ASCII <c>.pat</c> interchange
/// format. The reader preserves all line families of multi-family hatches
/// and honours the <c>;%TYPE</c> and <c>;%UNITS</c> extensions.</summary>
public static class Pat
{
    /// <summary>Parses <c>.pat</c> text. The right half of the result carries
    /// line-numbered defective-pattern diagnostics (error-tolerant import):
    /// each bad line is skipped and import continues.</summary>
    public static (List<HatchPattern> Patterns, List<string> Defects) Parse(string text)
    {
        var patterns = new List<HatchPattern>();
        var defects = new List<string>();
        (string Name, string Description, List<HatchLineFamily> Families, HatchUnits Units)? current = null;
        // A `;%ZENSAREN-TILE=` extension opens a repeat unit; the `;%ZENSAREN-LINE=` and
        // `;%ZENSAREN-ARC=` extensions accumulate its internal linework.
        // Each normalized to millimetres by the open section's `;%UNITS`.
        (double Width, double Height, List<TileLine> Lines, List<TileArc> Arcs, bool Whole)? tile = null;
        // A ';%TYPE' that comes before any header is held here and applied to the next '*' header,
        // then cleared.
        HatchUnits? pendingUnits = null; // ';%TYPE=' set before any '*' header
        // Only ';%UNITS' changes this, and it stays in force across later headers. For example,
        // INCH makes a dash of 0.5 become 12.7 mm.
        double unit = 1; // drawing units -> millimetres; current section's ';%UNITS'
        void Flush()
        {
            if (current is { } c)
                patterns.Add(new HatchPattern(c.Name, c.Description, c.Families, c.Units)
                {
                    Tile = tile is { } t
                        ? new HatchTile(t.Width, t.Height, t.Lines, t.Arcs) { Whole = t.Whole }
                        : null,
                });
            // The tile is reset even when no pattern is open, so tile linework never carries over
            // into the next header.
            tile = null;
        }

        string[] lines = text.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
        for (int i = 0; i < lines.Length; i++)
        {
            int lineNo = i + 1;
            // Only a leading byte-order mark is removed. It can only appear on the first line, but
            // stripping it on every line costs nothing.
            string line = lines[i].TrimStart('\uFEFF');
            string trimmed = line.TrimStart();

            // Extensions live in `;%NAME=value`; checked before the comment strip.
            if (trimmed.StartsWith(";%", StringComparison.Ordinal))
            {
                // The split limit of 2 keeps any '=' inside the value as part of the value.
                string[] kv = trimmed[2..].Split('=', 2);
                string key = kv[0].Trim().ToUpperInvariant();
                string val = kv.Length > 1 ? kv[1].Trim().ToUpperInvariant() : "";
                if (key == "TYPE" && (val == "MODEL" || val == "DRAFTING"))
                {
                    var type = val == "MODEL" ? HatchUnits.Model : HatchUnits.Paper;
                    // The type annotates the open pattern only while it has no families yet.
                    // Otherwise it is kept for the next header.
                    if (current is { Families.Count: 0 } c)
                        current = c with { Units = type }; // annotates the open header
                    else
                        pendingUnits = type; // sets the next header's type
                    continue;
                }
                // `;%ZENSAREN-TILE=w,h` opens an explicit repeat unit; the LINE/ARC/WHOLE
                // sub-extensions populate it in the file's own drawing units.
                if (key == "ZENSAREN-TILE" && current is not null
                    && ParseNumbers(val, 2) is { } tw && tw.Length == 2 && tw[0] > 0 && tw[1] > 0)
                {
                    // The width and height are converted to millimetres now, using the unit in
                    // force at this line. A later ';%UNITS' does not rescale the tile.
                    tile = (tw[0] * unit, tw[1] * unit, new List<TileLine>(), new List<TileArc>(), false);
                    continue;
                }
                // LINE and ARC entries are ignored unless a TILE entry opened a tile first.
                // Entries with the wrong count or bad numbers are dropped without a defect.
                if (key == "ZENSAREN-LINE" && tile is { } l
                    && ParseNumbers(val, 4) is { } lp && lp.Length == 4)
                {
                    l.Lines.Add(new TileLine(new Vec2(lp[0], lp[1]) * unit, new Vec2(lp[2], lp[3]) * unit));
                    continue;
                }
                if (key == "ZENSAREN-ARC" && tile is { } a
                    && ParseNumbers(val, 5) is { } ap && ap.Length == 5 && ap[2] > 0)
                {
                    // The radius must be positive and is scaled. The start and sweep angles stay
                    // in degrees and are never scaled.
                    a.Arcs.Add(new TileArc(new Vec2(ap[0], ap[1]) * unit, ap[2] * unit, ap[3], ap[4]));
                    continue;
                }
                if (key == "ZENSAREN-WHOLE" && tile is { } w)
                    tile = w with { Whole = true };
                else if (key == "UNITS" && val is "INCH" or "INCHES")
                    unit = 25.4;
                else if (key == "UNITS" && val is "MM" or "MILLIMETERS" or "MILLIMETRES")
                    unit = 1;
                // Unknown extensions are skipped silently, and they are never reported as defects.
                continue;
            }

            int semi = line.IndexOf(';');
            // Everything after the first ';' is a comment. A line that is empty after stripping is
            // ignored.
            if ((semi >= 0 ? line[..semi] : line).Trim() is { Length: > 0 } body)
            {
                // '*' opens a header: the name, then an optional description (the rest
                // of the line after the first comma).
                if (body.StartsWith('*'))
                {
                    // The previous pattern is flushed before the header is examined, so it is
                    // emitted even when this header is defective.
                    Flush();
                    string head = body[1..];
                    int comma = head.IndexOf(',');
                    string name = (comma >= 0 ? head[..comma] : head).Trim().ToUpperInvariant();
                    string desc = comma >= 0 ? head[(comma + 1)..].Trim() : "";
                    if (name.Length == 0)
                    {
                        defects.Add($"line {lineNo}: pattern header without a name");
                        // A nameless header leaves no pattern open, so the families that follow it
                        // are reported as outside a pattern.
                        current = null;
                    }
                    else
                    {
                        current = (name, desc, new List<HatchLineFamily>(), pendingUnits ?? default);
                        pendingUnits = null;
                    }
                }
                else if (current is not { } c)
                    defects.Add($"line {lineNo}: line family outside of a pattern (missing *NAME header)");
                else
                {
                    string[] values = body.Split(',');
                    if (values.Length > 0 && values[^1].Trim().Length == 0)
                        values = values[..^1]; // one trailing comma is tolerated
                    var nums = new List<double>();
                    string? bad = null;
                    foreach (string v in values)
                    {
                        // All whitespace is removed, including whitespace inside a token, so "1
                        // .5" parses as 1.5.
                        string t = new(v.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
                        if (t.Length == 0 || !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                            || !double.IsFinite(x))
                        {
                            // The first bad token rejects the whole line, and nothing from that
                            // line is added.
                            bad = v.Trim();
                            break;
                        }
                        nums.Add(x);
                    }
                    if (bad is not null)
                        defects.Add($"line {lineNo}: invalid number \"{bad}\"");
                    else if (nums.Count < 5)
                        defects.Add($"line {lineNo}: expected at least 5 values (angle, x, y, delta-x, delta-y), got {nums.Count}");
                    else
                        c.Families.Add(new HatchLineFamily(nums[0], new Vec2(nums[1] * unit, nums[2] * unit),
                            nums[3] * unit, nums[4] * unit, [.. nums.Skip(5).Select(d => d * unit)]));
                }
            }
        }
        // This emits the last pattern, because only a following header would trigger a flush.
        Flush();
        return (patterns, defects);
    }

    /// <summary>Numbers in the extensions round-trip through the double format, the
    /// same exact-round-trip convention the serializer uses.</summary>
    private static string Fmt(double v) => v == 0 ? "0" : v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>Serializes patterns to a .pat file. Units-aware:
    /// <c>;%TYPE</c> is emitted only for model-space patterns, and line values use the
    /// spec field order and round-trip number format. With <paramref name="tiles"/> the
    /// tiled patterns and their <c>;%ZENSAREN-TILE</c> extensions are written too; off,
    /// only tile-less patterns are written.</summary>
    public static string Serialize(IEnumerable<HatchPattern> patterns, bool tiles = true)
    {
        var sb = new StringBuilder();
        foreach (HatchPattern p in patterns)
        {
            // A tiled pattern is written only when tiles are requested.
            if (p.Tile is null || tiles)
            {
                // Newlines and semicolons would break the header line or start a comment, so they
                // become spaces.
                string desc = Regex.Replace(p.Description, @"[\r\n;]+", " ").Trim();
                sb.Append(desc.Length > 0 ? $"*{p.Name.ToUpperInvariant()}, {desc}" : $"*{p.Name.ToUpperInvariant()}")
                        .Append('\n');
                // Drafting is the default on read, so only Model needs to be written out.
                if (p.Units == HatchUnits.Model)
                    sb.Append(";%TYPE=MODEL\n");
                foreach (HatchLineFamily f in p.Families)
                    sb.Append(string.Join(", ", new[] { f.AngleDeg, f.Origin.X, f.Origin.Y, f.DeltaX, f.DeltaY }
                                .Concat(f.Dashes).Select(Fmt))).Append('\n');
                if (p.Tile is { } unit)
                {
                    // Tile values are written in millimetres with no ';%UNITS' line, which matches
                    // the parser's default unit of 1.
                    sb.Append($";%ZENSAREN-TILE={Fmt(unit.Width)},{Fmt(unit.Height)}\n");
                    if (unit.Whole)
                        sb.Append(";%ZENSAREN-WHOLE\n");
                    foreach (TileLine l in unit.Lines)
                        sb.Append($";%ZENSAREN-LINE={Fmt(l.A.X)},{Fmt(l.A.Y)},{Fmt(l.B.X)},{Fmt(l.B.Y)}\n");
                    foreach (TileArc arc in unit.Arcs)
                        sb.Append($";%ZENSAREN-ARC={Fmt(arc.C.X)},{Fmt(arc.C.Y)},{Fmt(arc.R)},{Fmt(arc.Start)},{Fmt(arc.Sweep)}\n");
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>Units-aware interchange for the host-file write:
    /// the classic-convention <c>.pat</c> text — tiled patterns
    /// excluded — plus their names as the by-name post-verify list.</summary>
    public static (string Text, List<string> Clamped) External(IEnumerable<HatchPattern> patterns)
    {
        List<HatchPattern> list = patterns.ToList();
        // Tiled patterns are left out of the text, and their names are returned separately.
        return (Serialize(list, false),
            list.Where(p => p.Tile is not null).Select(p => p.Name).ToList());
    }

    /// <summary>Parses a comma-separated tuple of exactly <paramref name="n"/> finite
    /// numbers (invariant culture), or <c>null</c> on any defect.</summary>
    internal static double[]? ParseNumbers(string v, int n)
    {
        string[] parts = v.Split(',');
        // The part count must equal n exactly, so a trailing comma or an extra value rejects the
        // whole tuple.
        if (parts.Length != n)
            return null;
        var r = new double[n];
        for (int i = 0; i < n; i++)
            if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out r[i])
                || !double.IsFinite(r[i]))
                return null;
        return r;
    }
}
