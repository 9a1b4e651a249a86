/*
 * Adds the server-backed operations of the dispatcher: syncing reference documents and project
 * information with a connected remote, fetching a reference document's file, and relaying checked
 * requests to a server's own API. Both sync methods follow one sequence. They clone the package
 * history, resolve the remote entry, open an HttpRemote and run a sync object. If the report says
 * the offer was declined they stop. Otherwise they store the returned state in the history under
 * the entry's name, apply returned changes in one session edit, and then either write the history
 * into the package bytes or keep it on the session. Static prefix lists, regexes and small JSON
 * helpers support command vetting and path checks.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Mesh.Bos;
using Zensaren.Mesh.Fragments;
using Zensaren.Model;
using Zensaren.Package.Remote;
using Zensaren.Platform;

namespace Zensaren.Protocol;

public sealed partial class EngineDispatcher
{
    /// <summary>
    /// Returns the JSON answer together with the model diff, if any. The diff is null when the
    /// offer is declined or when the server returns no document or settings changes and no package
    /// bytes are written.
    /// </summary>
    private async Task<(object, Diff?)> SyncReferences(JsonObject p, RemoteAuthor me, RemoteTokens tokens, DateTime now, bool asBytes)
    {
        // All history changes go into this clone, which reaches the session only through
        // WriteHistory or KeepHistory at the end; an early return or an exception leaves the
        // session's history as it was.
        PackageHistory history = _files.History(_session).Clone();
        RemoteEntry entry = IssueRemote(history, p)
            ?? throw new CommandException("Reference documents are synced with a server: connect one in File → Collaborate….");
        IModelView model = _session.Model;
        // Snapshots each reference entity as an id, a name and cloned attributes, so the sync
        // works on values rather than on live model entities.
        List<ReferenceSync.Doc> docs = Zensaren.Platform.Cde.References.References.All(model)
            .Select(x => new ReferenceSync.Doc(x.Id, x.Name, x.CloneAttrs()))
            .ToList();
        JsonObject settings = Zensaren.Platform.Cde.References.References.Settings(model);
        JsonObject localSettings = new()
        {
            ["folders"] = Zensaren.Platform.Cde.References.References.Folders(model),
            ["typeFolders"] = Zensaren.Platform.Cde.References.References.TypeFolders(model),
            ["roleFolders"] = Zensaren.Platform.Cde.References.References.RoleFolders(model),
            ["language"] = Zensaren.Platform.Cde.References.References.Language(model),
            ["types"] = Zensaren.Platform.Cde.References.References.Types(model),
            ["checklist"] = Zensaren.Platform.Cde.References.References.ChecklistOptions(model),
        };
        // True when the project's stored reference settings hold any of the keys the sync manages;
        // this is passed to RunAsync as its custom flag.
        bool custom = ReferenceSync.SettingKeys.Any(settings.ContainsKey);

        ReferenceSync.Outcome outcome;
        // The using block disposes the connection before any model edit below, so the edit runs
        // with the remote already closed.
        using (HttpRemote remote = (HttpRemote)await OpenRemote(entry, me, tokens))
        {
            ReportProgress("Syncing reference documents", 0, 0);
            outcome = await new ReferenceSync(remote, entry.Project).RunAsync(
                docs,
                localSettings,
                custom,
                history.References.GetValueOrDefault(entry.Name),
                entry.Url,
                Zensaren.Platform.Cde.References.References.KeepLimit(model),
                _session.ReferenceFiles,
                (doc, file) => _session.Model.Get(doc.Id) is Entity held ? HeldReferenceBytes(held, file) : null,
                now);
        }

        // Only an explicit boolean false under "offered" takes this path; a missing or non-boolean
        // value carries on to store the state.
        if (outcome.Report["offered"] is JsonValue offered && offered.TryGetValue(out bool wasOffered) && !wasOffered)
        {
            JsonObject declined = new() { ["report"] = outcome.Report, ["status"] = Status(history) };
            Tokens(declined, tokens);
            return (declined, null);
        }

        // State is keyed by the remote entry's name, so each connected server keeps its own
        // reference sync state in the history.
        history.References[entry.Name] = outcome.State;
        Diff? diff = null;
        // No edit is made when the sync changed neither documents nor settings.
        if (outcome.Documents.Count > 0 || outcome.Settings != null)
        {
            diff = _session.Edit("Sync reference documents", edit =>
            {
                if (outcome.Settings is JsonObject synced)
                {
                    if (Zensaren.Platform.Spatial.Project(edit.Model) is Entity project)
                    {
                        JsonObject attrs = project.CloneAttrs();
                        // Works on a deep clone of the existing references object, so keys outside
                        // SettingKeys survive and the project's own node is not shared with the
                        // new attributes; a key absent from the synced settings is written as
                        // null.
                        JsonObject references = (attrs["references"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
                        foreach (string key in ReferenceSync.SettingKeys)
                        {
                            references[key] = synced[key]?.DeepClone();
                        }
                        attrs["references"] = references;
                        edit.Replace(project.With(null, attrs, null));
                    }
                }

                // A null document means the server removed it. Only entities of class
                // ZensarenReference are removed or replaced; an id held by an entity of another
                // class is left alone rather than overwritten.
                foreach ((string id, ReferenceSync.Doc? doc) in outcome.Documents)
                {
                    Entity? existing = edit.Model.Get(id);
                    if (doc is null)
                    {
                        if (existing is not null && existing.Class == "ZensarenReference")
                        {
                            edit.Remove(id);
                        }
                    }
                    else if (existing is not null && existing.Class == "ZensarenReference")
                    {
                        edit.Replace(existing.With(doc.Title, doc.Attrs, null));
                    }
                    else if (existing is null)
                    {
                        edit.Add(new Entity(id, "ZensarenReference", doc.Title, doc.Attrs, null));
                    }
                }
            });
        }

        JsonObject result = new() { ["report"] = outcome.Report };
        Tokens(result, tokens);
        // When bytes are requested the history is written into a freshly built package, and the
        // status is read back from the stored history. The two diffs combine as follows: when only
        // one exists it is returned, and when both exist they are merged.
        if (asBytes)
        {
            (JsonObject written, Diff? historyDiff) = _files.WriteHistory(_session, history, ProjectPackage.Build(_session), true, result);
            written["status"] = Status(_files.History(_session));
            return (written, diff is null ? historyDiff : historyDiff is null ? diff : Merge(diff, historyDiff));
        }

        // Without bytes the history is only kept on the session, and the status comes from the
        // clone just kept.
        _files.KeepHistory(_session, history);
        result["status"] = Status(history);
        return (result, diff);
    }

    /// <summary>
    /// Same sequence as SyncReferences, applied to the project information fields and the custom
    /// entries.
    /// </summary>
    private async Task<(object, Diff?)> SyncProjectInfo(JsonObject p, RemoteAuthor me, RemoteTokens tokens, DateTime now, bool asBytes)
    {
        PackageHistory history = _files.History(_session).Clone();
        RemoteEntry entry = IssueRemote(history, p)
            ?? throw new CommandException("The project information is synced with a server: connect one in File → Collaborate….");
        IModelView model = _session.Model;
        // Ordinal keys, so field names are matched case-sensitively when handed to the sync.
        Dictionary<string, string> fields = ProjectInfoSync.FieldKeys.ToDictionary(
            key => key,
            key => Zensaren.Platform.Documents.ProjectInfo.FieldValue(model, key),
            StringComparer.Ordinal);

        ProjectInfoSync.Outcome outcome;
        using (HttpRemote remote = (HttpRemote)await OpenRemote(entry, me, tokens))
        {
            ReportProgress("Syncing the project information", 0, 0);
            outcome = await new ProjectInfoSync(remote, entry.Project).RunAsync(
                fields,
                Zensaren.Platform.Documents.ProjectInfo.Customs(model),
                history.ProjectInfo.GetValueOrDefault(entry.Name),
                entry.Url,
                now);
        }

        if (outcome.Report["offered"] is JsonValue offered && offered.TryGetValue(out bool wasOffered) && !wasOffered)
        {
            JsonObject declined = new() { ["report"] = outcome.Report, ["status"] = Status(history) };
            Tokens(declined, tokens);
            return (declined, null);
        }

        // Carries over the last "committed" snapshot from the previous state. When there is none
        // but a head commit exists and nothing is uncommitted, the current project name and info
        // are taken as that snapshot. This uses the model read before the sync, so it reflects the
        // committed values.
        JsonNode? committed = history.ProjectInfo.GetValueOrDefault(entry.Name)?["committed"]?.DeepClone();
        if (committed is null && history.HeadCommit != null
            && !history.Uncommitted(Compared(history), IssuesApart(history)))
        {
            if (Zensaren.Platform.Spatial.Project(model) is Entity project)
            {
                committed = new JsonObject { ["name"] = project.Name, ["info"] = project.Attrs["info"]?.DeepClone() };
            }
        }
        if (committed is not null)
        {
            outcome.State["committed"] = committed;
        }

        history.ProjectInfo[entry.Name] = outcome.State;
        Diff? diff = null;
        // Fields and customs are written in one edit, so both land in a single diff.
        if (outcome.Fields != null || outcome.Custom != null)
        {
            diff = _session.Edit("Sync project information", edit =>
            {
                if (outcome.Fields is JsonObject values)
                {
                    Zensaren.Platform.Documents.ProjectInfo.Set(edit, values);
                }
                if (outcome.Custom is { } customs)
                {
                    Zensaren.Platform.Documents.ProjectInfo.WriteCustoms(edit, customs);
                }
            });
        }

        JsonObject result = new() { ["report"] = outcome.Report };
        Tokens(result, tokens);
        if (asBytes)
        {
            (JsonObject written, Diff? historyDiff) = _files.WriteHistory(_session, history, ProjectPackage.Build(_session), true, result);
            written["status"] = Status(_files.History(_session));
            return (written, diff is null ? historyDiff : historyDiff is null ? diff : Merge(diff, historyDiff));
        }

        _files.KeepHistory(_session, history);
        result["status"] = Status(history);
        return (result, diff);
    }

    /// <summary>
    /// Returns one file of a reference document as base64. Local bytes are tried first, then the
    /// server's content store by hash, then the server's reference API.
    /// </summary>
    private async Task<(object, Diff?)> ReferenceFile(JsonObject p, RemoteAuthor me, RemoteTokens tokens)
    {
        // A missing id is looked up as the empty string, which ends in the same "no such
        // reference" error as an unknown id.
        Entity reference = _session.Model.Get((string?)p["id"] ?? "") is { Class: "ZensarenReference" } found
            ? found
            : throw new CommandException("There is no such reference document.");
        List<Zensaren.Platform.Cde.References.ReferenceFile> files = Zensaren.Platform.Cde.References.References.Files(reference);
        string? name = (string?)p["name"];
        // An empty or missing name picks the first file; the error text distinguishes a document
        // with no files from one lacking the named file.
        Zensaren.Platform.Cde.References.ReferenceFile file = (name is { Length: > 0 }
                ? files.FirstOrDefault(x => x.Name == name)
                : files.FirstOrDefault())
            ?? throw new CommandException(files.Count == 0
                ? "This document has no file (it is requested)."
                : "The document has no file " + name + ".");

        byte[]? bytes = HeldReferenceBytes(reference, file);
        if (bytes is null)
        {
            PackageHistory history = _files.History(_session);
            RemoteEntry entry = IssueRemote(history, p)
                ?? throw new CommandException(file.Name + " is not held in this project, and the project has no server to fetch it from.");
            using (HttpRemote remote = (HttpRemote)await OpenRemote(entry, me, tokens))
            {
                ReportProgress("Fetching the file from the server", 0, 0);
                // The first server lookup is by SHA-256, so any stored object with the same
                // content satisfies it.
                bytes = await remote.GetAsync(file.Sha256);
                if (bytes is null)
                {
                    ApiAnswer answer = await remote.ApiAsync(
                        HttpMethod.Get,
                        $"atrium/1.0/projects/{Uri.EscapeDataString(entry.Project)}/references/{Uri.EscapeDataString(reference.Id)}/files/{Uri.EscapeDataString(file.Name)}",
                        null, null, true, null, null);
                    // Bytes from the fallback API call are used only if their SHA-256 equals the
                    // hash recorded for the file; a mismatch leaves bytes null and leads to the
                    // error below.
                    if (answer.Ok && answer.Bytes is byte[] fetched && Hashes.Sha256Hex(fetched) == file.Sha256)
                    {
                        bytes = fetched;
                    }
                }
                if (bytes is null)
                {
                    throw new CommandException(file.Name + " is neither in this project nor on the server.");
                }
            }
        }

        JsonObject result = new()
        {
            ["name"] = file.Name,
            ["mime"] = file.Mime,
            ["size"] = (long)bytes.Length,
            ["sha256"] = file.Sha256,
            ["data"] = Convert.ToBase64String(bytes),
        };
        Tokens(result, tokens);
        return (result, null);
    }

    /// <summary>
    /// Relays one request to a server, but only to routes of its own API and only after the path
    /// checks below.
    /// </summary>
    private async Task<(object, Diff?)> Atrium(JsonObject p, RemoteTokens tokens)
    {
        // An explicit url wins; otherwise the issue's remote entry supplies it.
        string server = (string?)p["url"] ?? IssueRemote(_files.History(_session), p)?.Url ?? throw new CommandException("Which server?");
        string method = ((string?)p["method"] ?? "GET").ToUpperInvariant();
        string path = ((string?)p["path"] ?? "").TrimStart('/');
        // The route drops the query string. ReadOnlyObject is tested on the route, while IdsPath
        // and ObjectPath are tested on the full path.
        string route = path.Split('?')[0];
        // Example: a GET of zensaren-remote/1.0/projects/p1/objects/ followed by 64 lowercase hex
        // digits matches ReadOnlyObject, so it counts as a download and is allowed.
        bool download = method == "GET" && (ReadOnlyObject.IsMatch(route) || IdsPath.IsMatch(path));
        bool ownApi = route.StartsWith("atrium/1.0/", StringComparison.Ordinal)
            || route.StartsWith("bcf/3.0/", StringComparison.Ordinal)
            || (route == "zensaren-remote/1.0/projects" && method == "POST")
            || download
            || (method == "PUT" && ObjectPath.IsMatch(path));
        // Rejects any method outside AtriumMethods and any path containing "..", a backslash, "//"
        // or "#". For example, "atrium/1.0/../x" fails even though its route prefix matches.
        if (!ownApi
            || !AtriumMethods.Contains(method)
            || path.Contains("..", StringComparison.Ordinal)
            || path.Contains('\\')
            || path.Contains("//", StringComparison.Ordinal)
            || path.Contains('#'))
        {
            throw new CommandException("Not a request of the server's own API.");
        }

        byte[]? raw = null;
        Match? objectMatch = method == "PUT" ? ObjectPath.Match(path) : null;
        if ((string?)p["data"] is string data)
        {
            // Raw file bytes are accepted only for a PUT to a register, an IDS file or an object
            // path.
            if (method != "PUT" || (!RegisterPath.IsMatch(path) && !IdsPath.IsMatch(path) && objectMatch is not { Success: true }))
            {
                throw new CommandException("Only a document register, an IDS file or an object is sent as a file.");
            }
            try
            {
                raw = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                throw new CommandException("The file's bytes are not base64.");
            }
            // An object is addressed by its hash, so the decoded bytes must hash to the 64 hex
            // digits captured from the path.
            if (objectMatch is { Success: true } && Hashes.Sha256Hex(raw) != objectMatch.Groups[1].Value)
            {
                throw new CommandException("The file's bytes are not the object they are put as.");
            }
        }
        else if (objectMatch is { Success: true })
        {
            throw new CommandException("An object is put with its bytes.");
        }

        HttpRemote remote = (HttpRemote)await HttpRemote.ConnectAsync(Http, server, "-", tokens);
        // The bytes flag is honoured only for download routes; other requests always come back as
        // JSON.
        bool asBytes = download && Flag(p, "bytes");
        ApiAnswer answer = await remote.ApiAsync(
            new HttpMethod(method),
            path,
            raw is null ? p["body"]?.DeepClone() : null,
            (string?)p["ifMatch"],
            asBytes,
            raw,
            (string?)p["contentType"]);
        JsonObject result = new()
        {
            ["status"] = answer.Status,
            ["body"] = answer.Json?.DeepClone(),
            ["etag"] = answer.ETag,
        };
        if (answer.Bytes is byte[] bytes)
        {
            // With a saveTo path the bytes are written atomically after the host path checks, and
            // only the path and byte count are returned; otherwise the bytes travel back as
            // base64.
            if ((string?)p["saveTo"] is { Length: > 0 } saveTo)
            {
                AtomicFile.Write(RefuseOverRead(HostFiles.Check(saveTo)), bytes);
                result["saved"] = saveTo;
                result["bytes"] = bytes.Length;
            }
            else
            {
                result["data"] = Convert.ToBase64String(bytes);
            }
        }
        Tokens(result, tokens);
        return (result, null);
    }

    public static readonly string[] LibraryKinds =
    [
        "lapinsymbols", "lapintypes", "lapinstandards", "lapinrules", "lapinbarshapes", "lapinparams",
        "lapinmapping", "lapinfamily", "lapinpart", "lapinlib", "lapintitleblock", "lapinprofiles",
        "lapinprices", "lapinschedule", "lapinaliases", "lapinpanels", "pat", "lin",
    ];

    /// <summary>
    /// Matched by IsHostOnlyCommand with an ordinal prefix test. Entries ending in "." cover a
    /// whole namespace, and the others match that command and any name beginning with it.
    /// </summary>
    public static readonly string[] HostOnlyCommands =
    [
        "scripting.", "graphs.", "marks.renumber", "markRules.renumber", "speckle.", "archicad.",
        "material.renumberKeys", "references.delete",
    ];

    /// <summary>
    /// Same prefix form as HostOnlyCommands.
    /// </summary>
    public static readonly string[] HostOnlyQueries = ["graphs.", "speckle.", "archicad.", "references.scan"];

    /// <summary>
    /// Exact names, held in a set for direct lookup rather than prefix matching.
    /// </summary>
    public static readonly HashSet<string> SiteCommands =
    [
        "planning.markDone", "planning.markStarted", "planning.unmark", "planning.setProgress",
        "planning-pro.addPhoto", "planning-pro.addReport",
    ];

    /// <summary>
    /// Compared case-insensitively, so "Path" and "PATH" are both path keys.
    /// </summary>
    private static readonly HashSet<string> PathKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "path", "paths", "folder", "directory", "dir",
    };

    /// <summary>
    /// Matches exactly S1 to S7.
    /// </summary>
    private static readonly Regex SharedCode = new("^S[1-7]$");

    /// <summary>
    /// Matches A1 to A9, B1 to B9, or CR, and nothing longer.
    /// </summary>
    private static readonly Regex PublishedCode = new("^(A[1-9]|B[1-9]|CR)$");

    private static readonly string[] AtriumMethods = ["GET", "POST", "PUT", "PATCH", "DELETE"];

    /// <summary>
    /// Project ids are 1 to 128 characters of letters, digits, dot, underscore or hyphen; hashes
    /// are 64 lowercase hex digits.
    /// </summary>
    private static readonly Regex ReadOnlyObject = new(
        "^zensaren-remote/1\\.0/projects/[A-Za-z0-9._-]{1,128}/(commits/[0-9a-f]{64}/(package|viewer)|objects/[0-9a-f]{64})$",
        RegexOptions.CultureInvariant);

    private static readonly Regex RegisterPath = new(
        "^atrium/1\\.0/projects/[A-Za-z0-9._-]{1,128}/register(\\?name=[^&#]*)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The file name is up to 800 URL-safe characters and must end in .ids in any letter case.
    /// </summary>
    private static readonly Regex IdsPath = new(
        "^atrium/1\\.0/projects/[A-Za-z0-9._-]{1,128}/ids/[A-Za-z0-9._~%!$&'()*+,;=@-]{1,800}\\.[iI][dD][sS]$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Group 1 captures the object hash that Atrium compares against the SHA-256 of the sent bytes.
    /// </summary>
    private static readonly Regex ObjectPath = new(
        "^zensaren-remote/1\\.0/projects/[A-Za-z0-9._-]{1,128}/objects/([0-9a-f]{64})$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Any node that is not a JSON boolean, including null, yields the fallback.
    /// </summary>
    internal static bool BoolOr(JsonNode? node, bool fallback)
        => node is JsonValue value && value.TryGetValue(out bool flag) ? flag : fallback;

    internal static bool IsHostOnlyCommand(string? command)
        => command != null && HostOnlyCommands.Any(prefix => command.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// A missing value throws the "missing" error; since that is not a FormatException, the catch
    /// leaves it as it is.
    /// </summary>
    internal static byte[] DecodeBytes(JsonNode? data)
    {
        try
        {
            return Convert.FromBase64String((string?)data ?? throw new CommandException("The file's bytes are missing."));
        }
        catch (FormatException)
        {
            throw new CommandException("The file's bytes are not base64.");
        }
    }

    /// <summary>
    /// Non-string scalars come back as their JSON text, for example 42 becomes "42"; objects,
    /// arrays and absent keys give null.
    /// </summary>
    internal static string? StringField(JsonNode? node, string key)
    {
        if (node?[key] is JsonValue value)
        {
            return value.TryGetValue(out string? text) ? text : value.ToJsonString();
        }
        return null;
    }

    /// <summary>
    /// Example: "refs/tags/issue/42" yields "42", while a name without that prefix is returned
    /// unchanged.
    /// </summary>
    internal static string? IssueName(JsonNode? tag)
    {
        const string IssueTagPrefix = "refs/tags/issue/";
        string? name = StringField(tag, "name");
        if (name is null)
        {
            return null;
        }
        return name.StartsWith(IssueTagPrefix, StringComparison.Ordinal) ? name.Substring(IssueTagPrefix.Length) : name;
    }

    internal static string? SuitabilityCode(string? file)
    {
        if (file is null)
        {
            return null;
        }
        // Anchored at the end of the file name. For example, "X_S2_P01.pdf" gives "S2" and
        // "X_CR_C012" gives "CR", while "X_S2_P1.pdf" gives null because the revision needs two or
        // three digits.
        Match match = Regex.Match(file, "_([SAB][0-9]|CR)_[PC][0-9]{2,3}(\\.[A-Za-z0-9]+)?$");
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Prefers the "document" field, then "name", and falls back to the empty string, never null.
    /// </summary>
    internal static string DocumentName(JsonNode? node)
        => StringField(node, "document") ?? StringField(node, "name") ?? "";

    private sealed record FragSurveyed(string Key, FragModel Model);

    private sealed partial record BosSurveyed;
}
