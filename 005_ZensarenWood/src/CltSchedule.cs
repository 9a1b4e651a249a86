using System.Globalization;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Wood;

/// <summary>CLT panel part schedule: one row per CLT panel part of a wall, slab or roof (the
/// geometry parts keyed clt:), with mark, element, length, width, thickness, plies, grade, joint,
/// area and volume. Registers its part fields and its shipped template.</summary>
public sealed class CltSchedule : IScheduleSource
{
    /// <summary>The shipped CLT template: total shown even with no CLT present, one row per
    /// modeled panel part, the column headings the CLT text schedule uses.</summary>
    public const string TemplateFields = /*lang=json,strict*/ """
        {
          "source": "clt", "totals": "always",
          "sort": ["name", "cltIndex"],
          "columns": [
            { "field": "cltMark", "heading": "Mark" },
            { "field": "name", "heading": "Element" },
            { "field": "cltLength", "heading": "Length (m)", "aggregate": "first", "format": "0.###" },
            { "field": "cltWidth", "heading": "Width (m)", "aggregate": "first", "format": "0.###" },
            { "field": "cltThickness", "heading": "Thickness (m)", "aggregate": "first", "format": "0.###" },
            { "field": "cltPlies", "heading": "Plies" },
            { "field": "cltGrade", "heading": "Grade" },
            { "field": "cltJoint", "heading": "Joint" },
            { "field": "cltArea", "heading": "Area (m²)", "aggregate": "sum", "decimals": 2 },
            { "field": "cltVolume", "heading": "Volume (m³)", "aggregate": "sum", "decimals": 3 }
          ]
        }
        """;
    public string Kind => "clt";
    public string Label => "CLT panels";

    public static void RegisterTemplate(IModuleRegistry r)
    {
        // The part source must be registered along with the template, because the template's
        // columns name the clt fields it supplies.
        r.Service<IPartSource>(new Parts());
        r.Service(ShippedScheduleTemplate.Of("clt", "CLT panels", "clt", TemplateFields));
    }

    /// <summary>The model's CLT panel parts, one row each (element order by name, part order by
    /// index), with a totals row when any part is present.</summary>
    public ScheduleGrid Grid(IQueryContext q)
    {
        var rows = new List<IReadOnlyList<string>>();
        double totalArea = 0, totalVolume = 0;
        // Elements are sorted by name ignoring case, and parts keep their geometry order within
        // each element, so rows group by element.
        foreach (var e in q.Model.Entities.Where(e => e.Class == "IfcWall" || e.Class == "IfcSlab" || e.Class == "IfcRoof")
                                          .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            foreach (var p in q.Geometry(e.Id)?.Parts.Where(x => x.Key?.StartsWith("clt:", StringComparison.Ordinal) == true)
                              ?? Array.Empty<GeometryPart>())
            {
                // Volume comes from the solid itself, not from a part property, so it stays
                // consistent with the geometry even when the Length, Width and Thickness texts are
                // missing.
                double vol = Measure.Volume(p.Solid);
                // An Area that is missing or not a number in invariant form counts as zero, both
                // in its row and in the total, so one bad part never drops the row.
                double area = double.TryParse(P(p, "Area"), NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a : 0;
                totalArea += area; totalVolume += vol;
                rows.Add(new[] { P(p, "Mark"), e.Name, P(p, "Length"), P(p, "Width"), P(p, "Thickness"),
                                 P(p, "Plies"), P(p, "Grade"), P(p, "Joint"),
                                 area.ToString("0.00", CultureInfo.InvariantCulture),
                                 vol.ToString("0.000", CultureInfo.InvariantCulture) });
            }
        // With no CLT part the grid has only headings; the totals row is added only when at least
        // one part row exists.
        if (rows.Count > 0)
            rows.Add(new[] { "Total", "", "", "", "", "", "", "", totalArea.ToString("0.00", CultureInfo.InvariantCulture),
                             totalVolume.ToString("0.000", CultureInfo.InvariantCulture) });
        return new(Label, new[] { "Mark", "Element", "Length (m)", "Width (m)", "Thickness (m)", "Plies",
                                  "Grade", "Joint", "Area (m²)", "Volume (m³)" }, rows);
    }

    /// <summary>
    /// A missing property list or key gives an empty string, so cells show blank rather than
    /// failing.
    /// </summary>
    internal static string P(GeometryPart p, string n) => p.Properties?.FirstOrDefault(x => x.Item1 == n).Item2 ?? "";

    /// <summary>CLT panel parts as data: per modeled panel, mark, place in the element,
    /// length/width/thickness, ply layup, grade, joint, area, volume.</summary>
    private sealed class Parts : IPartSource
    {
        public string Source => "clt";
        public string Label => "CLT panels";
        public IReadOnlyList<(string Name, string Unit)> Fields => new (string, string)[]
        {
            ("cltMark", "Mark"), ("cltIndex", "Place in its element"), ("cltLength", "Length (m)"),
            ("cltWidth", "Width (m)"), ("cltThickness", "Thickness (m)"), ("cltPlies", "Plies"),
            ("cltGrade", "Grade"), ("cltJoint", "Joint"), ("cltArea", "Area (m²)"), ("cltVolume", "Volume (m³)"),
        };
        public IEnumerable<ElementPart> PartsOf(IQueryContext q, Entity e)
        {
            // Only walls, slabs and roofs have CLT parts; any other class yields no parts.
            if (e.Class is not ("IfcWall" or "IfcSlab" or "IfcRoof")) yield break;
            int i = 0;
            foreach (var p in q.Geometry(e.Id)?.Parts.Where(x => x.Key?.StartsWith("clt:", StringComparison.Ordinal) == true)
                               ?? Array.Empty<GeometryPart>())
            {
                static string P(string n, in GeometryPart p) =>
                    p.Properties?.FirstOrDefault(x => x.Item1 == n).Item2 ?? "";
                // A failed parse leaves area at zero, matching how the grid treats a bad Area.
                double.TryParse(P("Area", p), NumberStyles.Float, CultureInfo.InvariantCulture, out var area);
                // The part id and cltIndex are the same zero-based count of clt: parts in this
                // element; i is already incremented when cltIndex is built, hence i - 1.
                yield return ElementPart.Of(i++.ToString(CultureInfo.InvariantCulture),
                    ("cltMark", P("Mark", p)), ("cltIndex", i - 1), ("cltLength", FieldValue.OfText(P("Length", p))),
                    ("cltWidth", FieldValue.OfText(P("Width", p))), ("cltThickness", FieldValue.OfText(P("Thickness", p))),
                    ("cltPlies", P("Plies", p)), ("cltGrade", P("Grade", p)), ("cltJoint", P("Joint", p)),
                    ("cltArea", area), ("cltVolume", Measure.Volume(p.Solid)));
            }
        }
    }
}
