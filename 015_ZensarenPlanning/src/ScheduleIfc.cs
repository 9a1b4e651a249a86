using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>The IFC envelope of a project schedule: an <c>IfcWorkSchedule</c> with
/// its <c>IfcTask</c>s and the sequences between them, plus a second, baseline
/// schedule where tasks carry a baseline. The remainder of a task — its duration,
/// its planning rule, its demand on the model, its status — rides along in the
/// <c>Zensaren_Task</c> property set, and the calendar in <c>Zensaren_Calendar</c>.</summary>
public sealed class ScheduleIfc : IIfcProcesses
{
    public const string TaskSet    = "Zensaren_Task";
    public const string CalendarSet = "Zensaren_Calendar";

    static string SequenceType(string t) => t switch
    {
        "SS" => "START_START",
        "FF" => "FINISH_FINISH",
        "SF" => "START_FINISH",
        _    => "FINISH_START",
    };

    static string LinkType(string t) => t switch
    {
        "START_START"  => "SS",
        "FINISH_FINISH" => "FF",
        "START_FINISH" => "SF",
        _              => "FS",
    };

    static DateTime At(DateOnly d, TimeOnly t) => d.ToDateTime(t);

    /// <summary>
    /// A GUID taken from the MD5 of id, "/" and a tag, so the same task id and tag always give the
    /// same GlobalId across exports.
    /// </summary>
    static string Derived(string id, string what) => GlobalId.FromGuid(
        new System.Guid(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes(id + "/" + what))));

    /// <summary>The baseline's task id, derived from the task it plans: one
    /// baseline per task, so the task's id already names it.</summary>
    static string BaselineOf(string id) => Derived(id, "baseline");

    /// <summary>The plan as work schedules: the planned one, solved, and where
    /// any task has a baseline, a baseline schedule whose tasks point back at
    /// the tasks they plan.</summary>
    public IEnumerable<IfcScheduleData> Schedules(IQueryContext query)
    {
        var p = Plan.Read(query.Model);
        if (p.Schedule == null) { yield break; }

        // Each task's elements, taken from the demand that books on it; the
        // progress entered on the model is folded in before the plan is solved.
        var elements = p.Rows.Any(t => t.Links)
            ? TaskElements.Resolve(query, p) : null;
        if (elements != null) { PlanningModule.ApplyProgress(query.Model, query.Quantities, p, elements); }

        // A plan that does not solve still sends its tasks, without dates.
        var (solved, error) = PlanningModule.Solve(p, true);
        var cpm = error == null ? solved
            : new CpmResult(new Dictionary<string, TaskTimes>(), p.Start, new HashSet<string>());

        // The data date, at the end of its working day.
        DateTime? statusTime = p.DataDate is { } dataDate
            ? dataDate.ToDateTime(TimeOnly.ParseExact(p.Calendar.DayStart, "HH:mm", CultureInfo.InvariantCulture)).AddHours(p.Calendar.Hours)
            : null;

        var cal = p.Calendar;
        var dayStart = TimeOnly.ParseExact(cal.DayStart, "HH:mm", CultureInfo.InvariantCulture);
        var dayEnd = dayStart.AddMinutes(cal.Hours * 60d);
        var finish = cpm.Times.Count > 0 ? cpm.Times.Values.Max(t => t.Finish) : p.Start;
        // Non-working days are listed from the first of January of the start year to the
        // thirty-first of December of the year after the finish, so the calendar covers the whole
        // plan with a year to spare.
        var from = new DateOnly(p.Start.Year, 1, 1);
        var until = new DateOnly(finish.Year + 1, 12, 31);
        var entity = p.CalendarEntity;
        var calendar = entity != null
            ? new IfcCalendarData(entity.Id, entity.Name, cal.Days, dayStart, dayEnd,
                cal.NonWorking(from, until).Select(x => (x.Item1, x.Item1, x.Item2)).ToList(),
                CalendarSet,
                new (string, string)[]
                {
                    ("Holidays", cal.Holidays),
                    ("WinterBreak", cal.Winter ? "true" : "false"),
                    ("WinterFrom", cal.WinterFrom),
                    ("WinterTo", cal.WinterTo),
                    ("Exceptions", cal.ToJson()["exceptions"]!.ToJsonString()),
                })
            : null;

        var tasks = new List<IfcTaskData>();
        foreach (var row in p.Rows)
        {
            var times = cpm.Times.GetValueOrDefault(row.Id);
            // A summary is never a milestone, even with zero duration; any other task of zero days
            // is one.
            var milestone = !p.IsSummary(row.Id) && (row.Milestone || row.Duration == 0);
            var progress = p.ProgressOf(row.Id);
            var time = times == null ? null : new IfcTaskTimeData(
                milestone ? 0 : times.Duration,
                At(times.Start, dayStart),
                At(times.Finish, milestone ? dayStart : dayEnd),
                At(times.LateStart, dayStart),
                At(times.LateFinish > times.LateStart ? times.LateFinish.AddDays(-1) : times.LateStart, milestone ? dayStart : dayEnd),
                times.FreeFloat,
                times.TotalFloat,
                times.Critical,
                progress.Complete > 0 ? (double?)Math.Round(progress.Complete / 100, 4) : null,
                statusTime,
                progress.ActualStart is { } actualStart ? (DateTime?)At(actualStart, dayStart) : null,
                progress.ActualFinish is { } actualFinish ? (DateTime?)At(actualFinish, milestone ? dayStart : dayEnd) : null,
                times.Status == "started" ? (double?)times.Remaining : null);

            var props = new List<(string, string)>();
            if (row.Constraint != null && row.ConstraintDate is { } constraintDate)
            {
                props.Add(("Constraint", row.Constraint));
                props.Add(("ConstraintDate", WorkCalendar.Date(constraintDate)));
            }
            if (row.Wet) { props.Add(("Wet", "true")); }
            props.Add(("Duration", $"{(milestone ? 0 : row.Duration)}"));
            if (row.Rule != null) { props.Add(("Rule", row.Rule.ToJson().ToJsonString())); }
            if (row.Part != null) { props.Add(("Part", row.Part)); }
            if (row.Add.Count > 0) { props.Add(("Add", new JsonArray(row.Add.Select(x => (JsonNode)x).ToArray()).ToJsonString())); }
            if (row.Remove.Count > 0) { props.Add(("Remove", new JsonArray(row.Remove.Select(x => (JsonNode)x).ToArray()).ToJsonString())); }
            if (row.Complete is { } complete) { props.Add(("Complete", complete.ToString("0.##", CultureInfo.InvariantCulture))); }
            if (row.ActualStart is { } started) { props.Add(("ActualStart", WorkCalendar.Date(started))); }
            if (row.ActualFinish is { } finished) { props.Add(("ActualFinish", WorkCalendar.Date(finished))); }
            if (row.Marks.Count > 0)
            {
                props.Add(("Marks", new JsonObject(row.Marks.Select(kv =>
                    KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value.ToJson()))).ToJsonString()));
            }
            if (row.Baseline != null) { props.Add(("Baseline", row.Baseline.ToJson().ToJsonString())); }

            // What a removing task works on are its inputs; everything else it outputs.
            var ids = elements != null && elements.ByTask.TryGetValue(row.Id, out var byElement)
                ? byElement.Keys.ToList() : null;
            // These kinds take the task's elements as inputs; every other kind gives them as
            // outputs, and a task never has both.
            var removes = row.Kind is "DEMOLITION" or "REMOVAL" or "DISMANTLE" or "DISPOSAL";
            tasks.Add(new IfcTaskData(
                row.Id, row.Name, row.Notes, p.Wbs[row.Id],
                row.Parent != null && p.ById.ContainsKey(row.Parent) ? row.Parent : null,
                milestone, row.Kind, time, TaskSet, props,
                removes ? null : ids,
                removes ? ids : null));
        }

        var sequences = p.Links.Select(l => new IfcSequenceData(l.Id, l.From, l.To, SequenceType(l.Type), l.Lag)).ToList();
        yield return new IfcScheduleData(p.Schedule.Id, p.Name, At(p.Start, dayStart), At(finish, dayEnd),
            "PLANNED", calendar, tasks, sequences);

        if (p.Rows.Any(t => t.Baseline != null))
        {
            var baseline = new List<IfcTaskData>();
            foreach (var planned in p.Rows.Where(t => t.Baseline != null))
            {
                var b = planned.Baseline!;
                var isMilestone = b.Duration == 0 && !p.IsSummary(planned.Id);
                // A baseline task gets a parent only when the planned parent has a baseline too,
                // since otherwise no baseline task exists to point at.
                var parent = planned.Parent != null && p.ById.TryGetValue(planned.Parent, out var up) && up.Baseline != null
                    ? BaselineOf(planned.Parent) : null;
                baseline.Add(new IfcTaskData(
                    BaselineOf(planned.Id), planned.Name, null, p.Wbs[planned.Id], parent, isMilestone, planned.Kind,
                    new IfcTaskTimeData(b.Duration, At(b.Start, dayStart), At(b.Finish, isMilestone ? dayStart : dayEnd),
                        null, null, null, null, null, null, null, null, null, null),
                    TaskSet,
                    p.BaselineSaved is { } saved
                        ? new[] { ("BaselineOf", planned.Id), ("BaselineSaved", WorkCalendar.Date(saved)) }
                        : new[] { ("BaselineOf", planned.Id) },
                    null, null));
            }
            // Taken only when some task has a baseline, so Min and Max never see an empty sequence
            // here.
            var first = p.Rows.Where(t => t.Baseline != null).Min(t => t.Baseline!.Start);
            var last = p.Rows.Where(t => t.Baseline != null).Max(t => t.Baseline!.Finish);
            yield return new IfcScheduleData(Derived(p.Schedule.Id, "baseline"), p.Name + " (baseline)",
                At(first, dayStart), At(last, dayEnd), "BASELINE", null, baseline, Array.Empty<IfcSequenceData>());
        }
    }

    /// <summary>The parsed JSON of a stored value, or nothing where it does not parse.</summary>
    private static JsonNode? Parsed(string? text)
    {
        try { return text == null ? null : JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>Reads a file's schedules into the project, naming elements by the
    /// model's own ids where the model holds them.</summary>
    public IfcProcessImport Import(IEdit edit, IReadOnlyList<IfcScheduleData> schedules) =>
        Import(edit, schedules, id => edit.Model.Get(id) == null ? null : id);

    public IfcProcessImport Import(IEdit edit, IReadOnlyList<IfcScheduleData> schedules, Func<string, string?> idOf)
    {
        var baselines = schedules.Where(x => x.Predefined == "BASELINE").ToList();
        var main = schedules.Where(x => x.Predefined != "BASELINE").OrderByDescending(x => x.Tasks.Count).FirstOrDefault();
        if (main == null || main.Tasks.Count == 0) { return new IfcProcessImport(0, 0, 0, Array.Empty<string>()); }

        var notes = new List<string>();
        var count = schedules.Count - baselines.Count;
        // Only reached with two or more planned schedules, so the count is never zero inside the
        // message.
        if (count > 1) { notes.Add($"The file has {count} work schedules: the one of {(count == 0 ? 0 : main.Tasks.Count)} tasks came in."); }

        var by = new Dictionary<string, TaskBaseline>();   // the file's own baseline, task by task
        DateOnly? saved = null;
        var baselineSchedule = baselines.OrderByDescending(x => x.Tasks.Count).FirstOrDefault();
        if (baselineSchedule != null)
        {
            saved = baselineSchedule.Tasks.Select(t =>
                WorkCalendar.ParseDate(t.Properties.FirstOrDefault(pr => pr.Key == "BaselineSaved").Value))
                .FirstOrDefault(d => d.HasValue);

            // A baseline task pairs with the task it names; else with the task
            // of its identification, else with the task of its name.
            var current = main.Tasks.Where(t => t.Identification != null)
                .GroupBy(t => t.Identification!).ToDictionary(g => g.Key, g => g.First().Id);
            var currentByName = main.Tasks
                .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First().Id);
            foreach (var t in baselineSchedule.Tasks)
            {
                // A baseline task without both a start and a finish gives no baseline.
                if (t.Time?.ScheduleStart is not { } baseStart || t.Time.ScheduleFinish is not { } baseFinish) { continue; }
                var named = t.Properties.FirstOrDefault(x => x.Key == "BaselineOf").Value;
                // A BaselineOf id is taken only when the main schedule holds that task; duplicate
                // identifications or names pair with the first task that carries them.
                var to = named != null && main.Tasks.Any(x => x.Id == named) ? named :
                    t.Identification != null && current.TryGetValue(t.Identification, out var early) ? early :
                    currentByName.GetValueOrDefault(t.Name);
                if (to == null) { continue; }
                var start = DateOnly.FromDateTime(baseStart);
                var finish = DateOnly.FromDateTime(baseFinish);
                by[to] = new TaskBaseline(start, finish < start ? start : finish, (int)Math.Round(t.Time.DurationDays ?? 0));
            }
        }

        var cal = Calendar(main.Calendar);

        var tasks = new List<ImportedTask>();
        var missingMaterials = 0;
        // A task that contains others is a summary: its file dates and
        // completion are not taken as progress.
        var containers = main.Tasks.Where(t => t.Parent != null).Select(t => t.Parent!).ToHashSet();
        foreach (var t in main.Tasks)
        {
            string? Prop(string name) => t.Properties.FirstOrDefault(p => p.Key == name).Value;
            int duration;
            // The program's own Duration wins; then the file's stated duration; then working days
            // from start to the day after finish; then 0 for a milestone and 1 for anything else.
            if (Prop("Duration") is { } raw && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var exact)) { duration = exact; }
            else if (t.Time?.DurationDays is { } stated) { duration = (int)Math.Round(stated); }
            else { duration = t.Time?.ScheduleStart is { } s && t.Time.ScheduleFinish is { } f ? cal.WorkingDays(DateOnly.FromDateTime(s), DateOnly.FromDateTime(f).AddDays(1)) : (t.IsMilestone ? 0 : 1); }

            // Only listed constraints are taken; anything else is none.
            var constraint = Prop("Constraint") is { } c && Array.IndexOf(Plan.Constraints, c) >= 0 ? c : null;
            var due = WorkCalendar.ParseDate(Prop("ConstraintDate"));

            // The program's own files carry the task's status in its properties;
            // other files give it in the task's times.
            var mine = Prop("Duration") != null;
            var container = containers.Contains(t.Id);
            DateOnly? actualStart = mine ? WorkCalendar.ParseDate(Prop("ActualStart"))
                : !container && t.Time?.ActualStart is { } ao ? DateOnly.FromDateTime(ao) : null;
            DateOnly? actualFinish = mine ? WorkCalendar.ParseDate(Prop("ActualFinish"))
                : !container && t.Time?.ActualFinish is { } af ? DateOnly.FromDateTime(af) : null;
            double? complete = mine
                ? (double.TryParse(Prop("Complete"), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) ? percent : null)
                : (!container && actualFinish == null && t.Time?.Completion is { } frac && frac > 0 ? Math.Min(100, frac <= 1 ? frac * 100 : frac) : null);
            DateOnly? scheduledStart = t.Time?.ScheduleStart is { } cs ? DateOnly.FromDateTime(cs) : null;

            tasks.Add(new ImportedTask(
                t.Id, t.Id, t.Name, t.Parent,
                t.IsMilestone ? 0 : Math.Max(0, duration), t.IsMilestone,
                due != null ? constraint : null,
                due,
                scheduledStart,
                Prop("Wet") == "true", t.Predefined, t.Description,
                LinksOf(idOf, t, Prop, ref missingMaterials),
                actualStart,
                actualFinish,
                complete,
                TaskBaseline.Read(Parsed(Prop("Baseline"))) ?? by.GetValueOrDefault(t.Id)));
        }
        // The tasks in building order: every parent ahead of its children.
        var byKey = tasks.ToDictionary(t => t.Key);
        var placed = new HashSet<string>();
        var ordered = new List<ImportedTask>();
        var kids = tasks.Where(t => t.ParentKey != null && byKey.ContainsKey(t.ParentKey!))
            .GroupBy(t => t.ParentKey!).ToDictionary(g => g.Key, g => g.ToList());
        void Place(ImportedTask t)
        {
            // A task already placed is skipped, so a parent loop in a file cannot recurse without
            // end.
            if (!placed.Add(t.Key)) { return; }   // a cycle is refused at the edit; the guard is for files
            ordered.Add(t);
            foreach (var k in kids.GetValueOrDefault(t.Key) ?? new()) { Place(k); }
        }
        // Roots go first, and those whose parent is missing from the file count as roots.
        foreach (var t in tasks.Where(t => t.ParentKey == null || !byKey.ContainsKey(t.ParentKey))) { Place(t); }
        // This second pass places tasks reachable from no root, such as those in a parent cycle,
        // so none is lost.
        foreach (var t in tasks) { Place(t); }

        var links = main.Sequences.Select(q => new ImportedLink(
            q.Relating, q.Related, LinkType(q.Type), (int)Math.Round(q.LagDays), q.Id)).ToList();

        // The file's calendar id, where it is a GlobalId, kept so a round trip
        // keeps its calendar.
        var calendarProject = main.Calendar?.Id is { } cid && GlobalId.IsValid(cid) ? cid : null;
        // The latest status time any task tells is the schedule's data date.
        var statusTime = main.Tasks.Select(t => t.Time?.StatusTime).Where(x => x != null).Max();
        var imported = new ImportedSchedule(
            main.Name, DateOnly.FromDateTime(main.Start), cal, ordered, links,
            GlobalId.IsValid(main.Id) ? main.Id : null, calendarProject,
            main.Calendar?.Name,
            statusTime != null ? DateOnly.FromDateTime(statusTime.Value) : null, saved);

        var r = ScheduleImport.Apply(edit, imported);
        notes.AddRange(r.Notes);
        if (missingMaterials > 0) { notes.Add($"{missingMaterials} element(s) assigned to tasks in the file are not in the project: left out of their tasks."); }
        return new IfcProcessImport(1, r.Tasks, r.Links, notes);
    }

    /// <summary>A task's demand on the model, from its properties where the file
    /// carries them, else from its assigned inputs and outputs. Element ids are
    /// mapped through <paramref name="idOf"/>; those it cannot map are left out
    /// and counted.</summary>
    private static JsonObject? LinksOf(Func<string, string?> idOf, IfcTaskData t, Func<string, string?> prop, ref int missing)
    {
        JsonArray Ids(IEnumerable<string> ids) => new(ids.Select(h => (JsonNode)h).ToArray());
        // Any one of these properties marks the program's own demand, and then plain inputs and
        // outputs are ignored.
        if (prop("Rule") != null || prop("Part") != null || prop("Add") != null || prop("Remove") != null || prop("Marks") != null)
        {
            var rule = new JsonObject();
            if (Node(prop("Rule")) is JsonObject r)
            {
                // Classes and phases are not element ids and are not mapped; other id lists are
                // mapped where possible and kept as they came otherwise.
                foreach (var key in TaskRule.Keys.Where(k => k != "classes" && k != "phases"))
                {
                    if (r[key] is JsonArray) { r[key] = Ids(Names(r[key]).Select(id => idOf(id) ?? id).Distinct()); }
                }
                rule["rule"] = r;
            }
            // A material part is renumbered where the model holds it, else kept as it came.
            if (prop("Part") is { } part)
            {
                rule["part"] = part.StartsWith("material:", StringComparison.Ordinal) && idOf(part["material:".Length..]) is { } material
                    ? "material:" + material
                    : part;
            }
            foreach (var key in new[] { "Add", "Remove" })
            {
                var ids = Names(Node(prop(key)));
                var mapped = ids.Select(idOf).OfType<string>().Distinct().ToList();
                // Each Add or Remove id that maps to nothing counts as missing; repeats that map
                // to one id also count.
                missing += ids.Count - mapped.Count;
                if (mapped.Count > 0) { rule[key.ToLowerInvariant()] = Ids(mapped); }
            }
            if (Node(prop("Marks")) is JsonObject nm)
            {
                var marks = new JsonObject();
                // Marks on unmapped elements are dropped silently; where two ids map to one
                // element, the first mark stays.
                foreach (var (id, v) in nm) { var h = idOf(id); if (h != null && !marks.ContainsKey(h)) { marks[h] = v?.DeepClone(); } }
                if (marks.Count > 0) { rule["marks"] = marks; }
            }
            return rule;
        }

        // A file without the properties names its elements by plain reference.
        var elementIds = (t.Outputs ?? Array.Empty<string>()).Concat(t.Inputs ?? Array.Empty<string>()).Distinct().ToList();
        if (elementIds.Count == 0) { return null; }
        var found = elementIds.Select(idOf).OfType<string>().Distinct().ToList();
        missing += elementIds.Count - found.Count;
        return found.Count == 0 ? null : new JsonObject { ["add"] = Ids(found) };
    }

    /// <summary>The parsed JSON of a file's property value, where there is one —
    /// a value that does not parse leaves the task unlinked, as if the property
    /// had not been there at all.</summary>
    static JsonNode? Node(string? text)
    {
        try { return text != null ? JsonNode.Parse(text) : null; }
        catch (JsonException) { return null; }
    }

    static List<string> Names(JsonNode? n) => n is JsonArray a ? a.Select(x => (string?)x).OfType<string>().ToList() : new List<string>();

    /// <summary>The calendar where it was written: Zensaren_Calendar on the
    /// schedule's IfcWorkCalendar (CalendarSet) — weekend, working hours and
    /// holidays — else the calendar's own weekdays, hours and exceptions.</summary>
    static WorkCalendar Calendar(IfcCalendarData? c)
    {
        if (c == null) { return WorkCalendar.Default; }
        var days = c.Weekdays.Where(d => d is >= 1 and <= 7).Distinct().Order().ToList();
        // A calendar with no valid weekday falls back to Monday through Friday.
        if (days.Count == 0) { days = new() { 1, 2, 3, 4, 5 }; }
        var hours = (c.DayEnd - c.DayStart).TotalHours;
        // Hours outside above zero up to 24 fall back to 8.
        if (hours is <= 0 or > 24) { hours = 8; }
        var dayStart = c.DayStart.ToString("HH:mm", CultureInfo.InvariantCulture);
        string? Prop(string name) => c.Properties.FirstOrDefault(p => p.Key == name).Value;
        // The program's own calendar is rebuilt only when its Holidays value is present; else the
        // file's weekdays and exceptions are used.
        if (c.PropertySet == CalendarSet && Prop("Holidays") is { } holidays)
        {
            var calendar = WorkCalendar.Default.ToJson();
            calendar["days"] = new JsonArray(days.Select(d => (JsonNode)d).ToArray());
            calendar["dayStart"] = dayStart;
            calendar["hours"] = hours;
            calendar["holidays"] = holidays;
            if (Prop("Exceptions") is { } exceptions)
            {
                // Exceptions that do not parse leave the default exceptions in place.
                try { calendar["exceptions"] = JsonNode.Parse(exceptions); } catch (JsonException) { }
            }
            calendar["winter"] = new JsonObject
            {
                ["on"] = Prop("WinterBreak") == "true",
                ["from"] = Prop("WinterFrom") ?? "12-15",
                ["to"] = Prop("WinterTo") ?? "03-01",
            };
            return WorkCalendar.Read(calendar)!;
        }
        return WorkCalendar.FromExplicit(days, dayStart, hours,
            c.Exceptions.Select(x => new CalendarException(x.From, x.To, false, x.Kind)).ToList());
    }
}
