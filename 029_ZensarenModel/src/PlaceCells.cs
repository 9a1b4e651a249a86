using System.Text.Json.Nodes;

namespace Zensaren.Model;

/// Spatial index keys for elements, by element class and square cell, with a whole-class bucket as fallback.
public static class PlaceCells
{
    /// Length in storage units of each retrieval cell's side.
    public const double Size = 2.0;
    /// A span that would need more cells than this falls back to its whole class.
    private const int MaxCells = 4096;
    /// <summary>
    /// Every key this class hands out begins with this prefix, which is what IsKey tests for.
    /// </summary>
    private const string Prefix = "place:";
    private static readonly HashSet<string> Classes = new() { IfcClass.Wall };
    private static readonly string[] PlaceKeys = { "arc", "baseOffset", "height", "top", "topOffset", "thickness" };

    public static bool IsKey(string key) => key.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// The whole-class bucket, such as "place:IfcWall:*", is owned by spans too large to list cell
    /// by cell and is read by every probe.
    /// </summary>
    public static string Wide(string ifcClass) => Prefix + ifcClass + ":*";

    /// Every key owned by `e`: the cells the centre line covers or, when there are too
    /// many, the whole class bucket.
    public static IEnumerable<string> Of(Entity e)
    {
        // Only classes in the set, with both ends parsed as numbers, own keys; anything else owns
        // none.
        if (!Classes.Contains(e.Class) || Axis(e) is not { } axis) return [];
        var (x0, y0, x1, y1) = axis;
        // Arc widens the margin by its absolute value, so a curved wall also claims cells its
        // bulge may reach.
        var arc = Math.Abs(Json.Number(e.Attrs["arc"]) ?? 0);
        return Along(e.Class, x0, y0, x1, y1, arc, false);
    }

    private static (double X0, double Y0, double X1, double Y1)? Axis(Entity e)
    {
        if (e.Attrs["start"] is not JsonArray s || s.Count < 2) return null;
        if (e.Attrs["end"] is not JsonArray n || n.Count < 2) return null;
        return Json.Number(s[0]) is { } x0 && Json.Number(s[1]) is { } y0 && Json.Number(n[0]) is { } x1 && Json.Number(n[1]) is { } y1 ? (x0, y0, x1, y1) : null;
    }

    /// Fingerprint of the data that decides an entity's keys.
    public static ulong Hash(Entity e)
    {
        // FNV-1a offset basis and prime; each text is followed by its length, so "ab"+"c" and
        // "a"+"bc" hash apart.
        var h = 0xcbf29ce484222325UL;
        void Add(ulong t) => h = ModelStore.Mix(h ^ t);
        void Text(string t)
        {
            foreach (var c in t) h = (h ^ c) * 0x100000001b3UL;
            Add((ulong)t.Length);
        }

        Text(e.Id);
        Text(e.Class);
        // Coordinates go in by their exact bits, so 0.0 and -0.0 give different fingerprints.
        if (Axis(e) is var (x0, y0, x1, y1)) foreach (var v in new[] { x0, y0, x1, y1 }) Add((ulong)BitConverter.DoubleToInt64Bits(v));
        foreach (var key in PlaceKeys) Text(e.Attrs[key]?.ToJsonString() ?? "");
        // Only whether "imported" is present counts, never its value.
        Add(e.Attrs["imported"] is null ? 0UL : 1);
        return h;
    }

    /// Whether a change alters any key the entity may come to own. Owner-only changes are
    /// deliberately false.
    public static bool Moved(Entity? before, Entity? after)
    {
        // A missing side or a class change always counts as moved, because the keys can differ
        // without any hash comparison.
        if (before is null || after is null || before.Class != after.Class) return true;
        return Hash(before) != Hash(after);
    }

    /// The keys a probe within `reach` of a segment reads.
    public static IEnumerable<string> Round(string ifcClass, double x0, double y0, double x1, double y1, double reach)
        => Along(ifcClass, x0, y0, x1, y1, reach, true);

    private static IEnumerable<string> Along(string cls, double x0, double y0, double x1, double y1, double margin, bool reader)
    {
        var cx0 = Math.Floor((Math.Min(x0, x1) - margin) / Size);
        var cy0 = Math.Floor((Math.Min(y0, y1) - margin) / Size);
        var cx1 = Math.Floor((Math.Max(x0, x1) + margin) / Size);
        var cy1 = Math.Floor((Math.Max(y0, y1) + margin) / Size);
        // A non-finite bound, or more than MaxCells cells, falls back to one coarse key. For
        // example, a 200 by 200 span gives 101 by 101 cells, which is over 4096.
        if (!double.IsFinite(cx0 + cy0 + cx1 + cy1) || (cx1 - cx0 + 1) * (cy1 - cy0 + 1) > MaxCells)
        {
            // Readers get "class:" plus the class, while owners get the wildcard bucket.
            yield return reader ? "class:" + cls : Wide(cls);
            yield break;
        }
        // Cells in the bounding box are kept only if the segment comes within margin of them; 1e-9
        // absorbs rounding at exact distances.
        for (var x = (long)cx0; x <= (long)cx1; ++x) for (var y = (long)cy0; y <= (long)cy1; ++y) if (Distance(x0, y0, x1, y1, x * Size, y * Size, (x + 1) * Size, (y + 1) * Size) <= margin + 1e-9) yield return $"{Prefix}{cls}:{x},{y}";
        // A reader always adds the wildcard bucket too, so it also sees owners that fell back.
        if (reader) yield return Wide(cls);
    }

    /// Distance from a segment to an axis-aligned rectangle (0 inside).
    private static double Distance(double x0, double y0, double x1, double y1, double rx0, double ry0, double rx1, double ry1)
    {
        double ToRect(double px, double py, double ax, double ay, double bx, double by)
            => Math.Sqrt(Math.Pow(Math.Max(0, Math.Max(ax - px, px - bx)), 2) + Math.Pow(Math.Max(0, Math.Max(ay - py, py - by)), 2));
        var t0 = 0.0; var t1 = 1.0; var dx = x1 - x0; var dy = y1 - y0;
        bool Clip(double p, double q)
        {
            // A segment parallel to this edge stays inside only if its start is already on the
            // inner side.
            if (Math.Abs(p) < 1e-15) return q >= 0;
            var r = q / p;
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }
        double ToSegment(double px, double py)
        {
            var q = dx * dx + dy * dy;
            var s = q > 0 ? Math.Clamp(((px - x0) * dx + (py - y0) * dy) / q, 0, 1) : 0;
            return Math.Sqrt(Math.Pow(x0 + dx * s - px, 2) + Math.Pow(y0 + dy * s - py, 2));
        }
        // Liang-Barsky clipping: if any part of the segment survives all four edges, it touches
        // the rectangle.
        if (Clip(-dx, x0 - rx0) && Clip(dx, rx1 - x0) && Clip(-dy, y0 - ry0) && Clip(dy, ry1 - y0)) return 0;
        // Otherwise the closest pair is an endpoint to the rectangle or a corner to the segment.
        return Math.Min(Math.Min(ToRect(x0, y0, rx0, ry0, rx1, ry1), ToRect(x1, y1, rx0, ry0, rx1, ry1)),
            Math.Min(Math.Min(ToSegment(rx0, ry0), ToSegment(rx1, ry0)), Math.Min(ToSegment(rx0, ry1), ToSegment(rx1, ry1))));
    }
}
