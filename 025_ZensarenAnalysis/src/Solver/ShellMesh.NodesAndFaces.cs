namespace Zensaren.Analysis.Solver;

using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

/// <summary>
/// A mixed tri/quad surface mesh over a solid model's boundary.
/// </summary>
public sealed class ShellMesh
{
    /// <summary>Global vertex pool.</summary>
    public required List<Vec3> Nodes { get; init; }

    /// <summary>The boundary's faces.</summary>
    public required List<MeshFace> Faces { get; init; }

    /// <summary>The count of contour vertices.</summary>
    public int Given { get; init; }

    /// <summary>Edge adjacency, keyed by an undirected node-index pair.</summary>
    internal Dictionary<(int A, int B), int[]> Edges { get; init; } = [];

    /// <summary>The quad count (a Faces element with four nodes).</summary>
    public int Quads => Faces.Count(f => f.Nodes.Length == 4);

    /// <summary>The triangle count (a Faces element with three nodes).</summary>
    public int Triangles => Faces.Count(f => f.Nodes.Length == 3);

    // A spatial hash grid over the node pool, built lazily on the first query,
    // so each lookup visits only the cells around the segment.
    private Dictionary<(long, long, long), List<int>>? _grid;
    private double _cell;

    /// <summary>The nodes lying on segment ab, endpoints included, ordered by
    /// distance from a.</summary>
    public List<int> NodesAlong(int a, int b, double tolerance = 1e-6)
    {
        var pa = Nodes[a];
        var ab = Nodes[b] - pa;
        var len = ab.Length;
        var onLine = new List<(double T, int Node)> { (0, a), (len, b) };
        // Coincident endpoints collapse to the single start node.
        if (len < tolerance) return [a];
        var dir = ab * (1 / len);
        // The set keeps a node that appears in several visited cells from being added twice.
        var done = new HashSet<int> { a, b };
        foreach (var n in Near(pa, Nodes[b], tolerance))
        {
            if (done.Contains(n)) continue;
            var along = Vec3.Dot(Nodes[n] - pa, dir);
            // Nodes within tolerance of either end are treated as the endpoints themselves and
            // skipped.
            if (along <= tolerance || along >= len - tolerance) continue;
            // Perpendicular distance from the line, so only nodes lying on the segment pass.
            if ((Nodes[n] - pa - dir * along).Length > tolerance) continue;
            done.Add(n);
            onLine.Add((along, n));
        }
        return [.. onLine.OrderBy(x => x.T).Select(x => x.Node)];
    }

    /// <summary>Nodes within tolerance of the segment from pa to pb, walked
    /// through the lazily-built 3D spatial hash grid rather than a linear
    /// scan of the whole pool.</summary>
    private IEnumerable<int> Near(Vec3 pa, Vec3 pb, double tolerance)
    {
        // Nodes added to the pool after the first query are not in the grid.
        if (_grid == null)
        {
            // Built over the indices the edge map references, not raw Nodes.
            var referenced = Edges.SelectMany(x => x.Value.Append(x.Key.A).Append(x.Key.B)).Distinct().ToList();
            // The largest absolute coordinate sets the cell size; with no referenced nodes it
            // falls back to 1.
            double maxCoord = referenced.Count == 0 ? 1
                : Math.Max(0.001, referenced.Max(n => Math.Max(Math.Abs(Nodes[n].X), Math.Max(Math.Abs(Nodes[n].Y), Math.Abs(Nodes[n].Z)))));
            // Cells are at least 0.25 wide; for a model reaching 1000 units the cell is 0.5.
            _cell = Math.Max(0.25, maxCoord / 2000.0);
            _grid = [];
            foreach (var i in referenced)
            {
                var key = Cell(Nodes[i]);
                if (!_grid.TryGetValue(key, out var bucket)) _grid[key] = bucket = [];
                bucket.Add(i);
            }
        }
        // Samples the segment every half cell so no cell it passes through is skipped; a
        // zero-length segment still gets one sample at each end.
        int steps = (int)Math.Ceiling((pb - pa).Length / (_cell / 2)) + 1;
        var cells = new HashSet<(long, long, long)>();
        var pad = new Vec3(tolerance, tolerance, tolerance);
        for (int s = 0; s <= steps; s++)
        {
            var p = pa + (pb - pa) * (s / (double)steps);
            var lo = Cell(p - pad); var hi = Cell(p + pad);
            // Widening by one cell on each side catches nodes that sit within tolerance of the
            // segment but just across a cell boundary from the sample point.
            for (long x = lo.Item1 - 1; x <= hi.Item1 + 1; x++)
                for (long y = lo.Item2 - 1; y <= hi.Item2 + 1; y++)
                    for (long z = lo.Item3 - 1; z <= hi.Item3 + 1; z++)
                        cells.Add((x, y, z));
        }
        foreach (var key in cells)
            if (_grid.TryGetValue(key, out var bucket))
                foreach (var i in bucket)
                    yield return i;
    }

    private (long, long, long) Cell(Vec3 p) => ((long)Math.Floor(p.X / _cell), (long)Math.Floor(p.Y / _cell), (long)Math.Floor(p.Z / _cell));
}
