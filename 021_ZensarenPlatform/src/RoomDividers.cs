namespace Zensaren.Platform;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;

/// <summary>
/// Un séparateur fictif d'une pièce : une entité IfcVirtualElement/BOUNDARY dont le tracé
/// « shape » fait une barrière — tirets dessinés dans la pièce, mais sans surface ni volume. Ses
/// arêtes s'ajoutent aux autres murs pour fermer le tracé de la pièce.
/// </summary>
public static class RoomDividers
{
    public const string Class = "IfcVirtualElement";
    public const string Predefined = "BOUNDARY";
    public const double HalfWidth = 0.0001;   // épaisseur ~0,2 mm
    public const double Reach = 0.005;        // débord de part et d'autre, de quoi sceller le contour

    /// <summary>
    /// A shape that is not an object disqualifies the entity, so later readers of "shape" can index
    /// it.
    /// </summary>
    public static bool Is(Entity e) =>
        e.Class == Class && e.PredefinedType == Predefined && e.Attrs["shape"] is JsonObject;

    static Vec2 P(JsonNode? n) => n is JsonArray { Count: >= 2 } a
        && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y
        ? new(x, y) : throw new CommandException("A point is [x, y].");

    /// <summary>
    /// Coordinates are stored rounded to 9 decimals.
    /// </summary>
    static JsonArray J(Vec2 p) => new((JsonNode)System.Math.Round(p.X, 9), (JsonNode)System.Math.Round(p.Y, 9));

    /// <summary>La forme d'un séparateur, d'après les arguments : un tracé explicite (shape) ou un
    /// tracé nommé (kind : line, polyline, rectangle, arc, circle) avec ses points. Un tracé qui ne
    /// deviendrait rien est refusé.</summary>
    public static JsonObject ShapeOf(JsonObject a)
    {
        // An explicit shape is deep-cloned so the returned object is not attached to the
        // arguments' tree.
        var shape = (a["shape"] as JsonObject)?.DeepClone().AsObject()
            ?? Traced(a);
        // Une forme vide tracerait un virtuel sans géométrie — rien à mesurer, rien à dire.
        var paths = Paths(shape);
        // Every path has to be shorter than 0.01 for the shape to be refused; one long enough path
        // is sufficient.
        if (paths.Count == 0 || paths.All(p => Length(p.Points, p.Closed) < 0.01))
            throw new CommandException("The divider is too short: draw it across the room.");
        return shape;
    }

    static JsonObject Traced(JsonObject a)
    {
        var pts = (a["points"] as JsonArray
            ?? throw new CommandException("Draw the divider: its kind and its points."))
            .Select(P).ToList();
        // With no kind given, two points make a line and any other count makes a polyline.
        var kind = (string?)a["kind"] ?? (pts.Count == 2 ? "line" : "polyline");
        var s = kind switch
        {
            "line" when pts.Count == 2 => new JsonObject
                { ["type"] = "line", ["a"] = J(pts[0]), ["b"] = J(pts[1]) },
            "polyline" when pts.Count >= 2 => new JsonObject
                { ["type"] = "polyline", ["pts"] = new JsonArray(pts.Select(p => (JsonNode)J(p)).ToArray()),
                  ["closed"] = (a["closed"] as JsonValue)?.TryGetValue(out bool c) == true && c },
            "rectangle" when pts.Count == 2 => Rectangle(pts[0], pts[1]),
            "arc" when pts.Count == 3 => Arc(pts[0], pts[1], pts[2]),
            // Un cercle tracé à deux points : le centre et un point du pourtour.
            "circle" when pts.Count == 2 => new JsonObject
                { ["type"] = "circle", ["c"] = J(pts[0]), ["r"] = (pts[1] - pts[0]).Length },
            var k when k is "line" or "polyline" or "rectangle" or "arc" or "circle" => throw new CommandException(
                $"A {k} takes {k switch { "polyline" => "two points or more", "arc" => "three points: "
                + "its start, its end and one it passes through", _ => "two points" }}."),
            _ => throw new CommandException(
                $"„{kind}” is not a divider's kind (line, polyline, rectangle, arc, circle).")
        };
        return s;
    }

    static JsonObject Rectangle(Vec2 a, Vec2 b)
    {
        // Two corners sharing an x or a y (within 1e-6) would give a flat rectangle.
        if (System.Math.Abs(a.X - b.X) < 1e-6 || System.Math.Abs(a.Y - b.Y) < 1e-6)
            throw new CommandException("A rectangle needs two opposite corners.");
        // Corners go around in order, so the closed polyline does not cross itself.
        Vec2[] pts = [a, new(b.X, a.Y), b, new(a.X, b.Y)];
        return new JsonObject
        {
            ["type"] = "polyline",
            ["pts"] = new JsonArray(pts.Select(p => (JsonNode)J(p)).ToArray()),
            ["closed"] = true
        };
    }

    static JsonObject Arc(Vec2 s, Vec2 e, Vec2 through)
    {
        static double Sq(Vec2 p) => p.X * p.X + p.Y * p.Y;
        // dt is twice the signed area of the three points, so it is zero exactly when they are
        // collinear and no circumcentre exists.
        var dt = 2 * (s.X * (e.Y - through.Y) + e.X * (through.Y - s.Y) + through.X * (s.Y - e.Y));
        if (System.Math.Abs(dt) < 1e-12)
            throw new CommandException("Three points on a line make no arc: draw a line instead.");
        // Circumcentre of the three points; the radius is then measured from s, and all three are
        // equidistant.
        var c = new Vec2(
            (Sq(s) * (e.Y - through.Y) + Sq(e) * (through.Y - s.Y) + Sq(through) * (s.Y - e.Y)) / dt,
            (Sq(s) * (through.X - e.X) + Sq(e) * (s.X - through.X) + Sq(through) * (e.X - s.X)) / dt);
        double Ang(Vec2 p) => System.Math.Atan2(p.Y - c.Y, p.X - c.X);
        // Le balayage prend, dans le sens trigonométrique, ce qui sépare le point du milieu
        // de ses extrémités.
        static double Norm(double x) { x %= System.Math.Tau; return x < 0 ? x + System.Math.Tau : x; }
        var (a0, a1, am) = (Ang(s), Ang(e), Ang(through));
        // When the through point lies within the counterclockwise sweep from s to e, the arc runs
        // s to e; otherwise it runs e to s, which then holds the through point. Example: s at
        // angle 0, e at π/2, through at π/4 gives Norm(π/4) ≤ Norm(π/2), so start 0 and end π/2.
        var (start, end) = Norm(am - a0) <= Norm(a1 - a0) ? (a0, a1) : (a1, a0);
        return new JsonObject
        {
            ["type"] = "arc", ["c"] = J(c), ["r"] = (s - c).Length, ["start"] = start, ["end"] = end
        };
    }

    /// <summary>Les chemins d'un tracé : chacun, ses points et s'il est fermé — un arc ou un cercle
    /// aplati en cordes, un rectangle fermé.</summary>
    public static List<(IReadOnlyList<Vec2> Points, bool Closed)> Paths(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is not JsonObject s) return [];
        // Malformed points throw CommandException from P. Catching it here turns a broken stored
        // shape into no paths instead of a failure.
        try
        {
            return (string?)s["type"] switch
            {
                "line" => [((IReadOnlyList<Vec2>)new[] { P(s["a"]), P(s["b"]) }, false)],
                "polyline" when (s["pts"] as JsonArray ?? new()).Count < 2 => [],
                "polyline" =>
                [
                    ((IReadOnlyList<Vec2>)((s["pts"] as JsonArray ?? new()).Select(P).ToList()),
                     (s["closed"] as JsonValue)?.TryGetValue(out bool c) == true && c
                     && (s["pts"] as JsonArray)?.Count >= 3)
                ],
                "circle" => Circle(P(s["c"]), Json.Number(s["r"]) ?? 0),
                // Le balayage est dans le sens trigonométrique, partout.
                "arc" => Sweep(P(s["c"]), Json.Number(s["r"]) ?? 0, s),
                _ => []
            };

            static List<(IReadOnlyList<Vec2> Points, bool Closed)> Circle(Vec2 centre, double r)
            {
                if (r <= 1e-6) return [];
                var n = Chords.Circle(r);
                return [((IReadOnlyList<Vec2>)Enumerable.Range(0, n)
                    .Select(i => centre + new Vec2(System.Math.Cos(System.Math.Tau * i / n),
                        System.Math.Sin(System.Math.Tau * i / n)) * r).ToList(), true)];
            }

            static List<(IReadOnlyList<Vec2> Points, bool Closed)> Sweep(Vec2 centre, double r, JsonObject arc)
            {
                if (r <= 1e-6) return [];
                var start = Json.Number(arc["start"]) ?? 0;
                var sweep = ((Json.Number(arc["end"]) ?? 0) - start) % System.Math.Tau;
                // An end equal to the start, or a negative remainder when end < start, is wrapped
                // up by one turn. So start = end draws a whole circle, and start 1, end 0.5 sweeps
                // 2π − 0.5.
                if (sweep <= 1e-12) sweep += System.Math.Tau;  // Un arc va au bout du tour.
                var n = Chords.Count(r, sweep, 1, 0.2617993877991494);
                // n chords need n + 1 points, because an open arc keeps both ends.
                return [((IReadOnlyList<Vec2>)Enumerable.Range(0, n + 1)
                    .Select(i => centre + new Vec2(System.Math.Cos(start + sweep * i / n),
                        System.Math.Sin(start + sweep * i / n)) * r).ToList(), false)];
            }
        }
        catch (CommandException) { return []; }
    }

    /// <summary>La longueur d'un tracé — pour dire qu'il est trop court.</summary>
    static double Length(IReadOnlyList<Vec2> pts, bool closed)
    {
        double l = 0;
        for (var i = 0; i + 1 < pts.Count; i++) l += (pts[i + 1] - pts[i]).Length;
        // The closing segment is added only for more than two points; otherwise a closed pair
        // would be counted twice.
        return closed && pts.Count > 2 ? l + (pts[0] - pts[^1]).Length : l;
    }

    /// <summary>La longueur du tracé d'un séparateur.</summary>
    public static double LengthOf(Entity e)
        => Paths(e.Attrs["shape"]).Sum(p => Length(p.Points, p.Closed));

    /// <summary>Les segments d'un étage donné, dans l'espace du plan.</summary>
    public static List<(Vec2 A, Vec2 B)> Pieces(IModelView m, string storeyId)
    {
        var out_ = new List<(Vec2 A, Vec2 B)>();
        foreach (var e in m.OfClass(Class))
        {
            if (!Is(e)) continue;
            if (Spatial.StoreyOf(m, e.Id)?.Id != storeyId) continue;
            foreach (var (pts, closed) in Paths(e.Attrs["shape"]!))
            {
                // A closed path has one more segment, wrapping from the last point back to the
                // first.
                var n = closed ? pts.Count : pts.Count - 1;
                for (var i = 0; i < n; i++)
                    if ((pts[(i + 1) % pts.Count] - pts[i]).Length >= 1e-6)
                        out_.Add((pts[i], pts[(i + 1) % pts.Count]));
            }
        }
        return out_;
    }

    /// <summary>Les arêtes du contour d'une pièce qui se logent dans le trait d'un séparateur de
    /// l'étage : une arête compte si ses deux bouts sont sur le même segment, à un débord près.</summary>
    public static bool[] Edges(IModelView m, string? storeyId, IReadOnlyList<Vec2> loop)
    {
        var on = new bool[loop.Count];
        // With no storey or fewer than two vertices, every edge is reported as off the dividers.
        if (storeyId is null || loop.Count < 2) return on;
        var pieces = Pieces(m, storeyId);
        if (pieces.Count == 0) return on;
        for (var i = 0; i < loop.Count; i++)
        {
            // Edge i runs from vertex i to the next, wrapping to vertex 0.
            var a = loop[i]; var b = loop[(i + 1) % loop.Count];
            var d0 = b - a;
            if (d0.Length < 1e-9) continue;
            foreach (var (p, q) in pieces)
            {
                var dd = q - p; var L = dd.Length; var u = (q - p) * (1 / L);
                bool dans(Vec2 x)
                {
                    var t = Vec2.Dot(x - p, u);
                    // The 5e-5 perpendicular limit sits inside HalfWidth, and the 0.0053 margin
                    // past each end covers the Reach overhang (0.005) plus a little slack.
                    return System.Math.Abs(Vec2.Cross(u, x - p)) <= 5e-5 && t >= -0.0053 && t <= L + 0.0053;
                }
                if (dans(a) && dans(b)) { on[i] = true; break; }
            }
        }
        return on;
    }

    /// <summary>Une zone calée sur les séparateurs de l'étage : les sommets proches d'un trait y sont
    /// ramenés, puis les sommets doublés ou repliés sont ôtés. Un contour qui n'y survit pas laisse la
    /// zone telle quelle.</summary>
    public static FreeRegion Exact(IModelView m, string storeyId, FreeRegion r)
    {
        var pieces = Pieces(m, storeyId);
        if (pieces.Count == 0) return r;
        var outer = Clean(Snap(r.Outer, pieces));
        // If snapping collapses the outer contour, the zone is returned as given rather than
        // dropped.
        if (outer.Count < 3) return r;
        var islands = r.Islands.Select(i => (IReadOnlyList<Vec2>)Clean(Snap(i, pieces)))
            .Where(i => i.Count >= 3 && System.Math.Abs(Polygon2.SignedArea(i)) > 1e-12).ToList();
        return new FreeRegion(outer, islands);
    }

    static List<Vec2> Snap(IReadOnlyList<Vec2> loop, List<(Vec2 A, Vec2 B)> pieces)
    {
        var snapped = new List<Vec2>(loop.Count);
        for (var i = 0; i < loop.Count; i++)
        {
            var v = loop[i];
            var near = new List<(Vec2 P, Vec2 U, double Off)>();
            foreach (var (p, q) in pieces)
            {
                var len = (q - p).Length;
                var u = (q - p) * (1 / len);
                var t = Vec2.Dot(v - p, u);
                var off = System.Math.Abs(Vec2.Cross(u, v - p));
                // A vertex counts as near within 1.5 × HalfWidth of the line, and along the
                // segment from 0.0052 before it to Reach + 0.0002 past it. This is slightly wider
                // than the strip Areas builds, so vertices traced on the strip's edge are caught.
                if (off <= 0.00015000000000000001 && t >= -0.0052 && t <= len + Reach + 0.0002)
                    near.Add((p, u, off));
            }
            if (near.Count == 0) { snapped.Add(v); continue; }

            // Deux traits qui se croisent tout près : le sommet va à leur croisement.
            Vec2? corner = null;
            // Only line pairs meeting within 0.0003 of the vertex count as a corner. Parallel
            // lines have no intersection and are passed over.
            for (var j = 0; j < near.Count && corner is null; j++)
                for (var k = j + 1; k < near.Count && corner is null; k++)
                    if (Meet(near[j].P, near[j].U, near[k].P, near[k].U) is { } w
                        && (w - v).Length <= 0.00030000000000000003)
                        corner = w;
            if (corner is { } c) { snapped.Add(c); continue; }

            // Sinon, le sommet glisse le long de l'arête la plus en travers du trait le plus proche.
            var (o, d, _) = near.OrderBy(n => n.Off).First();
            var prev = loop[(i - 1 + loop.Count) % loop.Count];
            var next = loop[(i + 1) % loop.Count];
            // Sliding along the edge that crosses the line most steeply keeps the vertex on its
            // own edge. Projecting it would bend the neighbouring edge.
            var edge = new[] { (v - prev).Normalized(), (next - v).Normalized() }
                .OrderByDescending(e => System.Math.Abs(Vec2.Cross(e, d))).First();
            // When both edges run parallel to the line, the vertex is projected straight onto it
            // instead.
            snapped.Add(System.Math.Abs(Vec2.Cross(edge, d)) > 1e-6 && Meet(v, edge, o, d) is { } x
                ? x : o + d * Vec2.Dot(v - o, d));
        }
        return snapped;
    }

    static Vec2? Meet(Vec2 a, Vec2 da, Vec2 b, Vec2 db) => Polyline2.LineIntersection(a, da, b, db);

    static List<Vec2> Clean(List<Vec2> pts)
    {
        var changed = true;
        // The loop stops below three points; the caller then treats the contour as lost.
        while (changed && pts.Count >= 3)
        {
            changed = false;
            for (var i = 0; i < pts.Count && pts.Count >= 3; i++)
            {
                var n = pts.Count;
                // A repeated vertex is dropped. The scan restarts after every removal because the
                // indices have shifted.
                if ((pts[i] - pts[(i + 1) % n]).Length < 1e-9)
                {
                    pts.RemoveAt((i + 1) % n);
                    changed = true;
                    break;
                }
                // When the neighbours on either side coincide, the vertex is a fold-back spike (a,
                // b, a) and is removed.
                if ((pts[(i - 1 + n) % n] - pts[(i + 1) % n]).Length < 1e-9)
                {
                    pts.RemoveAt(i);
                    changed = true;
                    break;
                }
            }
        }
        return pts;
    }

    /// <summary>
    /// Les zones minces des séparateurs d'un étage, une par segment de leurs chemins : un ruban
    /// large de deux fois HalfWidth, prolongé de Reach aux bouts d'un tracé ouvert.
    /// </summary>
    public static IEnumerable<IReadOnlyList<IReadOnlyList<Vec2>>> Areas(IModelView m, string storeyId)
    {
        foreach (var e in m.OfClass(Class))
        {
            if (!Is(e)) continue;
            if (Spatial.StoreyOf(m, e.Id)?.Id != storeyId) continue;
            // Un rectangle fermé : ses quatre segments.
            foreach (var (pts, closed) in Paths(e.Attrs["shape"]!))
            {
                var n = closed ? pts.Count : pts.Count - 1;
                for (var i = 0; i < n; i++)
                {
                    var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                    var d = b - a;
                    if (d.Length < 1e-6) continue;
                    var u = d.Normalized();
                    // Les extrémités d'un tracé ouvert débordent un peu plus pour sceller le contour.
                    var s = a - u * (!closed && i == 0 ? Reach : HalfWidth);
                    var e2 = b + u * (!closed && i == n - 1 ? Reach : HalfWidth);
                    var off = u.Perp * HalfWidth;
                    // Each strip is a region with a single contour and no islands.
                    yield return new IReadOnlyList<Vec2>[] { new[] { s - off, e2 - off, e2 + off, s + off } };
                }
            }
        }
    }
}
