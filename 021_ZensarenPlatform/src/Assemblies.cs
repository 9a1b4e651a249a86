using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// IFC assemblies: composition runs through IfcRelAggregates wholes, and
/// IfcGroup membership is threaded on top of the resulting chain.
/// </summary>
public static class Assemblies
{
    /// <summary>The IfcRelAggregates whole above this entity (null at
    /// spatial roots / unaggregated).</summary>
    public static Entity? WholeOf(IModelView m, string id)
    {
        Entity? agg = m.RelatingOf(id, "IfcRelAggregates");
        // A spatial whole ends the chain here, so spatial elements never enter the path.
        if (agg is null || SpatialClasses.Contains(agg.Class)) return null;
        return agg;
    }

    /// <summary>Containment chain for an element, outermost first: follow
    /// IfcRelAggregates wholes upward (stopping below the spatial classes),
    /// then, unless the top of the chain is an IfcGroup, prepend the first
    /// group that holds a member of the chain. Empty for an unknown id.</summary>
    public static List<string> PathOf(IModelView m, string id)
    {
        var path = new List<string>();
        if (m.Get(id) == null) return path;
        path.Add(id);
        var seen = new HashSet<string> { id };
        // The seen set stops the walk if the aggregation relations form a cycle; without it a loop
        // would never end. Each whole is inserted at the front, so the list stays outermost first.
        for (Entity? w = WholeOf(m, id); w != null && seen.Add(w.Id); w = WholeOf(m, w.Id))
            path.Insert(0, w.Id);
        var root = m.Get(path[0]);
        // A null root is treated like a non-group, so group lookup still runs.
        if (root == null || root.Class != "IfcGroup")
            foreach (var a in path)
            {
                // Members are tried outermost first, and only the first group found is prepended,
                // so at most one group is ever added.
                var g = Groups.Of(m, a);
                if (g != null) { path.Insert(0, g.Id); break; }
            }
        return path;
    }

    /// <summary>Spatial classes - the top of the aggregation tree;
    /// WholeOf stops here (never returns one).</summary>
    public static readonly HashSet<string> SpatialClasses = new()
    {
        "IfcProject", "IfcSite", "IfcBuilding", "IfcBuildingStorey", "IfcSpace",
        "IfcFacility", "IfcFacilityPart",
        "IfcBridge", "IfcBridgePart",
        "IfcRoad", "IfcRoadPart",
        "IfcRailway", "IfcRailwayPart",
        "IfcMarineFacility", "IfcMarinePart",
        "IfcSpatialZone", "IfcExternalSpatialElement",
    };

    /// <summary>Query <c>core.assemblyPath</c> {id} → {path: [ids…]},
    /// or null when the path is empty.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Query("core.assemblyPath", (q, a) =>
        {
            // A missing id becomes an empty string, so the query can still return null rather than
            // throw.
            var id = a["id"]?.GetValue<string>() ?? "";
            var path = PathOf(q.Model, id);
            // An empty path, meaning an unknown id, is answered with null instead of an empty
            // array.
            return path.Count > 0
                ? new JsonObject { ["path"] = new JsonArray(path.Select(x => (JsonNode?)x).ToArray()) }
                : null;
        });
    }
}
