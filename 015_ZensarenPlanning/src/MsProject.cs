/*
 * Converts a plan and its computed schedule to Microsoft Project XML, and reads such a file back
 * into an imported schedule. Write walks the plan once with an XmlWriter: project header, one base
 * calendar whose non-working days become single-day exceptions, a project summary task at ID 0,
 * then one task per row with its predecessor links, saved-links attribute and baseline. Durations
 * go out as hour-and-minute spans and lags as tenths of a minute, both scaled by the calendar's
 * hours per day. Read undoes that scaling with the file's MinutesPerDay, rebuilds the outline
 * parents from outline levels, and reads the saved links only from the extended attribute chosen
 * by alias. The small helpers match elements by local name, so lookups ignore the namespace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>Microsoft Project XML — read and write. Durations are written in hours and minutes.</summary>
public static class MsProject
{
    /// <summary>
    /// Every element Write emits goes into this namespace through E.
    /// </summary>
    const string Ns = "http://schemas.microsoft.com/project";

    /// <summary>The task's saved links go in a task-level extended attribute with this field id. Reading
    /// takes the field the file declares under the alias below, or this one when the file declares no
    /// extended attributes at all.</summary>
    const string LinksField = "188743731";

    const string LinksAlias = "Zensaren elements";

    /// <summary>
    /// Joins the formatted date with an "HH:mm" time and appends seconds, so "08:00" becomes
    /// "T08:00:00".
    /// </summary>
    static string Dt(DateOnly d, string time) => WorkCalendar.Date(d) + "T" + time + ":00";

    static string Time(TimeOnly t) => t.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>A span of working days as an ISO duration in hours and minutes, at the given hours per
    /// day.</summary>
    static string Duration(int days, double hours)
    {
        // Worked example: 3 days at 7.5 hours is 1350 minutes, written as PT22H30M0S; rounding
        // happens once, on the total minutes.
        var minutes = (long)Math.Round(days * hours * 60);
        return $"PT{minutes / 60}H{minutes % 60}M0S";
    }

    /// <summary>A plan as Microsoft Project's XML. Durations in hours, the calendar as weekdays and
    /// exceptions, the saved links in one extended attribute, the baseline in its slot. Times come from
    /// the computed schedule.</summary>
    public static string Write(Plan p, CpmResult r)
    {
        var cal = p.Calendar;
        // DayStart must be "HH:mm" or ParseExact throws; the working day's end is the start plus
        // the calendar's hours.
        var workFrom = TimeOnly.ParseExact(cal.DayStart, "HH:mm", CultureInfo.InvariantCulture);
        var workTo = workFrom.AddMinutes(cal.Hours * 60);
        var from = workFrom.ToString("HH:mm", CultureInfo.InvariantCulture);
        var to = workTo.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Minutes per day is rounded once here and reused for MinutesPerWeek, which multiplies it
        // by the count of working weekdays.
        var minutes = (int)Math.Round(cal.Hours * 60);
        // The latest computed finish becomes the project's finish; with no computed times the plan
        // start stands in for both.
        var statusDate = r.Times.Count > 0 ? r.Times.Values.Max(t => t.Finish) : p.Start;

        var sb = new StringBuilder();
        // The writer's own declaration is omitted and a UTF-8 one is prepended on return; the
        // finally block disposes the writer even when writing throws.
        var w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true });
        try
        {
            void E(string name, string value) => w.WriteElementString(name, Ns, value);

            w.WriteStartElement("Project", Ns);
            E("SaveVersion", "14");
            E("Name", p.Name);
            E("Title", p.Name);
            E("ScheduleFromStart", "1");
            E("StartDate", Dt(p.Start, from));
            E("FinishDate", Dt(statusDate, to));
            E("CalendarUID", "1");
            E("DefaultStartTime", Time(workFrom));
            E("DefaultFinishTime", Time(workTo));
            E("MinutesPerDay", $"{minutes}");
            E("MinutesPerWeek", $"{minutes * cal.Days.Count}");
            E("DaysPerMonth", "20");
            E("DurationFormat", "7");
            if (p.DataDate is { } dataDate) E("StatusDate", Dt(dataDate, to));
            // The attribute is declared only when some row has saved link data; Read looks it up
            // by this alias to find the field id.
            if (p.Rows.Any(t => TaskLinkData.Of(t) is not null))
            {
                w.WriteStartElement("ExtendedAttributes", Ns);
                w.WriteStartElement("ExtendedAttribute", Ns);
                E("FieldID", LinksField);
                E("FieldName", "Text1");
                E("Alias", LinksAlias);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteStartElement("Calendars", Ns);
            w.WriteStartElement("Calendar", Ns);
            E("UID", "1");
            E("Name", p.CalendarEntity?.Name ?? "Standard");
            E("IsBaseCalendar", "1");
            E("BaseCalendarUID", "-1");
            w.WriteStartElement("WeekDays", Ns);
            // Project day type 1 is Sunday, so it maps to the plan's day 7 and types 2 to 7 map to
            // days 1 to 6.
            for (var dt = 1; dt <= 7; dt++)
            {
                var day = dt == 1 ? 7 : dt - 1;
                w.WriteStartElement("WeekDay", Ns);
                E("DayType", $"{dt}");
                var working = cal.Days.Contains(day);
                E("DayWorking", working ? "1" : "0");
                if (working)
                {
                    w.WriteStartElement("WorkingTimes", Ns);
                    w.WriteStartElement("WorkingTime", Ns);
                    E("FromTime", Time(workFrom));
                    E("ToTime", Time(workTo));
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            // Working exceptions keep their span; every non-working day in the covered years is its own
            // exception.
            var calFrom = new DateOnly(p.Start.Year, 1, 1);
            // The exception range runs from January 1 of the start year to December 31 of the year
            // after the later of the finish and start years.
            var calTo = new DateOnly(Math.Max(statusDate.Year, p.Start.Year) + 1, 12, 31);
            // Working exceptions are written as DayType 0 WeekDay entries with a date span, the
            // same form Read turns back into calendar exceptions.
            foreach (var x in cal.Exceptions.Where(x => x.Working))
            {
                w.WriteStartElement("WeekDay", Ns);
                E("DayType", "0");
                E("DayWorking", "1");
                w.WriteStartElement("TimePeriod", Ns);
                E("FromDate", Dt(x.From, "00:00"));
                E("ToDate", Dt(x.To, "23:59"));
                w.WriteEndElement();
                w.WriteStartElement("WorkingTimes", Ns);
                w.WriteStartElement("WorkingTime", Ns);
                E("FromTime", Time(workFrom));
                E("ToTime", Time(workTo));
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            // Each non-working day from the calendar in the range becomes its own one-day
            // exception, dated from 00:00 to 23:59.
            foreach (var (d, _) in cal.NonWorking(calFrom, calTo))
            {
                w.WriteStartElement("WeekDay", Ns);
                E("DayType", "0");
                E("DayWorking", "0");
                w.WriteStartElement("TimePeriod", Ns);
                E("FromDate", Dt(d, "00:00"));
                E("ToDate", Dt(d, "23:59"));
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();

            // The project summary task every Project file carries at ID 0 — the schedule's own start and
            // finish.
            w.WriteStartElement("Tasks", Ns);
            w.WriteStartElement("Task", Ns);
            E("UID", "0");
            E("ID", "0");
            E("Name", p.Name);
            E("Type", "1");
            E("IsNull", "0");
            E("OutlineNumber", "0");
            E("OutlineLevel", "0");
            E("Start", Dt(p.Start, from));
            E("Finish", Dt(statusDate, to));
            E("Summary", "1");
            w.WriteEndElement();

            // UID and ID both carry the task's row number.
            var idOf = new Dictionary<string, int>();
            // Rows are keyed by plan id so links, which name plan ids, can be turned into row
            // numbers.
            foreach (var t in p.Rows) idOf[t.Id] = p.RowOf[t.Id];
            // Links are grouped by target, because Project stores each link on its successor as a
            // PredecessorLink.
            var incoming = p.Links.GroupBy(l => l.To).ToDictionary(g => g.Key, g => g.ToList());

            foreach (var t in p.Rows)
            {
                var times = r.Times.GetValueOrDefault(t.Id);
                var s = p.IsSummary(t.Id);
                // A milestone carries no duration; a summary takes the span the schedule gives it.
                var milestone = !s && (t.Milestone || t.Duration == 0);
                // A summary uses the duration the schedule computed when there is one, and falls
                // back to the row's own duration otherwise.
                var duration = s ? times?.Duration ?? t.Duration : t.Duration;
                w.WriteStartElement("Task", Ns);
                E("UID", $"{idOf[t.Id]}");
                // The GUID is written only for ids GlobalId accepts; Read turns a GUID back into
                // the row's stamp.
                if (GlobalId.IsValid(t.Id)) E("GUID", GlobalId.ToGuid(t.Id).ToString("D").ToUpperInvariant());
                E("ID", $"{idOf[t.Id]}");
                E("Name", t.Name);
                E("Type", "1");
                E("IsNull", "0");
                E("WBS", p.Wbs[t.Id]);
                E("OutlineNumber", p.Wbs[t.Id]);
                E("OutlineLevel", $"{p.Level[t.Id] + 1}");
                if (times is not null)
                {
                    E("Start", Dt(times.Start, from));
                    // A milestone's finish is stamped at the start of the working day, so it reads
                    // as zero length.
                    E("Finish", Dt(times.Finish, milestone ? from : to));
                }
                E("Duration", Duration(milestone ? 0 : duration, cal.Hours));
                E("DurationFormat", "7");
                E("Milestone", milestone ? "1" : "0");
                E("Summary", s ? "1" : "0");
                if (times is not null)
                {
                    E("Critical", times.Critical ? "1" : "0");
                    E("EarlyStart", Dt(times.EarlyStart, from));
                    E("EarlyFinish", Dt(times.Finish, milestone ? from : to));
                    E("LateStart", Dt(times.LateStart, from));
                    // CPM's dates share a boundary between tasks; the file shares a day — the file's
                    // latest day is the day before the next task starts.
                    E("LateFinish", Dt(times.LateFinish > times.LateStart ? times.LateFinish.AddDays(-1) : times.LateStart, milestone ? from : to));
                    // Floats are days converted with Tenths, the unit Project uses for slack.
                    E("FreeSlack", $"{Tenths(times.FreeFloat)}");
                    E("TotalSlack", $"{Tenths(times.TotalFloat)}");
                }
                var progress = p.ProgressOf(t.Id);
                E("PercentComplete", $"{(int)Math.Round(progress.Complete)}");
                if (progress.ActualStart is { } actualStart) E("ActualStart", Dt(actualStart, from));
                if (progress.ActualFinish is { } actualFinish) E("ActualFinish", Dt(actualFinish, milestone ? from : to));
                // Remaining duration is written only for tasks the schedule marks as started.
                if (times?.Status == "started") E("RemainingDuration", Duration(times.Remaining, cal.Hours));
                // Only the "mso" and "snet" constraints have a Project code; any other value, or
                // none, is written as type 0 with no date.
                var constraint = t.Constraint switch { "mso" => "2", "snet" => "4", _ => "0" };
                E("ConstraintType", constraint);
                if (t.Constraint is not null && t.ConstraintDate is { } cd) E("ConstraintDate", Dt(cd, from));
                if (!string.IsNullOrWhiteSpace(t.Notes)) E("Notes", t.Notes);
                // Rows with no incoming links get an empty list so the loop runs zero times.
                foreach (var l in incoming.GetValueOrDefault(t.Id) ?? new List<PlanLink>())
                {
                    // Links whose source is not a row of the plan are skipped rather than written
                    // with a dangling UID.
                    if (!idOf.TryGetValue(l.From, out var fromId)) continue;
                    w.WriteStartElement("PredecessorLink", Ns);
                    E("PredecessorUID", $"{fromId}");
                    // Project link types: 0 is finish-to-finish, 2 start-to-finish, 3
                    // start-to-start; every other link type is written as 1, finish-to-start.
                    constraint = l.Type switch { "FF" => "0", "SF" => "2", "SS" => "3", _ => "1" };
                    E("Type", constraint);
                    E("CrossProject", "0");
                    E("LinkLag", $"{Tenths(l.Lag)}");
                    E("LagFormat", "7");
                    w.WriteEndElement();
                }
                var saved = TaskLinkData.Of(t);
                if (saved is not null)
                {
                    w.WriteStartElement("ExtendedAttribute", Ns);
                    E("FieldID", LinksField);
                    // The saved link data goes out as one JSON string under the field id declared
                    // in the header.
                    E("Value", saved.ToJsonString());
                    w.WriteEndElement();
                }
                if (t.Baseline is { } bl)
                {
                    w.WriteStartElement("Baseline", Ns);
                    E("Number", "0");
                    E("Start", Dt(bl.Start, from));
                    // A zero-length baseline finishes at day start, as a milestone does.
                    E("Finish", Dt(bl.Finish, bl.Duration == 0 ? from : to));
                    // The planned duration, in the same units the task's own Duration uses — the baseline
                    // is what the task was scheduled to take.
                    E("Duration", Duration(bl.Duration, cal.Hours));
                    E("DurationFormat", "7");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            w.WriteEndElement(); // Tasks
            w.WriteEndElement(); // Project
            // The writer is flushed so the StringBuilder holds all of the output before it is
            // read.
            w.Flush();
        }
        finally { w.Dispose(); }
        return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + sb;

        // Days to tenths of a minute: 2 days at 8 hours give 2 × 8 × 600 = 9600, which Read
        // divides by 10 and by 480 minutes per day to get 2 again.
        long Tenths(int days) => (long)Math.Round(days * cal.Hours * 600);
    }

    /// <summary>Read a Microsoft Project XML file. Times may be any 8601 instant; they are read as the
    /// working values they stand for. Null tasks and the project summary task are omitted.</summary>
    public static ImportedSchedule Read(string xml)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch (XmlException ex) { throw new CommandException("This is not an MS Project XML file: " + ex.Message); }
        var proj = doc.Root;
        if (proj is null || proj.Name.LocalName != "Project")
            throw new CommandException("This is not an MS Project XML file (it has no Project).");

        var mpd = Num(proj, "MinutesPerDay", 480);
        // A missing, zero or negative MinutesPerDay falls back to 480, an eight-hour day, so later
        // divisions by it stay positive.
        if (mpd <= 0) mpd = 480;
        var hoursPerDay = mpd / 60d;

        var cals = Els(El(proj, "Calendars"), "Calendar").ToList();
        var calUid = Val(proj, "CalendarUID");
        // The calendar is the one whose UID matches the project's CalendarUID, else the first base
        // calendar, else the first calendar of any kind.
        var cal = cals.FirstOrDefault(c => Val(c, "UID") == calUid)
            ?? cals.FirstOrDefault(c => Val(c, "IsBaseCalendar") == "1") ?? cals.FirstOrDefault();
        var days = new List<int>();
        var exceptions = new List<CalendarException>();
        var dayStart = "08:00";
        if (cal is not null)
        {
            foreach (var wd in Els(El(cal, "WeekDays"), "WeekDay"))
            {
                var type = Int(wd, "DayType", -1);
                var working = Val(wd, "DayWorking") == "1";
                if (type >= 1 && type <= 7)
                {
                    // Project day types count Sunday = 1 ... Saturday = 7.
                    if (working) days.Add(type == 1 ? 7 : type - 1);
                    if (working)
                    {
                        // Each working weekday with a FromTime overwrites dayStart, so the last
                        // such weekday in file order decides it; otherwise "08:00" stays.
                        var from = El(El(El(wd, "WorkingTimes"), "WorkingTime"), "FromTime")?.Value;
                        if (from is not null && TimeOnly.TryParse(from, CultureInfo.InvariantCulture, out var t))
                            dayStart = t.ToString("HH:mm", CultureInfo.InvariantCulture);
                    }
                }
                else if (type == 0)
                {
                    var period = El(wd, "TimePeriod");
                    // DayType 0 entries with a parseable date span are exceptions, the form Write
                    // uses; an entry missing either date is dropped.
                    if (period is not null && When(Val(period, "FromDate")) is { } f && When(Val(period, "ToDate")) is { } to)
                        exceptions.Add(new CalendarException(DateOnly.FromDateTime(f), DateOnly.FromDateTime(to), working, ""));
                }
            }
            // Exceptions in the separate Exceptions list are read too and keep their name; ones
            // without both dates are skipped.
            foreach (var x in Els(El(cal, "Exceptions"), "Exception"))
            {
                var period = El(x, "TimePeriod");
                if (period is null) continue;
                if (When(Val(period, "FromDate")) is not { } f || When(Val(period, "ToDate")) is not { } t) continue;
                exceptions.Add(new CalendarException(DateOnly.FromDateTime(f), DateOnly.FromDateTime(t),
                    Val(x, "DayWorking") == "1", Val(x, "Name") ?? ""));
            }
        }
        // With no working weekday found, Monday to Friday is assumed; duplicates are removed and
        // days sorted before building the calendar.
        if (days.Count == 0) days = [1, 2, 3, 4, 5];
        var calendar = WorkCalendar.FromExplicit(days.Distinct().Order().ToList(), dayStart, hoursPerDay, exceptions);

        var startWhen = When(Val(proj, "StartDate"));
        // With no readable StartDate, the start is whatever Plan.NextMonday gives for today.
        var start = startWhen is { } sw ? DateOnly.FromDateTime(sw) : Plan.NextMonday(Plan.Today());

        var rows = Els(El(proj, "Tasks"), "Task")
            .Where(t => Val(t, "IsNull") != "1" && Int(t, "UID", -1) > 0 && Int(t, "OutlineLevel", 1) >= 1)
            .OrderBy(t => Int(t, "ID", int.MaxValue)).ThenBy(t => Int(t, "UID", 0)).ToList();

        var tasks = new List<ImportedTask>();
        var ext = Els(El(proj, "ExtendedAttributes"), "ExtendedAttribute").ToList();
        var linksAttribute = ext.FirstOrDefault(x => Val(x, "Alias") == LinksAlias);
        // Saved links are read from the aliased field, or from the default field when the file
        // declares no extended attributes; if it declares some but none with the alias, no payload
        // is read.
        var linksField = linksAttribute is not null ? Val(linksAttribute, "FieldID") : ext.Count == 0 ? LinksField : null;
        var stack = new List<(int Level, string Uid)>();
        var isSummary = new HashSet<string>();
        foreach (var t in rows)
        {
            DateOnly? On(string name) => When(Val(t, name)) is { } d ? DateOnly.FromDateTime(d) : null;

            var uid = Val(t, "UID")!;
            var level = Math.Max(1, Int(t, "OutlineLevel", 1));
            while (stack.Count > 0 && stack[^1].Level >= level) stack.RemoveAt(stack.Count - 1);
            var parent = stack.Count > 0 ? stack[^1].Uid : null;
            stack.Add((level, uid));
            if (Val(t, "Summary") == "1") isSummary.Add(uid);
            var milestone = Val(t, "Milestone") == "1";
            var hours = Hours(Val(t, "Duration"));
            // Hours are converted to whole days at the file's hours per day; example: 3 hours at 8
            // per day rounds to 0 and the next line raises it to 1.
            var durationDays = milestone ? 0 : (int)Math.Round(hours / hoursPerDay);
            if (!milestone && durationDays == 0 && hours > 0) durationDays = 1;
            var constraint = Int(t, "ConstraintType", 0) switch { 2 => "mso", 4 => "snet", _ => null };
            var constraintDate = When(Val(t, "ConstraintDate")) is { } cd ? DateOnly.FromDateTime(cd) : (DateOnly?)null;
            // A constraint without a readable date is dropped, so constraint and date are always
            // both set or both null.
            if (constraintDate is null) constraint = null;
            // The row's stamp, taken from the task's GUID when it carries one.
            var stamp = Guid.TryParse(Val(t, "GUID"), out var guid) ? GlobalId.FromGuid(guid) : null;
            var payload = linksField is null
                ? null
                : TaskLinkData.Parse(Els(t, "ExtendedAttribute").FirstOrDefault(x => Val(x, "FieldID") == linksField) is { } attribute
                    ? Val(attribute, "Value")
                    : null);
            // A payload with marks of its own carries the task's progress; the file's figures are then
            // not imported.
            var ownMarks = payload?["marks"] as JsonObject;
            var hasOwnMarks = ownMarks is { Count: > 0 };
            // A summary row's own completion is the rollup of its children, never a figure to import.
            var isSummaryRow = Val(t, "Summary") == "1";
            // -1 stands for "no figure", so with own marks, a summary row, or no PercentComplete,
            // complete stays null.
            var percent = !hasOwnMarks && !isSummaryRow ? Num(t, "PercentComplete", -1) : -1;
            // Only a positive percentage is kept, capped at 100.
            var complete = !hasOwnMarks && percent > 0 ? Math.Min(100, percent) : (double?)null;
            var actualStart = !hasOwnMarks && !isSummaryRow ? On("ActualStart") : null;
            var actualFinish = !hasOwnMarks && !isSummaryRow ? On("ActualFinish") : null;
            // A dated finish already says the task is done; a full percentage beside it adds nothing.
            if (actualFinish is not null && complete >= 100) complete = null;
            TaskBaseline? baseline = null;
            // Only baseline number 0 is read, and only when both its start and finish parse; its
            // duration is rounded to days.
            if (Els(t, "Baseline").FirstOrDefault(b => Int(b, "Number", 0) == 0) is { } bl
                && When(Val(bl, "Start")) is { } bs && When(Val(bl, "Finish")) is { } bf)
                baseline = new(DateOnly.FromDateTime(bs), DateOnly.FromDateTime(bf),
                    (int)Math.Round(Hours(Val(bl, "Duration")) / hoursPerDay));
            tasks.Add(new(uid, stamp, Val(t, "Name") ?? "", parent, durationDays, milestone && durationDays == 0, constraint,
                constraintDate, When(Val(t, "Start")) is { } ts ? DateOnly.FromDateTime(ts) : null, false, null,
                Val(t, "Notes"), payload, actualStart, actualFinish, complete, baseline));
        }

        var links = new List<ImportedLink>();
        foreach (var t in rows)
            foreach (var l in Els(t, "PredecessorLink"))
            {
                var kind = Int(l, "Type", 1) switch { 0 => "FF", 2 => "SF", 3 => "SS", _ => "FS" };
                // The lag is tenths of a minute, so it is divided by 10 and by minutes per day;
                // example: 9600 at 480 minutes per day is 2 days.
                var lag = (int)Math.Round(Num(l, "LinkLag", 0) / 10d / (double)mpd);
                // Links without a PredecessorUID are skipped; the successor is the row carrying
                // the link.
                if (Val(l, "PredecessorUID") is { } from) links.Add(new(from, Val(t, "UID")!, kind, lag));
            }

        // The pattern accepts only a non-empty Title; otherwise Name is used, and "Work schedule"
        // when neither exists.
        var name = Val(proj, "Title") is [_, ..] title ? title : Val(proj, "Name") ?? "Work schedule";
        // A trailing .xml or .mpp, in any case, is cut from the name.
        if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".mpp", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return new(name, start, calendar, tasks, links, null, null, cal is null ? null : Val(cal, "Name"),
            When(Val(proj, "StatusDate")) is { } sd ? DateOnly.FromDateTime(sd) : null);
    }

    /// <summary>
    /// Matching on LocalName finds elements whether or not they carry the Project namespace.
    /// </summary>
    static XElement? El(XElement? e, string name) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);

    static IEnumerable<XElement> Els(XElement? e, string name) => e is null ? [] : e.Elements().Where(x => x.Name.LocalName == name);

    /// <summary>
    /// Values are trimmed, so whitespace around numbers, dates and flags such as "1" does not break
    /// comparisons.
    /// </summary>
    static string? Val(XElement e, string name) => El(e, name)?.Value.Trim();

    /// <summary>
    /// Invariant culture parsing; anything missing or unparseable gives the fallback.
    /// </summary>
    static int Int(XElement e, string name, int fallback = 0)
        => int.TryParse(Val(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    static double Num(XElement e, string name, double fallback = 0)
        => double.TryParse(Val(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>An instant's wall clock (or its date at midnight), taken as the hours it names without
    /// converting between zones.</summary>
    static DateTime? When(string? s)
        => s is not null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowWhiteSpaces, out var d) ? d.DateTime : null;

    /// <summary>An ISO 8601 duration (a time span) in hours; anything that does not parse is 0.</summary>
    public static double Hours(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // XmlConvert parses ISO 8601 durations, so "PT22H30M0S" gives 22.5 hours; a malformed
        // value is caught and read as 0.
        try { return XmlConvert.ToTimeSpan(s.Trim()).TotalHours; }
        catch (FormatException) { return 0; }
    }
}
