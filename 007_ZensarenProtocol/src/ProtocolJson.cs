using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zensaren.Platform;

namespace Zensaren.Protocol;

/// <summary>Source-generated, reflection-free JSON for the wire contract. The
/// compiler emits the metadata for every DTO reachable from the types declared
/// here. The serializer throws on an unregistered type, so extending the wire
/// means adding its DTO here. Opaque graph natives stay
/// <c>JsonNode</c>/<c>JsonObject</c>/<c>JsonArray</c>.</summary>
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(Reply))]
[JsonSerializable(typeof(DiffEvent))]
[JsonSerializable(typeof(Diff))]
[JsonSerializable(typeof(SessionInfo))]
[JsonSerializable(typeof(IReadOnlyList<QuantitySet>))]
[JsonSerializable(typeof(List<QuantitySet>))]
[JsonSerializable(typeof(QuantitySet[]))]
[JsonSerializable(typeof(IReadOnlyList<RecoverableWork>))]
[JsonSerializable(typeof(List<RecoverableWork>))]
[JsonSerializable(typeof(RecoverableWork[]))]
[JsonSerializable(typeof(List<CapItem>))]
[JsonSerializable(typeof(FineBodies))]
[JsonSerializable(typeof(List<PointTile>))]
[JsonSerializable(typeof(SplatPage))]
[JsonSerializable(typeof(FrameBytes))]
[JsonSerializable(typeof(JsonNode))]
[JsonSerializable(typeof(JsonObject))]
[JsonSerializable(typeof(JsonArray))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(long))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(bool))]
public partial class ProtocolJson : JsonSerializerContext;
