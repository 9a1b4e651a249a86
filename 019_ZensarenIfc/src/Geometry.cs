/*
 * Provides the geometry and settings types for an IFC optimiser. Affine3 maps local coordinates
 * into a parent frame, and MeshBuilder collects points and index triangles, splits polygons into
 * triangles, merges near-duplicate points, checks that a mesh is closed and joins meshes.
 * IfcOptimizeOptions reads settings from JSON, filling defaults and clamping ranges.
 * IfcOptimizeReport turns its counters back into JSON.
 */
using Zensaren.Geometry;

namespace Zensaren.Ifc;

/// <summary>Affine transform: local -&gt; parent (IFC axis2placement style).</summary>
public readonly record struct Affine3(Vec3 X, Vec3 Y, Vec3 Z, Vec3 O)
{
    public static readonly Affine3 Identity = new(new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1), Vec3.Zero);

    /// <summary>
    /// Adds the origin to each axis scaled by the matching coordinate. For example, with X=(0,1,0),
    /// Y=(-1,0,0) and O=(10,0,0), the point (1,2,0) maps to (8,1,0).
    /// </summary>
    public Vec3 Apply(Vec3 p) => O + X * p.X + Y * p.Y + Z * p.Z;
    /// <summary>
    /// Same as Apply without the origin, so directions and normals are rotated but never shifted.
    /// </summary>
    public Vec3 Dir(Vec3 d) => X * d.X + Y * d.Y + Z * d.Z;

    /// <summary>Apply `this` to a point defined in `inner` (PolyLoop in body coords).</summary>
    public Affine3 Then(Affine3 inner) => new(Dir(inner.X), Dir(inner.Y), Dir(inner.Z), Apply(inner.O));
}

/// <summary>Indexed triangle mesh.</summary>
public sealed class MeshBuilder
{
    public List<Vec3> Vertices { get; } = [];
    public List<(int, int, int)> Triangles { get; } = [];

    /// <summary>
    /// Appends without looking for duplicates and returns the new index, so repeated points get
    /// separate slots until Welded merges them.
    /// </summary>
    public int Add(Vec3 p) { Vertices.Add(p); return Vertices.Count - 1; }

    /// <summary>Outer boundary + holes, indices already deduplicated.</summary>
    public void Polygon(int[] outer, int[][] holes)
    {
        // Fewer than three indices cannot enclose an area, so the face is dropped silently.
        if (outer.Length < 3) return;
        if (outer.Length == 3 && holes.Length == 0)
        {
            var (a, b, c) = (Vertices[outer[0]], Vertices[outer[1]], Vertices[outer[2]]);
            // The cross product's length is twice the triangle's area, so collinear or repeated
            // points add no triangle.
            if (Vec3.Cross(b - a, c - a).Length >= 1e-12) Triangles.Add((outer[0], outer[1], outer[2]));
            return;
        }
        // Takes the Newell normal of the outer loop only; a near-zero result means the loop has no
        // usable area, and the face is skipped.
        var n = VecMath.NewellNormal(outer.Select(i => Vertices[i]).ToArray());
        if (n.Length < 1e-12) return;
        // Holes with fewer than three indices are filtered out before the normalised normal is
        // passed to the triangulator.
        foreach (var t in Triangulator.Face(Vertices, outer, holes.Where(h => h.Length >= 3).ToArray(), n.Normalized(), 1e-14))
            Triangles.Add(t);
    }

    /// <summary>
    /// Rewrites the points in place; triangle indices stay valid because only positions change.
    /// </summary>
    public void Transform(Affine3 xf) { for (var i = 0; i < Vertices.Count; i++) Vertices[i] = xf.Apply(Vertices[i]); }

    /// <summary>Merge coincident vertices, snapped to a 1e-5 grid.</summary>
    public MeshBuilder Welded()
    {
        var r = new MeshBuilder();
        var map = new Dictionary<(long, long, long), int>();
        int[] remap = Vertices.Select(p =>
        {
            // Scaling by 1e5 and rounding puts each axis on a 0.00001 grid, e.g. 0.123456 becomes
            // key 12346. Points only slightly apart can still land in different cells if they
            // straddle a rounding boundary.
            var key = ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5), (long)Math.Round(p.Z * 1e5));
            // The first point in each cell is kept at its exact position, not snapped, and later
            // points in that cell reuse its index.
            if (!map.TryGetValue(key, out var i)) map[key] = i = r.Add(p);
            return i;
        }).ToArray();
        foreach (var (a, b, c) in Triangles)
        {
            var (ra, rb, rc) = (remap[a], remap[b], remap[c]);
            // Triangles that collapse to fewer than three distinct points after merging are
            // dropped.
            if (ra != rb && rb != rc && ra != rc) r.Triangles.Add((ra, rb, rc));
        }
        return r;
    }

    /// <summary>Edge-balance: every edge shared by exactly two triangles.</summary>
    public bool Closed()
    {
        var edges = new Dictionary<(int, int), int>();
        foreach (var (a, b, c) in Triangles)
            foreach (var (x, y) in new[] { (a, b), (b, c), (c, a) })
            {
                // Ordering each pair makes (a,b) and (b,a) the same edge, so this counts edge use
                // but does not check that windings agree.
                var k = x < y ? (x, y) : (y, x);
                edges[k] = edges.GetValueOrDefault(k) + 1;
            }
        // A closed mesh needs at least four triangles, so an empty mesh returns false even though
        // no edge is unbalanced.
        return Triangles.Count >= 4 && edges.Values.All(n => n == 2);
    }

    public static MeshBuilder FromSolid(Solid s)
    {
        var m = new MeshBuilder();
        m.Vertices.AddRange(s.Vertices);
        foreach (var f in s.Faces)
            m.Triangles.AddRange(Triangulator.Face(s.Vertices, f.Outer, f.Holes, f.Normal, 1e-14));
        return m;
    }

    public void Append(MeshBuilder m)
    {
        // Shifts each incoming index by the current point count so that it refers to the appended
        // copies.
        int o = Vertices.Count;
        Vertices.AddRange(m.Vertices);
        Triangles.AddRange(m.Triangles.Select(t => (t.Item1 + o, t.Item2 + o, t.Item3 + o)));
    }
}

public sealed record IfcOptimizeOptions
{
    public bool Simplify { get; init; } = true;
    public double ToleranceMm { get; init; } = 1.0;
    public bool Clean { get; init; } = true;
    public bool Share { get; init; } = true;
    public bool Orphans { get; init; } = true;
    /// <summary>Coordinate grid in millimetres.</summary>
    public double RoundMm { get; init; } = 0;
    public bool BrepsToFaceSets { get; init; }
    public bool Zip { get; init; }

    /// <summary>
    /// Any unknown name gets the 1 mm default.
    /// </summary>
    public static double Preset(string name) => name switch
        { "fast" => 5, "precise" => 0.1, _ => 1 };

    public static IfcOptimizeOptions FromJson(System.Text.Json.Nodes.JsonObject? o)
    {
        var d = new IfcOptimizeOptions();
        if (o is null) return d;
        // A missing key, or a value of the wrong type, yields the default.
        static bool B(System.Text.Json.Nodes.JsonObject o, string k, bool def) =>
            o[k] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b) ? b : def;
        static double N(System.Text.Json.Nodes.JsonObject o, string k, double def) =>
            o[k] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<double>(out var x) && double.IsFinite(x) ? x : def;
        // An explicit toleranceMm overrides the preset, and the preset only sets its fallback. The
        // result is clamped to 0.001 to 100 and roundMm to 0 to 10; non-finite numbers fall back
        // to the default.
        return new IfcOptimizeOptions
        {
            Simplify = B(o, "simplify", d.Simplify),
            ToleranceMm = Math.Clamp(N(o, "toleranceMm", o["preset"] is System.Text.Json.Nodes.JsonValue p && p.TryGetValue<string>(out var s)
                ? Preset(s) : d.ToleranceMm), 0.001, 100),
            Clean = B(o, "clean", d.Clean), Share = B(o, "share", d.Share), Orphans = B(o, "orphans", d.Orphans),
            RoundMm = Math.Clamp(N(o, "roundMm", 0), 0, 10),
            BrepsToFaceSets = B(o, "brepsToFaceSets", false), Zip = B(o, "zip", false),
        };
    }
}

public sealed class IfcOptimizeReport
{
    public string Schema { get; set; } = "";
    public long BytesBefore { get; set; }
    public long BytesAfter { get; set; }
    public int EntitiesBefore { get; set; }
    public int EntitiesAfter { get; set; }
    public long TrianglesBefore { get; set; }
    public long TrianglesAfter { get; set; }
    public int Bodies { get; set; }
    public int Simplified { get; set; }
    public int Cleaned { get; set; }
    public int Shared { get; set; }
    public int SharedBodies { get; set; }
    public int MapsMerged { get; set; }
    public int Orphans { get; set; }
    public int Converted { get; set; }
    public int Kept { get; set; }
    public double DeviationMm { get; set; }
    public double Seconds { get; set; }
    public List<string> Notes { get; } = [];

    /// <summary>
    /// Rounds deviation to four decimals and seconds to two in the output.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        var notes = new System.Text.Json.Nodes.JsonArray();
        foreach (var n in Notes) notes.Add(n);
        return new System.Text.Json.Nodes.JsonObject
        {
            ["schema"] = Schema, ["bytesBefore"] = BytesBefore, ["bytesAfter"] = BytesAfter,
            ["entitiesBefore"] = EntitiesBefore, ["entitiesAfter"] = EntitiesAfter,
            ["trianglesBefore"] = TrianglesBefore, ["trianglesAfter"] = TrianglesAfter,
            ["bodies"] = Bodies, ["simplified"] = Simplified, ["cleaned"] = Cleaned,
            ["shared"] = Shared, ["sharedBodies"] = SharedBodies, ["mapsMerged"] = MapsMerged,
            ["orphans"] = Orphans, ["converted"] = Converted, ["kept"] = Kept,
            ["deviationMm"] = Math.Round(DeviationMm, 4), ["seconds"] = Math.Round(Seconds, 2),
            ["notes"] = notes };
    }
}
