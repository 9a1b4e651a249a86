using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>One resource line of a priced work item, as it is filed under E.1: the material (M),
/// the labour (L), the equipment (E) or the indirect expenses (T), with their quantity.
/// The measuring work takes a part of the subcontractors' expenses for gathering and preparing
/// its data: that part is filed under "indirect expenses", along with the subcontracting
/// expenses not attributed to a specific trade item.</summary>
public sealed record LineResource(string Kind, string Code, string Name, string Unit, double Quantity, double Price, string Trade)
{
    /// The price of the resource, multiplied by the quantity.
    public double Value => Money.Round(Quantity * Price);
}

/// <summary>A cost line: a trade item priced by its take-off, or the lump sums authored
/// in the manual estimate.</summary>
public sealed class EstimateLine(string key, string chapter, string code)
{
    /// <summary>
    /// Set once at construction; Chapter and Code are likewise fixed, while the priced values below
    /// stay writable.
    /// </summary>
    public string Key { get; } = key;
    /// the estimate chapter the line falls under — a priced item's bill section, which was its
    /// technical specification for the same operation
    public string Chapter { get; } = chapter;
    public string Code { get; } = code;
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Quantity { get; set; }             // from the element take-offs
    public double M { get; set; }                    // material
    public double L { get; set; }                    // remuneration of personnel, excluding S
    public double E { get; set; }                    // machinery and equipment
    public double T { get; set; }                    // indirect expenses
    public double? Hours { get; set; }               // of the labour, when it is given in hours
    /// <summary>
    /// Never initialised here, so it stays null until assigned.
    /// </summary>
    public string Trade { get; set; }                // labour trade
    public string Basis { get; set; } = "count";     // the item's take-off criterion
    public bool Priced { get; set; }                 // M/L/E given by the price list
    public int Decimals { get; set; } = 3;           // how many decimals this item's quantity is shown with
    /// <summary>
    /// Left unset unless the line is a manual lump sum.
    /// </summary>
    public string Manual { get; set; }
    /// catalogue elements counted under this item
    public HashSet<string> Elements { get; } = [];
    /// the priced item's technical specification, its division into resources
    public List<LineResource> Resources { get; } = [];
    /// share of each element (if the line was scaled at bill level)
    public List<LineShare> Shares { get; } = [];
    /// Works scheduling.

    /// the tasks of the time plan this item is done in
    public List<string> Tasks { get; } = [];
    /// the item's shifts: nothing where no task covers it, from which the element is in its items,
    /// and the practical duration of each of its tasks — work items whose time table is
    /// "hours of work per quantity" or "quantity of work per hour" get their duration as quantity
    public string Time { get; set; }
    /// <summary>
    /// Keyed by task; DurationIn shows a range from the smallest to the largest entry when they
    /// differ after rounding to two decimals, or a single value otherwise.
    /// </summary>
    public Dictionary<string, double> Durations { get; } = [];
    public HashSet<string> Untimed { get; } = [];
    /// the reason why the item could not get a duration, none when its shifts are all set
    public string TimeProblem { get; set; }
    /// <summary>
    /// Null when there is no shift or no task durations, so callers must handle a missing value.
    /// </summary>
    public string Duration => DurationIn(false);
    /// the duration range, each endpoint in the idiom of its own speed
    public string DurationIn(bool ro) => Time is { } shift && Durations.Count > 0
        ? (Durations.Values.Min() is var lo && (Durations.Values.Max() is var hi && Math.Round(hi - lo, 2) is var span && span != 0)
            ? Math.Round(lo, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "–" + Measures.DurationText(hi, shift, ro)
            : Measures.DurationText(lo, shift, ro))
        : null;
    /// the notes printed where the duration is computed: why a duration is missing (no, or a
    /// conflicting, speed; a zero duration), or what was left out (elements with no task),
    /// so nothing goes in silence
    public IReadOnlyList<string> Notes => Time is null ? [] : TimeProblem is { } why ? [why]
        : Untimed.Count > 0 ? [$"{Untimed.Count} element(s) in no task of the schedule: their quantity is not multiplied by the duration."] : [];

    /// Quantity in the item's unit, rounded as it is shown.
    public double Qty => Math.Round(Quantity, Decimals);
    /// <summary>
    /// Each part rounds the shown quantity times its unit price, so the parts of a line add up
    /// exactly as printed.
    /// </summary>
    public double VM => Money.Round(Qty * M);
    public double VL => Money.Round(Qty * L);
    public double VE => Money.Round(Qty * E);
    public double VT => Money.Round(Qty * T);
    /// unit price as shown in the view (cents rounding), and the long-form value computed from it
    public double UnitPrice => Money.Round(M + L + E + T);
    /// <summary>
    /// Summed from the rounded parts, so it can differ by cents from Qty * UnitPrice: with quantity
    /// 3 and M and L of 0.005 each, VM and VL are 0.02 each, giving 0.04, while UnitPrice is 0.01,
    /// giving 0.03.
    /// </summary>
    public double Value => VM + VL + VE + VT;
}

/// <summary>
/// One element's part of a line's quantity, kept when the line was scaled at bill level.
/// </summary>
public sealed record LineShare(string Element, string Part, double Quantity);

/// <summary>Money: summed raw, rounded to cents when shown. SI amounts are computed in full;
/// display rounding cascades down the long estimate (unit price, then item value).</summary>
public static class Money
{
    /// <summary>
    /// Going through decimal rounds the written value, so 2.675 gives 2.68 rather than the binary
    /// 2.67; values decimal cannot hold, infinity or NaN use double rounding instead.
    /// </summary>
    public static double Round(double v) => double.IsFinite(v) && Math.Abs(v) < 1e15
        ? (double)Math.Round((decimal)v, 2, MidpointRounding.AwayFromZero) : Math.Round(v, 2, MidpointRounding.AwayFromZero);
}

/// <summary>Amounts as they are printed in the estimates: grouped in thousands
/// separated by spaces, with the decimals of the chosen notation.</summary>
public static class MoneyText
{
    /// <summary>
    /// "N2" groups with commas in the invariant culture, and each comma then becomes a space:
    /// 1234567.891 prints as "1 234 567.89".
    /// </summary>
    public static string Grouped(double v) =>
        v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ");

    /// The same value without grouping separators, for the tables that are
    /// re-imported as plain text: a digit-grouped figure does not read back as a
    /// number. Thai follows its notation (full stops as decimal separators); raw
    /// forces plain decimals on the Thai notation too, for the sort keys -
    /// which the Thai cell ships in a `data-raw` attribute.
    public static string Plain(double v, bool raw = false) =>
        raw ? Money.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : v.ToString(Zensaren.Platform.ZaltanorLocale.Thai ? "N2" : "0.00", System.Globalization.CultureInfo.InvariantCulture);
}
