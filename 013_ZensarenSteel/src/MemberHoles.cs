/*
 * Reads, writes and places the openings bored through a steel member. Each opening is stored under
 * the entity's "holes" attribute as a JSON object holding top and bottom point lists in the
 * member's local frame, plus an optional radius and an optional "sdnf" number. Of parses and
 * filters these records, and Write turns them back into JSON. InWorld maps each opening into model
 * axes from the origin that Origin picks. Cutters and Sweeps then build subtraction solids or
 * sweep descriptions from that same output.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Steel;

// Openings bored through a member, in its own axis frame.

public sealed record MemberHole(long? Number, double Radius, IReadOnlyList<Vec3> Top, IReadOnlyList<Vec3> Bottom)
{
    /// <summary>
    /// A hole counts as round only with a strictly positive radius, and a missing "r" reads as 0.
    /// </summary>
    public bool Round => Radius > 0;
}

public static class MemberHoles
{
    public const string Key = "holes";

    /// <summary>
    /// Extra length added at both ends of a cutter so that it passes fully through the member's
    /// faces instead of stopping flush with them.
    /// </summary>
    const double Past = 0.001;

    /// <summary>
    /// Only checks that the array is non-empty, so this can be true even when Of rejects every
    /// entry in it.
    /// </summary>
    public static bool Has(Entity e) => e.Attrs[Key] is JsonArray a && a.Count > 0;

    public static IReadOnlyList<MemberHole> Of(Entity e)
    {
        // Anything other than an array under the key reads as having no holes.
        if (e.Attrs[Key] is not JsonArray a) return Array.Empty<MemberHole>();
        var list = new List<MemberHole>();
        foreach (var o in a.OfType<JsonObject>())
        {
            var top = ParsePoints(o["top"]);
            var bottom = ParsePoints(o["bottom"]);
            var r = Json.Number(o["r"]) ?? 0;
            // && binds tighter than ||, so an entry is skipped when it has no top points, when its
            // top and bottom counts differ, or when it is not round and has fewer than three top
            // points. For example, r = 0 with two points is dropped, while r = 5 with one point is
            // kept as a round hole.
            if (top.Count == 0 || top.Count != bottom.Count || r <= 0 && top.Count < 3) continue;
            // A present "sdnf" number is truncated to a long.
            list.Add(new MemberHole(Json.Number(o["sdnf"]) is { } n ? (long)n : null, r, top, bottom));
        }
        return list;
    }

    /// <summary>
    /// Rounds to nine decimals and turns a -0.0 result into 0, so tiny negative noise is not
    /// written out as "-0".
    /// </summary>
    static double R(double v)
    {
        var r = Math.Round(v, 9);
        return r == 0 ? 0 : r;
    }

    public static JsonArray Write(IEnumerable<MemberHole> holes)
        => new(holes.Select(h =>
        {
            var o = new JsonObject();
            if (h.Number is { } n) o["sdnf"] = n;
            // The radius is written only for round holes, which matches Of treating a missing "r"
            // as 0.
            if (h.Round) o["r"] = R(h.Radius);
            o["top"] = new JsonArray(h.Top.Select(p => (JsonNode)new JsonArray(R(p.X), R(p.Y), R(p.Z))).ToArray());
            o["bottom"] = new JsonArray(h.Bottom.Select(p => (JsonNode)new JsonArray(R(p.X), R(p.Y), R(p.Z))).ToArray());
            return o;
        }).ToArray());

    // The origin a member's local holes hang off: for a beam the start of its path at the beam's top,
    // for the rest its axis start, each shifted by the axis offset.

    public static Vec3 Origin(IModelView m, Entity e, MemberAxis ax)
        => (e.Class == "IfcBeam" ? PathCurve.Of(e).Start.At(Beams.Top(m, e)) : ax.Start) + ax.Offset;

    /// <summary>
    /// The local X and Y run along the axis frame's two vectors and Z runs along ax.U, all measured
    /// from origin.
    /// </summary>
    public static Vec3 World(MemberAxis ax, Vec3 origin, Vec3 local)
    {
        var (e1, e2) = ax.Frame;
        return origin + e1 * local.X + e2 * local.Y + ax.U * local.Z;
    }

    /// <summary>
    /// Projects the offset from origin onto e1, e2 and ax.U with dot products, giving the
    /// coordinates in the same order that World consumes.
    /// </summary>
    public static Vec3 Local(MemberAxis ax, Vec3 origin, Vec3 p)
    {
        var (e1, e2) = ax.Frame;
        var d = p - origin;
        return new Vec3(Vec3.Dot(d, e1), Vec3.Dot(d, e2), Vec3.Dot(d, ax.U));
    }

    // Every hole of the member with its outline back in the model's axes and the step from its top
    // to its bottom. A round hole's outline is rebuilt as a ring around its centre.

    public static IEnumerable<(MemberHole Hole, IReadOnlyList<Vec3> Outline, Vec3 Along)> InWorld(IModelView m, Entity e, MemberAxis ax)
    {
        var o = Origin(m, e, ax);
        foreach (var h in Of(e))
        {
            var outline = h.Top.Select(p => World(ax, o, p)).ToList();
            // Only the first top and first bottom points set the hole's direction and depth; the
            // remaining bottom points are not used.
            var down = h.Bottom.Select(p => World(ax, o, p)).ToList()[0] - outline[0];
            // Holes whose top and bottom coincide to within 1e-06 have no depth and are skipped.
            if (down.Length < 1e-06) continue;
            // For a round hole, the first top point is taken as the centre, and the ring is built
            // in the plane normal to the hole direction.
            if (h.Round) outline = Ring(outline[0], down, h.Radius);
            yield return (h, outline, down);
        }
    }

    // A round hole's outline, with as many chords as the radius asks and never fewer than eight.

    public static List<Vec3> Ring(Vec3 c, Vec3 axis, double r)
    {
        var (e1, e2) = VecMath.PlaneBasis(axis.Normalized());
        // Point i sits at angle 2πi/n; with n = 8 the points are 45 degrees apart.
        var n = Math.Max(8, Chords.Circle(r));
        return Enumerable.Range(0, n)
            .Select(i => c + e1 * (r * Math.Cos(2 * Math.PI * i / n)) + e2 * (r * Math.Sin(2 * Math.PI * i / n))).ToList();
    }

    public static List<Solid> Cutters(IModelView m, Entity e, MemberAxis ax)
    {
        var list = new List<Solid>();
        foreach (var (h, outline, down) in InWorld(m, e, ax))
        {
            var axis = down.Normalized();
            // Moves the outline back by Past against the hole direction and extrudes it Past
            // beyond the bottom. The prism therefore spans the depth plus 2·Past.
            var poly = outline.Select(p => p - axis * Past).ToList();
            var cutter = Prism.Extrude(poly, null, down + axis * 2 * Past, "hole");
            // Extrusions that come back null are dropped without error.
            if (cutter != null) list.Add(cutter);
        }
        return list;
    }

    public static List<IfcSweep> Sweeps(IModelView m, Entity e, MemberAxis ax)
    {
        var list = new List<IfcSweep>();
        foreach (var (h, outline, down) in InWorld(m, e, ax))
        {
            var axis = down.Normalized();
            var (bx, by) = VecMath.PlaneBasis(axis);
            // Depth is each outline point's coordinate along the hole axis, so a tilted outline
            // gives different depths.
            var depth = outline.Select(p => Vec3.Dot(p, axis)).ToList();
            var top = depth.Min() - Past;
            // The sweep starts Past above the shallowest point and reaches Past past the deepest
            // point's bottom. For example, depths 0 and 0.2 with a depth of 1 give top = -0.001
            // and until = 0.2 + 1 + 0.001 + 0.001 = 1.202.
            var until = depth.Max() + down.Length - top + Past;
            // Slides outline[0] along the axis to depth top, giving the profile plane's origin.
            var origin = outline[0] + axis * (top - depth[0]);
            // The second profile axis is axis × bx, so the profile lies in the plane normal to the
            // sweep direction.
            var profile = outline.Select(p => new Vec2(Vec3.Dot(p - origin, bx), Vec3.Dot(p - origin, Vec3.Cross(axis, bx)))).ToList();
            list.Add(new IfcSweep(Polygon2.EnsureCcw(profile), Array.Empty<IReadOnlyList<Vec2>>(), origin, bx, axis, until));
        }
        return list;
    }

    internal static List<Vec3> ParsePoints(JsonNode? n)
        => n is JsonArray a
            ? a.Select(x => Args.TryPoint3(x, true)).OfType<Vec3>().ToList()
            : new List<Vec3>();
}
