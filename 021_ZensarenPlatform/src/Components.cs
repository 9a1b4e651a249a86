using System.Text.Json.Nodes;

using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Components: a set of elements made once and placed many times. Each placement is an
/// instance, a group carrying the component's id and its placement; an edit to the members
/// of one instance is carried to every other instance of the same component.
/// </summary>
public static class Components
{
    public const string Class = "ZensarenComponent";
    public const string Key = "component";
    public const string XfKey = "componentXf";

    /// <summary>The key that matches a member of one instance with its twins in the others.</summary>
    public const string MemberKey = "componentKey";

    /// <summary>The kind of component: a plain component, or a unit (an apartment type).</summary>
    public const string KindKey = "kind";

    /// <summary>The value KINDKEY takes for an apartment type.</summary>
    public const string UnitKind = "unit";

    /// <summary>The name of the detail set a piece of 2D drafting of an instance is kept in.</summary>
    public const string DetailSetKey = "detailSet";

    /// <summary>The view the details are kept on.</summary>
    public const string DetailView = "component-detail";

    private const string DetailFromKey = "detailFrom";            // the drawing the detail came off
    public const string DetailSideKey = "detailSide";             // the side of the instance a section or elevation detail is of
    public const string DetailFrameKey = "detailFrame";          // where that side stood on the drawing: [cross, up, sign]

    /// <summary>A piece of drafting kept in a detail set.</summary>
    public static bool IsDetail(Entity e) => e.Class == "IfcAnnotation" && e.Str(DetailSetKey) is not null;

    /// <summary>A detail of one side of the instance, kept on the detail view.</summary>
    public static bool IsSideDetail(Entity e) => e.Class == "IfcAnnotation" && e.Str(DetailSideKey) is not null
        && e.Str("viewId") == DetailView;

    /// <summary>The detail sets of a component's instances, alphabetical.</summary>
    public static IEnumerable<string> DetailSets(IModelView m, string component) => Instances(m, component)
        .SelectMany(g => Groups.MembersOf(m, g.Id)).Select(m.Get).OfType<Entity>()
        .Where(IsDetail).Select(e => e.Str(DetailSetKey)!).Distinct()
        .Order(StringComparer.OrdinalIgnoreCase);

    // The storey the first of an instance's members stands on.
    private static string? StoreyOfInstance(IModelView m, string group)
        => Groups.MembersOf(m, group).Select(id => Spatial.StoreyOf(m, id)?.Id).FirstOrDefault(s => s is not null);

    /// <summary>
    /// The model with the instances' details shown on the given view: on a plan the details
    /// of the instances standing on its storey, on a section or an elevation the side details
    /// of the instances the view looks square at, placed where that side stands on the view.
    /// </summary>
    public static IModelView DetailsIn(IModelView m, Entity view, JsonObject graphics,
                                       ViewSpec? spec = null, IServices? services = null)
    {
        var kind = view.Str(KindKey) ?? "plan";
        if (kind == "plan") return PlanDetailsIn(m, view, graphics);
        if ((kind != "section" && kind != "elevation") || spec is null) return m;

        List<Entity>? added = null;
        Dictionary<string, (string side, double cross, double up, double sign)?>? sideOf = null;
        // The side map is the same for every detail of one instance: cached per instance.
        foreach (var a in m.OfClass("IfcAnnotation"))
        {
            if (!IsSideDetail(a)) continue;
            var set = a.Str(DetailSetKey);
            if (set is null || VisibilityGraphics.HidesDetailSet(graphics, set)) continue;
            var instance = Groups.Of(m, a.Id);
            // Only annotations grouped in a component instance are shown. Loose ones on the detail
            // view stay there.
            if (instance is null || Of(instance) is null) continue;
            sideOf ??= new();
            if (!sideOf.TryGetValue(instance.Id, out var side))
                sideOf[instance.Id] = side = SideMap(m, instance, spec.Frame) is var map
                    && map is not null && Sees(m, instance, spec) ? map : null;
            // A detail is shown only on a view that looks square at the same side it was drawn on.
            if (side is not { } s || s.side != a.Str(DetailSideKey)) continue;
            var shown = Shown(a, s);
            if (shown is null) continue;
            var carried = CarriedAttrs(m, services, a, shown);
            carried["viewId"] = view.Id;
            (added ??= new()).Add(a.With(attrs: carried));
        }
        // The model is left as it is when nothing is added, and otherwise the copies are overlaid
        // without editing it.
        return added is null ? m : new OverlayModel(m, added);
    }

    // The plan details of the instances standing on the plan's storey.
    private static IModelView PlanDetailsIn(IModelView m, Entity view, JsonObject graphics)
    {
        var storeyId = view.Str("storeyId");
        if (storeyId is null) return m;
        List<Entity>? added = null;
        Dictionary<string, string?>? storeyOf = null;
        foreach (var a in m.OfClass("IfcAnnotation"))
        {
            // Side details belong to sections and elevations, so plans show only the other
            // details.
            if (a.Str("viewId") != DetailView || IsSideDetail(a)) continue;
            var set = a.Str(DetailSetKey);
            if (set is null || VisibilityGraphics.HidesDetailSet(graphics, set)) continue;
            var instance = Groups.Of(m, a.Id);
            if (instance is null || Of(instance) is null) continue;
            storeyOf ??= new();
            // The storey is cached per instance, including null, so that lookup runs once per
            // instance.
            if (!storeyOf.TryGetValue(instance.Id, out var onStorey)) storeyOf[instance.Id] = onStorey = StoreyOfInstance(m, instance.Id);
            if (onStorey != storeyId) continue;
            var carried = a.CloneAttrs();
            carried["viewId"] = view.Id;
            (added ??= new()).Add(a.With(attrs: carried));
        }
        return added is null ? m : new OverlayModel(m, added);
    }

    // The side of the instance a view looks square at, with where the instance stands across
    // the view, its level over the view's origin, and whether the side reads mirrored on it.
    // Null for a view that is not horizontal or does not look square at any side.
    public static (string side, double cross, double up, double sign)? SideMap(
        IModelView m, Entity group, ViewFrame frame)
        => Of(group) is null ? null : SideMap(Xf(group), LevelOf(m, group, Groups.MembersOf(m, group.Id)), frame);

    private static (string side, double cross, double up, double sign)? SideMap(
        double[] xf, double level, ViewFrame frame)
    {
        var f = new Vec2(frame.Dir.X, frame.Dir.Y);
        // Only horizontal views with a vertical up axis are handled. A view direction with any Z
        // component, or an up axis other than +Z, yields no side.
        if (f.Length < 1e-9 || Math.Abs(frame.Dir.Z) > 1e-6 || Math.Abs(frame.Up.Z - 1) > 1e-6) return null;
        f = f.Normalized();
        // The turn is stored in degrees (Xf index 3) and index 4 is the mirrored flag, where any
        // nonzero value counts as mirrored.
        double rad = xf[3] * Math.PI / 180.0, c = Math.Cos(rad), sn = Math.Sin(rad);
        bool m = xf[4] != 0;
        // The view's direction in the instance's own axes.
        var dir = new Vec2(f.X * c + f.Y * sn, -f.X * sn + f.Y * c);
        // A mirrored instance is flipped across its own x axis after the turn is undone, so its
        // front and back swap while its left and right stay put.
        if (m) dir = new Vec2(dir.X, -dir.Y);
        foreach (var (side, normal) in Sides)
        {
            // The side must line up with the view almost exactly (a cosine of at least 0.999999),
            // so an oblique view matches no side and the method returns null.
            if (Vec2.Dot(dir, normal) < 0.999999) continue;
            // The side's own right-hand direction, carried back into the model.
            var n = new Vec2(normal.Y, -normal.X);
            // The side's right-hand direction is mirrored the same way as the view direction
            // above. It is then turned back into model axes on the next line and compared with the
            // view's Right, which gives the sign.
            if (m) n = new Vec2(n.X, -n.Y);
            // A sign of -1 means the side reads mirrored on this view, so its drafting has to be
            // flipped in x when it is shown here.
            double sign = Vec2.Dot(new Vec2(n.X * c - n.Y * sn, n.X * sn + n.Y * c), new Vec2(frame.Right.X, frame.Right.Y)) < 0 ? -1 : 1;
            // The instance's origin is measured along the view's Right axis. This is the "cross"
            // value that Shown and the stored detail frame are both measured against.
            double right = Vec3.Dot(new Vec3(xf[0], xf[1], 0) - frame.Origin, frame.Right);
            return (side, right, level - frame.Origin.Z, sign);
        }
        return null;
    }

    // The instance's level: the elevation of the storey its members stand on plus its own rise.
    private static double LevelOf(IModelView m, Entity group, IEnumerable<string> members)
        => (members.Select(id => Spatial.StoreyOf(m, id)).FirstOrDefault(s => s is not null)
            ?.Num("elevation", 0) ?? 0) + Xf(group)[2];

    // Whether the instance lies within the view's depth and span.
    private static bool Sees(IModelView m, Entity group, ViewSpec spec)
    {
        var pts = Groups.MembersOf(m, group.Id).Select(m.Get).OfType<Entity>()
            .Where(e => e.Class != "IfcAnnotation").SelectMany(PointsOf).ToList();
        // An instance with no geometric points, only annotations, is always treated as in view.
        if (pts.Count == 0) return true;
        var f = spec.Frame;
        // Each point is projected at the view origin's height, so only its plan position decides
        // its depth.
        var depths = pts.Select(p => f.Depth(new Vec3(p.X, p.Y, f.Origin.Z))).ToList();
        // This rejects the instance only when all of it lies behind the view plane or beyond its
        // depth, with a tolerance of 1e-6.
        if (depths.Max() < -1e-6 || depths.Min() > spec.Below + 1e-6) return false;
        if (spec.Span is { } span)
        {
            var (left, right) = span;
            var across = pts.Select(p => f.Map(new Vec3(p.X, p.Y, f.Origin.Z)).X).ToList();
            if (across.Max() < left - 1e-6 || across.Min() > right + 1e-6) return false;
        }
        return true;
    }

    // A move on the view: x scaled by S (1 or -1) and shifted, y shifted.
    private static Placement2D MapOf(double x0, double y0, double s)
        => new(p => new Vec2(x0 + s * p.X, y0 + p.Y), 0, s < 0, Math.PI / 2, 0);

    // Where a side detail stands on a view, from the frame it was stored with and the side's
    // place on the view.
    private static Placement2D? Shown(Entity e, (string side, double cross, double up, double sign) a)
    {
        if (FrameOf(e) is not { } frame) return null;
        // The stored frame sign and the current side sign combine into one flip. For example, a
        // detail stored with sign 1 and shown where the side reads mirrored (-1) is flipped in x.
        double sign = a.sign * frame.Item3;
        // This maps stored drawing coordinates onto this view. For example, with cross 4 now, a
        // stored cross of 1 and sign 1, a stored x of 1 (the instance origin) lands at x = 4 - 1·1
        // + 1·1 = 4. Vertically, the difference in level is added.
        return MapOf(a.cross - sign * frame.Item1, a.up - frame.Item2, sign);
    }

    private static (double, double, double)? FrameOf(Entity e)
    {
        // A frame that is missing, does not have exactly three entries, or has an entry that is
        // not a number makes the detail unplaceable. Callers then skip it rather than guess a
        // placement.
        if (e.Attrs[DetailFrameKey] is not JsonArray f || f.Count != 3
            || Json.Number(f[0]) is not { } c || Json.Number(f[1]) is not { } u || Json.Number(f[2]) is not { } up) return null;
        // Only the sign of the third value matters. Anything below zero reads as -1, and zero or
        // more reads as 1.
        return (c, u, up < 0 ? -1 : 1);
    }

    private static JsonObject CarriedAttrs(IModelView m, IServices? services, Entity e, Placement2D t)
        => services?.All<IElementPlacement>().FirstOrDefault(q => q.Handles(e))?.Carried(m, e, t) ?? Placement.Carry(e, t);

    // A move of a side detail made on a section or elevation, carried into the detail's own
    // stored frame; no move where the detail is not shown on that view.
    public static Placement2D SideCarry(IModelView m, Entity e, Placement2D t, (Vec3, Vec3, Vec3)? frame)
    {
        // Callers expect a placement even when nothing applies, so a zero move stands for "leave
        // the detail where it is".
        var stay = Placement2D.Move(new Vec2(0, 0), 0);
        if (frame is not { } f || Groups.Of(m, e.Id) is not { } group || Of(group) is null) return stay;
        // The view's right axis is rebuilt as the up-axis-free perpendicular (-y, x) of the
        // frame's second vector. This assumes the same handedness that ViewFrame uses elsewhere.
        var right = new Vec3(-f.Item2.Y, f.Item2.X, 0);
        if (SideMap(m, group, new ViewFrame(f.Item1, f.Item2, f.Item3, right)) is not { } map
            || map.side != e.Str(DetailSideKey) || Shown(e, map) is not { } placed) return stay;
        var back = Inverse(placed);
        // When the shown placement mirrors x, a turn on the view is a turn the other way in the
        // stored frame, and a mirror axis at angle a becomes π - a.
        double reflect = placed.Mirrored ? -1 : 1;
        // The move made on the view is conjugated into the detail's stored frame: shown position,
        // then the user's move, then back through the inverse.
        return new Placement2D(p => back.Point(t.Point(placed.Point(p))),
                               reflect > 0 ? t.Turn : -t.Turn, t.Mirrored,
                               reflect > 0 ? t.Axis : Math.PI - t.Axis, t.Rise);
    }

    // The inverse of a placement made by MapOf.
    private static Placement2D Inverse(Placement2D d)
    {
        // The image of the origin gives the shift (x0, y0), since MapOf sends (0, 0) to exactly
        // that point.
        var o = d.Point(new Vec2(0, 0));
        double s = d.Mirrored ? -1 : 1;
        // MapOf sends p to (x0 + s·x, y0 + y). Its inverse is (s·x - s·x0, y - y0), and that is
        // again a MapOf with the same s. Because s is ±1, s equals 1/s.
        return MapOf(-s * o.X, -o.Y, s);
    }

    public static Placement2D? FromView(ICommandContext ctx, Entity e, string? viewId)
    {
        if (viewId is null || !IsSideDetail(e) || Views.Find(ctx.Model, viewId) is not { } view
            || view.Str(KindKey) is not ("section" or "elevation")) return null;
        if (Groups.Of(ctx.Model, e.Id) is not { } group || Of(group) is null) return null;
        if (Views.SpecOf(ctx.Query, view) is not { } spec) return null;
        if (SideMap(ctx.Model, group, spec.Frame) is not { } map
            || map.side != e.Str(DetailSideKey)) return null;
        // This returns the map from this view back to stored coordinates. It is null when the view
        // does not show the detail's side of its instance.
        return Shown(e, map) is { } placed ? Inverse(placed) : null;
    }

    // A detail whose instance is gone goes back to being plain drafting: a plan detail onto
    // the plan of the storey the instance stood on, a side detail onto a view it shows on.
    private static void Unkeep(ICommandContext ctx, IEdit edit)
    {
        var m = ctx.Model;
        foreach (var e in m.OfClass("IfcAnnotation").Where(x => x.Str("viewId") == DetailView).ToList())
        {
            // A detail whose group is gone, or is no longer an instance, is released. Details
            // still inside a live instance are skipped.
            if (Of(Groups.Of(m, e.Id) ?? e) is null)
            {
                // The storey is found through the other members of the group assignment this edit
                // removed, because the group itself may already be gone.
                var storey = edit.RelationChanges.Select(r => r.Before)
                    .Where(r => r is not null && r.Class == "IfcRelAssignsToGroup" && r.Related.Contains(e.Id))
                    .SelectMany(r => r!.Related).Where(x => x != e.Id)
                    .Select(x => Spatial.StoreyOf(m, x)?.Id).FirstOrDefault(s => s is not null);
                var attrs = e.CloneAttrs();
                var from = attrs[DetailFromKey]?.GetValue<string>();
                if (IsSideDetail(e)) attrs = Unside(ctx, edit, e, from) ?? attrs;
                else attrs["viewId"] = storey is not null
                    ? (StoreyPlans.Of(m, storey)?.Id ?? "plan:" + storey)
                    : from is not null && Views.Find(m, from) is not null ? from
                    : Spatial.Storeys(m).FirstOrDefault() is { } any ? "plan:" + any.Id : from;
                // The component keys are removed, so the drafting becomes plain again and
                // DetailSets no longer lists it.
                attrs.Remove(DetailSetKey);
                attrs.Remove(DetailFromKey);
                attrs.Remove(DetailSideKey);
                attrs.Remove(DetailFrameKey);
                attrs.Remove(MemberKey);
                ctx.Replace(e.With(attrs: attrs));
            }
        }
    }

    // A side detail placed on the first section or elevation (the one it came off first)
    // that shows its side of the former instance; otherwise back on the drawing it came off.
    private static JsonObject? Unside(ICommandContext ctx, IEdit edit, Entity e, string? from)
    {
        var m = ctx.Model;
        var rel = edit.RelationChanges.Select(r => r.Before)
            .FirstOrDefault(r => r is not null && r.Class == "IfcRelAssignsToGroup" && r.Related.Contains(e.Id));
        // The former group is read from this edit's changes when it has already been removed from
        // the model.
        var g = rel is null ? null : m.Get(rel.Relating) ?? edit.EntityChanges.FirstOrDefault(c => c.Id == rel.Relating)?.Before;
        if (g is null || Of(g) is null) return null;
        var level = LevelOf(m, g, rel!.Related.Where(x => x != e.Id));
        // Views are tried with the drawing the detail came off first, and the rest in model order.
        foreach (var boardEntity in m.OfClass("ZensarenView").Where(v => v.Str(KindKey) is "section" or "elevation").OrderBy(v => v.Id == from ? 0 : 1))
        {
            if (Views.SpecOf(ctx.Query, boardEntity) is not { } spec) continue;
            if (SideMap(Xf(g), level, spec.Frame) is { } map
                && map.side == e.Str(DetailSideKey)
                && Shown(e, map) is { } placed)
            {
                var attrs = CarriedAttrs(m, ctx.Services, e, placed);
                attrs["viewId"] = boardEntity.Id;
                return attrs;
            }
        }
        // When no view shows the side, the detail keeps its shape and goes back to the drawing it
        // came off. With no such drawing, it keeps the view it had.
        var stay = e.CloneAttrs();
        if (from is not null) stay["viewId"] = from;
        return stay;
    }

    public static void CopyDetails(ICommandContext ctx, string group, string twin,
                                   IReadOnlyDictionary<string, string> names)
    {
        var m = ctx.Model;
        var g = m.Get(group);
        if (g is null || Of(g) is null) return;
        var copies = new List<string>();
        foreach (var e in Groups.MembersOf(m, group).Select(m.Get).OfType<Entity>().Where(IsDetail).ToList())
        {
            var json = e.Attrs.ToJsonString();
            // Ids are rewritten by ordinal substring replace across all attributes, the same as in
            // Reword.
            foreach (var (from, to) in names) json = json.Replace(from, to, StringComparison.Ordinal);
            var copy = new Entity(ctx.NewId(), e.Class, e.Name, JsonNode.Parse(json)!.AsObject(), e.PredefinedType);
            ctx.Add(copy);
            copies.Add(copy.Id);
        }
        // The copies join the twin group in one relation.
        if (copies.Count > 0) EditRelations.RelateAll((IEdit)ctx, "IfcRelAssignsToGroup", twin, copies);
    }

    public static string? Of(Entity group)
        => group.Class == "IfcGroup" ? group.Str(Key) : null;

    public static IEnumerable<Entity> Instances(IModelView m, string component)
        => Groups.All(m).Where(g => Of(g) == component);

    private static bool IsUnit(IModelView m, string? component)
        => component is not null && m.Get(component)?.Str(KindKey) == UnitKind;

    // What can be a member of a component: no stored body, no file reference, nothing hosted
    // by another element, and groupable.
    public static bool Takes(IModelView m, Entity e)
        => !StoredBodies.Has(e) && e.Attrs["reference"] is null && Hosts(m, e) is null && Groups.Groupable(m, e);

    // The wall an opening, or the filling of an opening, belongs to.
    private static Entity? Hosts(IModelView m, Entity e)
        => m.RelatingOf(e.Id, "IfcRelFillsElement") is { } filled
            ? m.RelatingOf(filled.Id, "IfcRelVoidsElement") ?? filled
            : m.RelatingOf(e.Id, "IfcRelVoidsElement");

    private static IEnumerable<Entity> HostedBy(IModelView m, string member)
    {
        foreach (var opening in m.RelatedOf(member, "IfcRelVoidsElement").ToList())
        {
            yield return opening;
            foreach (var filling in m.RelatedOf(opening.Id, "IfcRelFillsElement").ToList()) yield return filling;
        }
    }

    private static void GiveKey(ICommandContext ctx, Entity e)
    {
        if (e.Str(MemberKey) is not null) return;
        var attrs = e.CloneAttrs();
        attrs[MemberKey] = ctx.NewId();
        ctx.Replace(e.With(attrs: attrs));
    }

    // An instance's placement: x, y, rise, turn in degrees, mirrored (0 or 1).
    private static double[] Xf(Entity g)
    {
        // A placement that is missing or too short reads as all zeros: at the origin, no rise, no
        // turn and not mirrored.
        if (g.Attrs[XfKey] is not JsonArray arr || arr.Count < 4) return new double[5];
        var v = arr.Select(x => Json.Number(x) ?? 0).ToList();
        // The fifth entry (mirrored) is optional, so placements stored with only four values still
        // read as unmirrored.
        return [v[0], v[1], v[2], v[3], v.Count > 4 ? v[4] : 0];
    }

    private static JsonArray Write(double[] x)
        => [Math.Round(x[0], 9), Math.Round(x[1], 9), Math.Round(x[2], 9), Math.Round(x[3], 9), x[4]];

    // A placement carried through a move, a turn or a mirroring, raised by UP.
    private static double[] Carry(double[] xf, Placement2D t, double up)
    {
        // The position is carried through the placement. The rise is added separately because
        // Placement2D is 2D only.
        var p = t.Point(new Vec2(xf[0], xf[1]));
        // A mirroring reflects the turn about twice the mirror axis and toggles the mirrored flag.
        // For example, with the axis at 0 and a turn of 30°, the result is a turn of -30° with the
        // flag flipped.
        return t.Mirrored
            ? [p.X, p.Y, xf[2] + up, 2 * t.Axis * 180.0 / Math.PI - xf[3], xf[4] == 0 ? 1 : 0]
            : [p.X, p.Y, xf[2] + up, xf[3] + t.Turn * 180.0 / Math.PI, xf[4]];
    }

    // An instance moved as a whole: its stored placement moves with it.
    public static void MovedInstance(ICommandContext ctx, string groupId, Placement2D t, double up)
    {
        var g = ctx.Model.Get(groupId);
        if (g is null || Of(g) is null) return;
        var attrs = g.CloneAttrs();
        attrs[XfKey] = Write(Carry(Xf(g), t, up));
        ctx.Replace(g.With(attrs: attrs));
    }

    // A copy of an instance: another instance of the same component, placed where it was copied to.
    public static void CopiedInstance(ICommandContext ctx, Entity group, Entity twin, Placement2D t, double up)
    {
        if (Of(group) is not { } key) return;
        var attrs = twin.CloneAttrs();
        attrs[Key] = key;
        attrs[XfKey] = Write(Carry(Xf(group), t, up));
        ctx.Replace(twin.With(attrs: attrs));
    }

    // The component of an instance with its placement, whether it is mirrored and whether it is a unit.
    public static (Entity, double, double, double, double, bool, bool)? InstanceOf(IModelView m, Entity group)
        => Of(group) is { } key && m.Get(key) is { } whole
            && Xf(group) is var p ? (whole, p[0], p[1], p[2], p[3], p[4] != 0, IsUnit(m, key)) : null;

    // An instance brought back under the given ids: its component if missing, its group and
    // the members that are still there and groupable.
    public static void Restore(IEdit edit, string groupId, string name, string typeId, string typeName,
                               IReadOnlyList<string> members, double[] xf, bool unit = true)
    {
        var m = edit.Model;
        var live = members.Select(m.Get).OfType<Entity>()
            .Where(e => Groups.Groupable(m, e) && e.Str(MemberKey) is not null).Select(e => e.Id).ToList();
        if (live.Count == 0 || m.Get(groupId) is not null) return;
        if (m.Get(typeId) is null)
            edit.Add(new Entity(typeId, Class, typeName,
                unit ? new JsonObject { [KindKey] = UnitKind } : new()));
        edit.Add(new Entity(groupId, "IfcGroup", name, new() { [Key] = typeId, [XfKey] = Write(xf) }));
        EditRelations.RelateAll(edit, "IfcRelAssignsToGroup", groupId, live);
    }

    // The placement that carries one instance's placement onto another's: a turn, or a
    // mirroring where one of the two is mirrored and the other is not.
    private static Placement2D Between(double[] from, double[] to)
    {
        // Exactly one of the two instances is mirrored, so the carry between them is a reflection
        // rather than a turn.
        if ((from[4] != 0) != (to[4] != 0))
        {
            // The reflection axis is half the sum of the two turns, and here it is in radians. For
            // example, with from-turn 30° and to-turn 50°, the axis is 80·π/360, which is 40°.
            double axis = (to[3] + from[3]) * Math.PI / 360;
            double c2 = Math.Cos(2 * axis), s2 = Math.Sin(2 * axis);
            return new Placement2D(p =>
            {
                double dx = p.X - from[0], dy = p.Y - from[1];
                // This is a reflection across a line at angle "axis" through the target origin,
                // using cos 2a and sin 2a, applied to the offset from the source origin.
                return new Vec2(to[0] + dx * c2 + dy * s2, to[1] + dx * s2 - dy * c2);
            }, 0, true, axis, 0);
        }
        // When neither or both instances are mirrored, the carry is a plain turn by the difference
        // of their turns about the source origin, followed by a shift to the target.
        double turn = (to[3] - from[3]) * Math.PI / 180;
        double c = Math.Cos(turn), s = Math.Sin(turn);
        return new Placement2D(p =>
        {
            double dx = p.X - from[0], dy = p.Y - from[1];
            return new Vec2(to[0] + dx * c - dy * s, to[1] + dx * s + dy * c);
        }, turn, false, 0, 0);
    }

    private static IEnumerable<string> DependentsOf(ICommandContext ctx, Entity e)
        => ctx.Services.All<IElementPlacement>().FirstOrDefault(p => p.Handles(e))?.Dependents(ctx.Model, e) ?? [];

    // An instance group placed anew, retyped, made or removed.
    private static bool MovedOrRetyped(Change<Entity> c)
    {
        // Only groups that carry a component id, before or after the change, count. Plain groups
        // are ignored here.
        if ((c.After ?? c.Before)?.Class != "IfcGroup" || (c.After?.Str(Key) is null && c.Before?.Str(Key) is null)) return false;
        // A creation or removal of an instance always counts as a whole-instance change.
        if (c.Before is null || c.After is null) return true;
        // A change of placement is detected by comparing the serialised JSON, which is why Write
        // rounds its values before storing them.
        return c.Before.Attrs[XfKey]?.ToJsonString() != c.After.Attrs[XfKey]?.ToJsonString()
            || c.Before.Str(Key) != c.After.Str(Key);
    }

    // After an edit: the instances whose members it changed carry the change to their twins,
    // the walls of the instances are joined again, orphaned details are released and
    // components left without instances are removed.
    public static void Settle(ICommandContext ctx, IEdit edit)
    {
        var m = ctx.Model;
        // A model without components has nothing to settle, so the IInstanceMembers hooks are not
        // run either.
        if (!m.OfClass(Class).Any()) return;

        foreach (var ia in ctx.Services.All<IInstanceMembers>())
            ia.Edited(ctx, edit);

        var changed = edit.EntityChanges;
        // Instances moved, retyped, made or removed as a whole are not used as sources. Touch
        // skips them, so a moved instance does not push its members onto its twins.
        var whole = changed.Where(MovedOrRetyped).Select(c => c.Id).ToHashSet();

        var carried = new List<string>(whole);
        // One instance per component is the source the others are brought in line with;
        // DIRTY holds the members of it the edit changed.
        var touched = new List<Entity>();
        var dirty = new Dictionary<string, HashSet<string>>();
        var changedIds = changed.Select(c => c.Id).ToHashSet();
        void Touch(string? groupId, string? member = null)
        {
            // A group that is gone, is not an instance, or was moved as a whole is ignored.
            if (groupId is null || whole.Contains(groupId) || m.Get(groupId) is not { } g || Of(g) is null) return;
            // The first instance of each component touched during this pass becomes that
            // component's source. Order of discovery decides which one it is.
            if (touched.All(x => Of(x) != Of(g))) touched.Add(g);
            // Only the first instance of a component in one pass is carried.
            if (touched.First(x => Of(x) == Of(g)).Id != g.Id) return;
            if (!dirty.TryGetValue(g.Id, out var who)) dirty[g.Id] = who = [];
            if (member is not null) who.Add(member);
        }
        void TouchElement(string id) { if (Groups.Of(m, id) is { } g) Touch(g.Id, id); }
        foreach (var c in changed)
            if (c.After is not null && (whole.Contains(Groups.Of(m, c.Id)?.Id ?? "") || !FollowsLimit(ctx, edit, c)))
            {
                TouchElement(c.Id);
                // An opening or its filling changes the wall it belongs to, so the wall's instance
                // is marked. A material layer usage marks the elements it is associated with.
                if (Hosts(m, c.After) is { } host) TouchElement(host.Id);
                else if (c.After.Class == "IfcMaterialLayerSetUsage")
                    foreach (var e in m.RelatedOf(c.Id, "IfcRelAssociatesMaterial").ToList()) TouchElement(e.Id);
            }
        foreach (var r in edit.RelationChanges)
        {
            var line = r.After ?? r.Before;
            if (line.Class == "IfcRelAssignsToGroup")
            {
                Touch(line.Relating);
                foreach (var it in line.Related)
                    if (m.Get(it) is not null && Groups.Of(m, it)?.Id == line.Relating) Touch(line.Relating, it);
                continue;
            }
            if (line.Class == "IfcRelVoidsElement") { TouchElement(line.Relating); continue; }
            if (line.Class == "IfcRelFillsElement" && m.RelatingOf(line.Relating, "IfcRelVoidsElement") is { } wall)
            { TouchElement(wall.Id); continue; }
            if (line.Class is "IfcRelDefinesByType" or "IfcRelAssociatesMaterial")
            {
                foreach (var id in line.Related.Append(line.Relating).Where(x => m.Get(x) is not null && Groups.Of(m, x) is not null))
                    TouchElement(id);
                continue;
            }
            // A join between walls that all belong to one group changes that group.
            if (line.Class == "IfcRelConnectsPathElements")
            {
                var id = line.Related.Append(line.Relating).ToList();
                // A join to an element that is already gone is not carried.
                if (id.All(v => m.Get(v) is not null))
                {
                    var groups = id.Select(x => Groups.Of(m, x)?.Id).Distinct().ToList();
                    // The pattern matches only when every end of the join has the same non-null
                    // group. Joins to walls outside any group, or across groups, are left to
                    // StopInnerWalls.
                    if (groups is [not null]) foreach (var x in id) TouchElement(x);
                }
                continue;
            }
            // An element newly contained in a storey places its instance again.
            if (line.Class == "IfcRelContainedInSpatialStructure")
            {
                var now = r.After?.Related ?? []; var before = r.Before?.Related ?? [];
                // Only elements newly added to a storey re-place their instance. These are added
                // to "carried" without marking the instance as a source.
                foreach (var id in now.Except(before))
                {
                    var to = Groups.Of(m, id);
                    if (to is not null && Of(to) is not null) carried.Add(to.Id);
                }
            }
        }
        // An instance is also marked when an element that depends on one of its members changed in
        // this edit.
        foreach (var group in Groups.All(m).Where(g => Of(g) is not null).ToList())
            foreach (var id in Groups.MembersOf(m, group.Id).ToList())
                if (m.Get(id) is { } e && DependentsOf(ctx, e).Any(changedIds.Contains)) Touch(group.Id, id);

        foreach (var e in touched)
        {
            carried.Add(e.Id);
            // Carry returns the twins it rewrote, so their joins get settled too.
            carried.AddRange(Carry(ctx, e, dirty.GetValueOrDefault(e.Id) ?? []));
        }
        // Instances near walls that changed outside any instance need their outside joins checked
        // again.
        carried.AddRange(NearChangedWalls(ctx, changed));
        foreach (var id in carried.Distinct().ToList())
            if (m.Get(id) is { } member && Of(member) is not null)
            {
                // The joins are tidied before the Placed hooks run, so the hooks see final joins.
                StopInnerWalls(ctx, member);
                foreach (var s in ctx.Services.All<IInstanceMembers>())
                    s.Placed(ctx, m.Get(id));
            }

        // Details are released only after carrying, because Carry may delete members and groups.
        Unkeep(ctx, edit);

        // A component with no instances left is removed. This runs last so that the instances
        // removed above count.
        foreach (var c in m.OfClass(Class).ToList())
            if (!Instances(m, c.Id).Any()) ctx.Remove(c.Id);
    }

    private static bool InInstance(IModelView m, string id)
        => Groups.Of(m, id) is var g && g is not null && Of(g) is not null;

    /// <summary>The ids of every member of every instance.</summary>
    public static IEnumerable<string> InstanceMemberIds(IModelView m)
        => Groups.All(m).Where(g => Of(g) is not null)
            .SelectMany(g => Groups.MembersOf(m, g.Id));

    // The instances near a wall the edit changed outside any instance: their footprint,
    // grown by 1.5 on every side, meets the wall's extent before or after the edit.
    private static IEnumerable<string> NearChangedWalls(ICommandContext ctx, IReadOnlyList<Change<Entity>> changed)
    {
        var m = ctx.Model;
        if (ctx.Services.Get<IPathElements>() is not { } modules) return [];
        var walls = new List<(Vec2 P, Vec2 Q)>();
        foreach (var c in changed)
            if (c.After is null || !InInstance(m, c.Id))
                foreach (var s in new[] { c.Before, c.After })
                    if (s is not null && modules.IsPath(s.Class)
                        && s.Attrs["start"] is JsonArray && s.Attrs["end"] is JsonArray)
                        walls.Add((Joins.Start(s), Joins.End(s)));
        if (walls.Count == 0) return [];
        var keep = new List<string>();
        foreach (var group in Groups.All(m).Where(g => Of(g) is not null))
        {
            var pts = Groups.MembersOf(m, group.Id).Select(m.Get).OfType<Entity>().SelectMany(PointsOf).ToList();
            // An instance with no points, such as one made only of annotations, is never near.
            if (pts.Count == 0) continue;
            // The footprint is widened by 1.5 model units on every side. A wall whose box lies
            // within that margin of the instance's box still counts as near.
            double x0 = pts.Min(p => p.X) - 1.5, x1 = pts.Max(p => p.X) + 1.5,
                y0 = pts.Min(p => p.Y) - 1.5, y1 = pts.Max(p => p.Y) + 1.5;
            if (walls.Any(w => Math.Max(w.P.X, w.Q.X) >= x0 && Math.Min(w.P.X, w.Q.X) <= x1
                && Math.Max(w.P.Y, w.Q.Y) >= y0 && Math.Min(w.P.Y, w.Q.Y) <= y1)) keep.Add(group.Id);
        }
        return keep;
    }

    // True when a straight wall of an instance only had its ends moved along by walls outside
    // the instance it is joined to: its ends are put where its line meets those walls, and
    // the change is not carried to the other instances.
    private static bool FollowsLimit(ICommandContext ctx, IEdit edit, Change<Entity> c)
    {
        var m = ctx.Model;
        if (c.Before is not { } o || c.After is not { } a || o.Attrs["start"] is not JsonArray
            || o.Attrs["end"] is not JsonArray || a.Attrs["start"] is not JsonArray || a.Attrs["end"] is not JsonArray
            || Groups.Of(m, c.Id) is not { } group || Of(group) is null) return false;
        var curve = PathCurve.Of(a);
        if (curve.IsArc) return false;
        var qo = o.CloneAttrs(); var na = a.CloneAttrs();
        JsonObject qa = qo, qb = na;
        foreach (var q in new[] { "start", "end" }) { qa.Remove(q); qb.Remove(q); }
        // Apart from its start and end, the wall must be unchanged. Any other edit makes it a real
        // change that is carried.
        if (!JsonNode.DeepEquals(qo, na)) return false;
        var d = Joins.End(o) - Joins.Start(o);
        if (d.Length < 1e-9) return false;
        var side = d.Normalized();
        var start = Joins.Start(a) - Joins.Start(o);
        var end = Joins.End(a) - Joins.End(o);
        // Both ends moved by the same vector means the whole wall was moved, not limited.
        if (start.Length > 1e-9 && (start - end).Length < 1e-9) return false;
        bool joined = false;
        var moves = new List<(string K, Vec2 P)>();
        foreach (var (key, end2) in new[] { ("start", 0), ("end", 1) })
        {
            var was = end2 == 0 ? Joins.Start(o) : Joins.End(o);
            var now = end2 == 0 ? Joins.Start(a) : Joins.End(a);
            // An end that did not move is skipped. At least one end must have moved for the method
            // to return true.
            if ((now - was).Length < 1e-9) continue;
            joined = true;
            // Every moved end must be joined to an outside wall that this edit joined or changed.
            // Otherwise the move was the user's own.
            if (LimitAt(m, edit, c.Id, group.Id, end2) is not { } wall) return false;
            // An end that moved only along the wall's own line is accepted as it is.
            if (Math.Abs(Vec2.Cross(side, now - was)) < 1e-6) continue;
            // A sideways end shift is only accepted when the wall it is limited by itself changed
            // in this edit.
            if (!edit.EntityChanges.Any(x => x.Id == wall.Id)) return false;
            var axis = Joins.End(wall) - Joins.Start(wall);
            double den = Vec2.Cross(side, axis.Normalized());
            // A limiting wall parallel to this wall gives no intersection, so the move is treated
            // as a real change.
            if (Math.Abs(den) < 1e-6) return false;
            // The end is put where this wall's original line meets the limiting wall's line. It
            // slides along the wall's own direction so the wall stays straight.
            moves.Add((key, was + side * (Vec2.Cross(Joins.Start(wall) - was, axis.Normalized()) / den)));
        }
        if (!joined) return false;
        if (moves.Count > 0)
        {
            var attrsA = a.CloneAttrs();
            foreach (var (key, p) in moves)
                attrsA[key] = new JsonArray(p.X, p.Y);
            ctx.Replace(a.With(attrs: attrsA));
        }
        return true;
    }

    // The wall outside the instance joined at one end of a member, whose join was made by
    // this edit or which this edit changed.
    private static Entity? LimitAt(IModelView m, IEdit edit, string member, string group, int end)
    {
        // These are the connection tags a join stores for each end of a member.
        var tag = end == 0 ? "ATSTART" : "ATEND";
        var changed = edit.RelationChanges;
        // Joins removed by this edit are checked as well, so a limit whose join was just replaced
        // is still found.
        var gone = changed.Where(x => x.Before is { } a && a.Class == "IfcRelConnectsPathElements"
            && x.After is null && x.Before.Touches(member)).Select(x => x.Before!);
        foreach (var r in Joins.Of(m, member).Concat(gone))
        {
            // The tag is read from the connection attribute that belongs to the member's role in
            // the join, relating or related.
            if ((string?)r.Attrs?[r.Relating == member ? "relatingConnection" : "relatedConnection"] != tag) continue;
            if (m.Get(Joins.Other(r, member)) is not { } o || Groups.Of(m, o.Id)?.Id == group) continue;
            // A join created by this edit is a limit on its own. An older join counts only if its
            // other wall was also changed.
            if (changed.Any(x => x.Id == r.Id && x.Before is null)) return o;
            if (edit.EntityChanges.Any(x => x.Id == o.Id)) return o;
        }
        return null;
    }

    // The joins of an instance's walls to walls outside it: joins that no longer hold are
    // removed, T-joins are made again, and the free ends are stopped at the storey's walls.
    private static void StopInnerWalls(ICommandContext ctx, Entity group)
    {
        var m = ctx.Model;
        if (Of(group) is null || ctx.Services.Get<IPathElements>() is not { } modules) return;
        var members = Groups.MembersOf(m, group.Id).ToHashSet();
        foreach (var id in members)
        {
            if (m.Get(id) is not { } e || !modules.IsPath(e.Class)
                || e.Attrs["start"] is not JsonArray || e.Attrs["end"] is not JsonArray) continue;
            foreach (var r in Joins.Of(m, id).ToList())
            {
                var other = Joins.Other(r, id);
                // Joins between two members of the same instance are carried with the instance and
                // left alone here.
                if (members.Contains(other)) continue;        // a join inside the instance
                var join = Joins.Compute(m, r, modules, out var _);
                // A join whose geometry no longer resolves is dropped.
                if (join is null) { ctx.RemoveRelation(r.Id); continue; }
                // Each join is redone only from the related side, so it is not handled twice. A
                // join to another instance is not redone.
                if (r.Related[0] != id
                    || m.Get(other) is not { } wall || InInstance(m, other)) continue;
                if ((string?)r.Attrs?[KindKey] != "T") continue;
                var a = join.B.Connection == Connection.AtStart ? join.B.Wall.Start : join.B.Wall.End;
                var b = join.B.Connection == Connection.AtStart ? Joins.Start(m.Get(id)!) : Joins.End(m.Get(id)!);
                // A stopping join whose joining end already sits on the wall it stops at is left
                // as it is.
                if (Joins.Stops(r) && (a - b).Length <= 1e-9) continue;
                // The T-join is redone as a butt join from the outside wall to the member.
                Joins.Join(ctx, modules, wall, m.Get(id)!, JoinStyle.Butt, null, true, false);
            }
            // Free ends stop at the storey's walls of the same class outside any instance.
            if (Spatial.StoreyOf(m, id) is { } into)
            {
                // Free ends are stopped only at walls of the same class on the member's storey
                // that are outside every instance and have no stored body.
                var hosts = m.RelatedOf(into.Id, "IfcRelContainedInSpatialStructure")
                    .Where(w => w.Class == e.Class && !InInstance(m, w.Id) && !StoredBodies.Has(w)).ToList();
                foreach (var end in new[] { 0, 1 })
                    if (!Joins.JoinedEnds(m, m.Get(id)!)[end])
                        Joins.Stop(ctx, modules, m.Get(id)!, end, hosts);
            }
        }
    }

    // The joins between the members of the given instances and walls outside them are
    // removed, except to walls moving along.
    public static void Leaving(ICommandContext ctx, IEnumerable<string> groups, IReadOnlySet<string> moving)
    {
        var m = ctx.Model;
        foreach (var gid in groups)
        {
            if (m.Get(gid) is not { } g || Of(g) is null) continue;
            var members = Groups.MembersOf(m, gid).ToHashSet();
            foreach (var id in members)
                foreach (var r in Joins.Of(m, id).ToList())
                {
                    var other = Joins.Other(r, id);
                    // A join is kept if both ends are in the same instance or the other wall moves
                    // along with it. Every other join is removed.
                    if (!members.Contains(other) && !moving.Contains(other)) ctx.RemoveRelation(r.Id);
                }
        }
    }

    // The source instance's changed members carried to every other instance of its component:
    // copied over with the placement between the two, replacing the twins' old copies under
    // their ids, joined to the members the twin keeps and moved to the twin's storey and level.
    private static List<string> Carry(ICommandContext ctx, Entity source, IReadOnlySet<string> changedMembers)
    {
        var carried = new List<string>();
        var m = ctx.Model;
        // The element commands are reached through the module catalog. Without it, carrying cannot
        // run and the whole edit fails.
        var modules = (ctx.Services as ModuleCatalog) ?? throw new CommandException("The modules are not at hand.");
        var xf = Xf(source);
        var all = Groups.MembersOf(m, source.Id).ToList();
        // The keys are given before any twin is compared. A member without a key would count as
        // missing from every twin and be copied again each time.
        foreach (var id in all)                 // every member and what it hosts gets a key to match its twins by
            if (m.Get(id) is { } me)
            {
                // A member that can no longer be part of a component stops the whole edit rather
                // than being carried.
                if (!Takes(m, me)) throw new CommandException($"„{me.Name}” cannot be part of a component: references from a file cannot.");
                GiveKey(ctx, me);
                foreach (var rel in HostedBy(m, id).ToList()) GiveKey(ctx, rel);
            }
        foreach (var h in Instances(m, Of(source)!).Where(g => g.Id != source.Id).ToList())
        {
            var xfh = Xf(h);
            var thereAll = Groups.MembersOf(m, h.Id).Select(m.Get).OfType<Entity>().ToList();
            var storey = thereAll.Select(e => Spatial.StoreyOf(m, e.Id)?.Id).FirstOrDefault(s => s is not null);
            var keys = all.Select(id => m.Get(id)?.Str(MemberKey)).ToHashSet();
            var there = thereAll.Select(e => e.Str(MemberKey)).ToHashSet();
            // Copied over: the members the edit changed and the ones the twin lacks.
            var toCopy = all.Where(id => changedMembers.Contains(id) || !there.Contains(m.Get(id)?.Str(MemberKey))).ToList();
            var carriedKeys = toCopy.Select(id => m.Get(id)?.Str(MemberKey)).ToHashSet();
            // Replaced: the twin's copies of those, and what the source no longer has.
            var old = thereAll.Where(e => carriedKeys.Contains(e.Str(MemberKey)) || !keys.Contains(e.Str(MemberKey))).ToList();
            if (toCopy.Count == 0 && old.Count == 0) continue;
            carried.Add(h.Id);

            var res = ElementTransform.Run(ctx, new JsonObject
                { ["ids"] = new JsonArray([.. toCopy.Select(x => (JsonNode)x)]), ["op"] = "copy" },
                Between(xf, xfh), null);
            var copies = res.Copies;
            // Twin members that survive are looked up by key, so joins and id rewrites can point
            // to them.
            var stayed = thereAll.Where(e => !old.Contains(e) && e.Str(MemberKey) is not null)
                .ToDictionary(e => e.Str(MemberKey)!, e => e.Id);
            // Any end that was not copied must have a surviving twin. Joins whose ends fail that
            // test are filtered out just before this is used.
            string Twin(string id) => copies.TryGetValue(id, out var copy) ? copy : stayed[m.Get(id)!.Str(MemberKey)!];

            // Joins of the copied members to members the twin keeps are made between the twin's own.
            foreach (var rel in copies.Keys.SelectMany(id => m.RelationsOf(id, "IfcRelConnectsPathElements")).DistinctBy(r => r.Id).ToList())
            {
                var ends = rel.Related.Append(rel.Relating).ToList();
                // A join between two copies is already made by the copy operation, so only mixed
                // joins are rebuilt here.
                if (ends.All(copies.ContainsKey)) continue;
                if (!ends.All(x => copies.ContainsKey(x) || (m.Get(x)?.Str(MemberKey) is { } k && stayed.ContainsKey(k)))) continue;
                ctx.AddRelation(new Relation(ctx.NewId(), rel.Class, Twin(rel.Relating),
                    [.. rel.Related.Select(Twin)], rel.Attrs?.DeepClone() as JsonObject));
            }

            // The copies are moved onto the twin's storey, taken from the first twin member that
            // has one. A twin with no member on a storey keeps the copies where they were placed.
            if (storey is not null && m.Get(storey) is { } up)
                StoreyMove.Move(ctx, [.. copies.Values.Select(m.Get).OfType<Entity>()
                    .Where(e => Spatial.StoreyOf(m, e.Id) is { } s && s.Id != storey)], up, "storey");
            EditRelations.RelateAll((IEdit)ctx, "IfcRelAssignsToGroup", h.Id, copies.Values);

            // A copy takes over the id of the old member it replaces, and so do the openings it hosts.
            var keep = new Dictionary<string, string>();
            foreach (var (from, to) in copies)
            {
                var key = m.Get(from)?.Str(MemberKey);
                if (key is null || old.FirstOrDefault(e => e.Str(MemberKey) == key) is not { } was) continue;
                keep[to] = was.Id;
                var wasHosted = HostedBy(m, was.Id).Where(x => x.Str(MemberKey) is not null)
                    .ToDictionary(x => x.Str(MemberKey)!, x => x.Id);
                foreach (var hosted in HostedBy(m, to).ToList())
                    if (hosted.Str(MemberKey) is { } hk && wasHosted.TryGetValue(hk, out var wasId)) keep[hosted.Id] = wasId;
            }
            var worked = old.Select(e => e.Id).ToList();
            var works = old.SelectMany(e => DependentsOf(ctx, e)).Distinct().ToList();
            // The old members are deleted through the element delete command, and then anything
            // still left that depended on them is removed.
            modules.Command("element.delete").Handler!(ctx, new JsonObject { ["ids"] = new JsonArray([.. worked.Select(x => (JsonNode)x)]) });
            foreach (var id in works) if (m.Get(id) is not null) ctx.Remove(id);

            // The ids of the source's members as they are named in the twin.
            var names = new Dictionary<string, string>(keep);
            foreach (var (from, to) in copies)
            {
                if (keep.TryGetValue(to, out var kept)) names[from] = kept;
                var copyHosted = HostedBy(m, to).Where(x => x.Str(MemberKey) is not null)
                    .ToDictionary(x => x.Str(MemberKey)!, x => keep.GetValueOrDefault(x.Id, x.Id));
                foreach (var hosted in HostedBy(m, from).ToList())
                    if (hosted.Str(MemberKey) is { } hk && copyHosted.TryGetValue(hk, out var on)) names[hosted.Id] = on;
            }
            foreach (var e in all.Select(m.Get).OfType<Entity>())
                if (!names.ContainsKey(e.Id) && e.Str(MemberKey) is { } key && stayed.TryGetValue(key, out var stays)) names[e.Id] = stays;
            // A copy that replaces an old member is recreated under the old id after the old one
            // is deleted. Order matters, because Rename adds an entity with that id.
            foreach (var (copy, was) in keep) Rename(ctx, copy, was, names);
            foreach (var c in copies.Values.Where(x => !keep.ContainsKey(x)))
                if (m.Get(c) is { } fresh) Reword(ctx, fresh, names);
            // Room openings hosted by the carried walls can name source ids, so they are rewritten
            // too.
            foreach (var id in copies.Values.Select(x => keep.GetValueOrDefault(x, x)).SelectMany(x => HostedBy(m, x).ToList())
                         .Where(x => x.Str("roomOpening") is not null).Select(x => x.Id).ToList())
                if (m.Get(id) is { } openingHere) Reword(ctx, openingHere, names);

            // Up or down to the twin's own level.
            foreach (var id in copies.Values.Select(x => keep.GetValueOrDefault(x, x)))
            {
                // The difference in rise between the twin and the source is applied once to each
                // carried member.
                var rise = xfh[2] - xf[2];
                if (Math.Abs(rise) > 1e-9 && m.Get(id) is { } lifted) ElementRise.Lift(ctx, lifted, rise);
            }
        }
        return carried;
    }

    // The ids an entity's attributes name, replaced by the given ones.
    private static void Reword(ICommandContext ctx, Entity e, IReadOnlyDictionary<string, string> names)
    {
        var json = e.Attrs.ToJsonString();
        var t = json;
        // This is a plain ordinal substring replace over the serialised attributes, so any id that
        // appears as text inside another value is replaced as well.
        foreach (var (from, to) in names) t = t.Replace(from, to, StringComparison.Ordinal);
        if (t != json)
            ctx.Replace(e.With(attrs: JsonNode.Parse(t)!.AsObject()));
    }

    private static void Rename(ICommandContext ctx, string from, string to,
                               IReadOnlyDictionary<string, string> names)
    {
        var m = ctx.Model;
        if (m.Get(from) is not { } e) return;
        // The relations are captured before the entity is removed and are re-added with the new id
        // in place of the old one.
        var old = m.RelationsOf(from).ToList();
        foreach (var r in old) ctx.RemoveRelation(r.Id);
        // The entity is removed and then added again under the new id, because ids are part of the
        // entity and are not changed in place.
        ctx.Remove(from);
        var json = e.Attrs.ToJsonString();
        foreach (var (k, v) in names) json = json.Replace(k, v, StringComparison.Ordinal);
        ctx.Add(new Entity(to, e.Class, e.Name, JsonNode.Parse(json)!.AsObject(), e.PredefinedType));
        foreach (var r in old)
            ctx.AddRelation(r with { Relating = r.Relating == from ? to : r.Relating,
                Related = r.Related.Select(x => x == from ? to : x).ToList() });
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Component", [], "#888888", "resource", false));

        r.Command("component.make", "Make component", (ctx, a) =>
        {
            var (pick, stay) = Groups.Expand(ctx.Model, Driven.Rest(Args.Ids(a), Driven.Before(ctx,
                new DrivenEdit("component.make", Args.Ids(a), a))));
            var apartment = (string?)a[KindKey] == UnitKind;
            var selected = pick.Select(ctx.Model.Get).OfType<Entity>().ToList();
            // An opening or filling must come with its wall, because hosted elements are carried
            // through their host.
            if (selected.FirstOrDefault(e => Hosts(ctx.Model, e) is { } wall
                && !selected.Any(x => x.Id == wall.Id)) is { } stray)
                throw new CommandException($"„{stray.Name}” is in a wall that is not selected: select the wall too, or let a room carry it.");
            // Hosted elements are left out of the group. They gain keys through their wall below.
            var entities = selected.Where(e => Hosts(ctx.Model, e) is null).ToList();
            pick = entities.Select(e => e.Id).ToList();
            if (entities.Count == 0)
                throw new CommandException(apartment
                    ? "Select the apartment's walls, rooms and furniture to make an apartment type."
                    : "Select walls, floors, rooms or Studio solids to make a component.");
            if (entities.FirstOrDefault(e => !Takes(ctx.Model, e)) is { } reference)
                throw new CommandException(apartment
                    ? $"„{reference.Name}” cannot be part of an apartment type: references from a file cannot."
                    : $"„{reference.Name}” cannot be part of a component: references from a file cannot.");
            // Neither a group being split up nor any group of the selection may already be an
            // instance.
            if (stay.Select(ctx.Model.Get).OfType<Entity>()
                .Concat(entities.Select(e => Groups.Of(ctx.Model, e.Id)).OfType<Entity>())
                .FirstOrDefault(g => Of(g) is not null) is { } already)
                throw new CommandException($"„{already.Name}” is already an instance of a component.");

            var given = (string?)a["name"];
            var name = given is { Length: > 0 } ? given : NextName(ctx.Model, apartment);
            var component = new Entity(ctx.NewId(), Class, name,
                apartment ? new() { [KindKey] = UnitKind } : new());
            ctx.Add(component);

            // Groups.Make returning null means nothing could be grouped, which is reported as
            // elements not on a storey.
            var instance = Groups.Make(ctx, name, pick) ?? throw new CommandException("Select elements placed on a storey to make a component.");
            Groups.DropEmpty(ctx, stay);

            // Each member and what it hosts gets its key.
            foreach (var e in entities)
            {
                var json = e.CloneAttrs();
                json[MemberKey] = ctx.NewId();
                ctx.Replace(e.With(attrs: json));
                foreach (var rel in HostedBy(ctx.Model, e.Id).ToList()) GiveKey(ctx, rel);
            }

            // Drafting selected on a plan becomes the instance's detail.
            var set = ((string?)a[DetailSetKey])?.Trim();
            var detail = set is { Length: > 0 } ? set : "Details";
            // Only drafting drawn on a plan becomes a detail here. Section and elevation drafting
            // needs a side, which is set in component.addDetail.
            foreach (var v in entities.Where(e => e.Class == "IfcAnnotation"
                && DetailKinds.Contains(e.PredefinedType)
                && e.Str("viewId") is string on && on != DetailView
                && (Views.Find(ctx.Model, on)?.Str(KindKey) ?? "") == "plan"))
            {
                if (ctx.Model.Get(v.Id) is not { } e) continue;
                var attrs = e.CloneAttrs();
                attrs[DetailSetKey] = detail;
                attrs[DetailFromKey] = e.Str("viewId");
                attrs["viewId"] = DetailView;
                ctx.Replace(e.With(attrs: attrs));
            }

            var points = entities.Where(e => e.Class != "IfcAnnotation").ToList();
            // The instance origin is the mean of the non-annotation points, or of all the points
            // when there are only annotations. With none, it is (0, 0).
            var middle = Middle(ctx, points.Count > 0 ? points : entities);
            var transform = instance.CloneAttrs();
            transform[Key] = component.Id;
            transform[XfKey] = Write([middle.X, middle.Y, 0, 0, 0]);
            ctx.Replace(instance.With(attrs: transform));
            return new JsonObject { ["id"] = instance.Id, [Key] = component.Id };
        });

        // The instance becomes the only instance of a new component of its own.
        r.Command("component.makeUnique", "Make unique", (ctx, a) =>
        {
            // A driven handler that took over the edit ends the command without making anything.
            if (Driven.Before(ctx, new DrivenEdit("component.makeUnique", Args.Ids(a), a)).Handled.Count > 0)
                return null;
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { } whole || whole.Class != "IfcGroup" || Of(whole) is null)
                throw new CommandException("Select an instance of a component.");
            var source = ctx.Model.Get(Of(whole)!);
            var name = (source?.Name ?? whole.Name) + " (unique)";
            var typeId = ctx.NewId();
            var type = new Entity(typeId, Class, name,
                source?.Str(KindKey) is { } unitKind ? new() { [KindKey] = unitKind } : new());
            ctx.Add(type);
            var moved = whole.CloneAttrs();
            moved[Key] = typeId;
            // The instance is renamed after its new component and stays in place. Its members and
            // keys are left as they are.
            ctx.Replace(new Entity(whole.Id, whole.Class, name, moved, whole.PredefinedType));
            return new JsonObject { [Key] = typeId };
        });

        r.Command("component.addDetail", "Add to detail set", (ctx, a) =>
        {
            var m = ctx.Model;
            if (m.Get((string?)a["id"] ?? "") is not { } group || group.Class != "IfcGroup" || Of(group) is null)
                throw new CommandException("Open or select an instance of a component to add details to it.");
            var name = ((string?)a["set"])?.Trim();
            // A set name must be 1 to 80 characters after trimming.
            if (name is not { Length: > 0 and <= 80 }) throw new CommandException("A detail set needs a name.");
            var ids = Args.Ids(a).Where(x => x != group.Id).ToList();
            if (ids.Count == 0) throw new CommandException("Select the 2D drafting to add to the detail set.");
            var names = new List<string>();
            var sidesDone = new Dictionary<string, (string side, double cross, double up, double sign)>();
            foreach (var id in ids)
            {
                if (m.Get(id) is not { } e) continue;
                // Drafting already on the detail view keeps its stored side and frame, and only
                // its set name changes.
                var drawing = e.Str("viewId") is { } viewId && viewId != DetailView ? Views.Find(m, viewId) : null;
                var kind = drawing?.Str(KindKey) ?? "plan";
                if (e.Class != "IfcAnnotation" || !DetailKinds.Contains(e.PredefinedType)
                    || (e.Str("viewId") != DetailView && (drawing is null || kind is not ("plan" or "section" or "elevation"))))
                    throw new CommandException($"„{e.Name}” cannot be in a detail set: only 2D drafting drawn on a plan, a section or an elevation can (lines, hatches, texts, symbols, tags, dimensions).");
                if (Groups.Of(m, id) is { } would && would.Id != group.Id && Of(would) is not null)
                    throw new CommandException($"„{e.Name}” is in another instance.");
                var attrs = e.CloneAttrs();
                attrs[DetailSetKey] = name;
                if (drawing is not null && kind != "plan")
                {
                    // A detail on a section or an elevation is of the side of the instance the view looks square at.
                    if (!sidesDone.TryGetValue(drawing.Id, out var side))
                    {
                        // A side is worked out once for each drawing, so all drafting from one
                        // drawing is given the same side and frame.
                        var found = Views.SpecOf(ctx.Query, drawing) is { } spec ? SideMap(m, group, spec.Frame) : null;
                        if (found is not { } f)
                            throw new CommandException($"„{drawing.Name}” does not look square at a side of the instance (its front, back, left or right): a detail in a section or an elevation is drawn on one of them.");
                        sidesDone[drawing.Id] = side = f;
                    }
                    attrs[DetailSideKey] = side.side;
                    // The frame is rounded like Write, and the sign is stored as ±1.
                    attrs[DetailFrameKey] = new JsonArray(Math.Round(side.cross, 9), Math.Round(side.up, 9), side.sign);
                }
                if (drawing is not null) { attrs[DetailFromKey] = drawing.Id; attrs["viewId"] = DetailView; }
                ctx.Replace(e.With(attrs: attrs));
                names.Add(id);
            }
            // The drafting moves into the instance; groups it leaves empty are dropped.
            var bare = names.Select(id => Groups.Of(m, id)?.Id).OfType<string>().Where(gid => gid != group.Id)
                .Distinct().ToList();
            // Drafting already in this instance is not assigned again.
            var back = names.Where(id => Groups.Of(m, id)?.Id != group.Id).ToList();
            if (back.Count > 0) EditRelations.RelateAll((IEdit)ctx, "IfcRelAssignsToGroup", group.Id, back);
            Groups.DropEmpty(ctx, bare);
            return new JsonObject { ["set"] = name };
        });

        r.Command("component.rename", "Rename component", (ctx, a) =>
        {
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { } component || component.Class != Class)
                throw new CommandException("There is no such component.");
            if (((string?)a["name"])?.Trim() is not { Length: > 0 } name)
                throw new CommandException("A component needs a name.");
            ctx.Replace(new Entity(component.Id, component.Class, name, component.CloneAttrs(), component.PredefinedType));
            foreach (var g in Instances(ctx.Model, component.Id).ToList())
                ctx.Replace(new Entity(g.Id, g.Class, name, g.CloneAttrs(), g.PredefinedType));    // the instances carry the component's name
            return null;
        });

        r.Query("component.list", static (q, _) =>
        {
            var components = q.Model.OfClass(Class).OrderBy(c => c.Name);
            return new JsonArray([.. components.Select(c =>
            {
                var members = Instances(q.Model, c.Id).ToList();
                return (JsonNode)new JsonObject
                {
                    ["id"] = c.Id, ["name"] = c.Name, [KindKey] = c.Str(KindKey),
                    ["instances"] = new JsonArray([.. members.Select(g => (JsonNode)g.Id)]),
                    ["members"] = members.Select(g => Groups.MembersOf(q.Model, g.Id).Count()).FirstOrDefault(),
                    ["detailSets"] = new JsonArray([.. DetailSets(q.Model, c.Id).Select(x => (JsonNode)x)])
                };
            })]);
        });
    }

    // The average of the entities' points.
    private static Vec2 Middle(ICommandContext ctx, List<Entity> entities)
    {
        var pts = entities.SelectMany(PointsOf).ToList();
        return pts.Count == 0 ? new(0, 0) : new(pts.Average(p => p.X), pts.Average(p => p.Y));
    }

    private static IEnumerable<Vec2> PointsOf(Entity e)
    {
        if (Args.TryPoint(e.Attrs["start"]) is { } s) yield return s;
        if (Args.TryPoint(e.Attrs["end"]) is { } w) yield return w;
        foreach (var key in new[] { "contour", "outline" }) foreach (var p in Args.StoredPoints(e.Attrs[key])) yield return p;
        if (Args.TryPoint(e.Attrs["at"]) is { } a) yield return a;
    }

    private static string NextName(IModelView m, bool unit)
    {
        var taken = m.OfClass(Class).Select(c => c.Name).ToHashSet();
        var word = unit ? "Apartment type" : "Component";
        // This finds the lowest free number. For example, with "Component 1" and "Component 3"
        // taken, it returns "Component 2".
        for (int n = 1; ; n++) if (!taken.Contains($"{word} {n}")) return $"{word} {n}";
    }

    // The four sides of an instance and their normals in the instance's own axes.
    public static readonly (string Side, Vec2 Normal)[] Sides =
    [
        ("front", new(0, 1)), ("back", new(0, -1)), ("left", new(1, 0)), ("right", new(-1, 0))
    ];

    // The annotation kinds that can be kept as detail drafting.
    private static readonly string[] DetailKinds = ["DRAFT", "TEXT", "SYMBOL", "TAG", "DIMENSION"];
}
