// Why: the parts of a project package that Zensaren does not itself claim to
// understand. Copied verbatim with a reader's manifest so that opening and
// saving the same package loses nothing.

namespace Zensaren.Package;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Zensaren.Model;
using Zensaren.Package.Remote;

/// <summary>
/// The parts of a package that Zensaren does not itself claim to understand — a
/// newer format's additions and a reader's own engine directories — copied
/// byte-exact so that opening and saving the same package loses nothing.
/// Parts the manifest lists under a module are <i>that module's</i> parts,
/// kept apart from the package's own. Immutable: a value, passed, never
/// shared as mutable state.
/// </summary>
public sealed class PackageForeign
{
    /// <summary>One package's worth: <paramref name="parts"/> are the root's own, <paramref name="moduleParts"/> the modules', each kept byte-exact so nothing is lost.</summary>
    private PackageForeign(IReadOnlyList<ForeignPart> parts, IReadOnlyList<ForeignPart>? moduleParts = null)
        => (Parts, ModuleParts) = (parts, moduleParts ?? System.Array.Empty<ForeignPart>());
    /// <summary>The project's own parts the reader does not claim, in sorted path order.</summary>
    public IReadOnlyList<ForeignPart> Parts { get; }
    /// <summary>The text parts the manifest lists under a module, in sorted path order.</summary>
    public IReadOnlyList<ForeignPart> ModuleParts { get; }
    /// <summary>Why the package's parts could not be read, when they could not; null otherwise.</summary>
    public string? Unreadable { get; private init; }

    /// <summary>The history of the same package this one was read from, for its engine-managed closure; an import may carry its source's forward. Empty by default, and whatever <see cref="WithHistory"/> then joins is what a save writes.</summary>
    public Zensaren.Package.Remote.PackageHistory History { get; private init; } = Zensaren.Package.Remote.PackageHistory.Empty();

    /// <summary>This batch with a history attached; the batches the rest of the reading produced are untouched.</summary>
    public PackageForeign WithHistory(Zensaren.Package.Remote.PackageHistory history)
        => new PackageForeign(Parts, ModuleParts) { Unreadable = Unreadable, History = history };

    /// <summary>The foreign parts of the file at <paramref name="path"/>.</summary>
    public static PackageForeign Of(string path)
    {
        // A missing file is not an error here: it reads as a package with no foreign parts, the
        // same shared None a package with nothing foreign gives.
        if (!File.Exists(path)) return None;
        try
        {
            PackageForeign batch;
            // The stream is closed before the history is read, because the history opens the file
            // by its path on its own.
            using (var stream = File.OpenRead(path)) batch = Of(stream);
            // The remote history sits outside the document's fence, and is
            // kept across an import the same as any foreign part.
            var history = Zensaren.Package.Remote.PackageHistory.Of(path);
            // A history is attached when it holds something or failed to read, so a failure
            // reaches the save instead of being dropped as an empty history.
            return history.Any || history.Unreadable != null
                ? batch.WithHistory(history) : batch;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return new PackageForeign(System.Array.Empty<ForeignPart>()) { Unreadable = e.Message }; }
    }

    /// <summary>The foreign parts of a package held in memory.</summary>
    public static PackageForeign Of(byte[] bytes)
    {
        // The history reads the same bytes a second time; the stream serves only the parts.
        PackageForeign batch; using (var stream = new System.IO.MemoryStream(bytes, false)) batch = Of(stream);
        var history = Zensaren.Package.Remote.PackageHistory.Of(bytes);
        return history.Any || history.Unreadable != null ? batch.WithHistory(history) : batch;
    }

    /// <summary>
    /// A package that is not a zip, or whose manifest will not parse, yields None. A failure after
    /// the manifest is read gives an empty batch marked Unreadable, so the caller can tell "nothing
    /// foreign" from "could not tell".
    /// </summary>
    private static PackageForeign Of(Stream input)
    {
        ZipArchive zip;
        PackageManifest manifest;
        try
        {
            // One pass over the directory, leaving the stream open: the
            // parts are then copied while each entry is still readable.
            zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
            // Any manifest failure other than bad zip data or bad JSON escapes this method.
            manifest = ZensarenPackage.ReadManifest(zip);
        }
        catch (Exception e) when (e is InvalidDataException or JsonException)
        { return None; }

        // The archive is disposed here, but the input stream stays with the caller because it was
        // opened with leaveOpen.
        using (zip)
        {
            try
            {
                // ToDictionary throws on a path the manifest lists twice. That ArgumentException
                // is not among the exceptions caught below, so it escapes to the caller.
                var listed = manifest.Parts.ToDictionary(p => p.Path, p => p.Module, StringComparer.Ordinal);
                var root = new List<ForeignPart>();
                var modules = new List<ForeignPart>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in zip.Entries)
                {
                    // Directory entries are skipped, and a duplicate entry name keeps only its
                    // first occurrence.
                    if (entry.FullName.EndsWith('/') || !seen.Add(entry.FullName)) continue;
                    var listedHit = listed.TryGetValue(entry.FullName, out var module);
                    // A listed path is foreign only when it names a module and is a text path. Any
                    // other listed path belongs to Zensaren's own model. An unlisted path is kept
                    // when Keeps accepts it.
                    var foreign = listedHit ? module != null && ZensarenPackage.IsTextPath(entry.FullName)
                        : Keeps(entry.FullName);
                    if (!foreign) continue;
                    byte[] data;
                    // Reading exactly the declared length means a truncated or overlong entry
                    // fails, and the failure marks the whole batch Unreadable rather than storing
                    // partial bytes.
                    using (var part = entry.Open())
                        data = Zensaren.Model.BoundedRead.Exactly(part, entry.Length,
                            "The entry " + entry.FullName);
                    // Every listed hit goes to the module list, and every unlisted part goes to
                    // the root list.
                    var foreignPart = new ForeignPart(entry.FullName, data, entry.LastWriteTime, module);
                    (listedHit ? modules : root).Add(foreignPart);
                }
                // Returning the shared None means an empty result is never a fresh object.
                if (root.Count == 0 && modules.Count == 0) return None;
                return new PackageForeign(
                    root.OrderBy(p => p.Path, StringComparer.Ordinal).ToList(),
                    modules.OrderBy(p => p.Path, StringComparer.Ordinal).ToList());
            }
            catch (Exception e) when (e is InvalidDataException or IOException or JsonException)
            { return new PackageForeign(System.Array.Empty<ForeignPart>()) { Unreadable = e.Message }; }
        }
    }

    /// <summary>True when the path is a well-formed one outside the directories Zensaren claims, so its bytes are kept as foreign.</summary>
    public static bool Keeps(string path)
    {
        // Backslashes and NULs are rejected outright, so a path that could name a different file
        // on another platform is never kept.
        if (path.Length == 0 || path.Contains('\\') || path.Contains('\0')) return false;
        var segments = path.Split('/');
        // Empty, "." and ".." segments would let a path escape or alias another, so any of them
        // disqualifies it; a trailing "/" gives an empty segment too.
        if (segments.Any(s => s is "" or "." or "..")) return false;
        // Only the first segment is checked, case-insensitively, so "Model/x" counts as owned just
        // as "model/x" does.
        return !Owned.Contains(segments[0], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The manifest entries for the kept parts, for carrying across a save.</summary>
    public IReadOnlyList<PackagePart> Manifest
        => Parts.Select(p => p.Part).ToList();

    /// <summary>The directories Zensaren claims; a manifest listing one of these as a part is forged, not foreign.</summary>
    public static readonly IReadOnlyList<string> Owned =
        ["manifest.json", "project", "model", "versions", "issues", "references", "journal", "derived", "analytics", "history"];

    /// <summary>A batch carrying nothing — what a root hands a module view holding no parts of its own.</summary>
    public static readonly PackageForeign None = new(System.Array.Empty<ForeignPart>());
}
