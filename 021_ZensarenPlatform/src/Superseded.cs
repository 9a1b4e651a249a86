using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Notes replaced by a newer one: a note naming an existing successor under its key is left out of totals,
/// so every tool that totals the notes agrees.</summary>
public static class Superseded
{
    /// <summary>
    /// The value is the id of the newer note.
    /// </summary>
    public const string Key = "supersededBy";

    /// <summary>True for a note that names a successor which still exists; a pointer into the void hides nothing.</summary>
    public static bool Hidden(IModelView m, Entity e) => e.Str(Key) is { Length: > 0 } s && m.Get(s) != null;
    /// <summary>
    /// A note counts unless a successor it names still exists.
    /// </summary>
    public static bool Counts(IModelView m, Entity e) => !Hidden(m, e);
    /// <summary>
    /// An id with no entity counts, so callers must not rely on this to test whether an entity
    /// exists.
    /// </summary>
    public static bool Counts(IModelView m, string id) => m.Get(id) is not { } e || Counts(m, e);
}
