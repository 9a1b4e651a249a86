using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

public static class CopyLinks
{
    /// <summary>Re-stamp the links of just-copied elements so the copies hang off the copied
    /// parents.  <paramref name="copies"/> maps each source entity → its copy; entries that map
    /// to themselves, or whose copy isn't in the model, are skipped.  The map is then passed
    /// to StoreyCopy.MapHosted for each entry, and each copy is replaced once via ctx.Replace
    /// when StoreyCopy.Remap reports changed attributes.  <paramref name="except"/> is passed
    /// on to StoreyCopy.Remap.  Returns the source → copy map actually applied.</summary>
    public static IReadOnlyDictionary<string, string> Remap(ICommandContext ctx, IReadOnlyDictionary<string, string> copies,
        IReadOnlySet<string>? except = null)
    {
        IModelView done = ctx.Model;
        Dictionary<string, string> map = new Dictionary<string, string>();
        foreach ((string src, string copy) in copies)
            if (copy != src && done.Get(copy) != null) map[src] = copy;
        // With nothing to re-point, return before any lookups so no copy is replaced.
        if (map.Count == 0) return map;
        // Iterate a snapshot because the live map is handed to MapHosted, and changing a
        // dictionary while enumerating it throws.
        foreach ((string copyId, string srcId) in map.ToList())
            StoreyCopy.MapHosted(done, copyId, srcId, map);
        // Several sources can share one copy, so Distinct keeps each copy to a single Replace.
        foreach (string copyId in map.Values.Distinct().ToList())
        {
            Entity? e = done.Get(copyId);
            if (e == null) continue;
            JsonObject? updated = StoreyCopy.Remap(e.Attrs, map, except);
            // A null result means no attribute changed, so the model is left untouched.
            if (updated != null) ctx.Replace(e.With(attrs: updated));
        }
        return map;
    }
}
