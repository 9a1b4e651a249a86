/*
 * Reads typed settings from JSON objects with fallbacks, merges overrides onto defaults, and lays
 * out runs: covering a length with stock pieces, spacing stations along a span, formatting
 * numbers, and finding an element's plan outline and height range. All members are static and
 * share no state.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.SiteWorks;

/// Helpers for reading settings and laying out runs.
public static class LayoutHelpers
{
    public static double Num(JsonObject o, string key, double fallback) =>
        Json.Number(o?[key]) ?? fallback;

    /// <summary>
    /// Non-numeric and non-positive entries are dropped. If none remain, or the key does not hold
    /// an array, the fallback is returned.
    /// </summary>
    public static double[] Nums(JsonObject o, string key, double[] fallback) =>
        o?[key] is JsonArray a
            && a.Select(x => Json.Number(x)).OfType<double>().Where(x => x > 0).ToArray() is { Length: > 0 } r
                ? r : fallback;

    public static bool Bool(JsonObject o, string key, bool fallback) =>
        o?[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;

    public static string Str(JsonObject o, string key, string fallback) =>
        (string?)o?[key] is { Length: > 0 } s ? s : fallback;

    public static JsonObject Merge(JsonObject defaults, JsonObject over)
    {
        // Works on a deep clone so neither input is changed. Override values replace whole
        // top-level keys and are not merged recursively.
        JsonObject d = defaults.DeepClone() as JsonObject ?? [];
        if (over is not null)
            foreach ((string key, JsonNode? value) in over)
                d[key] = value?.DeepClone();
        return d;
    }

    /// Stock lengths covering a length with the fewest pieces, repeats allowed;
    /// every cmPerPiece centimetres of waste weigh as much as one piece.
    /// Longest first.
    public static List<double> Cover(double length, double[] lengths, double cmPerPiece = 1e6)
    {
        // Lengths become whole centimetres, so the search is an unbounded coin-change table over
        // integer cm.
        int[] pieces = lengths.Select(b => (int)Math.Round(b * 100)).Distinct().Where(u => u > 0).ToArray();
        if (pieces.Length == 0 || length <= 1e-6) return [];
        int target = (int)Math.Ceiling(length * 100 - 1e-6);  // cm, ceiling
        // A fewest-piece cover never needs to exceed the target by more than the longest piece,
        // since dropping any one piece from a longer sum would still cover the target.
        int max = target + pieces.Max();
        // count[i] holds the fewest pieces summing exactly to i cm, and last[i] holds the piece
        // that achieved it, for backtracking.
        int[] count = [.. Enumerable.Repeat(int.MaxValue, max + 1)]; int[] last = new int[max + 1]; count[0] = 0;
        for (int i = 1; i <= max; i++)
            foreach (int p in pieces)
                if (i >= p && count[i - p] != int.MaxValue && count[i - p] + 1 < count[i])
                    (count[i], last[i]) = (count[i - p] + 1, p);
        int best = -1; double cost = double.MaxValue;
        // Example: target 250 with pieces 200 and 100. 250 is unreachable, 300 costs 2 + 50/1e6,
        // and 400 costs more waste, so 300 wins.
        for (int i = target; i <= max; i++)
            if (count[i] != int.MaxValue && count[i] + (i - target) / cmPerPiece is var c && c < cost - 1e-12)
                (cost, best) = (c, i);
        List<double> result = [];
        for (int i = best; i > 0; i -= last[i]) result.Add(last[i] / 100.0);
        return [.. result.OrderByDescending(b => b)];
    }

    /// Evenly spaced stations between two points, inset as far as they fit.
    public static List<double> Spread(double a, double b, double max, double inset)
    {
        double span = b - a;
        if (span <= 1e-6) return [];
        // Inset is clamped to half the span, and stations run from a+i to b-i.
        double i = Math.Min(inset, span / 2), pitch = span - 2 * i;
        if (pitch < 1e-6) return [(a + b) / 2];
        // Example: a=0, b=10, max=3, inset=0.5 gives pitch 9, three intervals and stations at 0.5,
        // 3.5, 6.5 and 9.5.
        int intervals = Math.Max(1, (int)Math.Ceiling(pitch / Math.Max(max, 0.001) - 1e-9));
        return [.. Enumerable.Range(0, intervals + 1).Select(k => a + i + pitch * k / intervals)];
    }

    /// <summary>
    /// Prints at most two decimals using the invariant culture, whatever the current culture is.
    /// </summary>
    public static string M(double v) => ((FormattableString)$"{v:0.##}").ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// Outline of the top face (else the bottom or soffit face) and the height
    /// range of all non-edge faces.
    public static (Vec2[] Outline, double Z0, double Z1)? Extent(IReadOnlyList<ElementFace> faces)
    {
        List<ElementFace> top = [.. faces.Where(f => !f.IsEdge)];
        if (top.Count == 0) return null;
        // Prefers the Top face; otherwise takes the first Bottom or Soffit face.
        ElementFace face = top.FirstOrDefault(f => f.Role == "Top")
            ?? top.FirstOrDefault(f => f.Role is "Bottom" or "Soffit");
        if (face is null) return null;
        // The height range spans the vertices of all non-edge faces, not just the chosen one.
        var z = top.SelectMany(f => f.Outline).Select(p => p.Z).ToList();
        // The outline is projected to XY and put in counter-clockwise order.
        return (Polygon2.EnsureCcw(face.Outline.Select(p => p.Xy).ToList()).ToArray(), z.Min(), z.Max());
    }
}
