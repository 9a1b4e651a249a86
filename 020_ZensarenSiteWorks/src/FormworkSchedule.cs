using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.SiteWorks;

/// <summary>
/// A formwork schedule reads from geometry: every item the builder made —
/// slab, pit, stair, wall face, beam, column formwork — gets its areas, its
/// type, and the article it estimates from, then totals the hired sets to buy.
/// </summary>
public sealed class FormworkSchedule : IScheduleSource
{
    static readonly string[] Columns =
        ["Formwork", "On", "Type", "Article", "Soffit / bottom (m²)", "Edges / sides (m²)", "Contact (m²)", "Props", "Set (m²)", "To buy (m²)"];

    public string Kind => "formwork";

    public string Label => "Formwork schedule";

    public ScheduleGrid Grid(IQueryContext q)
    {
        var rows = new List<IReadOnlyList<string>>();
        var bought = new List<(Entity Item, Entity? Type, double Contact)>();
        var props = 0.0;
        foreach (var f in q.Model.OfClass("ZensarenFormwork").OrderBy(e => e.Name))
        {
            var sets = Formwork.Quantities(f, q.Geometry(f.Id), q.Model).ToList();
            // Sums a named quantity across every set for this item; a name no set carries gives 0.
            double Q(string n) => sets.SelectMany(s => s.Quantities).Where(x => x.Name == n).Sum(x => x.Value);

            var kind = Formwork.KindOf(f);
            var type = Formwork.TypeOf(q.Model, f);
            var (article, material) = Formwork.ArticleOf(q.Model, f);
            var integrated = string.Join(" ", new[] { article, material }.Where(x => x.Length > 0));

            // Upright formwork has no bottom face, so its soffit column stays blank rather than
            // showing zero.
            var (bottom, edge) = kind switch
            {
                "beam" => ("BottomArea", "SideArea"),
                "upright" => ("", "ContactArea"),
                _ => ("SoffitArea", "EdgeArea"),
            };
            rows.Add(new[]
            {
                f.Name,
                Formwork.HostOf(q.Model, f)?.Name ?? "—",
                type?.Name ?? "",
                integrated,
                bottom.Length > 0 ? SiteWorksModule.FormatNumber(Q(bottom)) : "",
                SiteWorksModule.FormatNumber(Q(edge)),
                SiteWorksModule.FormatNumber(Q("ContactArea")),
                SiteWorksModule.FormatNumber(Q("Props")),
                "", "",
            });
            // Only contact area drives buying; soffit and edge areas are shown per row but never
            // enter the totals.
            bought.Add((f, type, Q("ContactArea")));
            props += Q("Props");
        }
        // An empty model returns headings alone, with no Total or type rows.
        if (rows.Count == 0) return new ScheduleGrid(Label, Columns, rows);

        // Buying is per type: you hire what is on site at once (the high-water
        // set, per phase or per storey), but never fewer sets than the work
        // floor says the job reuses — the floor is what keeps a small or
        // single-storey package honest about the formwork going in and out.
        rows.Add(new[] { "Total", "", "", "", "", "", SiteWorksModule.FormatNumber(bought.Sum(x => x.Contact)), SiteWorksModule.FormatNumber(props), "", "" });
        // Untyped items group together under the "" key. Groups are ordered by type name, where
        // the untyped group's null name sorts first.
        foreach (var group in bought.GroupBy(x => x.Type?.Id ?? "").OrderBy(g => g.First().Type?.Name))
        {
            var type = group.First().Type;
            var sum = group.Sum(x => x.Contact);
            // A null phase counts as one distinct value, so a mix of phased and unphased items
            // already switches the grouping to phases.
            var phases = group.Select(x => x.Item.Str("phaseCreated")).Distinct().Count();
            // With at most one distinct phase the set is measured per storey; otherwise per phase.
            // Items with no storey, or no phase, fall into one shared "" bucket, so they count as
            // a single set together.
            var setOf = group.GroupBy(x => phases <= 1
                    ? Spatial.StoreyOf(q.Model, x.Item.Id)?.Id ?? ""
                    : x.Item.Str("phaseCreated") ?? "")
                .Max(g => g.Sum(x => x.Contact));
            // The type's own spec "reuses" wins over the default spec for its kind, and a type
            // with no kind uses the slab default. A missing or non-integer value counts as 1, and
            // the outer Max keeps zero or negative reuses from dividing by zero or turning the
            // floor negative.
            var reuses = Math.Max(1, (int)(Json.Number((type?.Attrs["spec"] as JsonObject)?["reuses"])
                ?? (Formwork.DefaultSpec(type?.Str("kind") ?? "slab")["reuses"] is JsonValue v
                    && v.TryGetValue<int>(out var r) ? r : 1)));
            // Worked example: a type with 300 m² of contact in all, a largest storey of 120 m² and
            // 4 reuses gives max(120, 75) = 120 m² to buy; with 2 reuses the floor, 150 m², wins
            // instead.
            var toBuy = Math.Max(setOf, sum / reuses);
            rows.Add(new[]
            {
                "Type: " + (type?.Name ?? "—"),
                phases > 1 ? "set by phase" : "set by storey",
                type?.Name ?? "", "", "", "", SiteWorksModule.FormatNumber(sum), "", SiteWorksModule.FormatNumber(setOf), SiteWorksModule.FormatNumber(toBuy),
            });
        }
        return new ScheduleGrid(Label, Columns, rows);
    }
}

/// <summary>
/// A scaffold schedule reads from the finished equipment: as built — the lifts
/// actually placed, the platforms the site scaffolder shifts up.
/// </summary>
public sealed class ScaffoldSchedule : IScheduleSource
{
    static readonly (string Quantity, string Heading)[] Measures =
    [
        ("Length", "Length (m)"), ("Height", "Height (m)"), ("Area", "Area (m²)"),
        ("Bays", "Bays"), ("Lifts", "Lifts"), ("DeckBoards", "Deck boards"), ("Anchors", "Anchors"),
    ];

    public string Kind => "scaffold";

    public string Label => "Scaffold schedule";

    /// <summary>
    /// Registers the starter schedule as data — the COBie route: a consuming
    /// module grows a new schedule by template, not by a C# class. The
    /// quantity columns come from the vocabulary the generator publishes: each
    /// declared name becomes a derived field backed by the quantities the
    /// generator itself computes, so a renamed quantity updates this schedule
    /// with no change here.
    /// </summary>
    public static void RegisterTemplate(IModuleRegistry r)
    {
        foreach (var (quantity, heading) in Measures)
        {
            // Registered once per measure so each template column below has a field to read. A
            // quantity the generator does not report yields null, not zero.
            DerivedFields.AddQueried("ZensarenScaffold", new QueriedField(
                "scaffold" + quantity,
                "Scaffold: " + heading.ToLowerInvariant() + ", as built",
                (q, e) => Scaffolds.Quantities(e, q.Geometry(e.Id), q.Model)
                    .SelectMany(x => x.Quantities).FirstOrDefault(x => x.Name == quantity)
                    is { } found ? DerivedFields.Number(found.Value) : null));
        }

        var columns = new JsonArray([
            new JsonObject { ["field"] = "name", ["heading"] = "Scaffold", ["aggregate"] = "first" },
            new JsonObject { ["field"] = "type.name", ["heading"] = "Type", ["aggregate"] = "first" },
        ]);
        foreach (var (quantity, heading) in Measures)
            columns.Add(new JsonObject
            {
                ["field"] = "scaffold" + quantity,
                ["heading"] = heading,
                ["aggregate"] = quantity == "Area" ? "sum" : "first",
                ["format"] = "0.##",
            });
        var spec = new JsonObject
        {
            ["filter"] = new JsonObject { ["classes"] = new JsonArray([(JsonNode)"ZensarenScaffold"]) },
            ["sort"] = new JsonArray([(JsonNode)"name"]),
            ["totals"] = "always",
            ["columns"] = columns,
        };
        r.Service(ShippedScheduleTemplate.Of("scaffold", "Scaffold schedule", "scaffold", spec.ToJsonString()));
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        var rows = new List<IReadOnlyList<string>>();
        var totalArea = 0.0;
        foreach (var s in q.Model.OfClass("ZensarenScaffold").OrderBy(e => e.Name))
        {
            var sets = Scaffolds.Quantities(s, q.Geometry(s.Id), q.Model).ToList();
            rows.Add(new[]
            {
                s.Name, Scaffolds.TypeOf(q.Model, s)?.Name ?? "",
                SiteWorksModule.QuantityText(sets, "Length"), SiteWorksModule.QuantityText(sets, "Height"),
                SiteWorksModule.QuantityText(sets, "Area"), SiteWorksModule.QuantityText(sets, "Bays"),
                SiteWorksModule.QuantityText(sets, "Lifts"), SiteWorksModule.QuantityText(sets, "DeckBoards"),
                SiteWorksModule.QuantityText(sets, "Anchors"),
            });
            // Matches the Area column: the grid, too, totals only area.
            totalArea += sets.SelectMany(x => x.Quantities).Where(x => x.Name == "Area").Sum(x => x.Value);
        }
        // The Total row is added only when there is at least one scaffold, leaving an empty
        // schedule without it.
        if (rows.Count > 0) rows.Add(new[] { "Total", "", "", "", SiteWorksModule.FormatNumber(totalArea), "", "", "", "" });
        return new ScheduleGrid(Label,
            ["Scaffold", "Type", "Length (m)", "Height (m)", "Area (m²)", "Bays", "Lifts", "Deck boards", "Anchors"],
            rows);
    }
}

/// <summary>
/// The temporary works, as itemised only by the two modules that own them:
/// each element knows its host, and a scaffold knows which walls it frees when
/// it comes down. Coordination, the programme, bules and the record all read
/// this one contract — none of them names the modules.
/// </summary>
public sealed class TemporaryLives : ITaskLife
{
    public IEnumerable<TemporaryLife> Temporaries(IModelView m)
    {
        foreach (var f in m.OfClass("ZensarenFormwork"))
        {
            var host = Formwork.HostOf(m, f);
            // Formwork with no host is left out, since the record is keyed to what it supports.
            if (host is not null)
                yield return new TemporaryLife(f.Id, "formwork", [host.Id], Formwork.StripAfter(m, f), false);
        }
        foreach (var s in m.OfClass("ZensarenScaffold"))
        {
            var walls = Scaffolds.WallsOf(m, s).Select(w => w.Id).ToList();
            // A scaffold reaches the record only when it stands against at least one wall. It is
            // given zero strip delay and stands until the last work on its walls is done.
            if (walls.Count > 0) yield return new TemporaryLife(s.Id, "scaffold", walls, 0, UntilLast: true);
        }
    }
}
