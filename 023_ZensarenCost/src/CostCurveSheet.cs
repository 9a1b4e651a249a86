/*
 * Turns an IfcCostSchedule entity into one chart page of pens: polylines, filled loops and text.
 * Pages gets the data from CostOverTime.For. If that yields nothing, Pages returns a short text
 * page with the entity name and the reason. Otherwise Draw fills a local Canvas with the plot
 * bounds, date span and value scales before any coordinate helper is called, then adds grid,
 * monthly bars, axes, curves, data-date line and key. Every helper offsets by the canvas origin,
 * so the same chart can be placed anywhere on a sheet.
 */
using System.Globalization;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Platform.Sheets;

namespace Zensaren.Cost;

// Cost over time as an S-curve on sheet coordinates (0..W; the rendering collection mirrors y):
// left axis cumulative, right axis per month, planned and baseline curves, actuals truncated at
// data date, monthly planned and done bars behind the curves.
// Everything serialised is what a CAD package already has: polylines and text.
public sealed class CostCurveSheet : ISheetContent
{
    public bool Handles(Entity e) => e.Class == "IfcCostSchedule";

    public IReadOnlyList<(double, double, List<Pen>)> Pages(IQueryContext q, Entity e, double maxWidth, double? maxHeight)
    {
        // Width is at least 150. Height defaults to 0.55 of the width and is capped at 0.62 of it:
        // maxWidth 200 with no maxHeight gives 110, and with maxHeight 300 gives 124.
        double w = Math.Max(150, maxWidth);
        double h = Math.Min(maxHeight ?? w * 0.55, w * 0.62);
        var (o, why) = CostOverTime.For(q, e.Id);
        if (o == null)
        {
            var text = new Pen("TEXT", "#000000", 0);
            text.Texts.Add(new PenText(new Vec2(0, 6), e.Name, 5, 0, "start", "bottom", true));
            text.Texts.Add(new PenText(new Vec2(0, 14), why ?? "", 3, 0, "start", "bottom", false));
            // Height 20 is enough for the two text lines at y 6 and 14.
            return [(w, 20, [text])];
        }
        return [(w, h, Draw(o, w, h, 0, 0, ProjectName(q)))];
    }

    public const string PlannedColor = "#2f6db3";
    public const string BaselineColor = "#8a949e";
    public const string DoneColor = "#2e8b57";
    public const string BarColor = "#c9d9ec";
    public const string DoneBarColor = "#8fc9a8";

    /// <summary>
    /// Mutable struct used as a local in Draw, where Key changes lx in place. A copy would share
    /// the text pen but advance its own key position.
    /// </summary>
    private struct Canvas(double ox, double oy)
    {
        public readonly double ox = ox, oy = oy;
        public Pen text = new("TEXT", "#000000", 0);
        public double x0, x1, y0, y1, lx, ly;
        public double yMax, mMax;
        public DateOnly from;
        public int days;
        public readonly Vec2 At(double x, double y) => new(ox + x, oy + y);
        public void Say(double x, double y, string s, double size, string anchor = "start", bool bold = false) =>
            text.Texts.Add(new PenText(At(x, y), s, size, 0, anchor, "bottom", bold));
        /// <summary>
        /// Maps a date to the left edge of that day. With from on 1 January and 31 days, 1 February
        /// lands on x1, so the span runs to the end of its last day.
        /// </summary>
        public double XOf(DateOnly d) => x0 + (d.DayNumber - from.DayNumber) * (x1 - x0) / days;
        /// <summary>
        /// Zero sits on the bottom edge y1 and yMax on the top edge y0. Draw sets yMax and mMax to
        /// at least one positive step, so neither divides by zero.
        /// </summary>
        public double YOf(double v) => y1 - v / yMax * (y1 - y0);
        public double MOf(double v) => y1 - v / mMax * (y1 - y0);
        public void Curve(Pen pen, double[] cum)
        {
            // Starts at zero on the left edge. cum[i] is placed at the end of day i (from + i +
            // 1), so each day's cost is reached at its right edge.
            Vec2? prev = At(x0, YOf(0));
            for (int i = 0; i < cum.Length; i++)
            {
                var p = At(XOf(from.AddDays(i + 1)), YOf(cum[i]));
                if (prev != null) pen.Segments.Add((prev.Value, p));
                prev = p;
            }
        }
        public void Key(Pen pen, string label, bool bar = false)
        {
            if (bar) pen.Loops.Add(new[] { At(lx, ly - 2.2), At(lx + 5, ly - 2.2), At(lx + 5, ly), At(lx, ly) });
            else pen.Segments.Add((At(lx, ly - 1), At(lx + 6, ly - 1)));
            Say(lx + 7.5, ly, label, 2.4);
            // Advances the key position by the swatch plus an estimated 1.3 units per label
            // character.
            lx += 9 + label.Length * 1.3;
        }
    }

    public static double NiceStep(double max, int ticks = 5)
    {
        // Zero, negative or NaN input gives a step of 1.
        if (!(max > 0)) return 1;
        double raw = max / ticks;
        double z = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double f = raw / z;
        // Rounds max/ticks up to 1, 2, 5 or 10 times a power of ten: 730 gives raw 146, z 100, f
        // 1.46, so the step is 200.
        return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * z;
    }
    /// <summary>
    /// 1,250,000 reads "1.25 M" and 4,500 reads "4.5 k", always with invariant digits.
    /// </summary>
    public static string Short(double v) =>
        Math.Abs(v) >= 1e6 ? (v / 1e6).ToString("0.##", CultureInfo.InvariantCulture) + " M"
        : Math.Abs(v) >= 1e3 ? (v / 1e3).ToString("0.##", CultureInfo.InvariantCulture) + " k"
        : v.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Money(double v) => MoneyText.Grouped(v);

    // Grid in fine gray, monthly bars behind the curves, plan blue, baseline gray dashed,
    // done green truncated at data date, data date red dashed. Baseline only when the
    // schedule has one.
    public static List<Pen> Draw(CostOverTime o, double w, double h,
        double ox, double oy, string project)
    {
        var d = new Canvas(ox, oy);
        var axis = new Pen("COST-AXIS", "#000000", 0.25);
        var grid = new Pen("COST-GRID", "#cccccc", 0.1);
        var plan = new Pen("COST-BAR", null, 0, BarColor);
        var done = new Pen("COST-BAR", null, 0, DoneBarColor);
        var planned = new Pen("COST-PLANNED", PlannedColor, 0.5);
        var baseline = new Pen("COST-BASELINE", BaselineColor, 0.35, dash: [2, 1]);
        var donePen = new Pen("COST-DONE", DoneColor, 0.8);
        var status = new Pen("COST-STATUS", "#d64545", 0.25, dash: [2, 1]);
        var cur = o.Currency;

        // Title block.
        d.Say(0, 6, "Cost over time · " + o.Estimate.Entity.Name, 5, "start", true);
        d.Say(w, 6, project + " · " + o.Times.Name, 3, "end");
        d.Say(0, 12, $"Budget {Money(o.Budget)} {cur} (direct costs) · "
            + $"scheduled {Money(o.Scheduled)} · to date {Money(o.ToDate)}", 2.6);

        // Margins leave room for the cumulative labels on the left, the monthly labels on the
        // right, the title above, and month labels and key below.
        d.x0 = 22; d.x1 = w - 20; d.y0 = 18; d.y1 = h - 16;
        (d.from, var to) = o.Span; d.days = Math.Max(1, to.DayNumber - d.from.DayNumber + 1);
        double[] planCum = CostOverTime.Cumulative(o.Planned.Values, d.from, to);
        double[] baseCum = o.Times.Baseline
            ? CostOverTime.Cumulative([o.Baseline], d.from, to) : null;
        // Actuals run only through the earlier of DoneThrough and the span end. They are empty
        // when there is no DoneThrough or it falls before the span.
        double[] doneCum = o.DoneThrough is { } dt && dt >= d.from
            ? CostOverTime.Cumulative(o.DoneByDay.Values, d.from, DateOnly.FromDayNumber(Math.Min(dt.DayNumber, to.DayNumber)))
            : [];
        // Axes. The cap is the larger of the budget and everything the curves carry, so an
        // overrun keeps the curves on the chart instead of clipping them.
        double max = Math.Max(o.Budget, new[] { planCum, baseCum ?? Array.Empty<double>(), doneCum }
            .SelectMany(a => a).DefaultIfEmpty(0).Max());
        double step = NiceStep(max);
        // Rounds the cap up to a whole step: max 730 with step 200 gives 800.
        d.yMax = Math.Max(step, Math.Ceiling(max / step) * step);
        var table = o.Table();
        var ms = table.Months;
        // The monthly scale covers the larger of planned direct cost and done cost in any month.
        double mMax0 = Math.Max(table.Direct.Take(ms.Count).DefaultIfEmpty(0).Max(),
                                table.DoneTotals.DefaultIfEmpty(0).Max());
        double mStep = NiceStep(mMax0);
        d.mMax = Math.Max(mStep, Math.Ceiling(mMax0 / mStep) * mStep);
        // The small tolerance keeps the top tick when repeated additions of step drift just past
        // yMax.
        for (double v = 0; v <= d.yMax + 1e-6; v += step)
        {
            grid.Segments.Add((d.At(d.x0, d.YOf(v)), d.At(d.x1, d.YOf(v))));
            d.Say(d.x0 - 1.5, d.YOf(v) + 0.8, Short(v), 2.2, "end");
        }
        for (double m = 0; m <= d.mMax + 1e-6; m += mStep)
            d.Say(d.x1 + 1.5, d.MOf(m) + 0.8, Short(m), 2.2);
        d.Say(d.x0 - 1.5, d.y0 - 3, cur + ", cumulative", 2.2, "end");
        d.Say(d.x1 + 1.5, d.y0 - 3, cur + " a month", 2.2);
        axis.Segments.Add((d.At(d.x0, d.y0), d.At(d.x0, d.y1)));
        axis.Segments.Add((d.At(d.x1, d.y0), d.At(d.x1, d.y1)));
        axis.Segments.Add((d.At(d.x0, d.y1), d.At(d.x1, d.y1)));
        // Monthly bars, axis ticks and month labels.
        int every = Math.Max(1, (int)Math.Ceiling(ms.Count * 12d / (d.x1 - d.x0)));
        for (int i = 0; i < ms.Count; i++)
        {
            // The first and last months are clipped to the span. to + 1 day maps to x1.
            double xs = d.XOf(ms[i] < d.from ? d.from : ms[i]);
            var nx = ms[i].AddMonths(1);
            double xe = d.XOf(nx > to.AddDays(1) ? to.AddDays(1) : nx);
            // Each bar is 36% of the month's width: planned to the left of the middle, done to the
            // right.
            double pad = (xe - xs) * 0.36, mid = (xs + xe) / 2;
            if (table.Direct[i] > 0) plan.Loops.Add(new[] {
                d.At(mid - pad, d.MOf(table.Direct[i])), d.At(mid, d.MOf(table.Direct[i])),
                d.At(mid, d.y1), d.At(mid - pad, d.y1) });
            if (table.DoneTotals[i] > 0) done.Loops.Add(new[] {
                d.At(mid, d.MOf(table.DoneTotals[i])), d.At(mid + pad, d.MOf(table.DoneTotals[i])),
                d.At(mid + pad, d.y1), d.At(mid, d.y1) });
            grid.Segments.Add((d.At(xs, d.y1), d.At(xs, d.y1 + 1.5)));
            if (i % every == 0) d.Say(mid, d.y1 + 4.5, ms[i].ToString("MM.yy", CultureInfo.InvariantCulture), 2.2, "middle");
        }
        // Curves.
        if (baseCum != null) d.Curve(baseline, baseCum);
        d.Curve(planned, planCum);
        d.Curve(donePen, doneCum);
        // Data date line.
        if (o.Times.DataDate is { } dd && dd >= d.from && dd <= to)
        {
            // The line sits at the end of the data date, the same day-end convention the curves
            // use.
            double x = d.XOf(dd.AddDays(1));
            status.Segments.Add((d.At(x, d.y0), d.At(x, d.y1)));
            d.Say(x, d.y0 - 1, dd.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), 2.2, "middle");
        }
        // Key.
        d.lx = d.x0; d.ly = h - 3;
        d.Key(planned, "Planned, cumulative");
        if (baseCum != null) d.Key(baseline, "Baseline, cumulative");
        d.Key(donePen, "Done, cumulative");
        d.Key(plan, "Planned a month", true);
        d.Key(done, "Done a month", true);
        // Bars come before the curves in the list and text comes last.
        return [grid, plan, done, axis, baseline, planned, donePen, status, d.text];
    }
}
