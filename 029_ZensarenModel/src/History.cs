using System.Text.Json.Nodes;

namespace Zensaren.Model;

/// <summary>
/// The sequence the edits happened in: undo walks back through them, redo walks forward, and an
/// edit made after an undo clears the redo stack of its author.
///
/// What undo walks is the entries of one author — the user's own by default, any author's by
/// naming one. Until more than one author has written into the history this is a single stack;
/// once there are two, each undoes only what it did, by a new entry that compensates the old one.
/// </summary>
public sealed class History(ModelStore store)
{
    /// <summary>The author undo walks by default — the user's own.</summary>
    public const string Me = "me";

    /// <summary>
    /// Both stacks are ordered oldest first, so the top is always the last element; undo never
    /// removes from the middle in solo mode.
    /// </summary>
    private readonly List<Transaction> _undo = [], _redo = [];
    /// <summary>
    /// Every author that has pushed or replayed an entry; once it holds two, undo switches from
    /// popping to compensating.
    /// </summary>
    private readonly HashSet<string> _authors = [];

    /// <summary>
    /// The seqs of entries a compensating entry has undone — undo walks over them when more than
    /// one author has written.
    /// </summary>
    private readonly HashSet<long> _undone = [];

    /// <summary>
    /// The local seq each replayed entry got, by the seq it was recorded under — so a later undo or
    /// redo that names the recorded one finds it here.
    /// </summary>
    private readonly Dictionary<long, long> _replayed = new();

    /// <summary>
    /// Zero means nothing has been recorded, so the first entry gets seq 1 and an empty history
    /// compares equal to a save made at zero.
    /// </summary>
    private long _seq;

    /// <summary>
    /// The last entry the saved document rests on. Equality with the last on the stack is
    /// what makes dirty clear on undoing back to it — a count never could, since an edit made
    /// after an undo puts a new entry where the one undone was.
    /// </summary>
    private long _savedAt;

    /// <summary>
    /// Replaceable so that ids given to new entities can be fixed in tests.
    /// </summary>
    public Func<string> NewId { get; set; } = GlobalId.New;

    /// <summary>The model these are the history of.</summary>
    public ModelStore Store { get; } = store;

    /// <summary>Is there anything of the user's own to undo?</summary>
    public bool CanUndo => CanUndoOf(Me);
    /// <summary>Is there anything of the user's own to redo?</summary>
    public bool CanRedo => CanRedoOf(Me);

    /// <summary>What the next undo of the user's own would take back, if anything.</summary>
    public string? UndoLabel => UndoLabelOf(Me);
    /// <summary>What the next redo of the user's own would bring back, if anything.</summary>
    public string? RedoLabel => RedoLabelOf(Me);

    /// <summary>Only one author has written so far — then the entries are all of anyone's.</summary>
    private bool Solo(string author) =>
        _authors.Count == 0 || (_authors.Count == 1 && _authors.Contains(author));

    /// <summary>
    /// With one author this is simply the top of the stack, compensations included; with several,
    /// compensating entries and entries already undone are skipped, so repeated undos walk further
    /// back through the author's own edits.
    /// </summary>
    private Transaction? LastOf(string author)
    {
        if (Solo(author))
            return _undo.Count > 0 ? _undo[^1] : null;
        for (var i = _undo.Count - 1; i >= 0; i--)
        {
            var t = _undo[i];
            // Kept from a nullable read of the list; the shown code only ever adds non-null
            // entries.
            if (t is null) continue;
            if (t.Author == author && t.Reverts is null && !_undone.Contains(t.Seq))
                return t;
        }
        return null;
    }

    /// <summary>
    /// Searched from the top, so the author's most recently undone entry comes first even when
    /// other authors' entries lie above it.
    /// </summary>
    private Transaction? NextOf(string author)
    {
        for (var i = _redo.Count - 1; i >= 0; i--)
            if (_redo[i].Author == author)
                return _redo[i];
        return null;
    }

    /// <summary>Is there an entry this author's undo would take back — any author's when it is the only one?</summary>
    public bool CanUndoOf(string author) => LastOf(author) is not null;
    /// <summary>Is there an entry this author's redo would bring back?</summary>
    public bool CanRedoOf(string author) => NextOf(author) is not null;
    /// <summary>What the next undo of this author would take back, if anything.</summary>
    public string? UndoLabelOf(string author) => LastOf(author)?.Label;
    /// <summary>What the next redo of this author would bring back, if anything.</summary>
    public string? RedoLabelOf(string author) => NextOf(author)?.Label;

    /// <summary>What has been done and would be undone: the top of the history is the last edit there was.</summary>
    public IReadOnlyList<Transaction> Done => _undo;

    /// <summary>Whether the document has moved past what was last saved — false again once the undo lands back on it.</summary>
    public bool Dirty => (_undo.Count > 0 ? _undo[^1].Seq : 0) != _savedAt;

    /// <summary>
    /// Makes an edit and records it as one step: the edit runs against the model and its changes
    /// are recorded while it does. The step goes on the undo stack and empties its author's redo
    /// stack. While a step is open (<see cref="Begin"/>) the changes join it instead. If the edit
    /// throws, it is rolled back and nothing is recorded — re-throwing hands the problem to whoever
    /// made the edit. Null when the edit changed nothing.
    /// </summary>
    public Transaction? Execute(string label, Action<IEdit> edit, string author = Me)
    {
        // The builder applies changes to the store as the edit runs, which is why a throwing edit
        // must be rolled back rather than just discarded.
        var builder = new TransactionBuilder(Store, NewId);
        try { edit(builder); }
        catch { builder.Rollback(); throw; }
        // An edit that touched nothing leaves no entry and keeps the redo stack, so a no-op click
        // does not cost the user their redo.
        if (builder.EntityChanges.Count == 0 && builder.RelationChanges.Count == 0)
            return null;
        if (_open is not null)
        {
            // Seq zero marks a joined part that is never pushed on its own; only the folded step
            // gets a real seq at commit.
            var joined = new Transaction(0, label, builder.EntityChanges, builder.RelationChanges,
                DateTimeOffset.UtcNow, author);
            _open.Join(joined);
            return joined;
        }
        // The seq is taken only when an entry is actually pushed, so seqs on the stack rise
        // strictly and Dirty can compare them.
        var t = new Transaction(++_seq, label, builder.EntityChanges, builder.RelationChanges,
            DateTimeOffset.UtcNow, author);
        Push(t);
        return t;
    }

    /// <summary>
    /// Puts an entry on the undo stack as made, empties the redo stack for its author alone —
    /// what others can redo is untouched by this author's edits.
    /// </summary>
    private void Push(Transaction t)
    {
        _undo.Add(t);
        _authors.Add(t.Author);
        // Only this author's redos are dropped; in solo mode that is every redo there is.
        _redo.RemoveAll(x => x.Author == t.Author);
    }

    private OpenStep? _open;

    /// <summary>Whether a step opened with <see cref="Begin"/> is waiting for its edits.</summary>
    public bool StepOpen => _open is not null;
    /// <summary>The label of the open step, for reporting a rejected edit.</summary>
    public string? StepLabel => _open?.Label;

    /// <summary>
    /// Opens a step: the edits after it stand as one, committed under the label it was opened
    /// with. A step is one entry when it is made and undone whole.
    /// </summary>
    public void Begin(string label, string author = Me)
    {
        // Steps do not nest; a second Begin would otherwise lose the first step's folded changes.
        if (_open is not null)
            throw new ModelException("A step is open already („" + _open.Label + "\u201d).");
        _open = new OpenStep(label, author);
    }

    /// <summary>
    /// Keeps the edits made since the step opened as one entry under its label — nothing when
    /// there were none, no entry at all.
    /// </summary>
    public Transaction? Commit()
    {
        var step = _open ?? throw new ModelException("No step is open.");
        // The step is closed before anything else so that an empty step still ends it.
        _open = null;
        var entities = step.Entities;
        var relations = step.Relations;
        if (entities.Count == 0 && relations.Count == 0)
            return null;
        var t = new Transaction(++_seq, step.Label, entities, relations,
            DateTimeOffset.UtcNow, step.Author);
        Push(t);
        return t;
    }

    /// <summary>
    /// Takes back the edits made since the step opened and records nothing. Returns what was
    /// taken back, or null when there was nothing.
    /// </summary>
    public Transaction? Rollback()
    {
        var step = _open ?? throw new ModelException("No step is open.");
        _open = null;
        var entities = step.Entities;
        var relations = step.Relations;
        if (entities.Count == 0 && relations.Count == 0)
            return null;
        // The folded changes hold the first before-state per id, so one revert restores the state
        // as it stood when the step opened.
        Replaying.Revert(Store, entities, relations);
        // Seq zero: this is a report of what was taken back, not a history entry.
        return new Transaction(0, step.Label, entities, relations, DateTimeOffset.UtcNow, step.Author);
    }

    /// <summary>
    /// Undoes the author's most recent entry: the document goes back to what it was before it,
    /// and that entry waits on the redo stack in turn. Once more than one author has written, the
    /// entry is compensated by a new one instead. Null and no-op when there's nothing of theirs.
    /// </summary>
    public Transaction? Undo(string author = Me)
    {
        // With a single author the entry is popped and reverted directly; no conflict check is
        // needed because nobody else can have changed the document since.
        if (Solo(author))
        {
            if (_undo.Count == 0) return null;
            var t = _undo[^1];
            _undo.RemoveAt(_undo.Count - 1);
            Replaying.Revert(Store, t.Entities, t.Relations);
            _redo.Add(t);
            return t;
        }
        var last = LastOf(author);
        if (last is null) return null;
        // Compensation throws on conflict before anything is marked, so a refused undo leaves the
        // history and redo stack as they were.
        var e = Compensate(last, back: true);
        // The original stays on the undo stack under a compensating entry; only this set keeps
        // LastOf from offering it again.
        _undone.Add(last.Seq);
        _redo.Add(last);
        return e;
    }

    /// <summary>Re-does the author's most recent undone entry the same way.</summary>
    public Transaction? Redo(string author = Me)
    {
        if (Solo(author))
        {
            if (_redo.Count == 0) return null;
            var t = _redo[^1];
            _redo.RemoveAt(_redo.Count - 1);
            Replaying.Apply(Store, t.Entities, t.Relations);
            _undo.Add(t);
            return t;
        }
        var next = NextOf(author);
        if (next is null) return null;
        var e = Compensate(next, back: false);
        // The redone entry stays out of _undone bookkeeping here, so a later undo of it is found
        // through the new compensating entry's Redoes link rather than the original.
        _redo.Remove(next);
        return e;
    }

    /// <summary>
    /// Undoes or re-does an entry when more than one author has written: each change is put back
    /// (or forward) against what the document holds now, and a new entry recording that goes on
    /// the undo stack. A change the document no longer shows as the entry left it is refused.
    /// </summary>
    private Transaction Compensate(Transaction t, bool back)
    {
        foreach (var c in t.Entities)
        {
            var now = Store.Get(c.Id);
            // Undoing expects the entity as the entry left it; redoing expects it as the undo left
            // it, which is the entry's before-state.
            var stood = back ? c.After : c.Before;
            if (!Same(now, stood))
                throw new ModelException(Conflict(t, c.Id, back));
        }
        // The check runs over all entities first, so a conflict on any one refuses the whole entry
        // before the store is touched.
        var entities = t.Entities
            .Select(c => back ? c with { Before = c.After, After = c.Before } : c)
            .ToList();
        var relations = new List<Change<Relation>>();
        foreach (var c in t.Relations)
        {
            var (from, to) = back ? (c.After, c.Before) : (c.Before, c.After);
            var now = Store.GetRelation(c.Id);
            // Where two clients put members into one relation, the membership merges: what this
            // one added or dropped stands, what the other did meanwhile is kept. Otherwise the
            // relation must still be as the entry left it.
            var run = Members(from, to, now);
            if (run is null)
            {
                if (!Same(now, from)) throw new ModelException(Conflict(t, c.Id, back));
                run = to;
            }
            // The new before-state is what the store holds now, not the recorded one, so a later
            // undo of this compensation checks against reality.
            relations.Add(new Change<Relation>(c.Id, now, ReferenceEquals(run, Gone) ? null : run, c.Order));
        }
        // Reversed on undo so changes come off in the opposite order they went on, e.g. a relation
        // dropped before the entity it points to.
        if (back) { entities.Reverse(); relations.Reverse(); }
        Replaying.Apply(Store, entities, relations);
        var r = new Transaction(++_seq, t.Label, entities, relations, DateTimeOffset.UtcNow, t.Author,
            back ? t.Seq : null, back ? null : t.Seq);
        _undo.Add(r);
        return r;
    }

    /// <summary>
    /// What the relation is to be when the change is taken forward from <paramref name="from"/>
    /// to <paramref name="to"/>: the membership takes what the change added and dropped, applied
    /// to the member list as it stands now — what another client added meanwhile stays. Null when
    /// the three differ in anything but their members; <see cref="Gone"/> when the merged
    /// membership is empty.
    /// </summary>
    private static Relation? Members(Relation? from, Relation? to, Relation? now)
    {
        // The unchanged parts are taken from whichever side still exists; with both null there is
        // nothing to merge.
        var shape = to ?? from;
        if (shape is null) return null;
        static bool Same(Relation? r, Relation shape) =>
            r is null || (r.Class == shape.Class && r.Relating == shape.Relating
                && JsonNode.DeepEquals(r.Attrs, shape.Attrs));
        if (!Same(from, shape) || !Same(to, shape) || !Same(now, shape)) return null;
        var before = from?.Related ?? [];
        var after = to?.Related ?? [];
        // Members the change dropped are removed, and anything else present now is kept, e.g.
        // before [a,b], after [b,c], now [a,b,d] gives [b,d] and then c is added, making [b,d,c].
        var result = (now?.Related ?? []).Where(x => !before.Contains(x) || after.Contains(x)).ToList();
        foreach (var x in after)
            if (!before.Contains(x) && !result.Contains(x)) result.Add(x);
        // Gone tells an emptied relation apart from null, which means the three did not differ
        // only in members.
        return result.Count == 0 ? Gone : (now ?? shape) with { Related = result };
    }

    /// <summary>The marker an empty membership stands for — distinguishable from any real relation.</summary>
    private static readonly Relation Gone = new("", "", "", [], null);

    /// <summary>Undo and redo refuse a change that the document no longer shows as the edit left it, naming who did.</summary>
    private string Conflict(Transaction t, string id, bool back)
    {
        // The latest later entry touching the id names who to blame; if that is the same author or
        // nobody, the message falls back to a generic subject.
        var by = _undo.LastOrDefault(x => x.Seq > t.Seq && x.TouchedIds().Contains(id))?.Author;
        var who = by is not null && by != t.Author ? AuthorName?.Invoke(by) ?? by : "Someone";
        return $"{(back ? "Undo" : "Redo")} „{t.Label}”: {who} changed it after you; it is left as it is.";
    }

    /// <summary>
    /// Turns an author into a name to show in a conflict message, or null to show the author as
    /// recorded.
    /// </summary>
    public Func<string, string?>? AuthorName { get; set; }

    /// <summary>
    /// Compared by value because stored entities may be fresh instances equal to the recorded ones.
    /// </summary>
    private static bool Same(Entity? a, Entity? b) =>
        ReferenceEquals(a, b)
        || (a is not null && b is not null && a.Id == b.Id && a.Class == b.Class && a.Name == b.Name
            && a.PredefinedType == b.PredefinedType && JsonNode.DeepEquals(a.Attrs, b.Attrs));

    /// <summary>
    /// Member order counts here, unlike in Members where membership is a set.
    /// </summary>
    private static bool Same(Relation? a, Relation? b) =>
        ReferenceEquals(a, b)
        || (a is not null && b is not null && a.Id == b.Id && a.Class == b.Class
            && a.Relating == b.Relating && a.Related.SequenceEqual(b.Related)
            && JsonNode.DeepEquals(a.Attrs, b.Attrs));

    /// <summary>
    /// Empties both stacks and forgets what was replayed and saved — a document loaded afresh
    /// has nothing to undo.
    /// </summary>
    public void Reset()
    {
        _undo.Clear();
        _redo.Clear();
        _undone.Clear();
        _replayed.Clear();
        _authors.Clear();
        _open = null;
        // Saved-at and seq both return to zero, so a fresh document is not dirty.
        _savedAt = 0;
        _seq = 0;
    }

    /// <summary>
    /// Replays an entry that came over the connection from another client: its edits land in the
    /// document and it is recorded as its own entry, its references to entries replayed earlier
    /// turned into their local seqs, so a second client's undo can reach it the same way its own
    /// can. Returns what was applied.
    /// </summary>
    public Transaction? Replay(Transaction recorded)
    {
        Replaying.Apply(Store, recorded.Entities, recorded.Relations);
        // References to earlier replayed entries are turned into local seqs before they are used,
        // since the sender's seqs mean nothing here.
        var t = recorded with { Seq = ++_seq, Reverts = Local(recorded.Reverts), Redoes = Local(recorded.Redoes) };
        // A recorded seq of zero comes from a reversed replay built here and has no remote
        // identity to map.
        if (recorded.Seq > 0) _replayed[recorded.Seq] = t.Seq;
        if (t.Reverts is { } undone)
        {
            _undone.Add(undone);
            var hit = _undo.FirstOrDefault(x => x.Seq == undone);
            if (hit is not null)
                // An entry whose edits never arrived has nothing to redo; only one that is here goes on.
                _redo.Add(hit);
        }
        else if (t.Redoes is { } redone)
            // The redone entry leaves the redo stack.
            _redo.RemoveAll(x => x.Seq == redone);
        else
            // A fresh edit clears its author's redo stack, as one made here does.
            _redo.RemoveAll(x => x.Author == t.Author);
        // Pushed after the redo bookkeeping, so the search for the undone entry cannot find this
        // new one.
        _undo.Add(t);
        _authors.Add(t.Author);
        return t;
    }

    /// <summary>The local seq an entry recorded elsewhere was replayed under, or the seq itself when it wasn't.</summary>
    private long? Local(long? seq) => seq is { } s ? _replayed.GetValueOrDefault(s, s) : null;

    /// <summary>
    /// Replays another client's undo or redo of an entry: where the entry it is about is the one
    /// this side would undo or redo next (<see cref="Replay"/> records the pairing), that is done
    /// here too. Otherwise the entry's changes are replayed reversed for an undo, or as recorded
    /// for a redo, as a new entry. Returns what was applied.
    /// </summary>
    public Transaction? ReplayUndo(Transaction recorded, bool undo, string author = Me)
    {
        var top = undo ? LastOf(author) : NextOf(author);
        // Only when the remote entry maps to exactly this side's next undo or redo is the normal
        // path taken; otherwise the inverse is replayed as a fresh entry.
        if (top is not null && _replayed.TryGetValue(recorded.Seq, out var seq) && top.Seq == seq)
            return undo ? Undo(author) : Redo(author);
        var entities = recorded.Entities.Select(c => undo ? c with { Before = c.After, After = c.Before } : c).ToList();
        var relations = recorded.Relations.Select(c => undo ? c with { Before = c.After, After = c.Before } : c).ToList();
        if (undo) { entities.Reverse(); relations.Reverse(); }
        // Seq zero keeps the map from recording this synthesized entry.
        return Replay(new Transaction(0, recorded.Label, entities, relations, recorded.At, recorded.Author));
    }

    /// <summary>Marks where the document stands as saved, so <see cref="Dirty"/> clears until the next edit.</summary>
    public void MarkSaved() => _savedAt = _undo.Count > 0 ? _undo[^1].Seq : 0;

    /// <summary>Replaces the document with what's given and clears the history — a freshly opened model has nothing to undo.</summary>
    public void Load(IEnumerable<Entity> entities, IEnumerable<Relation> relations)
    {
        Store.Clear();
        foreach (var e in entities) Store.Put(e);
        foreach (var r in relations) Store.Put(r);
        // Reset runs after the store is filled, so the load itself is never on the undo stack.
        Reset();
    }

    /// <summary>
    /// The edits of an open step, folded by id: a change to something already touched keeps its
    /// first before-state and takes the latest after-state.
    /// </summary>
    private sealed class OpenStep(string label, string author)
    {
        private readonly Dictionary<string, Change<Entity>> _entities = new();
        /// <summary>
        /// Dictionary order is not guaranteed, so first-touch order is kept separately for the
        /// order changes are applied in.
        /// </summary>
        private readonly List<string> _entityOrder = new();
        private readonly Dictionary<string, Change<Relation>> _relations = new();
        private readonly List<string> _relationOrder = new();

        public string Label { get; } = label;
        public string Author { get; } = author;

        public void Join(Transaction t)
        {
            foreach (var c in t.Entities) Fold(_entities, _entityOrder, c);
            foreach (var c in t.Relations) Fold(_relations, _relationOrder, c);
        }

        private static void Fold<T>(Dictionary<string, Change<T>> map, List<string> order, Change<T> c) where T : class
        {
            if (map.TryGetValue(c.Id, out var first))
            {
                // Keeps the first before-state, so a created-then-deleted item ends null to null
                // and is filtered out.
                map[c.Id] = first with { After = c.After };
                return;
            }
            map[c.Id] = c;
            order.Add(c.Id);
        }

        /// <summary>The folded entity changes in the order first touched, without those that came to nothing.</summary>
        public IReadOnlyList<Change<Entity>> Entities =>
            _entityOrder.Select(id => _entities[id]).Where(c => c.Before is not null || c.After is not null).ToList();

        /// <summary>The folded relation changes in the order first touched, without those that came to nothing.</summary>
        public IReadOnlyList<Change<Relation>> Relations =>
            _relationOrder.Select(id => _relations[id]).Where(c => c.Before is not null || c.After is not null).ToList();
    }
}
