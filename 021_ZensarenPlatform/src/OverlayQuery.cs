using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// An <see cref="IQueryContext"/> whose <see cref="Model"/> is replaced by a given
/// <see cref="IModelView"/> — every other capability is delegated to the inner context.
/// </summary>
public sealed class OverlayQuery : IQueryContext
{
    /// <summary>
    /// Both fields are set once in the constructor and never reassigned.
    /// </summary>
    private IQueryContext _inner;
    private IModelView _model;

    public OverlayQuery(IQueryContext inner, IModelView model) { _inner = inner; _model = model; }

    /// <summary>
    /// Only the model view is swapped; geometry, quantities, title and class descriptions still
    /// come from the inner context, so they reflect its model rather than the overlaid view.
    /// </summary>
    public IModelView Model => _model;
    public IServices Services => _inner.Services;
    public ElementGeometry Geometry(string entityId) => _inner.Geometry(entityId);
    public ElementGeometry FineGeometry(string entityId) => _inner.FineGeometry(entityId);
    public ElementGeometry MaquetteGeometry(string entityId) => _inner.MaquetteGeometry(entityId);
    public string Title => _inner.Title;
    public IReadOnlyList<QuantitySet> Quantities(string id) => _inner.Quantities(id);
    public ClassDescriptor Describe(string ifcClass) => _inner.Describe(ifcClass);
}
