using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>Joins the path elements one import pass found, where their imported bodies meet.</summary>
internal static class FoundJoins
{
    /// <summary>Joins each pair of <paramref name="ids"/> whose plan footprints touch within
    /// <paramref name="tolerance"/>; an element without a footprint is not joined. A pair that
    /// cannot be joined is passed over, and the first such reason is thrown once the rest are
    /// joined.</summary>
    public static void Make(IEdit edit, IPathElements paths, IReadOnlyList<string> ids,
        IReadOnlyDictionary<string, IReadOnlyList<Vec2>> footprints, double tolerance, JoinStyle? style)
    {
        string? failed = null;
        for (var i = 0; i < ids.Count; i++)
            for (var j = i + 1; j < ids.Count; j++)
            {
                if (!footprints.TryGetValue(ids[i], out var fa) || !footprints.TryGetValue(ids[j], out var fb)
                    || !Touch(fa, fb, tolerance) || Joins.Between(edit.Model, ids[i], ids[j]) is not null) continue;
                try { Joins.Join(edit, paths, edit.Model.Get(ids[i]), edit.Model.Get(ids[j]), style); }
                catch (CommandException ex) { failed ??= ex.Message; }
            }
        if (failed is not null) throw new CommandException(failed);
    }

    /// <summary>Whether two closed outlines overlap or come within the tolerance of each other.</summary>
    private static bool Touch(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b, double tolerance)
    {
        if (Polygon2.Contains(b, a[0], tolerance) || Polygon2.Contains(a, b[0], tolerance)) return true;
        for (var i = 0; i < a.Count; i++)
            for (var k = 0; k < b.Count; k++)
                if (Polyline2.SegmentsDistance(a[i], a[(i + 1) % a.Count], b[k], b[(k + 1) % b.Count]) <= tolerance)
                    return true;
        return false;
    }
}
