using System.Collections.Generic;
using System.Linq;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Graphs;

/// <summary>
/// The query side during a run: builds an element's geometry from its class's geometry producer and the registered geometry filters.
/// Memoised per element and keyed on the model revision and the element's version.
/// </summary>
public sealed class ModelQuery : IQueryContext
{
	private IModelView _model;
	private ModuleCatalog _catalog;
	private readonly Dictionary<string, (long Revision, long Version, ElementGeometry Geometry)> _built;

	public ModelQuery(IModelView model, ModuleCatalog catalog)
	{
		this._model = model;
		this._catalog = catalog;
		_built = new();
	}

	public IModelView Model => _model;
	public IServices Services => _catalog;
	public ClassDescriptor Describe(string ifcClass) => _catalog.Class(ifcClass);

	public ElementGeometry Geometry(string entityId)
	{
		var entity = _model.Get(entityId);
		if (entity is null)
			return null;
		// A cached entry is reused only when both the model revision and the element's version
		// still match; a change to either rebuilds it.
		if (_built.TryGetValue(entityId, out var cached) && cached.Revision == _model.Revision && cached.Version == entity.Version)
			return cached.Geometry;
		var built = Build(entity, _model, _catalog);
		// A null result is cached too, so a class without a producer or a failed build is not
		// retried until the revision or version moves.
		_built[entityId] = (_model.Revision, entity.Version, built);
		return built;
	}

	public static ElementGeometry Build(Entity e, IModelView model, ModuleCatalog catalog)
	{
		var producer = catalog.Get<IGeometryProducers>()?.Geometry(e.Class);
		if (producer is null)
			return null;
		try
		{
			var geometry = producer(e, model, catalog);
			if (geometry is not null)
				foreach (var filter in catalog.All<IGeometryFilter>())
					geometry = filter.Apply(e, geometry, model, catalog) ?? geometry;
			return geometry;
		}
		catch (System.Exception)
		{
			return null;
		}
	}
}
