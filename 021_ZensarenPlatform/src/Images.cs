using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Named images are project-level entities of their own (like saved views / storeys):
/// material textures are references to them, so the project stays compact and the raster
/// is stored once. A class NOT starting with "ifc" — invisible to the IFC exporter, like saved views.
/// </summary>
public static class Images
{
    public const string Class = "ZensarenImage";
    /// <summary>Size cap on an image's decoded bytes: 8 MB.</summary>
    public const int MaxBytes = 8 * 1024 * 1024;
    public static readonly string[] Mimes = ["image/png", "image/jpeg"];
    /// <summary>The material keys that reference an image entity.</summary>
    public static readonly string[] MaterialKeys = ["textureImage", "normalImage", "bumpImage", "roughnessImage", "aoImage"];
    /// <summary>Map slot in → material key out.</summary>
    public static readonly (string slot, string key)[] MapKeys =
        [("color", "textureImage"), ("normal", "normalImage"), ("bump", "bumpImage"), ("roughness", "roughnessImage"), ("ao", "aoImage")];
    /// <summary>Any entity that references images by entity id: the named materials plus the marking poster.</summary>
    private static readonly string[] Uses = [.. MaterialKeys, "image"];

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Image", new[] { new FieldDescriptor("mime", "Type", "text", ReadOnly: true) },
            "#888888", Kind: "resource"));
        r.Command("image.add", "Import image", (ctx, a) =>
        {
            // A missing mime becomes "", which the allowed list rejects in Checked.
            var mime = (string?)a["mime"] ?? "";
            var data = Checked(mime, (string?)a["data"]);
            var name = ((string?)a["name"])?.Trim();
            // A missing, empty or whitespace-only name falls back to "Image".
            var e = new Entity(ctx.NewId(), Class, name is { Length: > 0 } ? name : "Image",
                new JsonObject { ["mime"] = mime, ["data"] = data });
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });
    }

    /// <summary>PNG/JPEG magic bytes → mime; null otherwise (the file is not one of the allowed formats).</summary>
    public static string? Sniff(byte[] b)
    {
        // PNG magic is `0x89 0x50 0x4E 0x47` = "\x89PNG"; JPEG magic is `FF D8 FF`
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
        // The file must be longer than the three magic bytes.
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        return null;
    }

    /// <summary>A project image with the SAME mime + bytes, if one exists (re-importing the same texture → same entity).</summary>
    public static Entity? Same(IModelView m, string? mime, string? data) =>
        m.Entities.FirstOrDefault(e => e.Class == Class && e.Str("mime") == mime && e.Str("data") == data);

    /// <summary>Validate + normalize an import's inline base64: a known mime, real PNG/JPEG magic, within the size cap.</summary>
    public static string Checked(string? mime, string? data)
    {
        if (mime == null || !Mimes.Contains(mime)) throw new CommandException("An image is a PNG or a JPEG.");
        byte[] b;
        // A null data field decodes as empty and then fails the length check below.
        try { b = System.Convert.FromBase64String(data ?? ""); }
        catch (System.FormatException) { throw new CommandException("The image's data is not base64."); }
        // Empty data, including a null data field that decoded as "", is rejected here under the
        // same size message.
        if (b.Length == 0 || b.Length > MaxBytes) throw new CommandException($"An image is at most {MaxBytes / (1024 * 1024)} MB.");
        // The declared mime must match the bytes, so a JPEG sent as image/png is rejected.
        if (Sniff(b) != mime) throw new CommandException($"The file is not a {(mime == "image/png" ? "PNG" : "JPEG")} image.");
        // Re-encoding gives one canonical base64 form for the same bytes, so Same can find a
        // re-import by plain string equality.
        return System.Convert.ToBase64String(b);
    }

    /// <summary>The image a material's key references — null when unset or dangling (kept building; the material renders plain).</summary>
    public static Entity? Of(IModelView m, Entity material, string key = "textureImage")
    {
        var id = material.Str(key);
        // A dangling id, or one now held by a non-image entity, yields null rather than a wrong
        // entity.
        return id != null && m.Get(id) is { Class: Class } i ? i : null;
    }

    /// <summary>The material's texture size (width, height); [1, 1] when unset or not positive.</summary>
    public static double[] SizeOf(Entity material) =>
        material.Attrs["textureSize"] is JsonArray a && a.Count == 2
        && Json.Number(a[0]) is { } w && Json.Number(a[1]) is { } h && w > 0 && h > 0
        ? [w, h] : [1, 1];

    /// <summary>The pool entry's bytes (decoded from base64).</summary>
    public static byte[] Bytes(Entity image) => System.Convert.FromBase64String(image.Str("data") ?? "");

    /// <summary>Remove an image unless another entity references it (teardown names the image and calls this next).</summary>
    public static void DropIfUnused(ICommandContext ctx, string? imageId, string? except)
    {
        // Only an existing entity of the image class is removed, so an id that now names another
        // kind of entity is left alone.
        if (imageId == null || ctx.Model.Get(imageId) is not { Class: Class }) return;
        // The entity being torn down still holds the id, so it is skipped via except; image
        // entities are skipped too because they hold no references.
        if (ctx.Model.Entities.Any(e => e.Id != except && e.Class != Class
            && Uses.Any(k => e.Str(k) == imageId))) return;
        ctx.Remove(imageId);
    }
}
