using Zensaren.Platform;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Zensaren.Protocol;

/// <summary>
/// A response to a request. Exactly one of <see cref="Result"/> and <see cref="Error"/> is
/// set. <see cref="Id"/> echoes the request's id so the client can match it up, which
/// matters more once events are flowing on the same connection.
/// </summary>
public sealed record Reply(long Id, JsonNode? Result, MessageError? Error);

/// <summary>
/// Change notification pushed to the client on the same connection as replies. It carries no
/// request id, so the client cannot pair it with a request and has to tell it apart from a Reply by
/// its shape.
/// </summary>
public sealed record DiffEvent(string Kind, Diff Diff);

/// <summary>
/// The error half of a Reply. Code and Message are both non-nullable, so an error always serialises
/// with both fields, even under WhenWritingNull.
/// </summary>
public sealed record MessageError(int Code, string Message);

/// <summary>
/// A byte array serialises as a base64 string under System.Text.Json, so a frame sent as JSON grows
/// by about a third: 3 bytes become 4 characters.
/// </summary>
public sealed record FrameBytes(byte[] Data);

/// <summary>
/// Everything that crosses the socket.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web,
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
public partial class ProtocolJson: JsonSerializerContext;
