/*
 * Defines the sunshade kinds' parameters, builds and checks shade specs as JSON, and works out
 * where each shade stands. The one-letter helpers build the parameter descriptors and style tuples
 * that the kinds and styles lists use. A spec starts from its kind's defaults, and Merge then
 * checks and applies caller values; Catalog and StylesCatalog expose the same data as JSON.
 * TypeFor picks an existing type or creates one, and Add places an instance in a storey linked to
 * that type. FrameOf turns an instance into a placement frame, and Blade and Spread supply the
 * blade sections and their positions.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Fixed shading, <c>IfcShadingDevice</c>. It is either a board hung over an opening or blades across one.
/// Each shade has a type that holds its spec.
/// </summary>
public static partial class Sunshades
{
    public const string Class = "IfcShadingDevice";
    public const string TypeClass = "IfcShadingDeviceType";
    public const string StylesKey = "sunshadeStyles";
    public const string QuantitySet = "Zensaren_SunshadeQuantities";

    /// <summary>
    /// Builds a length parameter; when no range is given it runs from 0 to 6. The optional pair
    /// names a parameter and the values of it under which this one is shown.
    /// </summary>
    private static ShadeParam L(string k, string l, double min = 0, double max = 6, (string hide, string[] of)? show = null) =>
        new(k, l, "length", min, max, null, show);

    private static ShadeParam N(string k, string l, double min, double max, (string, string[])? show = null) =>
        new(k, l, "number", min, max, null, show);

    private static ShadeParam A(string k, string l, double min, double max, (string, string[])? show = null) =>
        new(k, l, "angle", min, max, null, show);

    private static ShadeParam C(string k, string l, string[] c, (string, string[])? show = null) =>
        new(k, l, "choice", null, null, c, show);

    private static ShadeParam B(string k, string l, (string, string[])? show = null) =>
        new(k, l, "bool", null, null, null, show);

    private static ShadeParam M(string k, string l, (string, string[])? show = null) =>
        new(k, l, "material", null, null, null, show);

    /// <summary>
    /// Builds a JsonObject from key/node pairs in order, so a later pair with the same key
    /// overwrites an earlier one.
    /// </summary>
    private static JsonObject D(params (string, JsonNode)[] v)
    {
        var o = new JsonObject();
        foreach (var (k, n) in v) o[k] = n;
        return o;
    }

    /// <summary>
    /// Builds a style tuple whose spec begins with "kind" set to the kind; a pair keyed "kind" in v
    /// would replace it.
    /// </summary>
    private static (string Id, string Label, string Kind, JsonObject Spec) S(string id, string label, string kind,
        params (string, JsonNode)[] v) => (id, label, kind, D([("kind", kind), .. v]));

    public static ShadeKind? Find(string key) => Kinds.FirstOrDefault(k => k.Key == key);

    /// <summary>
    /// Defaults are deep-cloned because a JsonNode can belong to only one parent, and sharing them
    /// would also let edits leak back into the kind. Given values are merged last, so they override
    /// the defaults.
    /// </summary>
    public static JsonObject NewSpec(ShadeKind kind, JsonObject? given = null)
    {
        var spec = new JsonObject { ["kind"] = kind.Key };
        foreach (var (k, v) in kind.Defaults) spec[k] = v?.DeepClone();
        if (given != null) Merge(spec, given, kind);
        return spec;
    }

    /// <summary>
    /// Every given key must be a parameter of the kind, or a CommandException stops the merge; keys
    /// already applied stay in spec.
    /// </summary>
    public static void Merge(JsonObject spec, JsonObject given, ShadeKind kind)
    {
        foreach (var (k, v) in given)
        {
            // Skipping "kind" means a merge can never switch a spec to another kind.
            if (k == "kind") continue;
            var p = kind.Params.FirstOrDefault(x => x.Key == k)
                    ?? throw new CommandException($"A {kind.Label.ToLowerInvariant()} has no „{k}”.");
            // An explicit JSON null resets the parameter to its default, or to null when the kind
            // has no default for it.
            if (v == null) { spec[k] = kind.Defaults[k]?.DeepClone(); continue; }
            switch (p.Kind)
            {
                case "length" or "number" or "angle":
                {
                    if (Json.Number(v) is not { } x) throw new CommandException(p.Label + " is a number.");
                    // The 1e-9 slack lets values that only miss a bound by rounding through; with
                    // a maximum of 6, 6.0000000001 is accepted. A null Min or Max leaves that side
                    // open.
                    if ((p.Min is { } mn && x < mn - 1e-9) || (p.Max is { } mx && x > mx + 1e-9))
                        throw new CommandException($"{p.Label} runs from {p.Min} to {p.Max}.");
                    spec[k] = x;
                    break;
                }
                case "choice":
                    // When a parameter has no Choices list, every value is rejected.
                    if ((string?)v is not { } ch || !(p.Choices ?? []).Contains(ch))
                        throw new CommandException(p.Label + " is one of " + string.Join(", ", p.Choices ?? []) + ".");
                    spec[k] = ch;
                    break;
                case "bool":
                    // Only a JSON true or false is accepted; strings such as "true" throw.
                    spec[k] = v is JsonValue jv && jv.TryGetValue(out bool b) ? b
                        : throw new CommandException(p.Label + " is on or off.");
                    break;
                default:
                    // Material and any other kind: the value is trimmed, and an empty or blank
                    // name is stored as null.
                    spec[k] = ((string?)v)?.Trim() is { Length: > 0 } s ? s : null;
                    break;
            }
        }
    }

    /// <summary>
    /// Gives each kind with its parameters as JSON for a client; showIf becomes an object mapping
    /// the controlling key to its allowed values.
    /// </summary>
    public static JsonArray Catalog() => new(Kinds.Select(k => (JsonNode)new JsonObject
    {
        ["key"] = k.Key, ["label"] = k.Label, ["predefined"] = k.Predefined,
        ["objectType"] = k.ObjectType, ["over"] = k.Over,
        ["params"] = new JsonArray(k.Params.Select(p =>
        {
            var j = new JsonObject { ["key"] = p.Key, ["label"] = p.Label, ["kind"] = p.Kind, ["min"] = p.Min, ["max"] = p.Max };
            j["choices"] = p.Choices is { } c ? new JsonArray(c.Select(x => (JsonNode)x).ToArray()) : null;
            j["showIf"] = p.ShowIf is (var hideKey, var of)
                ? new JsonObject { [hideKey] = new JsonArray(of.Select(x => (JsonNode)x).ToArray()) }
                : null;
            return (JsonNode)j;
        }).ToArray()),
        ["defaults"] = k.Defaults.DeepClone()
    }).ToArray());

    /// <summary>
    /// Built-in styles are searched before the project's own styles. The result is a clone, so the
    /// caller can change it freely; null when neither list has the id.
    /// </summary>
    public static JsonObject? StyleSpec(IModelView m, string id) =>
        Styles.FirstOrDefault(s => s.Id == id).Spec?.DeepClone() as JsonObject
        ?? ProjectStyles.Of(m, StylesKey, id)?["spec"]?.DeepClone() as JsonObject;

    public static JsonArray StylesCatalog() => new(Styles.Select(s => (JsonNode)new JsonObject
        { ["id"] = s.Id, ["label"] = s.Label, ["kind"] = s.Kind, ["spec"] = s.Spec.DeepClone() }).ToArray());

    // —— reading —————————————————————————————————————————————————————

    public static Entity? TypeOf(IModelView m, Entity e) => Types.Of(m, e, TypeClass);

    /// <summary>
    /// An entity with no type yields a ShadeSpec over a null object.
    /// </summary>
    public static ShadeSpec SpecOf(IModelView m, Entity e) => new(TypeOf(m, e)?.Attrs["spec"] as JsonObject);

    /// <summary>
    /// A null id is looked up as an empty id; any entity that is not a sunshade type is rejected.
    /// </summary>
    private static Entity RequireType(IModelView m, string? id) =>
        m.Get(id ?? "") is { Class: TypeClass } e ? e : throw new CommandException("There is no such sunshade type.");

    private static string Unique(IModelView m, string name)
    {
        // Names are compared case-insensitively, so a new name that differs from an existing one
        // only in case still counts as taken.
        var names = m.OfClass(TypeClass).Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Names.Free(names.Contains, name);
    }

    private static string Mm(double v) => Numbers.Mm(v);

    /// <summary>
    /// Each material the spec names is made sure to exist in the model before the type refers to
    /// it.
    /// </summary>
    private static void EnsureMaterials(IEdit edit, JsonObject spec)
    {
        var s = new ShadeSpec(spec);
        foreach (var p in s.Kind.Params.Where(p => p.Kind == "material"))
            if (s.Str(p.Key) is { Length: > 0 } n) Materials.Ensure(edit, n);
    }

    public static Entity CreateType(IEdit edit, ShadeKind kind, string? name, JsonObject? given)
    {
        var attrs = given?.DeepClone() as JsonObject;
        // The copy has "kind" removed so that the caller's object is left untouched.
        attrs?.Remove("kind");
        var spec = NewSpec(kind, attrs);
        EnsureMaterials(edit, spec);
        var s = new ShadeSpec(spec);
        // With no name, kinds that hang over an opening are labelled with their projection in
        // millimetres after the kind label; other kinds use the plain kind label.
        var label = string.IsNullOrWhiteSpace(name)
            ? kind.Over
                ? kind.Label + " " + Mm(s.Num("projection", 0))
                : kind.Label
            : name.Trim();
        var t = new Entity(edit.NewId(), TypeClass, Unique(edit.Model, label),
            new JsonObject { ["spec"] = spec }, kind.Predefined);
        edit.Add(t);
        return t;
    }

    /// <summary>
    /// Precedence: an explicit type id, then a style, which always creates a new type, then a kind
    /// that defaults to "canopy". For a kind, the first existing type of that kind is reused before
    /// a new one is made.
    /// </summary>
    public static Entity TypeFor(IEdit edit, string? typeId, string? kind, string? style = null)
    {
        if (typeId != null) return RequireType(edit.Model, typeId);
        if (style != null)
        {
            var spec = StyleSpec(edit.Model, style) ?? throw new CommandException("There is no such sunshade style.");
            var label = Styles.FirstOrDefault(s => s.Id == style).Label
                        ?? (string?)ProjectStyles.Of(edit.Model, StylesKey, style)?["label"];
            // A style whose kind is unknown falls back to the first kind.
            return CreateType(edit, Find((string?)spec["kind"] ?? "") ?? Kinds[0], label, spec);
        }
        var k = Find(kind ?? "canopy")
                ?? throw new CommandException("A sunshade is one of " + string.Join(", ", Kinds.Select(x => x.Key)) + ".");
        return edit.Model.OfClass(TypeClass).FirstOrDefault(t => new ShadeSpec(t.Attrs["spec"] as JsonObject).Kind.Key == k.Key)
               ?? CreateType(edit, k, null, null);
    }

    /// <summary>
    /// The instance takes its type's name and the kind's objectType, is contained in the storey,
    /// and is linked to the type through IfcRelDefinesByType.
    /// </summary>
    private static Entity Add(IEdit edit, Entity storey, Entity type, JsonObject attrs)
    {
        var kind = new ShadeSpec(type.Attrs["spec"] as JsonObject).Kind;
        if (kind.ObjectType != null) attrs["objectType"] = kind.ObjectType;
        var e = new Entity(edit.NewId(), Class, type.Name, attrs, kind.Predefined);
        edit.Add(e);
        Spatial.Contain(edit, storey.Id, e.Id);
        edit.Relate("IfcRelDefinesByType", type.Id, e.Id);
        return e;
    }

    // —— frames ——————————————————————————————————————————————————————

    /// <summary>
    /// Where a board stands: at a host opening, along a stretch of wall, or on its own sketch line.
    /// <paramref name="flip"/> sits it on the other side of the wall.
    /// </summary>
    public static ShadeFrame? FrameOf(Entity e, IModelView m, ShadeSpec s)
    {
        // A host reference is tried first, then a wall stretch, then a sketch line. A missing
        // reference or a span of 0.05 or less gives null.
        var over = s.Kind.Over;
        var flip = e.Bool("flip");
        if (e.Str("host") is { } hostId)
        {
            if (m.Get(hostId) is { Class: "IfcWindow" or "IfcDoor" } host
                && Openings.OpeningOf(m, host.Id) is { } opening
                && Openings.WallOf(m, opening.Id) is { Class: "IfcWall" } wall)
            {
                var p = Openings.Place(m, opening);
                var f = Openings.FrameOf(m, wall, p.Along);
                bool hostFlip = host.Bool("flipSide");
                // Host flip and shade flip cancel out: both set gives the same normal and face as
                // neither.
                var n = (hostFlip ^ flip) ? f.Left : -f.Left;
                // The wall's face on that side.
                var faceY = (hostFlip ^ flip) ? f.YMax : f.YMin;

                var over0 = s.Num("overhangLeft"); var over1 = s.Num("overhangRight");
                var overhang = over0;
                // The board starts at the opening centre, less half its width and the left
                // overhang. With Along 3, Width 1.2 and a left overhang of 0.2 it starts at 2.2,
                // and its length is 1.4 plus the right overhang.
                var along = p.Along - p.Width / 2 - overhang;
                var length = p.Width + overhang + over1;
                var sill = f.Base + p.Sill;
                var head = sill + p.Height;
                // A board over the opening sits a gap above the head and is flat. Otherwise it
                // starts the "below" distance under the sill and rises past the opening by
                // "above".
                var z = over ? head + s.Num("gap") : sill - s.Num("below");
                var height = over ? 0 : p.Height + s.Num("below") + s.Num("above");
                var elevation = Spatial.Elevation(m, wall);
                if (length <= 0.05) return null;
                return new ShadeFrame(f.Start + f.Dir * along + f.Left * faceY, f.Dir, n, z, length, height, elevation, sill);
            }
            return null;
        }
        if (e.Str("wall") is { } wallId)
        {
            if (m.Get(wallId) is not { Class: "IfcWall" } wall) return null;
            // With no "to", the stretch runs 1 m from "from"; reversed ends are swapped. The wall
            // frame is sampled at the stretch's midpoint.
            double a = e.Num("from"), b = e.NumOrNull("to") ?? e.Num("from") + 1;
            if (b < a) (a, b) = (b, a);
            if (b - a < 0.05) return null;
            var f = Openings.FrameOf(m, wall, (a + b) / 2);
            var n = flip ? f.Left : -f.Left;
            var faceY = flip ? f.YMax : f.YMin;
            var elevation = Spatial.Elevation(m, wall);
            // Height is measured from the wall base.
            var z = f.Base + (e.NumOrNull("z") ?? (over ? 2.4 : 0.9));   // underside of the board
            return new ShadeFrame(f.Start + f.Dir * a + f.Left * faceY, f.Dir, n,
                z, b - a, over ? 0 : s.Num("height"), elevation, z);
        }
        // A sketch line needs both points more than 0.05 apart. Its height is measured from the
        // entity's own elevation, not from a wall.
        if (Args.TryPoint(e.Attrs["start"]) is { } a2
            && Args.TryPoint(e.Attrs["end"]) is { } b2 && (b2 - a2).Length > 0.05)
        {
            var along = (b2 - a2).Normalized();
            var left = flip ? along.Perp : -along.Perp;
            var elevation = Spatial.Elevation(m, e);
            var z = elevation + (e.NumOrNull("z") ?? (over ? 2.4 : 0.9));
            return new ShadeFrame(a2, along, left, z, (b2 - a2).Length, over ? 0 : s.Num("height"), elevation, z);
        }
        return null;
    }

    /// <summary>
    /// The section of one blade in the wall's y–z plane: <paramref name="w"/> wide, <paramref name="t"/> thick,
    /// centred on (<paramref name="yc"/>, <paramref name="zc"/>) and turned by <paramref name="deg"/>.
    /// </summary>
    private static List<(double, double)> Blade(double yc, double zc, double w, double t, double deg, string profile = "flat")
    {
        // The angle is negated before the rotation is applied.
        var a = -deg * Math.PI / 180;
        var c = Math.Cos(a);
        var s = Math.Sin(a);
        List<(double, double)> local;
        switch (profile)
        {
            case "aerofoil":
                // Six points run along the top and six back along the bottom. Thickness follows
                // sqrt(1 − 4u²/w²), floored at 0.05, so each tip keeps about 0.22 of the
                // half-thickness.
                local =
                [
                    ..Enumerable.Range(0, 6).Select(i => { var u = -w / 2 + w * i / 5; return (u, t / 2 * Math.Sqrt(Math.Max(.05, 1 - 4 * u * u / (w * w)))); }),
                    ..Enumerable.Range(0, 6).Select(i => { var u = w / 2 - w * i / 5; return (u, -t / 2 * Math.Sqrt(Math.Max(.05, 1 - 4 * u * u / (w * w)))); })
                ];
                break;
            case "box":
                // A box blade is never thinner than 0.04.
                local = [(-w / 2, -Math.Max(t, .04) / 2), (w / 2, -Math.Max(t, .04) / 2), (w / 2, Math.Max(t, .04) / 2), (-w / 2, Math.Max(t, .04) / 2)];
                break;
            default:
                local = [(-w / 2, -t / 2), (w / 2, -t / 2), (w / 2, t / 2), (-w / 2, t / 2)];
                break;
        }
        // Each local point is rotated by the angle and then shifted to the centre (yc, zc).
        return [.. local.Select(p => (yc + p.Item1 * c - p.Item2 * s, zc + p.Item1 * s + p.Item2 * c))];
    }

    /// <summary>
    /// Blade centres from <paramref name="a"/> to <paramref name="b"/>, evenly spread at about
    /// <paramref name="spacing"/> apart, with one at each end; a span too short gets one in its middle.
    /// </summary>
    private static List<double> Spread(double a, double b, double spacing)
    {
        // A span shorter than 1e-6 gets a single centre.
        if (b - a < 1e-6) return [(a + b) / 2];
        // Spacing is floored at 0.01 and the number of gaps is rounded, so a=0, b=1, spacing 0.3
        // gives 3 gaps and centres 0, 0.333, 0.667 and 1.
        var n = Math.Max(1, (int)Math.Round((b - a) / Math.Max(spacing, .01)));
        return [.. Enumerable.Range(0, n + 1).Select(i => a + (b - a) * i / n)];
    }
}
