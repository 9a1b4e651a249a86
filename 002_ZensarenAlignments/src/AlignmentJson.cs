/*
 * Turns alignment segments into JSON arrays with one object per segment, and turns a horizontal
 * array back into segments. Segment types pass through SegmentTypes in both directions, and the
 * reader falls back to defaults where fields are missing.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Alignments;

public static class AlignmentJson
{
    /// <summary>
    /// The start point is written as an [X, Y] pair, which is the shape ReadHorizontal expects.
    /// </summary>
    public static JsonArray Horizontal(IEnumerable<HorizontalSegment> segments) => new JsonArray(segments.Select(s =>
        (JsonNode)new JsonObject
        {
            ["type"] = SegmentTypes.Ifc(s.Type),
            ["start"] = new JsonArray(s.Start.X, s.Start.Y),
            ["direction"] = s.StartDirection,
            ["startRadius"] = s.StartRadius,
            ["endRadius"] = s.EndRadius,
            ["length"] = s.Length,
            ["gravityCenterLineHeight"] = s.GravityCenterLineHeight,
        }).ToArray());

    public static List<HorizontalSegment>? ReadHorizontal(JsonNode? n)
    {
        // A non-array or an empty array gives null rather than an empty list.
        if (n is not JsonArray a || a.Count == 0) return null;
        // Entries that are not objects are skipped. Segments whose length is missing default to
        // zero and are dropped by the length filter.
        return [.. a.OfType<JsonObject>().Select(o =>
        {
            // An unrecognised type name becomes the enum's default value.
            HorizontalType type = SegmentTypes.Horizontal((string?)o["type"]) ?? default;
            var start = o["start"] as JsonArray;
            return new HorizontalSegment(type,
                start is { Count: >= 2 } ? new Vec2(Json.Number(start[0]) ?? 0, Json.Number(start[1]) ?? 0) : new Vec2(0, 0),
                Json.Number(o["direction"]) ?? 0, Json.Number(o["startRadius"]) ?? 0, Json.Number(o["endRadius"]) ?? 0,
                Json.Number(o["length"]) ?? 0, Json.Number(o["gravityCenterLineHeight"]));
        }).Where(s => s.Length > 1e-9)];
    }

    public static JsonArray Vertical(IEnumerable<VerticalSegment> segments) => new JsonArray(segments.Select(v =>
        (JsonNode)new JsonObject
        {
            ["type"] = SegmentTypes.Ifc(v.Type),
            ["start"] = v.StartDistAlong,
            ["length"] = v.HorizontalLength,
            ["height"] = v.StartHeight,
            ["startGradient"] = v.StartGradient,
            ["endGradient"] = v.EndGradient,
            ["radius"] = v.RadiusOfCurvature,
        }).ToArray());
}
