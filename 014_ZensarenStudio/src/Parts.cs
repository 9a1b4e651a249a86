using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// The parts library: a part is a <c>ZensarenSolidType</c> whose <c>def</c> is a small JSON recipe - named parameters
/// and bodies (an outline or a sketch on a plane, extruded as deep as a formula says). Placed instances link their
/// type by <c>IfcRelDefinesByType</c>, so an edit of the type flows to all of them, and they are
/// <c>IfcBuildingElementProxy</c> entities. Body sets are cached per (definition, values).
public static class Parts
{
    public const string TypeClass = "ZensarenSolidType";
    public const string InstanceClass = "IfcBuildingElementProxy";
    public const string Operation = "part";
    public const string FileFormat = "lapinpart";
    public const string FileExtension = ".lapinpart";
    public const int FileVersion = 1;

    /// The body cache's size in (definition, values) pairs.
    const int BodyCacheSize = 256;

    /// Three construction planes a body's sketch can be on, each in its own local coordinates (metres, right-handed).
    public static readonly string[] Planes = ["xy", "xz", "yz"];

    /// The kinds a parameter can take: a length, a plain number, an angle, a true/false switch, a text or a whole
    /// number.
    public static readonly string[] ParamKinds = ["length", "number", "angle", "bool", "text", "integer"];

    /// The bodies cached per definition (an entry goes with its definition).
    private static readonly ConditionalWeakTable<JsonObject, BodyCache> BodyCaches = new();

    /// A saved number as a JSON number rounded to six decimals.
    internal static JsonNode Num(double v) => JsonValue.Create(Math.Round(v, 6));

    /// A numeric JSON node, or null when the node is absent or holds no number. Booleans count: a switch answers
    /// its checkbox as one.
    private static double? Num(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<bool>(out var flag) ? (flag ? 1 : 0) : Json.Number(n);

    /// A switch's true/false in a JSON node, or null: <c>true</c>/<c>false</c>, never the numbers 1 and 0.
    private static bool? Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var flag) ? flag : null;

    /// <summary>
    /// Default is the numeric default, 0 when the default is absent or not a number. Source keeps
    /// the whole parameter object for later checks.
    /// </summary>
    private sealed record Param(string Key, string Label, string Kind, double Default, JsonObject Source);

    /// The definition's parameters, each as the kind, key, label and default the dialog reads.
    private static List<Param> Params(JsonObject def)
        => ((def["params"] as JsonArray) ?? []).OfType<JsonObject>().Select(p => new Param(
            (string?)p["key"]!, (string?)p["label"] ?? (string?)p["key"]!, (string?)p["kind"] ?? "length",
            Num(p["default"]) ?? 0, p)).ToList();

    /// A placed instance's values resolved into numbers to build with: the definition's parameters, the instance's
    /// own answers and the caller's <paramref name="over"/> for per-placement overrides. A problem in resolving them
    /// is a command's failure.
    public static Dictionary<string, double> Values(JsonObject def, JsonObject? own = null, JsonObject? over = null)
    {
        var resolved = PartParams.Resolve(def, own, over);
        // Only the first problem is reported.
        if (resolved.Problems.Count > 0) throw new CommandException(resolved.Problems.Values.First());
        return resolved.Numbers;
    }

    /// A dimension under the current values: a literal number, a parameter name, or an arithmetic formula over the
    /// names.
    internal static double Eval(JsonNode? n, IReadOnlyDictionary<string, double> values, string what)
    {
        // An absent dimension counts as 0. An absent depth therefore makes the body drop out, and
        // an absent corner ordinate sits on the axis.
        if (n is null) return 0;
        // A plain number is written out round-trip invariant, so the expression reader sees
        // exactly the stored value whatever the local culture is. A parameter name that has no
        // value fails the evaluation.
        var (x, error) = Expr.TryEval(n is JsonValue v && v.TryGetValue(out double k) ? k.ToString("R", CultureInfo.InvariantCulture) : n.ToString(),
                                      name => values.TryGetValue(name, out var found) ? (double?)found : null);
        return x is double value ? value : throw new CommandException($"{what}: {error}");
    }

    /// The in-plane basis of a construction plane: its xy local axes, and the world axis the third local axis maps to.
    private static (Vec3 U, Vec3 V, Vec3 Heading) Frame(string plane) => plane switch
    {
        "xz" => (Vec3.UnitX, Vec3.UnitZ, new Vec3(0, 1, 0)),
        "yz" => (new Vec3(0, 1, 0), Vec3.UnitZ, Vec3.UnitX),
        _ => (Vec3.UnitX, new Vec3(0, 1, 0), Vec3.UnitZ),
    };

    /// <summary>
    /// Unnamed bodies are named by their position counting from 1, and entries that are not objects
    /// still take up a number.
    /// </summary>
    internal static string BodyName(JsonObject b, int i)
        => (string?)b["name"] is { Length: > 0 } s ? s : $"Body {i}";

    /// The definition's bodies built at <paramref name="values"/> (unplaced, type-local, metres), keeping each one's
    /// name. The outline points and the offsets are formulas like the depth.
    public static List<(string Name, string? Material, Solid Solid)> Bodies(JsonObject def, IReadOnlyDictionary<string, double> values)
    {
        var solids = new List<(string, string?, Solid)>();
        var i = 0;
        foreach (var b in (def["bodies"] as JsonArray) ?? [])
        {
            if (b is not JsonObject body) continue;
            var name = BodyName(body, ++i);
            Vec3 Offset(JsonNode? o) => o is JsonArray a && a.Count == 3
                ? new(Eval(a[0], values, name), Eval(a[1], values, name), Eval(a[2], values, name)) : default;
            // A body switched off (When false): it simply makes no solid.
            if (body["when"] is { } when && Eval(when, values, name + "'s condition") == 0) continue;
            var off = Offset(body["offset"]);
            List<Vec3> ring; List<IReadOnlyList<Vec3>> holes; Vec3 normal;
            if (body["sketch"] is not null)
            {
                // A body on a sketch: the sketch's profile on its plane, moved by the sketch's own offset as well.
                var (plane, path, outline, holeRings) = PartSketches.Profile(def, body, values, name);
                var (su, sv, heading) = Frame(plane);
                // A sketch body is moved by both the body's own offset and the sketch's offset,
                // added together.
                off += Offset(path);
                normal = heading;
                Vec3 At(Vec2 p) => off + su * p.X + sv * p.Y;
                ring = outline.Select(At).ToList();
                holes = holeRings.Select(h => (IReadOnlyList<Vec3>)h.Select(At).ToList()).ToList();
            }
            else
            {
                // A body drawn straight: its outline and holes on a construction plane.
                var (u, v, heading) = Frame((string?)body["plane"] ?? "xy");
                normal = heading;
                ring = Points(body["points"]);
                // Holes with fewer than three corners are dropped quietly and do not fail the
                // build.
                holes = ((body["holes"] as JsonArray) ?? []).Select(h => (IReadOnlyList<Vec3>)Points(h))
                    .Where(h => h.Count >= 3).ToList();
                List<Vec3> Points(JsonNode? pts)
                {
                    var list = pts as JsonArray ?? [];
                    return list.OfType<JsonArray>()
                        .Select(p => off + u * Eval(p[0], values, name + "'s corners") + v * Eval(p[1], values, name + "'s corners")).ToList();
                }
            }
            // An outline with fewer than three corners makes no solid.
            if (ring.Count < 3) continue;
            var depth = Eval(body["depth"], values, name + "'s depth");
            // A depth within 1e-6 of zero makes no solid. A negative depth extrudes against the
            // plane's heading.
            if (Math.Abs(depth) < 1e-6) continue;                          // a body with no depth
            var solid = Prism.Extrude(ring, holes, normal * depth, Operation);
            // A body whose extrusion returns null is left out without an issue being raised.
            if (solid is not null) solids.Add((name, (string?)body["material"], solid));
        }
        return solids;
    }

    /// Checks a part definition into the canonical JSON that is stored: parameters, sketches, bodies (plane, outline
    /// of at least three [x, y] corners, depth formula, optional material) and members.
    public static JsonObject Check(JsonNode? node)
    {
        if (node is not JsonObject source) throw new CommandException("A part is {params, bodies}.");
        var parameters = new JsonArray();
        var keys = new List<string>();
        foreach (var p in (source["params"] as JsonArray) ?? [])
        {
            if (p is not JsonObject o) throw new CommandException("Each parameter has a key of letters and digits (W, Height, HasShelf).");
            var key = PartParams.ValidKey((string?)o["key"]);
            // Keys must be unique ignoring case. "W" and "w" count as the same parameter, in line
            // with the case-insensitive lookups in Own and SetOf.
            if (keys.Contains(key, StringComparer.OrdinalIgnoreCase)) throw new CommandException($"The parameter „{key}” is there twice.");
            keys.Add(key);
            parameters.Add(PartParams.CheckOne(o, key));
        }
        // The checked parameters in dependency order, then resolved with their defaults: a cycle or an unknown name
        // fails here.
        PartParams.Order(parameters.OfType<JsonObject>().ToList(), true);
        // A node can belong to only one parent, and the parameters array is placed into the result
        // below. Resolve is therefore given a deep copy.
        var resolved = PartParams.Resolve(new JsonObject { ["params"] = parameters.DeepClone() }, null, null);
        if (resolved.Problems.Count > 0) throw new CommandException("With its defaults: " + resolved.Problems.Values.First());
        var defaults = resolved.Numbers;

        // The sketches, checked against the parameters' defaults.
        var sketches = (source["sketches"] as JsonArray) is { Count: > 0 } so ? PartSketches.Check(so, defaults) : null;

        var bodies = new JsonArray();
        foreach (var b in (source["bodies"] as JsonArray) ?? [])
        {
            if (b is not JsonObject body) throw new CommandException("Each body is {plane, points, depth}.");
            // A body on a sketch carries no outline of its own: it is checked against the sketches.
            if (body["sketch"] is JsonValue sketchRef && sketchRef.TryGetValue(out string? sketchId))
            {
                // With no sketches in the part, a sketch body is checked against an empty list.
                bodies.Add(PartSketches.CheckBody(body, sketches ?? []));
                continue;
            }
            var plane = (string?)body["plane"] ?? "xy";
            if (!Planes.Contains(plane)) throw new CommandException("A body's plane is " + string.Join(", ", Planes) + ".");
            if ((body["points"] as JsonArray) is not { Count: >= 3 } ps
                || ps.Any(p => p is not JsonArray { Count: 2 })) throw new CommandException("A body's outline has three corners at least, each [x, y].");
            // The body is copied as sent, keeping its extra keys. Only its plane and the shape of
            // its corners are checked here, and its formulas are tried by the build below.
            bodies.Add(body.DeepClone());
        }
        // The members, checked against the same defaults.
        var members = (source["members"] as JsonArray) is { Count: > 0 } ms ? PartMembers.Check(ms, defaults) : null;
        // A part made only of members is allowed. A part with neither bodies nor members is not.
        if (bodies.Count == 0 && members is null) throw new CommandException("A part has one body at least.");
        // A part names the IFC class its placements export as; anything else stays the neutral proxy.
        var ifcClass = ((string?)source["ifcClass"])?.Trim();
        // Only a name longer than "Ifc" that starts with "Ifc" (case-sensitive) is kept. Anything
        // else exports as IfcBuildingElementProxy.
        var exportClass = ifcClass is { Length: > 3 } c && c.StartsWith("Ifc", StringComparison.Ordinal) ? c : InstanceClass;
        var result = new JsonObject
        {
            ["ifcClass"] = exportClass,
            ["params"] = parameters,
        };
        if (sketches is not null) result["sketches"] = sketches;
        result["bodies"] = bodies;
        if (members is not null)
        {
            result["members"] = members;
            if (source["memberJoins"] is JsonArray jo && PartMembers.CheckJoins(jo, members) is { Count: > 0 } kept)
                result["memberJoins"] = kept;
        }
        var description = ((string?)source["description"])?.Trim();
        if (!string.IsNullOrWhiteSpace(description)) result["description"] = description;
        var planSymbol = ((string?)source["planSymbol"])?.Trim();
        if (!string.IsNullOrWhiteSpace(planSymbol)) result["planSymbol"] = planSymbol;

        // A part whose defaults build nothing is refused.
        if (Bodies(result, Values(result, null)).Count == 0 && members is null)
            throw new CommandException("With its defaults the part makes no body.");
        return result;
    }

    /// A definition with drawn bodies comes back constrained and checked again; when the constraining finds nothing
    /// or fails, the definition comes back as it was.
    public static JsonObject Sketched(JsonObject def)
    {
        // Only definitions that have at least one drawn body, with points and no sketch reference,
        // go to the constraint step.
        if ((def["bodies"] as JsonArray) is not JsonArray bs
            || !bs.OfType<JsonObject>().Any(b => b["sketch"] is null && b["points"] is JsonArray)) return def;
        try
        {
            var (constrained, found) = PartSketches.Constrain(def);
            // The constrained definition goes through Check again, so a result that fails the
            // checks is thrown away and the original is kept.
            return found.Count == 0 ? def : Check(constrained);
        }
        catch (CommandException) { return def; }            // the part builds as drawn
    }

    /// Whether the command asks for the drawn outlines to be constrained.
    private static bool Constrains(JsonObject a)
        => a["constrain"] is JsonValue v && v.TryGetValue<bool>(out var flag) && flag;

    /// A part's definition from closed outlines: one body per outline, named for its order, on the floor plane (or
    /// standing on xz) and pulled <paramref name="depth"/> deep. Parameterized, the corners on the far sides of the
    /// outlines' extent follow W and H and the depth follows D.
    public static JsonObject FromOutlines(IReadOnlyList<IReadOnlyList<Vec2>> outlines, bool standing, double depth, bool parameterize)
    {
        var all = outlines.SelectMany(o => o).ToList();
        // Min and Max throw on an empty list, so at least one outline point is needed. FromSketch
        // refuses an empty choice before calling this.
        var x0 = all.Min(p => p.X);  var x1 = all.Max(p => p.X);
        var y0 = all.Min(p => p.Y);  var y1 = all.Max(p => p.Y);
        var width = x1 - x0;  var span = y1 - y0;
        var bodies = new JsonArray();
        var n = 0;
        // Each ordinate relative to the outlines' near corner; parameterized, the far side is the parameter's name.
        JsonNode Xs(double x) => parameterize && Math.Abs(x - x1) < 1e-6 ? "W" : parameterize && Math.Abs(x - x0) < 1e-6 ? Num(0) : Num(x - x0);
        JsonNode Ys(double y) => parameterize && Math.Abs(y - y1) < 1e-6 ? "H" : parameterize && Math.Abs(y - y0) < 1e-6 ? Num(0) : Num(y - y0);
        foreach (var outline in outlines)
            bodies.Add(new JsonObject
            {
                ["name"] = $"Body {++n}",
                ["plane"] = standing ? "xz" : "xy",
                ["points"] = new JsonArray(outline.Select(p => (JsonNode)new JsonArray(Xs(p.X), Ys(p.Y))).ToArray()),
                ["depth"] = parameterize ? (JsonNode)"D" : Num(depth),
            });
        var parameters = new JsonArray();
        if (parameterize)
        {
            parameters.Add(new JsonObject { ["key"] = "W", ["label"] = "Width", ["kind"] = "length", ["default"] = Num(width) });
            // Standing outlines lie on xz, so their in-plane span is a height and the extrusion is
            // a thickness. On the floor these are a depth and a height.
            parameters.Add(new JsonObject { ["key"] = "H", ["label"] = standing ? "Height" : "Depth", ["kind"] = "length", ["default"] = Num(span) });
            parameters.Add(new JsonObject { ["key"] = "D", ["label"] = standing ? "Thickness" : "Height", ["kind"] = "length", ["default"] = Num(depth) });
        }
        return new JsonObject { ["params"] = parameters, ["bodies"] = bodies };
    }

    #region Instances

    /// Whether a node is a placed part (their common operation).
    public static bool IsInstance(Entity e) => e.Str("operation") == Operation;

    /// A placed part's recipe, or null when it is no part or its type has gone.
    public static Entity? TypeOf(IModelView m, Entity e) => Types.Of(m, e, TypeClass);

    /// A part type's definition, or null for a thing that is no part.
    public static JsonObject? DefOf(Entity? type) => type?.Attrs["def"] as JsonObject;

    /// Where a placed part stands, its rotation about vertical (degrees) and whether it is mirrored.
    private static (Vec2 At, double Rotation, bool Mirror) Pose(Entity e)
        => (Args.TryPoint(e.Attrs["at"]) ?? default, e.Num("rotation"), e.Bool("mirror"));

    /// The placement's local-to-world transform: the mirror, the rotation about vertical, the floor's elevation and
    /// the instance's own z offset, for points and for directions.
    private static (Func<Vec3, Vec3> Point, Func<Vec3, Vec3> Direction, bool Mirrored) Placing(Entity e, IModelView m)
    {
        // A placement without a readable point stands at the origin.
        var (at, rotation, mirror) = Pose(e);
        var dz = Spatial.Elevation(m, e) + e.Num("z");
        var a = rotation * Math.PI / 180;
        var (c, s) = (Math.Cos(a), Math.Sin(a));
        // The mirror flips local x before the rotation, then the point is moved to the base point
        // and floor height. With a rotation of 90° (c=0, s=1) and no mirror, local (1, 0, 0) lands
        // at at + (0, 1). Mirrored, it lands at at + (0, -1).
        return (p => { var x = mirror ? -p.X : p.X; return new(at.X + x * c - p.Y * s, at.Y + x * s + p.Y * c, dz + p.Z); },
                d => { var x = mirror ? -d.X : d.X; return new(x * c - d.Y * s, x * s + d.Y * c, d.Z); }, mirror);
    }

    /// A sketch's plane for one placement: its offset as the origin and its in-plane axes, run through the placing
    /// transform. Off a placement the sketch stands on its own plane.
    internal static (Vec3 Origin, Vec3 U, Vec3 V) SketchFrame(IModelView m, Entity? instance, JsonObject def, JsonObject sk)
    {
        var values = Values(def, null);
        var (u, v, normal) = Frame((string?)sk["plane"] ?? "xy");
        var local = default(Vec3);
        try
        {
            if (sk["offset"] is JsonArray o && o.Count == 3)
                local = new(Eval(o[0], values, "offset"), Eval(o[1], values, "offset"), Eval(o[2], values, "offset"));
        }
        catch (CommandException) { } // a broken offset is surfaced when the part is checked and built
        // Off a placement, or on an entity that is not a placed part, the sketch frame stays
        // type-local.
        if (instance is null || !IsInstance(instance)) return (local, u, v);
        var (point, dir, _) = Placing(instance, m);
        return (point(local), dir(u), dir(v));
    }

    /// Builds a placed part from the type's definition and the instance's placement.
    public static (List<GeometryPart> Parts, List<string> Issues) Build(Entity e, IModelView m)
    {
        var built = BuildShared(e, m);
        return (built.Parts, built.Issues);
    }

    /// <see cref="Build"/> plus the shared-instance reference: the type's bodies ride one keyed set (its definition's
    /// content hash plus the canonical values) and the placement's transform lands in the reference.
    public static (List<GeometryPart> Parts, List<string> Issues, SharedInstance Shared) BuildShared(Entity e, IModelView m)
    {
        var type = TypeOf(m, e);
        // On failure the shared reference is null. Callers must read Issues before they use
        // Shared.
        if (DefOf(type) is not { } def) return ([], ["Its part is gone, or no longer has a definition."], null!);
        Dictionary<string, double> values;
        try { values = Values(def, e.Attrs["values"] as JsonObject); }
        catch (CommandException ex) { return ([], [ex.Message], null!); }
        var set = SetOf(type!.Id, def, values);
        if (set.Error is { } error) return ([], [error], null!);
        var (at, rotation, mirror) = Pose(e);
        var material = StudioModule.OwnMaterial(m, e);
        var own = StudioModule.OwnMaterial(m, type);
        var local = set.Local(m, mirror, material, own);
        // A part that builds no bodies gives no issue and no shared reference. That happens when
        // every body is switched off or has zero depth, or when the part is made only of members.
        if (local.Count == 0) return ([], [], null!);
        // This height must match the one Placing uses, the storey elevation plus the instance's
        // own z. Otherwise the preview and the built part would sit at different heights.
        var shoe = Spatial.Elevation(m, e) + e.Num("z");
        var xf = Xf(at, shoe, rotation);
        return ([.. local.Select(p => p with { Solid = StoredBodies.Place(p.Solid, xf) })], [],
                new SharedInstance(set.KeyOf(mirror, material, own), xf) { Local = local });
    }

    /// A placement's transform as twelve numbers: the rotation about vertical, then the translation.
    private static double[] Xf(Vec2 at, double z, double rotation)
    {
        var a = rotation * Math.PI / 180;
        var (c, s) = (Math.Cos(a), Math.Sin(a));
        // The twelve numbers are three rotation columns followed by the translation. At 90°, c=0
        // and s=1, giving [0,1,0, -1,0,0, 0,0,1, x,y,z]. Any mirror has already been applied to
        // the local solids.
        return [c, s, 0, -s, c, 0, 0, 0, 1, at.X, at.Y, z];
    }

    /// Mirrors a solid across the X axis (right-handed again: the two are the same surface, opposite winding).
    private static Solid Mirrored(Solid s) => new(
        s.Vertices.Select(v => new Vec3(-v.X, v.Y, v.Z)).ToArray(),
        s.Faces.Select(f => f with { Outer = f.Outer.Reverse().ToArray(), Holes = f.Holes.Select(h => h.Reverse().ToArray()).ToArray(), Normal = new Vec3(-f.Normal.X, f.Normal.Y, f.Normal.Z) })
            .ToArray(), s.Tag);

    /// A values dictionary's canonical form, for keying the cache: sorted "name=shortest-double" pairs joined by ';'.
    internal static string Canonical(IReadOnlyDictionary<string, double> values)
        => string.Join(';', values.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => kv.Key + "=" + kv.Value.ToString("R", CultureInfo.InvariantCulture)));

    /// <summary>
    /// The hash is SHA-256 of the UTF-8 text, cut to the first 16 lowercase hex digits, which is 64
    /// bits.
    /// </summary>
    private static string Hex(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant()[..16];

    /// The cache key of a part's geometry: its id, its definition's content hash and the canonical values its
    /// formulas read.
    public static string SharedKey(string partId, JsonObject def, IReadOnlyDictionary<string, double> values)
        => SetOf(partId, def, values).Key;

    /// The cached body set of a definition at some values: keyed by the values its formulas read, built once and
    /// lazily, the oldest dropped past the cache's size.
    internal static BodySet SetOf(string partId, JsonObject def, IReadOnlyDictionary<string, double> values)
    {
        var cache = BodyCaches.GetValue(def, _ => new());
        lock (cache)
        {
            // The cache key covers only the names that body formulas read. Sites whose label
            // starts with "the formula of " are parameters' own formulas, so they are left out.
            // Their results still reach the key under the parameters' names. A value no body reads
            // therefore never splits the cache, and two placements that differ only in such a
            // value share one body set.
            cache.Names ??= PartParams.Sites(def)
                               .Where(x => !x.Where.StartsWith("the formula of ", StringComparison.Ordinal))
                               .SelectMany(x => PartParams.NamesIn(x.Text)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var names = cache.Names;
            // Only the read names go into the canonical text. With a body reading only W and H,
            // the values {W=1, H=2, Label=3} give "H=2;W=1".
            var canonical = Canonical(values.Where(kv => names.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));
            // A hit does not move its entry in the queue. Eviction drops the oldest inserted
            // entry, not the least recently used one.
            if (cache.By.TryGetValue(canonical, out var hit)) return hit;
            // Our own copy: the build runs later, and the caller's dictionary belongs to the caller.
            cache.Hash ??= Hex(def.ToJsonString());
            // The copy keeps every value, not just the read ones. The build runs later, and the
            // caller's dictionary belongs to the caller.
            var frozen = new Dictionary<string, double>(values, StringComparer.OrdinalIgnoreCase);
            // The key joins the part id with 16 hex digits hashed from the definition's hash and
            // the canonical values. The same id, definition and read values always give the same
            // key.
            var built = new BodySet($"part:{partId}:{Hex(cache.Hash + "|" + canonical)}", () =>
            {
                // The counter is raised atomically because a build can run on a thread that does
                // not hold the cache's lock.
                Interlocked.Increment(ref cache.Builds);
                // A formula failure becomes the set's Error instead of an exception. Every later
                // reader of the same set then sees the same message without building again.
                try { return (Bodies(def, frozen), null); }
                catch (CommandException ex) { return (null, ex.Message); }
            });
            cache.By[canonical] = built;
            cache.Order.Enqueue(canonical);
            while (cache.Order.Count > BodyCacheSize) cache.By.Remove(cache.Order.Dequeue());
            return built;
        }
    }

    /// How many times a definition's bodies have been built.
    public static int BodyBuilds(JsonObject def)
        => BodyCaches.TryGetValue(def, out var cache) ? Volatile.Read(ref cache.Builds) : 0;

    #endregion

    #region Definition editing

    /// A type's definition with <paramref name="values"/> laid over its own overrides, each one checked against the
    /// parameter: no such parameter, a worked-out or type parameter, a number that is none or outside the bounds.
    /// An empty value drops the override (the default applies again).
    private static JsonObject Own(Entity type, JsonObject values, JsonObject? had)
    {
        // Parameter keys are matched ignoring case. Overrides are stored under the declared key's
        // spelling.
        var declared = Params(DefOf(type)!).ToDictionary(p => p.Key, StringComparer.OrdinalIgnoreCase);
        var own = had?.DeepClone() as JsonObject ?? [];
        foreach (var (name, node) in values)
        {
            if (!declared.TryGetValue(name, out var p))
                throw new CommandException($"„{type.Name}” has no parameter „{name}”.");
            // Emptying a value is checked before the formula and type checks, so an override can
            // always be removed.
            if (node is null) own.Remove(p.Key);                      // emptied: back to the default
            else if (PartParams.FormulaOf(p.Source) is { } f) throw new CommandException(p.Label + " is worked out by its formula (" + f + "): a placed part takes no value of its own for it.");
            else if (!PartParams.IsInstance(p.Source)) throw new CommandException(p.Label + " is a type parameter, one value for every placed part: change it on the part.");
            else if (p.Kind == "text") own[p.Key] = node is JsonValue w && w.TryGetValue(out string? text) ? text : node.ToJsonString();
            else
            {
                // Booleans count as numbers here (true is 1, false is 0), so a switch takes its
                // checkbox value.
                if (Num(node) is not { } v) throw new CommandException(p.Label + " is a number.");
                if (PartParams.OutOfBounds(p.Source, v) is { } reason) throw new CommandException(reason);
                own[p.Key] = v;
            }
        }
        return own;
    }

    /// The values a type declares parameters for, copied; null when none is left.
    public static JsonObject? Kept(Entity type, JsonObject? values)
    {
        if (values is null || DefOf(type) is not { } def) return null;
        var declared = Params(def).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var kept = new JsonObject();
        foreach (var (name, node) in values)
            if (declared.Contains(name)) kept[name] = node?.DeepClone();
        return kept.Count > 0 ? kept : null;
    }

    #endregion

    #region Use

    /// A part's definition by a reference to it, or a command's failure.
    public static Entity Require(IModelView m, string id, bool withDef = true)
    {
        // A missing id is looked up as the empty string and fails as "no such part" instead of
        // throwing on null.
        var e = m.Get(id ?? "") is { Class: TypeClass } t ? t : throw new CommandException("There is no such part.");
        if (withDef && DefOf(e) is null) throw new CommandException($"„{e.Name}” is a solid type with no part definition.");
        return e;
    }

    /// How many objects are of a type (relating through IfcRelDefinesByType).
    public static int Uses(IModelView m, Entity type) => m.RelatedOf(type.Id, "IfcRelDefinesByType").Count();

    /// Creates a part definition.
    public static JsonNode? Create(ICommandContext ctx, JsonObject a, string fallbackName)
    {
        var def = Check(a["def"]);
        if (Constrains(a)) def = Sketched(def);
        var type = new Entity(ctx.NewId(), TypeClass, ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : fallbackName,
                              new JsonObject { ["def"] = def });
        ctx.Add(type);
        return new JsonObject { ["id"] = type.Id };
    }

    /// Changes a part definition: sent attributes replace.
    public static JsonNode? Update(ICommandContext ctx, JsonObject a, Entity e)
    {
        var attrs = e.CloneAttrs();
        if (a["def"] is not null) attrs["def"] = Check(a["def"]);
        ctx.Replace(e.With(name: ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : null, attrs: attrs));
        return null;
    }

    /// Deletes a part definition that nothing uses.
    public static JsonNode? Delete(ICommandContext ctx, Entity e)
    {
        var uses = Uses(ctx.Model, e);
        // A type still used by placed objects cannot be deleted. For example: "2 objects are of
        // „Shelf”: delete them first."
        if (uses > 0) throw new CommandException($"{uses} object{(uses == 1 ? " is" : "s are")} of „{e.Name}”: delete them first.");
        ctx.Remove(e.Id);
        return null;
    }

    /// Places one instance of a part definition in a storey (the first one when the command names none) and relates
    /// it to its type.
    public static JsonNode? Place(ICommandContext ctx, JsonObject a, Entity type)
    {
        var def = DefOf(type)!;
        var m = ctx.Model;
        // With no storey given, the first storey is used. A model with no storeys then fails in
        // Spatial.Require.
        var storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id;
        var storey = Spatial.Require(m, storeyId, "IfcBuildingStorey");
        var at = Args.Point(a["at"], "where it stands");
        var attrs = new JsonObject
        {
            ["operation"] = Operation,
            ["at"] = new JsonArray(at.X, at.Y),
            ["rotation"] = Json.Number(a["rotation"]) ?? 0,
        };
        // exportAs is stored only when the type exports as something other than the proxy class.
        if ((string?)def["ifcClass"] is { } exportAs && exportAs != InstanceClass) attrs["exportAs"] = exportAs;
        if (Json.Number(a["z"]) is { } z) attrs["z"] = z;
        // The mirror is stored only when it is true, so a missing key means not mirrored.
        if (a["mirror"] is JsonValue mv && mv.TryGetValue<bool>(out var mirror) && mirror) attrs["mirror"] = true;
        // Only values that pass Own are stored. An empty result leaves out the values key.
        if (a["values"] is JsonObject values && Own(type, values, null) is { Count: > 0 } own) attrs["values"] = own;
        var instance = new Entity(ctx.NewId(), InstanceClass, type.Name, attrs);
        ctx.Add(instance);
        Spatial.Contain(ctx, storey.Id, instance.Id);
        ctx.Relate("IfcRelDefinesByType", type.Id, instance.Id);
        return new JsonObject { ["id"] = instance.Id };
    }

    /// Edits instances' values: each named id, the given values laid over its own (an empty value back to the type's
    /// default).
    public static JsonNode? SetValues(ICommandContext ctx, JsonObject a)
    {
        foreach (var id in Args.Ids(a))
        {
            if (ctx.Model.Get(id) is not { } e || !IsInstance(e)) throw new CommandException("Not a placed part.");
            var type = TypeOf(ctx.Model, e) is { } t && DefOf(t) is not null ? t : throw new CommandException("Its part is gone.");
            var attrs = e.CloneAttrs();
            var own = Own(type, a["values"] as JsonObject ?? [], e.Attrs["values"] as JsonObject);
            // With no overrides left, the key is removed, not kept as an empty object.
            if (own.Count == 0) attrs.Remove("values"); else attrs["values"] = own;
            ctx.Replace(e.With(attrs: attrs));
            // Values the part cannot build with are refused.
            if (Build(ctx.Model.Get(id)!, ctx.Model).Issues is [{ } first, ..]) throw new CommandException(first);
        }
        return null;
    }

    /// Makes a part type from the chosen closed outlines of a view: closed polylines and circles.
    public static JsonNode? FromSketch(ICommandContext ctx, JsonObject a, string fallbackName)
    {
        var model = ctx.Model;
        var view = Views.Find(model, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
        var outlines = new List<IReadOnlyList<Vec2>>();
        foreach (var id in Args.Ids(a))
        {
            if ((model.Get(id) ?? throw new CommandException("Something chosen is gone.")).Attrs["shape"] is not JsonObject shape) continue;
            if ((string?)shape["type"] == "polyline" && shape["closed"] is JsonValue cv && cv.TryGetValue<bool>(out var cl) && cl)
                outlines.Add([.. Args.StoredPoints(shape["pts"])]);
            else if ((string?)shape["type"] == "circle" && Args.TryPoint(shape["c"]) is { } c && Json.Number(shape["r"]) is { } rad)
                outlines.Add([.. Enumerable.Range(0, Chords.Circle(rad)).Select(
                    k => c + new Vec2(Math.Cos(2 * Math.PI * k / Chords.Circle(rad)), Math.Sin(2 * Math.PI * k / Chords.Circle(rad))) * rad)]);
        }
        if (outlines.Count == 0) throw new CommandException("A part is made of closed outlines: closed polylines, rectangles or circles.");
        // A section or an elevation stands its outlines up.
        var standing = view.Str("kind") is "section" or "elevation";
        // The depth defaults to 0.5 when the command gives none.
        var depth = Json.Number(a["depth"]) ?? 0.5;
        // Parameterizing is on unless the command sends exactly false.
        var parameterize = a["parameterize"] is not JsonValue v || !v.TryGetValue<bool>(out var p) || p;
        var def = FromOutlines(outlines, standing, depth, parameterize);
        if ((string?)a["ifcClass"] is { Length: > 3 } cls) def["ifcClass"] = cls;
        def = Check(def);
        if (Constrains(a)) def = Sketched(def);
        var type = new Entity(ctx.NewId(), TypeClass, ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : fallbackName, new JsonObject { ["def"] = def });
        ctx.Add(type);
        return new JsonObject { ["id"] = type.Id, ["def"] = def.DeepClone() };
    }

    /// A part's file text and file name.
    public static JsonObject FileText(Entity e, string format, int version, string extension, string? source = null)
    {
        var def = DefOf(e) ?? throw new CommandException($"„{e.Name}” is a solid drawn from a sketch: only a part of formula bodies goes to a file yet.");
        var written = LibraryFile.Write(LibraryFile.Of(format), new JsonObject { ["name"] = e.Name, ["def"] = def.DeepClone() }, source);
        return new JsonObject { ["text"] = written.ToJsonString(new() { WriteIndented = true }), ["file"] = e.Name + extension };
    }

    /// A part file's root, read as a part file or a family file.
    private static JsonObject ReadFile(string text)
        => LibraryFile.Read(text, LibraryFile.Of(FileFormat), ["zensaren-family"]).Root;

    private static string NameIn(JsonObject file) => ((string?)file["name"])?.Trim() is { Length: > 0 } name ? name : "Part";

    /// The browse row of a parts file's part, matched against the open library by name.
    private static LibraryMerge.Row Row(IModelView m, JsonObject file)
    {
        var name = NameIn(file);
        var def = Sketched(Check(file["def"]));
        var existing = m.OfClass(TypeClass).FirstOrDefault(e => DefOf(e) is not null && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        var match = existing is null ? LibraryMerge.Match.New : JsonNode.DeepEquals(DefOf(existing), def) ? LibraryMerge.Match.Same : LibraryMerge.Match.Name;
        return new(name, Operation, name, match, match == LibraryMerge.Match.Name ? LibraryMerge.Differs(DefOf(existing), def) : null);
    }

    /// Imports a parts file: a part the library lacks is added; one it holds is kept, skipped or updated as chosen.
    public static JsonNode? Import(ICommandContext ctx, JsonObject a) => Import(ctx, (string?)a["text"] ?? "",
        a["choices"] as JsonObject, (string?)a["all"], a["choices"] is JsonObject || a["all"] is not null);

    /// <see cref="Import"/> from a file's text, with the merge choices when there are any.
    public static JsonObject Import(ICommandContext ctx, string text, JsonObject? choices, string? all, bool merge)
    {
        JsonObject file;
        try { file = ReadFile(text); }
        catch (CommandException ex) when (!ex.Message.Contains("newer")) { throw new CommandException("That is not a part file (.lapinpart or .lapinfamily)."); }
        var row = Row(ctx.Model, file);
        var existing = ctx.Model.OfClass(TypeClass).FirstOrDefault(e => DefOf(e) is not null && string.Equals(e.Name, row.Name, StringComparison.OrdinalIgnoreCase));
        var taken = ctx.Model.OfClass(TypeClass).Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Without merge choices, a name already taken is answered "both": the part is added under
        // a free name.
        var answer = !merge ? (taken.Contains(row.Name) ? "both" : "add") : LibraryMerge.Decide(row, choices, all);
        var tally = new LibraryMerge.Tally();
        string id;
        switch (answer)
        {
            case "same": tally.Kept++; id = existing!.Id; break;
            case "skip": tally.Skipped++; id = existing!.Id; break;
            case "update":
                Update(ctx, new JsonObject
                    { ["def"] = merge ? Sketched(Check(file["def"])) : file["def"]!.DeepClone() }, existing!); tally.Updated++; id = existing!.Id; break;
            default:
                // A taken name is replaced with a free variant, which is reported in Renamed.
                var name = taken.Contains(row.Name) ? LibraryMerge.FreeName(taken.Contains, row.Name) : row.Name;
                var incoming = merge ? Sketched(Check(file["def"])) : Check(file["def"]);
                var type = new Entity(ctx.NewId(), TypeClass, name, new JsonObject { ["def"] = incoming });
                ctx.Add(type); tally.Added++;
                if (name != row.Name) tally.Renamed.Add(name);
                id = type.Id;
                break;
        }
        var json = tally.ToJson();
        json["id"] = id;
        json["name"] = ctx.Model.Get(id)!.Name;
        return json;
    }

    /// The part and family file formats for the shared library browse and import.
    public static void RegisterFormats(IModuleRegistry r)
    {
        foreach (var format in new[] { FileFormat, "zensaren-family" })
            r.Service<ILibraryFormat>(new LibraryFormat(LibraryFile.Of(format),
                (q, text) => [Row(q.Model, ReadFile(text))],
                (ctx, text, choices, all) => Import(ctx, text, choices, all, true)));
    }

    #endregion

    #region Preview and tree

    /// A part's bodies as edges and volumes: a definition sent along, a placed part (in world coordinates) or a part
    /// type (in its own). Not strict, a definition that cannot build answers why instead of failing.
    public static JsonNode Preview(JsonObject a, IModelView m, bool strict = true)
    {
        JsonObject def;
        JsonObject? own = null;
        Func<Vec3, Vec3>? place = null;
        // A definition sent along is checked first. In strict mode a bad definition fails the
        // query before any building starts.
        if (a["def"] is not null) def = Check(a["def"]);
        else if (m.Get((string?)a["id"] ?? "") is { } instance && IsInstance(instance))
        {
            def = DefOf(TypeOf(m, instance)) ?? throw new CommandException("Its part is gone, or no longer has a definition.");
            own = instance.Attrs["values"] as JsonObject;
            place = Placing(instance, m).Point;
        }
        else def = DefOf(Require(m, (string?)a["id"]!))!;
        List<(string Name, string? Material, Solid Solid)> bodies;
        try { bodies = Bodies(def, Values(def, own, a["values"] as JsonObject)); }
        catch (CommandException ex) when (!strict)
        {
            return new JsonObject { ["ok"] = false, ["reason"] = ex.Message, ["bodies"] = new JsonArray() };
        }
        Func<Vec3, Vec3> to = place ?? (v => v);
        return new JsonObject
        {
            ["ok"] = true,
            ["frame"] = place is not null ? "world" : Operation,
            ["bodies"] = new JsonArray(bodies.Select(b => (JsonNode)new JsonObject
            {
                ["name"] = b.Name,
                ["edges"] = new JsonArray(b.Solid.Faces
                    .SelectMany(f => f.Outer.Select((v, k) => (From: v, To: f.Outer[(k + 1) % f.Outer.Length])))
                    .Select(e => Edge(to(b.Solid.Vertices[e.From]), to(b.Solid.Vertices[e.To]))).ToArray()),
                ["volume"] = Math.Round(Measure.Volume(b.Solid), 9),
            }).ToArray()),
        };
    }

    private static JsonArray V(Vec3 v) => new(Math.Round(v.X, 9), Math.Round(v.Y, 9), Math.Round(v.Z, 9));

    private static JsonObject FrameJson(Vec3 origin, Vec3 right, Vec3 up, Vec3 normal)
        => new() { ["origin"] = V(origin), ["right"] = V(right), ["up"] = V(up), ["normal"] = V(normal) };

    /// An edge from one point to another as six rounded numbers.
    internal static JsonNode Edge(Vec3 p, Vec3 q)
        => new JsonArray(Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6), Math.Round(q.X, 6), Math.Round(q.Y, 6), Math.Round(q.Z, 6));

    /// A sketch as the type stores it, at the definition's defaults: the placement's own description when its values
    /// are the defaults, else described afresh, with the frame placed like the placement.
    private static JsonObject StoredSketch(JsonObject def, JsonObject sk, JsonObject described, Dictionary<string, double> values,
                                           Func<Vec3, Vec3> place, Func<Vec3, Vec3> dir)
    {
        var defaults = Values(def, null);
        var stored = new JsonObject();
        // The placement's own description is reused only when it has exactly the same keys and
        // values as the defaults. Otherwise the sketch is described again at the defaults.
        if (values.Count == defaults.Count && defaults.All(kv => values.TryGetValue(kv.Key, out var given) && given == kv.Value))
        {
            foreach (var key in new[] { "shapes", "constraints", "constraintCount", "status", "dof", "freeShapes", "redundant", "conflicting", "problem", "frame" })
                if (described[key] is { } node) stored[key] = node.DeepClone();
            return stored;
        }
        foreach (var (key, node) in PartSketches.Describe(sk, defaults)) stored[key] = node?.DeepClone();
        PartSketches.Annotate(def, sk, stored);
        stored.Remove("bodies");
        var (u, v, normal) = Frame((string?)sk["plane"] ?? "xy");
        var offset = default(Vec3);
        try
        {
            if (sk["offset"] is JsonArray o && o.Count == 3)
                offset = new(Eval(o[0], defaults, "offset"), Eval(o[1], defaults, "offset"), Eval(o[2], defaults, "offset"));
        }
        catch (CommandException) { }
        stored["frame"] = FrameJson(place(offset), dir(u), dir(v), dir(normal));
        return stored;
    }

    /// A solid's construction tree: for a placed part its sketches, extrude steps and parameters; for another Studio
    /// solid the shapes it is made from and its operation; then its features either way.
    public static JsonObject Tree(IModelView m, IServices services, Entity e)
    {
        var type = TypeOf(m, e);
        var sketches = new JsonArray();
        var steps = new JsonArray();
        var parameters = new JsonArray();
        var index = 0;
        if (IsInstance(e))
        {
            var def = DefOf(type);
            var resolved = def is not null ? PartParams.Resolve(def, e.Attrs["values"] as JsonObject, null) : null;
            var values = resolved?.Numbers ?? new Dictionary<string, double>();
            var (place, dir, _) = Placing(e, m);
            // With no definition there are no sketches or bodies. That is why def! below is
            // reached only when def is set.
            foreach (var sk in (def is not null ? PartSketches.SketchesOf(def) : new JsonArray()).OfType<JsonObject>())
            {
                var plane = (string?)sk["plane"] ?? "xy";
                var (u, v, normal) = Frame(plane);
                var offset = default(Vec3);
                try
                {
                    if (sk["offset"] is JsonArray o && o.Count == 3)
                        offset = new(Eval(o[0], values, "offset"), Eval(o[1], values, "offset"), Eval(o[2], values, "offset"));
                }
                catch (CommandException) { }
                var node = new JsonObject
                {
                    ["id"] = (string?)sk["id"], ["name"] = (string?)sk["name"], ["plane"] = plane, ["local"] = true,
                    ["shapeIds"] = new JsonArray(), ["frame"] = FrameJson(place(offset), dir(u), dir(v), dir(normal)),
                };
                foreach (var (key, value) in PartSketches.Describe(sk, values)) node[key] = value?.DeepClone();
                PartSketches.Annotate(def!, sk, node);
                node["stored"] = StoredSketch(def!, sk, node, values, place, dir);
                sketches.Add(node);
            }
            var i = 0;
            foreach (var body in ((def?["bodies"] as JsonArray) ?? []).OfType<JsonObject>())
            {
                var name = BodyName(body, ++i);
                if ((string?)body["sketch"] is { } sketchId)
                {
                    var step = new JsonObject { ["index"] = index++, ["kind"] = "extrude", ["label"] = name, ["sketch"] = sketchId };
                    Switch(step, body["when"], values, name);
                    steps.Add(step);
                }
                else
                {
                    // A body drawn straight stands as its own sketch.
                    var plane = (string?)body["plane"] ?? "xy";
                    var (u, v, normal) = Frame(plane);
                    var offset = default(Vec3);
                    try
                    {
                        if (body["offset"] is JsonArray o && o.Count == 3)
                            offset = new(Eval(o[0], values, name), Eval(o[1], values, name), Eval(o[2], values, name));
                    }
                    catch (CommandException) { }
                    // The id "body:i" ties this pseudo-sketch to the step below, which names the
                    // same id.
                    sketches.Add(new JsonObject
                    {
                        ["id"] = $"body:{i}", ["name"] = name, ["plane"] = plane, ["shapeIds"] = new JsonArray(),
                        ["points"] = body["points"]?.DeepClone(), ["frame"] = FrameJson(place(offset), dir(u), dir(v), dir(normal)),
                        ["constraintCount"] = 0, ["constraints"] = new JsonArray(), ["status"] = "solved", ["dof"] = 0,
                    });
                    var step = new JsonObject { ["index"] = index++, ["kind"] = "extrude", ["label"] = name, ["sketch"] = $"body:{i}" };
                    Switch(step, body["when"], values, name);
                    steps.Add(step);
                }
            }
            var defaults = def is not null ? PartParams.Resolve(def, null, null) : null;
            foreach (var p in def is not null ? Params(def) : new List<Param>())
            {
                var derived = PartParams.IsDerived(p.Source);
                var text = p.Kind == "text";
                var value = PartParams.ValueJson(p.Source, resolved);
                var row = new JsonObject
                {
                    ["key"] = p.Key, ["label"] = p.Label, ["kind"] = p.Kind,
                    ["default"] = text ? p.Source["default"]?.DeepClone() ?? ""
                        : derived ? (defaults!.Numbers.TryGetValue(p.Key, out var worked) ? (JsonNode)Math.Round(worked, 9) : null) : (JsonNode)p.Default,
                    ["value"] = value["value"]?.DeepClone() ?? (text ? null : (JsonNode)p.Default),
                    ["instance"] = Flag(p.Source["instance"]) ?? true,
                    ["published"] = Flag(p.Source["published"]) ?? true,
                    ["derived"] = derived,
                    ["source"] = value["source"]?.DeepClone(),
                };
                if (PartParams.FormulaOf(p.Source) is { } formula) row["formula"] = formula;
                foreach (var bound in new[] { "min", "max" })
                    if (Num(p.Source[bound]) is { } limit) row[bound] = limit;
                foreach (var key in new[] { "unit", "group", "description" })
                    if ((string?)p.Source[key] is { } s) row[key] = s;
                if (PartParams.MeasureOf(p.Source) is { } measure) row["measure"] = measure;
                if (value["problem"] is { } problem) row["problem"] = problem.DeepClone();
                parameters.Add(row);
            }
        }
        else if (e.Str("operation") is { } operation)
        {
            // A box's slab shows the shapes of its box.
            var source = operation == "boxSlab" ? m.Get(e.Str("box") ?? "") ?? e : e;
            var refs = new List<(string Role, string Id)>();
            foreach (var role in new[] { "profile", "guide", "endProfile", "rail" })
                if (source.Str(role) is { } id) refs.Add((role, id));
            foreach (var id in (source.Attrs["profiles"] as JsonArray)?.Select(x => (string?)x).OfType<string>() ?? [])
                refs.Add(("profiles", id));
            // A shape used in more than one role is listed once, under its first role.
            foreach (var (role, id) in refs.DistinctBy(r => r.Id))
            {
                var shape = m.Get(id);
                var node = new JsonObject { ["id"] = id, ["role"] = role };
                var shapeIds = new List<string> { id };
                if (shape is not null)
                {
                    if (role is "profile" or "endProfile" or "profiles" && Sketches.OutlineOf(m, shape) is { } outline)
                        shapeIds = [.. outline.Ids];
                    if (role == "profile")
                        shapeIds.AddRange(Sketches.HoleOutlines(m, shape, [shape.Id]).SelectMany(h => h.Ids));
                    var view = Views.Find(m, shape.Str("viewId") ?? "");
                    node["viewId"] = view?.Id;
                    node["plane"] = view?.Str("kind") ?? "plan";
                    if (view is not null && Sketches.PlaneOf(m, view, services, Sketches.MidX(Drafts.ShapeOf(shape))) is { } plane)
                        node["frame"] = FrameJson(plane.Origin, plane.Right, plane.Up, plane.Normal);
                }
                else node["missing"] = true;
                node["shapeIds"] = new JsonArray(shapeIds.Distinct().Select(x => (JsonNode)x).ToArray());
                var constraints = shape?.Str("viewId") is { } viewId ? SketchConstraints.Touching(m, viewId, shapeIds) : new JsonArray();
                node["constraintCount"] = constraints.Count;
                node["constraints"] = constraints;
                if (shape?.Str("viewId") is { } viewOf && SketchConstraints.StatusOf(m, viewOf, shapeIds) is { } status)
                {
                    node["status"] = status["status"]?.DeepClone();
                    node["dof"] = status["dof"]?.DeepClone();
                }
                sketches.Add(node);
            }
            steps.Add(new JsonObject { ["index"] = index++, ["kind"] = operation, ["label"] = OperationLabel(operation) });
        }
        var feature = 0;
        foreach (var f in (e.Attrs["features"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var step = new JsonObject { ["index"] = index++, ["kind"] = (string?)f["op"] ?? "step", ["label"] = Features.Label(f), ["feature"] = feature++ };
            if (Features.Off(f)) step["suppressed"] = true;
            steps.Add(step);
        }
        var tree = new JsonObject
        {
            ["id"] = e.Id, ["name"] = type?.Name ?? e.Name, ["kind"] = IsInstance(e) ? "formula" : "recipe",
            ["planes"] = new JsonArray(Planes.Select(p => (JsonNode)p).ToArray()),
            ["sketches"] = sketches, ["steps"] = steps, ["params"] = parameters,
        };
        if (type is not null) tree["partTypeId"] = type.Id;
        if (IsInstance(e) && PartMembers.HasMembers(DefOf(type))) tree["members"] = PartMembers.Tree(e, DefOf(type)!);
        return tree;

        // A step's switch: the condition kept, and the step marked suppressed while it evaluates to false.
        static void Switch(JsonObject step, JsonNode? when, IReadOnlyDictionary<string, double> values, string name)
        {
            if (when is null) return;
            step["when"] = when.DeepClone();
            // A condition that fails to evaluate leaves the step shown as active.
            try { if (Eval(when, values, name) == 0) step["suppressed"] = true; }
            catch (CommandException) { }
        }
    }

    /// A Studio operation's name as the tree shows it.
    private static string OperationLabel(string op) => op switch
    {
        "followMe" => "Follow Me",
        "wall" => "Wall strip",
        "boxSlab" => "Box bottom or top",
        "body" => "Body",
        "prism" => "Push/pull on a face",
        _ => char.ToUpperInvariant(op[0]) + op[1..],
    };

    #endregion

    /// The queries and commands of the parts library.
    public static void Register(IModuleRegistry r)
    {
        r.Query("parts", (q, _) => new JsonObject
        {
            ["parts"] = new JsonArray(q.Model.OfClass(TypeClass).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = e.Id, ["name"] = e.Name, ["description"] = e.Str("description"),
                    ["def"] = DefOf(e)?.DeepClone(), ["uses"] = Uses(q.Model, e),
                }).ToArray()),
        });
        r.Query("partPreview", (q, a) => Preview(a, q.Model, strict: false));
        r.Query("partTree", (q, a) =>
            q.Model.Get((string?)a["id"] ?? "") is not { } e || e.Str("operation") is null
                ? throw new CommandException("Not a Studio solid or a placed part.") : Tree(q.Model, q.Services, e));
        r.Command("createPart", "New part", (ctx, a) => Create(ctx, a, "Part"));
        r.Command("updatePart", "Change part",
            (ctx, a) => Update(ctx, a, Require(ctx.Model, (string?)a["id"]!, withDef: false)));
        r.Command("deletePart", "Delete part",
            (ctx, a) => Delete(ctx, Require(ctx.Model, (string?)a["id"]!, withDef: false)));
        r.Command("placePart", "Place part",
            (ctx, a) => Place(ctx, a, Require(ctx.Model, (string?)a["typeId"]!)));
        r.Command("setPartValues", "Part values", SetValues);
        r.Command("partFromSketch", "Part from sketch", (ctx, a) => FromSketch(ctx, a, "Part"));
        // The file version is written as 1 here.
        r.Query("exportPart", (q, a) => FileText(Require(q.Model, (string?)a["id"]!, withDef: false), FileFormat, 1, FileExtension, LibraryFile.SourceOf(q.Model)));
        RegisterFormats(r);
        r.Command("importPart", "Import part", Import);
        PartSketches.Register(r);
        PartParams.Register(r);
    }

    private sealed class BodyCache
    {
        public string? Hash;
        public HashSet<string>? Names;
        public int Builds;
        public readonly Dictionary<string, BodySet> By = new();
        public readonly Queue<string> Order = new();
    }

    /// A definition's bodies at one set of values, built once on first use, and their geometry parts per mirror and
    /// material choice.
    internal sealed class BodySet
    {
        private readonly Lazy<(List<(string Name, string? Material, Solid Solid)>? Bodies, string? Error)> _built;
        private readonly Dictionary<(bool Mirror, string? Over, string? Fallback), (string Stamp, IReadOnlyList<GeometryPart> Parts)> _local = new();

        public BodySet(string key, Func<(List<(string Name, string? Material, Solid Solid)>? Bodies, string? Error)> build)
        {
            // ExecutionAndPublication runs the build at most once, even when several threads ask
            // for the bodies at the same moment.
            _built = new(build, LazyThreadSafetyMode.ExecutionAndPublication);
            Key = key;
        }

        public string Key { get; }

        public string? Error => _built.Value.Error;

        /// <summary>
        /// An override material wins over the fallback in the key, just as it does in Local. For
        /// example, key K mirrored with override M gives "K:m@M". With no override and fallback F
        /// it gives "K~F".
        /// </summary>
        public string KeyOf(bool mirror, string? over = null, string? fallback = null)
            => (mirror ? Key + ":m" : Key) + (over is not null ? "@" + over : fallback is not null ? "~" + fallback : "");

        /// The bodies as geometry parts: each one's material the override, else its own, else the fallback; reused
        /// while those materials and their colours stay the same.
        public IReadOnlyList<GeometryPart> Local(IModelView m, bool mirror, string? over = null, string? fallback = null)
        {
            var bodies = _built.Value.Bodies ?? [];
            Entity? MaterialOf(string? id) => id is not null && m.Get(id) is { Class: "IfcMaterial" } mat ? mat : null;
            var overMat = MaterialOf(over);
            var fallbackMat = MaterialOf(fallback);
            var mats = bodies.Select(b => overMat ?? (b.Material is not null ? Materials.Find(m, b.Material) : null) ?? fallbackMat).ToList();
            // The stamp records each body's chosen material id and colour, in body order. A colour
            // change on a material therefore rebuilds the parts even though the ids stay the same.
            var stamp = string.Join("|", mats.Select(x => x is null ? "" : x.Id + "=" + x.Str("color")));
            lock (this)
            {
                // The parts for a given mirror and material choice are reused only while the stamp
                // is unchanged. Otherwise they are built again and replace the stored entry.
                if (_local.TryGetValue((mirror, over, fallback), out var hit) && hit.Stamp == stamp) return hit.Parts;
                // A body with no material found gets the neutral colour #b9b2a6.
                var parts = bodies.Select((b, i) => new GeometryPart(b.Name, mats[i]?.Str("color") ?? "#b9b2a6",
                    mirror ? Mirrored(b.Solid) : b.Solid, mats[i]?.Id, "part:" + b.Name, null, null)).ToList();
                _local[(mirror, over, fallback)] = (stamp, parts);
                return parts;
            }
        }
    }
}
