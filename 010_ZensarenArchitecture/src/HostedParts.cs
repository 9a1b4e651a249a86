using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Moves what a wall or slab carries onto the parts it was cut into: sunshades and
/// balconies are recut to the part whose stretch holds them and shifted back by that
/// part's start; finish zones and splits are rehosted on the parts they fall on.
/// </summary>
public sealed class HostedParts : ISplitFollower
{
    // How far inside a part a point moved onto it is placed.
    private const double Inside = 0.05;

    public void Parts(ICommandContext ctx, Entity was, IReadOnlyList<PathPiece> pieces)
    {
        if (was.Class == "IfcSlab")
        {
            SlabFinishes(ctx, was, pieces);
            return;
        }
        if (was.Class != "IfcWall")
            return;
        Sunshade(ctx, was, pieces);
        Balcony(ctx, was, pieces);
        // Sunshades and balconies have already been moved at this point, even on an arc wall.
        if (PathCurve.Of(was).IsArc)
            // Finishes on an arc wall are left as they are.
            return;
        WallFinishes(ctx, was, pieces);
    }

    /// <summary>A sunshade on a wall is recut to the part whose stretch now holds it
    /// and shifted back by that part's start along the centre line.</summary>
    private static void Sunshade(ICommandContext ctx, Entity was, IReadOnlyList<PathPiece> pieces)
    {
        foreach (var d in ((IEdit)ctx).Model.OfClass("IfcShadingDevice")
            .Where(x => x.Str("wall") == was.Id).ToList())
        {
            var from = d.Num("from", 0);
            var to = d.Num("to", 0);
            var lo = Math.Min(from, to);
            var hi = Math.Max(from, to);
            // A sunshade must fit inside one part, allowing 1e-6 of slack at each end; it is never
            // split across parts. The error tells apart one that overlaps some part, so it
            // straddles a cut, from one that overlaps none, so it lies on a removed stretch.
            var part = pieces.Where(p => lo >= p.S0 - 1e-6 && hi <= p.S1 + 1e-6)
                .Select(p => (PathPiece?)p).FirstOrDefault()
                ?? throw new CommandException(
                    pieces.Any(p => lo < p.S1 - 1e-6 && hi > p.S0 + 1e-6)
                        ? $"„{d.Name}” runs across the cut in „{was.Name}”: split it elsewhere, or shorten the sunshade first."
                        : $"„{d.Name}” on „{was.Name}” would fall where the wall is cut away: move it first, or keep the other part.");
            // The part that keeps the original id and still starts at zero needs no change, so the
            // sunshade is left untouched.
            if (part.Id == was.Id && Math.Abs(part.S0) < 1e-12)
                continue;
            var at = d.CloneAttrs();
            at["wall"] = part.Id;
            // Both ends shift by the same start, so from and to keep their original order even
            // when from is greater than to.
            at["from"] = Math.Round(from - part.S0, 9);
            at["to"] = Math.Round(to - part.S0, 9);
            ((IEdit)ctx).Replace(d.With(attrs: at));
        }
    }

    /// <summary>A balcony sits on the part whose stretch holds its <c>along</c> and is
    /// shifted back by that part's start. One before the start goes to the first part,
    /// one past the end to the last; one that no part holds loses its host.</summary>
    private static void Balcony(ICommandContext ctx, Entity was, IReadOnlyList<PathPiece> pieces)
    {
        var length = PathCurve.Of(was).Length;
        foreach (var e in ((IEdit)ctx).Model.OfClass("ZensarenBalcony")
            .Where(x => x.Str("wallId") == was.Id).ToList())
        {
            var along = e.Num("along", 0);
            // A balcony at or before zero goes to the part starting at zero and one at or past the
            // length goes to the part reaching the end. Otherwise the first part whose stretch
            // holds along is used, so a balcony exactly on a cut goes to the earlier listed part.
            var part = (along <= 0
                    ? pieces.Where(p => p.S0 <= 1e-6).Select(p => (PathPiece?)p).FirstOrDefault()
                    : along >= length
                        ? pieces.Where(p => p.S1 >= length - 1e-6).Select(p => (PathPiece?)p).FirstOrDefault()
                        : pieces.Where(p => along >= p.S0 - 1e-6 && along <= p.S1 + 1e-6)
                            .Select(p => (PathPiece?)p).FirstOrDefault());
            var at = e.CloneAttrs();
            if (!part.HasValue)
            {
                // With no part holding it, the balcony keeps its other attributes but loses its
                // wall and position.
                at.Remove("wallId"); at.Remove("along");
            }
            else
            {
                // Same rule as for sunshades: the unchanged first part keeps its balconies as they
                // are.
                if (part.Value.Id == was.Id && Math.Abs(part.Value.S0) < 1e-12)
                    continue;
                at["wallId"] = part.Value.Id;
                // Example: along = 8.25 on a part starting at 6 becomes 2.25.
                at["along"] = Math.Round(along - part.Value.S0, 6);
            }
            ((IEdit)ctx).Replace(e.With(attrs: at));
        }
    }

    /// <summary>The finish zones and splits whose host is <paramref name="id"/>.</summary>
    private static IEnumerable<Entity> OnHost(IModelView m, string id)
        => m.Entities
            .Where(x => x.Class is "ZensarenFinishZone" or "ZensarenFinishSplit" && x.Str("hostId") == id)
            .ToList();

    /// <summary>
    /// Reads a point stored as a JSON array of at least two numbers; a shorter array, a non-array
    /// or a non-number entry gives null.
    /// </summary>
    private static Vec2? Uv(System.Text.Json.Nodes.JsonNode? n)
        => n is System.Text.Json.Nodes.JsonArray { Count: >= 2 } a
           && Zensaren.Model.Json.Number(a[0]) is { } x && Zensaren.Model.Json.Number(a[1]) is { } y
            ? new Vec2(x, y) : (Vec2?)null;

    /// <summary>
    /// Rounds to six places so recalculated points do not carry floating-point noise into the
    /// model.
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray J(Vec2 p)
        => new(Math.Round(p.X, 6), Math.Round(p.Y, 6));

    /// <summary>Puts a copy of the outline on every part the shift is given for, with its
    /// <c>points</c> mapped; a zone also records its part in <c>covers</c>. The first
    /// copy replaces the original, which is removed when no part takes it.</summary>
    private static void Place(ICommandContext ctx, Entity z, string role, IReadOnlyList<string> parts, Func<string, string, Func<Vec2, Vec2>?> shift)
    {
        var first = true;
        foreach (var part in parts)
        {
            var f = shift(part, role);
            if (f is null)
                continue;
            var at = z.CloneAttrs();
            at["hostId"] = part;
            if (z.Class == "ZensarenFinishZone")
                at["covers"] = part;
            if (at["points"] is System.Text.Json.Nodes.JsonArray pts)
                at["points"] = new System.Text.Json.Nodes.JsonArray(pts.Select(n
                    => Uv(n) is { } q ? J(f(q)) : (System.Text.Json.Nodes.JsonNode?)n?.DeepClone()).ToArray());
            // The first accepted part reuses the original entity so its id and relations survive;
            // later parts get new entities.
            if (first)
            {
                ((IEdit)ctx).Replace(z.With(attrs: at));
                first = false;
            }
            else
                Copy(ctx, z, at);
        }
        // No part accepted the outline, so the original is removed rather than left on a host that
        // was cut.
        if (first)
            ((IEdit)ctx).Remove(z.Id);
    }

    private static void Copy(ICommandContext ctx, Entity like, System.Text.Json.Nodes.JsonObject attrs)
    {
        var copy = new Entity(((IEdit)ctx).NewId(), like.Class, like.Name, attrs, like.PredefinedType);
        ((IEdit)ctx).Add(copy);
        // The copy joins the same spatial containers as the original, so it stays in the same
        // storey or space.
        foreach (var r in ((IEdit)ctx).Model.RelationsOf(like.Id, "IfcRelContainedInSpatialStructure")
            .Where(x => x.Related.Contains(like.Id)).ToList())
            ((IEdit)ctx).Relate(r.Class, r.Relating, copy.Id);
    }

    /// <summary>Whether the segment from <paramref name="a"/> to <paramref name="b"/>
    /// crosses any of the split outlines.</summary>
    private static bool Blocked(IEnumerable<Entity> splits, Vec2 a, Vec2 b)
    {
        foreach (var s in splits)
            if (s.Attrs["points"] is System.Text.Json.Nodes.JsonArray pts)
            {
                var pl = pts.Select(Uv).OfType<Vec2>().ToList();
                // A closed outline is checked on its closing edge too; it needs at least three
                // points to have one.
                if (s.Bool("closed") && pl.Count >= 3)
                    pl.Add(pl[0]);
                for (var i = 0; i + 1 < pl.Count; i++)
                    if (Polyline2.Crosses(a, b, pl[i], pl[i + 1]))
                        return true;
            }
        return false;
    }

    private static Vec2 Closest(Vec2 a, Vec2 b, Vec2 p)
    {
        var d = b - a;
        var l2 = Vec2.Dot(d, d);
        // For a segment of near-zero length the start point stands in, which avoids dividing by
        // zero.
        return l2 < 1e-18 ? a : a + d * Math.Clamp(Vec2.Dot(p - a, d) / l2, 0, 1);
    }

    /// <summary>Finish outlines on a wall's left or right face follow the parts along
    /// the wall and are shifted back by each part's start; outlines of any other face
    /// stay on the original wall only.</summary>
    private static void WallFinishes(ICommandContext ctx, Entity was, IReadOnlyList<PathPiece> pieces)
    {
        if (!OnHost(((IEdit)ctx).Model, was.Id).Any())
            return;
        var byId = pieces.ToDictionary(p => p.Id);
        var ids = pieces.Select(p => p.Id).ToList();
        static double Sign(string role) => role == "Face.Left" ? -1 : 1;
        static bool IsSideFace(string role) => role is "Face.Left" or "Face.Right";

        Func<Vec2, Vec2>? Shift(string part, string role)
        {
            if (IsSideFace(role))
                return q => new Vec2(q.X - Sign(role) * byId[part].S0, q.Y);
            // Outlines on faces other than left and right are not shifted and only the part
            // keeping the original id takes them.
            if (part != was.Id)
                return null;
            return q => q;
        }

        string? PartAlong(Vec2 q, string role)
        {
            // A point on any other face belongs to the original wall.
            if (!IsSideFace(role))
                return was.Id;
            // A left-face outline runs against the centre line, so its X is negated to get the
            // distance along the wall; a point at X = -3 on the left face lies 3 along.
            var along = q.X * Sign(role);
            return pieces.Where(p => along >= p.S0 - 1e-6 && along <= p.S1 + 1e-6)
                .Select(p => p.Id).FirstOrDefault();
        }

        var groups = OnHost(((IEdit)ctx).Model, was.Id).Select(z => z.Str("face"))
            .OfType<string>().Distinct().ToList();
        foreach (var role in groups)
        {
            string? PartOf(Vec2 q) => PartAlong(q, role);

            // A point moved onto another part is clamped into that part's stretch,
            // kept this far inside its ends.
            Vec2? Into(string part, Vec2 q)
            {
                if (!IsSideFace(role))
                    return null;
                var p = byId[part];
                // The margin is capped at half the part's length, so on a part shorter than twice
                // Inside the clamp range never inverts; on a part from 2.0 to 2.06 both bounds
                // become 2.03.
                return new Vec2(Math.Clamp(q.X * Sign(role), p.S0 + Math.Min(Inside, (p.S1 - p.S0) / 2), p.S1 - Math.Min(Inside, (p.S1 - p.S0) / 2)) * Sign(role), q.Y);
            }

            // A split without a height goes to every part its points reach along the wall.
            IEnumerable<string> SplitParts(Entity s)
            {
                // On other faces a split stays only on the original wall.
                if (!IsSideFace(role))
                    return [was.Id];
                var pts = s.Attrs["points"] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray();
                var al = pts.Select(Uv).OfType<Vec2>().Select(q => q.X * Sign(role)).ToList();
                if (al.Count == 0)
                    return Array.Empty<string>();
                return pieces.Where(p => al.Max() > p.S0 - 1e-6 && al.Min() < p.S1 + 1e-6)
                    .Select(p => p.Id);
            }

            var all = OnHost(((IEdit)ctx).Model, was.Id).Where(z => z.Str("face") == role).ToList();
            if (all.Count != 0)
                RehostOn(ctx, was, all, ids, Shift, PartOf, Into, SplitParts);
        }
    }

    /// <summary>Splits go to the parts they reach (all parts when they carry a height);
    /// a zone without a seed goes wherever the shift allows; a seeded zone goes to the
    /// part its seed lies on and to every other part the seed can be moved onto without
    /// crossing a split.</summary>
    private static void RehostOn(ICommandContext ctx, Entity was, List<Entity> all, IReadOnlyList<string> parts,
        Func<string, string, Func<Vec2, Vec2>?> shift, Func<Vec2, string?> partOf, Func<string, Vec2, Vec2?> into,
        Func<Entity, IEnumerable<string>> splitParts)
    {
        var splits = all.Where(x => x.Class == "ZensarenFinishSplit").ToList();
        foreach (var z in all)
        {
            var f = z.Str("face");
            if (z.Class == "ZensarenFinishSplit")
                Place(ctx, z, f, z.Attrs["height"] == null ? splitParts(z).ToList() : parts, shift);
            else if (Uv(z.Attrs["seed"]) is not { } d)
                Place(ctx, z, f, parts, shift);
            else
            {
                var home = partOf(d);
                var landings = new List<(string part, Vec2 q)>();
                if (home is not null)
                    landings.Add((home, d));
                // A seed is copied onto another part only if the straight path from the seed to
                // its clamped spot crosses no split. This keeps a zone from spreading past a split
                // line.
                foreach (var part in parts.Where(p => p != home))
                    if (into(part, d) is { } n && !Blocked(splits, d, n))
                        landings.Add((part, n));
                var first = true;
                foreach (var (part, q) in landings)
                {
                    // Landings on parts the shift rejects are skipped, so the zone is removed only
                    // if no landing remains.
                    if (shift(part, f) is not { } to)
                        continue;
                    var at = z.CloneAttrs();
                    at["hostId"] = part;
                    at["covers"] = part;
                    at["seed"] = J(to(q));
                    if (first)
                    {
                        ((IEdit)ctx).Replace(z.With(attrs: at));
                        first = false;
                    }
                    else
                        Copy(ctx, z, at);
                }
                if (first)
                    ((IEdit)ctx).Remove(z.Id);
            }
        }
    }

    /// <summary>A slab's finish outlines on its faces whose normal is mostly vertical:
    /// points are mapped through the building frame from the old slab's first corner to
    /// each part's first corner, and a seed lands on the part whose outline holds it, or
    /// just inside the nearest edge of another part.</summary>
    private static void SlabFinishes(ICommandContext ctx, Entity was, IReadOnlyList<PathPiece> pieces)
    {
        var m = ((IEdit)ctx).Model;
        var all = OnHost(m, was.Id).ToList();
        if (all.Count == 0)
            return;
        // Points are taken relative to the old slab's first contour corner; with an empty contour
        // the plan origin is used.
        var oldO = Slabs.Contour(was) is { Count: > 0 } c0 ? c0[0] : default(Vec2);

        var ids = pieces.Select(p => p.Id).ToList();
        var outlines = ids.ToDictionary(id => id,
            id => ArcOutline.Points(Slabs.Corners(m.Get(id)), Slabs.Rises(m.Get(id)), null, null));

        var groups = all.Select(z => z.Str("face")).OfType<string>().Distinct().ToList();
        foreach (var role in groups)
        {
            // Only faces whose normal is mostly vertical (|N.Z| at least 0.7) are moved. The frame
            // is taken from the first part, so all parts are assumed to share that face
            // orientation.
            if (FinishZones.FrameOf(
                    m, ctx.Services, m.Get(ids[0]), role) is not { } frame || Math.Abs(frame.N.Z) < 0.7)
                continue;

            var u = new Vec2(frame.U.X, frame.U.Y);
            var v = new Vec2(frame.V.X, frame.V.Y);

            // From the face's U, V into plan, and from plan back into U, V about an origin.
            Vec2 U(Vec2 q) => oldO + u * q.X + v * q.Y;
            Vec2 V(Vec2 p, Vec2 o) => new(Vec2.Dot(p - o, u), Vec2.Dot(p - o, v));

            Func<Vec2, Vec2>? Shift(string part, string _)
                => Slabs.Contour(m.Get(part)) is { Count: > 0 } c
                    ? q => V(U(q), c[0]) : null;

            string? PartOf(Vec2 q) => ids.FirstOrDefault(id => Polygon2.Contains(outlines[id], U(q)));

            Vec2? Into(string part, Vec2 q)
            {
                var ring = outlines[part];
                var p = U(q);
                var b = Enumerable.Range(0, ring.Count)
                    .Select(i => Closest(ring[i], ring[(i + 1) % ring.Count], p))
                    .MinBy(x => (x - p).Length);
                var centre = ring.Aggregate(default(Vec2), (s, x) => s + x) * (1.0 / ring.Count);
                // The nearest edge point is moved Inside toward the ring's vertex average. If that
                // step does not land inside, as can happen on a concave ring, the part is not
                // used.
                var d = b + (centre - b).Normalized() * Inside;
                if (!Polygon2.Contains(ring, d))
                    return null;
                return V(d, oldO);
            }

            var splits = all.Where(z => z.Str("face") == role).ToList();
            // Every outline on this face is passed on, and splits with no height are sent to all
            // parts.
            RehostOn(ctx, was, splits, ids, Shift, PartOf, Into, _ => ids);
        }
    }
}
