using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>
/// Bar-bending schedule: grouping by written mark, pieces summed, a total of length AND mass per row
/// and per diameter, plus a grand total — regardless of which resident drew each bar. Rows whose bars
/// differ in diameter or length are noted, not re-derived here.
/// </summary>
public sealed class RebarSchedule : IScheduleSource
{
    public string Kind => "rebar";
    public string Label => "Bar bending schedule";

    /// <summary>
    /// The column TEMPLATE: the layout is data; headings and formats are resolved per render,
    /// never persisted.
    /// </summary>
    public const string TemplateFields =
        """
        {
          "source": "rebar", "groupBy": ["rebarPartition", "rebarMark", "rebarVariant"], "groupColumns": false, "count": false, "totals": "always",
          "sort": ["rebarPartition", "rebarMarkLetters", "rebarMarkNumber", "rebarLength"],
          "subtotals": ["rebarDiameter"],
          "columns": [
            { "field": "rebarMark", "heading": "Mark", "aggregate": "first" },
            { "field": "rebarDiameter", "heading": "Ø (mm)", "aggregate": "first", "format": "0.###" },
            { "field": "rebarShape", "heading": "Shape", "aggregate": "first" },
            { "field": "rebarCount", "heading": "No.", "aggregate": "sum", "decimals": 0 },
            { "field": "rebarLength", "heading": "Length (m)", "aggregate": "first", "decimals": 2 },
            { "field": "rebarTotal", "heading": "Total (m)", "aggregate": "sum", "decimals": 2 },
            { "field": "rebarMass", "heading": "Mass (kg)", "aggregate": "sum", "decimals": 2 }
          ]
        }
        """;

    /// <summary>The shipped column ids (row cells are positional, so they are the order). The
    /// rendered headings come from <see cref="ColumnsOf"/>.</summary>
    public static readonly string[] Columns = { "Mark", "Ø (mm)", "Shape", "No.", "Length (m)", "Total (m)", "Mass (kg)", "Note" };

    /// <summary>The rendered column headings, in shipped order — the notation's text per column.</summary>
    public static string[] ColumnsOf(Notation n) => ColumnKeys.Select(k => n.Format(k, _ => null)).ToArray();
    private static readonly string[] ColumnKeys =
        { "heading.mark", "heading.diameter", "heading.shape", "heading.count", "heading.length", "heading.total", "heading.mass", "heading.note" };

    /// <summary>
    /// Only two formats exist: exactly two decimals, or up to three with trailing zeros dropped for
    /// any other value.
    /// </summary>
    private static string N(double v, int decimals = 2)
        => v.ToString(decimals == 2 ? "0.00" : "0.###", CultureInfo.InvariantCulture);

    /// <summary>One schedule contribution: mark, bar, pieces and partition. Grouping, sorting and
    /// totals stay in <see cref="Rows(IEnumerable{Entry}, out double, bool, Notation?)"/>.</summary>
    public sealed record Entry(int Mark, double Diameter, string Shape, int Count, double Length, bool Derived = false,
        string Partition = "")
    {
        /// <summary>The entity's own written text; the integer-derived <see cref="Written"/>
        /// otherwise. Grouping keys on it, one schedule line per real mark.</summary>
        public string MarkText { get; init; } = "";
        /// <summary>What the sheet writes for the mark — the stored text, else the integer form.</summary>
        public string Written => MarkText.Length > 0 ? MarkText : Mark.ToString(CultureInfo.InvariantCulture);
        /// <summary>The mark's letter prefix — independent-numbering partitions sort by it.</summary>
        public string Letters => new(Written.Where(c => !char.IsDigit(c)).ToArray());
    }

    /// <summary>Every scheduled rebar element's contribution — single bars, runs, sets, type stirrups
    /// and column bars, in one place so every consumer agrees.</summary>
    public static List<Entry> Entries(IModelView m, Func<string, ElementGeometry>? geometry = null)
        => Owned(m, geometry).Select(x => x.Entry).ToList();

    /// <summary>The CLAIM index: every rebar element that belongs on a sheet PAIRED with its own entry —
    /// drawn in an existing view and not excluded from the schedule. One predicate, every consumer.</summary>
    public static List<(Entity Element, Entry Entry)> Owned(IModelView m, Func<string, ElementGeometry>? geometry = null)
    {
        // An element counts only if not excluded and its viewId resolves to an existing view; a
        // missing viewId is looked up as an empty string.
        bool Drawn(Entity k) => !k.Bool("excludeSchedule") && Views.Find(m, k.Str("viewId") ?? "") != null;
        var a = new List<(Entity Element, Entry Entry)>();
        var s = RebarSettings.Of(m);
        foreach (var b in m.OfClass("ZensarenRebar"))
        {   // ONE settings fetch for the whole schedule; the mark's text is derived here, at host level.
            if (!Drawn(b)) continue;
            var spec = Rebars.SpecOf(b);
            a.Add((b, new(Rebars.Mark(b), spec.Diameter, RebarShapes.Def(spec.Shape).Label, Rebars.Pieces(b), RebarShapes.Length(spec), false, Rebars.Partition(b))
                { MarkText = RebarMarks.TextOf(s, b) }));
        }
        foreach (var r in m.OfClass("ZensarenRebarRun"))
        {   // ONE derivation per element — the run's piece positions.
            if (!Drawn(r)) continue;
            var spec = Rebars.SpecOf(r);
            // The run's piece count multiplied by the element's count gives the scheduled pieces.
            var pieces = Rebars.RunOf(r, spec, null).Item2;
            a.Add((r, new(Rebars.Mark(r), spec.Diameter, RebarShapes.Def(spec.Shape).Label, pieces.Count * Rebars.Count(r), RebarShapes.Length(spec), false, Rebars.Partition(r))
                { MarkText = RebarMarks.TextOf(s, r) }));
        }
        // Sets use the same settings fetch and geometry lookup, so their marks and ownership agree
        // with the single bars above.
        a.AddRange(RebarSets.Owned(m, s, geometry));   // one ownership source: bars + sets
        a.AddRange(TypeStirrups.Owned(m));   // per-type marked-shape rows
        // Column bars are taken once, so a bar seen from two faces is not counted twice.
        a.AddRange(ColumnBars.Owned(m));     // column bars, one box only — no facing duplication
        return a;
    }

    /// <summary>Registers the rebar part source and the shipped “bars by mark” schedule template.</summary>
    public static void RegisterTemplate(IModuleRegistry r)
    {
        r.Service<IPartSource>(new Parts());
        r.Service(ShippedScheduleTemplate.Of("rebarMarks", "Bars by mark", null, TemplateFields));
    }

    /// <summary>The rebar part source: one loose part per owned entry, numbered by written mark.</summary>
    private sealed class Parts : IPartSource
    {
        public string Source => "rebar";
        public string Label => "Reinforcing bars";

        public IReadOnlyList<(string, string)> Fields => new[]
        {
            ("rebarMark", "Mark"),
            ("rebarMarkNumber", "Mark number"),
            ("rebarMarkLetters", "Mark prefix"),
            ("rebarDiameter", "Ø (mm)"),
            ("rebarShape", "Shape"),
            ("rebarCount", "No."),
            ("rebarLength", "Length (m)"),
            ("rebarTotal", "Total length (m)"),
            ("rebarMass", "Mass (kg)"),
            ("rebarPartition", "Partition"),
            ("rebarVariant", "A type's bars of one mark: shape, Ø, length")
        };

        /// <summary>
        /// Rebar produces no per-element parts; everything comes through LooseParts.
        /// </summary>
        public IEnumerable<ElementPart> PartsOf(IQueryContext q, Entity element) => Array.Empty<ElementPart>();

        public IEnumerable<(Entity Assembly, ElementPart Part)> LooseParts(IQueryContext q)
        {
            var mark = new Dictionary<string, int>();   // ONE set of mark numbers
            foreach (var (e, x) in Owned(q.Model, q.Geometry))   // one ownership source: bars + sets
                yield return (e, Part(mark.TryGetValue(x.Written, out var k) ? k : mark[x.Written] = mark.Count + 1, x));
        }

        /// <summary>One entry as a part keyed by its mark's number, with the source's fields.</summary>
        static ElementPart Part(int n, Entry x) => ElementPart.Of(n.ToString(CultureInfo.InvariantCulture),
            ("rebarMark", x.Written), ("rebarMarkNumber", x.Mark), ("rebarMarkLetters", x.Letters),
            ("rebarDiameter", Math.Round(x.Diameter * 1000, 1)), ("rebarShape", x.Shape), ("rebarCount", x.Count),
            ("rebarLength", x.Length), ("rebarTotal", x.Count * x.Length),
            ("rebarMass", x.Count * x.Length * RebarShapes.MassPerMetre(x.Diameter)),
            ("rebarPartition", x.Partition), ("rebarVariant", VariantKey(x)));
    }

    /// <summary>Renders the schedule grid; the column headings are the model's rebar notation.</summary>
    public ScheduleGrid? Grid(IQueryContext q)
        => Table(q, null);

    /// <summary>The schedule ENTITY's own partition list scopes the rows.</summary>
    public ScheduleGrid? Grid(IQueryContext q, Entity schedule)
        => Table(q, schedule);

    private static ScheduleGrid? Table(IQueryContext q, Entity? schedule)
    {
        var all = Entries(q.Model, q.Geometry);
        // The partition column appears as soon as any entry has a partition, even when a
        // schedule's list narrows the rows to one.
        var byPartition = all.Any(x => x.Partition.Length > 0);   // the PROJECT-level view
        var only = PartitionsOf(schedule);   // a schedule entity owns its partition list
        // A schedule with no partition list shows every entry; otherwise matching is exact against
        // the trimmed list, so untrimmed or differently cased partitions drop out.
        var scoped = only == null ? all : all.Where(x => only.Contains(x.Partition)).ToList();
        var n = RebarSettings.Of(q.Model).Notation;
        var header = n.Format("schedule.title", _ => null);
        var heading = byPartition ? new[] { n.Format("heading.partition", _ => null) }.Concat(ColumnsOf(n)).ToArray() : ColumnsOf(n);
        return new ScheduleGrid(header, heading, Rows(scoped, out _, byPartition, n), null);
    }

    /// <summary>
    /// `partitions`: the schedule ENTITY's own partition list — empty/absent means “all of
    /// them” (the viewless default grid). Entries carry the partition as entered with no case rule, so
    /// matching is exact-string after trimming.
    /// </summary>
    public static HashSet<string>? PartitionsOf(Entity? schedule)
        => schedule?.Attrs["partitions"] is JsonArray p && p.Count > 0
            ? p.Select(x => ((string?)x)?.Trim() ?? "").ToHashSet()
            : null;

    /// <summary>The variant part of the grouping key: a derived entry also groups by shape,
    /// diameter and length; an ordinary one by its written mark alone.</summary>
    internal static string? VariantKey(Entry x) => x.Derived ? FormattableString.Invariant($"{x.Shape}|{Math.Round(x.Diameter * 1000, 1)}|{Math.Round(x.Length, 3)}") : null;

    /// <summary>Pre-formatted rows, plus totals per diameter and grand — kept as strings for
    /// the data table and headless tests (see <see cref="Grid(IQueryContext)"/>).
    /// byPartition: per-partition bending schedules WITHOUT losing the project-level
    /// subtotal — each partition's own totals, then the whole-job diameter/total table over ALL
    /// partitions (the subtotal). The grouping keys on Written — distinct marks stay
    /// distinct lines.</summary>
    public static List<IReadOnlyList<string>> Rows(IEnumerable<Entry> entries, out double totalMass,
        bool byPartition = false, Notation? notation = null)
    {
        // The grid's row shape: fixed column count unless a partition pass adds the leading column.
        IReadOnlyList<string> Line(string partition, string[] cells)
            => byPartition ? new[] { partition }.Concat(cells).ToArray() : cells;

        var n = notation ?? RebarNotation.Default;
        var total = n.Format("schedule.total", _ => null);
        var differs = n.Format("schedule.differs", _ => null);
        var rows = new List<IReadOnlyList<string>>();
        var byDiameter = new SortedDictionary<int, (double Len, double Mass)>();
        totalMass = 0;
        var all = entries.ToList();
        // One pass per partition, then the same subtotal over their union.
        var passes = byPartition ? all.Select(x => x.Partition).Distinct().Order(StringComparer.OrdinalIgnoreCase).ToList() : new List<string> { "" };
        foreach (var part in passes)
        {
            double partMass = 0;
            IEnumerable<Entry> pool = !byPartition ? all : all.Where(x => x.Partition == part);
            foreach (var g in pool
                .GroupBy(x => (x.Written, VariantKey(x)))
                .OrderBy(g => g.First().Letters, StringComparer.Ordinal).ThenBy(g => g.First().Mark).ThenBy(g => g.First().Length))
                {
                    var first = g.First();
                    var pieces = g.Sum(x => x.Count);
                    // A row is flagged as differing when any bar's diameter differs from the first
                    // by more than 1e-9 or its length by more than 0.0005; the row still shows the
                    // first bar's diameter and length, while the piece, total-length and mass
                    // columns sum every bar.
                    var mixed = g.Any(x => Math.Abs(x.Diameter - first.Diameter) > 1e-9 || Math.Abs(x.Length - first.Length) > 0.0005);
                    var itemLength = g.Sum(x => x.Count * x.Length);
                    // Mass is pieces × length × mass per metre of each bar's own diameter, so a
                    // mixed row still weighs every bar correctly; e.g. 4 bars of 2.5 m at 0.888
                    // kg/m give 8.88 kg.
                    var mass = g.Sum(x => x.Count * x.Length * RebarShapes.MassPerMetre(x.Diameter));
                    // Diameter is stored in metres and shown in millimetres with up to three
                    // decimals, so 0.012 renders as "12"; the cells are positional and must stay
                    // in the order of Columns.
                    rows.Add(Line(part, new[] { g.Key.Written, N(first.Diameter * 1000, 3), first.Shape, pieces.ToString(CultureInfo.InvariantCulture), N(first.Length), N(itemLength), N(mass), mixed ? differs : "" }));
                    // Subtotals key on whole millimetres, so 0.0120 m and 0.01204 m both land
                    // under 12; the SortedDictionary then emits diameter subtotals in ascending
                    // order.
                    var d = (int)Math.Round(first.Diameter * 1000);
                    // This accumulates across every partition pass, so the diameter table after
                    // the loop covers the whole job, not the last partition.
                    byDiameter[d] = byDiameter.TryGetValue(d, out var t) ? (t.Len + itemLength, t.Mass + mass) : (itemLength, mass);   // PROJECT subtotal spans partitions
                    totalMass += mass;
                    partMass += mass;
                }
                // With a single partition its subtotal would equal the grand total, so it is
                // written only when there are two or more passes.
                if (byPartition && passes.Count > 1)   // a partition without its own subtotal is unidentifiable
                    rows.Add(Line(part, new[] { "", "", total, "", "", "", N(partMass), "" }));
        }
        foreach (var (dia, a) in byDiameter)
            rows.Add(Line("", new[] { "", dia.ToString(CultureInfo.InvariantCulture), total, "", "", N(a.Len), N(a.Mass), "" }));
        // An empty entry list yields no rows at all rather than a lone zero total.
        if (rows.Count > 0)
            rows.Add(Line("", new[] { total, "", "", "", "", "", N(totalMass), "" }));
        return rows;
    }
}
