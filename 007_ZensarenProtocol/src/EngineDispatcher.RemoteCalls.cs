/*
 * Routes remote and history commands by method name, returning a JSON answer and, where the
 * project file is rewritten, a diff. Every call first checks the session with RefuseDuringStep,
 * then reads the author, the tokens, the "bytes" flag and one timestamp from the parameters, and
 * all cases share these. Cases that change remotes or history edit a clone and hand it to
 * KeepRemotes or the file store. Browser sign-in spans three calls: start registers a pending
 * entry keyed by its state, result polls that entry and exchanges its code, and cancel forgets it.
 */
using System.Text.Json.Nodes;

using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Package.Remote;
using Zensaren.Platform;

namespace Zensaren.Protocol;

public sealed partial class EngineDispatcher
{
    /// <summary>
    /// The second element is a Diff only where the case writes the project through KeepRemotes,
    /// WriteHistory or a helper. Sign-in, projects, fetch, status and log always return null for
    /// it.
    /// </summary>
    public async Task<(object? Value, Diff? Diff)> CallAsync(string method, JsonObject p)
    {
        _session.RefuseDuringStep(true);
        var author = AuthorOf(p);
        var tokens = TokensOf(p);
        var asBytes = Flag(p, "bytes");
        // The time is read once, so every object this call stamps carries the same moment.
        var now = RemoteNow();

        switch (method)
        {
            //////////////// remotes ////////////////

            case "remote.signIn":
            {
                // Required parameters throw a CommandException when absent, before any request is
                // sent. clientId falls back to "zensaren-desktop".
                var server = (string?)p["url"] ?? throw new CommandException("Which server?");
                var answer = await Zensaren.Package.Remote.HttpRemote.SignInAsync(
                    Http, server,
                    (string?)p["username"] ?? throw new CommandException("Whose account?"),
                    (string?)p["password"] ?? throw new CommandException("The password is missing."),
                    (string?)p["clientId"] ?? "zensaren-desktop");
                var result = new JsonObject
                {
                    ["accessToken"] = answer.Access,
                    ["refreshToken"] = answer.Refresh,
                };
                // CurrentUser may give null, and then the "user" key is left out while the sign-in
                // still succeeds.
                var who = await CurrentUser(server, answer);
                if (who is not null)
                    result["user"] = who;
                return (result, null);
            }

            case "remote.browserSignInStart":
            {
                ZaltanorLocale.RefuseNetwork();
                var server = (string?)p["url"] ?? throw new CommandException("Which server?");
                // Without a callback URL there is nowhere for the browser to return, so this fails
                // before the server is contacted.
                if (BrowserSignIn.CallbackUrl is null)
                    throw new CommandException("Signing in through the browser needs the desktop app.");
                // A null discovery means the server offers no browser sign-in, and the caller is
                // told to use a password instead.
                var discovery = await Zensaren.Package.Remote.HttpRemote
                    .BrowserSignInAsync(Http, server)
                    ?? throw new CommandException(
                        "This server offers no sign-in through the browser: sign in with your password.");
                // The pending entry keeps the verifier, state, redirect URI and token URL that the
                // later result call needs for the exchange.
                var pending = BrowserSignIn.Start(server, discovery.Issuer, discovery.Token.ToString(),
                    (string?)p["clientId"] ?? "zensaren-desktop", discovery.IssInAnswer);
                // An authorization-code request with PKCE: the challenge is derived from the
                // pending verifier with S256, and the state also serves as the id returned to the
                // caller.
                var pairs = new[]
                {
                    ("response_type", "code"),
                    ("client_id", pending.ClientId),
                    ("redirect_uri", pending.RedirectUri),
                    ("code_challenge", BrowserSignIn.Challenge(pending.Verifier)),
                    ("code_challenge_method", "S256"),
                    ("state", pending.State),
                    ("scope", BrowserSignInScope),
                };
                // Only the values are escaped; the keys are fixed and need no escaping.
                var query = string.Join("&", pairs.Select(kv => kv.Item1 + "=" + Uri.EscapeDataString(kv.Item2)));
                // If the authorize URL already has a query such as "?tenant=a", the parameters are
                // joined with "&"; otherwise "?" starts the query.
                var authorize = $"{discovery.Authorize}{(discovery.Authorize.Query.Length > 0 ? "&" : "?")}{query}";
                // Only a literal false in "open" skips the browser. A missing or non-boolean value
                // makes TryGetValue fail, so the browser opens, and a null OpenBrowser throws.
                if ((p["open"] as JsonValue)?.TryGetValue<bool>(out var open) != true || open)
                    (BrowserSignIn.OpenBrowser
                        ?? throw new CommandException("The browser could not be opened here."))(authorize);
                // expiresIn is the lifetime in whole seconds, with any fraction dropped.
                return (new JsonObject
                {
                    ["id"] = pending.State,
                    ["authorizeUrl"] = authorize,
                    ["expiresIn"] = (int)BrowserSignIn.Lifetime.TotalSeconds,
                }, null);
            }

            case "remote.browserSignInResult":
            {
                ZaltanorLocale.RefuseNetwork();
                var id = (string?)p["id"] ?? throw new CommandException("Which sign-in?");
                // An id that was never started, has expired or was already forgotten gives null
                // here and the answer "gone".
                var pending = BrowserSignIn.Get(id);
                if (pending is null)
                    return (new JsonObject
                    {
                        ["status"] = "gone",
                        ["message"] = "This sign-in ended: start it again.",
                    }, null);
                if (pending.Error is { } failed)
                {
                    // The entry is forgotten before answering, so the next poll for it says "gone"
                    // rather than "failed" again.
                    BrowserSignIn.Forget(id);
                    return (new JsonObject { ["status"] = "failed", ["message"] = failed }, null);
                }
                // With no code yet, the entry is kept and the caller is expected to poll again.
                if (pending.Code is not { } code)
                    return (new JsonObject { ["status"] = "waiting" }, null);
                // Forgetting the entry before the exchange means a code is exchanged at most once,
                // even if the exchange then fails.
                BrowserSignIn.Forget(id);
                RemoteTokens answer;
                try
                {
                    // A RemoteException becomes a "failed" answer instead of a thrown error. Other
                    // exceptions still propagate.
                    answer = await HttpRemote.ExchangeCodeAsync(
                        Http, new Uri(pending.TokenUrl), code, pending.Verifier,
                        pending.RedirectUri, pending.ClientId);
                }
                catch (RemoteException ex)
                {
                    return (new JsonObject
                    {
                        ["status"] = "failed",
                        ["message"] = "The server did not finish the sign-in: " + ex.Message,
                    }, null);
                }
                var done = new JsonObject
                {
                    ["status"] = "done",
                    ["accessToken"] = answer.Access,
                    ["refreshToken"] = answer.Refresh,
                };
                if (await CurrentUser(pending.Server, answer) is { } user2)
                    done["user"] = user2;
                return (done, null);
            }

            case "remote.browserSignInCancel":
                // A missing id passes an empty string to Forget.
                BrowserSignIn.Forget((string?)p["id"] ?? "");
                return (null, null);

            case "remote.changePassword":
            {
                var server = (string?)p["url"] ?? throw new CommandException("Which server?");
                var current = (string?)p["currentPassword"]
                    ?? throw new CommandException("The current password is missing.");
                var newOne = (string?)p["newPassword"] ?? throw new CommandException("The new password is missing.");
                // The length counts UTF-16 characters and is checked locally, before the server is
                // asked.
                if (newOne.Length < 8)
                    throw new CommandException("The new password needs at least 8 characters.");
                var changed = new JsonObject();
                // A refusal from the server is reported in the answer with changed=false and its
                // code and message, so the tokens below are still returned.
                try
                {
                    await Zensaren.Package.Remote.HttpRemote.ChangePasswordAsync(
                        Http, server, tokens, current, newOne);
                    changed["changed"] = true;
                }
                catch (RemoteException ex)
                {
                    changed["changed"] = false;
                    changed["code"] = ex.Code;
                    changed["message"] = ex.Message;
                }
                // the answer carries the tokens to keep
                Tokens(changed, tokens);
                return (changed, null);
            }

            case "remote.projects":
            {
                // the projects one can keep on a place: a folder lists itself, a server answers
                var kind = (string?)p["kind"] ?? "server";
                var url = (string?)p["url"] ?? throw new CommandException("Which remote?");
                JsonArray list;
                if (kind == "folder")
                {
                    var folder = FolderRemote.PathOf(url);
                    // A folder without zensaren-remote.json lists no projects instead of failing.
                    // Every folder project is reported with the role "owner".
                    list = File.Exists(Path.Combine(folder, "zensaren-remote.json"))
                        ? new JsonArray(FolderRemote.Projects(folder).Select(x => (JsonNode?)new JsonObject
                        {
                            ["id"] = x.Item1, ["name"] = x.Item2, ["role"] = "owner",
                        }).ToArray())
                        : new JsonArray();
                }
                else
                {
                    var projects = await ServerProjects(url, tokens);
                    list = new JsonArray(projects.Select(x => (JsonNode?)new JsonObject
                    {
                        ["id"] = x.Id, ["name"] = x.Name, ["role"] = x.Role,
                    }).ToArray());
                }
                var answer = new JsonObject { ["projects"] = list };
                Tokens(answer, tokens);
                return (answer, null);
            }

            case "remote.add":
            {
                // The history is cloned, so a throw anywhere in this case leaves the stored
                // history unchanged.
                var history = this._files.History(this._session).Clone();
                if (history.Remotes.Count > 0)
                    throw new CommandException(
                        "The project has a remote already: remove it first (one remote per project for now).");
                var kind = (string?)p["kind"] ?? throw new CommandException("A folder or a server?");
                var url = (string?)p["url"] ?? throw new CommandException("Which remote?");
                var name = (string?)p["name"] ?? "origin";
                var project = (string?)p["project"];
                // The default project name is the session file's name without its extension, so
                // "/p/Plan.zen" gives "Plan", or "Project" when the session has no path.
                var projectName = (string?)p["projectName"] ?? (this._session.Path is { } path
                    ? Path.GetFileNameWithoutExtension(path) : "Project");
                string location;
                if (kind == "folder")
                {
                    var folder = FolderRemote.PathOf(url);
                    if (!Path.IsPathRooted(folder))
                        throw new CommandException("The folder's path is not a full one.");
                    // Without a project id, a new project is created in the folder and its id is
                    // used.
                    project ??= FolderRemote.Create(folder, projectName, now);
                    // The remote is opened and disposed at once. Any exception from opening stops
                    // the add before the entry is recorded.
                    using (FolderRemote.Open(folder, project, author, this.RemoteNow)) { }
                    location = FolderRemote.UrlOf(folder);
                }
                else if (kind == "server")
                {
                    var server = Zensaren.Package.Remote.HttpRemote.CheckRoot(url).ToString().TrimEnd('/');
                    if (project is null)
                    {
                        // With no project id, a server project is created only when the "create"
                        // flag is set.
                        if (!Flag(p, "create"))
                            throw new CommandException("Which project on the server?");
                        project = (await CreateServerProject(server, tokens, projectName)).Id;
                    }
                    location = server;
                }
                else throw new CommandException("A remote is a folder or a server.");
                history.Remotes.Add(new RemoteEntry(name, kind, location, project));
                var (setHistory, setDiff) = KeepRemotes(history, asBytes);
                Tokens(setHistory, tokens);
                return (setHistory, setDiff);
            }

            case "remote.remove":
            {
                var history = this._files.History(this._session).Clone();
                // TheRemote picks the entry named by the parameters. Its Seen record is removed
                // under the same name so no stale state stays behind.
                var removed = TheRemote(history, p);
                history.Remotes.Remove(removed);
                history.Seen.Remove(removed.Name);
                return KeepRemotes(history, asBytes);
            }

            case "remote.fetch":
            {
                var history = this._files.History(this._session).Clone();
                var entry = TheRemote(history, p);
                // The opened remote is disposed when this case block ends, after the fetch and the
                // save.
                using var remote = await OpenRemote(entry, author, tokens);
                var outcome = await RemoteOps.FetchAsync(remote, history, entry.Name, author, now);
                // The fetched objects are saved through KeepHistory, yet the answer carries no
                // diff.
                this._files.KeepHistory(this._session, history);
                var remoteAnswer = new JsonObject
                {
                    ["unchanged"] = outcome.Unchanged,
                    ["commits"] = outcome.Commits,
                    ["trees"] = outcome.Trees,
                    ["blobs"] = outcome.Blobs,
                    ["tags"] = outcome.Tags,
                    ["notes"] = new JsonArray(outcome.Notes.Select(n => (JsonNode?)n).ToArray()),
                    ["status"] = Status(history),
                };
                Tokens(remoteAnswer, tokens);
                return (remoteAnswer, null);
            }

            case "remote.syncIssues":
                return await SyncIssues(p, author, tokens, now, asBytes);

            case "remote.syncReferences":
                return await SyncReferences(p, author, tokens, now, asBytes);

            case "remote.referenceFile":
                return await ReferenceFile(p, author, tokens);

            case "remote.syncProjectInfo":
                return await SyncProjectInfo(p, author, tokens, now, asBytes);

            case "remote.issueInfo":
            {
                // issueInfo only reads, so the history is not cloned here.
                var history = this._files.History(this._session);
                return (IssueInfo(history, IssueRemote(history, p)), null);
            }

            case "remote.atrium":
                return await Atrium(p, tokens);

            case "remote.handoverReport":
                return await HandoverReport(p, tokens, now);

            case "remote.submitIssue":
                return await SubmitIssue(p, author, tokens);

            case "remote.issueTag":
                return await IssueTag(p, author, tokens, now);

            case "remote.push":
                return await Push(p, author, tokens, now);

            case "remote.pull":
                return await Pull(p, author, tokens, now, asBytes);

            case "remote.clone":
                return await Clone(p, author, tokens, now);

            case "history.status":
                return (Status(this._files.History(this._session)), null);

            case "history.log":
            {
                var history = this._files.History(this._session);
                // The limit falls back to 200 when it is missing or not an integer.
                return (Log(history, (p["limit"] as JsonValue)?.TryGetValue<int>(out var limit) == true ? limit : 200), null);
            }

            case "history.commit":
            {
                var committed = (string?)p["message"] ?? "";
                var history = this._files.History(this._session).Clone();
                // An unreadable history is left as it is and refuses any commit.
                if (history.Unreadable is { } reason)
                    throw new CommandException("The project's history could not be read (" + reason
                        + "): it is kept as it is and cannot take a commit.");
                // The package is built from the live engine; the commit records the manifest of the
                // model as it keeps it (Kept), and the parts of that the save does not write go into the history.
                var build = ProjectPackage.Build(this._session);
                // Two packages are built: the plain one is what WriteHistory saves, and the one
                // built with Kept supplies the blobs and the manifest that the commit records.
                var kept = ProjectPackage.Build(this._session, Kept(history, this._session.Model));
                Zensaren.Package.Remote.CommitObject commit;
                try
                {
                    // Each part is stored under its SHA-256 before CommitLive, so the commit
                    // refers only to blobs already present. An InvalidDataException from either
                    // step becomes a CommandException.
                    foreach (var (part, bytes) in kept.Parts) history.Add(part.Sha256, bytes, Zensaren.Package.Remote.ObjectKind.Blob);
                    commit = history.CommitLive(kept.Manifest, author, committed,
                        this._session.Model.Entities.Count(), now, IssuesApart(history));
                }
                catch (InvalidDataException ex) { throw new CommandException(ex.Message); }
                KeepCommittedInfo(history, Spatial.Project(this._session.Model));
                var (written, writtenDiff) = this._files.WriteHistory(
                    this._session, history, build, asBytes, new JsonObject { ["commit"] = CommitJson(commit, history) });
                // The status is read back from _files after the write, so it reflects the new
                // commit.
                written["status"] = Status(this._files.History(this._session));
                return (written, writtenDiff);
            }
        }
        // Reached only when no case matched the method name.
        throw new CommandException($"Unknown method „{method}”.");
    }
}
