using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Platform;
using Zensaren.Model;

namespace Zensaren.Planning;

/// <summary>A working time calendar (IfcWorkCalendar): which weekdays work at all,
/// the start of the working day and its length, holidays, explicit exceptions and an optional winter break. Dates only.</summary>
public sealed record WorkCalendar(
    IReadOnlyList<int> Days,
    string DayStart,
    double Hours,
    string Holidays,
    IReadOnlyList<CalendarException> Exceptions,
    bool Winter = false,
    string WinterFrom = "12-15",
    string WinterTo = "03-01"
)
{
    public const string Class = "IfcWorkCalendar";

    /// <summary>The calendar's own values catalog: the seam for a second country.</summary>
    public static readonly string[] HolidayCodes = ["ro", "none"];

    public const string Romania = "ro";
    public const string NoHolidays = "none";

    /// <summary>
    /// 40000 days is about 109 years, which is the "century" in the error messages.
    /// </summary>
    const int Guard = 40000;

    /// <summary>Normalized code, or null when the country is unknown.</summary>
    public static string? HolidayCode(string? code)
    {
        string? c = code?.Trim().ToLowerInvariant();
        return c != null && HolidayCodes.Contains(c) ? c : null;
    }

    /// <summary>A schedule with no calendar opens mon-fri 8h from 08:00, Romanian holidays, no exceptions.</summary>
    public static WorkCalendar Default => new([1, 2, 3, 4, 5], "08:00", 8, Romania, [], false);

    /// <summary>Orthodox Easter day for a year: the Julian computation of Meeus, shifted onto the Gregorian calendar.</summary>
    public static DateOnly OrthodoxEaster(int year)
    {
        int a = year % 4, b = year % 7, c = year % 19;
        int d = (19 * c + 15) % 30;
        int e = (2 * a + 4 * b - d + 34) % 7;
        int f = d + e + 114, month = f / 31, day = f % 31 + 1;
        // The Julian date built by Meeus is moved to the Gregorian calendar by the century drift:
        // 1900 to 2099 gives 19 - 4 - 2 = 13 days, and 2100 gives 14. For 2024: d = 25, e = 6, f =
        // 145, so Julian April 22 plus 13 days is May 5.
        return new DateOnly(year, month, day).AddDays(year / 100 - year / 400 - 2);
    }

    /// <summary>The fixed and the Easter bound holidays of a year, ordered by day, each day with its name
    /// (names of coinciding holidays are joined).</summary>
    public static IReadOnlyList<(DateOnly Day, string Name)> RomanianHolidays(int year)
    {
        DateOnly easter = OrthodoxEaster(year);
        var named = new List<(DateOnly Day, string Name)>
        {
            (new DateOnly(year, 1, 1), "Anul Nou"),
            (new DateOnly(year, 1, 2), "Anul Nou"),
            (new DateOnly(year, 1, 6), "Boboteaza"),
            (new DateOnly(year, 1, 7), "Sfântul Ioan Botezătorul"),
            (new DateOnly(year, 1, 24), "Ziua Unirii Principatelor Române"),
            (easter.AddDays(-2), "Vinerea Mare"), (easter, "Paștele"), (easter.AddDays(1), "Paștele"),
            (new DateOnly(year, 5, 1), "Ziua Muncii"),
            (new DateOnly(year, 6, 1), "Ziua Copilului"),
            (easter.AddDays(49), "Rusaliile"), (easter.AddDays(50), "Rusaliile"),
            (new DateOnly(year, 8, 15), "Adormirea Maicii Domnului"),
            (new DateOnly(year, 11, 30), "Sfântul Andrei"),
            (new DateOnly(year, 12, 1), "Ziua Națională a României"),
            (new DateOnly(year, 12, 25), "Crăciunul"),
            (new DateOnly(year, 12, 26), "Crăciunul"),
        };
        // A day hit twice, such as Rusalii Monday on June 1, becomes one entry with both names
        // joined.
        return named.GroupBy(h => h.Day).OrderBy(g => g.Key)
            .Select(g => (g.Key, string.Join(" / ", g.Select(h => h.Name).Distinct())))
            .ToList();
    }

    static readonly ConcurrentDictionary<int, HashSet<int>> HolidayDays = new();

    /// <summary>
    /// Holiday day numbers are cached per year and shared across calendars. The factory may run
    /// twice under contention, but it yields equal sets.
    /// </summary>
    static HashSet<int> RomanianSet(int year) => HolidayDays.GetOrAdd(year, y => RomanianHolidays(y).Select(h => h.Day.DayNumber).ToHashSet());

    /// <summary>The catalog name when the day is a holiday of this calendar (null: worked by the calendar, or the calendar has none).</summary>
    public string? HolidayOf(DateOnly day) => Holidays == Romania && RomanianSet(day.Year).Contains(day.DayNumber)
        ? RomanianHolidays(day.Year).First(h => h.Day == day).Name
        : null;

    bool WeekdayWorks(int iso)
    {
        for (int i = 0; i < Days.Count; i++) if (Days[i] == iso) return true;
        return false;
    }

    /// <summary>Membership by iso weekday, indexed 1 to 7.</summary>
    static bool[] MakeWeekdays(IReadOnlyList<int> days)
    {
        bool[] week = new bool[8];
        // Values outside 1 to 7 are ignored, and index 0 is never set.
        foreach (int d in days) if (d is >= 1 and <= 7) week[d] = true;
        return week;
    }

    /// <summary>
    /// DayOfWeek numbers Sunday as 0, so it is moved to ISO 7. Monday to Saturday already match 1
    /// to 6.
    /// </summary>
    static int Iso(DateOnly d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

    /// <summary>Is the day inside the winter break: month-day bounds, start inclusive and end exclusive, which may
    /// wrap the year's end. Off, or unreadable bounds, means no break.</summary>
    public bool InWinter(DateOnly day)
    {
        if (!Winter || !TryMonthDay(WinterFrom, out int from) || !TryMonthDay(WinterTo, out int to)) return false;
        // Month * 100 + day keeps calendar order within a year, for example 1215 > 301.
        int md = day.Month * 100 + day.Day;
        // For wrapping bounds 12-15 to 03-01, Dec 20 (1220) and Feb 10 (210) fall in the break and
        // Mar 1 (301) does not. Equal bounds give an empty break.
        return from <= to ? md >= from && md < to : md >= from || md < to;
    }

    static bool TryMonthDay(string s, out int md)
    {
        md = 0;
        string[] p = s.Split('-');
        if (p.Length != 2 || !int.TryParse(p[0], out int m) || !int.TryParse(p[1], out int d) || m < 1 || m > 12 || d < 1 || d > 31) return false;
        md = m * 100 + d;
        return true;
    }

    /// <summary>Is a day worked: when `wet`, the winter break decides first, then an exception, then a Romanian holiday,
    /// then the weekday rule.</summary>
    public bool Working(DateOnly day, bool wet = false)
    {
        // For wet work, the winter break overrides even a working exception.
        if (wet && InWinter(day)) return false;
        // The first matching exception in list order decides. Exceptions beat holidays and the
        // weekday rule.
        foreach (CalendarException ex in Exceptions) if (day >= ex.From && day <= ex.To) return ex.Working;
        if (Holidays == Romania && RomanianSet(day.Year).Contains(day.DayNumber)) return false;
        return WeekdayWorks(Iso(day));
    }

    void Check()
    {
        // This throws only when no weekday and no exception works. Otherwise the failed search is
        // blamed on the winter break.
        if (!Days.Any(d => d is >= 1 and <= 7) && Exceptions.All(x => !x.Working))
            throw new CommandException("The calendar has no working day.");
    }

    /// <summary>First day at or after `day` that is worked (winter break included when `wet`). When the bounded
    /// search finds none, an empty calendar is reported as such.</summary>
    public DateOnly NextWorking(DateOnly day, bool wet = false)
    {
        for (int i = 0; i < Guard; i++)
        {
            if (Working(day, wet)) return day;
            day = day.AddDays(1);
        }
        Check();
        throw new CommandException("The calendar has no working day for a century: check its winter break.");
    }

    public DateOnly PrevWorking(DateOnly day, bool wet = false)
    {
        for (int i = 0; i < Guard; i++)
        {
            if (Working(day, wet)) return day;
            day = day.AddDays(-1);
        }
        Check();
        throw new CommandException("The calendar has no working day for a century: check its winter break.");
    }

    /// <summary>The n-th working day after (n positive) or before (n negative) a date; the date itself is not a day of its own.</summary>
    public DateOnly Offset(DateOnly at, int n, bool wet = false)
    {
        // With n == 0, `at` is returned even when it is not worked.
        if (n == 0) return at;
        // One step covers one calendar day, so a long offset needs more room than a single-day
        // search.
        const int guard = Guard * 4;
        DateOnly x = at;
        if (n > 0)
            for (int left = n, i = 0; i < guard; i++)
            {
                // The end is exclusive, and `at` counts as the first day when it is worked. From a
                // working Monday, n = 1 returns Tuesday, and that matches WorkingDays(at, result)
                // == n.
                if (Working(x, wet) && --left == 0) return x.AddDays(1);
                x = x.AddDays(1);
            }
        else
        {
            // Going backward, the search starts the day before `at` and returns the working day
            // itself, so it finds the start of a [start, at) span of -n working days.
            x = at.AddDays(-1);
            for (int left = -n, i = 0; i < guard; i++)
            {
                if (Working(x, wet) && --left == 0) return x;
                x = x.AddDays(-1);
            }
        }
        Check();
        throw new CommandException("The calendar has no working day for a century: check its winter break.");
    }

    /// <summary>Worked days of [from, to); negative when `to` lies before `from`.</summary>
    public int WorkingDays(DateOnly from, DateOnly to, bool wet = false)
    {
        // Swapping the bounds keeps the count antisymmetric.
        if (to < from) return -WorkingDays(to, from, wet);
        int n = 0;
        for (DateOnly d = from; d < to; d = d.AddDays(1)) if (Working(d, wet)) n++;
        return n;
    }

    /// <summary>The last worked day at or before `end - 1`: the working meaning of an inclusive end.</summary>
    public DateOnly PrevEnd(DateOnly end, bool wet = false) => PrevWorking(end.AddDays(-1), wet).AddDays(1);

    /// <summary>The days of [from, to] that the calendar does not work, each with its name (exception or holiday): feeds the dated Gantt strip.</summary>
    public IEnumerable<(DateOnly Day, string Name)> NonWorking(DateOnly from, DateOnly to)
    {
        // Weekends and the winter break are not listed, only exceptions and holidays.
        for (DateOnly d = from; d <= to; d = d.AddDays(1))
        {
            var ex = Exceptions.FirstOrDefault(e => d >= e.From && d <= e.To);
            // An exception overrides the holiday name. A working exception on a holiday therefore
            // hides that holiday, and an unnamed non-working exception is listed as "Not worked".
            if (ex != null) { if (!ex.Working) yield return (d, ex.Name.Length > 0 ? ex.Name : "Not worked"); continue; }
            string? h = HolidayOf(d);
            if (h != null) yield return (d, h);
        }
    }

    public static string Date(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static DateOnly? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // a whole ISO date, or a datetime whose date leads it: only the date is kept.
        if (s.Length >= 10 && DateOnly.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly iso))
            return iso;
        // The forms are day-first only, so a month-first "05/31/2024" fails and yields null.
        string[] accepted = ["dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy"];
        return DateOnly.TryParseExact(s, accepted, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d) ? d : null;
    }

    public JsonObject ToJson() => new()
    {
        ["days"] = new JsonArray(Days.Select(d => (JsonNode)d).ToArray()),
        ["dayStart"] = DayStart,
        ["hours"] = Hours,
        ["holidays"] = Holidays,
        ["exceptions"] = new JsonArray(Exceptions.Select(x => (JsonNode)new JsonObject
        {
            ["from"] = Date(x.From),
            ["to"] = Date(x.To),
            ["working"] = x.Working,
            ["name"] = x.Name
        }).ToArray()),
        // the winter break rides the same calendar metadata: switch and dates, one home
        ["winter"] = new JsonObject { ["on"] = Winter, ["from"] = WinterFrom, ["to"] = WinterTo }
    };

    public static WorkCalendar Read(JsonObject? o)
    {
        WorkCalendar defaults = Default;
        if (o == null) return defaults;
        // An entry that reads as null becomes 0 and is dropped by the range filter. An empty array
        // gives no working weekdays rather than the defaults.
        List<int> days = o["days"] is JsonArray da
            ? da.Select(x => (int)(x.Number() ?? 0)).Where(x => x is >= 1 and <= 7).Distinct().Order().ToList()
            : defaults.Days.ToList();
        string dayStart = (string?)o["dayStart"] is { } ds && TimeOnly.TryParseExact(ds, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? ds : defaults.DayStart;
        // Hours must lie in (0, 24], otherwise the default 8 is used.
        double hours = o["hours"].Number() is > 0 and <= 24 and var h ? h : defaults.Hours;
        // An absent key keeps the default ro. A present but unknown or non-string code turns
        // holidays off.
        string holidays = o["holidays"] is JsonValue hv
            ? HolidayCode(hv.TryGetValue(out string? hc) ? hc : null) ?? NoHolidays
            : defaults.Holidays;
        var ex = new List<CalendarException>();
        if (o["exceptions"] is JsonArray ea)
            foreach (JsonObject x in ea.OfType<JsonObject>())
                if (ParseDate((string?)x["from"]) is { } from)
                {
                    // A missing or unreadable "to" gives a one-day exception, and reversed bounds
                    // are swapped. Entries without a readable "from" are skipped.
                    DateOnly to = ParseDate((string?)x["to"]) ?? from;
                    if (to < from) (from, to) = (to, from);
                    // The exception is working only for a literal JSON true. Anything else is
                    // non-working.
                    ex.Add(new CalendarException(from, to, x["working"] is JsonValue v && v.TryGetValue(out bool w) && w, (string?)x["name"] ?? ""));
                }
        JsonObject? winter = o["winter"] as JsonObject;
        // Each winter bound falls back to its own default, independently of the other.
        string Md(string key, string fallback) => (string?)winter?[key] is { } s && TryMonthDay(s, out _) ? s : fallback;
        bool on = winter?["on"] is JsonValue wv && wv.TryGetValue(out bool wo) && wo;
        return new WorkCalendar(days, dayStart, hours, holidays, ex, on, Md("from", defaults.WinterFrom), Md("to", defaults.WinterTo));
    }

    /// <summary>A calendar from an explicit exception list: it keeps the ro tag only when its non working exceptions cover
    /// every Romanian holiday on a working weekday of their years; then the single-day non working exceptions on a holiday are dropped.
    /// Otherwise the list stands alone, with no holidays.</summary>
    public static WorkCalendar FromExplicit(IReadOnlyList<int> days, string dayStart, double hours, IReadOnlyList<CalendarException> exceptions)
    {
        var plain = new WorkCalendar(days, dayStart, hours, NoHolidays, exceptions);
        HashSet<DateOnly> nonWorking = exceptions.Where(x => !x.Working)
            .SelectMany(x => Enumerable.Range(0, x.To.DayNumber - x.From.DayNumber + 1).Select(i => x.From.AddDays(i)))
            .ToHashSet();
        if (nonWorking.Count == 0) return plain;
        // Only years that hold a non-working day are checked against the holiday catalog.
        List<int> years = nonWorking.Select(d => d.Year).Distinct().ToList();
        bool[] weekdays = MakeWeekdays(days);
        List<DateOnly> hols = years.SelectMany(y => RomanianHolidays(y)).Where(h => weekdays[Iso(h.Day)]).Select(h => h.Day).ToList();
        // With no Romanian holiday on a working weekday in these years there is no evidence, so
        // the plain list is kept. Holidays on off weekdays are not required, because such a list
        // would not show them.
        if (hols.Count == 0 || !hols.All(nonWorking.Contains)) return plain;
        HashSet<DateOnly> roSet = years.SelectMany(y => RomanianHolidays(y)).Select(h => h.Day).ToHashSet();
        // A single-day non-working exception on a holiday is dropped because the ro tag reproduces
        // it. Working and multi-day exceptions stay.
        List<CalendarException> kept = exceptions.Where(x => x.Working || x.From != x.To || !roSet.Contains(x.From)).ToList();
        return new WorkCalendar(days, dayStart, hours, Romania, kept);
    }
}
