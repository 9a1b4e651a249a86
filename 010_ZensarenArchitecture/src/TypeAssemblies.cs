/*
 * Lists every wall and floor construction type as a summary row, followed by one row per material
 * layer, using layer sets and thermal results from the model. Thicknesses are stored in metres and
 * shown in millimetres.
 */
using System.Globalization;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>"Type assemblies": a schedule of wall and floor construction types, one summary row
/// per type followed by one row per material layer, with thermal values.</summary>
public sealed class TypeAssemblies : IScheduleSource
{
	public string Kind => "types";

	public string Label => "Type assemblies";

	public ScheduleGrid Grid(IQueryContext q)
	{
		// Converts metres to millimetres to one decimal and drops a trailing ".0": 0.2 gives "200"
		// and 0.0125 gives "12.5".
		static string Mm(double v) => Math.Round(v * 1000.0, 1).ToString("0.#", CultureInfo.InvariantCulture);

		var m = q.Model;
		var rows = new List<IReadOnlyList<string>>();
		foreach (var (class_, t) in TypeExchange.Types(m))
		{
			var layers = LayerSets.LayersOf(m, t.Id);
			// The count of elements linked to the type through IfcRelDefinesByType.
			var elements = m.RelatedOf(t.Id, "IfcRelDefinesByType").Count();
			var th = Thermal.Of(m, t);

			// Any class other than "floor" is labelled Wall. R total appears only for complete
			// thermal data, and U falls back to "incomplete" when thermal data exists but has no
			// U.
			rows.Add(new[]
			{
				class_ == "floor" ? "Floor" : "Wall",
				t.Name,
				t.Str("mark") ?? "",
				"",
				"",
				Mm(layers.Sum(l => l.Thickness)),
				"",
				elements.ToString(CultureInfo.InvariantCulture),
				"",
				th is not null && th.Complete ? th.RTotal.ToString("0.000", CultureInfo.InvariantCulture) : "",
				th?.U is { } u ? u.ToString("0.000", CultureInfo.InvariantCulture) : (th is not null ? "incomplete" : "")
			});
			for (var i = 0; i < layers.Count; i++)
			{
				// Thermal layers are matched by zero-based index to the layer list.
				var lt = th?.Layers.FirstOrDefault(x => x.Index == i);
				// Unnamed layers show their 1-based position. An asterisk marks an indicative λ.
				// "air" appears in place of λ only when no λ is set, and a skipped layer shows no
				// R.
				rows.Add(new[]
				{
					"",
					"",
					"",
					(layers[i].Name is { Length: > 0 } n) ? n : (i + 1).ToString(CultureInfo.InvariantCulture),
					m.Get(layers[i].Material)?.Name ?? "",
					Mm(layers[i].Thickness),
					layers[i].Core ? "core" : "",
					"",
					lt?.Lambda is { } lambda ? lambda.ToString("0.0##", CultureInfo.InvariantCulture) + (lt.Source == "indicative" ? "*" : "") : lt?.Source == "air" ? "air" : "",
					lt?.Source == "skipped" ? "" : Format(lt?.R, "0.000"),
					""
				});
			}
		}
		// Passes null in place of row keys.
		return new ScheduleGrid(Label, new[] { "Kind", "Type", "Mark", "Layer", "Material", "Thickness (mm)", "Core", "Elements", "λ (W/mK)", "R (m²K/W)", "U (W/m²K)" }, rows, null);
	}

	internal static string Millimetres(double v) => Math.Round(v * 1000.0, 1).ToString("0.#", CultureInfo.InvariantCulture);

	/// <summary>
	/// A null value formats as an empty cell.
	/// </summary>
	internal static string Format(double? v, string format = "0.000") =>
		v is { } a ? a.ToString(format, CultureInfo.InvariantCulture) : "";
}
