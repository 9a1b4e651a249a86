using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>How the runs of a system appear in a view: all, selected or none.</summary>
public static class CoverageModes
{
    public const string All = "all";
    public const string Selected = "selected";
    public const string None = "none";

    /// <summary>Both the system attribute and the per-view parameter speak the same three words.</summary>
    public static readonly string[] Each = { All, Selected, None };

    /// <summary>A stored mode that is not one of the three is no mode at all.</summary>
    public static string? Checked(JsonNode? n) => (string?)n is { } s && Each.Contains(s) ? s : null;
}

/// <summary>An IfcDistributionSystem: the service the runs belong to.</summary>
public static class Systems
{
    public const string Class = "IfcDistributionSystem";
    public const string Serves = "IfcRelServicesBuildings";

    /// <summary>
    /// A system with no stored service is treated as heating everywhere: defaults, style and the
    /// name count.
    /// </summary>
    public static string Service(Entity system) => system.Str("service") ?? "heating";

    /// <summary>What this system asks a new run to start from.</summary>
    public static SystemDefaults Of(Entity system) =>
        SystemDefaults.For(Service(system)).With(system.Attrs["defaults"]);

    /// <summary>The paint this system's runs take, its sparse colour, pattern or PEN merged over what
    /// the line standard says for its service.</summary>
    public static SystemStyle StyleOf(Entity system)
    {
        // The service defaults serve as both base and fallback. A stored key that cannot be read
        // shows the service default, never an empty value.
        var fallback = SystemStyle.For(Service(system));
        return fallback.With(system.Attrs["style"], fallback);
    }

    /// <summary>How the runs of this system appear in this view: the view's parameter first, then
    /// the system's own setting, otherwise selected.</summary>
    public static string Coverage(Entity? view, Entity? system) =>
        CoverageModes.Checked(view?.Attrs["mepCoverage"]) ?? CoverageModes.Checked(system?.Attrs["coverage"]) ?? CoverageModes.Selected;

    /// <summary>
    /// A null id looks up the empty id. A missing entity and one of another class both get the same
    /// error.
    /// </summary>
    public static Entity Require(IModelView m, string? id) =>
        m.Get(id ?? "") is { } s && s.Class == Class
            ? s
            : throw new CommandException("Which system? (mep.createSystem makes one.)");

    public static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class);

    public static Entity Create(
        ICommandContext ctx, string service, string? name = null, JsonObject? defaults = null)
    {
        if (!Services.All.Contains(service))
            throw new CommandException("A system carries one of: " + string.Join(", ", Services.All) + ".");
        // Existing systems of this service set the suffix: the first is "Label", and with one
        // already present the next is "Label 2".
        var n = All(ctx.Model).Count(s => Service(s) == service);
        var json = new JsonObject { ["service"] = service };
        // Given defaults are merged over the service defaults and stored in full. Without them
        // nothing is stored and Of derives them each time.
        if (defaults != null) json["defaults"] = SystemDefaults.For(service).With(defaults).ToJson();
        var s = new Entity(ctx.NewId(), Class,
            name is { Length: > 0 } ? name : n == 0 ? Services.Label(service) : $"{Services.Label(service)} {n + 1}",
            json);
        ctx.Add(s);
        // Every new system is tied to the building, which EnsureBuilding supplies.
        ctx.Relate(Serves, s.Id, Spatial.EnsureBuilding(ctx).Id);
        return s;
    }

    /// <summary>Whether a line-type name is known: solid or overhead, a pattern the renderers draw,
    /// a dash list, or a line type in the model's drafting book.</summary>
    private static bool LineTypeKnown(IModelView m, string name) =>
        name is "solid" or LineLook.Overhead ||
        System.Array.IndexOf(LineStyles.Patterns, name) >= 0 || Dashes.Of(name).Length > 0 ||
        (Platform.DraftingResources.Book(m).LineTypes ?? System.Array.Empty<LineTypeDef>())
            .Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(
            Class, "System",
            new[]
            {
                new FieldDescriptor("service", "Service", "choice", null, null, Services.All, true)
            },
            "#4a6fa5", "type"));

        r.Command("createSystem", "New system", (ctx, a) =>
        {
            var s = Create(ctx,
                (string?)a["service"] ?? "heating",
                (string?)a["name"],
                a["defaults"] as JsonObject);
            return new JsonObject { ["id"] = s.Id };
        });
        r.Command("updateSystem", "Change system", (ctx, a) =>
        {
            var s = Require(ctx.Model, (string?)a["id"]);
            var attrs = s.CloneAttrs();
            // New defaults merge over the system's current ones, so keys left out keep their
            // present value.
            if (a["defaults"] is JsonObject defaults)
                attrs["defaults"] = Of(s).With(defaults).ToJson();
            // A cutHosts value that is not a boolean, null included, removes the setting rather
            // than storing it.
            if (a.ContainsKey("cutHosts"))
                if (a["cutHosts"] is JsonValue v && v.TryGetValue<bool>(out var cut)) attrs["cutHosts"] = cut;
                else attrs.Remove("cutHosts");
            if (a.ContainsKey("style"))
            {
                if (a["style"] is JsonObject style)
                {
                    // Keys left out keep the current style, but a key that cannot be read falls
                    // back to the service default, not to the previous value.
                    var old = SystemStyle.For(Service(s));
                    var st = StyleOf(s).With(style, old);
                    // Every pattern and Above is checked before anything is written. A throw here
                    // leaves the system unchanged.
                    foreach (var look in new[] { st.Line, st.Return })
                        foreach (var lineType in new[] { look.Pattern, look.Above })
                            if (lineType != null && !LineTypeKnown(ctx.Model, lineType))
                                throw new CommandException("There is no line type „" + lineType + "” (Drafting standards → Line types).");
                    // The whole merged style is stored, not only the keys sent.
                    attrs["style"] = st.ToJson();
                }
                else attrs.Remove("style");
            }
            if (a.ContainsKey("coverage"))
            {
                // A null coverage clears it, letting the view or the "selected" default apply. An
                // unknown word throws rather than being dropped.
                if (a["coverage"] == null) attrs.Remove("coverage");
                else attrs["coverage"] = CoverageModes.Checked(a["coverage"])
                    ?? throw new CommandException("Coverage is all, selected or none.");
            }
            // A blank or whitespace-only name is passed on as null.
            var name = ((string?)a["name"])?.Trim();
            ctx.Replace(s.With(string.IsNullOrEmpty(name) ? null : name, attrs));
            return null;
        });
        r.Query("systems", (q, a) => new JsonArray(All(q.Model).Select(s => (JsonNode)new JsonObject
        {
            // Defaults and style are the effective merged values, whereas cutHosts and coverage
            // are the raw stored nodes. They are cloned because a JsonNode can belong to only one
            // parent.
            ["id"] = s.Id,
            ["name"] = s.Name,
            ["service"] = Service(s),
            ["defaults"] = Of(s).ToJson(),
            ["cutHosts"] = s.Attrs["cutHosts"]?.DeepClone(),
            ["style"] = StyleOf(s).ToJson(),
            ["coverage"] = s.Attrs["coverage"]?.DeepClone(),
            ["nodes"] = Nodes.Of(q.Model, s.Id).Count(),
            ["runs"] = Runs.Of(q.Model, s.Id).Count()
        }).ToArray()));
    }
}
