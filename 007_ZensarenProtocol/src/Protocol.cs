/*
 * Defines the reply and diff-event shapes the protocol sends, plus a source-generated
 * System.Text.Json context that covers them and the related payload types. The context uses web
 * defaults, which means camelCase names and case-insensitive reading. It also accepts numbers
 * written as strings and leaves out null properties when writing.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using Zensaren.IO.Json;

using Zensaren.Platform;

namespace Zensaren.Protocol;

public sealed class Reply
{
    public long Id { get; init; }
    public long Seq { get; init; }
    /// <summary>
    /// Optional members such as this one are omitted from the JSON when null, so a successful reply
    /// carries no error field.
    /// </summary>
    public IReadOnlyDictionary<string, string>? PlatformHandlers { get; init; }
    public JsonSemanticElement? Report { get; init; }
    public string? Error { get; init; }
}

public sealed class DiffEvent
{
    public long Seq { get; init; }
    public long From { get; init; }
    public long To { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers need no null check when the field is absent.
    /// </summary>
    public string[] Changed { get; init; } = [];
    public JsonSemanticElement? ReportDelta { get; init; }
    /// <summary>
    /// Built from three empty collections, so an event without a diff still yields a non-null Diff.
    /// </summary>
    public Diff Diff { get; init; } = new([], [], []);
}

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
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, NumberHandling = JsonNumberHandling.AllowReadingFromString, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public partial class ProtocolJson : JsonSerializerContext;
