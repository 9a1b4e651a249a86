using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Package.Remote;

/// <summary>
/// The three small JSON objects a remote holds besides file contents: a tree that names every part of
/// a project, a commit that points at a tree with its parents and author, and a tag that points at a
/// commit.
///
/// All of them are canonical JSON, and an object's id is the hash of its bytes. A tree is the package
/// manifest without its <c>foreign</c> entries; a tree that carries them is refused, not ignored.
/// </summary>
public static class RemoteObjects
{
    /// <summary>Above this a JSON object is not what a commit, a tree or a tag can be. A reader
    /// refuses past it, before anything is parsed.</summary>
    public const int MaxJsonObject = 16 * 1024 * 1024;

    private static readonly string[] NeverParts =
        ["manifest.json", "versions", "issues", "references", "history", "derived", "journal"];

    /// <summary>The tree a manifest denotes: its canonical bytes, without the manifest's
    /// <c>foreign</c> entries.</summary>
    public static byte[] Tree(PackageManifest manifest)
    {
        // A tree that differed only in foreign entries would otherwise hash to another id;
        // dropping them makes one manifest give one tree.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            manifest with { Foreign = null }, PackageJson.Default.PackageManifest);
        return Jcs.Canonicalize(bytes);
    }

    /// <summary>A tree, decoded and checked: its bytes are canonical JSON, it holds no <c>foreign</c>
    /// entries, it is of package format 3, and every part it names is at a safe relative path, named
    /// once, with a valid hash and a size that is not negative.</summary>
    public static PackageManifest ReadTree(byte[] bytes)
    {
        // Canonical form is checked on the raw bytes first, so two encodings of one manifest can
        // never both pass as trees with different ids.
        if (!Jcs.IsCanonical(bytes)) throw new InvalidDataException("A tree is not canonical JSON.");
        // The property is looked for in the raw document because deserializing first would give no
        // way to tell an absent foreign from one that is present.
        using (var doc = JsonDocument.Parse(bytes))
            if (doc.RootElement.TryGetProperty("foreign", out _))
                throw new InvalidDataException(
                    "A tree may not hold other tools' entries (foreign).");
        var m = JsonSerializer.Deserialize(bytes, PackageJson.Default.PackageManifest)
            ?? throw new InvalidDataException("A tree is unreadable.");
        if (m.Format != "zensaren-project") throw new InvalidDataException($"Not a tree ({m.Format}).");
        // Only package format 3 is read; there is no migration from an older one.
        if (m.Version != 3)
            throw new InvalidDataException($"The tree is of package format {m.Version}: made by a newer Zensaren.");
        if (m.Parts is null) throw new InvalidDataException("A tree lists no parts.");
        // Ordinal comparison: paths differing only in case count as two parts here, while the
        // reserved root names in TreePath are matched ignoring case.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in m.Parts)
        {
            if (!TreePath(part.Path))
                throw new InvalidDataException($"A tree names a part at a path no project holds: {part.Path}.");
            // The path is added to the set before the hash is checked, so a duplicate is reported
            // as a duplicate even when its hash is also bad.
            if (!seen.Add(part.Path)) throw new InvalidDataException($"A tree names {part.Path} twice.");
            ObjectIds.Require(part.Sha256, part.Path);
            if (part.Size < 0) throw new InvalidDataException($"A tree gives {part.Path} a negative size.");
        }
        return m;
    }

    /// <summary>True for a relative, slash-separated path of at most 1024 UTF-8 bytes: no backslash,
    /// no NUL, no empty, <c>.</c> or <c>..</c> segment, and no first segment that is one of the
    /// package's own documents.</summary>
    public static bool TreePath(string path)
    {
        if (string.IsNullOrEmpty(path) || Encoding.UTF8.GetByteCount(path) > 1024 || path.Contains('\\')
            || path.Contains('\0')) return false;
        var segments = path.Split('/');
        // An empty segment covers a leading slash, a trailing slash and a double slash alike, so
        // "/a", "a/" and "a//b" are all refused.
        if (segments.Any(s => s is "" or "." or "..")) return false;
        // The package's own documents keep their names at the root; no part may take one of them.
        return !NeverParts.Contains(segments[0], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The time written into a commit: UTC, to the second, without a fraction, in the
    /// invariant culture.</summary>
    public static string Stamp(DateTime now) =>
        now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The commit object. <c>at</c> is this machine's clock.</summary>
    public static byte[] Commit(string tree, IReadOnlyList<string> parents, RemoteAuthor author,
        DateTime at, string message, string? app, string? product, int? entities)
    {
        ObjectIds.Require(tree, "tree");
        foreach (var p in parents) ObjectIds.Require(p, "parent");
        // Parents are distinct, at most 16; anything else is refused before a byte is sent.
        if (parents.Distinct(StringComparer.Ordinal).Count() != parents.Count || parents.Count > 16)
            throw new InvalidDataException("A commit's parents are distinct, at most 16.");
        if (!RemoteAuthor.ValidId(author.Id)) throw new InvalidDataException($"Not an author id: {author.Id}.");
        // A long name is cut to 256 characters rather than refused.
        var name = string.IsNullOrWhiteSpace(author.Name) ? "Zensaren" : author.Name.Trim();
        // Cutting by UTF-16 length can split a surrogate pair at the 256th character; the message,
        // by contrast, is limited by UTF-8 bytes.
        if (name.Length > 256) name = name[..256];
        if (Encoding.UTF8.GetByteCount(message) > 64 * 1024)
            throw new InvalidDataException("A commit's message is at most 64 KiB.");

        var o = new JsonObject
        {
            ["format"] = "zensaren-commit", ["v"] = 1, ["tree"] = tree,
            ["parents"] = new JsonArray(parents.Select(p => (JsonNode?)p).ToArray()),
            ["author"] = new JsonObject { ["id"] = author.Id, ["name"] = name },
            ["at"] = Stamp(at),
            ["message"] = message,
        };
        // Optional fields are left out rather than written as null, so a commit without them has
        // the same bytes and id as one made without those keys.
        if (app is not null) o["app"] = app;
        if (product is not null) o["product"] = product;
        if (entities is { } n) o["entities"] = n;
        return Jcs.Canonicalize(o);
    }

    /// <summary>What an object is, from its own <c>format</c>. Null for anything that is not a JSON
    /// object of a known kind, including one above <see cref="MaxJsonObject"/>.</summary>
    public static ObjectKind? KindOf(byte[] bytes)
    {
        // The first byte and the size are checked before parsing, so a file's contents or an
        // oversized blob are turned away without being parsed.
        if (bytes.Length == 0 || bytes[0] != '{' || bytes.Length > MaxJsonObject) return null;
        try
        {
            using var doc = JsonDocument.Parse(bytes);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("format", out var f) || f.ValueKind != JsonValueKind.String)
                return null;
            return f.GetString() switch
            {
                "zensaren-project" => ObjectKind.Tree, "zensaren-commit" => ObjectKind.Commit,
                "zensaren-tag" => ObjectKind.Tag, _ => null,
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>A commit, read back; when <paramref name="id"/> is given, the bytes must hash to
    /// it.</summary>
    public static CommitObject ReadCommit(byte[] bytes, string? id = null)
    {
        // Check runs first, so the size cap, the hash match and canonical form all hold before
        // anything is parsed.
        var hash = Check(bytes, id);
        using var doc = JsonDocument.Parse(bytes);
        var r = doc.RootElement;
        if (Str(r, "format") != "zensaren-commit") throw new InvalidDataException("Not a commit.");
        // The version number is read but not restricted here; any integer v is accepted and handed
        // on to the caller.
        var fmt = Int(r, "v") ?? throw new InvalidDataException("A commit has no v.");
        var tree = ObjectIds.Require(Str(r, "tree"), "tree");
        if (!r.TryGetProperty("parents", out var pe) || pe.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("A commit has no parents list.");
        var parents = pe.EnumerateArray()
            .Select(x => ObjectIds.Require(x.ValueKind == JsonValueKind.String ? x.GetString() : null, "parent"))
            .ToList();
        var author = Author(r) ?? throw new InvalidDataException("A commit has no author.");
        // Missing at and message read as empty strings, while entities and app stay null when
        // absent.
        return new CommitObject(hash, bytes, fmt, tree, parents, author,
            Str(r, "at") ?? "", Str(r, "message") ?? "", Int(r, "entities"), Str(r, "app"));
    }

    /// <summary>A tag, read back.</summary>
    public static TagObject ReadTag(byte[] bytes, string? id = null)
    {
        var hash = Check(bytes, id);
        using var doc = JsonDocument.Parse(bytes);
        var r = doc.RootElement;
        if (Str(r, "format") != "zensaren-tag") throw new InvalidDataException("Not a tag.");
        var fmt = Int(r, "v") ?? throw new InvalidDataException("A tag has no v.");
        var commit = ObjectIds.Require(Str(r, "commit"), "commit");
        var kind = Str(r, "kind") ?? throw new InvalidDataException("A tag has no kind.");
        var number = Int(r, "number") ?? throw new InvalidDataException("A tag has no number.");
        // A missing size reads as 0.
        var files = new List<TagFile>();
        if (r.TryGetProperty("files", out var fe) && fe.ValueKind == JsonValueKind.Array)
            foreach (var f in fe.EnumerateArray())
                files.Add(new TagFile(Str(f, "name") ?? "",
                    ObjectIds.Require(Str(f, "sha256"), "file"), Long(f, "size") ?? 0));
        return new TagObject(hash, bytes, fmt, commit, kind, number,
            Str(r, "revision"), Str(r, "name"), files,
            Author(r) ?? new RemoteAuthor("local:unknown", "?"), Str(r, "at") ?? "");
    }

    private static string Check(byte[] bytes, string? id)
    {
        if (bytes.Length > MaxJsonObject) throw new InvalidDataException(
            "An object above 16 MiB is not a tree, a commit or a tag.");
        var hash = ObjectIds.Of(bytes);
        // The hash is compared before the canonical check, so a mismatch against a given id is
        // reported even for non-canonical bytes.
        if (id is not null && hash != id) throw new InvalidDataException($"The bytes do not hash to {id}.");
        if (!Jcs.IsCanonical(bytes)) throw new InvalidDataException($"The object {hash[..12]}… is not canonical JSON.");
        return hash;
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// TryGetInt32 fails for fractions and values outside int range, so those read as missing
    /// rather than throwing.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n) ? n : null;

    private static long? Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt64(out var n) ? n : null;

    private static RemoteAuthor? Author(JsonElement r)
    {
        // A non-object author value passes this check, but Str then returns null for both fields,
        // so the result is still null.
        if (!r.TryGetProperty("author", out var a)) return null;
        var id = Str(a, "id");
        var name = Str(a, "name");
        return id is null || name is null ? null : new RemoteAuthor(id, name);
    }
}
