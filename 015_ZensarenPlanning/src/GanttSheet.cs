using System.Globalization;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>One <c>IfcWorkSchedule</c> sheet — the whole plan on a timeline.
/// Task list with WBS, duration and dates; the bars; the progress; the status
/// line at the data date.  The task count cuts pages down on the Y; the
/// header stays on each.</summary>
public sealed class GanttSheet : ISheetContent
{
    // Row, header and title heights and the text height, in mm on the sheet.
    const double RowH = 5;
    const double HeadH = 10;          // month band + tick labels
    const double TitleH = 9;
    const double Text = 2.2;

    const string Bar = "#5b85b3", Critical = "#d64545", Grid = "#c8c8c8";

    public bool Handles(Entity e) => e.Class == "IfcWorkSchedule";

    static string Dmy(DateOnly d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>Keeps text inside its column, cut with an ellipsis.</summary>
    static string Fit(string s, double width)
    {
        // A character is taken to be about 0.52 × Text wide. A 40 mm column holds 40 / 1.144 = 34
        // characters, so a longer string keeps 33 and gets "…". There are never fewer than 3.
        int max = Math.Max(3, (int)(width / (Text * 0.52)));
        return s.Length > max ? s[..(max - 1)] + "…" : s;
    }

    public IReadOnlyList<(double Width, double Height, List<Pen> Pens)> Pages(
        IQueryContext q, Entity e, double maxWidth, double? maxHeight)
    {
        var plan = PlanningModule.ReadResolved(q, out var elements);
        var result = PlanningModule.Solve(plan, levelled: true).Item1;
        double pageW = Math.Max(200, maxWidth);
        var settings = GanttSettings.Of(plan.Schedule);
        var vals = settings.IsEmpty ? null : TaskFields.All(plan, q.Model, elements, settings.Fields);
        var legend = settings.ColourBy is { } by && vals is not null
            ? TaskFields.Legend(settings, vals.Values.Select(v => v[by]))
            : null;
        // The appearance the settings pick, computed once for every page.
        var display = new Display(settings, vals, legend);

        // Columns: # · WBS+name · Days · Start · Finish · the picked fields.
        double[] cols = [8, Math.Clamp(pageW * 0.22, 40, 80), 13, 19, 19,
            ..settings.Columns.Select(_ => 18.0)];
        double tableW = cols.Sum();
        double chartW = pageW - tableW;

        // The horizontal range: project start back to the furthest finish,
        // with a little before and after.
        var dFrom = plan.Start.AddDays(-2);
        var dTo = (result.Times.Count > 0
            ? result.Times.Values.Max(t => t.Finish) : plan.Start).AddDays(4);
        // Kept at seven days or more, so a very short plan doesn't stretch one day across the
        // whole chart.
        int span = Math.Max(7, dTo.DayNumber - dFrom.DayNumber);
        double k = chartW / span;                    // mm per day
        // Entries are expected to wrap to a second line when there are more than eight. This
        // reserves the room for it on every page, so rowsPerPage stays the same across pages.
        double legendH = legend is { Count: > 0 } ? (legend.Count > 8 ? 12.0 : 7.5) : 0.0;
        // The page height left after the title, the header and the legend, split into whole rows.
        // With maxHeight 200 and no legend: (200 − 9 − 10) / 5 = 36 rows. There is always at least
        // one row. With no height limit, every row goes on one page.
        int rowsPerPage = maxHeight is { } hh
            ? Math.Max(1, (int)((hh - TitleH - HeadH - legendH) / RowH)) : int.MaxValue;

        var rows = plan.Rows.ToList();
        var pages = new List<(double, double, List<Pen>)>();
        // The body runs before the exit test, so a plan with no rows still gives one page with its
        // header.
        for (int off = 0; ; off += rowsPerPage)
        {
            var page = rows.Skip(off).Take(rowsPerPage).ToList();
            pages.Add(Page(plan, result, page, off, pages.Count == 0,
                cols, tableW, pageW, dFrom, dTo, k,
                d => tableW + (d.DayNumber - dFrom.DayNumber) * k, display));
            // Stops once this page reached the last row. The break is the only exit from the loop.
            if (off + rowsPerPage >= rows.Count) break;
        }
        return pages;
    }

    /// <summary>The settings after the colours are decided: the legend
    /// as <c>(text, colour, count)</c> in settings order, and the values
    /// read from the model once — the pages only look up.</summary>
    sealed record Display(GanttSettings Settings,
        Dictionary<string, Dictionary<string, TaskFieldValue>>? Values,
        List<(string Text, string Colour, int Count)>? Legend)
    {
        /// <summary>The task's colour — only where some task has one.</summary>
        public string? Colour(string task)
        {
            string? by = Settings.ColourBy;
            return by is not null && Legend is not null
                && Values?.GetValueOrDefault(task) is { } vs
                ? TaskFields.ColourOf(vs[by], Legend) : null;
        }

        /// <summary>The picked field's cell; empty where the task has none or
        /// the settings name no real field.</summary>
        public string Cell(string task, string field) =>
            Values?.GetValueOrDefault(task)?.GetValueOrDefault(field)?.Value ?? "";
    }

    (double, double, List<Pen>) Page(Plan p, CpmResult r, List<PlanTask> rows, int first, bool firstPage,
        double[] cols, double tableW, double width,
        DateOnly from, DateOnly to, double k, Func<DateOnly, double> X, Display display)
    {
        var critLine = new Pen("GANTT-CRITICAL", Critical, 0.35);
        var ink = new Pen("TEXT", "#000000");
        var rules = new Pen("GANTT", "#000000", 0.25);
        var gridV = new Pen("GANTT-GRID", Grid, 0.1);
        var bar = new Pen("GANTT-BAR", "#000000", 0.1, fill: Bar);
        var critBar = new Pen("GANTT-BAR", "#000000", 0.1, fill: Critical);
        var blackBar = new Pen("GANTT-BAR", "#000000", 0.1, fill: "#000000");
        var links = new Pen("GANTT-LINK", "#555555", 0.15);
        var status = new Pen("GANTT-STATUS", Critical, 0.25, dash: [2, 1]);
        var baselineBar = new Pen("GANTT-BASELINE", "#7d8791", 0.05, fill: "#aab2bb");
        var progress = new Pen("GANTT-PROGRESS", "#000000", fill: "#26313d");
        // Equals TitleH: the table starts right under the title.
        double y0 = 9;                                // below the title
        // One pen per colour used on the page, filled with that colour.
        var byColour = new Dictionary<string, Pen>();
        // One pen per colour is shared by the bars and the legend swatches, so a colour fills from
        // one pen.
        Pen colourOf(string c) => byColour.TryGetValue(c, out var p)
            ? p : byColour[c] = new Pen("GANTT-BAR", "#000000", 0.1, fill: c);

        // Page title and the date range.
        ink.Texts.Add(new PenText(new Vec2(0, 6),
            firstPage ? p.Name : p.Name + " (continued)", 5, Bold: true));
        // Max throws on an empty sequence. With no times, the end shown is the plan start.
        var end = r.Times.Count > 0 ? r.Times.Values.Max(t => t.Finish) : p.Start;
        ink.Texts.Add(new PenText(new Vec2(width, 6),
            $"{Dmy(p.Calendar.NextWorking(p.Start))} – {Dmy(end)}", 3, Anchor: "end"));

        // Table header.
        string[] head = ["#", "Task", "Days", "Start", "Finish", .. display.Settings.Columns.Select(TaskTiming.FieldName)];
        double x = 0;
        for (int c = 0; c < cols.Length; c++)
        {
            ink.Texts.Add(new PenText(new Vec2(x + 1, y0 + HeadH - 2), head[c], Text, Bold: true));
            x += cols[c];
            rules.Segments.Add((new Vec2(x, y0), new Vec2(x, y0 + HeadH + rows.Count * RowH)));
        }

        // Timeline header: months on the band's top row and a tick every
        // Monday below when a day gets at least a millimetre; years on top
        // and a tick every month otherwise.
        bool days = k * 7 >= 7;
        // The bottom of the last row, and the lower edge of the band.
        double bandY = y0 + HeadH + rows.Count * RowH;
        for (var m = days ? new DateOnly(from.Year, from.Month, 1) : new DateOnly(from.Year, 1, 1);
             m <= to; m = days ? m.AddMonths(1) : m.AddYears(1))
        {
            // The first month or year usually starts before dFrom. It is pulled to the chart's
            // left edge so it doesn't draw over the table.
            double mx = Math.Max(tableW, X(m));
            if (mx > width) break;
            rules.Segments.Add((new Vec2(mx, y0), new Vec2(mx, y0 + RowH)));
            string label = days ? m.ToString("MM.yyyy", CultureInfo.InvariantCulture) : m.ToString("yyyy", CultureInfo.InvariantCulture);
            // A label needs about 12 mm. None is written too close to the right edge.
            if (width - mx > 12)
                ink.Texts.Add(new PenText(new Vec2(mx + 1, y0 + RowH - 1.2), label, Text));
        }
        // The first tick: the first Monday from the range start in the day
        // mode, the first of the next month otherwise.
        DateOnly first2;
        if (days)
        {
            // Days to the next Monday, or zero when the range already starts on one. With Sunday =
            // 0 this gives 1; with Monday = 1 it gives 7 % 7 = 0; with Saturday = 6 it gives 2.
            first2 = from.AddDays((8 - (int)from.DayOfWeek) % 7);
        }
        else
        {
            var m1 = new DateOnly(from.Year, from.Month, 1);
            first2 = m1.AddMonths(1);
        }
        for (var dt = first2; dt <= to; dt = days ? dt.AddDays(7) : dt.AddMonths(1))
        {
            double dx = X(dt);
            if (dx > width) break;
            gridV.Segments.Add((new Vec2(dx, y0 + RowH), new Vec2(dx, bandY)));
            string lab = days ? dt.ToString("dd.MM", CultureInfo.InvariantCulture) : dt.ToString("MM", CultureInfo.InvariantCulture);
            double cell = days ? 7 : 30;             // days per tick
            // A tick label is written only when the gap to the next tick is wider than the text. A
            // tick gap is taken as 7 days, or 30 days in month mode.
            if (cell * k >= lab.Length * Text * 0.55 + 1)
                ink.Texts.Add(new PenText(new Vec2(dx + .6, y0 + HeadH - 1.2), lab, 1.87));
        }
        rules.Segments.Add((new Vec2(0, y0), new Vec2(width, y0)));
        rules.Segments.Add((new Vec2(tableW, y0 + RowH), new Vec2(width, y0 + RowH)));

        // The frame of the table and the bars.
        rules.Segments.Add((new Vec2(0, y0 + HeadH), new Vec2(width, y0 + HeadH)));
        rules.Segments.Add((new Vec2(0, bandY), new Vec2(width, bandY)));
        rules.Segments.Add((new Vec2(0, y0), new Vec2(0, bandY)));
        rules.Segments.Add((new Vec2(width, y0), new Vec2(width, bandY)));

        var rowOf = new Dictionary<string, int>();

        for (int i = 0; i < rows.Count; i++)
        {
            var t = rows[i];
            rowOf[t.Id] = i;
            // Every task shown in a row has to have a solved time, or the lookup throws.
            var tt = r.Times[t.Id];
            double top = y0 + HeadH + i * RowH, mid = top + RowH / 2, baseY = mid + RowH / 2 - 1.4;
            // Any task with no duration draws as a milestone, whether or not it is flagged. A
            // summary never does, because its span comes from its children.
            bool summary = p.IsSummary(t.Id), ms = !summary && (t.Milestone || t.Duration == 0);
            if (i > 0) gridV.Segments.Add((new Vec2(0, top), new Vec2(tableW, top)));

            double indent = 1 + 2.5 * (p.Level.GetValueOrDefault(t.Id));
            ink.Texts.Add(new PenText(new Vec2(1, baseY), $"{first + i + 1}", Text));
            ink.Texts.Add(new PenText(new Vec2(cols[0] + indent, baseY),
                Fit($"{p.Wbs[t.Id]} {t.Name}", cols[1] - indent - 1), Text,
                Bold: summary));
            double c2 = cols[0] + cols[1];
            // A summary shows the solved span, not its own stored duration. A milestone shows 0.
            ink.Texts.Add(new PenText(new Vec2(c2 + cols[2] - 1, baseY),
                $"{(summary ? tt.Duration : ms ? 0 : t.Duration)}", Text, Anchor: "end"));
            ink.Texts.Add(new PenText(new Vec2(c2 + cols[2] + 1, baseY),
                Dmy(tt.Start), Text));
            ink.Texts.Add(new PenText(new Vec2(c2 + cols[2] + cols[3] + 1, baseY),
                Dmy(tt.Finish), Text));
            double c5 = c2 + cols[2] + cols[3] + cols[4];
            for (int c = 0; c < display.Settings.Columns.Count; c++)
            {
                var value = display.Cell(t.Id, display.Settings.Columns[c]);
                if (value.Length > 0)
                    ink.Texts.Add(new PenText(new Vec2(c5 + 1, baseY),
                        Fit(value, cols[5 + c] - 2), Text));
                c5 += cols[5 + c];
            }

            // The bar.  A milestone is a diamond; a summary bar has the usual
            // flanks hanging below it; the plain one is a box.
            double bx0 = X(tt.Start), bx1 = X(tt.Finish.AddDays(1)), by = mid;
            if (ms)
            {
                blackBar.Loops.Add([new Vec2(bx0, by - 1.6), new Vec2(bx0 + 1.6, by),
                    new Vec2(bx0, by + 1.6), new Vec2(bx0 - 1.6, by)]);
            }
            else if (summary)
            {
                blackBar.Loops.Add([new Vec2(bx0, by - 1.2), new Vec2(bx1, by - 1.2),
                    new Vec2(bx1, by + 1.4), new Vec2(bx1 - 1, by + 0.4),
                    new Vec2(bx0 + 1, by + 0.4), new Vec2(bx0, by + 1.4)]);
            }
            else if (display.Colour(t.Id) is { } colour)
            {
                // A colour the picked field gives this task; critical reads
                // as a red frame around it.
                List<Vec2> box = [new Vec2(bx0, by - 1.3), new Vec2(Math.Max(bx1, bx0 + .4), by - 1.3),
                    new Vec2(Math.Max(bx1, bx0 + .4), by + 1.3), new Vec2(bx0, by + 1.3)];
                colourOf(colour).Loops.Add(box);
                // The same box also goes to the critical pen, so the red outline draws on top of
                // the colour fill.
                if (tt.Critical) critLine.Loops.Add(box);
            }
            else (tt.Critical ? critBar : bar).Loops.Add([new Vec2(bx0, by - 1.3),
                new Vec2(Math.Max(bx1, bx0 + .4), by - 1.3), new Vec2(Math.Max(bx1, bx0 + .4), by + 1.3), new Vec2(bx0, by + 1.3)]);

            // Progress fill inside the bar.
            if (!ms)
            {
                double pc = p.ProgressOf(t.Id).Complete;
                if (pc > 0)
                {
                    // Progress is capped at 100 %, so the fill never runs past the bar's end.
                    double pw = bx0 + (Math.Max(bx1, bx0 + .4) - bx0) * Math.Min(100.0, pc) / 100;
                    progress.Loops.Add([new Vec2(bx0, by - .45), new Vec2(pw, by - .45),
                        new Vec2(pw, by + .45), new Vec2(bx0, by + .45)]);
                }
            }

            // The baseline of this task, where one was taken: a thin bar
            // just under the bar.
            if (t.Baseline is { } b)
            {
                double sx = X(b.Start), ex = Math.Max(X(b.Finish.AddDays(1)), sx + .4), byy = by + 1.55;
                baselineBar.Loops.Add([new Vec2(sx, byy), new Vec2(ex, byy), new Vec2(ex, byy + .65), new Vec2(sx, byy + .65)]);
            }
        }

        // Dependency lines: out, dip, in — with the arrowhead into the
        // successor's start or finish.
        foreach (var l in p.Links)
        {
            // A link is drawn only when both tasks are on this page. Links that cross a page break
            // are dropped.
            if (!rowOf.TryGetValue(l.From, out int fi) || !rowOf.TryGetValue(l.To, out int ti)) continue;
            var ta = r.Times[l.From]; var tb = r.Times[l.To];
            double ax = l.Type is "FS" or "FF" ? X(ta.Finish.AddDays(1)) : X(ta.Start);
            double bxx = l.Type is "FS" or "SS" ? X(tb.Start) : X(tb.Finish.AddDays(1));
            // The arrow stops at the bar edge that faces the predecessor: the top edge when the
            // successor is lower down, the bottom edge when it is higher up.
            double ay = y0 + HeadH + fi * RowH + RowH / 2, by = y0 + HeadH + ti * RowH + RowH / 2 + (ti > fi ? -1.3 : 1.3);
            // FS drops straight down 1 mm after the predecessor's end. SS steps out to the left of
            // both ends, and FF to the right of both, so the vertical leg clears the bars.
            double vx = l.Type == "FS" ? Math.Max(ax + 1, Math.Min(bxx, ax + 1)) : (l.Type == "SS" ? Math.Min(ax, bxx) - 1.5 : Math.Max(ax, bxx) + 1.5);
            links.Segments.Add((new Vec2(ax, ay), new Vec2(vx, ay)));
            links.Segments.Add((new Vec2(vx, ay), new Vec2(vx, by)));
            if (l.Type != "FS") links.Segments.Add((new Vec2(vx, by), new Vec2(bxx, by)));
            int dir = ti > fi ? 1 : -1;
            // The two head strokes slant back against dir, so the arrow points along the vertical
            // leg for FS and at the bar for the other types.
            links.Segments.Add((new Vec2(l.Type == "FS" ? vx : bxx, by), new Vec2((l.Type == "FS" ? vx : bxx) - .6, by - .9 * dir)));
            links.Segments.Add((new Vec2(l.Type == "FS" ? vx : bxx, by), new Vec2((l.Type == "FS" ? vx : bxx) + .6, by - .9 * dir)));
        }

        // Status line at the data date, dashed.
        if (p.DataDate is { } dd && dd >= from && dd <= to)
        {
            status.Segments.Add((new Vec2(X(dd), y0 + RowH), new Vec2(X(dd), bandY)));
        }

        // Legend of the colours the settings paint the bars by, under the
        // chart, with a grey "mixed" entry where some task's value is mixed.
        double afterLegend = bandY;
        if (display.Legend is { Count: > 0 } lg)
        {
            double ly = bandY + 5, lx = 0;
            ink.Texts.Add(new PenText(new Vec2(lx, ly), TaskTiming.FieldName(display.Settings.ColourBy!) + ":", Text, Bold: true));
            lx += 4 + TaskTiming.FieldName(display.Settings.ColourBy!).Length * Text * 0.55;
            var entries = lg.Select(l => (l.Text, l.Colour)).ToList();
            // Values can't be null here, because a legend is only built when values were read.
            if (display.Values!.Values.Any(v => v[display.Settings.ColourBy!].Mixed)) entries.Add(("mixed", "#9aa3ad"));
            foreach (var (text, colour) in entries)
            {
                string clip = Fit(text, 40);
                double w = 6 + clip.Length * Text * 0.55;
                if (lx + w > width)
                {
                    lx = 0;
                    ly += RowH * .9;
                }
                colourOf(colour).Loops.Add([new Vec2(lx, ly - 2.4), new Vec2(lx + 4, ly - 2.4), new Vec2(lx + 4, ly - .2), new Vec2(lx, ly - .2)]);
                ink.Texts.Add(new PenText(new Vec2(lx + 5, ly), clip, Text));
                lx += w + 3;
            }
            // The page height runs to just below the last legend line.
            afterLegend = ly + 1.5;
        }

        // Pen order — grid first, writing on top.
        var pens = new List<Pen> { gridV, rules, links, baselineBar, bar, critBar };
        pens.AddRange(byColour.Values);
        pens.AddRange([critLine, blackBar, progress, status, ink]);
        // Pens that drew nothing are left out. The height is the real content height, not
        // maxHeight.
        return (width, afterLegend, pens.Where(x => x.Segments.Count + x.Loops.Count + x.Texts.Count > 0).ToList());
    }
}
