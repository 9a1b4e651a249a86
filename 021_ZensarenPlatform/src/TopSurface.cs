/*
 * Reads and writes an element's top surface as JSON attributes and turns it into heights over the
 * element's outline. `Read` and `Write` round-trip the simple spec (mode, elevation, grade,
 * direction, origin, corner heights), and `Solve` turns a spec into either one plane or a top
 * interpolated along the outline's edges and triangulated. A shaped surface is parsed by
 * `ReadShaped`; `SolveShaped` then accepts or rejects its regions and calls `Piece1` per shape.
 * `Piece1` builds a `PlanMesh`, lays a base field composed from `PlaneField`, `MinField` and
 * `MaxField`, pins offsets at points, drains and lines, splits the mesh along the field's seams,
 * and stores a top and an offset for every mesh point. `Carry`, `RemapEdges` and `Share` keep the
 * stored subdivision consistent when the element is moved, mirrored, reshaped or split.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The top surface of an element. It is level, one sloped plane, or set by heights at the outline's corners,
/// and is read from and written to the element's attributes. A shaped surface adds edge slopes, points, lines
/// and drains, and is solved over a mesh of the outline.
/// </summary>
public static class TopSurface
{
    /// <summary>
    /// Mode value for a flat top at Elevation. The same string is also the key under which points
    /// and lines store an absolute level.
    /// </summary>
    public const string Level = "level";

    /// <summary>
    /// Mode value for one sloped plane. `ReadShape` also compares an edge's until "along" value
    /// against this string to set AlongSlope.
    /// </summary>
    public const string Plane = "slope";

    /// <summary>
    /// Mode value for a top set by one height per outline corner.
    /// </summary>
    public const string Corners = "corners";

    /// <summary>Corner heights within a millimetre of one plane are taken as that plane.</summary>
    public const double PlanarTolerance = 0.001;

    /// <summary>The attribute subdivision that carries a shape.</summary>
    public const string SurfaceKey = "surface";

    /// <summary>One of the two ways a shape may name as its "how".</summary>
    public const string Bend = "bend";

    /// <summary>The other way, and the key of the shape's layer.</summary>
    public const string Sculpt = "layer";

    /// <summary>
    /// Unknown or missing topMode falls back to Level. Elevation, grade and direction default to 0.
    /// The result always carries exactly `corners` corner heights.
    /// </summary>
    public static Spec Read(JsonObject a, int corners)
    {
        var mode = (string?)a["topMode"];
        var topMode = mode is not null && Modes.Contains(mode) ? mode : Level;
        // The origin is kept only when slopeOrigin is an array of exactly two numbers; anything
        // else leaves it null, and solving then uses a centroid.
        var origin = a["slopeOrigin"] is JsonArray o && o.Count == 2 && Json.Number(o[0]) is { } ox
                     && Json.Number(o[1]) is { } oy
            ? new Vec2(ox, oy) : (Vec2?)null;
        var zs = new List<double?>();
        var zstack = a["cornerZ"] as JsonArray;
        // Pads with null wherever cornerZ is missing, shorter than the corner count or holds a
        // non-number. Later indices therefore line up with corners, and extra stored entries are
        // ignored.
        for (var i = 0; i < corners; i++)
        {
            zs.Add(zstack is not null && i < zstack.Count ? Json.Number(zstack[i]) : null);
        }
        return new Spec(topMode, Json.Number(a["elevation"]) ?? 0, Json.Number(a["grade"]) ?? 0,
                        Json.Number(a["slopeDirection"]) ?? 0, origin, zs);
    }

    /// <summary>
    /// Every number is rounded to 9 decimals. Keys that would carry nothing are removed instead of
    /// being written as zeros or empty arrays, so a stale value cannot survive a mode change.
    /// </summary>
    public static void Write(JsonObject a, Spec s)
    {
        a["topMode"] = s.Mode;
        a["elevation"] = R(s.Elevation);
        // Grade is kept when it is non-zero or the mode is a plane. A sloped plane therefore
        // always stores its grade, even 0, while a level top with grade 0 drops the key.
        if (Math.Abs(s.Grade) > 0 || s.Mode == Plane)
        {
            a["grade"] = Math.Round(s.Grade, 9);
        }
        else
        {
            a.Remove("grade");
        }

        if (s.Mode == Plane || Math.Abs(s.Direction) > 0)
        {
            a["slopeDirection"] = Math.Round(s.Direction, 9);
        }
        else
        {
            a.Remove("slopeDirection");
        }
        if (s.Origin is { } q)
        {
            a["slopeOrigin"] = new JsonArray(R(q.X), R(q.Y));
        }
        else
        {
            a.Remove("slopeOrigin");
        }
        if (s.CornerZ.Any(z => z is not null))
        {
            // Unset corners are written as JSON nulls rather than skipped, so each entry's
            // position still matches its corner.
            a["cornerZ"] = new JsonArray(s.CornerZ.Select(z => z is { } v ? (JsonNode)R(v) : null).ToArray());
        }
        else
        {
            a.Remove("cornerZ");
        }
    }

    private static double R(double v) => Math.Round(v, 9);

    /// <summary>
    /// The drawn grade: a number, a percentage ("2%") or a rise to run fraction ("1:50").
    /// </summary>
    public static double? Grade(JsonNode node)
    {
        // A numeric node is returned as is, except that NaN and infinities become null.
        if (Json.Number(node) is { } n)
        {
            return double.IsFinite(n) ? n : null;
        }

        // Anything that is neither a number nor a string, including a missing node, has no grade.
        if (node is not JsonValue v || !v.TryGetValue<string>(out var t))
        {
            return null;
        }

        double? Num(string t)
            => double.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) &&
               double.IsFinite(v) ? v : null;

        // The comma is turned into a point, so "2,5%" reads as 2.5%, which returns 0.025.
        t = t.Trim().Replace(',', '.');
        // A percentage is divided by 100, so "2%" gives 0.02. A bad number before the sign gives
        // null.
        if (t.EndsWith('%'))
        {
            return Num(t[..^1]) is { } p ? p / 100 : null;
        }

        int colon = t.IndexOf(':');
        // The colon needs text on both sides and a non-zero run, so "1:50" gives 0.02. Otherwise
        // the whole text is parsed as a plain number; "1:0" fails that parse and gives null.
        return colon > 0 && Num(t[..colon]) is { } r && Num(t[(colon + 1)..]) is { } run && run != 0
            ? r / run
            : Num(t);
    }

    /// <summary>
    /// A spec's top over the outline's corners and arcs: a plane for a level or sloped top and for corner
    /// heights that lie on one plane; otherwise the corner heights run linearly along the outline and the top
    /// is triangulated between them.
    /// </summary>
    public static Solved Solve(Spec s, IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises)
    {
        // The owner list receives, for each expanded outline point, the index of the corner it
        // belongs to. The rest of the method relies on that mapping.
        var owner = new List<int>();
        var points = ArcOutline.Points(corners, rises, owner, null);
        var cornerIndex = new int[corners.Count];
        // Walking backwards leaves each corner's entry at the lowest point index owned by that
        // corner, which is the start of its run along the outline.
        for (var j = points.Count - 1; j >= 0; j--)
        {
            cornerIndex[owner[j]] = j;
        }
        // The outline is triangulated flat at z = 0. The same triangles serve every mode; only the
        // heights differ.
        var triangles = Triangulator.Face(points.Select(p => p.At(0)).ToList(),
                                          Enumerable.Range(0, points.Count).ToArray(), null, Vec3.UnitZ, 1e-14);
        (double, double, double)? plane = null;
        string? note = null;
        switch (s.Mode)
        {
            case Plane:
            {
                // Height at p is Elevation − Grade·((p − o)·Down): the plane passes through the
                // origin at Elevation and falls by Grade per unit along Down. With grade 0.02,
                // direction 0, origin (0,0) and elevation 3, the point (5,0) sits at 2.9.
                var o = s.Origin ?? Polygon2.Centroid(points);
                var d = s.Down;
                plane = (s.Elevation + s.Grade * (o.X * d.X + o.Y * d.Y), -s.Grade * d.X, -s.Grade * d.Y);
                break;
            }
            case Corners:
            {
                // A corner with no height of its own, or beyond the stored list, takes the spec's
                // Elevation.
                var levels = corners.Select((_, i) =>
                    i < s.CornerZ.Count ? s.CornerZ[i] ?? s.Elevation : s.Elevation).ToArray();
                var fit = Fit(corners, levels);
                // If the corners lie within the planar tolerance of their best plane, that plane
                // is used. When Fit returns none (fewer than three corners, or all on one line),
                // the code falls through to interpolation.
                if (fit is { } f && f.Item4 <= PlanarTolerance)
                {
                    plane = (f.Item1, f.Item2, f.Item3);
                    break;
                }
                // Each point's height is interpolated linearly by path length along its corner's
                // run, from that corner's level to the next corner's level. Example: levels 0 and
                // 1, with a run of two segments of lengths 1 and 3; the middle point has along 1
                // of total 4 and gets 0.25.
                var z = new double[points.Count];
                for (var x = 0; x < points.Count; x++)
                {
                    var corner = owner[x];
                    var start = cornerIndex[corner];
                    var next = cornerIndex[(corner + 1) % corners.Count];
                    if (x == start)
                    {
                        z[x] = levels[corner];
                        continue;
                    }
                    double along = 0, total = 0;
                    // The last corner's run has no next start to stop at, so it runs to the end of
                    // the list. Its final segment wraps back to point 0 through the modulo.
                    for (int k = start, end = next == 0 ? points.Count : next; k < end; k++)
                    {
                        var length = (points[(k + 1) % points.Count] - points[k]).Length;
                        total += length;
                        if (k < x)
                        {
                            along += length;
                        }
                    }
                    z[x] = levels[corner] + (levels[(corner + 1) % corners.Count] - levels[corner])
                           * (total > 0 ? along / total : 0);
                }
                // The deviation shown is the largest vertical distance from the best plane,
                // printed in millimetres. It is 0 when no plane could be fitted.
                var off = fit?.Item4 ?? 0;
                note = $"The corners' heights are not in one plane (one is {off * 1000:0} mm off the best plane): the top is triangulated between them.";
                // The triangulated result is not planar and has no plane, so `Solved.At` searches
                // the triangles.
                return new Solved(points, z, triangles, false, null, cornerIndex, note);
            }
            default:
                // Level and any other mode value give a flat plane at Elevation.
                plane = (s.Elevation, 0, 0);
                break;
        }
        var (pa, pb, pc) = plane.Value;
        var heights = points.Select(p => pa + pb * p.X + pc * p.Y).ToArray();
        return new Solved(points, heights, triangles, true, plane, cornerIndex, note);
    }

    /// <summary>
    /// The least-squares plane z = a + b x + c y through the points, with the largest distance of a point from it;
    /// none for fewer than three points or points on one line.
    /// </summary>
    public static (double, double, double, double)? Fit(IReadOnlyList<Vec2> p, IReadOnlyList<double> z)
    {
        // With fewer than three points no plane is defined.
        var n = p.Count;
        if (n < 3)
        {
            return null;
        }
        // Centring on the means reduces the fit to a 2×2 system in b and c. The constant then
        // follows as a = mz − b·mx − c·my.
        var mx = p.Average(q => q.X);
        var my = p.Average(q => q.Y);
        var mz = z.Average();
        double sxx = 0, sxy = 0, syy = 0, sxz = 0, syz = 0;
        for (var i = 0; i < n; i++)
        {
            var dx = p[i].X - mx;
            var dy = p[i].Y - my;
            var dz = z[i] - mz;
            sxx += dx * dx;
            sxy += dx * dy;
            syy += dy * dy;
            sxz += dx * dz;
            syz += dy * dz;
        }
        // The determinant of the normal equations is near zero when the points are coincident or
        // all on one line, and then no plane is returned.
        var det = sxx * syy - sxy * sxy;
        if (Math.Abs(det) < 1e-12)
        {
            return null;
        }
        // Cramer's rule. Example: (0,0,0), (1,0,1), (0,1,2) give sxx = syy = 2/3, sxy = −1/3, sxz
        // = 0, syz = 1 and det = 1/3, hence b = 1, c = 2 and a = 0.
        var b = (sxz * syy - syz * sxy) / det;
        var c = (syz * sxx - sxz * sxy) / det;
        var a = mz - b * mx - c * my;
        // The deviation reported is the largest vertical residual |a + bx + cy − z|, not the
        // perpendicular distance to the plane.
        var worst = 0.0;
        for (var i = 0; i < n; i++)
        {
            worst = Math.Max(worst, Math.Abs(a + b * p[i].X + c * p[i].Y - z[i]));
        }
        return (a, b, c, worst);
    }

    /// <summary>
    /// A sloped top drawn as an arrow: the direction from one point to the other, the grade given or taken from
    /// the two heights, and the start point as origin.
    /// </summary>
    public static Spec Arrow(Spec was, Vec2 from, Vec2 to, double? grade, double? fromZ, double? toZ)
    {
        var d = to - from;
        // Two points closer than 1e-6 give no direction, and the call fails with a
        // CommandException.
        if (d.Length < 1e-6)
        {
            throw new CommandException("A slope arrow needs two different points.");
        }
        // Degrees counter-clockwise from +x, in (−180, 180]. This is the same convention
        // `Spec.Down` turns back into a vector.
        var direction = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;
        // An explicit grade wins. Otherwise two heights give (fromZ − toZ)/length, positive when
        // the top falls toward `to`; otherwise the previous grade is kept. Example: (0,0) at 3 to
        // (10,0) at 2.8 gives grade 0.02.
        var g = grade ?? (fromZ is { } za && toZ is { } zb ? (za - zb) / d.Length : was.Grade);
        // The result becomes a plane whose origin is the arrow's start at the start's height. The
        // corner heights are carried over unchanged.
        return was with
        {
            Mode = Plane, Direction = direction, Grade = g, Origin = from, Elevation = fromZ ?? was.Elevation,
        };
    }

    /// <summary>A top solved over the outline's points: a plane, or triangulated between the corners' heights.</summary>
    public sealed record Solved(IReadOnlyList<Vec2> Points, IReadOnlyList<double> Z,
                                IReadOnlyList<(int, int, int)> Triangles, bool Planar,
                                (double, double, double)? PlaneOf,
                                IReadOnlyList<int> CornerIndex, string? Note)
    {
        /// <summary>The solved surface as a ring, for the plan: x, y and the height it rises to.</summary>
        public List<Vec3> Ring => Points.Select((p, i) => p.At(Z[i])).ToList();

        /// <summary>The height at a point: the best plane when planar, the triangle over the point otherwise.</summary>
        public double At(Vec2 p)
        {
            // A planar top is evaluated directly from its plane, for any point inside or outside
            // the outline.
            if (PlaneOf is { } pl)
            {
                return pl.Item1 + pl.Item2 * p.X + pl.Item3 * p.Y;
            }
            foreach (var (ia, ib, ic) in Triangles)
            {
                var (a, b, c) = (Points[ia], Points[ib], Points[ic]);
                // Barycentric weights: det is twice the signed triangle area. Triangles of
                // near-zero area are skipped so the division stays finite.
                var det = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                if (Math.Abs(det) < 1e-15)
                {
                    continue;
                }
                var w1 = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / det;
                var w2 = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / det;
                // A small negative tolerance lets points on shared edges and vertices match the
                // first triangle found.
                if (w1 >= -1e-9 && w2 >= -1e-9 && w1 + w2 <= 1 + 1e-9)
                {
                    return w1 * Z[ia] + w2 * Z[ib] + (1 - w1 - w2) * Z[ic];
                }
            }
            // A point outside every triangle takes the height of the nearest outline point. There
            // is no extrapolation.
            var nearest = 0;
            for (var i = 1; i < Points.Count; i++)
            {
                if ((Points[i] - p).Length < (Points[nearest] - p).Length)
                {
                    nearest = i;
                }
            }
            return Z[nearest];
        }

        /// <summary>
        /// Min and Max run over the outline points' heights. On an empty list, Enumerable.Min and
        /// Max throw.
        /// </summary>
        public double Min => Z.Min();
        public double Max => Z.Max();
    }

    /// <summary>
    /// The recognised topMode values, in the same order as the Level, Plane and Corners constants.
    /// `Read` rejects anything else.
    /// </summary>
    public static readonly string[] Modes = ["level", "slope", "corners"];

    /// <summary>
    /// Writes a point back as a two-number JSON array rounded to 9 decimals, matching `Write`.
    /// </summary>
    private static JsonArray PointNode(Vec2 p) => new(Math.Round(p.X, 9), Math.Round(p.Y, 9));

    /// <summary>
    /// Direction is in degrees. CornerZ holds one optional height per outline corner, where null
    /// means "use Elevation".
    /// </summary>
    public sealed record Spec(string Mode, double Elevation, double Grade, double Direction, Vec2? Origin,
                              IReadOnlyList<double?> CornerZ)
    {
        /// <summary>The downhill direction; its perpendicular runs level along the contours.</summary>
        public Vec2 Down => new(Math.Cos(Direction * Math.PI / 180.0), Math.Sin(Direction * Math.PI / 180.0));

    }

    /// <summary>
    /// Edge is the index of the outline edge from corner Edge to corner Edge+1. Grade is stored
    /// non-negative. The slope starts at Offset (or the base elevation) and may stop at an
    /// UntilOffset height or after UntilDistance, measured along the slope when AlongSlope is set.
    /// </summary>
    public sealed record EdgeSlope(int Edge, double Grade, bool FallsIn, double? Offset,
                                   double? UntilOffset, double? UntilDistance, bool AlongSlope);

    /// <summary>
    /// Level is an absolute height that is measured against the reference when solved. Offset is a
    /// rise given directly. With neither, the rise is 0.
    /// </summary>
    public sealed record ShapePoint(Vec2 At, double? Offset, double? Level);

    /// <summary>A line on the surface: its two ends and the offsets or levels at them.</summary>
    public sealed record ShapeLine(Vec2 A, Vec2 B, double[]? Offset, double[]? Level);

    /// <summary>A drain: at a point, as a channel to a second point, or with a square grate, sunk to its depth.</summary>
    public sealed record Drain(Vec2 At, Vec2? To, double Depth, double Grate, bool Centre = false);

    /// <summary>A shape: how it is sculpted, its layer and minimum thickness, its base spec, edge slopes, points, lines and drains.</summary>
    public sealed record Shape(string? How, int? Layer, double? MinThickness, Spec Base,
                               IReadOnlyList<EdgeSlope> Edges, IReadOnlyList<ShapePoint> Points,
                               IReadOnlyList<ShapeLine> Lines, IReadOnlyList<Drain> Drains)
    {
        /// <summary>No slope, no point, no line and no drain: the top is the element's own surface.</summary>
        public bool Flat => Edges.Count == 0 && Points.Count == 0 && Lines.Count == 0 && Drains.Count == 0
                            && Base.Mode == Level && Math.Abs(Base.Elevation) < 1e-12;
    }

    /// <summary>A shape over a part of the outline, given by its own outline or by a room.</summary>
    public sealed record ShapeRegion(Shape Shape, IReadOnlyList<Vec2>? Outline, string? RoomId);

    /// <summary>A surface read off the attribute subdivision: its main shape and its regions.</summary>
    public sealed record Shaped(Shape Main, IReadOnlyList<ShapeRegion> Regions);

    // ---- Reading a shape off the attributes ----

    /// <summary>Everything a shape draws, read off one of its objects: the sculpting, the slopes, the points, lines and drains.</summary>
    public static Shape ReadShape(JsonObject o, int corners)
    {
        // Entries without a numeric edge or a readable grade are skipped silently.
        var edges = new List<EdgeSlope>();
        foreach (var e in (o["edges"] as JsonArray) ?? new JsonArray())
        {
            if (e is JsonObject x && Json.Number(x["edge"]) is { } edge && Grade(x["grade"]) is { } g)
            {
                var until = x["until"] as JsonObject;
                // The edge index is truncated to int, and the grade's sign is dropped. Only
                // "fall": "out" makes a slope fall out; a missing or other value falls in.
                edges.Add(new EdgeSlope((int)edge, Math.Abs(g), (string?)x["fall"] != "out",
                    Json.Number(x["offset"]), Json.Number(until?["offset"]), Json.Number(until?["distance"]),
                    (string?)until?["along"] == Plane));
            }
        }
        var pts = new List<ShapePoint>();
        foreach (var p in (o["points"] as JsonArray) ?? new JsonArray())
        {
            if (p is JsonObject x && Pt(x["at"]) is { } at)
            {
                // The point's absolute level is read from the key "level", the same string as the
                // Level mode.
                pts.Add(new ShapePoint(at, Json.Number(x["offset"]), Json.Number(x[Level])));
            }
        }
        var lines = new List<ShapeLine>();
        foreach (var l in (o["lines"] as JsonArray) ?? new JsonArray())
        {
            if (l is JsonObject x && Pt(x["a"]) is { } a && Pt(x["b"]) is { } b)
            {
                // Pair gives null unless the value is an array of exactly two numbers, so a
                // malformed offset or level leaves that line at rise 0.
                lines.Add(new ShapeLine(a, b, Pair(x["offset"]), Pair(x[Level])));
            }
        }
        var drains = new List<Drain>();
        foreach (var d in (o["drains"] as JsonArray) ?? new JsonArray())
        {
            if (d is JsonObject x)
            {
                var at = Pt(x["at"]);
                // Only a JSON boolean true marks a drain as centred.
                var centre = x["centre"] is JsonValue t && t.TryGetValue<bool>(out var c) && c;
                // A drain needs either a valid position or the centre flag; otherwise it is
                // dropped.
                if (at is null && !centre)
                {
                    continue;
                }
                // A centred drain without a position gets (0,0) for now. `Piece1` moves every
                // centred drain to the outline's centroid or an interior point before solving.
                var p = at ?? default;
                // A centred drain ignores any "to". Depth defaults to 0.02 and the grate to 0, and
                // both are clamped to be non-negative.
                drains.Add(new Drain(p, centre ? null : Pt(x["to"]),
                                     Math.Max(0, Json.Number(x["depth"]) ?? 0.02),
                                     Math.Max(0, Json.Number(x["grate"]) ?? 0), centre));
            }
        }
        // Only "bend" and "layer" are kept as the how. The layer index is read from the key
        // "layer" when it is non-negative and is truncated to int. The base spec is read from the
        // same object with the given corner count.
        var how = (string?)o["how"];
        return new Shape(how == Bend || how == Sculpt ? (string?)o["how"] : null,
                         Json.Number(o[Sculpt]) is { } r && r >= 0 ? (int?)r : null,
                         Json.Number(o["minThickness"]), Read(o, corners), edges, pts, lines, drains);
    }

    /// <summary>
    /// Needs at least two finite numbers; further entries in the array are ignored.
    /// </summary>
    private static Vec2? Pt(JsonNode? n) => n is JsonArray a && a.Count >= 2
                                            && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y
                                            && double.IsFinite(x) && double.IsFinite(y)
                                            ? new Vec2(x, y) : null;

    private static double[]? Pair(JsonNode? n) => n is JsonArray a && a.Count == 2
                                                  && Json.Number(a[0]) is { } p && Json.Number(a[1]) is { } q
        ? new[] { p, q } : null;

    /// <summary>
    /// Entries that are not valid points are dropped. A damaged outline can therefore come back
    /// with fewer than three points and be treated as absent.
    /// </summary>
    private static List<Vec2> Loop(JsonNode? n) => n is JsonArray a
        ? a.Select(Pt).OfType<Vec2>().ToList() : [];

    /// <summary>The surface subdivision of the attributes: its main shape and its regions; none when it is absent.</summary>
    public static Shaped? ReadShaped(JsonObject attrs, int corners)
    {
        // With no "surface" object on the attributes there is no shaped surface.
        if (attrs[SurfaceKey] is not JsonObject surface)
        {
            return null;
        }
        var regions = new List<ShapeRegion>();
        foreach (var r in (surface["regions"] as JsonArray) ?? new JsonArray())
        {
            if (r is JsonObject x)
            {
                var outline = Loop(x["outline"]);
                var room = (string?)x["roomId"];
                // A region needs a usable outline of three or more points, or a room id whose
                // outline is looked up when solving.
                if (outline.Count >= 3 || room is not null)
                {
                    // A region's base spec is read with its own outline's point count as the
                    // corner count, so a room-only region reads no corner heights.
                    regions.Add(new ShapeRegion(ReadShape(x, Math.Max(outline.Count, 0)),
                                                outline.Count >= 3 ? outline : null, room));
                }
            }
        }
        // The main shape is read from the surface object itself, against the element's corners.
        return new Shaped(ReadShape(surface, corners), regions);
    }

    /// <summary>Split the mesh along the seams of every min and max in a field.</summary>
    private static void Refine(PlanMesh m, Field f)
    {
        // Children are refined first, then the mesh is split where the two sides are equal. Each
        // triangle then lies on one side of every seam, and the field is a single plane over it.
        // Plane leaves need no split.
        switch (f)
        {
            case MinField { L: var l, R: var r }:
                Refine(m, l);
                Refine(m, r);
                m.Split(i => l.At(m.Points[i]) - r.At(m.Points[i]), null, 1e-12);
                break;
            case MaxField { L: var l, R: var r }:
                Refine(m, l);
                Refine(m, r);
                m.Split(i => l.At(m.Points[i]) - r.At(m.Points[i]), null, 1e-12);
                break;
        }
    }

    /// <summary>A piece for the main shape and one for each region, each solved over its own outline.</summary>
    public static List<Piece> SolveShaped(Shaped s, IReadOnlyList<Vec2> laid, IReadOnlyList<Vec2> corners,
        IReadOnlyList<IReadOnlyList<Vec2>> holes, double reference,
        Func<string, IReadOnlyList<Vec2>?>? regionOutline = null, IReadOnlyList<double>? rises = null)
    {
        var notes = new List<string>();
        var regions = new List<(int i, ShapeRegion region, List<Vec2> outline)>();
        // Regions are vetted in order: one that fails is left out with a note, and later regions
        // are checked only against those already accepted.
        for (var ri = 0; ri < s.Regions.Count; ri++)
        {
            var region = s.Regions[ri];
            // A room region's outline comes from the callback each time this runs. Without the
            // callback, or when the room has none, it is null and the region is dropped.
            var outline = (region.RoomId is null ? region.Outline?.ToList()
                           : regionOutline?.Invoke(region.RoomId)?.ToList())!;
            if (outline is null || outline.Count < 3)
            {
                notes.Add($"Region {ri + 1}: its room has no outline now; left out.");
            }
            else
            {
                // Every region outline is brought to positive signed area, so all region outlines
                // share one orientation.
                if (Polygon2.SignedArea(outline) < 0)
                {
                    outline.Reverse();
                }
                // A region must lie inside the laid outline, clear of its holes and of every
                // region accepted before it.
                if (!Inside(outline, laid, holes) || regions.Any(o => Overlap(o.outline, outline)))
                {
                    notes.Add($"Region {ri + 1} does not lie inside the outline clear of its holes and the other regions; left out (split the element by a line instead).");
                }
                else
                {
                    regions.Add((ri, region, outline));
                }
            }
        }
        // Accepted regions are added as holes of the main piece, so the main mesh leaves out the
        // ground the region pieces cover.
        var all = holes.Concat(regions.Select(x => x.outline)).ToList();
        var pieces = new List<Piece>();
        // The main piece uses region index −1, the element's corners and arc rises, and the shared
        // notes list.
        if (Piece1(-1, s.Main, laid, corners, rises, all, reference, notes) is { } main)
        {
            pieces.Add(main);
        }
        foreach (var (i, region, outline) in regions)
        {
            // Each region piece uses its own outline as both its laid outline and its corners,
            // with no rises and no holes. It gets a fresh notes list, so its own notes stay on its
            // piece.
            if (Piece1(i, region.Shape, outline, outline, null,
                       Array.Empty<IReadOnlyList<Vec2>>(), reference, []) is { } hole)
            {
                pieces.Add(hole);
            }
        }
        // Region notes end up on the first piece: the main piece when it was built, otherwise the
        // first region's.
        if (pieces.Count > 0 && notes.Count > 0)
        {
            pieces[0] = pieces[0] with { Notes = [.. pieces[0].Notes, .. notes] };
        }
        return pieces;
    }

    private static bool Inside(IReadOnlyList<Vec2> inner, IReadOnlyList<Vec2> outer,
        IReadOnlyList<IReadOnlyList<Vec2>> holes)
    {
        // Every inner vertex must be inside the outer loop and more than 1e-4 from its boundary.
        if (!inner.All(p => Polygon2.Contains(outer, p) && Distance(outer, p) > 1e-4))
        {
            return false;
        }
        if (Crosses(inner, outer))
        {
            return false;
        }
        foreach (var hole in holes)
        {
            if (Overlap(hole, inner))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The smallest distance from p to any edge of the closed loop. An empty loop gives positive
    /// infinity.
    /// </summary>
    private static double Distance(IReadOnlyList<Vec2> loop, Vec2 p)
    {
        var best = double.PositiveInfinity;
        for (var i = 0; i < loop.Count; i++)
        {
            best = Math.Min(best, Polyline2.SegmentDistance(p, loop[i], loop[(i + 1) % loop.Count]));
        }

        return best;
    }

    /// <summary>
    /// Any pair of edges closer than 1e-4 counts, so touching or nearly touching loops are treated
    /// as crossing. Every edge pair is checked.
    /// </summary>
    private static bool Crosses(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        for (var i = 0; i < a.Count; i++)
        {
            for (var j = 0; j < b.Count; j++)
            {
                if (Polyline2.SegmentsDistance(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count])
                    < 1e-4)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Two loops overlap when their edges meet or either has a vertex inside the other. This also
    /// catches one loop lying wholly inside the other.
    /// </summary>
    private static bool Overlap(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b) =>
        Crosses(a, b) || a.Any(p => Polygon2.Contains(b, p)) || b.Any(p => Polygon2.Contains(a, p));

    /// <summary>The field of base heights a shape lays over its outline.</summary>
    private static Field FieldOf(Shape sh, IReadOnlyList<Vec2> corners, IReadOnlyList<Vec2> laid,
        List<string> notes, out Solved? cornersTop, IReadOnlyList<double>? rises)
    {
        // cornersTop is set only for corner heights that are not in one plane. `Piece1` then seeds
        // the initial mesh points from it.
        cornersTop = null;
        if (sh.Edges.Count == 0)
        {
            var s = sh.Base;
            switch (s.Mode)
            {
                case Plane:
                {
                    // The same plane as in `Solve`, except that the default origin is the centroid
                    // of the laid outline rather than of the expanded points.
                    var o = s.Origin ?? Polygon2.Centroid(laid);
                    var d = s.Down;
                    return new PlaneField(s.Elevation + s.Grade * (o.X * d.X + o.Y * d.Y),
                                          -s.Grade * d.X, -s.Grade * d.Y);
                }
                case Corners:
                {
                    var solved = Solve(s, corners, rises);
                    if (solved.PlaneOf is { } pl)
                    {
                        return new PlaneField(pl.Item1, pl.Item2, pl.Item3);
                    }
                    cornersTop = solved;
                    notes.Add(solved.Note ?? "The corners' heights are not in one plane: the top is triangulated between them.");
                    // The base field is the best plane through the corners' levels.
                    IReadOnlyList<double> levels = corners.Select((_, i) =>
                        i < s.CornerZ.Count ? s.CornerZ[i] ?? s.Elevation : s.Elevation).ToList();
                    // For non-planar corners the base field is still a plane, the best fit. The
                    // triangulated heights reach the mesh through cornersTop as offsets over this
                    // plane.
                    if (Fit(corners, levels) is { } plane)
                    {
                        return new PlaneField(plane.Item1, plane.Item2, plane.Item3);
                    }
                    // Corners on one line give no fit, and the base becomes flat at the elevation.
                    return new PlaneField(s.Elevation, 0, 0);
                }
                default:
                    return new PlaneField(s.Elevation, 0, 0);
            }
        }
        var graded = new List<(bool falls, PlaneField plane, double? until)>();
        foreach (var e in sh.Edges)
        {
            // An edge index that no longer fits the outline is reported 1-based and skipped.
            if (e.Edge < 0 || e.Edge >= corners.Count)
            {
                notes.Add($"Edge {e.Edge + 1} is not an edge of the outline now; its slope is left out.");
                continue;
            }
            var a = corners[e.Edge];
            var b = corners[(e.Edge + 1) % corners.Count];
            var p = a;
            // A zero-length edge has no direction and is skipped without a note.
            if ((b - a).Length < 1e-9)
            {
                continue;
            }
            var u = (b - a).Normalized();
            var down = u.Perp;
            var start = e.Offset ?? sh.Base.Elevation;
            var sign = e.FallsIn ? -1.0 : 1.0;
            var g = e.Grade;
            // This plane equals start along the whole line of the edge, because Down·u is 0. It
            // changes by sign·g per unit along Down, so a falling-in slope drops along Down.
            // Example: edge (0,0)–(10,0), start 0, grade 0.02, falling in: height at distance 5
            // along Down is −0.1.
            var plane = new PlaneField(start - sign * g * (down.X * p.X + down.Y * p.Y),
                                       sign * g * down.X, sign * g * down.Y);
            // A distance stop becomes a height: start + sign·g·d, with a slope distance first
            // projected to plan by cos(atan g). Example: g 0.02, d 2, falling in: until = −0.04.
            var until = e.UntilOffset ?? (e.UntilDistance is { } d && d > 0
                ? start + sign * g * (e.AlongSlope ? d * Math.Cos(Math.Atan(g)) : d) : (double?)null);
            // The stop is clamped to the side the slope runs toward: at most start for a falling
            // slope, at least start for a rising one.
            graded.Add((e.FallsIn, plane, until is null ? null : e.FallsIn ? Math.Min(until.Value, start)
                                                                            : Math.Max(until.Value, start)));
        }
        // Per side, a slope that stops is held at its until level, bounded by the mirrors of its fellow slopes.
        Field? into = null, outof = null;
        for (var i = 0; i < graded.Count; i++)
        {
            var (falls, plane, until) = graded[i];
            Field field = plane;
            if (until is { } u)
            {
                Field? others = null;
                for (var j = 0; j < graded.Count; j++)
                {
                    if (j != i && graded[j].falls == falls)
                    {
                        // The mirror of fellow slope j is 2·plane − plane_j. It equals this plane
                        // where plane_j does and departs from it by the same amount in the
                        // opposite sense.
                        var mirror = new PlaneField(2 * plane.A - graded[j].plane.A,
                                                    2 * plane.B - graded[j].plane.B,
                                                    2 * plane.C - graded[j].plane.C);
                        others = others is null ? mirror : falls ? new MinField(others, mirror)
                                                                 : new MaxField(others, mirror);
                    }
                }
                Field pit = new PlaneField(u, 0, 0);
                if (others is not null)
                {
                    // For a falling slope the held level is the minimum of the until height and
                    // the mirrors, so it drops wherever a mirror is lower. For a rising slope,
                    // maximum is used instead.
                    pit = falls ? new MinField(pit, others) : new MaxField(pit, others);
                }
                // A falling slope cannot go below its held level, so it is the maximum of its
                // plane and that level. A rising slope cannot go above it, so it is the minimum.
                field = falls ? new MaxField(plane, pit) : new MinField(plane, pit);
            }
            if (falls)
            {
                // Falling slopes combine by maximum, so the nearest edge's slope governs; rising
                // slopes combine by minimum.
                into = into is null ? field : new MaxField(into, field);
            }
            else
            {
                outof = outof is null ? field : new MinField(outof, field);
            }
        }
        // Both sides: the lower of the two.
        return into is not null && outof is not null ? new MinField(outof, into)
            : into ?? outof ?? new PlaneField(sh.Base.Elevation, 0, 0);
    }

    /// <summary>One shape's piece over its outline, the heights where they were put, the laid ones in between.</summary>
    private static Piece? Piece1(int region, Shape sh, IReadOnlyList<Vec2> laid, IReadOnlyList<Vec2> corners,
        IReadOnlyList<double>? rises, IReadOnlyList<IReadOnlyList<Vec2>> holes, double reference,
        List<string> notes)
    {
        // Each mesh point carries two values, used below as [0] the top and [1] its offset over
        // the base field. A mesh that cannot be built gives no piece.
        var m = PlanMesh.Of(laid, holes, 2);
        if (m is null)
        {
            return null;
        }

        var own = new List<string>();
        if (sh.Drains.Any(d => d.Centre))
        {
            // A centred drain sits at the centroid, or at an interior point when that is outside or in a hole.
            var mid = Polygon2.Centroid(laid);
            // If the centroid falls outside the outline or inside a hole, an interior point of the
            // outline is used instead.
            if (!Polygon2.Contains(laid, mid) || holes.Any(h => Polygon2.Contains(h, mid)))
            {
                mid = Polygon2.InteriorPoint(laid);
            }
            // Every centred drain is moved to the chosen spot before the mesh points are placed.
            sh = sh with { Drains = [.. sh.Drains.Select(d => d.Centre ? d with { At = mid } : d)] };
        }
        var field = FieldOf(sh, corners, laid, own, out var cornersTop, rises);
        // Points that exist before any insertion. When nothing else fixes them, seeding sets their
        // offsets from the corner heights, or to 0.
        var boundary = m.Points.Count;
        var fixedAt = new Dictionary<int, Func<Vec2, double>>();
        var lineRules = new List<(Vec2, Vec2, Func<Vec2, double>)>();
        // A level counts relative to the reference. Example: level 3.2 with reference 3.0 gives a
        // rise of 0.2.
        double Rise(ShapePoint p) => p.Level is { } a ? a - reference : p.Offset ?? 0.0;
        void Unless(string what) => own.Add(what + " lies outside the outline; left out.");
        foreach (var p in sh.Points)
        {
            // A negative index means the point could not be placed in the mesh and is reported as
            // outside the outline.
            var i = m.Insert(p.At, null, 1e-6);
            if (i < 0)
            {
                Unless($"The point at ({p.At.X:0.###}, {p.At.Y:0.###})");
                continue;
            }
            var rise = Rise(p);
            // The offset is rise minus the field, so top = field + offset lands exactly on the
            // rise.
            fixedAt[i] = q => rise - field.At(q); // the offset its rise sets over the base field
        }
        foreach (var dr in sh.Drains)
        {
            var depth = dr.Depth;
            if (dr.To is { } to)
            {
                if (!m.InsertSegment(dr.At, to))
                {
                    Unless("A channel drain");
                    continue;
                }
                // A channel's offset is −depth along its whole length, so it follows the base
                // field sunk by the depth.
                lineRules.Add((dr.At, to, _ => -depth));
            }
            else if (dr.Grate > 1e-6)
            {
                var half = dr.Grate / 2;
                var square = new[] { dr.At + new Vec2(-half, -half), dr.At + new Vec2(half, -half),
                                     dr.At + new Vec2(half, half), dr.At + new Vec2(-half, half) };
                // All four grate corners must lie in the mesh, or the whole grate is left out.
                if (square.Any(q => m.Locate(q, 1e-9) is null))
                {
                    Unless("A drain's grate");
                    continue;
                }
                for (var i = 0; i < 4; i++)
                {
                    m.InsertSegment(square[i], square[(i + 1) % 4]);
                    lineRules.Add((square[i], square[(i + 1) % 4], _ => -depth));
                }
                // The drain's centre inside the grate is pinned at the same depth when it can be
                // inserted.
                var inner = m.Insert(dr.At, null, 1e-6);
                if (inner >= 0)
                {
                    fixedAt[inner] = _ => -depth;
                }
            }
            else
            {
                var i = m.Insert(dr.At, null, 1e-6);
                if (i < 0)
                {
                    Unless($"The drain at ({dr.At.X:0.###}, {dr.At.Y:0.###})");
                    continue;
                }
                fixedAt[i] = _ => -depth;
            }
        }
        // Lines are inserted after drains. Because seeding takes the first matching rule, a point
        // on both a drain and a line takes the drain's value.
        foreach (var ln in sh.Lines)
        {
            if (!m.InsertSegment(ln.A, ln.B))
            {
                Unless("A line");
                continue;
            }
            // The rises at the two ends: from levels over the reference, from offsets, or zero.
            double ta, tb;
            if (ln.Level is { } lv)
            {
                (ta, tb) = (lv[0] - reference, lv[1] - reference);
            }
            else if (ln.Offset is { } off)
            {
                (ta, tb) = (off[0], off[1]);
            }
            else
            {
                (ta, tb) = (0, 0);
            }
            var (a, b) = (ln.A, ln.B);
            var len2 = Vec2.Dot(b - a, b - a);
            lineRules.Add((a, b, p =>
            {
                // s is the projection of p onto the line, clamped to [0,1], or 0 for a zero-length
                // line. Example: rises 0 and 0.1 at a quarter along give a top of 0.025.
                var s = len2 > 0 ? Math.Clamp(Vec2.Dot(p - a, b - a) / len2, 0, 1) : 0;
                return ta + (tb - ta) * s - field.At(p);
            }));
        }
        // Precedence per point: a line or drain rule, then a pinned point, then the initial
        // points' default offset. Other points are left as the mesh holds them.
        void Seed()
        {
            for (var i = 0; i < m.Points.Count; i++)
            {
                var p = m.Points[i];
                double? v = null;
                foreach (var (a, b, rule) in lineRules)
                {
                    if (OnLine(p, a, b))
                    {
                        v = rule(p);
                        break;
                    }
                }
                if (v is null && fixedAt.TryGetValue(i, out var f))
                {
                    v = f(p);
                }
                if (v is null && i < boundary)
                {
                    v = cornersTop is not null ? cornersTop.At(p) - field.At(p) : 0;
                }
                if (v is { } h)
                {
                    m.Values[i][1] = h; // bottom first; the top is taken from it below
                }
            }
        }
        // Seeding before `Refine` gives the split offsets to work with. Afterwards, points lying
        // on a rule are reset directly from it.
        Seed();
        Refine(m, field);
        for (var i = 0; i < m.Points.Count; i++)
        {
            var p = m.Points[i];
            foreach (var (a, b, f) in lineRules)
            {
                if (OnLine(p, a, b))
                {
                    m.Values[i][1] = f(p);
                    break;
                }
            }
            // The top is the field plus the offset. Because it is recomputed after the split, the
            // top follows every seam of the field exactly.
            m.Values[i][0] = field.At(p) + m.Values[i][1];
        }
        // The piece's plane, when all its heights lie on one.
        (double, double, double)? planar = null;
        // A piece whose tops all lie within 1e-6 of one plane records that plane.
        if (Fit(m.Points, m.Values.Select(v => v[0]).ToList()) is { } area && area.Item4 < 1e-6)
        {
            planar = (area.Item1, area.Item2, area.Item3);
        }
        // The shape's own notes come before the notes passed in.
        return new Piece(region, sh, m, planar, [.. own, .. notes]);
    }

    /// <summary>
    /// A point counts as on a segment within 1e-7. This same test attaches line and drain rules to
    /// mesh points both before and after splitting.
    /// </summary>
    private static bool OnLine(Vec2 p, Vec2 a, Vec2 b) => Polyline2.SegmentDistance(p, a, b) < 1e-7;

    /// <summary>Split a piece at a floor height and return the plan area of the triangles that dip below it.</summary>
    public static double Hold(Piece p, double floor)
    {
        // The split changes the piece's own mesh, so that each triangle lies wholly on one side of
        // the floor height.
        p.Mesh.Split(i => p.H(i) - floor, null, 1e-12);
        var area = 0.0;
        foreach (var (ia, ib, ic) in p.Mesh.Triangles)
        {
            // Triangles with any vertex above the floor are skipped. Of the rest, only those with
            // a vertex strictly below it add their plan area, so triangles lying exactly on the
            // floor add nothing.
            if (p.H(ia) > floor + 1e-9 || p.H(ib) > floor + 1e-9 || p.H(ic) > floor + 1e-9)
            {
                continue;
            }
            if (p.H(ia) < floor - 1e-9 || p.H(ib) < floor - 1e-9 || p.H(ic) < floor - 1e-9)
            {
                area += Math.Abs(Vec2.Cross(p.Mesh.Points[ib] - p.Mesh.Points[ia],
                                            p.Mesh.Points[ic] - p.Mesh.Points[ia])) / 2;
            }
        }

        return area;
    }

    /// <summary>Move a surface subdivision with its element: its points, directions, levels, edges and regions.</summary>
    public static void Carry(JsonObject surface, Placement2D t, int corners)
    {
        void Move(JsonObject o, int n)
        {
            // Positions are transformed wherever these keys appear, on the object itself and on
            // its points, lines and drains.
            foreach (var key in new[] { "at", "to", "a", "b", "slopeOrigin" })
            {
                foreach (var (node, set) in Items(o, key))
                {
                    if (Pt(node) is { } p)
                    {
                        set(PointNode(t.Point(p)));
                    }
                }
            }
            if (Json.Number(o["slopeDirection"]) is { } direction)
            {
                // The stored direction in degrees is turned by the placement's angle mapping and
                // stored again in degrees, rounded to 9 places.
                o["slopeDirection"] = Math.Round(t.Angle(direction * Math.PI / 180.0) * 180.0 / Math.PI, 9);
            }
            // Only absolute levels move with a vertical rise. Offsets are relative to the surface
            // and stay as they are; a non-numeric entry in a level pair becomes null.
            if (Math.Abs(t.Rise) > 0)
            {
                foreach (var key in new[] { "points", "lines" })
                {
                    foreach (var x in ((o[key] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
                    {
                        if (x[Level] is JsonArray pair)
                        {
                            x[Level] = new JsonArray(pair.Select(v => (JsonNode?)(Json.Number(v) + t.Rise)).ToArray());
                        }
                        else if (Json.Number(x[Level]) is { } level)
                        {
                            x[Level] = level + t.Rise;
                        }
                    }
                }
            }
            // Edge indices and corner heights change only when the placement mirrors, because
            // mirroring reverses the corner order.
            if (!t.Mirrored)
            {
                return;
            }
            foreach (var e in ((o["edges"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
            {
                if (Json.Number(e["edge"]) is { } edge && n > 0)
                {
                    // With n corners reversed, edge k from corner k to k+1 becomes edge n−2−k mod
                    // n. Example: with n 4, edge 0 maps to 2 and edge 3 maps to 3.
                    e["edge"] = ((n - 2 - (int)edge) % n + n) % n;
                }
            }
            if (o["cornerZ"] is JsonArray zs)
            {
                o["cornerZ"] = new JsonArray(Enumerable.Reverse(zs).Select(v => v?.DeepClone()).ToArray());
            }
        }

        Move(surface, corners);
        // A region's outline is moved and, under a mirror, reversed, keeping its orientation. Its
        // edges are then reindexed against that outline's own point count.
        foreach (var region in ((surface["regions"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
        {
            var outline = Loop(region["outline"]);
            if (outline.Count >= 3)
            {
                var moved = outline.Select(p => t.Point(p)).ToList();
                if (t.Mirrored)
                {
                    moved.Reverse();
                }
                region["outline"] = new JsonArray(moved.Select(p => (JsonNode?)PointNode(p)).ToArray());
            }
            Move(region, outline.Count);
        }
    }

    /// <summary>Every value under a key: on the object itself, and on each of its points, lines and drains.</summary>
    private static IEnumerable<(JsonNode? Node, Action<JsonNode?> Set)> Items(JsonObject o, string key)
    {
        // Each value comes with a setter that writes back to the object it came from, so callers
        // can replace nodes in place.
        if (o.ContainsKey(key))
        {
            yield return (o[key], v => o[key] = v);
        }
        foreach (var list in new[] { "points", "lines", "drains" })
        {
            foreach (var item in ((o[list] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
            {
                if (item.ContainsKey(key))
                {
                    yield return (item[key], v => item[key] = v);
                }
            }
        }
    }

    /// <summary>Carry edge slopes and corner heights from an old outline to a new one where edges and corners remain.</summary>
    public static void RemapEdges(JsonObject surface, IReadOnlyList<Vec2> was, IReadOnlyList<Vec2> now)
    {
        // Each edge slope moves to the first new edge that lies on its old edge's line, runs the
        // same way and overlaps it. Slopes with no match or a bad index are dropped.
        if (surface["edges"] is JsonArray edges)
        {
            var kept = new JsonArray();
            foreach (var e in edges.OfType<JsonObject>())
            {
                if (Json.Number(e["edge"]) is not { } edge || edge < 0 || edge >= was.Count)
                {
                    continue;
                }
                var a = was[(int)edge];
                var b = was[((int)edge + 1) % was.Count];
                var found = -1;
                for (var i = 0; i < now.Count && found < 0; i++)
                {
                    if (SameLine(a, b, now[i], now[(i + 1) % now.Count]))
                    {
                        found = i;
                    }
                }
                if (found >= 0)
                {
                    JsonNode copy = e.DeepClone();
                    copy["edge"] = found;
                    kept.Add(copy);
                }
            }
            // When no slope survives, the key is removed rather than left as an empty array.
            if (kept.Count > 0)
            {
                surface["edges"] = kept;
            }
            else
            {
                surface.Remove("edges");
            }
        }
        // Corner heights are rebuilt with one entry per new corner. A new corner within 1e-6 of an
        // old one takes that corner's height, and any other gets null.
        if (surface["cornerZ"] is JsonArray zs)
        {
            var moved = new JsonArray();
            foreach (var p in now)
            {
                var at = -1;
                for (var i = 0; i < was.Count && at < 0; i++)
                {
                    if ((was[i] - p).Length < 1e-6)
                    {
                        at = i;
                    }
                }
                moved.Add(at >= 0 && at < zs.Count ? zs[at]?.DeepClone() : null);
            }
            surface["cornerZ"] = moved;
        }
    }

    /// <summary>Whether segment c-d lies on the line of a-b, runs the same way and overlaps it.</summary>
    private static bool SameLine(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
    {
        var e = b - a;
        var length = e.Length;
        if (length < 1e-9 || (d - c).Length < 1e-9)
        {
            return false;
        }
        // Both ends of c–d must be within 1e-6 of the infinite line through a and b.
        if (Math.Abs(Vec2.Cross(e, c - a)) / length > 1e-6 || Math.Abs(Vec2.Cross(e, d - a)) / length > 1e-6)
        {
            return false;
        }
        if (Vec2.Dot(e, d - c) <= 0)
        {
            return false;
        }
        // s and the value beside it are c and d as fractions along a–b. The overlap of [s, t] with
        // [0, 1] must exceed 1e-6. Example: a–b (0,0)–(10,0) and c–d (8,0)–(14,0) give s 0.8 and t
        // 1.4→1, so the overlap is 0.2.
        var s = Vec2.Dot(c - a, e) / (length * length);
        return Math.Min(Vec2.Dot(d - a, e) / (length * length), 1) - Math.Max(s, 0) > 1e-6;
    }

    /// <summary>
    /// The part of a surface subdivision that falls on one piece of a split element: its points, drains, lines
    /// (cut where they leave it) and regions, with edges and corner heights carried to the new outline.
    /// </summary>
    public static JsonObject Share(JsonObject surface, Func<Vec2, bool> on, IReadOnlyList<Vec2> was,
        IReadOnlyList<Vec2> now)
    {
        var copy = surface.DeepClone().AsObject();
        foreach (var key in new[] { "points", "drains" })
        {
            if (copy[key] is JsonArray items)
            {
                // A centred drain or point with no position goes to every piece. Any other needs
                // its position, and its "to" when it has one, on the piece.
                copy[key] = new JsonArray(items.OfType<JsonObject>()
                    .Where(x => x["centre"] is not null && x["at"] is null
                                || Pt(x["at"]) is { } at && on(at) && (Pt(x["to"]) is not { } to || on(to)))
                    .Select(x => x.DeepClone()).ToArray());
            }
        }
        if (copy["lines"] is JsonArray lines)
        {
            var kept = new JsonArray();
            foreach (var line in lines.OfType<JsonObject>())
            {
                if (Pt(line["a"]) is not { } a || Pt(line["b"]) is not { } b)
                {
                    continue;
                }
                var ia = on(a);
                var ib = on(b);
                // A line with neither end on the piece is dropped, and one with both ends on it is
                // kept whole.
                if (!ia && !ib)
                {
                    continue;
                }
                JsonNode part = line.DeepClone();
                if (!(ia && ib))
                {
                    double lo = 0, hi = 1;
                    // Bisection for the crossing: lo stays on the kept end's side. Sixty halvings
                    // narrow the interval far below double precision of the parameter.
                    for (var k = 0; k < 60; k++)
                    {
                        var mid = (lo + hi) / 2;
                        if (on(a + (b - a) * mid) == ia)
                        {
                            lo = mid;
                        }
                        else
                        {
                            hi = mid;
                        }
                    }

                    // The kept end's value stays; the cut end takes the value where the line is cut.
                    double[]? Cut(double[]? v)
                        => v is null ? null
                            : ia ? new[] { v[0], v[0] + (v[1] - v[0]) * lo }
                                 : new[] { v[0] + (v[1] - v[0]) * lo, v[1] };

                    // The cut end moves to the last parameter found on the kept side. Its level or
                    // offset is interpolated there; for example, levels [3.0, 3.2] cut at 0.25
                    // from a kept `a` become [3.0, 3.05].
                    var cut = a + (b - a) * lo;
                    // Levels take precedence over offsets when both are stored, matching the order
                    // `Piece1` uses.
                    var key = part[Level] is not null ? Level : "offset";
                    var values = Cut(Pair(part[key]));
                    part[ia ? "b" : "a"] = new JsonArray(cut.X, cut.Y);
                    if (values is not null)
                    {
                        part[key] = new JsonArray(values[0], values[1]);
                    }
                }
                kept.Add(part);
            }
            copy["lines"] = kept;
        }
        if (copy["regions"] is JsonArray regions)
        {
            copy["regions"] = new JsonArray(regions.OfType<JsonObject>()
                .Where(r =>
                {
                    var outline = Loop(r["outline"]);
                    // A region goes to the piece that holds its outline's centroid. A region
                    // without a usable outline, such as a room region, goes to every piece.
                    return outline.Count < 3 || on(Polygon2.Centroid(outline));
                })
                .Select(r => r.DeepClone()).ToArray());
        }
        // The copy's edges and corner heights are carried from the old outline to this piece's
        // outline.
        RemapEdges(copy, was, now);
        return copy;
    }

    /// <summary>A graph of z over x and y: flat pieces are its rules, the splits their seams.</summary>
    private abstract record Field
    {
        public abstract double At(Vec2 p);
    }

    /// <summary>
    /// z = A + B·x + C·y. These are the leaves that `Refine` and `FieldOf` compose.
    /// </summary>
    private sealed record PlaneField(double A, double B, double C) : Field
    {
        public override double At(Vec2 p) => A + B * p.X + C * p.Y;
    }

    /// <summary>
    /// The seam where L equals R is where `Refine` splits the mesh, so this minimum is linear on
    /// each side of it.
    /// </summary>
    private sealed record MinField(Field L, Field R) : Field
    {
        public override double At(Vec2 p) => Math.Min(L.At(p), R.At(p));
    }

    private sealed record MaxField(Field L, Field R) : Field
    {
        public override double At(Vec2 p) => Math.Max(L.At(p), R.At(p));
    }

    /// <summary>One shape solved over one outline: its mesh with top and offset per point, its plane if any, and notes.</summary>
    public sealed record Piece(int Region, Shape Shape, PlanMesh Mesh, (double, double, double)? Plane,
                               IReadOnlyList<string> Notes)
    {
        /// <summary>
        /// Value [0] of each mesh point holds the solved top; [1] holds the offset over the base
        /// field.
        /// </summary>
        public double H(int i) => Mesh.Values[i][0];

        /// <summary>
        /// An empty mesh gives 0 instead of throwing.
        /// </summary>
        public double Min => Mesh.Values.Count == 0 ? 0 : Mesh.Values.Min(v => v[0]);

        public double Max => Mesh.Values.Count == 0 ? 0 : Mesh.Values.Max(v => v[0]);

        /// <summary>
        /// Null when the mesh gives no values at p.
        /// </summary>
        public double? At(Vec2 p) => Mesh.ValuesAt(p)?[0];

        /// <summary>The area of the top itself, not the ground it covers: 3D triangle areas of the leaf pieces.</summary>
        public double SurfaceArea
        {
            get
            {
                var sum = 0.0;
                foreach (var (ia, ib, ic) in Mesh.Triangles)
                {
                    var a = Mesh.Points[ia].At(H(ia));
                    var b = Mesh.Points[ib].At(H(ib));
                    var c = Mesh.Points[ic].At(H(ic));
                    // Half the length of the 3D cross product of two triangle edges is the sloped
                    // triangle's area, so steeper tops give larger sums than their plan area.
                    sum += Vec3.Cross(b - a, c - a).Length / 2;
                }
                return sum;
            }
        }
    }
}
