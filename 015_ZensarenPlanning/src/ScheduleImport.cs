using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Planning;

/// <summary>What a save did, to say to the person who pressed it.</summary>
public sealed record ImportResult(
    int Tasks,
    int Links,
    int Dropped,
    IReadOnlyList<string> Notes)
{
    public JsonObject ToJson() => new()
    {
        ["tasks"] = Tasks,
        ["links"] = Links,
        ["dropped"] = Dropped,
        ["notes"] = new JsonArray(Notes.Select(n => (JsonNode?)n).ToArray()),
    };
}

/// <summary>
/// Put a read-in schedule into a model: the one the front end keeps. Everything written
/// here is asked of the model that is there, so the deal still holds. It sits in Zensaren.Planning because it is the one place both the edit and the checking live.
/// </summary>
public static class ScheduleImport
{
    /// <summary>
    /// Replace the schedule object's tasks and links with what was read. The previous ones are
    /// removed first, so a save is exact rather than a merge. The same import twice gives the
    /// same model twice.
    /// </summary>
    public static ImportResult Apply(IEdit edit, ImportedSchedule s)
    {
        var notes = new List<string>();
        var (sch, cal) = PlanningModule.EnsureSchedule(edit, s.ScheduleId, s.CalendarId);
        // Clear first, schedule by schedule: this save's tasks go, anyone else's stay.
        foreach (var t in edit.Model.OfClass("IfcTask")
            .Where(t => t.Str("schedule") is null || t.Str("schedule") == sch.Id).ToList())
            edit.Remove(t.Id);

        var attrs = sch.CloneAttrs();
        attrs["start"] = WorkCalendar.Date(s.Start);
        if (s.DataDate is { } dd) attrs["dataDate"] = WorkCalendar.Date(dd);
        else attrs.Remove("dataDate");
        // The plan that baselines were read against, so the work check says which this
        // schedule's are judged against. Only when it had one: other software has no such
        // date, and an invented one would say more than it knows.
        if (s.Tasks.Any(t => t.Baseline is not null))
            attrs["baselineSaved"] = WorkCalendar.Date(s.BaselineSaved ?? Plan.Today());
        else attrs.Remove("baselineSaved");
        // An empty name from the file keeps the schedule's current name.
        edit.Replace(sch.With(s.Name.Length > 0 ? s.Name : sch.Name, attrs));
        // The calendar read with the schedule replaces whatever was there before, so a save
        // is exact here too. Its name is kept when the file gave none.
        var ch = edit.Model.Get(cal.Id);
        edit.Replace(ch.With(
            string.IsNullOrEmpty(s.CalendarName) ? ch.Name : s.CalendarName,
            s.Calendar.ToJson()));

        // Ids are kept from the file where they can be, so a rewrite keeps a task's identity:
        // anything bookmarked, and anything upstairs that points at it, still does.
        var id = new Dictionary<string, string>();
        foreach (var t in s.Tasks)
        {
            // The id this task had at its source, so that pointing at it from outside stays
            // possible after the rewrite. Taken only when it is free; minted otherwise.
            var fresh = t.Id is { } src && GlobalId.IsValid(src) && edit.Model.Get(src) is null
                && edit.Model.GetRelation(src) is null && !id.ContainsValue(src) ? src : edit.NewId();
            id[t.Key] = fresh;
        }

        var order = new Dictionary<string, int>();   // next order, per parent ("" for the top level)
        foreach (var t in s.Tasks)
        {
            string? parent = t.ParentKey is { } pk && id.TryGetValue(pk, out var p) ? p : null;
            // Order counts from 1 within each parent, in file order. A task whose parent key is
            // unknown counts among the top level, so two top tasks and one such orphan are
            // numbered 1, 2, 3.
            order[parent ?? ""] = order.GetValueOrDefault(parent ?? "") + 1;
            var d = new JsonObject { ["schedule"] = sch.Id, ["order"] = order[parent ?? ""],
                ["duration"] = t.Milestone ? 0 : Math.Max(0, t.Duration) };
            if (parent is not null) d["parent"] = parent;
            if (t.Milestone) d["milestone"] = true;
            // A constraint is '<code> <date>'. One without a date is not one, so it is
            // read as none rather than half of one.
            if (t.Constraint is not null && t.ConstraintDate is { } cd)
            {
                d["constraint"] = t.Constraint;
                d["constraintDate"] = WorkCalendar.Date(cd);
            }

            if (t.Wet) d["wet"] = true;
            if (!string.IsNullOrWhiteSpace(t.Notes)) d["notes"] = t.Notes;
            if (t.Links is { } links) TaskLinkData.Write(d, links);   // recognised on the way in, or not kept
            // What happened, only as it was recorded: an open end is still open rather than
            // read as 0 or today, and a finish before the recorded start is not kept.
            if (t.ActualStart is { } ast) d["actualStart"] = WorkCalendar.Date(ast);
            // A finish earlier than the recorded start is dropped while the start is kept; with no
            // start, any finish is taken.
            if (t.ActualFinish is { } af && (t.ActualStart is not { } s0 || af >= s0))
                d["actualFinish"] = WorkCalendar.Date(af);
            if (t.Complete is { } compv && double.IsFinite(compv))
                d["complete"] = Math.Round(Math.Clamp(compv, 0, 100), 2);
            if (t.Baseline is { } bl) d["baseline"] = bl.ToJson();
            // The role a summary plays, when the file said one. It is written back only as
            // it was read and recognised, never asserted afresh: an unknown role stays unknown.
            string? kind = t.Kind is { } k0 && Plan.Kinds.Contains(k0) ? k0 : null;

            edit.Add(new Entity(id[t.Key], "IfcTask",
                t.Name.Length > 0 ? t.Name : "Task", d, kind));
        }

        int linked = 0, cut = 0;
        // This read happens before any link is added, so the summary check below sees only the
        // hierarchy.
        var plan = Plan.Read(edit.Model);   // the tasks as written, for the checks below
        var added = new List<PlanLink>();
        foreach (var lk in s.Links)
        {
            // A link is cut when either end names a key the file does not have, or when both ends
            // are the same task.
            if (!id.TryGetValue(lk.FromKey, out var from) || !id.TryGetValue(lk.ToKey, out var to) || from == to)
            { cut++; continue; }
            // A link may not run within one summary. An import that let one through would
            // leave the model holding a link the page cannot draw.
            if (plan.Ancestors(to).Contains(from) || plan.Ancestors(from).Contains(to))
            { cut++; continue; }
            // An unrecognised link type is read as finish-to-start rather than dropped.
            var type = Plan.LinkTypes.Contains(lk.Type) ? lk.Type : "FS";
            // The link's own id where it had one and it is free, so anything that pointed at
            // it before still can; minted otherwise.
            string newId = lk.Id is { } src && GlobalId.IsValid(src) && edit.Model.Get(src) is null
                && edit.Model.GetRelation(src) is null ? src : edit.NewId();
            var link = new PlanLink(newId, from, to, type, lk.Lag);
            added.Add(link);
        }

        // The links as given may still make a loop, and a save that leaves one is asking
        // the model to refuse it afterwards. So a link that would close a loop is cut here,
        // by the same test CanAdd uses, and a run of links is never tried as a whole.
        if (!Cpm.HasLoop(WithLinks(plan, added)))
        { foreach (var l in added) { Add(edit, l); linked++; } }
        else
        {
            var kept = new List<PlanLink>();
            foreach (var l in added)
            {
                // Each link is tested against only the links already kept, so the first link in
                // file order that closes a loop is the one cut, and the rest still get their
                // chance.
                if (Cpm.HasLoop(WithLinks(plan, kept), l)) { cut++; continue; }
                kept.Add(l);
                Add(edit, l); linked++;
            }
        }

        if (cut > 0) notes.Add($"{cut} link(s) left out: they named a task the file does not have, or made a loop.");
        // A start the file gave is held as 'start no earlier than', checked against the
        // tasks as written: only on a task that is no summary and that no link drives.
        plan = Plan.Read(edit.Model);
        var leaves = new HashSet<string>();
        // Every leaf under a driven task is treated as driven, so a link into a summary also keeps
        // its leaves from being pinned.
        foreach (var lk in plan.Links)
            foreach (var l in plan.LeavesOf(lk.To)) leaves.Add(l);
        foreach (var t in s.Tasks)
        {
            // A task that already carries its own constraint keeps it; the file's start does not
            // replace it.
            if (t.Start is null || t.Constraint is not null
                || !id.TryGetValue(t.Key, out var tid)) continue;
            var w = t.Start!.Value;
            // A start that coincides with the schedule start carries no information,
            // and pinning it would hold every task at the beginning.
            if (!plan.IsSummary(tid) && !leaves.Contains(tid) && w > s.Start)
            {
                // A start falling on a non-working day that moves to no later than the
                // schedule's first working day says nothing a constraint would add.
                if (!plan.Calendar.Working(w, t.Wet)
                    && plan.Calendar.NextWorking(w, t.Wet) <= plan.Calendar.NextWorking(s.Start, false)) continue;
                var ent = edit.Model.Get(id[t.Key]);
                var a = ent.CloneAttrs();
                a["constraint"] = "snet";
                a["constraintDate"] = WorkCalendar.Date(w);
                // Passing null as the name leaves the task's name as it was written above.
                edit.Replace(ent.With(null, a));
            }
        }

        // Tasks reports every task read, while linked and cut between them count every link read.
        return new ImportResult(s.Tasks.Count, linked, cut, notes);
    }

    private static void Add(IEdit edit, PlanLink l) => edit.AddRelation(new Relation(
        l.Id, "IfcRelSequence", l.From, new[] { l.To },
        new JsonObject { ["type"] = l.Type, ["lag"] = l.Lag }));

    private static Plan WithLinks(Plan p, IReadOnlyList<PlanLink> links) => p.WithLinks(links);
}
