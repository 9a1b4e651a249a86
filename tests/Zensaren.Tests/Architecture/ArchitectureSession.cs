using System.Text.Json.Nodes;
using Zensaren.Architecture;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Tests.Architecture;

/// <summary>Shared plumbing for the architecture job tests: a session over the architecture module, as the engine joins it.</summary>
static class ArchitectureSession
{
    public static Session Open(params IZensarenModule[] more)
    {
        var s = new Session(ModuleCatalog.Create([new ArchitectureModule(), .. more]),
            new ProductManifest("test", "Test", ["core", "architecture", .. more.Select(m => m.Id)]));
        s.New();
        return s;
    }

    /// <summary>Runs a job; names without a dot are the module's own.</summary>
    public static JsonNode? Run(this Session s, string command, JsonObject a)
    {
        s.Execute(command.Contains('.') ? command : "architecture." + command, a, out var r);
        return r;
    }

    public static JsonNode? Ask(this Session s, string query, JsonObject? a = null) =>
        s.Query(query.Contains('.') ? query : "architecture." + query, a ?? new JsonObject());

    public static string Id(this JsonNode? r) => r is JsonValue ? (string)r! : (string)r!["id"]!;
    public static Entity Get(this Session s, string id) => s.Model.Get(id)!;
    public static string Storey(this Session s) => Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id;
    public static JsonArray Pts(params double[][] p) => new(p.Select(x => (JsonNode?)new JsonArray(x.Select(v => (JsonNode?)v).ToArray())).ToArray());
}
