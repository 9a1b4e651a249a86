/*
 * Imports survey and mesh files into the session, turns a diff object into report rows, and issues
 * a project issue to a CDE server. Both importers read the request's bytes and extension through
 * IfcBytes and return the import's JSON with its diff. IssueFor checks the issue, its container,
 * suitability and revision and gathers its kept files, and IssuedCommit checks that the head
 * commit is saved and already reachable on the server. SubmitIssue then posts a submission to the
 * server's API, while IssueTag writes a canonical tag object into a cloned history and pushes it.
 * Both upload only the blobs the server lacks and turn a RemoteException into a refusal object.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Mesh;
using Zensaren.Mesh.Bos;
using Zensaren.Model;
using Zensaren.Mesh.Fragments;
using Zensaren.Package;
using Zensaren.Platform;
using Zensaren.Platform.Cde;

namespace Zensaren.Protocol;

public sealed partial class EngineDispatcher
{
    /// <summary>
    /// Read a survey file and import it: path or bytes, with the request's import options.
    /// A survey already read for the same file is used once and then dropped.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private (object, Diff?) ImportBos(JsonObject p)
    {
        ReportProgress("Reading the file", 0, 0);

        // The key identifies the file, so it can be matched against a survey kept from an earlier
        // read.
        var (bytes, ext, _, key) = IfcBytes(p);
        var options = ImportOptions(p);
        // A kept survey of the same file is reused and cleared before the run, so it serves one
        // import only; the bytes are not read again on this path.
        if (_bosSurveyed is BosSurveyed s && s.Key == key) { _bosSurveyed = null; return (Zensaren.Mesh.Bos.BosImport.Run(_session, s.View, ext, out var sd, options).ToJson(), sd); }
        var view = Zensaren.Mesh.Bos.BosImport.Read(bytes, ext);
        // The kept survey is dropped here too, so a survey of another file does not stay behind.
        _bosSurveyed = null;
        return (Zensaren.Mesh.Bos.BosImport.Run(_session, view, ext, out var diff, options).ToJson(), diff);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private (object, Diff?) ImportMesh(JsonObject p)
    {
        ReportProgress("Reading the file", 0, 0);

        var (bytes, ext, path, _) = IfcBytes(p);
        // A request that gives bytes without a path gives the importer a null directory.
        var directory = path is not null ? Path.GetDirectoryName(path) : null;
        return (Zensaren.Mesh.MeshImport.Run(_session, bytes, ext, p, directory, out var diff).ToJson(), diff);
    }

    /// <summary>A name fit for a file: path and invalid characters become '-', at most 80 characters, "Project" when nothing is left.</summary>
    private static string Safe(string name)
    {
        // Each invalid file-name character, and also '/', ':' and '\\', becomes '-' before
        // trimming, so "A/B: C" gives "A-B- C".
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '-' : c).ToArray()).Trim();
        // A name that is empty or only whitespace gives "Project"; a 100-character name keeps its
        // first 80.
        return safe.Length == 0 ? "Project" : safe.Length <= 80 ? safe : safe[..80];
    }

    /// <summary>A node as text: a string value as it is, anything else as its JSON.</summary>
    private static string? Text(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        _ => n.ToJsonString(),
    };

    /// <summary>One diff object back into Platform's diff models — from / to / per-side status /
    /// issue; every <c>unchanged</c> path as a row of its own.</summary>
    internal static List<CdeHandoverReport.DiffRow> DiffRows(JsonObject d)
    {
        var rows = new List<CdeHandoverReport.DiffRow>();
        // The diff-level revision and issue name of each side are the fallbacks for every row
        // whose document lacks its own.
        var from = StringField(d["from"], "revision"); var fromAt = IssueName(d["from"]);
        var to = StringField(d["to"], "revision"); var toAt = IssueName(d["to"]);
        // The document lists may sit under "documents" or directly on the diff object.
        var docs = d["documents"] as JsonObject ?? d;
        // An added row fills only the to side; a missing status falls back to the suitability code
        // taken from the document's name.
        foreach (var o in docs["added"] as JsonArray ?? []) if (o is JsonObject x) rows.Add(new("added", DocumentName(x), null, StringField(x, "revision") ?? to, null, StringField(x, "status") ?? SuitabilityCode(StringField(x, "name")), null, StringField(x, "issue") ?? toAt, null, StringField(x, "sha256")));
        // A removed row mirrors an added one on the from side.
        foreach (var o in docs["removed"] as JsonArray ?? []) if (o is JsonObject x) rows.Add(new("removed", DocumentName(x), StringField(x, "revision") ?? from, null, StringField(x, "status") ?? SuitabilityCode(StringField(x, "name")), null, StringField(x, "issue") ?? fromAt, null, StringField(x, "sha256"), null));
        foreach (var o in docs["changed"] as JsonArray ?? []) if (o is JsonObject x)
        {
            var a = x["from"]; var b = x["to"];
            // A null or empty name on the change entry falls back to the name on its to side.
            rows.Add(new("changed", DocumentName(x) is { Length: > 0 } pn ? pn : DocumentName(b), StringField(a, "revision") ?? from, StringField(b, "revision") ?? to,
                StringField(a, "status") ?? SuitabilityCode(StringField(a, "name")), StringField(b, "status") ?? SuitabilityCode(StringField(b, "name")), StringField(a, "issue") ?? fromAt, StringField(b, "issue") ?? toAt,
                StringField(a, "sha256"), StringField(b, "sha256")));
        }
        // Unchanged entries are plain path strings; any other entry is skipped, and these rows
        // carry no status or hash.
        foreach (var p in docs["unchanged"] as JsonArray ?? []) if (p is JsonValue v && v.TryGetValue<string>(out var path)) rows.Add(new("unchanged", path, from, to, null, null, fromAt, toAt, null, null));
        return rows;
    }

    // ──── Issuing: the issue's revision → a shared / published tag ────

    private ServerIssue IssueFor(JsonObject p)
    {
        var issues = CdeIssues.All(_session.Model);
        // Without any issue there is nothing to pick, so the request is refused.
        if (issues.Count == 0) throw new CommandException("The project has no issue yet: make one with Manage → Issue… first.");
        var id = (string?)p["issue"];
        // With no id the last issue in the list is used; an id matches either the issue's Id or
        // its number in invariant form, so "3" picks issue number 3.
        var issue = (id is null
                ? issues[^1]
                : issues.FirstOrDefault(i => i.Id == id || i.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) == id))
            ?? throw new CommandException("The project has no such issue.");

        // The request's purpose overrides the issue's container, compared in lower case.
        var container = ((string?)p["purpose"] ?? issue.Container).ToLowerInvariant();
        if (container == "wip") throw new CommandException("A WIP issue stays in work in progress: issue it to Shared or Published to put it on the server.");
        if (container is not ("shared" or "published")) throw new CommandException("An issue goes to Shared or Published.");

        // The suitability the release carries — the issue's own code by default; the request's
        // suitability overrides, and a bad code is a refusal naming what that container takes.
        var suitability = (string?)p["suitability"] ?? issue.Status;
        var pattern = container == "shared" ? SharedCode : PublishedCode;
        // For example, a Shared issue whose own status is A1 and no requested suitability becomes
        // S2, while a requested A1 for Shared is refused.
        if (!pattern.IsMatch(suitability))
        {
            // The issue's suitability when it fits the container; else the container's default.
            if ((string?)p["suitability"] is null)
                suitability = container == "shared" ? "S2" : "A1";
            else throw new CommandException(suitability + " is not a status for " +
                (container == "shared" ? "Shared (S1–S7)" : "Published (A1–A9, B1–B9, CR)") + ".");
        }

        // The revision must be P or C followed by two or three digits: "P01" and "C123" pass, "P1"
        // does not.
        if (!Regex.IsMatch(issue.Revision, "^[PC][0-9]{2,3}$"))
            throw new CommandException("The issue's revision " + issue.Revision + " is not one a server takes (P01, C01…).");

        // The issue's files as bytes from the project's own file: every one kept there.
        var store = _files.Issues(_session);
        var files = new List<(Zensaren.Package.Remote.TagFile, byte[])>();
        var missing = new List<string>();
        var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in issue.Files)
        {
            // Files are de-duplicated by name regardless of case; the first one wins.
            if (!named.Add(f.Name)) continue;
            // A file missing from the store is not an error: it is left out and reported as a
            // note.
            if (!store.Has(f.Sha256)) { missing.Add(f.Name + " is not kept in the project's file, so it does not go to the server."); continue; }
            files.Add((new Zensaren.Package.Remote.TagFile(f.Name, f.Sha256, f.Size), store.Get(f.Sha256)));
        }

        // Document names come from files with no ReferenceId, without extension and trailing
        // suitability and revision, so "Plan_S2_P01.ifc" gives "Plan"; empty or over-255-character
        // names are dropped.
        var documents = issue.Files.Where(f => f.ReferenceId is null).Select(f => Path.GetFileNameWithoutExtension(f.Name))
            .Select(n => Regex.Replace(n, "_([SAB][0-9]|CR|S0)_[PC][0-9]{2,3}$", "")).Where(n => n.Length is > 0 and <= 255)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Issue 4 at revision P02 gives the ref "refs/tags/issue/4-P02".
        return new(issue, container, suitability, "refs/tags/issue/" + issue.Number + "-" + issue.Revision, files, documents, missing);
    }

    private string IssuedCommit(Zensaren.Package.Remote.PackageHistory h, Zensaren.Package.Remote.RemoteEntry entry)
    {
        var at = h.HeadCommit;
        if (at is null) throw new CommandException("The project has no commit to issue: save to the server first.");
        // Local changes that were not committed would leave the head commit short of the project's
        // state, so they are refused first.
        if (h.Uncommitted(Compared(h), IssuesApart(h))) throw new CommandException("The project has changes the server has not got: save to the server first, so the issue's commit is there.");
        // The commit must reside on the server — in what the server kept under this remote.
        var seen = h.Seen.GetValueOrDefault(entry.Name)?.Refs.Values.Where(h.HasCommit).ToList() ?? [];
        if (!h.Closure(seen).ContainsKey(at)) throw new CommandException("The project's last commit is not on the server: save to the server first.");
        return at;
    }

    private static async Task<HashSet<string>> SendFiles(Zensaren.Package.Remote.IRemote remote, ServerIssue issue)
    {
        // The returned set holds every file hash, uploaded or not, since after this call all of
        // them are on the server; with no files the server is not asked.
        var ids = issue.Files.Select(f => f.File.Sha256).Distinct(StringComparer.Ordinal).ToList();
        var sent = new HashSet<string>(ids, StringComparer.Ordinal);
        if (ids.Count == 0) return sent;
        // Only what the server is missing goes up.
        var missing = (await remote.MissingAsync(ids)).ToHashSet(StringComparer.Ordinal);
        foreach (var (f, b) in issue.Files)
            if (missing.Remove(f.Sha256)) await remote.PutAsync(f.Sha256, b, Zensaren.Package.Remote.ObjectKind.Blob);
        return sent;
    }

    private static JsonObject Refusal(Zensaren.Package.Remote.RemoteException ex)
    {
        var o = new JsonObject { ["ok"] = false, ["status"] = ex.Status, ["code"] = ex.Code, ["message"] = ex.Message };
        // Other body fields are copied as deep clones, since a JsonNode can belong to only one
        // parent; code and message come from the exception itself.
        foreach (var (k, v) in ex.Body) if (k is not ("code" or "message")) o[k] = v?.DeepClone();
        return o;
    }

    private async Task<(object, Diff?)> SubmitIssue(JsonObject p, Zensaren.Package.Remote.RemoteAuthor me, Zensaren.Package.Remote.RemoteTokens tokens)
    {
        var h = _files.History(_session);
        // Submitting needs a configured server remote; without one the request is refused before
        // anything is checked.
        var entry = IssueRemote(h, p) ?? throw new CommandException("Submitting needs a CDE server: connect one in File → Collaborate….");
        var issue = IssueFor(p);
        var at = IssuedCommit(h, entry);

        JsonObject result;
        // The cast throws InvalidCastException if the opened remote is not an HttpRemote.
        var remote = (Zensaren.Package.Remote.HttpRemote)await OpenRemote(entry, me, tokens);
        using (remote) {
            ReportProgress("Submitting the issue", 0, 0);
            try
            {
                // Handshake first, then the issue's files the server is missing.
                await remote.ReadyAsync();
                await SendFiles(remote, issue);
                // The issue's own minted id goes along when it has one (22 chars).
                var ir = issue.Record;
                var body = new JsonObject
                {
                    ["commit"] = at, ["issue"] = (Flag(p, "next") && ir.Of is null) ? null : (JsonNode?)ir.Number, ["revision"] = ir.Revision, ["purpose"] = issue.Purpose, ["suitability"] = issue.Suitability,
                    ["note"] = IssueNote(p, ir.Note) ?? "",
                    ["documents"] = new JsonArray(issue.Documents.Select(x => (JsonNode)x).ToArray()),
                    ["files"] = new JsonArray(issue.Files.Select(f => (JsonNode)new JsonObject { ["name"] = f.File.Name, ["sha256"] = f.File.Sha256, ["size"] = f.File.Size }).ToArray()),
                };
                // The minted id goes only when it has GlobalId's length.
                if (ir.IssueId.Length == Zensaren.Model.GlobalId.Length) body["issueId"] = ir.IssueId;
                // The project name is escaped so it stays a single path segment.
                var answer = await remote.ApiAsync(System.Net.Http.HttpMethod.Post, "atrium/1.0/projects/" + Uri.EscapeDataString(entry.Project) + "/submissions", body);
                if (answer.Status is 200 or 201)
                    result = new JsonObject { ["ok"] = true, ["submission"] = answer.Json?.DeepClone() };
                else
                {
                    // The server's own code wins; otherwise a 404 becomes "not_offered" and, for
                    // example, a 500 becomes "http_500".
                    var code = (string?)answer.Json?["code"] ?? (answer.Status == 404 ? "not_offered" : "http_" + answer.Status);
                    result = Refusal(new Zensaren.Package.Remote.RemoteException(answer.Status, code, ((string?)answer.Json?["message"]) ?? "The server answered " + answer.Status + ".", answer.Json as JsonObject));
                }
            }
            catch (Zensaren.Package.Remote.RemoteException ex) { result = Refusal(ex); }
        }
        // Notes and tag are added to success and refusal alike; no local diff is returned because
        // the project is not changed.
        result["notes"] = new JsonArray(issue.Notes.Select(n => (JsonNode)n).ToArray());
        result["tag"] = issue.RefName;
        Tokens(result, tokens);
        return (result, null);
    }

    /// <summary>
    /// The issue as a tag object: <c>refs/tags/issue/{n}-{rev}</c> pointing at a canonical JSON
    /// record, added and moved in a copy of the package history, then pushed with the files the
    /// server lacks. The history is kept only once the push went through.
    /// </summary>
    private async Task<(object, Diff?)> IssueTag(JsonObject p, Zensaren.Package.Remote.RemoteAuthor me, Zensaren.Package.Remote.RemoteTokens tokens, DateTime now)
    {
        // Every change below goes to this clone, so a failed push leaves the kept history
        // untouched.
        var h = _files.History(_session).Clone(); // the file stays as it is unless the push holds
        var entry = TheRemote(h, p);
        var issue = IssueFor(p);
        var at = IssuedCommit(h, entry);

        // The issue's record, as canonical JSON.
        var record = new JsonObject
        {
            ["format"] = "zensaren-tag", ["v"] = 1,
            ["commit"] = at, ["kind"] = "issue", ["number"] = issue.Record.Number,
            ["author"] = new JsonObject { ["id"] = me.Id, ["name"] = me.Name },
            ["at"] = Zensaren.Package.Remote.RemoteObjects.Stamp(now),
            ["issue"] = issue.Record.IssueId.Length == Zensaren.Model.GlobalId.Length ? issue.Record.IssueId : Zensaren.Model.GlobalId.New(),
            ["revision"] = issue.Record.Revision, ["status"] = issue.Suitability,
            ["container"] = issue.Purpose == "shared" ? "Shared" : "Published",
            ["files"] = new JsonArray(issue.Files.Select(f => (JsonNode)new JsonObject { ["name"] = f.File.Name, ["sha256"] = f.File.Sha256, ["size"] = f.File.Size }).ToArray()),
        };
        var revNote = IssueNote(p, issue.Record.Note);
        // The note is written only when it is non-empty.
        if (revNote is { Length: > 0 }) record["note"] = revNote;

        // Canonical JSON makes the object id depend on content alone, so the same record always
        // gets the same id.
        var bytes = Zensaren.Package.Remote.Jcs.Canonicalize(record);
        var id = Zensaren.Package.Remote.ObjectIds.Of(bytes);
        h.Add(id, bytes, Zensaren.Package.Remote.ObjectKind.Tag);
        // An existing tag may only point at this same object; any other target is refused, since
        // issue tags are fixed.
        if (h.Refs.TryGetValue(issue.RefName, out var at0) && at0 != id)
            throw new CommandException("This project already has the tag " + issue.RefName["refs/tags/issue/".Length..] + ": an issue tag never changes.");
        h.Move(issue.RefName, id, me, "issue", now);

        JsonObject result;
        var remote = await OpenRemote(entry, me, tokens);
        using (remote)
        {
            ReportProgress("Issuing", 0, 0);
            try
            {
                await remote.ReadyAsync();
                var sent = await SendFiles(remote, issue);
                // The objects are checked; the files just sent count as there.
                var pushed = await Zensaren.Package.Remote.RemoteOps.PushAsync(remote, h, entry.Name, [(issue.RefName, issue.RefName)], now,
                    null, true, sent);
                if (pushed.Pushed)
                {
                    // The cloned history replaces the stored one only after the push succeeded.
                    _files.KeepHistory(_session, h);
                    result = new JsonObject { ["ok"] = true, ["tag"] = issue.RefName, ["id"] = id, ["notes"] = new JsonArray(issue.Notes.Concat(pushed.Notes).Select(n => (JsonNode)n).ToArray()), ["status"] = Status(h) };
                }
                else
                    result = new JsonObject { ["ok"] = false, ["code"] = "ref_moved", ["message"] = issue.RefName["refs/tags/".Length..] + " was made on the remote meanwhile." };
            }
            catch (Zensaren.Package.Remote.RemoteException ex) { result = Refusal(ex); }
        }
        // Refusals carry no tag of their own, so the tag name is added here.
        if (result["tag"] is null) result["tag"] = issue.RefName;
        Tokens(result, tokens);
        return (result, null);
    }
}
