using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Bodies stored as JSON on the entity. `body` is shared (many elements can point at one);
/// `bodyUncut` + `ifcOpenings` are the export-only parts of it.
/// </summary>
public static class StoredBodies
{
    public const string Key = "body";
    /// <summary>The class of the entity that holds a shared body.</summary>
    public const string SharedClass = "ZensarenSharedBody";
    /// <summary>A pointer to that body: the name of the entity it's on.</summary>
    public const string BodyOf = "bodyOf";
    /// <summary>The placement on the pointer: twelve numbers, the shared body's geometry is this body's local frame.</summary>
    public const string XfKey = "xf";
    public const string SolidBodyKey = "solidBody";
    public const string UncutKey = "bodyUncut";
    public const string OpeningsKey = "ifcOpenings";

    /// <summary>
    /// The holder of a shared body is excluded so it is not reported as an element with a body of
    /// its own.
    /// </summary>
    public static bool Has(Entity e) => e.Class != SharedClass
        && (e.Attrs[Key] is JsonObject || e.Attrs[BodyOf] is JsonValue);
    /// <summary>Which shared body this element uses and where — null if it has its own or none.</summary>
    public static (string Name, double[] Xf)? InstanceOf(Entity e)
    {
        // Exactly twelve entries are required; any other count means no instance. Entries that are
        // not numbers read as 0.
        if ((string?)e.Attrs[BodyOf] is not { } name || e.Attrs[XfKey] is not JsonArray xf || xf.Count != 12) return null;
        var o = new double[12];
        for (int i = 0; i < 12; i++) o[i] = Zensaren.Model.Json.Number(xf[i]) ?? 0;
        return (name, o);
    }
    /// <summary>Twelve numbers for the wire. Float noise is dropped so identical bodies stay byte-identical.</summary>
    public static JsonArray WriteXf(IReadOnlyList<double> xf) => new(xf.Select<double, JsonNode>(v => Precise(v)).ToArray());

    /// <summary>
    /// Digits kept scale with magnitude: 0.5 keeps 12, 1234.5 keeps 9 (the floor), and 1e-5 would
    /// ask 16, clamped to 15. Zero, NaN and infinities become 0 so the output is always a finite
    /// number.
    /// </summary>
    private static double Precise(double v)
    {
        if (v == 0 || !double.IsFinite(v)) return 0;
        // Floor of log10 gives the order of magnitude; at least 9 digits survive however large the
        // value.
        return Math.Round(v, Math.Clamp(Math.Max(9, 11 - (int)Math.Floor(Math.Log10(Math.Abs(v)))), 0, 15));
    }


    /// <summary>Apply a twelve-number matrix (3x3 rotation then translation) to a point.</summary>
    public static Vec3 Apply(double[] m, Vec3 p) => new(
        m[9] + m[0] * p.X + m[3] * p.Y + m[6] * p.Z,
        m[10] + m[1] * p.X + m[4] * p.Y + m[7] * p.Z,
        m[11] + m[2] * p.X + m[5] * p.Y + m[8] * p.Z);
    /// <summary>Parts as {name, color, v64, t64}: v is xyz triples, t is triangle index triples.</summary>
    public static JsonObject Write(IEnumerable<(string name, string color, IReadOnlyList<Vec3> vertices, IReadOnlyList<(int, int, int)> faces)> parts)
    {
        // Coordinates are rounded to four decimals, so repeated writes of the same mesh give the
        // same base64.
        var arr = new JsonArray();
        foreach (var (name, color, vs, fs) in parts)
        {
            var v = new double[vs.Count * 3];
            for (int i = 0; i < vs.Count; i++) { var p = vs[i]; v[3 * i] = Math.Round(p.X, 4); v[3 * i + 1] = Math.Round(p.Y, 4); v[3 * i + 2] = Math.Round(p.Z, 4); }
            var t = new int[fs.Count * 3];
            for (int i = 0; i < fs.Count; i++) { var (a, b, c) = fs[i]; t[3 * i] = a; t[3 * i + 1] = b; t[3 * i + 2] = c; }
            arr.Add(WritePart(name, color, v, t));
        }
        return new JsonObject { ["parts"] = arr };
    }

    /// <summary>
    /// The raw bytes are written in the machine's byte order: 8 per double, 4 per int. ReadPart
    /// reverses this with the same layout.
    /// </summary>
    public static JsonObject WritePart(string name, string color, double[] v, int[] t) =>
        new() { ["name"] = name, ["color"] = color,
            ["v64"] = Convert.ToBase64String(System.Runtime.InteropServices.MemoryMarshal.AsBytes(v.AsSpan())),
            ["t64"] = Convert.ToBase64String(System.Runtime.InteropServices.MemoryMarshal.AsBytes(t.AsSpan())) };
    public static (double[] V, int[] T) ReadPart(JsonObject p)
    {
        // base64 is the fast path; the plain number arrays stay readable.
        var v = (string?)p["v64"] is { } vb ? System.Runtime.InteropServices.MemoryMarshal.Cast<byte, double>(Convert.FromBase64String(vb)).ToArray()
            : p["v"] is JsonArray vj ? vj.Select(x => Zensaren.Model.Json.Number(x) ?? 0).ToArray() : [];
        // Entries in the plain array that are not numbers become -1, which every later range check
        // drops.
        var t = (string?)p["t64"] is { } tb ? System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(Convert.FromBase64String(tb)).ToArray()
            : p["t"] is JsonArray tj ? tj.Select(x => (int)(Zensaren.Model.Json.Number(x) ?? -1)).ToArray() : [];
        return (v, t);
    }

    /// <summary>The body an element reports as geometry, if there is one. A part with <c>bodyUncut</c> reports
    /// that instead when openings are not to be cut. A part with <c>bodyOf</c> points at a shared body: its
    /// geometry is that body, placed by the pointer's matrix.</summary>
    public static ElementGeometry? Geometry(Entity e, IModelView model, IServices? services) => Geometry(e, model, services, false);

    /// <summary>The geometry as a view sees it: split by the element's reference layers when it has more than one.</summary>
    public static ElementGeometry? ViewGeometry(Entity e, IModelView model, IServices? services) => Geometry(e, model, services, true);

    private static ElementGeometry? Geometry(Entity e, IModelView model, IServices? services, bool split)
    {
        // The uncut body is used only when the option is explicitly false. With no services or no
        // options, openings stay cut.
        if (e.Attrs[UncutKey] is JsonObject uncut && services?.Get<GeometryOptions>()?.CutOpenings == false)
            return new ElementGeometry(_shared.GetValue(uncut, static b => Parts(b)), Plan2d.Has(e) ? Plan2d.PlanItems(e) : null);
        // Splitting needs both the view request and at least two reference layers. One layer gives
        // the same parts.
        bool layers = split && services?.Get<GeometryOptions>()?.CutOpenings != false && ReferenceLayers.Of(model, e)?.Layers is { Count: > 1 };
        if (InstanceOf(e) is var (shared, xf))
        {
            // A shared body: one entity whose geometry every instance reads, placed at this reference by the
            // twelve numbers of the pointer.
            if (model.Get(shared) is not { } body || body.Class != SharedClass)
                return new ElementGeometry([], null, null, [$"The shared body {shared} is missing."]);
            // Parts are placed per call. The cached shared parts themselves stay in the body's own
            // frame.
            var parts = SharedParts(body).Select(p => p with { Solid = Place(p.Solid, xf) }).ToList();
            if (layers)
            {
                var shaped = ReferenceLayers.Split(model, e, parts, services);
                // Split returns the same list when it changes nothing. Only then is the
                // SharedInstance kept, because split parts no longer match the shared body.
                if (!ReferenceEquals(shaped, parts)) return new ElementGeometry(shaped, Plan2d.Has(e) ? Plan2d.PlanItems(e) : null);
            }
            return new ElementGeometry(parts, Plan2d.Has(e) ? Plan2d.PlanItems(e) : null, null, null, new SharedInstance(shared, xf));
        }
        if (e.Attrs[Key] is not JsonObject body_) return null;
        var own = _shared.GetValue(body_, body => Parts(body));
        if (!layers) return new ElementGeometry(own, Plan2d.Has(e) ? Plan2d.PlanItems(e) : null);
        // The split is cached per stored body object together with the layers, direction and sense
        // it was split by. Its entry lives as long as that JsonObject; replacing the object or
        // changing the layers gives a fresh split.
        var set = ReferenceLayers.Of(model, e);
        object[] refs = set is null ? [] : [.. set.Layers, set.Direction, set.Negative];
        if (!_layered.TryGetValue(body_, out var split_) || !split_.Layers.SequenceEqual(refs))
        {
            split_ = new LayeredParts(ReferenceLayers.Split(model, e, own, services), refs);
            _layered.AddOrUpdate(body_, split_);
        }
        return new ElementGeometry(split_.Parts,
            Plan2d.Has(e) ? Plan2d.PlanItems(e) : null);
    }

    /// Split cache, keyed by the stored body.
    private static readonly ConditionalWeakTable<JsonObject, LayeredParts> _layered = new();
    /// <summary>
    /// The list is wrapped because the cache's value must be a reference type it can hold weakly
    /// alongside the key.
    /// </summary>
    private sealed record LayeredParts(IReadOnlyList<GeometryPart> Parts, object[] Layers);

    /// Parts cache, keyed by the stored body.
    private static readonly ConditionalWeakTable<JsonObject, List<GeometryPart>> _shared = new();

    /// <summary>The cached read of a body's parts.</summary>
    public static IReadOnlyList<GeometryPart> PartsOf(JsonObject body) => _shared.GetValue(body, b => Parts(b));
    /// <summary>The body a shared entity holds — its own parts.</summary>
    public static IReadOnlyList<GeometryPart> SharedParts(Entity shared)
        => shared.Attrs[Key] is JsonObject b ? _shared.GetValue(b, b => Parts(b)) : [];
    /// <summary>A body under a twelve-number matrix (3x3 rotation, then translation) — what reads a shared body
    /// at a reference. Orthonormal, right-handed matrices only rotate the face normals.</summary>
    public static Solid Place(Solid s, double[] m)
    {
        var v = new Vec3[s.Vertices.Length];
        for (int i = 0; i < v.Length; i++) v[i] = Apply(m, s.Vertices[i]);
        var x = new Vec3(m[0], m[1], m[2]); var y = new Vec3(m[3], m[4], m[5]); var z = new Vec3(m[6], m[7], m[8]);
        // With an identity rotation only the translation moves vertices, so faces and normals are
        // reused as they are.
        if ((x - new Vec3(1, 0, 0)).Length < 1e-9 && (y - new Vec3(0, 1, 0)).Length < 1e-9 && (z - new Vec3(0, 0, 1)).Length < 1e-9)
            return s with { Vertices = v };   // identity — the common case
        // Unit axes that are mutually perpendicular, with a positive triple product (no
        // mirroring), keep face planes and winding. Only the normals need rotating.
        bool orthonormal = Math.Abs(x.Length - 1) < 1e-6 && Math.Abs(y.Length - 1) < 1e-6 && Math.Abs(z.Length - 1) < 1e-6
            && Math.Abs(Vec3.Dot(x, y)) < 1e-6 && Math.Abs(Vec3.Dot(y, z)) < 1e-6 && Math.Abs(Vec3.Dot(x, z)) < 1e-6
            && Vec3.Dot(Vec3.Cross(x, y), z) > 0;
        return orthonormal ? s with
        {
            Vertices = v,
            Faces = s.Faces.Select(f => { return f with { Normal = x * f.Normal.X + y * f.Normal.Y + z * f.Normal.Z }; }).ToArray(),
        } : SolidBuilder.Transform(s, p => Apply(m, p));
    }

    /// A triangle mesh as planar faces — face indices walked in threes, out-of-range and degenerate ones dropped.
    private static Solid FaceSolid(double[] v, int[] t)
    {
        // A trailing one or two numbers that do not make a full point are ignored, as are leftover
        // indices below.
        var vs = new Vec3[v.Length / 3];
        for (int i = 0; i < vs.Length; i++) vs[i] = new Vec3(v[3 * i], v[3 * i + 1], v[3 * i + 2]);
        var fs = new List<Face>(t.Length / 3);
        for (int i = 0; i + 2 < t.Length; i += 3)
        {
            var (a, b, c) = (t[i], t[i + 1], t[i + 2]);
            if (a < 0 || b < 0 || c < 0 || a >= vs.Length || b >= vs.Length || c >= vs.Length) continue;
            var n = Vec3.Cross(vs[b] - vs[a], vs[c] - vs[a]);
            // Triangles with near-zero area have no usable normal and are skipped.
            if (n.Length < 1e-14) continue;
            fs.Add(new Face(new[] { a, b, c }, Array.Empty<int[]>(), n.Normalized(), null));
        }
        return new Solid(vs, [.. fs], null);
    }

    /// Meshes above this many triangles are kept as read and turned into faces only when asked for.
    private const int MeshFrom = 100000;

    /// <summary>The attributes only the export reads.</summary>
    public static readonly string[] ExportOnly = [UncutKey, OpeningsKey];

    /// <summary>A part's own material, and nothing else.</summary>
    private static string? MaterialOf(JsonObject p) => (string?)p["material"] is { Length: > 0 } s ? s : null;

    private static List<GeometryPart> Parts(JsonObject body)
    {
        var parts = new List<GeometryPart>();
        if (body["parts"] is not JsonArray arr) return parts;
        foreach (var p in arr.OfType<JsonObject>())
        {
            var (v, t) = ReadPart(p);
            // Above MeshFrom triangles the solid is built lazily, and the delegate captures the
            // raw arrays read here.
            if (t.Length / 3 > MeshFrom)
            {
                // Kept as read, not rebuilt: the solid is only built from the triangles when something asks for it.
                string name = (string?)p["name"] ?? "Body", color = (string?)p["color"] ?? "#c9ced6";
                // The part id counts parts already added, so skipped parts leave no gaps in the
                // numbering.
                parts.Add(new GeometryPart(name, color, (v, t), () => FaceSolid(v, t), MaterialOf(p), $"part:{parts.Count}"));
                continue;
            }
            var vs = new Vec3[v.Length / 3];
            for (int i = 0; i < vs.Length; i++) vs[i] = new Vec3(v[3 * i], v[3 * i + 1], v[3 * i + 2]);
            var tris = new List<(int, int, int)>(t.Length / 3);
            for (int i = 0; i + 2 < t.Length; i += 3)
                if (t[i] >= 0 && t[i + 1] >= 0 && t[i + 2] >= 0 && t[i] < vs.Length && t[i + 1] < vs.Length && t[i + 2] < vs.Length)
                    tris.Add((t[i], t[i + 1], t[i + 2]));
            // The mesh is rebuilt into a solid per part, not per element.
            Solid? solid = null;
            // The rebuild may throw InvalidOperationException; that case, and an empty result,
            // fall through to plain triangle faces.
            try { solid = SolidFromMesh.Build(vs, tris); }
            catch (InvalidOperationException) { /* keep the triangles below */ }
            if (solid is { Faces.Length: > 0 }) parts.Add(new GeometryPart((string?)p["name"] ?? "Body", (string?)p["color"] ?? "#c9ced6", solid, MaterialOf(p), $"part:{parts.Count}"));
            else
            {
                // No rebuild — keep the triangles as planar faces.
                var fs = new List<Face>();
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var (a, b, c) = (t[i], t[i + 1], t[i + 2]);
                    if (a < 0 || b < 0 || c < 0 || a >= vs.Length || b >= vs.Length || c >= vs.Length) continue;
                    var n = Vec3.Cross(vs[b] - vs[a], vs[c] - vs[a]);
                    if (n.Length < 1e-14) continue;
                    fs.Add(new Face(new[] { a, b, c }, Array.Empty<int[]>(), n.Normalized(), null));
                }
                // A part with no valid triangle is dropped entirely.
                if (fs.Count > 0) parts.Add(new GeometryPart((string?)p["name"] ?? "Body", (string?)p["color"] ?? "#c9ced6", new Solid(vs, [.. fs], null), MaterialOf(p), $"part:{parts.Count}"));
            }
        }
        return parts;
    }
}

/// <summary>
/// What a model layer contributes to storeys it doesn't own, as copies of its entities.
/// </summary>
public interface IStoreyCopy
{
    /// <summary>What enters on <paramref name="e"/>'s storey.</summary>
    IEnumerable<Entity> Riders(IModelView m, Entity e) => [];
    /// <summary>Attribute keys the storey-copy pass links for this layer's type. Empty when the layer follows none.</summary>
    IEnumerable<string> RelationKeys => [];
    /// <summary>A rider just entered the edit flow.</summary>
    void Copied(ICommandContext ctx, StoreyCopyStep step) { }
}
