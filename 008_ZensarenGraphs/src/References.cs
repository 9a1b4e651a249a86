using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Graphs;

/// <summary>
/// An element's reference geometry: its axis, its outline, its placement point, its bounding box or its drafted line.
/// An element without the asked-for shape says so and names the reading that fits it.
/// </summary>
public static class References
{
    /// <summary>The element a port names.</summary>
    public static Entity Element(NodeCall c, string port)
    {
        var id = Values.Text(c[port]);
        if (id.Length == 0) throw new CommandException($"{port}: an element is missing.");
        return c.Model.Get(id) ?? throw new CommandException($"The model has no element {id}.");
    }

    /// <summary>
    /// The element's own storey is used only when it really is a storey; otherwise the storey the
    /// call names, if it is one, and else none, so the height falls back to 0.
    /// </summary>
    private static Entity? StoreyOf(NodeCall c, Entity e)
    {
        var s = Spatial.StoreyOf(c.Model, e.Id);
        if (s != null && s.Class == "IfcBuildingStorey") return s;
        if (c.Storey != null && c.Model.Get(c.Storey) is { Class: "IfcBuildingStorey" } given) return given;
        return null;
    }

    private static double Level(NodeCall c, Entity e) => StoreyOf(c, e)?.Num("elevation", 0) ?? 0;

    /// <summary>
    /// baseOffset is read before offset; an element with neither sits on its storey's plane.
    /// </summary>
    private static double Base(NodeCall c, Entity e) => Level(c, e) + (e.NumOrNull("baseOffset") ?? e.NumOrNull("offset") ?? 0);

    private static Vec3 At(Vec2 p, double z) => new(p.X, p.Y, z);

    /// <summary>A curve's centre line and two ends. The base: a stick's own two elevations are drawn, the rest at their storey's plane.</summary>
    public static object[] Axis(NodeCall c)
    {
        var e = Element(c, "id");
        IReadOnlyList<List<Vec3>> lines;
        if (e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray)
        {
            var p = PathCurve.Of(e);
            // A stick's own baseOffset is taken as an absolute height and wins; otherwise a
            // topOffset hangs it from the storey top (elevation + height, 3 when unset), e.g. 6 +
            // 3 + (-0.5) = 8.5.
            var z = e.NumOrNull("baseOffset") is { } b ? b
                : e.NumOrNull("topOffset") is { } top && StoreyOf(c, e) is { } low ? low.Num("elevation", 0) + low.Num("height", 3) + top
                : Base(c, e);
            // An arc is sampled along its whole length; a straight path needs only its two ends.
            var flat = p.IsArc ? p.Line(0, p.Length, 0) : [p.Start, p.End];
            lines = [flat.Select(x => At(x, z)).ToList()];
        }
        else if (e.Attrs["points"] is JsonArray { Count: >= 2 } polyline && e.Attrs["contour"] == null)
            lines = [polyline.Select(p => At(Args.PointOf(p), Base(c, e))).ToList()];
        else if (e.Class == "IfcGrid" && e.Attrs["axes"] is JsonArray declared)
        {
            var z = Level(c, e);
            lines = declared.OfType<JsonObject>()
                .Where(a => a["a"] is JsonArray && a["b"] is JsonArray)
                .Select(a => new List<Vec3> { At(Args.PointOf(a["a"]), z), At(Args.PointOf(a["b"]), z) }).ToList();
            // A grid returns one polyline and one pair of ends per axis, as lists; axes lacking
            // either end are dropped, so the lists can be empty.
            return
            [
                lines.Select(r => (object)new Polyline(r)).ToList(),
                lines.Select(r => (object)r[0]).ToList(),
                lines.Select(r => (object)r[^1]).ToList()
            ];
        }
        else if (c.Query?.Services.All<IStickAxes>().Select(s => s.StickOf(c.Model, e)).FirstOrDefault(x => x.HasValue) is { } row)
            lines = [[row.Item1, row.Item2]];
        else throw new CommandException($"„{e.Name}” ({e.Class}) has no axis: walls, beams, footings, railings and grids have one (a floor's edge: Outline; a drafted line: Drafting geometry).");
        // Only the first line is returned for the non-grid readings.
        var line = lines[0];
        return [new Polyline(line), line[0], line[^1]];
    }

    /// <summary>An element that bounds a closed region: a floor's profile, a room's boundary, a roof's footprint, a site zone.</summary>
    public static object[] Outline(NodeCall c)
    {
        var e = Element(c, "id");
        if (e.Attrs["contour"] is not JsonArray { Count: >= 3 } contour)
            throw new CommandException($"„{e.Name}” ({e.Class}) has no outline: floors, rooms, roofs and site zones have one (a wall: Axis; any element: Bounding box).");
        var z = Base(c, e);
        var points = contour.Select(p => At(Args.PointOf(p), z)).ToList();
        // A ring that repeats its first point at the end is closed by the Closed flag instead, so
        // the duplicate is dropped; a triangle keeps all three points.
        if (points.Count > 3 && (points[0] - points[^1]).Length < 1e-9) points.RemoveAt(points.Count - 1);
        return [new Polyline(points, Closed: true), points.Cast<object>().ToList()];
    }

    /// <summary>An element's origin and rotation, in degrees: 0 is +X, counting towards +Y.</summary>
    public static object[] Location(NodeCall c)
    {
        var e = Element(c, "id");
        if (e.Attrs["at"] is JsonArray at)
            return [At(Args.PointOf(at), Base(c, e)), e.NumOrNull("rotation") ?? 0];
        // A door or window without its own point is placed on the wall its opening voids, at the
        // opening's distance along the wall's path.
        if (c.Model.RelatingOf(e.Id, "IfcRelFillsElement") is { } opening
            && c.Model.RelatingOf(opening.Id, "IfcRelVoidsElement") is { } wall
            && wall.Attrs["start"] is JsonArray && wall.Attrs["end"] is JsonArray)
        {
            var path = PathCurve.Of(wall);
            // Clamping keeps an opening listed past either end of the wall on the wall itself.
            var along = Math.Clamp(opening.Num("along", 0), 0, path.Length);
            var tan = path.TangentAt(along);
            // A sill measured from the finished floor comes from the openings service, less the
            // wall's base offset so it is again relative to the wall base; without that service or
            // entry the opening's own sill is used.
            var sill = opening.Str("sillFrom") == "finished"
                && c.Query?.Services.Get<IWallOpenings>()?.Openings(c.Model).FirstOrDefault(o => o.OpeningId == opening.Id) is { } finished
                    ? finished.Sill - wall.Num("baseOffset", 0)
                    : opening.Num("sill", 0);
            // The rotation follows the wall's tangent there: a tangent of (0, 1) gives 90 degrees.
            return [At(path.PointAt(along), Base(c, wall) + sill), Math.Atan2(tan.Y, tan.X) * 180 / Math.PI];
        }
        throw new CommandException($"„{e.Name}” ({e.Class}) is not placed at a point: columns, pad footings, furniture, doors and windows are (a wall: Axis; any element: Bounding box).");
    }

    /// <summary>The smallest box around an element's body and its drafted lines: its two corners, its centre and its size along x, y and z.</summary>
    public static object[] Box(NodeCall c)
    {
        var e = Element(c, "id");
        var g = c.Query?.Geometry(e.Id);
        (Vec3 Lo, Vec3 Hi)? box = null;
        // The first point or part sets the box; later ones only widen it.
        void grow(Vec3 lo, Vec3 hi) => box = box is var (a, b)
            ? (new Vec3(Math.Min(a.X, lo.X), Math.Min(a.Y, lo.Y), Math.Min(a.Z, lo.Z)),
               new Vec3(Math.Max(b.X, hi.X), Math.Max(b.Y, hi.Y), Math.Max(b.Z, hi.Z)))
            : (lo, hi);
        foreach (var part in g?.Parts ?? [])
            if (Measure.Bounds(part.Solid) is var (partLo, partHi)) grow(partLo, partHi);
        foreach (var run in g?.Lines ?? [])
            foreach (var p in run) grow(p, p);
        // Drafted runs are read only when the element has neither body nor lines of its own.
        if (box == null
            && c.Query?.Services.All<IDraftedGeometry>().Select(d => d.RunsOf(c.Model, c.Query.Services, e)).FirstOrDefault(r => r != null) is { } drafted)
            foreach (var p in drafted.SelectMany(r => r.Points)) grow(p, p);
        if (box is not var (lo, hi)) throw new CommandException($"„{e.Name}” ({e.Class}) has no body to measure.");
        // A single point gives a box of size 0 along every axis.
        var size = hi - lo;
        return [lo, hi, (lo + hi) * 0.5, size.X, size.Y, size.Z];
    }

    /// <summary>A drafted element's line — a line, polyline, arc or circle drawn on a plan, section or elevation: the run, its points, its two ends and its centre.</summary>
    public static object[] Drafted(NodeCall c)
    {
        var e = Element(c, "id");
        // The first drafting service that recognises the element answers; an empty answer counts
        // as not drafted.
        var runs = c.Query?.Services is { } services
            && services.All<IDraftedGeometry>().Select(d => d.RunsOf(c.Model, services, e)).FirstOrDefault(r => r != null) is { Count: > 0 } found ? found
            : throw new CommandException(e.Class == "IfcAnnotation"
                ? $"„{e.Name}” is not a drafted line, polyline, arc or circle on a plan, section or elevation (texts, dimensions and tags have no line)."
                : $"„{e.Name}” ({e.Class}) is not drafted: Axis, Outline or Location read a model element.");
        var r0 = runs[0];
        // A closed run ends where it starts, so its end is its first point.
        return [new Polyline(r0.Points, r0.Closed), r0.Points.Cast<object>().ToList(), r0.Points[0], r0.Closed ? r0.Points[0] : r0.Points[^1], r0.Centre];
    }
}

/// <summary>A run of points a property can carry — a path's both ends, an area's corner ring.</summary>
public sealed record Polyline(IReadOnlyList<Vec3> Points, bool Closed = false);
