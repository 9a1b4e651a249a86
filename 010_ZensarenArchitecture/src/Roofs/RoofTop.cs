using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// Where a wall's top meets the roofs above it. The wall's top profile along its axis is the
/// lowest roof surface over it, capped at the wall's own height. A gable end that lies along the
/// wall lets the wall climb to the roof. An eave end along the wall lowers the wall (or its cap)
/// to that roof's plate.
/// </summary>
public static class RoofTop
{
    /// <summary>A wall's "roofTop" modes, in the order the panel offers them: {auto} the roofs of
    /// its storey, {attach} its attached roofs, {none} opted out.</summary>
    public static readonly string[] Modes = ["auto", "attach", "none"];

    /// <summary>The roof's surface — its footprint and its planes. Null for a flat roof or one that
    /// does not resolve.</summary>
    public static RoofShape ShapeOf(Entity roof, IModelView m) =>
        Cache.Get(roof, m, v =>
        {
            var r = Roof.Resolve(roof, v);
            return r is null || r.Flat ? null : Roof.Solve(r).Shape;
        });

    /// <summary>
    /// Shapes are cached per roof and model revision, so repeated profiles do not solve the roof
    /// again.
    /// </summary>
    private static readonly RevisionCache<RoofShape> Cache = new();

    public sealed record WallAxis(Vec2 A, Vec2 Dir, double Length, double Base, double Height, double Thickness)
    {
        public Vec2 B => A + Dir * Length;
    }

    /// <summary>One roof plane over a run of the wall, in along-wall coordinates: the run
    /// [U0, U1], its height Z0 at u = 0 above the wall's base, and its slope K.</summary>
    private sealed record Piece(double U0, double U1, double Z0, double K)
    {
        public double At(double u) => Z0 + K * u;

        /// <summary>Where this facet crosses <paramref name="o"/> strictly inside both runs,
        /// else null.</summary>
        public double? Cross(Piece o)
        {
            // Parallel runs (equal slopes within 1e-12) never cross.
            if (Math.Abs(K - o.K) < 1e-12) return null;
            var u = (o.Z0 - Z0) / (K - o.K);
            return u > Math.Max(U0, o.U0) && u < Math.Min(U1, o.U1) ? u : null;
        }
    }

    /// <summary>The roofs the wall names as attached. Every roof of the model is returned when the
    /// wall names none.</summary>
    public static IEnumerable<Entity> AttachedRoofs(Entity wall, IModelView m)
    {
        var named = WallTops.Named(wall);
        if (named is null) return m.OfClass("IfcRoof");
        return named.Select(m.Get).OfType<Entity>().Where(r => r.Class == "IfcRoof");
    }

    /// <summary>The roofs on the same storey as the element. Empty when the element has no
    /// storey.</summary>
    public static IEnumerable<Entity> RoofsOver(string elementId, IModelView m)
    {
        var storey = Spatial.StoreyOf(m, elementId)?.Id;
        if (storey is null) return [];
        return m.OfClass("IfcRoof").Where(r => Spatial.StoreyOf(m, r.Id)?.Id == storey);
    }

    /// <summary>The wall's top as (along, height) pairs from 0 to the wall's length. A step gives
    /// two pairs at the same length.</summary>
    /// <returns>Null when the mode is {none}, no roof plane lies over the wall, or the profile
    /// stays at the wall's full height.</returns>
    public static List<(double U, double Z)> Profile(Entity wall, WallAxis w, IModelView m)
    {
        var mode = wall.Str("roofTop") ?? "auto";
        if (mode == "none") return null;
        var climb = mode == "attach";
        var pieces = new List<Piece>();
        // A wall climbs to the roof over it in {attach} mode, or where a roof's gable end lies
        // along it.
        var climbing = climb;
        var H = w.Height;
        var cap = double.PositiveInfinity;
        // {attach} reads the attached roofs, and every roof when none are named; {auto} reads the
        // roofs on the wall's storey.
        foreach (var r in climb ? AttachedRoofs(wall, m) : RoofsOver(wall.Id, m))
        {
            if (ShapeOf(r, m) is not { } s) continue;
            if (UnderEdge(w, s, EdgeKind.Gable))
                // The roof's own gable end lies along this wall: the wall climbs to it.
                climbing = true;
            else if (UnderEdge(w, s, EdgeKind.Eave))
                // An eave along the wall: a framed roof's plate caps the climb, or lowers the wall.
                if (Roof.Resolve(r, m) is { Framed: true } q)
                    if (climb) cap = Math.Min(cap, q.PlateZ - w.Base);
                    else H = Math.Min(H, q.PlateZ - w.Base);
            // The planes are added for every roof with a shape, whether or not an edge of it lies
            // along the wall.
            foreach (var z in s.Planes) pieces.AddRange(Pieces(w.A, w.Dir, w.Length, z, w.Base));
        }
        if (pieces.Count == 0) return null; // no roof over the wall
        var L = w.Length;
        // The profile is the lower envelope of the runs, capped. It breaks where a run begins or
        // ends, where a run crosses the height or the cap, and where two runs cross.
        var bounds = new SortedSet<double> { 0, L };
        foreach (var p in pieces)
        {
            bounds.Add(p.U0);
            bounds.Add(p.U1);
            if (Math.Abs(p.K) > 1e-12)
            {
                // Where this run meets the wall's height H, for example Z0 = 1, K = 0.5 and H = 3
                // give uH = 4; the envelope turns to flat there.
                var uH = (H - p.Z0) / p.K;
                if (uH > p.U0 && uH < p.U1) bounds.Add(uH);
                if (Math.Abs(p.K) > 1e-12 && !double.IsPositiveInfinity(cap))
                    if ((cap - p.Z0) / p.K is var uc && uc > p.U0 && uc < p.U1) bounds.Add(uc);
            }
        }
        // Crossings between runs are where the lowest roof changes from one plane to another.
        for (var i = 0; i < pieces.Count; i++)
            for (var j = i + 1; j < pieces.Count; j++)
                if (pieces[i].Cross(pieces[j]) is { } u)
                    bounds.Add(u);
        double Env(double u)
        {
            var v = double.PositiveInfinity;
            foreach (var p in pieces)
                if (u >= p.U0 - 1e-6 && u <= p.U1 + 1e-6) v = Math.Min(v, p.At(u));
            return v;
        }
        double Cap(double env)
        {
            // Where no run covers u, the wall keeps its height H, which an eave may already have
            // lowered.
            if (double.IsPositiveInfinity(env)) return H;
            // A climbing wall follows the roof up to the eave cap (infinite when there is none);
            // otherwise the roof can only cut the wall down to H.
            return climbing ? Math.Min(env, cap) : Math.Min(H, env);
        }
        var profile = new List<(double U, double Z)>();
        var us = new List<double>();
        // Breakpoints closer than 1e-6 merge into the earlier one, so near-equal bounds from
        // different runs give one point.
        foreach (var u in bounds.Where(u => u >= 0 && u <= L))
            if (us.Count == 0 || u - us[^1] > 1e-6) us.Add(u);
            else us[^1] = u >= L ? L : us[^1]; // u ≈ L: the last point snaps to the end
        foreach (var u in us)
        {
            // Sampling just either side of a breakpoint tells a step from a slope; the clamps keep
            // the sample inside [0, L] so the ends read the runs that touch them.
            var down = Cap(Env(Math.Max(u - 1e-5, 1e-9)));
            var up = Cap(Env(Math.Min(u + 1e-5, L - 1e-9)));
            var at = Cap(Env(u));
            // A jump of more than 1e-3 between the two sides is a step, written as two pairs at
            // the same u, first the left height and then the right one.
            if (Math.Abs(down - up) > 1e-3) { profile.Add((u, down)); profile.Add((u, up)); }
            else profile.Add((u, at));
        }
        // This compares with the wall's own height rather than H, so a wall lowered by an eave
        // still returns a profile.
        if (profile.All(p => Math.Abs(p.Z - w.Height) < 1e-9)) return null; // nothing over it: cut as is
        return Simplify(profile);
    }

    /// <summary>Whether an outline edge of the given kind runs along the wall, within half its
    /// thickness plus a margin, and overlaps it.</summary>
    private static bool UnderEdge(WallAxis w, RoofShape s, EdgeKind kind)
    {
        for (var j = 0; j < s.Outline.Count; j++)
        {
            if (s.Rules[j].Kind != kind) continue;
            var (a, b) = (s.Outline[j], s.Outline[(j + 1) % s.Outline.Count]);
            var d = (b - a).Normalized();
            double Off(Vec2 p) => Math.Abs(Vec2.Cross(d, p - a));
            // The cross product of unit vectors is the sine of the angle between them, so 0.02
            // allows about 1.1 degrees off parallel.
            if (Math.Abs(Vec2.Cross(d, w.Dir)) > 0.02) continue; // not parallel to the wall
            var gap = w.Thickness / 2 + 0.05;
            if (Off(w.A) > gap || Off(w.B) > gap) continue;
            var (ea, eb) = (Vec2.Dot(w.A - a, d), Vec2.Dot(w.B - a, d));
            var len = (b - a).Length;
            // This is the overlap of the wall's projection with the edge segment [0, len]; at
            // least 0.1 of shared length is needed.
            var overlap = Math.Min(Math.Max(ea, eb), len) - Math.Max(Math.Min(ea, eb), 0);
            if (overlap > 0.1) return true;
        }
        return false;
    }

    private static IEnumerable<Piece> Pieces(Vec2 o, Vec2 dir, double length, RoofPlane plane, double baseZ)
    {
        var poly = plane.Points.Select(p => p.Xy).ToList();
        var ts = new List<double> { 0, length };
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % poly.Count]; var e = b - a;
            var den = Vec2.Cross(dir, e);
            if (Math.Abs(den) < 1e-12) continue;
            var t = Vec2.Cross(a - o, e) / den;
            var u = Vec2.Cross(a - o, dir) / den;
            // Only crossings strictly inside the axis are kept, because 0 and length are already
            // in ts.
            if (u >= -1e-9 && u <= 1 + 1e-9 && t > 0 && t < length) ts.Add(t);
        }
        ts.Sort();
        var z = RoofSolver.PlaneZ(plane.Points);
        // A run counts when the plane covers the axis or a point just to either side of it, so a
        // plane edge lying on the axis still counts.
        var side = dir.Perp * 1e-3;
        for (var i = 0; i + 1 < ts.Count; i++)
        {
            var (u0, u1) = (ts[i], ts[i + 1]);
            if (u1 - u0 < 1e-9) continue;
            var mid = o + dir * ((u0 + u1) / 2);
            // The mid-point test is enough because each run lies between two neighbouring edge
            // crossings, so the plane covers all of it or none of it.
            if (!Polygon2.Contains(poly, mid) && !Polygon2.Contains(poly, mid + side) && !Polygon2.Contains(poly, mid - side))
                continue;
            // Z0 is measured above the wall's base, and K is the height change over one unit of
            // dir; this holds as long as dir has unit length.
            yield return new Piece(u0, u1, z(o) - baseZ, z(o + dir) - z(o));
        }
    }

    /// <summary>The profile without repeated points and without middle points on a straight
    /// run.</summary>
    private static List<(double U, double Z)> Simplify(List<(double U, double Z)> p)
    {
        var result = new List<(double U, double Z)>();
        foreach (var c in p)
        {
            if (result.Count > 0 && Math.Abs(result[^1].U - c.U) < 1e-7 && Math.Abs(result[^1].Z - c.Z) < 1e-7)
                continue;
            while (result.Count >= 2)
            {
                var (d, e) = (result[^2], result[^1]);
                // A middle point is removed only when it lies on the line from d to c; vertical
                // pairs (steps) are always kept.
                if (Math.Abs(e.U - d.U) < 1e-12 || Math.Abs(c.U - e.U) < 1e-12
                    || Math.Abs((e.U - d.U) * (c.Z - d.Z) - (e.Z - d.Z) * (c.U - d.U)) > 1e-9)
                    break;
                result.RemoveAt(result.Count - 1);
            }
            result.Add(c);
        }
        return result;
    }
}
