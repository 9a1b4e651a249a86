using System.Globalization;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Schedules;

/// <summary>
/// Door, window and lintel takeoffs. The rows come back as plain data so any
/// caller can page, sort, export or inspect them.
/// </summary>
public static class Schedules
{
    public const string NoLevel = "—";

    // Marks are alphanumeric ("W3A", "PS1"), so order them by family then
    // sequence rather than byte order -- "PS10" after "PS2", not before it.
    private static int CompareMarks(string a, string b) =>
        string.Compare(a, b, CultureInfo.InvariantCulture, CompareOptions.NumericOrdering);

    /// <summary>
    /// The mark of one placed occurrence: the row's mark (or its name when it has
    /// none) together with the occurrence's number, which makes it unique.
    /// </summary>
    public static string OccurrenceMark(ScheduleEntry e, Occurrence o) =>
        string.IsNullOrEmpty(e.Mark) || e.Mark == NoLevel ? $"{e.Name}-{o.Number}" : $"{e.Mark}.{o.Number}";

    private static (List<string> Levels, Func<string, string> LevelOf) LevelsOf(IModelView m)
    {
        // Levels are ordered by elevation. Distinct keeps the lowest storey's position when two
        // storeys share a name.
        var levels = Spatial.Storeys(m).OrderBy(s => s.Num("elevation")).ToList().Select(s => s.Name).Distinct().ToList();
        return (levels, id => Spatial.StoreyOf(m, id)?.Name ?? NoLevel);
    }

    /// <summary>
    /// One row per window or door type, with separate rows for its mirrored
    /// occurrences and for occurrences sized apart from the type. Kind is
    /// "window", "door" or "all".
    /// </summary>
    public static ScheduleData Joinery(IModelView m, string kind)
    {
        var (levels, levelOf) = LevelsOf(m);
        var entries = new List<ScheduleEntry>();

        foreach (var (typeClass, k) in new[] { ("IfcWindowType", "window"), ("IfcDoorType", "door") })
        {
            if (kind != "all" && kind != k)
                continue;

            foreach (var type in m.OfClass(typeClass))
            {
                var spec = JoinerySpec.From(type.Attrs["spec"]);
                var occurrences = m.RelatedOf(type.Id, "IfcRelDefinesByType")
                    .Where(e => e.Class is "IfcDoor" or "IfcWindow").ToList();
                // A mark on the spec wins. Otherwise the platform's type mark is used, or empty
                // when there is neither.
                var mk = !string.IsNullOrEmpty(spec?.Mark) ? spec!.Mark : Platform.MarkRules.TypeMark(m, type) ?? spec?.Mark ?? "";

                var mirrored = occurrences.Where(Architecture.Joinery.IsMirrored).ToList();
                var hand = occurrences.Except(mirrored).ToList();

                // An occurrence sized apart from its type -- seated in a curtain-wall
                // cell or carrying its own size -- goes to a row of its own per size.
                var seats = spec == null ? new List<(Entity Occurrence, JoinerySpec? S)>()
                    : occurrences.Select(e => ((Entity Occurrence, JoinerySpec? S))(e,
                        CurtainCells.SeatOf(m, e)?.Spec ?? (Openings.HasOwnSize(e) ? Openings.Sized(spec, e) : null)))
                        .Where(x => x.S != null
                                    && (Math.Abs(x.S!.Width - spec.Width) > 0.0005
                                        || Math.Abs(x.S.Height - spec.Height) > 0.0005))
                        .ToList();

                // Sizes are grouped by whole mm, so sizes within half a millimetre share a row.
                // The key also names the row, e.g. "900×2100".
                var sizes = seats.GroupBy(x => (Math.Round(x.S!.Width * 1000), Math.Round(x.S!.Height * 1000))).ToList();
                // Sized occurrences come out of the hand and mirrored lists, so each placed
                // opening is counted in one row only.
                hand = hand.Except(seats.Select(x => x.Occurrence)).ToList();
                mirrored = mirrored.Except(seats.Select(x => x.Occurrence)).ToList();

                // The standard's own count. Hidden once every placed opening has a
                // row elsewhere, but kept when nothing is placed at all -- a type that
                // can still be placed should still say how many it has.
                if (hand.Count > 0 || (mirrored.Count == 0 && sizes.Count == 0))
                    entries.Add(ScheduleEntries(type.Id, spec, mk, type.Name, hand, k, type, levels, levelOf, m));
                if (mirrored.Count > 0)
                    entries.Add(ScheduleEntries(type.Id + "#mirrored", spec == null ? null : Architecture.Joinery.Mirrored(spec),
                        mk.Length > 0 ? mk + MirroredMark : mk, type.Name + " (mirrored)", mirrored, k, type, levels, levelOf, m));

                foreach (var size in sizes)
                {
                    var size0 = size.First().S!;
                    var dims = $"{size.Key.Item1:0}×{size.Key.Item2:0}";
                    // Within one size, mirrored and unmirrored occurrences still get separate
                    // rows. The first occurrence's spec stands for the whole group.
                    foreach (var by in size.GroupBy(x => Architecture.Joinery.IsMirrored(x.Occurrence)))
                        entries.Add(by.Key
                            ? ScheduleEntries(type.Id + "#size:" + dims + "#mirrored", Architecture.Joinery.Mirrored(size0),
                                mk.Length > 0 ? mk + MirroredMark : mk, type.Name + " " + dims + " (mirrored)",
                                by.Select(x => x.Occurrence).ToList(), k, type, levels, levelOf, m)
                            : ScheduleEntries(type.Id + "#size:" + dims, size0,
                                mk, type.Name + " " + dims,
                                by.Select(x => x.Occurrence).ToList(), k, type, levels, levelOf, m));
                }
            }
        }

        // Windows come before doors, then marks in numeric order, then width, so rows sharing a
        // mark stay ordered.
        entries = entries.OrderBy(e => e.Kind == "door" ? 1 : 0).ThenBy(e => e.Mark, Comparer<string>.Create(CompareMarks))
            .ThenBy(e => e.Width).ToList();
        // NoLevel is appended last, and only when some row counts an occurrence that has no
        // storey.
        if (entries.Any(e => e.Counts.ContainsKey(NoLevel))) levels.Add(NoLevel);
        return new ScheduleData(entries, levels);
    }

    /// <summary>Suffix on the mark of a mirrored row.</summary>
    public const string MirroredMark = "-M";

    /// <summary>
    /// The lintel takeoff: one row per distinct lintel over the walls' openings,
    /// marked with its beam type's mark or B1, B2, ...; each spanned opening is
    /// also mapped to its lintel's mark.
    /// </summary>
    public static ScheduleData Lintels(IQueryContext q, ScheduleData? joinery = null)
    {
        IModelView m = q.Model;
        var (levels, levelOf) = LevelsOf(m);
        joinery ??= Joinery(m, "all");
        // ToDictionary throws on a duplicate id, so each occurrence must sit in exactly one
        // joinery row. The size rows remove their occurrences from the hand and mirrored lists for
        // this reason.
        var typeMarkOf = joinery.Entries.SelectMany(e => e.Occurrences.Select(o => (o.Id, e.Mark)))
            .ToDictionary(x => x.Id, x => x.Mark);

        // One record per lintel part of a wall's geometry, keyed by what its row
        // shows, with the level, the wall and the openings it spans.
        var entries = new List<(string Group, LintelInfo Lintel, string Level, string Host, List<string> Filler)>();

        foreach (var wall in m.OfClass("IfcWall"))
        {
            var geom = q.Geometry(wall.Id);
            if (geom == null)
                continue;
            var dir = (Walls.End(wall) - Walls.Start(wall)).Normalized();
            var across = dir.Perp;
            var rule = Walls.LintelRuleOf(m, wall);

            foreach (var part in geom.Parts.Where(p => p.Key?.StartsWith("lintel:", StringComparison.Ordinal) ?? false))
            {
                // Drops the "lintel:" prefix (7 characters). The last ':' and what follows it are
                // then cut, leaving the '+'-joined ids whose fillers the lintel spans. A key
                // without a further ':' makes LastIndexOf return -1 and the slice throws.
                var fillers = part.Key![7..];
                fillers = fillers[..fillers.LastIndexOf(':')];
                var opening = fillers.Split('+').SelectMany(o => m.RelatedOf(o, "IfcRelFillsElement")).Select(f => f.Id).ToList();
                // An opening's own lintel rule, where it has one that isn't "none", wins
                // over the wall's: two openings on one wall can carry different lintels.
                var opened = opening.Select(f => Openings.SpecOf(m, f)?.Lintel).FirstOrDefault(r => r != null && r.Mode != "none")?.Resolve(m);
                var effective = opened ?? rule;
                var vs = part.Solid.Vertices;
                double Extent(Func<Vec3, double> f) => vs.Max(f) - vs.Min(f);
                var curve = PathCurve.Of(wall);
                // On a curved wall the length runs along the arc and the width across
                // the radius about the centre, not a chord measure.
                double length = curve.IsArc ? Extent(v => curve.Project(v.Xy)) : Extent(v => v.X * dir.X + v.Y * dir.Y);
                double width = curve.IsArc ? Extent(v => (v.Xy - curve.Centre).Length) : Extent(v => v.X * across.X + v.Y * across.Y);
                double height = Extent(v => v.Z);
                var precast = part.Name.Contains("precast", StringComparison.OrdinalIgnoreCase);
                var type = precast ? LintelTypes.Read(m, part.TypeId) : null;
                var precastProduct = precast ? effective?.Product : null;
                string? brand = type is not null ? (type.Manufacturer + " " + type.Name).Trim()
                    : precast && precastProduct is { } cp ? (cp.Manufacturer + " " + cp.Code).Trim() : null;
                // The beam type's code for this length, where it differs from the
                // type's name.
                if (type is not null && type.CodeOf(Math.Round(length, 6)) is string code && code != type.Name)
                    brand += " (" + code + ")";
                // Steel only for a cast lintel, from the bars its rule defines.
                double kg = !precast && effective?.Reinforcement is { } rebar ? Steel(rebar, width, height, length) : 0;
                // Whether the catalogue has a length that covers the span.
                bool fits = precastProduct?.Lengths is not { Length: > 0 } lengths || lengths.Any(l => l >= length - 1e-6);
                var lintel = new LintelInfo(precast, brand,
                    width, height,
                    length,
                    Math.Round(kg, 2),
                    fits,
                    Measure.Volume(part.Solid),
                    new List<string>()) { BeamType = type?.Name, TypeMark = type?.Mark };
                // Identical lintels share a group: kind, product, section and length
                // in mm, steel and beam type.
                var group = new System.Text.Json.Nodes.JsonArray(precast, brand,
                    Mm(width), Mm(height), Mm(length),
                    Math.Round(kg * 10),
                    type?.TypeId).ToJsonString();
                entries.Add((group, lintel, levelOf(wall.Id), wall.Id, opening));
            }
        }

        var groups = entries
            .GroupBy(p => p.Group)
            .Select(g =>
            {
                var first = g.First().Lintel;
                var counts = new Dictionary<string, int>();
                foreach (var x in g)
                    counts[x.Level] = counts.GetValueOrDefault(x.Level) + 1;
                // Openings without a joinery row show as NoLevel rather than being dropped, so the
                // row still lists that it spans something.
                var openings = g.SelectMany(x => x.Filler).Select(f => typeMarkOf.GetValueOrDefault(f, NoLevel))
                    .Distinct().Order().ToList();
                var occurrences = g.Select((x, i) => new Occurrence(x.Host, x.Level, i + 1, null)).ToList();
                return (Fillers: g.SelectMany(x => x.Filler).ToList(),
                    Entry: new ScheduleEntry("lintel:" + g.Key, "lintel", null, "", first.Product ?? "",
                        first.Length, first.Height, counts, g.Count(), occurrences,
                        first with { Openings = openings }, null));
            })
            .OrderBy(x => !x.Entry.Lintel!.Precast)
            .ThenBy(x => x.Entry.Lintel!.Length).ThenBy(x => x.Entry.Lintel!.Height).ThenBy(x => x.Entry.Lintel!.Width)
            .ToList();

        // A beam type's own mark, numbered when several rows share it; otherwise
        // B1, B2, ... in row order. Each spanned opening maps to its lintel's mark.
        var marks = new Dictionary<string, string>();
        var byTypeMark = groups.Where(x => x.Entry.Lintel!.TypeMark != null)
            .GroupBy(x => x.Entry.Lintel!.TypeMark!)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Entry.Key).ToList());
        var plain = 0;
        var entryRows = groups.Select(x =>
        {
            var tm = x.Entry.Lintel!.TypeMark;
            // Type marks shared by several rows are numbered in row order, e.g. "L4-1", "L4-2". A
            // single row keeps the bare mark. Rows without a type mark share one B-counter, so B
            // numbers skip no values.
            string mark = tm == null ? $"B{++plain}"
                : byTypeMark[tm] is { Count: > 1 } l1 ? $"{tm}-{l1.IndexOf(x.Entry.Key) + 1}" : tm;
            // A filler spanned by lintels in several rows keeps the mark of the last row in sort
            // order.
            foreach (var f in x.Fillers) marks[f] = mark;
            return x.Entry with { Mark = mark };
        }).ToList();
        if (entryRows.Any(e => e.Counts.ContainsKey(NoLevel))) levels.Add(NoLevel);
        return new ScheduleData(entryRows, levels, marks);
    }

    private static double Mm(double m) => Math.Round(m * 1000);

    /// <summary>
    /// A resolved parameter's value as the schedule shows it: a length in mm,
    /// other numbers to four decimals, a flag as yes/no, anything else raw.
    /// </summary>
    public static string ParamText(System.Text.Json.Nodes.JsonObject p)
    {
        var raw = p["value"];
        if (raw == null) return "";
        var kind = (string?)p["kind"] ?? "text";
        if (kind == "bool")
            return (raw is System.Text.Json.Nodes.JsonValue b && b.TryGetValue<bool>(out var tf))
                ? (tf ? "yes" : "no") : raw.ToString();
        if (Zensaren.Model.Json.Number(raw) is { } num && (kind is "number" or "length" or "area" or "angle"))
            return (kind == "length" ? Math.Round(num * 1000, 1) : Math.Round(num, 4))
                .ToString(CultureInfo.InvariantCulture);
        // TEXT and anything unresolved shows raw -- as authored.
        return raw.ToString();
    }

    // An entity's stored parameters, without those that have no name.
    private static IEnumerable<System.Text.Json.Nodes.JsonObject> StoredParams(Entity e) =>
        (e.Attrs["params"] as System.Text.Json.Nodes.JsonArray)?.OfType<System.Text.Json.Nodes.JsonObject>()
        .Where(p => ((string?)p["name"])?.Trim() is { Length: > 0 }) ?? [];

    private static Dictionary<string, string> ParamValues(IModelView m, Entity type, List<Entity> placed)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var typeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<System.Text.Json.Nodes.JsonObject> Props(Entity e) =>
            Platform.ParamFormulas.Resolved(m, e, e.Id == type.Id ? null : type)
                .Where(p => ((string?)p["name"])?.Trim() is { Length: > 0 });
        foreach (var p in Props(type))
        {
            var n = ((string)p["name"])!.Trim();
            names.TryAdd(n, n);
            typeValues[n] = ParamText(p);
        }
        // Where an occurrence repeats a name, the last value wins. Names are matched without
        // regard to case.
        var per = placed.Select(Props).Select(ps =>
            ps.GroupBy(p => ((string)p["name"])!.Trim(), StringComparer.OrdinalIgnoreCase)
              .ToDictionary(g => g.Key, g => ParamText(g.Last()), StringComparer.OrdinalIgnoreCase)).ToList();
        foreach (var d in per)
            foreach (var n in d.Keys)
                names.TryAdd(n, n);

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in names.Values)
        {
            // With nothing placed, the type's own value is shown. Otherwise each occurrence gives
            // its own value or falls back to the type's. The distinct non-empty values are joined,
            // so "90, 120" means the occurrences differ.
            var each = (IReadOnlyList<string>)(placed.Count == 0
                ? [typeValues.GetValueOrDefault(n, "")]
                : per.Select(o => o.TryGetValue(n, out var v) ? v : typeValues.GetValueOrDefault(n, "")).ToList());
            values[n] = string.Join(", ", each.Where(v => v.Length > 0).Distinct());
        }
        return values;
    }

    /// <summary>
    /// Whether a parameter name means a fire rating, in its English or Romanian
    /// spellings, ignoring case and anything that isn't a letter.
    /// </summary>
    public static bool IsFireRating(string name)
    {
        // Letters only, lower-cased, so "Fire-Rating" and "FIRE RATING" both match.
        var cased = new string(name.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
        return cased is "firerating" or "firerated" or "fireresistance" or "fireresistancerating" or "rezistentalafoc" or "rezistenţalafoc";
    }

    /// <summary>
    /// Steel mass in kg: the top and bottom bars over the length, plus a closed
    /// stirrup per spacing inside the cover, at 7850 kg/m³.
    /// </summary>
    private static double Steel(LintelReinforcement r, double width, double height, double length)
    {
        // Each bar run is its cross-section area times the length, in m³. For example, two 12 mm
        // bars over 1.2 m give 2 × π × 0.012² / 4 × 1.2 ≈ 0.000271 m³.
        double Run(LintelBars? b) => b == null ? 0 : b.Count * Math.PI * b.Diameter * b.Diameter / 4 * length;
        var cover = r.Cover ?? 0.025;
        // One closed stirrup per spacing, plus one at the start. Its perimeter is the section's
        // perimeter less the cover on every side. For example, a 0.2 × 0.25 m section with 0.025
        // cover gives 0.9 − 0.2 = 0.7 m. The perimeter is clamped at zero so a section thinner
        // than its cover adds no steel instead of negative steel.
        double links = r.Stirrups is { Spacing: > 0 } s
            ? (Math.Floor(length / s.Spacing) + 1) * Math.PI * s.Diameter * s.Diameter / 4
              * Math.Max(0, 2 * (width + height) - 8 * cover)
            : 0;
        // Volume in m³ times 7850 kg/m³ gives kg, so bar diameters and lengths must be in metres.
        return (Run(r.Top) + Run(r.Bottom) + links) * 7850;
    }

    /// <summary>
    /// The takeoff of one kind; "lintel" gives the lintel one. A joinery takeoff
    /// carries the lintel marks of its openings.
    /// </summary>
    public static ScheduleData Of(IQueryContext q, string kind)
    {
        // The lintel takeoff always uses all joinery, so openings of either kind map to their type
        // marks.
        var joinery = Joinery(q.Model, kind == "lintel" ? "all" : kind);
        var lintels = Lintels(q, joinery);
        return kind == "lintel" ? lintels : joinery with { LintelMarks = lintels.LintelMarks };
    }

    /// <summary>
    /// One row: the placed openings counted per level and numbered in level
    /// order, with their parameters.
    /// </summary>
    private static ScheduleEntry ScheduleEntries(string key, JoinerySpec? s, string mk, string name, List<Entity> placed, string kind,
        Entity type, List<string> levels, Func<string, string> levelOf, IModelView m)
    {
        var counts = new Dictionary<string, int>();
        var occurrences = placed.Select(e => (E: e, L: levelOf(e.Id))).ToList();
        foreach (var (_, l) in occurrences)
            counts[l] = counts.GetValueOrDefault(l) + 1;
        // Occurrences on unknown levels sort after every listed level. Within a level, the model's
        // order keeps the numbering stable between runs.
        var ordered = occurrences.OrderBy(x => { var i = levels.IndexOf(x.L); return i >= 0 ? i : 99; })
            .ThenBy(x => m.Order(x.E.Id));
        // Numbers run 1.. across the whole row in level order, so OccurrenceMark is unique within
        // a row.
        var list = ordered.Select((x, i) => new Occurrence(x.E.Id, x.L, i + 1, s?.IsExternal)).ToList();
        return new ScheduleEntry(key, kind, s, mk, name, s?.Width ?? 0, s?.Height ?? 0, counts, placed.Count, list, null,
            ParamValues(m, type, placed));
    }
}
