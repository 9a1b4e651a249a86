/*
 * Turns profile definitions into planar rings and builds triangle meshes for three kinds of swept
 * solid: extruded prisms, revolutions about an axis, and circular tubes along a curve. Profile
 * reads a profile entity's parameters into outer and inner rings in a local XY plane, placed by
 * the profile's own axis. Revolution sweeps the first outer ring Profile returns, while Prism
 * receives its rings ready-made. Each mesh builder adds vertices through MeshBuilder.Add, closes
 * open ends with Polygon caps and joins matching vertices of neighbouring rings with two triangles
 * per quad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Ifc;

public sealed partial class IfcModel
{
    /// <summary>
    /// Extrudes a planar outer ring with holes along v, producing a bottom cap, a top cap and one
    /// wall quad per ring edge.
    /// </summary>
    private static MeshBuilder Prism(List<Vec3> outer, List<List<Vec3>> holes, Vec3 v)
    {
        var m = new MeshBuilder();
        // A downward vector is turned into an equivalent upward one: the base is shifted by v and
        // v is negated. For example, v = (0,0,-3) moves every point down 3 and becomes (0,0,3),
        // which gives the same solid.
        if (v.Z < 0) { var d = v; outer = outer.Select(p => p + d).ToList(); holes = holes.Select(h => h.Select(p => p + d).ToList()).ToList(); v = -v; }
        // The outer ring and the holes are passed to EnsureWinding with opposite flags before any
        // vertex is added, so caps and walls are built from consistently oriented loops.
        var loops = new List<List<Vec3>> { EnsureWinding(outer, true) };
        loops.AddRange(holes.Select(h => EnsureWinding(h, false)));
        // bot and top are parallel index arrays with equal lengths per loop, so bot[k][i] and
        // top[k][i] are the same profile point at the two ends of the extrusion.
        var bot = loops.Select(l => l.Select(m.Add).ToArray()).ToList();
        var top = loops.Select(l => l.Select(p => m.Add(p + v)).ToArray()).ToList();
        // The bottom cap and its holes are reversed so that it faces the opposite way from the top
        // cap.
        m.Polygon(bot[0].Reverse().ToArray(), bot.Skip(1).Select(h => h.Reverse().ToArray()).ToArray());
        m.Polygon(top[0], top.Skip(1).ToArray());
        for (int k = 0; k < loops.Count; k++)
            for (int i = 0; i < bot[k].Length; i++)
            {
                // The modulo closes each loop. With a 4-point ring, i = 3 joins vertex 3 back to
                // vertex 0.
                int a = bot[k][i], b = bot[k][(i + 1) % bot[k].Length], c = top[k][i], d = top[k][(i + 1) % top[k].Length];
                m.Triangles.Add((a, b, d)); m.Triangles.Add((a, d, c));
            }
        return m;
    }
    /// <summary>
    /// Returns the Z component of the Newell normal, whose sign follows the ring's winding in the
    /// XY plane.
    /// </summary>
    private static double Area(List<Vec3> l) => VecMath.NewellNormal(l).Z;

    private MeshBuilder Revolution(StepEntity s)
    {
        // Only the outer ring of the first profile face is revolved.
        var prof = Profile(File.Get(s[0]));
        if (prof.Count == 0) return null;
        var ax = File.Get(s[2]);
        var origin = Point(ax?[0]);
        // If the axis has no direction, the Y axis is used.
        var dir = Direction(ax?[1]) ?? new Vec3(0, 1, 0);
        // The raw angle is scaled by the model's angle unit factor into the radian value used by
        // Cos and Sin.
        double angle = Num(s[3]) * _angle;
        var ring = prof[0].Outer;
        // The radius is the largest perpendicular distance from a ring point to the axis line,
        // found by removing the component along the normalized direction. It sets how finely
        // Chords.Count subdivides the sweep.
        double radius = ring.Count == 0 ? 0 : ring.Max(p => { var r = p - origin; return (r - dir.Normalized() * Vec3.Dot(dir.Normalized(), r)).Length; });
        int steps = Zensaren.Geometry.Chords.Count(radius, angle, 3, 0.2617993877991494);
        var m = new MeshBuilder();
        // steps + 1 rings are created, from rotation 0 to the full angle. For a full turn the
        // first and last rings coincide but keep separate vertices.
        var rings = Enumerable.Range(0, steps + 1).Select(k => ring.Select(p => m.Add(Rotate(p, origin, dir, angle * k / steps))).ToArray()).ToList();
        for (int k = 0; k < steps; k++)
            for (int i = 0; i < ring.Count; i++)
            {
                int a = rings[k][i], b = rings[k][(i + 1) % ring.Count], c = rings[k + 1][i], d = rings[k + 1][(i + 1) % ring.Count];
                m.Triangles.Add((a, b, d)); m.Triangles.Add((a, d, c));
            }
        // End caps are added only when the sweep is short of a full turn, with a 1e-6 tolerance.
        if (System.Math.Abs(angle) < 2 * System.Math.PI - 1e-6)
        {
            m.Polygon(rings[0], Array.Empty<int[]>());
            // The last ring is reversed so that the end cap faces the opposite way from the start
            // cap.
            m.Polygon(rings[^1].Reverse().ToArray(), Array.Empty<int[]>());
        }
        // The mesh is built in the solid's local frame and then moved by its placement.
        m.Transform(Axis2(s[1]));
        return m;
    }

    /// <summary>
    /// Rodrigues' rotation of p about the line through o along axis, by angle a.
    /// </summary>
    private static Vec3 Rotate(Vec3 p, Vec3 o, Vec3 axis, double a)
    {
        var v = p - o; var c = System.Math.Cos(a); var s = System.Math.Sin(a);
        return o + v * c + Vec3.Cross(axis, v) * s + axis * (Vec3.Dot(axis, v) * (1 - c));
    }

    private MeshBuilder Tube(StepEntity s)
    {
        // Curve returns the path points and reports through closedCurve whether the curve is
        // closed.
        var path = Curve(File.Get(s[0]), out bool closedCurve);
        double radius = Num(s[1]) * _len;
        if (path.Count < 2 || radius <= 0) return null;
        // A closed path with fewer than three points cannot form a loop, so it is treated as open.
        closedCurve &= path.Count >= 3;
        int n = path.Count;
        int sides = Zensaren.Geometry.Chords.Count(radius, 2 * System.Math.PI, 8, 0.7853981633974483);
        var m = new MeshBuilder();
        var rings = new List<int[]>();
        // Picks a reference vector that is not nearly parallel to the tangent: Z unless the
        // tangent's |Z| is at least 0.9, otherwise X. This keeps the cross product below from
        // vanishing.
        var outward = (Vec3 f) => System.Math.Abs(f.Z) < 0.9 ? new Vec3(0, 0, 1) : new Vec3(1, 0, 0);
        for (int i = 0; i < n; i++)
        {
            // Central-difference tangent. On an open path the end points fall back to one-sided
            // differences, so i = 0 uses path[1] - path[0].
            Vec3 tangent = closedCurve ? (path[(i + 1) % n] - path[(i + n - 1) % n]).Normalized()
                                       : (path[System.Math.Min(i + 1, n - 1)] - path[System.Math.Max(i - 1, 0)]).Normalized();
            Vec3 b1 = Vec3.Cross(tangent, outward(tangent)).Normalized();
            // b2 is already unit length because tangent and b1 are orthonormal. Together they span
            // the circle's plane.
            Vec3 b2 = Vec3.Cross(tangent, b1);
            rings.Add(Enumerable.Range(0, sides).Select(k => m.Add(path[i]
                      + b1 * (radius * System.Math.Cos(2 * System.Math.PI * k / sides))
                      + b2 * (radius * System.Math.Sin(2 * System.Math.PI * k / sides)))).ToArray());
        }
        // A closed path also joins the last ring back to ring 0 through (i + 1) % n.
        for (int i = 0; i < (closedCurve ? n : n - 1); i++)
            for (int k = 0; k < sides; k++)
            {
                int u0 = rings[i][k], u1 = rings[i][(k + 1) % sides], l0 = rings[(i + 1) % n][k], l1 = rings[(i + 1) % n][(k + 1) % sides];
                m.Triangles.Add((u0, u1, l1)); m.Triangles.Add((u0, l1, l0));
            }
        if (!closedCurve)
        {
            // Open tubes get end discs, with the first one reversed so the two discs face opposite
            // ways.
            m.Polygon(rings[0].Reverse().ToArray(), Array.Empty<int[]>());
            m.Polygon(rings[^1], Array.Empty<int[]>());
        }
        return m;
    }

    /// <summary>
    /// Returns one (Outer, Inner) face per region. Null entities and unrecognised types give an
    /// empty list.
    /// </summary>
    private List<(List<Vec3> Outer, List<List<Vec3>> Inner)> Profile(StepEntity p, int depth = 0)
    {
        // Builds a w-by-h rectangle centred on the origin, counter-clockwise from the lower-left
        // corner.
        static List<Vec3> Rect(double w, double h) =>
        [
            new Vec3(-w / 2, -h / 2, 0),
            new Vec3(w / 2, -h / 2, 0),
            new Vec3(w / 2, h / 2, 0),
            new Vec3(-w / 2, h / 2, 0),
        ];

        var ctx = new ProfileContext { Model = this, Entity = p, depth = depth };
        if (p == null) return new();
        Deeper(depth, p);
        var none = Array.Empty<List<Vec3>>();
        switch (p.Type)
        {
            case "IFCRECTANGLEPROFILEDEF":
            case "IFCROUNDEDRECTANGLEPROFILEDEF":
                // The rounded rectangle is built with sharp corners, because its corner radius is
                // not read.
                return BuildFace(ctx.ApplyAxis2(Rect(ctx.ReadLength(3), ctx.ReadLength(4))), none);
            case "IFCRECTANGLEHOLLOWPROFILEDEF":
                // The inner ring is inset by the wall thickness on both sides. For example, 200 by
                // 100 with a wall of 10 gives a 180 by 80 hole.
                return BuildFace(ctx.ApplyAxis2(Rect(ctx.ReadLength(3), ctx.ReadLength(4))),
                    new[] { ctx.ApplyAxis2(Rect(ctx.ReadLength(3) - 2 * ctx.ReadLength(5), ctx.ReadLength(4) - 2 * ctx.ReadLength(5))) });
            case "IFCCIRCLEPROFILEDEF":
                return BuildFace(ctx.ApplyAxis2(CirclePoints(ctx.ReadLength(3), -1)), none);
            case "IFCCIRCLEHOLLOWPROFILEDEF":
                return BuildFace(ctx.ApplyAxis2(CirclePoints(ctx.ReadLength(3), -1)),
                    new[] { ctx.ApplyAxis2(CirclePoints(ctx.ReadLength(3) - ctx.ReadLength(4), -1)) });
            case "IFCELLIPSEPROFILEDEF":
                return BuildFace(ctx.ApplyAxis2(CirclePoints(ctx.ReadLength(3), ctx.ReadLength(4))), none);
            case "IFCISHAPEPROFILEDEF":
            {
                // Reads half width, half depth, half web thickness and full flange thickness. The
                // 12-point outline runs counter-clockwise from the bottom-left flange corner.
                double hw = ctx.ReadLength(3) / 2, hd = ctx.ReadLength(4) / 2, web = ctx.ReadLength(5) / 2, tf = ctx.ReadLength(6);
                List<Vec3> pts =
                [
                    new Vec3(-hw, -hd, 0), new Vec3(hw, -hd, 0), new Vec3(hw, -hd + tf, 0), new Vec3(web, -hd + tf, 0),
                    new Vec3(web, hd - tf, 0), new Vec3(hw, hd - tf, 0), new Vec3(hw, hd, 0), new Vec3(-hw, hd, 0),
                    new Vec3(-hw, hd - tf, 0), new Vec3(-web, hd - tf, 0), new Vec3(-web, -hd + tf, 0), new Vec3(-hw, -hd + tf, 0),
                ];
                return BuildFace(ctx.ApplyAxis2(pts), none);
            }
            case "IFCTSHAPEPROFILEDEF":
            {
                double d = ctx.ReadLength(3), hf = ctx.ReadLength(4) / 2, web = ctx.ReadLength(5) / 2, tf = ctx.ReadLength(6);
                List<Vec3> pts =
                [
                    new Vec3(-web, -d / 2, 0), new Vec3(web, -d / 2, 0), new Vec3(web, d / 2 - tf, 0), new Vec3(hf, d / 2 - tf, 0),
                    new Vec3(hf, d / 2, 0), new Vec3(-hf, d / 2, 0), new Vec3(-hf, d / 2 - tf, 0), new Vec3(-web, d / 2 - tf, 0),
                ];
                return BuildFace(ctx.ApplyAxis2(pts), none);
            }
            case "IFCLSHAPEPROFILEDEF":
            {
                double d = ctx.ReadLength(3);
                // A missing width makes the angle equal-legged.
                double w = p[4] == null ? d : ctx.ReadLength(4);
                double t = ctx.ReadLength(5);
                List<Vec3> pts =
                [
                    new Vec3(-w / 2, -d / 2, 0), new Vec3(w / 2, -d / 2, 0), new Vec3(w / 2, -d / 2 + t, 0),
                    new Vec3(-w / 2 + t, -d / 2 + t, 0), new Vec3(-w / 2 + t, d / 2, 0), new Vec3(-w / 2, d / 2, 0),
                ];
                return BuildFace(ctx.ApplyAxis2(pts), none);
            }
            case "IFCUSHAPEPROFILEDEF":
            {
                double hd = ctx.ReadLength(3) / 2, hw = ctx.ReadLength(4) / 2, tw = ctx.ReadLength(5), tf = ctx.ReadLength(6);
                List<Vec3> pts =
                [
                    new Vec3(-hw, -hd, 0), new Vec3(hw, -hd, 0), new Vec3(hw, -hd + tf, 0), new Vec3(-hw + tw, -hd + tf, 0),
                    new Vec3(-hw + tw, hd - tf, 0), new Vec3(hw, hd - tf, 0), new Vec3(hw, hd, 0), new Vec3(-hw, hd, 0),
                ];
                return BuildFace(ctx.ApplyAxis2(pts), none);
            }
            case "IFCASYMMETRICISHAPEPROFILEDEF":
            {
                double bw = ctx.ReadLength(3) / 2, hd = ctx.ReadLength(4) / 2, web = ctx.ReadLength(5) / 2, bt = ctx.ReadLength(6);
                // Missing top flange width or thickness default to the bottom flange's values.
                double tw = p[8] == null ? bw : ctx.ReadLength(8) / 2;
                double tt = p[9] == null ? bt : ctx.ReadLength(9);
                // A positive fillet radius takes the outline from SectionProperties. If that
                // yields no first ring, the code falls through to the sharp-cornered polygon.
                if (p[7] != null && ctx.ReadLength(7) > 0)
                {
                    var sectionRings = Zensaren.Platform.Analysis.SectionProperties.RingsOf(
                        new Zensaren.Platform.Analysis.SectionShape("asymI", 2 * tw, 2 * hd, 2 * web, tt, 0, null)
                        { Root = ctx.ReadLength(7), Width2 = 2 * bw, Flange2 = bt }, false);
                    if (sectionRings != null && sectionRings.Count >= 1 && sectionRings[0] != null)
                        return BuildFace(ctx.ApplyAxis2(sectionRings[0].Select(q => new Vec3(q.X, q.Y, 0)).ToList()), none);
                }
                List<Vec3> pts =
                [
                    new Vec3(-bw, -hd, 0), new Vec3(bw, -hd, 0), new Vec3(bw, -hd + bt, 0), new Vec3(web, -hd + bt, 0),
                    new Vec3(web, hd - tt, 0), new Vec3(tw, hd - tt, 0), new Vec3(tw, hd, 0), new Vec3(-tw, hd, 0),
                    new Vec3(-tw, hd - tt, 0), new Vec3(-web, hd - tt, 0), new Vec3(-web, -hd + bt, 0), new Vec3(-bw, -hd + bt, 0),
                ];
                return BuildFace(ctx.ApplyAxis2(pts), none);
            }
            case "IFCCSHAPEPROFILEDEF":
            {
                // girth is the lip length measured from each flange's outer edge.
                double hd = ctx.ReadLength(3) / 2, hw = ctx.ReadLength(4) / 2, t = ctx.ReadLength(5), girth = ctx.ReadLength(6);
                List<Vec3> pts =
                [
                    new Vec3(-hw, -hd, 0), new Vec3(hw, -hd, 0), new Vec3(hw, -hd + girth, 0), new Vec3(hw - t, -hd + girth, 0),
                    new Vec3(hw - t, -hd + t, 0), new Vec3(-hw + t, -hd + t, 0), new Vec3(-hw + t, hd - t, 0), new Vec3(hw - t, hd - t, 0),
                    new Vec3(hw - t, hd - girth, 0), new Vec3(hw, hd - girth, 0), new Vec3(hw, hd, 0), new Vec3(-hw, hd, 0),
                ];
                return BuildFace(ctx.ApplyAxis2(pts), none);
            }
            case "IFCZSHAPEPROFILEDEF":
            {
                // The flange width is used in full while the web is halved, so each flange extends
                // fw from the opposite web face.
                double hd = ctx.ReadLength(3) / 2, fw = ctx.ReadLength(4), web = ctx.ReadLength(5) / 2, tf = ctx.ReadLength(6);
                List<Vec3> pts =
                [
                    new Vec3(web - fw, -hd, 0), new Vec3(web, -hd, 0), new Vec3(web, hd - tf, 0), new Vec3(fw - web, hd - tf, 0),
                    new Vec3(fw - web, hd, 0), new Vec3(-web, hd, 0), new Vec3(-web, -hd + tf, 0), new Vec3(web - fw, -hd + tf, 0),
                ];
                return BuildFace(ctx.ApplyAxis2(pts), none);
            }
            case "IFCARBITRARYCLOSEDPROFILEDEF":
                // The curve's points become the outer ring directly, with no axis placement
                // applied.
                return BuildFace(Curve(File.Get(p[2])), none);
            case "IFCARBITRARYPROFILEDEFWITHVOIDS":
                return BuildFace(Curve(File.Get(p[2])), Items(p[3]).Select(e => Curve(e)).ToArray());
            case "IFCCOMPOSITEPROFILEDEF":
                // Each sub-profile's faces are flattened into one list.
                return Items(p[2]).SelectMany(ctx.ReadProfile).ToList();
            case "IFCDERIVEDPROFILEDEF":
            {
                var op = new DerivedProfileOperator { Transform = Operator(File.Get(p[3])) };
                // The parent profile is resolved one level deeper, and the operator's transform is
                // applied to every face it returns.
                return Profile(File.Get(p[2]), depth + 1).Select(op.TransformProfile).ToList();
            }
            default:
                return new();
        }
    }
}
