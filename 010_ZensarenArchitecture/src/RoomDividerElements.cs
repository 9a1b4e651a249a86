using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The room separation line's element of the architecture back-end: geometry and
/// quantities, the `addRoomDivider` and `updateRoomDivider` commands, and the conversion from
/// detail lines and curves. The element lives on the building storey like every space element.
/// </summary>
public static class RoomDividerElements
{
    /// <summary>Its name when none is given, for the catalogue, the repertoire and the tree.</summary>
    public const string Name = "Room separation line";

    /// <summary>
    /// Shared by every path so each room separation line draws in the same dashed style.
    /// </summary>
    static readonly LineStyleSpec Dashed = new(2, null, "dashed");

    /// <summary>
    /// Its geometry: a dashed plan symbol along each path, and no solid shape.
    /// </summary>
    public static ElementGeometry? Geometry(Model.Entity e, Model.IModelView m, IServices services)
    {
        if (!RoomDividers.Is(e)) return null;
        var paths = RoomDividers.Paths(e.Attrs["shape"]);
        // An empty shape still returns geometry carrying a message, so the element stays visible
        // and can be selected and redrawn instead of vanishing.
        if (paths.Count == 0)
            return new ElementGeometry([], null, null, ["The room separation line has no shape: draw it again."]);
        var items = paths.Select(p => new PlanItem("symbol", p.Closed, p.Points,
            0, 2, Dashed)).ToList();
        // No solid and no shapes, only plan symbols; every path point is listed so the element's
        // extent covers all of its paths.
        return new ElementGeometry([], items, [.. paths.SelectMany(p => p.Points)]);
    }

    /// <summary>
    /// Its quantities: the line's length.
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Model.Entity e, ElementGeometry g, Model.IModelView m)
    {
        if (!RoomDividers.Is(e)) yield break;
        yield return new QuantitySet("Zensaren_RoomSeparationQuantities",
        [
          new("Length", RoomDividers.LengthOf(e), "LENGTH", "Length"),
        ]);
    }

    /// <summary>Serves `addRoomDivider`: a shape, its storey's by default, the name it is asked under.</summary>
    public static Model.Entity Add(ICommandContext ctx, JsonObject a)
    {
        // With no storey given the first storey is taken, and a project with no storeys at all is
        // refused.
        string storey = (string?)a["storeyId"]
            ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
            ?? throw new CommandException("The project has no storey.");
        Spatial.Require(ctx.Model, storey, "IfcBuildingStorey");
        var shape = RoomDividers.ShapeOf(a);
        // A blank or whitespace-only name falls back to the default name.
        string name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : Name;
        var divider = new Model.Entity(ctx.NewId(), "IfcVirtualElement", name,
            new JsonObject { ["shape"] = shape }, "BOUNDARY");
        ctx.Add(divider);
        Spatial.Contain(ctx, storey, divider.Id);
        return divider;
    }

    /// <summary>The back-end's one call into Platform.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor("IfcVirtualElement", Name, [], "#6b7a90", "element"));
        r.Geometry("IfcVirtualElement", Geometry);
        r.Quantities("IfcVirtualElement", Quantities);
        r.Command("addRoomDivider", Name, (ctx, a) =>
            new JsonObject { ["id"] = Add(ctx, a).Id });
        r.Command("updateRoomDivider", "Change room separation line", (ctx, a) =>
        {
            var e = Spatial.Require(ctx.Model, (string?)a["id"], "IfcVirtualElement");
            // IfcVirtualElement may hold other things than room separation lines, so the class
            // check alone is not enough.
            if (!RoomDividers.Is(e)) throw new CommandException("Not a room separation line.");
            // The attributes are cloned and the entity replaced, so the stored entity is never
            // changed in place.
            var attrs = e.CloneAttrs();
            attrs["shape"] = RoomDividers.ShapeOf(a);
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });
        // A detail line, a polyline, an arc or a circle becomes a room separation line
        // on the plan page's storey.
        r.Service(new LineworkConverter("roomDivider", "Room separation lines", "architecture", "any", ["plan"], [],
            (q, view, s, _) =>
        {
            // The line lands on the storey of the plan page it was drawn on, not the first storey.
            var storey = LineworkConversion.PlanStorey(q.Model, view);
            return [new TableStep("architecture.addRoomDivider",
                new JsonObject { ["storeyId"] = storey.Id, ["shape"] = s.Shape.DeepClone() },
                $"A room separation line along the {s.Kind} on {storey.Name}")];
        },
            "A room separation line along each line, polyline, arc or circle: it bounds rooms as a wall would."));
    }
}
