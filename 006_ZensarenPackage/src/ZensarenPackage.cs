/*
 * Saves a model to a zip-based project package and reads it back. Build turns the model view into
 * parts: the document JSON, one Arrow table per module, class and storey group, a relations table
 * and the modules' text files, each recorded in the manifest with its size and SHA-256. Write puts
 * the manifest and those parts into the zip, then carries over versions, issue and reference file
 * stores, history and other tools' entries, collecting warnings and a possible refusal in the
 * report. The path overloads go through Replace, which writes a ".saving" sibling and moves it
 * over the target only at the end. Read checks the manifest's format, version and unique paths;
 * Content then checks every part against its size and hash, and restores entity and relation order
 * from the saved ordinals.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Package.Remote;

namespace Zensaren.Package;

public static class ZensarenPackage
{
    public const string Format = "zensaren-project";
    /// <summary>
    /// ReadManifest rejects both higher and lower values, so only packages of exactly this format
    /// version open.
    /// </summary>
    public const int Version = 3;
    public const string Suffix = ".zensaren";

    /// Mapparna där modulernas textfiler får ligga.
    public static readonly IReadOnlyList<string> TextFolders = ["scripts", "graphs"];

    /// <summary>
    /// Entry names inside the zip archive.
    /// </summary>
    private const string ManifestPath = "manifest.json";
    private const string DocumentPath = "project/document.json";
    private const string RelationsPath = "model/relations.arrow";
    internal const string VersionsPath = "versions/index.json";
    /// <summary>
    /// Entries under this prefix are named by a blob id; Put strips the prefix and records the id
    /// in its elsewhere set.
    /// </summary>
    internal const string BlobsPrefix = "versions/blobs/";

    /// Skriver modellen till en .zensaren. <paramref name="moduleOf"/> berättar vilken modul varje klass
    /// tillhör; <paramref name="storeyOf"/> vilken våning varje element hör till.
    /// Skrivningen går via en tillfällig fil och ett byte:
    /// ett avbrutet sparande rör aldrig filen som redan finns.
    public static void Write(string path, IModelView model, Func<string, string> moduleOf, Func<string, string?> storeyOf,
        string app, string product, IReadOnlyList<PackageModule> modules,
        JsonObject? document = null, PackageVersions? versions = null) =>
        Replace(path, file => Write(file, model, moduleOf, storeyOf, app, product, modules, document, versions));

    /// <summary>
    /// Runs the writer against "path.saving" and moves that file over path only after the writer
    /// returns and the file is flushed to disk. Any exception deletes the temporary file and is
    /// rethrown, so the existing file stays as it was.
    /// </summary>
    private static PackageWriteReport Replace(string path, Func<FileStream, PackageWriteReport> write)
    {
        var saving = path + ".saving";
        try
        {
            PackageWriteReport report;
            using (var file = new FileStream(saving, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                report = write(file);
                // Flush(true) pushes the bytes to disk before the move, so a crash cannot leave a
                // renamed but incomplete file.
                file.Flush(true);
            }
            // A refusal only blocks overwriting an existing file: for a new path the file is still
            // written, with the report's warnings. Throwing here lands in the catch, which removes
            // the .saving file.
            if (report.Refuse != null && File.Exists(path))
                throw new InvalidDataException(report.Refuse);
            File.Move(saving, path, true);
            return report;
        }
        catch
        {
            // Cleanup errors are swallowed so that the original exception is the one rethrown.
            try { if (File.Exists(saving)) File.Delete(saving); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// Skriver modellen: dokumentet som JSON, varje (modul, klass, våning) som egen Arrow-fil, relationerna i
    /// en till.
    public static PackageWriteReport Write(Stream output, IModelView model, Func<string, string> moduleOf,
        Func<string, string?> storeyOf,
        string app, string product, IReadOnlyList<PackageModule> modules,
        JsonObject? document = null, PackageVersions? versions = null) =>
        Write(output, Build(model, moduleOf, storeyOf, app, product, modules, document), versions);

    /// <summary>
    /// Accepts only "folder/name" where folder is one of TextFolders, matched case-sensitively, and
    /// name is 1 to 200 characters with no further separator, colon or NUL and no leading dot. For
    /// example "scripts/a.py" passes, while "scripts/sub/a.py", "Scripts/a.py" and "graphs/.x" do
    /// not.
    /// </summary>
    public static bool IsTextPath(string path)
    {
        var slash = path.IndexOf('/');
        if (slash <= 0 || !TextFolders.Contains(path[..slash], StringComparer.Ordinal)) return false;
        var name = path[(slash + 1)..];
        return name.Length is > 0 and <= 200 && name.IndexOfAny(['/', '\\', ':', '\0']) < 0
            && name != "." && name != ".." && !name.StartsWith('.');
    }

    /// Bygger paketets delar ur modellen: dokumentet, modellens tabeller, relationerna och modulernas
    /// text, tillsammans med manifestet som beskriver dem.
    public static PackageBuild Build(IModelView model, Func<string, string> moduleOf, Func<string, string?> storeyOf,
        string app, string product, IReadOnlyList<PackageModule> modules,
        JsonObject? document = null, IEnumerable<ModuleText>? texts = null)
    {
        // Pairs each part's manifest entry with its bytes. The manifest lists them in add order:
        // document, entity tables, relations, texts.
        var parts = new List<(PackagePart Part, byte[] Bytes)>();

        void Add(string p, byte[] bytes, string? module = null) =>
            parts.Add((new PackagePart(p, Hash(bytes), bytes.Length, module), bytes));

        // A null document is saved as an empty JSON object.
        Add(DocumentPath, JsonSerializer.SerializeToUtf8Bytes(document ?? [], PackageJson.Default.JsonObject));

        // ordningen i modellen: inläsningen ordnar raderna efter den igen.
        var entityRank = Ranks(model.Entities.Select(e => e.Id), model.Order);
        var relationRank = Ranks(model.Relations.Select(r => r.Id), model.Order);

        // Class-to-module map for the manifest, filled from each group's key.
        var moduleOf_ = new SortedDictionary<string, string>(StringComparer.Ordinal); // klass → modul
        // A null storey becomes "_". Groups are sorted ordinally by module, class and storey, so
        // the same model yields the same entry order.
        foreach (var g in model.Entities.GroupBy(e => (Module: moduleOf(e.Class), e.Class, Storey: storeyOf(e.Id) ?? "_"))
            .OrderBy(g => g.Key.Module, StringComparer.Ordinal).ThenBy(g => g.Key.Class, StringComparer.Ordinal).ThenBy(g => g.Key.Storey, StringComparer.Ordinal))
        {
            moduleOf_[g.Key.Class] = g.Key.Module;
            // Each key segment is escaped by Safe. For example module "a/b", class "Wall" and no
            // storey give "model/a%2Fb/Wall/_.arrow".
            Add($"model/{Safe(g.Key.Module)}/{Safe(g.Key.Class)}/{Safe(g.Key.Storey)}.arrow",
                ArrowTables.WriteEntities([.. g], id => entityRank[id]), g.Key.Module);
        }
        Add(RelationsPath, ArrowTables.WriteRelations([.. model.Relations], id => relationRank[id]));

        // modulernas egen text, i sökvägsordning.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Text files are sorted by path. The duplicate check ignores case, so "scripts/A.py" after
        // "scripts/a.py" counts as written twice.
        foreach (var text in (texts ?? []).OrderBy(t => t.Path, StringComparer.Ordinal))
        {
            // bara under textmapparna, och varje sökväg en gång
            if (!IsTextPath(text.Path)) throw new InvalidOperationException($"„{text.Module}” writes {text.Path}, outside the text folders.");
            if (!written.Add(text.Path)) throw new InvalidOperationException($"{text.Path} is written twice.");
            Add(text.Path, Encoding.UTF8.GetBytes(text.Text), text.Module);
        }

        return new PackageBuild(new PackageManifest(Format, Version, app, product, modules, [.. parts.Select(p => p.Part)], moduleOf_), parts);
    }

    /// Rangordnar id:n efter modellens ordning, med id:t som skiljetecken vid lika.
    private static Dictionary<string, int> Ranks(IEnumerable<string> ids, Func<string, int> order)
    {
        // Sorts ids by the order function, then ordinally by id, and numbers them from 0. For
        // example c (order 0), b (order 1) and a (order 1) give c=0, a=1, b=2. TryAdd keeps the
        // first rank if an id repeats.
        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        var next = 0;
        foreach (var id in ids.OrderBy(order).ThenBy(x => x, StringComparer.Ordinal))
            rank.TryAdd(id, next++);
        return rank;
    }

    /// Skriver ett byggt paket till fil via en tillfällig fil, med versionerna, ärendenas filer och
    /// det som andra verktyg lade in i projektet.
    public static PackageWriteReport Write(string path, PackageBuild build,
        PackageVersions? versions = null, IssueFiles? issues = null, PackageForeign? foreign = null) =>
        Replace(path, file => Write(file, build, versions, issues, foreign));

    /// <summary>
    /// Builds the zip in the given stream and leaves that stream open. Entry order is manifest,
    /// module parts, versions, issue and reference stores, history, then foreign entries.
    /// </summary>
    public static PackageWriteReport Write(Stream output, PackageBuild build,
        PackageVersions? versions = null, IssueFiles? issues = null, PackageForeign? foreign = null)
    {
        var report = new PackageWriteReport();
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
        // Collects the blob ids written under version or store prefixes. It is handed to the
        // history's WriteTo together with the module part hashes.
        var elsewhere = new HashSet<string>(StringComparer.Ordinal);
        void Put(string name, byte[] bytes)
        {
            if (name.StartsWith(BlobsPrefix, StringComparison.Ordinal)) elsewhere.Add(name[BlobsPrefix.Length..]);
            using var into = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            into.Write(bytes);
        }

        // Moduler som inte laddades: deras textfiler följer med som de lästes, om inte projektet
        // självt skriver samma sökväg.
        var mine = build.Parts.Select(p => p.Part.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only text parts of modules that are not loaded are carried. mine.Add inside the filter
        // also rejects a path the project writes itself, ignoring case, and a second carried part
        // with the same path. ToList runs that side effect exactly once.
        var loaded = build.Manifest.Modules.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        var carried = (foreign?.ModuleParts ?? [])
            .Where(p => p.Module != null && !loaded.Contains(p.Module) && IsTextPath(p.Path) && mine.Add(p.Path)).ToList();
        // Carried parts keep their bytes and get their module set on the manifest entry.
        IReadOnlyList<(PackagePart Part, byte[] Bytes)> moduleParts = carried.Count != 0
            ? [.. build.Parts, .. carried.Select(p => (p.Part with { Module = p.Module }, p.Bytes))]
            : build.Parts;

        // poster för andra verktyg sparas som de lästes.
        var foreignParts = foreign?.Parts.Where(p => PackageForeign.Keeps(p.Path) && !mine.Contains(p.Path)).ToList() ?? [];

        // Foreign is left null rather than empty when no other tools' entries are kept.
        var manifest = build.Manifest with
        {
            Parts = [.. moduleParts.Select(p => p.Part)],
            Foreign = foreignParts.Count > 0 ? [.. foreignParts.Select(p => p.Part)] : null,
        };
        // The manifest is written first, indented, listing module parts only; foreign parts go
        // under Foreign.
        Put(ManifestPath, JsonSerializer.SerializeToUtf8Bytes(manifest, PackageJson.Indented.PackageManifest));
        foreach (var (part, bytes) in moduleParts) Put(part.Path, bytes);

        if (versions != null)
            if (versions.Unreadable is { } unreadable)
            {
                // Versionerna gick inte att läsa: de kopieras rått, eller vägras sparandet över den gamla filen.
                var kept = versions.CopyRawTo(build.Parts.Select(p => p.Part.Sha256).ToHashSet(StringComparer.Ordinal), Put);
                // A non-null result means the raw copy lost something. ??= keeps the first refusal
                // reason when several sections fail.
                if (kept is { } lost)
                {
                    report.Refuse ??= $"The project's versions could not be read ({unreadable}) nor carried over ({lost}): saving over its file would lose them. Save it under another name.";
                    report.Warnings.Add($"The project's versions could not be read ({unreadable}) nor carried over ({lost}): this file was written without them.");
                }
                else report.Warnings.Add($"The project's versions could not be read ({unreadable}): they were kept in the file as they were.");
            }
            else if (versions.Versions is { Count: > 0 })
            {
                // Readable versions are written as an index plus one blob per hash that is not
                // already stored as a live part.
                Put(VersionsPath, JsonSerializer.SerializeToUtf8Bytes(new PackageVersionIndex(versions.Versions), PackageJson.Indented.PackageVersionIndex));
                var live = build.Parts.Select(p => p.Part.Sha256).ToHashSet(StringComparer.Ordinal);
                var wanted = versions.Hashes().Where(h => !live.Contains(h)).ToList();
                var (blobs, missing) = versions.TryBlobs(wanted);
                foreach (var (id, bytes) in blobs) Put(BlobsPrefix + id, bytes);
                // The warning names every version whose manifest or any revision references a
                // missing hash, and quotes only the first missing reason.
                if (missing.Count > 0)
                    report.Warnings.Add($"{missing.Count} part(s) of version {string.Join(", ", versions.Versions.Where(v =>
                            v.Manifest.Parts.Any(p => missing.ContainsKey(p.Sha256))
                            || v.Revisions.Any(r => r.Manifest.Parts.Any(p => missing.ContainsKey(p.Sha256))))
                        .Select(v => v.Number))} could not be carried over ({missing.Values.First()}): those versions can no longer be restored.");
            }

        // Writes the store's index if there is one, then copies the blobs it returns, with fastest
        // compression, under the store's blob prefix. Each copied sha goes into elsewhere, and its
        // size into the given report dictionary.
        void Into(IssueFiles files, Dictionary<string, long> into)
        {
            if (files.Index is { } index) Put(files.Store.IndexName, index);
            foreach (var (sha, size) in files.Store.CopyTo(files.Written, (s, bytes) =>
            {
                elsewhere.Add(s);
                using var target = zip.CreateEntry(files.Store.BlobPrefix + s, CompressionLevel.Fastest).Open();
                bytes.CopyTo(target);
            }, report))
                into[sha] = size;
        }
        // ärendenas filer och referensfilerna, kopierade ur sina lager.
        if (issues?.Keep is { Count: > 0 }) Into(issues, report.Issues);
        // References are written even with nothing to keep when an index exists.
        if (issues?.References is { } files && (files.Keep.Count > 0 || files.Index != null)) Into(files, report.References);

        // historiken: förs vidare som den är; gick den inte att läsa kopieras den rått, och går inte
        // det heller vägras sparandet över den gamla filen.
        if (foreign?.History is { } project)
        {
            // Hashes of every module part written, carried ones included, passed to the history
            // writer.
            var verified = moduleParts.Select(p => p.Part.Sha256).ToHashSet(StringComparer.Ordinal);
            if (project.Unreadable is { } history)
            {
                // Same rule as for versions: if a raw copy cannot be made either, overwriting is
                // refused and the new file omits the history.
                if (project.CopyRawTo(Put) is { } lost)
                {
                    report.Refuse ??= $"The project's history could not be read ({history}) nor carried over ({lost}): saving over its file would lose it. Save it under another name.";
                    report.Warnings.Add($"The project's history could not be read ({history}) nor carried over ({lost}): this file was written without it.");
                }
                else report.Warnings.Add($"The project's history could not be read ({history}): it was kept in the file as it was.");
            }
            else project.WriteTo(Put, verified, elsewhere);
        }
        // filer för andra verktyg: sparas precis som de lästes
        if (foreign is { Unreadable: { } other })
        {
            // Unreadable foreign entries cannot be carried at all, so this always refuses
            // overwriting an existing file, unless an earlier refusal is already set.
            report.Refuse ??= $"Other tools' entries in the project's file could not be read ({other}): saving over it would lose them. Save it under another name.";
            report.Warnings.Add($"Other tools' entries in the project's file could not be read ({other}): this file was written without them.");
        }
        foreach (var part in foreignParts)
        {
            var entry = zip.CreateEntry(part.Path, CompressionLevel.Optimal);
            // Foreign entries keep their original timestamps, unlike the package's own entries.
            entry.LastWriteTime = part.Modified;
            using var into = entry.Open();
            into.Write(part.Bytes);
        }

        return report;
    }

    public static PackageContent Read(string path)
    {
        using var input = File.OpenRead(path);
        return Read(input);
    }

    public static PackageContent Read(Stream input)
    {
        // leaveOpen is true, so the caller's stream outlives the archive.
        using var zip = new ZipArchive(input, ZipArchiveMode.Read, true);
        // Each part is fetched by path, and its uncompressed length must match the manifest size.
        return Content(ReadManifest(zip), part => Bytes(zip, part.Path, part.Size));
    }

    /// <summary>
    /// Missing entries and length mismatches throw InvalidDataException; otherwise the entry is
    /// read to its declared length through BoundedRead.Exactly.
    /// </summary>
    internal static byte[] Bytes(ZipArchive zip, string name, long? size = null)
    {
        var entry = zip.GetEntry(name) ?? throw new InvalidDataException($"The project has no {name}.");
        if (size != null && entry.Length != size) throw new InvalidDataException($"The project is damaged: {name} is not what was saved.");
        using var stream = entry.Open();
        return BoundedRead.Exactly(stream, entry.Length, $"The project's {name}");
    }

    /// Bara manifestet, med samma felgränser som den fulla läsningen: arkivet
    /// kan ha skrivits av ett nyare Zensaren, eller av ett gammalt som det här Lapinet inte kan läsa.
    internal static PackageManifest ReadManifest(ZipArchive zip)
    {
        // Checks run in order: parse, format name, too new, too old, parts present, then no path
        // listed twice, compared case-sensitively.
        var manifest = JsonSerializer.Deserialize(Bytes(zip, ManifestPath), PackageJson.Default.PackageManifest)
                       ?? throw new InvalidDataException("The project's manifest is unreadable.");
        if (manifest.Format != Format) throw new InvalidDataException("Not a Zensaren project (" + manifest.Format + ").");
        if (manifest.Version > Version)
            throw new InvalidDataException($"The project was saved by a newer Zensaren (format {manifest.Version}); update Zensaren to open it.");
        if (manifest.Version < Version)
            throw new InvalidDataException($"Projects of format {manifest.Version} (the old Zensaren) open from milestone M6 on.");
        if (manifest.Parts == null) throw new InvalidDataException("The project is damaged: its manifest lists no parts.");
        if (manifest.Parts.GroupBy(p => p.Path, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1) is { } dup)
            throw new InvalidDataException("The project is damaged: its manifest lists " + dup.Key + " twice.");
        return manifest;
    }

    /// Läser paketets delar, var och en verifierad mot manifestet (storlek + SHA-256).
    internal static PackageContent Content(PackageManifest manifest, Func<PackagePart, byte[]> bytesOf)
    {
        // Parts are processed in manifest order; relation and entity rows are sorted by their
        // saved ordinals afterwards.
        var entities = new List<(Entity Entity, int Ordinal)>();
        var relations = new List<(Relation Relation, int Ordinal)>();
        var document = new JsonObject();
        foreach (var part in manifest.Parts)
        {
            var bytes = bytesOf(part);
            // Every part is verified, including text parts that are not parsed here.
            if (bytes.Length != part.Size || Hash(bytes) != part.Sha256)
                throw new InvalidDataException("The project is damaged: " + part.Path + " is not what was saved.");
            // A document that is not a JSON object is replaced with an empty object rather than
            // failing.
            if (part.Path == DocumentPath)
                document = JsonNode.Parse(bytes) as JsonObject ?? new JsonObject();
            else if (part.Path == RelationsPath)
                relations.AddRange(ArrowTables.ReadRelations(bytes));
            else if (part.Path.StartsWith("model/", StringComparison.Ordinal) && part.Path.EndsWith(".arrow", StringComparison.Ordinal))
                entities.AddRange(ArrowTables.ReadEntities(bytes));
        }
        // The stable sort keeps the read order among rows with equal ordinals.
        return new(
            [.. entities.OrderBy(x => x.Ordinal).Select(x => x.Entity)],
            [.. relations.OrderBy(x => x.Ordinal).Select(x => x.Relation)],
            manifest.Classes, document, manifest);
    }

    /// <summary>
    /// Content compares these strings exactly, so writing and checking must both use this helper.
    /// </summary>
    internal static string Hash(byte[] bytes) => Hashes.Sha256Hex(bytes);

    /// <summary>
    /// Escapes "%" first so that existing escapes stay distinct. "a/b" becomes "a%2Fb", and a
    /// literal "a%2Fb" becomes "a%252Fb", so the two never collide.
    /// </summary>
    private static string Safe(string s) =>
        s.IndexOfAny(['%', '/', '\\']) >= 0
            ? s.Replace("%", "%25").Replace("/", "%2F").Replace("\\", "%5C")
            : s;
}
