using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using static Zensaren.Platform.Args;
using static Zensaren.Platform.ArcOutline;

namespace Zensaren.Platform;

/// <summary>A closed element's outline with an arbitrary number of holes, each a closed
/// polyline in the contour's plane, possibly bowed like the contour's own arcs or running along
/// ellipse edges: the region is the outer ring minus the interior of every hole. They live
/// under <c>attrs["holes"]</c> as an array (empty array or absent key → no holes), with the
/// bows mirrored under <c>"holeArcs"</c> and the ellipse runs under <c>"holeEllipses"</c>.</summary>
public static class OutlineHoles
{
    /// <summary>The attrs key holding the holes: an array, each a point list.</summary>
    public const string Key = "holes";

    /// <summary>The attrs key holding the holes' arc bows: a <see cref="ArcOutline"/> rises array
    /// mirroring <see cref="Key"/> (empty array, a <c>null</c> entry, or an absent key → no arc).</summary>
    public const string ArcsKey = "holeArcs";

    /// <summary>The attrs key holding the holes' ellipse runs: a per-entry <see cref="EllipseEdge"/>
    /// array mirroring <see cref="Key"/> (empty array, a <c>null</c> entry, or an absent key → all
    /// straight/arc).</summary>
    public const string EllipsesKey = "holeEllipses";

    /// <summary>The entity's holes in contour space. Empty when the entity has none.</summary>
    public static IReadOnlyList<Hole> Of(Entity e) =>
        Read(e.Attrs[Key], e.Attrs[ArcsKey], e.Attrs[EllipsesKey]);

    /// <summary>Read the stored arrays: holes with fewer than three points are skipped; each kept
    /// hole takes its bows and ellipse runs when present. <paramref name="ellipses"/> is optional,
    /// so a call without it leaves every run straight or arc.</summary>
    public static IReadOnlyList<Hole> Read(JsonNode? holes, JsonNode? arcs, JsonNode? ellipses = null)
    {
        // A missing or non-array value means no holes.
        if (holes is not JsonArray a) return [];
        var result = new List<Hole>();
        for (var i = 0; i < a.Count; i++)
        {
            var pts = StoredPoints(a[i]);
            // Entries with fewer than three points are skipped, so the indices of the result can
            // drift from the stored ones. Bows and runs are still looked up by the stored index i.
            if (pts.Count >= 3)
                result.Add(new Hole(pts, arcs is JsonArray b && i < b.Count ? Rises(b[i], pts.Count) : null,
                    ellipses is JsonArray c && i < c.Count ? EllipseEdge.Read(c[i], pts.Count) : null));
        }
        return result;
    }

    /// <summary>Every hole's boundary: arc segments render as their circular arcs, straight
    /// segments as chords. Degenerate holes are dropped silently.</summary>
    public static List<IReadOnlyList<Vec2>> Built(Entity e) => [.. Of(e).Select(h => h.Points)];

    /// <summary>Total hole area.</summary>
    public static double Area(Entity e) => Of(e).Sum(h => h.Area);

    /// <summary>Write holes, bows and ellipse runs together. An empty hole list removes all three
    /// keys (the absent key is the valid empty state, like every optional key).</summary>
    public static void Write(JsonObject attrs, IReadOnlyList<Hole> holes)
    {
        // Removing all three keys keeps the stored form free of empty arrays, since an absent key
        // already means no holes.
        if (holes.Count == 0) { attrs.Remove(Key); attrs.Remove(ArcsKey); attrs.Remove(EllipsesKey); return; }
        attrs[Key] = new JsonArray([.. holes.Select(h => new JsonArray([.. h.Corners.Select(p =>
            (JsonNode)new JsonArray(p.X, p.Y))]))]);
        // The arcs array is written only if some hole bows. When present, it holds one entry per
        // hole, straight holes included, so indices stay aligned with the holes.
        if (holes.Any(h => HasArcs(h.Rises)))
            attrs[ArcsKey] = new JsonArray([.. holes.Select(h => (JsonNode)ToJson(h.Rises))]);
        else
            attrs.Remove(ArcsKey);
        // Holes without runs take a null entry, which keeps the array aligned with the holes.
        if (holes.Any(h => h.Ellipses?.Any(x => x is not null) == true))
            attrs[EllipsesKey] = new JsonArray([.. holes.Select(h =>
                (JsonNode?)(h.Ellipses?.Any(x => x is not null) == true
                    ? new JsonArray([.. h.Ellipses.Select(x => x?.ToJson())])
                    : null))]);
        else
            attrs.Remove(EllipsesKey);
    }

    /// <summary>The holes in an args: a <c>holes</c> key replaces all, each with its optional
    /// bows and ellipse runs. No key → <c>null</c>: every existing hole survives the edit.</summary>
    public static List<Hole>? Arg(JsonObject a)
    {
        if (a[Key] is not JsonArray arr) return null;
        var holes = new List<Hole>();
        for (var i = 0; i < arr.Count; i++)
        {
            var pts = StoredPoints(arr[i]);
            // Bows and runs in the args are matched to holes by position, and a missing entry
            // leaves that hole straight.
            var rises = a[ArcsKey] is JsonArray b && i < b.Count ? RisesArg(b[i], pts.Count) : null;
            var ellipses = a[EllipsesKey] is JsonArray c && i < c.Count && c[i] is JsonArray run
                ? run.Select(EllipseEdge.From).ToArray() : null;
            holes.Add(Checked(pts, rises, ellipses));
        }
        return holes;
    }

    /// <summary>One hole with checked points and rises (the shared <see cref="Check"/>'s
    /// diagnostics). Ellipse runs given against the hole's winding are run back, then fitted to
    /// the checked corners by <see cref="EllipseEdge.Fit"/>.</summary>
    public static Hole Checked(IReadOnlyList<Vec2> pts, double[]? rises, IReadOnlyList<EllipseEdge?>? ellipses)
    {
        var (p, r) = Check(pts, rises, "A hole", ellipses, false);
        // The runs are reversed only when one is given per corner and the hole winds clockwise
        // (negative signed area), so they follow the order the checked corners are stored in.
        if (ellipses is not null && ellipses.Count == pts.Count && ellipses.Any(x => x is not null)
            && SignedArea(pts, rises, ellipses) < 0)
            ellipses = ArcOutline.RunBack(ellipses, x => x?.Reversed);
        // Fit runs after the reversal, so the runs are matched to corners that already have the
        // stored winding.
        return new(p, r, EllipseEdge.Fit(p, ellipses));
    }

    /// <summary>Bounds check on holes already validated individually: each one's boundary must sit
    /// inside the outline without crossing it, and no two may cross or contain each other.</summary>
    public static void Fits(IReadOnlyList<Vec2> outer, IReadOnlyList<Hole> holes)
    {
        var b = holes.Select(h => h.Points).ToList();
        for (var i = 0; i < b.Count; i++)
        {
            // Checking every boundary point alone misses an edge that leaves and re-enters the
            // outline, so the edge crossing test is also needed.
            if (!b[i].All(p => Polygon2.Contains(outer, p)) || Crosses(b[i], outer))
                throw new CommandException($"Hole {i + 1} must lie inside the outline.");
            for (var j = 0; j < i; j++)
                if (Crosses(b[i], b[j]) || Polygon2.Contains(b[j], b[i][0]) || Polygon2.Contains(b[i], b[j][0]))
                    throw new CommandException($"Holes {j + 1} and {i + 1} overlap: keep them apart.");
        }
    }

    private static bool Crosses(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        // The modulo joins the last corner back to the first, so the closing edge of each ring is
        // tested too.
        for (var i = 0; i < a.Count; i++) for (var j = 0; j < b.Count; j++)
            if (Polyline2.Crosses(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count])) return true;
        return false;
    }

    /// <summary>Apply the holes in an args to an attrs object; without a <c>holes</c> key the
    /// existing holes are kept. The result is checked against the outline stored under
    /// <paramref name="key"/>/<paramref name="arcsKey"/>; the contour's own <c>ellipses</c> are
    /// read only for the <c>contour</c> outline.</summary>
    public static void Apply(JsonObject attrs, JsonObject a, string key = "contour", string arcsKey = "arcs")
    {
        var before = Read(attrs[Key], attrs[ArcsKey], attrs[EllipsesKey]);
        var given = Arg(a);
        var holes = given is not null
            ? a[EllipsesKey] is null ? Kept(given, before) : given
            : [.. before];
        if (holes.Count > 0)
        {
            var outer = StoredPoints(attrs[key]);
            var rises = ArcOutline.Rises(attrs[arcsKey], outer.Count);
            var ellipses = key == "contour" ? EllipseEdge.Read(attrs["ellipses"], outer.Count) : null;
            // Bowed or elliptic outline edges are expanded to points first, so the holes are
            // tested against the drawn outline rather than its chords.
            Fits(rises is not null || ellipses is not null
                ? ArcOutline.Points(outer, rises, ellipses: ellipses) : outer, holes);
        }
        Write(attrs, holes);
    }

    /// <summary>The given holes, carrying an existing hole's ellipse runs: translated with the
    /// corners when they all moved by the same offset, otherwise kept only where both ends of a
    /// run still lie on it. When nothing carries over, the given hole stands.</summary>
    private static List<Hole> Kept(List<Hole> given, IReadOnlyList<Hole> was) =>
        [.. given.Select((h, k) =>
        {
            // Ellipse runs carry over only when the old hole at the same index has one run per
            // corner; otherwise the given hole stands unchanged.
            if (k >= was.Count || was[k].Ellipses is not { } e || e.Length != h.Corners.Count) return h;
            var d = h.Corners[0] - was[k].Corners[0];
            // When every corner moved by the offset of corner 0 (within 1e-9), the hole was
            // translated, so each ellipse centre shifts by that same offset. Example: corners all
            // moved by (2, 0) move every centre by (2, 0).
            if (h.Corners.Select((p, i) => p - was[k].Corners[i]).All(x => (x - d).Length < 1e-9))
                return h with { Ellipses = [.. e.Select(x => x is null ? null : x with { C = x.C + d })] };
            // Otherwise a run survives only if both of its end corners still lie on the ellipse
            // within 1e-6; any other run falls back to straight or arc.
            EllipseEdge?[] kept = [.. e.Select((x, i) => x is not null && x.Off(h.Corners[i]) < 1e-6
                && x.Off(h.Corners[(i + 1) % h.Corners.Count]) < 1e-6 ? x : null)];
            return kept.Any(x => x is not null) ? h with { Ellipses = kept } : h;
        })];

    /// <summary>The hole index named by the args' <c>hole</c> key, checked against the entity's
    /// holes; <c>null</c> when the key is absent.</summary>
    public static int? Index(JsonObject a, Entity e)
    {
        if (a["hole"] is null) return null;
        var n = Of(e).Count;
        // The index must be a whole number from 0 to n − 1. With n = 3, values 0, 1 and 2 pass,
        // while 3 and 1.5 throw.
        if (Json.Number(a["hole"]) is not { } v || v < 0 || v >= n || v != Math.Floor(v))
            throw new CommandException(n == 0 ? "The element has no hole." : $"Which hole? It has {n}, from 0.");
        return (int)v;
    }

    /// <summary>The entity attrs with hole <paramref name="k"/> replaced by the given corners and
    /// rises, keeping the old ellipse runs whose ends still lie on them, then re-validated against
    /// the outline named by <paramref name="key"/>/<paramref name="arcsKey"/>.</summary>
    public static JsonObject Replaced(Entity e, int k, IReadOnlyList<Vec2> corners,
        IReadOnlyList<double>? rises, string key = "contour", string arcsKey = "arcs")
    {
        var (pts, r) = Check(corners, rises, "A hole", null, false);
        var holes = Of(e).ToList();
        // Old runs are kept only when the corner count is unchanged and both ends of a run still
        // lie on its ellipse.
        var ellipses = holes[k].Ellipses is { } was && was.Length == pts.Count
            ? was.Select((x, i) => x is not null && x.Off(pts[i]) < 1e-6 && x.Off(pts[(i + 1) % pts.Count]) < 1e-6
                ? x : null).ToArray() : null;
        holes[k] = new Hole(pts, r, ellipses is not null && ellipses.Any(x => x is not null) ? ellipses : null);
        var attrs = e.CloneAttrs();
        Write(attrs, holes);
        // An empty args keeps the holes just written and re-runs the fit check against the
        // outline, so an invalid reshape throws before the attrs are returned.
        Apply(attrs, new JsonObject(), key, arcsKey);
        return attrs;
    }

    /// <summary>The entity attrs with a hole given by the args' points appended (and its optional
    /// bows and ellipse runs) — re-validating the whole layout.</summary>
    public static JsonObject Added(Entity e, JsonObject a)
    {
        var pts = Points(a);
        var ellipses = a["ellipses"] is JsonArray run ? run.Select(EllipseEdge.From).ToArray() : null;
        var holes = Of(e).ToList();
        holes.Add(Checked(pts, RisesArg(a["arcs"], pts.Count), ellipses));
        var attrs = e.CloneAttrs();
        Write(attrs, holes);
        // Unlike Replaced, this checks against the default contour and arcs outline.
        Apply(attrs, new JsonObject());
        return attrs;
    }

    /// <summary>The entity attrs with hole <paramref name="k"/> removed.</summary>
    public static JsonObject Removed(Entity e, int k)
    {
        var holes = Of(e).ToList();
        // Holes after k shift down by one index. No fit check is needed, because removing a hole
        // cannot create an overlap.
        holes.RemoveAt(k);
        var attrs = e.CloneAttrs();
        Write(attrs, holes);
        return attrs;
    }

    /// <summary>Whether the given points lie in an element's material: every point inside the
    /// outline, and none inside the entity's holes. An element without a boundary offers
    /// nothing.</summary>
    public static bool Holds(Entity e, IReadOnlyList<Vec2> pts)
    {
        var outer = BuiltOf(e, "contour", "arcs");
        // An outline with fewer than three points holds nothing. A point inside any hole is
        // excluded.
        return outer is { Count: >= 3 } && pts.All(p => Polygon2.Contains(outer, p))
            && !Built(e).Any(h => pts.Any(p => Polygon2.Contains(h, p)));
    }

    /// <summary>After the outline changes the holes must still fit. Throws otherwise. No-op for
    /// an element without holes.</summary>
    public static void StillFit(Entity e, IReadOnlyList<Vec2> outer)
    {
        var holes = Of(e);
        if (holes.Count > 0) Fits(outer, holes);
    }

    /// <summary>A hole: one closed polyline in an element's contour space.</summary>
    /// <param name="Corners">The closed polyline's corners in contour space.</param>
    /// <param name="Rises">The optional arc-run bows, as an arc outline's — a parallel of the
    /// corners: <c>Rises[i]</c> is the bow of the run out of corner <c>i</c>, 0 on straight runs.</param>
    /// <param name="Ellipses">The optional ellipse runs, a parallel of the corners.</param>
    public sealed record Hole(IReadOnlyList<Vec2> Corners, double[]? Rises, EllipseEdge?[]? Ellipses = null)
    {
        /// <summary>The polyline as the contour space draws it: each arc run's circular arc.</summary>
        public IReadOnlyList<Vec2> Points => Rises is null && Ellipses is null ? Corners : ArcOutline.Points(Corners, Rises, ellipses: Ellipses);
        /// <summary>
        /// The magnitude is taken, so the area does not depend on winding.
        /// </summary>
        public double Area => Math.Abs(SignedArea(Corners, Rises, Ellipses));
        public double Perimeter => ArcOutline.Perimeter(Corners, Rises, Ellipses);
    }
}
