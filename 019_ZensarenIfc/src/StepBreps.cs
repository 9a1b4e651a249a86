using System.Globalization;
using System.Text;

namespace Zensaren.Ifc;

/// <summary>
/// Reads the solids of a STEP file: its boundary-representation entities are rewritten as an
/// IFC4 file, whose <c>IFCADVANCEDBREP</c> bodies <see cref="IfcModel.ItemMesh"/> then meshes.
/// </summary>
public static class StepBreps
{
	/// <summary>The entities <see cref="StepBreps.Read"/> carries over as their IFC namesakes; anything else is left out.</summary>
	static readonly HashSet<string> Known = ["CARTESIAN_POINT", "DIRECTION", "VECTOR", "AXIS2_PLACEMENT_3D",
		"LINE", "CIRCLE", "ELLIPSE", "B_SPLINE_CURVE_WITH_KNOTS", "POLYLINE", "PLANE",
		"CYLINDRICAL_SURFACE", "CONICAL_SURFACE", "SPHERICAL_SURFACE", "TOROIDAL_SURFACE",
		"B_SPLINE_SURFACE_WITH_KNOTS", "VERTEX_POINT", "EDGE_CURVE", "ORIENTED_EDGE", "EDGE_LOOP",
		"POLY_LOOP", "FACE_OUTER_BOUND", "FACE_BOUND", "ADVANCED_FACE", "CLOSED_SHELL"];

	/// <summary>The meshes of the <c>MANIFOLD_SOLID_BREP</c> solids of <paramref name="bytes"/>, each with its name, in metres (see <see cref="LengthUnit"/>).</summary>
	public static List<(string Owner, MeshBuilder? Mesh)> Read(byte[] bytes)
	{
		var step = StepFile.Read(bytes);
		// This is a factor to metres, e.g. 0.0254 for inches.
		var metres = LengthUnit(step);

		var program = new StringBuilder(
			"ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\nFILE_NAME('','',(''),(''),'','','');\n" +
			"FILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n");

		// Only factors that an SI prefix states exactly go into the unit. Inch, foot and micro
		// give null.
		var unit = metres switch
		{
			.001 => ".MILLI.",
			.01 => ".CENTI.",
			.1 => ".DECI.",
			1 => "$",
			1e3 => ".KILO.",
			_ => null as string
		};
		// One past the highest STEP id, so the unit collides with no entity; an empty file gives
		// #1.
		var next = step.Entities.Keys.DefaultIfEmpty(0).Max() + 1;
		program.Append('#').Append(next).Append("=IFCSIUNIT(*,.LENGTHUNIT.,").Append(unit ?? "$").Append(",.METRE.);\n");

		// For a unit without a prefix, e.g. inches written as plain metres, the vertices are
		// scaled here by 0.0254.
		var apply = unit is null ? metres : 1;
		var owners = new List<(int Id, string Owner)>();

		foreach (var id in step.Entities.Keys)
		{
			var entity = step.Entities[id];
			string? type;
			// An empty type marks a complex instance; only rational B-splines are carried over.
			if (entity.Type == "")
			{
				var parts = step.Partials(id);
				var rat = parts is null ? null : Rational(parts);
				if (rat is not null) program.Append('#').Append(id).Append('=').Append(rat).Append(";\n");
				continue;
			}

			// A name that is not a string becomes "".
			if (entity.Type == "MANIFOLD_SOLID_BREP") owners.Add((id, entity[0] as string ?? ""));
			// The others map by dropping underscores, e.g. EDGE_CURVE becomes IFCEDGECURVE.
			type = entity.Type switch
			{
				"MANIFOLD_SOLID_BREP" => "IFCADVANCEDBREP",
				"FACE_SURFACE" => "IFCFACESURFACE",
				_ when Known.Contains(entity.Type) => "IFC" + entity.Type.Replace("_", ""),
				_ => null
			};
			// The first argument, the STEP name, is dropped. Ids are kept, so references between
			// carried entities still resolve.
			if (type != null) program.Append('#').Append(id).Append('=').Append(type).Append('(')
				.Append(string.Join(',', entity.Args.Skip(1).Select(Value))).Append(");\n");
		}

		program.Append("ENDSEC;\nEND-ISO-10303-21;\n");
		var model = new IfcModel(StepFile.Parse(program.ToString()));
		var output = new List<(string Owner, MeshBuilder? Mesh)>();
		foreach (var (id, owner) in owners)
		{
			// A solid without a mesh is left out, so the output can be shorter than the list of
			// owners.
			var mesh = model.ItemMesh(id);
			if (mesh != null)
			{
				if (apply != 1)
					for (var i = 0; i < mesh.Vertices.Count; i++) mesh.Vertices[i] *= apply;
				output.Add((owner, mesh));
			}
		}

		return output;
	}

	/// <summary>
	/// A rational B-spline surface or curve, given as the parts of a complex instance, as one IFC
	/// entity; null for any other complex instance.
	/// </summary>
	static string? Rational(List<(string Type, List<object?> Args)> parts)
	{
		// Attributes are joined as the base type, then the knots, then the weights, whatever order
		// the parts come in.
		var b = vp("B_SPLINE_SURFACE");
		if (b is not null && vp("B_SPLINE_SURFACE_WITH_KNOTS") is { } k && vp("RATIONAL_B_SPLINE_SURFACE") is { } r)
			return "IFCRATIONALBSPLINESURFACEWITHKNOTS(" +
				string.Join(',', b.Concat(k).Concat(r).Select(Value)) + ")";
		var c = vp("B_SPLINE_CURVE");
		if (c is not null && vp("B_SPLINE_CURVE_WITH_KNOTS") is { } e && vp("RATIONAL_B_SPLINE_CURVE") is { } q)
			return "IFCRATIONALBSPLINECURVEWITHKNOTS(" +
				string.Join(',', c.Concat(e).Concat(q).Select(Value)) + ")";
		return null;

		// A missing part gives a default tuple, whose Args is null.
		List<object?>? vp(string t) => parts.FirstOrDefault(p => p.Type == t).Args;
	}

	static string Value(object? v) => v switch
	{
		null => "$",
		string s => Step.EscapeString(s),
		double d => Step.FormatReal(d),
		long l => l.ToString(CultureInfo.InvariantCulture),
		StepRef r => "#" + r.Id.ToString(CultureInfo.InvariantCulture),
		StepEnum s => Step.FormatEnum(s.Value),
		StepTyped s => s.Type + "(" + Value(s.Value) + ")",
		List<object?> l => Step.FormatList(l.Select(Value)),
		_ => "$"
	};

	/// <summary>
	/// The length unit of a STEP file as a factor to metres: from the prefix of its
	/// <c>SI_UNIT</c> (1 without one) or the name of its <c>CONVERSION_BASED_UNIT</c>;
	/// millimetres if it declares no length unit.
	/// </summary>
	public static double LengthUnit(StepFile f)
	{
		foreach (var id in f.Entities.Keys)
		{
			// Length units are complex instances, so simple ones are skipped. The first one found
			// wins.
			if (f.Entities[id].Type != "") continue;
			var parts = f.Partials(id);
			if (parts is null || !parts.Any(p => p.Type == "LENGTH_UNIT")) continue;
			// Without a prefix, the SI unit is the metre.
			if (parts.FirstOrDefault(p => p.Type == "SI_UNIT").Args is { } u)
				return u.ElementAtOrDefault(0) is StepEnum prefix
					? prefix.Value switch { "MILLI" => 0.001, "CENTI" => 0.01, "DECI" => 0.1, "KILO" => 1000, "MICRO" => 1e-6, _ => 1 }
					: 1;
			// An unknown conversion name falls back to millimetres.
			if (parts.FirstOrDefault(p => p.Type == "CONVERSION_BASED_UNIT").Args is { } c)
				return c.ElementAtOrDefault(0) is string name
					? name.ToUpperInvariant() switch { "INCH" => 0.0254, "FOOT" => 0.3048, _ => 0.001 }
					: 0.001;
		}

		return 0.001;
	}
}

/// <summary>
/// Options for a STEP export: the ids to export and the ids to leave out.
/// </summary>
public sealed record StepExportOptions(IReadOnlyCollection<string>? Ids = null, IReadOnlySet<string>? Exclude = null);

public sealed record StepExportResult(string Path, int Solids, int Exact, int Faceted, IReadOnlyList<string> Notes)
{
	public System.Text.Json.Nodes.JsonObject ToJson() => new()
	{
		["path"] = Path, ["solids"] = Solids, ["exact"] = Exact, ["faceted"] = Faceted,
		["notes"] = new System.Text.Json.Nodes.JsonArray(Notes.Select(n => (System.Text.Json.Nodes.JsonNode)n).ToArray())
	};
}
