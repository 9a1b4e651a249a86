/*
 * Reads every point from the reader to gather bounds, color and intensity ranges and class counts,
 * fits a cube over the bounds, and quantizes coordinates to integer steps. When every batch fits
 * under the in-memory limit, the held copies go straight through Builder.Top. Otherwise the reader
 * is read twice more: once to count points per cell of a 128-per-axis grid, and once to spill
 * points into per-chunk files from an octree split of that grid. Each chunk is then built
 * separately, and Builder.Sample fills the shared ancestors. Nodes are appended to points.bin,
 * metadata is written, and the store is reopened from disk, so the reader must yield the same
 * points on each Read call.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Zensaren.PointClouds;

/// <summary>
/// Builds a point store from a reader.
/// </summary>
public static class Indexer
{
    public delegate void Progress(string stage, double done);

    /// <summary>
    /// Its defaults match the constants below, so passing null or a default Limits gives the same
    /// thresholds.
    /// </summary>
    public sealed record Limits(int InMemory = 2000000, int ChunkMax = 2000000, int LeafMax = 30000);

    public const int InMemory = 2000000;
    public const int ChunkMax = 2000000;
    public const int LeafMax = 30000;
    /// <summary>
    /// Upper bound on how many points an interior node keeps for itself before the rest go to its
    /// children.
    /// </summary>
    public const int NodeCap = 90000;
    /// <summary>
    /// Node names are "r" plus one digit per level, so a name longer than this is a node at depth
    /// 18 or more, and it becomes a leaf whatever its count.
    /// </summary>
    public const int MaxDepth = 18;
    /// <summary>
    /// Cells per axis, used both for the density counts and inside Builder for one-point-per-cell
    /// sampling of each node's cube; 128³ is 2,097,152 cells.
    /// </summary>
    const int Grid = 128;

    public static PointStore Build(IPointReader reader, string dir, string sourceKey,
                                   long sourceLength, Progress? progress = null,
                                   CancellationToken cancel = default,
                                   Limits? limits = null)
    {
        var lim = limits ?? new Limits(InMemory, ChunkMax, LeafMax);
        Directory.CreateDirectory(dir);
        // Earlier outputs are removed first so a failed or smaller rebuild cannot leave stale
        // nodes next to new metadata.
        foreach (var n in new[] { "meta.json", "points.bin" })
        {
            var p = Path.Combine(dir, n);
            if (File.Exists(p)) File.Delete(p);
        }
        SplatStore.Delete(dir);

        var header = reader.Header;
        // Kept at least 1 because it only divides the progress fraction, and the header count may
        // be absent.
        long total = Math.Max(1, header.Count ?? 0);

        var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var max = new[] { double.MinValue, double.MinValue, double.MinValue };
        long tally = 0;
        ushort colorMax = 0, intensityMin = ushort.MaxValue, intensityMax = 0;
        var classes = new long[256];
        // Range slices of arrays are new arrays, so the held batches stay valid even if the reader
        // reuses its buffers.
        var heldIn = new List<(double[] x, double[] y, double[] z, ushort[] r, ushort[] g, ushort[] b, ushort[] i, byte[] c)>();
        long held = 0;
        bool keep = true;

        foreach (var batch in reader.Read(65536, cancel))
        {
            for (int k = 0; k < batch.Count; k++)
            {
                var x = batch.X[k]; var y = batch.Y[k]; var z = batch.Z[k];
                // Non-finite points are dropped here and by the same test on every later pass, so
                // tally, the grid counts and the stored points agree.
                if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)) continue;
                if (x < min[0]) min[0] = x; if (x > max[0]) max[0] = x;
                if (y < min[1]) min[1] = y; if (y > max[1]) max[1] = y;
                if (z < min[2]) min[2] = z; if (z > max[2]) max[2] = z;
                var c = Math.Max(batch.R[k], Math.Max(batch.G[k], batch.B[k]));
                if (c > colorMax) colorMax = c;
                if (batch.Intensity[k] < intensityMin) intensityMin = batch.Intensity[k];
                if (batch.Intensity[k] > intensityMax) intensityMax = batch.Intensity[k];
                classes[batch.Class[k]]++;
                tally++;
            }

            // Once one batch would pass the limit, keep stays false and the held copies are
            // dropped. For example, with 2,000,000 and 65,536-point batches, 30 batches hold
            // 1,966,080 and the 31st would reach 2,031,616, so streaming mode is used.
            if (keep && held + batch.Count <= lim.InMemory)
            {
                heldIn.Add((batch.X[..batch.Count], batch.Y[..batch.Count], batch.Z[..batch.Count],
                            batch.R[..batch.Count], batch.G[..batch.Count], batch.B[..batch.Count],
                            batch.Intensity[..batch.Count], batch.Class[..batch.Count]));
                held += batch.Count;
            }
            else { keep = false; heldIn.Clear(); }

            // Reading fills the first half of the progress bar in memory mode, but only the first
            // 0.3 when later passes follow.
            progress?.Invoke("Reading", Math.Min(1.0, (double)tally / total) * (keep ? .5 : .3));
        }
        if (tally == 0) throw new PointCloudException("The file holds no points.");
        if (intensityMin > intensityMax) intensityMin = intensityMax = 0;

        // A cube the bounds fit in.
        double edge = Math.Max(max[0] - min[0], Math.Max(max[1] - min[1], max[2] - min[2]));
        // The negated test also catches NaN, and a single point or identical points give a zero
        // edge, which becomes 1.
        if (!(edge > 0)) edge = 1;
        // The slight enlargement keeps the maximum points strictly inside the cube rather than on
        // its far faces.
        edge *= 1.0001;

        var mid = new[] { (min[0] + max[0]) / 2, (min[1] + max[1]) / 2, (min[2] + max[2]) / 2 };
        var bmin = new[] { mid[0] - edge / 2, mid[1] - edge / 2, mid[2] - edge / 2 };
        var step = new double[3];
        for (int i = 0; i < 3; i++)
            step[i] = Math.Max(edge / (1 << 30), header.Precision is { Length: 3 } p && p[i] > 0 ? p[i] : 0);
        // Snapping the origin to a multiple of the step keeps points already on the source
        // precision grid on whole steps after quantizing.
        if (header.Precision is { Length: 3 })
            for (int i = 0; i < 3; i++)
                bmin[i] = Math.Floor(bmin[i] / step[i]) * step[i];

        // Decided once from the brightest channel of all points, so 16-bit colors scale uniformly;
        // 65535 >> 8 gives 255.
        int shift = colorMax > 255 ? 8 : 0;

        var nodes = new List<PointStore.Node>();
        var pointsPath = Path.Combine(dir, "points.bin");
        using var data = new FileStream(pointsPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536);

        // Integer step count from the cube origin; values below the origin clamp to 0.
        int CellCoord(double v, int k) => (int)Math.Clamp(Math.Round((v - bmin[k]) / step[k]),
                                                          0, int.MaxValue);

        byte ScaleColor(ushort v) => (byte)(v >> shift);

        // Appends one node as columns, not rows: 12 bytes of x,y,z per point, then 3 color bytes,
        // 2 intensity bytes and 1 class byte per point. For 10 points, xyz fills 0–119, color
        // 120–149, intensity 150–169 and class 170–179.
        void WriteNode(string name, Set s)
        {
            // Offset and count are recorded before the write, while the position still marks where
            // this node starts.
            nodes.Add(new PointStore.Node(name, data.Position, s.Count));
            var payload = new byte[s.Count * 18L];
            for (int i = 0; i < s.Count; i++)
            {
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(12 * i), s.X[i]);
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(12 * i + 4), s.Y[i]);
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(12 * i + 8), s.Z[i]);
                payload[12 * s.Count + 3 * i] = s.R[i];
                payload[12 * s.Count + 3 * i + 1] = s.G[i];
                payload[12 * s.Count + 3 * i + 2] = s.B[i];
                BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(15 * s.Count + 2 * i), s.Intensity[i]);
                payload[17 * s.Count + i] = s.Classification[i];
            }
            data.Write(payload);
        }

        // WriteNode is the Builder's emit target, so every node it finishes lands in the same
        // stream.
        var built = new Builder(edge, step, WriteNode, lim.LeafMax, cancel);

        // Extent of the cube in quantization steps per axis, at least 1, handed to DenseBox.CellOf
        // with each point's coordinates.
        long ComputeCubeStep(int k) => Math.Max(1L, (long)Math.Ceiling(edge / step[k]));
        var cubeSteps = new[] { ComputeCubeStep(0), ComputeCubeStep(1), ComputeCubeStep(2) };
        int CellIndex(int x, int y, int z) => DenseBox.CellOf(x, y, z, cubeSteps);

        float[] claims;

        if (keep)
        {
            var set = new Set((int)tally);
            foreach (var h in heldIn)
            {
                for (int k = 0; k < h.x.Length; k++)
                {
                    if (!double.IsFinite(h.x[k]) || !double.IsFinite(h.y[k]) || !double.IsFinite(h.z[k])) continue;
                    set.Add(CellCoord(h.x[k], 0), CellCoord(h.y[k], 1), CellCoord(h.z[k], 2),
                            ScaleColor(h.r[k]), ScaleColor(h.g[k]), ScaleColor(h.b[k]), h.i[k], h.c[k]);
                }
            }
            heldIn.Clear();
            // Per-cell point counts of the density grid, later turned into the dense box.
            claims = new float[Grid * Grid * Grid];
            for (int k = 0; k < set.Count; k++)
                claims[DenseBox.CellOf(set.X[k], set.Y[k], set.Z[k], cubeSteps)]++;
            progress?.Invoke("Indexing", 0.6);
            // With hold false, the root and all its descendants are written during this call.
            built.Top("r", set, hold: false);
            progress?.Invoke("Indexing", 0.95);
        }
        else
        {
            var cells = new int[Grid * Grid * Grid];
            long seen = 0;
            foreach (var batch in reader.Read(65536, cancel))
            {
                for (int k = 0; k < batch.Count; k++)
                {
                    var x = batch.X[k];
                    var y = batch.Y[k];
                    var z = batch.Z[k];
                    if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)) continue;
                    // These counts drive both the chunk split and the dense box.
                    cells[CellIndex(CellCoord(x, 0), CellCoord(y, 1), CellCoord(z, 2))]++;
                }
                seen += batch.Count;
                progress?.Invoke("Counting", 0.3 + 0.15 * Math.Min(1.0, (double)seen / tally));
            }

            claims = new float[cells.Length];
            for (int i = 0; i < claims.Length; i++) claims[i] = cells[i];

            var chunkOf = new int[cells.Length];
            var chunks = new List<(string Name, int Level, int X, int Y, int Z)>();
            // Octree split of the density grid: a box of 128 >> level cells per axis becomes one
            // chunk once it holds at most ChunkMax points or is a single cell. Child digits use
            // bit 4 for x, 2 for y and 1 for z, matching Builder.Cube and ChildIn, so chunk names
            // are node names. For example, 5,000,000 points spread evenly split once into chunks
            // "r0" to "r7" of about 625,000 each.
            void Subdivide(string name, int level, int x0, int y0, int z0)
            {
                var span = Grid >> level;
                var count = 0L;
                for (int x = x0; x < x0 + span; x++)
                    for (int y = y0; y < y0 + span; y++)
                        for (int z = z0; z < z0 + span; z++) count += cells[(x * Grid + y) * Grid + z];
                // Empty boxes produce no chunk.
                if (count == 0) return;
                if (count <= lim.ChunkMax || span == 1)
                {
                    for (int x = x0; x < x0 + span; x++)
                        for (int y = y0; y < y0 + span; y++)
                            for (int z = z0; z < z0 + span; z++) chunkOf[(x * Grid + y) * Grid + z] = chunks.Count;
                    chunks.Add((name, level, x0, y0, z0));
                    return;
                }
                var half = span / 2;
                for (int c = 0; c < 8; c++)
                    Subdivide(name + (char)('0' + c), level + 1,
                        x0 + ((c & 4) != 0 ? half : 0), y0 + ((c & 2) != 0 ? half : 0), z0 + ((c & 1) != 0 ? half : 0));
            }
            Subdivide("r", 0, 0, 0, 0);
            // One box: the whole scan; several: the scan is too big to build in
            // one piece, and each box is built on its own.

            var tmp = Path.Combine(dir, "chunks");
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            // Per-chunk buffers are created on first use, so empty chunks cost no memory.
            var buffers = new MemoryStream?[chunks.Count];
            var record = new byte[18];
            seen = 0;

            // Appends a chunk's buffer to its own file and empties the buffer, so a chunk's points
            // are kept in arrival order.
            void FlushChunk(int c)
            {
                var m = buffers[c];
                if (m is null || m.Length == 0) return;
                using (var f = new FileStream(Path.Combine(tmp, $"{c}.bin"), FileMode.Append, FileAccess.Write))
                    m.WriteTo(f);
                m.SetLength(0);
            }

            foreach (var batch in reader.Read(65536, cancel))
            {
                for (int k = 0; k < batch.Count; k++)
                {
                    if (!double.IsFinite(batch.X[k]) || !double.IsFinite(batch.Y[k]) || !double.IsFinite(batch.Z[k])) continue;
                    var x = CellCoord(batch.X[k], 0);
                    var y = CellCoord(batch.Y[k], 1);
                    var z = CellCoord(batch.Z[k], 2);
                    var box = chunkOf[CellIndex(x, y, z)];
                    // Same 18 bytes per point as the node payload, but row by row, so the file can
                    // be read back one record at a time.
                    BinaryPrimitives.WriteInt32LittleEndian(record, x);
                    BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(4), y);
                    BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(8), z);
                    record[12] = ScaleColor(batch.R[k]);
                    record[13] = ScaleColor(batch.G[k]);
                    record[14] = ScaleColor(batch.B[k]);
                    BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(15), batch.Intensity[k]);
                    record[17] = batch.Class[k];
                    var buffer = buffers[box] ??= new MemoryStream(65536);
                    buffer.Write(record);
                    // Flushing at 256 KiB limits how much each chunk holds in memory.
                    if (buffer.Length >= 256 * 1024) FlushChunk(box);
                }
                seen += batch.Count;
                progress?.Invoke("Sorting", 0.45 + 0.2 * Math.Min(1.0, (double)seen / tally));
            }
            for (int c = 0; c < chunks.Count; c++) { FlushChunk(c); buffers[c] = null; }

            var pending = new Dictionary<string, Set>();
            for (int c = 0; c < chunks.Count; c++)
            {
                cancel.ThrowIfCancellationRequested();
                var file = Path.Combine(tmp, $"{c}.bin");
                // A chunk file is only present if at least one record reached it.
                if (!File.Exists(file)) continue;
                var bytes = File.ReadAllBytes(file);
                File.Delete(file);
                var count = bytes.Length / 18;
                var box = new Set(count);
                for (int i = 0; i < count; i++)
                {
                    var r = bytes.AsSpan(i * 18, 18);
                    box.Add(
                        BinaryPrimitives.ReadInt32LittleEndian(r),
                        BinaryPrimitives.ReadInt32LittleEndian(r[4..]),
                        BinaryPrimitives.ReadInt32LittleEndian(r[8..]),
                        r[12], r[13], r[14],
                        BinaryPrimitives.ReadUInt16LittleEndian(r[15..]),
                        r[17]);
                }
                // hold: true keeps the chunk's top node unwritten, because its points may still be
                // moved up into a shared ancestor.
                pending[chunks[c].Name] = built.Top(chunks[c].Name, box, hold: true);
                progress?.Invoke("Indexing", 0.65 + 0.3 * (c + 1) / chunks.Count);
            }
            Directory.Delete(tmp, true);

            // Finish the shared ancestors: the deepest names still pending pair
            // into their parents until only "r" is left.
            while (pending.Count > 0 && !(pending.Count == 1 && pending.ContainsKey("r")))
            {
                // Working from the deepest names up, siblings that share a parent name pair first.
                // For example, r12 and r13 form r1, which then pairs with r0 into r.
                var deepest = pending.Keys.Max(k => k.Length);
                // A single chunk named "r" never enters the loop and is written below.
                if (deepest == 1) break;
                foreach (var group in pending.Keys.Where(k => k.Length == deepest)
                                                  .GroupBy(k => k[..^1]).ToList())
                {
                    var parent = new Set(1024);
                    // The parent takes points out of its children, so each child is written only
                    // after sampling, holding what is left.
                    built.Sample(group.Key, group.Select(k => pending[k]).ToList(), parent);
                    foreach (var k in group) { WriteNode(k, pending[k]); pending.Remove(k); }
                    pending[group.Key] = parent;
                }
            }
            // The root is written last, whether it came from a single chunk or from the pairing
            // above.
            if (pending.TryGetValue("r", out var extra)) WriteNode("r", extra);
        }

        // Node data must reach the file before the metadata describing it is written.
        data.Flush();

        var store = new PointStore(dir)
        {
            Format = header.Format,
            Points = tally,
            Min = bmin,
            Size = edge,
            Step = step,
            Bounds = new[] { min[0], min[1], min[2], max[0], max[1], max[2] },
            HasColor = header.HasColor && colorMax > 0,
            HasIntensity = header.HasIntensity && intensityMax > intensityMin,
            HasClassification = header.HasClassification && classes.Skip(2).Any(n => n > 0),
            IntensityMin = intensityMin,
            IntensityMax = intensityMax,
            Classes = classes,
            Crs = header.Crs,
            CrsText = header.CrsText,
            Units = header.Units,
            Notes = header.Notes,
            Nodes = nodes,
            SourceLength = sourceLength,
            SourceKey = sourceKey,
            Dense = DenseBox.FromCells(claims, bmin, edge, new[] { min[0], min[1], min[2], max[0], max[1], max[2] }),
        };
        data.Dispose();

        // Splats are written only when the reader also supplies them.
        if (reader is ISplatReader splatReader)
            SplatStore.Write(splatReader, dir, o => progress?.Invoke("Splats", .95 + .05 * o), cancel);

        PointStore.WriteMeta(dir, store);
        progress?.Invoke("Done", 1);
        // The returned store is read back from disk.
        return PointStore.Open(dir) ?? throw new PointCloudException("The index could not be read back.");
    }

    /// <summary>
    /// Growable point columns, one array per attribute, all sharing Count.
    /// </summary>
    sealed class Set
    {
        public int[] X, Y, Z; public byte[] R, G, B; public ushort[] Intensity; public byte[] Classification;
        public int Count;
        public Set(int capacity)
        { X = new int[capacity]; Y = new int[capacity]; Z = new int[capacity];
          R = new byte[capacity]; G = new byte[capacity]; B = new byte[capacity];
          Intensity = new ushort[capacity]; Classification = new byte[capacity]; }
        public void Add(int x, int y, int z, byte r, byte g, byte b, ushort i, byte c)
        {
            // Capacity doubles, starting from at least 16, so a Set built with capacity 0 still
            // grows.
            if (Count == X.Length) Grow(Math.Max(16, Count * 2));
            var n = Count++;
            X[n] = x; Y[n] = y; Z[n] = z; R[n] = r; G[n] = g; B[n] = b; Intensity[n] = i; Classification[n] = c;
        }
        public void Add(Set s, int k) => Add(s.X[k], s.Y[k], s.Z[k], s.R[k], s.G[k], s.B[k], s.Intensity[k], s.Classification[k]);
        void Grow(int n)
        {
            Array.Resize(ref X, n); Array.Resize(ref Y, n); Array.Resize(ref Z, n);
            Array.Resize(ref R, n); Array.Resize(ref G, n); Array.Resize(ref B, n);
            Array.Resize(ref Intensity, n); Array.Resize(ref Classification, n);
        }
        /// <summary>
        /// Copies the listed rows into a new Set in list order.
        /// </summary>
        public Set Pick(List<int> idx) { var s = new Set(idx.Count); foreach (var i in idx) s.Add(this, i); return s; }
    }

    sealed class Builder
    {
        /// <summary>
        /// Rebuilds a node's cube from its name, relative to the cube origin: each digit after "r"
        /// halves the edge and shifts by its bits. For "r5", 5 is 4|1, giving x and z offsets of
        /// edge/2 and edge edge/2.
        /// </summary>
        static (double x, double y, double z, double edge) Cube(string name, double edge)
        {
            double cx = 0, cy = 0, cz = 0, e = edge;
            for (int i = 1; i < name.Length; i++)
            {
                e /= 2;
                int c = name[i] - '0';
                if ((c & 4) != 0) cx += e;
                if ((c & 2) != 0) cy += e;
                if ((c & 1) != 0) cz += e;
            }
            return (cx, cy, cz, e);
        }
        double edge; double[] step;

        /// <summary>
        /// Points are compared in origin-relative units, X times step, and mapped to one of 128³
        /// cells of the node's cube, clamped at the edges.
        /// </summary>
        int CellIn((double x, double y, double z, double edge) c, Set s, int k)
        {
            var p = 128 / c.edge;
            int cellx = (int)Math.Clamp((s.X[k] * step[0] - c.x) * p, 0, Grid - 1);
            int celly = (int)Math.Clamp((s.Y[k] * step[1] - c.y) * p, 0, Grid - 1);
            int cellz = (int)Math.Clamp((s.Z[k] * step[2] - c.z) * p, 0, Grid - 1);
            return (cellx * Grid + celly) * Grid + cellz;
        }
        int ChildIn((double x, double y, double z, double edge) c, Set s, int k)
        {
            var h = c.edge / 2;
            return ((s.X[k] * step[0] - c.x >= h ? 4 : 0) | (s.Y[k] * step[1] - c.y >= h ? 2 : 0) | (s.Z[k] * step[2] - c.z >= h ? 1 : 0));
        }

        /// <summary>
        /// Cells claimed by the node being filled; Clear resets only the touched entries instead of
        /// all 2,097,152.
        /// </summary>
        readonly List<int> _set = new List<int>();
        readonly bool[] _taken;

        void Clear()
        {
            foreach (var i in _set) _taken[i] = false;
            _set.Clear();
        }

        public Builder(double edge, double[] step, Action<string, Set> emit, int leafMax, CancellationToken cancel)
        {
            this.edge = edge; this.step = step; this.emit = emit; this.leafMax = leafMax; this.cancel = cancel;
            _taken = new bool[Grid * Grid * Grid];
        }

        readonly Action<string, Set> emit;
        readonly int leafMax;
        readonly CancellationToken cancel;

        /// <summary>
        /// Leaves take all their points. Otherwise the first point in each unclaimed cell stays in
        /// this node, up to NodeCap, and the rest go to child octants. With hold, nothing at this
        /// level is emitted, and the node's own points are returned for the caller to write.
        /// </summary>
        public Set Top(string name, Set s, bool hold)
        {
            cancel.ThrowIfCancellationRequested();
            if (s.Count <= leafMax || name.Length > Indexer.MaxDepth) { if (hold) return s; emit(name, s); return null!; }

            var c = Cube(name, edge);
            var take = new List<int>();
            var tops = new List<int>[8];
            for (int k = 0; k < s.Count; k++)
            {
                int cell = CellIn(c, s, k);
                if (!_taken[cell] && take.Count < NodeCap)
                { _taken[cell] = true; _set.Add(cell); take.Add(k); }
                else
                    (tops[ChildIn(c, s, k)] ??= new List<int>()).Add(k);
            }
            // The claimed cells must be released before recursing, since every child reuses the
            // same map.
            Clear();
            var tick = s.Pick(take);
            if (!hold) emit(name, tick);
            for (int c8 = 0; c8 < 8; c8++)
                if (tops[c8] is { Count: > 0 } t) Top(name + (char)('0' + c8), s.Pick(t), false);
            return hold ? tick : null!;
        }

        /// <summary>
        /// Children are visited in list order, so earlier children get the first claim on cells,
        /// and the cell map spans all of them for one parent.
        /// </summary>
        public void Sample(string name, List<Set> children, Set parent)
        {
            var c = Cube(name, edge);
            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i]; var spill = new List<int>(child.Count);
                for (int k = 0; k < child.Count; k++)
                {
                    int cell = CellIn(c, child, k);
                    if (!_taken[cell] && parent.Count < NodeCap) { _taken[cell] = true; _set.Add(cell); parent.Add(child, k); }
                    else spill.Add(k);
                }
                // CopyInto rewrites the original Set object, so the caller's pending entry for
                // this child sees the shrunk contents.
                children[i] = child.Pick(spill); CopyInto(child, children[i]);
            }
            Clear();
        }

        static void CopyInto(Set to, Set from)
        { to.X = from.X; to.Y = from.Y; to.Z = from.Z; to.R = from.R; to.G = from.G; to.B = from.B; to.Intensity = from.Intensity; to.Classification = from.Classification; to.Count = from.Count; }
    }
}
