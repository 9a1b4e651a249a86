namespace Zensaren.Platform;

/// <summary>The module an element belongs to, if any.</summary>
public static class ModuleOwned
{
    public const string Key = "ownerModule";

    /// <summary>
    /// Null means the element belongs to no module.
    /// </summary>
    public static string? Of(Zensaren.Model.Entity e) => e.Str(Key);
}

/// <summary>Where a module is missing from this edition, the elements it owns are kept as they
/// are: they still show, but the commands that would change them, or the groups they ride in,
/// are refused.</summary>
public sealed class AbsentModules(IReadOnlySet<string> loaded) : IDrivenElements, IIfcExportFilter
{
    /// <summary>Its owner is a module this edition does not ship: un-owned belongs to this
    /// edition, and stays editable.</summary>
    public bool Kept(Zensaren.Model.Entity e) { var o = ModuleOwned.Of(e); return o != null && !loaded.Contains(o); }

    /// <summary>The module-owned group an element rides in, if it does: editing the group
    /// through it must be refused just the same.</summary>
    private Zensaren.Model.Entity? KeptGroup(Zensaren.Model.IModelView m, Zensaren.Model.Entity e)
    {
        var g = Groups.Of(m, e.Id);
        return g != null && Kept(g) ? g : null;
    }

    /// <summary>
    /// An element is held both when it is kept itself and when the group it rides in is kept.
    /// </summary>
    public bool Drives(Zensaren.Model.IModelView m, Zensaren.Model.Entity e) => Kept(e) || KeptGroup(m, e) != null;
    public bool SkipsGroup(Zensaren.Model.IModelView model, Zensaren.Model.Entity group) => Kept(group);

    private static string Absent(Zensaren.Model.Entity owned) =>
        $"„{owned.Name}” belongs to the module „{ModuleOwned.Of(owned)}”, which this edition does not have: it is kept as it is";

    public void Before(ICommandContext ctx, DrivenEdit edit, DrivenOutcome outcome)
    {
        var m = ctx.Model;
        var all = edit.Ids.Select(m.Get).OfType<Zensaren.Model.Entity>().ToList();
        var mine = all.Where(Kept).ToList();
        var theirs = all.Where(e => !Kept(e)).ToList();
        switch (edit.Command)
        {
            // These commands pass whatever the owner, so kept elements can still be deleted, moved
            // or copied.
            case "element.delete" or "element.transform" or "element.copyToStoreys"
                or "element.moveToStorey" or "storey.duplicate":
                break;
            // Editing an element a missing module owns is refused.
            case "element.rename" or "element.setMark" or "element.removePset" or "element.removeParam"
                or "element.setParam" or "element.update":
                if (mine.Count > 0) throw new CommandException(Absent(mine[0]) + ".");
                // Only the first kept element is named in the refusal.
                break;
            // A group carrying a missing module's elements is refused wholesale.
            case "group.create" or "group.remove" or "group.add" or "group.ungroup"
                or "component.make" or "component.makeUnique":
                throw new CommandException(Absent(mine.FirstOrDefault() ?? KeptGroup(m, theirs[0])!) +
                    ", its elements staying in it. Open it to edit them one by one.");
        }
    }
}
