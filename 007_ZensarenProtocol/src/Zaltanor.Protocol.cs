using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zensaren.Platform;

namespace Zensaren.Protocol;

// --- the envelopes -------------------------------------------------------
public readonly record struct Reply(bool Ok, string? Error = null);  // {ok} | {ok:false,error}
/// <summary>
/// With the Web defaults in ProtocolJson, DiffEvent serializes as {"event":...,"diff":{...}}. Event
/// is written as given, so the caller must pass the literal "diff" to match the shape noted. A type
/// sent through this context must be listed in a JsonSerializable attribute below, because the
/// generated code has no reflection fallback. Each collection shape passed needs its own entry,
/// which is why list, IReadOnlyList and array forms are all listed.
/// </summary>
public readonly record struct DiffEvent(string Event, Diff Diff);    // {"event":"diff", "diff":{...}}

// --- serializer context --------------------------------------------------
// Source-generated, not reflection: the serialization this critical path uses
// is generated at build time so it survives trimming and AOT. The options are:
//   Web defaults                               (camelCase names)
//   DefaultIgnoreCondition = WhenWritingNull  (null values are left out)
//   NumberHandling = AllowReadingFromString    (numbers given as strings are accepted on read)
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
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
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonNode))]
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonObject))]
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonArray))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(long))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(bool))]
public partial class ProtocolJson : JsonSerializerContext { }
