using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Architecture{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(JsonSerializerDefaults.Web, NumberHandling = JsonNumberHandling.AllowReadingFromString, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.JoinerySpec))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.JoineryFrame))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.JoinerySash))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.JoineryProfile))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.LintelRule))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.LintelProduct))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.Stairs.StairSpec))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.CeilingSpec))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.SkirtingSpec))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.RoomFinishSpec))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Zensaren.Architecture.Stairs.UnderStairSpec))]
    public partial class ArchitectureJson : JsonSerializerContext
    {
    }
}
