/*
 * Builds the skirtings schedule two ways: as derived fields plus a shipped JSON template
 * registered with the module registry, and as a grid computed directly in code. Rows groups each
 * ZensarenSkirting element by its spec name, counting elements and summing pieces and lengths from
 * its geometry. Grid formats those rows and appends a total row.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Skirtings schedule: rows grouped by skirting type.</summary>
public sealed class SkirtingSchedule : IScheduleSource
{
    /// <summary>
    /// Height is multiplied by 1000 for the millimetre columns, so a spec height of 0.08 shows as
    /// "80".
    /// </summary>
    public sealed record Row(string Type, string Profile, double Height, string Material, int Count, int Pieces, double Length);

    public string Kind => "skirtings";
    public string Label => "Skirtings";

    /// <summary>
    /// Template fields and the shipped schedule.
    /// </summary>
    public static void RegisterTemplate(IModuleRegistry r)
    {
        // Each field is registered for the ZensarenSkirting class and reads from the skirting spec
        // that Skirtings.SpecOf resolves for the element.
        DerivedFields.Add("ZensarenSkirting", new DerivedField(
            "skirtingType", "Skirting: its type", (m, e) => Skirtings.SpecOf(m, e).Name));
        DerivedFields.Add("ZensarenSkirting", new DerivedField(
            "skirtingProfile", "Skirting: profile", (m, e) => Skirtings.SpecOf(m, e).Profile));
        // The "0" format rounds to whole millimetres with invariant culture, so 0.0751 becomes
        // "75".
        DerivedFields.Add("ZensarenSkirting", new DerivedField(
            "skirtingHeight", "Skirting: height (mm)", (m, e) => (Skirtings.SpecOf(m, e).Height * 1000.0).ToString("0", CultureInfo.InvariantCulture)));
        DerivedFields.Add("ZensarenSkirting", new DerivedField(
            "skirtingMaterial", "Skirting: material", (m, e) => Skirtings.SpecOf(m, e).Material));

        // The template follows the same scheme as Grid: grouped and sorted by type, with Pieces
        // and Length summed and totals always shown.
        const string template = """
        {
          "filter": { "classes": ["ZensarenSkirting"] },
          "groupBy": ["skirtingType"], "groupColumns": false, "count": false, "totals": "always",
          "sort": ["skirtingType"],
          "columns": [
            { "field": "skirtingType", "heading": "Type", "aggregate": "first" },
            { "field": "skirtingProfile", "heading": "Profile", "aggregate": "first" },
            { "field": "skirtingHeight", "heading": "Height (mm)", "aggregate": "first" },
            { "field": "skirtingMaterial", "heading": "Material", "aggregate": "first" },
            { "field": "class", "heading": "Skirtings", "aggregate": "rows" },
            { "field": "Pieces", "heading": "Pieces", "aggregate": "sum" },
            { "field": "Length", "heading": "Length (m)", "aggregate": "sum", "decimals": 2 }
          ]
        }
        """;
        r.Service(ShippedScheduleTemplate.Of("skirtings", "Skirtings", "skirtings", template));
    }

    public static List<Row> Rows(IQueryContext q)
    {
        var m = q.Model;
        // Grouping ignores case, so "Oak" and "oak" merge under the first key seen, and each group
        // takes its profile, height and material from its first element. Pieces counts plan
        // entries of kind "hit", and a null geometry or plan adds 0.
        return m.OfClass("ZensarenSkirting")
            .Select(s => (Spec: Skirtings.SpecOf(m, s), Geo: q.Geometry(s.Id)))
            .GroupBy(x => x.Spec.Name, System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, System.StringComparer.OrdinalIgnoreCase)
            .Select(g => new Row(g.Key, g.First().Spec.Profile, g.First().Spec.Height, g.First().Spec.Material,
                g.Count(), g.Sum(x => x.Geo?.Plan?.Count(p => p.Kind == "hit") ?? 0), g.Sum(x => Skirtings.LengthOf(x.Geo))))
            .ToList();
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        var rows = Rows(q);
        var body = rows.Select(r => (IReadOnlyList<string>)new[]
        {
            r.Type, r.Profile, Format(r.Height * 1000.0, "0"), r.Material,
            r.Count.ToString(CultureInfo.InvariantCulture), r.Pieces.ToString(CultureInfo.InvariantCulture),
            Format(r.Length, "0.00")
        }).ToList();
        // The total row is added only when there are rows, so an empty model yields an empty body;
        // counts of 3 and 2 give a total of 5.
        if (rows.Count > 0) body.Add(new[] { "Total", "", "", "", rows.Sum(r => r.Count).ToString(CultureInfo.InvariantCulture),
            rows.Sum(r => r.Pieces).ToString(CultureInfo.InvariantCulture), Format(rows.Sum(r => r.Length), "0.00") });
        return new ScheduleGrid(Label, new[] { "Type", "Profile", "Height (mm)", "Material", "Skirtings", "Pieces", "Length (m)" }, body, null);
    }

    /// <summary>
    /// Invariant culture keeps a point as the decimal separator in every locale, so 12.3 becomes
    /// "12.30".
    /// </summary>
    internal static string Format(double v, string f = "0.00") => v.ToString(f, CultureInfo.InvariantCulture);
}
