/*
 * Turns the building and ground points of a classified point cloud into extruded building volumes.
 * Each point is mapped into world space and binned on a regular XY grid. The grid keeps the
 * highest building Z and the lowest ground Z of each cell. Cells with no building point but
 * building points on all four sides are filled in. Each 4-connected group of building cells is
 * then traced to an outline, simplified, and checked for area and height. The labels written by
 * the flood fill are what the boundary trace reads, so the fill must run first.
 */
using System.Runtime.CompilerServices;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.PointClouds;
using Zensaren.Platform;

namespace Zensaren.Civil;

// Point-cloud → building volumes. The cloud must already carry ASPRS classification (run Classify
// cloud first). Things the machine can actually look at: class 6 = Building, class 2 = Ground.
public static class PointCloudBuildings
{
    /// <summary>
    /// Passes through to Impl with the defaults applied: a 1-unit grid, at least 12 square units of
    /// footprint, and at least 2 units of height above the base.
    /// </summary>
    public static Result Extract(IModelView m, Entity link, double gridStep = 1.0, double minArea = 12.0, double minHeight = 2.0) => Impl.Extract(m, link, gridStep, minArea, minHeight);

    /// <summary>
    /// Footprint is a simplified outline in world XY that does not repeat its first vertex. BaseZ
    /// and TopZ bound the volume. Area is the absolute area of the simplified outline, not the
    /// count of grid cells.
    /// </summary>
    public sealed record Building(string Name, List<Vec2> Footprint, double BaseZ, double TopZ, double Area);

    /// <summary>
    /// SourcePoints counts only the class-6 points that were binned. GridStep is the step actually
    /// used after clamping and after the 1024-cell limit.
    /// </summary>
    public sealed record Result(List<Building> Buildings, long SourcePoints, double GridStep);

    static class Impl
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Result Extract(IModelView m, Entity link, double gridStep, double minArea, double minHeight)
        {
            var store = PointCloudLinks.StoreOf(link) ?? throw new CommandException("The point cloud is still indexing or missing; wait until it finishes loading.");
            // Checked before any nodes are read, so a cloud with almost no class-6 points fails
            // without a full scan.
            if (!store.HasClassification || store.Classes[6] < 3)
                throw new CommandException("The point cloud has no building-classified points (ASPRS class 6).");
            var wt = PointCloudLinks.TransformOf(m, link);
            // The box is built from the stored bounds passed through the link transform. Only its
            // XY components are used below.
            var w = PointCloudLinks.BoxOf(wt, store.Bounds[0], store.Bounds[1], store.Bounds[2], store.Bounds[3], store.Bounds[4], store.Bounds[5]);
            double minX = w[0], minY = w[1], maxX = w[3], maxY = w[4];
            double spanX = maxX - minX, spanY = maxY - minY;
            if (spanX < 1 || spanY < 1) throw new CommandException("The point cloud has no horizontal extent.");
            // A request for 0.1 becomes 0.25. If the wider span is 2048, the limit below then
            // raises the step to 2.
            double step = Math.Clamp(gridStep, 0.25, 10.0);
            // Bound the raster: don't exceed ~1024 cells along the wider axis.
            double minStep = Math.Max(spanX, spanY) / 1024.0;
            if (step < minStep) step = minStep;
            // The +1 leaves room for points that lie exactly on the max edge. For example, a span
            // of 100 at step 1 gives 101 columns, and a step of 2 over 2048 gives 1025.
            int cols = Math.Max(2, (int)Math.Ceiling(spanX / step) + 1), rows = Math.Max(2, (int)Math.Ceiling(spanY / step) + 1);
            var topZ = new double[cols * rows];
            var groundZ = new double[cols * rows];
            // NaN marks a cell with no sample. The min and max updates below test for it, so a
            // cell's first point is always taken.
            Array.Fill(topZ, double.NaN);
            Array.Fill(groundZ, double.NaN);
            long buildingCount = 0;
            double minGroundZ = double.PositiveInfinity;

            // Rasterise classes 6 (building → roof top) and 2 (ground → terrain level under footprints).
            foreach (var node in store.Nodes)
            {
                var pts = store.Read(node.Name);
                for (int i = 0; i < pts.Count; i++)
                {
                    byte c = pts.Class(i);
                    if (c != 6 && c != 2) continue;
                    var (x, y, z) = PointCloudLinks.Apply(wt, pts.PositionX(i), pts.PositionY(i), pts.PositionZ(i));
                    if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)) continue;
                    // Clamping keeps rounding at the box edges inside the grid.
                    int c0 = Math.Clamp((int)Math.Floor((x - minX) / step), 0, cols - 1), r0 = Math.Clamp((int)Math.Floor((y - minY) / step), 0, rows - 1);
                    int idx = r0 * cols + c0;
                    // Building cells keep the highest Z, so the roof wins over walls. Ground cells
                    // keep the lowest Z, and minGroundZ tracks the lowest ground point of the
                    // whole cloud.
                    if (c == 6) { buildingCount++; if (double.IsNaN(topZ[idx]) || z > topZ[idx]) topZ[idx] = z; }
                    else { if (z < minGroundZ) minGroundZ = z; if (double.IsNaN(groundZ[idx]) || z < groundZ[idx]) groundZ[idx] = z; }
                }
            }
            if (buildingCount < 3) throw new CommandException("The point cloud has fewer than 3 building-classified points.");

            // Building mask + one-cell dilation closes the tiny holes that point==max-Z sampling
            // leaves on sloped roofs (gable ridges, walls with a missing tile) — without it the
            // boundary trace picks a wall sliver instead of the full footprint.
            var mask = new bool[cols * rows];
            for (int i = 0; i < mask.Length; i++) mask[i] = double.IsFinite(topZ[i]);
            var filled = (bool[])mask.Clone();
            for (int r = 1; r < rows - 1; r++)
            for (int c = 1; c < cols - 1; c++)
            {
                int i = r * cols + c;
                // Only interior cells are tested, so edge cells are never filled. A cell is filled
                // only when all four neighbours had points in the original mask. Reading mask
                // rather than filled means one fill cannot trigger another.
                if (!mask[i] && mask[i - 1] && mask[i + 1] && mask[i - cols] && mask[i + cols])
                {
                    filled[i] = true;
                    // The filled cell takes the mean roof height of its four neighbours, so
                    // percentile heights later see a plausible value.
                    topZ[i] = (topZ[i - 1] + topZ[i + 1] + topZ[i - cols] + topZ[i + cols]) * 0.25;
                }
            }

            // Ground lookup for the base elevation: every terrain whose walk-surface footprint hits
            // the cell. Under-roof ground from the point cloud plays second fiddle — overhangs and
            // breaklines underneath let building points set the cell's Z.
            var terrains = ContextBuildings.AllTerrains(m);

            // ---- Connected components (4-neighbour), trace outer boundary of each ----
            var label = new int[cols * rows];
            var queue = new Queue<(int c, int r)>();
            var buildings = new List<Building>();
            double cellArea = step * step;
            int nextLabel = 0;

            // Labels a cell when it is enqueued, not when it is dequeued, so no cell enters the
            // queue twice. Inside the seed loop, nextLabel equals the current id.
            void TryPush(int c, int r)
            {
                if (c < 0 || c >= cols || r < 0 || r >= rows) return;
                int i = r * cols + c;
                if (!filled[i] || label[i] != 0) return;
                label[i] = nextLabel;
                queue.Enqueue((c, r));
            }

            for (int r0 = 0; r0 < rows; r0++)
            for (int c0 = 0; c0 < cols; c0++)
            {
                int seed = r0 * cols + c0;
                // Each unlabelled filled cell starts a new component, so every cell belongs to
                // exactly one component.
                if (!filled[seed] || label[seed] != 0) continue;
                int id = ++nextLabel;
                var cells = new List<(int c, int r)>();
                var heights = new List<double>();
                label[seed] = id;
                queue.Enqueue((c0, r0));
                while (queue.Count > 0)
                {
                    var (c, r) = queue.Dequeue();
                    cells.Add((c, r));
                    double z = topZ[r * cols + c];
                    if (double.IsFinite(z)) heights.Add(z);
                    TryPush(c + 1, r); TryPush(c - 1, r); TryPush(c, r + 1); TryPush(c, r - 1);
                }
                // This is a cheap pre-check on cell area before tracing. The simplified polygon's
                // area is checked again further down.
                if (cells.Count * cellArea < minArea || heights.Count == 0) continue;

                var boundary = TraceOuterBoundary(cells, label, cols, rows, id, minX, minY, step);
                if (boundary.Count < 3) continue;
                // The tolerance is 0.85 of a cell. Staircase steps one cell high are at most one
                // step off a diagonal chord, so many of them are removed.
                boundary = SimplifyClosed(boundary, step * 0.85);
                if (boundary.Count < 3) continue;
                double area = Math.Abs(Polygon2.SignedArea(boundary));
                if (area < minArea) continue;

                heights.Sort();
                // The roof top is the 85th percentile of cell heights, so a few high cells such as
                // chimneys do not set it. With 21 heights, the index is floor(20 × 0.85) = 17.
                double top = heights[(int)Math.Floor((heights.Count - 1) * 0.85)];
                double xec = ContextBuildings.GroundUnder(terrains, boundary, double.NaN);
                // The base comes first from registered terrain, then from nearby ground cells. If
                // the cloud has no ground at all, it is set 6 units below the top, which passes
                // the default 2-unit height check.
                if (!double.IsFinite(xec)) xec = NearbyGround(cells, groundZ, cols, rows, double.IsFinite(minGroundZ) ? minGroundZ : top - 6.0);
                // Components too low to stand are dropped without using a name, so the names stay
                // numbered without gaps.
                if (top - xec < minHeight) continue;
                buildings.Add(new Building($"Building {buildings.Count + 1}", boundary, xec, top, area));
            }

            // This also covers the case where every component failed the height test, not only the
            // area test.
            if (buildings.Count == 0) throw new CommandException("No building volumes larger than the minimum area were found in class 6.");
            return new Result(buildings, buildingCount, step);
        }

        // Ground sample when no terrain is registered: average the ASPRS-2 cells within two cells
        // of the footprint's cells.
        static double NearbyGround(List<(int c, int r)> cells, double[] groundZ, int cols, int rows, double fallback)
        {
            // The window is 5×5 cells around each footprint cell. A ground cell near several
            // footprint cells is added once for each, so ground close to the building weighs more.
            double sum = 0; int n = 0;
            foreach (var (c, r) in cells)
                for (int dr = -2; dr <= 2; dr++)
                    for (int dc = -2; dc <= 2; dc++)
                    {
                        int cc = c + dc, rr = r + dr;
                        if (cc < 0 || cc >= cols || rr < 0 || rr >= rows) continue;
                        double z = groundZ[rr * cols + cc];
                        if (!double.IsFinite(z)) continue;
                        sum += z;
                        n++;
                    }
            return n > 0 ? sum / n : fallback;
        }

        // Trace the outer contour of a cell set walking the cells' boundary edges (each kept with
        // the filled cell on its left → counterclockwise in world space), then take the largest cycle.
        static List<Vec2> TraceOuterBoundary(List<(int c, int r)> cells, int[] label, int cols, int rows, int id, double minX, double minY, double step)
        {
            // Tests the component label instead of the filled mask, so a different component next
            // to this one still counts as empty and gets a boundary edge.
            bool Filled(int c, int r) => c >= 0 && c < cols && r >= 0 && r < rows && label[r * cols + c] == id;
            var nextMap = new Dictionary<(int c, int r), List<(int c, int r)>>();
            void AddEdge((int c, int r) a, (int c, int r) b)
            {
                if (!nextMap.TryGetValue(a, out var list)) nextMap[a] = list = new();
                list.Add(b);
            }
            foreach (var (c, r) in cells)
            {
                // Each exposed side of a cell adds one unit edge between grid corners. The four
                // sides are added in the same rotation, so every cycle keeps the cell on its left.
                if (!Filled(c, r - 1)) AddEdge((c, r), (c + 1, r));
                if (!Filled(c + 1, r)) AddEdge((c + 1, r), (c + 1, r + 1));
                if (!Filled(c, r + 1)) AddEdge((c + 1, r + 1), (c, r + 1));
                if (!Filled(c - 1, r)) AddEdge((c, r + 1), (c, r));
            }

            // Each directed edge is walked at most once. At a corner with two outgoing edges, such
            // as cells touching only diagonally, the walk takes the first unused one.
            var used = new HashSet<((int, int) a, (int, int) b)>();
            List<Vec2>? best = null;
            double bestArea = 0;
            foreach (var kv in nextMap)
            {
                foreach (var n1 in kv.Value)
                {
                    if (!used.Add((kv.Key, n1))) continue;
                    var cyc = new List<(int c, int r)> { kv.Key };
                    var cur = n1;
                    // The guard caps the steps, so a walk that never returns to its start still
                    // ends. Such a walk then fails the closure check.
                    int guard = nextMap.Count * 4 + 16;
                    while (cur != kv.Key && guard-- > 0)
                    {
                        cyc.Add(cur);
                        if (!nextMap.TryGetValue(cur, out var outs)) break;
                        (int c, int r)? next = null;
                        foreach (var n in outs) { if (used.Add((cur, n))) { next = n; break; } }
                        if (next is null) break;
                        cur = next.Value;
                    }
                    // A closed unit-grid loop needs at least four corners. A single cell gives
                    // exactly four.
                    if (cur != kv.Key || cyc.Count < 4) continue;
                    var pts = cyc.Select(v => new Vec2(minX + v.c * step, minY + v.r * step)).ToList();
                    double a2 = Polygon2.SignedArea(pts);
                    // bestArea starts at zero, so only cycles with positive signed area can win,
                    // and the largest of them is returned.
                    if (a2 > bestArea) { bestArea = a2; best = pts; }
                }
            }
            return best ?? new List<Vec2>();
        }

        // Douglas–Peucker on a closed ring. Anchor at the point farthest from the vertex-0 so the
        // simple corners survive regardless of where the cycle starts.
        static List<Vec2> SimplifyClosed(List<Vec2> poly, double eps)
        {
            // Four or fewer vertices are returned as they are, so a rectangle is never reduced
            // below a polygon.
            if (poly.Count <= 4) return poly;
            // Anchor at the vertex farthest from vertex 0, split in two, simplify each half.
            int anchor = 1; double far = -1;
            // The point farthest from vertex 0 splits the ring into two open chains. Each chain
            // has fixed endpoints that Dp can reduce.
            for (int i = 1; i < poly.Count; i++) { double d = (poly[i] - poly[0]).Length; if (d > far) { far = d; anchor = i; } }
            var part1 = Dp(poly.GetRange(0, anchor + 1), eps);
            var rest = poly.GetRange(anchor, poly.Count - anchor); rest.Add(poly[0]);
            var part2 = Dp(rest, eps);
            var result = new List<Vec2>(part1.Count + part2.Count);
            result.AddRange(part1);
            // Skips part2's first point, the anchor already in part1, and its last point, vertex
            // 0, so the ring stays open with no duplicates.
            for (int i = 1; i < part2.Count - 1; i++) result.Add(part2[i]);
            return result;
        }

        static List<Vec2> Dp(List<Vec2> pts, double eps)
        {
            if (pts.Count <= 2) return pts;
            double best = -1; int at = 0;
            var a = pts[0]; var b = pts[^1];
            var ab = b - a; double len = ab.Length;
            for (int i = 1; i < pts.Count - 1; i++)
            {
                // The distance from the chord is the 2D cross product divided by the chord length.
                // If both chord ends coincide, the distance to the start point is used instead.
                double d = len > 1e-9 ? Math.Abs(ab.X * (pts[i].Y - a.Y) - ab.Y * (pts[i].X - a.X)) / len : (pts[i] - a).Length;
                if (d > best) { best = d; at = i; }
            }
            // Every interior point lies within eps of the chord, so only the endpoints are kept.
            if (best <= eps) return new List<Vec2> { a, b };
            var left = Dp(pts.GetRange(0, at + 1), eps); var right = Dp(pts.GetRange(at, pts.Count - at), eps);
            // The split point ends the left chain and starts the right one, so it is removed once
            // before joining.
            left.RemoveAt(left.Count - 1); left.AddRange(right);
            return left;
        }
    }
}
