using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A storey's floor plan: a plan view carrying the storey's id, neither a site nor a foundation view nor a detail callout. Elements referring to a storey's default plan id, the prefix followed by the storey id, are re-keyed to that view.</summary>
public static class StoreyPlans
{
  /// <summary>The prefix of a storey's default plan id.</summary>
  public const string Prefix = "plan:";

  /// <summary>Whether a view is the floor plan of the given storey: kind plan, held by that storey, not of a site or a foundation, and not a detail callout.</summary>
  public static bool IsFloorPlan(Entity v, string storeyId) =>
    v.Class == "ZensarenView" && (v.Str("kind") ?? "plan") == "plan"
    && v.Str("storeyId") == storeyId && v.Str("site") == null && !v.Bool("foundation") && !Callouts.IsDetail(v);

  /// <summary>The first view that is the storey's floor plan, or null.</summary>
  public static Entity Of(IModelView m, string storeyId) => m.OfClass("ZensarenView").FirstOrDefault(v => IsFloorPlan(v, storeyId));

  /// <summary>Re-keys every element other than a view that refers to the storey's default plan id to the given view, and returns how many were changed.</summary>
  public static int Rehome(IEdit edit, string storeyId, string viewId)
  {
    var from = Prefix + storeyId;
    var n = 0;
    // Views are excluded so a view keyed by a plan id is never re-keyed itself. The list is taken
    // first because Replace changes the entities being iterated.
    foreach (var e in edit.Model.Entities.Where(e => e.Class != "ZensarenView" && e.Str("viewId") == from).ToList())
    {
      var attrs = e.CloneAttrs();
      attrs["viewId"] = viewId;
      edit.Replace(e.With(null, attrs));
      n++;
    }

    return n;
  }

  /// <summary>Project upgrade: elements referring to a storey's default plan id are re-keyed to the id of that storey's floor plan view.</summary>
  public sealed class DefaultPlanUpgrade : IProjectUpgrade
  {
    public (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
      var plans = new Dictionary<string, string>();
      foreach (var v in entities.Where(e => e.Class == "ZensarenView"))
        if (v.Str("storeyId") is { } s && !plans.ContainsKey(Prefix + s) && IsFloorPlan(v, s)) plans[Prefix + s] = v.Id;
      // With no floor plans, entities are returned unchanged.
      if (plans.Count == 0) return (entities, relations);
      var changed = false;
      var rekeyed = entities.Select(e =>
      {
        if (e.Class == "ZensarenView" || e.Str("viewId") is not { } from || !plans.TryGetValue(from, out var to)) return e;
        changed = true;
        var attrs = e.CloneAttrs();
        attrs["viewId"] = to;
        return e.With(null, attrs);
      }).ToList();
      // The original lists are returned when nothing was re-keyed, so callers can tell by
      // reference that no upgrade happened.
      return changed ? (rekeyed, relations) : (entities, relations);
    }
  }
}
