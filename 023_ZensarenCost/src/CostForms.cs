using System.Globalization;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>
/// One row of a form. <see cref="Key"/> identifies the row where it has one. Style tags the appearance.
/// </summary>
public sealed record FormRow(IReadOnlyList<string> Cells, string? Key = null, string Style = "line");

/// <summary>A calculation form — a data table: id, title, subtitle, a column header, rows.
/// <see cref="Numeric"/> names the numeric columns.</summary>
public sealed record CostForm(string Id, string Title, string Subtitle,
    IReadOnlyList<string> Columns, IReadOnlyList<FormRow> Rows, IReadOnlySet<int> Numeric)
{
    /// <summary>
    /// Row keys stay index-aligned with the cell lists, so a grid row maps back to its form row.
    /// </summary>
    public ScheduleGrid ToGrid() => new(Title, Columns,
        Rows.Select(r => r.Cells).ToList(), Rows.Select(r => r.Key).ToList());
    /// <summary>Header at index 0, then <see cref="Rows"/> cell texts — the shape spreadsheets read.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Table => [Columns, .. Rows.Select(r => r.Cells)];
}

/// <summary>The estimate's forms: the long estimate, the Thai ปร.4, ปร.5 and ปร.6, and the cost per month; made from
/// one computation, and put in a workbook or on PDF pages.</summary>
public static class CostForms
{
    /// <summary>Every form, by id and label, in the order they are offered.</summary>
    public static readonly IReadOnlyList<(string Id, string Label)> All =
    [
        ("estimate", "Estimate"), ("por4", "ปร.4 รายการปริมาณงานและราคา"), ("por5", "ปร.5 สรุปค่าก่อสร้าง"),
        ("por6", "ปร.6 สรุปค่าก่อสร้างทั้งโครงการ"), ("monthly", "Cost per month"),
    ];

    /// <summary>One form of a computed estimate; raw writes the amounts as plain numbers, for a workbook.</summary>
    public static CostForm Make(IQueryContext q, EstimateResult r, string form, bool raw = false) => form switch
    {
        "estimate" => Estimate(r, raw),
        "por4" => ThaiForms.Por4(q, r, raw),
        "por5" => ThaiForms.Por5(q, r, raw),
        "por6" => ThaiForms.Por6(q, r, raw),
        "monthly" => CostTimeOutputs.Monthly(q, r, raw),
        _ => throw new CommandException($"„{form}” is not a form of the estimate."),
    };

    /// <summary>A form of no estimate: its title over a line that says so.</summary>
    public static CostForm None(string form) => new(form, All.FirstOrDefault(f => f.Id == form).Label ?? form, "",
        ["Estimate"], [new FormRow(["No estimate yet: Cost → Estimate makes one."])], new HashSet<int>());

    /// <summary>A line's description: its name, how long it is priced over, and what it notes.</summary>
    public static string Described(EstimateLine line, string name) =>
        string.Join(" · ", new[] { name, line.Duration }.Concat(line.Notes).Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>The long estimate: each chapter's lines and its sum, then the totals the settings give.</summary>
    static CostForm Estimate(EstimateResult r, bool raw)
    {
        string M(double v) => MoneyText.Plain(v, raw);
        var s = r.Settings;
        var t = r.Totals;
        var rows = new List<FormRow>();
        for (var c = 0; c < r.Chapters.Count; c++)
        {
            var ch = r.Chapters[c];
            rows.Add(new FormRow([$"{c + 1}", "", ch.Name, "", "", "", ""], "chapter:" + ch.Name, "chapter"));
            for (var i = 0; i < ch.Lines.Count; i++)
            {
                var l = ch.Lines[i];
                rows.Add(new FormRow([$"{c + 1}.{i + 1}", l.Code, Described(l, l.Priced ? l.Name : l.Name + " (not priced)"), l.Unit,
                    l.Qty.ToString("0.###", CultureInfo.InvariantCulture), M(l.UnitPrice), M(l.Value)], l.Key));
            }
            rows.Add(new FormRow(["", "", "Total " + ch.Name, "", "", "", M(ch.Sums.Direct)], null, "subtotal"));
        }
        void Sum(string label, double v, string style = "subtotal") => rows.Add(new FormRow(["", "", label, "", "", "", M(v)], null, style));
        Sum("Direct costs", t.Direct.Direct);
        if (t.LabourTax != 0) Sum($"Contribution on labour {s.LabourTax:0.##}%", t.LabourTax);
        if (s.FactorF is { } f) Sum($"Factor F {f.ToString("0.0000", CultureInfo.InvariantCulture)}", Money.Round(t.Net - t.DirectTotal));
        else { Sum($"Overheads {s.Overheads:0.##}%", t.Overheads); Sum($"Profit {s.Profit:0.##}%", t.Profit); }
        Sum("Total without VAT", t.Net);
        Sum($"VAT {s.Vat:0.##}%", t.Vat);
        Sum("Total", t.Total, "total");
        Sum("Total in " + s.Other, t.Other);
        return new CostForm("estimate", "Estimate", $"{r.Entity.Name} · {s.Currency}", ["No.", "Code", "Description", "Unit", "Quantity", "Unit price", "Value"],
            rows, new HashSet<int> { 4, 5, 6 });
    }

    /// <summary>The forms as a workbook: a sheet each, its title and subtitle over its table.</summary>
    public static byte[] Xlsx(IReadOnlyList<CostForm> forms) =>
        XlsxWriter.Write(forms.Select(f => (f.Id, (IReadOnlyList<IReadOnlyList<string>>)[[f.Title], [f.Subtitle], .. f.Table])));

    /// <summary>The forms as a PDF.</summary>
    public static byte[] Pdf(IReadOnlyList<CostForm> forms) => PdfWriter.Write(PdfPages(forms).ToList());

    /// <summary>The forms on landscape A4 pages: the title and subtitle, then the table under its header, as many rows
    /// a page as fit; the columns as wide as their texts, cut to fit the page, the numbers set flush right.</summary>
    public static IEnumerable<PaperPage> PdfPages(IReadOnlyList<CostForm> forms)
    {
        const double left = 15, right = 282, size = 2.4, step = 5, top = 32, bottom = 195;
        const double glyph = size * 0.55;
        var perPage = (int)((bottom - top) / step);
        foreach (var f in forms)
        {
            // A column's share of the page is its longest text's, each between 4 and 60 characters.
            var chars = f.Columns.Select((h, c) => Math.Clamp(f.Table.Max(r => c < r.Count ? r[c].Length : 0), 4, 60) + 2.0).ToList();
            var scale = Math.Min(1, (right - left) / (chars.Sum() * glyph));
            var widths = chars.Select(c => c * glyph * scale).ToList();
            var pages = Math.Max(1, (f.Rows.Count + perPage - 1) / perPage);
            for (var p = 0; p < pages; p++)
            {
                var text = new Pen("TEXT", "#000000", 0);
                var rule = new Pen("TITLE", "#000000", 0.25);
                void Say(double x, double y, string s, double h, bool bold = false, string anchor = "start") =>
                    text.Texts.Add(new PenText(new Vec2(x, y), s, h, 0, anchor, "bottom", bold));
                Say(left, 20, f.Title, 5, true);
                Say(left, 26, f.Subtitle.Length > 180 ? f.Subtitle[..179] + "…" : f.Subtitle, 2.6);
                if (pages > 1) Say(right, 20, $"page {p + 1} / {pages}", 2.6, false, "end");
                void Row(IReadOnlyList<string> cells, double y, bool bold)
                {
                    double x = left;
                    for (var c = 0; c < widths.Count; c++)
                    {
                        var cell = c < cells.Count ? cells[c] : "";
                        var most = Math.Max(1, (int)(widths[c] / (glyph * scale)) - 1);
                        if (cell.Length > most) cell = cell[..(most - 1)] + "…";
                        var numeric = f.Numeric.Contains(c);
                        text.Texts.Add(new PenText(new Vec2(numeric ? x + widths[c] - 1 : x, y), cell, size * scale, 0, numeric ? "end" : "start", "bottom", bold));
                        x += widths[c];
                    }
                }
                Row(f.Columns, top, true);
                rule.Segments.Add((new Vec2(left, top + 1.5), new Vec2(right, top + 1.5)));
                var y = top;
                foreach (var r in f.Rows.Skip(p * perPage).Take(perPage))
                {
                    y += step;
                    Row(r.Cells, y, r.Style is "chapter" or "total");
                    if (r.Style == "total") rule.Segments.Add((new Vec2(left, y - step + 1.5), new Vec2(right, y - step + 1.5)));
                }
                yield return new PaperPage(297, 210, [rule, text], f.Title, "round");
            }
        }
    }
}
