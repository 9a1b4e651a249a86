/*
 * Registers the site-works module with the host: two element classes (scaffold and formwork) with
 * their type classes, their geometry and quantity providers, schedule and lifecycle services,
 * catalog defaults, editing commands and two preview queries. Commands read a JsonObject of
 * arguments, validate it, and write entities through the command context. Place attaches new
 * elements to a storey and a type, and the types come from Type or CreateType. Type specs pass
 * through Clean, so keys the default spec lacks are dropped. Previews size their shapes through
 * Sample and write nothing to the model.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Model.Json;

namespace Zensaren.SiteWorks;

/// <summary>Temporary works: scaffolds and formwork.</summary>
public sealed class SiteWorksModule : IZensarenModule
{
    /// <summary>The biggest size a preview may be asked for.</summary>
    public const double PreviewMax = 200;

    public string Id => "sitework";
    public string Name => "Site works";

    /// <summary>
    /// The class strings given to Class are the same keys used for geometry, quantities, type
    /// lookups and the OfClass searches in the commands, so renaming one means renaming all of
    /// them.
    /// </summary>
    public void Register(IModuleRegistry r)
    {
        // The "side" choice is limited to left and right, matching how addScaffold and
        // updateScaffold store any other value as left.
        r.Class(new("ZensarenScaffold", "Scaffold",
            [
                new FieldDescriptor("side", "Scaffold on the", "choice", null, null, ["left", "right"]),
                new FieldDescriptor("top", "Work top (fixed)", "length"),
                new FieldDescriptor("height", "Height (no walls)", "length", 1),
                new FieldDescriptor("baseOffset", "Base offset", "length"),
                new FieldDescriptor("onStorey", "Stands on the storey", "bool")
            ], "#8a8f98", Kind: "element"));
        // Type classes carry no fields of their own; their settings live in the "spec" attribute
        // written by CreateType and the update commands.
        r.Class(new("ZensarenScaffoldType", "Scaffold type", [], "#8a8f98", Kind: "type"));
        r.Class(new("ZensarenFormwork", "Formwork",
            [
                new FieldDescriptor("direction", "Primary beams' direction", "angle")
            ], "#d9b77a", Kind: "element"));
        r.Class(new("ZensarenFormworkType", "Formwork type", [], "#d9b77a", Kind: "type"));

        r.Geometry("ZensarenScaffold", (e, m, s) => Scaffolds.Geometry(e, m, s));
        r.Quantities("ZensarenScaffold", Scaffolds.Quantities);
        r.Geometry("ZensarenFormwork", (e, m, s) => Formwork.Geometry(e, m, s));
        r.Quantities("ZensarenFormwork", Formwork.Quantities);
        // Formwork and scaffold each register their own schedule source under the same service
        // interface.
        r.Service<IScheduleSource>(new FormworkSchedule());
        r.Service<ISplitFollower>(new FormworkParts());
        r.Service<IScheduleSource>(new ScaffoldSchedule());
        ScaffoldSchedule.RegisterTemplate(r);

        r.Service<ITaskLife>(new TemporaryLives());

        // Each catalog entry is the default spec for one kind; Clean uses the same defaults as the
        // list of keys a type's spec may hold.
        r.Catalog("scaffoldDefault", Scaffolds.DefaultSpec());
        r.Catalog("slabFormworkDefault", Formwork.DefaultSpec("slab"));
        r.Catalog("beamFormworkDefault", Formwork.DefaultSpec("beam"));
        r.Catalog("uprightFormworkDefault", Formwork.DefaultSpec("upright"));

        // Without a name the new type is called "Facade scaffold". A spec argument that is not an
        // object is treated as absent, and an empty spec is cleaned instead.
        r.Command("createScaffoldType", "New scaffold type", (ctx, a) => new JsonObject
        {
            ["id"] = CreateType(ctx, "ZensarenScaffoldType", (string?)a["name"] ?? "Facade scaffold", null, a["spec"] as JsonObject).Id
        });
        r.Command("createFormworkType", "New formwork type", (ctx, a) =>
        {
            // A formwork type serves one kind only: floors, beams or uprights
            if (!Formwork.Kinds.Contains((string?)a["kind"]))
                throw new CommandException("A formwork type is for floors (slab), beams (beam) or walls, columns and footings (upright).");
            // The check above guarantees a known kind, so the value is non-null here.
            var kind = (string?)a["kind"]!;
            return new JsonObject
            {
                ["id"] = CreateType(ctx, "ZensarenFormworkType", (string?)a["name"] ?? KindName(kind), kind, a["spec"] as JsonObject).Id
            };
        });
        // Two commands are generated from one body, and each lambda captures its own cls from the
        // tuple, so updateFormworkType accepts formwork types and updateScaffoldType scaffold
        // types.
        foreach (var (command, cls) in new[] { ("updateScaffoldType", "ZensarenScaffoldType"), ("updateFormworkType", "ZensarenFormworkType") })
            r.Command(command, "Change type", (ctx, a) =>
            {
                var t = Spatial.Require(ctx.Model, (string)a["id"]!, cls);
                var attrs = t.CloneAttrs();
                // The spec is re-cleaned against the type's stored kind, so a beam type keeps only
                // beam keys; without a spec argument the old spec stays.
                if (a["spec"] is JsonObject spec) attrs["spec"] = Clean(cls, t.Str("kind"), spec);
                var name = ((string?)a["name"])?.Trim();
                // A missing name keeps the current one, while a name of only spaces is rejected
                // after trimming.
                if (name is not null && name.Length == 0) throw new CommandException("A type's name cannot be empty.");
                ctx.Replace(t.With(name ?? t.Name, attrs));
                return null;
            });
        r.Command("addScaffold", "Scaffold", (ctx, a) =>
        {
            // Without storeyId the scaffold goes on the first storey the model lists.
            var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
                           ?? throw new CommandException("The project has no storey.");
            var path = Args.Points(a);
            if (path.Count < 2) throw new CommandException("A scaffold needs a line of two points at least, along the facade.");
            // Any side other than "right", including none, is stored as "left".
            var attrs = new JsonObject
            {
                ["path"] = Scaffolds.PathJson(path), ["side"] = (string?)a["side"] == "right" ? "right" : "left",
                ["exportAs"] = "IfcElementAssembly", ["resource"] = "SCAFFOLD"
            };
            // A closed loop needs three points; with two the flag is ignored rather than rejected.
            if (Bool(a, "closed") && path.Count >= 3) attrs["closed"] = true;
            // Only numeric values are copied, so a non-number for top, height or baseOffset leaves
            // the key unset.
            foreach (var key in new[] { "top", "height", "baseOffset" })
                if (Number(a[key]) is { } v) attrs[key] = v;
            var created = Place(ctx, "ZensarenScaffold", "Scaffold", attrs, "SCAFFOLD", storeyId,
                Type(ctx, "ZensarenScaffoldType", null, (string?)a["typeId"]));
            return new JsonObject { ["id"] = created.Id };
        });
        r.Command("scaffoldFromWalls", "Scaffold on walls", (ctx, a) =>
        {
            // Ids that do not resolve, or do not name an IfcWall, are dropped without error; only
            // an empty result fails.
            var walls = Ids(a, "wallIds").Select(id => ctx.Model.Get(id)).Where(w => w?.Class == "IfcWall").Cast<Entity>().ToList();
            if (walls.Count == 0) throw new CommandException("Select the walls the scaffold goes along.");
            var type = Type(ctx, "ZensarenScaffoldType", null, (string?)a["typeId"]);
            var spec = Scaffolds.Read(type.Attrs["spec"] as JsonObject);
            // The chord taken from the type's spec is handed to FromWalls, so the traced line
            // depends on which type is chosen.
            var chord = Scaffolds.ChordOf(spec);
            var line = Scaffolds.FromWalls(walls, ctx.Model, ctx.Services, chord) ?? throw new CommandException("The walls have no faces to follow (curved walls are not followed yet).");
            // The scaffold stands on the lowest storey among the walls' storeys, and a missing
            // elevation counts as 0. Walls with no storey are skipped, and if none has one,
            // AnyStorey supplies the first storey.
            var onStorey = walls.Select(w => Spatial.StoreyOf(ctx.Model, w.Id)).OfType<Entity>().MinBy(s => s.Num("elevation", 0));
            // The wall ids are kept in "walls", tying the run to them until a drawn path or detach
            // removes the list.
            var attrs = new JsonObject
            {
                ["walls"] = new JsonArray(walls.Select(w => (JsonNode)w.Id).ToArray()),
                ["path"] = Scaffolds.PathJson(line.Points), ["side"] = "left",
                ["exportAs"] = "IfcElementAssembly", ["resource"] = "SCAFFOLD"
            };
            if (line.Closed) attrs["closed"] = true;
            if (Number(a["top"]) is { } topValue) attrs["top"] = topValue;
            var created = Place(ctx, "ZensarenScaffold", "Scaffold", attrs, "SCAFFOLD", onStorey?.Id ?? AnyStorey(ctx), type);
            // The result reports closed so the caller learns whether the walls formed a loop.
            return new JsonObject { ["id"] = created.Id, ["closed"] = line.Closed };
        });
        r.Command("updateScaffold", "Change scaffold", (ctx, a) =>
        {
            var s = Spatial.Require(ctx.Model, (string)a["id"]!, "ZensarenScaffold");
            var attrs = s.CloneAttrs();
            // The path is replaced only when points are sent. The other keys below are patched
            // independently, so a call may change just the side.
            if (a["points"] != null)
            {
                var path = Args.Points(a); if (path.Count < 2) throw new CommandException("A scaffold needs a line of two points at least.");
                attrs["path"] = Scaffolds.PathJson(path);
                attrs.Remove("walls");                                   // a drawn run no longer follows walls
            }
            if (a["closed"] != null) { if (Bool(a, "closed")) attrs["closed"] = true; else attrs.Remove("closed"); }
            if ((string?)a["side"] is { } side) attrs["side"] = side == "right" ? "right" : "left";
            if (a["onStorey"] != null) { if (Bool(a, "onStorey")) attrs["onStorey"] = true; else attrs.Remove("onStorey"); }
            // Each key has three outcomes. Sent as JSON null it is removed: a[key] is null, but
            // ContainsKey is true. Sent as a number it is set. Absent or non-numeric, it is left
            // as it was. For example, {"top": null, "height": 2} removes top, sets height to 2 and
            // keeps baseOffset.
            foreach (var key in new[] { "top", "height", "baseOffset" })
                if (a[key] == null && a.ContainsKey(key)) attrs.Remove(key);
                else if (Number(a[key]) is { } v) attrs[key] = v;
            if (Bool(a, "detach")) attrs.Remove("walls");                // it keeps the shape it has

            ctx.Replace(s.With(attrs: attrs));
            // The type relation is added after the replace, and only when typeId is given.
            if ((string?)a["typeId"] is { } tid) ctx.Relate("IfcRelDefinesByType", Spatial.Require(ctx.Model, tid, "ZensarenScaffoldType").Id, s.Id);
            return null;
        });
        r.Command("addFormwork", "Formwork", (ctx, a) =>
        {
            // Elements whose class has no formwork kind are filtered out silently.
            var hosts = Ids(a, "hostIds").Select(id => ctx.Model.Get(id))
                .OfType<Entity>().Where(h => Formwork.KindFor(h.Class) is not null).ToList();
            if (hosts.Count == 0) throw new CommandException("Select the floors, beams, walls, columns or footings to form.");
            // faces stays null when the argument is missing, which differs from an empty list:
            // null clears the faces of an existing formwork, while an empty list keeps them.
            var faces = (a["faces"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
            var made = new JsonArray();
            foreach (var host in hosts)
            {
                var kind = Formwork.KindFor(host.Class)!;
                if (faces is { Count: > 0 })
                {
                    // A face the host does not have cannot be formed
                    var known = ElementFaces.Of(ctx.Services, host, ctx.Model)
                        .Select(f => f.Role).ToHashSet();
                    // Besides the host's real face roles, group names are accepted: Auto, Sides,
                    // Zones and Ends for uprights, and Edges for the other kinds.
                    known.UnionWith(kind == "upright" ? new[] { "Auto", "Sides", "Zones", "Ends" } : new[] { "Edges" });
                    if (faces.FirstOrDefault(f => !known.Contains(f)) is { } bad)
                        throw new CommandException($"{host.Name} has no face {bad}.");
                }
                // A formwork is found by its "host" attribute, so a repeated request for the same
                // host updates it instead of adding a second.
                var existing = ctx.Model.OfClass("ZensarenFormwork").FirstOrDefault(f => f.Str("host") == host.Id);
                if (existing is not null)
                {
                    // Asking for the same element twice adds the faces to its formwork
                    var attrs = existing.CloneAttrs();
                    // The union keeps the existing faces first and appends new ones in request
                    // order without duplicates; for example, existing [A] with a request of [B, A]
                    // gives [A, B].
                    List<string>? merged = faces is null ? null : Formwork.FacesOf(existing).Union(faces).ToList();
                    if (merged is null) attrs.Remove("faces"); else attrs["faces"] = new JsonArray(merged.Select(x => (JsonNode)x).ToArray());
                    ctx.Replace(existing.With(attrs: attrs));
                    // The existing id is reported among the results, so the returned ids hold one
                    // entry per host either way.
                    made.Add(existing.Id);
                    continue;
                }
                var fa = new JsonObject { ["host"] = host.Id, ["kind"] = kind, ["exportAs"] = "IfcElementAssembly", ["resource"] = "FORMWORK" };
                if (faces is { Count: > 0 }) fa["faces"] = new JsonArray(faces.Select(x => (JsonNode)x).ToArray());
                // Floor and beam formwork stands on the storey beneath the host; upright formwork on the host's own storey
                var storey = (kind == "upright" ? null : StoreyUnder(ctx, host)) ?? Spatial.StoreyOf(ctx.Model, host.Id)?.Id ?? AnyStorey(ctx);
                // The name joins the host's name, and Place adds a count suffix when other
                // formwork already exists.
                var elevationFollower = Place(ctx, "ZensarenFormwork", "Formwork · " + host.Name, fa, "FORMWORK",
                    storey, Type(ctx, "ZensarenFormworkType", kind, (string?)a["typeId"]));
                made.Add(elevationFollower.Id);
            }
            return new JsonObject { ["ids"] = made };
        });
        r.Command("updateFormwork", "Change formwork", (ctx, a) =>
        {
            var f = Spatial.Require(ctx.Model, (string)a["id"]!, "ZensarenFormwork");
            var attrs = f.CloneAttrs();
            // Faces are replaced wholesale, not merged, after duplicates and non-strings are
            // dropped.
            if (a["faces"] is JsonArray faces)
            {
                var picked = faces.Select(x => (string?)x).OfType<string>().Distinct().ToList();
                if (picked.Count == 0) throw new CommandException("A formwork forms one face at least; delete it to take it away.");
                attrs["faces"] = new JsonArray(picked.Select(x => (JsonNode)x).ToArray());
            }
            // Same rule as the scaffold numbers: an explicit null removes the direction, a number
            // sets it, and anything else keeps it.
            if (a["direction"] == null && a.ContainsKey("direction")) attrs.Remove("direction");
            else if (Number(a["direction"]) is { } dir) attrs["direction"] = dir;
            ctx.Replace(f.With(attrs: attrs));
            if ((string?)a["typeId"] is { } tid)
            {
                var t = Spatial.Require(ctx.Model, tid, "ZensarenFormworkType");
                // A type without a kind attribute counts as a slab type, as in Type.
                if ((t.Str("kind") ?? "slab") != Formwork.KindOf(f))      // a type serves its own kind only
                    throw new CommandException($"{t.Name} is a type for {KindWhat(t.Str("kind"))}.");
                ctx.Relate("IfcRelDefinesByType", t.Id, f.Id);
            }
            return null;
        });
        r.Command("formworkPlan", "Formwork plan", (ctx, a) =>
        {
            // The formwork plan: a storey plan view, seen from below by default
            var idOf = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id; var storey = Spatial.Require(ctx.Model, idOf, "IfcBuildingStorey");
            // Look defaults to "up"; any value other than up or down fails.
            var look = (string?)a["look"] ?? "up"; if (look is not ("up" or "down")) throw new CommandException("A formwork plan is seen from below (up) or from above (down).");
            // The view is a plan at scale 50 with a cut height of 1.0.
            var settings = new JsonObject { ["kind"] = "plan", ["scale"] = 50, ["storeyId"] = storey.Id, ["cutHeight"] = 1.0 };
            // Only "up" is written; a plan seen from above carries no look key.
            if (look == "up") settings["look"] = "up";
            // When a phase service exists, the view is tied to the execution phase it ensures.
            if (ctx.Services.Get<IPhaseService>()?.EnsureExecutionPhase(ctx) is { } phase) settings["phaseId"] = phase;
            var view = new Entity(ctx.NewId(), "ZensarenView", "Formwork plan · " + storey.Name + (look == "up" ? " (from below)" : ""), settings);
            ctx.Add(view);
            return new JsonObject { ["id"] = view.Id };
        });

        // Previews: shapes sampled on demand, nothing written
        r.Query("sitework.scaffoldPreview", (q, a) => Scaffolds.Preview(
            a["spec"] as JsonObject, Sample(Number(a["length"]), "length", 10), Sample(Number(a["height"]), "height", 6)));
        // Any kind but beam or upright previews as a slab. All four sizes go through Sample
        // whichever kind is chosen, so a bad height fails a slab preview too.
        r.Query("sitework.formworkPreview", (q, a) => Formwork.Preview(
            (string?)a["kind"] is "beam" or "upright" ? (string)a["kind"]! : "slab", a["spec"] as JsonObject,
            Sample(Number(a["thickness"]), "thickness", 0.20), Sample(Number(a["width"]), "width", 0.30),
            Sample(Number(a["height"]), "height", 2.80), Sample(Number(a["depth"]), "depth", 0.50)));
    }

    /// <summary>A preview's numbers are checked before they are generated: a sample that is zero, negative or absurd is a caller bug, not a shape.</summary>
    private static double Sample(double? asked, string key, double fallback)
    {
        // A missing sample takes its fallback, which is itself checked.
        var value = asked ?? fallback;
        // Written as a negation so that NaN fails too, since both comparisons are false for NaN;
        // for example, 0 and 200.5 throw while 200 passes.
        if (!(value > 0 && value <= PreviewMax))
            throw new CommandException($"A preview's {key} is more than 0 and at most {PreviewMax:0} m.");
        return value;
    }

    /// <summary>
    /// This is the fallback storey for elements with no better one: the first in the model, or else
    /// the command fails.
    /// </summary>
    private static string AnyStorey(ICommandContext ctx) =>
        Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id ?? throw new CommandException("The project has no storey.");

    /// <summary>The highest storey lying below the host's lowest face; null when the host has no faces or no storey lies below it.</summary>
    private static string? StoreyUnder(ICommandContext ctx, Entity host)
    {
        // Edge faces are left out, so only real faces set the bottom.
        var faces = ElementFaces.Of(ctx.Services, host, ctx.Model).Where(f => !f.IsEdge).ToList();
        if (faces.Count == 0) return null;
        // The lowest Z of all outline points is taken as the host's underside.
        double bottom = faces.SelectMany(f => f.Outline).Min(p => p.Z);
        // A storey must lie at least 0.01 below that underside, and missing elevations count as 0.
        // For a beam bottom at 3.00 the limit is 2.99, so with storeys at 0.00 and 3.00 the one at
        // 0.00 is chosen.
        return Spatial.Storeys(ctx.Model).Where(s => s.Num("elevation", 0) <= bottom - 0.01).MaxBy(s => s.Num("elevation", 0))?.Id;
    }

    /// <summary>
    /// Unknown kinds fall through to the floor names, matching slab as the default kind elsewhere.
    /// </summary>
    private static string KindName(string kind) => kind switch { "beam" => "Beam formwork", "upright" => "Wall and column formwork", _ => "Floor formwork" };

    private static string KindWhat(string? kind) => kind switch { "beam" => "beams", "upright" => "walls, columns and footings", _ => "floors" };

    /// <summary>
    /// True only for a JSON boolean true; a missing key, null, the string "true" or a number all
    /// read as false.
    /// </summary>
    private static bool Bool(JsonObject a, string key) => a[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    /// <summary>
    /// Non-string entries are skipped, and a missing or non-array value yields an empty sequence.
    /// </summary>
    private static IEnumerable<string> Ids(JsonObject a, string key) =>
        (a[key] as JsonArray)?.Select(x => (string?)x).OfType<string>() ?? [];

    /// <summary>Only the keys the type's class recognises are kept; a formwork type also keeps a non-negative stripAfter.</summary>
    private static JsonObject Clean(string cls, string? kind, JsonObject spec)
    {
        var known = cls == "ZensarenScaffoldType" ? Scaffolds.DefaultSpec() : Formwork.DefaultSpec(kind ?? "slab");   // unknown kind → a floor's knobs
        var cleaned = new JsonObject();
        foreach (var (key, value) in spec)
        {
            // A key is kept if the default spec has it. stripAfter is an extra key for formwork
            // types, kept only when it reads as a number of at least 0, so a stripAfter of -1 or
            // "soon" is dropped.
            if (!known.ContainsKey(key) && !(cls == "ZensarenFormworkType" && key == "stripAfter" && Number(value) is >= 0))
                continue;
            // Values are deep-cloned because a JsonNode can have only one parent, so the caller's
            // node cannot be placed in the new object as it is.
            cleaned[key] = value?.DeepClone();
        }
        return cleaned;
    }

    private static Entity CreateType(ICommandContext ctx, string cls, string name, string? kind, JsonObject? spec)
    {
        // Names are trimmed and must keep at least one character.
        if (name.Trim().Length == 0) throw new CommandException("A type's name cannot be empty.");
        var attrs = new JsonObject { ["spec"] = Clean(cls, kind, spec ?? new()) };
        // Scaffold types are created without a kind; formwork types store theirs for the checks in
        // Type and updateFormwork.
        if (kind is not null) attrs["kind"] = kind;
        var t = new Entity(ctx.NewId(), cls, name.Trim(), attrs, "USERDEFINED");
        ctx.Add(t);
        return t;
    }

    private static Entity Type(ICommandContext ctx, string cls, string? kind, string? id)
    {
        // A named type must exist in the class and, for formwork, match the kind, with a missing
        // kind attribute read as slab.
        if (id is not null)
        {
            var t = Spatial.Require(ctx.Model, id, cls);
            if (kind is not null && (t.Str("kind") ?? "slab") != kind) throw new CommandException(t.Name + " is not a type for " + KindWhat(kind) + ".");
            return t;
        }
        // Called without naming a type: the first type of the kind, else a generic one
        var given = ctx.Model.OfClass(cls).FirstOrDefault(t => kind is null || t.Str("kind") == kind);
        // When none exists, a generic type is created and added; for example, kind beam gives
        // "Beam formwork (generic)".
        return given ?? CreateType(ctx, cls, cls == "ZensarenScaffoldType" ? "Facade scaffold (generic)" : KindName(kind ?? "slab") + " (generic)", kind, null);
    }

    /// <summary>One site work on one storey: typed, contained, and stamped with the execution phase when there is one.</summary>
    private static Entity Place(ICommandContext ctx, string cls, string name, JsonObject attrs, string predefined, string storeyId, Entity type)
    {
        // Writing one phase to both keys marks the element as created and demolished within the
        // execution phase; without a phase service, neither key is set.
        if (ctx.Services.Get<IPhaseService>()?.EnsureExecutionPhase(ctx) is { } phase)
        {
            attrs["phaseCreated"] = phase;
            attrs["phaseDemolished"] = phase;
        }
        // The suffix counts every element of the class already in the model: the first scaffold is
        // "Scaffold", the third "Scaffold 3".
        var count = ctx.Model.OfClass(cls).Count() + 1;
        var e = new Entity(ctx.NewId(), cls, count == 1 ? name : $"{name} {count}", attrs, predefined);
        ctx.Add(e);
        // Containment and the type relation are added after the element itself.
        Spatial.Contain(ctx, storeyId, e.Id);
        ctx.Relate("IfcRelDefinesByType", type.Id, e.Id);
        return e;
    }

    /// <summary>
    /// Formats to at most two decimals with a dot separator, whatever the culture: 2.5 gives "2.5",
    /// 3.14159 gives "3.14", and 4.0 gives "4".
    /// </summary>
    internal static string FormatNumber(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The first quantity of that name across all sets is used; if none has it, the text is empty.
    /// </summary>
    internal static string QuantityText(IReadOnlyList<QuantitySet> sets, string name) =>
        sets.SelectMany(s => s.Quantities).FirstOrDefault(q => q.Name == name) is { } quantity ? FormatNumber(quantity.Value) : "";
}
