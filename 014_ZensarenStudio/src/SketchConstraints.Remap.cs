using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

public static partial class SketchConstraints
{
    // ---------------- remap (what a typed value does to the rest) ----------------

    /// Called when shapes in a view have changed: fold edits made
    /// outside this file (an LLM, a drag) into the stored constraints,
    /// then write them and let the rest follow.
    internal static void Remap(ICommandContext ctx, Snapshot before, Mode mode, Carry? carry = null, bool lenient = false)
    {
        var solved = Report(ctx).Solved;
        foreach (var (view, was) in before.Shapes)
        {
            var now = new Dictionary<string, (Shape, string)>();
            var order = new List<string>();
            foreach (var c in Drafts.On(ctx.Model, view))
            {
                // Hatch shapes are left out, so they never count as added, changed or removed.
                if (c.Attrs["hatch"] is not null) continue;
                if (Drafts.ShapeOf(c) is { } s) { now[c.Id] = (s, c.Name); order.Add(c.Id); }
            }
            var removed = was.Keys.Where(id => !now.ContainsKey(id)).ToHashSet();
            // A shape whose new key equals the one the solver just produced is not counted as
            // changed, so the solver's own moves are never remapped as if they were user edits.
            var changed = was.Keys.Where(id =>
                now.TryGetValue(id, out var n) && Key(n.Item1) != Key(was[id].Item1)
                && !(solved.TryGetValue(id, out var s) && s == Key(n.Item1))).ToHashSet();
            var added = order.Where(id => !was.ContainsKey(id)).ToList();
            var beforeList = before.Constraints.GetValueOrDefault(view) ?? [];
            // Duplicated or pasted shapes are not edits: join copies of
            // the constraints the originals held to the new shapes
            // instead of remapping them onto an original they never
            // changed.
            if (carry is { Copy: true })
                CopyWithin(ctx, view, beforeList, Pairs(carry, was, now, added), carry);
            // Copies are joined before this check, so a pure paste still gets its constraints even
            // though nothing existing changed.
            if (removed.Count == 0 && changed.Count == 0) continue;

            var candidates = order.Where(id => changed.Contains(id) || added.Contains(id)).ToList();
            var kept = new List<JsonObject>();
            var carrier = CarrierOf(ctx.Model, view);
            foreach (var c in ListOf(carrier))
            {
                var refs = Refs(c);
                // A constraint touching no removed or changed shape is kept exactly as stored.
                if (!refs.Any(r => removed.Contains(r.Shape) || changed.Contains(r.Shape))) { kept.Add(c); continue; }

                var (r, why) = mode switch
                {
                    Mode.Reshape => Reshaped(c, was, now, removed, changed, candidates),
                    Mode.Transform when carry is not null =>
                        Carried(c, carry, changed, r => (r.Id, Swap(was, r, carry.T))),
                    _ => Geometric(c, was, now, removed, changed, candidates),
                };
                // Placement is carried only when every reference moved with the transform, so the
                // constraint moves rigidly with its shapes.
                if (r is not null && mode == Mode.Transform && carry is not null &&
                    refs.All(r => changed.Contains(r.Shape)))
                    CarryPlace(c, r, id => was.TryGetValue(id, out var v) ? v.Item1 : null,
                        id => now.TryGetValue(id, out var v) ? v.Item1 : null, carry.T, carry.Scale);
                if (r is not null) kept.Add(r);
                else Report(ctx).Dropped.Add(Dropped(c, why ?? "it no longer holds"));
            }
            if (mode == Mode.Reshape) KeepCorners(ctx, view, was, now, candidates, beforeList, kept);
            Write(ctx, view, kept);
            // If every kept reference lies on a moved shape, the transform carried everything
            // together, and this is passed on so the follow-up step can treat it differently.
            var redirected = mode == Mode.Transform && kept.SelectMany(c => Refs(c)).All(r => changed.Contains(r.Shape));
            AfterChange(ctx, view, changed.ToDictionary(id => id, id => was[id].Item1), lenient, !redirected);
        }
    }

    // ---------------- the three modes ----------------

    // Geometry changed: every surviving reference is whatever it still
    // holds. A point whose shape no longer has it is looked for on the
    // edited and added shapes; a line whose shape was replaced becomes
    // an edge lying on the same run; a circle or arc is found again by
    // its centre and radius.
    static (JsonObject? c, string? why) Geometric(JsonObject c, Dictionary<string, (Shape, string)> was,
        Dictionary<string, (Shape, string)> now, HashSet<string> removed, HashSet<string> changed, List<string> candidates)
    {
        var kind = (string)c["kind"]!;
        var target = new List<(string sid, string sub)>();
        var neg = new List<bool>();
        var turn = false;
        foreach (var (sid, k) in Refs(c))
        {
            if (!removed.Contains(sid) && !changed.Contains(sid)) { target.Add((sid, k)); neg.Add(false); continue; }
            var oldShape = was[sid].Item1;
            // The reference's own shape, if it still exists, is searched first, then the edited
            // and added shapes in view order.
            var order = (now.ContainsKey(sid) ? new[] { sid } : Array.Empty<string>()).Concat(candidates.Where(x => x != sid)).ToList();
            // The "deleted" reason is given only when the shape is gone and nothing new appeared
            // that it could have moved to.
            var deleted = removed.Contains(sid) && candidates.Count == 0;
            if (PointOf(oldShape, k) is { } p)
            {
                // A point survives only if some candidate shape has a point within 1e-6 of where
                // it was. The first match in search order wins.
                var hit = order.SelectMany(id => PointParts(now[id].Item1).Select(pp => (id, pp)))
                    .FirstOrDefault(x => PointOf(now[x.id].Item1, x.pp) is { } q && (q - p).Length <= 1e-6);
                if (hit.id is null)
                    return (null, deleted ? "its shape was deleted" : "the point it held is gone");
                target.Add((hit.id, hit.pp)); neg.Add(false);
            }
            else if (SegmentOf(oldShape, k) is { } seg)
            {
                // A line becomes an edge of another shape: same run, same
                // direction unless the edit turned it round.
                if (FindEdge(seg.Item1, seg.Item2, order, now) is not (var esid, var esub, var flipped, var longer))
                    return (null, deleted ? "its shape was deleted" : "its edge is gone");
                target.Add((esid, esub)); neg.Add(flipped);
                turn |= longer;
            }
            else if (k == "whole" && (oldShape is Circle or Arc))
            {
                // A circle drawn over an arc (or the other way round)
                // keeps its centre and radius, so any constraint on
                // those still holds.
                var (cc, rr) = oldShape is Circle ci ? (ci.C, ci.R) : (((Arc)oldShape).C, ((Arc)oldShape).R);
                var hit = order.FirstOrDefault(x => now[x].Item1 is Circle h && (h.C - cc).Length <= 1e-6 && Math.Abs(h.R - rr) <= 1e-6
                    || now[x].Item1 is Arc ar && (ar.C - cc).Length <= 1e-6 && Math.Abs(ar.R - rr) <= 1e-6);
                if (hit is null)
                    return (null, deleted ? "its shape was deleted" : "its circle or arc is gone");
                target.Add((hit, "whole")); neg.Add(false);
            }
            else
            {
                // An unrecognised reference can stay only while its shape still exists as a
                // polyline; it is kept under the same sub-name.
                if (!now.TryGetValue(sid, out var held) || held.Item1 is not Polyline)
                    return (null, deleted || !now.ContainsKey(sid) ? "its shape was deleted" : "its polyline is gone");
                target.Add((sid, k)); neg.Add(false);
            }
        }
        // References that remapped onto the same target leave nothing to
        // constrain: the constraint is dropped.
        if (target.Distinct().Count() < target.Count)
            return (null, kind == "coincident" ? "the edit made its points one" : "its references became one");
        // An edge that changed length breaks Equal and Midpoint, and a
        // distance taken along that single edge.
        var single = target.Count == 1;
        if (turn && (kind is "equal" or "midpoint" ||
            (kind is "distance" or "distanceX" or "distanceY" && single)))
            return (null, "its edge changed length");
        var nc = (JsonObject)c.DeepClone();
        nc["refs"] = RefsJson(target);
        if (neg.Any(x => x))
        {
            // An edge taken backwards swaps which end is "from": a signed
            // distance along it negates its value, and an angle against
            // an odd number of flipped runs turns by half a turn.
            if ((kind is "distanceX" or "distanceY") && single) Negate(nc);
            // Each flipped edge reverses its direction once, so only an odd count of flips turns
            // the angle; two flips cancel out.
            if (kind == "angle" && neg.Count(x => x) % 2 == 1) Turn(nc, 180);
        }
        return (nc, null);
    }

    // Reshape mode: a constraint stands as it is while each of its
    // shapes keeps its kind and point count; otherwise it is remapped
    // as geometry.
    static (JsonObject? c, string? why) Reshaped(JsonObject c, Dictionary<string, (Shape, string)> was,
        Dictionary<string, (Shape, string)> now, HashSet<string> removed, HashSet<string> changed,
        List<string> candidates)
    {
        // All references must survive with the same shape type and point count; one failing
        // reference sends the whole constraint through geometric remapping.
        if (!Refs(c).All(r => !removed.Contains(r.Shape) &&
            (!changed.Contains(r.Shape) || was[r.Shape].Item1.GetType() == now[r.Shape].Item1.GetType() && PointCount(was[r.Shape].Item1) == PointCount(now[r.Shape].Item1))))
            return Geometric(c, was, now, removed, changed, candidates);
        return (c, null);
    }

    // In reshape mode, a constrained polyline that came back as separate
    // lines keeps its corners: every vertex where one new line ends and
    // the next starts gets a coincident constraint.
    static void KeepCorners(ICommandContext ctx, string view, Dictionary<string, (Shape, string)> was,
        Dictionary<string, (Shape, string)> now, List<string> candidates, List<JsonObject> before, List<JsonObject> kept)
    {
        foreach (var (id, (old, _)) in was)
        {
            if (old is not Polyline poly) continue;
            // A polyline that is still a polyline keeps its own vertices, so no corner joins are
            // needed.
            if (now.TryGetValue(id, out var shape) && shape.Item1 is Polyline) continue;
            // Only outlines that some constraint referred to get joins, so unconstrained splits
            // stay free.
            if (!before.Any(c => Refs(c).Any(r => r.Shape == id))) continue;

            var lines = candidates.Where(sid => now[sid].Item1 is Line).ToList();
            string? Seg(Vec2 a, Vec2 b) => lines.FirstOrDefault(sid =>
                PointOf(now[sid].Item1, "start") is { } s && (s - a).Length <= 1e-6
                && PointOf(now[sid].Item1, "end") is { } e && (e - b).Length <= 1e-6);

            int n = poly.Pts.Count;
            // A closed outline has a corner at every vertex, wrapping via modulo. An open one
            // skips its two ends, so with n = 4 only i = 1 and 2 are visited.
            for (var i = poly.Closed ? 0 : 1; i < (poly.Closed ? n : n - 1); i++)
            {
                var beforeSeg = poly.Pts[(i - 1 + n) % n];
                var vertex = poly.Pts[i];
                var afterSeg = poly.Pts[(i + 1) % n];
                // A corner is added only when two distinct new lines meet there end to start. A
                // single line covering both sides, or a missing side, adds nothing.
                if (Seg(beforeSeg, vertex) is not { } left || Seg(vertex, afterSeg) is not { } right || left == right) continue;

                var newId = ctx.NewId();
                kept.Add(new JsonObject
                {
                    ["id"] = newId,
                    ["kind"] = "coincident",
                    ["refs"] = RefsJson(new (string, string)[] { (left, "end"), (right, "start") }),
                    ["driving"] = true,
                });
                Report(ctx).Added.Add(newId);
            }
        }
    }

    // The edge among the given shapes that lies on the run from a to b:
    // an exact match either way round first, else the one overlapping
    // the run most, preferring the first shape in order.
    static (string sid, string sub, bool flipped, bool longer)? FindEdge(
        Vec2 a, Vec2 b, List<string> order, Dictionary<string, (Shape, string)> now)
    {
        foreach (var (sid, sub, ref_a, ref_b) in order.SelectMany(id => EdgeSegments(now[id].Item1).Select((pp, i) => (id, pp.sub, pp.a, pp.b))))
            if ((ref_a - a).Length <= 1e-6 && (ref_b - b).Length <= 1e-6) return (sid, sub, false, false);
            else if ((ref_a - b).Length <= 1e-6 && (ref_b - a).Length <= 1e-6) return (sid, sub, true, false);

        // The run is normalised so that the dot products below give distances along it from a.
        var u = b - a; double lu = u.Length;
        if (lu < 1e-6) return null;               // a degenerate run has no direction
        u *= 1.0 / lu;
        (string sid, string sub, bool flipped, bool longer)? hit = null;
        double best = 0;
        foreach (var (sid, sub, ref_a, ref_b) in order.SelectMany(id => EdgeSegments(now[id].Item1).Select((pp, i) => (id, pp.sub, pp.a, pp.b))))
        {
            // Both ends of the edge must lie within 1e-6 of the run's line (u is unit length, so
            // the cross product is the perpendicular distance), or it is not on the same run.
            if (Math.Abs(Vec2.Cross(ref_a - a, u)) > 1e-6 || Math.Abs(Vec2.Cross(ref_b - a, u)) > 1e-6) continue;
            var x = Vec2.Dot(ref_a - a, u); var y = Vec2.Dot(ref_b - a, u);
            // This is the overlap of the edge's span [min(x,y), max(x,y)] with the run's span [0,
            // lu]. For example, with lu = 10, x = 4 and y = 14, the overlap is min(14,10) −
            // max(4,0) = 6.
            var overlap = Math.Min(Math.Max(x, y), lu) - Math.Max(Math.Min(x, y), 0);
            if (overlap <= 1e-6) continue;
            // The 1e9 bonus is larger than any real overlap, so an edge on the reference's own
            // shape beats every other shape whenever it overlaps the run at all.
            overlap += sid == order[0] ? 1e9 : 0;   // the reference's own shape comes first
            if (hit is null || overlap > best)
            {
                // An edge is flipped when it runs against a→b (y < x). It is longer (really any
                // length change) when its length differs from the run's by more than 1e-6, which
                // later drops equal, midpoint and single-edge distances.
                hit = (sid, sub, y < x, Math.Abs((ref_b - ref_a).Length - lu) > 1e-6);
                best = overlap;
            }
        }
        return hit;
    }

    // A mirror turns an arc round, so its start and end swap.
    static string Swap(Dictionary<string, (Shape, string)> was, (string sid, string sub) r, Placement2D t)
        => t.Mirrored && was.TryGetValue(r.sid, out var held) && held.Item1 is Arc
            ? r.sub switch { "start" => "end", "end" => "start", _ => r.sub }
            : r.sub;
}
