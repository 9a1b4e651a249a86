using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Bodies from a script: the shape is given as a mesh or as planar faces, stored once in
/// the model's shared store and placed by the element. The placement we keep is the
/// element's <i>anchor</i>; the boundary representation is in anchor coordinates.
///
/// A body is driven by its script: editing such an element here is refused.
/// </summary>
public static class ExternalBodies
{
    /// <summary>Who made the body (the script's file name).</summary>
    public const string OwnerKey = "owner";

    /// <summary>The element's object-level attributes a script passes to an IFC export.</summary>
    public const string ExtraKey = "externalAttrs";

    /// <summary>The hash under which a shape sits in the model's shared store.</summary>
    public const string HashKey = "contentHash";

    /// <summary>The owner of a body whose script gives no name.</summary>
    public const string DefaultOwner = "script";

    /// <summary>The most triangles a body may have: refuse more.</summary>
    public const int MaxTriangles = 2_000_000;

    public const int MaxParts = 1000;

    /// <summary>Every coordinate is within 10 km of the project's origin: measures, not far views.</summary>
    public const double MaxCoordinate = 10_000;

    /// <summary>How far a face's points may lie off its plane (after scaling to metres): a millimetre.</summary>
    public const double Planarity = 0.001;

    /// <summary>The message when somebody tries to drive a file-made body from the elements.</summary>
    public const string Refused = "This shape is made by a script; change it in the script, or move, rotate or cut it here.";

    private static readonly double[] Identity = [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0];

    /// <summary>
    /// A body counts as script-made only if it has an owner value and a stored body.
    /// </summary>
    public static bool IsOwned(Entity e) =>
        e.Attrs[ExternalBodies.OwnerKey] is JsonValue && StoredBodies.Has(e);

    public static void Register(IModuleRegistry r)
    {
        r.Command("element.createBody", "Create body",
            (ctx, a) => Create(ctx, a!));
        r.Command("element.setBody", "Set body",
            (ctx, a) => Set(ctx, a!));
        r.Service<IDrivenElements>(new Guard());
    }

    private static JsonNode? Create(ICommandContext ctx, JsonObject a)
    {
        List<string> notes = [];
        var cls = ((string?)a["ifcClass"])?.Trim();
        var resolved = IfcElementClasses.Resolve(cls);
        if (resolved == null)
        {
            resolved = "IfcBuildingElementProxy";
            if (!string.IsNullOrEmpty(cls))
                notes.Add($"„{cls}” is not an IFC element class: the element is an {resolved}.");
        }
        var storey = StoreyFrom(ctx, a["storey"] ?? a["storeyId"]);
        // A given GlobalId must be free, whether among elements or relationships. Without one, a
        // new id is made.
        var pinned = (((string?)a["globalId"])?.Trim()) is { Length: > 0 } gid ? Pinned(ctx.Model, gid) : ctx.NewId();
        var units = UnitsOf(a["units"]);
        var body = Read(a["body"], units);
        var xf = PlacementOf(a["placement"], units) ?? Identity;
        var (shared, hash) = SharedFor(ctx, body);
        JsonObject attrs = new() { ["bodyOf"] = shared, ["xf"] = StoredBodies.WriteXf(xf) };
        // An owner name longer than 300 characters, or a blank one, is replaced by DefaultOwner.
        attrs[OwnerKey] = (((string?)a[OwnerKey])?.Trim()) is { Length: > 0 and <= 300 } o ? o : DefaultOwner;
        if (a["attrs"] is JsonObject extra)
            // every other object-level attribute a script gives stays on the element
            attrs[ExternalBodies.ExtraKey] = extra.DeepClone();
        // The default name is the class without its "Ifc" prefix: IfcWall becomes "Wall".
        var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : resolved[3..];
        Entity element = new(pinned, resolved, name, attrs);
        ctx.Add(element);
        Spatial.Contain(ctx, storey.Id, element.Id);
        if ((string?)a["type"] is { Length: > 0 } kind)
        {
            // a driven element defines one kind: an element type of this project, or a
            // class described as a type
            var t = (ctx.Model.Get(kind) ?? throw new CommandException($"There is no type {kind}."));
            // An element's class counts as a type if the schema describes it as one, or if its
            // name ends in "Type".
            if (ctx.Describe(t.Class)?.Kind != "type" && !t.Class.EndsWith("Type", StringComparison.Ordinal))
                throw new CommandException($"„{t.Name}” is not a type.");
            ctx.Relate("IfcRelDefinesByType", t.Id, element.Id);
        }
        if ((string?)a["material"] is { Length: > 0 } mat)
        {
            // and a material: of this project, or made now
            var m = ctx.Model.Get(mat) is { Class: "IfcMaterial" } known ? known : Materials.Ensure(ctx, mat);
            ctx.Relate("IfcRelAssociatesMaterial", m.Id, element.Id);
        }
        return Result(element.Id, shared, hash, body, notes);
    }

    private static JsonNode? Set(ICommandContext ctx, JsonObject a)
    {
        var id = (string?)a["id"] ?? throw new CommandException("Which element? (id)");
        Entity current = ctx.Model.Get(id) ?? throw new CommandException($"There is no {id}.");
        // Only elements that carry an owner and a stored body may be reshaped here.
        if (!IsOwned(current)) throw new CommandException($"„{current.Name}” was not made by a script: its body is not set from outside.");
        var units = UnitsOf(a["units"]);
        var body = Read(a["body"], units);
        // keep the element's place unless a new one comes
        var xf = PlacementOf(a["placement"], units) ?? (StoredBodies.InstanceOf(current) is { } placed ? placed.Item2 : Identity);
        // The old record is read before Replace, while the element still points to it.
        var old = StoredBodies.InstanceOf(current)?.Item1;
        var (shared, hash) = SharedFor(ctx, body);
        JsonObject attrs = current.CloneAttrs();
        // Any body held on the element itself is dropped, so that only bodyOf describes the shape.
        attrs.Remove("body");
        attrs["bodyOf"] = shared;
        attrs["xf"] = StoredBodies.WriteXf(xf);
        ctx.Replace(current.With(attrs: attrs));
        // a changed shape orphans its old copy in the store
        if (old != null && old != shared && !ctx.Model.Entities.Any(x => x.Str("bodyOf") == old))
            ctx.Remove(old);
        return Result(current.Id, shared, hash, body, []);
    }

    private static JsonObject Result(string id, string shared, string hash, Body body, IEnumerable<string> notes) => new()
    {
        ["id"] = id,
        ["shared"] = shared,
        ["hash"] = hash,
        ["closed"] = body.Closed,
        ["triangles"] = body.Triangles,
        ["notes"] = new JsonArray([.. notes.Concat(body.Notes).Select(n => (JsonNode)n)])
    };

    private static Entity StoreyFrom(ICommandContext ctx, JsonNode? n)
    {
        var s = (string?)n;
        // With no storey given, a storey is made or found, so the element always has a container.
        if (s is not { Length: > 0 }) return Spatial.EnsureStorey(ctx);
        if (ctx.Model.Get(s) is { Class: "IfcBuildingStorey" } id) return id;
        // Otherwise the text is matched against storey names, ignoring case, and the first match
        // is used.
        return Spatial.Storeys(ctx.Model).FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase))
               ?? throw new CommandException($"There is no storey „{s}”.");
    }

    /// <summary>A GlobalId the project keeps (re-running a script edits its element).</summary>
    private static string Pinned(IModelView m, string gid)
    {
        if (!GlobalId.IsValid(gid))
            throw new CommandException($"„{gid}” is not an IFC GlobalId (22 characters of 0-9, A-Z, a-z, _ and $, the first 0-3).");
        if (m.Get(gid) is { } taken) throw new CommandException($"The GlobalId {gid} is taken by „{taken.Name}”.");
        if (m.GetRelation(gid) != null) throw new CommandException($"The GlobalId {gid} is taken by a relationship.");
        return gid;
    }

    /// <summary>A new shared record for a body, or the one there is already (same hash, same record).</summary>
    private static (string shared, string hash) SharedFor(ICommandContext ctx, Body body)
    {
        JsonObject stored = StoredBodies.Write(body.Parts.Select(p => (p.Name, p.Color, (IReadOnlyList<Vec3>)p.Vertices, (IReadOnlyList<(int, int, int)>)p.Triangles)));
        // The hash covers the serialised stored form, after welding and unit scaling. The same
        // shape given in mm and in m therefore shares one record.
        var hash = Hashes.Sha256Hex(stored.ToJsonString());
        // When the hash matches, the existing record is reused, so two elements can point to the
        // same shared body.
        var existing = ctx.Model.OfClass("ZensarenSharedBody").FirstOrDefault(x => x.Str(HashKey) == hash);
        if (existing != null) return (existing.Id, hash);
        Entity shared = new(ctx.NewId(), "ZensarenSharedBody", "Script body (shared)",
            new JsonObject { ["body"] = stored, [HashKey] = hash, ["source"] = DefaultOwner });
        ctx.Add(shared);
        return (shared.Id, hash);
    }

    /// <summary>What one body unit is in metres: "m", "cm" or "mm" (default m).</summary>
    public static double UnitsOf(JsonNode? n) => (((string?)n)?.Trim().ToLowerInvariant()) switch
    {
        null or "" or "m" => 1,
        "mm" => 0.001,
        "cm" => 0.01,
        var u => throw new CommandException($"„{u}” is not a unit a body is given in (m, cm or mm).")
    };

    /// <summary>
    /// A placement the way scripts state it: a 4×4 matrix (16 numbers or 4 rows of 4)
    /// that puts child coordinates into the parent's, or {at: [x, y] or [x, y, z], angle: degrees}
    /// counter-clockwise in plan. Null when none is given; a bad one is refused.
    /// </summary>
    public static double[]? PlacementOf(JsonNode? n, double scale = 1)
    {
        switch (n)
        {
            case null:
                return null;
            case JsonObject o:
                {
                    var p = o["at"] is JsonArray at ? Numbers(at, "placement.at") : new double[3];
                    if (p.Length is not (2 or 3)) throw new CommandException("placement.at is [x, y] or [x, y, z].");
                    var degrees = Zensaren.Model.Json.Number(o["angle"]) ?? 0;
                    if (!double.IsFinite(degrees)) throw new CommandException("placement.angle must be a number.");
                    double rad = degrees * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
                    return Checked(
                    [
                        cos, sin, 0, -sin, cos, 0, 0, 0, 1,
                        p[0] * scale, p[1] * scale, (p.Length > 2 ? p[2] : 0) * scale
                    ]);
                }
            case JsonArray m:
                // [[r00 r01 r02 t0],[r10 r11 r12 t1],[r20 r21 r22 t2],[0 0 0 1]] or its 16
                // numbers: t lives in the unit scripts use for coordinates
                double[] values = m.Count == 4 && m.All(r => r is JsonArray)
                    ? [.. m.SelectMany(r => Numbers((JsonArray)r!, "placement"))] : Numbers(m, "placement");
                if (values.Length != 16) throw new CommandException("A placement matrix has 16 numbers (4 rows of 4).");
                if (Math.Abs(values[12]) > 1e-9 || Math.Abs(values[13]) > 1e-9
                    || Math.Abs(values[14]) > 1e-9 || Math.Abs(values[15] - 1) > 1e-9)
                    throw new CommandException("A placement matrix's last row is 0 0 0 1.");
                return Checked(
                [
                    values[0], values[4], values[8], values[1], values[5], values[9],
                    values[2], values[6], values[10], values[3] * scale, values[7] * scale, values[11] * scale
                ]);
        }
        throw new CommandException("A placement is a 4×4 matrix or {at, angle}.");
    }

    private static double[] Checked(double[] xf)
    {
        // The triple product of the three axes is the determinant. Near zero, the placement would
        // squash the body into a plane or a line.
        if (Math.Abs(Vec3.Dot(Vec3.Cross(new(xf[0], xf[1], xf[2]), new(xf[3], xf[4], xf[5])),
                new(xf[6], xf[7], xf[8]))) <= 1e-12)
            throw new CommandException("The placement flattens the body (its matrix has no inverse).");
        // Only the translation is bounded here; the points themselves are checked one by one in
        // Point.
        if (Math.Abs(xf[9]) > MaxCoordinate || Math.Abs(xf[10]) > MaxCoordinate || Math.Abs(xf[11]) > MaxCoordinate)
            throw new CommandException($"The placement is more than {MaxCoordinate / 1000:0} km from the project's origin.");
        return xf;
    }

    private static double[] Numbers(JsonArray a, string what)
    {
        double[] v = new double[a.Count];
        for (var k = 0; k < a.Count; k++)
            if (Zensaren.Model.Json.Number(a[k]) is not { } x || !double.IsFinite(x))
                throw new CommandException($"{what}: item {k} is not a number.");
            else v[k] = x;
        return v;
    }

    /// <summary>
    /// A body from its JSON: parts as faces (planar loops) or as positions and indices.
    /// `scale` is what one body unit is in metres (0.001 for a mesh in millimetres): lengths
    /// scale by it, angles don't (cf. <see cref="UnitsOf"/>).
    /// </summary>
    public static Body Read(JsonNode? n, double scale = 1)
    {
        if (n is not JsonObject o) throw new CommandException("The body is missing: {positions, indices}, {faces} or {parts}.");
        // Without "parts", the object itself is read as the only part. Entries in "parts" that are
        // not objects are skipped, so a list of only such entries counts as empty.
        var parts = (o["parts"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [o];
        if (parts.Count == 0) throw new CommandException("The body has no parts.");
        if (parts.Count > ExternalBodies.MaxParts) throw new CommandException($"A body has at most {ExternalBodies.MaxParts} parts.");
        List<Part> read = [];
        var total = 0;
        for (var k = 0; k < parts.Count; k++)
        {
            var p = parts[k];
            var name = ((string?)p["name"])?.Trim() is { Length: > 0 } nm ? nm : parts.Count == 1 ? "Body" : $"Part {k + 1}";
            // A colour that is not exactly #rrggbb gets the default grey, and a valid one is
            // lowercased.
            var color = (string?)p["color"] is { } c && Regex.IsMatch(c, "^#[0-9a-fA-F]{6}$") ? c.ToLowerInvariant() : "#c9ced6";
            (List<Vec3> raw, List<(int a, int b, int c)> tris) = p["faces"] is JsonArray faces && p["vertices"] == null
                ? Faces(faces, name, scale) : Mesh(p, name, scale);
            total += tris.Count;
            // The limit applies to the running total across all parts, counted before welding.
            if (total > ExternalBodies.MaxTriangles) throw new CommandException($"A body has at most {ExternalBodies.MaxTriangles:N0} triangles.");
            // Zero-area triangles are already gone by this point, so a part made only of them is
            // refused.
            if (tris.Count == 0) throw new CommandException($"{name} has no triangle with an area.");
            read.Add(Weld(name, color, raw, tris));
        }
        var closed = read.All(IsClosed);
        List<string> notes = [];
        if (!closed) notes.Add("The body is not closed (an edge not shared by exactly two faces): it is drawn and exported, its volume is not measured.");
        return new(read, closed, total, notes);
    }

    /// <summary>A mesh part: {positions, indices} with three numbers a point and three point numbers a triangle; flat lists or rows.</summary>
    private static (List<Vec3> v, List<(int, int, int)> t) Mesh(JsonObject p, string name, double scale)
    {
        JsonArray? positions = (p["positions"] ?? p["vertices"]) as JsonArray, indices;
        if (positions == null || (indices = (p["indices"] ?? p["triangles"] ?? p["faces"]) as JsonArray) == null)
            throw new CommandException($"{name}: a mesh is {{positions: [x, y, z, …], indices: [a, b, c, …]}}.");
        JsonArray pos = Flat(positions, name), idx = Flat(indices, name);
        if (pos.Count % 3 != 0) throw new CommandException($"{name}: positions hold x, y, z for each point ({pos.Count} numbers).");
        if (idx.Count % 3 != 0) throw new CommandException($"{name}: indices hold three points for each triangle ({idx.Count} numbers).");
        // This check comes before any triangle is built, so an oversized index list is refused
        // without allocating for it.
        if (idx.Count / 3 > ExternalBodies.MaxTriangles) throw new CommandException($"A body has at most {ExternalBodies.MaxTriangles:N0} triangles.");
        var coords = Numbers(pos, name + ": positions");
        List<Vec3> v = new(coords.Length / 3);
        for (var k = 0; k < coords.Length; k += 3) v.Add(Point(coords[k] * scale, coords[k + 1] * scale, coords[k + 2] * scale, name));
        List<(int, int, int)> t = new(idx.Count / 3);
        int Ix(int i)
        {
            // An index must be a whole number within the point list; 2.5, -1 or v.Count are
            // refused.
            if (Zensaren.Model.Json.Number(idx[i]) is not { } u || u != Math.Floor(u) || u < 0 || u >= v.Count)
                throw new CommandException($"{name}: index {i} ({idx[i]?.ToJsonString()}) names no point (there are {v.Count}).");
            return (int)u;
        }
        for (var k = 0; k < idx.Count; k += 3)
        {
            var (a, b, c) = (Ix(k), Ix(k + 1), Ix(k + 2));
            // Zero-area triangles are dropped silently, with no note.
            if (Vec3.Cross(v[b] - v[a], v[c] - v[a]).Length >= 1e-14) t.Add((a, b, c));
        }
        return (v, t);
    }

    /// <summary>Rows flattened: a list of [x, y, z] becomes one list of numbers.</summary>
    private static JsonArray Flat(JsonArray a, string name)
    {
        // Only the first item is looked at: a list that starts with a row is treated as all rows.
        // An empty list is passed through unchanged.
        if (a.Count == 0 || a[0] is not JsonArray) return a;
        JsonArray flat = [];
        foreach (var row in a)
        {
            if (row is not JsonArray r || r.Count != 3)
                throw new CommandException($"{name}: each row of a mesh's lists holds three numbers.");
            foreach (var item in r) flat.Add(item?.DeepClone());
        }
        return flat;
    }

    /// <summary>Faces: each a planar {outer, holes?} of points, triangulated.</summary>
    private static (List<Vec3> v, List<(int, int, int)> t) Faces(JsonArray faces, string name, double scale)
    {
        List<Vec3> v = [];
        List<(int, int, int)> t = [];
        for (var f = 0; f < faces.Count; f++)
        {
            var face = (faces[f] as JsonObject) ?? throw new CommandException($"{name}: face {f} is {{outer, holes?}}.");
            List<Vec3> outer = Loop(face["outer"], $"{name}, face {f}", scale);
            List<JsonNode?> drawn = face["holes"] as JsonArray is { } h ? [.. h] : [];
            List<List<Vec3>> holes = [.. drawn.Select((x, k) => Loop(x, $"{name}, face {f}, hole {k}", scale))];
            var normal = VecMath.NewellNormal(outer);
            if (normal.Length < 1e-12) throw new CommandException($"{name}: face {f} has no area.");
            normal = normal.Normalized();
            // Distances to the plane are measured from the first outer point, along the Newell
            // normal.
            var pole = outer[0];
            foreach (var p in outer.Concat(holes.SelectMany(x => x)))
                if (Math.Abs(Vec3.Dot(p - pole, normal)) > ExternalBodies.Planarity)
                    // metres, whatever units the script gave
                    throw new CommandException($"{name}: face {f} is not planar (a point {Math.Abs(Vec3.Dot(p - pole, normal)) * 1000:0.#} mm off its plane).");
            // Every face appends its own copies of its points. Shared corners are only merged
            // later, in Weld.
            var at = v.Count;
            v.AddRange(outer);
            // The outer loop keeps the order it was given in, which is also the order the normal
            // is taken from.
            var o = Enumerable.Range(at, outer.Count).ToArray();
            var holeIdx = new int[holes.Count][];
            for (var k = 0; k < holes.Count; k++)
            {
                holeIdx[k] = Enumerable.Range(v.Count, holes[k].Count).ToArray();
                v.AddRange(holes[k]);
            }
            t.AddRange(Triangulator.Face(v, o, holeIdx, normal, 1e-14));
        }
        return (v, t);
    }

    /// <summary>A loop: three or more points.</summary>
    private static List<Vec3> Loop(JsonNode? n, string what, double scale)
    {
        if (n is not JsonArray a || a.Count < 3) throw new CommandException($"{what}: a loop is at least three points [x, y, z].");
        List<Vec3> v = new(a.Count);
        for (var k = 0; k < a.Count; k++)
        {
            if (a[k] is not JsonArray p || p.Count != 3) throw new CommandException($"{what}: point {k} is not [x, y, z].");
            var c = Numbers(p, what);
            v.Add(Point(c[0] * scale, c[1] * scale, c[2] * scale, what));
        }
        return v;
    }

    private static Vec3 Point(double x, double y, double z, string what)
    {
        if (Math.Abs(x) > ExternalBodies.MaxCoordinate || Math.Abs(y) > ExternalBodies.MaxCoordinate || Math.Abs(z) > ExternalBodies.MaxCoordinate)
            throw new CommandException($"{what}: a point lies more than {ExternalBodies.MaxCoordinate / 1000:0} km from the origin; bodies are in metres.");
        return new(x, y, z);
    }

    /// <summary>Weld coincident points (measure scale) and drop degenerate triangles.</summary>
    private static Part Weld(string name, string color, List<Vec3> v, List<(int a, int b, int c)> t)
    {
        Dictionary<(long, long, long), int> map = [];
        List<Vec3> vertices = [];
        int[] remap = new int[v.Count];
        for (var k = 0; k < v.Count; k++)
        {
            var p = v[k];
            // Points snap to a grid of 1/MaxCoordinate metres (0.1 mm): 1.23456 m becomes key
            // 12346 and is stored back as 1.2346 m. Points closer than the grid step mostly share
            // a key, but two points straddling a rounding boundary can still land apart.
            var key = ((long)Math.Round(p.X * ExternalBodies.MaxCoordinate), (long)Math.Round(p.Y * ExternalBodies.MaxCoordinate), (long)Math.Round(p.Z * ExternalBodies.MaxCoordinate));
            if (!map.TryGetValue(key, out var i))
            {
                map[key] = i = vertices.Count;
                vertices.Add(new(key.Item1 / ExternalBodies.MaxCoordinate, key.Item2 / ExternalBodies.MaxCoordinate, key.Item3 / ExternalBodies.MaxCoordinate));
            }
            remap[k] = i;
        }
        List<(int, int, int)> tris = new(t.Count);
        foreach (var (a0, b0, c0) in t)
        {
            var (a, b, c) = (remap[a0], remap[b0], remap[c0]);
            // Welding can merge two corners of a triangle; such a triangle is dropped here rather
            // than kept as a sliver, so closedness is judged on the welded mesh.
            if (a == b || b == c || a == c) continue;
            if (Vec3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).Length >= 1e-14) tris.Add((a, b, c));
        }
        return new(name, color, vertices, tris);
    }

    public sealed record Part(string Name, string Color, List<Vec3> Vertices, List<(int, int, int)> Triangles);

    public sealed record Body(IReadOnlyList<Part> Parts, bool Closed, int Triangles, IReadOnlyList<string> Notes);

    /// <summary>
    /// The base quantities of a script body: volumes when the body is closed, its surface
    /// area, and the extent of its bounding box.
    /// </summary>
    public static IReadOnlyList<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        if (g == null || g.Parts.Count == 0) return [];
        var solids = g.Parts.Select(p => p.Solid).ToList();
        var closed = HasClosedBody(e, m);
        // Surface area is given whether or not the body is closed.
        var area = solids.Sum(s => Measure.SurfaceArea(s));
        // Solids that have no bounds are left out. If none has bounds, no extents are reported.
        var boxes = solids.Select(s => Measure.Bounds(s)).OfType<(Vec3 Min, Vec3 Max)>().ToList();
        List<Quantity> q = [];
        // Volume is only measured for a closed body; net and gross volumes are the same value.
        if (closed)
        {
            var volume = solids.Sum(s => Measure.Volume(s));
            q.Add(new("NetVolume", volume, "VOLUME", "Net volume"));
            q.Add(new("GrossVolume", volume, "VOLUME", "Gross volume"));
        }
        q.Add(new("NetSurfaceArea", area, "AREA", "Surface area"));
        if (boxes.Count > 0)
        {
            var min = new Vec3(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z));
            var max = new Vec3(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z));
            // Extents are taken from the box around all parts together, along the stored axes.
            q.Add(new("Length", max.X - min.X, "LENGTH", "Length (x)"));
            q.Add(new("Width", max.Y - min.Y, "LENGTH", "Width (y)"));
            q.Add(new("Height", max.Z - min.Z, "LENGTH", "Height"));
        }
        return [new("BaseQuantities", q)];
    }

    /// <summary>Whether the body stored under the element is shut.</summary>
    public static bool HasClosedBody(Entity e, IModelView m)
    {
        // The shape is read from the shared record the element points to, falling back to a body
        // held on the element itself.
        var stored = (StoredBodies.InstanceOf(e) is { } inst ? m.Get(inst.Item1)?.Attrs["body"] : e.Attrs["body"]) as JsonObject;
        return stored != null && ClosedStored(stored);
    }

    private static readonly ConditionalWeakTable<JsonObject, object?> _closed = new();

    /// <summary>A stored body's closedness, worked out once per record.</summary>
    private static bool ClosedStored(JsonObject stored) => (bool)_closed.GetValue(stored,
        static s =>
        {
            // Only the index lists matter for closedness, so the parts are rebuilt with empty
            // names and no vertices.
            foreach (var obj in (s["parts"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var ix = StoredBodies.ReadPart(obj).Item2;
                List<(int, int, int)> tris = [];
                for (var k = 0; k + 2 < ix.Length; k += 3) tris.Add((ix[k], ix[k + 1], ix[k + 2]));
                if (!IsClosed(new Part("", "", [], tris))) return false;
            }
            return true;
        })!;

    /// <summary>True when every directed edge has its mirror: each edge in the count of two triangles, one per direction.</summary>
    private static bool IsClosed(Part p)
    {
        Dictionary<(int, int), int> edges = [];
        foreach (var (a0, b0, c0) in p.Triangles)
        {
            (int, int)[] ring = [(a0, b0), (b0, c0), (c0, a0)];
            foreach (var (u, w) in ring)
                edges[(u, w)] = edges.GetValueOrDefault((u, w)) + 1;
        }
        foreach (var ((u, w), n) in edges)
            if (n != 1 || edges.GetValueOrDefault((w, u)) != 1) return false;
        // A part with no edges at all is not counted as closed.
        return edges.Count > 0;
    }

    /// <summary>Refuses plain element edits of a script's body.</summary>
    private sealed class Guard : IDrivenElements
    {
        public bool Drives(IModelView m, Entity e) => ExternalBodies.IsOwned(e);

        public void Before(ICommandContext ctx, DrivenEdit edit, DrivenOutcome outcome)
        {
            // Only element.update is refused; other edits, such as move, rotate or cut, go
            // through.
            if (edit.Command == "element.update")
                throw new CommandException(Refused);
        }
    }
}
