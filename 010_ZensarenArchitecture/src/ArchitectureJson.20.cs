#nullable disable
#pragma warning disable CS1591, CS0618, CA1305, CA1869, CA1861, IL3050, IL2026

using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Zensaren.Architecture
{
    /// <summary>
    /// Source-generated <see cref="System.Text.Json.Serialization.JsonSerializerContext"/>
    /// for the schema types in this library. Built at compile time by the
    /// JSON source generator.
    /// </summary>
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, NumberHandling = JsonNumberHandling.AllowReadingFromString)]
    [JsonSerializable(typeof(JoinerySpec))]
    [JsonSerializable(typeof(global::Zensaren.Architecture.JoineryFrame))]
    [JsonSerializable(typeof(global::Zensaren.Architecture.JoinerySash))]
    [JsonSerializable(typeof(global::Zensaren.Architecture.JoineryProfile))]
    [JsonSerializable(typeof(LintelRule))]
    [JsonSerializable(typeof(LintelProduct))]
    [JsonSerializable(typeof(Zensaren.Architecture.Stairs.StairSpec))]
    [JsonSerializable(typeof(global::Zensaren.Architecture.CeilingSpec))]
    [JsonSerializable(typeof(global::Zensaren.Architecture.SkirtingSpec))]
    [JsonSerializable(typeof(global::Zensaren.Architecture.RoomFinishSpec))]
    [JsonSerializable(typeof(Zensaren.Architecture.Stairs.UnderStairSpec))]
    public partial class ArchitectureJson : JsonSerializerContext
    {
    }
}
#pragma warning restore CS1591, CS0618, CA1305, CA1869, CA1861, IL3050, IL2026
