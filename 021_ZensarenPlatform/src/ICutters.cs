using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A client's class‑parameterised cutter policy: which priority an element cuts with, and how to build its cutter.
/// </summary>
public interface ICutters
{
    /// <summary>IFC class → priority; lower cuts first; absent from the map is uncut.</summary>
    IReadOnlyDictionary<string, int> CutDefaults { get; }

    /// <summary>The cut priority for an IFC class, or null where the client names none.</summary>
    int? ClassPriority(string ifcClass, IModelView model);

    /// <summary>The client's envelope cutters for a host element, sized from the target's <paramref name="bounds"/>.
    /// Empty where the client doesn't say.</summary>
    IReadOnlyList<Solid> For(Entity target, IModelView model, (Vec3 Min, Vec3 Max) bounds);

    /// <summary>The cut priority of an element, looked up by its class.</summary>
    int? PriorityOf(Entity e, IModelView model)
        => ClassPriority(e.Class, model);

    /// <summary>A host's natural envelope. Null where the client has no opinion.</summary>
    Solid EnvelopeOf(Entity element, IModelView model)
        => null;
}
