/*
 * Registers the steel connection entity class, its geometry, the find, add and update commands,
 * and the node query with the module registry. The same call registers the deletion and schedule
 * services and the schedule template. The commands turn JSON arguments into calls on SteelNodes.
 * SteelDeletion decides how deleting a connection, a hall or a member cascades to related
 * entities.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Steel;

public static class NodeCommands
{
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor("ZensarenSteelNode", "Steel connection", Array.Empty<FieldDescriptor>(), "#6f7b88", "element"));
        r.Geometry("ZensarenSteelNode", (e, m, _) => SteelNodes.Geometry(e, m));
        r.Command("findNodes", "Find connections", (ctx, _) => SteelNodes.Find(ctx));
        r.Command("addNode", "Steel connection", (ctx, a) =>
        {
            var kind = (string?)a["kind"] ?? throw new CommandException("A connection needs its kind.");
            // A missing id becomes the empty string. An end value other than "start" or "end"
            // becomes null, and a missing members array yields an empty list.
            var members = (a["members"] as System.Text.Json.Nodes.JsonArray)?
                .OfType<System.Text.Json.Nodes.JsonObject>()
                .Select(o => new SteelNodes.Joined((string?)o["id"] ?? "", (string?)o["end"] is "start" or "end" ? (string?)o["end"] : null)).ToList()
                ?? new();
            // Supplied params are patched over NodeParams.None, so keys left out keep their None
            // values.
            var p = a["params"] is System.Text.Json.Nodes.JsonObject o2 ? NodeParams.Patch(NodeParams.None, o2) : NodeParams.None;
            return new System.Text.Json.Nodes.JsonObject { ["id"] = SteelNodes.Add(ctx, kind, members, p).Id };
        });
        r.Command("updateNode", "Change connection", (ctx, a) =>
        {
            var ids = Args.Ids(a);
            // A single "id" argument replaces whatever list Args.Ids returned.
            if ((string?)a["id"] is string id) ids = new[] { id };
            var p = a["params"] as System.Text.Json.Nodes.JsonObject ?? throw new CommandException("Say which of the connection's parameters to change.");
            // Each id is checked and updated in turn, and the first one that is not a connection
            // throws.
            foreach (var x in ids)
            {
                var e = ctx.Model.Get(x);
                if (e == null || e.Class != "ZensarenSteelNode") throw new CommandException("Not a steel connection.");
                SteelNodes.Update(ctx, e, p);
            }
            return null;
        });
        r.Query("node", (q, a) =>
        {
            var id = (string?)a["id"] ?? "";
            var e = q.Model.Get(id);
            if (e == null || e.Class != "ZensarenSteelNode") throw new CommandException("Not a steel connection.");
            return SteelNodes.Info(q.Model, e);
        });
        r.Service<IDeletion>(new SteelDeletion());
        r.Service<IScheduleSource>(new SteelPartsSchedule());
        SteelPartsSchedule.RegisterTemplate(r);
    }
}

// Deleting a connection releases its members; deleting a hall takes its connections, its members with
// their joints and its grid marker along. A member only loses its joints and is left to the default deletion.
internal sealed class SteelDeletion : IDeletion
{
    /// <summary>
    /// Returning true means this service finished the removal itself. Returning false hands the id
    /// on to the default deletion.
    /// </summary>
    public bool Delete(ICommandContext ctx, string id)
    {
        var e = ctx.Model.Get(id);
        if (e == null) return false;
        switch (e.Class)
        {
            case "ZensarenSteelNode":
                SteelNodes.Release(ctx, e);
                ctx.Remove(id);
                return true;
            case "ZensarenSteelHall":
                // The hall's connections are removed first. The case then breaks, rather than
                // returning, so the code after the switch removes the members, the grid marker and
                // the hall.
                foreach (var n in Halls.Nodes(ctx.Model, id).Values.ToList()) ctx.Remove(n.Id);
                break;
            case "ZensarenSteelMember":
            case "IfcColumn":
            case "IfcBeam":
                // Only the joints that involve this member are dropped here, and the member itself
                // is still removed by the default deletion.
                SteelNodes.DropWith(ctx, id);
                return false;
            default:
                return false;
        }
        // ToList takes a snapshot before the loop removes entities from the model.
        foreach (var f in Halls.Members(ctx.Model, id).Values.ToList())
        {
            SteelNodes.DropWith(ctx, f.Id);
            ctx.Remove(f.Id);
        }
        var g = e.Str("gridId");
        // The grid marker is removed only if its id still resolves to an entity.
        if (g != null && ctx.Model.Get(g) != null) ctx.Remove(g);
        ctx.Remove(id);
        return true;
    }
}
