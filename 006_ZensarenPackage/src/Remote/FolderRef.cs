namespace Zensaren.Package.Remote;

// One entry of a folder ref's ledger: a name at a seq, with its author and the moment the store accepted it.
public sealed record FolderRefEntry(string File, string Name, int Seq, string Old, string New, RemoteAuthor Author, DateTimeOffset At, bool Force);

// A folder ref's current target and the seq the store has accepted most recently, with its ledger (`Chain`) and its detached entries.
public sealed record FolderRefState(string Value, int Seq, IReadOnlyList<FolderRefEntry> Chain, IReadOnlyList<FolderRefEntry> Detached);
