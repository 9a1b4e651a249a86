/*
 * Works out how loads on roof and piece planes reach framing members, and registers sheeting
 * restraints. CornerWeights splits a plan point among a convex cell's corners, and PointOnPiece
 * uses those weights to send a point force to corner nodes, supported sides or the whole piece.
 * FramedRoofs pairs each model roof's planes with the rafter or purlin frames lying on them.
 * OnFramedRoofs reads those Roof records from _roofs, cuts each plane into strips between
 * neighbouring carriers, and adds the clipped load as span loads. Sheet groups sheeted elements by
 * source and hands them to Sheeting.Restrain.
 */
namespace Zensaren.Analysis.Solver;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Analysis;

public sealed partial class StructuralProblem
{
    /// <summary>The weights that reproduce any point of a convex cell's plan from its corners, for a plate's load there.
    /// Tri gives signed triangle areas.</summary>
    public static double[] CornerWeights(IReadOnlyList<Vec2> c, Vec2 p)
    {
        // Signed area of the triangle at, ax, b: positive when the three points run
        // counter-clockwise.
        static double Tri(Vec2 at, Vec2 ax, Vec2 b) => Vec2.Cross(ax - at, b - at) / 2;
        var n = c.Count;
        switch (n)
        {
            case 3:
                {
                    // den is twice the cell's signed area, and each weight is the sub-triangle
                    // facing that corner over it; e.g. corners (0,0),(1,0),(0,1) and p=(0.25,0.25)
                    // give 0.5, 0.25, 0.25.
                    var den = Vec2.Cross(c[1] - c[0], c[2] - c[0]);
                    return [Vec2.Cross(c[1] - p, c[2] - p) / den, Vec2.Cross(c[2] - p, c[0] - p) / den, Vec2.Cross(c[0] - p, c[1] - p) / den];
                }
            case 4:
                {
                    // Newton iteration that inverts the bilinear map of the quad, starting from
                    // its centre (0.5, 0.5), for at most 50 steps.
                    var u = 0.5;
                    var w = 0.5;
                    for (var it = 0; it < 50; it++)
                    {
                        var r = c[0] * ((1 - u) * (1 - w)) + c[1] * (u * (1 - w)) + c[2] * (u * w) + c[3] * ((1 - u) * w) - p;
                        if (r.Length < 1e-13) break;
                        // du and dv are the Jacobian columns, and the two updates solve it by
                        // Cramer's rule; on the unit square with p=(0.25,0.75) one step gives
                        // u=0.25, w=0.75, so the weights are 0.1875, 0.0625, 0.1875, 0.5625.
                        var du = (c[1] - c[0]) * (1 - w) + (c[2] - c[3]) * w;
                        var dv = (c[3] - c[0]) * (1 - u) + (c[2] - c[1]) * u;
                        var det = Vec2.Cross(du, dv);
                        // A near-singular Jacobian stops the iteration and keeps the current
                        // guess.
                        if (System.Math.Abs(det) < 1e-18) break;
                        u -= Vec2.Cross(r, dv) / det;
                        w -= Vec2.Cross(du, r) / det;
                    }
                    return [(1 - u) * (1 - w), u * (1 - w), u * w, (1 - u) * w];
                }
            default:
                {
                    // Rational weights: each corner gets its corner triangle's area over the
                    // product of the two triangles p forms with the corner's sides, then all
                    // weights are scaled to sum to 1.
                    var t = new double[n];
                    for (var i = 0; i < n; i++)
                    {
                        var a = c[(i + n - 1) % n];
                        var b = c[i];
                        var d = c[(i + 1) % n];
                        var s1 = Tri(p, a, b);
                        var s2 = Tri(p, b, d);
                        // On a side, one of those products vanishes, so p is interpolated linearly
                        // along that side instead, with the parameter clamped to the side.
                        if (System.Math.Abs(s1) < 1e-14 || System.Math.Abs(s2) < 1e-14)
                        {
                            var (u0, u1) = System.Math.Abs(s1) < 1e-14 ? (a, b) : (b, d);
                            var t0 = System.Math.Clamp(Vec2.Dot(p - u0, u1 - u0) / Vec2.Dot(u1 - u0, u1 - u0), 0, 1);
                            var w = new double[n];
                            // IndexOf returns the first equal corner, so repeated coordinates put
                            // the weight on their first occurrence.
                            w[System.Array.IndexOf(c.ToArray(), u0)] += 1 - t0;
                            w[System.Array.IndexOf(c.ToArray(), u1)] += t0;
                            return w;
                        }
                        t[i] = Tri(a, b, d) / (s1 * s2);
                    }
                    var k = t.Sum();
                    return [.. t.Select(x => x / k)];
                }
        }
    }

    private double PointOnPiece(MappedCase mc, Piece pc, Vec2 at, Vec3 f, string source)
    {
        if (pc.Faces is { } faces) return PointOnMesh(mc, faces, at, f);
        var w = CornerWeights(pc.Plan, at);
        var reach = 0.0;
        for (var i = 0; i < pc.Corners.Count; i++)
        {
            if (System.Math.Abs(w[i]) < 1e-15) continue;
            var fm = f * w[i];
            // When a corner node takes its share, the signed magnitude is added to the reach.
            if (OnNode(mc, pc.Corners[i], fm))
            {
                reach += fm.Length * System.Math.Sign(w[i]);
                continue;
            }
            var side = pc.Sides[i];
            // Corner i starts side i and ends side i-1, so its share goes to the start of side i
            // (position 0) if that side is supported, else to the end of the previous side
            // (position carrier.Length).
            var carrier = side.Supported ? side : (pc.Sides[(i + pc.Corners.Count - 1) % pc.Corners.Count] is { Supported: true } prev ? prev : null);
            // For a zero force both the magnitude and the direction become zero, which avoids
            // dividing by the zero length.
            var area = f.Length > 0 ? w[i] : 0.0;
            var dir = f.Length > 0 ? f * (1 / f.Length) : f;
            if (carrier is not null)
            {
                reach += System.Math.Sign(w[i]) * Lump(mc, carrier, ReferenceEquals(carrier, side) ? 0 : carrier.Length, area * f.Length, dir);
                continue;
            }
            // With neither a node nor a supported side, the share is spread evenly over the whole
            // plan as force per unit area.
            reach += System.Math.Sign(w[i]) * AreaOnPiece(mc, pc, [pc.Plan], fm * (1 / pc.Area), source);
        }
        // The sum is signed, so negative weights reduce it.
        return reach;
    }

    private static string RoleOf(AnalyticalFrame f)
    {
        var r = f.Role ?? "";
        // "truss:rafter" gives "rafter" and "truss:a:b" gives "b"; other roles come back
        // unchanged, and null becomes "".
        return r.StartsWith("truss:") ? r[(r.LastIndexOf(':') + 1)..] : (f.Role ?? "");
    }

    /// <summary>
    /// A framing member in plan: its element index, plan start A, unit plan direction Dir, plan
    /// length, and true 3D length.
    /// </summary>
    private sealed class Carrier(
        int element, Vec2 a, Vec2 dir,
        double planLength, double length)
    {
        public int Element { get; } = element;
        public Vec2 A { get; } = a;
        public Vec2 Dir { get; } = dir;
        public double PlanLength { get; } = planLength;
        public double Length { get; } = length;
    }

    private sealed class RoofPlane
    {
        public required List<Vec2> Plan { get; init; }
        public required List<List<Vec2>> Convex { get; init; }
        public required Vec3 Normal { get; init; }
        public required List<Carrier> Carriers { get; init; }
    }

    private sealed class Roof
    {
        public required string Id { get; init; }
        public required List<RoofPlane> Planes { get; init; }
        /// <summary>
        /// Height range spanned by the carriers' end nodes and the roof's plane vertices;
        /// OnFramedRoofs matches roofs to a load height through it.
        /// </summary>
        public required double ZMin { get; init; }
        public required double ZMax { get; init; }
    }

    private List<Roof> FramedRoofs()
    {
        List<Roof> roofs = [];
        foreach (var ar in Model.Roofs)
        {
            // The frame selection does not depend on the roof, so every roof starts from the same
            // candidates.
            var idx = Enumerable.Range(0, Frames.Count).Where(i => Frames[i].Source.Role is "truss:rafter" or "truss:roofpurlin" or "truss:secondaryrafter").ToList();
            if (idx.Count == 0) continue;
            List<(int Elem, Vec3 Base, Vec3 End)> Carriers(string[] kinds)
            {
                List<(int, Vec3, Vec3)> list = [];
                foreach (var i in idx)
                {
                    var f = Frames[i];
                    if (!kinds.Contains(RoofRif.KindOfJst(RoleOf(f.Source))) || (f.J.At - f.I.At).SquaredLength < 1e-9) continue;
                    list.Add(FrameEnds(i));
                }
                return list;
            }
            // Sloping kinds are used when any exist; longitudinal kinds are used only when none
            // do.
            var carriers = Carriers(Sloping);
            if (carriers.Count == 0) carriers = Carriers(Longitudinal);
            List<RoofPlane> got = [];
            foreach (var pts in ar.Planes.Where(x => x.Count >= 3))
            {
                var normal = pts.ToList().NewellNormal().Normalized();
                // The normal is flipped upward; planes whose vertical component is below FaceReach
                // are too steep and are skipped.
                if (normal.Z < 0) normal = -normal;
                if (normal.Z < FaceReach) continue;
                var plan = pts.Select(x => x.Xy).ToList().EnsureCcw().ToList();
                // After EnsureCcw, an area of 1e-9 or less means a degenerate plan.
                if (Polygon2.SignedArea(plan) < 1e-9) continue;
                // Both ends must lie within 1e-6 of the plan, and a zero plan length (a vertical
                // member) is excluded, which keeps the division by pl below finite.
                var cs = carriers.Where(c2 => (c2.End - c2.Base).Xy.Length > 1e-9 && c2.Base.Xy.Distance(plan) < 1e-6 && c2.End.Xy.Distance(plan) < 1e-6)
                    .Select(c2 =>
                    {
                        var pl = (c2.End.Xy - c2.Base.Xy).Length;
                        return new Carrier(c2.Elem, c2.Base.Xy, (c2.End.Xy - c2.Base.Xy) * (1 / pl), pl, (c2.End - c2.Base).Length);
                    }).ToList();
                var convex = ShellPieces.ConvexPieces(plan, [])
                    .Select(x => x.EnsureCcw().ToList()).Where(x => x.Count >= 3).ToList();
                got.Add(new RoofPlane { Plan = plan, Convex = convex, Normal = normal, Carriers = cs });
            }
            if (got.Count == 0) continue;
            List<double> zs = [.. got.SelectMany(p => p.Carriers).SelectMany(c => new[] { Frames[c.Element].I.At.Z, Frames[c.Element].J.At.Z }), .. ar.Planes.SelectMany(x => x.Select(q => q.Z))];
            roofs.Add(new Roof { Id = ar.SourceId, Planes = got, ZMin = zs.Min(), ZMax = zs.Max() });
        }
        return roofs;
    }

    private double OnFramedRoofs(MappedCase mc, List<IReadOnlyList<Vec2>> rings, double z, Vec3 dir, double q, bool projected)
    {
        double took = 0;
        // Only roofs lying wholly between z - 3 and z + 0.001 take the load.
        foreach (var roof in _roofs.Where(r => r.ZMax <= z + 1e-3 && r.ZMin >= z - 3))
        foreach (var plane in roof.Planes.Where(x => x.Carriers.Count > 0))
        {
            // One within-plane direction: the one the most carriers follow.
            List<List<Carrier>> groups = [];
            foreach (var c in plane.Carriers)
            {
                // Parallel within 2 degrees in either sense, tested against each group's first
                // member.
                var g = groups.FirstOrDefault(x => Math.Abs(Vec2.Cross(x[0].Dir, c.Dir)) < Math.Sin(2.0 * Math.PI / 180));
                if (g is null) groups.Add([c]);
                else g.Add(c);
            }
            // On a tie, MaxBy keeps the first group, and d is that group's first member's
            // direction.
            var d = groups.MaxBy(x => x.Count)![0].Dir;
            var nrm = d.Perp;
            // A carrier in the plane's axes: s along d from its start (as Foot reads it), T across d;
            // none where it runs across d.
            Placed? Place(Carrier c)
            {
                var along = Vec2.Dot(c.Dir, d);
                if (Math.Abs(along) < 1e-9) return null;
                var end = c.PlanLength * along;
                // S runs from 0 to the carrier's end along d, swapped when it points against d;
                // e.g. plan length 4 with along = -1 gives S0 = -4 and S1 = 0. K is the change in
                // T per unit of s.
                return new Placed(c, Math.Min(0, end), Math.Max(0, end), 0, Vec2.Dot(c.A, nrm), Vec2.Dot(c.Dir, nrm) / along);
            }
            List<Placed> placed = [.. plane.Carriers.Select(Place).OfType<Placed>()];
            List<double> cuts = [.. placed.SelectMany(x => new[] { x.S0, x.S1 })];
            for (var p = 0; p < placed.Count; p++)
                for (var o = p + 1; o < placed.Count; o++)
                {
                    var a = placed[p];
                    var bch = placed[o];
                    if (Math.Abs(a.K - bch.K) < 1e-12) continue;
                    // Solves TA - K*SA + K*s equal for both carriers; the crossing becomes a cut
                    // only if it lies strictly inside both ranges.
                    var iSec = (bch.TA - bch.K * bch.SA - (a.TA - a.K * a.SA)) / (a.K - bch.K);
                    if (iSec > Math.Max(a.S0, bch.S0) + 1e-9 && iSec < Math.Min(a.S1, bch.S1) - 1e-9) cuts.Add(iSec);
                }
            cuts = [.. cuts.Distinct().OrderBy(x => x)];
            List<(double S0, double S1, List<Placed> Ms)> spans = [];
            for (var p = 0; p + 1 < cuts.Count; p++)
            {
                var a0 = cuts[p];
                var a1 = cuts[p + 1];
                if (a1 - a0 < 1e-9) continue;
                var mid = (a0 + a1) / 2;
                // A carrier belongs to a span when it covers the span's midpoint.
                spans.Add((a0, a1, [.. placed.Where(x => x.S0 <= mid + 1e-12 && x.S1 >= mid - 1e-12)]));
            }
            if (spans.Count == 0) continue;
            if (spans.All(x => x.Ms.Count == 0)) continue;
            for (var p = 0; p < spans.Count; p++)
                if (spans[p].Ms.Count == 0)
                {
                    // An empty span borrows the members of the nearest non-empty span by index,
                    // the lower index on a tie.
                    var k = Enumerable.Range(0, spans.Count).Where(k => spans[k].Ms.Count > 0).MinBy(k => Math.Abs(k - p));
                    spans[p] = (spans[p].S0, spans[p].S1, spans[k].Ms);
                }
            // The outer spans are widened to ±1000 so that load beyond the outermost cuts is still
            // collected.
            spans[0] = (-1000, spans[0].S1, spans[0].Ms);
            spans[^1] = (spans[^1].S0, 1000, spans[^1].Ms);
            foreach (var (p0, p1, ms) in spans)
            {
                // The midpoint is clamped to the cut range so the widened outer spans are ordered
                // as at their real ends.
                var mid = Math.Clamp((p0 + p1) / 2, cuts[0], cuts[^1]);
                var active = ms.OrderBy(x => (x.SA + x.K * mid) * nrm.X + (x.TA + x.K * mid) * nrm.Y).ToList();
                for (var j = 0; j < active.Count; j++)
                {
                    var x = active[j];
                    // The last carrier pairs with itself, so its strip has no area and is skipped
                    // by the area check.
                    var next = j + 1 < active.Count ? active[j + 1] : x;
                    Vec2 Foot(double a, Placed at)
                    {
                        var c = at.C;
                        var pt = c.A + d * a;
                        var v = Vec2.Dot(pt - c.A, c.Dir);
                        // Projects the point onto the carrier and clamps it only at the carrier's
                        // start.
                        return v < 1e-9 ? c.A : c.A + c.Dir * v;
                    }
                    List<Vec2> strip = [Foot(p0, x), Foot(p1, x), Foot(p1, next), Foot(p0, next)];
                    // The strip's part of the plane takes only what lies in the load's rings.
                    List<IReadOnlyList<Vec2>> clipped = [..plane.Convex.Select(x => Tributary.ClipTo(strip.EnsureCcw().ToList(), x)).Where(x => x.Count >= 3)
                        .SelectMany(cell => rings.Select(r => Tributary.ClipTo(r, cell))).Where(x => x.Count >= 3)];
                    var clippedArea = Tributary.Area(clipped);
                    if (Math.Abs(clippedArea) < 1e-12) continue;
                    var c2 = x.C;
                    // Converts plan width to load per member length, plus the slope factor for
                    // loads given per sloped area; e.g. plan length 4, length 5 and Normal.Z 0.8,
                    // not projected, give 0.8 × 1.25 = 1.0.
                    var sc = c2.PlanLength / c2.Length * (projected ? 1 : 1 / plane.Normal.Z);
                    var size = mc.Loads.Span.Count;
                    // Each profile piece is split at the carrier's plan ends: the part before 0
                    // becomes a point force at the start, the part past PlanLength a point force
                    // at the member's end, and the rest a distributed load rescaled to member
                    // length.
                    foreach (var t in Tributary.Profile(clipped, c2.A, c2.Dir))
                    {
                        if (t.Clip(double.NegativeInfinity, 0) is { } hit)
                            mc.Loads.Span.Add((c2.Element, SpanLoad.Force(0, dir * (q * hit.Integral * sc * c2.Length / c2.PlanLength))));
                        if (t.Clip(c2.PlanLength, double.PositiveInfinity) is { } rec)
                            mc.Loads.Span.Add((c2.Element, SpanLoad.Force(c2.Length, dir * (q * rec.Integral * sc * c2.Length / c2.PlanLength))));
                        if (t.Clip(0, c2.PlanLength) is { } inner)
                        {
                            var (s0, s1) = (inner.S0 / c2.PlanLength * c2.Length, inner.S1 / c2.PlanLength * c2.Length);
                            mc.Loads.Span.Add((c2.Element, new SpanLoad(s0, s1, dir * (q * inner.W0 * sc), dir * (q * inner.W1 * sc), false)));
                        }
                    }
                    // took is signed, while RoofsExpected uses the absolute area; RoofsPlaced sums
                    // the added loads along dir so the two can be compared.
                    took += q * clippedArea;
                    mc.RoofsExpected += q * Math.Abs(clippedArea) * (projected ? 1 : 1 / plane.Normal.Z);
                    for (var k = size; k < mc.Loads.Span.Count; k++)
                        mc.RoofsPlaced += Vec3.Dot(mc.Loads.Span[k].Item2.Total, dir);
                }
            }
            // Counts each plane that had carriers and was processed.
            mc.OnRoofs++;
        }
        return took;
    }

    /// <summary>
    /// Stays null until Sheet finds sheeted members.
    /// </summary>
    public SheetingSummary? SheetingHold { get; private set; }

    /// <summary>Braces the sheeted members across the sheeting's plane at the nodes of the members they rest on; the
    /// sheeting ties no member to another.</summary>
    private void Sheet(IModelView m)
    {
        // Elements are grouped by source id, and a group is kept when its model object has
        // sheeting settings; the element's name is used for the group, falling back to the id.
        var member = Problem.Elements.Select((e, i) => (e, i)).Where(x => x.e.SourceId is not null)
            .GroupBy(x => x.e.SourceId!).Where(g => SheetingSettings.Of(m.Get(g.Key)))
            .Select(g => (Source: g.First().e.Name ?? g.Key, Members: g.Select(x => x.i).ToList())).ToList();
        if (member.Count == 0) return;
        var h = SheetingHold = Sheeting.Restrain(Problem, member);
        Notes.Add($"{h.Members} member{(h.Members == 1 ? "" : "s")} braced by {(h.Members == 1 ? "its" : "their")} sheeting: held straight across in the sheeting's plane (along {(h.Members == 1 ? "its" : "their")} section's width) between the members {(h.Members == 1 ? "it rests" : "they rest")} on, at {h.Nodes} node{(h.Nodes == 1 ? "" : "s")}; the sheeting ties no member to another (no stressed skin). The members' own buckling checks keep their lengths.");
        // At most six skipped names are listed, followed by an ellipsis when there are more.
        if (h.Skipped.Count > 0) Notes.Add("Sheeting left without effect on " + string.Join(", ", h.Skipped.Take(6)) + (h.Skipped.Count > 6 ? "…" : "") + ".");
    }

    public ShellSummary? ShellInfo { get; private set; }
}
