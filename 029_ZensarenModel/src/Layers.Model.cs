using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Zensaren.Model;

/// <summary>Material layer inside horizontal linear elements.</summary>
/// <param name="Material">Material name.</param>
/// <param name="Thickness">Layer thickness.</param>
/// <param name="Core">Optional explicit core layer marker.</param>
public sealed record MaterialLayer(
    string Material,
    double Thickness,
    bool Core = false,
    string? Name = null,
    double? From = null,
    double? To = null,
    List<LayerPart>? Parts = null,
    int? Priority = null,
    string? Note = null,
    string? Category = null,
    bool? ExtendDown = null,
    bool? ExtendUp = null,
    JsonObject? Graphics = null);

/// <summary>Material part inside a composite layer.</summary>
public sealed record LayerPart(string Material, double Height, string? Name = null);

/// <summary>Placement layer usage on a horizontal linear element.</summary>
public sealed record LayerUsage(string ForLayerSet, bool Negative, double Offset)
{
    /// <summary>Direction sense keyword.</summary>
    public string DirectionSense => Negative ? "NEGATIVE" : "POSITIVE";
}

/// <summary>Layer set thickness and offsets relative to the placement section.</summary>
/// <param name="Thickness">Sum of layer thicknesses.</param>
/// <param name="BodyOffset">Body axis position relative to the placement axis.</param>
/// <param name="LayerOffset">Zero-core layer position relative to the placement axis.</param>
public readonly record struct LayerSection(double Thickness, double BodyOffset, double LayerOffset);

/// <summary>Material layer set operations.</summary>
public static class Layers
{
	/// <summary>Rank of the layer core when no material rank is available.</summary>
	public const int CoreRank = 50;

	/// <summary>Rank of a non-core layer when no material rank is available.</summary>
	public const int FinishRank = 0;

	/// <summary>Macro/layer precedence rank.</summary>
	public static int Rank(int? own, int? material, bool core) =>
		own ?? material ?? (core ? CoreRank : FinishRank);

	/// <summary>Index of the core layer, or the thickest layer when no core is marked.</summary>
	public static int CoreIndex(IReadOnlyList<MaterialLayer> layers)
	{
		// An explicit core marker wins over thickness; when several layers are marked, the first
		// one counts.
		for (int i = 0; i < layers.Count; i++)
		{
			if (layers[i].Core)
				return i;
		}

		// With no marked core the thickest layer is used, and the earliest wins a tie; an empty
		// list also yields 0, so callers must check the count before indexing.
		int index = 0;
		for (int i = 1; i < layers.Count; i++)
		{
			if (layers[i].Thickness > layers[index].Thickness)
				index = i;
		}

		return index;
	}

	/// <summary>The thickness and offsets of a layer set.</summary>
	public static LayerSection Section(IReadOnlyList<MaterialLayer> layers)
	{
		// Without this guard CoreIndex would return 0 and layers[0] would throw on an empty set.
		if (layers.Count == 0)
			return default;

		double thickness = layers.Sum(l => l.Thickness);
		int core = CoreIndex(layers);
		// The core centre is measured from the start of the first layer: for thicknesses 10, 200,
		// 15 with the core at index 1, it is 10 + 100 = 110, total 225, body offset 2.5 and layer
		// offset -110.
		double coreCenter = layers.Take(core).Sum(l => l.Thickness) + layers[core].Thickness / 2;
		return new LayerSection(thickness, thickness / 2 - coreCenter, -coreCenter);
	}

	/// <summary>Core part location; <paramref name="negative"/> is the source mirror side.</summary>
	public static double CoreOffset(IReadOnlyList<MaterialLayer> layers, bool negative)
		=> layers.Count == 0 ? 0 : (negative ? -1 : 1) * Section(layers).LayerOffset;

	/// <summary>Layer lower and upper offsets along the positive direction sense.</summary>
	public static IReadOnlyList<(double From, double To)> Bands(
		IReadOnlyList<MaterialLayer> layers,
		LayerUsage usage)
	{
		// Bands follow the same order as the layers, one band per layer.
		var bands = new List<(double, double)>(layers.Count);
		double offset = usage.Offset;
		int sense = usage.Negative ? -1 : 1;
		foreach (MaterialLayer layer in layers)
		{
			// Layers stack from the usage offset in the direction sense, so with offset 0,
			// negative sense and thicknesses 10 and 20, the bands are (-10, 0) and (-30, -10).
			double next = offset + sense * layer.Thickness;
			// Each band keeps its lower bound first whatever the sense, so From never exceeds To
			// for non-negative thicknesses.
			bands.Add((Math.Min(offset, next), Math.Max(offset, next)));
			offset = next;
		}

		return bands;
	}

	/// <summary>Reads the ordered top-to-bottom layers from a layer set entity.</summary>
	public static IReadOnlyList<MaterialLayer> Read(Entity layerSet)
		=> layerSet.Get("layers", ModelJson.Default.ListMaterialLayer) ?? [];

	/// <summary>Writes ordered layers under the "layers" key of a JSON object.</summary>
	public static JsonObject Write(IEnumerable<MaterialLayer> layers, JsonObject? into = null)
	{
		// When a target object is given, it is changed in place and returned, and any existing
		// "layers" value is replaced.
		JsonObject target = into ?? [];
		target["layers"] = JsonSerializer.SerializeToNode(layers.ToList(), ModelJson.Default.ListMaterialLayer);
		return target;
	}

	/// <summary>Reads placement usage, or <c>null</c> when the layer set reference is absent.</summary>
	public static LayerUsage? ReadUsage(Entity usage)
		=> usage.Str("forLayerSet") is not { } layerSet
			? null
			: new LayerUsage(
				layerSet,
				usage.Str("directionSense") == "NEGATIVE",
				usage.Num("offsetFromReferenceLine", 0));

	/// <summary>Writes placement layer usage.</summary>
	public static JsonObject WriteUsage(LayerUsage u) => new()
	{
		["forLayerSet"] = u.ForLayerSet,
		["layerSetDirection"] = "AXIS2",
		["directionSense"] = u.DirectionSense,
		["offsetFromReferenceLine"] = u.Offset
	};
}
