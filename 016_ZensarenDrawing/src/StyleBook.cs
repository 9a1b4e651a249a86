using Zensaren.Geometry;

namespace Zensaren.Drawing;

/// <summary>
/// The style book: the named text, dimension and axis styles, the ordered tag types, the draft
/// layers and layer groups, and the project's other drawing settings.
/// </summary>
public sealed record StyleBook(
    IReadOnlyList<TextStyle> TextStyles,
    IReadOnlyList<DimStyle> DimStyles,
    IReadOnlyList<AxisStyle> AxisStyles,
    string DefaultAxisStyle,
    IReadOnlyList<TagType> TagTypes,
    IReadOnlyList<DraftLayer> Layers,
    IReadOnlyList<LayerGroup> LayerGroups,
    string LineCap = "round",
    string Units = "mm",
    double? SectionMarkSize = null,
    double? SectionMarkText = null,
    double? ElevationMarkSize = null,
    double? ElevationMarkText = null,
    double? AreaRounding = null,
    IReadOnlyList<double>? Scales = null,
    double? PlanScale = null,
    double? SectionScale = null,
    double? ElevationScale = null,
    IReadOnlyList<LineTypeDef>? LineTypes = null,
    bool SuppressZeros = false,
    int LevelDecimals = 2,
    string LevelZeros = "project",
    bool DimAutoText = true,
    double DimTextLeader = 5,
    IReadOnlyList<TagRule>? TagRules = null,
    IReadOnlyList<TableStyleDef>? TableStyles = null)
{
    /// <summary>The built-in standards, read from the standard files.</summary>
    public static StyleBook Default => Standards.Read(null);

    /// <summary>The ordered named text styles.</summary>
    public IReadOnlyList<TextStyle> TextStyles { get; init; } = TextStyles;

    /// <summary>The ordered named dimension styles.</summary>
    public IReadOnlyList<DimStyle> DimStyles { get; init; } = DimStyles;

    /// <summary>The ordered named axis styles.</summary>
    public IReadOnlyList<AxisStyle> AxisStyles { get; init; } = AxisStyles;

    /// <summary>The name of the default axis style.</summary>
    public string DefaultAxisStyle { get; init; } = DefaultAxisStyle;

    /// <summary>The ordered tag types.</summary>
    public IReadOnlyList<TagType> TagTypes { get; init; } = TagTypes;

    /// <summary>The ordered draft layers.</summary>
    public IReadOnlyList<DraftLayer> Layers { get; init; } = Layers;

    /// <summary>The ordered layer groups.</summary>
    public IReadOnlyList<LayerGroup> LayerGroups { get; init; } = LayerGroups;

    /// <summary>The frame line used for callouts.</summary>
    public FrameLine CalloutLine { get; init; }

    /// <summary>The frame line used for inset frames.</summary>
    public FrameLine InsetFrame { get; init; }

    /// <summary>The project's date format.</summary>
    public string DateFormat { get; init; }

    /// <summary>The scale at or below which floor-slope marks show; null uses 50.</summary>
    public int? FloorSlopeMarks { get; init; }

    /// <summary>The project's drawing language, such as "en" or "en-US".</summary>
    public string DrawingLang { get; init; }

    /// <summary>The format of material keys.</summary>
    public string MaterialKeyFormat { get; init; }

    /// <summary>The clear-height-less-than-threshold setting, or null when unset.</summary>
    public bool? ClearHeightLessThreshold { get; init; }

    /// <summary>Whether the scale is at or below this project's floor-slope-mark threshold.</summary>
    public bool ShowsFloorSlopeMarks(double scale) => scale <= FloorSlopeMarks.GetValueOrDefault(50) + 1e-9;
}
