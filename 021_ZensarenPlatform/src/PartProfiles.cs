using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// Exact side arcs of a part: along the direction <c>dir</c> from <c>origin</c>,
/// the highest and lowest point any triangle of the part's faceted surface
/// reaches. The boundary is piecewise-linear along u, so scanning the
/// critical u values (triangle vertices) and taking, per scan value and per
/// side, the <b>farthest</b> point any triangle reaches gives the arcs
/// exactly. No resampling, no corner rounding.
/// </summary>
public static class PartProfiles
{
    /// <summary>
    /// Analytic, exact side arcs — except beyond this many triangles, where
    /// the critical-u count times the per-u triangle scan gets superlinear;
    /// then no profile is computed.
    /// </summary>
    private const int MaxTriangles = 4000;

    /// <summary>
    /// Tolerance in the v direction for counting a vertex as lying on one of the two extreme sides;
    /// also used for noBack.
    /// </summary>
    private const double FaceTol = 0.001;

    /// <summary>The highest and lowest envelope of the part in the (u, z)
    /// plane, u along <paramref name="dir"/>, together with the side bands,
    /// the volume and the gaps of the top envelope. Null when the mesh is
    /// empty or too dense.</summary>
    public static PartProfile Of(IEnumerable<(IReadOnlyList<Vec3> v,
                                              IReadOnlyList<(int, int, int)> f)> meshes,
                                 Vec2 origin, Vec2 dir)
    {
        // =====================================================================
        // 1. PER TRIANGLE: the projection into the (u, z) plane.
        //
        //    Every triangle vertex gives a critical u, where the envelope may
        //    bend. Each vertex is also kept as (u, v), v across the direction,
        //    to find the two extreme sides.
        // =====================================================================
        Vec2 perp = dir.Perp;
        var tris = new List<(Vec2 a, Vec2 b, Vec2 c)>();
        var us   = new List<double>();
        double v0 = double.MaxValue, v1 = double.MinValue;
        double volume = 0;
        var verts = new List<(double u, double v)>();   // vertices, projected once per mesh
        int faces = 0;
        foreach (var (mv, mf) in meshes)
        {
            faces += mf.Count;
            // The check runs before the mesh's triangles are scanned, so an over-large input
            // returns null without doing any projection work.
            if (faces > MaxTriangles) return null; // too dense for exact arcs
            Vec2 J(Vec3 p) => new(Vec2.Dot(new Vec2(p.X, p.Y) - origin, dir), p.Z);
            foreach (var w in mv)
            {
                var P = new Vec2(w.X, w.Y) - origin;
                double a = Vec2.Dot(P, dir), v = Vec2.Dot(P, perp);
                verts.Add((a, v));
                v0 = Math.Min(v0, v);
                v1 = Math.Max(v1, v);
            }
            foreach (var (ia, ib, ic) in mf)
            {
                Vec3 A = mv[ia], B = mv[ib], C = mv[ic];
                // Each face adds the signed volume of the tetrahedron it forms with the world
                // origin; the absolute value is taken at the end, so the face winding only decides
                // the sign.
                volume += Vec3.Dot(A, Vec3.Cross(B, C)) / 6.0;   // signed volume terms
                Vec2 p = J(A), q = J(B), e = J(C);
                // Triangles seen edge-on project to zero area and are skipped; their edges are
                // still covered by the neighbouring faces.
                if (Math.Abs(Vec2.Cross(q - p, e - p)) < 1e-10) continue;
                tris.Add((p, q, e));
                us.Add(p.X); us.Add(q.X); us.Add(e.X);
                // critical u = where the plane line passes a vertex
            }
        }
        // Nothing to measure: either no meshes or meshes without vertices.
        if (verts.Count == 0) return null;

        // u-extent of the vertices lying on the lowest (v0) and highest (v1)
        // side; NaN when no vertex lies there.
        (double, double) Side(Func<double, bool> on)
        {
            var span = verts.Where(x => on(x.v)).Select(x => x.u).ToList();
            // NaN on both ends signals that no vertex lies on that side.
            return span.Count != 0 ? (span.Min(), span.Max()) : (double.NaN, double.NaN);
        }
        var lowSide  = Side(y => y <= v0 + FaceTol);
        var highSide = Side(y => y >= v1 - FaceTol);
        // True when every vertex lies on one of the two extreme sides.
        bool noBack  = verts.All(x => x.v <= v0 + FaceTol || x.v >= v1 - FaceTol);

        var breaks = Breakpoints(us);

        // =====================================================================
        // 2. ENVELOPES — top collects the gaps where no triangle reaches.
        // =====================================================================
        var gaps = new List<(double, double)>();
        return new PartProfile(Envelope(tris, breaks, true, gaps),
                               Envelope(tris, breaks, false, null),
                               v0, v1, lowSide, highSide, noBack,
                               Math.Abs(volume), gaps);
    }

    /// <summary>Sorted values, dropping any that lies within 1e-5 of the
    /// previous kept one.</summary>
    private static List<double> Breakpoints(List<double> us)
    {
        // Sorts the caller's list in place.
        us.Sort();
        var b = new List<double>();
        foreach (double u in us)
            if (b.Count == 0 || u - b[^1] > 1e-5) b.Add(u);
        return b;
    }

    /// <summary>Highest (tallest) or lowest (deepest) point any triangle
    /// edge reaches at u; null if none there.</summary>
    private static double? Reach(List<(Vec2 a,Vec2 b,Vec2 c)> tris, double u, bool top)
    {
        double? best = null;
        foreach (var (a,b,c) in tris)
        {
            // A triangle whose u range doesn't cover u cannot contribute.
            if (u < System.Math.Min(a.X, System.Math.Min(b.X, c.X))
                || u > System.Math.Max(a.X, System.Math.Max(b.X, c.X)))
                continue;
            foreach (var (p,q) in new[]{(a,b),(b,c),(c,a)})
            {
                var (A,B) = p.X <= q.X ? (p,q) : (q,p);
                // Edges parallel to z have no single height at u, so they are skipped; the
                // neighbouring edges sharing their end points give the extremes there.
                if (u < A.X || u > B.X || B.X - A.X < 1e-12) continue; // vertical edge
                double z = A.Y + (B.Y - A.Y) * (u - A.X)/(B.X - A.X);
                if (best == null || (top ? z > best : z < best)) best = z;
            }
        }
        return best;
    }

    /// <summary>The envelope sampled just before and just after every
    /// breakpoint (tallest on top, deepest at the bottom). Where no gap is
    /// open, the midpoint of the cell is pinned when it departs from the
    /// straight line. Stretches with no reach just before a breakpoint are
    /// recorded in <paramref name="gaps"/> when given. Rounded and pruned to
    /// a polygonal profile; null with fewer than two points.</summary>
    private static List<Vec2> Envelope(List<(Vec2 a,Vec2 b,Vec2 c)> tris,
                                       List<double> breaks, bool top,
                                       List<(double, double)> gaps)
    {
        if (breaks.Count < 2) return null;
        var env = new List<Vec2>();
        // w is the offset either side of a breakpoint at which the envelope is sampled, so a jump
        // at a breakpoint yields two points; it is far smaller than the 1e-5 breakpoint spacing,
        // so the samples never cross into a neighbouring cell.
        double? jopen = null;   const double w = 2e-6;
        for (int k = 0; k < breaks.Count; k++)
        {
            double u = breaks[k];
            double? td = k != 0                ? Reach(tris, u - w, top) : null;
            double? bd = k != breaks.Count - 1 ? Reach(tris, u + w, top) : null;
            // A gap opens at the previous breakpoint the first time nothing is reached just before
            // u; jopen stays set until some triangle is reached again.
            if (k > 0 && td == null && jopen == null) jopen = breaks[k - 1];
            if (k > 0 && td != null && env.Count > 0 && jopen == null)
            {
                double um = (breaks[k - 1] + u) / 2;
                double? tm = Reach(tris, um, top);
                if (tm is double t)
                {
                    var last = env[^1];
                    // Height the straight line from the last kept point to (u, td) would have at
                    // the midpoint; a cell whose midpoint strays more than 2e-4 from it gets the
                    // extra point. Example: last (0, 0), td 2 at u 4, um 2 gives yb 1.
                    double yb = last.Y + (td.Value - last.Y) * (um - last.X) / Math.Max(u - last.X, 1e-12);
                    if (Math.Abs(t - yb) > 2e-4) env.Add(new(um, t));
                }
            }
            if (td is double T) env.Add(new(u, T));
            // The gap closes at the first breakpoint with reach just after it, so (g, u) spans the
            // whole stretch with no triangle.
            if (bd != null && jopen is double g)
            { gaps?.Add((g, u)); jopen = null; }
            // A second point at the same u is added only when the heights just before and just
            // after differ by more than 1e-4, which keeps vertical steps and drops duplicates.
            if (bd is double B) { if (td is not double T2 || Math.Abs(B - T2) > 1e-4) env.Add(new(u, B)); }
        }
        // Rounding to five decimals before Simplify keeps float noise from the 2e-6 offsets from
        // leaving near-collinear points behind.
        return env.Count < 2 ? null : Simplify(env.Select(q => new Vec2(Math.Round(q.X, 5), Math.Round(q.Y, 5))).ToList(), 1e-4);
    }

    /// <summary>Drop vertices that lie (within tol) on the segment between
    /// their neighbours — the profile stays polygonal and exact.</summary>
    public static List<Vec2> Simplify(List<Vec2> p, double tol = 1e-4)
    {
        var q = new List<Vec2>();
        foreach (var r in p)
        {
            // Points closer than 1e-9 to the last kept one are dropped as duplicates.
            if (q.Count > 0 && (r - q[^1]).Length < 1e-9) continue;
            while (q.Count >= 2)
            {
                var A = q[^2]; var B = q[^1];
                var d = r - A;
                if (d.Length < 1e-12) break;
                // B is kept when it lies farther than tol from the line A to r, or when r turns
                // back past B along u, so spikes and reversals survive.
                if (Math.Abs(Vec2.Cross(d, B - A))/d.Length > tol
                    || Vec2.Dot(B - A, r - B) < 0) break;
                q.RemoveAt(q.Count - 1);
            }
            q.Add(r);
        }
        return q;
    }

    /// <summary>Area under the polyline (trapezoid rule).</summary>
    public static double AreaUnder(IReadOnlyList<Vec2> p)
    {
        double a = 0;
        for (int i = 0; i < p.Count - 1; i++)
            a += (p[i+1].X - p[i].X) * (p[i].Y + p[i+1].Y) / 2;
        return a;
    }

    /// <summary>Value at u by linear interpolation (clamped at the ends);
    /// low (min) or high (max).</summary>
    public static double At(IReadOnlyList<Vec2> p, double u, bool low = true)
    {
        if (u <= p[0].X) return p[0].Y;
        if (u >= p[^1].X) return p[^1].Y;
        double? r = null;
        for (int i = 0; i < p.Count - 1; i++)
        {
            var (a, b) = (p[i], p[i + 1]);
            // At a vertical step both adjoining pieces match u, and low or high picks which of
            // them wins.
            if (u < a.X - 1e-12 || u > b.X + 1e-12) continue;  // not this edge's piece
            // A vertical piece gives the lower or higher of its ends rather than dividing by zero.
            double y = b.X - a.X < 1e-12 ? (low ? Math.Min(a.Y, b.Y) : Math.Max(a.Y, b.Y))
                     : a.Y + (b.Y - a.Y) * (u - a.X)/(b.X - a.X);
            r = r is null ? y : low ? Math.Min(r.Value, y) : Math.Max(r.Value, y);
        }
        return r ?? p[^1].Y;    // no piece covers u: fall back to the end
    }
}
