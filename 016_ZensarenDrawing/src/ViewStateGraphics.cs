using System.Text.Json.Nodes;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Drawing;

/// <summary>The graphical override set of view-state JSON v1: the hatch and fill keys, the optional hatch styling
/// and the view-only fields. Values are normalised on read: an unknown hatch align is dropped, an empty line type is dropped and opacities are
/// clamped to 0-100. Consumers such as resolution, SVG and the cut list read this shape rather than re-parsing.</summary>
public sealed record ViewGraphics(
    string? Hatch = null,
    double? HatchScale = null,
    string? Fill = null,
    int? HatchPen = null,
    double? HatchAngle = null,
    string? HatchAlign = null)
{
    /// <summary>The flex fields admissible beside the fixed keys.</summary>
    public static readonly string[] FlexFields = ["hatchColor", "hatchWeight", "hatchLineType", "hatchOpacity", "halftone", "fillOpacity", "backgroundHatch", "cutLine", "separatorLine"];

    public string? HatchColor { get; init; }
    public double? HatchWeight { get; init; }
    public string? HatchLineType { get; init; }
    public double? HatchOpacity { get; init; }
    public bool? Halftone { get; init; }
    public double? FillOpacity { get; init; }
    public BackgroundHatch? BackgroundHatch { get; init; }

    public MaterialLine? CutLine { get; init; }

    /// <summary>The view-level standing separator override.</summary>
    public MaterialLine? SeparatorLine { get; init; }
    /// <summary>
    /// Null when hatchUnits is absent or HatchScale.Parse rejects it.
    /// </summary>
    public HatchUnits? HatchUnits { get; init; }
    /// <summary>
    /// Steps that are not objects or fail to read are skipped; an empty result is stored as null,
    /// never as an empty list.
    /// </summary>
    public IReadOnlyList<ScaleStep>? ByScale { get; init; }

    public static ViewGraphics? From(JsonNode? n)
    {
        // Anything other than a JSON object, including null, yields no override set.
        if (n is not JsonObject o) return null;
        // A present but null "hatch" or "fill" reads as an empty string, so an explicit clear is
        // kept apart from an absent key (null).
        return new(
            o.ContainsKey("hatch") ? (string?)o["hatch"] ?? "" : null,
            Json.Number(o["hatchScale"]),
            o.ContainsKey("fill") ? (string?)o["fill"] ?? "" : null,
            Json.Number(o["hatchPen"]) is { } pen ? (int)pen : null,
            Json.Number(o["hatchAngle"]),
            (string?)o["hatchAlign"] is { } al && Zensaren.Drawing.HatchAlign.All.Contains(al) ? al : null)
        {
            // Each flex field reads independently; a value of the wrong kind or out of range
            // becomes null rather than failing the whole set.
            HatchColor = HexColor.Read(o["hatchColor"]),
            HatchWeight = Json.Number(o["hatchWeight"]) is { } hw && hw > 0 ? hw : null,
            HatchLineType = (string?)o["hatchLineType"] is { Length: > 0 } l ? l : null,
            HatchOpacity = Json.Number(o["hatchOpacity"]) is { } ho ? Math.Clamp(ho, 0d, 100d) : null,
            Halftone = o["halftone"] is JsonValue hv && hv.TryGetValue<bool>(out var h) ? h : null,
            FillOpacity = Json.Number(o["fillOpacity"]) is { } fo ? Math.Clamp(fo, 0d, 100d) : null,
            BackgroundHatch = BackgroundHatch.From(o["backgroundHatch"]),
            CutLine = MaterialLine.From(o["cutLine"]),
            SeparatorLine = MaterialLine.From(o["separatorLine"]),
            HatchUnits = Zensaren.Drawing.Hatch.HatchScale.Parse((string?)o["hatchUnits"]),
            ByScale = o["byScale"] is JsonArray steps
                ? steps.OfType<JsonObject>().Select(ScaleStep.Read).OfType<ScaleStep>().ToList() is { Count: > 0 } v ? v : null
                : null,
        };
    }

    /// <summary>The index and step a concrete scale applies (the first holding step); null where none holds.</summary>
    public (ScaleStep Step, int Index)? StepAt(double? scale) =>
        scale is not { } s || ByScale is null ? null
        : Enumerable.Range(0, ByScale.Count) is var idx && idx.FirstOrDefault(k => ByScale[k].Holds(s), -1) is var i and >= 0
            ? (ByScale[i], i) : null;
}

public sealed record ScaleStep(double? From, double? To, ViewGraphics Fields)
{
    /// <summary>
    /// Both bounds are inclusive with a 1e-9 slack, so a scale of 50 held by a step ending at
    /// 49.9999999999 still matches; a missing bound is open.
    /// </summary>
    public bool Holds(double scale) => (From is not { } from || scale >= from - 1e-9) && (To is not { } to || scale <= to + 1e-9);

    /// <summary>
    /// Nested byScale is cleared so a step carries only flat fields and steps never nest.
    /// </summary>
    public static ScaleStep? Read(JsonObject o) => ViewGraphics.From(o) is { } f ? new(Json.Number(o["from"]), Json.Number(o["to"]), f with { ByScale = null }) : null;
}
