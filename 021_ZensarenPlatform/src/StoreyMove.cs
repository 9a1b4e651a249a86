using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Moves elements to another storey, and duplicates a storey with its contents. Elements move together with what they host, what fills their openings and their parts.</summary>
public static class StoreyMove
{
  public static void Register(IModuleRegistry r)
  {
    r.Command("element.moveToStorey", "Move to storey", MoveToStorey);
    r.Command("storey.duplicate", "Duplicate storey", DuplicateStorey);
  }

  static JsonNode MoveToStorey(ICommandContext ctx, JsonObject args)
  {
    // The storey id must name an existing IfcBuildingStorey; any other class is refused before
    // anything is checked or changed.
    var target = Spatial.Require(ctx.Model, (string)args["storeyId"], "IfcBuildingStorey");
    var keep = (string)args["keep"] ?? "storey";
    if (keep is not ("storey" or "world")) throw new CommandException("Keep the elements with the storey (storey) or where they are (world).");
    // Duplicate ids are dropped so an element picked twice is checked and moved once.
    var ids = Args.Ids(args).Distinct().ToList();
    if (ids.Count == 0) throw new CommandException("Select what to move to another storey.");
    var driven = Driven.Before(ctx, new DrivenEdit("element.moveToStorey", ids, args) { Storeys = [target.Id] });
    // Ids a driven edit has already handled are taken out; if none remain, nothing moves and the
    // answer lists no ids.
    ids = Driven.Rest(ids, driven);
    if (ids.Count == 0) return new JsonObject { ["moved"] = new JsonArray() };
    var picked = ids.Select(id => ctx.Model.Get(id) ?? throw new CommandException("There is no " + id + ".")).ToList();
    // Pinned elements stop the whole command before any change is made.
    Pins.Refuse(picked);
    var moving = new List<Entity>();
    foreach (var e in picked)
    {
      var host = Host(ctx.Model, e);
      if (host != null)
      {
        // A filler moves only with its host, so its host must be in the selection too; a selected
        // filler whose host is selected is not added, since gathering from the host brings it
        // along.
        if (!ids.Contains(host.Id)) throw new CommandException($"„{e.Name}” moves with „{host.Name}”: move that.");
      }
      else
      {
        // An element with no host must be on some storey, or there is no storey to re-base it
        // from.
        if (Spatial.StoreyOf(ctx.Model, e.Id) == null) throw new CommandException("„" + e.Name + "” is on no storey.");
        moving.Add(e);
      }
    }
    return new JsonObject { ["moved"] = Move(ctx, moving, target, keep) };
  }

  static JsonNode DuplicateStorey(ICommandContext ctx, JsonObject args)
  {
    var src = Spatial.Require(ctx.Model, (string)args["id"], "IfcBuildingStorey");
    // A missing or non-boolean withContents counts as true.
    var withContents = args["withContents"] is JsonValue flag && flag.TryGetValue<bool>(out var value) ? value : true;
    var height = src.Num("height", 3);
    var elev = src.Num("elevation", 0);
    // The storeys above make room for the copy.
    foreach (var s in Spatial.Storeys(ctx.Model).Where(s => s.Id != src.Id && s.Num("elevation", 0) > elev + 1e-9).ToList())
    {
      var raised = s.CloneAttrs();
      raised["elevation"] = s.Num("elevation", 0) + height;
      ctx.Replace(s.With(null, raised));
    }
    var attrs = src.CloneAttrs();
    attrs["elevation"] = elev + height;
    attrs["height"] = height;
    var id = ctx.NewId();
    var name = (string)args["name"];
    // An empty or missing name falls back to a generated copy name.
    var copy = new Entity(id, "IfcBuildingStorey", name is { Length: > 0 } ? name : Views.CopyName(ctx.Model, src.Name, "IfcBuildingStorey"), attrs, null);
    ctx.Add(copy);
    ctx.Relate("IfcRelAggregates", Spatial.EnsureBuilding(ctx).Id, copy.Id);
    var copied = new JsonArray();
    if (withContents)
    {
      // The set of contained ids lets an assembly part be skipped only when its assembly is itself
      // on this storey.
      var on = ctx.Model.RelatedOf(src.Id, "IfcRelContainedInSpatialStructure").Select(e => e.Id).ToHashSet();
      // Only what stands on its own: hosted elements, stored bodies, openings and parts of a contained assembly come along with their owners.
      var items = ctx.Model.RelatedOf(src.Id, "IfcRelContainedInSpatialStructure")
        .Where(e => Host(ctx.Model, e) == null && !StoredBodies.Has(e) && ctx.Model.RelatingOf(e.Id, "IfcRelVoidsElement") == null
          && (StoreyCopy.AssemblyOf(ctx.Model, e) is not { } assembly || !on.Contains(assembly.Id)))
        .ToList();
      // Groups are passed to the driven edit along with the items so it can handle them whole.
      var groups = items.Select(e => Groups.Of(ctx.Model, e.Id)?.Id).OfType<string>().Distinct();
      var driven = Driven.Before(ctx, new DrivenEdit("storey.duplicate", [.. groups, .. items.Select(e => e.Id)], args) { Storeys = [copy.Id] });
      items = items.Where(e => !driven.Handled.Contains(e.Id)).ToList();
      var copiers = ctx.Services.All<IStoreyCopy>().ToList();
      foreach (var made in StoreyCopy.CopyOnto(ctx, items, [], copy, "storey", true, true, [], copiers, copiers.SelectMany(c => c.RelationKeys).ToHashSet(), true).Item1)
        if (ctx.Model.Get(made) != null) copied.Add(made);
    }
    return new JsonObject { ["id"] = copy.Id, ["copied"] = copied };
  }

  public static JsonArray Move(ICommandContext ctx, IReadOnlyList<Entity> moving, Entity target, string keep)
  {
    // Everything going with the selection, at every depth: what it hosts, what fills its openings, its parts.
    var all = new List<Entity>();
    var seen = new HashSet<string>();
    void Gather(Entity e)
    {
      // The seen set stops cycles and elements reached by two paths from being gathered twice.
      if (!seen.Add(e.Id)) return;
      all.Add(e);
      foreach (var o in ctx.Model.RelatedOf(e.Id, "IfcRelVoidsElement"))
      {
        // Openings are not gathered themselves, but their fillers are.
        if (o.Class != "IfcOpeningElement") Gather(o);
        foreach (var f in ctx.Model.RelatedOf(o.Id, "IfcRelFillsElement")) Gather(f);
      }
      foreach (var part in ctx.Model.RelatedOf(e.Id, "IfcRelAggregates")) Gather(part);
    }
    foreach (var e in moving) Gather(e);
    var moved = new JsonArray();
    foreach (var e in all)
    {
      var from = Spatial.StoreyOf(ctx.Model, e.Id);
      // Elements on no storey, or already on the target, are skipped and not reported.
      if (from == null || from.Id == target.Id) continue;
      var shifted = Rehomed(ctx, e, from, target, keep);
      if (shifted != null) ctx.Replace(e.With(null, shifted));
      Spatial.Contain(ctx, target.Id, e.Id);
      moved.Add(e.Id);
    }
    // A path connection between something that moved and something that stayed would join the two storeys, so it goes; connections among the movers, or among those staying, are kept.
    var set = all.Select(e => e.Id).ToHashSet();
    // A connection is dropped when exactly one side is in the moving set.
    foreach (var x in ctx.Model.Relations.Where(x => x.Class == "IfcRelConnectsPathElements" && set.Contains(x.Relating) != x.Related.Any(set.Contains)).ToList()) ctx.RemoveRelation(x.Id);
    return moved;
  }

  /// <summary>The element's attributes re-based onto the target storey, or null when nothing needs to change. With keep "world" the levels the services name are adjusted so the element stays where it is; otherwise a storey shift service may shift it, else the datums the services name follow the change in storey elevation.</summary>
  public static JsonObject Rehomed(ICommandContext ctx, Entity e, Entity from, Entity target, string keep)
  {
    if (keep == "world")
    {
      // A level is relative to the storey's elevation, or to its top when it counts from the top.
      var held = e.CloneAttrs();
      var any = false;
      foreach (var (key, fromTop) in ctx.Services.All<IStoreyLevels>().SelectMany(l => l.LevelsOf(e)).Distinct())
      {
        double Ref(Entity s) => s.Num("elevation", 0) + (fromTop ? s.Num("height", 3) : 0);
        // Example: from elevation 0, target 3, level 1.2 becomes -1.8, so its absolute height
        // stays 1.2.
        held[key] = e.Num(key) + Ref(from) - Ref(target);
        any = true;
      }
      return any ? held : null;
    }
    foreach (var s in ctx.Services.All<IStoreyShift>())
    {
      // The first shift service that returns attributes wins; the datum services are then not
      // asked.
      var shifted = s.Shifted(e, target.Num("elevation", 0) - from.Num("elevation", 0));
      if (shifted != null) return shifted;
    }
    var shift = ctx.Services.All<IStoreyDatum>().SelectMany(d => d.DatumsOf(e)).Distinct().ToList();
    if (shift != null && shift.Count > 0)
    {
      var shifted = e.CloneAttrs();
      // Datums take the opposite sign to the world case, keeping the same absolute position
      // relative to the moved storey.
      foreach (var key in shift) shifted[key] = e.Num(key) + target.Num("elevation", 0) - from.Num("elevation", 0);
      return shifted;
    }
    return null;
  }

  /// <summary>The element hosting a filler: the one whose opening it fills; null for anything that fills no opening.</summary>
  public static Entity Host(IModelView m, Entity e)
  {
    var filler = m.RelatingOf(e.Id, "IfcRelFillsElement");
    // Null when the element fills no opening, or when that opening voids nothing.
    return filler == null ? null : m.RelatingOf(filler.Id, "IfcRelVoidsElement");
  }
}
