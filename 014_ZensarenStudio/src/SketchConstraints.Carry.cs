using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

// Carries constraints along when a command moves, copies, mirrors, rotates or scales what they
// reference.
public static partial class SketchConstraints
{
    // A constraint's copy under the carried transform, or null with the reason it can't be carried.
    // Its refs are remapped; only a constraint whose refs all moved is adjusted.
    static (JsonObject? Copy, string? Reason) Carried(JsonObject c, Carry carry, IReadOnlySet<string> moved,
        Func<(string Id, string Part), (string Id, string Part)> map)
    {
        // Works on a deep clone so the source constraint stays intact for the original geometry
        // when copying.
        var b = (JsonObject)c.DeepClone();
        var refs = Refs(c).ToList();
        b["refs"] = RefsJson(refs.Select(map));
        // A constraint that also references unmoved geometry is kept unchanged apart from its
        // remapped refs, since the relation between moved and unmoved parts isn't a rigid
        // transform of the whole.
        if (!refs.All(r => moved.Contains(r.Shape))) return (b, null);
        var T = carry.T;
        var was = (string?)c["kind"]; var ax = new Vec2(1, 0); var ay = new Vec2(0, 1);
        var formula = (string?)c["formula"];
        switch (was)
        {
            case "horizontal" or "vertical":
                // Whichever view axis the old direction now lies on names the kind.
                var axis = AxisOfNormalized(T.Dir(was == "horizontal" ? ax : ay)).Letter;
                if (axis == '-') return (null, "turned off the view's axes");
                b["kind"] = axis == 'x' ? "horizontal" : "vertical";
                return (b, null);
            case "distanceX" or "distanceY":
                // A single point measured from an axis: its literal value is re-read from where the
                // transform puts it.
                if (refs.Count == 1 && !refs[0].Part.StartsWith("edge:", StringComparison.Ordinal)
                    && refs[0].Part != "whole")
                {
                    var t = Zensaren.Model.Json.Number(c["value"]);
                    var acrossX = was == "distanceX";
                    double Across(Vec2 l) => acrossX ? l.X : l.Y;
                    if (t is null)
                    {
                        // A formula only holds where the transform keeps the axis it measures from
                        // and its unit length.
                        var ok = Math.Abs(Across(T.Point(default))) < 1e-9
                            && Math.Abs(Across(T.Point(acrossX ? ax : ay)) - 1) < 1e-9 && AxisOfNormalized(T.Dir(acrossX ? ay : ax)).Letter == (acrossX ? 'y' : 'x');
                        return ok ? (b, null) : (null, "moved: its formula no longer holds");
                    }
                    // The literal value is read as a point on the measured axis, e.g. distanceX 5
                    // is (5, 0); the transform carries that point and its new coordinate becomes
                    // the value.
                    var across = T.Point(acrossX ? new Vec2(t.Value, 0) : new Vec2(0, t.Value));
                    var axis2 = AxisOfNormalized(T.Dir(acrossX ? ay : ax)).Letter;
                    if (axis2 == '-') return (null, "turned off the view's axes");
                    // After a quarter turn the perpendicular axis lands on x, so a distanceX
                    // becomes a distanceY and takes the carried point's y.
                    b["kind"] = axis2 == 'y' ? "distanceX" : "distanceY";
                    // Rounding to 9 places keeps float noise from the transform out of stored
                    // values.
                    b["value"] = Math.Round(axis2 == 'y' ? across.X : across.Y, 9);
                    return (b, null);
                }
                // Between points: the kind follows the axis the measured direction now lies on, and
                // its sign flips the value.
                var spelled = AxisOfNormalized(T.Dir(was == "distanceX" ? ax : ay));
                if (spelled.Letter == '-') return (null, "turned off the view's axes");
                b["kind"] = spelled.Letter == 'x' ? "distanceX" : "distanceY";
                var value = Zensaren.Model.Json.Number(c["value"]);
                if (formula is not null)
                {
                    // A formula can't follow a scale.
                    if (carry.Scale != 1) return (null, "scaled: its formula no longer holds");
                    // Under a pure move or rotate the formula keeps its magnitude; only a reversed
                    // direction needs its sign flipped.
                    if (spelled.Sign < 0) Negate(b);
                }
                else if (value is double v)
                {
                    // A literal value takes the direction's sign and the scale.
                    b["value"] = Math.Round(v * spelled.Sign * carry.Scale, 9);
                }
                return (b, null);
            case "distance" or "diameter" or "radius":
                // Lengths only change under a scale: a literal value scales with it, a formula goes
                // stale.
                if (carry.Scale == 1) return (b, null);
                if (formula is not null) return (null, "scaled: its formula no longer holds");
                var scalable = Zensaren.Model.Json.Number(c["value"]);
                if (scalable is double s) b["value"] = Math.Round(s * carry.Scale, 9);
                return (b, null);
            case "angle":
                // A single-reference angle is measured from the view's x axis: a mirror reflects it
                // about the mirror's axis, a rotation turns it. Between two references only a mirror
                // changes it, flipping its sign.
                var both = refs.Count == 1;
                var dir = T.Dir(ax);
                // The direction the x axis is carried to gives the rotation in degrees, e.g. 90
                // for a quarter turn; under a mirror it mixes the turn and reflection, so the
                // mirror branch handles that first.
                var realAngle = Math.Atan2(dir.Y, dir.X) * 180 / Math.PI;
                if (both && T.Mirrored)
                {
                    if (formula is not null) return (null, "mirrored: its formula no longer holds");
                    var mirror = Zensaren.Model.Json.Number(c["value"]);
                    // Reflecting angle m about a line at angle θ gives 2θ - m, e.g. 30° about the
                    // 45° line becomes 60°.
                    if (mirror is double m) b["value"] = Angle(2 * T.Axis * 180 / Math.PI - m);
                    return (b, null);
                }
                // A turn that wraps to 0 (a move, or a full turn) leaves the angle as it is.
                if (both && Math.Abs(Angle(realAngle)) > 1e-9)
                {
                    if (formula is not null) return (null, "turned: its formula no longer holds");
                    Turn(b, realAngle);
                    return (b, null);
                }
                // Between two references a rotation keeps the angle but a mirror reverses its
                // sense.
                if (!both && T.Mirrored) Negate(b);
                return (b, null);
            default:
                return (b, null);
        }
    }

    // Flips the sign of a constraint's value, or wraps its formula in a negation.
    static void Negate(JsonObject o)
    {
        // The formula is wrapped in parentheses so the negation covers all of it, not just its
        // first term.
        if ((string?)o["formula"] is { } f) o["formula"] = "-(" + f + ")";
        else if (Zensaren.Model.Json.Number(o["value"]) is double v) o["value"] = (string?)o["kind"] == "angle"
            ? Angle(-v) : -v;
    }

    // Adds deg to an angle's value, or to its formula as text.
    static void Turn(JsonObject o, double deg)
    {
        if ((string?)o["formula"] is { } f)
            o["formula"] = "(" + f + ") + " + deg.ToString("R", CultureInfo.InvariantCulture);
        else if (Zensaren.Model.Json.Number(o["value"]) is double v) o["value"] = Angle(v + deg);
    }

    // Pairs each source entity with its copy: the command's recorded copies where it has them, else
    // the inputs matched in order to added entities of the same kind.
    static Dictionary<string, string> Pairs(Carry carry, Dictionary<string, (Shape S, string Kind)> was,
        Dictionary<string, (Shape S, string Kind)> now, List<string> added)
    {
        var pairs = new Dictionary<string, string>();
        if (carry.Copies is { } copies)
        {
            // Pairs are kept only where both ends still exist in the before and after models, so
            // deleted or unknown ids are skipped.
            foreach (var (before, after) in copies) if (was.ContainsKey(before) && now.ContainsKey(after)) pairs[before] = after;
            return pairs;
        }
        // Without recorded copies, sources are matched in input order to added entities of the
        // same kind; each source is used once, and extra added entities stay unpaired.
        var roots = carry.Inputs.Where(was.ContainsKey).Distinct().ToList();
        foreach (var id in added)
        {
            var match = roots.FindIndex(x => was[x].Kind == now[id].Kind);
            if (match >= 0) { pairs[roots[match]] = id; roots.RemoveAt(match); }
        }
        return pairs;
    }

    // Copies the view's constraints whose refs were all copied onto the same view's record, carried
    // through the transform; what can't be carried is reported as dropped.
    static void CopyWithin(ICommandContext ctx, string view, List<JsonObject> before,
        Dictionary<string, string> pairs, Carry carry)
    {
        if (pairs.Count == 0) return;
        Func<string, Shape> shapeOf = id => Drafts.ShapeOf(ctx.Model.Get(id)!)!;
        var copies = new List<JsonObject>();
        foreach (var c in before)
        {
            // Only constraints whose every ref was copied are duplicated; one touching an uncopied
            // entity would tie the copy back to the original.
            if (!Refs(c).All(r => pairs.ContainsKey(r.Shape))) continue;
            // All paired sources count as moved, so every copied constraint is carried through the
            // transform.
            var (copy, reason) = Carried(c, carry, pairs.Keys.ToHashSet(),
                r => (pairs[r.Id], r.Part));
            if (copy is null) { Report(ctx).Dropped.Add(Dropped(c, "not copied: " + reason)); continue; }
            // Its place follows the geometry it measures.
            CarryPlace(c, copy, shapeOf, shapeOf, carry.T, carry.Scale);
            // The copy gets a fresh id so it doesn't clash with the constraint it came from.
            copy["id"] = ctx.NewId();
            copies.Add(copy);
        }
        if (copies.Count == 0) return;
        var carrier = CarrierOf(ctx.Model, view)!;
        var all = ListOf(carrier);
        all.AddRange(copies);
        Write(ctx, view, all);
        Report(ctx).Copied += copies.Count;
    }

    // Copies the constraints on every view the mapped sources lie on.
    internal static void CopyAmong(ICommandContext ctx, IReadOnlyDictionary<string, string> map, Placement2D t)
    {
        // A map may span several views; each view's constraints live on its own carrier and are
        // copied separately.
        var views = map.Keys.Select(id => ctx.Model.Get(id)?.Str("viewId")).OfType<string>().Distinct().ToList();
        foreach (var view in views)
        {
            var before = ListOf(CarrierOf(ctx.Model, view)!);
            if (before.Count == 0) continue;
            CopyWithin(ctx, view, before, map.ToDictionary(kv => kv.Key, kv => kv.Value),
                new Carry(t, 1, true, Array.Empty<string>(), map));
        }
    }

    // Ties each vertex of a region's outline to the other shapes on the view: coincident with one
    // of their points, else on one of their edges, a circle or an arc.
    internal static void TieRegion(ICommandContext ctx, string? viewId, string? outlineId)
    {
        if (viewId is null || outlineId is null || CarrierOf(ctx.Model, viewId) is null) return;
        if (ctx.Model.Get(outlineId) is not { } outlineEntity || Drafts.ShapeOf(outlineEntity) is not Polyline outline) return;
        // Hatches and the outline itself are left out so a vertex doesn't tie to its own region or
        // fill.
        var shapes = Drafts.On(ctx.Model, viewId)
            .Where(e => e.Id != outlineId && e.Attrs["hatch"] is null && Drafts.ShapeOf(e) is not null)
            .Select(e => (e.Id, S: Drafts.ShapeOf(e)!)).ToList();
        var all = ListOf(CarrierOf(ctx.Model, viewId)!);
        for (var i = 0; i < outline.Pts.Count; i++)
        {
            var p = outline.Pts[i];
            // Vertex parts are indexed by their place in the outline's point list, so the ties
            // depend on that order.
            var me = (outlineId, "vertex:" + i);
            (string Other, string Part, string Kind)? tie = null;
            // Coincidence with another shape's point wins over lying on an edge; the first match
            // within 1e-6 is taken.
            foreach (var (id, shape) in shapes)
                foreach (var part in PointParts(shape))
                {
                    if (tie is not null) break;
                    if (PointOf(shape, part) is { } q && (q - p).Length <= 1e-6) tie = (id, part, "coincident");
                }
            if (tie is null) foreach (var (id, shape) in shapes)
                {
                    if (tie is not null) break;
                    foreach (var part in EdgeParts(shape))
                    {
                        if (SegmentOf(shape, part) is { } v
                            && Geo.NearestOnSegment(p, v.A, v.B).Dist <= 1e-6) { tie = (id, part, "pointOn"); break; }
                    }
                    if (tie is null && shape is Circle c && Math.Abs((p - c.C).Length - c.R) <= 1e-6)
                        tie = (id, "whole", "pointOn");
                    // On an arc the vertex must lie at the radius and also within the arc's
                    // angular span.
                    if (tie is null && shape is Arc a && Math.Abs((p - a.C).Length - a.R) <= 1e-6
                        && Geo.AngleInArc(Math.Atan2(p.Y - a.C.Y, p.X - a.C.X), a.Start, a.End))
                        tie = (id, "whole", "pointOn");
                }
            // A vertex near no shape gets no constraint.
            if (tie is null) continue;
            var added = ctx.NewId();
            all.Add(new JsonObject { ["id"] = added, ["kind"] = tie.Value.Kind,
                ["refs"] = RefsJson([me, (tie.Value.Other, tie.Value.Part)]), ["driving"] = true });
            Report(ctx).Added.Add(added);
        }
        Write(ctx, viewId, all);
        // Applied after all ties are written, so the view is re-solved once.
        AfterChange(ctx, viewId, null, false, true);
    }

    // Registers the transform watch and the command follow-up.
    static void RegisterMapping(IModuleRegistry r)
    {
        r.Service<ITransformFollowers>(new TransformWatch());
        r.Service<ICommandFollowUp>(new FollowUp());
    }

    // The transform a move, rotate, mirror or scale command recorded, with whether it copies and
    // the ids of its inputs.
    static Carry CarryOf(JsonObject a)
    {
        // The "copy" op copies, as does any op flagged "copy": true.
        var copy = (string?)a["op"] == "copy" ||
            (a["copy"] is JsonValue j && j.TryGetValue<bool>(out var flag) && flag);
        var inputs = a["ids"] is JsonArray xs
            ? xs.Select(x => (string?)x).OfType<string>().ToList()
            : (string?)a["id"] is { } one ? new List<string> { one } : new List<string>();
        switch ((string?)a["op"])
        {
            case "rotate":
            {
                var center = V2(a["center"]);
                var angleR = Zensaren.Model.Json.Number(a["angle"]) ?? 0;
                // The recorded angle is in degrees; a missing angle means no turn.
                return new(Zensaren.Platform.Placement2D.Rotate(center, angleR * Math.PI / 180),
                    Scale: 1, copy, inputs, null);
            }
            case "mirror":
            {
                var ax = V2(a["a"]);
                var bx = V2(a["b"]);
                return new(Zensaren.Platform.Placement2D.Mirror(ax, bx), Scale: 1, copy, inputs, null);
            }
            case "scale":
            {
                var center = V2(a["center"]);
                // A missing factor scales by 1, leaving lengths unchanged.
                var k = Zensaren.Model.Json.Number(a["factor"]) ?? 1;
                // A negative factor flips through the centre, i.e. a half turn, so the placement
                // carries π as its turn while the length scale is the factor's magnitude, e.g. -2
                // gives a half turn and scale 2.
                return new(
                    new Zensaren.Platform.Placement2D(p => center + (p - center) * k, k < 0 ? Math.PI : 0, false, 0, 0),
                    Scale: Math.Abs(k), copy, inputs, null);
            }
            // Any other op, including "copy", is read as a move by "by".
            default:
            {
                var by = V2(a["by"]);
                return new(Zensaren.Platform.Placement2D.Move(by, 0), Scale: 1, copy, inputs, null);
            }
        }
    }

    // Checks a dimension's place: its offset, and for a radius or a diameter its angle too. A null
    // place is removed.
    static void CheckPlace(JsonObject c, string kind)
    {
        // An explicit JSON null place is removed so the dimension falls back to no stored place.
        if (c["place"] is null) { c.Remove("place"); return; }
        if (c["place"] is not JsonObject place) throw new CommandException(
            "A dimension's place is {offset} ({offset, angle} for a radius or a diameter).");
        if (Zensaren.Model.Json.Number(place["offset"]) is not double offset || !double.IsFinite(offset))
            throw new CommandException("A dimension's place needs its offset, a length.");
        // Only the offset and, for radius or diameter, the angle are kept; other keys in the place
        // are dropped.
        var kept = new JsonObject { ["offset"] = Math.Round(offset, 9) };
        // An angle's offset is its arc radius, so it must be positive; other kinds may have any
        // finite offset, including negative.
        if (kind == "angle" && offset <= 0)
            throw new CommandException("An angle's arc has a radius more than nothing.");
        // A radius or a diameter's place gives its angle too, 45 where none is given.
        if (kind is "radius" or "diameter")
        {
            double angle;
            if (place["angle"] is not null)
            {
                if (Zensaren.Model.Json.Number(place["angle"]) is not double a || !double.IsFinite(a))
                    throw new CommandException("A radius' place has its angle in degrees.");
                angle = a;
            }
            else angle = 45;
            // The angle is normalised like other stored angles.
            kept["angle"] = Angle(angle);
        }
        c["place"] = kept;
    }
}
