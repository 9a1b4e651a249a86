using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// What a scope's delivery is, and what it said: a label, a status, its author, and
/// optionally the diff and an error.
/// </summary>
public sealed record DeliveryOutcome(string Label, string Status, string Author, Diff? Diff = null, string? Error = null);

/// <summary>
/// The per-scope delivery stamp: a value together with the scope's author.
/// </summary>
public readonly record struct DeliveryStamp(long Value, string Author);

public static class Dependencies
{
    public static void Register(IModuleRegistry r)
    {
        // For the given ids that exist, the entities depending on them (excluding the given ones),
        // ordered; for a single id also the entities it depends on.
        r.Query("core.dependents", (q, a) =>
        {
            // Unknown ids are ignored silently rather than failing the query.
            List<string> given = Args.Ids(a).Where(id => q.Model.Get(id) is not null).ToList();
            HashSet<string> asked = given.ToHashSet();
            // Ids among the given ones are excluded, so asking for a group lists only outside
            // dependents, each once.
            var related = given.SelectMany(q.DependentsOf).Where(id => !asked.Contains(id)).Distinct()
                .Order(StringComparer.Ordinal);
            var reply = new JsonObject { ["dependents"] = new JsonArray([.. related.Select(id => (JsonNode)id)]) };
            // Dependencies are only listed for exactly one existing id; for none or several the
            // key is absent.
            if (given.Count == 1)
                reply["dependencies"] = new JsonArray([.. q.DependenciesOf(given[0]).Select(id => (JsonNode)id)]);
            return reply;
        });
    }
}
