using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zaltanor.Geometry;
using Zensaren.Architecture.Library;
using Zensaren.Architecture.Stairs;

namespace Zensaren.Architecture;

[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]

[JsonSerializable(typeof(JoinerySpec))]
[JsonSerializable(typeof(JoineryFrame))]
[JsonSerializable(typeof(JoinerySash))]
[JsonSerializable(typeof(JoineryProfile))]
[JsonSerializable(typeof(LintelRule))]
[JsonSerializable(typeof(LintelProduct))]
[JsonSerializable(typeof(StairSpec))] 
[JsonSerializable(typeof(CeilingSpec))]
[JsonSerializable(typeof(SkirtingSpec))]
[JsonSerializable(typeof(RoomFinishSpec))]
[JsonSerializable(typeof(UnderStairSpec))]
public partial class ArchitectureJson : JsonSerializerContext;
