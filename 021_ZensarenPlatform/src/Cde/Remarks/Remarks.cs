using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Cde.Remarks;

/// <summary>A remark is an <c>ZensarenRemark</c> entity: a BCF topic with its comment stream and zero or more
/// viewpoints. <see cref="GuidOf"/> is its BCF identity, so exporting and re-importing what the program itself
/// made changes nothing.</summary>
public static class Remarks {
    public const string Class = "ZensarenRemark";

    public static readonly string[] Statuses = ["Open", "In progress", "Resolved", "Closed"];
    public static readonly string[] Types = ["Issue", "Clash", "Request", "Remark", "Question"];
    public static readonly string[] Priorities = ["Low", "Normal", "High", "Critical"];

    /// <summary>Is it an open one? Anything but Closed is.</summary>
    public static bool IsOpen(string status)
        => !string.Equals(status, "Closed", StringComparison.OrdinalIgnoreCase);

    public static string IdOf(Guid guid) => GlobalId.FromGuid(guid);

    /// <summary>The GUID of a remark: the one carried along, with the one of the entity as a fall-back.</summary>
    public static Guid GuidOf(Entity e)
        => Bcf.ParseGuid(e.Str("guid")) ?? (GlobalId.IsValid(e.Id) ? GlobalId.ToGuid(e.Id) : Guid.NewGuid());

    /// <summary>A remark's BCF form, comments and viewpoint ids.</summary>
    public static BcfTopic Read(Entity e) => BcfTopic.From(GuidOf(e), e.Name, e.Attrs);

    /// <summary>A BCF form as the entity it is stored as, snapshots included.</summary>
    public static Entity ToEntity(BcfTopic t) => new(IdOf(t.Guid), Class, t.Title, t.ToJson(includeSnapshots: true), null);

    public static List<BcfTopic> All(IModelView m) => m.OfClass(Class).Select(Read).ToList();

    /// <summary>Takes the snapshots out of the viewpoints of a remark's properties.</summary>
    public static void Strip(Entity e, JsonObject props) {
        // Only remark entities are touched, and only when their properties hold a "viewpoints"
        // array.
        if (e.Class != Class || props["viewpoints"] is not JsonArray viewpoints) return;
        foreach (var vp in viewpoints.OfType<JsonObject>()) vp.Remove("snapshot");
    }

    // ---- commands ------------------------------------------------------------------------------

    public static void Register(IModuleRegistry r) {
        r.Class(new ClassDescriptor("ZensarenRemark", "Remark", [], "#888888", "resource", false));
        r.Command("remarks.create", "New remark", (ctx, a) => {
            var title = ((string?)a["title"])?.Trim();
            if (string.IsNullOrEmpty(title)) throw new CommandException("A remark has a title.");
            var now = Bcf.Now();
            var guid = Bcf.ParseGuid((string?)a["guid"]) ?? Guid.NewGuid();
            // The entity id is derived from the GUID, so a second remark with the same GUID would
            // collide with the first.
            if (ctx.Model.Get(IdOf(guid)) is not null) throw new CommandException("There is a remark with this GUID already.");
            var viewpoints = BcfViewpoint.From(a["viewpoint"]) is { } vp ? [vp] : new List<BcfViewpoint>();
            var t = Apply(new(guid, title, null, "Issue", "Open", "Normal", null,
                              now, Author(a), null, null, null, null, null, [], [], viewpoints, null), a);
            // place it where it was made: on its sheet, or in the view it was taken at
            var docs = DocumentsAt(ctx.Model, (string?)a["sheetId"], (string?)a["viewId"]);
            // Only non-empty results are merged, so a remark made nowhere in particular keeps the
            // links Apply gave it.
            if (docs is { Count: > 0 })
                t = t with { ReferenceLinks = Bcf.WithDocuments(t.Links, [.. t.Documents, .. docs]) };
            ctx.Add(ToEntity(t));
            return new JsonObject { ["id"] = IdOf(guid), ["guid"] = guid.ToString("D") };
        });
        r.Command("remarks.update", "Edit remark", (ctx, a) => {      // description, title, status …
            var e = Require(ctx.Model, (string?)a["id"]);
            var t = Apply(Read(e), a) with { ModifiedDate = Bcf.Now(), ModifiedAuthor = Author(a) };
            ctx.Replace(ToEntity(t));
            return t.ToJson(includeSnapshots: false);
        });
        r.Command("remarks.comment", "Comment", (ctx, a) => {
            var e = Require(ctx.Model, (string?)a["id"]);
            var text = ((string?)a["text"])?.Trim();
            if (string.IsNullOrEmpty(text)) throw new CommandException("A comment has a text.");
            var t = Read(e);
            var vp = t.Viewpoints.ToList();
            var newVp = BcfViewpoint.From(a["viewpoint"]);      // a new one comes along with its comment
            var vpId = Bcf.ParseGuid((string?)a["viewpointGuid"]);
            // A viewpoint sent with the comment is added to the remark and takes precedence over
            // any viewpoint GUID given.
            if (newVp is not null) { vp.Add(newVp); vpId = newVp.Guid; }
            // A viewpoint GUID that names none of the remark's viewpoints is dropped, so a comment
            // never points at a viewpoint the topic does not have.
            if (vpId is { } g && vp.All(v => v.Guid != g)) vpId = null;
            var c = new BcfComment(Guid.NewGuid(), Bcf.Now(), Author(a), text, vpId, null, null);
            ctx.Replace(ToEntity(t with {
                Comments = [.. t.Comments, c],
                Viewpoints = vp,
                ModifiedDate = c.Date,
                ModifiedAuthor = c.Author,
            }));
            return c.ToJson();
        });
        r.Command("remarks.addViewpoint", "Remark viewpoint", (ctx, a) => {
            var e = Require(ctx.Model, (string?)a["id"]);
            var vp = BcfViewpoint.From(a["viewpoint"]) ?? throw new CommandException("The viewpoint is missing.");
            var t = Read(e);
            var vps = t.Viewpoints.ToList();
            // Replacing needs "replace" to be a JSON true and at least one viewpoint; otherwise
            // the new viewpoint is appended.
            if (a["replace"] is JsonValue v1 && v1.TryGetValue<bool>(out var replace) && replace && vps.Count > 0) {
                // Only the first viewpoint is replaced, and comments that pointed at it are moved
                // to the new GUID so none is left dangling.
                var old = vps[0].Guid;            // the current view takes over the old one's comments
                vps[0] = vp;
                t = t with { Comments = t.Comments.Select(c =>
                    c.Viewpoint is { } g && g == old ? c with { Viewpoint = vp.Guid } : c).ToList() };
            } else vps.Add(vp);
            ctx.Replace(ToEntity(t with { Viewpoints = vps, ModifiedDate = Bcf.Now(), ModifiedAuthor = Author(a) }));
            return new JsonObject { ["guid"] = vp.Guid.ToString("D") };
        });
        r.Command("remarks.delete", "Delete remark", (ctx, a) => {
            // Takes either an "ids" array or a single "id"; a missing id fails in Require with a
            // command error.
            var ids = a["ids"] as JsonArray ?? new JsonArray((JsonNode?)(string?)a["id"]);
            // Any unknown or non-remark id stops the command with a command error, partway through
            // the list.
            foreach (var id in ids.Select(x => (string?)x).OfType<string>()) ctx.Remove(Require(ctx.Model, id).Id);
            return null;
        });
        r.Query("remarks.list", (q, a) => {
            var remarks = All(q.Model).Select(t => {
                // Snapshots stay out of the list; they are fetched one at a time through
                // remarks.snapshot.
                var j = t.ToJson(includeSnapshots: false);
                j["id"] = IdOf(t.Guid);
                j["title"] = t.Title;
                j["open"] = IsOpen(t.Status);
                j["referenceLinks"] = new JsonArray([.. t.Links.Select(x => (JsonNode)x)]);
                j["documents"] = new JsonArray([.. t.Documents.Select(x => (JsonNode)x)]);
                return j;
            }).ToArray();
            return new JsonObject {
                ["remarks"] = new JsonArray(remarks),
                ["statuses"] = new JsonArray([.. Statuses.Select(s => (JsonNode)s)]),
                ["types"] = new JsonArray([.. Types.Select(s => (JsonNode)s)]),
                ["priorities"] = new JsonArray([.. Priorities.Select(s => (JsonNode)s)]),
            };
        });
        // What a remark can be about, and what it is about when made at the given sheet or view.
        r.Query("remarks.documents", (q, a) =>
            new JsonObject { ["documents"] = new JsonArray([.. DocumentChoices(q.Model).Select(d => d.ToJson())]),
                             ["at"] = new JsonArray([.. DocumentsAt(q.Model, (string?)a["sheetId"], (string?)a["viewId"]).Select(d => (JsonNode)d)]) });
        r.Query("remarks.snapshot", (q, a) => {
            var t = Read(Require(q.Model, (string?)a["id"]));
            var g = Bcf.ParseGuid((string?)a["guid"]);
            // Without a GUID the first viewpoint is used; the data is null when there is no such
            // viewpoint or its snapshot is empty.
            var vp = g is { } x ? t.Viewpoints.FirstOrDefault(v => v.Guid == x) : t.Viewpoints.FirstOrDefault();
            return new JsonObject { ["data"] = vp?.Snapshot is { Length: > 0 } p ? Convert.ToBase64String(p) : null };
        });
    }

    /// <summary>The remark with this id; anything else is a command error.</summary>
    private static Entity Require(IModelView m, string? id) =>
        m.Get(id ?? "") is { Class: Class } e ? e : throw new CommandException("There is no such remark.");

    /// <summary>
    /// A missing or blank author is written as "Zensaren".
    /// </summary>
    private static string Author(JsonObject a) => ((string?)a["author"])?.Trim() is { Length: > 0 } n ? n : "Zensaren";

    /// <summary>The fields given in <paramref name="a"/>, applied to a BCF form. A field given empty is cleared;
    /// one that is absent keeps its value.</summary>
    private static BcfTopic Apply(BcfTopic t, JsonObject a) {
        // Absent key: keep the default. Present but null, blank or whitespace: null, which clears
        // the field. Otherwise the trimmed text.
        string? S(string k, string? d) => a.ContainsKey(k) ? ((string?)a[k])?.Trim() is { Length: > 0 } s ? s : null : d;
        return t with {
            Title = ((string?)a["title"])?.Trim() is { Length: > 0 } title ? title : t.Title,
            Description = S("description", t.Description),
            Type = S("type", t.Type),
            Status = S("status", t.Status),
            Priority = S("priority", t.Priority),
            AssignedTo = S("assignedTo", t.AssignedTo),
            DueDate = S("dueDate", t.DueDate),
            Stage = S("stage", t.Stage),
            Labels = a.ContainsKey("labels") ? Bcf.Strings(a["labels"]) : t.Labels,
            // The documents given are merged into the reference links; without them the links are taken as they are.
            ReferenceLinks = a.ContainsKey("documents")
                ? Bcf.WithDocuments(a.ContainsKey("referenceLinks") ? Bcf.Strings(a["referenceLinks"]) : t.Links,
                                    Bcf.Strings(a["documents"]))
                : a.ContainsKey("referenceLinks") ? Bcf.Strings(a["referenceLinks"]) : t.ReferenceLinks,
        };
    }

    /// <summary>What a remark can be about: a sheet, a document, the model itself.
    /// <see cref="Document"/> is the reference that is written down.</summary>
    public sealed record DocumentChoice(string Kind, string Id, string Label, string Document) {
        public JsonObject ToJson() => new() {
            ["kind"] = Kind, ["id"] = Id, ["label"] = Label, ["document"] = Document,
        };
    }

    /// <summary>Everything a remark can be about: each sheet, each document and the model.</summary>
    public static List<DocumentChoice> DocumentChoices(IModelView m) {
        var naming = Cde.Naming(m);
        var r = new List<DocumentChoice>();
        foreach (var s in m.OfClass("ZensarenSheet"))
            r.Add(new("sheet", s.Id, $"{s.Str("number")} {s.Name}".Trim(), naming.For(m, s)));
        foreach (var d in Documents.Documents.All(m))
            r.Add(new("document", d.Id, d.Name, Cde.DocumentName(m, naming, d)));
        // The model is always the last choice, whatever sheets and documents there are.
        r.Add(new("model", "model", "The model (IFC)", naming.ForModel()));
        return r;
    }

    /// <summary>What a remark made on a sheet or in a view is about, in BCF document-reference form: the
    /// sheet or document it was made on, and every sheet that shows the view.</summary>
    public static List<string> DocumentsAt(IModelView m, string? sheetId, string? viewId) {
        var r = new List<string>();
        var naming = Cde.Naming(m);
        // A sheet id names either a sheet or a document; an id of any other class adds nothing.
        if (sheetId is { Length: > 0 })
            if (m.Get(sheetId) is { Class: "ZensarenSheet" } s) r.Add(naming.For(m, s));
            else if (m.Get(sheetId) is { Class: "ZensarenDocument" } d) r.Add(Cde.DocumentName(m, naming, d));
        if (viewId is { Length: > 0 })
            // A view is about every sheet it is shown on.
            foreach (var s in m.OfClass("ZensarenSheet"))
                if (Sheets.Viewports(s).Any(v => v.ViewId == viewId)) r.Add(naming.For(m, s));
        // A sheet that is both the one the remark was made on and one showing the view appears
        // once; the names are compared ignoring case.
        return [.. r.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    public sealed record ImportResult(
        int Topics, int Added, int Updated, int Comments, int Viewpoints, string Version) {

        public JsonObject ToJson() => new() {
            ["topics"] = Topics, ["added"] = Added, ["updated"] = Updated,
            ["comments"] = Comments, ["viewpoints"] = Viewpoints, ["version"] = Version,
        };
    }

    /// <summary>A BCF transfer document as <c>ZensarenRemark</c> entities.</summary>
    public static ImportResult Import(IEdit edit, BcfFile file) {
        var added = 0; var updated = 0; var comments = 0; var viewpoints = 0;
        foreach (var t in file.Topics) {
            var existing = edit.Model.Get(IdOf(t.Guid));
            if (existing is not null && existing.Class == Class) {
                // The imported topic wins; comments and viewpoints only the existing remark has are kept.
                var current = Read(existing);
                // The imported comments come first and keep their order; existing comments with a
                // GUID not in the file follow.
                var merged = t.Comments.ToList();
                foreach (var c in current.Comments)
                    if (merged.All(x => x.Guid != c.Guid)) merged.Add(c);
                var mergedViewpoints = t.Viewpoints.ToList();
                foreach (var v in current.Viewpoints)
                    if (mergedViewpoints.All(x => x.Guid != v.Guid)) mergedViewpoints.Add(v);
                // A viewpoint without a picture keeps the one it had.
                for (var i = 0; i < mergedViewpoints.Count; i++)
                    if (mergedViewpoints[i].Snapshot is null) {
                        // Looked up by GUID among the existing remark's viewpoints, so a picture
                        // is only carried over to a viewpoint with the same GUID.
                        var had = current.Viewpoints.FirstOrDefault(v => v.Guid == mergedViewpoints[i].Guid)?.Snapshot;
                        if (had is not null) mergedViewpoints[i] = mergedViewpoints[i] with { Snapshot = had };
                    }
                edit.Replace(ToEntity(t with { Comments = merged, Viewpoints = mergedViewpoints }));
                updated++;
            } else if (existing is null) { edit.Add(ToEntity(t)); added++; }
            else continue;
            // The totals count what the file carried for each topic that was added or updated, not
            // the merged result.
            comments += t.Comments.Count;
            viewpoints += t.Viewpoints.Count;
        }
        return new(file.Topics.Count, added, updated, comments, viewpoints, file.Version);
    }

    public static BcfFile Export(IModelView m, JsonObject a) {
        var topics = All(m);
        IEnumerable<BcfTopic> sel = topics;
        if (a["ids"] is JsonArray ids) {
            // Ids in the list take precedence over "open"; an id that matches no remark is
            // ignored.
            var wanted = ids.Select(x => (string?)x).ToHashSet();
            sel = topics.Where(t => wanted.Contains(IdOf(t.Guid)));
        } else if (a["open"] is JsonValue v && v.TryGetValue<bool>(out var open) && open)
            sel = topics.Where(t => IsOpen(t.Status));

        // Any version other than "3.0", including none, gives "2.1".
        var version = (string?)a["version"] == "3.0" ? "3.0" : "2.1";
        // A topic that already carries an index keeps it; the others get their place in this
        // selection, so with three selected topics and none indexed they are numbered 0, 1 and 2.
        var list = sel.Select((t, i) => t.Index is not null ? t : t with { Index = i }).ToList();
        return new(version, list);
    }
}
