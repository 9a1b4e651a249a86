using System.Runtime.CompilerServices;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A derived value held against the entity it derives from, reused while the model's
/// revision is the one it was computed at.</summary>
/// <remarks>
/// The <see cref="ConditionalWeakTable{TKey,TValue}"/> ties each entry to its key entity, so nothing
/// cached outlives it. The entities a computation read are kept with its value and passed on to a
/// tracking caller, whether the value was computed or reused.
/// </remarks>
public sealed class RevisionCache<T>
{
    private readonly ConditionalWeakTable<Entity, Hit> _cache = new();

    public T Get(Entity key, IModelView m, Func<IModelView, T> compute)
    {
        TrackingView? track = m as TrackingView;
        // A hit counts only at the same revision; any model change recomputes.
        if (_cache.TryGetValue(key, out Hit cached) && cached.Revision == m.Revision)
        {
            // A reused value still reports its reads, so a tracking caller's dependencies match a
            // fresh computation.
            track?.Read.UnionWith(cached.Reads);
            return cached.Value;
        }
        // Tracking wraps the inner view, not the caller's tracker, so this entry's reads are
        // gathered apart before being merged in.
        TrackingView t = new(track?.Inner ?? m);
        t.Get(key.Id);                                          // the key's own read, whatever compute relies on
        T value = compute(t);
        // Replaces any stale entry for this key.
        _cache.AddOrUpdate(key, new Hit(m.Revision, value, t.Read));
        track?.Read.UnionWith(t.Read);                          // the caller depends on what the computation read
        return value;
    }

    private sealed record Hit(long Revision, T Value, HashSet<string> Reads);
}
