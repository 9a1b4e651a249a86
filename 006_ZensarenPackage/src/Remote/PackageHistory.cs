using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Package.Remote;

/// <summary>
/// A project's own history, kept in its package under <c>history/</c>: the commits, trees and tags it
/// holds (<c>history/objects/&lt;id&gt;</c>), the files of those trees that the package does not hold
/// elsewhere (<c>history/blobs/&lt;sha256&gt;</c>), and its refs, remotes and what each remote was last
/// seen to hold (<c>history/index.json</c>). A file is read from the package it was read from when it
/// is needed: a live part, a version's blob, an issued file or the history's own copy.
/// </summary>
public sealed class PackageHistory
{
    private const string IndexPath = "history/index.json";
    private const string ObjectsPrefix = "history/objects/";
    private const string BlobsPrefix = "history/blobs/";
    private static readonly string[] BlobFolders = [BlobsPrefix, "versions/blobs/", PackageIssues.Prefix, PackageIssues.ReferencesPrefix];

    /// <summary>Commits, trees and tags, by id.</summary>
    private readonly Dictionary<string, (ObjectKind Kind, byte[] Bytes)> _objects = new(StringComparer.Ordinal);
    /// <summary>Files added since the package was read, by digest.</summary>
    private readonly Dictionary<string, byte[]> _pending = new(StringComparer.Ordinal);
    /// <summary>Where each file the package holds is, by digest.</summary>
    private Dictionary<string, string> _held = new(StringComparer.Ordinal);
    /// <summary>Reopens the package this history was read from; null when there is none.</summary>
    private Func<Stream>? _source;

    /// <summary>The branch the working copy is on.</summary>
    public string Head { get; set; } = RefNames.Main;
    /// <summary>Ref name to commit or tag id.</summary>
    public Dictionary<string, string> Refs { get; private init; } = new(StringComparer.Ordinal);
    public List<RemoteEntry> Remotes { get; private init; } = [];
    /// <summary>What each remote, by name, was last seen to hold.</summary>
    public Dictionary<string, RemoteSeen> Seen { get; private init; } = new(StringComparer.Ordinal);
    /// <summary>The issue sync state, per remote.</summary>
    public Dictionary<string, JsonObject> Issues { get; private init; } = new(StringComparer.Ordinal);
    /// <summary>The reference documents' sync state, per remote.</summary>
    public Dictionary<string, JsonObject> References { get; private init; } = new(StringComparer.Ordinal);
    /// <summary>The project information's sync state, per remote.</summary>
    public Dictionary<string, JsonObject> ProjectInfo { get; private init; } = new(StringComparer.Ordinal);
    /// <summary>What each connector keeps, by key.</summary>
    public Dictionary<string, JsonObject> Connectors { get; private init; } = new(StringComparer.Ordinal);
    /// <summary>Every ref move made here, oldest first.</summary>
    public List<RefMove> Moves { get; private init; } = [];
    /// <summary>What was left aside when the history was read.</summary>
    public List<string> Problems { get; private init; } = [];
    /// <summary>Why the history could not be read; null when it could.</summary>
    public string? Unreadable { get; private init; }

    /// <summary>The commit the working copy's branch names; null before the first commit.</summary>
    public string? HeadCommit => Refs.GetValueOrDefault(Head);

    /// <summary>True when there is anything to keep.</summary>
    public bool Any => _objects.Count + _pending.Count + Refs.Count + Remotes.Count + Seen.Count + Issues.Count
        + References.Count + ProjectInfo.Count + Connectors.Count > 0;

    /// <summary>A history with nothing in it.</summary>
    public static PackageHistory Empty() => new();

    /// <summary>The history of the package at <paramref name="path"/>.</summary>
    public static PackageHistory Of(string path) => File.Exists(path) ? Read(() => File.OpenRead(path)) : Empty();

    /// <summary>The history of a package held in memory.</summary>
    public static PackageHistory Of(byte[] bytes) => Read(() => new MemoryStream(bytes, writable: false));

    private static PackageHistory Read(Func<Stream> open)
    {
        try
        {
            using var stream = open();
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            if (zip.GetEntry("manifest.json") is null) return Empty();
            var h = new PackageHistory { _source = open, _held = Held(zip) };
            if (zip.GetEntry(IndexPath) is { } index)
                h.ReadIndex(JsonNode.Parse(ZensarenPackage.Bytes(zip, IndexPath, index.Length)) as JsonObject
                    ?? throw new InvalidDataException("its index is not a JSON object"));
            foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith(ObjectsPrefix, StringComparison.Ordinal)))
            {
                var id = e.FullName[ObjectsPrefix.Length..];
                var bytes = ZensarenPackage.Bytes(zip, e.FullName, e.Length);
                // A damaged object is left aside and said, not taken for what its name claims.
                try { h.Add(id, bytes, RemoteObjects.KindOf(bytes) ?? throw new InvalidDataException("not an object")); }
                catch (InvalidDataException) { h.Problems.Add($"The history's object {id} is damaged: left aside."); }
            }
            var lacking = h._objects.Where(o => o.Value.Kind == ObjectKind.Tree)
                .SelectMany(o => h.Tree(o.Key).Parts).Count(p => !h._held.ContainsKey(p.Sha256));
            if (lacking > 0) h.Problems.Add($"The history lacks {lacking} file(s) of its commits: those commits cannot be opened.");
            return h;
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            return new PackageHistory { _source = open, Unreadable = e.Message };
        }
    }

    /// <summary>Where the package holds each file: its history's own, the versions', the issued and reference files, and its live parts.</summary>
    private static Dictionary<string, string> Held(ZipArchive zip)
    {
        var held = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var e in zip.Entries)
            foreach (var folder in BlobFolders)
                if (e.FullName.StartsWith(folder, StringComparison.Ordinal) && ObjectIds.Valid(e.FullName[folder.Length..]))
                    held.TryAdd(e.FullName[folder.Length..], e.FullName);
        foreach (var part in ZensarenPackage.ReadManifest(zip).Parts) held.TryAdd(part.Sha256, part.Path);
        return held;
    }

    private void ReadIndex(JsonObject j)
    {
        if ((string?)j["format"] != "zensaren-history") throw new InvalidDataException("its index is not a history's");
        if ((int?)j["v"] != 1) throw new InvalidDataException($"it is of version {j["v"]}: made by a newer Zensaren");
        Head = (string?)j["head"] ?? RefNames.Main;
        foreach (var (k, v) in j["refs"] as JsonObject ?? []) if ((string?)v is { } id) Refs[k] = id;
        foreach (var r in (j["remotes"] as JsonArray ?? []).OfType<JsonObject>())
            Remotes.Add(new RemoteEntry((string)r["name"]!, (string)r["kind"]!, (string)r["url"]!, (string)r["project"]!));
        foreach (var (name, v) in j["seen"] as JsonObject ?? [])
        {
            if (v is not JsonObject s) continue;
            var seen = new RemoteSeen { Etag = (string?)s["etag"], FetchedAt = (string?)s["fetchedAt"] };
            foreach (var (k, t) in s["refs"] as JsonObject ?? []) if ((string?)t is { } id) seen.Refs[k] = id;
            seen.SeenDetached.AddRange((s["seenDetached"] as JsonArray ?? []).Select(x => (string)x!));
            Seen[name] = seen;
        }
        Objects(j["issues"], Issues);
        Objects(j["references"], References);
        Objects(j["projectInfo"], ProjectInfo);
        Objects(j["connectors"], Connectors);
        foreach (var m in (j["moves"] as JsonArray ?? []).OfType<JsonObject>())
            Moves.Add(new RefMove((string)m["name"]!, (string?)m["old"], (string?)m["new"], (string?)m["at"] ?? "",
                RemoteAuthor.From(m["by"]) ?? new RemoteAuthor("local:unknown", "?"), (string?)m["why"] ?? ""));

        static void Objects(JsonNode? from, Dictionary<string, JsonObject> into)
        {
            foreach (var (k, v) in from as JsonObject ?? []) if (v is JsonObject o) into[k] = (JsonObject)o.DeepClone();
        }
    }

    private JsonObject Index()
    {
        static JsonObject Map<T>(IEnumerable<KeyValuePair<string, T>> items, Func<T, JsonNode?> value)
        {
            var o = new JsonObject();
            foreach (var (k, v) in items.OrderBy(kv => kv.Key, StringComparer.Ordinal)) o[k] = value(v);
            return o;
        }
        return new JsonObject
        {
            ["format"] = "zensaren-history", ["v"] = 1, ["head"] = Head,
            ["refs"] = Map(Refs, v => v),
            ["remotes"] = new JsonArray([.. Remotes.Select(r => (JsonNode)new JsonObject
                { ["name"] = r.Name, ["kind"] = r.Kind, ["url"] = r.Url, ["project"] = r.Project })]),
            ["seen"] = Map(Seen, s => new JsonObject
            {
                ["refs"] = Map(s.Refs, v => v), ["etag"] = s.Etag, ["fetchedAt"] = s.FetchedAt,
                ["seenDetached"] = new JsonArray([.. s.SeenDetached.Select(x => (JsonNode)x)]),
            }),
            ["issues"] = Map(Issues, o => o.DeepClone()),
            ["references"] = Map(References, o => o.DeepClone()),
            ["projectInfo"] = Map(ProjectInfo, o => o.DeepClone()),
            ["connectors"] = Map(Connectors, o => o.DeepClone()),
            ["moves"] = new JsonArray([.. Moves.Select(m => (JsonNode)new JsonObject
                { ["name"] = m.Name, ["old"] = m.Old, ["new"] = m.New, ["at"] = m.At, ["by"] = m.By.ToJson(), ["why"] = m.Why })]),
        };
    }

    /// <summary>A copy to change: its own refs, remotes and states, the same objects and files.</summary>
    public PackageHistory Clone()
    {
        var c = new PackageHistory
        {
            Head = Head, _source = _source, _held = _held, Unreadable = Unreadable,
            Refs = new(Refs, StringComparer.Ordinal), Remotes = [.. Remotes],
            Seen = Seen.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(), StringComparer.Ordinal),
            Issues = Copy(Issues), References = Copy(References), ProjectInfo = Copy(ProjectInfo), Connectors = Copy(Connectors),
            Moves = [.. Moves], Problems = [.. Problems],
        };
        foreach (var (k, v) in _objects) c._objects[k] = v;
        foreach (var (k, v) in _pending) c._pending[k] = v;
        return c;

        static Dictionary<string, JsonObject> Copy(Dictionary<string, JsonObject> d) =>
            d.ToDictionary(kv => kv.Key, kv => (JsonObject)kv.Value.DeepClone(), StringComparer.Ordinal);
    }

    /// <summary>This history after a save wrote it to the package <paramref name="reopen"/> opens: its files are read from there.</summary>
    public PackageHistory From(Func<Stream> reopen)
    {
        var c = Clone();
        c._source = reopen;
        if (Unreadable is not null) return c;
        using (var stream = reopen())
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true))
            c._held = Held(zip);
        // What the save wrote is read back from the package; the rest stays in memory.
        foreach (var id in c._pending.Keys.Where(c._held.ContainsKey).ToList()) c._pending.Remove(id);
        return c;
    }

    /// <summary>
    /// Writes the history through <paramref name="put"/>: its index, its objects, and the files its trees and
    /// tags name that are neither among the parts written (<paramref name="verified"/>) nor stored elsewhere
    /// in the package (<paramref name="elsewhere"/>). A file that cannot be had is left out.
    /// </summary>
    internal void WriteTo(Action<string, byte[]> put, IReadOnlySet<string> verified, IReadOnlySet<string> elsewhere)
    {
        if (!Any) return;
        put(IndexPath, JsonSerializer.SerializeToUtf8Bytes(Index(), PackageJson.Indented.JsonObject));
        foreach (var (id, (_, bytes)) in _objects.OrderBy(o => o.Key, StringComparer.Ordinal)) put(ObjectsPrefix + id, bytes);
        var wanted = _objects.Where(o => o.Value.Kind == ObjectKind.Tree).SelectMany(o => Tree(o.Key).Parts.Select(p => p.Sha256))
            .Concat(_objects.Where(o => o.Value.Kind == ObjectKind.Tag).SelectMany(o => Tag(o.Key).Files.Select(f => f.Sha256)))
            .Where(s => !verified.Contains(s) && !elsewhere.Contains(s)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);
        using var blobs = Blobs();
        foreach (var sha in wanted)
            if (blobs.Get(sha) is { } bytes) put(BlobsPrefix + sha, bytes);
    }

    /// <summary>Copies the <c>history/…</c> entries of the package it was read from as they are, with the verified bytes of that package's
    /// parts, through <paramref name="put"/>. Nothing is written when the package cannot be read; the reason is returned instead.</summary>
    internal string? CopyRawTo(Action<string, byte[]> put)
    {
        if (_source is null) return "the file the history was in is gone";
        var collected = new List<(string Path, byte[] Bytes)>();
        try
        {
            using var stream = _source();
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in zip.Entries)
                if (e.FullName.StartsWith("history/", StringComparison.Ordinal) && !e.FullName.EndsWith('/') && seen.Add(e.FullName))
                    collected.Add((e.FullName, ZensarenPackage.Bytes(zip, e.FullName)));
            // The commits may name the parts the package held then: they go along as the history's own files.
            foreach (var part in ZensarenPackage.ReadManifest(zip).Parts)
            {
                if (!seen.Add(BlobsPrefix + part.Sha256)) continue;
                var bytes = ZensarenPackage.Bytes(zip, part.Path, part.Size);
                if (ZensarenPackage.Hash(bytes) == part.Sha256) collected.Add((BlobsPrefix + part.Sha256, bytes));
            }
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException or JsonException) { return e.Message; }
        foreach (var (path, bytes) in collected) put(path, bytes);
        return null;
    }

    // ---------------- objects ----------------

    /// <summary>Keeps an object; its bytes must hash to its id, and a commit, tree or tag must read as one.</summary>
    public void Add(string id, byte[] bytes, ObjectKind kind)
    {
        if (ObjectIds.Of(bytes) != ObjectIds.Require(id)) throw new InvalidDataException($"The bytes do not hash to {id[..12]}….");
        switch (kind)
        {
            case ObjectKind.Commit: RemoteObjects.ReadCommit(bytes, id); break;
            case ObjectKind.Tree: RemoteObjects.ReadTree(bytes); break;
            case ObjectKind.Tag: RemoteObjects.ReadTag(bytes, id); break;
            case ObjectKind.Blob: if (!_held.ContainsKey(id)) _pending[id] = bytes; return;
            default: throw new InvalidDataException($"A history does not keep a {kind.ToString().ToLowerInvariant()}.");
        }
        _objects[id] = (kind, bytes);
    }

    /// <summary>What a held commit, tree or tag is; null when it is not held.</summary>
    public ObjectKind? KindOfHeld(string id) => _objects.TryGetValue(id, out var o) ? o.Kind : null;

    public bool HasCommit(string id) => KindOfHeld(id) == ObjectKind.Commit;

    public bool HasTree(string id) => KindOfHeld(id) == ObjectKind.Tree;

    private byte[] Held(string id, ObjectKind kind, string what) =>
        _objects.TryGetValue(id, out var o) && o.Kind == kind ? o.Bytes
            : throw new InvalidDataException($"The history holds no {what} {(id.Length > 12 ? id[..12] + "…" : id)}.");

    public CommitObject Commit(string id) => RemoteObjects.ReadCommit(Held(id, ObjectKind.Commit, "commit"), id);

    public TagObject Tag(string id) => RemoteObjects.ReadTag(Held(id, ObjectKind.Tag, "tag"), id);

    public PackageManifest Tree(string id) => RemoteObjects.ReadTree(Held(id, ObjectKind.Tree, "tree"));

    /// <summary>A tree's bytes; null when it is not held.</summary>
    public byte[]? TreeBytes(string id) => HasTree(id) ? _objects[id].Bytes : null;

    /// <summary>A commit's or a tag's bytes; null when neither is held.</summary>
    public byte[]? CommitBytes(string id) => KindOfHeld(id) is ObjectKind.Commit or ObjectKind.Tag ? _objects[id].Bytes : null;

    /// <summary>The files held, read from the package as they are asked for; dispose it once done.</summary>
    public HistoryBlobs Blobs() => new(this);

    /// <summary>The files of a history: those added since it was read and those the package holds, each checked against its digest.</summary>
    public sealed class HistoryBlobs(PackageHistory h) : IDisposable
    {
        private Stream? _stream;
        private ZipArchive? _zip;

        public bool Contains(string sha) => h._pending.ContainsKey(sha) || h._held.ContainsKey(sha);

        /// <summary>The file's bytes; null when it is not held or not what was kept.</summary>
        public byte[]? Get(string sha)
        {
            if (h._pending.TryGetValue(sha, out var bytes)) return bytes;
            if (!h._held.TryGetValue(sha, out var path) || h._source is null) return null;
            try
            {
                _zip ??= new ZipArchive(_stream = h._source(), ZipArchiveMode.Read, leaveOpen: false);
                var data = ZensarenPackage.Bytes(_zip, path);
                return ObjectIds.Of(data) == sha ? data : null;
            }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { return null; }
        }

        public void Dispose() { _zip?.Dispose(); _stream?.Dispose(); }
    }

    // ---------------- commits ----------------

    /// <summary>Moves a ref (a null value removes it), and notes the move.</summary>
    public void Move(string name, string? value, RemoteAuthor by, string why, DateTime now)
    {
        var old = Refs.GetValueOrDefault(name);
        if (value is null) Refs.Remove(name); else Refs[name] = value;
        Moves.Add(new RefMove(name, old, value, RemoteObjects.Stamp(now), by, why));
    }

    /// <summary>
    /// Every object the values lead to: the commits down their parents, their trees and the files of those,
    /// and the commits tags name, each with whether it is held. A commit in <paramref name="stop"/> is
    /// neither taken nor walked past.
    /// </summary>
    public Dictionary<string, (ObjectKind Kind, bool Held)> Closure(IEnumerable<string> values, IReadOnlySet<string>? stop = null)
    {
        var o = new Dictionary<string, (ObjectKind Kind, bool Held)>(StringComparer.Ordinal);
        var queue = new Queue<string>(values);
        using var blobs = Blobs();
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (o.ContainsKey(id) || stop?.Contains(id) == true) continue;
            switch (KindOfHeld(id))
            {
                case ObjectKind.Tag:
                    o[id] = (ObjectKind.Tag, true);
                    queue.Enqueue(Tag(id).Commit);
                    break;
                case ObjectKind.Commit:
                    o[id] = (ObjectKind.Commit, true);
                    var c = Commit(id);
                    foreach (var p in c.Parents) queue.Enqueue(p);
                    o.TryAdd(c.Tree, (ObjectKind.Tree, HasTree(c.Tree)));
                    if (HasTree(c.Tree))
                        foreach (var part in Tree(c.Tree).Parts) o.TryAdd(part.Sha256, (ObjectKind.Blob, blobs.Contains(part.Sha256)));
                    break;
                default:
                    o[id] = (ObjectKind.Commit, false);
                    break;
            }
        }
        return o;
    }

    /// <summary>True when <paramref name="ancestor"/> is <paramref name="of"/> or is reached from it down its held parents.</summary>
    public bool IsAncestor(string ancestor, string of) => Reach(of).Contains(ancestor);

    /// <summary>The held commits reached from one, itself included.</summary>
    private HashSet<string> Reach(string? from)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        if (from is not null) stack.Push(from);
        while (stack.Count > 0)
        {
            var id = stack.Pop();
            if (!seen.Add(id) || !HasCommit(id)) continue;
            foreach (var p in Commit(id).Parents) stack.Push(p);
        }
        return seen;
    }

    /// <summary>How many commits the branch has that the remote's same branch has not, and the other way round, as last seen.</summary>
    public (int Ahead, int Behind) AheadBehind(string remote)
    {
        var mine = Reach(HeadCommit);
        var theirs = Reach(Seen.GetValueOrDefault(remote)?.Refs.GetValueOrDefault(Head));
        return (mine.Count(c => HasCommit(c) && !theirs.Contains(c)), theirs.Count(c => HasCommit(c) && !mine.Contains(c)));
    }

    /// <summary>Up to <paramref name="limit"/> commits from <paramref name="start"/> down, newest first.</summary>
    public IEnumerable<CommitObject> Walk(string start, int limit)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal) { start };
        var front = new List<CommitObject>();
        if (HasCommit(start)) front.Add(Commit(start));
        for (var n = 0; n < limit && front.Count > 0; n++)
        {
            var next = front.OrderByDescending(c => c.At, StringComparer.Ordinal).ThenBy(c => c.Id, StringComparer.Ordinal).First();
            front.Remove(next);
            yield return next;
            foreach (var p in next.Parents) if (seen.Add(p) && HasCommit(p)) front.Add(Commit(p));
        }
    }

    /// <summary>The parts that count for a commit: all of them, or those <paramref name="apart"/> does not keep apart.</summary>
    private static IEnumerable<PackagePart> Counted(PackageManifest m, Func<string, bool>? apart) =>
        apart is null ? m.Parts : m.Parts.Where(p => !apart(p.Path));

    /// <summary>True when the live parts differ, by path or content, from those of the head commit's tree.</summary>
    public bool Uncommitted(PackageManifest live, Func<string, bool>? apart)
    {
        if (HeadCommit is not { } head || !HasCommit(head) || !HasTree(Commit(head).Tree)) return Counted(live, apart).Any();
        var committed = Counted(Tree(Commit(head).Tree), apart).Select(p => (p.Path, p.Sha256)).ToHashSet();
        var now = Counted(live, apart).Select(p => (p.Path, p.Sha256)).ToHashSet();
        return !committed.SetEquals(now);
    }

    /// <summary>
    /// Commits the live package on the head branch: its tree (the parts <paramref name="apart"/> keeps apart
    /// left out) and a commit on the head commit. The parts' bytes are those the package is saved with next.
    /// </summary>
    public CommitObject CommitLive(PackageManifest live, RemoteAuthor author, string message, int entities, DateTime now, Func<string, bool>? apart)
    {
        if (Unreadable is { } why) throw new InvalidDataException($"The project's history could not be read ({why}).");
        var treeBytes = RemoteObjects.Tree(live with { Parts = [.. Counted(live, apart)] });
        var tree = ObjectIds.Of(treeBytes);
        Add(tree, treeBytes, ObjectKind.Tree);
        var bytes = RemoteObjects.Commit(tree, HeadCommit is { } parent ? [parent] : [], author, now, message, live.App, live.Product, entities);
        var id = ObjectIds.Of(bytes);
        Add(id, bytes, ObjectKind.Commit);
        Move(Head, id, author, "commit", now);
        return Commit(id);
    }

    /// <summary>A tree read as a package's content, every part checked.</summary>
    public PackageContent Content(string tree)
    {
        var m = Tree(tree);
        using var blobs = Blobs();
        return ZensarenPackage.Content(m, p => blobs.Get(p.Sha256)
            ?? throw new InvalidDataException($"The history lacks {p.Path} of this commit: it cannot be opened."));
    }

    /// <summary>A tree written out as a package of its own.</summary>
    public byte[] Package(string tree)
    {
        var m = Tree(tree);
        using var blobs = Blobs();
        var parts = m.Parts.Select(p => (p, blobs.Get(p.Sha256)
            ?? throw new InvalidDataException($"The history lacks {p.Path} of this commit: it cannot be opened."))).ToList();
        using var output = new MemoryStream();
        ZensarenPackage.Write(output, new PackageBuild(m, parts));
        return output.ToArray();
    }
}
