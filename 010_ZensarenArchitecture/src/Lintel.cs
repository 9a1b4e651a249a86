using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// What to do with an opening's lintel: how it's produced (<c>traditional</c> built on site or <c>precast</c> from the
/// lintel-type catalog), how far it bears at each jamb, the pieces and reinforcement it's made of.
/// It lives on the opening — per opening, not per host wall.
/// </summary>
/// <param name="Mode">
/// <c>"precast"</c> — a stock product, given as <see cref="Product"/> or picked from the catalog via
/// <see cref="BeamType"/>. <c>"traditional"</c> — a lintel poured or built on site.
/// </param>
/// <param name="Bearing">
/// How far the lintel bears on each side, in metres, applied at <b>both</b> ends when <see cref="BearingEnd"/> isn't
/// set. Defaults to <b>25 cm</b> with the <see cref="Default"/> rule.
/// </param>
/// <param name="Height">The lintel's height in metres for a traditional lintel.</param>
/// <param name="BearingEnd">
/// The bearing on the far side, in metres, when the two ends differ — so a lintel can bear more on one side than the
/// other; nothing bears when this is <c>0</c>. <c>null</c> uses <see cref="Bearing"/> for both ends.
/// </param>
/// <param name="MinWidth">The smallest width a traditional lintel is sized to, in metres.</param>
/// <param name="Width">
/// The lintel's out-of-plane width in metres (⊥ the wall) — <c>null</c> leaves it to the product or the host.
/// </param>
/// <param name="Placement">
/// How the lintel sits against the wall. <c>"exposed"</c> — at the wall's outer skin, flush with the studs.
/// <c>"behind"</c> — recessed along the wall's normal by the insulation layer's thickness. <c>null</c> lets the
/// pipeline choose per leaf.
/// </param>
/// <param name="Pieces">
/// How many precast pieces to stack, each of the <see cref="Product"/>'s <c>Height</c> — <c>null</c> (default) lets
/// the pipeline choose. Ignored for <c>"traditional"</c>.
/// </param>
/// <param name="Material">What a traditional lintel is built from — <c>null</c> uses the host's material.</param>
/// <param name="Product">
/// The specified lintel product (name, dimensions, lengths, manufacturer) when <see cref="Mode"/> is
/// <c>"precast"</c> — the catalog's record of the stock beam you've chosen. <c>null</c> (the default) lets the
/// pipeline pick, or is filled from <see cref="BeamType"/> by <see cref="Resolve"/>.
/// </param>
/// <param name="Reinforcement">
/// The explicit steel a built lintel carries — bars per jamb end and any stirrups. <c>null</c> leaves the
/// beam unreinforced.
/// </param>
/// <param name="BeamType">
/// Which precast lintel <b>catalog type</b> to use when <see cref="Mode"/> is <c>"precast"</c> — an
/// <c>IfcBeamType</c> in the model. <see cref="Resolve"/> swaps in that type's <see cref="LintelProduct"/>
/// (name, size, lengths). Ignored for <c>"traditional"</c> lintels.
/// </param>
/// <param name="OwnBearing">
/// <c>true</c> when this lintel carries its <b>own</b> <see cref="Bearing"/> rather than the
/// <see cref="Default"/> rule's. The catalog's standing bearing then never overrides it;
/// <c>null</c> lets the catalog's bearing step in.
/// </param>
public sealed record LintelRule(
	string Mode,
	double Bearing,
	double Height,
	double? BearingEnd = null,
	double? MinWidth = null,
	double? Width = null,
	string? Placement = null,
	int? Pieces = null,
	string? Material = null,
	LintelProduct? Product = null,
	LintelReinforcement? Reinforcement = null,
	string? BeamType = null,
	bool? OwnBearing = null
)
{
	/// <summary>
	/// The default bears 0.25 m at each end, so a 1.0 m opening needs a 1.5 m lintel (0.25 + 1.0 +
	/// 0.25); MinWidth 0 puts no floor on the width.
	/// </summary>
	public static readonly LintelRule Default = new(Mode: "precast", Bearing: 0.25, Height: 0.25, MinWidth: 0);

	/// <summary>
	/// Replaces <see cref="Product"/> with <see cref="BeamType"/>'s catalog <see cref="LintelProduct"/>
	/// when <see cref="Mode"/> is <c>"precast"</c> and the type's there — the resolved rule carries the
	/// real precast design (name, size, lengths) downstream. Otherwise <c>this</c>. <paramref name="m"/> is
	/// taken as a view so resolving can't write the model by accident.
	/// </summary>
	public LintelRule Resolve(IModelView m)
	{
		// A stale BeamType pointer (the catalog row gone since the pipeline was saved) leaves the rule
		// as it is rather than failing.
		if (BeamType is null || Mode != "precast" || LintelTypes.Read(m, BeamType) is not { } lintelType)
		{
			// Returns the same instance rather than a copy, so callers can compare by reference to
			// tell whether resolving changed anything.
			return this;
		}

		// Height always comes from the catalog type and Width is cleared, so a resolved rule's
		// size is the product's; the rule's own Height is dropped.
		return this with
		{
			// The catalog's standing bearing never overrides an own one.
			Bearing = OwnBearing == true ? Bearing : lintelType.Bearing ?? Bearing,
			Height = lintelType.Height,
			Width = null,
			// A Material set alongside BeamType is the finish over the precast beam; the beam's own
			// wins otherwise.
			Material = Material ?? lintelType.Material,
			Product = new(lintelType.Name, lintelType.Width, lintelType.Height, lintelType.Lengths, lintelType.Manufacturer),
		};
	}

	/// <summary>
	/// <see cref="BeamType"/> when the rule is <b>precast</b> and that type exists in the model as an
	/// <c>IfcBeamType</c> (<c>null</c> otherwise).
	/// </summary>
	public string? BeamTypeIn(IModelView m) => Mode == "precast" && BeamType is { } b && m.Get(b)?.Class == "IfcBeamType" ? b : null;

	/// <summary>
	/// BearingEnd of 0 is kept as 0, not replaced by Bearing, because only null falls back; e.g.
	/// Bearing 0.25 with BearingEnd 0 gives an end bearing of 0.
	/// </summary>
	public double EndBearing => this.BearingEnd ?? Bearing;

	/// <summary>
	/// How tall the lintel sits: the product's depth for a <c>"precast"</c> lintel with a product
	/// (see <see cref="LintelProduct.Height"/>), the rule's <see cref="Height"/> otherwise.
	/// </summary>
	public double LintelHeight => Mode == "precast" && Product is { } p ? p.Height : Height;

	/// <summary>
	/// Serialises this rule to its JSON wire shape. The inverse of <see cref="From(JsonNode)"/>.
	/// </summary>
	public JsonObject ToJson() => (JsonObject)JsonSerializer.SerializeToNode(this, ArchitectureJson.Default.LintelRule)!;

	/// <summary>
	/// Reads a rule from its own wire shape — the inverse of <see cref="ToJson"/>.
	/// Lenient: anything that doesn't deserialise comes back <c>null</c>, as does a <c>null</c> node.
	/// </summary>
	public static LintelRule? From(JsonNode? node)
	{
		// Only JsonException is caught; other exceptions from deserialising still reach the
		// caller.
		try
		{
			// Uses the generated type info rather than reflection, so this rule's wire shape is
			// fixed by ArchitectureJson's options, and the same info is used by ToJson so the two
			// round-trip.
			return node is null ? null : JsonSerializer.Deserialize<LintelRule>(node, ArchitectureJson.Default.LintelRule);
		}
		catch (JsonException)
		{
			// A malformed rule reads as no rule at all, so callers must handle null the same way
			// as a missing node.
			return null;
		}
	}
}

/// <summary>
/// The lintel rule that applies inside a host wall's opening range — the per-piece
/// form of an opening's <see cref="LintelRule"/>. Bearings are opening- or lintel-specific, not
/// wall-global.
/// <c>X0</c>/<c>X1</c>/<c>Z0</c>/<c>Z1</c> are the range's bounds along the wall (m from its centreline
/// <c>a</c>) and up the wall (m); <paramref name="Rule"/> = <c>null</c> means no rule of its own.
/// </summary>
public sealed record LintelOpening(
	string Key,
	double X0,
	double X1,
	double Z0,
	double Z1,
	LintelRule? Rule = null,
	bool NoLintel = false
);

/// <summary>
/// One lintel — a beam bridging an opening's head, or a ring beam closing a wall's top.
/// </summary>
/// <param name="Key">The opening's key, pointing back to the host.</param>
/// <param name="Kind">
/// <c>"lintel"</c> — above a door/window opening; <c>"ringbeam"</c> — closing a wall's top.
/// </param>
/// <param name="Precast">Whether this lintel is a <b>precast</b> catalog item rather than a <b>traditional</b> beam.</param>
/// <param name="Length">The lintel's modelled length in metres (≥ the opening width).
/// Along the wall from <see cref="X0"/>..<see cref="X1"/> (metres from the wall's centreline
/// <c>a</c>), up from <see cref="Z0"/>..<see cref="Z1"/> (metres above the storey's elevation
/// origin).
/// </param>
/// <param name="Fits">
/// <c>false</c> when <see cref="Length"/> overshoots the wall's length available from
/// <see cref="X0"/> — a lintel's end bearing meeting, or overshooting, the wall's end.
/// </param>
/// <param name="Rule"><c>null</c> for the ring beam; the opening's rule otherwise.</param>
public sealed record Lintel(
	string Key,
	string Kind,
	bool Precast,
	double Length,
	double X0,
	double X1,
	double Z0,
	double Z1,
	LintelRule? Rule = null,
	bool Fits = true);
