using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Zensaren.Platform;

namespace Zensaren.Protocol;

// Source-generation context: serialization metadata is generated at build, no reflection, native-AOT safe.
// The float arrays (`positions`/`normals`/`indices`/`edges`/`hatch`) are written as plain JSON arrays, and
// the `CapPart` strings are held as strings.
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
public partial class ProtocolJson : JsonSerializerContext {
}
