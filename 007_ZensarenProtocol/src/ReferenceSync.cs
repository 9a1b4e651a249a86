using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Package.Remote;
using Zensaren.Platform;
using Zensaren.Platform.Cde.References;

namespace Zensaren.Protocol;

/// <summary>
///   Keeps a project's *Reference Documents* the same on this computer and on
///   the server that holds them.
///   <para>
///     A document's files go up before the document names them, so the server
///     never holds a structure whose bytes it lacks.
///   </para>
///   <para>
///     A document changed here and there is decided from the base this
///     computer synchronised last: only the fields it changed are sent, the
///     server's values are kept for the rest.
///   </para>
///   <para>
///     What was removed here is removed on the server; a refused removal keeps
///     the server's document. What was removed on the server goes here too.
///   </para>
///   <para>
///     The folders, the document types and the checklist go up when this
///     computer changed them and its role allows it; otherwise the server's
///     come down.
///   </para>
/// </summary>
public sealed class ReferenceSync
{
    /// <summary>The attributes a reference document synchronises.</summary>
    public static readonly string[] Fields =
    [
        "title", "type", "issuer", "number", "discipline",
        "date", "validFrom", "validUntil", "phase", "folder",
        "status", "files", "requires", "relatesTo", "fields",
        "requestedAt", "requestedBy",
        "supersededBy", "reason", "withdrawnAt"
    ];

    /// <summary>The fields a patch carries by themselves — the lifecycle travels otherwise.</summary>
    private static readonly HashSet<string> Patchable = new(
        ["title", "type", "issuer", "number", "discipline", "date", "validFrom", "validUntil",
         "phase", "folder", "files", "requires", "relatesTo", "requestedAt", "requestedBy"],
        StringComparer.Ordinal);

    /// <summary>Taken as the server reports them — never sent.</summary>
    private static readonly string[] ServerOwn = ["addedAt", "addedBy", "modifiedAt", "modifiedBy"];

    /// <summary>How often a write that met a changed server copy is tried again.</summary>
    public const int Retries = 3;

    /// <summary>The settings this computer synchronises.</summary>
    public static readonly string[] SettingKeys =
        ["folders", "typeFolders", "roleFolders", "language", "types", "checklist"];

    /// <summary>The settings that go to the folders endpoint.</summary>
    private static readonly string[] FolderKeys = ["folders", "typeFolders", "roleFolders", "language"];

    private readonly HttpRemote? _http;
    private readonly string? _r;
    private readonly string? _atrium;

    // What synchronising did — the report shows it.
    private int _created, _updated, _deleted, _conflicts, _added, _removed, _uploaded, _downloaded;
    /// <summary>
    ///   <c>sent</c> when this computer's settings went up, <c>received</c>
    ///   when the server's came down, <c>null</c> when neither happened.
    /// </summary>
    private string? _settings;
    private readonly JsonArray _refused = new();
    private readonly Dictionary<string, (string Who, string? Title, HashSet<string> What)> _others
        = new(StringComparer.Ordinal);
    /// <summary>This computer's account, in every form the server shows.</summary>
    private readonly HashSet<string> _me = new(StringComparer.OrdinalIgnoreCase);
    private long _keepLimit;
    private IReferenceFiles _store = new MemoryReferenceFiles();
    private Func<Doc, ReferenceFile, byte[]?> _bytesOf = (_, _) => null;

    /// <summary>The local documents, by identifier.</summary>
    private Dictionary<string, Doc> _local = new(StringComparer.Ordinal);

    public ReferenceSync(HttpRemote? server, string project)
    {
        _http = server;
        Project = project;
        _r = $"atrium/1.0/projects/{Uri.EscapeDataString(project)}/references";
        _atrium = $"atrium/1.0/projects/{Uri.EscapeDataString(project)}";
    }

    private string Project { get; }

    private void Refused(string id, string? title, string code, string message)
    {
        // Only the first 50 refusals are reported, which keeps the report bounded. Later refusals
        // still affect the state.
        if (_refused.Count < 50)
            _refused.Add(new JsonObject { ["id"] = id, ["title"] = title, ["code"] = code, ["message"] = message });
    }

    private static RemoteException Fail(ApiAnswer a) =>
        new(a.Status, a.Code, a.Message, a.Json as JsonObject);

    /// <summary>
    ///   A GET whose answer has to be a JSON object; anything else is thrown
    ///   as <see cref="Fail"/>.
    /// </summary>
    private async Task<JsonObject> Need(string path)
    {
        var a = await _http!.ApiAsync(HttpMethod.Get, path);
        return a.Ok && a.Json is JsonObject j ? j : throw Fail(a);
    }

    // ------------------------------------------------------------ the pass

    /// <summary>Does this server offer the reference documents at all?</summary>
    public async Task<bool> OfferedAsync()
    {
        var a = await _http!.ApiAsync(HttpMethod.Get, "atrium/1.0/");
        // Only a "features" array containing the exact string "references" counts as offered.
        return a.Ok && a.Json?["features"] is JsonArray f && f.Any(x => (string?)x == "references");
    }

    /// <summary>
    ///   The pass itself: the account and its role, the settings, the events
    ///   of others since the last pass, then every document known here, on
    ///   the server or in the last base.
    /// </summary>
    public async Task<Outcome> RunAsync(
        IReadOnlyList<Doc> localDocs, JsonObject localSettings, bool localCustom,
        JsonObject? previous, string? serverUrl, long keepLimit,
        IReferenceFiles store, Func<Doc, ReferenceFile, byte[]?> bytesOf, DateTime now)
    {
        _keepLimit = keepLimit;
        _store = store;
        _bytesOf = bytesOf;
        _local = localDocs.ToDictionary(d => d.Id, StringComparer.Ordinal);

        if (!await OfferedAsync())
        {
            // The server does not offer reference documents: nothing is sent
            // and the previous state is kept.
            return new Outcome(new Dictionary<string, Doc>(), null, previous?.DeepClone() as JsonObject ?? new JsonObject(),
                new JsonObject
                {
                    ["offered"] = false, ["changedHere"] = 0,
                    ["refused"] = new JsonArray(), ["byOthers"] = new JsonArray()
                });
        }

        // -- who — and who decides
        var me = await Need("atrium/1.0/account");
        foreach (var k in new[] { "id", "email", "authorId" })
            if ((string?)me[k] is { Length: > 0 } id) _me.Add(id);
        // The author identifier is preferred over the account identifier, and the same value is
        // compared against the stored "account" on the next pass.
        var meId = (string?)me["authorId"] ?? (string?)me["id"] ?? "";
        var rules = await Need($"{_atrium}/rules");
        // When the server names no role, the account is treated as a viewer: it cannot create
        // documents or change settings.
        var role = (string?)rules["role"] ?? "viewer";
        await _http!.ReadyAsync();
        // A different project, account or server makes the stored base meaningless. The whole pass
        // then runs as a first pass: no base documents, no base settings, and events only move the
        // mark.
        var fresh = previous is null || (string?)previous["project"] != Project
                    || !string.Equals((string?)previous["account"], meId, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals((string?)previous["server"], serverUrl, StringComparison.OrdinalIgnoreCase);

        // -- what has already been decided once, here
        var baseDocs = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        // On a fresh pass every document is unknown, so local-only documents are created and
        // server-only documents come down. Nothing is deleted on either side.
        if (!fresh)
            if (previous?["documents"] is JsonObject d)
                foreach (var (id, b) in d) if (b is JsonObject o) baseDocs[id] = o;

        var (settings, settingsState) = await SyncSettings(
            localSettings, localCustom,
            fresh ? null : previous?["settings"] as JsonObject, role);

        // ------------------------------------------------- what others did

        // Read in pages from where the last pass stopped; on a first pass they
        // only move the mark.
        var last = fresh ? 0 : (long?)previous!["last"] ?? 0;
        // The cap of 1000 pages of 1000 events stops a server that keeps answering "more" from
        // looping forever.
        for (var page = 0; page < 1000; page++)
        {
            var ev = await Need($"{_atrium}/events?after={last.ToString(CultureInfo.InvariantCulture)}&limit=1000");
            foreach (var e in (ev["events"] as JsonArray)?.OfType<JsonObject>() ?? [])
            {
                if ((string?)e["referenceId"] is not { Length: > 0 } id) continue;
                var who = (string?)e["author"] ?? "";
                // Events by this account, in any of its forms, are left out. On a first pass
                // nothing is reported, because every event would otherwise look new.
                if (!fresh && !_me.Contains(who))
                    Other(id, (string?)e["authorName"] ?? who, (string?)e["type"] ?? "", e);
            }
            last = (long?)ev["last"] ?? last;
            // Paging stops unless "more" is a JSON boolean that is true. A missing flag or a flag
            // of another type ends the loop.
            if (ev["more"] is not JsonValue m || !m.TryGetValue<bool>(out var more) || !more) break;
        }

        // -- the server's documents
        var list = await Need(_r!);
        var onServer = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var rec in (list["references"] as JsonArray)?.OfType<JsonObject>() ?? [])
            if ((string?)rec["id"] is { } sid) onServer[sid] = rec;

        var result = new Dictionary<string, Doc>(StringComparer.Ordinal);
        var state = new JsonObject();
        var all = new HashSet<string>(_local.Keys, StringComparer.Ordinal);
        all.UnionWith(onServer.Keys);
        all.UnionWith(baseDocs.Keys);

        // Documents new to the server go first, each after the documents it
        // names; everything else follows in identifier order.
        var order = CreateOrder(all
            .Where(id => _local.ContainsKey(id) && !onServer.ContainsKey(id) && !baseDocs.ContainsKey(id))
            .ToList());
        foreach (var id in order.Concat(all.Where(id => !order.Contains(id)).Order(StringComparer.Ordinal)))
        {
            _local.TryGetValue(id, out var mine);
            baseDocs.TryGetValue(id, out var known);
            onServer.TryGetValue(id, out var there);
            try
            {
                var (doc, rec, changed) = await One(id, mine, known, there, role);
                if (changed) result[id] = doc!;
                if (rec is not null) state[id] = rec;
                // After a create, the new base stands in for the server's record, so the title
                // fallback for other people's events can find it.
                if (doc != null && there is null && rec != null) onServer[id] = (JsonObject)rec["base"]!;
            }
            catch (RemoteException e) when (e.Status != 401)
            {
                Refused(id, mine?.Title, e.Code, e.Message);
                // A refused document keeps its old base, so the next pass sees the same local
                // change again and resends it.
                if (known != null) state[id] = known.DeepClone();
            }
        }

        // ------------------------------------------------ what others did

        foreach (var (id, o) in _others.ToList())
            if (o.Title == null) _others[id] = (o.Who,
                result.GetValueOrDefault(id)?.Title ?? _local.GetValueOrDefault(id)?.Title
                ?? (string?)onServer.GetValueOrDefault(id)?["title"], o.What);

        var report = new JsonObject
        {
            ["offered"] = true,
            ["changedHere"] = result.Count + (settings != null ? 1 : 0),
            ["added"] = _added, ["removed"] = _removed,
            ["created"] = _created, ["updated"] = _updated, ["deleted"] = _deleted,
            ["conflicts"] = _conflicts, ["uploaded"] = _uploaded, ["downloaded"] = _downloaded,
            ["settings"] = _settings,
            ["refused"] = _refused,
            ["byOthers"] = new JsonArray(_others.Values.Take(30).Select(o => (JsonNode)new JsonObject
            {
                ["who"] = o.Who, ["title"] = o.Title,
                ["what"] = new JsonArray(o.What.Order(StringComparer.Ordinal).Select(x => (JsonNode)x).ToArray())
            }).ToArray()),
            ["first"] = fresh
        };

        var st = new JsonObject
        {
            ["server"] = serverUrl, ["project"] = Project, ["account"] = meId, ["role"] = role,
            ["last"] = last, ["syncedAt"] = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["settings"] = settingsState, ["documents"] = state
        };
        return new Outcome(result, settings, st, report);
    }

    private void Other(string id, string who, string type, JsonObject e)
    {
        // Titled from the add event only; the caller falls back on the local
        // copy, then the server's record, and finally the identifier.
        if (!_others.TryGetValue(id, out var o))
            _others[id] = o = (who, null, new HashSet<string>(StringComparer.Ordinal));
        o.What.Add(type switch
        {
            "reference_added" => "added",
            "reference_deleted" => "deleted",
            "reference_superseded" => "superseded",
            "reference_withdrawn" => "withdrawn",
            "reference_expiring" => "expiring",
            "reference_read" => "read",
            _ => "edited"
        });
        // A title is taken only from an add event whose "new" value is an object or JSON text with
        // a string title. Later events keep that title.
        if (type == "reference_added"
            && e["new"] is { } n && (n as JsonObject ?? TryParse((string?)n) as JsonObject) is { } doc
            && (string?)doc["title"] is { } t) _others[id] = (o.Who, t, o.What);
    }

    private static JsonNode? TryParse(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        try { return JsonNode.Parse(s); } catch (JsonException) { return null; }
    }

    /// <summary>
    ///   The documents new to the server, in the order they go up: each one
    ///   after the documents it names — its superseder and what it requires —
    ///   where those are new too.
    /// </summary>
    private List<string> CreateOrder(List<string> ids)
    {
        var set = ids.ToHashSet(StringComparer.Ordinal);
        var o = new List<string>();
        var done = new HashSet<string>(StringComparer.Ordinal);
        void Visit(string id, int depth)
        {
            // Returning on a revisit breaks cycles, and the depth cap bounds recursion on long
            // chains. A cyclic set still comes out in some order, and the server decides whether
            // to accept it.
            if (done.Contains(id) || depth > 64) return;    // a cycle is the server's to refuse
            // The identifier is marked before its dependencies are visited, so a cycle that leads
            // back to it stops here instead of recursing again.
            done.Add(id);                                   // mark first: survive the cycle it can still contain
            var d = _local[id];
            var needs = new List<string>();
            if ((string?)d.Attrs["supersededBy"] is { } by) needs.Add(by);
            foreach (var r in (d.Attrs["requires"] as JsonArray)?.OfType<JsonObject>() ?? [])
                if ((string?)r["document"] is { } x) needs.Add(x);
            // Only dependencies that are also new to the server are ordered. Documents the server
            // already holds need no place in this list.
            foreach (var n in needs) if (set.Contains(n)) Visit(n, depth + 1);
            o.Add(id);
        }
        // Starting in identifier order makes the upload order the same on every pass for the same
        // set of documents.
        foreach (var id in ids.Order(StringComparer.Ordinal)) Visit(id, 0);
        return o;
    }

    // ------------------------------------------------------------ the merge

    /// <summary>A detached copy of a node, re-read from its own JSON text.</summary>
    private static JsonNode? Canon(JsonNode n) => JsonNode.Parse(n.ToJsonString())!;

    /// <summary>
    ///   <c>null</c>, a blank string and an empty list or object are the same
    ///   word — read so on either side.
    /// </summary>
    private static JsonNode? Clean(JsonNode? v) => v switch
    {
        null => null,
        JsonValue lv when lv.TryGetValue<string>(out var s) => s.Trim().Length == 0 ? null : Canon(lv),
        JsonArray { Count: 0 } => null,
        JsonObject { Count: 0 } => null,
        _ => Canon(v!)
    };

    /// <summary>Both sides are written the way they are sent, so they compare like with like.</summary>
    public static JsonObject Norm(string title, JsonObject a)
    {
        var o = new JsonObject { ["title"] = title };
        foreach (var k in Fields)
        {
            // The title is set from the parameter, not the attributes. A blank title is therefore
            // kept rather than cleaned away.
            if (k == "title") continue;
            var v = a[k];
            if (k == "files")                       // replaced whole
            {
                var files = v as JsonArray ?? [];
                var fs = files.OfType<JsonObject>().Select(x =>
                {
                    // A file entry without a name or a hash is dropped from the normalised form.
                    if ((string?)x["name"] is not { } n || (string?)x["sha256"] is not { } h) return null;
                    return (JsonNode)new JsonObject
                    {
                        // A missing or non-numeric size becomes 0, and a 0 size is always below
                        // the keep limit when the file is fetched.
                        ["name"] = n, ["sha256"] = h, ["size"] = (long)Json.Number(x["size"]) .GetValueOrDefault(),
                        ["mime"] = (string?)x["mime"] is { Length: > 0 } m ? m : References.MimeOf(n)
                    };
                }).OfType<JsonNode>().ToArray();
                // An empty file list is left absent, so no files and an empty list compare as
                // equal.
                if (fs.Length > 0) o["files"] = Canon(new JsonArray(fs));
            }
            else if (Clean(v) is { } x1) o[k] = x1;
        }
        // A status of "expired" or none at all reads as "received" on both sides, so the expired
        // state is never sent as an edit.
        o["status"] = (string?)o["status"] is "expired" or null ? "received" : (string?)o["status"];
        return o;
    }

    /// <summary>Each record's flat attributes plus its nested <c>fields</c> dictionary.</summary>
    private static IEnumerable<string> Keys(params JsonObject?[] records)
    {
        foreach (var k in Fields) if (k != "fields") yield return k;
        var names = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var r in records)
            if (r?["fields"] is JsonObject f)
                foreach (var (k, _) in f) names.Add(k);
        // Nested field names from all records are included, so a field present on only one side
        // still counts as a difference.
        foreach (var k in names) yield return $"fields.{k}";
    }

    private static JsonNode? Get(JsonObject? o, string key) =>
        o is null ? null : key.StartsWith("fields.", StringComparison.Ordinal)
            ? (o["fields"] as JsonObject)?[key[7..]]
            : o[key];

    private static void Set(JsonObject o, string key, JsonNode? v)
    {
        v = Clean(v);                                       // null and absent are one
        if (key.StartsWith("fields.", StringComparison.Ordinal))
        {
            var f = o["fields"] as JsonObject ?? new JsonObject();
            if (v is null) f.Remove(key[7..]); else f[key[7..]] = v;
            // An empty "fields" object is removed rather than kept, matching how the other side is
            // cleaned.
            if (f.Count == 0) o.Remove("fields"); else o["fields"] = f;
        }
        else if (v is null) o.Remove(key); else o[key] = v;
    }

    /// <summary>Null and absent are one word here too.</summary>
    private static bool SameValue(JsonNode? a, JsonNode? b)
    {
        a = Clean(a); b = Clean(b);
        // Two values match when both clean to nothing, or when they are deeply equal after
        // cleaning.
        return a is null || b is null ? a is null && b is null : JsonNode.DeepEquals(a, b);
    }

    private static JsonObject NormOf(Doc d) => Norm(d.Title, d.Attrs);

    /// <summary>The server's record, in the *same* form (status and files among them).</summary>
    private static JsonObject NormOfServer(JsonObject rec) => Norm((string?)rec["title"] ?? "", rec);

    // ------------------------------------------------------------ one record

    /// <summary>
    ///   The up or down for one document: create what is new; send only the
    ///   fields this computer changed since its base; remove what was removed.
    ///   Returns the document as it now is, the base to keep, and whether the
    ///   local copy has to be rewritten.
    /// </summary>
    private async Task<(Doc? Doc, JsonObject? Rec, bool Changed)> One(
        string id, Doc? mine, JsonObject? known, JsonObject? there, string role)
    {
        if (there is null)
        {
            if (mine is null) return (null, null, false);
            if (known is not null)                                  // deleted on the server
            {
                _removed++;
                return (null, null, true);
            }
            return await Create(id, mine, role);                    // new to the server
        }
        if (mine is null)
        {
            if (known is not null)                                  // deleted here
            {
                var a = await _http!.ApiAsync(HttpMethod.Delete, $"{_r}/{Uri.EscapeDataString(id)}",
                    ifMatch: (string?)there["etag"]);
                // A 404 means the document is already gone, which counts as a successful removal.
                if (a.Ok || a.Status == 404) { _deleted++; return (null, null, false); }
                if (a.Status == 412)
                {
                    _conflicts++;
                    // When the document changed on the server since the base, the delete is not
                    // retried. The server's current copy comes back here, so the local removal is
                    // undone.
                    var current = await Read(id) ?? there;
                    return (await FromServer(current, null), State(current), true);
                }
                // Refused: the document stays, as the server holds it.
                Refused(id, (string?)there["title"],
                    a.Status == 403 ? "delete_forbidden" : a.Code, a.Message);
                // A refused removal brings the server's document back here, so it is counted as
                // added.
                _added++;
                return (await FromServer(there, null), State(there), true);
            }
            _added++;                                               // new on the server, unknown here
            return (await FromServer(there, null), State(there), true);
        }

        var local = NormOf(mine);
        var baseRec = known?["base"] as JsonObject;
        NormOfServer(there);
        // Without a base there is nothing to tell this computer's edits apart, so no field counts
        // as changed here and the server's copy wins.
        var cur = baseRec is null
            ? new List<string>()
            : Keys(local, baseRec).Where(k => !SameValue(Get(local, k), Get(baseRec, k))).ToList();
        if (cur.Count == 0)                                         // nothing changed here: the server's copy holds
        {
            var doc = await FromServer(there, mine);
            return (doc, State(there), !Same(mine, doc));
        }

        var rec = there;
        var etag = (string?)rec["etag"];
        var kept = new List<string>();
        // Files are uploaded once, before any patch or retry, because a patch that names hashes
        // the server lacks would be refused.
        if (cur.Contains("files")) await Upload(mine, local);        // the bytes are there before the structure asks for them
        // With Retries at 3 there are at most four attempts: the first one and three after
        // conflicts.
        for (var attempt = 0; ; attempt++)
        {
            // Only what still differs from the server's copy is sent.
            var server = NormOfServer(rec);
            var patch = new JsonObject();
            foreach (var k in cur)
            {
                if (SameValue(Get(local, k), Get(server, k))) continue;
                if (k.StartsWith("fields.", StringComparison.Ordinal))
                {
                    var f = patch["fields"] as JsonObject ?? new JsonObject();
                    f[k[7..]] = Get(local, k)?.DeepClone(); patch["fields"] = f;
                }
                else if (Patchable.Contains(k)) patch[k] = Get(local, k)?.DeepClone();
                else if (k == "status" && (string?)local["status"] is "requested" or "received")
                    patch["status"] = (string?)local["status"];
            }
            // A title that cleaned to nothing is not sent, so a blank title here never erases the
            // server's title.
            if (patch["title"] is null) patch.Remove("title");   // empty titles clear nothing
            ApiAnswer? refusal = null;
            var conflicted = false;
            if (patch.Count > 0)
            {
                var a = await _http!.ApiAsync(HttpMethod.Patch, $"{_r}/{Uri.EscapeDataString(id)}", patch, ifMatch: etag);
                if (a.Ok && a.Json is JsonObject j)
                    { rec = j; etag = a.ETag ?? (string?)j["etag"] ?? etag; _updated++; }
                else if (a.Status == 412) conflicted = true;
                else refusal = a;
            }

            // The lifecycle goes through its own request, after the patch.
            if (!conflicted && refusal is null && cur.Contains("status"))
            {
                var want = (string?)local["status"];
                // A lifecycle request is sent only when the server's status differs from the
                // wanted one, which keeps a retry from superseding or withdrawing twice.
                if (want != (string?)NormOfServer(rec)["status"] && want is "superseded" or "withdrawn")
                {
                    var word = want == "superseded" ? "supersede" : "withdraw";
                    var body = word == "supersede"
                        ? new JsonObject { ["by"] = (string?)local["supersededBy"] }
                        : new JsonObject { ["reason"] = (string?)local["reason"] ?? "Withdrawn in Zensaren." };
                    var a = await _http!.ApiAsync(HttpMethod.Post,
                        $"{_r}/{Uri.EscapeDataString(id)}/{word}", body, ifMatch: etag);
                    if (a.Ok && a.Json is JsonObject j) { rec = j; etag = a.ETag ?? (string?)j["etag"] ?? etag; _updated++; }
                    else if (a.Status == 412) conflicted = true;
                    else refusal = a;
                }
            }

            if (conflicted && attempt < Retries)                // changed meanwhile: read it again and retry
            {
                _conflicts++;
                // If the document vanished meanwhile, the last record read is kept and the next
                // attempt works against it.
                rec = await Read(id) ?? rec;
                etag = (string?)rec["etag"];
                continue;
            }
            if (refusal is not null || conflicted)
            {
                Refused(id, mine.Title, refusal?.Code ?? "changed",
                    refusal?.Message ?? "The document kept changing on the server: sync again.");
                // Keep this computer's values where the edit is to be sent again.
                if (refusal is null || refusal.Code is "object_missing" or "unknown_document" or "changed")
                    kept.AddRange(cur);
            }
            break;
        }
        // The base stored below is the server's record, not the kept values. That gap is what
        // makes the kept edit show up as changed next time.
        var result = await FromServer(rec, mine, kept.Count > 0 ? (local, kept) : null);
        return (result, State(rec), !Same(mine, result));
    }

    /// <summary>
    ///   A document new to the server: its files first, then the document
    ///   without its lifecycle, then the lifecycle through its own request.
    /// </summary>
    private async Task<(Doc? Doc, JsonObject? Rec, bool Changed)> Create(string id, Doc mine, string role)
    {
        if (role == "viewer")
        {
            Refused(id, mine.Title, "forbidden", "Your role in this project (Viewer) does not add reference documents.");
            // No state is stored, so on the next pass the document is still new and is offered
            // again.
            return (mine, null, false);
        }
        var local = NormOf(mine);
        await Upload(mine, local);
        var post = (JsonObject)local.DeepClone();
        // Lifecycle fields are removed from the create. Only "requested" or "received" is posted,
        // and a document with files starts as received.
        foreach (var k in new[] { "supersededBy", "reason", "withdrawnAt" }) post.Remove(k);
        if ((string?)post["status"] is not ("requested" or "received"))
            post["status"] = post["files"] is JsonArray { Count: > 0 } ? "received" : "requested";
        post["id"] = id;
        var a = await _http!.ApiAsync(HttpMethod.Post, _r!, post);
        JsonObject rec;
        if (a.Ok && a.Json is JsonObject j) { rec = j; _created++; }
        else if (a.Status == 409 && a.Code == "exists" && await Read(id) is { } existing) rec = existing;
        else
        {
            Refused(id, mine.Title, a.Code, a.Message);
            return (mine, null, false);
        }

        var want = (string?)local["status"];
        if (want is "superseded" or "withdrawn")
        {
            var word = want == "superseded" ? "supersede" : "withdraw";
            var body = word == "supersede"
                ? new JsonObject { ["by"] = (string?)local["supersededBy"] }
                : new JsonObject { ["reason"] = (string?)local["reason"] ?? "Withdrawn in Zensaren." };
            var r = await _http.ApiAsync(HttpMethod.Post,
                $"{_r}/{Uri.EscapeDataString(id)}/{word}", body, ifMatch: a.ETag ?? (string?)rec["etag"]);
            if (r.Ok && r.Json is JsonObject s) rec = s;
            else Refused(id, mine.Title, r.Code, r.Message);
        }

        IReadOnlyList<string> lifecycle = ["status", "supersededBy", "reason", "withdrawnAt"];
        (JsonObject Local, IReadOnlyList<string> Keep)? keep =
            want is "superseded" or "withdrawn" && (string?)NormOfServer(rec)["status"] != want
                ? (local, lifecycle)
                : null;
        var doc = await FromServer(rec, mine, keep);
        return (doc, State(rec), !Same(mine, doc));
    }

    private async Task<JsonObject?> Read(string id)
    {
        var r = await _http!.ApiAsync(HttpMethod.Get, $"{_r}/{Uri.EscapeDataString(id)}");
        if (r.Status == 404) return null;
        if (!r.Ok || r.Json is not JsonObject j) throw Fail(r);
        // The header etag is copied into the record so that State and later writes use it.
        if (r.ETag is not null) j["etag"] = r.ETag;
        return j;
    }

    /// <summary>The record a base is written from.</summary>
    private static JsonObject State(JsonObject rec) => new()
    {
        ["etag"] = (string?)rec["etag"],
        ["base"] = NormOfServer(rec)
    };

    /// <summary>A reference's bytes — sent before the structure names them.</summary>
    private async Task Upload(Doc mine, JsonObject local)
    {
        var files = local["files"] as JsonArray ?? [];
        var held = files.OfType<JsonObject>().Select(f => ((string)f["sha256"]!, (string)f["name"]!)).ToList();
        if (held.Count == 0) return;
        // Hashes that are not valid object identifiers are never asked about or uploaded.
        var shas = held.Select(f => f.Item1).Where(ObjectIds.Valid).Distinct(StringComparer.Ordinal).ToList();
        var missing = new List<string>();
        // Hashes are queried in batches of the server's maximum batch size, and at least one at a
        // time.
        for (var i = 0; i < shas.Count; i += Math.Max(1, _http!.MaxBatch))
            missing.AddRange(await _http.MissingAsync(shas.Skip(i).Take(Math.Max(1, _http.MaxBatch)).ToList()));
        var records = References.Files(new Entity(mine.Id, "ZensarenReference", mine.Title, mine.Attrs));
        foreach (var sha in missing)
        {
            // A missing hash with no matching local file record is skipped without a refusal.
            var rec = records.FirstOrDefault(f => f.Sha256 == sha);
            if (rec is null) continue;
            var bytes = _bytesOf(mine, rec);
            // Bytes that do not hash to the named value are refused instead of uploaded, so the
            // server never holds mismatched content.
            if (bytes is null || ObjectIds.Of(bytes) != sha)
                // What is missing, or no longer matches its hash, is not sent.
                Refused(mine.Id, mine.Title, "file_not_here", $"{rec.Name} is not held in this project nor found on this computer: it cannot be sent to the server.");
            else { await _http!.PutAsync(sha, bytes, ObjectKind.Blob); _uploaded++; }
        }
    }

    /// <summary>The server's document as a local one — its files downloaded up to the keep limit.</summary>
    private async Task<Doc> FromServer(JsonObject rec, Doc? mine, (JsonObject Local, IReadOnlyList<string> Keep)? keep = null)
    {
        var id = (string)rec["id"]!;
        var norm = NormOfServer(rec);
        if (keep is { } kept) foreach (var key in kept.Keep)     // keep *this* computer's value for these fields
            Set(norm, key, Get(kept.Local, key)?.DeepClone());
        var attrs = new JsonObject();
        foreach (var (key, v) in norm)
            if (key is not ("title" or "files")) attrs[key] = v?.DeepClone();
        foreach (var k in ServerOwn)                        // taken as the server reports them
            if (Clean(rec[k]) is { } x) attrs[k] = x;
        var mineFiles = mine is null ? [] : References.Files(
            new Entity(mine.Id, "ZensarenReference", mine.Title, mine.Attrs));
        var files = new JsonArray();
        foreach (var f in (norm["files"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var name = (string)f["name"]!;
            var sha = (string)f["sha256"]!;
            var size = (long)Json.Number(f["size"]) .GetValueOrDefault();
            var here = mineFiles.FirstOrDefault(x => x.Sha256 == sha);
            var held = _store.Has(sha);
            // Files above the keep limit are not fetched. They stay listed as not held and keep
            // the local source, if any.
            if (!held && size <= _keepLimit)                // below the keep limit; above it, only offered
            {
                var bytes = await _http!.GetAsync(sha);
                if (bytes is null)                          // the whole-file route, when the object route is off
                {
                    // Taken only when the bytes hash to what the document names.
                    var a = await _http.ApiAsync(HttpMethod.Get, $"{_r}/{Uri.EscapeDataString(id)}/files/{Uri.EscapeDataString(name)}", bytes: true);
                    if (a.Ok && a.Bytes is byte[] b && ObjectIds.Of(b) == sha) bytes = b;
                }
                if (bytes is not null)
                {
                    _store.Put(bytes);
                    held = true; _downloaded++;
                }
            }
            files.Add(new ReferenceFile(name, sha, size, (string?)f["mime"], held,
                held ? null : here?.Source).ToJson());
        }
        attrs["files"] = files;
        // The title falls back to the local title, then to the identifier, so it is never null.
        return new Doc(id, (string?)norm["title"] ?? mine?.Title ?? id, attrs);
    }

    private static bool Same(Doc? a, Doc? b) =>
        a is null || b is null
            ? a is null && b is null
            : a.Title == b.Title && JsonNode.DeepEquals(Canon(a.Attrs), Canon(b.Attrs));

    // ------------------------------------------------------------ settings

    private static JsonArray StripFolders(JsonArray? tree) => new(
        (tree ?? []).OfType<JsonObject>().Select(n =>
        {
            var o = new JsonObject
            {
                ["id"] = n["id"]?.DeepClone(), ["name"] = n["name"]?.DeepClone(),
                ["children"] = StripFolders(n["children"] as JsonArray)
            };
            // "derived" is carried only when it is a non-empty string. Everything else except id,
            // name and children is dropped.
            if ((string?)n["derived"] is { Length: > 0 } derived) o["derived"] = derived;
            return (JsonNode)o;
        }).ToArray());

    /// <summary>The same items with their *text* off.</summary>
    private static JsonArray StripChecklist(JsonArray? items) => new(
        (items ?? []).OfType<JsonObject>().Select(x =>
        {
            var o = (JsonObject)x.DeepClone();
            o.Remove("text");
            return o;
        }).ToArray());

    private static JsonObject ServerSettings(JsonObject folders, JsonObject types) => new()
    {
        ["folders"] = StripFolders(folders["folders"] as JsonArray),
        ["typeFolders"] = folders["typeFolders"]?.DeepClone() ?? new JsonObject(),
        ["roleFolders"] = folders["roleFolders"]?.DeepClone() ?? new JsonObject(),
        ["language"] = (string?)folders["language"] ?? "en",
        ["types"] = types["types"]?.DeepClone() ?? new JsonArray(),
        ["checklist"] = StripChecklist(types["checklist"] as JsonArray)
    };

    /// <summary>
    /// Only a JSON boolean true counts as custom.
    /// </summary>
    private static bool Custom(JsonObject o) => o["custom"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    ///   The same up-or-down for the settings, whole per key: what this
    ///   computer changed since its base goes up, where its role allows it;
    ///   otherwise the server's come down.
    /// </summary>
    private async Task<(JsonObject? Local, JsonObject? State)> SyncSettings(
        JsonObject local, bool localCustom, JsonObject? known, string role)
    {
        async Task<(JsonObject Values, string? ETag, bool Custom)> Fetch()
        {
            var getF = await _http!.ApiAsync(HttpMethod.Get, $"{_r}/folders");
            if (!getF.Ok || getF.Json is not JsonObject fo) throw Fail(getF);
            var getT = await _http.ApiAsync(HttpMethod.Get, $"{_r}/types");
            if (!getT.Ok || getT.Json is not JsonObject to) throw Fail(getT);
            return (ServerSettings(fo, to), getF.ETag ?? (string?)fo["etag"], Custom(fo) || Custom(to));
        }

        var (values, etag, custom) = await Fetch();
        var baseValues = known?["base"] as JsonObject;
        var changed = baseValues is not null
            ? SettingKeys.Where(k => !SameValue(local[k], baseValues[k])).ToList()
            : localCustom && !custom ? SettingKeys.Where(k => !SameValue(local[k], values[k])).ToList() : [];
        // Only owners send settings. Anyone else has the local changes dropped, and the server's
        // settings then come down.
        if (changed.Count > 0 && role != "owner")
        {
            Refused("settings", null, "forbidden", "Only the project's owners change the folders and the document types on the server: the server's come back.");
            changed = [];
        }

        for (var attempt = 0; changed.Count > 0; attempt++)
        {
            ApiAnswer? refusal = null;
            var conflicted = false;
            var patch = new JsonObject();
            foreach (var k in FolderKeys.Where(changed.Contains).Where(k => !SameValue(local[k], values[k])))
                if (k is "typeFolders" or "roleFolders")        // keys the server has and this computer dropped go as null
                {
                    var merged = (JsonObject)(local[k]?.DeepClone() ?? new JsonObject());
                    // Keys the server holds but this computer dropped are sent as null, so the
                    // server removes them.
                    foreach (var (key, _) in (values[k] as JsonObject ?? new JsonObject()).Where(p => !merged.ContainsKey(p.Key))) merged[key] = null;
                    patch[k] = merged;
                }
                else patch[k] = local[k]?.DeepClone();
            if (patch.Count > 0)
            {
                var a = await _http!.ApiAsync(HttpMethod.Put, $"{_r}/folders", patch, ifMatch: etag);
                if (a.Ok) { etag = a.ETag ?? etag; _settings = "sent"; }
                else if (a.Status == 412) conflicted = true;
                else refusal = a;
            }
            var patchT = new JsonObject();
            foreach (var k in new[] { "types", "checklist" }.Where(changed.Contains).Where(k => !SameValue(local[k], values[k])))
                patchT[k] = local[k]?.DeepClone();              // both are arrays — replaced whole

            // The types go up only after the folders succeeded, and with the etag the folders
            // answer returned.
            if (!conflicted && refusal is null && patchT.Count > 0)
            {
                var a = await _http!.ApiAsync(HttpMethod.Put, $"{_r}/types", patchT, ifMatch: etag);
                if (a.Ok) { etag = a.ETag ?? etag; _settings = "sent"; }
                else if (a.Status == 412) conflicted = true;
                else refusal = a;
            }

            // What the server holds now is the base, whatever the PUTs did.
            (values, etag, custom) = await Fetch();

            if (conflicted && attempt < Retries) { _conflicts++; continue; }   // values hold the server's now; patch what changed since
            if (refusal is not null) { Refused("settings", null, refusal.Code, refusal.Message); break; }
            break;
        }

        var st = new JsonObject { ["etag"] = etag, ["base"] = values.DeepClone() };
        // Nothing differs: there is nothing to write here.
        if (SettingKeys.All(k => SameValue(local[k], values[k]))) return (null, st);
        // "sent" is kept when something went up. "received" is set only when nothing was sent.
        _settings ??= "received";
        return ((JsonObject)values.DeepClone(), st);
    }

    /// <summary>A local reference document.</summary>
    public sealed record Doc(string Id, string Title, JsonObject Attrs);

    /// <summary>
    ///   What a pass leaves: the documents to rewrite locally, the settings to
    ///   write (or <c>null</c>), the state to keep for the next pass and the report.
    /// </summary>
    public sealed record Outcome(Dictionary<string, Doc> Documents, JsonObject? Settings, JsonObject State, JsonObject Report);
}
