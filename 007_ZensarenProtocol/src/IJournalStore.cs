using Zensaren.Package;

namespace Zensaren.Protocol;

/// <summary>
/// Where the recovery journals live: named journals, one line each write, and the project files
/// a journal was started on.
/// </summary>
public interface IJournalStore
{
    /// <summary>A new journal under the given name, opened for writing.</summary>
    (string File, IJournalWriter Writer) Create(string name);

    /// <summary>An existing journal, opened to write on after its last line.</summary>
    IJournalWriter Append(string file);

    /// <summary>The names of the journals the store holds.</summary>
    IEnumerable<string> Journals();

    /// <summary>Whether the name is a journal of this store.</summary>
    bool Holds(string file);

    /// <summary>Whether a writer, here or in another process, still holds the journal.</summary>
    bool InUse(string file);

    IEnumerable<string> ReadLines(string file);

    DateTime LastWrite(string file);

    void Delete(string file);

    /// <summary>The SHA-256 of the project file, or null when it is gone.</summary>
    string? ProjectHash(string path);

    /// <summary>A kept copy of a project with exactly this SHA-256, or null.</summary>
    string? Base(string sha256);

    PackageContent ReadProject(string path);
}
