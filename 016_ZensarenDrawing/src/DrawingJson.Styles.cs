using System.Collections.Immutable;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Drawing;

/// <summary>
/// Source-generated JSON metadata for <see cref="StyleBook"/>, <see cref="TextStyle"/>,
/// <see cref="DimStyle"/>, <see cref="AxisStyle"/>, <see cref="DraftLayer"/>, and
/// <see cref="TagType"/> — and every type reached through them.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(StyleBook))]
[JsonSerializable(typeof(TextStyle))]
[JsonSerializable(typeof(DimStyle))]
[JsonSerializable(typeof(AxisStyle))]
[JsonSerializable(typeof(DraftLayer))]
[JsonSerializable(typeof(TagType))]
public partial class DrawingJson : JsonSerializerContext
{
}
