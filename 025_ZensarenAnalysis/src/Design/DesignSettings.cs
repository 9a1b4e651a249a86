using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis.Design;

/// <summary>
/// The code-check settings, the numbers a designer decides rather than the design.
/// They are kept on the project's or an element's `attrs`; every key is optional,
/// a choice that is missing or unknown falls back to the first of its choices.
/// </summary>
public static class DesignSettings
{
    /// <summary>The JSON key the settings are kept under in a project's or an element's `attrs`.</summary>
    public const string Key = "analysisDesign";

    /// <summary>The project's choice for `key`, the first of `choices` when it has none or an unknown one.</summary>
    public static string Choice(JsonObject? project, string key, string[] choices)
    {
        // A value under key that is not a JSON string makes this cast throw rather than fall back.
        string? value = (string?)project?[key];
        // An unknown stored value is treated as if absent, so the first choice doubles as the
        // default.
        if (value == null || !choices.Contains(value))
            return choices[0];
        return value;
    }

    /// <summary>Whether the buckling lengths come from αcr: the element's own choice first, else the project's.</summary>
    public static bool FromAlpha(JsonObject? project, JsonObject? own)
    {
        // An element's choice counts only when it is one of the known choices; anything else falls
        // through to the project's, which itself falls back to "k".
        string? value = (string?)own?["bucklingLengths"];
        return (value != null && BucklingLengths.Contains(value)
            ? value : Choice(project, "bucklingLengths", BucklingLengths)) == "alpha";
    }

    /// <summary>A finite number under `key`, nothing when there is none.</summary>
    public static double? Num(JsonObject? o, string key) =>
        o?[key] is { } node && Json.Number(node) is double number && double.IsFinite(number)
            ? number : null;

    /// <summary>The project's own settings, nothing when it has none.</summary>
    public static JsonObject? Project(IModelView view) =>
        Spatial.Project(view)?.Attrs[Key] as JsonObject;

    /// <summary>One element's own settings, nothing when it has none or no id is given.</summary>
    public static JsonObject? Element(IModelView m, string? id) =>
        id == null ? null : m.Get(id)?.Attrs[Key] as JsonObject;

    /// <summary>Set the values a request names on the project's settings or, when it names ids, on those elements' settings; a null value clears the setting. An unknown name or a value outside its choices or range is an error.</summary>
    public static void Write(ICommandContext ctx, JsonObject a)
    {
        var ids = Args.Ids(a);
        var element = ids.Count > 0;
        // ids and id address the elements and are not settings, so they are kept out of the keys
        // to edit.
        var keys = a.Select(x => x.Key).Where(k => k is not ("ids" or "id")).ToList();
        // An empty request is an error that lists the names allowed at the level it addresses.
        if (keys.Count == 0)
            throw new CommandException(
                "Say a value: " + string.Join(", ", Numbers
                    .Where(s => element ? s.Element : s.Project)
                    .Select(s => s.Name)
                    .Concat((element ? ElementChoices : ProjectChoices).Select(c => c.source))) + ".");

        // One edit serves both levels; element decides whether it checks against the element's or
        // the project's names.
        void Edit(JsonObject own)
        {
            foreach (string key in keys)
            {
                // The choice lists are looked at before the number specs; a key found here is
                // never checked as a number.
                var choice = (element ? ElementChoices : ProjectChoices).FirstOrDefault(c => c.source == key);
                // The default of a tuple has a null source, which is how a key with no matching
                // choice is told apart.
                if (choice.source != null)
                {
                    // A JSON null value and a key present with null both read as null here, so
                    // either clears the setting.
                    if (a[key] == null)
                        own.Remove(key);
                    else if (a[key] is JsonValue v && v.TryGetValue(out string? value)
                        && Array.IndexOf(choice.choices, value) >= 0)
                        own[key] = value;
                    else throw new CommandException(choice.message);
                    continue;
                }
                // A number spec counts only if it may be held at this level, so ky sent for the
                // project is reported as unknown, not as out of range.
                var spec = Numbers.FirstOrDefault(s => s.Name == key && (element ? s.Element : s.Project));
                if (spec == null)
                    throw new CommandException(
                        $"„{key}” is not a design value of {(element ? "an element" : "the project")}.");
                if (a[key] == null)
                    own.Remove(key);
                else if (Json.Number(a[key]) is not { } number || !double.IsFinite(number)
                    || number < spec.Min || number > spec.Max)
                    throw new CommandException(
                        $"{char.ToUpperInvariant(spec.What[0]) + spec.What[1..]} is a number "
                        + $"from {spec.Min.ToString(System.Globalization.CultureInfo.InvariantCulture)} "
                        + $"to {spec.Max.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
                else
                {
                    // Only the service class must be a whole number; the range check already
                    // confined it to 1–3, so 1.5 passes the range and is refused here.
                    if (key == "serviceClass" && number != System.Math.Round(number))
                        throw new CommandException("The service class is 1, 2 or 3.");
                    own[key] = number;
                }
            }
        }

        if (!element)
        {
            Entity project = Spatial.Project(ctx.Model)
                ?? throw new CommandException("The model has no project.");
            // The project path returns here; the loop below runs only when ids were named.
            ctx.Replace(Written(project, Edit));
            return;
        }
        // Each element is replaced as it is checked, so a bad id after good ones throws after the
        // earlier elements were already replaced in the context.
        foreach (string id in ids)
        {
            Entity element_ = ctx.Model.Get(id)
                ?? throw new CommandException($"There is no {id}.");
            // Loads and load cases carry no design settings; every other class found in the model
            // is accepted.
            if (UserLoads.Classes.Contains(element_.Class) || element_.Class == "IfcStructuralLoadCase")
                throw new CommandException("Design values are a structural element's.");
            ctx.Replace(Written(element_, Edit));
        }
    }

    /// <summary>The entity with a copy of its settings edited by `edit`; the settings are dropped when the edit leaves them empty.</summary>
    static Entity Written(Entity e, Action<JsonObject> edit)
    {
        // The attrs are cloned so the entity handed in is never changed, and With builds the
        // replacement.
        JsonObject a = e.CloneAttrs();
        // The settings are edited on a deep copy, so a request that throws part way leaves the
        // entity's stored settings as they were.
        var own = a[Key] is JsonObject current ? (JsonObject)current.DeepClone() : [];
        edit(own);
        // The key is removed before the edited copy goes back, so settings left empty vanish from
        // attrs rather than stay as an empty object.
        a.Remove(Key);
        if (own.Count > 0)
            a[Key] = own;
        return e.With(attrs: a);
    }

    /// <summary>The project's settings, the defaults and the choices, for the panel.</summary>
    public static JsonObject ToJson(IModelView m) => new()
    {
        // the project's own settings and the defaults, the panel's to read and to
        // write back
        ["project"] = Project(m)?.DeepClone(), ["indicative"] = true,
        ["defaults"] = new JsonObject
        {
            ["serviceClass"] = 1, ["cover"] = 0.03, ["bar"] = 0.016, ["stirrup"] = 0.008,
            ["fyk"] = 500e6, ["fvk0"] = 200e3,
            ["gammaM"] = 2.2, ["steelInteraction"] = "A", ["snowDuration"] = "short",
            ["bucklingLengths"] = "k", ["gammaMSeismic"] = 1.65,
            ["gammaC"] = 1.5, ["gammaS"] = 1.15, ["alphaCc"] = 1.0, ["gammaM0"] = 1.0,
            ["gammaM1"] = 1.0, ["gammaM2"] = 1.25,
            ["timberInst"] = 300.0, ["timberFin"] = 250.0
        },
        ["systems"] = new JsonArray(Systems.Select(s => (JsonNode)s).ToArray()),
        ["steelInteraction"] = new JsonArray(SteelMethods.Select(s => (JsonNode)s).ToArray()),
        ["snowDuration"] = new JsonArray(SnowDurations.Select(s => (JsonNode)s).ToArray()),
        ["bucklingLengths"] = new JsonArray(BucklingLengths.Select(s => (JsonNode)s).ToArray())
    };

    /// <summary>The numbers a settings request may carry, their ranges, whether the project and an element may hold them, and what a range failure reads.</summary>
    private static readonly Spec[] Numbers =
    [
        new("ky", 0.3, 10, false, true, "the buckling length factor about the strong axis"),
        new("kz", 0.3, 10, false, true, "the buckling length factor about the weak axis"),
        new("lcrY", 0.01, 200, false, true, "the buckling length about the strong axis (m)"),
        new("lcrZ", 0.01, 200, false, true, "the buckling length about the weak axis (m)"),
        new("llt", 0, 200, false, true, "the laterally unrestrained length (m; 0: restrained)"),
        new("serviceClass", 1, 3, true, true, "the timber's service class (1, 2 or 3)"),
        new("cover", 0.005, 0.1, true, false, "the concrete cover to the stirrups (m)"),
        new("bar", 0.006, 0.05, true, false, "the main bars' diameter (m)"),
        new("stirrup", 0.004, 0.02, true, false, "the stirrups' diameter (m)"),
        new("fyk", 2e8, 7e8, true, false, "the reinforcement's characteristic yield strength (Pa)"),
        new("fvk0", 1e4, 1e6, true, false, "the masonry's initial shear strength fvk0 (Pa)"),
        new("gammaM", 1, 4, true, false, "the masonry's partial factor γM"),
        new("gammaMSeismic", 1, 4, true, false, "the masonry's γM in the seismic design situation where ag ≤ 0.12 g (CR 6 2.4.2.3.1(2))"),
        new("gammaC", 1, 2, true, false, "the concrete's partial factor γc"),
        new("gammaS", 1, 1.5, true, false, "the reinforcement's partial factor γs"),
        new("alphaCc", 0.8, 1, true, false, "the concrete's long-term coefficient αcc"),
        new("gammaM0", 1, 1.5, true, false, "the steel's partial factor γM0 (cross-sections)"),
        new("gammaM1", 1, 1.5, true, false, "the steel's partial factor γM1 (members' buckling)"),
        new("gammaM2", 1, 1.5, true, false, "the steel's partial factor γM2 (net sections, connections)"),
        new("timberInst", 100, 1000, true, true, "the timber's instantaneous deflection limit, the span over it"),
        new("timberFin", 100, 1000, true, true, "the timber's final deflection limit, the span over it")
    ];

    /// <summary>The static systems an element may name.</summary>
    public static readonly string[] Systems = ["simple", "end", "interior", "cantilever", "flat"];

    /// <summary>The steel interaction methods.</summary>
    public static readonly string[] SteelMethods = ["A", "B"];

    /// <summary>The snow's load durations for timber.</summary>
    public static readonly string[] SnowDurations = ["short", "medium"];

    /// <summary>Where the buckling lengths come from: the user's k or αcr.</summary>
    public static readonly string[] BucklingLengths = ["k", "alpha"];

    /// <summary>The choices the project's settings may hold.</summary>
    private static readonly (string source, string[] choices, string message)[] ProjectChoices =
    [
        ("steelInteraction", SteelMethods, "The steel interaction method is A (EN 1993-1-1 Annex A, method 1) or B (Annex B, method 2)."),
        ("snowDuration", SnowDurations, "The snow's load duration for timber is short or medium."),
        ("bucklingLengths", BucklingLengths, "The buckling lengths are k (the user's k·L) or alpha (from αcr).")
    ];

    /// <summary>The choices an element's settings may hold.</summary>
    private static readonly (string source, string[] choices, string message)[] ElementChoices =
    [
        ("system", Systems, "The system is one of " + string.Join(", ", Systems) + "."),
        ("bucklingLengths", BucklingLengths, "The buckling lengths are k (the user's k·L) or alpha (from αcr).")
    ];

    /// <summary>A number a request may carry.</summary>
    private sealed record Spec(string Name, double Min, double Max, bool Project, bool Element, string What);
}
