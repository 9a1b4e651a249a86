// What: the copies of a package's base files lent out under a temporary
// directory, each named by its digest and the process that lent it, so a
// drag can hand one out while it is held, and what other runs left behind
// can be swept once no live process or open project needs it.
namespace Zensaren.Package;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Zensaren.Model;

public static class PackageBases
{
    /// <summary>The directory the copies are kept in; a folder under the system's temporary directory when unset.</summary>
    public static string? Folder { get; set; }
    /// <summary>
    /// Every process shares this directory, and the file names (digest.pid.zensaren) keep their copies
    /// apart.
    /// </summary>
    private static string Dir => Folder ?? Path.Combine(Path.GetTempPath(), "zensaren-bases");
    /// <summary>Files left by runs that are not this one whose lender died and whose copy no drop took: removed once this old, rather than left for the platform's temporary reaping (days to never) or for the next document opened in the directory.</summary>
    public static readonly TimeSpan Unclaimed = TimeSpan.FromDays(3);

    public sealed record Base(string Sha, string Copy);

    /// <summary>The SHA-256 of the file at <paramref name="path"/>, memoised for as long as the file's length and last write are what they were when it was computed, so a project's series of automatic saves reads each stored file once rather than once per save. Null when the file does not exist.</summary>
    public static string? Hash(string path)
    {
        // Cache keys use the full path, so two relative spellings of one file share an entry.
        var full = Path.GetFullPath(path);
        var info = new FileInfo(full);
        if (!info.Exists) return null;
        // A hit needs both the length and the UTC write time to match. A change that keeps both
        // the same is not detected.
        lock (Sync)
            if (Known.TryGetValue(full, out var entry) && entry.Length == info.Length && entry.Modified == info.LastWriteTimeUtc)
                return entry.Sha;
        // Hashing runs outside the lock, so two threads may hash the same file at once, and the
        // last one to record wins.
        var sha = HashFile(full);
        // The state recorded is the one read before hashing, so a file changed
        // while it was being hashed no longer matches and is hashed again on
        // the next lookup.
        lock (Sync)
        {
            // The Removable mark survives only when the digest is unchanged. New content drops it,
            // because the lent copy no longer matches.
            Known[full] = Known.TryGetValue(full, out var kept) && kept.Sha == sha
                ? kept with { Length = info.Length, Modified = info.LastWriteTimeUtc }
                : (info.Length, info.LastWriteTimeUtc, sha, null);
        }
        return sha;
    }

    /// <summary>The copy holding exactly these bytes: this process's own when it has one, else the most recently written one another run left. Null when no copy of the digest is on disk.</summary>
    public static string? Find(string sha)
    {
        // Anything but 64 hex characters is refused before it reaches a path or a search pattern,
        // so a digest cannot carry separators or wildcards.
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit) || !Directory.Exists(Dir)) return null;
        var mine = Path.Combine(Dir, $"{sha}.{Environment.ProcessId}.zensaren");
        if (File.Exists(mine)) return mine;
        // The newest write wins, which is the copy Touch last refreshed.
        foreach (var file in Directory.GetFiles(Dir, sha + ".*.zensaren").OrderByDescending(File.GetLastWriteTimeUtc)) return file;
        return null;
    }

    /// <summary>Keeps a copy of the file at <paramref name="path"/>, named by its digest, to read it from while the file itself is replaced: an existing copy of the same bytes when there is one. Null when the file is gone, above <see cref="MaxCopy"/>, or cannot be copied.</summary>
    public static Base? Keep(string path)
    {
        // Copies other runs left are swept the first time one is kept in this process.
        lock (Sync) if (!_swept) { _swept = true; SweepLocked(null); }
        if (Hash(path) is not { } sha) return null;
        if (Find(sha) is { } found) { Touch(found); return new Base(sha, found); }
        try
        {
            if (new FileInfo(path).Length > MaxCopy) return null;
            Directory.CreateDirectory(Dir);
            var copy = Path.Combine(Dir, $"{sha}.{Environment.ProcessId}.zensaren");
            var temp = copy + ".tmp";
            File.Copy(path, temp, true);
            File.Move(temp, copy, true);
            return new Base(sha, copy);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The copies lent out for a drag, kept on disk until no drop needs them; the value is how many holders each has.</summary>
    private static readonly Dictionary<string, int> Holds = new(StringComparer.Ordinal);

    /// <summary>Keep the copy on disk while someone may still be reading it — a drop whose receiver reads after the handler returns. Pair every hold with a release.</summary>
    public static void Hold(string copy) { lock (Sync) Holds[copy] = Holds.GetValueOrDefault(copy) + 1; }

    /// <summary>Let a held copy be removed: when its last holder releases it, the copy is deleted and no known file names it as removable any more.</summary>
    public static void Release(string copy)
    {
        // The sweep check and the removal share one lock: a release racing the
        // sweep may find the copy gone (the sweep reached it first), but never
        // removes a file the sweep had already declined to remove and seen to.
        lock (Sync)
        {
            // A release without a matching hold goes to zero or below and deletes the copy at
            // once.
            var left = Holds.GetValueOrDefault(copy) - 1;
            if (left > 0) { Holds[copy] = left; return; }
            Holds.Remove(copy);
            // The copy's name is cleared from every cache entry, so nothing later points at a
            // deleted file.
            foreach (var stated in Known.Where(kv => kv.Value.Removable == copy).Select(kv => kv.Key).ToList())
                Known[stated] = Known[stated] with { Removable = null };
            try { if (File.Exists(copy)) File.Delete(copy); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Whether a sweep of outdated copies has run yet in this process.</summary>
    private static bool _swept;

    /// <summary>Remove what other runs of this build left. Nothing of a live process is removed; a copy whose lender has died is kept while the open project files it, or, when no such names are given, until <see cref="Unclaimed"/> has run out.</summary>
    public static void Sweep(IReadOnlySet<string>? journals) { lock (Sync) { _swept = true; SweepLocked(journals); } }

    private static void SweepLocked(IReadOnlySet<string>? journals)
    {
        // A failure partway through stops the whole sweep, and files after the failing one wait
        // for a later sweep.
        if (!Directory.Exists(Dir)) return;
        try
        {
            foreach (var file in Directory.GetFiles(Dir))
            {
                var name = Path.GetFileName(file);
                var parts = name.Split('.');
                // Only names of the form digest.pid.ext are considered. Copies from this process
                // or from a running one are never touched.
                if (parts.Length != 3 || !int.TryParse(parts[1], out var pid) || pid == Environment.ProcessId || Alive(pid)) continue;
                // A copy the open project files lives on there, whatever its age; a dead lender's copy nothing remembers is taken once no drop could still need it.
                if (!(parts[2] == "zensaren" && (journals != null ? journals.Contains(parts[0]) : DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < Unclaimed)))
                    File.Delete(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Whether a process with this id is running.</summary>
    private static bool Alive(int pid)
    {
        // An id reused by an unrelated live process makes the copy look alive, so it is kept
        // rather than removed.
        try { using var process = System.Diagnostics.Process.GetProcessById(pid); return !process.HasExited; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or PlatformNotSupportedException) { return false; }
    }

    /// <summary>The size limit on a copy, in bytes.</summary>
    public static long MaxCopy { get; set; } = 4L << 30;
    /// <summary>Mark the copy used now, so the next sweep does not see a copy still in use as old. Best-effort, a copy is best-effort throughout.</summary>
    private static void Touch(string file) { try { File.SetLastWriteTimeUtc(file, DateTime.UtcNow); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
    /// <summary>
    /// The file is read in full on every cache miss, with no size cap.
    /// </summary>
    private static string HashFile(string path)
    { using var stream = File.OpenRead(path); return Hashes.Sha256Hex(stream); }
    /// <summary>The hash cache's guard object.</summary>
    private static readonly object Sync = new();
    /// <summary>What the process knows of files' hashes, under full path and the state the hash was read at — removable names the lent copy to remove on a drag's last release.</summary>
    private static readonly Dictionary<string, (long Length, DateTime Modified, string Sha, string? Removable)> Known = new(StringComparer.Ordinal);
}
