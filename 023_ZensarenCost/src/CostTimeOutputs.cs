using System.Globalization;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Platform;
using System.Runtime.InteropServices;

namespace Zensaren.Cost;

/// <summary>
/// The outputs of cost over time: the monthly cost box by chapter, and the same with the S-curve data and
/// the schedule's tasks as an xlsx book, or with the S-curve sheet as a PDF.
/// </summary>
public static class CostTimeOutputs
{
	/// <summary>A cost as text, raw or in the display format.</summary>
	static string Money2(double v, bool raw) => MoneyText.Plain(v, raw);

	/// <summary>A planning month, dot separated.</summary>
	static string Month(DateOnly m) => m.ToString("MM.yyyy", CultureInfo.InvariantCulture);

	/// <summary>The monthly cost box of the entity's planned total, empty when there is no work schedule.</summary>
	public static CostForm Monthly(IQueryContext q, EstimateResult r, bool raw)
	{
		// Without a schedule the form is a single message row under a one-column header.
		if (q.Services.Get<IWorkSchedules>()?.Times(q) is not { } times)
			return new CostForm("monthly", "Cost per month", "",
				[ "Cost per month" ], [ new FormRow([ "No work schedule yet: Planning → Generate schedule… makes one from the model." ], Style: "line") ], new HashSet<int>());
		var table = CostOverTime.Of(r, times).Table();
		int n = table.Months.Count;
		var header = new List<string> { "Chapter" };
		header.AddRange(table.Months.Select(Month));
		header.Add("Not scheduled");
		header.Add("Total");
		var rows = new List<FormRow> { new(Header("Planned"), Style: "chapter") };
		foreach (var c in table.Chapters)
			rows.Add(new FormRow(Sum(c.Name, c.Months, c.NotScheduled, c.Total), Style: "line"));
		var direct = table.Direct;
		// Every table array holds the n months followed by the after-work entry at index n, so
		// with 12 months direct[12] is the not-scheduled amount and Take(12) the months.
		rows.Add(new FormRow(Sum("Direct costs", direct.Take(n), direct[n], r.Totals.Direct.Direct), Style: "subtotal"));
		rows.Add(new FormRow(Sum("Total without VAT", table.Net.Take(n), table.Net[n], r.Totals.Net), Style: "subtotal"));
		rows.Add(new FormRow(Sum("Total with VAT", table.WithVat.Take(n), table.WithVat[n], r.Totals.Total), Style: "total"));
		double run = 0;
		// The running sum is rounded at each month so the cumulative cells match sums of the
		// rounded month cells; the lambda mutates run, so this enumerates once here.
		rows.Add(new FormRow(Sum("Cumulative direct costs", direct.Take(n).Select(v => run = Money.Round(run + v))), Style: "subtotal"));
		// The done block appears only when some month has done cost; an all-zero done table leaves
		// the form with the planned rows alone.
		if (table.DoneTotals.Any(v => v != 0))
		{
			rows.Add(new FormRow(Header(times.DataDate is { } d ? $"Done (status date {d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)})" : "Done"), Style: "chapter"));
			// Chapters with nothing done are left out rather than shown as zero rows.
			foreach (var c in table.Done.Where(c => c.Total != 0))
				rows.Add(new FormRow(Sum(c.Name, c.Months, null, c.Total), Style: "line"));
			rows.Add(new FormRow(Sum("Direct costs done", table.DoneTotals, null, Money.Round(table.DoneTotals.Sum())), Style: "total"));
			double done = 0;
			rows.Add(new FormRow(Sum("Cumulative done", table.DoneTotals.Select(v => done = Money.Round(done + v))), Style: "subtotal"));
		}
		var subtitle = $"{Sheets.ProjectName(q)} · {r.Entity.Name} · {times.Name} · {r.Settings.Currency}, direct costs by chapter";
		// Columns 1 to n+2 are the months, the not-scheduled column and the total; with 12 months
		// that is columns 1 through 14, the label column 0 excluded.
		return new CostForm("monthly", "Cost per month", subtitle, header, rows, Enumerable.Range(1, n + 2).ToHashSet());
		// a line: the chapter and the months, the period after the work ended, the total
		string[] Sum(string label, IEnumerable<double>? months = null, double? notScheduled = null, double? total = null)
		{
			var cells = new List<string> { label };
			cells.AddRange((months ?? []).Select(v => Money2(v, raw)));
			cells.Add(notScheduled is { } ns ? Money2(ns, raw) : "");
			cells.Add(total is { } t ? Money2(t, raw) : "");
			return cells.ToArray();
		}
		// a chapter header row: the label and blanks
		string[] Header(string label) => header.Select((_, i) => i == 0 ? label : "").ToArray();
	}

	/// <summary>
	/// The book: the S-curve's daily cumulative figures, then the monthly cost box with its title and subtitle,
	/// then the tasks loaded from the schedule with their cost and cost to date.
	/// </summary>
	public static byte[] Xlsx(IQueryContext q, CostOverTime o)
	{
		var (from, to) = o.Span;
		var planned = CostOverTime.Cumulative(o.Planned.Values, from, to);
		var baseline = o.Times.Baseline ? CostOverTime.Cumulative([ o.Baseline ], from, to) : null;
		// Done figures stop at the done-through date or the span end, whichever is earlier; with
		// no such date the done column is empty.
		var done = o.DoneThrough is { } d ? CostOverTime.Cumulative(o.DoneByDay.Values, from, d < to ? d : to) : [];
		var curve = new List<IReadOnlyList<string>> { new[] { "Date", "Planned (cumulative)", "Baseline (cumulative)", "Done (cumulative)" } };
		for (int i = 0; i < planned.Length; i++)
			curve.Add(new[] { CostOverTime.WorkDate(from.AddDays(i)), Money2(planned[i], true),
				baseline != null ? Money2(baseline[i], true) : "", i < done.Length ? Money2(done[i], true) : "" });
		var books = new List<IReadOnlyList<string>> { new[] { "WBS", "Task", "Start", "Finish", "Cost", "% complete", "Cost to date" } };
		foreach (var t in o.Times.Tasks)
			books.Add(new[] { t.Wbs, new string(' ', 2 * t.Level) + t.Name, CostOverTime.WorkDate(t.Start), CostOverTime.WorkDate(t.Finish),
				Money2(o.Cost.GetValueOrDefault(t.Id), true), Math.Round(t.Complete, 1).ToString(CultureInfo.InvariantCulture), Money2(o.Done.GetValueOrDefault(t.Id), true) });
		var monthly = Monthly(q, o.Estimate, raw: true);
		return XlsxWriter.Write([ ("S-curve", curve), ("Monthly", [ [ monthly.Title ], [ monthly.Subtitle ], ..monthly.Table ]), ("Tasks", books) ]);
	}

	/// <summary>The PDF: the S-curve sheet, then the monthly cost box paged.</summary>
	public static byte[] Pdf(IQueryContext q, CostOverTime o)
	{
		var project = Sheets.ProjectName(q);
		var sheet = new PaperPage(297, 210, CostCurveSheet.Draw(o, 273, 186, 12, 12, project), "S-curve", "round");
		return PdfWriter.Write([ sheet, ..CostForms.PdfPages([ Monthly(q, o.Estimate, raw: false) ]) ]);
	}
}
