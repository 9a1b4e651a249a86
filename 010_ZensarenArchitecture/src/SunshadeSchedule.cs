/*
 * Builds the sunshade schedule in two ways: as derived fields and a JSON template registered for
 * the generic schedule engine, and as a grid computed directly from the model. Grid reads each
 * IfcShadingDevice once, groups the devices by type and formatted size, and emits one row per
 * group plus a total row. A parallel key list holds the type id for each row, with null for the
 * total.
 */
using System.Globalization;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Sunshade schedule: one row per sunshade type and size, followed by a total row.</summary>
public sealed class SunshadeSchedule : IScheduleSource
{
	public string Kind => "sunshades";

	public string Label => "Sunshade schedule";

	/// <summary>Registers the sunshade derived fields and the shipped sunshade schedule template.</summary>
	public static void RegisterTemplate(IModuleRegistry r)
	{
		// Each derived field is a per-element lambda keyed to IfcShadingDevice, so the template's
		// field names ("shadeKind", "shadeLength" and so on) resolve to these values.
		DerivedFields.Add("IfcShadingDevice", new DerivedField(
			"shadeKind", "Sunshade: kind", static (m, e) => Sunshades.SpecOf(m, e).Kind.Label));
		// Uses the host's name when a "host" id is set, which is null if that id resolves to
		// nothing; otherwise it falls back to the literal "wall" when a "wall" attribute exists,
		// else "facade".
		DerivedFields.Add("IfcShadingDevice", new DerivedField("shadeOn", "Sunshade: on (its window, wall or facade)",
			static (m, e) => e.Str("host") is { } h ? m.Get(h)?.Name : (e.Str("wall") is not null ? "wall" : "facade")));
		DerivedFields.Add("IfcShadingDevice", new DerivedField(
			"shadeLength", "Sunshade: length (mm)", static (m, e) => Mm(Quantity(m, e, "Length"))));
		DerivedFields.Add("IfcShadingDevice", new DerivedField(
			"shadeProjection", "Sunshade: projection (mm)", static (m, e) => Mm(Quantity(m, e, "Width"))));
		DerivedFields.Add("IfcShadingDevice", new DerivedField(
			"shadeArea", "Sunshade: area it shades (m²)", static (m, e) => DerivedFields.Number(Quantity(m, e, "Area"))));
		DerivedFields.Add("IfcShadingDevice", new DerivedField(
			"shadeMaterial", "Sunshade: material", static (m, e) => Sunshades.SpecOf(m, e).Str("material")));

		// The template groups on type, length and projection, so each distinct size of a type gets
		// its own row, and it always appends totals.
		r.Service(ShippedScheduleTemplate.Of("sunshades", "Sunshade schedule", "sunshades", """
{
  "filter": { "classes": ["IfcShadingDevice"] },
  "groupBy": ["type", "shadeLength", "shadeProjection"], "groupColumns": false, "count": false, "totals": "always",
  "sort": ["type", "shadeLength"],
  "columns": [
    { "field": "type", "heading": "Type", "aggregate": "first" },
    { "field": "shadeKind", "heading": "Kind", "aggregate": "first" },
    { "field": "shadeOn", "heading": "On", "aggregate": "list" },
    { "field": "shadeLength", "heading": "Length (mm)", "aggregate": "first" },
    { "field": "shadeProjection", "heading": "Projection (mm)", "aggregate": "first" },
    { "field": "class", "heading": "Count", "aggregate": "rows" },
    { "field": "shadeArea", "heading": "Area (m²)", "aggregate": "sum", "decimals": 2 },
    { "field": "shadeMaterial", "heading": "Material", "aggregate": "first" }
  ]
}
"""));
	}

	static string Mm(double v) => Numbers.Mm(v);

	/// <summary>
	/// Produces the same columns as the template without going through it.
	/// </summary>
	public ScheduleGrid Grid(IQueryContext q)
	{
		var model = q.Model;
		var rows = new List<IReadOnlyList<string>>();
		var keys = new List<string?>();
		var shades = model.OfClass("IfcShadingDevice")
			.Select(e =>
			{
				var spec = Sunshades.SpecOf(model, e);
				// Only the "Zensaren_SunshadeQuantities" set is read; when it is absent, each
				// quantity falls back to 0 through Z.
				var sets = q.Quantities(e.Id).FirstOrDefault(s => s.Name == "Zensaren_SunshadeQuantities")?.Quantities ?? System.Array.Empty<Quantity>();
				// Unlike the derived field, an unresolved host becomes "" so it can be filtered
				// out of the On list.
				var host = e.Str("host") is { } hostId ? model.Get(hostId)?.Name ?? "" : (e.Str("wall") is not null ? "wall" : "facade");
				return (e, Spec: spec, Family: Sunshades.TypeOf(model, e), Length: Z(sets, "Length"), Width: Z(sets, "Width"), Area: Z(sets, "Area"), On: host);
			})
			.ToList();
		// The key uses the formatted millimetre text, so sizes that format identically share a
		// row; devices with no type share the "" type id. Groups sort by type name (ordinal), then
		// by the raw length of their first member.
		foreach (var g in shades.GroupBy(x => (Type: x.Family?.Id ?? "", LenMm: Mm(x.Length), WideMm: Mm(x.Width))).OrderBy(g => g.First().Family?.Name ?? "", StringComparer.Ordinal).ThenBy(g => g.First().Length))
		{
			var first = g.First();
			// Empty host names are dropped and duplicates removed, so ten shades on one window
			// list that window once.
			var hosts = g.Select(x => x.On).Where(x => x.Length > 0).Distinct().OrderBy(x => x, StringComparer.Ordinal);
			rows.Add(new[]
			{
				first.Family?.Name ?? first.e.Name,
				first.Spec.Kind.Label,
				string.Join(", ", hosts),
				Mm(first.Length),
				Mm(first.Width),
				g.Count().ToString(CultureInfo.InvariantCulture),
				g.Sum(x => x.Area).ToString("0.00", CultureInfo.InvariantCulture),
				first.Spec.Str("material") ?? ""
			});
			// A group without a type adds a null key, the same as the total row.
			keys.Add(first.Family?.Id);
		}

		// The total row is added only when at least one group exists, so an empty model yields an
		// empty grid. Its count and area cover every device.
		if (rows.Count > 0)
		{
			rows.Add(new[] { "Total", "", "", "", "", shades.Count.ToString(CultureInfo.InvariantCulture), shades.Sum(x => x.Area).ToString("0.00", CultureInfo.InvariantCulture), "" });
			keys.Add(null);
		}

		return new ScheduleGrid(Label,
			new[] { "Type", "Kind", "On", "Length (mm)", "Projection (mm)", "Count", "Area (m²)", "Material" },
			rows, keys);
	}

	/// <summary>
	/// A quantity missing from the set, or an empty set, reads as 0.
	/// </summary>
	static double Z(IEnumerable<Quantity> sets, string n) => sets.FirstOrDefault(x => x.Name == n)?.Value ?? 0;

	// Derived-field accessor: reads a named quantity from the sunshade's quantity sets.
	internal static double Quantity(IModelView m, Entity e, string n) =>
		Sunshades.Quantities(e, null, m).SelectMany(x => x.Quantities).FirstOrDefault(x => x.Name == n)?.Value ?? 0d;
}
