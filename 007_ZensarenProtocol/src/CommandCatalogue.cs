using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Protocol;

/// <summary>
/// The command reference a client is given. It lists the commands and queries the session offers.
/// Each comes with the arguments described in the host's embedded <c>catalogue.json</c> or in a
/// module's own catalogue.
/// </summary>
public static class CommandCatalogue
{
    private const string Resource = "Zensaren.Protocol.catalogue.json";

    /// <summary>The resource name of the catalogue a module embeds beside its commands.</summary>
    public const string ModuleResource = "Zensaren.catalogue.json";

    /// <summary>
    /// Only the host assembly's own catalogue is read here. Modules are read separately.
    /// </summary>
    private static (Dictionary<string, JsonObject> Commands, Dictionary<string, JsonObject> Queries) Read()
        => Parse(typeof(CommandCatalogue).Assembly, Resource);

    /// <summary>One assembly's catalogue, by resource name. It is empty when the assembly carries none.</summary>
    private static (Dictionary<string, JsonObject> Commands, Dictionary<string, JsonObject> Queries) Parse(Assembly asm, string resource)
    {
        using var s = asm.GetManifestResourceStream(resource);
        // An assembly without the resource gives two empty maps rather than failing.
        if (s == null) return (new(), new());
        var root = JsonNode.Parse(s) as JsonObject ?? new JsonObject();
        return (Named(root["commands"]), Named(root["queries"]));
    }

    /// <summary>The catalogue entries the session's own assemblies contribute. Each module is read once.</summary>
    private static (Dictionary<string, JsonObject> Commands, Dictionary<string, JsonObject> Queries) OfModules(Session session)
    {
        Dictionary<string, JsonObject> cmd = new(), qry = new();
        // Several modules can live in one assembly, so assemblies are deduplicated before their
        // catalogues are read.
        foreach (var asm in session.Catalog.Modules.Select(m => m.GetType().Assembly).Distinct())
        {
            var (c, q) = Modules.GetOrAdd(asm, a => Parse(a, ModuleResource));
            // Where modules repeat a name, the first one read keeps it.
            foreach (var (name, entry) in c) cmd.TryAdd(name, entry);
            foreach (var (name, entry) in q) qry.TryAdd(name, entry);
        }
        return (cmd, qry);
    }

    /// <summary>
    /// The host catalogue is parsed once, on first use, and shared by all sessions.
    /// </summary>
    static readonly Lazy<(Dictionary<string, JsonObject> Commands, Dictionary<string, JsonObject> Queries)> Source = new(Read);

    /// <summary>Each module's contribution, by assembly. It is static, so the scan happens only once.</summary>
    static readonly ConcurrentDictionary<Assembly, (Dictionary<string, JsonObject>, Dictionary<string, JsonObject>)> Modules = new();

    /// <summary>A catalogue list keyed by name. Where a name repeats, the first entry wins.</summary>
    static Dictionary<string, JsonObject> Named(JsonNode? list)
        => (list as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().Where(o => (string?)o["name"] != null)
            .GroupBy(o => (string)o["name"]!).ToDictionary(g => g.Key, g => g.First());

    /// <summary>The command names the host's own catalogue describes.</summary>
    public static IReadOnlyCollection<string> SourceCommands => Source.Value.Commands.Keys;

    /// <summary>The query names the host's own catalogue describes.</summary>
    public static IReadOnlyCollection<string> SourceQueries => Source.Value.Queries.Keys;

    /// <summary>The catalogue as it goes to a client: the commands and queries the session offers now, each with its
    /// arguments. A name that no catalogue describes still appears, with no arguments.</summary>
    public static JsonObject For(Session session)
    {
        var (commands, queries) = Source.Value;
        var (ownCommands, ownQueries) = OfModules(session);
        JsonArray Args(Dictionary<string, JsonObject> from, string name)
        {
            // Names the host catalogue describes win over module catalogues. Reference equality
            // picks the module map that matches the host map passed in.
            var entry = from.TryGetValue(name, out var e) ? e
                : (ReferenceEquals(from, commands) ? ownCommands : ownQueries).GetValueOrDefault(name);
            // A name that no catalogue describes gets an empty argument list.
            return entry?["args"] is JsonArray a ? (JsonArray)a.DeepClone() : new JsonArray();
        }
        var cmds = new JsonArray();
        // Sorting with ordinal order keeps the output stable across cultures.
        foreach (var c in session.Catalog.Commands.OrderBy(e => e.Name, StringComparer.Ordinal))
            cmds.Add(new JsonObject { ["name"] = c.Name, ["module"] = c.Module, ["label"] = c.Label, ["args"] = Args(commands, c.Name) });
        var reads = new JsonArray();
        foreach (var name in session.Catalog.QueryNames.Order(StringComparer.Ordinal))
            reads.Add(new JsonObject
            {
                ["name"] = name,
                ["module"] = queries.TryGetValue(name, out var e) || ownQueries.TryGetValue(name, out e) ? (string?)e["module"] ?? name.Split('.')[0] : name.Split('.')[0],
                ["args"] = Args(queries, name)
            });
        return new JsonObject { ["format"] = 1, ["version"] = Session.AppVersion, ["commands"] = cmds, ["queries"] = reads };
    }
}
