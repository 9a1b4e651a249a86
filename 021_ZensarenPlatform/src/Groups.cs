using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// Named sets of elements. A group is its own class, so listing classes and picking, filtering and inspecting
/// see it where they see anything else; the membership is a relation, ordinary data the model saves,
/// validates and shares.
/// "IfcGroup" and "IfcRelAssignsToGroup" in the standard.
public static class Groups
{
    /// IfcGroup.
    public const string Class = "IfcGroup";

    /// IfcRelAssignsToGroup, the relation that holds membership.
    public const string Rel = "IfcRelAssignsToGroup";

    public static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class);

    /// The group an element is a member of, or null: the one relation an element holds while it is grouped.
    public static Entity? Of(IModelView m, string id)
    {
        var rel = m.RelatingOf(id, Rel);
        var group = rel is null ? null : m.Get(rel.Id);
        return group is { Class: Class } ? group : null;
    }

    /// The ids of a group's members, in whatever order its relation holds them.
    public static IEnumerable<string> MembersOf(IModelView m, string groupId) =>
        m.RelatedOf(groupId, Rel).Select(e => e.Id);

    /// The members the actions mean from a selection: a group counts as its members, so "delete this group" and
    /// "hide this group" are what they say, while anything else stands for itself. Returned with the groups the
    /// selection named, so the caller can say which were there and what they held.
    public static (List<string> Members, List<string> Groups) Expand(IModelView m, IEnumerable<string> ids)
    {
        var members = new List<string>();
        var groups = new List<string>();
        // A member reached through two selected groups, or selected directly as well, is listed
        // once, in first-seen order.
        var seen = new HashSet<string>();
        foreach (var id in ids)
        {
            var entity = m.Get(id);
            if (entity is not null && entity.Class == Class)
            {
                // A group named twice is reported once; an empty group still appears here so the
                // caller can drop it.
                if (!groups.Contains(id)) groups.Add(id);
                foreach (var member in MembersOf(m, id)) if (seen.Add(member)) members.Add(member);
            }
            else if (seen.Add(id)) members.Add(id);
        }
        return (members, groups);
    }

    /// What can belong to a group: a storey-placed element, or one drawn on a view. Groups, the spatial structure
    /// and openings do not. A link's elements belong to no group, since they can no more change hands than the
    /// link's own geometry can.
    public static bool Groupable(IModelView m, Entity e) =>
        e.Class is not (Class or "IfcProject" or "IfcSite" or "IfcBuilding" or "IfcBuildingStorey" or "IfcOpeningElement")
        && (Spatial.StoreyOf(m, e.Id) is not null
            || e.Class != "ZensarenView" && !string.IsNullOrEmpty(e.Str("viewId")))
        && e.Str("linkId") is null;

    /// Makes a group of the given ids and returns it, or null if none of them can be grouped. Elements already in a
    /// group leave that one, a relation holds one relating group.
    public static Entity? Make(IEdit edit, string name, IEnumerable<string> ids)
    {
        var items = ids.Distinct().Select(edit.Model.Get).OfType<Entity>().Where(e => Groupable(edit.Model, e)).ToList();
        if (items.Count == 0) return null;
        // Gathered before relating, since afterwards every item answers to the new group and the
        // old ones could not be found.
        var leaving = items.Select(e => Of(edit.Model, e.Id)?.Id).OfType<string>().Distinct().ToList();
        var group = new Entity(edit.NewId(), Class, name, new JsonObject());
        edit.Add(group);
        edit.RelateAll(Rel, group.Id, items.Select(e => e.Id));
        // Dropping only after the move, so a group is removed just when all its members left it
        // for the new one.
        DropEmpty(edit, leaving);
        return group;
    }

    /// Runs an edit and groups the elements it added; null if none of them can be grouped.
    public static Entity? Around(IEdit edit, string name, Action<IEdit> apply)
    {
        // Ids are snapshotted before the edit so that only what the edit itself added is grouped,
        // not what was already there.
        var before = edit.Model.Entities.Select(e => e.Id).ToHashSet();
        apply(edit);
        return Make(edit, name, edit.Model.Entities.Where(e => !before.Contains(e.Id)).Select(e => e.Id).ToList());
    }

    /// Removes those of the given groups that no longer have members, unless an absent module keeps them.
    public static void DropEmpty(IEdit edit, IEnumerable<string> groupIds)
    {
        foreach (var id in groupIds.Distinct())
        {
            var group = edit.Model.Get(id);
            if (group is { Class: Class } && !MembersOf(edit.Model, id).Any()
                && !KeptForAbsent(edit, group)) edit.Remove(id);
        }
    }

    /// True when a module that is not loaded still claims the group, so it stays while the module is away.
    public static bool KeptForAbsent(IEdit edit, Entity group) =>
        edit is ICommandContext ctx
        && ctx.Services.All<IDrivenElements>().OfType<AbsentModules>().Any(a => a.Kept(group));

    /// The first name like "Group 4" that nothing has.
    public static string NextName(IModelView m)
    {
        var used = All(m).Select(g => g.Name).ToHashSet();
        // Never runs forever: there are finitely many names, so some n is always free; with "Group
        // 1" and "Group 3" taken this gives "Group 2".
        for (var n = 1; ; n++) if (!used.Contains($"Group {n}")) return $"Group {n}";
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Group", [], "#888888", Kind: "group"));

        r.Command("group.create", "Group", (ctx, a) =>
        {
            // Drivers take their own elements first; what they leave is grouped here.
            var basis = Driven.Before(ctx, new DrivenEdit("group.create", Args.Ids(a), a));
            var (members, groups) = Expand(ctx.Model, Driven.Rest(Args.Ids(a), basis));
            // Members taken out of a selected group are filtered again, since a driver may handle
            // a member the selection reached only through its group.
            members = Driven.Rest(members, basis);
            // Everything went to drivers, so the edit is done and not an error.
            if (members.Count == 0 && basis.Handled.Count > 0) return null;
            // A linked element is refused with its name here, before Make would silently skip it
            // as not groupable.
            var killed = members.Select(ctx.Model.Get).OfType<Entity>().FirstOrDefault(e => e.Str("linkId") is not null);
            if (killed is not null) throw new CommandException($"„{killed.Name}” belongs to a link: convert the link to native to group its elements.");
            var name = (string?)a["name"] is { Length: > 0 } n ? n : NextName(ctx.Model);
            var group = Make(ctx, name, members) ?? throw new CommandException("Select elements placed on a storey or drawn on a view to group them.");
            // Groups named in the selection lose their members to the new one and go once empty.
            DropEmpty(ctx, groups);
            return new JsonObject { ["id"] = group.Id, ["members"] = MembersOf(ctx.Model, group.Id).Count() };
        });

        r.Command("group.ungroup", "Ungroup", (ctx, a) =>
        {
            var groups = Args.Ids(a).Where(id => ctx.Model.Get(id) is { Class: Class }).ToList();
            if (groups.Count == 0) throw new CommandException("Select a group to ungroup it.");
            // Members are read before the groups are removed, since afterwards the relation no
            // longer names them.
            var freed = groups.SelectMany(id => MembersOf(ctx.Model, id)).ToList();
            foreach (var id in Driven.Rest(groups, Driven.Before(ctx, new DrivenEdit("group.ungroup", groups, a)))) ctx.Remove(id);
            return new JsonObject { ["ids"] = new JsonArray(freed.Select(x => (JsonNode?)x).ToArray()) };
        });

        r.Command("group.remove", "Remove from group", (ctx, a) =>
        {
            var left = new List<string>();
            foreach (var id in Driven.Rest(Args.Ids(a), Driven.Before(ctx, new DrivenEdit("group.remove", Args.Ids(a), a))))
            {
                var rel = Of(ctx.Model, id);
                if (rel is null) continue;
                // The group is noted before unrelating, since Of cannot find it afterwards.
                left.Add(rel.Id);
                ctx.Unrelate(Rel, id);
            }
            if (left.Count == 0) throw new CommandException("None of these is in a group.");
            DropEmpty(ctx, left);
            return null;
        });

        r.Command("group.add", "Add to group", (ctx, a) =>
        {
            // A missing id looks up the empty string, which finds no group and so throws.
            var group = ctx.Model.Get((string?)a["id"] ?? "") is { Class: Class } gg ? gg : throw new CommandException("There is no such group.");
            var left = new List<string>();
            var added = new List<string>();
            // Drivers see the group first, then the elements; one that handles the group itself does the whole edit.
            var basis = Driven.Before(ctx, new DrivenEdit("group.add", [group.Id, .. Args.Ids(a).Where(x => x != group.Id)], a));
            if (basis.Handled.Contains(group.Id)) return null;
            foreach (var id in Driven.Rest(Args.Ids(a).Where(x => x != group.Id), basis))
            {
                var e = ctx.Model.Get(id);
                if (e is null || !Groupable(ctx.Model, e)) continue;
                var from = Of(ctx.Model, id);
                // Elements already in this group are related again but no group is noted as left.
                if (from is not null && from.Id != group.Id) left.Add(from.Id);
                added.Add(id);
            }
            if (added.Count == 0) throw new CommandException("Select elements placed on a storey or drawn on a view to add them.");
            // One call relates all added elements, each leaving any earlier group since a relation
            // holds one relating group.
            ctx.RelateAll(Rel, group.Id, added);
            DropEmpty(ctx, left);
            return null;
        });
    }
}
