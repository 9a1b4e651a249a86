using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Documents;

namespace Zensaren.Architecture.Schedules;

/// <summary>
/// The authored schedule sheets: a schedule of joinery, a schedule of lintels, or a
/// provider's schedule, laid out as tables (and charts) on a sheet and offered as
/// document tables.
/// </summary>
public sealed partial class ScheduleEntity : ISheetContent, IDocumentTables
{
    public const string Class = "ZensarenSchedule";

    /// <inheritdoc />
    public bool Handles(Entity e) => e.Class == Class;

    /// <summary>
    /// The parts of a combined schedule, in the saved order (a single-kind schedule has
    /// none — it relies on <c>kind</c>).
    /// </summary>
    public static List<SchedulePart> Parts(Entity s) =>
        s.Attrs["parts"] is JsonArray parts
            ? parts.Select(SchedulePart.From).OfType<SchedulePart>().ToList()
            : [];

    /// <summary>The <b>Manual entries</b> values, as (id, mark) tuples.</summary>
    public static List<(string Id, string Mark)> ManualEntries(Entity s) =>
        s.Attrs["manual"] is JsonArray m
            ? m.OfType<JsonObject>().Where(o => (string?)o["id"] != null)
                .Select(o => ((string)o["id"]!, (string?)o["mark"] ?? "")).ToList()
            : [];

    /// <summary>Whether the <b>All joinery</b> source lists the unused kinds.</summary>
    public static bool ShowsUnused(Entity s) =>
        s.Attrs["unused"] is JsonValue v && v.TryGetValue(out bool showUnused) && showUnused;

    /// <summary>
    /// What the schedule will show — its kind's source, used kinds only unless the unused
    /// ones are shown too (lintels always list all), plus the manual entries.
    /// </summary>
    public static ScheduleData Data(IQueryContext q, Entity s)
    {
        string kind = s.Str("kind") ?? "all";
        var data = Schedules.Of(q, kind);
        // Lintel schedules always list every entry; other kinds drop entries whose total is zero
        // unless the schedule shows unused kinds.
        var entries = kind == "lintel" || ShowsUnused(s)
            ? data.Entries : data.Entries.Where(e => e.Total > 0).ToList();
        var typed = ScheduleTable.Of(s).Cells;
        // Manual entries are appended after the source's entries, each keyed "manual:" plus its
        // id, so its typed name is looked up in the table cells under that same key.
        entries = [.. entries, .. ManualEntries(s).Select(m =>
            new ScheduleEntry("manual:" + m.Id, "manual", null, m.Mark,
                typed.GetValueOrDefault("manual:" + m.Id)?.GetValueOrDefault("name") ?? "",
                0, 0, new Dictionary<string, int>(), 0, new List<Occurrence>(), null, null))];
        return data with { Entries = entries };
    }

    /// <summary>The source's grid with the schedule's settings applied on top.</summary>
    public static EditableGrid SourceGrid(IQueryContext q, Entity s, IScheduleSource source) =>
        ScheduleGrids.Apply(source.Grid(q, s), s);

    /// <summary>
    /// A source's grid for drawing charts against: the header and rows, with scheduled
    /// providers scoped to the schedule the chart will be drawn by; an authored schedule's
    /// grid stands for itself.
    /// </summary>
    public static (IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows)
        ChartGrid(IQueryContext q, Entity s)
    {
        var source = Source(q.Services, s.Str("kind"));
        if (source != null)
        {
            var scheduled = SourceGrid(q, s, source).ToGrid();
            return (scheduled.Columns, scheduled.Rows);
        }
        var tables = Grid(s, Data(q, s)).Select(r => (IReadOnlyList<string>)r.ToList()).ToList();
        // Row 0 of the grid is taken as the column header and the remaining rows as data, so the
        // grid is expected to hold at least a header row.
        return (tables[0], tables.Skip(1).ToList());
    }

    /// <summary>The schedule's charts, each as a titled band laid out to the page width.</summary>
    static List<(string Title, List<ScheduleBand> Bands)> Charts(
        IQueryContext q, Entity s, double maxWidth)
    {
        var charts = ScheduleChart.Of(s);
        if (charts.Count == 0) return [];
        var (columns, rows) = ChartGrid(q, s);
        return charts.Select(chart => (chart.Title, new List<ScheduleBand>
            { ScheduleLayout.Chart(chart, columns, rows, maxWidth) })).ToList();
    }

    /// <summary>
    /// Everything the schedule will show, as tables (title and data) — each part's data a
    /// part's titled table ("Wood casement doors"), or the source's data under its own
    /// title. A part showing nothing is left out of the sheet.
    /// </summary>
    public static List<(string Title, ScheduleData Data)> Tables(Entity s, ScheduleData data)
    {
        var parts = Parts(s);
        return parts.Count == 0
            ? new List<(string, ScheduleData)>(1) { (s.Name, data) }
            : parts.Select(p => (p.Title, PartData(data, p)))
                .Where(t => t.Item2.Entries.Count > 0).ToList();
    }

    /// <summary>
    /// What one part of a combined schedule lists: each entry's occurrences that the part takes
    /// (its kind, levels, outside or inside and types, with the ids it includes or excludes by
    /// hand), recounted per level; entries left with none are dropped.
    /// </summary>
    public static ScheduleData PartData(ScheduleData data, SchedulePart p)
    {
        bool Takes(ScheduleEntry e, Occurrence o) =>
            p.Exclude?.Contains(o.Id) != true
            && (p.Include?.Contains(o.Id) == true
                || (p.Kind is null || e.Kind == p.Kind)
                && (p.Levels is null || p.Levels.Contains(o.Level))
                && (p.External is null || o.External == p.External)
                && (p.Types is null || p.Types.Contains(e.TypeKey)));
        var entries = new List<ScheduleEntry>();
        foreach (var e in data.Entries)
        {
            var kept = e.Occurrences.Where(o => Takes(e, o)).ToList();
            if (kept.Count == 0) continue;
            var counts = kept.GroupBy(o => o.Level).ToDictionary(g => g.Key, g => g.Count());
            entries.Add(e with { Occurrences = kept, Counts = counts, Total = kept.Count });
        }
        return data with { Entries = entries };
    }

    public static (Dictionary<string, List<string>> Listing, List<string> Review,
        List<(string Table, string Mark, int Count)> Clashes) Check(Entity s, ScheduleData data)
    {
        var parts = Parts(s);
        // Ids marked as reviewed are left out of both the duplicate and the review lists.
        var reviewed = s.Attrs["reviewed"] is JsonArray r
            ? r.Select(x => (string?)x).OfType<string>().ToHashSet() : [];
        var duplicates = new Dictionary<string, List<string>>();
        var review = new List<string>();
        // Duplicates and unlisted occurrences are only worked out for combined schedules; a
        // single-kind schedule returns both lists empty.
        if (parts.Count > 0)
        {
            var listing = new Dictionary<string, List<string>>();
            foreach (var p in parts)
                foreach (var occ in PartData(data, p).Entries.SelectMany(e => e.Occurrences))
                    (listing.TryGetValue(occ.Id, out var v) ? v : listing[occ.Id] = []).Add(p.Id);
            foreach (var (id, on) in listing)
                if (on.Count > 1 && !reviewed.Contains(id)) duplicates[id] = on;
            // Occurrences that no part lists are reported for review; an id recurring in several
            // entries is reported once per occurrence.
            review = data.Entries.SelectMany(e => e.Occurrences).Select(o => o.Id)
                .Where(id => !listing.ContainsKey(id) && !reviewed.Contains(id)).ToList();
        }
        // Marks clash when two or more entries of one table share a mark; empty marks and "—"
        // never count.
        var clashes = Tables(s, data).SelectMany(t => t.Data.Entries
            .Where(e => e.Mark is { Length: > 0 } m && m != "—")
            .GroupBy(e => e.Mark).Where(g => g.Count() > 1)
            .Select(g => (t.Title, g.Key, g.Count()))).ToList();
        return (duplicates, review, clashes);
    }

    /// <summary>
    /// A schedule with no saved scale is drawn at 50.
    /// </summary>
    private static double Scale(Entity s) => s.NumOrNull("scale") ?? 50;

    /// <summary>
    /// The rows the settings form offers: the kind's own rows (lintels have no joinery
    /// rows), the parameter rows of the shown joinery, then the custom rows.
    /// </summary>
    static List<(string Id, string Label)> Available(Entity s, ScheduleData data)
    {
        var table = ScheduleTable.Of(s);
        bool own = s.Str("kind") == "lintel";
        string[] picks = own ? ScheduleLayout.LintelRows : ScheduleLayout.JoineryRows;
        // Lintel schedules offer no parameter rows, only their own rows and the custom rows.
        var sets = own ? [] : ScheduleLayout.ParamRows(data);
        return
        [
            .. picks.Select(id => (id, RowLabels.GetValueOrDefault(id, id))),
            .. sets.Select(id => (id, id["param:".Length..])),
            .. table.CustomRows.Select(c => ("custom:" + c.Id, c.Label)),
        ];
    }

    /// <summary>The drawings the schedule shows, by keyword ("interior" unless saved otherwise).</summary>
    static IReadOnlyList<string> Drawings(Entity s) =>
        s.Attrs["drawings"] is JsonArray d ? d.Select(x => (string?)x).OfType<string>().ToList() : ["interior"];

    /// <summary>Whether the saved settings include the build-ups drawing (opt-in).</summary>
    public static bool DrawsBuildUps(Entity s) =>
        s.Attrs["drawings"] is JsonArray d && d.Any(x => (string?)x == "buildup");

    /// <summary>
    /// The schedule source a schedule's <b>kind</b> names; none for the built-in kinds.
    /// </summary>
    static IScheduleSource? Source(IServices services, string? kind) =>
        kind is null || Kinds.Contains(kind)
            ? null : services.All<IScheduleSource>().FirstOrDefault(x => x.Kind == kind);

    /// <summary>The source's table title — a field keeps the note's title (a project has many).</summary>
    public static string TitleOf(IScheduleSource source, Entity s) =>
        source is FieldSchedule ? s.Name?.Trim() is { Length: > 0 } n ? n : "Field schedule" : source.Label;

    public IReadOnlyList<(double Width, double Height, List<Pen> Pens)> Pages(
        IQueryContext q, Entity e, double maxWidth, double? maxHeight)
    {
        // A kind that names a provider's schedule is laid out from the provider's grid, and the
        // joinery layout below is skipped.
        if (Source(q.Services, e.Str("kind")) is { } source)
        {
            // Build-ups are added only for type-assembly sources, and only once the drawings
            // setting includes "buildup".
            var buildUps = source is TypeAssemblies && DrawsBuildUps(e)
                ? TypeBuildUps.Bands(q.Model, Scale(e), maxWidth) : new List<ScheduleBand>();
            // The build-ups band is left out when there are none, so no empty titled band is
            // added.
            List<(string, List<ScheduleBand>)> extra = buildUps.Count > 0 ? [("Build-ups", buildUps)] : [];
            return ScheduleLayout.Pages(
                [(TitleOf(source, e), ScheduleLayout.Table(SourceGrid(q, e, source).ToGrid(), maxWidth)),
                 .. extra,
                 .. Charts(q, e, maxWidth)],
                maxHeight);
        }
        var data = Data(q, e);
        var table = ScheduleTable.Of(e);
        var drawings = Drawings(e);
        var (convention, hardware) = Joinery.SymbolSettings(q.Model);
        // Each table is laid out with the same drawings list, and the charts follow after all
        // tables.
        return ScheduleLayout.Pages([.. Tables(e, data).Select(t =>
            (t.Title, ScheduleLayout.Bands(t.Data, table, Scale(e), maxWidth,
                _ => drawings, convention, hardware, ScheduleLayout.HandNote(t.Data, drawings)))),
                                    .. Charts(q, e, maxWidth)], maxHeight);
    }

    public IEnumerable<DocTableChoice> Choices(IQueryContext q)
    {
        // Saved schedules are offered first, then the built-in kinds, then the kinds of each
        // provider, using the "schedule:" and "kind:" prefixes that Table parses.
        return
        [
            .. q.Model.OfClass(ScheduleEntity.Class)
                .Select(s => new DocTableChoice("schedule:" + s.Id, s.Name)),
            .. KindLabels.Select(k => new DocTableChoice("kind:" + k.Value, k.Label)),
            .. q.Services.All<IScheduleSource>().Select(x => new DocTableChoice("kind:" + x.Kind, x.Label)),
        ];
    }

    public ScheduleGrid? Table(IQueryContext q, string source)
    {
        if (source.StartsWith("schedule:", StringComparison.Ordinal))
        {
            // An id that points to an entity of another class yields no table.
            if (q.Model.Get(source["schedule:".Length..]) is not { } s
                || s.Class != ScheduleEntity.Class) return null;
            return DocumentGrid(q, s);
        }
        if (!source.StartsWith("kind:", StringComparison.Ordinal)) return null;
        string kind = source["kind:".Length..];
        // A built-in kind is drawn through a temporary schedule entity that holds only that kind,
        // so it gets the default settings.
        if (KindLabels.FirstOrDefault(k => k.Value == kind).Label is { } label)
            return DocumentGrid(q, new Entity("document:" + kind, Class, label,
                new JsonObject { ["kind"] = kind }));
        // Any other kind goes to the provider whose kind matches; an unknown kind yields null.
        return Source(q.Services, kind)?.Grid(q);
    }
}
