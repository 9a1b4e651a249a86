namespace Zensaren.Protocol;

/// <summary>
/// What a protocol does with its journal as a file: append one line.
/// </summary>
public interface IJournalWriter : IDisposable
{
    /// <summary>
    /// One call is one whole line of the journal.
    /// </summary>
    void WriteLine(string line);
}
