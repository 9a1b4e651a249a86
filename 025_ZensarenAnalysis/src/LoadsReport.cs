using System.Globalization;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis;

/// <summary>
/// What <see cref="LoadsReport.Compute"/> concluded, as entities a script can read: the
/// cases, what the model puts under each without the designer saying so (the structure's
/// own weight, the materials' surface loads on the floors, the imposed load of what a
/// space is used for), the loads given on the element, what the classification leaves out.
/// </summary>
public sealed class LoadsReport
{
    /// <summary>The analysis options used when the caller gives none.</summary>
    public static readonly AnalyticalOptions Options = new(null, null, false, "fixed", null);

    /// <summary>The model's material densities, once each, whether at the element or on
    /// the material's own card; nothing when there is neither, which is what a density
    /// the author put nowhere is.</summary>
    internal sealed class Densities
    {
        private readonly IModelView m;
        private readonly Dictionary<string, double?> cache;

        public Densities(IModelView m)
        {
            this.m = m;
            cache = new Dictionary<string, double?>();
        }

        public double? Of(string? id)
        {
            if (id is null)
                return null;
            if (cache.TryGetValue(id, out var c))
                return c;
            var e = StructuralMaterials.EntityOf(m, id);
            var d = MaterialMeasure.DensityOf(e) ?? StructuralMaterials.Of(m, e).Density?.Value;
            // A density of zero, a negative one or none caches as null, so it is looked up once
            // per id and then counts as missing.
            return cache[id] = d is > 0 ? d : null;
        }
    }

    public required List<LoadCase> Cases { get; init; }
    public required List<UserLoad> UserLoads { get; init; }
    public required List<DerivedLoad> Derived { get; init; }
    public required AnalyticalModel Model { get; init; }
    public required Dictionary<string, List<string>> Missing { get; init; }
    public required List<string> Notes { get; init; }

    /// <summary>How many members the self weight counts; the rest had no density or no
    /// section, and the report notes what.</summary>
    public int Weighed { get; private init; }

    /// <summary>The case that carries the self weight; none when the model has no
    /// selfWeight case, which the report says rather than assuming one.</summary>
    public LoadCase? SelfWeightCase => Cases.FirstOrDefault(c => c.SelfWeight);

    /// <summary>What a case adds up to: the loads given in it plus those derived into it;
    /// 0 where it has none.</summary>
    public double Total(LoadCase c)
        => UserLoads.Where(l => l.CaseId == c.Id).Sum(l => l.Vertical)
         + Derived.Where(d => d.CaseId == c.Id).Sum(d => d.Total);

    /// <summary>Whether nothing is in a case - no load given in it and no derived load
    /// under it.</summary>
    public bool Empty(LoadCase c) => !UserLoads.Any(l => l.CaseId == c.Id)
                                     && !Derived.Any(d => d.CaseId == c.Id);

    private static string N(double v)
        => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Computes the loads of a model's cases on its analytical model
    /// (<see cref="AnalyticalModel.Build"/>).</summary>
    public static LoadsReport Compute(IQueryContext q, AnalyticalOptions? options = null)
    {
        var m = q.Model;
        var cases = LoadCases.All(m);
        var notes = new List<string>();
        var derived = new List<DerivedLoad>();
        var opts = options ?? Options;
        var analytical = AnalyticalModel.Build(m, q.Services, opts);
        var densities = new Densities(m);
        var caseOfWeight = cases.FirstOrDefault(c => c.SelfWeight);

        // The structure's own weight: what the members weigh, summed per source element.
        var weights = new Dictionary<string, (string Name, string? Storey, double Kn)>();
        var unweighed = new List<string>();

        string NameOf(string id, string fallback)
            => m.Get(id)?.Name is { Length: > 0 } n ? n : fallback;

        void Add(string sourceId, string name, string? storey, string? material, double volume)
        {
            if (densities.Of(material) is not { } d)
            {
                if (!unweighed.Contains(name))
                    unweighed.Add(name);
                return;
            }
            // Volume in m³ times density in kg/m³ times standard gravity gives newtons; dividing
            // by 1000 gives kN. 2 m³ at 2500 kg/m³ weighs 2 × 2500 × 9.80665 / 1000 ≈ 49.03 kN.
            var count = volume * d * 9.80665 / 1000.0;
            // Several frames and shells can come from one source element; their weights add up
            // under that element's id, keeping the first name and storey seen.
            weights[sourceId] = weights.TryGetValue(sourceId, out var w)
                ? (w.Name, w.Storey, w.Kn + count)
                : (name, storey, count);
        }

        foreach (var f in analytical.Frames)
        {
            // The span runs between the offset ends, not the nodes, so a rigid end offset takes
            // that length out of the member's volume.
            var span = (f.J.At + f.OffJ - (f.I.At + f.OffI)).Length;
            // A member whose shape has no positive area can't be weighed; it goes on the unweighed
            // list by its source name rather than adding zero.
            if (SectionProperties.Of(f.Source.Section.Shape)?.Area is not { } a || a <= 0)
            {
                if (!unweighed.Contains(f.Source.Name))
                    unweighed.Add(f.Source.Name);
                continue;
            }
            Add(f.Source.SourceId, NameOf(f.Source.SourceId, f.Source.Name), f.Source.StoreyId, f.Source.MaterialId, a * span);
        }
        foreach (var s in analytical.Shells)
        {
            // The Newell normal's length is the area of the shell's polygon, even when the polygon
            // is not flat, so area times thickness is its volume.
            var area = VecMath.NewellNormal([.. s.Nodes.Select(n => n.At)]).Length;
            Add(s.Source.SourceId, NameOf(s.Source.SourceId, s.Source.Name), s.Source.StoreyId, s.Source.MaterialId, area * s.Source.Thickness);
        }
        foreach (var (sourceId, (name, storey, kn)) in weights)
            derived.Add(new DerivedLoad("selfWeight", caseOfWeight?.Id, sourceId, name,
                storey, "none", [], 0, kn, "kN", kn, null));

        if (unweighed.Count > 0)
            notes.Add($"{unweighed.Count} member{(unweighed.Count == 1 ? " has" : "s have")} " +
                      $"no density or section, their self weight left out: " +
                      $"{string.Join(", ", unweighed.Take(10))}{(unweighed.Count > 10 ? "…" : "")}.");

        // The floors' finishes: the weight of a slab's layers other than its core, spread
        // over its area.
        var caseOfFinishes = LoadCases.Taking(cases, "finishes", null, null, null);
        var weightless = new Dictionary<string, HashSet<string>>();

        void AddWeightless(string? material, string fallback, string element)
        {
            // Missing densities are grouped under the material's name when it has one, otherwise
            // its id, otherwise the band or part name.
            var key = material is not null && m.Get(material)?.Name is { Length: > 0 } materialName
                ? materialName
                : material ?? fallback;
            if (!weightless.TryGetValue(key, out var elements))
                weightless[key] = elements = [];
            elements.Add(element);
        }

        // One source can be split into several shells, so each slab is taken once.
        foreach (var s in analytical.Shells.Select(sh => sh.Source).Distinct()
            .Where(s => s.Kind == "slab" && s.Outline is { Count: >= 3 }))
        {
            if (LayerSets.BandsOf(m, s.SourceId) is not { Count: > 0 } bands)
                continue;
            // The core is the first band flagged core with real thickness; failing that, the
            // thickest band stands in for it so that the others count as finishes.
            var core = bands.Any(b => b.Core && b.To - b.From > 1e-6)
                ? bands.First(b => b.Core && b.To - b.From > 1e-6)
                : bands.MaxBy(b => b.To - b.From)!;
            // The slab's z is taken as the core's mid-depth; shifting by the top band's upper face
            // puts the load at the finished floor level. A core from 0 to 0.2 with the top band
            // reaching 0.25 gives z + 0.15.
            var floor = s.Z - (core.From + core.To) / 2 + bands.Max(b => b.To);
            var kn = 0.0;
            foreach (var b in bands.Where(b => b.Index != core.Index && b.To - b.From > 1e-9))
            {
                if (densities.Of(b.Material) is not { } d)
                {
                    AddWeightless(b.Material, b.Name, s.SourceId);
                    continue;
                }
                // Thickness in metres times density gives a surface load in kN/m² here, not a
                // force; it is multiplied by the area only for the total.
                kn += (b.To - b.From) * d * 9.80665 / 1000.0;
            }
            if (kn <= 0)
                continue;
            // Hole areas are taken off the outline's area; both use absolute values, so winding
            // direction doesn't matter.
            var area = Math.Abs(Polygon2.SignedArea(s.Outline))
                       - s.Holes.Sum(h => Math.Abs(Polygon2.SignedArea(h)));
            derived.Add(new DerivedLoad("finishes", caseOfFinishes?.Id, s.SourceId,
                NameOf(s.SourceId, s.Name), s.StoreyId, "area", s.Outline, floor, kn, "kN/m²", kn * area, null)
                { Holes = s.Holes });
        }

        // The partitions: walls the facades contribute that the analytical model leaves
        // out, their weight spread along their line.
        var caseOfPartitions = LoadCases.Taking(cases, "partitions", null, null, null);
        // Walls already in the analytical model carry their own self weight; only walls the facade
        // contributors add outside it become partition line loads, or they would be counted twice.
        var inModel = analytical.Shells.Select(s => s.Source.SourceId).ToHashSet();
        var analyticalFacades = new AnalyticalContribution { Services = q.Services };
        foreach (var a in q.Services.All<IAnalyticalElements>())
            a.Contribute(m, analyticalFacades);
        foreach (var s in analyticalFacades.Shells
            .Where(s => s.Kind == "wall" && s.Line is { Count: >= 2 } && !inModel.Contains(s.SourceId)
                        && opts.Keeps(s.SourceId))
            .GroupBy(s => s.SourceId).Select(g => g.First()))
        {
            var line = s.Line!;
            var span = 0.0;
            for (var i = 1; i < line.Count; i++)
                span += (line[i] - line[i - 1]).Length;
            // A zero-length line would divide by zero in the kN/m value below.
            if (span < 1e-6)
                continue;
            if (q.Geometry(s.SourceId) is not { } geo)
                continue;
            var kn = 0.0;
            foreach (var p in geo.Parts)
            {
                if (densities.Of(p.Material) is not { } d)
                {
                    AddWeightless(p.Material, p.Name, s.SourceId);
                    continue;
                }
                kn += Measure.Volume(p.Solid) * d * 9.80665 / 1000.0;
            }
            if (kn <= 0)
                continue;
            derived.Add(new DerivedLoad("partitions", caseOfPartitions?.Id, s.SourceId,
                NameOf(s.SourceId, s.Name), s.StoreyId ?? Spatial.StoreyOf(m, s.SourceId)?.Id, "line", line, s.Z0,
                kn / span, "kN/m", kn, null));
        }

        if (weightless.Count > 0)
            notes.Add($"{weightless.Count} material{(weightless.Count == 1 ? " has" : "s have")} no " +
                      $"density, left out of the floors' finishes and the partitions: " +
                      $"{string.Join(", ", weightless.OrderByDescending(x => x.Value.Count).ThenBy(x => x.Key, StringComparer.Ordinal).Take(10).Select(x => $"{x.Key} ({x.Value.Count} element{(x.Value.Count == 1 ? "" : "s")})"))}{(weightless.Count > 10 ? "…" : "")}.");

        // The imposed load of what each room is used for, on its plan's area; a category
        // no case takes is noted.
        var missing = new Dictionary<string, List<string>>();
        foreach (var room in m.OfClass("IfcSpace").Where(r => opts.Keeps(r.Id)))
        {
            var category = Categories.OfRoom(room);
            // Rooms with no category, no characteristic value, no room plan or a degenerate plan
            // add nothing and get no note.
            if (category == "none")
                continue;
            if (Categories.Qk(m, category) is not { } qk)
                continue;
            if (q.Geometry(room.Id)?.Plan?.FirstOrDefault(p => p.Kind == "room") is not { } plan)
                continue;
            if (plan.Points is not { Count: >= 3 })
                continue;
            var area = Math.Abs(Polygon2.SignedArea(plan.Points));
            if (area < 1e-9)
                continue;
            var storey = Spatial.StoreyOf(m, room.Id);
            var caseOfUse = LoadCases.Taking(cases, "occupancy", category, null, null);
            // A room whose category no case takes is still derived, with no case id, and is
            // recorded in Missing so a note can name it.
            if (caseOfUse is null)
            {
                if (!missing.TryGetValue(category, out var rooms))
                    missing[category] = rooms = [];
                rooms.Add(room.Id);
            }
            derived.Add(new DerivedLoad("occupancy", caseOfUse?.Id, room.Id, room.Name, storey?.Id,
                "area", plan.Points, storey?.Num("elevation", 0) ?? 0, qk, "kN/m²", qk * area, category));
        }

        // The snow and the wind on the roofs and the walls.
        var roofs = RoofSurfaces.Of(analytical, m);
        ClimateLoads.Snow(m, cases, roofs, derived, notes);
        ClimateLoads.Wind(m, cases, analytical, analyticalFacades, roofs, derived, notes, opts);

        // The note fires only when something was actually weighed; an empty model doesn't ask for
        // a self weight case.
        if (caseOfWeight is null && weights.Count > 0)
            notes.Add("No case carries the self weight: give one permanent case selfWeight.");
        if (caseOfFinishes is null && derived.Any(d => d.Kind == "finishes"))
            notes.Add("The floors' finishes are in no case: give one case derives finishes.");
        if (caseOfPartitions is null && derived.Any(d => d.Kind == "partitions"))
            notes.Add("The partitions are in no case: give one case derives partitions.");
        foreach (var (category, rooms) in missing)
            notes.Add($"{rooms.Count} room{(rooms.Count == 1 ? "" : "s")} of category {category} " +
                      $"{(rooms.Count == 1 ? "is" : "are")} in no case: analysis.addMissingCases makes Q-{category}.");
        if (derived.Any(d => d.Kind == "occupancy"))
            notes.Add("Imposed loads indicative: EN 1991-1-1 Tables 6.2 and 6.10, recommended values; " +
                      "set the national annex's with analysis.setImposedLoad.");

        return new LoadsReport
        {
            Cases = cases,
            UserLoads = [.. Zensaren.Analysis.UserLoads.All(m).Where(l => l.Points.Count > 0 && opts.Keeps(l.Entity.Id))],
            Derived = derived, Model = analytical, Missing = missing, Notes = notes, Weighed = weights.Count,
        };
    }
}
