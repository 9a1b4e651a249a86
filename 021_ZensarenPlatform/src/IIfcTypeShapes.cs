using System.Collections.Generic;

using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Resolves the neutral body an IFC type entity provides on behalf of every
/// occurrence of the type, or <c>null</c> when the type carries no own
/// representation.
/// </summary>
public interface IIfcTypeShapes
{
    /// <summary>
    /// Required member with no default body; every implementation must supply it, while TypeSet and
    /// TypeIntent fall back to null and an empty list when not overridden.
    /// </summary>
    IfcTypeBody TypeBody(IModelView model, Entity type);

    /// <summary>
    /// Resolves the standard property set the type entity carries for its
    /// occurrences. <c>null</c> by default.
    /// </summary>
    public IfcStandardSet TypeSet(IModelView model, Entity type) => null!;

    /// <summary>
    /// Resolves the set and property names parked on the type entity for its
    /// occurrences. Empty by default.
    /// </summary>
    public IReadOnlyList<(string Set, string Name)> TypeIntent(IModelView model, Entity type) => System.Array.Empty<(string Set, string Name)>();
}
