using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// Feature lines: polylines drawn over a terrain, read from their attributes, given corner
/// elevations from their own heights, grades or the ground, and laid out as 3D lines with
/// vertical curves at their corners.
/// </summary>
public static partial class FeatureLines
{
    public const string Class = "ZensarenFeatureLine";

    public const string Color = "#b5541c";

    public const string TerrainKey = "terrain";

    public const string Derived = "featureLines";

    public const double DefaultTolerance = 0.05;

    public const string ShiftKey = "shift";

    public const string AreaKey = "inside";

    public const string SectionColor = "#6d4c9f";

    public static bool Is(Entity e) => e.Class == Class;

    public static IEnumerable<Entity> Of(IModelView m, string terrainId) =>
        m.OfClass(Class).Where(e => e.Str(TerrainKey) == terrainId);

    public static Spec SpecOf(Entity e) => SpecOf(e.Attrs);

    /// <summary>
    /// Reads a feature line from its attributes: points, closed, arcs, grades, drape, elevation,
    /// tolerance, section, curves, locked and reach.
    /// </summary>
    public static Spec SpecOf(JsonObject a)
    {
        var (corners, designed) = ReadPoints(a["points"]);
        // A line counts as closed only when it asks to be and has at least three corners. A closed
        // line has as many segments as corners; an open one has one fewer, and never fewer than
        // zero.
        bool segments = a["closed"] is JsonValue cl && cl.TryGetValue(out bool closed) && closed && corners.Count >= 3;
        int n = Math.Max(0, segments ? corners.Count : corners.Count - 1);
        var locked = new bool[corners.Count];
        // Only whole, in-range indices lock a corner. Fractional, negative or out-of-range entries
        // are ignored.
        foreach (JsonNode x in a["locked"] as JsonArray ?? [])
            if (Json.Number(x) is { } k && k >= 0 && k < corners.Count && k == Math.Floor(k))
                locked[(int)k] = true;
        var spec = new Spec(corners, designed,
            Numbers(a["arcs"], n).Select(v => v ?? 0).ToArray(), Numbers(a["grades"], n), segments,
            a["drape"] is JsonValue dr && dr.TryGetValue(out bool drape) && drape,
            Json.Number(a["elevation"]), Math.Max(1e-3, Json.Number(a["tolerance"]) ?? DefaultTolerance))
        {
            Section = a["section"] is JsonValue sc && sc.TryGetValue(out bool sec) && sec,
            Curves = Numbers(a["curves"], corners.Count).Select(v => v is > 0 ? v.Value : 0.0).ToArray(),
            Locked = locked,
            Reach = Json.Number(a["reach"]) is { } r && r > 0 ? r : null,
        };
        return spec;
    }

    /// <summary>
    /// The plan points of a point string, each with its height where one is given. A point
    /// repeating the previous position is dropped, lending its height only where the previous had none.
    /// </summary>
    public static (List<Vec2>, List<double?>) ReadPoints(JsonNode node)
    {
        var pts = new List<Vec2>();
        var designed = new List<double?>();
        foreach (var p in node is JsonArray pa ? pa.OfType<JsonArray>() : [])
            if (p.Count >= 2 && Json.Number(p[0]) is { } x && Json.Number(p[1]) is { } y
                && double.IsFinite(x) && double.IsFinite(y))
            {
                // An optional third entry is the point's height.
                double? h = p.Count > 2 && Json.Number(p[2]) is { } v && double.IsFinite(v) ? v : null;
                // Positions within 1e-9 of the previous point count as the same point.
                if (pts.Count > 0 && (pts[^1] - new Vec2(x, y)).Length <= 1e-9)
                {
                    // The same position given twice: the second entry adds what it knows rather
                    // than yielding a zero-length segment or losing a height.

                    designed[^1] ??= h;
                    continue;
                }

                pts.Add(new Vec2(x, y));
                designed.Add(h);
            }

        return (pts, designed);
    }

    /// <summary>
    /// The first count finite numbers of a JSON array, null where an entry is missing or not a finite number.
    /// </summary>
    private static double?[] Numbers(JsonNode node, int count)
    {
        var a = new double?[count];
        if (node is JsonArray l)
        {
            for (int i = 0; i < count && i < l.Count; i++)
            {
                if (Json.Number(l[i]) is { } v && double.IsFinite(v))
                {
                    a[i] = v;
                }
            }
        }

        return a;
    }

    /// <summary>
    /// JSON of a point string in that same form, each point's height only where it has one.
    /// </summary>
    public static JsonArray PointsJson(IReadOnlyList<Vec2> corners, IReadOnlyList<double?> z) =>
        new(corners.Select((c, i) => (JsonNode)(z[i] is { } v ? new JsonArray(R(c.X), R(c.Y), R(v))
            : new JsonArray(R(c.X), R(c.Y)))).ToArray());

    /// <summary>
    /// A coordinate or height rounded to nine decimals.
    /// </summary>
    private static double R(double v) => Math.Round(v, 9);

    /// <summary>
    /// A grade, or null: as a number; a numeric string or one ending in % or ‰; or as a ":"
    /// ratio of two such numbers (rise:run).
    /// </summary>
    public static double? Grade(JsonNode node)
    {
        static double? Num(string t) => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) && double.IsFinite(x) ? x : null;
        if (Json.Number(node) is { } v)
        {
            return double.IsFinite(v) ? v : null;
        }

        if (node is not JsonValue jv || !jv.TryGetValue(out string? s))
        {
            return null;
        }

        // Commas are read as decimal points and spaces are removed, so "2,5 %" reads as 2.5%,
        // which gives 0.025.
        s = s!.Trim().Replace(',', '.').Replace(" ", "");
        if (s.EndsWith('%'))
        {
            return Num(s[..^1]) is { } p ? p / 100 : null;
        }

        if (s.EndsWith('‰'))
        {
            return Num(s[..^1]) is { } p ? p / 1000 : null;
        }

        string[] parts = s.Split(':');
        // Only a string with exactly one colon is a ratio; "1:50" gives 0.02. A zero run falls
        // through to plain parsing, which fails for such a string.
        if (parts is [_, _])
        {
            if (Num(parts[0]) is { } rise && Num(parts[1]) is { } run && Math.Abs(run) > 1e-12)
            {
                return rise / run;
            }
        }

        return Num(s);
    }

    /// <summary>
    /// Each corner's elevation: the line's single elevation where it has one; else the ground
    /// under each corner for a draped line; else each corner's own height, carried along the
    /// segment grades to the corners without one, and the ground for whatever no grade reaches.
    /// </summary>
    public static double?[] CornerZ(Spec s, Func<Vec2, double?> ground, List<string>? problems = null)
    {
        int corners = s.Corners.Count;
        var z = new double?[corners];
        if (s.Elevation is { } e)
        {
            Array.Fill(z, e);
            return z;
        }

        if (s.Drape)
        {
            // Each corner's height is the ground under it.
            for (int k = 0; k < corners; k++)
            {
                z[k] = ground(s.Corners[k]);
            }
        }
        else
        {
            // Each corner's own height, then the grades worked outward from it, repeated
            // until nothing chains any further: a corner a grade reached may be the tie that
            // reaches another, which only a later pass finds.
            // Whatever no grade reaches lies on the ground.
            for (int k = 0; k < corners; k++)
            {
                z[k] = s.Z[k];
            }

            int segments = s.Segments;
            bool moved = true;
            // This loop always ends. A pass repeats only if it filled a corner that was null, and
            // once filled a corner is never cleared.
            while (moved)
            {
                moved = false;
                for (int k = 0; k < segments; k++)
                {
                    int l = (k + 1) % corners;
                    if (s.Grades[k] is not { } g)
                    {
                        continue;
                    }

                    double run = s.Edge(k).Length;
                    // On a closed line, the closing segment never carries a height forward onto
                    // corner 0.
                    if (z[l] is null && z[k] is { } hL && (!s.Closed || l != 0))
                    {
                        // Rise equals grade times plan length. For example, 0.02 over 50 m raises
                        // the far corner by 1.0.
                        z[l] = hL + (g * run);
                        moved = true;
                    }

                    if (z[k] is null && z[l] is { } hR && (!s.Closed || k != 0 || l != 0))
                    {
                        z[k] = hR - (g * run);
                        moved = true;
                    }
                }
            }

            for (int k = 0; k < corners; k++)
            {
                // The ground may also give null here. Such a corner stays unknown and is reported
                // below.
                z[k] ??= ground(s.Corners[k]);
            }
        }

        // A corner whose elevation is still unknown is reported.
        if (problems is not null)
        {
            for (int i = 0; i < corners; i++)
            {
                if (z[i] is null)
                {
                    problems.Add(Off(i, s.Corners[i]));
                }
            }
        }

        return z;
    }

    public static string Off(int i, Vec2 p) =>
        $"Vertex {i + 1} ({p.X.ToString("0.00", CultureInfo.InvariantCulture)}, {p.Y.ToString("0.00", CultureInfo.InvariantCulture)}) has no elevation of its own and no terrain under it: give it one, or move it onto the terrain.";

    /// <summary>
    /// A feature line as a 3D wire: its corners with their elevations, the inner points of its
    /// arcs, and a vertical curve at each corner given one.
    /// </summary>
    public static List<Vec3> Line(Spec s, IReadOnlyList<double?> cornerZ)
    {
        var (pts, at) = Laid(s, cornerZ);
        // When no corner has a curve length, the laid wire is returned as it is.
        if (!s.Curves.Any(l => l > 0))
        {
            return pts;
        }

        return WithCurves(s, pts, at, cornerZ, null);
    }

    /// <summary>
    /// The wire of a line's corners and arc points, with the index in it of each corner.
    /// A closed line ends on its first corner again.
    /// </summary>
    private static (List<Vec3> Pts, int[] At) Laid(Spec s, IReadOnlyList<double?> cornerZ)
    {
        var pts = new List<Vec3>();
        int corners = s.Corners.Count;
        var at = new int[corners];
        if (corners == 0)
        {
            return (pts, at);
        }

        for (int k = 0; k < s.Segments; k++)
        {
            int l = (k + 1) % corners;
            double z0 = cornerZ[k] ?? double.NaN;
            double z1 = cornerZ[l] ?? double.NaN;

            // A straight adds its start corner alone; an arc adds its inner points too, their
            // heights interpolated along the arc between its corners.
            double z = z0;
            Vec2 a = s.Corners[k];
            var edge = s.Edge(k);
            // This records where the corner sits in the wire, so curves can find its station
            // later.
            at[k] = pts.Count;
            pts.Add(new Vec3(a.X, a.Y, z));
            if (edge.IsArc)
            {
                double len = edge.Length;
                var st = edge.Stations(0, len);
                for (int j = 1; j + 1 < st.Count; j++)
                {
                    var q = edge.PointAt(st[j]);
                    // Arc inner points take a height linear in arc length, not in chord length.
                    pts.Add(new Vec3(q.X, q.Y, Math.Round(z + ((z1 - z) * st[j] / len), 9)));
                }
            }
        }

        // A closed line repeats corner 0 as its last point; its index was already set on the first
        // segment.
        int last = s.Closed ? 0 : corners - 1;
        if (!s.Closed)
        {
            at[corners - 1] = pts.Count;
        }

        var tail = s.Corners[last];
        // A missing elevation becomes NaN in the wire rather than being left out.
        pts.Add(new Vec3(tail.X, tail.Y, cornerZ[last] ?? double.NaN));
        return (pts, at);
    }

    /// <summary>
    /// A cumulative station at each point of a polyline, given the points and
    /// a way of reading each one's plan position.
    /// </summary>
    public static double[] Stations<T>(IReadOnlyList<T> pts, Func<T, Vec2> xy)
    {
        double[] st = new double[pts.Count];
        for (int k = 1; k < pts.Count; k++)
            st[k] = st[k - 1] + (xy(pts[k]) - xy(pts[k - 1])).Length;
        return st;
    }

    /// <summary>
    /// Whether a corner is given a vertical curve: it has a curve length, is not the first
    /// corner, is not the last of an open line, and both segments at it are designed where
    /// that is given.
    /// </summary>
    private static bool CurveCorner(Spec s, int k, bool[]? segDesigned)
    {
        var n = s.Corners.Count;
        return s.CurveAt(k) > 0 && k > 0 &&
               (s.Closed ? k < n : k < n - 1) &&
               (segDesigned is null || (segDesigned[k - 1] && segDesigned[k % s.Segments]));
    }

    private static List<Vec3> WithCurves(Spec s, List<Vec3> pts, int[] at, IReadOnlyList<double?> cornerZ,
        bool[]? segDesigned)
    {
        var st = Stations(pts, p => p.Xy);
        int n = s.Corners.Count;
        var curves = new List<(double Start, double End, Func<double, double> Z)>();
        // An open line's first and last corners never carry a curve.
        for (int k = 1; k < n + (s.Closed ? 0 : -1); k++)
        {
            // Each curve is a parabola whose slopes at its two ends are the grades arriving and leaving.
            if (!CurveCorner(s, k, segDesigned) || cornerZ[k - 1] is not { } h0 || cornerZ[k] is not { } h1 ||
                cornerZ[(k + 1) % n] is not { } h2)
            {
                continue;
            }

            (int index, int j, int next) = (at[k - 1], at[k], k + 1 < n ? at[k + 1] : pts.Count - 1);
            (double d0, double d1, double d2) = (st[index], st[j], st[next]);
            // A coincident neighbour would make a grade divide by zero, so that corner is skipped.
            if (d1 - d0 < 1e-9 || d2 - d1 < 1e-9)
            {
                continue;
            }

            double g1 = (h1 - h0) / (d1 - d0), g2 = (h2 - h1) / (d2 - d1);
            // The curve never reaches past the midpoint of either neighbouring run. For example, a
            // requested 50 with runs of 10 and 30 becomes 20.
            double len = Math.Min(s.CurveAt(k), 2 * Math.Min(d1 - d0, d2 - d1));
            // Where the grade does not change, a parabola would add nothing.
            if (Math.Abs(g2 - g1) < 1e-12 || len < 1e-6)
            {
                continue;
            }

            (double start, double end, double z0) = (d1 - (len / 2), d1 + (len / 2), h1 - (g1 * len / 2));
            curves.Add((start, end, x => z0 + (g1 * (x - start)) + ((g2 - g1) * (x - start) * (x - start) / (2 * len))));
        }

        if (curves.Count == 0)
        {
            return pts;
        }

        // Chord stations along each curve, its ends included.
        var extra = new List<double>();
        foreach (var (start, end, z) in curves)
        {
            double L = end - start;
            // The end slopes are estimated by one-sided differences over 1e-6 of station.
            double s1 = (z(start + 1e-6) - z(start)) / 1e-6, s2 = (z(end) - z(end - 1e-6)) / 1e-6;
            double turn = Math.Abs(Math.Atan(s2) - Math.Atan(s1));
            int m = Chords.Count(L / Math.Max(1e-12, Math.Abs(s2 - s1)), turn, 2, 0.2617993877991494);
            for (int r = 0; r <= m; r++)
            {
                // These stations are evenly spaced, m + 1 of them, with both curve ends included.
                extra.Add(start + (L * r / m));
            }
        }

        return Resample(pts, st, extra, x =>
        {
            // The first curve holding the station gives its height.
            var hit = curves.FirstOrDefault(c => x >= c.Start - 1e-9 && x <= c.End + 1e-9);
            // A station outside every curve keeps its laid height.
            return hit.Z is null ? (double?)null : hit.Z(x);
        });
    }

    /// <summary>
    /// The wire at its own stations plus the extra ones inside it, each point's height taken from
    /// z where it gives one. An extra point within 1e-6 of the previous one is dropped.
    /// </summary>
    private static List<Vec3> Resample(List<Vec3> pts, double[] st, IEnumerable<double> extra, Func<double, double?> z)
    {
        // Extra stations at or beyond the wire's ends are dropped, so the end points stay the
        // wire's own.
        var marks = st.Select((v, i) => (v, i)).Concat(extra.Where(x => x > st[0] + 1e-9 && x < st[^1] - 1e-9).Select(x => (x, -1)))
            .OrderBy(x => x.Item1).ThenByDescending(x => x.Item2).ToList();
        var outv = new List<Vec3>();
        int j = 0;
        foreach ((double x, int i) in marks)
        {
            Vec3 p;
            if (i >= 0)
            {
                p = pts[i];
                // This clamps so that j + 1 is always a valid segment end for the extras that
                // follow.
                j = Math.Min(i, pts.Count - 2);
            }
            else
            {
                // Marks arrive sorted, so j only moves forward and the whole scan is linear.
                while (j + 1 < st.Length - 1 && st[j + 1] < x)
                {
                    j++;
                }

                double f = st[j + 1] - st[j] < 1e-12 ? 0 : (x - st[j]) / (st[j + 1] - st[j]);
                p = pts[j] + ((pts[j + 1] - pts[j]) * f);
            }

            // An extra landing on the previous output position is skipped before it can change
            // that point's height.
            if (i < 0 && outv.Count > 0 && (outv[^1].Xy - p.Xy).Length < 1e-6)
            {
                continue;
            }

            if (z(x) is { } h)
            {
                p.Z = Math.Round(h, 9);
            }

            // An extra is also dropped if it lands within 1e-9 of the previous point once its
            // height is set. The wire's own points are never dropped.
            if (outv.Count > 0 && (outv[^1].Xy - p.Xy).Length < 1e-9 && i < 0)
            {
                continue;
            }

            outv.Add(p);
        }

        return outv;
    }

    /// <summary>
    /// Which corners take their elevation from the line's design rather than from the ground.
    /// </summary>
    public static bool[] Designed(Spec s)
    {
        int n = s.Corners.Count;
        if (s.Elevation is not null)
        {
            return [.. Enumerable.Repeat(true, n)];
        }

        if (s.Drape)
        {
            return new bool[n];
        }

        // With a ground that gives nothing, only corners fixed by a height, or reached by a grade
        // from one, come out non-null.
        return [.. CornerZ(s, _ => null).Select(v => v is not null)];
    }

    /// <summary>
    /// The stations along a polyline at its vertices and where it crosses the terrain's triangle
    /// edges, sorted, with stations within 1e-9 of the previous one dropped.
    /// </summary>
    public static List<double> Crossings(Terrain ground, IReadOnlyList<Vec2> poly)
    {
        var hits = new List<double>(); // horizontal distance along poly
        double[] travel = Stations(poly, p => p);
        for (int k = 0; k + 1 < poly.Count; k++)
        {
            Vec2 from = poly[k];
            Vec2 to = poly[k + 1];
            Vec2 d = to - from;
            double len = d.Length;
            // Every vertex station is kept, even at the start of a zero-length segment.
            hits.Add(travel[k]);
            if (len < 1e-12)
            {
                continue;
            }

            var lo = new Vec2(Math.Min(from.X, to.X), Math.Min(from.Y, to.Y));
            var hi = new Vec2(Math.Max(from.X, to.X), Math.Max(from.Y, to.Y));
            // Neighbouring triangles share edges, so each edge is tested once per segment in
            // either winding.
            var tested = new HashSet<(int, int)>();
            foreach (int ti in ground.TrianglesIn(lo, hi))
            {
                (int a, int b, int c) = ground.Tin.Triangles[ti];
                foreach ((int p, int q) in new[] { (a, b), (b, c), (c, a) })
                {
                    if (!tested.Add(p < q ? (p, q) : (q, p)))
                    {
                        continue;
                    }

                    Vec2 s = ground.Tin.Points[p].Xy;
                    Vec2 edge = ground.Tin.Points[q].Xy - s;
                    double cross = Vec2.Cross(d, edge);
                    if (Math.Abs(cross) < 1e-15)
                    {
                        continue; // parallel: no single crossing
                    }

                    // t is the fraction along the segment and u the fraction along the triangle
                    // edge.
                    double t = Vec2.Cross(s - from, edge) / cross;
                    double u = Vec2.Cross(s - from, d) / cross;
                    // Crossings at the segment's own ends are left out, since the vertex stations
                    // already cover them. A crossing at a triangle corner is kept, with a 1e-12
                    // allowance either side.
                    if (t > 1e-12 && t < 1 - 1e-12 && u >= -1e-12 && u <= 1 + 1e-12)
                    {
                        hits.Add(travel[k] + (t * len));
                    }
                }
            }
        }

        if (poly.Count > 0)
        {
            hits.Add(travel[^1]);
        }

        hits.Sort();
        var sparse = new List<double>();
        foreach (double h in hits)
        {
            // A corner crossing can be hit from several edges; the near-duplicate stations
            // collapse to one.
            if (sparse.Count == 0 || h - sparse[^1] > 1e-9)
            {
                sparse.Add(h);
            }
        }

        return sparse;
    }
}
