/*
 * Declares a System.Text.Json source-generated serializer context for the architecture spec types:
 * joinery, lintels, stairs, ceilings, skirting, room finishes and under-stair spaces. The class
 * body is empty because the source generator fills in the other half of this partial class with
 * the metadata for each listed type. Callers pass this context, or its generated type info, to
 * JsonSerializer.
 */
namespace Zensaren.Architecture
{
    // Web defaults give camelCase names and case-insensitive reading. A quoted number such as
    // "2100" still reads into a numeric property, and null properties are left out when writing.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.JoinerySpec))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.JoineryFrame))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.JoinerySash))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.JoineryProfile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.LintelRule))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.LintelProduct))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.Stairs.StairSpec))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.CeilingSpec))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.SkirtingSpec))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.RoomFinishSpec))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Architecture.Stairs.UnderStairSpec))]
    public partial class ArchitectureJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
