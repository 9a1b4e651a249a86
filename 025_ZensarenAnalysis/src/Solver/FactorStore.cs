namespace Zensaren.Analysis.Solver;

/// <summary>A solve's factorised stiffness kept, addressed by the system's own shape, so a
/// change that did not move the shape takes the factors back instead of making them again.</summary>
public sealed class FactorStore
{
    public const int Kept = 3;
    private readonly List<(object Shape, object Values)> _kept = new();

    /// <summary>What is kept.</summary>
    public int Count => _kept.Count;

    internal object? Take(object shape)
    {
        if (FemReuse.Off) return null;
        for (int i = 0; i < _kept.Count; i++)
            if (_kept[i].Shape == shape)
            {
                object v = _kept[i].Values;
                // Removing on hand-out means no two solves get the same factor; the caller returns
                // it with Put.
                _kept.RemoveAt(i); // handed out: the shared factor must not be in two solves
                return v;
            }
        return null;
    }

    internal void Put(object shape, object values)
    {
        if (FemReuse.Off) return;
        _kept.Insert(0, (shape, values)); // the latest first; the oldest goes past the limit
        // At most Kept (3) entries stay; the least recently put is dropped first.
        if (_kept.Count > Kept) _kept.RemoveAt(_kept.Count - 1);
    }
}
