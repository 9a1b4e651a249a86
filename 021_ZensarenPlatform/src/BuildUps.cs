using System.Collections.Generic;
using System.Linq;
using Zensaren.Model;

using static Zensaren.Model.Layers;

namespace Zensaren.Platform;

/// <summary>
/// The build-up of a type, for the inspector: another view of the layer sets the model
/// already keeps, not more data. An element with a layer usage shows that set; a type
/// shows its own sets; an occurrence shows its type's; anything else shows what an
/// adopter has declared.
/// </summary>
public sealed record BuildupLayer(int Index, string Material, double Thickness,
  bool Core, string Name, string? Note = null, IReadOnlyList<string>? PartMaterials = null,
  IReadOnlyList<string>? Keys = null)
{
  /// <summary>Whether any of the layer's keys names the wanted one: exactly, or as a
  /// prefix when the key ends in a colon.</summary>
  public static bool KeyMatches(IReadOnlyList<string> keys, string key) =>
    keys.Any(k => k == key || (k.EndsWith(':') && key.StartsWith(k, System.StringComparison.Ordinal)));
}

/// <summary>
/// Stack tells the inspector whether the layers are shown as a stack.
/// </summary>
public sealed record BuildUp(IReadOnlyList<BuildupLayer> Layers, bool Stack);

public static class BuildUps
{
  private static BuildupLayer Layer(MaterialLayer l, int i, bool core, IModelView m) =>
    new(i, l.Material, l.Thickness, core, l.Name ?? m.Get(l.Material)?.Name ?? $"Layer {i + 1}", l.Note,
      l.Parts is { Count: > 0 } parts
        ? [.. parts.Select(p => p.Material).Distinct().Where(x => x != l.Material)] : null);

  private static bool StackClass(string typeClass) =>
    typeClass is "IfcSlabType" or "IfcRoofType" or "IfcCoveringType";

  public static BuildUp? Of(IModelView m, Entity e, IServices? services = null)
  {
    // Known first: the set the element's layer usage names is the element's own, not
    // a handler's reading.
    Entity? usage = LayerSets.UsageOf(m, e.Id);
    if (usage is not null && ReadUsage(usage) is { } u &&
        m.Get(u.ForLayerSet) is { } set && Read(set) is { Count: > 0 } ls)
    {
      // Only the layer at the core index is flagged as core.
      int core = CoreIndex(ls);
      var layers = ls.Select((l, i) => Layer(l, i, i == core, m)).ToList();
      bool tilt = usage.Str("layerSetDirection") == "AXIS3";
      if (tilt)
      {
        var bands = Bands(ls, u);
        // With AXIS3 the order follows the bands, by second value then first, highest first. Index
        // still holds the layer's place in the set.
        layers = [.. layers.OrderByDescending(x => bands[x.Index].Item2).ThenByDescending(x => bands[x.Index].Item1)];
      }
      return new(layers, tilt);
    }
    // An element whose class ends in "Type" is read as the type itself.
    Entity? type = e.Class.EndsWith("Type", System.StringComparison.Ordinal) ? e
      : m.RelatingOf(e.Id, "IfcRelDefinesByType");
    if (type is not null && OfType(m, type) is { } fromType) return fromType;
    // A handler's answer counts only when it has layers.
    var mine = services?.All<IElementBuildUps>() ?? [];
    foreach (IElementBuildUps extra in mine)
    {
      // Handlers are asked in service order, and the first one with layers wins.
      if (extra.Of(m, e) is { Layers.Count: > 0 } bu) return bu;
    }
    return null;
  }

  public static BuildUp? OfType(IModelView m, Entity type)
  {
    Entity? set = LayerSets.Of(m, type.Id);
    if (set is null || Read(set) is not { Count: > 0 } ls) return null;
    int core = CoreIndex(ls);
    return new(ls.Select((l, i) => Layer(l, i, i == core, m)).ToList(), StackClass(type.Class));
  }
}
