using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Civil;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(Species))]
public partial class CivilJson : JsonSerializerContext
{
}
