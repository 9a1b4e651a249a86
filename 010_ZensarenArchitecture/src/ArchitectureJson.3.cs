using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Architecture
{
    [JsonSerializable(typeof(JoinerySpec))]
    [JsonSerializable(typeof(JoineryFrame))]
    [JsonSerializable(typeof(JoinerySash))]
    [JsonSerializable(typeof(JoineryProfile))]
    [JsonSerializable(typeof(LintelRule))]
    [JsonSerializable(typeof(LintelProduct))]
    [JsonSerializable(typeof(Zensaren.Architecture.Stairs.StairSpec))]
    [JsonSerializable(typeof(CeilingSpec))]
    [JsonSerializable(typeof(SkirtingSpec))]
    [JsonSerializable(typeof(RoomFinishSpec))]
    [JsonSerializable(typeof(Zensaren.Architecture.Stairs.UnderStairSpec))]
    [JsonSourceGenerationOptions(
        JsonSerializerDefaults.Web,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    )]
    public partial class ArchitectureJson : JsonSerializerContext
    {
    }
}
