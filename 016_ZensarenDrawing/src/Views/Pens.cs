using System.Globalization;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

// Model layer → plotter pens: cut fills, hatches, lines and texts, each grouped
// into one pen per layer, colour, weight and dash, and returned in a fixed order.
public static class Pens
{
    /// <summary>The edge grid's sampling step and the fallback weight of a separation line, in millimetres.</summary>
    public const double Separation = 0.25;

    /// <summary>Default line weights in millimetres at 1:1.</summary>
    public static readonly (double Cut, double Seen, double Hidden, double Beyond, double Separation) Default = (0.5, 0.25, 0.18, 0.13, 0.5);

    /// <summary>The ISO pen widths: 0.13, 0.18, 0.25, 0.35, 0.5, 0.7 and 1.0 mm.</summary>
    public static readonly double[] IsoWeights = [0.13, 0.18, 0.25, 0.35, 0.5, 0.7, 1.0];

    /// <summary>The named line weights ("heavy", "medium", "light", "hairline") in millimetres.</summary>
    private static readonly Dictionary<string, double> Named = new()
    {
        ["heavy"] = 0.7, ["medium"] = 0.5, ["light"] = 0.25, ["hairline"] = 0.13,
    };

    /// <summary>
    /// A free-form line weight back out to millimetres, snapped to the nearest ISO width,
    /// answering null when the text names no width, so the caller falls back to its
    /// convention's weight.
    /// </summary>
    public static double? WeightMm(string? weight)
    {
        if (weight == null) return null;
        if (Named.TryGetValue(weight, out var named)) return named;
        if (!double.TryParse(weight, NumberStyles.Float, CultureInfo.InvariantCulture, out var mm)) return null;
        // Only finite positive numbers snap to an ISO width; 0.3 snaps to 0.25 since ties go to
        // the first nearest width, and 0, negatives, NaN and infinity give null.
        return mm > 0 && double.IsFinite(mm) ? IsoWeights.MinBy(w => Math.Abs(w - mm)) : null;
    }

    /// <summary>
    /// The weight two ISO steps below <paramref name="cut"/>; the thinnest step when the
    /// weight is not on the ISO set.
    /// </summary>
    public static double SeenWeight(double cut) => IsoWeights[Math.Max(0, Array.IndexOf(IsoWeights, cut) - 2)];

    private static string Pale(string css) => HexColor.Mix(css, 0.6);

    /// <summary>
    /// The segments of every batt hatch, batched by background flag, scale, angle
    /// flip (<see cref="BattHatch.FlipsAt"/>) and join group, each batch in the file's
    /// order, spending down <paramref name="budget"/>. The result: per batched member,
    /// its segments.
    /// </summary>
    private static Dictionary<int, List<HatchSegment>> Batts(List<MaterialHatch> hatches, Options o, int budget)
    {
        var out2 = new Dictionary<int, List<HatchSegment>>();
        var battable = Enumerable.Range(0, hatches.Count).Where(i => BattHatch.Is(HatchLibrary.Find(hatches[i].Pattern, o.Patterns))).ToList();
        // Hatches only share a batch when background flag, scale, flip and join group all match,
        // so that joined members are laid out together with one spacing and one direction.
        foreach (var g in battable.GroupBy(i => (hatches[i].Background, hatches[i].Scale, Pens.FlipsAngle(hatches[i]), hatches[i].Join?.Item1)))
        {
            var ids = g.ToList();
            var segs = BattHatch.Segments(
                ids.Select(i => new BattHatch.BattBand(hatches[i].Loops.Select(l => (IReadOnlyList<Vec2>)l).ToList(), hatches[i].Axis, hatches[i].Scale, Pens.FlipsAngle(hatches[i]))).ToList(),
                1.2 * o.Scale / 1000.0, Math.Max(0, budget),
                (a, b) => hatches[ids[a]].Joins(hatches[ids[b]]));
            for (int k = 0; k < ids.Count; k++)
            {
                out2[ids[k]] = segs[k];
                // Budget spent by one batch is deducted before the next batch is laid, so later
                // batches can be cut short or empty.
                budget -= segs[k].Count;
            }
        }
        return out2;
    }

    /// <summary>A view's drawing → pens: fills, then hatches, then lines, texts and membranes; where <paramref name="m"/> is given, its material looks, fills and hatches are applied.</summary>
    public static List<Pen> Of(ViewDrawing d, MaterialDrawingResult? m, Options o)
    {
        var pens = new Dictionary<string, Pen>();

        // Every pen is keyed by layer, colour, weight and dash, so equal styles reuse one pen and
        // its segments are merged later.
        Pen Merge(string key, Func<Pen> make) => pens.TryGetValue(key, out var existing) ? existing : pens[key] = make();

        CategoryGraphics? Cat(string cls) =>
            LineStyles.CategoryOf(cls) is { } category && o.Categories != null && o.Categories.TryGetValue(category, out var graphics) ? graphics : null;

        for (int i = 0; i < d.Cuts.Count; i++)
        {
            if (m?.HidePolygons.Contains(i) == true) continue;
            var p = d.Cuts[i];
            // An element's designed colour, paled, wins over the class fill and
            // the material fill, unless the material look filters it out.
            var look = m?.Graphics.GetValueOrDefault(i);
            // A look that keeps its fill blocks only the class fill below; a designed colour or
            // the material fill still applies.
            bool keeps = look?.KeepsFill ?? false;
            // The designed colour applies only when the look does not filter fills, and is paled
            // by mixing at 0.6.
            string? fill = look?.FilterFill != true && o.ElementColors?.GetValueOrDefault(p.Element) is { } designed
                        ? Pale(designed) : null;
            fill ??= keeps ? null : Cat(p.Class)?.FillColor;
            fill ??= m?.Fills.GetValueOrDefault(i);
            if (fill == null) continue;
            Merge($"fill:{fill}", () => new Pen("FILL", null, 0, fill)).Loops.AddRange(p.Loops);
        }
        foreach (var f in d.Fills ?? [])
        {
            // A designed fill wins, exactly like a designed cut's.
            string? fill = o.ElementColors?.GetValueOrDefault(f.Element) is { } designed
                        ? Pale(designed) : null;
            fill ??= Cat(f.Class)?.FillColor ?? f.Color;
            // A fill of a hidden class is dropped even when it has a designed colour.
            if (fill == null || Cat(f.Class)?.Hidden == true) continue;
            Merge($"fill:{fill}", () => new Pen("FILL", null, 0, fill)).Loops.AddRange(f.Loops);
        }

        var hatches = new List<MaterialHatch>(m?.Hatches ?? []);
        // A class's cut hatch replaces the material's pattern unless the look
        // keeps its own hatch, and is added to cut polygons that have none.
        if (o.Categories is not null)
        {
            // With categories given, a background hatch is dropped when its class has a cut hatch
            // and the look does not keep its own; a foreground hatch keeps its place but takes the
            // class pattern at scale 1 with no units.
            hatches = [.. hatches.Where(h => !h.Background || h.Look?.KeepsHatch == true || Cat(h.Class)?.CutHatch == null)
                .Select(h => h.Look?.KeepsHatch == true || Cat(h.Class)?.CutHatch is not { } cut ? h : h with { Pattern = cut, Scale = 1.0, Units = null })];
            for (int i = 0; i < d.Cuts.Count; i++)
            {
                if (Cat(d.Cuts[i].Class)?.CutHatch is not { } cut) continue;
                // A cut polygon already carrying a material hatch over the same loop list is
                // skipped, so the class pattern is not drawn twice over it.
                if (m is not null && m.Hatches.Any(h => ReferenceEquals(h.Loops, d.Cuts[i].Loops))) continue;
                // A look that keeps its own hatch keeps the class pattern off its polygon.
                if (m?.Graphics.TryGetValue(i, out var kept) == true && kept.KeepsHatch) continue;
                hatches.Add(new MaterialHatch(d.Cuts[i].Loops, cut, 1.0, null, d.Cuts[i].Class));
            }
        }

        int budget = o.MaxHatchSegments;
        // Batt hatches are laid once up front in groups, and the budget passed here is only their
        // ceiling; the running budget below is what actually limits output in hatch order.
        var batts = Batts(hatches, o, budget);
        for (int n = 0; n < hatches.Count; n++)
        {
            var h = hatches[n];
            var pattern = HatchLibrary.Find(h.Pattern, o.Patterns);
            if (pattern == null) continue;
            var cat = Cat(h.Class);
            string lineColor = cat?.LineColor ?? "#000000";
            var look = h.Look;
            var bg = h.Background ? look?.Background : null;
            string color = look == null ? lineColor : bg != null
                ? ResolvedMaterial.Ink(bg.HatchColor ?? lineColor, look.Halftone, look.HatchOpacity)
                : look.HatchInk(lineColor);
            // The look's hatch line type, resolved from the declared line-type
            // table; never for a background.
            double[]? dash = h.Background ? null : look?.HatchLineType is { } hlt && Dashes.Of(hlt, o.LineTypes) is { Length: > 0 } hd ? hd : null;
            string layer = h.Background ? "hatchbg" : "hatch";

            // Background weight, then the look's hatch weight, then the hatch's pen.
            double HatchWidth(int? pen) => bg?.HatchWeight ?? (h.Background ? null : look?.HatchWeight)
                ?? (pen is { } penNo ? LineStyles.PenWidth(o.Table ?? LineStyles.DefaultPenTable(), penNo, o.Scale) : Pens.Default.Beyond);

            if (BattHatch.Is(pattern))
            {
                // The batched segments, spent against what is left of the budget.
                var segs = batts[n];
                // The batts were laid against the whole budget before any other hatch spent from
                // it, so they are trimmed here to what earlier hatches in the list have left; a
                // negative remainder counts as zero.
                if (segs.Count > Math.Max(0, budget)) segs = segs.GetRange(0, Math.Max(0, budget));
                budget -= segs.Count;
                double bw = HatchWidth(h.Pen);
                Merge($"{layer}:{color}:{bw}:{Dash(dash)}", () => new Pen("HATCH", color, bw, null, dash)).Segments.AddRange(segs.Select(s => (s.A, s.B)));
            }
            else if (pattern.Solid)
            {
                // An explicit hatch colour wins; otherwise the class fill, the
                // hatch's fill or the line colour, inked by the look.
                string solid = look?.HatchColor != null || bg?.HatchColor != null ? color
                    : ((look?.KeepsFill ?? false) ? null : cat?.FillColor) ?? h.Fill ?? lineColor;
                if (look != null && look.HatchColor == null && bg?.HatchColor == null)
                    solid = ResolvedMaterial.Ink(solid, look.Halftone, look.HatchOpacity);
                Merge((h.Background ? "solidbg" : "solid") + ":" + solid, () => new Pen("HATCH", null, 0, solid)).Loops.AddRange(h.Loops);
            }
            else
            {
                var lay = HatchScale.Lay(pattern, o.Scale, h.Scale, h.Angle, h.Origin,
                    Math.Max(0, budget), h.Units, o.MinHatchSpacing);
                if (lay == null) continue;
                var (hits, _) = HatchFill.Segments(h.Loops.Select(l => (IReadOnlyList<Vec2>)l).ToList(), pattern, lay);
                budget -= hits.Count;
                double w = HatchWidth(h.Pen);
                Merge($"{layer}:{color}:{w}:{Dash(dash)}", () => new Pen("HATCH", color, w, null, dash)).Segments.AddRange(hits.Select(s => (s.A, s.B)));
            }
        }

        // Outlines laid over the hatches they bound.
        var sep = Separations(d);
        var marked = m?.Graphics.Values.Any(g => g.CutLine != null || g.SeparatorLine != null) == true
            ? MaterialLines(d, m, sep) : null;
        for (int i = 0; i < d.Lines.Count; i++)
        {
            if (m?.DropLines.Contains(i) == true) continue;
            var l = d.Lines[i];
            var cat = Cat(l.Class);
            // A separation is a cut line along two or more same-class cut polygons; it is drawn on
            // the cut pen but with a seen weight.
            bool keepsCut = l.Role == "cut" && sep.Contains(i);
            if (cat?.Hidden == true) continue;
            if (!o.HiddenLines && l.Role == "hidden") continue;

            // Resolution order: the role's style, the separation style, the
            // material's marked line, the line's own style, then its own pen.
            var ls = o.LineStyle?.Invoke(l.Role, l.Class, l.Element);
            // The separation style only fills in what it sets, leaving the role style's width,
            // colour or dash in place otherwise.
            if (keepsCut && o.LineStyle?.Invoke("separation", l.Class, l.Element) is { } sep2)
                ls = new(sep2.WidthMm ?? ls?.WidthMm, sep2.Color ?? ls?.Color, sep2.Dash ?? ls?.Dash);
            if (marked != null && marked.TryGetValue(i, out var ml))
                ls = new(ml.Weight ?? ls?.WidthMm, ml.Color ?? ls?.Color, ml.LineType != null ? Dashes.Of(ml.LineType, o.LineTypes) : ls?.Dash);
            if (l.Style is { Empty: false } style)
                ls = new(style.Pen is { } sp ? LineStyles.PenWidth(o.Table ?? LineStyles.DefaultPenTable(), sp, o.Scale) : ls?.WidthMm,
                         style.Color ?? ls?.Color, style.Pattern != null ? Dashes.Of(style.Pattern, o.LineTypes) : ls?.Dash);
            // The line's own pen and colour are used only where nothing above set them and the
            // class has no weight or colour of its own, so a class setting is never overridden by
            // a line's own style.
            if (l.Own is { Empty: false } own)
                ls = new(ls?.WidthMm ?? (cat?.LineWeight == null && own.Pen is { } op ? (double?)LineStyles.PenWidth(o.Table ?? LineStyles.DefaultPenTable(), op, o.Scale) : null),
                         ls?.Color ?? (cat?.LineColor == null ? own.Color : null),
                         ls?.Dash ?? (own.Pattern != null ? Dashes.Of(own.Pattern, o.LineTypes) : null));
            // The element's designed colour wins, then the resolved style, then the class.
            var colour = o.ElementColors?.GetValueOrDefault(l.Element) ?? ls?.Color ?? cat?.LineColor;
            switch (l.Role)
            {
                case "hidden":
                {
                    string c = colour ?? "#666666";
                    double w = ls?.WidthMm ?? Pens.Default.Hidden;
                    double[]? dash = ls?.Dash ?? Dashes.Of("hidden");
                    Merge($"hidden:{c}:{w}:{Dash(dash)}", () => new Pen("HIDDEN", c, w, null, dash)).Segments.Add((l.A, l.B));
                    break;
                }
                case "overhead":
                {
                    string c = colour ?? "#888888";
                    double w = ls?.WidthMm ?? Pens.Default.Seen * 0.7;
                    double[] dash = ls?.Dash ?? [2, 1];
                    Merge($"overhead:{c}:{w}:{Dash(dash)}", () => new Pen("OVERHEAD", c, w, null, dash)).Segments.Add((l.A, l.B));
                    break;
                }
                case "beyond":
                {
                    string c = colour ?? "#9ca3af";
                    double w = ls?.WidthMm ?? Pens.Default.Beyond;
                    double[]? dash = ls?.Dash;
                    Merge($"beyond:{c}:{w}:{Dash(dash)}", () => new Pen("BEYOND", c, w, null, dash is { Length: > 0 } ? dash : null)).Segments.Add((l.A, l.B));
                    break;
                }
                default:
                {
                    bool cut = l.Role == "cut";
                    string c = colour ?? "#000000";
                    double w = ls?.WidthMm
                        ?? (WeightMm(cat?.LineWeight) is { } weight
                            ? (keepsCut ? SeenWeight(weight) : cut ? weight : SeenWeight(weight))
                            : keepsCut ? Separation : cut ? Pens.Default.Cut : Pens.Default.Seen);
                    // An empty dash array counts as solid, so an empty and a missing dash share
                    // one pen key.
                    double[]? dash = ls?.Dash is { Length: > 0 } rs ? rs : null;
                    var pen = Merge($"{(cut ? "cut" : "seen")}:{c}:{w}:{Dash(dash)}", () => new Pen(cut ? "CUT" : "SEEN", c, w, null, dash));
                    pen.Segments.Add((l.A, l.B));
                    break;
                }
            }
        }

        // Texts: a file's own height scaled back to model space, the default
        // text height otherwise.
        foreach (var t in d.Texts ?? [])
        {
            if (Cat(t.Class)?.Hidden == true) continue;
            string c = o.ElementColors?.GetValueOrDefault(t.Element) ?? Cat(t.Class)?.LineColor ?? t.Color ?? "#000000";
            // A text's own height is in paper millimetres and is turned into model units by
            // multiplying by 1000 and dividing by the scale; zero or negative heights fall back to
            // the default.
            double height = t.Height is { } h && h > 0 ? h * 1000.0 / o.Scale : o.TextHeight;
            Merge($"text:{c}", () => new Pen("TEXT", c, 0, null)).Texts.Add(
                new PenText(t.At, t.Text, Math.Round(height, 3), t.Angle, "start", "bottom", false, "sans"));
        }

        // A membrane's lines, in one dashed black pen.
        if (m != null && m.Membranes.Count > 0)
            Merge("membrane", () => new Pen("MEMBRANE", "#000000", Pens.Default.Separation, null, Dashes.Of("dashed")))
                .Segments.AddRange(m.Membranes);

        return Ordered(pens);
    }

    /// <summary>Whether a foreground hatch's look turns its angle the other way (<see cref="BattHatch.FlipsAt"/>).</summary>
    internal static bool FlipsAngle(MaterialHatch h) =>
        !h.Background && h.Look is { } look && BattHatch.FlipsAt(look.HatchAngle);

    /// <summary>A dash pattern as a key fragment: its values joined by spaces, empty for none.</summary>
    internal static string Dash(double[]? dash) => dash != null ? string.Join(" ", dash) : "";

    /// <summary>The cut lines that lie along the edges of two or more cut polygons of their own class.</summary>
    public static HashSet<int> Separations(ViewDrawing d)
    {
        var holds = new HashSet<int>();
        var grids = new Dictionary<string, EdgeGrid>();
        for (int i = 0; i < d.Cuts.Count; i++)
        {
            var p = d.Cuts[i];
            if (!grids.TryGetValue(p.Class, out var grid)) grids[p.Class] = grid = new EdgeGrid();
            foreach (var l in p.Loops)
                for (int k = 0; k < l.Length; k++)
                    grid.Add(i, l[k], l[(k + 1) % l.Length]);
        }
        var index = new HashSet<int>();
        for (int i = 0; i < d.Lines.Count; i++)
        {
            var l = d.Lines[i];
            if (l.Role != "cut" || !grids.TryGetValue(l.Class, out var grid)) continue;
            index.Clear();
            grid.Holding(l.A, l.B, index);
            if (index.Count >= 2) holds.Add(i);
        }
        return holds;
    }

    /// <summary>For each cut line on an edge of a polygon with a material look, the heaviest of those looks' cut lines (their separator lines where the line is a separation), ties going to the look name that sorts first.</summary>
    public static Dictionary<int, MaterialLine> MaterialLines(ViewDrawing d, MaterialDrawingResult m, HashSet<int> separations)
    {
        var marks = new Dictionary<int, MaterialLine>();
        var grid = new EdgeGrid();
        for (int i = 0; i < d.Cuts.Count; i++)
        {
            // Only polygons with a material look are indexed, so only their edges can mark a cut
            // line.
            if (!m.Graphics.ContainsKey(i)) continue;
            foreach (var l in d.Cuts[i].Loops)
                for (int k = 0; k < l.Length; k++)
                    grid.Add(i, l[k], l[(k + 1) % l.Length]);
        }
        var index = new HashSet<int>();
        for (int i = 0; i < d.Lines.Count; i++)
        {
            var l = d.Lines[i];
            if (l.Role != "cut") continue;
            index.Clear();
            grid.Holding(l.A, l.B, index);
            if (index.Count == 0) continue;
            bool sep = separations.Contains(i);
            MaterialLine? mark = null;
            string? name = null;
            foreach (var p in index)
            {
                var look = m.Graphics[p];
                var candidate = sep ? look.SeparatorLine : look.CutLine;
                if (candidate == null) continue;
                // A candidate with no weight ranks as -1, below any weighted line, so it wins only
                // against other unweighted candidates or on name order.
                double w = candidate.Weight ?? -1, cw = mark?.Weight ?? -1;
                // On equal weights the ordinal-first look name wins, which makes the choice
                // independent of the set's iteration order.
                if (mark == null || w > cw || (w == cw && string.CompareOrdinal(look.Name, name) < 0))
                { name = look.Name; mark = candidate; }
            }
            if (mark != null) marks[i] = mark;
        }
        return marks;
    }

    /// <summary>Whether both p and q lie on the segment ab, within a small tolerance.</summary>
    private static bool OnEdge(Vec2 p, Vec2 q, Vec2 a, Vec2 b)
    {
        var e = b - a;
        double len = e.Length;
        // A degenerate edge shorter than 1e-9 holds nothing; without this the division below would
        // give a non-finite direction.
        if (len < 1e-9) return false;
        var u = e * (1 / len);
        // Both ends must lie within 1e-4 of the infinite line and between -1e-4 and len + 1e-4
        // along it, so a stroke that only overlaps the edge's line beyond its ends is not held.
        bool Holds(Vec2 x) { var f = x - a; return Math.Abs(Vec2.Cross(u, f)) <= 1e-4 && Vec2.Dot(u, f) is >= -1e-4 and var c && c <= len + 1e-4; }
        return Holds(p) && Holds(q);
    }

    /// <summary>Deterministic pen order: fills, solid background hatches, solid hatches, background hatches, hatches, beyond/hidden, overhead, seen, membrane, then cut and text.</summary>
    private static List<Pen> Ordered(Dictionary<string, Pen> pens)
    {
        // Collinear runs of every non-hatch pen are merged into one stroke.
        foreach (var p in pens.Values.Where(x => x.Layer != "HATCH" && x.Segments.Count > 1))
        {
            var merged = LineMerge.Merge(p.Segments);
            p.Segments.Clear();
            p.Segments.AddRange(merged);
        }
        // OrderBy is a stable sort, so pens of equal weight keep the order in which they were
        // first created.
        return pens.OrderBy(kv => Weight(kv.Key, kv.Value)).Select(kv => kv.Value).ToList();
    }

    /// <summary>Sort key for Ordered: a pen's place by its layer, and for hatches by its key and fill.</summary>
    internal static double Weight(string key, Pen p) => p.Layer switch
    {
        "FILL" => 0,
        "HATCH" => key.StartsWith("solidbg:", StringComparison.Ordinal) ? 0.5 : p.Fill != null ? 1 : key.StartsWith("hatchbg:", StringComparison.Ordinal) ? 1.5 : 2,
        "BEYOND" or "HIDDEN" => 3,
        "OVERHEAD" => 4,
        "SEEN" => 5,
        "MEMBRANE" => 6,
        // Cut after seen, text with it.
        _ => 7,
    };

    /// <summary>Every input of a pen conversion, as one value compared by its members.</summary>
    /// <param name="Table">The declared pen table's line weights.</param>
    public sealed record Options(double Scale = 100, bool HiddenLines = true,
        LineStyles.Resolver? LineStyle = null, IReadOnlyDictionary<string, CategoryGraphics>? Categories = null,
        IReadOnlyList<HatchPattern>? Patterns = null, int MaxHatchSegments = 60_000,
        IReadOnlyDictionary<string, string>? ElementColors = null, LineStyles.PenTable? Table = null,
        IReadOnlyList<LineTypeDef>? LineTypes = null, double MinHatchSpacing = 0.7,
        double TextHeight = 2.5);

    /// <summary>An index over polygon edges in square cells of half a millimetre.</summary>
    private sealed class EdgeGrid
    {
        private const double Size = 0.5;
        private readonly List<(int Poly, Vec2 A, Vec2 B)> _edges = [];
        private readonly Dictionary<(long, long), List<int>> _cells = [];
        private static (long, long) Key(Vec2 p) => ((long)Math.Floor(p.X / Size), (long)Math.Floor(p.Y / Size));

        public void Add(int poly, Vec2 a, Vec2 b)
        {
            int id = _edges.Count;
            _edges.Add((poly, a, b));
            // Every cell the edge's span crosses, sampled every Separation along
            // it. Consecutive duplicates skip the cell list it is already in.
            int steps = (int)Math.Min(1_000_000, Math.Ceiling((b - a).Length / Pens.Separation));
            (long, long)? previous = null;
            for (int i = 0; i <= steps; i++)
            {
                // Zero steps means a zero-length edge, which is indexed in its start point's cell
                // alone, avoiding a division by zero.
                var key = Key(steps == 0 ? a : a + (b - a) * (i / (double)steps));
                if (key == previous) continue;
                previous = key;
                if (!_cells.TryGetValue(key, out var cell)) _cells[key] = cell = [];
                // An edge can leave a cell and come back to it only along a straight span if the
                // samples straddle a corner, so checking the cell's last id is enough to keep each
                // edge listed once per cell.
                if (cell.Count == 0 || cell[^1] != id) cell.Add(id);
            }
        }

        /// <summary>Records in polys every polygon one of whose edges holds the stroke p..q, searching the cells around the stroke's midpoint.</summary>
        public void Holding(Vec2 p, Vec2 q, HashSet<int> polys)
        {
            // Only the 3 by 3 cells around the midpoint are searched, so a stroke is found only
            // when some edge holding it crosses a cell within one cell (0.5 mm) of its midpoint;
            // the midpoint of a held stroke lies on the edge, so its own cell always qualifies.
            var (cx, cy) = Key((p + q) * 0.5);
            const long Reach = 1;
            for (long x = -Reach; x <= Reach; x++)
                for (long y = -Reach; y <= Reach; y++)
                    if (_cells.TryGetValue((cx + x, cy + y), out var cell))
                        foreach (var id in cell)
                            if (!polys.Contains(_edges[id].Poly) && OnEdge(p, q, _edges[id].A, _edges[id].B))
                                polys.Add(_edges[id].Poly);
        }
    }
}
