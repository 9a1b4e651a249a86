using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>How a polygon's edges bulge, and the geometry that follows.</summary>
/// <remarks>
/// An edge's bulge is its rise: its sagitta, the bulge off the chord between its corners, held in
/// metres. Edge <c>i</c> runs from corner <c>i</c> to corner <c>(i + 1) % n</c>; a straight edge has
/// rise 0, and a polygon of straight edges stores no rises at all.
/// </remarks>
public static class ArcOutline
{
    /// <summary>The entity's attribute holding the edges' rises: absent where every edge is straight.</summary>
    public const string Key = "arcs";

    /// <summary>The edge rises from a JSON array read with <see cref="Json.Number"/>, to <paramref name="corners"/> edges.</summary>
    /// <returns>An entry per edge (0 where a stored value is absent or unusable), or <c>null</c> where the array is missing or every edge is straight.</returns>
    public static double[]? Rises(JsonNode? node, int corners)
    {
        // Zero corners gives null rather than an empty array, so callers never see a rise array of
        // length 0.
        if (node is not JsonArray stored || corners == 0) return null;
        var rises = new double[corners];
        var any = false;
        // A stored array shorter than the corner count leaves the remaining edges straight, and
        // entries beyond the corner count are ignored.
        for (int i = 0; i < corners && i < stored.Count; i++)
        {
            var r = Json.Number(stored[i]) ?? 0;
            // Non-finite and near-zero values both count as straight, so one bad entry cannot make
            // the whole outline unusable.
            rises[i] = double.IsFinite(r) && Math.Abs(r) > 1e-6 ? r : 0;
            any |= rises[i] != 0;
        }
        // Null when nothing bulges keeps one rule for callers: null means every edge is straight.
        return any ? rises : null;
    }

    /// <summary>The rises to store: a parallel array for a curved outline, <c>null</c> for one of straight edges.</summary>
    public static JsonArray? ToJson(IReadOnlyList<double>? rises)
        => rises != null && rises.Any(r => Math.Abs(r) > 1e-6)
            ? new JsonArray([.. rises.Select(r => (JsonNode)Math.Round(Math.Abs(r) <= 1e-6 ? 0 : r, 9))])
            : null;

    /// <summary>Sets an entity's edge rises, or removes the attribute where none bulges.</summary>
    public static void Write(JsonObject attrs, IReadOnlyList<double>? rises, string arcsKey = Key)
    {
        if (ToJson(rises) is { } stored) attrs[arcsKey] = stored; else attrs.Remove(arcsKey);
    }

    /// <summary>Whether any of the <paramref name="rises"/> bulges an edge.</summary>
    public static bool HasArcs(IReadOnlyList<double>? rises) => rises?.Any(r => Math.Abs(r) > 1e-6) == true;

    /// <summary>An entity's outline corners, its <c>contour</c> (or another key's points).</summary>
    public static List<Vec2> CornersOf(Entity e, string key = "contour") => Args.StoredPoints(e.Attrs[key]);

    /// <summary>An entity's edge rises, or <c>null</c> where it has none to match its corners.</summary>
    public static double[]? RisesOf(Entity e, string key = "contour", string arcsKey = Key)
        => e.Attrs[arcsKey] is JsonArray stored ? Rises(stored, CornersOf(e, key).Count) : null;

    /// <summary>The points an entity's outline is laid out in: its corners and its arcs divided into straight pieces.</summary>
    /// <remarks>A straight polygon's, or one of fewer than three corners, are its corners.</remarks>
    public static IReadOnlyList<Vec2> BuiltOf(Entity e, string key = "contour", string arcsKey = Key)
    {
        var corners = CornersOf(e, key);
        var ellipses = key == "contour" ? EllipseEdge.Of(e, "contour") : null;
        // Fewer than three corners cannot enclose anything, so the outline is returned unbulged
        // whatever its attributes say.
        if (corners.Count < 3 || RisesOf(e, key, arcsKey) == null && ellipses == null) return corners;
        return Points(corners, RisesOf(e, key, arcsKey), ellipses: ellipses);
    }

    /// <summary>
    /// The rises from an entry's <c>arcs</c>, on the outline's corners: what an operation needs to
    /// reshape it without dropping its arcs, or <c>null</c> where the corners have none.
    /// </summary>
    /// <param name="arcs">The JSON array the entry keeps them in (<see cref="Json.Number"/>-able values, <c>null</c> holes).</param>
    /// <param name="corners">The corner count <paramref name="was"/> must have to be used.</param>
    /// <param name="was">Carried from the entry being reshaped: used where <paramref name="arcs"/> is not an array.</param>
    public static double[]? RisesArg(JsonNode? arcs, int corners, double[]? was = null)
    {
        double[]? rises = arcs is JsonArray stored ? [.. stored.Select(x => Json.Number(x) ?? 0)]
            : was != null && was.Length == corners ? was : null;
        // An array with no bulging entry becomes null, the same as a straight outline.
        return rises is not null && HasArcs(rises) ? rises : null;
    }

    /// <summary>An entity's area, on its swept outline rather than the polygon through its corners.</summary>
    public static double AreaOf(Entity e, string key = "contour", string arcsKey = Key)
        => Math.Abs(SignedArea(CornersOf(e, key), RisesOf(e, key, arcsKey), ellipses: key == "contour" ? EllipseEdge.Of(e, "contour") : null));

    /// <summary>An entity's perimeter, along its arcs.</summary>
    public static double PerimeterOf(Entity e, string key = "contour", string arcsKey = Key)
        => Perimeter(CornersOf(e, key), RisesOf(e, key, arcsKey), ellipses: key == "contour" ? EllipseEdge.Of(e, "contour") : null);

    /// <summary>Edge <paramref name="i"/>'s rise: 0 where the outline has none to say otherwise.</summary>
    private static double At(IReadOnlyList<double>? rises, int i) => rises is not null && i < rises.Count ? rises[i] : 0;

    /// <summary>Edge <paramref name="i"/> of the outline: from corner <paramref name="i"/> to corner <c>(i + 1) % n</c>, bulging by its rise.</summary>
    public static PathCurve Edge(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, int i)
        => new(corners[i], corners[(i + 1) % corners.Count], At(rises, i));

    /// <summary>
    /// The corners and the bulged edges' arcs chord-divided, in order. A straight edge keeps its
    /// corner (and <paramref name="edgeOf"/> its edge); a bulged edge lays an ellipse's span from
    /// <paramref name="ellipses"/> or a circular arc's stations over its chord.
    /// </summary>
    public static List<Vec2> Points(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises,
        List<int>? edgeOf = null, IReadOnlyList<EllipseEdge>? ellipses = null)
    {
        var pts = new List<Vec2>();
        int n = corners.Count;
        for (int i = 0; i < n; i++)
        {
            // An ellipse edge lays its parametric span, not a circular arc.
            if (ellipses != null && i < ellipses.Count && ellipses[i] is { } e)
            {
                var lay = e.Points(corners[i], corners[(i + 1) % n]);
                // The last laid point is skipped: it is the next edge's first corner, which that
                // edge adds itself.
                for (int k = 0; k + 1 < lay.Count; k++) { pts.Add(lay[k]); edgeOf?.Add(i); }
                continue;
            }
            var curve = Edge(corners, rises, i);
            // A straight edge adds only its start corner. Its end is the next edge's start, so no
            // point appears twice.
            if (!curve.IsArc) { pts.Add(corners[i]); edgeOf?.Add(i); continue; }  // straight: the corner, once
            var stations = curve.Stations(0, curve.Length);
            // The last station is dropped for the same reason. The next edge supplies it.
            for (int k = 0; k + 1 < stations.Count; k++)
            {
                // The first station uses the stored corner rather than the computed point, so
                // rounding cannot move the outline's corners.
                pts.Add(k == 0 ? corners[i] : curve.PointAt(stations[k]));  // the corner, exactly
                edgeOf?.Add(i);
            }
        }
        return pts;
    }

    /// <summary>Signed area of the swept outline: the polygon's <see cref="Polygon2.SignedArea"/> corrected by each bulged edge's circular segment (CCW positive).</summary>
    /// <param name="ellipses">Where an edge is an ellipse, its own area term replaces the chord's shoelace term and no circular segment is taken.</param>
    public static double SignedArea(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises,
        IReadOnlyList<EllipseEdge>? ellipses = null)
    {
        double area = Polygon2.SignedArea(corners);
        if (ellipses != null)
            for (int i = 0; i < corners.Count && i < ellipses.Count; i++)
                if (ellipses[i] is { } e) area += e.AreaTerm(corners[i], corners[(i + 1) % corners.Count]) - Vec2.Cross(corners[i], corners[(i + 1) % corners.Count]) / 2;
        if (rises is null) return area;
        for (int i = 0; i < corners.Count; i++)
        {
            // The circular segment is skipped for an ellipse edge, whose area was already replaced
            // above.
            if (ellipses != null && i < ellipses.Count && ellipses[i] != null) continue;
            var curve = Edge(corners, rises, i);
            if (!curve.IsArc) continue;
            double r = curve.Radius, theta = curve.Sweep;
            // The segment between an arc and its chord has area r²/2·(θ − sin θ). A negative rise
            // adds it and a positive rise subtracts it. For example, a CCW circle of radius 1
            // stored by Circle has rises of about −0.293, and each of its four 90° edges adds (π/2
            // − 1)/2 ≈ 0.285. With the square's area of 2, that gives π.
            area -= Math.Sign(curve.Rise) * r * r / 2 * (theta - Math.Sin(theta));
        }
        return area;
    }

    /// <summary>Perimeter of the swept outline.</summary>
    /// <param name="ellipses">An edge's length along its ellipse in place of its circular arc.</param>
    public static double Perimeter(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises,
        IReadOnlyList<EllipseEdge>? ellipses = null)
    {
        double total = 0;
        for (int i = 0; i < corners.Count; i++)
            total +=
                ellipses != null && i < ellipses.Count && ellipses[i] is { } e ? e.Length(corners[i], corners[(i + 1) % corners.Count]) :
                Edge(corners, rises, i).Length;
        return total;
    }

    /// <summary>The rises of the outline run backwards: each edge's rise in the reversed order, negated.</summary>
    public static double[]? Reversed(IReadOnlyList<double>? rises)
        => rises != null ? RunBack(rises, r => -r) : null;

    /// <summary>The edge of the forward outline that the reversed outline's <paramref name="j"/>-th edge runs along.</summary>
    public static int BackEdge(int n, int j) => ((n - 2 - j) % n + n) % n;

    /// <summary>
    /// <paramref name="edges"/> in the direction an outline runs backwards, each turned by
    /// <paramref name="turn"/> where given.
    /// </summary>
    public static T[] RunBack<T>(IReadOnlyList<T> edges, Func<T, T>? turn = null)
    {
        int n = edges.Count;
        // Reversing the direction of travel puts each arc's bulge on the other side, which is why
        // Reversed negates each rise.
        return [.. Enumerable.Range(0, n).Select(j => turn == null ? edges[BackEdge(n, j)] : turn(edges[BackEdge(n, j)]))];
    }

    /// <summary>Coincident corners collapsed (keeping the later edge's rise), arcs clamped to their chords, and degenerate outlines refused: too few corners, no area, or crossing edges.</summary>
    /// <returns>The normalised corners and rises (null where the outline came out straight), run counter-clockwise.</returns>
    /// <param name="ellipses">An ellipse edge keeps its rise at 0: the bulge is the ellipse's own shape.</param>
    /// <param name="what">The thing being made (e.g. "A floor"), worded into every message.</param>
    /// <param name="simple">Whether the corners' polygon must not cross itself.</param>
    public static (List<Vec2> Corners, double[]? Rises) Check(IReadOnlyList<Vec2> pts, IReadOnlyList<double>? rises, string what = "A floor",
        IReadOnlyList<EllipseEdge>? ellipses = null, bool simple = false)
    {
        var v = new List<Vec2>();
        var bulges = new List<double>();
        var edges = new List<EllipseEdge?>();
        for (int i = 0; i < pts.Count; i++)
        {
            double b = At(rises, i);
            var edge = ellipses != null && i < ellipses.Count ? ellipses[i] : null;
            if (!double.IsFinite(b)) throw new CommandException("An edge's arc must be a number.");
            // A corner on top of the one before it: its edge's rise and ellipse take the earlier's place.
            if (v.Count > 0 && (pts[i] - v[^1]).Length <= 1e-6)
            {
                bulges[^1] = b; edges[^1] = edge;
                continue;
            }
            v.Add(pts[i]); bulges.Add(b); edges.Add(edge);
        }

        // A last corner on the first closes the ring: it goes.
        if (v.Count > 1 && (v[0] - v[^1]).Length <= 1e-6)
        {
            v.RemoveAt(v.Count - 1);
            bulges.RemoveAt(bulges.Count - 1);
            edges.RemoveAt(edges.Count - 1);
        }

        if (v.Count < 3) throw new CommandException(what + " needs at least three corners.");
        // Ellipse edges are forced to rise 0. Every other rise is clamped by PathCurve.CheckRise
        // against its own chord length.
        for (int i = 0; i < v.Count; i++) bulges[i] = edges[i] != null ? 0 : PathCurve.CheckRise(bulges[i], (v[(i + 1) % v.Count] - v[i]).Length);
        double[]? curvy = bulges.Any(x => x != 0) ? bulges.ToArray() : null;
        EllipseEdge?[]? elliptical = edges.Any(x => x != null) ? edges.ToArray() : null;
        // The area is taken on the swept outline, so an outline that encloses something only
        // through its arcs is still accepted.
        double area = SignedArea(v, curvy, elliptical);
        if (Math.Abs(area) < 1e-6) throw new CommandException("The outline of " + Lower(what) + " encloses nothing.");
        if (simple && !Simple(v)) throw new CommandException(Crossing(what));
        // Arcs can cross where the straight corners do not, so the laid-out points are tested as
        // well.
        if ((curvy is not null || elliptical is not null) && !Simple(Points(v, curvy, ellipses: elliptical))) throw new CommandException("An arc makes the outline cross itself: a smaller rise.");
        if (area > 0) return (v, curvy);
        // A clockwise outline is reversed. Its rises are reversed and negated too, so each arc
        // keeps bulging the same side.
        v.Reverse();
        return (v, Reversed(curvy));
    }

    /// <summary>What making an outline <paramref name="what"/> says when its edges cross.</summary>
    public static string Crossing(string what) => "The outline of " + Lower(what) + " crosses itself: its edges must not cross.";

    /// <summary>Lower-cases a phrase's first letter, for continuing it inside another's.</summary>
    private static string Lower(string what) => what.Length > 0 ? char.ToLowerInvariant(what[0]) + what[1..] : what;

    /// <summary>Whether a closed outline's edges meet one another in no point but their shared corners.</summary>
    public static bool Simple(IReadOnlyList<Vec2> p)
    {
        int n = p.Count;
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
                if ((i != 0 || j != n - 1) && Polyline2.Crosses(p[i], p[(i + 1) % n], p[j], p[(j + 1) % n]))
                    return false;
        return true;
    }

    /// <summary>The rise of a circular arc of <paramref name="sweep"/> radians between two corners.</summary>
    private static double RiseOf(Vec2 a, Vec2 b, double sweep)
        => -(b - a).Length / 2 * Math.Tan(sweep / 4);

    /// <summary>
    /// Rounds one corner of the outline with a circular arc of a given radius: the edges either side
    /// are cut back and an arc of that radius, tangent to both, inserted between the two cuts.
    /// </summary>
    public static (List<Vec2> Corners, double[] Rises) Fillet(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, int i, double radius)
    {
        if (!(radius > 1e-4) || !double.IsFinite(radius)) throw new CommandException("A fillet's radius is a length above nothing.");
        // The arc must touch both edges at the same distance from the corner. That distance is
        // radius / tan(half the interior angle): at a 90° corner it equals the radius.
        var (t1, t2, sweep) = Cut(corners, rises, i, (u1, u2, half) => radius / Math.Tan(half));
        // Insert turns corner i into the first tangent point, carrying the arc, and adds the
        // second tangent point after it to start the following straight edge.
        return Insert(corners, rises, i, t1, t2, RiseOf(t1, t2, sweep));
    }

    /// <summary>
    /// Cuts a corner of the outline back by <paramref name="distance"/> along each of its edges and
    /// reconnects them with a straight edge: a flat chamfer, for where an arc is not wanted.
    /// </summary>
    public static (List<Vec2> Corners, double[] Rises) Chamfer(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, int i, double distance)
    {
        if (!(distance > 1e-4) || !double.IsFinite(distance)) throw new CommandException("A chamfer's distance is a length above nothing.");
        var (t1, t2, _) = Cut(corners, rises, i, (_, _, _) => distance);
        return Insert(corners, rises, i, t1, t2, 0);
    }

    /// <summary>The points the edges are cut back to, and the bend they turn, where a corner gives way.</summary>
    private static (Vec2 T1, Vec2 T2, double Sweep) Cut(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, int i,
        Func<Vec2, Vec2, double, double> back)
    {
        int n = corners.Count;
        if (i < 0 || i >= n) throw new CommandException($"Which corner? The outline has {n}, from 0.");
        int prev = (i - 1 + n) % n;
        // Only straight edges either side can be cut back along a straight line, so a bulge on
        // either side is refused.
        if (Math.Abs(At(rises, prev)) > 1e-6 || Math.Abs(At(rises, i)) > 1e-6)
            throw new CommandException("Only a corner between two straight edges can be rounded or cut.");
        var a = corners[prev];
        var v = corners[i];
        var b = corners[(i + 1) % n];
        double la = (a - v).Length, lb = (b - v).Length;
        if (la < 1e-6 || lb < 1e-6) throw new CommandException("The corner has an edge of no length.");
        var u1 = (a - v) * (1 / la);
        var u2 = (b - v) * (1 / lb);
        // The dot product is clamped because rounding can push it just past ±1, and Acos would
        // then return NaN.
        double angle = Math.Acos(Math.Clamp(Vec2.Dot(u1, u2), -1, 1));
        if (angle < 1e-4 || Math.PI - angle < 1e-4) throw new CommandException("The corner is straight: there is nothing to round or cut.");
        double back_ = back(u1, u2, angle / 2);
        // The cut must stay short of both edges' far ends, so the corner never runs into a
        // neighbouring corner.
        if (back_ > la - 1e-6 || back_ > lb - 1e-6)
            throw new CommandException($"Too large for the corner: its edges are {la:0.###} m and {lb:0.###} m, and it needs {back_:0.###} m along each.");
        // The bend is π minus the interior angle, signed by which way the path turns. Its sign is
        // what gives the fillet arc's rise its side.
        double sweep = Math.Sign(Vec2.Cross(v - a, b - v)) * (Math.PI - angle);  // the bend, + turning counter-clockwise
        return (v + u1 * back_, v + u2 * back_, sweep);
    }

    /// <summary>The outline with the corner at <paramref name="i"/> moved to <paramref name="t1"/> with <paramref name="rise"/>, and a new corner at <paramref name="t2"/> after it starting a straight edge.</summary>
    private static (List<Vec2> Corners, double[] Rises) Insert(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, int i, Vec2 t1, Vec2 t2, double rise)
    {
        var v = new List<Vec2>(corners);
        // Rises are expanded to one entry per corner, so the insert at i + 1 shifts later edges'
        // rises along with their corners.
        var r = Enumerable.Range(0, corners.Count).Select(k => At(rises, k)).ToList();
        v[i] = t1;
        v.Insert(i + 1, t2);
        r[i] = rise;
        r.Insert(i + 1, 0);
        return (v, r.ToArray());
    }

    /// <summary>The closed outline offset by <paramref name="distance"/>.</summary>
    /// <remarks>
    /// Each edge slides along its normal (an arc to a concentric one); the corners are taken where
    /// the slid edges either side of them meet. A collinear pair of edges just meets in the middle;
    /// one that turns back on itself cannot be offset, and says so. <paramref name="distance"/> 0 is
    /// no movement.
    /// </remarks>
    public static (List<Vec2> Corners, double[]? Rises, List<int> EdgeOf) Offset(
        IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, double distance, IReadOnlyList<EllipseEdge>? ellipses = null)
    {
        if (ellipses != null && ellipses.Any(x => x != null)) return OffsetElliptical(corners, rises, distance, ellipses);
        if (!double.IsFinite(distance)) throw new CommandException("An offset's distance must be a number.");
        int n = corners.Count;
        if (n < 3) throw new CommandException("An outline needs at least three corners.");
        var edgeOf = Enumerable.Range(0, n).ToList();
        // Nothing to slide past: the outline as it stands, no corner joined, none split.
        if (Math.Abs(distance) < 1e-9) return (corners.ToList(), HasArcs(rises) ? Enumerable.Range(0, n).Select(k => At(rises, k)).ToArray() : null, edgeOf);
        double area = SignedArea(corners, rises);                       // CCW positive
        if (Math.Abs(area) < 1e-9) throw new CommandException("The outline encloses nothing.");
        // The normal is mirrored for a clockwise outline, so a given distance moves both windings
        // the same way relative to their inside.
        double sign = area > 0 ? -distance : distance;                  // mirrored for a clockwise outline
        double length = Math.Abs(distance);

        // Each edge slid sideways: the line shifted by sign·normal, the arc to a concentric one.
        var shifted = new Shifted[n];
        for (int i = 0; i < n; i++)
        {
            var e = Edge(corners, rises, i);
            if (e.Chord < 1e-9) throw new CommandException($"Edge {i + 1} has no length.");
            if (!e.IsArc)
            {
                var along = (e.End - e.Start).Normalized();
                var offset = along.Perp * sign;
                shifted[i] = new Shifted(false, e.Start + offset, e.End + offset);
                continue;
            }
            var centre = e.Centre;
            // The radius changes by the offset length, growing or shrinking depending on which
            // side the arc bulges. Start and end are scaled radially so they stay on their own
            // rays from the centre.
            double rb = e.Radius, rc = rb + sign * Math.Sign(e.Rise);
            // A radius that would reach zero or below is refused: the concentric arc would not
            // exist.
            if (rc < 1e-6) throw new CommandException($"Offsetting by {distance:0.###} m shrinks the arc of edge {i + 1} to nothing (its radius is {rb:0.###} m): a smaller distance.");
            shifted[i] = new Shifted(true,
                centre + (e.Start - centre) * (rc / rb),
                centre + (e.End - centre) * (rc / rb),
                centre, rc, e.Rise > 0 ? -1 : 1, e.Sweep);
        }

        // A new corner where the (i−1)-th shifted edge's end and the i-th's start, both from
        // corner i, are joined.
        var zones = new List<Vec2>[n];
        var riseOf = new double[n];
        for (int i = 0; i < n; i++)
        {
            var a = shifted[(i - 1 + n) % n];
            var b = shifted[i];
            var from = a.End;
            var to = b.Start;
            var corner = corners[i];
            // Ends that still coincide need no joining point.
            if ((to - from).Length < 1e-9)
            {
                zones[i] = [from];                                      // the two never parted
                continue;
            }
            if (!a.Arc && !b.Arc)
            {
                var u = (a.End - a.Start).Normalized();                 // the shifted lines cross at one point
                var v = (b.End - b.Start).Normalized();
                double cross = Vec2.Cross(u, v);
                // Parallel shifted lines have no crossing. Lines running the same way meet at the
                // midpoint, while opposite directions mean the outline doubles back.
                if (Math.Abs(cross) < 1e-12)
                {
                    if (Vec2.Dot(u, v) < 0) throw new CommandException($"Corner {i + 1} turns back on itself: the outline cannot be offset there.");
                    zones[i] = [(from + to) * 0.5];                 // the bend was straight
                }
                else zones[i] = [a.Start + u * (Vec2.Cross(b.Start - a.Start, v) / cross)];
                continue;
            }
            // Where the two slid edges cross within their spans, the nearest to the corner.
            Vec2? cross_ = null;
            foreach (var p in Crossings(a, b))
                if (Within(a, p) && Within(b, p) && (cross_ is null || (p - corner).Length < (cross_.Value - corner).Length)) cross_ = p;
            if (cross_ is not null) { zones[i] = [cross_.Value]; continue; }
            var across = (from + to) * 0.5 - corner;
            if (across.Length < 1e-9) throw new CommandException($"Corner {i + 1} turns back on itself: the outline cannot be offset there.");
            // With no crossing, both ends are kept and joined by an arc whose middle lies at the
            // offset distance from the original corner. This rounds that convex corner.
            zones[i] = [from, to];
            riseOf[i] = PathCurve.RiseThrough(from, to, corner + across.Normalized() * length);   // an arc joining the two ends at the distance from the corner
        }

        // The new outline: each corner's surviving point, and each edge's shifted form.
        var ncorners = new List<Vec2>();
        var nrises = new List<double>();
        var nedgeOf = new List<int>();
        for (int i = 0; i < n; i++)
        {
            // A corner joined by an arc contributes an extra corner, the incoming end, carrying
            // the joining arc's rise.
            if (zones[i].Count == 2)
            {
                ncorners.Add(zones[i][0]);
                nrises.Add(riseOf[i]);
                nedgeOf.Add((i - 1 + n) % n);                            // the joining arc goes with the incoming edge
            }
            var from = zones[i][^1];
            var to = zones[(i + 1) % n][0];
            ncorners.Add(from);
            nedgeOf.Add(i);
            var curve = Edge(corners, rises, i);
            if (!shifted[i].Arc)
            {
                // Still running the way the edge ran, or the edge has vanished.
                var offer = to - from;
                // If a straight edge now runs against its original direction, or is shorter than
                // 1e-4, the offset has swallowed it.
                if (offer.Length < 1e-4 || Vec2.Dot(offer, curve.End - curve.Start) <= 0)
                    throw new CommandException($"Offsetting by {distance:0.###} m makes edge {i + 1} vanish: a smaller distance.");
                nrises.Add(0);
            }
            else
            {
                // What is left of the circle's turn between the new corners.
                double offer = Turn(shifted[i], from, to);
                // A remaining turn past halfway into the arc's missing part means the new corners
                // crossed over, so the edge is taken as gone rather than as nearly a full circle.
                if (offer < 1e-6 || offer > curve.Sweep + (2 * Math.PI - curve.Sweep) / 2 || (to - from).Length < 1e-4)
                    throw new CommandException($"Offsetting by {distance:0.###} m makes edge {i + 1} vanish: a smaller distance.");
                // The new rise is the sagitta R·(1 − cos(θ/2)) of the remaining turn on the
                // shifted radius, with the original bulge's sign.
                nrises.Add(Math.Sign(curve.Rise) * shifted[i].Radius * (1 - Math.Cos(offer / 2)));
            }
        }

        var nrisesArr = nrises.Any(x => Math.Abs(x) > 1e-6)
            ? nrises.Select(x => Math.Abs(x) > 1e-6 ? x : 0).ToArray() : null;
        double narea = SignedArea(ncorners, nrisesArr);
        // A flipped winding or a vanishing area means the offset passed the outline's inside.
        if (Math.Sign(narea) != Math.Sign(area) || Math.Abs(narea) < 1e-6)
            throw new CommandException($"Offsetting by {distance:0.###} m leaves nothing of the outline: a smaller distance.");
        if (!Simple(Points(ncorners, nrisesArr)))
            throw new CommandException($"Offsetting by {distance:0.###} m makes the outline cross itself: a smaller distance.");
        return (ncorners, nrisesArr, nedgeOf);
    }

    /// <summary>The points an ellipse edge lays from <paramref name="a"/> towards <paramref name="b"/>:
    /// its boundary over <paramref name="e"/>'s parameter span, divided finely enough that the
    /// boundary slid sideways by <paramref name="y"/> keeps close to the pieces.</summary>
    /// <remarks>The first point is <paramref name="a"/>; <paramref name="b"/> itself is left out.</remarks>
    private static List<Vec2> Laid(EllipseEdge e, Vec2 a, Vec2 b, double y)
    {
        var (t1, dt) = e.Span(a, b);
        var pts = new List<Vec2> { a };
        // The boundary at one parameter, slid sideways by the distance along its normal.
        System.Func<double, Vec2> off = t =>
        {
            // This is the ellipse's tangent at t, flipped to the edge's running direction. Its
            // Perp gives the side that y slides towards.
            var dir = ((e.M * -Math.Sin(t) + e.N * Math.Cos(t)) * (e.Ccw ? 1 : -1)).Normalized();
            return e.At(t) + dir.Perp * y;
        };
        void Lay(double ta, double tb, int depth)
        {
            double tm = (ta + tb) / 2;
            // Recursion stops at depth 12, so one span splits into at most 4096 pieces.
            if (depth < 12 && Polyline2.SegmentDistance(off(tm), off(ta), off(tb)) > 0.03 * 0.03)
            { Lay(ta, tm, depth + 1); Lay(tm, tb, depth + 1); }  // split where the ellipse bends sharply
            else pts.Add(e.At(tb));
        }
        int n = Chords.Ellipse(e.A, e.B, dt, 2);
        for (int k = 0; k < n; k++) Lay(t1 + dt * k / n, t1 + dt * (k + 1) / n, 0);
        // The final point is b, which belongs to the next edge.
        pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    /// <summary>The offset of an outline with ellipse edges: the ellipses laid out as straight pieces,
    /// that polygon offset, and the corners next to an ellipse moved onto its slid boundary.</summary>
    private static (List<Vec2> Corners, double[]? Rises, List<int> EdgeOf) OffsetElliptical(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises,
        double distance, IReadOnlyList<EllipseEdge> ellipses)
    {
        if (!double.IsFinite(distance)) throw new CommandException("An offset's distance must be a number.");
        int n = corners.Count;
        // The sign is taken on the true area with ellipses included, which can differ from the
        // laid polygon's.
        double y = SignedArea(corners, rises, ellipses) > 0 ? -distance : distance;  // mirrored for a clockwise outline
        // The laid polygon: an ellipse edge contributes its pieces (corner to corner), a
        // straight or circular edge its corner; the offset outline is offset from that.
        var pts = new List<Vec2>();
        var laidRises = new List<double>();
        var edgeOf = new List<int>();
        var along = new List<EllipseEdge?>();
        for (int i = 0; i < n; i++)
        {
            if (i < ellipses.Count && ellipses[i] is { } e)
            {
                foreach (var p in Laid(e, corners[i], corners[(i + 1) % n], y))
                { pts.Add(p); laidRises.Add(0); edgeOf.Add(i); along.Add(e); }
                continue;
            }
            pts.Add(corners[i]); laidRises.Add(At(rises, i)); edgeOf.Add(i); along.Add(null);
        }
        var laid = HasArcs(laidRises) ? laidRises : null;
        // The laid polygon has no ellipses, so this calls the plain offset. Its EdgeOf indexes
        // laid edges, not the outline's own edges.
        var (offCorners, offRises, offEdgeOf) = Offset(pts, laid, distance);

        // Where a corner of the offset joins two consecutive laid edges, one of them along an
        // ellipse, it goes where their slid lines meet.
        int count = offCorners.Count, l = pts.Count;
        for (int m = 0; m < count; m++)
        {
            int j = offEdgeOf[m];
            int prev = (j - 1 + l) % l;
            // Only an offset corner sitting between two consecutive laid edges is a true corner.
            // Others were added by joining arcs.
            if (offEdgeOf[(m - 1 + count) % count] != prev) continue;
            if (along[j] == null && along[prev] == null) continue;
            System.Func<int, Vec2, (Vec2 X, Vec2 D)?> dx = (k, p) =>
            {
                if (along[k] is { } e) { double t = e.Param(p); var v = ((e.M * -Math.Sin(t) + e.N * Math.Cos(t)) * (e.Ccw ? 1 : -1)).Normalized(); return (e.At(t) + v.Perp * y, v); }
                // A circular laid edge has no single line to meet, so that corner keeps the plain
                // offset's point.
                if (Math.Abs(At(laid, k)) > 1e-6) return null;
                var d = (pts[(k + 1) % l] - pts[k]).Normalized(); return (p + d.Perp * y, d);
            };
            if (dx(prev, pts[j]) is not { } a || dx(j, pts[j]) is not { } b) continue;
            double den = Vec2.Cross(a.D, b.D);
            // Parallel directions have no crossing, so the point slid off the second edge is used
            // instead.
            offCorners[m] = Math.Abs(den) < 1e-9 ? b.X : a.X + a.D * (Vec2.Cross(b.X - a.X, b.D) / den);
        }
        if (!Simple(Points(offCorners, offRises))) throw new CommandException($"Offsetting by {distance:0.###} m makes the outline cross itself: a smaller distance.");
        // Laid-edge indices are mapped back to the original outline's edges.
        return (offCorners, offRises, offEdgeOf.Select(k => edgeOf[k]).ToList());
    }

    /// <summary>
    /// The angle is wrapped into [0, 2π). For example, −π/2 becomes 3π/2.
    /// </summary>
    private static double Norm(double t) => t - 2 * Math.PI * Math.Floor(t / (2 * Math.PI));

    /// <summary>How far along its own way a circular edge turns from one of its points to another: <c>sense·(bearing(to) − bearing(from))</c> mod 360°.</summary>
    private static double Turn(Shifted a, Vec2 s, Vec2 e)
        => Norm(a.Sense * (Math.Atan2(e.Y - a.Centre.Y, e.X - a.Centre.X) - Math.Atan2(s.Y - a.Centre.Y, s.X - a.Centre.X)));

    /// <summary>Whether a point on a shifted edge's own line or circle lies within its span, with a sliver around the ends.</summary>
    private static bool Within(Shifted e, Vec2 x)
    {
        if (!e.Arc)
        {
            var d = e.End - e.Start;
            double t = Vec2.Dot(x - e.Start, d) / Vec2.Dot(d, d);
            return t >= -1e-9 && t <= 1 + 1e-9;
        }
        double turn = Turn(e, e.Start, x);
        // Turns just short of 2π are accepted as well: they are points a sliver before the start,
        // not near the end of a full turn.
        return turn <= e.Sweep + 1e-9 || turn >= 2 * Math.PI - 1e-9;
    }

    /// <summary>Where two shifted edges' lines or circles cross.</summary>
    private static IEnumerable<Vec2> Crossings(Shifted a, Shifted b)
    {
        PathEdits.Curve of(Shifted e) => e.Arc ? PathEdits.Curve.Round(e.Centre, e.Radius) : PathEdits.Curve.Line(e.Start, e.End);
        return PathEdits.Cross(of(a), of(b));
    }

    /// <summary>The four corners and rises of a circle of <paramref name="radius"/> about <paramref name="centre"/>: counter-clockwise from the right.</summary>
    public static (List<Vec2> Corners, double[] Rises) Circle(Vec2 centre, double radius)
    {
        if (!(radius > 1e-4) || !double.IsFinite(radius)) throw new CommandException("A circle's radius is a length above nothing.");
        var v = Enumerable.Range(0, 4)
            .Select(k => centre + new Vec2(Math.Cos(k * Math.PI / 2), Math.Sin(k * Math.PI / 2)) * radius).ToList();
        // Each quarter edge has a chord spanning 90°, with sagitta r·(1 − cos 45°). The value is
        // negative so that, counter-clockwise, the bulge adds area. For r = 1 it is about −0.293.
        double rise = -radius * (1 - Math.Cos(Math.PI / 4));
        return (v, [rise, rise, rise, rise]);
    }

    /// <summary>An outline's edge shifted sideways: the line itself offset, or an arc carried to its concentric radius.</summary>
    private readonly record struct Shifted(bool Arc, Vec2 Start, Vec2 End, Vec2 Centre = default, double Radius = 0, int Sense = 0, double Sweep = 0);
}
