using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Drawing;

/// <summary>How a line is drawn: a colour, a line weight and a line type
/// — each possibly left open, to be settled by what it draws over.</summary>
public sealed record MaterialLine(string? Color = null, double? Weight = null,
                                  string? LineType = null)
{
    /// <summary>The line read from a dictionary value, or null when the
    /// value says nothing (an empty object qualifies too: it asks for nothing).</summary>
    public static MaterialLine? From(JsonNode? n)
    {
        // Anything other than an object, including null or a bare string, reads as saying nothing.
        if (n is not JsonObject o) return null;
        var color = HexColor.Read(o["color"]);
        // Zero, negative or missing weights are dropped, so a weight of 0 leaves the weight open
        // rather than setting a hairline.
        var weight = Json.Number(o["weight"]) is > 0 and var w ? w : (double?)null;
        var type = (string?)o["lineType"];
        // An empty lineType string counts as unset, so it cannot override a type beneath it.
        var line = new MaterialLine(color, weight, type is { Length: > 0 } ? type : null);
        // A line that sets nothing becomes null, so callers never hold an empty line.
        return line is { Empty: false } ? line : null;
    }

    /// <summary>Our line under an <paramref name="over"/>: what is set there
    /// wins, the rest is ours.</summary>
    public MaterialLine Over(MaterialLine? over) => over is null
        ? this
        : new MaterialLine(over.Color ?? Color, over.Weight ?? Weight, over.LineType ?? LineType);

    /// <summary>The line as its dictionary value: an object that keeps only
    /// what it says.</summary>
    public JsonObject ToJson()
    {
        // Unset members are left out, so reading this back gives the same line.
        var o = new JsonObject();
        if (Color is not null) o["color"] = Color;
        if (Weight is { } w) o["weight"] = w;
        if (LineType is not null) o["lineType"] = LineType;
        return o;
    }

    /// <summary>True when it says nothing at all.</summary>
    public bool Empty => Color is null && Weight is null && LineType is null;
}
