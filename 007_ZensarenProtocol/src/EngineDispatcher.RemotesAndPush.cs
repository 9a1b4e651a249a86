/*
 * Networking and history commands for the dispatcher. Small helpers read a command's JSON into an
 * author, tokens, flags and a chosen remote entry; OpenRemote turns that entry into a folder or
 * server remote; Push runs a push through it and answers with a result object. Status, CommitJson
 * and Log render the package history as JSON for the shell, and KeepRemotes stores a changed
 * history either in memory or by writing the package. Server calls go through Http, and the same
 * RemoteTokens instance is carried through a call so that Tokens can hand back any tokens that
 * changed.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Package.Remote;
using Zensaren.Platform;

namespace Zensaren.Protocol;

public sealed partial class EngineDispatcher
{
    /// What the note becomes when the cycle went ahead despite failing IDS specifications:
    /// „Submitted despite 3 failing IDS specifications: <the person's words>”. Only an override of
    /// none leaves the recorded note standing.
    public static string IssueNote(JsonObject p, string recorded)
    {
        // An explicit note in the parameters wins over the recorded one, even when it is empty.
        var note = (string?)p["note"] ?? recorded;
        // A missing or whitespace-only override reason returns the note untouched; otherwise the
        // reason is used trimmed.
        if (((string?)p["idsOverride"])?.Trim() is not { Length: > 0 } reason) return note;
        // An idsFailing of 1 gives „1 failing IDS specification” and 3 gives the plural; when
        // Json.Number yields no value, the count is left out of the wording.
        var failing = Json.Number(p["idsFailing"]) is { } n ? (int)n : (int?)null;
        var what = failing is { } m ? $"{m} failing IDS specification{(m == 1 ? "" : "s")}"
                                    : "failing IDS specifications";
        var stated = "Submitted despite " + what + ": " + reason;
        // With note „Checked” and reason „waiver”, the result is the note, a newline, then the
        // stated line; an empty note yields the stated line alone.
        return note is { Length: > 0 } ? note + "\n" + stated : stated;
    }

    /// The client the networking commands use; when none is given, a shared one is used.
    public HttpClient RemoteHttp { get => (HttpClient)_remoteHttp!; init => _remoteHttp = value; }

    /// The clock handed to the remotes.
    public Func<DateTime>? RemoteNow { get; init; }

    /// <summary>
    /// The internal accessor falls back to SharedHttp.Client, so commands work even when RemoteHttp
    /// was never initialised.
    /// </summary>
    private HttpClient Http => (HttpClient?)_remoteHttp ?? SharedHttp.Client;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Task<(object? result, Diff diff)> RemoteCall(string method, JsonObject p) => CallAsync(method, p);

    private async Task<IReadOnlyList<RemoteProject>> ServerProjects(string url, RemoteTokens tokens)
    {
        // Each server path calls RefuseNetwork before any request is made, including discovery.
        ZaltanorLocale.RefuseNetwork();
        // Discovery turns the URL the person typed into the repository URL that the remote calls
        // need.
        var repositoryUrl = await HttpRemote.DiscoverAsync(Http, url);
        return await new HttpRemote(Http, url, repositoryUrl, "-", tokens).ProjectsAsync();
    }

    private async Task<RemoteProject> CreateServerProject(string root, RemoteTokens tokens, string title)
    {
        ZaltanorLocale.RefuseNetwork();
        var repositoryUrl = await HttpRemote.DiscoverAsync(Http, root);
        return await HttpRemote.CreateProjectAsync(Http, root, repositoryUrl, tokens, title);
    }

    /// <summary>
    /// Both remote.* and history.* methods count; the match is an ordinal, case-sensitive prefix
    /// test.
    /// </summary>
    private static bool IsRemoteCall(string method) =>
        method.StartsWith("remote.", StringComparison.Ordinal) ||
        method.StartsWith("history.", StringComparison.Ordinal);

    private static RemoteAuthor AuthorOf(JsonObject p)
    {
        var me = RemoteAuthor.From(p["author"]);
        // A blank name becomes "Zensaren"; any other is trimmed.
        if (me is not null && RemoteAuthor.ValidId(me.Id)) return me with { Name = string.IsNullOrWhiteSpace(me.Name) ? "Zensaren" : me.Name.Trim() };
        // Without an author that has a valid id, one is derived from machine and user names, so
        // the same account on the same machine always gets the same local id.
        var who = Hashes.Sha256Hex($"{Environment.MachineName}/{Environment.UserName}")[..16];
        return new RemoteAuthor($"local:{who}", Environment.UserName is { Length: > 0 } n ? n : "Zensaren");
    }

    private static RemoteTokens TokensOf(JsonObject p) => new()
    {
        Access = (string?)p["token"],
        Refresh = (string?)p["refreshToken"],
    };

    /// <summary>
    /// Only a JSON boolean true counts; a missing key, the string "true" or any other value reads
    /// as false.
    /// </summary>
    private static bool Flag(JsonObject p, string key) =>
        p[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private async Task<IRemote> OpenRemote(RemoteEntry e, RemoteAuthor me, RemoteTokens tokens) =>
        e.Kind switch
        {
            "folder" => FolderRemote.Open(FolderRemote.PathOf(e.Url), e.Project, me, RemoteNow),
            "server" => await ConnectServer(e, tokens),
            _ => throw new CommandException("A remote of kind „" + e.Kind + "” is not known to this Zensaren."),
        };

    private async Task<IRemote> ConnectServer(RemoteEntry e, RemoteTokens tokens)
    {
        ZaltanorLocale.RefuseNetwork();
        return await HttpRemote.ConnectAsync(Http, e.Url, e.Project, tokens);
    }

    private RemoteEntry TheRemote(PackageHistory h, JsonObject p)
    {
        // With no remote named, „origin” is looked up; the two errors tell an empty remote list
        // apart from a wrong name.
        var name = (string?)p["remote"] ?? "origin";
        return h.Remotes.FirstOrDefault(r => r.Name == name)
               ?? throw new CommandException(h.Remotes.Count == 0
                   ? "The project has no remote: add one in Manage → Remote."
                   : "The project has no remote „" + name + "”.");
    }

    private static void Tokens(JsonObject result, RemoteTokens tokens)
    {
        // Tokens are echoed only when a remote reported a change, so an unchanged call sends no
        // credentials back.
        if (tokens.Changed)
            result["tokens"] = new JsonObject { ["accessToken"] = tokens.Access, ["refreshToken"] = tokens.Refresh };
    }

    /// Keeps the history: in memory when the project was never saved, otherwise written out, and
    /// answers with the status merged with what the write reported.
    private (JsonObject, Diff?) KeepRemotes(PackageHistory h, bool asBytes)
    {
        // An unsaved project has no file to write to, so unless bytes were asked for, the history
        // is kept in the session and no diff is returned.
        if (_session.Path is null && !asBytes)
        {
            _files.KeepHistory(_session, h);
            return (Status(h), null);
        }
        var (written, diff) = _files.WriteHistory(_session, h, ProjectPackage.Build(_session), asBytes, new JsonObject());
        // The status is built from the history as re-read after the write, not from the history
        // passed in.
        var status = Status(_files.History(_session));
        foreach (var (key, value) in written)
            status[key] = value?.DeepClone();
        return (status, diff);
    }

    /// The account the server says the tokens belong to, or null when it cannot be asked.
    private async Task<JsonObject?> CurrentUser(string url, RemoteTokens t)
    {
        try
        {
            var user = await HttpRemote.CurrentUserAsync(Http, url, t.Access);
            if (user is null) return null;
            // The display name falls back from name to display_name.
            var account = new JsonObject { ["name"] = (string?)user["name"] ?? (string?)user["display_name"] };
            // An id is added only when it parses as a GUID, normalised to the hyphenated D format
            // behind an atrium: prefix.
            if ((string?)user["id"] is { } id && Guid.TryParse(id, out var guid))
                account["id"] = $"atrium:{guid:D}";
            return account;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or JsonException or InvalidDataException or NotSupportedException)
        {
            // Network, I/O and parse failures mean the server could not be asked, so they become
            // null instead of failing the command.
            return null;
        }
    }

    /// The history as the shell talks about it: the branch and its head, whether the model differs
    /// from the head commit, and where each remote stands.
    private JsonObject Status(PackageHistory h)
    {
        var build = ProjectPackage.Build(_session);
        // Before the first commit, the project counts as uncommitted as soon as its manifest has
        // any part.
        var status = new JsonObject
        {
            ["branch"] = h.Head,
            ["head"] = h.HeadCommit,
            ["uncommitted"] = h.HeadCommit is null ? build.Manifest.Parts.Count > 0 : h.Uncommitted(Compared(h), IssuesApart(h)),
            ["saved"] = _session.Path is not null,
            ["problems"] = new JsonArray(h.Problems.Select(x => (JsonNode)x).ToArray()),
            ["unreadable"] = h.Unreadable,
        };
        // The head may name a commit the history does not hold, so the commit object is added only
        // when it can be read.
        if (h.HeadCommit is { } headCommit && h.HasCommit(headCommit))
            status["commit"] = CommitJson(h.Commit(headCommit), h);
        var remotes = new JsonArray();
        foreach (var r in h.Remotes)
        {
            // Ahead and behind compare the branch with what was last fetched from this remote.
            var (ahead, behind) = h.AheadBehind(r.Name);
            var seen = h.Seen.GetValueOrDefault(r.Name);
            remotes.Add(new JsonObject
            {
                ["name"] = r.Name, ["kind"] = r.Kind, ["url"] = r.Url, ["project"] = r.Project,
                ["ahead"] = ahead, ["behind"] = behind,
                ["fetchedAt"] = seen?.FetchedAt,
                // The remote's head for this branch, as it stood at the last fetch.
                ["remoteHead"] = seen?.Refs.GetValueOrDefault(h.Head),
            });
        }
        status["remotes"] = remotes;
        return status;
    }

    private static JsonObject CommitJson(CommitObject c, PackageHistory h)
    {
        var j = new JsonObject
        {
            ["id"] = c.Id, ["message"] = c.Message, ["at"] = c.At,
            ["author"] = c.Author.ToJson(),
            ["entities"] = c.Entities, ["parents"] = new JsonArray(c.Parents.Select(x => (JsonNode)x).ToArray()),
        };
        j["app"] = c.App;
        // The tags that name this commit.
        j["tags"] = new JsonArray(h.Refs
            .Where(r => RefNames.IsTag(r.Key) && h.KindOfHeld(r.Value) == ObjectKind.Tag && h.Tag(r.Value).Commit == c.Id)
            .Select(r => (JsonNode)r.Key).ToArray());
        return j;
    }

    /// <summary>The commits this project can name, newest first, each one whether it is on a
    /// remote yet.</summary>
    private static JsonArray Log(PackageHistory h, int limit)
    {
        if (h.HeadCommit is not { } start) return new JsonArray();
        // A commit counts as pushed when it is reachable from any ref seen on any remote, starting
        // only from refs whose commits exist locally.
        var onRemote = h.Closure(h.Seen.Values.SelectMany(s => s.Refs.Values).Where(h.HasCommit).ToList())
            .Where(kv => kv.Value.Kind == ObjectKind.Commit).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
        var array = new JsonArray();
        // The limit is clamped, so 0 or a negative value still lists the head commit and large
        // values stop at MaxQuantityIds.
        foreach (var c in h.Walk(start, Math.Clamp(limit, 1, MaxQuantityIds)))
        {
            var j = CommitJson(c, h);
            j["pushed"] = onRemote.Contains(c.Id);
            array.Add(j);
        }
        return array;
    }

    /// The IFC copy a push uploads for viewing: only for the head commit, and only while the model
    /// has no uncommitted changes.
    private Func<string, (byte[] ifc, string schema)?> Viewer(PackageHistory h) => commit =>
    {
        // Other commits, or a head with local edits, get no viewer copy, because the exported
        // model would not match the commit being uploaded.
        if (commit != h.HeadCommit || h.Uncommitted(Compared(h), IssuesApart(h))) return null;
        ReportProgress("Exporting the viewer copy", 0, 0);
        return (Zensaren.Ifc.IfcExport.Bytes(_session, "viewer.ifc", new Zensaren.Ifc.IfcExportOptions("IFC4", "group", null, "brep", 0d, null, false, null, 0d,
            false, false, false, false, false, false, false, false, false, false, true)).Item1, "IFC4");
    };

    /// Pushes the current branch to the chosen remote and reports what happened.
    private async Task<(object?, Diff)> Push(JsonObject p, RemoteAuthor me, RemoteTokens tokens, DateTime now)
    {
        // The push works on a copy, and the session's history is replaced only after PushAsync
        // returns, so a failed push leaves the stored history as it was.
        var h = _files.History(_session).Clone();
        var remote = TheRemote(h, p);
        if (h.HeadCommit is null) throw new CommandException("There is nothing to push: commit first.");
        // The remote is disposed when Push returns, on success or on exception.
        using var r = await OpenRemote(remote, me, tokens);
        ReportProgress("Pushing", 0, 0);
        // The current branch is pushed to the branch of the same name; noViewer skips the IFC
        // export.
        var stated = await RemoteOps.PushAsync(r, h, remote.Name, [(h.Head, h.Head)], now,
            Flag(p, "noViewer") ? null : Viewer(h), true, null);
        // Kept even when nothing was pushed, since the push may have updated what is known about
        // the remote.
        _files.KeepHistory(_session, h);
        var result = new JsonObject
        {
            ["pushed"] = stated.Pushed, ["uploaded"] = stated.Uploaded.Count,
            ["asked"] = stated.Asked.Count, ["notes"] = new JsonArray(stated.Notes.Select(n => (JsonNode)n).ToArray()),
        };
        if (!stated.Pushed)
        {
            result["moved"] = stated.Moved;
            result["current"] = stated.Current;
            // For Moved „refs/heads/main”, the prefix is cut so the message reads „main moved on
            // the remote”, followed by who moved it and when, where known.
            result["message"] = stated.Behind
                ? "The remote has commits this project does not have: pull first."
                : stated.Moved?["refs/heads/".Length..] + " moved on the remote" + (stated.MovedBy is { } by
                    ? " (" + by.Name + (stated.MovedAt is { } at ? ", " + at : "") + ")" : "") +
                  " while you pushed: pull first. Nothing was changed on the remote.";
        }
        result["status"] = Status(h);
        Tokens(result, tokens);
        // Pushing touches no model, so no diff is returned.
        return (result, null);
    }
}
