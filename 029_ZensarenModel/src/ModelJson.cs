using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Model;

[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(List<MaterialLayer>))]
[JsonSerializable(typeof(Entity))]
[JsonSerializable(typeof(Relation))]
[JsonSerializable(typeof(List<Relation>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
public partial class ModelJson : JsonSerializerContext;
