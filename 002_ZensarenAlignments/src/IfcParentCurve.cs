/*
 * Records describe alignment segments: each segment spec carries its placement vectors, start,
 * length and the parent curve it lies on, and the alignment record groups these specs into
 * horizontal, vertical and cant lists. The Json helper reads a JSON scalar as a nullable double.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Alignments;

/// <summary>Parent curve a horizontal segment is placed on.</summary>
public sealed record IfcParentCurve(string Kind, double Radius = 0, Vec2 Centre = default, double A = 0,
	IReadOnlyList<double>? X = null, IReadOnlyList<double>? Y = null, IReadOnlyList<double?>? Terms = null,
	double? Constant = null, double? Linear = null, double Trig = 0)
{
	/// <summary>
	/// Shared line parent, with every numeric field left at its zero or null default.
	/// </summary>
	public static readonly IfcParentCurve Line = new("line");
}

public sealed record IfcCurveSegmentSpec(string Layer, int Source, int Piece, string Transition,
	IReadOnlyList<double> Location, IReadOnlyList<double> RefDirection,
	IReadOnlyList<double> Axis, double Start, double Length, IfcParentCurve Parent);

/// <summary>Horizontal, vertical and cant segment lists of an alignment</summary>
public sealed record IfcAlignmentCurves(IReadOnlyList<IfcCurveSegmentSpec> Horizontal,
	IReadOnlyList<IfcCurveSegmentSpec> Vertical, IReadOnlyList<IfcCurveSegmentSpec> Cant);

/// <summary>Tolerant JSON scalar read: number or numeric string, or Null</summary>
internal static class Json
{
	/// <summary>
	/// Typed reads are tried in order: double, int, long, float, decimal, then a Number
	/// JsonElement, then a string parsed with invariant culture, so "1.5e3" gives 1500. Non-value
	/// nodes, null and unparsable text give null.
	/// </summary>
	public static double? Number(JsonNode? n) => n is JsonValue v
		? v.TryGetValue<double>(out double d) ? d : v.TryGetValue<int>(out int i) ? i
		: v.TryGetValue<long>(out long l) ? l : v.TryGetValue<float>(out float f) ? f
		: v.TryGetValue<decimal>(out decimal m) ? (double)m
		: v.TryGetValue<System.Text.Json.JsonElement>(out var el) && el.ValueKind == System.Text.Json.JsonValueKind.Number ? el.GetDouble()
		: v.TryGetValue<string>(out string? s) && double.TryParse(s, System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out double parsed) ? parsed : null
		: null;
}
