/*
 * Lays out door, window and lintel schedules as pen geometry in millimetres, and paginates the
 * result. Rows turns a table's row ids into labelled value functions, and OperationText,
 * HangingText, UValue and FireRating supply the joinery cells. Bands sorts the entries and asks
 * Block for each entry's drawing size and draw action. It then wraps the entry columns into bands
 * no wider than maxWidth and writes every stroke and text into a Sink. Table draws a plain grid
 * the same way, and Chart turns a chart into a band. Pages stacks the titled bands of several
 * tables into pages, shifting each band's pens down by the running offset.
 */
using System.Globalization;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Schedules;

/// Schedule tables laid out as geometry in mm. Each table has a header row of
/// marks, then each entry's drawings at the column's scale, then one line per
/// row. The viewer and the sheet output share these bands.
public static class ScheduleLayout
{
    // Layout dimensions in mm.
    private const double Gap = 6;
    /// <summary>
    /// Vertical room under a drawing for its width dimension; a block's height adds it, and Bands
    /// adds it again to the tallest block.
    /// </summary>
    private const double DimBelow = 7;
    /// <summary>
    /// Left margin of a joinery drawing, which leaves room for its height dimension drawn 4 mm to
    /// the left.
    /// </summary>
    private const double DimLeft = 6;
    /// <summary>
    /// Width of the label column on the left of every band; the column wrapping in Bands starts
    /// each band's width from it.
    /// </summary>
    private const double LabelW = 34;
    /// <summary>
    /// Height of one value row, in both Bands and Table.
    /// </summary>
    private const double Row = 6;
    /// <summary>
    /// Not used by this class's own layout, which takes its header height from TitleH.
    /// </summary>
    private const double MarkRow = 10;
    /// <summary>
    /// Base text height; Bands draws marks at this size plus 1.5, and long cells shrink below it.
    /// </summary>
    private const double Text = 2.5;
    /// <summary>
    /// Heavier line for outer frames and the line under the drawing area.
    /// </summary>
    private const double FramePen = 0.35;
    /// <summary>
    /// Hairline for inner grid lines and dimension lines.
    /// </summary>
    private const double GridPen = 0.18;
    public const double TitleH = 10;
    public const double BandGap = 8;
    public const double TableGap = 10;
    /// <summary>
    /// Offset from a row's top edge to its text baseline; notes under a band also step down by this
    /// much each.
    /// </summary>
    private const double NoteRow = 4.2;

    /// <summary>
    /// Pen widths keyed by stroke weight; every stroke weight drawn from the joinery symbols must
    /// be one of these three keys, or the lookup throws.
    /// </summary>
    private static readonly Dictionary<string, double> DrawingPen = new()
    {
        ["cut"] = 0.35, ["outline"] = 0.25, ["thin"] = 0.13
    };

    /// <summary>
    /// Display text per operation id; the hand in a hinged or folding label is the opposite of the
    /// id's suffix, as DoorHand also returns. An id without an entry is shown as the raw id.
    /// </summary>
    private static readonly Dictionary<string, string> OperationLabel = new()
    {
        ["fixed"] = "fixed", ["side-left"] = "side hung right", ["side-right"] = "side hung left",
        ["tilt-turn-left"] = "tilt & turn right", ["tilt-turn-right"] = "tilt & turn left",
        ["bottom-hung"] = "bottom hung", ["top-hung"] = "top hung", ["pivot-horizontal"] = "horizontal pivot",
        ["pivot-vertical"] = "vertical pivot", ["sliding-left"] = "sliding left", ["sliding-right"] = "sliding right",
        ["sliding-vertical"] = "vertical sliding", ["swing-left"] = "swing right", ["swing-right"] = "swing left",
        ["double-acting-left"] = "double acting right", ["double-acting-right"] = "double acting left",
        ["door-sliding-left"] = "sliding left", ["door-sliding-right"] = "sliding right",
        ["folding-left"] = "folding right", ["folding-right"] = "folding left",
        ["lift-slide-left"] = "lift & slide left", ["lift-slide-right"] = "lift & slide right",
        ["tilt-slide-left"] = "tilt & slide left", ["tilt-slide-right"] = "tilt & slide right"
    };

    /// The default row ids of joinery tables and of lintel tables, in order.
    public static readonly string[] JoineryRows = { "name", "size", "bay", "operation", "hanging", "sill", "levels", "total", "uValue", "fire", "lintel" };
    /// <summary>
    /// Ids outside a table kind's own default list are dropped by Rows, so a lintel id in a joinery
    /// table yields no row.
    /// </summary>
    public static readonly string[] LintelRows = { "lintelKind", "product", "section", "length", "levels", "total", "openings", "concrete", "steel" };
    /// <summary>
    /// Prefix of row ids that show a nested parameter; the part after it is the parameter name.
    /// </summary>
    public const string ParamPrefix = "param:";

    /// Millimetres as the model formats them.
    internal static string Mm(double m) => Numbers.Mm(m);

    /// The hinge side of a swinging, double-acting or folding leaf; null for
    /// any other operation.
    public static string? DoorHand(string operation) => operation switch
    {
        "swing-left" or "double-acting-left" or "folding-left" => "right",
        "swing-right" or "double-acting-right" or "folding-right" => "left",
        _ => null
    };

    /// <summary>
    /// Describes a joinery's operations as one line joined by " + ", each distinct operation once.
    /// For example, a door with swing-left, swing-right and fixed panels gives "double swing +
    /// fixed", while a window with fixed, side-left and side-left gives "fixed + side hung right".
    /// </summary>
    public static string OperationText(JoinerySpec spec)
    {
        // A projecting bay is first replaced by its developed spec, so the operations read are
        // those of the developed panels.
        if (BayWindows.Projecting(spec)) spec = BayWindows.Developed(spec);
        var ops = Joinery.Normalised(spec).Select(p => p.Operation).ToList();
        var leaves = ops.Where(o => DoorHand(o) != null).ToList();
        // A pair is two handed leaves with opposite hinge sides; only then is the pair collapsed
        // into one word.
        if (spec.IsDoor && leaves.Count == 2 && DoorHand(leaves[0]) != DoorHand(leaves[1]))
        {
            // Folding leaves fail this test, so a folding pair falls through and lists each leaf's
            // label.
            bool swings = leaves.All(o => o.StartsWith("swing", StringComparison.Ordinal)
                || o.StartsWith("double-acting", StringComparison.Ordinal));
            if (swings)
            {
                string prefix = leaves.All(o => o.StartsWith("double-acting", StringComparison.Ordinal))
                    ? "double acting, double" : "double swing";
                // Every operation equal to a leaf id is removed here, so only the non-leaf
                // operations follow the prefix.
                string[] rest = ops.Where(o => !leaves.Contains(o)).Distinct()
                    .Select(o => OperationLabel.GetValueOrDefault(o, o)).ToArray();
                return string.Join(" + ", rest.Prepend(prefix));
            }
        }
        // Garage door operations take their label from GarageDoors; others use OperationLabel, or
        // the raw id when it has no label.
        return string.Join(" + ", ops.Distinct()
            .Select(o => GarageDoors.Is(o) ? GarageDoors.Label(o) : OperationLabel.GetValueOrDefault(o, o)));
    }

    /// <summary>
    /// The hanging description of a door; null for anything that is neither a garage door nor a
    /// frameless door. A floor-spring door gives text such as "floor spring, double action, pivot
    /// 55 mm, heel strap, hold-open 90°".
    /// </summary>
    public static string? HangingText(JoinerySpec spec)
    {
        if (GarageDoors.Of(spec)) return GarageDoors.Describe(spec);
        // A window with frameless glazing also returns null, as hanging is described for doors
        // only.
        if (spec.Frameless is not { } fr || !spec.IsDoor) return null;
        if (fr.Fixing == "hinges") return "glass hinges";
        // Any fixing other than hinges or a floor spring is described as pivots with patch
        // fittings.
        if (fr.Fixing != "floor-spring") return "pivots and patch fittings";
        // Only the panels that sit on the spring decide between single and double action.
        var panels = Joinery.Normalised(spec).Where(p => Frameless.OnSpring(spec, p)).ToList();
        var parts = new List<string>
        {
            Frameless.SpringOf(spec) is { } spring
                ? $"floor spring {spring.MaxMass.ToString(CultureInfo.InvariantCulture)} kg ({spring.Strength})"
                : "floor spring"
        };
        // With no panel on the spring the action part is left out.
        if (panels.Count > 0)
        {
            int dbl = panels.Count(p => p.Operation.StartsWith("double-acting", StringComparison.Ordinal));
            parts.Add(dbl == panels.Count ? "double action"
                : dbl == 0 ? "single action" : "single and double action");
        }
        parts.Add("pivot " + Mm(fr.Pivot) + " mm");
        parts.Add(fr.Bottom == "strap" ? "heel strap" : "bottom patch");
        // The angle is rounded to a whole degree, so 89.6 prints as 90°, and it is left out when
        // zero or negative.
        if (fr.HoldOpen > 0) parts.Add("hold-open " + System.Math.Round(fr.HoldOpen).ToString(CultureInfo.InvariantCulture) + "°");
        return string.Join(", ", parts);
    }

    /// A table's rows in order: the table's own row list, or by default the
    /// built-in rows, one row per parameter and one per custom row.
    public static List<ScheduleRow> Rows(ScheduleData data, ScheduleTable table)
    {
        // An explicit Lintel flag wins; otherwise a table is a lintel table only when it has
        // entries and every entry is a lintel, so an empty schedule is a joinery table.
        bool lintel = table.Lintel ?? data.Entries.Count > 0 && data.Entries.All(e => e.Kind == "lintel");
        var defaults = lintel ? LintelRows : JoineryRows;
        // Lintel tables carry no parameter rows.
        var parameterRows = lintel ? new List<string>() : ParamRows(data);
        // An explicit row list replaces the defaults, the parameter rows and the custom rows
        // together, so it must name any custom rows it wants.
        IEnumerable<string> ids = table.Rows ?? defaults.Concat(parameterRows)
            .Concat(table.CustomRows.Select(c => "custom:" + c.Id));
        var rows = new List<ScheduleRow>();
        foreach (var id in ids)
        {
            // A parameter cell shows a dash when the entry has no such parameter or its value is
            // empty.
            if (id.StartsWith(ParamPrefix, StringComparison.Ordinal))
            {
                var name = id[ParamPrefix.Length..];
                // Parameter rows are skipped in lintel tables even when an explicit row list names
                // them.
                if (lintel) continue;
                rows.Add(new ScheduleRow(id, name, e => e.Params?.GetValueOrDefault(name) is { Length: > 0 } v ? v : "—", true, false, name));
            }
            else if (id.StartsWith("custom:", StringComparison.Ordinal))
            {
                // A custom row id with no matching custom row adds nothing; a custom row's value
                // comes only from the table's entered cells, blank when none.
                var cr = table.CustomRows.FirstOrDefault(x => x.Id == id["custom:".Length..]);
                if (cr.Id != null) rows.Add(new ScheduleRow(id, cr.Label, e => table.Cells.GetValueOrDefault(e.Key)?.GetValueOrDefault(id) ?? "", false, false, null));
            }
            else if (defaults.Contains(id))
            {
                // The single "levels" id expands into one row per level, with that level's count
                // or a blank.
                if (id == "levels")
                {
                    foreach (var level in data.Levels)
                        rows.Add(new ScheduleRow("level:" + level, level,
                            e => e.Counts.TryGetValue(level, out var c) ? c.ToString(CultureInfo.InvariantCulture) : "", true, false, null));
                    continue;
                }
                // The bay, hanging, sill and lintel rows are only built when some entry has a
                // value for them, so a schedule without, for example, windows has no sill row.
                ScheduleRow? r = id switch
                {
                    "name" => new ScheduleRow(id, "Name", e => e.Name, true, false, null),
                    "size" => new ScheduleRow(id, "Size W × H (mm)", e => Mm(e.Width) + " × " + Mm(e.Height), true, false, null),
                    "bay" => data.Entries.Any(e => e.Spec != null && BayWindows.Projecting(e.Spec)) ? new ScheduleRow(id, "Projecting", e => e.Spec != null && BayWindows.Projecting(e.Spec) ? BayWindows.Describe(e.Spec) : "—", true, false, null) : null,
                    "operation" => new ScheduleRow(id, "Opening", e => e.Spec == null ? "—" : OperationText(e.Spec), true, false, null),
                    "hanging" => data.Entries.Any(e => e.Spec != null && HangingText(e.Spec) != null) ? new ScheduleRow(id, "Hanging", e => e.Spec is { } hs && HangingText(hs) is { } h ? h : "—", true, false, null) : null,
                    "sill" => data.Entries.Any(e => e.Kind == "window") ? new ScheduleRow(id, "Sill height (mm)", e => e.Kind == "window" && e.Spec != null ? Mm(e.Spec.SillHeight) : "—", true, false, null) : null,
                    "total" => new ScheduleRow(id, "Total", e => e.Total.ToString(CultureInfo.InvariantCulture), true, true, null),
                    "uValue" => new ScheduleRow(id, "U (W/m²K)", e => UValue(e) is { Length: > 0 } u ? u : "—", true, false, null),
                    "fire" => new ScheduleRow(id, "Fire rating", e => FireRating(e) is { Length: > 0 } f ? f : "—", true, false, null),
                    "lintel" => data.LintelMarks is { Count: > 0 } marks
                        ? new ScheduleRow(id, "Lintel", e => e.Occurrences.Select(o => marks.GetValueOrDefault(o.Id)).OfType<string>().Distinct().Order().ToList() is { Count: > 0 } ls ? string.Join(", ", ls) : "—", true, false, null)
                        : null,
                    "lintelKind" => new ScheduleRow(id, "Precast or cast", e => e.Lintel.Precast ? "Precast" : "Cast in place", true, false, null),
                    "product" => new ScheduleRow(id, "Product", e => e.Lintel.Product ?? "—", true, false, null),
                    "section" => new ScheduleRow(id, "Section W × H (mm)", e => Mm(e.Lintel.Width) + " × " + Mm(e.Lintel.Height), true, false, null),
                    "length" => new ScheduleRow(id, "Length (mm; ! no stock length)", e => Mm(e.Lintel.Length) + (e.Lintel.Fits ? "" : " !"), true, false, null),
                    "openings" => new ScheduleRow(id, "Over", e => e.Lintel.Openings.Count > 0 ? string.Join(", ", e.Lintel.Openings) : "—", true, false, null),
                    "concrete" => new ScheduleRow(id, "Concrete (m³)", e => e.Lintel.Precast ? "—" : (e.Lintel.Volume * e.Total).ToString("0.000", CultureInfo.InvariantCulture), true, false, null),
                    "steel" => new ScheduleRow(id, "Steel (kg)", e => e.Lintel.SteelKg > 0 ? (e.Lintel.SteelKg * e.Total).ToString("0.0", CultureInfo.InvariantCulture) : "—", true, false, null),
                    _ => null
                };
                // A null result, from an unneeded conditional row or an id without a case, adds no
                // row.
                if (r != null) rows.Add(r);
            }
        }
        // A cell entered in the table overrides a model value; without one the
        // model value shows, except on manual entries, which stay blank.
        return rows.Select(r => r.FromModel ? r with { Value = e => table.Cells.GetValueOrDefault(e.Key)?.GetValueOrDefault(r.Id) ?? (e.Kind == "manual" ? "" : r.Value(e)) } : r).ToList();
    }

    /// <summary>A chart of the table as a band: its drawing, or a line saying why there is none.</summary>
    public static ScheduleBand Chart(ScheduleChart c, IReadOnlyList<string> columns,
        IReadOnlyList<IReadOnlyList<string>> rows, double maxWidth)
    {
        // A CommandException from charting becomes a band showing its message instead of a
        // drawing.
        try { return ScheduleCharts.Draw(c, ScheduleCharts.Values(c, columns, rows), maxWidth); }
        catch (CommandException ex) { return ScheduleCharts.Message(ex.Message); }
    }

    /// Nested parameter tables: one row per distinct parameter name any
    /// joinery carries, ordered by first appearance. The U-value and a
    /// fire-rating fact already have columns of their own, so neither gets a
    /// nested row under another name.
    public static List<string> ParamRows(ScheduleData data) =>
        data.Entries.SelectMany(e => e.Params?.Keys ?? Array.Empty<string>())
            .Where(n => !Schedules.IsFireRating(n) && TagText.Squash(n) != "uvalue")
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(n => ParamPrefix + n).ToList();

    /// A joinery's thermal transmittance: a nested parameter named "U-value"
    /// wins over the spec's own value; null when neither is set.
    public static string? UValue(ScheduleEntry e)
        => e.Params?.Where(p => TagText.Squash(p.Key) == "uvalue" && p.Value.Length > 0).Select(p => p.Value).FirstOrDefault()
           ?? e.Spec?.ThermalTransmittance?.ToString(CultureInfo.InvariantCulture);

    /// A joinery's fire rating, e.g. "EI 30": the first non-empty nested
    /// parameter whose name reads as a fire rating; null when there is none.
    public static string? FireRating(ScheduleEntry e)
        => e.Params?.Where(p => Schedules.IsFireRating(p.Key) && p.Value.Length > 0).Select(p => p.Value).FirstOrDefault();

    /// <summary>
    /// Orders entries for a column layout. Mark compares digits as numbers, so W2 sorts before W10;
    /// total sorts largest first; an unknown key keeps the input order.
    /// </summary>
    public static List<ScheduleEntry> Sort(IEnumerable<ScheduleEntry> entries, string sort) => sort switch
    {
        "mark" => entries.OrderBy(e => e.Mark, Comparer<string>.Create((a, b) =>
            string.Compare(a, b, CultureInfo.InvariantCulture, CompareOptions.NumericOrdering))).ToList(),
        "name" => entries.OrderBy(e => e.Name, StringComparer.CurrentCulture).ToList(),
        "width" => entries.OrderBy(e => e.Width).ToList(),
        "height" => entries.OrderBy(e => e.Height).ToList(),
        "total" => entries.OrderByDescending(e => e.Total).ToList(),
        _ => entries.ToList()
    };

    /// <summary>
    /// Collects strokes and texts into pens: one pen per layer, width and dash pattern, and a
    /// single TEXT pen for every text whatever its layer.
    /// </summary>
    private sealed class Sink
    {
        public readonly Dictionary<string, Pen> Pens = new();
        public void Line(Vec2 a, Vec2 b, double width, double[]? dash = null, string layer = "SCHEDULE")
        {
            // Segments with the same layer, width and dash share one pen, so a drawing builds few
            // pens however many segments it has.
            var key = $"{layer}:{width}:{(dash == null ? "" : string.Join(" ", dash))}";
            if (!Pens.TryGetValue(key, out var pen)) Pens[key] = pen = new Pen(layer, "#000000", width, null, dash);
            pen.Segments.Add((a, b));
        }
        public void Text(Vec2 at, string text, double size, bool bold = false, string anchor = "start", double angle = 0, string baseline = "bottom")
        {
            if (!Pens.TryGetValue("TEXT", out var pen)) Pens["TEXT"] = pen = new Pen("TEXT", "#000000", 0);
            pen.Texts.Add(new PenText(at, text, size, angle, anchor, baseline, bold));
        }
    }

    /// Strokes split into single segments, in source order.
    internal static List<Stroke> Segments(IEnumerable<JStroke> strokes) => strokes.SelectMany(st => Enumerable.Range(0, st.Pts.Count - (st.Closed ? 0 : 1))
        .Select(i => new Stroke(st.Pts[i], st.Pts[(i + 1) % st.Pts.Count], st.Weight, st.Dashed))).ToList();

    /// The strokes mirrored about the vertical axis, in order.
    internal static List<Stroke> HandedStrokes(List<Stroke> strokes)
        => strokes.Select(x => x with { A = new Vec2(-x.A.X, x.A.Y), B = new Vec2(-x.B.X, x.B.Y) }).ToList();

    /// <summary>
    /// Draws a dimension between a and b with its measurement text at the middle, rotated 90° when
    /// vertical.
    /// </summary>
    private static void Block(Sink s, Vec2 a, Vec2 b, string text, bool vertical)
    {
        // hairline dimension line with a slash tick at each end
        s.Line(a, b, GridPen, null, "SCHEDULE-SYMBOLS");
        // Each tick runs diagonally 0.8 mm each side of its end point.
        foreach (var end in new[] { a, b })
            s.Line(end + new Vec2(-0.8, 0.8), end + new Vec2(0.8, -0.8), DrawingPen["outline"], null, "SCHEDULE-SYMBOLS");
        var mid = (a + b) * 0.5;
        if (vertical) s.Text(mid + new Vec2(-1, 0), text, 2, false, "middle", 90);
        else s.Text(mid + new Vec2(0, -0.8), text, 2, false, "middle", 0, "bottom");
    }

    /// <summary>
    /// Draws the outline of a rectangle bw by bh at offset (x, y) from at, in the cut pen.
    /// </summary>
    private static void Wall(Sink s, double x, double y, double bw, double bh, Vec2 at)
    {
        // Offsets are added to at, and paper y grows downward.
        Vec2 A(double dx, double dy) => at + new Vec2(x + dx, y + dy);
        foreach (var (p, q) in new[] { (A(0, 0), A(bw, 0)), (A(bw, 0), A(bw, bh)), (A(bw, bh), A(0, bh)), (A(0, bh), A(0, 0)) })
            s.Line(p, q, DrawingPen["cut"], null, "SCHEDULE-SYMBOLS");
    }

    /// An entry's drawings at the column's scale: the size of the block and
    /// the action that draws it.
    private static (double W, double H, Action<Sink, Vec2> Draw) Block(ScheduleEntry e, double k, IReadOnlyList<string> drawings, string convention = "handle", bool hardware = false)
    {
        // A manual entry has no drawing, so its column's width falls back to Bands' minimum.
        if (e.Kind == "manual") return (0, 0, (_, _) => { });
        if (e.Kind == "lintel" && e.Lintel is { } l)
        {
            // A lintel is drawn as its length by height, a gap, then its width by height, all at
            // scale k.
            double lw = l.Length * k, lh = l.Height * k, sw = l.Width * k;
            double w = Gap + lw + Gap + sw, h = lh + DimBelow;
            void drawLintel(Sink s, Vec2 at)
            {
                Wall(s, Gap, 0, lw, lh, at); Wall(s, Gap + lw + Gap, 0, sw, lh, at);
                Block(s, at + new Vec2(Gap, lh + 4.5), at + new Vec2(Gap + lw, lh + 4.5), Mm(l.Length), false);
                Block(s, at + new Vec2(2, 0), at + new Vec2(2, lh), Mm(l.Height), true);
                // 12 + lw equals Gap + lw + Gap, the left edge of the section, so the width
                // dimension sits over the section.
                Block(s, at + new Vec2(12 + lw, lh + 4.5), at + new Vec2(12 + lw + sw, lh + 4.5), Mm(l.Width), false);
            }
            return (w, h, drawLintel);
        }
        // Only the four known view names are kept; if none remain the interior elevation is drawn.
        var views = (drawings ?? new[] { "interior" })
            .Where(d => d is "interior" or "exterior" or "plan" or "section").ToList();
        if (views.Count == 0) views.Add("interior");
        // The plan is mirrored the same way the elevations are; the section is not mirrored.
        var plan = e.Spec != null ? HandedStrokes(Segments(JoinerySymbols.Plan(e.Spec, null, "none", 2, null, "auto", false))) : new List<Stroke>();
        var section = e.Spec != null ? Segments(JoinerySymbols.Section(e.Spec, null)) : new List<Stroke>();
        // Model extents of the section and the plan.
        double minX = section.Count > 0 ? section.Min(x => Math.Min(x.A.X, x.B.X)) : 0;
        double maxX = section.Count > 0 ? section.Max(x => Math.Max(x.A.X, x.B.X)) : 0;
        double pMinY = plan.Count > 0 ? plan.Min(x => Math.Min(x.A.Y, x.B.Y)) : 0;
        double pMaxY = plan.Count > 0 ? plan.Max(x => Math.Max(x.A.Y, x.B.Y)) : 0;
        // With no plan strokes the plan extent falls back to the entry's width centred on zero.
        double pMinX = plan.Count > 0 ? plan.Min(x => Math.Min(x.A.X, x.B.X)) : -e.Width / 2;
        double pMaxX = plan.Count > 0 ? plan.Max(x => Math.Max(x.A.X, x.B.X)) : e.Width / 2;
        // A view's drawn width and depth at the column's scale.
        double Span(string v) => v switch
        {
            "plan" => (pMaxX - pMinX) * k,
            "section" => (maxX - minX) * k,
            _ => e.Width * k
        };
        double Depth(string v) => v == "plan" ? (pMaxY - pMinY) * k : e.Height * k;
        // The drawing area is as deep as the elevation height, or the plan's depth if a plan is
        // shown and deeper.
        double ew = e.Width * k, eh = Math.Max(e.Height * k, views.Contains("plan") ? Depth("plan") : 0);
        // The views stand side by side with one gap before and between them; three views 20, 10
        // and 20 mm wide give 6 + 50 + 12 = 68 mm.
        double width = Gap + views.Sum(Span) + (views.Count - 1) * Gap;
        double height = eh + DimBelow;
        // Draws the views left to right with their bottoms on one line, then the overall
        // dimensions.
        void draw(Sink s, Vec2 at)
        {
            double left = at.X + DimLeft, bottom = at.Y + eh;
            // The plan's lowest Y sits on the bottom line, and model Y is flipped because paper Y
            // grows downward.
            Vec2 Map(Vec2 q) => new Vec2(left + (q.X - pMinX) * k, bottom - (q.Y - pMinY) * k);
            Vec2 MapSection(Vec2 q) => new Vec2(left + (q.X - minX) * k, bottom - q.Y * k);
            // Elevations are centred on X zero, so half the width shifts their left edge to the
            // view's left.
            Vec2 MapElevation(Vec2 q) => new Vec2(left + (q.X + e.Width / 2) * k, bottom - q.Y * k);
            foreach (var v in views)
            {
                bottom = at.Y + eh;
                if (v == "plan")
                {
                    foreach (var st in plan) s.Line(Map(st.A), Map(st.B), DrawingPen[st.Weight], st.Dashed ? [1.2, 0.8] : null, "SCHEDULE-SYMBOLS");
                }
                else if (v == "section")
                {
                    foreach (var st in section) s.Line(MapSection(st.A), MapSection(st.B), DrawingPen[st.Weight], st.Dashed ? [1.2, 0.8] : null, "SCHEDULE-SYMBOLS");
                }
                else
                {
                    // Without a spec the elevation is just the entry's outline rectangle.
                    if (e.Spec != null)
                        foreach (var st in HandedStrokes(Segments(JoinerySymbols.Elevation(e.Spec, v == "exterior", convention, hardware))))
                            s.Line(MapElevation(st.A), MapElevation(st.B), DrawingPen[st.Weight], st.Dashed ? [1.2, 0.8] : null, "SCHEDULE-SYMBOLS");
                    else
                    {
                        Vec2 a = new(-e.Width / 2, 0), b = new(e.Width / 2, e.Height);
                        foreach (var (pa, pb) in new[] { (a, new Vec2(b.X, a.Y)), (new Vec2(b.X, a.Y), b), (b, new Vec2(a.X, b.Y)), (new Vec2(a.X, b.Y), a) })
                            s.Line(MapElevation(pa), MapElevation(pb), DrawingPen["outline"], null, "SCHEDULE-SYMBOLS");
                    }
                }
                // Each view moves the next one right by its own span plus a gap.
                left += Span(v) + Gap;
            }
            // The width dimension spans the entry's width from the first view's left, 4.5 mm below
            // the drawings.
            Block(s, new Vec2(at.X + DimLeft, at.Y + eh + 4.5), new Vec2(at.X + DimLeft + ew, at.Y + eh + 4.5), Mm(e.Width), false);
            // The height dimension runs 4 mm left of the drawing, from the top of the elevation
            // down to the bottom line.
            Block(s, new Vec2(at.X + DimLeft - 4, at.Y + eh - e.Height * k), new Vec2(at.X + DimLeft - 4, at.Y + eh), Mm(e.Height), true);
        }
        return (width, height, draw);
    }

    /// The notes that explain how to read the hands and the views the
    /// drawings give.
    public static List<string> HandNote(ScheduleData data, IReadOnlyList<string> drawings)
    {
        // A schedule with no spec-bearing entries gets no notes, whatever views are asked for.
        if (!data.Entries.Any(e => e.Spec != null)) return new List<string>();
        var notes = new List<string>();
        if (data.Entries.Any(e => e.Spec?.IsDoor == true))
            notes.Add("Swing left or right: the leaf opens to the left or right of the line from its handle to its hinges.");
        if (data.Entries.Any(e => e.Spec is { IsDoor: false }))
            notes.Add("Windows' left and right: the hinges as seen from inside, the side the sashes open to.");
        // Interior wording is used when interior is drawn or when neither elevation is listed,
        // matching Block's default to interior.
        if (drawings.Contains("interior") || !drawings.Any(d => d is "interior" or "exterior"))
            notes.Add("Elevations seen from the interior, the side it opens to" + (drawings.Contains("exterior") ? "; exterior ones from outside." : "."));
        else if (drawings.Contains("exterior"))
            notes.Add("Elevations seen from outside, the side it is pushed from.");
        if (data.Entries.Any(e => e.Mirrored))
            notes.Add("-M: the type's mirror image, flipped to the other hand.");
        return notes;
    }

    /// The schedule laid out as bands, one column per entry with its mark, its
    /// drawings at the given scale and its row values. Columns wrap so a band
    /// stays within maxWidth; the notes run under the last band.
    public static List<ScheduleBand> Bands(ScheduleData data, ScheduleTable table, double scale = 50, double maxWidth = 380,
        Func<ScheduleEntry, IReadOnlyList<string>>? drawingsOf = null, string convention = "handle",
        bool hardware = false, IReadOnlyList<string>? note = null)
    {
        // k is paper millimetres per model unit; at scale 50, k is 20, so a width of 1.2 draws 24
        // mm wide.
        double k = 1000 / scale;
        var rows = Rows(data, table);
        var entries = Sort(data.Entries, table.Sort);
        // An entry with no drawings from drawingsOf gets the interior view.
        var blocks = entries.Select(e => Block(e, k, drawingsOf?.Invoke(e) ?? new[] { "interior" }, convention, hardware)).ToList();
        // The drawing area is as deep as the tallest block plus a dimension margin, and at least
        // 30 mm; every band uses this same depth so their rows line up.
        double geometryMax = Math.Max(30, blocks.Count == 0 ? 0 : blocks.Max(b => b.H) + DimBelow);
        double totalH = TitleH + geometryMax + rows.Count * Row;

        // Each column is its block's width plus 10 mm, and at least 30 mm.
        double Width(int i) => Math.Max(30, blocks[i].W + 10);

        // Columns wrap so no band is wider than maxWidth.
        var chunks = new List<List<int>> { new() };
        double used = LabelW;
        for (int i = 0; i < entries.Count; i++)
        {
            // A column that would push past maxWidth starts a new band, except as a band's first
            // column, so one over-wide column still gets a band. With 60 mm columns and maxWidth
            // 380, five fit (34 + 300 = 334) and the sixth wraps.
            if (chunks[^1].Count > 0 && used + Width(i) > maxWidth) { chunks.Add(new()); used = LabelW; }
            chunks[^1].Add(i);
            used += Width(i);
        }

        var bands = new List<ScheduleBand>();
        foreach (var chunk in chunks)
        {
            var s = new Sink();
            // The band is as wide as its label column plus its own columns, so bands may differ in
            // width.
            double bw = LabelW + chunk.Sum(Width);
            foreach (var (p, q) in new[] { (new Vec2(0, 0), new Vec2(bw, 0)), (new Vec2(bw, 0), new Vec2(bw, totalH)), (new Vec2(bw, totalH), new Vec2(0, totalH)), (new Vec2(0, totalH), new Vec2(0, 0)) })
                s.Line(p, q, FramePen, null, "SCHEDULE-SYMBOLS");
            s.Line(new Vec2(LabelW, 0), new Vec2(LabelW, totalH), FramePen, null, "SCHEDULE");
            s.Line(new Vec2(0, TitleH), new Vec2(bw, TitleH), GridPen, null, "SCHEDULE");
            s.Text(new Vec2(2, 6.5), "Mark", Text, true);

            double ry = TitleH + geometryMax;
            for (int r = 0; r < rows.Count; r++)
            {
                double y = ry + r * Row;
                // The first row line, which closes the drawing area, uses the frame pen.
                s.Line(new Vec2(0, y), new Vec2(bw, y), r == 0 ? FramePen : GridPen, null, "SCHEDULE");
                s.Text(new Vec2(2, y + NoteRow), rows[r].Label, Text, rows[r].Strong);
            }
            double x = LabelW;
            foreach (var i in chunk)
            {
                double w = Width(i), cx = x + w / 2;
                s.Line(new Vec2(x + w, 0), new Vec2(x + w, totalH), GridPen, null, "SCHEDULE");
                s.Text(new Vec2(cx, 7), entries[i].Mark, Text + 1.5, true, "middle");
                var (bw2, bh, geometry) = blocks[i];
                // The block is centred in its column and sits on the bottom of the drawing area.
                geometry(s, new Vec2(cx - bw2 / 2, TitleH + geometryMax - bh));
                for (int r = 0; r < rows.Count; r++)
                {
                    string text = rows[r].Value(entries[i]);
                    // shrink a long value to the column width (every row is one line)
                    double size = text.Length > w / 1.6 ? Math.Max(1.6, (w - 2) / text.Length * 1.7) : Text;
                    s.Text(new Vec2(cx, ry + r * Row + NoteRow), text, size, rows[r].Strong, "middle");
                }
                x += w;
            }
            // The notes run under the last band.
            double height = totalH;
            // Only the last band of a schedule gets the notes, each adding a note row to its
            // height.
            if (note is { Count: > 0 } && ReferenceEquals(chunk, chunks[^1]))
                foreach (var line in note)
                {
                    height += NoteRow;
                    s.Text(new Vec2(0, height - 0.8), line, 2);
                }
            bands.Add(new ScheduleBand(bw, height, s.Pens.Values.ToList()));
        }
        return bands;
    }

    /// A plain grid as one framed band: a header row and one line per row,
    /// numeric cells aligned right, a final "Total" row in bold.
    public static List<ScheduleBand> Table(ScheduleGrid grid, double maxWidth = 380)
    {
        const double HeadH = 8;
        // Each column is 1.9 mm per character of its longest cell or header, plus 4 mm, clamped to
        // 16–90 mm; a 12-character longest cell gives 26.8 mm.
        var widths = grid.Columns.Select((c, i) => Math.Max(c.Length, grid.Rows.Count == 0 ? 0
            : grid.Rows.Max(r => i < r.Count ? r[i].Length : 0)) * 1.9 + 4)
            .Select(w => Math.Clamp(w, 16, 90)).ToList();                       // each column as wide as its longest cell
        double total = widths.Sum();
        // Columns too wide in total are scaled together; 500 mm against a maxWidth of 380 scales
        // each by 0.76.
        if (total > maxWidth) { var pct = maxWidth / total; widths = widths.Select(w => w * pct).ToList(); total = maxWidth; }

        var s = new Sink();
        double height = HeadH + grid.Rows.Count * Row;
        s.Line(new Vec2(0, 0), new Vec2(total, 0), FramePen, null, "SCHEDULE");
        s.Line(new Vec2(total, 0), new Vec2(total, height), FramePen, null, "SCHEDULE");
        s.Line(new Vec2(total, height), new Vec2(0, height), FramePen, null, "SCHEDULE");
        s.Line(new Vec2(0, height), new Vec2(0, 0), FramePen, null, "SCHEDULE");
        s.Line(new Vec2(0, HeadH), new Vec2(total, HeadH), FramePen, null, "SCHEDULE");
        double x = 0;
        for (int c = 0; c < widths.Count; c++)
        {
            if (c > 0) s.Line(new Vec2(x, 0), new Vec2(x, height), GridPen, null, "SCHEDULE");
            s.Text(new Vec2(x + 2, 5.5), grid.Columns[c], Text, true);
            x += widths[c];
        }
        for (int r = 0; r < grid.Rows.Count; r++)
        {
            double y = HeadH + r * Row;
            if (r > 0) s.Line(new Vec2(0, y), new Vec2(total, y), GridPen, null, "SCHEDULE");
            x = 0;
            for (int c = 0; c < widths.Count; c++)
            {
                string cell = c < grid.Rows[r].Count ? grid.Rows[r][c] : "";
                // A cell wider than its column shrinks in proportion, down to 1.6. A 20-character
                // cell in a 30 mm column gets 26 / 20 / 1.9 × 2.5 ≈ 1.71.
                double size = cell.Length * 1.9 > widths[c] - 4  // shrink a long cell to its column width, never overflow
                    ? Math.Max(1.6, (widths[c] - 4) / Math.Max(cell.Length, 1) / 1.9 * Text) : Text;
                // Commas count as decimal points, so "1,5" aligns right, while "1,234.5" becomes
                // "1.234.5", fails to parse and aligns left.
                bool numbers = double.TryParse(cell.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                // Only a last row whose first cell starts with "Total" prints bold, and only when
                // the grid has more than one row; its empty cells stay plain.
                s.Text(new Vec2(numbers ? x + widths[c] - 2 : x + 2, y + NoteRow), cell, size, r == grid.Rows.Count - 1 && grid.Rows.Count > 1 && cell.Length > 0 && grid.Rows[r][0].StartsWith("Total", StringComparison.Ordinal), numbers ? "end" : "start");
                x += widths[c];
            }
        }
        return [new ScheduleBand(total, height, s.Pens.Values.ToList())];
    }

    /// Lays the tables (each a title plus its bands in order) top to bottom into
    /// pages no deeper than maxHeight. A band that does not fit the remainder
    /// starts a new page, where the title repeats as "(continued)"; a band too
    /// deep for any page gets a page of its own. A null maxHeight gives one page.
    public static List<(double W, double H, List<Pen> Pens)> Pages(
        IReadOnlyList<(string Title, List<ScheduleBand> Bands)> tables, double? maxHeight)
    {
        // Each page gets the width of its widest band and the height reached, less the trailing
        // gap.
        var pages = new List<(double W, double H, List<Pen> Pens)>();
        var cur = new List<Pen>();
        double y = 0, w = 0, gap = 0;
        // Titles collect in one text pen per page, added to the page when it is flushed.
        var text = new Pen("TEXT", "#000000", 0);        // title runs, hung per page
        void Flush()
        {
            if (text.Texts.Count > 0) cur.Add(text);
            // Subtracting the last gap stops a page from ending in unused band or table spacing.
            pages.Add((w, Math.Max(0, y - gap), cur));
            cur = new List<Pen>(); text = new Pen("TEXT", "#000000", 0); y = 0; w = 0; gap = 0;
        }
        foreach (var (title, bands) in tables)
        {
            for (int i = 0; i < bands.Count; i++)
            {
                var band = bands[i];
                // A table's first band also needs room for its title.
                double h = band.H + (i == 0 ? TableGap : 0);
                // A full page is flushed before the band, but an empty page takes the band
                // whatever its depth, so an over-deep band gets a page to itself.
                if (cur.Count > 0 && maxHeight is { } limit && y + h > limit) Flush();
                // A title is hung at the start of each table and again at the top of a page a
                // table continues onto.
                if (i == 0 || cur.Count == 0)
                {
                    text.Texts.Add(new PenText(new Vec2(0, y + 6), i == 0 ? title : title + " (continued)", 5, 0, "start", "bottom", true));
                    y += TableGap;
                }
                double dy = y;
                foreach (var pn in band.Pens)
                {
                    // The band's pens are copied rather than moved, so the bands themselves are
                    // left unchanged.
                    var pen = new Pen(pn.Layer, pn.Stroke, pn.Width, pn.Fill, pn.Dash);
                    pen.Segments.AddRange(pn.Segments.Select(sg => (sg.A + new Vec2(0, dy), sg.B + new Vec2(0, dy))));
                    pen.Texts.AddRange(pn.Texts.Select(t => t with { At = t.At + new Vec2(0, dy) }));
                    pen.Loops.AddRange(pn.Loops.Select(lp => lp.Select(q => q + new Vec2(0, dy)).ToList()));
                    cur.Add(pen);
                }
                w = Math.Max(w, band.W);
                y += band.H + BandGap;
                gap = BandGap;
            }
            // Tables are 2 mm further apart than bands; the gap grows by the same amount so a page
            // still trims it at its end.
            y += 2;
            gap += 2;
        }
        // The last page is flushed when it holds anything, and an empty input still yields one
        // page of zero size.
        if (cur.Count > 0 || text.Texts.Count > 0 || pages.Count == 0) Flush();
        return pages;
    }
}
