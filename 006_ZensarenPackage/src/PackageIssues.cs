// Why: the issued project's stored files travel in the package rather than
// under a Zensaren data directory, so that a project followed up on another
// machine sees what was issued there. The store is lazy and dedup-on-write,
// like the data store it parallels: a copy never loaded is a copy never
// re-read, and the same bytes held on several files or several versions are
// one blob.

namespace Zensaren.Package;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Zensaren.Model;

/// <summary>
/// The issued project's stored files: the bytes each issued file was filed
/// from, kept in the project archive under <c>issues/blobs/&lt;sha256&gt;</c>
/// alongside an <c>issues/index.json</c>. Immutable: a value; the export,
/// which files the project is issued as, returns a new one.
/// </summary>
public sealed class PackageIssues
{
    /// <summary>The archive path under which stored issue blobs are kept.</summary>
    public const string Prefix = "issues/blobs/";
    /// <summary>The index's own path within the project archive.</summary>
    public const string IndexPath = "issues/index.json";
    /// <summary>Where a vault keeps its reference documents' files: the same spine as Prefix, keyed by content digest the same way, kept apart so an issue and a reference that happen to file the same bytes stay distinct documents.</summary>
    public const string ReferencesPrefix = "references/blobs/";
    /// <summary>The catalogue index a vault keeps its reference documents in.</summary>
    public const string ReferencesIndexPath = "references/index.json";
    /// <summary>
    /// Null when nothing is in the archive. Get then refuses any digest that is not pending.
    /// </summary>
    private readonly Func<Stream>? _source;
    /// <summary>
    /// Maps each digest already in the archive to its entry length, so sizes are known without
    /// reading the blob.
    /// </summary>
    private readonly Dictionary<string, long> _inSource;
    /// <summary>
    /// Holds bytes put since the last save. After a save they move into _inSource, and only the
    /// digests the save did not record stay here.
    /// </summary>
    private readonly Dictionary<string, byte[]> _pending;
    private readonly string _prefix;
    private PackageIssues(Func<Stream>? source, Dictionary<string, long> inSource, Dictionary<string, byte[]> pending, string prefix = Prefix)
        => (_source, _inSource, _pending, _prefix) = (source, inSource, pending, prefix);

    /// <summary>The archive path under which this store's blobs are kept — the issues spine or the references' one.</summary>
    public string BlobPrefix => _prefix;
    /// <summary>
    /// This noun is used only in the damage message Get throws.
    /// </summary>
    private string Noun => _prefix == ReferencesPrefix ? "reference document file" : "issued file";
    /// <summary>The index's own path within the archive this store belongs to.</summary>
    public string IndexName => _prefix == ReferencesPrefix ? ReferencesIndexPath : IndexPath;

    /// <summary>Set when the archive could not be read, so the blobs in it are unreachable rather than absent — a caller refuses to silently forget them.</summary>
    public string? Unreadable { get; private init; }

    /// <summary>This project's stored files, where Zensaren owns the package.</summary>
    public static PackageIssues Empty()
        => new(null, new Dictionary<string, long>(), new Dictionary<string, byte[]>());

    /// <summary>A vault's reference-document store: the same mechanism as the issues store, its own spine.</summary>
    public static PackageIssues EmptyReferences()
        => new(null, new Dictionary<string, long>(), new Dictionary<string, byte[]>(), prefix: ReferencesPrefix);

    /// <summary>A vault's holdings from the catalogue file at <paramref name="path"/>.</summary>
    public static PackageIssues ReferencesOf(string path)
    {
        // A missing catalogue is an empty store, not an unreadable one.
        if (!File.Exists(path)) return EmptyReferences();
        return Read(() => File.OpenRead(path), prefix: ReferencesPrefix);
    }

    /// <summary>A vault's holdings from a catalogue archive held in memory.</summary>
    public static PackageIssues ReferencesOf(byte[] bytes)
        => Read(() => new MemoryStream(bytes, writable: false), prefix: ReferencesPrefix);

    /// <summary>The stored files of the package at <paramref name="path"/>.</summary>
    public static PackageIssues Of(string path)
    {
        if (!File.Exists(path)) return Empty();
        return Read(() => File.OpenRead(path));
    }

    /// <summary>The stored files of the package in <paramref name="bytes"/>.</summary>
    public static PackageIssues Of(byte[] bytes)
        => Read(() => new MemoryStream(bytes, writable: false));

    /// <summary>
    /// Each blob name under the prefix, minus the prefix, is taken as its digest. The prefix entry
    /// itself is excluded by the length check. A name repeated in the archive keeps the last
    /// entry's length.
    /// </summary>
    private static PackageIssues Read(Func<Stream> open, string prefix = Prefix)
    {
        try
        {
            // ZipArchive wants a live stream each time this is called; the
            // content is not held open between loads.
            using var stream = open();
            // The stream is disposed by its own using, so leaveOpen only fixes the order in which
            // the two are released.
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            var inSource = new Dictionary<string, long>();
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal)
                                                        && e.FullName.Length > prefix.Length))
                inSource[entry.FullName[prefix.Length..]] = entry.Length;
            // The opener is kept only when there are blobs to read later, so an archive with none
            // keeps no path or buffer alive.
            return new PackageIssues(inSource.Count > 0 ? open : null, inSource, new Dictionary<string, byte[]>(), prefix);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // The archive could not be read: do not present a project's issued
            // bytes as wholly absent — remember the reason, so the save that
            // carries them forward refuses rather than writing them gone.
            return new PackageIssues(open, new Dictionary<string, long>(), new Dictionary<string, byte[]>(), prefix)
                { Unreadable = e.Message };
        }
    }

    /// <summary>Store <paramref name="bytes"/>, returning its SHA-256. Dedup-on-write: held bytes are not stored twice.</summary>
    public string Put(byte[] bytes)
    {
        var sha = ZensarenPackage.Hash(bytes);
        // Bytes already in the archive are never held again in memory. TryAdd keeps the first
        // array given for a digest.
        if (!_inSource.ContainsKey(sha)) _pending.TryAdd(sha, bytes);
        return sha;
    }

    /// <summary>True when the bytes are held, loaded or not.</summary>
    public bool Has(string sha) => _pending.ContainsKey(sha) || _inSource.ContainsKey(sha);

    /// <summary>The held length of the blob, or null when it is not held.</summary>
    public long? SizeOf(string sha)
    {
        if (_pending.TryGetValue(sha, out var bytes)) return bytes.Length;
        if (_inSource.TryGetValue(sha, out var length)) return length;
        return null;
    }

    /// <summary>The bytes held under the digest, read from the project package when they are not loaded; bytes read from the package are checked against the digest, which guards a package altered since it was opened.</summary>
    public byte[] Get(string sha)
    {
        // Pending bytes come back as the same array that was put, not a copy, and they are not
        // re-hashed.
        if (_pending.TryGetValue(sha, out var pending)) return pending;
        if (!_inSource.ContainsKey(sha) || _source == null)
            throw new InvalidDataException(_prefix == ReferencesPrefix
                ? "The project file does not hold this reference document's file (too large to keep, or kept on the server)."
                : "The project file no longer holds this issued file (its stored files were deleted, or it was issued before they were kept).");
        using var stream = _source();
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        // The archive is reopened on every call. Nothing read here is cached, so repeated reads of
        // one digest cost repeated decompression.
        var data = ZensarenPackage.Bytes(zip, _prefix + sha);
        if (ZensarenPackage.Hash(data) != sha)
            throw new InvalidDataException($"The project is damaged: the {Noun} {sha[..12]}… is not what was kept.");
        return data;
    }

    /// <summary>Copies the files among <paramref name="written"/> through <paramref name="write"/>, each once, and
    /// returns those copied with their lengths. One that cannot be had is a warning, and a refusal to save over
    /// the file that still holds it.</summary>
    internal IReadOnlyList<(string Sha, long Size)> CopyTo(IReadOnlyCollection<string> written, Action<string, Stream> write, PackageWriteReport report)
    {
        var done = new List<(string Sha, long Size)>();
        foreach (var sha in written.Distinct(StringComparer.Ordinal))
        {
            try
            {
                var data = Get(sha);
                using (var content = new MemoryStream(data, writable: false)) write(sha, content);
                done.Add((sha, data.LongLength));
            }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                var why = Unreadable ?? e.Message;
                report.Refuse ??= $"A {Noun} could not be carried over ({why}): saving over the project's file would lose it. Save it under another name.";
                report.Warnings.Add($"A {Noun} could not be carried over ({why}): this file was written without it.");
            }
        }
        return done;
    }

    /// <summary>This store, after a save wrote the bytes under these digests to <paramref name="path"/>: what was not already held is brought in from the file just written, so further saves carry it without holding it.</summary>
    public PackageIssues From(string path, IReadOnlyCollection<string> written)
        => After(() => File.OpenRead(path), Sizes(written));

    /// <summary>As <see cref="From(string, IReadOnlyCollection{string})"/>, for a package held in memory.</summary>
    public PackageIssues From(byte[] bytes, IReadOnlyCollection<string> written)
        => After(() => new MemoryStream(bytes, writable: false), Sizes(written));

    /// <summary>The sized variants a save knows once it has written the archive: what it recorded under each digest — so a save never stats the very file it wrote a moment before, which is what let a package vanishing in between cost it the bytes they carry.</summary>
    public PackageIssues From(string path, IReadOnlyDictionary<string, long> written)
        => After(() => File.OpenRead(path), written);

    /// <summary>As <see cref="From(string, IReadOnlyDictionary{string, long})"/>, for a package held in memory.</summary>
    public PackageIssues From(byte[] bytes, IReadOnlyDictionary<string, long> written)
        => After(() => new MemoryStream(bytes, writable: false), written);

    /// <summary>
    /// A digest this store does not hold is dropped silently, so a later save will not claim it.
    /// </summary>
    private Dictionary<string, long> Sizes(IReadOnlyCollection<string> written)
    {
        var sizes = new Dictionary<string, long>();
        foreach (var sha in written)
        {
            // The size comes from this store's own records, either the pending array or the
            // indexed length, and never from the written file.
            var size = SizeOf(sha);
            if (size is { } n) sizes[sha] = n;
        }
        return sizes;
    }

    private PackageIssues After(Func<Stream> source, IReadOnlyDictionary<string, long> written)
    {
        // Only what the save reports is treated as being in the new archive. Earlier _inSource
        // digests the save did not list are forgotten.
        var held = new Dictionary<string, long>(written);
        // Pending bytes the save wrote are released. Anything it did not write stays pending for
        // the next save.
        var pending = _pending.Where(kv => !held.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        return new PackageIssues(held.Count > 0 ? source : null, held, pending, _prefix);
    }
}
