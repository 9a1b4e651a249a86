using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Drawing;

/// <summary>The brief's lines for what a projection frames: the leader to the thing the plan shows but knows
/// nothing about, and the inset around it. An element's own <c>lineWeight</c>/<c>lineColor</c>/<c>lineType</c>
/// override one of these on that one element. What resolves out of that is a <see cref="FramePen"/>, and how
/// it draws is the projection's to decide.</summary>
public static class FrameLines
{
    public const double MinWeight = 0.05;
    public const double MaxWeight = 2;
    public const string CalloutKey = "calloutLine";
    public const string InsetKey = "insetFrame";
    public const string WeightAttr = "lineWeight";
    public const string ColorAttr = "lineColor";
    public const string TypeAttr = "lineType";

    /// <summary>
    /// A weight out of range or not finite reads as absent rather than clamped, so the next source
    /// supplies one. A kept weight rounds to four places, so 0.123456 gives 0.1235.
    /// </summary>
    public static double? WeightOf(JsonNode? v) =>
        Model.Json.Number(v) is { } w && double.IsFinite(w) && w is >= MinWeight and <= MaxWeight
            ? Math.Round(w, 4)
            : null;

    /// <summary>Names only, matched without regard to case against the style book's line types.</summary>
    public static string? TypeOf(JsonNode? v, StyleBook b)
    {
        if (v is not JsonValue j || !j.TryGetValue<string>(out var s) || s.Length == 0) return null;
        // This returns the book's own spelling of the name, not the brief's, and null when none
        // matches.
        return Standards.LineTypeNames(b).FirstOrDefault(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase));
    }

    public static FrameLine? Read(JsonNode? v, StyleBook b)
    {
        if (v is not JsonObject o) return null;
        var l = new FrameLine(WeightOf(o["weight"]), HexColor.Read(o["color"]), TypeOf(o[TypeAttr], b));
        // An object with nothing usable counts as no line, so it never hides the next source.
        return l.Weight is null && l.Color is null && l.LineType is null ? null : l;
    }

    /// <summary>The brief's callout line and inset frame in place of the style book's, when the brief is given.</summary>
    public static StyleBook With(StyleBook b, JsonObject? raw) => raw is null ? b
        : b with { CalloutLine = Read(raw[CalloutKey], b), InsetFrame = Read(raw[InsetKey], b) };

    /// <summary>An element's own line attributes, read under the same rules as the brief's lines; the
    /// element's own attributes come on top of whatever the line already resolved to.</summary>
    public static FrameLine? Own(JsonObject attrs, StyleBook b) =>
        Read(new JsonObject { ["weight"] = attrs[WeightAttr]?.DeepClone(), ["color"] = attrs[ColorAttr]?.DeepClone(), [TypeAttr] = attrs[TypeAttr]?.DeepClone() }, b);

    public static FramePen Resolve(StyleBook b, FrameLine? project, FrameLine? own, FramePen fallback)
    {
        // Each part resolves on its own in the order element, project, fallback, so an element may
        // change only its colour.
        var width = own?.Weight ?? project?.Weight ?? fallback.Width;
        var color = own?.Color ?? project?.Color ?? fallback.Color;
        var type = own?.LineType ?? project?.LineType;
        // A type named by the element or project replaces the fallback's dash. A type whose
        // pattern is null or empty draws continuous.
        var dash = type is null ? fallback.Dash : Standards.DashOf(b, type) is { Length: > 0 } d ? d : null;
        return new FramePen(width, color, dash);
    }
}
