namespace Zensaren.Protocol;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using Zensaren.Platform;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, NumberHandling = JsonNumberHandling.AllowReadingFromString, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(Reply))] [JsonSerializable(typeof(DiffEvent))] [JsonSerializable(typeof(Diff))] [JsonSerializable(typeof(SessionInfo))]
[JsonSerializable(typeof(Platform.QuantitySet[]))] [JsonSerializable(typeof(System.Collections.Generic.List<Platform.QuantitySet>))] [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<Platform.QuantitySet>))]
[JsonSerializable(typeof(RecoverableWork[]))] [JsonSerializable(typeof(System.Collections.Generic.List<RecoverableWork>))] [JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<RecoverableWork>))] [JsonSerializable(typeof(System.Collections.Generic.List<CapItem>))]
[JsonSerializable(typeof(FineBodies))] [JsonSerializable(typeof(System.Collections.Generic.List<PointTile>))] [JsonSerializable(typeof(SplatPage))]
[JsonSerializable(typeof(FrameBytes))] [JsonSerializable(typeof(JsonNode))] [JsonSerializable(typeof(JsonObject))] [JsonSerializable(typeof(JsonArray))]
[JsonSerializable(typeof(string))] [JsonSerializable(typeof(double))] [JsonSerializable(typeof(long))] [JsonSerializable(typeof(int))] [JsonSerializable(typeof(bool))]
public partial class ProtocolJson : JsonSerializerContext { }
