using System.Text;
using Zensaren.Package;

namespace Zensaren.Protocol;

/// <summary>The journals as <c>.jsonl</c> files in one folder; a journal being written is locked against others.</summary>
public sealed class FileJournalStore : IJournalStore
{
    private readonly string _folder;

    public FileJournalStore(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
    }

    private string PathOf(string file) => Path.Combine(_folder, Path.GetFileName(file));

    public (string File, IJournalWriter Writer) Create(string name) => (name, new Writer(PathOf(name), FileMode.CreateNew));

    public IJournalWriter Append(string file) => new Writer(PathOf(file), FileMode.Append);

    public IEnumerable<string> Journals() =>
        Directory.EnumerateFiles(_folder, "*.jsonl").Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal).ToList();

    public bool Holds(string file) => file == Path.GetFileName(file) && file.EndsWith(".jsonl", StringComparison.Ordinal) && File.Exists(PathOf(file));

    public bool InUse(string file)
    {
        // A writer shares its file for reading only, so an exclusive open fails while one holds it.
        try { using var _ = new FileStream(PathOf(file), FileMode.Open, FileAccess.ReadWrite, FileShare.None); return false; }
        catch (IOException) { return File.Exists(PathOf(file)); }
    }

    public IEnumerable<string> ReadLines(string file)
    {
        using var stream = new FileStream(PathOf(file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);
        return lines;
    }

    public DateTime LastWrite(string file) => File.GetLastWriteTimeUtc(PathOf(file));

    public void Delete(string file) => File.Delete(PathOf(file));

    public string? ProjectHash(string path) => PackageBases.Hash(path);

    public string? Base(string sha256) => PackageBases.Find(sha256);

    public PackageContent ReadProject(string path) => ZensarenPackage.Read(path);

    /// <summary>Each line goes to disk as it is written, so a crash loses at most the line being written.</summary>
    private sealed class Writer(string path, FileMode mode) : IJournalWriter
    {
        private readonly FileStream _stream = new(path, mode, FileAccess.Write, FileShare.Read);

        public void WriteLine(string line)
        {
            _stream.Write(Encoding.UTF8.GetBytes(line + "\n"));
            _stream.Flush(true);
        }

        public void Dispose() => _stream.Dispose();
    }
}
