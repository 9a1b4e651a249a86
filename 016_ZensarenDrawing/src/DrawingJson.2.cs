using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Drawing;

/// <summary>
/// System.Text.Json source-generation context for the
/// Drawing project's file-format types.
/// </summary>
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(StyleBook))]
[JsonSerializable(typeof(TextStyle))]
[JsonSerializable(typeof(DimStyle))]
[JsonSerializable(typeof(AxisStyle))]
[JsonSerializable(typeof(DraftLayer))]
[JsonSerializable(typeof(TagType))]
public partial class DrawingJson : JsonSerializerContext;
