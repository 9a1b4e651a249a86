/*
 * Builds the steel members schedule from every steel ZensarenSteelMember, IfcBeam and IfcColumn
 * that has an axis and a solid body. MarkedRows measures each member, then groups members by hall,
 * by mark prefix and by identical profile, length and cuts. Each group becomes one numbered Row.
 * Grid turns those rows into a text table with hall subtotals and a grand total. The Parts source
 * gives each member its row's fields from a cache kept per model revision, and TemplateFields
 * regroups those per-member fields back into the same rows.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Steel;

/// <summary>
/// The steel members schedule: one row per hall and mark run, with profile, length, cuts, count,
/// kg/m, each and total weight and paint area.
/// </summary>
public sealed class SteelMembersSchedule : IScheduleSource
{
    /// <summary>
    /// The template groups members by steelRow, so each row index collapses back into one line. The
    /// "rows" aggregate counts the members, and Weight and Paint are summed over them, which is why
    /// Parts hands out per-member shares of those two values.
    /// </summary>
    public const string TemplateFields = """
                                         {
                                           "source": "steelMembers", "groupBy": ["steelRow"], "groupColumns": false, "count": false, "totals": "always",
                                           "sort": ["steelRow"],
                                           "columns": [
                                             { "field": "steelHall", "heading": "Halls", "aggregate": "first" },
                                             { "field": "steelMark", "heading": "Mark", "aggregate": "first" },
                                             { "field": "steelProfile", "heading": "Profile", "aggregate": "first" },
                                             { "field": "steelLength", "heading": "Length (mm)", "aggregate": "first", "decimals": 0 },
                                             { "field": "steelStartCut", "heading": "Start cut", "aggregate": "first" },
                                             { "field": "steelEndCut", "heading": "End cut", "aggregate": "first" },
                                             { "field": "steelRow", "heading": "Count", "aggregate": "rows" },
                                             { "field": "steelKgPerM", "heading": "kg/m", "aggregate": "first", "decimals": 1 },
                                             { "field": "steelEach", "heading": "Each (kg)", "aggregate": "first", "decimals": 1 },
                                             { "field": "steelWeight", "heading": "Weight (kg)", "aggregate": "sum", "decimals": 1 },
                                             { "field": "steelPaint", "heading": "Paint (m²)", "aggregate": "sum", "decimals": 2 }
                                           ]
                                         }
                                         """;

    /// <summary>
    /// Sets the order of prefix groups within a hall. Every prefix that Prefix can return is listed
    /// here, so Array.IndexOf never falls back to -1 for them.
    /// </summary>
    static readonly string[] Order = { "C", "R", "GP", "P", "SR", "EB", "B", "FB", "M", "BM" };
    public string Kind => "steelMembers";
    public string Label => "Steel members";

    /// <summary>A member's hall-row mark: the Halls behaviours' role prefixes, class fallbacks for member types.</summary>
    internal static string Prefix(IModelView m, Entity e, Entity? hall)
    {
        // The hall role counts only when the member lies in a hall and carries a hallRole string.
        // A role whose kind is not in the list becomes "M", and without a role the entity class
        // decides.
        if (hall is not null && e.Str("hallRole") is { } role)
            return (m, Halls.KindOfRole(Halls.SpecOf(hall), role)) switch
            {
                (_, "column") => "C",
                (_, "rafter") => "R",
                (_, "post") => "GP",
                (_, "purlin") => "P",
                (_, "rail") => "SR",
                (_, "eaves") => "EB",
                (_, "brace") => "B",
                (_, "fly") => "FB",
                _ => "M"
            };
        return e.Class switch { "IfcColumn" => "C", "IfcBeam" => "BM", _ => "M" };
    }

    /// <summary>“37.2°” or “—” for a cut end (the swing off square, cope noted) — the fixer's saw setting.
    /// The swing is the angle between the cut plane's normal and the member axis's outward direction.</summary>
    public static string Cut(CutPlane plane, Vec3 outward, SteelEnd end)
    {
        // Abs makes the result the same whichever way the normal points, and Clamp keeps rounding
        // past 1 from giving Acos a NaN. For example, a dot product of 0.8 gives 36.87°, shown as
        // "36.9°", while a square cut (dot 1) gives 0°. Anything under 0.05° prints as "—" rather
        // than "0.0°".
        double deg = Math.Acos(Math.Clamp(Math.Abs(Vec3.Dot(plane.Normal, outward)), 0, 1)) * 180 / Math.PI;
        string s = deg < 0.05 ? "—" : deg.ToString("0.0", CultureInfo.InvariantCulture) + "°";
        return end.Coped ? s + " cope" : s;
    }

    /// <summary>One material/cut/prefix run in one hall: the hall's name, its mark, the shared row.</summary>
    public sealed record Row(string Hall, string Mark, string Profile, double Length,
        string Start, string End, int Count, double KgPerM, double Each, double Paint);

    /// <summary>Rows: every member of a hall (or strays), grouped by hall, with their marks. Marks are numbered
    /// per prefix within a hall (GP1…, C1…): members alike in profile, length and cuts share one mark.</summary>
    public static List<Row> Rows(IModelView m, Func<string, ElementGeometry?> geometry) => Marked(m, geometry, true).Rows;

    /// <summary>The rows and, for the same model and pass, the mark each member shows.</summary>
    public static (List<Row> Rows, Dictionary<string, string> MarkOf) Marked(
        IModelView m, Func<string, ElementGeometry?> geometry, bool register)
    {
        var (rows, marks, _) = MarkedRows(m, geometry, register);
        return (rows, marks);
    }

    /// <summary>The rows, the member→mark dictionary, and the member→row index beside it.</summary>
    public static (List<Row> Rows, Dictionary<string, string> MarkOf, Dictionary<string, int> Index)
        MarkedRows(IModelView m, Func<string, ElementGeometry?> geometry, bool register)
    {
        // Each member's hall, prefix, profile, length, cuts and kg/m, plus its own weight and paint area.
        var members = new List<(string Hall, string Prefix, string Profile, double Length,
            string Start, string End, double KgPerM, double Weight, double Paint, string Id)>();
        foreach (var e in m.OfClass("ZensarenSteelMember").Concat(m.OfClass("IfcBeam")).Concat(m.OfClass("IfcColumn")))
        {
            // Non-steel members and members without an axis are left out, so they get no row, no
            // mark and no part.
            if (!MemberAxes.IsSteel(m, e) || MemberAxes.Of(m, e) is not { } axis) continue;
            var (start, end) = SteelEnd.Of(e);
            var body = SteelBody.Build(m, axis, start, end, null, "member");
            // A member whose body could not be built as a solid is skipped as well.
            if (body.Solid is null) continue;
            var hall = Halls.HallOfMember(m, e.Id);
            // The steel part’s volume, not the axis-profile product.
            var parts = geometry(e.Id)?.Parts ?? Array.Empty<GeometryPart>();
            // Only the parts keyed "body" are summed, and the first part is used when none has
            // that key. With no geometry the volume, and so the weight, is 0. The volume is scaled
            // by the section's RealRatio.
            var solids = parts.Where(p => p.Key == "body").ToList();
            double volume = (solids.Count > 0 ? (IEnumerable<GeometryPart>)solids : parts.Take(1)).Sum(p => Measure.Volume(p.Solid)) * axis.Section.RealRatio;
            var s = axis.Section;
            // Length is rounded to 3 decimals so runs match to the millimetre. kg/m is section
            // area times 7850 kg/m³: for example, 0.00285 m² gives 22.4 kg/m. Paint area is the
            // outline perimeter times length.
            members.Add((hall?.Name ?? "", Prefix(m, e, hall), s.Label,
                Math.Round(body.Length, 3), Cut(body.Start, -axis.U, start), Cut(body.End, axis.U, end),
                s.Area * 7850,
                volume * 7850,
                Polygon2.Perimeter(s.Outline()) * body.Length,
                e.Id));
        }
        var rows = new List<Row>();
        var marks = new Dictionary<string, string>();
        var index = new Dictionary<string, int>();
        // Members outside any hall carry an empty name and are sorted last, because false sorts
        // before true. Named halls follow ordinal name order.
        foreach (var hall in members.GroupBy(r => r.Hall).OrderBy(g => g.Key.Length == 0).ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            foreach (var mark in hall.GroupBy(r => r.Prefix).OrderBy(g => Array.IndexOf(Order, g.Key)))
            {
                // The counter restarts for each prefix in each hall, so two halls can each have a
                // C1.
                int n = 0;
                // Only members with exactly the same profile, rounded length and both cut strings
                // share a run. Runs are ordered heaviest kg/m first, with kg/m rounded to 6 places
                // so float noise cannot split ties. Then they sort by profile, longest first, and
                // by cut text.
                foreach (var run in mark.GroupBy(r => (r.Profile, r.Length, r.Start, r.End)).OrderByDescending(g => Math.Round(g.First().KgPerM, 6))
                    .ThenBy(g => g.Key.Profile, StringComparer.Ordinal).ThenByDescending(g => g.Key.Length)
                    .ThenBy(g => g.Key.Start, StringComparer.Ordinal).ThenBy(g => g.Key.End, StringComparer.Ordinal))
                {
                    // For example, the third run of the "GP" prefix becomes "GP3".
                    string hullMark = $"{mark.Key}{++n}";
                    // When every member of the run carries the same registered mark, the row shows that one.
                    foreach (var r in run) marks[r.Id] = hullMark;
                    string template = hullMark;
                    // The list pattern matches only when the run yields exactly one distinct mark
                    // and that mark is not null. Mixed marks, or any member without one, keep the
                    // numbered mark.
                    if (register && run.Select(r => m.Get(r.Id) is { } me ? Marks.MarkOf(m, me) : null).Distinct().ToList() is [{ } analysis])
                        template = analysis ?? template;
                    // rows.Count is read before the Add, so it is the index the new row will take.
                    foreach (var r in run) index[r.Id] = rows.Count;
                    // Each is the mean member weight, Paint is the run's total, and kg/m comes
                    // from the first member, since all share one profile.
                    rows.Add(new Row(hall.Key, template, run.Key.Profile, run.Key.Length, run.Key.Start, run.Key.End, run.Count(),
                        run.First().KgPerM, run.Average(r => r.Weight), run.Sum(r => r.Paint)));
                }
            }
        }
        return (rows, marks, index);
    }

    /// <summary>
    /// Holds one cache entry per model view for as long as that view is alive. The entry stores the
    /// revision it was built at, the rows, the member→row index and each member's weight and paint
    /// share.
    /// </summary>
    static readonly ConditionalWeakTable<IModelView, Tuple<long, List<Row>, Dictionary<string, int>,
        Dictionary<string, (double Each, double Area)>>> _marked = new();

    static Tuple<long, List<Row>, Dictionary<string, int>, Dictionary<string, (double Each, double Area)>> MarkedOf(
        IQueryContext q)
    {
        // A cached entry is reused only for the same model revision; any change rebuilds
        // everything.
        if (_marked.TryGetValue(q.Model, out var hit) && hit.Item1 == q.Model.Revision) return hit;
        var (rows, _, index) = MarkedRows(q.Model, q.Geometry, register: true);
        // Paint is split evenly over the row's members, for example 12.6 m² over 3 members gives
        // 4.2 each. Every run has at least one member, so Count is never zero.
        var values = index.ToDictionary(kv => kv.Key,
            kv => (rows[kv.Value].Each, rows[kv.Value].Paint / rows[kv.Value].Count));
        hit = Tuple.Create(q.Model.Revision, rows, index, values);
        _marked.AddOrUpdate(q.Model, hit);
        return hit;
    }
    internal static string FormatNumber(double v, string f) => v.ToString(f, CultureInfo.InvariantCulture);

    /// <summary>
    /// The part source behind the schedule: each steel member's steel* fields, read off the same cached rows.
    /// </summary>
    sealed class Parts : IPartSource
    {
        /// <summary>
        /// Must match the template's "source" so the template reads these fields.
        /// </summary>
        public string Source => "steelMembers";
        public string Label => "Steel members";

        public IReadOnlyList<(string Name, string Unit)> Fields => new[]
        {
            ("steelRow", "Row of the members list"), ("steelHall", "Hall"),
            ("steelMark", "Mark"), ("steelProfile", "Profile"),
            ("steelLength", "Length (mm)"), ("steelStartCut", "Start cut"),
            ("steelEndCut", "End cut"), ("steelKgPerM", "kg/m"),
            ("steelEach", "Each (kg, the row's)"), ("steelWeight", "Weight (kg)"),
            ("steelPaint", "Paint (m²)"),
        };

        public IEnumerable<ElementPart> PartsOf(IQueryContext q, Entity e)
        {
            // Only the three member classes can have a part; everything else returns empty early.
            if (e.Class is not ("ZensarenSteelMember" or "IfcBeam" or "IfcColumn")) return [];
            var (_, rows, index, values) = MarkedOf(q);
            // Members that MarkedRows skipped are not in the index and get no part.
            if (!index.TryGetValue(e.Id, out var ix)) return [];
            var row = rows[ix];
            // steelWeight is the row's Each for every member, so the template's sum over Count
            // members rebuilds the row weight. Length is converted from metres to millimetres.
            return [ElementPart.Of("0",
                ("steelRow", ix), ("steelHall", row.Hall), ("steelMark", row.Mark),
                ("steelProfile", row.Profile), ("steelLength", row.Length * 1000.0),
                ("steelStartCut", row.Start), ("steelEndCut", row.End),
                ("steelKgPerM", row.KgPerM), ("steelEach", row.Each),
                ("steelWeight", row.Each),
                ("steelPaint", values[e.Id].Item2))];
        }
    }

    /// <summary>Registers the schedule's part source and its shipped template — every steel
    /// member (ZensarenSteelMember/IfcBeam/IfcColumn).</summary>
    public static void RegisterTemplate(IModuleRegistry r)
    {
        // Both the part source and the shipped template must be registered for the template to
        // find its fields.
        r.Service<IPartSource>(new Parts());
        r.Service(ShippedScheduleTemplate.Of("steelMembers", "Steel members", null, TemplateFields));
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        // The grid recomputes rows through Rows instead of reading the per-revision cache.
        var rows = Rows(q.Model, q.Geometry);
        static string N(double v, string h) => v.ToString(h, CultureInfo.InvariantCulture);

        var body = new List<IReadOnlyList<string>>();
        // GroupBy keeps the order in which halls first appear, so halls keep the sorting from
        // MarkedRows, with strays last.
        foreach (var hallGroup in rows.GroupBy(r => r.Hall))
        {
            foreach (var r in hallGroup)
                body.Add(new[] { r.Hall, r.Mark, r.Profile, N(r.Length * 1000, "0"), r.Start, r.End,
                    r.Count.ToString(CultureInfo.InvariantCulture), N(r.KgPerM, "0.0"),
                    N(r.Each, "0.0"), N(r.Each * r.Count, "0.0"), N(r.Paint, "0.00") });
            // A subtotal line is added only when there is more than one distinct hall name, and
            // the stray group's empty name counts as one.
            if (rows.Select(r => r.Hall).Distinct().Count() > 1)
                body.Add(new[] { hallGroup.Key, "Total", "", "", "", "", hallGroup.Sum(r => r.Count).ToString(CultureInfo.InvariantCulture), "",
                    "", N(hallGroup.Sum(r => r.Each * r.Count), "0.0"), N(hallGroup.Sum(r => r.Paint), "0.00") });
        }
        // The grand total is always added; with no rows it reads 0, 0.0 and 0.00.
        body.Add(new[] { "Total", "", "", "", "", "", rows.Sum(r => r.Count).ToString(CultureInfo.InvariantCulture), "", "",
            N(rows.Sum(r => r.Each * r.Count), "0.0"), N(rows.Sum(r => r.Paint), "0.00") });

        return new ScheduleGrid(Label,
            new[] { "Halls", "Mark", "Profile", "Length (mm)", "Start cut", "End cut", "Count", "kg/m", "Each (kg)", "Weight (kg)", "Paint (m²)" },
            body, null);
    }
}
