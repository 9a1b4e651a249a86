using Zensaren.Geometry;

namespace Zensaren.Civil;

/// <summary>The exact body of a wall with warped faces.</summary>
public static partial class BatteredWalls
{
    /// <summary>The wall's body with each warped face on its exact patch, and
    /// the edges lying on a patch interpolated along their leg; null where no
    /// face warps or the regions cannot be found.</summary>
    public static ExactBody? Exact(Built b, Solid body, double tolerance)
    {
        if (b.Pieces.Warps.Count == 0) return null;
        var surfaces = b.Pieces.Warps.Select(w => (ExactSurface)new SplineSurface(w.Patch)).ToList();
        ExactBody? o = ExactRegions.Of(body, surfaces, 1e-6,
            pts => {
                    // An edge on a patch, as a quadratic through its points,
                    // parameterised by the distance along the leg.
                    for (int k = 0; k < surfaces.Count; k++)
                    {
                        if (!pts.All(p => surfaces[k].Distance(p) < 1e-6)) continue;
                        Vec3 along = b.Pieces.Warps[k].Along;
                        List<Vec3> pt = [.. pts];
                        List<double> p = [.. pt.Select(q => Vec3.Dot(q, along))];
                        // The points are ordered along the leg, and a non-increasing parameter
                        // rejects the edge.
                        if (p[^1] < p[0]) { pt.Reverse(); p.Reverse(); }
                        for (int i = 1; i < p.Count; i++) if (p[i] <= p[i - 1] + 1e-12) return null;
                        return new SplineCurve(BSplineCurve.Interpolate(pt, 2, p));
                    }
                    return null;
                });
        return o is null ? null : ExactCheck.Fit(o, body, tolerance).Item1;
    }
}
