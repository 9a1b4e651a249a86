using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>Una consulta sobre otra vista del modelo: la geometría y las cantidades
/// salen de la consulta de dentro, si la hay.</summary>
internal sealed class ViewQuery(IModelView m, IServices services,
    Func<string, ClassDescriptor> describe, IQueryContext? inner) : IQueryContext
{
    public IModelView Model => m;

    public IServices Services => services;

    /// <summary>
    /// Without an inner query there is no geometry.
    /// </summary>
    public ElementGeometry? Geometry(string entityId) => inner?.Geometry(entityId);

    /// <summary>
    /// Gives an empty list, never null, when there is no inner query.
    /// </summary>
    public IReadOnlyList<QuantitySet> Quantities(string id) =>
        inner?.Quantities(id) ?? Array.Empty<QuantitySet>();

    public ClassDescriptor Describe(string ifcClass) => describe(ifcClass);
}
