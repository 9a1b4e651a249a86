using System.Text.Json.Nodes;
using System.Text;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Furniture;

/// <summary>
/// The furniture library: a piece of furniture kept to be put in anywhere.
/// One thing goes in — a <c>IfcFurnitureType</c> — carrying the materials it is made of, with their
/// attributes and the pictures that dress them, and the model it refers to.
/// <br/>
/// An item carries no geometry and no place: what it is, is its spec.
/// <br/>
/// A piece whose spec and predefined type match a furniture type already in the model is not a new one:
/// the existing one is used.
/// </summary>
public static class LibraryItems
{
    public const string ItemClass = "IfcFurnitureType";

    // material attributes that refer to other entities of the model — they mean nothing outside it
    private static readonly string[] ByReference = Images.MaterialKeys;

    private static readonly (string Attr, string Key)[] Carried =
        [("textureImage", "image"), ("normalImage", "normalMap"), ("bumpImage", "bumpMap"),
         ("roughnessImage", "roughnessMap"), ("aoImage", "aoMap")];

    /// <summary>Puts a piece of furniture away: the materials it is made of — read from the spec
    /// (<see cref="MaterialNames"/>) — carried along with their attributes, including every picture
    /// they refer to; and the model the spec names, if there is one.</summary>
    public static JsonObject Of(IModelView m, Entity type)
    {
        if (type.Class != ItemClass)
            throw new CommandException("Only a furniture type goes into the furniture library.");
        JsonObject spec = type.Attrs["spec"] as JsonObject
            ?? throw new CommandException("The furniture type has no spec.");

        // what the item is made of: each material by name, with its attributes and pictures where the
        // model has it, by name alone where it does not
        JsonArray materials = [];
        foreach (var name in MaterialNames(spec))
        {
            // A material the model lacks is still listed by name, so the receiving model can at
            // least create it.
            var mat = Materials.Find(m, name);
            if (mat == null)
                materials.Add(new JsonObject { ["name"] = name });
            else
            {
                var attrs = mat.CloneAttrs();
                // Attributes that point at other entities are removed because their ids mean
                // nothing in another project; the pictures travel instead under the «Carried»
                // keys.
                foreach (var k in ByReference) attrs.Remove(k);
                var entry = new JsonObject { ["name"] = mat.Name, ["attrs"] = attrs };
                foreach (var (attr, key) in Carried)
                {
                    var img = Images.Of(m, mat, attr);
                    if (img != null)
                        entry[key] = new JsonObject
                        {
                            ["name"] = img.Name, ["mime"] = img.Str("mime"), ["data"] = img.Str("data"),
                        };
                }
                materials.Add(entry);
            }
        }

        var item = new JsonObject
        {
            ["class"] = ItemClass, ["name"] = type.Name, ["spec"] = spec.DeepClone(), ["materials"] = materials,
        };
        // the predefined type is kept, where the project has it
        if (type.PredefinedType != null) item["predefinedType"] = type.PredefinedType;
        // the model the spec refers to
        if (UserModels.Carry(m, (string)spec["model"]) is { } model)
            item["model"] = model;
        return item;
    }

    /// <summary>The names of the materials a piece is made of — those of its kind's roles and those
    /// the spec lists under «materials». Names are compared case-blind; blank names are skipped.</summary>
    public static IReadOnlyList<string> MaterialNames(JsonObject spec)
    {
        var names = new List<string>();

        // The kind's roles are read only when the kind is known; an unknown kind contributes just
        // the listed «materials».
        if (FurnitureKinds.Find((string?)(spec["kind"] as JsonValue)) is { } fkind)
        {
            Spec args = new(spec);
            foreach (string role in fkind.Roles)
                Add(args.MaterialName(role));
        }

        if (spec["materials"] is JsonObject mats)
            foreach (var (_, node) in mats)
                Add(node is JsonValue v && v.TryGetValue<string>(out var n) ? n : null);
        return names;

        void Add(string? n)
        {
            if (string.IsNullOrWhiteSpace(n)) return;
            // The first spelling seen is kept; a later name differing only in case is dropped, so
            // role names come before «materials» entries.
            if (!names.Contains(n, StringComparer.OrdinalIgnoreCase)) names.Add(n);
        }
    }

    /// <summary>Reads an item out of the library into a venue\'s model.</summary>
    /// <param name="edit">The model it goes into.</param>
    /// <param name="item">What <see cref="Of"/> folded away.</param>
    /// <returns>The piece of furniture carrying the item\'s spec — an existing one with the same spec
    /// and predefined type, when the model has one already; otherwise one of a name not taken — and
    /// whether it was there already.</returns>
    /// <exception cref="CommandException">The item is not a furniture type, has no spec, or is of a
    /// kind this edition does not build.</exception>
    public static (Entity Item, bool Existing) Insert(IEdit edit, JsonObject item)
    {
        // An item with no «class» at all is let through; only a class naming something else is
        // refused.
        if (item["class"] is { } cl && (string?)cl != ItemClass)
            throw new CommandException("This library item is a " + (string?)cl + ", not a furniture type.");
        JsonObject spec = item["spec"] as JsonObject
            ?? throw new CommandException("The library item has no spec.");
        // A missing kind casts to null, which the lookup below then refuses.
        string kind = (string?)(spec["kind"] as JsonValue)!;
        // a spec of a kind this edition does not build is no piece
        if (FurnitureKinds.Find(kind) == null)
            throw new CommandException("This piece of furniture is of a kind („" + kind + "”) this edition of Zensaren does not build.");

        // the model it refers to
        UserModels.Bring(edit, item["model"] as JsonObject);

        // Without a stored predefined type, the one the kind gives for this spec is used, so the
        // match below compares like with like.
        string? predefined = (string?)item["predefinedType"] ?? FurnitureKinds.IfcOf(new Spec(spec)).Type;

        // the materials it is made of that the model does not have yet, with the pictures that dress them
        if (item["materials"] is JsonArray imats)
            foreach (var entry in imats)
            {
                if (entry is not JsonObject o) continue;
                string? entryName = ((string?)o["name"])?.Trim();
                // A material already in the model, matched by name, is left as it is: its
                // attributes and pictures from the item are not applied.
                if (entryName is { Length: > 0 } && Materials.Find(edit.Model, entryName) == null)
                {
                    var attrs = o["attrs"] is JsonObject entryAttrs ? (JsonObject)entryAttrs.DeepClone() : new JsonObject();
                    // Attributes referring to entities of the source model are dropped again,
                    // since an item from elsewhere may still carry them.
                    foreach (var k in ByReference) attrs.Remove(k);
                    // A colour is kept only when it is a seven-character string, such as
                    // "#a0b1c2"; anything else is replaced by the kind's colour for that name, or
                    // the material default.
                    if ((string?)attrs["color"] is not { Length: 7 })
                        attrs["color"] = FurnitureKinds.ColorOf(entryName) ?? Materials.DefaultColor(entryName);
                    // A picture is brought in only with non-empty data and a known mime type; each
                    // one becomes a new image, even when an identical one is already there.
                    foreach (var (attr, key) in Carried)
                        if (o[key] is JsonObject img
                                && (string?)img["data"] is { Length: > 0 } data
                                && (string?)img["mime"] is { } mime && Images.Mimes.Contains(mime))
                        {
                            var image = new Entity(edit.NewId(), "ZensarenImage",
                                ((string?)img["name"])?.Trim() is { Length: > 0 } imageName ? imageName : entryName,
                                new JsonObject { ["mime"] = mime, ["data"] = data });
                            edit.Add(image);
                            attrs[attr] = image.Id;
                        }
                    edit.Add(new Entity(edit.NewId(), "IfcMaterial", entryName, attrs));
                }
            }
        // every material the spec names, last
        foreach (string fn in MaterialNames(spec))
            Materials.Ensure(edit, fn, FurnitureKinds.ColorOf(fn));

        // present, with the same spec: canonical order of keys, so the same values in another order
        // count as present
        string canon = Canonical(spec);
        // An existing type is reused only when both the predefined type and the canonical spec
        // match; key order in the spec does not matter, but array order and every value do.
        if (edit.Model.OfClass(ItemClass).FirstOrDefault(t => t.Attrs["spec"] is JsonObject x && t.PredefinedType == predefined
                && Canonical(x) == canon) is { } existing)
            return (existing, true);

        // A blank or missing name falls back to "Furniture" before a free variant of it is chosen.
        string name = (string?)item["name"] is { } nm && nm.Trim() is { Length: > 0 } t ? t : "Furniture";
        var sheet = new Entity(edit.NewId(), ItemClass, FreeName(edit.Model, name), new JsonObject
        {
            ["spec"] = spec.DeepClone(),
        }, predefined);
        edit.Add(sheet);
        return (sheet, false);
    }

    /// <summary>
    /// The set of taken names is case-blind, so "Chair" counts as taken when "chair" exists.
    /// </summary>
    private static string FreeName(IModelView m, string name) =>
        Names.Free(m.OfClass(ItemClass).Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase).Contains, name);

    /// <summary>Serialization with sorted keys and invariant round-trip numbers, so equal specs compare
    /// equal whatever order their keys were written in.</summary>
    public static string Canonical(JsonNode? node)
    {
        StringBuilder sb = new();
        Write(node, sb);
        return sb.ToString();
    }

    private static void Write(JsonNode? node, StringBuilder sb)
    {
        switch (node)
        {
            case null: sb.Append("null"); return;
            case JsonObject o:
                sb.Append('{');
                bool first = true;
                // Ordinal ordering keeps the output the same whatever culture the process runs in.
                foreach (var (key, v) in o.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // The key goes through JSON encoding so quotes and escapes in it cannot blur
                    // the boundaries between entries.
                    sb.Append(JsonValue.Create(key)!.ToJsonString()).Append(':');
                    Write(v, sb);
                }
                sb.Append('}');
                return;
            case JsonArray a:
                sb.Append('[');
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Write(a[i], sb);
                }
                sb.Append(']');
                return;
            default:
                var nv = (JsonValue)node;
                // Numbers are written as invariant round-trip doubles, so 1, 1.0 and 1e0 all give
                // "1" and compare equal; other values keep their JSON text.
                if (Json.Number(nv) is { } d && nv.GetValueKind() == System.Text.Json.JsonValueKind.Number)
                    sb.Append(d.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                else sb.Append(nv.ToJsonString());
                return;
        }
    }
}
