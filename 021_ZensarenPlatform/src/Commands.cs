using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Drawing;

namespace Zensaren.Platform;

/// Arguments the user typed, read (or refused) uniformly by every command.
public static class Args
{
    /// Lengths (m) closer than this count as equal.
    public const double LengthEps = Tolerance.Distance;

    /// Numbers closer than this count as equal.
    public const double Eps = 1e-9;

    public static double Number(JsonObject a, string key)
    {
        if (a[key] is null)
        {
            throw new CommandException($"Missing {key}.");
        }

        // A value that is present but is not a finite number, such as infinity or text, is refused
        // here with the same message as one that is not a number at all.
        return Json.Number(a[key]) is { } v && double.IsFinite(v) ? v : throw new CommandException($"{key} must be a number.");
    }

    public static Vec2 Point(JsonNode? n, string what) {
        if (n is JsonArray { Count: >= 2 } p && Json.Number(p[0]) is { } x && Json.Number(p[1]) is { } y && double.IsFinite(x) && double.IsFinite(y))
        {
            return new Vec2(x, y);
        }

        throw new CommandException($"The {what} is [x, y].");
    }

    /// One point a stored polyline can hold, or none if it cannot hold one — the single definition every stored point
    /// list is read through.
    public static Vec2? TryPoint(JsonNode? n) => n is JsonArray { Count: >= 2 } p && Finite(p, 0) is { } x && Finite(p, 1) is { } y ? new Vec2(x, y) : null;

    /// A point read back with the validation already done (for stored data).
    public static Vec2 PointOf(JsonNode? n) => TryPoint(n).GetValueOrDefault();

    /// [x, y, z], z from the file when
    /// the value represents one and from zero when it must, with nothing outside our vocabulary silently becoming a
    /// vertex.
    public static Vec3? TryPoint3(JsonNode? n, bool needZ = true) =>
        n is JsonArray { Count: >= 2 } p && Finite(p, 0) is { } x && Finite(p, 1) is { } y && (p.Count >= 3 ? Finite(p, 2) : needZ ? null : (double?)0) is { } z
            ? new Vec3(x, y, z) : null;

    /// A stored point list read and checked one point at a time, because a file this program wrote can be damaged by
    /// hand and one bad point cannot cost its neighbours.
    public static List<Vec2> StoredPoints(JsonNode? n) => [.. (n as JsonArray ?? []).OfType<JsonArray>().Select(p => TryPoint(p)).Where(p => p.HasValue).Select(p => p!.Value)];

    /// The same in three dimensions, each point through the one reader.
    public static List<Vec3> StoredPoints3(JsonNode? n, bool needZ = true) => [.. (n as JsonArray ?? []).OfType<JsonArray>().Select(p => TryPoint3(p, needZ)).Where(p => p.HasValue).Select(p => p!.Value)];

    private static double? Finite(JsonArray a, int i) => i < a.Count && Json.Number(a[i]) is { } v && double.IsFinite(v) ? v : null;

    public static Vec2 Point(JsonObject a, string x, string y) => new(Number(a, x), Number(a, y));

    /// The shape a command was given, as the list of its corners: take `points` when the user gave them (in the order
    /// drawn), read it as `x1`/`y1`/`x2`/`y2` as the two opposite corners of a rectangle when they only typed that, and
    /// refuse when `points` is there but is not a list.
    public static IReadOnlyList<Vec2> Points(JsonObject a)
    {
        if (a["points"] is JsonArray list)
        {
            return list.Count == 0
                ? throw new CommandException("points is empty.")
                : [.. list.Select((n, i) => Point(n, $"point {i + 1} of points"))];
        }

        if (a["points"] is not null)
        {
            throw new CommandException("points is a list of [x, y].");
        }

        var c = Point(a, "x1", "y1");
        var d = Point(a, "x2", "y2");
        // The four corners go around the rectangle starting from (x1, y1), e.g. (0,0) and (2,1)
        // give (0,0), (2,0), (2,1), (0,1).
        return [c, new Vec2(d.X, c.Y), d, new Vec2(c.X, d.Y)];
    }

    /// An object id, read both plainly (`id`) and as a list (`ids`) so a compound command can take them all.
    public static IReadOnlyList<string> Ids(JsonObject a)
    {
        // Entries in ids that are not strings are skipped without complaint, while a bad id is not
        // checked.
        var all = a["ids"] is JsonArray ids ? ids.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>().ToList() : [];
        if ((string?)a["id"] is { } one)
        {
            all.Add(one);
        }

        // An id given both as id and in ids is kept once, in the order it first appeared.
        return [.. all.Distinct()];
    }

    /// The bulge of an arc drawn from `start` to `end`, from whichever way the user gave it: a third point on the arc
    /// (`x3`/`y3`), wins over the chord rise (`arc`) — a number of millimetres from the middle of the chord, negative
    /// curving the other way — which over nothing is how a chord is asked for and draws an ordinary line. Checked on
    /// the spot, as everything else is, so a bulge that would wrap the arc around more than once is refused here and
    /// not when the arc is laid out.
    public static double Rise(JsonObject a, Vec2 start, Vec2 end) {
        double chord = (end - start).Length;
        // Either of x3 or y3 being given is enough to take the three-point form, so the missing
        // one is then reported as missing.
        if (a["x3"] is not null || a["y3"] is not null)
        {
            return PathCurve.CheckRise(PathCurve.RiseThrough(start, end, Point(a, "x3", "y3")), chord);
        }

        // When arc is absent or is not a number the rise is 0, which draws a straight chord.
        return Json.Number(a["arc"]) is not { } bulge ? 0 : PathCurve.CheckRise(bulge, chord);
    }

    /// A stored polyline's joint, or none when the record has none; anything else is refused.
    public static JoinStyle? JoinStyle(JsonNode? n) => (string?)n switch
    {
        null => null,
        "butt" => Zensaren.Platform.JoinStyle.Butt,
        "mitre" => Zensaren.Platform.JoinStyle.Mitre,
        _ => throw new CommandException($"A join style is butt or mitre, not „{(string?)n}”."),
    };
}

/// An arc-length parameter into a path's geometry: the point and direction at a station (its position and heading),
/// how long the path is, and its drawn points — the corners a line draws, the points an arc is drawn through — for the
/// summaries to show. Built from a straight polyline or from an already-built curve.
public sealed record ArrayPath(double Length, Func<double, (Vec2 Point, Vec2 Tangent)> At, IReadOnlyList<Vec2> Drawn, bool Closed = false) {
    /// The rise of the line at a station, or none where the line carries no values — the one place `ArrayPath` is read
    /// for it. Built by `Polyline` from the values of the points.
    public Func<double, double?>? Height { get; init; }

    /// A polyline through the points carrying a value at each: a closed line gets its first point again at its end,
    /// a point closer than 1e-9 to the one kept before it is dropped together with its value, and `Height` reads the
    /// value straight between the two points around a station, none where either of them has none.
    public static ArrayPath Polyline(IReadOnlyList<Vec2> points, IReadOnlyList<double?> z, bool closed) {
        var p = points.ToList(); var v = z.ToList();
        // Closing adds a copy of the first point and its value, but only for more than two points
        // that do not already end where they start; with two points a closed line stays open.
        if (closed && p.Count > 2 && (p[0] - p[^1]).Length > 1e-9) { p.Add(p[0]); v.Add(v[0]); }
        var kept = new List<Vec2>(); var val = new List<double?>();
        for (int i = 0; i < p.Count; i++)
        {
            // A point within 1e-9 of the last kept point is dropped along with its value, so val
            // stays the same length as kept and index i names the same point in both.
            if (kept.Count == 0 || (p[i] - kept[^1]).Length > 1e-9) { kept.Add(p[i]); val.Add(v[i]); }
        }
        var path = Polyline(kept);
        var at = new double[kept.Count];
        for (int i = 1; i < kept.Count; i++)
        {
            // at[i] is the distance along the line to kept point i, e.g. points (0,0), (3,4),
            // (3,10) give 0, 5, 11.
            at[i] = at[i - 1] + (kept[i] - kept[i - 1]).Length;
        }

        // Height stays null when no point carries a value, so readers can tell a flat line from
        // one whose values are all missing.
        return path with { Height = val.Any(x => x is not null) ? (s =>
        {
            for (int i = 1; i < kept.Count; i++)
            {
                // The last segment also catches stations past the end, so the clamp below holds
                // the value at the last point there.
                if (s <= at[i] + 1e-9 || i == kept.Count - 1)
                {
                    if (val[i - 1] is not { } from || val[i] is not { } to)
                    {
                        return null;
                    }

                    var len = at[i] - at[i - 1];
                    // A segment of nearly zero length gives the value at its far end instead of
                    // dividing by that length; e.g. values 2 and 4 over a length of 10, read at
                    // 2.5, give 2.5.
                    return len < 1e-12 ? to : from + (to - from) * Math.Clamp((s - at[i - 1]) / len, 0, 1);
                }
            }

            // Reached only when fewer than two points were kept, which the straight Polyline below
            // already refuses.
            return val.FirstOrDefault();
        }) : null };
    }

    public static ArrayPath Polyline(IReadOnlyList<Vec2> points)
    {
        var pts = SectionPaths.Clean(points);
        if (pts.Count < 2)
        {
            throw new CommandException("A path needs two different points.");
        }

        var cum = new double[pts.Count];
        for (int i = 1; i < pts.Count; i++)
        {
            cum[i] = cum[i - 1] + (pts[i] - pts[i - 1]).Length;
        }

        var total = cum[^1];
        Func<double, (Vec2 Point, Vec2 Tangent)> at = s =>
        {
            int i = 0;
            // Stations within 1e-9 of a corner belong to the segment after it, so the tangent
            // there is the outgoing direction; the last segment takes every station beyond it.
            while (i < pts.Count - 2 && s >= cum[i + 1] - 1e-9)
            {
                i++;
            }

            var d = (pts[i + 1] - pts[i]).Normalized();
            // The clamp keeps a station before 0 or past the end on the first or last point, not
            // extended past the line.
            return (pts[i] + d * Math.Clamp(s - cum[i], 0, cum[i + 1] - cum[i]), d);
        };
        // The path counts as closed when its ends are within 1e-6, a looser test than the 1e-9
        // used for dropping repeated points.
        return new ArrayPath(total, at, pts, (pts[0] - pts[^1]).Length < 1e-6);
    }

    /// An already-built curve as an `ArrayPath`: an arc drawn through its points, anything else by its two ends.
    public static ArrayPath Curve(PathCurve c) {
        var total = c.Length;
        var arc = c.IsArc;
        // A non-arc curve reports only its two ends as drawn points, whatever lies between.
        Func<double, (Vec2 Point, Vec2 Tangent)> at = s => (c.PointAt(s), c.TangentAt(s)); return new ArrayPath(total, at, arc ? c.Line(0, c.Length, 0) : [c.Start, c.End]);
    }

    /// The drawn points as a cache key naming which line this is, including what order they are drawn in.
    public string Key => string.Join(";", Drawn.Select(p => (string)$"{Math.Round(p.X, 4)},{Math.Round(p.Y, 4)}"));
}
