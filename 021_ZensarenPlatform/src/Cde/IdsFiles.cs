// The project keeps its IDS files inside the model (ZensarenIdsFile).
// Added / replaced / removed are commands like everything else.
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Platform.Cde;

/// <summary>
/// Keeps IDS texts as model entities of one class: Register wires the ids.* commands and the
/// ids.files query, Store does the add-or-replace work, and Rules reads the two toggles that
/// ids.setRules writes into the project's "cde" settings.
/// </summary>
public static class IdsFiles
{
    /// <summary>
    /// The same class name is registered as the descriptor, filtered on by All, and checked by
    /// ids.remove before it removes anything.
    /// </summary>
    public const string Class = "ZensarenIdsFile";
    /// <summary>
    /// Store compares this with the UTF-8 byte count, not the string length, so non-ASCII text
    /// reaches the limit sooner; its error message divides by 1,000,000 and prints "4 MB".
    /// </summary>
    public const int MaxBytes = 4_000_000; // 4 MB of UTF-8 text

    /// <summary>All ZensarenIdsFile entities, oldest first, ties by Id.</summary>
    public static IEnumerable<Entity> All(IModelView m) =>
        m.OfClass(Class).OrderBy(e => e.Str("addedAt"), StringComparer.Ordinal).ThenBy(e => e.Id, StringComparer.Ordinal);

    /// <summary>The entity's IDS text — the body, out of <c>Attrs["xml"]</c>.</summary>
    public static string Text(Entity e) => e.Str("xml");

    /// <summary>Both toggles at once. Missing keys → defaults (true / true).</summary>
    public static (bool Blocks, bool OnSubmit) Rules(IModelView m)
    {
        // If "ids" is missing or is not an object, ids is null and both toggles fall back to true
        // through ell.
        var ids = Cde.Settings(m)["ids"] as JsonObject;
        return (ell(ids?["blocks"], true), ell(ids?["onSubmit"], true));
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 bytes, 64 characters; Store uses it to find identical
    /// text stored under any file name.
    /// </summary>
    static string Hash(string text) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>The IPC reply line, sans the 'xml' body.</summary>
    public static JsonObject ToJson(Entity e) => new()
    {
        ["id"] = e.Id, ["name"] = e.Name,
        ["file"] = e.Str("file"), ["title"] = e.Str("title"), ["version"] = e.Str("version"),
        ["specifications"] = (int)(e.NumOrNull("specifications") ?? 0),
        ["size"] = (long)(e.NumOrNull("size") ?? 0),
        ["sha256"] = e.Str("sha256"),
        ["addedAt"] = e.Str("addedAt"), ["addedBy"] = e.Str("addedBy"),
    };

    /// <summary>
    /// The verbs. ids.store (args.files = [{file, xml, title?, version?, author?, id?}]; no args.files = one
    /// file at top level) — SHA already in the project → error, same path + different bytes → replace that
    /// one. ids.remove (args.id). ids.setRules (args.blocks, args.onSubmit). ids.writeRemarks (args.remarks).
    /// Query: ids.files (args.text? — bodies too).
    /// </summary>
    public static void Register(IModuleRegistry r)
    {
        // No fields are declared, because every value lives in the entity's attrs as written by
        // Store.
        r.Class(new ClassDescriptor(Class, "IDS file", Array.Empty<FieldDescriptor>(), Color: "#888888", Kind: "resource", Template: false));
        r.Command("ids.store", "Add IDS file", (ctx, a) =>
        {
            // Without a files array, the request itself is one file, and the reply is one object
            // rather than an array.
            if (a["files"] is not JsonArray many) return Store(ctx, a);   // no args.files = one file, top level
            // Elements that are not objects are skipped; an exception from any element ends the
            // command at that element.
            return new JsonArray([.. many.OfType<JsonObject>().Select(x => Store(ctx, x))]);   // args.files = several, one by one
        });
        r.Command("ids.remove", "Remove IDS file", (ctx, a) =>
        {
            var e = ctx.Model.Get((string?)a["id"] ?? "");
            // An id that belongs to an entity of another class is refused, so this command only
            // removes IDS entities.
            if (e == null || e.Class != Class) throw new CommandException("There is no such IDS file.");
            ctx.Remove(e.Id);
            return null;
        });
        r.Command("ids.setRules", "IDS settings", (ctx, a) =>
        {
            var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();
            // cde and ids are deep-cloned before editing, so the JSON nodes held by the current
            // project entity are not changed; the edited copies go back in through With and
            // Replace.
            var cde = (attrs["cde"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
            var ids = (cde["ids"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
            foreach (var key in new[] { "blocks", "onSubmit" })                                // only the ones asked for
                if (a[key] is JsonValue v && v.TryGetValue<bool>(out var on)) ids[key] = on;
            cde["ids"] = ids; attrs["cde"] = cde;
            ctx.Replace(project.With(attrs: attrs));
            // The reply is read back through Rules, so it shows the effective values, defaults
            // included.
            var t = Rules(ctx.Model);
            return new JsonObject { ["blocks"] = t.Blocks, ["onSubmit"] = t.OnSubmit };
        });
        r.Query("ids.files", (q, a) =>
        {
            var t = Rules(q.Model);
            return new JsonObject
            {
                ["files"] = new JsonArray([.. All(q.Model).Select(e =>
                {
                    var j = ToJson(e);
                    // Bodies are added only when text is the boolean true; a string "true" is
                    // ignored.
                    if (a["text"] is JsonValue tv && tv.TryGetValue<bool>(out var withText) && withText) j["xml"] = Text(e);
                    return j;
                })]),
                ["blocks"] = t.Blocks, ["onSubmit"] = t.OnSubmit,
            };
        });
        r.Command("ids.writeRemarks", "IDS remarks", (ctx, a) =>
        {
            var new0 = 0; var updated = 0;
            var ids = new JsonArray();
            foreach (var node in (a["remarks"] as JsonArray) ?? new JsonArray())
            {
                // Entries that are not objects are skipped without counting.
                if (node is not JsonObject r) continue;
                var guidV = Remarks.Bcf.ParseGuid((string?)r["guid"]);
                if (guidV == null) throw new CommandException("A remark needs its GUID.");
                var guid = guidV.Value;
                var title = ((string?)r["title"])?.Trim();
                if (string.IsNullOrEmpty(title)) throw new CommandException("A remark has a title.");
                var sel = ((r["selection"] as JsonArray) ?? new JsonArray()).Select(s => (string?)s)
                              .OfType<string>().ToList();
                // The viewpoint GUID is derived from the remark's GUID and "viewpoint"; that is
                // the GUID the re-run path below compares to drop the older viewpoint.
                var vp = new Remarks.BcfViewpoint(
                    Zensaren.Model.GlobalId.ToGuid(Zensaren.Model.GlobalId.Derive(guid.ToString("N"), "viewpoint")),
                    Remarks.BcfCamera.From(r["camera"])!, sel, true, [], [], [], null, null);
                var now = Remarks.Bcf.Now();
                // The remark's own author comes first, then the request's author, then "Zensaren".
                // An empty string counts as absent at each step.
                var author = (string?)r["author"] is { Length: > 0 } ra ? ra : (string?)a["author"] is { Length: > 0 } a2 ? a2 : "Zensaren";
                var topic = ctx.Model.Get(Remarks.Remarks.IdOf(guid));
                if (topic != null && topic.Class == "ZensarenRemark")
                {
                    // Re-run: put the fresh viewpoint in front of the kept ones (an older one with the same
                    // GUID is dropped); a remark that is no longer open is opened again.
                    var t = Remarks.Remarks.Read(topic);
                    // An open status is kept as it is; any other status becomes "Open".
                    var status = Remarks.Remarks.IsOpen(t.Status) ? t.Status : "Open";
                    ctx.Replace(Remarks.Remarks.ToEntity(t with
                    {
                        Title = title, Description = (string?)r["description"], Status = status,
                        ModifiedDate = now, ModifiedAuthor = author,
                        Viewpoints = [vp, .. t.Viewpoints.Where(v => v.Guid != vp.Guid)],
                    }));
                    updated++;
                }
                else if (ctx.Model.Get(Remarks.Remarks.IdOf(guid)) != null)
                    throw new CommandException("Something else has this remark's id.");
                else
                {
                    // A new topic is an "Issue" with status "Open" and priority "Normal" unless
                    // one is given, and it holds only the fresh viewpoint.
                    ctx.Add(Remarks.Remarks.ToEntity(new Remarks.BcfTopic(guid, title, (string?)r["description"], "Issue", "Open",
                        (string?)r["priority"] ?? "Normal", null, now, author, null, null, null, null, null, [], [], [vp], null)));
                    new0++;
                }
                // The ids list covers both new and updated remarks, in input order.
                ids.Add(Remarks.Remarks.IdOf(guid));
            }
            return new JsonObject { ["made"] = new0, ["updated"] = updated, ["ids"] = ids };
        });
    }

    static JsonObject Store(ICommandContext ctx, JsonObject a)
    {
        var xml = (string?)a["xml"] ?? throw new CommandException("The IDS file's text is missing.");
        if (Encoding.UTF8.GetByteCount(xml) > MaxBytes) throw new CommandException($"The IDS file is over {MaxBytes / 1_000_000} MB.");
        // GetFileName drops directories, so "specs/a.ids" becomes "a.ids"; a blank or missing name
        // becomes "requirements.ids".
        var file = Path.GetFileName((((string?)a["file"])?.Trim()) is { Length: > 0 } f ? f : "requirements.ids");   // no path
        var sha = Hash(xml);
        var all = All(ctx.Model).ToList();
        var dup = all.FirstOrDefault(e => e.Str("sha256") == sha);
        // The same text is refused unless the request names that very entity by id, so storing it
        // again under its own id succeeds.
        if (dup != null && (string?)a["id"] != dup.Id) throw new CommandException($"The project has this IDS already („{dup.Name}”).");
        // Without an id, a file name that matches ignoring case is replaced, e.g. "Reqs.IDS"
        // replaces "reqs.ids"; with an id, that entity must exist.
        var replacing = string.IsNullOrEmpty((string?)a["id"])
            ? all.FirstOrDefault(e => string.Equals(e.Str("file"), file, StringComparison.OrdinalIgnoreCase))   // same path → replace
            : all.FirstOrDefault(e => e.Id == (string?)a["id"]) ?? throw new CommandException("There is no such IDS file.");
        var body = ((string?)a["title"])?.Trim();
        var attrs = new JsonObject
        {
            ["file"] = file, ["xml"] = xml, ["sha256"] = sha, ["size"] = Encoding.UTF8.GetByteCount(xml),
            ["title"] = body,
            ["version"] = (string?)a["version"],
            ["specifications"] = (a["specifications"] as JsonValue)?.TryGetValue<int>(out var s) == true ? s : 0,
            ["addedAt"] = replacing?.Str("addedAt") ?? Remarks.Bcf.Now(),
            ["addedBy"] = replacing?.Str("addedBy") ?? ((string?)a["author"] is { Length: > 0 } au ? au : "Zensaren"),
        };
        if (replacing != null) attrs["replacedAt"] = Remarks.Bcf.Now();
        // A blank title falls back to the file name without its extension, e.g. "a.ids" gives "a".
        var name = body is { Length: > 0 } ? body : Path.GetFileNameWithoutExtension(file);
        // A replacement keeps the existing id, so references to the entity stay valid.
        var id = replacing?.Id ?? ctx.NewId();
        var e = new Entity(id, Class, name, attrs);
        if (replacing != null) ctx.Replace(e); else ctx.Add(e);
        return ToJson(e);
    }

    /// <summary>
    /// Returns d unless n is a JSON boolean; numbers and strings such as "false" give the default.
    /// </summary>
    internal static bool ell(JsonNode? n, bool d) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : d;
}
