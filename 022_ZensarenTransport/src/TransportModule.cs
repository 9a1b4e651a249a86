/*
 * Registers the elevator element class and its shared type class with the platform, together with
 * geometry, quantities, catalogues, services and the commands and preview query that edit
 * elevators. An edit flows through the same steps: attributes are cloned, a style is applied,
 * given values are merged and checked, and Normalize closes them to what ElevatorSpec reads.
 * Update and style saving then require ElevatorLayout.Resolve to succeed before the entity is
 * replaced. Retype attaches a type keyed on kind, drive, load and size, and Sync reconciles the
 * floor-slab openings tagged with the elevator's id. Project styles live as a JSON array on the
 * project entity, so saving, renaming or deleting one re-applies or retypes each elevator that
 * refers to it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Transport;

/// <summary>
/// Elevators.
///
/// An elevator stands on its bottom storey and reaches up to a top one; the stops between are computed, and
/// which of them it serves is an attribute. Its shaft, car and counterweight (or jack, or a vacuum lift's tube and
/// cabin) are parts of its own geometry, and it cuts an opening in each floor slab it passes through.
/// </summary>
public sealed class TransportModule : IZensarenModule
{
    public string Id => "transport";
    public string Name => "Transport";

    /// <summary>
    /// The class every elevator entity carries; Require, the syncOpenings and style commands, and
    /// the geometry and quantity hooks all select elevators by it.
    /// </summary>
    public const string Class = "IfcTransportElement";
    public const string TypeClass = "IfcTransportElementType";
    /// <summary>
    /// Set as the predefined type both on each elevator and on each type entity Retype creates.
    /// </summary>
    public const string Predefined = "ELEVATOR";

    public const string ShaftMaterial = "Reinforced concrete";
    public const string GlassMaterial = "Glass";
    public const string SteelMaterial = "Stainless steel";
    public const string WeightMaterial = "Steel";
    public const string PolycarbonateMaterial = "Clear polycarbonate";
    public const string AluminiumMaterial = "Aluminium";

    /// <summary>The key under which the project keeps its own styles.</summary>
    public const string StylesKey = "elevatorStyles";
    /// <summary>
    /// Ids of project styles start with this prefix. ApplyStyle and KindLabel use it to tell a
    /// project style from a shipped one, and saveStyle builds new ids as the prefix plus a fresh
    /// model id.
    /// </summary>
    public const string OwnPrefix = "own:";

    /// <summary>
    /// Attribute written on each floor opening that holds the owning elevator's id; OpeningsOf
    /// selects by it, which is how Sync finds the openings to keep, reshape or remove.
    /// </summary>
    public const string OpeningKey = "elevatorId";

    /// <summary>
    /// Colours for the four materials EnsureMaterials creates on every edit. Geometry also falls
    /// back to them when a part's material entity carries no colour of its own. Polycarbonate and
    /// aluminium are absent here because they are only made for vacuum lifts.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialColors = new()
    {
        [ShaftMaterial] = "#b8b4ad", [GlassMaterial] = "#bcd9e6", [SteelMaterial] = "#aab0b6", [WeightMaterial] = "#5d646c"
    };

    // A vacuum lift is a different animal, not a variant of a traction one.
    private static readonly IReadOnlyList<IReadOnlyDictionary<string, string[]>> NotVacuum = When("drive", "!vacuum");
    /// <summary>
    /// Display conditions on the drive attribute, passed as the last argument of the field
    /// descriptors below so that traction-type fields and tube fields are offered for different
    /// drives.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyDictionary<string, string[]>> IsVacuum = When("drive", "vacuum");

    /// <summary>
    /// The attributes a caller may set through "attrs". Merge rejects any key that is neither
    /// listed here nor handled specially, and validates each value against its descriptor's kind
    /// and range, for example a car width between 0.6 and 4 or a speed between 0.05 and 10.
    /// </summary>
    public static readonly IReadOnlyList<FieldDescriptor> Fields =
    [
        new("drive", "Drive", "choice", null, null, ElevatorSpec.Drives),
        new("load", "Rated load (kg)", "number", 50, 10000),
        new("persons", "Persons", "number", 1, 200),
        new("speed", "Speed (m/s)", "number", 0.05, 10),
        new("cabinWidth", "Car width", "length", 0.6, 4, null, false, null, NotVacuum),
        new("cabinDepth", "Car depth", "length", 0.6, 6, null, false, null, NotVacuum),
        new("cabinHeight", "Car height", "length", 1.9, 4),
        new("glass", "Glass car walls", "bool", null, null, null, false, null, NotVacuum),
        new("entrances", "Entrances", "choice", null, null, ElevatorSpec.Entrances, false, null, NotVacuum),
        new("doorWidth", "Door width", "length", 0.5, 3),
        new("doorHeight", "Door height", "length", 1.8, 3.5),
        new("doorOpening", "Door opening", "choice", null, null, ElevatorSpec.Openings, false, null, NotVacuum),
        new("doorPanels", "Door panels", "number", 1, 4, null, false, null, NotVacuum),

        // A vacuum lift is a tube, with the cabin inside it. These run the section and the tube, and stand aside
        // for the mechanical fields, which do not speak to it.
        new("tubeDiameter", "Tube diameter (outside)", "length", 0.6, 1.6, null, false, null, IsVacuum),
        new("cabinDiameter", "Cabin diameter", "length", 0.4, 1.52, null, false, null, IsVacuum),
        new("tubeMaterial", "Tube", "choice", null, null, ElevatorSpec.TubeMaterials, false, null, IsVacuum),
        new("columns", "Frame columns", "number", 0, 12, null, false, null, IsVacuum),
        new("columnSize", "Column size", "length", 0.02, 0.2, null, false, null, IsVacuum),
        new("ringBeamHeight", "Ring beam height", "length", 0.03, 0.6, null, false, null, IsVacuum),
        new("headUnitHeight", "Head unit height", "length", 0.2, 1.5, null, false, null, IsVacuum),
        new("baseRingHeight", "Base ring height", "length", 0.02, 0.3, null, false, null, IsVacuum),
        new("doorKind", "Landing doors", "choice", null, null, ElevatorSpec.VacuumDoors, false, null, IsVacuum),
        new("doorAngle", "Doors face (°)", "angle", -360, 360, null, false, null, IsVacuum),
        new("doorFrame", "Door frame", "length", 0, 0.2, null, false, null, IsVacuum),
        new("cabinDoor", "Cabin door", "choice", null, null, ElevatorSpec.CabinDoors, false, null, IsVacuum),
        new("frameColor", "Frame colour", "color", null, null, null, false, null, IsVacuum),
        new("tubeColor", "Tube colour", "color", null, null, null, false, null, IsVacuum),
        new("cabinColor", "Cabin colour", "color", null, null, null, false, null, IsVacuum),

        new("counterweight", "Counterweight side", "choice", null, null, ElevatorSpec.Sides, false, null, When("drive", "!hydraulic", "!vacuum")),
        new("jackSide", "Jack side", "choice", null, null, ["left", "right"], false, null, When("drive", "hydraulic")),
        new("accessible", "Accessible (EN 81-70)", "choice", null, null, ElevatorSpec.AccessibleTypes, false, null, NotVacuum),
        new("pit", "Pit depth", "length", 0.05, 4, null, false, null, NotVacuum),
        new("headroom", "Headroom over the top stop", "length", 2.2, 8, null, false, null, NotVacuum),
        new("machineRoom", "Machine room", "choice", null, null, ElevatorSpec.MachineRooms, false, null, When("drive", "traction", "hydraulic")),

        // Whether the shaft's walls are of glass.
        new("shaftGlass", "Glass shaft", "bool", null, null, null, false, null, NotVacuum),

        // The shaft's wall thickness, when no wall type is given and the shaft is not of glass.
        new("shaftThickness", "Shaft wall thickness", "length", 0.05, 0.6, null, false, null, [new Dictionary<string, string[]> { ["shaftWallTypeId"] = [""], ["shaftGlass"] = ["!true"], ["drive"] = ["!vacuum"] }]),

        new("fireFighting", "Firefighters lift (EN 81-72)", "bool", null, null, null, false, null, NotVacuum),
        new("fireExit", "Evacuation lift (fire exit)", "bool", null, null, null, false, null, null),

        // Turns the elevator about its centre: zero is with its entrance wall facing −Y.
        new("rotation", "Rotation (°)", "angle", -360, 360),
    ];

    // The attributes that are not fields: an edit or a style writes them itself.
    private static readonly string[] OwnKeys =
        ["topStoreyId", "unserved", "shaftWallTypeId", "style", "kind", "at", "doorAngles"];

    /// <summary>
    /// Builds a single-condition list from one attribute key and its accepted values, delegating to
    /// FieldDescriptor.When.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, string[]>> When(string key, params string[] values)
        => FieldDescriptor.When(key, values);

    /// <summary>
    /// Hooks run for the platform; each command receives the command context and its JSON
    /// arguments, and queries receive a read-only view.
    /// </summary>
    public void Register(IModuleRegistry r)
    {
        // The element class carries the field list; the type class carries none, since types are
        // made and named by Retype, not edited.
        r.Class(new ClassDescriptor(Class, "Elevator", Fields, "#9aa3ad", "element"));
        r.Class(new ClassDescriptor(TypeClass, "Elevator type", Array.Empty<FieldDescriptor>(), "#9aa3ad", "type"));

        // The geometry callback drops its third argument and draws from the entity and model
        // alone.
        r.Geometry(Class, (e, m, _) => Geometry(e, m));
        r.Quantities(Class, Quantities);
        r.Catalog("styles", new JsonArray(ElevatorStyles.All.Select(s => (JsonNode)s.ToJson()).ToArray()));
        // The EN 81 tables sent to the page: maxArea as load and area pairs, minAreaForPersons as
        // a flat list of numbers.
        r.Catalog("en81", new JsonObject
        {
            // The area each load is allowed, so the page can show it rather than hold its own copy of the table.
            ["maxArea"] = new JsonArray(En81.MaxArea.Select(x => (JsonNode)new JsonArray(x.Item1, x.Item2)).ToArray()),
            ["minAreaForPersons"] = new JsonArray(En81.MinAreaForPersons.Select(x => (JsonNode)x).ToArray()),
        });

        // One ElevatorFollowers instance is registered under four services, so placement,
        // transform, update and deletion hooks all reach the same object.
        var followers = new ElevatorFollowers();
        r.Service<IElementPlacement>(followers);
        r.Service<ITransformFollowers>(followers);
        r.Service<IElementUpdate>(followers);
        r.Service<IDeletion>(followers);
        r.Service<IStoreySpans>(new ElevatorSpans());
        r.Service<IIfcElementSets>(new ElevatorSets());
        r.Service<IScheduleSource>(new ElevatorSchedule());
        ElevatorSchedule.RegisterTemplate(r);

        r.Command("place", "Elevator", (ctx, a) =>
        {
            var m = ctx.Model;
            // Without a storeyId the elevator stands on the first storey Spatial.Storeys lists.
            string? storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id;
            var storey = Spatial.Require(m, storeyId, "IfcBuildingStorey");
            var at = Args.Point(a, "x", "y");
            string? topId = (string?)a["topStoreyId"];
            // Without a topStoreyId the elevator reaches the last storey in that same list.
            var top = topId != null ? Spatial.Require(ctx.Model, topId, "IfcBuildingStorey")
                : Spatial.Storeys(ctx.Model).Last();

            // Position is rounded through R before it is stored, and rotation defaults to zero
            // when not given.
            var attrs = new JsonObject
            {
                ["at"] = new JsonArray(R(at.X), R(at.Y)),
                ["rotation"] = Model.Json.Number(a["rotation"]) ?? 0,
                ["topStoreyId"] = top.Id,
            };
            // The style is applied before the caller's attrs so that any value the caller gives
            // overrides the style's.
            ApplyStyle(ctx.Model, attrs, (string?)a["style"] ?? "passenger-medium");
            if (a["attrs"] is JsonObject given) Merge(ctx, attrs, given, null);
            // With no previous attributes, none of Normalize's change-driven rules fire; only the
            // final closing of each value to the spec applies.
            Normalize(attrs, null);

            // Materials exist before the entity is added, so the layout and geometry can find them
            // by name.
            EnsureMaterials(ctx, attrs);
            // No Resolve check runs here: an elevator that cannot be laid out is still added,
            // Geometry then shows its problem as a diagnostic, and Sync cuts no slab for it.
            var e = new Model.Entity(ctx.NewId(), Class, "Elevator", attrs, predefinedType: Predefined);
            ctx.Add(e);
            Spatial.Contain(ctx, storey.Id, e.Id);

            // Retype and Sync both read the elevator back from the model, so they run only after
            // it has been added and contained.
            Retype(ctx, e.Id);
            Sync(ctx, e.Id);

            return new JsonObject { ["id"] = e.Id };
        });

        // The modeller's "Save changes" on an existing elevator.
        r.Command("update", "Change elevator", (ctx, a) =>
        {
            // Configure does the whole edit, including the layout checks that can throw.
            var e = Require(ctx.Model, (string?)a["id"]);
            Configure(ctx, e, a);
            return null;
        });

        // Re-does the floor openings for every elevator, or for the ones given.
        r.Command("syncOpenings", "Shaft openings", (ctx, a) =>
        {
            // An empty id list selects every elevator. The ToList calls keep enumeration separate
            // from the openings Sync adds and removes.
            var ids = Args.Ids(a).ToList();
            foreach (var e in ctx.Model.OfClass(Class).Where(x => ids.Count == 0 || ids.Contains(x.Id)).ToList())
                Sync(ctx, e.Id);
            return null;
        });

        // The style dialog saves the elevator with what it asked for, and reads the result back, so pick what it
        // holds rather than guessing at how this stores it.
        r.Command("saveStyle", "Save elevator style", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            // Configure runs first so the snapshot is taken from normalized, resolvable
            // attributes.
            Configure(ctx, e, a);
            // Configure replaced the entity, so the one held in e is stale and is read again.
            e = ctx.Model.Get(e.Id)!;

            // Names are trimmed; a missing or blank name is refused before anything is written to
            // the project.
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n
                ? n : throw new CommandException("Name the style.");

            var list = OwnStyles(ctx.Model);
            string? sid = (string?)a["styleId"];
            // The given styleId is reused only when it names an existing project style; a shipped
            // style id, or an unknown one, yields a new project style instead.
            string id = sid != null && list.Any(s => (string?)s["id"] == sid)
                ? sid : OwnPrefix + ctx.NewId();

            // The kind stored with the style is the elevator's current kind, which KindLabel falls
            // back to once the style is gone.
            var snapshot = new JsonObject
            {
                ["id"] = id,
                ["label"] = name,
                ["kind"] = e.Str("kind") ?? "passenger-medium",
                ["attrs"] = Snapshot(e),
            };

            // Entries are deep-cloned because a JsonNode can belong to one parent only, and those
            // in the list still sit in the project's attributes. The resaved style goes to the
            // end, so resaving reorders the list.
            var next = new List<JsonNode?>(list.Where(s => (string?)s["id"] != id).Select(s => s.DeepClone()))
            {
                snapshot,
            };
            // Writing an empty array would remove the key, but here at least the new snapshot is
            // always present.
            WriteStyles(ctx, new JsonArray([.. next]));

            // The edited elevator keeps its attributes since the snapshot came from them; every
            // other elevator on this style has the new values applied over its own. ApplyStyle
            // does not run Normalize, so those elevators take the stored values as they stand.
            foreach (var x in ctx.Model.OfClass(Class).Where(x => x.Id == e.Id || x.Str("style") == id).ToList())
            {
                var attrs = x.CloneAttrs();
                if (x.Id != e.Id) ApplyStyle(ctx.Model, attrs, id);
                attrs["style"] = id;
                ctx.Replace(x.With(attrs: attrs));
                Retype(ctx, x.Id);
                Sync(ctx, x.Id);
            }

            return new JsonObject { ["styleId"] = id };
        });

        r.Command("renameStyle", "Rename elevator style", (ctx, a) =>
        {
            string? id = (string?)a["styleId"];
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n
                ? n : throw new CommandException("Name the style.");

            var list = OwnStyles(ctx.Model);
            if (!list.Any(s => (string?)s["id"] == id)) throw new CommandException("There is no such elevator style.");

            WriteStyles(ctx, new JsonArray([.. list.Select(s =>
            {
                var t = (JsonObject)s.DeepClone();
                if ((string?)t["id"] == id) t["label"] = name;
                return t;
            })]));

            // KindLabel reads a project style's label, and the label is the first part of Retype's
            // key, so renaming changes the key. For example, a style renamed from "Lobby" to
            // "Main" moves its elevators from a "Lobby|…" type to a "Main|…" one.
            foreach (var e in ctx.Model.OfClass(Class).Where(x => x.Str("style") == id).ToList())
                Retype(ctx, e.Id);
            return null;
        });

        r.Command("deleteStyle", "Delete elevator style", (ctx, a) =>
        {
            string? id = (string?)a["styleId"];
            var list = OwnStyles(ctx.Model);
            if (!list.Any(s => (string?)s["id"] == id)) throw new CommandException("There is no such elevator style.");

            // Elements are deep-cloned for the same single-parent reason as in saveStyle.
            WriteStyles(ctx, new JsonArray([.. list.Where(s => (string?)s["id"] != id).Select(s => s.DeepClone())]));

            // The elevators keep every attribute the style gave them; only the style link goes.
            foreach (var e in ctx.Model.OfClass(Class).Where(x => x.Str("style") == id).ToList())
            {
                var attrs = e.CloneAttrs();
                // Without a style attribute KindLabel falls back to the kind, so Retype moves
                // these elevators to a type named after the shipped style of that kind.
                attrs.Remove("style");
                ctx.Replace(e.With(attrs: attrs));
                Retype(ctx, e.Id);
            }
            return null;
        });

        r.Query("preview", (q, a) =>
        {
            // A missing id becomes an empty string, which Require turns into "Pick an elevator."
            // when the model returns no entity for it.
            string id = (string?)a["id"] ?? "";
            var e = Require(q.Model, id);

            // The query works on a clone and never writes, so the same steps as Configure can run
            // here on a read-only view.
            var attrs = e.CloneAttrs();
            if ((string?)a["style"] is string style) ApplyStyle(q.Model, attrs, style);
            // There is no command context in a query, so the model is passed on its own for storey
            // and wall type lookups.
            if (a["attrs"] is JsonObject given) Merge(null, attrs, given, q.Model);
            // Normalizing against the stored attributes lets a preview show the same follow-on
            // changes, such as a new machine room after a drive change, that saving would make.
            Normalize(attrs, e.Attrs);

            var project = e.With(attrs: attrs);
            // Instead of throwing, an unresolvable layout is reported to the page as a problem.
            var lay = ElevatorLayout.Resolve(q.Model, project, out string? problem);
            if (lay == null) return new JsonObject { ["problem"] = problem };
            return Preview(q.Model, lay, attrs);
        });
    }

    // 0.01 mm, so a resolved elevator is written at one rather than at whatever float arithmetic happened to produce.
    private static double R(double v) => Math.Round(v, 5);

    /// <summary>
    /// Millimetre text for summaries and type keys, delegated to the model's number formatting; R
    /// rounds to five decimals, so in metres R(1.2345678) gives 1.23457.
    /// </summary>
    private static string Mm(double v) => Zensaren.Model.Numbers.Mm(v);
    /// <summary>
    /// Two decimals in the invariant culture, so 2.5 gives "2.50" whatever the locale.
    /// </summary>
    private static string M2(double v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private static Model.Entity Require(IModelView m, string? id)
    {
        // A null id is looked up as an empty string; a missing entity or one of another class both
        // throw the same command error.
        var e = m.Get(id ?? "");
        if (e == null || e.Class != Class) throw new CommandException("Pick an elevator.");
        return e;
    }

    public static Model.Entity? TypeOf(IModelView m, Model.Entity e) => Types.Of(m, e, TypeClass);

    // --- materials ---

    private static void EnsureMaterials(IEdit edit, JsonObject? attrs = null)
    {
        // The four base materials are ensured on every call, whatever the drive.
        foreach (var (name, color) in MaterialColors)
            Materials.Ensure(edit, name, color);

        // A vacuum lift's tube is clear, and its frame is aluminium.
        if (attrs != null && new ElevatorSpec(attrs).Vacuum)
        {
            // Polycarbonate is added as a full material entity here because it carries
            // transparency, transmission, roughness and index of refraction besides its colour; it
            // is made only when no material of that name exists.
            if (Materials.Find(edit.Model, PolycarbonateMaterial) == null)
                edit.Add(new Model.Entity(edit.NewId(), "IfcMaterial", PolycarbonateMaterial,
                    new JsonObject { ["color"] = "#cfe6ee", ["transparency"] = 0.6, ["transmission"] = 0.9, ["roughness"] = 0.1, ["ior"] = 1.58 }));
            Materials.Ensure(edit, AluminiumMaterial, "#8e959c");
        }
    }

    // --- the project's own elevator styles ---

    /// <summary>The project's own styles, read from the project entity. A model of another shape simply has none of its own.</summary>
    public static List<JsonObject> OwnStyles(IModelView m)
        => Spatial.Project(m)?.Attrs[StylesKey] is JsonArray a ? [.. a.OfType<JsonObject>()] : [];

    /// <summary>
    /// OwnStyles, which this pairs with, returns the live nodes of the project's array, skipping
    /// entries that are not objects and returning none when the project or the key is absent; that
    /// is why every writer deep-clones before building a new array.
    /// </summary>
    private static void WriteStyles(ICommandContext ctx, JsonArray list)
    {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The project is missing.");
        var attrs = project.CloneAttrs();
        // An empty list removes the key rather than storing an empty array, so OwnStyles reads
        // both cases the same.
        if (list.Count == 0) attrs.Remove(StylesKey);
        else attrs[StylesKey] = list;
        ctx.Replace(project.With(attrs: attrs));
    }

    /// <summary>What a style keeps: the style's fields, the jack side and the shaft's wall type.</summary>
    private static JsonObject Snapshot(Model.Entity e)
    {
        // The key set is the same one ApplyStyle clears, so applying a saved snapshot restores
        // exactly these attributes. Absent or null attributes are left out, which makes them
        // cleared when the style is applied.
        var shape = new JsonObject();
        string[] keys = [.. ElevatorStyles.Fields, "jackSide", "shaftWallTypeId"];
        foreach (var k in keys)
            if (e.Attrs[k] != null) shape[k] = e.Attrs[k]!.DeepClone();
        return shape;
    }

    /// <summary>
    /// Fills in a style: one that ships with the module, or one of the project's own. The style's fields are
    /// cleared and the style's values put in their place.
    /// </summary>
    public static void ApplyStyle(IModelView m, JsonObject attrs, string id)
    {
        JsonObject shape;
        string kind;

        // Project styles are told apart by their ordinal prefix; any other id must name a shipped
        // style.
        if (id.StartsWith(OwnPrefix, StringComparison.Ordinal))
        {
            var s = OwnStyles(m).FirstOrDefault(s => (string?)s["id"] == id)
                ?? throw new CommandException("There is no such elevator style.");
            // A project style with no attrs object applies as an empty one, which clears every
            // style field.
            shape = s["attrs"] as JsonObject ?? new JsonObject();
            kind = (string?)s["kind"] ?? "passenger-medium";
        }
        else
        {
            // An unknown shipped id is refused with the full list of shipped ids in the message.
            var style = ElevatorStyles.Find(id) ?? throw new CommandException(
                $"An elevator style is one of {string.Join(", ", ElevatorStyles.All.Select(x => x.Id))}, or the project's own.");
            shape = style.Values;
            // For a shipped style, its id doubles as the kind.
            kind = style.Id;
        }

        // Clearing first means a field the new style leaves out does not linger from the previous
        // style.
        string[] dims = [.. ElevatorStyles.Fields, "jackSide", "shaftWallTypeId"];
        foreach (var k in dims) attrs.Remove(k);
        // Values are deep-cloned so the element's attributes share no node with the catalogue or
        // the project's style array.
        foreach (var kv in shape) attrs[kv.Key] = kv.Value?.DeepClone();
        attrs["style"] = id;
        attrs["kind"] = kind;
    }

    private static void Merge(ICommandContext? ctx, JsonObject attrs, JsonObject given, IModelView? model)
    {
        // Callers pass either a command context or a model view; the context's model takes
        // precedence.
        IModelView m = ctx?.Model ?? model!;
        foreach (var kv in given)
        {
            var v = kv.Value;
            // A null top storey removes the attribute; any other value must name a building
            // storey, and its id is stored.
            if (kv.Key == "topStoreyId")
            {
                if (v == null) attrs.Remove(kv.Key);
                else attrs[kv.Key] = Spatial.Require(m, (string?)v, "IfcBuildingStorey").Id;
                continue;
            }
            if (kv.Key == "unserved")
            {
                // Strings are kept and duplicates dropped in first-seen order, so ["s1", "s1",
                // null] becomes ["s1"]; an empty result, or a value that is not an array, removes
                // the key.
                if (v is not JsonArray a || a.Count == 0) attrs.Remove(kv.Key);
                else attrs[kv.Key] = new JsonArray([.. a.Select(x => (string?)x).OfType<string>().Distinct().Select(x => (JsonNode?)x).ToArray()]);
                continue;
            }
            // Blank clears the wall type; any other id must name an IfcWallType in the model,
            // otherwise the command fails.
            if (kv.Key == "shaftWallTypeId")
            {
                // Empty clears it; otherwise it must be a wall type in the model.
                if ((string?)v is not { Length: > 0 } s) attrs.Remove(kv.Key);
                else attrs[kv.Key] = m.Get(s) is { Class: "IfcWallType" }
                    ? s : throw new CommandException("The shaft's walls take a wall type.");
                continue;
            }
            if (kv.Key == "doorAngles")
            {
                // A door angle per storey, in degrees, brought into 0..360.
                if (v is not JsonObject a) { attrs.Remove(kv.Key); continue; }
                // Every key must name a storey, even when its value is null; null values are
                // dropped.
                var clean = new JsonObject();
                foreach (var x in a)
                {
                    Spatial.Require(m, x.Key, "IfcBuildingStorey");
                    if (x.Value != null)
                    {
                        if (Model.Json.Number(x.Value) is not { } d || !double.IsFinite(d))
                            throw new CommandException("A landing's door faces an angle in degrees.");
                        // The angle is brought into 0..360 and rounded to six decimals: −90 gives
                        // ((−90 % 360) + 360) % 360 = 270, and 450 gives (90 + 360) % 360 = 90.
                        clean[x.Key] = Math.Round(((d % 360) + 360) % 360, 6);
                    }
                }
                // A map left empty removes the key, so an empty object and an absent key read the
                // same.
                if (clean.Count == 0) attrs.Remove(kv.Key);
                else attrs[kv.Key] = clean;
                continue;
            }
            // The point is parsed twice, once for each coordinate, and both are rounded like a
            // placed position.
            if (kv.Key == "at") { attrs[kv.Key] = new JsonArray(R(Args.Point(v, "at").X), R(Args.Point(v, "at").Y)); continue; }

            // Any other key, including style and kind, must be a field; such keys are set through
            // the style argument, not through attrs.
            var field = Fields.FirstOrDefault(x => x.Key == kv.Key)
                ?? throw new CommandException($"An elevator has no field „{kv.Key}”.");
            // Null removes the attribute, so the spec falls back to whatever it reads for a
            // missing value.
            if (v == null) attrs.Remove(kv.Key);
            else attrs[kv.Key] = Zensaren.Platform.Fields.Check(field, v, null);
        }
    }

    /// <summary>Brings an elevator's attributes in line with its drive, and closes each to what the spec reads.</summary>
    public static void Normalize(JsonObject attrs, JsonObject? before)
    {
        // The spec is read from the incoming attributes; it is read again further down, after the
        // change-driven rules have written theirs.
        var spec = new ElevatorSpec(attrs);

        // A change of drive brings the machine room that drive implies.
        ElevatorSpec? prev = before != null ? new ElevatorSpec(before) : null;
        // A drive change sets the machine room that drive implies: traction gives top, hydraulic
        // beside, any other none. The drive rules further down may override it again.
        if (prev != null && prev.Drive != spec.Drive)
            attrs["machineRoom"] = spec.Drive switch
            {
                "traction" => "top",
                "hydraulic" => "beside",
                _ => "none",
            };

        // Leaving a vacuum lift brings the suggested pit and headroom; a lift that is not one keeps no vacuum fields.
        if (prev != null && prev.Vacuum && !spec.Vacuum)
        {
            // A lift leaving vacuum had no meaningful pit or headroom, so both start at the
            // suggested values for the new drive and speed.
            attrs["pit"] = ElevatorSpec.SuggestedPit(spec.Drive, spec.Speed);
            attrs["headroom"] = ElevatorSpec.SuggestedHeadroom(spec.Drive, spec.Speed);
        }
        if (!spec.Vacuum)
        {
            // The vacuum fields and per-storey door angles are dropped so a traction lift carries
            // none of them.
            foreach (var k in ElevatorStyles.VacuumFields) attrs.Remove(k);
            attrs.Remove("doorAngles");
        }

        // The cabin follows the tube's diameter while it is the derived one and was not set in the same edit.
        if (spec.Vacuum && prev != null && prev.Vacuum
            && Math.Abs(prev.TubeDiameter - spec.TubeDiameter) > 1e-9
            && Model.Json.Number(attrs["cabinDiameter"]) == Model.Json.Number(before!["cabinDiameter"])
            && Math.Abs(prev.CabinDiameter - ElevatorSpec.DerivedCabinDiameter(prev.TubeDiameter)) < 1e-6)
            attrs["cabinDiameter"] = ElevatorSpec.DerivedCabinDiameter(spec.TubeDiameter);

        // A pit and headroom that were the suggested ones follow a change of drive or speed.
        if (prev != null && (prev.Drive != spec.Drive || Math.Abs(prev.Speed - spec.Speed) > 1e-9))
        {
            // Pit and headroom follow only when they matched the previous suggestion within 1e-6,
            // so a hand-set value is kept. For example, a pit equal to SuggestedPit(previous
            // drive, previous speed) becomes SuggestedPit(new drive, new speed).
            if (Math.Abs(prev.Pit - ElevatorSpec.SuggestedPit(prev.Drive, prev.Speed)) < 1e-6)
                attrs["pit"] = ElevatorSpec.SuggestedPit(spec.Drive, spec.Speed);
            if (Math.Abs(prev.Headroom - ElevatorSpec.SuggestedHeadroom(prev.Drive, prev.Speed)) < 1e-6)
                attrs["headroom"] = ElevatorSpec.SuggestedHeadroom(spec.Drive, spec.Speed);
        }

        // These drives have no machine room at all, whatever the drive-change rule set above.
        if (spec.Drive is "mrl" or "home" or "vacuum") attrs["machineRoom"] = "none";
        // Only a hydraulic lift can have its machine room beside the shaft; a traction lift set to
        // beside is moved to top.
        if (spec.Drive != "hydraulic" && (string?)attrs["machineRoom"] == "beside") attrs["machineRoom"] = "top";

        // A hydraulic lift's jack stands on one side, and the counterweight field follows it.
        if (spec.Drive == "hydraulic")
        {
            // A valid jack side is kept; otherwise it is taken from the counterweight, with right
            // staying right and anything else becoming left. The counterweight then mirrors the
            // jack side, so the two never disagree on a hydraulic lift.
            string side = attrs["jackSide"] is JsonValue j && j.TryGetValue(out string? js) && js is "left" or "right"
                ? js : (string?)attrs["counterweight"] == "right" ? "right" : "left";
            attrs["jackSide"] = side;
            attrs["counterweight"] = side;
        }

        // The spec is read again so that every value written back is what ElevatorSpec makes of
        // the attributes as they now stand.
        spec = new ElevatorSpec(attrs);
        attrs["drive"] = spec.Drive;
        attrs["load"] = spec.Load;
        attrs["speed"] = spec.Speed;
        attrs["persons"] = spec.Persons;
        attrs["cabinWidth"] = spec.CabinWidth;
        attrs["cabinDepth"] = spec.CabinDepth;
        attrs["cabinHeight"] = spec.CabinHeight;
        attrs["entrances"] = spec.Entrance;
        attrs["doorWidth"] = spec.DoorWidth;
        attrs["doorHeight"] = spec.DoorHeight;
        attrs["doorOpening"] = spec.DoorOpening;
        attrs["doorPanels"] = spec.DoorPanels;
        attrs["counterweight"] = spec.Counterweight;
        attrs["accessible"] = spec.Accessible;
        attrs["pit"] = spec.Pit;
        attrs["headroom"] = spec.Headroom;
        attrs["machineRoom"] = spec.MachineRoom;
        attrs["shaftThickness"] = spec.ShaftThickness;
        // Anything other than a JSON true, including a missing value or the string "true", becomes
        // false.
        foreach (var k in new[] { "glass", "shaftGlass", "fireFighting", "fireExit" }) attrs[k] = attrs[k] is JsonValue b && b.TryGetValue(out bool flag) && flag;

        // Vacuum-lift ones, closed to what the spec reads.
        if (spec.Vacuum)
        {
            // A vacuum lift is drawn with no glass car or shaft, whatever the flags said.
            attrs["glass"] = false;
            attrs["shaftGlass"] = false;
            attrs["tubeDiameter"] = spec.TubeDiameter;
            attrs["cabinDiameter"] = spec.CabinDiameter;
            attrs["tubeMaterial"] = spec.TubeMaterial;
            attrs["columns"] = spec.Columns;
            attrs["columnSize"] = spec.ColumnSize;
            attrs["ringBeamHeight"] = spec.RingBeamHeight;
            attrs["headUnitHeight"] = spec.HeadUnitHeight;
            attrs["baseRingHeight"] = spec.BaseRingHeight;
            attrs["doorKind"] = spec.DoorKind;
            attrs["doorAngle"] = spec.DoorAngle;
            attrs["doorFrame"] = spec.DoorFrame;
            attrs["cabinDoor"] = spec.CabinDoor;
            attrs["frameColor"] = spec.FrameColor;
            attrs["tubeColor"] = spec.TubeColor;
            attrs["cabinColor"] = spec.CabinColor;
        }
    }

    /// <summary>
    /// Runs the shared edit path for update and saveStyle: the layout is checked on the edited
    /// attributes before anything is written, and checked again if the elevator moves to another
    /// bottom storey.
    /// </summary>
    private static void Configure(ICommandContext ctx, Model.Entity e, JsonObject a)
    {
        var attrs = e.CloneAttrs();
        // Style first, then the given attrs, so explicit values win over the style's.
        if ((string?)a["style"] is string s) ApplyStyle(ctx.Model, attrs, s);
        if (a["attrs"] is JsonObject given) Merge(ctx, attrs, given, null);
        Normalize(attrs, e.Attrs);

        var project = e.With(attrs: attrs);
        EnsureMaterials(ctx, attrs);
        // The check runs on a detached copy against the current model, so a failure throws before
        // the model holds the edited elevator.
        if (ElevatorLayout.Resolve(ctx.Model, project, out string? problem) == null)
            throw new CommandException(problem ?? "The elevator cannot be built so.");

        ctx.Replace(project);

        // The elevator is moved to another storey only when a different bottom storey is given.
        if ((string?)a["bottomStoreyId"] is string bsid && bsid != Spatial.StoreyOf(ctx.Model, e.Id)?.Id)
            Spatial.Contain(ctx, Spatial.Require(ctx.Model, bsid, "IfcBuildingStorey").Id, e.Id);
        // The check above ran on the storey the elevator stood on, so it is made again where it now stands.
        if (ElevatorLayout.Resolve(ctx.Model, ctx.Model.Get(e.Id)!, out problem) == null)
            throw new CommandException(problem ?? "The elevator cannot be built so.");

        // Retype and Sync run last, after the elevator's position and storey are settled.
        Retype(ctx, e.Id);
        Sync(ctx, e.Id);
    }

    /// <summary>The style an elevator was given, when it is its own; its size class otherwise.</summary>
    public static string? KindLabel(IModelView m, Model.Entity e)
    {
        // Only a project style that still exists supplies its label; a missing label gives
        // "Elevator".
        string? sid = e.Str("style");
        if (sid != null && sid.StartsWith(OwnPrefix, StringComparison.Ordinal))
        {
            var s = OwnStyles(m).FirstOrDefault(s => (string?)s["id"] == sid);
            if (s != null) return (string?)s["label"] ?? "Elevator";
        }
        // Otherwise the shipped style matching the kind supplies the label, and an unknown or
        // missing kind gives "Elevator", so the result is never null.
        return ElevatorStyles.Find(e.Str("kind"))?.Label ?? "Elevator";
    }

    /// <summary>Gives an elevator the type for its style, drive, load and size, and drops the old type when nothing else uses it.</summary>
    public static void Retype(ICommandContext ctx, string id)
    {
        // Elevators with the same key share one type entity, so the key holds only what
        // distinguishes types.
        var e = ctx.Model.Get(id)!;
        var spec = new ElevatorSpec(e.Attrs);
        var kind = KindLabel(ctx.Model, e)!;
        // The key joins the kind label with the drive, load and car size in millimetres, or for a
        // vacuum lift with the outside tube diameter; two elevators differing only in speed or pit
        // share a type.
        string key = spec.Vacuum
            ? $"{kind}|vacuum|{spec.Load}|{Mm(spec.TubeDiameter)}"
            : $"{kind}|{spec.Drive}|{spec.Load}|{Mm(spec.CabinWidth)}x{Mm(spec.CabinDepth)}";
        string label = spec.Vacuum ? $"{kind}, Ø {Mm(spec.TubeDiameter)}" : $"{kind} {spec.Load.ToString(System.Globalization.CultureInfo.InvariantCulture)} kg, {Mm(spec.CabinWidth)} × {Mm(spec.CabinDepth)}";

        var old = TypeOf(ctx.Model, e);
        // An elevator already on the type for its key needs no change.
        if (old?.Str("key") == key) return;

        var type = ctx.Model.OfClass(TypeClass).FirstOrDefault(t => t.Str("key") == key);
        // The type is created on first use and stamped with its key and kind so later elevators
        // can find and reuse it.
        if (type == null)
        {
            type = new Model.Entity(ctx.NewId(), TypeClass, label,
                new JsonObject { ["key"] = key, ["kind"] = e.Str("kind") ?? "" },
                predefinedType: Predefined);
            ctx.Add(type);
        }
        ctx.Relate("IfcRelDefinesByType", type.Id, e.Id);
        // The elevator takes the type's name only when it had no type, still carries the old
        // type's name, or carries the default name, so a name given by hand is kept.
        if (old == null || e.Name == old.Name || e.Name == "Elevator")
            ctx.Replace(ctx.Model.Get(id)!.With(type.Name));
        // The old type is removed only when it carries a key, holds no articles, and no elevator
        // is still related to it.
        if (old?.Str("key") != null && old.Attrs["articles"] == null
            && !ctx.Model.RelatedOf(old.Id, "IfcRelDefinesByType").Any())
            ctx.Remove(old.Id);
    }

    // --- the floor openings ---

    /// <summary>The openings cutting a storey for an elevator, by the elevator they belong to.</summary>
    public static IEnumerable<Model.Entity> OpeningsOf(IModelView m, string id)
        => m.OfClass("IfcOpeningElement").Where(o => o.Str(OpeningKey) == id);

    /// <summary>
    /// The slabs a floor opening goes through: those whose top lies above the pit and below where the shaft opens
    /// to, and whose contour overlaps the shaft's outline.
    /// </summary>
    public static List<Model.Entity> FloorsCut(IModelView m, ElevatorLayout l)
    {
        // A slab qualifies when its top lies more than 1 cm above the pit floor and more than 1 cm
        // below ZOpenTo. With a pit at −1.20, a slab top at −1.19 is skipped and one at −1.00 is
        // cut. Contours of fewer than three points are ignored.
        var shaft = l.Outer;
        var cut = new List<Model.Entity>();
        foreach (var s in m.OfClass("IfcSlab"))
        {
            double top = Slabs.Top(m, s);
            if (top <= l.ZPit + 0.01 || top >= l.ZOpenTo - 0.01) continue;
            var footprint = Slabs.Contour(s);
            if (footprint.Count >= 3 && Overlaps(shaft, footprint)) cut.Add(s);
        }
        return cut;
    }

    private static bool Overlaps(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        // Overlap is found when a vertex of either polygon lies inside the other, or when any pair
        // of edges properly crosses. Edges that only touch or run along each other do not count,
        // because Cross needs strictly opposite signs.
        var ra = a.ToArray();
        var rb = b.ToArray();
        if (a.Any(p => Polygon2.Inside(new[] { rb }, p))) return true;
        if (b.Any(p => Polygon2.Inside(new[] { ra }, p))) return true;
        for (int i = 0; i < a.Count; i++)
            for (int j = 0; j < b.Count; j++)
                if (Cross(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count])) return true;
        return false;
    }

    private static bool Cross(Vec2 p1, Vec2 p2, Vec2 q1, Vec2 q2)
    {
        // O is the cross product of p−o and q−o; its sign tells which side of the line o→p the
        // point q lies on.
        double O(Vec2 o, Vec2 p, Vec2 q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        double d1 = O(q1, q2, p1), d2 = O(q1, q2, p2), d3 = O(p1, p2, q1), d4 = O(p1, p2, q2);
        // Each segment's ends must lie strictly on opposite sides of the other. For (0,0)–(2,2)
        // against (0,2)–(2,0), d1 = −4 and d2 = 4, so their product is negative, as is d3·d4, and
        // the segments cross.
        return d1 * d2 < 0 && d3 * d4 < 0;
    }

    /// <summary>Reconciles an elevator's floor openings and its cut on the storeys it goes through, bringing both in line with the elevator.</summary>
    public static void Sync(ICommandContext ctx, string id)
    {
        var m = ctx.Model;
        // An elevator that is missing or does not resolve gets an empty cut list, so all its
        // existing openings are removed below.
        var existing = OpeningsOf(m, id).ToList();
        var e = m.Get(id);
        // An elevator that does not resolve in this model has no footprint.
        var lay = e != null ? ElevatorLayout.Resolve(m, e, out _) : null;
        var cut = lay != null ? FloorsCut(m, lay) : [];

        // The contour is rounded like a placed position, so comparing JSON text matches openings
        // that were already written from the same outline.
        var contour = lay != null ? Slabs.ContourJson(lay.Outer.Select(p => new Vec2(R(p.X), R(p.Y)))) : null;

        // An opening whose host is one of these floors is already there; one whose host is not among them goes.
        foreach (var o in existing)
        {
            var host = m.RelatingOf(o.Id, "IfcRelVoidsElement");
            // Removing each kept host from the cut list leaves only the slabs with no opening yet,
            // so no slab gets a second opening for this elevator.
            if (host == null || !cut.Any(f => f.Id == host.Id)) { ctx.Remove(o.Id); continue; }
            cut.RemoveAll(f => f.Id == host.Id);

            // An opening whose contour text is unchanged is left as it is; only one whose shaft
            // outline moved is replaced.
            if (contour != null && o.Attrs["contour"]?.ToJsonString() != contour.ToJsonString())
            {
                var attrs = o.CloneAttrs();
                attrs["contour"] = contour.DeepClone();
                ctx.Replace(o.With(attrs: attrs));
            }
        }

        foreach (var s in cut)
        {
            // Each new opening is tagged with the elevator's id so later syncs and OpeningsOf can
            // find it.
            var op = Slabs.AddOpening(ctx, s, lay!.Outer);
            var attrs = op.CloneAttrs();
            attrs[OpeningKey] = id;
            ctx.Replace(op.With("Elevator shaft", attrs));
        }
    }

    // --- geometry ---

    public static ElementGeometry Geometry(Model.Entity e, IModelView m)
    {
        // An elevator that does not resolve draws nothing and reports the layout's problem, or a
        // generic one, as a diagnostic.
        var lay = ElevatorLayout.Resolve(m, e, out string? problem);
        if (lay == null) return new ElementGeometry([], Diagnostics: [problem ?? "The elevator cannot be built."]);
        if (lay.Spec.Vacuum) return VacuumGeometry(e, m, lay);

        var parts = new List<GeometryPart>();

        foreach (var (role, label, solids, kind) in lay.Bodies())
        {
            // Body kinds map to materials: shaft to reinforced concrete, glass to glass, metal to
            // steel, and any other kind to stainless steel.
            var (mat, defaultColor) = kind switch
            {
                "shaft" => (ShaftMaterial, MaterialColors[ShaftMaterial]),
                "glass" => (GlassMaterial, MaterialColors[GlassMaterial]),
                "metal" => (WeightMaterial, MaterialColors[WeightMaterial]),
                _ => (SteelMaterial, MaterialColors[SteelMaterial]),
            };
            // Shaft bodies use the layout's wall material, except the machine room, which takes
            // reinforced concrete when that material exists. Other bodies look their material up
            // by name.
            var materialId = kind == "shaft"
                ? role == "machineRoom"
                    ? Materials.Find(m, ShaftMaterial)?.Id ?? lay.WallMaterial
                    : lay.WallMaterial
                : Materials.Find(m, mat)?.Id;
            // A material entity's own colour wins over the default, so recolouring a material
            // recolours these parts.
            var color = materialId != null && m.Get(materialId) is { } mm ? mm.Str("color") ?? defaultColor : defaultColor;
            // Only shaft bodies are cut in plan.
            parts.Add(new GeometryPart(label, color, Combine(solids), materialId, role) { CutInPlan = kind == "shaft" });
        }

        // The plan is drawn for the elevator's own storey, or for its bottom stop's.
        var plan = lay.PlanOn(Spatial.StoreyOf(m, e.Id)?.Id ?? lay.Stops[0].Storey.Id);
        // The outline lists the position first, then the outer ring, then the inner ring.
        var outline = new List<Vec2>(1 + lay.Outer.Length + lay.Inner.Length) { lay.At };
        outline.AddRange(lay.Outer);
        outline.AddRange(lay.Inner);
        return new ElementGeometry(parts, plan, outline);
    }

    private static ElementGeometry VacuumGeometry(Model.Entity e, IModelView m, ElevatorLayout l)
    {
        var spec = l.Spec;
        // The frame and cabin use aluminium when it exists, and otherwise stainless steel.
        var frameId = Materials.Find(m, AluminiumMaterial)?.Id ?? Materials.Find(m, SteelMaterial)?.Id;

        var parts = new List<GeometryPart>();
        foreach (var (role, label, solids, kind) in l.Bodies())
        {
            // Tube, glass and door bodies take the layout's wall material in the tube colour; the
            // cabin takes the frame material in the cabin colour; any other kind takes the frame
            // colour.
            var (materialId, color) = kind switch
            {
                "tube" or "glass" or "doors" => (l.WallMaterial, spec.TubeColor),
                "cabin" => (frameId, spec.CabinColor),
                _ => (frameId, spec.FrameColor),
            };
            parts.Add(new GeometryPart(label, color, Combine(solids), materialId, role) { CutInPlan = kind is "tube" or "frame" });
        }

        var plan = l.PlanOn(Spatial.StoreyOf(m, e.Id)?.Id ?? l.Stops[0].Storey.Id);
        // A vacuum lift's outline has no inner ring, only the position and the outer ring.
        var outline = new List<Vec2>(1 + l.Outer.Length) { l.At };
        outline.AddRange(l.Outer);
        return new ElementGeometry(parts, plan, outline);
    }

    private static Solid Combine(IReadOnlyList<Solid> solids)
    {
        // A single solid is returned as it is; otherwise all solids merge into one, taking the
        // first solid's tag.
        if (solids.Count == 1) return solids[0];
        var verts = new List<Vec3>();
        var faces = new List<Face>();
        foreach (var p in solids)
        {
            int o = verts.Count;
            verts.AddRange(p.Vertices);
            // Face indices are shifted by the number of vertices already gathered: when the first
            // solid has 8 vertices, index 0 of the second becomes 8.
            faces.AddRange(p.Faces.Select(f => f with { Outer = f.Outer.Select(i => i + o).ToArray(), Holes = f.Holes.Select(h => h.Select(i => i + o).ToArray()).ToArray() }));
        }
        return new Solid(verts.ToArray(), faces.ToArray(), solids[0].Tag);
    }

    private static IEnumerable<QuantitySet> Quantities(Model.Entity e, ElementGeometry g, IModelView m)
    {
        // An elevator that cannot be laid out yields no quantity set at all.
        var lay = ElevatorLayout.Resolve(m, e, out _);
        if (lay == null) yield break;
        // Shaft height runs from the shaft bottom to the top of its cover. With ZBottom −1.4,
        // ZHead 12 and Tc 0.2 it is 12 + 0.2 + 1.4 = 13.6.
        yield return new QuantitySet("Zensaren_LiftQuantities", (Quantity[])[
            new Quantity("Count", 1, "COUNT", "Elevators"),
            new Quantity("Stops", lay.Stops.Count, "COUNT", "Stops"),
            new Quantity("ServedStops", lay.Stops.Count(s => s.Served), "COUNT", "Stops served"),
            new Quantity("TravelHeight", R(lay.Travel), "LENGTH", "Travel"),
            new Quantity("ShaftHeight", R(lay.ZHead + lay.Tc - lay.ZBottom), "LENGTH", "Shaft height"),
            new Quantity("ShaftArea", R(lay.FootprintArea), "AREA", "Shaft footprint"),
        ]);
    }

    // --- the modeller's own drawing ---

    private static JsonArray Pts(IEnumerable<Vec2> pts)
        => new(pts.SelectMany(p => new JsonNode[] { R(p.X), R(p.Y) }).ToArray());

    private static JsonObject Preview(IModelView m, ElevatorLayout lay, JsonObject attrs)
    {
        // The copy sits at the origin with no rotation, so the plan and section are drawn in the
        // elevator's own frame. The placed layout is kept for FloorsCut, which needs real
        // coordinates.
        var l = new ElevatorLayout
        {
            Spec = lay.Spec, At = new Vec2(0, 0), Rotation = 0, Wi = lay.Wi, Di = lay.Di, T = lay.T, Tp = lay.Tp, Tc = lay.Tc,
            Cx = lay.Cx, Cy0 = lay.Cy0, Cy1 = lay.Cy1, Dx0 = lay.Dx0, Dx1 = lay.Dx1, Stops = lay.Stops, WallMaterial = lay.WallMaterial,
        };
        var s = l.Spec;
        if (s.Vacuum) return VacuumPreview(m, l, lay, attrs);

        var plan = new JsonArray();
        // Degenerate rectangles, narrower or shallower than 1e-6, are skipped.
        void Rect(double a0, double b0, double a1, double b1) { if (a1 - a0 > 1e-6 && b1 - b0 > 1e-6) plan.Add(new JsonObject { ["kind"] = "wall", ["closed"] = true, ["points"] = Pts(l.Rect(a0, b0, a1, b1)) }); }

        // cw and cx are the inner left and right faces, cy and bh the inner front and back faces,
        // and tb the wall thickness.
        double cw = -l.Wi / 2, cx = l.Wi / 2, cy = -l.Di / 2, bh = l.Di / 2, tb = l.T;
        // The front wall is split around the door span Dx0..Dx1.
        Rect(cw - tb, cy - tb, l.Dx0, cy); Rect(l.Dx1, cy - tb, cx + tb, cy);
        // A through car has its back wall split around the door span as well.
        if (s.Through) { Rect(cw - tb, bh, l.Dx0, bh + tb); Rect(l.Dx1, bh, cx + tb, bh + tb); }
        else Rect(cw - tb, bh, cx + tb, bh + tb);
        Rect(cw - tb, cy, cw, bh); Rect(cx, cy, cx + tb, bh);
        if (l.BesideRoom is var br && br != null) plan.Add(new JsonObject { ["kind"] = "room", ["closed"] = true, ["points"] = Pts(l.Rect(br.Value.Item1, br.Value.Item2, br.Value.Item3, br.Value.Item4)) });
        // Plan items come from the bottom stop's storey, whatever storey the elevator stands on.
        foreach (var item in l.PlanOn(l.Stops[0].Storey.Id))
            plan.Add(new JsonObject { ["kind"] = item.Kind, ["closed"] = item.Closed, ["points"] = Pts(item.Points) });

        var sec = new JsonArray();
        // Band drops empty ones and measures heights from ZB, so a band at ZB starts at zero.
        void Band(string role, double a0, double a1, double z0, double z1)
        { if (a1 - a0 > 1e-6 && z1 - z0 > 1e-6) sec.Add(new JsonObject { ["role"] = role, ["y0"] = R(a0), ["y1"] = R(a1), ["z0"] = R(z0 - l.ZB), ["z1"] = R(z1 - l.ZB) }); }
        void Side(double a0, double a1, bool holes)
        {
            double v = l.ZPit;
            // For walls with doors, each served stop ends a shaft band at its level and adds a
            // door band over the last 40% of the span, one door height high; the next shaft band
            // starts above that door.
            foreach (var x in l.Stops.Where(x => x.Served & holes)) { Band("shaft", a0, a1, v, x.Z); Band("door", a0 + (a1 - a0) * 0.6, a1, x.Z, x.Z + s.DoorHeight); v = x.Z + s.DoorHeight; }
            // The last shaft band runs up to ZHead; a wall without doors is a single band from the
            // pit to ZHead.
            Band("shaft", a0, a1, v, l.ZHead);
        }
        // Pit slab below ZPit and cover slab above ZHead, each across the full outer depth.
        Band("shaft", cy - tb, bh + tb, l.ZPit - l.Tp, l.ZPit); Band("shaft", cy - tb, bh + tb, l.ZHead, l.ZHead + l.Tc);
        Side(cy - tb, cy, true); Side(bh, bh + tb, s.Through);
        // A top machine room is drawn as two 0.2 walls 2.4 high with a 0.2 roof, standing on the
        // shaft's cover.
        if (s.MachineRoom == "top") { double g = l.ZHead + l.Tc; Band("machine", cy - tb, cy - tb + 0.2, g, g + 2.4); Band("machine", bh + tb - 0.2, bh + tb, g, g + 2.4); Band("machine", cy - tb, bh + tb, g + 2.4, g + 2.4 + 0.2); }
        // The car band reaches 4 cm beyond the car's faces and 10 cm beyond its floor and roof.
        Band("cabin", l.Cy0 - 0.04, l.Cy1 + 0.04, l.ZB - 0.1, l.ZB + s.CabinHeight + 0.1);
        if (s.Counterweight == "back" && s.Drive != "hydraulic")
        {
            var (_, y0, _, y1) = l.Counterweight;
            // The counterweight's length is a third of the travel, kept between 1 and 2.5: a
            // travel of 6 gives 1.8, hanging from ZHead − 0.4 down to ZHead − 2.2.
            double dip = Math.Clamp(l.Travel * 0.3, 1.0, 2.5);
            Band("weight", y0, y1, l.ZHead - 0.4 - dip, l.ZHead - 0.4);
        }
        var levels = new JsonArray(l.Stops.Select(x => (JsonNode)new JsonObject { ["name"] = x.Storey.Name, ["z"] = R(x.Z - l.ZB), ["served"] = x.Served, ["id"] = x.Storey.Id }).ToArray());

        // need is the area EN 81 allows for the given load, shown beside the car's actual area.
        double area = s.CabinArea, need = En81.AreaForLoad(s.Load);
        // The persons row uses the larger of the given load and the load the car's area is rated
        // for.
        var summary = new JsonArray
        {
            Row("Shaft, clear", Mm(l.Wi) + " × " + Mm(l.Di) + " mm"),
            Row("Shaft, outside", Mm(l.OuterW) + " × " + Mm(l.OuterD) + " mm"),
            Row("Car area", M2(area) + " m²"),
            Row("Allowed by EN 81-20 for the load", M2(need) + " m²"),
            Row("Rated load for this car", En81.LoadForArea(area).ToString(CultureInfo.InvariantCulture) + " kg"),
            Row("Persons it carries", En81.Persons(Math.Max(s.Load, En81.LoadForArea(area)), area).ToString(CultureInfo.InvariantCulture)),
            Row("Stops served", $"{l.Stops.Count(x => x.Served)} / {l.Stops.Count}"),
            Row("Travel", M2(l.Travel) + " m"),
            Row("Pit", Mm(s.Pit) + " mm"),
            Row("Headroom", Mm(s.Headroom) + " mm"),
            Row("Top of the shaft over the top stop", "+" + M2(l.ZTop - l.ZT) + " m"),
            Row("Floors opened", FloorsCut(m, lay).Count.ToString(CultureInfo.InvariantCulture)),
        };

        // The suggestion never lowers the given load: a car rated for more than the given load
        // suggests its rating, otherwise the given load stays.
        double rated = En81.LoadForArea(area);
        return new JsonObject
        {
            ["attrs"] = attrs.DeepClone(),
            ["plan"] = plan,
            ["section"] = new JsonObject { ["items"] = sec, ["levels"] = levels, ["top"] = R(l.ZTop - l.ZB), ["bottom"] = R(l.ZBottom - l.ZB), ["width"] = R(l.OuterD) },
            ["summary"] = summary,
            ["checks"] = new JsonArray(s.Checks(l.Travel).Select(x => (JsonNode)x).ToArray()),
            ["suggested"] = new JsonObject
            {
                // The load the car's area is rated for, and no less than the one given
                ["load"] = Math.Max(rated, s.Load),
                ["persons"] = En81.Persons(Math.Max(rated, s.Load), area),
            },
        };
    }

    /// <summary>
    /// Summary rows go to the page as two-element arrays of label and value.
    /// </summary>
    private static JsonNode Row(string k, string v) => new JsonArray(k, v);

    /// <summary>What the page draws for a vacuum lift: the shaft in plan and in section, with a summary and checks.</summary>
    private static JsonObject VacuumPreview(IModelView m, ElevatorLayout l, ElevatorLayout placed, JsonObject attrs)
    {
        // l is the layout at the origin, used for drawing; placed keeps real coordinates for
        // FloorsCut and the vacuum notes.
        var s = l.Spec;

        var plan = new JsonArray(l.VacuumPlanPreview()
            .Select(i => (JsonNode)new JsonObject
            {
                ["kind"] = i.Kind, ["closed"] = i.Closed, ["points"] = Pts(i.Points),
            }).ToArray());

        var bands = new JsonArray([.. l.VacuumSection().Select(b => (JsonNode)new JsonObject
            {
                ["role"] = b.Item1,
                ["y0"] = R(b.Item2), ["y1"] = R(b.Item3),
                ["z0"] = R(b.Item4 - l.ZB), ["z1"] = R(b.Item5 - l.ZB),
            })]);
        var levels = new JsonArray([.. l.Stops.Select(x => (JsonNode)new JsonObject
            {
                ["name"] = x.Storey.Name, ["z"] = R(x.Z - l.ZB), ["served"] = x.Served, ["id"] = x.Storey.Id,
            })]);

        var summary = new JsonArray
        {
            Row("Tube, outside", "Ø " + Mm(s.TubeDiameter) + " mm"),
            Row("Cabin", $"Ø {Mm(s.CabinDiameter)} × {Mm(s.CabinHeight)} mm"),
            Row("Floor opening", "Ø " + Mm(2 * (l.TubeR + l.T)) + " mm"),
            Row("Door", Mm(l.Dx1 - l.Dx0) + " × " + Mm(l.DoorH) + " mm"),
            Row("Stops served", $"{l.Stops.Count(x => x.Served)} / {l.Stops.Count}"),
            Row("Travel", M2(l.Travel) + " m"),
            Row("Top of the head unit over the top stop", "+" + M2(l.ZTop - l.ZT) + " m"),
            Row("Floors opened", FloorsCut(m, placed).Count.ToString(CultureInfo.InvariantCulture)),
        };

        // The indicative flag goes only with vacuum previews, and their checks also carry the
        // placed layout's notes.
        return new JsonObject
        {
            ["attrs"] = attrs.DeepClone(),
            ["plan"] = plan,
            ["section"] = new JsonObject
            {
                ["items"] = bands, ["levels"] = levels,
                ["top"] = R(l.ZTop - l.ZB), ["bottom"] = R(l.ZBottom - l.ZB),
                ["width"] = R(l.OuterD),
            },
            ["summary"] = summary,
            ["checks"] = new JsonArray(s.Checks(l.Travel).Concat(placed.VacuumNotes(m)).Select(x => (JsonNode)x).ToArray()),
            ["indicative"] = true,
        };
    }
}
