using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>
/// Turns linework into reinforcement bars. A sketched line or polyline
/// becomes a bar, named as a known shape where it is one. An element's
/// cut outline in a view, its largest loop, gives a stirrup round it or
/// an open frame along chosen edges, inset by the cover.
/// </summary>
public static class RebarLinework
{
    /// <summary>
    /// This is a bound on the cosine between unit directions, so |cos| &lt; 0.001 accepts corners
    /// within about 0.057 degrees of square.
    /// </summary>
    private const double Square = 0.001; // lengths in metres: 1 mm apart is no apart

    /// <summary>
    /// Name a linework pick as a rebar shape when it is a straight bar,
    /// an L, a U or a rectangular stirrup; anything else comes back as a
    /// polyline. <c>params</c> are in metres, the linework's own unit.
    /// </summary>
    public static JsonObject Recognise(IReadOnlyList<Vec2> pts, bool closed, bool recognise)
    {
        if (recognise)
        {
            if (!closed && pts.Count == 2) return new JsonObject
            {
                ["shape"] = "straight", ["at"] = V(pts[0]),
                ["rotation"] = Angle(pts[1] - pts[0]),
                ["params"] = new JsonObject { ["length"] = Math.Round((pts[1] - pts[0]).Length, 9) }
            };
            if (!closed && pts.Count == 3 && PerpendicularUnit(pts[1] - pts[0], pts[2] - pts[1]))
            {
                var u = pts[1] - pts[0]; var v = pts[2] - pts[1];
                var j = new JsonObject
                {
                    ["shape"] = "L", ["at"] = V(pts[0]), ["rotation"] = Angle(u),
                    ["params"] = new JsonObject { ["a"] = Math.Round(u.Length, 9), ["b"] = Math.Round(v.Length, 9) }
                };
                // A clockwise turn from the first leg to the second marks the L as mirrored.
                if (Cross(u, v) < 0) j["mirrorY"] = true;
                return j;
            }
            // three legs at right angles, both arms the same way and of
            // one length: a U, its back the opening and its arms that length
            if (!closed && pts.Count == 4)
            {
                // Both arms are taken from the back's ends outward, so a positive dot product
                // means they point to the same side of the back.
                var arm1 = pts[0] - pts[1];
                var back = pts[2] - pts[1];
                var arm2 = pts[3] - pts[2];
                // Arm lengths must agree within 0.1 mm.
                if (PerpendicularUnit(arm1, back) && PerpendicularUnit(back, arm2)
                    && Vec2.Dot(arm1, arm2) > 0 && Math.Abs(arm1.Length - arm2.Length) < 1e-4)
                {
                    var j = new JsonObject
                    {
                        ["shape"] = "U", ["at"] = V(pts[1]),
                        ["rotation"] = Angle(back),
                        ["params"] = new JsonObject
                        {
                            ["a"] = Math.Round(back.Length, 9),
                            ["b"] = Math.Round(arm1.Length, 9)
                        }
                    };
                    // The arms turning clockwise from the back mark the shape as mirrored.
                    if (Cross(back, arm1) < 0) j["mirrorY"] = true;
                    return j;
                }
            }
            // a rectangle round a section, as a stirrup
            if (closed && pts.Count == 4
                && Enumerable.Range(0, 4).All(i => PerpendicularUnit(pts[(i + 1) % 4] - pts[i], pts[(i + 2) % 4] - pts[(i + 1) % 4])))
            {
                // A clockwise rectangle is reversed to counter-clockwise, so side b always lies to
                // the left of the first edge and no mirror flag is needed.
                var ring = Polygon2.SignedArea(pts) < 0 ? pts.Reverse().ToList() : pts.ToList();
                // Start the ring at the edge pointing closest to +X (smallest absolute angle), so
                // the rotation stays between -45 and 45 degrees. At an exact 45 degree tie the
                // lower index wins.
                var along = Enumerable.Range(0, 4).OrderBy(i => Math.Abs(Math.Atan2((ring[(i + 1) % 4] - ring[i]).Y, (ring[(i + 1) % 4] - ring[i]).X))).First();
                var start = new List<Vec2>();
                start.AddRange(ring.Skip(along));
                start.AddRange(ring.Take(along));
                ring = start;
                var u = ring[1] - ring[0];
                // This edge runs from ring[0] back along the last side, so b is the side adjacent
                // to a, not the opposite one.
                var n = ring[3] - ring[0];
                return new JsonObject
                {
                    ["shape"] = "stirrup", ["at"] = V(ring[0]), ["rotation"] = Angle(u),
                    ["params"] = new JsonObject { ["a"] = Math.Round(u.Length, 9), ["b"] = Math.Round(n.Length, 9) }
                };
            }
        }
        // the chosen run, relative to its first end; a closed run comes
        // back closed. "at" is that first end.
        List<Vec2> run = closed ? [.. pts, pts[0]] : [.. pts];
        return new JsonObject
        {
            ["shape"] = "polyline", ["at"] = V(run[0]), ["rotation"] = 0,
            ["vertices"] = new JsonArray(run.Select(p => (JsonNode?)V(p - run[0])).ToArray())
        };

        // The angle is in degrees, between -180 and 180.
        static double Angle(Vec2 at) => Math.Round(Math.Atan2(at.Y, at.X) * 180 / Math.PI, 9);

        static double Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;
    }

    /// <summary>
    /// The outer loop of an element's cut in the view, counter-clockwise:
    /// the cut of <paramref name="hostId"/> when given, otherwise the first
    /// cut whose loops hold <paramref name="at"/>.
    /// Null when the view draws nothing or no cut matches.
    /// </summary>
    public static (string elementId, List<Vec2> loop)? Outline(ICommandContext ctx, Entity view, string? hostId, Vec2? at)
    {
        if (Views.Generate(ctx.Query, view).Item1 is not { } dv) return null;
        foreach (DPolygon pd in dv.Cuts)
        {
            if (pd.Loops.Count == 0) continue; // a cut with no loops drops out
            if (hostId != null ? pd.Element != hostId
                : at == null || !Polygon2.Inside(Array.ConvertAll(pd.Loops.ToArray(), l => l.ToArray()), at.Value)) continue;
            // The loop with the largest absolute area is taken as the outer boundary, and the
            // other loops are dropped.
            var loop = pd.Loops.OrderByDescending(l => Math.Abs(Polygon2.SignedArea(l))).First().ToList();
            if (Polygon2.SignedArea(loop) < 0) loop.Reverse();
            return (pd.Element, loop);
        }
        return null;
    }

    /// <summary>
    /// Along an element's outline, inset by the cover. No edges: one
    /// stirrup, closed, every corner a bend. With edges: the open frame
    /// along those edges, which must follow one another round the outline.
    /// </summary>
    public static JsonObject AlongOutline(List<Vec2> outer, IReadOnlyList<int>? edges, double inset)
    {
        Vec2[] ring = Polygon2.Offset(outer, [-inset]);
        // The inset can collapse or turn inside out when the cover exceeds half the section, so
        // both cases are rejected.
        if (Math.Abs(Polygon2.SignedArea(ring)) < 1e-6 || Polygon2.SignedArea(ring) < 0)
            throw new CommandException("The element is too small for the cover and the bar.");
        // Null edges, or at least as many edges as the outline has, give the full closed stirrup.
        if (edges == null || edges.Count >= outer.Count)
            return Recognise([.. ring], true, true);
        // the outer vertex ordering and the inset ring share a rotation
        // (Polygon2.Offset preserves it), so vertex i starts outer edge i
        int n = outer.Count;
        // Indices wrap in both directions, so with n = 4 an edge of -1 becomes 3 and 5 becomes 1.
        // Duplicates merge.
        var picked = edges.Select(i => (i % n + n) % n).ToHashSet();
        // The run starts at a picked edge whose predecessor is not picked. Only an empty pick
        // finds none here, and it falls back to a stirrup.
        int start = Enumerable.Range(0, n).FirstOrDefault(i => picked.Contains(i) && !picked.Contains((i - 1 + n) % n), -1);
        if (start < 0) return Recognise([.. ring], true, true);
        var run = new List<Vec2> { ring[start] };
        // Each consecutive picked edge adds its end vertex. For example, picked {3, 0} with n = 4
        // gives ring[3], ring[0], ring[1].
        for (int k = 0; k < n && picked.Contains((start + k) % n); k++)
            run.Add(ring[(start + k + 1) % n]);
        // A gap leaves some picked edges unwalked, so the vertex count falls short of the pick.
        if (run.Count - 1 != picked.Count)
            throw new CommandException("The edges chosen do not follow one another round the outline.");
        return Recognise(run, false, true);
    }

    public static readonly LineworkConverter Bars = new(
        "rebar", "Reinforcement bars", "rebar", "any",
        ["plan", "section", "elevation", "drafting", "detail"],
        [
            new("diameter", "Diameter", "length", JsonValue.Create(0.012)),
            new("steel", "Steel", "choice", JsonValue.Create("SD40"), RebarShapes.Steels),
            new("hooks", "Hooks at both ends", "choice", JsonValue.Create("none"), ["none", "90", "135", "180"]),
            new("count", "Bars", "number", JsonValue.Create(1)),
            new("recognise", "Recognise straight, L, U and stirrup shapes", "bool", JsonValue.Create(true))
        ],
        (q, view, s, o) =>
        {
            if (s.Kind == "circle") throw new CommandException("A circle is not a bar: draw it as a polyline.");
            // A missing or non-bool "recognise" option counts as true.
            bool recognised = o["recognise"] is not JsonValue v || !v.TryGetValue(out bool b) || b;
            var j = Recognise(s.Points, s.Closed, recognised && s.Kind != "arc"); // an arc is never a recognised shape
            j["viewId"] = view.Id;
            double d = LineworkConversion.Num(o, "diameter") ?? 0.012;
            j["diameter"] = d;
            if ((string?)o["steel"] is { Length: > 0 } st) j["steel"] = st;
            // A count below 1 is left out. Others are rounded, so 2.6 becomes 3.
            if (LineworkConversion.Num(o, "count") is { } c && c >= 1) j["count"] = Math.Round(c);
            if ((string?)o["hooks"] is "90" or "135" or "180" && double.TryParse((string?)o["hooks"], System.Globalization.CultureInfo.InvariantCulture, out double angle))
            {
                var hook = new JsonObject { ["angle"] = angle, ["length"] = RebarRuleSection.HookLength(q.Model, d, angle) };
                // Each end gets its own copy because a JsonNode can belong to only one parent.
                j["hooks"] = new JsonObject { ["start"] = hook.DeepClone(), ["end"] = hook.DeepClone() };
            }
            // The diameter is shown in millimetres, so 0.012 reads as Ø12.
            return [new TableStep("rebar.add", j, $"A {(string?)j["shape"]} bar Ø{Math.Round(d * 1000)} on {view.Name}")];
        },
        "A bar along each line or polyline, a known shape recognised.");

    internal static bool PerpendicularUnit(Vec2 u, Vec2 v)
        => Math.Abs(Vec2.Dot(u.Normalized(), v.Normalized())) < Square;

    internal static JsonArray V(Vec2 p)
        => new(Math.Round(p.X, 9), Math.Round(p.Y, 9));
}
