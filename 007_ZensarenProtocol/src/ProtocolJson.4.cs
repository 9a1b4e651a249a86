/*
 * Declares a System.Text.Json serializer context whose metadata is built at compile time by the
 * source generator for each type listed in its JsonSerializable attributes. Callers pass this
 * context, or one of its typed properties, to JsonSerializer to read and write protocol replies,
 * diff events, frames, session and platform data, JSON nodes and primitives. The class body is
 * empty because the generator fills in the rest of this partial class.
 */
namespace Zensaren.Protocol;

// Web defaults give camelCase property names and case-insensitive matching on read, so both
// "sessionId" and "SessionId" bind to SessionId. AllowReadingFromString lets a quoted number such
// as "42" deserialize into an int or long as 42. WhenWritingNull leaves out any property whose
// value is null rather than writing it as null. Metadata exists only for the types listed below,
// so a new payload type needs its own attribute line. List, IReadOnlyList and array forms are
// listed separately because each declared collection type gets its own metadata.
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(Zensaren.Protocol.Reply))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(Zensaren.Protocol.DiffEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Platform.Diff))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Platform.SessionInfo))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.QuantitySet>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Zensaren.Platform.QuantitySet>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Platform.QuantitySet[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::RecoverableWork>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::RecoverableWork>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RecoverableWork[]))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Zensaren.Platform.CapItem>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Platform.FineBodies))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Zensaren.Platform.PointTile>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Platform.SplatPage))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Protocol.FrameBytes))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonNode))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonObject))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonArray))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(string))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(double))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(long))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(int))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(bool))]
public partial class ProtocolJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
