using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>Placement, copy and pinning of grid axes: an axis is identified by the id of the grid<br/>
/// which carries it and its tag; a copy is added to the same grid under the next free tag.</summary>
internal sealed class AxisPlacement : IPartPlacement
{
    public string? Transform(ICommandContext ctx, string id, Placement2D t, bool copy)
    {
        // Returns null when the id is not an axis id or its grid is missing or not an IfcGrid, so
        // another placement can be tried.
        if (Grids.ParseAxisId(id) is not (var gridId, var tag) || ctx.Model.Get(gridId) is not { Class: "IfcGrid" } grid) return null;
        var axes = Grids.Axes(grid);
        var i = axes.FindIndex(x => x.Tag == tag);
        if (i < 0) return null;
        var a = axes[i] with { A = t.Point(axes[i].A), B = t.Point(axes[i].B) };
        if (copy)
        {
            // A part copied takes a name of its own, the next in sequence along the direction of the axis
            var book = DraftingResources.Book(ctx.Model);
            var newTag = Grids.NextTag(axes, a.Dir, Grids.StyleOf(book, grid).FirstLabel);
            while (axes.Any(x => x.Tag == newTag)) newTag = Grids.Next(newTag);
            a = a with { Tag = newTag };
            // The moved copy is added and the original axis stays where it was.
            axes.Add(a);
        }
        else
            axes[i] = a;
        // The grid is one entity; its axes are its part, so it is replaced rather than one of them
        var attrs = grid.CloneAttrs();
        attrs["axes"] = new System.Text.Json.Nodes.JsonArray(axes.Select(x => x.ToJson()).ToArray());
        ctx.Replace(grid.With(attrs: attrs));
        // Pins follow only a moved axis; a copy is new and nothing is pinned to it yet.
        if (!copy) Pins.FollowAxis(ctx, grid.Id, tag, t);
        // A copy returns the id of the new axis, a move the id of the same axis.
        return Grids.AxisId(grid.Id, a.Tag);
    }
}

/// <summary>Deletion of grid axes: the grid which carries them is replaced by itself with the<br/>
/// axes left standing, or removed when the one deleted is the last of them.</summary>
internal sealed class AxisDeletion : IDeletion
{
    public bool Delete(ICommandContext ctx, string id)
    {
        if (Grids.ParseAxisId(id) is not (var gridId, var tag) || ctx.Model.Get(gridId) is not { Class: "IfcGrid" } grid) return false;
        var axes = Grids.Axes(grid);
        // Zero removed means the tag is absent, and nothing is changed.
        if (axes.RemoveAll(x => x.Tag == tag) == 0) return false;
        // A grid left with no axes is removed rather than kept empty.
        if (axes.Count == 0)
            ctx.Remove(grid.Id);
        else
        {
            var attrs = grid.CloneAttrs();
            attrs["axes"] = new System.Text.Json.Nodes.JsonArray(axes.Select(x => x.ToJson()).ToArray());
            ctx.Replace(grid.With(attrs: attrs));
        }
        return true;
    }
}
