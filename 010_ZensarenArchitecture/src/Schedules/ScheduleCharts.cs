using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Schedules;

public sealed record ScheduleChart(
    string Id,
    string Kind,
    string Title,
    string Category,
    string? Value,
    string Aggregate,
    int? Top)
{
    /// <summary>
    /// A chart from its JSON node. Null when the node is not an object or
    /// is missing what the chart needs.
    /// </summary>
    public static ScheduleChart? From(JsonNode? n)
    {
        // The id and a non-empty category are required. A title may be missing and then reads as
        // empty.
        if (n is not JsonObject o
            || (string?)o["id"] is not { } id
            || (string?)o["category"] is not { Length: > 0 } category)
        {
            return null;
        }
        // An unknown or missing kind falls back to a column chart, and an unknown aggregate falls
        // back to sum.
        string kind = Kinds.Contains((string?)o["kind"]) ? (string)o["kind"]! : "column";
        string title = (string?)o["title"] ?? "";
        string? value = (string?)o["value"] is { Length: > 0 } v ? v : null;
        string aggregate = Aggregates.Contains((string?)o["aggregate"])
            ? (string)o["aggregate"]!
            : "sum";
        // A top below 1 is dropped, which means no limit. A fractional value is truncated, so 2.9
        // keeps 2.
        double? top = Zensaren.Model.Json.Number(o["top"]);
        return new ScheduleChart(id, kind, title, category, value, aggregate,
            top is >= 1 ? (int)top : null);
    }

    /// <summary>
    /// The chart blocks of a schedule, in the order they were made.
    /// </summary>
    public static List<ScheduleChart> Of(Entity schedule) =>
        schedule.Attrs["charts"] is JsonArray a
            ? a.Select(From).OfType<ScheduleChart>().ToList()
            : [];

    /// <summary>The line above the chart: its title, else what it shows.</summary>
    public string Heading =>
        Title.Trim() is { Length: > 0 } t ? t
            : Value is not null && Aggregate != "count"
            ? $"{AggregateLabel(Aggregate)} of {Value} by {Category}"
            : "Count by " + Category;

    public static string AggregateLabel(string a) => a switch
    {
        "count" => "Count",
        "avg" => "Average",
        "min" => "Least",
        "max" => "Most",
        _ => "Sum",
    };

    public static readonly string[] Kinds = ["bar", "column", "pie", "line"];
    public static readonly string[] Aggregates = ["sum", "count", "avg", "min", "max"];
}

public static class ScheduleCharts
{
    /// <summary>One number from a cell, or null.</summary>
    public static double? Number(string? text) =>
        Numbers.Parse(text, NumberMode.Grouped);

    /// <summary>The row that adds up the others: „Total ...".</summary>
    public static bool IsTotal(IReadOnlyList<string> row) =>
        row.Count > 0 && row[0].Trim().StartsWith("Total",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The chart's bars or slices: one per distinct value of the category
    /// column, in order of first appearance, with their aggregate
    /// (or how many rows they are). Each row counts once, the „Total ..."
    /// row not at all. At most Top are kept and what is left over becomes
    /// „Other".
    /// </summary>
    public static List<(string Group, double Value)> Values(
        ScheduleChart c,
        IReadOnlyList<string> columns,
        IReadOnlyList<IReadOnlyList<string>> rows)
    {
        int category = IndexOf(columns, c.Category)
            ?? throw new CommandException("The table has no column „" + c.Category + "”.");
        // A count, or a chart with no value column, totals rows instead of numbers, so a missing
        // value column is not an error then.
        int? value = c.Value is not null && c.Aggregate != "count"
            ? IndexOf(columns, c.Value)
                ?? throw new CommandException("The table has no column „" + c.Value + "”.")
            : null;
        var groups = new List<(string Label, List<double> Numbers, int Rows)>();
        foreach (var row in rows)
        {
            if (IsTotal(row)) continue;
            // Rows too short for the category column, or with a blank cell there, are grouped
            // together under „—".
            string label = category<row.Count && row[category].Trim() is { Length: > 0 } t
                ? t : "—";
            // Labels match exactly and case-sensitively after trimming, so „A" and „a" become
            // separate groups.
            int at = groups.FindIndex(g => g.Label == label);
            if (at < 0) { groups.Add((label, [], 0)); at = groups.Count - 1; }
            var g = groups[at];
            // A row with an empty or unparsable cell still counts toward Rows but adds no number.
            // An avg, min or max with no numbers shows 0.
            if (value is int n && n < row.Count && Number(row[n]) is double num)
                g.Numbers.Add(num);
            // The tuple is copied out of the list, so the changed row count has to be written
            // back. The Numbers list is shared and was already added to in place.
            groups[at] = (g.Label, g.Numbers, g.Rows + 1);
        }
        var values = groups.Select(g => (g.Label, value is null ? g.Rows : c.Aggregate switch
        {
            "avg" => g.Numbers.Count > 0 ? g.Numbers.Average() : 0,
            "min" => g.Numbers.Count > 0 ? g.Numbers.Min() : 0,
            "max" => g.Numbers.Count > 0 ? g.Numbers.Max() : 0,
            _ => g.Numbers.Sum(),
        })).ToList<(string Group, double Value)>();
        // Top is at least 1 here, so Take(top - 1) can be empty. With Top = 1, every group merges
        // into one „Other".
        if (c.Top is int top && values.Count > top)
        {
            // OrderByDescending is stable, so equal values keep their first-appearance order and
            // the same groups are kept on every run.
            var sorted = values.OrderByDescending(x => x.Value).ToList();
            // Skip(top - 1) leaves room for „Other": with Top = 5 and 8 groups, the 4 largest stay
            // and the other 4 merge, so 5 entries come back.
            var rest = sorted.Skip(top - 1).ToList();
            // Sums and counts add up across the merged groups; avg, min and max take the mean of
            // the merged values. The merged entry is placed after the kept groups, which are now
            // ordered by value rather than by first appearance.
            values = [.. sorted.Take(top - 1), ("Other",
                c.Aggregate is "sum" or "count" ? rest.Sum(x => x.Value) : rest.Average(x => x.Value))];
        }
        return values;
    }

    static int? IndexOf(IReadOnlyList<string> columns, string name)
    {
        for (int i = 0; i < columns.Count; i++)
            if (string.Equals(columns[i], name, StringComparison.OrdinalIgnoreCase))
                return i;
        return null;
    }

    /// <summary>A value the way the drawing reads it: whole if whole.</summary>
    public static string Text(double v) =>
        Math.Abs(v - Math.Round(v)) < 1e-9
            ? Math.Round(v).ToString(CultureInfo.InvariantCulture)
            : v.ToString("0.##", CultureInfo.InvariantCulture);

    static double Step(double max)
    {
        if (max <= 0) return 1;
        double raw = max / 4;
        double p = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        // The step is the smallest of 1, 2, 5 or 10 times a power of ten that covers a quarter of
        // the range, which gives about four gridlines.
        return new[] { 1, 2, 5, 10 }.Select(f => f * p).First(s => s >= raw);
    }

    /// <summary>One piece of the drawing: pen by pen and the height it takes.</summary>
    sealed class Pens
    {
        readonly Dictionary<string, Pen> byKey = [];
        public readonly List<Pen> All = [];

        Pen Get(string key, Func<Pen> make)
        {
            // Each distinct key makes one pen, added to All in first-use order. Shapes with the
            // same colour and width share that pen.
            if (!byKey.TryGetValue(key, out var p)) { byKey[key] = p = make(); All.Add(p); }
            return p;
        }

        /// <summary>
        /// The width is part of the key, so lines of the same colour but different widths stay on
        /// separate pens.
        /// </summary>
        public void Line(Vec2 a, Vec2 b, double w, string colour = "#000000") =>
            Get($"l:{colour}:{w}",
                () => new Pen("SCHEDULE-CHART", colour, w, null, null)).Segments.Add((a, b));

        public void Fill(IReadOnlyList<Vec2> loop, string colour) =>
            Get("f:" + colour,
                () => new Pen("SCHEDULE-CHART", null, 0, colour, null)).Loops.Add(loop);

        public void Text(Vec2 at, string text, double size,
            string anchor = "middle", double angle = 0, bool bold = false,
            string baseline = "bottom") =>
            Get("t", () => new Pen("TEXT", "#000000", 0, null, null)).Texts.Add(
                new PenText(at, text, size, angle, anchor, baseline, bold, "sans", false));
    }

    static IReadOnlyList<Vec2> Box(double x0, double y0, double x1, double y1) =>
        [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];

    /// <summary>A string cut to what fits: its start is enough to tell it by.</summary>
    static string Short(string s, int n) =>
        s.Length > n ? s[..(n - 1)] + "…" : s;

    /// <summary>A band that holds nothing but one line of text.</summary>
    public static ScheduleBand Message(string text)
    {
        var pens = new Pens();
        pens.Text(new(0, 6), text, 2.5, "start", 0, false, "bottom");
        // The width is estimated at 1.7 mm per character, with a minimum of 40 mm.
        return new(Math.Max(40, text.Length * 1.7), 10, pens.All);
    }

    /// <summary>The drawing for what a chart shows, in paper millimetres.
    /// Columns, or a line with one point per value, stand on a value axis
    /// with gridlines; bars run to the right of their categories; pie slices
    /// fill a disc from twelve o'clock, with the caption to its right.</summary>
    public static ScheduleBand Draw(ScheduleChart c,
        List<(string Group, double Value)> values, double maxWidth = 380)
    {
        var pens = new Pens();
        if (values.Count == 0) return Message("Nothing to show: the table has no rows.");
        const double t = 2.5;
        if (c.Kind == "pie") return Pie(pens, values, t);
        if (c.Kind == "bar") return Bars(pens, values, t, maxWidth);
        // The plot runs from y = 6 at its highest value down to y = 66 at
        // its lowest; values below zero extend the scale under the zero line.
        double high = Math.Max(values.Max(v => v.Value), 0);
        double low = Math.Min(values.Min(v => v.Value), 0);
        // Example: values from 0 to 37 give raw = 9.25 and a step of 10, so the axis runs from 0
        // to 40 in four gridlines.
        double step = Step(Math.Max(high - low, 1e-9));
        double top = Math.Ceiling(high / step) * step;
        double bottom = Math.Floor(low / step) * step;
        // This keeps top above bottom, so Y never divides by zero, even when every value is 0.
        if (top - bottom < 1e-12) top = bottom + step;
        // Each category gets between 8 and 24 mm. With many values, the plot can run wider than
        // maxWidth.
        double slot = Math.Clamp((maxWidth - 30) / values.Count, 8, 24);
        double w = slot * values.Count;   // the width of the plot
        // At roughly 1.5 mm per character, a label wider than its slot makes all labels turn 60°
        // and get cut to 24 characters.
        bool rotated = values.Any(v => v.Group.Length * 1.5 > slot);
        // This maps the top of the scale to y = 6 and the bottom to y = 66, so y grows downward.
        double Y(double v) => 6 + 60 * (top - v) / (top - bottom);
        // The half step of slack absorbs floating-point drift, so the top gridline is still drawn
        // after repeated additions.
        for (double grid = bottom; grid <= top + step / 2; grid += step)
        {
            pens.Line(new(18, Y(grid)), new(18 + w, Y(grid)), 0.13, "#bbbbbb");
            pens.Text(new(16.5, Y(grid) + 0.9), Text(grid), 2, "end", 0, false, "bottom");
        }
        pens.Line(new(18, 6), new(18, 66), 0.25, "#000000");   // the value axis
        pens.Line(new(18, Y(0)), new(18 + w, Y(0)), 0.25, "#000000");   // the zero line
        Vec2? previous = null;
        for (int i = 0; i < values.Count; i++)
        {
            var (group, value) = values[i];
            double cx = 18 + slot * (i + 0.5);
            if (c.Kind == "line")
            {
                var point = new Vec2(cx, Y(value));
                if (previous is Vec2 p) pens.Line(p, point, 0.5, Palette[0]);
                pens.Fill(Box(cx - 0.9, point.Y - 0.9, cx + 0.9, point.Y + 0.9), Palette[0]);
                previous = point;
            }
            else
            {
                pens.Fill(Box(cx - slot * 0.35, Math.Min(Y(value), Y(0)),
                    cx + slot * 0.35, Math.Max(Y(value), Y(0))),
                    Palette[i % Palette.Length]);
            }
            pens.Text(new(cx, Math.Min(Y(value), Y(0)) - 1), Text(value),
                2, "middle", 0, false, "bottom");
            if (rotated) pens.Text(new(cx + 0.8, 68), Short(group, 24),
                2, "end", 60, false, "middle");
            else pens.Text(new(cx, 70), group, 2, "middle", 0, false, "bottom");
        }
        // Rotated labels need depth under the axis in proportion to the longest cut label.
        double height = rotated
            ? values.Max(v => Short(v.Group, 24).Length) * 1.1 + 4 : 6;
        return new(18 + w + 4, 66 + height, pens.All);
    }

    static readonly string[] Palette =
    [
        "#4e79a7", "#f28e2b", "#59a14f", "#e15759", "#76b7b2",
        "#edc948", "#b07aa1", "#ff9da7", "#9c755f", "#bab0ac",
    ];

    static ScheduleBand Bars(Pens p, List<(string Group, double Value)> values,
        double t, double maxWidth)
    {
        // One row of 6 mm a value, the categories on the left, the value
        // written past the end of each bar; the longest bar takes the whole
        // width that is left, at most 120 mm.
        double labels = Math.Min(120, maxWidth - 40 - 20);
        // Bars are drawn by magnitude, so a negative value runs right as well, with its sign shown
        // only in its text. The floor of 1e-9 avoids dividing by zero when every value is 0.
        double max = Math.Max(values.Max(v => Math.Abs(v.Value)), 1e-9);
        for (int i = 0; i < values.Count; i++)
        {
            var (group, value) = values[i];
            double y = i * 6;
            double bar = labels * Math.Abs(value) / max;
            // The category ends where the bar starts; longer ones are cut short.
            p.Text(new(38, y + 4.2), Short(group, 26), t, "end");
            // A bar of at least 0.3 mm keeps a zero value visible.
            p.Fill(Box(40, y + 1, 40 + Math.Max(bar, 0.3), y + 6 - 1),
                Palette[i % Palette.Length]);
            p.Text(new(40 + bar + 1.5, y + 4.2), Text(value), t, "start");
        }
        p.Line(new(40, 0), new(40, values.Count * 6), 0.25, "#000000");
        return new(40 + labels + 20, values.Count * 6, p.All);
    }

    static ScheduleBand Pie(Pens p, List<(string Group, double Value)> values, double t)
    {
        var centre = new Vec2(32, 32);
        double total = values.Sum(v => Math.Max(v.Value, 0));
        double start = -Math.PI / 2;    // „twelve o'clock" first
        for (int i = 0; i < values.Count; i++)
        {
            double v = Math.Max(values[i].Value, 0);
            // A slice with zero or negative value takes no angle, but it still gets a caption row,
            // shown at 0 %.
            if (total <= 0 || v <= 0) continue;
            double angle = 2 * Math.PI * v / total;
            // Arcs use one segment per 5° and at least two. Example: a quarter slice gets 18
            // segments.
            int steps = Math.Max(2, (int)Math.Ceiling(angle / (Math.PI / 36)));
            var loop = new List<Vec2> { centre };
            for (int k = 0; k <= steps; k++)
            {
                double az = start + angle * k / steps;
                loop.Add(centre + new Vec2(Math.Cos(az), Math.Sin(az)) * 30);
            }
            p.Fill(loop, Palette[i % Palette.Length]);
            start += angle;
        }
        double x = 70;   // the caption: a column, and the numbers next to it
        for (int i = 0; i < values.Count; i++)
        {
            double y = 4 + i * 5.5;
            p.Fill(Box(x, y, x + 3.5, y + 3.5), Palette[i % Palette.Length]);
            double share = total > 0 ? Math.Max(values[i].Value, 0) / total * 100 : 0;
            p.Text(new(x + 5.5, y + 3.2),
                $"{Short(values[i].Group, 30)}  {Text(values[i].Value)}  ({share.ToString("0.#", CultureInfo.InvariantCulture)} %)",
                t, "start", 0, false, "bottom");
        }
        // Caption width is estimated at 1.7 mm per character, capped at 60 characters. The 12
        // covers the spaces, brackets and percentage.
        double labels = 5.5 + Math.Min(values.Max(v =>
            Short(v.Group, 30).Length + Text(v.Value).Length + 12), 60) * 1.7;
        // The height is at least 64 mm, which leaves room for the 30 mm radius disc centred at y =
        // 32.
        return new(x + labels, Math.Max(64, 4 + values.Count * 5.5), p.All);
    }
}
