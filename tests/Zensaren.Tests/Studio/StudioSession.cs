using System.Text.Json.Nodes;
using Zensaren.Drafting;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Studio;

namespace Zensaren.Tests.Studio;

/// <summary>A session over the studio module and the drafting module it draws with, as the engine joins them.</summary>
static class StudioSession
{
    public static Session Open()
    {
        var s = new Session(ModuleCatalog.Create([new DraftingModule(), new StudioModule()]),
            new ProductManifest("test", "Test", ["core", "drafting", "studio"]));
        s.New();
        return s;
    }

    /// <summary>Runs a job; names without a dot are the studio's own.</summary>
    public static JsonNode? Run(this Session s, string command, JsonObject a)
    {
        s.Execute(command.Contains('.') ? command : "studio." + command, a, out var r);
        return r;
    }

    public static JsonNode? Ask(this Session s, string query, JsonObject? a = null) =>
        s.Query(query.Contains('.') ? query : "studio." + query, a ?? new JsonObject());

    public static string Id(this JsonNode? r) => r is JsonValue ? (string)r! : (string)r!["id"]!;

    public static string Plan(Session s) => s.Run("view.create", new JsonObject
        { ["kind"] = "plan", ["storeyId"] = Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id, ["name"] = "GF" }).Id();

    public static JsonArray P(double x, double y) => new(x, y);
}
