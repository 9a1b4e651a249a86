using Zensaren.Geometry;

namespace Zensaren.Civil;
/// <summary>
/// A height grid: one number per cell, cells on a grid of known ground spacing.
///
/// This is the neutral shape a terrain source comes in, so that raster terrain is
/// representable whatever produced it. Simplifying it to a point set is pure geometry
/// and needs nothing more.
///
/// Missing cells (nodata, or simply outside a ragged surface) are NaN; the simplifier
/// neither measures error against them nor emits them.
/// </summary>
public sealed class ElevationGrid
{
    /// <summary>Up to this many valid cells, every one of them is returned as a point.</summary>
    private const int MaxDenseCells = 400;

    public int Width { get; }
    public int Height { get; }

    /// <summary>Row-major heights, <c>Width * Height</c> long. <see cref="double.NaN"/> marks a missing cell.</summary>
    public double[] Heights { get; }

    /// <summary>
    /// The six-term affine transform of a GeoTIFF / world file: a cell's map coordinate
    /// is <c>(t[0]·col + t[2]·row + t[4], t[1]·col + t[3]·row + t[5])</c>, at the cell's
    /// centre. Copied out, since the caller typically reuses its buffer.
    /// </summary>
    public double[] Transform { get; }

    /// <summary>The grid's CRS, if it had one.</summary>
    public string Crs { get; }

    public ElevationGrid(int width, int height, double[] heights, double[] transform, string crs = null)
    {
        if (width < 2 || height < 2) throw new ArgumentException("An elevation grid needs at least 2×2 cells.");
        // The product is taken in int, so very large grid sizes can overflow before the
        // comparison.
        if (heights.Length != width * height) throw new ArgumentException("Height array length must equal width × height.");
        if (transform.Length < 6) throw new ArgumentException("Transform needs six affine coefficients.");
        (Width, Height, Heights, Transform, Crs) = (width, height, heights, transform[..6], crs);
    }

    public double At(int col, int row) => Heights[row * Width + col];

    /// <summary>The map coordinate of a cell centre.</summary>
    public (double X, double Y) MapAt(double col, double row)
    {
        var t = Transform;
        return (t[0] * col + t[2] * row + t[4], t[1] * col + t[3] * row + t[5]);
    }

    /// <summary>
    /// Reconstruct a six-term affine transform in the same layout as <see cref="Transform"/>
    /// from the footprint corners of a raster (top-left, top-right, bottom-right, bottom-left)
    /// and its size <paramref name="w"/> × <paramref name="h"/> in cells.
    ///
    /// The corners are footprint edges, so the offset is moved half a cell in along both
    /// axes: <see cref="MapAt"/> at cell <c>(0, 0)</c> then yields that cell's centre.
    /// </summary>
    public static double[] TransformFromCorners((double X, double Y)[] corners, int w, int h)
    {
        var tl = corners[0];
        var tr = corners[1];
        var bl = corners[3];
        // Example: corners (0,0), (100,0), (100,-50), (0,-50) with w=10, h=5 give a=10, d=0, b=0,
        // e=-10, and the origin c=5, f=-5 is cell (0,0)'s centre.
        var a = (tr.X - tl.X) / w;
        var d = (tr.Y - tl.Y) / w;
        var b = (bl.X - tl.X) / h;
        var e = (bl.Y - tl.Y) / h;
        // The four corners are footprint edges — half a cell beyond the nearest corner-cell
        // centre — so we add half a cell in each axis to land the origin on cell (0,0)'s centre.
        var c = tl.X + 0.5 * a + 0.5 * b;
        var f = tl.Y + 0.5 * d + 0.5 * e;
        return [a, d, b, e, c, f];
    }

    /// <summary>
    /// Sample cell centres' map coordinates for an extent fit — a strided spread of
    /// valid cells across the raster's bounds.
    /// </summary>
    public List<(double X, double Y)> SampleMapCoords(int maxSamples = 256)
    {
        var coords = new List<(double X, double Y)>(Math.Min(maxSamples, Width * Height));
        // About sixteen columns and sixteen rows are visited, so a 1000×800 grid is sampled every
        // 62nd column and 50th row.
        var stride = Math.Max(1, Width / 16);
        var rowStride = Math.Max(1, Height / 16);
        for (var row = 0; row < Height && coords.Count < maxSamples; row += rowStride)
            for (var col = 0; col < Width && coords.Count < maxSamples; col += stride)
                if (double.IsFinite(At(col, row))) coords.Add(MapAt(col, row));
        // A raster that is mostly nodata (a small island of valid cells in a big void)
        // could still yield none of the strided cells above. A full scan is the honest
        // backstop, and only in this edge case.
        if (coords.Count == 0)
            for (var row = 0; row < Height && coords.Count < maxSamples; row++)
                for (var col = 0; col < Width && coords.Count < maxSamples; col++)
                    if (double.IsFinite(At(col, row))) coords.Add(MapAt(col, row));
        return coords;
    }

    /// <summary>
    /// Thin the grid to a set of points, each placed by <paramref name="place"/> from its
    /// map coordinate and carrying its height.
    ///
    /// Two regimes, picked on the number of valid cells: small grids return every valid
    /// cell, while big ones use <b>greedy vertex insertion</b> into a Delaunay
    /// triangulation: starting from the corners of the valid cells' bounding box, the
    /// worst cell of the worst triangle is inserted until no triangle strays by more than
    /// <paramref name="maxError"/> from the grid, or <paramref name="maxPoints"/> is spent.
    /// The error of a triangle is measured against every valid cell inside it; very large
    /// triangles are scanned every second or fourth cell.
    /// </summary>
    public List<Vec3> Simplify(Func<double, double, Vec2> place, double maxError = 0.25,
        int maxPoints = 3000)
    {
        // The floor keeps a zero or negative bound from forcing insertion until the budget runs
        // out.
        maxError = Math.Max(1e-4, maxError);
        // At least the four bounding corners are always placed, so the budget never falls below
        // four.
        maxPoints = Math.Clamp(maxPoints, 4, 25_000);

        // The bounding box of the cells that carry a height — voids everywhere past
        // it are nothing to mesh, so neither regime wastes a single query on them.
        int minC = Width, maxC = -1, minR = Height, maxR = -1;
        var validCount = 0;
        for (var row = 0; row < Height; row++)
        {
            var rowStart = row * Width;
            for (var col = 0; col < Width; col++)
            {
                if (!double.IsFinite(Heights[rowStart + col])) continue;
                validCount++;
                if (col < minC) minC = col;
                if (col > maxC) maxC = col;
                if (row < minR) minR = row;
                if (row > maxR) maxR = row;
            }
        }
        // Fewer than three valid cells, or valid cells confined to one row or one column, give no
        // triangle with area, so nothing is returned rather than a degenerate mesh.
        if (validCount < 3 || maxC <= minC || maxR <= minR) return [];

        if (validCount <= maxPoints && validCount <= MaxDenseCells)
        {
            var dense = new List<Vec3>(validCount);
            for (var row = minR; row <= maxR; row++)
                for (var col = minC; col <= maxC; col++)
                {
                    var h = At(col, row);
                    if (!double.IsFinite(h)) continue;
                    var (mx, my) = MapAt(col, row);
                    var p = place(mx, my);
                    dense.Add(new Vec3(p.X, p.Y, h));
                }
            return dense;
        }

        // ---- Greedy regime: start with the bounding rectangle's four corners and
        //      spend the budget where the surface actually needs points (worst
        //      cell first, so the first cuts remove the most error).
        var pts = new List<(int C, int R, double H)>(Math.Min(maxPoints, validCount))
        {
            (minC, minR, HeightOrNearest(minC, minR)),
            (maxC, minR, HeightOrNearest(maxC, minR)),
            (maxC, maxR, HeightOrNearest(maxC, maxR)),
            (minC, maxR, HeightOrNearest(minC, maxR)),
        };
        var used = new HashSet<long> { Key(minC, minR), Key(maxC, minR), Key(maxC, maxR), Key(minC, maxR) };
        var tris = new List<Tri>();
        var owner = new Dictionary<(int, int), int>();
        var queue = new PriorityQueue<(int Tri, int C, int R, double Err), double>();
        AddTri(0, 1, 2);
        AddTri(0, 2, 3);

        var cavity = new List<int>();
        var queued = new HashSet<int>();
        var stack = new Stack<int>();
        var edgeCount = new Dictionary<(int, int), int>();
        var directed = new List<(int, int)>();

        while (pts.Count < maxPoints && queue.TryDequeue(out var cand, out _))
        {
            // Entries are never removed when a triangle dies, so a dequeued candidate may belong
            // to a retired triangle and is skipped.
            if (!tris[cand.Tri].Alive) continue; // a stale entry — its triangle was replaced since
            // The queue is keyed on negative error, so the largest error comes out first; once the
            // worst remaining error is within the bound, every other one is too.
            if (cand.Err <= maxError) break;
            // A cell already inserted can still be queued by a triangle created before its
            // insertion; skipping it avoids a duplicate vertex.
            if (!used.Add(Key(cand.C, cand.R))) continue;
            var newPoint = pts.Count;
            pts.Add((cand.C, cand.R, At(cand.C, cand.R)));

            // Collect the cavity: the triangles whose circumcircle holds the new point,
            // grown outwards from the triangle the point was found in.
            cavity.Clear();
            queued.Clear();
            stack.Clear();
            stack.Push(cand.Tri);
            queued.Add(cand.Tri);
            while (stack.TryPop(out var ti))
            {
                var t = tris[ti];
                if (!t.Alive) continue;
                // The triangle the point was found in always joins the cavity without a circle
                // test, since the point lies inside it and so inside its circumcircle.
                if (ti != cand.Tri)
                {
                    double dx = cand.C - t.Ox;
                    double dy = cand.R - t.Oy;
                    // The tiny relative slack lets a point lying on a circumcircle, up to
                    // rounding, join the cavity, so cocircular grid points do not leave a sliver
                    // triangle behind.
                    if (dx * dx + dy * dy > t.R2 * 1.00000000001) continue;
                }
                cavity.Add(ti);
                PushNeighbour(t.B, t.A);
                PushNeighbour(t.C, t.B);
                PushNeighbour(t.A, t.C);
            }

            // Retire the cavity and fan its boundary edges to the new point.
            edgeCount.Clear();
            directed.Clear();
            foreach (var ci in cavity)
            {
                var t = tris[ci];
                tris[ci] = t with { Alive = false };
                Retire(t.A, t.B, ci);
                Retire(t.B, t.C, ci);
                Retire(t.C, t.A, ci);
            }
            // An edge counted once belongs to a single cavity triangle and is therefore on the
            // cavity boundary; edges counted twice are interior and vanish. Keeping the owner's
            // direction keeps the fan counter-clockwise.
            foreach (var (u, v) in directed)
                if (edgeCount[u < v ? (u, v) : (v, u)] == 1) AddTri(u, v, newPoint);
        }

        var result = new List<Vec3>(pts.Count);
        foreach (var (ptC, ptR, ptH) in pts)
        {
            // A corner filled by HeightOrNearest is always finite when valid cells exist; the
            // check still keeps any NaN height out of the output.
            if (!double.IsFinite(ptH)) continue;
            var (mx, my) = MapAt(ptC, ptR);
            var p = place(mx, my);
            result.Add(new Vec3(p.X, p.Y, ptH));
        }
        return result;

        // The height of a cell, or of the nearest valid cell when it is a void.
        double HeightOrNearest(int tc, int tr)
        {
            var own = At(tc, tr);
            if (double.IsFinite(own)) return own;
            var best = long.MaxValue;
            var nearest = 0.0;
            for (var row = minR; row <= maxR; row++)
            {
                var rowStart = row * Width;
                for (var col = minC; col <= maxC; col++)
                {
                    var h = Heights[rowStart + col];
                    if (!double.IsFinite(h)) continue;
                    // Squared distance in long avoids int overflow on large grids; the first cell
                    // at the smallest distance in row-major order wins ties.
                    var dist = (long)(col - tc) * (col - tc) + (long)(row - tr) * (row - tr);
                    if (dist < best)
                    {
                        best = dist;
                        nearest = h;
                    }
                }
            }
            return nearest;
        }

        // Packs row into the high 32 bits and column into the low 32, giving each cell a distinct
        // key for non-negative indices.
        static long Key(int c, int r) => (long)r << 32 | (uint)c;

        // Add a counter-clockwise triangle with its circumcircle, and queue its worst cell.
        void AddTri(int a, int b, int c)
        {
            var (x0, y0, _) = pts[a];
            var (x1, y1, _) = pts[b];
            var (x2, y2, _) = pts[c];
            // A negative cross product means clockwise order; swapping b and c makes every
            // triangle counter-clockwise, which the half-plane tests in WorstCell and the
            // directed-edge neighbour lookup rely on. The products are taken in long so large cell
            // offsets cannot overflow int.
            if ((long)(x1 - x0) * (y2 - y0) - (long)(y1 - y0) * (x2 - x0) < 0)
            {
                (b, c) = (c, b);
                (x1, y1, x2, y2) = (x2, y2, x1, y1);
            }
            var dd = 2.0 * (x0 * (y1 - y2) + x1 * (y2 - y0) + x2 * (y0 - y1));
            // Collinear points have no circumcircle; such a triangle is dropped and never enters
            // the mesh.
            if (Math.Abs(dd) < 1e-12) return;
            var s0 = (double)x0 * x0 + (double)y0 * y0;
            var s1 = (double)x1 * x1 + (double)y1 * y1;
            var s2 = (double)x2 * x2 + (double)y2 * y2;
            var ox = (s0 * (y1 - y2) + s1 * (y2 - y0) + s2 * (y0 - y1)) / dd;
            var oy = (s0 * (x2 - x1) + s1 * (x0 - x2) + s2 * (x1 - x0)) / dd;
            var r2 = (x0 - ox) * (x0 - ox) + (y0 - oy) * (y0 - oy);
            var index = tris.Count;
            tris.Add(new Tri(a, b, c, ox, oy, r2, true));
            owner[(a, b)] = index;
            owner[(b, c)] = index;
            owner[(c, a)] = index;
            var (wc, wr, err) = WorstCell(pts[a], pts[b], pts[c]);
            if (err > maxError && !used.Contains(Key(wc, wr)))
                queue.Enqueue((index, wc, wr, err), -err);
        }

        // The valid cell inside the triangle that lies farthest from its plane.
        (int C, int R, double Err) WorstCell((int C, int R, double H) pa, (int C, int R, double H) pb,
            (int C, int R, double H) pc)
        {
            var c0 = Math.Max(minC, Math.Min(pa.C, Math.Min(pb.C, pc.C)));
            var c1 = Math.Min(maxC, Math.Max(pa.C, Math.Max(pb.C, pc.C)));
            var r0 = Math.Max(minR, Math.Min(pa.R, Math.Min(pb.R, pc.R)));
            var r1 = Math.Min(maxR, Math.Max(pa.R, Math.Max(pb.R, pc.R)));
            // A triangle spanning at most one cell step in each axis has no interior cell that
            // could improve it, so it reports zero error.
            if (c1 - c0 <= 1 && r1 - r0 <= 1) return (c0, r0, 0.0);

            double abC = pb.C - pa.C, abR = pb.R - pa.R, abH = pb.H - pa.H;
            double acC = pc.C - pa.C, acR = pc.R - pa.R, acH = pc.H - pa.H;
            var det = abC * acR - abR * acC;
            // A degenerate triangle has no plane to measure against and is treated as error-free.
            if (Math.Abs(det) < 1e-12) return (c0, r0, 0.0);
            var inv = 1.0 / det;
            var dHdC = (abH * acR - acH * abR) * inv;
            var dHdR = (abC * acH - acC * abH) * inv;

            var area = (long)(c1 - c0 + 1) * (r1 - r0 + 1);
            // Large boxes are scanned on a coarser lattice to bound cost: above 120,000 cells only
            // every fourth cell per axis, so about one in sixteen, is checked, and above 30,000
            // every second.
            var step = area > 120_000 ? 4 : area > 30_000 ? 2 : 1;

            int worstC = c0, worstR = r0;
            var worst = 0.0;
            long e0c = pb.C - pa.C, e0r = pb.R - pa.R;
            long e1c = pc.C - pb.C, e1r = pc.R - pb.R;
            long e2c = pa.C - pc.C, e2r = pa.R - pc.R;
            for (var row = r0; row <= r1; row += step)
            {
                var rowStart = row * Width;
                var rowBase = pa.H + dHdR * (row - pa.R);
                for (var col = c0; col <= c1; col += step)
                {
                    // Each test keeps cells on the left of, or on, an edge of the
                    // counter-clockwise triangle; a cell failing any of the three lies outside it.
                    if (e0c * (row - pa.R) - e0r * (col - pa.C) < 0) continue;
                    if (e1c * (row - pb.R) - e1r * (col - pb.C) < 0) continue;
                    if (e2c * (row - pc.R) - e2r * (col - pc.C) < 0) continue;
                    var h = Heights[rowStart + col];
                    if (!double.IsFinite(h)) continue;
                    // The plane through the three vertices gives the predicted height; dHdC and
                    // dHdR are its slopes per column and per row.
                    var err = Math.Abs(h - (rowBase + dHdC * (col - pa.C)));
                    if (err > worst)
                    {
                        worst = err;
                        worstC = col;
                        worstR = row;
                    }
                }
            }
            return (worstC, worstR, worst);
        }

        // Queue the live triangle across an edge, given as its owner's directed edge.
        void PushNeighbour(int u, int v)
        {
            if (owner.TryGetValue((u, v), out var t) && tris[t].Alive && queued.Add(t))
                stack.Push(t);
        }

        // Drop a cavity triangle's edge and count it, so shared edges can be told from boundary ones.
        void Retire(int u, int v, int t)
        {
            // The owner entry is removed only if this triangle still holds it, because a newer
            // triangle may already own the same directed edge.
            if (owner.TryGetValue((u, v), out var o) && o == t) owner.Remove((u, v));
            var edge = u < v ? (u, v) : (v, u);
            edgeCount[edge] = edgeCount.GetValueOrDefault(edge) + 1;
            directed.Add((u, v));
        }
    }

    private readonly record struct Tri(int A, int B, int C, double Ox, double Oy, double R2, bool Alive);
}
