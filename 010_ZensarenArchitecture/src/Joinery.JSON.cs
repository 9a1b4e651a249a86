using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Architecture;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
// STJ serializer contexts only generate metadata for properties reachable from any
// registered [JsonSerializable] type.
// Register each nested type explicitly so its serializer metadata exists.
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
public partial class ArchitectureJson : JsonSerializerContext { }
