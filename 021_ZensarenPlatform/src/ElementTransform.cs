using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using static Zensaren.Platform.Components;

namespace Zensaren.Platform;

/// <summary>
/// The shared part of the placement commands: move, copy, rotate or mirror the selected elements and groups; what
/// moved and what was made comes back in the reply for the CLI to report.
///
///   element.transform { ids: [id], op: move|copy|rotate|mirror, by?, up?, rise?, center?, angle?, a?, b?, world?, frame?, copy? }
///
/// A copy keeps the originals and adds transformed copies. An element hosted by another rides along through the
/// <see cref="IHostedPlacement"/> that handles it, a part id goes to the <see cref="IPartPlacement"/> that knows it,
/// and the <see cref="ITransformFollowers"/> settle what follows the change.
/// </summary>
public static class ElementTransform
{
    /// <summary>
    /// Run after a transform: the moved and copied path elements join again onto what they meet.
    /// <paramref name="together"/> names further elements that count as moving with them: joins wholly among the
    /// moving elements are left as placed rather than refreshed.
    /// </summary>
    public static void JoinWhatMeets(ICommandContext ctx, Result r,
                                     IReadOnlySet<string>? together = null)
    {
        var paths = ctx.Services.Get<IPathElements>();
        if (paths is null) return;
        var units = Components.InstanceMemberIds(ctx.Model).ToHashSet();
        // Members of group instances are left out, as their joins follow the group rather than the
        // moved element.
        var moved = r.Moved.Where(id => PathsWithEnds(id) && !units.Contains(id)).ToList();
        var copied = r.Copies.Values.Where(id => PathsWithEnds(id) && !units.Contains(id)).ToList();
        if (moved.Count == 0 && copied.Count == 0) return;
        // A copy of an imported path element without a join setting of its own joins automatically.
        foreach (var id in copied)
        {
            var c = ctx.Model.Get(id);
            // An imported copy that already carries its own join setting keeps it.
            if (c is null || c.Attrs["imported"] is null || c.Attrs["autoJoin"] is not null) continue;
            var a = c.CloneAttrs();
            Joins.SetAuto(a, c, true, true);
            ctx.Replace(c.With(attrs: a));
        }
        // Joins are judged against everything moving together, group members included, so joins
        // among them stay as placed.
        var with = r.Moved.Concat(r.Copies.Values).Concat(together ?? Enumerable.Empty<string>()).Concat(units).ToHashSet();
        // The moved elements that were not imported refresh their joins, bar those wholly among the moving ones.
        var heal = moved.Where(id => ctx.Model.Get(id).Attrs["imported"] is null).ToList();
        // A join is refreshed unless its relating element and all related ones are moving
        // together; a failed refresh leaves the command running.
        try { Joins.Refresh(ctx, paths, heal, j => !with.Contains(j.Relating) || !j.Related.All(with.Contains)); }
        catch (CommandException) { }
        // One refusal record is shared across the loop, so a join one element declined is seen by
        // the next.
        var refused = new Dictionary<string, double>();
        foreach (var id in moved.Concat(copied))
        {
            // A join that cannot be made for one element does not stop the others.
            try { Joins.Auto(ctx, paths, id, JoinStyle.Mitre, with, refused); }
            catch (CommandException) { }
        }

        bool PathsWithEnds(string id) =>
            ctx.Model.Get(id) is { } e && paths.IsPath(e.Class)
            && e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray;
    }

    /// <summary>Each <c>ids</c> entry is an element id or a named group (its members are transformed; a copied group is re-formed from the copies). Returns what was made, the copy of each source and of each group, and what moved.</summary>
    public static Result Run(ICommandContext ctx, JsonObject a, Placement2D? given = null,
                             IReadOnlySet<string>? keepLinks = null)
    {
        var (entityIds, groupIds) = Groups.Expand(ctx.Model, Args.Ids(a));
        var op = (string?)a["op"] ?? "move";
        // A world move carries `world: [x, y, up]`; its third value raises the elements that move in model axes.
        var carry = a["world"] is JsonArray once && once.Count >= 2 ? once : null;
        // `up` counts only for a move or a copy; a rotate or mirror never raises.
        var up = op is "move" or "copy" ? Json.Number(a["up"]) ?? 0 : 0;
        // An explicit `rise` wins, then the world carry's third value, then `up`; so a world move
        // of [1, 2, 0.5] with no `rise` raises by 0.5.
        var rise = Json.Number(a["rise"]) ?? (carry is { Count: >= 3 } ? Json.Number(carry[2]) : null) ?? up;
        // A drawing-plane frame (origin, right, up) the edit was made in, as in a section or an elevation.
        var frame = a["frame"] is JsonObject fr
            && Args.TryPoint3(fr["right"], true) is { } fr0 && Args.TryPoint3(fr["up"], true) is { } fr1
            ? ((Vec3 o, Vec3 r, Vec3 u)?)((Args.TryPoint3(fr["origin"], true).GetValueOrDefault(), fr0, fr1)) : null;
        if (given is null && frame is not null && op is "move" or "copy" && carry is null)
        {
            var d = ArgPoint(a["by"], "displacement");
            // The drawing-plane displacement maps onto model axes: by (2, 1) with right (1, 0, 0)
            // and up (0, 0, 1) carries (2, 0, 1), and the Z of 1 becomes the rise unless `rise` is
            // given.
            var delta = frame.Value.r * d.X + frame.Value.u * d.Y;
            carry = new JsonArray(delta.X, delta.Y, delta.Z);
            rise = Json.Number(a["rise"]) ?? delta.Z;
        }
        // Precedence: `op is "move" or "copy" && carry is null` binds as `op is ("move" or
        // "copy")`, so a rotate or mirror in a frame never builds a carry here; only a frame move
        // or copy does.
        var t = given ?? op switch
        {
            "move" or "copy" => Placement2D.Move(ArgPoint(a["by"], "displacement"), rise),
            "rotate" => Placement2D.Rotate(ArgPoint(a["center"], "centre"), (Json.Number(a["angle"]) ?? 0) * Math.PI / 180),
            "mirror" when ArgPoint(a["a"], "mirror line's start") - ArgPoint(a["b"], "mirror line's end") is var axis
                && axis.Length >= 1e-9 => Placement2D.Mirror(ArgPoint(a["a"], "start"), ArgPoint(a["b"], "end")),
            "mirror" => throw new CommandException("A mirror line needs two different points."),
            _ => throw new CommandException($"„{op}” is not move, copy, rotate or mirror.")
        };
        // A move following a link drove the entities the link drives; the rest of the selection is this move's.
        var copy = op == "copy" || a["copy"] is JsonValue cv && cv.TryGetValue<bool>(out var c0) && c0;
        // The link edit sees the raw ids and arguments, before groups are expanded, so it can
        // claim whole groups as well as elements.
        var driven = Driven.Before(ctx, new DrivenEdit("element.transform", Args.Ids(a), a) { Transform = t, Up = up, Copy = copy });
        if (driven.Handled.Count > 0)
        {
            (entityIds, groupIds) = Groups.Expand(ctx.Model, Driven.Rest(Args.Ids(a), driven));
            entityIds = Driven.Rest(entityIds, driven);
        }
        var elements = entityIds.Select(id => ctx.Model.Get(id)).OfType<Entity>().ToList();
        // A project, site, building or storey is the frame the plan axes hang in, not a thing that moves.
        elements = elements.Where(e => e.Class is not ("IfcProject" or "IfcSite" or "IfcBuilding" or "IfcBuildingStorey")).ToList();
        // In a drawing-plane frame or a world move, elements off the view (and part ids) move in model axes (inModel)
        // and a world move's third value raises them.
        var inModel = (Placement2D?)null;
        var riseBonus = 0.0;
        if (given is null && (frame.HasValue || carry is not null && op is "move" or "copy"))
        {
            // A missing entity counts as off the view, since a part id has no view of its own.
            var offView = elements.Any(e => !OnView(e)) || entityIds.Any(id => ctx.Model.Get(id) is null);
            switch (op)
            {
                case "move" or "copy":
                    inModel = Placement2D.Move(Args.PointOf(carry), rise);
                    riseBonus = carry is { Count: >= 3 } ? Json.Number(carry[2]) ?? 0 : 0;
                    break;
                case "rotate" when offView:
                    throw new CommandException("Elements turn in a plan or in 3D: in a section or an elevation a turn would tip them over (drafted shapes turn here).");
                case "mirror" when offView && frame is { } view:
                    var axisA = ArgPoint(a["a"], "start");
                    var axisB = ArgPoint(a["b"], "end");
                    var axisDir = axisB - axisA;
                    var moveD = new Vec2(view.r.X, view.r.Y);
                    // The mirror line must run vertically in the view: its X spread may be at most
                    // a thousandth of its length, and a view with no horizontal right axis cannot
                    // map it.
                    if (Math.Abs(axisDir.X) > 1e-3 * axisDir.Length || moveD.Length < 1e-9)
                        throw new CommandException("In a section or an elevation, elements mirror about a vertical line (across the plane through it, square to the view).");
                    // The line's mean X is measured along the view's right axis from its origin;
                    // the model mirror plane runs through that point, square to the view.
                    var cent = new Vec2(view.o.X, view.o.Y) + moveD * ((axisA.X + axisB.X) / 2);
                    inModel = Placement2D.Mirror(cent, cent + new Vec2(-moveD.Y, moveD.X));
                    break;
            }
        }
        // Pins only block a move; a copy leaves the pinned originals in place.
        if (!copy) Pins.Refuse(elements);
        // An element hosted by another (one it fills, one it voids, or one a hosted placement names) rides its host.
        var hosting = ctx.Services.All<IHostedPlacement>().ToList();
        var unhosted = elements.Where(e => HostOf(e) is null).ToList();
        var moving = unhosted.Select(e => e.Id).ToHashSet();
        if (!copy) Components.Leaving(ctx, groupIds, moving);
        // An element whose host also moves is left out: it rides its host's placement and is not
        // moved twice.
        var hostedIds = elements.Where(e => HostOf(e) is { } h && !moving.Contains(h)).Select(e => e.Id).ToHashSet();
        // A hosted element whose host stays behind goes through its host's placement, unless a hosted element of the
        // selection fills it.
        var followsHost = elements.Where(e => hostedIds.Contains(e.Id)
            && !ctx.Model.RelatedOf(e.Id, "IfcRelFillsElement").Any(f => hostedIds.Contains(f.Id))).ToList();
        var made = new JsonArray();
        var copies = new Dictionary<string, string>();
        var groupCopies = new Dictionary<string, string>();
        var @in = inModel ?? t;
        var selected = elements.Select(e => e.Id).ToHashSet();
        // Each follower captures its state before anything is changed, since After compares with
        // how things stood.
        var before = ctx.Services.All<ITransformFollowers>().Select(f => (f, state: f.Before(ctx, moving, selected))).ToList();
        foreach (var e in unhosted)
        {
            // The model is read again per element, as an earlier placement in this loop may have
            // replaced it.
            if (ctx.Model.Get(e.Id) is not {} cur) continue;
            if (copy)
            {
                var c = Placement.Copy(ctx, cur, SideAware(ctx, cur, t));
                made.Add(c); copies[e.Id] = c;
            }
            else
            {
                var at = SideAware(ctx, cur, t);
                Placement.Transform(ctx, cur, at, moving);
                // A plane view's pins follow it.
                if (cur.Class == "ZensarenView" && cur.Str("kind") == "plane") Pins.FollowPlane(ctx, cur.Id, at, moving);
            }
        }
        // A hosted element is moved or copied by the placement that handles it.
        foreach (var own in ctx.Services.All<IHostedPlacement>())
        {
            var rides = followsHost.Where(e => own.Handles(ctx.Model, e)).ToList();
            if (rides.Count > 0)
                foreach (var c in own.Transform(ctx, rides, @in, copy)) made.Add(c);
        }
        // A copy's links are remapped onto the copies (see keepLinks).
        if (copy) CopyLinks.Remap(ctx, copies, keepLinks);
        // The followers settle what follows the change.
        foreach (var (f, state) in before)
            f.After(ctx, state, t, @in, moving, selected, copies);
        // A path join between copied elements is copied between their copies.
        if (copy)
            foreach (var j in copies.Keys.SelectMany(id => ctx.Model.RelationsOf(id, "IfcRelConnectsPathElements"))
                                    .DistinctBy(r => r.Id).Where(r => copies.ContainsKey(r.Relating)
                                        && r.Related.All(copies.ContainsKey)).ToList())
                ctx.AddRelation(new Relation(ctx.NewId(), j.Class, copies[j.Relating], [.. j.Related.Select(x => copies[x])], j.Attrs?.DeepClone() as JsonObject));
        if (copy)
            foreach (var gid in groupIds)
            {
                var g = ctx.Model.Get(gid);
                if (g is null) continue;
                // Groups.Make may give null, for example when none of the group's members were
                // copied; that group then gets no copy.
                var regrouped = Groups.Make(ctx, g.Name, [.. Groups.MembersOf(ctx.Model, gid).Where(copies.ContainsKey).Select(x => copies[x])]);
                if (regrouped is not null)
                {
                    made.Add(regrouped.Id); groupCopies[gid] = regrouped.Id;
                    Components.CopiedInstance(ctx, g, regrouped, inModel ?? t, up + riseBonus);
                }
            }
        // A part id (no entity of its own) is moved or copied by the placement that knows it, unless its owner moves.
        foreach (var id in entityIds.Distinct()
                     .Where(id => ctx.Model.Get(id) is null && (PartOf(id) is not { } part || !moving.Contains(part))))
        {
            foreach (var p in ctx.Services.All<IPartPlacement>())
                if (p.Transform(ctx, id, inModel ?? t, copy) is { } partCopy) { if (copy) made.Add(partCopy); break; }
        }
        // The raise lifts each moved element or its copy; those it cannot lift are reported as kept.
        var kept = new List<string>();
        foreach (var e in unhosted)
        {
            var dup = copy ? copies.GetValueOrDefault(e.Id) : e.Id;
            // Elements on the view already took the world rise in their placement, so only those
            // off the view get the bonus on top of `up`.
            var drop = up + (OnView(e) ? 0 : riseBonus);
            // A copy with no source entry is skipped; a zero raise is skipped to avoid needless
            // lifts.
            if (dup is not null && Math.Abs(drop) > 1e-9 && ctx.Model.Get(dup) is { } lifted && !ElementRise.Lift(ctx, lifted, drop))
                kept.Add(dup);
        }
        if (!copy) foreach (var gid in groupIds) Components.MovedInstance(ctx, gid, inModel ?? t, up + riseBonus);
        if (copy) Pins.Unpinned(ctx, made.Select(x => (string?)x).OfType<string>());
        // What the link made is reported too.
        foreach (var r in driven.Made) made.Add(r);
        // After a copy the originals did not move, so Moved is empty and the joins are made only
        // for the copies.
        return new Result(made, copies, groupCopies) { Kept = kept, Moved = copy ? [] : unhosted.Select(e => e.Id).ToList() };

        // An element in a side detail carries its stamp's face; one off the view moves in model axes where there are any.
        Placement2D SideAware(ICommandContext ctx, Entity e, Placement2D t) =>
            Components.IsSideDetail(e) ? Components.SideCarry(ctx.Model, e, t, frame)
                : inModel is not null && !OnView(e) ? inModel : t;

        // The host an element rides: the opening's host when it fills a voiding opening, else what it fills or voids,
        // else the host a hosted placement names.
        string? HostOf(Entity e) =>
            ctx.Model.RelatingOf(e.Id, "IfcRelFillsElement") is { } fill ? ctx.Model.RelatingOf(fill.Id, "IfcRelVoidsElement")?.Id ?? fill.Id
                : ctx.Model.RelatingOf(e.Id, "IfcRelVoidsElement")?.Id ?? hosting.Select(h => h.HostOf(ctx.Model, e))
                    .FirstOrDefault(x => x is not null);

        static string? PartOf(string id)
        {
            // A '#' at index 0 gives no owner, so such an id is always handed to the part
            // placements.
            var hash = id.IndexOf('#');
            return hash > 0 ? id[..hash] : null;
        }
    }

    internal static Vec2 ArgPoint(JsonNode? n, string what) => Args.Point(n, what);

    public sealed record Result(JsonArray Made, IReadOnlyDictionary<string, string> Copies, IReadOnlyDictionary<string, string> Groups)
    {
        // The elements the raise could not lift.
        public IReadOnlyList<string> Kept { get; init; } = [];
        public IReadOnlyList<string> Moved { get; init; } = [];
    }

    /// <summary>
    /// An annotation, or an element that belongs to a view, is drawn on the view rather than placed in model axes.
    /// </summary>
    public static bool OnView(Entity e) => e.Class == "IfcAnnotation" || e.Str("viewId") is { Length: > 0 };
}
