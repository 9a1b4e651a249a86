using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.PointClouds;

/// <summary>
/// A point cloud stored as octree tiles. One container per cloud (<c>points.bin</c>) holds the
/// points of every tile back to back, and <c>meta.json</c> records where each tile sits and what
/// the cloud carries.
/// </summary>
public sealed class PointStore : IDisposable
{
    /// <summary>The layout version a store must carry if it is to be opened.</summary>
    public const int Version = 1;

    /// <summary>The side of the preview grid, in cells.</summary>
    public const int Resolution = 128;

    /// <summary>The stored size of one point: twelve bytes of position, three of colour, two of intensity and one of class.</summary>
    public const int BytesPerPoint = 18;

    private SafeHandleHolder? _data;                        // the open container, read positionally, shared safely

    /// <summary>The folder the store was opened from.</summary>
    public string Directory { get; }

    /// <summary>The native format the cloud was built from.</summary>
    public string Format { get; init; } = "";

    /// <summary>How many points the cloud holds.</summary>
    public long Points { get; init; }

    /// <summary>The lower corner of the cube the levels subdivide, in source units.</summary>
    public double[] Min { get; init; } = new double[3];

    /// <summary>The edge of that cube, in source units.</summary>
    public double Size { get; init; }

    /// <summary>The grid the positions are kept on, one step along each axis in source units.</summary>
    public double[] Step { get; init; } = { 0.001, 0.001, 0.001 };

    /// <summary>The bounding box of the actual points, <c>[minX, minY, minZ, maxX, maxY, maxZ]</c> — smaller than the cube where the cloud is open somewhere.</summary>
    public double[] Bounds { get; init; } = new double[6];

    /// <summary>Whether the points carry colour.</summary>
    public bool HasColor { get; init; }

    /// <summary>Whether the points carry intensity.</summary>
    public bool HasIntensity { get; init; }

    /// <summary>Whether the points carry a classification.</summary>
    public bool HasClassification { get; init; }

    /// <summary>The reading intensity 0 maps to.</summary>
    public ushort IntensityMin { get; init; }

    /// <summary>The reading intensity 65,535 maps to.</summary>
    public ushort IntensityMax { get; init; }

    /// <summary>The point counts per class, one slot per code.</summary>
    public long[] Classes { get; init; } = new long[256];

    /// <summary>The spatial reference, as a registry name where one was recognised.</summary>
    public string? Crs { get; init; }

    /// <summary>The spatial reference as written inside the source, kept whatever its form.</summary>
    public string? CrsText { get; init; }

    /// <summary>The unit of the coordinates, in the source's own words.</summary>
    public string? Units { get; init; }

    /// <summary>Notes on anything the conversion had to do or could not honour.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>The source's size, recorded with the store.</summary>
    public long SourceLength { get; init; }

    /// <summary>What the source's metadata said about itself — so a store built from this source is recognised as the result of it.</summary>
    public string SourceKey { get; init; } = "";

    /// <summary>The dense box recorded with the store; anything but six values is dropped.</summary>
    public double[]? Dense { init => _core = value != null && value.Length == 6 ? value : null; }

    /// <summary>Every node, in the order they sit in the container.</summary>
    public IReadOnlyList<Node> Nodes { get; init; } = Array.Empty<Node>();

    private readonly Dictionary<string, Node> _byName = new();

    /// <summary>A stored node, or null when there is no tile of that name.</summary>
    public Node? Get(string name) => _byName.TryGetValue(name, out Node? n) ? n : null;

    internal PointStore(string dir) { Directory = dir; }

    /// <summary>The dense box, computed from the store when none was recorded and kept once computed.</summary>
    public double[] Core => _core ??= DenseBox.Of(this);
    private double[]? _core;

    /// <summary>A node's cube, in source units — lower corner and edge.</summary>
    public (double X, double Y, double Z, double Size) CubeOf(string name)
    {
        double x = Min[0], y = Min[1], z = Min[2], h = Size;
        // The first character names the root, and each later character is an octant digit 0 to 7
        // that halves the edge. For "r5" with Size 8, h becomes 4 and 5 sets bits 4 and 1, so the
        // cube is (Min.x+4, Min.y, Min.z+4, 4).
        for (int k = 1; k < name.Length; k++)
        {
            h /= 2.0;
            int o = name[k] - '0';
            // Bit 4 selects the upper half in x, bit 2 in y, and bit 1 in z. The writer must name
            // children with the same bit order.
            if ((o & 4) != 0) x += h;
            if ((o & 2) != 0) y += h;
            if ((o & 1) != 0) z += h;
        }
        return (x, y, z, h);
    }

    /// <summary>The points of one node, decoded — positions in source units, colour and intensity as stored.</summary>
    public NodePoints Read(string name)
    {
        Node n = Get(name) ?? throw new PointCloudException($"The cloud has no tile {name}.");
        // A node's record is columnar rather than point by point: all positions first, then all
        // colours, then intensities, then classes. That is 18 bytes per point in total. The count
        // is widened to long before multiplying, so the product cannot overflow int.
        var bytes = new byte[n.Count * (long)BytesPerPoint];
        // An empty node never opens the container and yields an empty record.
        if (n.Count > 0)
        {
            // The container is opened on the first non-empty read and kept open until Dispose.
            // After Dispose, the next read opens it again.
            _data ??= new SafeHandleHolder(Path.Combine(Directory, "points.bin"));
            // Positional reads share the one handle without touching a position, so tiles read on
            // different threads never have to take turns
            RandomAccess.Read(_data.Handle, bytes, n.Offset);
        }
        return new NodePoints(this, n.Count, bytes);
    }

    /// <summary>The decoded points of one node.</summary>
    public sealed class NodePoints
    {
        /// <summary>The points in the node, which is the node's count.</summary>
        public int Count { get; }
        private readonly PointStore _store;
        /// <summary>The node's record, as it sits on disk, for anything that means to copy it across.</summary>
        public byte[] Bytes { get; }
        /// <summary>Builds the decoded view of a node's bytes.</summary>
        public NodePoints(PointStore store, int count, byte[] bytes) { _store = store; Count = count; Bytes = bytes; }

        /// <summary>The node's i-th x, in source units.</summary>
        public double PositionX(int i) => _store.Min[0] + BinaryPrimitives.ReadInt32LittleEndian(Bytes.AsSpan(12 * i)) * _store.Step[0];
        /// <summary>The node's i-th y, in source units.</summary>
        public double PositionY(int i) => _store.Min[1] + BinaryPrimitives.ReadInt32LittleEndian(Bytes.AsSpan(12 * i + 4)) * _store.Step[1];
        /// <summary>The node's i-th z, in source units.</summary>
        public double PositionZ(int i) => _store.Min[2] + BinaryPrimitives.ReadInt32LittleEndian(Bytes.AsSpan(12 * i + 8)) * _store.Step[2];
        /// <summary>The node's i-th red.</summary>
        public byte Red(int i) => Bytes[12 * Count + 3 * i];
        /// <summary>The node's i-th green.</summary>
        public byte Green(int i) => Bytes[12 * Count + 3 * i + 1];
        /// <summary>The node's i-th blue.</summary>
        public byte Blue(int i) => Bytes[12 * Count + 3 * i + 2];
        /// <summary>The node's i-th intensity.</summary>
        public ushort Intensity(int i) => BinaryPrimitives.ReadUInt16LittleEndian(Bytes.AsSpan(15 * Count + 2 * i));
        /// <summary>The node's i-th class.</summary>
        public byte Class(int i) => Bytes[17 * Count + i];
    }

    /// <summary>A node's name, where its points sit in the container, and how many — the record a meta.json keeps per node.</summary>
    public sealed record Node(string Name, long Offset, int Count);


    /// <summary>
    /// Opens a store, or null when it is incomplete or not one of ours: its meta.json must carry
    /// our version number, and the container must be there and hold every node the record lists.
    /// </summary>
    public static PointStore? Open(string dir)
    {
        string meta = Path.Combine(dir, "meta.json");
        if (!File.Exists(meta) || !File.Exists(Path.Combine(dir, "points.bin"))) return null;
        try
        {
            // A missing or non-numeric version casts to null, which never equals Version, so such
            // a record is rejected rather than guessed at.
            if (JsonNode.Parse(File.ReadAllText(meta)) is not JsonObject j || (int?)j["version"] != Version)
                return null;
            var jnodes = j["nodes"] as JsonArray ?? new JsonArray();
            // Each node is a three-element array of name, offset and count. A malformed entry
            // throws, and the catch below turns that into null.
            var nodes = jnodes.Select(n => new Node((string)n![0]!, (long)n[1]!, (int)n[2]!)).ToList();
            var classes = new long[256];
            if (j["classes"] is JsonObject cs)
                foreach (var (k, v) in cs)
                    if (int.TryParse(k, out int c) && c is >= 0 and < 256) classes[c] = (long)v!;
            var store = new PointStore(dir)
            {
                Format = (string?)j["format"] ?? "",
                Points = (long?)j["points"] ?? 0,
                Min = ToDoubleArray(j["min"]),
                Size = (double?)j["size"] ?? 1,
                Step = ToDoubleArray(j["step"]),
                Bounds = ToDoubleArray(j["bounds"]),
                HasColor = (bool?)j["color"] ?? false,
                HasIntensity = (bool?)j["intensity"] ?? false,
                HasClassification = (bool?)j["classification"] ?? false,
                IntensityMin = (ushort)((int?)j["intensityMin"] ?? 0),
                IntensityMax = (ushort)((int?)j["intensityMax"] ?? 65535),
                Classes = classes,
                Crs = (string?)j["crs"],
                CrsText = (string?)j["crsText"],
                Units = (string?)j["units"],
                Notes = (j["notes"] as JsonArray ?? new JsonArray()).Select(x => (string)x!).ToList(),
                Nodes = nodes,
                SourceLength = (long?)j["sourceLength"] ?? 0,
                SourceKey = (string?)j["sourceKey"] ?? "",
                Dense = j["core"] is JsonArray ca && ca.Count == 6 ? ToDoubleArray(j["core"]) : null,
            };
            // With duplicate names, the later entry wins in the lookup, while Nodes still lists
            // both.
            foreach (Node n in nodes) store._byName[n.Name] = n;
            // The record is only as sound as its promise of where the tiles sit: one that claims
            // a node the container doesn't hold, or a grid or bounds of the wrong shape, is not opened
            long length = new FileInfo(Path.Combine(dir, "points.bin")).Length;
            // The root "r" must exist. Min, Step or Bounds missing from the record become empty
            // arrays and fail these length checks. Every node must end within the container:
            // Offset + 18*Count <= file length.
            if (store.Get("r") is null || store.Min.Length != 3 || store.Step.Length != 3
                || store.Bounds.Length != 6 || store.Size <= 0
                || nodes.Any(n => n.Count < 0 || n.Offset < 0 || n.Offset + n.Count * (long)BytesPerPoint > length))
                return null;
            return store;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or
                                      NullReferenceException or IOException or ArgumentException or
                                      OverflowException or UnauthorizedAccessException)
        { return null; }
    }

    internal static void WriteMeta(string dir, PointStore s)
    {
        JsonArray Arr(double[] v) => new(v.Select(x => (JsonNode)x).ToArray());
        // classes only those present
        var classes = new JsonObject();
        // Only classes with a positive count are written. Open fills the rest with zero.
        for (int c = 0; c < 256; c++)
            if (s.Classes[c] > 0) classes[c.ToString()] = s.Classes[c];
        var j = new JsonObject
        {
            ["version"] = Version,
            ["format"] = s.Format,
            ["points"] = s.Points,
            ["min"] = Arr(s.Min),
            ["size"] = s.Size,
            ["step"] = Arr(s.Step),
            ["bounds"] = Arr(s.Bounds),
            ["color"] = s.HasColor,
            ["intensity"] = s.HasIntensity,
            ["classification"] = s.HasClassification,
            ["intensityMin"] = (int)s.IntensityMin,
            ["intensityMax"] = (int)s.IntensityMax,
            ["classes"] = classes,
            ["crs"] = s.Crs,
            ["crsText"] = s.CrsText,
            ["units"] = s.Units,
            ["notes"] = new JsonArray(s.Notes.Select(n => (JsonNode)n).ToArray()),
            ["sourceLength"] = s.SourceLength,
            ["sourceKey"] = s.SourceKey,
            ["core"] = s._core is { } co ? Arr(co) : null,
            ["nodes"] = new JsonArray(s.Nodes.Select(n => (JsonNode)new JsonArray((JsonNode)n.Name, n.Offset, n.Count)).ToArray()),
        };
        // The record is written to a side file and then moved over meta.json. A reader therefore
        // never sees a half-written record, and a crash leaves the old one in place.
        string tmp = Path.Combine(dir, "meta.json.tmp");
        File.WriteAllText(tmp, j.ToJsonString());
        File.Move(tmp, Path.Combine(dir, "meta.json"), overwrite: true);
    }

    /// <summary>
    /// Anything but an array gives an empty array, which Open's shape checks then reject. A
    /// non-numeric element throws.
    /// </summary>
    internal static double[] ToDoubleArray(JsonNode? n) => n is JsonArray a ? a.Select(x => (double)x!).ToArray() : Array.Empty<double>();

    // the store's one container, opened once for positional reads
    private sealed class SafeHandleHolder : IDisposable
    {
        public readonly Microsoft.Win32.SafeHandles.SafeFileHandle Handle;
        public SafeHandleHolder(string path) =>
            Handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        public void Dispose() => Handle.Dispose();
    }

    /// <summary>Closes the container; a later read opens it again.</summary>
    public void Dispose() { _data?.Dispose(); _data = null; }
}
