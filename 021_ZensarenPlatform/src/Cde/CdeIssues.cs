using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Cde;

/// <summary>
/// The register of issues: each issue a <c>ZensarenIssue</c> in
/// the project's collection: its number, name, date, revision, status, container, and the files
/// it issued. A revision of that issue is a delta over the same collection: another
/// <c>ZensarenIssue</c>, of the same <c>issueId</c>, with the next revision in order — never a
/// new number. The register is an index of the deliverables; the deliverables themselves live, as
/// bytes, in <c>issues/blobs/&lt;sha256&gt;</c>.
/// </summary>
public static class CdeIssues
{
    /// <summary>The register's class in the project's collection.</summary>
    public const string Class = "ZensarenIssue";

    /// <summary>
    /// One issue, as one revision of one. The type is kept as the entity recorded it, so it is the
    /// history's: <see cref="Number"/> is the issue's whatever the revision, and <see cref="Of"/> —
    /// the remembered <c>issueId</c> — is this revision's <see cref="IssueId"/>, for a record
    /// written before the attribute. <see cref="Version"/> is the format version recorded on the
    /// entity itself: a record written before it was versioned carries none.
    /// </summary>
    public sealed record Issue(
        string Id, int Number, string Name, string At, string Revision, string Status, string Container,
        string? Folder, string? Note, IReadOnlyList<IssuedFile> Files, int? Version, string? Of = null)
    {
        /// <summary>The issue this is a revision of: its own <see cref="Id"/> for an original.</summary>
        public string IssueId => Of ?? Id;

        /// <summary>
        /// issueId is always written, even for an original, where it equals the id. This differs
        /// from the stored entity, which carries it only for revisions.
        /// </summary>
        public JsonObject ToJson() => new()
        {
            ["id"] = Id, ["number"] = Number, ["name"] = Name, ["at"] = At, ["revision"] = Revision,
            ["status"] = Status, ["container"] = Container, ["folder"] = Folder, ["note"] = Note,
            ["version"] = Version, ["issueId"] = IssueId,
            ["files"] = new JsonArray(Files.Select(f => (JsonNode)f.ToJson()).ToArray())
        };

        /// <summary>The sheets this issue issued (by their ids — exactly those that have one).</summary>
        public IEnumerable<string> Sheets => Files.Where(f => f.SheetId != null).Select(f => f.SheetId!).Distinct();

        /// <summary>The document keys this issue covers — <c>sheet:&lt;id&gt;</c>, <c>document:&lt;id&gt;</c> or <c>model</c>.</summary>
        public SortedSet<string> DocumentKeys => new(Files.Select(f =>
            f.SheetId is not null ? "sheet:" + f.SheetId :
            f.DocumentId is not null ? "document:" + f.DocumentId :
            f.Kind == "ifc" ? "model" : null!).OfType<string>(), StringComparer.Ordinal);
    }

    /// <summary>
    /// One issue: its number, and its every revision in order (original first). The number is the
    /// identity that never changes; the name is the first revision's — a revision may
    /// amend the note, but it does not rename what the issue issues.
    /// </summary>
    public sealed record Series(int Number, string IssueId, string Name, IReadOnlyList<Issue> Revisions)
    {
        /// <summary>The last revision of the series — what names the issue now (its folder, its label).</summary>
        public Issue Last => Revisions[^1];

        /// <summary>The latest revision: the highest of the series' own revisions.</summary>
        public string LastRevision => Revisions.Select(r => r.Revision).Aggregate((best, r) => CdeRevisions.Compare(r, best) > 0 ? r : best);

        /// <summary>
        /// Container, status and documents come from the last revision by date. lastRevision is the
        /// highest by the revision rule, and the two can differ.
        /// </summary>
        public JsonObject ToJson() => new()
        {
            ["number"] = Number, ["issueId"] = IssueId, ["name"] = Name, ["lastRevision"] = LastRevision,
            ["lastId"] = Last.Id, ["container"] = Last.Container, ["status"] = Last.Status,
            ["revisions"] = new JsonArray(Revisions.Select(r => (JsonNode)r.Revision).ToArray()),
            ["documents"] = new JsonArray(Last.DocumentKeys.Select(k => (JsonNode)k).ToArray())
        };
    }

    /// <summary>Read one register item (tolerantly — a missing or mistyped attribute reads as its empty).</summary>
    public static Issue Read(Entity e)
    {
        // Items that do not read as a file are dropped by OfType rather than failing the whole
        // record.
        var files = e.Attrs["files"] is JsonArray a
            ? a.Select(IssuedFile.From).OfType<IssuedFile>().ToList()
            : new List<IssuedFile>();
        // A missing number reads as its empty and is cast to an int. The issueId is kept only when
        // it names another entity: an empty one, or one equal to the entity's own id, means an
        // original, so Of stays null and IssueId falls back to Id.
        return new Issue(e.Id, (int)e.Num("number"), e.Name, e.Str("at") ?? "", e.Str("revision") ?? "",
            e.Str("status") ?? "", e.Str("container") ?? "", e.Str("folder"), e.Str("note"), files,
            e.NumOrNull("version") is { } v ? (int)v : null, e.Str("issueId") is { Length: > 0 } of && of != e.Id ? of : null);
    }

    /// <summary>The register, every issue and every revision, in date then number order.</summary>
    public static List<Issue> All(IModelView m) => m.OfClass(Class).Select(Read)
        .OrderBy(i => i.At, StringComparer.Ordinal).ThenBy(i => i.Number).ToList();

    /// <summary>The issues — each with every one of its revisions — in the order of their first revision.</summary>
    public static List<Series> AllSeries(IModelView m) => All(m).GroupBy(i => i.Number)
        .Select(g => { var revs = g.ToList(); return new Series(g.Key, revs[0].IssueId, revs[0].Name, revs); }).ToList();

    /// <summary>
    /// An issue, of either identity: its number — the original revision's entity id, or
    /// any revision's own — or one revision's entity id. So an agent sends whichever it holds (a
    /// mirrored box names one of each), and the GUI its selection's.
    /// </summary>
    public static Series? SeriesOf(IModelView m, string idOrNumber)
        => AllSeries(m).FirstOrDefault(s => s.IssueId == idOrNumber
            || s.Revisions.Any(r => r.Id == idOrNumber)
            || s.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) == idOrNumber);

    /// <summary>
    /// The issue covering exactly these documents — the one to revise when these changed.
    /// Keys are <c>sheet:&lt;id&gt;</c>, <c>document:&lt;id&gt;</c>, <c>model</c>. A document may be
    /// covered by several issues: the latest such issue is the one a revision continues.
    /// </summary>
    public static Series? Matching(IModelView m, IEnumerable<string> sheets, IEnumerable<string> documents, bool model)
    {
        // Ordinal comparison keeps the keys comparable with DocumentKeys, which uses the same
        // comparer.
        var keys = new SortedSet<string>(sheets.Select(s => "sheet:" + s).Concat(documents.Select(d => "document:" + d)), StringComparer.Ordinal);
        // The model key matches files of kind ifc that have no sheet or document.
        if (model) keys.Add("model");
        // With no sheets, no documents and no model there is nothing to match, and an empty key
        // set would otherwise equal the empty set of an issue that issued no such files.
        if (keys.Count == 0) return null;
        // The set must match exactly: an issue covering more or fewer documents is not the one to
        // revise. Among several that match, the latest in first-revision order wins.
        return AllSeries(m).LastOrDefault(s => s.Last.DocumentKeys.SetEquals(keys));
    }

    /// <summary>The latest issue containing this sheet (as issued): that issue and the file of it.</summary>
    public static (Issue issue, IssuedFile file)? LastOf(IModelView m, string sheetId) =>
        All(m).AsEnumerable().Reverse()
            .SelectMany(i => i.Files.Where(f => f.SheetId == sheetId).Take(1).Select(f => (i, f)))
            .Cast<(Issue, IssuedFile)?>().FirstOrDefault();

    /// <summary>The next issue number: one past the highest in the register (1 for an empty one).</summary>
    public static int NextNumber(IModelView m) => All(m).Select(i => i.Number).DefaultIfEmpty(0).Max() + 1;

    /// <summary>The latest revision issued, over all issues and all their revisions, or null when there are none.</summary>
    public static string? LastRevision(IModelView m) =>
        All(m).Select(i => i.Revision).Where(r => r is { Length: > 0 }).Aggregate<string, string?>(null, (best, r) => best is null || CdeRevisions.Compare(r, best) > 0 ? r : best);

    /// <summary>
    /// Record an issue — one <c>ZensarenIssue</c>. By default the next number. With
    /// <paramref name="of"/> it is a revision of that issue — same number, a later revision —
    /// refused otherwise. Each issued <c>ZensarenSheet</c> takes the issue's revision and status in its
    /// title block, and each issued <c>ZensarenDocument</c> in its own attributes.
    /// </summary>
    public static Entity Record(ICommandContext ctx, string name, string revision, string status, string container,
        string? folder, string? note, IReadOnlyList<IssuedFile> files, int? version, string? of = null)
    {
        // The three checks run before anything is added, so a refused record leaves the model
        // unchanged.
        if (!CdeRevisions.IsRevision(revision)) throw new CommandException("A revision is P01, P02… (preliminary) or C01, C02… (contractual).");
        if (!CdeRevisions.IsStatus(status)) throw new CommandException("A status code is S0–S7, A1–A9, B1–B9 or CR.");
        if (!CdeRevisions.Containers.Contains(container)) throw new CommandException("The container is one of " + string.Join(", ", CdeRevisions.Containers) + ".");

        // Only a non-empty of makes this a revision. CheckRevision throws when the issue is
        // unknown or the revision does not come after its latest, so nothing is added on refusal.
        var series = of is { Length: > 0 } ? CheckRevision(ctx.Model, of, revision) : null;
        // A revision keeps its issue's number, and an original takes one past the highest.
        int number = series?.Number ?? NextNumber(ctx.Model);
        var attrs = new JsonObject
        {
            ["number"] = number,
            ["at"] = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            ["revision"] = revision, ["status"] = status, ["container"] = container,
            ["files"] = new JsonArray(files.Select(f => (JsonNode)f.ToJson()).ToArray())
        };
        // A null folder is left absent. An empty note is also left absent, so an empty note reads
        // back as null.
        if (folder != null) attrs["folder"] = folder;
        if (note is { Length: > 0 }) attrs["note"] = note;
        if (version is int v) attrs["version"] = v;
        // Only a revision records issueId, and it is the series' original id, so every revision
        // points at the same original and not at the one before.
        if (series != null) attrs["issueId"] = series.IssueId;

        // An empty name falls back to the series' name for a revision, or to "Issue 7" for a new
        // issue 7.
        var entity = new Entity(ctx.NewId(), Class, name is { Length: > 0 } ? name : (series?.Name ?? $"Issue {number}"), attrs);
        ctx.Add(entity);

        foreach (var sheetId in files.Where(f => f.SheetId != null).Select(f => f.SheetId!).Distinct())
        {
            // Sheets are stamped after the issue is added. A sheet repeated across files is
            // stamped once because of Distinct.
            var s = ctx.Model.Get(sheetId);
            // Ids that are gone or that name another class are skipped without error. The issue
            // itself is still recorded.
            if (s is null || s.Class != "ZensarenSheet") continue;
            var attrs2 = s.CloneAttrs();
            // A sheet without a title block gets one, so the stamp is never lost.
            var block = attrs2["titleBlock"] as JsonObject ?? new JsonObject();
            block["revision"] = revision;
            block["status"] = status;
            attrs2["titleBlock"] = block;
            ctx.Replace(s.With(attrs: attrs2));
        }
        // Documents are stamped on their own attributes, not in a title block.
        foreach (var documentId in files.Where(f => f.DocumentId != null).Select(f => f.DocumentId!).Distinct())
        {
            // Each document is looked up in the current model before it is stamped.
            var d = ctx.Model.Get(documentId);
            // As with sheets, only a ZensarenDocument is stamped, and any other id is ignored.
            if (d is null || d.Class != "ZensarenDocument") continue;
            var attrs3 = d.CloneAttrs();
            attrs3["revision"] = revision;
            attrs3["status"] = status;
            ctx.Replace(d.With(attrs: attrs3));
        }
        // The new issue entity is returned. Stamped sheets and documents are not.
        return entity;
    }

    /// <summary>
    /// Check an issue to revise exists and the new revision comes after it — the
    /// record's precondition and the GUI's picker's, both.
    /// </summary>
    public static Series CheckRevision(IModelView m, string of, string revision) =>
        SeriesOf(m, of) is { } series
            ? CdeRevisions.Compare(revision, series.LastRevision) > 0 ? series
                : throw new CommandException($"Issue {series.Number} is at {series.LastRevision} already: its new revision comes after it ({CdeRevisions.Next(series.LastRevision)}, or C01 once contractual).")
            : throw new CommandException("There is no such issue to issue a new revision of.");

    /// <summary>Every stored deliverable (sha256 of 64 characters), over all issues — what to keep when we prune the blobs.</summary>
    public static HashSet<string> StoredHashes(IModelView m) => m.OfClass(Class)
        .SelectMany(e => Read(e).Files)
        .Where(f => f.Stored && f.Sha256.Length == 64).Select(f => f.Sha256).ToHashSet(StringComparer.Ordinal);

    /// <summary>The manifest document, <c>issues/index.json</c>.</summary>
    public static JsonObject Index(IModelView m) => new()
    {
        ["format"] = "zensaren-issues/1", ["blobs"] = "issues/blobs/<sha256>",
        ["issues"] = new JsonArray(All(m).Select(i => (JsonNode)new JsonObject
        {
            // Entity ids and issueId are not written, so the manifest identifies each revision by
            // number and revision alone.
            ["number"] = i.Number, ["name"] = i.Name, ["at"] = i.At, ["revision"] = i.Revision,
            ["status"] = i.Status, ["container"] = i.Container, ["version"] = i.Version,
            ["files"] = new JsonArray(i.Files.Select(f => (JsonNode)new JsonObject
            {
                // A dropped file stays listed with stored false, so the manifest still names its
                // hash and size.
                ["name"] = f.Name, ["kind"] = f.Kind, ["sha256"] = f.Sha256, ["size"] = f.Size, ["stored"] = f.Stored
            }).ToArray())
        }).ToArray())
    };

    /// <summary>Drop the stored bytes of an issue's files (whose kind is listed, or all when null): the records stay, noting they no longer hold the bytes.</summary>
    public static int DropStored(ICommandContext ctx, string id, IReadOnlyCollection<string>? kinds)
    {
        // Only an entity of the register's class is accepted, and any other id is refused as no
        // such issue.
        var e = ctx.Model.Get(id) is { Class: Class } x ? x : throw new CommandException("There is no such issue.");
        var files = Read(e).Files;
        int dropped = 0;
        // Each dropped file is counted inside the projection, so the ToList is what makes the
        // count real; without it, dropped would still be zero when tested.
        var files2 = files.Select(f => f.Stored && (kinds is null || kinds.Contains(f.Kind)) ? (dropped++, f with { Stored = false }).Item2 : f).ToList();
        // When nothing matched (no stored file of a listed kind), the entity is left untouched, so
        // no replace is recorded.
        if (dropped == 0) return 0;
        // The files array is rebuilt whole from the updated list, so the other attributes carry
        // over untouched.
        var attrs = e.CloneAttrs();
        attrs["files"] = new JsonArray(files2.Select(f => (JsonNode)f.ToJson()).ToArray());
        ctx.Replace(e.With(attrs: attrs));
        return dropped;
    }

    /// <summary>The issues that issued this sheet (at any time): for the sheet's issue stamp.</summary>
    public static List<Issue> OfSheet(IModelView m, string sheetId) => All(m).Where(i => i.Sheets.Contains(sheetId)).ToList();
}
