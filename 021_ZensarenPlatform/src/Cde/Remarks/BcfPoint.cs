// The BCF vocabulary, as records — see Remarks.cs.
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Cde.Remarks;

/// <summary>One point in model coordinates.</summary>
public sealed record BcfPoint(double X, double Y, double Z)
{
    public JsonArray ToJson() => new() { X, Y, Z };
    /// <summary>
    /// Only an array of exactly three entries makes a point. An entry that is not a number becomes
    /// 0 instead of failing.
    /// </summary>
    public static BcfPoint? From(JsonNode? n) => n is JsonArray a && a.Count == 3
        ? new(Json.Number(a[0]) ?? 0, Json.Number(a[1]) ?? 0, Json.Number(a[2]) ?? 0) : null;
}
