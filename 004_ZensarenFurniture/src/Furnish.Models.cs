using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Mesh;
using Zensaren.Platform;
using GeoVec3 = Zensaren.Geometry.Vec3;
namespace Zensaren.Furniture;
internal sealed class SanitaryNetwork : IIfcNetwork
{
    /// <summary>
    /// Only ports are exported. Connections and systems are always empty for this network.
    /// </summary>
    public IEnumerable<IfcPort> PortsOf(IModelView model, Entity element) => Sanitary.PortsOf(model, element)
        .Select(p => new IfcPort(p.Key, p.At, p.Dir, p.Flow, "PIPE", Sanitary.SystemTypeOf(p.Service)));
    public IEnumerable<IfcPortConnection> Connections(IModelView model) => [];

    public IEnumerable<IfcSystemGroup> Systems(IModelView model) => [];
}

public static class UserModels
{
    public const string Class = "ZensarenModelAsset";
    public const string Prefix = "user:";
    public const int MaxBytes = 16 * 1024 * 1024;

    public static bool Is(string id) => id?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    /// <summary>A registered user model by its code, or null.</summary>
    public static FurnitureModel Find(string id) => id != null && Known.TryGetValue(id, out var k) ? k.Model : null;

    public static byte[] Bytes(string id) => Known.TryGetValue(id, out var k) ? k.Bytes : null;

    /// <summary>A model's identity under its settings: the hash of the bytes and of these attributes (sizes, zones, materials, mount, licence, source),
    /// so every one of them changes the code and an identical model is one asset.</summary>
    private static readonly string[] Settings = ["name", "group", "predefined", "objectType", "natural", "size", "min", "max", "zones", "slots",
        "mount", "against", "seats", "licence", "source"];

    private static string CodeOf(string glb, JsonObject attrs)
    {
        var sb = new StringBuilder(glb);
        // A missing attribute still writes its key with an empty value, so the settings always
        // hash in the same order. A string value goes in as JSON, quotes included.
        foreach (var s in Settings) sb.Append('|').Append(s).Append('=').Append(attrs[s]?.ToJsonString() ?? "");
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Only the first 16 hex digits (64 bits) of the SHA-256 are kept, so a code is "user:"
        // plus 16 lowercase hex characters, 21 characters in all.
        return Prefix + Convert.ToHexString(h)[..16].ToLowerInvariant();
    }

    /// <summary>A user model's code that is not registered yet comes back from its asset in the model.</summary>
    public static bool Ensure(IModelView m, string code)
    {
        if (!Is(code)) return false;
        if (Known.ContainsKey(code)) return true;
        var e = m.OfClass(Class).FirstOrDefault(x => x.Str("code") == code);
        if (e == null) return false;
        // Bad base64 in a stored asset makes Register throw a FormatException. That counts as "not
        // found" here, not as an error.
        try
        {
            Register(e);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static void EnsureAll(IModelView m)
    {
        foreach (var e in m.OfClass(Class)) Ensure(m, e.Str("code"));
    }

    private static double[] V(JsonNode n, double[] d) => n is JsonArray a && a.Count == 3
        && a.All(x => Json.Number(x) is double v && v > 0) ? a.Select(x => Json.Number(x)!.Value).ToArray() : d;

    private static string Register(Entity e)
    {
        var code = e.Str("code") ?? "";
        if (Known.ContainsKey(code)) return code;
        var bytes = Convert.FromBase64String(e.Str("glb") ?? "");
        // A model with no valid stored natural size is treated as 1 × 1 × 1. With no stored
        // limits, min defaults to a quarter of natural and max to four times it. For example, a
        // natural size of 2 gives min 0.5 and max 8.
        var natural = V(e.Attrs["natural"], [1, 1, 1]);
        var zones = new (double, double)?[3];
        for (var i = 0; i < 3; i++)
            if (e.Attrs["zones"]?["xyz"[i].ToString()] is JsonArray z && z.Count == 2 && Json.Number(z[0])is{ } f0 && Json.Number(z[1])is{ } f1
                && f0 >= 0 && f1 <= 1 && f0 <= f1) zones[i] = (f0, f1);
        // Only scalar slot values are kept. Arrays or objects under a material name are dropped.
        var slots = (e.Attrs["slots"] as JsonObject ?? new JsonObject()).Where(p => p.Value is JsonValue).ToDictionary(p => p.Key, p => (string)p.Value);
        Known[code] = (new FurnitureModel(code, e.Name, e.Str("group") ?? "My models", e.Str("predefined") ?? "NOTDEFINED", e.Str("objectType"),
            natural, V(e.Attrs["size"], natural), V(e.Attrs["min"], natural.Select(x => x * .25).ToArray()), V(e.Attrs["max"], natural.Select(x => x * 4).ToArray()),
            zones, slots, e.Num("mount", 0),
            e.Attrs["against"] is JsonValue w2 && w2.TryGetValue<bool>(out var up2) ? up2 : true, e.Bool("seats"),
            e.Str("licence") ?? "", e.Str("source") ?? ""), bytes);
        return code;
    }

    /// <summary>Validates the form's settings for a model (names, sizes, stretch zones, material roles, mount, flags)
    /// and folds them onto the attributes; the GLB bytes and the code are left alone.</summary>
    private static void Apply(JsonObject attrs, JsonObject a)
    {
        // A present key with a blank value removes the attribute. An absent key leaves the
        // attribute unchanged.
        foreach (var k in new[] { "group", "predefined", "objectType", "licence", "source" })  // a blank from the form takes it off, anything else is cast to a trimmed string
            if (a.ContainsKey(k))
            {
                var s = (string)a[k];
                if (s is { Length: > 0 }) attrs[k] = s.Trim(); else attrs.Remove(k);
            }
        foreach (var k in new[] { "size", "min", "max" })                        // three lengths above 0 and at most 50 m
        {
            if (a[k] is not JsonArray ar) continue;
            // Each of the three lengths must lie in (0, 50]. A single bad one rejects the whole
            // form; nothing is clamped.
            if (ar.Count != 3 || ar.Any(x => Json.Number(x) is not (> 0 and <= 50))) throw new CommandException($"A model's {k} is three lengths above 0 (m).");
            attrs[k] = ar.DeepClone();
        }
        // The zones object replaces the old zones entirely. An axis missing from the form, or not
        // given as a pair, ends up with no zone.
        if (a["zones"] is JsonObject z) // each axis's zone: two fractions, 0 ≤ a ≤ b ≤ 1
        {
            var o = new JsonObject();
            foreach (var ax in new[] { "x", "y", "z" })
                if (z[ax] is JsonArray pr && pr.Count == 2)
                {
                    // A non-number turns into -1, so it fails the range check instead of slipping
                    // through.
                    var lo = Json.Number(pr[0]) ?? -1; var hi = Json.Number(pr[1]) ?? -1;
                    if (lo < 0 || hi > 1 || lo > hi) throw new CommandException($"A stretch zone on {ax} is two fractions of the model, 0 to 1, the first not above the second.");
                    o[ax] = (JsonNode)new JsonArray((JsonNode)lo, (JsonNode)hi);
                }
            attrs["zones"] = o;
        }
        if (a["slots"] is JsonObject sl) // model material → role, each role one the furniture models know
        {
            var o = new JsonObject();
            foreach (var p in sl)
            {
                var role = p.Key;
                var mat = (string)p.Value ?? "body";
                // A value is accepted if it appears in either the model role list or the furniture
                // role order. A null value counts as "body".
                if (!FurnitureModels.Roles.Contains(mat) && !FurnitureKinds.RoleOrder.Contains(mat)) throw new CommandException($"„{mat}” is not a material role ({string.Join(", ", FurnitureModels.Roles)}).");
                o[role] = mat;
            }
            attrs["slots"] = o;
        }
        // Mount is clamped, not rejected. For example, 7 becomes 5 and -1 becomes 0.
        if (Json.Number(a["mount"]) is { } mo) attrs["mount"] = Math.Clamp(mo, 0, 5);
        foreach (var k in new[] { "against", "seats" }) if (a[k] is JsonValue b && b.TryGetValue<bool>(out var bv)) attrs[k] = bv;
    }

    /// <summary>After a model's code changes, the furniture types made of it follow it.</summary>
    private static void Repoint(ICommandContext ctx, string from, string to)
    {
        // The list is built first, so each Replace runs after the model has been enumerated, not
        // during it.
        foreach (var t in ctx.Model.OfClass("IfcFurnitureType").Where(t => (string)t.Attrs["spec"]?["model"] == from).ToList())
        { var attrs = t.CloneAttrs(); attrs["spec"]["model"] = to; ctx.Replace(t.With(null, attrs)); }
    }

    /// <summary>What a model takes along in a clipboard copy: its attributes and its name.</summary>
    public static JsonObject Carry(IModelView m, string code)
    {
        var e = m.OfClass(Class).FirstOrDefault(x => x.Str("code") == code);
        if (e == null) return null;
        var attrs = e.CloneAttrs();
        attrs["name"] = e.Name;
        return attrs;
    }

    /// <summary>Adds a carried model asset unless one with its code is already there, so a pasted type finds the model it refers to.</summary>
    public static void Bring(IEdit edit, JsonObject carried)
    {
        // Only user models are carried in. Any other code, or a missing one, leaves the paste
        // without an asset.
        if (carried is null || (string)carried["code"] is not { } code || !Is(code)) return;
        // An asset that is already present is never duplicated, because the code identifies bytes
        // plus settings.
        if (edit.Model.OfClass(Class).Any(x => x.Str("code") == code)) return;
        var attrs = (JsonObject)carried.DeepClone();
        var name = (string)attrs["name"] ?? "Model"; attrs.Remove("name");
        var glb = (string)attrs["glb"];
        // The limit on the base64 text is MaxBytes * 4 / 3 + 4. For 16 MiB that is 22369621 + 4 =
        // 22369625 characters. A full 16 MiB file encodes to 22369624, so it still passes.
        if (glb is not { Length: > 0 } || glb.Length > MaxBytes * 4 / 3 + 4) return;                      // the size limit, as in importModel
        // The name was removed just above. Import hashes without a "name" attribute, so it has to
        // be gone here too or the codes would never match.
        if (CodeOf(glb, attrs) != code) return;                                                          // the code belongs to the bytes: a tampered paste is not taken
        edit.Add(new Entity(edit.NewId(), Class, name, attrs, null));
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Furniture model", [], "#8a6a48", "resource"));
        r.Query("models", (q, _) => new JsonObject   // every model's attributes without the bytes, with its id, name and how many types use it
        {
            ["models"] = new JsonArray(q.Model.OfClass(Class).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).Select(e =>
            {
                var a = e.CloneAttrs(); a.Remove("glb"); a["id"] = e.Id; a["name"] = e.Name;
                // This counts the types whose spec points at this asset's code. deleteModel
                // applies the same test.
                a["types"] = q.Model.OfClass("IfcFurnitureType").Count(t => (string)t.Attrs["spec"]?["model"] == e.Str("code"));
                return (JsonNode)a;
            }).ToArray())
        });
        r.Command("importModel", "Import furniture model", (ctx, a) => // one GLB into this model, under its own name
        {
            var data = (string)a["data"] ?? throw new CommandException("Which file? A GLB, base64.");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(data); }
            catch (FormatException) { throw new CommandException("The file is not base64."); }
            // The limit is 16 × 1024 × 1024 bytes. An empty file is refused too.
            if (bytes.Length is 0 or > MaxBytes) throw new CommandException("A model's GLB is at most 16 MB.");
            // A GLB starts with a 12-byte header whose first four bytes are "glTF".
            if (bytes.Length < 12 || bytes[0] != 'g' || bytes[1] != 'l' || bytes[2] != 'T' || bytes[3] != 'F')
                throw new CommandException("That is not a GLB (binary glTF) file.");
            // The licence is required and is part of the code, so the same file under another
            // licence becomes a separate asset.
            var licence = ((string)a["licence"])?.Trim();                               // every asset says where it comes from
            if (licence is not { Length: > 0 }) throw new CommandException("Say the model's licence (CC0, CC-BY-4.0, your own…): it travels with it.");
            var (natural, mats) = Glb.Read(bytes);
            var attrs = new JsonObject
            {
                ["glb"] = Convert.ToBase64String(bytes),
                ["natural"] = new JsonArray(natural.Select(x => (JsonNode)x).ToArray()),
                ["slots"] = new JsonObject(mats.Select(n => KeyValuePair.Create(n, (JsonNode)"body"))),
            };
            Apply(attrs, a);                                              // the form's rest: sizes, zones, material roles, mount and type
            // The code is computed after Apply, so the form's settings are part of it.
            attrs["code"] = CodeOf((string)attrs["glb"], attrs);
            var e = new Entity(ctx.NewId(), Class, ((string)a["name"])?.Trim() is { Length: > 0 } nm ? nm : "Model", attrs, null);
            ctx.Add(e);
            // The asset is registered right away, so the returned code can be found in this
            // session.
            Register(e);
            return new JsonObject
            {
                ["id"] = e.Id, ["model"] = (string)attrs["code"],
                ["natural"] = attrs["natural"].DeepClone(),
                ["materials"] = new JsonArray(mats.Select(x => (JsonNode)x).ToArray()),
            };
        });
        r.Command("updateModel", "Change furniture model", (ctx, a) =>
        {
            if (ctx.Model.Get(((string)a["id"]) ?? "") is not { } e || e.Class != Class) throw new CommandException("There is no such furniture model.");
            var attrs = e.CloneAttrs();
            Apply(attrs, a);
            var old = e.Str("code") ?? "";
            var name = ((string)a["name"])?.Trim();
            attrs["code"] = CodeOf((string)attrs["glb"] ?? "", attrs);
            ctx.Replace(e.With(name is { Length: > 0 } ? name : e.Name, attrs));
            // The replaced entity is read back from the model so the new settings are registered
            // under the new code.
            Register(ctx.Model.Get(e.Id));  // pick up the new settings
            // Furniture types point at a model by its code. If they were not repointed, they would
            // keep the old code after any settings change.
            if ((string)attrs["code"] != old) Repoint(ctx, old, (string)attrs["code"]); // a changed model gets a new code: the types follow it
            return new JsonObject { ["model"] = (string)attrs["code"] };
        });
        r.Command("deleteModel", "Delete furniture model", (ctx, a) =>
        {
            if (ctx.Model.Get((string)a["id"] ?? "") is not { } e || e.Class != Class) throw new CommandException("There is no such furniture model.");
            var code = e.Str("code");
            var uses = ctx.Model.OfClass("IfcFurnitureType").Count(t => (string)t.Attrs["spec"]?["model"] == code);
            // A model in use cannot be deleted; its types would be left pointing at a code that no
            // longer exists.
            if (uses > 0) throw new CommandException($"{uses} furniture type{(uses == 1 ? " is" : "s are")} made of „{e.Name}”: delete or change them first.");
            ctx.Remove(e.Id);
            return null;
        });
    }

    /// <summary>Every asset decoded once, by code: the model + its bytes. The code is the hash of the bytes and of the settings, so the same model is one entry
    /// and nothing here goes stale. A concurrent dictionary: it is read from several threads.</summary>
    private static readonly ConcurrentDictionary<string, (FurnitureModel Model, byte[] Bytes)> Known = new();

    /// <summary>Reads a GLB: its bounding box turned from Y-up to Z-up, and the names of the materials that carry triangles.</summary>
    private static class Glb
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static (double[] Natural, List<string> Materials) Read(byte[] bytes)
        {
            var pieces = MeshImport.Gltf(bytes, true, null, new List<string>());                   // one piece per material
            // The map (x, y, z) → (x, -z, y) is a quarter turn about X. Up becomes Z and
            // handedness is kept.
            var vs = pieces.SelectMany(p => p.Vertices).Select(v => new GeoVec3(v.X, -v.Z, v.Y)).ToList(); // Y-up to the building's Z
            if (vs.Count == 0) throw new CommandException("The file has no triangles to make a model of.");
            var dims = new double[] { vs.Max(v => v.X) - vs.Min(v => v.X), vs.Max(v => v.Y) - vs.Min(v => v.Y), vs.Max(v => v.Z) - vs.Min(v => v.Z) };
            // Any axis under 1e-4 m (0.1 mm) counts as flat.
            if (dims.Any(x => x < 1e-4)) throw new CommandException("The model is flat on one axis: a piece of furniture has width, depth and height.");
            // Sizes are rounded to 6 decimals, so the natural size stored and hashed is stable.
            return (dims.Select(x => Math.Round(x, 6)).ToArray(),
                pieces.Where(p => p.Triangles.Count > 0).Select(p => p.Material ?? "_defaultMat")
                    .Distinct().ToList());
        }
    }
}
