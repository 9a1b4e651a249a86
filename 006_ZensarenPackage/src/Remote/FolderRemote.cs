/*
 * Keeps a Zensaren remote as plain files in a local folder. The root holds a marker file, and each
 * project has its own directory with project.json, gzip-compressed objects under objects/, commits
 * and viewer objects as canonical JSON under commits/, and ref history as one small entry file per
 * move inside a directory named after the ref. Object, commit, project and entry files are written
 * to a dot-named temporary and moved into place, and content-addressed files are only created,
 * never replaced. A ref's value is not stored directly: Resolve replays its entries by sequence
 * number, picks one winner per step the same way on every machine, and leaves the losers detached.
 * UpdateRefs holds a lock file in the project directory while it checks each update, writes the
 * next entry and re-resolves to confirm that entry won.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Package.Remote;

/// <summary>A folder of the same machine as the publisher, meant for the user's backup-and-sync software.</summary>
/// <remarks>Files are written by <b>creation</b>, never by editing: if the software were to deliver the same name twice,
/// the second spelling wins — which would lose a line of history that both of us take for granted.</remarks>
public sealed class FolderRemote : IRemote, IDisposable
{
    public const string MarkerFile = "zensaren-remote.json";

    /// <summary>
    /// Stands in the entry file name for a deletion's missing new id; its 64 characters keep the
    /// second dash at the index ParseEntry checks.
    /// </summary>
    private const string Zero = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>Stale after this long: a machine that presses Publish and then disappears must not block the project forever.</summary>
    public static readonly TimeSpan StaleLock = TimeSpan.FromMinutes(10);

    /// <summary>What this file contains, byte for byte. The same bytes make the same files.</summary>
    private static readonly byte[] Marker = Encoding.UTF8.GetBytes("{\"format\":\"zensaren-remote\",\"v\":1}");

    private readonly string _root;
    /// <summary>
    /// The project directory, the root joined with the project id; every path of the protocol and
    /// the lock lives under it.
    /// </summary>
    private readonly string _dir;
    private readonly RemoteAuthor _me;
    /// <summary>
    /// Injected clock, defaulting to UtcNow; it stamps ref entries and viewer records and measures
    /// the age of a lock.
    /// </summary>
    private readonly Func<DateTime> _now;

    public string Kind => "folder";
    public int MaxBatch => 10000;
    public bool Viewers => true;
    public string ProjectId { get; }
    /// <summary>
    /// Collects messages about damaged objects, ignored ref entries and broken locks; the shown
    /// code only appends to it.
    /// </summary>
    public List<string> Notes { get; } = new();

    private FolderRemote(string root, string project, RemoteAuthor me, Func<DateTime>? now)
    {
        _root = root;
        ProjectId = project;
        _dir = Path.Combine(root, project);
        _me = me;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>The folder that a URL of this kind points to, for when it has to be shown back to the person.</summary>
    public static string PathOf(string url) =>
        url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;

    /// <summary>The URL the keyring is keyed by: the same folder must never appear as two different remotes.</summary>
    public static string UrlOf(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    /// <summary>Opens one project of a folder, checking that both exist.</summary>
    public static FolderRemote Open(string folder, string project, RemoteAuthor me, Func<DateTime>? now = null)
    {
        // The marker is checked before the id, so a folder that is not a remote fails with that
        // message even when the id is good. The id must be a lowercase GUID, which is what Create
        // produces with Guid format D.
        CheckMarker(folder);
        if (!Guid.TryParse(project, out _) || project != project.ToLowerInvariant())
            throw new InvalidDataException("Not a project id: " + project + ".");
        if (!File.Exists(Path.Combine(folder, project, "project.json")))
            throw new InvalidDataException("The folder holds no project " + project + ".");
        return new FolderRemote(folder, project, me, now);
    }

    private static void CheckMarker(string folder)
    {
        string mark = Path.Combine(folder, MarkerFile);
        if (!File.Exists(mark)) throw new InvalidDataException(folder + " is not a Zensaren remote (it has no " + MarkerFile + ").");
        // A marker that is not a JSON object, or whose format differs, is refused; a file that is
        // not JSON at all throws from the parser instead.
        if (JsonNode.Parse(File.ReadAllBytes(mark)) is not JsonObject j || (string?)j["format"] != "zensaren-remote")
            throw new InvalidDataException(folder + "'s " + MarkerFile + " is not a Zensaren remote's.");
        // The pattern binds v to the nullable value of "v" and throws for anything but 1, so a
        // missing v is refused too and shows as an empty version.
        if (j["v"]?.GetValue<int>() is not 1 and var v)
            throw new InvalidDataException($"{folder} is a Zensaren remote of version {v}: update Zensaren to use it.");
    }

    /// <summary>The projects of a folder that this version understands: their own id and their own name.</summary>
    public static List<(string Id, string Name)> Projects(string folder)
    {
        CheckMarker(folder);
        var res = new List<(string, string)>();
        // Only directories whose project.json parses to an object with an id equal to the
        // directory name are listed; unparsable JSON is skipped rather than failing the whole
        // list.
        foreach (string d in Directory.EnumerateDirectories(folder))
        {
            string pjson = Path.Combine(d, "project.json");
            if (!File.Exists(pjson)) continue;
            try
            {
                if (JsonNode.Parse(File.ReadAllBytes(pjson)) is not JsonObject j) continue;
                string? id = (string?)j["id"];
                if (id == null || id != Path.GetFileName(d)) continue;
                res.Add((id, (string?)j["name"] ?? id));
            }
            catch (JsonException) { }
        }
        // Sorted by display name, case-insensitively in the current culture; a project without a
        // name is listed and sorted under its id.
        return res.OrderBy(p => p.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Lays the remote out, project included, and returns the project's id — the same for the same request.</summary>
    public static string Create(string folder, string name, DateTime now, string? id = null)
    {
        // Each step tolerates an earlier run: directories may already exist, and WriteOnce leaves
        // an existing marker or project.json alone, so repeating Create with the same id returns
        // that id without changing the stored name or time.
        Directory.CreateDirectory(folder);
        string mark = Path.Combine(folder, MarkerFile);
        if (!File.Exists(mark)) WriteOnce(mark, Marker);
        // Checked even right after writing, so a pre-existing marker of another format or version
        // stops creation before any project directory is made.
        CheckMarker(folder);
        id ??= Guid.NewGuid().ToString("D");
        string pdir = Path.Combine(folder, id);
        Directory.CreateDirectory(pdir);
        var json = new JsonObject
        {
            ["format"] = "zensaren-remote-project",
            ["v"] = 1,
            ["id"] = id,
            ["name"] = string.IsNullOrWhiteSpace(name) ? "Project" : name.Trim(),
            ["defaultRef"] = "refs/heads/main",
            ["createdAt"] = RemoteObjects.Stamp(now),
        };
        WriteOnce(Path.Combine(pdir, "project.json"), Jcs.Canonicalize(json));
        return id;
    }

    public RemoteProject Project()
    {
        // A project.json that parses to something other than an object falls back to an empty
        // object, so the name becomes the id and the default ref becomes refs/heads/main; the role
        // reported is always owner.
        var j = (JsonNode.Parse(File.ReadAllBytes(Path.Combine(_dir, "project.json"))) as JsonObject) ?? new JsonObject();
        return new RemoteProject(ProjectId, (string?)j["name"] ?? ProjectId, (string?)j["defaultRef"] ?? "refs/heads/main", "owner");
    }

    // ---------------- files that are written once and are never edited ----------------

    /// <summary>Creates the file, or leaves the one that is already there: the same name has the same content.</summary>
    private static void WriteOnce(string path, byte[] bytes)
    {
        // The first file of a name is never replaced; a later call with the same name returns
        // without writing.
        if (File.Exists(path)) return;
        string tmp = Temp(path);
        WriteFlushed(tmp, bytes);
        // A move without overwrite fails if another writer placed the name first; only in that
        // case is the temporary deleted and the existing file kept, and any other IO failure
        // propagates.
        try { File.Move(tmp, path); }
        catch (IOException) when (File.Exists(path)) { File.Delete(tmp); } // two writers of the same name meet here
    }

    /// <summary>Replaces a file whose content may change between two writes of the same name — the viewer's index, the lock.</summary>
    private static void WriteReplacing(string path, byte[] bytes)
    {
        string tmp = Temp(path);
        WriteFlushed(tmp, bytes);
        // Unlike WriteOnce, this replaces an existing file; since the temporary is fully written
        // and flushed first, the final name never holds a partly written file.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>A dot-name, never seen by the list of refs or of objects; unique, so two machines do not share one.</summary>
    private static string Temp(string path)
    {
        string dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        // The leading dot lets Entries and EntriesOf skip temporaries, and the random suffix keeps
        // two writers of the same name from sharing one temporary.
        return Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
    }

    private static void WriteFlushed(string path, byte[] bytes)
    {
        // CreateNew refuses an existing file, and the flush to disk happens before the caller's
        // rename, so a renamed file already holds all its bytes.
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        fs.Write(bytes);
        fs.Flush(flushToDisk: true);
    }

    // ---------------- the protocol ----------------

    private string ObjectPath(string id) => Path.Combine(_dir, "objects", id[..2], id + ".gz");

    private string CommitPath(string id) => Path.Combine(_dir, "commits", id + ".json");

    /// <summary>
    /// An id counts as held if it is in either store, so Missing and UpdateRefs treat commits and
    /// plain objects alike; plain objects are spread over subfolders named by the id's first two
    /// characters.
    /// </summary>
    private bool Holds(string id) => File.Exists(ObjectPath(id)) || File.Exists(CommitPath(id));

    public IReadOnlyList<string> Missing(IReadOnlyList<string> ids)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Invalid ids and repeats are dropped rather than rejected, and first-seen order is kept:
        // [a, b, a] with only b stored gives [a].
        return ids.Where(id => ObjectIds.Valid(id) && seen.Add(id) && !Holds(id)).ToList();
    }

    public void Put(string id, byte[] bytes, ObjectKind kind)
    {
        ObjectIds.Require(id, "id");
        // The hash is checked over the uncompressed bytes, which is also what Get checks again
        // after decompressing.
        if (ObjectIds.Of(bytes) != id) throw new RemoteException(400, "hash_mismatch", "The bytes do not hash to the id.");
        if (kind is ObjectKind.Commit or ObjectKind.Viewer)
        {
            // A commit is one line of JSON that has to be read as such, and NEVER compressed: the record of what had been
            // entrusted to us is written out as it is, so that it survives anything that uncompressed text can.
            if (!Jcs.IsCanonical(bytes)) throw new RemoteException(422, "invalid_object", "Not canonical JSON.");
            WriteOnce(CommitPath(id), bytes);            // a commit id is the hash of its content: never replaced, only ever created
            return;
        }
        if (File.Exists(ObjectPath(id))) return;         // the very same id: what is there IS the same text
        // The object is compressed in memory so that WriteOnce receives finished bytes; the
        // GZipStream is disposed before ToArray so its final block is in the buffer, and leaveOpen
        // keeps the buffer readable.
        using var buf = new MemoryStream();
        using (var gz = new GZipStream(buf, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(bytes);
        WriteOnce(ObjectPath(id), buf.ToArray());
    }

    public byte[]? Get(string id)
    {
        // Invalid ids read as absent instead of throwing.
        if (!ObjectIds.Valid(id)) return null;
        try
        {
            // The commits directory is looked at first; a stored commit or viewer is returned only
            // if it still hashes to its id and is canonical, otherwise a note is added and null
            // returned as if absent.
            if (File.Exists(CommitPath(id)))
            {
                byte[] b = File.ReadAllBytes(CommitPath(id));
                if (ObjectIds.Of(b) == id && Jcs.IsCanonical(b)) return b;
                Notes.Add("The remote's commit " + id[..12] + "… is damaged: left aside.");
                return null;
            }
            if (!File.Exists(ObjectPath(id))) return null;
            using var gz = new GZipStream(File.OpenRead(ObjectPath(id)), CompressionMode.Decompress);
            using var text = new MemoryStream();
            gz.CopyTo(text);
            byte[] body = text.ToArray();
            // After decompression the content must hash to the id, and an object whose kind reads
            // as a tree must also be canonical JSON; other kinds need only the hash. Corrupt gzip
            // data raises InvalidDataException, which is caught below as unreadable.
            if (ObjectIds.Of(body) != id || RemoteObjects.KindOf(body).GetValueOrDefault() == ObjectKind.Tree && !Jcs.IsCanonical(body))
                { Notes.Add("The remote's object " + id[..12] + "… is damaged: left aside."); return null; }
            return body;
        }
        catch (InvalidDataException) { Notes.Add("The remote's object " + id[..12] + "… cannot be read: left aside."); return null; }
    }

    public IReadOnlyDictionary<string, byte[]> GetMany(IReadOnlyList<string> ids)
    {
        var res = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Each distinct id is fetched once; a missing or damaged one fails the whole call with
        // 404, so callers get all or nothing.
        foreach (string id in ids.Distinct(StringComparer.Ordinal))
            res[id] = Get(id) ?? throw new RemoteException(404, "object_missing", "The remote lacks " + id[..12] + "….");
        return res;
    }

    /// <summary>
    /// Walks the history from the starting commit depth first without recursion: each stack frame
    /// keeps its commit's parent enumerator, and a commit is appended to post only after all its
    /// parents are done. Post therefore lists parents before children, and the final reverse puts
    /// the starting commit first and every commit before its parents.
    /// </summary>
    public IReadOnlyList<(string Id, byte[] Bytes)> Commits(string from, IReadOnlyList<string> stop)
    {
        var stops = stop.ToHashSet(StringComparer.Ordinal);
        // Only the starting commit has to be on disk; without it the call fails with 404 before
        // any walking.
        if (!File.Exists(CommitPath(from))) throw new RemoteException(404, "object_missing", "The remote has no commit " + from[..12] + "….");
        var post = new List<(string, byte[])>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Visit(string start)
        {
            var stack = new Stack<(string Id, byte[] B, IEnumerator<string> Ps)>();
            void Enter(string id)
            {
                // A commit in stop is not returned and its parents are not followed through it;
                // seen makes a commit reached by two paths appear once.
                if (stops.Contains(id) || !seen.Add(id)) return;
                byte[]? b = Get(id);
                if (b == null) return;                                     // its parents cannot be followed: it stays as its own slice
                stack.Push((id, b, RemoteObjects.ReadCommit(b, id).Parents.AsEnumerable().GetEnumerator()));
            }
            Enter(start);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (top.Ps.MoveNext()) Enter(top.Ps.Current);
                else { stack.Pop(); post.Add((top.Id, top.B)); }
            }
        }
        Visit(from);
        post.Reverse();
        return post;
    }

    // ---------------- the names ----------------

    private string RefsDir => Path.Combine(_dir, "refs");

    /// <summary><c>00000042-&lt;id&gt;-&lt;author&gt;.ref</c>. The sequence number orders the entries of one ref.</summary>
    public static string EntryName(int seq, string? @new, RemoteAuthor author) =>
        $"{seq.ToString("D8", CultureInfo.InvariantCulture)}-{@new ?? Zero}-{author.Key}.ref";

    /// <summary>
    /// ParseEntry demands format, v 1, a name equal to the entry's folder and a seq equal to the
    /// file's prefix, so these bytes must agree with the file name from EntryName. The force key is
    /// written only when true, so an ordinary entry carries none.
    /// </summary>
    public static byte[] EntryBytes(string name, int seq, string? old, string? @new, RemoteAuthor author, DateTime at, bool force = false)
    {
        var j = new JsonObject
        {
            ["format"] = "zensaren-ref",
            ["v"] = 1,
            ["name"] = name,
            ["seq"] = seq,
            ["old"] = old,
            ["new"] = @new,
            ["author"] = author.ToJson(),
            ["at"] = RemoteObjects.Stamp(at),
        };
        if (force) j["force"] = true;
        return Jcs.Canonicalize(j);
    }

    public static FolderRefEntry? ParseEntry(string file, byte[] content, List<string>? notes = null)
    {
        FolderRefEntry? Skip(string why) { notes?.Add($"The remote's ref entry {file} was ignored: {why}."); return null; }
        // The ref name is everything before the last slash:
        // refs/heads/main/00000003-<id>-<key>.ref gives name refs/heads/main and seq 3.
        int slash = file.LastIndexOf('/');
        if (slash < 0 || !file.StartsWith("refs/", StringComparison.Ordinal)) return Skip("not under refs/");
        string name = file[..slash];
        string leaf = file[(slash + 1)..];
        // The shortest leaf is 79 characters: 8 digits, a dash, a 64-character id, a dash, at
        // least one author character and .ref, with the dashes at indexes 8 and 73.
        // NumberStyles.None admits digits only, so signs or spaces fail.
        if (leaf.Length < 8 + 1 + 64 + 1 + 1 + 4 || !leaf.EndsWith(".ref", StringComparison.Ordinal) || leaf[8] != '-' || leaf[73] != '-'
            || !int.TryParse(leaf[..8], NumberStyles.None, CultureInfo.InvariantCulture, out int seq)) return Skip("its name is not <seq>-<id>-<author>.ref");
        JsonObject? j;
        try { j = JsonNode.Parse(content) as JsonObject; }
        catch (JsonException) { return Skip("its content is not JSON"); }
        if (j == null || (string?)j["format"] != "zensaren-ref" || j["v"]?.GetValue<int>() != 1) return Skip("not a zensaren-ref of version 1");
        if ((string?)j["name"] != name) return Skip("its name disagrees with its folder");
        if (j["seq"]?.GetValue<int>() != seq) return Skip("its seq disagrees with its file name");
        // Old and new may each be null, for a creation or a deletion, when absent or not a string;
        // an invalid id string comes back as "!" and rejects the entry.
        string? oldId = Id(j["old"]), newId = Id(j["new"]);
        if (oldId == "!" || newId == "!") return Skip("an id is not one");
        RemoteAuthor? au = RemoteAuthor.From(j["author"]);
        // A time without an offset is read as UTC.
        if (au == null || !DateTimeOffset.TryParse((string?)j["at"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset at)) return Skip("no author or time");
        // Force is true only for a JSON boolean true; any other value counts as false.
        return new FolderRefEntry(file, name, seq, oldId, newId, au, at, j["force"] is JsonValue f && f.TryGetValue(out bool b) && b);

        static string? Id(JsonNode? n)
        {
            if (n is not JsonValue v || !v.TryGetValue(out string? s)) return null;
            return ObjectIds.Valid(s) ? s : "!";
        }
    }

    /// <summary>Where a ref stands once everything is read: the chain a machine walks, and what no chain reaches — its own column, not a vanishing.</summary>
    public static FolderRefState Resolve(IReadOnlyList<FolderRefEntry> entries)
    {
        // Replays the ref from nothing: at each step the candidates are the entries with the next
        // seq whose old equals the current value, and among several the earliest time wins, ties
        // broken by ordinal file name. Example: 1 (null→A), 2 (A→B at 10:00), 2 (A→C at 10:01)
        // give value B and seq 2, with the A→C entry detached. An entry whose old does not match
        // the value at its seq never joins the chain.
        string? value = null;
        int seq = 0;
        var chain = new List<FolderRefEntry>();
        while (true)
        {
            var candidates = entries.Where(e => e.Seq == seq + 1 && e.Old == value).ToList();
            if (candidates.Count == 0) break;
            var e = candidates.OrderBy(e => e.At).ThenBy(e => e.File, StringComparer.Ordinal).First();
            chain.Add(e);
            value = e.New;
            seq++;
        }
        var onChain = chain.Select(c => c.File).ToHashSet(StringComparer.Ordinal);
        // Seq equals the chain length, the number the next writer adds one to; every entry off the
        // chain is detached, sorted by file.
        return new FolderRefState(value, seq, chain, entries.Where(e => !onChain.Contains(e.File)).OrderBy(e => e.File, StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// Groups every readable, parseable entry under refs by the directory holding it, relative to
    /// the project directory, such as refs/heads/main. Directories that are not valid ref names and
    /// files that cannot be read are skipped, and parse failures go to Notes.
    /// </summary>
    private Dictionary<string, List<FolderRefEntry>> Entries()
    {
        var by = new Dictionary<string, List<FolderRefEntry>>(StringComparer.Ordinal);
        if (!Directory.Exists(RefsDir)) return by;
        foreach (string f in Directory.EnumerateFiles(RefsDir, "*.ref", SearchOption.AllDirectories))
        {
            if (Path.GetFileName(f).StartsWith('.')) continue;
            string file = Path.GetRelativePath(_dir, f).Replace(Path.DirectorySeparatorChar, '/');
            string ent = file[..file.LastIndexOf('/')];
            if (!RefNames.Valid(ent)) continue;
            byte[] content;
            try { content = File.ReadAllBytes(f); } catch (IOException) { continue; }
            FolderRefEntry? e = ParseEntry(file, content, Notes);
            if (e != null) (by.TryGetValue(ent, out var l) ? l : by[ent] = new()).Add(e);
        }
        return by;
    }

    /// <summary>One column, kept in a folder of its own: reading it is as cheap as however much history it has.</summary>
    private List<FolderRefEntry> EntriesOf(string name)
    {
        // Reads only the files directly inside the ref's own directory, so entries of a deeper ref
        // are not mixed in; unlike Entries, a read failure here propagates.
        string folder = Path.Combine(_dir, name.Replace('/', Path.DirectorySeparatorChar));
        var res = new List<FolderRefEntry>();
        if (!Directory.Exists(folder)) return res;
        foreach (string f in Directory.EnumerateFiles(folder, "*.ref", SearchOption.TopDirectoryOnly))
        {
            if (Path.GetFileName(f).StartsWith('.')) continue;
            FolderRefEntry? e = ParseEntry(name + "/" + Path.GetFileName(f), File.ReadAllBytes(f), Notes);
            if (e != null) res.Add(e);
        }
        return res;
    }

    /// <summary>
    /// Resolves every ref and leaves out those whose value ends null; the time and author reported
    /// are those of the chain's last entry.
    /// </summary>
    public RefsResult Refs(string? etag)
    {
        var refs = new List<RemoteRef>();
        foreach (var (name, entries) in Entries().OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            FolderRefState st = Resolve(entries);
            if (st.Value == null) continue;
            FolderRefEntry last = st.Chain[^1];
            refs.Add(new RemoteRef(name, st.Value, RemoteObjects.Stamp(last.At.UtcDateTime), last.Author));
        }
        // The tag hashes the "name target" lines in ordinal name order and keeps 16 characters,
        // quoted with an f- prefix; when the caller's etag matches, an unchanged result with no
        // refs is returned.
        string tag = "\"f-" + ObjectIds.Of(Encoding.UTF8.GetBytes(string.Join('\n', refs.Select(r => r.Name + " " + r.Target)))).Substring(0, 16) + "\"";
        return etag == tag ? new RefsResult(true, Array.Empty<RemoteRef>(), tag) : new RefsResult(false, refs, tag);
    }

    /// <summary>
    /// Gathers the losing entries of every ref, including refs whose resolved value is null.
    /// </summary>
    public IReadOnlyList<DetachedEntry> Detached() =>
        Entries().SelectMany(kv => Resolve(kv.Value).Detached)
            .Select(e => new DetachedEntry(e.File, e.Name, e.New, e.Author)).ToList();

    /// <summary>
    /// Searches depth first from new through parents and reports whether old is reached; new equal
    /// to old is true at once. A commit that cannot be read ends its branch of the search, so an
    /// unreadable history counts as not descending.
    /// </summary>
    private bool Descends(string? @new, string? old)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Stack<string>([@new]);
        while (queue.Count > 0)
        {
            string id = queue.Pop();
            if (id == old) return true;
            if (!seen.Add(id)) continue;
            byte[]? b = Get(id);
            if (b == null) continue;
            foreach (string p in RemoteObjects.ReadCommit(b, id).Parents) queue.Push(p);
        }
        return false;
    }

    public RefsResult UpdateRefs(IReadOnlyList<RefUpdate> updates)
    {
        // Names and the presence of every new target are checked for the whole batch before the
        // lock is taken, so such a failure writes nothing.
        foreach (RefUpdate u in updates)
        {
            if (!RefNames.Valid(u.Name)) throw new RemoteException(400, "bad_ref_name", "Not a ref name: " + u.Name + ".", new JsonObject { ["name"] = u.Name });
            if (u.New != null && !Holds(u.New)) throw new RemoteException(422, "object_missing", "The remote lacks " + u.New[..12] + "….");
        }
        // Inside the lock each update is checked and written in turn, so a failure in a later
        // update leaves earlier updates of the same call already written.
        using (new Lock(this))
        {
            foreach (RefUpdate u in updates)
            {
                // Compared with the resolved value: a creation expects null, and a deletion writes
                // null as the new value.
                FolderRefState st = Resolve(EntriesOf(u.Name));
                if (st.Value != u.Old) throw Moved(u, st);
                // Rules after the expected-value check: main is never deleted, a tag under
                // refs/tags/issue/ may be created or deleted but not moved, and main only moves to
                // a descendant of its current commit.
                if (u.Name == "refs/heads/main" && u.New == null) throw new RemoteException(422, "protected_ref", "The main branch is never deleted.", new JsonObject { ["name"] = u.Name });
                if (u.Name.StartsWith("refs/tags/issue/", StringComparison.Ordinal) && u.Old != null && u.New != null)
                    throw new RemoteException(422, "tag_immutable", "An issue tag cannot be moved.", new JsonObject { ["name"] = u.Name });
                if (u.Name == "refs/heads/main" && u.Old != null && u.New != null && !Descends(u.New, u.Old))
                    throw new RemoteException(422, "not_fast_forward", "The main branch only moves forward.", new JsonObject { ["name"] = u.Name });
                // The next seq after the chain: a chain of 4 entries gives 00000005 at the start
                // of the file name.
                int seq = st.Seq + 1;
                string file = EntryName(seq, u.New, _me);
                WriteOnce(Path.Combine(_dir, u.Name.Replace('/', Path.DirectorySeparatorChar), file),
                    EntryBytes(u.Name, seq, u.Old, u.New, _me, _now(), false));
                // Two writers can take the same seq between the two reads: both names exist, only one is on the chain, and the
                // other ref shows the move. The winner is decided when everything is read, the same way on every machine.
                FolderRefState after = Resolve(EntriesOf(u.Name));
                if (!after.Chain.Any(e => e.File == u.Name + "/" + file)) throw Moved(u, after);
            }
        }
        // Null never matches a tag, so the full ref list comes back.
        return Refs(null);
    }

    /// <summary>The conflict a moved ref reports, with where it stands now and who moved it last.</summary>
    private static RemoteException Moved(RefUpdate u, FolderRefState state)
    {
        // The conflict body carries the expected and current values plus the last chain entry's
        // time and author, or nulls when the ref has no chain.
        FolderRefEntry? last = state.Chain.Count > 0 ? state.Chain[^1] : null;
        return new RemoteException(409, "ref_moved", u.Name + " has moved: fetch and pull first.", new JsonObject
        {
            ["code"] = "ref_moved",
            ["refs"] = new JsonArray(new JsonObject
            {
                ["name"] = u.Name, ["expected"] = u.Old, ["current"] = state.Value,
                ["updatedAt"] = last == null ? null : RemoteObjects.Stamp(last.At.UtcDateTime), ["updatedBy"] = last?.Author.ToJson(),
            }),
        });
    }

    /// <summary>
    /// Records which IFC belongs to a commit in viewers/&lt;commit&gt;.json; the file is replaced
    /// on every call, so the latest record wins, and the arguments are stored as given.
    /// </summary>
    public void PutViewer(string commit, string ifc, long size, string schema)
    {
        var j = new JsonObject
        {
            ["commit"] = commit, ["ifc"] = ifc, ["schema"] = schema, ["size"] = size,
            ["createdAt"] = RemoteObjects.Stamp(_now()), ["createdBy"] = _me.ToJson(),
        };
        WriteReplacing(Path.Combine(_dir, "viewers", commit + ".json"), Jcs.Canonicalize(j));
    }

    /// <summary>
    /// Each async member does its work on the calling thread and returns an already completed task,
    /// so exceptions surface from the call itself rather than from awaiting it.
    /// </summary>
    Task IRemote.ReadyAsync() => Task.CompletedTask;

    Task<RemoteProject> IRemote.ProjectAsync() => Task.FromResult(Project());

    Task<RefsResult> IRemote.RefsAsync(string? etag) => Task.FromResult(Refs(etag));

    Task<RefsResult> IRemote.UpdateRefsAsync(IReadOnlyList<RefUpdate> updates) => Task.FromResult(UpdateRefs(updates));

    Task<IReadOnlyList<string>> IRemote.MissingAsync(IReadOnlyList<string> ids) => Task.FromResult(Missing(ids));

    Task IRemote.PutAsync(string id, byte[] bytes, ObjectKind kind)
    {
        Put(id, bytes, kind);
        return Task.CompletedTask;
    }

    Task<byte[]?> IRemote.GetAsync(string id) => Task.FromResult(Get(id));

    Task<IReadOnlyDictionary<string, byte[]>> IRemote.GetManyAsync(IReadOnlyList<string> ids) => Task.FromResult(GetMany(ids));

    Task<IReadOnlyList<(string Id, byte[] Bytes)>> IRemote.CommitsAsync(string from, IReadOnlyList<string> stop) => Task.FromResult(Commits(from, stop));

    Task IRemote.PutViewerAsync(string commit, string ifc, long size, string schema)
    {
        PutViewer(commit, ifc, size, schema);
        return Task.CompletedTask;
    }

    /// <summary>
    /// No handles are kept between calls, so there is nothing to release here; the lock is released
    /// per UpdateRefs.
    /// </summary>
    public void Dispose()
    {
    }

    // ---------------- the exclusion between two publications of the same project ----------------

    private sealed class Lock : IDisposable
    {
        private readonly string _path;

        /// <summary>
        /// Takes the project's lock by creating the file exclusively; its content names the
        /// holder's id, name, host and time, which Holder reads back for messages and staleness.
        /// </summary>
        public Lock(FolderRemote r)
        {
            _path = Path.Combine(r._dir, "lock");
            byte[] content = Jcs.Canonicalize(new JsonObject
            {
                ["by"] = r._me.Id, ["name"] = r._me.Name,
                ["host"] = Environment.MachineName, ["at"] = RemoteObjects.Stamp(r._now()),
            });
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using var fs = new FileStream(_path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    fs.Write(content);
                    fs.Flush(flushToDisk: true);
                    break;
                }
                catch (IOException) when (File.Exists(_path))
                {
                    // Only a failure while the file exists counts as contention, and other IO
                    // errors propagate. A lock whose recorded time is more than StaleLock old is
                    // deleted and creation retried at once.
                    var (at, who, host) = Holder();
                    if (r._now() - at > StaleLock)
                    {
                        // Deletion first, then the next creation: if a third machine renewed it meanwhile, the spelling is its own.
                        bool broken;
                        // If deletion fails the lock is treated as live and the wait goes on.
                        try { File.Delete(_path); broken = true; } catch (IOException) { broken = false; }
                        if (broken)
                        {
                            r.Notes.Add($"The remote's lock from {who} on {host} was older than 10 minutes and was broken.");
                            continue;
                        }
                    }
                    // At most 21 attempts with 250 ms pauses, about five seconds in all, before
                    // giving up with 423; a retry after breaking a stale lock also counts as an
                    // attempt.
                    if (tries >= 20)
                        throw new RemoteException(423, "locked", $"The remote is being updated by {who} on {host}: try again in a moment.");
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Falls back to the file's last write time when at is missing or unparsable, and to
        /// generic names when fields are missing or the file cannot be read or parsed.
        /// </summary>
        private (DateTime At, string Who, string Host) Holder()
        {
            try
            {
                var j = JsonNode.Parse(File.ReadAllBytes(_path)) as JsonObject;
                DateTime at = DateTimeOffset.TryParse((string?)j?["at"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d.UtcDateTime : File.GetLastWriteTimeUtc(_path);
                return (at, (string?)j?["name"] ?? "someone", (string?)j?["host"] ?? "another computer");
            }
            catch (Exception e) when (e is IOException or JsonException) { return (File.GetLastWriteTimeUtc(_path), "someone", "another computer"); }
        }

        public void Dispose()
        {
            // Deleting releases the lock; an IO failure is ignored, and a lock left behind can be
            // broken by others once it is older than StaleLock.
            try { File.Delete(_path); } catch (IOException) { }
        }
    }
}
