using System.Text.Json.Nodes;

namespace Zensaren.Ifc;

/// <summary>Everything the exporter's config exposes.</summary>
/// <remarks>
/// <b>Schema</b> (<c>IFC4 | IFC4X3</c>): <c>IFC4X3</c> and its variants are written as <c>IFC4X3_ADD2</c>, anything
/// else as <c>IFC4</c>. <b>Detail</b> (<c>simple|standard|group</c>, default <c>group</c>): anything but
/// <c>simple</c> is grouped.
/// </remarks>
public sealed record IfcExportOptions(
	string Schema = "IFC4", string Detail = "group", string? Phase = null, string Geometry = "brep",
	double Tolerance = 0, IReadOnlySet<string>? Exclude = null, bool Voids = false,
	IReadOnlySet<string>? VoidKinds = null, double VoidOffset = 0, bool BonsaiStyles = false,
	bool Structural = false, bool TypePropertiesOnOccurrences = false, bool SpaceBrep = false,
	bool AdvancedBrep = false, bool DerivedLoadBearing = false, bool RoofSlopes = false, bool FloorBody = false,
	bool MirroredSameType = false, bool LintelBeams = false, bool Rebar = true
)
{
	/// <summary>IFC4X3 family (incl. ADD2).</summary>
	public bool Ifc43 => Schema.StartsWith("IFC4X3", StringComparison.OrdinalIgnoreCase);

	/// <summary>grouped unless detail is simple</summary>
	public bool Grouped => !string.Equals(Detail, "simple", StringComparison.OrdinalIgnoreCase);

	/// <summary><c>Geometry == "faceset"</c></summary>
	public bool FaceSet => string.Equals(Geometry, "faceset", StringComparison.OrdinalIgnoreCase);

	/// <summary><c>FILE_SCHEMA</c> name — <c>IFC4X3_ADD2</c> when <see cref="Ifc43"/>, else <c>IFC4</c>.</summary>
	public string SchemaName => Ifc43 ? "IFC4X3_ADD2" : "IFC4";
}

/// <summary>Counts and dimensions of a stair flight.</summary>
public sealed record StairFlightNumbers(int? Risers, int? Treads, double? RiserHeight, double? TreadLength);

/// <summary>
/// Result of one export run, with the written file's path, the schema name that went into it, and
/// element, part and storey counts. Notes carries free-form messages in the order given.
/// </summary>
public sealed record IfcExportResult(
	string Path, string Schema, int Elements, int Parts, int Storeys, IReadOnlyList<string> Notes
)
{
	/// <summary>
	/// Builds a fresh JSON object on every call with lowercase keys. Each note becomes a string
	/// node in the array, so an empty Notes list yields an empty array rather than a missing key. A
	/// null Notes or note fails or writes null respectively.
	/// </summary>
	public JsonObject ToJson() => new()
	{
		["path"] = Path, ["schema"] = Schema, ["elements"] = Elements, ["parts"] = Parts,
		["storeys"] = Storeys, ["notes"] = new JsonArray([.. Notes.Select(n => (JsonNode?)n)]),
	};
}
