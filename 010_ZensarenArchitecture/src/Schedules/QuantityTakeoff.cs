using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Schedules;

/// <summary>Quantity takeoff: groups the quantified elements by the schedule's grouping and totals their measures.</summary>
public sealed partial class QuantityTakeoff : IScheduleSource
{
    /// <summary>The dimensions the takeoff groups by itself; any other grouping is read from the element's fields.</summary>
    internal static readonly string[] Dimensions = ["kind", "type", "storey", "material"];

    public const string KindId = "takeoff";
    public const string Title = "Quantity takeoff";
    /// <summary>The count of boards a by-piece material takes: a measure's heading and its quantity's name.</summary>
    const string Pieces = "Pieces";
    const string NotCatalogue = "not a catalogue thickness";

    public string Kind => KindId;
    public string Label => Title;

    /// <summary>The grouping used when a schedule's <c>groupBy</c> attribute names none: kind, then type.</summary>
    internal static readonly string[] DefaultGroups = ["kind", "type"];
    internal static readonly Dictionary<string, string> Headings = new()
    {
        ["kind"] = "Kind", ["type"] = "Type", ["storey"] = "Storey", ["material"] = "Material",
    };

    public static IReadOnlyList<string> GroupsOf(Entity? schedule)
    {
        var groups = (schedule?.Attrs["groupBy"] as JsonArray)?.Select(x => ((string?)x)?.Trim())
            .OfType<string>().Where(x => x.Length > 0).Distinct().ToList();
        return groups is { Count: > 0 } ? groups : DefaultGroups;
    }

    /// <summary>The <c>classes</c> attribute: the IFC classes the takeoff draws from, empty or absent meaning any quantified class.</summary>
    public static IReadOnlyList<string>? ClassesOf(Entity? schedule)
    {
        var classes = (schedule?.Attrs["classes"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
        return classes is { Count: > 0 } ? classes : null;
    }

    public ScheduleGrid Grid(IQueryContext q) => Table(q, null);

    public ScheduleGrid Grid(IQueryContext q, Entity? schedule) => Table(q, schedule);

    /// <summary>The readable label of a class: its description's label, else the name without its Ifc or Zensaren prefix.</summary>
    public static string KindLabel(IQueryContext q, string cls) =>
        q.Describe(cls)?.Label is { Length: > 0 } l ? l
        : cls.StartsWith("Ifc", StringComparison.Ordinal) ? cls[3..]
        : cls.StartsWith("Zensaren", StringComparison.Ordinal) ? cls[5..] : cls;

    /// <summary>Every quantified class in the document with its count, ordered by kind; the spaces are never listed.</summary>
    public static List<(string Class, string Kind, int Count)> Classes(IQueryContext q) =>
        Measured(q, null).GroupBy(x => x.Item1.Class)
            .Select(g => (g.Key, KindLabel(q, g.Key), g.Count()))
            .OrderBy(x => x.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Every quantified entity but the spaces, of the given classes if any, paired with its sets, in the model's order.</summary>
    static IEnumerable<(Entity, IReadOnlyList<QuantitySet>)> Measured(IQueryContext q, IReadOnlyList<string>? classes)
    {
        foreach (var e in q.Model.Entities)
        {
            if (e.Class == "IfcSpace" || classes != null && !classes.Contains(e.Class))
                continue;
            var qs = q.Quantities(e.Id);
            if (qs.Count > 0)
                yield return (e, qs);
        }
    }

    /// <summary>The measures a takeoff row shows, each with the quantity names that supply it, the first found winning.</summary>
    static readonly (string Heading, string[] Names)[] Measures =
    [
        ("Length (m)", QuantityNames.Length), ("Gross area (m²)", QuantityNames.GrossArea), ("Net area (m²)", QuantityNames.NetArea),
        ("Gross volume (m³)", QuantityNames.GrossVolume), ("Net volume (m³)", QuantityNames.NetVolume), ("Weight (kg)", QuantityNames.Weight),
        (Pieces, [Pieces]),
    ];

    static double? Pick(IReadOnlyList<Quantity> qs, string[] names)
    {
        foreach (var n in names)
            if (qs.FirstOrDefault(x => x.Name == n) is { } q)
                return q.Value;
        return null;
    }

    /// <summary>Whether a set carries any of the measures a schedule column shows.</summary>
    static bool HasMeasure(IReadOnlyList<Quantity> qs) => Measures.Any(m => Pick(qs, m.Names) != null);

    /// <summary>A part's measures by its material's designation: by volume its volumes, by mass its weight from the material's density, by piece its areas with a count of boards, otherwise its areas; a layer's width gives the thickness. Null where the material states no designation or the set lacks the measure.</summary>
    public static List<(double? Thickness, IReadOnlyList<Quantity> Quantities, string? Note)>?
        ByMeasure(Entity? material, IReadOnlyList<Quantity> qs, bool layered)
    {
        if (MaterialMeasure.Of(material) is not { } m)
            return null;
        var areas = qs.Where(x => x.Kind == "AREA" && Measures.Take(3).Any(m => m.Names.Contains(x.Name))).ToList();
        var volumes = qs.Where(x => x.Kind == "VOLUME").ToList();
        var rows = new List<(double?, IReadOnlyList<Quantity>, string?)>();
        double? mm = layered && Pick(qs, ["Width"]) is > 1e-9 and { } w ? w * 1000 : null;
        switch (m.By)
        {
            case "volume":
                if (volumes.Count == 0) return null;
                rows.Add((null, volumes, null));
                return rows;
            case "mass":
                if (Pick(qs, ["NetVolume", "Volume", "GrossVolume"]) is not { } v) return null;
                if (MaterialMeasure.DensityOf(material) is not { } d) { rows.Add((null, volumes, "no density: by volume")); return rows; }
                rows.Add((null, [new("Weight", v * d, "WEIGHT", "Weight")], null));
                return rows;
            default:
                if (areas.Count == 0) return null;
                break;
        }
        var fromLength = areas;
        string? note = null;
        if (m.By == "count")
        {
            // By piece: the board's face size turns the net, else gross, area into a count of pieces beside the areas.
            if (material != null && m.BoardOf(material) is { } s && (Pick(areas, Measures[2].Names) ?? Pick(areas, Measures[1].Names)) is { } a)
                fromLength = [new(Pieces, a / (s.Item1 * s.Item2), "COUNT", Pieces), .. areas];
            else note = "no board size: by area";
        }
        if (mm != null && !MaterialMeasure.InCatalogue(m, mm.Value))
            note = note == null ? NotCatalogue : $"not a catalogue thickness; {note}";
        rows.Add((mm is { } t ? Math.Round(t, 1) : null, fromLength, note));
        return rows;
    }

    static ScheduleGrid Table(IQueryContext q, Entity? schedule)
    {
        var m = q.Model;
        var groups = GroupsOf(schedule);
        bool measure = groups.Contains("material");
        string StoreyName(string? id) => id is null ? "—" : m.Get(id)?.Name is { Length: > 0 } s ? s : id;
        var order = Spatial.Storeys(m).Select((s, i) => (s.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var sums = new Dictionary<string, (string[] Key, string Thickness, (int, string)[] Sort, Sum Sum)>();

        // One element's measures into its key's row, with the note beside them.
        void Add(Entity e, string? material, IReadOnlyList<Quantity> qs, double share = 1, double? thickness = null, string? note = null)
        {
            var key = new string[groups.Count];
            ElementFields? fields = null;
            var sort = new (int N, string S)[groups.Count + 1];
            for (int i = 0; i < groups.Count; i++)
            {
                switch (groups[i])
                {
                    case "kind":
                        key[i] = KindLabel(q, e.Class);
                        sort[i] = (0, key[i]);
                        break;
                    case "type":
                        key[i] = ReferenceTypes.NameOf(m, e) is { Length: > 0 } typeName ? typeName : "—";
                        sort[i] = (key[i] == "—" ? 1 : 0, key[i]);
                        break;
                    case "storey":
                        var storey = Spatial.StoreyOf(m, e.Id);
                        key[i] = storey?.Name ?? "—";
                        sort[i] = (storey == null ? int.MaxValue : order.GetValueOrDefault(storey.Id), "");
                        break;
                    case "material":
                        key[i] = StoreyName(material);
                        sort[i] = (material == null ? 1 : 0, key[i]);
                        break;
                    default:
                        fields ??= new(q, e);
                        var v = fields.Value(groups[i]);
                        key[i] = v.Exists ? v.Shown : "—";
                        sort[i] = (key[i] == "—" ? 1 : 0, key[i]);
                        break;
                }
            }
            var th = thickness is { } mm ? Zensaren.Platform.MaterialFields.Mm(mm) : "";
            sort[groups.Count] = (0, th);
            var k = string.Join("\u001F", key) + "\u001F" + th;
            if (!sums.TryGetValue(k, out var row)) sums[k] = row = (key, th, sort, new Sum());
            row.Sum.Add(e.Id, qs, share);
            if (note != null) row.Sum.Notes.Add(note);
        }

        // A part's own measures through its material's designation, its note beside them; without a designation they stay in one row.
        void Part(Entity e, string? material, IReadOnlyList<Quantity> qs, bool layered)
        {
            if (ByMeasure(material == null ? null : m.Get(material), qs, layered) is not { } rows)
            {
                Add(e, material, qs);
                return;
            }
            foreach (var (th, pq, note) in rows)
                Add(e, material, pq, 1, th, note);
        }

        foreach (var (e, qs) in Measured(q, ClassesOf(schedule)))
        {
            var whole = qs.FirstOrDefault(s => s.Part is null);
            if (!measure)
            {
                if (whole != null) Add(e, null, whole.Quantities);
                else foreach (var set in qs) Add(e, set.Material, set.Quantities);
                continue;
            }
            // By material: the measured parts through their own material; without them, the whole set by the element's materials.
            var parts = qs.Where(s => s.Part is not null && s.Material != null && HasMeasure(s.Quantities)).ToList();
            if (parts.Count > 0)
            {
                foreach (var s in parts)
                    Part(e, s.Material, s.Quantities, true);
                continue;
            }
            if (whole == null)
                continue;
            var geom = q.Geometry(e.Id)?.Parts ?? [];
            var mats = geom.Select(p => p.Material).Distinct().ToList();
            if (mats.Count <= 1)
                Part(e, mats.FirstOrDefault(), whole.Quantities, false);
            else
            {
                // The whole set's volume and weight split among the solids' materials by their share of the solids' volume; without solid volume or such measures the whole set stays in one row without a material.
                var volumes = geom.Where(p => p.Instances is null).GroupBy(p => p.Material)
                    .ToDictionary(g => g.Key ?? "", g => g.Sum(p => Measure.Volume(p.Solid)));
                double total = volumes.Values.Sum();
                var basis = whole.Quantities.Where(x => x.Kind == "VOLUME" || x.Kind == "WEIGHT").ToList();
                if (total <= 0 || !HasMeasure(basis))
                    Add(e, null, whole.Quantities);
                else
                    foreach (var (mat, v) in volumes)
                    {
                        var share = basis.Select(x => x with { Value = x.Value * v / total }).ToList();
                        // A share in a material measured by mass or volume is cut as a part's own measures are.
                        if (mat.Length > 0 && MaterialMeasure.Of(m.Get(mat)) is { } mm && (mm.By is "mass" or "volume"))
                            Part(e, mat, share, false);
                        else
                            Add(e, mat.Length == 0 ? null : mat, share);
                    }
            }
        }

        var ordered = sums.Values.OrderBy(r => r.Sort, Comparer<(int, string)[]>.Create((a, b) =>
        {
            for (int i = 0; i < a.Length; i++)
            {
                int c = a[i].Item1.CompareTo(b[i].Item1);
                if (c == 0) c = string.Compare(a[i].Item2, b[i].Item2, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
                if (c != 0) return c;
            }
            return 0;
        })).ToList();
        var present = Enumerable.Range(0, Measures.Length).Where(i => ordered.Any(r => Math.Abs(r.Sum.Values[i] ?? 0) > 1e-9)).ToList();
        bool anyThickness = ordered.Any(r => r.Thickness.Length > 0);
        bool anyNote = ordered.Any(r => r.Sum.Notes.Count > 0);
        var rows = new List<IReadOnlyList<string>>();
        var keys = new List<string?>();
        foreach (var r in ordered)
        {
            rows.Add([.. r.Key, .. anyThickness ? [r.Thickness] : Array.Empty<string>(), r.Sum.Elements.Count.ToString(CultureInfo.InvariantCulture),
                ..present.Select(i => FormatMeasure(r.Sum.Values[i], i)), .. anyNote ? [string.Join("; ", r.Sum.Notes)] : Array.Empty<string>()]);
            keys.Add(string.Join("|", r.Key) + (r.Thickness.Length > 0 ? "|" + r.Thickness : ""));
        }
        // Under more than one row, a total row: each element counted once, pieces rounded up per row.
        if (rows.Count > 1)
        {
            int allElements = ordered.SelectMany(r => r.Sum.Elements).Distinct().Count();
            rows.Add([.. new[] { "Total" }, .. Enumerable.Repeat("", groups.Count - 1), .. anyThickness ? [""] : Array.Empty<string>(), allElements.ToString(CultureInfo.InvariantCulture),
                ..present.Select(i => FormatMeasure(ordered.Sum(r => r.Sum.Values[i] is { } v && i == 6 ? Math.Ceiling(v - 1e-9) : r.Sum.Values[i] ?? 0), i)), .. anyNote ? [""] : Array.Empty<string>()]);
            keys.Add(null);
        }
        var title = Title;
        var columns = new List<string>();
        columns.AddRange(groups.Select(g => Headings.GetValueOrDefault(g) ?? FieldSchedule.FieldHeading(g)));
        columns.AddRange(anyThickness ? ["Thickness (mm)"] : Array.Empty<string>());
        columns.Add("Count");
        columns.AddRange(present.Select(i => Measures[i].Heading));
        columns.AddRange(anyNote ? ["Note"] : Array.Empty<string>());
        return new ScheduleGrid(title, columns, rows, keys);
    }

    /// <summary>The quantities one takeoff row carries, kept per measure and carrying the elements behind them.</summary>
    sealed class Sum
    {
        public readonly HashSet<string> Elements = [];
        public readonly double?[] Values = new double?[Measures.Length];
        /// <summary>The notes of the row's elements, each once, in order.</summary>
        public readonly SortedSet<string> Notes = new(StringComparer.Ordinal);
        public void Add(string element, IReadOnlyList<Quantity> qs, double share = 1)
        {
            Elements.Add(element);
            for (int i = 0; i < Measures.Length; i++)
                if (Pick(qs, Measures[i].Names) is { } v)
                    Values[i] = (Values[i] ?? 0) + v * share;
        }
    }

    internal static string FormatMeasure(double? v, int i) => v is { } x ? (i == 6 ? Math.Ceiling(x - 1e-9).ToString("0", CultureInfo.InvariantCulture) : x.ToString(i == 5 ? "0.0" : i is 3 or 4 ? "0.000" : "0.00", CultureInfo.InvariantCulture)) : "";
}
