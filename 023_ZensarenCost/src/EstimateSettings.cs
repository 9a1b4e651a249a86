using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>The knobs that drive an estimate. The currency, the exchange rate and the overheads
/// do not affect the guaranteed maximum price: they determine how that price is shared out among
/// contractors, so that it can be compared.</summary>
public sealed record EstimateSettings(string Currency, double EurRate, double LabourTax, double Overheads,
    double Profit, double Vat, IReadOnlyList<string> PriceLists, string Grouping, bool Equivalent,
    bool Derive, double? FactorF = null, bool FactorIncludesVat = true, bool Rebar = false)
{
    /// The defaults for the group output. The factor F is not a model default: when the model
    /// carries none, the output uses the default price lists' own general factor (derive).
    public const double DefaultRate = 38; // THB per euro
    /// <summary>
    /// Each rate is a percentage, so the stored 10 means ten per cent, not a fraction; the three
    /// below compound in order, each on the sum that includes the one before.
    /// </summary>
    public const double DefaultLabourTax = 0; // % of remuneration
    public const double DefaultOverheads = 10; // OH, % of (M+L+E+T)
    public const double DefaultProfit = 5; // G, % of (M+L+E+T+OH)
    public const double DefaultVat = 7; // IVA, % of (M+L+E+T+OH+G)
    /// how the X.Y group output divides prices M and L when a component table has none,
    /// and how the V. Present value table orders the factors of a priced work item
    public static readonly string[] Groupings = { "chapter", "storey" };

    /// <summary>
    /// Unknown or missing values fall back rather than fail: any currency but "EUR" becomes THB,
    /// and any grouping but "storey" becomes chapter.
    /// </summary>
    public static EstimateSettings Of(Entity e) {
        var currency = e.Str("currency") == "EUR" ? "EUR" : "THB";
        // A zero, negative or absent rate would make the division in Convert and InOther blow up
        // or flip sign, so only a positive rate is kept.
        var rate = e.NumOrNull("eurRate") is { } rr && rr > 0 ? rr : DefaultRate;
        return new EstimateSettings(currency,
            rate,
            e.NumOrNull("labourTax") ?? DefaultLabourTax,
            e.NumOrNull("overheads") ?? DefaultOverheads,
            e.NumOrNull("profit") ?? DefaultProfit,
            e.NumOrNull("vat") ?? DefaultVat,
            e.Attrs["priceLists"] is JsonArray pl ? pl.Select(x => (string)x).OfType<string>().ToList() : [],
            e.Str("grouping") == "storey" ? "storey" : "chapter",
            e.Bool("equivalent"),
            Derive: (e.Attrs["derive"] as JsonValue)?.TryGetValue<bool>(out var dv) != true || dv,
            FactorF: e.NumOrNull("factorF") is { } ff && ff > 0 ? ff : null,
            FactorIncludesVat: (e.Attrs["factorVat"] as JsonValue)?.TryGetValue<bool>(out var fv) != true || fv,
            Rebar: e.Bool("rebar"));
    }

    /// <summary>
    /// Only two currencies exist, so the other one is whichever the estimate is not in.
    /// </summary>
    public string Other => Currency == "EUR" ? "THB" : "EUR";
    /// <summary>
    /// A currency other than EUR or THB passes through unconverted.
    /// </summary>
    public double Convert(double v, string from) => from == Currency ? v
        : from == "EUR" && Currency == "THB" ? v * EurRate
        : from == "THB" && Currency == "EUR" ? v / EurRate
        : v;
    /// the value in the contractor's other currency
    public double InOther(double v) => Currency == "THB" ? v / EurRate : v * EurRate;
}
