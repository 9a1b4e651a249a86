/*
 * Builds the sessions the drafting tests run in, and the shorthands they call. Open joins
 * DraftingModule with a Probe module under a manifest listing core, drafting and probe, then
 * starts a new model. The Probe supplies what the drafting commands act on without other modules:
 * IfcMember members, a move command that goes through ElementTransform as element commands do, a
 * table annotation, and a linework converter. Run, Id, Plan, P, Line, Draw and Attrs turn the JSON
 * command calls into one-liners.
 */
using System.Text.Json.Nodes;
using Zensaren.Drafting;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Drafting;

/// <summary>A session with the drafting module as the engine joins it, and a probe module that owns the
/// members angles and tags hold on, places tables, offers a converter and moves elements as element
/// commands do.</summary>
static class DraftingSession
{
    /// <summary>
    /// Registered under id "probe", so its commands are called as "probe.member", "probe.move" and
    /// "probe.table".
    /// </summary>
    sealed class Probe : IZensarenModule
    {
        public string Id => "probe";
        public string Name => "Probe";
        public void Register(IModuleRegistry r)
        {
            // Registers IfcMember so that the members created below have a known class.
            r.Class(new ClassDescriptor("IfcMember", "Member", []));
            r.Command("member", "Member", (ctx, a) =>
            {
                // The start and end nodes are cloned because the argument nodes already belong to
                // the argument object and a JsonNode can have only one parent.
                var e = new Entity(ctx.NewId(), "IfcMember", "M", new JsonObject { ["start"] = a["start"]!.DeepClone(), ["end"] = a["end"]!.DeepClone() });
                ctx.Add(e);
                return new JsonObject { ["id"] = e.Id };
            });
            // Moves go through ElementTransform.Run, so locks and tags react as they would to
            // element commands; the command returns no result.
            r.Command("move", "Move", (ctx, a) => { ElementTransform.Run(ctx, a); return null; });
            r.Command("table", "Table", (ctx, a) =>
            {
                // An annotation of kind "TABLE" placed at the origin of the given view, holding a
                // new drafting table.
                var e = new Entity(ctx.NewId(), "IfcAnnotation", (string)a["name"]!, new JsonObject
                    { ["viewId"] = (string?)a["viewId"], ["at"] = new JsonArray(0, 0), ["table"] = DraftingTables.New(2, 2, 20, 7, "grid") }, "TABLE");
                ctx.Add(e);
                return new JsonObject { ["id"] = e.Id };
            });
            // For each shape it is handed, the converter proposes one step: a text reading "made"
            // at the shape's first point.
            r.Service(new LineworkConverter("texts", "Texts", "probe", "any", ["plan"], [],
                (q, view, shape, o) => [new TableStep("drafting.addText", new JsonObject
                    { ["viewId"] = view.Id, ["text"] = "made", ["at"] = new JsonArray(shape.Points[0].X, shape.Points[0].Y) }, "a text")]));
        }
    }

    public static Session Open()
    {
        // The manifest lists core, drafting and probe; New must run before any command is issued.
        var s = new Session(ModuleCatalog.Create([new DraftingModule(), new Probe()]), new ProductManifest("test", "Test", ["core", "drafting", "probe"]));
        s.New();
        return s;
    }

    /// <summary>
    /// Hands back the result Execute puts out; refused commands reach the caller as
    /// CommandException, which the tests catch around Run.
    /// </summary>
    public static JsonNode? Run(this Session s, string command, JsonObject a)
    {
        s.Execute(command, a, out var r);
        return r;
    }

    /// <summary>
    /// Expects a result object; a null result fails here rather than being passed on.
    /// </summary>
    public static string Id(this JsonNode? r, string key = "id") => (string)r![key]!;

    /// <summary>
    /// Relies on the new model holding a storey named "Ground floor"; First throws if there is
    /// none.
    /// </summary>
    public static string Plan(Session s, string name = "GF") => s.Run("view.create", new JsonObject
        { ["kind"] = "plan", ["storeyId"] = Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id, ["name"] = name }).Id();

    public static JsonArray P(double x, double y) => new(x, y);

    public static JsonObject Line(double x1, double y1, double x2, double y2) => new() { ["type"] = "line", ["a"] = P(x1, y1), ["b"] = P(x2, y2) };

    /// <summary>
    /// Returns only the first id of the "ids" array the draw command answers with.
    /// </summary>
    public static string Draw(Session s, string view, JsonObject shape) =>
        (string)s.Run("drafting.draw", new JsonObject { ["viewId"] = view, ["shape"] = shape })!["ids"]![0]!;

    public static JsonObject Attrs(Session s, string id) => s.Model.Get(id)!.Attrs;

    /// <summary>A wall 4 m long along x at <paramref name="x"/>, 0.3 thick, as a script hands in its body.</summary>
    public static string Wall(Session s, double x = 0) => s.Run("element.createBody", new JsonObject
    {
        ["ifcClass"] = "IfcWall", ["storeyId"] = Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id,
        ["body"] = new JsonObject
        {
            ["positions"] = new JsonArray(x, 0, 0, x + 4, 0, 0, x + 4, 0.3, 0, x, 0.3, 0, x, 0, 3, x + 4, 0, 3, x + 4, 0.3, 3, x, 0.3, 3),
            ["indices"] = new JsonArray(0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7),
        },
    }).Id();
}
