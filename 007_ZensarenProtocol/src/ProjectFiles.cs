using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Package.Remote;
using Zensaren.Platform;
using Zensaren.Platform.Cde;
using Zensaren.Platform.Cde.References;

namespace Zensaren.Protocol;

/// <summary>
/// Keeps, per file, the versions, issue and reference records and foreign container read from it;
/// each cache is tagged with the path it came from and read again when Session.Path differs.
/// </summary>
public sealed class ProjectFiles
{
    private readonly Func<Session, string, Diff> _open;

    /// <summary>The writer used when no reporting writer is set.</summary>
    private readonly Action<Session, string, PackageVersions, IssueFiles, PackageForeign> _write;

    private PackageVersions _versions = PackageVersions.None;
    private string? _versionsOf;
    private PackageIssues _issues = PackageIssues.Empty();
    private PackageIssues _references = PackageIssues.EmptyReferences();
    private string? _issuesOf;
    private PackageForeign _foreign = PackageForeign.None;
    private string? _foreignOf;

    /// <summary>
    /// Writer that reports what it wrote. Null = the plain writer, which reports nothing.
    /// </summary>
    private Func<Session, string, PackageVersions, IssueFiles, PackageForeign, PackageWriteReport>? _writer;

    public ProjectFiles(Func<Session, string, Diff> open, Action<Session, string, PackageVersions, IssueFiles, PackageForeign> write)
    { _open = open; _write = write; }

    /// <summary>
    /// Files whose writer reports the warnings and the issue files of each save.
    /// </summary>
    public static ProjectFiles Reporting(
        Func<Session, string, Diff> open,
        Func<Session, string, PackageVersions, IssueFiles, PackageForeign, PackageWriteReport> write)
        => new(open, (s, p, v, i, f) => write(s, p, v, i, f)) { _writer = write };
    /// <summary>
    /// The path whose bytes are kept, and the held copy of them; set together only through Adopt.
    /// </summary>
    private string? _basePath;
    private string? _baseCopy;
    private (PackageVersions Versions, PackageForeign Foreign)? _page;
    /// <summary>Warnings raised by the last Save/Update/Restore; cleared each time, surfaced to the UI.</summary>
    public List<string> LastWarnings { get; private set; } = new();

    /// <summary>Warnings raised by the last save, for the caller to surface.</summary>
    public IReadOnlyList<string> TakeWarnings()
    {
        // The list is swapped out, so the caller keeps this save's warnings while later saves fill
        // a new list.
        var w = LastWarnings;
        LastWarnings = new List<string>();
        return w;
    }

    /// <summary>
    /// Keeps the current bytes as the package's base and returns the path to read them from.
    /// </summary>
    private string Take(string path)
    {
        // A missing file keeps no copy: the base is then this path with no copy, and the previous
        // copy is released.
        PackageBases.Base? kept = File.Exists(path) ? PackageBases.Keep(path) : null;
        Adopt(path, kept?.Copy);
        return kept?.Copy ?? path;
    }

    private void Adopt(string? path, string? copy)
    {
        // The new copy is held before the old one is released; when both are the same copy, it
        // stays held throughout.
        if (copy != null) PackageBases.Hold(copy);
        if (_baseCopy != null) PackageBases.Release(_baseCopy);
        (_basePath, _baseCopy) = (path, copy);
    }

    /// <summary>
    /// The file to read the kept base from: the kept copy while it still exists, else the path, taken anew.
    /// </summary>
    private string Source(string path)
        => _basePath == path && _baseCopy != null && File.Exists(_baseCopy) ? _baseCopy : Take(path);

    /// <summary>Adopts the copy a recovered session was read from as its base, without saving it.</summary>
    public void Recovered(Session session, string? copy)
    {
        // Forget the page first: Versions() and Foreign() read it while there is no path.
        ForgetPage();
        // A missing copy leaves the current base as it is.
        if (session.Path != null && copy != null && File.Exists(copy))
            Adopt(session.Path, copy);
    }

    /// <summary>Writes with the reporting writer when there is one, else with the plain writer (no report).</summary>
    private PackageWriteReport? Write(
        Session session,
        string target,
        PackageVersions versions,
        IssueFiles issues,
        PackageForeign foreign)
    {
        // Only Reporting sets _writer; the plain writer yields no report, and callers must handle
        // null.
        if (_writer != null)
        {
            return _writer(session, target, versions, issues, foreign);
        }

        _write(session, target, versions, issues, foreign);
        return null;
    }

    private void After(
        string name,
        Func<PackageVersions> reread,
        PackageVersions versions,
        (PackageIssues Records, PackageIssues References) stores,
        IReadOnlyDictionary<string, long> written,
        PackageForeign foreign,
        PackageWriteReport? report,
        Func<Stream>? reopen = null)
    {
        // The bytes just written are the base for the next save: a history that holds anything is
        // read back through them, the rest is kept as it was written.
        var history = reopen != null && foreign.History.Any ? foreign.History.From(reopen) : foreign.History;
        // An unreadable container is not kept as the new state; it becomes None, but the history
        // just written is still attached to it.
        KeepForeign(name, ((foreign.Unreadable != null ? PackageForeign.None : foreign)).WithHistory(history));
        // Versions that could not be read are read again from the written bytes or file instead of
        // keeping the unreadable set.
        Keep(name, versions.Unreadable != null ? reread() : versions);
        KeepIssues(name, stores.Records, stores.References);
        // Replaced on every save, with an empty list when there is no report.
        LastWarnings = report?.Warnings ?? new List<string>();
        foreach (var w in LastWarnings)
        {
            Console.Error.WriteLine("[engine] save: " + w);
        }
    }

    /// <summary>Reads a package the host supplies as bytes.</summary>
    public Diff OpenBytes(Session session, string name, byte[] bytes)
    {
        // Cleared before the format is known, so nothing from a previous page or legacy open
        // lingers whichever path is taken.
        LastNotes = new List<string>();
        LastPage = null;
        _page = null;
        // A .zensaren.html page is the same package folded into one file: it opens like one.
        if (HtmlPackage.IsPage(bytes))
        {
            return OpenPage(session, name, bytes);
        }

        using var stream = new MemoryStream(bytes, false);
        if (LegacyPackage.Is(stream)) return OpenLegacy(session, LegacyPackage.Read(stream));

        var content = ZensarenPackage.Read(stream);
        var diff = session.Load(content.Entities, content.Relations, name, content.Classes);
        // A model read from bytes has no file base; any previously kept copy is released.
        Adopt(null, null);
        Keep(name, PackageVersions.Of(bytes));
        KeepIssues(name, PackageIssues.Of(bytes), PackageIssues.ReferencesOf(bytes));
        KeepForeign(name, PackageForeign.Of(bytes));
        return diff;
    }

    /// <summary>An older-format package, brought in through LegacyImport, with its notes kept.</summary>
    private Diff OpenLegacy(Session session, LegacyProject old)
    {
        var legacy = LegacyImport.Run(session, old);
        LastNotes = legacy.Notes;
        Adopt(null, null);
        return legacy.Diff;
    }

    /// <summary>Packages the model and returns the bytes the host writes.</summary>
    public (byte[] Bytes, Diff Diff) SaveBytes(Session session, string name)
    {
        // Refused before anything is read or written, so a step in progress leaves no half-saved
        // package.
        session.RefuseDuringStep();
        var versions = Versions(session);
        var issues = IssueFilesOf(session);
        // Passing true makes a container that could not be read before be read again ahead of the
        // write.
        var foreign = Foreign(session, true);
        using var stream = new MemoryStream();
        var report = ProjectPackage.Write(session, stream, versions, issues, foreign);
        var bytes = stream.ToArray();
        // The saved bytes now back the model, so a page it came from no longer answers Versions()
        // or Foreign().
        _page = null;
        var diff = session.Saved(name);
        // The bytes are already in memory: nothing is read back from a file.
        Adopt(null, null);
        After(name, () => PackageVersions.Of(bytes), versions.From(bytes),
            (issues.Store.From(bytes, report.Issues), issues.References.Store.From(bytes, report.References)),
            report.Issues, foreign, report, () => new MemoryStream(bytes, false));
        return (bytes, diff);
    }

    /// <summary>Notes of the last open.</summary>
    public List<string> LastNotes { get; set; } = new();

    /// <summary>File name of the page (an .html) the shown model came from.</summary>
    public string? LastPage { get; private set; }

    /// <summary>Opens a .zensaren.html page: one self-contained file.</summary>
    private Diff OpenPage(Session session, string name, byte[] bytes)
    {
        try
        {
            // Checked before reading, so a malformed page surfaces as a CommandException carrying
            // its message.
            HtmlPackage.Check(bytes);
        }
        catch (InvalidDataException e)
        {
            throw new CommandException(e.Message);
        }

        var content = ZensarenPackage.Read(new MemoryStream(bytes, false));
        var diff = session.Load(content.Entities, content.Relations, null, content.Classes);
        // No .zensaren path backs this model.
        Adopt(null, null);
        // With no path, Versions() and Foreign() answer from this pair until a save, open or
        // ForgetPage clears it.
        _page = (PackageVersions.Of(bytes), PackageForeign.Of(bytes));
        // Keyed to no path on purpose: Stores() resets everything only when the issues belong to a
        // path, so a page's issue records survive while session.Path is null.
        KeepIssues(null, PackageIssues.Of(bytes), PackageIssues.ReferencesOf(bytes));
        LastPage = Path.GetFileName(name);
        return diff;
    }

    /// <summary>Forgets a page the host replaced: its bytes are gone, the read model no longer backs them.</summary>
    public void ForgetPage() => _page = null;

    /// <summary>Opens a package. Sets Session.Path and caches its component versions, read now.</summary>
    public Diff Open(Session session, string path)
    {
        LastPage = null;
        _page = null;
        // The extension decides first; the content is sniffed only when the file exists.
        if (path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) ||
            (File.Exists(path) && HtmlPackage.IsPage(path)))
        {
            LastNotes = new List<string>();
            return OpenPage(session, path, File.ReadAllBytes(path));
        }
        // A package in the older format comes in through LegacyImport, as OpenBytes reads one.
        if (File.Exists(path) && LegacyPackage.Is(path)) return OpenLegacy(session, LegacyPackage.Read(path));

        var diff = _open(session, path);
        // When the session now has this path, keep its bytes as the base before a save replaces them.
        var source = session.Path == path ? Take(path) : path;
        // The session did not take this path: the previous base is released rather than left
        // pointing at another file.
        if (session.Path != path) Adopt(null, null);
        Keep(path, PackageVersions.Of(source));
        KeepIssues(path, PackageIssues.Of(source), PackageIssues.ReferencesOf(source));
        KeepForeign(path, PackageForeign.Of(source));
        return diff;
    }

    /// <summary>Saves the package to <paramref name="path"/> (or Session.Path) and refreshes the versions.</summary>
    public Diff Save(Session session, string? path)
    {
        session.RefuseDuringStep();
        // An explicit path wins over Session.Path; with neither, the save is refused before
        // anything is written.
        var target = path ?? session.Path ?? throw new CommandException("Where to save: the project has no file yet.");
        var versions = Versions(session);
        var issues = IssueFilesOf(session);
        var foreign = Foreign(session, true);
        var report = Write(session, target, versions, issues, foreign);
        _page = null;
        var diff = session.Saved(target);
        // Saved may have changed Session.Path; the target is used only when the session has none.
        var where = session.Path ?? target;
        // Taken after the write, so the file just written becomes the base the next save reads
        // back.
        var source = Take(where);
        // Without a reporting writer there is no report, so the written sizes come from what the
        // store holds.
        var written = report?.Issues ?? Written(issues);
        var writtenRefs = report?.References ?? Written(issues.References);
        After(where, () => PackageVersions.Of(source), versions.From(source),
            (issues.Store.From(source, written), issues.References.Store.From(source, writtenRefs)),
            written, foreign, report, () => File.OpenRead(source));
        return diff;
    }

    /// <summary>
    /// The sizes of the written issue files that the store holds.
    /// </summary>
    private static Dictionary<string, long> Written(IssueFiles issues)
        => issues.Written
            .Where(h => issues.Store.SizeOf(h).HasValue)
            .ToDictionary(h => h, h => issues.Store.SizeOf(h)!.Value);

    /// <summary>Drops the page, the record stores, the kept container and the kept base.</summary>
    public void Reset()
    {
        _page = null;
        _issues = PackageIssues.Empty();
        _references = PackageIssues.EmptyReferences();
        _issuesOf = null;
        _foreign = PackageForeign.None;
        _foreignOf = null;
        // Also releases the kept base copy.
        Adopt(null, null);
    }

    /// <summary>The container as the current file holds it - everything plugin-owned the core keeps verbatim.</summary>
    public PackageForeign Foreign(Session session) => Foreign(session, false);
    private PackageForeign Foreign(Session session, bool again)
    {
        // No path: a page's container, or None.
        if (session.Path is null) return _page?.Foreign ?? PackageForeign.None;
        // Read again when the path changed, or when a save asks again and the last read could not
        // parse the container.
        if (_foreignOf != session.Path || (again && _foreign.Unreadable != null))
            KeepForeign(session.Path, PackageForeign.Of(Source(session.Path)));
        return _foreign;
    }
    private void KeepForeign(string? path, PackageForeign foreign) { _foreign = foreign; _foreignOf = path; }

    /// <summary>The content-addressed issue records the current file holds.</summary>
    public PackageIssues Issues(Session session)
    {
        Stores(session);
        return _issues;
    }

    /// <summary>One package's reference records, under the shape the References plugin names them.</summary>
    public IReferenceFiles ReferenceFilesOf(Session session)
        => new ReferenceStore(() => References(session));

        /// <summary>One package's reference records.</summary>
    public PackageIssues References(Session session)
    {
        Stores(session);
        return _references;
    }

    private void Stores(Session session)
    {
        if (session.Path is not null)
        {
            if (_issuesOf != session.Path)
            {
                var source = Source(session.Path);
                KeepIssues(session.Path, PackageIssues.Of(source), PackageIssues.ReferencesOf(source));
            }
        }
        else if (_issuesOf != null)
            Reset();
    }
    private void KeepIssues(string? path, PackageIssues issues, PackageIssues references)
        => (_issues, _references, _issuesOf) = (issues, references, path);

    /// <summary>
    /// Issue files of the current model, with its reference files beside them.
    /// </summary>
    public IssueFiles IssueFilesOf(Session session)
    {
        var stored = Issues(session);
        // The hashes the model's issues hold; the index is written only when there are any.
        var hashes = CdeIssues.StoredHashes(session.Model);
        // The issue index is written only when the model holds issue hashes; the reference index
        // depends on References.Any instead.
        var index = hashes.Count > 0
            ? System.Text.Encoding.UTF8.GetBytes(
                CdeIssues.Index(session.Model).ToJsonString(new JsonSerializerOptions { WriteIndented = true }))
            : null;

        var refs = References(session);
        var refHashes = Zensaren.Platform.Cde.References.References.HeldHashes(session.Model);
        var refIndex = Zensaren.Platform.Cde.References.References.Any(session.Model)
            ? System.Text.Encoding.UTF8.GetBytes(
                Zensaren.Platform.Cde.References.References.Index(session.Model)
                    .ToJsonString(new JsonSerializerOptions { WriteIndented = true }))
            : null;
        return new IssueFiles(stored, hashes, index) { References = new IssueFiles(refs, refHashes, refIndex) };
    }

    /// <summary>The component versions of the current file.</summary>
    public PackageVersions Versions(Session session)
    {
        if (session.Path is not null)
        {
            if (_versionsOf != session.Path)
                Keep(session.Path, PackageVersions.Of(Source(session.Path)));
            return _versions;
        }

        return _page?.Versions ?? PackageVersions.None;
    }

    private void Keep(string? path, PackageVersions versions) => (_versions, _versionsOf) = (versions, path);

    public JsonArray VersionList(Session session)
        => new(Versions(session).Versions.Select(v => (JsonNode)ToJson(v)).ToArray());

    private static JsonObject ToJson(PackageVersion v)
        => new()
        {
            ["number"] = v.Number, ["name"] = v.Name, ["note"] = v.Note, ["at"] = v.At, ["updatedAt"] = v.UpdatedAt,
            ["entities"] = v.Entities, ["size"] = v.Size, ["parts"] = v.Manifest.Parts.Count, ["app"] = v.Manifest.App,
            ["revisions"] = new JsonArray(v.Revisions.Select(r => (JsonNode)new JsonObject
            {
                ["at"] = r.At, ["note"] = r.Note, ["entities"] = r.Entities,
                ["size"] = r.Manifest.Parts.Sum(p => p.Size),
            }).ToArray()),
        };

    /// <summary>Adds a version of the current model and saves the package, or returns the package's bytes when asked to.</summary>
    public (JsonObject Result, Diff Diff) SaveVersion(Session session, string name, string note, bool asBytes)
    {
        session.RefuseDuringStep();
        var build = ProjectPackage.Build(session);
        // Add yields the new set and the added version; nothing is kept until Commit saves it.
        var versions = Versions(session).Add(build.Manifest, session.Model.Entities.Count(), name, note, out var version);
        return Commit(session, build, versions, asBytes, ToJson(version));
    }

    /// <summary>Changes a version in place (name/note rename, or attach the current model's parts) and saves the package.</summary>
    public (JsonObject Result, Diff Diff) UpdateVersion(Session session, int number, string? name, string? note, bool replace, bool asBytes)
    {
        session.RefuseDuringStep();
        var build = ProjectPackage.Build(session);
        var versions = Versions(session).Update(
            number, name, note,
            replace ? (build.Manifest, session.Model.Entities.Count()) : null,
            out var version);
        return Commit(session, build, versions, asBytes, ToJson(version));
    }

    public (JsonObject Result, Diff Diff) DeleteVersion(Session session, int number, bool asBytes)
    {
        session.RefuseDuringStep();
        var build = ProjectPackage.Build(session);
        return Commit(session, build, Versions(session).Remove(number), asBytes, new JsonObject { ["removed"] = number });
    }

    /// <summary>Writes the new package (or packages it in memory), commits the session as saved, adopts the new versions.</summary>
    private (JsonObject Result, Diff Diff) Commit(Session session, PackageBuild build, PackageVersions versions, bool asBytes, JsonObject result)
    {
        // Also covers WriteHistory, which reaches Commit without its own check.
        session.RefuseDuringStep();
        var issues = IssueFilesOf(session);
        var foreign = Foreign(session, true);
        if (asBytes)
        {
            // With no file, the bytes are named "project.zensaren".
            var target = session.Path ?? "project.zensaren";
            using var memory = new MemoryStream();
            var report = ZensarenPackage.Write(memory, build, versions, issues, foreign);
            var bytes = memory.ToArray();
            _page = null;
            var diff = session.Saved(target);
            // The bytes are already in memory: nothing is read back from a file.
            Adopt(null, null);
            After(target, () => PackageVersions.Of(bytes), versions.From(bytes),
                (issues.Store.From(bytes, report.Issues), issues.References.Store.From(bytes, report.References)),
                report.Issues, foreign, report, () => new MemoryStream(bytes, false));
            // After() has just replaced LastWarnings, so only this save's warnings go into the
            // result.
            Warn(result);
            result["name"] = target;
            result["data"] = Convert.ToBase64String(bytes);
            return (result, diff);
        }

        // Writing to a file needs a path; only the bytes form works without one.
        var path = session.Path ?? throw new CommandException("Save the project first: its versions live in its file.");
        var written = ZensarenPackage.Write(path, build, versions, issues, foreign);
        var saved = session.Saved(path);
        var source = Take(path);
        After(path, () => PackageVersions.Of(source), versions.From(source),
            (issues.Store.From(source, written.Issues), issues.References.Store.From(source, written.References)),
            written.Issues, foreign, written, () => File.OpenRead(source));
        Warn(result);
        result["path"] = path;
        return (result, saved);
    }

    private void Warn(JsonObject result)
    {
        if (LastWarnings.Count > 0)
        {
            result["warnings"] = new JsonArray(LastWarnings.Select(w => (JsonNode)w).ToArray());
        }
    }

    /// <summary>A revision's manifest, or the version's own (latest) one.</summary>
    private static PackageManifest ManifestOf(PackageVersion version, int? revision)
        => revision is null ? version.Manifest
            : revision >= 0 && revision < version.Revisions.Count ? version.Revisions[revision.Value].Manifest
            : throw new CommandException($"Version {version.Number} has no revision {revision}.");

    /// <summary>
    /// Turns the model into the content of a version (or of one of its revisions), as one edit.
    /// </summary>
    public Diff RestoreVersion(Session session, int number, int? revision)
    {
        var versions = Versions(session);
        var version = versions.Require(number);
        var content = versions.Content(ManifestOf(version, revision));
        // The stored content is brought up to the current model before it replaces the model in
        // one edit.
        var (entities, relations) = session.Upgraded(content.Entities, content.Relations);
        return session.Edit($"Restore version {number}", edit =>
        {
            ModelCompare.Apply(edit, entities, relations);
            // The classes the restored content names come with it.
            session.AdoptClasses(content.Classes);
        });
    }

    /// <summary>A version as its own package, under the name it is saved under: the export is this, byte for byte.</summary>
    public (string Name, byte[] Bytes) ExportVersion(Session session, int number, int? revision)
    {
        var version = Versions(session).Require(number);
        // The file name without its extension, e.g. "plan" for "plan.zensaren".
        var name = session.Path is { } path ? Path.GetFileNameWithoutExtension(path) : "project";
        // A revision index is zero-based but named one-based: version 3, revision 0 of
        // "plan.zensaren" exports as "plan v3.1.zensaren"; with no path it is "project
        // v3.1.zensaren".
        return ($"{name} v{number}{(revision is null ? "" : $".{revision + 1}")}.zensaren", Versions(session).Standalone(ManifestOf(version, revision)));
    }

    /// <summary>
    /// What changed between two states. Each ref is a version number; anything else stands for the
    /// model as it is now.
    /// </summary>
    public JsonObject CompareVersions(Session session, JsonNode? a, JsonNode? b)
    {
        JsonArray Changes(IEnumerable<EntityChange> list)
            => new JsonArray(list.Select(h => (JsonNode)new JsonObject
            {
                ["id"] = h.Id, ["class"] = h.Class, ["name"] = h.Name,
                ["fields"] = h.Fields.Count == 0 ? null : new JsonArray(h.Fields.Select(f => (JsonNode)f).ToArray()),
            }).ToArray());

        var versions = Versions(session);
        var (aEntities, aRelations, aParts, aName) = Read(a, session, versions);
        var (bEntities, bRelations, bParts, bName) = Read(b, session, versions);
        var diff = ModelCompare.Compare(aEntities, aRelations, bEntities, bRelations);
        var parts = ModelCompare.Parts(aParts, bParts);   // manifests: the models above loaded nothing
        return new JsonObject
        {
            ["a"] = aName, ["b"] = bName, ["same"] = !diff.Any,
            ["entities"] = new JsonObject
            {
                ["added"] = Changes(diff.Added), ["removed"] = Changes(diff.Removed), ["changed"] = Changes(diff.Changed),
            },
            ["relations"] = new JsonObject
            {
                ["added"] = diff.RelationsAdded, ["removed"] = diff.RelationsRemoved, ["changed"] = diff.RelationsChanged,
            },
            ["parts"] = new JsonObject
            {
                ["added"] = new JsonArray(parts.Added.Select(s => (JsonNode)s).ToArray()),
                ["removed"] = new JsonArray(parts.Removed.Select(s => (JsonNode)s).ToArray()),
                ["changed"] = new JsonArray(parts.Changed.Select(s => (JsonNode)s).ToArray()),
                ["same"] = parts.Same,
                ["areas"] = new JsonObject(parts.Areas.Select(kv =>
                    KeyValuePair.Create(kv.Key, (JsonNode)kv.Value))),
            },
            // What each plugin that compares versions says beyond the generic diff, one section each.
            ["sections"] = Sections(session, aEntities, aRelations, bEntities, bRelations),
        };
    }

    /// <summary>One table of the model a captured state holds; built once per state however many plugins compare.</summary>
    private static IQueryContext Measured(Session session, IReadOnlyList<Entity> entities,
        IReadOnlyList<Relation> relations)
    {
        // A throwaway session over the captured state, under the current path and with no classes,
        // so measuring never touches the live model.
        var scratch = new Session(session.Catalog, session.Product);
        scratch.Load(entities, relations, session.Path, null);
        return scratch.Reader;
    }

    private static JsonArray Sections(Session session,
        IReadOnlyList<Entity> aEntities, IReadOnlyList<Relation> aRelations,
        IReadOnlyList<Entity> bEntities, IReadOnlyList<Relation> bRelations)
    {
        var sections = new JsonArray();
        var compares = session.Catalog.All<IVersionCompare>();
        // No comparing plugins: no snapshots or tables are built.
        if (compares.Count == 0) return sections;
        var a = new ModelSnapshot(aEntities, aRelations);
        var b = new ModelSnapshot(bEntities, bRelations);
        IQueryContext? aTable = null, bTable = null;
        foreach (var compare in compares)
        {
            VersionDiffSection? section;
            try
            {
                // Each table is built at most once, and only if some plugin measures; plugins that
                // do not measure get plain snapshots.
                section = compare.Measures ? compare.Compare(
                    aTable ??= Measured(session, aEntities, aRelations),
                    bTable ??= Measured(session, bEntities, bRelations)) : compare.Compare(a, b);
            }
            catch (CommandException)
            {
                // A plugin that refuses drops only its own section; any other exception ends the
                // whole compare.
                continue;
            }
            // A plugin with nothing to say adds no section.
            if (section is null) continue;
            sections.Add(new JsonObject
            {
                ["key"] = section.Key,
                ["title"] = section.Title,
                ["facts"] = new JsonArray(section.Facts.Select(f => (JsonNode)new JsonObject
                {
                    ["label"] = f.Item1, ["from"] = f.Item2, ["to"] = f.Item3,
                }).ToArray()),
                ["rows"] = new JsonArray(section.Rows.Select(r => (JsonNode)new JsonObject
                {
                    ["id"] = r.Id, ["name"] = r.Name, ["what"] = r.What,
                    ["from"] = r.From, ["to"] = r.To, ["days"] = r.Days,
                }).ToArray()),
            });
        }
        return sections;
    }

    /// <summary>What any ref names: a captured state (plus its header) or the model as it stands.</summary>
    private static (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations, PackageManifest Parts, string Name) Read(JsonNode? node, Session session, PackageVersions versions)
    {
        // Only a JSON value readable as an int names a version; a string, a fraction or null
        // stands for the current model.
        if (node is JsonValue v && v.TryGetValue(out int number))
        {
            var version = versions.Require(number);
            // A compared version always uses its own latest manifest; revisions are not reachable
            // here.
            var content = versions.Content(version.Manifest);
            var (entities, relations) = session.Upgraded(content.Entities, content.Relations);
            return (entities, relations, version.Manifest, version.Name);
        }

        var live = ProjectPackage.Build(session);
        return (session.Model.Entities.ToList(), session.Model.Relations.ToList(), live.Manifest, "current");
    }

    /// <summary>The remote history the connectors shipped: their bytes, as returned, bounded by the host.</summary>
    public PackageHistory History(Session session) => Foreign(session).History;

    /// <summary>Connector state, kept in the history of the package the current file holds.</summary>
    public ICopyState CopyStateOf(Session session) => new HistoryCopyState(this, session);

    /// <summary>Keeps a history in the container the current file (or page) holds.</summary>
    public void KeepHistory(Session session, PackageHistory history)
    {
        var foreign = Foreign(session).WithHistory(history);
        // Without a path the history goes into the page, keeping the page's versions.
        if (session.Path is { } path) KeepForeign(path, foreign);
        else _page = (_page?.Versions ?? PackageVersions.None, foreign);
    }

    /// <summary>Saves the model together with the given history; the previous history is put back when the save fails.</summary>
    public (JsonObject Result, Diff Diff) WriteHistory(Session session, PackageHistory history, PackageBuild build, bool asBytes, JsonObject result)
    {
        // Checked before the history is swapped, so a refused call changes nothing.
        if (session.Path is null && !asBytes) throw new CommandException("Save the project first: its history lives in its file.");
        // Captured before the swap so it can be put back.
        var before = History(session);
        KeepHistory(session, history);
        try
        {
            return Commit(session, build, Versions(session), asBytes, result);
        }
        catch
        {
            // Any failure, a refusal included, puts the previous history back before rethrowing.
            KeepHistory(session, before);
            throw;
        }
    }

    /// <summary>
    /// The reference files (<c>References/&lt;sha256&gt;.json</c>), kept as records in the package's
    /// reference store.
    /// </summary>
    private sealed class ReferenceStore(Func<PackageIssues> store) : IReferenceFiles
    {
        /// <summary>
        /// The store is looked up on each call, so it follows whatever file the session holds now.
        /// </summary>
        public string Put(byte[] bytes) => store().Put(bytes);

        public bool Has(string sha256) => store().Has(sha256);

        public byte[]? Get(string sha256) => store().Get(sha256);
    }

    /// <summary>
    /// Where a plugin keeps its own record: in the history of the package the current file (or page)
    /// holds, saved with it.
    /// </summary>
    private sealed class HistoryCopyState(ProjectFiles files, Session session) : ICopyState
    {
        public JsonObject? Get(string key)
            => files.History(session).Connectors.TryGetValue(key, out var value)
                ? (JsonObject)value!.DeepClone() : null;

        public void Set(string key, JsonObject? value)
        {
            // Changes go to a clone, and the history is only replaced once the change is made.
            var history = files.History(session).Clone();
            if (value is null)
            {
                // Removing a key that is not there keeps nothing.
                if (!history.Connectors.Remove(key)) return;
            }
            else history.Connectors[key] = (JsonObject)value.DeepClone();
            files.KeepHistory(session, history);
        }
    }
}
