using System.Text.Json.Serialization;

using Zensaren.Architecture.Stairs;

namespace Zensaren.Architecture;

// Single source-gen context covering the architecture-owned JSON types
// (joinery, lintels, stairs & railings, ceilings, skirtings, room finishes).
[JsonSourceGenerationOptions( JsonSerializerDefaults.Web,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull )]
[JsonSerializable( typeof(JoinerySpec) )]
[JsonSerializable( typeof(JoineryFrame) )]
[JsonSerializable( typeof(JoinerySash) )]
[JsonSerializable( typeof(JoineryProfile) )]
[JsonSerializable( typeof(LintelRule) )]
[JsonSerializable( typeof(LintelProduct) )]
[JsonSerializable( typeof(StairSpec) )]
[JsonSerializable( typeof(CeilingSpec) )]
[JsonSerializable( typeof(SkirtingSpec) )]
[JsonSerializable( typeof(RoomFinishSpec) )]
[JsonSerializable( typeof(UnderStairSpec) )]
public partial class ArchitectureJson : JsonSerializerContext
{
}
