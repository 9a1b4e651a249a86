using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.PointClouds;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// Builds a TIN surface from a stored point cloud in one streaming pass over its nodes. Each XY cell
/// keeps at most 32 Z candidates as they stream in, and the finished cell's 25th-percentile Z anchors
/// the surface to the lower ground hull. The cell count is bounded to ~1024 per axis; the finished
/// cells then feed ElevationGrid.Simplify, which yields the terrain points.
/// </summary>
public static class PointCloudTerrain
{
    public static JsonObject Info(IModelView m, Entity link) => Impl.Info(m, link);

    public static Result Build(IModelView m, Entity link, bool groundOnly, HashSet<byte>? classes,
                               double gridStep, double maxError, int maxPoints)
        => Impl.Build(m, link, groundOnly, classes, gridStep, maxError, maxPoints);

    /// <summary>A finished terrain sample set plus the grid it came from.</summary>
    public sealed record Result(List<Vec3> Points, long SourcePoints, bool UsedGroundClass,
                                double GridStep, int GridWidth, int GridHeight);

    private static class Impl
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static JsonObject Info(IModelView m, Entity link)
        {
            var s = PointCloudLinks.StoreOf(link)
                    ?? throw new CommandException("The point cloud is still indexing or missing; wait until it finishes loading.");
            // Classes is read only when the cloud has classification; index 2 is ground and index
            // 6 is building.
            long ground = s.HasClassification ? s.Classes[2] : 0, building = s.HasClassification ? s.Classes[6] : 0;

            return new JsonObject
            {
                ["name"] = link.Name, ["points"] = s.Points, ["groundPoints"] = ground,
                ["buildingPoints"] = building, ["hasClassification"] = s.HasClassification, ["crs"] = s.Crs,
            };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Result Build(IModelView m, Entity link, bool groundOnly, HashSet<byte>? classes,
                                   double gridStep, double maxError, int maxPoints)
        {
            var s = PointCloudLinks.StoreOf(link)
                    ?? throw new CommandException("The point cloud is still indexing or missing; wait until it finishes loading.");
            var xf = PointCloudLinks.TransformOf(m, link);
            // Automatic ground filtering is used only when at least 3 points are class 2;
            // otherwise every point is used, so Build can still meet its 3-point minimum.
            bool hasCls = s.HasClassification && s.Classes[2] >= 3;
            bool groundAuto = classes == null && groundOnly && hasCls; // explicit classes beat the default switch

            // Transformed-box footprint on XY is the grid extent.
            var box = PointCloudLinks.BoxOf(xf, s.Bounds[0], s.Bounds[1], s.Bounds[2],
                                            s.Bounds[3], s.Bounds[4], s.Bounds[5]);
            double minX = box[0], minY = box[1], maxX = box[3], maxY = box[4];
            double w = maxX - minX, h = maxY - minY;
            // A degenerate XY footprint would give a zero or near-zero step, so it is rejected
            // before the step is derived from the extent.
            if (w < 0.001 || h < 0.001)
                throw new CommandException("The point cloud has no horizontal extent to build a terrain from.");

            double stp = Math.Clamp(gridStep, 0.1, 100);
            // For example, a 5000 m wide extent forces the step to be at least about 4.88 m, even
            // when a 1 m step is requested.
            double minStep = Math.Max(w, h) / 1024;
            if (stp < minStep) stp = minStep;  // ≤~1024 cells per axis keeps the grid small and the RAM bounded

            // Adding one to the ceiling covers a point lying exactly on the max edge. The minimum
            // of 2 keeps at least a 2x2 grid for Simplify.
            int nx = Math.Max(2, (int)Math.Ceiling(w / stp) + 1);
            int ny = Math.Max(2, (int)Math.Ceiling(h / stp) + 1);

            // Ground-reference terrain: each cell retains up to 32 Z candidates and later keeps the
            // 25th percentile of them. With ground filtering only class 2 points pass (`!= 2`).
            var cellVals = new List<double>[nx * ny];
            long src = 0;
            foreach (var node in s.Nodes)
            {
                var np = s.Read(node.Name);
                for (int i = 0; i < np.Count; i++)
                {
                    if (classes != null) { if (!classes.Contains(np.Class(i))) continue; }
                    else if (groundAuto && np.Class(i) != 2) continue;

                    var (wx, wy, wz) = PointCloudLinks.Apply(xf, np.PositionX(i), np.PositionY(i), np.PositionZ(i));
                    if (!double.IsFinite(wx) || !double.IsFinite(wy) || !double.IsFinite(wz)) continue;

                    // Points beyond the grid are clamped into the edge cells rather than dropped.
                    int cx = (int)Math.Floor((wx - minX) / stp);
                    // Y is measured down from maxY, so row 0 is the northern edge; this matches
                    // the negative Y pixel size in the geo transform built after the scan.
                    int cy = (int)Math.Floor((maxY - wy) / stp);
                    int cell = Math.Clamp(cy, 0, ny - 1) * nx + Math.Clamp(cx, 0, nx - 1);
                    var list = cellVals[cell]; if (list == null) cellVals[cell] = list = new List<double>(4);
                    // Only the first 32 arrivals are kept, in node stream order, so a dense cell's
                    // percentile comes from that early subset rather than from all its points.
                    if (list.Count < 32) list.Add(wz);
                    // This counts every point that passed the filters, including those dropped by
                    // the 32 cap, so SourcePoints can exceed the number of stored samples.
                    src++;
                }
            }
            if (src < 3)
                throw new CommandException(groundAuto
                    ? "The point cloud has fewer than 3 ground-classified points."
                    : "The point cloud has fewer than 3 valid points.");

            var vals = new double[nx * ny];
            for (int i = 0; i < vals.Length; i++)
            {
                var list = cellVals[i];
                // A cell with no points becomes NaN, which marks it as having no data for the
                // grid.
                if (list == null || list.Count == 0) { vals[i] = double.NaN; continue; }
                list.Sort();
                // For 4 or more values this takes the sorted element at Count/4; for example, 32
                // values give index 8. For 1 to 3 values it takes Count/2, so 1 value gives index
                // 0 and 3 values give index 1.
                int k = list.Count >= 4 ? list.Count / 4 : list.Count / 2; // 25th percentile; the middle for short lists
                vals[i] = list[k];
            }

            // The origin is the centre of the top-left cell, half a step in from minX and maxY,
            // with a step of stp in X and -stp in Y.
            var geo = new[] { stp, 0, 0, -stp, minX + 0.5 * stp, maxY - 0.5 * stp };
            var grid = new ElevationGrid(nx, ny, vals, geo, null);
            var samples = grid.Simplify((u, v) => new Vec2(u, v), maxError, maxPoints);
            if (samples.Count < 3)
                throw new CommandException("Could not extract a terrain surface from the point cloud.");

            return new Result(samples, src, groundAuto, stp, nx, ny);
        }
    }
}
