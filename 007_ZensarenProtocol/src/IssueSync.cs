/*
 * Runs one two-way sync of the project's issues against the server. It returns three things: the
 * topics to change here, a state object that the next run takes as `previous`, and a report.
 * RunAsync first reads the account, the project rules and the members. It then picks the topics to
 * read: every listed topic when there is no usable base, and otherwise those named in journal
 * events after the saved position or whose etag differs from the saved one. Each topic goes
 * through One, or through Create when it exists only here; these push local edits, take the
 * server's, and build that topic's next base. The counters, the refusal list and `_others` are
 * instance fields that are never reset, so they accumulate across calls on one instance.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Package.Remote;
using Zensaren.Platform.Cde.Remarks;

namespace Zensaren.Protocol;

/// <summary>
/// Keeps the project's issues in step with the same issues on an Atrium server, over the BCF API and the server's
/// issue journal.
///
/// Field by field, so that edits of different fields on both sides are both kept: a title changed on one side and a
/// comment added on the other both survive. A field changed on both sides since the last sync takes the value from
/// here.
/// </summary>
public sealed class IssueSync
{
    /// <summary>The fields that are synced and remembered in the base, so that an edit of another field is not mistaken for a conflict.</summary>
    public static readonly string[] Fields =
    [
        "title", "description", "topic_type", "topic_status", "priority", "assigned_to", "due_date", "stage",
        "labels", "reference_links",
    ];

    /// <summary>
    /// How many times a PATCH refused with 412 is retried after re-reading the topic. The loop in
    /// One starts at attempt 0 and gives up once attempt reaches this, so a topic gets at most four
    /// PATCH requests.
    /// </summary>
    public const int Retries = 3;

    /// <summary>What a run produced: the topics changed here, the base of the next run, and a report.</summary>
    public sealed record Outcome(Dictionary<Guid, BcfTopic> Topics, JsonObject State, JsonObject Report);

    /// <summary>
    /// The server connection that every request of the run goes through.
    /// </summary>
    private readonly HttpRemote _server;
    private readonly string _project;
    private readonly string _bcf;
    private readonly string _atrium;
    /// <summary>
    /// Totals for the report. They are never reset, so a second RunAsync on the same instance adds
    /// to the first run's numbers.
    /// </summary>
    private int _created, _updated, _comments, _viewpoints, _deleted, _conflicts, _added, _removed, _changedHere;
    /// <summary>
    /// Refusals shown in the report; Refused stops adding entries at 50.
    /// </summary>
    private readonly JsonArray _refused = [];
    /// <summary>
    /// Keyed by topic guid in D form: who else touched the topic in the journal, its title if one
    /// is known, and short labels of what they did. The HashSet is shared by reference, so labels
    /// added through a copied tuple reach the stored one.
    /// </summary>
    private readonly Dictionary<string, (string Who, string? Title, HashSet<string> What)> _others = new(StringComparer.Ordinal);
    /// <summary>
    /// The account's id, or its email when it has no id. It is set by RunAsync and tells this
    /// account's journal events apart from others'.
    /// </summary>
    private string _me = "";

    /// <summary>
    /// Only stores the server and project and builds the two path prefixes; nothing is requested
    /// until RunAsync.
    /// </summary>
    public IssueSync(HttpRemote server, string project)
    {
        _server = server;
        _project = project;
        // The project name is escaped once here, so every path built from these prefixes carries
        // it as a single URL segment.
        _bcf = "bcf/3.0/projects/" + Uri.EscapeDataString(_project);
        _atrium = "atrium/1.0/projects/" + Uri.EscapeDataString(_project);
    }

    /// <summary>
    /// A topic as read from the server: its raw JSON, the etag of that read, and the comments and
    /// viewpoints fetched with it.
    /// </summary>
    private sealed record ServerTopic(JsonObject Json, string? ETag, List<BcfComment> Comments,
        List<BcfViewpoint> Viewpoints);

    /// <summary>
    /// The two synced fields held as JSON arrays; every other synced field is a single string.
    /// </summary>
    private static bool IsList(string field) => field is "labels" or "reference_links";

    /// <summary>
    /// Adds one refusal to the report; the guid, title and code may be empty, and the message is
    /// whatever the server sent.
    /// </summary>
    private void Refused(Guid guid, string? title, string? code, string? message)
    {
        // Once 50 refusals are stored, further ones are dropped, which keeps the report bounded.
        if (_refused.Count < 50)
            _refused.Add(new JsonObject { ["guid"] = guid.ToString("D"), ["title"] = title, ["code"] = code, ["message"] = message });
    }

    /// <summary>
    /// A plain GET. Passing bytes asks for the body as raw bytes, which ViewpointIn uses for
    /// snapshots.
    /// </summary>
    private async Task<ApiAnswer> Get(string path, bool bytes = false) =>
        await _server.ApiAsync(HttpMethod.Get, path, null, null, bytes);

    /// <summary>
    /// Turns a failed answer into an exception. The given text replaces the server's message only
    /// for a 404 with code not_found and a non-empty text, so Fail(a, "") keeps the server's own
    /// message.
    /// </summary>
    private static RemoteException Fail(ApiAnswer a, string what) =>
        new(a.Status, a.Code, a.Status == 404 && a.Code == "not_found" && what.Length > 0 ? what : a.Message,
            a.Json as JsonObject);

    /// <summary>
    /// GETs a JSON object or throws. notOffered becomes the message when the server answers 404
    /// not_found.
    /// </summary>
    private async Task<JsonObject> Need(string path, string notOffered = "")
    {
        var a = await Get(path);
        return a.Ok && a.Json is JsonObject o ? o : throw Fail(a, notOffered);
    }

    // MARK: Run

    public async Task<Outcome> RunAsync(IReadOnlyList<BcfTopic> localTopics, JsonObject? previous,
        string serverUrl, DateTime now)
    {
        // A failure on this request or the next one throws before any topic is touched, so the
        // whole run ends with nothing changed.
        var account = await Need("atrium/1.0/account",
            "This server does not sync issues (it needs Atrium Server with the issue journal).");
        // If the account carries neither id nor email, this is empty. Events with an empty or
        // missing author then count as this account's own.
        _me = (string?)account["id"] ?? (string?)account["email"] ?? "";
        var rules = await Need(_atrium + "/rules", "The project does not exist on the server, or is not yours to see.");
        // A missing role is taken as viewer, which makes Create refuse every topic that exists
        // only here.
        var role = (string?)rules["role"] ?? "viewer";

        // Maps a lowercased email to a display name for the saved state; a member without a name
        // is shown by email. If the members request fails, the map holds only the account itself.
        var people = new JsonObject();
        var mem = await Get(_atrium + "/members");
        if (mem.Ok && mem.Json?["members"] is JsonArray m)
        {
            foreach (var raw in m.OfType<JsonObject>())
            {
                if ((string?)raw["email"] is not string em) continue;
                var name = (string?)raw["name"];
                people[em.ToLowerInvariant()] = string.IsNullOrEmpty(name) ? em : name;
            }
        }
        // The account itself is added under `_me` lowercased, which is its id when it has one. It
        // overrides any member entry with the same key.
        if (_me.Length > 0)
        {
            var name = (string?)account["name"];
            people[_me.ToLowerInvariant()] = string.IsNullOrEmpty(name) ? _me : name;
        }
        // A failed extensions request does not stop the run; the state then stores null for
        // extensions.
        var extensions = await Get(_bcf + "/extensions");

        // The saved base is used only when it came from the same project (exact match), account
        // and server (both ignoring case). Otherwise this run is treated as a first sync, and the
        // report marks it so.
        var fresh = previous == null || (string?)previous["project"] != _project ||
            !string.Equals((string?)previous["account"], _me, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals((string?)previous["server"], serverUrl, StringComparison.OrdinalIgnoreCase);
        // Saved per-topic bases keyed by guid. An entry whose key is not a guid, or whose value is
        // not an object, is skipped.
        var baseTopics = new Dictionary<Guid, JsonObject>();
        if (!fresh && previous?["topics"] is JsonObject sb)
            foreach (var (k, n) in sb)
                if (Guid.TryParse(k, out var g) && n is JsonObject o)
                    baseTopics[g] = o;

        // The changed topics and the journal's head
        var topics = await Need(_atrium + "/topics",
            "This server does not sync issues (it needs Atrium Server with the issue journal).");
        // Every topic the server lists, with its current etag, or null when the listing gives
        // none.
        var onServer = new Dictionary<Guid, string?>();
        foreach (var raw in (topics["topics"] as JsonArray) ?? [])
            if (raw is JsonObject t && Guid.TryParse((string?)t["guid"], out var g))
                onServer[g] = (string?)t["etag"];
        // The journal position to save. On a first sync it comes from this listing, since no
        // events are read.
        var last = (long?)topics["last"] ?? 0;

        var changed = new HashSet<Guid>();
        if (fresh)
        {
            // Without a usable base, every topic on the server is read.
            changed.UnionWith(onServer.Keys);
        }
        else
        {
            // Resumes the journal at the position saved by the previous run.
            var after = (long?)previous!["last"] ?? 0;
            // Reads at most 1000 pages of up to 1000 events each. The loop ends when `more` is
            // missing, is not a boolean, or is false.
            for (var page = 0; page < 1000; page++)
            {
                var ev = await Need(_atrium + $"/events?after={after.ToString(CultureInfo.InvariantCulture)}&limit=1000",
                    "This server does not sync issues (it needs Atrium Server with the issue journal).");
                foreach (var raw in (ev["events"] as JsonArray) ?? [])
                    if (raw is JsonObject e && Guid.TryParse((string?)e["topicGuid"], out var g))
                    {
                        changed.Add(g);
                        var type = (string?)e["type"] ?? "";
                        var who = (string?)e["author"] ?? "";
                        if (!string.Equals(who, _me, StringComparison.OrdinalIgnoreCase))
                            Other(g, (string?)e["authorName"] ?? who, type, e);
                    }
                // A page without `last` leaves the position where it was.
                after = (long?)ev["last"] ?? after;
                if (ev["more"] is not JsonValue v || !v.TryGetValue<bool>(out var more) || !more) break;
            }
            // The position the events reached replaces the listing's `last` in the saved state.
            last = after;
            // The etag check also catches topics the journal did not name. A topic with no base,
            // or with an etag that differs from the base, is read.
            foreach (var (g, etag) in onServer)
                if (!baseTopics.TryGetValue(g, out var b) || (string?)b["etag"] != etag) changed.Add(g);
        }

        // Reconciling
        var local = localTopics.ToDictionary(t => t.Guid);
        var result = new Dictionary<Guid, BcfTopic>(); // what should be in the project after this run
        var state = new JsonObject();

        // Every topic present here, on the server, or in the base, so that a deletion on either
        // side is noticed.
        var all = new HashSet<Guid>(local.Keys);
        all.UnionWith(onServer.Keys);
        all.UnionWith(baseTopics.Keys);

        // Sorted, so topics are handled in the same order on every run.
        foreach (var g in all.OrderBy(x => x))
        {
            local.TryGetValue(g, out var mine);
            baseTopics.TryGetValue(g, out var known);
            var there = onServer.ContainsKey(g);
            try
            {
                var (outTopic, outState) = await One(g, mine, known, there, changed.Contains(g), role);
                // Only topics that differ from the local one go into the result, and a null value
                // means remove it here. Example: a topic deleted on the server with a base makes
                // One return null while mine is non-null; Same is false, so result[g] = null. When
                // both are null, Same is true and nothing is stored.
                if (!Same(mine, outTopic)) result[g] = outTopic;
                if (outState is not null) state[g.ToString("D")] = outState;
            }
            catch (RemoteException r) when (r.Status != 401)
            {
                // A server refusal skips just this topic. A 401 is not caught and ends the whole
                // run.
                Refused(g, mine?.Title, r.Code, r.Message);
                // The old base is carried over so the next run still compares against it. A topic
                // without a base gets no state entry.
                if (known is not null) state[g.ToString("D")] = known.DeepClone();
            }
        }

        // This count includes removals, since removals are stored in result as nulls.
        _changedHere = result.Count;
        // Topics whose title no event gave take it from the result or from here
        foreach (var (key, o) in _others.ToList())
            if (o.Title == null && Guid.TryParse(key, out var g))
                _others[key] = (o.Who, (result.TryGetValue(g, out var r) ? r?.Title : null) ?? local.GetValueOrDefault(g)?.Title, o.What);

        // The report lists at most 30 topics that others edited, each with its labels in ordinal
        // order.
        var report = new JsonObject
        {
            ["changedHere"] = _changedHere, ["added"] = _added, ["removed"] = _removed,
            ["created"] = _created, ["updated"] = _updated, ["comments"] = _comments,
            ["viewpoints"] = _viewpoints, ["deleted"] = _deleted, ["conflicts"] = _conflicts,
            ["refused"] = _refused,
            ["byOthers"] = new JsonArray(_others.Values.Take(30).Select(o => new JsonObject
                { ["who"] = o.Who, ["title"] = o.Title,
                  ["what"] = new JsonArray(o.What.Order(StringComparer.Ordinal).Select(x => (JsonNode?)x).ToArray()) }).ToArray()),
            ["first"] = fresh,
        };
        // Becomes `previous` for the next run, which checks server, project and account before
        // trusting it. Rules the server omits get defaults: comments viewer, close author,
        // resolveNeedsComment true.
        var newState = new JsonObject
        {
            ["server"] = serverUrl, ["project"] = _project, ["account"] = _me,
            ["name"] = (string?)account["name"],
            ["last"] = last,
            ["syncedAt"] = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["role"] = role,
            ["isAdmin"] = account["isAdmin"]?.DeepClone(),
            ["rules"] = new JsonObject
            {
                ["comments"] = (string?)rules["comments"] ?? "viewer",
                ["close"] = (string?)rules["close"] ?? "author",
                ["resolveNeedsComment"] = rules["resolveNeedsComment"] is JsonValue rv && rv.TryGetValue<bool>(out var rn) ? rn : true,
                ["main"] = (string?)rules["main"], ["issueTags"] = (string?)rules["issueTags"],
            },
            ["people"] = people,
            ["extensions"] = extensions.Ok ? Extensions(extensions.Json as JsonObject) : null,
            ["topics"] = state,
        };
        return new Outcome(result, newState, report);
    }

    /// <summary>
    /// Copies the server's value lists into the state under shorter keys, keeping only string
    /// items. A key the server omits is left out.
    /// </summary>
    private static JsonObject Extensions(JsonObject? e)
    {
        var o = new JsonObject();
        if (e is null) return o;
        foreach (var (from, key) in new[]
        {
            ("topic_type", "types"), ("topic_status", "statuses"), ("priority", "priorities"),
            ("topic_label", "labels"), ("stage", "stages"), ("users", "users"),
        })
            if (e[from] is JsonArray a)
                o[key] = new JsonArray(a.Select(x => (string?)x).OfType<string>().Select(x => (JsonNode?)x).ToArray());
        return o;
    }

    /// <summary>
    /// Records one journal event by another author under the event's topic, creating the entry with
    /// no title on first sight.
    /// </summary>
    private void Other(Guid g, string who, string type, JsonObject e)
    {
        var key = g.ToString("D");
        if (!_others.TryGetValue(key, out var o))
            _others[key] = o = (who, null, new HashSet<string>(StringComparer.Ordinal));
        // Event types fold into short labels, and the set keeps each label once, so five comment
        // events show as one "commented". A status change keeps the event's new value after
        // "status: ".
        o.What.Add(type switch
        {
            "topic_created" => "created",
            "topic_deleted" => "deleted",
            "comment_created" or "comment_deleted" or "comment_text_updated" => "commented",
            "status_updated" => "status: " + (string?)e["new"],
            "viewpoint_added" or "viewpoint_updated" or "viewpoint_removed" or "viewpoint_deleted" => "viewpoint",
            _ => "edited",
        });
        // A title change supplies the topic's title for the report; a later title event overwrites
        // an earlier one.
        if (type == "title_updated" && (string?)e["new"] is string title)
            _others[key] = (o.Who, title, o.What);
    }

    // MARK: One topic

    /// `known` holds the topic as it was at the last sync. Without it the topic is met for the first time, and the
    /// server's values are taken.
    private async Task<(BcfTopic Topic, JsonObject? State)> One(
        Guid g, BcfTopic? mine, JsonObject? known, bool there, bool changedThere, string role)
    {
        // Every branch returns the topic that should be here (null for none) together with its
        // next base (null for none).
        var path = $"{_bcf}/topics/{g:D}";
        if (!there)
        {
            if (mine == null) return (null!, null); // gone on both sides
            if (known != null) // it was deleted on the server
            {
                // A deletion on the server wins over any edits made to the topic here.
                _removed++;
                return (null!, null);
            }
            return await Create(g, mine, role); // created here
        }

        if (mine == null && known != null) // deleted here
        {
            // A 404 answer means the topic was already gone on the server, and it counts as a
            // deletion.
            var gone = await _server.ApiAsync(HttpMethod.Delete, path, null);
            if (gone.Ok || gone.Status == 404) { _deleted++; return (null!, null); }
            // The server kept it, so it comes back here
            var back = await Read(g, null) ?? throw Fail(gone, "");
            // A 403 is reported as delete_forbidden. The topic is counted as added because it
            // reappears here.
            Refused(g, (string?)back.Json["title"], gone.Status == 403 ? "delete_forbidden" : gone.Code, gone.Message);
            _added++;
            return (FromServer(back, null), Base(back));
        }

        // The topic is read only when the journal or its etag flagged it, or when there is no base
        // to compare with.
        var s = (changedThere || known == null) ? await Read(g, mine) : null;
        // Read returns null only on a 404. With no base either, the local topic is kept untouched
        // and gets no state, so the next run tries again.
        if (s == null && known == null) return (mine!, null);
        // New on the server: the topic is taken as the server has it. s is non-null here, because
        // the case with no read and no base has already returned.
        if (mine == null) { _added++; return (FromServer(s!, null), Base(s!)); }

        // With no base, no field counts as edited here, so the server's fields are taken. Only
        // comments and viewpoints the server lacks are pushed.
        var baseFields = (known?["base"] as JsonObject);
        var mineFields = FieldsOf(mine);
        // Fields edited here since the last sync. Example: base title B and local title A put
        // title in this list, whatever the server now holds.
        var difFields = baseFields == null ? new List<string>() :
            Fields.Where(f => !SameValue(mineFields[f], baseFields[f])).ToList();
        var baseComments = Guids(known?["comments"]);
        var baseViewpoints = Guids(known?["viewpoints"]);
        var sComments = s?.Comments;
        var sViewpoints = s?.Viewpoints;
        // Without a fresh read, the ids recorded in the base are taken as the server's.
        var serverCommentIds = sComments == null ? baseComments : sComments.Select(c => c.Guid).ToHashSet();
        var serverViewpointIds = sViewpoints == null ? baseViewpoints : sViewpoints.Select(v => v.Guid).ToHashSet();
        // Comments new here are in neither the base nor on the server. They are posted oldest
        // first, with date strings compared ordinally.
        var addComments = mine.Comments.Where(c =>
            !baseComments.Contains(c.Guid) && !serverCommentIds.Contains(c.Guid))
            .OrderBy(c => c.Date, StringComparer.Ordinal).ToList();
        var addViewpoints = mine.Viewpoints
            .Where(v => !baseViewpoints.Contains(v.Guid) && !serverViewpointIds.Contains(v.Guid)).ToList();
        // Comments deleted here are in the base, gone locally, and still on the server.
        var dropComments = baseComments.Where(c =>
            mine.Comments.All(x => x.Guid != c) && serverCommentIds.Contains(c)).ToList();
        var dropViewpoints = baseViewpoints.Where(v =>
            mine.Viewpoints.All(x => x.Guid != v) && serverViewpointIds.Contains(v)).ToList();

        // Nothing changed on either side, so the local topic and a copy of its base are kept
        // without any request.
        if (s == null && difFields.Count == 0 && addComments.Count == 0 && addViewpoints.Count == 0 &&
            dropComments.Count == 0 && dropViewpoints.Count == 0)
            return (mine, known?.DeepClone() as JsonObject);

        // Working copies of the local lists. They are adjusted as requests succeed or fail, then
        // merged with the server's lists.
        var withComments = mine.Comments.ToList();
        var withViewpoints = mine.Viewpoints.ToList();
        // Set when a post or delete succeeds. That changes the server's revision, so a fresh etag
        // is needed afterwards.
        var moved = false;

        // Viewpoints are posted first so that new comments can point at them.
        foreach (var v in addViewpoints)
        {
            var b = await _server.ApiAsync(HttpMethod.Post, path + "/viewpoints", ViewpointOut(v));
            // A 409 means the server already has the viewpoint and counts as success. On a 403 the
            // viewpoint is dropped here. On any other failure it stays here and is posted again
            // next run, since it is still in neither the base nor the server's ids.
            if (b.Ok || b.Status == 409) { _viewpoints++; moved = true; serverViewpointIds.Add(v.Guid); }
            else { Refused(g, mine.Title, b.Code, b.Message); if (b.Status == 403) withViewpoints.RemoveAll(x => x.Guid == v.Guid); }
        }
        foreach (var c in addComments)
        {
            var body = new JsonObject { ["guid"] = c.Guid.ToString("D"), ["comment"] = c.Text };
            // A comment links its viewpoint only if the server has it, including one posted just
            // above.
            if (c.Viewpoint is { } vg && serverViewpointIds.Contains(vg)) body["viewpoint_guid"] = vg.ToString("D");
            var b = await _server.ApiAsync(HttpMethod.Post, path + "/comments", body);
            // The server's copy of the posted comment replaces the local one, bringing the
            // server's author and date.
            if (b.Ok && b.Json is JsonObject co && CommentIn(co) is { } cm)
            { Replace(withComments, cm); _comments++; moved = true; serverCommentIds.Add(c.Guid); }
            else if (b.Status == 409) serverCommentIds.Add(c.Guid) /* already there */;
            else { Refused(g, mine.Title, b.Code, b.Message); if (b.Status == 403) withComments.RemoveAll(x => x.Guid == c.Guid); }
        }
        // A 404 counts as already deleted. On any other failure the comment is put back from the
        // server, reading the topic once if it was not yet read.
        foreach (var c in dropComments)
        {
            var b = await _server.ApiAsync(HttpMethod.Delete, $"{path}/comments/{c:D}", null);
            if (b.Ok || b.Status == 404)
            {
                moved = true;
                serverCommentIds.Remove(c);
                continue;
            }
            Refused(g, mine.Title, b.Code, b.Message);
            s ??= await Read(g, mine);
            if (s?.Comments.FirstOrDefault(cm => cm.Guid == c) is { } kept) withComments.Add(kept);
        }
        // Same handling as for comments: a 404 counts as done, and a refused delete puts the
        // viewpoint back from the server.
        foreach (var v in dropViewpoints)
        {
            var b = await _server.ApiAsync(HttpMethod.Delete, $"{path}/viewpoints/{v:D}", null);
            if (b.Ok || b.Status == 404)
            {
                moved = true;
                serverViewpointIds.Remove(v);
                continue;
            }
            Refused(g, mine.Title, b.Code, b.Message);
            s ??= await Read(g, mine);
            if (s?.Viewpoints.FirstOrDefault(x => x.Guid == v) is { } kept) withViewpoints.Add(kept);
        }
        // Merges with the server's lists. Server comments overwrite same-guid ones here, new
        // server viewpoints are added, and items from the base that the server no longer has are
        // removed here.
        if (s != null)
        {
            // What the server has is taken unless it was dropped here; what the server no longer has is dropped
            foreach (var c in s.Comments)
                if (!dropComments.Contains(c.Guid)) Replace(withComments, c);
            // A comment is removed only when it is in the base and absent from the server both by
            // tracked id and by the read. A comment posted during this run is therefore kept.
            withComments.RemoveAll(c => baseComments.Contains(c.Guid) && !serverCommentIds.Contains(c.Guid) &&
                s.Comments.All(x => x.Guid != c.Guid));
            foreach (var v in s.Viewpoints)
                if (!dropViewpoints.Contains(v.Guid) && withViewpoints.All(x => x.Guid != v.Guid))
                    withViewpoints.Add(v);
            withViewpoints.RemoveAll(v => baseViewpoints.Contains(v.Guid) && !serverViewpointIds.Contains(v.Guid) &&
                s.Viewpoints.All(x => x.Guid != v.Guid));
        }
        // The topic is re-read so that the PATCH carries the revision after those posts and
        // deletes, not the one from before them.
        if (moved && difFields.Count > 0)
            s = await Read(g, mine) ?? s; // a comment or another viewpoint already changed the revision
        // Without a read, the base's JSON and etag describe the server as last seen.
        var json = s?.Json ?? (JsonObject)known!["base"]!.DeepClone();
        var etag = s?.ETag ?? (string?)known?["etag"];
        var applied = new List<string>();
        if (difFields.Count > 0)
        {
            // Only fields edited here that the server does not already hold are sent. Example:
            // local title A, base B, server A, so title is left out of the body.
            var body = new JsonObject();
            foreach (var f in difFields)
                if (!SameValue(mineFields[f], json[f])) body[f] = mineFields[f]?.DeepClone();
            // On a 412 the topic is re-read and the body rebuilt against the new revision. Fields
            // edited here still win, fields edited only on the server are kept, and the loop ends
            // once the body is empty.
            for (var attempt = 0; body.Count > 0; attempt++)
            {
                var r = await _server.ApiAsync(HttpMethod.Patch, $"{_atrium}/topics/{g:D}", body, etag);
                // The PATCH answer becomes the new JSON; the old etag is kept if the answer
                // carries none.
                if (r.Ok && r.Json is JsonObject bj) { json = bj; etag = r.ETag ?? etag; _updated++; break; }
                if (r.Status != 412 || attempt >= Retries)
                {
                    Refused(g, mine.Title, r.Code, r.Message);
                    // For these codes the local values are kept here while the base keeps the
                    // server's, so the fields count as edited again next run. For other refusals
                    // the server's values replace them here.
                    if (r.Code is "comment_required" or "bad_request" or "changed") applied.AddRange(body.Select(kv => kv.Key));
                    break;
                }
                _conflicts++;
                // A 404 on the re-read stops the retries, keeping what was last read.
                var again = await Read(g, mine);
                if (again == null) break;
                json = again.Json; etag = again.ETag;
                body = new JsonObject();
                foreach (var f in difFields)
                    if (!SameValue(mineFields[f], json[f])) body[f] = mineFields[f]?.DeepClone();
            }
        }
        else if (moved)
        {
            // Picks up the revision after the comment or viewpoint changes.
            var again = await Read(g, mine);
            if (again != null) { json = again.Json; etag = again.ETag; }
        }

        // Fields come from the server JSON with local fallbacks, and the merged comments are
        // sorted by date string.
        var outTopic = FromServer(new ServerTopic(json, etag, [], []), mine) with
        {
            Comments = withComments.OrderBy(c => c.Date, StringComparer.Ordinal).ToList(), Viewpoints = withViewpoints,
        };
        if (applied.Count > 0) outTopic = WithFields(outTopic, mineFields, applied);
        // The base records the ids tracked as being on the server this run. A comment or viewpoint
        // refused here is left out, so it is tried again next run.
        var outState = new JsonObject
        {
            ["etag"] = etag, ["base"] = Writable(json),
            ["comments"] = new JsonArray(serverCommentIds.OrderBy(x => x).Select(x => (JsonNode?)x.ToString("D")).ToArray()),
            ["viewpoints"] = new JsonArray(serverViewpointIds.OrderBy(x => x).Select(x => (JsonNode?)x.ToString("D")).ToArray()),
        };
        return (outTopic, outState);
    }

    private async Task<(BcfTopic Topic, JsonObject? State)> Create(Guid g, BcfTopic mine, string role)
    {
        // A viewer sends no request. The topic stays here without a base, so every run refuses it
        // again.
        if (role == "viewer")
        {
            Refused(g, mine.Title, "forbidden", "Your role in this project (Viewer) does not create issues.");
            return (mine, null);
        }
        var fields = FieldsOf(mine);
        fields["guid"] = g.ToString("D");
        // Empty fields are left out of the creation request.
        foreach (var f in Fields)
            if (fields[f] == null) fields.Remove(f);
        var a = await _server.ApiAsync(HttpMethod.Post, _bcf + "/topics", fields);
        // If creation fails, the topic is kept here without a base, so it is created again on a
        // later run.
        if (!a.Ok || a.Json is not JsonObject created)
        {
            Refused(g, mine.Title, a.Code, a.Message);
            return (mine, null);
        }
        _created++;
        var path = $"{_bcf}/topics/{g:D}";
        var viewpointIds = new HashSet<Guid>();
        var commentIds = new HashSet<Guid>();
        var comments = mine.Comments.ToList();
        // Viewpoints are posted first so comments can link to them. A failed one is reported and
        // is not retried within this run.
        foreach (var v in mine.Viewpoints)
        {
            var b = await _server.ApiAsync(HttpMethod.Post, path + "/viewpoints", ViewpointOut(v));
            if (b.Ok) { viewpointIds.Add(v.Guid); _viewpoints++; }
            else Refused(g, mine.Title, b.Code, b.Message);
        }
        // Comments are posted oldest first. A refused one stays here and, being absent from the
        // new base, is posted again next run.
        foreach (var c in mine.Comments.OrderBy(x => x.Date, StringComparer.Ordinal))
        {
            var body = new JsonObject { ["guid"] = c.Guid.ToString("D"), ["comment"] = c.Text };
            if (c.Viewpoint is { } vg && viewpointIds.Contains(vg)) body["viewpoint_guid"] = vg.ToString("D");
            var b = await _server.ApiAsync(HttpMethod.Post, path + "/comments", body);
            if (b.Ok && b.Json is JsonObject co && CommentIn(co) is { } cm)
            { Replace(comments, cm); commentIds.Add(c.Guid); _comments++; continue; }
            Refused(g, mine.Title, b.Code, b.Message);
        }
        var etag = a.ETag;
        // Posting comments or viewpoints changes the revision, so the topic is fetched again for
        // its current JSON and etag. If that fetch fails, the creation answer is used.
        if (viewpointIds.Count > 0 || commentIds.Count > 0)
        {
            var t = await Get(path);
            if (t.Ok && t.Json is JsonObject q) { created = q; etag = t.ETag; }
        }
        var outTopic = FromServer(new ServerTopic(created, etag, [], []), mine) with
        {
            Comments = comments, Viewpoints = mine.Viewpoints,
        };
        var outState = new JsonObject
        {
            ["etag"] = etag, ["base"] = Writable(created),
            ["comments"] = new JsonArray(commentIds.OrderBy(x => x).Select(x => (JsonNode?)x.ToString("D")).ToArray()),
            ["viewpoints"] = new JsonArray(viewpointIds.OrderBy(x => x).Select(x => (JsonNode?)x.ToString("D")).ToArray()),
        };
        return (outTopic, outState);
    }

    private async Task<ServerTopic?> Read(Guid g, BcfTopic? mine)
    {
        var path = $"{_bcf}/topics/{g:D}";
        var a = await Get(path);
        // A 404 means the topic is gone and returns null; any other failure throws.
        if (a.Status == 404) return null;
        var t = a.Ok && a.Json is JsonObject o ? o : throw Fail(a, "");
        var comments = new List<BcfComment>();
        var c = await Get(path + "/comments");
        // A failed comments or viewpoints request leaves that list empty rather than failing the
        // read.
        if (c.Ok && c.Json is JsonArray ca)
            comments.AddRange(ca.OfType<JsonObject>().Select(CommentIn).OfType<BcfComment>());
        var viewpoints = new List<BcfViewpoint>();
        var v = await Get(path + "/viewpoints");
        if (v.Ok && v.Json is JsonArray va)
            foreach (var vj in va.OfType<JsonObject>())
            {
                // Viewpoint entries without a parsable guid are skipped.
                if (!Guid.TryParse((string?)vj["guid"], out var vg)) continue;
                // A viewpoint known here is kept as it is, without fetching it again
                if (mine?.Viewpoints.FirstOrDefault(x => x.Guid == vg) is { } kept) { viewpoints.Add(kept); continue; }
                viewpoints.Add(await ViewpointIn(vj, $"{path}/viewpoints/{vg:D}"));
            }
        return new ServerTopic(t, a.ETag, comments, viewpoints);
    }

    /// <summary>
    /// The base for a topic taken whole from the server, listing the comment and viewpoint ids that
    /// were read.
    /// </summary>
    private JsonObject Base(ServerTopic s) => new()
    {
        ["etag"] = s.ETag, ["base"] = Writable(s.Json),
        ["comments"] = new JsonArray(s.Comments.Select(c => c.Guid).Order().Select(x => (JsonNode?)x.ToString("D")).ToArray()),
        ["viewpoints"] = new JsonArray(s.Viewpoints.Select(v => v.Guid).Order().Select(x => (JsonNode?)x.ToString("D")).ToArray()),
    };

    // Reading

    /// <summary>The synced fields of a topic here, an empty text or list counting as none.</summary>
    public static JsonObject FieldsOf(BcfTopic t) => new()
    {
        ["title"] = t.Title,
        ["description"] = Text(t.Description),
        ["topic_type"] = Text(t.Type), ["topic_status"] = Text(t.Status), ["priority"] = Text(t.Priority),
        ["assigned_to"] = Text(t.AssignedTo), ["due_date"] = Text(t.DueDate), ["stage"] = Text(t.Stage),
        ["labels"] = t.Labels.Count > 0 ? new JsonArray(t.Labels.Select(l => (JsonNode?)l).ToArray()) : null,
        ["reference_links"] = t.Links.Count > 0 ? new JsonArray(t.Links.Select(l => (JsonNode?)l).ToArray()) : null,
    };

    /// <summary>
    /// Blank or whitespace-only text counts as no value.
    /// </summary>
    private static string? Text(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Only the synced fields and the server's own stamps, so that an unknown field is neither remembered nor
    /// written back.
    /// </summary>
    private static JsonObject Writable(JsonObject topic)
    {
        // Scalar fields keep only non-empty strings and list fields only non-empty arrays.
        // Anything else is stored as null.
        var o = new JsonObject();
        foreach (var f in Fields)
            o[f] = !IsList(f) ? (topic[f] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null) :
                (topic[f] is JsonArray a && a.Count > 0 ? a.DeepClone() : null);
        // Server stamps are remembered too. They are not among Fields, so they never enter a
        // comparison or a PATCH body.
        foreach (var key in new[] { "creation_date", "creation_author", "modified_date", "modified_author", "server_assigned_id" })
            if (topic[key] is JsonValue v && v.TryGetValue<string>(out var s)) o[key] = s;
        return o;
    }

    /// <summary>Whether two values are equal, an empty text or list counting as none.</summary>
    public static bool SameValue(JsonNode? a, JsonNode? b)
    {
        // Example: "" equals null, [] equals a missing field, and "a" does not equal ["a"].
        a = Norm(a);
        b = Norm(b);
        return a is null || b is null ? a is null && b is null : JsonNode.DeepEquals(a, b);
    }

    /// <summary>
    /// An empty string or empty array becomes null; other values, numbers included, pass through
    /// unchanged.
    /// </summary>
    internal static JsonNode? Norm(JsonNode? n) => n switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s.Length == 0 ? null : n,
        JsonArray a when a.Count == 0 => null,
        _ => n,
    };

    private static BcfTopic FromServer(ServerTopic s, BcfTopic? mine)
    {
        var j = s.Json;
        // Reads a non-empty string field; anything else gives null.
        string? T(string k) => j[k] is JsonValue v && v.TryGetValue<string>(out var x) && x.Length > 0 ? x : null;
        var labels = j["labels"] is JsonArray la
            ? la.Select(x => (string?)x).OfType<string>().Where(x => x.Length > 0).ToList() : [];
        var links = j["reference_links"] is JsonArray lk
            ? lk.Select(x => (string?)x).OfType<string>().Where(x => x.Length > 0).ToList() : [];
        // A missing guid, title or creation stamp falls back to the local topic, then to a new
        // guid, empty text, or the current time. The server's comments and viewpoints are used
        // unless that list is empty and a local topic exists.
        return new BcfTopic(Bcf.ParseGuid(T("guid")) ?? mine?.Guid ?? Guid.NewGuid(),
            T("title") ?? mine?.Title ?? "", T("description"), T("topic_type"), T("topic_status"), T("priority"),
            j["index"] is JsonValue nv && nv.TryGetValue<int>(out var n) ? n : mine?.Index,
            T("creation_date") ?? mine?.CreationDate ?? Bcf.Now(), T("creation_author") ?? mine?.CreationAuthor ?? "",
            T("modified_date"), T("modified_author"), T("assigned_to"), T("due_date"), T("stage"),
            labels, s.Comments.Count > 0 || mine == null ? s.Comments : mine.Comments,
            s.Viewpoints.Count > 0 || mine == null ? s.Viewpoints : mine.Viewpoints,
            links.Count > 0 ? links : null);
    }

    /// <summary>
    /// Writes the given field values back onto a topic. A null title keeps the old title, while the
    /// other text fields become null.
    /// </summary>
    private static BcfTopic WithFields(BcfTopic t, JsonObject fields, IEnumerable<string> keys)
    {
        foreach (var f in keys)
        {
            var v = fields[f] is JsonValue n && n.TryGetValue<string>(out var s) ? s : null;
            t = f switch
            {
                "title" => t with { Title = v ?? t.Title },
                "description" => t with { Description = v },
                "topic_type" => t with { Type = v },
                "topic_status" => t with { Status = v },
                "priority" => t with { Priority = v },
                "assigned_to" => t with { AssignedTo = v },
                "due_date" => t with { DueDate = v },
                "stage" => t with { Stage = v },
                "labels" => t with { Labels = Bcf.Strings(fields[f])! },
                "reference_links" => t with { ReferenceLinks = Bcf.Strings(fields[f]) is { Count: > 0 } l ? l : null },
                _ => t,
            };
        }
        return t;
    }

    /// <summary>
    /// A comment without a parsable guid gives null and is dropped. A missing date, author or text
    /// gets a default.
    /// </summary>
    private static BcfComment? CommentIn(JsonObject c)
    {
        if (!Guid.TryParse((string?)c["guid"], out var g)) return null;
        return new BcfComment(g, (string?)c["date"] ?? Bcf.Now(), (string?)c["author"] ?? "",
            (string?)c["comment"] ?? "", Bcf.ParseGuid((string?)c["viewpoint_guid"]),
            (string?)c["modified_date"], (string?)c["modified_author"]);
    }

    /// <summary>
    /// Replaces the comment with the same guid, or appends it when none has that guid.
    /// </summary>
    private static void Replace(List<BcfComment> list, BcfComment c)
    {
        var i = list.FindIndex(x => x.Guid == c.Guid);
        if (i >= 0) list[i] = c; else list.Add(c);
    }

    private static JsonObject Xyz(BcfPoint p) => new() { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z };

    /// <summary>
    /// A missing coordinate reads as 0; a node that is not an object gives null.
    /// </summary>
    private static BcfPoint? Point(JsonNode? n) =>
        n is JsonObject o ? new BcfPoint(Json.Number(o["x"]) ?? 0, Json.Number(o["y"]) ?? 0, Json.Number(o["z"]) ?? 0) : null;

    /// <summary>
    /// Builds the body for posting a viewpoint. Lines, clipping planes and components are written
    /// only when there is a camera, and the aspect ratio defaults to 1.5.
    /// </summary>
    public static JsonObject ViewpointOut(BcfViewpoint v)
    {
        var o = new JsonObject { ["guid"] = v.Guid.ToString("D") };
        if (v.Index is { } i) o["index"] = i;
        if (v.Camera is { } cam)
        {
            var c = new JsonObject
            {
                ["camera_view_point"] = Xyz(cam.ViewPoint), ["camera_direction"] = Xyz(cam.Direction),
                ["camera_up_vector"] = Xyz(cam.Up), ["aspect_ratio"] = cam.AspectRatio ?? 1.5,
            };
            // Only the value of the chosen projection is written, under the matching camera key.
            if (cam.Perspective) { c["field_of_view"] = cam.FieldOfView; o["perspective_camera"] = c; }
            else { c["view_to_world_scale"] = cam.ViewToWorldScale; o["orthogonal_camera"] = c; }
            if (v.Lines.Count > 0)
                o["lines"] = new JsonArray(v.Lines.Select(l => (JsonNode?)new JsonObject
                    { ["start_point"] = Xyz(l.Start), ["end_point"] = Xyz(l.End) }).ToArray());
            if (v.ClippingPlanes.Count > 0)
                o["clipping_planes"] = new JsonArray(v.ClippingPlanes.Select(p => (JsonNode?)new JsonObject
                    { ["location"] = Xyz(p.Location), ["direction"] = Xyz(p.Direction) }).ToArray());
            o["components"] = new JsonObject
            {
                ["selection"] = new JsonArray(v.Selection.Select(s => (JsonNode?)new JsonObject { ["ifc_guid"] = s }).ToArray()),
                ["visibility"] = new JsonObject
                {
                    ["default_visibility"] = v.DefaultVisibility,
                    ["exceptions"] = new JsonArray(v.Exceptions.Select(s => (JsonNode?)new JsonObject { ["ifc_guid"] = s }).ToArray()),
                },
            };
        }
        // The type is jpg when the bytes start with FF D8, the JPEG start marker, and png
        // otherwise.
        if (v.Snapshot is { Length: > 0 } snap)
            o["snapshot"] = new JsonObject
            {
                ["snapshot_type"] = snap.Length > 3 && snap[0] == 0xFF && snap[1] == 0xD8 ? "jpg" : "png",
                ["snapshot_data"] = Convert.ToBase64String(snap),
            };
        return o;
    }

    /// <summary>Reads a viewpoint from the server, with its selection, visibility and snapshot.</summary>
    private async Task<BcfViewpoint> ViewpointIn(JsonObject vj, string path)
    {
        var guid = Bcf.ParseGuid((string?)vj["guid"]) ?? Guid.NewGuid();
        BcfCamera? camera = null;
        // The perspective camera wins when both are present, and a camera needs both a view point
        // and a direction. Defaults are up (0,0,1), field of view 60 and scale 10.
        if (vj["perspective_camera"] is JsonObject pc && Point(pc["camera_view_point"]) is { } vp &&
            Point(pc["camera_direction"]) is { } dir)
            camera = new BcfCamera(true, vp, dir, Point(pc["camera_up_vector"]) ?? new BcfPoint(0, 0, 1),
                Json.Number(pc["field_of_view"]) ?? 60, 10, Json.Number(pc["aspect_ratio"]));
        else if (vj["orthogonal_camera"] is JsonObject oc && Point(oc["camera_view_point"]) is { } ov &&
            Point(oc["camera_direction"]) is { } od)
            camera = new BcfCamera(false, ov, od, Point(oc["camera_up_vector"]) ?? new BcfPoint(0, 0, 1),
                60, Json.Number(oc["view_to_world_scale"]) ?? 10, Json.Number(oc["aspect_ratio"]));

        // Lines and clipping planes missing either point are skipped.
        var lines = (vj["lines"] as JsonArray ?? []).OfType<JsonObject>().Select(l =>
            Point(l["start_point"]) is { } a && Point(l["end_point"]) is { } b ? new BcfLine(a, b) : null)
            .OfType<BcfLine>().ToList();
        var planes = (vj["clipping_planes"] as JsonArray ?? []).OfType<JsonObject>().Select(p =>
            Point(p["location"]) is { } l && Point(p["direction"]) is { } d ? new BcfClippingPlane(l, d) : null)
            .OfType<BcfClippingPlane>().ToList();

        var selection = new List<string>();
        var exceptions = new List<string>();
        var defaultVisibility = true;
        // Selection and visibility are fetched only for viewpoints with a camera. If a fetch
        // fails, everything stays visible with no exceptions.
        if (camera != null)
        {
            var s = await Get(path + "/selection");
            if (s.Ok && s.Json?["selection"] is JsonArray sa)
                selection = sa.OfType<JsonObject>().Select(x => (string?)x["ifc_guid"]).OfType<string>().ToList();
            var vis = await Get(path + "/visibility");
            if (vis.Ok && vis.Json?["visibility"] is JsonObject vo)
            {
                var ex = vo["exceptions"] as JsonArray ?? [];
                exceptions = ex.OfType<JsonObject>().Select(x => (string?)x["ifc_guid"]).OfType<string>().ToList();
                // A default visibility of false with no exceptions is read as true. Example: false
                // with [] gives true; false with one exception stays false.
                defaultVisibility = vo["default_visibility"] is JsonValue dv && dv.TryGetValue<bool>(out var d) ?
                    d || exceptions.Count == 0 : true;
            }
        }

        byte[]? snapshot = null;
        // The snapshot is downloaded as raw bytes only when the viewpoint announces one; a failed
        // download leaves it empty.
        if (vj["snapshot"] is JsonObject)
        {
            var p = await Get(path + "/snapshot", bytes: true);
            if (p.Ok) snapshot = p.Bytes;
        }

        return new BcfViewpoint(guid, camera, selection, defaultVisibility, exceptions, planes, lines, snapshot,
            Json.Number(vj["index"]) is { } ix ? (int?)ix : null);
    }

    // MARK: Comparison and rules

    private static HashSet<Guid> Guids(JsonNode? n) =>
        (n as JsonArray ?? []).Select(x => Bcf.ParseGuid((string?)x)).OfType<Guid>().ToHashSet();

    /// <summary>Whether two topics read alike.</summary>
    private static bool Same(BcfTopic? a, BcfTopic? b)
    {
        // Two nulls read alike; a null and a topic do not.
        if (a is null || b is null) return a is null && b is null;
        // Compares the titles and the topics' JSON forms.
        return a.Title == b.Title && JsonNode.DeepEquals(a.ToJson(true), b.ToJson(true));
    }
}
