/*
 * Compares the cost estimates of two model versions and returns the differences as an "Estimate"
 * diff section. Each side's estimate entity is looked up and computed. A summary compares the
 * totals only when they differ. Rows then list chapters whose direct sums differ, followed by
 * lines that were added, changed or removed. The result is null when neither version has an
 * estimate or when nothing differs.
 */
using System.Globalization;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>Estimate diff for version history.</summary>
public sealed class CostCompare : IVersionCompare
{
    public bool Measures => true;
    public VersionDiffSection? Compare(IModelView a, IModelView b) => null;

    public VersionDiffSection? Compare(IQueryContext a, IQueryContext b)
    {
        Entity? estimateA = Costing.EstimateOf(a.Model);
        Entity? estimateB = Costing.EstimateOf(b.Model);
        if (estimateA is null && estimateB is null) return null;
        EstimateResult? resultA = estimateA != null ? Costing.Compute(a, estimateA) : null;
        EstimateResult? resultB = estimateB != null ? Costing.Compute(b, estimateB) : null;

        var summary = new List<(string Metric, string? A, string? B)>();
        string currency = resultB?.Settings.Currency ?? resultA!.Settings.Currency;
        double totalA = resultA?.Totals.Total ?? 0, totalB = resultB?.Totals.Total ?? 0;
        double directA = resultA?.Totals.Direct.Direct ?? 0, directB = resultB?.Totals.Direct.Direct ?? 0;
        if (totalA != totalB)
        {
            summary.Add(("Total with VAT",
                resultA != null ? M(totalA) + " " + currency : null,
                resultB != null ? M(totalB) + " " + currency : null));
            summary.Add(("Direct costs", resultA != null ? M(directA) : null, resultB != null ? M(directB) : null));
            // The change is relative to A's total, so 1000 → 1100 gives " (+10.0 %)". It is left
            // out when A's total is zero, to avoid dividing by it.
            string pct = totalA != 0 ? $" ({(totalB - totalA) / totalA * 100:+0.0;−0.0} %)" : "";
            summary.Add(("Difference", null, Signed(Money.Round(totalB - totalA)) + " " + currency + pct));
        }

        var rows = new List<VersionDiffRow>();
        // Chapter names must be unique within an estimate, since ToDictionary throws on a repeated
        // key.
        Dictionary<string, double> chaptersA = resultA?.Chapters.ToDictionary(c => c.Name, c => c.Sums.Direct)
            ?? new Dictionary<string, double>();
        Dictionary<string, double> chaptersB = resultB?.Chapters.ToDictionary(c => c.Name, c => c.Sums.Direct)
            ?? new Dictionary<string, double>();
        // B's chapters come first, then those only in A. A chapter missing on one side counts as
        // 0, so a new chapter whose sum is 0 produces no row.
        foreach (string chapter in chaptersB.Keys.Concat(chaptersA.Keys).Distinct())
        {
            double valueA = chaptersA.GetValueOrDefault(chapter);
            double valueB = chaptersB.GetValueOrDefault(chapter);
            if (valueA != valueB)
                rows.Add(new VersionDiffRow(null, chapter, "chapter",
                    chaptersA.ContainsKey(chapter) ? M(valueA) : null,
                    chaptersB.ContainsKey(chapter) ? M(valueB) + " (" + Signed(Money.Round(valueB - valueA)) + ")" : null));
        }
        var linesA = resultA?.Lines.ToDictionary(l => l.Key) ?? new Dictionary<string, EstimateLine>();
        var linesB = resultB?.Lines.ToDictionary(l => l.Key) ?? new Dictionary<string, EstimateLine>();
        static string Name(EstimateLine l) => (l.Code.Length > 0 ? l.Code + " " : "") + l.Name;
        static string What(EstimateLine l) => l.Qty.ToString("0.###", CultureInfo.InvariantCulture) + " " + l.Unit + " · " + M(l.Value);
        // Lines are matched by Key. A change to only the name, code or unit produces no row; only
        // quantity or value changes count.
        foreach (EstimateLine lineB in linesB.Values)
        {
            if (!linesA.TryGetValue(lineB.Key, out EstimateLine? lineA))
                rows.Add(new VersionDiffRow(null, Name(lineB), "added", null, What(lineB)));
            else if (lineA.Qty != lineB.Qty || lineA.Value != lineB.Value)
                rows.Add(new VersionDiffRow(null, Name(lineB), "cost", What(lineA), What(lineB) + " (" + Signed(Money.Round(lineB.Value - lineA.Value)) + ")"));
        }
        // Lines only in A are listed after every added or changed line.
        foreach (EstimateLine lineA in linesA.Values.Where(l => !linesB.ContainsKey(l.Key)))
            rows.Add(new VersionDiffRow(null, Name(lineA), "removed", What(lineA), null));

        if (summary.Count == 0 && rows.Count == 0) return null;
        return new VersionDiffSection("estimate", "Estimate", summary, rows);
    }
    static string M(double v) => MoneyText.Grouped(v);
    /// <summary>
    /// Uses the Unicode minus sign, and prints zero with no sign.
    /// </summary>
    static string Signed(double v) => (v > 0 ? "+" : v < 0 ? "−" : "") + M(Math.Abs(v));
}
