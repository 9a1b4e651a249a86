using Zensaren.Platform;

namespace Zensaren.Protocol;

/// What the journal knows about one open document: the working copy and
/// whether it was dirty when we last heard. The working copy is checkpointed
/// on every edit so that losing the process loses nothing (different from a
/// draft save: this is the *current edit*, automatic).
public sealed record RecoverableWork(string File, string Path, DateTimeOffset At, int Edits, string LastEdit);

/// A crash-survivable journal of open work, **independent of any viewer**. The
/// engine checkpoints each keep-alive document here on every edit and clears it
/// on commit; on startup whatever is left is the work to offer back.
///
/// This lives in the *engine* (not the viewer) deliberately: a foreign viewer
/// holds **no** zensaren socket, so work recorded from the viewer side is missing
/// whenever a foreign viewer is in use. The engine sees every edit, so it owns
/// the truth.
public interface IRecoveryJournal
{
    /// Everything the journal holds, losing no file just because two sessions
    /// were open at once.
    IReadOnlyList<RecoverableWork> List();

    /// Take one entry: the model with its unresolved edits (host-absolute
    /// `WorkingPath` preserved), or `null` when there is nothing to give back.
    Diff? Restore(string file);

    /// Forget one file (after recovering it, or once it is wanted no more).
    void Discard(string file);

    /// The store this journal came from, when it is the shared one. With a
    /// shared store there are as many of those as there are sessions, and
    /// without it recovery would be unable to say what it searched, or that it
    /// searched nothing because there was nothing to find. `null` means the
    /// journal is not store-backed (the test doubles).
    string? RestoredFrom => null;
}
