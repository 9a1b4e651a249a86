using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture;

public static partial class Walls
{
    /// <summary>One layer of a wall's makeup: its offsets across the wall (<c>From</c>/<c>To</c>),
    /// material and name, whether it is the core, and its optional vertical run (<c>Z0</c>/<c>Z1</c>).</summary>
    public readonly partial record struct Band(
        double From,
        double To,
        string Material,
        string Name,
        bool Core = false,
        int Index = 0,
        double? Z0 = null,
        double? Z1 = null,
        IReadOnlyList<LayerPart>? Parts = null,
        int Rank = 50,
        bool ExtendDown = false,
        bool ExtendUp = false);

    /// <summary>The part of a plan piece between <paramref name="lo"/> and <paramref name="hi"/> along
    /// the run from <paramref name="start"/>.</summary>
    private static List<Vec2> ClipX(IReadOnlyList<Vec2> pts, Vec2 start, Vec2 dir, double lo, double hi)
        => Polygon2.ClipHalf(Polygon2.ClipHalf(pts, q => Vec2.Dot(q - start, dir) - lo), q => hi - Vec2.Dot(q - start, dir));

    /// <summary><paramref name="b"/> rotated so that its corners start where they best match
    /// <paramref name="a"/>'s, corner by corner; unchanged when it already does.</summary>
    private static IReadOnlyList<Vec2> Aligned(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        // Only a's count sets the corner count, so b needs at least that many corners; extra
        // corners of b are dropped when it is rotated. An empty a returns b as given.
        int n = a.Count;
        double best = double.MaxValue;
        int at = 0;
        for (int shift = 0; shift < n; shift++)
        {
            double sum = 0d;
            for (int i = 0; i < n; i++)
                sum += (b[(i + shift) % n] - a[i]).Length;
            // A shift must beat the best by more than 1e-12 to win, so near-ties keep the earliest
            // shift and favour leaving b unrotated.
            if (sum < best - 1e-12)
            {
                best = sum;
                at = shift;
            }
        }
        // Returns the same list instance, not a copy.
        if (at == 0) return b;
        // With n = 4 and at = 1, the result is b[1], b[2], b[3], b[0].
        return [.. Enumerable.Range(0, n).Select(i => b[(i + at) % n])];
    }
}
