using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// Whether an outer layer runs past a wall's free ends and turns the corner: none keeps square ends, first wraps layer 1's face, last the last layer's. Read from the wall, else from its type.
public static class WallEndWraps
{
    public const string Key = "wrapEnds";
    public const string None = "none", First = "first", Last = "last";
    public static readonly string[] Values = [None, First, Last];

    /// A JSON node into the value; a missing node stays null, anything else outside the values is refused.
    public static string Parse(JsonNode n)
    {
        if (n is null) return null;
        // Only a JSON string that is one of the three values is accepted; numbers and other
        // strings throw.
        if (n is JsonValue v && v.TryGetValue(out string value) && Values.Contains(value)) return value;
        throw new CommandException("Wrap at free ends is none, first (layer 1's face) or last (the last layer's face).");
    }

    /// Writes the value, or removes the key when the node is missing.
    public static void Set(JsonObject attrs, JsonNode n) { var value = Parse(n); if (value is not null) attrs[Key] = value; else attrs.Remove(Key); }

    /// <summary>
    /// An unknown value on the wall falls back to the type, and an unknown type value falls back to
    /// none.
    /// </summary>
    public static string Of(IModelView m, Entity wall) => wall.Str(Key) is { } s && Values.Contains(s) ? s : Walls.TypeOf(m, wall.Id)?.Str(Key) is { } tv && Values.Contains(tv) ? tv : None;

    internal sealed record Wrapping(int Band, double T, bool AtStart, bool AtEnd, Func<int, double, double> EndX, Func<double, double, Vec2> P, double YMin, double YMax)
    {
        /// What a free end on this side takes off a band other than the carrying one; zero on the carrying band and on an end that isn't wrapped.
        public double Short(int end, Walls.Band b) => b.Index == Band || !(end == 0 ? AtStart : AtEnd) ? 0 : T;

        /// The carrying band's four corners, each wrapped end's corner turned into a three-point run; other bands pass through.
        public List<Vec2>[] Corners(Vec2[] whole, Walls.Band band)
        {
            var parts = whole.Select(p => new List<Vec2> { p }).ToArray();
            // Only a four-corner band that carries the wrap is changed; any other shape passes
            // through untouched.
            if (band.Index != Band || whole.Length != 4) return parts;
            // The band on the YMin face turns its corners on the YMax side, and the reverse for
            // the YMin side.
            var outer = Math.Abs(band.From - YMin) < 1e-9;
            var f = outer ? band.To : band.From;
            var fc = outer ? YMax : YMin;
            // Each wrapped corner becomes three points: the face corner, a point T inside it, and
            // the band's inner edge T inside.
            if (AtEnd) parts[outer ? 2 : 1] = outer
                ? [P(EndX(1, fc), fc), P(EndX(1, fc) - T, fc), P(EndX(1, f) - T, f)]
                : [P(EndX(1, f) - T, f), P(EndX(1, fc) - T, fc), P(EndX(1, fc), fc)];
            if (AtStart) parts[outer ? 3 : 0] = outer
                ? [P(EndX(0, f) + T, f), P(EndX(0, fc) + T, fc), P(EndX(0, fc), fc)]
                : [P(EndX(0, fc), fc), P(EndX(0, fc) + T, fc), P(EndX(0, f) + T, f)];
            return parts;
        }
    }

    internal static Wrapping Of(IModelView m, Entity wall, IReadOnlyList<Walls.Band> bands, (Vec2 Line, EndCut Cut)?[] joined, Func<Walls.Band, (double Via, double Among)>[] corners, IReadOnlyList<LayerExtents.Extent> extents, double length, Func<int, double, double> endX, Func<double, double, Vec2> p)
    {
        var wrap = Of(m, wall);
        // Explicit `layerEnds`, arcs and single-band walls never wrap.
        if (wrap == None || bands.Count < 2 || wall.Attrs["layerEnds"] is not null || PathCurve.Of(wall).IsArc) return null;
        var ordered = bands.OrderBy(b => b.Index).ToList();
        if (wrap == Last) ordered.Reverse();
        // Zero-thickness bands are skipped, so the carrying band is the first real layer from the
        // chosen side.
        var end = ordered.FirstOrDefault(b => b.To - b.From > 1e-9);
        // An end is free only with no join, no corner and no layer extent on that edge.
        bool Free(int end, string edge) => joined[end] is null && corners[end] is null && !extents.Any(x => x.Edge == edge);
        if (end.To - end.From <= 1e-9) return null;
        var lo = bands.Min(b => b.From); var hi = bands.Max(b => b.To);
        var cover = end.To - end.From;
        // The carrying band must be an outer, non-core, full-height layer no thicker than a
        // quarter of the length; for a 4 long wall, cover may be at most 1.
        if (end.Core || end.Z0 is not null || end.Z1 is not null || cover * 4 > length || !(Math.Abs(end.From - lo) < 1e-9 || Math.Abs(end.To - hi) < 1e-9)) return null;
        bool atStart = Free(0, "start"), atEnd = Free(1, "end");
        return !(atStart || atEnd) ? null : new(end.Index, cover, atStart, atEnd, endX, p, lo, hi);
    }
}
