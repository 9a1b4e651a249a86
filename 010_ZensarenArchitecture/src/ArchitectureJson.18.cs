using System.Text.Json;
using System.Text.Json.Serialization;
using Zensaren.Architecture.Stairs;

namespace Zensaren.Architecture;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for the
/// <c>Zensaren.Architecture</c> model.
///
/// <para>Covers the top-level spec types (<see cref="StairSpec"/>, <see cref="JoinerySpec"/>,
/// <see cref="LintelProduct"/>, <see cref="CeilingSpec"/>, <see cref="SkirtingSpec"/>,
/// <see cref="RoomFinishSpec"/>, <see cref="UnderStairSpec"/>) and the nested
/// types they reference.</para>
/// </summary>
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(JoinerySpec))]
[JsonSerializable(typeof(JoineryFrame))]
[JsonSerializable(typeof(JoinerySash))]
[JsonSerializable(typeof(JoineryProfile))]
[JsonSerializable(typeof(LintelRule))]
[JsonSerializable(typeof(LintelProduct))]
[JsonSerializable(typeof(StairSpec))]
[JsonSerializable(typeof(CeilingSpec))]
[JsonSerializable(typeof(SkirtingSpec))]
[JsonSerializable(typeof(RoomFinishSpec))]
[JsonSerializable(typeof(UnderStairSpec))]
public partial class ArchitectureJson : JsonSerializerContext;
