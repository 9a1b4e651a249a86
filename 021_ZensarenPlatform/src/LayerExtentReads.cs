using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Reads of the `layerExtents` attribute that walls, slabs and their types carry, with
/// the read keys a tracked query declares for them.
/// </summary>
public static class LayerExtentReads
{
    public const string AttrKey = "layerExtents";

    /// <summary>Read key a tracked read of a class's layer extents declares.</summary>
    public static string ReadKey(string ifcClass) => "extents:" + ifcClass;

    /// <summary>Whether `after` holds a different layer set than `before`.</summary>
    public static bool Changed(Entity before, Entity after) => !JsonNode.DeepEquals(before?.Attrs[AttrKey], after?.Attrs[AttrKey]);

    /// <summary>The type class a holder class is typed by, or null for any other class.</summary>
    public static string/*?*/ TypeClassOf(string ifcClass) => ifcClass switch
    {
        "IfcWall" => "IfcWallType",
        "IfcSlab" => "IfcSlabType",
        _ => null,
    };

    /// <summary>The holder class a type class types.</summary>
    public static string/*?*/ ElementClassOf(string typeClass) => typeClass switch
    {
        "IfcWallType" => "IfcWall",
        "IfcSlabType" => "IfcSlab",
        _ => null,
    };

    /// <summary>Whether an entity carries at least one layer row.</summary>
    static bool Holds(Entity e) => e.Attrs[AttrKey] is JsonArray layers && layers.Count > 0;

    /// <summary>
    /// The key is weak, so a dropped model also drops its entries; the revision stored with each
    /// class makes older lists miss.
    /// </summary>
    static readonly ConditionalWeakTable<IModelView, Dictionary<string, (long Revision, List<string> Holders, List<string> Types)>> Cache = new();

    /// <summary>
    /// The holders of a class that carry layers, or whose type carrying layers relates
    /// them, in the model's order. Memoised per model instance, class and revision.
    /// </summary>
    public static IReadOnlyList<string> Holders(IModelView m, string ifcClass)
    {
        // A tracked read declares the class's read key, and every type read through with
        // its relations.
        var inner = m;
        // A tracking view records the key before it is unwrapped, so a cache hit still declares
        // what was read.
        var tracking = m as TrackingView;
        if (tracking != null)
        {
            tracking.Read.Add(ReadKey(ifcClass));
            inner = tracking.Inner;
        }
        (List<string> Holders, List<string> Types) found;
        // Only a ModelStore is cached; any other view is computed fresh each time.
        if (inner is not ModelStore)
            found = Compute(inner, ifcClass);
        else
        {
            var byClass = Cache.GetOrCreateValue(inner);
            // Locking the per-model dictionary keeps concurrent reads from corrupting it or
            // computing over one another.
            lock (byClass)
            {
                if (byClass.TryGetValue(ifcClass, out var hit) && hit.Revision == inner.Revision)
                    found = (hit.Holders, hit.Types);
                else
                {
                    found = Compute(inner, ifcClass);
                    byClass[ifcClass] = (inner.Revision, found.Holders, found.Types);
                }
            }
        }
        // The types are recorded on every call, hit or miss, so an edit to a type's layers or its
        // relations invalidates the tracked query.
        if (tracking != null)
            foreach (var id in found.Types)
            {
                tracking.Read.Add(id);
                tracking.Read.Add(TrackingView.RelationsKey(id));
            }
        return found.Holders;
    }

    static (List<string> Holders, List<string> Types) Compute(IModelView inner, string ifcClass)
    {
        // Only types that themselves hold layers are followed; a class with no type class has
        // none.
        var natural = TypeClassOf(ifcClass) is { } nc ? inner.OfClass(nc).Where(Holds).Select(t => t.Id).ToList() : [];
        var holders = inner.OfClass(ifcClass).Where(Holds).Select(e => e.Id).ToHashSet();
        // Only relations where t is the relating side count, and a related element of another
        // class is skipped.
        foreach (var t in natural)
            foreach (var r in inner.RelationsOf(t, "IfcRelDefinesByType"))
                if (r.Relating == t)
                    foreach (var id in r.Related)
                        if (inner.Get(id) is { } e && e.Class == ifcClass)
                            holders.Add(id);
        // The set is walked in the model's class order, so the result keeps that order and holds
        // each id only once.
        var all = inner.OfClass(ifcClass).Select(e => e.Id).Where(holders.Contains).ToList();
        return (all, natural);
    }
}
