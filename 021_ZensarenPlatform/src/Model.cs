namespace Zensaren.Platform;

/// <summary>A node type as listed in the catalog.</summary>
public sealed record NodeTypeInfo(
    string Type, string Label, string Module,
    string Color, string GraphColor, string Category, string Description,
    bool Placeable,
    IReadOnlyList<FieldDescriptor> Fields,
    IReadOnlyList<object> Relations,
    bool Reference);

/// <summary>A loaded module and the schema version it declares.</summary>
public sealed record ModuleInfo(string Id, string Name, int SchemaVersion);

/// <summary>Everything one batch turns out to: added/changed items, removed ids, a new state, render checkpoints.</summary>
/// <param name="Meshes">Shared meshes of this batch; <c>null</c> when the batch carries none.</param>
public sealed record Diff(
    long Version,
    bool Reset,
    IReadOnlyList<NodeDto> Nodes,
    IReadOnlyList<string> RemovedNodes,
    IReadOnlyList<EdgeDto> Edges,
    IReadOnlyList<string> RemovedEdges,
    IReadOnlyList<RenderItem> Render,
    IReadOnlyList<string> RenderRemoved,
    DocState State,
    IReadOnlyList<RelationDto> Relations,
    IReadOnlyList<string> RemovedRelations,
    IReadOnlyList<SharedMesh> Meshes = null,
    IReadOnlyList<string> MeshesRemoved = null)
{
    /// <summary>One diff after another — so a consumer that was a frame behind sees the same result as one that saw both.</summary>
    public Diff Then(Diff next) =>
        Reset && !next.Reset ? new(next.Version, true,
                                      Later(Nodes, next.Nodes, next.RemovedNodes, n => n.Id),
                                      [], Later(Edges, next.Edges, next.RemovedEdges, e => e.Id), [],
                                      Later(Render, next.Render, next.RenderRemoved, r => r.NodeId), [],
                                      next.State,
                                      Later(Relations, next.Relations, next.RemovedRelations, r => r.Id), [],
                                      Later(Meshes ?? [], next.Meshes ?? [], next.MeshesRemoved ?? [], m => m.Id), [])
        : next.Reset ? next
        : new(next.Version, false,
              Later(Nodes, next.Nodes, next.RemovedNodes, n => n.Id),
              Gone(RemovedNodes, next.Nodes, next.RemovedNodes, n => n.Id),
              Later(Edges, next.Edges, next.RemovedEdges, e => e.Id),
              Gone(RemovedEdges, next.Edges, next.RemovedEdges, e => e.Id),
              Later(Render, next.Render, next.RenderRemoved, r => r.NodeId),
              Gone(RenderRemoved, next.Render, next.RenderRemoved, r => r.NodeId),
              next.State,
              Later(Relations, next.Relations, next.RemovedRelations, r => r.Id),
              Gone(RemovedRelations, next.Relations, next.RemovedRelations, r => r.Id),
              Later(Meshes ?? [], next.Meshes ?? [], next.MeshesRemoved ?? [], m => m.Id),
              Gone(MeshesRemoved ?? [], next.Meshes ?? [], next.MeshesRemoved ?? [], m => m.Id));

    /// <summary>Ids removed by either batch, except those the later batch adds back.</summary>
    private static List<string> Gone<T>(IEnumerable<string> first, IEnumerable<T> then, IEnumerable<string> removed, System.Func<T, string> id) =>
        [.. first.Except(then.Select(id)).Union(removed)];

    /// <summary>Later wins per id, in first-sighted order; removed ids drop out.</summary>
    internal static List<T> Later<T>(IEnumerable<T> first, IEnumerable<T> then, IEnumerable<string> removed, System.Func<T, string> id)
    {
        // Only ids removed by the later batch are listed here, so an item from either batch with
        // one of these ids is dropped, even if the later batch also re-adds it.
        var gone = removed.ToHashSet();
        var byId = new Dictionary<string, T>();
        var order = new List<string>();
        // Items of the first batch go before those of the later one, so for a repeated id the
        // later item overwrites the earlier value.
        foreach (var item in first.Concat(then))
        {
            var key = id(item);
            // Only the first sighting records a position, so a repeated id keeps its first place
            // but carries the later value; for example A1, B, A2 gives A2, B.
            if (!byId.ContainsKey(key)) order.Add(key);
            byId[key] = item;
        }
        // Keys come from the order list, so each id appears once and every lookup finds an entry.
        return [.. order.Where(k => !gone.Contains(k)).Select(k => byId[k])];
    }
}
