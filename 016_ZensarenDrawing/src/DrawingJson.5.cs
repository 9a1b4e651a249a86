using System.Text.Json.Serialization;
using System.Text.Json;

namespace Zensaren.Drawing
{
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(StyleBook))]
    [JsonSerializable(typeof(TextStyle))]
    [JsonSerializable(typeof(DimStyle))]
    [JsonSerializable(typeof(AxisStyle))]
    [JsonSerializable(typeof(DraftLayer))]
    [JsonSerializable(typeof(TagType))]
    public partial class DrawingJson : JsonSerializerContext;
}
