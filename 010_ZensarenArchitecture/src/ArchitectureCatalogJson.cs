using System.Text.Json;
using System.Text.Json.Serialization;
using Zensaren.Architecture.Roofs;
using Zensaren.Architecture.Stairs;

namespace Zensaren.Architecture;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(IReadOnlyList<RoofCatalog.Style>))]
[JsonSerializable(typeof(IReadOnlyList<RoofCatalog.Covering>))]
[JsonSerializable(typeof(StairRules))]
public partial class ArchitectureCatalogJson : JsonSerializerContext
{
}
