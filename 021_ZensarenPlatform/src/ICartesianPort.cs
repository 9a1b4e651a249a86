using System.Numerics;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Which storeys an element spans, for the elements a client handles.</summary>
public interface IStoreySpans
{
    /// <summary>
    /// Callers should ask On or PlanOn only for an element this returns true for.
    /// </summary>
    bool Handles(Entity e);

    /// <summary>
    /// Whether the element spans the given storey; an element may answer true for several storeys.
    /// </summary>
    bool On(IModelView m, Entity e, Entity storey);

    /// <summary>
    /// The default returns null, not an empty list, so callers must treat null as no plan items
    /// declared.
    /// </summary>
    IReadOnlyList<PlanItem> PlanOn(IModelView m, Entity e, Entity storey)
    {
        return null;
    }
}

/// <summary>The client's deletion law for one element.</summary>
public interface IDeletion
{
    /// <summary>Deletes an element, executing the delete itself; returns whether it did.</summary>
    bool Delete(ICommandContext ctx, string id);

    /// <summary>The deletion-dependency check for one deleted element, within the <paramref name="deleting"/> batch.
    /// Does nothing unless a client declares one.</summary>
    void Check(IModelView m, Entity e, IReadOnlySet<string> deleting)
    {
    }
}
