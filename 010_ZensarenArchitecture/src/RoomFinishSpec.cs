namespace Zensaren.Architecture;

/// <summary>Finish applied to interior room surfaces after shell construction.</summary>
public sealed record RoomFinishSpec
{
	public string? Done { get; init; }
	public CeilingSpec? Ceiling { get; init; }
	public SkirtingSpec? Skirting { get; init; }
	/// <summary>
	/// Null and empty both leave no assignments; with a null dictionary the key is dropped on
	/// write.
	/// </summary>
	public Dictionary<string, string>? Assign { get; init; }
	public object? Cost { get; init; }
}

/// <summary>Ceiling slab within a room footprint above walls.</summary>
public sealed record CeilingSpec
{
	/// <summary>
	/// Left out of the JSON, the ceiling stays on; only an explicit false turns it off.
	/// </summary>
	public bool On { get; init; } = true;
	public double Gap { get; init; }
	public double Height { get; init; }
	public string? Material { get; init; }
	public string? Color { get; init; }
}

/// <summary>Trim strip on room faces facing the floor.</summary>
public sealed record SkirtingSpec
{
	/// <summary>
	/// Also defaults to on, so a skirting node with no On field is placed.
	/// </summary>
	public bool On { get; init; } = true;
	public double Height { get; init; }
	public double Thickness { get; init; }
	public string? Material { get; init; }
	public string? Color { get; init; }
}
