namespace Zensaren.PointClouds;

/// <summary>
/// The dense part of a scene, as a box. Two stages, each diagnosable on its own:
/// <see cref="DenseBox.Of(PointStore)"/> spreads the octree's counts over a fine grid,
/// <see cref="DenseBox.FromCells"/> takes that mass field and the scene's affine and returns the box.
///
/// 1. Smear. Each node's count is spread evenly over the finest grid cells it covers. Nothing
///    is allocated beyond the 2,097,152-float field.
/// 2. The floor is the median level of the populated cells, divided by <see cref="Thin"/>.
///    It is relative and follows the scene's own mass rather than a fixed constant.
///    Cells under the floor are dropped. Then <see cref="Trim"/> of the kept mass is cut
///    from each side of each axis. An edge that lands within <see cref="Snap"/> of the
///    scene's own edge takes the scene's edge.
/// </summary>
public static class DenseBox
{
    public const int Depth = 7, Grid = 128;       // 2^7 cells per axis.
    public const double Thin = 50;                // floor = median cell mass / this.
    public const double Trim = 0.001;             // 0.1% of the kept mass trimmed per side.
    public const double Snap = 0.05;              // within 5% of a scene edge -> take the edge.

    public static double[] Of(PointStore s) =>
        Of(s.Min, s.Size, s.Bounds, s.Nodes.Select(n => (n.Name, (long)n.Count)));

    public static double[] Of(double[] min, double size, double[] bounds, IEnumerable<(string Name, long Count)> nodes)
    {
        float[] cell = new float[Grid * Grid * Grid];
        foreach (var (name, count) in nodes)
        {
            if (count <= 0 || name.Length == 0) continue;
            // The first character names the root, so digits start at index 1. Nodes deeper than
            // Depth fold into their depth-7 ancestor cell.
            int x = 0, y = 0, z = 0, level = Math.Min(name.Length - 1, Depth);
            for (int l = 1; l <= level; l++)
            {
                // Each octant digit carries x in bit 2, y in bit 1 and z in bit 0, appended most
                // significant level first.
                int oct = name[l] - '0';
                x = (x << 1) | ((oct >> 2) & 1);
                y = (y << 1) | ((oct >> 1) & 1);
                z = (z << 1) | (oct & 1);
            }
            int span = 1 << (Depth - level);
            x *= span; y *= span; z *= span;
            // For example, a level-5 node has span 4, so it covers 64 cells; a count of 640 puts
            // 10 in each.
            float w = (float)(count / ((double)span * span * span));   // every voxel gets an equal share
            for (int i = 0; i < span; i++)
                for (int j = 0; j < span; j++)
                {
                    // The layout is x-major with z contiguous, the same order CellOf produces.
                    int row = ((x + i) * Grid + (y + j)) * Grid + z;
                    for (int k = 0; k < span; k++) cell[row + k] += w;
                }
        }
        return FromCells(cell, min, size, bounds);
    }

    /// <summary>
    /// Coordinates are scaled by steps per axis. The last cell is clamped, so x == steps[0] still
    /// lands inside the grid.
    /// </summary>
    public static int CellOf(long x, long y, long z, long[] steps) =>
        (int)Math.Min(Grid - 1, x * Grid / steps[0]) * Grid * Grid
      + (int)Math.Min(Grid - 1, y * Grid / steps[1]) * Grid
      + (int)Math.Min(Grid - 1, z * Grid / steps[2]);

    // ──── the contract ────
    // Takes the mass field and the scene's affine, returns the scene's box. Pure given those:
    // no PointStore, so a test can hand in a field it computed on paper and check the floor,
    // the trim, the edge tests and the affine.
    public static double[] FromCells(float[] cell, double[] min, double size, double[] bounds)
    {
        var box = (double[])bounds.Clone();
        if (!(size > 0) || bounds.Length != 6 || min.Length != 3 || cell.Length != Grid * Grid * Grid) return box;

        double total = 0;
        foreach (var c in cell) total += c;
        if (total < 100) return box;   // a handful of points is not a distribution

        // The floor: the median of the populated cells, by mass, divided by Thin.
        var positive = cell.Where(c => c > 0).ToArray();
        Array.Sort(positive);
        // Start at the largest cell in case float rounding keeps the running sum short of half the
        // total.
        double sum = 0, median = positive[^1];
        for (int s = 0; s < positive.Length; s++)
        {
            sum += positive[s];
            // This median is weighted by mass, not by cell count: it is the cell level at which
            // half the mass lies in cells no heavier.
            if (sum >= total / 2) { median = positive[s]; break; }
        }
        double f = median / Thin;

        double[] r = new double[Grid], e = new double[Grid], depth = new double[Grid];
        double kept = 0;
        for (int i = 0; i < Grid; i++)
        {
            int row = i * Grid * Grid;
            for (int j = 0; j < Grid; j++)
            {
                int at = row + j * Grid;
                for (int k = 0; k < Grid; k++)
                {
                    float c = cell[at + k];
                    // The c <= 0 test keeps empty cells out when the floor rounds to zero.
                    if (c < f || c <= 0) continue;
                    r[i] += c; e[j] += c; depth[k] += c; kept += c;
                }
            }
        }
        if (kept <= 0) return box;   // floor above everything: the caller keeps the scene's own box

        double step = size / Grid;

        double[][] levels = [r, e, depth];
        for (int ax = 0; ax < 3; ax++)
        {
            int i = 0, j = Grid - 1;
            // Each edge stops at the first slice where the cumulative mass exceeds Trim * kept,
            // and that slice is kept. With kept = 1e6, up to 1000 is cut per side.
            for (double run = 0; i < Grid - 1; i++) { run += levels[ax][i]; if (run > Trim * kept) break; }
            for (double run = 0; j > 0; j--) { run += levels[ax][j]; if (run > Trim * kept) break; }
            // On a thin axis the two scans can cross, so the swap keeps lo <= hi.
            if (j < i) (i, j) = (j, i);
            // The floor keeps a flat scene from needing an exact match to snap.
            double extent = Math.Max(box[ax + 3] - box[ax], 1e-12);
            var lo = Math.Clamp(min[ax] + i * step, box[ax], box[ax + 3]);
            var hi = Math.Clamp(min[ax] + (j + 1) * step, box[ax], box[ax + 3]);
            // For example, with an extent of 10 and Snap = 0.05, a lo that is 0.4 above the
            // scene's edge snaps back to it.
            box[ax] = lo - box[ax] <= Snap * extent ? box[ax] : lo;
            box[ax + 3] = box[ax + 3] - hi <= Snap * extent ? box[ax + 3] : hi;
        }
        return box;
    }
}
