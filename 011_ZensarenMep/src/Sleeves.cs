using Zensaren.Geometry;
using Zensaren.Architecture;
using Zensaren.Platform;
using Zensaren.Model;

namespace Zensaren.Mep;

/// <summary>Every sleeve a routing needs in the walls it runs through.</summary>
public static class Sleeves
{
    /// <summary>The sleeve's projection past each face.</summary>
    public const double Proud = 0.010;

    /// <summary>The sleeve's clearance round the run.</summary>
    public const double Gap = 0.010;

    /// <summary>A sleeve where a run crosses a wall.</summary>
    public sealed record Sleeve(string WallId, Vec3 A, Vec3 B, double Diameter)
    {
        /// <summary>
        /// Straight-line distance between the two ends, which is the sleeve's length along the run.
        /// </summary>
        public double Length => (B - A).Length;
    }

    /// <summary>The sleeves a fuel run needs where it crosses walls; empty for any other run or a run with fewer than two points.</summary>
    public static List<Sleeve> Of(IModelView m, Entity run, Runs.Setting s, IReadOnlyList<Vec3> line)
    {
        var result = new List<Sleeve>();
        // Only gas and fuel oil get sleeves. A run with fewer than two points has no segment to
        // cross anything.
        if (!Services.IsFuel(s.Service) || line.Count < 2) return result;

        // The sleeve is wider than the run by a fixed 20 mm. For example, a 22 mm gas run takes a
        // 42 mm sleeve.
        double diameter = s.Size + 0.020;
        foreach (var wall in m.OfClass("IfcWall"))
        {
            // Curved walls are skipped. The crossing test treats the wall as a straight line from
            // Start to End.
            if (PathCurve.Of(wall).IsArc) continue;
            var frame = Architecture.Walls.Frame(wall, m);
            if (frame is null) continue;

            var along = frame.End - frame.Start;
            double l = along.Length;
            // A wall with no length has no direction to measure along.
            if (l < 1e-6) continue;
            var u = along * (1d / l);
            // v is u turned a quarter turn, the wall's normal in plan. Distances along v measure
            // across the wall's thickness.
            var v = new Vec2(-u.Y, u.X);

            double bottom = Platform.Spatial.Base(m, wall);
            double top = bottom + Architecture.Walls.HeightOf(m, wall);

            for (int i = 1; i < line.Count; i++)
            {
                var p0 = line[i - 1].Xy;
                var dir0 = line[i].Xy - p0;
                double l0 = dir0.Length;
                // Consecutive points at the same plan position give no horizontal segment to cross
                // with.
                if (l0 < 1e-6) continue;
                var dir = dir0 * (1d / l0);

                double m0 = Vec2.Dot(dir, v);
                // m0 is the sine of the angle between run and wall. Below 0.05, about three
                // degrees, the segment runs nearly parallel and the crossing point is ill-defined.
                if (Math.Abs(m0) < 0.05) continue;                       // the run runs with the wall

                // Where the segment meets the wall's line, as a fraction of the segment.
                double cutOffset = Vec2.Dot(frame.Start - p0, v) / Vec2.Dot(dir0, v);
                // The crossing must lie within this segment. Crossings before its start or past
                // its end belong to neighbouring segments.
                if (cutOffset is < 0d or > 1d) continue;

                var hit = p0 + dir0 * cutOffset;
                double meaning = Vec2.Dot(hit - frame.Start, u);
                // The crossing must fall between the wall's two ends, with a tolerance of one
                // micrometre.
                if (meaning < -1e-6 || meaning > l + 1e-6) continue;

                // The height at the crossing is interpolated at the same fraction as the plan
                // point.
                double z = line[i - 1].Z + (line[i].Z - line[i - 1].Z) * cutOffset;
                // A run passing above or below the wall's height range does not go through it.
                if (z < bottom || z > top) continue;

                // The sleeve spans the wall's thickness, proud of each face.
                double tA = (frame.YMin - Proud) / m0;
                // Thickness offsets across the wall are divided by m0 to become distances along
                // the run, since an oblique run crosses a longer path. Proud is added beyond each
                // face before dividing, so it always lies outside the faces.
                double tB = (frame.YMax + Proud) / m0;
                // A negative m0 reverses the order of the two ends.
                if (tA > tB) (tA, tB) = (tB, tA);

                // The height gained per unit of plan distance, so the sleeve's ends follow the
                // run's slope.
                double dz = (line[i].Z - line[i - 1].Z) / dir0.Length;
                result.Add(new(wall.Id, P(tA), P(tB), diameter));

                Vec3 P(double s)
                    => new(hit.X + dir.X * s, hit.Y + dir.Y * s, z + dz * s);
            }
        }

        return result;
    }
}
