using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zaltanor.Geometry;
using Zaltanor.Model;

namespace Zensaren.Architecture;

public sealed record JoinerySpec
{
	public JoineryFrame Frame { get; init; } = new();
	public JoinerySash Sash { get; init; } = new();
	public JoineryProfile Profile { get; init; } = new();

	/// <summary>
	/// The context serializes with web defaults and skips null members, so an unset Material or
	/// Bays never appears in the output.
	/// </summary>
	public JsonObject ToJson() => JsonSerializer.SerializeToNode(this, ArchitectureJson.Default.JoinerySpec)!.AsObject();
}

public sealed record JoineryFrame
{
	/// <summary>
	/// Numbers may also arrive as strings, so "0.07" reads the same as 0.07.
	/// </summary>
	public double Depth { get; init; }
	public string? Material { get; init; }
}

public sealed record JoinerySash
{
	public double Thickness { get; init; }
	public string? Material { get; init; }
}

/// <summary>The honest building of the joinery: its fixed shape and bays, the lintels over
/// the surrounding wall, and the apron sitting on its sill.</summary>
public sealed record JoineryProfile
{
	/// <summary>"rectangular", "arched", or "multi-bay". Absent → rectangular.</summary>
	public string Kind { get; init; } = "rectangular";

	public IReadOnlyList<JoineryBay>? Bays { get; init; }

	/// <summary>Over the wall above the opening, first match wins unless <see cref="LintelOnly"/>.</summary>
	public IReadOnlyList<LintelRule>? Lintels { get; init; }

	/// <summary>When set, only the first matching lintel is placed — independent sections all
	/// match one opening and would overlap.</summary>
	public bool LintelOnly { get; init; }

	/// <summary>The apron sits on the sill.</summary>
	public JoineryApron Apron { get; init; } = new();
}

/// <summary>
/// Positional defaults apply only where the JSON leaves a parameter out; an explicit null still
/// reaches Material.
/// </summary>
public sealed record JoineryApron(
	bool On = false,
	double Height = 0.2,
	double Projection = 0.03,
	bool Consoles = true,
	string? Material = null,
	string Color = "#e6dfd0");

/// <summary>
/// Seat, Base, Head and Sill stay null unless given, and null ones are left out of the output.
/// </summary>
public sealed record JoineryBay(
	string Kind = "bay",
	double Projection = 0.6,
	double Angle = 45,
	string Sides = "glass",
	string? SideMaterial = null,
	BaySeat? Seat = null,
	BayBase? Base = null,
	BayHead? Head = null,
	BaySill? Sill = null,
	string? Style = null);

/// <summary>A horizontal section of the wall above the opening, back from its inner plane.</summary>
public sealed record LintelRule
{
	/// <summary>
	/// Without a depth in the JSON each section reaches 0.3 back from the inner plane; an explicit
	/// 0 is kept as 0.
	/// </summary>
	public double Depth { get; init; } = 0.3;
	public double Height { get; init; }
	public double Drop { get; init; }
	public string? Material { get; init; }
	public LintelProduct? Product { get; init; }
}

public sealed record LintelProduct
{
	public string? Url { get; init; }
	public string? Name { get; init; }
	public string? ArticleNumber { get; init; }
}
