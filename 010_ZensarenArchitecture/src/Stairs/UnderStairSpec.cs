namespace Zensaren.Architecture.Stairs;

/// <summary>A boarded cupboard occupying the stair's interior volume and diving under its first
/// tread, with a full-height wood door on the front face and the rest finished over the plaster.
/// The run carves the volume out of every adjacent wall; this only adds the enclosure.</summary>
public sealed record UnderStairSpec
{
	public string? Done { get; init; }
	public string? Material { get; init; }
	public string? PanelMaterial { get; init; }
	public double Thickness { get; init; }
	public double Threshold { get; init; }
	public double DoorMargin { get; init; }

	/// <summary>
	/// Typed as object, so reading gives back a JsonElement rather than a number or record.
	/// </summary>
	public object? Cost { get; init; }
}
