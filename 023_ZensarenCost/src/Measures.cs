using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>Reading a measured set under the basis an article asks - closed-world over the
/// quantity vocabulary Zensaren gives, with an authored set speaking for itself.</summary>
public static class Measures
{
    /// <summary>
    /// "auto" takes the time unit from the price row's unit, and "none" gives no duration.
    /// </summary>
    public static string? TimeFor(ArticleRef a, PriceRow? price)
        => a.Time switch { "none" => null, "auto" => MeasureUnits.TimeOf(price?.Unit), _ => a.Time };

    /// <summary>
    /// Values are rounded to two decimals and printed with the invariant culture; the singular
    /// wording is used only when v is exactly 1, so 1.004 prints as "1" with the plural.
    /// </summary>
    public static string DurationText(double v, string? time, bool ro = false) => (time, ro) switch
    {
        ("months", true) => $"{Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {(v == 1 ? "lună" : "luni")}",
        ("workingDays", true) => Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + (v == 1 ? " zi lucrătoare" : " zile lucrătoare"),
        ("days", true) => Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + (v == 1 ? " zi calendaristică" : " zile calendaristice"),
        ("hours", true) => Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + (v == 1 ? " oră" : " ore"),
        (_, true) => Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        ("months", _) => $"{Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} month{(v == 1 ? "" : "s")}",
        ("workingDays", _) => Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + (v == 1 ? " working day" : " working days"),
        ("days", _) => Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + (v == 1 ? " calendar day" : " calendar days"),
        ("hours", _) => Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + (v == 1 ? " hour" : " hours"),
        _ => Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// With "auto" and a unit whose basis is unknown, or no price at all, the article falls back to
    /// counting pieces.
    /// </summary>
    public static string? BasisFor(ArticleRef a, PriceRow? price)
        => a.Basis == "auto" ? Units.BasisOf(price?.Unit)?.Item1 ?? "count" : a.Basis;

    /// <summary>One set, one measure - an authored set speaks of itself; for the rest, "count"
    /// is one piece, the named measure a lookup, nothing speaking if no line names it.</summary>
    public static double? Of(QuantitySet s, string basis)
    {
        if (AuthoredQuantities.Is(s)) return AuthoredQuantities.Pick(s, basis);
        // With a count basis, each set is one piece.
        if (basis == "count") return 1;
        return MeasureQuantities.Pick(s.Quantities, basis);
    }

    /// <summary>The measure, over the sets, through the article's factor and waste - sets
    /// summed, their lines with what they speak; nothing, where none names that measure.</summary>
    public static double? Quantity(IReadOnlyList<QuantitySet> sets, string basis, ArticleRef a, PriceRow? price)
    {
        double? measured = null;
        // Only the first authored set is read; when it names the basis, the measured sets are
        // ignored entirely.
        var authored = sets.FirstOrDefault(AuthoredQuantities.Is);
        if (authored is not null)
        {
            measured = AuthoredQuantities.Pick(authored, basis);
            // When the authored set does not name the basis, it is removed so the measured sets
            // below are summed without it.
            sets = sets.Where(s => !AuthoredQuantities.Is(s)).ToList();
        }
        if (measured is null)
        {
            if (sets.Count == 0) return null;
            // The count basis gives 1 for the whole selection, not one per set.
            if (basis == "count") measured = 1;
            else foreach (var s in sets)
                if (Of(s, basis) is { } v) measured = (measured ?? 0) + v;
        }
        if (measured is not double d) return null;
        // The price unit's own factor applies only when its measure is the basis; for example 2
        // with factor 1.5 and waste 10 gives 2 × 1.5 × 1.1 = 3.3.
        var rate = Units.BasisOf(price?.Unit) is var (u, f) && SameMeasure(u, basis) ? f : 1;
        return d * rate * a.Factor * (1 + a.Waste / 100.0);
    }

    /// <summary>Whether a price unit's measure is the basis asked, its gross variant included.</summary>
    static bool SameMeasure(string? unitBasis, string basis)
        => basis.Equals(unitBasis, StringComparison.Ordinal) || unitBasis == "volume" && basis == "grossVolume"
           || unitBasis == "area" && basis == "grossArea";
}

/// <summary>A material may ask to be measured other than by area: by volume, by weight through
/// its recorded density, or by a count of pieces through its recorded board size - each set's
/// area divided by the board. Otherwise area, with the thickness when all its sets share one.</summary>
public static class MaterialMeasures
{
    public static (string Unit, IReadOnlyList<QuantitySet> Sets, string? Sheet)? For(Entity material, IReadOnlyList<QuantitySet> sets)
    {
        var measure = MaterialMeasure.Of(material);
        if (measure is null) return null;
        if (measure.By == "volume") return ("volume", sets, null);
        if (measure.By == "mass")
        {
            // Without a recorded density, mass falls back to volume.
            if (MaterialMeasure.DensityOf(material) is not { } density) return ("volume", sets, null);
            return ("weight", sets.Select(s =>
            {
                // A set with no volume stays unchanged, so it has no weight to contribute.
                if (Measures.Of(s, "volume") is not double vol) return s;
                // The set is copied before its quantity list is replaced, so the caller's sets
                // keep their own list.
                var copy = s with { };
                var qs = new List<Quantity>();
                // Any existing WEIGHT line is dropped before the derived one is added, so the
                // weight is not counted twice.
                qs.AddRange(s.Quantities.Where(q => q.Kind != "WEIGHT"));
                qs.Add(new("Weight", vol * density, "WEIGHT", "Weight"));
                return copy with { Quantities = qs };
            }).ToList(), null);
        }
        var widths = sets.Select(s => s.Quantities.FirstOrDefault(q => q.Name == "Width")?.Value).Distinct().ToList();
        // A sheet thickness is taken only when every set is a part and all share one positive
        // Width; a missing width also counts as a distinct value.
        double sheet = sets.Count > 0 && sets.All(s => s.Part is not null) && widths.Count == 1 && widths[0] is { } w && w > 1e-9
            ? w : 0;
        // The Width is read in metres and turned to millimetres for the label.
        var thickness = sheet > 1e-9 ? MaterialFields.Mm(sheet * 1000) : (string?)null;
        if (measure.By == "count" && measure.BoardOf(material) is (var bw, var bh) board)
            return ("Pieces", sets.Select(s =>
            {
                if (Measures.Of(s, "area") is not double planar) return s;
                var copy = s with { };
                // The piece count is area divided by board area, e.g. 5.76 m² over 1.2 × 2.4 gives
                // 2, kept fractional rather than rounded up.
                return copy with { Quantities = s.Quantities.Concat(new[] { new Quantity("Pieces", planar / (bw * bh), "COUNT", "Pieces") }).ToList() };
            }).ToList(), thickness);
        return ("area", sets, thickness);
    }
}
