using Zensaren.Model;

namespace Zensaren.Drawing;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    System.Text.Json.JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[System.Text.Json.Serialization.JsonSerializable(typeof(StyleBook))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TextStyle))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DimStyle))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AxisStyle))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DraftLayer))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TagType))]
public partial class DrawingJson : System.Text.Json.Serialization.JsonSerializerContext;
