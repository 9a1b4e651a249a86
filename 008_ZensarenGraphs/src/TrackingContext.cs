using System.Collections.Generic;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Graphs;

/// <summary>
/// The command's context: an <see cref="IEdit"/> that records the ids it creates, so the preview can append the new nodes.
/// </summary>
public sealed class TrackingContext : ICommandContext, IEdit
{
	private IEdit _edit;
	private ModuleCatalog _catalog;
	private IQueryContext _query;
	private List<string> _added;

	public TrackingContext(IEdit edit, ModuleCatalog catalog, IQueryContext query)
	{
		this._edit = edit;
		this._catalog = catalog;
		this._query = query;
		// Starts empty so Add works even if Begin is never called.
		_added = new();
	}

	/// <summary>Reset at the start of a run, so a stale list from an earlier run cannot bleed into the next.</summary>
	public void Begin() => _added = new();

	/// <summary>
	/// The ids created since the last <see cref="Begin"/>. Returns the accumulator as is and starts a new one.
	/// </summary>
	public List<string> Take()
	{
		// Take hands back the live list and swaps in a fresh one, so later Add calls never reach
		// the list a caller already holds.
		var added = _added;
		_added = new();
		return added;
	}

	/// <summary>
	/// These members forward to the wrapped edit unchanged, so the model and change lists seen here
	/// are the inner edit's own.
	/// </summary>
	public IModelView Model => _edit.Model;
	public IReadOnlyList<Change<Entity>> EntityChanges => _edit.EntityChanges;
	public IReadOnlyList<Change<Relation>> RelationChanges => _edit.RelationChanges;
	public string NewId() => _edit.NewId();

	public void Add(Entity entity)
	{
		_edit.Add(entity);
		// Only Add records an id; Replace, Remove and relation calls go straight to the inner edit
		// and never reach the list.
		_added.Add(entity.Id);
	}

	public void Replace(Entity entity) => _edit.Replace(entity);
	public void Remove(string id) => _edit.Remove(id);
	public Relation Relate(string relationClass, string relating, string related) => _edit.Relate(relationClass, relating, related);
	public void Unrelate(string relationClass, string related) => _edit.Unrelate(relationClass, related);
	public void AddRelation(Relation relation) => _edit.AddRelation(relation);
	public void ReplaceRelation(Relation relation) => _edit.ReplaceRelation(relation);
	public void RemoveRelation(string id) => _edit.RemoveRelation(id);

	public IServices Services => _catalog;
	public ClassDescriptor Describe(string ifcClass) => _catalog.Class(ifcClass);
	public IQueryContext Query => _query;
}
