using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Feature lines in the module: their class, services and commands, and the readers and
/// writers of their attributes that the commands and the profiles share.</summary>
public static partial class FeatureLines
{
    /// <summary>Registers the feature line class, its geometry, quantities and services, and the
    /// commands that add and edit lines.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Feature line", [
            new FieldDescriptor("elevation", "Elevation (contour)", "length"),
            new FieldDescriptor("drape", "On the ground", "bool"),
            new FieldDescriptor("tolerance", "Tolerance", "length", 0.001),
        ], Color));
        r.Geometry(Class, Geometry);
        r.Quantities(Class, Quantities);
        r.Service<INodeProps>(new Props());
        r.Service<IElementPlacement>(new Placement());
        r.Service<IElementRise>(new Rise());
        r.Service<ICommandFollowUp>(new FollowUp());
        r.Service<IIfcAnnotationCurves>(new IfcCurves());
        var handlers = new Handlers();
        r.Command("addFeatureLine", "Feature line", (ctx, a) => Add(ctx, a));
        r.Command("updateFeatureLine", "Change feature line", Edit);
        r.Command("setFeatureLineElevations", "Feature line elevations", SetCorners);
        r.Command("setSegmentGrade", "Segment grade", handlers.SetSegmentGrade);
        r.Command("dragContour", "Drag contour", handlers.DragContour);
        r.Query("nearestContour", handlers.NearestContour);
    }

    /// <summary>Adds a feature line on the terrain named (<c>terrainId</c>) or the one under its
    /// first point, in that terrain's storey.</summary>
    public static JsonObject Add(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        var first = ReadPoints(a["points"]).Item1.FirstOrDefault();
        var terrain = Terrains.Require(m, (string?)a["terrainId"] ?? Terrains.Under(m, first)?.Id);
        var attrs = new JsonObject { [TerrainKey] = terrain.Id };
        Write(attrs, a, null);
        var s = Check(attrs, terrain);
        var n = m.OfClass(Class).Count() + 1;
        var name = ((string?)a["name"])?.Trim() is { Length: > 0 } given ? given
            : (s.Section ? "Section line " : "Feature line ") + n.ToString(CultureInfo.InvariantCulture);
        var line = new Entity(ctx.NewId(), Class, name, attrs);
        ctx.Add(line);
        if (Spatial.StoreyOf(m, terrain.Id) is { } storey) Spatial.Contain(ctx, storey.Id, line.Id);
        return new JsonObject { ["id"] = line.Id, ["terrainId"] = terrain.Id };
    }

    /// <summary>The feature line with that id; refused where there is none.</summary>
    public static Entity Require(IModelView m, string? id) =>
        m.Get(id ?? "") is { } e && Is(e) ? e : throw new CommandException("There is no such feature line.");

    /// <summary>The terrain a feature line lies on; refused where it is gone.</summary>
    public static Entity TerrainOf(IModelView m, Entity line) =>
        m.Get(line.Str(TerrainKey) ?? "") is { } t && Terrains.IsTerrain(t) ? t
            : throw new CommandException("The feature line's terrain is gone.");

    /// <summary>What refuses an edit of a locked corner.</summary>
    public static string LockedMessage(int k) =>
        $"Point {k + 1} is locked: unlock it to change it.";

    /// <summary>Writes the attributes given in <paramref name="a"/> onto a line's attributes:
    /// its points, closed, arcs, grades, drape, elevation, tolerance, section, curves, locks and
    /// reach. A null elevation or reach clears it.</summary>
    public static void Write(JsonObject attrs, JsonObject a, Entity? e)
    {
        if (a["points"] is JsonArray)
        {
            var (corners, z) = ReadPoints(a["points"]);
            attrs["points"] = PointsJson(corners, z);
        }
        foreach (var key in new[] { "closed", "drape", "section" })
            if (a[key] is JsonValue v && v.TryGetValue<bool>(out var on))
            {
                if (on) attrs[key] = true;
                else attrs.Remove(key);
            }
        if (a["arcs"] is JsonArray arcs)
            attrs["arcs"] = new JsonArray([.. arcs.Select(x => (JsonNode)(Json.Number(x) ?? 0))]);
        if (a["grades"] is JsonArray grades) WriteGrades(attrs, [.. grades.Select(g => g is null ? null : Grade(g))]);
        if (a["curves"] is JsonArray curves) WriteCurves(attrs, [.. curves.Select(c => Json.Number(c) ?? 0)]);
        if (a["locked"] is JsonArray locked) attrs["locked"] = locked.DeepClone();
        foreach (var key in new[] { "elevation", "tolerance", "reach" })
            if (a.ContainsKey(key))
            {
                if (Json.Number(a[key]) is { } v) attrs[key] = R(v);
                else attrs.Remove(key);
            }
    }

    /// <summary>Stores a grade per segment, null where it has none; no grade at all drops the key.</summary>
    public static void WriteGrades(JsonObject attrs, IReadOnlyList<double?> grades)
    {
        if (grades.Any(g => g.HasValue)) attrs["grades"] = new JsonArray([.. grades.Select(g => g is { } v ? (JsonNode)R(v) : null)]);
        else attrs.Remove("grades");
    }

    /// <summary>Stores a vertical curve length per corner; no curve at all drops the key.</summary>
    public static void WriteCurves(JsonObject attrs, IReadOnlyList<double> curves)
    {
        if (curves.Any(c => c > 0)) attrs["curves"] = new JsonArray([.. curves.Select(c => (JsonNode)R(Math.Max(0, c)))]);
        else attrs.Remove("curves");
    }

    /// <summary>Stores the indices of the locked corners, as <see cref="SpecOf(JsonObject)"/> reads
    /// them; none locked drops the key.</summary>
    public static void WriteLocked(JsonObject attrs, IReadOnlyList<bool> locked)
    {
        var on = Enumerable.Range(0, locked.Count).Where(i => locked[i]).ToList();
        if (on.Count > 0) attrs["locked"] = new JsonArray([.. on.Select(i => (JsonNode)i)]);
        else attrs.Remove("locked");
    }

    /// <summary>A line's path in plan: its corners with the inner points of its arcs, a closed
    /// line ending on its first corner again.</summary>
    public static List<Vec2> Flat(Spec s) =>
        [.. Laid(s, [.. s.Corners.Select(_ => (double?)0)]).Pts.Select(p => p.Xy)];

    /// <summary>How far a point lies in plan from a line's path.</summary>
    public static double Distance(Spec s, Vec2 p) => PolyDistance(Flat(s), p);

    /// <summary>How far a point lies from a polyline; infinitely far from one with no point.</summary>
    public static double PolyDistance(IReadOnlyList<Vec2> line, Vec2 p)
    {
        if (line.Count == 0) return double.PositiveInfinity;
        if (line.Count == 1) return (line[0] - p).Length;
        var best = double.PositiveInfinity;
        for (var i = 0; i + 1 < line.Count; i++) best = Math.Min(best, Polyline2.SegmentDistance(p, line[i], line[i + 1]));
        return best;
    }

    /// <summary>The part of a contour within <paramref name="reach"/> of a point: the whole ring,
    /// closed, where all of a closed ring lies within it; else the run of points around the one
    /// nearest the point, open.</summary>
    public static (List<Vec2> Kept, bool Closed) Within(IReadOnlyList<Vec2> ring, Vec2 p, double reach)
    {
        var closed = ring.Count > 3 && (ring[0] - ring[^1]).Length < 1e-9;
        var pts = closed ? ring.Take(ring.Count - 1).ToList() : ring.ToList();
        bool Near(int i) => (pts[i] - p).Length <= reach;
        if (closed && Enumerable.Range(0, pts.Count).All(Near)) return (pts, true);
        var n = pts.Count;
        var nearest = Enumerable.Range(0, n).MinBy(i => (pts[i] - p).Length);
        if (!Near(nearest)) return ([], false);
        int lo = nearest, hi = nearest, count = 1;
        // A closed ring wraps round, never taking a point twice.
        while (count < n && (closed || lo > 0) && Near((lo - 1 + n) % n)) { lo = (lo - 1 + n) % n; count++; }
        while (count < n && (closed || hi < n - 1) && Near((hi + 1) % n)) { hi = (hi + 1) % n; count++; }
        return ([.. Enumerable.Range(0, count).Select(k => pts[(lo + k) % n])], false);
    }

    /// <summary>A line's spec with extra corners on its straight segments where they pass within
    /// reach of a point, a quarter of the reach apart, so the part dragged can bend. The new
    /// corners take the heights of their segment's ends where both have one, no grade, curve or lock.</summary>
    public static Spec Densified(Spec s, Vec2 p, double reach)
    {
        var step = Math.Max(1e-3, reach / 4);
        var corners = new List<Vec2>(); var z = new List<double?>(); var rises = new List<double>();
        var grades = new List<double?>(); var curves = new List<double>(); var locked = new List<bool>();
        var n = s.Corners.Count;
        for (var k = 0; k < n; k++)
        {
            corners.Add(s.Corners[k]); z.Add(s.Z[k]); curves.Add(s.CurveAt(k)); locked.Add(s.LockedAt(k));
            if (k >= s.Segments) continue;
            var edge = s.Edge(k);
            rises.Add(s.Rises[k]); grades.Add(s.Grades[k]);
            if (edge.IsArc || Polyline2.SegmentDistance(p, s.Corners[k], s.Corners[(k + 1) % n]) > reach) continue;
            var a = s.Corners[k]; var b = s.Corners[(k + 1) % n];
            var parts = (int)Math.Ceiling((b - a).Length / step);
            for (var j = 1; j < parts; j++)
            {
                var f = (double)j / parts;
                corners.Add(a + (b - a) * f);
                z.Add(s.Z[k] is { } za && s.Z[(k + 1) % n] is { } zb ? R(za + (zb - za) * f) : null);
                curves.Add(0); locked.Add(false);
                rises.Add(0); grades.Add(grades[^1]);
            }
        }
        return s with
        {
            Corners = corners, Z = z, Rises = [.. rises], Grades = [.. grades],
            Curves = [.. curves], Locked = [.. locked],
        };
    }

    /// <summary>A point from <c>[x, y]</c>, or null.</summary>
    private static Vec2? Vec(JsonNode? node) =>
        node is JsonArray { Count: >= 2 } p && Json.Number(p[0]) is { } x && Json.Number(p[1]) is { } y ? new Vec2(x, y) : null;

    /// <summary>A band's weight at a distance from its line: 1 on the line, falling smoothly to 0
    /// at its reach.</summary>
    private static double Shepard(double distance, double reach)
    {
        var f = Math.Clamp(1 - distance / reach, 0, 1);
        return f * f;
    }
}
