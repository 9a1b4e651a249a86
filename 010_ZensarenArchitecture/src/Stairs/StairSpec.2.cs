using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Stairs;

/// <summary>An intent-first stair run, as generated from a level difference, a sequence of
/// levels, or a manual flight.</summary>
public sealed record StairSpec
{
	/// <summary>
	/// Unsigned, so a negative id in JSON fails to read rather than wrapping.
	/// </summary>
	public uint ProfileId { get; init; }

	/// <summary>Side of the profile's long axis the flight runs along, as degrees:
	/// 0 turns toward the profile's end, 180 back along the long side, -90 across its width.</summary>
	public double Direction { get; init; }

	/// <summary>Profile ends the flight lands at: Bottom, Top, Both, or None for an open run.</summary>
	public string PlaceAt { get; init; } = Place.Both;

	public double RaiseHeight { get; init; }
	public double TreadLength { get; init; }
	public double TreadThickness { get; init; }
	public double NoseOverhang { get; init; }
	/// <summary>Support steel plates' thickness; positive sets them under the treads, negative over them as stringers.</summary>
	public double SteelThickness { get; init; }
	public double PlatformThickness { get; init; }
	public double LandingDepth { get; init; }
	public double Clearance { get; init; }
	public string? Material { get; init; }
	public string? PlatformMaterial { get; init; }
	public string? SteelMaterial { get; init; }

	/// <summary>The consuming building-spec node, when the run stands in for one.</summary>
	public JsonObject? Consumes { get; init; }

	/// <summary>Host and slot the run inserts with, for a replace step.</summary>
	public JsonObject? Host { get; init; }
	public JsonObject? Slot { get; init; }

	/// <summary>
	/// Values equal their own names, so "Both" in JSON is exactly Place.Both.
	/// </summary>
	public static class Place
	{
		public const string None = nameof(None);
		public const string Bottom = nameof(Bottom);
		public const string Top = nameof(Top);
		public const string Both = nameof(Both);
	}
}
