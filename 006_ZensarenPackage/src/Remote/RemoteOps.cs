using System.Text.Json.Nodes;

namespace Zensaren.Package.Remote;

/// <summary>The exchanges with a remote: reading its refs, working out and sending what it lacks,
/// fetching, cloning, and telling where a pull stands.</summary>
public static class RemoteOps
{
    /// <summary>
    /// Creates and stores an empty record the first time a remote name is met, so callers can
    /// always write into the returned one.
    /// </summary>
    private static RemoteSeen SeenOf(PackageHistory h, string remote) =>
        h.Seen.TryGetValue(remote, out var seen) ? seen : h.Seen[remote] = new();

    private static void TakeRefs(RemoteSeen seen, RefsResult refs, DateTime now)
    {
        if (!refs.NotModified)
        {
            // A full answer replaces the remembered refs wholly, so a ref deleted on the remote is
            // dropped here too.
            seen.Refs.Clear();
            foreach (var r in refs.Refs) seen.Refs[r.Name] = r.Target;
        }

        // An answer without an etag keeps the old one, so the next conditional reading can still
        // use it.
        if (refs.Etag is not null) seen.Etag = refs.Etag;
        seen.FetchedAt = RemoteObjects.Stamp(now);
    }

    /// <summary>Asks the remote for its refs again (conditionally, on the remembered etag when refs
    /// are remembered) and takes them as the remote's. Returns true when the remote's refs
    /// changed, false when it answered that nothing was modified.</summary>
    public static async Task<bool> FetchRefsAsync(
        IRemote remote, PackageHistory h, string name, DateTime now)
    {
        var seen = SeenOf(h, name);
        // The etag is sent only while refs are remembered: with none remembered, a not-modified
        // answer would leave the refs empty.
        var refs = await remote.RefsAsync(seen.Refs.Count > 0 ? seen.Etag : null);
        TakeRefs(seen, refs, now);
        return !refs.NotModified;
    }

    /// <summary>The objects a push sends, each once: the commits the remote lacks, followed back
    /// from the named values (a tag standing for its commit) to the remote's commits; their trees;
    /// the files of those trees that no parent commit on the remote already has; and the named tags
    /// with their files.</summary>
    public static List<(string Id, ObjectKind Kind)> ToSend(
        PackageHistory h, IEnumerable<string> values, IEnumerable<string> remoteValues)
    {
        // Every commit reachable from the remote's values that is held here counts as already on
        // the remote; values not held here are skipped.
        var remote = h.Closure(remoteValues.Where(h.HasCommit), null)
            .Where(kv => kv.Value.Item1 == ObjectKind.Commit).Select(kv => kv.Key)
            .ToHashSet(StringComparer.Ordinal);
        var o = new List<(string, ObjectKind)>();
        var added = new HashSet<string>(StringComparer.Ordinal);
        void Add(string id, ObjectKind k) { if (added.Add(id)) o.Add((id, k)); }

        var tags = new List<TagObject>(); var commits = new List<CommitObject>();
        // The commits named, a tag standing for its commit; then followed back to the remote's commits.
        var heads = new List<string>();
        foreach (var v in values)
        {
            var kind = h.KindOfHeld(v);
            if (kind == ObjectKind.Tag)
            {
                var t = h.Tag(v);
                tags.Add(t);
                heads.Add(t.Commit);
            }
            else heads.Add(v);
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var head in heads)
        {
            var queue = new Queue<string>([head]);
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                // Stops the walk at any commit the remote has, so only the missing range is
                // collected; a commit reached by two heads is taken once.
                if (remote.Contains(id) || !seen.Add(id)) continue;   // already there, or seen
                // A parent outside the remote that is not held here breaks the chain the remote
                // would receive, so the push is refused.
                if (!h.HasCommit(id)) throw new InvalidDataException(
                    $"The history lacks commit {id[..12]}…: it cannot be pushed.");
                var c = h.Commit(id); commits.Add(c);
                foreach (var p in c.Parents) queue.Enqueue(p);
            }
        }

        // The files of the parent commits the remote already has: only what it lacks is sent.
        var have = new HashSet<string>(StringComparer.Ordinal);
        // Only parents on the remote lend their files to the have set; a parent being pushed in
        // the same batch does not, so its files are still sent.
        foreach (var c in commits)
            foreach (var p in c.Parents.Where(remote.Contains))
                if (h.HasCommit(p) && h.HasTree(h.Commit(p).Tree))
                    foreach (var part in h.Tree(h.Commit(p).Tree).Parts) have.Add(part.Sha256);

        // Commits come out newest first, as they were walked; the upload reorders by kind, not by
        // this list.
        foreach (var c in commits)
        {
            Add(c.Id, ObjectKind.Commit);
            Add(c.Tree, ObjectKind.Tree);
            // The tree id is added before the check, but the throw aborts the whole list, so a
            // partial list is never returned.
            if (!h.HasTree(c.Tree)) throw new InvalidDataException(
                $"The history lacks the tree of commit {c.Id[..12]}….");
            foreach (var p in h.Tree(c.Tree).Parts)
                if (!have.Contains(p.Sha256)) Add(p.Sha256, ObjectKind.Blob);
        }
        foreach (var t in tags)
        {
            // A tag is sent with all of its files.
            Add(t.Id, ObjectKind.Tag);
            // Tag files skip the have set: a file a tree already sent is still sent once, through
            // Add.
            foreach (var f in t.Files) Add(f.Sha256, ObjectKind.Blob);
        }
        return o;
    }

    /// <summary>Pushes local refs to the remote's refs of the given names: the objects it lacks first (all
    /// that <see cref="ToSend"/> lists, or, when <paramref name="check"/>, those the remote names as missing),
    /// less the ids <paramref name="there"/> holds, which are taken as on the remote; then the refs are
    /// moved from where the remote was last seen, and the viewer copies attached. A ref the remote holds
    /// a commit of that the local one does not descend from is refused before anything is sent
    /// (<c>Behind</c>); one moved meanwhile is refused by the remote (<c>Moved</c>).</summary>
    public static async Task<PushOutcome> PushAsync(
        IRemote remote, PackageHistory h, string remoteName, IReadOnlyList<(string Local, string Remote)> refs,
        DateTime now, Func<string, (byte[] Bytes, string ContentType)?>? viewer = null, bool check = false,
        ISet<string>? there = null)
    {
        await remote.ReadyAsync();
        var seen = SeenOf(h, remoteName);
        var updates = new List<RefUpdate>();
        foreach (var (local, name) in refs)
        {
            var value = h.Refs.GetValueOrDefault(local)
                ?? throw new InvalidDataException($"The project has no {local["refs/".Length..]} to push.");
            var old = seen.Refs.GetValueOrDefault(name);
            if (old == value) continue;
            // A branch moves only forward from where the remote holds it.
            if (old is not null && RefNames.IsBranch(name) && !h.IsAncestor(old, value))
                return new PushOutcome(false, [], [], name, old, Behind: true) { Notes = [.. remote.Notes] };
            updates.Add(new RefUpdate(name, old, value));
        }

        var list = ToSend(h, updates.Select(u => u.New!), seen.Refs.Values);
        var kinds = list.ToDictionary(x => x.Id, x => x.Kind, StringComparer.Ordinal);
        var uploaded = there ?? new HashSet<string>(StringComparer.Ordinal);
        var before = uploaded.ToHashSet(StringComparer.Ordinal);
        var wanted = list.Select(x => x.Id).Where(id => !uploaded.Contains(id)).ToList();
        var asked = new List<string>();
        if (check)
        {
            for (var i = 0; i < wanted.Count; i += remote.MaxBatch)
                asked.AddRange(await remote.MissingAsync(wanted.Skip(i).Take(remote.MaxBatch).ToList()));
            wanted = asked;
        }
        await Upload(remote, h, wanted, kinds, uploaded);
        var sent = uploaded.Where(id => !before.Contains(id)).ToList();

        var notes = new List<string>();
        if (updates.Count > 0)
        {
            try { await remote.UpdateRefsAsync(updates); }
            catch (RemoteException e) when (e.Status == 409)
            {
                // Where the ref stands now, as the remote says, for the refusal to name.
                var moved = (e.Body["refs"] as JsonArray ?? []).OfType<JsonObject>()
                    .FirstOrDefault(r => (string?)r["current"] != (string?)r["expected"]);
                return new PushOutcome(false, sent, asked, (string?)moved?["name"] ?? updates[0].Name, (string?)moved?["current"],
                    RemoteAuthor.From(moved?["updatedBy"]), (string?)moved?["updatedAt"]) { Notes = [.. remote.Notes] };
            }
            foreach (var u in updates)
                if (u.New is null) seen.Refs.Remove(u.Name); else seen.Refs[u.Name] = u.New;
            if (viewer is not null && remote.Viewers) await AttachViewers(remote, h, updates, viewer, notes);
        }
        var outcome = new PushOutcome(true, sent, asked);
        outcome.Notes.AddRange(notes);
        outcome.Notes.AddRange(remote.Notes);
        return outcome;
    }

    private static async Task Upload(
        IRemote remote, PackageHistory h, IReadOnlyList<string> ids,
        IReadOnlyDictionary<string, ObjectKind> kinds, ISet<string> uploaded)
    {
        using var blobs = h.Blobs();
        // Files go before trees, trees before tags and commits, so the remote never receives an
        // object whose parts it lacks. An id absent from kinds takes the default kind and is read
        // as a file.
        foreach (var id in ids.Distinct(StringComparer.Ordinal).OrderBy(i => SendOrder(kinds.GetValueOrDefault(i))))
        {
            var kind = kinds.GetValueOrDefault(id);
            var bytes = kind switch
            {
                ObjectKind.Tree => h.TreeBytes(id),
                ObjectKind.Commit or ObjectKind.Tag => h.CommitBytes(id),
                _ => blobs.Get(id)
            } ?? throw new InvalidDataException(
                $"The project's file lacks {kind.ToString().ToLowerInvariant()} {id[..12]}…: it cannot be pushed (fetch it first).");
            await remote.PutAsync(id, bytes, kind);
            // Each id is recorded as soon as it is accepted, so a push that fails midway keeps
            // what got through and does not resend it.
            uploaded.Add(id);            // accepted: the key is sent no more, by any push
        }
    }

    private static async Task AttachViewers(
        IRemote remote, PackageHistory h, IReadOnlyList<RefUpdate> updates,
        Func<string, (byte[] Bytes, string ContentType)?> viewer, List<string> notes)
    {
        // One copy per commit the updates name (not once per ref pointing at it), its file sent
        // only when the remote lacks it; a copy the remote could not take is a note, not a failure.
        var commits = new List<string>();
        // Updates deleting a ref carry no new value and get no viewer copy; a tag is replaced by
        // the commit it names.
        foreach (var u in updates.Where(u => u.New is not null))
            commits.Add(h.KindOfHeld(u.New!) == ObjectKind.Tag ? h.Tag(u.New!).Commit : u.New!);
        foreach (var commit in commits.Distinct(StringComparer.Ordinal))
        {
            try
            {
                // A null from the viewer means no copy for that commit, and it is skipped without
                // a note.
                if (viewer(commit) is not (var bytes, var contentType)) continue;
                var id = ObjectIds.Of(bytes);
                // The file is uploaded only when the remote lists it as missing; the viewer entry
                // is attached either way.
                if ((await remote.MissingAsync([id])).Count > 0)
                    await remote.PutAsync(id, bytes, ObjectKind.Blob);
                await remote.PutViewerAsync(commit, id, bytes.Length, contentType);
            }
            catch (Exception e) when (e is InvalidDataException or IOException or
                HttpRequestException or InvalidOperationException)
            {
                // Only the listed exception kinds become notes; any other one ends the whole
                // attach step.
                notes.Add($"The viewer copy of {commit[..8]} was not attached: {e.Message}");
            }
        }
    }

    /// <summary>Brings a remote's history: its refs, and the commits, trees, files and tags they
    /// lead to that are not held here. The refs are remembered as the remote's; the working copy
    /// is left as it is.</summary>
    public static async Task<FetchOutcome> FetchAsync(
        IRemote remote, PackageHistory h, string remoteName, RemoteAuthor me, DateTime now)
    {
        await remote.ReadyAsync();           // the address proves there before the estate is read
        var seen = SeenOf(h, remoteName);
        var refs = await remote.RefsAsync(seen.Refs.Count > 0 ? seen.Etag : null);
        // A reading that finds nothing new while the remembered refs name commits not held here:
        // the remembered refs are taken as the reading, so what they name is fetched.
        if (refs.NotModified && seen.Refs.Values.Any(v => !h.HasCommit(v)))
        {
            // The remote's not-modified answer is overridden with the remembered refs, so the
            // objects they name are still fetched; the remembered etag stands in when the answer
            // carries none.
            refs = new RefsResult(false, [.. seen.Refs.Select(kv => new RemoteRef(kv.Key, kv.Value))],
                refs.Etag ?? seen.Etag);
        }

        if (refs.NotModified)
        {
            // The conditional reading found nothing new: the detached entries and the date of the
            // reading are all its work.
            seen.FetchedAt = RemoteObjects.Stamp(now);
            // A not-modified fetch counts nothing and leaves the remembered refs untouched.
            var same = new FetchOutcome(true, 0, 0, 0, 0);
            await Detached(remote, h, seen, me, now, same.Notes);
            same.Notes.AddRange(remote.Notes);
            return same;
        }

        int commits = 0, trees = 0, blobsCount = 0, tagCount = 0;
        // A tag ref whose target is not held is brought with the trees; the commit it names is
        // wanted once the tag is read.
        var tagIds = refs.Refs.Where(r => RefNames.IsTag(r.Name) && !h.HasCommit(r.Target))
            .Select(r => r.Target).Distinct(StringComparer.Ordinal).ToList();
        // Branch heads are wanted as they stand; tags held here stand for their commits, and tags
        // not held wait until read.
        var heads = refs.Refs.Where(r => RefNames.IsBranch(r.Name))
            .Select(r => r.Target).ToList();
        foreach (var r in refs.Refs
            .Where(r => RefNames.IsTag(r.Name) && h.HasCommit(r.Target)))
            heads.Add(h.Tag(r.Target).Commit);
        var newCommits = new List<CommitObject>();
        // Writes into newCommits and commits through the closure, so both must be declared before
        // this call.
        await WantCommits(heads);

        // The trees of the new commits not held yet, together with the tags not held.
        var wantedTrees = tagIds.Concat(newCommits.Select(c => c.Tree).Where(t => !h.HasTree(t)))
            .Distinct(StringComparer.Ordinal).ToList();
        var newTags = new List<TagObject>();
        // Trees and tags are asked for together; the bytes decide which each one is, and anything
        // else ends the fetch.
        foreach (var (id, bytes) in await GetAll(remote, wantedTrees))
        {
            var kind = RemoteObjects.KindOf(bytes);
            if (kind == ObjectKind.Tag) { h.Add(id, bytes, ObjectKind.Tag); newTags.Add(RemoteObjects.ReadTag(bytes, id)); tagCount++; }
            else if (kind == ObjectKind.Tree) { h.Add(id, bytes, ObjectKind.Tree); trees++; }
            else throw new InvalidDataException($"The remote sent {id[..12]}… as a tree or a tag, which it is not.");
        }

        // The fetched tags name commits not held yet: those commits are fetched too, then the
        // trees of the new ones.
        var lateHeads = newTags.Select(t => t.Commit).Where(c => !h.HasCommit(c)).ToList();
        // A tag fetched just now may name a commit not yet held, which needs a second round of
        // commits and their trees.
        if (lateHeads.Count > 0)
        {
            // Only commits added by this second round need their trees looked up.
            var before = newCommits.Count;
            await WantCommits(lateHeads);
            var lateTrees = newCommits.Skip(before).Select(c => c.Tree).Where(t => !h.HasTree(t))
                .Distinct(StringComparer.Ordinal).ToList();
            foreach (var (id, bytes) in await GetAll(remote, lateTrees))
            {
                h.Add(id, bytes, ObjectKind.Tree); trees++;
            }
        }

        var fetchedParts = new List<string>();
        // Files already held are skipped; a file used by several commits is asked for once, after
        // Distinct.
        using (var blobs = h.Blobs())
        {
            foreach (var c in newCommits)
                foreach (var part in h.Tree(c.Tree).Parts)
                    if (!blobs.Contains(part.Sha256)) fetchedParts.Add(part.Sha256);
            // The files of the new tags, for those that are lacking.
            foreach (var t in newTags)
                foreach (var f in t.Files)
                    if (!blobs.Contains(f.Sha256)) fetchedParts.Add(f.Sha256);
        }
        foreach (var (id, bytes) in await GetAll(remote, [.. fetchedParts.Distinct(StringComparer.Ordinal)]))
        {
            h.Add(id, bytes, ObjectKind.Blob); blobsCount++;
        }

        // The refs are remembered only after every object they lead to is stored, so an
        // interrupted fetch leaves the old refs in place.
        TakeRefs(seen, refs, now);
        var outcome = new FetchOutcome(false, commits, trees, blobsCount, tagCount);
        await Detached(remote, h, seen, me, now, outcome.Notes);
        outcome.Notes.AddRange(remote.Notes);
        return outcome;

        // For each head not held, the commits the remote lists back from it, which are added and
        // counted unless already held.
        async Task WantCommits(IEnumerable<string> heads)
        {
            foreach (var head in heads.Distinct(StringComparer.Ordinal).ToList())
            {
                // A head already held needs nothing; its history is held with it.
                if (h.HasCommit(head)) continue;
                // Up to 100 held commits, from the local and the remembered refs, that the remote
                // can stop at.
                var known = h.Refs.Values.Concat(seen.Refs.Values)
                    .Where(h.HasCommit).Distinct(StringComparer.Ordinal).Take(100).ToList();
                foreach (var (id, bytes) in await remote.CommitsAsync(head, known))
                {
                    // A commit the remote lists that is already held here is neither added again
                    // nor counted.
                    if (h.HasCommit(id)) continue;
                    h.Add(id, bytes, ObjectKind.Commit); newCommits.Add(RemoteObjects.ReadCommit(bytes, id)); commits++;
                }
            }
        }
    }

    /// <summary>Transfers objects by their ids, in batches of the remote's size. The bytes carry
    /// no kind: the caller validates what it receives.</summary>
    private static async Task<List<(string Id, byte[] Bytes)>> GetAll(IRemote remote, IReadOnlyList<string> ids)
    {
        var o = new List<(string Id, byte[] Bytes)>();
        // With 250 ids and a batch of 100, the requests cover 0–99, 100–199 and 200–249.
        for (var i = 0; i < ids.Count; i += remote.MaxBatch)
            foreach (var (id, bytes) in await remote.GetManyAsync(ids.Skip(i).Take(remote.MaxBatch).ToList()))
                o.Add((id, bytes));
        return o;
    }

    // The detached entries the remote holds for this author and not yet seen: a branch update the
    // remote did not take is kept under a new work branch of the author; any other one is reported.
    // Each outcome stands as a note for the end of the fetch.
    private static async Task Detached(
        IRemote remote, PackageHistory h, RemoteSeen seen, RemoteAuthor me, DateTime now, List<string> notes)
    {
        foreach (var d in remote.Detached())
        {
            // Entries of other authors, and ones already handled, are passed over.
            if (d.Author.Id != me.Id || seen.SeenDetached.Contains(d.File)) continue;
            if (RefNames.IsBranch(d.Name) && d.New is not null)
            {
                // The work-branch name is checked against the remote's refs, so it does not take
                // one the remote has.
                var wip = RefNames.Wip(me.Name, now, n => seen.Refs.ContainsKey(n));
                try
                {
                    var taken = await remote.UpdateRefsAsync([new(wip, null, d.New)]);
                    TakeRefs(seen, taken, now);
                    notes.Add($"The remote had moved: your work is kept as branch {wip["refs/heads/".Length..]}; pull to go on from the remote's.");
                }
                catch (RemoteException e)
                {
                    // A remote that cannot take even the work's own name leaves the detached entry
                    // standing; the next fetch of its author says so again.
                    notes.Add($"Your work that the remote did not take could not be kept as a branch: {e.Message}");
                    // The entry is not marked seen, so it is tried again on the next fetch.
                    continue;
                }
            }
            else notes.Add($"The remote did not take your {d.Name["refs/".Length..]}: another one was made first, and stands.");
            // Marked seen only once handled, whether kept as a branch or reported.
            seen.SeenDetached.Add(d.File);
        }
    }

    /// <summary>Clones a remote project: the remote is made the only one, its history fetched,
    /// <c>main</c> opened at the project's default ref and the remote's tags taken. Returns the
    /// tree of the commit the working copy takes from (null when the remote has no such ref).</summary>
    public static async Task<string?> CloneAsync(
        IRemote remote, PackageHistory h, RemoteEntry entry, RemoteAuthor me, DateTime now)
    {
        await remote.ReadyAsync();           // the address proves there before the estate is read
        var project = await remote.ProjectAsync();
        // The clone keeps just this remote; any remote named before is dropped.
        h.Remotes.Clear(); h.Remotes.Add(entry);
        var origin = entry.Name;
        await FetchAsync(remote, h, origin, me, now);
        var seen = SeenOf(h, origin);
        // The project's default ref is opened as main; none when the remote does not have it.
        var head = seen.Refs.GetValueOrDefault(project.DefaultRef);
        // Head is set to main even when the default ref is missing, which leaves a head with no
        // commit.
        h.Head = "refs/heads/main";
        if (head is null) return null;
        h.Move("refs/heads/main", head, me, "clone", now);
        // every tag of the estate the clone brings is there
        foreach (var (name, target) in seen.Refs.Where(r => RefNames.IsTag(r.Key)))
            h.Refs[name] = target;
        return h.Commit(head).Tree;
    }


    /// <summary>Where a pull stands: the commit of the working copy's head (null when none yet),
    /// the remote's commit for the same ref (null when the remote has none), and how the two
    /// relate.</summary>
    public static (PullKind Kind, string? Current, string? ToGet) Stand(PackageHistory h, string remoteName)
    {
        var current = h.HeadCommit;
        var target = SeenOf(h, remoteName).Refs.GetValueOrDefault(h.Head);
        // With no remote ref for the head, existing local work counts as ahead, and no work at all
        // as up to date.
        if (target is null || current == target)
            return (target is null && current is not null ? PullKind.Ahead : PullKind.UpToDate, current, target);
        // No local commit yet, or a local commit behind the remote's, is a fast-forward.
        if (current is null || h.IsAncestor(current, target)) return (PullKind.FastForward, current, target);
        return h.IsAncestor(target, current)
            ? (PullKind.Ahead, current, target) : (PullKind.Diverged, current, target);
    }

    /// <summary>The order uploads are sent in: files before trees before tags before commits.</summary>
    internal static int SendOrder(ObjectKind k) => k switch
    {
        ObjectKind.Blob => 0, ObjectKind.Tree => 1, ObjectKind.Tag => 2, _ => 3
    };

}
