using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>The user's own loads on the model: an area over a slab, a line across, a point on the plan.</summary>
/// <remarks>Three commands place them; <see cref="Placement"/> moves them with the model.</remarks>
public static class UserLoads
{
    public const string AreaClass = "IfcStructuralPlanarAction";
    public const string LineClass = "IfcStructuralCurveAction";
    public const string PointClass = "IfcStructuralPointAction";

    public const string Area = "area";
    public const string Line = "line";
    public const string Point = "point";

    /// <summary>The tint of a user's load wherever it is drawn, one for all three kinds.</summary>
    public const string Color = "#c2410c";

    /// <summary>The classes of the user's loads, whatever kind of thing they act on.</summary>
    public static readonly string[] Classes = [AreaClass, LineClass, PointClass];

    /// <summary>
    /// Any class that is neither the area class nor the line class counts as a point load. Callers
    /// must check Classes first, as Read does.
    /// </summary>
    public static string KindOf(string cls) => cls == AreaClass ? Area : cls == LineClass ? Line : Point;

    /// <summary>The directions a load can act in.</summary>
    public static readonly string[] Directions = ["down", "up", "+x", "-x", "+y", "-y"];

    /// <summary>The unit vector of a direction name.</summary>
    public static Vec3 Vector(string direction) => direction switch
    {
        "up" => new Vec3(0, 0, 1),
        "+x" => new Vec3(1, 0, 0),
        "-x" => new Vec3(-1, 0, 0),
        "+y" => new Vec3(0, 1, 0),
        "-y" => new Vec3(0, -1, 0),
        _ => new Vec3(0, 0, -1),
    };

    /// <summary>The unit of the value a kind of load carries.</summary>
    public static string Unit(string kind) => kind switch
    {
        Area => "kN/m²",
        Line => "kN/m",
        _ => "kN",
    };

    /// <summary>Reads a load, or null when the element is none.</summary>
    public static UserLoad? Read(Entity e)
    {
        if (!Classes.Contains(e.Class))
            return null;

        var kind = KindOf(e.Class);
        // A line load missing either end, or a point load without "at", gets no points. Geometry
        // then draws it as having no place.
        IReadOnlyList<Vec2> points = kind switch
        {
            Area => Args.StoredPoints(e.Attrs["points"]),
            Line when Args.TryPoint(e.Attrs["a"]) is { } a && Args.TryPoint(e.Attrs["b"]) is { } b => [a, b],
            Line => [],
            _ when Args.TryPoint(e.Attrs["at"]) is { } at => [at],
            _ => [],
        };

        // An unknown or absent direction is read as "down". This matches the default arm of
        // Vector.
        return new UserLoad(e, kind, e.Str("caseId"), points, e.Num("z", 0), e.Num("value", 0),
            e.Str("direction") is { } d && Directions.Contains(d) ? d : "down");
    }

    /// <summary>All the user's loads in a view.</summary>
    public static IEnumerable<UserLoad> All(IModelView m) => Classes.SelectMany(m.OfClass).Select(Read).OfType<UserLoad>();

    /// <summary>
    /// Coordinates are stored rounded to six decimals; for example, 1.23456789 becomes 1.234568.
    /// </summary>
    private static JsonArray J(Vec2 p) => new(Math.Round(p.X, 6), Math.Round(p.Y, 6));

    /// <summary>Registers the three kinds, their drawing and their commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        IReadOnlyList<FieldDescriptor> Fields(string unit) =>
        [
            new("caseId", "Load case", "ref"),
            new("value", $"Value ({unit})", "number", Min: 0),
            new("direction", "Direction", "choice", Choices: Directions),
            new("z", "Height above the storey", "length"),
        ];
        r.Class(new ClassDescriptor(AreaClass, "Area load", Fields("kN/m²"), Color, "annotation"));
        r.Class(new ClassDescriptor(LineClass, "Line load", Fields("kN/m"), Color, "annotation"));
        r.Class(new ClassDescriptor(PointClass, "Point load", Fields("kN"), Color, "annotation"));

        // Each of the three classes is drawn by the same producer.
        foreach (var c in Classes)
            r.Geometry(c, Geometry);

        r.Command("addAreaLoad", "Area load", (ctx, a) =>
        {
            var pts = Args.Points(a);
            if (pts.Count < 3)
                throw new CommandException("An area load needs three points at least.");
            // The absolute value accepts either winding of the outline. Collinear or repeated
            // points give an area near zero and are rejected here.
            if (Math.Abs(Polygon2.SignedArea(pts)) < 1e-6)
                throw new CommandException("An area load's outline has no area.");
            return Add(ctx, a, AreaClass, "Area load",
                ("points", new JsonArray(pts.Select(J).ToArray<JsonNode>())));
        });

        r.Command("addLineLoad", "Line load", (ctx, a) =>
        {
            var from = Args.Point(a["a"], "line's start");
            var to = Args.Point(a["b"], "line's end");
            // Ends closer than a millimetre are taken as the same point.
            if ((to - from).Length < 1e-3)
                throw new CommandException("A line load needs a length.");
            return Add(ctx, a, LineClass, "Line load", ("a", J(from)), ("b", J(to)));
        });

        r.Command("addPointLoad", "Point load", (ctx, a) =>
            Add(ctx, a, PointClass, "Point load",
                ("at", J(Args.Point(a["at"], "load's point")))));
    }

    /// <summary>Places one load: its value, its height above the storey, its direction and its load case
    /// are checked and stored beside its position, and the load is put on its storey.</summary>
    private static JsonNode? Add(ICommandContext ctx, JsonObject a, string cls, string name, params (string Name, JsonNode Value)[] place)
    {
        var attrs = new JsonObject();
        foreach (var (n, v) in place)
            attrs[n] = v;

        var storey = Spatial.Require(ctx.Model, a["storeyId"]?.GetValue<string>(), "IfcBuildingStorey");
        var value = Json.Number(a["value"])
            ?? throw new CommandException("A load needs its value.");
        attrs["value"] = CheckValue(value);

        var z = Json.Number(a["z"]) ?? 0;
        // The height must be finite and within 1000 metres of the storey, above or below.
        if (!double.IsFinite(z) || Math.Abs(z) > 1000)
            throw new CommandException("A load's height above its storey is a number of metres.");
        attrs["z"] = z;

        var direction = a["direction"]?.GetValue<string>() ?? "down";
        if (!Directions.Contains(direction))
            throw new CommandException($"A load's direction is {string.Join(", ", Directions)}.");
        attrs["direction"] = direction;

        // Without a case id, a case name is looked up by code, then by name; without either, the default case.
        var caseId = a["caseId"]?.GetValue<string>();
        // An empty id is treated the same as an absent one.
        if (caseId is not { Length: > 0 })
        {
            var named = a["caseName"]?.GetValue<string>();
            if (named is not { Length: > 0 })
                caseId = LoadCases.DefaultForLoads(ctx);
            else
                caseId = LoadCases.All(ctx.Model).FirstOrDefault(c =>
                        string.Equals(c.Code, named, StringComparison.OrdinalIgnoreCase))?.Id
                    ?? LoadCases.All(ctx.Model).FirstOrDefault(c =>
                        string.Equals(c.Name, named, StringComparison.OrdinalIgnoreCase))?.Id
                    ?? throw new CommandException($"There is no load case „{named}”.");
        }
        else
            caseId = LoadCases.Find(ctx.Model, caseId)?.Id ?? throw new CommandException("There is no such load case.");
        attrs["caseId"] = caseId;

        var entity = new Entity(ctx.NewId(), cls, name, attrs);
        // The entity is added only after every check above has passed, so a failing command adds
        // nothing.
        ctx.Add(entity);
        Spatial.Contain(ctx, storey.Id, entity.Id);

        return new JsonObject { ["id"] = entity.Id };
    }

    /// <summary>A value a load can carry: a number above zero — a load that acts with nothing is none, and
    /// the direction gives the way it acts.</summary>
    public static double CheckValue(double v) =>
        double.IsFinite(v) && v > 0 && v < 1e6
            ? v : throw new CommandException("A load's value is a number above zero.");

    /// <summary>The load's own check: a value that can be acted with, and a load case the project has — a
    /// load in an absent case would enter no combination.</summary>
    public static void Check(IModelView m, Entity e)
    {
        CheckValue(e.Num("value"));
        // The case is looked up again here because the stored case id may no longer name a case of
        // the project.
        if (LoadCases.Find(m, e.Str("caseId")) == null)
            throw new CommandException("A load is in a load case of the project.");
        if (!double.IsFinite(e.Num("z")))
            throw new CommandException("A load's height above its storey is a number of metres.");
    }

    /// <summary>The load's level: its storey's elevation.</summary>
    public static double Level(IModelView m, Entity e) => Spatial.Elevation(m, e);

    /// <summary>A number to two decimals, as a label.</summary>
    public static string Format(double v) => Math.Round(v, 2).ToString("0.##",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>An arrow: its shaft from the tail of the load to its point, and an arrowhead at its
    /// point.</summary>
    public static IEnumerable<IReadOnlyList<Vec3>> Arrow(Vec3 at, Vec3 dir, double length = 0.5)
    {
        // The point is where the load acts and the shaft ends there; the head opens behind it,
        // in the two directions across the shaft.
        var tail = at - dir * length;
        yield return [tail, at];

        // The arrowhead opens across a vector that is not parallel to the shaft. For vertical
        // loads that vector is x. For horizontal loads it is z, so the head lies in a vertical
        // plane.
        var across = Math.Abs(dir.Z) > 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 0, 1);
        var h = length * 0.25;
        // With the default length of 0.5, h is 0.125. The head sits 0.125 back from the point and
        // is 0.0625 to each side.
        yield return [at - dir * h + across * (h * 0.5), at, at - dir * h - across * (h * 0.5)];
    }

    /// <summary>Points an area load is drawn beneath: a grid over its bounding box, kept where it lies
    /// in the outline, or one interior point when none does.</summary>
    public static List<Vec2> Spread(IReadOnlyList<Vec2> outline)
    {
        var lo = new Vec2(outline.Min(p => p.X), outline.Min(p => p.Y));
        var hi = new Vec2(outline.Max(p => p.X), outline.Max(p => p.Y));
        const int n = 4;

        var kept = new List<Vec2>();
        for (var i = 0; i < n; i++)
            for (var j = 0; j < n; j++)
            {
                // Each sample is the centre of a grid cell. For a box from 0 to 4 in x, the
                // samples are at 0.5, 1.5, 2.5 and 3.5. At most 16 points are kept.
                var q = new Vec2(lo.X + (hi.X - lo.X) * (i + 0.5) / n, lo.Y + (hi.Y - lo.Y) * (j + 0.5) / n);
                if (Polygon2.Contains(outline, q))
                    kept.Add(q);
            }

        // A thin or concave outline may contain none of the cell centres. One interior point keeps
        // at least one arrow.
        if (kept.Count == 0)
            kept.Add(Polygon2.InteriorPoint(outline));

        return kept;
    }

    /// <summary>A load's drawing: its reference line or outline, its arrows in its direction, and its
    /// place in plan, all in the loads' tint.</summary>
    private static ElementGeometry Geometry(Entity e, IModelView m, IServices services)
    {
        var load = Read(e);
        if (load == null || load.Points.Count == 0)
            return new ElementGeometry([], null, null, ["The load has no place."]);

        // The drawing sits at the storey's elevation plus the load's own height.
        var level = Level(m, e) + load.Z;
        var dir = load.Dir;
        var solids = new List<IReadOnlyList<Vec3>>();
        var plan = new List<PlanItem>();

        switch (load.Kind)
        {
            case Area:
                // The outline, closed, with the arrows spread over it.
                solids.Add([.. load.Points.Select(p => p.At(level)), load.Points[0].At(level)]);

                foreach (var point in Spread(load.Points))
                    solids.AddRange(Arrow(point.At(level), dir));

                plan.Add(new PlanItem("hit", true, load.Points, 0, 2));
                break;

            case Line:
                // The reference line itself with the arrows along it.
                solids.Add([load.Points[0].At(level), load.Points[1].At(level)]);

                // Five arrows at fractions 0, 1/4, 1/2, 3/4 and 1 include both ends of the line.
                for (var i = 0; i <= 4; i++)
                    solids.AddRange(Arrow((load.Points[0] + (load.Points[1] - load.Points[0]) * (i / 4.0)).At(level), dir));

                plan.Add(new PlanItem("hit", false, load.Points, 0, 2));
                break;

            default:
                // A longer arrow, and a small square around the point in plan.
                solids.AddRange(Arrow(load.Points[0].At(level), dir, length: 1.0));

                var at = load.Points[0];
                // The square is 0.2 wide and centred on the load's point.
                plan.Add(new PlanItem("hit", true, [
                    at + new Vec2(-0.1, -0.1), at + new Vec2(0.1, -0.1),
                    at + new Vec2(0.1, 0.1), at + new Vec2(-0.1, 0.1),
                ], 0, 2));
                break;
        }

        return new ElementGeometry([], plan, load.Points.ToArray(), null, null, solids, Color);
    }

    /// <summary>Moves, rotates and mirrors a placed load by transforming its stored points.</summary>
    public sealed class Placement : IElementPlacement
    {
        public bool Handles(Entity e) => Classes.Contains(e.Class);

        public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
        {
            // The attributes are edited on a copy. The entity changes only when Replace is called.
            var a = e.CloneAttrs();
            // Only the point attributes the load actually stores are rewritten; any that are
            // missing are skipped.
            foreach (var name in (string[])["a", "b", "at"])
                if (Args.TryPoint(a[name]) is { } p)
                    a[name] = J(t.Point(p));

            // An area outline is rewritten point by point, keeping its order.
            if (a["points"] is JsonArray)
                a["points"] = new JsonArray(Args.StoredPoints(a["points"]).Select(p => J(t.Point(p))).ToArray<JsonNode>());

            ctx.Replace(e.With(null, a, null));
        }
    }
}
