using System.Reflection;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.RoofPanels;

/// <summary>The profile catalogue embedded in the assembly.</summary>
public static class PanelProfiles
{
    /// <summary>
    /// The resource is parsed once, on first use, and both the profile list and the raw document
    /// are kept so the later lazies and Raw read the same parsed tree.
    /// </summary>
    static readonly Lazy<(IReadOnlyList<PanelProfile> Profiles, JsonObject Document)> Data = new(() =>
    {
        // The resource name is the default namespace plus the file name; if the file is not
        // embedded under that name the first access throws.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zensaren.RoofPanels.profiles.json")
            ?? throw new InvalidOperationException("profiles.json is not embedded.");

        var document = (JsonObject)JsonNode.Parse(stream)!;
        var profiles = new List<PanelProfile>();

        // Entries that are not objects are skipped silently, so a stray value in the array does
        // not stop the load.
        profiles.AddRange(((JsonArray)document["profiles"]!).OfType<JsonObject>().Select(PanelProfile.Read));

        return ((IReadOnlyList<PanelProfile>)profiles.AsReadOnly(), document);
    });

    /// <summary>The built-in profiles, in file order.</summary>
    public static IReadOnlyList<PanelProfile> BuiltIn => Data.Value.Profiles;

    static readonly Lazy<Common> SharedData =
        new(() =>
        {
            var node = Data.Value.Document["common"] as JsonObject ?? new JsonObject();
            return Common.Read(node);
        });


    /// <summary>Membrane, tape, counter-batten and wood-fixing catalogue.</summary>
    public static Common Shared => SharedData.Value;

    // Rainwater details, "common.rainwater".

    static readonly Lazy<Rainwater.Data> RainData =
        new(() =>
        {
            // A missing "common" or "rainwater" node reads as an empty object, so
            // Rainwater.Data.Read gets its defaults rather than a null.
            JsonObject node = ((Data.Value.Document["common"] as JsonObject)?["rainwater"] as JsonObject)
                              ?? new JsonObject();
            return Rainwater.Data.Read(node);
        });

    /// <summary>Rainwater settings from the catalogue.</summary>
    public static Rainwater.Data Rain => RainData.Value;

    // Flat-roof sheet settings, "common.flatSheet".

    static readonly Lazy<FlatStock.Data> SheetData =
        new(() =>
        {
            JsonObject node = ((Data.Value.Document["common"] as JsonObject)?["flatSheet"] as JsonObject)
                              ?? new JsonObject();
            return FlatStock.Data.Read(node);
        });

    /// <summary>Flat-roof sheet settings from the catalogue.</summary>
    public static FlatStock.Data Sheet => SheetData.Value;

    /// <summary>Find a built-in profile by id.</summary>
    public static PanelProfile? Find(string id) =>
        BuiltIn.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>A built-in profile's catalogue record as a copy, for business-layer lookups.</summary>
    public static JsonObject? Raw(string id)
    {
        var entry = ((JsonArray)Data.Value.Document!["profiles"]!)
            .OfType<JsonObject>()
            .FirstOrDefault(o => string.Equals((string?)o["id"], id, StringComparison.OrdinalIgnoreCase));

        // The copy keeps callers from changing the shared document that the other lookups read
        // from.
        return entry?.DeepClone() as JsonObject;
    }

    /// <summary>
    ///     A panel profile from a JSON value: a profile-id name (a built-in or one the project provides
    ///     to <paramref name="m" />, or null), or a definition object (<see cref="PanelProfile.Read" />).
    /// </summary>
    public static PanelProfile Resolve(JsonNode? n, IModelView? m = null)
    {
        // A built-in id wins over a project profile of the same name, and the project is searched
        // only when a model is given.
        PanelProfile p = n switch
        {
            JsonObject o => PanelProfile.Read(o),

            JsonValue v when (string?)v is { } name =>
                Find(name) ?? (m is not null && ProjectProfiles.Find(m, name) is { } profile
                    ? PanelProfile.Read(ProjectProfiles.DefOf(profile))
                    : null) ??
                throw new ArgumentException($"There is no roof panel profile \"{name}\"."),

            _ => throw new ArgumentException("Name a roof panel profile.")
        };

        // Object definitions, built-ins and project profiles all pass through this check, so a bad
        // catalogue entry is refused here, not when it is read.
        if (p.Problem() is { } problem)
            throw new ArgumentException(problem);

        return p;
    }

    /// <summary>Describe the built-in catalogue as JSON, for the <c>catalog</c> command.</summary>
    public static JsonArray Catalog() => new(BuiltIn.Select(p => (JsonNode)p.ToJson()).ToArray());
}
