namespace Zensaren.Platform;

using Geometry;
using Model;

/// Module-owned reads over the place graph.
public static class PlaceReads
{
    /// <summary>
    /// The elements of a class whose place cells lie within <paramref name="reach"/> of the
    /// segment from <paramref name="a"/> to <paramref name="b"/>, in the model's order. A tracked
    /// read declares the cells it probed; a view that keeps no cells gives the whole class.
    /// </summary>
    public static IEnumerable<Entity> Candidates(IModelView m, string ifcClass, Vec2 a, Vec2 b, double reach)
    {
        var keys = PlaceCells.Round(ifcClass, a.X, a.Y, b.X, b.Y, reach).ToList();
        var tracking = m as TrackingView;
        if ((tracking?.Inner ?? m) is not ModelStore store || !keys.All(PlaceCells.IsKey))
            return m.OfClass(ifcClass);
        tracking?.Read.UnionWith(keys);
        return keys.SelectMany(store.InCell).Distinct().Select(store.Get)
            .Where(e => e is not null && e.Class == ifcClass).OrderBy(e => store.Order(e.Id)).ToList();
    }
}
