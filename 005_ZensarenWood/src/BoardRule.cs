using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Wood;

/// <summary>A board rule: the layer it applies to and its width and height limits (1.2 and 2.7
/// when the JSON leaves them out).</summary>
public sealed record BoardRule(int Layer, double Width, double Height)
{
    public JsonObject ToJson() => new JsonObject {
        ["layer"] = Layer, ["width"] = Width, ["height"] = Height,
    };

    /// <summary>
    /// Layer is required: without a numeric layer the rule is rejected as null. Width falls back to
    /// 1.2 and height to 2.7 when absent; the layer number is truncated to an int.
    /// </summary>
    public static BoardRule? From(JsonNode? n) => n is JsonObject o && Json.Number(o["layer"]) is { } layer
        ? new BoardRule((int)layer, Json.Number(o["width"]) ?? 1.2, Json.Number(o["height"]) ?? 2.7)
        : null;
}
