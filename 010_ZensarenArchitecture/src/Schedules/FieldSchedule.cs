/*
 * Builds a field schedule grid and reads and writes its library template. Items turns the filtered
 * elements, or their parts from matching part sources, into keyed field sets. Table puts those
 * into buckets, one per group key, or one per item when ungrouped. It then formats each column
 * through an aggregate and sorts the rows. Subtotal and total rows follow, and their null ids set
 * them apart from item rows. Template and ReadTemplate convert the options to and from a library
 * file. The static comparers order numbers numerically, text naturally, and missing values last.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;
using Row = (string Key, System.Collections.Generic.List<string> Cells, Zensaren.Platform.FieldValue[] Sort);

namespace Zensaren.Architecture.Schedules;

/// <summary>A tabular schedule of model fields per element: filtered, grouped, sorted, subtotalled and totalled as the schedule's options say.</summary>
public sealed partial class FieldSchedule : IScheduleSource
{
    /// <summary>The schedule kind, and the key its options are stored under.</summary>
    public const string KindId = "fields";
    public const string Title = "Field schedule";
    /// <summary>The library format of a schedule template (.lapinschedule).</summary>
    public const string FileFormat = "zensaren-schedule";

    public string Kind => KindId;
    public string Label => Title;

    /// <summary>
    /// Passes a null schedule, so the grid is built from FieldScheduleOptions.Of(null) and titled
    /// with Title.
    /// </summary>
    public ScheduleGrid Grid(IQueryContext q) => Table(q, null);

    public ScheduleGrid Grid(IQueryContext q, Entity schedule) => Table(q, schedule);

    /// <summary>The heading a bare field word gets: the part past a relation's dot (unless that part names a parameter scope), capitalised.</summary>
    public static string FieldHeading(string field)
    {
        string head = field.Trim();
        if (head.Equals("class", StringComparison.OrdinalIgnoreCase)) return "Kind";
        if (head.Contains('{') || head.StartsWith('=')) return head;
        int dot = head.IndexOf('.');
        // Only a dot after the first character counts, and a scope prefix keeps the whole word;
        // "host.room.name" becomes "name", then "Name".
        if (dot > 0 && !ParamScopes.IsScope(head[..dot])) head = head[(head.LastIndexOf('.') + 1)..];
        return head is { Length: > 0 } ? char.ToUpperInvariant(head[0]) + head[1..] : head;
    }

    static string HeadingOf(FieldColumn c)
    {
        // An explicit heading wins, then a formula shown as "= formula", then the field's own
        // heading.
        string head = c.Heading ?? (c.Formula != null ? "= " + c.Formula : FieldHeading(c.Field));
        // The unit is appended unless the heading already holds a '(': "Area" with unit "m²" gives
        // "Area (m²)".
        return c.Unit == null || head.Contains('(') ? head : head + " (" + c.Unit + ")";
    }

    /// <summary>The rows the options define: every element the filter passes, or with a <c>source</c> each part of those elements, plus the source's loose parts that pass the filter.</summary>
    public static List<(string, ElementFields)> Items(IQueryContext q, FieldScheduleOptions o, string units)
    {
        var elements = ElementFilter.Elements(q, o.Filter, units);
        // Without a source, each filtered element gives one row keyed by its own id.
        if (o.Source == null) return elements.Select(e => (e.Id, new ElementFields(q, e, units))).ToList();

        var sources = q.Services.All<IPartSource>().Where(p => p.Source == o.Source).ToList();
        var rows = new List<(string, ElementFields)>();
        // Every element is paired with every part of every matching source, and the row key
        // "elementId#partKey" keeps the parts apart. Own takes the part's fields in place of the
        // element's own.
        foreach (var element in elements)
            foreach (var source in sources)
                foreach (var part in source.PartsOf(q, element))
                    rows.Add((element.Id + "#" + part.Key, new ElementFields(q, element, units) { Own = part.Fields }));

        // A loose part is kept only when its element passes the filter on its own; the context is
        // built only when there is a filter to test.
        var context = o.Filter != null ? new ElementFilter.Context(q, (string)null, units) : null;
        foreach (var source in sources)
            foreach (var (element, part) in source.LooseParts(q))
                if (o.Filter == null || o.Filter.Matches(context, element, new ElementFields(q, element, units)))
                    rows.Add((element.Id + "#" + part.Key, new ElementFields(q, element, units) { Own = part.Fields }));
        return rows;
    }

    static ScheduleGrid Table(IQueryContext q, Entity schedule)
    {
        var o = FieldScheduleOptions.Of(schedule);
        string units = DraftingResources.Book(q.Model).Units;
        var items = Items(q, o, units);
        var columns = o.Columns;
        bool grouped = o.GroupBy.Count > 0;
        var buckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);
        var subtotals = new Dictionary<string, Bucket>(StringComparer.Ordinal);
        var all = Enumerable.Range(0, columns.Count).Select(_ => new List<FieldValue>()).ToArray();

        Bucket NewBucket(string[] cells) => new()
        {
            Cells = cells,
            Values = Enumerable.Range(0, columns.Count).Select(_ => new List<FieldValue>()).ToArray()
        };

        foreach (var (id, f) in items)
        {
            // A missing group value shows as "—", which ByCells sorts last among the shown group
            // columns.
            string[] cells = o.GroupBy.Select(g => { var v = f.Value(g); return v.Exists ? v.Shown : "—"; }).ToArray();
            // Grouped rows share a bucket when all their group cells match; ungrouped rows get one
            // bucket per item id.
            string key = grouped ? string.Join("\u001F", cells) : id;
            if (!buckets.TryGetValue(key, out var bucket))
            {
                buckets[key] = bucket = NewBucket(cells);
                // The bucket's sort values come from its first item only.
                bucket.Sort = o.SortBy.Select(x => f.Value(x.Field)).ToArray();
            }
            Bucket sub = null;
            if (o.SubtotalsBy.Count > 0)
            {
                // Unlike group cells, a missing subtotal value becomes an empty string.
                string[] subCells = o.SubtotalsBy.Select(g => { var v = f.Value(g); return v.Exists ? v.Shown : ""; }).ToArray();
                string subKey = string.Join("\u001F", subCells);
                if (!subtotals.TryGetValue(subKey, out sub)) subtotals[subKey] = sub = NewBucket(subCells);
                sub.Ids.Add(id);
            }
            bucket.Ids.Add(id);
            for (int i = 0; i < columns.Count; i++)
            {
                // Each value goes into its row bucket, its subtotal bucket and the whole-column
                // list, so subtotals and totals aggregate items rather than row cells.
                var value = f.Value(columns[i].Token);
                bucket.Values[i].Add(value);
                sub?.Values[i].Add(value);
                all[i].Add(value);
            }
        }

        // A column counts as numeric when it has at least one value and every existing value has a
        // number; an empty column is not numeric.
        bool[] numeric = all.Select(vs => vs.Any(v => v.Exists) && vs.Where(v => v.Exists).All(v => v.Number.HasValue)).ToArray();
        var book = DraftingResources.Book(q.Model);
        var datum = columns.Any(c => c.Level != null) ? LevelDatum.Of(q.Model, (Entity)null, (string)null) : null;
        int shownGroups = o.GroupColumns ? o.GroupBy.Count : 0;
        bool counted = grouped && o.Count;

        // An explicit aggregate wins. Otherwise numeric, non-level columns sum and the rest list
        // their values.
        string Aggregate(int i) => columns[i].Aggregate ?? (!numeric[i] || columns[i].Level != null ? "list" : "sum");

        // Level columns are formatted through the level datum. Other columns are scaled by their
        // unit factor, so 2.5 with unit "mm" becomes 2500. Format then beats Decimals (2 gives
        // "0.00"), and Expr.Format is the fallback.
        string Number(int i, double v, bool whole = false)
        {
            var c = columns[i];
            if (!whole && c.Level != null && datum != null)
            {
                var level = datum.As(c.Level);
                return c.Decimals is int dd ? level.TextWith(v, x => LevelDatum.Number(x, dd, false)) : level.Text(v, book, false);
            }
            if (!whole && c.Unit != null && Units.TryGetValue(c.Unit, out double factor)) v *= factor;
            if (whole) return Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
            if (c.Format != null) return v.ToString(c.Format, CultureInfo.InvariantCulture);
            return c.Decimals is int d
                ? v.ToString(d == 0 ? "0" : "0." + new string('0', d), CultureInfo.InvariantCulture)
                : Expr.Format(v, (string)null);
        }

        // Text that is not a strict number, such as "12a", is shown as it stands, even when a
        // number was parsed from it.
        string Plain(int i, FieldValue v) =>
            v.Number is double n && (v.Text == null || FieldValue.StrictNumber(v.Text) != null) ? Number(i, n) : v.Shown;

        // Sum and avg ignore values without numbers. Min and max use numbers only when every
        // present value has one, and otherwise take the first or last shown text in natural order.
        string Cell(int i, List<FieldValue> vs, bool total)
        {
            var present = vs.Where(v => v.Exists).ToList();
            var numbers = present.Where(v => v.Number.HasValue).Select(v => v.Number.Value).ToList();
            switch (Aggregate(i))
            {
                case "sum": return numbers.Count == 0 ? "" : Number(i, numbers.Sum());
                case "avg": return numbers.Count == 0 ? "" : Number(i, numbers.Average());
                case "min":
                    return numbers.Count > 0 && numbers.Count == present.Count
                        ? Number(i, numbers.Min())
                        : present.Select(v => v.Shown).Order(Natural).FirstOrDefault() ?? "";
                case "max":
                    return numbers.Count > 0 && numbers.Count == present.Count
                        ? Number(i, numbers.Max())
                        : present.Select(v => v.Shown).Order(Natural).LastOrDefault() ?? "";
                // "rows" counts every item, missing values included; "count" counts only existing
                // ones.
                case "rows": return vs.Count.ToString(CultureInfo.InvariantCulture);
                case "count": return present.Count.ToString(CultureInfo.InvariantCulture);
                case "countDistinct":
                    return present.Select(v => v.Shown).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString(CultureInfo.InvariantCulture);
            }
            // List, first and any unrecognised aggregate leave subtotal and total cells empty.
            if (total) return "";
            if (Aggregate(i) == "first" || present.Count <= 1)
            {
                var first = present.FirstOrDefault();
                return first.Exists ? Plain(i, first) : "";
            }
            // Several values are shown once each, case-insensitively, in natural order, for
            // example "2, 10, A".
            return string.Join(", ", present.Select(v => Plain(i, v)).Distinct(StringComparer.OrdinalIgnoreCase).Order(Natural));
        }

        // Used for ungrouped rows, which hold exactly one value per column. A number is formatted
        // when its text is strictly numeric or the column sets a unit, decimals, format or level.
        string Single(int i, FieldValue v)
        {
            if (!v.Exists) return "";
            var c = columns[i];
            return v.Number is double n
                && (v.Text == null || FieldValue.StrictNumber(v.Text) != null || c.Unit != null || c.Decimals.HasValue || c.Format != null || c.Level != null)
                ? Number(i, n) : v.Shown;
        }

        // Orders rows when no sort fields are set, cell by cell. Strictly numeric pairs compare as
        // numbers, so "9" comes before "10"; other pairs compare naturally.
        int ByCells(Row x, Row y)
        {
            for (int i = 0; i < Math.Min(x.Cells.Count, y.Cells.Count); i++)
            {
                string a = x.Cells[i], b = y.Cells[i];
                if (i < shownGroups && (a == "—") != (b == "—")) return a == "—" ? 1 : -1;
                int d = FieldValue.StrictNumber(a) is double m && FieldValue.StrictNumber(b) is double n ? m.CompareTo(n) : Natural.Compare(a, b);
                if (d != 0) return d;
            }
            return 0;
        }

        int BySort(Row x, Row y)
        {
            for (int i = 0; i < o.SortBy.Count; i++)
            {
                FieldValue a = x.Sort[i], b = y.Sort[i];
                int d = ValueOrder.Compare(a, b);
                // Descending only flips the result when both values exist, so missing values stay
                // last either way.
                if (d != 0) return o.SortBy[i].Desc && a.Exists && b.Exists ? -d : d;
            }
            return 0;
        }

        bool IsSubtotal(string field) => field != null && o.SubtotalsBy.Contains(field, StringComparer.OrdinalIgnoreCase);

        var rows = new List<Row>();
        foreach (var (key, bucket) in buckets)
        {
            // Group cells appear only when GroupColumns is set, followed by the count and then one
            // cell per column.
            var cells = new List<string>(o.GroupColumns ? bucket.Cells : []);
            if (counted) cells.Add(bucket.Ids.Count.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < columns.Count; i++)
                cells.Add(grouped ? Cell(i, bucket.Values[i], false) : Single(i, bucket.Values[i][0]));
            // A grouped row's key joins its group cells with "|"; an ungrouped row keeps the item
            // id.
            rows.Add((grouped ? string.Join("|", bucket.Cells) : key, cells, bucket.Sort));
        }
        // Order is a stable sort, so rows that compare equal keep their bucket order.
        if (o.SortBy.Count > 0) rows = rows.Order(Comparer<Row>.Create(BySort)).ToList();
        else rows.Sort(ByCells);

        var headings = new List<string>(o.GroupColumns
            ? o.GroupBy.Select(g => HeadingOf(new FieldColumn(g, null, null, null, null, null, null, null)))
            : []);
        if (counted) headings.Add("Count");
        headings.AddRange(columns.Select(HeadingOf));
        // Repeated headings are numbered from their second use on: "Area", "Area 2".
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < headings.Count; i++)
        {
            int n = seen[headings[i]] = seen.GetValueOrDefault(headings[i]) + 1;
            if (n > 1) headings[i] = $"{headings[i]} {n}";
        }

        // The grid and ids lists stay parallel; each subtotal or total row added below gets a null
        // id.
        var grid = rows.Select(r => (IReadOnlyList<string>)r.Cells).ToList();
        var ids = rows.Select(r => r.Key).ToList();

        if (rows.Count > 0)
        {
            // Subtotal buckets are ordered by their cells with ValueOrder, comparing each cell as
            // text.
            var ordered = subtotals.Values.OrderBy(x => x.Cells, Comparer<string[]>.Create((x, y) =>
            {
                for (int i = 0; i < x.Length; i++)
                {
                    int d = ValueOrder.Compare(FieldValue.OfText(x[i]), FieldValue.OfText(y[i]));
                    if (d != 0) return d;
                }
                return 0;
            }));
            foreach (var sub in ordered)
            {
                // Returns the subtotal cell for the field's position in SubtotalsBy, matched
                // case-insensitively.
                string SubtotalText(string field) =>
                    sub.Cells[o.SubtotalsBy.ToList().FindIndex(x => string.Equals(x, field, StringComparison.OrdinalIgnoreCase))];

                // Group and field columns that are subtotal fields show the subtotal's value as a
                // label. All other columns show the aggregate.
                var cells = new List<(string Text, bool Label)>(o.GroupColumns
                    ? o.GroupBy.Select(g => IsSubtotal(g) ? (SubtotalText(g), true) : ("", false))
                    : []);
                if (counted) cells.Add((sub.Ids.Count.ToString(CultureInfo.InvariantCulture), false));
                for (int i = 0; i < columns.Count; i++)
                    cells.Add(IsSubtotal(columns[i].Field)
                        ? (SubtotalText(columns[i].Field), true)
                        : (Cell(i, sub.Values[i], true), false));
                // The first non-label cell becomes "Total", replacing the count or aggregate it
                // held.
                int first = cells.FindIndex(x => !x.Label);
                if (first >= 0) cells[first] = ("Total", false);
                grid.Add(cells.Select(x => x.Text).ToList());
                ids.Add(null);
            }
        }

        // A total row is added for two or more rows, or for a single row when TotalsAlways is set.
        if (o.Totals && (rows.Count > 1 || o.TotalsAlways && rows.Count > 0))
        {
            var total = new List<string>(Enumerable.Repeat("", shownGroups));
            // The count cell totals all items, not the number of rows.
            if (counted) total.Add(items.Count.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < columns.Count; i++) total.Add(Cell(i, all[i], true));
            // The first cell reads "Total", replacing the first column's total when no group or
            // count cells come before it.
            total[0] = "Total";
            grid.Add(total);
            ids.Add(null);
        }

        return new ScheduleGrid(schedule?.Name ?? Title, headings, grid, ids);
    }

    /// <summary>The schedule as a library template: its options with element, level, material, group and phase ids replaced by their names, plus its custom columns and charts.</summary>
    public static JsonObject Template(IModelView m, Entity s)
    {
        var o = FieldScheduleOptions.Of(s);
        if (o.Filter is { } filter)
        {
            // The project's phase list maps phase ids to names, and it is empty when the project
            // has none.
            var phases = ((Spatial.Project(m)?.Attrs["phases"] as JsonObject)?["phases"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>().ToList();

            // An id that names no entity is kept as it stands; otherwise the reference type's name
            // is used, falling back to the entity's name.
            string Display(string id) => m.Get(id) is { } e ? ReferenceTypes.Name(e) ?? e.Name : id;

            // The with expressions build new options, so the schedule's stored options are left
            // unchanged.
            o = o with
            {
                Filter = filter with
                {
                    Types = [.. filter.Types.Select(Display)],
                    Storeys = [.. filter.Storeys.Select(Display)],
                    Materials = [.. filter.Materials.Select(Display)],
                    Groups = [.. filter.Groups.Select(Display)],
                    Phases = [.. filter.Phases.Select(id =>
                        phases.FirstOrDefault(p => (string)p["id"] == id) is { } phase ? (string)phase["name"] ?? id : id)]
                }
            };
        }

        var template = new JsonObject { ["name"] = s.Name, [KindId] = o.ToJson() };
        // The arrays are deep-cloned because a JsonNode can belong to only one parent.
        if (s.Attrs["customColumns"] is JsonArray { Count: > 0 } custom) template["customColumns"] = custom.DeepClone();
        if (s.Attrs["charts"] is JsonArray { Count: > 0 } charts) template["charts"] = charts.DeepClone();
        return LibraryFile.Write(Spec, template, LibraryFile.SourceOf(m));
    }

    public static LibraryFile.Spec Spec => LibraryFile.Of(FileFormat);

    /// <summary>Reads a template given as a JSON object or as its text.</summary>
    public static JsonObject ReadTemplate(JsonNode given)
    {
        JsonNode node = given;
        // A JSON string value is parsed as the file text, and text that fails to parse gets the
        // same message as a wrong format.
        if (given is JsonValue value && value.TryGetValue(out string text))
        {
            try { node = JsonNode.Parse(text); }
            catch (JsonException) { throw new CommandException("That is not a schedule file (.lapinschedule)."); }
        }
        // The format tag must equal FileFormat exactly.
        if (node is not JsonObject file || (string)file["format"] != FileFormat)
            throw new CommandException("That is not a schedule file (.lapinschedule).");
        var root = LibraryFile.Read(file, Spec, []).Root;
        // The options under KindId go through FieldScheduleOptions.Check before the root is
        // returned.
        FieldScheduleOptions.Check(root[KindId]);
        return root;
    }

    public static string TemplateText(JsonObject template) => template.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Case-insensitive, with digit runs compared as numbers, so "Wall 2" sorts before "Wall 10".
    /// </summary>
    static readonly StringComparer Natural = StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);

    /// <summary>
    /// Factors that multiply a value held in metres, square metres, cubic metres or kilograms; a
    /// unit not listed here leaves the number unscaled.
    /// </summary>
    static readonly Dictionary<string, double> Units = new(StringComparer.Ordinal){
        ["m"] = 1d, ["cm"] = 100d, ["mm"] = 1000d, ["km"] = 1e-3,
        ["m²"] = 1d, ["m2"] = 1d, ["cm²"] = 1e4, ["mm²"] = 1e6, ["ha"] = 1e-4,
        ["m³"] = 1d, ["m3"] = 1d, ["dm³"] = 1e3, ["l"] = 1e3, ["L"] = 1e3, ["cm³"] = 1e6,
        ["kg"] = 1d, ["t"] = 1e-3
    };
    /// <summary>
    /// Missing values sort last. Two numbers compare numerically unless either one's text is
    /// present and not strictly numeric; all other pairs compare their shown text naturally.
    /// </summary>
    static readonly IComparer<FieldValue> ValueOrder = Comparer<FieldValue>.Create((a, b) =>
        a.Exists != b.Exists ? !a.Exists ? 1 : -1
        : a.Number is double x && b.Number is double y && !(a.Text is { } && FieldValue.StrictNumber(a.Text) is null)
            && !(b.Text is { } && FieldValue.StrictNumber(b.Text) is null) ? x.CompareTo(y)
        : Natural.Compare(a.Shown, b.Shown));

    /// One group's rows by id, its group cells, per-column values and sort values.
    sealed class Bucket
    {
        /// <summary>
        /// One id per item in the bucket; its count fills the Count column.
        /// </summary>
        public readonly List<string> Ids = [];
        public string[] Cells = [];
        public List<FieldValue>[] Values = [];
        public FieldValue[] Sort = [];
    }
}
