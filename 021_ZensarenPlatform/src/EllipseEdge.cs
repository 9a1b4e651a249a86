using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// An elliptical edge of a contour, stored under the `ellipses` attribute as one slot per corner: slot i is the
/// edge from corner i to corner i+1, or null for a straight one.
///
/// The ellipse is C + M·cos t + N·sin t, where N is M turned a quarter turn and scaled by Ratio. The parameter t
/// runs in the drawn direction and grows when Ccw. An edge counts only while both of its corners lie on its
/// ellipse to within 1e-6.
/// </summary>
public sealed record EllipseEdge(Vec2 C, Vec2 M, double Ratio, bool Ccw)
{
    public const string Key = "ellipses";

    public Vec2 N => new Vec2(-M.Y, M.X) * Ratio;                  // M turned 90°, scaled by Ratio

    public double A => M.Length; public double B => A * Math.Abs(Ratio);

    public Vec2 At(double t) => C + M * Math.Cos(t) + N * Math.Sin(t);

    /// <summary>
    /// u and v are p's coordinates along M and N, so for example p = C + N gives u = 0, v = 1 and t
    /// = π/2, matching At.
    /// </summary>
    public double Param(Vec2 p) { var d = p - C; return Math.Atan2(Vec2.Dot(d, N) / Vec2.Dot(N, N), Vec2.Dot(d, M) / Vec2.Dot(M, M)); }

    /// <summary>How far p sits off this ellipse: the distance of its normalized radius from 1, scaled by the
    /// semi-major axis.</summary>
    public double Off(Vec2 p) { var d = p - C; var u = Vec2.Dot(d, M) / Vec2.Dot(M, M); var v = Vec2.Dot(d, N) / Vec2.Dot(N, N); return Math.Abs(Math.Sqrt(u * u + v * v) - 1) * A; }

    static double Norm(double t) => t - 2 * Math.PI * Math.Floor(t / 2 * Math.PI == 0 ? 0 : t / (2 * Math.PI));

    /// <summary>From a's parameter to b's, in the drawn direction: Ccw grows t; the sweep's size sits in (0, 2π].</summary>
    public (double From, double Swept) Span(Vec2 a, Vec2 b)
    {
        var t = Param(a); var u = Param(b);
        // The sweep sign follows the drawn direction, so a Ccw edge measures u − t and the other
        // measures t − u.
        var swept = Norm(Ccw ? u - t : t - u);
        // Equal start and end parameters mean the edge goes once all the way round, not zero
        // length.
        if (swept < 1e-12) swept = 2 * Math.PI;
        // The sign carries the direction: negative means t falls from a to b.
        return (t, Ccw ? swept : -swept);
    }

    /// <summary>This ellipse's outline from a to b, its ends pinned exactly to a and b.</summary>
    public List<Vec2> Points(Vec2 a, Vec2 b)
    {
        var (t, swept) = Span(a, b);
        // The sampled ends can miss a and b by rounding, so they are overwritten to keep
        // neighbouring edges joined.
        var pts = Chords.EllipseArc(C, M, Ratio, t, swept, 2);                // the corners pinned exact below
        pts[0] = a; pts[^1] = b;
        return pts;
    }

    /// <summary>This arc's signed area term: the closed integral is the ellipse's whole area, π·A·B = π·Cross(M, N),
    /// and a sweep s sweeps s/2π of it.</summary>
    public double AreaTerm(Vec2 a, Vec2 b) => (Vec2.Cross(C, b - a) + Vec2.Cross(M, N) * Span(a, b).Swept) / 2;

    /// <summary>Arc length ∫|dP/dt| over this sweep by five-point Gauss–Legendre on pieces of at most π/16 (eight
    /// pieces at least): |dP/dt| = |−M·sin t + N·cos t| has no closed antiderivative, but it is smooth.</summary>
    public double Length(Vec2 a, Vec2 b)
    {
        var (t, swept) = Span(a, b);
        // A full turn of 2π gives 32 pieces; a quarter turn of π/2 would give 4, so it is raised
        // to the floor of 8.
        var k = Math.Max(8, (int)Math.Ceiling(Math.Abs(swept) / (Math.PI / 16)));
        // These are the five-point rule's nodes and weights on [−1, 1]; the weights sum to 2.
        double[] x = [-0.9061798459386640, -0.5384693101056831, 0, 0.5384693101056831, 0.9061798459386640], w = [0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891];
        var h = swept / k; double s = 0;
        for (var i = 0; i < k; i++)
        {
            var mid = t + h * (i + 0.5);
            for (var j = 0; j < 5; j++)
            {
                // h/2 stretches [−1, 1] onto one piece around its midpoint.
                var u = mid + h / 2 * x[j];
                s += w[j] * (M * -Math.Sin(u) + N * Math.Cos(u)).Length;
            }
        }
        // h is negative for a clockwise sweep, so the sum is made positive at the end.
        return Math.Abs(s * h / 2);
    }

    /// <summary>
    /// Same ellipse traced the other way; Fit also runs the slots backwards when it uses this.
    /// </summary>
    public EllipseEdge Reversed => this with { Ccw = !Ccw };

    // Rounded on disk: nine places for the centre and the major axis, twelve for the ratio.
    public JsonObject ToJson() => new() { ["c"] = new JsonArray(Math.Round(C.X, 9), Math.Round(C.Y, 9)),
        ["m"] = new JsonArray(Math.Round(M.X, 9), Math.Round(M.Y, 9)), ["ratio"] = Math.Round(Ratio, 12), ["ccw"] = Ccw };

    /// <summary>
    /// A ratio or major axis of 1e-9 or less, or a negative ratio, reads as no edge. A missing or
    /// non-bool ccw reads as true.
    /// </summary>
    public static EllipseEdge? From(JsonNode? n) =>
        n is JsonObject o && o["c"] is JsonArray c && c.Count >= 2 && o["m"] is JsonArray m && m.Count >= 2
        && Json.Number(c[0]) is { } cx && Json.Number(c[1]) is { } cy && Json.Number(m[0]) is { } mx && Json.Number(m[1]) is { } my
        && Json.Number(o["ratio"]) is { } r && r > 1e-9 && Math.Sqrt(mx * mx + my * my) > 1e-9
            ? new EllipseEdge(new Vec2(cx, cy), new Vec2(mx, my), r, o["ccw"] is not JsonValue v || !v.TryGetValue<bool>(out var ccw) || ccw) : null;

    /// <summary>One per corner, or null when none of them reads — slot i being the edge from corner i to i+1.</summary>
    public static EllipseEdge?[]? Read(JsonNode? n, int corners)
    {
        // Zero corners or a missing array give null.
        if (n is not JsonArray a || corners == 0) return null;
        var edges = new EllipseEdge?[corners];
        // Entries past the corner count are ignored, and slots past the array's end stay straight.
        for (var i = 0; i < corners && i < a.Count; i++) edges[i] = From(a[i]);
        return edges.Any(x => x != null) ? edges : null;
    }

    public static EllipseEdge?[]? Of(Entity e, string key = "contour") => Read(e.Attrs[Key], Args.StoredPoints(e.Attrs[key]).Count);

    public static void Write(JsonObject attrs, IReadOnlyList<EllipseEdge?>? edges)
    {
        // With no elliptical slot left the attribute is dropped, so a straight contour carries
        // none.
        if (edges == null || edges.All(x => x == null)) attrs.Remove(Key); else attrs[Key] = new JsonArray([.. edges.Select(x => x?.ToJson())]);
    }

    /// <summary>A closed outline's first ellipse: its four corners about c at major and major·ratio.</summary>
    public static (List<Vec2> corners, EllipseEdge?[] edges) Whole(Vec2 c, Vec2 major, double ratio)
    {
        // The negated tests also reject NaN.
        if (!(major.Length > 1e-4) || !(ratio > 1e-6)) throw new CommandException("An ellipse's semi-axes are lengths above nothing.");
        var e = new EllipseEdge(c, major, ratio, true);
        // Corners at t = 0, π/2, π and 3π/2 are C+M, C+N, C−M and C−N. All four slots share one
        // ellipse, each covering a quarter turn.
        return ([.. Enumerable.Range(0, 4).Select(k => e.At(k * Math.PI / 2))], [e, e, e, e]);
    }

    /// <summary>The given edges checked against the corners: one per corner, each with both of its corners on its
    /// ellipse to 1e-6, as given or run backwards; null when none is given.</summary>
    public static EllipseEdge?[]? Fit(IReadOnlyList<Vec2> corners, IReadOnlyList<EllipseEdge?>? given)
    {
        if (given == null || given.All(x => x == null)) return null;
        var n = corners.Count;
        // The last slot closes onto corner 0.
        bool ok(EllipseEdge?[] edges) => edges.Select((x, i) => x == null || x.Off(corners[i]) < 1e-6 && x.Off(corners[(i + 1) % n]) < 1e-6).All(x => x);
        // A count that differs from the corners skips both tries and throws.
        if (given.Count == n) { var f = given.ToArray(); if (ok(f)) return f; var r = ArcOutline.RunBack(given, x => x?.Reversed); if (ok(r)) return r; }
        throw new CommandException("An elliptical edge's corners must lie on its ellipse.");
    }

    public static EllipseEdge?[]? Arg(JsonObject a, IReadOnlyList<Vec2> corners, Entity? was)
    {
        // An explicit ellipses argument wins. Entries that don't read become straight slots before
        // the check.
        if (a[Key] is JsonArray ja) return Fit(corners, [.. ja.Select(From)]);
        // With no argument, the previous entity's edges carry over only while the corner count is
        // unchanged.
        if (was == null || Of(was, "contour") is not { } es || es.Length != corners.Count) return null;
        var n = corners.Count;
        // An edge whose corners moved off its ellipse falls back to straight instead of throwing.
        var kept = es.Select((x, i) => x != null && x.Off(corners[i]) < 1e-6 && x.Off(corners[(i + 1) % n]) < 1e-6 ? x : null).ToArray();
        return kept.Any(x => x != null) ? kept : null;
    }
}
