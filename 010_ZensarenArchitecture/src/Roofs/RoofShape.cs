using Zensaren.Geometry;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// The roof of one building: the planes the ridge solver built plus lines printed over the drawing (ridges, valleys, eaves).
/// <paramref name="Outline"/> is the roof footprint.
/// </summary>
public sealed record RoofShape(IReadOnlyList<RoofPlane> Planes,
                               IReadOnlyList<(int Edge, Vec3[] Points)> Gables,
                               IReadOnlyList<RoofLine> Lines,
                               IReadOnlyList<Vec2> Outline,
                               IReadOnlyList<EdgeRule> Rules,
                               BarrelArc Arc = null)
{
    /// <summary>The height of the topmost point of the roof.</summary>
    public double Height => Planes.Count == 0 ? 0 : Planes.Max(p => p.Points.Max(q => q.Z));

    /// <summary>
    /// The height of the roof above the point p (model plan, up), or null where nothing covers it. A plane is only asked about
    /// inside (or on the edge of) its own outline, then through <see cref="RoofSolver.PlaneZ"/>; where several planes cover the
    /// point, the lowest one counts.
    /// </summary>
    public double? HeightAt(Vec2 p)
    {
        double? height = null;
        foreach (var plane in Planes)
        {
            var outline = plane.Points.Select(q => q.Xy).ToList();
            // Polygon2.Contains alone can miss points on an edge, so OnBoundary also admits points
            // within 1e-6 of one; a point on a shared ridge or valley then finds both planes.
            if (!Polygon2.Contains(outline, p) && !OnBoundary(outline, p)) continue;

            double z = RoofSolver.PlaneZ(plane.Points)(p);
            // Ties or overlaps keep the smaller z, so the lowest covering plane wins.
            if (height == null || z < height) height = z;
        }
        return height;
    }

    private static bool OnBoundary(IReadOnlyList<Vec2> poly, Vec2 p)
    {
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
            var d = b - a;
            double len = d.Length;
            // Skips zero-length edges from repeated corners, which would divide by zero below.
            if (len < 1e-12) continue;

            // t is p's position projected along a→b, 0 at a and 1 at b; e.g. a=(0,0), b=(4,0),
            // p=(1,0.5) gives t=0.25.
            double t = Vec2.Dot(p - a, d) / (len * len);
            if (t < -1e-9 || t > 1 + 1e-9) continue;

            // Cross product over length is the perpendicular distance from p to the edge line.
            if (Math.Abs(Vec2.Cross(d, p - a)) / len < 1e-6) return true;
        }
        return false;
    }
}
