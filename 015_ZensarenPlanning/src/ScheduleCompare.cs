using System.Globalization;
using Zensaren.Platform;
using Zensaren.Model;

namespace Zensaren.Planning;

/// <summary>The schedule delta between two versions.
/// It answers the question the viewer cannot: not which object changed, but how the
/// <i>programme</i> moved: the finish date, the working days between the two, every task
/// that slipped, shrank, gained actual progress, or came and went. Dates are what a planner
/// asked for, so these lines are dates, not <c>2026-01-07T00:00:00</c>; the project's working
/// days are counted on each side's own calendar and task shifts on the branch's, because a
/// slip of three calendar days reads as a weekend, not as three working days.</summary>
public sealed class ScheduleCompare : IVersionCompare
{
    private static string D(DateOnly d) => d.ToString("dd.MM.yyyy",
        global::System.Globalization.CultureInfo.InvariantCulture);
    public VersionDiffSection? Compare(global::Zensaren.Model.IModelView a, global::Zensaren.Model.IModelView b)
    {
        var @base = Plan.Read(a); var branch = Plan.Read(b);
        // Two empty plans have nothing to compare, so the section is dropped.
        if (@base.Rows.Count == 0 && branch.Rows.Count == 0) return null;
        var ba = PlanningModule.Solve(@base, levelled: true).Result;
        var bb = PlanningModule.Solve(branch, levelled: true).Result;
        var cal = branch.Calendar;
        DateOnly Finish(Plan p, CpmResult r) =>
            r.Times.Count == 0 ? p.Start : r.Times.Values.Max(t => t.Finish);
        var fa = Finish(@base, ba); var fb = Finish(branch, bb);

        var lines = new List<(string, string, string)>();
        // The finish line needs tasks on both sides, because an empty plan's finish is just its
        // start date.
        if (@base.Rows.Count > 0 && branch.Rows.Count > 0 && fa != fb)
            lines.Add(("Finish", D(fa), D(fb)));
        // Each side counts its working days on its own calendar, from the first working day on or
        // after its start.
        var wa = @base.Calendar.WorkingDays(@base.Calendar.NextWorking(@base.Start), ba.Finish);
        var wb = cal.WorkingDays(cal.NextWorking(branch.Start), bb.Finish);
        if (wa != wb) lines.Add(("Working days", $"{wa}", $"{wb}"));
        if (@base.DataDate != branch.DataDate)
            lines.Add(("Status date", @base.DataDate is { } d ? D(d) : null, branch.DataDate is { } d2 ? D(d2) : null));
        if (@base.Rows.Count != branch.Rows.Count)
            lines.Add(("Tasks", $"{@base.Rows.Count}", $"{branch.Rows.Count}"));

        var rows = new List<VersionDiffRow>();
        foreach (var t in branch.Rows)
        {
            // Every branch row is expected in the solved times; a row the solver left out throws
            // here.
            var tb = bb.Times[t.Id];
            if (!@base.ById.TryGetValue(t.Id, out var old))
            {
                rows.Add(new VersionDiffRow(t.Id, t.Name, "added", null, $"{D(tb.Start)} – {D(tb.Finish)}"));
                continue;
            }
            var ta = ba.Times[t.Id];
            var summary = branch.IsSummary(t.Id);
            // Summary durations come from the solved span; a milestone counts as zero days
            // whatever duration it stores.
            var dA = @base.IsSummary(t.Id) ? ta.Duration : (old.Milestone ? 0 : old.Duration);
            var dB = summary ? tb.Duration : (t.Milestone ? 0 : t.Duration);
            if (ta.Start != tb.Start)
                rows.Add(new VersionDiffRow(t.Id, t.Name, "moved", D(ta.Start), D(tb.Start),
                    cal.WorkingDays(ta.Start, tb.Start)));
            if (dA != dB)
                rows.Add(new VersionDiffRow(t.Id, t.Name, "duration", $"{dA} d", $"{dB} d", dB - dA));
            else if (ta.Finish != tb.Finish && ta.Start == tb.Start)
                rows.Add(new VersionDiffRow(t.Id, t.Name, "finish", D(ta.Finish), D(tb.Finish),
                    cal.WorkingDays(ta.Finish.AddDays(1), tb.Finish.AddDays(1))));
            var pa = @base.ProgressOf(t.Id).Complete; var pb = branch.ProgressOf(t.Id).Complete;
            // Differences of 0.05 points or less are ignored; summary tasks are skipped because
            // their progress rolls up from their children.
            if (Math.Abs(pa - pb) > 0.05 && !summary)
                rows.Add(new VersionDiffRow(t.Id, t.Name, "progress",
                    $"{Math.Round(pa, 1)} %", $"{Math.Round(pb, 1)} %", null));
        }
        foreach (var gone in @base.Rows.Where(t => !branch.ById.ContainsKey(t.Id)))
            rows.Add(new VersionDiffRow(null, gone.Name, "removed",
                $"{D(ba.Times[gone.Id].Start)} – {D(ba.Times[gone.Id].Finish)}", null));

        return lines.Count == 0 && rows.Count == 0 ? null
            : new VersionDiffSection("schedule", "Work schedule", lines, rows);
    }
}

/// <summary>The model as it would look after a planning edit: its own work schedules, tasks
/// and task sequences on top of a read-only model that cannot be written. Everything else
/// (the project, geometry and all other relations) is read through from the model.</summary>
public sealed class ScheduleDraft(
    IModelView model,
    IEnumerable<Entity> entities,
    IEnumerable<Relation> links) : IModelView
{
    /// <summary>
    /// Duplicate ids keep the last entity given, so a later edit of the same task wins.
    /// </summary>
    private readonly Dictionary<string, Entity> entities =
        entities.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.Last());
    private static readonly HashSet<string> Drafted = ["IfcWorkSchedule", "IfcTask"];
    /// <summary>Relations this version owns outright; they replace the model's sequences.</summary>
    private readonly Dictionary<string, Relation> relations =
        links.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.Last());
    private readonly List<Entity> order = [.. entities.GroupBy(e => e.Id).Select(g => g.Last())];

    /// <summary>
    /// A model schedule or task that the draft does not carry reads as absent, not as the model's
    /// version.
    /// </summary>
    public Entity? Get(string id)
        => entities.TryGetValue(id, out var e) ? e : model.Get(id) is { } m && !Drafted.Contains(m.Class) ? m : null;

    public Relation? GetRelation(string id)
        => relations.TryGetValue(id, out var r) ? r
            : model.GetRelation(id) is { Class: not "IfcRelSequence" } m ? m : null;

    public IEnumerable<Entity> Entities =>
        model.Entities.Where(e => !Drafted.Contains(e.Class)).Concat(order);
    /// <summary>Project dependencies are read-only to us: the draft's own sequences replace them.</summary>
    public IEnumerable<Relation> Relations =>
        model.Relations.Where(r => r.Class != "IfcRelSequence").Concat(relations.Values);
    public IEnumerable<Entity> OfClass(string @class)
        => Drafted.Contains(@class) ? order.Where(e => e.Class == @class) : model.OfClass(@class);

    public IEnumerable<Relation> RelationsOf(string id, string? relationClass = null)
    {
        // Sequence lookups answer only from the draft, so a model dependency never shows through,
        // even when the draft has none for this id.
        if (relationClass == "IfcRelSequence")
            return relations.Values.Where(r => r.Touches(id));
        var rest = model.RelationsOf(id, relationClass)
            .Where(r => r.Class != "IfcRelSequence");
        // With a named class the draft's own relations are left out, because the only class they
        // replace is IfcRelSequence, handled above.
        return relationClass is not null ? rest
            : rest.Concat(relations.Values.Where(r => r.Touches(id)));
    }

    /// <summary>
    /// Drafted entities sort after every model entity: their index in the draft's list is offset by
    /// int.MaxValue / 2, so a draft's third entity orders as int.MaxValue / 2 + 2. Ids with
    /// duplicates use the first list position, while Get returns the last entity given for that id.
    /// </summary>
    public int Order(string id) => entities.ContainsKey(id) ? int.MaxValue / 2 + order.FindIndex(e => e.Id == id) : model.Order(id);
    public long Revision => model.Revision;
}
