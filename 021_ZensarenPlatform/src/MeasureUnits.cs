using System.Collections.Generic;

namespace Zensaren.Platform;

/// <summary>
/// The measure on an article (its <c>Unit</c> column) — the mapping lives here
/// once rather than in each driver. <see cref="BasisOf"/> names which quantity
/// the unit's quantity is multiplied by; units that span two basises (a
/// 50 kg bag of mortar covering 5 m², …) name none, and the quantity's own
/// name stands.
/// </summary>
public static class MeasureUnits
{
    // what a quantity is counted in — the values an Article's package carries
    public const string Months = "months";
    public const string WorkingDays = "workingDays";
    public const string Days = "days";
    public const string Hours = "hours";

    /// <summary>
    /// Keys are already folded (lower case, no spaces or dots), since lookups go through Fold.
    /// </summary>
    static readonly Dictionary<string, string> TimeWords = new()
    {
        ["month"] = Months, ["months"] = Months, ["mo"] = Months, ["mth"] = Months,
        ["mon"] = Months, ["luna"] = Months, ["lună"] = Months, ["luni"] = Months,
        ["mese"] = Months, ["mesi"] = Months, ["mois"] = Months, ["mes"] = Months,
        ["meses"] = Months, ["monat"] = Months, ["monate"] = Months,
        ["miesiąc"] = Months, ["miesiac"] = Months,
        ["workingday"] = WorkingDays, ["workingdays"] = WorkingDays,
        ["workday"] = WorkingDays, ["workdays"] = WorkingDays, ["wd"] = WorkingDays,
        ["zilucratoare"] = WorkingDays, ["zilucrătoare"] = WorkingDays,
        ["zilucr"] = WorkingDays, ["giornilavorativi"] = WorkingDays,
        ["arbeitstag"] = WorkingDays, ["arbeitstage"] = WorkingDays,
        ["day"] = Days, ["days"] = Days, ["d"] = Days, ["zi"] = Days, ["zile"] = Days,
        ["giorno"] = Days, ["giorni"] = Days, ["gg"] = Days, ["jour"] = Days,
        ["jours"] = Days, ["día"] = Days, ["dia"] = Days, ["días"] = Days,
        ["dias"] = Days, ["tag"] = Days, ["tage"] = Days, ["dzień"] = Days,
        ["dzien"] = Days, ["dni"] = Days,
        ["h"] = Hours, ["hr"] = Hours, ["hrs"] = Hours, ["hour"] = Hours,
        ["hours"] = Hours, ["ora"] = Hours, ["oră"] = Hours, ["ore"] = Hours,
        ["heure"] = Hours, ["heures"] = Hours, ["hora"] = Hours, ["horas"] = Hours,
        ["std"] = Hours, ["stunde"] = Hours, ["stunden"] = Hours, ["godz"] = Hours,
    };

    /// <summary>
    /// A basis per <c>Basis</c> factor — the item's quantity is this many
    /// times the named one. Null: a measure the package may still carry (a day,
    /// an hour), or one this registry does not know — both searched as a
    /// quantity of the element.
    /// </summary>
    public static (string Basis, double Factor)? BasisOf(string unit)
    {
        // Matching happens on the folded unit, so "M 2", "m2." and "M2" are all area.
        switch (Fold(unit))
        {
            case "m3" or "m³" or "mc" or "cum" or "cbm":
                return ("volume", 1);
            case "m2" or "m²" or "mp" or "sqm":
                return ("area", 1);
            case "100m2" or "100mp" or "100m²":
                return ("area", 0.01);
            // A bare "m" is length; "100m" is length scaled by 0.01.
            case "ml" or "lm" or "rm" or "m":
                return ("length", 1);
            case "100ml" or "100m":
                return ("length", 0.01);
            case "pc" or "nr" or "no" or "ea" or "un" or "pz" or "buc" or "pcs" or "stk"
                or "szt" or "set" or "cad" or "piece" or "pièce" or "each" or "u":
                return ("count", 1);
            case "kg":
                return ("weight", 1);
            case "ลบม" or "ลูกบาศก์เมตร":
                return ("volume", 1);
            case "ตรม" or "ตารางเมตร":
                return ("area", 1);
            case "เมตร" or "ม":
                return ("length", 1);
            case "ใบ" or "ตัว" or "อัน" or "ชุด" or "จุด" or "บาน" or "ราย" or "ต้น"
                or "ลูก" or "ชิ้น" or "ห้อง" or "แห่ง" or "เส้น" or "ท่อน":
                return ("count", 1);
            case "กก" or "กิโลกรัม":
                return ("weight", 1);
            // A tonne's factor is 0.001: the item's quantity is the weight in kg times 0.001.
            case "ตัน":
                return ("weight", 0.001);
            case "to" or "tonne" or "tona" or "tone" or "t":
                return ("weight", 0.001);
        }
        return null;
    }

    /// <summary>
    /// A null unit folds to an empty string, which matches no case and no time word.
    /// </summary>
    static string Fold(string unit) =>
        (unit ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace(".", "");

    /// <summary>
    /// A package unit split into what it carries per <i>one</i> package and
    /// the time word it is counted in: <c>m²/months</c> is (“m²”, “months”),
    /// a bare <c>day</c> is (“”, “days”). A unit without a known time word
    /// stays whole: <c>2pcs</c> is (“2pcs”, null).
    /// </summary>
    public static (string What, string Time) SplitTime(string unit)
    {
        string u = Fold(unit);
        // A bare time word carries no measure of its own, so What is empty.
        if (TimeWords.TryGetValue(u, out var time))
            return ("", time);
        // a rate: a known measure, a separator and a time word (“m²/month”,
        // “pcs×day”)
        int sep = u.LastIndexOfAny(new[] { '×', 'x', '*', '/', '·', '-' });
        // sep > 0 needs a measure in front, and that measure must be one BasisOf knows; "2pcs/day"
        // has no known measure and stays whole.
        if (sep > 0 && TimeWords.TryGetValue(u[(sep + 1)..], out var right)
            && BasisOf(u[..sep]) is not null)
            return (u[..sep], right);
        // The caller's unit is handed back unfolded, so what it shows is unchanged.
        return (unit ?? "", null);
    }

    /// <summary>
    /// The time word an article's unit names, whether it is a rate or a plain
    /// time: <c>m²/months</c> → <c>months</c>, <c>day</c> → <c>days</c>;
    /// <c>pcs</c> and <c>m²</c> → null.
    /// </summary>
    public static string TimeOf(string unit) => SplitTime(unit).Time;

    /// <summary>
    /// The quantity the unit measures, whether it is a rate or a plain
    /// measure: <c>m²/months</c> → area, <c>day</c> → count, <c>pcs</c> →
    /// count. Unlike <see cref="BasisOf"/> of the whole unit, it reads
    /// through a rate.
    /// </summary>
    public static (string Basis, double Factor)? BasisWithTime(string unit)
    {
        var split = SplitTime(unit);
        // Without a time word this behaves like BasisOf on the whole unit.
        if (split.Time == null)
            return BasisOf(unit);
        return split.What.Length == 0
            ? ("count", 1.0) // a bare time word is counted
            : BasisOf(split.What);
    }

    /// <summary>The unit an article owes its quantity in (F3).</summary>
    public static string UnitOf(string basis) => basis switch
    {
        "volume" or "grossVolume" => "m³",
        "area" or "grossArea" => "m²",
        "length" => "m",
        "weight" => "kg",
        _ => "pcs",
    };
}
