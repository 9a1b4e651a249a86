/*
 * Wraps a B-spline surface so it can answer normal and distance queries for an arbitrary point.
 * Nearest finds the closest parameter pair by scanning a lazily cached grid of sample points, then
 * refining the best sample with Newton-style steps. NormalAt and Distance both go through Nearest.
 */
using System.Collections.Generic;

namespace Zensaren.Geometry;

public sealed record SplineSurface(BSplineSurface Surface) : ExactSurface
{
    /// <summary>
    /// Holds the grid parameters and the points evaluated at them; it is filled on the first Grid
    /// call and reused afterwards.
    /// </summary>
    private (List<double> Us, List<double> Vs, Vec3[,] P)? _grid;

    /// <summary>
    /// The cached grid is left out, so equality does not depend on whether either instance has
    /// sampled yet.
    /// </summary>
    public bool Equals(SplineSurface? other)
        => other is not null && base.Equals(other)
           && EqualityComparer<BSplineSurface>.Default.Equals(Surface, other.Surface);

    public override int GetHashCode()
        => System.HashCode.Combine(base.GetHashCode(), Surface);

    private (List<double> Us, List<double> Vs, Vec3[,] P) Grid()
    {
        if (_grid is { } cached) return cached;
        var (us, vs) = Surface.Grid();
        var P = new Vec3[us.Count, vs.Count];
        for (var i = 0; i < us.Count; i++)
            for (var j = 0; j < vs.Count; j++)
                P[i, j] = Surface.At(us[i], vs[j]);
        _grid = (us, vs, P);
        return _grid.Value;
    }

    public (double U, double V) Nearest(Vec3 p)
    {
        var (us, vs, P) = Grid();
        int bi = 0, bj = 0;
        double best = double.PositiveInfinity;
        for (var i = 0; i < us.Count; i++)
            for (var j = 0; j < vs.Count; j++)
            {
                var d = Vec3.DistanceSquared(P[i, j], p);
                if (d < best) { best = d; bi = i; bj = j; }
            }

        var (u0, u1) = Surface.DomainU;
        var (v0, v1) = Surface.DomainV;
        var u = us[bi];
        var v = vs[bj];
        // Gauss-Newton on the squared distance: it solves [E F; F G]·(du, dv) = −(r·su, r·sv) by
        // Cramer's rule, for at most 12 steps.
        for (var it = 0; it < 12; it++)
        {
            var S = Surface.Derivatives(u, v, 1);
            var r = S[0, 0] - p;
            var su = S[1, 0];
            var sv = S[0, 1];
            var E = Vec3.Dot(su, su);
            var F = Vec3.Dot(su, sv);
            var G = Vec3.Dot(sv, sv);
            var rx = Vec3.Dot(r, su);
            var ry = Vec3.Dot(r, sv);
            var det = E * G - F * F;
            // Near-parallel or vanishing tangents make the system singular, so the current
            // estimate is returned.
            if (System.Math.Abs(det) < 1e-30) break;
            var du = -(G * rx - F * ry) / det;
            var dv = -(E * ry - F * rx) / det;
            u = System.Math.Clamp(u + du, u0, u1);
            v = System.Math.Clamp(v + dv, v0, v1);
            // Convergence is measured relative to each domain span, e.g. a span of 2 needs steps
            // below 2e-12.
            if (System.Math.Abs(du) < 1e-12 * (u1 - u0) && System.Math.Abs(dv) < 1e-12 * (v1 - v0))
                break;
        }

        return (u, v);
    }

    public override Vec3 NormalAt(Vec3 p)
    {
        var (u, v) = Nearest(p);
        return Surface.Normal(u, v);
    }

    public override double Distance(Vec3 p)
    {
        var (u, v) = Nearest(p);
        return (Surface.At(u, v) - p).Length;
    }

    /// <summary>
    /// A new instance is built, so the moved surface starts without a cached grid.
    /// </summary>
    public override ExactSurface Moved(
        System.Func<Vec3, Vec3> point, System.Func<Vec3, Vec3> dir, bool mirror)
        => new SplineSurface(Surface.Transformed(point));
}
