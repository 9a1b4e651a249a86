using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

/// <summary>Exact B-rep construction from what is already known.</summary>
public static class ExactBuild
{
    /// <summary>A B-rep from a mesh: each face becomes one exact plane face, bounded by its outer ring,
    /// with each of its holes of three or more vertices as an inner ring.</summary>
    public static ExactBody Planar(Solid s)
    {
        // Each face gets its own plane face; the builder is shared so that edges between the same
        // two vertices can be met again by neighbouring faces.
        var b = new ExactBuilder();
        foreach (var f in s.Faces)
        {
            var loops = new List<IReadOnlyList<(int, bool)>> { Ring(f.Outer) };
            // Holes with fewer than three vertices enclose no area and are left out rather than
            // made into degenerate inner rings.
            loops.AddRange(f.Holes.Where(h => h.Length >= 3).Select(Ring));
            b.PlaneFace(loops, f.Normal);
        }
        return b.Body();

        // Ring of line edges from each vertex to the next, wrapping the last back to the first; a
        // ring of n vertices gives n edges.
        List<(int, bool)> Ring(int[] ring) => ring.Select((v, k) =>
            b.Line(s.Vertices[v], s.Vertices[ring[(k + 1) % ring.Length]])).ToList();
    }

    /// <summary>Splits every arc that sweeps more than half a circle at its middle and drops segments
    /// of no length.</summary>
    public static List<ExactSeg> Halved(IEnumerable<ExactSeg> loop)
    {
        // Arcs of more than half a turn become two halves, each under a half turn, so later
        // cylinder, sphere or torus faces never span more than half a circle.
        var r = new List<ExactSeg>();
        foreach (var g in loop)
            if (g is ArcSeg a && Math.Abs(a.Sweep) > 3.141592654589793)
            {
                var (p, q) = a.Split(0.5);
                r.Add(p); r.Add(q);
            }
            else if (g.Length > 1e-12) r.Add(g);
        return r;
    }

    /// <summary>Extrusion of one or more loops along a vector: every line sweeps a plane face and every
    /// arc, whose plane must be at right angles to <paramref name="d"/>, a cylinder face. The loops and
    /// their moved copies are closed by plane faces facing against and along the direction.</summary>
    public static ExactBody? Extrusion(IReadOnlyList<IReadOnlyList<ExactSeg>> loops, Vec3 d)
    {
        // A zero-length direction or no loops gives no body.
        if (d.Length < 1e-12 || loops.Count == 0) return null;
        var w = d.Normalized();
        var b = new ExactBuilder();
        var bottom = new List<IReadOnlyList<(int, bool)>>();
        var top = new List<IReadOnlyList<(int, bool)>>();
        foreach (var raw in loops)
        {
            var src = Halved(raw);
            // A loop that vanishes after dropping zero-length segments fails the whole extrusion.
            if (src.Count == 0) return null;
            var bot = new List<(int, bool)>();
            var toP = new List<(int, bool)>();
            foreach (var s in src)
            {
                var a = s.Start; var c = s.End;
                var A = a; var B = c;
                // The top copy moves by d itself, not by the unit w, so the extrusion length is
                // |d|.
                var A2 = A + d; var B2 = B + d;
                (int, bool) ab, cd;
                switch (s)
                {
                    case ArcSeg arc:
                        {
                            // The arc's plane normal must be parallel or antiparallel to the
                            // direction, within 1e-9 of |cos| = 1.
                            if (Math.Abs(Math.Abs(Vec3.Dot(arc.Frame.Z, w)) - 1) > 1e-9) return null;  // tilted planes are not exact extrusions
                            ab = b.Arc(arc.Frame, arc.Radius, A, B, arc.Sweep);
                            cd = b.Arc(arc.Frame with { Origin = arc.Frame.Origin + d }, arc.Radius, A2, B2, arc.Sweep);
                            var sd = b.Line(B, B2); var su = b.Line(A, A2);
                            // Side ring runs bottom, far side, top reversed, near side reversed,
                            // so the shared top and side edges are walked against their stored
                            // sense; the point halfway up the arc's middle marks the face's
                            // inside.
                            b.Face(new CylinderSurface(Frame3.Of(arc.Centre, w, arc.X), arc.Radius), [[ab, sd, Flip(cd), Flip(su)]], arc.Mid + d * 0.5);
                            break;
                        }
                    default:
                        ab = b.Line(A, B); cd = b.Line(A2, B2);
                        var se = b.Line(B, B2); var sf = b.Line(A, A2);
                        b.PlaneFace([[ab, se, Flip(cd), Flip(sf)]], null);
                        break;
                }
                // The bottom and top edges are collected per loop to close the ends later.
                bot.Add(ab); toP.Add(cd);
            }
            bottom.Add(bot); top.Add(toP);
        }
        // The first loop is the outer ring of each end face, the rest its holes; the bottom faces
        // against the direction, the top along it.
        b.PlaneFace(bottom, -w);
            b.PlaneFace(top, w);
        return b.Body();
    }

    /// <summary>
    /// Same edge, walked in the opposite sense.
    /// </summary>
    private static (int, bool) Flip((int, bool) e) => (e.Item1, !e.Item2);

    /// <summary>A solid of revolution from planar loops about an axis, through the given angle. Each
    /// segment sweeps a plane, a cylinder or a cone (lines), or a sphere or a torus (arcs whose plane holds
    /// the axis); any other arc is refused. Segments lying on the axis sweep nothing. A turn of more than
    /// half a circle is made in two sectors, and a sweep short of a full turn is closed by two plane faces.</summary>
    public static ExactBody? Revolution(IReadOnlyList<IReadOnlyList<ExactSeg>> loops, Vec3 axisAt, Vec3 axisDir, double angle)
    {
        // No axis or a turn of under 1e-9 radians gives no body.
        if (axisDir.Length < 1e-12 || Math.Abs(angle) < 1e-9) return null;
        var z = axisDir.Normalized();
        // A full turn, within 1e-9 of 2 pi, needs no end faces but is still split in two so no
        // swept face closes on itself.
        var full = Math.Abs(Math.Abs(angle) - Math.Tau) < 1e-9;
        // For example, a 270 degree turn becomes two sectors of 135 degrees each.
        var sectors = full ? 2 : Math.Abs(angle) > 3.141592654589793 ? 2 : 1;
        var b = new ExactBuilder();
        double At(int k) => angle * k / sectors;
        Vec3 OnAxis(Vec3 p) => axisAt + z * Vec3.Dot(p - axisAt, z);
        double Radius(Vec3 p) => (p - OnAxis(p)).Length;
        Vec3 Rot(Vec3 p, double t) { var v = p - axisAt; var c = Math.Cos(t); var s = Math.Sin(t);
            // Rodrigues' rotation of p about the axis through axisAt by angle t.
            return axisAt + v * c + Vec3.Cross(z, v) * s + z * (Vec3.Dot(z, v) * (1 - c)); }
        // Rotates a direction rather than a point.
        Vec3 Spin(Vec3 v, double t) => Rot(axisAt + v, t) - axisAt;
        (int, bool) At_edge(ExactSeg s, double t)
        {
            var a = Rot(s.Start, t); var c = Rot(s.End, t);
            return s switch
            {
                ArcSeg arc => b.Arc(new Frame3(Rot(arc.Centre, t), Spin(arc.Frame.Z, t), Spin(arc.X, t)), arc.Radius, a, c, arc.Sweep),
                _ => b.Line(a, c),
            };
        }
        // A point on the axis stays put as it turns, so it sweeps no edge.
        (int, bool)? Cap(Vec3 p, double t0, double t1)
        {
            var r = Radius(p);
            if (r < 1e-9) return null;
            var o = OnAxis(p);
            return b.Arc(new Frame3(o, z, (p - o).Normalized()), r, Rot(p, t0), Rot(p, t1), t1 - t0);
        }
        var caps = new[] { new List<IReadOnlyList<(int, bool)>>(), new List<IReadOnlyList<(int, bool)>>() };
        foreach (var loop in loops)
        {
            var src = Halved(loop);
            if (src.Count == 0) return null;
            var l0 = new List<(int, bool)>(); var l1 = new List<(int, bool)>();
            foreach (var s in src)
            {
                var p = s.Start;
                // A segment is on the axis only when both ends, and for an arc its middle too, lie
                // within 1e-9 of it.
                var axial = Radius(p) < 1e-9 && Radius(s.End) < 1e-9 && (s is LineSeg || Radius(s.Mid) < 1e-9);
                if (!full)
                {
                    // End profile edges are only built for a partial turn; on-axis segments still
                    // bound the end faces though they sweep no side face.
                    l0.Add(axial ? b.Line(p, s.End) : At_edge(s, 0));
                    l1.Add(axial ? b.Line(Rot(p, angle), Rot(s.End, angle)) : At_edge(s, angle));
                }
                if (axial) continue;
                ExactSurface surf;
                // The middle point's offset from the axis gives the reference direction of the
                // swept surface.
                var r = s.Mid - OnAxis(s.Mid);
                var outward = r.Normalized();
                switch (s)
                {
                    case ArcSeg arc:
                        // The arc's plane must hold the axis.
                        if (Math.Abs(Vec3.Dot(arc.Frame.Z, z)) > 1e-6) return null;
                        var ds = Radius(arc.Centre);
                        // An arc centred on the axis sweeps a sphere; one centred off it, with a
                        // radius smaller than that offset, a torus. Any other arc would cross the
                        // axis and is refused.
                        surf = ds < 1e-9 ? new SphereSurface(Frame3.Of(arc.Centre, z, outward), arc.Radius)
                             : arc.Radius < ds - 1e-9 ? new TorusSurface(Frame3.Of(OnAxis(arc.Centre), z, outward), ds, arc.Radius)
                             : null;
                        if (surf == null) return null;
                        break;
                    default:
                        var d0 = Vec3.Dot(p - axisAt, z); var d1 = Vec3.Dot(s.End - axisAt, z);
                        var q = Radius(p); var q1 = Radius(s.End);
                        // Equal height at both ends sweeps a plane; equal radius, a cylinder;
                        // otherwise a cone.
                        if (Math.Abs(d1 - d0) < 1e-12) surf = new PlaneSurface(Frame3.Of(p, z, outward));
                        else if (Math.Abs(q1 - q) < 1e-12) surf = new CylinderSurface(Frame3.Of(OnAxis(p), z, outward), q);
                        else
                        {
                            // Radius change per unit height; for example, radius 1 to 3 over a
                            // height of 4 gives k = 0.5 and a half angle of atan 0.5.
                            var k = (q1 - q) / (d1 - d0);
                            // The cone's frame sits at the end with the larger radius, and its
                            // axis points the way the radius grows.
                            var ap = q >= q1 ? p : s.End;
                            var aw = k > 0 ? z : -z;
                            surf = new ConeSurface(Frame3.Of(OnAxis(ap), aw, outward), Radius(ap), Math.Atan(Math.Abs(k)));
                        }
                        break;
                }
                for (int k = 0; k < sectors; k++)
                {
                    var t0 = At(k); var t1 = At(k + 1);
                    var e0 = At_edge(s, t0); var e1 = At_edge(s, t1);
                    // Boundary order: bottom, the end point's arc, top reversed, the start point's arc reversed.
                    var ring = new List<(int, bool)> { e0 };
                    // An end on the axis gives no arc, so the ring becomes a triangle.
                    if (Cap(s.End, t0, t1) is { } c2) ring.Add(c2);
                    ring.Add(Flip(e1));
                    if (Cap(p, t0, t1) is { } c1) ring.Add(Flip(c1));
                    // The segment's middle turned to mid-sector marks the face's inside.
                    b.Face(surf, new List<IReadOnlyList<(int, bool)>> { ring }, Rot(s.Mid, (t0 + t1) / 2));
                }
            }
            caps[0].Add(l0); caps[1].Add(l1);
        }
        // End faces are built with no normal given, so their sense is left for later orientation.
        if (!full) { b.PlaneFace(caps[0], null); b.PlaneFace(caps[1], null); }
        return b.Body();
    }

    /// <summary>A closed body from a spline patch whose two u-ends meet: the patch is split at the middle
    /// of its u domain into two faces, and its two v boundaries are closed by plane faces. A patch whose
    /// u-ends do not meet is refused.</summary>
    public static ExactBody? Skinned(BSplineSurface side)
    {
        var (u0, u1) = side.DomainU;
        var (v0, v1) = side.DomainV;
        // Both v boundaries must close in u within 1e-9; otherwise the patch is refused.
        if ((side.At(u0, v0) - side.At(u1, v0)).Length > 1e-9 ||
            (side.At(u0, v1) - side.At(u1, v1)).Length > 1e-9) return null;
        // Splitting at the middle of u gives two faces, so no face closes on itself.
        var um = (u0 + u1) / 2;
        var (lo, hi) = side.SplitU(um);
        var b = new ExactBuilder();
        var bottom = new List<(int, bool)>(); var topEdges = new List<(int, bool)>();
        foreach (var half in new[] { lo, hi })
        {
            var (ua, ub) = half.DomainU;
            var sb = half.IsoV(v0); var st = half.IsoV(v1);
            var lu = half.IsoU(ua); var ru = half.IsoU(ub);
            var bot = b.Edge(half.At(ua, v0), half.At(ub, v0), new SplineCurve(sb));
            var right = b.Edge(half.At(ub, v0), half.At(ub, v1), new SplineCurve(ru));
            var top = b.Edge(half.At(ua, v1), half.At(ub, v1), new SplineCurve(st));
            var left = b.Edge(half.At(ua, v0), half.At(ua, v1), new SplineCurve(lu));
            // Each half's ring runs bottom, right, top reversed, left reversed, with its
            // parametric middle as the inside point.
            b.Face(new SplineSurface(half), [[bot, right, Flip(top), Flip(left)]], half.At((ua + ub) / 2, (v0 + v1) / 2));
            bottom.Add(bot); topEdges.Add(top);
        }
        // The bottom and top iso curves of both halves each make one closed ring for a plane end
        // face.
        b.PlaneFace(new List<IReadOnlyList<(int, bool)>> { bottom }, null);
        b.PlaneFace(new List<IReadOnlyList<(int, bool)>> { topEdges }, null);
        return b.Body();
    }
}
