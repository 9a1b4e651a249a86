using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Architecture;

[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(JoinerySpec))]
[JsonSerializable(typeof(JoineryFrame))]
[JsonSerializable(typeof(JoinerySash))]
[JsonSerializable(typeof(JoineryProfile))]
[JsonSerializable(typeof(LintelRule))]
[JsonSerializable(typeof(LintelProduct))]
[JsonSerializable(typeof(Stairs.StairSpec))]
[JsonSerializable(typeof(CeilingSpec))]
[JsonSerializable(typeof(SkirtingSpec))]
[JsonSerializable(typeof(RoomFinishSpec))]
[JsonSerializable(typeof(Stairs.UnderStairSpec))]
public partial class ArchitectureJson : JsonSerializerContext;
