using Zensaren.Geometry;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// The point, line and façade loads of a case, placed on the bars, slab pieces and walls of the
/// <see cref="StructuralProblem"/>.
/// </summary>
public sealed partial class StructuralProblem
{
    /// <summary>How far in plan a point or line load may lie off a bar's axis and still be on it.</summary>
    private const double BarReach = 0.05;

    /// <summary>A bar's name, or its id where it has none.</summary>
    public string MemberName(int element) => Problem.Elements[element].Name ?? Problem.Elements[element].Id;

    /// <summary>Holds a node in translation (or in the given slots) where nothing holds it yet;
    /// true when it was free.</summary>
    private bool Hold(int node, bool[]? slots)
    {
        if (Problem.Held[node] is not null) return false;
        Problem.Held[node] = slots is null ? [true, true, true, false, false, false] : (bool[])slots.Clone();
        return true;
    }

    /// <summary>The bar under a point (within <see cref="BarReach"/> in plan, its axis from 1 below to
    /// 0.30 above it), the highest, and where along it; a column is no bar here.</summary>
    private (int Bar, double X, double Length)? BarAt(Vec3 p, Vec2? along = null)
    {
        (int, double, double)? best = null;
        var top = double.NegativeInfinity;
        for (var k = 0; k < Frames.Count; k++)
        {
            var (_, a, b) = FrameEnds(k);
            var plan = b.Xy - a.Xy;
            var l2 = Vec2.Dot(plan, plan);
            if (l2 < 1e-12) continue;
            // A line load follows only the bars that run with it.
            if (along is { } u && Math.Abs(Vec2.Cross(plan * (1 / Math.Sqrt(l2)), u)) > Math.Sin(Math.PI / 36)) continue;
            var t = Math.Clamp(Vec2.Dot(p.Xy - a.Xy, plan) / l2, 0, 1);
            var at = a + (b - a) * t;
            if ((at.Xy - p.Xy).Length > BarReach || at.Z > p.Z + 0.30 || at.Z < p.Z - 1.0 || at.Z <= top) continue;
            top = at.Z;
            best = (k, t * (b - a).Length, (b - a).Length);
        }
        return best;
    }

    /// <summary>A point load: on the bar it lies on, else on the slab piece under it, else on a
    /// carrying node there. What finds nothing is left out.</summary>
    private void PointLoad(MappedCase mc, StructuralActionData a, string source)
    {
        var p = a.Points[0];
        var f = a.Direction * a.Value;
        if (BarAt(p) is { } bar)
        {
            mc.Loads.Span.Add((bar.Bar, SpanLoad.Force(bar.X, f)));
            return;
        }
        if (PiecesUnder(p.Xy, p.Z).FirstOrDefault() is { } pc)
        {
            var carried = PointOnPiece(mc, pc, p.Xy, f, source);
            if (pc.Faces is null) mc.OnCorners++;
            Unmapped(mc, f.Length - carried, source);
            return;
        }
        var node = Enumerable.Range(0, Problem.Nodes.Count)
            .Where(n => _carrying[n] && (Problem.Nodes[n].Xy - p.Xy).Length <= BarReach
                && Problem.Nodes[n].Z <= p.Z + 0.30 && Problem.Nodes[n].Z >= p.Z - 1.0)
            .Select(n => (int?)n).FirstOrDefault();
        if (node is { } n0 && OnNode(mc, n0, f)) return;
        Unmapped(mc, f.Length, source);
    }

    /// <summary>A line load, stretch by stretch: along the bars it runs on as span loads, elsewhere
    /// on the slab pieces under it, integrated along it as point loads. What finds nothing is left
    /// out.</summary>
    private void Curve(MappedCase mc, StructuralActionData a, string source)
    {
        var (p0, p1) = (a.Points[0], a.Points[1]);
        var length = (p1 - p0).Length;
        if (length < 1e-9) return;
        var q = a.Direction * a.Value;
        var u = (p1.Xy - p0.Xy).Length > 1e-9 ? (Vec2?)(p1.Xy - p0.Xy).Normalized() : null;
        var n = Math.Max(1, (int)Math.Ceiling(length / 0.25));
        var step = length / n;
        var spread = false;
        var lost = 0.0;
        // Stretches in a row on one bar go in as one span load.
        (int Bar, double X0, double X1)? run = null;
        void Flush()
        {
            if (run is { } r && Math.Abs(r.X1 - r.X0) > 1e-9)
                mc.Loads.Span.Add((r.Bar, SpanLoad.Uniform(Math.Min(r.X0, r.X1), Math.Max(r.X0, r.X1), q)));
            run = null;
        }
        for (var k = 0; k < n; k++)
        {
            Vec3 At(double t) => p0 + (p1 - p0) * t;
            var mid = At((k + 0.5) / n);
            if (u is { } dir && BarAt(mid, dir) is { } bar)
            {
                var (_, ea, eb) = FrameEnds(bar.Bar);
                var plan = eb.Xy - ea.Xy;
                double X(Vec3 p) => Math.Clamp(Vec2.Dot(p.Xy - ea.Xy, plan) / Vec2.Dot(plan, plan), 0, 1) * bar.Length;
                var (x0, x1) = (X(At((double)k / n)), X(At((k + 1.0) / n)));
                if (run is { } r && r.Bar == bar.Bar && Math.Abs(r.X1 - x0) < 1e-6) run = (r.Bar, r.X0, x1);
                else { Flush(); run = (bar.Bar, x0, x1); }
                continue;
            }
            Flush();
            var f = q * step;
            if (PiecesUnder(mid.Xy, mid.Z).FirstOrDefault() is { } pc)
            {
                lost += f.Length - PointOnPiece(mc, pc, mid.Xy, f, source);
                spread |= pc.Faces is null;
            }
            else lost += f.Length;
        }
        Flush();
        if (spread) mc.Spread++;
        Unmapped(mc, lost, source);
    }

    /// <summary>
    /// A load on a façade, a planar load in a vertical plane: the shell walls along it take what
    /// lies on their faces; the rest goes by vertical strips to the beams, rails and floor edges in
    /// its plane, each taking half way to the next, the lowest strip straight to the ground.
    /// </summary>
    private void Facade(MappedCase mc, StructuralActionData a, string source)
    {
        var p0 = a.Points[0];
        var normal = VecMath.NewellNormal(a.Points.ToList());
        var u = new Vec2(-normal.Y, normal.X).Normalized();
        var q = a.Direction * a.Value;
        Vec2 Sz(Vec3 p) => new(Vec2.Dot(p.Xy - p0.Xy, u), p.Z);
        var rings = Tributary.Oriented(a.Points.Select(Sz).ToList(), a.Holes.Select(h => h.Select(Sz).ToList()));
        var area = Tributary.Area(rings);
        if (area < 1e-9) return;
        mc.OnFacades++;
        var faces = WallFacesAlong(p0, u, Sz);
        var onWalls = faces.Count > 0 ? OnWallFaces(mc, faces, rings, q) : 0;
        if (onWalls >= area * (1 - 1e-6)) return;
        var rest = 1 - onWalls / area;

        // The carriers in the façade's plane: bars along it, and the slab pieces' edges along it
        // that no bar takes.
        bool InPlane(Vec2 p) => Math.Abs(Vec2.Cross(u, p - p0.Xy)) <= FacadeReach;
        List<FacadeCarrier> carriers = [];
        for (var k = 0; k < Frames.Count; k++)
        {
            var (_, ea, eb) = FrameEnds(k);
            var (sa, sb) = (Sz(ea).X, Sz(eb).X);
            if (!InPlane(ea.Xy) || !InPlane(eb.Xy) || Math.Abs(sb - sa) < 1e-6) continue;
            carriers.Add(sa < sb ? new(k, null!, sa, ea.Z, sb, eb.Z) : new(k, null!, sb, eb.Z, sa, ea.Z));
        }
        foreach (var side in _pieces.SelectMany(pc => pc.Sides))
        {
            var b = side.A + side.Dir * side.Length;
            if (side.Bars.All(x => x >= 0) || !InPlane(side.A) || !InPlane(b)
                || Math.Abs(Vec2.Cross(side.Dir, u)) > Math.Sin(Math.PI / 18)) continue;
            var (sa, sb) = (Vec2.Dot(side.A - p0.Xy, u), Vec2.Dot(b - p0.Xy, u));
            var (za, zb) = (side.Owner.ZAt(side.A), side.Owner.ZAt(b));
            carriers.Add(sa < sb ? new(-1, side, sa, za, sb, zb) : new(-1, side, sb, zb, sa, za));
        }

        var all = rings.SelectMany(r => r).ToList();
        var (s0, s1, foot) = (all.Min(p => p.X), all.Max(p => p.X), all.Min(p => p.Y));
        var strips = Math.Max(1, (int)Math.Ceiling((s1 - s0) / 0.5));
        var lost = 0.0;
        for (var i = 0; i < strips; i++)
        {
            var (sa, sb) = (s0 + (s1 - s0) * i / strips, s0 + (s1 - s0) * (i + 1) / strips);
            var sm = (sa + sb) / 2;
            double Band(double lo, double hi) => Tributary.Area(rings.Select(r =>
                (IReadOnlyList<Vec2>)Tributary.ClipTo(r, [new(sa, lo), new(sb, lo), new(sb, hi), new(sa, hi)])));
            var here = carriers.Where(c => c.S0 <= sm + 1e-6 && c.S1 >= sm - 1e-6).OrderBy(c => c.Z(sm)).ToList();
            if (here.Count == 0) { lost += Band(-1e6, 1e6) * rest * q.Length; continue; }
            var zs = here.Select(c => c.Z(sm)).ToList();
            mc.ToGround += q * (Band(-1e6, (foot + zs[0]) / 2) * rest);
            for (var k = 0; k < here.Count; k++)
            {
                var lo = (k == 0 ? foot + zs[0] : zs[k - 1] + zs[k]) / 2;
                var hi = k + 1 < here.Count ? (zs[k] + zs[k + 1]) / 2 : 1e6;
                var f = q * (Band(lo, hi) * rest);
                if (f.Length < 1e-12) continue;
                var c = here[k];
                if (c.Bar >= 0)
                {
                    var (_, ea, eb) = FrameEnds(c.Bar);
                    var (ua, ub) = (Sz(ea).X, Sz(eb).X);
                    var len = (eb - ea).Length;
                    double X(double s) => Math.Clamp((s - ua) / (ub - ua), 0, 1) * len;
                    var (x0, x1) = (Math.Min(X(sa), X(sb)), Math.Max(X(sa), X(sb)));
                    mc.Loads.Span.Add((c.Bar, x1 - x0 > 1e-9 ? SpanLoad.Uniform(x0, x1, f * (1 / (x1 - x0))) : SpanLoad.Force(X(sm), f)));
                    continue;
                }
                var t = (sm - Vec2.Dot(c.Side.A - p0.Xy, u)) / Vec2.Dot(c.Side.Dir, u);
                lost += f.Length - Lump(mc, c.Side, Math.Clamp(t, 0, c.Side.Length), 1, f);
            }
        }
        Unmapped(mc, lost, source);
    }
}
