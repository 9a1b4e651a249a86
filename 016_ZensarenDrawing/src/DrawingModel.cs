using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Drawing;

/// <summary>
/// Source-generated JSON serialization context for drawing model types.
/// </summary>
[JsonSerializable(typeof(StyleBook))]
[JsonSerializable(typeof(TextStyle))]
[JsonSerializable(typeof(DimStyle))]
[JsonSerializable(typeof(AxisStyle))]
[JsonSerializable(typeof(DraftLayer))]
[JsonSerializable(typeof(TagType))]
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public partial class DrawingJson : JsonSerializerContext;

/// <summary>
/// A named frame arrangement that contains <see cref="FrameLine"/> entries
/// describing the sequential frame layout.
/// </summary>
public record LayerGroup(
    string Id,
    string Name,
    IReadOnlyList<FrameLine> Frames
);

/// <summary>
/// A named collection of character-style definitions used by text labels and stamps.
/// </summary>
public record StyleBook(
    IReadOnlyList<TextStyle> TextStyles,
    IReadOnlyList<DimStyle> DimStyles,
    IReadOnlyList<AxisStyle> AxisStyles
);

/// <summary>
/// Defines character appearance for a named text style.
/// </summary>
public record TextStyle(
    string Id,
    string Name,
    string Font,
    double Size,
    string? Color = null
);

/// <summary>
/// Defines dominant and secondary line characters for a text style (border glyphs).
/// </summary>
public record TextStyleLines(
    string Id,
    string Horizontal,
    string Vertical,
    string? HorizontalSecondary = null,
    string? VerticalSecondary = null,
    string? TopLeft = null,
    string? TopRight = null,
    string? BottomLeft = null,
    string? BottomRight = null
);

/// <summary>
/// A named line type definition with a pattern that repeats along a line.
/// <para>
/// Pattern semantics: positive = draw, negative = skip, zero = point (place a character),
/// -0 = negative zero (skip, used for gap in "- .").
/// </para>
/// </summary>
public record LineTypeDef(
    string Id,
    string Name,
    double[] Pattern
);

/// <summary>
/// Defines the ends style for an axis or similar styled element.
/// Bubble indicates whether the caption should be framed (infill or doubletick).
/// </summary>
public record AxisStyle(
    string Id,
    string Name,
    string TextStyle,
    string Bubble,
    string Ends,
    double Size,
    string LineType,
    string FirstLabel,
    string? Color = null
);

/// <summary>
/// Defines multiple text styles applied in order starting from the Nth character position.
/// </summary>
public record Tabulation(
    string Id,
    string Name,
    IReadOnlyList<int> Labels,
    IReadOnlyList<TextStyle> TextStyles,
    bool Reset = true
);

/// <summary>
/// Defines a table style: frame style for border lines, header style for caption text,
/// default size, and optional padding.
/// </summary>
public record TableStyleDef(
    string Id,
    string Name,
    string FrameStyle,
    string HeaderStyle,
    int DefaultSize = 5,
    int Padding = 3
);

/// <summary>
/// Defines an independent leader construction: polyline path, line character pattern,
/// rail distance, end caption, and start caption.
/// </summary>
public record DimStyle(
    string Id,
    string Name,
    string? Line = null,
    double Rail = 5,
    double LineFrames = 0,
    string? Cap1 = null,
    double Cap1Frame = 0.5,
    string? Cap2 = null,
    double Cap2Frame = 0.5,
    string? TextStyleRef = null,
    string? AxisStyleRef = null,
    string? ArrowStyleRef = null
);

/// <summary>
/// A draft layer containing the ordered replay log of operations.
/// </summary>
public record DraftLayer(
    string Layer,
    string? Name,
    double[] Parameters,
    IReadOnlyList<ReplayOp> Replay,
    StyleBook? Styles = null,
    IReadOnlyList<LineTypeDef>? LineTypes = null,
    IReadOnlyList<LayerGroup>? Groups = null,
    IReadOnlyList<string>? Annotations = null,
    IReadOnlyList<Tabulation>? Tabulations = null,
    IReadOnlyList<TableStyleDef>? TableStyles = null
);

/// <summary>
/// A tag rule maps a tag type AND a preceding-character pattern to a replay sequence.
/// <para>
/// The preceding character is the single char immediately before the current grid position.
/// If PrecedingChar is null, the rule applies when the preceding char matches the tag type name.
/// </para>
/// </summary>
public record TagRule(
    string TagType,
    string? PrecedingChar,
    IReadOnlyList<ReplayOp> Replay
);

/// <summary>
/// A tag type defines a category of tag and its associated rules.
/// </summary>
public record TagType(
    string Name,
    IReadOnlyList<TagRule> Rules
);
