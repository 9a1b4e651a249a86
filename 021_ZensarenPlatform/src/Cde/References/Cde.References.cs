namespace Zensaren.Platform.Cde.References;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

public sealed record ReferenceFile(string Name, string Sha256, long Size, string? Mime, bool Held, string? Source = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["name"] = Name, ["sha256"] = Sha256, ["size"] = Size, ["held"] = Held };
        if (Mime != null) o["mime"] = Mime;
        if (Source != null) o["source"] = Source;
        return o;
    }

    public static ReferenceFile? From(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var name = (string?)o["name"];
        var sha = (string?)o["sha256"];
        // An entry without a name or whose hash is not 64 characters is dropped; size defaults to
        // 0 and held to false when absent or not a boolean.
        if (name is not { Length: > 0 } || sha is not { Length: 64 }) return null;
        return new ReferenceFile(name, sha, (long)(Json.Number(o["size"]) ?? 0), (string?)o["mime"],
            o["held"] is JsonValue hv && hv.TryGetValue<bool>(out var held) && held, (string?)o["source"]);
    }
}

/// <summary>Reference files held in memory, by SHA-256.</summary>
public sealed class MemoryReferenceFiles : IReferenceFiles
{
    private readonly Dictionary<string, byte[]> _held = new(StringComparer.Ordinal);
    /// <summary>
    /// Content is keyed by its own hash, so putting the same bytes twice keeps the first array and
    /// returns the same key.
    /// </summary>
    public string Put(byte[] bytes) { var sha = Hashes.Sha256Hex(bytes); _held.TryAdd(sha, bytes); return sha; }
    public bool Has(string sha256) => _held.ContainsKey(sha256);
    /// <summary>
    /// Throws InvalidDataException, which MovePaths catches and turns into a message.
    /// </summary>
    public byte[] Get(string sha256) => _held.TryGetValue(sha256, out var b) ? b : throw new InvalidDataException("This reference document's file is not held here.");
}

/// <summary>Reference documents on disk: each one's own copy, in the referenced entity's
/// folder inside the project folder, under its own name, and again when an association moved
/// (<c>Move</c>). <c>Scan</c> reads the project folder's listing and writes nothing.</summary>
public static class ReferenceDisk
{
    private const int MaxScanned = 10000;

    public static string? RootPath(IModelView m)
    {
        // I/O, access and bad-path failures while resolving the folder all count as an absent
        // project folder.
        try { var folder = Cde.Folder(m); return folder is not null && Directory.Exists(folder) ? Path.Combine(folder, FileNames.Stem(References.Root(m), "Reference", "_")) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>The path of a reference folder inside the project folder, or null when this
    /// computer's project folder is absent. Walks the folder's <c>Names</c> and falls back on
    /// the root folder when the folder is not known, so no document loses its copy.</summary>
    public static string? FolderPath(IModelView m, string? folderId)
    {
        var root = RootPath(m);
        if (root is null) return null;
        if (folderId is null) return root;
        var index = References.Index(References.Folders(m));
        // An id missing from the index falls back on the root rather than failing, so the copy
        // still has somewhere to go.
        if (!index.TryGetValue(folderId, out var f)) return root;
        var lang = References.Language(m);
        var chain = new List<string> { root };
        // Each folder level is reduced to a file-system stem, with "Folder" used when the name
        // yields nothing usable.
        chain.AddRange(f.Names.Select(n => FileNames.Stem(References.NameOf(n, lang), "Folder", "_")));
        return Path.Combine([.. chain]);
    }

    public static string? CopyPath(IModelView m, string? folderId, string name)
    {
        var folder = FolderPath(m, folderId);
        return folder is null ? null : Path.Combine(folder, FileNames.Stem(name, "file", "_"));
    }

    private static string? Missing(IModelView m)
    {
        var folder = Cde.Folder(m);
        // Gives a message only when a project folder is set but absent here; a project with no
        // folder at all gets null, so writes stay silent.
        return folder is not null && RootPath(m) is null ? $"The project folder {folder} is not on this computer: no copy of the document was written there." : null;
    }

    /// <summary>Whether the file at the path holds the bytes with the given SHA-256; false when
    /// it cannot be read.</summary>
    private static bool Same(string path, string sha)
    {
        try { using var f = File.OpenRead(path); return Hashes.Sha256Hex(f) == sha; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Write a reference document's file into the project folder — its own name, its
    /// entity's folder — and say what it could not. Never overwrites a different file under
    /// the same name; identical content already there is left where it is.</summary>
    public static List<string> Write(IModelView m, string? folderId, IReadOnlyList<(ReferenceFile file, byte[] bytes)> files)
    {
        var messages = new List<string>();
        if (files.Count == 0) return messages;
        // An unreachable project folder is reported once for the whole list, not once per file.
        var gone = Missing(m);
        if (gone is not null) { messages.Add(gone); return messages; }
        var dir = FolderPath(m, folderId); // a file's home: its folder's path, or the root folder for a folder nobody knows
        if (dir is null) return messages;
        foreach (var (f, bytes) in files)
        {
            var path = Path.Combine(dir, FileNames.Stem(f.Name, "file", "_"));
            try
            {
                if (File.Exists(path))
                {
                    if (!Same(path, f.Sha256)) messages.Add($"A different file named {f.Name} is in {dir} already: it was left as it is, and no copy was written.");
                    // Reaching here means the name exists: identical content is left without a
                    // message, and different content is reported once above.
                    continue; // already there — identical content, or a name taken before (no overwrite)
                }
                // The folder is only created once a file is actually about to be written, so an
                // all-present list leaves no empty folders behind.
                Directory.CreateDirectory(dir);
                AtomicFile.Write(path, bytes);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { messages.Add($"{f.Name} could not be copied into the project folder ({e.Message})."); }
        }
        return messages;
    }

    /// <summary>Follow an association's move (the association's <c>folder</c> was just
    /// replaced): the reference folder's old path to its new one (<see cref="MovePaths"/>).</summary>
    public static List<string> Move(IModelView m, string? from, string? to, IReadOnlyList<ReferenceFile> files, IReferenceFiles? store)
    {
        var messages = new List<string>();
        // Paths are resolved before MovePaths runs, so an unknown folder id on either side maps to
        // the root folder rather than to no path.
        return from == to ? messages : MovePaths(m, FolderPath(m, from), FolderPath(m, to), files, store);
    }

    /// <summary>The file motion behind <c>Move</c>: one folder's old path to another's. Where
    /// the named file is nowhere yet and the store still holds its bytes, they are written anew
    /// and that is said.</summary>
    public static List<string> MovePaths(IModelView m, string? fromDir, string? toDir, IReadOnlyList<ReferenceFile> files, IReferenceFiles? store)
    {
        var messages = new List<string>();
        // Equal paths also cover two folder ids that resolve to the same path, such as two unknown
        // folders that both fall back on the root.
        if (files.Count == 0 || fromDir == toDir) return messages;
        var gone = Missing(m);
        if (gone is not null) { messages.Add(gone); return messages; }
        // A missing destination only happens when the project folder is unreachable, which the
        // check above has already reported.
        if (toDir is null) return messages; // no destination — the file stays where it was
        foreach (var f in files)
        {
            var name = FileNames.Stem(f.Name, "file", "_");
            var path = Path.Combine(toDir, name);
            var from = fromDir is not null ? Path.Combine(fromDir, name) : null;
            try
            {
                if (File.Exists(path))
                {
                    if (!Same(path, f.Sha256)) messages.Add($"A different file named {f.Name} is in {toDir} already: it was left as it is.");
                    else if (from is not null && File.Exists(from) && Same(from, f.Sha256)) File.Delete(from);
                    continue;
                }
                Directory.CreateDirectory(toDir);
                // Moving is tried before rewriting from the store, and only when the old copy
                // still hashes to the recorded SHA-256, so an edited file is never carried under
                // the document's name.
                if (from is not null && File.Exists(from) && Same(from, f.Sha256)) { File.Move(from, path); continue; }
                // The "written anew" note is only given when there was an old folder to look in; a
                // first placement with no source folder writes silently.
                if (f.Held && store is not null && store.Has(f.Sha256)) { AtomicFile.Write(path, store.Get(f.Sha256)); if (from is not null) messages.Add($"{f.Name} was not in {fromDir}: it was written anew from the project's file."); }
                else messages.Add($"{f.Name} was not in {fromDir}, and the project's file does not hold it: no copy in {toDir}.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { messages.Add($"{f.Name} could not be moved in the project folder ({e.Message})."); }
        }
        return messages;
    }

    /// <summary>Reads the project's reference folder and writes nothing: the files on disk no
    /// reference holds (hidden files and files being saved left out), each with the folder its
    /// place names and the type its name suggests; and the references whose copy is not where
    /// it should be, with where their bytes were found on disk.</summary>
    public static JsonObject Scan(IModelView m)
    {
        var root = RootPath(m);
        var o = new JsonObject { ["root"] = root, ["exists"] = root is not null && Directory.Exists(root) };
        if (root is null)
        {
            o["warning"] = Cde.Folder(m) is { } folder ? $"The project folder {folder} is not on this computer." : "The project has no folder (Manage → Project folder…).";
            o["files"] = new JsonArray();
            o["missing"] = new JsonArray();
            return o;
        }
        var index = References.Index(References.Folders(m));
        var folderByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // every Names spelling, any language (ro included)
        // Each folder is keyed under its path spelled in the model's language, in English and in
        // Romanian, so a folder created under another language setting is still recognised; the
        // first folder to claim a spelling keeps it, and derived folders are never keyed.
        foreach (var f in index.Values.Where(f => f.Derived is null))
            foreach (var lang in new[] { References.Language(m), "en", "ro" })
                folderByName.TryAdd(string.Join('/', f.Names.Select(n => FileNames.Stem(References.NameOf(n, lang), "Folder", "_"))), f.Id);
        var typeFolder = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (type, spec) in References.TypeFolders(m)) if ((string?)spec is { } specFolder) typeFolder.TryAdd(specFolder, type);
        var byHash = new Dictionary<string, List<(Entity e, ReferenceFile f)>>(StringComparer.Ordinal);
        foreach (var e in References.All(m))
            foreach (var f in References.Files(e))
                (byHash.TryGetValue(f.Sha256, out var l) ? l : byHash[f.Sha256] = []).Add((e, f));
        var filesOnDisk = new Dictionary<string, string>(StringComparer.Ordinal); // every SHA on disk → one holding path
        var files = new JsonArray();
        var count = 0;
        IEnumerable<string> paths;
        try
        {
            paths = Directory.Exists(root)
                ? Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                : Array.Empty<string>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            paths = Array.Empty<string>();
            o["warning"] = e.Message;
        }
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);
            if (name.StartsWith('.') || name.EndsWith(".saving", StringComparison.Ordinal)) continue; // hidden files and files being saved
            // The cap counts only files that pass the hidden and saving filter, and stops at the
            // first one past it, so at most MaxScanned files are hashed.
            if (++count > MaxScanned) { o["truncated"] = true; break; }
            string sha;
            long size;
            try { using var f = File.OpenRead(path); size = f.Length; sha = Hashes.Sha256Hex(f); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            // Only the first path seen for each hash is kept; this map also feeds the missing
            // list's "foundAt", so a misplaced copy can be pointed at.
            filesOnDisk.TryAdd(sha, path);
            // A file whose bytes any reference declares is not listed as unclaimed, whatever its
            // name or folder.
            if (byHash.ContainsKey(sha)) continue; // held by a reference
            var rel = Path.GetRelativePath(root, path).Replace('\\', '/');
            var dir = Path.GetDirectoryName(rel)?.Replace('\\', '/') ?? "";
            string? folder = null; // nearest known folder: its own spellings first, then the chain of ancestors
            // Walks from the file's own directory up through its ancestors, so the deepest known
            // folder wins: for "A/B/C" it tries "A/B/C", then "A/B", then "A"; a file directly in
            // the root gets no folder.
            for (var d = dir; d.Length > 0; d = d.Contains('/') ? d[..d.LastIndexOf('/')] : "") if (folderByName.TryGetValue(d, out var id)) { folder = id; break; }
            // A type suggested by the file's name wins over the type mapped to its folder.
            var type = ReferenceSuggest.TypeOf(Path.GetFileNameWithoutExtension(name)) ?? (folder is not null ? typeFolder.GetValueOrDefault(folder) : null);
            var j = new JsonObject { ["path"] = path, ["relative"] = rel, ["name"] = name, ["size"] = size, ["sha256"] = sha };
            if (folder is not null) j["folder"] = folder;
            if (type is not null) j["type"] = type;
            files.Add(j);
        }
        o["files"] = files;
        // Missing: declared by a reference, but no identical copy where it should be
        var missing = new JsonArray();
        foreach (var e in References.All(m))
            foreach (var f in References.Files(e))
            {
                var expected = CopyPath(m, e.Str("folder"), f.Name);
                // A copy counts as present only at its expected path with identical bytes; a file
                // with that name but other content is listed as missing.
                if (expected is not null && File.Exists(expected) && Same(expected, f.Sha256)) continue;
                var j = new JsonObject { ["id"] = e.Id, ["name"] = f.Name, ["expected"] = expected };
                if (filesOnDisk.TryGetValue(f.Sha256, out var found)) j["foundAt"] = found;
                missing.Add(j);
            }
        o["missing"] = missing;
        return o;
    }
}
