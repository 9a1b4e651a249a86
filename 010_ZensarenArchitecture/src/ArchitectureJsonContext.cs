using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Architecture;

[JsonSourceGenerationOptions(
	JsonSerializerDefaults.Web,
	NumberHandling = JsonNumberHandling.AllowReadingFromString,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]

// Frame-anchored joinery
[JsonSerializable(typeof(JoinerySpec))]
[JsonSerializable(typeof(JoineryFrame))]
[JsonSerializable(typeof(JoinerySash))]
// Joinery profile library
[JsonSerializable(typeof(JoineryProfile))]
// Lintel sizing rules (door/window-width -> lintel stock)
[JsonSerializable(typeof(LintelRule))]
[JsonSerializable(typeof(LintelProduct))]

// Stairs
[JsonSerializable(typeof(Zensaren.Architecture.Stairs.StairSpec))]

// Ceiling derivation
[JsonSerializable(typeof(CeilingSpec))]

// Skirting derivation
[JsonSerializable(typeof(SkirtingSpec))]

// Room-finish composite
[JsonSerializable(typeof(RoomFinishSpec))]

// Under-stair cupboard and closure
[JsonSerializable(typeof(Zensaren.Architecture.Stairs.UnderStairSpec))]
public partial class ArchitectureJson : JsonSerializerContext
{
}
