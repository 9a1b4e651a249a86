using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Drawing;

/// <summary>An area's own fill: a hatch, where it has nothing to fill with
/// of its own.</summary>
public sealed record BackgroundHatch(string? Hatch = null, double? HatchScale = null,
                                     double? HatchAngle = null, string? HatchColor = null,
                                     double? HatchWeight = null)
{
    /// <summary>The hatch read from a dictionary value, or null when the
    /// value is not an object.</summary>
    public static BackgroundHatch? From(JsonNode? n)
    {
        // Unlike a line, an object that sets nothing still gives a hatch, with every member open.
        if (n is not JsonObject o) return null;
        var hatch = (string?)o["hatch"];
        // Scale and weight must be above zero or they stay open; the angle takes any number, so 0
        // and negative angles are kept.
        return new BackgroundHatch(
            hatch is { Length: > 0 } ? hatch : null,
            Json.Number(o["hatchScale"]) is > 0 and var s ? s : null,
            Json.Number(o["hatchAngle"]),
            HexColor.Read(o["hatchColor"]),
            Json.Number(o["hatchWeight"]) is > 0 and var w ? w : null);
    }

    /// <summary>Our hatch under an <paramref name="over"/>: what is set there
    /// wins, the rest is ours.</summary>
    public BackgroundHatch Over(BackgroundHatch? over) => over is null ? this :
        new BackgroundHatch(over.Hatch ?? Hatch,
            over.HatchScale ?? HatchScale, over.HatchAngle ?? HatchAngle,
            over.HatchColor ?? HatchColor, over.HatchWeight ?? HatchWeight);

    /// <summary>The hatch as its dictionary value: an object with its
    /// pattern name and only what else it says.</summary>
    public JsonObject ToJson()
    {
        // The pattern key is always written, as null when unset, so the object is never empty; the
        // other keys appear only when set.
        var o = new JsonObject { ["hatch"] = Hatch };
        if (HatchScale is { } s) o["hatchScale"] = s;
        if (HatchAngle is { } a) o["hatchAngle"] = a;
        if (HatchColor is not null) o["hatchColor"] = HatchColor;
        if (HatchWeight is { } w) o["hatchWeight"] = w;
        return o;
    }
}
