using System.Text.Json.Nodes;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;

namespace Zensaren.Drawing;

/// <summary>One entry of the resolved material table the viewer consumes: hatch and fill pattern names, pen, colours,
/// line presentation, joint options and the keep/filter flags.</summary>
public sealed record ResolvedMaterial(string Name, string Hatch, double HatchScale, string Fill, int? HatchPen, bool Membrane, bool DrawJoints,
    string Color, string Source, double HatchAngle = 0, string HatchAlign = "view", bool Joins = true)
{
    /// <summary>
    /// These init-only members are unset when null or false, and Flex and ToJson rely on that.
    /// </summary>
    public string HatchColor { get; init; }
    public double? HatchWeight { get; init; }
    public string HatchLineType { get; init; }
    public double? HatchOpacity { get; init; }
    public bool Halftone { get; init; }
    public double? FillOpacity { get; init; }
    public BackgroundHatch Background { get; init; }
    public MaterialLine CutLine { get; init; }
    public MaterialLine SeparatorLine { get; init; }
    public HatchUnits? HatchUnits { get; init; }
    public (string Kind, int Index)? Step { get; init; }
    public string JoinAs { get; init; }
    public string Standard { get; init; }
    public string GraphicsSet { get; init; }
    public bool KeepsHatch { get; init; }
    public bool KeepsFill { get; init; }
    public bool FilterFill { get; init; }
    public string Filters { get; init; }

    /// <summary>Whether this entry carries any per-material presentation (hatch color/weight/line type/opacity, halftone,
    /// fill opacity, background hatch, cut or separator line) or a keep placement.</summary>
    public bool Flex =>
        HatchColor != null || HatchWeight.HasValue || HatchLineType != null
        || HatchOpacity.HasValue || Halftone || FillOpacity.HasValue || Background != null || CutLine != null || SeparatorLine != null
        || KeepsHatch || KeepsFill;

    /// <summary>The hatch ink this entry paints, using the fallback when no hatch color is set.</summary>
    public string HatchInk(string fallback) => Ink(HatchColor ?? fallback, Halftone, HatchOpacity);

    /// <summary>Composes an ink color with the halftone flag and an opacity in percent.</summary>
    public static string Ink(string color, bool halftone, double? opacity)
    {
        // Halftone mixes at 0.5 before any alpha is applied, so a halftone entry with opacity 40
        // is first mixed and then given alpha 0.4.
        var c = halftone ? HexColor.Mix(color, 0.5) : color;
        // Only an opacity below 100 adds alpha, so 40 becomes 0.4, while null or 100 and above
        // leave the color as is.
        return opacity is < 100 ? HexColor.WithAlpha(c, opacity.Value / 100.0) : c;
    }

    /// <summary>Wire form for the viewer.</summary>
    public JsonObject ToJson()
    {
        // These keys are always written. The optional ones below are added only when set, so the
        // viewer sees a missing key rather than a null.
        var j = new JsonObject
        {
            ["name"] = Name, ["hatch"] = Hatch, ["hatchScale"] = HatchScale, ["fill"] = Fill,
            ["membrane"] = Membrane, ["drawJoints"] = DrawJoints, ["source"] = Source,
            ["hatchAngle"] = HatchAngle, ["hatchAlign"] = HatchAlign, ["joins"] = Joins,
        };
        if (HatchPen is { } pen) j["hatchPen"] = pen;
        if (Color != null) j["color"] = Color;
        if (HatchColor != null) j["hatchColor"] = HatchColor;
        if (HatchWeight is { } weight) j["hatchWeight"] = weight;
        if (HatchLineType != null) j["hatchLineType"] = HatchLineType;
        if (HatchOpacity is { } ho) j["hatchOpacity"] = ho;
        // Only true is written. A missing key stands for false.
        if (Halftone) j["halftone"] = true;
        if (FillOpacity is { } fo) j["fillOpacity"] = fo;
        if (Background != null) j["backgroundHatch"] = Background.ToJson();
        if (CutLine != null) j["cutLine"] = CutLine.ToJson();
        if (SeparatorLine != null) j["separatorLine"] = SeparatorLine.ToJson();
        // This is fully qualified because the record's HatchScale property hides the HatchScale
        // type inside this member.
        if (HatchUnits is { } units) j["hatchUnits"] = Zensaren.Drawing.Hatch.HatchScale.Name(units);
        if (Step is { } step) j["step"] = new JsonObject { ["kind"] = step.Kind, ["index"] = step.Index };
        if (Standard != null) j["standard"] = Standard;
        // The wire key is "set", not the property name.
        if (GraphicsSet != null) j["set"] = GraphicsSet;
        if (Filters != null) j["filters"] = Filters;
        return j;
    }
}
