using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A reference plane: an infinite working plane a view's sheet is laid flat on, stored as
/// an entity carrying a point and three angles: <c>tilt</c> is how far the plane's normal is
/// raised off horizontal, <c>bearing</c> is where it faces in plan (counter-clockwise from +X),
/// and <c>spin</c> turns the sheet about the normal.</summary>
public static class RefPlanes
{
    /// <summary>The kind of view every reference plane is.</summary>
    public const string Kind = "plane";

    /// <summary>The section view of a plane: its frame lies a hair in front of the plane, looking
    /// along the normal, to the view's <c>depth</c> (10000 when it has none).</summary>
    public static ViewSpec Spec(Entity view, bool hidden)
    {
        // A hair above the plane: a surface lying exactly in it would otherwise plot nothing.
        WorkPlane p = Of(view);
        // The frame looks back against the normal, so the sheet is seen from the side the normal
        // points to.
        ViewFrame frame = new(p.Origin + p.Normal * 0.0001, p.Right, p.Up, -p.Normal);
        return new ViewSpec("section", frame, true, view.NumOrNull("depth") ?? 10000, null, 0, hidden, false);
    }

    /// <summary>The attribute keys a plane carries: its point and its three angles.</summary>
    public static readonly string[] Keys = ["x", "y", "z", "bearing", "tilt", "spin"];

    private const double Deg = Math.PI / 180;

    /// <summary>A view entity's plane. A missing attribute reads as 0. Angles in degrees.</summary>
    public static WorkPlane Of(Entity view)
    {
        Vec3 o = new(view.Num("x", 0), view.Num("y", 0), view.Num("z", 0));
        double yaw = view.Num("bearing", 0) * Deg, rise = view.Num("tilt", 0) * Deg, roll = view.Num("spin", 0) * Deg;
        // Bearing 90 and tilt 0 give a normal of (0, 1, 0); tilt 90 gives straight up whatever the
        // bearing.
        Vec3 n = Clean(new(Math.Cos(rise) * Math.Cos(yaw), Math.Cos(rise) * Math.Sin(yaw), Math.Sin(rise)));
        // The unspun right is horizontal and a quarter turn counter-clockwise from the normal's
        // plan direction.
        Vec3 right = Clean(new(-Math.Sin(yaw), Math.Cos(yaw), 0));
        // Spin turns the right about the normal; spin 90 makes right equal normal cross the unspun
        // right.
        Vec3 r = Clean(right * Math.Cos(roll) + Vec3.Cross(n, right) * Math.Sin(roll));
        // Up is normal cross right, so right, up and normal stay a right-handed set.
        return new(o, r, Clean(Vec3.Cross(n, r)), n);
    }

    /// <summary>A direction with the trigonometry's near-zero components set to zero, normalized.</summary>
    private static Vec3 Clean(Vec3 v)
    {
        // Clears rounding leftovers such as cos 90° so stored and compared directions stay exact.
        double Z(double c) => Math.Abs(c) < 1e-14 ? 0 : c;
        return new Vec3(Z(v.X), Z(v.Y), Z(v.Z)).Normalized();
    }

    /// <summary>The attributes of a plane through a point by its normal; <paramref name="right"/>
    /// only orients the sheet in that plane. Values rounded to 9 digits.</summary>
    public static JsonObject Attrs(Vec3 origin, Vec3 normal, Vec3? right = null)
    {
        static double R(double v) => Math.Round(v, 9);
        if (normal.Length < 1e-12) throw new CommandException("A plane needs a direction it faces.");
        Vec3 n = normal.Normalized();
        double rise = Math.Asin(Math.Clamp(n.Z, -1, 1));
        // A vertical normal has no plan direction; bearing -90 is chosen so the unspun right comes
        // out as +X.
        double yaw = Math.Sqrt(n.X * n.X + n.Y * n.Y) > 1e-9 ? Math.Atan2(n.Y, n.X) : -Math.PI / 2;
        Vec3 r0 = new(-Math.Sin(yaw), Math.Cos(yaw), 0);
        double roll = 0;
        if (right is { } want)
        {
            // The wanted right is projected into the plane; one nearly along the normal is ignored
            // and spin stays 0.
            Vec3 r = want - n * Vec3.Dot(want, n);
            if (r.Length > 1e-9)
            {
                r = r.Normalized();
                // Signed angle from the unspun right to the wanted one, measured about the normal,
                // so Of reproduces it.
                roll = Math.Atan2(Vec3.Dot(Vec3.Cross(r0, r), n), Vec3.Dot(r0, r));
            }
        }
        return new JsonObject
        {
            ["x"] = R(origin.X), ["y"] = R(origin.Y), ["z"] = R(origin.Z),
            ["bearing"] = R(yaw / Deg), ["tilt"] = R(rise / Deg), ["spin"] = R(roll / Deg),
        };
    }

    /// <summary>A plane through three points; the sheet's right runs from the first point to the
    /// second. A degenerate triple has no plane.</summary>
    public static JsonObject Through(Vec3 a, Vec3 b, Vec3 c)
    {
        Vec3 n = Vec3.Cross(b - a, c - a);
        // Also rejects a zero first edge, since that edge sets the sheet's right.
        if (n.Length < 1e-9 || (b - a).Length < 1e-9) throw new CommandException("Three points on a line (or two the same) make no plane.");
        return Attrs(a, n, b - a);
    }

    /// <summary>The plane a solid's face lies in: through a point with the face's normal.</summary>
    public static JsonObject OnFace(Vec3 point, Vec3 normal) => Attrs(point, normal);

    /// <summary>A plane moved along its own normal by an offset; the sheet keeps its orientation.</summary>
    public static JsonObject Offset(WorkPlane p, double offset) => Attrs(p.Origin + p.Normal * offset, p.Normal, p.Right);

    /// <summary>A plane entity moved: its origin by a delta and optionally turned about the vertical
    /// through a point (its own origin by default), its sheet turning with it.</summary>
    public static JsonObject Moved(Entity view, Vec3 by, double turnDeg = 0, Vec3? about = null)
    {
        WorkPlane p = Of(view);
        Vec3 origin = p.Origin + by;
        // With no turn, only the origin moves and normal and right are kept as they are.
        if (Math.Abs(turnDeg) < 1e-12) return Attrs(origin, p.Normal, p.Right);
        double c = Math.Cos(turnDeg * Deg), s = Math.Sin(turnDeg * Deg);
        Vec3 Rot(Vec3 v) => new(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
        Vec3 center = about ?? origin;
        // Origin, normal and right all turn about the vertical; with no centre given the moved
        // origin stays put.
        return Attrs(center + Rot(origin - center), Rot(p.Normal), Rot(p.Right));
    }
}
