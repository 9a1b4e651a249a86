/*
 * Keeps a project's reference documents as entities of one class, with their status, dates,
 * folder, type, checklist and files in the entity attributes, and keeps the module's settings
 * (folder tree, types, type and role folder mappings, checklist options, size limit, language,
 * root) as one object in the project entity's attributes. The settings readers return deep clones
 * or defaults, so callers may annotate what they get, and every settings change goes through
 * WriteSettings, which replaces the project entity. Register wires the commands and queries:
 * commands check the whole request through Apply, Keep, CheckFolder and Requires on cloned
 * attributes before one ctx.Add or ctx.Replace, then bring the copies in the project folder into
 * line through ReferenceDisk and pass on its warnings. A file's bytes go into the host's store
 * only up to the keep limit; past it only its name, hash, size and source path are recorded, and
 * Bytes later looks for it by hash.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform.Cde.PdfRemarks;

namespace Zensaren.Platform.Cde.References;

public static class References
{
    /// <summary>
    /// The statuses a document can carry in its attributes. "expired" is not among them: StatusOf
    /// derives it from validUntil, and the types query appends it to this list.
    /// </summary>
    public readonly static string[] Statuses = ["requested", "received", "superseded", "withdrawn"];

    /// <summary>
    /// The class name registered below and matched by OfClass, Require and Latest, so entities
    /// stored under any other class name are not treated as reference documents.
    /// </summary>
    public const string Class = "ZensarenReference";
    /// <summary>
    /// The attribute of the project entity that holds this module's settings object.
    /// </summary>
    public const string Key = "references";

    /// <summary>What is kept whole in the project: 50 MB.</summary>
    public const long DefaultKeepLimit = 50L * 1048576;

    /// <summary>
    /// Gives the stored settings object itself, not a copy, so only readers use it; with no project
    /// or no settings it yields an empty object and each getter below falls back to its default.
    /// </summary>
    public static JsonObject Settings(IModelView m) =>
        Spatial.Project(m)?.Attrs[Key] as JsonObject ?? [];

    /// <summary>
    /// A deep clone, so FolderTree can write counts into the nodes without touching the stored
    /// tree.
    /// </summary>
    public static JsonArray Folders(IModelView m) =>
        Settings(m)["folders"] is JsonArray a ? (JsonArray)a.DeepClone() : ReferenceDefaults.Folders();

    public static JsonArray Types(IModelView m) =>
        Settings(m)["types"] is JsonArray a ? (JsonArray)a.DeepClone() : ReferenceDefaults.Types();

    /// <summary>
    /// The default mapping is built from Types(m), so it follows the project's own type list even
    /// when only the mapping is missing.
    /// </summary>
    public static JsonObject TypeFolders(IModelView m) =>
        Settings(m)["typeFolders"] is JsonObject a ? (JsonObject)a.DeepClone() : ReferenceDefaults.TypeFolders(Types(m));

    /// <summary>
    /// Role mappings have no defaults: missing means empty.
    /// </summary>
    public static JsonObject RoleFolders(IModelView m) =>
        Settings(m)["roleFolders"] is JsonObject a ? (JsonObject)a.DeepClone() : [];

    public static JsonArray ChecklistOptions(IModelView m) =>
        Settings(m)["checklist"] is JsonArray a ? (JsonArray)a.DeepClone() : ReferenceDefaults.Checklist();

    /// <summary>
    /// A missing, non-numeric or negative value falls back to the default; a fraction is truncated,
    /// and zero lets only empty files be held, because Keep holds a file when its length is at most
    /// the limit.
    /// </summary>
    public static long KeepLimit(IModelView m) =>
        Json.Number(Settings(m)["keepLimit"]) is { } n && n >= 0 ? (long)n : DefaultKeepLimit;

    /// <summary>
    /// An empty or missing language or root counts as not set.
    /// </summary>
    public static string Language(IModelView m) => (string?)Settings(m)["language"] is { Length: > 0 } l ? l : "en";
    public static string Root(IModelView m) => (string?)Settings(m)["root"] is { Length: > 0 } r ? r : "Reference";


    /// Settings are part of the project: replacing the project's attributes is the
    /// whole change.
    static void WriteSettings(ICommandContext ctx, Action<JsonObject> change)
    {
        // Unlike the readers, writing needs a project and fails without one.
        var project = Spatial.Project(ctx.Model)
            ?? throw new CommandException("The model has no project.");
        // Both the attributes and the settings are cloned, so the change callback edits copies and
        // the model only sees the result through ctx.Replace.
        var attrs = project.CloneAttrs();
        var settings = (attrs[Key] as JsonObject)?.DeepClone() as JsonObject ?? [];
        change(settings);
        attrs[Key] = settings;
        ctx.Replace(project.With(attrs: attrs));
    }

    /// A name in another language counts too, when the one asked for is missing.
    public static string NameOf(JsonNode? name, string lang) => name switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonObject o => (string?)o[lang] ?? (string?)o["en"] ?? (string?)o["ro"] ?? o.Select(kv => (string?)kv.Value).FirstOrDefault(x => x is not null) ?? "",
        _ => "",
    };

    /// <summary>
    /// Names holds the name objects from the top-level folder down to this one, inclusive, so Path
    /// of a folder "Fire" under "Permits" gives "Permits / Fire" in the chosen language.
    /// </summary>
    public sealed record FolderInfo(string Id, JsonObject Node, string? Parent, IReadOnlyList<JsonObject> Names)
    {
        /// <summary>
        /// A non-null value marks a folder that shows what the project issued; CheckFolder refuses
        /// to file documents there and FolderTree counts issued sheets or documents for it.
        /// </summary>
        public string? Derived => (string?)Node["derived"];
        public string Name(string lang) => NameOf(Node["name"], lang);
        public string Path(string lang) => string.Join(" / ", Names.Select(n => NameOf(n, lang)));
    }

    /// <summary>
    /// Flattens the folder tree into a dictionary keyed by id while checking it: each node must be
    /// an object with an id, an English-readable name and an id unique across the whole tree.
    /// </summary>
    public static Dictionary<string, FolderInfo> Index(JsonArray tree)
    {
        var result = new Dictionary<string, FolderInfo>(StringComparer.Ordinal);
        Walk(tree, null, []);
        return result;

        void Walk(JsonArray nodes, string? parent, List<JsonObject> names)
        {
            // names counts the folders above the nodes being walked. The check runs before the
            // children are looked at, and leaves are walked with an empty child list too, so a
            // folder seventeen levels down already fails and at most sixteen levels pass.
            if (names.Count > 16)
                throw new CommandException("The folder tree is deeper than 16 levels.");
            foreach (var node in nodes)
            {
                if (node is not JsonObject n || (string?)n["id"] is not { Length: > 0 } id)
                    throw new CommandException("Each folder has an id.");
                // A plain string name is wrapped as an "en" entry so Names always holds objects; a
                // missing name becomes an empty "en" entry and fails the next check.
                var name = n["name"] as JsonObject ?? new JsonObject { ["en"] = NameOf(n["name"], "en") };
                if (NameOf(name, "en").Trim().Length == 0)
                    throw new CommandException($"The folder {id} has no name.");
                // A new list per node, so siblings do not share or extend each other's name
                // chains.
                var here = new List<JsonObject>(names) { name };
                // TryAdd makes a repeated id fail wherever it occurs in the tree, not only among
                // siblings.
                if (!result.TryAdd(id, new(id, n, parent, here)))
                    throw new CommandException($"Two folders have the id {id}.");
                Walk(n["children"] as JsonArray ?? [], id, here);
            }
        }
    }

    /// <summary>
    /// Searches a fresh clone of the type list on each call; a null id short-cuts to null.
    /// </summary>
    static JsonObject? TypeOf(IModelView m, string? id) =>
        id is null ? null : Types(m).OfType<JsonObject>().FirstOrDefault(t => (string?)t["id"] == id);

    // ── reading ───────────────────────────────────────────────────────────

    public static bool Any(IModelView m) => m.OfClass(Class).Any();

    /// <summary>
    /// Every entity of the reference class, in the order the model gives them.
    /// </summary>
    public static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class);

    /// <summary>
    /// Entries that ReferenceFile.From turns into null are dropped by OfType, and a missing or
    /// non-array files attribute gives an empty list.
    /// </summary>
    public static List<ReferenceFile> Files(Entity e) =>
        e.Attrs["files"] is JsonArray a ? [.. a.Select(ReferenceFile.From).OfType<ReferenceFile>()] : [];

    /// The hashes of the held files some document still wants.
    public static HashSet<string> HeldHashes(IModelView m) =>
        All(m).SelectMany(Files).Where(f => f.Held).Select(f => f.Sha256).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// A null id is looked up as the empty string, so it fails with the same message as an unknown
    /// id or an entity of another class.
    /// </summary>
    static Entity Require(IModelView m, string id) =>
        m.Get(id ?? "") is { Class: Class } e ? e : throw new CommandException("There is no such reference document.");

    /// The day a document is judged against: the one the request names, or today.
    static string Today(JsonObject a) => ReferenceDates.Parse((string?)a["today"])
        ?? ReferenceDates.Iso8601(DateOnly.FromDateTime(DateTime.Now));

    /// A received document whose validity ended is "expired".
    public static string StatusOf(Entity e, string today)
    {
        // A document with no stored status counts as received. validUntil and today are compared
        // as strings, which orders them by day because both are ISO yyyy-MM-dd: a validUntil one
        // day before today gives "expired", one equal to today stays "received".
        var s = e.Str("status") ?? "received";
        return s == "received"
            && e.Str("validUntil") is { } until && string.CompareOrdinal(until, today) < 0
                ? "expired" : s;
    }

    /// <summary>
    /// A blank or missing author falls back to a fixed name.
    /// </summary>
    static string Author(JsonObject a) => ((string?)a["author"])?.Trim() is { Length: > 0 } n ? n : "Zensaren";

    /// <summary>
    /// UTC with second precision in ISO form; the first ten characters are the date, which the add
    /// command uses for requestedAt.
    /// </summary>
    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// A document with its attributes, its status as shown, its folder's path and
    /// its type's name.
    public static JsonObject ToJson(IModelView m, Entity e, string today,
        Dictionary<string, FolderInfo>? folders = null)
    {
        // The list query passes its own index so the tree is not rebuilt for every document.
        folders ??= Index(Folders(m));
        var lang = Language(m);
        var result = new JsonObject { ["id"] = e.Id, ["title"] = e.Name };
        // All stored attributes are copied first and then status is overwritten, so a stored
        // "received" past its validUntil shows as "expired".
        foreach (var (k, v) in e.Attrs)
            result[k] = v?.DeepClone();
        result["status"] = StatusOf(e, today);
        result["expired"] = StatusOf(e, today) == "expired";
        if (e.Str("folder") is { } folder && folders.TryGetValue(folder, out var info))
            result["folderPath"] = info.Path(lang);
        if (TypeOf(m, e.Str("type")) is { } type)
            result["typeName"] = NameOf(type["name"], lang);
        // The inverse of supersededBy, computed by scanning every document on each call; it is
        // only written when at least one document points here.
        if (All(m).Where(x => x.Str("supersededBy") == e.Id).Select(x => (JsonNode)x.Id).ToArray() is { Length: > 0 } s)
            result["supersedes"] = new JsonArray(s);
        return result;
    }

    // ── the record ────────────────────────────────────────────────────────

    /// The record of the documents and their files.
    public static JsonObject Index(IModelView m)
    {
        // The export record: folders are written as their display path when the id is in the tree,
        // and as the raw id otherwise.
        var folders = Index(Folders(m));
        var lang = Language(m);
        return new()
        {
            ["format"] = "zensaren-references/1",
            ["blobs"] = "references/blobs/<sha256>",
            ["documents"] = new JsonArray(All(m).Select(e => (JsonNode)new JsonObject
            {
                // Unlike ToJson, the status here is the stored one, so a document past its
                // validity is still written as received.
                ["id"] = e.Id,
                ["title"] = e.Name,
                ["type"] = e.Str("type"),
                ["issuer"] = e.Str("issuer"),
                ["number"] = e.Str("number"),
                ["date"] = e.Str("date"),
                ["validUntil"] = e.Str("validUntil"),
                ["status"] = e.Str("status"),
                ["folder"] = e.Str("folder") is { } f && folders.TryGetValue(f, out var info) ? info.Path(lang) : e.Str("folder"),
                ["files"] = new JsonArray(Files(e).Select(x => (JsonNode)new JsonObject
                {
                    // Only the file entries' metadata goes into the record; the blobs line above
                    // gives where the bytes are named by hash.
                    ["name"] = x.Name, ["sha256"] = x.Sha256, ["size"] = x.Size, ["held"] = x.Held,
                }).ToArray()),
            }).ToArray()),
        };
    }

    // ── writing ───────────────────────────────────────────────────────────

    /// Distinct settings in one request are all checked before any is applied.
    static void Apply(IModelView m, JsonObject attrs, JsonObject a, Dictionary<string, FolderInfo> folders, string? selfId)
    {
        // A key counts as cleared when its value is null or a blank string; a key absent from the
        // request is left untouched, because each step below first checks ContainsKey.
        static bool Gone(JsonObject o, string key) => o[key] is null || o[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim().Length == 0;

        // The type must be an id in the project's type list; it is stored trimmed.
        if (a.ContainsKey("type"))
        {
            if (Gone(a, "type")) attrs.Remove("type");
            else
            {
                var id = ((string)a["type"]!).Trim();
                if (TypeOf(m, id) is null)
                    throw new CommandException($"There is no document type {id} in the project's list.");
                attrs["type"] = id;
            }
        }
        // Plain text attributes: each one present in the request is stored trimmed or removed when
        // blank.
        foreach (var (key, text) in new[] { ("issuer", (string)a["issuer"]!), ("number", (string)a["number"]!), ("discipline", (string)a["discipline"]!) })
        {
            if (!a.ContainsKey(key)) continue;
            if (Gone(a, key)) attrs.Remove(key);
            else attrs[key] = text.Trim();
        }
        // Dates are normalised by ReferenceDates.Parse; one that does not parse throws, and since
        // attrs is a clone nothing of the request is applied.
        foreach (var (key, text) in new[] { ("date", (string)a["date"]!), ("validFrom", (string)a["validFrom"]!), ("validUntil", (string)a["validUntil"]!) })
        {
            if (!a.ContainsKey(key)) continue;
            if (Gone(a, key)) attrs.Remove(key);
            else attrs[key] = ReferenceDates.Parse(text)
                ?? throw new CommandException($"{key}: a date is written 2026-11-25 or 25.11.2026.");
        }
        // Phases come as a list or as one string split on commas and semicolons, so "A, B;C" gives
        // [A, B, C]; only the list form drops duplicates, and an empty result removes the
        // attribute.
        if (a.ContainsKey("phase"))
        {
            var phases = a["phase"] switch
            {
                JsonArray list => list.Select(x => ((string?)x)?.Trim()).OfType<string>().Where(x => x.Length > 0).Distinct().ToList(),
                JsonValue v when v.TryGetValue<string>(out var s) => s.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                _ => [],
            };
            if (phases.Count == 0) attrs.Remove("phase");
            else attrs["phase"] = new JsonArray([.. phases.Select(x => (JsonNode)x)]);
        }
        // The folder must exist in the tree and not be derived.
        if (a.ContainsKey("folder"))
        {
            if (Gone(a, "folder")) attrs.Remove("folder");
            else attrs["folder"] = CheckFolder(folders, (string)a["folder"]!);
        }
        // A non-array or empty list clears the checklist; otherwise each item is checked and
        // normalised by Requires.
        if (a.ContainsKey("requires"))
        {
            if (a["requires"] is not JsonArray list || list.Count == 0) attrs.Remove("requires");
            else attrs["requires"] = Requires(m, list, selfId);
        }
        // Related ids are trimmed, de-duplicated and stripped of the document's own id; nothing
        // left removes the attribute.
        if (a.ContainsKey("relatesTo"))
        {
            var list = a["relatesTo"] as JsonArray ?? [];
            var ids = list.Select(x => ((string?)x)?.Trim()).OfType<string>().Where(x => x.Length > 0 && x != selfId).Distinct().ToList();
            if (ids.Count == 0) attrs.Remove("relatesTo");
            else attrs["relatesTo"] = new JsonArray([.. ids.Select(x => (JsonNode)x)]);
        }
        // Extra fields are merged key by key into the existing ones: a null or empty-string value
        // deletes that key and any other value replaces it, so fields not named in the request
        // stay.
        if (a["fields"] is JsonObject fields)
        {
            var kept = attrs["fields"] as JsonObject ?? [];
            foreach (var (k, v) in fields)
            {
                if (v is null || v is JsonValue jv && jv.TryGetValue<string>(out var s) && s.Length == 0) kept.Remove(k);
                else kept[k] = v.DeepClone();
            }
            if (kept.Count == 0) attrs.Remove("fields");
            else attrs["fields"] = kept;
        }
        // Only the two plain statuses can be set here; superseded and withdrawn are set by their
        // own commands below.
        if (a.ContainsKey("status"))
        {
            var s = ((string?)a["status"])?.Trim();
            if (s is not ("requested" or "received")) throw new CommandException("A document is requested or received here: superseding and withdrawing have their own commands.");
            attrs["status"] = s;
        }
    }

    /// <summary>
    /// Returns the id unchanged, so callers can store the result directly; the error message uses
    /// the folder's English name.
    /// </summary>
    static string CheckFolder(Dictionary<string, FolderInfo> folders, string? id)
    {
        if (id is null || !folders.TryGetValue(id, out var f))
            throw new CommandException($"There is no folder {id} in the project's tree.");
        if (f.Derived is not null)
            throw new CommandException($"„{f.Name("en")}” shows what the project issued: it holds no reference documents.");
        return id;
    }

    /// The checklist items a document requires: a key, a label, and the document
    /// that answers it.
    static JsonArray Requires(IModelView m, JsonArray list, string? selfId)
    {
        // Checklist options keyed by key; when the options repeat a key, the first one supplies
        // the label.
        var labels = ChecklistOptions(m).OfType<JsonObject>().Where(x => (string?)x["key"] is not null)
            .GroupBy(x => (string)x["key"]!).ToDictionary(g => g.Key, g => g.First());
        var result = new JsonArray();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in list)
        {
            // A bare string is taken as the item's key.
            JsonObject item = node switch
            {
                JsonObject o => o,
                JsonValue v when v.TryGetValue<string>(out var s) => new JsonObject { ["key"] = s },
                _ => throw new CommandException("A checklist item is a key, or {key, label, document}."),
            };
            var label = item["label"]?.DeepClone();
            var trimmed = ((string?)item["key"])?.Trim();
            // Without a key, one is made from the English label: a label "Fire Permit (A)" gives
            // the key "fire-permit-a".
            var key = trimmed is { Length: > 0 } ? trimmed : Slug(NameOf(label, "en"));
            if (key.Length == 0) throw new CommandException("A checklist item has a key or a label.");
            // Keys are unique within one document's checklist.
            if (!keys.Add(key)) throw new CommandException($"The checklist names {key} twice.");
            // With no usable label, the option's label for that key is used, or else the key
            // itself as the label.
            if (label is null || NameOf(label, "en").Length == 0)
                label = labels.TryGetValue(key, out var known) ? known["label"]!.DeepClone() : key;
            var entry = new JsonObject { ["key"] = key, ["label"] = label };
            var doc = ((string?)item["document"])?.Trim();
            if (doc is { Length: > 0 })
            {
                // The answering document must be a reference document; the document's own id is
                // allowed, even though it is not checked against the model.
                if (doc != selfId && m.Get(doc) is not { Class: Class })
                    throw new CommandException($"The checklist item {key} names a document that is not a reference document of this project.");
                entry["document"] = doc;
            }
            result.Add(entry);
        }
        return result;
    }

    /// <summary>
    /// Lowercases the text, maps the listed accented letters to plain ones and every other
    /// non-ASCII-alphanumeric character to a hyphen, then collapses runs of hyphens and trims them:
    /// "fire permit (a)" becomes "fire-permit--a-", then "fire-permit-a-", then "fire-permit-a".
    /// </summary>
    static string Slug(string s)
    {
        var b = new StringBuilder();
        foreach (var ch in s.ToLowerInvariant())
        {
            var c = ch switch { 'à' or 'á' or 'â' or 'ä' or 'ă' => 'a', 'í' or 'î' => 'i', 'ş' or 'ș' => 's', 'ţ' or 'ț' => 't', 'è' or 'é' or 'ë' => 'e', 'ó' or 'ö' or 'ő' => 'o', 'ú' or 'ü' or 'ű' => 'u', _ => ch };
            b.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
        }
        return Regex.Replace(b.ToString(), "-+", "-").Trim('-');
    }

    /// <summary>
    /// Reads one incoming file: inline base64 under data or bytes wins over a path. Only the last
    /// segment of a given name is kept, so folders named in it are dropped; a path is first passed
    /// through HostFiles.Check, and its file name is used when no name is given.
    /// </summary>
    static (string Name, byte[] Data, string? Source, string? Mime) Incoming(JsonNode n)
    {
        if (n is not JsonObject o)
            throw new CommandException("A file is {name, data} (base64), or {path} on this computer.");
        var s = (string?)o["data"] ?? (string?)o["bytes"];
        var name = ((string?)o["name"])?.Trim();
        if (s is not null)
        {
            byte[] data;
            try { data = Convert.FromBase64String(s); }
            catch (FormatException) { throw new CommandException("A file's content is not base64."); }
            if (string.IsNullOrEmpty(name)) throw new CommandException("A file has a name.");
            return (Path.GetFileName(name), data, null, (string?)o["mime"]);
        }
        if ((string?)o["path"] is { Length: > 0 } p)
        {
            var path = HostFiles.Check(p);
            if (!File.Exists(path)) throw new CommandException($"There is no file at {path}.");
            return (string.IsNullOrEmpty(name) ? Path.GetFileName(path) : Path.GetFileName(name),
                File.ReadAllBytes(path), path, (string?)o["mime"]);
        }
        throw new CommandException("A file is {name, data} (base64), or {path} on this computer.");
    }

    /// <summary>
    /// The MIME type by extension alone, case-insensitively; any unlisted extension gets the
    /// generic binary type.
    /// </summary>
    public static string MimeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".tif" or ".tiff" => "image/tiff",
        ".ifc" => "application/x-step",
        ".dxf" => "image/vnd.dxf",
        ".dwg" => "image/vnd.dwg",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".odt" => "application/vnd.oasis.opendocument.text",
        ".txt" => "text/plain",
        ".zip" => "application/zip",
        _ => "application/octet-stream",
    };

    /// Keeps each file under a name of its own: a name already taken gets a number.
    static List<(ReferenceFile File, byte[] Data)> Keep(ICommandContext ctx, JsonNode? files, IReadOnlyCollection<string> taken, List<string> warnings)
    {
        // The host must have a file store even when every file turns out to be over the limit.
        var store = ctx.ReferenceFiles ?? throw new CommandException("This host keeps no reference documents' files.");
        var limit = KeepLimit(ctx.Model);
        // Names are compared case-insensitively; taken holds the document's existing file names
        // when files are attached to it.
        var names = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        var result = new List<(ReferenceFile, byte[])>();
        foreach (var node in files as JsonArray ?? [])
        {
            var (name0, data, source, mime) = Incoming(node!);
            var name = name0;
            // The number is always built from the original name, so "a.pdf" taken twice gives "a
            // (2).pdf" and then "a (3).pdf", never "a (2) (3).pdf".
            for (int i = 2; !names.Add(name); i++)
                name = $"{Path.GetFileNameWithoutExtension(name0)} ({i}){Path.GetExtension(name0)}";
            var hash = Hashes.Sha256Hex(data);
            // At or under the limit the bytes go into the store; over it only hash and size are
            // recorded, and the source path is kept only for files read from disk, since inline
            // data has none.
            bool held = data.Length <= limit;
            if (held) store.Put(data);
            else warnings.Add($"{name} ({data.Length / 1048576.0:0.#} MB) is larger than the project keeps ({limit / 1048576.0:0.#} MB): its hash and size are kept, its file stays {(source is not null ? "where it is" : "in the project folder or on the server")}.");
            // The given MIME type wins over the one guessed from the name.
            result.Add((new(name, hash, data.Length, mime ?? MimeOf(name), held, held ? null : source), data));
        }
        return result;
    }

    /// A document's file, wherever it is kept: the project, the project folder,
    /// where it was added from — checked by hash before it is given out.
    public static (ReferenceFile File, byte[] Data) Bytes(IQueryContext q, Entity e, string? name)
    {
        // A name picks the file by exact, case-sensitive match; no name picks the first file.
        var all = Files(e);
        var f = (name is { Length: > 0 } ? all.FirstOrDefault(x => x.Name == name) : all.FirstOrDefault())
            ?? throw new CommandException(all.Count == 0 ? "This document has no file (it is requested)." : $"The document has no file {name}.");
        // Looks in order at the store, the copy in the project folder, then the path the file was
        // added from; each disk candidate is accepted only when its SHA-256 matches, and read
        // errors just move on to the next.
        if (f.Held && q.ReferenceFiles is { } held && held.Has(f.Sha256))
            return (f, held.Get(f.Sha256));
        foreach (var candidate in new[] { ReferenceDisk.CopyPath(q.Model, e.Str("folder"), f.Name), f.Source })
        {
            try
            {
                if (candidate is null || !File.Exists(candidate)) continue;
                var data = File.ReadAllBytes(candidate);
                if (Hashes.Sha256Hex(data) == f.Sha256) return (f, data);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // The message depends on where the file was supposed to be: in the store, or outside it
        // because of its size.
        throw new CommandException(f.Held
            ? "The project's file no longer holds this document's file."
            : $"{f.Name} is larger than the project keeps: its copy is not in the project folder here, nor where it was added from. Its SHA-256 is {f.Sha256}.");
    }

    /// What is legible in it, at the pages asked for.
    public static JsonObject Text(IQueryContext q, Entity e, string? name, JsonNode? pages)
    {
        // Text files are decoded as UTF-8 in full and returned as one page, whatever pages were
        // asked for.
        var (f, data) = Bytes(q, e, name);
        var result = new JsonObject { ["name"] = f.Name };
        if (f.Mime == "text/plain" || f.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            result["pageCount"] = 1;
            result["pages"] = new JsonArray(new JsonObject { ["page"] = 1, ["text"] = Encoding.UTF8.GetString(data) });
            return result;
        }
        // Files that are neither text nor PDF, by MIME type or extension, give no pages and a
        // warning rather than an error.
        if (f.Mime != "application/pdf" && !f.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            result["pageCount"] = 0;
            result["pages"] = new JsonArray();
            result["warning"] = "Only a PDF's or a text file's text is read.";
            return result;
        }
        // The page set passed on is null when the request names no pages.
        var text = PdfPageText.Read(data, Pages(pages));
        result["pageCount"] = text.PageCount;
        result["pages"] = new JsonArray([.. text.Pages.Select(p => (JsonNode)new JsonObject { ["page"] = p.Page, ["text"] = p.Text })]);
        if (text.Unreadable is not null)
            result["warning"] = $"No text: {text.Unreadable}. No suggestions can be made from it.";
        return result;
    }

    /// <summary>
    /// Parses the pages asked for: an array of numbers (truncated to integers), one integer, or a
    /// string of numbers and ranges, so "1-3, 5" gives {1, 2, 3, 5}. A reversed range such as
    /// "5-3", or one spanning 10000 pages or more, is not expanded and then fails as a single
    /// number, which throws.
    /// </summary>
    static HashSet<int>? Pages(JsonNode? n)
    {
        if (n is JsonArray a)
            return [.. a.Select(x => Json.Number(x)).OfType<double>().Select(x => (int)x)];
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return [i];
        if (v.TryGetValue<string>(out var s))
        {
            var result = new HashSet<int>();
            foreach (var part in s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var ends = part.Split('-', StringSplitOptions.TrimEntries);
                if (ends.Length == 2 && int.TryParse(ends[0], out var from) && int.TryParse(ends[1], out var to)
                    && to >= from && to - from < 10000)
                    for (int p = from; p <= to; p++) result.Add(p);
                else if (int.TryParse(part, out var one)) result.Add(one);
                else throw new CommandException("Pages are numbers or ranges: 1-3, 5.");
            }
            return result;
        }
        return null;
    }

    /// A document's checklist: each item it requires, in the state of the document
    /// that answers it, and the options not yet chosen.
    public static JsonObject Checklist(IModelView m, Entity e, string today)
    {
        // Rows come from the document's stored checklist, so an item stays listed even after the
        // project's checklist options drop its key.
        var lang = Language(m);
        var items = new JsonArray();
        var chosen = new HashSet<string>(StringComparer.Ordinal);
        // What is required is always shown, whatever the checklist now offers.
        var requires = e.Attrs["requires"] as JsonArray ?? [];
        foreach (var it in requires.OfType<JsonObject>())
        {
            // chosen keeps the keys already required so they are left out of the options offered
            // below.
            var key = (string?)it["key"] ?? "";
            chosen.Add(key);
            var row = new JsonObject { ["key"] = key, ["label"] = it["label"]?.DeepClone(), ["text"] = NameOf(it["label"], lang) };
            var state = "missing";
            // The named document is followed along its supersededBy chain; the row then shows the
            // latest document, with the id originally named kept under answeredBy when they
            // differ.
            if ((string?)it["document"] is { } id && Latest(m, id) is { } doc)
            {
                row["document"] = doc.Id;
                if (doc.Id != id) row["answeredBy"] = id;
                // A received or requested answer keeps its state, an expired one shows as expired,
                // and superseded or withdrawn answers count as missing.
                state = StatusOf(doc, today) switch { "received" => "received", "expired" => "expired", "requested" => "requested", _ => "missing" };
                row["number"] = doc.Str("number");
                row["date"] = doc.Str("date");
                row["issuer"] = doc.Str("issuer");
                row["validUntil"] = doc.Str("validUntil");
            }
            row["state"] = state;
            items.Add(row);
        }
        // Offers each option whose key the document does not yet require, with its label resolved
        // in the project's language.
        var options = ChecklistOptions(m).OfType<JsonObject>().Where(x => (string?)x["key"] is { } k && !chosen.Contains(k))
            .Select(JsonNode (x) => { var c = (JsonObject)x.DeepClone(); c["text"] = NameOf(c["label"], lang); return c; }).ToList();
        // missing counts missing and expired rows but not requested ones; complete needs at least
        // one row and every row received.
        return new JsonObject
        {
            ["id"] = e.Id,
            ["items"] = items,
            ["options"] = new JsonArray([.. options]),
            ["missing"] = items.Count(x => (string?)x!["state"] is "missing" or "expired"),
            ["complete"] = items.Count > 0 && items.All(x => (string?)x!["state"] == "received"),
        };
    }

    /// <summary>
    /// Follows supersededBy at most 32 steps. When the next id is not a reference document the
    /// current one is kept, so the result is the last reference document reached, or null when the
    /// starting id is not one.
    /// </summary>
    static Entity? Latest(IModelView m, string id)
    {
        Entity? e = m.Get(id) is { Class: Class } x ? x : null;
        for (int guard = 0; e is not null && e.Str("supersededBy") is { } by && guard < 32; guard++)
            e = m.Get(by) is { Class: Class } n ? n : e;
        return e;
    }

    /// The folders with what they hold: each with what is filed in it and the
    /// whole below it, computed, never stored. Derived folders count what the
    /// project issued.
    public static JsonObject FolderTree(IModelView m)
    {
        // The tree is a clone, so count, total and text can be written into its nodes.
        var tree = Folders(m);
        var index = Index(tree);
        var lang = Language(m);
        // Documents with no folder are counted under the empty key, which is never a folder id and
        // so ends up in unfiled.
        var own = All(m).GroupBy(e => (string?)e.Str("folder") ?? "").ToDictionary(g => g.Key, g => g.Count());
        var issues = CdeIssues.All(m);
        // Issued sheets and issued document ids are counted once each across all issues, however
        // many issues repeat them.
        var issuedSheets = issues.SelectMany(i => i.Sheets).Distinct().Count();
        var issuedDocuments = issues.SelectMany(i => i.Files).Select(f => f.DocumentId).OfType<string>().Distinct().Count();
        void Count(JsonObject node)
        {
            var id = (string)node["id"]!;
            // A derived folder shows the issued sheets or documents instead of any documents filed
            // in it.
            var here = (string?)node["derived"] switch { "sheets" => issuedSheets, "documents" => issuedDocuments, _ => own.GetValueOrDefault(id) };
            node["count"] = here;
            node["text"] = NameOf(node["name"], lang);
            // total adds the subtree: a folder holding 2 documents whose two children have totals
            // 3 and 1 gets a total of 6.
            var total = here;
            foreach (var c in node["children"] as JsonArray ?? [])
                if (c is JsonObject oc) { Count(oc); total += (int)oc["total"]!; }
            node["total"] = total;
        }
        foreach (var node in tree.OfType<JsonObject>()) Count(node);
        return new()
        {
            ["folders"] = tree,
            ["typeFolders"] = TypeFolders(m),
            ["roleFolders"] = RoleFolders(m),
            ["unfiled"] = own.Where(kv => !index.ContainsKey(kv.Key)).Sum(kv => kv.Value),
            ["language"] = lang,
            ["root"] = Root(m),
            ["keepLimit"] = KeepLimit(m),
            ["projectFolder"] = ReferenceDisk.RootPath(m),
        };
    }

    public static void Register(IModuleRegistry r)
    {
        // Registers the reference document class with its display name, colour and kind.
        r.Class(new(Class, "Reference document", [], "#888888", "resource", false));

        r.Command("references.add", "Add reference document", (ctx, a) =>
        {
            var m = ctx.Model;
            var folders = Index(Folders(m));
            var warnings = new List<string>();
            // Files are read and stored before the title and attributes are worked out; any number
            // of files, including none, is accepted.
            var files = Keep(ctx, a["files"], [], warnings);
            // Without a title, the first file's name without its extension is used; with neither,
            // the command fails.
            var title = ((string?)a["title"])?.Trim() is { Length: > 0 } t ? t
                : files.Count > 0 ? Path.GetFileNameWithoutExtension(files[0].File.Name)
                : throw new CommandException("A document has a title, or a file to take it from.");
            var now = Now();
            var attrs = new JsonObject
            {
                ["status"] = files.Count > 0 ? "received" : "requested",
                ["addedAt"] = now,
                ["addedBy"] = Author(a),
            };
            Apply(m, attrs, a, folders, null);
            // When no type is given and the project's types include the id "altul", that type is
            // assigned.
            if (attrs["type"] is null && TypeOf(m, "altul") is not null) attrs["type"] = "altul";
            // Without a folder, the type's mapped folder is used, but only when it exists in the
            // tree and is not derived.
            if (attrs["folder"] is null && (string?)attrs["type"] is { } type
                && (string?)TypeFolders(m)[type] is { } mapped && folders.TryGetValue(mapped, out var f) && f.Derived is null)
                attrs["folder"] = mapped;
            if ((string?)attrs["status"] == "requested")
            {
                // A requested document records when and by whom it was requested, defaulting to
                // today's date and the author.
                attrs["requestedAt"] = ReferenceDates.Parse((string?)a["requestedAt"]) ?? now[..10];
                attrs["requestedBy"] = ((string?)a["requestedBy"])?.Trim() is { Length: > 0 } by ? by : Author(a);
            }
            attrs["files"] = new JsonArray([.. files.Select(p => (JsonNode)p.File.ToJson())]);
            var e = new Entity(ctx.NewId(), Class, title, attrs);
            ctx.Add(e);
            // What another document already keeps is shown at once: the file is
            // kept once whether or not it is wanted twice.
            var shas = files.Select(p => p.File.Sha256).ToHashSet(StringComparer.Ordinal);
            // Lists other documents holding a file with the same hash; the new document is
            // excluded whether or not the model already shows it.
            var duplicates = All(m).Where(x => x.Id != e.Id
                && Files(x).Any(f => shas.Contains(f.Sha256))).Select(x => (JsonNode)x.Id).ToArray();
            // Writes the copies into the project folder of the document's folder; its warnings
            // join the size warnings from Keep.
            warnings.AddRange(ReferenceDisk.Write(m, attrs.ContainsKey("folder") ? (string?)attrs["folder"] : null, files));
            foreach (var w in warnings) ctx.Query.Warn(w);
            return new JsonObject { ["id"] = e.Id, ["files"] = new JsonArray([.. files.Select(p => (JsonNode)p.File.ToJson())]),
                ["duplicates"] = new JsonArray(duplicates),
                ["warnings"] = new JsonArray([.. warnings.Select(x => (JsonNode)x)]) };
        });

        r.Command("references.update", "Edit reference document", (ctx, a) =>
        {
            // The entity before the change is kept in e; its old folder is what the disk move
            // below starts from.
            var e = Require(ctx.Model, (string)a["id"]!);
            var attrs = e.CloneAttrs();
            Apply(ctx.Model, attrs, a, Index(Folders(ctx.Model)), e.Id);
            attrs["modifiedAt"] = Now();
            attrs["modifiedBy"] = Author(a);
            // A blank or missing title keeps the current name.
            ctx.Replace(e.With(name: ((string?)a["title"])?.Trim() is { Length: > 0 } t ? t : e.Name, attrs: attrs));
            // Moves the disk copies from the old folder to the new one; when the folder did not
            // change, what happens is up to ReferenceDisk.Move.
            foreach (var w in ReferenceDisk.Move(ctx.Model, e.Str("folder"), (string?)attrs["folder"], Files(e), ctx.Query.ReferenceFiles)) ctx.Query.Warn(w);
            return ToJson(ctx.Model, ctx.Model.Get(e.Id)!, Today(a));
        });

        r.Command("references.move", "Move reference documents", (ctx, a) =>
        {
            var folder = CheckFolder(Index(Folders(ctx.Model)), (string?)a["folder"]);
            // Takes a list under ids, or a single id; repeated ids are handled once.
            var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList()
                ?? (a["id"] is { } one ? [(string)one!] : []);
            if (ids.Count == 0) throw new CommandException("Which documents: ids.");
            var moved = 0;
            foreach (var id in ids.Distinct())
            {
                var e = Require(ctx.Model, id);
                // Documents already in the target folder are skipped and not counted.
                if (e.Str("folder") == folder) continue;
                var attrs = e.CloneAttrs();
                attrs["folder"] = folder;
                attrs["modifiedAt"] = Now();
                attrs["modifiedBy"] = Author(a);
                ctx.Replace(e.With(attrs: attrs));
                foreach (var w in ReferenceDisk.Move(ctx.Model, e.Str("folder"), folder, Files(e), ctx.Query.ReferenceFiles)) ctx.Query.Warn(w);
                moved++;
            }
            return new JsonObject { ["moved"] = moved };
        });

        r.Command("references.attach", "Add files to reference document", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string)a["id"]!);
            var warnings = new List<string>();
            // Names already on the document are taken, so new files with the same name, in any
            // case, get numbered.
            var files = Keep(ctx, a["files"], [.. Files(e).Select(f => f.Name)], warnings);
            if (files.Count == 0) throw new CommandException("No file to add.");
            var attrs = e.CloneAttrs();
            // Existing file entries are kept in their order and the new ones appended.
            attrs["files"] = new JsonArray([.. Files(e).Select(f => (JsonNode)f.ToJson()),
                .. files.Select(p => (JsonNode)p.File.ToJson())]);
            // Adding a file to a requested document marks it received; other statuses are kept.
            if (e.Str("status") == "requested") attrs["status"] = "received";
            attrs["modifiedAt"] = Now();
            attrs["modifiedBy"] = Author(a);
            ctx.Replace(e.With(attrs: attrs));
            warnings.AddRange(ReferenceDisk.Write(ctx.Model, e.Str("folder"), files));
            foreach (var w in warnings) ctx.Query.Warn(w);
            return new JsonObject { ["files"] = new JsonArray([.. files.Select(p => (JsonNode)p.File.ToJson())]),
                ["warnings"] = new JsonArray([.. warnings.Select(x => (JsonNode)x)]) };
        });

        r.Command("references.detach", "Remove file from reference document", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string)a["id"]!);
            // The file is matched by exact name; only its entry is removed, the command touching
            // neither the store nor the disk copies, and the status stays as it was.
            var name = (string?)a["name"] ?? throw new CommandException("Which file: name.");
            var kept = Files(e);
            if (kept.All(f => f.Name != name)) throw new CommandException($"The document has no file {name}.");
            var attrs = e.CloneAttrs();
            attrs["files"] = new JsonArray([.. kept.Where(f => f.Name != name).Select(f => (JsonNode)f.ToJson())]);
            attrs["modifiedAt"] = Now();
            attrs["modifiedBy"] = Author(a);
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        r.Command("references.supersede", "Supersede reference document", (ctx, a) =>
        {
            var old = Require(ctx.Model, (string)a["id"]!);
            var by = Require(ctx.Model, (string)a["by"]!);
            // Walks the chain from the replacing document: if it reaches the old one, the new link
            // would close a loop. When B already replaces A, asking for B to be replaced by A
            // starts at A, finds B and fails.
            if (by.Id == old.Id) throw new CommandException("A document does not supersede itself.");
            // It must not make the two supersede each other.
            var x = by;
            for (int guard = 0; guard < 64 && x.Str("supersededBy") is { } y; guard++)
            {
                if (y == old.Id) throw new CommandException("That would make the two documents supersede each other.");
                // The walk stops at a link that leads to no reference document, and after 64
                // steps.
                if (ctx.Model.Get(y) is not { Class: Class } n) break;
                x = n;
            }
            var attrs = old.CloneAttrs();
            attrs["status"] = "superseded";
            attrs["supersededBy"] = by.Id;
            attrs["modifiedAt"] = Now();
            attrs["modifiedBy"] = Author(a);
            ctx.Replace(old.With(attrs: attrs));
            return null;
        });

        r.Command("references.withdraw", "Withdraw reference document", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string)a["id"]!);
            var reason = ((string?)a["reason"])?.Trim();
            // A withdrawal needs a non-blank reason, which is stored trimmed with the time.
            if (string.IsNullOrEmpty(reason)) throw new CommandException("A withdrawal says why (reason).");
            var attrs = e.CloneAttrs();
            attrs["status"] = "withdrawn";
            attrs["reason"] = reason;
            attrs["withdrawnAt"] = Now();
            attrs["modifiedAt"] = Now();
            attrs["modifiedBy"] = Author(a);
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        r.Command("references.delete", "Delete reference document", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string)a["id"]!);
            // After the removal every other reference document is cleaned of links to it: a
            // document it superseded goes back to received, checklist items it answered lose their
            // document, and it is dropped from relatesTo.
            ctx.Remove(e.Id);
            foreach (var o in All(ctx.Model).ToList())
            {
                var attrs = o.CloneAttrs();
                var changed = false;
                if (o.Str("supersededBy") == e.Id)
                {
                    attrs.Remove("supersededBy");
                    // Only a document still marked superseded gets its status reset; one withdrawn
                    // later stays withdrawn.
                    if (o.Str("status") == "superseded") attrs["status"] = "received";
                    changed = true;
                }
                if (attrs["requires"] is JsonArray its)
                    foreach (var it in its.OfType<JsonObject>().Where(i => (string?)i["document"] == e.Id).ToList())
                    { it.Remove("document"); changed = true; }
                if (attrs["relatesTo"] is JsonArray rel && rel.Any(x => (string?)x == e.Id))
                {
                    // Leaves out the deleted id and any non-string entries; an empty remainder
                    // removes the attribute.
                    var left = rel.Select(x => (string?)x).Where(x => x is not null && x != e.Id).Select(JsonNode (x) => (JsonNode)x!).ToArray();
                    if (left.Length == 0) attrs.Remove("relatesTo");
                    else attrs["relatesTo"] = new JsonArray(left);
                    changed = true;
                }
                // Only documents that actually changed are replaced.
                if (changed) ctx.Replace(o.With(attrs: attrs));
            }
            return null;
        });

        r.Command("references.setFolders", "Reference document folders", (ctx, a) =>
        {
            var m = ctx.Model;
            var before = Index(Folders(m));
            // Each document's folder path on disk is captured before the change, so copies can be
            // moved after the new tree is saved.
            var was = All(m).Select(e => (e, path: ReferenceDisk.FolderPath(m, e.Str("folder")))).ToList();
            // Without a tree in the request the current one is used, so the command can change
            // only mappings or the language.
            var tree = a["folders"] is JsonArray t ? (JsonArray)t.DeepClone() : Folders(m);
            // A folder that holds documents is not deleted: each of them would
            // name a folder that is not there.
            var index = Index(tree);
            // Checks that every document's folder is still in the new tree, naming the folder by
            // its old English name when it had one.
            foreach (var e in All(m))
                if ((string?)e.Str("folder") is { } fid && !index.ContainsKey(fid))
                    throw new CommandException($"The folder „{before.GetValueOrDefault(fid)?.Name("en") ?? fid}” holds documents: move them first.");
            // A mapping to a folder no longer in the tree is dropped.
            JsonObject map(string key, JsonNode? value, JsonObject current)
            {
                // Current mappings survive only when their folder is still in the tree; given
                // mappings then override, with an empty value removing the key and an unknown
                // folder failing the command.
                var result = new JsonObject();
                foreach (var kv in current)
                    if ((string?)kv.Value is { } s && index.ContainsKey(s)) result[kv.Key] = s;
                if (value is not JsonObject given) return result;
                foreach (var kv in given)
                {
                    if ((string?)kv.Value is not { Length: > 0 } s) { result.Remove(kv.Key); continue; }
                    if (!index.ContainsKey(s))
                        throw new CommandException($"{key}: there is no folder {s} in the tree.");
                    result[kv.Key] = s;
                }
                return result;
            }
            var typeFolders = map("typeFolders", a["typeFolders"], TypeFolders(m));
            var roleFolders = map("roleFolders", a["roleFolders"], RoleFolders(m));
            // A blank language leaves the stored one as it is.
            var language = ((string?)a["language"])?.Trim() is { Length: > 0 } l ? l : null;
            // One replacement of the project writes the tree, both mappings and the language
            // together.
            WriteSettings(ctx, s =>
            {
                s["folders"] = tree;
                s["typeFolders"] = typeFolders;
                s["roleFolders"] = roleFolders;
                if (language is not null) s["language"] = language;
            });
            // The copies in the project folder follow their folders' new paths.
            foreach (var (e, was0) in was)
            {
                // Paths are recomputed from the updated model, so copies follow renamed or moved
                // folders.
                var now = ReferenceDisk.FolderPath(ctx.Model, e.Str("folder"));
                if (now != was0)
                    foreach (var w in ReferenceDisk.MovePaths(ctx.Model, was0, now, Files(e), ctx.Query.ReferenceFiles)) ctx.Query.Warn(w);
            }
            return FolderTree(ctx.Model);
        });

        r.Command("references.setTypes", "Reference document types", (ctx, a) =>
        {
            var m = ctx.Model;
            var list = a["types"] as JsonArray;
            // The request replaces the whole type list, which may not be empty.
            if (list is null || list.Count == 0) throw new CommandException("The list has at least one type.");
            var folders = Index(Folders(m));
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var types = new JsonArray();
            foreach (var item in list)
            {
                // Ids are trimmed, must be non-blank and unique; each type needs an
                // English-readable name.
                if (item is not JsonObject o || (string?)o["id"] is not { } id0 || id0.Trim() is not { Length: > 0 } id)
                    throw new CommandException("Each type has an id.");
                if (!ids.Add(id)) throw new CommandException($"Two types have the id {id}.");
                if (NameOf(o["name"], "en").Trim().Length == 0)
                    throw new CommandException($"The type {id} has no name.");
                var type = (JsonObject)o.DeepClone();
                type["id"] = id;
                // A type's folder must be a non-derived folder of the tree; a blank one is
                // removed.
                if ((string?)type["folder"] is { Length: > 0 } f) CheckFolder(folders, f);
                else type.Remove("folder");
                // validityMonths, when present, is a number from 1 to 600.
                if (type["validityMonths"] is not null && Json.Number(type["validityMonths"]) is not (> 0 and <= 600))
                    throw new CommandException($"The type {id}: its validity is a number of months.");
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var field in type["fields"] as JsonArray ?? [])
                {
                    // Keys of the extra fields must be non-blank and unique within the type.
                    if (field is not JsonObject fo || ((string?)fo["key"])?.Trim() is not { Length: > 0 } key || !names.Add(key))
                        throw new CommandException($"The type {id}: each extra field has a key of its own.");
                }
                types.Add(type);
            }
            // A type that documents are of stays in the list.
            foreach (var e in All(m))
                if (e.Str("type") is { } used && !ids.Contains(used))
                    throw new CommandException($"Documents are of the type {used}: it stays in the list.");
            var typeFolders = TypeFolders(m);
            foreach (var o in types.OfType<JsonObject>())
            {
                // A type that names a folder sets its mapping; the others keep theirs.
                if ((string?)o["folder"] is { } folder)
                    typeFolders[(string)o["id"]!] = folder;
            }
            // Mappings of types no longer in the list are removed.
            foreach (var id in typeFolders.Select(kv => kv.Key).Where(k => !ids.Contains(k)).ToList())
                typeFolders.Remove(id);
            WriteSettings(ctx, s => { s["types"] = types; s["typeFolders"] = typeFolders; });
            return Types(ctx.Model);
        });

        r.Command("references.setChecklist", "Reference documents' checklist", (ctx, a) =>
        {
            JsonArray? items = null;
            // A list replaces the checklist options; each item needs a key or a label to make one
            // from, plus a non-blank label and a key unique in the list, and may carry a group and
            // a checked folder.
            if (a["checklist"] is JsonArray list)
            {
                items = [];
                var keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var n in list)
                {
                    if (n is not JsonObject o) throw new CommandException("A checklist item is {key, label, group?, folder?}.");
                    var item = new JsonObject();
                    var label = o["label"]?.DeepClone();
                    var trimmed = ((string?)o["key"])?.Trim();
                    var key = trimmed is { Length: > 0 } ? trimmed : Slug(NameOf(label, "en"));
                    if (key.Length == 0 || label is null || NameOf(label, "en").Trim().Length == 0)
                        throw new CommandException("Each checklist item has a key and a label.");
                    if (!keys.Add(key)) throw new CommandException($"The checklist names {key} twice.");
                    item["key"] = key;
                    item["label"] = label;
                    if (((string?)o["group"])?.Trim() is { Length: > 0 } group) item["group"] = group;
                    if (((string?)o["folder"])?.Trim() is { Length: > 0 } folder) item["folder"] = CheckFolder(Index(Folders(ctx.Model)), folder);
                    items.Add(item);
                }
            }
            else if (a["checklist"] is not null)
                throw new CommandException("The checklist is a list of items, or null for the defaults.");
            // A null checklist removes the stored one, so ChecklistOptions falls back to its
            // defaults.
            WriteSettings(ctx, s => { if (items is not null) s["checklist"] = items; else s.Remove("checklist"); });
            return ChecklistOptions(ctx.Model);
        });

        r.Command("references.setKeepLimit", "Reference documents' size limit", (ctx, a) =>
        {
            // Only negative numbers are refused; no number removes the stored limit, and fractions
            // are truncated.
            var limit = Json.Number(a["bytes"]);
            if (limit is < 0) throw new CommandException("The limit is a number of bytes.");
            WriteSettings(ctx, s => { if (limit is not null) s["keepLimit"] = (long)limit.Value; else s.Remove("keepLimit"); });
            return new JsonObject { ["keepLimit"] = KeepLimit(ctx.Model) };
        });

        // ── queries ────────────────────────────────────────────────────────

        r.Query("references.list", (q, a) =>
        {
            var m = q.Model;
            var today = Today(a);
            var folders = Index(Folders(m));
            var folderKey = (string?)a["folder"];
            // deep counts only when the request carries the boolean true.
            var deep = a["deep"] is JsonValue dv && dv.TryGetValue<bool>(out var b) && b;
            HashSet<string>? inside = null;
            if (folderKey is { Length: > 0 })
            {
                inside = [folderKey];
                // With deep set, each folder with folderKey among its ancestors is added, found by
                // climbing Parent links in the index.
                if (deep)
                    foreach (var f in folders.Values)
                        for (var at = f.Parent; at is not null; at = folders.GetValueOrDefault(at)?.Parent)
                            if (at == folderKey) { inside.Add(f.Id); break; }
            }
            var type = (string?)a["type"];
            string? phase = (string?)a["phase"];
            var status = (string?)a["status"];
            var text = ((string?)a["q"])?.Trim();
            // expiringWithin days sets a cutoff that many days after today; today is already
            // normalised by Today, so it parses.
            var expiring = Json.Number(a["expiringWithin"]) is { } days
                ? ReferenceDates.Iso8601(ReferenceDates.Day(today)!.Value.AddDays((int)days)) : null;
            var result = new JsonArray();
            // Documents come in the ordinal order of addedAt; ones without it sort first.
            foreach (var e in All(m).OrderBy(x => x.Str("addedAt"), StringComparer.Ordinal))
            {
                if (inside is not null && !inside.Contains((string?)e.Str("folder") ?? "")) continue;
                if (type is { Length: > 0 } && e.Str("type") != type) continue;
                if (phase is { Length: > 0 } && !(e.Attrs["phase"] as JsonArray ?? [])
                    .Any(x => string.Equals((string?)x, phase, StringComparison.OrdinalIgnoreCase))) continue;
                var state = StatusOf(e, today);
                if (status is { Length: > 0 } && state != status) continue;
                // Only documents still received whose validUntil is on or before the cutoff pass;
                // already expired ones are not listed.
                if (expiring is not null && (state != "received" || e.Str("validUntil") is not { } u || string.CompareOrdinal(u, expiring) > 0))
                    continue;
                // The search text is matched case-insensitively within the title, number or
                // issuer.
                if (text is { Length: > 0 } && !new[] { e.Name, e.Str("number"), e.Str("issuer") }
                    .Any(x => x is not null && x.Contains(text, StringComparison.OrdinalIgnoreCase))) continue;
                result.Add(ToJson(m, e, today, folders));
            }
            return result;
        });

        r.Query("references.get", (q, a) => ToJson(q.Model, Require(q.Model, (string)a["id"]!), Today(a)));

        r.Query("references.file", (q, a) =>
        {
            var (f, data) = Bytes(q, Require(q.Model, (string)a["id"]!), (string?)a["name"]);
            // The file's bytes are returned as base64 together with the recorded name, MIME type
            // and hash.
            return new JsonObject { ["name"] = f.Name, ["mime"] = f.Mime, ["size"] = data.Length,
                ["sha256"] = f.Sha256, ["data"] = Convert.ToBase64String(data) };
        });

        r.Query("references.text", (q, a) =>
            Text(q, Require(q.Model, (string)a["id"]!), (string?)a["name"], a["pages"]));

        r.Query("references.suggest", (q, a) =>
        {
            var e = Require(q.Model, (string)a["id"]!);
            // Suggestions are drawn from the text of the pages asked for, joined with blank lines.
            var text = Text(q, e, (string?)a["name"], a["pages"]);
            var pages = text["pages"] as JsonArray ?? [];
            var s = ReferenceSuggest.From(string.Join("\n\n", pages.Select(p => (string?)p?["text"] ?? "")), Types(q.Model));
            var date = (string?)s["date"] ?? e.Str("date");
            // When no validity end was found, one is derived from the suggested or stored date
            // plus the type's validityMonths and marked indicative: a date with a 24-month type
            // gives a day 24 months later.
            if (s["validUntil"] is null && ReferenceDates.Day(date) is { } day
                && TypeOf(q.Model, (string?)s["type"] ?? e.Str("type")) is { } type
                && Json.Number(type["validityMonths"]) is { } months)
            {
                s["validUntil"] = ReferenceDates.Iso8601(day.AddMonths((int)months));
                s["validUntilIndicative"] = true;
            }
            if ((string?)text["warning"] is { } warning) s["warning"] = warning;
            return s;
        });

        r.Query("references.checklist", (q, a) =>
            Checklist(q.Model, Require(q.Model, (string)a["id"]!), Today(a)));

        r.Query("references.folders", (q, a) => FolderTree(q.Model));

        // Issuers from existing documents come before the default ones, merged case-insensitively,
        // with the first spelling kept.
        r.Query("references.types", (q, _) => new JsonObject
        {
            ["types"] = Types(q.Model),
            ["typeFolders"] = TypeFolders(q.Model),
            ["checklist"] = ChecklistOptions(q.Model),
            ["issuers"] = new JsonArray([.. All(q.Model).Select(e => (string?)e.Str("issuer")).OfType<string>()
                .Concat(ReferenceDefaults.Issuers).Distinct(StringComparer.OrdinalIgnoreCase).Select(JsonNode (x) => x)]),
            ["statuses"] = new JsonArray([.. Statuses.Append("expired").Select(JsonNode (x) => x)]),
        });

        // Looks at what is in the project folder on disk through ReferenceDisk.
        r.Query("references.scan", (q, a) => ReferenceDisk.Scan(q.Model));
    }
}
