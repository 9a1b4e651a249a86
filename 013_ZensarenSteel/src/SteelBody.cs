using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Steel;

/// <summary>
/// Turns a member's axis, profile and end cuts into its body. Each end is
/// cut square, by a plane turned through the cut's angles, or against the
/// member it is mitred with or fitted to.
///
/// Copes are cut out of the body as boxes with <c>ISolidBooleans</c>; if
/// the library is absent the body comes back without them and the problem
/// is reported.
/// </summary>
public static class SteelBody
{
    private const double MinAngleToAxis = 10.0;

    public static CutPlane PlaneOf(IModelView m, MemberAxis ax, SteelEnd end,
        bool atEnd, List<string> problems)
    {
        var outward = ax.U;
        var along = atEnd ? outward : -outward;
        var station = atEnd ? ax.End : ax.Start;
        var (section, flip) = ax.Frame;

        if (end.Cut is "mitre" or "fit")
        {
            // A missing Ref and a Ref to a member that no longer exists are treated alike.
            var with = end.Ref is null ? null : m.Get(end.Ref);
            var other = with is null ? null : MemberAxes.Of(m, with);
            if (other is null)
                problems.Add(end.Cut == "mitre"
                    ? "The member it was mitred with is gone: the end is square."
                    : "The member it was fitted to is gone: the end is square.");
            else if (end.Cut == "mitre" && Mitre(ax, other, atEnd) is { } mit)
                return new CutPlane(mit.Point + mit.Normal * end.Extension,
                    mit.Normal);
            else if (end.Cut == "fit" && Fit(ax, other, atEnd) is { } fit)
                return new CutPlane(fit.Point + fit.Normal * end.Extension,
                    fit.Normal);
            else
                problems.Add(end.Cut == "mitre"
                    ? "The members it is mitred with run in line: the end is square."
                    : "The member it is fitted to runs along it: the end is square.");
            // The square end is the fallback whenever the mitre or fit partner is missing or gives
            // no plane. The problem has already been recorded above.
            return new CutPlane(station + along * end.Extension, along);
        }

        var square = along;
        var normal = square;
        if (end.Cut == "plane")
        {
            // Square, then the plane: aimed about the section's x, then
            // about its y. The normal is the square tilted by both angles.
            var p = end.PlanAngle * double.Pi / 180;
            // Both angles are in degrees. At 0 and 0 the normal is the square one.
            var e = end.ElevAngle * double.Pi / 180;
            var turned = square * double.Cos(p) + section * double.Sin(p);
            normal = turned * double.Cos(e) + flip * double.Sin(e);
        }

        return new CutPlane(station + along * end.Extension, normal.Normalized());
    }

    /// <summary>
    /// Parameters of the closest points of two lines, one per line; null
    /// when they are parallel.
    /// </summary>
    private static (double, double)? Closest(Vec3 a0, Vec3 da, Vec3 b0, Vec3 db)
    {
        var r = a0 - b0;
        var a = Vec3.Dot(da, da);
        var c = Vec3.Dot(db, db);
        var b = Vec3.Dot(da, db);
        var d = Vec3.Dot(da, r);
        var e = Vec3.Dot(db, r);
        var den = a * c - b * b;
        // The parallel test is relative: 1e-12 is scaled by a*c, the product of the squared
        // lengths, so it does not depend on how long the two axis vectors are.
        return Math.Abs(den) < 1e-12 * a * c
            ? null
            : ((b * e - c * d) / den, (a * e - b * d) / den);
    }

    private static CutPlane? Mitre(MemberAxis a, MemberAxis b, bool atEnd)
    {
        // The plane through the axes' closest approach, halfway between
        // them, its normal the difference of the two directions leading
        // away from the joint. On parallel lines there is no such plane.
        if (Closest(a.Start, a.End - a.Start, b.Start, b.End - b.Start)
            is not (var t, var s))
            return null;
        // The joint point is the midpoint between the two closest points, one on each axis.
        var point = (a.Start + (a.End - a.Start) * t + b.Start + (b.End - b.Start) * s) * 0.5;
        var there = atEnd ? -a.U : a.U;
        // The joint is taken to be at whichever end of b is nearer the crossing. If s is above
        // 0.5, b leaves the joint toward its start, so its direction is reversed. The normal is
        // the difference of the two leaving directions. Members running straight on give a
        // near-zero difference, and that case returns null.
        var away = (s > 0.5 ? -b.U : b.U) - there;
        return away.Length < 1e-6 ? null : new CutPlane(point, away.Normalized());
    }

    private static CutPlane? Fit(MemberAxis a, MemberAxis b, bool atEnd)
    {
        // The other member's face that looks toward this end, at the
        // extreme of its profile; none when that face runs nearly along
        // this member's axis.
        var outward = atEnd ? a.U : -a.U;
        var (section, flip) = b.Frame;
        var (pts, _) = b.Profile;
        var x0 = pts.Min(p => p.X);
        var x1 = pts.Max(p => p.X);
        var y0 = pts.Min(p => p.Y);
        var y1 = pts.Max(p => p.Y);
        var (dir, at) = new[] { (section, new Vec2(x1, 0)), (-section, new Vec2(x0, 0)),
            (flip, new Vec2(0, y1)), (-flip, new Vec2(0, y0)) }
            .MaxBy(f => -Vec3.Dot(f.Item1, outward));
        // The chosen face must meet this member's outward direction at more than 10 degrees, which
        // means a dot product of at least about 0.174. Otherwise the cut would run almost along
        // the axis.
        if (-Vec3.Dot(dir, outward) < double.Sin(10 * double.Pi / 180))
            return null;
        // The normal is the reverse of the face direction, so it points the same way as this end's
        // outward direction, as PlaneOf needs.
        return new CutPlane(b.At(at), -dir);
    }

    public static Built Build(IModelView m, MemberAxis ax,
        SteelEnd start, SteelEnd end, ISolidBooleans? booleans, string tag = "member")
    {
        var problems = new List<string>();
        var p0 = PlaneOf(m, ax, start, atEnd: false, problems);
        var p1 = PlaneOf(m, ax, end, atEnd: true, problems);

        var u = ax.U;
        var minSin = double.Sin(MinAngleToAxis * double.Pi / 180);
        // Each end normal must point away from the body, with a dot product against the outward
        // axis direction of at least sin 10°, about 0.174. A lower value means the plane lies too
        // close to along the axis to give a finite end.
        if (Vec3.Dot(p0.Normal, -u) < minSin || Vec3.Dot(p1.Normal, u) < minSin)
            return new Built(null, p0, p1, 0, ax.Length, [],
                [.. problems, "An end's cut lies along the axis."]);

        // Where each end's plane crosses the axis line, measured from the
        // axis start.
        static double Reach(MemberAxis a, Vec3 u, CutPlane c) =>
            Vec3.Dot(c.Normal, c.Point - a.Start) / Vec3.Dot(c.Normal, u);
        var s0 = Reach(ax, u, p0);
        var s1 = Reach(ax, u, p1);
        static double Station(MemberAxis a, Vec3 u, CutPlane c, Vec2 p) =>
            Vec3.Dot(c.Normal, c.Point - a.At(p)) / Vec3.Dot(c.Normal, u);

        var (section, holes) = ax.Profile;
        var rings = new List<IReadOnlyList<Vec2>> { section };
        rings.AddRange(holes);
        // Every profile and hole point is tested, not just the axis. A tilted cut can cross the
        // other end off the axis even when s1 is greater than s0. Any point with less than 1e-4
        // between its two stations is refused.
        if (rings.SelectMany(r => r)
            .Any(p => Station(ax, u, p1, p) - Station(ax, u, p0, p) < 1e-4))
            return new Built(null, p0, p1, s0, s1, [],
                [.. problems,
                    "The ends' cuts cross inside the member: it is too short for them."]);

        // Each ring's points, once on the start plane and once on the end
        // plane; the start face and its holes run backwards so that both
        // end faces look outward.
        var verts = new List<Vec3>();
        int V(Vec2 p, CutPlane c)
        {
            verts.Add(ax.At(p, Station(ax, u, c, p)));
            return verts.Count - 1;
        }
        var starts = new List<int[]>();
        var ends = new List<int[]>();
        foreach (var ring in rings)
        {
            starts.Add([.. ring.Select(p => V(p, p0))]);
            ends.Add([.. ring.Select(p => V(p, p1))]);
        }

        var faces = new List<FaceInput>
        {
            new([.. starts[0].Reverse()], [.. starts.Skip(1).Select(l => l.Reverse().ToArray())],
                p0.Normal, Tag: "start"),
            new([.. ends[0]], [.. ends.Skip(1)], p1.Normal, Tag: "end"),
        };
        for (var k = 0; k < rings.Count; k++)
            for (var i = 0; i < rings[k].Count; i++)
            {
                // The last point wraps around to the first, which closes the ring.
                var j = (i + 1) % rings[k].Count;
                // The side normal comes from the edge crossed with u. Whether it points out of the
                // body follows from the winding of the ring.
                var normal = Vec3.Cross(ax.At(rings[k][j]) - ax.At(rings[k][i]), u);
                faces.Add(new([starts[k][i], starts[k][j], ends[k][j], ends[k][i]],
                    null, normal, Tag: k == 0 ? "side" : "reveal"));
            }

        var body = SolidBuilder.Make(verts, faces, tag);

        var copes = new List<(SteelEnd End, bool AtEnd, double Station)>();
        if (start.Coped) copes.Add((start, false, s0));
        if (end.Coped) copes.Add((end, true, s1));
        if (copes.Count > 0)
        {
            if (booleans is null)
                problems.Add("Copes need the boolean library (manifold), missing here.");
            else
            {
                var tools = copes
                    .SelectMany(c => CopeBoxes(ax, c.End, c.AtEnd, c.Station))
                    .Select(b => Box(ax, b)).OfType<Solid>().ToList();
                try
                {
                    // A null result from Difference keeps the uncut body. A thrown error also
                    // keeps it, and the error is reported.
                    body = booleans.Difference(body, tools, tag) ?? body;
                }
                catch (InvalidOperationException e)
                {
                    problems.Add($"The copes could not be cut: {e.Message}");
                }
            }
        }

        return new Built(body, p0, p1, s0, s1, copes, problems);
    }

    /// <summary>
    /// The boxes a coped end cuts away: across the whole section with a
    /// margin, from the cope length inside the end to well past the end,
    /// down from the top or up from the bottom by the cope's depth.
    /// </summary>
    public static IEnumerable<FrameBox> CopeBoxes(MemberAxis ax, SteelEnd e,
        bool atEnd, double station)
    {
        var (pts, _) = ax.Profile;
        var x0 = pts.Min(p => p.X);
        var x1 = pts.Max(p => p.X);
        var y0 = pts.Min(p => p.Y);
        var y1 = pts.Max(p => p.Y);
        // The 0.01 added on top of the larger profile extent makes the boxes overhang the section
        // on every side.
        var margin = 0.01 + Math.Max(x1 - x0, y1 - y0);
        // The boxes reach MinAngleToAxis times the margin past the end cut. This covers ends
        // tilted as far as Build allows. On the inner side they stop at the cope length.
        var a = atEnd ? station - e.CopeLength : station - margin * MinAngleToAxis;
        var b = atEnd ? station + margin * MinAngleToAxis : station + e.CopeLength;
        if (e.CopeTop)
            yield return new FrameBox(x0 - margin, x1 + margin, y1 - e.CopeDepth,
                y1 + margin, a, b);
        if (e.CopeBottom)
            yield return new FrameBox(x0 - margin, x1 + margin, y0 - margin,
                y0 + e.CopeDepth, a, b);
    }

    /// <summary>
    /// One cope box as a solid: its rectangle at station A, extruded along
    /// the axis to station B.
    /// </summary>
    public static Solid? Box(MemberAxis ax, FrameBox b) =>
        Prism.Extrude([ax.At(new Vec2(b.X0, b.Y0), b.A), ax.At(new Vec2(b.X1, b.Y0), b.A),
            ax.At(new Vec2(b.X1, b.Y1), b.A), ax.At(new Vec2(b.X0, b.Y1), b.A)], null,
            ax.U * (b.B - b.A), "cope");

    /// <summary>
    /// The same cope box as a rectangle swept along the axis from station
    /// A to station B.
    /// </summary>
    public static IfcSweep Sweep(MemberAxis ax, FrameBox b) =>
        new([new Vec2(b.X0, b.Y0), new Vec2(b.X1, b.Y0), new Vec2(b.X1, b.Y1),
            new Vec2(b.X0, b.Y1)], [], ax.At(default, b.A),
            ax.Frame.Item1, ax.U, b.B - b.A);

    /// <summary>
    /// The member as its section swept from the lowest point of the start
    /// cut to the highest point of the end cut, clipped by each end plane
    /// that does not lie square across the section, with the copes as
    /// boxes to take away. Null when the ends' cuts leave no body.
    /// </summary>
    public static IfcSweptBody? Swept(IModelView m, MemberAxis ax,
        SteelEnd start, SteelEnd end)
    {
        var b = Build(m, ax, start, end, null);
        // This matches the start of two messages that Build writes. If either text in Build
        // changes, this check must change with it, or Swept will go on past a failed body.
        if (b.Problems.Any(p => p.StartsWith("An end's cut") || p.StartsWith("The ends' cuts")))
            return null;

        // An end is clipped where its plane meets the profile, holes
        // included, at more than one station along the axis.
        var u = ax.U;
        var (section, holes) = ax.Profile;
        var all = ((IEnumerable<IReadOnlyList<Vec2>>)[section, .. holes]).SelectMany(r => r)
            .ToList();
        double Station(CutPlane c, Vec2 p) => Vec3.Dot(c.Normal, c.Point - ax.At(p)) / Vec3.Dot(c.Normal, u);
        var clips = new List<IfcClip>();
        // If every profile point sits at the same station, the plane is square across the section.
        // The sweep ends there already, so no clip is added.
        if (all.Max(p => Station(b.Start, p)) - all.Min(p => Station(b.Start, p)) > 1e-9)
            clips.Add(new IfcClip(b.Start.Point, b.Start.Normal));
        if (all.Max(p => Station(b.End, p)) - all.Min(p => Station(b.End, p)) > 1e-9)
            clips.Add(new IfcClip(b.End.Point, b.End.Normal));

        // The sweep starts at the lowest start-plane station and runs to the highest end-plane
        // station, so the clips have material to cut at both ends.
        var body = ax.Section.Sweep(m, ax.At(default, all.Min(p => Station(b.Start, p))), ax.Frame.Item1, u,
            all.Max(p => Station(b.End, p)) - all.Min(p => Station(b.Start, p)), ax.Flipped);
        var patches = b.Copes.SelectMany(c => CopeBoxes(ax, c.End, c.AtEnd, c.Station))
            .Select(x => Sweep(ax, x)).ToList();
        return new IfcSweptBody(body, clips, patches);
    }

    public sealed record Built(Solid? Solid, CutPlane Start, CutPlane End,
        double S0, double S1,
        IReadOnlyList<(SteelEnd End, bool AtEnd, double Station)> Copes,
        IReadOnlyList<string> Problems)
    {
        /// <summary>
        /// Length is measured along the axis between the two planes' crossings, so it can differ
        /// from the axis length.
        /// </summary>
        public double Length => S1 - S0;
    }

    public readonly record struct FrameBox(double X0, double X1,
        double Y0, double Y1, double A, double B);
}
