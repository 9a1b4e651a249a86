/*
 * Serializes a named line through two points into a JSON object, with points as two-number arrays
 * and an optional ends entry.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Drafting;

/// <summary>
/// A named line in the drawing plane.
/// </summary>
public sealed record Axis(string Tag, Vec2 A, Vec2 B, string? Ends = null)
{
    public Vec2 Dir => (B - A).Normalized();

    public JsonObject ToJson()
    {
        var obj = new JsonObject
        {
            ["tag"] = Tag,
            ["a"]   = new JsonArray((JsonNode)A.X, A.Y),
            ["b"]   = new JsonArray((JsonNode)B.X, B.Y),
        };
        // When Ends is null the "ends" key is left out entirely rather than written as null.
        if (Ends is not null) obj["ends"] = Ends;
        return obj;
    }
}
