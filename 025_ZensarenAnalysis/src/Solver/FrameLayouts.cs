namespace Zensaren.Analysis.Solver;

/// <summary>
/// A model's numberings, kept between solves.
///
/// It holds up to <see cref="Kept"/> <see cref="FrameLayout"/>s, the most recently used
/// first. When another one is needed, the oldest is dropped.
/// </summary>
public sealed class FrameLayouts
{
    readonly object _gate = new();
    readonly List<FrameLayout> _kept = [];
    public int Count {  get { lock (_gate) { return _kept.Count; } } }

    public FrameLayout For(FrameProblem p, FactorKind kind)
    {
        lock (_gate)
        {
            // The scan runs Fits on each kept layout in turn, holding the lock, and a new layout
            // is built under the lock too.
            int i = _kept.FindIndex(x => x.Fits(p, kind));
            if (i == 0)
            {
                return _kept[0];
            }

            var made = i < 0 ? FrameLayout.Make(p, kind) : _kept[i];
            if (i > 0)
            {
                _kept.RemoveAt(i);
            }

            // Whether it was found or just made, the layout moves to the front. The oldest one
            // drops off once more than Kept are held.
            _kept.Insert(0, made);
            if (_kept.Count > Kept)
            {
                _kept.RemoveAt(_kept.Count - 1);
            }
            return made;
        }
    }

    public const int Kept = 8;
}
