/*
 * Stores a light dictionary under attrs["light"] on elements, types and materials, and registers
 * commands that write it and that import IES profiles. It also turns the model into placed light
 * sources. light.set validates its arguments once through Checked, then merges them into each
 * target's existing dictionary, or removes the dictionary when clear is set. Profile looks a key
 * up among built-in profiles, then generated ones, then stored profile entities, reparsing their
 * text on every lookup. Sources takes each instance's spec from its own or its type's dictionary
 * via Of, or else from a glowing material. Place then turns part bounds and that spec into a
 * position, direction and footprint.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Platform.Lighting;

/// <summary>Лампы: словарь света в attrs[light] у элемента, типа или материала, две команды, запросы профилей и световые
/// источники для подсвета.</summary>
public static class Lights
{
    public const string Key = "light";
    public const string ProfileClass = "ZensarenLightProfile";

    // ── модуль ────────────────────────────────────────────────────────────

    public static void Register(IModuleRegistry r)
    {
        // Declares the entity class that holds imported profiles, which light.addProfile creates
        // and Profile reads back by its "key" attribute.
        r.Class(new ClassDescriptor(ProfileClass, "Light profile", new[] { new FieldDescriptor(
            "key",
            "Key",
            "text",
            (double?)null,
            (double?)null,
            (string[]?)null,
            true,
            (IReadOnlyList<FieldDescriptor>?)null,
            (IReadOnlyList<IReadOnlyDictionary<string, string[]>>?)null) }, "#c8a040", "resource"));
        r.Command(
            "light.set",
            "Set light",
            (ctx, a) =>
            {
                var ids = Args.Ids(a);
                if (ids.Count == 0) throw new CommandException("Which elements, types or materials?");
                // Only a JSON boolean true clears; a string "true" or any other value does not.
                // Validation runs once, before any element is changed, so a bad argument changes
                // nothing.
                bool clear = (a["clear"] as JsonValue)?.TryGetValue<bool>(out var c) is true && c;
                var spec = clear ? null : Checked(ctx.Model, a);
                foreach (var id in ids)
                {
                    var e = ctx.Model.Get(id)
                        ?? throw new CommandException("There is no such element.");
                    // Spatial containers are refused; e.Class[3..] drops the first three
                    // characters, so "IfcBuildingStorey" gives "A buildingstorey gives no light."
                    if (e.Class is "IfcProject" or "IfcSite" or "IfcBuilding" or "IfcBuildingStorey")
                        throw new CommandException("A " + e.Class[3..].ToLowerInvariant() + " gives no light.");
                    var attrs = e.CloneAttrs();
                    if (clear) attrs.Remove(Key);
                    else
                    {
                        // Merge: keys in spec overwrite, other stored keys stay. DeepClone is
                        // needed because a JsonNode can have only one parent and spec is reused
                        // for every id.
                        var d = attrs[Key] as JsonObject ?? [];
                        foreach (var (k, v) in spec!) d[k] = v?.DeepClone();
                        attrs[Key] = d;
                    }
                    ctx.Replace(e.With(null, attrs));
                }
                return null;
            });
        r.Command(
            "light.addProfile",
            "Import light profile",
            (ctx, a) =>
            {
                var text = (string?)a["text"] ?? throw new CommandException("The file's text?");
                // The key comes from the text, so importing the same text again finds the existing
                // entity and adds nothing; the reply then carries the stored name, not the new
                // one.
                var key = LightProfiles.KeyOf(text);
                var nm = ((string?)a["name"])?.Trim();
                // A missing, empty or whitespace-only name falls back to "Light profile".
                string name = nm is { Length: > 0 } ? nm : "Light profile";
                // The text is parsed before anything is stored, so a file that fails to parse
                // never becomes an entity.
                var profile = LightProfile.FromIes(key, name, text, out var err)
                    ?? throw new CommandException(err ?? "Not an IES file.");
                var e = ctx.Model.OfClass(ProfileClass).FirstOrDefault(p => p.Str("key") == key);
                if (e is null)
                {
                    e = new Entity(
                        ctx.NewId(),
                        ProfileClass,
                        name,
                        new()
                        {
                            ["key"] = key,
                            ["text"] = text.Replace("\r\n", "\n"),
                        });
                    ctx.Add(e);
                }
                return new JsonObject
                {
                    ["id"] = e.Id,
                    ["key"] = key,
                    ["name"] = e.Name,
                    ["lumens"] = Math.Round(profile.Lumens),
                    ["beam"] = Math.Round(profile.BeamAngle, 1),
                };
            });
        // Returns every source found by Sources, each serialized by ToJson.
        r.Query("light.sources", (q, _) => new JsonArray([.. Sources(q).Select(ToJson)]));
        r.Query(
            "light.profile",
            (q, a) =>
            {
                var p = Profile(q.Model, (string?)a["key"]);
                return p is null ? null : ProfileJson(p, table: true);
            });
        // Built-ins come first, then stored profiles; a stored entity whose text no longer parses
        // gives null from Profile and is dropped by OfType.
        r.Query(
            "light.profiles",
            (q, _) => new JsonArray([.. LightProfiles.BuiltIns.Select(p => ProfileJson(p, table: false)),
                .. q.Model.OfClass(ProfileClass).Select(e => Profile(q.Model, e.Str("key")))
                    .OfType<LightProfile>().Select(p => ProfileJson(p, table: false))]));
    }

    /// <summary>Профиль в JSON: для списка — без таблицы, для одного профиля — с числом углов и самой таблицей.</summary>
    private static JsonObject ProfileJson(LightProfile p, bool table)
    {
        var j = new JsonObject
        {
            ["key"] = p.Key,
            ["name"] = p.Name,
            ["scale"] = Math.Round(p.Scale, 4),
            ["lumens"] = Math.Round(p.Lumens),
            ["beam"] = Math.Round(p.BeamAngle, 1),
            ["field"] = Math.Round(p.FieldAngle, 1),
            ["file"] = p.IsFile,
        };
        // Only the single-profile query gets the table; the 32 and 16 counts are fixed here rather
        // than read from the profile, and values are rounded to three decimals.
        if (table)
        {
            j["vertical"] = 32;
            j["horizontal"] = 16;
            j["table"] = new JsonArray([.. p.Table.Select(x => (JsonNode)Math.Round(x, 3))]);
        }
        return j;
    }

    /// <summary>Профиль по ключу: встроенный, синтезированный или импортированный в модель (читается из текста файла).</summary>
    public static LightProfile? Profile(IModelView m, string? key)
    {
        // A null or empty key means no profile. A built-in key shadows a generated or stored
        // profile with the same key.
        if (string.IsNullOrEmpty(key)) return null;
        if (LightProfiles.BuiltIn(key) is { } b) return b;
        if (LightProfiles.Generated(key) is { } g) return g;
        var e = m.OfClass(ProfileClass).FirstOrDefault(p => p.Str("key") == key);
        // Parse errors are discarded, so broken stored text yields null rather than an exception.
        return e is not null && e.Str("text") is { } t && LightProfile.FromIes(key, e.Name, t, out _) is { } p ? p : null;
    }

    /// <summary>Проверенный словарь светильника из аргументов команды: известные числа в границах, kind/at/aim из списков,
    /// профиль существует, луч не шире поля; иначе — ошибка команды.</summary>
    private static JsonObject Checked(IModelView m, JsonObject a)
    {
        var spec = new JsonObject();
        // Only keys present in the arguments are checked and copied, so absent keys keep their
        // stored values during the merge.
        foreach (var (k, min, max) in Numbers)
        {
            if (!a.ContainsKey(k)) continue;
            // Only width and length accept an explicit null, which is stored so the size is
            // measured from the element; null for any other key fails in Number.
            if (a[k] is null && k is "width" or "length") { spec[k] = null; continue; } // ширина/длина — по элементу
            var v = Zensaren.Model.Json.Number(a[k]) ?? throw new CommandException($"„{k}” is a number.");
            // The negated form also rejects NaN, since every comparison with NaN is false; kelvin
            // 900 fails with "between 1000 and 12000".
            if (!(v >= min && v <= max)) throw new CommandException($"„{k}” is between {min} and {max}.");
            spec[k] = v;
        }
        // Values must match a list member exactly; null or a non-string fails.
        foreach (var (k, set) in new[] { ("kind", LightSpec.Kinds), ("at", LightSpec.Ats), ("aim", LightSpec.Aims) })
            if (a.ContainsKey(k))
                spec[k] = (string?)a[k] is { } v && set.Contains(v)
                    ? v
                    : throw new CommandException($"„{k}” is one of {string.Join(", ", set)}.");
        if (a.ContainsKey("on"))
            spec["on"] = (a["on"] as JsonValue)?.TryGetValue<bool>(out var on) is true
                ? on
                : throw new CommandException("„on” is true or false.");
        // A null or empty profile is stored as null; any other value must resolve through Profile.
        if (a.ContainsKey("profile"))
        {
            string? prof = (string?)a["profile"];
            if (!string.IsNullOrEmpty(prof) && Profile(m, prof) is null)
                throw new CommandException("There is no light profile „" + prof + "”.");
            spec["profile"] = !string.IsNullOrEmpty(prof) ? prof : null;
        }
        // The check applies only when both values arrive in the same call; for example, beam 60
        // with field 40 is rejected.
        if (spec["beam"] is { } beam && spec["field"] is { } field && (double)beam > (double)field)
            throw new CommandException("The beam is inside the field: it cannot be wider.");
        return spec;
    }

    /// <summary>
    /// Bounds are inclusive at both ends, and this order is the order in which keys are checked.
    /// </summary>
    private static readonly (string Key, double Min, double Max)[] Numbers =
    [
        ("lumens", 0, 1e6), ("kelvin", 1000, 12000), ("beam", 1, 179), ("field", 1, 179), ("width", 0.01, 20), ("length", 0.01, 20),
    ];

    // ── lighting (model reader) ───────────────────────────────────────────

    public static LightSpec? Of(IModelView m, Entity e)
    {
        // The type's dictionary is read first and passed as the fallback for the element's own;
        // the result is null only when neither exists.
        var own = e.Attrs[Key] as JsonObject;
        var type = Types.Of(m, e)?.Attrs[Key] as JsonObject;
        return own is null && type is null ? null : LightSpec.Read(own, type is null ? null : LightSpec.Read(type));
    }

    /// <summary>Источники по всей модели: словарь — свой, от типа или от материала части; у каждого экземпляра своя ось (`rotation`).</summary>
    public static IReadOnlyList<LightSource> Sources(IQueryContext q)
    {
        var m = q.Model;
        var placed = new List<LightSource>();
        // Precomputing the ids of types that carry light means Of runs only for elements whose
        // type is in this set or that have their own dictionary.
        var lampTypes = m.Entities.Where(e => e.Class.EndsWith("Type", StringComparison.Ordinal) && e.Attrs[Key] is JsonObject)
            .Select(e => e.Id).ToHashSet();
        // материалы со словарём света: элемент с частью из такого материала светит сам
        var glowing = m.OfClass("IfcMaterial").Where(e => e.Attrs[Key] is JsonObject).ToDictionary(e => e.Id, e => e);
        foreach (var e in m.Entities)
        {
            // светят экземпляры, а не сами типы, материалы и профили
            if (e.Class is "IfcMaterial" || e.Class.EndsWith("Type", StringComparison.Ordinal) || e.Class == ProfileClass) continue;
            LightSpec? spec = null;
            string? from = null;
            var own = e.Attrs[Key] is JsonObject;
            // && binds tighter than ||: the element has its own dictionary, or its type is a lamp
            // type.
            if (own || lampTypes.Count > 0 && Types.Of(m, e) is { } t && lampTypes.Contains(t.Id)) spec = Of(m, e);
            ElementGeometry? g = null;
            // The material fallback runs only when no own or type spec exists. The first part made
            // of a glowing material wins, and geometry is fetched at most once per element.
            if (spec is null && glowing.Count > 0)
            {
                g ??= q.Geometry(e.Id);
                if (g?.Parts.FirstOrDefault(p => p.Material is not null && glowing.ContainsKey(p.Material)) is { } p)
                {
                    spec = LightSpec.Read(glowing[p.Material!].Attrs[Key] as JsonObject);
                    // from records the material id, so Place measures only the parts of that
                    // material.
                    from = p.Material;
                }
            }
            if (spec is null) continue;
            g ??= q.Geometry(e.Id);
            // Elements without geometry, or whose parts have no bounds, produce no source.
            if (g is { } gg && Place(e, spec, gg, from) is { } s) placed.Add(s);
        }
        return placed;
    }

    /// <summary>Где свет: по габаритам частей элемента (или только частей из светящегося материала). `at`: «top» — чуть ниже
    /// верха, «centre» — посередине, иначе — снаружи по направлению; направление — вниз при `aim` «down», иначе вверх;
    /// поперечная ось — по `rotation`, ширина и длина — заданные или по габаритам.</summary>
    public static LightSource? Place(Entity e, LightSpec spec, ElementGeometry g, string? from = null)
    {
        // lo and hi start at opposite extremes, so the first bounds replace them; if no part
        // contributes, lo.X stays above hi.X and the method returns null.
        var lo = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
        var hi = new Vec3(double.MinValue, double.MinValue, double.MinValue);
        foreach (var p in g.Parts)
        {
            if (from is not null && p.Material != from) continue;
            if (p.Bounds() is { } b) { lo = new(Math.Min(lo.X, b.Item1.X), Math.Min(lo.Y, b.Item1.Y), Math.Min(lo.Z, b.Item1.Z)); hi = new(Math.Max(hi.X, b.Item2.X), Math.Max(hi.Y, b.Item2.Y), Math.Max(hi.Z, b.Item2.Z)); }
        }
        if (lo.X > hi.X) return null;
        bool down = spec.Aim == "down";
        // For parts spanning z 0 to 3: "top" gives 3 − 0.45 = 2.55, "centre" gives 1.5, and any
        // other value with aim down gives −0.01.
        double z = spec.At switch
        {
            "top" => hi.Z - 0.15 * (hi.Z - lo.Z),
            "centre" => (lo.Z + hi.Z) / 2,
            _ => down ? lo.Z - 0.01 : hi.Z + 0.01, // под низом, если светит вниз, иначе над верхом
        };
        // Rotation is in degrees about the vertical axis; 0 gives across (1,0,0) and 90 gives
        // roughly (0,1,0).
        double deg = e.NumOrNull("rotation") ?? 0, rad = deg * Math.PI / 180;
        var across = new Vec3(Math.Cos(rad), Math.Sin(rad), 0);
        // Width projects the box extents onto across and length onto its perpendicular, each
        // floored at 0.05. For a 2 × 0.5 box at rotation 0, w = 2 and l = 0.5; at 90 they swap.
        double w = spec.Width ?? Math.Max(0.05, Math.Abs((hi.X - lo.X) * across.X) + Math.Abs((hi.Y - lo.Y) * across.Y));
        double l = spec.Length ?? Math.Max(0.05, Math.Abs((hi.X - lo.X) * across.Y) + Math.Abs((hi.Y - lo.Y) * across.X));
        // Position is the horizontal centre of the box at height z; the direction is always
        // straight down or straight up, never tilted by rotation.
        return new(e.Id, spec, new((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, z), new(0, 0, down ? -1 : 1), across, w, l, from);
    }

    public static JsonObject ToJson(LightSource s)
    {
        // Placement fields are added to the spec's own JSON. Direction is not rounded because its
        // components are only 0 or ±1. material is null when the spec came from the element or its
        // type.
        var j = s.Spec.ToJson();
        j["id"] = s.ElementId;
        j["position"] = new JsonArray(Math.Round(s.Position.X, 4), Math.Round(s.Position.Y, 4), Math.Round(s.Position.Z, 4));
        j["direction"] = new JsonArray(s.Aim.X, s.Aim.Y, s.Aim.Z);
        j["across"] = new JsonArray(Math.Round(s.Across.X, 6), Math.Round(s.Across.Y, 6), Math.Round(s.Across.Z, 6));
        j["width"] = Math.Round(s.Width, 4);
        j["length"] = Math.Round(s.Length, 4);
        j["material"] = s.From;
        return j;
    }
}
