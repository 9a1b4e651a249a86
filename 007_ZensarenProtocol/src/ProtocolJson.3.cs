using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Protocol;

/// <summary>JSON source-generation context for every serialised protocol type.</summary>
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(Reply))]
[JsonSerializable(typeof(DiffEvent))]
[JsonSerializable(typeof(Platform.Diff))]
[JsonSerializable(typeof(Platform.SessionInfo))]
[JsonSerializable(typeof(IReadOnlyList<Platform.QuantitySet>))]
[JsonSerializable(typeof(List<Platform.QuantitySet>))]
[JsonSerializable(typeof(Platform.QuantitySet[]))]
[JsonSerializable(typeof(IReadOnlyList<RecoverableWork>))]
[JsonSerializable(typeof(List<RecoverableWork>))]
[JsonSerializable(typeof(RecoverableWork[]))]
[JsonSerializable(typeof(List<Platform.CapItem>))]
[JsonSerializable(typeof(Platform.FineBodies))]
[JsonSerializable(typeof(List<Platform.PointTile>))]
[JsonSerializable(typeof(Platform.SplatPage))]
[JsonSerializable(typeof(FrameBytes))]
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonNode))]
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonObject))]
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonArray))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(long))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(bool))]
public partial class ProtocolJson : JsonSerializerContext;
