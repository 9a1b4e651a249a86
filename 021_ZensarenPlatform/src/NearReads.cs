using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// What reading only a place of the model depends on. A place read names the grid cells its
/// box covers as dependency keys; a place the grid cannot describe (NaN, an infinite box,
/// more cells than the grid allows) names its whole type instead.
/// </summary>
public static class NearReads
{
    /// <summary>Cells are four metres each way, around a rectangle a metre wider than the
    /// place asked for.</summary>
    public const double Size = 4.0;
    /// <summary>
    /// Half a metre on each side makes the rectangle a metre wider, e.g. x from 3.7 to 4.2 spans
    /// cells 0 to 1.
    /// </summary>
    public const double Margin = 0.5;

    /// <summary>Up to this many of a type, a place read walks everything rather than the
    /// grid — the threshold <see cref="Many"/> cuts at.</summary>
    public const int WholeUpTo = 500;

    /// <summary>
    /// Above 4096 cells a read names the whole type rather than each cell.
    /// </summary>
    private const int MaxCells = 64 * 64;

    public static bool Many(IModelView m, string ifcClass)
    {
        // A tracking view is unwrapped so the store's count is used and the read is not recorded.
        var store = (m is TrackingView t ? t.Inner : m) as ModelStore;
        // Without a store, skipping 500 and finding one more tells "more than 500" without
        // counting them all.
        return store != null ? store.CountOf(ifcClass) > WholeUpTo : m.OfClass(ifcClass).Skip(WholeUpTo).Any();
    }

    /// <summary>
    /// The dependency key naming a whole type, for a read that must see every member of it.
    /// </summary>
    public static string Any(string ifcClass) => $"near:{ifcClass}";

    /// <summary>
    /// The dependency keys naming the cells a place read over this box walks. A place the
    /// grid could not describe names the whole type instead.
    /// </summary>
    public static IEnumerable<string> Cells(string ifcClass, (Vec3 Min, Vec3 Max) b)
    {
        var minX = Math.Floor((b.Min.X - Margin) / Size);
        var minY = Math.Floor((b.Min.Y - Margin) / Size);
        var maxX = Math.Floor((b.Max.X + Margin) / Size);
        var maxY = Math.Floor((b.Max.Y + Margin) / Size);
        // A NaN or infinite bound makes the sum non-finite, so a single check covers all four.
        if (!double.IsFinite(minX + minY + maxX + maxY) || (maxX - minX + 1) * (maxY - minY + 1) > MaxCells)
        {
            yield return Any(ifcClass);
            yield break;
        }
        for (long x = (long)minX; x <= (long)maxX; x++)
            for (long y = (long)minY; y <= (long)maxY; y++)
                yield return $"near:{ifcClass}:{x},{y}";
    }

    /// <summary>
    /// The elements of a type a place read looks at; a tracking view records the whole type
    /// and the box's cells as read.
    /// </summary>
    public static IEnumerable<Zensaren.Model.Entity> Candidates(IModelView m, string ifcClass, (Vec3 Min, Vec3 Max) box)
    {
        // Untracked views record nothing and just return the type's members.
        if (m is not TrackingView t) return m.OfClass(ifcClass);
        // The whole-type key is recorded too, because the candidates returned are every element of
        // the type and not only those in the box.
        t.Read.Add(Any(ifcClass));
        foreach (var key in Cells(ifcClass, box)) t.Read.Add(key);
        return t.Inner.OfClass(ifcClass);
    }
}
