/*
 * Holds estimate results. Sums adds line values per component M, L, E and T. Totals turns a Sums
 * plus settings into taxes, markups and VAT. Chapters group lines and recompute their Sums on each
 * access. Every stage is rounded separately.
 */
using Zensaren.Model;

namespace Zensaren.Cost;

// ---------- Result types ----------

/// <summary>Money accumulation; each component sum is rounded here.</summary>
public sealed record Sums(double M, double L, double E, double T) {
  public double Direct => Money.Round(M + L + E + T);

  public static Sums Of(IEnumerable<EstimateLine> lines) {
    // The input is materialized once so the four sums don't enumerate the source four times.
    List<EstimateLine> list = [.. lines];
    return new(Money.Round(list.Sum(x => x.VM)), Money.Round(list.Sum(x => x.VL)),
           Money.Round(list.Sum(x => x.VE)), Money.Round(list.Sum(x => x.VT)));
  }
}

public sealed record Totals(Sums Direct, double LabourTax, double DirectTotal,
    double Overheads, double Profit, double Net, double Vat, double Total, double Other) {
  public static Totals Of(Sums d, EstimateSettings s) {
    // Labour tax applies only to the L component; for example, L=1000 at 12 gives 120.
    double labourTax = Money.Round(d.L * s.LabourTax / 100);
    double direct = Money.Round(d.Direct + labourTax);
    // When FactorF is set, overheads and profit are zero and net is direct times the factor; VAT
    // is zero if the factor includes it.
    if (s.FactorF is double f) {
      double net = Money.Round(direct * f);
      double v = s.FactorIncludesVat ? 0 : Money.Round(net * s.Vat / 100);
      double total = Money.Round(net + v);
      return new Totals(d, labourTax, direct, 0, 0, net, v, total, Money.Round(s.InOther(total)));
    }
    double oh = Money.Round(direct * s.Overheads / 100);
    // Profit is charged on direct plus overheads, so overheads raise profit too.
    double prof = Money.Round((direct + oh) * s.Profit / 100);
    double grand = Money.Round(direct + oh + prof);
    double vat = Money.Round(grand * s.Vat / 100);
    double tot = Money.Round(grand + vat);
    return new Totals(d, labourTax, direct, oh, prof, grand, vat, tot, Money.Round(s.InOther(tot)));
  }
}

public sealed record EstimateChapter(string Name, int Order, IReadOnlyList<EstimateLine> Lines) {
  public Sums Sums => Cost.Sums.Of(Lines);
}

public sealed record Unpriced(string TypeId, string Class, string Name, int Count, IReadOnlyList<string> Elements);

public sealed record EstimateResult(
    Entity Entity,
    EstimateSettings Settings,
    IReadOnlyList<EstimateChapter> Chapters,
    Totals Totals,
    IReadOnlyList<Unpriced> Unpriced,
    IReadOnlyList<string> Missing) {

  /// <summary>
  /// Lines come out in chapter order.
  /// </summary>
  public IEnumerable<EstimateLine> Lines => Chapters.SelectMany(c => c.Lines);
}
