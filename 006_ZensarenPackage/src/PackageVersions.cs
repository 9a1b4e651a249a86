using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.Package;

// Versions are the history a project's author takes out with them: every version keeps its parts (stored by SHA-256), so a reader of the package can still read an entity the author has since deleted.
public sealed class PackageVersions
{
    public IReadOnlyList<PackageVersion> Versions { get; }

    // Why `versions/index.json` could not be read; `null` when it could, and also when the file holds none.
    public string? Unreadable { get; private init; }

    // Reopens the file the versions were read from, on demand.
    private readonly Func<Stream>? _source;

    private PackageVersions(IReadOnlyList<PackageVersion> versions, Func<Stream>? source) { Versions = versions; _source = source; }

    public static PackageVersions Of(string path)
    {
        if (!File.Exists(path)) { return None; }
        return Read(() => File.OpenRead(path));
    }

    public static PackageVersions Of(byte[] bytes) => Read(() => new MemoryStream(bytes, writable: false));

    private static PackageVersions Read(Func<Stream> open)
    {
        try
        {
            using var stream = open();
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            // Without `manifest.json` the bytes are not taken as a package at all; the result is
            // `None`, which has no source to read parts from.
            if (zip.GetEntry("manifest.json") == null) { return None; }
            var entry = zip.GetEntry("versions/index.json");
            // A package with a manifest but no index has no versions, and that is readable:
            // `Unreadable` stays null, so changes are allowed and a fresh index may be written.
            if (entry == null) { return new PackageVersions([], open); } // no version is a fact
            using var doc = entry.Open();
            var read = JsonSerializer.Deserialize(doc, PackageJson.Default.PackageVersionIndex)?.Versions;
            // One version lacking a manifest, its parts or its revisions makes the whole list refused, not just
            // that version, so no write can drop it.
            return read == null || read.Any(v => v?.Manifest?.Parts == null || v.Revisions == null)
                ? new PackageVersions([], open) { Unreadable = "its index is empty" }
                : new PackageVersions(read, open);
        }
        catch (Exception e) when (e is InvalidDataException or System.Text.Json.JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new PackageVersions([], open) { Unreadable = e.Message };
        }
    }

    // The same versions, the same refusal, read again from elsewhere.
    public PackageVersions From(string path) => new(Versions, () => File.OpenRead(path)) { Unreadable = Unreadable };

    /// <summary>
    /// The copy keeps the refusal, so reading from a new source never turns an unreadable list into
    /// a writable one.
    /// </summary>
    public PackageVersions From(byte[] bytes) => new(Versions, () => new MemoryStream(bytes, writable: false)) { Unreadable = Unreadable };

    public PackageVersion Require(int number)
    {
        return Versions.FirstOrDefault(v => v.Number == number)
            ?? throw new InvalidDataException(Unreadable is { } why ? Refusal(why) : $"There is no version {number}.");
    }

    private static string Refusal(string why) => $"The project's versions could not be read ({why}): they are kept in its file as they are, and cannot be changed until they read again.";

    // Refuses changes on top of versions that could not be read — writing a fresh index back would erase what the file actually has.
    private void Writable() { if (Unreadable is { } why) { throw new InvalidDataException(Refusal(why)); } }

    // Copies the `versions/…` members of the file these versions were read from, plus the verified bytes of its manifest's parts that `live` doesn't hold, through `write`. Nothing is written when the file can't be read; the reason is returned instead.
    internal string? CopyRawTo(IReadOnlySet<string> live, Action<string, byte[]> write)
    {
        if (_source == null) { return "the file the versions were in is gone"; }
        // collected first: a failure while reading writes nothing.
        var collected = new List<(string Path, byte[] Bytes)>();
        try
        {
            using var stream = _source();
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            var blobs = new HashSet<string>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in zip.Entries)
            {
                // Only the first member under a given name is kept; a later duplicate entry with
                // the same full name is skipped, so `write` never gets two bytes for one path.
                if (!e.FullName.StartsWith("versions/", StringComparison.Ordinal) || e.FullName.EndsWith('/') || !seen.Add(e.FullName)) { continue; }
                if (e.FullName.StartsWith("versions/blobs/", StringComparison.Ordinal)) { blobs.Add(e.FullName["versions/blobs/".Length..]); }
                collected.Add((e.FullName, ZensarenPackage.Bytes(zip, e.FullName)));
            }
            foreach (var part in ZensarenPackage.ReadManifest(zip).Parts)
            {
                // `blobs.Add` returning false means the hash already has a `versions/blobs/…`
                // member copied above, or an earlier part shared it; either way it is copied once.
                // Parts the caller's live set holds are left to the live tree.
                if (live.Contains(part.Sha256) || !blobs.Add(part.Sha256)) { continue; }
                var bytes = ZensarenPackage.Bytes(zip, part.Path, part.Size);
                // A part whose bytes no longer hash to its recorded SHA-256 is dropped silently
                // rather than stored under a hash it doesn't match.
                if (ZensarenPackage.Hash(bytes) == part.Sha256)
                { collected.Add(($"versions/blobs/{part.Sha256}", bytes)); }
            }
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException) { return e.Message; }
        // Writing happens only after every read succeeded, so a read failure midway leaves `write`
        // uncalled.
        foreach (var (path, bytes) in collected) { write(path, bytes); }
        return null;
    }

    // Every part any of these versions' manifests, or their revisions', references.
    public IEnumerable<string> Hashes() => Versions.SelectMany(v => v.Manifest.Parts.Select(p => p.Sha256)
        .Concat(v.Revisions.SelectMany(r => r.Manifest.Parts.Select(p => p.Sha256)))).Distinct();

    // The bytes of the given parts; a part with no bytes to give throws.
    public IReadOnlyDictionary<string, byte[]> Blobs(IReadOnlyCollection<string> hashes)
    {
        var (blobs, missing) = TryBlobs(hashes);
        // Only the first reason is thrown; the others are dropped.
        if (missing.Count > 0) { throw new InvalidDataException(missing.Values.First()); }
        return blobs;
    }

    // What `Blobs` reads, refusing nothing but saying what it couldn't give and why.
    public (IReadOnlyDictionary<string, byte[]> Blobs, IReadOnlyDictionary<string, string> Missing) TryBlobs(IReadOnlyCollection<string> hashes)
    {
        var blobs = new Dictionary<string, byte[]>();
        var missing = new Dictionary<string, string>();
        void AllMissing(string why) { foreach (var hash in hashes) { missing.TryAdd(hash, why); } }
        if (hashes.Count == 0) { return (blobs, missing); }
        if (_source == null) { AllMissing("The file the versions' parts were in is gone."); return (blobs, missing); }
        Stream stream;
        try { stream = _source(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { AllMissing($"The file the versions' parts were in cannot be read: {e.Message}"); return (blobs, missing); }
        // The stream is disposed here even when opening the archive throws, since `leaveOpen:
        // true` keeps the archive from closing it.
        using (stream)
        try
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            var liveAt = LiveByHash(zip);
            foreach (var wanted in hashes)
            {
                try
                {
                    byte[] bytes;
                    // A stored `versions/blobs/…` member is preferred over the live tree's part of
                    // the same hash; both are checked against the hash below.
                    if (zip.GetEntry("versions/blobs/" + wanted) != null)
                    {
                        bytes = ZensarenPackage.Bytes(zip, "versions/blobs/" + wanted);
                    }
                    else if (liveAt.TryGetValue(wanted, out var path))
                    {
                        bytes = ZensarenPackage.Bytes(zip, path);
                    }
                    else
                    {
                        // The hash is cut to its first 12 characters for the message; a hash
                        // shorter than 12 characters would throw here.
                        missing[wanted] = $"The file no longer holds a part a version needs ({wanted[..12]}…).";
                        continue;
                    }
                    if (ZensarenPackage.Hash(bytes) != wanted) { missing[wanted] = $"The project is damaged: a part a version needs ({wanted[..12]}…) is not what was saved."; }
                    else { blobs[wanted] = bytes; }
                }
                catch (InvalidDataException e) { missing[wanted] = e.Message; }
            }
        }
        // an unreadable archive or manifest says so as every part being missing, rather than as a crash.
        catch (Exception e) when (e is InvalidDataException or IOException or System.Text.Json.JsonException)
        { AllMissing($"The file the versions' parts were in cannot be read: {e.Message}"); }
        return (blobs, missing);
    }

    // The live tree's parts by hash: a part a version needs may be one the live manifest still holds rather than a `versions/blobs/…` member.
    private static Dictionary<string, string> LiveByHash(ZipArchive zip)
    {
        var at = new Dictionary<string, string>();
        // `TryAdd` keeps the first path for a hash when several live parts share the same bytes.
        foreach (var part in ZensarenPackage.ReadManifest(zip).Parts) { at.TryAdd(part.Sha256, part.Path); }
        return at;
    }

    // A version's manifest read as content over its parts' bytes.
    public PackageContent Content(PackageManifest manifest)
    {
        // Duplicate hashes are collapsed so each part's bytes are fetched and checked once.
        var blobs = Blobs([.. manifest.Parts.Select(p => p.Sha256).Distinct()]);
        return ZensarenPackage.Content(manifest, part => blobs[part.Sha256]);
    }

    // One version read as its own standalone package: its manifest over exactly the part bytes it names.
    public byte[] Standalone(PackageManifest manifest)
    {
        // Every part the manifest names must be present, or this throws before anything is
        // written.
        var blobs = Blobs([.. manifest.Parts.Select(p => p.Sha256).Distinct()]);
        using var output = new MemoryStream();
        ZensarenPackage.Write(output,
            new PackageBuild(manifest, [.. manifest.Parts.Select(p => (p, blobs[p.Sha256]))]));
        return output.ToArray();
    }

    // seconds precision, UTC
    private static string Stamp(DateTime? now) => (now ?? DateTime.UtcNow).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    // A version's own number, assigned once at creation: the next past any this set holds, numbered from 1.
    public int NextNumber => Versions.Count == 0 ? 1 : Versions.Max(v => v.Number) + 1;

    // A new version: what the live file holds, under a number of its own.
    public PackageVersions Add(PackageManifest manifest, int entities, string name, string? note, out PackageVersion version, DateTime? now = null)
    {
        Writable();
        var number = NextNumber;
        var at = Stamp(now);
        version = new PackageVersion(
            number,
            Name: string.IsNullOrWhiteSpace(name) ? $"Version {number}" : name.Trim(),
            Note: Clean(note),
            At: at, UpdatedAt: at,
            Entities: entities,
            Manifest: manifest,
            Revisions: []);
        return new(Versions.Append(version).ToArray(), _source);
    }

    // Renaming, annotating, or checkpointing an existing version: the previous checkpoint becomes one of its revisions.
    public PackageVersions Update(int number, string name, string? note, (PackageManifest Manifest, int Entities)? replace, out PackageVersion version, DateTime? now = null)
    {
        Writable();
        // `Require` runs after `Writable`, so an unreadable list reports its refusal rather than a
        // missing version.
        var current = Require(number);
        version = current with
        {
            Name = string.IsNullOrWhiteSpace(name) ? current.Name : name.Trim(),
            // a request without a note leaves this version's as it stands
            Note = note == null ? current.Note : Clean(note),
        };
        if (replace is { } checkpoint)
        {
            version = version with
            {
                Manifest = checkpoint.Manifest,
                Entities = checkpoint.Entities,
                UpdatedAt = Stamp(now),
                Revisions = [.. current.Revisions, new(current.UpdatedAt, current.Note, current.Entities, current.Manifest)],
            };
        }
        // The version keeps its place in the list; only its record is swapped.
        var updated = version;
        return new([.. Versions.Select(x => x.Number == number ? updated : x)], _source);
    }

    public PackageVersions Remove(int number)
    {
        Writable();
        Require(number);
        return new([.. Versions.Where(v => v.Number != number)], _source);
    }

    /// <summary>
    /// `None` has no source, so any part read from it reports the file as gone.
    /// </summary>
    public static readonly PackageVersions None = new([], null);

    private static string? Clean(string? note) => string.IsNullOrWhiteSpace(note) ? null : note.Trim();
}
