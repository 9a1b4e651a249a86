using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>Write an element's geometry under a placement. An entity holds its
/// world positions, so a per entity transform has to visit each of them once.</summary>
public static class Placement
{
    static JsonArray J(Vec2 p) => new(p.X, p.Y);

    /// <summary>A copy of the element's geometry under a placement, for both
    /// transforming it in place and duplicating it under a new id.</summary>
    public static JsonObject Carry(Entity e, Placement2D t)
    {
        var attrs = e.CloneAttrs();
        var notAnnotation = e.Class != "IfcAnnotation";
        // Top points and ends: x, y and height.
        foreach (var key in new[] { "start", "end", "at", "a", "b", "seed", "stampAt" })
            if (attrs[key] is JsonArray pt && pt.Count >= 2 && notAnnotation)
            {
                // A third coordinate is a height and is kept as it is; only x and y go through the
                // placement. A two-entry point stays two entries.
                var p = t.Point(Args.PointOf(pt)); attrs[key] = pt.Count >= 3 && Json.Number(pt[2]) is { } z ? new JsonArray(p.X, p.Y, z) : J(p);
            }
        // A direction stays a horizontal plan heading, in degrees.
        if (attrs["rotation"] != null && notAnnotation)
            attrs["rotation"] = t.Angle((Json.Number(attrs["rotation"]) ?? 0) * System.Math.PI / 180) * 180 / System.Math.PI;
        if (attrs["contour"] is JsonArray ct)
        {
            // Entries of the contour that are not point arrays are dropped from the written
            // outline.
            var pts = ct.OfType<JsonArray>().Select(p => t.Point(Args.PointOf(p))).ToList();
            // The outline runs the other way after a mirror, and each side's rises
            // re-read for their edge.
            if (t.Mirrored) pts.Reverse();
            attrs["contour"] = new JsonArray(pts.Select(p => (JsonNode)J(p)).ToArray());
            // Reversing the corners turns edge i into edge n-1-i, so the rises are re-read in
            // reverse order and their sign flips because the bulge now lies on the other side of
            // the walk.
            if (t.Mirrored && ArcOutline.Rises(attrs["arcs"], pts.Count) is {} r)
                ArcOutline.Write(attrs, ArcOutline.Reversed(r).Select(v => -v).ToList(), "arcs");
            if (EllipseEdge.Read(attrs["ellipses"], pts.Count) is {} el)
            {
                // Under a mirror the major axis direction is negated after mapping; otherwise only
                // the centre and axis are mapped and ratio and turn are kept.
                var edges = el.Select(x => x == null ? null
                    : (t.Mirrored ? new EllipseEdge(t.Point(x.C), t.Dir(x.M) * -1, x.Ratio, x.Ccw)
                        : x with { C = t.Point(x.C), M = t.Dir(x.M) })).ToArray();
                // Ellipse edges follow the same reversed order as the corners so each stays on its
                // own edge.
                EllipseEdge.Write(attrs, t.Mirrored ? ArcOutline.RunBack(edges, null) : edges);
            }
        }
        // A room's openings sit at a point with hand and face directions: they
        // move and turn with the room.
        if (attrs["roomOpenings"] is JsonObject ro && ro["items"] is JsonArray openings)
            foreach (var o in openings.OfType<JsonObject>())
            {
                if (o["at"] is JsonArray at && at.Count >= 2) o["at"] = J(t.Point(Args.PointOf(at)));
                foreach (var k in new[] { "hand", "face" })
                    if (o[k] is JsonArray v && v.Count >= 2) o[k] = J(t.Dir(Args.PointOf(v)));
            }
        // Every cutout region maps the same way as the outline: its corners, its
        // ellipse edges and, mirrored, its rises read back the other way.
        var holes = OutlineHoles.Of(e);
        // A null or empty hole list leaves any cutout attributes untouched.
        if (holes is { Count: > 0 })
            OutlineHoles.Write(attrs, holes.Select(h =>
            {
                var pts2 = h.Corners.Select(t.Point).ToList();
                var e2 = h.Ellipses?.Select(x => x == null ? null
                    : (t.Mirrored ? new EllipseEdge(t.Point(x.C), t.Dir(x.M) * -1, x.Ratio, x.Ccw)
                        : x with { C = t.Point(x.C), M = t.Dir(x.M) })).ToArray();
                // Without a mirror, the corner order, rises and ellipse order all stay valid as
                // they are.
                if (!t.Mirrored) return new OutlineHoles.Hole(pts2, h.Rises, e2);
                // Reversed outline: rises re-read for the far side, downward sign too.
                pts2.Reverse();
                return new OutlineHoles.Hole(pts2,
                    ArcOutline.Reversed(h.Rises)?.Select(v => -v).ToArray(),
                    e2 == null ? null : ArcOutline.RunBack(e2, null));
            }).ToList());
        // A ring-cut roof carries each plane on its own outline. Every vertex is a
        // pair of numbers, so the placement maps it wherever it sits.
        if (attrs["islands"] is JsonArray isl)
            attrs["islands"] = new JsonArray(isl.OfType<JsonArray>().Select(l =>
            {
                var pts2 = l.OfType<JsonArray>().Select(p => t.Point(Args.PointOf(p))).ToList();
                // Each island is reversed under a mirror so its winding matches the outline's.
                if (t.Mirrored) pts2.Reverse();
                return (JsonNode)new JsonArray(pts2.Select(p => (JsonNode)J(p)).ToArray());
            }).ToArray());
        // A path carries its shape as points: each is mapped, a height kept as it
        // is. Only when every entry is a pair of numbers and no face is set.
        if (attrs["points"] is JsonArray pp && pp.Count > 0 && notAnnotation && attrs["face"] == null)
            if (pp.All(p => p is JsonArray v && v.Count >= 2 && Json.Number(v[0]) != null && Json.Number(v[1]) != null))
            {
                attrs["points"] = new JsonArray(pp.OfType<JsonArray>().Select(p =>
                {
                    var q = t.Point(Args.PointOf(p));
                    // Unlike the top points, a height that is not a number is written as 0 here.
                    return p.Count >= 3 ? (JsonNode)new JsonArray(q.X, q.Y, Json.Number(p[2]) ?? 0) : J(q);
                }).ToArray());
                // A mirrored flight is one that was walked from the other end: reading
                // left to right is then the other handed way up it.
                if (t.Mirrored && (string?)attrs["side"] is string sd && (sd == "left" || sd == "right"))
                    attrs["side"] = sd == "left" ? "right" : "left";
            }
        // A roof plane carries the tilt of its ridge — a direction, as the
        // placement reads it: mirrored, it leans the other way.
        if (attrs["surface"] is JsonObject surf && attrs["contour"] is JsonArray ctc)
            TopSurface.Carry(surf, t, ctc.Count);
        // The ridge is a direction, so only turning and mirroring apply to it, not the move.
        if (attrs["ridgeDirection"] is JsonArray rd && rd.Count >= 2)
            attrs["ridgeDirection"] = J(t.Dir(Args.PointOf(rd)));
        // A circle's arc, signed for a turn: mirrored, it runs the other way —
        // but an annotation's arc is just how far an arrow is drawn round, with no
        // opposite reading.
        if (t.Mirrored && Json.Number(attrs["arc"]) is {} arc && notAnnotation)
            attrs["arc"] = -arc;
        return attrs;
    }

    /// <summary>Elements voiding this one that carry their own contour: they
    /// ride along.</summary>
    static IEnumerable<Entity> Riders(IModelView m, Entity e)
        => m.RelatedOf(e.Id, "IfcRelVoidsElement")
            .Where(o => o.Attrs["contour"] != null);
    /// <summary>Move or turn an element under a placement. A host that handles
    /// it (IElementPlacement) moves what it owns; otherwise the entity itself is
    /// written; what is hung from it follows too.</summary>
    public static void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        // The first service that handles the element takes it over entirely; Own is then not
        // called here.
        var host = ctx.Services.All<IElementPlacement>().FirstOrDefault(p => p.Handles(e));
        if (host != null) { host.Transform(ctx, e, t, moving); return; }
        Own(ctx, e, t, moving);
    }

    /// <summary>Write an element under a placement: its own geometry and what is
    /// hung from it. A path-connected neighbour that is not itself moving has
    /// each end that lies on this element's path carried along with it.
    /// `moving` is the whole set; an active host calls this without it.</summary>
    public static void Own(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string>? moving = null)
    {
        var m = ctx.Model;
        if (e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray
            && m.RelationsOf(e.Id, "IfcRelConnectsPathElements").Any())
        {
            // The path's ends are read before this element is replaced, so neighbours are measured
            // against where it sits now, not where it is going.
            var a0 = Args.PointOf(e.Attrs["start"]!);
            var b0 = Args.PointOf(e.Attrs["end"]!);
            // The path's own curve (PathCurve), so a circle or an arc is read as
            // what it is rather than by its chord.
            var curve = PathCurve.Of(e);
            // The relations are listed into a copy first because ctx.Replace writes to the model
            // while the loop still reads its relations.
            foreach (var rel in m.RelationsOf(e.Id, "IfcRelConnectsPathElements").ToList())
                foreach (var other in rel.Related.Append(rel.Relating)
                             .Where(x => x != e.Id && moving?.Contains(x) != true).Distinct())
                {
                    var o = m.Get(other);
                    // A pin rides a point, not a path: its start and end are one
                    // spot, against which a measure to a segment means nothing.
                    if (o is null || Pins.Is(o) || o.Attrs["start"] is not JsonArray || o.Attrs["end"] is not JsonArray) continue;
                    var attrs = o.CloneAttrs(); var changed = false;
                    foreach (var key in new[] { "start", "end" })
                    {
                        var p = Args.PointOf(attrs[key]!);
                        var d = curve.IsArc ? curve.Distance(p)
                            : Polyline2.SegmentDistance(p, a0, b0);
                        // Only ends lying on this element's path, within 1e-6, are moved; an end
                        // elsewhere on the neighbour stays put, so the neighbour stretches rather
                        // than shifts.
                        if (d < 1e-6) { var q = t.Point(p); attrs[key] = attrs[key] is JsonArray pt && pt.Count >= 3 && Json.Number(pt[2]) is { } z ? new JsonArray(q.X, q.Y, z) : J(q); changed = true; }
                    }
                    if (changed) ctx.Replace(o.With(attrs: attrs));
                }
        }
        // The element itself is written only after its neighbours have been measured against its
        // old geometry.
        ctx.Replace(e.With(attrs: Carry(e, t)));
        foreach (var other in Riders(m, e).ToList())
            ctx.Replace(other.With(attrs: Carry(other, t)));
    }

    /// <summary>Duplicate an element under a placement, as a new element with a
    /// fresh id. A host (IElementPlacement) copies what it owns as one unit;
    /// otherwise the element is deep copied with what hangs from it (its
    /// openings and what fills them).</summary>
    public static string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var host = ctx.Services.All<IElementPlacement>().FirstOrDefault(p => p.Handles(e));
        // A host that returns null falls back to the deep copy, so a host can decline after
        // looking at the element.
        if (host != null) { string? id = host.Copy(ctx, e, t); if (id != null) return id; }
        return DeepCopy(ctx, e, t);
    }

    public static string DeepCopy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var m = ctx.Model;
        // The copy takes the carried geometry, so duplicating and moving share one mapping.
        var copy = new Entity(ctx.NewId(), e.Class, e.Name, Carry(e, t), e.PredefinedType);
        ctx.Add(copy);
        foreach (var rel in m.RelationsOf(e.Id).ToList())
        {
            switch (rel.Class)
            {
                case "IfcRelContainedInSpatialStructure":
                case "IfcRelDefinesByType":
                    // Only relations where this element is among the related are copied; where it
                    // is the relating side they are left to the original.
                    if (!rel.Related.Contains(e.Id)) break;
                    ctx.Relate(rel.Class, rel.Relating, copy.Id); break;
                case "IfcRelAssociatesMaterial":
                    if (!rel.Related.Contains(e.Id)) break;
                    var usage = m.Get(rel.Relating);
                    // A layer set usage is cloned so that later edits to the copy's layers do not
                    // change the original; any other material is shared.
                    if (usage?.Class == "IfcMaterialLayerSetUsage")
                    {
                        // Its own layer set: the copy owns its own at the same size.
                        var layerSet = new Entity(ctx.NewId(), usage.Class, usage.Name, usage.CloneAttrs(), usage.PredefinedType);
                        ctx.Add(layerSet);
                        // Only relations pointing at the usage as related are repeated for the
                        // clone.
                        foreach (var r in m.RelationsOf(usage.Id).Where(x => x.Related.Contains(usage.Id)).ToList())
                            ctx.Relate(r.Class, r.Relating, layerSet.Id);
                        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelAssociatesMaterial", layerSet.Id, new[] { copy.Id }));
                    }
                    else ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelAssociatesMaterial", rel.Relating, new[] { copy.Id }));
                    break;
                case "IfcRelVoidsElement":
                    // Only openings this element hosts are copied; an opening that voids some
                    // other element is not.
                    if (rel.Relating != e.Id) break;
                    foreach (var item in rel.Related)
                    {
                        var o = m.Get(item); if (o is null) continue;
                        // Each opening is carried under the same placement so it stays in its
                        // host's wall.
                        var oc = new Entity(ctx.NewId(), o.Class, o.Name, Carry(o, t), o.PredefinedType);
                        ctx.Add(oc);
                        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", copy.Id, new[] { oc.Id }));
                        foreach (var r in m.RelationsOf(o.Id, "IfcRelContainedInSpatialStructure")
                                     .Where(x => x.Related.Contains(o.Id)).ToList())
                            ctx.Relate(r.Class, r.Relating, oc.Id);
                        // A filling hangs off its own opening: the copy carries its own.
                        foreach (var fr in m.RelationsOf(o.Id, "IfcRelFillsElement")
                                     .Where(x => x.Relating == o.Id).ToList())
                            foreach (var fill in fr.Related)
                            {
                                var f0 = m.Get(fill); if (f0 is null) continue;
                                // A filling keeps its attributes unmapped; only the opening it
                                // fills is carried.
                                var f1 = new Entity(ctx.NewId(), f0.Class, f0.Name, f0.CloneAttrs(), f0.PredefinedType);
                                ctx.Add(f1);
                                ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelFillsElement", oc.Id, new[] { f1.Id }));
                                // A filling copy gets only its type and containment; other
                                // relations stay with the original.
                                foreach (var r in m.RelationsOf(f0.Id).Where(x => x.Related.Contains(f0.Id)
                                             && x.Class is "IfcRelDefinesByType" or "IfcRelContainedInSpatialStructure").ToList())
                                    ctx.Relate(r.Class, r.Relating, f1.Id);
                            }
                    }
                    break;
            }
        }
        return copy.Id;
    }
}
