using System.Text.Json;
using System.Text.Json.Serialization;
using Zensaren.Architecture.Stairs;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture
{
	/// <summary>Source-generation kontext pro typy Zensaren.Architecture (otvory, dveře, okna, stairs).</summary>
	[JsonSourceGenerationOptions(JsonSerializerDefaults.Web,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		NumberHandling = JsonNumberHandling.AllowReadingFromString)]
	[JsonSerializable(typeof(JoinerySpec))]
	[JsonSerializable(typeof(JoineryFrame))]
	[JsonSerializable(typeof(JoinerySash))]
	[JsonSerializable(typeof(JoineryProfile))]
	[JsonSerializable(typeof(LintelRule))]
	[JsonSerializable(typeof(LintelProduct))]
	[JsonSerializable(typeof(Zensaren.Architecture.Stairs.StairSpec))]
	[JsonSerializable(typeof(CeilingSpec))]
	[JsonSerializable(typeof(SkirtingSpec))]
	[JsonSerializable(typeof(RoomFinishSpec))]
	[JsonSerializable(typeof(Zensaren.Architecture.Stairs.UnderStairSpec))]
	public partial class ArchitectureJson : JsonSerializerContext
	{
	}
}
