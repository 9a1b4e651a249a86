using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Geometry;

/// <summary>An edge joins two body vertices with a parametric curve (from Start to End).</summary>
public sealed record ExactEdge(int Start, int End, ExactCurve Curve);

/// <summary>A face loop: a cycle of edge uses. An (edge, false) use is traversed backward.</summary>
public sealed record ExactLoop(IReadOnlyList<(int Edge, bool Forward)> Edges)
{
    /// <summary>
    /// Reversing a loop reverses both the order of the uses and each use's direction.
    /// </summary>
    public ExactLoop Reversed() => new(new List<(int Edge, bool Forward)>(
        Edges.Reverse().Select(e => (e.Edge, !e.Forward))));
}

/// <summary>
/// A face: an analytic surface, its loops, whether its outward normal agrees with the
/// surface normal (SameSense), and a point on the material side (Inside).
/// </summary>
public sealed record ExactFace(
    ExactSurface Surface, bool SameSense, IReadOnlyList<ExactLoop> Loops, Vec3 Inside);

/// <summary>
/// An exact boundary-representation body: analytic surfaces, analytic edge curves, and loops of
/// coedges.
/// </summary>
public sealed record ExactBody(
    IReadOnlyList<Vec3> Vertices,
    IReadOnlyList<ExactEdge> Edges,
    IReadOnlyList<ExactFace> Faces)
{
    /// <summary>Polyline of edge e from Start to End.</summary>
    public List<Vec3> EdgePoints(int e)
    {
        var ed = Edges[e];
        return ed.Curve.Between(Vertices[ed.Start], Vertices[ed.End]);
    }

    /// <summary>Closed polygon of a face loop (shared vertices not repeated).</summary>
    public List<Vec3> LoopPoints(ExactLoop loop)
    {
        var pts = new List<Vec3>();
        foreach (var (e, forward) in loop.Edges)
        {
            // For a backward use the edge's points are flipped so the loop runs continuously.
            var ep = EdgePoints(e);
            if (!forward) ep.Reverse();
            // Each edge's last point is the next edge's first, so it is dropped; for a closed loop
            // the first point is not repeated at the end.
            pts.AddRange(ep.Take(ep.Count - 1));
        }
        return pts;
    }

    /// <summary>Apply an image (point map + linear direction map) to the whole body.</summary>
    public ExactBody Moved(Func<Vec3, Vec3> point, Func<Vec3, Vec3> dir)
    {
        var ex = dir(new Vec3(1, 0, 0));
        var ey = dir(new Vec3(0, 1, 0));
        var ez = dir(new Vec3(0, 0, 1));
        // A negative triple product of the mapped axes means the map flips handedness, which
        // curves and surfaces need to keep orientation right.
        bool mirror = Vec3.Dot(Vec3.Cross(ex, ey), ez) < 0;
        return new ExactBody(
            Vertices.Select(point).ToList(),
            Edges.Select(e => e with { Curve = e.Curve.Moved(point, dir, mirror) }).ToList(),
            Faces.Select(f => f with
            {
                Surface = f.Surface.Moved(point, dir, mirror),
                Inside = point(f.Inside)
            }).ToList());
    }

    /// <summary>
    /// Any surface type not listed, including SplineSurface, is counted as "bspline"; kinds with no
    /// faces are absent from the result.
    /// </summary>
    public Dictionary<string, int> SurfaceKinds() => Faces
        .GroupBy(f => f.Surface switch
        {
            PlaneSurface => "plane",
            CylinderSurface => "cylinder",
            ConeSurface => "cone",
            SphereSurface => "sphere",
            TorusSurface => "torus",
            _ => "bspline"
        })
        .ToDictionary(g => g.Key, g => g.Count());
}
